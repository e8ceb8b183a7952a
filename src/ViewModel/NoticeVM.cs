/*
 * Holds one notice's id, title and link for binding; each setter raises PropertyChanged through
 * Set, and a null title is stored as an empty string.
 */
namespace Shadowsocks.ViewModel
{
    public class NoticeVM : ViewModelBase
    {
        private int _noticeId;
        private string _noticeTitle = "";
        private string _noticeUrl;

        public int NoticeId { get { return _noticeId; } set { Set(ref _noticeId, value); } }
        public string NoticeTitle { get { return _noticeTitle; } set { Set(ref _noticeTitle, value ?? ""); } }
        public string NoticeUrl { get { return _noticeUrl; } set { Set(ref _noticeUrl, value); } }
    }
}
