/*
 * Tests for the analysis and planning helpers: RateAnalyzer's rate figures, LevelPlanner's
 * clustering and ranking of price levels, ChartRenderer.LoadTrades on the shared renderer config,
 * and TimeWindowMath's session spans, gaps, starts and time-of-day parsing. Each test builds its
 * input inline or from ChartRendererTests.MakeConfig and asserts exact values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using axu;
using Xunit;

namespace Charting.Tests
{
    public class AnalysisTests
    {
        static readonly long Minute = TimeSpan.TicksPerMinute;

        /// <summary>
        /// Every sample has volume 100, so only the range and the close differ between bars.
        /// </summary>
        static Sample Bar(long ticks, double low, double high, double close) => new Sample { Ticks = ticks, Low = low, High = high, Close = close, Volume = 100d };

        [Fact]
        public void AnalyzeMeasuresRatesAgainstTheSameMinutesOfEarlierDays()
        {
            // Five days of 20 one-minute bars from 10:00, each 4 wide around a close of 100.
            List<Sample> samples = new List<Sample>();
            DateTime first = new DateTime(2026, 12, 7, 10, 0, 0, DateTimeKind.Utc);
            for (int day = 0; day < 5; day++)
                for (int i = 0; i < 20; i++)
                    samples.Add(Bar(first.AddDays(day).AddMinutes(i).Ticks, 98d, 102d, 100d));
            // The analysis ends at the last sample, and the reference bar follows it by one
            // minute.
            long last = samples[samples.Count - 1].Ticks;
            Sample reference = new Sample { Ticks = last + Minute, Low = 100d, High = 110d, Close = 105d, Volume = 100d };

            AnalysisResult result = RateAnalyzer.Analyze(samples, true, reference, 1, 14, 1d, TimeZoneInfo.Utc, last, 20);

            // Every history bar spans 98 to 102, so the average range is 4.
            Assert.Equal(4d, result.AverageRate, 9);
            // The reference's true range is 10, one more step of the 14-period average.
            Assert.Equal((4d * 13d + 10d) / 14d, result.SmoothedRate, 9);
            // Typical variation and recent mean also come out at 4 from the uniform widths, and
            // the asserted signal-to-noise is 1.
            Assert.Equal(4d, result.TypicalVariation, 9);
            Assert.Equal(1d, result.SignalToNoise, 9);
            Assert.Equal(Labels.fp(), result.Label);
            Assert.Equal(4d, result.RecentMean, 9);
            // The end, 10:19, falls in the 619th one-minute bucket of the day.
            Assert.Equal(619, result.CurrentBucket);

            // Passing false, no reference, a tick of 0 and a null zone must give the Message
            // Labels.iW().
            Assert.Equal(Labels.iW(), RateAnalyzer.Analyze(samples, false, default, 1, 14, 0d, null, last, 20).Message);
            // Five samples fall short of the period 14, so AverageRate is NaN and the message
            // joins label pieces around the counts 5 and 14.
            AnalysisResult few = RateAnalyzer.Analyze(samples.Take(5).ToList(), false, default, 1, 14, 1d, null, last, 20);
            Assert.True(double.IsNaN(few.AverageRate));
            Assert.Equal(Labels.iw() + "5" + Labels.cg() + "14" + Labels.Eo(), few.Message);
        }

        [Fact]
        public void BuildLevelsClustersPicksAndNumbersFromTheTop()
        {
            LevelPlanner.PlannerSettings settings = new LevelPlanner.PlannerSettings
            {
                ReferencePrice = 100, PrevHighPrice = 110, PrevLowPrice = 90, SessionHighPrice = 111, SessionLowPrice = 95,
                OpenLevelPrice = 100, OpenPrice = 1, ClosePrice = 2, RangeHighPrice = 130, RangeLowPrice = 200, MaxLevels = 4
            };

            List<Trade> levels = LevelPlanner.BuildLevels(settings);

            // The session high 111 joins the previous high's cluster; 130 waits for a fifth slot
            // and 200 is beyond the merge tolerance.
            Assert.Equal(new long[] { 110, 100, 95, 90 }, levels.Select(l => l.Price));
            // Ranks run from 1 at the highest price downward.
            Assert.Equal(new[] { 1, 2, 3, 4 }, levels.Select(l => l.Rank));
            Assert.Equal(LevelPlanner.KindPrevHigh, levels[0].Kind);
            // The cluster keeps the previous high's kind, and the merged session high is recorded
            // in MergedLabels.
            Assert.Equal(LevelPlanner.KindLabel(LevelPlanner.KindSessionHigh, 0), levels[0].MergedLabels);
            Assert.EndsWith("≤3t)", levels[0].Description);

            // One more slot admits 130 under the range-high kind.
            settings.MaxLevels = 5;
            Assert.Contains(LevelPlanner.BuildLevels(settings), l => l.Price == 130 && l.Kind == LevelPlanner.KindRangeHigh);
        }

        [Fact]
        public void LoadTradesPlansFromTheAlertsAndTheSeries()
        {
            IndicatorConfig config = ChartRendererTests.MakeConfig();
            AnnotationItem item = new AnnotationItem { Owner = new AnalysisResult { SmoothedRate = 2d, RecentMean = 2d } };

            List<Trade> trades = ChartRenderer.LoadTrades(item, config);

            // The first alert gives the previous high 1009 and its peak 1003, the series the high
            // 1015 and the alert's profile the low end 1000.
            Assert.Equal(new[] { (1015L, LevelPlanner.KindWeekHigh), (1009L, LevelPlanner.KindPrevHigh), (1003L, LevelPlanner.KindSessionHigh), (1000L, LevelPlanner.KindMonthLow) },
                trades.Select(t => (t.Price, t.Kind)));
            // A config with only a scale factor, and no alerts or series, plans no levels.
            Assert.Empty(ChartRenderer.LoadTrades(item, new IndicatorConfig { ScaleFactor = 0.25 }));
        }

        [Fact]
        public void SessionSpansGapsStartsAndTimeRanges()
        {
            DateTime day = new DateTime(2026, 12, 7, 0, 0, 0, DateTimeKind.Utc);
            long At(double hours) => day.AddHours(hours).Ticks;
            var spans = new List<KeyValuePair<long, long>>
            {
                new KeyValuePair<long, long>(At(8), At(9)), new KeyValuePair<long, long>(At(10), At(11)), new KeyValuePair<long, long>(At(9.5), At(12))
            };
            // Between 9:00 and 17:00 the chosen span is 9:30 to 12:00, and it is not flagged as
            // too wide.
            Assert.True(TimeWindowMath.FindNearestSpan(At(9), At(17), spans, out long start, out long end, out bool tooWide));
            Assert.Equal((At(9.5), At(12), false), (start, end, tooWide));
            // Stretching that span to 16:45 makes the search fail with tooWide set.
            spans[2] = new KeyValuePair<long, long>(At(9.5), At(16.75));
            Assert.False(TimeWindowMath.FindNearestSpan(At(9), At(17), spans, out start, out end, out tooWide));
            Assert.True(tooWide);

            // A single span from 22:00 to 06:00 wraps past midnight; the day starts at 22:00 and
            // the active stretch is the 8 hours up to 06:00.
            Assert.True(TimeWindowMath.FindLargestGap(new[] { new KeyValuePair<TimeSpan, TimeSpan>(TimeSpan.FromHours(22), TimeSpan.FromHours(6)) }, out TimeSpan dayStart, out TimeSpan active));
            Assert.Equal((TimeSpan.FromHours(22), TimeSpan.FromHours(8)), (dayStart, active));

            // Hourly samples over three days; a 09:30 open five hours behind UTC opens at 14:30 UTC,
            // the day before the first sample included.
            List<long> times = Enumerable.Range(0, 72).Select(h => At(h + 0.5)).ToList();
            long[] starts = TimeWindowMath.ListSessionStarts(times, new TimeSpan(9, 30, 0), times[times.Count - 1], d => TimeSpan.FromHours(-5));
            Assert.Equal(new[] { -1, 0, 1, 2 }.Select(d => At(24 * d + 14.5)), starts);

            // Surrounding spaces and a one-digit hour are accepted: 7 × 60 + 5 gives 425 minutes.
            Assert.True(TimeWindowMath.TryParseTimeOfDay(" 7:05 ", out int minutes));
            Assert.Equal(425, minutes);
            // Hours are padded to two digits in the formatted range.
            Assert.Equal("09:30-16:00", TimeWindowMath.FormatTimeRange("9:30", "16:00"));
            // A one-digit minute is rejected.
            Assert.False(TimeWindowMath.TryParseTimeOfDay("9:5", out minutes));
            // An hour of 24 is out of range, so no range is formatted.
            Assert.Null(TimeWindowMath.FormatTimeRange("24:00", "16:00"));
        }
    }
}
