/*
 * Builds volume-clock bars. Each trade's volume accumulates until the bar total reaches Capacity;
 * a MetaorderEntry summary is then appended to a history capped at 200 and the accumulators reset.
 * VolumeClockIngestTrade splits volume by aggressor side and numbers every call with a running
 * Sequence. The other methods read that history by offset, sum per-bar deltas over recent bars, or
 * report counts. Nothing happens until ResetVolumeClockRuntime creates the state.
 */
using System;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        internal VolumeClockState VolClockState;

        internal void ResetVolumeClockRuntime(int barSize = 0)
        {
            VolClockState = new VolumeClockState(barSize);
        }

        internal bool VolumeClockIngestTrade(double price, double volume, int aggressorSide, DateTime timeUtc)
        {
            if (VolClockState == null)
                return false;

            var state = VolClockState;
            // The sequence number is taken before the increment, so the first trade gets 0 and
            // each bar records the index range it covered.
            int curTradeTimeIndex = state.Sequence;
            state.Sequence++;

            // The first trade of a bar seeds its opening price (Total), both price trackers, its
            // start time and its starting sequence index.
            if (state.Count == 0)
            {
                state.Total = price;
                state.MinPrice = price;
                state.MaxPrice = price;
                state.LastTime = timeUtc;
                state.Index = curTradeTimeIndex;
            }

            // Volume holds the latest price. MinPrice is raised to the largest price seen and
            // MaxPrice lowered to the smallest, which matches their MinValue/MaxValue reset values
            // below.
            state.Volume = price;
            if (price > state.MinPrice) state.MinPrice = price;
            if (price < state.MaxPrice) state.MaxPrice = price;
            // BuyVolume is the bar's total volume and drives the Capacity check. SellVolume gets
            // positive-side volume and Delta2 negative-side volume, and unknown-side volume splits
            // evenly: 10 with side 0 adds 5 to each.
            state.BuyVolume += volume;
            state.Count++;

            if (aggressorSide > 0)
                state.SellVolume += volume;
            else if (aggressorSide < 0)
                state.Delta2 += volume;
            else
            {
                state.SellVolume += volume * 0.5;
                state.Delta2 += volume * 0.5;
            }

            // The trade that reaches Capacity belongs to the finished bar, so a bar can exceed
            // Capacity; only that trade returns true.
            if (state.BuyVolume >= state.Capacity)
            {
                var completed = new MetaorderEntry
                {
                    Count = state.Flushes,
                    Start2 = state.LastTime,
                    End = timeUtc,
                    Open = state.Total,
                    Close3 = state.MinPrice,
                    High = state.MaxPrice,
                    Low = state.Volume,
                    Mean = state.BuyVolume,
                    Median = state.SellVolume,
                    Maximum = state.Delta2,
                    Minimum = state.SellVolume - state.Delta2,
                    BarCount = state.Count,
                    TradeCount = state.Index,
                    TickCount = curTradeTimeIndex,
                };

                state.Entries.Add(completed);
                state.Flushes++;
                if (state.Entries.Count > 200)
                    state.Entries.RemoveAt(0);

                state.BuyVolume = 0;
                state.SellVolume = 0;
                state.Delta2 = 0;
                state.Count = 0;
                state.MinPrice = double.MinValue;
                state.MaxPrice = double.MaxValue;
                state.Total = 0;
                state.Volume = 0;
                state.LastTime = DateTime.MinValue;

                return true;
            }

            return false;
        }

        internal double VolumeClockGetDeltaSum(int lastNBars)
        {
            if (VolClockState == null)
                return 0;

            var bars = VolClockState.Entries;
            int count = bars.Count;
            if (count == 0) return 0;

            // Sums the stored SellVolume − Delta2 values of the newest lastNBars bars; a count
            // larger than the history uses all bars.
            int startIdx = Math.Max(0, count - lastNBars);
            double sum = 0;
            for (int i = startIdx; i < count; i++)
                sum += bars[i].Minimum;

            return sum;
        }

        internal int VolumeClockGetTradeTimeIndex()
        {
            return VolClockState?.Sequence ?? 0;
        }

        internal int VolumeClockGetCompletedBarCount()
        {
            return VolClockState?.Entries.Count ?? 0;
        }

        internal MetaorderEntry? VolumeClockGetBar(int offset)
        {
            if (VolClockState == null) return null;
            var bars = VolClockState.Entries;
            // Offset 0 is the newest completed bar; out-of-range offsets return null.
            int idx = bars.Count - 1 - offset;
            if (idx < 0 || idx >= bars.Count) return null;
            return bars[idx];
        }
    }
}
