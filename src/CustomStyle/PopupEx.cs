using System.Windows.Controls.Primitives;

namespace Shadowsocks.CustomStyle
{
    /// <summary>
    /// The popup that the sign-in window opens over itself.
    /// </summary>
    public class PopupEx : Popup
    {
    }
}
