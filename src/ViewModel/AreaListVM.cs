/*
 * A bindable holder for the area list; the whole collection is replaced through Set.
 */
using System.Collections.ObjectModel;

namespace Shadowsocks.ViewModel
{
    public class AreaListVM : ViewModelBase
    {
        private ObservableCollection<AreaVM> _areaList;

        public ObservableCollection<AreaVM> AreaList { get { return _areaList; } set { Set(ref _areaList, value); } }
    }
}
