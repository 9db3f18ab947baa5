using System.Threading.Tasks;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services
{
    public interface IAuthService
    {
        /// <summary>
        /// Both success and failure, with the failure's code and message, come back as an
        /// AuthResult.
        /// </summary>
        Task<AuthResult> LoginAsync(string userId, string password, System.Threading.CancellationToken cancellationToken);
        Task LogoutAsync(System.Threading.CancellationToken cancellationToken);
    }
}
