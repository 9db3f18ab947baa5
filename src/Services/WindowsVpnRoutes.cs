using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace LorvoVex.Client.Services;

internal static class WindowsVpnRoutes
{
    /// <summary>
    /// This is the status GetIpForwardTable returns when the buffer is too small; the size argument
    /// then holds the number of bytes needed.
    /// </summary>
    private const uint InsufficientBuffer = 122;
    /// <summary>
    /// Routes with this type, or with the metric below, are dropped before any comparison.
    /// </summary>
    private const uint InvalidRoute = 2;
    private const uint NoMetric = uint.MaxValue;
    /// <summary>
    /// The route table stores addresses in network byte order, so when read as a little-endian
    /// integer the raw value 128 is 128.0.0.0. A mask of 128 is therefore /1, and destinations 0
    /// and 128 are the two halves of IPv4.
    /// </summary>
    private const uint HalfMask = 128;
    private const int MaxLoggedInterfaces = 8;

    /// <summary>
    /// The final argument of 0 leaves rows unsorted, which is fine because every comparison below
    /// ignores row order.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetIpForwardTable", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetIpForwardTable(IntPtr table, ref uint size, int sorted);

    // Checks whether Windows will send this machine's packets to the tunnel interface.
    internal static CheckResult Check(IPAddress tunnelAddress)
    {
        // The tunnel address may also be assigned to another adapter.
        // Requiring a single owner keeps route verification attached to the actual tunnel.
        var assignedInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Select(static adapter => adapter.GetIPProperties())
            .Where(properties => properties.UnicastAddresses.Any(address =>
                address.Address.Equals(tunnelAddress)))
            .Select(static properties => properties.GetIPv4Properties()?.Index)
            .Distinct()
            .ToArray();
        // Passing the reader as a delegate means the route table is read only after the interface
        // check passes.
        return Inspect(assignedInterfaces, ReadRoutes);
    }

    // Errors are verification states for callers to report, not connection failures.
    internal static CheckResult Inspect(int?[] assignedInterfaces, Func<Route[]> readRoutes)
    {
        // A result like [null] or [0] fails this pattern but has length 1, so it is reported as a
        // missing IPv4 index rather than a missing interface.
        if (assignedInterfaces is not [int index] || index <= 0)
        {
            return new CheckResult(null, assignedInterfaces.Length switch
            {
                0 => "TunnelInterfaceNotFound",
                1 => "TunnelInterfaceHasNoIpv4Index",
                _ => "TunnelInterfaceAmbiguous"
            });
        }

        var active = readRoutes()
            .Where(route => route.Type != InvalidRoute && route.Metric != NoMetric)
            .ToArray();
        var defaults = active.Where(route => route.Mask == 0 && route.Destination == 0).ToArray();
        var vpnDefaultMetric = BestMetric(defaults);
        return new CheckResult(
            index,
            null,
            Half(0, active, defaults, vpnDefaultMetric),
            Half(HalfMask, active, defaults, vpnDefaultMetric));

        // Min over uint? gives null when the tunnel has no route in the set, and that null later
        // marks a prefix as having no VPN route.
        uint? BestMetric(IEnumerable<Route> routes) => routes
            .Where(route => (int)route.InterfaceIndex == index)
            .Min(static route => (uint?)route.Metric);

        HalfRoute Half(uint destination, Route[] active, Route[] defaults, uint? vpnDefaultMetric)
        {
            var split = active.Where(route => route.Mask == HalfMask && route.Destination == destination).ToArray();
            // Only when this /1 half has no candidate do the covering default routes
            // determine the packet path. A /1 loser still blocks selection of a default route.
            var candidates = split is [] ? defaults : split;
            // The default HalfRoute has outcome NoEligibleRoute and a null BestInterfaces.
            if (candidates is [])
                return default;

            // The metric is the best eligible route. Interfaces are just route evidence:
            // both Ethernet and the VPN can lead to a shared gateway.
            var metric = candidates.Min(static route => route.Metric);
            // The indexes are sorted so the logged list is stable across runs.
            var interfaces = candidates
                .Where(route => route.Metric == metric)
                .Select(static route => route.InterfaceIndex)
                .Distinct()
                .Order()
                .ToArray();
            var vpnSplitMetric = BestMetric(split);
            var vpnSelectedPrefixMetric = split is [] ? vpnDefaultMetric : vpnSplitMetric;
            // For example, /1 routes on tunnel 12 and Ethernet 7 that both have metric 5 give
            // MetricTie. If Ethernet had metric 3, the result would be OtherInterfacePreferred
            // with best metric 3.
            return new HalfRoute(
                interfaces.Contains((uint)index)
                    ? interfaces.Length == 1 ? RouteOutcome.VpnSelected : RouteOutcome.MetricTie
                    : vpnSelectedPrefixMetric is null
                        ? RouteOutcome.NoVpnRouteAtSelectedPrefix
                        : RouteOutcome.OtherInterfacePreferred,
                split.Length != 0 ? 1 : 0,
                metric,
                interfaces,
                vpnSplitMetric,
                vpnDefaultMetric);
        }
    }

    internal readonly record struct CheckResult(
        int? TunnelIndex,
        string? InterfaceIssue,
        HalfRoute Lower = default,
        HalfRoute Upper = default)
    {
        /// <summary>
        /// Both halves must resolve to the tunnel alone; a tie in either half counts as not
        /// verified.
        /// </summary>
        internal bool Verified => Lower.Outcome == RouteOutcome.VpnSelected
            && Upper.Outcome == RouteOutcome.VpnSelected;
        internal string ToLogLine() => InterfaceIssue is null
            ? $"[LorvoVex] IPv4 route snapshot: vpn_if={TunnelIndex}; lower={Lower.Describe()}; upper={Upper.Describe()}."
            : $"[LorvoVex] IPv4 route snapshot: vpn_if=none; reason={InterfaceIssue}; routes=not_checked.";
    }

    internal enum RouteOutcome
    {
        /// <summary>
        /// This is the enum's zero value, so a default HalfRoute reads as having no candidate
        /// route.
        /// </summary>
        NoEligibleRoute,
        VpnSelected,
        NoVpnRouteAtSelectedPrefix,
        OtherInterfacePreferred,
        MetricTie
    }

    internal readonly record struct HalfRoute(
        RouteOutcome Outcome,
        int PrefixLength,
        uint BestMetric,
        uint[] BestInterfaces,
        uint? VpnSplitMetric,
        uint? VpnDefaultMetric)
    {
        internal string Describe()
        {
            // The early return is needed because a default HalfRoute has a null BestInterfaces.
            if (Outcome is RouteOutcome.NoEligibleRoute)
                return Outcome.ToString();
            var interfaces = string.Join(",", BestInterfaces.Take(MaxLoggedInterfaces));
            // For example, ten interfaces log the first eight and then ",+2".
            if (BestInterfaces.Length > MaxLoggedInterfaces)
                interfaces += $",+{BestInterfaces.Length - MaxLoggedInterfaces}";
            return $"{Outcome}(prefix=/{PrefixLength},best_if={interfaces},best_metric={BestMetric}," +
                $"vpn_split_metric={VpnSplitMetric?.ToString() ?? "none"},vpn_default_metric={VpnDefaultMetric?.ToString() ?? "none"})";
        }
    }

    internal readonly record struct Route(
        uint Destination,
        uint Mask,
        uint InterfaceIndex,
        uint Type,
        uint Metric);

    // Keep the header and the first row contiguous; the OS owns the remaining rows.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct NativeTableHeader
    {
        public uint Count;
        /// <summary>
        /// The OS writes the remaining Count rows straight after this one, so their offset comes
        /// from the marshalled position of First.
        /// </summary>
        public NativeRoute First;
    }

    // Fixed layout for iphlpapi's MIB_IPFORWARDROW.
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    private struct NativeRoute
    {
        /// <summary>
        /// The gaps between offsets hold row fields that are not read here.
        /// </summary>
        [FieldOffset(0)] public uint Destination;
        [FieldOffset(4)] public uint Mask;
        [FieldOffset(16)] public uint InterfaceIndex;
        [FieldOffset(20)] public uint Type;
        [FieldOffset(36)] public uint Metric;
    }

    internal static Route[] ReadRoutes()
    {
        var size = 0u;
        // A zero pointer with size zero only asks for the required size.
        var status = GetIpForwardTable(IntPtr.Zero, ref size, 0);
        // A retry covers the table growing between the size query and the copy, since that call
        // returns 122 with a larger size. If the loop ends without a table, the last status is
        // thrown.
        for (var attempt = 0; attempt < 3 && status == InsufficientBuffer; attempt++)
        {
            // A size above int.MaxValue throws OverflowException instead of wrapping.
            var capacity = checked((int)size);
            var table = Marshal.AllocHGlobal(capacity);
            try
            {
                status = GetIpForwardTable(table, ref size, 0);
                // This continue still runs the finally block, so each attempt frees its own
                // buffer.
                if (status != 0)
                    continue;
                if (capacity < sizeof(int))
                    throw new InvalidDataException("IPv4 route table has no header.");
                var rowOffset = Marshal.OffsetOf<NativeTableHeader>(nameof(NativeTableHeader.First)).ToInt32();
                var rowSize = Marshal.SizeOf<NativeRoute>();
                var count = Marshal.ReadInt32(table);
                // Multiplying in long keeps a large count from overflowing before the bounds test.
                // The test keeps row reads inside the allocated buffer.
                if (count < 0 || rowOffset + (long)count * rowSize > capacity)
                    throw new InvalidDataException("IPv4 route table has invalid bounds.");
                var routes = new Route[count];
                for (var i = 0; i < count; i++)
                {
                    // Each row is copied into a managed Route, so the buffer can be freed once
                    // this returns.
                    var row = Marshal.PtrToStructure<NativeRoute>(IntPtr.Add(table, rowOffset + i * rowSize));
                    routes[i] = new Route(row.Destination, row.Mask, row.InterfaceIndex, row.Type, row.Metric);
                }
                return routes;
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        throw new Win32Exception((int)status);
    }
}
