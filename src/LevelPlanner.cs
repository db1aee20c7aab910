/*
 * Chooses a few key price levels near a reference price and builds their display text. BuildLevels
 * reads a PlannerSettings and collects candidate prices, each with a kind and a priority, dropping
 * those too far from ReferencePrice. It merges nearby candidates into clusters anchored by the
 * best-priority one. It then picks the clusters nearest the reference in a fixed order and
 * balances the remaining picks above and below it. Each pick becomes a Trade whose texts come from
 * KindLabel, KindShortLabel and BuildLevelLabel. ComputeStepBounds and SelectExtremes are separate
 * helpers over tick counts and bar arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Charting
{
    /// <summary>
    /// Level labels and the key-level planner. Pure functions.
    /// </summary>
    static class LevelPlanner
    {
        /// <summary>
        /// Kind codes 1 to 14 stored as cluster anchors and in Trade.Kind; KindLabel,
        /// KindShortLabel and BuildLevelLabel switch on the same numbers.
        /// </summary>
        public const int KindPrevHigh = 1;
        public const int KindPrevLow = 2;
        public const int KindSessionHigh = 3;
        public const int KindSessionLow = 4;
        public const int KindOpen = 5;
        public const int KindPreHigh = 6;
        public const int KindPreLow = 7;
        public const int KindWeekHigh = 8;
        public const int KindWeekLow = 9;
        public const int KindMonthHigh = 10;
        public const int KindMonthLow = 11;
        public const int KindRangeHigh = 12;
        public const int KindRangeMid = 13;
        public const int KindRangeLow = 14;
        /// <summary>
        /// Marks an absent price in PlannerSettings; addCandidate and the range-level loop skip any
        /// price equal to it.
        /// </summary>
        public const long UnsetTicks = long.MinValue;
        /// <summary>
        /// NarrowFactor and WideFactor scale the unit in ComputeStepBounds, and SpanFactor scales
        /// the range.
        /// </summary>
        public const double NarrowFactor = 0.45;
        public const double WideFactor = 5.5;
        public const double SpanFactor = 6;

        /// <summary>
        /// nearTicks = round(0.45 × unit) and a local wideTicks = round(5.5 × unit), both rounded
        /// half away from zero and at least 1; spanTicks = round(6 × range) but never below
        /// wideTicks. Example: unit 10 and range 20 give near 5 (4.5 rounds up), wide 55 and span
        /// 120. A zero, negative, NaN or infinite unit falls back to near 3 and wide 40.
        /// </summary>
        public static void ComputeStepBounds(double unit, double range, out long spanTicks, out long nearTicks)
        {
            bool unitValid = unit > 0d && !double.IsNaN(unit) && !double.IsInfinity(unit);
            nearTicks = unitValid ? (long)Math.Max(1d, Math.Round(NarrowFactor * unit, MidpointRounding.AwayFromZero)) : 3L;
            long wideTicks = unitValid ? (long)Math.Max(1d, Math.Round(WideFactor * unit, MidpointRounding.AwayFromZero)) : 40L;
            bool rangeValid = range > 0d && !double.IsNaN(range) && !double.IsInfinity(range);
            // spanTicks uses Math.Round's default round-half-to-even rule, unlike the two values
            // above. With an invalid range the span is 2 × wideTicks, so with the fallback wide of
            // 40 it becomes 80.
            spanTicks = Math.Max(wideTicks, rangeValid ? (long)Math.Round(SpanFactor * range) : 2L * wideTicks);
        }

        /// <summary>
        /// Scans bars whose time lies in the half-open window fromTicks ≤ t &lt; toTicks and
        /// returns the highest high and the lowest low with their bar times. Comparisons are
        /// strict, so on equal values the earliest bar in array order is kept.
        /// </summary>
        public static void SelectExtremes(long[] times, long[] highs, long[] lows, long fromTicks, long toTicks,
            out long high, out long highTime, out long low, out long lowTime)
        {
            // long.MinValue left in high or low means no bar fell in the window or an array was
            // null; the matching time then stays 0.
            high = long.MinValue;
            low = long.MinValue;
            highTime = lowTime = 0L;
            if (times == null || highs == null || lows == null) return;
            // Stops at the end of the shortest of the three arrays, so extra entries in a longer
            // array are ignored.
            for (int i = 0; i < times.Length && i < highs.Length && i < lows.Length; i++)
            {
                if (times[i] < fromTicks || times[i] >= toTicks) continue;
                if (high == long.MinValue || highs[i] > high)
                {
                    high = highs[i];
                    highTime = times[i];
                }

                if (low == long.MinValue || lows[i] < low)
                {
                    low = lows[i];
                    lowTime = times[i];
                }
            }
        }

        /// <summary>
        /// A key of zero or less never matches, so callers can pass an unset or zero key without
        /// producing a match.
        /// </summary>
        public static bool IsSameKey(long value, long key)
        {
            return key > 0L && value == key;
        }

        /// <summary>
        /// LabelStyle changes only kind 5, which becomes "-AUTO" for style 1. Unknown kinds give an
        /// empty string.
        /// </summary>
        public static string KindLabel(int kind, int style)
        {
            switch (kind)
            {
                case 1:
                    return "Base";
                case 2:
                    return "Pre";
                case 3:
                    return "Pre-Prev";
                case 4:
                    return "P-OBS";
                case 5:
                    return style == 1 ? "-AUTO" : "Auto";
                case 6:
                    return "B-Fill";
                case 7:
                    return "P-Fill";
                case 8:
                    return "OPEN";
                case 9:
                    return "CLOSE";
                case 10:
                    return "AH-HI";
                case 11:
                    return "AH-LO";
                case 12:
                    return "P-HI";
                case 13:
                    return "P-LO";
                case 14:
                    return "ASIA";
                default:
                    return "";
            }
        }

        public static string KindShortLabel(int kind)
        {
            switch (kind)
            {
                case 1:
                    return "Base";
                case 2:
                    return "Pre";
                case 3:
                    return "Pre-Prev";
                case 4:
                    return "P-OBS";
                case 5:
                    return "Auto";
                case 6:
                    return "B-Fill";
                case 7:
                    return "P-Fill";
                case 8:
                    return "OPEN";
                case 9:
                    return "CLOSE";
                case 10:
                    return "AH-HI";
                case 11:
                    return "AH-LO";
                case 12:
                    return "P-HI";
                case 13:
                    return "P-LO";
                case 14:
                    return "ASIA";
                default:
                    return "";
            }
        }

        static string DescribeSource(int index, string source)
        {
            return "";
        }

        /// <summary>
        /// Returns the long description for a cluster's anchor kind. For kind 5, LabelStyle picks
        /// the text; styles 0, 2 and any unlisted value use the default wording. Kinds 8 and 9
        /// append an elapsed duration clamped to zero, so a start later than CurrentTicks shows as
        /// zero.
        /// </summary>
        public static string BuildLevelLabel(int kind, PlannerSettings settings)
        {
            switch (kind)
            {
                case 1:
                    return "Base from " + DescribeSource(settings.HighSourceIndex, settings.SourceName);
                case 2:
                    return "Pre-market " + DescribeSource(settings.LowSourceIndex, settings.SourceName);
                case 3:
                    return "Prior-prior high/low";
                case 4:
                    return "Prior session observation";
                case 5:
                    switch (settings.LabelStyle)
                    {
                        case 1:
                            return "Auto Setup (Pre→Base)";
                        case 3:
                            return "Auto Setup (Pre→Base→B-Fill)";
                        case 4:
                            return "Auto Setup (Pre→P-Fill→Base)";
                        case 5:
                            return "Auto Setup (pure P-Fill)";
                        default:
                            return "Auto Setup (Base→Pre)";
                    }
                case 6:
                case 7:
                    return "Prior-session 50% fill";
                case 8:
                    return "Today's open (09:30 ET)  +" +
                           ChartData.FormatDuration(Math.Max(0L, settings.CurrentTicks - settings.WeekStartTicks));
                case 9:
                    return "Today's close (16:00 ET)  " +
                           ChartData.FormatDuration(Math.Max(0L, settings.CurrentTicks - settings.MonthStartTicks));
                case 10:
                    return "After-hours high (16:00–22:00 ET)";
                case 11:
                    return "After-hours low (16:00–22:00 ET)";
                case 12:
                case 13:
                    return "Prior-session extreme";
                case 14:
                    return "Asia overnight (reference window)";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Picks at most MaxLevels clustered levels around ReferencePrice and numbers them from 1,
        /// highest price first. Returns an empty list when settings is null, ReferencePrice is
        /// unset or no candidate survives.
        /// </summary>
        public static List<Trade> BuildLevels(PlannerSettings settings)
        {
            PlannerSettings cfg = settings;
            List<Trade> levels = new List<Trade>();
            if (cfg == null || cfg.ReferencePrice == UnsetTicks) return levels;

            List<System.ValueTuple<long, int, int>> candidates =
                new List<System.ValueTuple<long, int, int>>();

            // Adds (price, kind, priority) tuples in call order, and that order later breaks
            // priority ties. Example: with ReferencePrice 1000 and MergeTolerance 80, 1080 is kept
            // and 1081 dropped; a tolerance of 0 or less still allows a distance of 1.
            Action<long, int, int> addCandidate = delegate(long price, int kind, int priority)
            {
                if (price == UnsetTicks) return;
                // Drops candidates farther than MergeTolerance (at least 1) from ReferencePrice.
                // Priority 0 is best and decides which candidate anchors a cluster.
                if (Math.Abs(price - cfg.ReferencePrice) > Math.Max(1L, cfg.MergeTolerance)) return;
                candidates.Add(new System.ValueTuple<long, int, int>(price, kind, priority));
            };

            addCandidate(cfg.PrevHighPrice, KindPrevHigh, 0);
            addCandidate(cfg.PrevLowPrice, KindPrevLow, 0);
            // The open level is offered unless OpenPrice equals a positive ClosePrice, because
            // IsSameKey never matches a key of zero or less.
            if (!IsSameKey(cfg.OpenPrice, cfg.ClosePrice)) addCandidate(cfg.OpenLevelPrice, KindOpen, 1);
            addCandidate(cfg.SessionHighPrice, KindSessionHigh, 1);
            addCandidate(cfg.SessionLowPrice, KindSessionLow, 1);
            if (!cfg.SkipPreMarket)
            {
                addCandidate(cfg.PreMarketHighPrice, KindPreHigh, 2);
                addCandidate(cfg.PreMarketLowPrice, KindPreLow, 2);
            }

            if (!cfg.SkipMonthLevels)
            {
                addCandidate(cfg.MonthHighPrice, KindMonthHigh, 2);
                addCandidate(cfg.MonthLowPrice, KindMonthLow, 2);
            }

            // Week levels are added only when they are set and CurrentTicks is at least 15 minutes
            // past the start ticks each one is checked against.
            long minAge = TimeSpan.TicksPerMinute * 15L;
            if (!cfg.SkipWeekLevels && cfg.WeekHighPrice != UnsetTicks && cfg.CurrentTicks - cfg.WeekStartTicks >= minAge)
                addCandidate(cfg.WeekHighPrice, KindWeekHigh, 2);
            if (!cfg.SkipWeekLevels && cfg.WeekLowPrice != UnsetTicks && cfg.CurrentTicks - cfg.MonthStartTicks >= minAge)
                addCandidate(cfg.WeekLowPrice, KindWeekLow, 2);

            // prevTop and prevBottom bound the band between the previous high and low, taken in
            // either order; they are used only to filter range levels.
            bool hasPrev = cfg.PrevHighPrice != UnsetTicks && cfg.PrevLowPrice != UnsetTicks;
            long prevTop = hasPrev ? Math.Max(cfg.PrevHighPrice, cfg.PrevLowPrice) : UnsetTicks;
            long prevBottom = hasPrev ? Math.Min(cfg.PrevHighPrice, cfg.PrevLowPrice) : UnsetTicks;

            if (!cfg.SkipRangeLevels)
            {
                foreach (System.ValueTuple<long, int> rangeLevel in new[]
                         {
                             new System.ValueTuple<long, int>(cfg.RangeHighPrice, KindRangeHigh), new System.ValueTuple<long, int>(cfg.RangeMidPrice, KindRangeMid),
                             new System.ValueTuple<long, int>(cfg.RangeLowPrice, KindRangeLow)
                         })
                {
                    long price = rangeLevel.Item1;
                    int kind = rangeLevel.Item2;
                    if (price == UnsetTicks) continue;
                    // Range levels inside that band, ends included, are skipped. If either
                    // previous price is unset, this filter does not apply.
                    if (hasPrev && price <= prevTop && price >= prevBottom) continue;
                    addCandidate(price, kind, 3);
                }
            }

            if (candidates.Count == 0) return levels;

            // Sorts candidate indices by priority and breaks ties by insertion index. List.Sort is
            // not stable, so this tie-break is what makes the order repeatable.
            List<int> order = new List<int>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++) order.Add(i);
            order.Sort(delegate(int left, int right)
            {
                if (candidates[left].Item3 != candidates[right].Item3)
                    return candidates[left].Item3.CompareTo(candidates[right].Item3);
                return left.CompareTo(right);
            });
            List<System.ValueTuple<long, int, List<int>>> clusters =
                new List<System.ValueTuple<long, int, List<int>>>();
            // Each candidate in priority order joins the first cluster whose anchor price is
            // within ClusterGap (negative gaps act as 0); otherwise it starts a new cluster and
            // becomes its anchor. Distance is always measured to the anchor, never to merged
            // members. Example with gap 3: anchor 1000, then 1002 merges; 1004 is 4 away, so it
            // starts its own cluster.
            foreach (int index in order)
            {
                int clusterIndex = -1;
                for (int c = 0; c < clusters.Count; c++)
                    if (Math.Abs(clusters[c].Item1 - candidates[index].Item1) <= Math.Max(0L, cfg.ClusterGap))
                    {
                        clusterIndex = c;
                        break;
                    }

                // The merged-kind list skips the anchor's own kind and duplicates, so each kind
                // appears at most once per cluster.
                if (clusterIndex < 0)
                    clusters.Add(new System.ValueTuple<long, int, List<int>>(candidates[index].Item1, candidates[index].Item2,
                        new List<int>()));
                else if (clusters[clusterIndex].Item2 != candidates[index].Item2 && !clusters[clusterIndex].Item3.Contains(candidates[index].Item2))
                    clusters[clusterIndex].Item3.Add(candidates[index].Item2);
            }

            List<int> selected = new List<int>();
            // At least one level is always allowed, so the first primary pick below needs no count
            // check.
            int maxLevels = Math.Max(1, cfg.MaxLevels);

            Func<int, bool> isPrimary = delegate(int i)
            {
                return clusters[i].Item2 == KindPrevHigh || clusters[i].Item2 == KindPrevLow;
            };
            Func<int, bool> isPrimaryAbove = delegate(int i) { return isPrimary(i) && clusters[i].Item1 > cfg.ReferencePrice; };
            Func<int, bool> isPrimaryBelow = delegate(int i) { return isPrimary(i) && clusters[i].Item1 <= cfg.ReferencePrice; };
            Func<int, bool> isOpen = delegate(int i) { return clusters[i].Item2 == KindOpen; };
            Func<int, bool> isSession = delegate(int i)
            {
                return clusters[i].Item2 == KindSessionHigh || clusters[i].Item2 == KindSessionLow;
            };
            Func<int, bool> isAbove = delegate(int i) { return clusters[i].Item1 > cfg.ReferencePrice; };
            Func<int, bool> isAtOrBelow = delegate(int i) { return clusters[i].Item1 <= cfg.ReferencePrice; };
            Comparison<int> byPriceDescending = delegate(int left, int right)
            {
                return clusters[right].Item1.CompareTo(clusters[left].Item1);
            };

            // Returns the unselected cluster that passes the filter and is nearest ReferencePrice,
            // or -1 if none does. With strict comparison, equal distances keep the lower cluster
            // index, which is the cluster whose anchor came earlier in priority order.
            Func<Func<int, bool>, int> pickBest = delegate(Func<int, bool> filter)
            {
                int best = -1;
                long bestDistance = long.MaxValue;
                for (int i = 0; i < clusters.Count; i++)
                {
                    if (selected.Contains(i) || !filter(i)) continue;
                    long distance = Math.Abs(clusters[i].Item1 - cfg.ReferencePrice);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = i;
                    }
                }

                return best;
            };

            // Fixed pick order: nearest previous high/low above, nearest at or below, then nearest
            // open cluster, then nearest session high/low cluster. Each pick after the first stops
            // once maxLevels is reached.
            int primaryAbove = pickBest(isPrimaryAbove);
            if (primaryAbove >= 0) selected.Add(primaryAbove);
            int primaryBelow = pickBest(isPrimaryBelow);
            if (primaryBelow >= 0 && selected.Count < maxLevels) selected.Add(primaryBelow);
            int open = pickBest(isOpen);
            if (open >= 0 && selected.Count < maxLevels) selected.Add(open);
            int session = pickBest(isSession);
            if (session >= 0 && selected.Count < maxLevels) selected.Add(session);

            // Fills the rest from whichever side of ReferencePrice has fewer picks. On a tie the
            // nearer cluster wins, and equal distances favour above. Clusters at ReferencePrice
            // count as below.
            while (selected.Count < maxLevels)
            {
                int aboveCount = 0;
                int belowCount = 0;
                foreach (int index in selected)
                {
                    if (clusters[index].Item1 > cfg.ReferencePrice) aboveCount++;
                    else belowCount++;
                }

                // Example: with two picks above and one below, the nearest below is taken next
                // even if an above cluster is closer.
                int above = pickBest(isAbove);
                int below = pickBest(isAtOrBelow);
                int next;
                if (above < 0)
                    next = below;
                else if (below < 0)
                    next = above;
                else if (aboveCount < belowCount)
                    next = above;
                else if (belowCount < aboveCount)
                    next = below;
                else
                    next = Math.Abs(clusters[above].Item1 - cfg.ReferencePrice) <= Math.Abs(clusters[below].Item1 - cfg.ReferencePrice)
                        ? above
                        : below;
                // Both sides are exhausted only when both pickBest calls return -1. This exit
                // keeps the loop from running forever when there are fewer clusters than
                // maxLevels.
                if (next < 0) break;
                selected.Add(next);
            }

            // Sorting by price descending before numbering makes rank 1 the highest selected
            // price.
            selected.Sort(byPriceDescending);

            CultureInfo culture = CultureInfo.InvariantCulture;
            for (int rank = 0; rank < selected.Count; rank++)
            {
                System.ValueTuple<long, int, List<int>> cluster = clusters[selected[rank]];
                string merged = "";
                // Merged kinds are joined with " · ", and the description then gains a suffix such
                // as " (+Pre · P-OBS ≤3t)", where 3 is the clamped ClusterGap.
                foreach (int kind in cluster.Item3) merged += (merged.Length > 0 ? " · " : "") + KindLabel(kind, cfg.LabelStyle);
                string description = BuildLevelLabel(cluster.Item2, cfg);
                if (merged.Length > 0)
                    description += " (+" + merged + " ≤" + Math.Max(0L, cfg.ClusterGap).ToString(culture) + "t)";
                levels.Add(new Trade
                {
                    Price = cluster.Item1,
                    Kind = cluster.Item2,
                    Rank = rank + 1,
                    Label = KindLabel(cluster.Item2, cfg.LabelStyle),
                    ShortLabel = KindShortLabel(cluster.Item2),
                    Description = description,
                    MergedLabels = merged
                });
            }

            return levels;
        }

        /// <summary>
        /// Input to BuildLevels: prices in raw units, with UnsetTicks meaning absent. By default
        /// the tolerance is 80, the cluster gap is 3 and up to 4 levels are chosen.
        /// </summary>
        public sealed class PlannerSettings
        {
            public long ReferencePrice = UnsetTicks;
            public long PrevHighPrice = UnsetTicks;
            public long PrevLowPrice = UnsetTicks;
            public long SessionHighPrice = UnsetTicks;
            public long RangeHighPrice = UnsetTicks;
            public long RangeMidPrice = UnsetTicks;
            public long RangeLowPrice = UnsetTicks;
            public long MonthHighPrice = UnsetTicks;
            public long MonthLowPrice = UnsetTicks;
            public long SessionLowPrice = UnsetTicks;
            public long OpenLevelPrice = UnsetTicks;
            public long PreMarketHighPrice = UnsetTicks;
            public long PreMarketLowPrice = UnsetTicks;
            public long WeekHighPrice = UnsetTicks;
            public long WeekLowPrice = UnsetTicks;
            /// <summary>
            /// CurrentTicks, WeekStartTicks and MonthStartTicks feed the 15-minute age checks for
            /// week levels and the durations shown for kinds 8 and 9.
            /// </summary>
            public long CurrentTicks;
            public int LabelStyle;
            /// <summary>
            /// Read only through IsSameKey to decide whether the open candidate is offered.
            /// </summary>
            public long OpenPrice;
            public long ClosePrice;
            public long WeekStartTicks;
            public long MonthStartTicks;
            /// <summary>
            /// Passed with SourceName to DescribeSource in the descriptions for kinds 1 and 2.
            /// </summary>
            public int HighSourceIndex = -1;
            public int LowSourceIndex = -1;
            public string SourceName = "";
            public bool SkipPreMarket;
            public bool SkipMonthLevels;
            public bool SkipWeekLevels;
            public bool SkipRangeLevels;
            public long MergeTolerance = 80L;
            public long ClusterGap = 3L;
            public int MaxLevels = 4;
        }
    }
}
