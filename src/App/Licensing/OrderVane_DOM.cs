/*
 * Order-flow and price-level analytics. A running true-range average is converted into a step
 * period. Two detectors turn buy and sell volume into a direction and a strength grade of 1 to 3.
 * A streak tracker reports runs of the same non-zero direction. Binary-searched scans over bar
 * arrays record the first bar that touches or breaks a price into a SearchState that the caller
 * passes back on each call. LevelTracker maps prices to tick indices and arms a level once price
 * moves past tolerance plus hysteresis; it reports a touch to its listener when price comes back
 * within tolerance. The static helpers build sorted series from price bins, grow a volume window
 * around a bin, pick low-volume peaks and valleys, and format or colour values; RangeVolatility,
 * StreakTracker, LevelTracker and SearchState carry state between calls, so their inputs must
 * arrive in time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Contracts;

namespace App.Licensing
{
    /// <summary>
    /// Accumulates true range bar by bar and turns the average into a whole number of price steps.
    /// True range is high minus low, widened to reach the previous close.
    /// </summary>
    public sealed class RangeVolatility
    {
        public const int DefaultPeriod = 14;

        public const double SmoothingFactor = 0.2;

        /// <summary>
        /// Sum of every recorded true range; ComputePeriod divides it by sampleCount to get the
        /// average.
        /// </summary>
        private double rangeSum;

        private int sampleCount;

        /// <summary>
        /// Example: a period of 1 becomes 2, and 500 becomes 200.
        /// </summary>
        public static int ClampPeriod(int period) => Math.Max(2, Math.Min(200, period));  // sınırlandır

        public int SampleCount => sampleCount;

        public void RecordRange(double high, double low, double close)
        {
            double range = high - low;

            // The first bar has no previous close (NaN), so its range is plain high minus low.
            // Later bars take the largest of high-low, |high-prevClose| and |low-prevClose|.
            // Example: previous close 100 and bar 103/101 give max(2, 3, 1) = 3.
            if (!double.IsNaN(this.lastClose))
                range = Math.Max(range, Math.Max(Math.Abs(high - this.lastClose), Math.Abs(low - this.lastClose)));
            // Stored after the range is computed, so each bar is compared with the previous close
            // rather than its own.
            this.lastClose = close;

            this.rangeSum += range;
            sampleCount++;
        }

        public int ComputePeriod(double multiplier, double step)
        {
            // With no samples or a non-positive step there is nothing to divide, so 1 is returned
            // without going through BinMath.ClampStep.
            if (sampleCount <= 0 || step <= 0.0)
                return 1;
            double factor = Math.Max(0.01, Math.Min(2.0, multiplier));
            // The multiplier is clamped to 0.01..2, then the average range is expressed in steps.
            // Example: rangeSum 30 over 10 bars, multiplier 1.5 and step 0.25 give
            // round(1.5*3/0.25) = 18 before ClampStep.
            int period = (int)Math.Round(factor * (this.rangeSum / sampleCount) / step);

            return BinMath.ClampStep(period);
        }

        /// <summary>
        /// NaN marks that no bar has been recorded yet; RecordRange tests it with IsNaN because NaN
        /// never compares equal.
        /// </summary>
        private double lastClose = double.NaN;
    }

    /// <summary>
    /// Turns volumes and delta into a direction (1 up, -1 down, 0 none) and a strength grade from
    /// optional ratio levels.
    /// </summary>
    public sealed class BreakoutDetector
    {
        public double MinPrice;
        public double MinDelta;
        public bool UseRelativeMove;
        public bool UseLevels;
        public double SecondaryLevel;
        public double PrimaryLevel;
        /// <summary>
        /// The ratio the dominant side must reach. Create raises it to at least 1.5, but assigning
        /// the field directly skips that floor.
        /// </summary>
        public double MinMultiple = 3d;

        /// <summary>
        /// Applies floors: MinMultiple is at least 1.5, and MinPrice and MinDelta are at least 0.
        /// The two level thresholds are stored unchanged; GradeStrength ignores a level that is not
        /// positive.
        /// </summary>
        public static BreakoutDetector Create(double minMultiple, double minPrice, double minDelta, bool useRelativeMove, bool useLevels, double secondaryLevel, double primaryLevel)
        {
            BreakoutDetector detector = new BreakoutDetector();
            detector.MinMultiple = Math.Max(1.5, minMultiple);
            detector.MinPrice = Math.Max(0d, minPrice);
            detector.MinDelta = Math.Max(0d, minDelta);
            detector.UseRelativeMove = useRelativeMove;
            detector.UseLevels = useLevels;
            detector.SecondaryLevel = secondaryLevel;
            detector.PrimaryLevel = primaryLevel;
            return detector;
        }

        /// <summary>
        /// The primary level is checked first, so a ratio above both levels gets 3. Levels count
        /// only when UseLevels is set and the level is positive. Example: secondary 4 and primary 6
        /// give ratio 5 a grade of 2, ratio 7 a grade of 3 and ratio 3 a grade of 1.
        /// </summary>
        public int GradeStrength(double ratio)
        {
            if (UseLevels && this.PrimaryLevel > 0d && ratio >= this.PrimaryLevel)
                return 3;
            if (UseLevels && this.SecondaryLevel > 0d && ratio >= this.SecondaryLevel)
                return 2;
            return 1;
        }

        public int DetectCrossing(double buyVolume, double sellVolume, double delta, out int strength)
        {
            strength = 0;
            // Zero or negative volumes are replaced by 1e-9 so the ratios stay finite. Volume on
            // one side against an empty opposite side therefore yields a very large ratio.
            double safeSell = sellVolume > 0d ? sellVolume : 1e-09;
            double safeBuy = buyVolume > 0d ? buyVolume : 1e-09;
            // In relative mode the ratio is delta over the opposite side's volume, and it counts
            // only in delta's direction. Otherwise the ratio is plain buy/sell, or sell/buy for
            // the down side. Example: buy 300, sell 100 and delta 200 give a relative up ratio of
            // 2 and a plain up ratio of 3.
            double upRatio = UseRelativeMove ? (delta > 0d ? delta / safeSell : 0d) : buyVolume / safeSell;
            double downRatio = UseRelativeMove ? (delta < 0d ? -delta / safeBuy : 0d) : sellVolume / safeBuy;
            int direction = 0;
            double ratio = 0d;
            // Up is checked first and wins if both sides would pass. Beyond the ratio, the
            // dominant side's volume must reach MinPrice. When MinDelta is positive, delta must
            // also be at least MinDelta in that direction.
            if (upRatio >= MinMultiple && buyVolume >= this.MinPrice && (this.MinDelta <= 0d || delta >= this.MinDelta))
            {
                direction = 1;
                ratio = upRatio;
            }
            else if (downRatio >= MinMultiple && sellVolume >= this.MinPrice && (this.MinDelta <= 0d || -delta >= this.MinDelta))
            {
                direction = -1;
                ratio = downRatio;
            }
            // strength stays 0 when no direction is found, so it is meaningful only with a
            // non-zero return.
            if (direction != 0)
                strength = this.GradeStrength(ratio);
            return direction;
        }

        /// <summary>
        /// Tests the upper level before the lower one and returns on the first that passes. Each
        /// side needs its flag to be set, price within maxDistance of the level, and that side's
        /// volume at least MinMultiple times its baseline. A non-positive maxDistance turns the
        /// distance check off.
        /// </summary>
        public int DetectBreakout(double price, double buyVolume, double sellVolume, double delta, bool checkUpper, double upperLevel, double upperBaseline, bool checkLower, double lowerLevel, double lowerBaseline, double maxDistance, out int strength)
        {
            strength = 0;
            // price - upperLevel is signed, so a price at or below the level always passes the
            // distance check; only an overshoot past maxDistance fails. Example: with level 100
            // and maxDistance 2, price 101.5 passes and 102.5 fails.
            if (checkUpper && (maxDistance <= 0d || price - upperLevel <= maxDistance))
            {
                // A zero or negative baseline is raised to 1e-9 so both the multiple test and the
                // strength ratio stay finite.
                double baseline = Math.Max(upperBaseline, 1e-09);
                // The buyVolume > 0 check stops a zero volume from passing against the tiny
                // substituted baseline. Example: baseline 50 and MinMultiple 3 let buy volume 160
                // pass with a strength ratio of 3.2.
                if (buyVolume > 0d && buyVolume >= this.MinPrice && buyVolume >= MinMultiple * baseline && (this.MinDelta <= 0d || delta >= this.MinDelta))
                {
                    strength = this.GradeStrength(buyVolume / baseline);
                    return 1;
                }
            }
            if (checkLower && (maxDistance <= 0d || lowerLevel - price <= maxDistance))
            {
                double baseline = Math.Max(lowerBaseline, 1e-09);
                // Mirrors the upper test using sell volume, and requires delta at or below
                // -MinDelta.
                if (sellVolume > 0d && sellVolume >= this.MinPrice && sellVolume >= MinMultiple * baseline && (this.MinDelta <= 0d || -delta >= this.MinDelta))
                {
                    strength = this.GradeStrength(sellVolume / baseline);
                    return -1;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Counts consecutive equal non-zero directions and reports a run once it ends, if the run
    /// reached minLength. As a struct it is copied on assignment, so keep it in a field or local
    /// and call through that, or the count is lost.
    /// </summary>
    public struct StreakTracker
    {
        private readonly int minLength;
        private int length;
        private int direction;

        public StreakTracker(int minLength)
        {
            // MinWindow puts a floor of 2 on the minimum run length.
            this.minLength = StatisticsHelpers.MinWindow(minLength);
            this.length = 0;
            this.direction = 0;
        }

        /// <summary>
        /// Call once per index, in increasing order. Example with minLength 2: directions 1, 1, 1,
        /// -1 at indices 0..3. At index 3 the run of three ends, and start 0, end 2 and direction 1
        /// are reported.
        /// </summary>
        public bool Observe(int index, int newDirection, out int start, out int end, out int streakDirection)
        {
            start = 0;
            end = 0;
            streakDirection = 0;
            // A repeated non-zero direction only extends the run. A zero never extends a run, so
            // runs of zeros are never reported.
            if (newDirection != 0 && newDirection == this.direction)
            {
                this.length++;
                return false;
            }
            // Decided before the length is reset below, because the finished run's bounds come
            // from it: the run covers the length indices just before index.
            bool completed = this.length > 0 && this.length >= minLength;
            if (completed)
            {
                start = index - this.length;
                end = index - 1;
                streakDirection = this.direction;
            }
            // The new direction starts a run of 1 at this index, or an empty run when it is 0.
            this.length = newDirection == 0 ? 0 : 1;
            this.direction = newDirection;
            return completed;
        }

        /// <summary>
        /// Reports the run still in progress without resetting it. Pass the index one past the last
        /// one observed so the bounds match Observe. Example: after observing 1 at indices 5, 6 and
        /// 7, index 8 gives start 5 and end 7.
        /// </summary>
        public bool TryGetStreak(int index, out int start, out int end, out int streakDirection)
        {
            start = 0;
            end = 0;
            streakDirection = 0;
            if (this.length <= 0 || this.length < minLength)
                return false;
            start = index - this.length;
            end = index - 1;
            streakDirection = this.direction;
            return true;
        }
    }

    /// <summary>
    /// Constants and small numeric helpers: clamps, step counts, a range-overlap test and coverage
    /// floors.
    /// </summary>
    public static class StatisticsHelpers
    {
        public const double BandWidthFactor = 1.5;
        public const double Epsilon = 1e-09;
        public const int MinSamples = 20;
        public const double MinCoverageRatio = 0.25;
        public const int MaxLookback = 600;
        public const double MinEfficiency = 0.6;
        public const int DefaultWindow = 300;
        public const int MinBucketCount = 8;
        public const int MaxBuckets = 200;

        public static int MinWindow(int value) => Math.Max(2, value);

        public static int ClampSteps(int value)
        {
            return Math.Max(1, Math.Min(50, value));
        }

        public static int ClampWindow(int value)
        {
            return Math.Max(20, Math.Min(2000, value));
        }

        public static double ScaleByCount(double value, int count)
        {
            // A non-positive value gives 0; otherwise the result is value times count (at least 1)
            // times 1.5. Example: 2.0 with count 3 gives 9.0, and with count 0 gives 3.0.
            return value > 0d ? value * Math.Max(1, count) * BandWidthFactor : 0d;
        }

        public static double FloorByCount(double floor, double total, long count)
        {
            // Below 20 samples the floor is returned unchanged. From 20 samples on, the floor is
            // raised to a quarter of the mean if that is larger. Example: floor 5, total 1000 and
            // count 25 give a mean of 40, a quarter of 10, and a result of 10.
            return count >= MinSamples ? Math.Max(floor, total / count * MinCoverageRatio) : floor;
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 steps becomes 2 and 3.5 steps becomes 4. The
        /// same applies to CountStepsLong.
        /// </summary>
        public static int CountSteps(double from, double to, double step) => (int)Math.Round((to - from) / step);

        public static long CountStepsLong(double value, double origin, double step) => (long)Math.Round((value - origin) / step);

        /// <summary>
        /// Each pair is normalised, so low and high may arrive swapped. The result is true when the
        /// overlap is at least 60% of the first range's span, which makes the test depend on
        /// argument order. Example: first 10..20 and second 14..30 overlap on 14..20 = 6; 6 over a
        /// span of 10 is 0.6, so true.
        /// </summary>
        public static bool HasSufficientRange(double firstLow, double firstHigh, double secondLow, double secondHigh)
        {
            double overlapLow = Math.Max(Math.Min(firstLow, firstHigh), Math.Min(secondLow, secondHigh));
            double overlapHigh = Math.Min(Math.Max(firstLow, firstHigh), Math.Max(secondLow, secondHigh));
            double overlap = overlapHigh - overlapLow;
            // Touching or disjoint ranges return false before the span is used.
            if (overlap <= 0d)
                return false;
            double span = Math.Abs(firstHigh - firstLow);
            return span > 0d && overlap / span >= MinEfficiency;
        }

        /// <summary>
        /// Walks items from last to first and keeps each one whose range does not largely overlap
        /// any kept item, stopping once maxCount are kept. result is cleared first and ends up in
        /// reverse input order, so a later item wins over an earlier item it overlaps.
        /// </summary>
        public static void SelectDistinct<T>(IReadOnlyList<T> items, Func<T, double> low, Func<T, double> high, int maxCount, List<T> result)
        {
            result.Clear();
            for (int i = items.Count - 1; i >= 0 && result.Count < maxCount; i--)
            {
                T item = items[i];
                bool overlaps = false;
                foreach (T kept in result)
                {
                    // The candidate is the first argument, so the 60% is measured against the
                    // candidate's own span.
                    if (HasSufficientRange(low(item), high(item), low(kept), high(kept)))
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (!overlaps)
                    result.Add(item);
            }
        }

        /// <summary>
        /// Integer division truncates toward zero, so values below origin by less than one step
        /// give 0. A non-positive step also gives 0. Example: value 17, origin 5 and step 5 give 2;
        /// value 2 gives 0.
        /// </summary>
        public static long StepsBetween(long value, long origin, long step) => step > 0L ? (value - origin) / step : 0L;

        /// <summary>
        /// Only the top is capped at 1; a negative value passes through as a negative ratio.
        /// Example: 30 of 20 gives 1, and 5 of 20 gives 0.25.
        /// </summary>
        public static double RatioOfCount(long value, int total)
        {
            if (total <= 0) return 0d;
            return Math.Min(1d, (double)value / (double)total);     // 0.0–1.0 clamp
        }
    }

    /// <summary>
    /// Progress of an incremental scan, passed back in on each call. LastTimestamp is the last
    /// closed bar already checked. LeftBand records that price has left the band. A non-zero
    /// MatchTimestamp ends the search.
    /// </summary>
    public class SearchState
    {
        public long LastTimestamp;
        public bool LeftBand;
        public long MatchTimestamp;
    }

    /// <summary>
    /// Both scans resume after the later of fromTime and the last checked bar, and walk the closed
    /// bars, which are all but the last element. They then check the still-forming last bar without
    /// advancing LastTimestamp, so that bar is checked again on the next call.
    /// </summary>
    public static class BandScanner
    {
        public static void ScanForward(long[] times, double[] lows, double[] highs, int count, double price, long fromTime, bool requireLeave, double tolerance, SearchState state)
        {
            // A found match is final; the state has to be replaced to search again.
            if (state == null || state.MatchTimestamp != 0L)
                return;
            // At least two bars are needed because the last element is treated as the open bar.
            if (!(count > 1 && times != null && lows != null) || highs == null)
                return;
            int lastClosed = count - 2;
            long after = Math.Max(fromTime, state.LastTimestamp);
            int low = 0;
            int high = count;
            // Binary search for the first bar whose time is strictly after the resume point; times
            // must be ascending. Example: times 10, 20, 30, 40 with a resume point of 20 give low
            // = 2.
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (times[mid] <= after) low = mid + 1; else high = mid;
            }
            for (int i = low; i <= lastClosed; i++)
            {
                bool inside = price >= lows[i] - tolerance && price <= highs[i] + tolerance;
                // With requireLeave, bars are consumed until one lies outside the band. That bar
                // cannot match, so a match needs a later bar back inside the band.
                if (requireLeave && !state.LeftBand)
                {
                    if (!inside)
                        state.LeftBand = true;
                }
                else if (inside)
                {
                    state.MatchTimestamp = times[i];
                    return;
                }
                // Advanced only for closed bars that did not match, so the next call starts after
                // them.
                state.LastTimestamp = times[i];
            }
            // The open bar is checked only when the search reached it. Its time is not stored, so
            // it is checked again after it closes.
            int current = lastClosed + 1;
            if (current >= low && current < count)
            {
                bool inside = price >= lows[current] - tolerance && price <= highs[current] + tolerance;
                // LeftBand may have been set by the last closed bar in the loop above, so the open
                // bar can still match in the same call.
                if ((!requireLeave || state.LeftBand) && inside)
                    state.MatchTimestamp = times[current];
            }
        }

        /// <summary>
        /// Uses the same incremental walk as ScanForward, but matches the first bar that trades
        /// past price by more than tolerance: below price when breakDown is set, above it
        /// otherwise.
        /// </summary>
        public static void ScanLevel(long[] times, double[] lows, double[] highs, int count, double price, bool breakDown, long fromTime, double tolerance, SearchState state)
        {
            if (state == null || state.MatchTimestamp != 0L)
                return;
            if (!(count > 1 && times != null && lows != null) || highs == null)
                return;
            int lastClosed = count - 2;
            long after = Math.Max(fromTime, state.LastTimestamp);
            int low = 0;
            int high = count;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (times[mid] <= after) low = mid + 1; else high = mid;
            }
            for (int i = low; i <= lastClosed; i++)
            {
                // The comparison is strict. Example: price 100, tolerance 0.05 and breakDown set;
                // a low of 99.94 matches and a low of 99.95 does not.
                if (breakDown ? lows[i] < price - tolerance : highs[i] > price + tolerance)
                {
                    state.MatchTimestamp = times[i];
                    return;
                }
                state.LastTimestamp = times[i];
            }
            int current = lastClosed + 1;
            if (current >= low && current < count && (breakDown ? lows[current] < price - tolerance : highs[current] > price + tolerance))
                state.MatchTimestamp = times[current];
        }

        /// <summary>
        /// A tick size that is not positive falls back to 0.01; e.g. 0.25 gives 0.125.
        /// </summary>
        public static double HalfTolerance(double tickSize) => (tickSize > 0d ? tickSize : 0.01) * 0.5;
    }

    /// <summary>
    /// Per-level state owned by LevelTracker. LevelIndex is the level in tick units from ToIndex.
    /// IsArmed and ArmedDirection record that price went past tolerance plus hysteresis, and on
    /// which side. The counters are statistics read through TryGetStateDetailed.
    /// </summary>
    internal sealed class TrackedLevel
    {
        public LevelKind Key;
        public double Level;
        public long LevelIndex;
        public bool IsArmed;
        public int ArmedDirection;
        public int CrossCount;
        public bool PendingReset;
        public int ResetCount;
        public long HitCount;
        public int ArmCount;
        public int UpdateCount;
        /// <summary>
        /// Starts at long.MaxValue so the first trade fed always sets it; it is not reset when the
        /// level moves.
        /// </summary>
        public long MinDistance = long.MaxValue;
    }

    /// <summary>
    /// Levels are matched by key, so UpdateLevels keeps at most one level per LevelKind.
    /// </summary>
    public sealed class LevelTracker
    {
        private readonly App.Levels.ITouchSink listener;
        private double tickSize;
        private int toleranceTicks;
        private int hysteresisTicks;
        public const int DefaultHysteresis = 5;

        public LevelTracker(App.Levels.ITouchSink listener, double tickSize, int toleranceTicks) : this(listener, tickSize, toleranceTicks, DefaultHysteresis)
        {
        }

        private readonly List<TrackedLevel> levels = new List<TrackedLevel>(4);
        /// <summary>
        /// Starts as the default name from the resources; UpdateLevels compares against it to
        /// detect a symbol change.
        /// </summary>
        private string symbol = Resources.TextResources.DefaultSymbolName();

        public LevelTracker(App.Levels.ITouchSink listener, double tickSize, int toleranceTicks, int hysteresisTicks)
        {
            this.listener = listener;
            this.tickSize = tickSize;
            // Negative tick counts are clamped to 0. tickSize is stored as given, and Feed ignores
            // trades while it is not positive.
            this.toleranceTicks = toleranceTicks < 0 ? 0 : toleranceTicks;
            this.hysteresisTicks = hysteresisTicks < 0 ? 0 : hysteresisTicks;
        }

        public void SetTolerance(double tickSize, int toleranceTicks) => this.Reconfigure(tickSize, toleranceTicks, hysteresisTicks);

        public void Reconfigure(double tickSize, int toleranceTicks, int hysteresisTicks)
        {
            this.tickSize = tickSize;
            this.toleranceTicks = toleranceTicks < 0 ? 0 : toleranceTicks;
            this.hysteresisTicks = hysteresisTicks < 0 ? 0 : hysteresisTicks;
            // Tick indices depend on tickSize, so every stored LevelIndex is recomputed. Arming
            // state and counters are left as they are.
            for (int i = 0; i < levels.Count; i++)
                levels[i].LevelIndex = this.ToIndex(levels[i].Level);
        }

        public void UpdateLevels(string symbolName, IReadOnlyList<KeyValuePair<LevelKind, double>> sources)
        {
            // Compared ordinally; a symbol change drops every level together with its statistics.
            bool symbolChanged = !string.Equals(symbol, symbolName, StringComparison.Ordinal);
            if (symbolChanged)
            {
                symbol = symbolName ?? Resources.TextResources.DefaultSymbolName();
                levels.Clear();
            }
            if (sources == null)
                return;
            for (int i = 0; i < sources.Count; i++)
            {
                LevelKind key = sources[i].Key;
                double price = sources[i].Value;
                // Written as !(price > 0) so NaN prices are skipped along with zero and negative
                // ones.
                if (!(price > 0d))
                    continue;
                TrackedLevel existing = null;
                for (int j = 0; j < levels.Count; j++)
                {
                    if (levels[j].Key == key)
                    {
                        existing = levels[j];
                        break;
                    }
                }
                if (existing == null)
                {
                    // A new level starts disarmed, so it can report a touch only after price first
                    // moves past tolerance plus hysteresis.
                    TrackedLevel level = new TrackedLevel();
                    level.Key = key;
                    level.Level = price;
                    level.LevelIndex = this.ToIndex(price);
                    level.IsArmed = false;
                    level.ArmedDirection = 0;
                    level.CrossCount = 0;
                    level.PendingReset = false;
                    level.ResetCount = 0;
                    levels.Add(level);
                }
                else if (this.ToIndex(price) != existing.LevelIndex)
                {
                    // Only a move to a different tick index counts as an update. The level is
                    // disarmed and has to be re-armed, while its cross, hit and reset counts are
                    // kept. Example: with tick 0.25, levels 100.10 and 100.05 both map to index
                    // 400, so nothing changes.
                    existing.Level = price;
                    existing.LevelIndex = this.ToIndex(price);
                    existing.IsArmed = false;
                    existing.PendingReset = false;
                    existing.ArmedDirection = 0;
                    existing.UpdateCount++;
                }
            }
        }

        /// <summary>
        /// For each level, measures the tick distance from the trade to the level, then updates its
        /// hit, reset and arming state. Example: tolerance 2 and hysteresis 5; a trade 8 ticks
        /// above arms the level with direction 1, and a later trade within 2 ticks fires a touch.
        /// Trades 3 to 7 ticks away do neither.
        /// </summary>
        public void Feed(in TradeTick tick)
        {
            if (!(tickSize > 0d) || levels.Count == 0)
                return;
            if (!(tick.Price > 0d))
                return;
            long index = this.ToIndex(tick.Price);
            for (int i = 0; i < levels.Count; i++)
            {
                TrackedLevel level = levels[i];
                long offset = index - level.LevelIndex;
                long distance = offset < 0L ? -offset : offset;
                // within and beyond leave a dead band between them in which the arming state does
                // not change.
                bool within = distance <= toleranceTicks;
                bool beyond = distance > toleranceTicks + hysteresisTicks;
                if (distance < level.MinDistance)
                    level.MinDistance = distance;
                if (within)
                    level.HitCount++;
                // ResetCount counts returns within tolerance after any move outside it; unlike
                // arming, it uses no hysteresis.
                if (!level.PendingReset)
                {
                    if (!within)
                        level.PendingReset = true;
                }
                else if (within)
                {
                    level.ResetCount++;
                    level.PendingReset = false;
                }
                // Arming and firing alternate: a level fires once per excursion and must be
                // re-armed before it fires again.
                if (!level.IsArmed)
                {
                    if (beyond)
                    {
                        level.IsArmed = true;
                        // 1 means the level was armed from above, -1 from below; the value is
                        // passed on in the touch.
                        level.ArmedDirection = offset > 0L ? 1 : -1;
                        level.ArmCount++;
                    }
                }
                else if (within)
                {
                    // CrossCount is incremented before the touch is built, so the first touch
                    // carries 1.
                    level.CrossCount++;
                    level.IsArmed = false;
                    if (listener != null)
                    {
                        PriceTouch touch = new PriceTouch(tick.Time, level.Key, level.Level, tick.Price, level.CrossCount, level.ArmedDirection, symbol);
                        listener.OnTouch(in touch);
                    }
                }
            }
        }

        /// <summary>
        /// Rounds halves up to the nearest tick. Example: tick 0.25 and price 100.13 give
        /// floor(400.52 + 0.5) = 401.
        /// </summary>
        private long ToIndex(double price) => (long)Math.Floor(price / tickSize + 0.5);

        public int LevelCount => levels.Count;

        /// <summary>
        /// Same as TryGetStateDetailed without the reset count.
        /// </summary>
        public bool TryGetState(LevelKind key, out long minDistance, out long hitCount, out int armCount, out int updateCount, out bool isArmed)
        {
            return this.TryGetStateDetailed(key, out minDistance, out hitCount, out armCount, out updateCount, out isArmed, out _);
        }

        /// <summary>
        /// For a key that is not tracked it returns false, with minDistance set to long.MaxValue
        /// and every other output zero or false.
        /// </summary>
        public bool TryGetStateDetailed(LevelKind key, out long minDistance, out long hitCount, out int armCount, out int updateCount, out bool isArmed, out int resetCount)
        {
            minDistance = long.MaxValue;
            hitCount = 0L;
            armCount = 0;
            updateCount = 0;
            isArmed = false;
            resetCount = 0;
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Key != key)
                    continue;
                TrackedLevel level = levels[i];
                minDistance = level.MinDistance;
                hitCount = level.HitCount;
                armCount = level.ArmCount;
                updateCount = level.UpdateCount;
                isArmed = level.IsArmed;
                resetCount = level.ResetCount;
                return true;
            }
            return false;
        }

        public int GetCrossCount(LevelKind key)
        {
            for (int i = 0; i < levels.Count; i++)
                if (levels[i].Key == key)
                    return levels[i].CrossCount;
            return 0;
        }

        /// <summary>
        /// Returns NaN rather than 0 for a missing key, so callers must test the result with
        /// double.IsNaN.
        /// </summary>
        public double GetLevel(LevelKind key)
        {
            for (int i = 0; i < levels.Count; i++)
                if (levels[i].Key == key)
                    return levels[i].Level;
            return double.NaN;
        }
    }

    /// <summary>
    /// Finds low-volume nodes: bins that are local minima among nearby keys and also rank low in
    /// volume across the whole profile.
    /// </summary>
    public static class PeakFinder
    {
        public const double PeakSpacingFactor = 4d;

        /// <summary>
        /// Keys are tick-index bins and volumes are their amounts. Candidates are scored, sorted by
        /// strength, then thinned so no two kept prices lie within 4 ticks of each other. Every bin
        /// is compared with every other bin, so the cost grows with count squared.
        /// </summary>
        public static List<LvnCluster> FindPeaks(long[] keys, double[] volumes, int count, double tickSize, double maxPercentile = 0.15, double minDepth = 0.3, int window = 10, int maxResults = 6)
        {
            List<LvnCluster> result = new List<LvnCluster>(Math.Max(1, maxResults));
            // Fewer than five bins, or a non-positive tick size, return an empty list.
            if (!(keys != null && volumes != null && count >= 5) || tickSize <= 0d)
                return result;
            double percentileLimit = Clamp01(maxPercentile);
            double depthLimit = Clamp01(minDepth);
            // Half-width of the neighbourhood in key units, clamped to 2..40.
            long reach = Math.Max(2L, Math.Min(40L, (long)window));
            List<LvnCluster> candidates = new List<LvnCluster>(32);
            for (int i = 0; i < count; i++)
            {
                double value = volumes[i];
                long key = keys[i];
                int below = 0;
                bool isMinimum = true;
                bool hasNeighbour = false;
                double leftMax = value;
                double rightMax = value;
                // One pass counts the bins strictly lower than this one, for its percentile. For
                // keys within reach it also checks that no neighbour is lower, and records the
                // highest neighbour on each side.
                for (int j = 0; j < count; j++)
                {
                    double other = volumes[j];
                    if (other < value)
                        below++;
                    if (j == i)
                        continue;
                    long offset = keys[j] - key;
                    if (offset < -reach || offset > reach)
                        continue;
                    hasNeighbour = true;
                    // Equal neighbours do not disqualify a bin, so flat stretches of equal volume
                    // all stay candidates.
                    if (other < value)
                        isMinimum = false;
                    if (offset < 0L)
                        leftMax = Math.Max(leftMax, other);
                    else
                        rightMax = Math.Max(rightMax, other);
                }
                // Example: 2 lower bins out of 20 give 0.1, which passes the default limit of
                // 0.15.
                double percentile = (double)below / (double)count;
                if (percentile > percentileLimit || !hasNeighbour || !isMinimum)
                    continue;
                double shoulder = Math.Min(leftMax, rightMax);
                // Depth is how far the lower shoulder rises above the bin, relative to the larger
                // of the two. A side with no neighbours keeps its maximum at value, which makes
                // the depth 0. Example: value 10 with side maxima 40 and 25 gives a shoulder of 25
                // and a depth of 15/25 = 0.6.
                double depth = Math.Max(0d, shoulder - value) / Math.Max(1e-07, Math.Max(shoulder, value));
                if (depth < depthLimit)
                    continue;
                // Strength averages depth with one minus the percentile. Example: depth 0.6 and
                // percentile 0.1 give 0.3 + 0.45 = 0.75.
                candidates.Add(new LvnCluster { Price = key * tickSize, Strength = Clamp01(0.5 * depth + 0.5 * (1d - percentile)) });
            }
            if (candidates.Count == 0)
                return result;
            candidates.Sort((first, second) => second.Strength.CompareTo(first.Strength));
            // The result count is capped at 1..20 whatever maxResults is.
            int limit = Math.Max(1, Math.Min(20, maxResults));
            double spacing = tickSize * PeakSpacingFactor;
            // Greedy thinning: candidates are taken strongest first, and any candidate closer than
            // 4 ticks to a kept one is dropped.
            for (int i = 0; i < candidates.Count; i++)
            {
                bool tooClose = false;
                for (int j = 0; j < result.Count; j++)
                {
                    if (Math.Abs(result[j].Price - candidates[i].Price) < spacing)
                    {
                        tooClose = true;
                        break;
                    }
                }
                if (tooClose)
                    continue;
                result.Add(candidates[i]);
                if (result.Count >= limit)
                    break;
            }
            return result;
        }

        public static string ClassifyStrength(double strength, double mediumThreshold = 0.55, double strongThreshold = 0.75)
        {
            // If the thresholds are passed inverted, the larger one is used for strong, so the
            // medium band becomes empty.
            double strong = Math.Max(strongThreshold, mediumThreshold);
            return strength >= strong
                ? Resources.TextResources.StrongLabel()
                : strength >= mediumThreshold ? Resources.TextResources.MediumLabel() : Resources.TextResources.WeakLabel();
        }

        private static double Clamp01(double value) => value < 0d ? 0d : value > 1d ? 1d : value;
    }

    public static class DecimalFormatter
    {
        /// <summary>
        /// Counts the digits after the '.' in the step's invariant-culture text, capped at 10.
        /// Non-positive, NaN or infinite steps give 2.
        /// </summary>
        public static int CountDecimals(double step)
        {
            if (!(step > 0d) || double.IsInfinity(step))
                return 2;
            string text = step.ToString(Resources.TextResources.DecimalProbeFormat(), CultureInfo.InvariantCulture);
            int dot = text.IndexOf('.');
            return dot < 0 ? 0 : Math.Min(10, text.Length - dot - 1);
        }

        /// <summary>
        /// The format string is the resource prefix followed by the decimal count of step.
        /// </summary>
        public static string FormatRounded(double value, double step) =>
            value.ToString(Resources.TextResources.FixedPointPrefix() + CountDecimals(step).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    public static class ProfileAnalysis
    {
        public const float MaxSpan = 4f;

        /// <summary>
        /// Copies the bins whose key lies in fromKey..toKey (inclusive) into key-sorted parallel
        /// arrays. Each bin array holds bid and ask at indices 0 and 1, plus an optional third
        /// value; extras is allocated only when a selected bin has one. With nothing in range it
        /// returns false, keys is empty and the other arrays stay null.
        /// </summary>
        public static bool TryBuildSeries(Dictionary<long, double[]> bins, long fromKey, long toKey, int binTicks, double tickSize, out long[] keys, out double[] bids, out double[] asks, out double[] extras, out int maxIndex, out double totalVolume, out double totalDelta, out double weightedCenter)
        {
            maxIndex = 0;
            bids = null;
            asks = null;
            extras = null;
            totalVolume = 0d;
            totalDelta = 0d;
            weightedCenter = 0d;
            List<long> selected = new List<long>(bins?.Count ?? 0);
            if (bins != null)
            {
                foreach (long key in bins.Keys)
                    if (key >= fromKey && key <= toKey)
                        selected.Add(key);
            }
            if (selected.Count == 0)
            {
                keys = Array.Empty<long>();
                return false;
            }
            // Dictionary order is undefined, so the keys are sorted before the arrays are filled.
            selected.Sort();
            int count = selected.Count;
            keys = selected.ToArray();
            bids = new double[count];
            asks = new double[count];
            bool hasExtras = false;
            foreach (long key in selected)
            {
                if (bins[key].Length > 2)
                {
                    hasExtras = true;
                    break;
                }
            }
            if (hasExtras)
                extras = new double[count];
            double weightedSum = 0d;
            double maxVolume = -1d;
            for (int i = 0; i < count; i++)
            {
                double[] values = bins[selected[i]];
                bids[i] = values[0];
                asks[i] = values[1];
                double extra = hasExtras && values.Length > 2 ? values[2] : 0d;
                if (hasExtras)
                    extras[i] = extra;
                // The extra value counts toward volume but not toward delta, which is bid minus
                // ask.
                double volume = values[0] + values[1] + extra;
                totalVolume += volume;
                totalDelta += values[0] - values[1];
                // Each bin's price is offset from its key by half of binTicks - 1 ticks. Example:
                // key 400, binTicks 4 and tick 0.25 give (400 + 1.5) * 0.25 = 100.375.
                weightedSum += (selected[i] + (binTicks - 1) * 0.5) * tickSize * volume;
                // The strict > keeps the first bin on ties. maxVolume starts at -1, so an all-zero
                // series still picks index 0.
                if (volume > maxVolume)
                {
                    maxVolume = volume;
                    maxIndex = i;
                }
            }
            weightedCenter = totalVolume > 0d ? weightedSum / totalVolume : 0d;
            return true;
        }

        /// <summary>
        /// Grows a window from startIndex one bin at a time toward the neighbour with more volume.
        /// It stops once the window holds percent of totalVolume or covers every bin. Example:
        /// totals 5, 8, 20, 6, 1 from index 2 with a 70% target of 28: adding 8 makes 28, so the
        /// window is indices 1..2.
        /// </summary>
        public static bool FindWindow(long[] keys, double[] bids, double[] asks, double[] extras, int startIndex, double totalVolume, int percent, out long highKey, out long lowKey)
        {
            highKey = 0L;
            lowKey = 0L;
            if (!(totalVolume > 0d && keys != null) || keys.Length == 0)
                return false;

            double Total(int index) => bids[index] + asks[index] + (extras != null ? extras[index] : 0d);

            int count = keys.Length;
            double target = totalVolume * percent / 100d;
            double sum = Total(startIndex);
            int high = startIndex;
            int low = startIndex;
            // Also stops at the array ends, so a percent above 100 ends with the full range.
            while (sum < target && (high < count - 1 || low > 0))
            {
                double up = high < count - 1 ? Total(high + 1) : -1d;
                double down = low > 0 ? Total(low - 1) : -1d;
                // Ties go upward. A side that has run out reads as -1, so the other side is taken.
                if (up >= down)
                {
                    high++;
                    sum += up;
                }
                else
                {
                    low--;
                    sum += down;
                }
            }
            highKey = keys[high];
            lowKey = keys[low];
            return true;
        }

        /// <summary>
        /// Widens a range narrower than 4 to exactly 4 around its midpoint; wider ranges are left
        /// as they are. Example: 10..11 becomes 8.5..12.5.
        /// </summary>
        public static void ExpandRange(ref float min, ref float max)
        {
            if (max - min >= MaxSpan)
                return;
            float middle = (min + max) * 0.5f;
            min = middle - 2f;
            max = middle + 2f;
        }

        public static void ExpandRange(ref double min, ref double max)
        {
            if (max - min >= MaxSpan)
                return;
            double middle = (min + max) * 0.5;
            min = middle - 2d;
            max = middle + 2d;
        }

        /// <summary>
        /// Finds thin runs of bins inside the active part of the profile and returns them as
        /// (start, end, shoulder/bottom), sorted by that ratio with the largest first. Returns null
        /// for an empty input or when the active part spans fewer than six bins.
        /// </summary>
        public static List<(int, int, double)> FindValleys(int count, IReadOnlyList<double> bids, IReadOnlyList<double> asks, IReadOnlyList<double> extras, int thresholdPercent)
        {
            if (!(count > 0))
                return null;
            // Three-point moving average, where an end bin stands in for its own missing
            // neighbour. Example: totals 3, 9, 6 smooth the middle bin to 6 and the first to
            // (3+3+9)/3 = 5.
            double[] smoothed = new double[count];
            for (int i = 0; i < count; i++)
            {
                double current = bids[i] + asks[i] + (extras != null ? extras[i] : 0d);
                double previous = i > 0 ? bids[i - 1] + asks[i - 1] + (extras != null ? extras[i - 1] : 0d) : current;
                double next = i < count - 1 ? bids[i + 1] + asks[i + 1] + (extras != null ? extras[i + 1] : 0d) : current;
                smoothed[i] = (current + previous + next) / 3d;
            }
            double peak = 0d;
            for (int i = 0; i < count; i++)
                if (smoothed[i] > peak)
                    peak = smoothed[i];
            // The active part runs from the first bin to the last bin at or above 20% of the
            // smoothed peak.
            double floor = peak * 0.2;
            int first = -1;
            int last = -1;
            for (int i = 0; i < count; i++)
            {
                if (smoothed[i] >= floor)
                {
                    if (first < 0)
                        first = i;
                    last = i;
                }
            }
            if (!(first >= 0 && last - first >= 5) || !(peak > 0d))
                return null;
            // Bins below thresholdPercent (clamped to 1..50) of the peak count as low. A run may
            // be at most 30% of the active width, with at least 2 bins allowed.
            double threshold = peak * Math.Max(1, Math.Min(50, thresholdPercent)) / 100d;
            int maxWidth = Math.Max(2, (last - first) * 3 / 10);
            List<(int, int, double)> valleys = new List<(int, int, double)>(8);
            int runStart = -1;
            // The loop runs one index past last so a run still open at the end gets closed.
            for (int i = first; i <= last + 1; i++)
            {
                bool isLow = i <= last && smoothed[i] < threshold;
                if (isLow)
                {
                    if (runStart < 0)
                        runStart = i;
                }
                else if (runStart >= 0)
                {
                    int runEnd = i - 1;
                    // Runs touching first or last are not valleys because they lack a shoulder on
                    // one side.
                    if (runEnd - runStart + 1 <= maxWidth && runStart > first && runEnd < last)
                    {
                        double bottom = double.MaxValue;
                        for (int j = runStart; j <= runEnd; j++)
                            if (smoothed[j] < bottom)
                                bottom = smoothed[j];
                        double leftPeak = 0d;
                        for (int j = first; j < runStart; j++)
                            if (smoothed[j] > leftPeak)
                                leftPeak = smoothed[j];
                        double rightPeak = 0d;
                        for (int j = runEnd + 1; j <= last; j++)
                            if (smoothed[j] > rightPeak)
                                rightPeak = smoothed[j];
                        double shoulder = Math.Min(leftPeak, rightPeak);
                        // The bottom is floored at 1% of the peak so an empty bin cannot give an
                        // infinite ratio.
                        double safeBottom = Math.Max(bottom, peak * 0.01);
                        // The lower shoulder must reach 25% of the peak and three times the
                        // bottom. Example: peak 100, shoulders 60 and 80, bottom 10 give a
                        // recorded ratio of 6.
                        if (shoulder >= peak * 0.25 && shoulder >= safeBottom * 3d)
                            valleys.Add((runStart, runEnd, shoulder / safeBottom));
                    }
                    runStart = -1;
                }
            }
            valleys.Sort((first1, second) => second.Item3.CompareTo(first1.Item3));
            return valleys;
        }

        /// <summary>
        /// Returns 0 unless both numbers are positive.
        /// </summary>
        public static double SafeDivide(double numerator, double denominator) =>
            denominator > 0d && numerator > 0d ? numerator / denominator : 0d;

        /// <summary>
        /// Maps 0..1, clamped, onto hues 0..280 degrees at full saturation and brightness. Example:
        /// 0.5 gives hue 140; x = 1 - |140/60 mod 2 - 1| = 0.333, so the colour is (0, 255, 85).
        /// </summary>
        public static void ToRgb(double value, out int red, out int green, out int blue)
        {
            if (value < 0d) value = 0d;
            else if (value > 1d) value = 1d;
            double hue = value * 280d;
            double x = 1d - Math.Abs(hue / 60d % 2d - 1d);
            double r, g, b;
            if (hue < 60d)
            {
                r = 1d; g = x; b = 0d;
            }
            else if (hue < 120d)
            {
                r = x; g = 1d; b = 0d;
            }
            else if (hue < 180d)
            {
                r = 0d; g = 1d; b = x;
            }
            else if (hue < 240d)
            {
                r = 0d; g = x; b = 1d;
            }
            else
            {
                r = x; g = 0d; b = 1d;
            }
            // The casts truncate, so a channel of 0.999 gives 254 rather than 255.
            red = (int)(r * 255d);
            green = (int)(g * 255d);
            blue = (int)(b * 255d);
        }
    }
}
