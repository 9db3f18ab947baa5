/*
 * Carries a login outcome: success and message, plus an error code on failure or an optional
 * account on success.
 */
namespace LorvoVex.Client.Models
{
    public sealed record AuthResult(bool Success, string Message, string ErrorCode = null, ApiAccountInfo Account = null)
    {
        public static AuthResult Ok(string message, ApiAccountInfo account = null)
        {
            return new AuthResult(true, message, null, account);
        }

        public static AuthResult Fail(string code, string message)
        {
            return new AuthResult(false, message, code);
        }
    }
}
