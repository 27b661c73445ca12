/*
 * Displays a TVItem tree with its own multi-selection and drag start, in place of TreeView's
 * single selection. The constructor builds the node template and container style in code: each
 * node shows an icon chosen from isItem and its Label, and is highlighted whenever its isSelected
 * is true. Init stores the root that AllItems walks, and the click handler uses AllItems to clear
 * the old selection. A left press records dragStart and dragArmed, and mouse moves read both to
 * raise ItemDrag once per press. A double click raises ItemDoubleClicked with the clicked node as
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WPFTools.Controls
{
    /// <summary>
    /// Shows a TVItem tree. A click selects one item, Ctrl+click adds or removes items, and the
    /// selection is kept in each TVItem's isSelected. A double click raises ItemDoubleClicked with
    /// the item as sender; dragging a selected item raises ItemDrag.
    /// </summary>
    public class VTreeView : TreeView
    {
        public event EventHandler ItemDoubleClicked;
        public event EventHandler ItemDrag;

        private TVItem Root;
        private Point dragStart;
        /// <summary>
        /// True from a press that leaves its item selected until ItemDrag fires or the mouse moves
        /// with the left button released.
        /// </summary>
        private bool dragArmed;

        public VTreeView()
        {
            // Each node shows its tag or folder icon and its label; children come from Items.
            var template = new HierarchicalDataTemplate(typeof(TVItem)) { ItemsSource = new Binding("Items") };
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var icon = new FrameworkElementFactory(typeof(Path));
            icon.SetValue(Path.FillProperty, Brushes.SteelBlue);
            icon.SetValue(Path.WidthProperty, 12.0);
            icon.SetValue(Path.HeightProperty, 12.0);
            icon.SetValue(Path.StretchProperty, Stretch.Uniform);
            icon.SetValue(Path.MarginProperty, new Thickness(0, 0, 4, 0));
            icon.SetBinding(Path.DataProperty, new Binding("isItem") { Converter = new IconConverter() });
            sp.AppendChild(icon);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            sp.AppendChild(text);
            template.VisualTree = sp;
            ItemTemplate = template;

            // The highlight follows isSelected, so several items can be selected at once.
            var style = new Style(typeof(TreeViewItem));
            // The trigger reads the container's TVItem, so the highlight follows isSelected set by
            // code as well as by clicks.
            var trigger = new DataTrigger { Binding = new Binding("isSelected"), Value = true };
            trigger.Setters.Add(new Setter(TreeViewItem.BackgroundProperty, SystemColors.HighlightBrush));
            trigger.Setters.Add(new Setter(TreeViewItem.ForegroundProperty, SystemColors.HighlightTextBrush));
            style.Triggers.Add(trigger);
            ItemContainerStyle = style;

            PreviewMouseLeftButtonDown += VTreeView_PreviewMouseLeftButtonDown;
            PreviewMouseMove += VTreeView_PreviewMouseMove;
            MouseDoubleClick += VTreeView_MouseDoubleClick;
        }

        /// <summary>
        /// Shows root as the single top node. Its children added later appear as they come.
        /// </summary>
        public void Init(TVItem root)
        {
            Root = root;
            // A one-element collection makes root the single top node; its descendants come
            // through the template's Items binding.
            ItemsSource = new ObservableCollection<TVItem> { root };
        }

        /// <summary>
        /// Every node of the tree, the root included, depth first.
        /// </summary>
        public IEnumerable<TVItem> AllItems
        {
            get { return Root == null ? Enumerable.Empty<TVItem>() : Walk(Root); }
        }

        private static IEnumerable<TVItem> Walk(TVItem item)
        {
            yield return item;
            // Walking a copy of Items means children added during a walk do not break that walk's
            // enumeration.
            foreach (TVItem child in item.Items.ToList())
                foreach (TVItem t in Walk(child))
                    yield return t;
        }

        private static TVItem ItemAt(object source)
        {
            // A click can land on a content element such as a text run rather than a
            // FrameworkElement, so both kinds are tried; either inherits the node's TVItem as
            // DataContext.
            return (source as FrameworkElement)?.DataContext as TVItem
                ?? (source as FrameworkContentElement)?.DataContext as TVItem;
        }

        private void VTreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TVItem item = ItemAt(e.OriginalSource);
            if (item == null) return;
            // Without Ctrl, a press on an already selected item keeps the whole selection, so a
            // drag can start from any selected item; a press on an unselected item makes it the
            // only one.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                item.isSelected = !item.isSelected;
            }
            else if (!item.isSelected)
            {
                foreach (TVItem t in AllItems.Where(t => t.isSelected)) t.isSelected = false;
                item.isSelected = true;
            }
            dragStart = e.GetPosition(this);
            // A Ctrl+click that deselects its item leaves dragArmed false, so no drag follows it.
            dragArmed = item.isSelected;
        }

        private void VTreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button up disarms, so a later move cannot raise a drag left over
            // from an earlier press.
            if (!dragArmed || e.LeftButton != MouseButtonState.Pressed)
            {
                dragArmed = false;
                return;
            }
            Vector moved = e.GetPosition(this) - dragStart;
            // Either axis alone is enough, and absolute values let drags up or left count as well.
            if (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Disarming first keeps ItemDrag to once per press; the event carries no items, so
                // handlers find the dragged ones through isSelected.
                dragArmed = false;
                ItemDrag?.Invoke(this, EventArgs.Empty);
            }
        }

        private void VTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TVItem item = ItemAt(e.OriginalSource);
            // The sender is the TVItem, not the tree, which BrowseL5X relies on when it casts
            // sender.
            if (item != null) ItemDoubleClicked?.Invoke(item, EventArgs.Empty);
        }

        private class IconConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Any value that is not a true bool, null included, gets the folder geometry.
                return Geometry.Parse(value is bool b && b ? VectorIcons.TagIcon : VectorIcons.FolderIcon);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
