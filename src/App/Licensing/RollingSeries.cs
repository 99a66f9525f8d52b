using System;
using System.Collections.Generic;
namespace App.Licensing
{

    /// <summary>
    /// Bounded ring of DOM snapshots on an integer price grid. Each record holds per-index bid/ask
    /// quantities. In time-bucket mode the live snapshot is averaged over time per index and one
    /// averaged record is committed per bucket span.
    /// </summary>
    public sealed class RollingSeries
    {
        private readonly Bucket[] buckets;
        private int writeIndex;            // next write slot
        private int count;                 // live record count
        private long version;              // change counter (redraw signal)

        private readonly bool useTimeBuckets;
        public bool UseTimeBuckets => useTimeBuckets;
        private readonly long maxGap;

        private readonly object sync = new object();
        private Bucket current;                             // latest snapshot
        private long cursor = long.MinValue;                // time averaged up to
        private long lastTimestamp = long.MinValue;         // newest snapshot time
        private long bucketStart = long.MinValue;           // start of the bucket being averaged
        private readonly System.Collections.Generic.Dictionary<long, double[]> shares
            = new System.Collections.Generic.Dictionary<long, double[]>();  // per-index sums ({bid,ask,duration})

        /// <summary>Timestamp span of one record.</summary>
        public long BucketSpan { get; }

        /// <summary>
        /// Span is at least 50 and capacity at least 2.
        /// </summary>
        public RollingSeries(long bucketSpan = 250, int capacity = 7200)
        { BucketSpan = System.Math.Max(50, bucketSpan); buckets = new Bucket[System.Math.Max(2, capacity)]; }

        public RollingSeries(long bucketSpan, int capacity, bool useTimeBuckets, long maxGap = 1500) : this(bucketSpan, capacity)
        {
            this.useTimeBuckets = useTimeBuckets;
            // maxGap is never shorter than one bucket span.
            this.maxGap = System.Math.Max(BucketSpan, maxGap);
        }

        /// <summary>Live record count.</summary>
        public int Count
        { get { lock (sync) return count; } }

        /// <summary>Monotonic change counter — moves whenever the history changes.</summary>
        public long Version
        { get { lock (sync) return version; } }

        /// <summary>Ring capacity.</summary>
        public int Capacity => buckets.Length;

        /// <summary>
        /// Commits one snapshot at <paramref name="timestamp"/> whose prices step on <paramref name="step"/>.
        /// Only entries with a positive price and a positive quantity are counted. Returns false when
        /// the step is not positive or the snapshot is older than the newest record.
        /// </summary>
        public bool AddBucket(long timestamp, double step, double[] bidPrices, double[] bidSizes, double[] askPrices, double[] askSizes)
        {
            // The negated test also rejects a NaN step.
            if (!(step > 0)) return false;
            // The record time is floored to the bucket span. The raw timestamp is still passed on
            // for time-bucket averaging.
            long aligned = FloorTo(timestamp, BucketSpan), low = long.MaxValue, high = long.MinValue;
            ExtendRange(bidPrices, step, ref low, ref high);
            ExtendRange(askPrices, step, ref low, ref high);
            Bucket bucket = new Bucket { Timestamp = aligned };
            // Reject an empty or absurdly wide span.
            if (low <= high && high - low < 100000)
            {
                int width = (int)(high - low + 1); bucket.FirstIndex = low;
                bucket.PrimaryValues = new float[width]; bucket.SecondaryValues = new float[width];
                Accumulate(bidPrices, bidSizes, step, low, bucket.PrimaryValues); Accumulate(askPrices, askSizes, step, low, bucket.SecondaryValues);
                // LastPrimaryIndex is the highest bid index with quantity and FirstSecondaryIndex
                // the lowest ask index. Each stays long.MinValue when its side is empty.
                for (int i = bucket.PrimaryValues.Length - 1; i >= 0; i--) if (bucket.PrimaryValues[i] > 0) { bucket.LastPrimaryIndex = low + i; break; }
                for (int i = 0; i < bucket.SecondaryValues.Length; i++) if (bucket.SecondaryValues[i] > 0) { bucket.FirstSecondaryIndex = low + i; break; }
            }
            lock (sync)
            {
                // Time-bucket mode does its own ordering and storage.
                if (useTimeBuckets) return AddTimed(timestamp, aligned, bucket);
                if (count > 0)
                {
                    Bucket last = buckets[(writeIndex - 1 + buckets.Length) % buckets.Length];
                    if (aligned < last.Timestamp) return false;
                    // A snapshot in the same aligned span replaces the newest record rather than
                    // adding one.
                    if (aligned == last.Timestamp) { buckets[(writeIndex - 1 + buckets.Length) % buckets.Length] = bucket; version++; return true; }
                }
                // When full, this overwrites the oldest record, and count stops at capacity.
                buckets[writeIndex] = bucket; writeIndex = (writeIndex + 1) % buckets.Length;
                if (count < buckets.Length) count++;
                version++; return true;
            }
        }

        /// <summary>Live records overlapping [from, to), oldest→newest.</summary>
        public int GetBuckets(long from, long to, List<Bucket> result)
        {
            result.Clear();
            lock (sync)
            {
                for (int i = 0; i < count; i++)
                {
                    // The oldest live record sits count slots behind writeIndex.
                    Bucket bucket = buckets[(writeIndex - count + i + buckets.Length) % buckets.Length];
                    long start = bucket.Timestamp, end = start + BucketSpan;
                    // The break relies on records being in non-decreasing timestamp order, which
                    // AddBucket and Store keep.
                    if (end <= from) continue; if (start >= to) break;
                    result.Add(bucket);
                }
            }
            return result.Count;
        }

        /// <summary>Newest record's timestamp, or MinValue when empty.</summary>
        public long LastTimestamp
        { get { lock (sync) return count == 0 ? long.MinValue : buckets[(writeIndex - 1 + buckets.Length) % buckets.Length].Timestamp; } }

        /// <summary>
        /// Percentile (0..1) of the positive bid/ask quantities over [from, to).
        /// 0 when the window holds no positive quantity.
        /// </summary>
        public double GetPercentile(long from, long to, double percentile)
        {
            System.Collections.Generic.List<float> values = new System.Collections.Generic.List<float>();
            System.Collections.Generic.List<Bucket> selected = new System.Collections.Generic.List<Bucket>();
            GetBuckets(from, to, selected);
            foreach (Bucket bucket in selected)
            {
                // Averaged records mark untimed indexes with -1, and this filter leaves them out.
                foreach (float value in bucket.PrimaryValues) if (value > 0) values.Add(value);
                foreach (float value in bucket.SecondaryValues) if (value > 0) values.Add(value);
            }
            if (values.Count == 0) return 0;
            values.Sort();
            percentile = System.Math.Max(0, System.Math.Min(1, percentile));
            // Nearest-rank on the sorted list. For example, 5 values at 0.95 give round(3.8) = 4,
            // the largest.
            int index = (int)System.Math.Round(percentile * (values.Count - 1));
            return values[index];
        }

        public void Clear()
        {
            lock (sync)
            {
                System.Array.Clear(buckets, 0, buckets.Length);
                // The time-bucket averaging state is reset too, so the next snapshot starts fresh.
                writeIndex = count = 0; version++; current = null; cursor = lastTimestamp = bucketStart = long.MinValue; shares.Clear();
            }
        }

        /// <summary>Adds one snapshot in time-bucket mode.</summary>
        private bool AddTimed(long timestamp, long aligned, Bucket bucket)
        {
            // An older snapshot after a newer one is stale and never moves the boundary backward.
            if (lastTimestamp != long.MinValue && timestamp < lastTimestamp) return false;
            if (current == null)
            {
                // The first snapshot only starts averaging. Its copy is shown at once.
                current = bucket; cursor = lastTimestamp = timestamp; bucketStart = aligned; RefreshCurrent(); version++; return true;
            }
            // The previous snapshot is averaged up to at most maxGap past its time; after a longer
            // silence the pending bucket is committed and the cursor jumps.
            AdvanceTo(System.Math.Min(timestamp, lastTimestamp + maxGap));
            if (timestamp > lastTimestamp + maxGap)
            {
                // After the silence, the partial bucket is committed and averaging restarts at the
                // new snapshot's span and time.
                if (shares.Count > 0) Store(BuildAccumulated()); shares.Clear(); bucketStart = aligned; cursor = timestamp;
            }
            current = bucket; lastTimestamp = timestamp;
            if (cursor < timestamp) cursor = timestamp;
            // Rewrites the open bucket's record so readers see its partial average before it
            // closes.
            RefreshCurrent(); version++; return true;
        }

        /// <summary>
        /// Adds the current snapshot, weighted by duration, to the running sums up to
        /// <paramref name="target"/>; whenever a bucket boundary is reached the bucket is committed.
        /// </summary>
        private void AdvanceTo(long target)
        {
            while (cursor < target)
            {
                // Duration is clipped at the bucket end, so one snapshot's time is split across
                // boundaries. For example, span 250, bucket 1000, cursor 1200, target 1400 gives
                // 50 here and 150 in the next bucket.
                long bucketEnd = bucketStart + BucketSpan, duration = System.Math.Min(target, bucketEnd) - cursor;
                if (duration > 0)
                {
                    for (int width = current.SampleCount, i = 0; i < width; i++)
                    {
                        long index = current.FirstIndex + i;
                        double[] sums;
                        if (!shares.TryGetValue(index, out sums)) shares[index] = sums = new double[3];
                        sums[0] += (i < current.PrimaryValues.Length ? current.PrimaryValues[i] : 0) * duration;
                        sums[1] += (i < current.SecondaryValues.Length ? current.SecondaryValues[i] : 0) * duration;
                        sums[2] += duration;
                    }
                    cursor += duration;
                }
                // The committed record has the same timestamp as the one RefreshCurrent stored, so
                // Store replaces it.
                if (cursor >= bucketEnd) { Store(BuildAccumulated()); shares.Clear(); bucketStart = bucketEnd; }
            }
        }

        /// <summary>
        /// Keeps the open bucket's record in the ring up to date: the averaged sums when there are any,
        /// otherwise a copy of the current snapshot.
        /// </summary>
        private void RefreshCurrent()
        {
            // The copy shares the snapshot's arrays by reference.
            if (shares.Count > 0) Store(BuildAccumulated());
            else { Bucket copy = new Bucket { Timestamp = bucketStart, FirstIndex = current.FirstIndex, PrimaryValues = current.PrimaryValues, SecondaryValues = current.SecondaryValues, LastPrimaryIndex = current.LastPrimaryIndex, FirstSecondaryIndex = current.FirstSecondaryIndex }; Store(copy); }
        }

        /// <summary>Builds a record from the duration-weighted averages; indexes without time stay at -1.</summary>
        private Bucket BuildAccumulated()
        {
            // The edge indexes come from the latest snapshot, not from the averaged values.
            Bucket bucket = new Bucket { Timestamp = bucketStart, LastPrimaryIndex = current.LastPrimaryIndex, FirstSecondaryIndex = current.FirstSecondaryIndex };
            if (shares.Count == 0) return bucket;
            long low = long.MaxValue, high = long.MinValue;
            foreach (long index in shares.Keys) { if (index < low) low = index; if (index > high) high = index; }
            int width = (int)(high - low + 1);
            bucket.FirstIndex = low; bucket.PrimaryValues = new float[width]; bucket.SecondaryValues = new float[width];
            for (int i = 0; i < width; i++) { bucket.PrimaryValues[i] = -1; bucket.SecondaryValues[i] = -1; }
            foreach (System.Collections.Generic.KeyValuePair<long, double[]> entry in shares)
            {
                double[] sums = entry.Value;
                if (sums[2] <= 0) continue;
                int offset = (int)(entry.Key - low);
                // Time-weighted mean. For example, 10 held 100 ms and then 30 held 150 ms give
                // (1000 + 4500) / 250 = 22.
                bucket.PrimaryValues[offset] = (float)(sums[0] / sums[2]); bucket.SecondaryValues[offset] = (float)(sums[1] / sums[2]);
            }
            return bucket;
        }

        private void Store(Bucket bucket)
        {
            if (count > 0)
            {
                int last = (writeIndex - 1 + buckets.Length) % buckets.Length;
                if (bucket.Timestamp < buckets[last].Timestamp) return;                            // older: never rewind
                if (bucket.Timestamp == buckets[last].Timestamp) { buckets[last] = bucket; return; } // same boundary: replace
            }
            buckets[writeIndex] = bucket; writeIndex = (writeIndex + 1) % buckets.Length;
            if (count < buckets.Length) count++;
        }

        private static long FloorTo(long value, long span)
        { long remainder = value % span; return remainder < 0 ? value - remainder - span : value - remainder; }

        /// <summary>Nearest grid index for a price and step.</summary>
        private static long ToGridIndex(double price, double step) => (long)System.Math.Floor(price / step + 0.5);

        /// <summary>Extends the index range by every positive price and ignores the rest.</summary>
        private static void ExtendRange(double[] prices, double step, ref long low, ref long high)
        {
            if (prices == null) return;
            foreach (double price in prices)
            {
                if (!(price > 0)) continue;
                long index = ToGridIndex(price, step);
                if (index < low) low = index; if (index > high) high = index;
            }
        }

        /// <summary>
        /// Adds quantities for entries with a positive price and a positive quantity; out-of-range
        /// entries are ignored.
        /// </summary>
        private static void Accumulate(double[] prices, double[] sizes, double step, long firstIndex, float[] target)
        {
            if (prices == null || sizes == null) return;
            int n = System.Math.Min(prices.Length, sizes.Length);
            for (int i = 0; i < n; i++)
            {
                if (!(prices[i] > 0) || !(sizes[i] > 0)) continue;
                long offset = ToGridIndex(prices[i], step) - firstIndex;
                // Several entries on the same grid index add together.
                if (offset >= 0 && offset < target.Length) target[offset] += (float)sizes[i];
            }
        }
    }
}
