namespace WPFTools.Tools
{
    public static class Misc
    {
        /// <summary>
        /// Device pixels per DIP across and down (1.5 at 144 DPI). Screen positions are divided by
        /// them to place windows; 1 until the main window reads the real factors.
        /// </summary>
        public static double Wfct { get; set; } = 1.0;
        public static double Hfct { get; set; } = 1.0;
    }
}
