using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WPFTools.Controls
{
    /// <summary>
    /// One node of a VTreeView tree. It is a plain model with no WPF types, so drivers can build
    /// and browse trees off the UI thread and under test. Items notify, so children added after
    /// the tree is shown appear in it.
    /// </summary>
    public class TVItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<TVItem> Items { get; } = new ObservableCollection<TVItem>();

        private string _Label = "";
        public string Label { get { return _Label; } set { _Label = value; OnPropertyChanged("Label"); } }

        public string PLCTag { get; set; } = "";
        public string ItemID { get; set; } = "";

        /// <summary>
        /// A leaf (true) or a branch (false). The tree shows a tag or a folder icon for it.
        /// </summary>
        private bool _isItem;
        public bool isItem { get { return _isItem; } set { _isItem = value; OnPropertyChanged("isItem"); } }

        /// <summary>
        /// Set by the tree's multi-select; every selected item goes into a drag.
        /// </summary>
        private bool _isSelected;
        public bool isSelected { get { return _isSelected; } set { _isSelected = value; OnPropertyChanged("isSelected"); } }

        /// <summary>
        /// The controller's numeric type code of the tag.
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// What the driver that built the node keeps with it, for example its tag listing entry.
        /// </summary>
        public object TagInfo { get; set; }

        public TVItem() { }

        public TVItem(string label, string plcTag, bool isItem)
        {
            _Label = label;
            PLCTag = plcTag;
            _isItem = isItem;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
