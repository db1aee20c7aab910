/*
 * Renders an indicator chart panel with System.Drawing. The panel has a header line, then one of
 * three bodies: a text-only message, a wide layout with a collapsible detail panel, or a narrow
 * layout with a one-line summary above the price chart. DrawChartPanel saves and restores the
 * Graphics state and clip, picks the layout and passes a chart rectangle to DrawChart. DrawChart
 * builds a padded price range, grid, per-session candle columns (DrawSessions), an optional
 * right-hand timeline (DrawTimeline), axis labels and a legend, and returns a PriceScale for the
 * plot. LoadTrades computes level markers once per panel draw, and the detail panel, axis badges
 * and legend share them. Fonts live in lazily filled static fields, and three volatile
 * single-entry caches hold derived trades, session bars and timeline candles while the same
 * IndicatorConfig reference and the other key values match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using axu;

namespace Charting
{
    /// <summary>
    /// All members are static, so every panel drawn in the process shares the fonts and caches.
    /// Each cache holds a single entry, so drawing another config replaces the entry built for the
    /// previous one.
    /// </summary>
    internal static class ChartRenderer
    {
        /// <summary>
        /// Height of the top header band. The body and the divider line are placed relative to
        /// bounds.Y plus this value.
        /// </summary>
        public const float HeaderHeight = 34f;
        /// <summary>
        /// Left part of the header that DrawHeader keeps free. Headline and hint text are drawn
        /// only right of bounds.X + 220.
        /// </summary>
        public const float LabelColumnWidth = 220f;
        public const float RowPadding = 12f;
        /// <summary>
        /// Width of the detail panel in the wide layout. The chart starts 14 px past its right
        /// edge.
        /// </summary>
        public const float DetailPanelWidth = 250f;
        public const float SideAxisWidth = 230f;
        /// <summary>
        /// Lower bound on the pixel gap between horizontal grid lines. DrawChart passes the larger
        /// of this and 2.4 small-font line heights to BuildGridLines.
        /// </summary>
        public const float MinGridSpacing = 30f;
        /// <summary>
        /// Panels at least this wide get the detail panel, or its collapsed toggle, instead of the
        /// one-line summary.
        /// </summary>
        public const float WideLayoutWidth = 1100f;
        /// <summary>
        /// Backing fields for the font properties below. Each font is created on first use and then
        /// reused by every later call.
        /// </summary>
        private static Font smallFont;
        private static Font normalFont;
        private static Font boldFont;
        private static Font headerFont;
        private static Font monoFont;
        private static Font largeMonoFont;
        /// <summary>
        /// Diameter in pixels of the round rank badge. MeasureAxisWidth also reserves this width
        /// plus 2 px for a badge.
        /// </summary>
        private const float BadgeSize = 12f;
        private const float BadgeSpacing = 12f;
        private static Font badgeFont;
        /// <summary>
        /// Single-entry cache for LoadTrades. Readers copy it to a local first, so a replacement
        /// written meanwhile cannot mix fields from two entries.
        /// </summary>
        private static volatile TradeCacheEntry tradeCache;
        /// <summary>
        /// Floor for the price axis width. MeasureAxisWidth also returns it when there is no config
        /// or no positive ScaleFactor.
        /// </summary>
        public const float MinLabelWidth = 74f;
        public const float ScaleUnit = 5f;
        public const float WideScaleRatio = 0.6f;
        /// <summary>
        /// Alpha applied by GetZoneColor when the highlight colour is fully opaque. A translucent
        /// highlight keeps its own alpha.
        /// </summary>
        private const int HighlightAlpha = 150;
        /// <summary>
        /// Alpha of profile rows outside the zone, through GetMutedBarColor.
        /// </summary>
        private const int MutedAlpha = 84;
        /// <summary>
        /// Alpha of the shaded time spans: alert spans in session columns and the
        /// reference-to-horizon span in the timeline.
        /// </summary>
        private const int ShadeAlpha = 16;
        /// <summary>
        /// ZoneFillAlpha fills the alert zone rectangle. ZoneLineAlpha draws its top and bottom
        /// edges.
        /// </summary>
        private const int ZoneFillAlpha = 40;
        private const int ZoneLineAlpha = 125;
        /// <summary>
        /// Value shown in the alert section title and the legend when no config is given.
        /// </summary>
        private const int DefaultPanelHeight = 70;
        /// <summary>
        /// Cache for DrawSessions: filtered bars, session ranges, VWAP arrays and the resampled
        /// buckets for the last bucket size.
        /// </summary>
        private static volatile BarCacheEntry barCache;
        /// <summary>
        /// Cache for DrawTimeline: resampled timeline candles and the running average line.
        /// </summary>
        private static volatile LineCacheEntry lineCache;

        /// <summary>
        /// Text drawn in the plot when no padded price range can be formed and config.Notes is
        /// empty.
        /// </summary>
        internal static string emptyMessage = Labels.iU();
        internal static readonly object syncLock = new object();
        /// <summary>
        /// Every number and date in the chart is formatted with this culture, so digits and
        /// separators do not follow the user's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Candidate bucket sizes in minutes for the timeline. ChartData.PickStep chooses one from
        /// the session duration and the plot width.
        /// </summary>
        private static readonly int[] IntervalSteps = { 1, 2, 3, 5, 10, 15, 30, 60 };

        /// <summary>
        /// Sizes are in points, the Font constructor's default unit. The bold and header fonts
        /// differ only in size and style.
        /// </summary>
        private static Font SmallFont => smallFont ?? (smallFont = new Font(Labels.aD(), 7.5f));
        private static Font NormalFont => normalFont ?? (normalFont = new Font(Labels.aD(), 8.5f));
        private static Font BoldFont => boldFont ?? (boldFont = new Font(Labels.aD(), 8.5f, FontStyle.Bold));
        private static Font HeaderFont => headerFont ?? (headerFont = new Font(Labels.aD(), 8f, FontStyle.Bold));
        private static Font MonoFont => monoFont ?? (monoFont = new Font(Labels.bR(), 8f));
        private static Font LargeMonoFont => largeMonoFont ?? (largeMonoFont = new Font(Labels.bR(), 15f, FontStyle.Bold));
        private static Font BadgeFont => badgeFont ?? (badgeFont = new Font(Labels.aD(), 6.5f, FontStyle.Bold));

        /// <summary>
        /// Clamps alpha into 0..255 before building the colour, so 300 becomes 255 and -5 becomes
        /// 0. The RGB channels are kept.
        /// </summary>
        private static Color WithAlpha(Color color, int alpha) => Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);

        /// <summary>
        /// Composites a translucent colour over an opaque one and returns an opaque result. Axis
        /// label boxes use it so grid lines under a box do not show through.
        /// </summary>
        private static Color BlendOver(Color top, Color bottom)
        {
            // Example: top alpha 52 gives 0.204. A red channel of 255 over 0 blends to
            // round(52.0), so 52.
            double alpha = top.A / 255.0;
            return Color.FromArgb(
                (int)Math.Round(top.R * alpha + bottom.R * (1.0 - alpha)),
                (int)Math.Round(top.G * alpha + bottom.G * (1.0 - alpha)),
                (int)Math.Round(top.B * alpha + bottom.B * (1.0 - alpha)));
        }

        /// <summary>
        /// Draws one complete panel into bounds and returns the chart's PriceScale. It returns null
        /// when it only shows a message or the chart could not be laid out. rightInset moves the
        /// price axis left by that many pixels, and negative values count as 0.
        /// </summary>
        public static PriceScale DrawChartPanel(Graphics g, Rectangle bounds, AnnotationItem item, IndicatorConfig config, long nowTicks, DrawSettings settings,
            OverlayOptions overlay = default, int rightInset = 0)
        {
            // The original smoothing, text hint, pixel offset and clip are restored in the finally
            // block, so callers get the Graphics back as they passed it. The Clip getter returns a
            // copy, which is disposed there.
            SmoothingMode oldSmoothing = g.SmoothingMode;
            TextRenderingHint oldTextHint = g.TextRenderingHint;
            PixelOffsetMode oldPixelOffset = g.PixelOffsetMode;
            Region oldClip = g.Clip;
            PriceScale result = null;
            try
            {
                // Clipping to bounds keeps every later drawing step, including labels that
                // overrun, inside this panel.
                g.SetClip(bounds);
                // Smoothing stays off by default so the 1 px grid and candle lines stay crisp.
                // Round shapes switch on anti-aliasing locally and restore it.
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.Default;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush background = new SolidBrush(ThemeContext.GetCurrent().SurfaceBottom))
                {
                    g.FillRectangle(background, bounds);
                }

                DrawHeader(g, bounds, item, config, nowTicks);
                // The divider sits 3 px above the bottom of the header band.
                float top = bounds.Y + HeaderHeight;
                using (Pen divider = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
                {
                    g.DrawLine(divider, bounds.X + 8, top - 3f, bounds.Right - 8, top - 3f);
                }

                // Body gets 10 px side margins and sits 2 px below the header, ending 4 px above
                // bounds.Bottom. Example: bounds 0,0,800x300 gives a body at (10,36) sized
                // 780x258.
                RectangleF body = new RectangleF(bounds.X + 10, top + 2f, bounds.Width - 20,
                    bounds.Bottom - top - 6f);
                // With neither an annotation item nor a config there is nothing to chart, so only
                // a message is drawn and null is returned.
                if (item == null && config == null)
                {
                    DrawText(g, Labels.hP(), NormalFont, ThemeContext.GetCurrent().TextSecondary, body.X, body.Y + 2f);
                    return null;
                }

                // A config with a ShortName shows that text, wrapped to at most three normal-font
                // lines, instead of the chart. The width never drops below 200 px.
                if (config != null && !string.IsNullOrEmpty(config.ShortName))
                {
                    DrawWrapped(g, config.ShortName, NormalFont, ThemeContext.GetCurrent().TextSecondary,
                        new RectangleF(body.X, body.Y + 2f,
                            Math.Max(200f, body.Width),
                            3f * NormalFont.GetHeight(g) + 4f));
                    return null;
                }

                // A body under 40 px high or 300 px wide gets only a muted message and no chart.
                if (body.Height < 40f || body.Width < 300f)
                {
                    DrawText(g, Labels.hp(), NormalFont, ThemeContext.GetCurrent().TextMuted, body.X, body.Y);
                    return null;
                }

                // Three layouts follow. Wide with guides hidden draws a collapsed toggle at the
                // left edge, and the chart starts 18 px in. Wide with guides shown draws the 250
                // px detail panel and a divider, with the toggle centred on the divider. Narrow
                // draws a 16 px summary line above the chart.
                bool wide = bounds.Width >= WideLayoutWidth;
                // Trades are loaded once here, so the detail panel rows and the chart's axis
                // badges use the same list.
                List<Trade> trades = LoadTrades(item, config);
                RectangleF chartRect;
                RectangleF toggle = RectangleF.Empty;
                // panelOpen only sets which way the toggle's chevron points. When it is true the
                // chevron points left.
                bool panelOpen = true;
                if (wide && !ChartOptions.Default.ShowGuides)
                {
                    panelOpen = false;
                    toggle = new RectangleF(body.X + 1f, body.Y + body.Height / 2f - 18f, 14f,
                        36f);
                    chartRect = RectangleF.FromLTRB(body.X + 18f, body.Y, body.Right, body.Bottom);
                }
                else if (wide)
                {
                    RectangleF detail = new RectangleF(body.X, body.Y, DetailPanelWidth, body.Height);
                    DrawDetailPanel(g, detail, item, config, nowTicks, trades);
                    using (Pen divider = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
                    {
                        g.DrawLine(divider, detail.Right + 6f, body.Y, detail.Right + 6f, body.Bottom);
                    }

                    chartRect = RectangleF.FromLTRB(detail.Right + 14f, body.Y, body.Right, body.Bottom);
                    toggle = new RectangleF(detail.Right + 6f - 7f, body.Y + body.Height / 2f - 18f,
                        14f, 36f);
                }
                else
                {
                    DrawSummaryLine(g, new RectangleF(body.X, body.Y, body.Width, 16f), item, config);
                    chartRect = RectangleF.FromLTRB(body.X, body.Y + 20f, body.Right, body.Bottom);
                }

                // Called for every layout. The toggle is drawn afterwards so it lies on top of the
                // chart edge.
                result = DrawChart(g, chartRect, item, config, nowTicks, settings, wide, overlay, rightInset, trades);
                if (!toggle.IsEmpty)
                {
                    OverlayTheme theme = ThemeContext.GetCurrent();
                    SmoothingMode toggleSmoothing = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    try
                    {
                        float radius = toggle.Width / 2f;
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            // Top half-circle from 180 to 360 degrees and bottom half-circle from
                            // 0 to 180. CloseFigure joins them with straight sides into a 14x36
                            // pill.
                            path.AddArc(toggle.X, toggle.Y, toggle.Width, toggle.Width, 180f, 180f);
                            path.AddArc(toggle.X, toggle.Bottom - toggle.Width, toggle.Width, toggle.Width,
                                0f, 180f);
                            path.CloseFigure();
                            using (SolidBrush fill = new SolidBrush(
                                       Color.FromArgb(235, theme.SurfaceHeader.R, theme.SurfaceHeader.G, theme.SurfaceHeader.B)))
                            {
                                g.FillPath(fill, path);
                            }

                            using (Pen outline = new Pen(
                                       Color.FromArgb(90, theme.BorderDim.R, theme.BorderDim.G, theme.BorderDim.B), 1f))
                            {
                                g.DrawPath(outline, path);
                            }
                        }

                        float centerX = toggle.X + radius;
                        float centerY = toggle.Y + toggle.Height / 2f;
                        // direction is +3 when open and -3 when closed. The outer points sit 1.5
                        // px one side of the centre and the middle point 1.5 px the other, which
                        // gives a 9 px tall chevron.
                        float direction = 3f * (panelOpen ? 1f : -1f);
                        using (Pen arrow = new Pen(theme.TextSecondary, 1.6f)
                               {
                                   StartCap = LineCap.Round, EndCap = LineCap.Round
                               })
                        {
                            g.DrawLines(arrow, new[]
                            {
                                new PointF(centerX + direction * 0.5f, centerY - 4.5f),
                                new PointF(centerX - direction * 0.5f, centerY),
                                new PointF(centerX + direction * 0.5f, centerY + 4.5f)
                            });
                        }
                    }
                    finally
                    {
                        g.SmoothingMode = toggleSmoothing;
                    }

                    // The toggle rectangle is stored in result.LastBounds. This is skipped when
                    // DrawChart returned null.
                    if (result != null) result.LastBounds = toggle;
                }
            }
            finally
            {
                // Setting the clip back is wrapped so that a failure there still lets the
                // smoothing, text hint and pixel offset be restored below.
                try
                {
                    g.Clip = oldClip;
                }
                catch
                {
                }

                oldClip.Dispose();

                g.SmoothingMode = oldSmoothing;
                g.TextRenderingHint = oldTextHint;
                g.PixelOffsetMode = oldPixelOffset;
            }

            return result;
        }

        /// <summary>
        /// Builds one headline from a title, an optional local start time and a staleness note, and
        /// right-aligns it 10 px from the panel edge. A hint goes further left only if it fits. The
        /// start time comes from item.AnchorTicks, otherwise config.StartTicks, otherwise 0, which
        /// means no time.
        /// </summary>
        private static void DrawHeader(Graphics g, Rectangle bounds, AnnotationItem item, IndicatorConfig config, long nowTicks)
        {
            long startTicks = item != null ? item.AnchorTicks : config != null ? config.StartTicks : 0L;
            string title;
            if (item == null || string.IsNullOrEmpty(item.LabelText))
            {
                title = config != null ? config.DisplayName : null;
                if (title == null) title = Labels.G();
            }
            else title = item.LabelText;

            // Ticks are 100 ns units, so dividing by 10,000,000 gives seconds. Example: 80,000,000
            // ticks is 8 s, which is over 6, so the headline turns to the Warning colour and gets
            // the rounded age appended.
            double ageSeconds = startTicks > 0L ? (nowTicks - startTicks) / 10000000.0 : double.NaN;
            bool stale = !double.IsNaN(ageSeconds) && ageSeconds > 6d;
            // Start ticks are treated as UTC and shown in the machine's local time.
            string timePart = startTicks <= 0L
                ? Labels.G()
                : Labels.bS()
                  + new DateTime(startTicks, DateTimeKind.Utc)
                      .ToLocalTime()
                      .ToString(Labels.ca(), Invariant);
            string headline = string.Concat(
                Labels.hQ(), title, timePart,
                stale
                    ? Labels.hq() + Math.Round(ageSeconds).ToString() + Labels.an()
                    : Labels.G());
            float minX = bounds.X + LabelColumnWidth;
            float y = bounds.Y + 12f;
            float headlineWidth = g.MeasureString(headline, NormalFont).Width;
            // If the headline would reach into the 220 px left column, the header draws nothing at
            // all, not even the hint.
            if (bounds.Right - 10 - headlineWidth < minX) return;
            DrawTextRight(g, headline, NormalFont, stale ? ThemeContext.GetCurrent().Warning : ThemeContext.GetCurrent().TextSecondary, bounds.Right - 10, y - 1f);
            string extra = Labels.G();
            // right is a cursor that moves leftwards, with an 18 px gap after the headline and
            // after each extra piece.
            float right = bounds.Right - 10 - headlineWidth - 18f;
            if (extra.Length > 0)
            {
                float extraWidth = g.MeasureString(extra, SmallFont).Width;
                if (right - minX > extraWidth)
                {
                    DrawTextRight(g, extra, SmallFont, ThemeContext.GetCurrent().TextMuted, right, y);
                    right -= extraWidth + 18f;
                }
            }

            // The hint is drawn only when the space left between the left column and the cursor is
            // wider than the hint.
            float hintWidth = g.MeasureString(Labels.hR(), SmallFont).Width;
            if (right - minX > hintWidth) DrawTextRight(g, Labels.hR(), SmallFont, ThemeContext.GetCurrent().TextMuted, right, y);
        }

        /// <summary>
        /// Fills the wide layout's left panel with four sections: analysis, alerts, trades and
        /// stats. Each section is built in several detail levels, then the nine layouts below are
        /// tried from richest to sparsest, and the first one whose estimated height fits is drawn.
        /// The sections share one y cursor, passed by ref, so each starts below the previous one.
        /// </summary>
        private static void DrawDetailPanel(Graphics g, RectangleF bounds, AnnotationItem item, IndicatorConfig config, long nowTicks,
            List<Trade> trades)
        {
            float normalHeight = NormalFont.GetHeight(g);
            float fullLineHeight = SmallFont.GetHeight(g);
            float y = bounds.Y;
            float bottom = bounds.Bottom;
            float rowHeight = normalHeight + 1f;
            float sectionHeight = HeaderFont.GetHeight(g) + 10f;
            AnalysisResult analysis = item != null ? item.Owner : null;
            ChartOptions options = ChartOptions.Default;
            // Detail 2, 1 and 0 give the full, short and head-only analysis rows. All three are
            // null when ShowLevels is off, so the analysis section disappears.
            List<TextRow> analysisFull = options.ShowLevels ? BuildAnalysisRows(analysis, config, 2) : null;
            List<TextRow> analysisShort = options.ShowLevels ? BuildAnalysisRows(analysis, config, 1) : null;
            List<TextRow> analysisMinimal = options.ShowLevels ? BuildAnalysisRows(analysis, config, 0) : null;
            List<TextRow> alertsFull = config != null ? BuildAlertRows(config, true) : null;
            List<TextRow> alertsShort = config != null ? BuildAlertRows(config, false) : null;
            (int, int, int, int, double) recent = config != null ? CandlePatterns.Summarize(config.Alerts, 10) : default;
            (int, int, int, int, double) longer = config != null ? CandlePatterns.Summarize(config.Alerts, 20) : default;
            // Stats rows need at least 10 summarized alerts in the short window. Otherwise, if
            // there are any alerts, a single muted note row stands in for the stats, with wording
            // chosen by PeriodCount 1, 3 or other.
            bool enoughStats = config != null && recent.Item1 >= 10;
            List<TextRow> statsNote = null;
            if (config != null && !enoughStats && (config.Alerts?.Length ?? 0) > 0)
            {
                string count = recent.Item1.ToString(Invariant);
                string message = config.PeriodCount == 1
                    ? Labels.hT() + count + Labels.ht()
                    : config.PeriodCount == 3
                        ? Labels.hS() + count + Labels.hs()
                        : Labels.hr() + count + (string.IsNullOrEmpty(config.Suffix)
                              ? Labels.G()
                              : Labels.cM() + config.Suffix + Labels.Eo());
                statsNote = new List<TextRow>
                {
                    new TextRow
                    {
                        valueText = message, textColor = ThemeContext.GetCurrent().TextMuted, isFullLine = true
                    }
                };
            }

            // With ShowPrices off both stats variants are null. statsNote itself stays null when
            // the config has no alerts, which also removes the section.
            List<TextRow> statsFull = !options.ShowPrices
                ? null
                : enoughStats
                    ? BuildStatsRows(recent, longer, config.ScaleFactor, true)
                    : statsNote;
            List<TextRow> statsShort = !options.ShowPrices
                ? null
                : enoughStats
                    ? BuildStatsRows(recent, longer, config.ScaleFactor, false)
                    : statsNote;
            // The stats title includes the longer window's count only when that window holds more
            // alerts than the recent one.
            string statsTitle = enoughStats
                ? Labels.hu() + recent.Item1.ToString(Invariant) + (longer.Item1 > recent.Item1
                      ? Labels.cQ() + longer.Item1.ToString(Invariant)
                      : Labels.G()) + Labels.hV()
                : Labels.hU();
            List<TextRow> tradesFull = BuildTradeRows(g, bounds, config, trades, true);
            List<TextRow> tradesShort = BuildTradeRows(g, bounds, config, trades, false);
            float available = bottom - y;
            // Each tuple is (analysis, alerts, trades, stats). Later entries drop detail or whole
            // sections, removing stats first and analysis near the end.
            var layouts = new (List<TextRow>, List<TextRow>, List<TextRow>, List<TextRow>)[]
            {
                (analysisFull, alertsFull, tradesFull, statsFull), (analysisFull, alertsFull, tradesFull, statsShort),
                (analysisShort, alertsFull, tradesFull, statsShort), (analysisShort, alertsFull, tradesFull, null),
                (analysisMinimal, alertsFull, tradesFull, null), (analysisMinimal, alertsShort, tradesFull, null),
                (analysisMinimal, alertsShort, tradesShort, null), (null, alertsShort, tradesShort, null),
                (null, alertsShort, null, null)
            };
            // The last layout is the fallback when nothing fits. It may still overflow, and
            // DrawSection then stops drawing rows at the bottom edge.
            var chosen = layouts[layouts.Length - 1];

            // Layout heights add up MeasureRows for the four sections, and the first layout not
            // taller than the panel wins.
            foreach (var layout in layouts)
                if (MeasureRows(layout.Item1) + MeasureRows(layout.Item2) +
                    MeasureRows(layout.Item3) + MeasureRows(layout.Item4) <= available)
                {
                    chosen = layout;
                    break;
                }

            DrawSection(g, bounds, ref y, bottom, Labels.hv(), chosen.Item1);
            DrawSection(g, bounds, ref y, bottom,
                Labels.hW() + (!(config != null && !config.ShowLegend)
                    ? Labels.GL()
                    : Labels.hw()) + (config != null ? config.PanelHeight : DefaultPanelHeight).ToString(Invariant) +
                Labels.cE(), chosen.Item2);
            DrawSection(g, bounds, ref y, bottom, Labels.hX(), chosen.Item3);
            DrawSection(g, bounds, ref y, bottom, statsTitle, chosen.Item4);

            // Estimates a section's height: header height plus 10, then small-font height plus 1
            // for full-line rows and normal height plus 1 for the rest. A null or empty section
            // counts as 0, so it costs no header.
            float MeasureRows(List<TextRow> rows)
            {
                if (rows == null || rows.Count == 0) return 0f;
                float height = sectionHeight;
                foreach (TextRow row in rows) height += row.isFullLine ? fullLineHeight + 1f : rowHeight;
                return height;
            }
        }

        /// <summary>
        /// Draws one section title with its rule, then as many rows as fit, moving y down by ref. A
        /// null or empty row list draws nothing, and so does a space smaller than a header plus one
        /// line, in which case the title is not drawn either.
        /// </summary>
        private static void DrawSection(Graphics g, RectangleF bounds, ref float y, float bottom,
            string title, List<TextRow> rows)
        {
            if (rows == null || rows.Count == 0) return;
            float lineHeight = NormalFont.GetHeight(g);
            if (bottom - y < HeaderFont.GetHeight(g) + 10f + lineHeight) return;
            // The title is drawn 3 px below y. The space DrawSectionTitle reports, plus 3 px,
            // moves the cursor past it.
            y += DrawSectionTitle(g, title, bounds, y + 3f, true) + 3f;
            foreach (TextRow row in rows)
            {
                // Rows stop at the first one that would not get a full normal line height. The
                // rows after it are dropped, not squeezed.
                if (bottom - y < lineHeight) break;
                DrawRow(g, bounds, ref y, row);
            }
        }

        /// <summary>
        /// Draws one TextRow in one of three shapes. Full-line rows draw one small-font line,
        /// indented and cut to width. Trailing rows put the label left, the value right-aligned 54
        /// px before the edge and the trailing text at the edge. Other rows put optional leading
        /// text at the right edge, the value left of it and the label in whatever width is left.
        /// </summary>
        private static void DrawRow(Graphics g, RectangleF bounds, ref float y, TextRow row)
        {
            float right = bounds.Right - 6f;
            float lineHeight = NormalFont.GetHeight(g);
            Color muted = ThemeContext.GetCurrent().TextMuted;
            if (row.isFullLine)
            {
                float lineX = bounds.X + Math.Max(0f, row.indent);
                DrawText(g, Ellipsize(g, row.valueText ?? Labels.G(), SmallFont, right - lineX), SmallFont, row.textColor, lineX, y);
                y += SmallFont.GetHeight(g) + 1f;
                return;
            }

            float x = bounds.X;
            if (row.badgeNumber > 0)
            {
                // The badge is centred on the normal line height and floored to a whole pixel,
                // then the label moves 16 px right.
                DrawBadge(g, x, (float)Math.Floor(y + (lineHeight - BadgeSize) / 2f), row.badgeNumber);
                x += 16f;
            }

            Font valueFont = row.isBold ? BoldFont : NormalFont;
            // When set, a badge colour also colours the label text. Otherwise the label is muted.
            Color labelColor = row.badgeColor.IsEmpty ? muted : row.badgeColor;
            if (row.trailingText != null)
            {
                if (!string.IsNullOrEmpty(row.labelText)) DrawText(g, row.labelText, NormalFont, labelColor, x, y);
                DrawTextRight(g, row.valueText ?? Labels.G(), valueFont, row.isMuted ? muted : row.textColor, right - 54f, y);
                DrawTextRight(g, row.trailingText, valueFont, row.isMuted ? muted : row.textColor, right, y);
            }
            else
            {
                float valueRight = right;
                if (!string.IsNullOrEmpty(row.leadingText))
                {
                    DrawTextRight(g, row.leadingText, NormalFont, row.valueColor, valueRight, y);
                    // Leading text takes the rightmost spot, and the value's right edge moves left
                    // by its width plus a 3 px gap.
                    valueRight -= g.MeasureString(row.leadingText, NormalFont).Width + 3f;
                }

                string value = row.valueText ?? Labels.G();
                float valueWidth = value.Length > 0 ? g.MeasureString(value, valueFont).Width : 0f;
                float labelWidth = 0f;
                if (!string.IsNullOrEmpty(row.labelText))
                    labelWidth = DrawText(g, Ellipsize(g, row.labelText, NormalFont,
                        Math.Max(12f, valueRight - valueWidth - 6f - x)), NormalFont, labelColor, x, y) + 6f;
                DrawTextRight(g, Ellipsize(g, value, valueFont, Math.Max(12f, valueRight - x - labelWidth)), valueFont, row.textColor, valueRight,
                    y);
            }

            // Every non-full-line row advances by the normal font height plus 1, even when the
            // value is bold.
            y += lineHeight + 1f;
        }

        /// <summary>
        /// Builds the analysis section rows. detail 2 adds separate rows for the weighted, typical,
        /// recent-mean and ratio values. detail 1 packs them into one row. detail 0 keeps only the
        /// bold head row. A null analysis gives a single muted placeholder row at every detail
        /// level.
        /// </summary>
        private static List<TextRow> BuildAnalysisRows(AnalysisResult analysis, IndicatorConfig config, int detail)
        {
            List<TextRow> rows = new List<TextRow>();
            Color primary = ThemeContext.GetCurrent().TextPrimary;
            Color secondary = ThemeContext.GetCurrent().TextSecondary;
            Color muted = ThemeContext.GetCurrent().TextMuted;
            if (analysis == null)
                rows.Add(TextRow.Create(Labels.hx(), Labels.hY(), muted));
            else
            {
                // The head row's label includes IntervalMinutes only when it is positive. Its
                // value is the smoothed rate, in bold primary colour.
                TextRow head = TextRow.Create(analysis.IntervalMinutes > 0
                        ? Labels.hy() + analysis.IntervalMinutes.ToString(Invariant) + Labels.aN()
                        : Labels.hx(),
                    Indicator18.Indicator18.FormatRate(analysis.SmoothedRate),
                    primary, true);
                // Signal-to-noise, and the analysis label when present, go into leadingText, so
                // DrawRow puts them at the far right in the secondary colour.
                if (!double.IsNaN(analysis.SignalToNoise))
                {
                    head.leadingText = Labels.hZ()
                                       + analysis.SignalToNoise.ToString(Labels.cI(), Invariant)
                                       + (string.IsNullOrEmpty(analysis.Label) ? Labels.G() : Labels.cb() + analysis.Label);
                    head.valueColor = secondary;
                }

                rows.Add(head);
                if (detail >= 2)
                {
                    rows.Add(TextRow.Create(Labels.hz(), Indicator18.Indicator18.FormatRate(analysis.WeightedSmoothed), secondary));
                    rows.Add(TextRow.Create(Labels.IA(), Indicator18.Indicator18.FormatRate(analysis.TypicalVariation), secondary));
                    // RecentMean and Ratio rows are skipped when the value is NaN, so the full
                    // form has three to five rows.
                    if (!double.IsNaN(analysis.RecentMean)) rows.Add(TextRow.Create(Labels.Ia(), Indicator18.Indicator18.FormatRate(analysis.RecentMean), secondary));
                    if (!double.IsNaN(analysis.Ratio))
                        rows.Add(TextRow.Create(Labels.IB(),
                            Labels.Ib() + analysis.Ratio.ToString(Labels.cI(), Invariant),
                            secondary));
                }
                else if (detail == 1)
                    rows.Add(TextRow.Create(Labels.IC() + (double.IsNaN(analysis.Ratio)
                                ? Labels.G()
                                : Labels.Ic()),
                        Indicator18.Indicator18.FormatRate(analysis.WeightedSmoothed) + Labels.aB() +
                        Indicator18.Indicator18.FormatRate(analysis.TypicalVariation) + (double.IsNaN(analysis.Ratio)
                            ? Labels.G()
                            : Labels.ID() + analysis.Ratio.ToString(Labels.cI(), Invariant)),
                        secondary));
            }

            return rows;
        }

        /// <summary>
        /// Counts complete alerts but stops at 5, so the count is 0 to 5. PeriodCount 1 and 3 get
        /// their own wording with the count in brackets. Any other period uses a count-based text
        /// when at least one is complete.
        /// </summary>
        private static string DescribeAlertCount(IndicatorConfig config)
        {
            int count = 0;
            if (config?.Alerts != null)
            {
                foreach (Bar alert in config.Alerts)
                    if (IsComplete(alert))
                        if (++count >= 5)
                            break;
            }

            string countText = count > 0 ? Labels.cM() + count.ToString(Invariant) + Labels.Id() : Labels.G();
            if (config != null && config.PeriodCount == 1) return Labels.IE() + countText;
            else if (config != null && config.PeriodCount == 3) return Labels.Ie() + countText;
            else return count > 0 ? Labels.If() + count.ToString(Invariant) + Labels.IG() : Labels.IF();
        }

        /// <summary>
        /// Looks only at the first complete alert in array order and tests its StartTicks against
        /// ReferenceTicks with LevelPlanner.IsSameKey. No complete alert means false.
        /// </summary>
        private static bool IsLatestAlertCurrent(IndicatorConfig config)
        {
            if (config?.Alerts != null)
            {
                foreach (Bar alert in config.Alerts)
                    if (IsComplete(alert))
                        return LevelPlanner.IsSameKey(alert.StartTicks, config.ReferenceTicks);
            }

            return false;
        }

        /// <summary>
        /// Builds the alert section. The first row describes the last pattern returned by
        /// CandlePatterns.ListPatterns (up to 5 alerts), or the alert count text when there is
        /// none. Price rows follow from the first complete alert in array order, but only when
        /// ScaleFactor is positive. The caller passes a non-null config.
        /// </summary>
        private static List<TextRow> BuildAlertRows(IndicatorConfig config, bool detailed)
        {
            List<TextRow> rows = new List<TextRow>();
            Color primary = ThemeContext.GetCurrent().TextPrimary;
            Color secondary = ThemeContext.GetCurrent().TextSecondary;
            List<(Bar, CandlePattern)> patterns = CandlePatterns.ListPatterns(config.Alerts, 5);
            bool current = IsLatestAlertCurrent(config);
            if (patterns.Count > 0)
                rows.Add(TextRow.Create(current ? Labels.IH() : Labels.Ig(), CandlePatterns.DescribeShape(patterns[patterns.Count - 1].Item2), primary, true));
            else
                rows.Add(new TextRow
                {
                    valueText = DescribeAlertCount(config), textColor = secondary, isFullLine = true
                });
            // latest is the same alert that IsLatestAlertCurrent tests, so the first row's wording
            // and the price rows refer to one alert.
            Bar latest = default;
            bool found = false;
            if (config.Alerts != null)
            {
                foreach (Bar alert in config.Alerts)
                    if (IsComplete(alert))
                    {
                        latest = alert;
                        found = true;
                        break;
                    }
            }

            if (!found || !(config.ScaleFactor > 0d)) return rows;
            // High and low are the larger and smaller of the two bounds, so their order does not
            // matter.
            long high = Math.Max(latest.FirstBound, latest.SecondBound);
            long low = Math.Min(latest.FirstBound, latest.SecondBound);
            // position is null when LastRunTicks is long.MinValue, which means there is no last
            // run. Otherwise it gives the distance in raw units outside the range, or a single
            // label when the value is inside. Example: high 120, low 100, last 125 gives 5 with
            // the above-suffix, and last 95 gives 5 with the below-suffix.
            string position = null;
            if (config.LastRunTicks != long.MinValue)
            {
                long last = config.LastRunTicks;
                position = last > high
                    ? (last - high).ToString(Invariant) + Labels.Ii()
                    : last < low
                        ? (low - last).ToString(Invariant) + Labels.II()
                        : Labels.Ih();
            }

            // The detailed form has one row per price. The short form packs the range and PeakLevel
            // into one row.
            if (detailed)
            {
                // The detailed form lists last, position, high, optional PeakLevel and low,
                // coloured neutral for the bounds and down-colour for PeakLevel.
                if (position != null)
                {
                    rows.Add(TextRow.Create(Labels.IJ(), FormatPrice(config.ScaleFactor, config.LastRunTicks), primary));
                    rows.Add(TextRow.Create(Labels.Ij(), position, secondary));
                }

                rows.Add(TextRow.Create(Labels.IK(), FormatPrice(config.ScaleFactor, high), ThemeContext.ApplyCurrentContrast(config.NeutralColor)));
                if (latest.PeakLevel != long.MinValue)
                    rows.Add(TextRow.Create(Labels.Ik(), FormatPrice(config.ScaleFactor, latest.PeakLevel), ThemeContext.ApplyCurrentContrast(config.DownColor)));
                rows.Add(TextRow.Create(Labels.IL(), FormatPrice(config.ScaleFactor, low), ThemeContext.ApplyCurrentContrast(config.NeutralColor)));
            }
            else
            {
                // The short form merges last and position into one row and shows the range low to
                // high, with PeakLevel in leadingText when it is set.
                if (position != null)
                    rows.Add(TextRow.Create(Labels.IJ(), FormatPrice(config.ScaleFactor, config.LastRunTicks) + Labels.bS() + position,
                        secondary));
                TextRow range = TextRow.Create(Labels.Il(),
                    FormatPrice(config.ScaleFactor, low) + Labels.cc() + FormatPrice(config.ScaleFactor, high), ThemeContext.ApplyCurrentContrast(config.NeutralColor));
                if (latest.PeakLevel != long.MinValue)
                {
                    range.leadingText = Labels.IM() + FormatPrice(config.ScaleFactor, latest.PeakLevel);
                    range.valueColor = ThemeContext.ApplyCurrentContrast(config.DownColor);
                }

                rows.Add(range);
            }

            return rows;
        }

        /// <summary>
        /// Builds stats rows from two Summarize tuples: recent and longer. Item1 is the count used
        /// in labels, Item2 to Item4 are shown as integers, and Item5 is shown through
        /// FormatSigned. Two columns are used only when the longer window counted more alerts than
        /// the recent one.
        /// </summary>
        private static List<TextRow> BuildStatsRows((int, int, int, int, double) recent, (int, int, int, int, double) longer,
            double scale, bool detailed)
        {
            List<TextRow> rows = new List<TextRow>();
            Color color = ThemeContext.GetCurrent().TextSecondary;
            bool twoColumns = longer.Item1 > recent.Item1;
            if (detailed)
            {
                // The muted header row labels the two columns with their counts, using the same
                // trailing layout as the rows below, so the headings sit above the values.
                if (twoColumns)
                    rows.Add(new TextRow
                    {
                        valueText = recent.Item1.ToString(Invariant) + Labels.R(),
                        trailingText = longer.Item1.ToString(Invariant) + Labels.R(),
                        isMuted = true
                    });
                // Four rows follow, each with the recent value and, in two-column mode, the longer
                // value.
                AddRow(Labels.Im(), FormatSigned(recent.Item5, scale), FormatSigned(longer.Item5, scale));
                AddRow(Labels.IN(), recent.Item2.ToString(Invariant), longer.Item2.ToString(Invariant));
                AddRow(Labels.In(), recent.Item3.ToString(Invariant), longer.Item3.ToString(Invariant));
                AddRow(Labels.IO(), recent.Item4.ToString(Invariant), longer.Item4.ToString(Invariant));
            }
            else
            {
                // The short form packs all four figures of a window into one row. A second row for
                // the longer window appears only in two-column mode.
                rows.Add(TextRow.Create(recent.Item1.ToString(Invariant) + Labels.R(),
                    Labels.Io() + FormatSigned(recent.Item5, scale) + Labels.IP() + recent.Item2.ToString(Invariant) +
                    Labels.Ip() + recent.Item3.ToString(Invariant) + Labels.IQ() + recent.Item4.ToString(Invariant), color));
                if (twoColumns)
                    rows.Add(TextRow.Create(longer.Item1.ToString(Invariant) + Labels.R(),
                        Labels.Io() + FormatSigned(longer.Item5, scale) + Labels.IP() + longer.Item2.ToString(Invariant) +
                        Labels.Ip() + longer.Item3.ToString(Invariant) + Labels.IQ() + longer.Item4.ToString(Invariant), color));
            }

            return rows;

            // Two-column rows use trailingText, which makes DrawRow place the first value 54 px
            // before the right edge and the second at the edge.
            void AddRow(string label, string first, string second)
            {
                rows.Add(twoColumns
                    ? new TextRow
                    {
                        labelText = label, valueText = first, trailingText = second, textColor = color
                    }
                    : TextRow.Create(label, first, color));
            }
        }

        /// <summary>
        /// Scales the value by scale, or by 1 when scale is not positive, and formats the magnitude
        /// with RoundingDigits(scale) decimals. The sign comes only from the prefix, which is
        /// chosen for positive, negative and zero values.
        /// </summary>
        private static string FormatSigned(double value, double scale)
        {
            double scaled = value * (scale > 0d ? scale : 1d);
            int digits = RoundingDigits(scale);
            return (scaled > 0d ? Labels.cd() : scaled < 0d ? Labels.aG() : Labels.G()) +
                   Math.Abs(scaled).ToString(Labels.aW() + digits.ToString(Invariant), Invariant);
        }

        /// <summary>
        /// Builds one row per trade: rank badge, price and label (plus merged labels), and the
        /// distance from LastRunTicks in raw units. The badge colour follows Kind: 3 down colour, 1
        /// or 2 neutral, 4 up colour, anything else primary text. The result is empty without a
        /// config, without trades or without a positive ScaleFactor.
        /// </summary>
        private static List<TextRow> BuildTradeRows(Graphics g, RectangleF bounds, IndicatorConfig config, List<Trade> trades, bool withNotes)
        {
            List<TextRow> rows = new List<TextRow>();
            if (config == null || trades == null || trades.Count == 0 || !(config.ScaleFactor > 0d)) return rows;
            foreach (Trade trade in trades)
            {
                string distance = Labels.G();
                if (config.LastRunTicks != long.MinValue)
                {
                    // delta is trade minus last. Example: price 1050 and last 1000 give 50 with
                    // the above-suffix, and 950 gives 50 with the below-suffix. Equal prices get a
                    // third label. Without a last run the distance stays Labels.G().
                    long delta = trade.Price - config.LastRunTicks;
                    distance = delta > 0L
                        ? delta.ToString(Invariant) + Labels.Ir()
                        : delta < 0L
                            ? (-delta).ToString(Invariant) + Labels.IR()
                            : Labels.Iq();
                }

                Color badgeColor = trade.Kind == 3
                    ? ThemeContext.ApplyCurrentContrast(config.DownColor)
                    : trade.Kind == 1 || trade.Kind == 2
                        ? ThemeContext.ApplyCurrentContrast(config.NeutralColor)
                        : trade.Kind == 4
                            ? ThemeContext.ApplyCurrentContrast(config.UpColor)
                            : ThemeContext.GetCurrent().TextPrimary;
                rows.Add(new TextRow
                {
                    badgeNumber = trade.Rank,
                    labelText = FormatPrice(config.ScaleFactor, trade.Price) + Labels.Fr() + trade.Label +
                                (string.IsNullOrEmpty(trade.MergedLabels)
                                    ? Labels.G()
                                    : Labels.aB() + trade.MergedLabels),
                    valueText = distance,
                    textColor = ThemeContext.GetCurrent().TextSecondary,
                    badgeColor = badgeColor
                });
                if (withNotes)
                {
                    // The wrap width is the panel width minus DrawRow's 6 px right margin and the
                    // 16 px indent these note rows use. At most two lines are made per
                    // description.
                    foreach (string line in WrapWords(g, trade.Description, SmallFont, bounds.Width - 6f - 16f, 2))
                        rows.Add(new TextRow
                        {
                            valueText = line, textColor = ThemeContext.GetCurrent().TextMuted, isFullLine = true, indent = 16f
                        });
                }
            }

            // Only the version with notes ends with the two muted footer lines.
            if (withNotes)
            {
                rows.Add(new TextRow
                {
                    valueText = Labels.IS(), textColor = ThemeContext.GetCurrent().TextMuted, isFullLine = true
                });
                rows.Add(new TextRow
                {
                    valueText = Labels.Is(), textColor = ThemeContext.GetCurrent().TextMuted, isFullLine = true
                });
            }

            return rows;
        }

        /// <summary>
        /// Greedily wraps words into at most maxLines lines. A break is only allowed while fewer
        /// than maxLines - 1 lines have been emitted, so the last line collects all remaining words
        /// without a width check and DrawRow later shortens it with an ellipsis. Example with
        /// maxLines 2: after the first break, every further word joins line two.
        /// </summary>
        private static List<string> WrapWords(Graphics g, string text, Font font, float maxWidth, int maxLines)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            string current = Labels.G();
            foreach (string word in text.Split(new[] { Labels.aB() }, StringSplitOptions.None))
            {
                string candidate = current.Length == 0 ? word : current + Labels.aB() + word;
                // current.Length != 0 keeps a too-wide first word from producing an empty line.
                // That word simply stays on its own line.
                if (current.Length != 0 && lines.Count < maxLines - 1
                                        && g.MeasureString(candidate, font).Width > maxWidth)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }

            if (current.Length > 0) lines.Add(current);
            return lines;
        }

        /// <summary>
        /// Draws a filled circle in the primary text colour with the number centred in the
        /// background colour. The extra 0.5 px nudges the text centre onto the circle's centre.
        /// </summary>
        private static void DrawBadge(Graphics g, float x, float y, int number)
        {
            SmoothingMode oldSmoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                using (SolidBrush fill = new SolidBrush(ThemeContext.GetCurrent().TextPrimary))
                {
                    g.FillEllipse(fill, x, y, BadgeSize, BadgeSize);
                }
            }
            finally
            {
                // Smoothing is restored before the text is drawn, so the number is rendered with
                // the caller's mode.
                g.SmoothingMode = oldSmoothing;
            }

            string text = number.ToString(Invariant);
            SizeF size = g.MeasureString(text, BadgeFont);
            using (SolidBrush brush = new SolidBrush(ThemeContext.GetCurrent().SurfaceBottom))
            {
                g.DrawString(text, BadgeFont, brush, x + (BadgeSize - size.Width) / 2f + 0.5f, y + (BadgeSize - size.Height) / 2f + 0.5f);
            }
        }

        /// <summary>
        /// Computes the level markers through LevelPlanner.BuildLevels. It returns an empty list
        /// when ShowLevelLabels is off, there is no config, LastRunTicks is unset or ScaleFactor is
        /// not positive. The result is reused when config and options are the same references and
        /// rate and mean are equal, so changes made inside the same config object are not seen
        /// until one of those keys changes.
        /// </summary>
        internal static List<Trade> LoadTrades(AnnotationItem item, IndicatorConfig config)
        {
            ChartOptions options = ChartOptions.Default;
            if (!(options.ShowLevelLabels && config != null && config.LastRunTicks != long.MinValue) || !(config.ScaleFactor > 0d))
                return new List<Trade>();
            // rate is used only when it is a positive number. Anything else becomes NaN.
            // double.Equals treats NaN as equal to NaN, so NaN keys still hit the cache.
            double rate = item?.Owner != null && !double.IsNaN(item.Owner.SmoothedRate) && item.Owner.SmoothedRate > 0d
                ? item.Owner.SmoothedRate
                : double.NaN;
            double mean = item?.Owner != null ? item.Owner.RecentMean : double.NaN;
            TradeCacheEntry cached = tradeCache;
            if (cached != null && ReferenceEquals(cached.config, config) && cached.rate.Equals(rate) &&
                cached.mean.Equals(mean) && ReferenceEquals(cached.options, options))
                return cached.trades;

            long minute = TimeSpan.TicksPerMinute;
            // The series fields are copied into parallel arrays because
            // LevelPlanner.SelectExtremes takes arrays.
            SeriesSnapshot[] series = config.Series ?? new SeriesSnapshot[0];
            long[] firstTicks = new long[series.Length];
            long[] firstValues = new long[series.Length];
            long[] lastTicks = new long[series.Length];
            double weighted = 0d;
            double weightSum = 0d;
            for (int i = 0; i < series.Length; i++)
            {
                firstTicks[i] = series[i].FirstTicks;
                firstValues[i] = series[i].FirstValue;
                lastTicks[i] = series[i].LastTicks;
                // Only series with positive Weight count. The sum of their Scale over the sum of
                // their Weight becomes SessionLowPrice, when ShowPriceLabels is on. Example: Scale
                // 3000 and 1000 with Weight 30 and 10 give 4000 / 40 = 100.
                if (series[i].Weight > 0f)
                {
                    weighted += series[i].Scale;
                    weightSum += series[i].Weight;
                }
            }

            // StartTicks is the planner's current time when positive. Otherwise the current UTC
            // clock is used, so results can differ between calls for the same config.
            long now = config.StartTicks > 0L ? config.StartTicks : DateTime.UtcNow.Ticks;
            LevelPlanner.PlannerSettings planner = new LevelPlanner.PlannerSettings
            {
                ReferencePrice = config.LastRunTicks,
                CurrentTicks = now,
                OpenLevelPrice = config.PeakTicks,
                LabelStyle = config.DecimalPlaces
            };
            if (weightSum > 0d && options.ShowPriceLabels) planner.SessionLowPrice = (long)Math.Round(weighted / weightSum);
            // Finds the first two complete alerts in array order. The first feeds the
            // previous/session/profile levels and the second the range levels.
            int firstIndex = -1;
            int secondIndex = -1;
            if (config.Alerts != null)
            {
                for (int i = 0; i < config.Alerts.Length; i++)
                    if (IsComplete(config.Alerts[i]))
                    {
                        if (firstIndex < 0) firstIndex = i;
                        else
                        {
                            secondIndex = i;
                            break;
                        }
                    }
            }

            if (firstIndex >= 0)
            {
                Bar first = config.Alerts[firstIndex];
                // The larger bound is always taken as high and the smaller as low, whatever order
                // the bounds are stored in.
                planner.PrevHighPrice = Math.Max(first.FirstBound, first.SecondBound);
                planner.PrevLowPrice = Math.Min(first.FirstBound, first.SecondBound);
                planner.SessionHighPrice = first.PeakLevel;
                planner.OpenPrice = first.StartTicks;
                planner.ClosePrice = config.ReferenceTicks;
                // ProfileLevels and ProfileVolumes are walked together up to the shorter length.
                // Only entries whose volume is positive count toward the range.
                if (first.ProfileLevels != null && first.ProfileVolumes != null && first.ProfileLevels.Length != 0)
                {
                    // Sentinels start at the extremes. If no profile entry has positive volume,
                    // highest stays below lowest and the month levels are left unset.
                    long lowest = long.MaxValue;
                    long highest = long.MinValue;
                    int levelStep = Math.Max(1, first.LevelStep);
                    for (int i = 0; i < first.ProfileLevels.Length && i < first.ProfileVolumes.Length; i++)
                        if (first.ProfileVolumes[i] > 0f)
                        {
                            lowest = Math.Min(lowest, first.ProfileLevels[i]);
                            // Each level covers LevelStep values, so its top is level + step - 1.
                            // Level 100 with step 5 reaches 104. A step below 1 counts as 1.
                            highest = Math.Max(highest, first.ProfileLevels[i] + levelStep - 1L);
                        }

                    if (highest >= lowest)
                    {
                        planner.MonthHighPrice = highest;
                        planner.MonthLowPrice = lowest;
                    }
                }
            }

            // Without a second complete alert the range levels stay at their defaults.
            if (secondIndex >= 0)
            {
                Bar second = config.Alerts[secondIndex];
                planner.RangeHighPrice = Math.Max(second.FirstBound, second.SecondBound);
                planner.RangeMidPrice = Math.Min(second.FirstBound, second.SecondBound);
                planner.RangeLowPrice = second.PeakLevel;
            }

            // Both week and month extremes come from the full series. The returned start times are
            // moved one minute later before they are handed to the planner.
            if (series.Length != 0)
            {
                LevelPlanner.SelectExtremes(firstTicks, firstValues, lastTicks, long.MinValue, long.MaxValue,
                    out long weekHigh, out long weekStart, out long weekLow, out long monthStart);
                planner.WeekHighPrice = weekHigh;
                planner.WeekStartTicks = weekStart + minute;
                planner.WeekLowPrice = weekLow;
                planner.MonthStartTicks = monthStart + minute;
                // Pre-market extremes are limited to ticks up to ReferenceTicks, and are only
                // computed when that time is set and already reached.
                if (config.ReferenceTicks > 0L && now >= config.ReferenceTicks)
                {
                    LevelPlanner.SelectExtremes(firstTicks, firstValues, lastTicks, long.MinValue, config.ReferenceTicks,
                        out long preHigh, out long _, out long preLow, out long _);
                    planner.PreMarketHighPrice = preHigh;
                    planner.PreMarketLowPrice = preLow;
                }
            }

            LevelPlanner.ComputeStepBounds(mean, rate, out long tolerance, out long clusterGap);
            planner.MergeTolerance = tolerance;
            planner.ClusterGap = clusterGap;
            // LineWidth is clamped to 3..6 as the level cap. Example: 10 gives 6 and 1 gives 3.
            planner.MaxLevels = Math.Max(3, Math.Min(6, options.LineWidth));
            // Each display option that is off makes the planner skip its group of levels.
            planner.SkipPreMarket = !options.ShowSessions;
            planner.SkipMonthLevels = !options.ShowSessionLabels;
            planner.SkipWeekLevels = !options.ShowAlerts;
            planner.SkipRangeLevels = !options.ShowAlertLabels;
            List<Trade> levels = LevelPlanner.BuildLevels(planner);
            // A new entry object is written instead of the old one being updated, so a concurrent
            // reader sees either the whole old entry or the whole new one.
            tradeCache = new TradeCacheEntry
            {
                config = config,
                rate = rate,
                mean = mean,
                trades = levels,
                options = options
            };
            return levels;
        }

        private static bool IsAtLevel(double value, long level, double scale)
            => !double.IsNaN(value) && scale > 0d && level != long.MinValue &&
               Math.Abs(value / scale - level) < 0.5;

        /// <summary>
        /// Draws an optional rule at y and the title 5 px below it, and returns the height used:
        /// that offset plus the header font height plus 2 px.
        /// </summary>
        private static float DrawSectionTitle(Graphics g, string title, RectangleF bounds, float y, bool withRule)
        {
            float offset = 0f;
            if (withRule)
            {
                using (Pen rule = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
                {
                    g.DrawLine(rule, bounds.X, y, bounds.Right - 6f, y);
                }

                offset = 5f;
            }

            DrawText(g, title, HeaderFont, ThemeContext.GetCurrent().TextMuted, bounds.X, y + offset);
            return offset + HeaderFont.GetHeight(g) + 2f;
        }

        /// <summary>
        /// Joins up to two parts, the smoothed rate and the latest pattern, into one bold line.
        /// Parts are dropped from the end while the text is too wide. The first part is kept even
        /// if it alone does not fit.
        /// </summary>
        private static void DrawSummaryLine(Graphics g, RectangleF bounds, AnnotationItem item, IndicatorConfig config)
        {
            List<string> parts = new List<string>();
            Color color = ThemeContext.GetCurrent().TextSecondary;
            AnalysisResult analysis = ChartOptions.Default.ShowLevels ? item?.Owner : null;
            if (analysis != null && !double.IsNaN(analysis.SmoothedRate))
                parts.Add(Labels.hy() + Indicator18.Indicator18.FormatRate(analysis.SmoothedRate) +
                          (double.IsNaN(analysis.SignalToNoise)
                              ? Labels.G()
                              : Labels.hZ() + analysis.SignalToNoise.ToString(Labels.cI(), Invariant)));
            List<(Bar, CandlePattern)> patterns = CandlePatterns.ListPatterns(config?.Alerts, 5);
            if (patterns.Count > 0)
                parts.Add((IsLatestAlertCurrent(config) ? Labels.It() : Labels.IT()) + CandlePatterns.DescribeShape(patterns[patterns.Count - 1].Item2));
            string text = string.Join(Labels.bS(), parts);
            while (parts.Count > 1 && g.MeasureString(text, BoldFont).Width > bounds.Width)
            {
                parts.RemoveAt(parts.Count - 1);
                text = string.Join(Labels.bS(), parts);
            }

            DrawText(g, text, BoldFont, color, bounds.X, bounds.Y);
        }

        /// <summary>
        /// Lays out the chart and draws it. A left area holds the last sessions, an optional right
        /// area holds the timeline, the price axis sits at the right, and a time axis and legend
        /// run along the bottom. All prices map to y through ValueToY over [minValue, maxValue]. It
        /// returns null when there is no config, the plot is too small or no price range can be
        /// formed.
        /// </summary>
        private static PriceScale DrawChart(Graphics g, RectangleF bounds, AnnotationItem item, IndicatorConfig config, long nowTicks, DrawSettings settings, bool wide,
            OverlayOptions overlay, int rightInset, List<Trade> trades)
        {
            bool compactAxis = false;
            float sideWidth = !compactAxis ? 0f : wide ? SideAxisWidth : 170f;
            // The axis width is measured from the widest label the axis may show.
            float axisWidth = compactAxis ? 0f : MeasureAxisWidth(g, config);
            float smallHeight = SmallFont.GetHeight(g);
            float boldHeight = BoldFont.GetHeight(g);
            // Bands appear by height: captions at 300 px or more, the time axis at 150 px and the
            // legend at 260 px. Example: 320 px gets all three, and 200 px gets only the time
            // axis.
            bool showCaptions = bounds.Height >= 300f;
            float titleHeight = showCaptions ? smallHeight + 5f : 0f;
            float captionHeight = showCaptions ? boldHeight + smallHeight + 5f : 0f;
            float timeAxisHeight = bounds.Height >= 150f ? 14f : 0f;
            float legendHeight = bounds.Height >= 260f ? 16f : 0f;
            float plotBottom = bounds.Bottom - timeAxisHeight - legendHeight;
            float plotTop = bounds.Y + titleHeight + captionHeight;
            // The axis may extend 6 px past the chart rectangle's right edge and is pulled left by
            // rightInset. The plot ends 6 px before the axis.
            float axisRight = bounds.Right + 6f - Math.Max(0, rightInset);
            RectangleF axisRect = RectangleF.FromLTRB(axisRight - Math.Max(sideWidth, axisWidth), plotTop, axisRight, plotBottom + timeAxisHeight);
            RectangleF plotRect = RectangleF.FromLTRB(bounds.X, plotTop, axisRect.X - 6f, plotBottom);
            if (config == null)
            {
                DrawText(g, Labels.IU(), NormalFont, ThemeContext.GetCurrent().TextSecondary, bounds.X, bounds.Y + 4f);
                return null;
            }

            // A plot under 120 px wide or 30 px high returns null after only the background and
            // header were drawn.
            if (plotRect.Width < 120f || plotRect.Height < 30f)
                return null;
            long minute = TimeSpan.TicksPerMinute;
            SeriesSnapshot[] series = config.Series ?? new SeriesSnapshot[0];
            // sessionStart is EndTicks floored to a whole minute. Example: 10 min 30 s becomes 10
            // min. It is 0 when EndTicks is not positive.
            long sessionStart = config.EndTicks > 0L ? config.EndTicks - config.EndTicks % minute : 0L;
            // The timeline needs series data and a session start. Without them the session columns
            // take the whole plot width.
            bool hasSeries = series.Length != 0 && sessionStart > 0L;
            long seriesLow = long.MaxValue;
            long seriesHigh = long.MinValue;
            foreach (SeriesSnapshot snapshot in series)
            {
                // The series range takes the lowest LastTicks and the highest FirstValue. These
                // are the same fields the timeline puts into each candle's Low and High.
                if (snapshot.LastTicks < seriesLow) seriesLow = snapshot.LastTicks;
                if (snapshot.FirstValue > seriesHigh) seriesHigh = snapshot.FirstValue;
            }

            List<long> rangeValues = new List<long>(8);
            if (seriesHigh >= seriesLow)
            {
                rangeValues.Add(seriesLow);
                rangeValues.Add(seriesHigh);
            }

            if (ChartData.TryGetRange(config.Markers, sessionStart, out long markerLow, out long markerHigh, Math.Max(1, config.HistoryLength), config.SampleTicks))
            {
                rangeValues.Add(markerLow);
                rangeValues.Add(markerHigh);
            }

            long lastRun = config.LastRunTicks;
            if (lastRun != long.MinValue) rangeValues.Add(lastRun);
            long minValue;
            long maxValue;
            // The price range combines the series extremes, the marker range and the last run. If
            // ChartData finds no usable range, Notes or emptyMessage is shown instead.
            if (!ChartData.TryGetPaddedRange(rangeValues, out minValue, out maxValue))
            {
                DrawText(g, string.IsNullOrEmpty(config.Notes) ? emptyMessage : config.Notes, NormalFont,
                    ThemeContext.GetCurrent().TextMuted, plotRect.X, plotRect.Y + 4f);
                return null;
            }

            // step is a nice value near 1/40 of the range, at least 1. The range is widened
            // outward to multiples of it. Example: with step 5, 1003..1097 becomes 1000..1100.
            long step = Math.Max(1L, (long)ChartData.NiceStep(Math.Max(1d, (maxValue - minValue) / 40d)));
            minValue = FloorToStep(minValue);
            maxValue = CeilToStep(maxValue);
            // span counts levels inclusively, so 1000..1100 gives 101 and every integer level gets
            // an equal band of pixels.
            long span = maxValue - minValue + 1L;
            // With a timeline, the left area gets up to 60% of the plot but leaves at least 300 px
            // on the right, and is never under 140 px. Example: 800 px gives min(480, 500) = 480,
            // and 400 px gives min(240, 100), raised to 140.
            float leftWidth = hasSeries
                ? Math.Max(140f, Math.Min(plotRect.Width * 0.6f, plotRect.Width - 300f))
                : plotRect.Width;
            RectangleF leftRect = new RectangleF(plotRect.X, plotRect.Y, leftWidth, plotRect.Height);
            RectangleF rightRect = RectangleF.FromLTRB(leftRect.Right + 10f, plotRect.Y, plotRect.Right,
                plotRect.Bottom);
            // Candle colours come from the annotation item after the contrast adjustment, or from
            // theme accents when there is no item.
            Color upColor = item != null ? ThemeContext.ApplyCurrentContrast(item.FillColor) : ThemeContext.GetCurrent().Accent;
            Color downColor = item != null ? ThemeContext.ApplyCurrentContrast(item.TextColor) : ThemeContext.GetCurrent().Hot;
            List<long> gridLines = BuildGridLines(minValue, maxValue, plotRect.Height, Math.Max(MinGridSpacing, 2.4f * smallHeight));
            using (Pen gridPen = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 90), 1f))
            {
                foreach (long level in gridLines)
                {
                    // Rounding y to a whole pixel keeps 1 px lines sharp while smoothing is off.
                    // The same Floor(y + 0.5) pattern is used for every horizontal level line.
                    float y = (float)Math.Floor(ValueToY(level) + 0.5f);
                    g.DrawLine(gridPen, plotRect.X, y, plotRect.Right, y);
                }
            }

            // excludeCurrent is hasSeries, so bars from the current session are left out of the
            // columns when the timeline shows them. Dates under the columns need the time axis
            // band.
            DrawSessions(g, leftRect, showCaptions ? new RectangleF(leftRect.X, bounds.Y + titleHeight, leftRect.Width, captionHeight) : RectangleF.Empty,
                config, sessionStart, minValue, maxValue, ValueToY, hasSeries, timeAxisHeight > 0f, upColor, downColor, out string intervalLabel, out int sessionCount);
            // Without a timeline every time maps to the right area's left edge. DrawTimeline
            // replaces this mapping when series exist.
            Func<long, float> timeToX = _ => rightRect.X;
            int bucketMinutes = 1;
            RectangleF timelineRect = rightRect;
            long timelineEnd = nowTicks;
            double lastAverage = double.NaN;
            if (hasSeries)
            {
                timeToX = DrawTimeline(g, rightRect, config, sessionStart, nowTicks, minValue, maxValue, ValueToY, upColor, downColor, out bucketMinutes, out timelineRect,
                    out timelineEnd, out lastAverage);
                using (Pen divider = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
                {
                    g.DrawLine(divider, leftRect.Right + 5f, bounds.Y, leftRect.Right + 5f, plotRect.Bottom + timeAxisHeight);
                }
            }
            else
            {
                // Without series, a note is drawn at the top left of the plot on a 220-alpha box,
                // cut to the plot width minus 12 px.
                string note = Ellipsize(g, !string.IsNullOrEmpty(config.Notes) ? config.Notes : Labels.Iu(),
                    SmallFont, plotRect.Width - 12f);
                SizeF noteSize = g.MeasureString(note, SmallFont);
                float noteY = plotRect.Y + 2f;
                using (SolidBrush noteBack = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().SurfaceBottom, 220)))
                {
                    g.FillRectangle(noteBack, plotRect.X + 2f, noteY - 1f,
                        noteSize.Width + 4f, noteSize.Height + 2f);
                }

                DrawText(g, note, SmallFont, ThemeContext.GetCurrent().TextSecondary, plotRect.X + 4f, noteY);
            }

            if (showCaptions)
            {
                // The left caption uses the number of drawn sessions, or 5 when there are none.
                DrawTitle(g,
                    Labels.hu() + (sessionCount > 0 ? sessionCount : 5).ToString(Invariant) +
                    Labels.hV(),
                    (intervalLabel.Length > 0 ? intervalLabel + Labels.IV() : Labels.G()) +
                    Labels.Iv(), leftRect.X, bounds.Y, leftRect.Width);
                if (hasSeries)
                    DrawTitle(g, Labels.IW(), FormatInterval(bucketMinutes) + Labels.Iw() + BuildTimelineSuffix(config), rightRect.X,
                        bounds.Y, rightRect.Width);
            }

            List<Annotation> annotations = new List<Annotation>();
            // Only Alerts[0] is used here. If that element is incomplete, no alert lines or labels
            // are added, even when later alerts are complete.
            Bar firstAlert = (config.Alerts?.Length ?? 0) == 0 ? default(Bar) : config.Alerts[0];
            bool hasAlert = (config.Alerts?.Length ?? 0) != 0 && IsComplete(firstAlert);
            if (hasAlert && hasSeries)
            {
                // Dashed bound lines in the neutral colour and the PeakLevel line in the down
                // colour run only across the timeline. The session columns draw their own zone
                // markings.
                long high = Math.Max(firstAlert.FirstBound, firstAlert.SecondBound);
                long low = Math.Min(firstAlert.FirstBound, firstAlert.SecondBound);
                using (Pen levelPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.NeutralColor), 200), 1f)
                       {
                           DashStyle = DashStyle.Dash
                       })
                using (Pen midPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.DownColor), 220), 1f)
                       {
                           DashStyle = DashStyle.Dash
                       })
                {
                    foreach (long price in new[] { high, low })
                    {
                        if (price >= minValue && price <= maxValue)
                        {
                            float y = (float)Math.Floor(ValueToY(price) + .5f);
                            g.DrawLine(levelPen, rightRect.X, y, plotRect.Right, y);
                        }
                    }

                    if (firstAlert.PeakLevel != long.MinValue && firstAlert.PeakLevel >= minValue && firstAlert.PeakLevel <= maxValue)
                    {
                        float midY = (float)Math.Floor(ValueToY(firstAlert.PeakLevel) + .5f);
                        g.DrawLine(midPen, rightRect.X, midY, plotRect.Right, midY);
                    }
                }
            }

            // Axis labels for the first alert: both bounds as Kind 8 and PeakLevel, when set, as
            // Kind 11. Kind picks the label colours in DrawAxisLabels.
            if (hasAlert && !compactAxis)
            {
                annotations.Add(new Annotation
                {
                    Price = Math.Max(firstAlert.FirstBound, firstAlert.SecondBound),
                    Priority = 2,
                    Kind = 8,
                    Text = Labels.IX() + FormatPrice(config.ScaleFactor, Math.Max(firstAlert.FirstBound, firstAlert.SecondBound))
                });
                annotations.Add(new Annotation
                {
                    Price = Math.Min(firstAlert.FirstBound, firstAlert.SecondBound),
                    Priority = 2,
                    Kind = 8,
                    Text = Labels.Ix() + FormatPrice(config.ScaleFactor, Math.Min(firstAlert.FirstBound, firstAlert.SecondBound))
                });
                if (firstAlert.PeakLevel != long.MinValue)
                    annotations.Add(new Annotation
                    {
                        Price = firstAlert.PeakLevel,
                        Priority = 3,
                        Kind = 11,
                        Text = Labels.IY() + FormatPrice(config.ScaleFactor, firstAlert.PeakLevel)
                    });
            }

            // The running average's last value becomes a Kind 10 label, rounded to a whole raw
            // price.
            if (!compactAxis && !double.IsNaN(lastAverage) && config.ScaleFactor > 0d && ChartOptions.Default.ShowPriceLabels)
                annotations.Add(new Annotation
                {
                    Price = (long)Math.Round(lastAverage),
                    Priority = 2, Kind = 10,
                    Text = Labels.Iy() + FormatPrice(config.ScaleFactor, (long)Math.Round(lastAverage))
                });
            // Trades of Kind 1 to 4 add no label of their own. Instead their number goes as a
            // badge onto the label already added with the matching kind and price.
            if (trades != null)
                foreach (Trade trade in trades)
                {
                    // Kinds 1 to 4 only add a badge to an existing label with the same kind and
                    // price. If no label matches, that trade shows no badge on the axis.
                    bool isLevel = trade.Kind == 1 || trade.Kind == 2 || trade.Kind == 3 || trade.Kind == 4;
                    if (isLevel)
                    {
                        // Kind 3 pairs with kind 11 (DownColor), 4 with kind 10 (UpColor), and 1 or
                        // 2 with kind 8 (NeutralColor). These are the same colours BuildTradeRows
                        // gives the badges and the same cases DrawAxisLabels colours. Keep all
                        // three in step.
                        int kind = trade.Kind == 3 ? 11 : trade.Kind == 4 ? 10 : 8;
                        for (int i = 0; i < annotations.Count; i++)
                            if (annotations[i].Kind == kind && annotations[i].Price == trade.Price)
                            {
                                Annotation existing = annotations[i];
                                existing.Badge = trade.Rank;
                                annotations[i] = existing;
                                break;
                            }
                    }
                    else
                    {
                        // Other trades get a dotted line across the timeline when in range, and
                        // always a Kind 12 label with the rank badge and short label.
                        if (hasSeries && trade.Price >= minValue && trade.Price <= maxValue)
                        {
                            using (Pen dotPen = new Pen(WithAlpha(ThemeContext.GetCurrent().TextSecondary, 125), 1f) { DashStyle = DashStyle.Dot })
                            {
                                float tradeY = (float)Math.Floor(ValueToY(trade.Price) + .5f);
                                g.DrawLine(dotPen, rightRect.X, tradeY, plotRect.Right, tradeY);
                            }
                        }

                        if (!compactAxis)
                            annotations.Add(new Annotation
                            {
                                Price = trade.Price,
                                Priority = 3,
                                Kind = 12,
                                Badge = trade.Rank,
                                Text = trade.ShortLabel + Labels.cb() + FormatPrice(config.ScaleFactor, trade.Price)
                            });
                    }
                }

            // The last run gets a dotted line across the whole plot up to the axis, and its label
            // is pinned.
            if (lastRun != long.MinValue && lastRun >= minValue && lastRun <= maxValue)
            {
                float lastY = (float)Math.Floor(ValueToY(lastRun) + .5f);
                using (Pen lastPen = new Pen(WithAlpha(ThemeContext.GetCurrent().TextPrimary, 188), 1f) { DashStyle = DashStyle.Dot })
                {
                    g.DrawLine(lastPen, plotRect.X, lastY, axisRect.X, lastY);
                }

                // Priority 0 lets DrawAxisLabels pick this label as the anchor that the other
                // labels are laid out around.
                annotations.Add(new Annotation { Price = lastRun, Priority = 0, Kind = 0, Pinned = true, Text = FormatPrice(config.ScaleFactor, lastRun) });
            }

            DrawAxisLabels(g, axisRect, plotRect, gridLines, annotations, minValue, maxValue, ValueToY, config.ScaleFactor, lastRun, upColor, downColor, config);
            // The overlay marker is drawn only when it is enabled and both its Price and
            // ScaleFactor are positive.
            if (overlay.Visible && overlay.Price > 0L && config.ScaleFactor > 0d)
                DrawOverlayMarker(g, plotRect, axisRect, overlay, minValue, maxValue,
                    ValueToY, config.ScaleFactor);
            if (timeAxisHeight > 0f && hasSeries)
            {
                // The time tick spacing is the first candidate that puts ticks at least 70 px
                // apart, else 360 minutes. Example: 600 px over 480 minutes is 1.25 px/min, so 10
                // gives 12.5 px and 60 gives 75 px, and 60 is chosen.
                double pixelsPerMinute = timelineRect.Width /
                                         Math.Max(1d, (double)(timelineEnd - sessionStart) / minute);
                int tickMinutes = 360;
                foreach (int candidate in new[] { 10, 15, 30, 60, 120, 180, 240, 360 })
                    if (candidate * pixelsPerMinute >= 70d)
                    {
                        tickMinutes = candidate;
                        break;
                    }

                DateTime local = new DateTime(sessionStart, DateTimeKind.Utc).ToLocalTime();
                // The first tick is the session start's local time rounded up to a multiple of
                // tickMinutes since local midnight. Example: 09:47 with 15-minute ticks starts at
                // 10:00.
                DateTime tick = local.Date.AddMinutes(Math.Ceiling((local - local.Date).TotalMinutes / tickMinutes) * tickMinutes);
                using (SolidBrush tickBrush = new SolidBrush(ThemeContext.GetCurrent().TextMuted))
                using (Pen tickPen = new Pen(WithAlpha(ThemeContext.GetCurrent().TextMuted, 79), 1f))
                {
                    // At most 200 ticks are drawn. The loop ends at the first label that would
                    // pass the timeline's right edge and skips labels that would start left of it.
                    for (int i = 0; i < 200; i++, tick = tick.AddMinutes(tickMinutes))
                    {
                        // The local tick is converted back to UTC ticks because the timeline maps
                        // the UTC-based sessionStart.
                        float x = timeToX(tick.ToUniversalTime().Ticks);
                        string text = tick.ToString(Labels.bq(), Invariant);
                        float textWidth = g.MeasureString(text, SmallFont).Width;
                        if (x + textWidth / 2f > timelineRect.Right + 2f) break;
                        if (x - textWidth / 2f < timelineRect.X) continue;
                        g.DrawLine(tickPen, x, plotRect.Bottom, x, plotRect.Bottom + 3f);
                        g.DrawString(text, SmallFont, tickBrush, x - textWidth / 2f, plotRect.Bottom + 2f);
                    }
                }
            }

            // tradeMode is 0 with no trades, which removes the badge legend item, 2 for the wide
            // layout and 1 otherwise.
            if (legendHeight > 0f)
                DrawLegend(g, bounds.X, bounds.Bottom - legendHeight + 2f, bounds.Right - bounds.X - 6f, upColor, downColor, config,
                    trades == null || trades.Count == 0 ? 0 : wide ? 2 : 1);
            // Bounds spans the plot and the axis. The other fields take the plot bottom, the plot
            // height, the padded range and span.
            PriceScale result = new PriceScale();
            result.Bounds = RectangleF.FromLTRB(plotRect.X, plotRect.Y, axisRect.Right, plotRect.Bottom);
            result.TopPrice = plotRect.Bottom;
            result.PixelHeight = plotRect.Height;
            result.MinIndex = minValue;
            result.MaxIndex = maxValue;
            result.BarsPerUnit = span;
            return result;

            // The double modulo gives a non-negative remainder, so negative prices floor downward.
            // Example: -7 with step 5: -7 % 5 = -2, (−2 + 5) % 5 = 3, and the result is -10.
            long FloorToStep(long raw) => raw - (raw % step + step) % step;

            // Rounds up to the next multiple of step and leaves exact multiples unchanged.
            // Example: 1097 with step 5 has remainder 2 and becomes 1100, and -7 has remainder 3
            // and becomes -5.
            long CeilToStep(long raw)
            {
                long remainder = (raw % step + step) % step;
                return remainder == 0L ? raw : raw + (step - remainder);
            }

            // Maps a price to the centre of its level band, which is why 0.5 is added. Example:
            // minValue 1000, span 101 and a 404 px plot give 4 px per level, so 1000 maps to 2 px
            // above the bottom.
            float ValueToY(double priceValue) => (float)(plotRect.Bottom - (priceValue - minValue + 0.5) / span * plotRect.Height);
        }

        /// <summary>
        /// Complete means both bounds are set (not long.MinValue) and EndTicks is greater than
        /// StartTicks.
        /// </summary>
        internal static bool IsComplete(Bar bar) => bar.FirstBound != long.MinValue && bar.SecondBound != long.MinValue && bar.EndTicks > bar.StartTicks;

        /// <summary>
        /// The zone colour is the highlight colour after the contrast adjustment. A translucent
        /// highlight keeps its alpha, and an opaque one gets HighlightAlpha. When the highlight is
        /// empty, the neutral colour at alpha 165 is used, and a fixed grey-blue when there is no
        /// config.
        /// </summary>
        private static Color GetZoneColor(IndicatorConfig config)
        {
            if (config == null || ThemeContext.ApplyCurrentContrast(config.HighlightColor).IsEmpty)
                return WithAlpha(config != null ? ThemeContext.ApplyCurrentContrast(config.NeutralColor) : Color.FromArgb(150, 170, 200), 165);
            Color highlight = ThemeContext.ApplyCurrentContrast(config.HighlightColor);
            return highlight.A < 255 ? highlight : WithAlpha(highlight, HighlightAlpha);
        }

        private static Color GetMutedBarColor() => WithAlpha(ThemeContext.GetCurrent().TextSubtle, MutedAlpha);

        /// <summary>
        /// Axis width comes from the widest price it may show: LastRunTicks and the larger bound of
        /// each complete alert. It is formatted, then measured with each label prefix in the
        /// small font plus 12 + 2 px for a badge.
        /// </summary>
        private static float MeasureAxisWidth(Graphics g, IndicatorConfig config)
        {
            if (config == null || !(config.ScaleFactor > 0d)) return MinLabelWidth;
            long widest = config.LastRunTicks != long.MinValue ? Math.Abs(config.LastRunTicks) : 0L;
            if (config.Alerts != null)
                foreach (Bar alert in config.Alerts)
                    if (IsComplete(alert)) widest = Math.Max(widest, Math.Max(Math.Abs(alert.FirstBound), Math.Abs(alert.SecondBound)));
            string sample = FormatPrice(config.ScaleFactor, widest);
            float width = g.MeasureString(sample, BoldFont).Width;
            foreach (string prefix in new[]
                     {
                         Labels.IX(), Labels.IY(), Labels.Ix(), Labels.Iy(), Labels.IZ(), Labels.Iz(),
                         Labels.iA(), Labels.ia(), Labels.iB(), Labels.ib()
                     })
                width = Math.Max(width, g.MeasureString(prefix + sample, SmallFont).Width + BadgeSize + 2f);
            // Adds 10 px padding after rounding up, then clamps to 74..124. Example: a widest
            // measure of 95.3 gives 96 + 10 = 106.
            return Math.Max(MinLabelWidth, Math.Min(124f, (float)Math.Ceiling(width) + 10f));
        }

        /// <summary>
        /// Chooses a grid step so lines are at least spacing pixels apart. rawStep is the number of
        /// levels covered by spacing pixels. Example: 101 levels over 404 px with 30 px spacing
        /// gives 7.5. If NiceStep rounds below rawStep, it is asked again with a slightly larger
        /// input so the step goes up.
        /// </summary>
        private static List<long> BuildGridLines(long minValue, long maxValue, float height, float spacing)
        {
            List<long> lines = new List<long>();
            long range = Math.Max(1L, maxValue - minValue + 1L);
            double rawStep = spacing * range / Math.Max(1f, height);
            long step = Math.Max(1L, (long)ChartData.NiceStep(Math.Max(1d, rawStep)));
            if (step < rawStep) step = (long)ChartData.NiceStep(step * 1.01 + 1.0);
            // The first line is the smallest multiple of step not below minValue, with the
            // remainder kept non-negative for negative values. Example: minValue 1003 and step 10
            // start at 1010. At most 200 lines are produced.
            for (long level = minValue + ((step - minValue % step) % step + step) % step; level <= maxValue && lines.Count < 200; level += step) lines.Add(level);
            return lines;
        }

        /// <summary>
        /// The subtitle is drawn only when more than 30 px remain after the title and a 10 px gap.
        /// It is then cut to fit that space.
        /// </summary>
        private static void DrawTitle(Graphics g, string title, string subtitle, float x, float y, float width)
        {
            float titleWidth = DrawText(g, title, HeaderFont, ThemeContext.GetCurrent().TextSecondary, x, y);
            if (!string.IsNullOrEmpty(subtitle) && width - titleWidth - 10f > 30f)
                DrawText(g, Ellipsize(g, subtitle, SmallFont, width - titleWidth - 10f), SmallFont, ThemeContext.GetCurrent().TextMuted, x + titleWidth + 8f, y + 1f);
        }

        /// <summary>
        /// Draws the last sessions as equal columns, each with its bars resampled to a shared
        /// bucket size. The first complete alert starting in a column shades its time span and
        /// zone, and the next complete alert's bounds are drawn as dashed lines. Bars, session
        /// ranges and VWAP lines are cached per config, sessionStart and excludeCurrent. The
        /// resampled buckets are rebuilt only when the bucket size changes. Captions and dates are
        /// drawn after the clip is restored.
        /// </summary>
        private static void DrawSessions(Graphics g, RectangleF area, RectangleF captionArea, IndicatorConfig config, long sessionStart, long minValue,
            long maxValue, Func<double, float> valueToY, bool excludeCurrent, bool drawDates, Color upColor, Color downColor, out string intervalLabel,
            out int sessionCount)
        {
            long bucketTicks = 0L;
            float pixelsPerBucket = 0f;
            intervalLabel = Labels.G();
            sessionCount = 0;
            long minute = TimeSpan.TicksPerMinute;
            int barMinutes = Math.Max(1, config.HistoryLength);
            BarCacheEntry cache = barCache;
            // The cache is rebuilt when the config reference, sessionStart or excludeCurrent
            // differs from the stored entry.
            if (!(cache != null && ReferenceEquals(cache.config, config) && cache.sessionStart == sessionStart) || cache.excludeCurrent != excludeCurrent)
            {
                long startTicks = ChartData.FindStart(config.Markers, sessionStart, config.SampleTicks, barMinutes);
                List<Marker> bars = new List<Marker>();
                foreach (Marker bar in config.Markers)
                {
                    if (bar.Ticks < startTicks) continue;
                    // With excludeCurrent, bars at or after sessionStart are left out because the
                    // timeline shows them.
                    if (excludeCurrent && bar.Ticks >= sessionStart) continue;
                    bars.Add(bar);
                }

                List<(int, int)> ranges = ChartData.GroupByBoundaries(bars, config.SampleTicks, barMinutes);
                // Only the last five session ranges are kept, so there are at most five columns.
                if (ranges.Count > 5) ranges.RemoveRange(0, ranges.Count - 5);
                List<double[]> vwaps = new List<double[]>(ranges.Count);
                foreach ((int first, int end) in ranges)
                    vwaps.Add(ChartData.ComputeVwap(bars, first, end));
                cache = new BarCacheEntry
                {
                    config = config,
                    sessionStart = sessionStart,
                    excludeCurrent = excludeCurrent,
                    points = bars,
                    ranges = ranges,
                    vwaps = vwaps
                };
                barCache = cache;
            }

            // No sessions means a muted message and sessionCount 0. DrawChart's title then falls
            // back to 5.
            if (cache.ranges.Count == 0)
            {
                DrawText(g, Labels.iC(), SmallFont, ThemeContext.GetCurrent().TextMuted, area.X + 2f, area.Y + 2f);
                return;
            }

            int count = cache.ranges.Count;
            sessionCount = count;
            // Columns share the area equally. Each column's alert is searched from the start of
            // the array, and the next alert is the following complete one.
            float columnWidth = area.Width / count;
            int[] alertIndex = new int[count];
            int[] nextAlertIndex = new int[count];
            bool anyAlert = false;
            for (int column = 0; column < count; column++)
            {
                (int first, int end) = cache.ranges[column];
                long from = cache.points[first].Ticks;
                // A column runs from its first bar's time to one bar length past its last bar. Its
                // alert is the first complete one whose StartTicks falls in that half-open range.
                long to = cache.points[end - 1].Ticks + barMinutes * minute;
                alertIndex[column] = -1;
                nextAlertIndex[column] = -1;
                for (int i = 0; config.Alerts != null && i < config.Alerts.Length; i++)
                    if (config.Alerts[i].StartTicks >= from && config.Alerts[i].StartTicks < to && IsComplete(config.Alerts[i]))
                    {
                        alertIndex[column] = i;
                        break;
                    }

                if (alertIndex[column] >= 0)
                {
                    anyAlert = true;
                    int next = alertIndex[column] + 1;
                    while (next < config.Alerts.Length && !IsComplete(config.Alerts[next])) next++;
                    if (next < config.Alerts.Length) nextAlertIndex[column] = next;
                }
            }

            // A volume profile takes 30% of each column, but only when some column has an alert
            // and columns are at least 110 px wide.
            float profileRatio = anyAlert && columnWidth >= 110f ? 0.3f : 0f;
            // The candle area is the rest of the column, minus 6 px with a profile or 12 px
            // without. Example: a 200 px column with a profile gives 140 - 6 = 134 px, and a 100
            // px column without gives 88 px.
            float candleWidth = columnWidth * (1f - profileRatio) - (profileRatio > 0f ? 6f : 12f);
            int maxBars = 1;
            foreach ((int first, int end) in cache.ranges)
                maxBars = Math.Max(maxBars, end - first);
            // The bucket size is picked from 1, 2, 4 or 8 bar lengths so the longest session fits
            // the candle width.
            int[] steps = { barMinutes, 2 * barMinutes, 4 * barMinutes, 8 * barMinutes };
            int bucketMinutes = ChartData.PickStep((double)maxBars * barMinutes, candleWidth, 5f, steps);
            // The cached entry is updated in place here, so a later call with the same key reuses
            // these buckets while the bucket size stays the same.
            if (cache.lastBucket != bucketMinutes || cache.buckets == null)
            {
                List<List<Marker>> buckets = new List<List<Marker>>(count);
                int maxPerRow = 1;
                foreach ((int first, int end) in cache.ranges)
                {
                    List<Marker> resampled = ChartData.Resample(cache.points, first, end, bucketMinutes * minute);
                    buckets.Add(resampled);
                    if (resampled.Count > 0)
                        maxPerRow = Math.Max(maxPerRow, (int)((resampled[resampled.Count - 1].Ticks - resampled[0].Ticks) / (bucketMinutes * minute)) + 1);
                }

                cache.buckets = buckets;
                cache.maxPerRow = maxPerRow;
                cache.lastBucket = bucketMinutes;
            }

            intervalLabel = FormatInterval(bucketMinutes);
            // At least 1 px per bucket, so long sessions can run past the candle area. Later
            // drawing is clipped to the area.
            pixelsPerBucket = Math.Max(1f, candleWidth / cache.maxPerRow);
            bucketTicks = bucketMinutes * minute;
            Region oldClip = g.Clip;
            try
            {
                g.SetClip(area);
                using (Pen divider = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
                {
                    for (int column = 1; column < count; column++)
                    {
                        // Column dividers are floored to whole pixels, and the first column's left
                        // edge gets no divider.
                        int x = (int)Math.Floor(area.X + column * columnWidth);
                        g.DrawLine(divider, x, area.Y, x, area.Bottom);
                    }
                }

                for (int column = 0; column < count; column++)
                {
                    float left = area.X + column * columnWidth;
                    float right = left + columnWidth;
                    float candleRight = right - columnWidth * profileRatio;
                    List<Marker> columnBars = cache.buckets[column];
                    long originTime = columnBars.Count > 0 ? columnBars[0].Ticks : 0L;
                    float originX = left + 3f;
                    // Places a time at the centre of its bucket slot. Example: originX 103 and 2
                    // px per bucket put a bucket 3 slots after the origin at 103 + 3.5 × 2 = 110.
                    Func<long, float> mapX = time => originX + ((float)(time - originTime) / bucketTicks + .5f) * pixelsPerBucket;
                    if (alertIndex[column] >= 0 && columnBars.Count > 0)
                    {
                        Bar alert = config.Alerts[alertIndex[column]];
                        // The alert's span is clipped to the column's candle area, with 1 px
                        // inset. It is shaded only when at least 2 px wide.
                        float alertLeft = Math.Max(left + 1f, originX + (float)((double)(alert.StartTicks - originTime) / bucketTicks) * pixelsPerBucket);
                        float alertRight = Math.Min(candleRight - 1f, originX + (float)((double)(alert.EndTicks - originTime) / bucketTicks) * pixelsPerBucket);
                        if (alertRight - alertLeft >= 2f)
                        {
                            using (SolidBrush shade = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().TextSecondary, ShadeAlpha)))
                            {
                                g.FillRectangle(shade, (int)alertLeft, area.Y, (int)(alertRight - alertLeft), area.Height);
                            }
                        }

                        long high = Math.Max(alert.FirstBound, alert.SecondBound);
                        long low = Math.Min(alert.FirstBound, alert.SecondBound);
                        // The zone is drawn only where it overlaps the visible range. The ±0.5
                        // makes it cover the full bands of its high and low levels. Edges clamped
                        // to the range get no edge line.
                        if (alertRight - alertLeft >= 2f && high >= minValue && low <= maxValue)
                        {
                            int top = (int)Math.Floor(valueToY(Math.Min(maxValue, high) + 0.5) + 0.5f);
                            int bottom = (int)Math.Floor(valueToY(Math.Max(minValue, low) - 0.5) + 0.5f);
                            if (bottom > top)
                            {
                                Color zone = GetZoneColor(config);
                                int zoneLeft = (int)alertLeft;
                                int zoneRight = (int)alertRight;
                                using (SolidBrush zoneFill = new SolidBrush(WithAlpha(zone, ZoneFillAlpha)))
                                {
                                    g.FillRectangle(zoneFill, zoneLeft, top, zoneRight - zoneLeft, bottom - top);
                                }

                                using (Pen zonePen = new Pen(WithAlpha(zone, ZoneLineAlpha), 1f))
                                {
                                    if (high <= maxValue) g.DrawLine(zonePen, zoneLeft, top, zoneRight - 1, top);
                                    if (low >= minValue) g.DrawLine(zonePen, zoneLeft, bottom - 1, zoneRight - 1, bottom - 1);
                                }

                                // Dotted lines continue the zone edges to the profile separator,
                                // or to 10 px before the column edge, when at least 3 px remain.
                                float extendTo = profileRatio > 0f ? candleRight - 1f : right - 10f;
                                if (extendTo - zoneRight >= 3f)
                                {
                                    using (Pen extendPen = new Pen(WithAlpha(zone, 70), 1f) { DashStyle = DashStyle.Dot })
                                    {
                                        if (high <= maxValue) g.DrawLine(extendPen, zoneRight, top, extendTo, top);
                                        if (low >= minValue) g.DrawLine(extendPen, zoneRight, bottom - 1, extendTo, bottom - 1);
                                    }
                                }
                            }
                        }
                    }

                    // The next complete alert's two bounds are drawn as dashed lines across the
                    // whole column, if in range.
                    if (nextAlertIndex[column] >= 0)
                    {
                        Bar nextAlert = config.Alerts[nextAlertIndex[column]];
                        using (Pen levelPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.NeutralColor), 150), 1f) { DashStyle = DashStyle.Dash })
                        {
                            foreach (long level in new[] { Math.Max(nextAlert.FirstBound, nextAlert.SecondBound), Math.Min(nextAlert.FirstBound, nextAlert.SecondBound) })
                                if (level >= minValue && level <= maxValue)
                                {
                                    float y = (float)Math.Floor(valueToY(level) + 0.5f);
                                    g.DrawLine(levelPen, left + 2f, y, right - 2f, y);
                                }
                        }
                    }

                    if (alertIndex[column] >= 0)
                    {
                        Bar alert = config.Alerts[alertIndex[column]];
                        // Without room for a profile, a 6 px strip at the column's right edge shows
                        // the zone bracket. The levels are passed as null, so no volume bars are
                        // drawn.
                        RectangleF profileRect = profileRatio > 0f
                            ? RectangleF.FromLTRB(candleRight + 2f, area.Y, right - 4f, area.Bottom)
                            : RectangleF.FromLTRB(right - 9f, area.Y, right - 3f, area.Bottom);
                        if (profileRatio > 0f)
                        {
                            using (Pen separator = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 90), 1f))
                            {
                                g.DrawLine(separator, (int)candleRight, area.Y, (int)candleRight, area.Bottom);
                            }
                        }

                        // Without a profile, passing null levels makes DrawProfile draw only the
                        // zone bracket and PeakLevel mark. Bounds are passed as high and low after
                        // Max/Min.
                        DrawProfile(g, profileRatio > 0f ? alert.ProfileLevels : null, alert.ProfileVolumes, Math.Max(1, alert.LevelStep), Math.Max(alert.FirstBound, alert.SecondBound), Math.Min(alert.FirstBound, alert.SecondBound),
                            alert.PeakLevel, profileRect, valueToY, minValue, maxValue, GetZoneColor(config), ThemeContext.ApplyCurrentContrast(config.DownColor));
                    }

                    if (columnBars.Count > 0) DrawCandles(g, columnBars, mapX, pixelsPerBucket, valueToY, upColor, downColor);
                    // VWAP lines need ShowPriceLabels and an array for this column. Point i
                    // belongs to the bar at firstIndex + i in the cached bar list.
                    if (columnBars.Count > 0 && cache.vwaps != null && column < cache.vwaps.Count && ChartOptions.Default.ShowPriceLabels)
                    {
                        int firstIndex = cache.ranges[column].Item1;
                        double[] vwap = cache.vwaps[column];
                        List<PointF> points = new List<PointF>(vwap.Length);
                        long halfBar = barMinutes * minute / 2L;
                        for (int i = 0; i < vwap.Length; i++)
                        {
                            if (double.IsNaN(vwap[i])) continue;
                            // A VWAP point sits at its bar's middle time. NaN entries are skipped,
                            // and drawing stops at the first point past the candle area, since the
                            // profile is to the right.
                            float x = originX + (float)((double)(cache.points[firstIndex + i].Ticks + halfBar - originTime) / bucketTicks) * pixelsPerBucket;
                            if (x > candleRight - 1f) break;
                            points.Add(new PointF(x, valueToY(vwap[i])));
                        }

                        if (points.Count >= 2)
                        {
                            SmoothingMode oldSmoothing = g.SmoothingMode;
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            try
                            {
                                using (Pen vwapPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.UpColor), 215), 1.4f))
                                {
                                    g.DrawLines(vwapPen, points.ToArray());
                                }
                            }
                            finally
                            {
                                g.SmoothingMode = oldSmoothing;
                            }
                        }
                    }
                }
            }
            finally
            {
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            float boldHeight = BoldFont.GetHeight(g);
            float smallHeight = SmallFont.GetHeight(g);
            // A pattern is classified only for columns that have both an alert and a next alert.
            // Every other column gets CandlePattern.A.
            CandlePattern[] patterns = new CandlePattern[count];
            for (int i = 0; i < count; i++)
                patterns[i] = alertIndex[i] >= 0 && nextAlertIndex[i] >= 0
                    ? CandlePatterns.ClassifyPair(config.Alerts[alertIndex[i]], config.Alerts[nextAlertIndex[i]])
                    : CandlePattern.A;
            int patternDetail = 0;
            int rangeDetail = 0;
            // Pattern detail rises from 0 until every pattern text fits its column with 6 px to
            // spare. If none fits, the loop ends at 3, which DescribePattern maps to Labels.G().
            for (; patternDetail < 3; patternDetail++)
            {
                bool fits = true;
                for (int i = 0; i < count && fits; i++)
                    if (patterns[i] != default(CandlePattern) && g.MeasureString(DescribePattern(patterns[i], patternDetail), BoldFont).Width + 6f > columnWidth)
                        fits = false;
                if (fits) break;
            }

            // Range detail rises from 0 to at most 2 the same way. Level 2 makes DescribeBarRange
            // return Labels.G().
            for (; rangeDetail < 2; rangeDetail++)
            {
                bool fits = true;
                for (int i = 0; i < count && fits; i++)
                    if (alertIndex[i] >= 0 && g.MeasureString(DescribeBarRange(config, config.Alerts[alertIndex[i]], rangeDetail), SmallFont).Width + 6f > columnWidth)
                        fits = false;
                if (fits) break;
            }

            for (int i = 0; i < count; i++)
            {
                if (alertIndex[i] < 0) continue;
                Bar alert = config.Alerts[alertIndex[i]];
                float left = area.X + i * columnWidth;
                float right = left + columnWidth;
                CandlePattern pattern = patterns[i];
                string patternText = pattern != default(CandlePattern) ? DescribePattern(pattern, patternDetail) : Labels.G();
                float patternWidth = patternText.Length > 0 ? g.MeasureString(patternText, BoldFont).Width : 0f;
                string rangeText = DescribeBarRange(config, alert, rangeDetail);
                float rangeWidth = rangeText.Length > 0 ? g.MeasureString(rangeText, SmallFont).Width : 0f;
                Color patternColor = CandlePatterns.IsReversal(pattern) ? ThemeContext.GetCurrent().TextPrimary : ThemeContext.GetCurrent().TextSecondary;
                // With a caption band, the centred pattern is drawn in bold and the range below it
                // in small font. Without one, only the pattern is drawn, on a 215-alpha box at the
                // top of the column.
                if (captionArea.Height > 0f)
                {
                    if (patternText.Length > 0) DrawText(g, patternText, BoldFont, patternColor, (left + right - patternWidth) / 2f, captionArea.Y);
                    if (rangeText.Length > 0) DrawText(g, rangeText, SmallFont, ThemeContext.GetCurrent().TextMuted, (left + right - rangeWidth) / 2f, captionArea.Y + boldHeight);
                }
                else if (patternText.Length > 0)
                {
                    using (SolidBrush captionBack = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().SurfaceBottom, 215)))
                    {
                        g.FillRectangle(captionBack, (int)((left + right - patternWidth) / 2f) - 4, (int)area.Y + 1, (int)patternWidth + 8, (int)boldHeight + 1);
                    }

                    DrawText(g, patternText, BoldFont, patternColor, (left + right - patternWidth) / 2f, area.Y + 1f);
                }
            }

            if (drawDates)
            {
                for (int i = 0; i < count; i++)
                {
                    float left = area.X + i * columnWidth;
                    // A column's date is the last bar's date in the exchange zone when one is set,
                    // otherwise the first bar's local date. The short format is used under 70 px,
                    // and the date is skipped if it would not fit with 4 px to spare.
                    DateTime date = config.ExchangeZone != null
                        ? TimeWindowMath.ToLocalDate(cache.points[cache.ranges[i].Item2 - 1].Ticks, config.ExchangeZone)
                        : new DateTime(cache.points[cache.ranges[i].Item1].Ticks, DateTimeKind.Utc).ToLocalTime();
                    string text = date.ToString(columnWidth >= 70f ? Labels.iD() : Labels.ic(), Invariant);
                    float textWidth = g.MeasureString(text, SmallFont).Width;
                    if (textWidth + 4f <= columnWidth) DrawText(g, text, SmallFont, ThemeContext.GetCurrent().TextSecondary, left + (columnWidth - textWidth) / 2f, area.Bottom + 2f);
                }
            }
        }

        /// <summary>
        /// Draws the current session as a timeline: candles resampled from the series, a running
        /// average line, shading from ReferenceTicks, and an optional profile strip. It returns the
        /// time-to-x mapping DrawChart uses for time ticks. The timeline runs from sessionStart to
        /// an end beyond the anchor. The caller guarantees that series exist.
        /// </summary>
        private static Func<long, float> DrawTimeline(Graphics g, RectangleF area, IndicatorConfig config, long sessionStart, long nowTicks, long minValue, long maxValue,
            Func<double, float> valueToY, Color upColor, Color downColor, out int bucketMinutes, out RectangleF plotArea, out long rangeEnd, out double lastAverage)
        {
            lastAverage = double.NaN;
            long minute = TimeSpan.TicksPerMinute;
            SeriesSnapshot[] series = config.Series;
            long anchor = ChartData.PickAnchor(nowTicks, series[series.Length - 1].FirstTicks + minute, sessionStart, config.WindowTicks);
            // The right margin past the anchor is the larger of 10 minutes and 6% of the elapsed
            // time. Example: 6 hours elapsed gives 21.6 minutes.
            long endTicks = anchor + Math.Max(10L * minute, (long)((anchor - sessionStart) * 0.06));
            rangeEnd = endTicks;
            // The profile strip needs timestamps and at least 320 px. Its width is 16% of the
            // area, clamped to 64..110. Example: 500 px gives 80 px.
            bool showProfile = config.Timestamps != null && config.Timestamps.Length != 0 && area.Width >= 320f;
            float profileWidth = showProfile ? Math.Max(64f, Math.Min(110f, area.Width * 0.16f)) : 0f;
            RectangleF plot = RectangleF.FromLTRB(area.X + 2f, area.Y, area.Right - (showProfile ? profileWidth + 8f : 2f), area.Bottom);
            plotArea = plot;
            bucketMinutes = ChartData.PickStep((double)(endTicks - sessionStart) / minute, plot.Width, 5f, IntervalSteps);
            Func<long, float> mapTime = time => plot.X + (float)((double)(time - sessionStart) / (endTicks - sessionStart)) * plot.Width;
            LineCacheEntry cache = lineCache;
            // The cache is rebuilt when the config reference, bucket size or session start
            // changes.
            if (!(cache != null && ReferenceEquals(cache.config, config) && cache.bucketMinutes == bucketMinutes) || cache.sessionStart != sessionStart)
            {
                List<Marker> bars = new List<Marker>(series.Length);
                foreach (SeriesSnapshot snapshot in series)
                {
                    // Each snapshot becomes a candle. High is FirstValue and low is LastTicks.
                    // Open and close use LastValue and SampleCount when positive, otherwise the
                    // midpoint. The midpoint is computed as low plus half the difference, so 100
                    // and 110 give 105.
                    long mid = snapshot.LastTicks + (snapshot.FirstValue - snapshot.LastTicks) / 2L;
                    bars.Add(new Marker
                    {
                        Ticks = snapshot.FirstTicks,
                        Open = snapshot.LastValue > 0L ? snapshot.LastValue : mid,
                        High = snapshot.FirstValue,
                        Low = snapshot.LastTicks,
                        Close = snapshot.SampleCount > 0L ? snapshot.SampleCount : mid
                    });
                }

                // Each point is the cumulative Scale divided by the cumulative Weight so far, over
                // positive-weight snapshots only. Points start once a weight has been seen and are
                // placed one minute after FirstTicks. The last point uses the same sums LoadTrades
                // rounds into SessionLowPrice.
                List<long> times = new List<long>(series.Length);
                List<double> values = new List<double>(series.Length);
                double weighted = 0d, weightSum = 0d;
                foreach (SeriesSnapshot snapshot in series)
                {
                    if (snapshot.Weight > 0f)
                    {
                        weighted += snapshot.Scale;
                        weightSum += snapshot.Weight;
                    }

                    if (weightSum > 0d)
                    {
                        times.Add(snapshot.FirstTicks + minute);
                        values.Add(weighted / weightSum);
                    }
                }

                cache = new LineCacheEntry
                {
                    config = config,
                    bucketMinutes = bucketMinutes,
                    sessionStart = sessionStart,
                    points = ChartData.Resample(bars, 0, bars.Count, bucketMinutes * minute),
                    times = times.ToArray(),
                    values = values.ToArray()
                };
                lineCache = cache;
            }

            Region oldClip = g.Clip;
            try
            {
                g.SetClip(area);
                // The last average is handed back so DrawChart can add it as a Kind 10 axis label.
                if (cache.values != null && cache.values.Length != 0) lastAverage = cache.values[cache.values.Length - 1];
                // The span from ReferenceTicks to HorizonTicks, or to the end, is shaded and
                // clipped to the plot. It is skipped under 2 px.
                if (config.ReferenceTicks > 0L && config.ReferenceTicks < endTicks)
                {
                    float shadeLeft = Math.Max(plot.X, mapTime(config.ReferenceTicks));
                    float shadeRight = Math.Min(plot.Right,
                        mapTime(Math.Min(config.HorizonTicks > 0L ? config.HorizonTicks : endTicks, endTicks)));
                    if (shadeRight - shadeLeft >= 2f)
                    {
                        using (SolidBrush shade = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().TextSecondary, ShadeAlpha)))
                        {
                            g.FillRectangle(shade, (int)shadeLeft, area.Y, (int)(shadeRight - shadeLeft), area.Height);
                        }
                    }
                }

                // The reference marker and its label are drawn only when ReferenceTicks lies
                // strictly inside the timeline.
                if (config.ReferenceTicks > sessionStart && config.ReferenceTicks < endTicks)
                {
                    int x = (int)Math.Floor(mapTime(config.ReferenceTicks) + .5f);
                    using (Pen referencePen = new Pen(WithAlpha(ThemeContext.GetCurrent().TextMuted, 130), 1f)
                           {
                               DashStyle = DashStyle.Dot
                           })
                    {
                        g.DrawLine(referencePen, x, area.Y, x, area.Bottom);
                    }

                    DrawText(g, Labels.id(), SmallFont, ThemeContext.GetCurrent().TextMuted, x + 3f, area.Bottom - SmallFont.GetHeight(g) - 1f);
                }

                long bucketOffset = bucketMinutes * minute;
                // Candles are centred in their bucket by adding half a bucket to their start time.
                // Their width is the bucket's share of the plot width.
                Func<long, float> centerX = time => mapTime(time + bucketOffset / 2L);
                float candleWidth = plot.Width * (float)((double)bucketOffset / (endTicks - sessionStart));
                DrawCandles(g, cache.points, centerX, candleWidth, valueToY, upColor, downColor);
                if (cache.values != null && cache.values.Length >= 2 && ChartOptions.Default.ShowPriceLabels)
                {
                    PointF[] points = new PointF[cache.values.Length];
                    for (int i = 0; i < points.Length; i++)
                        points[i] = new PointF(mapTime(cache.times[i]), valueToY(cache.values[i]));
                    SmoothingMode oldSmoothing = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    try
                    {
                        using (Pen averagePen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.UpColor), 230), 1.6f))
                        {
                            g.DrawLines(averagePen, points);
                        }
                    }
                    finally
                    {
                        g.SmoothingMode = oldSmoothing;
                    }
                }

                if (showProfile)
                {
                    RectangleF profileRect = RectangleF.FromLTRB(plot.Right + 8f, area.Y, area.Right - 2f, area.Bottom);
                    using (Pen divider = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 90), 1f))
                    {
                        g.DrawLine(divider, profileRect.X - 4f, area.Y, profileRect.X - 4f, area.Bottom);
                    }

                    // The profile uses Timestamps as levels and Values as volumes with step 1.
                    // FirstBarTicks and LastBarTicks bound the zone, and PeakTicks is the peak.
                    DrawProfile(g, config.Timestamps, config.Values, 1, config.FirstBarTicks, config.LastBarTicks, config.PeakTicks, profileRect, valueToY,
                        minValue, maxValue, GetZoneColor(config), ThemeContext.ApplyCurrentContrast(config.DownColor));
                    // The profile caption depends on DecimalPlaces. A shorter variant is used when
                    // the first is wider than the strip plus 2 px.
                    string caption = config.DecimalPlaces == 1
                        ? Labels.iG()
                        : config.DecimalPlaces == 3
                            ? Labels.@if()
                            : config.DecimalPlaces == 5
                                ? Labels.iF()
                                : config.DecimalPlaces == 4
                                    ? Labels.ie()
                                    : Labels.iE();
                    if (g.MeasureString(caption, SmallFont).Width > profileRect.Width + 2f)
                        caption = config.DecimalPlaces == 1
                            ? Labels.ih()
                            : config.DecimalPlaces == 3 || config.DecimalPlaces == 5
                                ? Labels.iH()
                                : Labels.ig();
                    DrawText(g, caption, SmallFont, ThemeContext.GetCurrent().TextMuted, profileRect.X, area.Y + 1f);
                }
            }
            finally
            {
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            return mapTime;
        }

        /// <summary>
        /// Draws each bar as a wick plus a body, or only as a coloured line when the body would be
        /// under 3 px. Bars with close at least open are hollow with the up colour, and the rest
        /// are solid with the down colour.
        /// </summary>
        private static void DrawCandles(Graphics g, List<Marker> bars, Func<long, float> timeToX, float candleWidth, Func<double, float> valueToY,
            Color upColor, Color downColor)
        {
            // The body is 62% of the candle width, made odd with |1 so it centres on x. Example:
            // 10 gives 6 | 1 = 7, while 3 gives 1, which falls back to lines.
            int bodyWidth = candleWidth >= 3f
                ? Math.Max(1, (int)(candleWidth * 0.62f)) | 1
                : 0;
            using (Pen wickPen = new Pen(WithAlpha(ThemeContext.GetCurrent().TextSecondary, 170), 1f))
            using (Pen upLine = new Pen(WithAlpha(upColor, 220), 1f))
            using (Pen downLine = new Pen(WithAlpha(downColor, 220), 1f))
            using (Pen upOutline = new Pen(WithAlpha(upColor, 235), 1f))
            using (SolidBrush downFill = new SolidBrush(WithAlpha(downColor, 235)))
            using (SolidBrush hollowFill = new SolidBrush(ThemeContext.GetCurrent().SurfaceBottom))
            {
                foreach (Marker bar in bars)
                {
                    int x = (int)Math.Floor(timeToX(bar.Ticks) + 0.5f);
                    int high = (int)Math.Floor(valueToY(bar.High) + 0.5f);
                    int low = (int)Math.Floor(valueToY(bar.Low) + 0.5f);
                    if (bodyWidth < 3)
                        g.DrawLine(bar.Close >= bar.Open ? upLine : downLine, x, high, x, Math.Max(high + 1, low));
                    else
                    {
                        g.DrawLine(wickPen, x, high, x, Math.Max(high + 1, low));
                        int open = (int)Math.Floor(valueToY(bar.Open) + 0.5f);
                        int close = (int)Math.Floor(valueToY(bar.Close) + 0.5f);
                        int top = Math.Min(open, close);
                        // The body is at least 1 px tall even when open equals close.
                        int bottom = Math.Max(Math.Max(open, close), top + 1);
                        if (bar.Close >= bar.Open)
                        {
                            // Bars whose close is at least the open are hollow: they are filled
                            // with the background and then outlined. All other bars are solid.
                            g.FillRectangle(hollowFill, x - bodyWidth / 2, top, bodyWidth, bottom - top);
                            // DrawRectangle covers width + 1 pixels, so bodyWidth - 1 keeps the
                            // outline as wide as the fill. The solid body adds 1 to its height to
                            // match the outlined height.
                            g.DrawRectangle(upOutline, x - bodyWidth / 2, top, bodyWidth - 1, bottom - top);
                        }
                        else g.FillRectangle(downFill, x - bodyWidth / 2, top, bodyWidth, bottom - top + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a horizontal volume histogram into area, with one bucket per pixel row and bars in
        /// the zone colour inside the zone and muted outside. When levels are missing, or volumes
        /// are shorter than levels, it draws only a zone bracket and the peak mark. It returns
        /// early for areas under 2 px in either direction.
        /// </summary>
        private static void DrawProfile(Graphics g, long[] levels, float[] volumes, int levelStep, long zoneHigh, long zoneLow, long peakLevel,
            RectangleF area, Func<double, float> valueToY, long minValue, long maxValue, Color zoneColor, Color peakColor)
        {
            if (area.Width < 2f || area.Height < 2f) return;
            int top = (int)Math.Floor(area.Y);
            int bottom = (int)Math.Ceiling(area.Bottom);
            int rows = Math.Max(1, bottom - top);
            bool hasProfile = levels != null && volumes != null && levels.Length != 0 && volumes.Length >= levels.Length;
            if (!hasProfile)
            {
                if (zoneHigh == long.MinValue || zoneLow == long.MinValue) return;
                // In bracket mode, a 2 px vertical bar at the right edge spans the visible zone,
                // with 1 px ticks across the top and bottom when those bounds are in range.
                int zoneTop = (int)Math.Floor(valueToY(Math.Min(maxValue, zoneHigh) + 0.5) + 0.5f);
                int zoneBottom = (int)Math.Floor(valueToY(Math.Max(minValue, zoneLow) - 0.5) + 0.5f);
                int barRight = (int)Math.Floor(area.Right) - 2;
                int barLeft = (int)Math.Floor(area.X);
                if (zoneBottom > zoneTop)
                {
                    using (SolidBrush zoneBrush = new SolidBrush(WithAlpha(zoneColor, 235)))
                    {
                        g.FillRectangle(zoneBrush, barRight, zoneTop, 2, zoneBottom - zoneTop);
                        if (zoneHigh <= maxValue) g.FillRectangle(zoneBrush, barLeft, zoneTop, barRight - barLeft, 1);
                        if (zoneLow >= minValue) g.FillRectangle(zoneBrush, barLeft, zoneBottom - 1, barRight - barLeft, 1);
                    }
                }

                if (peakLevel != long.MinValue && peakLevel >= minValue && peakLevel <= maxValue)
                {
                    using (SolidBrush peakBrush = new SolidBrush(WithAlpha(peakColor, 255)))
                    {
                        int peakY = (int)Math.Floor(valueToY(peakLevel) + 0.5f);
                        g.FillRectangle(peakBrush, barLeft - 1, peakY - 1, barRight - barLeft + 3, 2);
                    }
                }
            }
            else
            {
                float[] totals = new float[rows];
                bool[] inZone = new bool[rows];
                double pixelsPerLevel = Math.Abs(valueToY(minValue) - valueToY(minValue + 1L));
                // When a level step is under one pixel, several levels share a row and their
                // volumes are summed. Otherwise each row keeps the largest volume. Example: 0.4 px
                // per level with step 1 sums.
                bool accumulate = pixelsPerLevel * levelStep < 1d;
                long upper = Math.Max(zoneHigh, zoneLow);
                long lower = Math.Min(zoneHigh, zoneLow);
                for (int i = 0; i < levels.Length; i++)
                {
                    long level = levels[i];
                    float volume = volumes[i];
                    // Levels with no volume, or whose band lies wholly outside the range, are
                    // skipped.
                    if (volume <= 0f || level + levelStep - 1L < minValue || level > maxValue) continue;
                    // A level's band runs from level - 0.5 to level + step - 0.5, in rows relative
                    // to the area top, and is at least 1 row tall.
                    int rowTop = (int)Math.Floor(valueToY(level + levelStep - .5) + .5f) - top;
                    int rowBottom = (int)Math.Floor(valueToY(level - .5) + .5f) - top;
                    if (rowBottom <= rowTop) rowBottom = rowTop + 1;
                    // A row is marked in the zone when any level band covering it overlaps the
                    // zone bounds.
                    bool withinZone = zoneHigh != long.MinValue && zoneLow != long.MinValue &&
                                      level + levelStep - 1L >= lower && level <= upper;
                    for (int row = Math.Max(0, rowTop); row < Math.Min(rows, rowBottom); row++)
                    {
                        if (accumulate) totals[row] += volume;
                        else if (volume > totals[row]) totals[row] = volume;
                        if (withinZone) inZone[row] = true;
                    }
                }

                float maxTotal = 0f;
                for (int row = 0; row < rows; row++)
                    if (totals[row] > maxTotal) maxTotal = totals[row];
                // Nothing is drawn, including the peak mark, when no row has volume.
                if (!(maxTotal > 0f)) return;
                using (SolidBrush zoneBrush = new SolidBrush(zoneColor))
                using (SolidBrush mutedBrush = new SolidBrush(GetMutedBarColor()))
                {
                    int start = 0;
                    // Adjacent rows with the same zone flag and the same rounded width are merged
                    // into one rectangle. The largest total fills the whole area width, and the
                    // others scale to it.
                    while (start < rows)
                    {
                        int width = (int)Math.Round(totals[start] / maxTotal * area.Width);
                        int end = start + 1;
                        while (end < rows && inZone[end] == inZone[start] &&
                               (int)Math.Round(totals[end] / maxTotal * area.Width) == width)
                            end++;
                        if (width > 0)
                            g.FillRectangle(inZone[start] ? zoneBrush : mutedBrush, (int)area.X, top + start, width, end - start);
                        start = end;
                    }
                }

                if (peakLevel != long.MinValue && peakLevel >= minValue && peakLevel <= maxValue)
                {
                    using (SolidBrush peakBrush = new SolidBrush(WithAlpha(peakColor, 255)))
                    {
                        // The peak mark sits at the middle of the peak level's band, so it is not
                        // at the band's bottom when the step is over 1.
                        int peakY = (int)Math.Floor(valueToY(peakLevel + (levelStep - 1) * 0.5) + 0.5f);
                        g.FillRectangle(peakBrush, (int)area.X, peakY - 1, Math.Max(2, (int)area.Width), 2);
                    }
                }
            }
        }

        /// <summary>
        /// Fits axis labels around an anchor at the last run, or at the plot middle when the last
        /// run is unset or out of range. ChartData chooses which annotations fit above and below,
        /// and LayoutAround moves them apart. Grid prices are drawn only where no placed label lies
        /// within one row height.
        /// </summary>
        private static void DrawAxisLabels(Graphics g, RectangleF axis, RectangleF plot, List<long> gridLines, List<Annotation> annotations, long minValue, long maxValue,
            Func<double, float> valueToY, double scale, long lastRun, Color upColor, Color downColor, IndicatorConfig config)
        {
            float rowHeight = SmallFont.GetHeight(g) + 2f;
            float anchorY = !(lastRun == long.MinValue || lastRun < minValue || lastRun > maxValue)
                ? valueToY(lastRun)
                : plot.Y + plot.Height / 2f;
            // Counts label rows that fit above and below the anchor, using a 1 px gap per row.
            // Example: anchor 200, plot top 50 and row height 14 give (200 - 7 - 50) / 15, so 9
            // rows.
            int above = Math.Max(0, (int)((anchorY - rowHeight / 2f - plot.Y) / (rowHeight + 1f)));
            int below = Math.Max(0, (int)((plot.Bottom - anchorY - rowHeight / 2f) / (rowHeight + 1f)));
            List<Annotation> visible = ChartData.PartitionMarkersCore(annotations, minValue, maxValue, lastRun, above + below + 1, above, below,
                out int _, out int _, out string _, out string _);
            List<float> anchors = new List<float>(visible.Count);
            int anchorIndex = -1;
            for (int i = 0; i < visible.Count; i++)
            {
                anchors.Add(valueToY(visible[i].Price));
                // The anchor is the first visible label whose Priority is 0 or less.
                if (visible[i].Priority <= 0 && anchorIndex < 0) anchorIndex = i;
            }

            // The anchor index stays -1 when no visible label has priority 0 or less, and
            // ChartData.LayoutAround receives that value.
            float[] positions = ChartData.LayoutAround(anchors, anchorIndex, rowHeight, plot.Y, plot.Bottom);
            List<(float, Annotation)> placed = new List<(float, Annotation)>(visible.Count);
            for (int i = 0; i < visible.Count; i++) placed.Add((positions[i], visible[i]));
            using (SolidBrush gridBrush = new SolidBrush(ThemeContext.GetCurrent().TextMuted))
            {
                foreach (long level in gridLines)
                {
                    float y = valueToY(level) - rowHeight / 2f;
                    bool overlaps = false;
                    foreach ((float, Annotation) entry in placed)
                        if (Math.Abs(entry.Item1 - y) < rowHeight)
                        {
                            overlaps = true;
                            break;
                        }

                    if (!overlaps) g.DrawString(FormatPrice(scale, level), SmallFont, gridBrush, axis.X + 6f, y + 1f);
                }
            }

            foreach ((float, Annotation) entry in placed)
            {
                Annotation label = entry.Item2;
                Color textColor, fillColor;
                // Kind picks the colours. The tint is blended over the background into an opaque
                // fill, so grid lines under the box do not show through.
                switch (label.Kind)
                {
                    case 0:
                        textColor = ThemeContext.GetCurrent().SurfaceBottom;
                        fillColor = ThemeContext.GetCurrent().TextPrimary;
                        break;
                    case 8:
                        textColor = ThemeContext.ApplyCurrentContrast(config.NeutralColor);
                        fillColor = BlendOver(WithAlpha(ThemeContext.ApplyCurrentContrast(config.NeutralColor), 52), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 11:
                        textColor = ThemeContext.ApplyCurrentContrast(config.DownColor);
                        fillColor = BlendOver(WithAlpha(ThemeContext.ApplyCurrentContrast(config.DownColor), 52), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 2:
                        textColor = ThemeContext.GetCurrent().Warning;
                        fillColor = BlendOver(WithAlpha(ThemeContext.GetCurrent().Warning, 46), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 1:
                        textColor = upColor;
                        fillColor = BlendOver(WithAlpha(upColor, 46), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 7:
                        textColor = downColor;
                        fillColor = BlendOver(WithAlpha(downColor, 46), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 3:
                        textColor = ThemeContext.GetCurrent().Accent;
                        fillColor = BlendOver(WithAlpha(ThemeContext.GetCurrent().Accent, 40), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 10:
                        textColor = ThemeContext.ApplyCurrentContrast(config.UpColor);
                        fillColor = BlendOver(WithAlpha(ThemeContext.ApplyCurrentContrast(config.UpColor), 46), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    case 12:
                        textColor = ThemeContext.GetCurrent().TextPrimary;
                        fillColor = BlendOver(WithAlpha(ThemeContext.GetCurrent().TextSecondary, 40), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                    default:
                        textColor = ThemeContext.GetCurrent().TextSecondary;
                        fillColor = BlendOver(WithAlpha(ThemeContext.GetCurrent().TextSecondary, 30), ThemeContext.GetCurrent().SurfaceBottom);
                        break;
                }

                // The pinned last-run label is the only one drawn in bold.
                Font font = label.Kind == 0 ? BoldFont : SmallFont;
                float x = axis.X + 4f;
                using (SolidBrush fill = new SolidBrush(fillColor))
                {
                    g.FillRectangle(fill, axis.X + 1f, entry.Item1, axis.Width - 2f, rowHeight);
                }

                if (label.Badge > 0)
                {
                    DrawBadge(g, axis.X + 3f, (float)Math.Floor(entry.Item1 + (rowHeight - BadgeSize) / 2f), label.Badge);
                    x += 14f;
                }

                string text = Ellipsize(g, label.Text, font, axis.Right - x - 2f);
                // The 4 px tick points at the label's true price, even when layout moved its box
                // away.
                float tickY = (float)Math.Floor(valueToY(label.Price) + 0.5f);
                using (Pen tickPen = new Pen(WithAlpha(textColor, 200), 1f))
                {
                    g.DrawLine(tickPen, axis.X - 4f, tickY, axis.X, tickY);
                }

                DrawText(g, text, font, textColor, x, entry.Item1 + (rowHeight - font.GetHeight(g)) / 2f);
            }

            using (Pen border = new Pen(WithAlpha(ThemeContext.GetCurrent().BorderDim, 144), 1f))
            {
                g.DrawLine(border, axis.X, plot.Y, axis.X, plot.Bottom);
            }
        }

        /// <summary>
        /// Joins the config prefix, an extra suffix for exchanges starting with a Labels string,
        /// and the legend text when the legend is hidden.
        /// </summary>
        private static string BuildTimelineSuffix(IndicatorConfig config)
        {
            if (config == null) return Labels.G();
            string suffix = string.IsNullOrEmpty(config.Prefix) ? Labels.G() : Labels.bS() + config.Prefix;
            if (config.Exchange != null && config.Exchange.StartsWith(Labels.iI(), StringComparison.Ordinal)) suffix += Labels.ii();
            if (!config.ShowLegend && config.LegendText.Length > 0) suffix = suffix + Labels.bS() + config.LegendText;
            return suffix;
        }

        /// <summary>
        /// Builds legend entries as (drop priority, swatch kind, text) and removes the ones that do
        /// not apply. It then drops the highest-priority-value entry until the rest fit, keeping at
        /// least one. Each swatch draws a small sample of the chart element it names.
        /// </summary>
        private static void DrawLegend(Graphics g, float x, float y, float maxWidth, Color upColor, Color downColor, IndicatorConfig config, int tradeMode)
        {
            List<(int, int, string)> items = new List<(int, int, string)>();
            items.Add((0, 0, Labels.iJ() + (config != null ? config.PanelHeight : DefaultPanelHeight).ToString(Invariant) + Labels.ij() +
                             (!(config != null && !config.ShowLegend) ? Labels.ig() : Labels.iH()) + Labels.iK()));
            items.Add((1, 1, !(config != null && !config.ShowLegend) ? Labels.iL() : Labels.ik()));
            items.Add((0, 2, Labels.bM()));
            items.Add((0, 3, Labels.il()));
            items.Add((2, 4, Labels.iM()));
            items.Add((1, 6, Labels.im()));
            items.Add((2, 7, Labels.iN() + (!(config == null || config.LegendTitle.Length <= 0) ? Labels.cb() + config.LegendTitle : Labels.G())));
            items.Add((1, 8, tradeMode == 2 ? Labels.iO() : Labels.@in()));
            if (tradeMode == 0) items.RemoveAll(row => row.Item2 == 8);
            if (!ChartOptions.Default.ShowPriceLabels) items.RemoveAll(row => row.Item2 == 6);
            if (config != null && !config.ShowLegend) items.RemoveAll(row => row.Item2 == 7);
            while (items.Count > 1 && MeasureLegend(items) > maxWidth)
            {
                int drop = 0;
                // Only a strictly higher value replaces the current choice, so among ties the
                // earliest entry is dropped. Example: priorities 0,1,0,0,2,1,2,1 drop index 4
                // first.
                for (int i = 1; i < items.Count; i++)
                    if (items[i].Item1 > items[drop].Item1) drop = i;
                items.RemoveAt(drop);
            }

            float lineHeight = SmallFont.GetHeight(g);
            float midY = (float)Math.Floor(y + lineHeight / 2f);
            foreach ((int, int, string) entry in items)
            {
                switch (entry.Item2)
                {
                    case 0:
                        using (SolidBrush zoneBrush = new SolidBrush(GetZoneColor(config)))
                        {
                            g.FillRectangle(zoneBrush, x, midY - 4f, 14f, 8f);
                        }

                        break;
                    case 1:
                        using (SolidBrush mutedBrush = new SolidBrush(GetMutedBarColor()))
                        {
                            g.FillRectangle(mutedBrush, x, midY - 4f, 14f, 8f);
                        }

                        break;
                    case 2:
                        using (SolidBrush peakBrush = new SolidBrush(WithAlpha(ThemeContext.ApplyCurrentContrast(config.DownColor), 255)))
                        {
                            g.FillRectangle(peakBrush, x, midY - 1f, 14f, 2f);
                        }

                        break;
                    case 3:
                        using (Pen levelPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.NeutralColor), 200), 1f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawLine(levelPen, x, midY - 2f, x + 14f, midY - 2f);
                        }

                        using (Pen midPen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.DownColor), 220), 1f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawLine(midPen, x, midY + 2f, x + 14f, midY + 2f);
                        }

                        break;
                    case 4:
                        using (Pen upPen = new Pen(WithAlpha(upColor, 235), 1f))
                        {
                            g.DrawRectangle(upPen, x + 1f, midY - 5f, 4f, 8f);
                        }

                        using (SolidBrush downBrush = new SolidBrush(WithAlpha(downColor, 235)))
                        {
                            g.FillRectangle(downBrush, x + 9f, midY - 3f, 5f, 8f);
                        }

                        break;
                    case 6:
                        using (Pen averagePen = new Pen(WithAlpha(ThemeContext.ApplyCurrentContrast(config.UpColor), 230), 2f))
                        {
                            g.DrawLine(averagePen, x, midY, x + 14f, midY);
                        }

                        break;
                    case 7:
                        using (SolidBrush shadeBrush = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().TextSecondary, 48)))
                        {
                            g.FillRectangle(shadeBrush, x, midY - 4f, 14f, 8f);
                        }

                        break;
                    case 8:
                        DrawBadge(g, x + 1f, (float)Math.Floor(midY - 6f), 1);
                        break;
                }

                // Text starts 20 px right of the swatch, and the next entry starts 16 px after the
                // text.
                float textX = entry.Item2 == 5 ? x : x + 20f;
                float textWidth = DrawText(g, entry.Item3, SmallFont, ThemeContext.GetCurrent().TextMuted, textX, y);
                x = textX + textWidth + 16f;
            }

            // Uses 22 + text + 14 per entry, which is the same 36 px of spacing as drawing (20
            // before the text, 16 after).
            float MeasureLegend(List<(int, int, string)> entries)
            {
                float width = 0f;
                foreach ((int, int, string) legendEntry in entries)
                    width += 22f + g.MeasureString(legendEntry.Item3, SmallFont).Width + 14f;
                return width;
            }
        }

        /// <summary>
        /// Draws an overlay price. In range it gets a dashed line and a boxed label centred on it
        /// at the plot's right edge. Above the range the box is pinned to the top with one prefix,
        /// and below the range to the bottom with another.
        /// </summary>
        private static void DrawOverlayMarker(Graphics g, RectangleF plot, RectangleF axis, OverlayOptions overlay, long minValue, long maxValue,
            Func<double, float> valueToY, double scale)
        {
            Color color = overlay.Color.IsEmpty ? ThemeContext.GetCurrent().Accent : overlay.Color;
            // The range is inclusive at both ends.
            bool inRange = overlay.Price >= minValue && !(overlay.Price > maxValue);
            float y = inRange ? valueToY(overlay.Price) : overlay.Price > maxValue ? plot.Y : plot.Bottom;
            if (inRange)
            {
                using (Pen linePen = new Pen(WithAlpha(color, 190), 1f)
                       {
                           DashStyle = DashStyle.Dash
                       })
                {
                    g.DrawLine(linePen, plot.X, y, axis.X - 2f, y);
                }
            }

            string text = (inRange ? Labels.G() : overlay.Price > maxValue ? Labels.iP() : Labels.io()) +
                          FormatPrice(scale, overlay.Price);
            SizeF size = g.MeasureString(text, MonoFont);
            float boxWidth = size.Width + 6f;
            float boxHeight = size.Height + 2f;
            float boxY = inRange
                ? y - boxHeight / 2f
                : overlay.Price > maxValue
                    ? plot.Y + 1f
                    : plot.Bottom - boxHeight - 1f;
            RectangleF box = new RectangleF(plot.Right - boxWidth - 2f, boxY, boxWidth, boxHeight);
            using (SolidBrush boxFill = new SolidBrush(WithAlpha(ThemeContext.GetCurrent().SurfaceBottom, 235)))
            {
                g.FillRectangle(boxFill, box);
            }

            using (Pen boxPen = new Pen(WithAlpha(color, 210), 1f))
            {
                g.DrawRectangle(boxPen, box.X, box.Y, box.Width, box.Height);
            }

            DrawText(g, text, MonoFont, color, box.X + 3f, box.Y + 1f);
        }

        /// <summary>
        /// Whole hours are shown in hours and everything else in minutes. Example: 120 gives 2 with
        /// the hour suffix, and 90 gives 90 with the minute suffix.
        /// </summary>
        private static string FormatInterval(int minutes)
            => minutes >= 60 && minutes % 60 == 0
                ? (minutes / 60).ToString(Invariant) + Labels.am()
                : minutes.ToString(Invariant) + Labels.aN();

        /// <summary>
        /// Level 0 gives the short shape text, 1 a per-pattern label, 2 the detailed shape text
        /// with its first letter upper-cased, and higher levels Labels.G().
        /// </summary>
        private static string DescribePattern(CandlePattern pattern, int detail)
        {
            if (detail <= 0) return CandlePatterns.DescribeShape(pattern);
            if (detail == 1) return pattern switch
            {
                CandlePattern.a => Labels.ip(),
                CandlePattern.B => Labels.iQ(),
                CandlePattern.b => Labels.iq(),
                CandlePattern.C => Labels.iR(),
                CandlePattern.c => Labels.ir(),
                CandlePattern.D => Labels.iS(),
                CandlePattern.d => Labels.@is(),
                _ => Labels.G()
            };
            if (detail == 2)
            {
                string text = CandlePatterns.DescribeShapeDetail(pattern);
                return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text.Substring(1) : text;
            }

            return Labels.G();
        }

        /// <summary>
        /// Formats the alert's range as low to high. Level 0 adds a prefix, 1 gives the bare range
        /// and 2 or more gives Labels.G().
        /// </summary>
        private static string DescribeBarRange(IndicatorConfig config, Bar bar, int detail)
        {
            if (detail >= 2) return Labels.G();
            string range = FormatPrice(config.ScaleFactor, Math.Min(bar.FirstBound, bar.SecondBound)) + Labels.cc() +
                           FormatPrice(config.ScaleFactor, Math.Max(bar.FirstBound, bar.SecondBound));
            return detail == 0 ? Labels.iT() + range : range;
        }

        /// <summary>
        /// Multiplies the raw value by scale and formats it with the number of decimals PriceDigits
        /// chooses for that scale. Example: 12345 with scale 0.01 is 123.45 before formatting.
        /// </summary>
        private static string FormatPrice(double scale, long value)
        {
            double scaled = value * scale;
            return scaled.ToString(Labels.aW() + RoundingDigits(scale).ToString(Invariant), Invariant);
        }

        internal static int RoundingDigits(double scale) => PriceDigits.ForScale(scale);

        private static string FormatCompact(double value)
            => value >= 10000d
                ? (value / 1000d).ToString(Labels.af(), Invariant) + Labels.aQ()
                : value.ToString(Labels.ce(), Invariant);

        /// <summary>
        /// Returns the text unchanged when it fits or is null or empty. Otherwise it shortens one
        /// character at a time, trims trailing spaces and adds the ellipsis string, down to two
        /// characters. If even that is too wide, only the ellipsis string is returned.
        /// </summary>
        private static string Ellipsize(Graphics g, string text, Font font, float maxWidth)
        {
            if (string.IsNullOrEmpty(text) || g.MeasureString(text, font).Width <= maxWidth) return text;
            for (int length = text.Length - 1; length > 1; length--)
            {
                string candidate = text.Substring(0, length).TrimEnd() + Labels.it();
                if (g.MeasureString(candidate, font).Width <= maxWidth) return candidate;
            }

            return Labels.it();
        }

        private static float DrawSwatch(Graphics g, float x, float y, Color color, int alpha, string text)
        {
            using (SolidBrush swatch = new SolidBrush(WithAlpha(color, alpha)))
            {
                g.FillRectangle(swatch, x, y + 3f, 9f, 8f);
            }

            DrawText(g, text, SmallFont, ThemeContext.GetCurrent().TextSecondary, x + 12f, y);
            float textStart = x + 16f;
            SizeF size = g.MeasureString(text, SmallFont);
            return textStart + size.Width;
        }

        /// <summary>
        /// Returns the drawn width so callers can place the next piece. Null or empty text draws
        /// nothing and returns 0.
        /// </summary>
        private static float DrawText(Graphics g, string text, Font font, Color color, float x, float y)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.DrawString(text, font, brush, x, y);
            }

            return g.MeasureString(text, font).Width;
        }

        /// <summary>
        /// Right-aligns by subtracting the measured width from right. Null or empty text draws
        /// nothing.
        /// </summary>
        private static void DrawTextRight(Graphics g, string text, Font font, Color color, float right, float y)
        {
            if (string.IsNullOrEmpty(text)) return;
            float width = g.MeasureString(text, font).Width;
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.DrawString(text, font, brush, right - width, y);
            }
        }

        /// <summary>
        /// Wraps on spaces and draws lines until the next one would pass the bottom, with 0.5 px of
        /// tolerance. A word wider than the area stays on its own line. Returns the height drawn.
        /// </summary>
        private static float DrawWrapped(Graphics g, string text, Font font, Color color, RectangleF area)
        {
            if (string.IsNullOrEmpty(text) || area.Height <= 0f) return 0f;
            float lineHeight = font.GetHeight(g);
            float y = area.Y;
            string[] words = text.Split(' ');
            string line = Labels.G();
            using (SolidBrush brush = new SolidBrush(color))
            {
                foreach (string word in words)
                {
                    string candidate = line.Length == 0
                        ? word
                        : line + Labels.cb() + word;
                    if (g.MeasureString(candidate, font).Width <= area.Width || line.Length == 0)
                    {
                        line = candidate;
                    }
                    else
                    {
                        if (y + lineHeight > area.Bottom + .5f) return y - area.Y;
                        g.DrawString(line, font, brush, area.X, y);
                        y += lineHeight;
                        line = word;
                    }
                }

                if (line.Length > 0 && y + lineHeight <= area.Bottom + .5f)
                {
                    g.DrawString(line, font, brush, area.X, y);
                    y += lineHeight;
                }
            }

            return y - area.Y;
        }

        /// <summary>
        /// One row of the detail panel. isFullLine rows use only valueText, indent and textColor.
        /// trailingText switches DrawRow to the two-column form. leadingText is drawn in
        /// valueColor.
        /// </summary>
        private struct TextRow
        {
            public string labelText;
            public string valueText;
            public string trailingText;
            public string leadingText;
            public Color textColor;
            public Color valueColor;
            public bool isBold;
            public bool isMuted;
            public bool isFullLine;
            public int badgeNumber;
            public float indent;
            public Color badgeColor;

            /// <summary>
            /// Leaves every other field at its default: no badge, no indent and empty colours.
            /// </summary>
            public static TextRow Create(string label, string value, Color color, bool bold = false)
            {
                TextRow row = default(TextRow);
                row.labelText = label;
                row.valueText = value;
                row.textColor = color;
                row.isBold = bold;
                return row;
            }
        }

        /// <summary>
        /// Cache key fields are config, rate, mean and options. trades is the list returned for
        /// that key and is shared by every caller that hits the cache.
        /// </summary>
        private sealed class TradeCacheEntry
        {
            public IndicatorConfig config;
            public double rate;
            public double mean;
            public List<Trade> trades;
            public ChartOptions options;
        }

        /// <summary>
        /// lastBucket starts at -1 so the first draw always builds buckets. points, ranges and
        /// vwaps are filled only when the entry is created.
        /// </summary>
        private sealed class BarCacheEntry
        {
            public IndicatorConfig config;
            public long sessionStart;
            public bool excludeCurrent;
            public List<Marker> points;
            public List<(int, int)> ranges;
            public List<List<Marker>> buckets;
            public int maxPerRow;
            public List<double[]> vwaps;
            public int lastBucket = -1;
        }

        /// <summary>
        /// points holds the resampled candles for bucketMinutes. times and values are parallel
        /// arrays for the average line.
        /// </summary>
        private sealed class LineCacheEntry
        {
            public IndicatorConfig config;
            public int bucketMinutes;
            public long sessionStart;
            public List<Marker> points;
            public long[] times;
            public double[] values;
        }
    }
}
