/*
 * Drives the main window of a proxy client through a controller object, a saved configuration and
 * view models bound through DataContext. The constructor starts two DispatcherTimers: a one-shot
 * after five seconds refreshes the PAC list, checks for a new notice and posts the terminal id,
 * and a repeating one re-verifies the user and shuts the application down when the check fails. A
 * tray icon with a context menu can show the window again, switch account or exit. The settings
 * and node side windows are toggled so that at most one is visible, and they stay docked beside
 * this window when it moves.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.ViewModel;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Shadowsocks.Xaml
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Public because the node window reads the controller and configuration through its owner.
        /// </summary>
        public WelviVexController _huc;
        public Configuration _config;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private NodesWindow _nodesWin;
        private SettingWindow _settingWin;
        private LatestNoticeWindow _latestNoticeWin;

        public SpeedStatusVM SpeedStatus { get; set; }
        public AreaListVM AreaData { get; set; }
        public AreaVM CurrentArea { get; set; }

        /// <summary>
        /// One-shot timer: its tick handler stops it after the first run.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Verification period in seconds, read only when InitTimer builds mDataTimer.
        /// </summary>
        private static int intervalSeconds = 600; // 600 seconds
        private DispatcherTimer mDataTimer;


        public MainWindow(WelviVexController huc)
        {
            InitializeComponent();

            try
            {
                // The labels exist only after InitializeComponent, so localisation has to follow
                // it.
                initI18N();
                InitTimer();
                _startTimer();

                // The verification timer is already running here, but its first tick comes a full
                // interval later, by which time the controller and configuration are set.
                _huc = huc;
                _config = _huc.GetCurrentConfiguration();

                this._notifyIcon = new System.Windows.Forms.NotifyIcon();
                this.LoadIcon();
                this.SpeedStatus = new SpeedStatusVM();
                this.AreaData = new AreaListVM();
                CurrentArea = _config.currentAreaVM;
                this.LoadCurrentConfiguration();
                // Set after the view models exist, so the first binding pass sees them rather than
                // nulls.
                DataContext = this;
                this.LocationChanged += new EventHandler(this.MainWindow_LocationChanged);

                // Fires once, five seconds after start-up.
                _timer.Interval = TimeSpan.FromMilliseconds(5000);
                _timer.Tick += new EventHandler(dispatcherTimer_Tick);
                _timer.Start();
            }
            catch (Exception ex)
            {
                // A failure partway leaves the window built but only partly set up, with
                // everything after the failing step skipped.
                Shadowsocks.Controller.Logging.LogUsefulException(ex);
            }
        }

        private void InitTimer()
        {
            // The null check keeps repeated calls from creating a second timer or attaching a
            // second Tick handler.
            if (mDataTimer == null)
            {
                mDataTimer = new DispatcherTimer();
                mDataTimer.Tick += new EventHandler(DataTimer_Tick);
                mDataTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            }
        }

        /// <summary>
        /// 启动定时器
        /// </summary>
        private void _startTimer()
        {
            if (mDataTimer != null && !mDataTimer.IsEnabled)
            {
                mDataTimer.Start();
            }
        }

        /// <summary>
        /// 停止定时器
        /// </summary>
        private void _stopTimer()
        {
            if (mDataTimer != null && mDataTimer.IsEnabled)
            {
                mDataTimer.Stop();
            }
        }

        /// <summary>
        /// 定时校验用户与终端
        /// </summary>
        private void DataTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Created unstarted so the continuation can be attached before it runs; the
                // network check runs off the UI thread.
                Task<HucResponse> _task = new Task<HucResponse>(() =>
                {
                    return _huc.VerifyUser(_config.userId, _config.terminal_id);
                });
                // The continuation runs on the context captured here, which is the UI thread
                // because DispatcherTimer ticks there, so MessageBox and Shutdown are called from
                // the right thread.
                _task.ContinueWith(result =>
                {
                    // Only a returned response whose code is not 200 ends the session; a null
                    // response is ignored.
                    if (result != null && result.Result != null
                        && result.Result.code != 200)
                    {
                        _huc.Stop(false);
                        // Stopped before the modal box, whose nested message loop would otherwise
                        // let further ticks start more checks.
                        _stopTimer();
                        MessageBox.Show(result.Result.message);
                        Application.Current.Shutdown(0);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
                _task.Start();
            }
            catch (Exception ex)
            {
                Shadowsocks.Controller.Logging.LogUsefulException(ex);
            }
        }

        /// <summary>
        /// Runs only once, because it stops _timer as its last step.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //定时单独起一个线程去更新一个pac
            new Task(() =>
            {
                // Runs on a separate task so the PAC download does not block the UI thread.
                _huc.UpdatePACFromGFWList();
            }).Start();

            this.GetLatestNotice();

            _postUpdateTerminalId(_config.userId, _config.terminal_id);

            _timer.Stop();
        }

        private void initI18N()
        {
            lab_Buy.Content = I18N.GetString("Buy");
            lab_Problems.Content = I18N.GetString("Problems");
            lab_Setting.Content = I18N.GetString("Setting");
            lab_Supprot.Content = I18N.GetString("Support");
        }

        //获取最新公告
        public void GetLatestNotice()
        {
            // Start is called on the returned task below, so it must come back not yet started.
            Task<ObservableCollection<NoticeVM>> _task = _huc.GetNoticeListVM(1);
            _task.ContinueWith(result =>
            {
                ObservableCollection<NoticeVM> latestNote = result.Result;
                // A notice is shown only when the newest id is above the stored one; an empty list
                // shows nothing.
                if (latestNote.Count > 0 && _config.latest_notice_id < latestNote[0].NoticeId)
                {
                    // Saved before the window opens, so the same notice is not shown again on a
                    // later check.
                    _config.latest_notice_id = latestNote[0].NoticeId;
                    Configuration.Save(_config);
                    this._latestNoticeWin = new LatestNoticeWindow(latestNote[0]);
                    // Places the popup at the bottom right of the work area: with a work area 1920
                    // wide and a popup 300 wide, Left is 1920 - 300 - 5 = 1615.
                    this._latestNoticeWin.Left = System.Windows.SystemParameters.WorkArea.Width - this._latestNoticeWin.Width - 5;
                    this._latestNoticeWin.Top = System.Windows.SystemParameters.WorkArea.Height - this._latestNoticeWin.Height - 10;
                    this._latestNoticeWin.ShowInTaskbar = false;
                    this._latestNoticeWin.Owner = this;
                    this._latestNoticeWin.Show();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            _task.Start();
        }

        private void _postUpdateTerminalId(String userId, String terminalId)
        {
            // Fire-and-forget: the task is started and never awaited, so failures are not reported
            // here.
            _postUpdateTerminalIdTask(userId, terminalId).Start();
        }

        private Task _postUpdateTerminalIdTask(String userId, String terminalId)
        {
            return new Task(() =>
            {
                // Reads baseApiUrl when the task runs, not when it is created.
                APIWelvivexWeb.UpdateTerminalId(_config.baseApiUrl, userId, terminalId);
            });
        }

        public void CheckSpeedUi()
        {
            // Keeps the button state in step with the controller, whichever way the proxy was
            // started or stopped.
            if (_huc.IsStart())
            {
                StartUi();
            }
            else
            {
                StopUi();
            }
        }

        private void LoadCurrentConfiguration()
        {
            try
            {
                // The deadline is parsed and reformatted as year-month-day; a parse failure also
                // skips the version label below it.
                this.SpeedStatus.Deadline = Convert.ToDateTime(_config.deadline).ToString("yyyy-MM-dd");
                this.lab_Version.Content = "Vallero " + _config.currentVersion;
            }
            catch (Exception exp)
            {
                Shadowsocks.Controller.Logging.Error(exp.Message);
            }
            // Outside the try, so the button state is set even when the deadline cannot be read.
            this.CheckSpeedUi();
        }

        private void LoadIcon()
        {
            this._notifyIcon.Icon = Properties.Resources.logo;
            this._notifyIcon.Visible = true;
            // Only a left click shows the window; the context menu serves the other actions.
            this._notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(notifyIcon_Click);
            System.Windows.Forms.ContextMenu _cm = new System.Windows.Forms.ContextMenu();
            _cm.MenuItems.Add(I18N.GetString("Display Application"), new EventHandler(ShowWindows));
            _cm.MenuItems.Add(I18N.GetString("Switch Account"), new EventHandler(ChangeAccount));
            _cm.MenuItems.Add(I18N.GetString("Exit"), new EventHandler(Exit));
            this._notifyIcon.ContextMenu = _cm;
            // Every shutdown closes this window: the icon goes with it instead of staying in the tray.
            this.Closed += (sender, e) => this._notifyIcon.Dispose();
        }

        private void notifyIcon_Click(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.Show();
            }
        }

        private void ShowWindows(object sender, EventArgs e)
        {
            this.Show();
        }

        private void Window_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void ChangeAccount(object sender, EventArgs e)
        {
            // Credentials are cleared and saved before the restart, so the new instance reads the
            // cleared values.
            _config.autoLogin = false;
            _config.email = "";
            _config.password = "";
            Configuration.Save(_config);
            _huc.Stop(false);
            System.Windows.Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
        }

        private void Exit(object sender, EventArgs e)
        {
            Configuration.Save(_config);
            // Unlike every other Stop call in this window, Exit passes true.
            _huc.Stop(true);
            System.Windows.Application.Current.Shutdown(0);
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            // Uses the same offsets as creation, so an open side window stays docked 320 to the
            // right and 10 below the top.
            if (this._settingWin != null && this._settingWin.IsInitialized)
            {
                this._settingWin.Left = this.Left + 320;
                this._settingWin.Top = this.Top + 10;
            }
            if (this._nodesWin != null && this._nodesWin.IsInitialized)
            {
                this._nodesWin.Left = this.Left + 320;
                this._nodesWin.Top = this.Top + 10;
            }
        }

        private void btn_setting_Click(object sender, RoutedEventArgs e)
        {
            this.ChangeSettingWindowStatus();
        }

        private void btn_area_Click(object sender, RoutedEventArgs e)
        {
            this.ChangeNodesWindowStatus();
        }

        private void btn_pay_Click(object sender, RoutedEventArgs e)
        {
            // With userId 42 this gives backend + "/handler/42?token=" + token + "&url=" + backend
            // + "/pay/pay.html".
            string buy_url = _config.GetBackendUrl() + "/handler/" + _config.userId + "?token=" + _config.login_token
                + "&url=" + _config.GetBackendUrl() + "/pay/pay.html";
            Process.Start(buy_url);
        }

        public NodesWindow GetNodesWindow()
        {
            // When the window does not exist yet, the toggle both creates it and shows it; an
            // existing window is returned without changing its visibility.
            if (this._nodesWin == null)
            {
                this.ChangeNodesWindowStatus();
            }
            return this._nodesWin;
        }

        public SettingWindow GetSettingWindow()
        {
            if (this._settingWin == null)
            {
                this.ChangeSettingWindowStatus();
            }
            return this._settingWin;
        }

        public void ChangeNodesWindowStatus()
        {
            if (this._nodesWin == null)
            {
                this._nodesWin = new NodesWindow(this);
                this._nodesWin.Left = this.Left + 320;
                this._nodesWin.Top = this.Top + 10;
                this._nodesWin.ShowInTaskbar = false;
                this._nodesWin.Owner = this;
                // The setting window is hidden first, so only one side window is on screen at a
                // time.
                this.HideExceptNodesWindow();
                this._nodesWin.LoadNodes();
                this._nodesWin.Show();
            }
            else
            {
                // Hiding also unloads the nodes, so each reopen rebuilds the list and pings again.
                if (this._nodesWin.IsVisible)
                {
                    this._nodesWin.Hide();
                    this._nodesWin.UnLoadNodes();
                }
                else
                {
                    this.HideExceptNodesWindow();
                    this._nodesWin.LoadNodes();
                    this._nodesWin.Show();
                }
            }
        }

        public void ChangeSettingWindowStatus()
        {
            if (this._settingWin == null)
            {
                this._settingWin = new SettingWindow(this);
                this._settingWin.Left = this.Left + 320;
                this._settingWin.Top = this.Top + 10;
                this._settingWin.ShowInTaskbar = false;
                this._settingWin.Owner = this;
                this.HideExceptSettingWindow();
                // The configuration is loaded only on first creation; later reopens show the form
                // as it was left.
                this._settingWin.LoadCurrentConfiguration();
                this._settingWin.Show();
            }
            else
            {
                if (this._settingWin.IsVisible)
                {
                    this._settingWin.Hide();
                }
                else
                {
                    this.HideExceptSettingWindow();
                    this._settingWin.Show();
                }
            }
        }

        public void HideExceptSettingWindow()
        {
            this.HideNodesWindow();
        }

        public void HideExceptNodesWindow()
        {
            this.HideSettingWindow();
        }

        public void HideExceptPlanWindow()
        {
            this.HideSettingWindow();
            this.HideNodesWindow();
        }

        public void HideNodesWindow()
        {
            if (this._nodesWin != null)
            {
                this._nodesWin.Hide();
                this._nodesWin.UnLoadNodes();
            }
        }

        public void HideSettingWindow()
        {
            if (this._settingWin != null)
            {
                this._settingWin.Hide();
            }
        }

        /// <summary>
        /// Toggles the proxy, then refreshes the button from the controller's actual state rather
        /// than assuming the toggle succeeded.
        /// </summary>
        private void speed_up(object sender, RoutedEventArgs e)
        {
            if (_huc.IsStart())
            {
                this._huc.Stop(false);
            }
            else
            {
                this._huc.Start();
            }
            this.CheckSpeedUi();
        }

        public void StopUi()
        {
            this.SpeedStatus.IsVisible = Visibility.Visible;
            this.SpeedStatus.IsSpeed = false;
            this.SpeedStatus.BtnBackground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF1F1F1"));
            this.SpeedStatus.BtnContent = I18N.GetString("Connect");
            this.SpeedStatus.BtnForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF7184C7"));
        }

        public void StartUi()
        {
            this.SpeedStatus.IsVisible = Visibility.Visible;
            this.SpeedStatus.IsSpeed = true;
            this.SpeedStatus.BtnBackground = System.Windows.Media.Brushes.White;
            this.SpeedStatus.BtnContent = I18N.GetString("Connected");
            this.SpeedStatus.BtnForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00b877"));
        }

        /// <summary>
        /// The window is hidden, not closed, so Closed is not raised and the tray icon stays to
        /// bring it back.
        /// </summary>
        private void main_close_Click(object sender, RoutedEventArgs e)
        {
            if (this._settingWin != null)
            {
                this._settingWin.Hide();
            }
            if (this._nodesWin != null)
            {
                this._nodesWin.Hide();
            }
            this.Hide();
        }

        private void main_min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void account_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(_config.GetFrontendUrl());
        }

        private void deadline_Click(object sender, RoutedEventArgs e)
        {
            // Like the pay link, but with the relative path /user as the target.
            Process.Start(_config.GetBackendUrl() + "/handler/" + _config.userId + "?token=" + _config.login_token + "&url=/user");
        }

        private void btn_customer_service_Click(object sender, RoutedEventArgs e)
        {
            // Appends with "&", so supportUrl is expected to carry a query already; an email such
            // as a+b@x becomes a%2Bb%40x.
            Process.Start(this._config.supportUrl + "&user_email=" + System.Net.WebUtility.UrlEncode(_config.email));
        }

        public void SetCurrentArea(AreaVM av)
        {
            // Copies field by field into the existing object, so bindings that already hold
            // CurrentArea keep pointing at the same instance.
            CurrentArea.Index = av.Index;
            CurrentArea.AreaCode = av.AreaCode;
            CurrentArea.AreaImageSource = av.AreaImageSource;
            CurrentArea.AreaName = av.AreaName;
            CurrentArea.Available = av.Available;
            CurrentArea.Checked = av.Checked;
        }
    }
}
