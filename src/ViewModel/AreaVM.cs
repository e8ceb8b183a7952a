/*
 * One bindable row per server. Each property wraps a private field and writes it through the base
 * class's Set, so all of a row's values change by the same path. GenerateAreaListVM fills Index,
 * the name, code, image, address and Checked from the configuration; the statistics are held as
 * counts or as display strings.
 */
namespace Shadowsocks.ViewModel
{
    /// <summary>
    /// One server as the area list shows it. AreaImageSource is the image's address, which the
    /// Image binding converts; no WPF type is held here.
    /// </summary>
    public class AreaVM : ViewModelBase
    {
        private int _index;
        private string _areaCode;
        private string _areaImageSource;
        private string _areaName;
        private string _available;
        private bool _checked;
        private string _serverIp;
        private long _totalConnecting;
        private string _avgDownSpeed;
        private string _maxDownSpeed;
        private string _totalDownloadBytes;
        private long _errorConnectTimes;
        private long _errorTimeoutTimes;
        private string _avgConnectTime;

        /// <summary>
        /// Index is the server's position in the configuration's server list. GenerateAreaListVM
        /// compares it with the configured index to set Checked, so it must follow the list's
        /// order.
        /// </summary>
        public int Index { get { return _index; } set { Set(ref _index, value); } }
        public string AreaCode { get { return _areaCode; } set { Set(ref _areaCode, value); } }
        public string AreaImageSource { get { return _areaImageSource; } set { Set(ref _areaImageSource, value); } }
        public string AreaName { get { return _areaName; } set { Set(ref _areaName, value); } }
        public string Available { get { return _available; } set { Set(ref _available, value); } }
        public bool Checked { get { return _checked; } set { Set(ref _checked, value); } }
        public string ServerIp { get { return _serverIp; } set { Set(ref _serverIp, value); } }
        /// <summary>
        /// Speeds, downloaded bytes and connect time are strings, kept in display form, while the
        /// connection and error counts stay numbers.
        /// </summary>
        public long TotalConnecting { get { return _totalConnecting; } set { Set(ref _totalConnecting, value); } }
        public string AvgDownSpeed { get { return _avgDownSpeed; } set { Set(ref _avgDownSpeed, value); } }
        public string MaxDownSpeed { get { return _maxDownSpeed; } set { Set(ref _maxDownSpeed, value); } }
        public string TotalDownloadBytes { get { return _totalDownloadBytes; } set { Set(ref _totalDownloadBytes, value); } }
        public long ErrorConnectTimes { get { return _errorConnectTimes; } set { Set(ref _errorConnectTimes, value); } }
        public long ErrorTimeoutTimes { get { return _errorTimeoutTimes; } set { Set(ref _errorTimeoutTimes, value); } }
        public string AvgConnectTime { get { return _avgConnectTime; } set { Set(ref _avgConnectTime, value); } }
    }
}
