/*
 * Reads and changes adapter IP settings through the WMI class Win32_NetworkAdapterConfiguration.
 * Each method loads every instance and keeps the IP-enabled adapters that match a caller key: the
 * service name, the caption or the interface index. For each match it fills the parameter object
 * of a WMI method and invokes it. GetDefaultGateway only reads values and reports them through out
 * parameters. The methods share no state, and each disposes its own class object and instance
 * collection.
 */
using System.Management;
using System.Linq;

namespace Shadowsocks.Util
{
    public static class NetworkManagement
    {
        /// <summary>
        /// The loop never breaks, so the last qualifying adapter in enumeration order wins. With no
        /// qualifying adapter, the outputs keep the "" and 0 set below.
        /// </summary>
        public static void GetDefaultGateway(out string defaultGateway, out uint interfaceIndex,
                                       out int metric)
        {
            defaultGateway = "";
            metric = 0;
            interfaceIndex = 0;
            
            // This is a WMI API method, which is guarenteed on XP and above
            using var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            using var moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // The type test skips adapters whose DefaultIPGateway is null, that is, adapters
                // with no gateway.
                if (mo["DefaultIPGateway"] is string[] && System.Convert.ToBoolean(mo["ipEnabled"]))
                {
                    // If either conversion throws, metric and interfaceIndex keep their earlier
                    // values (0 or a prior adapter's), while the gateway below is still
                    // overwritten.
                    try
                    {
                        metric = System.Convert.ToInt32(mo["IPConnectionMetric"]);
                        interfaceIndex = System.Convert.ToUInt32(mo["InterfaceIndex"]);
                    }
                    catch
                    {
                    }
                    // Only the first gateway of the adapter's list is reported.
                    defaultGateway = ((string[])(mo["DefaultIPGateway"]))[0];
                }
            }
        }
         
        public static void SetIP(string serviceName, string ipAddress, string subnetMask, string gateway, string dnsServers, int metric)
        {
            using (var mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    // Adapters are matched by ServiceName, and every match is changed. The (bool)
                    // cast unboxes the WMI IPEnabled value.
                    foreach (var objMO in moc.Cast<ManagementObject>().Where(managementObject => (bool)managementObject["IPEnabled"] && managementObject["ServiceName"].Equals(serviceName)))
                    {
                        // Change IP
                        using (ManagementBaseObject setIP = objMO.GetMethodParameters("EnableStatic"))
                        {
                            // EnableStatic is called only when an address or a mask is given. If
                            // only one is given, the other parameter stays unset.
                            if (!string.IsNullOrEmpty(ipAddress) || !string.IsNullOrEmpty(subnetMask))
                            {
                                if (!string.IsNullOrEmpty(ipAddress))
                                {
                                    // The WMI parameters take string arrays, so the single value
                                    // is wrapped.
                                    setIP["IPAddress"] = new[] {ipAddress};
                                }
                                if (!string.IsNullOrEmpty(subnetMask))
                                {
                                    setIP["SubnetMask"] = new[] {subnetMask};
                                }
                                objMO.InvokeMethod("EnableStatic", setIP, null);
                            }
                        }

                        // Change Gateway and Metric
                        if (!string.IsNullOrEmpty(gateway))
                        {
                            using (ManagementBaseObject setGateways = objMO.GetMethodParameters("SetGateways"))
                            {
                                setGateways["DefaultIPGateway"] = new [] { gateway };
                                // The metric array runs parallel to the gateway array, giving one
                                // cost per gateway.
                                setGateways["GatewayCostMetric"] = new [] { metric };
                                objMO.InvokeMethod("SetGateways", setGateways, null);
                            }
                        }

                        // Change DNS
                        using (ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder"))
                        {
                            setDNS["DNSServerSearchOrder"] = dnsServers.Split(new[] { ',' });
                            objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                        }
                    }
                }
            }
        }

        public static void SetNameservers(string nic, string dnsServers)
        {
            using (var mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    // Here the adapter is matched by Caption rather than ServiceName, and only its
                    // DNS search order is replaced.
                    foreach (var objMO in moc.Cast<ManagementObject>().Where(objMO => (bool) objMO["IPEnabled"] && objMO["Caption"].Equals(nic)))
                    {
                        using (ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder"))
                        {
                            setDNS["DNSServerSearchOrder"] = dnsServers.Split(new[] {','});
                            objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                        }
                    }
                }
            }
        }

        public static void SetDefaultMetric(uint interfaceIndex,
                                            int metric)
        {
            using (var mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    // Equals compares the boxed WMI value with the boxed uint argument, so the
                    // match depends on both being uint.
                    foreach (var objMO in moc.Cast<ManagementObject>().Where(objMO => (bool) objMO["IPEnabled"] && objMO["InterfaceIndex"].Equals(interfaceIndex)))
                    {
                        using (ManagementBaseObject setMetric = objMO.GetMethodParameters("SetIPConnectionMetric"))
                        {
                            // The WMI parameter is unsigned, so a negative metric wraps to a large
                            // value, for example -1 becomes 4294967295.
                            setMetric["IPConnectionMetric"] = (uint) metric;
                            objMO.InvokeMethod("SetIPConnectionMetric", setMetric, null);
                        }
                    }
                }
            }
        }
    }
}
