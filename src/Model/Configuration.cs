using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Shadowsocks.Controller;
using Shadowsocks.ViewModel;

namespace Shadowsocks.Model
{
    /// <summary>
    /// The account, the server list and the settings, kept as JSON in gui-config.json beside the
    /// program.
    /// </summary>
    public class Configuration
    {
        private static readonly string CONFIG_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gui-config.json");

        public string email = "";
        public string password = "";
        public bool autoLogin;
        public string currentVersion;
        public string baseApiUrl = "http://127.0.0.1:8081/api";
        public string backendUrl = "http://127.0.0.1:8081";
        public string frontendUrl = "http://127.0.0.1:8081";
        public string supportUrl = "";
        public string userId = "";
        public string login_token = "";
        public string terminal_id;
        public string deadline = "";
        public int latest_notice_id;
        public int index;
        public List<Server> configs = new List<Server>();
        public int sysProxyMode = (int)ProxyMode.Pac;
        public AreaVM currentAreaVM = new AreaVM();

        /// <summary>
        /// The account website: sign-in handler, payment and password pages.
        /// </summary>
        public string GetBackendUrl()
        {
            return backendUrl;
        }

        /// <summary>
        /// The public website: account page and downloads.
        /// </summary>
        public string GetFrontendUrl()
        {
            return frontendUrl;
        }

        /// <summary>
        /// Reads gui-config.json, or starts afresh when there is none or it can't be read. The
        /// version is always the program's own, and an installation without a terminal id gets a
        /// new one, which the next Save keeps.
        /// </summary>
        public static Configuration Load()
        {
            Configuration config = null;
            if (File.Exists(CONFIG_FILE))
            {
                try
                {
                    config = SimpleJson.SimpleJson.DeserializeObject<Configuration>(File.ReadAllText(CONFIG_FILE));
                }
                catch (Exception e)
                {
                    Logging.LogUsefulException(e);
                }
            }
            config = config ?? new Configuration();
            config.configs = config.configs ?? new List<Server>();
            config.currentAreaVM = config.currentAreaVM ?? new AreaVM();
            config.currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            if (string.IsNullOrEmpty(config.terminal_id))
            {
                config.terminal_id = Guid.NewGuid().ToString();
            }
            return config;
        }

        public static void Save(Configuration config)
        {
            try
            {
                File.WriteAllText(CONFIG_FILE, SimpleJson.SimpleJson.SerializeObject(config));
            }
            catch (IOException e)
            {
                Logging.LogUsefulException(e);
            }
        }
    }
}
