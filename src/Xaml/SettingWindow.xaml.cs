/*
 * Mirrors two settings of the main window's shared configuration: LoadCurrentConfiguration fills
 * the check boxes from it, and setting_Click writes them back and saves the file at once.
 */
using System.Windows;
using Shadowsocks.Controller;
using Shadowsocks.Model;

namespace Shadowsocks.Xaml
{
    /// <summary>
    /// Automatic sign-in and global mode. Each change is saved at once and applies from the next
    /// start or connect.
    /// </summary>
    public partial class SettingWindow : Window
    {
        private MainWindow _mw;

        public SettingWindow(MainWindow mw)
        {
            InitializeComponent();
            this._mw = mw;
            chk_AutoLogin.Content = I18N.GetString("Sign in automatically");
            chk_GlobalMode.Content = I18N.GetString("Global mode");
            lab_Setting.Content = I18N.GetString("Setting");
            lab_SettingInfo.Content = I18N.GetString("Changes apply from the next start or connect");
        }

        public void LoadCurrentConfiguration()
        {
            chk_AutoLogin.IsChecked = this._mw._config.autoLogin;
            // Any stored mode but Global shows the box unchecked.
            chk_GlobalMode.IsChecked = this._mw._config.sysProxyMode == (int)ProxyMode.Global;
        }

        private void setting_Click(object sender, RoutedEventArgs e)
        {
            this._mw._config.autoLogin = chk_AutoLogin.IsChecked == true;
            // Only Global or Pac is written, so any other stored mode becomes Pac on the next
            // click; a null IsChecked counts as unchecked.
            this._mw._config.sysProxyMode = (int)(chk_GlobalMode.IsChecked == true ? ProxyMode.Global : ProxyMode.Pac);
            Configuration.Save(this._mw._config);
        }
    }
}
