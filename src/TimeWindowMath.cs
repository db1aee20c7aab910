/*
 * Timing helpers over UTC ticks and TimeSpans, plus time-of-day text handling. FindNearestSpan
 * chooses the earliest qualifying session span from a start time. FindLargestGap finds where a
 * trading day begins from daily session windows. ListSessionStarts lists UTC session starts that
 * have samples after them. The string helpers parse and normalise H:MM ranges and format ranges
 * and UTC offsets in the invariant culture. TrySplitRange combines parsing, normalising and the
 * duration check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Charting
{
    /// <summary>
    /// Timing and session window computations.
    /// </summary>
    static class TimeWindowMath
    {
        public const long LookbackMinutes = 60L;
        /// <summary>
        /// In FindNearestSpan, an unbounded span of 20 hours or more counts as too wide.
        /// </summary>
        public const long MaxGapHours = 20L;

        /// <summary>
        /// Picks the earliest span that starts no more than 2 minutes before fromTicks. The window
        /// is bounded when fromTicks &gt; 0 and toTicks lies after it by at most 48 hours; the span
        /// must then start before toTicks. Otherwise, with fromTicks &gt; 0, the span must start
        /// within 24 hours. Spans with a start of zero or less, or an end not after the start, are
        /// ignored. Returns false with tooWide still false when nothing qualifies.
        /// </summary>
        public static bool FindNearestSpan(long fromTicks, long toTicks, IList<KeyValuePair<long, long>> spans,
            out long spanStart, out long spanEnd, out bool tooWide)
        {
            spanStart = spanEnd = 0L;
            tooWide = false;

            if (spans == null) return false;
            long minute = TimeSpan.TicksPerMinute;
            long hour = TimeSpan.TicksPerHour;
            bool bounded = fromTicks > 0L && toTicks > fromTicks && toTicks - fromTicks <= 48L * hour;

            long bestStart = long.MaxValue;
            long bestEnd = 0L;
            foreach (KeyValuePair<long, long> span in spans)
            {
                long start = span.Key;
                long end = span.Value;
                if (start <= 0L || end <= start) continue;
                if (fromTicks > 0L && start < fromTicks - 2L * minute) continue;
                if (bounded && start >= toTicks) continue;

                if (!bounded && fromTicks > 0L && start >= fromTicks + 24L * hour) continue;
                if (start < bestStart)
                {
                    bestStart = start;
                    bestEnd = end;
                }
            }

            if (bestStart == long.MaxValue) return false;
            long length = bestEnd - bestStart;
            // Rejects a span that nearly fills the window. Example: a bounded window from 09:00 to
            // 17:00 (8 h) allows only spans shorter than 7 h. An unbounded window allows only
            // spans shorter than 20 h.
            if (bounded ? length >= toTicks - fromTicks - 60L * minute : length >= MaxGapHours * hour)
            {
                tooWide = true;
                return false;
            }

            spanStart = bestStart;
            spanEnd = bestEnd;
            return true;
        }

        public static bool FindLargestGap(IList<KeyValuePair<TimeSpan, TimeSpan>> sessions, out TimeSpan dayStart)
        {
            return FindLargestGap(sessions, out dayStart, out _);
        }

        /// <summary>
        /// Marks every minute of the day covered by any session, with windows wrapping past
        /// midnight. The day start is the end of the longest uncovered run, and activeLength is
        /// 1440 minus that run. Example: one session 09:30–16:00 covers minutes 570–959; the gap
        /// from 960 wraps to 569 (1050 minutes), so dayStart is 09:30 and activeLength 390 minutes.
        /// Returns false only for a null or empty list.
        /// </summary>
        public static bool FindLargestGap(IList<KeyValuePair<TimeSpan, TimeSpan>> sessions, out TimeSpan dayStart,
            out TimeSpan activeLength)
        {
            dayStart = TimeSpan.Zero;
            activeLength = TimeSpan.FromHours(24);
            if (sessions == null || sessions.Count == 0) return false;

            bool[] occupied = new bool[1440];
            int count = 0;
            int earliestStart = int.MaxValue;

            foreach (KeyValuePair<TimeSpan, TimeSpan> session in sessions)
            {
                int startMinute = (int)Math.Floor(session.Key.TotalMinutes);
                int endMinute = (int)Math.Floor(session.Value.TotalMinutes);
                startMinute = (startMinute % 1440 + 1440) % 1440;
                endMinute = (endMinute % 1440 + 1440) % 1440;
                int length = endMinute - startMinute;
                if (length <= 0) length += 1440;

                // A session whose end equals its start, modulo a day, counts as a full day. It
                // returns at once with its start, and activeLength stays 24 hours.
                if (length >= 1440)
                {
                    dayStart = TimeSpan.FromMinutes(startMinute);
                    return true;
                }

                for (int offset = 0; offset < length; offset++) occupied[(startMinute + offset) % 1440] = true;
                count++;
                if (startMinute < earliestStart) earliestStart = startMinute;
            }

            if (count == 0) return false;

            int gapEnd = -1;
            int longestGap = 0;
            for (int minute = 0; minute < 1440; minute++)
            {
                // Only minutes that begin a gap, free themselves with the previous minute
                // occupied, start a count. The first longest gap found wins ties.
                if (occupied[minute] || !occupied[(minute + 1439) % 1440]) continue;
                int gap = 0;
                while (gap < 1440 && !occupied[(minute + gap) % 1440]) gap++;
                if (gap > longestGap)
                {
                    longestGap = gap;
                    gapEnd = (minute + gap) % 1440;
                }
            }

            // When the sessions together cover the whole day, there is no gap, so the earliest
            // session start is used and activeLength is 24 hours.
            dayStart = TimeSpan.FromMinutes(gapEnd >= 0 ? gapEnd : earliestStart);
            activeLength = TimeSpan.FromMinutes(gapEnd >= 0 ? 1440 - longestGap : 1440);
            return true;
        }

        /// <summary>
        /// Walks UTC calendar days from one day before the first sample to one day after the later
        /// of the last sample and untilTicks. Each session start is the day plus sessionOffset
        /// minus that day's UTC offset. A start is kept only if it is no later than untilTicks, is
        /// strictly later than the previous kept start, and has a sample at or after it within 36
        /// hours. times must be ascending for the binary search.
        /// </summary>
        public static long[] ListSessionStarts(IList<long> times, TimeSpan sessionOffset, long untilTicks,
            Func<DateTime, TimeSpan> utcOffsetOf)
        {
            if (times == null || times.Count == 0) return new long[0];

            long window = 36L * TimeSpan.TicksPerHour;
            DateTime firstDay = new DateTime(times[0], DateTimeKind.Utc).Date.AddDays(-1);
            DateTime lastDay = new DateTime(Math.Max(times[times.Count - 1], untilTicks), DateTimeKind.Utc).Date.AddDays(1);
            List<long> starts = new List<long>(16);

            for (DateTime day = firstDay; day <= lastDay; day = day.AddDays(1))
            {
                TimeSpan utcOffset = TimeSpan.Zero;
                try
                {
                    // An exception thrown by utcOffsetOf is swallowed and that day uses a zero
                    // offset.
                    if (utcOffsetOf != null) utcOffset = utcOffsetOf(day);
                }
                catch
                {
                }

                DateTime sessionStart = (day + sessionOffset) - utcOffset;
                long startTicks = sessionStart.Ticks;
                if (startTicks > untilTicks) continue;
                if (starts.Count > 0 && startTicks <= starts[starts.Count - 1]) continue;
                int index = LowerBound(times, startTicks);
                if (index < times.Count && times[index] < startTicks + window) starts.Add(startTicks);
            }

            return starts.ToArray();
        }

        /// <summary>
        /// Returns the first index whose value is not below target, or Count when every value is
        /// smaller.
        /// </summary>
        static int LowerBound(IList<long> values, long target)
        {
            int low = 0;
            int high = values.Count;
            while (low < high)
            {
                int middle = (low + high) >> 1;
                if (values[middle] < target) low = middle + 1;
                else high = middle;
            }

            return low;
        }

        public static DateTime ToLocalDate(long ticks, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(new DateTime(ticks, DateTimeKind.Utc), zone ?? TimeZoneInfo.Utc).Date;
        }

        public static string FormatRange(long fromTicks, long toTicks, TimeZoneInfo zone)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            TimeZoneInfo effectiveZone = zone ?? TimeZoneInfo.Utc;
            DateTime fromUtc = new DateTime(fromTicks, DateTimeKind.Utc);
            DateTime fromLocal = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, effectiveZone);
            DateTime toLocal = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(toTicks, DateTimeKind.Utc), effectiveZone);
            if (zone == null) return fromLocal.ToString("yyyy-MM-dd HH:mm:ss", culture) + " → " + toLocal.ToString("yyyy-MM-dd HH:mm:ss", culture) + " UTC";
            return fromLocal.ToString("yyyy-MM-dd HH:mm:ss", culture) + " → " + toLocal.ToString("yyyy-MM-dd HH:mm:ss", culture) + " " +
                   zone.Id;
        }

        /// <summary>
        /// Hours appear without padding and minutes only when they are non-zero. Example: −5:30
        /// gives "UTC-5:30", +1:00 gives "UTC+1", and a zero offset or a null zone gives "UTC".
        /// </summary>
        public static string FormatUtcOffset(TimeZoneInfo zone, long ticks)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (zone == null) return "UTC";
            TimeSpan offset = zone.GetUtcOffset(new DateTime(ticks, DateTimeKind.Utc));
            TimeSpan magnitude = offset.Duration();
            return offset == TimeSpan.Zero ? "UTC"
                : "UTC" + (offset < TimeSpan.Zero ? "-" : "+") + magnitude.Hours.ToString(culture) +
                  (magnitude.Minutes != 0 ? ":" + magnitude.Minutes.ToString("00", culture) : "");
        }

        /// <summary>
        /// Accepts "H:MM" or "HH:MM" with exactly two minute digits; NumberStyles.None rejects
        /// signs and inner spaces. Example: "9:05" gives 545, while "09:5" fails the length check.
        /// </summary>
        public static bool TryParseTimeOfDay(string text, out int minutes)
        {
            minutes = -1;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            int colon = text.IndexOf(':');
            if (colon < 1 || colon > 2 || text.Length != colon + 3) return false;
            int hours;
            if (!int.TryParse(text.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out hours))
                return false;
            int mins;
            if (!int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out mins))
                return false;
            if (hours < 0 || hours > 23 || mins < 0 || mins > 59) return false;
            minutes = hours * 60 + mins;
            return true;
        }

        /// <summary>
        /// Normalises to zero-padded "HH:MM-HH:MM". Returns null when either time is invalid or
        /// both are equal.
        /// </summary>
        public static string FormatTimeRange(string start, string end)
        {
            int startMinutes, endMinutes;
            if (!TryParseTimeOfDay(start, out startMinutes) || !TryParseTimeOfDay(end, out endMinutes) || startMinutes == endMinutes) return null;
            CultureInfo culture = CultureInfo.InvariantCulture;
            return (startMinutes / 60).ToString("00", culture) + ":" + (startMinutes % 60).ToString("00", culture) + "-" +
                   (endMinutes / 60).ToString("00", culture) + ":" + (endMinutes % 60).ToString("00", culture);
        }

        /// <summary>
        /// The duration wraps past midnight: 22:00 to 02:00 is 240 minutes. With minMinutes 300 the
        /// threshold is 240, so that range passes. With minMinutes of 0 or less it needs at least
        /// 1200 minutes.
        /// </summary>
        public static bool HasMinimumDuration(string start, string end, long minMinutes)
        {
            int startMinutes, endMinutes;
            if (!TryParseTimeOfDay(start, out startMinutes) || !TryParseTimeOfDay(end, out endMinutes) || startMinutes == endMinutes) return false;
            long duration = (endMinutes - startMinutes + 1440) % 1440;
            return minMinutes > 0L ? duration >= minMinutes - 60L : duration >= 1200L;
        }

        /// <summary>
        /// Removes up to two trailing digits together with the character before them, but only when
        /// that character is D, F, G or H and at least one character stays in front. Example:
        /// "ABCH5" gives "ABC", while "H5" is returned unchanged.
        /// </summary>
        public static string StripTrailingDigits(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return "";
            string trimmed = symbol.Trim();
            int length = trimmed.Length;
            int digits = 0;
            while (digits < 2 && length - digits - 1 >= 0 && char.IsDigit(trimmed[length - digits - 1])) digits++;
            if (digits == 0 || length - digits - 1 < 1) return trimmed;
            return "DFGH".IndexOf(trimmed[length - digits - 1]) >= 0 ? trimmed.Substring(0, length - digits - 1) : trimmed;
        }

        /// <summary>
        /// Accepts only a range already in the exact form FormatTimeRange produces, so "9:30-16:00"
        /// fails because the output is "09:30-16:00". The range is also rejected when
        /// HasMinimumDuration is true for it.
        /// </summary>
        public static bool TrySplitRange(string range, long minMinutes, out string start, out string end)
        {
            start = end = "";
            if (string.IsNullOrEmpty(range)) return false;
            int dash = range.IndexOf('-');
            if (dash <= 0) return false;
            string first = range.Substring(0, dash);
            string second = range.Substring(dash + 1);
            if (FormatTimeRange(first, second) != range || HasMinimumDuration(first, second, minMinutes)) return false;
            start = first;
            end = second;
            return true;
        }

        /// <summary>
        /// Returns "Off" when the list is null or empty, when any option equals "Off" exactly
        /// (ordinal, case-sensitive), or when preferred is empty; otherwise returns preferred.
        /// </summary>
        public static string ResolveDefaultLabel(string[] options, string preferred)
        {
            if (options == null || options.Length == 0) return "Off";
            foreach (string option in options) if (string.Equals(option, "Off", StringComparison.Ordinal)) return "Off";
            return string.IsNullOrEmpty(preferred) ? "Off" : preferred;
        }
    }
}
