using System.Windows.Controls;

namespace WPFTools.Controls
{
    /// <summary>
    /// The tool library's progress bar.
    /// </summary>
    public class VProgressBar : ProgressBar
    {
    }
}
