/*
 * Keeps the access and refresh tokens in memory only. It also removes a token file under the
 * user's application data folder at initialization, on every save and on clear. The async methods
 * finish synchronously and return completed tasks.
 */
using System.IO;

namespace LorvoVex.Client.Services;

public sealed class TokenStore
{
    private string accessToken = string.Empty;

    public string AccessToken => accessToken;

    public string RefreshToken { get; private set; } = string.Empty;

    /// <summary>
    /// Whitespace-only counts as absent, so this is false both before any save and after Clear.
    /// </summary>
    public bool HasRefreshToken => !string.IsNullOrWhiteSpace(RefreshToken);

    public Task InitializeAsync()
    {
        DeleteLegacyTokenFile();
        return Task.CompletedTask;
    }

    public Task SaveAsync(string newAccessToken, string newRefreshToken, CancellationToken cancellationToken)
    {
        accessToken = newAccessToken;
        RefreshToken = newRefreshToken;
        DeleteLegacyTokenFile();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces only the access token; the refresh token is kept and the file check is not run.
    /// </summary>
    public void SetAccessToken(string newAccessToken)
    {
        accessToken = newAccessToken;
    }

    public void Clear()
    {
        accessToken = string.Empty;
        RefreshToken = string.Empty;
        DeleteLegacyTokenFile();
    }

    /// <summary>
    /// Any exception from resolving, checking or deleting the path is swallowed, so
    /// InitializeAsync, SaveAsync and Clear never fail because of the file.
    /// </summary>
    private static void DeleteLegacyTokenFile()
    {
        try
        {
            var path = ResolveTokenFilePath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Legacy file may already be deleted or access denied; ignore.
        }
    }

    /// <summary>
    /// Resolves to LorvoVex\tokens.dpapi inside the current user's roaming ApplicationData folder.
    /// </summary>
    private static string ResolveTokenFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoVex", "tokens.dpapi");
}
