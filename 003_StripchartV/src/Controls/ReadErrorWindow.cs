using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using StripchartV.Data;

namespace StripchartV.Controls
{
    /// <summary>
    /// Lists read errors, newest first, with a button to stop sampling. MainWindow keeps one
    /// instance and shows it again on the next error, so closing only hides it.
    /// </summary>
    public class ReadErrorWindow : Window
    {
        /// <summary>
        /// One reported error; Label and Tag are empty when no pen is concerned.
        /// </summary>
        public class ReadFail
        {
            public DateTime Time { get; set; }
            public string Label { get; set; }
            public string Tag { get; set; }
            public string Fault { get; set; }
            public string Details { get; set; }
        }

        /// <summary>
        /// The user asks to stop sampling.
        /// </summary>
        public event EventHandler StopRequest;

        public ObservableCollection<ReadFail> ReadFails { get; } = new ObservableCollection<ReadFail>();

        public ReadErrorWindow()
        {
            Title = "Read Errors";
            Width = 700;
            Height = 300;
            ShowInTaskbar = false;
            var stop = new Button { Content = "Stop Sampling", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            stop.Click += (s, e) => StopRequest?.Invoke(this, EventArgs.Empty);
            var clear = new Button { Content = "Clear", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            clear.Click += (s, e) => ReadFails.Clear();
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Children = { stop, clear } };
            DockPanel.SetDock(bar, Dock.Top);
            var grid = new DataGrid { ItemsSource = ReadFails, IsReadOnly = true };
            Content = new DockPanel { Children = { bar, grid } };
        }

        public void AddItem(StripPen pen, string fault, string details)
        {
            ReadFails.Insert(0, new ReadFail { Time = DateTime.Now, Label = pen?.Label ?? "", Tag = pen?.Tag ?? "", Fault = fault, Details = details });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
