using System;
using System.Linq;

namespace Trading
{
    /// <summary>
    /// Return statistics over a series of trade or period returns.
    /// </summary>
    public static class PortfolioMetrics
    {
        /// <summary>
        /// Mean of the worst fraction of returns.
        /// </summary>
        public static double ConditionalValueAtRisk(double[] returns, double alpha = 0.05)
        {
            if (returns == null || returns.Length == 0)
                return 0.0;

            double[] sorted = returns.OrderBy(r => r).ToArray();
            // At least one value is always averaged. 100 returns at alpha 0.05 average the worst
            // 5, and 10 returns use only the worst 1.
            int count = Math.Max(1, (int)Math.Floor(returns.Length * alpha));
            double sum = 0.0;
            for (int i = 0; i < count; i++)
                sum += sorted[i];
            return sum / count;
        }

        /// <summary>
        /// Largest drop of the cumulative return below its running peak (zero or negative).
        /// </summary>
        public static double MaxDrawdown(double[] returns)
        {
            if (returns == null || returns.Length == 0)
                return 0.0;

            double cumulative = 0.0;
            // The peak starts at 0, so losses before any gain count as drawdown.
            double peak = 0.0;
            double maxDrawdown = 0.0;
            foreach (double r in returns)
            {
                // Returns are summed, not compounded. Example: 0.1, −0.3, 0.1 gives cumulative
                // 0.1, −0.2, −0.1 and a result of −0.3.
                cumulative += r;
                if (cumulative > peak)
                    peak = cumulative;
                double drawdown = cumulative - peak;
                if (drawdown < maxDrawdown)
                    maxDrawdown = drawdown;
            }
            return maxDrawdown;
        }

        /// <summary>
        /// Annualized Sharpe ratio using the population standard deviation.
        /// </summary>
        public static double SharpeRatio(double[] returns, int periodsPerYear = 252)
        {
            if (returns == null || returns.Length < 2)
                return 0.0;

            double mean = returns.Average();
            double sumSquares = 0.0;
            for (int i = 0; i < returns.Length; i++)
            {
                double deviation = returns[i] - mean;
                sumSquares += deviation * deviation;
            }
            // Divides by n, not n − 1, and subtracts no risk-free rate. The 1e-9 stops a constant
            // series from dividing by zero, though a nonzero constant mean then yields a very
            // large ratio.
            double stdDev = Math.Sqrt(sumSquares / returns.Length);
            return mean / (stdDev + 1e-9) * Math.Sqrt(periodsPerYear);
        }

        /// <summary>
        /// Sum of gains divided by sum of losses.
        /// </summary>
        public static double GainToPainRatio(double[] returns)
        {
            if (returns == null || returns.Length == 0)
                return 0.0;

            double gains = 0.0;
            double losses = 0.0;
            foreach (double r in returns)
            {
                if (r > 0.0)
                    gains += r;
                else if (r < 0.0)
                    losses += -r;
            }
            // With no losses, 1e6 stands for an unbounded ratio, and with neither gains nor losses
            // the result is 0. Zero returns count as neither gain nor loss.
            if (losses < 1e-12)
                return gains > 0.0 ? 1e6 : 0.0;
            return gains / losses;
        }

        /// <summary>
        /// Share of positive returns.
        /// </summary>
        public static double WinRate(double[] returns)
        {
            if (returns == null || returns.Length == 0)
                return 0.0;

            // Zero returns count as non-wins but stay in the denominator.
            int wins = 0;
            foreach (double r in returns)
                if (r > 0.0)
                    wins++;
            return (double)wins / returns.Length;
        }

        /// <summary>
        /// Arithmetic mean of the returns.
        /// </summary>
        public static double Mean(double[] returns) =>
            returns == null || returns.Length == 0 ? 0.0 : returns.Average();
    }
}
