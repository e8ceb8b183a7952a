/*
 * Shows one notice with the window itself as DataContext, so XAML bindings read through
 * LatestNotice. The window closes after 60 seconds or when its close button is pressed. The
 * constructor trims the title and starts the timer; any failure there is logged, and the window is
 * still created.
 */
namespace Shadowsocks.Xaml {
    using Shadowsocks.Controller;
    using Shadowsocks.ViewModel;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for LatestNoticeWindow.xaml
    /// </summary>
    public partial class LatestNoticeWindow : Window {
        private DispatcherTimer _timer = new DispatcherTimer();

        public NoticeVM LatestNotice {
            get;
            set;
        }

        public LatestNoticeWindow(NoticeVM notice) {
            InitializeComponent();
            try {
                this.initI18N();
                this.LatestNotice = notice;
                // Count() counts characters. A 20-character title becomes its first 17 characters
                // plus "...", 20 in all, while a 17-character title stays as it is.
                if (LatestNotice.NoticeTitle.Count() > 17)
                    LatestNotice.NoticeTitle = LatestNotice.NoticeTitle.Substring(0, 17) + "...";
                this._timer.Interval = TimeSpan.FromSeconds(60.0);
                this._timer.Tick += new EventHandler(dispatcherTimer_Tick);
                this._timer.Start();
                this.DataContext = this;
            }
            catch (Exception ex) {
                Logging.LogUsefulException(ex);
            }
        }

        private void initI18N() {
            this.lab_Announcement.Content = I18N.GetString("[Announcement]");
        }

        /// <summary>
        /// Stops the timer before closing, so the tick fires only once.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e) {
            this._timer.Stop();
            this.Close();
        }

        private void latest_notice_Click(object sender, RoutedEventArgs e) {
            Uri uri;
            // Only absolute http or https addresses are opened; anything else is ignored.
            if (Uri.TryCreate(LatestNotice.NoticeUrl, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
                Process.Start(LatestNotice.NoticeUrl);
            }
        }

        private void btn_latest_notice_close_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
