/*
 * Plain data holders for bar, tick, pattern, order, price-point, OHLC and signal records, plus a
 * cache that keeps a list of price points and a list of bar statistics between captures. The
 * record types are mutable field bags with no logic; a few also expose an existing field under a
 * second, read-only name. SeriesCache owns its two lists and is the only code here that clears or
 * prunes them. Other code writes its two timestamps, and the cache itself only resets them in
 * Clear.
 */
using System;
using System.Collections.Generic;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using static Indicator18.Indicator18;

namespace App.Planning
{
    public sealed class BarSnapshot
    {
        public DateTime Time;
        public bool IsFinal;
        public double Open;
        public int TradeCount;
        public double High;
        public double Low;
        public double Close;
        /// <summary>
        /// Read-only second name for Time, so both always return the same value.
        /// </summary>
        public DateTime A => Time;
    }

    public sealed class TickSnapshot
    {
        public DateTime Time;
        public double Bid;
        public double Ask;
        public int Size;
        public double Mid;
        public double Last;
    }

    public sealed class BarPatternFlags
    {
        public DateTime Time;
        public bool IsBullish;
        public double Range;
        public double Open;
        public double Close;
        public bool IsDoji;
        public bool IsMarubozu;
        public bool HasGap;
        public bool IsHigher;
        public double Body;
        public bool IsLower;
        public bool IsInside;
        public bool IsOutside;
    }

    public sealed class OrderInfo
    {
        public DateTime OpenTime;
        public DateTime CloseTime;
        public int Quantity;
        public int Leverage;
        public double EntryPrice;
        public double ExitPrice;
        public int Side;
        public double StopLoss;
        public double TakeProfit;
        public double Pnl;
        public bool IsFilled;
        public double Commission;
        public double Swap;
        public string Comment;
        internal LevelLifeState Handle;
        /// <summary>
        /// Read-only second name for CloseTime.
        /// </summary>
        public DateTime a => CloseTime;
    }

    public sealed class PricePoint
    {
        public DateTime Time;
        public double Value;
        public double Price;
        public int Count;
        public bool IsValid;
    }

    public sealed class OhlcStats
    {
        public DateTime Time;
        public double Close;
        public double Open;
        public double High;
        public double Low;
        public double Volume;
        public double Median;
        public double Typical;
        public double Weighted;
        public double Upper;
        public double Lower;
        public double Middle;
        public double Spread;
        public double Range;
    }

    public sealed class SeriesCache
    {
        /// <summary>
        /// These capacities only reserve space up front. The lists start empty and still grow past
        /// 4096 and 2048 entries.
        /// </summary>
        public readonly List<PricePoint> Points = new List<PricePoint>(4096);
        public readonly List<OhlcStats> Bars = new List<OhlcStats>(2048);
        public DateTime OldestTime;
        public DateTime NewestTime;

        // The tape feeder stamps OldestTime and the book feeder NewestTime on each capture.
        public DateTime mTapeUtc => this.OldestTime;
        public DateTime mBookUtc => this.NewestTime;

        /// <summary>
        /// Empties both lists and puts both timestamps back to DateTime.MinValue, which is also
        /// what a new cache starts with.
        /// </summary>
        public void Clear()
        {
            this.Points.Clear();
            this.Bars.Clear();
            this.OldestTime = DateTime.MinValue;
            this.NewestTime = DateTime.MinValue;
        }

        /// <summary>
        /// Removes null points and any point strictly earlier than utcTime. With a cutoff of 10:00,
        /// a point at 10:00 stays and one at 09:59 goes. Bars and both timestamps are left
        /// unchanged, and the count check skips the scan when the list is empty.
        /// </summary>
        public void PruneBefore(DateTime utcTime)
        {
            if (this.Points.Count > 0)
                this.Points.RemoveAll(delegate(PricePoint p) { return p == null || p.Time < utcTime; });
        }

        /// <summary>
        /// Applies the same rule as PruneBefore to Bars only, so trimming both lists needs both
        /// calls.
        /// </summary>
        public void PruneBarsBefore(DateTime utcTime)
        {
            if (this.Bars.Count > 0)
                this.Bars.RemoveAll(delegate(OhlcStats p) { return p == null || p.Time < utcTime; });
        }
    }

    public sealed class SignalInfo
    {
        public DateTime Time;
        public int Direction;
        public double Strength;
        public double Entry;
        public int BarCount;
        public double Exit;
        public string Label;
        internal LevelLifeState Handle;
    }
}
