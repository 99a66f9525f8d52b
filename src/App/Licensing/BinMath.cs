/*
 * Clamps step counts to 1..50, scales values by a clamped step, and maps values to fixed-size bins
 * and back to bin centres.
 */
using System;
namespace App.Licensing
{
    public static class BinMath
    {
        public const int ReservedStepCount = 3;
        public const int MinimumStep = 1;
        public const int MaximumStep = 50;

        public static int ClampStep(int step) => Math.Max(MinimumStep, Math.Min(MaximumStep, step));

        public static double ScaleByStep(double value, int step) => value * ClampStep(step);

        /// <summary>
        /// The 1e-9 nudge keeps a quotient such as 0.3 / 0.1 = 2.9999999999999996 in bin 3 rather
        /// than bin 2.
        /// </summary>
        public static long FloorBinIndex(double value, double binSize) => (long)Math.Floor(value / binSize + 1e-9);

        public static double BinCenter(long index, double binSize) => (index + 0.5) * binSize;

        public static int ResolveStep(int step, bool useMinimum, int minimum) => useMinimum ? Math.Max(ClampStep(step), minimum) : ClampStep(step);
    }
}
