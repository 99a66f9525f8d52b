/*
 * Keeps a per-price bid and ask book with best prices, and matches size decreases in the book
 * against trades at the same price and side. UpdateLevel records each size change: a decrease goes
 * into a 256-slot ring of pending reductions, and quick repeated increases count as refills for
 * that price. ApplyTrade infers a side when none is given and consumes matching pending
 * reductions, building executed totals per level. Both paths expire old ring entries against the
 * incoming time. GetLevel, TopLevels and VolumeAt read the results, and Reset clears them.
 */
namespace App.Licensing;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Order book level state container.
/// Tracks bid/ask sizes at price levels with timestamps, matches size reductions
/// to trades to estimate executions, and counts refreshed (iceberg) levels.
/// </summary>
public sealed class PriceLevelTracker {
    /// <summary>
    /// 256 slots. The index arithmetic masks with 255, so this value must stay at 256.
    /// </summary>
    public const int RingCapacity = 16 * 16;
    /// <summary>
    /// Largest number of adjacent price steps scanned when looking for a new best price or clearing
    /// crossed levels.
    /// </summary>
    public const int ScanDepth = 64;

    private readonly Dictionary<long, LevelState> bidLevels = [];
    private readonly Dictionary<long, LevelState> askLevels = [];

    /// <summary>
    /// Counts, per price, the levels that reached confirmCount refills; Reset(true) keeps them.
    /// </summary>
    private readonly Dictionary<long,int> bidRefreshCounts = [];
    private readonly Dictionary<long,int> askRefreshCounts = [];

    /// <summary>
    /// Parallel arrays that form the ring of pending size decreases; amounts are in thousandths of
    /// a size unit.
    /// </summary>
    private readonly long[] pendingTimes = new long[RingCapacity];
    private readonly long[] pendingPrices = new long[RingCapacity];
    private readonly long[] pendingAmounts = new long[RingCapacity];
    private readonly int[] pendingSides = new int[RingCapacity];
    private readonly long[] pendingSequences = new long[RingCapacity];

    private int ringHead;
    private int ringCount;
    private long sequenceCounter;

    private long lastTradePrice = long.MinValue;
    private int lastTradeSide;

    public long BestBid { get; private set; } = long.MinValue;
    public long BestAsk { get; private set; } = long.MaxValue;

    public long NewLevelCount { get; private set; }
    public long DirectionCount { get; private set; }
    public long CreatedCount { get; private set; }
    public long MergeCount { get; private set; }
    public long RepeatCount { get; private set; }
    public double Volume { get; private set; }

    /// <summary>
    /// Time limits in the units of the time arguments. reuseWindow bounds trade matching and ring
    /// expiry, mergeWindow the gap between a match and a refill, and staleAfter how long before a
    /// level's totals reset.
    /// </summary>
    public long reuseWindow = 150L;
    public long mergeWindow = 800L;
    public long staleAfter = 30_000L;
    public int confirmCount = 2;

    public void Restart() => Reset(false);

    /// <summary>
    /// true keeps the refresh counts so that TopLevels still works after a book reset; Restart
    /// discards them as well.
    /// </summary>
    public void Reset(bool keepRefreshCounts)
    {
        if (!keepRefreshCounts) ClearCounts();
        bidLevels.Clear(); askLevels.Clear();
        ringHead = ringCount = 0;
        BestBid = long.MinValue; BestAsk = long.MaxValue;
        lastTradePrice = long.MinValue; lastTradeSide = 0;
        NewLevelCount = DirectionCount = CreatedCount = MergeCount = RepeatCount = 0;
        Volume = 0.0; sequenceCounter = 0;
    }

    private LevelState GetOrCreate(Dictionary<long, LevelState> levels, long price)
    {
        if (!levels.TryGetValue(price, out var state)) { state = new LevelState(); levels[price] = state; }
        return state;
    }

    private double SizeAt(Dictionary<long, LevelState> levels, long price)
        => levels.TryGetValue(price, out var state) ? state.Size : 0.0;

    public void UpdateLevel(int side, long price, double size, long time)
    {
        // Negative and NaN sizes become 0.
        if (!(size >= 0)) size = 0;
        bool isBid = side > 0;
        var state = GetOrCreate(isBid ? bidLevels : askLevels, price);
        double delta = size - state.Size;

        state.Size = size;

        // Once a level has executed volume, Pending collects later size changes at the best price;
        // GetLevel adds Pending to TotalVolume.
        if (delta != 0 && state.PeakVolume > 0 && price == (isBid ? BestBid : BestAsk))
            state.Pending += delta;

        // A decrease is queued in thousandths, with side -1 for bids and 1 for asks, so a later
        // trade can claim it.
        if (delta > 0)
        {
            // A refill counts only if an increase of at least half the last matched size arrives
            // within mergeWindow of that match. lastTime is then zeroed so the same match is not
            // counted twice. Example: LastSize 10 and an increase of 6 within the window add 1 to
            // Accumulated, while an increase of 4 is ignored.
            if (state.lastTime != 0 && time - state.lastTime <= mergeWindow)
            {
                if (state.LastSize > 0 && delta >= state.LastSize * 0.5)
                {
                    state.Accumulated++;
                    state.lastTime = 0;
                    // The refresh count rises once, when Accumulated reaches confirmCount exactly;
                    // further refills add nothing.
                    if (state.Accumulated == confirmCount)
                    {
                        var counts = isBid ? bidRefreshCounts : askRefreshCounts;
                        counts.TryGetValue(price, out int count);
                        counts[price] = count + 1;
                    }
                }
            }
        }
        else if (delta < 0)
            Enqueue(time, price, isBid ? -1 : 1, (long)Math.Round(-delta * 1000.0));

        if (isBid)
        {
            // A positive bid at or above the best ask first zeroes the crossed ask levels.
            // Emptying the best bid searches down at most ScanDepth prices and leaves MinValue if
            // none is found.
            if (size > 0) { if (price >= BestAsk) ClearCrossed(price, true); if (price > BestBid) BestBid = price; }
            else if (price == BestBid)
            { BestBid = long.MinValue; for (long p = price - 1, n = 0; n < ScanDepth; p--, n++) if (SizeAt(bidLevels, p) > 0) { BestBid = p; break; } }
        }
        else
        {
            if (size > 0) { if (price <= BestBid) ClearCrossed(price, false); if (price < BestAsk) BestAsk = price; }
            else if (price == BestAsk)
            { BestAsk = long.MaxValue; for (long p = price + 1, n = 0; n < ScanDepth; p++, n++) if (SizeAt(askLevels, p) > 0) { BestAsk = p; break; } }
        }

        // Each update drops expired pending reductions.
        Expire(time);
    }

    /// <summary>
    /// Zeroes opposite-side sizes from the current best up to the new price, then finds the next
    /// best beyond it. The levels are zeroed but not removed, so they stay in the dictionaries.
    /// </summary>
    private void ClearCrossed(long price, bool fromBid)
    {
        if (fromBid)
        {
            for (long p = BestAsk, n = 0; p <= price && n < ScanDepth; p++, n++)
            { if (askLevels.TryGetValue(p, out var state)) state.Size = 0; }
            BestAsk = long.MaxValue;
            for (long p = price + 1, n = 0; n < ScanDepth; p++, n++)
                if (SizeAt(askLevels, p) > 0) { BestAsk = p; break; }
        }
        else
        {
            for (long p = BestBid, n = 0; p >= price && n < ScanDepth; p--, n++)
            { if (bidLevels.TryGetValue(p, out var state)) state.Size = 0; }
            BestBid = long.MinValue;
            for (long p = price - 1, n = 0; n < ScanDepth; p--, n++)
                if (SizeAt(bidLevels, p) > 0) { BestBid = p; break; }
        }
    }

    /// <summary>
    /// Volume is converted to thousandths and spent across ring entries, oldest first, that have
    /// the same price and matching side within reuseWindow. A positive side consumes ask reductions
    /// and a negative side bid reductions.
    /// </summary>
    public void ApplyTrade(long price, double volume, int side, long time)
    {
        if (side == 0) side = InferSide(price);
        if (side != 0) lastTradeSide = side;
        lastTradePrice = price;

        // When no side can be inferred, the trade only updates lastTradePrice.
        if (side != 0 && ringCount > 0)
        {
            int dir = (side > 0) ? 1 : -1;
            long remaining = (long)Math.Round(volume * 1000.0);
            int n = 0, idx = ringHead;

            while (n < ringCount && remaining > 0)
            {
                if (pendingAmounts[idx] > 0 && pendingPrices[idx] == price && pendingSides[idx] == dir
                    && Math.Abs(time - pendingTimes[idx]) <= reuseWindow)
                {
                    long matched = Math.Min(remaining, pendingAmounts[idx]);
                    pendingAmounts[idx] -= matched; remaining -= matched;
                    NewLevelCount++;

                    var state = GetOrCreate(dir > 0 ? askLevels : bidLevels, price);

                    // MergeCount counts matches on a level that already has volume, whose lastTime
                    // was cleared by a refill, and whose previous match is older than staleAfter.
                    if (staleAfter > 0 && state.lastTime == 0 && state.PeakVolume > 0 && state.startTime != 0 && time - state.startTime > staleAfter)
                    { MergeCount++; }
                    // A level whose last match is older than staleAfter starts its totals over.
                    if (staleAfter > 0 && state.lastTime != 0 && time - state.lastTime > staleAfter)
                    { state.TotalVolume = 0; state.Accumulated = 0; state.PeakVolume = 0; state.Pending = 0; }

                    // The first match on a level sets PeakVolume to the remaining size plus the
                    // matched amount and records the ring sequence. Further matches from that same
                    // queued reduction add to RepeatCount and Volume.
                    if (state.PeakVolume <= 0) { state.PeakVolume = state.Size + matched * 0.001; state.Pending = -matched * 0.001; state.sequence = pendingSequences[idx]; CreatedCount++; }
                    else if (pendingSequences[idx] == state.sequence)
                    { RepeatCount++; Volume = Volume + matched * 0.001; }

                    state.TotalVolume += matched * 0.001; state.lastTime = time; state.LastSize = matched * 0.001; state.startTime = time;
                }
                // The scan steps through every entry in ring order, whether or not it matched.
                n++; idx = (idx + 1) & 255;
            }
        }

        Expire(time);
    }

    /// <summary>
    /// Classifies the trade by its position against the mid of a valid, uncrossed book: above is 1,
    /// below is -1. At the mid or without a book it compares with the last trade price, and repeats
    /// the last side when the price is unchanged.
    /// </summary>
    private int InferSide(long price)
    {
        int side = 0;
        if (BestBid != long.MinValue && BestAsk != long.MaxValue && BestAsk > BestBid)
        {
            long sum = BestBid + BestAsk;
            // Comparing 2*price with the sum avoids dividing integer prices. Example: bid 100, ask
            // 103 and price 102 give 204 > 203, so the side is 1.
            if (2 * price > sum) side = 1; else if (2 * price < sum) side = -1;
        }
        if (side == 0 && lastTradePrice != long.MinValue)
            side = (price > lastTradePrice) ? 1 : ((price < lastTradePrice) ? -1 : lastTradeSide);
        if (side != 0) { DirectionCount++; }
        return side;
    }

    /// <summary>
    /// When the ring is full, the oldest entry is dropped; each new entry gets a rising sequence
    /// number.
    /// </summary>
    private void Enqueue(long time, long price, int side, long amount)
    {
        if (amount <= 0) return;
        if (ringCount >= RingCapacity) { pendingAmounts[ringHead] = 0; ringHead = (ringHead + 1) & 255; ringCount--; }
        int idx = (ringHead + ringCount) & 255;
        pendingTimes[idx] = time; pendingPrices[idx] = price; pendingSides[idx] = side; pendingAmounts[idx] = amount; pendingSequences[idx] = ++sequenceCounter;
        ringCount++;
    }

    /// <summary>
    /// Drops entries from the head while they are used up or older than reuseWindow, and stops at
    /// the first live, recent entry. Expired entries behind that entry therefore wait.
    /// </summary>
    private void Expire(long time)
    {
        while (ringCount > 0) { int idx = ringHead; if (pendingAmounts[idx] > 0 && time - pendingTimes[idx] <= reuseWindow) return; pendingAmounts[idx] = 0; ringHead = (idx + 1) & 255; ringCount--; }
    }

    /// <summary>
    /// Returns default when the price was never touched on that side; a positive side means bids,
    /// as in UpdateLevel.
    /// </summary>
    public H GetLevel(int side, long price)
    {
        var levels = side > 0 ? bidLevels : askLevels;
        if (!levels.TryGetValue(price, out var state))
            return default;
        return new H()
        {
            A = state.TotalVolume,
            a = state.PeakVolume > 0 ? Math.Max(0, state.TotalVolume + state.Pending) : 0,
            B = state.Accumulated,
        };
    }

    /// <summary>
    /// Lists prices with positive refresh counts, highest count first and ascending price on ties,
    /// cut to max entries.
    /// </summary>
    public List<(long, int)> TopLevels(int side, int max)
    {
        var result = new List<(long, int)>();
        foreach (var entry in side > 0 ? bidRefreshCounts : askRefreshCounts)
            if (entry.Value > 0) result.Add((entry.Key, entry.Value));
        result.Sort((x, y) => y.Item2 != x.Item2
                          ? y.Item2.CompareTo(x.Item2)
                          : x.Item1.CompareTo(y.Item1));
        if (result.Count > max) result.RemoveRange(max, result.Count - max);
        return result;
    }

    public void ClearCounts() { bidRefreshCounts.Clear(); askRefreshCounts.Clear(); }

    public double VolumeAt(int side, long price) => SizeAt(side > 0 ? bidLevels : askLevels, price);

    /// <summary>
    /// A positive configured value wins; otherwise the result is a quarter of the mean of the
    /// positive sizes, but never below 2. Example: sizes 4, 12 and 0 give a mean of 8, which yields
    /// 2; sizes 40 and 60 give 12.5.
    /// </summary>
    public static double DefaultThreshold(double configured, IEnumerable<double> sizes)
    {
        if (configured > 0) return configured;
        double sum = 0; int count = 0;
        foreach (double size in sizes) if (size > 0) { sum += size; count++; }
        return Math.Max(2.0, count > 0 ? (sum / count) * 0.25 : 0);
    }

    /// <summary>
    /// Formats the absolute value with the invariant culture, dividing by a million from 1e6 up and
    /// by a thousand from 10000 up, and picks a format resource by magnitude. Negative values get a
    /// resource prefix.
    /// </summary>
    public static string FormatQuantity(double value)
    {
        var culture = CultureInfo.InvariantCulture;
        double abs = Math.Abs(value);
        string text;
        if (abs >= 1e6) text = (abs / 1e6).ToString(Resources.TextResources.ad(), culture) + Resources.TextResources.aE();
        else if (abs >= 10000) text = (abs / 1000).ToString(Resources.TextResources.ad(), culture) + Resources.TextResources.ae();
        else if (abs >= 100) text = Math.Round(abs).ToString (Resources.TextResources.aF(), culture);
        else if (abs >= 10) text = abs.ToString(Resources.TextResources.aF(), culture);
        else text = abs.ToString(Resources.TextResources.af(), culture);
        return value < 0 ? Resources.TextResources.aG()+ text : text;
    }

    /// <summary>
    /// Per-price state: Size is the book size, and the other fields accumulate matched execution
    /// data.
    /// </summary>
    private sealed class LevelState
    {
        public double Size, TotalVolume, Accumulated, PeakVolume, Pending, LastSize;
        public long lastTime, startTime, sequence;
    }
}
