/*
 * Turns per-bar maps of price to (buy, sell) volume into clusters of unusually heavy price levels,
 * then picks which clusters to emit. BuildClusters sums bars into windows for each entry of
 * TimeframeMinutes, either as fixed time-aligned blocks or as a sliding window. It merges each
 * heavy level into a cluster within two price buckets that overlaps it in time. ProcessLevels then
 * filters the clusters by volume, a caller-supplied block test and a caller-owned set of used
 * buckets. MergeLevels does the per-level addition and subtraction for both block building and
 * window sliding, and Smooth is a separate running-average helper.
 */
using System;
using System.Collections.Generic;

namespace Contracts
{
    /// <summary>
    /// Agrupa niveles de precio de volumen alto por ventanas de tiempo (30m, 60m, 240m): cada nivel que
    /// supera el promedio de su ventana por el multiplicador abre un cluster o amplía uno cercano que se
    /// solape en el tiempo.
    /// </summary>
    public static class LevelClusterer
    {
        /// <summary>
        /// Half-width, in price buckets, of the neighbourhood ProcessLevels checks against already
        /// used buckets; 2 means buckets b-2 through b+2.
        /// </summary>
        public const int ToleranceBars = 2;
        /// <summary>
        /// Hard cap on clusters; once it is reached, new levels are dropped and every loop in
        /// BuildClusters stops.
        /// </summary>
        public const int MaxClusterCount = 20000;
        public const int HistoryLimit = 3000;
        public const double VolumeFraction = 0.15;
        public const double ZoneWidth = 8.0;
        public const double MinZoneScore = 1.0;
        public const int ClusterRadius = 10;

        /// <summary>Ventanas (minutos) muestreadas por orden.</summary>
        public static readonly int[] TimeframeMinutes = { 30, 60, 240 };

        public static readonly long MaxGapTicks = 3000000000L;

        /// <summary>
        /// srcLv[i] is read alongside barTimes[i] by index. With no bars or a non-positive
        /// priceStep, an empty list is returned and every out counter stays zero.
        /// </summary>
        public static List<ShelfCluster> BuildClusters(
            IReadOnlyList<long> barTimes,
            IReadOnlyList<Dictionary<double, (double, double)>> srcLv,
            long barTicks, long cutoffTicks, double multiplier, double priceStep,
            bool sliding,
            out double volumeTotal, out int volumeSamples, out int zones,
            out int skipped, out int windows)
        {
            volumeTotal = 0.0;
            volumeSamples = 0;
            zones = 0;
            skipped = 0;
            windows = 0;
            List<ShelfCluster> levels = null;
            int count = barTimes != null ? barTimes.Count : 0;
            if (count == 0 || priceStep <= 0.0) return new List<ShelfCluster>();

            // Clamps the multiplier to [1.5, 10], so a setting of 1 acts as 1.5 and 25 acts as 10.
            double volumeMultiplier = Math.Max(1.5, Math.Min(10.0, multiplier));
            int tfCount = TimeframeMinutes.Length;
            long[] spans = new long[tfCount];
            long[] limits = new long[tfCount];
            for (int i = 0; i < tfCount; i++)
            {
                // 600000000 ticks is one minute, so 30 minutes becomes 18,000,000,000 ticks.
                spans[i] = TimeframeMinutes[i] * 600000000L;
                // The cutoff is floored to the timeframe boundary, and a zero cutoff means no
                // limit. With a 60-minute span, a cutoff at 10:40 becomes 10:00, so bars or blocks
                // from 10:00 on are skipped.
                limits[i] = cutoffTicks != 0L ? cutoffTicks / spans[i] * spans[i] : long.MaxValue;
            }
            // Maps a price bucket to the indexes in levels of clusters created in that bucket; a
            // cluster is registered only under the bucket it started in.
            var bucketIndex = new Dictionary<int, List<int>>();
            double totalVolume = 0.0;
            int sampleCount = 0;
            int zoneCount = 0;
            int skippedCount = 0, bucketCount = 0;

            // Añade una ventana [from, to) del timeframe tf: niveles sobre el umbral abren o amplían clusters.
            void AddWindow(Dictionary<double, (double, double)> lv, long from, long to, int tf)
            {
                // Windows with fewer than five distinct price levels, or with no volume, are
                // ignored and do not count as zones.
                if (lv.Count < 5) return;
                double sum = 0.0;
                foreach (var v in lv.Values) sum += v.Item1 + v.Item2;
                if (sum <= 0.0) return;
                zoneCount++;
                // The threshold is the mean level volume times the multiplier: 10 levels totalling
                // 1000 with multiplier 2 give 200, so only levels of 200 or more are used.
                double threshold = sum / lv.Count * volumeMultiplier;
                // Only the first timeframe feeds the volume statistics.
                if (tf == 0)
                {
                    totalVolume += sum;
                    sampleCount += lv.Count;
                }
                foreach (var kv in lv)
                {
                    double buy = kv.Value.Item1;
                    double sell = kv.Value.Item2;
                    double total = buy + sell;
                    if (total < threshold) continue;
                    // Price is bucketed by rounding to priceStep: 4501.25 with step 0.25 gives
                    // bucket 18005.
                    int bucket = (int)Math.Round(kv.Key / priceStep);
                    int found = -1;
                    // Searches buckets from b-2 up to b+2, and within each bucket only the 16 most
                    // recently created clusters. It takes the first cluster whose [StartTicks,
                    // EndTicks) overlaps [from, to), so a match in a lower bucket wins over the
                    // exact bucket.
                    for (int d = -2; d <= 2 && found < 0; d++)
                    {
                        List<int> near;
                        if (!bucketIndex.TryGetValue(bucket + d, out near)) continue;
                        for (int k = near.Count - 1, seen = 0; k >= 0 && seen < 16; k--, seen++)
                        {
                            ShelfCluster other = levels[near[k]];
                            if (other.StartTicks < to && from < other.EndTicks)
                            {
                                found = near[k];
                                break;
                            }
                        }
                    }
                    if (found >= 0)
                    {
                        ShelfCluster c = levels[found];
                        if (from < c.StartTicks) c.StartTicks = from;
                        if (to > c.EndTicks) c.EndTicks = to;
                        if (to < c.EarliestEndTicks) c.EarliestEndTicks = to;
                        // Timeframes are processed in ascending order, so this counts each
                        // timeframe once per cluster: TimeframeHits ends up as the number of
                        // distinct timeframes that hit it.
                        if (c.LastTimeframe != tf)
                        {
                            c.TimeframeHits++;
                            c.LastTimeframe = tf;
                        }
                        else if (tf == c.FirstTimeframe && total > c.TotalVolume)
                        {
                            // A heavier level replaces the representative price, volumes and
                            // bucket only while the cluster is still on its first timeframe; later
                            // timeframes only widen its time range.
                            c.BuyVolume = buy;
                            c.SellVolume = sell;
                            c.TotalVolume = total;
                            c.Price = kv.Key;
                            c.Bucket = bucket;
                        }
                        // Stores the updated cluster back at its index in the list.
                        levels[found] = c;
                    }
                    else
                    {
                        if (levels == null) levels = new List<ShelfCluster>();
                        // Reaching the cap abandons the rest of this window's levels.
                        if (levels.Count >= MaxClusterCount) return;
                        List<int> slot;
                        if (!bucketIndex.TryGetValue(bucket, out slot))
                        {
                            slot = new List<int>(4);
                            bucketIndex[bucket] = slot;
                        }
                        // Registers the index the new cluster is about to take in levels.
                        slot.Add(levels.Count);
                        ShelfCluster c = default(ShelfCluster);
                        c.StartTicks = from;
                        c.Bucket = bucket;
                        c.Price = kv.Key;
                        c.BuyVolume = buy;
                        c.SellVolume = sell;
                        c.TotalVolume = total;
                        c.TimeframeHits = 1;
                        c.EndTicks = to;
                        c.EarliestEndTicks = to;
                        c.LastTimeframe = tf;
                        c.FirstTimeframe = tf;
                        levels.Add(c);
                    }
                }
            }

            for (int tf = 0; tf < tfCount; tf++)
            {
                if (sliding)
                {
                    // Ventana deslizante de barras, muestreada cada tercio de ventana.
                    int windowBars = (int)Math.Max(1L, spans[tf] / Math.Max(1L, barTicks));
                    int step = Math.Max(1, windowBars / 3);
                    var acc = new Dictionary<double, (double, double)>();
                    int head = 0;
                    for (int i = 0; i < count; i++)
                    {
                        // acc is a running sum: each new bar is added and bars falling off the
                        // front are subtracted, so acc holds exactly bars head through i.
                        MergeLevels(acc, srcLv[i], 1);
                        while (i - head + 1 > windowBars)
                        {
                            MergeLevels(acc, srcLv[head], -1);
                            head++;
                        }
                        // Nothing is sampled until the window holds a full windowBars bars.
                        if (i - head + 1 < windowBars) continue;
                        // Bars at or past the floored cutoff are counted as skipped and are not
                        // sampled.
                        if (barTimes[i] >= limits[tf]) { skippedCount++; continue; }
                        // Samples only every step-th bar index, plus the final bar, regardless of
                        // time alignment.
                        if (i % step != 0 && i != count - 1) continue;
                        long from = barTimes[head];
                        long to = barTimes[i] + barTicks;
                        // A window whose real time span exceeds twice the timeframe, such as one
                        // that bridges a data gap, is dropped.
                        if (to - from > spans[tf] * 2L) continue;
                        AddWindow(acc, from, to, tf);
                        if (levels != null && levels.Count >= MaxClusterCount) break;
                    }
                }
                else
                {
                    // Bloques fijos alineados al timeframe.
                    var buckets = new Dictionary<long, Dictionary<double, (double, double)>>();
                    for (int i = 0; i < count; i++)
                    {
                        // Floors the bar time to its timeframe block, so all bars in the same
                        // 30-minute block merge into one map, and that block becomes the window
                        // [key, key + span).
                        long key = barTimes[i] / spans[tf] * spans[tf];
                        if (key >= limits[tf]) { skippedCount++; continue; }
                        Dictionary<double, (double, double)> lv;
                        if (!buckets.TryGetValue(key, out lv))
                        {
                            lv = new Dictionary<double, (double, double)>();
                            buckets[key] = lv;
                        }
                        MergeLevels(lv, srcLv[i], 1);
                    }
                    bucketCount += buckets.Count;
                    foreach (var kv in buckets)
                    {
                        AddWindow(kv.Value, kv.Key, kv.Key + spans[tf], tf);
                        if (levels != null && levels.Count >= MaxClusterCount) break;
                    }
                }
                if (levels != null && levels.Count >= MaxClusterCount) break;
            }

            volumeTotal = totalVolume;
            volumeSamples = sampleCount;
            zones = zoneCount;
            skipped = skippedCount;
            // In sliding mode, windows reports accepted windows (zones); in block mode it reports
            // every block formed, whether accepted or not.
            windows = sliding ? zoneCount : bucketCount;
            return levels ?? new List<ShelfCluster>();
        }

        /// <summary>Media exponencial lenta (2%) de muestras positivas; la primera muestra inicializa.</summary>
        public static double Smooth(ref double avg, double sample)
        {
            // Non-positive samples leave avg unchanged. The first positive sample seeds it, and
            // after that each sample moves it 2% of the gap: avg 100 and sample 150 give 101.
            if (sample <= 0.0) return avg;
            if (avg <= 0.0) avg = sample; else avg = avg + (sample - avg) * 0.02;
            return avg;
        }

        /// <summary>Emite los clusters con volumen suficiente que no estén bloqueados ni a ±ToleranceBars de un bucket ya usado.</summary>
        public static void ProcessLevels(List<ShelfCluster> clusters, double minVolume, HashSet<int> usedBuckets,
                                         Func<long, int, bool> isBlocked, Action<ShelfCluster> emit,
                                         out int emitted, out int conflicts, out int belowMin, out int blocked, out int passes)
        {
            // Clusters are judged in list order, so an earlier cluster claims a bucket
            // neighbourhood before later ones. usedBuckets belongs to the caller and grows with
            // each emitted bucket, so it carries exclusions across calls.
            emitted = 0;
            conflicts = 0;
            belowMin = 0;
            blocked = 0;
            passes = 0;
            int tolerance = Math.Max(0, ToleranceBars);
            // Runs at most four passes and stops after a pass that emits nothing or meets no
            // clash; conflicts reports the clash count of the last pass run.
            for (int pass = 0; pass < 4; pass++)
            {
                passes = pass + 1;
                int added = 0;
                int clashes = 0;
                foreach (ShelfCluster c in clusters)
                {
                    if (c.TotalVolume < minVolume)
                    {
                        // belowMin and blocked are counted on the first pass only, so repeated
                        // passes do not inflate them.
                        if (pass == 0) belowMin++;
                    }
                    else if (isBlocked(c.StartTicks, c.Bucket))
                    {
                        if (pass == 0) blocked++;
                    }
                    else
                    {
                        bool near = false;
                        // With tolerance 2, a cluster in bucket 100 clashes if any bucket from 98
                        // to 102 is already used.
                        for (int d = -tolerance; d <= tolerance && !near; d++) near = usedBuckets.Contains(c.Bucket + d);
                        if (near)
                        {
                            clashes++;
                        }
                        else
                        {
                            emit(c);
                            emitted++;
                            added++;
                            usedBuckets.Add(c.Bucket);
                        }
                    }
                }
                conflicts = clashes;
                if (added == 0 || clashes == 0) return;
            }
        }

        /// <summary>Suma (sign &gt; 0) o resta (sign &lt; 0) los niveles de src en dst; los que quedan a cero se eliminan.</summary>
        internal static void MergeLevels(Dictionary<double, (double, double)> dst, Dictionary<double, (double, double)> src, int sign)
        {
            foreach (var kv in src)
            {
                (double, double) cur;
                if (dst.TryGetValue(kv.Key, out cur))
                {
                    double first = cur.Item1 + sign * kv.Value.Item1;
                    double second = cur.Item2 + sign * kv.Value.Item2;
                    // When subtracting, an entry is removed once both sides fall below 1e-9. This
                    // absorbs floating-point leftovers, so a level whose bars have all left the
                    // window drops out of the count AddWindow checks.
                    if (sign < 0 && first < 1e-09 && second < 1e-09) dst.Remove(kv.Key);
                    else dst[kv.Key] = (first, second);
                }
                else if (sign > 0)
                {
                    // Subtracting a key that is absent from dst does nothing; adding inserts the
                    // source pair.
                    dst[kv.Key] = kv.Value;
                }
            }
        }
    }
}
