/*
 * Pins the expected numeric results of the profile builders, the level clusterer, the range
 * tracker, the indicator and statistics helpers and the trade book, using small hand-worked
 * inputs. Each test feeds a fixed series or set of bars and checks every output against a value
 * traced by hand in the comments. Times hang off one fixed UTC instant, so the results do not
 * depend on the clock. NaN marks positions that have no value yet, and the Near helper compares
 * them as such.
 */
using System;
using System.Collections.Generic;
using Contracts;
using Resources;
using Xunit;

namespace Indicator18.Tests
{
    /// <summary>
    /// Each test is independent and builds its own inputs; nothing is shared between tests except
    /// the constants and the Near helper.
    /// </summary>
    public class ContractsTests
    {
        /// <summary>
        /// Short alias so expected arrays can show warm-up positions that must come back as NaN.
        /// </summary>
        const double NaN = double.NaN;
        /// <summary>
        /// Fixed anchor time; bars are placed at offsets from it so window boundaries are exact.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Compares arrays element by element, rounding both sides to the given number of decimal
        /// places; a NaN expectation needs its own check because NaN never equals NaN.
        /// </summary>
        static void Near(double[] expected, double[] actual, int precision = 6)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                if (double.IsNaN(expected[i])) Assert.True(double.IsNaN(actual[i]), "index " + i);
                else Assert.Equal(expected[i], actual[i], precision);
        }

        // ---------------------------------------------------------------- ProfileBuilder

        [Fact]
        public void VolumeProfile_spreads_bar_volume_over_ticks_and_returns_poc_and_value_area()
        {
            // Tuples are time, high, low and volume. The window is half-open, so the bar stamped
            // exactly at the one-hour end is left out.
            var bars = new List<(DateTime T, double H, double L, double W)>
            {
                (T0, 102, 100, 30),                  // 10 on 100, 101, 102
                (T0.AddMinutes(10), 101, 101, 20),   // 20 on 101
                (T0.AddMinutes(20), 104, 103, 10),   // 5 on 103, 104
                (T0.AddMinutes(30), 90, 90, 0),      // no volume: skipped
                (T0.AddHours(1), 110, 110, 1000),    // at the window end: skipped
            };
            // profile 100..104 = [10, 30, 10, 5, 5]; 70% of 60 = 42: 30 + 10 above + 10 below
            Assert.True(ProfileBuilder.BuildVolumeProfile(bars, 1.0, T0, T0.AddHours(1), 0.7,
                out double vah, out double poc, out double val, out int ticks));
            // 101 collects 10 from the first bar and all 20 of the second, 30 in total, the most
            // at any price.
            Assert.Equal(101, poc);
            Assert.Equal(102, vah);
            Assert.Equal(100, val);
            // Three tick levels lie from val to vah inclusive: (102 - 100) / 1 + 1 = 3.
            Assert.Equal(3, ticks);
        }

        /// <summary>
        /// Minutes since midnight: 9 * 60 + 30 = 570 and 16 * 60 = 960. Spaces and a one-digit hour
        /// are accepted, and 24:00 is allowed as 1440. A missing start, a time past 24:00, minute
        /// 60 and a leading plus sign are rejected.
        /// </summary>
        [Theory]
        [InlineData("09:30-16:00", true, 570, 960)]
        [InlineData(" 9:05 - 24:00", true, 545, 1440)]
        [InlineData("-10:00", false, 0, 0)]
        [InlineData("10:00-24:01", false, 0, 0)]
        [InlineData("10:60-11:00", false, 0, 0)]
        [InlineData("+1:00-2:00", false, 0, 0)]
        public void ParseSessionRange_reads_minutes_and_rejects_bad_times(string range, bool ok, int from, int to)
        {
            // The out values are checked only when parsing succeeds.
            Assert.Equal(ok, ProfileBuilder.ParseSessionRange(range, out int f, out int t));
            if (ok) { Assert.Equal(from, f); Assert.Equal(to, t); }
        }

        /// <summary>
        /// A well-formed range gives its own length of 6.5 hours. A range whose end comes before
        /// its start is not wrapped past midnight as a 4-hour span; it gives the 23-hour fallback.
        /// </summary>
        [Theory]
        [InlineData("09:30-16:00", 6.5)]
        [InlineData("22:00-02:00", 23.0)]
        public void SessionWindow_uses_the_range_or_falls_back_to_the_full_session(string range, double hours)
        {
            // Only the length of the window is checked, so the date's kind and the absolute bounds
            // are not pinned.
            ProfileBuilder.GetSessionWindow(new DateTime(2026, 3, 4), range, out DateTime from, out DateTime to);
            Assert.Equal(hours, (to - from).TotalHours, 6);
        }

        [Fact]
        public void FirstPriceInWindow_takes_the_earliest_positive_price_whatever_the_order()
        {
            // Out of time order on purpose. The 9 lies before the window, and the 0 at T0 is not
            // positive. The 10 at two minutes is the earliest remaining price, ahead of the 11 at
            // five minutes.
            var bars = new List<(DateTime T, double P)>
            {
                (T0.AddMinutes(5), 11), (T0.AddMinutes(-1), 9), (T0, 0), (T0.AddMinutes(2), 10),
            };
            Assert.Equal(10, ProfileBuilder.FirstPriceInWindow(bars, T0, T0.AddHours(1)));
        }

        // ---------------------------------------------------------------- ProfileBuilder2

        [Fact]
        public void LetterProfile_stacks_one_letter_per_bar_and_finds_poc_and_value_area()
        {
            // The third and fourth numbers are high and low, so the letters span 10–12, 11 and
            // 11–13.
            var candles = new[]
            {
                new Candle(T0, 11, 12, 10, 11, 1),
                new Candle(T0, 11, 11, 11, 11, 1),
                new Candle(T0, 0, 0, 0, 0, 1),        // invalid: uses no letter
                new Candle(T0, 12, 13, 11, 12, 1),
            };
            var p = ProfileBuilder2.BuildProfile(candles, 1.0);
            Assert.True(p.IsValid);
            // The invalid bar takes no letter, so the third valid bar is C rather than D.
            Assert.Equal("ABC", p.Profile);
            Assert.Equal(3, p.BarCount);
            // Bins run from the lowest price up. Each label lists the letters of the bars whose
            // range covers that price.
            Assert.Equal(new[] { "A", "ABC", "AC", "C" }, Array.ConvertAll(p.Bins, b => b.Label));
            // Seven is the total number of letters across all bins: 1 + 3 + 2 + 1.
            Assert.Equal(7, p.TotalBinCount);
            Assert.Equal(11, p.PointOfControl);
            // target round(7 * 0.7) = 5: from 3 at 11, the two bins above (3) beat the one below (1)
            Assert.Equal(11, p.ValueAreaLow);
            Assert.Equal(13, p.ValueAreaHigh);
            // The opening range covers the first two valid bars: A spans 10–12 and B sits at 11,
            // giving high 12 and low 10.
            Assert.Equal((12.0, 10.0, 2), (p.OpeningHigh, p.OpeningLow, p.OpeningBarCount));
            // Prices touched by exactly one letter are 10 (A) and 13 (C); 12 has two letters.
            Assert.Equal(new[] { 10.0, 13.0 }, p.SingleTouchPrices);
        }

        /// <summary>
        /// Three bins tie at count 2 (10, 12 and 13). 12 is the middle of the 10–14 range, so it
        /// wins.
        /// </summary>
        [Fact]
        public void LetterProfile_tie_for_poc_goes_to_the_bin_nearest_the_middle()
        {
            var candles = new[]
            {
                new Candle(T0, 10, 14, 10, 14, 1),
                new Candle(T0, 10, 10, 10, 10, 1),
                new Candle(T0, 12, 13, 12, 13, 1),
            };
            // counts 10..14 = [2, 1, 2, 2, 1]
            Assert.Equal(12, ProfileBuilder2.BuildProfile(candles, 1.0).PointOfControl);
        }

        /// <summary>
        /// Tick size is checked before the candles, so a zero tick fails even with a valid candle.
        /// An empty array gives NoCandles. When every candle is malformed (low 2 above high 1), the
        /// result carries NoValidCandles and is not valid. The expected messages come from
        /// TextResources, so rewording a message does not break these tests.
        /// </summary>
        [Fact]
        public void LetterProfile_reports_bad_input_as_an_error()
        {
            var valid = new[] { new Candle(T0, 1, 1, 1, 1, 1) };
            Assert.Equal(TextResources.InvalidTickSize(), ProfileBuilder2.BuildProfile(valid, 0).Error);
            Assert.Equal(TextResources.NoCandles(), ProfileBuilder2.BuildProfile(new Candle[0], 1).Error);
            var invalid = ProfileBuilder2.BuildProfile(new[] { new Candle(T0, 1, 1, 2, 1, 1) }, 1);
            Assert.Equal(TextResources.NoValidCandles(), invalid.Error);
            Assert.False(invalid.IsValid);
        }

        /// <summary>
        /// 0–25 map to A–Z and 26–51 to a–z, so 27 is 'b'. Indices outside 0–51 give '#'.
        /// </summary>
        [Theory]
        [InlineData(25, 'Z')]
        [InlineData(27, 'b')]
        [InlineData(52, '#')]
        [InlineData(-1, '#')]
        public void ToSymbol_maps_bar_index_to_letter(int index, char symbol)
        {
            Assert.Equal(symbol, ProfileBuilder2.ToSymbol(index));
        }

        // ---------------------------------------------------------------- LevelClusterer

        static readonly long Base = 240 * 600000000L * 1000;   // aligned to every timeframe

        /// <summary>
        /// Levels map a price to two volume parts, and their sum is the level volume. The timeframe
        /// argument is 600000000 ticks, one minute.
        /// </summary>
        [Fact]
        public void BuildClusters_merges_strong_levels_across_timeframes()
        {
            var levels = new Dictionary<double, (double, double)>
            {
                // These three levels total 10 each, far below the threshold.
                [100] = (5, 5), [101] = (5, 5), [102] = (5, 5),
                [104] = (60, 40), [105] = (70, 50), [110] = (30, 30),
            };
            // mean 310/6 = 51.7; the multiplier 1 is raised to 1.5, so the threshold is 77.5
            var clusters = LevelClusterer.BuildClusters(new[] { Base }, new[] { levels }, 600000000L, 0, 1.0, 1.0, false,
                out double volume, out int samples, out int zones, out int skipped, out int windows);
            // Only 104 (total 100) and 105 (total 120) pass 77.5. They merge into one cluster, and
            // 110 (total 60) is dropped.
            var c = Assert.Single(clusters);
            Assert.Equal(105, c.Price);                   // the stronger neighbour replaced 104
            Assert.Equal(105, c.Bucket);
            // 120 is 70 + 50 from 105 alone; the 100 at 104 is not added.
            Assert.Equal(120, c.TotalVolume);
            Assert.Equal(3, c.TimeframeHits);
            // The cluster spans Base to 240 minutes later, while its earliest end is 30 minutes
            // after Base.
            Assert.Equal(Base, c.StartTicks);
            Assert.Equal(Base + 240 * 600000000L, c.EndTicks);
            Assert.Equal(Base + 30 * 600000000L, c.EarliestEndTicks);
            // 310 sums both parts of all six levels, samples counts those six levels, and none of
            // them was skipped.
            Assert.Equal((310.0, 6, 3, 0, 3), (volume, samples, zones, skipped, windows));
        }

        /// <summary>
        /// A cutoff of Base + 1 rounds down to the minute at Base. The only bar starts there, so it
        /// is skipped, and the count of 3 matches the three windows seen in the test above.
        /// </summary>
        [Fact]
        public void BuildClusters_skips_bars_at_or_after_the_cutoff_rounded_down_to_the_timeframe()
        {
            var levels = new Dictionary<double, (double, double)> { [1] = (1, 0), [2] = (1, 0), [3] = (1, 0), [4] = (1, 0), [5] = (90, 0) };
            var clusters = LevelClusterer.BuildClusters(new[] { Base }, new[] { levels }, 600000000L, Base + 1, 2, 1, false,
                out _, out _, out int zones, out int skipped, out _);
            Assert.Empty(clusters);
            Assert.Equal((0, 3), (zones, skipped));
        }

        [Fact]
        public void ProcessLevels_emits_clear_clusters_and_counts_the_rest()
        {
            // Only Bucket and TotalVolume matter here.
            ShelfCluster C(int bucket, double volume) => new ShelfCluster { Bucket = bucket, TotalVolume = volume };
            var clusters = new List<ShelfCluster> { C(10, 100), C(11, 100), C(20, 100), C(30, 5) };
            var emittedBuckets = new List<int>();
            // The minimum volume is 50. The predicate returning true marks bucket 20 as blocked,
            // and the callback records each emitted bucket.
            LevelClusterer.ProcessLevels(clusters, 50, new HashSet<int>(), (start, bucket) => bucket == 20, c => emittedBuckets.Add(c.Bucket),
                out int emitted, out int conflicts, out int belowMin, out int blocked, out int passes);
            // Bucket 30 (volume 5) is below the minimum and 20 is blocked. Of the equal adjacent
            // buckets 10 and 11, only 10 is emitted, and two conflicts are counted over two
            // passes.
            Assert.Equal(new[] { 10 }, emittedBuckets);
            Assert.Equal((1, 2, 1, 1, 2), (emitted, conflicts, belowMin, blocked, passes));
        }

        /// <summary>
        /// A zero average takes the first sample outright. Otherwise it moves 2% toward the sample:
        /// 100 + 0.02 * (150 - 100) = 101. A negative sample leaves 100 unchanged.
        /// </summary>
        [Theory]
        [InlineData(0, 150, 150)]
        [InlineData(100, 150, 101)]
        [InlineData(100, -5, 100)]
        public void Smooth_seeds_with_first_sample_then_moves_two_percent(double avg, double sample, double expected)
        {
            // The result is both returned and written back through the ref.
            Assert.Equal(expected, LevelClusterer.Smooth(ref avg, sample), 9);
            Assert.Equal(expected, avg, 9);
        }

        /// <summary>
        /// With sign -1: level 1 becomes (5 - 2, 5 - 3) = (3, 2); level 2 hits (0, 0) and is
        /// removed; level 3, which is missing from dst, is not added as a negative entry. With sign
        /// +1, all three source levels are added back on top of (3, 2).
        /// </summary>
        [Fact]
        public void MergeLevels_subtracts_and_drops_levels_that_reach_zero()
        {
            var dst = new Dictionary<double, (double, double)> { [1] = (5, 5), [2] = (1, 0) };
            var src = new Dictionary<double, (double, double)> { [1] = (2, 3), [2] = (1, 0), [3] = (4, 4) };
            LevelClusterer.MergeLevels(dst, src, -1);
            Assert.Equal(new Dictionary<double, (double, double)> { [1] = (3, 2) }, dst);
            LevelClusterer.MergeLevels(dst, src, 1);
            Assert.Equal(new Dictionary<double, (double, double)> { [1] = (5, 5), [2] = (1, 0), [3] = (4, 4) }, dst);
        }

        // ---------------------------------------------------------------- RangeTracker

        [Fact]
        public void RangeTracker_compares_current_range_with_median_of_past_buckets()
        {
            var now = new DateTime(2026, 1, 5, 10, 0, 30, DateTimeKind.Utc);
            // Ticks at the same minute offset share a bucket, and a bucket's range is its high
            // minus its low.
            var tracker = new RangeTracker(1.0, 5);
            // Feeds one trade per price at the given minutes before now.
            void Add(int minutesAgo, params double[] prices)
            {
                foreach (double p in prices) tracker.AddTick(new TradeTick(now.AddMinutes(-minutesAgo), p, 1, 1));
            }
            Add(96, 50);               // same slot as now: overwritten by the current minute
            Add(0, 100, 108);          // current bucket: range 8 from 2 trades
            Add(5, 100, 102);          // past buckets: ranges 2 and 4
            Add(10, 100, 104);
            var r = tracker.ComputeRange(now);
            // With only two past buckets the range is not confirmed and scores 0.
            Assert.False(r.IsConfirmed);
            Assert.Equal(0, r.Score);

            Add(15, 100, 106);         // third past bucket: median of 2, 4, 6 is 4
            r = tracker.ComputeRange(now);
            Assert.True(r.IsConfirmed);
            // Price is the current range 8 and Strength is the median 4. Score 2 equals 8 / 4.
            Assert.Equal((8.0, 4.0, 2.0, 2, 3, 5), (r.Price, r.Strength, r.Score, r.Direction, r.Streak, r.Age));
        }

        // ---------------------------------------------------------------- Indicators

        [Fact]
        public void MovingAverages_need_a_full_window_and_handle_gaps()
        {
            // Period 3 on 1..4: first full window (1 + 2 + 3) / 3 = 2, then 3.
            Near(new[] { NaN, NaN, 2, 3 }, Indicators.SimpleMovingAverage(new[] { 1.0, 2, 3, 4 }, 3));
            // Any window holding a NaN yields NaN. The next full window, (3 + 4) / 2 = 3.5,
            // recovers.
            Near(new[] { NaN, 1.5, NaN, NaN, 3.5, 4.5 }, Indicators.SimpleMovingAverage(new[] { 1, 2, NaN, 3, 4, 5 }, 2));
            // alpha 2/(3+1) = 0.5, seeded with the mean of the first three valid values
            Near(new[] { NaN, NaN, NaN, 4, 4, 6 }, Indicators.ExponentialMovingAverage(new[] { NaN, 2, 4, 6, NaN, 8 }, 3));
            // Period 2: seed (2 + 4) / 2 = 3, then (3 * 1 + 6) / 2 = 4.5.
            Near(new[] { NaN, 3, 4.5 }, Indicators.WilderAverage(new[] { 2.0, 4, 6 }, 2));
        }

        [Fact]
        public void Rsi_starts_with_plain_means_then_wilder_smooths()
        {
            // Changes are +1, -1, +2. The first average gain and loss are both 0.5, giving RSI 50.
            // Next, gain (0.5 + 2) / 2 = 1.25 and loss 0.25, so RS = 5 and RSI = 100 - 100/6.
            Near(new[] { NaN, NaN, 50, 100 - 100 / 6.0 }, Indicators.RelativeStrengthIndex(new[] { 1.0, 2, 1, 3 }, 2));
            // With no losses the value is 100.
            Near(new[] { NaN, NaN, 100 }, Indicators.RelativeStrengthIndex(new[] { 1.0, 2, 3 }, 2));
            // A flat series gives 50 rather than dividing zero by zero.
            Near(new[] { NaN, NaN, 50 }, Indicators.RelativeStrengthIndex(new[] { 5.0, 5, 5 }, 2));
        }

        [Fact]
        public void Macd_line_signal_and_histogram()
        {
            // fast EMA(1) = values; slow EMA(2): 1.5, then 2/3*4 + 1/3*1.5
            Indicators.ComputeMacd(new[] { 1.0, 2, 4 }, 1, 2, 2, out var line, out var signal, out var hist);
            // The line is fast minus slow: 2 - 1.5 = 0.5 at index 1, and this value at index 2.
            double l2 = 4 - (8 / 3.0 + 0.5);
            Near(new[] { NaN, 0.5, l2 }, line);
            // The signal EMA(2) is seeded with the mean of the first two line values.
            Near(new[] { NaN, NaN, (0.5 + l2) / 2 }, signal);
            Near(new[] { NaN, NaN, l2 - (0.5 + l2) / 2 }, hist);
        }

        [Fact]
        public void Bollinger_bands_use_population_deviation()
        {
            // Mean 2; population variance (1 + 0 + 1) / 3 = 2/3. A sample deviation would divide
            // by 2.
            Indicators.ComputeBollingerBands(new[] { 1.0, 2, 3 }, 3, 2, out var mid, out var up, out var low);
            double sd = Math.Sqrt(2 / 3.0);
            Near(new[] { NaN, NaN, 2 }, mid);
            Near(new[] { NaN, NaN, 2 + 2 * sd }, up);
            Near(new[] { NaN, NaN, 2 - 2 * sd }, low);
        }

        [Fact]
        public void TrueRange_counts_the_gap_from_the_previous_close()
        {
            // The first bar has no previous close, so its range is 11 - 9 = 2. The second takes
            // max(13 - 12, |13 - 10|, |12 - 10|) = 3.
            Near(new[] { 2.0, 3 }, Indicators.TrueRange(new[] { 11.0, 13 }, new[] { 9.0, 12 }, new[] { 10.0, 12.5 }));
        }

        [Fact]
        public void Stochastic_k_over_lookback_and_d_as_its_average()
        {
            // K over 2 bars: index 1 is (11 - 8) / (12 - 8) = 75%, and index 2 is (10 - 9) / (12 -
            // 9) = 33.3%. D is the mean of the last two K values.
            Indicators.ComputeStochastic(new[] { 10.0, 12, 11, 5 }, new[] { 8.0, 9, 9, 5 }, new[] { 9.0, 11, 10, 5 }, 2, 1, 2, out var k, out var d);
            // last window: high 11, low 5, close 5 -> 0
            Near(new[] { NaN, 75, 100 / 3.0, 0 }, k);
            Near(new[] { NaN, NaN, (75 + 100 / 3.0) / 2, 50 / 3.0 }, d);
            // When the window's high equals its low, K is 50 instead of a division by zero.
            Indicators.ComputeStochastic(new[] { 5.0, 5 }, new[] { 5.0, 5 }, new[] { 5.0, 5 }, 2, 1, 1, out k, out _);
            Assert.Equal(50, k[1]);
        }

        [Fact]
        public void Vwap_bands_restart_at_each_session()
        {
            var typical = new[] { 10.0, 12, 20, 20 };
            // The same array is passed as high, low and close, so the typical price is that value.
            // Volumes are 1, 3, 0, 2 and session ids are 1, 1, 2, 2.
            Indicators.ComputeVwapBands(typical, typical, typical, new[] { 1.0, 3, 0, 2 }, new long[] { 1, 1, 2, 2 }, out var vwap, out var sd);
            // (10 * 1 + 12 * 3) / 4 = 11.5. The new session opens with zero volume, so it gives
            // NaN, then 20.
            Near(new[] { 10, 11.5, NaN, 20 }, vwap);
            // Volume-weighted variance: (1 * 2.25 + 3 * 0.25) / 4 = 0.75.
            Near(new[] { 0, Math.Sqrt(0.75), NaN, 0 }, sd);
        }

        [Fact]
        public void CumulativeDifference_resets_at_session_change()
        {
            // 3 - 1 = 2, then 2 + (1 - 2) = 1. The new session restarts at 2 - 0 = 2.
            Near(new[] { 2.0, 1, 2 }, Indicators.CumulativeDifference(new[] { 3.0, 1, 2 }, new[] { 1.0, 2, 0 }, new long[] { 1, 1, 2 }));
        }

        [Fact]
        public void ValueArea_grows_from_the_peak_toward_the_larger_neighbour()
        {
            // The total is 11 and the target is 7.7. From the peak 5 at index 2, the larger
            // neighbour 3 at index 1 is added, reaching 8.
            Assert.True(Indicators.FindValueArea(new[] { 1.0, 3, 5, 2 }, 0.7, out int low, out int high, out int peak));
            Assert.Equal((1, 2, 2), (low, high, peak));
            // An all-zero or empty input has no area and returns false.
            Assert.False(Indicators.FindValueArea(new[] { 0.0, 0 }, 0.7, out _, out _, out _));
            Assert.False(Indicators.FindValueArea(new double[0], 0.7, out _, out _, out _));
        }

        [Fact]
        public void SmoothOhlc_runs_two_passes_in_place()
        {
            double[] A() => new[] { 1.0, 2, 3, 4, 5 };
            // Separate arrays, because the call rewrites them in place.
            double[] o = A(), h = A(), l = A(), c = A();
            // Wilder(2): 1.5, 2.25, 3.125, 4.0625; then weighted(2): (x1 + 2*x2) / 3
            Indicators.SmoothOhlcTwoPeriods(o, h, l, c, 3, 2, 2);
            // Weighted step: (1.5 + 2 * 2.25) / 3 = 2, (2.25 + 2 * 3.125) / 3 = 8.5/3, and (3.125
            // + 2 * 4.0625) / 3 = 3.75.
            var expected = new[] { NaN, NaN, 2.0, 8.5 / 3, 3.75 };
            Near(expected, c);
            Near(expected, o);
        }

        [Fact]
        public void AveragedCandles_widen_high_and_low_around_the_body()
        {
            // Each close is the mean of its bar's four prices: (20 + 21 + 19 + 20) / 4 = 20. The
            // second open is (10 + 10) / 2, the mean of the previous open and close. The low falls
            // to 10 because the body reaches below the bar's own low of 19.
            Indicators.ComputePivotPoints(new[] { 10.0, 20 }, new[] { 12.0, 21 }, new[] { 8.0, 19 }, new[] { 10.0, 20 },
                out var o, out var h, out var l, out var c);
            Near(new[] { 10.0, 10 }, o);
            Near(new[] { 10.0, 20 }, c);
            Near(new[] { 12.0, 21 }, h);
            Near(new[] { 8.0, 10 }, l);
        }

        /// <summary>
        /// Ratios of current to average: 1/4 gives 0.425, 2 gives about 0.908, 6 caps at 1, and a
        /// negative current gives 0.
        /// </summary>
        [Theory]
        [InlineData(1, 4, 0.425)]
        [InlineData(2, 1, 0.9080279)]
        [InlineData(12, 2, 1.0)]
        [InlineData(-1, 2, 0)]
        public void RatioScore_rises_to_085_at_the_average_and_to_1_at_six_times(double current, double average, double expected)
        {
            Assert.Equal(expected, Statistics.ComputeRatioScore(current, average), 6);
        }

        [Fact]
        public void Percentiles_use_nonzero_absolute_values()
        {
            // Only the first 4 entries are read, so 99 is ignored. The nonzero magnitudes are 3, 1
            // and 2, giving max 3, mean 2 and min 1.
            Assert.True(Statistics.ComputePercentiles(new[] { 0.0, -3, 1, 2, 99 }, 4, out double trip, out double max, out double avg, out double min));
            Assert.Equal((3.0, 3.0, 2.0, 1.0), (trip, max, avg, min));
            // Only two nonzero values remain, and the result is false.
            Assert.False(Statistics.ComputePercentiles(new[] { 1.0, 0, 2 }, 3, out _, out _, out _, out _));
        }

        [Fact]
        public void AbsoluteAverage_waits_for_a_quarter_window_in_both_modes()
        {
            var values = new double[5];
            // Output stays 0 until two nonzero magnitudes exist. After that it is their running
            // mean: (2 + 4) / 2 = 3; the zero is skipped; then (2 + 4 + 6) / 3 = 4.
            Statistics.ComputeAbsoluteAverage(new[] { 0.0, 2, -4, 0, 6 }, 5, 8, 0, values);
            Near(new[] { 0.0, 0, 3, 3, 4 }, values);
            Statistics.ComputeAbsoluteAverage(new[] { 2.0, 4, 0, 8 }, 4, 3, 1, values);
            // Only the first four entries are compared because count is 4. The final 5.5 lies
            // halfway between the prior 3 and the new 8.
            Near(new[] { 0.0, 3, 3, 5.5 }, new[] { values[0], values[1], values[2], values[3] });
        }

        // ---------------------------------------------------------------- TradeBook (DomStats)

        [Fact]
        public void TradeBook_finds_trades_and_switches_by_level()
        {
            Trade T(LevelKind side, int status) => new Trade { Side = side, Status = status };
            var trades = new[] { T(LevelKind.PointOfControl, 0), T(LevelKind.PointOfControl, 1), T(LevelKind.ValueAreaHigh, 1), T(LevelKind.PointOfControl, 1) };
            var book = new TradeBook { Trades = trades, ShortEnabled = true, NeutralValue = 7 };
            // The status 0 trade is passed over, and the first status 1 trade at this level is
            // returned.
            Assert.Same(trades[1], book.FindOpenTrade(LevelKind.PointOfControl));
            Assert.Same(trades[3], book.FindLastTrade(LevelKind.PointOfControl));
            Assert.Null(book.FindOpenTrade(LevelKind.ValueAreaLow));
            // The count includes trades of every status.
            Assert.Equal(3, book.CountTrades(LevelKind.PointOfControl));
            Assert.True(book.IsSideEnabled(LevelKind.ValueAreaHigh));
            Assert.False(book.IsSideEnabled(LevelKind.PointOfControl));
            // A non-PointOfControl level gives NeutralValue, while PointOfControl gives NaN.
            Assert.Equal(7, book.GetSideValue(LevelKind.ValueAreaLow));
            Assert.True(double.IsNaN(book.GetSideValue(LevelKind.PointOfControl)));
        }
    }
}
