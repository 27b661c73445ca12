/*
 * Builds a single chart-colours window whose swatch rows write the picked colour straight into
 * ColorSet's back, plot and fore colours, and whose font fields report a new FontObject through
 * FontChanged. Callers fill the font fields with Init, which raises nothing, and each later edit
 * goes through Font_Changed. Closing only hides the window, so the one instance and its fields are
 * reused every time it is shown.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFTools.Tools;

namespace LightPlot
{
    /// <summary>
    /// The chart colours window: swatches for ColorSet's back, plot and fore colours, and the
    /// font (family, size, bold, italic). A font change raises FontChanged with the new font.
    /// </summary>
    public class ChartColorPicker : Window
    {
        /// <summary>
        /// Built once with the class; since closing only hides it, every later show reuses this
        /// window and its fields.
        /// </summary>
        private static readonly ChartColorPicker instance = new ChartColorPicker();
        public static ChartColorPicker chartColorPicker { get { return instance; } }

        public delegate void FontChangedHandler(FontObject Font);
        public event FontChangedHandler FontChanged;

        /// <summary>
        /// Init matches a family by Source, so a font missing from the system list leaves no
        /// selection, and Font_Changed then raises nothing.
        /// </summary>
        private readonly ComboBox cbFamily = new ComboBox { Width = 180, ItemsSource = Fonts.SystemFontFamilies.OrderBy(t => t.Source) };
        /// <summary>
        /// Init selects by value, so only these ten sizes can be shown; the cast in Font_Changed
        /// relies on every item being a double.
        /// </summary>
        private readonly ComboBox cbSize = new ComboBox { Width = 60, ItemsSource = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24 } };
        private readonly CheckBox cbBold = new CheckBox { Content = "Bold" };
        private readonly CheckBox cbItalic = new CheckBox { Content = "Italic" };
        // True while Init fills the font fields, so that is not taken as a user change.
        private bool isInit;

        private ChartColorPicker()
        {
            Title = "Chart Colors";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(4), MaxWidth = 260 };
            panel.Children.Add(new TextBlock { Text = "Background" });
            panel.Children.Add(ColorPicker.Swatches(c => ColorSet.colorSet.BackColor = c));
            panel.Children.Add(new TextBlock { Text = "Plot area" });
            panel.Children.Add(ColorPicker.Swatches(c => ColorSet.colorSet.PlotColor = c));
            panel.Children.Add(new TextBlock { Text = "Text and axes" });
            panel.Children.Add(ColorPicker.Swatches(c => ColorSet.colorSet.ForeColor = c));
            panel.Children.Add(new TextBlock { Text = "Font" });
            var font = new WrapPanel();
            foreach (var c in new Control[] { cbFamily, cbSize, cbBold, cbItalic })
            {
                c.Margin = new Thickness(2);
                font.Children.Add(c);
            }
            panel.Children.Add(font);
            Content = panel;
            cbFamily.SelectionChanged += (s, e) => Font_Changed();
            cbSize.SelectionChanged += (s, e) => Font_Changed();
            cbBold.Click += (s, e) => Font_Changed();
            cbItalic.Click += (s, e) => Font_Changed();
        }
        /// <summary>Shows font in the font fields.</summary>
        public void Init(FontObject font)
        {
            isInit = true;
            cbFamily.SelectedItem = cbFamily.Items.Cast<FontFamily>().FirstOrDefault(t => t.Source == font.FontFamily.Source);
            cbSize.SelectedItem = font.FontSize;
            cbBold.IsChecked = font.FontWeight == FontWeights.Bold;
            cbItalic.IsChecked = font.FontStyle == FontStyles.Italic;
            isInit = false;
        }
        private void Font_Changed()
        {
            // Init's SelectedItem assignments raise SelectionChanged at once, so without isInit
            // each would report a half-filled font. Setting IsChecked in code raises no Click, so
            // the check boxes need no guard.
            if (isInit || cbFamily.SelectedItem == null || cbSize.SelectedItem == null)
                return;
            // IsChecked is a nullable bool, so an unset box counts as Normal.
            FontChanged?.Invoke(new FontObject((FontFamily)cbFamily.SelectedItem,
                cbBold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal,
                cbItalic.IsChecked == true ? FontStyles.Italic : FontStyles.Normal,
                (double)cbSize.SelectedItem));
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // A closed Window cannot be shown again, so the close is cancelled and the window
            // hidden instead.
            e.Cancel = true;
            Hide();
        }
    }
}
