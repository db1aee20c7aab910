using System;
using System.Collections.Generic;
using System.Globalization;

namespace Charting
{
    /// <summary>
    /// Range, grouping, resampling and axis-label layout for ChartRenderer. Values in raw units are
    /// the long prices that ScaleFactor turns into prices.
    /// </summary>
    internal static class ChartData
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Hours and minutes: 65 minutes give "1h 05m", 45 minutes give "45m".
        /// </summary>
        public static string FormatDuration(long ticks)
        {
            long minutes = ticks / TimeSpan.TicksPerMinute;
            return minutes >= 60L
                ? (minutes / 60L).ToString(Invariant) + "h " + (minutes % 60L).ToString("00", Invariant) + "m"
                : minutes.ToString(Invariant) + "m";
        }

        /// <summary>
        /// The lowest Low and highest High of the markers that the session columns read, those at
        /// or after FindStart. False when there are none.
        /// </summary>
        public static bool TryGetRange(Marker[] markers, long sessionStart, out long low, out long high, int barMinutes, long[] sampleTicks)
        {
            low = long.MaxValue;
            high = long.MinValue;
            if (markers == null) return false;
            long start = FindStart(markers, sessionStart, sampleTicks, barMinutes);
            foreach (Marker marker in markers)
            {
                if (marker.Ticks < start) continue;
                low = Math.Min(low, marker.Low);
                high = Math.Max(high, marker.High);
            }

            return high >= low;
        }

        /// <summary>
        /// The lowest and highest value, each widened by 5% of their difference and by at least 1.
        /// False for a null or empty list.
        /// </summary>
        public static bool TryGetPaddedRange(List<long> values, out long min, out long max)
        {
            min = max = 0L;
            if (values == null || values.Count == 0) return false;
            long low = long.MaxValue;
            long high = long.MinValue;
            foreach (long value in values)
            {
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }

            long pad = Math.Max(1L, (long)Math.Round((high - low) * 0.05));
            min = low - pad;
            max = high + pad;
            return true;
        }

        /// <summary>
        /// The smallest 1, 2 or 5 times a power of ten that is not below value: 50 gives 50, 51.5
        /// gives 100 and 3.02 gives 5.
        /// </summary>
        public static double NiceStep(double value)
        {
            if (!(value > 0d)) return 1d;
            double power = Math.Pow(10d, Math.Floor(Math.Log10(value)));
            foreach (double multiple in new[] { 1d, 2d, 5d })
                if (multiple * power >= value * (1d - 1e-9)) return multiple * power;
            return 10d * power;
        }

        /// <summary>
        /// Where the session columns start reading: the fifth-latest of the ascending session
        /// starts before sessionStart (of all starts when sessionStart is 0 or less), or
        /// long.MinValue when there are fewer than five.
        /// </summary>
        public static long FindStart(Marker[] markers, long sessionStart, long[] sampleTicks, int barMinutes)
        {
            if (sampleTicks == null) return long.MinValue;
            int before = 0;
            while (before < sampleTicks.Length && (sessionStart <= 0L || sampleTicks[before] < sessionStart)) before++;
            return before >= 5 ? sampleTicks[before - 5] : long.MinValue;
        }

        /// <summary>
        /// Cuts the bars, in time order, into half-open index ranges (first, end), one per session:
        /// a range begins at the first bar at or after each boundary. No range is empty.
        /// </summary>
        public static List<(int, int)> GroupByBoundaries(List<Marker> bars, long[] boundaries, int barMinutes)
        {
            List<(int, int)> ranges = new List<(int, int)>();
            if (bars == null || bars.Count == 0) return ranges;
            int passed = 0;
            int first = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                int reached = passed;
                while (boundaries != null && reached < boundaries.Length && boundaries[reached] <= bars[i].Ticks) reached++;
                if (i > 0 && reached > passed)
                {
                    ranges.Add((first, i));
                    first = i;
                }

                passed = reached;
            }

            ranges.Add((first, bars.Count));
            return ranges;
        }

        /// <summary>
        /// Element i is the running average of the typical price (High + Low + Close) / 3 from
        /// bars[first] to bars[first + i]. Markers carry no volume, so every bar weighs the same.
        /// </summary>
        public static double[] ComputeVwap(List<Marker> bars, int first, int end)
        {
            double[] averages = new double[Math.Max(0, end - first)];
            double sum = 0d;
            for (int i = 0; i < averages.Length; i++)
            {
                Marker bar = bars[first + i];
                sum += (bar.High + bar.Low + bar.Close) / 3d;
                averages[i] = sum / (i + 1);
            }

            return averages;
        }

        /// <summary>
        /// The first step for which spanMinutes / step buckets each get at least minPixels of
        /// width, or the last step when none does.
        /// </summary>
        public static int PickStep(double spanMinutes, float width, float minPixels, int[] steps)
        {
            foreach (int step in steps)
                if ((double)width * step >= (double)minPixels * spanMinutes) return step;
            return steps[steps.Length - 1];
        }

        /// <summary>
        /// Merges bars[first..end) into buckets of bucketTicks counted from tick 0, floored as
        /// RateAnalyzer.FloorToBucket floors: Ticks the bucket's start, the first open, the highest
        /// high, the lowest low and the last close. Empty buckets are left out.
        /// </summary>
        public static List<Marker> Resample(List<Marker> bars, int first, int end, long bucketTicks)
        {
            List<Marker> buckets = new List<Marker>();
            long size = Math.Max(1L, bucketTicks);
            Marker current = null;
            for (int i = first; i < end; i++)
            {
                Marker bar = bars[i];
                long start = bar.Ticks - (bar.Ticks % size + size) % size;
                if (current == null || current.Ticks != start)
                {
                    current = new Marker { Ticks = start, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close };
                    buckets.Add(current);
                    continue;
                }

                current.High = Math.Max(current.High, bar.High);
                current.Low = Math.Min(current.Low, bar.Low);
                current.Close = bar.Close;
            }

            return buckets;
        }

        /// <summary>
        /// Where the timeline's data ends: lastTicks, or nowTicks when that is later but no more
        /// than windowTicks past lastTicks (never when windowTicks is 0 or less); never earlier than
        /// sessionStart plus one minute.
        /// </summary>
        public static long PickAnchor(long nowTicks, long lastTicks, long sessionStart, long windowTicks)
        {
            long anchor = windowTicks > 0L && nowTicks > lastTicks && nowTicks - lastTicks <= windowTicks ? nowTicks : lastTicks;
            return Math.Max(anchor, sessionStart + TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// Picks the price labels the axis shows. Only labels with minValue &lt;= Price &lt;=
        /// maxValue take part, and Pinned ones are always kept. Of the others, at most above with
        /// Price above the anchor and at most below at or under it, and no more than capacity in
        /// all, by lowest Priority first, then nearest to the anchor. An anchor of long.MinValue or
        /// outside the range counts as the range's middle. The result runs from the highest Price
        /// down.
        /// </summary>
        public static List<Annotation> PartitionMarkersCore(List<Annotation> labels, long minValue, long maxValue, long anchorValue, int capacity, int above, int below,
            out int hiddenAbove, out int hiddenBelow, out string hiddenAboveText, out string hiddenBelowText)
        {
            hiddenAbove = hiddenBelow = 0;
            long anchor = anchorValue == long.MinValue || anchorValue < minValue || anchorValue > maxValue
                ? minValue + (maxValue - minValue) / 2L
                : anchorValue;
            List<Annotation> kept = new List<Annotation>();
            List<Annotation> others = new List<Annotation>();
            if (labels != null)
                foreach (Annotation label in labels)
                {
                    if (label.Price < minValue || label.Price > maxValue) continue;
                    if (label.Pinned) kept.Add(label);
                    else others.Add(label);
                }

            // Sorted by priority, then distance, then list order, so the pick is deterministic.
            List<int> order = new List<int>(others.Count);
            for (int i = 0; i < others.Count; i++) order.Add(i);
            order.Sort(delegate(int left, int right)
            {
                int byPriority = others[left].Priority.CompareTo(others[right].Priority);
                if (byPriority != 0) return byPriority;
                int byDistance = Math.Abs(others[left].Price - anchor).CompareTo(Math.Abs(others[right].Price - anchor));
                return byDistance != 0 ? byDistance : left.CompareTo(right);
            });
            int takenAbove = 0;
            int takenBelow = 0;
            foreach (int index in order)
            {
                Annotation label = others[index];
                bool isAbove = label.Price > anchor;
                if (kept.Count < capacity && (isAbove ? takenAbove < above : takenBelow < below))
                {
                    kept.Add(label);
                    if (isAbove) takenAbove++;
                    else takenBelow++;
                }
                else if (isAbove) hiddenAbove++;
                else hiddenBelow++;
            }

            kept.Sort((left, right) => right.Price.CompareTo(left.Price));
            hiddenAboveText = hiddenAbove > 0 ? "+" + hiddenAbove.ToString(Invariant) + " above" : "";
            hiddenBelowText = hiddenBelow > 0 ? "+" + hiddenBelow.ToString(Invariant) + " below" : "";
            return kept;
        }

        /// <summary>
        /// The top y of each label's box, for anchors given from the top down. Each box is centred
        /// on its anchor where it can be. The box at anchorIndex (none when -1) keeps its place,
        /// clamped into [top, bottom - rowHeight]; the others move away from it just enough to
        /// keep rowHeight + 1 between box tops, and all stay inside and in order, pushing their
        /// neighbours back at an edge. Without an anchor the boxes are laid from the top down.
        /// </summary>
        public static float[] LayoutAround(List<float> anchors, int anchorIndex, float rowHeight, float top, float bottom)
        {
            int count = anchors != null ? anchors.Count : 0;
            float[] positions = new float[count];
            if (count == 0) return positions;
            float gap = rowHeight + 1f;
            float lowest = Math.Max(top, bottom - rowHeight);
            int fixedIndex = anchorIndex >= 0 && anchorIndex < count ? anchorIndex : 0;
            positions[fixedIndex] = Math.Max(top, Math.Min(lowest, anchors[fixedIndex] - rowHeight / 2f));
            for (int i = fixedIndex - 1; i >= 0; i--) positions[i] = Math.Min(anchors[i] - rowHeight / 2f, positions[i + 1] - gap);
            for (int i = fixedIndex + 1; i < count; i++) positions[i] = Math.Max(anchors[i] - rowHeight / 2f, positions[i - 1] + gap);
            // Boxes pushed past the top push the rest down, then boxes past the bottom push back up.
            if (positions[0] < top) positions[0] = top;
            for (int i = 1; i < count; i++) positions[i] = Math.Max(positions[i], positions[i - 1] + gap);
            if (positions[count - 1] > lowest) positions[count - 1] = lowest;
            for (int i = count - 2; i >= 0; i--) positions[i] = Math.Min(positions[i], positions[i + 1] - gap);
            // When they cannot all fit, the clamp keeps them inside at the cost of overlap.
            for (int i = 0; i < count; i++) positions[i] = Math.Max(top, Math.Min(lowest, positions[i]));
            return positions;
        }
    }
}
