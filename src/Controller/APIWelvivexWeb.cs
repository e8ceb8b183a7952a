using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Shadowsocks.Model;
using SimpleJson;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// The client of the account backend. Every reply is {code, message, data}; writes are form
    /// POSTs and reads are GETs under baseApiUrl.
    /// </summary>
    public static class APIWelvivexWeb
    {
        /// <summary>
        /// A backend that can't be reached throws a WebException.
        /// </summary>
        public static HucResponse Login(string baseApiUrl, string email, string password)
        {
            return Post(baseApiUrl + "/login", new NameValueCollection { { "email", email }, { "password", password } });
        }

        public static HucResponse Signup(string baseApiUrl, string email, string password)
        {
            return Post(baseApiUrl + "/signup", new NameValueCollection { { "email", email }, { "password", password } });
        }

        public static HucResponse VerifyUser(string baseApiUrl, string userId, string terminalId)
        {
            return Post(baseApiUrl + "/verify", new NameValueCollection { { "user_id", userId }, { "terminal_id", terminalId } });
        }

        /// <summary>
        /// Registers this terminal as the user's current one; a failure is logged.
        /// </summary>
        public static void UpdateTerminalId(string baseApiUrl, string userId, string terminalId)
        {
            try
            {
                HucResponse response = Post(baseApiUrl + "/terminal", new NameValueCollection { { "user_id", userId }, { "terminal_id", terminalId } });
                if (response.code != 200)
                {
                    Logging.Error("terminal: " + response.code + " " + response.message);
                }
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
            }
        }

        /// <summary>
        /// {version, min_version, download_url, description, date_added}, or null on any failure.
        /// </summary>
        public static JsonObject GetLatestVersion(string baseApiUrl)
        {
            return GetData(baseApiUrl + "/version") as JsonObject;
        }

        /// <summary>
        /// {support_url}, or null on any failure.
        /// </summary>
        public static JsonObject GetInitConfig(string baseApiUrl)
        {
            return GetData(baseApiUrl + "/init") as JsonObject;
        }

        /// <summary>
        /// The newest notices first, each {id, title, url}; null on failure.
        /// </summary>
        public static List<object> GetNoticeList(string baseApiUrl, int count)
        {
            return GetData(baseApiUrl + "/notices?count=" + count) as List<object>;
        }

        /// <summary>
        /// The GFW list, base64 of its text; null on failure.
        /// </summary>
        public static string GetGFWList(string baseApiUrl)
        {
            return GetData(baseApiUrl + "/gfwlist") as string;
        }

        private static HucResponse Post(string url, NameValueCollection form)
        {
            using (WebClient client = new WebClient())
            {
                return Parse(Encoding.UTF8.GetString(client.UploadValues(url, form)));
            }
        }

        /// <summary>
        /// The data of a GET that answered code 200; any failure is logged and gives null.
        /// </summary>
        private static object GetData(string url)
        {
            try
            {
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    HucResponse response = Parse(client.DownloadString(url));
                    if (response.code == 200)
                    {
                        return response.data;
                    }
                    Logging.Error(url + ": " + response.code + " " + response.message);
                }
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
            }
            return null;
        }

        private static HucResponse Parse(string json)
        {
            JsonObject reply = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
            object message, data;
            reply.TryGetValue("message", out message);
            reply.TryGetValue("data", out data);
            return new HucResponse { code = Convert.ToInt32(reply["code"]), message = message as string, data = data };
        }
    }
}
