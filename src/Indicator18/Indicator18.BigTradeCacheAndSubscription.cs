/*
 * Persists detected big-trade events to per-symbol files and reloads them onto the chart, and
 * drives the native power-trades subscription that produces those events. Live events are appended
 * one row at a time to a file per symbol and UTC day. Full per-interval snapshots are written
 * through a temp file and read back with time and price checks against the loaded bars.
 * EnsurePowerTradesNativeSubscribed runs repeatedly: it keeps tick backfill and footprint gap
 * repair going, resubscribes a silent stream, and on first success turns on the disk cache, prunes
 * old day files and reloads. Both caches share _ptCacheLock for file access and once-only load
 * keys; events enter the shared list under _powerTradeLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.History.Aggregations;
using TradingPlatform.BusinessLayer.Licence;
using TradingPlatform.BusinessLayer.Utils.Extensions;
using Strings = global::Resources.TextResources;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
#region ===== H: big-trade event cache =====

        // Big-trade event cache: events are saved per symbol into a dedicated
        // folder and restored when the same symbol is loaded again.
        private static void AppendBigTradeEventToCache(PowerTradeEvent evt)
        {
            // A null event is dropped; an event with no label falls back to the static cache
            // symbol, and if neither is set the event is not written.
            if (evt == null) return;
            string symbol = string.IsNullOrEmpty(evt.Label) ? _ptEventCacheSymbol : evt.Label;
            if (string.IsNullOrEmpty(symbol)) return;
            // Day-partitioned history: one file per UTC day.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The day tag comes from the current UTC clock, not the event time, so an event is
            // filed under the day it was written.
            string dayTag = DateTime.UtcNow.ToString(Strings.DayFileFormat(), inv);
            // File creation, appends, snapshot writes and pruning all share this lock, so two
            // appends cannot interleave rows in one file.
            lock (_ptCacheLock)
            {
                try
                {
                    string path = BigTradeCacheDir();
                    Directory.CreateDirectory(path);
                    string file = System.IO.Path.Combine(path, SafeFileName(symbol) + Strings.DayFileSeparator() + dayTag + Strings.CsvExtension());
                    // The header is written only when this call creates the file; checking
                    // existence inside the lock keeps the header from being written twice.
                    bool newFile = !File.Exists(file);
                    // Append mode: each call adds one row and closes the file, so nothing needs
                    // flushing at shutdown.
                    using (StreamWriter sw = new StreamWriter(file, true, System.Text.Encoding.UTF8))
                    {
                        if (newFile) sw.WriteLine(Strings.EventCacheHeader());
                        // Field order here must match the indexes parsed in both loaders: ticks,
                        // then Total through Strength, then Count, Multiplier, Mode and Scale.
                        sw.WriteLine(
                            evt.Time.Ticks.ToString(inv)
                            + Strings.FieldSeparator() + evt.Total.ToString(inv)
                            + Strings.FieldSeparator() + evt.Minimum.ToString(inv)
                            + Strings.FieldSeparator() + evt.Maximum.ToString(inv)
                            + Strings.FieldSeparator() + evt.Delta4.ToString(inv)
                            + Strings.FieldSeparator() + evt.Ratio.ToString(inv)
                            + Strings.FieldSeparator() + evt.Bias.ToString(inv)
                            + Strings.FieldSeparator() + evt.Strength.ToString(inv)
                            + Strings.FieldSeparator() + evt.Count.ToString(inv)
                            + Strings.FieldSeparator() + evt.Multiplier.ToString(inv)
                            + Strings.FieldSeparator() + evt.Mode.ToString(inv)
                            + Strings.FieldSeparator() + evt.Scale.ToString(inv));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Restores cached day-file events for the current symbol once per symbol, and only after
        /// the chart has history to set the time cutoff.
        /// </summary>
        private void LoadBigTradeEventCache()
        {
            // The diagnostic source is set before the early returns, so it changes even when
            // nothing is loaded.
            _ptCurrentDiagSource = 4;
            string symbol = Symbol?.Name ?? Strings.DefaultSymbolName();
            if (string.IsNullOrEmpty(symbol)) return;
            lock (_ptCacheLock)
            {
                // The loaded check is only a fast exit; the key is added at the end, so two
                // callers passing here together could both read the files.
                if (_ptEventCacheLoaded.Contains(symbol)) return;
            }

            // Do not touch HistoricalData.Count/this[] before the chart has loaded history.
            if (HistoricalData == null || HistoricalData.Count == 0) return;
            DateTime historyStart;
            try
            {
                // Index Count-1 counted from End is the oldest loaded bar; its start time becomes
                // the cutoff for restored events.
                if (!(HistoricalData[HistoricalData.Count - 1, SeekOriginHistory.End] is HistoryItemBar firstBar))
                    return;
                historyStart = firstBar.TimeLeft;
            }
            catch { return; }

            string path = BigTradeCacheDir();
            // A missing folder marks the symbol loaded so later calls return before touching
            // HistoricalData again.
            if (!Directory.Exists(path))
            {
                // When there is no cache, mark loaded so Count/[] isn't retried for no reason.
                lock (_ptCacheLock) { _ptEventCacheLoaded.Add(symbol); }
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Cutoff: events older than the chart's first bar are not used.
            long cutoffTicks = historyStart.Ticks;
            try
            {
                // Day-partitioned cache: scan the per-symbol day files and
                // skip files whose last write is before the chart window's start.
                string pat = SafeFileName(symbol) + Strings.DayFilePattern();
                foreach (string day in Directory.GetFiles(path, pat))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(day);
                        // A file last written more than a day before the first bar cannot hold an
                        // event after it. Example: history starts on the 10th at 00:00, a file
                        // last written on the 8th at 23:00 is before the 9th at 00:00 and is
                        // skipped.
                        if (fi.LastWriteTimeUtc < historyStart.AddDays(-1))
                        {
                            continue;
                        }
                        using (StreamReader sr = new StreamReader(day))
                        {
                            // The first line is dropped unread, so a file must always begin with
                            // its header.
                            sr.ReadLine(); // Header line
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (string.IsNullOrEmpty(line)) continue;
                                string[] p = line.Split(new[] { Strings.FieldSeparator() }, StringSplitOptions.None);
                                // Rows with fewer than DomSvaDiskCap fields are skipped before any
                                // field index is read.
                                if (p.Length < DomSvaDiskCap) continue;
                                if (!long.TryParse(p[0], NumberStyles.Integer, inv, out long evtUtcTicks))
                                    continue;
                                // Events before the first bar are dropped here, in addition to the
                                // per-file date skip above.
                                if (evtUtcTicks < cutoffTicks) continue;
                                var evt = new PowerTradeEvent { Time = new DateTime(evtUtcTicks, DateTimeKind.Utc) };
                                // Failed number parses are ignored, leaving that field at its
                                // default, so a partly damaged row still loads.
                                double.TryParse(p[1], NumberStyles.Float, inv, out evt.Total);
                                double.TryParse(p[2], NumberStyles.Float, inv, out evt.Minimum);
                                double.TryParse(p[3], NumberStyles.Float, inv, out evt.Maximum);
                                double.TryParse(p[4], NumberStyles.Float, inv, out evt.Delta4);
                                double.TryParse(p[5], NumberStyles.Float, inv, out evt.Ratio);
                                double.TryParse(p[6], NumberStyles.Float, inv, out evt.Bias);
                                double.TryParse(p[7], NumberStyles.Float, inv, out evt.Strength);
                                int.TryParse(p[8], out evt.Count);
                                int.TryParse(p[9], out evt.Multiplier);
                                int.TryParse(p[10], out evt.Mode);
                                double.TryParse(p[11], NumberStyles.Float, inv, out evt.Scale);
                                // The lock is taken per row so other users of the event list are
                                // not held off for the whole file read.
                                lock (_powerTradeLock)
                                {
                                    TryAddPowerTradeEventLocked(evt, base.Symbol?.Name, false, true);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // The symbol is marked loaded even if reading threw, so a failed load is not retried
            // for this symbol.
            lock (_ptCacheLock) { _ptEventCacheLoaded.Add(symbol); }
        }
        
        /// <summary>
        /// Writes a full snapshot of the in-memory events for one bar interval to that interval's
        /// file, optionally rate-limited.
        /// </summary>
        private void SaveVadCacheToDisk(long intervalTicks, bool throttle)
        {
            if (!_ptEventCacheEnabled || intervalTicks <= 0)
                return;

            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol))
                return;

            // Throttling applies only to repeated saves of the same interval within
            // ModeInactiveThreshold seconds; a new interval is saved at once.
            if (throttle &&
                _ptVadSnapLastSaveInterval == intervalTicks &&
                (DateTime.UtcNow - _ptVadSnapLastSaveUtc).TotalSeconds < ModeInactiveThreshold)
                return;

            PowerTradeEvent[] snapshot;
            lock (_powerTradeLock)
            {
                // The snapshot is taken under the event lock and the list is released before any
                // file work.
                snapshot = _powerTradeEvents.ToArray();
            }
            // With no events nothing is written, so an existing file for this interval is kept
            // unchanged.
            if (snapshot.Length == 0) return;

            CultureInfo inv = CultureInfo.InvariantCulture;
            lock (_ptCacheLock)
            {
                try
                {
                    string path = BigTradeCacheDir();
                    Directory.CreateDirectory(path);
                    string file = System.IO.Path.Combine(path, SafeFileName(symbol) + Strings.VadFileInfix() + intervalTicks.ToString(inv) + Strings.VadFileExtension());
                    // Rows go to a temp file first; the target is replaced only after the writer
                    // closes, so an exception mid-write leaves the previous file intact.
                    string tmp = file + Strings.TempFileExtension();
                    using (StreamWriter sw = new StreamWriter(tmp, false, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(Strings.VadCacheHeader());
                        foreach (PowerTradeEvent evt in snapshot)
                        {
                            if (evt == null) continue;
                            // Events labelled with another symbol are left out; unlabelled events
                            // are written under the current symbol.
                            if (!string.IsNullOrEmpty(evt.Label) && !string.Equals(evt.Label, symbol, StringComparison.Ordinal))
                                continue;
                            // The trailing suffix field makes these rows longer than a legacy row,
                            // and the loader reads it as the skip flag.
                            sw.WriteLine(evt.Time.Ticks.ToString(inv)
                                + Strings.FieldSeparator() + evt.Total.ToString(inv)
                                + Strings.FieldSeparator() + evt.Minimum.ToString(inv)
                                + Strings.FieldSeparator() + evt.Maximum.ToString(inv)
                                + Strings.FieldSeparator() + evt.Delta4.ToString(inv)
                                + Strings.FieldSeparator() + evt.Ratio.ToString(inv)
                                + Strings.FieldSeparator() + evt.Bias.ToString(inv)
                                + Strings.FieldSeparator() + evt.Strength.ToString(inv)
                                + Strings.FieldSeparator() + evt.Count.ToString(inv)
                                + Strings.FieldSeparator() + evt.Multiplier.ToString(inv)
                                + Strings.FieldSeparator() + evt.Mode.ToString(inv)
                                + Strings.FieldSeparator() + evt.Scale.ToString(inv)
                                + Strings.FieldSeparator() + Strings.VadRowSuffix());

                        }
                    }
                    // Delete then Move is needed because File.Move fails if the target exists.
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(tmp, file);
                    // The throttle timestamps move only after a successful replace, so a failed
                    // save is retried on the next call.
                    _ptVadSnapLastSaveUtc = DateTime.UtcNow;
                    _ptVadSnapLastSaveInterval = intervalTicks;
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the snapshot file for one bar interval, keeping events that fall on a loaded bar
        /// and lie within that bar's price range.
        /// </summary>
        private void LoadVadCacheFromDisk(long intervalTicks)
        {
            if (!_ptEventCacheEnabled || intervalTicks <= 0)
                return;

            string symbol = Symbol?.Name;
            if (string.IsNullOrEmpty(symbol))
                return;

            // This early check avoids waiting on HistoricalData when the key is already present.
            lock (_ptCacheLock)
            {
                // Each symbol and interval pair is tried once. The key is set once history exists,
                // and stays set even when a later return skips the read.
                if (_ptVadDiskLoaded.Contains(symbol + Strings.KeySeparator() + intervalTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    return;
            }

            // Intentionally deferred; do not read Count/[] in the synchronous lifecycle.
            if (HistoricalData == null || HistoricalData.Count == 0) return;
            // Adding the key before reading means a later failure is not retried, and Add
            // returning false lets only one concurrent caller continue.
            lock (_ptCacheLock)
            {
                if (!_ptVadDiskLoaded.Add(symbol + Strings.KeySeparator() + intervalTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    return;
            }
            DateTime historyStart;
            try
            {
                // The oldest loaded bar again sets the time cutoff.
                if (!(HistoricalData[HistoricalData.Count - 1, SeekOriginHistory.End] is HistoryItemBar firstBar))
                    return;
                historyStart = firstBar.TimeLeft;
            }
            catch { return; }

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Cutoff: events older than the chart's first bar are not used.
            long cutoffTicks = historyStart.Ticks;
            // Per-bar time and price envelope of the loaded chart, oldest bar first.
            int histLen = HistoricalData.Count;
            // These arrays are filled oldest first, so barT is ascending and can be binary
            // searched.
            long[] barT = new long[histLen];
            double[] barLow = new double[histLen];
            double[] barHigh = new double[histLen];
            try
            {
                for (int i = 0; i < histLen; i++)
                {
                    HistoryItemBar hbar = HistoricalData[histLen - 1 - i, SeekOriginHistory.End] as HistoryItemBar;
                    // A non-bar item gets long.MaxValue, so the search never picks it; its low and
                    // high stay zero.
                    barT[i] = hbar != null ? hbar.TimeLeft.Ticks : long.MaxValue;
                    if (hbar != null) { barLow[i] = hbar.Low; barHigh[i] = hbar.High; }
                }
            }
            catch { histLen = 0; }
            // Price tolerance of two ticks when matching disk events against the loaded bars.
            double priceTol = 0d;
            try
            {
                double tick = base.Symbol?.TickSize ?? 0d;
                // Example: tick size 0.25 gives a tolerance of 0.5; with no tick size the
                // tolerance is zero.
                priceTol = tick > 0 ? tick * 2.0 : 0d;
            }
            catch { }

            string path = BigTradeCacheDir();
            // Each bar interval has its own VAD disk cache file; load only the active one.
            string file = System.IO.Path.Combine(path, SafeFileName(symbol) + Strings.VadFileInfix() + intervalTicks.ToString(inv) + Strings.VadFileExtension());
            // A missing file returns after the key was added, so it is not looked for again for
            // this symbol and interval.
            if (!File.Exists(file)) return;
            _ptCurrentDiagSource = 4;
            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    sr.ReadLine(); // Header line
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        string[] p = line.Split(new[] { Strings.FieldSeparator() }, StringSplitOptions.None);
                        if (p.Length < DomSvaDiskCap) continue;
                        if (!long.TryParse(p[0], System.Globalization.NumberStyles.Integer, inv, out long evtUtcTicks))
                            continue;
                        if (evtUtcTicks < cutoffTicks) continue;
                        var evt = new PowerTradeEvent { Time = new DateTime(evtUtcTicks, DateTimeKind.Utc) };
                        double.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out evt.Total);
                        double.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out evt.Minimum);
                        double.TryParse(p[3], System.Globalization.NumberStyles.Float, inv, out evt.Maximum);
                        double.TryParse(p[4], System.Globalization.NumberStyles.Float, inv, out evt.Delta4);
                        double.TryParse(p[5], System.Globalization.NumberStyles.Float, inv, out evt.Ratio);
                        double.TryParse(p[6], System.Globalization.NumberStyles.Float, inv, out evt.Bias);
                        double.TryParse(p[7], System.Globalization.NumberStyles.Float, inv, out evt.Strength);
                        int.TryParse(p[8], out evt.Count);
                        int.TryParse(p[9], out evt.Multiplier);
                        int.TryParse(p[10], out evt.Mode);
                        double.TryParse(p[11], System.Globalization.NumberStyles.Float, inv, out evt.Scale);
                        // Flagged rows, or legacy rows that sit exactly on a bar boundary
                        // with a zero-height zone, are skipped.
                        bool skipRow = p.Length >= 13
                            ? p[DomSvaDiskCap].Trim() == Strings.TrueFlag()
                            : intervalTicks > 0L && evtUtcTicks % intervalTicks == 0L && evt.Total == evt.Minimum;
                        if (skipRow) continue;
                        // Only Count values of -1, 0 or 1 are kept.
                        if (evt.Count < -1 || evt.Count > 1) continue;
                        if (histLen > 0)
                        {
                            // Last bar whose start is not after the event.
                            int lo = 0;
                            int hi = histLen;
                            while (lo < hi)
                            {
                                int mid = (lo + hi) >> 1;
                                if (barT[mid] <= evtUtcTicks) lo = mid + 1; else hi = mid;
                            }
                            int barIdx = lo - 1;
                            // An event before the first loaded bar finds no bar and is dropped.
                            if (barIdx < 0) continue;
                            // The event's price is taken as the midpoint of Total and Minimum.
                            // Example: bar low 100, high 101, tolerance 0.5: a midpoint of 101.3
                            // is kept, 101.6 is dropped.
                            double midPrice = (evt.Total + evt.Minimum) * 0.5;
                            if (midPrice < barLow[barIdx] - priceTol || midPrice > barHigh[barIdx] + priceTol) continue;
                        }
                        lock (_powerTradeLock)
                        {
                            // Restored events are passed the current symbol name, not the event's
                            // own label.
                            TryAddPowerTradeEventLocked(evt, symbol, false, true);
                        }
                    }
                }
            }
            catch { }
        }

        private static void ShutdownBigTradeCache()
        {
            // Per-event flush (AppendBigTradeEventToCache) needs no closing.
        }

        // Characters that are invalid in file names become '_'.
        private static string SafeFileName(string name)
        {
            // Each invalid character becomes '_', so names differing only in such characters share
            // the same cache files.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Deletes this symbol's big-trade day files older than the retention window.
        /// Files without a date segment are left alone.
        /// </summary>
        private static void PruneBigTradeCacheFiles(string symbol, int retentionDays)
        {
            // Non-positive retention or no symbol leaves every file in place.
            if (retentionDays <= 0 || string.IsNullOrEmpty(symbol)) return;
            try
            {
                string path = BigTradeCacheDir();
                if (!Directory.Exists(path)) return;
                // Example: retention 7 on the 20th gives a cutoff of the 13th; a file dated the
                // 12th is deleted, one dated the 13th is kept.
                DateTime cutoffDate = DateTime.UtcNow.Date.AddDays(-retentionDays);
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach (string file in Directory.GetFiles(path, SafeFileName(symbol) + Strings.DayFilePattern()))
                {
                    try
                    {
                        string stem = System.IO.Path.GetFileNameWithoutExtension(file);
                        // A temp-file suffix is stripped from the stem first, so leftover temp
                        // copies are aged by the same date tag.
                        if (stem.EndsWith(Strings.TempStemSuffix())) stem = stem.Substring(0, stem.Length - Strings.TempStemSuffix().Length);
                        int us = stem.LastIndexOf('_');
                        // Only a stem whose part after the last '_' is exactly 8 characters is
                        // considered; anything else is skipped.
                        if (us < 0 || stem.Length - us - 1 != 8)
                        {
                            continue;
                        }
                        string tag = stem.Substring(us + 1);
                        // A tag that does not match the day format is skipped rather than deleted.
                        if (!DateTime.TryParseExact(tag, Strings.DayFileFormat(), inv,
                                DateTimeStyles.None, out DateTime day))
                            continue;
                        if (day < cutoffDate) File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
        }
#endregion

        /// <summary>
        /// Step size grows with the value: below 10 steps by 1, below LifecycleLookback by 5,
        /// otherwise by 20. Example: 4 gives 1.
        /// </summary>
        internal static int OvHoldStepMult(int ticks) => ticks < 10 ? 1 : ticks < LifecycleLookback ? 5 : 20;

        /// <summary>
        /// Any exception from reading the count is reported as 0 loaded bars.
        /// </summary>
        internal int OvLoadedBarCount()
        {
            try
            {
                return HistoricalData?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A value of 0 or less means no limit. Stepping up from it stays 0, stepping down starts
        /// at loaded-1. Otherwise the value moves by one, never below 1, and reaching loaded wraps
        /// back to 0. Example: loaded 50, cur 49, up gives 50, which is 0.
        /// </summary>
        internal int OvStepDisplayBars(int cur, bool up)
        {
            int loaded = OvLoadedBarCount();
            if (cur <= 0)
                return up ? 0 : (loaded > 1 ? loaded - 1 : 0);
            int next = cur + (up ? 1 : -1);
            if (next < 1) next = 1;
            if (loaded > 0 && next >= loaded) return 0;
            return next;
        }

        /// <summary>
        /// Returns the start of the oldest bar inside the display window, or DateTime.MinValue for
        /// no cutoff. Example: 10 window bars gives the start of the 10th newest bar.
        /// </summary>
        internal DateTime OvMarkerDisplayCutoffUtc()
        {
            int windowBars = PowerTradeDisplayWindowBars;
            if (windowBars <= 0) return DateTime.MinValue;
            try
            {
                TradingPlatform.BusinessLayer.HistoricalData data = HistoricalData;
                int count = data != null ? data.Count : 0;
                // A window as large as the loaded history, or no history at all, means no cutoff.
                if (count <= 0 || windowBars >= count) return DateTime.MinValue;
                if (!(data[windowBars - 1, SeekOriginHistory.End] is HistoryItemBar bar)) return DateTime.MinValue;
                return bar.TimeLeft;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        internal void EnsurePowerTradesNativeSubscribed()
        {
            // When the bar interval has changed since the last footprint backfill, ticks are
            // fetched again for the new interval.
            if (_ptNativeSubscribed && FootprintTickEngineEnabled && Symbol != null)
            {
                long barInterval = ComputePtBarIntervalTicks();
                if (barInterval > 0L && _fpBackfilledInterval != barInterval)
                {
                    try { FetchHistoricalBigTradesFromTicks(); } catch { }
                }
            }

            // No live events for a while although history arrived: resubscribe at most every 5 minutes.
            if (_ptNativeSubscribed && _ptStreamingEventCount == 0 && _ptHistoricalEventCount > 0
                && (DateTime.UtcNow - _ptLastLiveTickUtc).TotalMinutes >= 5d)
            {
                // The attempt timestamp limits teardowns to one per five minutes.
                if ((DateTime.UtcNow - _ptLastSubscribeAttemptUtc).TotalMinutes >= 5d)
                {
                    UnsubscribePowerTradesNative();
                    _ptLastSubscribeAttemptUtc = DateTime.UtcNow;
                }
            }

            if (_ptNativeSubscribed && PowerTradeHistoricalTickEnabled)
            {
                // Recent big trades are refetched at most once per ModeInactiveThreshold seconds.
                if ((DateTime.UtcNow - _ptLastIncrementalFetchUtc).TotalSeconds >= ModeInactiveThreshold)
                {
                    _ptLastIncrementalFetchUtc = DateTime.UtcNow;
                    try { FetchRecentBigTradesFromTicks(5); } catch { }
                }
                // The footprint gap scan runs at most every 120 seconds.
                if (FootprintTickEngineEnabled && (DateTime.UtcNow - _fpGapRepairLastUtc).TotalSeconds >= 120d)
                {
                    _fpGapRepairLastUtc = DateTime.UtcNow;
                    try
                    {
                        HistoryContext ctx = new HistoryContext();
                        ctx.Owner = this;
                        ctx.Period = ComputePtBarIntervalTicks();
                        ctx.Data = HistoricalData;
                        // Negative gap counts are status codes: -1 when period or data are missing
                        // or under 3 bars, -2 when the period gives no buckets.
                        if (!(ctx.Period > 0L && ctx.Data != null) || ctx.Data.Count < 3)
                        {
                            _fpGapCount = -1;
                            _fpGapScanned = 0;
                        }
                        else if (FpBucketCount(ctx.Period) <= 0)
                        {
                            _fpGapCount = -2;
                            _fpGapScanned = 0;
                        }
                        else
                        {
                            TradeBarScanner scanner = new TradeBarScanner();
                            scanner.History = ctx;
                            long period = scanner.History.Period;
                            FpUpdateAnchorOff(period);
                            scanner.SeenKeys = null;
                            lock (_fpLock)
                            {
                                // SeenKeys holds bar keys that already have footprint values,
                                // copied under _fpLock; it stays null when this period has no bars
                                // yet.
                                if (_fpByInterval.TryGetValue(period, out SortedDictionary<long, FootprintBar> bars))
                                {
                                    scanner.SeenKeys = new HashSet<long>();
                                    foreach (KeyValuePair<long, FootprintBar> kv in bars)
                                        if (kv.Value.barValues.Count > 0) scanner.SeenKeys.Add(kv.Key);
                                }
                            }
                            scanner.SampleKeys = new List<long>(32);
                            scanner.LastTime = DateTime.MinValue;
                            scanner.FirstTime = DateTime.MinValue;
                            scanner.Tally = 0;
                            scanner.TradeCount = 0;
                            // Backfill depth is clamped to 3 through 336 hours, and the scan is
                            // capped at index 4000 or the last bar, whichever is lower.
                            int backfillHours = Math.Max(3, Math.Min(336, TickBackfillHours));
                            int maxIndex = Math.Min(4000, scanner.History.Data.Count - 1);
                            long visibleFrom = _fpVisT0Ticks;
                            long visibleTo = _fpVisT1Ticks;
                            bool hasVisibleRange = visibleFrom > 0L && visibleTo > visibleFrom;
                            scanner.ClusterStart = DateTime.MinValue;
                            scanner.ClusterEnd = DateTime.MinValue;
                            scanner.ClusterFlag = false;
                            scanner.BarCount = scanner.History.Data.Count;

                            int lastIndex = scanner.FindBarIndex(DateTime.UtcNow.AddHours(-backfillHours).Ticks);
                            // If no bar matches the backfill start time, the scan uses the cap.
                            if (lastIndex < 0) lastIndex = maxIndex; else lastIndex = Math.Min(lastIndex, maxIndex);
                            scanner.CollectClusters(1, lastIndex, false);
                            if (hasVisibleRange)
                            {
                                int fromIndex = scanner.FindBarIndex(visibleTo);
                                int toIndex = scanner.FindBarIndex(visibleFrom);
                                if (fromIndex >= 1 && toIndex >= fromIndex)
                                {
                                    // The visible-range pass starts after the first pass's last
                                    // index so no bar is scanned twice, and covers at most 1000
                                    // bars.
                                    if (fromIndex <= lastIndex) fromIndex = lastIndex + 1;
                                    toIndex = Math.Min(toIndex, fromIndex + 1000);
                                    scanner.CollectClusters(fromIndex, toIndex, true);
                                }
                            }

                            _fpGapCount = scanner.Tally;
                            _fpGapScanned = scanner.TradeCount;
                            if (scanner.Tally > 0 && scanner.LastTime != DateTime.MinValue)
                            {
                                long gapKey = FpBarKeyOf(scanner.LastTime.Ticks, period);
                                // A new gap key resets the try counter, so each gap gets its own
                                // attempts.
                                if (gapKey != _fpGapRepairKey)
                                {
                                    _fpGapRepairKey = gapKey;
                                    _fpGapRepairTries = 0;
                                }
                                HashSet<long> seed = _fpNoDataSeed;
                                // A gap already in the no-data seed counts as exhausted at once.
                                if (seed != null && seed.Contains(gapKey) && _fpGapRepairTries < 10) _fpGapRepairTries = 10;
                                if (_fpGapRepairTries >= 10)
                                {
                                    // Repair attempts exhausted: remember these bars as having no data.
                                    HashSet<long> noData = new HashSet<long>();
                                    // No-data keys are the sampled keys between the cluster end
                                    // and start, or just the gap key when none match.
                                    long fromKey = scanner.ClusterEnd != DateTime.MinValue ? FpBarKeyOf(scanner.ClusterEnd.Ticks, period) : gapKey;
                                    long toKey = scanner.ClusterStart != DateTime.MinValue ? FpBarKeyOf(scanner.ClusterStart.Ticks, period) : gapKey;
                                    for (int i = 0; i < scanner.SampleKeys.Count; i++)
                                        if (scanner.SampleKeys[i] >= fromKey && scanner.SampleKeys[i] <= toKey) noData.Add(scanner.SampleKeys[i]);
                                    if (noData.Count == 0) noData.Add(gapKey);
                                    HashSet<long> previous = _fpNoDataBars;
                                    if (previous != null)
                                    {
                                        // Earlier no-data keys are kept unless they now have
                                        // footprint values.
                                        foreach (long key in previous)
                                            if (scanner.SeenKeys == null || !scanner.SeenKeys.Contains(key)) noData.Add(key);
                                    }
                                    // The set is saved to disk only when it changed, avoiding a
                                    // write every 120 seconds.
                                    bool changed = _fpNoDataBars == null || !noData.SetEquals(_fpNoDataBars);
                                    _fpNoDataBars = noData;
                                    if (changed)
                                    {
                                        _fpNoDataSeed = noData;
                                        try { FpSaveNoDataToDisk(period, noData); } catch { }
                                    }
                                }
                                // Once the counter is at 10 no further repair is requested; each
                                // try before that is counted and saved to disk.
                                if (_fpGapRepairTries < 10)
                                {
                                    _fpGapRepairTries++;
                                    try { FpSaveGapTry(period, gapKey, _fpGapRepairTries); } catch { }
                                    // The repair covers the cluster when both ends were found,
                                    // otherwise the span from the last to the first gap time.
                                    if (scanner.ClusterStart != DateTime.MinValue && scanner.ClusterEnd != DateTime.MinValue)
                                        FpRepairGapRange(period, scanner.ClusterEnd, scanner.ClusterStart);
                                    else if (scanner.FirstTime != DateTime.MinValue)
                                        FpRepairGapRange(period, scanner.LastTime, scanner.FirstTime);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // The subscription setup below runs only while not subscribed.
            if (_ptNativeSubscribed) return;
            if (!IsModuleActive(PowerTradeEnabled, global::Trading.ComponentRegistry.ComponentRule.Level0)) return;
            if (Symbol == null) return;
            _ptLastSubscribeAttemptUtc = DateTime.UtcNow;
            bool loaded = false;
            bool likelyDenied = false;
            // Connection and likely-licence checks run only when PtPaidFeatureEnv gives null; a
            // likely denial skips the native request.
            if (PtPaidFeatureEnv(Symbol) == null)
            {
                if (!PtConnUp(Symbol)) return;
                likelyDenied = !_ptNativeDeniedProcess && !PtNativeLikelyAllowed(Symbol);
                if (likelyDenied) PtLicencePreNote();
            }
            if (!_ptNativeDeniedProcess && !likelyDenied)
            {
                PtLicWatch(true);
                try
                {
                    double deltaFilter = 0d;
                    // Settings are clamped before use: max zone height at least 1, time interval
                    // 0.05 to 60 seconds, basis interval 0 to AbsorptionOptimalMaxSec.
                    int maxZoneHeight = Math.Max(1, PowerTradeMaxZoneHeightTicks);
                    double timeInterval = Math.Max(0.05, Math.Min(60d, PowerTradeTimeIntervalSec));
                    double basisInterval = Math.Max(0d, Math.Min(AbsorptionOptimalMaxSec, PowerTradeBasisVolumeIntervalSec));
                    HistoryAggregationPowerTradesParameters parameters = new HistoryAggregationPowerTradesParameters
                    {
                        TotalVolume = Math.Max(1, PowerTradeMinTotalVolume),
                        MinTradeVolume = Math.Max(1, PowerTradeMinTradeVolume),
                        MaxTradeVolume = Math.Max(1, PowerTradeMaxTradeVolume),
                        TimeInterval = timeInterval,
                        MinZoneHeight = Math.Max(0, PowerTradeMinZoneHeightTicks),
                        MaxZoneHeight = maxZoneHeight,
                        DeltaFilter = deltaFilter,
                        BasisRatioFilter = 0d
                    };
                    // The basis interval is set only when positive.
                    if (basisInterval > 0d)
                    {
                        parameters.BasisVolumeInterval = basisInterval;
                    }
                    int historyHours = Math.Max(1, Math.Min(720, PowerTradeHistoryHours));
                    // History spans 1 to 720 hours back, with an open end.
                    _ptHistoricalData = Symbol.GetHistory(new HistoryAggregationPowerTrades(parameters), DateTime.UtcNow.AddHours(-historyHours), default(DateTime));
                    if (_ptHistoricalData != null && !_ptNativeDeniedProcess)
                    {
                        EnsurePtBarInterval();
                        // The handler is attached before existing items are replayed, then the
                        // replayed count is added to the historical counter.
                        _ptHistoricalData.NewHistoryItem += PowerTrades_NewHistoryItem;
                        int count = _ptHistoricalData.Count;
                        for (int i = 0; i < count; i++)
                        {
                            IHistoryItem item = _ptHistoricalData[i, SeekOriginHistory.Begin];
                            ProcessPowerTradesHistoryItem(item);
                        }
                        Interlocked.Add(ref _ptHistoricalEventCount, count);
                        loaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // Only an exception whose message contains the denial marker marks the process
                    // as denied; other failures leave it retryable.
                    if ((ex.Message ?? Strings.DefaultSymbolName()).IndexOf(Strings.LicenceDeniedMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                        _ptNativeDeniedProcess = true;
                }
                bool denied = _ptNativeDeniedProcess;
                // On denial the handler is detached and the history dropped, so no native events
                // are processed.
                if (denied)
                {
                    try
                    {
                        if (_ptHistoricalData != null) _ptHistoricalData.NewHistoryItem -= PowerTrades_NewHistoryItem;
                    }
                    catch { }
                    _ptHistoricalData = null;
                    loaded = false;
                }
                PtLicenceProbe(denied);
            }

            // A failed load without any denial leaves the flag false so the next call tries again.
            if (!loaded && !_ptNativeDeniedProcess && !likelyDenied)
            {
                _ptNativeSubscribed = false;
                return;
            }
            // Denied or likely-denied paths still continue below, using tick fetches and the disk
            // caches in place of native data.
            if (!loaded)
            {
                try { EnsurePtBarInterval(); } catch { }
            }
            if (PowerTradeHistoricalTickEnabled)
            {
                try { FetchHistoricalBigTradesFromTicks(); } catch { }
            }
            if (PowerTradeCsvFallbackEnabled)
            {
                // Pruning runs before loading so expired day files are never read back.
                _ptEventCacheEnabled = true;
                _ptEventCacheSymbol = Symbol?.Name;
                try { PruneBigTradeCacheFiles(Symbol?.Name, PowerTradeCacheRetentionDays); } catch { }
                try { LoadBigTradeEventCache(); } catch { }
                try
                {
                    long barInterval = ComputePtBarIntervalTicks();
                    if (barInterval > 0L) LoadVadCacheFromDisk(barInterval);
                }
                catch { }
                try { LoadHistoricalTicksFromCsv(); } catch { }
            }
            // Reached on success or on denial, so a denied process does not retry the native
            // request on each call.
            _ptNativeSubscribed = true;
        }

        /// <summary>
        /// Installs one licence-error handler while on is true and removes it when false; a second
        /// install is ignored.
        /// </summary>
        private void PtLicWatch(bool on)
        {
            try
            {
                LicencesManager licences = Core.Instance?.Licences;
                if (licences == null) return;
                if (on)
                {
                    if (_ptLicHandler != null) return;
                    _ptLicHandler = (string text, string key) =>
                    {
                        // The first matching licence error marks the process denied and shows the
                        // late note once.
                        if (text == null || text.IndexOf(Strings.LicenceErrorMarker(), StringComparison.OrdinalIgnoreCase) < 0) return;
                        bool firstDenial = !_ptNativeDeniedProcess;
                        _ptNativeDeniedProcess = true;
                        if (firstDenial) PtLicenceLateNote();
                    };
                    licences.LicenceCheckError += _ptLicHandler;
                }
                else if (_ptLicHandler != null)
                {
                    licences.LicenceCheckError -= _ptLicHandler;
                    _ptLicHandler = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Guesses whether the native feature is licensed, returning true on any doubt so that the
        /// request is still tried.
        /// </summary>
        private static bool PtNativeLikelyAllowed(TradingPlatform.BusinessLayer.Symbol s)
        {
            try
            {
                // Non-empty public static string constants of CoreLicenceKeys are collected by
                // reflection once and cached in a static field.
                string[] keys = _ptLicKeys;
                if (keys == null)
                {
                    List<string> found = new List<string>();
                    foreach (FieldInfo field in typeof(CoreLicenceKeys).GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (field.FieldType == typeof(string) && field.GetValue(null) is string value && value.Length > 0)
                            found.Add(value);
                    }
                    keys = found.ToArray();
                    _ptLicKeys = keys;
                }
                // With no keys nothing can be checked, so the feature is assumed allowed.
                if (keys.Length == 0) return true;
                LicencesManager licences = Core.Instance?.Licences;
                RulesManager rules = Core.Instance?.RulesManager;
                foreach (string key in keys)
                {
                    try
                    {
                        // Any key with a licence rule, or allowed for this symbol by the rules
                        // manager, counts as allowed; errors on one key move to the next.
                        if (licences != null && licences.GetLicenceRuleItem(key) != null) return true;
                    }
                    catch { }
                    try
                    {
                        if (rules != null && s != null && RulesManagerExtensions.IsAllowedBySymbol(rules, s, key)) return true;
                    }
                    catch { }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
