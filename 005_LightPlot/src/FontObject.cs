/*
 * Holds one immutable font choice. ToString and the string constructor are inverses, and both use
 * invariant culture so a stored value reads back alike in any locale. For example,
 * "Arial|Bold|Italic|10.5" gives size 10.5 even where the decimal mark is a comma.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>
    /// A font choice: family, weight, style and size. ToString gives "Family|Weight|Style|Size",
    /// which the string constructor reads back (for the registry).
    /// </summary>
    public class FontObject
    {
        public FontFamily FontFamily { get; }
        public FontWeight FontWeight { get; }
        public FontStyle FontStyle { get; }
        public double FontSize { get; }

        public FontObject(FontFamily family, FontWeight weight, FontStyle style, double size)
        {
            FontFamily = family;
            FontWeight = weight;
            FontStyle = style;
            FontSize = size;
        }
        public FontObject(string font)
        {
            // A string with fewer than four '|'-separated parts throws when a missing index is
            // read.
            var f = font.Split('|');
            FontFamily = new FontFamily(f[0]);
            FontWeight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(f[1]);
            FontStyle = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(f[2]);
            FontSize = double.Parse(f[3], CultureInfo.InvariantCulture);
        }
        public override string ToString()
        {
            return FontFamily.Source + "|" + FontWeight + "|" + FontStyle + "|" + FontSize.ToString(CultureInfo.InvariantCulture);
        }
    }
}
