/*
 * A WPF tree node whose header is a horizontal panel holding a 14x14 vector icon followed by a
 * text label. Init builds that panel, and it must run before any property setter, because PLCTag
 * writes into the label and isItem swaps the icon between tag and folder shapes. The two-argument
 * constructor sets the label, icon and ItemID from one string. The parameterless constructor
 * leaves the icon without geometry and the label blank until those properties are assigned.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WPFTools;

namespace Modbus.DataElements
{
    /// <summary>
    /// Browse Tree View Item with embedded tag and icon support.
    /// </summary>
    public class BrowseTreeViewItem : TreeViewItem
    {
        // === Fields ===
        private StackPanel sp;
        private Path p;
        private TextBlock tb;

        public string TagAddString = "";
        private string _PLCTag = "";
        private string _ItemID = "";
        private string _Branch = "";
        private bool _isItem;

        // === Properties ===
        public string PLCTag
        {
            get => _PLCTag;
            set
            {
                _PLCTag = value;
                tb.Text = PLCTag;
                this.DisplayMemberPath = value;
            }
        }

        public string ItemID
        {
            get => _ItemID;
            set => _ItemID = value;
        }

        public string Branch
        {
            get => _Branch;
            set => _Branch = value;
        }

        public bool isItem
        {
            get => _isItem;
            set
            {
                _isItem = value;
                // Geometry.Parse runs on every assignment, so setting isItem rebuilds the icon
                // geometry from the path string each time.
                if (_isItem)
                    p.Data = Geometry.Parse(VectorIcons.TagIcon);
                else
                    p.Data = Geometry.Parse(VectorIcons.FolderIcon);
            }
        }

        // === Constructors ===
        public BrowseTreeViewItem() => Init();

        public BrowseTreeViewItem(string PLCTag, bool isItem)
        {
            // Init comes first because the PLCTag and isItem setters use tb and p, which are null
            // before it runs; reordering these lines would throw a NullReferenceException.
            Init();
            this.PLCTag = PLCTag;
            this.isItem = isItem;
            // ItemID starts out equal to the tag text but keeps its own field, so later PLCTag
            // changes do not update it.
            this.ItemID = PLCTag;
        }

        // === Initializer ===
        private void Init()
        {
            sp = new StackPanel { Orientation = Orientation.Horizontal };
            p = new Path
            {
                Fill = Brushes.Black,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Fill
            };
            sp.Children.Add(p);
            tb = new TextBlock { Margin = new System.Windows.Thickness(3) };
            sp.Children.Add(tb);
            // Replacing Header with the panel makes the node show the icon and label instead of
            // plain header text.
            this.Header = sp;
        }
    }
}
