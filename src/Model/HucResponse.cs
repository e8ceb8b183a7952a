namespace Shadowsocks.Model
{
    /// <summary>
    /// A reply of the account backend, as it answered: code 200 is success.
    /// </summary>
    public class HucResponse
    {
        public int code;
        public string message;
        public object data;
    }
}
