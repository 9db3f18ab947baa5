using System.IO;

namespace LorvoVex.Client.Services;

/// <summary>
/// Appends lines to %AppData%\LorvoVex\Logs\app.log for the services without a log writer of their
/// own. A failure to log is swallowed so logging never breaks the caller.
/// </summary>
internal static class AppLog
{
    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorvoVex",
        "Logs");

    /// <summary>
    /// The line carries its own "[LorvoVex]" tag, as WindowsVpnRoutes' log lines already do.
    /// </summary>
    public static void AppendLine(string line)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(
                Path.Combine(LogDirectory, "app.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {line.Replace(Environment.NewLine, " ", StringComparison.Ordinal)}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
