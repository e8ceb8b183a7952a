namespace Shadowsocks.Model
{
    /// <summary>
    /// A proxy server as the backend lists it at sign-in.
    /// </summary>
    public class Server
    {
        public string ip;
        public int server_port;
        public string password;
        public string protocolparam;
        public string remarks;
        public string area_code;
        public string area_image;

        private ServerSpeedLog _speedLog = new ServerSpeedLog();

        public ServerSpeedLog ServerSpeedLog()
        {
            return _speedLog;
        }
    }
}
