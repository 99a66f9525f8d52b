/*
 * Builds a histogram over price levels from bar ranges using difference arrays. Each Add costs two
 * binary searches, and Finish resolves every level in one prefix-sum pass. Alongside the count it
 * sums each bar's insertion index, so Finish can report how early or late the bars covering each
 * level were added. SignalRecord is an immutable bundle of price, scores, direction and counters.
 */
using System;

namespace Contracts
{
    public sealed class Histogram
    {
        public const int MaxSamples = 20000;

        /// <summary>
        /// Bin keys in tick units, which must be ascending for LowerBound and UpperBound to work.
        /// </summary>
        private readonly long[] levels;
        private readonly double tickSize;
        private readonly int step;
        private readonly double[] countDeltas;
        private readonly double[] ageDeltas;

        public int AddedCount { get; private set; }

        public bool IsFull => AddedCount >= MaxSamples;

        public Histogram(long[] levels, double tickSize, int step)
        {
            this.levels = levels ?? Array.Empty<long>();
            this.tickSize = tickSize;
            this.step = step < 1 ? 1 : step;
            // The extra slot takes the closing decrement when a range reaches the last level.
            countDeltas = new double[this.levels.Length + 1];
            ageDeltas = new double[this.levels.Length + 1];
        }

        public void Add(double low, double high)
        {
            if (!(levels.Length != 0 && !(tickSize <= 0d)) || IsFull)
                return;
            int sampleIndex = AddedCount;
            AddedCount = AddedCount + 1;
            if (high < low)
            {
                double swap = low;
                low = high;
                high = swap;
            }
            // The 1e-9 nudges stop float error from pushing an exact tick multiple into the next
            // tick. The indices are then snapped down to multiples of step.
            long lowIndex = (long)Math.Floor(low / tickSize + 1e-09);
            long highIndex = (long)Math.Ceiling(high / tickSize - 1e-09);
            long lowBin = lowIndex / step * step;
            long highBin = highIndex / step * step;
            int from = LowerBound(levels, lowBin);
            int to = UpperBound(levels, highBin);
            if (from < to)
            {
                countDeltas[from]++;
                countDeltas[to]--;
                // Sample indices are added over the same span, so the prefix sum gives the sum of
                // the indices of the bars covering each level.
                ageDeltas[from] += sampleIndex;
                ageDeltas[to] -= sampleIndex;
            }
        }

        public void Finish(out double[] counts, out double[] freshness)
        {
            int length = levels.Length;
            counts = new double[length];
            freshness = new double[length];
            double runningCount = 0d;
            double runningAge = 0d;
            double span = Math.Max(1, AddedCount - 1);
            for (int i = 0; i < length; i++)
            {
                runningCount += countDeltas[i];
                runningAge += ageDeltas[i];
                counts[i] = runningCount;
                // One minus the mean covering index over the last index: 1 when only the first bar
                // covers the level, 0 when only the last does. Example: with 5 bars and a level
                // covered by indices 3 and 4, the value is 1 - 3.5/4 = 0.125.
                freshness[i] = runningCount > 0d ? 1d - runningAge / runningCount / span : 0d;
            }
        }

        private static int LowerBound(long[] values, long target)
        {
            int low = 0;
            int high = values.Length;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (values[mid] < target) low = mid + 1; else high = mid;
            }
            return low;
        }

        private static int UpperBound(long[] values, long target)
        {
            int low = 0;
            int high = values.Length;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (values[mid] <= target) low = mid + 1; else high = mid;
            }
            return low;
        }
    }

    public readonly struct SignalRecord
    {
        public readonly double Price;
        public readonly double Strength;
        public readonly double Score;
        public readonly int Direction;
        public readonly int Streak;
        public readonly int Age;
        public readonly bool IsConfirmed;

        public SignalRecord(double price, double strength, double score, int direction, int streak, int age, bool isConfirmed)
        {
            Price = price;
            Strength = strength;
            Score = score;
            Direction = direction;
            Streak = streak;
            Age = age;
            IsConfirmed = isConfirmed;
        }
    }
}
