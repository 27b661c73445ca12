namespace LightPlot
{
    /// <summary>
    /// A plot that holds PlotPenSetups (the program's plot tab). A setup puts a changed per-plot
    /// setting on its pen's axes at once only while its plot is the one shown.
    /// </summary>
    public interface IPlot
    {
        /// <summary>True while this plot is the one on screen.</summary>
        bool isShown { get; }
    }
}
