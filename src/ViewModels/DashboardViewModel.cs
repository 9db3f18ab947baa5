/*
 * Drives the dashboard. It turns account data into display strings, runs the connect, cancel and
 * disconnect flow against the VPN service, and keeps two background loops: a one-second ticker for
 * time, address and traffic while connected, and a one-minute account refresh while the screen is
 * active. ConnectionState is the hub, since its setter raises the dependent texts and the
 * command's CanExecute. ApplyConnectionResult is the one place that moves it from service results,
 * and it starts or stops the ticker. Service events may arrive on any thread and are posted to the
 * captured UI context. Each connect runs as connectTask with its own CancellationTokenSource, so
 * the toggle and DisconnectAsync can cancel it and wait for it.
 */
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using LorvoVex.Client.Models;
using LorvoVex.Client.Services;

namespace LorvoVex.Client.ViewModels;

/// <summary>
/// Account and connection screen. One command connects, cancels or disconnects depending on the
/// state; the account is refreshed every minute while the dashboard is showing.
/// </summary>
public sealed class DashboardViewModel : BaseViewModel, IDisposable
{
    private static readonly TimeSpan AccountRefreshInterval = TimeSpan.FromMinutes(1);
    private readonly IVpnService vpnService;
    private readonly INetworkInfoService networkInfoService;
    private readonly AppSettingsService appSettings;
    private readonly AuthSessionService authSession;
    private readonly LorvoVexApiClient apiClient;
    // Captured on the UI thread so VPN events raised on other threads update bindings there.
    private readonly SynchronizationContext? synchronizationContext = SynchronizationContext.Current;
    private ApiAccountInfo? account;
    private VpnConnectionStatus connectionState;
    /// <summary>
    /// Set by the owner through SetSessionEnding, and while true the button is disabled whatever
    /// the state.
    /// </summary>
    private bool sessionEnding;
    /// <summary>
    /// Address measured through the tunnel. It overrides the account's address on screen until the
    /// tunnel closes.
    /// </summary>
    private string? connectedPublicIp;
    /// <summary>
    /// Start time for the elapsed-time display, set on the transition into Connected.
    /// </summary>
    private DateTimeOffset connectedAt;
    /// <summary>
    /// Non-null only while a ConnectAsync run is in progress; the toggle, DisconnectAsync and
    /// Dispose cancel through it.
    /// </summary>
    private CancellationTokenSource? connectCancellation;
    /// <summary>
    /// The latest connect run, awaited by DisconnectAsync. It starts completed, so awaiting it
    /// before any connect returns at once.
    /// </summary>
    private Task connectTask = Task.CompletedTask;
    private CancellationTokenSource? tickerCancellation;
    /// <summary>
    /// Non-null means the refresh loop is active. refreshTask is kept so StopAccountRefreshAsync
    /// can wait for the loop to end.
    /// </summary>
    private CancellationTokenSource? refreshCancellation;
    private Task refreshTask = Task.CompletedTask;
    private string productName = string.Empty;
    private string productStatus = string.Empty;
    private string expireDate = string.Empty;
    private string connectionsText = string.Empty;
    private string publicIp = string.Empty;
    private string connectedTime = string.Empty;
    private string vpnIpAddress = string.Empty;
    private string trafficText = string.Empty;
    private string statusMessage = string.Empty;

    public DashboardViewModel(
        IVpnService vpnService,
        INetworkInfoService networkInfoService,
        NavigationService navigationService,
        AppSettingsService appSettings,
        AuthSessionService authSession,
        LorvoVexApiClient apiClient)
    {
        this.vpnService = vpnService;
        this.networkInfoService = networkInfoService;
        this.appSettings = appSettings;
        this.authSession = authSession;
        this.apiClient = apiClient;
        vpnService.ConnectionStatusChanged += OnConnectionStatusChanged;
        // Concurrent runs are allowed so the same button can cancel a connection in progress.
        ConnectCommand = new AsyncRelayCommand(ToggleConnectionAsync, () => CanUseConnectionControl, AsyncRelayCommandOptions.AllowConcurrentExecutions);
    }

    public VpnConnectionStatus ConnectionState
    {
        get => connectionState;
        private set
        {
            // The dependent texts and the command are raised only when the state actually changes.
            if (SetProperty(ref connectionState, value))
            {
                OnPropertyChanged(nameof(ConnectButtonText));
                OnPropertyChanged(nameof(ConnectionStateText));
                OnPropertyChanged(nameof(PublicIpLabel));
                RaiseCanUseConnectionControl();
            }
        }
    }

    public string ConnectButtonText => ConnectionState switch
    {
        VpnConnectionStatus.Connecting => "취소",
        VpnConnectionStatus.Connected => "연결 끊기",
        _ => "연결하기"
    };

    public string ConnectionStateText => ConnectionState switch
    {
        VpnConnectionStatus.Connecting => "연결 중",
        VpnConnectionStatus.Connected => "연결됨",
        _ => "연결 안됨"
    };

    /// <summary>
    /// A running connection can always be cancelled or ended; a new one needs a product.
    /// </summary>
    public bool CanUseConnectionControl => !sessionEnding &&
        (ConnectionState != VpnConnectionStatus.Disconnected || (account is not null && !account.HasExplicitNoActiveProduct()));

    public IAsyncRelayCommand ConnectCommand { get; }
    public string PublicIpLabel => ConnectionState == VpnConnectionStatus.Connected ? "VPN 공인 IP" : "공인 IP";
    public string ProductName { get => productName; private set => SetProperty(ref productName, value); }
    public string ProductStatus { get => productStatus; private set => SetProperty(ref productStatus, value); }
    public string ExpireDate { get => expireDate; private set => SetProperty(ref expireDate, value); }
    public string ConnectionsText { get => connectionsText; private set => SetProperty(ref connectionsText, value); }
    public string PublicIp { get => publicIp; private set => SetProperty(ref publicIp, value); }
    public string ConnectedTime { get => connectedTime; private set => SetProperty(ref connectedTime, value); }
    public string VpnIpAddress { get => vpnIpAddress; private set => SetProperty(ref vpnIpAddress, value); }
    public string TrafficText { get => trafficText; private set => SetProperty(ref trafficText, value); }
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }

    /// <summary>
    /// A null account clears every account field. Days left are added only when known, so with 12
    /// the expiry text gets " (12일 남음)" appended.
    /// </summary>
    public void ApplyAccount(ApiAccountInfo? newAccount)
    {
        account = newAccount;
        ProductName = newAccount?.GetProductName() ?? string.Empty;
        ProductStatus = newAccount?.GetProductStatus() ?? string.Empty;
        int? daysLeft = newAccount?.GetDaysLeft();
        ExpireDate = (newAccount?.GetExpireDate() ?? string.Empty) + (daysLeft is null ? string.Empty : $" ({daysLeft}일 남음)");
        // Current over maximum connections, for example 1 / 3.
        ConnectionsText = newAccount is null ? string.Empty : $"{newAccount.GetCurrentConnections()} / {newAccount.GetMaxConnections()}";
        // The address seen through the tunnel stays on screen until the tunnel closes.
        PublicIp = connectedPublicIp ?? newAccount?.PublicIp ?? string.Empty;
        // Only an explicit no-product flag sets a status here; the same flag blocks a new
        // connection through CanUseConnectionControl.
        if (newAccount?.HasExplicitNoActiveProduct() == true)
        {
            SetStatus(ApiErrorMessageMapper.ToVpnMessage("NO_ACTIVE_PRODUCT"));
        }

        RaiseCanUseConnectionControl();
    }

    public void ClearAccount()
    {
        connectedPublicIp = null;
        ApplyAccount(null);
        // The chained assignment clears all four tunnel and status texts.
        ConnectedTime = VpnIpAddress = TrafficText = StatusMessage = string.Empty;
    }

    public void SetSessionEnding(bool value)
    {
        sessionEnding = value;
        RaiseCanUseConnectionControl();
    }

    public void TryAutoConnect()
    {
        // Connects only from Disconnected with a usable account. The run is stored in connectTask,
        // so a later disconnect waits for it.
        if (ConnectionState == VpnConnectionStatus.Disconnected && CanUseConnectionControl)
        {
            connectTask = ConnectAsync();
        }
    }

    public async Task DisconnectAsync()
    {
        // A connection still being made is cancelled and awaited first, so it cannot come up
        // after the disconnect.
        connectCancellation?.Cancel();
        await connectTask;
        // Called with no token, so the teardown always runs to completion.
        VpnConnectionResult result = await vpnService.DisconnectAsync(CancellationToken.None);
        ApplyConnectionResult(result);
    }

    /// <summary>
    /// A second call while the loop is active does nothing.
    /// </summary>
    public void ActivateAccountRefresh()
    {
        if (refreshCancellation is not null)
        {
            return;
        }

        refreshCancellation = new CancellationTokenSource();
        refreshTask = RefreshAccountLoopAsync(refreshCancellation.Token);
    }

    /// <summary>
    /// Only signals the loop, which then ends through its own catch. Clearing the field lets
    /// ActivateAccountRefresh start a fresh loop.
    /// </summary>
    public void DeactivateAccountRefresh()
    {
        refreshCancellation?.Cancel();
        refreshCancellation?.Dispose();
        refreshCancellation = null;
    }

    /// <summary>
    /// Also waits for the loop to exit, so no account update lands after this returns.
    /// </summary>
    public async Task StopAccountRefreshAsync()
    {
        DeactivateAccountRefresh();
        await refreshTask;
    }

    /// <summary>
    /// Unsubscribes first, so later service events no longer reach this view model. It then signals
    /// the refresh loop, any connect and the ticker, without awaiting any of them.
    /// </summary>
    public void Dispose()
    {
        vpnService.ConnectionStatusChanged -= OnConnectionStatusChanged;
        DeactivateAccountRefresh();
        connectCancellation?.Cancel();
        tickerCancellation?.Cancel();
    }

    /// <summary>
    /// One button with three meanings, chosen by state. While Connecting it only cancels, and the
    /// running ConnectAsync reports the cancellation itself.
    /// </summary>
    private Task ToggleConnectionAsync()
    {
        switch (ConnectionState)
        {
            case VpnConnectionStatus.Connecting:
                connectCancellation?.Cancel();
                return Task.CompletedTask;
            case VpnConnectionStatus.Connected:
                return DisconnectAsync();
            default:
                return connectTask = ConnectAsync();
        }
    }

    private async Task ConnectAsync()
    {
        // Each run owns its own source, which is disposed when the run ends; connectCancellation
        // points at it only in the meantime.
        using var cancellation = new CancellationTokenSource();
        connectCancellation = cancellation;
        ConnectionState = VpnConnectionStatus.Connecting;
        SetStatus("VPN에 연결하고 있습니다.");
        try
        {
            VpnConfigResult config = await apiClient.GetVpnConfigAsync(cancellation.Token);
            // The fresh config is stored in the session before connecting, because OpenVpnService
            // reads the server settings from there.
            authSession.SetVpnConfig(config);
            ApplyAccount(config.Account);
            // An account with no active product stops here, and the status set in ApplyAccount
            // explains why.
            if (config.Account?.HasExplicitNoActiveProduct() == true)
            {
                ConnectionState = VpnConnectionStatus.Disconnected;
                return;
            }

            VpnConnectionResult result = await vpnService.ConnectAsync(cancellation.Token);
            // The VPN service answers a cancel with its own Disconnected result instead of
            // throwing, so the message is replaced here to say the connect was cancelled.
            if (cancellation.IsCancellationRequested && result.Status != VpnConnectionStatus.Connected)
            {
                result = result with { Message = "연결을 취소했습니다." };
            }

            ApplyConnectionResult(result);
            if (result.Status == VpnConnectionStatus.Connected)
            {
                await CheckConnectedNetworkAsync(cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancel during the config request throws instead of returning a result, and ends up
            // here.
            ApplyConnectionResult(new VpnConnectionResult(VpnConnectionStatus.Disconnected, "연결을 취소했습니다."));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // HttpRequestException maps to NETWORK_ERROR. A TaskCanceledException that this run's
            // own cancel did not cause, such as the API client's timeout, maps to API_TIMEOUT.
            string code = ex switch
            {
                ApiException apiException => apiException.Code,
                HttpRequestException => "NETWORK_ERROR",
                _ => "API_TIMEOUT"
            };
            ApplyConnectionResult(new VpnConnectionResult(VpnConnectionStatus.Disconnected, ApiErrorMessageMapper.ToVpnMessage(code)));
        }
        finally
        {
            // Cleared on every exit, so a late toggle cannot cancel a finished run.
            connectCancellation = null;
        }
    }

    private async Task CheckConnectedNetworkAsync(CancellationToken cancellationToken)
    {
        string address = await networkInfoService.GetPublicIpAddressAsync(cancellationToken);
        // Applied only if the reply is an address and the tunnel is still up, so a drop during the
        // lookup does not leave the tunnel's address on screen.
        bool applied = IPAddress.TryParse(address, out _) && ConnectionState == VpnConnectionStatus.Connected;
        networkInfoService.LogDashboardPublicIpValue(address, applied);
        if (applied)
        {
            connectedPublicIp = address;
            PublicIp = address;
        }

        // Only the outcome is logged; the dashboard state does not change either way.
        if (!await networkInfoService.HasVpnDefaultRoutesAsync(cancellationToken))
        {
            // Split or unverifiable routes are noted for support, not shown as a failure.
            networkInfoService.LogDashboardStatus("VPN 기본 경로를 확인하지 못했습니다.");
        }
    }

    private void ApplyConnectionResult(VpnConnectionResult result)
    {
        // Sampled before the state changes, so the ticker starts only on the transition into
        // Connected, not on a repeated Connected.
        bool wasConnected = ConnectionState == VpnConnectionStatus.Connected;
        ConnectionState = result.Status;
        if (!string.IsNullOrEmpty(result.Message))
        {
            SetStatus(result.Message);
        }

        if (result.Status == VpnConnectionStatus.Connected && !wasConnected)
        {
            connectedAt = DateTimeOffset.Now;
            tickerCancellation = new CancellationTokenSource();
            _ = TickConnectedDetailsAsync(tickerCancellation.Token);
        }
        else if (result.Status == VpnConnectionStatus.Disconnected)
        {
            // Stopping the ticker and clearing the tunnel values puts the account's own address
            // back on screen.
            tickerCancellation?.Cancel();
            tickerCancellation = null;
            connectedPublicIp = null;
            PublicIp = account?.PublicIp ?? string.Empty;
            ConnectedTime = VpnIpAddress = TrafficText = string.Empty;
        }
    }

    private void OnConnectionStatusChanged(object? sender, VpnConnectionResult result)
    {
        // When already on the captured thread, or when there is no captured context, the result is
        // applied directly.
        if (synchronizationContext is null || synchronizationContext == SynchronizationContext.Current)
        {
            ApplyConnectionResult(result);
            return;
        }

        synchronizationContext.Post(_ => ApplyConnectionResult(result), null);
    }

    private async Task TickConnectedDetailsAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            do
            {
                // Runs once immediately and then every second. The elapsed time shows as hh:mm:ss,
                // so 3725 seconds gives 01:02:05, and the field is blank when the setting hides
                // it.
                ConnectedTime = appSettings.ShowConnectionTime ? (DateTimeOffset.Now - connectedAt).ToString(@"hh\:mm\:ss") : string.Empty;
                VpnIpAddress = networkInfoService.GetVpnIpAddress();
                // Counts only the tunnel adapter when one is found, and all active adapters
                // otherwise.
                NetworkTrafficSnapshot traffic = networkInfoService.GetTrafficSnapshot(preferVpnInterface: true);
                TrafficText = $"수신 {FormatBytes(traffic.BytesReceived)} / 송신 {FormatBytes(traffic.BytesSent)}";
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshAccountLoopAsync(CancellationToken cancellationToken)
    {
        // Fetches immediately and then every minute. API errors show as a status and the loop goes
        // on, while network errors and the client's timeout are skipped silently. Cancellation
        // ends the loop through the outer catch. Any other exception ends the loop and faults
        // refreshTask, which StopAccountRefreshAsync then rethrows.
        using var timer = new PeriodicTimer(AccountRefreshInterval);
        try
        {
            do
            {
                try
                {
                    ApiAccountInfo refreshed = await apiClient.GetAccountAsync(cancellationToken);
                    // The session is updated before the screen, so other users of the session see
                    // the same account.
                    authSession.UpdateAccount(refreshed);
                    ApplyAccount(refreshed);
                }
                catch (ApiException ex)
                {
                    SetStatus(ApiErrorMessageMapper.ToVpnMessage(ex.Code, ex.Message));
                }
                catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    // A missed refresh keeps the last account on screen; the next tick tries again.
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void SetStatus(string message)
    {
        // Every status shown is also written to the app log.
        StatusMessage = message;
        networkInfoService.LogDashboardStatus(message);
    }

    private void RaiseCanUseConnectionControl()
    {
        OnPropertyChanged(nameof(CanUseConnectionControl));
        // ConnectCommand is assigned last in the constructor, so the null check covers a call that
        // arrives before that.
        ConnectCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picks the largest binary unit reached and shows one decimal: 1536 gives 1.5 KB, 5242880
    /// gives 5.0 MB, and 1000 stays 1000 B.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / 1024.0:0.0} KB",
        _ => $"{bytes} B"
    };
}
