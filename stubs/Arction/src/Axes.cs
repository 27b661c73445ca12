// Stand-in for Arction LightningChart's Axes namespace: axes hold their range, draw nothing.
using System;

namespace Arction.Wpf.Charting.Axes
{
    /// <summary>Common part of the X and Y axes: the shown value range.</summary>
    public abstract class AxisBase : IDisposable
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;
        public string Title { get; set; } = "";
        public bool IsDisposed { get; private set; }

        public void SetRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
        public void Dispose()
        {
            IsDisposed = true;
        }
    }
    public class AxisX : AxisBase { }
    public class AxisY : AxisBase { }
}
