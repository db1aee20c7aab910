/*
 * Measures how the recent range of bar samples compares with what is typical for the same times of
 * day. Analyze first turns each bar's true range into a normalized value by dividing by scale.
 * From these it forms an exponential average and a volume-weighted average over the last periods
 * bars, optionally adding one reference bar outside the list. It then groups the same normalized
 * ranges by local time-of-day bucket over a lookback window, takes per-bucket medians, and
 * averages the medians that match the window's bars. The current values are divided by these
 * typical values, and every result lands in an AnalysisResult where NaN means not available.
 */
namespace Charting {
    // Shared flow-versus-screen-rate analytics.

    internal sealed class AnalysisResult {

        // Core current-block quantities.
        public int IntervalMinutes;
        public int Periods;
        public int SampleCount;
        /// <summary>
        /// Taken from EndTicks, not from the last sample's time.
        /// </summary>
        public int CurrentBucket;
        /// <summary>
        /// LastTicks stays 0 when there are no samples, and ReferenceTicks stays 0 when there is no
        /// reference bar.
        /// </summary>
        public long EndTicks, LastTicks, ReferenceTicks;
        public double ReferenceWeight;
        public bool HasReference;

        // Current-block measures.
        public double AverageRate = double.NaN, SmoothedRate = double.NaN, WeightedAverage = double.NaN, WeightedSmoothed = double.NaN;
        /// <summary>
        /// Each measure starts as NaN and stays NaN when its inputs are too short, non-positive or
        /// missing, so callers must test with double.IsNaN.
        /// </summary>
        public double ReferenceRate = double.NaN, TypicalVariation = double.NaN, SignalToNoise = double.NaN;
        public double RecentMean = double.NaN, MeanWeight = double.NaN;
        public double SpreadTypical = double.NaN, Ratio = double.NaN;
        /// <summary>
        /// RecentRate is the summed normalized range per 1000 units of volume over the window.
        /// Score divides it by Dispersion, a typical ratio on the same per-1000 scale.
        /// </summary>
        public double RecentRate = double.NaN, Dispersion = double.NaN, Score = double.NaN;

        // Seasonal/baseline diagnostics.
        public string Label = axu.Labels.G();
        public string Message = axu.Labels.G();
    }

    internal static class RateAnalyzer {

        /// <summary>
        /// MinimumBucketSamples is how many entries a time-of-day bucket needs before its median is
        /// used. MinimumSamples is how many values AverageRatioSince needs across the whole
        /// lookback.
        /// </summary>
        public const int MinimumBucketSamples = 5;
        public const int MinimumSamples = 100;

        /// <summary>
        /// Pairs samples[i] with values[i] up to the shorter length and keeps non-NaN values at or
        /// after sinceTicks. It returns their median, or NaN when fewer than MinimumSamples are
        /// kept. Only the local list is sorted, so values keeps its order.
        /// </summary>
        public static double AverageRatioSince(System.Collections.Generic.IList<Sample> samples, double[] values, long sinceTicks) {
            int count = System.Math.Min(samples != null ? samples.Count : 0, values != null ? values.Length : 0);
            System.Collections.Generic.List<double> selected = new System.Collections.Generic.List<double>(count);
            for (int i = 0; i < count; i++) {
                if (samples[i].Ticks >= sinceTicks && !double.IsNaN(values[i])) selected.Add(values[i]);
            }
            return selected.Count >= RateAnalyzer.MinimumSamples ? Median(selected) : double.NaN;
        }

        /// <summary>
        /// The double modulo keeps the remainder non-negative for negative ticks, so the result
        /// always rounds down. Example: a 5-minute size is 3,000,000,000 ticks, and ticks
        /// 7,000,000,000 leave remainder 1,000,000,000, giving 6,000,000,000.
        /// </summary>
        public static long FloorToBucket(long ticks, int minutes) {
            // Minutes are clamped to at least 1 so size is never zero.
            long size = System.Math.Max(1, minutes) * System.TimeSpan.TicksPerMinute;
            return ticks - (ticks % size + size) % size;
        }

        /// <summary>
        /// Returns one entry per sample: its true range divided by scale. A null or empty list
        /// gives an empty array. A non-positive or NaN scale gives a full-length array of zeros,
        /// not NaNs.
        /// </summary>
        public static double[] ComputeNormalizedRanges(System.Collections.Generic.IList<Sample> samples, int minutes, double scale) {
            int count = samples != null ? samples.Count : 0;
            double[] result = new double[count];
            if (count == 0 || !(scale > 0)) return result;
            long maxGap = System.Math.Max(1, minutes) * System.TimeSpan.TicksPerMinute;
            for (int i = 0; i < count; i++) {
                Sample current = samples[i];
                double range = System.Math.Max(0.0, current.High - current.Low);
                // The previous close widens the range only when the gap is at most one interval.
                // Across a longer gap, only this bar's own high minus low counts.
                if (i > 0 && (current.Ticks - samples[i - 1].Ticks) <= maxGap) {
                    double previousClose = samples[i - 1].Close;
                    // Example: high 10, low 9 and previous close 8 give max(1, 2, 1) = 2 before
                    // scaling.
                    range = System.Math.Max(range, System.Math.Max(System.Math.Abs(current.High - previousClose), System.Math.Abs(current.Low - previousClose)));
                }
                result[i] = range / scale;
            }
            return result;
        }

        /// <summary>
        /// Applies the same gap rule to one bar that is not in the list, using the list's last
        /// sample as its previous bar. Unlike the array version, a bad scale gives NaN.
        /// </summary>
        public static double ComputeTrueRange(System.Collections.Generic.IList<Sample> samples, Sample current, int minutes, double scale) {
            if (!(scale > 0)) return double.NaN;
            double range = System.Math.Max(0.0, current.High - current.Low);
            int count = samples != null ? samples.Count : 0;
            if (count > 0 && (current.Ticks - samples[count - 1].Ticks) <= System.Math.Max(1, minutes) * System.TimeSpan.TicksPerMinute) {
                double previousClose = samples[count - 1].Close;
                range = System.Math.Max(range, System.Math.Max(System.Math.Abs(current.High - previousClose), System.Math.Abs(current.Low - previousClose)));
            }
            return range / scale;
        }

        /// <summary>
        /// Seeds with the simple mean of the first periods values, then applies
        /// (average*(periods-1)+value)/periods to each later value. Example: values 2, 4, 6 with
        /// periods 2 seed at 3, then step to (3+6)/2 = 4.5. Fewer values than periods gives NaN.
        /// </summary>
        public static double ExponentialAverage(System.Collections.Generic.IList<double> values, int periods) {
            int count = values != null ? values.Count : 0;
            if (periods < 1 || count < periods) return double.NaN;
            double average = 0.0;
            for (int i = 0; i < periods; i++) average += values[i];
            average /= periods;
            for (int i = periods; i < count; i++) average = (average * (periods - 1) + values[i]) / periods;
            return average;
        }

        /// <summary>
        /// Applies one more step of the ExponentialAverage recurrence for a value outside the list.
        /// If either input is NaN or periods is below 1, the average comes back unchanged.
        /// </summary>
        public static double Smooth(double average, double value, int periods) {
            return !double.IsNaN(average) && !double.IsNaN(value) && periods >= 1 ? (average * (periods - 1) + value) / periods : average;
        }

        /// <summary>
        /// Returns the volume-weighted mean of the last periods values. The optional extra value
        /// joins with its own weight only when it is not NaN and the weight is positive.
        /// </summary>
        public static double ComputeWeightedAverage(System.Collections.Generic.IList<double> values, System.Collections.Generic.IList<Sample> samples, int periods,
            double extraValue = double.NaN, double extraWeight = 0.0) {
            int count = System.Math.Min(values != null ? values.Count : 0, samples != null ? samples.Count : 0);
            if (periods < 1 || count < periods) return double.NaN;
            double weightSum = 0.0, weightedSum = 0.0;
            for (int i = count - periods; i < count; i++) {
                // Negative volume counts as zero weight. If every weight is zero, the result is NaN.
                double weight = System.Math.Max(0.0, samples[i].Volume);
                weightSum += weight;
                weightedSum += values[i] * weight;
            }
            if (!double.IsNaN(extraValue) && extraWeight > 0) {
                weightSum += extraWeight;
                weightedSum += extraValue * extraWeight;
            }
            return weightSum > 0 ? weightedSum / weightSum : double.NaN;
        }

        /// <summary>
        /// Divides local clock minutes by the bucket size, dropping seconds. Example: 13:47 with
        /// 15-minute buckets is 827/15 = 55.
        /// </summary>
        public static int GetBucketOfDay(System.DateTime time, int minutes) {
            return (time.Hour * 60 + time.Minute) / System.Math.Max(1, minutes);
        }

        /// <summary>
        /// Takes the ceiling of 1440/minutes, so a partial last bucket still gets a slot. Example:
        /// 7 minutes gives 206 buckets.
        /// </summary>
        public static int BucketsPerDay(int minutes) {
            return (1440 + System.Math.Max(1, minutes) - 1) / System.Math.Max(1, minutes);
        }

        /// <summary>
        /// Sorts the caller's list in place. An even count averages the two middle values.
        /// </summary>
        public static double Median(System.Collections.Generic.List<double> values) {
            if (values == null || values.Count == 0) return double.NaN;
            values.Sort();
            int middle = values.Count / 2;
            return values.Count % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2.0;
        }

        /// <summary>
        /// Groups samples from sinceTicks onward into local time-of-day buckets. Each bucket gets
        /// three medians: of the values, of the volumes clamped at zero, and of value per 1000
        /// volume. Any list with fewer than MinimumBucketSamples entries yields NaN for that
        /// median. usedCount counts the samples placed in a bucket, and NaN values are not filtered
        /// out here.
        /// </summary>
        public static void ComputeBucketStatistics(System.Collections.Generic.IList<Sample> samples, double[] values, int minutes, System.TimeZoneInfo timeZone, long sinceTicks,
            out double[] valueMedians, out double[] weightMedians, out double[] ratioMedians, out int usedCount) {
            int bucketCount = BucketsPerDay(minutes);
            valueMedians = new double[bucketCount];
            weightMedians = new double[bucketCount];
            ratioMedians = new double[bucketCount];
            usedCount = 0;
            System.Collections.Generic.List<double>[] valueLists = new System.Collections.Generic.List<double>[bucketCount];
            System.Collections.Generic.List<double>[] weightLists = new System.Collections.Generic.List<double>[bucketCount];
            System.Collections.Generic.List<double>[] ratioLists = new System.Collections.Generic.List<double>[bucketCount];
            int count = System.Math.Min(samples != null ? samples.Count : 0, values != null ? values.Length : 0);
            for (int i = 0; i < count; i++) {
                Sample sample = samples[i];
                if (sample.Ticks < sinceTicks) continue;
                int bucket = GetLocalBucket(sample.Ticks, minutes, timeZone);
                if (bucket < 0 || bucket >= bucketCount) continue;
                (valueLists[bucket] ??= new System.Collections.Generic.List<double>()).Add(values[i]);
                (weightLists[bucket] ??= new System.Collections.Generic.List<double>()).Add(System.Math.Max(0.0, sample.Volume));
                // Ratios exist only where Volume is positive, so a ratio bucket can have fewer
                // entries than the value bucket. The ratio is per 1000 of Volume.
                if (sample.Volume > 0) (ratioLists[bucket] ??= new System.Collections.Generic.List<double>()).Add(values[i] / sample.Volume * 1000.0);
                usedCount++;
            }
            for (int bucket = 0; bucket < bucketCount; bucket++) {
                valueMedians[bucket] = valueLists[bucket] != null && valueLists[bucket].Count >= RateAnalyzer.MinimumBucketSamples ? Median(valueLists[bucket]) : double.NaN;
                weightMedians[bucket] = weightLists[bucket] != null && weightLists[bucket].Count >= RateAnalyzer.MinimumBucketSamples ? Median(weightLists[bucket]) : double.NaN;
                ratioMedians[bucket] = ratioLists[bucket] != null && ratioLists[bucket].Count >= RateAnalyzer.MinimumBucketSamples ? Median(ratioLists[bucket]) : double.NaN;
            }
        }

        /// <summary>
        /// Reads ticks as UTC and shifts them into timeZone; a null zone buckets by UTC clock time.
        /// Across daylight-saving changes, bars at the same UTC time of day can fall into different
        /// buckets.
        /// </summary>
        public static int GetLocalBucket(long ticks, int minutes, System.TimeZoneInfo timeZone) {
            System.DateTime utc = new System.DateTime(ticks, System.DateTimeKind.Utc);
            System.DateTime local = timeZone != null ? System.TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone) : utc;
            return GetBucketOfDay(local, minutes);
        }

        /// <summary>
        /// For each of the last periods samples, looks up its bucket's median and averages the ones
        /// that are not NaN. At least half the window must find a value: with periods 14, seven
        /// found values are enough and six give NaN.
        /// </summary>
        public static double ComputeMeanOverWindow(System.Collections.Generic.IList<Sample> samples, double[] bucketValues, int periods, int minutes, System.TimeZoneInfo timeZone) {
            int count = samples != null ? samples.Count : 0;
            if (bucketValues == null || periods < 1 || count < periods) return double.NaN;
            double sum = 0.0;
            int found = 0;
            for (int i = count - periods; i < count; i++) {
                int bucket = GetLocalBucket(samples[i].Ticks, minutes, timeZone);
                if (bucket < 0 || bucket >= bucketValues.Length || double.IsNaN(bucketValues[bucket])) continue;
                sum += bucketValues[bucket];
                found++;
            }
            return found * 2 >= periods && found > 0 ? sum / found : double.NaN;
        }

        /// <summary>
        /// Splits the ratio into four bands at 0.7, 1.3 and 2.0, with each bound belonging to the
        /// upper band. NaN gets the same default label that AnalysisResult starts with.
        /// </summary>
        public static string ClassifyRatio(double ratio) {
            if (double.IsNaN(ratio)) return axu.Labels.G();
            return ratio < 0.7 ? axu.Labels.iv() : ratio < 1.3 ? axu.Labels.fp() : ratio < 2.0 ? axu.Labels.iV() : axu.Labels.iu();
        }

        public static AnalysisResult Analyze(System.Collections.Generic.IList<Sample> samples, bool hasReference, Sample reference, int minutes, int periods, double scale,
            System.TimeZoneInfo timeZone, long endTicks, int lookbackDays) {
            AnalysisResult result = new AnalysisResult { IntervalMinutes = minutes, Periods = periods, EndTicks = endTicks, HasReference = hasReference, SampleCount = samples != null ? samples.Count : 0 };
            // A non-positive or NaN scale stops before any measure is set, so only the identity
            // fields and a message are filled.
            if (!(scale > 0)) {
                result.Message = axu.Labels.iW();
                return result;
            }

            int count = result.SampleCount;
            if (count > 0) result.LastTicks = samples[count - 1].Ticks;
            double[] ranges = ComputeNormalizedRanges(samples, minutes, scale);
            result.AverageRate = ExponentialAverage(ranges, periods);
            result.WeightedAverage = ComputeWeightedAverage(ranges, samples, periods);
            // A reference bar's true range is measured against the last sample's close and fed
            // into both averages as one extra step, but it is never added to ranges.
            if (hasReference) {
                result.ReferenceTicks = reference.Ticks;
                result.ReferenceWeight = System.Math.Max(0.0, reference.Volume);
                result.ReferenceRate = ComputeTrueRange(samples, reference, minutes, scale);
                result.SmoothedRate = Smooth(result.AverageRate, result.ReferenceRate, periods);
                result.WeightedSmoothed = ComputeWeightedAverage(ranges, samples, periods, result.ReferenceRate, result.ReferenceWeight);
            } else {
                result.SmoothedRate = result.AverageRate;
                result.WeightedSmoothed = result.WeightedAverage;
            }

            // MeanWeight is the plain mean of the clamped volumes. RecentRate divides the summed
            // ranges by the summed volume per 1000, matching the ratio medians from
            // ComputeBucketStatistics.
            if (count >= periods && periods > 0) {
                double weightSum = 0.0, rangeSum = 0.0;
                for (int i = count - periods; i < count; i++) {
                    weightSum += System.Math.Max(0.0, samples[i].Volume);
                    rangeSum += ranges[i];
                }
                result.MeanWeight = weightSum / periods;
                result.RecentRate = weightSum > 0 ? rangeSum / weightSum * 1000.0 : double.NaN;
            }
            // Too few samples for the window, or periods below 1, leaves AverageRate NaN. The
            // message then reports count and periods, and the seasonal steps are skipped.
            if (double.IsNaN(result.AverageRate)) {
                result.Message = axu.Labels.iw() + count.ToString() + axu.Labels.cg() + periods.ToString() + axu.Labels.Eo();
                return result;
            }

            // lookbackDays is clamped to at least 1.
            long sinceTicks = endTicks - System.Math.Max(1, lookbackDays) * System.TimeSpan.TicksPerDay;
            ComputeBucketStatistics(samples, ranges, minutes, timeZone, sinceTicks, out double[] valueMedians, out double[] weightMedians, out double[] ratioMedians, out _);
            // Takes the median normalized range over the same lookback, which needs MinimumSamples
            // values.
            result.RecentMean = AverageRatioSince(samples, ranges, sinceTicks);
            result.CurrentBucket = GetLocalBucket(endTicks, minutes, timeZone);
            result.TypicalVariation = ComputeMeanOverWindow(samples, valueMedians, periods, minutes, timeZone);
            result.SpreadTypical = ComputeMeanOverWindow(samples, weightMedians, periods, minutes, timeZone);
            result.Dispersion = ComputeMeanOverWindow(samples, ratioMedians, periods, minutes, timeZone);
            // Each ratio divides a current-window value by the typical value for the same times of
            // day, giving NaN when the denominator is not positive. Example: AverageRate 0.6 over
            // TypicalVariation 0.5 gives 1.2, which falls in the 0.7 to 1.3 band.
            result.SignalToNoise = result.TypicalVariation > 0 ? result.AverageRate / result.TypicalVariation : double.NaN;
            result.Ratio = result.SpreadTypical > 0 && !double.IsNaN(result.MeanWeight) ? result.MeanWeight / result.SpreadTypical : double.NaN;
            result.Score = result.Dispersion > 0 && !double.IsNaN(result.RecentRate) ? result.RecentRate / result.Dispersion : double.NaN;
            result.Label = ClassifyRatio(result.SignalToNoise);
            // Reports the bucket minimum when TypicalVariation could not be formed or was not
            // positive.
            if (double.IsNaN(result.SignalToNoise)) result.Message = axu.Labels.iX() + RateAnalyzer.MinimumBucketSamples.ToString() + axu.Labels.ix();
            return result;
        }
    }
}
