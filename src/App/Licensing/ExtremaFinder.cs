/*
 * Two static helpers: one classifies a pair of values as a sign break against a minimum, the other
 * finds the index of the largest positive value, scanning from either end.
 */
namespace App.Licensing;

using System;

/// <summary>
/// Pure stateless static methods.
/// </summary>
public static class ExtremaFinder
{
    /// <summary>
    /// Returns -1 when first is non-positive and second reaches the limit, 1 in the mirror case,
    /// and 0 otherwise. The limit is at least 1, so a minimum of 0.5 acts as 1.
    /// </summary>
    public static int SignOfBreak(double first, double second, double minimum)
    {
        double limit = Math.Max(1, minimum);
        if (first <= 0 && second >= limit) return -1;
        if (second <= 0 && first >= limit) return  1;
        return 0;
    }

    /// <summary>
    /// Returns -1 when no value is above zero. Because the comparison is strict, ties keep the
    /// first value found: a forward scan picks the earliest peak and a reverse scan picks the
    /// latest.
    /// </summary>
    public static int IndexOfPeak(double[] values, int count, bool fromStart)
    {
        if (values == null || count <= 0) return -1;
        int index = -1;
        double peak = 0;
        if (fromStart)
        {
            for (int n = 0; n < count; n++)
                if (values[n] > peak) { peak = values[n]; index = n; }
        }
        else
        {
            for (int n = count - 1; n >= 0; n--)
                if (values[n] > peak) { peak = values[n]; index = n; }
        }
        return index;
    }
}
