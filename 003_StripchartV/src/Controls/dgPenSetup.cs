using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Modbus;
using PLCReadLib.Data;
using StripchartV.Data;

namespace StripchartV.Controls
{
    /// <summary>
    /// The pen setup grid. Its columns are built here and bound to StripPen; MainWindow shows
    /// and hides the source-specific ones by name. Rows are grouped by the pens' Group and can be
    /// narrowed with Filter.
    /// </summary>
    public class dgPenSetup : DataGrid
    {
        public delegate void BrowseEventHandler(StripPen pen);
        /// <summary>
        /// The row's Browse button was clicked: browse for a tag for that pen.
        /// </summary>
        public event BrowseEventHandler BrowseEvent;

        public delegate void ItemDropHandler(string Item);
        /// <summary>
        /// Tags dragged from a browse window were dropped on the grid: raised once per
        /// "type,tag,address" item, in the form the browse window's ItemDoubleClick gives, after
        /// the row under the drop is selected.
        /// </summary>
        public event ItemDropHandler ItemDrop;

        public readonly DataGridColumn colIPAddress, colRoutePath, colCpuType, colRack, colSlot, colDataFormat, colModType,
            colModFormat, colModSwap, colServerAddress, colLine, colTrigger, colTriggerValue, colTriggerStatus;

        /// <summary>
        /// Tag/Label text the rows must contain (case ignored); empty shows every pen.
        /// </summary>
        public string Filter
        {
            get { return (string)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string),
            typeof(dgPenSetup), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((dgPenSetup)d).Shape()));

        /// <summary>
        /// Text of the expand/collapse-all button on the Group column: "-" while the groups are
        /// expanded (clicking collapses them), "+" while collapsed.
        /// </summary>
        public string ExpAllString
        {
            get { return (string)GetValue(ExpAllStringProperty); }
            set { SetValue(ExpAllStringProperty, value); }
        }
        public static readonly DependencyProperty ExpAllStringProperty = DependencyProperty.Register("ExpAllString", typeof(string),
            typeof(dgPenSetup), new PropertyMetadata("-", (d, e) => ((dgPenSetup)d).ExpandAll()));

        public dgPenSetup()
        {
            AutoGenerateColumns = false;
            CanUserAddRows = true;
            AllowDrop = true;
            Drop += DgPenSetup_Drop;
            Add(new DataGridCheckBoxColumn { Header = "Active", Binding = Bind("Active") });
            Text("Label", "Label");
            Combo("Type", "DataType", typeof(enumDataType));
            Text("Tag", "Tag");
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty, "...");
            button.SetValue(ToolTipProperty, "Browse");
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Browse_Click));
            Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = button } });
            colIPAddress = Text("IP Address", "IPAddress");
            colRoutePath = Text("Path", "RoutePath");
            colCpuType = Combo("CPU", "CpuType", typeof(S7.Net.CpuType));
            colRack = Text("Rack", "Rack");
            colSlot = Text("Slot", "Slot");
            colDataFormat = Combo("Format", "DataFormat", typeof(enumFormat));
            colModType = Combo("Mod Type", "ModType", typeof(enumModbusType));
            colModFormat = Combo("Mod Format", "ModFormat", typeof(enumModFormat));
            colModSwap = Combo("Mod Swap", "ModSwap", typeof(enumModSwap));
            colServerAddress = Text("Server", "ServerAddress");
            var expand = new Button { MinWidth = 18, ToolTip = "Expand or collapse all groups" };
            expand.SetBinding(ContentControl.ContentProperty, new Binding("ExpAllString") { Source = this });
            expand.Click += (s, e) => ExpAllString = ExpAllString == "-" ? "+" : "-";
            Text("Group", "Group").Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { expand, new TextBlock { Text = " Group" } } };
            // The pen's line as it is drawn, in the pen's colour.
            colLine = Add(new DataGridTemplateColumn { Header = "Line", MinWidth = 40, CellTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Rectangle Height='3' Margin='4,0'>" +
                "<Rectangle.Fill><SolidColorBrush Color='{Binding Color}'/></Rectangle.Fill></Rectangle></DataTemplate>") });
            colTrigger = Combo("Trigger", "Trigger", typeof(StripPen.enumTrigger));
            colTriggerValue = Text("Trigger Value", "TriggerValue");
            colTriggerStatus = Add(new DataGridCheckBoxColumn { Header = "Triggered", Binding = new Binding("isTriggered") { Mode = BindingMode.OneWay }, IsReadOnly = true });
            foreach (var col in new[] { colIPAddress, colRoutePath, colCpuType, colRack, colSlot, colDataFormat, colModType, colModFormat, colModSwap, colServerAddress })
                col.Visibility = Visibility.Collapsed;

            // A group is an expander headed by the group name.
            GroupStyle.Add(new GroupStyle
            {
                ContainerStyle = (Style)XamlReader.Parse(
                    "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='GroupItem'><Setter Property='Template'><Setter.Value>" +
                    "<ControlTemplate TargetType='GroupItem'><Expander IsExpanded='True' Header='{Binding Name}'><ItemsPresenter/></Expander></ControlTemplate>" +
                    "</Setter.Value></Setter></Style>")
            });
        }

        private static Binding Bind(string path)
        {
            return new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        }

        private DataGridColumn Add(DataGridColumn column)
        {
            Columns.Add(column);
            return column;
        }

        private DataGridColumn Text(string header, string path)
        {
            // Text is committed when the cell is left, so a tag is not resubscribed per keystroke.
            return Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        }

        private DataGridColumn Combo(string header, string path, Type values)
        {
            return Add(new DataGridComboBoxColumn { Header = header, ItemsSource = Enum.GetValues(values), SelectedItemBinding = Bind(path) });
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is StripPen pen)
                BrowseEvent?.Invoke(pen);
        }

        private void DgPenSetup_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.StringFormat) is string items))
                return;
            // The items land on the row under the mouse, as double-clicked ones land on the selected row.
            if (ContainerFromElement(this, (DependencyObject)e.OriginalSource) is DataGridRow row)
            {
                UnselectAllCells();
                SelectedItem = row.Item;
            }
            // The browse windows join the items' fields with commas: "MODTHR,40001,10.0.0.5,MODTHR,...".
            var f = items.Split(',');
            for (int i = 0; i + 2 < f.Length; i += 3)
                ItemDrop?.Invoke(f[i] + "," + f[i + 1] + "," + f[i + 2]);
        }

        protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            Shape();
        }

        /// <summary>
        /// Applies the filter and the grouping to the pens' view; grouping follows Group edits.
        /// </summary>
        private void Shape()
        {
            if (ItemsSource == null)
                return;
            // A view cannot be filtered during an edit.
            CommitEdit(DataGridEditingUnit.Row, true);
            string filter = Filter ?? "";
            Items.Filter = filter == "" ? (Predicate<object>)null : o => o is StripPen pen &&
                ((pen.Tag ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || (pen.Label ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            if (Items.GroupDescriptions.Count == 0)
                Items.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            Items.IsLiveGrouping = true;
            if (!Items.LiveGroupingProperties.Contains("Group"))
                Items.LiveGroupingProperties.Add("Group");
        }

        private void ExpandAll()
        {
            foreach (var expander in Find<Expander>(this))
                expander.IsExpanded = ExpAllString == "-";
        }

        private static IEnumerable<T> Find<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    yield return found;
                foreach (var inner in Find<T>(child))
                    yield return inner;
            }
        }
    }
}
