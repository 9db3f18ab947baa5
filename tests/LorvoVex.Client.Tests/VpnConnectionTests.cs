/*
 * Exercises the client's VPN connect path end to end. Most tests run inside
 * TestEnvironment.RunAsync, sign in, and then execute the dashboard's ConnectCommand. That one
 * command connects, disconnects or cancels depending on the current state. The tests check what a
 * user or the machine would observe: connection state, button text, status message, public IP, how
 * many openvpn processes are running, and which files remain in the settings folder. One test
 * builds OpenVpnService directly with a fresh AuthSessionService to cover the path where no config
 * exists.
 */
using System.Diagnostics;
using LorvoVex.Client.Models;
using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;
using Xunit;

namespace LorvoVex.Client.Tests;

/// <summary>
/// Connecting through the dashboard and OpenVpnService with the openvpn.exe stand-in.
/// </summary>
public class VpnConnectionTests
{
    /// <summary>
    /// Finds live tunnel processes by name, so a test can confirm exactly one was started, or that
    /// none survives a disconnect, dispose, failed login or cancel.
    /// </summary>
    private static Process[] OpenVpnProcesses() => Process.GetProcessesByName("openvpn.exe");

    /// <summary>
    /// Resolves files the client writes under the test settings folder, such as the generated
    /// client config and the credentials file.
    /// </summary>
    private static string DataFile(string name) => Path.Combine(TestEnvironment.SettingsFolder, name);

    [Fact]
    public async Task Connect_shows_the_tunnel_address_and_disconnect_ends_the_process()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            var dashboard = main.DashboardViewModel;
            // When disconnected, the command connects. The second execution of the same command
            // below disconnects.
            await dashboard.ConnectCommand.ExecuteAsync(null);

            Assert.Equal(VpnConnectionStatus.Connected, dashboard.ConnectionState);
            Assert.Equal("연결 끊기", dashboard.ConnectButtonText);
            Assert.Single(OpenVpnProcesses());
            // The echo service answers the address it sees, which here is this machine.
            Assert.Equal("127.0.0.1", dashboard.PublicIp);
            // Once the tunnel is up, the credentials file must already be gone, while the config
            // file remains until disconnect.
            Assert.False(File.Exists(DataFile("openvpn-credentials.txt")));
            Assert.Contains("remote kr1.vpn-portal.example 1194", File.ReadAllText(DataFile("openvpn-client.ovpn")));
            // ConnectedTime is filled in after the connection completes, so the test polls for it
            // instead of reading it immediately.
            await TestEnvironment.WaitUntilAsync(() => dashboard.ConnectedTime.Length > 0);
            Assert.Contains("Initialization Sequence Completed", File.ReadAllText(Path.Combine(TestEnvironment.SettingsFolder, "Logs", "openvpn.log")));

            await dashboard.ConnectCommand.ExecuteAsync(null);
            Assert.Equal(VpnConnectionStatus.Disconnected, dashboard.ConnectionState);
            Assert.Empty(OpenVpnProcesses());
            Assert.False(File.Exists(DataFile("openvpn-client.ovpn")));
            // After disconnect, the public IP is looked up again and no longer shows the loopback
            // address seen through the tunnel.
            Assert.Equal("198.51.100.23", dashboard.PublicIp);
        });
    }

    [Fact]
    public async Task Dispose_while_connected_ends_the_process_and_forgets_the_session()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            await main.DashboardViewModel.ConnectCommand.ExecuteAsync(null);
            Assert.Single(OpenVpnProcesses());

            // Disposing the main view model must stop the process, delete both files and clear the
            // session credentials. The process exit is polled because it does not happen
            // synchronously.
            main.Dispose();
            await TestEnvironment.WaitUntilAsync(() => OpenVpnProcesses().Length == 0);
            Assert.False(File.Exists(DataFile("openvpn-client.ovpn")));
            Assert.False(File.Exists(DataFile("openvpn-credentials.txt")));
            Assert.False(main.AuthSession.HasCredentials);
        });
    }

    [Fact]
    public async Task Empty_password_ends_in_the_auth_failed_message()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // Keeps the signed-in account but blanks the password, so the connection attempt fails
            // authentication. The expected text comes from the same mapper used for the
            // AUTH_FAILED code.
            main.AuthSession.SetCredentials("alice", string.Empty, main.AuthSession.Account);
            await main.DashboardViewModel.ConnectCommand.ExecuteAsync(null);

            Assert.Equal(VpnConnectionStatus.Disconnected, main.DashboardViewModel.ConnectionState);
            Assert.Equal(ApiErrorMessageMapper.ToVpnMessage("AUTH_FAILED"), main.DashboardViewModel.StatusMessage);
            Assert.Empty(OpenVpnProcesses());
            Assert.False(File.Exists(DataFile("openvpn-credentials.txt")));
        });
    }

    [Fact]
    public async Task Without_a_config_no_process_is_started()
    {
        // Without a sign-in or a config, ConnectAsync returns Disconnected with a non-empty
        // message and starts no process.
        using var vpn = new OpenVpnService(new AuthSessionService());
        var result = await vpn.ConnectAsync(CancellationToken.None);
        Assert.Equal(VpnConnectionStatus.Disconnected, result.Status);
        Assert.NotEmpty(result.Message);
        Assert.Empty(OpenVpnProcesses());
    }

    [Fact]
    public async Task Tunnel_dropping_while_connected_reports_disconnected()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            await main.DashboardViewModel.ConnectCommand.ExecuteAsync(null);
            Assert.Equal(VpnConnectionStatus.Connected, main.DashboardViewModel.ConnectionState);

            // Killing the process tree from outside simulates a dropped tunnel. The dashboard has
            // to notice this without any command, so the state is polled.
            foreach (var process in OpenVpnProcesses())
            {
                process.Kill(entireProcessTree: true);
            }

            await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.ConnectionState == VpnConnectionStatus.Disconnected);
            Assert.Equal("VPN 연결이 끊어졌습니다.", main.DashboardViewModel.StatusMessage);
        });
    }

    [Fact]
    public async Task Cancel_while_connecting_leaves_it_disconnected()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            var dashboard = main.DashboardViewModel;
            // The task is deliberately not awaited, so the connection is still in progress. While
            // a process exists, the button offers cancel and the command stays executable, so the
            // next execution cancels.
            Task connecting = dashboard.ConnectCommand.ExecuteAsync(null);
            await TestEnvironment.WaitUntilAsync(() => OpenVpnProcesses().Length > 0);
            Assert.Equal("취소", dashboard.ConnectButtonText);
            Assert.True(dashboard.ConnectCommand.CanExecute(null));

            await dashboard.ConnectCommand.ExecuteAsync(null);
            // After cancellation, the first execution must complete rather than hang.
            await connecting;
            Assert.Equal(VpnConnectionStatus.Disconnected, dashboard.ConnectionState);
            Assert.Equal("연결을 취소했습니다.", dashboard.StatusMessage);
            Assert.Empty(OpenVpnProcesses());
        });
    }
}
