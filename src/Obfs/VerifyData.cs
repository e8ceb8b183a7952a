namespace Shadowsocks.Obfs
{
    /// <summary>
    /// Base class of the data that an obfuscation handshake verifies.
    /// </summary>
    public class VerifyData
    {
    }
}
