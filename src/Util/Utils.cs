using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Shadowsocks.Controller;

namespace Shadowsocks.Util
{
    public static class Utils
    {
        /// <summary>
        /// The temp folder beside the program, created on demand; the path ends with a directory
        /// separator, so a file name can be appended to it.
        /// </summary>
        public static string GetTempPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }

        public static string GetTempPath(string filename)
        {
            return Path.Combine(GetTempPath(), filename);
        }

        /// <summary>
        /// The gunzipped bytes as UTF-8 text.
        /// </summary>
        public static string UnGzip(byte[] buf)
        {
            using (GZipStream input = new GZipStream(new MemoryStream(buf), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(input, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool IsValidEmail(string email)
        {
            return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string GetExecutablePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }
    }

    public static class BaseUtils
    {
        /// <summary>
        /// Ends every process of that name; one that can't be ended is logged.
        /// </summary>
        public static void KillProcess(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception e)
                {
                    Logging.LogUsefulException(e);
                }
            }
        }
    }
}
