/*
 * Plain data types passed around the charting code: series samples, an overlay colour theme, a
 * pixel-to-index scale, display switches, indicator configuration, planned key levels, and bar,
 * candle, label and marker records. Apart from PriceScale.PriceToIndex they carry no logic;
 * callers fill the fields and other code reads them. Prices in Trade, Bar, Marker, Annotation and
 * OverlayOptions are raw long units, and times are long tick counts.
 */
using System;
using System.Drawing;

namespace Charting
{
    /// <summary>
    /// The sample arrays start empty rather than null, so a freshly created snapshot can be read by
    /// Length at once.
    /// </summary>
    internal sealed class SeriesSnapshot
    {
        public long[] TimeSamples = new long[0];
        public long FirstTicks;
        public long FirstValue;
        public long LastTicks;
        public long LastValue;
        public long SampleCount;
        public double Scale;
        public float[] ValueSamples = new float[0];
        public float Weight;
        public float[] VolumeSamples = new float[0];
        public bool IsComplete;
    }

    internal sealed class OverlayTheme
    {
        /// <summary>
        /// Takes its colours from Indicator18.Indicator18 constants. SurfaceHeader reuses the top
        /// surface colour and TextSubtle the secondary text colour. ContrastEnforced stays false,
        /// so ThemeContext.ApplyContrast returns colours unchanged for this theme.
        /// </summary>
        public static readonly OverlayTheme Default = new OverlayTheme
        {
            SurfaceBottom = Indicator18.Indicator18.OvSurfaceBot,
            SurfaceTop = Indicator18.Indicator18.OvSurfaceTop,
            SurfaceHeader = Indicator18.Indicator18.OvSurfaceTop,
            Border = Indicator18.Indicator18.OvBorder,
            BorderDim = Indicator18.Indicator18.OvBorderDim,
            TextPrimary = Indicator18.Indicator18.OvTextPri,
            TextSecondary = Indicator18.Indicator18.OvTextSec,
            TextMuted = Indicator18.Indicator18.OvTextMuted,
            Accent = Indicator18.Indicator18.OvAccent,
            Warning = Indicator18.Indicator18.OvWarn,
            Hot = Indicator18.Indicator18.OvHot,
            TextSubtle = Indicator18.Indicator18.OvTextSec
        };

        /// <summary>
        /// SurfaceBottom is the background that ThemeContext.EnsureContrast measures against when
        /// ContrastEnforced is set.
        /// </summary>
        public Color SurfaceBottom;
        public Color SurfaceTop;
        public Color SurfaceHeader;
        public Color Border;
        public Color BorderDim;
        public Color TextPrimary;
        public Color TextSecondary;
        public Color TextMuted;
        public Color Accent;
        public Color Warning;
        public Color Hot;
        public bool ContrastEnforced;
        public Color TextSubtle;
    }

    internal sealed class PriceScale
    {
        public RectangleF Bounds;
        public float TopPrice;
        public float PixelHeight;
        public long MinIndex;
        public long MaxIndex;
        public double BarsPerUnit;
        /// <summary>
        /// Maps a y value to an index: MinIndex + round((TopPrice − y) / PixelHeight × BarsPerUnit
        /// − 0.5), clamped to [MinIndex, MaxIndex]. Example: TopPrice 100, y 50, PixelHeight 100
        /// and BarsPerUnit 10 give 5 − 0.5 = 4.5. Math.Round's default to-even rule turns that into
        /// 4, so the result is MinIndex + 4.
        /// </summary>
        public long PriceToIndex(float y)
        {
            long index = MinIndex + (long)Math.Round((TopPrice - y) / PixelHeight * BarsPerUnit - 0.5);
            return Math.Max(MinIndex, Math.Min(MaxIndex, index));
        }

        public RectangleF LastBounds = RectangleF.Empty;
    }

    internal sealed class ChartOptions
    {
        /// <summary>
        /// Volatile, so a thread reading Default sees the most recently assigned instance, not a
        /// cached reference.
        /// </summary>
        internal static volatile ChartOptions Default = new ChartOptions();
        public bool ShowLevels = true;
        public bool ShowLevelLabels = true;
        public bool ShowPrices = true;
        public bool ShowPriceLabels = true;
        public int LineWidth = 4;
        public bool ShowSessions = true;
        public bool ShowSessionLabels = true;
        public bool ShowAlerts = true;
        public bool ShowAlertLabels = true;
        public bool ShowGuides = true;
        public bool ShowGuideLabels = true;
        public string TitleText = "";
        public string FooterText = "";
    }

    internal sealed class AnnotationItem
    {
        public string LabelText = "";
        public long AnchorTicks;
        public AnalysisResult Owner;
        public string Description = "";
        public Color FillColor;
        public Color TextColor;
    }

    /// <summary>
    /// Array fields start empty. long.MinValue marks LastRunTicks, FirstBarTicks, LastBarTicks and
    /// PeakTicks as not yet set. SampleTicks, ShortName and ExchangeZone have no initializer and
    /// start as null.
    /// </summary>
    internal sealed class IndicatorConfig
    {
        public string DisplayName = "";
        public string Symbol = "";
        public double ScaleFactor;
        public long LastRunTicks = long.MinValue;
        public string Exchange = "";
        public SeriesSnapshot[] Series = new SeriesSnapshot[0];
        public Marker[] Markers = new Marker[0];
        public int HistoryLength = 30;
        public string Notes = "";
        public bool IsEnabled;
        public long MinTicks;
        public int PeriodCount;
        public Bar[] Alerts = new Bar[0];
        public long ReferenceTicks;
        public long HorizonTicks;
        public long StartTicks;
        public string Category = "";
        public string Comment = "";
        public string SourceUrl = "";
        public string Caption = "";
        public string Footnote = "";
        public string Label = "";
        public string Hint = "";
        public string Prefix = "";
        public string Suffix = "";
        public long EndTicks;
        public long[] Timestamps = new long[0];
        public float[] Values = new float[0];
        public long FirstBarTicks = long.MinValue;
        public long LastBarTicks = long.MinValue;
        public long PeakTicks = long.MinValue;
        public int DecimalPlaces;
        public bool ShowLegend = true;
        public long WindowTicks;
        public string ShortName;
        public string LegendTitle = "";
        public string LegendText = "";
        public Color UpColor = Color.FromArgb(66, 165, 245);
        public Color DownColor = Color.FromArgb(239, 83, 80);
        public Color NeutralColor = Color.FromArgb(150, 170, 200);
        public Color HighlightColor = Color.FromArgb(255, 140, 24);
        public int PanelHeight = 70;
        public long[] SampleTicks;
        public TimeZoneInfo ExchangeZone;
    }

    /// <summary>
    /// A key level picked by LevelPlanner.BuildLevels, its price in raw units and its rank from 1.
    /// </summary>
    internal sealed class Trade
    {
        public long Price;
        /// <summary>
        /// One of LevelPlanner's Kind constants, taken from the cluster's anchor candidate.
        /// </summary>
        public int Kind;
        /// <summary>
        /// Counts from 1 at the highest price among the selected levels.
        /// </summary>
        public int Rank;
        public string Label = "";
        public string ShortLabel = "";
        public string Description = "";
        /// <summary>
        /// Labels of the kinds merged into the cluster, joined with " · "; empty when the cluster
        /// absorbed no other kind.
        /// </summary>
        public string MergedLabels = "";
    }

    /// <summary>
    /// One bar for RateAnalyzer, at UTC ticks; the volume is its weight.
    /// </summary>
    internal struct Sample
    {
        public long Ticks;
        public double Low;
        public double High;
        public double Close;
        public double Volume;
    }

    /// <summary>
    /// An alert: its start and end ticks, the range bounds in raw units (either order), the peak
    /// level (long.MinValue when unset), and the profile levels with their volumes, LevelStep
    /// values to a level.
    /// </summary>
    internal struct Bar
    {
        public long StartTicks;
        public long EndTicks;
        public long FirstBound;
        public long SecondBound;
        public long PeakLevel;
        public long[] ProfileLevels;
        public float[] ProfileVolumes;
        public int LevelStep;
    }

    /// <summary>
    /// A candle in raw units.
    /// </summary>
    internal sealed class Marker
    {
        public long Ticks;
        public long Open;
        public long High;
        public long Low;
        public long Close;
    }

    /// <summary>
    /// A price label on the axis: Priority 0 is the anchor label, Kind picks the colours and
    /// Badge is the badge number (0 for none).
    /// </summary>
    internal struct Annotation
    {
        public long Price;
        public int Priority;
        public int Kind;
        public int Badge;
        public string Text;
        public bool Pinned;
    }

    /// <summary>
    /// The overlay price marker, its price in raw units; an empty Color uses the accent.
    /// </summary>
    internal struct OverlayOptions
    {
        public bool Visible;
        public long Price;
        public Color Color;
    }

    /// <summary>
    /// Passed along by DrawChartPanel; the drawing reads none of it.
    /// </summary>
    internal sealed class DrawSettings
    {
    }
}
