using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Shadowsocks.ViewModel
{
    /// <summary>
    /// Tells the bindings when a property changes, from whatever thread set it.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
