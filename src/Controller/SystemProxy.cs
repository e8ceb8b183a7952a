/*
 * Writes the current user's WinINet proxy settings in the registry from the configuration, then
 * asks WinINet to reload them. Global mode points at a fixed local proxy, the other mode points
 * the automatic configuration at the generated PAC file, and forceDisable switches both off. Any
 * failure is logged rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Shadowsocks.Model;
using Shadowsocks.Util;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// The Windows system proxy of the current user.
    /// </summary>
    public static class SystemProxy
    {
        /// <summary>
        /// WinINet option numbers passed to InternetSetOption. With a null handle and no buffer,
        /// they tell running programs that the settings changed and should be refreshed.
        /// </summary>
        private const int INTERNET_OPTION_REFRESH = 37;
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Off when forceDisable; otherwise 127.0.0.1:port in global mode, and the pac.txt file of
        /// the temp folder in the other mode.
        /// </summary>
        public static void Update(Configuration config, bool forceDisable, int port)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    // Global needs both the mode and no forceDisable. For example, sysProxyMode 1
                    // (Pac) gives false, so ProxyEnable becomes 0 and the branch below chooses the
                    // PAC address.
                    bool global = !forceDisable && config.sysProxyMode == (int)ProxyMode.Global;
                    key.SetValue("ProxyEnable", global ? 1 : 0);
                    if (global)
                    {
                        // ProxyServer is only written in global mode; in other modes its old value
                        // stays in the registry.
                        key.SetValue("ProxyServer", "127.0.0.1:" + port);
                    }
                    if (forceDisable || global)
                    {
                        // The false argument keeps DeleteValue from throwing when AutoConfigURL is
                        // already absent.
                        key.DeleteValue("AutoConfigURL", false);
                    }
                    else
                    {
                        key.SetValue("AutoConfigURL", new Uri(Utils.GetTempPath("pac.txt")).AbsoluteUri);
                    }
                }
                // Settings-changed goes before refresh so that WinINet reloads what was just
                // written. Neither return value is checked.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
            }
        }
    }
}
