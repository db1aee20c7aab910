using System;

namespace Charting
{
    internal static class PriceDigits
    {
        /// <summary>
        /// The number of decimals that shows every multiple of scale exactly: 0.25 gives 2, 0.5
        /// gives 1, 1 gives 0 and 0.03125 gives 5. Binary fractions such as 0.01 are accepted within
        /// a small tolerance; at most 8 decimals. A scale that is not a positive number gives 0.
        /// </summary>
        internal static int ForScale(double scale)
        {
            if (!(scale > 0d) || double.IsInfinity(scale)) return 0;
            const int maxDigits = 8;
            double scaled = scale;
            for (int digits = 0; digits < maxDigits; digits++)
            {
                if (Math.Abs(scaled - Math.Round(scaled)) <= 1e-9 * Math.Max(1d, scaled)) return digits;
                scaled *= 10d;
            }

            return maxDigits;
        }
    }
}
