using System;
using System.Collections.Generic;

namespace Charting
{
    /// <summary>
    /// How a session's range stands against the one before. A is the default and means no
    /// pattern; the others run from wholly higher down to wholly lower.
    /// </summary>
    internal enum CandlePattern
    {
        A,
        /// <summary>Wholly higher: the low is above the previous high.</summary>
        a,
        /// <summary>Overlapping higher.</summary>
        B,
        /// <summary>Unchanged: the same bounds.</summary>
        b,
        /// <summary>Inside the previous range.</summary>
        C,
        /// <summary>Outside: engulfs the previous range.</summary>
        c,
        /// <summary>Overlapping lower.</summary>
        D,
        /// <summary>Wholly lower: the high is below the previous low.</summary>
        d
    }

    /// <summary>
    /// Classifies alerts (Bars, newest first) against the next complete alert after them, the
    /// session before. Completeness is ChartRenderer.IsComplete.
    /// </summary>
    internal static class CandlePatterns
    {
        public static CandlePattern ClassifyPair(Bar current, Bar previous)
        {
            if (!ChartRenderer.IsComplete(current) || !ChartRenderer.IsComplete(previous)) return CandlePattern.A;
            long high = Math.Max(current.FirstBound, current.SecondBound);
            long low = Math.Min(current.FirstBound, current.SecondBound);
            long previousHigh = Math.Max(previous.FirstBound, previous.SecondBound);
            long previousLow = Math.Min(previous.FirstBound, previous.SecondBound);
            if (high == previousHigh && low == previousLow) return CandlePattern.b;
            if (low > previousHigh) return CandlePattern.a;
            if (high < previousLow) return CandlePattern.d;
            if (high <= previousHigh && low >= previousLow) return CandlePattern.C;
            if (high >= previousHigh && low <= previousLow) return CandlePattern.c;
            return high > previousHigh ? CandlePattern.B : CandlePattern.D;
        }

        /// <summary>
        /// Only the outside range, which engulfs the one before, counts as a reversal.
        /// </summary>
        public static bool IsReversal(CandlePattern pattern) => pattern == CandlePattern.c;

        /// <summary>
        /// Full names and one-word lower-case forms, indexed by pattern; empty for A.
        /// </summary>
        private static readonly string[] Shapes = { "", "Wholly higher", "Overlapping higher", "Unchanged", "Inside", "Outside", "Overlapping lower", "Wholly lower" };
        private static readonly string[] ShapeDetails = { "", "above", "up", "same", "inside", "outside", "down", "below" };

        public static string DescribeShape(CandlePattern pattern) => Shapes[(int)pattern];

        /// <summary>
        /// The shortest form, tried last before no caption.
        /// </summary>
        public static string DescribeShapeDetail(CandlePattern pattern) => ShapeDetails[(int)pattern];

        /// <summary>
        /// Each complete alert paired with the next complete one after it and classified; the
        /// newest max pairs, oldest first, so the last is the newest.
        /// </summary>
        public static List<(Bar, CandlePattern)> ListPatterns(Bar[] alerts, int max)
        {
            List<(Bar, CandlePattern)> pairs = new List<(Bar, CandlePattern)>();
            List<Bar> complete = TakeComplete(alerts, int.MaxValue);
            for (int i = 0; i + 1 < complete.Count && pairs.Count < max; i++)
                pairs.Add((complete[i], ClassifyPair(complete[i], complete[i + 1])));
            pairs.Reverse();
            return pairs;
        }

        /// <summary>
        /// Over the newest count complete alerts: Item1 how many were taken; over each pair of
        /// consecutive ones, newer against older, Item2 how many moved higher, Item3 how many moved
        /// lower and Item4 the rest; Item5 the mean change of PeakLevel from older to newer in raw
        /// units, over the pairs where both PeakLevel are set, 0 where none is.
        /// </summary>
        public static (int, int, int, int, double) Summarize(Bar[] alerts, int count)
        {
            List<Bar> taken = TakeComplete(alerts, count);
            int higher = 0, lower = 0, other = 0, changes = 0;
            double changeSum = 0d;
            for (int i = 0; i + 1 < taken.Count; i++)
            {
                CandlePattern pattern = ClassifyPair(taken[i], taken[i + 1]);
                if (pattern == CandlePattern.a || pattern == CandlePattern.B) higher++;
                else if (pattern == CandlePattern.D || pattern == CandlePattern.d) lower++;
                else other++;
                if (taken[i].PeakLevel != long.MinValue && taken[i + 1].PeakLevel != long.MinValue)
                {
                    changeSum += taken[i].PeakLevel - taken[i + 1].PeakLevel;
                    changes++;
                }
            }

            return (taken.Count, higher, lower, other, changes > 0 ? changeSum / changes : 0d);
        }

        private static List<Bar> TakeComplete(Bar[] alerts, int count)
        {
            List<Bar> taken = new List<Bar>();
            if (alerts == null) return taken;
            foreach (Bar alert in alerts)
            {
                if (taken.Count >= count) break;
                if (ChartRenderer.IsComplete(alert)) taken.Add(alert);
            }

            return taken;
        }
    }
}
