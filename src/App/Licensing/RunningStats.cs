/*
 * Accumulates the absolute deviations of actual from expected values and flags a new deviation as
 * an outlier when it lies at least 2.5 standard deviations above their mean.
 */
namespace App.Licensing;

using System;

public struct RunningStats
{
    public const double SigmaThreshold = 2.5;
    public const int MinObservations = 6;

    private double sum;
    private double sumSquares;
    private int count;

    /// <summary>
    /// Observations with a non-positive weight are ignored; the weight has no other effect on the
    /// sums.
    /// </summary>
    public void AddObservation(double actual, double expected, double weight)
    {
        if (weight <= 0) return;
        double diff = Math.Abs(actual - expected);
        sum += diff;
        sumSquares += diff * diff;
        count++;
    }

    /// <summary>
    /// Returns false below six observations or when the deviation is zero. The variance is the
    /// population form, mean of squares minus squared mean, and a negative rounding result becomes
    /// 0.
    /// </summary>
    public bool TryGetMeanAndDeviation(out double mean, out double deviation)
    {
        mean = 0; deviation = 0;
        if (count < MinObservations) return false;

        mean = sum / count;
        double variance = (sumSquares / count) - (mean * mean);
        deviation = variance > 0 ? Math.Sqrt(variance) : 0.0;
        return deviation > 0;
    }

    /// <summary>
    /// Example: mean 1, deviation 0.4 and an absolute difference of 2 give (2 - 1) / 0.4 = 2.5, so
    /// it is an outlier.
    /// </summary>
    public static bool IsOutlier(
        double actual, double expected, double mean, double deviation)
        => deviation > 0 && ((Math.Abs(actual - expected) - mean) / deviation) >= SigmaThreshold;
}
