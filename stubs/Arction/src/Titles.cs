// Stand-in for Arction LightningChart's Titles namespace: holds the title state, draws nothing.
namespace Arction.Wpf.Charting.Titles
{
    public class ChartTitle
    {
        public bool Visible { get; set; } = true;
    }
}
