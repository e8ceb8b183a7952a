/*
 * Checks parts of the program that need no backend: configuration save and load, the embedded
 * route list, email validation, translation, and unpacking of embedded helper files into the temp
 * folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.Properties;
using Shadowsocks.Util;
using Xunit;

// The tests share gui-config.json and the temp folder beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vallero.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ConfigurationKeepsTerminalIdAcrossSaveAndLoad()
        {
            // Without a saved file, Load builds a fresh configuration, which must already carry a
            // generated terminal id that survives a save.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gui-config.json"));
            Configuration config = Configuration.Load();
            Assert.False(string.IsNullOrEmpty(config.terminal_id));
            config.email = "kept@example.com";
            Configuration.Save(config);

            Configuration loaded = Configuration.Load();
            Assert.Equal(config.terminal_id, loaded.terminal_id);
            Assert.Equal("kept@example.com", loaded.email);
            // BackendTests builds its default backend versions on this same 1.0.0.
            Assert.Equal("1.0.0", loaded.currentVersion);
        }

        [Fact]
        public void EmbeddedChnroutesSplitIntoAddressMaskPairs()
        {
            // The resource is gzipped text of entries separated by #, each an address and a mask
            // separated by |; each entry is passed as the assert message to name a bad one.
            string[] entries = Utils.UnGzip(Resources.chnroutes_txt).Split('#');
            Assert.NotEmpty(entries);
            foreach (string entry in entries)
            {
                string[] pair = entry.Split('|');
                Assert.Equal(2, pair.Length);
                Assert.True(IPAddress.TryParse(pair[0], out _), entry);
                Assert.True(IPAddress.TryParse(pair[1], out _), entry);
            }
        }

        [Fact]
        public void IsValidEmailAcceptsAnAddressAndRejectsOneWithoutADomain()
        {
            Assert.True(Utils.IsValidEmail("user@example.com"));
            Assert.False(Utils.IsValidEmail("user@"));
            Assert.False(Utils.IsValidEmail("user"));
        }

        /// <summary>
        /// I18N reads the UI culture once, at its first call: no other test calls it.
        /// </summary>
        [Fact]
        public void I18NTranslatesUnderATraditionalChineseCulture()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal("連線", I18N.GetString("Connect"));
            Assert.Equal("[公告]", I18N.GetString("[Announcement]"));
            // An unknown text is returned as passed in, not as empty or an error.
            Assert.Equal("No such text", I18N.GetString("No such text"));
        }

        /// <summary>
        /// Connect starts the helper that TouchWintunExeFile unpacks, and an update runs the updater
        /// that UpdateVersion unpacks: each must be a program, not an empty file.
        /// </summary>
        [Fact]
        public void ConnectAndUpdateUnpackTheirHelperPrograms()
        {
            string helper = Utils.GetTempPath("wintun.exe");
            File.Delete(helper);
            // GetAssemblyName throws for a file that is not a .NET assembly, so reading the name
            // checks that a real program was unpacked.
            new Wintun().TouchWintunExeFile();
            Assert.Equal("wintun", AssemblyName.GetAssemblyName(helper).Name);

            string updater = Utils.GetTempPath("myupdater.exe");
            // The same check for the updater, unpacked straight from its resource with
            // FileManager.
            FileManager.UncompressFile(updater, Resources.updater_exe);
            Assert.Equal("myupdater", AssemblyName.GetAssemblyName(updater).Name);
        }

        [Fact]
        public void FileManagerUnpacksFixLoginBat()
        {
            string script = Utils.GetTempPath() + "fix_login.bat";
            FileManager.UncompressFile(script, Resources.fix_login_bat);
            string text = File.ReadAllText(script);
            Assert.Contains("ProxyEnable", text);
            Assert.Contains("ipconfig /flushdns", text);
        }
    }
}
