/*
 * Unit tests for the level, order-book, statistics, series, licensing, planning and weight
 * helpers; each test drives a class through its public calls and checks exact results. The level
 * tests feed timed trades and touches into a tracker and read back its trade book. The order-book
 * tests replay size updates and trades. The statistics and series tests check hand-worked numbers.
 * The licensing and planning tests point USERPROFILE or LOCALAPPDATA at a fresh temporary folder
 * and restore it in finally, so the class runs in a collection with parallel runs turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Levels;
using App.Licensing;
using App.Planning;
using Contracts;
using LicenseServerStandIn;
using Resources;
using Xunit;

namespace Indicator18.Tests
{
    /// <summary>
    /// Environment variables are process-wide, so tests that change them must not overlap with
    /// other tests in the process.
    /// </summary>
    [CollectionDefinition("Environment", DisableParallelization = true)]
    public class EnvironmentCollection { }

    [Collection("Environment")]   // sets USERPROFILE and LOCALAPPDATA for a while
    public class AppTests
    {
        /// <summary>
        /// A fixed UTC instant, so touch and trade times and the minute boundaries they fall in are
        /// the same on every run.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each call makes a new folder with a GUID in its name. The caller deletes it in its
        /// finally block.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "i18-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // ---------------------------------------------------------------- Levels: touches to a trade book

        [Fact]
        public void LevelTracker_records_a_touch_from_the_level_source_until_the_level_breaks()
        {
            var dispatcher = new TouchDispatcher();
            var tracker = new App.Levels.LevelTracker(null);
            dispatcher.Subscribe(tracker);
            dispatcher.Subscribe(tracker);               // a second subscription is ignored
            var source = new App.Licensing.LevelTracker(dispatcher, 1.0, 1, 2);
            // The source knows a single level, a point of control at 100, so every touch and trade
            // book entry below refers to it.
            source.UpdateLevels("ES", new[] { new KeyValuePair<LevelKind, double>(LevelKind.PointOfControl, 100) });
            tracker.SetSignalSource(source);
            tracker.SetParameters(1.0, 1, 0);
            tracker.SetCurve(IntradayProfile.BuildFromSamples(new[] { new TimedSample(1, 600, 10) }, 1));
            // Each tick goes first to the level source, which can raise a touch through the
            // dispatcher, and then to the tracker as a trade.
            void Feed(int seconds, double price, double volume, int side)
            {
                var tick = new TradeTick(T0.AddSeconds(seconds), price, volume, side);
                source.Feed(in tick);
                tracker.ProcessTrade(in tick);
            }
            Feed(0, 105, 5, 1);      // 5 ticks above: arms the level
            Feed(10, 101, 4, -1);    // back within 1 tick: touch from above (direction +1)
            Feed(20, 99, 6, 1);
            Feed(90, 96, 3, -1);     // 4 below re-arms it: the touch breaks, next minute

            var book = tracker.CurrentSnapshot;
            var trade = Assert.Single(book.Trades);
            // FindLastTrade gives back the very instance held in the book, not an equal copy.
            Assert.Same(trade, book.FindLastTrade(LevelKind.PointOfControl));
            Assert.Equal(TouchOutcome.Broken, trade.Notifier);
            // The expected Size, 100, is the level price from UpdateLevels.
            Assert.Equal((1, 1, 100.0), (trade.Status, trade.Id, trade.Size));
            Assert.Equal((T0.AddSeconds(10), T0.AddSeconds(90)), (trade.OpenedAt, trade.ClosedAt));
            Assert.Equal(1, trade.Lots);
            Assert.Equal(1.5, trade.HighWater, 9);       // the minute's 15 against a median of 10
            Assert.Equal(4, trade.Profit);               // worst excursion below the level
            Assert.Equal(4, trade.LowWater);             // sells near an upward touch
            Assert.True(book.LongEnabled);
            Assert.Equal(100, book.LongValue);
            Assert.Equal(1, book.BarCount);

            // Subscribers added by several threads at once all hear the next touch.
            var crowd = new TouchDispatcher();
            // A one-element array lets every counter add to the same total.
            var heard = new int[1];
            // The barrier releases all four threads together, so their Subscribe calls overlap.
            var start = new Barrier(4);
            var threads = new Thread[4];
            for (int t = 0; t < threads.Length; t++)
            {
                threads[t] = new Thread(() => { start.SignalAndWait(); for (int i = 0; i < 300; i++) crowd.Subscribe(new TouchCounter(heard)); });
                threads[t].Start();
            }
            foreach (var thread in threads) thread.Join();
            crowd.Notify(new PriceTouch(T0, LevelKind.PointOfControl, 100, 100, 1, 1, ""));
            // Each of the 1200 subscriptions is a distinct counter. Unlike the repeated
            // subscription above, none may be dropped, so the total must reach 4 × 300 with no
            // concurrent Subscribe lost.
            Assert.Equal(4 * 300, heard[0]);
        }

        // Counts the touches it hears into a total it shares with other counters.
        private sealed class TouchCounter : ITouchSink
        {
            /// <summary>
            /// Shared with the other counters and the test; the counter never copies it.
            /// </summary>
            private readonly int[] total;
            public TouchCounter(int[] total) { this.total = total; }
            public void OnTouch(in PriceTouch touch) => total[0]++;
        }

        [Fact]
        public void LevelTracker_new_touch_expires_the_previous_one_with_its_partial_minute()
        {
            var tracker = new App.Levels.LevelTracker(null);
            tracker.SetParameters(1.0, 1, 0);
            // With a curve value of 20, the first touch's expected volume over its 45 s life is 20
            // × 0.75 = 15. The 10 traded at 30 s then gives 10 / 15.
            tracker.SetCurve(IntradayProfile.BuildFromSamples(new[] { new TimedSample(1, 600, 20) }, 1));
            tracker.ProcessTouch(new PriceTouch(T0, LevelKind.PointOfControl, 100, 100, 1, 1, ""));
            // Side 0 marks the trade with no side, which is why the expired touch reports NaN for
            // its sell-side figure.
            tracker.ProcessTrade(new TradeTick(T0.AddSeconds(30), 100, 10, 0));
            // A second touch on the same level at 45 s closes the first one as Expired. It opens a
            // new entry that has seen no trades yet.
            tracker.ProcessTouch(new PriceTouch(T0.AddSeconds(45), LevelKind.PointOfControl, 101, 101, 2, 1, ""));

            var trades = tracker.CurrentSnapshot.Trades;
            Assert.Equal(2, trades.Length);
            Assert.Equal(TouchOutcome.Expired, trades[0].Notifier);
            Assert.Equal(10 / (20 * 0.75), trades[0].HighWater, 9);   // 45 s of a minute
            Assert.True(double.IsNaN(trades[0].LowWater));             // no side on the volume
            Assert.Equal(TouchOutcome.Open, trades[1].Notifier);
            Assert.Equal(0, trades[1].Lots);
        }

        // ---------------------------------------------------------------- PriceLevelTracker

        [Fact]
        public void PriceLevelTracker_matches_trades_to_size_drops_and_counts_refills()
        {
            var book = new PriceLevelTracker();
            // Start with a bid of 10 at 100 and an ask of 8 at 101, both at time 0; their mid is
            // 100.5.
            book.UpdateLevel(1, 100, 10, 0);
            book.UpdateLevel(-1, 101, 8, 0);
            book.UpdateLevel(-1, 101, 5, 10);      // 3 taken from the ask
            book.ApplyTrade(101, 3, 0, 20);        // above the mid: a buy, matched to the drop
            book.UpdateLevel(-1, 101, 8, 30);      // refilled
            book.UpdateLevel(-1, 101, 4, 40);
            book.ApplyTrade(101, 4, 1, 50);
            // 7 in the expected values equals the 3 + 4 traded at 101, and 2 equals the two
            // refills back to 8.
            book.UpdateLevel(-1, 101, 8, 60);      // second refill confirms the level

            H level = book.GetLevel(-1, 101);
            Assert.Equal((7.0, 7.0, 2.0), (level.A, level.a, level.B));
            Assert.Equal(new List<(long, int)> { (101, 1) }, book.TopLevels(-1, 5));
            Assert.Equal((2L, 1L, 1L), (book.NewLevelCount, book.CreatedCount, book.DirectionCount));
        }

        [Fact]
        public void PriceLevelTracker_rescans_best_prices_when_a_level_empties_or_crosses()
        {
            var book = new PriceLevelTracker();
            book.UpdateLevel(1, 98, 2, 0);
            book.UpdateLevel(1, 100, 3, 0);
            book.UpdateLevel(-1, 102, 1, 0);
            book.UpdateLevel(-1, 103, 1, 0);
            // Size 0 empties the best bid at 100, so the best bid must be found again among the
            // remaining levels: 98.
            book.UpdateLevel(1, 100, 0, 1);
            Assert.Equal(98, book.BestBid);
            // A bid at 102 meets the ask at 102. That ask level is cleared, the best ask moves to
            // 103, and 102 becomes the best bid.
            book.UpdateLevel(1, 102, 5, 2);        // bid through the ask clears it
            Assert.Equal((102L, 103L), (book.BestBid, book.BestAsk));
            Assert.Equal(0, book.VolumeAt(-1, 102));
        }

        // ---------------------------------------------------------------- Span statistics, extrema, running stats

        [Theory]
        [InlineData(new[] { 4.0, 0, 10 }, 10, true, 1.2, false)]
        [InlineData(new[] { 4.0, 0, 10 }, 20, true, 20 / 14.0, true)]
        [InlineData(new[] { 0.0, -1, double.NaN }, 10, false, 0, true)]
        public void MeanDistance_weights_sizes_taken_until_the_target_is_covered(double[] sizes, double target, bool ok, double mean, bool shortfall)
        {
            // Distances run 0, 1 and 2 from the first price. In the first case, 4 at distance 0
            // and 6 of the 10 at distance 2 cover the target 10: (0 + 12) / 10 = 1.2. With target
            // 20, all 14 are taken, (0 + 20) / 14, which is short of the target. No positive size
            // at all gives false, mean 0 and a shortfall.
            Assert.Equal(ok, SpanStatistics.TryComputeMeanDistance(new long[] { 10, 11, 12 }, sizes, target, out double m, out bool s));
            Assert.Equal(mean, m, 9);
            Assert.Equal(shortfall, s);
        }

        [Fact]
        public void SumWithinTolerance_adds_positive_sizes_near_the_center()
        {
            // Within 2 of center 10 lie 8, 10 and 11; 13 is outside. The −5 is not positive, so
            // the sum is 1 + 2 = 3.
            Assert.Equal(3, SpanStatistics.SumWithinTolerance(new long[] { 8, 10, 11, 13 }, new[] { 1.0, 2, -5, 4 }, 10, 2));
        }

        [Theory]
        [InlineData(0, 1, 0.5, -1)]
        [InlineData(0, 0.9, 0.5, 0)]
        [InlineData(5, 0, 3, 1)]
        [InlineData(2, 2, 1, 0)]
        public void SignOfBreak_needs_one_side_empty_and_the_other_at_least_the_limit(double first, double second, double minimum, int expected)
        {
            // Across these cases, an empty first side gives −1, an empty second side gives +1, and
            // two non-empty sides give 0.
            Assert.Equal(expected, ExtremaFinder.SignOfBreak(first, second, minimum));
        }

        [Fact]
        public void IndexOfPeak_keeps_the_first_peak_in_scan_direction()
        {
            // 5 appears at indexes 2 and 3. A forward scan keeps index 2 and a backward scan keeps
            // index 3.
            var values = new[] { 0.0, 3, 5, 5, -1 };
            Assert.Equal(2, ExtremaFinder.IndexOfPeak(values, 5, true));
            Assert.Equal(3, ExtremaFinder.IndexOfPeak(values, 5, false));
            Assert.Equal(1, ExtremaFinder.IndexOfPeak(values, 2, false));
            // The largest value here is 0, and the result is −1.
            Assert.Equal(-1, ExtremaFinder.IndexOfPeak(new[] { 0.0, -2 }, 2, true));
        }

        [Fact]
        public void RunningStats_needs_six_errors_and_flags_two_and_a_half_deviations()
        {
            var stats = new RunningStats();
            stats.AddObservation(100, 0, 0);       // zero weight: not counted
            // The errors here are |actual − expected|: 1, 1, 1, 3, 3. Five are not enough for
            // statistics.
            foreach (var (a, e) in new[] { (1.0, 0.0), (0.0, 1.0), (2.0, 1.0), (3.0, 0.0), (0.0, 3.0) }) stats.AddObservation(a, e, 1);
            Assert.False(stats.TryGetMeanAndDeviation(out _, out _));
            stats.AddObservation(5, 2, 1);
            // errors 1,1,1,3,3,3: mean 2, variance 5 - 4 = 1
            Assert.True(stats.TryGetMeanAndDeviation(out double mean, out double dev));
            Assert.Equal((2.0, 1.0), (mean, dev));
            // 2 + 2.5 × 1 = 4.5, so 4.5 is flagged and 4.4 is not.
            Assert.True(RunningStats.IsOutlier(4.5, 0, mean, dev));
            Assert.False(RunningStats.IsOutlier(4.4, 0, mean, dev));

            var flat = new RunningStats();
            for (int i = 0; i < 6; i++) flat.AddObservation(1, 0, 1);
            // Six errors of 1 give a deviation of 0, and that is reported as no statistics.
            Assert.False(flat.TryGetMeanAndDeviation(out _, out _));
        }

        // ---------------------------------------------------------------- RollingSeries

        [Fact]
        public void RollingSeries_keeps_one_record_per_span_in_a_bounded_ring()
        {
            // The first argument is a span of 250 and the second keeps at most 2 records; older
            // spans leave the ring as newer ones arrive.
            var series = new RollingSeries(250, 2);
            // With a step of 0.5, prices 99.5, 100 and 100.5 become indexes 199, 200 and 201. The
            // secondary entry at price 0 with size 9 does not appear in the record.
            Assert.True(series.AddBucket(1000, 0.5, new[] { 99.5, 100 }, new[] { 3.0, 5 }, new[] { 100.5, 101, 0 }, new[] { 4.0, 6, 9 }));
            var records = new List<Bucket>();
            series.GetBuckets(0, long.MaxValue, records);
            var b = Assert.Single(records);
            Assert.Equal((199L, 200L, 201L), (b.FirstIndex, b.LastPrimaryIndex, b.FirstSecondaryIndex));
            // Both value arrays cover indexes 199 to 202, and each side is zero outside its own
            // prices.
            Assert.Equal(new[] { 3f, 5, 0, 0 }, b.PrimaryValues);
            Assert.Equal(new[] { 0f, 0, 4, 6 }, b.SecondaryValues);
            Assert.Equal(5, series.GetPercentile(0, 2000, 0.5));

            // 1000 and 1100 fall in the same 250 span starting at 1000, so the new values replace
            // the record and the count stays 1.
            Assert.True(series.AddBucket(1100, 1, new[] { 100.0 }, new[] { 7.0 }, null, null));   // same span: replaces
            Assert.False(series.AddBucket(900, 1, new[] { 100.0 }, new[] { 7.0 }, null, null));   // older span
            Assert.Equal(1, series.Count);
            // Two newer spans exceed the capacity of 2, so the record for span 1000 is dropped.
            series.AddBucket(1250, 1, new[] { 100.0 }, new[] { 1.0 }, null, null);
            series.AddBucket(1500, 1, new[] { 100.0 }, new[] { 1.0 }, null, null);
            series.GetBuckets(0, long.MaxValue, records);
            Assert.Equal(new[] { 1250L, 1500L }, records.ConvertAll(r => r.Timestamp));
        }

        [Fact]
        public void RollingSeries_time_buckets_average_snapshots_by_how_long_they_held()
        {
            // Time-bucket mode: each snapshot is weighted by how long it held within its 250 span.
            var series = new RollingSeries(250, 10, true, 1500);
            series.AddBucket(1000, 1, new[] { 100.0 }, new[] { 10.0 }, null, null);
            series.AddBucket(1100, 1, new[] { 100.0 }, new[] { 30.0 }, null, null);
            series.AddBucket(1300, 1, new[] { 100.0 }, new[] { 50.0 }, null, null);
            // 1200 is older than the latest snapshot at 1300, so it is refused.
            Assert.False(series.AddBucket(1200, 1, new[] { 100.0 }, new[] { 9.0 }, null, null));
            var records = new List<Bucket>();
            series.GetBuckets(0, long.MaxValue, records);
            // bucket 1000: 10 for 100, 30 for 150 -> 22; bucket 1250 so far: 30 for 50
            Assert.Equal(new[] { 1000L, 1250L }, records.ConvertAll(r => r.Timestamp));
            Assert.Equal(new[] { 22.0, 30.0 }, records.ConvertAll(r => r.GetPrimaryValue(100)));
        }

        // ---------------------------------------------------------------- Licensing

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LicenseManager_stays_invalid_when_the_server_refuses_the_key(bool productFilter)
        {
            // The manager's storage is sent to a throwaway folder through USERPROFILE.
            string home = Environment.GetEnvironmentVariable("USERPROFILE"), dir = TempDir();
            Environment.SetEnvironmentVariable("USERPROFILE", dir);
            try
            {
                using (var server = new RefusingLicenseServer())
                {
                    var options = new LicenseOptions { ApiToken = server.Url, StorageKey = "test" };
                    // A product filter on the options raises the request count the server sees
                    // from 1 to 2.
                    if (productFilter) options.ProductFilter = _ => true;
                    var manager = new LicenseManager(options);
                    manager.RefreshLicense("TEST-0000-KEY");
                    // RefreshLicense can return before a result is cached, so the test polls for
                    // up to 400 × 50 ms, that is 20 s.
                    for (int i = 0; i < 400 && manager.CachedResult() == null; i++) Thread.Sleep(50);
                    Assert.Equal(productFilter ? 2 : 1, server.RequestCount);
                    Assert.False(manager.CachedResult().IsActive);
                    Assert.False(manager.HasValidLicense());
                }
            }
            finally { Environment.SetEnvironmentVariable("USERPROFILE", home); Directory.Delete(dir, true); }
        }

        // ---------------------------------------------------------------- Planning

        [Fact]
        public void MarketAnalyzer_scores_the_trades_inside_the_band_from_the_day_file()
        {
            string appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            string dir = TempDir();
            Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
            try
            {
                // A fresh GUID in the instrument name means no file left from another run can
                // match.
                string instrument = "T" + Guid.NewGuid().ToString("N");
                string folder = Path.Combine(dir, TextResources.DataFolderName(), TextResources.CsvFolderName());
                Directory.CreateDirectory(folder);
                // DateTime ticks are 100 ns, so this is nanoseconds since the Unix epoch; Row
                // subtracts whole seconds in nanoseconds.
                long nowNs = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
                string Row(int secondsAgo, string rest) => (nowNs - secondsAgo * 1000000000L) + "," + rest;
                File.WriteAllLines(Path.Combine(folder, $"{instrument}_{DateTime.UtcNow.Date:yyyyMMdd}.csv"), new[]
                {
                    "ts,price,volume,bid,ask,side",
                    Row(50, "100,10,,,1"), Row(40, "100.5,40,,,1"), Row(30, "99.5,10,,,-1"),
                    Row(20, "100,20,,,1"), Row(15, "105,500,,,-1"), Row(10, "100.25,20,,,-1"), "bad,row,1,0,0,1",
                });

                // Only trades between 99 and 101 count. The 500 at 105 is outside, and the "bad"
                // row is skipped, leaving 5. The buys sum to 10 + 40 + 20 = 70 and the sells to 10
                // + 20 = 30.
                var report = MarketAnalyzer.BuildReport(instrument, 101, 99);
                Assert.Equal("OK", report.Status);
                Assert.Equal(5, report.TradeCount);
                Assert.Equal((70, 30, 40.0), (report.BuyVolume, report.SellVolume, report.NetVolume));
                // 90th percentile of 10,10,20,20,40 is 32: only the 40 buy is large
                Assert.Equal((1, 0), (report.LargeBuyTrades, report.LargeSellTrades));
                // 0.7*0.30 + 1*0.15 + 0.5*(0.20+0.15+0.10+0.10), times 20
                Assert.Equal(12.7, report.BuyScore, 9);
                // Here the two scores add up to 20: 20 − 12.7.
                Assert.Equal(7.3, report.SellScore, 9);
                Assert.True(report.IsRecent);

                // The name has no file in the folder, and the report carries this status in place
                // of a result.
                Assert.Equal("File not found", MarketAnalyzer.BuildReport(instrument + "x", 101, 99).Status);
            }
            finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", appData); Directory.Delete(dir, true); }
        }

        // ---------------------------------------------------------------- WeightUtilities

        [Fact]
        public void Weights_round_trip_without_the_ones_and_within_limits()
        {
            var keys = new[] { "trend", "flow", "book", "tape" };
            var weights = new Dictionary<string, double> { ["trend"] = 2.5, ["flow"] = 1.0, ["book"] = 0.1, ["tape"] = 7 };
            var back = WeightUtilities.ParseWeights(WeightUtilities.FormatWeights(weights, keys));
            // After the round trip, the 1.0 weight is gone, 0.1 comes back as 0.25 and 7 comes
            // back as 5.
            Assert.Equal(new Dictionary<string, double> { ["trend"] = 2.5, ["book"] = 0.25, ["tape"] = 5 }, back);
        }

        [Fact]
        public void ParseWeights_skips_parts_without_key_or_number()
        {
            string kv = TextResources.aS(), sep = TextResources.aT();
            // The parts are "a" with value x (not a number), an empty key with 2, "b" with a
            // padded 0.5, and "c3" with no kv separator. Only b survives.
            string text = "a" + kv + "x" + sep + kv + "2" + sep + "b" + kv + " 0.5 " + sep + "c3";
            Assert.Equal(new Dictionary<string, double> { ["b"] = 0.5 }, WeightUtilities.ParseWeights(text));
            Assert.Empty(WeightUtilities.ParseWeights(null));
        }

        [Fact]
        public void AllocateCapped_gives_capped_entries_their_cap_and_splits_the_rest_by_weight()
        {
            var result = new float[4];
            // Entry 0 gets its cap of 30. A cap of 0 means uncapped, so the remaining 70 splits 1
            // : 2 between entries 1 and 2. Entry 3 has weight 0 and gets 0 despite its cap of 50.
            WeightUtilities.AllocateCapped(new[] { 1f, 1, 2, 0 }, new[] { 30f, 0, 0, 50 }, 100, result);
            Assert.Equal(30, result[0], 3);
            Assert.Equal(70 / 3.0, result[1], 3);
            Assert.Equal(140 / 3.0, result[2], 3);
            Assert.Equal(0, result[3]);
            // The caps sum to 120, more than 60, so each is scaled by one half: 15 and 45.
            WeightUtilities.AllocateCapped(new[] { 1f, 1 }, new[] { 30f, 90 }, 60, result);
            Assert.Equal((15f, 45f), (result[0], result[1]));
        }

        [Fact]
        public void MergeOrderedKeys_keeps_saved_order_and_inserts_new_keys_after_their_predecessor()
        {
            string sep = TextResources.aT();
            // Saved order C, A is kept. Z is not a known key and the repeated C is dropped. The
            // new key B is placed after A, which precedes it in the known keys.
            Assert.Equal(new[] { "C", "A", "B" }, WeightUtilities.MergeOrderedKeys("C" + sep + "Z" + sep + "A" + sep + "C", new[] { "A", "B", "C" }));
        }
    }
}
