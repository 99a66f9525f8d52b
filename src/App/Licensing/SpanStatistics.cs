using System;
namespace App.Licensing
{
    public static class SpanStatistics
    {
        /// <summary>
        /// Takes sizes in order until <paramref name="target"/> is covered and returns the
        /// size-weighted mean distance from the first position. <paramref name="shortfall"/> is set
        /// when the levels hold less than the target. False when nothing was covered.
        /// </summary>
        public static bool TryComputeMeanDistance(ReadOnlySpan<long> positions, ReadOnlySpan<double> sizes, double target, out double meanDistance, out bool shortfall)
        {
            meanDistance = 0.0;
            shortfall = false;
            int n = Math.Min(positions.Length, sizes.Length);
            if (n == 0 || !(target > 0.0)) return false;

            // Distances are measured from the first position even if its size is zero.
            long origin = positions[0];
            double remaining = target, weighted = 0.0;
            for (int i = 0; i < n && remaining > 0.0; i++)
            {
                double size = sizes[i];
                // Non-positive and NaN sizes are skipped and cover nothing.
                if (!(size > 0.0)) continue;
                // For example, target 10 with size 4 at distance 0 and size 10 at distance 2 takes
                // 4 and 6. That gives 12 / 10 = 1.2.
                double taken = Math.Min(size, remaining);
                long distance = positions[i] - origin;
                if (distance < 0) distance = -distance;
                weighted += taken * distance;
                remaining -= taken;
            }

            if (remaining > 0.0) shortfall = true;
            double covered = target - remaining;
            // Only possible when every size was skipped.
            if (covered <= 0.0) return false;
            meanDistance = weighted / covered;
            return true;
        }

        /// <summary>Sum of the positive sizes whose position lies within <paramref name="tolerance"/> of <paramref name="center"/>.</summary>
        public static double SumWithinTolerance(ReadOnlySpan<long> positions, ReadOnlySpan<double> sizes, long center, int tolerance)
        {
            int n = Math.Min(positions.Length, sizes.Length);
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                long distance = positions[i] - center;
                if (distance < 0) distance = -distance;
                if (distance <= tolerance && sizes[i] > 0.0) sum += sizes[i];
            }
            return sum;
        }
    }
}
