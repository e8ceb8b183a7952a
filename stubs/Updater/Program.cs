// Replacement for the outside updater (myupdater.exe), written from its one caller,
// UpdaterUtil.UpdateVersion, which runs it just before the program shuts itself down as
// myupdater.exe DOWNLOAD_URL PROGRAM_FOLDER PROGRAM_FILE.
// It downloads the zip into PROGRAM_FOLDER\Update, waits for the program to end, unpacks the zip
// over PROGRAM_FOLDER and starts the program again. A failure is printed, and the program is
// started again as it was.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: myupdater.exe DOWNLOAD_URL PROGRAM_FOLDER PROGRAM_FILE");
                return 2;
            }
            string downloadUrl = args[0];
            string programFolder = args[1];
            string programFile = args[2];
            try
            {
                // The next sign-in deletes this folder.
                string updateDir = Path.Combine(programFolder, "Update");
                Directory.CreateDirectory(updateDir);
                string zipFile = Path.Combine(updateDir, "update.zip");
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, zipFile);
                }

                string processName = Path.GetFileNameWithoutExtension(programFile);
                while (Process.GetProcessesByName(processName).Length > 0)
                {
                    Thread.Sleep(500);
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(programFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // An entry without a name is a folder.
                        if (entry.Name.Length > 0)
                        {
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            try
            {
                Process.Start(Path.Combine(programFolder, programFile));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return 1;
            }
        }
    }
}
