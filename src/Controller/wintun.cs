/*
 * Sets up and tears down a system-wide tunnel through an external wintun helper process. Connect
 * resolves the server, pins a host route to it through the current default gateway, starts the
 * helper, waits for its adapter and gives the adapter a fixed address. Outside global mode,
 * Connect also routes each entry of the chnroutes list through that gateway. DisConnect undoes
 * this using the gateway, interface index and server IP saved by Connect, so Connect must run
 * first for any route to be removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.NetworkInformation;

using Shadowsocks.Util;
using Shadowsocks.Model;
using Shadowsocks.Properties;

namespace Shadowsocks.Controller
{
    class Wintun
    {

        /// <summary>
        /// Read when this file exists; otherwise the list is unpacked from the gzipped embedded
        /// resource.
        /// </summary>
        public static string CHNROUTES_FILE = Utils.GetTempPath("chnroutes.txt");
        private static string WINTUN_EXE_FILE = Utils.GetTempPath("wintun.exe");
        private static string WINTUN_DLL_FILE = Utils.GetTempPath("wintun.dll");
        private NetworkInterface _interface;
        private int _interfaceIndex;
        /// <summary>
        /// These three values are captured from the default gateway in Connect and reused when
        /// adding and deleting routes.
        /// </summary>
        private string _localGateway;
        private uint _localInterfaceIndex;
        private int _localMetric;
        private Process _tunProc;
        private string _serverIp;
        /// <summary>
        /// Stays -1 until Connect finishes and is set back to -1 by DisConnect.
        /// </summary>
        public int LastServerIndex = -1;
        public int LastProxyMode = 1;

        /// <summary>
        /// Kills the helper before removing routes; the server host route is deleted only if
        /// Connect recorded a server IP.
        /// </summary>
        public void DisConnect(bool wait = false)
        {
            BaseUtils.KillProcess("wintun");
            if (_serverIp != null)
            {
                WinApiRouteManager.DeleteRoute(_serverIp, "255.255.255.255", _localGateway, _localInterfaceIndex);
                _serverIp = null;
            }
            if (wait)
            {
                // With wait set, this blocks until every listed route has been deleted; otherwise
                // the deletion keeps running in the background after the method returns.
                DelChnRoutes().Wait();
            }
            else
            {
                DelChnRoutes();
            }

            LastServerIndex = -1;
        }

        /// <summary>
        /// Takes the first adapter whose description contains "WireGuard Tunnel" and keeps its IPv4
        /// index for callers of GetInterfaceindex.
        /// </summary>
        private bool getWintunInterface()
        {
            bool rt = false;
            NetworkInterface[] interfaceList = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface item in interfaceList)
            {
                if (item.Description.Contains("WireGuard Tunnel"))
                {
                    _interfaceIndex = item.GetIPProperties().GetIPv4Properties().Index;
                    rt = true;
                    _interface = item;
                    break;
                }
            }

            return rt;
        }

        private void waitForWintunStart()
        {
            int cnt = 0;
            // Polls at most about 121 times, 100 ms apart, so roughly 12 seconds. It returns
            // silently on timeout, leaving any earlier interface in place.
            while (!getWintunInterface() && cnt++ < 120)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Entries are separated by '#', and each entry holds a destination and a mask separated by
        /// '|'.
        /// </summary>
        public Task AddChnRoutes()
        {
            return Task.Factory.StartNew(() =>
            {
                string[] lines = GetChnroutesContent().Split('#');
                foreach (string item in lines)
                {
                    var a = item.Split('|');
                    WinApiRouteManager.AddRoute(a[0], a[1], _localGateway, _localInterfaceIndex, _localMetric);
                }
            });
        }

        public Task DelChnRoutes()
        {
            return Task.Factory.StartNew(() =>
            {
                // Skips the work when no gateway has been captured yet, for example before the
                // first Connect.
                if (string.IsNullOrEmpty(_localGateway) || _localInterfaceIndex == 0) return;

                string[] lines = GetChnroutesContent().Split('#');
                foreach (string item in lines)
                {
                    var a = item.Split('|');
                    WinApiRouteManager.DeleteRoute(a[0], a[1], _localGateway, _localInterfaceIndex);
                }
            });
        }

        /// <summary>
        /// Any previous Process object is disposed before a new one is made. The helper runs hidden
        /// with logging silenced.
        /// </summary>
        private void _startWintun(int mtu, string device, string proxy)
        {
            _tunProc?.Dispose();
            _tunProc = new Process();
            _tunProc.StartInfo.Arguments = string.Format("-mtu {0} -device {1} -loglevel {2} -proxy {3}", mtu, device, "silent", proxy);
            _tunProc.StartInfo.FileName = WINTUN_EXE_FILE;

            // The exe and dll are extracted only if they are missing from the temp path.
            TouchWintunExeFile();
            TouchWintunDllFile();

            _tunProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            _tunProc.StartInfo.UseShellExecute = false;
            _tunProc.StartInfo.CreateNoWindow = true;
            _tunProc.Start();
        }

        public int GetInterfaceindex()
        {
            return _interfaceIndex;
        }

        /// <summary>
        /// Returns 0 when no adapter has been found or when reading the statistics throws.
        /// </summary>
        public long StatisticsTrafficSent()
        {
            try
            {
                return _interface == null ? 0 : _interface.GetIPv4Statistics().BytesSent;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public long StatisticsTrafficReceived()
        {
            try
            {
                return _interface == null ? 0 : _interface.GetIPv4Statistics().BytesReceived;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The task is created unstarted, so the caller must start it. When it finishes it returns
        /// an empty string.
        /// </summary>
        public Task<string> Connect(Configuration config)
        {
            return new Task<string>(() =>
            {
                Server server = config.configs[config.index];
                byte[] paramdata = System.Text.Encoding.UTF8.GetBytes(server.protocolparam);
                int ServerIndex = config.index;
                bool GlobalMode = config.sysProxyMode == (int)ProxyMode.Global;

                // Only the first resolved IPv4 address is used, as the routes are IPv4, and it goes
                // into both the host route and the helper's proxy URL so the two agree.
                var ip_address = Dns.GetHostEntry(server.ip).AddressList.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
                string addr = "max://" + Convert.ToBase64String(paramdata) + ":" + server.password + "@" + ip_address + ":" + server.server_port.ToString();


                // The default gateway is read before the tunnel exists, so the saved values point
                // at the physical route.
                NetworkManagement.GetDefaultGateway(out _localGateway, out _localInterfaceIndex, out _localMetric);
                // The host route keeps traffic to the server itself on the original gateway rather
                // than looping into the tunnel.
                WinApiRouteManager.AddRoute(ip_address, "255.255.255.255", _localGateway, _localInterfaceIndex, _localMetric);
                _serverIp = ip_address;
                _startWintun(1500, "wintun", addr);

                // Addressing is applied only after the wait, because it needs the adapter to be
                // present.
                waitForWintunStart();
                NetworkManagement.SetIP("wintun", "10.0.0.2", "255.255.255.0", "10.0.0.1", "8.8.8.8,8.8.4.4", 1);


                // AddChnRoutes is not awaited, so Connect can finish before all routes are in
                // place.
                if (!GlobalMode)
                {
                    AddChnRoutes();
                }

                LastServerIndex = ServerIndex;
                LastProxyMode = config.sysProxyMode;

                return "";
            });
        }

        /// <summary>
        /// The resource is picked by whether the OS is 64-bit, not by the bitness of the current
        /// process.
        /// </summary>
        public void TouchWintunExeFile()
        {
            if (File.Exists(WINTUN_EXE_FILE)) return;

            if (Environment.Is64BitOperatingSystem)
            {
                FileManager.UncompressFile(WINTUN_EXE_FILE, Resources.wintun64_exe);
            }
            else
            {
                FileManager.UncompressFile(WINTUN_EXE_FILE, Resources.wintun32_exe);
            }
        }
        public void TouchWintunDllFile()
        {
            if (File.Exists(WINTUN_DLL_FILE)) return;
            if (Environment.Is64BitOperatingSystem)
            {
                FileManager.UncompressFile(WINTUN_DLL_FILE, Resources.wintun64_dll);
            }
            else
            {
                FileManager.UncompressFile(WINTUN_DLL_FILE, Resources.wintun32_dll);
            }
        }

        private string GetChnroutesContent()
        {
            if (File.Exists(CHNROUTES_FILE))
            {
                return File.ReadAllText(CHNROUTES_FILE, Encoding.UTF8);
            }
            else
            {
                return Utils.UnGzip(Resources.chnroutes_txt);
            }
        }
    }
}
