/*
 * Shows the list of server areas in a side window owned by the main window, reaching the
 * controller and configuration through that owner. LoadNodes builds the list in the background and
 * then pings each server to mark it Online or Offline, and UnLoadNodes drops the list when the
 * window is hidden. A click on a radio button picks a server by its Tag index, updates the main
 * window, controller and saved configuration, and refreshes the connect button. Another button
 * copies each server's speed log into the list items, formatting byte counts with binary units.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.ViewModel;
using System.Threading.Tasks;

namespace Shadowsocks.Xaml
{
    public partial class NodesWindow : Window
    {
        /// <summary>
        /// Owner window; used for the controller, the configuration and the current area.
        /// </summary>
        private MainWindow _mw;
        public AreaListVM AreaData { get; set; }

        public NodesWindow(MainWindow mw)
        {
            InitializeComponent();

            try
            {
                initI18N();
                this._mw = mw;
                this.AreaData = new AreaListVM();
                DataContext = this;
            }
            catch (Exception ex)
            {
                Logging.LogUsefulException(ex);
            }
        }

        private void initI18N()
        {
            lab_ChooseServer.Content = I18N.GetString("Choose Server");
            lab_ServersInfo.Content = I18N.GetString("You can connect from anywhere in the world");
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Topmost is set on initialisation and cleared once content is drawn, so the window
            // comes to the front on first show without staying above other windows.
            this.Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            this.Topmost = true;
        }

        /// <summary>
        /// The list is built in the background, then every server is pinged in a second task. A
        /// result under 500 counts as Online. Available is written from that background task.
        /// UnLoadNodes clears the list, and the loop goes on over the list it started with.
        /// </summary>
        public void LoadNodes()
        {
            Task _task = new Task(() =>
            {
                // Built on a worker thread; assigning AreaList replaces the whole list the window
                // binds to.
                this.AreaData.AreaList = this._mw._huc.GenerateAreaListVM();
            });
            _task.ContinueWith(result =>
            {
                Task pingTask = new Task(() =>
                {
                    var areaList = this.AreaData.AreaList;
                    for (int i = 0; areaList != null && i < areaList.Count; i++)
                    {
                        // The ping result must be strictly under 500: 120 gives Online, while 500
                        // or more gives Offline.
                        String available = WelviVexController.PingTwoTimes(areaList[i].ServerIp) < 500 ? I18N.GetString("Online") : I18N.GetString("Offline");
                        areaList[i].Available = available;
                    }
                });
                pingTask.Start();
            });
            _task.Start();
        }

        public void UnLoadNodes()
        {
            this.AreaData.AreaList = null;
        }

        private void check_node_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rdBtn = sender as RadioButton;
            // The Tag holds the item's position in AreaList; a Tag that is not an integer makes
            // int.Parse throw.
            int index = int.Parse(rdBtn.Tag.ToString());
            // Out-of-range indices are ignored.
            if (this.AreaData.AreaList.Count > index && index >= 0)
            {
                AreaVM av = this.AreaData.AreaList[index];
                this._mw.SetCurrentArea(av);
                // The configuration now holds the list item itself, while the main window keeps
                // its own copied object.
                this._mw._config.currentAreaVM = av;
                this._mw._config.index = this._mw.CurrentArea.Index;
                this._mw._huc.SelectServerIndex(this._mw.CurrentArea.Index);
                Model.Configuration.Save(this._mw._config);
                this._mw.CheckSpeedUi();
            }
        }

        private void btn_server_status_Click(object sender, RoutedEventArgs e)
        {
            // Entry i of configs is matched to entry i of AreaList, so both lists must be in the
            // same order and AreaList at least as long.
            for (int i = 0; i < this._mw._config.configs.Count; i++)
            {
                var log = this._mw._config.configs[i].ServerSpeedLog().Translate();
                // Open connections are connects minus disconnects: 10 connects and 7 disconnects
                // give 3.
                this.AreaData.AreaList[i].TotalConnecting = log.totalConnectTimes - log.totalDisconnectTimes;
                this.AreaData.AreaList[i].AvgDownSpeed = FormatBytes(log.avgDownloadBytes);
                this.AreaData.AreaList[i].MaxDownSpeed = FormatBytes(log.maxDownloadBytes);
                this.AreaData.AreaList[i].TotalDownloadBytes = FormatBytes(log.totalDownloadBytes);
                // Decode errors are counted together with connect errors.
                this.AreaData.AreaList[i].ErrorConnectTimes = log.errorConnectTimes + log.errorDecodeTimes;
                this.AreaData.AreaList[i].ErrorTimeoutTimes = log.errorTimeoutTimes;
                // A negative average is shown as "-".
                if (log.avgConnectTime >= 0)
                {
                    this.AreaData.AreaList[i].AvgConnectTime = (log.avgConnectTime / 1000).ToString();
                }
                else
                {
                    this.AreaData.AreaList[i].AvgConnectTime = "-";
                }
            }
        }

        private string FormatBytes(long bytes)
        {
            // Each unit takes over at 990 of the one below it, so values read like 0.967M instead
            // of four digits; output uses the current culture's decimal separator.
            if (bytes >= 1024 * 1024 * 990L)
            {
                if (bytes >= 1024L * 1024 * 1024 * 990)
                {
                    // The exa branch holds from 990P up to the largest long.
                    if (bytes >= 1024L * 1024 * 1024 * 1024 * 1024 * 990)
                    {
                        return ((double)bytes / (1024.0 * 1024 * 1024 * 1024 * 1024 * 1024)).ToString("F3") + "E";
                    }
                    if (bytes >= 1024L * 1024 * 1024 * 1024 * 990)
                    {
                        return ((double)bytes / (1024L * 1024 * 1024 * 1024 * 1024)).ToString("F3") + "P";
                    }
                    return ((double)bytes / (1024L * 1024 * 1024 * 1024)).ToString("F3") + "T";
                }
                else if (bytes >= 1024L * 1024 * 1024 * 99)
                {
                    // From 99G up to 990G, two decimals.
                    return ((double)bytes / (1024 * 1024 * 1024L)).ToString("F2") + "G";
                }
                else if (bytes >= 1024L * 1024 * 1024 * 9)
                {
                    return ((double)bytes / (1024 * 1024 * 1024L)).ToString("F3") + "G";
                }
                else
                {
                    // From 990M up to 9G, four decimals: 990 × 1024 × 1024 bytes gives 0.9668G.
                    return ((double)bytes / (1024 * 1024 * 1024L)).ToString("F4") + "G";
                }
            }
            else if (bytes >= 1024 * 990L)
            {
                if (bytes >= 1024 * 1024 * 100L)
                {
                    // From 100M up to 990M, one decimal.
                    return ((double)bytes / (1024 * 1024L)).ToString("F1") + "M";
                }
                else if (bytes > 1024 * 1024 * 9.9)
                {
                    // Above 9.9M two decimals: 20,000,000 bytes gives 19.07M.
                    return ((double)bytes / (1024 * 1024L)).ToString("F2") + "M";
                }
                else
                {
                    // From 990K up to 9.9M, three decimals: 1,013,760 bytes gives 0.967M.
                    return ((double)bytes / (1024 * 1024L)).ToString("F3") + "M";
                }
            }
            else if (bytes > 99 * 1024L)
            {
                // Above 99K whole kilobytes: 200,000 bytes gives 195K.
                return ((double)bytes / 1024).ToString("F0") + "K";
            }
            else if (bytes > 900L)
            {
                // From 901 bytes up to 99K, one decimal: 950 bytes gives 0.9K.
                return ((double)bytes / 1024).ToString("F1") + "K";
            }
            else
            {
                // Up to 900 the raw count is shown with no unit, so 500 stays 500.
                return bytes.ToString();
            }
        }
    }
}
