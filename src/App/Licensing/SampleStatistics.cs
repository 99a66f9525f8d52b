/*
 * Helpers for small samples: an average with a floor, the largest trade volume, and recent
 * positive daily values gathered through a caller-supplied lookup.
 */
namespace App.Licensing;

using System;
using System.Collections.Generic;
using Contracts;

/// <summary>
/// Pure stateless static helpers.
/// </summary>
public static class SampleStatistics
{
    public const int MinSampleCount = 3;
    public const int MinHistoryDays = 3;
    public const double DefaultScale = 1.0;

    /// <summary>
    /// With fewer than three values it returns fallback and sets sufficient to false. The scaled
    /// mean never falls below fallback. Example: values 2, 4, 6 with scale 1.5 and fallback 5 give
    /// 6.
    /// </summary>
    public static double AverageOrFallback(
        IReadOnlyList<double> values, double scale, double fallback, out bool sufficient)
    {
        sufficient = values != null && values.Count >= 3;
        if (!sufficient) return fallback;
        double sum = 0;
        for (int n = 0; n < values.Count; n++)
            sum += values[n];
        return Math.Max(fallback, (sum / values.Count) * scale);
    }

    /// <summary>
    /// Returns 0 for null, for an empty list, or when no volume is positive.
    /// </summary>
    public static double MaxAmplitude(IReadOnlyList<TradeTick> ticks)
    {
        double max = 0;
        if (ticks != null)
            for (int n = 0; n < ticks.Count; n++)
                if (ticks[n].Volume > max) max = ticks[n].Volume;
        return max;
    }

    public static double[] CollectDailyValues(
        DateTime day, int days, Func<DateTime, double> valueForDay)
    {
        // Clamps days to the range 3..30.
        days = Math.Max(3, Math.Min(30, days));

        // Looks back at most days*3+10 calendar days and skips non-positive values, so fewer than
        // days values may come back. Example: days 5 searches up to 25 days back.
        int maxLookback = days * 3 + 10;
        var values = new List<double>(days);

        for (int back = 1; back <= maxLookback && values.Count < days; back++)
        {
            // Starts at the previous day, so the given day itself is never sampled.
            double value = valueForDay(day.Date.AddDays(-back));
            if (value > 0) values.Add(value);
        }

        // Values are collected newest first and reversed to return them oldest first.
        values.Reverse();
        return values.ToArray();
    }
}
