using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFTools.Tools;

namespace LightPlot
{
    /// <summary>
    /// A small window of colour swatches. A click paints the Background of the control given to
    /// Init, raises PropertyChanged("Background") and hides the window.
    /// </summary>
    public class ColorPicker : Window, INotifyPropertyChanged
    {
        private static readonly ColorPicker instance = new ColorPicker();
        public static ColorPicker colorPicker { get { return instance; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private Control target;

        private ColorPicker()
        {
            Title = "Color";
            Width = 230;
            Height = 140;
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            Content = Swatches(c =>
            {
                target.Background = new SolidColorBrush(c);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Background"));
                Hide();
            });
        }
        /// <summary>Sets the control whose Background the next pick paints.</summary>
        public void Init(Control target)
        {
            this.target = target;
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        /// <summary>The favourite pen colours plus black, grey and white, as buttons calling pick.</summary>
        internal static WrapPanel Swatches(Action<Color> pick)
        {
            var panel = new WrapPanel { Margin = new Thickness(2) };
            foreach (var c in Enumerable.Range(0, 24).Select(ColorTools.FavColorDB).Concat(new[] { Colors.Black, Colors.DimGray, Colors.WhiteSmoke }))
            {
                var b = new Button { Width = 22, Height = 22, Margin = new Thickness(1), Background = new SolidColorBrush(c), ToolTip = c.ToString() };
                b.Click += (s, e) => pick(c);
                panel.Children.Add(b);
            }
            return panel;
        }
    }
}
