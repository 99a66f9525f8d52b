using System;
using System.Collections.Generic;
namespace App.Licensing
{

    /// <summary>
    /// Range-rule level math. A price box is drawn spanning the levels needed to
    /// absorb a configured percentage of a base quantity, starting at the deepest level.
    /// </summary>
    public static class PeakCoverage
    {
        public const double DefaultCoveragePercent = 70.0;

        /// <summary>
        /// Finds the deepest level in <paramref name="levelQuantities"/> (ties keep the earliest) and
        /// expands outward one level at a time, always toward the deeper neighbour, until the covered
        /// quantity reaches <paramref name="percent"/>% of <paramref name="deviceBase"/>.
        /// Returns false when there are no levels or the base is not positive.
        /// </summary>
        public static bool FindPeakCoverage(IReadOnlyList<double> levelQuantities, double deviceBase,
                                            double percent,
                                            out int bestLevel, out int lowerLevel, out int upperLevel)
        {
            // All three outputs stay -1 whenever the method returns false.
            bestLevel = lowerLevel = upperLevel = -1;
            int n = levelQuantities == null ? 0 : levelQuantities.Count;
            if (n == 0 || deviceBase <= 0) return false;

            // Clamp the percentage to 1..100.
            if (percent < 1.0) percent = 1.0;
            if (percent > 100.0) percent = 100.0;

            // Find the deepest level; ties keep the first (earliest) level.
            double maxQty = -1.0;
            for (int i = 0; i < n; i++)
                if (levelQuantities[i] > maxQty) { maxQty = levelQuantities[i]; bestLevel = i; }
            // Reached only when no quantity exceeds -1, for example when all are more negative or
            // NaN.
            if (bestLevel < 0) return false;

            // For example, a base of 1000 at 70% needs 700 covered.
            double required = deviceBase * percent / 100.0;
            double accumulated = levelQuantities[bestLevel];
            int lower = bestLevel, upper = bestLevel;

            // Expand the range outward from the best level, one level at a time.
            while (accumulated < required && (lower > 0 || upper < n - 1))
            {
                // -1 stands for "no neighbour on this side", so it loses any comparison with a
                // real non-negative level.
                double lowerQty = lower > 0 ? levelQuantities[lower - 1] : -1.0;
                double upperQty = upper < n - 1 ? levelQuantities[upper + 1] : -1.0;

                if (lowerQty < 0 && upperQty < 0)
                {
                    break;
                }
                else if (lowerQty >= upperQty)
                {
                    lower--;
                    accumulated += levelQuantities[lower];
                }
                else
                {
                    upper++;
                    accumulated += levelQuantities[upper];
                }
            }

            lowerLevel = lower;
            upperLevel = upper;
            return true;
        }
    }
}
