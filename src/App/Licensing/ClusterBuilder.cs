/*
 * Groups consecutive points into same-side clusters, groups same-side clusters into price stacks,
 * and finds the first later time that trades beyond a stack. BuildClusters walks a slice of points
 * and keeps one open cluster in a ClusterState passed by ref; Flush emits that cluster when a
 * point breaks continuity. BuildSummaries splits the clusters by bmg, sorts each side by bmf and
 * emits runs that sit close in price and time. FindExitTime binary-searches the times array past a
 * stack's bml and scans the lows or highs for a move beyond the stack. No state is kept between
 * calls.
 */
namespace App.Licensing;

using System;
using System.Collections.Generic;

/// <summary>
/// Execution-burst clustering and stacking. Pure stateless helpers.
/// </summary>
public static class ClusterBuilder
{
    /// <summary>
    /// 45 minutes in DateTime ticks; two neighbouring clusters in BuildSummaries may differ in A by
    /// at most this much and still join one stack.
    /// </summary>
    public static readonly long MergeSpan = TimeSpan.FromMinutes(45.0).Ticks;
    /// <summary>
    /// Largest gap in seconds between successive points that still keeps them in one cluster.
    /// </summary>
    public const double WindowSeconds    = 8.0;
    public const int    MinClusterSize    = 1;
    public const int MaxClusters = 100;
    public const int    ModeBuyOnly      = 1;
    public const int    ModeLongOnly      = 1;
    public const int ModeSellOnly = 2;
    public const int ModeBoth = 3;

    public static double ScaleMicro(double value) => value * 1e-6;

    /// <summary>
    /// Working state for BuildClusters: the thresholds and the output list are set once, and the
    /// other fields describe the cluster being built. It is passed by ref so that Flush and
    /// ClusterState_Reset change the caller's copy rather than a struct copy.
    /// </summary>
    private struct ClusterState
    {
        public bool IsOpen;
        public int tradeCount;
        public int minTrades;
        public double totalVolume;
        public double minVolume;
        public int side;
        public int mode;
        public List<AbsorptionCluster> output;
        public DateTime lastTime;
        public double lastPrice;
        public double peakSize;
    }

    /// <summary>
    /// Emits the open cluster only if it meets both minTrades and minVolume and its side passes the
    /// mode filter, then closes it in every case. With nothing open it does nothing, so callers may
    /// flush without checking first.
    /// </summary>
    private static void Flush(ref ClusterState state)
    {
        if (!state.IsOpen) return;

        if (state.tradeCount >= state.minTrades && state.totalVolume >= state.minVolume)
        {
            bool isBuy = state.side > 0;
            // Mode 0 and ModeBoth accept both sides, 1 keeps only positive sides and ModeSellOnly
            // keeps only non-positive ones; any other mode value drops every cluster.
            bool accepted = state.mode == 0 || state.mode == ModeBoth || (state.mode == 1 && isBuy) || (state.mode == ModeSellOnly && !isBuy);
            if (accepted)
                state.output.Add(new AbsorptionCluster
                {
                    A = state.lastTime,
                    bmf = state.lastPrice,
                    a = state.totalVolume,
                    bmg = isBuy,
                    B = state.peakSize,
                    bmh = state.tradeCount
                });
        }
        state.IsOpen = false;
    }

    /// <summary>
    /// Scans points[start..end], with end inclusive and clamped to the list, and returns the
    /// clusters in the order they closed. The result is empty when points is null or empty or
    /// tickSize is not positive.
    /// </summary>
    public static List<AbsorptionCluster> BuildClusters(
        IReadOnlyList<AbsorptionPoint> points,
        int start, int end,
        double tickSize,
        double minVolume,
        int maxSpreadTicks,
        int mode,
        int minTrades)
    {
        var state = new ClusterState { minTrades = minTrades, minVolume = minVolume, mode = mode, output = [] };

        if (points is not { Count: > 0 }) return state.output;
        if (tickSize <= 0) return state.output;

        // A tolerance of one millionth of a tick, so float rounding does not reject a value
        // exactly at a limit. Example: tickSize 0.25 and maxSpreadTicks 2 give maxSpread
        // 0.50000025 and maxStep 0.25000025.
        double epsilon = ScaleMicro(tickSize);
        double maxSpread = maxSpreadTicks * tickSize + epsilon;
        double maxStep = MinClusterSize * tickSize + epsilon;

        ClusterState_Reset(ref state);

        for (int n = Math.Max(0, start); n <= end && n < points.Count; n++)
        {
            var point = points[n];

            // A zero bmd ends the current cluster, while a non-positive bme skips the point
            // without ending it.
            if (point.bmd == 0) { Flush(ref state); continue; }
            if (point.bme <= 0) continue;

            // A point whose B minus a exceeds the spread limit closes the cluster and is not
            // counted.
            if (point.B - point.a > maxSpread) { Flush(ref state); continue; }

            double mid = (point.a + point.B) * 0.5;
            // A point extends the cluster only if it has the same side, lies within 8 seconds of
            // the last point in either direction, and has a midpoint within one tick of the
            // previous midpoint. A cluster can therefore drift step by step across many ticks.
            bool continues = state.IsOpen
                   && state.side == point.bmd
                   && Math.Abs((point.A - state.lastTime).TotalSeconds) <= WindowSeconds
                   && Math.Abs(mid - state.lastPrice) <= maxStep;

            if (!continues)
            {
                Flush(ref state);
                state.IsOpen = true; state.side = point.bmd;
                state.totalVolume = 0; state.tradeCount = 0; state.peakSize = 0;
            }

            state.totalVolume += point.bme;
            state.tradeCount++; state.lastPrice = mid; state.lastTime = point.A;
            // peakSize keeps the largest b seen in the cluster.
            if (point.b > state.peakSize) state.peakSize = point.b;
        }

        // Emits the last cluster if it is still open at the end of the slice.
        Flush(ref state);
        return state.output;
    }

    private static void ClusterState_Reset(ref ClusterState state)
    {
        state.IsOpen = false; state.side = 0; state.tradeCount = 0;
        state.totalVolume = 0; state.lastPrice = 0; state.peakSize = 0;
        state.lastTime = default;
    }

    /// <summary>
    /// Returns the buy stacks first, then the sell stacks, each in ascending bmf. It needs at least
    /// two clusters and a positive tickSize.
    /// </summary>
    public static List<AbsorptionStack> BuildSummaries(
        IReadOnlyList<AbsorptionCluster> clusters, double tickSize, int minCount)
    {
        var stacks = new List<AbsorptionStack>();
        if (clusters is not { Count: >= 2 } || tickSize <= 0) return stacks;

        // Clamps minCount to the range 2..6, so 1 becomes 2 and 10 becomes 6.
        minCount = Math.Max(MinClusterSize + 1, Math.Min(6, minCount));

        // Neighbouring clusters up to three ticks apart in price may join the same stack.
        double maxGap = 3 * tickSize + ScaleMicro(tickSize);

        for (int pass = 0; pass < 2; pass++)
        {
            bool isBuy = pass == 0;
            var sideClusters = new List<AbsorptionCluster>();
            for (int k = 0; k < clusters.Count; k++)
                if (clusters[k].bmg == isBuy) sideClusters.Add(clusters[k]);

            if (sideClusters.Count < minCount) continue;

            sideClusters.Sort((x, y) => x.bmf.CompareTo(y.bmf));

            int first = 0;
            // The loop runs one step past the end so that n == Count forces the last run to close.
            // Only adjacent sorted clusters are compared, so a stack may span more than three
            // ticks overall.
            for (int n = 1; n <= sideClusters.Count; n++)
            {
                bool joins = n < sideClusters.Count
                       && sideClusters[n].bmf - sideClusters[n - 1].bmf <= maxGap
                       && Math.Abs(sideClusters[n].A.Ticks - sideClusters[n - 1].A.Ticks) <= MergeSpan;

                if (joins) continue;

                int count = n - first;
                // Runs shorter than minCount are dropped; first still moves on to n.
                if (count >= minCount)
                {
                    // The time range comes from the smallest and largest A, because the clusters
                    // were sorted by price and not by time.
                    double volume = 0; long firstTicks = long.MaxValue, lastTicks = long.MinValue;
                    for (int m = first; m < n; m++)
                    {
                        volume += sideClusters[m].a;
                        long ticks = sideClusters[m].A.Ticks;
                        if (ticks < firstTicks) firstTicks = ticks;
                        if (ticks > lastTicks) lastTicks = ticks;
                    }

                    stacks.Add(new AbsorptionStack
                    {
                        A = isBuy,
                        bmi = sideClusters[first].bmf,
                        a = sideClusters[n - 1].bmf,
                        B = volume,
                        bmj = count,
                        bmk = firstTicks,
                        bml = lastTicks,
                        bmm = 0,
                    });
                }

                first = n;
            }
        }

        return stacks;
    }

    /// <summary>
    /// Returns the first times entry after the stack's bml whose low falls more than one tick below
    /// bmi (buy stack) or whose high rises more than one tick above a (sell stack). Returns 0 when
    /// there is no such entry or fewer than two entries. times must be ascending for the binary
    /// search to work.
    /// </summary>
    public static long FindExitTime(
        AbsorptionStack stack,
        long[] times, double[] lows, double[] highs, int count,
        double tickSize)
    {
        if (count <= 1 || times == null) return 0;

        // Only indices up to count - 2 are checked, so the final entry is never returned.
        int last = count - 2;
        double tolerance = tickSize * MinClusterSize + ScaleMicro(tickSize);

        // Upper-bound search: lo ends at the first index whose time is strictly greater than bml.
        int lo = 0, hi = count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (times[mid] <= stack.bml) lo = mid + 1;
            else                         hi = mid;
        }

        for (int n = lo; n <= last && n >= 0; n++)
        {
            if (stack.A ? (lows[n] < stack.bmi - tolerance)
                        : (highs[n] > stack.a   + tolerance))
                return times[n];
        }

        return 0;
    }
}
