using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

/// <summary>
/// Offline sign-in that ApiAuthService falls back to when UseMockAuthFallback is on. It talks to
/// no server: any non-blank ID with a non-empty password is accepted.
/// </summary>
public sealed class MockAuthService : IAuthService
{
    public Task<AuthResult> LoginAsync(string userId, string password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(password))
        {
            return Task.FromResult(AuthResult.Fail("INVALID_CREDENTIALS", ApiErrorMessageMapper.ToLoginMessage("INVALID_CREDENTIALS")));
        }

        return Task.FromResult(AuthResult.Ok("로그인되었습니다.", new ApiAccountInfo { VpnId = userId }));
    }

    public Task LogoutAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
