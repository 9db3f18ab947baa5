/*
 * Backs the login screen: it holds the entered id and password, validates them and calls the auth
 * service. On success it stores the credentials in the session, hands the account to the
 * dashboard, saves the remember-id choice and navigates to the dashboard. The IsLoggingIn flag
 * drives the login command's CanExecute, the button text and whether the fields are editable, and
 * editing either field clears the last status message. Link commands open pages through a browser
 * delegate and set a message only when opening fails.
 */
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using LorvoVex.Client.Models;
using LorvoVex.Client.Services;

namespace LorvoVex.Client.ViewModels;

public sealed class LoginViewModel : BaseViewModel
{
    private readonly AppSettingsService appSettings;
    private readonly IAuthService authService;
    private readonly AuthSessionService authSession;
    private readonly DashboardViewModel dashboardViewModel;
    private readonly NavigationService navigationService;
    private readonly Func<string, bool> openBrowser;
    private bool isUserIdSaved; private bool isLoggingIn;
    private string userId = string.Empty;
    private string password = string.Empty;
    private string statusMessage = string.Empty;

    public LoginViewModel(
        NavigationService navigationService,
        AuthSessionService authSession,
        AppSettingsService appSettings,
        IAuthService authService,
        DashboardViewModel dashboardViewModel,
        Func<string, bool>? openBrowser = null)
    {
        this.navigationService = navigationService;
        this.authSession = authSession;
        this.appSettings = appSettings;
        this.authService = authService;
        this.dashboardViewModel = dashboardViewModel;
        // Falls back to BrowserLauncher.TryOpen when no opener is passed; the delegate returns
        // whether a page was opened.
        this.openBrowser = openBrowser ?? BrowserLauncher.TryOpen;
        // The saved id is restored only while the remember-id setting is on, so the field starts
        // blank otherwise.
        userId = appSettings.IsUserIdSaved ? appSettings.SavedUserId : string.Empty;
        isUserIdSaved = appSettings.IsUserIdSaved;
        LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
        OpenVpnPasswordCommand = new RelayCommand(OpenVpnPasswordPage);
        RegisterCommand = new RelayCommand(ShowRegisterMessage);
        ServiceApplyCommand = new RelayCommand(() => OpenWebPage("https://service.example/shop/"));
        SupportCommand = new RelayCommand(() => OpenWebPage(appSettings.SupportUrl));
    }

    public string UserId
    {
        get => userId;
        set
        {
            if (SetProperty(ref userId, value))
            {
                ClearStatusMessage();
                LoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => password;
        set
        {
            if (SetProperty(ref password, value))
            {
                ClearStatusMessage();
                LoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsUserIdSaved
    {
        get => isUserIdSaved;
        set
        {
            if (SetProperty(ref isUserIdSaved, value))
            {
                // The setting is written as soon as the box changes, and unchecking also wipes the
                // stored id at once rather than waiting for the next successful login.
                appSettings.IsUserIdSaved = value;
                if (!value)
                    appSettings.SavedUserId = string.Empty;
            }
        }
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

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool IsLoggingIn
    {
        get => isLoggingIn;
        private set
        {
            // A change re-evaluates CanLogin and refreshes both properties derived from the flag.
            if (SetProperty(ref isLoggingIn, value))
            {
                LoginCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(LoginButtonText));
                OnPropertyChanged(nameof(CanEditCredentials));
            }
        }
    }

    public string LoginButtonText => IsLoggingIn ? "로그인 중..." : "로그인";
    public bool CanEditCredentials => !IsLoggingIn;
    public IAsyncRelayCommand LoginCommand { get; }
    public IRelayCommand OpenVpnPasswordCommand { get; }
    public IRelayCommand RegisterCommand { get; }
    public IRelayCommand ServiceApplyCommand { get; }
    public IRelayCommand SupportCommand { get; }

    private void OpenWebPage(string url)
    {
        if (!openBrowser(url))
            StatusMessage = "브라우저를 열지 못했습니다. 잠시 후 다시 시도해 주세요.";
    }

    private bool CanLogin()
    {
        return !IsLoggingIn;
    }

    private async Task LoginAsync()
    {
        // Returns at once if a login is already running, even when the method is reached without
        // the command's CanExecute check.
        if (IsLoggingIn)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(UserId)) { StatusMessage = "VPN 아이디를 입력해 주세요."; return; }
        if (string.IsNullOrWhiteSpace(Password)) { StatusMessage = "비밀번호를 입력해 주세요."; return; }
        // The values are captured before the await, so later edits to the fields cannot change
        // what is stored in the session.
        string submittedUserId = UserId;
        string submittedPassword = Password;

        IsLoggingIn = true;
        StatusMessage = string.Empty;
        try
        {
            AuthResult result = await authService.LoginAsync(submittedUserId, submittedPassword, CancellationToken.None);
            if (!result.Success)
            {
                StatusMessage = result.Message;
                return;
            }

            // Session and dashboard are filled before navigating, because a dashboard navigation
            // without stored credentials is sent back to login.
            authSession.SetCredentials(submittedUserId, submittedPassword, result.Account);
            dashboardViewModel.ApplyAccount(result.Account);
            // The remember-id choice is persisted here on success. For example, with the box
            // checked and id "a" the saved id becomes "a"; unchecked, it becomes empty.
            appSettings.IsUserIdSaved = IsUserIdSaved;
            appSettings.SavedUserId = IsUserIdSaved ? submittedUserId : string.Empty;
            navigationService.NavigateTo<DashboardViewModel>();
            if (appSettings.AutoConnectOnLaunch)
            {
                dashboardViewModel.TryAutoConnect();
            }

            // Clearing Password goes through its setter, which also clears the status message
            // before the success message is set.
            Password = string.Empty;
            StatusMessage = "로그인 성공! 대시보드로 이동 중...";
        }
        catch (Exception)
        {
            StatusMessage = "로그인을 완료하지 못했습니다. 잠시 후 다시 시도해 주세요.";
            return;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private void ClearStatusMessage()
    {
        if (!string.IsNullOrEmpty(StatusMessage))
        {
            StatusMessage = string.Empty;
        }
    }

    private void OpenVpnPasswordPage()
    {
        if (!openBrowser(appSettings.MyPageUrl))
        {
            StatusMessage = "마이페이지의 VPN 비밀번호 설정을 열 수 없습니다.";
        }
    }

    private void ShowRegisterMessage()
    {
        if (!openBrowser(appSettings.RegisterUrl))
        {
            StatusMessage = "회원가입 페이지를 열 수 없습니다.";
        }
    }
}
