/*
 * Measures the delay to a host with one ICMP echo and a 400 ms timeout. A failed reply or an
 * exception returns 500, above the timeout, so callers can rank an unreachable host behind any
 * real delay.
 */
using System;
using System.Net.NetworkInformation;

namespace Shadowsocks.Util
{
    public class PingUtil
    {
        private static int timeout = 400;
        public static int Ping(string server)
        {
            int ret_delay = 0;
            using Ping ping_svr = new Ping();
            try
            {
                PingReply reply = ping_svr.Send(server, timeout);
                if (reply.Status != IPStatus.Success)
                {
                    return 500;
                }
                ret_delay = Convert.ToInt32(reply.RoundtripTime);
            }
            catch
            {
                ret_delay = 500;
            }
            return ret_delay;
        }
    }
}
