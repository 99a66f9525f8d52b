/*
 * Turns streams of weighted, sided samples into summaries. SegmentAccumulator keeps a single open
 * time window as mutable state and emits a SegmentSummary when that window closes and passes its
 * weight, imbalance and span filters. ClusterBuilder2 groups same-direction samples that sit close
 * in price and time into ReloadZone records. Bucket holds per-index primary and secondary arrays
 * offset by FirstIndex.
 */
using System;
using System.Collections.Generic;
namespace App.Licensing
{
    public sealed class SegmentSummary
    {
        public System.DateTime AverageTime;
        public double MinValue, MaxValue, TotalWeight, AbsoluteWeight, PositiveWeight, NegativeWeight, NetWeight;
        public int Direction, StepCount;
    }

    /// <summary>
    /// Buffers weighted samples into fixed time windows. A window closes when a sample falls into a
    /// later window or on an explicit finish; a closed window that passes the weight, imbalance and
    /// span filters yields one <see cref="SegmentSummary"/>.
    /// </summary>
    public sealed class SegmentAccumulator
    {
        /// <summary>
        /// Read only through WindowMilliseconds, which clamps the window to 50..5000 ms.
        /// </summary>
        public double WindowSeconds = 0.1;
        public int MinimumSampleWeight = 60;
        public double MinimumImbalance = 0.7;
        public int MaximumSpanSteps = 10;

        private System.DateTime windowStart;
        /// <summary>
        /// long.MinValue marks that no window is open.
        /// </summary>
        private long windowIndex = long.MinValue;
        private double totalWeight, positiveWeight, negativeWeight, weightedTime, scale;
        private double minValue = double.MaxValue;
        private double maxValue = double.MinValue;

        public SegmentAccumulator(double initialScale) { scale = initialScale > 0 ? initialScale : 0.01; }

        /// <summary>Step used to measure a segment's span; non-positive values fall back to 0.01.</summary>
        public double Scale
        {
            get => scale;
            set => scale = value > 0 ? value : 0.01;
        }

        /// <summary>Abandons the open window outright.</summary>
        public void Reset() { windowIndex = long.MinValue; ClearTotals(); }

        /// <summary>
        /// The default 0.1 s gives 100 ms, which is 1,000,000 ticks per window.
        /// </summary>
        public int WindowMilliseconds => System.Math.Max(50, System.Math.Min(5000, (int)(WindowSeconds * 1000)));
        private long WindowTicks => WindowMilliseconds * 10000L;

        public bool AddSample(System.DateTime time, double value, double weight, int side, out SegmentSummary summary)
        {
            summary = null;
            if (weight <= 0 || value <= 0) return false;

            // The window number counts from DateTime.MinValue. Two samples 20 ms apart can
            // therefore still land in different windows if they straddle a boundary.
            long index = time.Ticks / WindowTicks;
            // The summary is built from the old totals before the new sample is counted. If the
            // filters reject the window, it is still discarded and the method returns false. A
            // sample whose window is earlier than the open one goes into the open window.
            if (windowIndex != long.MinValue && index > windowIndex) { summary = BuildSummary(); ClearTotals(); }
            // windowStart is the first sample's time, not the window boundary, so AverageTime is
            // measured from that sample.
            if (windowIndex == long.MinValue || index > windowIndex) { windowIndex = index; windowStart = time; }

            totalWeight += weight;
            // A side of 0 adds to the total weight but to neither side, which lowers the imbalance
            // ratio.
            if (side > 0) positiveWeight += weight; else if (side < 0) negativeWeight += weight;
            if (value < minValue) minValue = value; if (value > maxValue) maxValue = value;
            // Offsets are weighted by sample weight. For example, 30 at 0 ms and 10 at 40 ms give
            // (0·30 + 40·10) / 40 = 10 ms past windowStart.
            weightedTime += System.Math.Max(0, (time - windowStart).TotalMilliseconds) * weight;
            return summary != null;
        }

        /// <summary>Closes the open window.</summary>
        public bool Finish(out SegmentSummary summary)
        {
            summary = windowIndex != long.MinValue ? BuildSummary() : null;
            windowIndex = long.MinValue; ClearTotals();
            return summary != null;
        }

        public bool TryFinishIfExpired(System.DateTime now, out SegmentSummary summary)
        {
            summary = null;
            // The window closes only once now falls into a later window than the open one.
            if (windowIndex == long.MinValue || now.Ticks / WindowTicks <= windowIndex) return false;
            return Finish(out summary);
        }

        private void ClearTotals()
        {
            weightedTime = totalWeight = positiveWeight = negativeWeight = 0;
            minValue = double.MaxValue; maxValue = double.MinValue;
        }

        private SegmentSummary BuildSummary()
        {
            // A window that only ever received rejected samples has zero weight and yields
            // nothing.
            if (totalWeight <= 0) return null;
            int minimumWeight = System.Math.Max(1, MinimumSampleWeight);
            double minimumImbalance = System.Math.Max(0, System.Math.Min(1, MinimumImbalance));
            int maximumSteps = System.Math.Max(1, System.Math.Min(50, MaximumSpanSteps));
            double step = scale > 0 ? scale : 0.01;
            // The window is rejected when its span exceeds the step limit, its weight is too
            // small, or it is not one-sided enough. Example: min 100.00, max 100.12 with step 0.01
            // is 12 steps, which exceeds 10. Positive 80 and negative 20 give 60 / 100 = 0.6,
            // which is below 0.7.
            if ((maxValue - minValue) / step > maximumSteps || totalWeight < minimumWeight || System.Math.Abs(positiveWeight - negativeWeight) / totalWeight < minimumImbalance) return null;

            return new SegmentSummary
            {
                AverageTime = windowStart.AddMilliseconds(weightedTime / totalWeight),
                MinValue = minValue, MaxValue = maxValue, TotalWeight = totalWeight, AbsoluteWeight = positiveWeight + negativeWeight,
                PositiveWeight = positiveWeight, NegativeWeight = negativeWeight, NetWeight = positiveWeight - negativeWeight,
                Direction = positiveWeight > negativeWeight ? 1 : positiveWeight < negativeWeight ? -1 : 0, StepCount = CountSteps(minValue, maxValue, step),
            };
        }

        /// <summary>Number of whole steps between two values; 0 when the step is not positive or the range is empty.</summary>
        public static int CountSteps(double low, double high, double step)
        {
            if (step <= 0 || high <= low) return 0;
            // Rounded, so a span of 11.6 steps counts as 12.
            return (int)System.Math.Round((high - low) / step);
        }
    }

    public static class ClusterBuilder2
    {
        /// <summary>
        /// Groups same-direction samples that lie within two tolerances of the first sample's price and
        /// follow each other within the clamped time gap.
        /// </summary>
        public static System.Collections.Generic.List<ReloadZone> BuildClusters(
            System.DateTime[] times, double[] prices, int[] directions, double[] weights,
            int count, double tolerance, double maxGapSeconds, int minimumCount, System.DateTime since, int maximumClusters = 200)
        {
            System.Collections.Generic.List<ReloadZone> zones = new System.Collections.Generic.List<ReloadZone>();
            // Fewer than two samples cannot reach the minimum cluster size of 2.
            if (times == null || count < 2 || tolerance <= 0) return zones;

            // Membership is measured from the anchor sample's price, not a running mean. A
            // tolerance of 0.5 accepts prices within ±1.0 of the anchor.
            double priceRange = tolerance * 2;
            double gapSeconds = System.Math.Max(5.0, System.Math.Min(300.0, maxGapSeconds));
            int requiredCount = System.Math.Max(2, System.Math.Min(10, minimumCount));
            bool[] used = new bool[count];
            System.Collections.Generic.List<int> members = new System.Collections.Generic.List<int>(8);

            for (int i = 0; i < count; i++)
            {
                // Each unused, directional sample at or after since starts a candidate cluster.
                if (used[i] || directions[i] == 0 || times[i] < since) continue;

                double anchorPrice = prices[i], totalWeight = weights[i];
                int memberCount = 1;
                System.DateTime lastTime = times[i];
                members.Clear();
                members.Add(i);

                for (int j = i + 1; j < count; j++)
                {
                    // The gap is measured from the last accepted member, so runs of
                    // other-direction samples can end the cluster. The break assumes times are
                    // ascending.
                    if ((times[j] - lastTime).TotalSeconds > gapSeconds) break;
                    if (used[j] || directions[j] != directions[i]) continue;
                    if (System.Math.Abs(prices[j] - anchorPrice) > priceRange) continue;

                    memberCount++; totalWeight += weights[j]; lastTime = times[j]; members.Add(j);
                }

                // Members of a cluster that is too small stay unused and may still join later
                // clusters.
                if (memberCount < requiredCount) continue;
                foreach (int member in members) used[member] = true;
                zones.Add(new ReloadZone { Price = anchorPrice, StartTime = times[i], EndTime = lastTime, Direction = directions[i], Count = memberCount, TotalWeight = totalWeight });
                if (zones.Count >= maximumClusters) break;
            }

            return zones;
        }
    }

    /// <summary>
    /// One history record: per-index primary and secondary values starting at <see cref="FirstIndex"/>.
    /// </summary>
    public sealed class Bucket
    {
        public long Timestamp, FirstIndex;
        public long LastPrimaryIndex = long.MinValue, FirstSecondaryIndex = long.MinValue;
        public float[] PrimaryValues = System.Array.Empty<float>(), SecondaryValues = System.Array.Empty<float>();

        /// <summary>
        /// The longer of the two arrays, since either side may be empty.
        /// </summary>
        public int SampleCount => System.Math.Max(PrimaryValues.Length, SecondaryValues.Length);
        /// <summary>
        /// Indexes outside the stored range read as 0.
        /// </summary>
        public double GetPrimaryValue(long index) { long offset = index - FirstIndex; return offset >= 0 && offset < PrimaryValues.Length ? PrimaryValues[offset] : 0f; }
        public double GetSecondaryValue(long index) { long offset = index - FirstIndex; return offset >= 0 && offset < SecondaryValues.Length ? SecondaryValues[offset] : 0f; }
    }
}
