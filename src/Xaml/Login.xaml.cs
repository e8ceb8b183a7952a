/*
 * Runs the sign-in dialog. It fills the fields from the saved configuration, then starts two
 * background tasks: one checks for a required update, the other fetches and saves supportUrl.
 * Sign-in and sign-up each call the controller on a thread-pool task, write messages back through
 * Dispatcher.Invoke and finish in a continuation on the UI thread. A login code of 200 sets
 * DialogResult to true, which ends ShowDialog so the caller can open the main window. Other codes
 * show a message or open the deadline popup, whose PayBtn.Tag then decides what pay_Click opens.
 */
namespace Shadowsocks.Xaml {
    using Shadowsocks.Controller;
    using Shadowsocks.Model;
    using Shadowsocks.Util;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Shell;

    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    /// 

    public partial class LoginWindow : Window {
        /// <summary>
        /// The same controller the caller passes on to MainWindow after a successful sign-in.
        /// </summary>
        private WelviVexController _huc;

        /// <summary>
        /// The controller's current configuration. The saved credentials, backend URLs, userId,
        /// login_token and supportUrl are all read from it, and _initConfig writes supportUrl back
        /// into it and saves it.
        /// </summary>
        private Configuration _config;

        public LoginWindow(WelviVexController huc) {
            InitializeComponent();
            try {
                this.initI18N();
                this._huc = huc;
                // If any step in this block throws, the exception is logged and the later steps
                // are skipped, including both background tasks.
                this._config = this._huc.GetCurrentConfiguration();
                accountText.Text = this._config.email;
                pwdText.Password = this._config.password;
                // Both labels first show the current version; later sign-in and sign-up messages
                // overwrite them.
                login_message.Content = I18N.GetString("Current Version") + ": " + this._config.currentVersion;
                signup_message.Content = I18N.GetString("Current Version") + ": " + this._config.currentVersion;

                //check update
                this._checkUpdateVersion();
                //init config
                this._initConfig();
            }
            catch (Exception ex) {
                Logging.LogUsefulException(ex);
            }
        }

        private void initI18N() {
            this.btn_LoginSupport.ToolTip = I18N.GetString("Chat with support");
            this.LoginBtn.Content = I18N.GetString("Sign In");
            this.VersionTitle.Content = I18N.GetString("Updates Found");
            this.VersionContent.Content = I18N.GetString("High speed,ultra secure,and easy to use");
            this.UpdateBtn.Content = I18N.GetString("Auto Update");
            this.lab_ManualDownloadContent.Content = I18N.GetString("If the auto update failed,try the manual download");
            this.lab_RenewContent1.Content = I18N.GetString("Connect from anywhere in the world");
            this.lab_RenewContent2.Content = I18N.GetString("High speed,ultra secure,and easy to use");
            this.btn_ForgotPassword.Content = I18N.GetString("Forgot Password");
            this.btn_Signup.Content = I18N.GetString("Sign Up");
            this.SignupBtn.Content = I18N.GetString("Sign Up");
            this.ManualUpdateBtn.Content = I18N.GetString("Manual Download");
        }

        private void _initConfig() {
            // Runs on the thread pool once started. When the init call returns null, nothing is
            // changed or saved.
            var taskInitConfig = new Task<bool>(() => {
                SimpleJson.JsonObject response = APIWelvivexWeb.GetInitConfig(_config.baseApiUrl);
                //save config
                if (response != null) {
                    _config.supportUrl = response["support_url"].ToString();
                    // Saving persists supportUrl, which btn_customer_service_Click later extends
                    // with the user's email.
                    Configuration.Save(_config);
                }
                return true;
            });
            taskInitConfig.ContinueWith(result => {
            }, TaskScheduler.FromCurrentSynchronizationContext());
            taskInitConfig.Start();
        }

        private void _checkUpdateVersion() {
            var taskCheckUpdate = new Task<bool>(() => {
                SimpleJson.JsonObject response;
                UpdaterUtil.VersionNeedUpdate needUpdate;
                // new Version is built inside the task, so a malformed currentVersion faults the
                // task rather than the constructor. Only haveToUpdate opens the popup; any other
                // result leaves it closed.
                UpdaterUtil.NeedUpdate(_config.baseApiUrl, out needUpdate, out response, new Version(_config.currentVersion));
                if (needUpdate == UpdaterUtil.VersionNeedUpdate.haveToUpdate) {
                    this.Dispatcher.Invoke(new Action(() => {
                        // The whole response is kept on UpdateBtn.Tag, and update_Click reads it
                        // back from there to pass to UpdaterUtil.UpdateVersion.
                        UpdateBtn.Tag = response;
                    }));
                    this.VersionTitle.Dispatcher.Invoke(new Action(() => {
                        // When the version value is null, the null-conditional leaves only the
                        // prefix and ": ".
                        this.VersionTitle.Content = I18N.GetString("Updates Found") + ": " + response["version"]?.ToString();
                    }));
                    this.VersionContent.Dispatcher.Invoke(new Action(() => {
                        this.VersionContent.Content = response["description"];
                    }));
                    version_pop.Dispatcher.Invoke(new Action(() => {
                        version_pop.IsOpen = true;
                    }));
                }
                return true;
            });
            taskCheckUpdate.ContinueWith(result => {
            }, TaskScheduler.FromCurrentSynchronizationContext());
            taskCheckUpdate.Start();
        }

        private void LoginWindow_LocationChanged(object sender, EventArgs e) {
            if (deadline_pop.IsOpen) {
                // Each open popup has Popup's non-public UpdatePosition called through reflection,
                // so it is re-placed relative to the window after a move. The three popups are
                // checked separately, so every open one is moved.
                MethodInfo mi = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(this.deadline_pop, null);
            }
            if (version_pop.IsOpen) {
                MethodInfo mi = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(this.version_pop, null);
            }
            if (signup_pop.IsOpen) {
                MethodInfo mi = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(this.signup_pop, null);
            }
        }

        private void Window_DragMove(object sender, MouseButtonEventArgs e) {
            this.DragMove();
        }

        private void signup_Click(object sender, RoutedEventArgs e) {
            this.signup_pop.IsOpen = true;
        }

        private void pay_Click(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            // The login task sets this Tag: "Pay" for codes 601 and 406, "Verification" for 403.
            // Any other value opens nothing.
            if (button.Tag.ToString().Equals("Pay")) {
                var backUrl = this._config.GetBackendUrl() + "/pay/pay.html";
                // With backend B, user 7 and token T, this opens
                // B/handler/7?token=T&url=B/pay/pay.html. The Verification branch opens the same
                // handler with an empty url.
                var triggerUrl = $"{this._config.GetBackendUrl()}/handler/{this._config.userId}?token={this._config.login_token}&url={backUrl}";

                Process.Start(triggerUrl);
            } else if (button.Tag.ToString().Equals("Verification")) {
                Process.Start(this._config.GetBackendUrl() + $"/handler/{this._config.userId}?token={this._config.login_token}&url=");
            }

        }

        private void forget_password_Click(object sender, RoutedEventArgs e) {
            Process.Start(this._config.GetBackendUrl() + "/auth/forget_password.html");
        }

        private void btn_close_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void login_Click(object sender, RoutedEventArgs e) {
            //delect old update dir
            string updatedir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Update");
            // Any Update folder next to the executable is removed, with its contents, on every
            // click, even before the fields are checked.
            if (Directory.Exists(updatedir)) {
                Directory.Delete(updatedir, true);
            }
            string account = this.accountText.Text;
            string password = this.pwdText.Password;
            // This check runs on the UI thread, so an empty field returns before any task starts.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password)) {
                MessageBox.Show(I18N.GetString("Email or Password empty"));
                return;
            }
            this.login_message.Dispatcher.Invoke(new Action(() => {
                this.login_message.Content = I18N.GetString("Signing In...");
            }));
            // Runs on the thread pool after Start. Each UI change goes through Dispatcher.Invoke,
            // and the returned bool tells the continuation whether to close the dialog.
            var taskLogin = new Task<bool>(() => {
                try {
                    this.login_message.Dispatcher.Invoke(new Action(() => {
                        this.login_message.Content = I18N.GetString("Signing In...");
                    }));
                    // Codes map as follows: 200 is success, 405 an unknown email, 502 a wrong
                    // email or password, 403 no permission, 601 an expired membership, 406 too
                    // many attempts, and any other code a generic error. Only 403, 601 and 406
                    // open deadline_pop.
                    int code = this._huc.Login(account, password);
                    if (code == 200) {
                        return true;
                    } else if (code == 405) {
                        this.login_message.Dispatcher.Invoke(new Action(() => {
                            this.login_message.Content = I18N.GetString("The email does not exist");
                        }));
                        return false;
                    } else if (code == 502) {
                        this.login_message.Dispatcher.Invoke(new Action(() => {
                            this.login_message.Content = I18N.GetString("Email or Password incorrect");
                        }));
                        return false;
                    } else if (code == 403) {
                        // The popup title, PayBtn.Tag and button text are set together in one
                        // UI-thread call, so the Tag that pay_Click reads matches the text shown.
                        this.deadline_pop.Dispatcher.Invoke(new Action(() => {
                            this.PayTitle.Content = I18N.GetString("Sorry,your account does not have permission");
                            this.PayBtn.Tag = "Verification";
                            this.PayBtn.Content = I18N.GetString("Verify Account");
                            this.deadline_pop.IsOpen = true;
                        }));
                        return false;
                    } else if (code == 601) {
                        this.deadline_pop.Dispatcher.Invoke(new Action(() => {
                            this.PayTitle.Content = I18N.GetString("Sorry,Your membership has expire");
                            this.PayBtn.Tag = "Pay";
                            this.PayBtn.Content = I18N.GetString("Renew Now");
                            this.deadline_pop.IsOpen = true;
                        }));
                        return false;
                    } else if (code == 406) {
                        this.deadline_pop.Dispatcher.Invoke(new Action(() => {
                            this.PayTitle.Content = I18N.GetString("Sorry,you have try many times,buy it please");
                            this.PayBtn.Tag = "Pay";
                            this.PayBtn.Content = I18N.GetString("Renew Now");
                            this.deadline_pop.IsOpen = true;
                        }));
                        return false;
                    } else {
                        this.login_message.Dispatcher.Invoke(new Action(() => {
                            this.login_message.Content = I18N.GetString("An unknown error occurred,chat with support");
                        }));
                        return false;
                    }
                }
                catch (Exception ex) {

                    // Exceptions are sorted only by substrings of their message, in English and
                    // Chinese. A match is treated as a network or proxy problem and leads to the
                    // repair script; any other exception shows its raw message.
                    if (ex.Message.Contains("defaultproxy") || ex.Message.Contains("closed") || ex.Message.Contains("代理") ||
                        ex.Message.Contains("链接") || ex.Message.Contains("连接") || ex.Message.Contains("connect") ||
                        ex.Message.Contains("not be resolved") || ex.Message.Contains("解析") ||
                        ex.Message.Contains("timeout") || ex.Message.Contains("超时")) {
                        MessageBox.Show(I18N.GetString("Login failed,click the button to repair,then relogin"));
                        //magic start
                        string scriptPath = Utils.GetTempPath();

                        try {
                            // The embedded fix_login_bat resource is unpacked into the temp
                            // folder. An IOException here is logged, and the script is still
                            // started afterwards.
                            FileManager.UncompressFile(scriptPath + "fix_login.bat", Properties.Resources.fix_login_bat);
                        }
                        catch (IOException e) {
                            Logging.LogUsefulException(e);
                        }
                        this.login_message.Dispatcher.Invoke(new Action(() => {
                            this.login_message.Content = I18N.GetString("Repaired,relogin please");
                        }));
                        Process.Start(scriptPath + "fix_login.bat");
                        //magic end
                    }
                    else {
                        MessageBox.Show(ex.Message);
                    }
                    // Every exception path returns false, so the dialog stays open.
                    return false;
                }
            });

            // The continuation runs on the UI context captured here, where DialogResult may be
            // set. Setting it to true closes the dialog and makes ShowDialog return true.
            taskLogin.ContinueWith(result => {
                if (result.Result) {
                    this.DialogResult = true;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

            taskLogin.Start();
        }

        private void update_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            // Tag holds the update response stored by _checkUpdateVersion. The as cast does not
            // throw, so version is null if Tag holds anything else.
            var version = btn.Tag as SimpleJson.JsonObject;
            UpdaterUtil.UpdateVersion(version);
        }

        private void manual_update_Click(object sender, RoutedEventArgs e) {
            // Gives a manual route for when the automatic update fails, by opening the frontend's
            // download page.
            Process.Start(_config.GetFrontendUrl() + "/download.html");
        }

        private void btn_deadline_window_close_Click(object sender, RoutedEventArgs e) {
            this.deadline_pop.IsOpen = false;
        }

        private void btn_version_window_close_Click(object sender, RoutedEventArgs e) {
            this.version_pop.IsOpen = false;
        }

        private void btn_signup_window_close_Click(object sender, RoutedEventArgs e) {
            this.signup_pop.IsOpen = false;
        }

        private void btn_customer_service_Click(object sender, RoutedEventArgs e) {
            // The email is added to supportUrl URL-encoded. Only absolute http or https results
            // are opened.
            string url = _config.supportUrl + "&user_email=" + System.Net.WebUtility.UrlEncode(_config.email);
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
                Process.Start(url);
            }
        }

        private void signup_post_Click(object sender, RoutedEventArgs e) {
            string account = this.signupAccountText.Text;
            string password = this.signupPwdText.Password;
            // Both checks run on the UI thread and stop before any request is made. The email
            // format is checked only after both fields are non-empty.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password)) {
                this.signup_message.Dispatcher.Invoke(new Action(() => {
                    this.signup_message.Content = I18N.GetString("Email or Password empty");
                }));
                return;
            }
            if (!Utils.IsValidEmail(account)) {
                this.signup_message.Dispatcher.Invoke(new Action(() => {
                    this.signup_message.Content = I18N.GetString("Invalid email");
                }));
                return;
            }
            this.signup_message.Dispatcher.Invoke(new Action(() => {
                this.signup_message.Content = I18N.GetString("Signup ...");
            }));

            // Only code 403 has its own message; every code other than 200 and 403 shows the
            // generic error.
            var taskSignup = new Task<bool>(() => {
                int code = this._huc.Signup(account, password);
                if (code == 200) {
                    return true;
                } else if (code == 403) {
                    this.signup_message.Dispatcher.Invoke(new Action(() => {
                        this.signup_message.Content = I18N.GetString("The email already exists");
                    }));
                    return false;
                } else {
                    this.signup_message.Dispatcher.Invoke(new Action(() => {
                        this.signup_message.Content = I18N.GetString("An unknown error occurred,chat with support");
                    }));
                    return false;
                }
            });

            // On success the new credentials are copied into the sign-in fields and the popup
            // closes. The user still has to press Sign In.
            taskSignup.ContinueWith(result => {
                if (result.Result) {
                    this.accountText.Text = account;
                    this.pwdText.Password = password;
                    this.signup_pop.IsOpen = false;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

            taskSignup.Start();
        }
    }
}
