/*
 * Turns a CSV of one-minute bars into a rendered chart panel and a console report. Main checks the
 * arguments and rows, converts prices to whole tick counts through Raw, and splits the bars at the
 * latest session start into the current session and earlier history. It then fills an
 * IndicatorConfig with the current session's snapshots, resampled earlier markers, a close-level
 * volume profile and one alert per completed session. Finally it runs RateAnalyzer on all bars,
 * draws through ChartRenderer into a bitmap saved as PNG, and prints the returned price scale, the
 * analysis figures and the planned levels. The static tick must be set before any Raw or Price
 * call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Charting;

namespace Render
{
    /// <summary>
    /// Does the host platform's part, and no more: reads one-minute bars from a CSV, fills the
    /// library's inputs from them, draws the panel into a PNG and prints the figures behind it.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: Render BARS.csv OUT.png [WIDTH HEIGHT [TICK [OPEN]]]";
        /// <summary>
        /// Compared with the trimmed first line exactly, so column order, case and the spacing
        /// between names must all match.
        /// </summary>
        private const string Header = "time,open,high,low,close,volume";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly long Minute = TimeSpan.TicksPerMinute;
        /// <summary>
        /// Tick size in price units; every raw value is price / tick rounded, so Main writes this
        /// from the fifth argument before any row is converted, and 0.25 stays when that argument
        /// is omitted.
        /// </summary>
        private static double tick = 0.25;

        /// <summary>
        /// One parsed CSV line: Time in DateTime ticks, and prices and volume as read, before
        /// conversion to raw units.
        /// </summary>
        private sealed class Row
        {
            public long Time;
            public double Open, High, Low, Close, Volume;
        }

        private static int Main(string[] args)
        {
            int width = 1400, height = 700;
            // Read before the argument count check; the length test keeps the index in range, and
            // without a sixth argument sessions open at 00:00.
            string open = args.Length >= 6 ? args[5] : "00:00";
            if (args.Length < 2) return Fail(Usage);
            // WIDTH and HEIGHT count only when both are given: with three arguments the third is
            // ignored and the 1400 by 700 defaults stay. NumberStyles.None rejects signs, spaces
            // and decimal points, so '-5' and ' 800' fail here rather than reaching Bitmap.
            if (args.Length >= 4 && !(int.TryParse(args[2], NumberStyles.None, Invariant, out width) && int.TryParse(args[3], NumberStyles.None, Invariant, out height) && width > 0 && height > 0))
                return Fail("WIDTH and HEIGHT must be positive whole numbers; " + Usage);
            // On a failed parse TryParse leaves tick at 0, but Main returns at once, so no
            // conversion ever divides by it.
            if (args.Length >= 5 && !(double.TryParse(args[4], NumberStyles.Float, Invariant, out tick) && tick > 0d))
                return Fail("TICK must be a positive number, such as 0.25");
            if (!TimeWindowMath.TryParseTimeOfDay(open, out int openMinutes)) return Fail("OPEN must be a time of day as HH:MM, not '" + open + "'");
            if (!File.Exists(args[0])) return Fail("no such file: " + args[0]);
            string[] lines = File.ReadAllLines(args[0]);
            if (lines.Length == 0 || lines[0].Trim() != Header) return Fail(args[0] + ": line 1: the header must be " + Header);
            List<Row> rows = new List<Row>();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                Row row = ParseRow(lines[i]);
                // Times must rise strictly, so a duplicate or out-of-order minute stops the run;
                // the session split and the row slices below rely on this order.
                if (row == null || (rows.Count > 0 && row.Time <= rows[rows.Count - 1].Time))
                    return Fail(args[0] + ": line " + (i + 1).ToString(Invariant) + ": not a row of " + Header + " after the one before it: " + lines[i]);
                rows.Add(row);
            }

            // The analysis below uses every bar but the last as history and the last as its
            // reference, so a single bar would leave no history.
            if (rows.Count < 2) return Fail(args[0] + ": at least two bars are needed");

            string name = Path.GetFileNameWithoutExtension(args[0]);
            long last = rows[rows.Count - 1].Time;
            // Session starts ascend; the zero offset for every day treats OPEN as a UTC time of
            // day, matching the 'Z' times, and as the session test shows, the list may begin
            // before the first bar.
            long[] starts = TimeWindowMath.ListSessionStarts(rows.Select(r => r.Time).ToList(), TimeSpan.FromMinutes(openMinutes), last, day => TimeSpan.Zero);
            // The latest start marks the current session; bars from it on form today, and
            // everything earlier becomes history markers and alerts.
            long current = starts[starts.Length - 1];
            List<Row> today = rows.Where(r => r.Time >= current).ToList();
            // Fields are filled as the library's names stand: FirstBarTicks takes today's highest
            // high and LastBarTicks its lowest low, each snapshot carries high, low, open and
            // close in the slots shown, and Scale is close in raw units times volume.
            IndicatorConfig config = new IndicatorConfig
            {
                DisplayName = name,
                Symbol = name,
                ScaleFactor = tick,
                SampleTicks = starts,
                EndTicks = current,
                StartTicks = last,
                LastRunTicks = Raw(rows[rows.Count - 1].Close),
                FirstBarTicks = Raw(today.Max(r => r.High)),
                LastBarTicks = Raw(today.Min(r => r.Low)),
                Series = today.Select(r => new SeriesSnapshot
                {
                    FirstTicks = r.Time, FirstValue = Raw(r.High), LastTicks = Raw(r.Low), LastValue = Raw(r.Open), SampleCount = Raw(r.Close),
                    Weight = (float)r.Volume, Scale = Raw(r.Close) * r.Volume
                }).ToArray()
            };
            List<Marker> earlier = rows.Where(r => r.Time < current).Select(r => new Marker { Ticks = r.Time, Open = Raw(r.Open), High = Raw(r.High), Low = Raw(r.Low), Close = Raw(r.Close) }).ToList();
            // Earlier bars merge into buckets of HistoryLength minutes, aligned to multiples of
            // that width; each bucket takes the first open, the extreme high and low, and the last
            // close, as the Resample test traces.
            config.Markers = ChartData.Resample(earlier, 0, earlier.Count, config.HistoryLength * Minute).ToArray();
            // The current session's volume profile fills the config's two arrays, and its busiest
            // close level becomes PeakTicks.
            config.PeakTicks = Profile(today, out config.Timestamps, out config.Values);
            List<Bar> alerts = new List<Bar>();
            // Walks the completed sessions from the newest back, so alerts[0] is the session just
            // before the current one; the last start is never a k, which keeps the current session
            // out.
            for (int k = starts.Length - 2; k >= 0; k--)
            {
                List<Row> session = rows.Where(r => r.Time >= starts[k] && r.Time < starts[k + 1]).ToList();
                // Sessions with no bars, such as one whose start precedes the first row, are
                // skipped, which also keeps Profile from seeing an empty list.
                if (session.Count == 0) continue;
                // EndTicks adds a minute so the span covers the whole last one-minute bar; the
                // bounds are the session's extreme high and low in raw units.
                Bar alert = new Bar { StartTicks = session[0].Time, EndTicks = session[session.Count - 1].Time + Minute, FirstBound = Raw(session.Max(r => r.High)), SecondBound = Raw(session.Min(r => r.Low)), LevelStep = 1 };
                alert.PeakLevel = Profile(session, out alert.ProfileLevels, out alert.ProfileVolumes);
                alerts.Add(alert);
            }

            config.Alerts = alerts.ToArray();
            List<Sample> samples = rows.Select(r => new Sample { Ticks = r.Time, Low = r.Low, High = r.High, Close = r.Close, Volume = r.Volume }).ToList();
            // Same call shape as the analysis test, where the 14 is the period whose average takes
            // the reference bar's true range as one more step.
            AnalysisResult analysis = RateAnalyzer.Analyze(samples.GetRange(0, samples.Count - 1), true, samples[samples.Count - 1], 1, 14, tick, TimeZoneInfo.Utc, last, 20);
            AnnotationItem item = new AnnotationItem { LabelText = name, AnchorTicks = last, Owner = analysis, FillColor = config.UpColor, TextColor = config.DownColor };

            PriceScale scale;
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // The clock passed is one minute past the last bar, as in the renderer tests;
                    // a null result means no price scale, as for a panel too small to chart.
                    scale = ChartRenderer.DrawChartPanel(g, new Rectangle(0, 0, width, height), item, config, last + Minute, new DrawSettings());
                }

                // Saved only after the inner using has disposed the Graphics, so all drawing is
                // complete.
                bitmap.Save(args[1], ImageFormat.Png);
            }

            Say($"wrote {args[1]}: {width} x {height}, {rows.Count} bars, {starts.Length} sessions, {alerts.Count} alerts, {today.Count} bars in the current session");
            if (scale == null) Say($"price scale: none returned");
            else
            {
                RectangleF b = scale.Bounds;
                // TopPrice less half of PixelHeight is used as a pixel row; PriceToIndex maps a
                // row back to a raw price, as the renderer test checks against the last-value
                // line.
                float middle = scale.TopPrice - scale.PixelHeight / 2f;
                long index = scale.PriceToIndex(middle);
                Say($"price scale: bounds x {b.X} y {b.Y} width {b.Width} height {b.Height}; values {scale.MinIndex} to {scale.MaxIndex} ({Price(scale.MinIndex)} to {Price(scale.MaxIndex)})");
                Say($"middle of the plot: y {middle} gives {index} ({Price(index)})");
                // An empty LastBounds means the renderer placed no toggle.
                Say($"toggle: {(scale.LastBounds.IsEmpty ? "none" : $"x {scale.LastBounds.X} y {scale.LastBounds.Y} width {scale.LastBounds.Width} height {scale.LastBounds.Height}")}");
            }

            Say($"analysis: SmoothedRate {analysis.SmoothedRate:0.###}, SignalToNoise {analysis.SignalToNoise:0.###}, Label {analysis.Label}, Message {analysis.Message}");
            // LoadTrades plans levels from the alerts and the current series, ranked from the top
            // price down.
            foreach (Trade trade in ChartRenderer.LoadTrades(item, config))
                Say($"level {trade.Rank}: {Price(trade.Price)} {trade.Label} - {trade.Description}");
            return 0;
        }

        /// <summary>
        /// Returns null unless there are exactly six fields, the time matches the exact UTC pattern
        /// and every number parses; the time's Kind stays Unspecified, so its ticks are taken as
        /// UTC wall time without conversion.
        /// </summary>
        private static Row ParseRow(string line)
        {
            string[] fields = line.Split(',');
            Row row = new Row();
            DateTime time = default;
            bool ok = fields.Length == 6 &&
                      DateTime.TryParseExact(fields[0].Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'", Invariant, DateTimeStyles.None, out time) &&
                      Number(fields[1], out row.Open) && Number(fields[2], out row.High) && Number(fields[3], out row.Low) &&
                      Number(fields[4], out row.Close) && Number(fields[5], out row.Volume);
            // A later failed number can leave the row half filled, which is why it is returned
            // only when every check passed.
            if (ok) row.Time = time.Ticks;
            return ok ? row : null;
        }

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
        /// separator, which could not survive the comma split anyway.
        /// </summary>
        private static bool Number(string text, out double value)
            => double.TryParse(text.Trim(), NumberStyles.Float, Invariant, out value);

        /// <summary>
        /// The volume at each close level of the rows, ascending, and the busiest level (the lowest
        /// on ties).
        /// </summary>
        private static long Profile(List<Row> rows, out long[] levels, out float[] volumes)
        {
            // SortedDictionary keeps levels ascending; TryGetValue leaves volume at 0 for a new
            // level, so the first row at a level starts its total.
            SortedDictionary<long, float> byLevel = new SortedDictionary<long, float>();
            foreach (Row row in rows)
            {
                byLevel.TryGetValue(Raw(row.Close), out float volume);
                byLevel[Raw(row.Close)] = volume + (float)row.Volume;
            }

            levels = byLevel.Keys.ToArray();
            volumes = byLevel.Values.ToArray();
            // IndexOf finds the first maximum, which is the lowest level on ties. With tick 0.25
            // and closes 100.00, 100.25 and 100.00 of volume 5, 9 and 6, the levels are 400 and
            // 401 with volumes 11 and 9, so 400 is returned. Max throws on an empty sequence, so
            // rows must not be empty.
            return levels[Array.IndexOf(volumes, volumes.Max())];
        }

        /// <summary>
        /// Converts a price to whole ticks: 4501.30 at 0.25 is 18005.2, giving 18005; Math.Round
        /// sends exact halves to the even neighbour.
        /// </summary>
        private static long Raw(double price) => (long)Math.Round(price / tick);

        /// <summary>
        /// Back to a price with as many decimals as the tick needs: 18005 at 0.25 prints 4501.25
        /// with two digits.
        /// </summary>
        private static string Price(long raw) => (raw * tick).ToString("F" + ChartRenderer.RoundingDigits(tick).ToString(Invariant), Invariant);

        /// <summary>
        /// FormattableString.Invariant formats the interpolated numbers with the invariant culture,
        /// whatever the machine's settings.
        /// </summary>
        private static void Say(FormattableString text) => Console.WriteLine(FormattableString.Invariant(text));

        /// <summary>
        /// Writes to standard error and returns exit code 2, which Main passes back; success
        /// returns 0.
        /// </summary>
        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 2;
        }
    }
}
