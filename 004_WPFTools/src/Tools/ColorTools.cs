using System.Windows.Media;

namespace WPFTools.Tools
{
    public static class ColorTools
    {
        /// <summary>
        /// Distinct pen colours that stand out on a dark plot, in pen order.
        /// </summary>
        private static readonly Color[] FavColors =
        {
            Colors.Red, Colors.Lime, Colors.DodgerBlue, Colors.Yellow, Colors.Magenta, Colors.Cyan,
            Colors.Orange, Colors.White, Colors.HotPink, Colors.Chartreuse, Colors.DeepSkyBlue, Colors.Gold,
            Colors.Violet, Colors.Turquoise, Colors.Coral, Colors.LightGray, Colors.Tomato, Colors.SpringGreen,
            Colors.RoyalBlue, Colors.Khaki, Colors.Orchid, Colors.Aquamarine, Colors.SandyBrown, Colors.LightSteelBlue
        };

        /// <summary>
        /// The favourite colour for pen number index. Indexes past the palette wrap around.
        /// </summary>
        public static Color FavColorDB(int index)
        {
            return FavColors[index % FavColors.Length];
        }
    }
}
