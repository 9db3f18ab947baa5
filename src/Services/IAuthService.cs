/*
 * Declares cancellable login and logout; login reports its outcome as an AuthResult instead of
 * throwing or returning a flag.
 */
using System.Threading;
using System.Threading.Tasks;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services
{
    public interface IAuthService
    {
        Task<AuthResult> LoginAsync(string userId, string password, CancellationToken cancellationToken);
        Task LogoutAsync(CancellationToken cancellationToken);
    }
}
