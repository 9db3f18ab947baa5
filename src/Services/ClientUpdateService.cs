using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

/// <summary>
/// Downloads an offered installer and lets it run only when its size, hash and vendor signature
/// check out. The signing key ships beside the executable with the vendor's release.
/// </summary>
public sealed class ClientUpdateService
{
    public const string SigningKeyFileName = "update-signing-key.pem";
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string SigningKeyPath => Path.Combine(AppContext.BaseDirectory, SigningKeyFileName);

    /// <summary>
    /// Without the key nothing can be verified, so the app never installs on its own.
    /// </summary>
    public bool IsConfigured => File.Exists(SigningKeyPath);

    /// <summary>
    /// Compares major.minor.build only, so the assembly's 1.0.0.0 equals an offered "1.0.0".
    /// </summary>
    public static bool IsNewer(string offered, Version current)
    {
        string text = offered?.Trim() ?? string.Empty;
        if (text.StartsWith('v') || text.StartsWith('V'))
        {
            text = text[1..];
        }

        if (!Version.TryParse(text, out Version? version))
        {
            return false;
        }

        static Version Normalize(Version value) => new(value.Major, value.Minor, Math.Max(value.Build, 0));
        return Normalize(version) > Normalize(current);
    }

    public async Task<StagedUpdate> DownloadAsync(ClientVersionInfo update, Version currentVersion, CancellationToken cancellationToken)
    {
        if (!IsNewer(update.CurrentVersion, currentVersion))
        {
            throw new SecurityException("The offered version is not newer than the running one.");
        }

        var uri = new Uri(update.DownloadUrl);
        string folder = Path.Combine(Path.GetTempPath(), "LorvoVexUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string fileName = Path.GetFileName(uri.LocalPath);
        var staged = new StagedUpdate(Path.Combine(folder, string.IsNullOrEmpty(fileName) ? "LorvoVexSetup.exe" : fileName));
        try
        {
            using (HttpResponseMessage response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using FileStream file = File.Create(staged.FilePath);
                await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            Verify(await File.ReadAllBytesAsync(staged.FilePath, cancellationToken).ConfigureAwait(false), update);
            return staged;
        }
        catch
        {
            staged.Dispose();
            throw;
        }
    }

    private static void Verify(byte[] content, ClientVersionInfo update)
    {
        if (update.DownloadSize != 0 && content.LongLength != update.DownloadSize)
        {
            throw new SecurityException("The update file size does not match.");
        }

        if (!string.IsNullOrWhiteSpace(update.DownloadSha256) &&
            !Convert.ToHexString(SHA256.HashData(content)).Equals(update.DownloadSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityException("The update file hash does not match.");
        }

        using RSA key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(SigningKeyPath));
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(update.DownloadSignature);
        }
        catch (FormatException)
        {
            throw new SecurityException("The update signature is not readable.");
        }

        if (!key.VerifyData(content, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new SecurityException("The update signature does not match.");
        }
    }

    /// <summary>
    /// A verified installer in its own temp folder. It is removed on Dispose unless it was handed
    /// to the shell, which needs the file after this process exits.
    /// </summary>
    public sealed class StagedUpdate(string filePath) : IDisposable
    {
        private bool started;

        public string FilePath { get; } = filePath;

        public void StartInstaller()
        {
            // The shell lets Windows raise the installer's elevation prompt.
            Process.Start(new ProcessStartInfo { FileName = FilePath, UseShellExecute = true })?.Dispose();
            started = true;
        }

        public void Dispose()
        {
            if (started)
            {
                return;
            }

            try
            {
                Directory.Delete(Path.GetDirectoryName(FilePath)!, recursive: true);
            }
            catch
            {
            }
        }
    }
}
