namespace Shadowsocks.Model
{
    /// <summary>
    /// Global sends everything through the tunnel; Pac keeps the chnroutes ranges off it.
    /// </summary>
    public enum ProxyMode
    {
        Global = 0,
        Pac = 1
    }
}
