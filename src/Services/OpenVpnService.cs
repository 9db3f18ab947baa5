/*
 * Manages a single openvpn.exe child process. ConnectAsync writes a config file and a credentials
 * file, starts the process, and waits on a TaskCompletionSource that is settled by whichever comes
 * first: the stdout reader, the stderr reader or the exit watcher. The process field, guarded by
 * sync, marks ownership; whoever clears it (StopAsync, Dispose, or WatchExitAsync after an
 * unexpected exit) is responsible for disposing the process and removing the files. Status changes
 * go through SetStatus, which raises ConnectionStatusChanged only on a real change, on whatever
 * thread made it.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services;

/// <summary>
/// Runs openvpn.exe from the OpenVPN folder beside the program with a config written from the
/// session's VPN settings, and follows its output to tell when the tunnel is up, refused or gone.
/// </summary>
public sealed class OpenVpnService(AuthSessionService authSession) : IVpnService, IDisposable
{
    /// <summary>
    /// Line openvpn prints once the tunnel is fully set up; seeing it on either stream settles the
    /// connect as Connected.
    /// </summary>
    private const string ConnectedMarker = "Initialization Sequence Completed";
    /// <summary>
    /// Seen when the credentials are rejected; it settles the connect as Disconnected with the
    /// mapped message.
    /// </summary>
    private const string AuthFailedMarker = "AUTH_FAILED";
    private readonly object sync = new();
    /// <summary>
    /// A separate lock for the log file, because the stdout and stderr readers append at the same
    /// time.
    /// </summary>
    private readonly object logSync = new();
    private Process? process;
    /// <summary>
    /// Last status published by SetStatus. WatchExitAsync reads it under sync to tell a dropped
    /// tunnel from a start that never connected.
    /// </summary>
    private VpnConnectionStatus status;

    public event EventHandler<VpnConnectionResult>? ConnectionStatusChanged;

    /// <summary>
    /// Per-user application data folder that holds the generated config and credentials files.
    /// </summary>
    private static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoVex");
    private static string ConfigFilePath => Path.Combine(DataDirectory, "openvpn-client.ovpn");
    private static string CredentialsFilePath => Path.Combine(DataDirectory, "openvpn-credentials.txt");
    private static string OpenVpnDirectory => Path.Combine(AppContext.BaseDirectory, "OpenVPN");

    public async Task<VpnConnectionResult> ConnectAsync(CancellationToken cancellationToken)
    {
        VpnConfigInfo? config = authSession.VpnConfig?.Vpn;
        // A port of zero or below means the session has no usable server, so nothing is started.
        if (config is null || config.Port <= 0)
        {
            return new VpnConnectionResult(VpnConnectionStatus.Disconnected, "VPN 서버 정보를 받지 못했습니다.");
        }

        // Settled once, by whichever watcher sees an outcome first; later TrySetResult calls are
        // ignored. Continuations run asynchronously, so a reader thread never runs the rest of
        // ConnectAsync inline.
        var outcome = new TaskCompletionSource<VpnConnectionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Process started;
        lock (sync)
        {
            // One tunnel at a time: a second call reports the connection that is already there.
            if (process is not null)
            {
                return new VpnConnectionResult(status, string.Empty);
            }

            try
            {
                // The files are written inside the lock, so a concurrent call cannot overwrite
                // them while this process starts.
                WriteConfigFiles(config);
                started = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(OpenVpnDirectory, "openvpn.exe"),
                        ArgumentList = { "--config", ConfigFilePath },
                        WorkingDirectory = OpenVpnDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    },
                };
                started.Start();
            }
            catch (Exception ex)
            {
                // After a failed start, process stays null and the credentials file written just
                // before is removed.
                DeleteConfigFiles();
                AppLog.AppendLine($"[LorvoVex] OpenVPN start failed ({ex.GetType().Name}): {ex.Message}");
                return new VpnConnectionResult(VpnConnectionStatus.Disconnected, ApiErrorMessageMapper.ToVpnMessage(null));
            }

            // Set only after Start succeeds, and still under the lock, so the one-tunnel check
            // above sees it.
            process = started;
        }

        // Published outside the lock because SetStatus takes sync itself and raises the event.
        SetStatus(VpnConnectionStatus.Connecting, string.Empty);
        // Both streams are drained, since redirected output that is never read can block the
        // process, and a marker may appear on either stream.
        _ = FollowOutputAsync(started.StandardOutput, outcome);
        _ = FollowOutputAsync(started.StandardError, outcome);
        // If the process exits before any marker appears, the exit watcher settles the outcome as
        // a generic failure.
        _ = WatchExitAsync(started, outcome);

        VpnConnectionResult result;
        try
        {
            result = await outcome.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The dashboard's cancel: the half-built tunnel is torn down.
            return await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        if (result.Status == VpnConnectionStatus.Connected)
        {
            // The password is only needed for the handshake, so it leaves the disk at once.
            TryDelete(CredentialsFilePath);
            SetStatus(VpnConnectionStatus.Connected, result.Message);
            return result;
        }

        // Any outcome other than Connected, for example AUTH_FAILED, kills the process that is
        // still running and removes both files before the result is reported.
        await StopAsync(started).ConfigureAwait(false);
        SetStatus(VpnConnectionStatus.Disconnected, result.Message);
        return result;
    }

    /// <summary>
    /// Takes the current process under the lock and lets StopAsync clear, kill and dispose it. With
    /// no process it still publishes Disconnected, so it can be called when nothing is running.
    /// </summary>
    public async Task<VpnConnectionResult> DisconnectAsync(CancellationToken cancellationToken)
    {
        Process? running;
        lock (sync)
        {
            running = process;
        }

        if (running is not null)
        {
            await StopAsync(running, cancellationToken).ConfigureAwait(false);
        }

        var result = new VpnConnectionResult(VpnConnectionStatus.Disconnected, "VPN 연결을 종료했습니다.");
        SetStatus(result.Status, result.Message);
        return result;
    }

    /// <summary>
    /// Clears the field before killing, so the exit watcher sees a process that is no longer
    /// current and does no cleanup of its own; the exit itself is not awaited.
    /// </summary>
    public void Dispose()
    {
        Process? running;
        lock (sync)
        {
            running = process;
            process = null;
        }

        if (running is not null)
        {
            Kill(running);
            running.Dispose();
        }

        DeleteConfigFiles();
    }

    private void WriteConfigFiles(VpnConfigInfo config)
    {
        // Both folders are created if missing; the log folder is created here so that each
        // openvpn.log append can assume it exists.
        Directory.CreateDirectory(DataDirectory);
        // Made once here rather than for every line that openvpn.exe prints.
        Directory.CreateDirectory(AppLog.LogDirectory);
        var builder = new StringBuilder();
        builder.AppendLine("client");
        builder.AppendLine("dev tun");
        AppendOption(builder, "proto", config.Proto);
        // The remote line is always written; ConnectAsync has already checked the port, while
        // server and port come straight from the config.
        builder.AppendLine($"remote {config.Server} {config.Port}");
        AppendOption(builder, "cipher", config.Cipher);
        AppendOption(builder, "auth", config.Auth);
        AppendOption(builder, "remote-cert-tls", config.RemoteCertTls);
        builder.AppendLine($"ca {Quote(Path.Combine(OpenVpnDirectory, "ca.crt"))}");
        builder.AppendLine($"auth-user-pass {Quote(CredentialsFilePath)}");
        // The credentials file holds the id on the first line and the password on the second, the
        // layout auth-user-pass reads.
        File.WriteAllText(CredentialsFilePath, authSession.VpnId + "\n" + authSession.VpnPassword + "\n");
        File.WriteAllText(ConfigFilePath, builder.ToString());
    }

    /// <summary>
    /// A blank value leaves the option out of the config entirely, rather than writing an option
    /// name with no value.
    /// </summary>
    private static void AppendOption(StringBuilder builder, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{name} {value}");
        }
    }

    // OpenVPN reads a backslash in a quoted path as an escape, so Windows paths double it.
    private static string Quote(string path) => "\"" + path.Replace("\\", "\\\\") + "\"";

    private async Task FollowOutputAsync(StreamReader reader, TaskCompletionSource<VpnConnectionResult> outcome)
    {
        try
        {
            // Reads until the stream ends; read errors from a closed or disposed stream end the
            // loop quietly through the catch below.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                AppendOpenVpnLog(line);
                // Every line is logged, and matching continues after the outcome is set, so a
                // later marker has no effect on it.
                if (line.Contains(ConnectedMarker, StringComparison.Ordinal))
                {
                    outcome.TrySetResult(new VpnConnectionResult(VpnConnectionStatus.Connected, "VPN에 연결되었습니다."));
                }
                else if (line.Contains(AuthFailedMarker, StringComparison.Ordinal))
                {
                    outcome.TrySetResult(new VpnConnectionResult(VpnConnectionStatus.Disconnected, ApiErrorMessageMapper.ToVpnMessage(AuthFailedMarker)));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private async Task WatchExitAsync(Process watched, TaskCompletionSource<VpnConnectionResult> outcome)
    {
        // Settles the connect as failed if it is still pending; after a connect has already been
        // settled, this TrySetResult does nothing.
        await watched.WaitForExitAsync().ConfigureAwait(false);
        outcome.TrySetResult(new VpnConnectionResult(VpnConnectionStatus.Disconnected, ApiErrorMessageMapper.ToVpnMessage(null)));
        bool dropped;
        lock (sync)
        {
            // Still the current process means nobody asked it to stop: the tunnel dropped.
            dropped = process == watched && status == VpnConnectionStatus.Connected;
            if (dropped)
            {
                process = null;
            }
        }

        if (dropped)
        {
            // This watcher took ownership by clearing the field, so it does the cleanup that
            // StopAsync would otherwise do.
            DeleteConfigFiles();
            watched.Dispose();
            AppLog.AppendLine("[LorvoVex] OpenVPN exited while connected.");
            SetStatus(VpnConnectionStatus.Disconnected, "VPN 연결이 끊어졌습니다.");
        }
    }

    /// <summary>
    /// Clears the field only if it still holds this process, so stopping an old process never drops
    /// a newer one. The files are deleted only after the process has ended.
    /// </summary>
    private async Task StopAsync(Process running, CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            if (process == running)
            {
                process = null;
            }
        }

        Kill(running);
        await running.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        running.Dispose();
        DeleteConfigFiles();
    }

    private static void Kill(Process running)
    {
        try
        {
            // Child processes are killed along with openvpn.exe.
            running.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }

    private void SetStatus(VpnConnectionStatus newStatus, string message)
    {
        lock (sync)
        {
            // A repeated status is swallowed. For example, DisconnectAsync after a drop raises
            // nothing new, so the drop message stays.
            if (status == newStatus)
            {
                return;
            }

            status = newStatus;
        }

        // Raised outside the lock, on the thread that changed the status; the dashboard posts it
        // to its own thread.
        ConnectionStatusChanged?.Invoke(this, new VpnConnectionResult(newStatus, message));
    }

    private void AppendOpenVpnLog(string line)
    {
        try
        {
            lock (logSync)
            {
                // Each line opens, appends to and closes the file; write errors are dropped, so
                // logging cannot stop the reader loop.
                File.AppendAllText(Path.Combine(AppLog.LogDirectory, "openvpn.log"), line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    private static void DeleteConfigFiles()
    {
        TryDelete(CredentialsFilePath);
        TryDelete(ConfigFilePath);
    }

    /// <summary>
    /// A missing file and a file that cannot be deleted are both ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
