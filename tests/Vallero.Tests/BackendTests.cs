/*
 * Drives sign-in, sign-up, session checks, update checks, notices, server selection, ping and PAC
 * generation through the program's controller and utility classes, against a BackendServer started
 * inside the test on a free loopback port. StartBackend writes a temporary JSON data file with one
 * unpaid account, two servers, two notices, version data, a support address and a small gfwlist,
 * then returns the API base URL, and Controller points a new WelviVexController at it. The
 * constructor deletes gui-config.json so no configuration saved by an earlier test is read, and
 * Dispose stops every server the test started. Calls to a port where nothing listens cover the
 * failure paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Backend;
using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.Util;
using Xunit;

namespace Vallero.Tests
{
    /// <summary>
    /// Each test goes through the program's own classes to the backend stand-in, which runs in
    /// this process on a free port with data that the test writes.
    /// </summary>
    public class BackendTests : IDisposable
    {
        /// <summary>
        /// Every server this test instance started, so Dispose can close their listeners.
        /// </summary>
        private readonly List<BackendServer> _backends = new List<BackendServer>();

        public BackendTests()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gui-config.json"));
        }

        public void Dispose()
        {
            _backends.ForEach(b => b.Stop());
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port; it is released at once, so it is only
            // likely to stay free. The failure tests also use it as an address where nothing
            // listens.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Builds one server entry; remarks and area_code get the same text, and the later tests
        /// expect One or Two as the area name.
        /// </summary>
        private static object Server(string ip, string remarks)
        {
            return new { ip, server_port = 8388, password = "pw", protocolparam = "p", remarks, area_code = remarks, area_image = "" };
        }

        /// <summary>
        /// version and minVersion are the backend's latest and minimum versions; the defaults equal
        /// the 1.0.0 a fresh configuration reports, so by default no update is needed.
        /// </summary>
        private string StartBackend(string version = "1.0.0", string minVersion = "1.0.0")
        {
            int port = FreePort();
            // Each call gets its own data file and port, so one test can run several backends, as
            // the update test does.
            string dataFile = Path.GetTempFileName();
            // The deadline is one day ahead in the format BackendServer parses, so the account has
            // not expired; notices 3 and 5 are written oldest first so the newest-first sorting
            // shows.
            File.WriteAllText(dataFile, SimpleJson.SimpleJson.SerializeObject(new
            {
                accounts = new[] { new { user_id = "7", email = "user@example.com", password = "secret", verified = true, paid = false, deadline = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss") } },
                servers = new[] { Server("127.0.0.1", "One"), Server("127.0.0.2", "Two") },
                notices = new[] { new { id = 3, title = "Older", url = "http://127.0.0.1/3" }, new { id = 5, title = "Newest", url = "http://127.0.0.1/5" } },
                version = new { version, min_version = minVersion, download_url = "http://127.0.0.1/v.zip", description = "d", date_added = "2026-08-01" },
                support_url = "http://127.0.0.1/support?x=1",
                gfwlist = new[] { "[AutoProxy 0.2.9]", "! comment.example.org", "||blocked.example.com", "|http://www.listed.example.net/path", "@@||allowed.example.net", "/^https?:\\/\\/regex\\.example\\.com/" }
            }));
            BackendServer backend = new BackendServer(port, dataFile);
            backend.Start();
            _backends.Add(backend);
            return "http://127.0.0.1:" + port + "/api";
        }

        private WelviVexController Controller(string baseApiUrl)
        {
            WelviVexController huc = new WelviVexController();
            // Only the API base is changed, on the configuration this controller holds, so its
            // calls go to the given backend.
            huc.GetCurrentConfiguration().baseApiUrl = baseApiUrl;
            return huc;
        }

        [Fact]
        public void SignInStoresTheAccountAndServers()
        {
            WelviVexController huc = Controller(StartBackend());
            // A wrong password gets 502 and must leave the user id and server list empty.
            Assert.Equal(502, huc.Login("user@example.com", "wrong"));
            Assert.Equal("", huc.GetCurrentConfiguration().userId);
            Assert.Empty(huc.GetCurrentConfiguration().configs);

            Assert.Equal(200, huc.Login("user@example.com", "secret"));
            // A new controller loads the configuration again, so these checks cover what the
            // sign-in saved.
            Configuration saved = new WelviVexController().GetCurrentConfiguration();
            Assert.Equal("7", saved.userId);
            Assert.False(string.IsNullOrEmpty(saved.login_token));
            Assert.True(Convert.ToDateTime(saved.deadline) > DateTime.Now);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, saved.configs.Select(s => s.ip));
            Assert.Equal(8388, saved.configs[0].server_port);
        }

        [Fact]
        public void SignInToABackendThatCannotBeReachedThrows()
        {
            // Nothing listens on this port, so the request fails and Login lets the WebException
            // through rather than returning a code.
            WelviVexController huc = Controller("http://127.0.0.1:" + FreePort() + "/api");
            Assert.Throws<WebException>(() => huc.Login("user@example.com", "secret"));
        }

        [Fact]
        public void SignUpThenSignIn()
        {
            WelviVexController huc = Controller(StartBackend());
            // Sign-up makes a verified account with a one-day trial, so it signs in at once; a
            // second sign-up on the same email gets 403 whatever the password.
            Assert.Equal(200, huc.Signup("new@example.com", "pass1"));
            Assert.Equal(200, huc.Login("new@example.com", "pass1"));
            Assert.Equal(403, huc.Signup("new@example.com", "pass2"));
        }

        [Fact]
        public void SessionCheckFailsOnceAnotherTerminalRegisters()
        {
            string url = StartBackend();
            WelviVexController huc = Controller(url);
            Configuration config = huc.GetCurrentConfiguration();
            huc.Login("user@example.com", "secret");
            // Registers this configuration's terminal id; until an id is stored, Verify lets any
            // terminal pass.
            APIWelvivexWeb.UpdateTerminalId(url, config.userId, config.terminal_id);
            Assert.Equal(200, huc.VerifyUser(config.userId, config.terminal_id).code);

            // A new id replaces the stored one, so the first terminal's check now fails with a
            // message.
            APIWelvivexWeb.UpdateTerminalId(url, config.userId, "another-terminal");
            HucResponse response = huc.VerifyUser(config.userId, config.terminal_id);
            Assert.NotEqual(200, response.code);
            Assert.False(string.IsNullOrEmpty(response.message));
        }

        [Fact]
        public void UpdateCheckComparesTheVersions()
        {
            // With gui-config.json deleted by the constructor, current is 1.0.0.
            Version current = new Version(Configuration.Load().currentVersion);
            UpdaterUtil.VersionNeedUpdate need;
            SimpleJson.JsonObject response;

            // Latest and minimum both above current: the update is required. Latest above and
            // minimum at or below current: it is only offered. Both equal to current: no update.
            UpdaterUtil.NeedUpdate(StartBackend("9.0.0", "9.0.0"), out need, out response, current);
            Assert.Equal(UpdaterUtil.VersionNeedUpdate.haveToUpdate, need);
            Assert.Equal("9.0.0", response["version"]);

            UpdaterUtil.NeedUpdate(StartBackend("9.0.0", "1.0.0"), out need, out response, current);
            Assert.Equal(UpdaterUtil.VersionNeedUpdate.tryUpdate, need);

            UpdaterUtil.NeedUpdate(StartBackend(), out need, out response, current);
            Assert.Equal(UpdaterUtil.VersionNeedUpdate.noUpdate, need);

            // An unreachable backend gives noUpdate and a null response instead of throwing,
            // unlike Login.
            UpdaterUtil.NeedUpdate("http://127.0.0.1:" + FreePort() + "/api", out need, out response, current);
            Assert.Equal(UpdaterUtil.VersionNeedUpdate.noUpdate, need);
            Assert.Null(response);
        }

        [Fact]
        public void InitConfigGivesTheSupportAddress()
        {
            // The query part must come through the JSON reply and the client unchanged.
            Assert.Equal("http://127.0.0.1/support?x=1", APIWelvivexWeb.GetInitConfig(StartBackend())["support_url"]);
        }

        [Fact]
        public async Task NoticeListGivesTheNewestNotice()
        {
            // GetNoticeListVM returns an unstarted task, so it must be started before awaiting;
            // count 1 keeps only id 5, since the backend sorts ids from highest down.
            var task = Controller(StartBackend()).GetNoticeListVM(1);
            task.Start();
            var notices = await task;
            Assert.Single(notices);
            Assert.Equal(5, notices[0].NoticeId);
            Assert.Equal("Newest", notices[0].NoticeTitle);

            // An unreachable backend gives an empty list, not an exception.
            task = Controller("http://127.0.0.1:" + FreePort() + "/api").GetNoticeListVM(1);
            task.Start();
            Assert.Empty(await task);
        }

        [Fact]
        public void ServerListFollowsTheSignIn()
        {
            WelviVexController huc = Controller(StartBackend());
            Configuration config = huc.GetCurrentConfiguration();
            // A stale index of 5, beyond the two servers, must be reset to 0 by the sign-in, which
            // selects area One.
            config.index = 5;
            huc.Login("user@example.com", "secret");
            Assert.Equal(0, config.index);
            Assert.Equal("One", config.currentAreaVM.AreaName);

            // Each area carries its list position as Index and is Checked only at the selected
            // index.
            var areas = huc.GenerateAreaListVM();
            Assert.Equal(new[] { 0, 1 }, areas.Select(a => a.Index));
            Assert.Equal(new[] { "One", "Two" }, areas.Select(a => a.AreaName));
            Assert.Equal("127.0.0.2", areas[1].ServerIp);
            Assert.True(areas[0].Checked);

            // Selecting changes the configuration object that config also refers to, and moves the
            // check mark.
            huc.SelectServerIndex(1);
            Assert.Equal(1, config.index);
            Assert.True(huc.GenerateAreaListVM()[1].Checked);
        }

        [Fact]
        public void PingAnswersOnlyForAReachableHost()
        {
            // Loopback must answer in under 500; an unresolvable name gives exactly 500, the
            // failure value.
            Assert.True(WelviVexController.PingTwoTimes("127.0.0.1") < 500);
            Assert.Equal(500, PingUtil.Ping("no-such-host.invalid"));
        }

        [Fact]
        public void PacHoldsTheListedDomainsOnly()
        {
            // Deleting the file first makes the read below prove this run wrote it.
            string pacFile = Utils.GetTempPath("pac.txt");
            File.Delete(pacFile);
            Controller(StartBackend()).UpdatePACFromGFWList();
            string pac = File.ReadAllText(pacFile);
            Assert.Contains("FindProxyForURL", pac);
            // Of StartBackend's gfwlist only the plain domain rule and the URL rule's host reach
            // the PAC; the header, the comment, the @@ exception rule and the regex rule are left
            // out.
            Assert.Contains("\"blocked.example.com\"", pac);
            Assert.Contains("\"www.listed.example.net\"", pac);
            Assert.DoesNotContain("comment.example.org", pac);
            Assert.DoesNotContain("allowed.example.net", pac);
            Assert.DoesNotContain("regex", pac);

            // With the backend unreachable the file must stay exactly as before: the failed
            // download neither throws nor overwrites it.
            Controller("http://127.0.0.1:" + FreePort() + "/api").UpdatePACFromGFWList();
            Assert.Equal(pac, File.ReadAllText(pacFile));
        }
    }
}
