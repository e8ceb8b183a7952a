using System;
using System.IO;
using Shadowsocks.Util;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// Writes the log to vallero.log in the temp folder, or to the console before it is opened.
    /// </summary>
    public static class Logging
    {
        private static TextWriter _writer = Console.Error;

        /// <summary>
        /// Opens the log for append, shared, so that a second copy of the program can open it too.
        /// </summary>
        public static void OpenLogFile()
        {
            FileStream stream = new FileStream(Utils.GetTempPath("vallero.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = TextWriter.Synchronized(new StreamWriter(stream) { AutoFlush = true });
        }

        public static void Error(string message)
        {
            _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}", DateTime.Now, message);
        }

        public static void LogUsefulException(Exception e)
        {
            Error(e.ToString());
        }
    }
}
