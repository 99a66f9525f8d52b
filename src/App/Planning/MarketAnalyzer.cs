/*
 * Scores buy versus sell pressure for one instrument inside a price band, using trade rows read
 * from per-day CSV files. BuildReport loads the last minutesBack minutes of trades through
 * LoadRecentTrades and LoadTradesForDay and keeps those priced between iBuy and iSell. When fewer
 * than five remain, it falls back to FindTradesInRange over up to seven days. It then blends
 * volume shares with four scoring helpers into weighted 0–20 scores and adds streak and reversal
 * counts. Two static dictionaries, each guarded by its own lock, keep parsed day files and
 * finished reports between calls, and every exit after the report-cache check stores its result
 * through ReturnResult.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace App.Planning
{
    public static class MarketAnalyzer
    {
        /// <summary>
        /// Used in two unrelated roles: as the data-age limit in seconds for IsRecent, and as the
        /// floor of the volume threshold that marks a trade as large.
        /// </summary>
        public const double DefaultQuietSeconds = 30.0;

        /// <summary>
        /// Reads the count under the same lock that ReturnResult uses to write, so it never
        /// observes the dictionary in the middle of an insert or prune.
        /// </summary>
        public static int ReportCacheCount()
        {
            lock (ReportCacheLock)
            {
                return ReportCache.Count;
            }
        }

        public static int FileCacheCount()
        {
            lock (FileCacheLock)
            {
                return FileCache.Count;
            }
        }

        /// <summary>
        /// Parameters are passed on by position, not by meaning. minClusterCount sets the bucket
        /// length in minutes for ScoreTimeBuckets and ScorePeaks. timeBinMinutes, spreadMax and
        /// atrPeriodM become the minimum volume, range factor and bucket seconds of MeasureStreaks.
        /// wickMinTicks, corBinPointsInc and corBinMinutes become the minimum run, minimum volume
        /// and window seconds of MeasureReversals.
        /// </summary>
        public static AnalysisReport BuildReport(string instrument, double iSell, double iBuy,
            int minutesBack = 120, double priceTol = 0.01, int minClusterCount = 5,
            double timeBinMinutes = 50.0, double spreadMax = 3.0,
            int atrPeriodM = 60, int wickMinTicks = 3, 
            double corBinPointsInc = 30.0, double corBinMinutes = 60.0,
            int windowMs = 1000)
        {
            // windowMs is not part of the key. windowMs only sets how long, in
            // milliseconds, a cached report is returned. A hit returns the same AnalysisReport
            // instance to every caller, so it must not be modified.
            var key = $"{instrument}|{iSell}|{iBuy}|{minutesBack}|{priceTol}|{minClusterCount}|{timeBinMinutes}|{spreadMax}|{atrPeriodM}|{wickMinTicks}|{corBinPointsInc}|{corBinMinutes}";
            // One timestamp serves both the freshness test and the entry stored by ReturnResult,
            // so the age of a cached report is measured from the start of the call that built it.
            var now = DateTime.UtcNow;

            // CACHE HIT: zwróć od razu
            lock (ReportCacheLock)
            {
                // A windowMs of zero or less never produces a hit, so every call rebuilds the
                // report and overwrites the entry.
                if (ReportCache.TryGetValue(key, out var cached) &&
                    (now - cached.Item1).TotalMilliseconds < windowMs)
                    return cached.Item2;
            }

            var res = new AnalysisReport();

            // Set before any early return, so even error reports carry the bucket length that was
            // requested.
            res.MinuteFlow.WindowMinutes = minClusterCount;
            res.PeakFlow.WindowMinutes = minClusterCount;

            // Points at today's file only, even though trades from yesterday's file may also be
            // loaded; if building the path throws, the default from the resources stays in place.
            try { res.SourcePath = GetCsvPath(instrument, DateTime.UtcNow); } catch { }

            List<Trade> all;
            try { all = LoadRecentTrades(instrument, minutesBack); }
            catch (Exception ex)
            {
                res.Status = "ReadError:" + ex.GetType().Name;
                return ReturnResult(res, key, now);
            }

            // This test only checks today's path, so an empty result with no file for today is
            // reported as "File not found" even if yesterday's file exists.
            if (all == null || all.Count == 0)
            {
                bool fileExists = false; try { fileExists = File.Exists(res.SourcePath); } catch { }
                res.Status = fileExists ? "No rows found" : "File not found";
                return ReturnResult(res, key, now);
            }

            // The capacity is only a size hint for the list; the band filter keeps each trade
            // whose price lies in the closed range [iBuy, iSell].
            var win = new List<Trade>(all.Count / 4);
            foreach (var r in all) if (r.Price >= iBuy && r.Price <= iSell) win.Add(r);
            res.TradeCount = win.Count;
            res.Status = "OK";

            // Fallback tylko gdy w oknie mamy za mało transakcji.
            if (win.Count < 5)
            {
                try
                {
                    // iSell is passed as the upper bound and iBuy as the lower bound, matching the
                    // filter above. The wider list can span several days, so age, rates and scores
                    // below are then computed over older data.
                    var wider = FindTradesInRange(instrument, iSell, iBuy, 500, 7);
                    if (wider != null && wider.Count >= 5)
                    {
                        win = wider;
                        res.TradeCount = win.Count;
                        res.Status = "OK_fallback_window";
                    }
                }
                catch { }
            }

            // Oblicz wiek ostatniego aktywnego ticku
            if (win.Count > 0)
            {
                // The newest timestamp is found by a scan rather than taken from the last element,
                // because win is not assumed to be sorted here.
                long maxTs = 0;
                foreach (var r in win) if (r.Timestamp > maxTs) maxTs = r.Timestamp;
                res.LatestTradeTicks = maxTs;
                // Trade timestamps are nanoseconds since the Unix epoch, so now is converted the
                // same way. Example: a last trade 12.34 s ago gives DataAgeSeconds 12.3 and
                // IsRecent true; a trade with a future timestamp clamps to age 0.
                long nowNs = (long)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds * 1e9);
                double ageS = Math.Max(0.0, (nowNs - maxTs) / 1e9);
                res.DataAgeSeconds = Math.Round(ageS, 1);
                res.IsRecent = ageS < DefaultQuietSeconds; // Aktywny jeśli ostatni tick był w ciągu 30 s
            }
            // Reached only when even the fallback did not supply five trades, but the age fields
            // computed above are still reported.
            if (win.Count < 5)
            {
                res.Status = "No rows in window";
                return ReturnResult(res, key, now);
            }

            int buyCnt = 0, sellCnt = 0;
            foreach (var r in win)
            {
                // Volumes are truncated to whole units, so 2.7 counts as 2, and trades with side 0
                // add to neither total.
                if (r.Side == 1) buyCnt += (int)r.Volume;
                else if (r.Side == -1) sellCnt += (int)r.Volume;
            }
            res.BuyVolume = buyCnt;
            res.SellVolume = sellCnt;
            res.NetVolume = buyCnt - sellCnt;

            int total = buyCnt + sellCnt;
            // With no directed volume left, there is nothing to split, and returning here avoids
            // dividing by zero in the share computation.
            if (total == 0)
            {
                res.Status = "Brak ticków z określonym kierunkiem (side=0)";
                return ReturnResult(res, key, now);
            }

            double uv0Pct = (double)buyCnt / total;
            double sv0Pct = (double)sellCnt / total;
            res.BuyShare = uv0Pct;
            res.SellShare = sv0Pct;

            // Próg dużych transakcji: percentyl 90 wolumenu w oknie
            double[] volumes = new double[win.Count];
            for (int i = 0; i < win.Count; i++) volumes[i] = win[i].Volume;
            // Percentile interpolates, and the result is then raised to at least 30. Example: a
            // 90th percentile of 12 gives a threshold of 30, so only trades of 30 or more count as
            // large.
            double volumeP90 = Percentile(volumes, 0.90);
            double volumeGuard = Math.Max(volumeP90, DefaultQuietSeconds);

            int uv1Minute = 0, sv1Minute = 0;
            foreach (var r in win)
            {
                if (r.Volume >= volumeGuard)
                {
                    if (r.Side == 1) uv1Minute++;
                    else if (r.Side == -1) sv1Minute++;
                }
            }
            res.LargeBuyTrades = uv1Minute;
            res.LargeSellTrades = sv1Minute;

            int uvsDen = uv1Minute + sv1Minute;
            // With no large trades on either side, both shares fall back to an even 0.5 so the
            // weighted sum stays balanced.
            double uv1Pct = (uvsDen > 0) ? (double)uv1Minute / uvsDen : 0.5;
            double sv1Pct = (uvsDen > 0) ? (double)sv1Minute / uvsDen : 0.5;
            res.LargeBuyShare = uv1Pct;
            res.LargeSellShare = sv1Pct;

            if (win.Count >= 2)
            {
                long minTs = long.MaxValue, maxTs = long.MinValue;
                foreach (var r in win)
                {
                    if (r.Timestamp < minTs) minTs = r.Timestamp;
                    if (r.Timestamp > maxTs) maxTs = r.Timestamp;
                }
                // The span is floored at one second. The value is trades divided by the span in
                // seconds; for example, 120 trades spread over 60 s give 2.0.
                double windowSec = Math.Max(1.0, (maxTs - minTs) / 1e9);
                res.TradesPerMinute = win.Count / windowSec;
            }

            // Each helper returns a (buy, sell) pair that sums to 1, or (0.5, 0.5) when it has too
            // few trades or no signal, and fills its own stats object on the report.
            var (bucketBuy, bucketSell) =
                ScoreTimeBuckets(win, minClusterCount, res.MinuteFlow);

            var (levelBuy, levelSell) =
                ScoreLevels(win, priceTol, res.LevelFlow);

            var (peakBuy, peakSell) =
                ScorePeaks(win, minClusterCount, res.PeakFlow);

            var (intervalBuy, intervalSell) =
                ScoreIntervals(win, res.IntervalFlow);

            // Ważone prawdopodobieństwa
            double w1 = 0.30;   // udział wolumenu
            // The six weights sum to 1.0 and every input is a share between 0 and 1, so each
            // probability stays in [0, 1]. Example: all inputs at 0.5 give 0.5, which is a score
            // of 10.
            double w2 = 0.15;   // duże transakcje
            double w3 = 0.20;   // świece kierunkowe
            double w4 = 0.15;   // poziomy cenowe
            double w5 = 0.10;   // wyższe szczyty / niższe dołki
            double w6 = 0.10;   // krótkie odstępy między transakcjami

            double finalBuyProb = uv0Pct * w1 + uv1Pct * w2 + bucketBuy * w3 + levelBuy * w4 + peakBuy * w5 + intervalBuy * w6;
            double finalSellProb = sv0Pct * w1 + sv1Pct * w2 + bucketSell * w3 + levelSell * w4 + peakSell * w5 + intervalSell * w6;

            res.BuyScore = Math.Max(0.0, Math.Min(20.0, (finalBuyProb * 20.0)));
            res.SellScore = Math.Max(0.0, Math.Min(20.0, (finalSellProb * 20.0)));
            // Reports that get this far show "OK" even when the fallback window was used, because
            // this overwrites the earlier status.
            res.Status = "OK";

            // These two measurements only fill the report's stats objects and do not change the
            // scores computed above.
            MeasureStreaks(win, priceTol, timeBinMinutes, spreadMax, atrPeriodM, res.ClusterFlow);
            MeasureReversals(win, priceTol, wickMinTicks, corBinPointsInc, corBinMinutes, res.ReversalFlow);

            return ReturnResult(res, key, now);
        }

        // ==================== CECHY ====================

        private static (double, double) ScoreTimeBuckets(List<Trade> trades, int bucketMinutes, TimeBucketStats stats)
        {
            // Open and close are the first and last trades met in each bucket, which assumes
            // trades arrive in time order. Both the recent loader and the fallback sort their
            // results by time.
            stats.WindowMinutes = bucketMinutes;
            if (trades.Count < 10) return (0.5, 0.5);

            // Bucket keys come from integer division of the nanosecond timestamp, so buckets align
            // to multiples of bucketMinutes from the epoch, not to the first trade.
            long bucketNs = bucketMinutes * 60L * 1000000000L;
            var buckets = new Dictionary<long, MinuteBucket>();
            foreach (var t in trades)
            {
                long minute = t.Timestamp / bucketNs;
                if (!buckets.TryGetValue(minute, out var bucket))
                {
                    bucket = new MinuteBucket
                    {
                        Minute = minute,
                        OpenPrice = t.Price,
                        HighPrice = t.Price,
                        LowPrice = t.Price,
                        ClosePrice = t.Price,
                        Volume = 0.0,
                    };
                    buckets[minute] = bucket;
                }
                if (t.Price > bucket.HighPrice) bucket.HighPrice = t.Price;
                if (t.Price < bucket.LowPrice) bucket.LowPrice = t.Price;
                bucket.ClosePrice = t.Price;
                bucket.Volume += t.Volume;
            }
            stats.BucketCount = buckets.Count;

            double buy = 0.0, sell = 0.0;
            foreach (var bucket in buckets.Values)
            {
                double range = bucket.HighPrice - bucket.LowPrice;
                // A bucket whose prices are all equal has no range and is skipped, which also
                // avoids dividing by zero.
                if (range <= 0.0) continue;
                double body = bucket.ClosePrice - bucket.OpenPrice;
                // Only strongly directional buckets count, weighted by their volume. Example: open
                // 100, high 104, low 99, close 103 gives body 3 over range 5, a ratio of 0.6,
                // which is not above 0.6 and is skipped.
                double ratio = Math.Abs(body) / range;
                if (ratio > 0.6)
                {
                    if (body > 0.0) buy += ratio * bucket.Volume;
                    else if (body < 0.0) sell += ratio * bucket.Volume;
                }
            }
            stats.BuyVolume = buy;
            stats.SellVolume = sell;

            double sum = buy + sell;
            if (sum <= 0.0) return (0.5, 0.5);
            return (buy / sum, sell / sum);
        }

        private static (double, double) ScoreLevels(List<Trade> trades, double priceStep, LevelStats stats)
        {
            if (trades.Count < 10) return (0.5, 0.5);

            var buyByLevel = new Dictionary<long, double>();
            var sellByLevel = new Dictionary<long, double>();
            foreach (var t in trades)
            {
                // Prices are snapped to multiples of priceStep. Example: with a step of 0.01, a
                // price of 100.004 maps to level 10000.
                long level = (long)Math.Round(t.Price / priceStep);
                if (t.Side == 1)
                {
                    buyByLevel.TryGetValue(level, out var v);
                    buyByLevel[level] = v + t.Volume;
                }
                else if (t.Side == -1)
                {
                    sellByLevel.TryGetValue(level, out var v);
                    sellByLevel[level] = v + t.Volume;
                }
            }

            var levels = new HashSet<long>(buyByLevel.Keys);
            levels.UnionWith(sellByLevel.Keys);
            stats.LevelCount = levels.Count;

            int buyLevels = 0, sellLevels = 0;
            foreach (var level in levels)
            {
                buyByLevel.TryGetValue(level, out var b);
                sellByLevel.TryGetValue(level, out var s);
                // A level needs at least 3 units on the dominant side and three times the other
                // side, or 5 units with nothing on the other side. Example: buy 6 against sell 2
                // has a ratio of 3, so it counts as a buy level.
                if (b >= 3.0 && s > 0.0 && b / s >= 3.0) buyLevels++;
                else if (s >= 3.0 && b > 0.0 && s / b >= 3.0) sellLevels++;
                else if (b >= 5.0 && s == 0.0) buyLevels++;
                else if (s >= 5.0 && b == 0.0) sellLevels++;
            }
            stats.BuyLevels = buyLevels;
            stats.SellLevels = sellLevels;

            int sum = buyLevels + sellLevels;
            if (sum == 0) return (0.5, 0.5);
            return ((double)buyLevels / sum, (double)sellLevels / sum);
        }

        private static (double, double) ScorePeaks(List<Trade> trades, int bucketMinutes, PeakStats stats)
        {
            stats.WindowMinutes = bucketMinutes;
            if (trades.Count < 30) return (0.5, 0.5);

            long bucketNs = bucketMinutes * 60L * 1000000000L;
            // The sorted dictionary keeps buckets in time order, and each value holds (high, low).
            // Buckets with no trades are absent, so the neighbouring entries in the list may be
            // far apart in time.
            var buckets = new SortedDictionary<long, (double, double)>();
            foreach (var t in trades)
            {
                long bucket = t.Timestamp / bucketNs;
                if (!buckets.TryGetValue(bucket, out var hl))
                    buckets[bucket] = (t.Price, t.Price);
                else
                    buckets[bucket] = (Math.Max(hl.Item1, t.Price), Math.Min(hl.Item2, t.Price));
            }
            stats.BucketCount = buckets.Count;
            if (buckets.Count < 3) return (0.5, 0.5);

            var list = buckets.Values.ToList();
            int higher = 0, lower = 0;
            // Each bucket is compared with the one two places earlier and counts only if the two
            // ranges do not overlap. Example: earlier (101, 100) and current (103, 101.5) counts
            // as higher, because 101.5 is above 101.
            for (int i = 2; i < list.Count; i++)
            {
                double prevHigh = list[i - 2].Item1;
                double prevLow = list[i - 2].Item2;
                double high = list[i].Item1;
                double low = list[i].Item2;
                if (low > prevHigh) higher++;
                else if (high < prevLow) lower++;
            }
            stats.HigherHighs = higher;
            stats.LowerLows = lower;

            int sum = higher + lower;
            if (sum == 0) return (0.5, 0.5);
            return ((double)higher / sum, (double)lower / sum);
        }

        private static (double, double) ScoreIntervals(List<Trade> trades, IntervalStats stats)
        {
            if (trades.Count < 20) return (0.5, 0.5);

            // Timestamps are sorted again, so gaps are always non-negative. Each gap is in
            // milliseconds, and the 25th percentile of all gaps becomes the limit for a "fast"
            // trade.
            var sorted = trades.OrderBy(t => t.Timestamp).ToList();
            var gaps = new List<double>(sorted.Count - 1);
            for (int i = 1; i < sorted.Count; i++)
            {
                double gapMs = (sorted[i].Timestamp - sorted[i - 1].Timestamp) / 1e6;
                gaps.Add(gapMs);
            }
            if (gaps.Count < 10) return (0.5, 0.5);

            double threshold = Percentile(gaps.ToArray(), 0.25);
            stats.IntervalThreshold = threshold;

            int buyIntervals = 0, sellIntervals = 0;
            for (int i = 1; i < sorted.Count; i++)
            {
                double gapMs = (sorted[i].Timestamp - sorted[i - 1].Timestamp) / 1e6;
                // A trade is credited to its own side when the gap before it is within the limit;
                // the first trade has no gap and is never counted.
                if (gapMs <= threshold)
                {
                    if (sorted[i].Side == 1) buyIntervals++;
                    else if (sorted[i].Side == -1) sellIntervals++;
                }
            }
            stats.BuyIntervals = buyIntervals;
            stats.SellIntervals = sellIntervals;

            int sum = buyIntervals + sellIntervals;
            if (sum == 0) return (0.5, 0.5);
            return ((double)buyIntervals / sum, (double)sellIntervals / sum);
        }

        private static void MeasureStreaks(List<Trade> trades, double priceStep, double minVolume, double rangeFactor, int bucketSeconds, StreakStats stats)
        {
            // MinTrades stores the bucket length in seconds. The three settings are written before
            // the early returns, so skipped runs still report what was requested.
            stats.MinTrades = bucketSeconds;
            stats.MinVolume = minVolume;
            stats.RangeFactor = rangeFactor;
            if (trades == null || trades.Count < 5) return;
            if (bucketSeconds <= 0) return;

            long bucketNs = bucketSeconds * 1000000000L;
            var buckets = new Dictionary<long, RangeBucket>();
            foreach (var t in trades)
            {
                long key = t.Timestamp / bucketNs;
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new RangeBucket { UpVolume = 0.0, DownVolume = 0.0, LowPrice = t.Price, HighPrice = t.Price };
                    buckets[key] = bucket;
                }
                if (t.Side == 1) bucket.UpVolume += t.Volume;
                else if (t.Side == -1) bucket.DownVolume += t.Volume;
                if (t.Price < bucket.LowPrice) bucket.LowPrice = t.Price;
                if (t.Price > bucket.HighPrice) bucket.HighPrice = t.Price;
            }
            stats.BucketCount = buckets.Count;

            // Example: a step of 0.01 and a factor of 3 allow at most 0.03 of price range. A quiet
            // bucket counts toward BuyClusters when its sell-side volume reaches minVolume, and
            // toward SellClusters when its buy-side volume does. A single bucket can add to both.
            double maxRange = rangeFactor * priceStep;
            int buyClusters = 0, sellClusters = 0;
            foreach (var bucket in buckets.Values)
            {
                double range = bucket.HighPrice - bucket.LowPrice;
                if (range > maxRange) continue;
                if (bucket.DownVolume >= minVolume) buyClusters++;
                if (bucket.UpVolume >= minVolume) sellClusters++;
            }
            stats.BuyClusters = buyClusters;
            stats.SellClusters = sellClusters;
            stats.TotalClusters = buyClusters + sellClusters;
        }

        private static void MeasureReversals(List<Trade> trades, double priceStep, int minRun, double minVolume, double windowSeconds, ReversalStats stats)
        {
            stats.MinRun = minRun;
            stats.MinReversalVolume = minVolume;
            stats.WindowSeconds = windowSeconds;
            if (trades == null || trades.Count < 10) return;
            if (minRun < 2) return;
            if (priceStep <= 0.0) return;

            // The window is given in seconds and converted to nanoseconds to match the timestamps;
            // fractional seconds are truncated when cast to long.
            long windowNs = (long)(windowSeconds * 1e9);
            var byLevel = new Dictionary<long, List<(long, int)>>();
            foreach (var t in trades)
            {
                // Only trades of at least minVolume with a known side are grouped, each by its
                // price level rounded to priceStep.
                if (t.Volume < minVolume) continue;
                if (t.Side == 0) continue;
                long level = (long)Math.Round(t.Price / priceStep);
                if (!byLevel.TryGetValue(level, out var events))
                {
                    events = new List<(long, int)>();
                    byLevel[level] = events;
                }
                events.Add((t.Timestamp, t.Side));
            }
            stats.BucketCount = byLevel.Count;
            if (byLevel.Count == 0) return;

            int buyReversals = 0, sellReversals = 0;
            foreach (var kv in byLevel)
            {
                var events = kv.Value;
                if (events.Count < minRun) continue;
                // Each level's events are sorted in place because HasRun stops scanning once the
                // time distance exceeds the window. A run of sells at a level counts as a buy
                // reversal, and a run of buys counts as a sell reversal.
                events.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                if (HasRun(events, -1, windowNs, minRun)) buyReversals++;
                if (HasRun(events, 1, windowNs, minRun)) sellReversals++;
            }
            stats.BuyReversals = buyReversals;
            stats.SellReversals = sellReversals;
            stats.TotalReversals = buyReversals + sellReversals;
        }

        private static bool HasRun(List<(long, int)> events, int side, long windowNs, int minRun)
        {
            // Starting from each event on the given side, it counts same-side events within
            // windowNs of that start; events on the other side inside the window do not reset the
            // count. Example: minRun 3, a one-second window and sells at 0, 0.4 and 0.9 s give a
            // count of 3, so it returns true.
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].Item2 != side) continue;
                int count = 1;
                long start = events[i].Item1;
                for (int j = i + 1; j < events.Count; j++)
                {
                    if (events[j].Item1 - start > windowNs) break;
                    if (events[j].Item2 == side) count++;
                }
                if (count >= minRun) return true;
            }
            return false;
        }

        // ==================== PARSER ====================

        public sealed class Trade
        {
            public long Timestamp;  // ts_event_ns
            public double Price;
            public double Volume;
            public double Bid;
            public double Ask;
            public int Side;      // 1 buy, -1 sell, 0 brak
            /// <summary>
            /// Filled from an optional seventh column and left at 0 when that column is missing or
            /// empty.
            /// </summary>
            public int Tag;
        }

        public sealed class AnalysisReport
        {
            public double BuyScore;
            public double SellScore;
            public int TradeCount;
            public double NetVolume;
            public int BuyVolume;
            public int SellVolume;
            public int LargeBuyTrades;
            public int LargeSellTrades;
            public double TradesPerMinute;
            public bool IsRecent;
            public long LatestTradeTicks;   // last_tick_ts_ns
            public double BuyShare;
            public double SellShare;
            public double LargeBuyShare;
            public double LargeSellShare;
            /// <summary>
            /// Replaced by today's file path once BuildReport can build it.
            /// </summary>
            public string SourcePath = Resources.TextResources.DefaultSymbolName();
            public TimeBucketStats MinuteFlow = new TimeBucketStats();
            public LevelStats LevelFlow = new LevelStats();
            public PeakStats PeakFlow = new PeakStats();
            public IntervalStats IntervalFlow = new IntervalStats();
            public StreakStats ClusterFlow = new StreakStats();
            public ReversalStats ReversalFlow = new ReversalStats();
            /// <summary>
            /// BuildReport overwrites this with "OK", "OK_fallback_window" or a reason text;
            /// "ReadError:" is followed by the name of the exception type.
            /// </summary>
            public string Status = "Not read";
            /// <summary>
            /// Stays at -1 when no trade was in the window, since the age is only computed from at
            /// least one trade.
            /// </summary>
            public double DataAgeSeconds = -1.0;     // tick_age_s
        }

        public sealed class TimeBucketStats
        {
            public double BuyVolume;
            public double SellVolume;
            public int BucketCount;
            public int WindowMinutes;
        }

        public sealed class LevelStats
        {
            public int BuyLevels;
            public int SellLevels;
            public int LevelCount;
        }

        public sealed class PeakStats
        {
            public int HigherHighs;
            public int LowerLows;
            public int BucketCount;
            public int WindowMinutes;
        }

        public sealed class IntervalStats
        {
            public int BuyIntervals;
            public int SellIntervals;
            public double IntervalThreshold;
        }

        public sealed class StreakStats
        {
            public int BuyClusters;
            public int SellClusters;
            public int TotalClusters;
            public int BucketCount;
            public int MinTrades;
            public double MinVolume;
            public double RangeFactor;
            /// <summary>
            /// Read-only aliases that return the same four counters as the fields above.
            /// </summary>
            public int A => BuyClusters; public int a => SellClusters; public int B => TotalClusters; public int b => BucketCount;
        }

        public sealed class ReversalStats
        {
            public int BuyReversals;
            public int SellReversals;
            public int TotalReversals;
            public int BucketCount;
            public int MinRun;
            public double MinReversalVolume;
            public double WindowSeconds;
            /// <summary>
            /// Read-only aliases that return the same four counters as the fields above.
            /// </summary>
            public int A => BuyReversals; public int a => SellReversals; public int B => TotalReversals; public int b => BucketCount;
        }

        /// <summary>
        /// Minute holds the bucket index (timestamp divided by the bucket length), not a minute of
        /// the clock.
        /// </summary>
        private sealed class MinuteBucket
        {
            public long Minute;
            public double OpenPrice;
            public double HighPrice;
            public double LowPrice;
            public double ClosePrice;
            public double Volume;
        }

        private sealed class RangeBucket
        {
            public double UpVolume;
            public double DownVolume;
            public double LowPrice;
            public double HighPrice;
        }

        private static List<Trade> LoadRecentTrades(string instrument, int minutesBack)
        {
            var now = DateTime.UtcNow;
            // Only today's and yesterday's UTC files are read, so a minutesBack that reaches past
            // yesterday returns no extra trades.
            var today = now.Date;
            var yesterday = today.AddDays(-1);
            var all = new List<Trade>();
            foreach (var day in new[] { today, yesterday })
            {
                var rows = LoadTradesForDay(instrument, day);
                if (rows != null) all.AddRange(rows);
            }
            if (all.Count == 0) return all;

            all.Sort((x, y) => x.Timestamp.CompareTo(y.Timestamp));
            // The cutoff is in nanoseconds since the epoch, matching Timestamp. The sort comes
            // first, so the filtered list stays in time order.
            long cutoff = (long)((now.AddMinutes(-minutesBack) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds * 1e9);
            return all.Where(r => r.Timestamp >= cutoff).ToList();
        }

        /// <summary>
        /// Wczytuje i parsuje plik transakcji instrumentu dla danego dnia (z cache).
        /// Jeżeli plik nie istnieje lub nie da się go odczytać — zwraca null.
        /// </summary>
        internal static List<Trade> LoadTradesForDay(string instrument, DateTime day)
        {
            string csv = GetCsvPath(instrument, day);
            
            // Returns null for a missing file, and both callers above skip null days.
            if (!File.Exists(csv)) return null;

            // Klucz cache uwzględnia dzień, by nie mieszać pliki różnych dni
            string cachekey = $"{instrument}_{day:yyyyMMdd}";
            // The file's last-write time is compared with the cached value to decide whether the
            // cached parse is still current; ticks are in UTC.
            var lastWriteUtc = new FileInfo(csv).LastWriteTimeUtc.Ticks;

            // CACHE HIT: porównuj LastWrite.Ticks (niezależne od stref)
            lock (FileCacheLock)
            {
                // A cached parse is reused if it was stored for a write time no more than one
                // second older than the current one. The same list instance goes to every caller,
                // so it must not be modified.
                if (FileCache.TryGetValue(cachekey, out var hit) &&
                    hit.Item1 >= lastWriteUtc - TimeSpan.TicksPerSecond)
                    return hit.Item2;
            }

            // CACHE MISS — parse pliku linia po linii (stream)
            var list = new List<Trade>();
            try
            {
                // The share flags let the file be read while another process still has it open for
                // writing or deleting.
                using (var fs = new FileStream(csv, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    string? headerLine = sr.ReadLine(); // nagłówek pomijamy
                    // A file without even a header returns an empty list without caching it, so it
                    // is parsed again on the next call.
                    if (headerLine == null) return list;

                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;

                        var cols = line.Split(',');
                        // Rows with fewer than six columns are skipped. Bid and ask become 0 when
                        // empty, and any field that fails to parse drops just that row.
                        if (cols.Length < 6) continue;

                        try
                        {
                            var item = new Trade
                            {
                                Timestamp = long.Parse(cols[0], CultureInfo.InvariantCulture),
                                Price = double.Parse(cols[1], CultureInfo.InvariantCulture),
                                Volume = double.Parse(cols[2], CultureInfo.InvariantCulture),
                                Bid = cols.Length > 3 && cols[3].Length > 0 ? double.Parse(cols[3], CultureInfo.InvariantCulture) : 0.0,
                                Ask = cols.Length > 4 && cols[4].Length > 0 ? double.Parse(cols[4], CultureInfo.InvariantCulture) : 0.0,
                                Side = cols.Length > 5 ? int.Parse(cols[5], CultureInfo.InvariantCulture) : 0,
                                Tag = cols.Length > 6 && cols[6].Length > 0 ? int.Parse(cols[6], CultureInfo.InvariantCulture) : 0,
                            };
                            list.Add(item);
                        }
                        catch { } // ignoruj malformed linie
                    }
                }
            }
            catch (Exception) { return null; }

            // Zapisz cache
            lock (FileCacheLock)
            {
                // Stores the write time read before parsing. If the file changes during the read,
                // the next call sees a newer write time and parses it again.
                FileCache[cachekey] = (lastWriteUtc, list);
                if (FileCache.Count > 14)
                {
                    int rm = FileCache.Count - 14;
                    // Keys are instrument_yyyyMMdd, so for a single instrument the ordinal order
                    // removes the oldest days first; with several instruments, names that sort
                    // first lose entries first.
                    var oldKeys = FileCache.Keys.OrderBy(k => k, StringComparer.Ordinal).Take(rm).ToList();
                    foreach (var k in oldKeys) FileCache.Remove(k);
                }
            }
            return list;
        }

        // ==================== CACHE ====================

        /// <summary>Cache sparsowanych plików per instrument i dzień (max 14).</summary>
        private static readonly Dictionary<string, (long, List<Trade>)> FileCache = new Dictionary<string, (long, List<Trade>)>();
        private static readonly object FileCacheLock = new object();

        private static readonly Dictionary<string, (DateTime, AnalysisReport)> ReportCache = new Dictionary<string, (DateTime, AnalysisReport)>();
        private static readonly object ReportCacheLock = new object();

        /// <summary>
        /// Zwraca ścieżkę pliku z transakcjami dla instrumentu i dnia.
        /// </summary>
        private static string GetCsvPath(string instrument, DateTime day)
        {
            // Falls back to the user profile when LOCALAPPDATA is unset or empty. The file path is
            // the chosen base plus two folder names from the resources plus
            // instrument_yyyyMMdd.csv.
            string appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            
            string dir = Path.Combine(appData, Resources.TextResources.DataFolderName());
            string fileName =
                $"{instrument}_{day:yyyyMMdd}.csv";

            return Path.Combine(dir, Resources.TextResources.CsvFolderName(), fileName);
        }

        // ==================== MATEMATYKA ====================

        internal static double Percentile(double[] values, double p)
        {
            if (values == null || values.Length == 0) return 0.0;
            // Sorts a copy so the caller's array keeps its order, then interpolates linearly.
            // Example: [1, 2, 3, 4, 5] at 0.9 gives position 3.6, so 4 + 0.6 × (5 − 4) = 4.6.
            var arr = (double[])values.Clone();
            Array.Sort(arr);
            double pos = p * (arr.Length - 1);
            int idx = (int)Math.Floor(pos);
            int upper = (int)Math.Ceiling(pos);
            if (idx == upper) return arr[idx];
            double w = pos - idx;
            return arr[idx] + w * (arr[upper] - arr[idx]);
        }

        /// <summary>Zwraca cenę i czas najnowszej transakcji spoza zakresu [lower, upper] z ostatnich maxDaysBack dni.</summary>
        public static (double, long)? FindLatestOutlier(string instrument, double upper, double lower, int maxDaysBack = 7)
        {
            var now = DateTime.UtcNow;
            // Walks back from today's UTC date and stops at the first day that has any trade
            // outside the range, returning the newest such trade of that day. It returns null when
            // maxDaysBack is zero or below or no day matches.
            for (int d = 0; d < maxDaysBack; d++)
            {
                var day = now.Date.AddDays(-d);
                var rows = LoadTradesForDay(instrument, day);
                if (rows == null || rows.Count == 0) continue;
                Trade best = null;
                long maxTs = long.MinValue;
                foreach (var r in rows)
                {
                    if (r.Price > upper || r.Price < lower)
                    {
                        if (r.Timestamp > maxTs)
                        {
                            maxTs = r.Timestamp;
                            best = r;
                        }
                    }
                }
                if (best != null)
                    return (best.Price, best.Timestamp);
            }
            return null;
        }

        /// <summary>Zwraca transakcje z zakresu [lower, upper], dzień po dniu wstecz, aż zbierze co najmniej limitMin rekordów; posortowane po czasie.</summary>
        public static List<Trade> FindTradesInRange(string instrument, double upper, double lower, int limitMin = 500, int maxDaysBack = 7)
        {
            List<Trade> result = new List<Trade>();
            var now = DateTime.UtcNow;
            // Whole days are added until the total reaches limitMin, so the result can be larger
            // than limitMin. The final sort puts days that were collected newest first back into
            // time order.
            for (int d = 0; d < maxDaysBack; d++)
            {
                var day = now.Date.AddDays(-d);
                var rows = LoadTradesForDay(instrument, day);
                if (rows == null || rows.Count == 0) continue;
                foreach (var row in rows)
                    if (row.Price >= lower && row.Price <= upper) result.Add(row);

                if (result.Count >= limitMin) break;
            }

            result.Sort((x, y) => x.Timestamp.CompareTo(y.Timestamp));
            return result;
        }

        private static AnalysisReport ReturnResult(AnalysisReport res, string key, DateTime now)
        {
            // The report is cached under the key even when it carries an error status, so repeated
            // calls inside windowMs return the same failure.
            lock (ReportCacheLock) // cache wyniku
            {
                ReportCache[key] = (now, res);
                // czyszczenie po przekroczeniu 100 wpisów
                if (ReportCache.Count > 100)
                {
                    // Once there are more than 100 entries, anything older than 10 seconds is
                    // removed first. If still above 100, the entries with the oldest timestamps
                    // are removed until exactly 100 remain.
                    var threshold = now.AddSeconds(-10);
                    var old = ReportCache.Where(kv => kv.Value.Item1 < threshold).Select(kv => kv.Key).ToList();
                    foreach (var k in old) ReportCache.Remove(k);
                    if (ReportCache.Count > 100)
                    {
                        int rm = ReportCache.Count - 100;
                        var lru = ReportCache.OrderBy(kv => kv.Value.Item1).Take(rm).Select(kv => kv.Key).ToList();
                        foreach (var k in lru) ReportCache.Remove(k);
                    }
                }
            }
            return res;
        }
    }
}
