/*
 * Keeps running totals for one server and turns them into a display copy with per-connection
 * averages. Translate copies each counter and derives both averages from totalConnectTimes, so the
 * result is a snapshot taken at that call and later counting does not change it.
 */
namespace Shadowsocks.Model
{
    /// <summary>
    /// Connection and traffic counters of one server.
    /// </summary>
    public class ServerSpeedLog
    {
        public long totalConnectTimes;
        public long totalDisconnectTimes;
        public long errorConnectTimes;
        public long errorDecodeTimes;
        public long errorTimeoutTimes;
        public long totalUploadBytes;
        public long totalDownloadBytes;
        public long maxDownloadBytes;
        public long totalConnectTime;

        /// <summary>
        /// The counters with their averages over the connections; the average connect time is -1
        /// while there has been no connection.
        /// </summary>
        public ServerSpeedLogShow Translate()
        {
            // The averages use integer division and are truncated: 1000 downloaded bytes over 3
            // connections gives 333. With no connections, the download average is 0 and the
            // connect-time average is -1, so a display can tell "never connected" from a zero
            // average.
            return new ServerSpeedLogShow
            {
                totalConnectTimes = totalConnectTimes,
                totalDisconnectTimes = totalDisconnectTimes,
                errorConnectTimes = errorConnectTimes,
                errorDecodeTimes = errorDecodeTimes,
                errorTimeoutTimes = errorTimeoutTimes,
                totalUploadBytes = totalUploadBytes,
                totalDownloadBytes = totalDownloadBytes,
                avgDownloadBytes = totalConnectTimes > 0 ? totalDownloadBytes / totalConnectTimes : 0,
                maxDownloadBytes = maxDownloadBytes,
                avgConnectTime = totalConnectTimes > 0 ? totalConnectTime / totalConnectTimes : -1
            };
        }
    }

    /// <summary>
    /// The counters as Translate returns them, with avgDownloadBytes and avgConnectTime in place of
    /// totalConnectTime.
    /// </summary>
    public class ServerSpeedLogShow
    {
        public long totalConnectTimes;
        public long totalDisconnectTimes;
        public long errorConnectTimes;
        public long errorDecodeTimes;
        public long errorTimeoutTimes;
        public long totalUploadBytes;
        public long totalDownloadBytes;
        public long avgDownloadBytes;
        public long maxDownloadBytes;
        public long avgConnectTime;
    }
}
