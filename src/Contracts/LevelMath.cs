/*
 * Tracks price levels whose value, per tick and side, stands out in repeated snapshots of price
 * and value arrays. Thresholds come from ComputeThreshold or UpdateAverage, and MidRange gives a
 * reference price. UpdateRecords creates a record when a value reaches the threshold, refreshes it
 * at half the threshold, and drops or expires it when it goes unseen. PruneRecords then removes
 * records expired too long ago and caps the dictionary at 96 entries. Both update methods collect
 * keys in the caller's scratch list and remove them after enumerating, because a dictionary cannot
 * change during foreach.
 */
namespace Contracts;

using System;
using System.Collections.Generic;

public class LevelRecord
{
    public double Price;
    public bool IsBuySide;
    public DateTime FirstSeen;
    public DateTime LastSeen;
    public double LastValue;
    public double PeakValue;
    public int Hits;
    public int Checks;
    public bool IsBreakout;
    /// <summary>
    /// DateTime.MinValue means the record is live; any other value is the time it expired.
    /// </summary>
    public DateTime ExpiredAt = DateTime.MinValue;
}

public static class LevelMath
{
    public const int MaxEntries = 96;
    public const double SmoothingFactor = 0.0008;

    /// <summary>
    /// Packs tick and side into one key as tick × 2 plus 1 for the buy side, e.g. tick 4000 gives
    /// 8001 for buy and 8000 for sell; every pair gets its own key, negative ticks included.
    /// </summary>
    public static long EncodeKey(long tick, bool buySide) => tick * 2L + (buySide ? 1L : 0L);

    /// <summary>
    /// Expects a non-empty array. Mode 1 takes a percentile floored at 1.5 × median; any other mode
    /// takes mean × multiplier. Both are floored at floor.
    /// </summary>
    public static double ComputeThreshold(double[] values, double multiplier, double floor, int mode, double percentile)
    {
        int count = values.Length;
        if (mode == 1)
        {
            var sorted = new double[count];
            for (int i = 0; i < count; i++) sorted[i] = values[i];
            Array.Sort(sorted);
            double p = Math.Max(0.5, Math.Min(0.99, percentile));
            // The percentile is clamped to between 0.5 and 0.99. With 10 values and p 0.9,
            // ceil(8.1) = 9 picks the largest.
            int index = (int)Math.Ceiling(p * (count - 1));
            if (index < 0) index = 0;
            else if (index >= count) index = count - 1;
            // Upper middle value when the count is even.
            double median = sorted[count / 2];
            return Math.Max(Math.Max(sorted[index], floor), median * 1.5);
        }

        double sum = 0;
        for (int i = 0; i < count; i++) sum += values[i];
        return Math.Max(sum / count * multiplier, floor);
    }

    /// <summary>
    /// Exponential smoothing by 0.0008 per call, seeded with the first mean while the average is
    /// not positive: an average of 10 and a mean of 20 give 10.008. Enabled, the result is 1.5 ×
    /// average but at least 3; otherwise it is fallback.
    /// </summary>
    public static double UpdateAverage(ref double average, double[] bids, double[] asks, bool enabled, double fallback)
    {
        double sum = 0;
        int count = 0;
        if (bids != null)
        {
            for (int i = 0; i < bids.Length; i++)
            {
                sum += bids[i];
                count++;
            }
        }
        if (asks != null)
        {
            for (int i = 0; i < asks.Length; i++)
            {
                sum += asks[i];
                count++;
            }
        }
        if (count > 0)
        {
            double mean = sum / count;
            average = average <= 0 ? mean : average + SmoothingFactor * (mean - average);
        }
        return enabled && average > 0 ? Math.Max(3.0, average * 1.5) : fallback;
    }

    /// <summary>
    /// Midpoint of the highest high and the lowest low. If only one array has values, that extreme
    /// is returned alone; with neither, the result is NaN.
    /// </summary>
    public static double MidRange(double[] highs, double[] lows)
    {
        double high = double.NaN;
        double low = double.NaN;
        if (highs != null)
        {
            for (int i = 0; i < highs.Length; i++) if (double.IsNaN(high) || highs[i] > high) high = highs[i];
        }
        if (lows != null)
        {
            for (int i = 0; i < lows.Length; i++) if (double.IsNaN(low) || lows[i] < low) low = lows[i];
        }
        if (!double.IsNaN(high) && !double.IsNaN(low)) return (high + low) / 2.0;
        return !double.IsNaN(high) ? high : low;
    }

    public static void UpdateRecords<T>(Dictionary<long, T> records, List<long> scratch, Func<T> factory, double[] prices, double[] values, bool buySide, double threshold, double tickSize, int ticksPerLevel, DateTime now, double reference, int minAgeSeconds) where T : LevelRecord
    {
        // Needs at least two prices and one value per price.
        if (prices == null || prices.Length < 2 || values == null || values.Length != prices.Length) return;

        int count = prices.Length;
        // The snapshot's price range decides below whether an unseen record scrolled out of view
        // or disappeared in place.
        double lowest = double.MaxValue;
        double highest = double.MinValue;
        for (int i = 0; i < count; i++)
        {
            double price = prices[i];
            if (price < lowest) lowest = price;
            if (price > highest) highest = price;
        }

        for (int i = 0; i < count; i++)
        {
            double price = prices[i];
            double value = values[i];
            // Math.Round rounds halves to even, so 10.5 ticks keys as tick 10.
            long key = EncodeKey((long)Math.Round(price / tickSize), buySide);
            // Refreshing at half the threshold keeps a level alive through dips. A live record
            // below half is not refreshed, so the pass below drops or expires it. An expired
            // record is replaced only by a value at or above the full threshold.
            if (records.TryGetValue(key, out T record) && record.ExpiredAt == DateTime.MinValue)
            {
                if (value >= threshold * 0.5)
                {
                    record.LastValue = value;
                    if (value > record.PeakValue) record.PeakValue = value;
                    record.LastSeen = now;
                    record.Hits++;
                }
            }
            else if (value >= threshold)
            {
                // The factory lets callers store a derived record type.
                T created = factory();
                created.Price = price;
                created.IsBuySide = buySide;
                created.FirstSeen = now;
                created.LastSeen = now;
                created.LastValue = value;
                created.PeakValue = value;
                created.Hits = 1;
                created.Checks = 1;
                records[key] = created;
            }
        }

        // Minimum age is clamped to between 0 and 60 seconds.
        int minAge = Math.Max(0, Math.Min(60, minAgeSeconds));
        scratch.Clear();
        foreach (KeyValuePair<long, T> entry in records)
        {
            T record = entry.Value;
            // Only live records of this side are checked, and Checks counts every pass. LastSeen
            // equal to now means the record was refreshed in this call.
            if (record.IsBuySide != buySide || record.ExpiredAt != DateTime.MinValue) continue;
            record.Checks++;
            if (record.LastSeen == now) continue;
            // A record outside the snapshot's price range, or younger than the minimum age, is
            // removed outright; older records inside the range are kept but marked expired.
            if (record.Price < lowest || record.Price > highest)
            {
                scratch.Add(entry.Key);
            }
            else if ((now - record.FirstSeen).TotalSeconds < minAge)
            {
                scratch.Add(entry.Key);
            }
            else
            {
                record.ExpiredAt = now;
                // Breakout means the reference moved at least three level widths away: tick 0.25
                // and 4 ticks per level need a gap of 3.0.
                record.IsBreakout = !double.IsNaN(reference) && Math.Abs(reference - record.Price) >= tickSize * ticksPerLevel * 3.0;
            }
        }
        for (int i = 0; i < scratch.Count; i++) records.Remove(scratch[i]);
    }

    /// <summary>
    /// maxAgeTicks is in DateTime ticks of 100 ns. After expired records are removed, any excess
    /// over 96 is trimmed by earliest FirstSeen, live records included.
    /// </summary>
    public static void PruneRecords<T>(Dictionary<long, T> records, List<long> scratch, DateTime now, long maxAgeTicks) where T : LevelRecord
    {
        scratch.Clear();
        foreach (KeyValuePair<long, T> entry in records)
        {
            T record = entry.Value;
            if (record.ExpiredAt != DateTime.MinValue && (now - record.ExpiredAt).Ticks > maxAgeTicks) scratch.Add(entry.Key);
        }
        for (int i = 0; i < scratch.Count; i++) records.Remove(scratch[i]);

        if (records.Count > MaxEntries)
        {
            scratch.Clear();
            foreach (KeyValuePair<long, T> entry in records) scratch.Add(entry.Key);
            // Ascending FirstSeen puts the oldest first, so the first excess keys are the ones
            // removed.
            scratch.Sort((x, y) => records[x].FirstSeen.CompareTo(records[y].FirstSeen));
            int excess = scratch.Count - MaxEntries;
            for (int i = 0; i < excess; i++) records.Remove(scratch[i]);
        }
    }
}
