/*
 * Sign-in and sign-out tests that drive LoginViewModel and SettingsViewModel through MainViewModel
 * against the stub API. Some tests shorten the stub's token lifetimes to reach the refresh and
 * expiry paths. The logout test reaches two private fields by reflection, so renaming those fields
 * breaks it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;
using Xunit;

namespace LorvoVex.Client.Tests;

/// <summary>
/// Signing in and out against the stub API through MainViewModel.
/// </summary>
public class SignInTests
{
    [Fact]
    public async Task Good_credentials_open_the_dashboard_with_the_account_and_save_the_id()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            // The save-id flag is set before sign-in, so a successful login stores the id in
            // AppSettings.
            Assert.IsType<LoginViewModel>(main.CurrentViewModel).IsUserIdSaved = true;
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");

            Assert.Same(main.DashboardViewModel, main.CurrentViewModel);
            // A successful sign-in keeps the id and password on AuthSession.
            Assert.Equal(("alice", "alice-pass-1"), (main.AuthSession.UserId, main.AuthSession.Password));
            Assert.Equal("alice", main.AuthSession.Account?.VpnId);
            Assert.Equal("alice", main.AppSettings.SavedUserId);
            Assert.Equal("LorvoVex Premium", main.DashboardViewModel.ProductName);
            Assert.Equal("198.51.100.23", main.DashboardViewModel.PublicIp);
            Assert.True(main.DashboardViewModel.CanUseConnectionControl);
        });
    }

    [Theory]
    [InlineData("alice", "wrong-pass", "비밀번호가 일치하지 않습니다.")]
    [InlineData("nobody", "any-pass", "가입되지 않은 VPN 아이디입니다.")]
    [InlineData("carol", "carol-pass-3", "이용이 제한된 계정입니다. 고객센터로 문의해주세요.")]
    [InlineData("dave", "any-pass", "마이페이지에서 VPN 비밀번호를 먼저 설정해 주세요.")]
    public async Task Refused_sign_in_shows_the_mapped_message_and_stays_on_login(string userId, string password, string message)
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, userId, password);
            // A refused sign-in leaves the login page current and stores no credentials.
            var login = Assert.IsType<LoginViewModel>(main.CurrentViewModel);
            Assert.Equal(message, login.StatusMessage);
            Assert.False(main.AuthSession.HasCredentials);
        });
    }

    [Fact]
    public async Task Http_base_url_is_refused()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // The settings delegate writes an http ApiBaseUrl into settings.json before start. The
            // login is refused before any account data is shown.
            Assert.Equal("보안을 위해 HTTPS API 주소만 사용할 수 있습니다.", Assert.IsType<LoginViewModel>(main.CurrentViewModel).StatusMessage);
        }, settings => settings["ApiBaseUrl"] = "http://vpn-portal.example/api/v1");
    }

    [Fact]
    public async Task Expired_access_token_is_refreshed_once_and_the_call_succeeds()
    {
        // This edit sits outside RunAsync, so the shortened lifetime covers sign-in and is
        // restored only after the client has shut down.
        using var shortTokens = TestEnvironment.EditStubData(data => data["token_lifetime_seconds"]!["access"] = 1);
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // Waiting 1.5 s outlives the 1 s access token, so the next refresh meets an expired
            // token.
            await Task.Delay(1500);
            using var changed = TestEnvironment.EditStubData(data => TestEnvironment.StubUser(data, "alice")["current_connections"] = 2);
            main.NotifyWindowHidden();
            main.NotifyWindowRestored();
            // The new count of 2 / 3 can only arrive if the token refresh and the retried account
            // call both succeeded.
            await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.ConnectionsText == "2 / 3");
            // The status must not show the re-login message, which is what a failed refresh
            // produces.
            Assert.NotEqual("다시 로그인해 주세요.", main.DashboardViewModel.StatusMessage);
        });
    }

    [Fact]
    public async Task Refresh_token_the_server_no_longer_knows_ends_in_token_expired()
    {
        using var shortTokens = TestEnvironment.EditStubData(data =>
        {
            data["token_lifetime_seconds"]!["access"] = 1;
            // With the refresh token also at 1 s, both tokens have expired by the refresh, so the
            // client falls back to asking for a new login.
            data["token_lifetime_seconds"]!["refresh"] = 1;
        });
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            await Task.Delay(1500);
            main.NotifyWindowHidden();
            main.NotifyWindowRestored();
            await TestEnvironment.WaitUntilAsync(() => main.DashboardViewModel.StatusMessage == "다시 로그인해 주세요.");
        });
    }

    [Fact]
    public async Task Logout_from_settings_clears_the_session_and_the_server_refuses_the_old_token()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            await TestEnvironment.SignInAsync(main, "alice", "alice-pass-1");
            // The confirmation is a WPF message box, which cannot show here: the user says yes.
            typeof(SettingsViewModel).GetField("confirmLogout", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(main.SettingsViewModel, new Func<bool>(() => true));
            // The token store is private to MainViewModel. Reading it by reflection lets the test
            // keep the access token to replay after logout.
            var tokenStore = (TokenStore)typeof(MainViewModel).GetField("tokenStore", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!;
            string oldToken = tokenStore.AccessToken;

            main.NavigationService.NavigateTo<SettingsViewModel>();
            // Logout runs from the Settings page after the confirmation delegate has been replaced
            // to return true.
            await main.SettingsViewModel.LogoutCommand.ExecuteAsync(null);

            Assert.IsType<LoginViewModel>(main.CurrentViewModel);
            Assert.False(main.AuthSession.HasCredentials);
            Assert.Null(main.AuthSession.Account);
            // Both tokens are emptied locally.
            Assert.Equal((string.Empty, string.Empty), (tokenStore.AccessToken, tokenStore.RefreshToken));
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://vpn-portal.example/api/v1/account");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oldToken);
            // Replaying the old access token straight to the stub gets 401, so logout also ended
            // the session on the server.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
        });
    }
}
