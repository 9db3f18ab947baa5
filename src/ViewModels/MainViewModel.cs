/*
 * Composition root of the client: the constructor builds the shared settings, session, token
 * store, API client, auth and VPN services and the long-lived dashboard and settings view models,
 * then registers factories with the navigation service. InitializeAsync has to run after
 * construction; it loads settings, refreshes the startup state, reapplies API options from the
 * loaded settings and then shows the login screen. Every navigation passes through
 * OnCurrentViewModelChanged, which keeps the dashboard behind stored credentials and starts or
 * stops the dashboard's account refresh. ShutdownAsync and Dispose share one disposed flag, so
 * whichever runs first does the teardown.
 */
using LorvoVex.Client.Services;

namespace LorvoVex.Client.ViewModels;

public sealed class MainViewModel : BaseViewModel, IDisposable
{
    private readonly IAuthService authService;
    private readonly LorvoVexApiClient apiClient;
    private readonly OpenVpnService vpnService;
    private readonly TokenStore tokenStore;
    private readonly WindowsStartupService windowsStartupService;
    private BaseViewModel currentViewModel;
    private bool disposed;

    public MainViewModel()
    {
        AppSettings = new AppSettingsService();
        AuthSession = new AuthSessionService();
        tokenStore = new TokenStore();
        apiClient = new LorvoVexApiClient(ApiOptions.FromSettings(AppSettings), tokenStore);
        // Each login asks AppSettings whether to use the mock fallback, so changing that setting
        // takes effect without rebuilding the service.
        authService = new ApiAuthService(apiClient, new MockAuthService(), () => AppSettings.UseMockAuthFallback);
        var networkInfoService = new NetworkInfoService();
        vpnService = new OpenVpnService(AuthSession);
        windowsStartupService = new WindowsStartupService();
        NavigationService = new NavigationService();
        NavigationService.CurrentViewModelChanged += OnCurrentViewModelChanged;

        DashboardViewModel = new DashboardViewModel(vpnService, networkInfoService, NavigationService, AppSettings, AuthSession, apiClient);
        ApplicationExitService = new ApplicationExitService(DashboardViewModel);
        SettingsViewModel = new SettingsViewModel(
            NavigationService,
            AppSettings,
            AuthSession,
            DashboardViewModel,
            ApplicationExitService,
            authService,
            apiClient,
            windowsStartupService);

        // This factory constructs a new LoginViewModel each time it is invoked, while the
        // dashboard and settings factories return the single instances built above.
        NavigationService.Register(() => new LoginViewModel(
            NavigationService,
            AuthSession,
            AppSettings,
            authService,
            DashboardViewModel));
        NavigationService.Register(() => DashboardViewModel);
        NavigationService.Register(() => SettingsViewModel);
    }

    public AppSettingsService AppSettings { get; }
    public ApplicationExitService ApplicationExitService { get; }
    public AuthSessionService AuthSession { get; }
    public DashboardViewModel DashboardViewModel { get; }
    public NavigationService NavigationService { get; }
    public SettingsViewModel SettingsViewModel { get; }

    public async Task InitializeAsync()
    {
        await AppSettings.InitializeAsync();
        await SettingsViewModel.InitializeAsync();
        // The options are applied again because the client was created before
        // AppSettings.InitializeAsync had run.
        apiClient.UpdateOptions(ApiOptions.FromSettings(AppSettings));
        await apiClient.InitializeAsync();
        NavigationService.NavigateTo<LoginViewModel>();
    }

    public async Task ShutdownAsync()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Account refresh is stopped and settings are flushed before the objects they rely on are
        // disposed.
        await DashboardViewModel.StopAccountRefreshAsync();
        await AppSettings.FlushAsync();
        DashboardViewModel.Dispose();
        vpnService.Dispose();
        AuthSession.Clear();
        tokenStore.Clear();
        AppSettings.Dispose();
        apiClient.Dispose();
    }

    public BaseViewModel? CurrentViewModel
    {
        get => currentViewModel;
        private set => SetProperty(ref currentViewModel, value!);
    }

    private void OnCurrentViewModelChanged(BaseViewModel viewModel)
    {
        // A dashboard request without credentials is redirected to login, and CurrentViewModel is
        // not set to the dashboard.
        if (viewModel == DashboardViewModel && !AuthSession.HasCredentials)
        {
            NavigationService.NavigateTo<LoginViewModel>();
            return;
        }

        // Leaving the dashboard pauses its account refresh; arriving at it resumes refresh only
        // after CurrentViewModel has been updated.
        if (CurrentViewModel == DashboardViewModel && viewModel != DashboardViewModel)
        {
            DashboardViewModel.DeactivateAccountRefresh();
        }

        CurrentViewModel = viewModel;
        if (viewModel == DashboardViewModel)
        {
            DashboardViewModel.ActivateAccountRefresh();
        }

        if (viewModel == SettingsViewModel)
        {
            // The refresh is not awaited, so the page shows at once and the startup toggle updates
            // when Windows reports its state.
            _ = SettingsViewModel.RefreshStartupStateAsync();
        }
    }

    public void NotifyWindowHidden()
    {
        // Hiding the window pauses refresh whatever page is shown, while restoring resumes it only
        // when the dashboard is current.
        DashboardViewModel.DeactivateAccountRefresh();
    }

    public void NotifyWindowRestored()
    {
        if (CurrentViewModel == DashboardViewModel)
        {
            DashboardViewModel.ActivateAccountRefresh();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        DashboardViewModel.Dispose();
        vpnService.Dispose();
        AuthSession.Clear();
        tokenStore.Clear();
        apiClient.Dispose();
        AppSettings.Dispose();
    }
}
