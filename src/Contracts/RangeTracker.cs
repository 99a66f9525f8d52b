/*
 * Keeps a 96-minute ring of per-minute high, low and trade count, fed by AddTick, with prices
 * stored as whole tick counts. ComputeRange compares the range of the latest stride minutes with
 * the median range of earlier stride-minute blocks still in the ring, and reports their ratio.
 */
using System;

namespace Contracts
{
    public sealed class RangeTracker
    {
        public const int BucketCount = 96;
        public const int MinSamples  = 3;
        private double _tickSize;
        private readonly int _stride;
        private readonly long[] _key  = new long[BucketCount];
        private readonly long[] _high = new long[BucketCount];
        private readonly long[] _low  = new long[BucketCount];
        private readonly int[]  _cnt  = new int[BucketCount];
        private readonly double[] _hist = new double[BucketCount];

        public RangeTracker(double tickSize, int stride = 5)
        {
            _tickSize = tickSize;
            // Stride is clamped to 1..30 minutes; long.MinValue keys mark slots never written.
            _stride = stride < 1 ? 1 : (stride > 30 ? 30 : stride);
            for (int i = 0; i < BucketCount; i++) _key[i] = long.MinValue;
        }
        public void SetTickSize(double t) { _tickSize = t; }
        /// <summary>
        /// Rounds half up to a tick count: price 100.13 with tick 0.25 gives 400.52, which rounds
        /// to 401.
        /// </summary>
        private long Q(double p) { return (long)Math.Floor(p / _tickSize + 0.5); }

        public void AddTick(in TradeTick q)
        {
            if (!(_tickSize > 0) || !(q.Price > 0)) return;
            long minKey = q.Time.Ticks / 600000000L;
            // Minute 1000 lands in slot 40. A new minute overwrites its slot, so data older than
            // 96 minutes is lost.
            int slot = (int)(((minKey % BucketCount) + BucketCount) % BucketCount);
            long pq = Q(q.Price);
            if (_key[slot] != minKey) { _key[slot] = minKey; _high[slot] = pq; _low[slot] = pq; _cnt[slot] = 0; }
            else { if (pq > _high[slot]) _high[slot] = pq; if (pq < _low[slot]) _low[slot] = pq; }
            _cnt[slot]++;
        }

        private bool Agg(long minFrom, long minTo, out long range, out int n)
        {
            long hi = long.MinValue, lo = long.MaxValue; n = 0;
            for (long m = minFrom; m <= minTo; m++)
            {
                int slot = (int)(((m % BucketCount) + BucketCount) % BucketCount);
                // A slot whose key is not the requested minute holds another minute's data and is
                // skipped.
                if (_key[slot] != m || _cnt[slot] == 0) continue;
                if (_high[slot] > hi) hi = _high[slot];
                if (_low[slot] < lo) lo = _low[slot];
                n += _cnt[slot];
            }
            range = n > 0 ? hi - lo : 0L;
            return n > 0;
        }

        public SignalRecord ComputeRange(DateTime nowUtc)
        {
            if (!(_tickSize > 0)) return new SignalRecord(0.0, 0.0, 0.0, 0, 0, _stride, false);
            long nowMin = nowUtc.Ticks / 600000000L;
            long lastRange; int lastN;
            Agg(nowMin - _stride + 1, nowMin, out lastRange, out lastN);

            // historial de rangos de cubos previos, cada uno agregando stride minutos hasta 96 min atrás
            int n = 0;
            // With stride 5, the blocks end at now-5, now-10 and so on. A block starting at or
            // before now-96 stops the loop, which allows at most 18 blocks; blocks without trades
            // are left out.
            for (long t = nowMin - _stride; t > nowMin - BucketCount; t -= _stride)
            {
                long from = t - _stride + 1;
                if (from <= nowMin - BucketCount) break;
                long r; int nn;
                if (Agg(from, t, out r, out nn)) _hist[n++] = r;
            }
            double med = Median(_hist, n);
            // At least three non-empty blocks and a positive median are required; a last range of
            // 12 ticks over a median of 8 gives a ratio of 1.5.
            bool valid = n >= 3 && med > 0;
            double ratio = valid ? (double)lastRange / med : 0.0;
            return new SignalRecord(lastRange, med, ratio, lastN, n, _stride, valid);
        }

        // mediana de un array in-place (ordena). n el número de elementos válidos.
        private static double Median(double[] a, int n)
        {
            if (n <= 0) return 0.0;
            // Insertion sort of the first n entries, so the reused _hist buffer is reordered in
            // place.
            for (int i = 1; i < n; i++)
            {
                double key = a[i]; int j = i - 1;
                while (j >= 0 && a[j] > key) { a[j + 1] = a[j]; j--; }
                a[j + 1] = key;
            }
            return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) * 0.5;
        }
    }
}
