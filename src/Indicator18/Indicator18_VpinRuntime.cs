/*
 * Computes VPIN-style order-flow figures from volume buckets. VpinIngestTrade splits each trade's
 * volume by aggressor side into Total and Delta3. Once their sum reaches Capacity, CompleteBucket
 * stores a RangeSample and RecalculateVpin refreshes the rolling values. MinPrice becomes the
 * volume-weighted absolute imbalance and MaxPrice the mean signed imbalance. ComputeAr1 fits a
 * lag-1 regression of the signed imbalance into SellVolume (slope) and BuyVolume (intercept).
 * GetVpinResult packages these with a class based on the slope, ComputeVpinAdjustment turns a
 * result into a small modifier, and ComputeDynamicBucketSize sizes buckets from the metaorder
 * history.
 */
using System;
using System.Globalization;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        internal VpinState2 VpinState;

        internal void EnsureVpinRuntime(int bucketSize, int windowBuckets)
        {
            if (VpinState == null)
                VpinState = new VpinState2(bucketSize, windowBuckets);
        }

        internal void ResetVpinRuntime(int bucketSize, int windowBuckets)
        {
            VpinState = new VpinState2(bucketSize, windowBuckets);
        }

        internal void VpinIngestTrade(double volume, int aggressorSide, DateTime timeUtc)
        {
            if (VpinState == null) return;
            // Volume with an unknown side is split evenly between both sides.
            if (aggressorSide > 0)
                VpinState.Total += volume;
            else if (aggressorSide < 0)
                VpinState.Delta3 += volume;
            else
            {
                VpinState.Total += volume * 0.5;
                VpinState.Delta3 += volume * 0.5;
            }

            double curVol = VpinState.Total + VpinState.Delta3;
            // A single large trade can overshoot Capacity, and its whole volume lands in one
            // bucket.
            if (curVol >= VpinState.Capacity)
            {
                CompleteBucket(timeUtc);
            }
        }

        private void CompleteBucket(DateTime timeUtc)
        {
            var v = VpinState;
            var bucket = new RangeSample
            {
                Center = v.Total,
                Width = v.Delta3,
                Top = v.Total + v.Delta3,
                Time = timeUtc,
            };
            double total = bucket.Center + bucket.Width;
            // Bottom is the signed imbalance in −1..1: 70 buy and 30 sell give 0.4, and an empty
            // bucket gives 0.
            bucket.Bottom = total > 0 ? (bucket.Center - bucket.Width) / total : 0.0;

            v.Records.Add(bucket);
            // Keeps 20 buckets beyond the MaxRecords calculation window.
            while (v.Records.Count > v.MaxRecords + 20)
                v.Records.RemoveAt(0);

            v.Total = 0;
            v.Delta3 = 0;

            RecalculateVpin();
        }

        private void RecalculateVpin()
        {
            var v = VpinState;
            int n = Math.Min(v.Records.Count, v.MaxRecords);
            // At least 5 buckets are needed; until then the previous values stay.
            if (n < 5) return;

            int startIdx = v.Records.Count - n;

            double sumAbsImb = 0, sumTotal = 0;
            for (int i = startIdx; i < v.Records.Count; i++)
            {
                var b = v.Records[i];
                sumAbsImb += Math.Abs(b.Center - b.Width);
                sumTotal += b.Top;
            }
            // Example: buckets (70, 30) and (40, 60) give (40 + 20) / 200 = 0.3.
            v.MinPrice = sumTotal > 0 ? sumAbsImb / sumTotal : 0;

            double sumBVP = 0;
            for (int i = startIdx; i < v.Records.Count; i++)
                sumBVP += v.Records[i].Bottom;
            v.MaxPrice = sumBVP / n;

            ComputeAr1(v, startIdx, n);
        }

        private static void ComputeAr1(VpinState2 state, int startIdx, int n)
        {
            // Least-squares fit of each bucket's Bottom against the previous bucket's Bottom
            // within the window. Fewer than 10 buckets leaves the previous fit in place.
            if (n < 10)
                return;

            double sumXY = 0, sumX = 0, sumY = 0, sumX2 = 0;
            int cnt = 0;
            for (int i = startIdx + 1; i < state.Records.Count; i++)
            {
                double prev = state.Records[i - 1].Bottom;
                double curr = state.Records[i].Bottom;
                sumX += prev;
                sumY += curr;
                sumXY += prev * curr;
                sumX2 += prev * prev;
                cnt++;
            }

            if (cnt < 5)
                return;

            double meanX = sumX / cnt;
            double meanY = sumY / cnt;
            double num = sumXY / cnt - meanX * meanY;
            double den = sumX2 / cnt - meanX * meanX;

            // When the earlier values are nearly constant, the slope is set to 0 and the intercept
            // to the mean of the later values.
            if (Math.Abs(den) < 1e-10)
            {
                state.SellVolume = 0;
                state.BuyVolume = meanY;
            }
            else
            {
                state.SellVolume = num / den;
                state.BuyVolume = meanY - state.SellVolume * meanX;
            }
        }

        internal VpinResult GetVpinResult()
        {
            var r = new VpinResult();
            // With fewer than 5 buckets, only a warm-up label is returned.
            if (VpinState == null || VpinState.Records.Count < 5)
            {
                r.Label = Resources.TextResources.VpinWarmupText();
                return r;
            }

            r.Center = VpinState.MinPrice;
            r.Width = VpinState.MaxPrice;
            r.Top = VpinState.SellVolume;
            r.Count = VpinState.Records.Count;

            // A slope above 0.05 maps to Pivot, below −0.05 to Resistance, and anything else to
            // Support.
            if (r.Top > 0.05) r.Kind = ImbalanceLevel.Pivot;
            else if (r.Top < -0.05) r.Kind = ImbalanceLevel.Resistance;
            else r.Kind = ImbalanceLevel.Support;

            r.Bottom = 0;
            r.Label = string.Format(CultureInfo.InvariantCulture,
                Resources.TextResources.VpinSummaryFormat(), r.Center, r.Width, r.Top, r.Kind, r.Count);
            return r;
        }

        internal double VpinComputeIaHalf()
        {
            if (VpinState == null) return 0;
            var v = VpinState;
            int n = Math.Min(v.Records.Count, v.MaxRecords);
            if (n < 5) return 0;
            int startIdx = v.Records.Count - n;

            // Square-root-weighted imbalance. Example: a single bucket with 100 buy and 25 sell
            // gives (10 − 5) / 15 ≈ 0.33.
            double sumSqrtBuy = 0, sumSqrtSell = 0;
            for (int i = startIdx; i < v.Records.Count; i++)
            {
                var b = v.Records[i];
                sumSqrtBuy += Math.Sqrt(Math.Max(0, b.Center));
                sumSqrtSell += Math.Sqrt(Math.Max(0, b.Width));
            }
            double total = sumSqrtBuy + sumSqrtSell;
            return total < 1e-10 ? 0 : Math.Abs(sumSqrtBuy - sumSqrtSell) / total;
        }

        internal int ComputeDynamicBucketSize()
        {
            var m = MetaorderState;
            // Returns the default 500 until at least three completed metaorders exist.
            if (m == null || m.Entries.Count < 3) return 500;

            int lookback = Math.Min(20, m.Entries.Count);
            int startIdx = m.Entries.Count - lookback;

            double sumQ = 0;
            for (int i = startIdx; i < m.Entries.Count; i++)
                sumQ += m.Entries[i].Price;
            double avgQ = sumQ / lookback;

            double omega = AbsorptionMinAttackVolume;
            // 500 is scaled by the mean metaorder volume (entry Price) over
            // AbsorptionMinAttackVolume floored at 1, then clamped to 200..2000. Example: mean
            // 1000 with omega 250 gives 2000.
            int adjusted = (int)(500.0 * avgQ / Math.Max(1.0, omega));
            return Math.Max(200, Math.Min(2000, adjusted));
        }

        internal static double ComputeVpinAdjustment(VpinResult vpin, bool signalIsCounter)
        {
            if (vpin.Count < 5) return 0;
            double mod = 0;

            // Adds 0.05 when a counter signal meets Resistance or a non-counter signal meets
            // Pivot. Counter signals then lose 0.03 when Center ≥ 0.7 or gain 0.02 when Center ≤
            // 0.3.
            if (signalIsCounter && vpin.Kind == ImbalanceLevel.Resistance)
                mod += 0.05;
            else if (!signalIsCounter && vpin.Kind == ImbalanceLevel.Pivot)
                mod += 0.05;

            if (signalIsCounter && vpin.Center >= 0.7)
                mod -= 0.03;

            if (signalIsCounter && vpin.Center <= 0.3)
                mod += 0.02;

            return mod;
        }
    }
}
