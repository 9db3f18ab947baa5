/*
 * Gathers network facts for the dashboard: the public address from an echo service, the tunnel
 * adapter's IPv4 address, whether default routes run through it, and byte counters. It also writes
 * dashboard events to the app log. The tunnel adapter is the first adapter that is up and whose
 * name or description contains one of the marker words; the VPN address and the route check both
 * depend on finding it. Failures turn into empty, false or zero results so polling callers keep
 * running, while a cancellation requested by the caller still propagates.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LorvoVex.Client.Services;

/// <summary>
/// Reads the tunnel adapter, its routes and traffic from the OS, and the public address from an
/// echo service.
/// </summary>
public sealed class NetworkInfoService : INetworkInfoService
{
    private const string PublicIpEchoUrl = "https://api.ipify.org";
    /// <summary>
    /// Matched case-insensitively against both name and description; if several adapters match, the
    /// first in the OS's enumeration order wins.
    /// </summary>
    private static readonly string[] TunnelAdapterMarkers = ["TAP", "Wintun", "OpenVPN"];
    /// <summary>
    /// Shared by all instances, with a 10-second limit per request.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<string> GetPublicIpAddressAsync(CancellationToken cancellationToken)
    {
        try
        {
            string text = (await HttpClient.GetStringAsync(PublicIpEchoUrl, cancellationToken).ConfigureAwait(false)).Trim();
            // A reply that is not an address, such as an error page, gives an empty string instead
            // of text on screen.
            return IPAddress.TryParse(text, out _) ? text : string.Empty;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Network errors and timeouts give an empty string; only a cancellation the caller
            // asked for escapes the filter and propagates.
            return string.Empty;
        }
    }

    public async Task<bool> HasVpnDefaultRoutesAsync(CancellationToken cancellationToken)
    {
        // With no tunnel adapter, or no IPv4 address on it, there is nothing to check, so the
        // result is false.
        if (!IPAddress.TryParse(GetVpnIpAddress(), out IPAddress? address))
        {
            return false;
        }

        try
        {
            // The route table is read through iphlpapi, which is only on Windows; elsewhere the
            // check reports unverified.
            var result = await Task.Run(() => WindowsVpnRoutes.Check(address), cancellationToken).ConfigureAwait(false);
            AppLog.AppendLine(result.ToLogLine());
            return result.Verified;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.AppendLine($"[LorvoVex] IPv4 route check failed ({ex.GetType().Name}): {ex.Message}");
            return false;
        }
    }

    public string GetVpnIpAddress()
    {
        NetworkInterface? adapter = FindTunnelAdapter();
        // Takes the first IPv4 unicast address of the tunnel adapter; an adapter with only IPv6
        // addresses, or no adapter at all, gives an empty string.
        return adapter?.GetIPProperties().UnicastAddresses
            .FirstOrDefault(static address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            ?.Address.ToString() ?? string.Empty;
    }

    public NetworkTrafficSnapshot GetTrafficSnapshot(bool preferVpnInterface)
    {
        try
        {
            NetworkInterface? tunnel = preferVpnInterface ? FindTunnelAdapter() : null;
            // With preferVpnInterface and a tunnel present, only the tunnel's counters are summed.
            // Otherwise every adapter that is up and not loopback is summed, so the figure then
            // includes ordinary traffic.
            IEnumerable<NetworkInterface> adapters = tunnel is not null
                ? [tunnel]
                : NetworkInterface.GetAllNetworkInterfaces().Where(static adapter =>
                    adapter.OperationalStatus == OperationalStatus.Up &&
                    adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            long received = 0;
            long sent = 0;
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceStatistics statistics = adapter.GetIPStatistics();
                received += statistics.BytesReceived;
                sent += statistics.BytesSent;
            }

            return new NetworkTrafficSnapshot(received, sent);
        }
        catch (NetworkInformationException)
        {
            // An OS error while reading statistics gives zero counters instead of an exception in
            // the dashboard's once-a-second ticker.
            return default;
        }
    }

    public void LogDashboardPublicIpValue(string value, bool applied)
    {
        AppLog.AppendLine($"[LorvoVex] Dashboard public IP: value={(string.IsNullOrEmpty(value) ? "none" : value)}; applied={applied}.");
    }

    public void LogDashboardStatus(string message)
    {
        AppLog.AppendLine($"[LorvoVex] Dashboard status: {message}");
    }

    private static NetworkInterface? FindTunnelAdapter()
    {
        return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(static adapter =>
            adapter.OperationalStatus == OperationalStatus.Up &&
            TunnelAdapterMarkers.Any(marker =>
                adapter.Description.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                adapter.Name.Contains(marker, StringComparison.OrdinalIgnoreCase)));
    }
}
