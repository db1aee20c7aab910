/*
 * Tests for ChartData's numeric helpers and for CandlePatterns. The first class checks how price
 * ranges are read from recent sessions and padded, how axis steps and durations are chosen and
 * formatted, how bars are grouped, averaged and resampled, where the timeline anchor falls, and
 * how axis labels are filtered and spaced. The second class checks how range pairs are classified,
 * listed and summarized. Prices are raw whole numbers, and times are minutes turned into ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Charting.Tests
{
    public class ChartDataTests
    {
        static readonly long Minute = TimeSpan.TicksPerMinute;

        /// <summary>
        /// Takes minutes and converts them to ticks; prices stay raw whole numbers.
        /// </summary>
        static Marker At(long minutes, long open, long high, long low, long close) => new Marker { Ticks = minutes * Minute, Open = open, High = high, Low = low, Close = close };

        [Fact]
        public void RangesReadFromTheFifthLatestSessionAndArePadded()
        {
            long[] starts = { 0, 10, 20, 30, 40, 50, 60 };
            // The marker s minutes in has high 200 + s and low 100 - s, so later markers widen the
            // range.
            Marker[] markers = starts.Select(s => At(s, 100, 200 + s, 100 - s, 150)).ToArray();
            // Before 60, the fifth-latest start is 10, so the marker at 0 is left out.
            Assert.Equal(10 * Minute, ChartData.FindStart(markers, 60 * Minute, starts.Select(s => s * Minute).ToArray(), 1));
            // Markers from 10 to 50 give a raw range of 50 to 250, which widens by 10 each way to
            // 40 and 260, just as 100 to 300 widens to 90 and 310 below.
            Assert.True(ChartData.TryGetRange(markers, 60 * Minute, out long low, out long high, 1, starts.Select(s => s * Minute).ToArray()));
            Assert.Equal((40L, 260L), (low, high));
            // Only four starts precede 40, fewer than five, so no start is found and long.MinValue
            // comes back.
            Assert.Equal(long.MinValue, ChartData.FindStart(markers, 40 * Minute, starts.Select(s => s * Minute).ToArray(), 1));
            Assert.False(ChartData.TryGetRange(null, 0, out low, out high, 1, null));

            Assert.True(ChartData.TryGetPaddedRange(new List<long> { 300, 100 }, out long min, out long max));
            Assert.Equal((90L, 310L), (min, max));
            Assert.True(ChartData.TryGetPaddedRange(new List<long> { 5 }, out min, out max));
            // A single value has no span and still widens by one each way.
            Assert.Equal((4L, 6L), (min, max));
            Assert.False(ChartData.TryGetPaddedRange(new List<long>(), out min, out max));
        }

        [Fact]
        public void StepsAreNiceAndPickedByWidth()
        {
            // Each input is raised to the asserted step and never lowered: 51.5 becomes 100, 3.02
            // becomes 5 and 0.3 becomes 0.5, while 50 and 1000 stay.
            Assert.Equal(new[] { 50d, 100d, 5d, 0.5d, 1000d }, new[] { 50d, 51.5d, 3.02d, 0.3d, 1000d }.Select(ChartData.NiceStep));
            int[] steps = { 1, 2, 4 };
            // The narrower the width, the coarser the step chosen from the list; at 10 none of the
            // smaller steps fits, so the last, 4, is taken.
            Assert.Equal(1, ChartData.PickStep(100d, 500f, 5f, steps));
            Assert.Equal(2, ChartData.PickStep(100d, 400f, 5f, steps));
            Assert.Equal(4, ChartData.PickStep(100d, 10f, 5f, steps));
            // Minutes are padded to two digits once hours are shown.
            Assert.Equal("1h 05m", ChartData.FormatDuration(65 * Minute));
            Assert.Equal("45m", ChartData.FormatDuration(45 * Minute));
        }

        [Fact]
        public void BarsAreGroupedAveragedAndResampled()
        {
            List<Marker> bars = new List<Marker> { At(3, 10, 14, 9, 12), At(4, 12, 16, 11, 13), At(5, 13, 13, 7, 8), At(7, 8, 9, 5, 6), At(12, 6, 30, 6, 20) };
            // Boundaries form half-open ranges, and each group is a start and end index: bars at 3
            // and 4 fall before 5, those at 5 and 7 before 10, nothing lies between 10 and 11 so
            // that group is dropped, and 12 falls before 99.
            Assert.Equal(new[] { (0, 2), (2, 4), (4, 5) }, ChartData.GroupByBoundaries(bars, new[] { -10 * Minute, 5 * Minute, 10 * Minute, 11 * Minute, 99 * Minute }, 1));
            // Without boundaries all bars form one group; with no bars there are no groups.
            Assert.Equal(new[] { (0, 5) }, ChartData.GroupByBoundaries(bars, null, 1));
            Assert.Empty(ChartData.GroupByBoundaries(new List<Marker>(), new[] { 0L }, 1));

            // The first bar's (high + low + close) / 3 is 35/3 and the second's is 40/3; the
            // second value is their mean, 37.5/3, so both markers weigh the same.
            Assert.Equal(new[] { 35d / 3d, 37.5d / 3d }, ChartData.ComputeVwap(bars, 0, 2));

            // Five-minute buckets start at multiples of five minutes: bars 3 and 4 merge with open
            // 10, high 16, low 9 and close 13, bars 5 and 7 give 13, 13, 5 and 6, and bar 12
            // stands alone.
            List<Marker> buckets = ChartData.Resample(bars, 0, bars.Count, 5 * Minute);
            Assert.Equal(new[] { (0L, 10L, 16L, 9L, 13L), (5 * Minute, 13L, 13L, 5L, 6L), (10 * Minute, 6L, 30L, 6L, 20L) },
                buckets.Select(b => (b.Ticks, b.Open, b.High, b.Low, b.Close)));
        }

        [Fact]
        public void TimelineAnchorFollowsTheClockOnlyWithinTheWindow()
        {
            long last = 100 * Minute;
            // A clock 3 minutes past the last bar is inside the 5-minute window and is used; at 6
            // minutes, or with a zero window, the last bar is used instead.
            Assert.Equal(103 * Minute, ChartData.PickAnchor(103 * Minute, last, 0, 5 * Minute));
            Assert.Equal(last, ChartData.PickAnchor(106 * Minute, last, 0, 5 * Minute));
            Assert.Equal(last, ChartData.PickAnchor(103 * Minute, last, 0, 0));
            // A nonzero third argument of 120 minutes moves the result to 121 minutes.
            Assert.Equal(121 * Minute, ChartData.PickAnchor(103 * Minute, last, 120 * Minute, 5 * Minute));
        }

        [Fact]
        public void AxisLabelsArePartitionedAroundTheAnchorAndLaidOut()
        {
            List<Annotation> labels = new List<Annotation>
            {
                new Annotation { Price = 150, Priority = 2 }, new Annotation { Price = 120, Priority = 1 }, new Annotation { Price = 100, Pinned = true },
                new Annotation { Price = 80, Priority = 1 }, new Annotation { Price = 130, Priority = 1 }, new Annotation { Price = 70, Priority = 3 }, new Annotation { Price = 500 }
            };
            // Labels between 0 and 200 around the anchor 100, with at most 4 shown: the pinned 100
            // and the priority-1 labels stay, 150 and 70 with priorities 2 and 3 are counted as
            // hidden, and 500 lies outside the range and is not counted.
            List<Annotation> shown = ChartData.PartitionMarkersCore(labels, 0, 200, 100, 4, 2, 1, out int hiddenAbove, out int hiddenBelow, out string aboveText, out string belowText);
            Assert.Equal(new long[] { 130, 120, 100, 80 }, shown.Select(l => l.Price));
            Assert.Equal((1, 1), (hiddenAbove, hiddenBelow));
            Assert.NotEmpty(aboveText);
            Assert.NotEmpty(belowText);
            // An unset anchor stands at the range's middle, 100 here.
            Assert.Equal(shown.Select(l => l.Price), ChartData.PartitionMarkersCore(labels, 0, 200, long.MinValue, 4, 2, 1, out _, out _, out _, out _).Select(l => l.Price));

            // Positions closer than the spacing argument 10 are pushed apart and clamped into 0 to
            // 300, ending 11 apart; 2 and 4 start at the lower bound 0.
            Assert.Equal(new[] { 89f, 100f, 195f }, ChartData.LayoutAround(new List<float> { 100f, 105f, 200f }, 1, 10f, 0f, 300f));
            Assert.Equal(new[] { 0f, 11f }, ChartData.LayoutAround(new List<float> { 2f, 4f }, 1, 10f, 0f, 300f));
            Assert.Equal(new[] { 279f, 290f }, ChartData.LayoutAround(new List<float> { 290f, 295f }, -1, 10f, 0f, 300f));
        }
    }

    public class CandlePatternsTests
    {
        /// <summary>
        /// Ranges last 10 ticks and have no peak unless one is given.
        /// </summary>
        static Bar Range(long start, long high, long low, long peak = long.MinValue) => new Bar { StartTicks = start, EndTicks = start + 10, FirstBound = high, SecondBound = low, PeakLevel = peak };

        [Fact]
        public void PairsAreClassifiedAgainstThePreviousRange()
        {
            Bar previous = Range(0, 110, 100);
            var cases = new[]
            {
                (Range(20, 120, 112), CandlePattern.a), (Range(20, 115, 105), CandlePattern.B), (Range(20, 100, 110), CandlePattern.b),
                (Range(20, 108, 102), CandlePattern.C), (Range(20, 115, 95), CandlePattern.c), (Range(20, 105, 95), CandlePattern.D),
                (Range(20, 90, 80), CandlePattern.d), (new Bar { StartTicks = 20, EndTicks = 20, FirstBound = 120, SecondBound = 112 }, CandlePattern.A)
            };
            foreach (var (current, expected) in cases)
            {
                // Each range is compared with the previous high of 110 and low of 100; IsReversal
                // must hold only for c, and DescribeShape must be empty only for A.
                Assert.Equal(expected, CandlePatterns.ClassifyPair(current, previous));
                Assert.Equal(expected == CandlePattern.c, CandlePatterns.IsReversal(expected));
                Assert.Equal(expected == CandlePattern.A, CandlePatterns.DescribeShape(expected).Length == 0);
            }
        }

        [Fact]
        public void PatternsAreListedOldestFirstAndSummarized()
        {
            // Newest first, with an incomplete alert between the newest two.
            Bar[] alerts = { Range(40, 130, 118, 125), new Bar { StartTicks = 35, FirstBound = long.MinValue }, Range(30, 120, 108, 115), Range(20, 110, 101, 105), Range(10, 112, 100) };
            // Newest-first input comes back oldest first, one entry per range compared with the
            // complete one before it; the incomplete alert is passed over, and the selector
            // subtracts 10 from each start.
            List<(Bar, CandlePattern)> listed = CandlePatterns.ListPatterns(alerts, 5);
            Assert.Equal(new[] { (10L, CandlePattern.C), (20L, CandlePattern.B), (30L, CandlePattern.B) }, listed.Select(p => (p.Item1.StartTicks - 10, p.Item2)));
            // A count of 1 keeps only the newest range.
            Assert.Equal(40L, CandlePatterns.ListPatterns(alerts, 1).Single().Item1.StartTicks);
            Assert.Empty(CandlePatterns.ListPatterns(null, 5));

            Assert.Equal((4, 2, 0, 1, 10d), CandlePatterns.Summarize(alerts, 4));
            Assert.Equal((2, 1, 0, 0, 10d), CandlePatterns.Summarize(alerts, 2));
            Assert.Equal((0, 0, 0, 0, 0d), CandlePatterns.Summarize(null, 10));
        }
    }
}
