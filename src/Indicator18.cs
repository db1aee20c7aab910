using System;
using System.Drawing;
using System.Globalization;

namespace Indicator18
{
    /// <summary>
    /// The indicator's own members that the charting core reads: the colours of the dark overlay,
    /// the contrast ratio and the text of a rate figure.
    /// </summary>
    internal static class Indicator18
    {
        public static readonly Color OvSurfaceBot = Color.FromArgb(17, 21, 28);
        public static readonly Color OvSurfaceTop = Color.FromArgb(27, 32, 42);
        public static readonly Color OvBorder = Color.FromArgb(70, 80, 98);
        public static readonly Color OvBorderDim = Color.FromArgb(48, 56, 70);
        public static readonly Color OvTextPri = Color.FromArgb(232, 236, 242);
        public static readonly Color OvTextSec = Color.FromArgb(168, 178, 194);
        public static readonly Color OvTextMuted = Color.FromArgb(118, 128, 146);
        public static readonly Color OvAccent = Color.FromArgb(86, 164, 255);
        public static readonly Color OvWarn = Color.FromArgb(255, 179, 64);
        public static readonly Color OvHot = Color.FromArgb(255, 94, 98);

        /// <summary>
        /// WCAG contrast ratio of two opaque colours: (lighter + 0.05) / (darker + 0.05) over the
        /// sRGB relative luminance, from 1 to 21. Alpha is ignored.
        /// </summary>
        public static double OvContrast(Color a, Color b)
        {
            double first = Luminance(a);
            double second = Luminance(b);
            return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        }

        static double Luminance(Color color)
        {
            return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        }

        static double Linear(byte channel)
        {
            double value = channel / 255d;
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// A rate figure for the side panel and the summary line: two decimals below 10, one below
        /// 100, none above, and a dash for NaN.
        /// </summary>
        public static string FormatRate(double value)
        {
            if (double.IsNaN(value)) return "-";
            double magnitude = Math.Abs(value);
            string format = magnitude < 10d ? "0.00" : magnitude < 100d ? "0.0" : "0";
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
