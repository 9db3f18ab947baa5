/*
 * Dashboard tests that start a fresh client, sign in against the stub API and then read
 * DashboardViewModel. Some tests edit the stub data file between refreshes. Hiding and restoring
 * the window is what makes the dashboard refresh, so those tests can see server-side changes
 * without signing in again.
 */
using LorvoVex.Client.Models;
using LorvoVex.Client.ViewModels;
using Xunit;

namespace LorvoVex.Client.Tests;

/// <summary>
/// What the dashboard shows and allows for the account that signed in.
/// </summary>
public class DashboardTests
{
    [Fact]
    public async Task Account_without_a_product_cannot_connect()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            // bob signs in successfully but his account carries no product.
            await TestEnvironment.SignInAsync(main, "bob", "bob-pass-2");
            // The dashboard still opens. What is refused is only the connection control and the
            // connect command.
            Assert.Same(main.DashboardViewModel, main.CurrentViewModel);
            Assert.False(main.DashboardViewModel.CanUseConnectionControl);
            Assert.False(main.DashboardViewModel.ConnectCommand.CanExecute(null));
            Assert.Equal("이용 가능한 VPN 상품이 없습니다.", main.DashboardViewModel.StatusMessage);
        });
    }

    [Fact]
    public async Task Auto_connect_connects_after_sign_in()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            // The flag is set on the login view model before sign-in, because auto-connect is read
            // when the dashboard opens after login.
            Assert.IsType<LoginViewModel>(main.CurrentViewModel).AutoConnectOnLaunch = true;
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // Connecting runs in the background, so the test polls the state instead of asserting
            // it once.
            await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.ConnectionState == VpnConnectionStatus.Connected);
        });
    }

    [Fact]
    public async Task Account_changed_on_the_server_is_seen_after_a_refresh()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // The text is built as current / max connections. The stub starts alice at 0 of 3.
            Assert.Equal("0 / 3", main.DashboardViewModel.ConnectionsText);
            // The edit only changes the stub file. The client sees it only on its next refresh,
            // and the file is restored when `changed` is disposed.
            using var changed = TestEnvironment.EditStubData(data =>
            {
                TestEnvironment.StubUser(data, "alice")["current_connections"] = 1;
                TestEnvironment.StubUser(data, "alice")["product_name"] = "LorvoVex Family";
        });
        // Hiding stops the refresh and restoring the window on the dashboard starts it again.
        main.NotifyWindowHidden();
        main.NotifyWindowRestored();
        // The product name is the last value to change, so once it matches the test treats the
        // refresh as finished.
        await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.ProductName == "LorvoVex Family");
        Assert.Equal("1 / 3", main.DashboardViewModel.ConnectionsText);
        // The refresh also updates the shared AuthSession account, not only the dashboard fields.
        Assert.Equal("LorvoVex Family", main.AuthSession.Account?.ProductName);

        // active_product may arrive as a plain string naming the product, with no status at all.
        using var plainProduct = TestEnvironment.EditStubData(data =>
        {
            var alice = TestEnvironment.StubUser(data, "alice");
            alice.Remove("product_name");
            alice.Remove("product_status");
            // Both name keys are removed, so the product name can only come from this string.
            alice["active_product"] = "LorvoVex Solo";
        });
        // Hiding and restoring again forces a second refresh for the second edit.
        main.NotifyWindowHidden();
        main.NotifyWindowRestored();
        await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.ProductName == "LorvoVex Solo");
        // With no status key anywhere, ProductStatus becomes empty rather than keeping the
        // previous value.
        Assert.Equal(string.Empty, main.DashboardViewModel.ProductStatus);
        });
    }

    [Fact]
    public async Task Connection_time_is_hidden_when_the_setting_is_off()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            // The setting is changed before sign-in, so the dashboard starts with the timer
            // display off.
            main.SettingsViewModel.ShowConnectionTime = false;
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            await main.DashboardViewModel.ConnectCommand.ExecuteAsync(null);
            // Traffic text only appears once the connection reports stats. At that point the time
            // would have been shown if the setting allowed it.
            await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.TrafficText.Length > 0);
            Assert.Equal(string.Empty, main.DashboardViewModel.ConnectedTime);
        });
    }
}
