using System;
using System.Collections.Generic;
using System.Globalization;
using Shadowsocks.Properties;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// The key is the English text. Under a Chinese UI culture it is looked up in the cn
    /// (Simplified) or zh_tw (Traditional) resource, one key=text a line.
    /// </summary>
    public static class I18N
    {
        private static readonly Dictionary<string, string> _strings = Load(CultureInfo.CurrentUICulture.Name);

        private static Dictionary<string, string> Load(string culture)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            string text = null;
            if (culture == "zh-TW" || culture == "zh-HK" || culture == "zh-MO" || culture.StartsWith("zh-Hant"))
            {
                text = Resources.zh_tw;
            }
            else if (culture.StartsWith("zh"))
            {
                text = Resources.cn;
            }
            foreach (string line in (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int pos = line.IndexOf('=');
                if (pos > 0)
                {
                    strings[line.Substring(0, pos)] = line.Substring(pos + 1);
                }
            }
            return strings;
        }

        public static string GetString(string key)
        {
            string value;
            return _strings.TryGetValue(key, out value) ? value : key;
        }
    }
}
