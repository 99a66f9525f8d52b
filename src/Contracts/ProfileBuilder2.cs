/*
 * Builds a letter profile from candles. Valid candles get consecutive letters, and every price bin
 * between a candle's low and high gains one count and that letter. A first pass finds the bin
 * range so that arrays can be sized, rejecting more than 20000 bins; a second pass fills counts,
 * letters, the letter sequence and the opening range. The point of control is then the fullest
 * bin, and the value area grows outward from it two bins at a time toward the heavier side until
 * it covers the requested share of counts. Bins with a count of one are listed as single-touch
 * prices. Failures set Error and leave the other fields at their defaults.
 */
namespace Contracts;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>Builds a letter profile of candles: one letter per bar, stacked in price bins.</summary>
public static class ProfileBuilder2
{
    public const int MaxBins = 20000;

    /// <summary>
    /// Bars 0–25 map to A–Z and bars 26–51 to a–z; every later bar shares '#'.
    /// </summary>
    public static char ToSymbol(int index)
    {
        if (index < 0) return '#';
        if (index < 26) return (char)('A' + index);
        if (index < 52) return (char)('a' + (index - 26));
        return '#';
    }

    /// <summary>
    /// Rounds to the nearest tick, then floor-divides into bins: price 100.3 at tick 0.25 is tick
    /// 401, which is bin 100 with 4 ticks per bin. Floor division keeps negative bins consistent.
    /// </summary>
    static long BinIndex(double price, double tickSize, int ticksPerBin)
    {
        long tick = (long)Math.Floor(price / tickSize + 0.5);
        return (long)Math.Floor((double)tick / ticksPerBin);
    }

    public static VolumeProfile BuildProfile(IReadOnlyList<Candle> candles, double tickSize, int ticksPerBin = 1, int valueAreaPercent = 70)
    {
        var profile = new VolumeProfile();
        if (!(tickSize > 0))
        {
            profile.Error = Resources.TextResources.InvalidTickSize();
            return profile;
        }
        if (candles == null || candles.Count == 0)
        {
            profile.Error = Resources.TextResources.NoCandles();
            return profile;
        }
        if (ticksPerBin < 1) ticksPerBin = 1;
        if (valueAreaPercent < 1) valueAreaPercent = 1;
        if (valueAreaPercent > 100) valueAreaPercent = 100;

        long minBin = long.MaxValue;
        long maxBin = long.MinValue;
        int usable = 0;
        for (int i = 0; i < candles.Count; i++)
        {
            Candle candle = candles[i];
            // The same filter runs in both passes, so letters and bin bounds stay in step.
            if (!(candle.High > 0 && candle.Low > 0) || candle.High < candle.Low) continue;
            long low = BinIndex(candle.Low, tickSize, ticksPerBin);
            long high = BinIndex(candle.High, tickSize, ticksPerBin);
            if (low < minBin) minBin = low;
            if (high > maxBin) maxBin = high;
            usable++;
        }
        if (usable == 0)
        {
            profile.Error = Resources.TextResources.NoValidCandles();
            return profile;
        }

        // Checked before any allocation so a wide range cannot request a huge array.
        long span = maxBin - minBin + 1;
        if (span > MaxBins)
        {
            profile.Error = Resources.TextResources.TooManyBinsPrefix() + MaxBins.ToString();
            return profile;
        }

        int binCount = (int)span;
        var counts = new int[binCount];
        var letters = new StringBuilder[binCount];
        var sequence = new StringBuilder(candles.Count);
        int barIndex = 0;
        double openingHigh = double.MinValue;
        double openingLow = double.MaxValue;
        int openingBars = 0;
        for (int i = 0; i < candles.Count; i++)
        {
            Candle candle = candles[i];
            if (!(candle.High > 0 && candle.Low > 0) || candle.High < candle.Low) continue;
            char symbol = ToSymbol(barIndex);
            sequence.Append(symbol);
            // The opening range spans the first two valid candles.
            if (barIndex < 2)
            {
                if (candle.High > openingHigh) openingHigh = candle.High;
                if (candle.Low < openingLow) openingLow = candle.Low;
                openingBars++;
            }
            long low = BinIndex(candle.Low, tickSize, ticksPerBin);
            long high = BinIndex(candle.High, tickSize, ticksPerBin);
            for (long bin = low; bin <= high; bin++)
            {
                int slot = (int)(bin - minBin);
                counts[slot]++;
                (letters[slot] ??= new StringBuilder(8)).Append(symbol);
            }
            barIndex++;
        }
        profile.BarCount = barIndex;
        profile.Profile = sequence.ToString();
        profile.OpeningHigh = openingBars > 0 ? openingHigh : 0;
        profile.OpeningLow = openingBars > 0 ? openingLow : 0;
        profile.OpeningBarCount = openingBars;

        double binSize = ticksPerBin * tickSize;
        var bins = new PriceBin[binCount];
        int total = 0;
        for (int i = 0; i < binCount; i++)
        {
            total += counts[i];
            // A bin's price is its lower edge, bin index × bin size; empty bins get the default
            // label.
            bins[i] = new PriceBin(minBin + i, (minBin + i) * binSize, counts[i], letters[i] == null ? Resources.TextResources.DefaultSymbolName() : letters[i].ToString());
        }
        profile.Bins = bins;
        profile.TotalBinCount = total;
        profile.LowestBin = bins[0].Price;
        profile.HighestBin = bins[binCount - 1].Price;

        // Ties for the point of control go to the bin closest to the middle of the range.
        int poc = 0;
        int best = -1;
        double middle = (binCount - 1) / 2.0;
        for (int i = 0; i < binCount; i++)
        {
            // Equal distance does not replace the current bin, so with counts [3,5,2,5,1] and
            // middle 2, bin 1 wins over bin 3.
            if (counts[i] > best || counts[i] == best && Math.Abs(i - middle) < Math.Abs(poc - middle))
            {
                best = counts[i];
                poc = i;
            }
        }
        profile.PointOfControl = bins[poc].Price;

        // Rounds half up: 37 counts at 70% give 25.9 + 0.5, so the target is 26.
        int target = (int)Math.Floor(total * (valueAreaPercent / 100.0) + 0.5);
        int upper = poc;
        int lower = poc;
        int covered = counts[poc];
        while (covered < target && (lower > 0 || upper < binCount - 1))
        {
            // Compares the next two bins above with the next two below; ties go up, and it steps
            // two bins at once unless it hits an edge.
            int above = (upper + 1 <= binCount - 1 ? counts[upper + 1] : 0) + (upper + 2 <= binCount - 1 ? counts[upper + 2] : 0);
            int below = (lower - 1 >= 0 ? counts[lower - 1] : 0) + (lower - 2 >= 0 ? counts[lower - 2] : 0);
            bool canGoUp = upper < binCount - 1;
            bool canGoDown = lower > 0;
            if (canGoUp && (!canGoDown || above >= below))
            {
                upper++;
                covered += counts[upper];
                if (upper < binCount - 1)
                {
                    upper++;
                    covered += counts[upper];
                }
            }
            else if (canGoDown)
            {
                lower--;
                covered += counts[lower];
                if (lower > 0)
                {
                    lower--;
                    covered += counts[lower];
                }
            }
            else
            {
                break;
            }
        }
        profile.ValueAreaLow = bins[lower].Price;
        profile.ValueAreaHigh = bins[upper].Price;

        // Single prints are bins that exactly one candle crossed.
        int singles = 0;
        for (int i = 0; i < binCount; i++) if (counts[i] == 1) singles++;
        var singlePrices = new double[singles];
        int next = 0;
        for (int i = 0; i < binCount; i++) if (counts[i] == 1) singlePrices[next++] = bins[i].Price;
        profile.SingleTouchPrices = singlePrices;
        return profile;
    }
}
