/*
 * Declares the network queries behind the dashboard: the public and VPN addresses, whether default
 * routes point through the VPN, traffic counters, and logging of shown values.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LorvoVex.Client.Services
{
    public interface INetworkInfoService
    {
        Task<string> GetPublicIpAddressAsync(CancellationToken cancellationToken);
        Task<bool> HasVpnDefaultRoutesAsync(CancellationToken cancellationToken);
        string GetVpnIpAddress();
        NetworkTrafficSnapshot GetTrafficSnapshot(bool preferVpnInterface);
        void LogDashboardPublicIpValue(string value, bool applied);
        void LogDashboardStatus(string message);
    }
}
