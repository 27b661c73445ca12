using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace LightPlot
{
    /// <summary>
    /// The x range (seconds from StartTime) a chart shows: Min to Max, Span wide while live.
    /// The chart follows its "Min" and "Max" notifications. isOrdinal and isSingleTime are the
    /// export options the program's check boxes bind to.
    /// </summary>
    public class XSpan : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Time of x = 0, set when sampling starts.</summary>
        public static DateTime StartTime { get; set; } = DateTime.Now;

        /// <summary>The pen setups whose data AutoScale fits; the chart sets it with its Pens.</summary>
        public IEnumerable<PlotPenSetup> Pens { get; set; }

        private double _Min = -60;
        public double Min
        {
            get { return _Min; }
            set { _Min = value; OnPropertyChanged("Min"); }
        }
        private double _Max;
        public double Max
        {
            get { return _Max; }
            set { _Max = value; OnPropertyChanged("Max"); }
        }
        private double _Span = 60;
        /// <summary>Width of the live window in seconds. A new span keeps Max and moves Min.</summary>
        public double Span
        {
            get { return _Span; }
            set
            {
                _Span = value;
                Min = Max - value;
                OnPropertyChanged("Span");
            }
        }
        private bool _isSingleTime;
        /// <summary>Export writes one time column for all pens.</summary>
        public bool isSingleTime
        {
            get { return _isSingleTime; }
            set { _isSingleTime = value; OnPropertyChanged("isSingleTime"); }
        }
        private bool _isOrdinal;
        /// <summary>Export writes times as seconds from StartTime instead of dates.</summary>
        public bool isOrdinal
        {
            get { return _isOrdinal; }
            set { _isOrdinal = value; OnPropertyChanged("isOrdinal"); }
        }

        /// <summary>
        /// Fits the range to the data of pens, or of the pens shown. With every sample at one time
        /// it is the Span ending there, and with no data the Span ending at PlotPen.XMax.
        /// </summary>
        public void AutoScale(IEnumerable<PlotPen> pens = null)
        {
            var points = (pens ?? (Pens ?? Enumerable.Empty<PlotPenSetup>()).Select(t => t.Pen)).SelectMany(t => t.PointLineSeries.Points).ToList();
            if (points.Count > 0)
            {
                Min = points.Min(t => t.X);
                Max = points.Max(t => t.X);
            }
            else
                Max = PlotPen.XMax;
            if (points.Count == 0 || Min == Max)
                Min = Max - Span;
        }
        /// <summary>
        /// Scrolls the live window so it ends at xMax once the data passes the right edge; until
        /// then the window stays put.
        /// </summary>
        public void LiveUpdate(double xMax)
        {
            if (xMax <= Max)
                return;
            Max = xMax;
            Min = xMax - Span;
        }
    }
}
