/*
 * Keeps one list of trade ticks and builds bars from it on demand: a built-in time series whose
 * period and box size are properties, plus one BarBuilder per registered setting. Writers
 * (AddTick, ReplaceTicks, the setters and registration) only change ticks or settings and raise
 * dirty flags under the single lock. Every reader first calls RebuildBars, which either feeds just
 * the newly appended ticks to each builder or, after an out-of-order tick, a history merge or a
 * setting change, sorts all ticks and rebuilds every builder from scratch. Version counters and
 * global serials let cursor-based readers copy only the bars that changed, and non-blocking
 * readers skip any lock wait or full rebuild. Each builder keeps one open bar plus kind-specific
 * state and publishes bars with the tick index where each starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Contracts;

namespace App.Licensing;

/// <summary>
/// Thread-safe buffer for raw trade ticks with on-demand bar building
/// for the built-in time bars and every registered bar setting.
/// Bars are rebuilt lazily: appending ticks only marks the buffer dirty,
/// the rebuild runs when a result is asked for.
/// Thread safety: all public members lock _lock internally.
/// </summary>
public sealed class BarSeries
{
    /// <summary>
    /// Set whenever ticks or settings change; every reader checks it and runs RebuildBars before
    /// answering.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Marks a builder that is registered but not yet fed. Non-blocking readers treat it like a
    /// pending full rebuild and return without building.
    /// </summary>
    private bool _builderAdded;
    /// <summary>
    /// Starts true so the first rebuild sorts and rebuilds everything; raised whenever feeding only
    /// the appended ticks would give wrong bars (out-of-order tick, history merge, period or box
    /// change, Reset).
    /// </summary>
    private bool _fullDirty = true;
    /// <summary>
    /// Bumped whenever the built-in time bars change; GetBars caches on it and SyncBars hands it
    /// out as the cursor.
    /// </summary>
    private long _version;
    /// <summary>
    /// Value of _version right after the last full rebuild or Reset; a SyncBars cursor older than
    /// this cannot be patched and gets a full copy.
    /// </summary>
    private long _lastFullRebuildVersion;
    /// <summary>
    /// The three maxima hold Stopwatch tick counts: lock wait in AddTick, lock wait in GetBars and
    /// full-rebuild duration. TakeTimingSnapshot converts them to milliseconds.
    /// </summary>
    private long _maxAppendNs;
    private long _maxQueryNs;
    private long _maxRebuildNs;
    private int _totalRebuilds;
    /// <summary>
    /// Arrival counter stamped on every tick, so sorting keeps arrival order among ticks with equal
    /// times.
    /// </summary>
    private long _ticksSeq;
    /// <summary>
    /// 0 means no override is set; only price-based kinds read it, through BoxSizeFor.
    /// </summary>
    private double _overrideBoxSize;
    /// <summary>
    /// Counts reads that could not take the lock; read through RejectedCount and never cleared.
    /// </summary>
    private long _incrReadContended;
    /// <summary>
    /// Static, so serials from NextSerial are unique and increasing across every BarSeries
    /// instance, which lets cursors be compared with any builder's versions.
    /// </summary>
    private static long _serial;

    /// <summary>
    /// Running total of live ticks removed by ReplaceTicks; cleared only by Reset.
    /// </summary>
    public long RemovedBarCount { get; private set; }

    /// <summary>
    /// Running total of live ticks AddTick dropped because they were at or before the history
    /// cutoff.
    /// </summary>
    public long SkippedBarCount { get; private set; }

    /// <summary>
    /// Incremented on every full rebuild; GetTradesInRange returns it so a caller can tell that
    /// tick indices it saved were shifted by a re-sort.
    /// </summary>
    public long RebuildSequence { get; private set; }

    private List<Candle> UnifiedBars => _unified.Bars;

    /// <summary>
    /// Interlocked.Exchange reads and zeros each value in one step, so each snapshot covers the
    /// time since the previous call. Stopwatch ticks times 1000/Frequency give milliseconds: with a
    /// Frequency of 10,000,000, 25,000 ticks become 2.5 ms.
    /// </summary>
    public (double appendMs, double queryMs, int rebuilds, double maxRebuildMs) TakeTimingSnapshot()
    {
        double freq = 1000.0 / Stopwatch.Frequency;
        long a = Interlocked.Exchange(ref _maxAppendNs, 0L);
        long q = Interlocked.Exchange(ref _maxQueryNs, 0L);
        long mrb = Interlocked.Exchange(ref _maxRebuildNs, 0L);
        int rb = Interlocked.Exchange(ref _totalRebuilds, 0);
        return (a * freq, q * freq, rb, mrb * freq);
    }

    public TimeSpan Period
    {
        get
        {
            lock (_lock)
            {
                return TimeSpan.FromMilliseconds(_periodMs);
            }
        }
        set
        {
            // Fractional milliseconds are truncated and anything under one second is raised to
            // 1000 ms, so 250 ms becomes 1 s. Setting the current value returns before touching
            // the flags, so no rebuild is triggered.
            long nms = (long)value.TotalMilliseconds;
            if (nms < 1000L) nms = 1000L;
            lock (_lock)
            {
                if (_periodMs == nms) return;
                _periodMs = nms;
                _dirty = true; // rebuilt only when a result is asked for
                // Only FullRebuild compares _periodMs with the built-in builder's setting, so the
                // full flag is what makes a new period take effect.
                _fullDirty = true;
            }
        }
    }

    public int TickCount
    {
        get { lock (_lock) { return _ticks.Count; } }
    }

    public double BoxSize
    {
        get { lock (_lock) { return _boxSize; } }
        set
        {
            // Zero, negative and NaN are all ignored because the negated comparison is true for
            // each of them. The 1e-12 tolerance keeps a tiny float difference from forcing a full
            // rebuild.
            if (!(value > 0.0)) return;
            lock (_lock)
            {
                if (Math.Abs(_boxSize - value) < 1e-12) return;
                _boxSize = value;
                _dirty = true;
                _fullDirty = true;
            }
        }
    }

    public double OverrideBoxSize
    {
        get { lock (_lock) { return _overrideBoxSize; } }
        set
        {
            // Unlike BoxSize, a non-positive value is not ignored: it clears the override back to
            // 0, which also needs a full rebuild so affected builders get their box size back.
            double nv = value > 0.0 ? value : 0.0;
            lock (_lock)
            {
                if (Math.Abs(_overrideBoxSize - nv) < 1e-12) return;
                _overrideBoxSize = nv;
                _dirty = true;
                _fullDirty = true;
            }
        }
    }

    // Price-based bar kinds use the override box size when one is set.
    private double BoxSizeFor(CacheWindow setting)
    {
        // Only these six kinds take the override; every other kind keeps _boxSize even when an
        // override is set. FullRebuild calls this again to notice builders whose box size must
        // change.
        bool priceBased = setting.Kind == BarKind.Range
            || setting.Kind == BarKind.Renko
            || setting.Kind == BarKind.RenkoWicks
            || setting.Kind == BarKind.Reversal
            || setting.Kind == BarKind.PointAndFigure
            || setting.Kind == BarKind.Swing;
        return _overrideBoxSize > 0.0 && priceBased ? _overrideBoxSize : _boxSize;
    }

    /// <summary>
    /// Registering a setting that already exists is a no-op and keeps its bars. A new builder
    /// starts with ProcessedCount 0, so the next incremental RebuildBars feeds it every tick
    /// without a full rebuild of the others.
    /// </summary>
    public void RegisterBuilder(CacheWindow setting)
    {
        lock (_lock)
        {
            if (_bars.ContainsKey(setting)) return;
            _bars[setting] = new BarBuilder(setting, BoxSizeFor(setting));
            _dirty = true;
            _builderAdded = true;
        }
    }

    public void UnregisterBuilder(CacheWindow setting)
    {
        // Drops the builder and its bars; an unknown setting is a no-op. Registering it again
        // later rebuilds its bars from all ticks.
        lock (_lock) { _bars.Remove(setting); }
    }

    // Cursor-based incremental read of a registered setting's bars.
    // A missing setting is registered on the fly.
    // Returns the index of the first new or changed bar in items.
    public int SyncBarsFor(CacheWindow setting, List<Candle> items, ref long cursor, bool blocking = true)
    {
        // lockTaken records whether this call owns the monitor so finally releases it only then.
        // In non-blocking mode TryEnter returns at once; on failure contention is counted and
        // items.Count is returned, which callers read as no new bars.
        bool lockTaken = false;
        try
        {
            if (blocking) Monitor.Enter(_lock, ref lockTaken); else Monitor.TryEnter(_lock, ref lockTaken);
            if (!lockTaken)
            {
                Interlocked.Increment(ref _incrReadContended);
                return items.Count;
            }
            BarBuilder bar;
            if (!_bars.TryGetValue(setting, out bar))
            {
                bar = new BarBuilder(setting, BoxSizeFor(setting));
                _bars[setting] = bar;
                _dirty = true;
                _builderAdded = true;
                // A non-blocking call creates the builder but leaves filling it to a later
                // blocking read, and reports no change.
                if (!blocking) return items.Count;
            }
            // Non-blocking callers never run a full rebuild or the first feed of a new builder; a
            // pending append of new ticks is still done here.
            if (_dirty && (_fullDirty || _builderAdded) && !blocking)
                return items.Count;
            if (_dirty)
            {
                RebuildBars();
                // Fetched again because FullRebuild can replace this setting's builder in _bars
                // when its box size changed.
                bar = _bars[setting];
            }
            // Cursor equal to this builder's Version with the same bar count means the caller
            // already holds exactly these bars.
            if (cursor == bar.Version && items.Count == bar.Bars.Count) return items.Count;
            int firstNewIdx;
            // Patch only if the caller synced after this builder's last build from scratch
            // (serials rise globally) and holds no more bars than exist; then all but its last bar
            // are unchanged. Example: caller holds 10 bars, builder has 12: bar 9 is removed, bars
            // 9 to 11 copied, 9 returned.
            if (cursor > 0 && cursor >= bar.LastBuildVersion && items.Count > 0 && !(items.Count > bar.Bars.Count))
            {
                // the last known bar may have changed: re-copy it and append the tail
                var cutoff = items.Count - 1;
                items.RemoveRange(cutoff, items.Count - cutoff);
                for (int i = cutoff; i < bar.Bars.Count; i++) items.Add(bar.Bars[i]);
                firstNewIdx = cutoff;
            }
            else
            {
                // First call (cursor 0), a rebuild from scratch since the last sync, or a longer
                // caller list: the whole list is replaced and 0 returned.
                firstNewIdx = 0;
                items.Clear();
                items.AddRange(bar.Bars);
            }
            // The cursor becomes the builder's serial, not the series _version, so a cursor from
            // SyncBars must not be passed here or the other way round.
            cursor = bar.Version;
            return firstNewIdx;
        }
        finally
        {
            if (lockTaken) Monitor.Exit(_lock);
        }
    }

    /// <summary>
    /// Fills arrays[k] with the ticks of bar first + k for bars in [first, end), reusing lists
    /// already in the array. The built-in time setting reads _unified. Returns 0 for an unknown
    /// setting, -1 when asOf is given and that bar is missing or starts at another time, otherwise
    /// the number of bars copied; arrays needs at least end - first slots.
    /// </summary>
    public int CopyTradesForBars(CacheWindow setting, int first, int end, List<TradeTick>[] arrays, DateTime asOf = default)
    {
        lock (_lock)
        {
            if (_dirty) RebuildBars();
            BarBuilder bar;
            bar = setting.Equals(_unified.Setting) ? _unified : _bars.TryGetValue(setting, out var found) ? found : null;
            if (bar == null) return 0;
            int n = bar.Bars.Count;
            // If asOf is given, the first requested bar must still start at that time.
            if (asOf != default && (first < 0 || first >= n || bar.Bars[first].Time != asOf)) return -1;
            // first below 0 becomes 0 and end past the bar count becomes the count; if end is not
            // above first, nothing is copied and 0 is returned.
            first = Math.Max(0, first);
            end = Math.Min(n, end);
            for (int i = first; i < end; i++)
            {
                int lo = bar.BarStartIndices[i];
                // A bar's ticks run from its start index to the next bar's start index; the last
                // bar runs to ProcessedCount. Example: start indices 0, 4, 9 with 12 processed
                // give bar 1 ticks 4 to 8 and bar 2 ticks 9 to 11.
                int hi = i + 1 < n ? bar.BarStartIndices[i + 1] : bar.ProcessedCount;
                var dst = arrays[i - first] ?? (arrays[i - first] = new List<TradeTick>());
                dst.Clear();
                for (int j = lo; j < hi && j < _ticks.Count; j++)
                {
                    var src = _ticks[j];
                    dst.Add(new TradeTick(ToDateTime(src.Time), src.Price, src.Volume, src.Side));
                }
            }
            return Math.Max(0, end - first);
        }
    }

    public long Version
    {
        get { lock (_lock) { return _version; } }
    }

    /// <summary>
    /// A full scan rather than the first element, because ticks appended out of order stay unsorted
    /// until the next full rebuild. An empty buffer returns long.MinValue.
    /// </summary>
    public long OldestTickTime
    {
        get
        {
            lock (_lock)
            {
                long min = long.MaxValue;
                for (int i = 0; i < _ticks.Count; i++) if (_ticks[i].Time < min) min = _ticks[i].Time;
                return _ticks.Count == 0 ? long.MinValue : min;
            }
        }
    }

    public void AddTick(long time, double price, double volume, int side)
    {
        // Ticks with non-positive price or volume are dropped without being counted anywhere.
        if (price <= 0.0 || volume <= 0.0) return;
        // Taken before the lock so the measured time is only the wait to acquire it.
        long sw = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            long dt = Stopwatch.GetTimestamp() - sw;
            if (dt > _maxAppendNs) _maxAppendNs = dt;
            // A live tick at or before the cutoff falls inside a window ReplaceTicks already
            // filled from history, so adding it would count that trade twice.
            if (!(time > _liveCutoff))
            {
                // already covered by a replaced history window
                SkippedBarCount = SkippedBarCount + 1L;
                return;
            }
            var tick = new Tick();
            tick.Time = time;
            tick.Price = price;
            tick.Volume = volume;
            tick.Side = side;
            tick.IsLive = true;
            tick.Sequence = _ticksSeq++;
            _ticks.Add(tick);
            // A tick older than the newest one seen breaks the time order the incremental feed
            // relies on, so the next rebuild must sort and start over; otherwise the newest time
            // simply advances.
            if (time < _newestTickTime) _fullDirty = true; else _newestTickTime = time;
            _dirty = true;
        }
    }

    // Replaces the live ticks inside [requestTimeBegin, requestTime] with the given history.
    public void ReplaceTicks(IReadOnlyList<long> timeList, IReadOnlyList<double> prices, IReadOnlyList<double> volumes, IReadOnlyList<int> sides, long requestTimeBegin, long requestTime)
    {
        // Null or empty history leaves live ticks and the cutoff unchanged. The four lists are
        // read at the same index, so prices, volumes and sides must be at least as long as
        // timeList.
        if (timeList == null || timeList.Count == 0) return;
        lock (_lock)
        {
            // Only live ticks inside the inclusive window are removed; ticks from earlier
            // ReplaceTicks calls stay. Example: window [1000, 2000] removes live ticks at 1000 and
            // 2000 and keeps one at 2001.
            int removed = _ticks.RemoveAll(t => t.IsLive && t.Time >= requestTimeBegin && !(t.Time > requestTime));
            RemovedBarCount = RemovedBarCount + removed;
            for (int i = 0; i < timeList.Count; i++)
            {
                if (prices[i] <= 0.0 || volumes[i] <= 0.0) continue;
                var px = new Tick();
                px.Time = timeList[i];
                px.Price = prices[i];
                px.Volume = volumes[i];
                px.Side = sides[i];
                px.IsLive = false;
                // History ticks are appended at the end; the full rebuild flagged below sorts them
                // into time order.
                px.Sequence = _ticksSeq++;
                _ticks.Add(px);
            }
            // The cutoff only moves forward, so replacing an older window does not let live ticks
            // of a later replaced window back in.
            if (requestTime > _liveCutoff) _liveCutoff = requestTime;
            _dirty = true;
            _fullDirty = true;
        }
    }

    public Candle[] GetBars()
    {
        // Returns the same cached array until _version changes, so repeated calls without new data
        // allocate nothing; every caller shares that array, so writing to it changes what the
        // others see.
        long sw = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            long dt = Stopwatch.GetTimestamp() - sw;
            if (dt > _maxQueryNs) _maxQueryNs = dt;
            if (_dirty) RebuildBars();
            if (_cachedGeneration != _version)
            {
                _cachedBars = UnifiedBars.ToArray();
                _cachedGeneration = _version;
            }
            return _cachedBars;
        }
    }

    /// <summary>
    /// Runs any pending rebuild now, so a following non-blocking SyncBars, SyncBarsFor or
    /// GetRecentTrades finds nothing to skip unless new changes arrive in between.
    /// </summary>
    public void EnsureBuilt()
    {
        lock (_lock) { if (_dirty) RebuildBars(); }
    }

    // Cursor-based incremental read of the time bars.
    // Returns the index of the first new or changed bar in newItems.
    public int SyncBars(List<Candle> newItems, ref long cursor, bool blocking = true)
    {
        // Same protocol as SyncBarsFor, applied to the built-in time bars: the cursor is _version
        // and patching needs a cursor at or after _lastFullRebuildVersion. Example: the caller
        // holds 5 bars and 6 exist with no full rebuild since its last sync: bar 4 is replaced,
        // bar 5 appended, 4 returned.
        bool took = false;
        try {
            if (blocking) Monitor.Enter(_lock, ref took); else Monitor.TryEnter(_lock, ref took);
            if (!took) { Interlocked.Increment(ref _incrReadContended); return newItems.Count; }
            if (_dirty && (_fullDirty || _builderAdded) && !blocking) return newItems.Count;
            if (_dirty) RebuildBars();
            if (cursor == _version && newItems.Count == UnifiedBars.Count) return newItems.Count;
            int firstNewIdx;
            if (cursor > 0 && cursor >= _lastFullRebuildVersion && newItems.Count > 0 && !(newItems.Count > UnifiedBars.Count))
            {
                var count = newItems.Count - 1;
                newItems.RemoveRange(count, newItems.Count - count);
                for (int i = count; i < UnifiedBars.Count; i++) newItems.Add(UnifiedBars[i]);
                firstNewIdx = count;
            }
            else
            {
                firstNewIdx = 0;
                newItems.Clear();
                newItems.AddRange(UnifiedBars);
            }
            cursor = _version;
            return firstNewIdx;
        }
        finally { if (took) Monitor.Exit(_lock); }
    }

    public double LastClose
    {
        // Reads the time bars as last built without rebuilding, so ticks added since are not
        // reflected; 0 when there are no bars.
        get { lock (_lock) { return UnifiedBars.Count > 0 ? UnifiedBars[UnifiedBars.Count - 1].Close : 0.0; } }
    }

    // Bins the ticks in [from, to) into price buckets of height box and fills
    // the caller's list with the total / buy / sell volume per bucket,
    // ordered by ascending price. box <= 0 fills nothing. Returns the bucket count.
    public int BuildVolumeProfile(long from, long to, double box, List<RangeBox> result)
    {
        // The result list is cleared even when box is invalid.
        result.Clear();
        if (!(box > 0.0)) return 0;
        lock (_lock)
        {
            // Rebuilding first leaves the ticks in time order, because out-of-order adds and
            // history merges force the sorting full rebuild. The binary search then finds the
            // first tick with Time at or after from.
            if (_dirty) RebuildBars();
            int i = 0;
            int j = _ticks.Count;
            while (i < j) { int mid = (i + j) >> 1; if (_ticks[mid].Time < from) i = mid + 1; else j = mid; }
            var byBin = new SortedDictionary<long, double[]>();
            for (int k = i; k < _ticks.Count; k++)
            {
                var tc = _ticks[k];
                if (!(tc.Time < to)) break;
                // Rounds to the nearest multiple of box: price 100.07 with box 0.05 gives 2001.4 +
                // 0.5, floored to bin 2001, reported at price 100.05.
                long bin = (long)Math.Floor(tc.Price / box + 0.5);
                double[] s;
                if (!byBin.TryGetValue(bin, out s)) { s = new double[3]; byBin[bin] = s; }
                s[0] += tc.Volume;
                if (tc.Side > 0) s[1] += tc.Volume; else if (tc.Side < 0) s[2] += tc.Volume;
            }
            // SortedDictionary yields bins in ascending order and each bucket's price is bin times
            // box. A side-0 tick adds to the total but to neither buy nor sell.
            foreach (var kv in byBin) result.Add(new RangeBox(kv.Key * box, kv.Value[0], kv.Value[1], kv.Value[2]));
        }
        return result.Count;
    }

    // On-demand OHLCV query: builds bars of intervalMs (at least 1 s) from the
    // ticks in [from, to).
    public List<Candle> GetBarsInRange(long from, long to, long intervalMs)
    {
        var result = new List<Candle>();
        // Works on the raw ticks, independent of the period and registered builders. Intervals
        // under one second are raised to 1000 ms; each tick's bucket is AlignDown of its time, so
        // with 60000 ms a tick at 125000 falls into the bucket at 120000.
        if (intervalMs < 1000L) intervalMs = 1000L;
        lock (_lock)
        {
            if (_dirty) RebuildBars();
            int i = 0;
            int hiIdx = _ticks.Count;
            while (i < hiIdx) { int mid = (i + hiIdx) >> 1; if (_ticks[mid].Time < from) i = mid + 1; else hiIdx = mid; }
            long bucket = long.MinValue;
            double o = 0, hh = 0, ll = 0, cc = 0, vv = 0, bv = 0, sv = 0;
            for (int j = i; j < _ticks.Count; j++)
            {
                var src = _ticks[j];
                if (!(src.Time < to)) break;
                long t = AlignDown(src.Time, intervalMs);
                if (t != bucket)
                {
                    // A tick in a new bucket emits the previous candle first. Intervals without
                    // ticks produce no candle, so the result can have gaps in time.
                    if (!(bucket == long.MinValue)) result.Add(new Candle(ToDateTime(bucket), o, hh, ll, cc, vv, bv, sv));
                    bucket = t;
                    double px = src.Price;
                    cc = px; ll = px; hh = px; o = px; vv = 0.0; bv = 0.0; sv = 0.0;
                }
                if (src.Price > hh) hh = src.Price;
                if (src.Price < ll) ll = src.Price;
                cc = src.Price;
                vv += src.Volume;
                if (src.Side > 0) bv += src.Volume; else if (src.Side < 0) sv += src.Volume;
            }
            // Emits the last open bucket; with no ticks in the range the list stays empty.
            if (!(bucket == long.MinValue)) result.Add(new Candle(ToDateTime(bucket), o, hh, ll, cc, vv, bv, sv));
        }
        return result;
    }

    // Appends the ticks in [from, to) to the caller's list, starting the scan at
    // startIndex when it is positive. Returns the index to resume from.
    public int GetTradesInRange(long from, long to, int startIndex, List<TradeTick> trades, out long rebuildSequence)
    {
        lock (_lock)
        {
            if (_dirty) RebuildBars();
            rebuildSequence = RebuildSequence;
            int i = startIndex;
            // A positive startIndex resumes from a saved position; zero or negative starts from a
            // binary search for from. Resumed scans skip ticks before from. The returned index is
            // the first tick at or after to, so a later call can continue from it, unless
            // rebuildSequence has changed, which means the saved index is stale.
            if (!(i > 0)) { int i1 = 0, i2 = _ticks.Count; while (i1 < i2) { int mid = (i1 + i2) >> 1; if (_ticks[mid].Time < from) i1 = mid + 1; else i2 = mid; } i = i1; }
            while (i < _ticks.Count)
            {
                var tc = _ticks[i];
                if (!(tc.Time < to)) break;
                if (!(tc.Time < from)) trades.Add(new TradeTick(ToDateTime(tc.Time), tc.Price, tc.Volume, tc.Side));
                i++;
            }
            return i;
        }
    }

    // Copies all ticks into parallel arrays. Returns the count.
    public int ExportTicks(out long[] times, out double[] prices, out float[] volumes, out sbyte[] sides)
    {
        // Volumes are narrowed to float and sides reduced to their sign, -1, 0 or 1. The arrays
        // are in time order because the rebuild just ran.
        lock (_lock)
        {
            if (_dirty) RebuildBars();
            int i = _ticks.Count;
            times = new long[i];
            prices = new double[i];
            volumes = new float[i];
            sides = new sbyte[i];
            for (int j = 0; j < i; j++)
            {
                var src = _ticks[j];
                times[j] = src.Time;
                prices[j] = src.Price;
                volumes[j] = (float)src.Volume;
                sides[j] = (sbyte)Math.Sign(src.Side);
            }
            return i;
        }
    }

    // Copies the newest `count` ticks, newest first. On contention or a pending
    // full rebuild the last published copy is returned instead.
    public int GetRecentTrades(int count, List<TradeTick> trades)
    {
        // The list is cleared first; a count of zero or less returns 0.
        trades.Clear();
        if (!(count > 0)) return 0;

        bool rtook = false;
        try {
            // TryEnter without a timeout never waits for the lock.
            Monitor.TryEnter(_lock, ref rtook);

            // On contention, or when a full rebuild or a new builder's first feed is pending, the
            // newest-first copy published by an earlier call is returned instead, up to count
            // entries; it can be stale or shorter than count.
            if (!rtook || _dirty && (_fullDirty || _builderAdded)) {
                if (!rtook) Interlocked.Increment(ref _incrReadContended);
                TradeTick[] src = _recentTradesView;
                for (int i = 0; i < src.Length && trades.Count < count; i++) trades.Add(src[i]);
                return trades.Count;
            }

            if (_dirty) RebuildBars();

            // Walks backwards so the newest tick comes first. The view is replaced below only when
            // count is at least its current length, so a smaller request never shrinks what
            // lock-free readers get.
            for (int ri = _ticks.Count - 1; ri >= 0 && trades.Count < count; ri--)
            {
                var tc = _ticks[ri];
                trades.Add(new TradeTick(ToDateTime(tc.Time), tc.Price, tc.Volume, tc.Side));
            }

            // Publish the copy for readers that cannot take the lock.
            if (!(count < _recentTradesView.Length)) _recentTradesView = trades.ToArray();

        } finally { if (rtook) Monitor.Exit(_lock); }

        return trades.Count;
    }

    /// <summary>
    /// Read with Interlocked and without the lock; Reset does not clear this counter.
    /// </summary>
    public long RejectedCount
    {
        get { return Interlocked.Read(ref _incrReadContended); }
    }

    /// <summary>
    /// The same object every member locks; code holding it blocks all members here, including
    /// AddTick and the setters, and makes non-blocking reads fall back.
    /// </summary>
    internal object GetSyncRoot
    {
        get { return _lock; }
    }

    /// <summary>
    /// Clears ticks and every builder's bars but keeps registrations, period, box sizes,
    /// RebuildSequence, the contention counter and the timing maxima.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _ticks.Clear();
            _unified.Clear();
            foreach (var builder in _bars.Values) builder.Clear();
            _cachedBars = new Candle[0];
            _cachedGeneration = -1;
            _recentTradesView = new TradeTick[0];
            RemovedBarCount = 0;
            SkippedBarCount = 0;
            _liveCutoff = long.MinValue;
            // Nothing to build for an empty buffer; the next added tick sets _dirty and, with
            // _fullDirty still true, the following read runs a full rebuild.
            _dirty = false;
            _fullDirty = true; // require a full rebuild of each bar from raw ticks
            _newestTickTime = long.MinValue;
            // Bumping _version and setting _lastFullRebuildVersion to it makes every existing
            // SyncBars cursor take the full-copy path, which empties the caller's list.
            _version++;
            _lastFullRebuildVersion = _version;
        }
    }

    private void RebuildBars()
    {
        // Callers must already hold _lock. Both flags are cleared first; the full path builds
        // every builder, including newly added ones.
        _dirty = false;
        _builderAdded = false;
        if (_fullDirty)
        {
            var sw = Stopwatch.GetTimestamp();
            this.FullRebuild();
            var dt = Stopwatch.GetTimestamp() - sw;
            _totalRebuilds++;
            if (dt > _maxRebuildNs) _maxRebuildNs = dt;
            return;
        }
        // feed only the ticks appended since the last build
        int n = _ticks.Count;
        // Only ticks past ProcessedCount are fed, which gives correct bars only because AddTick
        // forces a full rebuild when a tick arrives older than the newest one.
        if (_unified.ProcessedCount < n)
        {
            for (int i = _unified.ProcessedCount; i < n; i++) _unified.Add(_ticks[i], i);
            _unified.ProcessedCount = n;
            // Publishes the still-open bar (normalized settings excepted) so readers see the
            // forming bar; later flushes overwrite that same slot.
            _unified.FlushOpenBar(false);
            _unified.Version = NextSerial();
            // _version advances only when the time bars actually received ticks, so SyncBars and
            // the GetBars cache see no change otherwise.
            _version++;
        }
        foreach (var builder in _bars.Values)
        {
            if (!(builder.ProcessedCount < n)) continue;
            // A builder fed for the first time gets LastBuildVersion equal to its new Version, so
            // older cursors take the full-copy path in SyncBarsFor; later feeds leave it alone, so
            // cursors can be patched.
            bool first = builder.ProcessedCount == 0;
            for (int i = builder.ProcessedCount; i < n; i++) builder.Add(_ticks[i], i);
            builder.ProcessedCount = n;
            builder.FlushOpenBar(false);
            builder.Version = NextSerial();
            if (first) builder.LastBuildVersion = builder.Version;
        }
    }

    private void FullRebuild()
    {
        _fullDirty = false;
        // Sorting by time, then arrival sequence, puts history ticks and out-of-order live ticks
        // in place before any builder replays them.
        RebuildSequence = RebuildSequence + 1L;
        _ticks.Sort(CompareTicks);
        // The built-in builder is replaced when the period or box size no longer matches; its new
        // setting is a time setting with _periodMs.
        if (_unified.Setting.Amount != _periodMs || Math.Abs(_unified.BoxSize - _boxSize) > 1e-12) _unified = new BarBuilder(new CacheWindow(BarKind.Time, _periodMs), _boxSize);
        int count = _ticks.Count;
        Rebuild(_unified, count);
        // Keys are copied to a list because the loop assigns into _bars. A builder is replaced
        // when its box size no longer matches BoxSizeFor, for example after the override changed.
        foreach (var key in new List<CacheWindow>(_bars.Keys))
        {
            if (Math.Abs(_bars[key].BoxSize - BoxSizeFor(key)) > 1e-12) _bars[key] = new BarBuilder(key, BoxSizeFor(key));
            Rebuild(_bars[key], count);
        }
        _newestTickTime = count > 0 ? _ticks[count - 1].Time : long.MinValue;
        _version++;
        _lastFullRebuildVersion = _version;
    }

    private void Rebuild(BarBuilder builder, int count)
    {
        // Replays the first count ticks from an empty builder. Version and LastBuildVersion get
        // the same fresh serial, so every older cursor on this builder gets a full copy.
        builder.Clear();
        for (int i = 0; i < count; i++) builder.Add(_ticks[i], i);
        builder.ProcessedCount = count;
        builder.FlushOpenBar(false);
        builder.Version = builder.LastBuildVersion = NextSerial();
    }

    /// <summary>
    /// Interlocked so instances on different threads never get the same serial.
    /// </summary>
    private static long NextSerial() { return Interlocked.Increment(ref _serial); }

    /// <summary>
    /// List.Sort is not stable, so ties in time are broken by arrival sequence; the tick order
    /// decides which price opens and closes a bar.
    /// </summary>
    private static int CompareTicks(Tick itemOne, Tick itemTwo)
    {
        int byTime = itemOne.Time.CompareTo(itemTwo.Time);
        return byTime != 0 ? byTime : itemOne.Sequence.CompareTo(itemTwo.Sequence);
    }

    /// <summary>
    /// Floors toward negative infinity, not toward zero: 125000 with 60000 gives 120000, and -1
    /// with 1000 gives -1000 rather than 0.
    /// </summary>
    private static long AlignDown(long ms, long periodMs)
    {
        long r = ms / periodMs;
        if (ms < 0 && r * periodMs != ms) r--;
        return r * periodMs;
    }

    /// <summary>
    /// Tick times are milliseconds since the Unix epoch in UTC.
    /// </summary>
    private static DateTime ToDateTime(long ms)
    {
        return _epoch.AddMilliseconds(ms);
    }

    private readonly object _lock = new object();
    private readonly List<Tick> _ticks = new List<Tick>();
    /// <summary>
    /// Built-in time bars. FullRebuild replaces this builder whenever its setting amount differs
    /// from _periodMs or its box size from _boxSize.
    /// </summary>
    private BarBuilder _unified = new BarBuilder(CacheWindow.FromMinutes(1), 0.01);
    /// <summary>
    /// One builder per registered setting; CacheWindow is the key, so registering an equal setting
    /// again finds the existing builder.
    /// </summary>
    private readonly Dictionary<CacheWindow, BarBuilder> _bars = new Dictionary<CacheWindow, BarBuilder>();
    private double _boxSize = 0.01;
    private Candle[] _cachedBars = new Candle[0];
    private long _cachedGeneration = -1;
    /// <summary>
    /// 60000 ms, one minute; the Period setter keeps it at least 1000.
    /// </summary>
    private long _periodMs = 60000L;
    private long _newestTickTime = long.MinValue; // newest tick time since the last full build
    private long _liveCutoff = long.MinValue; // live ticks at or before this time are skipped
    private volatile TradeTick[] _recentTradesView = new TradeTick[0]; // snapshot for readers that cannot take the lock
    public BarSeries() { }
    private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds bars of one setting from ticks fed in order. Bars and BarStartIndices grow together:
    /// entry i holds bar i and the _ticks index where it starts. ProcessedCount counts ticks
    /// consumed; Version takes a new serial on every feed, LastBuildVersion only when the bars are
    /// rebuilt from scratch or first fed.
    /// </summary>
    private sealed class BarBuilder
    {
        public readonly CacheWindow Setting;
        public readonly double BoxSize;
        public int ProcessedCount;
        public long Version;
        public long LastBuildVersion;
        public readonly List<Candle> Bars = new List<Candle>();
        public readonly List<int> BarStartIndices = new List<int>();

        // open bar
        private long _openTime = long.MinValue;
        /// <summary>
        /// True once the open bar occupies the last slot of Bars, so the next flush overwrites it
        /// instead of appending.
        /// </summary>
        private bool _published;
        private int _openIndex;
        private double _open;
        private double _high;
        private double _low;
        private double _close;
        private double _volume;
        private double _buyVolume;
        private double _sellVolume;
        /// <summary>
        /// Ticks in the open bar; the Tick kind starts a new bar once it reaches Amount.
        /// </summary>
        private long _tickCount;

        // renko
        private bool _renkoStarted;
        /// <summary>
        /// Bounds of the last completed brick (or the first anchor), and that brick's direction: 1
        /// up, -1 down, 0 none yet.
        /// </summary>
        private double _renkoUpper;
        private double _renkoLower;
        private int _renkoDirection;

        // line break
        private readonly List<Candle> _history = new List<Candle>();
        private double _pendingVolume;
        private double _pendingBuy;
        private double _pendingSell;
        private long _pendingTime = long.MinValue;
        private int _pendingIndex = -1;

        // point and figure
        private int _pfDirection;
        private bool _pfStarted;
        private double _pfStartPrice;
        private double _pfExtreme;
        private double _pfVolume;
        private double _pfBuy;
        private double _pfSell;
        private long _pfTime;
        private int _pfIndex;

        /// <summary>
        /// Swing state: 0 before any swing close, 1 after a close on a rise from the low, 2 after a
        /// close on a fall from the high.
        /// </summary>
        private int _swingState;
        private long _priceChanges;
        private double _netDelta;
        private long _sessionEnd = long.MinValue;

        public BarBuilder(CacheWindow setting, double boxSize)
        {
            Setting = setting;
            // A non-positive box becomes 0.01, so the divisions by BoxSize in the price-based
            // kinds never divide by zero.
            BoxSize = boxSize > 0.0 ? boxSize : 0.01;
            Version = LastBuildVersion = NextSerial();
        }

        /// <summary>
        /// Clears only kind-specific state; the open bar, renko bricks and published bars are left
        /// to the caller. Add uses it at a session boundary, Clear for a full restart.
        /// </summary>
        private void ResetState()
        {
            _history.Clear();
            _pendingSell = _pendingBuy = _pendingVolume = 0.0;
            _pendingTime = long.MinValue;
            _pendingIndex = -1;
            _pfDirection = 0;
            _pfStarted = false;
            _pfSell = _pfBuy = _pfVolume = 0.0;
            _swingState = 0;
            _priceChanges = 0L;
            _netDelta = 0.0;
        }

        /// <summary>
        /// Takes a fresh serial like a finished rebuild, so any cursor taken before the clear gets
        /// a full copy.
        /// </summary>
        public void Clear()
        {
            Bars.Clear();
            BarStartIndices.Clear();
            ProcessedCount = 0;
            _openTime = long.MinValue;
            _published = false;
            _renkoStarted = false;
            _renkoDirection = 0;
            _tickCount = 0L;
            _sessionEnd = long.MinValue;
            ResetState();
            Version = LastBuildVersion = NextSerial();
        }

        public void Add(Tick tick, int index)
        {
            // non-time bars restart at each session boundary
            if (Setting.Kind != BarKind.Time && !Setting.IsCalendar)
            {
                // Every kind except time and calendar bars restarts at a session boundary: the
                // open bar is published as it stands and renko, line-break, point-and-figure,
                // swing and count state starts over.
                if (!(tick.Time < _sessionEnd))
                {
                    if (_openTime != long.MinValue)
                    {
                        FlushOpenBar(true);
                        _openTime = long.MinValue;
                    }
                    _renkoStarted = false;
                    _renkoDirection = 0;
                    ResetState();
                    // Stores the start of the next session day in epoch milliseconds; ticks before
                    // it stay in the current session.
                    _sessionEnd = (long)(SessionClock.ToSessionStartUtc(SessionClock.ToSessionDate(ToDateTime(tick.Time)).AddDays(1.0)) - _epoch).TotalMilliseconds;
                }
            }
            switch (Setting.Kind)
            {
                case BarKind.Time:
                    // Whole-day periods align to the session start through SessionClock; others to
                    // plain multiples of Amount milliseconds. A tick in a new bucket publishes the
                    // old bar and opens a new one.
                    long openTime = Setting.IsWholeDays() ? AlignToSession(tick.Time, Setting.Amount) : AlignDown(tick.Time, Setting.Amount);
                    if (openTime != _openTime)
                    {
                        FlushOpenBar(false);
                        StartBar(tick, index, openTime);
                    }
                    else Extend(tick);
                    break;
                case BarKind.Tick:
                    // A new bar starts once the open bar holds Amount ticks: with Amount 3, ticks
                    // 1 to 3 form one bar and tick 4 opens the next.
                    if (_openTime == long.MinValue || !(_tickCount < Setting.Amount))
                    {
                        FlushOpenBar(false);
                        StartBar(tick, index, tick.Time);
                    }
                    else Extend(tick);
                    break;
                case BarKind.Volume:
                    // The check happens before the tick is added, so the bar that crosses Amount
                    // keeps the whole tick and can end above Amount.
                    if (_openTime == long.MinValue || _volume >= Setting.Amount)
                    {
                        FlushOpenBar(false);
                        StartBar(tick, index, tick.Time);
                    }
                    else Extend(tick);
                    break;
                case BarKind.Range:
                    double range = Setting.Amount * BoxSize;
                    // A tick that would widen the bar beyond Amount boxes closes it at exactly
                    // that range. Example: Amount 4 and box 0.25 give range 1.0; with low 10.00
                    // and high 10.75, a tick at 11.10 sets high and close to 11.00 and opens a new
                    // bar at 11.10.
                    if (_openTime == long.MinValue || Math.Max(_high, tick.Price) - Math.Min(_low, tick.Price) > range + BoxSize * 1e-6)
                    {
                        if (_openTime != long.MinValue)
                        {
                            if (tick.Price > _high)
                            {
                                _high = _low + range;
                                _close = _high;
                            }
                            else if (tick.Price < _low)
                            {
                                _low = _high - range;
                                _close = _low;
                            }
                        }
                        FlushOpenBar(false);
                        StartBar(tick, index, tick.Time);
                    }
                    else Extend(tick);
                    break;
                case BarKind.Reversal:
                    AddReversal(tick, index);
                    break;
                case BarKind.LineBreak:
                    AddLineBreak(tick, index);
                    break;
                case BarKind.PointAndFigure:
                    AddPointAndFigure(tick, index);
                    break;
                case BarKind.Swing:
                    AddSwing(tick, index);
                    break;
                case BarKind.PriceChange:
                    if (_openTime == long.MinValue)
                    {
                        StartBar(tick, index, tick.Time);
                        _priceChanges = 1L;
                    }
                    else
                    {
                        // Counts prices that differ from the last close. With Amount 2 and prices
                        // 10, 10.1, 10.2 the count reaches 3 at 10.2, so the bar holds 10 and 10.1
                        // and a new bar opens at 10.2.
                        if (Math.Abs(tick.Price - _close) > double.Epsilon) _priceChanges++;
                        if (_priceChanges > Setting.Amount)
                        {
                            FlushOpenBar(true);
                            StartBar(tick, index, tick.Time);
                            _priceChanges = 1L;
                        }
                        else Extend(tick);
                    }
                    break;
                case BarKind.Delta:
                    AddDelta(tick, index);
                    break;
                default:
                    // Every kind not handled above is built as renko bricks.
                    AddRenko(tick, index);
                    break;
            }
        }

        /// <summary>
        /// Adds the tick's volume and count to the open bar without changing its prices.
        /// </summary>
        private void AccumulateVolume(Tick tick)
        {
            _volume += tick.Volume;
            _tickCount++;
            if (tick.Side > 0) _buyVolume += tick.Volume; else if (tick.Side < 0) _sellVolume += tick.Volume;
        }

        /// <summary>
        /// Opens a bar with explicit prices and volumes, used where the opening values do not come
        /// from a single tick.
        /// </summary>
        private void OpenBar(long time, int index, double open, double high, double low, double close, double volume, double buyVolume, double sellVolume)
        {
            _openTime = time;
            _published = false;
            _openIndex = index;
            _tickCount = 1L;
            _open = open;
            _high = high;
            _low = low;
            _close = close;
            _volume = volume;
            _buyVolume = buyVolume;
            _sellVolume = sellVolume;
        }

        /// <summary>
        /// A bar with no direction (close equal to open) follows price until it moves. Afterwards a
        /// move of Amount boxes against the close starts a bar in the other direction. Example: box
        /// 0.5, Amount 3, up bar closing at 20: a tick at 18.4 gives -3.2 boxes, truncated to -3,
        /// so a down bar opens at 20 and closes at 18.4.
        /// </summary>
        private void AddReversal(Tick tick, int index)
        {
            if (_openTime == long.MinValue)
            {
                StartBar(tick, index, tick.Time);
                return;
            }
            double boxes = (tick.Price - _close) / BoxSize;
            int moved = (int)(boxes + (boxes >= 0.0 ? 1e-9 : -1e-9));
            long reversal = Setting.Amount;
            if (_close == _open)
            {
                _close = tick.Price;
                _high = Math.Max(_open, _close);
                _low = Math.Min(_open, _close);
                AccumulateVolume(tick);
                return;
            }
            bool up = _close > _open;
            if (up ? moved <= -reversal : moved >= reversal)
            {
                double prevClose = _close;
                // The closed bar's range is cut back to its open and close, so wicks from smaller
                // counter moves are not shown.
                _high = Math.Max(_open, _close);
                _low = Math.Min(_open, _close);
                FlushOpenBar(true);
                OpenBar(tick.Time, index, prevClose, Math.Max(prevClose, tick.Price), Math.Min(prevClose, tick.Price), tick.Price, tick.Volume, tick.Side > 0 ? tick.Volume : 0.0, tick.Side < 0 ? tick.Volume : 0.0);
            }
            else
            {
                if (up ? tick.Price > _close : tick.Price < _close)
                {
                    _close = tick.Price;
                    if (up) _high = tick.Price; else _low = tick.Price;
                }
                AccumulateVolume(tick);
            }
        }

        /// <summary>
        /// Writes bars straight into Bars without an open bar, so FlushOpenBar never adds anything
        /// for this kind. A tick beyond the highest high or lowest low of the last Amount bars adds
        /// a bar opening at the last bar's body top or bottom; other ticks only add to the pending
        /// volume.
        /// </summary>
        private void AddLineBreak(Tick tick, int index)
        {
            double buy = tick.Side > 0 ? tick.Volume : 0.0;
            double sell = tick.Side < 0 ? tick.Volume : 0.0;
            if (_history.Count == 0)
            {
                var firstBar = new Candle(ToDateTime(tick.Time), tick.Price, tick.Price, tick.Price, tick.Price, tick.Volume, buy, sell);
                _history.Add(firstBar);
                Bars.Add(firstBar);
                BarStartIndices.Add(index);
                return;
            }
            double top = double.MinValue;
            double bottom = double.MaxValue;
            int lookback = (int)Math.Min((long)_history.Count, Setting.Amount);
            for (int k = _history.Count - lookback; k < _history.Count; k++)
            {
                top = Math.Max(top, _history[k].High);
                bottom = Math.Min(bottom, _history[k].Low);
            }
            var last = _history[_history.Count - 1];
            if (tick.Price > top || tick.Price < bottom)
            {
                double open = tick.Price > top ? Math.Max(last.Open, last.Close) : Math.Min(last.Open, last.Close);
                // The new bar takes the time and start index of the first pending tick, so its
                // traded range includes the ticks that broke nothing.
                long time = _pendingTime != long.MinValue ? _pendingTime : tick.Time;
                int start = _pendingIndex >= 0 ? _pendingIndex : index;
                var bar = new Candle(ToDateTime(time), open, Math.Max(open, tick.Price), Math.Min(open, tick.Price), tick.Price, tick.Volume + _pendingVolume, buy + _pendingBuy, sell + _pendingSell);
                _history.Add(bar);
                if (_history.Count > Setting.Amount) _history.RemoveAt(0);
                Bars.Add(bar);
                BarStartIndices.Add(start);
                _pendingSell = _pendingBuy = _pendingVolume = 0.0;
                _pendingTime = long.MinValue;
                _pendingIndex = -1;
            }
            else
            {
                _pendingVolume += tick.Volume;
                _pendingBuy += buy;
                _pendingSell += sell;
                if (_pendingTime == long.MinValue)
                {
                    _pendingTime = tick.Time;
                    _pendingIndex = index;
                }
            }
        }

        /// <summary>
        /// Amount is boxes per step and Level the reversal count in steps. Example: box 1, Amount
        /// 1, Level 3, start 100: a tick at 103.4 opens an up column 100 to 103; 105.2 extends it
        /// to 105; 101.5 reverses to a column opening 104 and closing 102.
        /// </summary>
        private void AddPointAndFigure(Tick tick, int index)
        {
            long boxes = Setting.Amount;
            int reversal = Setting.Level;
            double buy = tick.Side > 0 ? tick.Volume : 0.0;
            double sell = tick.Side < 0 ? tick.Volume : 0.0;
            if (!_pfStarted)
            {
                _pfStarted = true;
                _pfDirection = 0;
                _pfStartPrice = _pfExtreme = tick.Price;
                _pfTime = tick.Time;
                _pfIndex = index;
                _pfVolume = tick.Volume;
                _pfBuy = buy;
                _pfSell = sell;
            }
            else if (_pfDirection == 0)
            {
                _pfVolume += tick.Volume;
                _pfBuy += buy;
                _pfSell += sell;
                double moved = (tick.Price - _pfExtreme) / BoxSize;
                if (Math.Abs(moved) + 1e-9 >= boxes * reversal)
                {
                    // Rounds the first move down to whole steps of Amount boxes, so the column's
                    // close sits on the step grid.
                    int step = (int)(moved + (moved >= 0.0 ? 1e-9 : -1e-9)) / (int)boxes * (int)boxes;
                    _pfExtreme += step * BoxSize;
                    _pfDirection = Math.Sign(moved);
                    OpenBar(_pfTime, _pfIndex, _pfStartPrice, Math.Max(_pfStartPrice, _pfExtreme), Math.Min(_pfStartPrice, _pfExtreme), _pfExtreme, _pfVolume, _pfBuy, _pfSell);
                }
            }
            else
            {
                double ahead = _pfDirection > 0 ? (tick.Price - _close) / BoxSize : (_close - tick.Price) / BoxSize;
                if (ahead > 1e-9)
                {
                    AccumulateVolume(tick);
                    // Only whole steps move the close; a smaller advance adds volume but leaves
                    // the price.
                    int steps = (int)(ahead + 1e-9) / (int)boxes;
                    if (steps > 0)
                    {
                        _close += _pfDirection * steps * boxes * BoxSize;
                        _high = Math.Max(_open, _close);
                        _low = Math.Min(_open, _close);
                    }
                }
                else if (-ahead + 1e-9 >= boxes * reversal)
                {
                    double lastClose = _close;
                    FlushOpenBar(true);
                    int steps = (int)(-ahead + 1e-9) / (int)boxes;
                    // The new column starts one step back from the old close and runs as many
                    // whole steps as price reversed.
                    double open = lastClose - _pfDirection * boxes * BoxSize;
                    double close = lastClose - _pfDirection * steps * boxes * BoxSize;
                    OpenBar(tick.Time, index, open, Math.Max(open, close), Math.Min(open, close), close, tick.Volume, buy, sell);
                    _pfDirection = -_pfDirection;
                }
                else AccumulateVolume(tick);
            }
        }

        /// <summary>
        /// Once the open bar spans at least Amount boxes, a retrace of Level boxes from the low or
        /// high closes it and the tick opens the next bar. With IsInclusive 1 only a move of
        /// exactly Level boxes counts; otherwise closes must alternate between rises from the low
        /// and falls from the high.
        /// </summary>
        private void AddSwing(Tick tick, int index)
        {
            if (_openTime != long.MinValue && (_high - _low) / BoxSize + 1e-9 >= Setting.Amount)
            {
                double fromLow = (tick.Price - _low) / BoxSize;
                double fromHigh = (_high - tick.Price) / BoxSize;
                int level = Setting.Level;
                bool close = false;
                if (Setting.IsInclusive == 1) close = Math.Abs(fromLow - level) < 1e-9 || Math.Abs(fromHigh - level) < 1e-9;
                else if (_swingState == 0)
                {
                    if (fromLow + 1e-9 >= level)
                    {
                        close = true;
                        _swingState = 1;
                    }
                    else if (fromHigh + 1e-9 >= level)
                    {
                        close = true;
                        _swingState = 2;
                    }
                }
                else if (_swingState == 2)
                {
                    if (fromLow + 1e-9 >= level)
                    {
                        close = true;
                        _swingState = 1;
                    }
                }
                else
                {
                    if (fromHigh + 1e-9 >= level)
                    {
                        close = true;
                        _swingState = 2;
                    }
                }
                if (close)
                {
                    FlushOpenBar(true);
                    _openTime = long.MinValue;
                }
            }
            if (_openTime == long.MinValue) StartBar(tick, index, tick.Time); else Extend(tick);
        }

        /// <summary>
        /// Splits the tick's volume into parts no larger than Amount, each signed by side; a bar
        /// closes when its net delta reaches Amount. Example: Amount 100, net +80, a buy of 50
        /// gives +130, so 30 is taken out of the bar, which closes, and a new bar opens with +30.
        /// Side-0 volume adds no delta.
        /// </summary>
        private void AddDelta(Tick tick, int index)
        {
            double size = Setting.Amount;
            double remaining = tick.Volume;
            while (remaining > 1e-12)
            {
                double part = Math.Min(size, remaining);
                remaining -= part;
                double sign = tick.Side > 0 ? 1 : tick.Side < 0 ? -1 : 0;
                double delta = sign * part;
                double buy = sign > 0.0 ? part : 0.0;
                double sell = sign < 0.0 ? part : 0.0;
                if (_openTime == long.MinValue)
                {
                    OpenBar(tick.Time, index, tick.Price, tick.Price, tick.Price, tick.Price, part, buy, sell);
                    _netDelta = delta;
                    if (Math.Abs(Math.Abs(_netDelta) - size) < 1e-9)
                    {
                        FlushOpenBar(true);
                        _openTime = long.MinValue;
                        _netDelta = 0.0;
                    }
                }
                else
                {
                    if (tick.Price > _high) _high = tick.Price;
                    if (tick.Price < _low) _low = tick.Price;
                    _close = tick.Price;
                    _tickCount++;
                    _volume += part;
                    _buyVolume += buy;
                    _sellVolume += sell;
                    _netDelta += delta;
                    double net = Math.Abs(_netDelta);
                    if (Math.Abs(net - size) < 1e-9)
                    {
                        FlushOpenBar(true);
                        _openTime = long.MinValue;
                        _netDelta = 0.0;
                    }
                    else if (net > size)
                    {
                        double excess = net - size;
                        _volume -= excess;
                        if (sign > 0.0) _buyVolume -= excess; else if (sign < 0.0) _sellVolume -= excess;
                        FlushOpenBar(true);
                        OpenBar(tick.Time, index, tick.Price, tick.Price, tick.Price, tick.Price, excess, sign > 0.0 ? excess : 0.0, sign < 0.0 ? excess : 0.0);
                        _netDelta = sign * excess;
                    }
                }
            }
        }

        /// <summary>
        /// Truncates the tick's session date to the period through CacheWindow.TruncateTo and
        /// returns that session's UTC start in epoch milliseconds.
        /// </summary>
        private static long AlignToSession(long ms, long period)
        {
            DateTime session = SessionClock.ToSessionDate(ToDateTime(ms));
            session = CacheWindow.TruncateTo(session, period);
            return (long)(SessionClock.ToSessionStartUtc(session) - _epoch).TotalMilliseconds;
        }

        /// <summary>
        /// The tick opens the bar alone; it is not in Bars until FlushOpenBar publishes it.
        /// </summary>
        private void StartBar(Tick tick, int index, long openTime)
        {
            _openTime = openTime;
            _published = false;
            _openIndex = index;
            _tickCount = 1L;
            _close = _low = _high = _open = tick.Price;
            _volume = tick.Volume;
            _buyVolume = tick.Side > 0 ? tick.Volume : 0.0;
            _sellVolume = tick.Side < 0 ? tick.Volume : 0.0;
        }

        private void Extend(Tick tick)
        {
            if (tick.Price > _high) _high = tick.Price;
            if (tick.Price < _low) _low = tick.Price;
            _close = tick.Price;
            _tickCount++;
            _volume += tick.Volume;
            if (tick.Side > 0) _buyVolume += tick.Volume; else if (tick.Side < 0) _sellVolume += tick.Volume;
        }

        /// <summary>
        /// With limits set and a previous brick, the next brick opens that many boxes inside the
        /// last brick; reversals use MaxItems, continuations MaxEntries. Example: Amount 4 and 50
        /// percent give floor(0.5 * 4) = 2 boxes, capped at Amount - 1 = 3.
        /// </summary>
        private double RenkoOffset(int direction)
        {
            if (!Setting.HasLimits() || _renkoDirection == 0) return 0.0;
            long amount = Setting.Amount;
            int percent = _renkoDirection != direction ? Setting.MaxItems : Setting.MaxEntries;
            return Math.Min((double)(amount - 1L), Math.Floor((1.0 - percent / 100.0) * amount)) * BoxSize;
        }

        /// <summary>
        /// The first tick anchors to the nearest brick multiple: brick 2.0 and price 101.3 give
        /// 102. Then each tick extends the open bar and the loop closes as many bricks as price
        /// covers. Without offsets, after anchor 102 an up brick needs 104, and a down brick after
        /// it needs 100, two bricks of travel.
        /// </summary>
        private void AddRenko(Tick tick, int index)
        {
            double brick = Setting.Amount * BoxSize;
            double eps = BoxSize * 1e-6;
            if (!_renkoStarted)
            {
                _renkoStarted = true;
                double anchor = Math.Round(tick.Price / brick) * brick;
                _renkoUpper = _renkoLower = anchor;
                StartBar(tick, index, tick.Time);
                _open = anchor;
                _high = Math.Max(anchor, tick.Price);
                _low = Math.Min(anchor, tick.Price);
                return;
            }
            double prevHigh = _high;
            double prevLow = _low;
            Extend(tick);
            bool first = true;
            while (true)
            {
                double upOffset = RenkoOffset(1);
                double downOffset = RenkoOffset(-1);
                if (tick.Price >= _renkoUpper - upOffset + brick - eps)
                {
                    double open = _renkoUpper - upOffset;
                    // Only the first brick closed by a tick gets the wick from the bar's earlier
                    // extreme; later bricks in the same loop get none.
                    CloseBrick(open, open + brick, tick, index, first ? prevLow : double.NaN, double.NaN);
                    _renkoLower = open;
                    _renkoUpper = open + brick;
                    _renkoDirection = 1;
                    first = false;
                }
                else if (tick.Price <= _renkoLower + downOffset - brick + eps)
                {
                    double open = _renkoLower + downOffset;
                    CloseBrick(open, open - brick, tick, index, double.NaN, first ? prevHigh : double.NaN);
                    _renkoUpper = open;
                    _renkoLower = open - brick;
                    _renkoDirection = -1;
                    first = false;
                }
                else return;
            }
        }

        /// <summary>
        /// Sets the brick's prices, widening high or low with a wick only for RenkoWicks, and
        /// publishes it. The next open bar starts at the brick close with zero volume and counts
        /// from the following tick index, so this tick's volume stays with the closed brick.
        /// </summary>
        private void CloseBrick(double open, double close, Tick tick, int index, double lowWick = double.NaN, double highWick = double.NaN)
        {
            _open = open;
            _close = close;
            _high = Math.Max(open, close);
            _low = Math.Min(open, close);
            if (Setting.Kind == BarKind.RenkoWicks)
            {
                if (!double.IsNaN(lowWick) && lowWick < _low) _low = lowWick;
                if (!double.IsNaN(highWick) && highWick > _high) _high = highWick;
            }
            FlushOpenBar(true);
            _openTime = tick.Time;
            _published = false;
            _openIndex = index + 1;
            _tickCount = 0L;
            _open = close;
            _close = tick.Price;
            _high = Math.Max(close, tick.Price);
            _low = Math.Min(close, tick.Price);
            _volume = 0.0;
            _buyVolume = 0.0;
            _sellVolume = 0.0;
        }

        /// <summary>
        /// Nothing to do without an open bar. Normalized settings publish only on a forced flush,
        /// but once published every flush refreshes the slot. An already published bar replaces the
        /// last entry; a new one is appended with its start index.
        /// </summary>
        public void FlushOpenBar(bool force = false)
        {
            if (_openTime == long.MinValue) return;
            if (!force && Setting.IsNormalized && !_published) return;
            var bar = new Candle(ToDateTime(_openTime), _open, _high, _low, _close, _volume, _buyVolume, _sellVolume);
            if (_published) Bars[Bars.Count - 1] = bar;
            else
            {
                Bars.Add(bar);
                BarStartIndices.Add(_openIndex);
                _published = true;
            }
        }
    }

    /// <summary>
    /// One trade in the buffer. IsLive marks ticks from AddTick, which ReplaceTicks may remove;
    /// Sequence is the arrival number used to break ties when sorting.
    /// </summary>
    private struct Tick
    {
        public long Time;
        public double Price;
        public double Volume;
        public int Side;
        public bool IsLive;
        public long Sequence;
    }
}
