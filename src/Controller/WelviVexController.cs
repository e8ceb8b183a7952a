using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Shadowsocks.Model;
using Shadowsocks.Properties;
using Shadowsocks.Util;
using Shadowsocks.ViewModel;
using SimpleJson;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// Holds the one configuration of the program, talks to the account backend for it and drives
    /// the tunnel.
    /// </summary>
    public class WelviVexController
    {
        private Configuration _config;
        private Wintun _wintun = new Wintun();

        public WelviVexController()
        {
            _config = Configuration.Load();
        }

        public Configuration GetCurrentConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// Returns the backend's code. On 200 the account, its deadline and its servers are stored
        /// and saved. A backend that can't be reached throws.
        /// </summary>
        public int Login(string email, string password)
        {
            HucResponse response = APIWelvivexWeb.Login(_config.baseApiUrl, email, password);
            if (response.code == 200)
            {
                JsonObject data = (JsonObject)response.data;
                List<Server> servers = new List<Server>();
                foreach (JsonObject item in (List<object>)data["servers"])
                {
                    servers.Add(new Server
                    {
                        ip = Convert.ToString(item["ip"]),
                        server_port = Convert.ToInt32(item["server_port"]),
                        password = Convert.ToString(item["password"]),
                        protocolparam = Convert.ToString(item["protocolparam"]),
                        remarks = Convert.ToString(item["remarks"]),
                        area_code = Convert.ToString(item["area_code"]),
                        area_image = Convert.ToString(item["area_image"])
                    });
                }
                _config.email = email;
                _config.password = password;
                _config.userId = Convert.ToString(data["user_id"]);
                _config.login_token = Convert.ToString(data["token"]);
                _config.deadline = Convert.ToString(data["deadline"]);
                _config.configs = servers;
                if (_config.index < 0 || _config.index >= servers.Count)
                {
                    _config.index = 0;
                }
                if (servers.Count > 0)
                {
                    _config.currentAreaVM = GenerateAreaListVM()[_config.index];
                }
                Configuration.Save(_config);
            }
            return response.code;
        }

        public int Signup(string email, string password)
        {
            return APIWelvivexWeb.Signup(_config.baseApiUrl, email, password).code;
        }

        public HucResponse VerifyUser(string userId, string terminalId)
        {
            return APIWelvivexWeb.VerifyUser(_config.baseApiUrl, userId, terminalId);
        }

        /// <summary>
        /// Connects to the configured server and waits for it; a failure is logged and leaves the
        /// tunnel down.
        /// </summary>
        public void Start()
        {
            try
            {
                Task<string> connect = _wintun.Connect(_config);
                connect.Start();
                connect.Wait();
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
                _wintun.DisConnect();
            }
        }

        public void Stop(bool wait)
        {
            _wintun.DisConnect(wait);
        }

        public bool IsStart()
        {
            return _wintun.LastServerIndex != -1;
        }

        /// <summary>
        /// Makes it the configured server, and reconnects to it when the tunnel is up on another.
        /// </summary>
        public void SelectServerIndex(int index)
        {
            _config.index = index;
            if (IsStart() && _wintun.LastServerIndex != index)
            {
                Stop(true);
                Start();
            }
        }

        /// <summary>
        /// One area a configured server, in the same order; Index is its position.
        /// </summary>
        public ObservableCollection<AreaVM> GenerateAreaListVM()
        {
            ObservableCollection<AreaVM> areas = new ObservableCollection<AreaVM>();
            for (int i = 0; i < _config.configs.Count; i++)
            {
                Server server = _config.configs[i];
                areas.Add(new AreaVM
                {
                    Index = i,
                    AreaName = server.remarks,
                    AreaCode = server.area_code,
                    AreaImageSource = server.area_image,
                    ServerIp = server.ip,
                    Checked = i == _config.index
                });
            }
            return areas;
        }

        /// <summary>
        /// The better of two pings in milliseconds; 500 means no answer.
        /// </summary>
        public static int PingTwoTimes(string ip)
        {
            return Math.Min(PingUtil.Ping(ip), PingUtil.Ping(ip));
        }

        /// <summary>
        /// An unstarted task giving the newest notices, at most count; empty on failure.
        /// </summary>
        public Task<ObservableCollection<NoticeVM>> GetNoticeListVM(int count)
        {
            return new Task<ObservableCollection<NoticeVM>>(() =>
            {
                ObservableCollection<NoticeVM> notices = new ObservableCollection<NoticeVM>();
                foreach (JsonObject item in APIWelvivexWeb.GetNoticeList(_config.baseApiUrl, count) ?? new List<object>())
                {
                    notices.Add(new NoticeVM
                    {
                        NoticeId = Convert.ToInt32(item["id"]),
                        NoticeTitle = Convert.ToString(item["title"]),
                        NoticeUrl = Convert.ToString(item["url"])
                    });
                }
                return notices;
            });
        }

        /// <summary>
        /// Writes pac.txt in the temp folder from the backend's GFW list and the proxy_pac_txt
        /// template. On failure the old file stays.
        /// </summary>
        public void UpdatePACFromGFWList()
        {
            try
            {
                string gfwlist = APIWelvivexWeb.GetGFWList(_config.baseApiUrl);
                if (string.IsNullOrEmpty(gfwlist))
                {
                    return;
                }
                List<string> domains = ParseGFWList(Encoding.UTF8.GetString(Convert.FromBase64String(gfwlist)));
                string pac = Utils.UnGzip(Resources.proxy_pac_txt).Replace("__DOMAINS__", SimpleJson.SimpleJson.SerializeObject(domains));
                File.WriteAllText(Utils.GetTempPath("pac.txt"), pac, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
            }
        }

        /// <summary>
        /// The domains of the list's rules. Comments (!), the [header], @@ exceptions and /regex/
        /// rules are left out; ||, |, a scheme, a leading dot and anything after the host go.
        /// </summary>
        private static List<string> ParseGFWList(string text)
        {
            List<string> domains = new List<string>();
            foreach (string raw in text.Split('\r', '\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("!") || line.StartsWith("[") || line.StartsWith("@@") || line.StartsWith("/"))
                {
                    continue;
                }
                line = line.TrimStart('|');
                int scheme = line.IndexOf("://");
                if (scheme >= 0)
                {
                    line = line.Substring(scheme + 3);
                }
                int end = line.IndexOfAny(new[] { '/', '^', ':', '*', '%', '?' });
                if (end >= 0)
                {
                    line = line.Substring(0, end);
                }
                line = line.Trim('.');
                if (line.Contains(".") && !domains.Contains(line))
                {
                    domains.Add(line);
                }
            }
            return domains;
        }
    }
}
