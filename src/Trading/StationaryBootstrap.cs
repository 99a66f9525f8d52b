/*
 * Resamples a dependent series by copying circular runs of the original. Resample starts at a
 * random position, and at each step it either jumps to a new random position with probability 1 /
 * meanBlockLength or moves to the next one. BootstrapDistribution repeats this in parallel with a
 * freshly seeded instance per replicate and applies a caller's statistic. BootstrapInterval sorts
 * those values into percentile bounds. EstimateBlockLength and AutocorrelationAtLag derive a block
 * length from the series itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Trading
{
    /// <summary>
    /// Stationary block bootstrap for dependent series with geometrically distributed block lengths.
    /// </summary>
    public sealed class StationaryBootstrap
    {
        private readonly double[] _data;
        private readonly double _restartProbability;
        private readonly double _meanBlockLength;
        private readonly Random _random;

        public StationaryBootstrap(double[] data, double meanBlockLength, int seed = 42)
        {
            if (data == null || data.Length < 2)
                throw new ArgumentException(Resources.TextResources.gE(), Resources.TextResources.Cr());
            if (meanBlockLength < 1.0)
                throw new ArgumentOutOfRangeException(Resources.TextResources.ge(), Resources.TextResources.gF());

            _data = data;
            _meanBlockLength = meanBlockLength;
            // meanBlockLength of at least 1 keeps this probability in (0, 1]. A mean of 5 gives
            // 0.2, and a mean of 1 restarts after every value.
            _restartProbability = 1.0 / meanBlockLength;
            _random = new Random(seed);
        }

        /// <summary>
        /// Draws one resampled series of the original length.
        /// </summary>
        public double[] Resample()
        {
            int length = _data.Length;
            var result = new double[length];
            int index = _random.Next(length);
            for (int i = 0; i < length; i++)
            {
                result[i] = _data[index];
                if (_random.NextDouble() < _restartProbability)
                    index = _random.Next(length);
                else
                    index = (index + 1) % length;
            }
            return result;
        }

        /// <summary>
        /// Evaluates the statistic on many resampled series in parallel.
        /// </summary>
        public double[] BootstrapDistribution(Func<double[], double> statistic, int replicates = 10000, int seedOffset = 1)
        {
            if (replicates < 1)
                throw new ArgumentOutOfRangeException(Resources.TextResources.DV());

            var results = new double[replicates];
            double[] data = _data;
            double meanBlockLength = _meanBlockLength;
            Parallel.For(0, replicates, i =>
            {
                // Each replicate builds its own instance seeded with seedOffset + i, so no Random
                // is shared across threads and each replicate's draws do not depend on scheduling.
                // The statistic must tolerate concurrent calls.
                var worker = new StationaryBootstrap(data, meanBlockLength, seedOffset + i);
                // Each result slot is written by exactly one iteration.
                results[i] = statistic(worker.Resample());
            });
            return results;
        }

        /// <summary>
        /// Estimates a mean block length from the lag-1 autocorrelation.
        /// </summary>
        public static double EstimateBlockLength(double[] data)
        {
            // Series with fewer than four values get the minimum length of 2.
            if (data == null || data.Length < 4)
                return 2.0;

            int length = data.Length;
            double rho = AutocorrelationAtLag(data, 1);
            // When dependence is weak, the length falls back to the square root of the series
            // length, floored at 2; 100 values give 10.
            if (Math.Abs(rho) < 0.1)
                return Math.Max(2.0, Math.Sqrt(length));

            double rhoSquared = rho * rho;
            double factor = Math.Pow(Math.Abs(rho) / (1.0 - rhoSquared + 1e-9), 2.0 / 3.0);
            // Example: rho = 0.5 with 1000 values gives (0.5 / 0.75)^(2/3) ≈ 0.763 times 10, which
            // is about 7.63.
            return Math.Max(2.0, Math.Pow(length, 1.0 / 3.0) * factor);
        }

        /// <summary>
        /// Sample autocorrelation of the series at the given lag.
        /// </summary>
        public static double AutocorrelationAtLag(double[] data, int lag)
        {
            if (data == null || lag < 1 || lag >= data.Length)
                return 0.0;

            double mean = data.Average();
            double numerator = 0.0;
            double denominator = 0.0;
            for (int i = 0; i < data.Length - lag; i++)
                numerator += (data[i] - mean) * (data[i + lag] - mean);
            for (int i = 0; i < data.Length; i++)
                denominator += (data[i] - mean) * (data[i] - mean);
            // The denominator sums over all values, while the numerator sums over length - lag
            // pairs. The small epsilon makes a constant series return 0 instead of dividing by
            // zero.
            return numerator / (denominator + 1e-9);
        }

        /// <summary>
        /// Point estimate with a 95% bootstrap interval and the bootstrap median.
        /// </summary>
        public ConfidenceInterval BootstrapInterval(Func<double[], double> statistic, int replicates = 10000)
        {
            double estimate = statistic(_data);
            // A fixed seed offset of 1 makes repeated calls on the same data return the same
            // interval.
            double[] distribution = BootstrapDistribution(statistic, replicates, 1);
            Array.Sort(distribution);
            // Percentiles are taken by truncated index: 10000 replicates give indices 250, 5000
            // and 9750, and with one replicate all three use index 0.
            double lower = distribution[(int)(distribution.Length * 0.025)];
            double median = distribution[(int)(distribution.Length * 0.5)];
            double upper = distribution[(int)(distribution.Length * 0.975)];
            return new ConfidenceInterval(estimate, lower, median, upper);
        }

        public readonly struct ConfidenceInterval
        {
            public readonly double Estimate;
            public readonly double LowerBound;
            public readonly double Median;
            public readonly double UpperBound;

            public ConfidenceInterval(double estimate, double lowerBound, double median, double upperBound)
            {
                Estimate = estimate;
                LowerBound = lowerBound;
                Median = median;
                UpperBound = upperBound;
            }
        }
    }
}
