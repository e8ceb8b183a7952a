/*
 * Carries the connect button's text and brushes, a visibility, a flag and the deadline text for
 * the main window's bindings; every setter raises PropertyChanged through Set, even when the value
 * is unchanged.
 */
using System.Windows;
using System.Windows.Media;

namespace Shadowsocks.ViewModel
{
    /// <summary>
    /// The connect button of the main window and the membership deadline under it.
    /// </summary>
    public class SpeedStatusVM : ViewModelBase
    {
        private string _btnContent;
        private Brush _btnBackground;
        private Brush _btnForeground;
        /// <summary>
        /// Starts as Visibility.Visible, the enum's default value, until a setter runs.
        /// </summary>
        private Visibility _isVisible;
        private bool _isSpeed;
        private string _deadline;

        public string BtnContent { get { return _btnContent; } set { Set(ref _btnContent, value); } }
        public Brush BtnBackground { get { return _btnBackground; } set { Set(ref _btnBackground, value); } }
        public Brush BtnForeground { get { return _btnForeground; } set { Set(ref _btnForeground, value); } }
        public Visibility IsVisible { get { return _isVisible; } set { Set(ref _isVisible, value); } }
        public bool IsSpeed { get { return _isSpeed; } set { Set(ref _isSpeed, value); } }
        public string Deadline { get { return _deadline; } set { Set(ref _deadline, value); } }
    }
}
