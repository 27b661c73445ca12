using System.ComponentModel;
using System.Windows.Media;

namespace WPFTools.Tools
{
    /// <summary>
    /// The program's chart colours, shared by every window. Each set raises PropertyChanged with
    /// the property's name, so the owner can store the new colour.
    /// </summary>
    public class ColorSet : INotifyPropertyChanged
    {
        private static readonly ColorSet instance = new ColorSet();
        public static ColorSet colorSet { get { return instance; } }

        public event PropertyChangedEventHandler PropertyChanged;

        private ColorSet() { }

        private Color _BackColor = Colors.Black;
        public Color BackColor { get { return _BackColor; } set { _BackColor = value; OnPropertyChanged("BackColor"); } }

        private Color _PlotColor = Colors.Black;
        public Color PlotColor { get { return _PlotColor; } set { _PlotColor = value; OnPropertyChanged("PlotColor"); } }

        private Color _ForeColor = Colors.WhiteSmoke;
        public Color ForeColor { get { return _ForeColor; } set { _ForeColor = value; OnPropertyChanged("ForeColor"); } }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
