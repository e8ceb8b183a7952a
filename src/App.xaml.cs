namespace Shadowsocks {
    using System;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Windows;
    using System.Windows.Controls;
    using System.Runtime.InteropServices;
    using Shadowsocks.Controller;
    using Shadowsocks.Model;
    using Shadowsocks.Util;
    using Shadowsocks.Xaml;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application {
        public const int SW_SHOW = 9; //Activates and displays the window. If the window is minimized or maximized, the system restores it to its original size and position. An application should specify this flag when displaying the window for the first time.


        //get MainWindow handle
        public static nint formhwnd = 0;

        //逻辑处理器 处理系统代理 数据配置
        private Controller.WelviVexController _huc;

        private Configuration _config;

        //查找窗口句柄 If the function succeeds, the return value is the window handle of the window that has the specified class name and window name.
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern nint FindWindow(string lpClassName, string lpWindowName);

        //如果窗口是最小化，那么就还原并且显示到最前  [可以跨进程]
        [DllImport("user32.dll ", SetLastError = true)]
        static extern void SwitchToThisWindow(nint hWnd, bool fAltTab);

        //如果窗口被隐藏了  则显示程序窗口到前台
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        //show window
        [DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Auto)]
        public static extern int ShowWindow(nint hwnd, int nCmdShow);

        /// <summary>
        /// Runs before the XAML Startup handler, so the single-instance check and the configuration
        /// load finish before ApplicationStart. A failure here is only logged, which leaves _huc or
        /// _config null for ApplicationStart.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            try {
                Logging.OpenLogFile();
                // Another copy was brought forward: the rest of the start, Startup included, is
                // skipped.
                if (CheckSingleApp())
                    return;
                _huc = new WelviVexController();
                _config = _huc.GetCurrentConfiguration();
            }
            catch (Exception ex) {
                Logging.LogUsefulException(ex);
            }
            base.OnStartup(e);
        }

        /// <summary>
        /// If another process with the same name is running, brings its window forward, shuts
        /// this copy down with exit code -1 and returns true.
        /// </summary>
        private bool CheckSingleApp() {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName)) {
                if (process.Id != current.Id) {
                    // A zero handle means the other copy has no visible main window, so its window
                    // is looked up by title and shown with SW_SHOW before it is switched to.
                    if (process.MainWindowHandle.ToInt32() == 0) {
                        formhwnd = FindWindow(null, "Vallero");
                        ShowWindow(formhwnd, SW_SHOW);
                        SwitchToThisWindow(formhwnd, true);
                    }
                    else {
                        SwitchToThisWindow(process.MainWindowHandle, true);
                    }
                    // Shutdown is asynchronous, so the caller skips the rest of the start.
                    Current.Shutdown(-1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Startup handler declared in App.xaml. It resets the system proxy, then signs in
        /// automatically or through LoginWindow.
        /// </summary>
        private void ApplicationStart(object sender, StartupEventArgs e) {
            try {
                //kill all wintun process
                BaseUtils.KillProcess("wintun");

                // Skipped when the configuration failed to load in OnStartup.
                if (_config != null)
                    SystemProxy.Update(_config, true, 1080);

                // Keeps the application alive while LoginWindow runs as a dialog. Without it,
                // closing the first window would end the process before MainWindow is shown.
                this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                //自动登录
                if (_config != null && _config.autoLogin && !string.IsNullOrEmpty(_config.email) && !string.IsNullOrEmpty(_config.password)) {
                    // Only code 200 opens MainWindow. A failed automatic login falls through to
                    // the login window, after showing the message of an exception.
                    try {
                        if (_huc.Login(_config.email, _config.password) == 200) {
                            //显示阴影窗口
                            MainWindow mw = new MainWindow(_huc);
                            // Once MainWindow exists, closing it ends the application.
                            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                            Application.Current.MainWindow = mw;
                            mw.Show();
                            return;
                        }
                    }
                    catch (Exception ex) {
                        MessageBox.Show(ex.Message);
                    }
                }

                //显示登陆窗口
                LoginWindow lw = new LoginWindow(_huc);

                // LoginWindow sets DialogResult to true only after a login returns code 200.
                // Closing it any other way exits with -1.
                if (lw.ShowDialog() == true) {
                    //显示阴影窗口
                    MainWindow mw = new MainWindow(_huc);
                    Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    Application.Current.MainWindow = mw;
                    mw.Show();
                }
                else {
                    Application.Current.Shutdown(-1);
                }

            }
            catch (Exception ex) {
                Logging.LogUsefulException(ex);
                // No window may be left open, and ShutdownMode may be explicit: end the process.
                Application.Current.Shutdown(-1);
            }
        }
    }
}
