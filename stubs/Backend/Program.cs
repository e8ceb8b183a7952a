// Stand-in for the vendor's account backend, which can't be had here. It answers the calls that
// src/Controller/APIWelvivexWeb.cs makes (the Answer switch lists them) on
// http://127.0.0.1:PORT/api/ and computes every answer from the state
// that it reads from its JSON data file; what sign-up and /terminal change is kept in memory.
// It answers unpaid: an account is paid only where the data file says so.
// Usage: Backend.exe [port] [data-file], defaults 8081 and backend-data.json beside it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Backend
{
    public class BackendServer
    {
        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, object> _data;
        private readonly List<Dictionary<string, object>> _accounts;

        public BackendServer(int port, string dataFile)
        {
            _data = (Dictionary<string, object>)_json.DeserializeObject(File.ReadAllText(dataFile));
            _accounts = ((object[])_data["accounts"]).Cast<Dictionary<string, object>>().ToList();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.json");
            new BackendServer(port, dataFile).Start();
            Console.WriteLine("Backend stand-in on http://127.0.0.1:{0}/api/ with {1}", port, dataFile);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                lock (_accounts)
                {
                    body = Encoding.UTF8.GetBytes(_json.Serialize(Answer(context.Request)));
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private Dictionary<string, object> Answer(HttpListenerRequest request)
        {
            NameValueCollection form = request.QueryString;
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
            }
            switch (request.Url.AbsolutePath.Substring("/api/".Length).TrimEnd('/'))
            {
                case "login":
                    return Login(form["email"], form["password"]);
                case "signup":
                    return Signup(form["email"], form["password"]);
                case "verify":
                    return Verify(form["user_id"], form["terminal_id"]);
                case "terminal":
                    return Terminal(form["user_id"], form["terminal_id"]);
                case "notices":
                    int count = int.Parse(form["count"] ?? int.MaxValue.ToString());
                    return Reply(200, "ok", ((object[])_data["notices"]).Cast<Dictionary<string, object>>()
                        .OrderByDescending(n => Convert.ToInt32(n["id"])).Take(count).ToList());
                case "version":
                    return Reply(200, "ok", _data["version"]);
                case "init":
                    return Reply(200, "ok", new Dictionary<string, object> { { "support_url", _data["support_url"] } });
                case "gfwlist":
                    string list = string.Join("\n", (object[])_data["gfwlist"]);
                    return Reply(200, "ok", Convert.ToBase64String(Encoding.UTF8.GetBytes(list)));
                default:
                    return Reply(404, "unknown call", null);
            }
        }

        private Dictionary<string, object> Login(string email, string password)
        {
            Dictionary<string, object> account = _accounts.FirstOrDefault(a => (string)a["email"] == email);
            if (account == null)
            {
                return Reply(405, "no account with that email", null);
            }
            if ((string)account["password"] != password)
            {
                return Reply(502, "wrong password", null);
            }
            if (!(bool)account["verified"])
            {
                return Reply(403, "account not verified", null);
            }
            if (Expired(account))
            {
                return (bool)account["paid"] ? Reply(601, "membership expired", null) : Reply(406, "trial over", null);
            }
            account["token"] = Guid.NewGuid().ToString("N");
            return Reply(200, "ok", new Dictionary<string, object>
            {
                { "user_id", account["user_id"] },
                { "token", account["token"] },
                { "deadline", account["deadline"] },
                { "servers", _data["servers"] }
            });
        }

        /// <summary>
        /// A new account is verified, has never paid, and gets a one-day trial.
        /// </summary>
        private Dictionary<string, object> Signup(string email, string password)
        {
            if (string.IsNullOrEmpty(password) || email == null || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return Reply(400, "empty or invalid email or password", null);
            }
            if (_accounts.Any(a => (string)a["email"] == email))
            {
                return Reply(403, "the email already has an account", null);
            }
            int userId = _accounts.Select(a => int.Parse((string)a["user_id"])).DefaultIfEmpty(0).Max() + 1;
            _accounts.Add(new Dictionary<string, object>
            {
                { "user_id", userId.ToString() },
                { "email", email },
                { "password", password },
                { "verified", true },
                { "paid", false },
                { "deadline", DateTime.Now.AddDays(1).ToString(DATE_FORMAT, CultureInfo.InvariantCulture) }
            });
            return Reply(200, "ok", null);
        }

        private Dictionary<string, object> Verify(string userId, string terminalId)
        {
            Dictionary<string, object> account = _accounts.FirstOrDefault(a => (string)a["user_id"] == userId);
            if (account == null)
            {
                return Reply(401, "Unknown user, please sign in again", null);
            }
            if (Expired(account))
            {
                return Reply(401, "Your membership has expired", null);
            }
            object terminal;
            if (account.TryGetValue("terminal_id", out terminal) && (string)terminal != terminalId)
            {
                return Reply(401, "Another terminal has signed in with this account", null);
            }
            return Reply(200, "ok", null);
        }

        private Dictionary<string, object> Terminal(string userId, string terminalId)
        {
            Dictionary<string, object> account = _accounts.FirstOrDefault(a => (string)a["user_id"] == userId);
            if (account == null)
            {
                return Reply(401, "Unknown user", null);
            }
            account["terminal_id"] = terminalId;
            return Reply(200, "ok", null);
        }

        private static bool Expired(Dictionary<string, object> account)
        {
            return DateTime.ParseExact((string)account["deadline"], DATE_FORMAT, CultureInfo.InvariantCulture) < DateTime.Now;
        }

        private static Dictionary<string, object> Reply(int code, string message, object data)
        {
            Dictionary<string, object> reply = new Dictionary<string, object> { { "code", code }, { "message", message } };
            if (data != null)
            {
                reply["data"] = data;
            }
            return reply;
        }
    }
}
