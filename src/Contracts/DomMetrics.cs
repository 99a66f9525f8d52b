/*
 * Builds a per-day shape from timestamped samples. BuildFromSamples sorts each positive sample
 * into one of 96 fifteen-minute buckets by its minute of the day, takes the median of every bucket
 * that holds enough values, and records how many distinct ids contributed. MedianAtMinute then
 * maps a minute back to its bucket's median, reading NaN for thin buckets or minutes outside the
 * day.
 */
using System;
using System.Collections.Generic;

namespace Contracts
{
    /// <summary>A value observed at a minute of the day, tagged with the id of its source.</summary>
    public readonly struct TimedSample
    {
        public readonly int Id;
        public readonly int MinuteOfDay;
        public readonly double Value;

        public TimedSample(int id, int minuteOfDay, double value)
        {
            Id = id;
            MinuteOfDay = minuteOfDay;
            Value = value;
        }
    }

    /// <summary>
    /// Median of the positive samples in each 15-minute bucket of the day; a bucket with too few
    /// samples stays NaN.
    /// </summary>
    public sealed class IntradayProfile
    {
        public const int MinutesPerBucket = 15;
        /// <summary>
        /// 96 buckets of 15 minutes cover the 1440 minutes of a day, so minute 1439 lands in bucket
        /// 95.
        /// </summary>
        public const int BucketCount = 96;

        /// <summary>Number of distinct sample ids that contributed.</summary>
        public int SourceCount { get; private set; }

        public int SampleCount => SourceCount;

        private readonly double[] medians = new double[BucketCount];

        /// <summary>
        /// Private, so profiles come only from BuildFromSamples; buckets start as NaN so an
        /// unfilled one reads as missing, not zero.
        /// </summary>
        private IntradayProfile()
        {
            for (int bucket = 0; bucket < BucketCount; bucket++) medians[bucket] = double.NaN;
        }

        public static IntradayProfile BuildFromSamples(IReadOnlyList<TimedSample> samples, int minSamples = 30)
        {
            var profile = new IntradayProfile();
            if (samples == null || samples.Count == 0)
                return profile;

            var buckets = new List<double>[BucketCount];
            var sources = new HashSet<int>();

            for (int index = 0; index < samples.Count; index++)
            {
                TimedSample sample = samples[index];
                // The negated test also drops NaN values, and the minute range keeps the bucket
                // index within 0–95.
                if (!(sample.Value > 0) || sample.MinuteOfDay < 0 || sample.MinuteOfDay >= 1440)
                    continue;

                int bucket = sample.MinuteOfDay / MinutesPerBucket;
                (buckets[bucket] ?? (buckets[bucket] = new List<double>(64))).Add(sample.Value);
                // Ids are counted before the per-bucket threshold, so a source whose samples all
                // land in thin buckets still counts.
                sources.Add(sample.Id);
            }

            for (int bucket = 0; bucket < BucketCount; bucket++)
            {
                List<double> values = buckets[bucket];
                if (values == null || values.Count < Math.Max(1, minSamples))
                    continue;

                values.Sort();
                int count = values.Count;
                // Even counts average the two middle values: sorted [2, 5, 7, 9] gives 0.5 × (5 +
                // 7) = 6.
                profile.medians[bucket] = (count & 1) == 1
                    ? values[count / 2]
                    : 0.5 * (values[count / 2 - 1] + values[count / 2]);
            }

            profile.SourceCount = sources.Count;
            return profile;
        }

        public double MedianAtMinute(int minuteOfDay)
        {
            if (minuteOfDay < 0 || minuteOfDay >= 1440)
                return double.NaN;
            return medians[minuteOfDay / MinutesPerBucket];
        }
    }
}
