/*
 * Wraps every HTTP call the client makes to its backend. Login, logout, version, account and VPN
 * config all go through SendAsync, which builds the request from the current options, adds the
 * bearer token when asked, and turns the reply into a typed result or an ApiException. A 401 on an
 * authorized call leads to one refresh through /auth/refresh and one retry. The refreshed tokens
 * go into the TokenStore, which LoginAsync also fills and LogoutAsync clears. Options can be
 * swapped at any time and apply from the next request.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

/// <summary>
/// Talks to the vendor's web API. Tokens live in the TokenStore; an expired access token is
/// refreshed once per call before the call gives up with TOKEN_EXPIRED.
/// </summary>
public sealed class LorvoVexApiClient(ApiOptions options, TokenStore tokenStore) : IDisposable
{
    // Records such as VpnConfigResult bind by constructor parameter, whose names differ from the
    // JSON names only in case.
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One HttpClient for the life of this object, with a 15-second limit per request; running past
    /// it surfaces as TaskCanceledException, which the dashboard maps to API_TIMEOUT.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// volatile so a swap from UpdateOptions on another thread is seen by the next request;
    /// SendOnceAsync reads it once into a local so the base URL and the HTTP flag come from the
    /// same options object.
    /// </summary>
    private volatile ApiOptions currentOptions = options;

    public void UpdateOptions(ApiOptions newOptions) => currentOptions = newOptions;

    public Task InitializeAsync() => tokenStore.InitializeAsync();

    /// <summary>
    /// Posts the user id as vpn_id together with the password, without a token. A failed login
    /// throws from ReadAsync before anything is saved. On success both tokens are stored, and a
    /// reply without an account falls back to one holding only the user id.
    /// </summary>
    public async Task<(string AccessToken, string RefreshToken, ApiAccountInfo Account)> LoginAsync(
        string userId,
        string password,
        CancellationToken cancellationToken)
    {
        LoginResponse response = await SendAsync<LoginResponse>(
            HttpMethod.Post,
            "/auth/login",
            new { vpn_id = userId, password },
            authorize: false,
            cancellationToken).ConfigureAwait(false);
        await tokenStore.SaveAsync(response.AccessToken, response.RefreshToken, cancellationToken).ConfigureAwait(false);
        return (response.AccessToken, response.RefreshToken, response.Account ?? new ApiAccountInfo { VpnId = userId });
    }

    /// <summary>
    /// The tokens are cleared only after the server accepted the logout; a failure throws and the
    /// caller keeps the session.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        // The reply body is ignored; JsonElement only lets SendAsync run its status handling, and
        // an empty body gives default.
        await SendAsync<JsonElement>(HttpMethod.Post, "/auth/logout", null, authorize: true, cancellationToken).ConfigureAwait(false);
        tokenStore.Clear();
    }

    /// <summary>
    /// Sent without a token, so it works before login.
    /// </summary>
    public Task<ClientVersionInfo> GetVersionAsync(CancellationToken cancellationToken) =>
        SendAsync<ClientVersionInfo>(HttpMethod.Get, "/client/version", null, authorize: false, cancellationToken);

    public Task<ApiAccountInfo> GetAccountAsync(CancellationToken cancellationToken) =>
        SendAsync<ApiAccountInfo>(HttpMethod.Get, "/account", null, authorize: true, cancellationToken);

    public Task<VpnConfigResult> GetVpnConfigAsync(CancellationToken cancellationToken) =>
        SendAsync<VpnConfigResult>(HttpMethod.Get, "/vpn/config", null, authorize: true, cancellationToken);

    public void Dispose() => httpClient.Dispose();

    /// <summary>
    /// Sends once, and only an authorized call that gets 401 enters the refresh path. Without a
    /// refresh token, or when the refresh fails, it throws TOKEN_EXPIRED. Otherwise it resends, and
    /// SendOnceAsync picks up the new access token from the store; a second 401 also ends in
    /// TOKEN_EXPIRED. Any other reply, including a 401 on an unauthorized call such as login, goes
    /// to ReadAsync, which throws for non-success codes.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool authorize, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendOnceAsync(method, path, body, authorize, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && authorize)
        {
            // One refresh and one retry; a second 401 means the session is over.
            if (!tokenStore.HasRefreshToken || !await TryRefreshAsync(cancellationToken).ConfigureAwait(false))
            {
                throw TokenExpired();
            }

            using HttpResponseMessage retried = await SendOnceAsync(method, path, body, authorize, cancellationToken).ConfigureAwait(false);
            if (retried.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw TokenExpired();
            }

            return await ReadAsync<T>(retried, cancellationToken).ConfigureAwait(false);
        }

        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds and sends one request without reading the reply; the caller owns and disposes the
    /// response.
    /// </summary>
    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body, bool authorize, CancellationToken cancellationToken)
    {
        ApiOptions current = currentOptions;
        if (!current.BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !current.AllowInsecureHttpForDebug)
        {
            throw new ApiException("HTTPS_REQUIRED", ApiErrorMessageMapper.ToLoginMessage("HTTPS_REQUIRED"));
        }

        using var request = new HttpRequestMessage(method, current.BaseUrl.TrimEnd('/') + path);
        if (body is not null)
        {
            // The anonymous object is written as JSON, so its snake_case member names become the
            // field names the server sees.
            request.Content = JsonContent.Create(body);
        }

        if (authorize)
        {
            // The token is read from the store on every send, which is what lets the retry after a
            // refresh use the new one.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenStore.AccessToken);
        }

        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false and leaves the store untouched on a non-success status or on a reply without
    /// an access token; SendAsync then throws TOKEN_EXPIRED.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendOnceAsync(
            HttpMethod.Post,
            "/auth/refresh",
            new { refresh_token = tokenStore.RefreshToken },
            authorize: false,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        RefreshResponse? tokens = await response.Content.ReadFromJsonAsync<RefreshResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(tokens?.AccessToken))
        {
            return false;
        }

        // When the server does not send a new refresh token, only the access token is replaced and
        // the old refresh token stays; otherwise both are saved.
        if (string.IsNullOrEmpty(tokens.RefreshToken))
        {
            tokenStore.SetAccessToken(tokens.AccessToken);
        }
        else
        {
            await tokenStore.SaveAsync(tokens.AccessToken, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The whole body is read as text first, so an error body can be parsed without a second
        // read of the content.
        string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ErrorResponse? error = null;
            try
            {
                error = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<ErrorResponse>(text, JsonOptions);
            }
            catch (JsonException)
            {
                // An error page that is not JSON still maps by status below.
            }

            // The server's own code wins when present. Otherwise the status decides: a 503 with an
            // HTML page gives SERVER_ERROR, and a 404 with no body gives UNKNOWN. The message
            // falls back to the reason phrase.
            string code = string.IsNullOrWhiteSpace(error?.Code)
                ? (int)response.StatusCode >= 500 ? "SERVER_ERROR" : "UNKNOWN"
                : error.Code;
            throw new ApiException(code, error?.Message ?? response.ReasonPhrase ?? string.Empty);
        }

        // An empty success body gives default(T), which is null for reference types.
        return string.IsNullOrWhiteSpace(text)
            ? default!
            : JsonSerializer.Deserialize<T>(text, JsonOptions)!;
    }

    private static ApiException TokenExpired() =>
        new("TOKEN_EXPIRED", ApiErrorMessageMapper.ToLoginMessage("TOKEN_EXPIRED"));

    /// <summary>
    /// A login reply carries the same token fields as a refresh reply, plus an optional account.
    /// </summary>
    private sealed class LoginResponse : RefreshResponse
    {
        [JsonPropertyName("account")]
        public ApiAccountInfo? Account { get; set; }
    }

    private class RefreshResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Shape of an error body; either field may be missing.
    /// </summary>
    private sealed class ErrorResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
