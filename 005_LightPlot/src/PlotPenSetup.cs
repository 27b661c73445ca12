using System.ComponentModel;
using System.Linq;
using Arction.Wpf.Charting.SeriesXY;

namespace LightPlot
{
    /// <summary>
    /// One pen on one plot: the Y range and visibility the pen has on that plot, and its trace
    /// on the XY chart. A change while the plot is shown goes straight to the pen's axes.
    /// </summary>
    public class PlotPenSetup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (Plot.isShown)
                Apply();
        }

        /// <summary>True when each plot styles its pens itself rather than taking the pen's own style.</summary>
        public static bool isPenStyleIndividual { get; set; }

        public PlotPen Pen { get; }
        public IPlot Plot { get; }
        /// <summary>This pen against the first pen of the plot, on the XY chart.</summary>
        public PointLineSeries XYSeries { get; } = new PointLineSeries();

        public PlotPenSetup(PlotPen pen, IPlot plot)
        {
            Pen = pen;
            Plot = plot;
            XYSeries.AxisY = pen.AxisY;
        }

        private double _YMin;
        public double YMin
        {
            get { return _YMin; }
            set { _YMin = value; OnPropertyChanged("YMin"); }
        }
        private double _YMax = 100;
        public double YMax
        {
            get { return _YMax; }
            set { _YMax = value; OnPropertyChanged("YMax"); }
        }
        private bool _Visible = true;
        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; OnPropertyChanged("Visible"); }
        }

        /// <summary>
        /// Fits YMin and YMax to the pen's samples, on the linear chart (isZoom false) or on the
        /// pattern chart. A flat trace gets a range of 1 around its value. No samples: no change.
        /// </summary>
        public void AutoScale(bool isZoom)
        {
            var points = (isZoom ? Pen.ZoomPointLineSeries : Pen.PointLineSeries).Points;
            if (points.Length == 0)
                return;
            double min = points.Min(t => t.Y), max = points.Max(t => t.Y);
            if (max == min)
            {
                min -= 0.5;
                max += 0.5;
            }
            // YMin is set quietly so the range is applied once, with both ends.
            _YMin = min;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("YMin"));
            YMax = max;
        }
        /// <summary>Empties this setup's XY trace; the pen's own samples stay.</summary>
        public void Clear()
        {
            XYSeries.Clear();
        }
        /// <summary>Puts YMin and YMax on the pen's axes.</summary>
        internal void Apply()
        {
            Pen.AxisY.SetRange(YMin, YMax);
            Pen.ZoomAxisY.SetRange(YMin, YMax);
            Pen.PointLineSeries.Visible = Pen.ZoomPointLineSeries.Visible = XYSeries.Visible = Visible;
        }
    }
}
