// Stand-in for Arction LightningChart's Axes namespace: axes hold their range, draw nothing and
// have nothing to free.
using System;

namespace Arction.Wpf.Charting.Axes
{
    /// <summary>Common part of the X and Y axes: the shown value range.</summary>
    public abstract class AxisBase : IDisposable
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;
        public string Title { get; set; } = "";

        public void SetRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
        /// <summary>Nothing to free: the stand-in axis holds no renderer resources.</summary>
        public void Dispose()
        {
        }
    }
    public class AxisX : AxisBase { }
    public class AxisY : AxisBase { }
}
