/*
 * Detects PowerTrade events from live ticks and keeps them in a shared static event table that
 * drawing code reads. ProcessPowerTradeTick first feeds server buffering and the footprint engine.
 * When the module is active and no server stream was seen within 60 s, it filters the print by
 * size and passes it to a SegmentAccumulator. A completed segment becomes a PowerTradeEvent
 * through PtAddLiveEvent and TryAddPowerTradeEventLocked, which deduplicate, apply the
 * native-over-synthetic bar rule and cap the table. Readers use SnapshotPowerTradeEventsSorted, a
 * per-symbol sorted-array cache, together with GetEventsInRangeSorted. CheckPtTfBoundary flushes
 * stale clusters and, when the measured bar interval changes, swaps per-interval caches and loads
 * and saves disk caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using App.Licensing;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// One detector instance is shared by the tick path and CheckPtTfBoundary, and both lock on
        /// it before use.
        /// </summary>
        private readonly SegmentAccumulator _ptDetector = new SegmentAccumulator(0.01);
        /// <summary>
        /// The latched bar interval in ticks, paired with the symbol|aggregation key it was
        /// measured for; ComputePtBarIntervalTicks reads and sets both.
        /// </summary>
        private long _ptIvLatched;
        private string _ptIvLatchKey;
        /// <summary>
        /// Static counters of snapshot builds and the Stopwatch ticks spent on them, shared by all
        /// instances and updated under _powerTradeLock.
        /// </summary>
        private static int _ptSnapRebuilds;
        private static long _ptSnapRebuildTicks;

        private static int ComputeAggressionTicks(double priceMin, double priceMax, double tickSize)
            => SegmentAccumulator.CountSteps(priceMin, priceMax, tickSize);

        // Live DOM snapshot pressure for the given direction.
        private double ComputePowerTradeDomPressure(DateTime ts, int direction)
        {
            try
            {
                // Buy pressure reads Middle, falling back to Upper when Middle is not positive.
                // Sell pressure reads Lower, falling back to Weighted. A missing book, direction 0
                // or any exception yields 0.
                var book = GetLatestBookSnapshot(ts, 5);
                if (book == null) return 0;

                if (direction > 0)
                    return book.Middle > 0 ? book.Middle : book.Upper;
                if (direction < 0)
                    return book.Lower > 0 ? book.Lower : book.Weighted;

                return 0;
            }
            catch { return 0; }
        }

        private bool PtPrintInRange(double vol)
        {
            // The bounds are normalized so the minimum is at least 1 and the maximum at least the
            // minimum. Example: min 0 and max 0 give the range 1..1.
            int mn = Math.Max(1, PowerTradeMinTradeVolume);
            int mx = Math.Max(mn, PowerTradeMaxTradeVolume);
            return vol >= mn && vol <= mx;
        }

        private void ProcessPowerTradeTick(DateTime ts, double price, double vol, int aggressorSide, int rawAggressor)
        {
            // Source 6 tags events added from here as synthetic for the bar-coverage rule in
            // TryAddPowerTradeEventLocked.
            _ptCurrentDiagSource = 6;
            _ptLastLiveTickUtc = DateTime.UtcNow;

            if (ServerModeEnabled && vol > 0 && price > 0)
                BufferServerTick(ts, price, vol, aggressorSide);

            // Footprint tick engine ingestion runs independently of the PowerTrade module toggle.
            if (FootprintTickEngineEnabled && vol > 0 && price > 0)
            {
                // Uses the cached bar interval when known; otherwise it measures it now without
                // storing it in _ptBarIntervalTicks.
                long tfTicks = _ptBarIntervalTicks > 0 ? _ptBarIntervalTicks : ComputePtBarIntervalTicks();
                double tick  = (Symbol != null && Symbol.TickSize > 0) ? Symbol.TickSize : 0.0;
                if (tfTicks > 0 && tick > 0)
                {
                    // Footprint failures are swallowed so they cannot stop the PowerTrade
                    // detection below.
                    try { FpIngestTick(ts, price, vol, rawAggressor, tfTicks, tick); }
                    catch { }
                }
            }

            if (!IsModuleActive(PowerTradeEnabled, ComponentRegistry.ComponentRule.Level0))
                return;
            if (vol <= 0 || price <= 0)
                return;

            // Counts every valid tick that reaches manual detection, including ticks then skipped
            // by the streaming check.
            System.Threading.Interlocked.Increment(ref _ptManualTickCount);

            // Manual detection is skipped while the server has streamed events within the last 60s.
            if (_ptStreamingEventCount > 0 && (ts - _ptLastStreamingUtc).TotalSeconds < 60.0)
                return;

            // Tick size falls back to 0.01 when the symbol is missing, throws, or reports a
            // non-positive size.
            double tickSize = 0;
            try { tickSize = Symbol?.TickSize ?? 0; } catch { }
            if (tickSize <= 0) tickSize = 0.01;

            // Detector settings are reapplied on every tick, so changed inputs take effect without
            // rebuilding the detector.
            var detector = _ptDetector;
            detector.Scale = tickSize;
            detector.WindowSeconds = PowerTradeTimeIntervalSec;
            detector.MinimumSampleWeight = PowerTradeMinTotalVolume;
            detector.MinimumImbalance = 0;
            detector.MaximumSpanSteps = PowerTradeMaxZoneHeightTicks;

            // Drop prints outside the configured size range before they enter the detector's window.
            if (!PtPrintInRange(vol))
                return;

            SegmentSummary hit;
            // AddSample returns true only when a segment completes, and puts its summary in hit.
            // The lock keeps it from running at the same time as the stale-cluster flush in
            // CheckPtTfBoundary.
            lock (detector)
            {
                if (!detector.AddSample(ts, price, vol, aggressorSide, out hit))
                    return;
            }

            PtAddLiveEvent(hit, ts);
        }

        // Adds a detected event, plays the marker sound and increments the detect counter.
        private void PtAddLiveEvent(SegmentSummary hit, DateTime ts)
        {
            _ptCurrentDiagSource = 6;

            // Event fields are filled from the segment summary under the PowerTradeEvent names as
            // they stand: Count carries the direction, Maximum the total weight and Scale the DOM
            // pressure.
            int dir = hit.Direction;
            double domPressure = ComputePowerTradeDomPressure(ts, dir);

            var evt = new PowerTradeEvent
            {
                Time     = hit.AverageTime,
                Total    = hit.MinValue,
                Minimum  = hit.MaxValue,
                Maximum  = hit.TotalWeight,
                Delta4   = hit.AbsoluteWeight,
                Ratio    = hit.PositiveWeight,
                Bias     = hit.NegativeWeight,
                Strength = hit.NetWeight,
                Count    = dir,
                Mode     = hit.StepCount,
                Scale    = domPressure
            };

            bool added;
            lock (_powerTradeLock)
            {
                // Events are passed with fromServer false, so while server mode is active any
                // event at or after the server start time is rejected.
                added = TryAddPowerTradeEventLocked(evt, Symbol?.Name, true, false);
            }
            // The sound plays only for newly inserted events whose Maximum reaches the marker
            // threshold and that pass BtDeltaPass.
            if (added && evt.Maximum >= EffectiveMarkerThreshold() && BtDeltaPass(evt))
                PlayMarkerSound(evt.Count, evt.Time);

            // Counted whether or not the event was inserted.
            System.Threading.Interlocked.Increment(ref _ptManualDetectCount);
        }

        /// <summary>
        /// Time-range filter for drawing — thread-safe.
        /// Iterates the underlying list under _powerTradeLock.
        /// </summary>
        internal static List<PowerTradeEvent> GetPowerTradeEventsInRange(string sym, DateTime barStart, DateTime barEnd)
        {
            // A linear scan under the lock that returns a new list, so callers can iterate without
            // holding the lock.
            var result = new List<PowerTradeEvent>();
            lock (_powerTradeLock)
            {
                foreach (var e in _powerTradeEvents)
                {
                    if (e.Label == sym && e.Time >= barStart && e.Time < barEnd)
                        result.Add(e);
                }
            }
            return result;
        }

        // Snapshot all events for a symbol, sorted by time.
        // Returns the cached sorted array when the event list is unchanged; extends the
        // cached array with tail events if only new events were appended.
        internal static PowerTradeEvent[] SnapshotPowerTradeEventsSorted(string sym)
        {
            if (string.IsNullOrEmpty(sym)) return Array.Empty<PowerTradeEvent>();

            var nowTicksSnap = DateTime.UtcNow.Ticks;
            PowerTradeEvent[] result = null;
            int totalAtSnap;
            DateTime firstOfCur, lastOfCur;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();

            // The cached snapshot records the table count and its first and last times; comparing
            // these three values is how a change in the table is detected.
            lock (_powerTradeLock)
            {
                totalAtSnap = _powerTradeEvents.Count;
                if (totalAtSnap == 0) return Array.Empty<PowerTradeEvent>();
                firstOfCur = _powerTradeEvents[0].Time;
                lastOfCur  = _powerTradeEvents[totalAtSnap - 1].Time;

                _ptSnapBySym.TryGetValue(sym, out var snap);

                if (snap != null)
                {
                    // Fast-path 1: nothing changed
                    if (snap.BucketCount == totalAtSnap && snap.StartTime == firstOfCur && snap.EndTime == lastOfCur)
                        return snap.Buckets;

                    // Throttle: return the warm snapshot if it was built within the last 0.25s.
                    const long ThrottleTicks = 2_500_000L;
                    // 2,500,000 ticks is 0.25 s. Within that window a possibly outdated snapshot
                    // is returned as is.
                    if (nowTicksSnap - snap.Ticks < ThrottleTicks)
                        return snap.Buckets;

                    // Extend path: prefix unchanged, events only added at end
                    if (snap.StartTime == firstOfCur && snap.BucketCount < totalAtSnap && snap.BucketCount > 0)
                    {
                        // Extension is tried only when the event at the old last index still has
                        // the old last time, meaning the prefix looks unchanged. Only events for
                        // sym are appended, and any out-of-order one falls through to a full
                        // rebuild.
                        int idxLast = snap.BucketCount - 1;
                        if (idxLast < _powerTradeEvents.Count && _powerTradeEvents[idxLast].Time == snap.EndTime)
                        {
                            bool extendOk = true;
                            var tail = new List<PowerTradeEvent>();
                            DateTime prevTs = snap.Buckets.Length > 0 ? snap.Buckets[snap.Buckets.Length - 1].Time : DateTime.MinValue;
                            for (int i = snap.BucketCount; i < _powerTradeEvents.Count; i++)
                            {
                                var e = _powerTradeEvents[i];
                                if (e.Label != sym) continue;
                                if (e.Time < prevTs) { extendOk = false; break; } // out-of-order
                                tail.Add(e);
                                prevTs = e.Time;
                            }
                            if (extendOk)
                            {
                                // With no new events for this symbol, the array is reused but the
                                // snapshot bookkeeping is refreshed.
                                if (tail.Count == 0)
                                    result = snap.Buckets;
                                else
                                {
                                    result = new PowerTradeEvent[snap.Buckets.Length + tail.Count];
                                    Array.Copy(snap.Buckets, result, snap.Buckets.Length);
                                    tail.CopyTo(result, snap.Buckets.Length);
                                }
                                // BucketCount stores the whole table count, not this symbol's
                                // count, because change detection compares against the table.
                                _ptSnapBySym[sym] = new PowerTradeSnapshot
                                {
                                    Buckets = result,
                                    BucketCount = totalAtSnap,
                                    StartTime = firstOfCur,
                                    EndTime  = lastOfCur,
                                    Ticks = nowTicksSnap,
                                };
                                _ptSnapRebuilds++;
                                _ptSnapRebuildTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                                return result;
                            }
                        }
                    }
                }

                // Full rebuild under lock
                var tmp = new List<PowerTradeEvent>();
                // A full rebuild filters by symbol under the lock; sorting happens after the lock
                // is released.
                foreach (var e in _powerTradeEvents)
                    if (e.Label == sym) tmp.Add(e);
                result = tmp.ToArray();
            }

            Array.Sort(result, (a, b) => a.Time.CompareTo(b.Time));

            // The snapshot is published under the lock again. If another thread published in
            // between, this write replaces it.
            lock (_powerTradeLock)
            {
                _ptSnapBySym[sym] = new PowerTradeSnapshot
                {
                    Buckets = result,
                    BucketCount = totalAtSnap,
                    StartTime = firstOfCur,
                    EndTime  = lastOfCur,
                    Ticks = nowTicksSnap,
                };
                _ptSnapRebuilds++;
                _ptSnapRebuildTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            }

            return result;
        }

        // Fast time-range lookup via binary search on snapshot.
        internal static List<PowerTradeEvent> GetEventsInRangeSorted(PowerTradeEvent[] sorted, DateTime barStart, DateTime barEnd)
        {
            // _emptyPtEvents is shared across calls, so callers must treat the result as
            // read-only.
            if (sorted == null || sorted.Length == 0) return _emptyPtEvents;

            // Lower bound: first index with Time >= barStart
            int lo = 0, hi = sorted.Length;
            // A lower-bound binary search. Example: times 1, 3, 5 with barStart 3 end with lo = 1.
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid].Time < barStart) lo = mid + 1;
                else hi = mid;
            }

            // Returns early when no event falls in [barStart, barEnd).
            if (lo >= sorted.Length || sorted[lo].Time >= barEnd) return _emptyPtEvents;

            var result = new List<PowerTradeEvent>();
            for (int i = lo; i < sorted.Length && sorted[i].Time < barEnd; i++)
                result.Add(sorted[i]);
            return result;
        }

        // Derive the active TF interval (in ticks) at runtime by sampling HistoricalData.
        // Returns 0 if HistoricalData not yet ready.
        private long ComputePtBarIntervalTicks()
        {
            try
            {
                var h = HistoricalData;
                if (h == null || h.Count < 2) return 0;

                // Once measured for a symbol/aggregation pair, return the latched value.
                string latchKey = null;
                // The key joins the symbol name and the aggregation text. If building it throws,
                // the latch is neither read nor written.
                try { latchKey = (Symbol?.Name ?? "") + "|" + (h.Aggregation?.ToString() ?? ""); } catch { }
                if (latchKey != null && _ptIvLatched > 0 && string.Equals(latchKey, _ptIvLatchKey, StringComparison.Ordinal))
                    return _ptIvLatched;

                // Sample the first ~10 adjacent gaps.
                int sampleCount = Math.Min(10, h.Count - 1);
                var gaps = new List<long>(sampleCount);
                for (int i = 0; i < sampleCount; i++)
                {
                    var b0 = h[i,     SeekOriginHistory.Begin] as HistoryItemBar;
                    var b1 = h[i + 1, SeekOriginHistory.Begin] as HistoryItemBar;
                    if (b0 == null || b1 == null) continue;
                    // Gaps are the absolute differences of consecutive bar TimeLeft values from
                    // the start of history; zero gaps are ignored.
                    long gap = Math.Abs(b0.TimeLeft.Ticks - b1.TimeLeft.Ticks);
                    if (gap > 0) gaps.Add(gap);
                }
                if (gaps.Count == 0) return 0;

                // Use the smallest gap when it lies within 1% of the median, otherwise the median.
                gaps.Sort();
                long mn = gaps[0];
                long mid = gaps[gaps.Count / 2];
                // Example: gaps of 60, 60, 60 and 3600 s give min 60 and median 60, so 60 is
                // chosen. Gaps of 30, 60 and 60 s give median 60, which is above 30.3, so the
                // median 60 is chosen.
                long chosen = mid <= mn + mn / 100 ? mn : mid;
                if (chosen <= 0) return 0;
                // The value is latched only when more than 10 bars exist, so an interval measured
                // on a short history is measured again later.
                if (latchKey != null && h.Count > 10)
                {
                    _ptIvLatchKey = latchKey;
                    _ptIvLatched = chosen;
                }
                return chosen;
            }
            catch { return 0; }
        }

        private void EnsurePtBarInterval()
        {
            // Fills _ptBarIntervalTicks only while it is unset; the swap and reload paths clear it
            // back to 0.
            if (_ptBarIntervalTicks > 0) return;
            long t = ComputePtBarIntervalTicks();
            if (t > 0) _ptBarIntervalTicks = t;
        }

        // Per-TF boundary handling: flush a stale in-flight cluster, swap the per-TF event
        // caches on TF change and load/save the disk caches for the current TF.
        private void CheckPtTfBoundary()
        {
            try
            {
                SegmentSummary partial;
                // The cutoff is now minus 500 ms. Any partial segment it returns is added like a
                // live event when the module is active.
                lock (_ptDetector)
                {
                    // Emits only if the cluster has already gone stale.
                    _ptDetector.TryFinishIfExpired(DateTime.UtcNow.AddMilliseconds(-500), out partial);
                }
                if (partial != null && IsModuleActive(PowerTradeEnabled, ComponentRegistry.ComponentRule.Level0))
                    PtAddLiveEvent(partial, partial.AverageTime);
            }
            catch { }

            bool symbolChanged = false;
            // A symbol change resets the footprint state; its disk reload waits until a bar
            // interval is known.
            try { symbolChanged = FpResetIfSymbolChanged(); } catch { }

            long newInterval = ComputePtBarIntervalTicks();
            // Without a measured interval nothing below runs, including the disk saves.
            if (newInterval <= 0) return;

            if (symbolChanged)
                FpLoadDiskSources(newInterval);

            // On an interval change, the old interval's events are parked and any cached events
            // for the new one are restored. A cache miss falls back to the disk cache.
            if (_ptObservedIntervalTicks > 0 && newInterval != _ptObservedIntervalTicks)
            {
                bool hadCache = SwapPowerTradeCacheForTf(_ptObservedIntervalTicks, newInterval);
                if (!hadCache)
                {
                    try { LoadVadCacheFromDisk(newInterval); } catch { }
                }
                FpLoadDiskSources(newInterval);
            }
            else if (_ptObservedIntervalTicks == 0)
            {
                // First successful detection — disk-load for this TF.
                try { LoadVadCacheFromDisk(newInterval); } catch { }
                FpLoadDiskSources(newInterval);
            }

            // Recorded after the swap so the next call compares against this interval.
            _ptObservedIntervalTicks = newInterval;

            // Backfill and save run on every call with a measured interval, each isolated by its
            // own try.
            try { FpVadBackfillPass(newInterval); } catch { }

            try { FpKickDeepTickBackfill(newInterval); } catch { }

            // Persist this TF's caches so they are available on the next launch.
            try { SaveVadCacheToDisk(newInterval, true); } catch { }

            try { FpSaveToDisk(newInterval, true); } catch { }
            // 3,000,000,000 ticks is 300 s. That reservoir is saved as well unless it is already
            // the current interval.
            if (newInterval != 3000000000L)
            {
                try { FpSaveToDisk(3000000000L, true); } catch { }
            }
        }

        // Reload the footprint reservoir for the current TF and the fixed-interval reservoir.
        private void FpLoadDiskSources(long cur)
        {
            // Each load is isolated, so a failure in one does not stop the other.
            try { FpLoadFromDisk(cur); } catch { }
            if (cur != 3000000000L) { try { FpLoadFromDisk(3000000000L); } catch { } }
        }

        // ════════════════════════════════════════════════════════════════════
        // PowerTrade — event table management
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Inserts a detected PowerTrade event after bar-coverage and tick dedup checks.
        /// Callers must hold <c>_powerTradeLock</c>.
        /// Returns true if inserted, false if discarded (overlap or duplicate).
        /// </summary>
        private static bool TryAddPowerTradeEventLocked(PowerTradeEvent evt, string sym, bool persistToCache = false, bool fromServer = false)
        {
            if (evt == null) return false;
            // While server mode is active, only server events are accepted at or after the server
            // start time; earlier events pass through this check.
            if (_serverModeActive && !fromServer && evt.Time >= _serverModeStartUtc) return false;

            evt.Label = sym;

            // Native detection wins per bar/TF: once a native event covers a bar,
            // synthetic insertion cannot add a second event in that bar.
            if (_ptBarIntervalTicks > 0)
            {
                // The bar key is the event time floored to the bar interval. For example, an
                // interval of 600,000,000 ticks (60 s) maps any time within a minute to that
                // minute's start.
                long bi = evt.Time.Ticks / _ptBarIntervalTicks * _ptBarIntervalTicks;
                // Source 1 marks the bar as natively covered, sources 2 to 8 are refused for
                // covered bars, and other sources skip the rule.
                byte src = _ptCurrentDiagSource;
                if (src == 1) _ptNativeCoveredBars.Add(bi);
                else if (src >= 2 && src <= 8) // synthetic insertion
                {
                    if (_ptNativeCoveredBars.Contains(bi)) return false;
                }
            }

            // Dedup — tick-resolution key rejects only the exact same tick print.
            long evtKey = PtTickDedupKey(evt.Time, evt.Total, evt.Maximum);
            // A key already in the set means a duplicate print, so the event is dropped before the
            // table is touched.
            if (!_ptEventKeys.Add(evtKey))
                return false;

            _powerTradeEvents.Add(evt);

            // Trimming starts once the table exceeds 105,000 events: it sorts by time and removes
            // the oldest down to 100,000, with their keys, so the sort runs about once per 5,000
            // additions.
            if (_powerTradeEvents.Count > 105000)
            {
                int remove = _powerTradeEvents.Count - 100000;
                _powerTradeEvents.Sort((a, b) => a.Time.CompareTo(b.Time));
                for (int i = 0; i < remove; i++)
                {
                    var rem = _powerTradeEvents[i];
                    _ptEventKeys.Remove(PtTickDedupKey(rem.Time, rem.Total, rem.Maximum));
                }
                _powerTradeEvents.RemoveRange(0, remove);
            }

            // Cache write failures are ignored, and the event stays in memory either way.
            if (persistToCache && _ptEventCacheEnabled)
            {
                try { AppendBigTradeEventToCache(evt); }
                catch { }
            }

            return true;
        }

        private static void ResetPowerTradeStateForReload()
        {
            // Clears the table and its key and coverage sets together so they stay consistent with
            // each other.
            lock (_powerTradeLock)
            {
                _powerTradeEvents.Clear();
                _ptEventKeys.Clear();
                _ptNativeCoveredBars.Clear();
                _ptBarIntervalTicks = 0;
            }
            // A re-added indicator reads the day's cache and the VAD files again.
            lock (_ptCacheLock) { _ptEventCacheLoaded.Clear(); _ptVadDiskLoaded.Clear(); }
            _ptLastVadHeuristicUtc = DateTime.MinValue;
        }

        // In-memory cache by TF. On TF change:
        // 1. Snapshot current TF's events into _ptEventCacheByInterval[oldInterval]
        // 2. Clear _powerTradeEvents and load cache for newInterval (if any)
        // Returns true if a cache hit for newInterval was loaded.
        private static bool SwapPowerTradeCacheForTf(long oldInterval, long newInterval)
        {
            bool hit = false;
            lock (_powerTradeLock)
            {
                // The old list is copied only if it is non-empty; an empty table leaves any
                // earlier cache for that interval in place.
                if (oldInterval > 0 && _powerTradeEvents.Count > 0)
                    _ptEventCacheByInterval[oldInterval] = new List<PowerTradeEvent>(_powerTradeEvents);

                _powerTradeEvents.Clear();
                _ptEventKeys.Clear();
                _ptNativeCoveredBars.Clear();
                // Clearing the bar interval lets it be measured again for the new timeframe.
                _ptBarIntervalTicks = 0;

                if (_ptEventCacheByInterval.TryGetValue(newInterval, out var cached) && cached != null)
                {
                    hit = true;
                    foreach (var e in cached)
                    {
                        // Cached events are re-keyed, and duplicates within the cache are skipped.
                        long k = PtTickDedupKey(e.Time, e.Total, e.Maximum);
                        if (_ptEventKeys.Add(k)) _powerTradeEvents.Add(e);
                    }
                }
            }
            _ptLastVadHeuristicUtc = DateTime.MinValue;
            return hit;
        }

        /// <summary>Drop events older than cutoffUtc — thread-safe. Throttled to ≤1/5s to bound cost.</summary>
        internal static void PruneOldEvents(DateTime cutoffUtc)
        {
            // The throttle timestamp is updated even when cutoffUtc is MinValue, so such a call
            // still blocks pruning for 5 s.
            if ((DateTime.UtcNow - _ptLastPruneUtc).TotalSeconds < 5.0) return;
            _ptLastPruneUtc = DateTime.UtcNow;
            if (cutoffUtc == DateTime.MinValue) return;
            lock (_powerTradeLock)
            {
                int cut = 0;
                // The scan stops at the first event not older than the cutoff, so only an old
                // prefix is removed; older events after a newer one remain.
                while (cut < _powerTradeEvents.Count && _powerTradeEvents[cut].Time < cutoffUtc)
                    cut++;
                if (cut > 0)
                {
                    for (int i = 0; i < cut; i++)
                    {
                        var e = _powerTradeEvents[i];
                        _ptEventKeys.Remove(PtTickDedupKey(e.Time, e.Total, e.Maximum));
                    }
                    _powerTradeEvents.RemoveRange(0, cut);
                }
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // Per-symbol cross-launch persistence
        // ════════════════════════════════════════════════════════════════════
        // Folder: user profile \ data folder \ BigTradesCache
        private static string BigTradeCacheDir()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return System.IO.Path.Combine(userProfile, Resources.TextResources.DataFolderName(), "BigTradesCache");
        }
    }
}
