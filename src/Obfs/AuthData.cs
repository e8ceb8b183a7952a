/*
 * Extends VerifyData with a client ID byte array and a numeric connection ID.
 */
using Shadowsocks.Obfs;

namespace Shadowsocks.Obfs
{
    public class AuthData : VerifyData
    {
        public byte[] clientID;
        public uint connectionID;
    }
}
