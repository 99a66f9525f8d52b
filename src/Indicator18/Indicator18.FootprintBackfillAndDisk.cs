/*
 * Builds, checks and keeps per-interval footprint data: tick history is folded into price-level
 * buckets, compared with chart bar volumes, backfilled by background jobs, and saved to and
 * reloaded from comma-separated files in the big-trade cache directory, with side files for
 * gap-retry state and no-data bars. In-memory bars and the sweep set are shared under _fpLock,
 * while disk bookkeeping sets and timestamps sit under _fpDiskLock; FpResetIfSymbolChanged clears
 * both when the symbol name changes. Saves, loads and backfills hand their work to job objects
 * started with Task.Run, and in-flight flags and time throttles skip calls that would overlap.
 * Separately, consecutive same-direction power-trade events are grouped into liquidity runs,
 * tagged with swing-sweep results and appended to a shared, capped list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Reads TICK1 history for [fromUtc, toUtc] and adds each trade's volume into `local`,
        /// keyed by its bar start for intervalTicks. If `localS` is given, the same trade also goes
        /// into that map, keyed by the fixed 3000000000-tick interval. firstTk and lastTk report
        /// the time of the first and last item read and stay 0 when nothing is read. Any failure
        /// ends the chunk silently, keeping whatever was written before it.
        /// </summary>
        private void FpDeepFetchChunk(Symbol symObj, double ts, long intervalTicks,
            DateTime fromUtc, DateTime toUtc,
            Dictionary<long, FootprintBar> local, Dictionary<long, FootprintBar> localS,
            out long firstTk, out long lastTk)
        {
            firstTk = 0L;
            lastTk = 0L;
            HistoricalData hist = null;
            try
            {
                hist = symObj.GetHistory(Period.TICK1, fromUtc, toUtc);
                int total = hist != null ? hist.Count : 0;
                for (int i = 0; i < total; i++)
                {
                    var it = hist[i, SeekOriginHistory.Begin];
                    if (it == null) continue;
                    long tkTicks = it.TimeLeft.Ticks;
                    // firstTk is set only once, by the first item, because 0 means it is still
                    // unset.
                    if (firstTk == 0L) firstTk = tkTicks;
                    lastTk = tkTicks;
                    double px = 0, vol = 0;
                    int signum = 0;
                    // Last-trade items carry the aggressor side: Buy gives +1, Sell gives -1, and
                    // anything else gives 0, which is left unsigned. Other item types only give
                    // price and volume through the indexer, so their trades stay unsigned.
                    if (it is HistoryItemLast hLast)
                    {
                        vol = hLast.Volume;
                        px  = hLast.Price;
                        try
                        {
                            signum = hLast.AggressorFlag == AggressorFlag.Buy ? 1 :
                                	 hLast.AggressorFlag == AggressorFlag.Sell ? -1 : 0;
                        }
                        catch { signum = 0; }
                    }
                    else
                    {
                        try { px  = (double)it[PriceType.Last]; } catch { }
                        try { vol = (double)it[PriceType.Volume]; } catch { }
                    }
                    // Trades without a positive price and a positive volume are dropped, so failed
                    // indexer reads never reach the buckets.
                    if (px <= 0 || vol <= 0) continue;
                    // The price level key is the price in whole ticks, e.g. price 100.25 with tick
                    // size 0.25 gives key 401.
                    long lvKey = (long)Math.Round(px / ts);
                    FpDeepWriteLocal(local,  FpBarKeyOf(tkTicks, intervalTicks), lvKey, vol, signum);
                    if (localS != null)
                        FpDeepWriteLocal(localS, FpBarKeyOf(tkTicks, 3000000000L), lvKey, vol, signum);
                }
            }
            catch { }
            finally
            {
                // The history object is disposed even when reading throws.
                try { if (hist != null) hist.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Returns the UTC dates, ascending and without repeats, whose closed chart bars disagree
        /// by more than 10% with the footprint volume held in memory. It checks in two ways. The
        /// first compares each bar with its own footprint bar. The second uses the fixed
        /// 3000000000-tick footprint map: when iv is a multiple of that interval, the covering
        /// sub-bars are summed; when iv divides it, chart bar volumes are summed per fixed-interval
        /// bucket. An empty list means nothing could be checked or nothing differed.
        /// </summary>
        private List<DateTime> FpDetectDirtyDays(long iv)
        {
            var dirty = new List<DateTime>();
            var hist = HistoricalData;
            if (hist == null) return dirty;
            int n = 0;
            try { n = hist.Count; } catch { }
            if (n < 3) return dirty;
            long nowTicks = DateTime.UtcNow.Ticks;
            var dirtySet  = new SortedSet<long>();
            // Exactly one of the two modes can hold, or neither; for iv equal to 3000000000 both
            // are false and only the per-bar check runs.
            bool useWdelta = iv > 3000000000L && (iv % 3000000000L) == 0;
            bool useWcheck = iv < 3000000000L && (3000000000L % iv) == 0;
            var wAgg = useWcheck ? new Dictionary<long, double[]>() : null; // wkKey → [barVolume, barCount]
            lock (_fpLock)
            {
                _fpByInterval.TryGetValue(iv, out var local);
                _fpByInterval.TryGetValue(3000000000L, out var localW);
                if (local == null && localW == null) return dirty;
                // Starts at offset 1 from the end, so the newest bar is never checked.
                for (int i = 1; i < n; i++)
                {
                    HistoryItemBar b = null;
                    try { b = hist[i, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                    if (b == null) continue;
                    double barVol = 0.0;
                    try { barVol = b.Volume; } catch { }
                    if (barVol <= 0.0) continue;
                    long barTk = b.TimeLeft.Ticks;
                    // Skips bars whose start is not on an iv boundary, since their footprint key
                    // would not match the bar time.
                    if (FpBarKeyOf(barTk, iv) != barTk) continue;
                    // Bars that have not closed yet (start + iv after now) are skipped because
                    // their volume is still growing.
                    if (barTk + iv > nowTicks) continue;
                    bool dirtyBar = false;
                    if (local != null && local.TryGetValue(barTk, out var bar) && bar.barValues.Count > 0)
                    {
                        double fpSum = 0.0;
                        foreach (var lv in bar.barValues.Values) fpSum += FpBucketVolumeTotal(lv);
                        // The tolerance is 10% of the chart volume, e.g. barVol 1000 with fpSum
                        // 880 differs by 120 > 100 and marks the bar's day dirty.
                        if (Math.Abs(fpSum - barVol) > barVol * 0.10) dirtyBar = true;
                    }
                    if (!dirtyBar && useWdelta && localW != null)
                    {
                        double wSum = 0.0; bool wExists = false;
                        for (long off = barTk; off < barTk + iv; off += 3000000000L)
                        {
                            if (localW.TryGetValue(off, out var weekBar) && weekBar.barValues.Count > 0)
                            {
                                wExists = true;
                                foreach (var lv in weekBar.barValues.Values) wSum += FpBucketVolumeTotal(lv);
                            }
                        }
                        if (wExists && Math.Abs(wSum - barVol) > barVol * 0.10) dirtyBar = true;
                    }
                    if (useWcheck)
                    {
                        long wkKey = FpBarKeyOf(barTk, 3000000000L);
                        // Each slot holds [summed chart volume, number of chart bars] for one
                        // fixed-interval bucket.
                        if (!wAgg.TryGetValue(wkKey, out var agg)) { agg = new double[2]; wAgg[wkKey] = agg; } // [barVolume, barCount]
                        agg[0] += barVol; agg[1] += 1.0;
                    }
                    if (dirtyBar)
                    {
                        dirtySet.Add(new DateTime(barTk, DateTimeKind.Utc).Date.Ticks);
                    }
                }
                if (useWcheck && localW != null)
                {
                    // Number of chart bars one fixed-interval bucket should contain, e.g. iv =
                    // 600000000 gives 5. Buckets with fewer counted bars are partial and are
                    // skipped.
                    double expectedBars = (double)3000000000L / iv;
                    foreach (var kv in wAgg)
                    {
                        if (kv.Value[1] < expectedBars) continue;
                        if (!localW.TryGetValue(kv.Key, out var weekBar) || weekBar.barValues.Count == 0) continue;
                        double wSum = 0.0;
                        foreach (var lv in weekBar.barValues.Values) wSum += FpBucketVolumeTotal(lv);
                        if (Math.Abs(wSum - kv.Value[0]) > kv.Value[0] * 0.10) dirtySet.Add(new DateTime(kv.Key, DateTimeKind.Utc).Date.Ticks);
                    }
                }
            }
            foreach (long dt in dirtySet) dirty.Add(new DateTime(dt, DateTimeKind.Utc));
            return dirty;
        }

        /// <summary>
        /// Decides whether and how to start a background tick backfill for one interval. Live mode
        /// fills from the newest footprint bar up to now when memory is below its cap and that bar
        /// is at least 2 hours old. Tail repair fills from the oldest chart bar up to the oldest
        /// footprint bar when that gap is at least 6 hours. If neither applies, a one-time
        /// dirty-day sweep per interval runs, and a job starts only when it finds days to refetch.
        /// Otherwise only _fpDeepBfStatus is updated.
        /// </summary>
        internal void FpKickDeepTickBackfill(long intervalTicks)
        {
            if (!(FootprintTickEngineEnabled && FootprintDeepTickBackfillEnabled) || intervalTicks <= 0L) return;
            // Stops while a job is flagged as running or before the next allowed kick time.
            if (_fpDeepBfRunning || DateTime.UtcNow < _fpDeepBfNextKickUtc) return;
            var hist = HistoricalData;
            if (hist == null || hist.Count < 3) return;
            DateTime curBarTime;
            try
            {
                // Offset Count-1 counted from the end is the oldest loaded chart bar; this is the
                // earliest time a fill can reach back to.
                if (!(hist[hist.Count - 1, SeekOriginHistory.End] is HistoryItemBar curBar)) return;
                curBarTime = curBar.TimeLeft;
            }
            catch { return; }
            long curMinTk = 0L, curMaxTk = 0L;
            int memBarCount = 0;
            lock (_fpLock)
            {
                if (_fpByInterval.TryGetValue(intervalTicks, out var local) && local.Count > 0)
                {
                    memBarCount = local.Count;
                    // curMinTk and curMaxTk are the first and last keys in the collection's
                    // enumeration order.
                    foreach (var k in local.Keys) { curMinTk = k; break; }
                    foreach (var k in local.Keys) curMaxTk = k;
                }
            }
            bool isCapacityFull = memBarCount >= FpCapBars(intervalTicks);
            // With no footprint bars in memory, the upper bound falls back to 24 hours ago, and
            // freshHours stays 0, so live mode cannot be chosen.
            var toUtc = curMinTk > 0L ? new DateTime(curMinTk, DateTimeKind.Utc) : DateTime.UtcNow.AddHours(-24.0);
            var dataEnd = curMaxTk > 0L ? new DateTime(curMaxTk, DateTimeKind.Utc) : DateTime.MinValue;
            double freshHours = dataEnd > DateTime.MinValue ? (DateTime.UtcNow - dataEnd).TotalHours : 0.0;
            bool isLiveMode = !isCapacityFull && freshHours >= 2.0;
            bool needsTailRepair = !isCapacityFull && (toUtc - curBarTime).TotalHours >= 6.0;
            List<DateTime> fpDirtyDays = null;
            if (!isLiveMode && !needsTailRepair)
            {
                bool alreadySwept;
                lock (_fpLock) { alreadySwept = _fpDeepSweepDone.Contains(intervalTicks); }
                // Once an interval has been swept with no dirty days found, later calls only
                // refresh the status: Active when at the cap, Complete otherwise.
                if (alreadySwept) { _fpDeepBfStatus = isCapacityFull ? "Active" : "Complete"; return; }
                fpDirtyDays = FpDetectDirtyDays(intervalTicks);
                if (fpDirtyDays.Count == 0) { lock (_fpLock) { _fpDeepSweepDone.Add(intervalTicks); } _fpDeepBfStatus = isCapacityFull ? "Active" : "Complete"; return; }
            }
            string sym = Symbol?.Name;
            Symbol symObj = Symbol;
            double ts = 0.0;
            try { ts = Symbol?.TickSize ?? 0.0; } catch { }
            // A backfill needs a symbol name, the Symbol object and a positive tick size for the
            // price level keys; without them nothing starts and the flags stay unchanged.
            if (string.IsNullOrEmpty(sym) || symObj == null || ts <= 0.0) return;
            _fpDeepBfRunning = true;
            // The running flag and the next kick time are set before the job starts, so calls
            // arriving meanwhile return early at the guard above.
            _fpDeepBfNextKickUtc = DateTime.UtcNow.AddMinutes(ModeTransitionDelta);
            DateTime stopAt = isLiveMode ? DateTime.UtcNow : toUtc;
            DateTime fetchFrom = isLiveMode ? dataEnd : curBarTime;
            string liveStatus = isLiveMode ? FpDeepBfLiveStatus() : FpDeepBfFullStatus();
            var job = new DeepBackfillJob
            {
                Owner = this,
                IntervalTicks = intervalTicks,
                Times = fpDirtyDays,
                SymbolName = sym,
                TargetSymbol = symObj,
                PriceStep = ts,
                SkipCoverageCheck = isLiveMode,
                CursorTime = stopAt,
                StartTime = fetchFrom,
                DisplayName = liveStatus
            };
            // The job is not awaited; this method returns before any fetch happens.
            _ = Task.Run(new Action(job.Run));
        }

        /// <summary>
        /// Clears all footprint memory, sweep marks, disk bookkeeping, gap-repair state and no-data
        /// sets when the symbol name differs from the one last stored. It returns true only when a
        /// previous symbol existed, so the very first assignment returns false and does not count
        /// as a reset. An empty or missing symbol name changes nothing.
        /// </summary>
        private bool FpResetIfSymbolChanged()
        {
            if (!FootprintTickEngineEnabled) return false;
            string sym = Symbol?.Name;
            if (string.IsNullOrEmpty(sym)) return false;
            if (string.Equals(sym, _fpSymbol, StringComparison.Ordinal)) return false;
            bool wasSet = _fpSymbol != null;
            _fpSymbol = sym;
            lock (_fpLock) { _fpByInterval.Clear(); _fpDeepSweepDone.Clear(); }
            lock (_fpDiskLock)
            {
                _fpDiskLoaded.Clear(); _fpDiskHit.Clear(); _fpLastSaveUtcByIv.Clear();
            }
            _fpBackfilledInterval = 0L;
            lock (_fpDiskLock) { _fpDiskBarCount.Clear(); }
            _fpVadBfCompleteIv = 0L; _fpVadBfCompleteBars = 0;
            if (wasSet) _fpSymResetCount++;
            _fpNoDataBars = null; _fpNoDataSeed = null;
            _fpGapRepairKey = 0L; _fpGapRepairTries = 0;
            return wasSet;
        }
        /// <summary>
        /// Counts distinct bar keys in the interval's bar file by parsing the text before the first
        /// comma on each line. Lines with no comma, with a comma first, or with an unparsable key
        /// are ignored. A missing file, no symbol or any read error gives 0.
        /// </summary>
        private int FpCountBarsOnDisk(long intervalTicks)
        {
            try
            {
                string sym = Symbol?.Name;
                if (string.IsNullOrEmpty(sym)) return 0;
                var inv = CultureInfo.InvariantCulture;
                string fpDir = BigTradeCacheDir();
                string path = Path.Combine(fpDir, SafeFileName(sym) + Resources.TextResources.OQ() + intervalTicks.ToString(inv) + Resources.TextResources.jI());
                if (!File.Exists(path)) return 0;
                var seen = new HashSet<long>();
                using (var sr = new StreamReader(path))
                {
                    string ln;
                    while ((ln = sr.ReadLine()) != null)
                    {
                        int c = ln.IndexOf(',');
                        if (c <= 0) continue;
                        if (long.TryParse(ln.Substring(0, c), NumberStyles.Integer, inv, out long tk)) seen.Add(tk);
                    }
                }
                return seen.Count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Tries File.Replace, or File.Move when the target does not exist yet. If that throws, it
        /// deletes the target and moves the temp file in its place; exceptions from this second
        /// path reach the caller.
        /// </summary>
        private static void FpAtomicReplace(string tmp, string path)
        {
            try { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); return; }
            catch { }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Flattens the interval's in-memory footprint into parallel row lists and hands them to a
        /// background CSV write job. Calls are skipped while another save is in flight or a disk
        /// load for this interval is running. When throttle is set, calls are also skipped within
        /// ModeInactiveThreshold seconds of the last save. If the disk holds more bars than memory
        /// and memory is below its cap, nothing is written. Instead a reload is forced, at most
        /// every 120 seconds per interval, so a shorter memory set does not overwrite the larger
        /// file.
        /// </summary>
        private void FpSaveToDisk(long intervalTicks, bool throttle)
        {
            if (!FootprintTickEngineEnabled || intervalTicks <= 0L) return;
            string sym = Symbol?.Name;
            if (string.IsNullOrEmpty(sym)) return;
            if (Volatile.Read(ref _fpSaveIoInFlight) > 0) return;
            if (throttle)
            {
                lock (_fpDiskLock)
                {
                    if (_fpLastSaveUtcByIv.TryGetValue(intervalTicks, out var last) &&
                        (DateTime.UtcNow - last).TotalSeconds < ModeInactiveThreshold) return;
                }
            }
            lock (_fpDiskLock) { if (_fpDiskLoadInFlight.Contains(intervalTicks)) return; }
            int memBarCount, diskBarCount;
            lock (_fpLock) { memBarCount = _fpByInterval.TryGetValue(intervalTicks, out var loc) ? loc.Count : 0; }
            lock (_fpDiskLock) { _fpDiskBarCount.TryGetValue(intervalTicks, out diskBarCount); }
            // A stored count of 0 means unknown, so the file is scanned once and the result is
            // cached when positive.
            if (diskBarCount <= 0)
            {
                diskBarCount = FpCountBarsOnDisk(intervalTicks);
                if (diskBarCount > 0) lock (_fpDiskLock) { _fpDiskBarCount[intervalTicks] = diskBarCount; }
            }
            if (diskBarCount > 0 && memBarCount < diskBarCount && memBarCount < FpCapBars(intervalTicks))
            {
                // e.g. memory 200 and disk 500 with cap 1000 gives the status Reload: memory 200 <
                // disk 500 bars.
                _fpDeepBfStatus = FpGapStatusTag() + memBarCount + FpGapStatusCapPivot() + diskBarCount + FpGapStatusSuffix();
                bool fpReload = false;
                lock (_fpDiskLock)
                {
                    if (!_fpShrinkReloadUtc.TryGetValue(intervalTicks, out var last) ||
                        (DateTime.UtcNow - last).TotalSeconds >= 120.0)
                    {
                        _fpShrinkReloadUtc[intervalTicks] = DateTime.UtcNow;
                        // Clearing the loaded mark is required, because FpLoadFromDisk returns at
                        // once for intervals already marked loaded.
                        _fpDiskLoaded.Remove(intervalTicks);
                        fpReload = true;
                    }
                }
                if (fpReload)
                {
                    try { FpLoadFromDisk(intervalTicks); } catch { }
                }
                return;
            }
            long _t0 = Stopwatch.GetTimestamp();
            _fpSaveDiagStartTicks = DateTime.UtcNow.Ticks;
            var tks = new List<long>();
            var lvKs = new List<long>();
            var vols = new List<double>();
            var fAgg = new List<double>();
            var polS = new List<double>();
            int barCount;
            lock (_fpLock)
            {
                if (!_fpByInterval.TryGetValue(intervalTicks, out var local) || local.Count == 0) return;
                barCount = local.Count;
                foreach (var kv in local)
                {
                    // Rows with the three lowest long keys are not price levels: MinValue holds
                    // buy, sell and other trades, MinValue+1 holds max and min delta, and
                    // MinValue+2 holds lastBarTime. Each is written only when its values are
                    // non-default. Every other row is one price level with its first two values
                    // and a third value, or 0 if the level has fewer than three.
                    if (kv.Value.buyTrades > 0.0 || kv.Value.sellTrades > 0.0) { tks.Add(kv.Key); lvKs.Add(long.MinValue); vols.Add(kv.Value.buyTrades); fAgg.Add(kv.Value.sellTrades); polS.Add(kv.Value.otherTrades); }
                    if (kv.Value.maxDelta != 0.0 || kv.Value.minDelta != 0.0) { tks.Add(kv.Key); lvKs.Add(long.MinValue + 1L); vols.Add(kv.Value.maxDelta); fAgg.Add(kv.Value.minDelta); polS.Add(0.0); }
                    if (kv.Value.lastBarTime != long.MinValue) { tks.Add(kv.Key); lvKs.Add(long.MinValue + 2L); vols.Add((double)kv.Value.lastBarTime); fAgg.Add(0.0); polS.Add(0.0); }
                    foreach (var lv in kv.Value.barValues) { tks.Add(kv.Key); lvKs.Add(lv.Key); vols.Add(lv.Value[0]); fAgg.Add(lv.Value[1]); polS.Add(lv.Value.Length > 2 ? lv.Value[2] : 0.0); }
                }
            }
            _fpSaveDiagSnapMs = (Stopwatch.GetTimestamp() - _t0) * 1000.0 / Stopwatch.Frequency;
            _fpSaveDiagRows = tks.Count;
            if (tks.Count == 0) return;
            // The save time and the disk bar count are recorded before the write runs, so the
            // throttle and the shrink check above already see this save.
            lock (_fpDiskLock) { _fpLastSaveUtcByIv[intervalTicks] = DateTime.UtcNow; }
            lock (_fpDiskLock) { _fpDiskBarCount[intervalTicks] = barCount; }
            // The in-flight counter is raised before the job starts, so a save arriving now
            // returns at the check at the top.
            Interlocked.Increment(ref _fpSaveIoInFlight);
            var job = new BigTradeCsvWriteJob
            {
                Owner = this,
                IntervalKey = intervalTicks,
                SymbolKey = sym,
                Times = tks,
                Sizes = lvKs,
                Prices = vols,
                Deltas = fAgg,
                Weights = polS
            };
            _ = Task.Run(new Action(job.Run));
        }

        /// <summary>
        /// Numbers are written in the given culture; doubles in round-trip form. The buffer is
        /// not used (net48 has no span formatting).
        /// </summary>
        private static void FpWNum(TextWriter w, long v, Span<char> b, IFormatProvider inv)  { w.Write(v.ToString(inv)); }
        private static void FpWNum(TextWriter w, double v, Span<char> b, IFormatProvider inv) { w.Write(v.ToString("R", inv)); }
        // Side files next to the bar cache: the gap-retry note and the no-data bar list.
        private static string FpGapTryExt(string iv) => "_fpgap_" + iv + ".txt";
        private static string FpNoDataExt(string iv) => "_fpnodata_" + iv + ".txt";
        private static string FpDeepBfLiveStatus() => "Live";
        private static string FpDeepBfFullStatus() => "Full";
        private static string FpGapStatusTag() => "Reload: memory ";
        private static string FpGapStatusCapPivot() => " < disk ";
        private static string FpGapStatusSuffix() => " bars";
        /// <summary>
        /// Side file for the gap-retry note, in the same cache directory as the bar file, named
        /// after the sanitized symbol and the interval in invariant digits.
        /// </summary>
        private string FpGapTryPath(string symbol, long intervalTicks)
        {
            var inv = CultureInfo.InvariantCulture;
            return Path.Combine(BigTradeCacheDir(),    SafeFileName(symbol) + FpGapTryExt(intervalTicks.ToString(inv)));
        }
        /// <summary>
        /// Writes the gap key and try count in the background; a gap key of 0 is treated as nothing
        /// to save.
        /// </summary>
        internal void FpSaveGapTry(long intervalTicks, long gapKey, int tries)
        {
            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol) || intervalTicks <= 0L || gapKey == 0L) return;
            var job = new GapFileWriteJob { Owner = this, IntervalKey = intervalTicks, Value = gapKey, Count = tries, SymbolName = symbol };
            _ = Task.Run(new Action(job.Run));
        }
        /// <summary>
        /// Restores _fpGapRepairKey and _fpGapRepairTries from the side file. The first two
        /// separated fields must parse to a non-zero key and a positive count, and the count is
        /// capped at 10, e.g. a stored 25 becomes 10. A missing or malformed file leaves both
        /// fields unchanged.
        /// </summary>
        private void FpLoadGapTry(long intervalTicks)
        {
            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol) || intervalTicks <= 0L) return;
            try
            {
                string path = FpGapTryPath(symbol, intervalTicks);
                if (!File.Exists(path)) return;
                string[] parts = File.ReadAllText(path).Split(new[] { Resources.TextResources.aT() }, StringSplitOptions.None);

                if (parts.Length < 2) return;
                var inv = CultureInfo.InvariantCulture;
                if (long.TryParse(parts[0], NumberStyles.Integer, inv, out long gapKey) && int.TryParse(parts[1], NumberStyles.Integer, inv, out int tries) && gapKey != 0L && tries > 0)
                {
                    _fpGapRepairKey   = gapKey;
                    _fpGapRepairTries = Math.Max(0, Math.Min(10, tries));
                }
            }
            catch { }
        }
        private string FpNoDataPath(string symbol, long intervalTicks)
        {
            var inv = CultureInfo.InvariantCulture;
            return Path.Combine(BigTradeCacheDir(),    SafeFileName(symbol) + FpNoDataExt(intervalTicks.ToString(inv)));
        }
        /// <summary>
        /// The set is copied into a new list before the background job starts, so later changes to
        /// the caller's set do not reach the write.
        /// </summary>
        internal void FpSaveNoDataToDisk(long intervalTicks, HashSet<long> keys)
        {
            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol) || intervalTicks <= 0L) return;
            if (keys == null) return;
            var job = new NoDataSaveJob { Owner = this, IntervalKey = intervalTicks, SymbolName = symbol, Times = new List<long>(keys) };
            _ = Task.Run(new Action(job.Run));
        }
        /// <summary>
        /// Reads one bar key per line and skips lines that do not parse. _fpNoDataSeed and
        /// _fpNoDataBars then refer to the same set instance. An empty or missing file leaves both
        /// fields as they were.
        /// </summary>
        private void FpLoadNoDataFromDisk(long intervalTicks)
        {
            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol) || intervalTicks <= 0L) return;
            try
            {
                string path = FpNoDataPath(symbol, intervalTicks);
                if (!File.Exists(path)) return;
                var keys = new HashSet<long>();
                foreach (string line in File.ReadAllLines(path))
                    if (long.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out long k))
                        keys.Add(k);
                if (keys.Count > 0) { _fpNoDataSeed = keys; _fpNoDataBars = keys; }
            }
            catch { }
        }

        /// <summary>
        /// Starts a background load of the interval's bar file, after first reading the no-data and
        /// gap-retry side files on this thread. The in-flight mark is added under the lock before
        /// any other work, so a second call for the same interval returns at once. It is removed
        /// here only when there is no symbol name.
        /// </summary>
        private void FpLoadFromDisk(long intervalTicks)
        {
            if (!FootprintTickEngineEnabled || intervalTicks <= 0L) return;
            lock (_fpDiskLock)
            {
                if (_fpDiskLoaded.Contains(intervalTicks) || _fpDiskLoadInFlight.Contains(intervalTicks)) return;
                _fpDiskLoadInFlight.Add(intervalTicks);
            }
            string sym = Symbol?.Name;
            if (string.IsNullOrEmpty(sym)) { lock (_fpDiskLock) { _fpDiskLoadInFlight.Remove(intervalTicks); } return; }
            try { FpLoadNoDataFromDisk(intervalTicks); } catch { }
            try { FpLoadGapTry(intervalTicks); } catch { }
            var job = new DiskLoadJob { Interval = intervalTicks, Owner = this, Symbol = sym };
            _ = Task.Run(new Action(job.LoadFromDisk));
        }

        /// <summary>
        /// Inputs for liquidity-run detection; DetectLiquidityRuns clamps each one again at use, so
        /// values outside these ranges are also bounded there.
        /// </summary>
        [InputParameter("Liquidity run: min trades", 2245, 2, 100, 1, 0)] public int LiquidityRunMinTrades = 4;
        [InputParameter("Liquidity run: min price levels", 2246, 1, 50, 1, 0)] public int LiquidityRunMinLevels = 3;
        [InputParameter("Liquidity run: max window (sec)", 2247, 5, 600, 1, 0)] public double LiquidityRunMaxWindowSec = 30;
        [InputParameter("Liquidity run: max gap between trades (sec)", 2248, 1, 120, 1, 0)] public double LiquidityRunMaxGapSec = 5;
        [InputParameter("Liquidity run: lookback big trades", 2249, 100, 50000, 100, 0)] public int LiquidityRunLookbackEvents = 2000;
        [InputParameter("Liquidity run: require swing sweep", 2250)] public bool LiquidityRunRequireSweep = false;
        [InputParameter("Liquidity run: swing lookback bars", 2251, 3, 500, 1, 0)] public int LiquidityRunSwingLookbackBars = 20;
        [InputParameter("Liquidity run: max sweep overshoot (ticks, 0=off)", 2252, 0, 100, 1, 0)] public int LiquidityRunMaxOvershootTicks = 0;
        /// <summary>
        /// Key under which each detected run is recorded as a hit with the quality monitor.
        /// </summary>
        private static string LrCalibrationKey() => "LiquidityRun";

        /// <summary>
        /// Size of the static run list, which all indicator instances share under _lrLock.
        /// </summary>
        public static int LiquidityRunEventCount
        {
            get
            {
                lock (_lrLock) { return _liquidityRuns.Count; }
            }
        }

        /// <summary>
        /// Groups the most recent power-trade events for this symbol into runs: neighbouring events
        /// with the same sign of Count and no more than maxGapSec between them. Each group that
        /// passes EvaluateLiquidityRun is tagged with whether it swept the recent swing high or
        /// low. Runs that end after the last emitted run are appended to the shared list.
        /// </summary>
        internal void DetectLiquidityRuns()
        {
            if (!IsModuleActive(LiquidityRunEnabled, global::Trading.ComponentRegistry.ComponentRule.Level3)) return;
            // Falls back to a tick size of 0.01 when the symbol is missing or reports none.
            double tickSize = 0.01;
            try { if (Symbol != null && Symbol.TickSize > 0.0) tickSize = Symbol.TickSize; } catch { }
            if (tickSize <= 0.0) return;
            int minTrades = Math.Max(2, LiquidityRunMinTrades);
            int minLevels = Math.Max(1, LiquidityRunMinLevels);
            double maxWindowSec = Math.Max(5, LiquidityRunMaxWindowSec);
            double maxGapSec = Math.Max(1, LiquidityRunMaxGapSec);
            int lookbackEvents = Math.Max(100, Math.Min(50000, LiquidityRunLookbackEvents));
            bool requireSweep = LiquidityRunRequireSweep;
            double swingHigh = double.MinValue;
            double swingLow = double.MaxValue;
            bool hasSwing = false;
            try
            {
                int swingBars = Math.Max(3, Math.Min(500, LiquidityRunSwingLookbackBars));
                var hist = HistoricalData;
                int histCount = hist != null ? hist.Count : 0;
                // The swing range covers offsets 2 to 1+swingBars from the end, skipping the two
                // newest bars. For example, swingBars 20 scans offsets 2..21, or fewer if history
                // is shorter.
                for (int i = 2; i <= 1 + swingBars && i < histCount; i++)
                {
                    if (!(hist[i, SeekOriginHistory.End] is HistoryItemBar bar)) continue;
                    if (bar.High > swingHigh) swingHigh = bar.High;
                    if (bar.Low < swingLow) swingLow = bar.Low;
                    hasSwing = true;
                }
            }
            catch { hasSwing = false; }
            var events = new List<PowerTradeEvent>();
            string symbolName = Symbol?.Name;
            lock (_powerTradeLock)
            {
                int total = _powerTradeEvents.Count;
                for (int k = Math.Max(0, total - lookbackEvents); k < total; k++)
                {
                    var ev = _powerTradeEvents[k];
                    // Events with Count 0 have no direction and are skipped, as are events for
                    // other symbols.
                    if (ev.Count != 0 && ev.Label == symbolName) events.Add(ev);
                }
            }
            int n = events.Count;
            if (n < minTrades) return;
            var runs = new List<global::App.Planning.OrderInfo>();
            int start = 0;
            while (start < n)
            {
                int dir = events[start].Count > 0 ? 1 : -1;
                int end = start;
                while (end + 1 < n && (events[end + 1].Count > 0 ? 1 : -1) == dir &&
                       (events[end + 1].Time - events[end].Time).TotalSeconds <= maxGapSec)
                    end++;
                // The last group, which reaches the newest event, is not evaluated on this pass.
                if (end + 1 < n)
                {
                    var run = EvaluateLiquidityRun(events, start, end, dir, tickSize, minTrades, minLevels, maxWindowSec);
                    if (run != null)
                    {
                        bool swept;
                        double sweptLevel;
                        double overshootTicks = 0.0;
                        if (dir > 0)
                        {
                            // A buy run sweeps when its highest mid (TakeProfit) is above the
                            // swing high. With a swing high of 100.00, a high of 100.05 and tick
                            // size 0.01, the overshoot is 5 ticks. A sell run uses its lowest mid
                            // (Pnl) against the swing low.
                            swept = hasSwing && run.TakeProfit > swingHigh;
                            sweptLevel = swingHigh;
                            if (swept) overshootTicks = (run.TakeProfit - swingHigh) / tickSize;
                        }
                        else
                        {
                            swept = hasSwing && run.Pnl < swingLow;
                            sweptLevel = swingLow;
                            if (swept) overshootTicks = (swingLow - run.Pnl) / tickSize;
                        }
                        // Sweep results are stored in IsFilled (swept), Commission (swing level,
                        // or 0 with no swing) and Swap (overshoot in ticks, never negative).
                        run.IsFilled = swept;
                        run.Commission = hasSwing ? sweptLevel : 0.0;
                        run.Swap = Math.Max(0.0, overshootTicks);
                        if (requireSweep && !swept) run = null;
                        int maxOvershoot = LiquidityRunMaxOvershootTicks;
                        if (run != null && maxOvershoot > 0 && run.Swap > maxOvershoot) run = null;
                    }
                    // Runs ending at or before the last emitted end time were already added on an
                    // earlier pass and are skipped.
                    if (run != null && run.CloseTime > _lrLastEmittedEndUtc) runs.Add(run);
                }
                start = end + 1;
            }
            if (runs.Count == 0) return;
            lock (_lrLock)
            {
                foreach (var run in runs)
                {
                    run.Comment = Symbol?.Name;
                    _liquidityRuns.Add(run);
                    if (run.CloseTime > _lrLastEmittedEndUtc) _lrLastEmittedEndUtc = run.CloseTime;
                }
                // Keeps only the newest 100000 runs by dropping the oldest.
                if (_liquidityRuns.Count > 100000) _liquidityRuns.RemoveRange(0, _liquidityRuns.Count - 100000);
            }
            if (CalibrationAdvisorEnabled)
            {
                try
                {
                    for (int k = 0; k < runs.Count; k++) global::App.Planning.QualityMonitor.RecordHit(LrCalibrationKey());
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a run from events i..j or returns null. It needs at least minTrades events within
        /// maxWindow seconds, and a net mid-price move in the run's direction of at least minLevels
        /// ticks. Mid price is the average of Total and Minimum. For example, a mid moving from
        /// 100.00 to 100.04 with tick 0.01 gives 4 levels, which passes minLevels 3.
        /// </summary>
        private static global::App.Planning.OrderInfo EvaluateLiquidityRun(List<PowerTradeEvent> ev, int i, int j, int dir, double tickSize, int minTrades, int minLevels, double maxWindow)
        {
            int trades = j - i + 1;
            if (trades < minTrades) return null;
            double startPrice = (ev[i].Total + ev[i].Minimum) * 0.5;
            double endPrice = (ev[j].Total + ev[j].Minimum) * 0.5;
            double spanSec = (ev[j].Time - ev[i].Time).TotalSeconds;
            if (spanSec > maxWindow) return null;
            double move = endPrice - startPrice;
            bool directional = (dir > 0 && move > 0.0) || (dir < 0 && move < 0.0);
            if (!directional) return null;
            int levels = (int)Math.Round(Math.Abs(move) / tickSize);
            if (levels < minLevels) return null;
            double volume = 0.0;
            double high = double.MinValue;
            double low = double.MaxValue;
            for (int k = i; k <= j; k++)
            {
                // Per-event volume is Delta4 when positive, otherwise Maximum.
                volume += ev[k].Delta4 > 0.0 ? ev[k].Delta4 : ev[k].Maximum;
                double mid = (ev[k].Total + ev[k].Minimum) * 0.5;
                if (mid > high) high = mid;
                if (mid < low) low = mid;
            }
            return new global::App.Planning.OrderInfo
            {
                // Result fields: Quantity holds direction, Leverage the event count, Side the
                // levels moved, StopLoss the summed volume, and TakeProfit and Pnl the highest and
                // lowest mids.
                OpenTime = ev[i].Time,
                CloseTime = ev[j].Time,
                Quantity = dir,
                Leverage = trades,
                EntryPrice = startPrice,
                ExitPrice = endPrice,
                Side = levels,
                StopLoss = volume,
                TakeProfit = high,
                Pnl = low
            };
        }
    }
}
