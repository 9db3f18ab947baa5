/*
 * Declares cancellable connect and disconnect calls that return a status and message, plus an
 * event that reports status changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorvoVex.Client.Models;

namespace LorvoVex.Client.Services
{
    public interface IVpnService
    {
        event EventHandler<VpnConnectionResult> ConnectionStatusChanged;
        Task<VpnConnectionResult> ConnectAsync(CancellationToken cancellationToken);
        Task<VpnConnectionResult> DisconnectAsync(CancellationToken cancellationToken);
    }
}
