/*
 * Builds a MIB_IPFORWARDROW from dotted addresses and passes it to CreateIpForwardEntry or
 * DeleteIpForwardEntry to add or remove an IPv4 route. AddRoute and DeleteRoute share Row, so a
 * route is removed by passing the same destination, mask, gateway and interface index it was added
 * with. Only AddRoute sets a metric.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// IPv4 routes through iphlpapi. Each call returns the Windows error code, 0 on success.
    /// </summary>
    public static class WinApiRouteManager
    {
        private const uint MIB_IPROUTE_TYPE_INDIRECT = 4;
        private const uint MIB_IPPROTO_NETMGMT = 3;

        /// <summary>
        /// The sequential layout, with fields in this order and size, matches the native row that
        /// the API reads by reference. Reordering or retyping a field breaks both calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public int dwForwardMetric1;
            public int dwForwardMetric2;
            public int dwForwardMetric3;
            public int dwForwardMetric4;
            public int dwForwardMetric5;
        }

        [DllImport("iphlpapi.dll")]
        private static extern uint CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        [DllImport("iphlpapi.dll")]
        private static extern uint DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        /// <summary>
        /// The metric goes into the primary metric. Row leaves the other four at -1.
        /// </summary>
        public static uint AddRoute(string dest, string mask, string gateway, uint ifIndex, int metric)
        {
            MIB_IPFORWARDROW row = Row(dest, mask, gateway, ifIndex);
            row.dwForwardMetric1 = metric;
            return CreateIpForwardEntry(ref row);
        }

        public static uint DeleteRoute(string dest, string mask, string gateway, uint ifIndex)
        {
            MIB_IPFORWARDROW row = Row(dest, mask, gateway, ifIndex);
            return DeleteIpForwardEntry(ref row);
        }

        private static MIB_IPFORWARDROW Row(string dest, string mask, string gateway, uint ifIndex)
        {
            // Routes are marked indirect, through a gateway, and as set by network management.
            // Policy, age and next-hop AS stay 0.
            return new MIB_IPFORWARDROW
            {
                dwForwardDest = Address(dest),
                dwForwardMask = Address(mask),
                dwForwardNextHop = Address(gateway),
                dwForwardIfIndex = ifIndex,
                dwForwardType = MIB_IPROUTE_TYPE_INDIRECT,
                dwForwardProto = MIB_IPPROTO_NETMGMT,
                dwForwardMetric2 = -1,
                dwForwardMetric3 = -1,
                dwForwardMetric4 = -1,
                dwForwardMetric5 = -1
            };
        }

        /// <summary>
        /// The address in network byte order, as the API wants it.
        /// </summary>
        private static uint Address(string address)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(address.Trim()).GetAddressBytes(), 0);
        }
    }
}
