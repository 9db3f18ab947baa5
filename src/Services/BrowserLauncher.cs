/*
 * Opens a URL through the OS shell's default handler, returning false instead of throwing if the
 * launch fails.
 */
using System.Diagnostics;

namespace LorvoVex.Client.Services;

public static class BrowserLauncher
{
    public static bool TryOpen(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });

            return true;
        }
        catch
        {
            return false;
        }
    }
}
