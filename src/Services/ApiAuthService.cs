/*
 * Signs a user in either through an optional fallback IAuthService or through the API client. API,
 * network and timeout exceptions become failed AuthResult values with mapped messages instead of
 * escaping; the API's tokens are discarded and only the account is kept.
 */
using System.Net.Http;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

public sealed class ApiAuthService(LorvoVexApiClient apiClient, IAuthService? fallbackAuthService = null, Func<bool>? useFallback = null) : IAuthService
{
    public async Task<AuthResult> LoginAsync(string userId, string password, CancellationToken cancellationToken)
    {
        // The delegate is read on every call, so the choice can change at runtime. A missing
        // delegate or a missing fallback keeps the API path.
        if (useFallback?.Invoke() == true && fallbackAuthService != null)
        {
            return await fallbackAuthService
                .LoginAsync(userId, password, cancellationToken)
                .ConfigureAwait(false);
        }

        try
        {
            (string _, string _, ApiAccountInfo account) = await apiClient
                .LoginAsync(userId, password, cancellationToken)
                .ConfigureAwait(false);
            return AuthResult.Ok("로그인되었습니다.", account);
        }
        catch (ApiException error)
        {
            string errorCode = ApiErrorMessageMapper.NormalizeCode(error.Code);
            return AuthResult.Fail(errorCode, ApiErrorMessageMapper.ToLoginMessage(errorCode, error.Message));
        }
        catch (HttpRequestException)
        {
            return AuthResult.Fail("NETWORK_ERROR", ApiErrorMessageMapper.ToLoginMessage("NETWORK_ERROR", null));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuthResult.Fail("API_TIMEOUT", ApiErrorMessageMapper.ToLoginMessage("API_TIMEOUT", null));
        }
    }

    public Task LogoutAsync(CancellationToken cancellationToken)
    {
        return apiClient.LogoutAsync(cancellationToken);
    }
}
