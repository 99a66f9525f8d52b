/*
 * Groups consecutive trades that share the same nonzero aggressor side into one running metaorder
 * and archives each finished group as a CompletedMetaorder in a bounded history.
 * MetaorderIngestTrade drives the flow. It closes the open group when the side flips, when the gap
 * since its last trade exceeds MinEntries seconds, or when its age exceeds MaxDurationSec. Closing
 * goes through MetaorderCloseCurrentGroup, which appends the summary, trims the history and calls
 * MetaorderUpdateStats to refresh rolling figures over the last 20 entries. All methods share the
 * single MetaorderState object, so ingestion does nothing until EnsureMetaorderRuntime or
 * ResetMetaorderRuntime has created it.
 */
using System;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        internal MetaorderState2 MetaorderState;

        internal void EnsureMetaorderRuntime()
        {
            // State is created only once here, while ResetMetaorderRuntime replaces it every time,
            // discarding both the open group and the history.
            if (MetaorderState == null)
                MetaorderState = new MetaorderState2(50, 5, MetaorderDefaultMaxDurSec);
        }

        internal void ResetMetaorderRuntime()
        {
            MetaorderState = new MetaorderState2(50, 5, MetaorderDefaultMaxDurSec);
        }

        /// <summary>
        /// Ingest one trade into the active metaorder group.
        /// Same-direction trades within time bounds are grouped.
        /// </summary>
        internal void MetaorderIngestTrade(double price, double volume, int aggressorSide, DateTime timeUtc,
            int tradeTimeIndex, double sigma15min, double volume15min)
        {
            if (MetaorderState == null) return;
            // Trades with no known aggressor side neither open, extend nor close a group.
            if (aggressorSide == 0) return;

            var m = MetaorderState;
            bool shouldClose = false;

            // Index holds the aggressorSide that opened the group, and 0 means no group is open.
            if (m.Index != 0)
            {
                double gapSec  = (timeUtc - m.EndTime).TotalSeconds;
                double durSec  = (timeUtc - m.StartTime).TotalSeconds;

                // The checks run in order: a side change closes first, then the gap since EndTime
                // is compared with MinEntries, then the total age with MaxDurationSec. For
                // example, with MinEntries 10, a trade arriving 12 s after the last one closes the
                // group.
                if (aggressorSide != m.Index) shouldClose = true;
                else if (gapSec  > m.MinEntries)     shouldClose = true;
                else if (durSec  > m.MaxDurationSec)  shouldClose = true;
            }

            // Closing resets Index to 0, so the block below then opens a fresh group with this
            // trade as its first member.
            if (shouldClose)
                MetaorderCloseCurrentGroup(sigma15min, volume15min);

            if (m.Index == 0)
            {
                m.Index = aggressorSide;
                m.StartTime = timeUtc;
                // Direction keeps the first tradeTimeIndex of the group, and Status is overwritten
                // with the latest one on every trade, so together they give the index span.
                m.Direction = tradeTimeIndex;
                m.Volume = 0;
                m.Notional = 0;
                m.Count = 0;
                m.Prices.Clear();
            }

            m.Volume += volume;
            // Notional accumulates price × volume so that the close step can derive the
            // volume-weighted average price.
            m.Notional += price * volume;
            m.Count++;
            m.EndTime = timeUtc;
            m.Status = tradeTimeIndex;

            // Prices collects trade volumes as they stand, skipping zero volumes; those trades
            // still count in Count.
            if (volume > 0)
                m.Prices.Add(volume);
        }

        private void MetaorderCloseCurrentGroup(double sigma15min, double volume15min)
        {
            var m = MetaorderState;
            // There is nothing to archive when no group is open or the group has no trades.
            if (m.Index == 0 || m.Count == 0) return;

            // Duration is floored at 1 ms so that a single-trade group still gets a positive
            // duration.
            double duration = Math.Max(0.001, (m.EndTime - m.StartTime).TotalSeconds);
            double avgPrice = m.Volume > 0 ? m.Notional / m.Volume : 0;
            double ratio1h = volume15min > 0 ? m.Volume / volume15min : 0;

            double sigma = 0;
            // Sigma is the population standard deviation of the logs of the collected values, each
            // floored at 0.01 before the log. Fewer than two values give 0. Example: values 1 and
            // e² give logs 0 and 2, mean 1, variance 2 − 1 = 1, sigma 1.
            if (m.Prices.Count >= 2)
            {
                double sum = 0, sumSq = 0;
                int nv = m.Prices.Count;
                for (int vi = 0; vi < nv; vi++)
                {
                    double lv = Math.Log(Math.Max(m.Prices[vi], 0.01));
                    sum += lv;
                    sumSq += lv * lv;
                }
                double mean = sum / nv;
                double variance = sumSq / nv - mean * mean;
                sigma = variance > 0 ? Math.Sqrt(variance) : 0;
            }

            // Impact = 0.5 × sigma15min × sqrt(group volume / volume15min). Example: sigma15min
            // 0.02 and a group holding a quarter of volume15min give 0.5 × 0.02 × 0.5 = 0.005.
            double etaImpact = 0;
            if (sigma15min > 0 && volume15min > 0)
                etaImpact = 0.5 * sigma15min * Math.Sqrt(m.Volume / volume15min);

            // Values are stored under the CompletedMetaorder names as they stand: Price holds
            // total volume, Volume the duration in seconds, Count the tradeTimeIndex span, Bid the
            // volume ratio, Ask the average price and Depth the trade count.
            m.Entries.Add(new CompletedMetaorder
            {
                Index    = m.Index,
                Price    = m.Volume,
                Volume   = duration,
                Count    = m.Status - m.Direction + 1,
                Bid      = ratio1h,
                Ask      = avgPrice,
                Spread   = sigma,
                Depth    = m.Count,
                Start3   = m.StartTime,
                End      = m.EndTime,
                Hits     = m.Direction,
                Misses   = m.Status,
                Average  = etaImpact,
            });

            // The history is held to MaxEntries by dropping the oldest entry after each add.
            if (m.Entries.Count > m.MaxEntries)
                m.Entries.RemoveAt(0);

            // Stats are recomputed on every close, so readers such as MetaorderIsLargeDuration see
            // figures that include this entry.
            MetaorderUpdateStats();

            // Clearing Index marks that no group is open; the times, Direction and Status remain
            // until the next open overwrites them.
            m.Index = 0;
            m.Volume = 0;
            m.Notional = 0;
            m.Count = 0;
            m.Prices.Clear();
        }

        private void MetaorderUpdateStats()
        {
            // Over up to the last 20 entries, Vwap becomes the mean duration (entry Volume),
            // Imbalance its population standard deviation, and Spread the mean total volume (entry
            // Price).
            var m = MetaorderState;
            var history = m.Entries;
            int n = history.Count;
            int lookback = Math.Min(n, 20);
            if (lookback == 0) return;

            double sumDur = 0, sumSq = 0, sumQ = 0;
            for (int i = n - lookback; i < n; i++)
            {
                var md = history[i];
                sumDur += md.Volume;
                sumSq += md.Volume * md.Volume;
                sumQ += md.Price;
            }

            m.Vwap = sumDur / lookback;
            m.Spread = sumQ / lookback;
            double variance = sumSq / lookback - m.Vwap * m.Vwap;
            m.Imbalance = variance > 0 ? Math.Sqrt(variance) : 0;
        }

        internal int MetaorderGetActiveDirection() => MetaorderState?.Index ?? 0;
        internal double MetaorderGetActiveQ() => MetaorderState?.Volume ?? 0;

        /// <summary>
        /// Offset 0 is the newest completed group and 1 the one before it; out-of-range offsets
        /// return null.
        /// </summary>
        internal CompletedMetaorder? MetaorderGetCompleted(int offset)
        {
            if (MetaorderState == null) return null;
            var h = MetaorderState.Entries;
            int idx = h.Count - 1 - offset;
            if (idx < 0 || idx >= h.Count) return null;
            return h[idx];
        }

        /// <summary>
        /// This is the volume-weighted mean of the stored side over the last lastN entries.
        /// Example: side +1 with volume 300 and side −1 with volume 100 give (300 − 100) / 400 =
        /// 0.5. No volume gives 0.
        /// </summary>
        internal double MetaorderGetDirectionScore(int lastN)
        {
            if (MetaorderState == null) return 0;
            var history = MetaorderState.Entries;
            int n = history.Count;
            if (n == 0) return 0;
            int startIdx = Math.Max(0, n - lastN);
            double sumDirQ = 0;
            double sumQ = 0;
            for (int i = startIdx; i < n; i++)
            {
                sumDirQ += history[i].Index * history[i].Price;
                sumQ += history[i].Price;
            }
            return sumQ > 0 ? sumDirQ / sumQ : 0;
        }

        /// <summary>
        /// Flags a completed group whose duration exceeds the recent mean plus two standard
        /// deviations. When recent durations have no spread, it returns false.
        /// </summary>
        internal bool MetaorderIsLargeDuration(int offset = 0)
        {
            var m = MetaorderGetCompleted(offset);
            if (m == null) return false;
            var st = MetaorderState;
            if (st.Imbalance <= 0) return false;
            return m.Value.Volume > st.Vwap + 2.0 * st.Imbalance;
        }
    }
}
