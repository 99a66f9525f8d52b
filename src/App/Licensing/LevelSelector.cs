/*
 * Tracks a scale level that follows the high end of recent samples. Update takes the 95th
 * percentile (or the maximum for few samples) and maps it to the smallest 1-2-5 level at or above
 * it. It then moves currentIndex with hysteresis, using the tick stamps in upSince and downSince,
 * where 0 means no pending move. Engage sets a level and clears currentIndex, so the next Update
 * adopts the computed level at once. Reset and Deactivate zero the level.
 */
using System;
namespace App.Licensing
{
    /// <summary>
    /// Picks a 1-2-5 scale level from recent samples. A rise of one step is taken after it has
    /// held for 10 seconds, a larger rise at once; a fall steps down one level per 60 seconds.
    /// </summary>
    public sealed class LevelSelector
    {
        public double Level { get; private set; }
        public bool IsActive { get; private set; }

        private int currentIndex = -1;
        private long upSince;
        private long downSince;

        public double Engage(double level)
        {
            IsActive = true;
            currentIndex = -1;
            upSince = 0;
            downSince = 0;
            return Level = level;
        }

        public void Deactivate()
        {
            if (IsActive)
            {
                IsActive = false;
                Level = 0;
                currentIndex = -1;
            }
        }

        public void Reset()
        {
            currentIndex = -1;
            upSince = 0;
            downSince = 0;
            Level = 0;
        }

        public double Update(double[] samples, int count, long nowTicks)
        {
            // An empty sample set leaves the level unchanged.
            if (!(count > 0)) return Level;
            int index = FindLevelIndex(GetHighPercentile(samples, count));
            // A first reading or a jump of two or more levels is taken immediately.
            if (currentIndex < 0 || index >= currentIndex + 2)
            {
                currentIndex = index;
                upSince = 0;
                downSince = 0;
            }
            else if (index == currentIndex + 1)
            {
                downSince = 0;
                // 100,000,000 ticks is 10 seconds.
                if (upSince == 0) upSince = nowTicks;
                else if (nowTicks - upSince >= 100000000L)
                {
                    currentIndex = index;
                    upSince = 0;
                }
            }
            else if (index < currentIndex)
            {
                upSince = 0;
                // 600,000,000 ticks is 60 seconds.
                if (downSince == 0) downSince = nowTicks;
                else if (nowTicks - downSince >= 600000000L)
                {
                    // The timer restarts from now, so each further level down needs another 60
                    // seconds.
                    currentIndex--;
                    downSince = nowTicks;
                }
            }
            else
            {
                upSince = 0;
                downSince = 0;
            }
            return Level = LevelForIndex(currentIndex);
        }

        /// <summary>Maximum of fewer than 8 samples, otherwise the 95th percentile (sorts the samples in place).</summary>
        public static double GetHighPercentile(double[] samples, int count)
        {
            double result = 0;
            if (count < 8)
            {
                for (int i = 0; i < count; i++) if (samples[i] > result) result = samples[i];
            }
            else
            {
                Array.Sort(samples, 0, count);
                // With 10 samples, ceil(9.5) − 1 = 9, so the largest value is taken.
                result = samples[Math.Max(0, Math.Min(count - 1, (int)Math.Ceiling(0.95 * count) - 1))];
            }
            return result;
        }

        public static int FindLevelIndex(double value)
        {
            // Starting at index 2 (the level 5) means any value up to 5 maps to 5. Index 45, which
            // is 1·10^15, is the ceiling.
            int index = 2;
            while (index < 45 && LevelForIndex(index) < value) index++;
            return index;
        }

        /// <summary>
        /// Index 4 gives 2·10^1 = 20, and index 8 gives 5·10^2 = 500.
        /// </summary>
        public static double LevelForIndex(int index) => (index % 3 == 0 ? 1.0 : index % 3 == 1 ? 2.0 : 5.0) * Math.Pow(10.0, index / 3);
    }
}
