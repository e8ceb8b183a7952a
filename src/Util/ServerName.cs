using System.Net;
using System.Net.Sockets;

namespace Shadowsocks.Util
{
    static public class ServerName
    {
        static public string HideServerAddr(string addr)
        {
            IPAddress ip;
            string hidden = addr;
            if (IPAddress.TryParse(addr, out ip))
            {
                char separator;
                if (AddressFamily.InterNetwork == ip.AddressFamily)
                {
                    separator = '.';
                }
                else
                {
                    separator = ':';
                }
                hidden = HideAddr(addr, separator);
            } 
            else
            {
                // The search starts at index 1, so a leading dot is not treated as the split
                // point.
                int index = addr.IndexOf('.', 1);
                if (index > 0)
                {
                    // hide suffix when addr is Internet hostname
                    hidden = "*" + addr.Substring(index);
                }
            }
            return hidden;
        }

        static private string HideAddr(string addr, char separator)
        {
            string hidden = "";
            string[] ipComponentList = addr.Split(separator);
            string prefix = ipComponentList[0];
            string suffix = ipComponentList[ipComponentList.Length - 1];
            // Empty end components, as in IPv6 "::" forms, are dropped instead of leaving a
            // dangling separator.
            if (0 < prefix.Length)
            {
                hidden = prefix + separator;
            }
            hidden += "**";
            if (0 < suffix.Length)
            {
                hidden = hidden + separator + suffix;
            }
            return hidden;
        }
    }
}
