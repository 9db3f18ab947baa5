/*
 * Tests for page switching in MainViewModel's NavigationService, the Windows start-up toggle, and
 * the commands that open pages or folders through the shell. The shell found on PATH records each
 * opened target in a log file. ShellOpened reads that log back, and pointing PATH elsewhere makes
 * opening fail.
 */
using LorvoVex.Client.ViewModels;
using Xunit;

namespace LorvoVex.Client.Tests;

/// <summary>
/// Navigation, the start-up switch and the links that open through the shell, as MainViewModel
/// joins them.
/// </summary>
public class NavigationAndLinksTests
{
    [Fact]
    public async Task Dashboard_without_credentials_sends_back_to_login_and_settings_back_returns_there()
    {
        // This test calls StartAsync and ShutdownAsync directly instead of RunAsync. The
        // try/finally gives the same shutdown guarantee.
        var main = await TestEnvironment.StartAsync();
        try
        {
            Assert.IsType<LoginViewModel>(main.CurrentViewModel);
            // Without credentials the dashboard request is turned back, so the login page stays
            // current.
            main.NavigationService.NavigateTo<DashboardViewModel>();
            Assert.IsType<LoginViewModel>(main.CurrentViewModel);

            main.NavigationService.NavigateTo<SettingsViewModel>();
            Assert.Same(main.SettingsViewModel, main.CurrentViewModel);
            // Back returns to the page that was current before Settings, which is still login.
            main.SettingsViewModel.BackCommand.Execute(null);
            Assert.IsType<LoginViewModel>(main.CurrentViewModel);
        }
        finally
        {
            await main.ShutdownAsync();
        }
    }

    [Fact]
    public async Task Run_at_startup_reverts_with_a_warning_where_task_scheduler_is_missing()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            var settings = main.SettingsViewModel;
            // The start-up sync already failed to enable it at load.
            Assert.False(settings.RunAtWindowsStartup);
            settings.RunAtWindowsStartup = true;
            // The toggle runs asynchronously and disables itself while working. Waiting until it
            // can change again and reads false shows that the attempt failed and the value was
            // reverted.
            await TestEnvironment.WaitUntilAsync(() => settings.CanChangeStartupSetting && !settings.RunAtWindowsStartup);
            // The failed value is not persisted to AppSettings.
            Assert.False(main.AppSettings.RunAtWindowsStartup);
            Assert.Equal("Windows 시작 시 실행을 설정하지 못했습니다.", settings.StatusMessage);
        });
    }

    [Fact]
    public async Task Login_links_open_through_the_shell_and_say_so_when_there_is_none()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            var login = Assert.IsType<LoginViewModel>(main.CurrentViewModel);
            login.RegisterCommand.Execute(null);
            // Opening through the shell may finish after Execute returns, so the test polls the
            // shell log for the register URL.
            await TestEnvironment.WaitUntilAsync(() => TestEnvironment.ShellOpened().Contains(main.AppSettings.RegisterUrl));
            Assert.Equal(string.Empty, login.StatusMessage);

            // With no shell on PATH, opening fails and the failure message is set before Execute
            // returns.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                login.RegisterCommand.Execute(null);
                Assert.Equal("회원가입 페이지를 열 수 없습니다.", login.StatusMessage);
            }
            finally
            {
                // PATH is process-wide, so it is restored for the tests that run after this one.
                Environment.SetEnvironmentVariable("PATH", TestEnvironment.ShellPath);
            }
        });
    }

    [Fact]
    public async Task Settings_opens_my_page_support_and_the_log_folder()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            var settings = main.SettingsViewModel;
            settings.OpenMyPageCommand.Execute(null);
            // Each command sets its status message at once, while the shell logs the target later.
            Assert.Equal("마이페이지를 열었습니다.", settings.StatusMessage);
            settings.OpenSupportCommand.Execute(null);
            Assert.Equal("고객센터 페이지를 열었습니다.", settings.StatusMessage);
            settings.OpenLogFolderCommand.Execute(null);
            Assert.Equal("로그 폴더를 열었습니다.", settings.StatusMessage);

            string logFolder = Path.Combine(TestEnvironment.SettingsFolder, "Logs");
            // All three targets must be logged before comparing.
            await TestEnvironment.WaitUntilAsync(() => TestEnvironment.ShellOpened().Length == 3);
            // Both sides are sorted, so the test does not depend on the order in which the shell
            // wrote its log lines.
            Assert.Equal(
                new[] { main.AppSettings.MyPageUrl, main.AppSettings.SupportUrl, logFolder }.Order(),
                TestEnvironment.ShellOpened().Order());
        });
    }
}
