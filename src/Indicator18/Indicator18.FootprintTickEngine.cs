/*
 * Keeps footprint tapes per bar interval: sorted maps from bar-start key to a bar holding buy,
 * sell and other volume per price level, plus trade counts and delta, all guarded by _fpLock. Live
 * prints enter through FpIngestTick, which writes to the requested interval and also to a
 * five-minute base tape. FpVadBackfillPass fills empty bars from the chart's volume analysis in
 * bounded passes, and the deep and gap-repair helpers build bars locally and merge them under the
 * lock. Readers copy totals, level maps, ranges or price-volume sums over inclusive bar-key
 * windows, with FpRange skipping ahead on large tapes. Bar keys use the offset stored by
 * FpUpdateAnchorOff, so keys computed before it runs use the previous offset.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using Color = System.Drawing.Color;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        [InputParameter("Footprint tick engine (level source)", 1008)]
        public bool FootprintTickEngineEnabled;
        /// <summary>
        /// Interval ticks to (bar key to bar). Every read and write in this file takes _fpLock
        /// first, and all values handed to callers are copies built under that lock.
        /// </summary>
        private readonly Dictionary<long, SortedDictionary<long, FootprintBar>> _fpByInterval = new Dictionary<long, SortedDictionary<long, FootprintBar>>();
        private readonly object _fpLock = new object();
        private DateTime _fpPanelPubUtc;
        /// <summary>
        /// Scratch pool used only inside the reuse overload of FpGetBarTotalsSnapshot; it is
        /// emptied before that method returns, so no array stays here between calls.
        /// </summary>
        private readonly Stack<double[]> _fpTotPool = new Stack<double[]>();

        // Footprint cold-open backfill state (multi-pass, bounded; zero cost when complete / warm).
        private DateTime _fpVadBfLastUtc;
        /// <summary>
        /// Interval and chart bar count at which the last full backfill sweep found nothing
        /// missing; a different interval or any new chart bar makes FpVadBackfillPass scan again.
        /// </summary>
        private long _fpVadBfCompleteIv;
        private int _fpVadBfCompleteBars;
        private int _fpVadBfFilled;
        /// <summary>
        /// Index, counted back from the newest chart bar, where the next backfill pass resumes; 1
        /// means a new sweep starts.
        /// </summary>
        private int _fpVadBfCursor;
        /// <summary>
        /// Misses and truncation summed over all passes of the current sweep, reset when the cursor
        /// returns to 1.
        /// </summary>
        private int _fpVadBfMissAcc;
        private bool _fpVadBfTrunc;
        internal string _fpGapRepairStatus;
        private bool _fpGapRepairRunning, _fpDeepBfRunning;
        private DateTime _fpDeepBfNextKickUtc;
        internal string _fpDeepBfStatus, _fpSymbol;
        private readonly HashSet<long> _fpDeepSweepDone = new(), _fpDiskLoaded = new(), _fpDiskHit = new(), _fpDiskLoadInFlight = new();
        private readonly Dictionary<long, int> _fpDiskBarCount = new();
        private readonly Dictionary<long, DateTime> _fpLastSaveUtcByIv = new(), _fpShrinkReloadUtc = new();
        private HashSet<long> _fpNoDataBars, _fpNoDataSeed;
        private long _fpGapRepairKey, _fpSaveDiagStartTicks, _fpAnchorOff;
        private int _fpGapRepairTries, _fpSymResetCount, _fpSaveDiagRows, _fpSaveIoInFlight;
        private double _fpSaveDiagSnapMs, _fpSaveDiagWriteMs;
        // Whole-tape totals shared with a panel reader (any instance); the reader stamps FpPanelLastReadTk.
        internal static long FpPanelLastReadTk, FpPanelInterval;
        internal static string FpPanelSymbol;
        internal static Dictionary<long, double[]> FpPanelTotals;
        /// <summary>
        /// s_fpSetState: 0 means the SortedDictionary internals have not been checked yet, 1 means
        /// s_fpSetField is verified, 2 means the window optimisation is off for the rest of the
        /// process.
        /// </summary>
        private static FieldInfo s_fpSetField;
        private static int s_fpSetState;

        // Bars kept per interval: the 14-day tick backfill horizon, within 1000..20000.
        internal static int FpCapBars(long intervalTicks)
            => (int)Math.Max(1000, Math.Min(20000, TimeSpan.TicksPerDay * 14 / Math.Max(1, intervalTicks)));

        /// <summary>
        /// Sums buy, sell and, when present, other volume, so two-element arrays such as those from
        /// FpGetBarsLevels are accepted.
        /// </summary>
        internal static double FpBucketVolumeTotal(double[] v) => v[0] + v[1] + (v.Length > 2 ? v[2] : 0);

        // Bar keys follow the offset of the chart's bar starts from the interval grid (e.g. hourly bars
        // opening at :30), so footprint bars line up with chart bars.
        private void FpUpdateAnchorOff(long intervalTicks)
        {
            // The offset is the newest chart bar's start modulo the interval; e.g. an hourly bar
            // opening at 14:30 stores 30 minutes. A failing history lookup leaves the previous
            // offset. It is one field shared by every tape, including the five-minute base tape.
            if (intervalTicks <= 0) return;
            try { if (HistoricalData?[0, SeekOriginHistory.End] is HistoryItemBar b) _fpAnchorOff = b.TimeLeft.Ticks % intervalTicks; } catch { }
        }

        internal long FpBarKeyOf(long ticks, long intervalTicks)
        {
            if (intervalTicks <= 0) return ticks;
            // Rounds down to the start of the anchored bar: with hourly bars and a 30-minute
            // offset, 10:45 gives r = 15 min and key 10:30. The remainder can be negative for
            // ticks below the offset, so it is wrapped into [0, interval) first.
            long r = (ticks - _fpAnchorOff) % intervalTicks;
            return ticks - (r < 0 ? r + intervalTicks : r);
        }

        // Adds one print to the tape of its interval and to the five-minute base tape: level volume by
        // side, trade counts by side and the bar's running delta and its extremes, as the readers expect.
        internal void FpIngestTick(DateTime time, double price, double vol, int agg, long intervalTicks, double tickSize)
        {
            // Prints without a positive price, volume, interval or tick size are dropped before
            // any state is touched.
            if (intervalTicks <= 0 || tickSize <= 0 || price <= 0 || vol <= 0) return;
            // Levels are stored as whole tick counts, so 100.25 with tick 0.25 becomes level 401;
            // readers multiply back by the tick size.
            long pt = (long)Math.Round(price / tickSize);
            lock (_fpLock)
            {
                FpIngestLocked(intervalTicks, time.Ticks, pt, vol, agg);
                // 3,000,000,000 ticks is five minutes; when the chart interval is already five
                // minutes this second write is skipped so the print is not counted twice.
                if (intervalTicks != 3000000000L) FpIngestLocked(3000000000L, time.Ticks, pt, vol, agg);
            }
        }

        /// <summary>
        /// Caller must hold _fpLock. Creates the tape and bar on first use and applies the
        /// per-interval cap only when a new bar is created.
        /// </summary>
        private void FpIngestLocked(long iv, long tk, long pt, double vol, int agg)
        {
            if (!_fpByInterval.TryGetValue(iv, out SortedDictionary<long, FootprintBar> tape))
            { tape = new SortedDictionary<long, FootprintBar>(); _fpByInterval[iv] = tape; }
            long key = FpBarKeyOf(tk, iv);
            if (!tape.TryGetValue(key, out FootprintBar bar))
            {
                bar = new FootprintBar();
                tape[key] = bar;
                // SortedDictionary enumerates keys in ascending order, so the first key is the
                // oldest bar; it is removed until the tape is back within FpCapBars.
                while (tape.Count > FpCapBars(iv)) { long oldest = 0; foreach (long k in tape.Keys) { oldest = k; break; } tape.Remove(oldest); }
            }
            // lastBarTime holds the level key of the most recent print in the bar, not a time.
            bar.lastBarTime = pt;
            // Cells are [buy, sell, other]; agg picks the column and the matching trade counter.
            if (!bar.barValues.TryGetValue(pt, out double[] cell)) { cell = new double[3]; bar.barValues[pt] = cell; }
            if (agg > 0) { cell[0] += vol; bar.buyTrades++; }
            else if (agg < 0) { cell[1] += vol; bar.sellTrades++; }
            else { cell[2] += vol; bar.otherTrades++; }
            // Delta moves by +vol for buys, -vol for sells and not at all for other prints; e.g. a
            // buy of 5 then a sell of 8 leaves a running delta of -3, with 5 and -3 considered as
            // extremes.
            bar.runningDelta += agg > 0 ? vol : agg < 0 ? -vol : 0;
            if (bar.runningDelta > bar.maxDelta) bar.maxDelta = bar.runningDelta;
            if (bar.runningDelta < bar.minDelta) bar.minDelta = bar.runningDelta;
        }

        internal DateTime FpCoverEndUtc(long intervalTicks)
        {
            // Walks to the last key, i.e. the start of the newest bar, not the end of its span; an
            // empty or missing tape yields DateTime.MinValue.
            long m = 0;
            lock (_fpLock)
            {
                if (_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) && d.Count > 0)
                    foreach (long k in d.Keys) m = k;
            }
            return m > 0 ? new DateTime(m, DateTimeKind.Utc) : DateTime.MinValue;
        }

        internal int FpBucketCount(long intervalTicks)
        {
            if (intervalTicks <= 0) return 0;
            lock (_fpLock) return _fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) ? d.Count : 0;
        }

        internal void FpClearInterval(long intervalTicks)
        {
            if (intervalTicks <= 0) return;
            // Removing the whole tape also drops its cap state; the next ingest starts a fresh
            // tape.
            lock (_fpLock) _fpByInterval.Remove(intervalTicks);
			_fpVadBfCompleteIv = 0;   // backfill must re-prove coverage
        }
        // Drops every bar bucket at or after fromBarTk.
        internal void FpClearIntervalFrom(long intervalTicks, long fromBarTk)
        {
            if (intervalTicks <= 0) return;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> tape)) return;
                List<long> rm = null;
                // Keys are collected first because a SortedDictionary cannot be changed while it
                // is being enumerated.
                foreach (long k in tape.Keys) if (k >= fromBarTk) (rm ??= new List<long>()).Add(k);
                if (rm != null) foreach (long k in rm) tape.Remove(k);
            }
			_fpVadBfCompleteIv = 0;   // coverage changed — re-prove with a fresh multi-pass run
        }

        // Removes every bar key inside [fromBarTk, toBarTk) from a tape, so a re-fetched
        // window replaces the overlap instead of interleaving with stale buckets.
        internal void FpClearIntervalRange(long intervalTicks, long fromBarTk, long toBarTk)
        {
            if (intervalTicks <= 0 || toBarTk <= fromBarTk) return;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> tape)) return;
                List<long> rm = null;
                foreach (long k in tape.Keys)
                {
                    // The upper bound is exclusive here, unlike the readers below, which include
                    // toBarTk.
                    if (k < fromBarTk || k >= toBarTk) continue;
                    (rm ??= new List<long>()).Add(k);
                }
                if (rm != null) foreach (long k in rm) tape.Remove(k);
            }
			_fpVadBfCompleteIv = 0;   // coverage changed — let backfill re-prove it
        }

        // Whole-tape totals snapshot for the shared panel, published at most once a second
        // and only while a reader has asked for it recently.
        internal void PublishFpPanelSnapshot()
        {
            if (!FootprintTickEngineEnabled) return;
            // Throttled to one publish per second per instance; the timestamp is moved before the
            // work so a failing snapshot is not retried at once.
            if ((DateTime.UtcNow - _fpPanelPubUtc).TotalSeconds < 1) return;
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref FpPanelLastReadTk) > 100000000L) return; // no reader in last 10s
            _fpPanelPubUtc = DateTime.UtcNow;
            try
            {
                long iv = ComputePtBarIntervalTicks();
                if (iv <= 0) return;
                var sym = Symbol?.Name;
                // These statics are shared by every instance, so the last instance to publish sets
                // the symbol, interval and totals the panel sees.
                FpPanelSymbol = sym;
                FpPanelInterval = iv;
                // May store null when the tape is empty, which clears the shared totals.
                FpPanelTotals = FpGetBarTotalsSnapshot(iv);
            }
            catch { }
        }
        /// <summary>
        /// Same result as the one-argument overload, but refills the caller's dictionary and
        /// recycles its eight-slot arrays. When the tape is empty it returns null and leaves reuse
        /// untouched.
        /// </summary>
        internal Dictionary<long, double[]> FpGetBarTotalsSnapshot(long intervalTicks, Dictionary<long, double[]> reuse)
        {
            if (reuse == null || intervalTicks <= 0) return FpGetBarTotalsSnapshot(intervalTicks);
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                _fpTotPool.Clear();
                // Only arrays of length 8 are recycled; any other arrays in reuse are simply
                // dropped by the Clear below.
                foreach (var old in reuse.Values) if (old != null && old.Length == 8) _fpTotPool.Push(old);
                reuse.Clear();
                foreach (var kv in d)
                {
                    double b = 0, s = 0, o = 0;
                    // Volume totals are summed from the level cells, while trade counts and delta
                    // extremes come from the bar itself.
                    foreach (var ch in kv.Value.barValues) { b += ch.Value[0]; s += ch.Value[1]; if (ch.Value.Length > 2) o += ch.Value[2]; }
                    double[] v = _fpTotPool.Count > 0 ? _fpTotPool.Pop() : new double[8];
                    // Slot layout: buy and sell volume, buy and sell trades, max and min delta, other volume, other trades;
                    // the single-argument overload uses the same order.
                    v[0] = b; v[1] = s; v[2] = kv.Value.buyTrades; v[3] = kv.Value.sellTrades;
                    v[4] = kv.Value.maxDelta; v[5] = kv.Value.minDelta; v[6] = o; v[7] = kv.Value.otherTrades;
                    reuse[kv.Key] = v;
                }
                // Leftover pooled arrays are discarded when the tape has fewer bars than reuse
                // held.
                _fpTotPool.Clear();
                return reuse;
            }
        }
        internal Dictionary<long, double[]> FpGetBarTotalsSnapshot(long intervalTicks)
        {
            if (intervalTicks <= 0) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                var o = new Dictionary<long, double[]>(d.Count);
                foreach (var kv in d)
                {
                    double b = 0, s = 0, oe = 0;
                    foreach (var ch in kv.Value.barValues) { b += ch.Value[0]; s += ch.Value[1]; if (ch.Value.Length > 2) oe += ch.Value[2]; }
                    // Allocates a new eight-slot array per bar in the order described in the reuse
                    // overload.
                    o[kv.Key] = new[] { b, s, kv.Value.buyTrades, kv.Value.sellTrades, kv.Value.maxDelta, kv.Value.minDelta, oe, kv.Value.otherTrades };
                }
                return o;
            }
        }

        // [fromTk..toTk] window of the tape via the SortedSet held inside SortedDictionary
        // (SortedSet.GetViewBetween). Falls back to the whole tape for small tapes, when the
        // internal field cannot be verified (state self-disables), or when the window does not
        // start far enough into the tape; callers keep their own key-range guards either way.
        private static IEnumerable<KeyValuePair<long, FootprintBar>> FpRange(SortedDictionary<long, FootprintBar> bars, long fromTk, long toTk)
        {
            // Small tapes, inverted windows or a disabled state skip reflection entirely and
            // return the tape itself.
            if (bars != null && bars.Count >= 256 && toTk >= fromTk && s_fpSetState != 2)
            {
                try
                {
                    if (s_fpSetState == 0)
                    {
                        // Looks up the private set that backs SortedDictionary; the type and
                        // comparer checks below decide whether the view can be used at all.
                        var f = typeof(SortedDictionary<long, FootprintBar>).GetField("_set", BindingFlags.Instance | BindingFlags.NonPublic);
                        bool ok = f != null && typeof(SortedSet<KeyValuePair<long, FootprintBar>>).IsAssignableFrom(f.FieldType);
                        if (ok)
                        {
                            // The set's comparer must order by key only, as the view probes below assume.
                            var set = f.GetValue(bars) as SortedSet<KeyValuePair<long, FootprintBar>>;
                            var cmp = set?.Comparer;
                            // Probing with null values checks that ordering depends on the key
                            // alone: 1 must sort before 2, and two entries with key 3 must compare
                            // equal.
                            ok = cmp != null
                                && cmp.Compare(new KeyValuePair<long, FootprintBar>(1, null), new KeyValuePair<long, FootprintBar>(2, null)) < 0
                                && cmp.Compare(new KeyValuePair<long, FootprintBar>(3, null), new KeyValuePair<long, FootprintBar>(3, null)) == 0;
                        }
                        s_fpSetField = ok ? f : null;
                        s_fpSetState = ok ? 1 : 2;
                        if (!ok) return bars;
                    }
                    var s = s_fpSetField.GetValue(bars) as SortedSet<KeyValuePair<long, FootprintBar>>;
                    if (s == null) return bars;
                    long spanMin = s.Min.Key, spanMax = s.Max.Key;
                    // Use the view only when the part of the tape before the window is larger than the overlap.
                    if (spanMax > spanMin)
                    {
                        // Example with keys 0..1000: a window 900..1000 gives lo = 900 and overlap
                        // 100, so the view is used; a window 100..1000 gives lo = 100 and overlap
                        // 900, so the whole tape is scanned instead.
                        double lo = Math.Max(0, (double)fromTk - spanMin);
                        double oLo = Math.Max(fromTk, spanMin);
                        double oHi = Math.Min(toTk, spanMax);
                        double oLen = Math.Max(0, oHi - oLo);
                        if (lo <= oLen) return bars;
                    }
                    // GetViewBetween includes both bounds and compares by key only, so null values
                    // in the probe pairs do not matter.
                    return s.GetViewBetween(new KeyValuePair<long, FootprintBar>(fromTk, null), new KeyValuePair<long, FootprintBar>(toTk, null));
                }
                catch { s_fpSetState = 2; return bars; }
            }
            return bars;
        }

        /// <summary>
        /// Adds up each level's [buy, sell, other] over all bars with keys in [fromBarTk, toBarTk].
        /// coveredBarTks lists every bar key found in the window, including bars with no levels;
        /// both results are null when the window holds no bars.
        /// </summary>
        internal Dictionary<long, double[]> FpGetRangeLevels(long intervalTicks, long fromBarTk, long toBarTk, out HashSet<long> coveredBarTks)
        {
            coveredBarTks = null;
            if (intervalTicks <= 0 || toBarTk < fromBarTk) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                Dictionary<long, double[]> m = null;
                foreach (var es in FpRange(d, fromBarTk, toBarTk))
                {
                    long bt = es.Key;
                    if (bt < fromBarTk) continue;
                    // Keys arrive in ascending order from the tape or the view, so the first key
                    // past the window ends the scan.
                    if (bt > toBarTk) break;
                    if (m == null) { m = new Dictionary<long, double[]>(256); coveredBarTks = new HashSet<long>(); }
                    coveredBarTks.Add(bt);
                    foreach (var kv in es.Value.barValues)
                    {
                        if (!m.TryGetValue(kv.Key, out double[] t)) { t = new double[3]; m[kv.Key] = t; }
                        t[0] += kv.Value[0]; t[1] += kv.Value[1];
                        if (kv.Value.Length > 2) t[2] += kv.Value[2];
                    }
                }
                return m;
            }
        }
        /// <summary>
        /// Per-bar copy of each level as a two-element [buy, sell] array; other volume is not
        /// included, and bars without levels are left out.
        /// </summary>
        internal Dictionary<long, Dictionary<long, double[]>> FpGetBarsLevels(long intervalTicks, long fromBarTk, long toBarTk)
        {
            if (intervalTicks <= 0 || toBarTk < fromBarTk) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                Dictionary<long, Dictionary<long, double[]>> m = null;
                foreach (var es in FpRange(d, fromBarTk, toBarTk))
                {
                    long bt = es.Key;
                    if (bt < fromBarTk) continue;
                    if (bt > toBarTk) break;
                    var bar = es.Value?.barValues;
                    if (bar == null || bar.Count == 0) continue;
                    var row = new Dictionary<long, double[]>(bar.Count);
                    foreach (var kv in bar) row[kv.Key] = new[] { kv.Value[0], kv.Value[1] };
                    (m ??= new Dictionary<long, Dictionary<long, double[]>>())[bt] = row;
                }
                return m;
            }
        }
        // Newest bar key in a tape.
        internal long FpNewestBarTk(long intervalTicks)
        {
            if (intervalTicks <= 0) return 0;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return 0;
                long newest = 0;
                // Enumeration is ascending, so the last key seen is the newest.
                foreach (long k in d.Keys) newest = k;
                return newest;
            }
        }
        // Per-bar [lowest level, highest level, last written level, rounded total volume].
        internal Dictionary<long, long[]> FpGetBarRanges(long intervalTicks, long fromBarTk, long toBarTk)
        {
            if (intervalTicks <= 0 || toBarTk < fromBarTk) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                Dictionary<long, long[]> m = null;
                foreach (var es in FpRange(d, fromBarTk, toBarTk))
                {
                    long bt = es.Key;
                    if (bt < fromBarTk) continue;
                    if (bt > toBarTk) break;
                    var bar = es.Value?.barValues;
                    if (bar == null || bar.Count == 0) continue;
                    long lo = long.MaxValue, hi = long.MinValue;
                    double sum = 0;
                    foreach (var kv in bar)
                    {
                        if (kv.Key < lo) lo = kv.Key;
                        if (kv.Key > hi) hi = kv.Key;
                        sum += kv.Value[0] + kv.Value[1] + (kv.Value.Length > 2 ? kv.Value[2] : 0);
                    }
                    // Guards a bar whose scan left lo above hi; with a non-empty level map this
                    // does not happen.
                    if (lo > hi) continue;
                    (m ??= new Dictionary<long, long[]>())[bt] = new[] { lo, hi, es.Value.lastBarTime, (long)Math.Round(sum) };
                }
                return m;
            }
        }

        // Per-bar [sum of price * volume, sum of volume] over the levels inside [pLo, pHi].
        internal Dictionary<long, double[]> FpGetBarRangePv(long intervalTicks, long fromBarTk, long toBarTk,
                                                            double tickSize, double pLo, double pHi)
        {
            // Returns per bar the pair from which a volume-weighted price over [pLo, pHi] follows
            // as pv / vp; bars with no volume inside the band are omitted.
            if (intervalTicks <= 0 || tickSize <= 0 || toBarTk < fromBarTk) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                Dictionary<long, double[]> m = null;
                foreach (var es in FpRange(d, fromBarTk, toBarTk))
                {
                    long bt = es.Key;
                    if (bt < fromBarTk) continue;
                    if (bt > toBarTk) break;
                    double pv = 0, vp = 0;
                    foreach (var kv in es.Value.barValues)
                    {
                        // Converts the level key back to a price; e.g. level 401 with tick 0.25 is
                        // 100.25, and the band check is done on that price, both ends included.
                        double p = kv.Key * tickSize;
                        if (p < pLo || p > pHi) continue;
                        double v = kv.Value[0] + kv.Value[1] + (kv.Value.Length > 2 ? kv.Value[2] : 0);
                        pv += p * v; vp += v;
                    }
                    if (vp > 0) (m ??= new Dictionary<long, double[]>(256))[bt] = new[] { pv, vp };
                }
                return m;
            }
        }

        // Per-bar list of (level key, total volume) in the tape's own level order.
        internal Dictionary<long, KeyValuePair<long, double>[]> FpGetBarRangeLevelVols(long intervalTicks,
                                                                                       long fromBarTk, long toBarTk)
        {
            if (intervalTicks <= 0 || toBarTk < fromBarTk) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d) || d.Count == 0) return null;
                Dictionary<long, KeyValuePair<long, double>[]> m = null;
                foreach (var es in FpRange(d, fromBarTk, toBarTk))
                {
                    long bt = es.Key;
                    if (bt < fromBarTk) continue;
                    if (bt > toBarTk) break;
                    // Unlike the other range readers, a null bar value here is not checked before
                    // barValues is read.
                    var bar = es.Value.barValues;
                    if (bar == null || bar.Count == 0) continue;
                    var arr = new KeyValuePair<long, double>[bar.Count];
                    int i = 0;
                    foreach (var c in bar) arr[i++] = new KeyValuePair<long, double>(c.Key, c.Value[0] + c.Value[1] + (c.Value.Length > 2 ? c.Value[2] : 0));
                    (m ??= new Dictionary<long, KeyValuePair<long, double>[]>(64))[bt] = arr;
                }
                return m;
            }
        }

        /// <summary>
        /// Needs the exact bar key, as produced by FpBarKeyOf for this interval; any other tick
        /// value finds nothing and returns null.
        /// </summary>
        internal List<LevelSnapshot2> FpGetBarLevels(long intervalTicks, long barTk, double tickSize)
        {
            if (intervalTicks <= 0 || tickSize <= 0) return null;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> d)) return null;
                if (!d.TryGetValue(barTk, out FootprintBar bar) || bar.barValues.Count == 0) return null;
                var list = new List<LevelSnapshot2>(bar.barValues.Count);
                // Level keys are turned back into prices; cells without an other column report
                // zero other volume.
                foreach (var kv in bar.barValues) list.Add(new LevelSnapshot2 { Price = kv.Key * tickSize, BuyVolume = kv.Value[0], SellVolume = kv.Value[1], OtherVolume = kv.Value.Length > 2 ? kv.Value[2] : 0 });
                return list;
            }
        }

        // Cold-open backfill: fills bars that have no footprint levels yet from the chart's own
        // volume analysis. Runs at most every 2s, scans up to 1200 bars and keeps at most
        // DOM_TAPE_N new bars per pass, and marks the interval complete once a full sweep finds
        // nothing missing.
        internal void FpVadBackfillPass(long intervalTicks)
        {
            if (!FootprintTickEngineEnabled || intervalTicks <= 0) return;
            HistoricalData hd = HistoricalData;
            int count = hd != null ? hd.Count : 0;
            // Index 0 from the end, the newest bar, is never scanned, so at least two chart bars
            // are needed.
            if (count < 2) return;
            // Completion is tied to the bar count, so the next chart bar starts a new sweep.
            if (_fpVadBfCompleteIv == intervalTicks && _fpVadBfCompleteBars == count) return;
            // No pass runs while _fpHtickIngestActive is set.
            if (_fpHtickIngestActive) return;
            if ((DateTime.UtcNow - _fpVadBfLastUtc).TotalSeconds < 2) return;
            _fpVadBfLastUtc = DateTime.UtcNow;

            double tick = 0;
            try { tick = Symbol?.TickSize ?? 0; } catch { }
            if (tick <= 0) return;

            // Bars that already have levels are noted now and skipped in the scan; the merge below
            // checks again under the lock because live prints may arrive in between.
            HashSet<long> filled = null;
            lock (_fpLock)
            {
                if (_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> tape) && tape.Count > 0)
                {
                    filled = new HashSet<long>();
                    foreach (var kv in tape) if (kv.Value.barValues.Count > 0) filled.Add(kv.Key);
                }
            }

            // Scans no deeper than FpCapBars, since older bars would be trimmed from the tape
            // anyway.
            int last = Math.Min(count - 1, FpCapBars(intervalTicks));
            // A cursor outside [1, last], e.g. after the chart lost bars, restarts the sweep at 1.
            int first = _fpVadBfCursor >= 1 && _fpVadBfCursor <= last ? _fpVadBfCursor : 1;
            if (first == 1) { _fpVadBfMissAcc = 0; _fpVadBfTrunc = false; }
            // Example: 3000 chart bars on a five-minute chart gives last = 2999; passes cover
            // 1..1200, 1201..2400 and 2401..2999, after which the cursor returns to 1.
            int end = Math.Min(last, first + 1200 - 1);
            var pending = new List<KeyValuePair<long, FootprintBar>>();
            int missed = 0;
            bool whole = true;

            for (int i = first; i <= end; i++)
            {
                // Hitting the per-pass limit marks the sweep as truncated, so it cannot be
                // declared complete even if nothing was missed.
                if (pending.Count >= DOM_TAPE_N) { whole = false; break; }
                HistoryItemBar item = null;
                try { item = hd[i, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                if (item == null) continue;
                long bk = FpBarKeyOf(item.TimeLeft.Ticks, intervalTicks);
                if (filled != null && filled.Contains(bk)) continue;

                VolumeAnalysisData va = null;
                try { va = item.VolumeAnalysisData; } catch { }
                // Bars whose volume analysis has no price levels count as missed, which keeps the
                // interval from being marked complete.
                if (va?.PriceLevels == null || va.PriceLevels.Count == 0) { missed++; continue; }

                var bar = new FootprintBar();
                try
                {
                    try
                    {
                        // Trade counts and delta extremes are copied from the total when
                        // available; a failure there still keeps the level data.
                        if (va.Total != null)
                        {
                            bar.buyTrades = va.Total.BuyTrades;
                            bar.sellTrades = va.Total.SellTrades;
                            bar.maxDelta = va.Total.MaxDelta;
                            bar.minDelta = va.Total.MinDelta;
                        }
                    }
                    catch { }
                    foreach (KeyValuePair<double, VolumeAnalysisItem> lv in va.PriceLevels)
                    {
                        VolumeAnalysisItem it = lv.Value;
                        if (it == null) continue;
                        double buy = it.BuyVolume, sell = it.SellVolume;
                        // Other volume is whatever the level's total has beyond buy and sell,
                        // clamped at zero; e.g. volume 10, buy 6, sell 5 gives 0.
                        double other = it.Volume - buy - sell;
                        if (other < 0) other = 0;
                        if (buy <= 0 && sell <= 0 && other <= 0) continue;
                        // Prices are rounded to whole ticks; two prices rounding to the same level
                        // are added into one cell.
                        long pt = (long)Math.Round(lv.Key / tick);
                        if (!bar.barValues.TryGetValue(pt, out double[] cell)) { cell = new double[3]; bar.barValues[pt] = cell; }
                        cell[0] += buy; cell[1] += sell; cell[2] += other;
                    }
                }
                catch { continue; }

                if (bar.barValues.Count == 0) missed++;
                else pending.Add(new KeyValuePair<long, FootprintBar>(bk, bar));
            }

            if (pending.Count > 0)
            {
                lock (_fpLock)
                {
                    if (!_fpByInterval.TryGetValue(intervalTicks, out SortedDictionary<long, FootprintBar> tape))
                    { tape = new SortedDictionary<long, FootprintBar>(); _fpByInterval[intervalTicks] = tape; }
                    foreach (var kv in pending)
                    {
                        // A bar that gained levels since the scan, from live ingest or another
                        // writer, is kept and the backfilled copy is discarded.
                        if (tape.TryGetValue(kv.Key, out FootprintBar cur) && cur.barValues.Count > 0) continue;
                        tape[kv.Key] = kv.Value;
                        _fpVadBfFilled++;
                    }
                    // Backfill may add many bars at once, so the oldest keys are trimmed until the
                    // tape is back within the cap.
                    while (tape.Count > FpCapBars(intervalTicks))
                    {
                        long oldest = 0; bool any = false;
                        foreach (long k in tape.Keys) { oldest = k; any = true; break; }
                        if (!any) break;
                        tape.Remove(oldest);
                    }
                }
            }

            _fpVadBfMissAcc += missed;
            if (!whole) _fpVadBfTrunc = true;
            if (end >= last)
            {
                // Complete only when every pass of this sweep found no missing bars and none
                // stopped early.
                if (_fpVadBfMissAcc == 0 && !_fpVadBfTrunc)
                {
                    _fpVadBfCompleteIv = intervalTicks;
                    _fpVadBfCompleteBars = count;
                }
                _fpVadBfCursor = 1;
            }
            else _fpVadBfCursor = end + 1;
        }

        // Starts a background repair of [fromUtc, toUtc] (widened by one bar before and two after),
        // limited to 12 hours and one repair at a time.
        internal void FpRepairGapRange(long intervalTicks, DateTime fromUtc, DateTime toUtc)
        {
            var job = new FootprintBackfillJob();
            job.Owner = this;
            job.IntervalTicks = intervalTicks;
            if (!FootprintTickEngineEnabled || job.IntervalTicks <= 0) return;
            if (_fpGapRepairRunning || toUtc <= fromUtc) return;
            job.HistorySymbol = Symbol;
            job.SymbolName = job.HistorySymbol?.Name;
            job.PriceStep = 0;
            try { job.PriceStep = job.HistorySymbol?.TickSize ?? 0; } catch { }
            if (string.IsNullOrEmpty(job.SymbolName) || job.HistorySymbol == null || job.PriceStep <= 0) return;
            // Widened by one bar before and two after the gap; e.g. hourly bars with zero offset
            // and a gap from 10:20 to 11:10 request 09:00 to 13:00, four hours.
            long fromTk = FpBarKeyOf(fromUtc.Ticks, job.IntervalTicks) - job.IntervalTicks;
            long toTk = FpBarKeyOf(toUtc.Ticks, job.IntervalTicks) + job.IntervalTicks * 2L;
            job.FromTime = new DateTime(fromTk, DateTimeKind.Utc);
            job.ToTime = new DateTime(toTk, DateTimeKind.Utc);
            // Windows longer than 12 hours after widening are refused.
            if ((job.ToTime - job.FromTime).TotalHours > 12) return;
            // This flag blocks any further repair request while it stays set.
            _fpGapRepairRunning = true;
            _fpGapRepairStatus = string.Format(Resources.TextResources.On(), job.FromTime);
            // The job runs on the thread pool, away from the caller.
            Task.Run(new Action(job.Run));
        }

        // Adds one trade to a local (not yet merged) bar: agg > 0 buy, agg < 0 sell, else other.
        private static void FpDeepWriteLocal(Dictionary<long, FootprintBar> d, long barTk, long pt, double vol, int agg)
        {
            // Caller owns d, so no lock is needed; unlike FpIngestLocked no trade counts or delta
            // are updated.
            if (!d.TryGetValue(barTk, out FootprintBar bar)) { bar = new FootprintBar(); d[barTk] = bar; }
            bar.lastBarTime = pt;
            if (!bar.barValues.TryGetValue(pt, out double[] cell)) { cell = new double[3]; bar.barValues[pt] = cell; }
            if (agg > 0) cell[0] += vol;
            else if (agg < 0) cell[1] += vol;
            else cell[2] += vol;
        }

        // Merges locally built bars into the tape (caller holds _fpLock). Bars inside
        // [safeFrom, safeTo) replace stored ones; elsewhere only a missing last level is healed.
        // Returns true when new bars were dropped because the tape is full.
        private bool FpDeepMergeLocked(long iv, Dictionary<long, FootprintBar> local, ref long healed, long safeFrom, long safeTo, ref long replaced)
        {
            if (!_fpByInterval.TryGetValue(iv, out SortedDictionary<long, FootprintBar> tape))
            { tape = new SortedDictionary<long, FootprintBar>(); _fpByInterval[iv] = tape; }
            bool capped = false;
            foreach (var kv in local)
            {
                // Only a stored bar that already has levels counts as existing; an empty
                // placeholder is treated like a missing bar.
                if (tape.TryGetValue(kv.Key, out FootprintBar cur) && cur.barValues.Count > 0)
                {
                    if (kv.Key >= safeFrom && kv.Key < safeTo && kv.Value.barValues.Count > 0)
                    {
                        double oldTot = 0, newTot = 0;
                        foreach (double[] v in cur.barValues.Values) oldTot += FpBucketVolumeTotal(v);
                        foreach (double[] v in kv.Value.barValues.Values) newTot += FpBucketVolumeTotal(v);
                        tape[kv.Key] = kv.Value;
                        // Counts a replacement only when total volume changes by more than max(1,
                        // 1% of the new total); e.g. old 500 and new 503 differ by 3, below the
                        // 5.03 threshold, so it is not counted.
                        if (Math.Abs(oldTot - newTot) > Math.Max(1, newTot * 0.01)) replaced++;
                    }
                    else if (cur.lastBarTime == long.MinValue && kv.Value.lastBarTime != long.MinValue)
                    {
                        cur.lastBarTime = kv.Value.lastBarTime;
                        healed++;
                    }
                }
                else
                {
                    if (kv.Value.barValues.Count == 0) continue;
                    // At the cap the new bar is skipped rather than evicting older ones, and the
                    // caller is told via the return value.
                    if (tape.Count >= FpCapBars(iv)) capped = true;
                    else tape[kv.Key] = kv.Value;
                }
            }
            return capped;
        }

        // Bar-key span whose fetched bars are complete: a leading partial bar is excluded unless the
        // data starts within two bars of the request, and the span ends after the last fetched bar.
        private void FpDeepSafeSpan(long iv, long reqFrom, long reqTo, long firstTk, long lastTk, out long safeFrom, out long safeTo)
        {
            // With no fetched data the span stays inverted (MaxValue, MinValue), so no key can
            // fall inside it in FpDeepMergeLocked.
            safeFrom = long.MaxValue;
            safeTo = long.MinValue;
            if (firstTk <= 0 || lastTk <= 0) return;
            // Example with hourly bars: a request from 09:00 whose data starts at 09:20 keeps
            // 09:00 as the start, but data starting at 12:10 moves the start to 13:00, skipping
            // the partial 12:00 bar.
            safeFrom = firstTk - reqFrom <= iv * 2L ? FpBarKeyOf(reqFrom, iv) : FpBarKeyOf(firstTk, iv) + iv;
            // Used as an exclusive end: the bar holding reqTo is excluded, and the span ends at
            // the bar after the last fetched one.
            safeTo = Math.Min(FpBarKeyOf(reqTo, iv), FpBarKeyOf(lastTk, iv) + iv);
        }
    }
}
