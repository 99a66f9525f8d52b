/*
 * Holds trade records and the per-symbol book that groups them. Trade is a mutable set of fields
 * whose price levels start as NaN to mean unset. TradeBook keeps its trades in one array and
 * answers lookups by scanning it in order and matching on Side, while two switches map a side onto
 * one of three enabled flags or values.
 */
using System;
using App.Levels;
using N = Contracts.LevelKind;

namespace Contracts
{
    /// <summary>One trade with its state, fill data and price levels (NaN when unset).</summary>
    public sealed class Trade
    {
        public N Side;
        public int Status;
        public int Id;
        public double Size;
        public DateTime OpenedAt;
        public DateTime ClosedAt;
        public TouchOutcome Notifier;
        public int Lots;
        public double Profit;
        public bool IsLong;
        public bool IsFilled;
        public bool IsCancelled;
        public double HighWater = double.NaN;
        public double LowWater = double.NaN;
        public double StopLevel = double.NaN;
        public double TargetLevel = double.NaN;
        public double TrailingLevel = double.NaN;
    }

    /// <summary>The trades of one symbol plus per-side switches and values.</summary>
    public sealed class TradeBook
    {
        public string Symbol = Resources.TextResources.DefaultSymbolName();
        public DateTime LastUpdate;
        public bool IsLoaded;
        /// <summary>
        /// Starts empty, so every lookup below returns null or 0 until trades are assigned.
        /// </summary>
        public Trade[] Trades = new Trade[0];
        public int ConsecutiveLosses;
        public bool LongEnabled;
        public bool ShortEnabled;
        public bool NeutralEnabled;
        public double LongValue = double.NaN;
        public double ShortValue = double.NaN;
        public double NeutralValue = double.NaN;
        public int BarCount;
        public bool IsDirty;

        /// <summary>First trade on <paramref name="side"/> whose status is 1.</summary>
        public Trade FindOpenTrade(N side)
        {
            foreach (var trade in Trades)
                if (trade.Side == side && trade.Status == 1) return trade;
            return null;
        }

        public Trade FindLastTrade(N side)
        {
            // Keeps overwriting on each match, so the result is the matching trade with the
            // highest array index, not the latest by any timestamp.
            Trade last = null;
            foreach (var trade in Trades)
                if (trade.Side == side) last = trade;
            return last;
        }

        public int CountTrades(N side)
        {
            int count = 0;
            foreach (var trade in Trades)
                if (trade.Side == side) count++;
            return count;
        }

        public bool IsSideEnabled(N side)
        {
            switch (side)
            {
                // Any side other than the two named cases falls through to the neutral flag;
                // GetSideValue maps sides the same way onto the three values.
                case N.A: return LongEnabled;
                case N.a: return ShortEnabled;
                default: return NeutralEnabled;
            }
        }

        public double GetSideValue(N side)
        {
            switch (side)
            {
                case N.A: return LongValue;
                case N.a: return ShortValue;
                default: return NeutralValue;
            }
        }
    }
}
