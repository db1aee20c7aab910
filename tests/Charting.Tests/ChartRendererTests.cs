/*
 * Draws the chart panel into real bitmaps and checks the PriceScale that ChartRenderer returns.
 * MakeConfig builds the shared input, which the analysis tests also use, and Draw renders it at a
 * fixed clock one minute past the last snapshot. One test sets a global theme so it can find the
 * drawn last-value line by colour. The others check the null results of message states and the
 * decimal digits chosen for a tick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Charting.Tests
{
    public class ChartRendererTests
    {
        static readonly long Minute = TimeSpan.TicksPerMinute;
        static readonly long Day = TimeSpan.TicksPerDay;
        static readonly long Session = new DateTime(2026, 12, 10, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        /// Five earlier daily sessions of hourly markers, each with a complete alert, and an hour of
        /// one-minute snapshots in the current session, prices in raw units around 1000.
        /// </summary>
        internal static IndicatorConfig MakeConfig()
        {
            List<long> starts = new List<long>();
            List<Marker> markers = new List<Marker>();
            List<Bar> alerts = new List<Bar>();
            // Counting the days down keeps starts ascending, while Insert(0) leaves the alerts
            // newest first, as Program builds them.
            for (int day = 5; day >= 1; day--)
            {
                long start = Session - day * Day;
                starts.Add(start);
                for (int hour = 0; hour < 24; hour++)
                    markers.Add(new Marker { Ticks = start + hour * 60 * Minute, Open = 1000 + day, High = 1006 + day + hour % 3, Low = 996 + day, Close = 1002 + day });
                alerts.Insert(0, new Bar { StartTicks = start, EndTicks = start + Day, FirstBound = 1008 + day, SecondBound = 996 + day, PeakLevel = 1002 + day, ProfileLevels = new long[] { 1000, 1002 }, ProfileVolumes = new float[] { 5f, 9f }, LevelStep = 1 });
            }

            // The current session's start is appended last, after the five earlier ones.
            starts.Add(Session);
            List<SeriesSnapshot> series = new List<SeriesSnapshot>();
            // Sixty snapshots one minute apart; their first values cycle through 1012 to 1015, the
            // top of which is also FirstBarTicks.
            for (int i = 0; i < 60; i++)
                series.Add(new SeriesSnapshot { FirstTicks = Session + i * Minute, FirstValue = 1012 + i % 4, LastTicks = 1004 + i % 4, LastValue = 1008, SampleCount = 1009, Weight = 10f, Scale = 10090d });
            return new IndicatorConfig
            {
                ScaleFactor = 0.25, EndTicks = Session, SampleTicks = starts.ToArray(), Markers = markers.ToArray(), HistoryLength = 60,
                Alerts = alerts.ToArray(), Series = series.ToArray(), LastRunTicks = 1010, StartTicks = Session + 59 * Minute,
                Timestamps = new long[] { 1008, 1009 }, Values = new float[] { 4f, 7f }, FirstBarTicks = 1015, LastBarTicks = 1004, PeakTicks = 1009
            };
        }

        static PriceScale Draw(Bitmap bitmap, AnnotationItem item, IndicatorConfig config)
        {
            using (Graphics g = Graphics.FromImage(bitmap))
                return ChartRenderer.DrawChartPanel(g, new Rectangle(0, 0, bitmap.Width, bitmap.Height), item, config, Session + 60 * Minute, new DrawSettings());
        }

        [Fact]
        public void WidePanelMapsTheDrawnLastValueBackToItsPrice()
        {
            // Magenta marks the last-value line, so its row can be found in the pixels.
            ThemeContext.SetCurrent(new OverlayTheme { SurfaceBottom = Color.Black, SurfaceTop = Color.Black, SurfaceHeader = Color.Black, TextPrimary = Color.Magenta, TextSecondary = Color.Gray, TextMuted = Color.Gray, TextSubtle = Color.Gray, Border = Color.DimGray, BorderDim = Color.DimGray, Accent = Color.Cyan, Warning = Color.Orange, Hot = Color.Red });
            try
            {
                IndicatorConfig config = MakeConfig();
                AnnotationItem item = new AnnotationItem { LabelText = "ES", AnchorTicks = config.StartTicks, FillColor = Color.Green, TextColor = Color.Red, Owner = new AnalysisResult { IntervalMinutes = 1, SmoothedRate = 2d, RecentMean = 2d } };
                using (Bitmap bitmap = new Bitmap(1400, 700))
                {
                    PriceScale scale = Draw(bitmap, item, config);
                    Assert.NotNull(scale);
                    int bestRow = -1, bestCount = 0;
                    // Scans each row inside the scale's bounds across its first 200 pixels for
                    // magenta, meaning strong red and blue with little green.
                    for (int y = (int)scale.Bounds.Y; y < (int)scale.Bounds.Bottom; y++)
                    {
                        int count = 0;
                        for (int x = (int)scale.Bounds.X + 1; x < (int)scale.Bounds.X + 200; x++)
                        {
                            Color pixel = bitmap.GetPixel(x, y);
                            if (pixel.R > 120 && pixel.G < 40 && pixel.B > 120) count++;
                        }

                        if (count > bestCount)
                        {
                            bestCount = count;
                            bestRow = y;
                        }
                    }

                    Assert.True(bestCount > 20);
                    // The row with the most magenta pixels must map back to LastRunTicks, 1010.
                    Assert.Equal(config.LastRunTicks, scale.PriceToIndex(bestRow));
                    // The toggle sits on the side panel's divider, left of the chart.
                    Assert.False(scale.LastBounds.IsEmpty);
                    Assert.True(scale.LastBounds.Right < scale.Bounds.X);
                }

                // A narrower panel, and later a config without alerts, must still return a scale.
                using (Bitmap narrow = new Bitmap(900, 500))
                    Assert.NotNull(Draw(narrow, item, config));

                config.Alerts = null;
                using (Bitmap noAlerts = new Bitmap(1400, 700))
                    Assert.NotNull(Draw(noAlerts, item, config));
            }
            finally
            {
                ThemeContext.SetCurrent(null);
            }
        }

        [Fact]
        public void PriceDigitsShowMultiplesOfTheTickExactly()
        {
            // The digits for 0.25 are 2 and for 0.03125 are 5; zero and NaN give 0.
            Assert.Equal(new[] { 2, 1, 0, 2, 5, 0, 0 }, new[] { 0.25, 0.5, 1d, 0.01, 0.03125, 0d, double.NaN }.Select(ChartRenderer.RoundingDigits));
        }

        [Fact]
        public void MessageStatesReturnNoScale()
        {
            using (Bitmap bitmap = new Bitmap(1400, 700))
            {
                // A null config, a ShortName of 'Loading' and a panel only 310 wide all give no
                // scale.
                Assert.Null(Draw(bitmap, null, null));
                IndicatorConfig named = MakeConfig();
                named.ShortName = "Loading";
                Assert.Null(Draw(bitmap, null, named));
            }

            using (Bitmap small = new Bitmap(310, 400))
                Assert.Null(Draw(small, null, MakeConfig()));
        }
    }
}
