/*
 * Holds API client settings; FromSettings copies only the base URL from app settings and always
 * switches insecure HTTP and mock-auth fallback off.
 */
namespace LorvoVex.Client.Services;

public sealed class ApiOptions
{
    /// <summary>
    /// This default applies only when BaseUrl is not set at initialization.
    /// </summary>
    public string BaseUrl { get; init; } = "https://vpn-service.example/api/v1";

    public bool AllowInsecureHttpForDebug { get; init; }

    public bool UseMockAuthFallback { get; init; }

    public static ApiOptions FromSettings(AppSettingsService appSettings)
    {
        return new ApiOptions
        {
            BaseUrl = appSettings.ApiBaseUrl,
            AllowInsecureHttpForDebug = false,
            UseMockAuthFallback = false
        };
    }
}
