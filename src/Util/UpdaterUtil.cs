/*
 * Checks a version API response against the running version, then hands installation to an
 * external updater and exits. NeedUpdate must run first: its response object is the input
 * UpdateVersion reads. UpdateVersion stops any running updater, extracts the embedded updater into
 * the temp path and launches it. It passes the download URL, the startup folder and the executable
 * name, then shuts the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SimpleJson;
using Shadowsocks.Controller;
using Shadowsocks.Properties;
using System.Windows;

namespace Shadowsocks.Util
{

    public class UpdaterUtil
    {
        public enum VersionNeedUpdate{noUpdate, tryUpdate, haveToUpdate}

        /// <summary>
        /// The minimum version takes precedence. With current 1.2, min 1.3 gives haveToUpdate. With
        /// min 1.0 and version 1.5, the result is tryUpdate. A null response or a parse error
        /// yields noUpdate, though response still holds whatever the API returned.
        /// </summary>
        public static void NeedUpdate(string baseApiUrl,out VersionNeedUpdate needUpdate, out JsonObject response, Version currentVersion)
        {
            needUpdate = VersionNeedUpdate.noUpdate;
            response = APIWelvivexWeb.GetLatestVersion(baseApiUrl);
            if (response != null)
            {
                try
                {
                    var newVersion = new Version(response["version"].ToString());
                    var minVersion = new Version(response["min_version"].ToString());
                
                    if (minVersion > currentVersion)
                    {
                        needUpdate = VersionNeedUpdate.haveToUpdate;
                    }
                    else if (newVersion > currentVersion)
                    {
                        needUpdate = VersionNeedUpdate.tryUpdate;
                    }

                } catch (System.Exception e) {
                    Logging.LogUsefulException(e);
                    needUpdate = VersionNeedUpdate.noUpdate;
                }
            }
        }

        public static void UpdateVersion(JsonObject response)
        {
            try
            {
                string download_url = response["download_url"].ToString();
                string description = response["description"].ToString();
                string date_added = response["date_added"].ToString();

                // user decided to update
                string tempVersionPath = Utils.GetTempPath();

                // Stops a running updater first, so it does not hold the file rewritten next.
                BaseUtils.KillProcess("myupdater");

                try
                {
                    // An IOException is only logged, and launch continues with whatever updater
                    // file already exists there.
                    FileManager.UncompressFile(tempVersionPath + "myupdater.exe", Resources.updater_exe);
                } 
                catch (IOException e)
                {
                    Logging.LogUsefulException(e);
                }

                string executablePath = Utils.GetExecutablePath();
                string appPath = System.Windows.Forms.Application.StartupPath;
                string executableName = Path.GetFileName(executablePath);

                // Prepare the process to run
                ProcessStartInfo start = new ProcessStartInfo();

                start.WorkingDirectory = tempVersionPath;
                start.FileName = "myupdater.exe";
                // Each argument is quoted, so paths with spaces reach the updater as single
                // arguments.
                start.Arguments = QuoteArgument(download_url) + " " + QuoteArgument(appPath) + " " + QuoteArgument(executableName);
                start.WindowStyle = ProcessWindowStyle.Normal;

                // Run the external process
                Process.Start(start);
                Thread.Sleep(5); // make sure the process has been started

                // Exits with code -1. Any exception earlier in the method is logged instead, and
                // the application keeps running.
                Application.Current.Shutdown(-1);
            }
            catch (Exception e)
            {
                Logging.LogUsefulException(e);
            }
        }

        /// <summary>
        /// Strips embedded quotes so a value cannot close its quoted argument early. Null becomes
        /// an empty quoted argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }
    }

}
