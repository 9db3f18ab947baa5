/*
 * Backs the settings page: auto-connect, tray and connection-time toggles that write straight
 * through to AppSettingsService, a Windows startup toggle, and commands for logout, exit, the log
 * folder, web pages and updates. The startup toggle is applied in the background through
 * WindowsStartupService under a one-slot semaphore, and CanChangeStartupSetting turns the toggle
 * off while an operation runs. Each startup operation rewrites the stored setting from the state
 * the service reports, not from the requested value. The update flow checks the server version,
 * downloads a staged installer and asks the exit service to quit and launch it, with cancellation
 * offered only until installation begins. Each status message replaces the previous one, and
 * messages set with the default option clear themselves after three seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using CommunityToolkit.Mvvm.Input;
using LorvoVex.Client.Models;
using LorvoVex.Client.Services;

namespace LorvoVex.Client.ViewModels;

public sealed class SettingsViewModel : BaseViewModel
{
    private readonly AppSettingsService appSettings;
    private readonly ApplicationExitService applicationExitService;
    private readonly IAuthService authService;
    private readonly AuthSessionService authSession;
    private readonly LorvoVexApiClient apiClient;
    private readonly ClientUpdateService clientUpdateService = new();
    private readonly DashboardViewModel dashboardViewModel;
    private readonly NavigationService navigationService;
    private readonly WindowsStartupService windowsStartupService;
    /// <summary>
    /// Returns true when the user agrees to log out; by default it shows a Yes/No message box.
    /// </summary>
    private readonly Func<bool> confirmLogout;
    /// <summary>
    /// Lets one startup-setting operation run at a time, so a toggle change and a refresh never
    /// call WindowsStartupService concurrently.
    /// </summary>
    private readonly SemaphoreSlim startupSettingSemaphore = new(1, 1);
    private bool runAtWindowsStartup;
    private bool canChangeStartupSetting = true;
    private string statusMessage = string.Empty;
    /// <summary>
    /// Token source for the pending auto-clear timer, replaced with every new message so an older
    /// timer cannot clear a newer message.
    /// </summary>
    private CancellationTokenSource? statusMessageCancellationTokenSource;
    /// <summary>
    /// True from the start of the installer handoff until CheckVersionAsync ends, and hides the
    /// cancel option meanwhile.
    /// </summary>
    private bool updateInstalling;

    public SettingsViewModel(
        NavigationService navigationService,
        AppSettingsService appSettings,
        AuthSessionService authSession,
        DashboardViewModel dashboardViewModel,
        ApplicationExitService applicationExitService,
        IAuthService authService,
        LorvoVexApiClient apiClient,
        WindowsStartupService windowsStartupService,
        Func<bool>? confirmLogout = null)
    {
        this.navigationService = navigationService;
        this.appSettings = appSettings;
        this.authSession = authSession;
        this.dashboardViewModel = dashboardViewModel;
        this.applicationExitService = applicationExitService;
        this.authService = authService;
        this.apiClient = apiClient;
        this.windowsStartupService = windowsStartupService;
        this.confirmLogout = confirmLogout ?? (() => System.Windows.MessageBox.Show(
            "로그아웃하시겠습니까?",
            "LorvoVex",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes);
        runAtWindowsStartup = appSettings.RunAtWindowsStartup;
        BackCommand = new RelayCommand(GoBack);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        ExitApplicationCommand = new AsyncRelayCommand(() => this.applicationExitService.RequestExitAsync());
        ShowVersionCommand = new AsyncRelayCommand(CheckVersionAsync);
        // The command raises a change for CanBeCanceled; forwarding it keeps bindings to
        // CanCancelUpdate current.
        ShowVersionCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "CanBeCanceled")
            {
                OnPropertyChanged(nameof(CanCancelUpdate));
            }
        };
        CancelUpdateCommand = new RelayCommand(() =>
        {
            // Cancels the token passed to CheckVersionAsync, and does nothing once installation
            // has started.
            if (CanCancelUpdate)
                ShowVersionCommand.Cancel();
        });
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
        OpenMyPageCommand = new RelayCommand(OpenMyPage);
        OpenSupportCommand = new RelayCommand(OpenSupport);
    }

    public bool RunAtWindowsStartup
    {
        get => runAtWindowsStartup;
        set
        {
            // A change is ignored while an operation is running. Otherwise the field changes first
            // and the system call follows in the background, and its result may later set the
            // value back.
            if (CanChangeStartupSetting && SetProperty(ref runAtWindowsStartup, value))
            {
                _ = ApplyStartupSettingAsync(value);
            }
        }
    }

    public bool CanChangeStartupSetting
    {
        get => canChangeStartupSetting;
        private set => SetProperty(ref canChangeStartupSetting, value);
    }

    public bool AutoConnectOnLaunch
    {
        get => appSettings.AutoConnectOnLaunch;
        set
        {
            if (appSettings.AutoConnectOnLaunch != value)
            {
                appSettings.AutoConnectOnLaunch = value;
                OnPropertyChanged(nameof(AutoConnectOnLaunch));
            }
        }
    }

    public bool MinimizeToTray
    {
        get => appSettings.MinimizeToTray;
        set
        {
            if (appSettings.MinimizeToTray != value)
            {
                appSettings.MinimizeToTray = value;
                OnPropertyChanged(nameof(MinimizeToTray));
            }
        }
    }

    public bool ShowConnectionTime
    {
        get => appSettings.ShowConnectionTime;
        set
        {
            if (appSettings.ShowConnectionTime != value)
            {
                appSettings.ShowConnectionTime = value;
                OnPropertyChanged(nameof(ShowConnectionTime));
            }
        }
    }

    public string Version => "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public IRelayCommand BackCommand { get; }
    public IAsyncRelayCommand LogoutCommand { get; }
    public IAsyncRelayCommand ExitApplicationCommand { get; }
    public IAsyncRelayCommand ShowVersionCommand { get; }
    public IRelayCommand CancelUpdateCommand { get; }
    public bool CanCancelUpdate => !updateInstalling && ShowVersionCommand.CanBeCanceled;
    public IRelayCommand OpenLogFolderCommand { get; }
    public IRelayCommand OpenMyPageCommand { get; }
    public IRelayCommand OpenSupportCommand { get; }

    public Task InitializeAsync()
    {
        return RefreshStartupStateAsync();
    }

    public async Task RefreshStartupStateAsync()
    {
        // Returns instead of queuing a second refresh when an operation already holds the toggle.
        if (!CanChangeStartupSetting)
        {
            return;
        }

        await startupSettingSemaphore.WaitAsync();
        try
        {
            CanChangeStartupSetting = false;
            bool requestedValue = appSettings.RunAtWindowsStartup;
            // The service reports what Windows actually has. For example, a request for true that
            // comes back failed with IsEnabled false stores false, unchecks the toggle and shows
            // the failure message.
            WindowsStartupOperationResult result = await windowsStartupService.SynchronizeAsync(requestedValue);
            bool actualValue = result.IsEnabled;
            appSettings.RunAtWindowsStartup = actualValue;
            SetRunAtWindowsStartup(actualValue);
            // A failure is reported only when startup was requested; a failure while the setting
            // is off gives no message here.
            if (!result.Success && requestedValue)
            {
                SetStatusMessage("Windows 시작 시 실행을 설정하지 못했습니다.", clearAfterDelay: true);
            }
        }
        finally
        {
            CanChangeStartupSetting = true;
            startupSettingSemaphore.Release();
        }
    }

    private void GoBack()
    {
        // Back leads to the dashboard only with stored credentials, because the dashboard is
        // guarded behind them.
        if (authSession.HasCredentials)
        {
            navigationService.NavigateTo<DashboardViewModel>();
            return;
        }

        navigationService.NavigateTo<LoginViewModel>();
    }

    private async Task LogoutAsync()
    {
        if (!authSession.HasCredentials)
        {
            GoBack();
            return;
        }

        if (!confirmLogout())
        {
            return;
        }

        // Session-ending stays set for the whole logout and is reset in finally, also after the
        // early return below.
        dashboardViewModel.SetSessionEnding(true);
        try
        {
            await dashboardViewModel.StopAccountRefreshAsync();
            // The VPN has to be confirmed disconnected before the server logout; if it is still in
            // another state after DisconnectAsync, logout stops and the credentials are kept.
            if (dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected)
            {
                await dashboardViewModel.DisconnectAsync();
                if (dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected)
                {
                    SetStatusMessage("VPN 연결 종료를 확인하지 못했습니다. 다시 시도해 주세요.");
                    return;
                }
            }

            // The server logout runs before local state is cleared, so if it throws, the session
            // stays intact and the catch shows a retry message.
            await authService.LogoutAsync(CancellationToken.None);
            authSession.Clear();
            dashboardViewModel.ClearAccount();
            SetStatusMessage(string.Empty);
            navigationService.NavigateTo<LoginViewModel>();
        }
        catch (Exception)
        {
            SetStatusMessage("로그아웃을 완료하지 못했습니다. 연결 상태를 확인한 후 다시 시도해 주세요.");
        }
        finally
        {
            dashboardViewModel.SetSessionEnding(false);
        }
    }

    private async Task CheckVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            SetStatusMessage("최신 버전을 확인하고 있습니다.", clearAfterDelay: false);
            ClientVersionInfo update = await apiClient.GetVersionAsync(cancellationToken);
            // A maintenance flag ends the check before any version comparison.
            if (update.Maintenance)
            {
                SetStatusMessage("현재 서버 점검 안내가 있습니다. 잠시 후 다시 확인해 주세요.");
                return;
            }

            Version currentVersion = typeof(SettingsViewModel).Assembly.GetName().Version!;
            // The server's version is compared with the assembly version, not with the display
            // string.
            if (!ClientUpdateService.IsNewer(update.CurrentVersion, currentVersion))
            {
                SetStatusMessage("현재 버전은 " + Version + "입니다. 새 업데이트가 없습니다.");
                return;
            }

            // Installing from the app needs both a configured update service and a download
            // signature; otherwise the user is only pointed to the homepage.
            if (!clientUpdateService.IsConfigured || string.IsNullOrEmpty(update.DownloadSignature))
            {
                SetStatusMessage("앱에서 설치할 수 없는 버전입니다. LorvoVex 홈페이지에서 최신 설치 파일을 받아 주세요.", clearAfterDelay: false);
                return;
            }

            SetStatusMessage("v" + update.CurrentVersion + " 설치 파일을 받고 있습니다.", clearAfterDelay: false);
            // The staged update is disposed when the block ends, including on the early return for
            // a connecting VPN and after a declined handoff.
            using (ClientUpdateService.StagedUpdate stagedUpdate = await clientUpdateService.DownloadAsync(update, currentVersion, cancellationToken))
            {
                // Checked after the download, so a connection that started meanwhile also blocks
                // installation.
                if (dashboardViewModel.ConnectionState == VpnConnectionStatus.Connecting)
                {
                    SetStatusMessage("VPN 연결이 완료된 뒤 업데이트를 다시 눌러 주세요.");
                    return;
                }

                // From here on cancellation is no longer offered, because the installer handoff
                // has begun.
                updateInstalling = true;
                OnPropertyChanged(nameof(CanCancelUpdate));
                SetStatusMessage("설치를 준비하고 있습니다.", clearAfterDelay: false);
                // The exit service receives the installer start action; a false result keeps the
                // app running and shows that nothing was installed.
                if (!await applicationExitService.RequestUpdateExitAsync(stagedUpdate.StartInstaller, cancellationToken))
                    SetStatusMessage("업데이트를 설치하지 않았습니다.");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SetStatusMessage("업데이트를 취소했습니다.");
        }
        catch (SecurityException)
        {
            SetStatusMessage("공식 업데이트 파일인지 확인하지 못해 설치하지 않았습니다.", clearAfterDelay: false);
        }
        catch
        {
            SetStatusMessage("업데이트를 완료하지 못했습니다. 잠시 후 다시 시도해 주세요.", clearAfterDelay: false);
        }
        finally
        {
            // Reset for every outcome, so CanCancelUpdate follows the command's own state again.
            updateInstalling = false;
            OnPropertyChanged(nameof(CanCancelUpdate));
        }
    }

    private void OpenLogFolder()
    {
        try
        {
            // For example %AppData%\LorvoVex\Logs. It is created first so the shell has a folder to
            // open on a first run.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorvoVex",
                "Logs");
            Directory.CreateDirectory(folder);
            // With UseShellExecute the shell opens the folder path in its default viewer.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
            SetStatusMessage("로그 폴더를 열었습니다.");
        }
        catch (Exception exception)
        {
            // The exception text is appended so the cause is visible to the user.
            SetStatusMessage("로그 폴더를 열 수 없습니다: " + exception.Message);
        }
    }

    private void OpenSupport()
    {
        // These pages call BrowserLauncher directly and report success as well as failure.
        if (BrowserLauncher.TryOpen(appSettings.SupportUrl))
        {
            SetStatusMessage("고객센터 페이지를 열었습니다.");
            return;
        }

        SetStatusMessage("고객센터 페이지를 열 수 없습니다.");
    }

    private void OpenMyPage()
    {
        if (BrowserLauncher.TryOpen(appSettings.MyPageUrl))
        {
            SetStatusMessage("마이페이지를 열었습니다.");
            return;
        }

        SetStatusMessage("마이페이지를 열 수 없습니다.");
    }

    private async Task ApplyStartupSettingAsync(bool requestedValue)
    {
        await startupSettingSemaphore.WaitAsync();
        try
        {
            CanChangeStartupSetting = false;
            // On success the toggle takes the value that Windows reports, which can differ from
            // the requested one.
            WindowsStartupOperationResult result = await windowsStartupService.SetEnabledAsync(requestedValue);
            if (result.Success)
            {
                appSettings.RunAtWindowsStartup = result.IsEnabled;
                SetRunAtWindowsStartup(result.IsEnabled);
                return;
            }

            // On failure the setting is rolled back to the state the service reports, and a
            // message is shown.
            bool actualValue = result.IsEnabled;
            appSettings.RunAtWindowsStartup = actualValue;
            SetRunAtWindowsStartup(actualValue);
            SetStatusMessage("Windows 시작 시 실행을 설정하지 못했습니다.");
        }
        finally
        {
            CanChangeStartupSetting = true;
            startupSettingSemaphore.Release();
        }
    }

    /// <summary>
    /// Writes the field directly, bypassing the public setter, so it starts no new
    /// ApplyStartupSettingAsync call and is not blocked by CanChangeStartupSetting.
    /// </summary>
    private void SetRunAtWindowsStartup(bool value)
    {
        if (runAtWindowsStartup == value)
        {
            return;
        }

        runAtWindowsStartup = value;
        OnPropertyChanged(nameof(RunAtWindowsStartup));
    }

    private void SetStatusMessage(string message, bool clearAfterDelay = true)
    {
        // Cancelling the previous timer stops an earlier message's delay from clearing this one.
        statusMessageCancellationTokenSource?.Cancel();
        statusMessageCancellationTokenSource?.Dispose();
        statusMessageCancellationTokenSource = null;

        StatusMessage = message;

        // Messages set with clearAfterDelay false, and blank ones, stay until they are replaced.
        if (!clearAfterDelay || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        statusMessageCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = statusMessageCancellationTokenSource.Token;
        _ = ClearStatusMessageLaterAsync(cancellationToken);
    }

    private async Task ClearStatusMessageLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The delay throws TaskCanceledException when a newer message cancels it, and the
            // catch below swallows it.
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            // Also checked here because the token can be cancelled just as the delay completes.
            if (!cancellationToken.IsCancellationRequested)
            {
                StatusMessage = string.Empty;
            }
        }
        catch (TaskCanceledException)
        {
        }
    }
}
