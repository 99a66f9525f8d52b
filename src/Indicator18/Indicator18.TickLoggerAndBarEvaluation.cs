/*
 * Turns closed-bar statistics into three kinds of event records and writes market data to daily
 * CSV files through a background thread. Surge events compare each bar's absolute delta and volume
 * against a rolling window. A mid-bar delta sample can confirm a surge's speed. Trapped-trader and
 * unfinished-business events are built from bar shapes and the volume at a bar's extremes. The
 * tick, book, quote and depth logger methods format a line and push it onto a shared static queue.
 * One background thread drains that queue into files chosen by symbol and UTC date. The remaining
 * methods are the closed-bar evaluation steps: most pass through to other engines, while the
 * regime choice, decay and impulse arithmetic is done here.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// FeedSurgeBar clamps this again to 20..500, so a value set outside the editor's range
        /// still gives a usable window.
        /// </summary>
        [InputParameter("Surge: window bars", 2253, 20, 500, 1, 0)] public int SurgeWindowBars = 100;
        /// <summary>
        /// FeedSurgeBar floors this at 0.5; a bar's delta or volume z-score must reach it for the
        /// bar to count as a surge.
        /// </summary>
        [InputParameter("Surge: z-score threshold", 2254, 0.5, 10, 0.1, 1)] public double SurgeZScoreThreshold = 2.5;
        /// <summary>
        /// A confirmed surge needs the final delta's change since the mid-bar sample to be at least
        /// this multiple of the sampled delta; the code floors it at 1.0.
        /// </summary>
        [InputParameter("Surge: speed ratio threshold", 2255, 1, 10, 0.1, 1)] public double SurgeSpeedRatioThreshold = 1.5;
        [InputParameter("Trapped traders events", 2256)] public bool TrappedTradersEnabled = true;
        [InputParameter("Unfinished business events", 2257)] public bool UnfinishedBusinessEnabled = true;
        /// <summary>
        /// Floored at 1 in FeedUnfinishedBusiness; a bar high or low whose level volume is at or
        /// below this value produces an event.
        /// </summary>
        [InputParameter("Unfinished business: max volume at bar extreme", 2258, 1, 10000, 1, 0)] public int UnfinishedBusinessMaxLevelVolume = 5;
        /// <summary>
        /// Running sums and sums of squares of the window's absolute deltas and volumes, kept in
        /// step with _surgeWindow so that mean and deviation cost O(1) per bar; the bar duration is
        /// learned from the gap between consecutive bars, and _surgeEarlyDelta is the delta sampled
        /// part-way through the forming bar.
        /// </summary>
        private double _surgeBarDurationSec, _surgeDeltaSum, _surgeDeltaSumSq, _surgeVolSum, _surgeVolSumSq, _surgeEarlyDelta;
        /// <summary>
        /// Static, so every indicator instance writes through the same four files; an entry for a
        /// different symbol closes them and reopens that symbol's files in append mode, and all
        /// access goes through _tickLogLock.
        /// </summary>
        private static StreamWriter _tickWriter, _bookWriter, _quoteWriter, _depthWriter;
        private static string _tickLogSymbol, _sessionMetaWrittenKey;
        /// <summary>
        /// _pendingWrites counts lines written since the last flush; _queueDropped counts lines
        /// refused because the queue was at its cap.
        /// </summary>
        private static int _pendingWrites, _queueDropped;
        /// <summary>
        /// _queueCount tracks the queue length through Interlocked calls so Enqueue can check the
        /// cap without locking; _depthEventSeq feeds NextDepthEventId.
        /// </summary>
        private static long _queueCount, _depthEventSeq;
        private static Thread _logThread;
        /// <summary>
        /// Volatile because EnsureLogThreadStarted and the logger loop read it without holding a
        /// lock.
        /// </summary>
        private static volatile bool _logThreadRun;

        /// <summary>
        /// Called once per closed bar. It scores the bar against the bars already in the window and
        /// only then adds the bar, so a bar never dilutes its own z-score. A bar is a surge when
        /// its delta or volume z-score reaches the threshold, and then a TickData record is
        /// appended to _surgeEvents.
        /// </summary>
        internal void FeedSurgeBar(DateTime barTime, double barDelta, double barVolume )
        {
            if (!IsModuleActive(SurgeZScoreEnabled, ComponentRegistry.ComponentRule.Level8)) return;
            // Zero-volume bars are skipped entirely, so they neither raise events nor enter the
            // window or the duration estimate.
            if (barVolume <= 0) return;

            int window    = Math.Max(20, Math.Min(500, SurgeWindowBars));
            double absDelta = Math.Abs(barDelta);
            double thresh   = Math.Max(0.5, SurgeZScoreThreshold);

            // The bar duration is taken from the gap to the previous bar and is ignored when that
            // gap is non-positive or a day or longer. For example, bars at 10:00:00 and 10:01:00
            // give 60 s, which SampleSurgeFormingBar later uses to decide when to sample.
            if (_surgeLastBarTime != DateTime.MinValue)
            {
                double barSeconds = (barTime - _surgeLastBarTime).TotalSeconds;
                if (barSeconds > 0 && barSeconds < 86400.0)
                     _surgeBarDurationSec = barSeconds;
            }
            _surgeLastBarTime = barTime;

            lock (_surgeLock)
            {
                int count = _surgeWindow.Count;
                // No scoring until 20 bars are in the window. Example: mean absolute delta 100,
                // deviation 20 and a bar delta of -160 give zDelta = (160 - 100) / 20 = 3, a surge
                // at the default threshold of 2.5.
                if (count >= 20)
                {
                    double meanDelta = _surgeDeltaSum / count;
                    double stdDelta  = ComputeSurgeStdDev(_surgeDeltaSumSq, _surgeDeltaSum, count);
                    double meanVol   = _surgeVolSum   / count;
                    double stdVol    = ComputeSurgeStdDev(_surgeVolSumSq,   _surgeVolSum,   count);

                    // A near-zero deviation, as with a window of identical bars, gives a z-score
                    // of 0, so flat history cannot raise a surge.
                    double zDelta = stdDelta > 1e-9 ? (absDelta - meanDelta) / stdDelta : 0.0;
                    double zVol   = stdVol   > 1e-9 ? (barVolume - meanVol)  / stdVol   : 0.0;

                    bool deltaSurge   = (zDelta >= thresh);
                    bool volumeSurge  = (zVol   >= thresh);
                    bool isSurge      = deltaSurge || volumeSurge;

                    if (isSurge)
                    {
                        // Speed only counts when the mid-bar sample was taken for this very bar.
                        // Example: sampled delta 200 and final delta 800 give an acceleration of
                        // 600, a ratio of 600 / 200 = 3 (confirmed at the 1.5 default) and a
                        // fraction of 600 / 800 = 0.75. The divisor is at least 1, so a tiny
                        // sampled delta does not blow the ratio up.
                        bool speedReady    = SurgeSpeedAxisEnabled && _surgeEarlySampledBarTime == barTime;
                        double speedAccel  = speedReady ? barDelta - _surgeEarlyDelta : 0.0;
                        double speedRatio  = speedReady
                            ? Math.Abs(speedAccel) / Math.Max(1.0, Math.Abs(_surgeEarlyDelta))
                            : 0.0;
                        double speedAccelPct = (speedReady && Math.Abs(barDelta) > 1e-9)
                            ? speedAccel / barDelta
                            : 0.0;
                        bool speedConfirmed = speedReady
                                              && speedRatio >= Math.Max(1.0, SurgeSpeedRatioThreshold);

                        // Surge fields are carried in TickData: Bid holds the delta z-score, Ask
                        // the volume z-score, IsUp and IsDown say which axis fired, Volume holds
                        // the bar's delta sign as +1 or -1, IsNew means speed confirmed, Spread
                        // holds the speed ratio and Mid the acceleration fraction.
                        var evt = new TickData
                        {
                            Time     = barTime,
                            Bid      = zDelta,
                            Ask      = zVol,
                            IsUp     = deltaSurge,
                            IsDown   = volumeSurge,
                            Volume   = barDelta >= 0 ? 1 : -1,
                            IsNew    = speedConfirmed,
                            Spread   = speedRatio,
                            Mid      = speedAccelPct,
                        };
                        _surgeEvents.Add(evt);

                        // Keeps at most the newest 100,000 events by dropping the oldest in one
                        // RemoveRange.
                        if (_surgeEvents.Count > 100_000)
                            _surgeEvents.RemoveRange(0, _surgeEvents.Count - 100_000);

                        if (CalibrationAdvisorEnabled)
                        {
                            try { QualityMonitor.RecordHit(VelnoLiaMainModuleId.SurgeZScore); } catch { }
                        }
                    }
                }

                // The bar enters the window after scoring. The sums are updated by the same values
                // that eviction later subtracts, so they always match the queue contents.
                _surgeWindow.Enqueue(ValueTuple.Create(absDelta, barVolume));
                _surgeDeltaSum   += absDelta;
                _surgeDeltaSumSq += absDelta   * absDelta;
                _surgeVolSum     += barVolume;
                _surgeVolSumSq   += barVolume * barVolume;

                // A loop rather than a single dequeue, so lowering SurgeWindowBars shrinks the
                // window to the new size on the next bar.
                while (_surgeWindow.Count > window)
                {
                    var evicted = _surgeWindow.Dequeue();
                    _surgeDeltaSum   -= evicted.Item1;
                    _surgeDeltaSumSq -= evicted.Item1 * evicted.Item1;
                    _surgeVolSum     -= evicted.Item2;
                    _surgeVolSumSq   -= evicted.Item2 * evicted.Item2;
                }
            }
        }

        /// <summary>
        /// Population deviation from running sums, using variance = E[x²] - mean². Example: sum 10,
        /// sumSq 30, count 5 gives mean 2 and variance 6 - 4 = 2, so about 1.414. Rounding can make
        /// the variance slightly negative, and that case returns 0.
        /// </summary>
        private static double ComputeSurgeStdDev(double sumSq, double sum, int count)
        {
            if (count <= 1) return 0.0;
            double mean     = sum / count;
            double variance = sumSq / count - mean * mean;
            return variance > 0.0 ? Math.Sqrt(variance) : 0.0;
        }

        /// <summary>
        /// Takes one delta sample from the newest, still forming bar once it is at least half a bar
        /// duration old, measured against the current UTC clock. FeedSurgeBar compares the final
        /// delta against this sample. Nothing happens until FeedSurgeBar has seen two bars and
        /// learned a duration. With 60 s bars the sample is taken once the bar is 30 s old.
        /// </summary>
        internal void SampleSurgeFormingBar()
        {
            if (!SurgeZScoreEnabled || !SurgeSpeedAxisEnabled) return;
            if (_surgeBarDurationSec <= 0) return;
            try
            {
                var bar = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
                if (bar == null) return;
                var barTime = bar.TimeLeft;
                // Only one sample per bar; later calls for the same bar keep the first value.
                if (barTime == _surgeEarlySampledBarTime) return;
                double age = (DateTime.UtcNow - barTime).TotalSeconds;
                if (age < _surgeBarDurationSec * 0.5) return;
                double delta;
                try
                {
                    var vad = bar.VolumeAnalysisData;
                    // A bar without volume-analysis totals, or any exception while reading them,
                    // leaves the previous sample in place, so the next closed bar fails the time
                    // match and its speed is not confirmed.
                    if (vad?.Total == null) return;
                    delta = vad.Total.Delta;
                }
                catch { return; }
                _surgeEarlyDelta          = delta;
                _surgeEarlySampledBarTime = barTime;
            }
            catch { }
        }

        /// <summary>
        /// Read under the same lock EmitTrapped uses, so the count is never taken in the middle of
        /// a trim.
        /// </summary>
        public static int TrappedTradersEventCount
        {
            get { lock (_trappedLock) return _trappedEvents.Count; }
        }

        /// <summary>
        /// Compares a directional bar with the close of the bar that follows it. The directional
        /// bar must close in its top 30% with positive delta, or in its bottom 30% with negative
        /// delta. The following close must then cross back past that bar's midpoint. Example: high
        /// 110, low 100, close 108 and delta above 0 give a position of 0.8, which is strong. The
        /// midpoint is 105, so a following close of 104 emits side 1.
        /// </summary>
        internal void FeedTrappedTraders(
            DateTime barTime,
            double dirHigh,
            double dirLow,
            double dirClose,
            double dirVolume,
            double dirDelta,
            double revClose)
        {
            if (!IsModuleActive(TrappedTradersEnabled, ComponentRegistry.ComponentRule.Level8)) return;

            double range = dirHigh - dirLow;
            // A zero-range bar has no close position and would divide by zero.
            if (range <= 0) return;

            double closePos = (dirClose - dirLow) / range;

            bool dirClosedStrong = closePos >= 0.7 && dirDelta > 0.0;
            bool dirClosedWeak   = closePos <= 0.3 && dirDelta < 0.0;

            if (!dirClosedStrong && !dirClosedWeak) return;

            double midZone = dirLow + range * 0.5;

            if (dirClosedStrong)
            {
                if (revClose < midZone)
                    EmitTrapped(barTime, side: 1, zoneTop: dirHigh, zoneBottom: dirLow, capturedVolume: dirVolume);
            }
            else
            {
                if (revClose > midZone)
                    EmitTrapped(barTime, side: -1, zoneTop: dirHigh, zoneBottom: dirLow, capturedVolume: dirVolume);
            }
        }

        /// <summary>
        /// Trapped events are carried in CandleData: Count holds the side (1 after a strong up
        /// close, -1 after a weak close), Open and Close hold the zone's high and low, and High
        /// holds the directional bar's volume.
        /// </summary>
        private void EmitTrapped(DateTime barTime, int side, double zoneTop, double zoneBottom, double capturedVolume)
        {
            var rec = new CandleData
            {
                Time  = barTime,
                Count = side,
                Open  = zoneTop,
                Close = zoneBottom,
                High  = capturedVolume,
            };
            lock (_trappedLock)
            {
                _trappedEvents.Add(rec);
                if (_trappedEvents.Count > 100_000)
                    _trappedEvents.RemoveRange(0, _trappedEvents.Count - 100_000);
            }

            if (CalibrationAdvisorEnabled)
            {
                try { QualityMonitor.RecordHit(VelnoLiaMainModuleId.TrappedTraders); } catch { }
            }
        }

        public static int UnfinishedBusinessEventCount
        {
            get { lock (_unfinishedLock) return _unfinishedEvents.Count; }
        }

        /// <summary>
        /// Looks up the traded volume at the bar's exact high and low in the volume-analysis price
        /// levels. An extreme whose volume is at or below the configured maximum is recorded as an
        /// event. A bar can produce two events, one for each extreme.
        /// </summary>
        internal void FeedUnfinishedBusiness(DateTime barTime, HistoryItemBar bar)
        {
            if (!IsModuleActive(UnfinishedBusinessEnabled, ComponentRegistry.ComponentRule.Level8)) return;
            if (bar == null) return;

            VolumeAnalysisData vad = null;
            try { vad = bar.VolumeAnalysisData; } catch { }
            if (vad == null || vad.PriceLevels == null || vad.PriceLevels.Count == 0) return;

            // Falls back to 0.01 when the symbol or its tick size is unavailable. Price keys match
            // an extreme within half a tick, so with a 0.25 tick a key within 0.125 of the high
            // counts.
            double tick = 0.01;
            try { if (Symbol != null && Symbol.TickSize > 0) tick = Symbol.TickSize; } catch { }
            double tol = tick * 0.5;

            // -1 marks "no level found at this extreme", which the checks below treat as no event.
            // A level with 0 volume that was found still qualifies.
            double highVol = -1;
            double lowVol  = -1;

            foreach (var kv in vad.PriceLevels)
            {
                var item = kv.Value;
                if (item == null) continue;

                // When several keys fall within tolerance, the last one enumerated wins.
                if (Math.Abs(kv.Key - bar.High) < tol) highVol = item.Volume;
                if (Math.Abs(kv.Key - bar.Low)  < tol) lowVol  = item.Volume;
            }

            int maxLvlVol = Math.Max(1, UnfinishedBusinessMaxLevelVolume);

            if (highVol >= 0 && highVol <= maxLvlVol)
                EmitUnfinished(barTime, isHigh: true,  price: bar.High, levelVolume: highVol);

            if (lowVol >= 0 && lowVol <= maxLvlVol)
                EmitUnfinished(barTime, isHigh: false, price: bar.Low,  levelVolume: lowVol);
        }

        /// <summary>
        /// Unfinished-business events are carried in QuoteData: IsSession is true for the bar high
        /// and false for the low, Value holds the price, and Last holds the volume at that level.
        /// The list is trimmed to the newest 100,000 like the others.
        /// </summary>
        private void EmitUnfinished(DateTime barTime, bool isHigh, double price, double levelVolume)
        {
            var rec = new QuoteData
            {
                Time      = barTime,
                IsSession = isHigh,
                Value     = price,
                Last      = levelVolume,
            };
            lock (_unfinishedLock)
            {
                _unfinishedEvents.Add(rec);
                if (_unfinishedEvents.Count > 100_000)
                    _unfinishedEvents.RemoveRange(0, _unfinishedEvents.Count - 100_000);
            }

            if (CalibrationAdvisorEnabled)
            {
                try { QualityMonitor.RecordHit(VelnoLiaMainModuleId.UnfinishedBusiness); } catch { }
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so a comma-decimal locale cannot
        /// corrupt the CSV columns.
        /// </summary>
        static CultureInfo Inv => CultureInfo.InvariantCulture;

        /// <summary>
        /// Creates the log folder under the user's Documents folder on every call; a failure is
        /// ignored, and opening a file in it then throws inside the caller's try.
        /// </summary>
        static string GetTickLogDirectory()
        {
            string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string dir    = Path.Combine(myDocs, "QuaneRa_TickLogs");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// FileShare.Read lets other programs read the files while they are being written. The
        /// header is written only when the file did not exist before, so appending to an existing
        /// day's file never repeats it.
        /// </summary>
        static StreamWriter OpenAppend(string path, string headerIfNew)
        {
            bool fileExisted = File.Exists(path);
            var sw = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8);
            if (!fileExisted && !string.IsNullOrEmpty(headerIfNew)) sw.WriteLine(headerIfNew);
            return sw;
        }

        /// <summary>
        /// Its callers here hold _tickLogLock. The writers are reused while the symbol and UTC
        /// calendar day match. A new symbol or a date rollover closes all four and opens that
        /// symbol's files for the new day, named like SYM_yyMMdd_ticks.csv, with '/' and '\'
        /// replaced by '_'.
        /// </summary>
        static void EnsureTickLogWritersLocked(string symbolName, DateTime nowUtc)
        {
            DateTime day = nowUtc.Date;
            if (_tickWriter != null && _bookWriter != null && _quoteWriter != null && _depthWriter != null
                && _tickLogSymbol == symbolName && _tickLogDateUtc == day) return;

            CloseTickLogWritersLocked();
            try
            {
                string dir  = GetTickLogDirectory();
                string safe = string.IsNullOrEmpty(symbolName) ? "UNKNOWN" : symbolName.Replace('/', '_').Replace('\\', '_');
                string d    = day.ToString("yyMMdd");
                _tickWriter  = OpenAppend(Path.Combine(dir, safe + "_" + d + "_ticks.csv"),
                                          "ts_ns,price,size,bid,ask,aggressor,tick_dir");
                _bookWriter  = OpenAppend(Path.Combine(dir, safe + "_" + d + "_book.csv"),
                                          "ts_ns,bid,bid_size,ask,ask_size,bid_vol_top5,ask_vol_top5,bid_vol_top10,ask_vol_top10");
                _quoteWriter = OpenAppend(Path.Combine(dir, safe + "_" + d + "_quotes.csv"),
                                          "ts_ns,bid,bid_size,ask,ask_size,bid_tick_dir,ask_tick_dir");
                _depthWriter = OpenAppend(Path.Combine(dir, safe + "_" + d + "_depth.csv"),
                                          "ts_ns,event_id,side,level,price,size,implied_size,n_orders,broker,closed");
                _tickLogSymbol  = symbolName;
                _tickLogDateUtc = day;
                _pendingWrites  = 0;
                _lastFlushUtc   = nowUtc;
            }
            catch { CloseTickLogWritersLocked(); }
        }

        /// <summary>
        /// Flushes before disposing and catches errors per writer, so one failing file does not
        /// stop the others from closing.
        /// </summary>
        static void CloseTickLogWritersLocked()
        {
            try { _tickWriter?.Flush();  _tickWriter?.Dispose();  } catch { }
            try { _bookWriter?.Flush();  _bookWriter?.Dispose();  } catch { }
            try { _quoteWriter?.Flush(); _quoteWriter?.Dispose(); } catch { }
            try { _depthWriter?.Flush(); _depthWriter?.Dispose(); } catch { }
            _tickWriter = _bookWriter = _quoteWriter = _depthWriter = null;
        }

        /// <summary>
        /// A DateTime tick is 100 ns, so the tick offset from the Unix epoch times 100 gives
        /// nanoseconds. Example: one second after the epoch is 10,000,000 ticks, which becomes
        /// 1,000,000,000 ns. The value is only correct when the time passed in is UTC.
        /// </summary>
        static long ToEpochNanos(DateTime utc)
        {
            const long UnixEpochTicks = 621355968000000000L;
            long deltaTicks = utc.Ticks - UnixEpochTicks;
            return deltaTicks * 100L;
        }

        /// <summary>
        /// Flushes all four writers once enough lines have piled up or enough time has passed, so
        /// lines reach disk in batches rather than one by one.
        /// </summary>
        static void MaybeFlushLocked(DateTime nowUtc)
        {
            if (_pendingWrites >= FlushThreshold || (nowUtc - _lastFlushUtc) >= FlushInterval)
            {
                try { _tickWriter?.Flush();  } catch { }
                try { _bookWriter?.Flush();  } catch { }
                try { _quoteWriter?.Flush(); } catch { }
                try { _depthWriter?.Flush(); } catch { }
                _pendingWrites = 0;
                _lastFlushUtc  = nowUtc;
            }
        }

        /// <summary>
        /// "R" formats a double so that it parses back to the same value, so prices logged here are
        /// not rounded.
        /// </summary>
        static string Fmt(double v) => v.ToString("R", Inv);

        /// <summary>
        /// Double-checked start: the volatile flag avoids taking the lock on every log call, and
        /// the second check under the lock stops two threads from each starting a logger. The
        /// shutdown event is reset before the thread starts, so ShutdownTickLogger waits for this
        /// new thread.
        /// </summary>
        static void EnsureLogThreadStarted()
        {
            if (_logThreadRun) return;
            lock (_tickLogLock)
            {
                if (_logThreadRun) return;
                _logThreadRun = true;
                _logShutdownDone.Reset();
                _logThread = new Thread(LogThreadLoop)
                {
                    IsBackground = true,
                    Name         = "QuaneRa.TickLogger",
                    Priority     = ThreadPriority.BelowNormal
                };
                _logThread.Start();
            }
        }

        /// <summary>
        /// When 200,000 entries are queued, new lines are counted as dropped and discarded instead
        /// of growing memory without bound. The LogEntry fields are reused: Side holds the file
        /// kind, Message the symbol, Time the timestamp and Source the CSV line.
        /// </summary>
        static void Enqueue(LogKind kind, string sym, DateTime utc, string line)
        {
            if (Interlocked.Read(ref _queueCount) >= 200_000)
            {
                Interlocked.Increment(ref _queueDropped);
                return;   
            }
            _logQueue.Enqueue(new LogEntry { Side = kind, Message = sym, Time = utc, Source = line });
            Interlocked.Increment(ref _queueCount);
            // Wakes the logger thread if it is waiting in its idle wait.
            _logSignal.Set();
        }

        /// <summary>
        /// Takes entries off the queue one at a time. When the queue is empty it flushes on the
        /// time interval and then waits up to 200 ms for a signal, so an idle logger still flushes
        /// periodically.
        /// </summary>
        static void LogThreadLoop()
        {
            try
            {
                while (_logThreadRun)
                {
                    if (_logQueue.TryDequeue(out LogEntry e))
                    {
                        Interlocked.Decrement(ref _queueCount);
                        ProcessEntry(e);
                    }
                    else
                    {
                        var now = DateTime.UtcNow;
                        lock (_tickLogLock)
                        {
                            if (_tickWriter != null && (now - _lastFlushUtc) >= FlushInterval)
                                MaybeFlushLocked(now);
                        }
                        _logSignal.Wait(200);
                        // Reset after Wait so that a Set arriving during processing is not cleared
                        // before the queue is checked again.
                        _logSignal.Reset();
                    }
                }
                // After a stop request, whatever is still queued is written before the writers
                // close, so lines enqueued before shutdown are not lost.
                while (_logQueue.TryDequeue(out LogEntry e))
                {
                    Interlocked.Decrement(ref _queueCount);
                    ProcessEntry(e);
                }
                lock (_tickLogLock) { CloseTickLogWritersLocked(); }
            }
            catch { }
            finally { _logShutdownDone.Set(); }
        }

        /// <summary>
        /// Opens or rolls over the writers using the entry's own time and symbol, so the day's file
        /// follows the event timestamp and not the time it is dequeued. The kinds map to files as
        /// None to ticks, Long to book, Short to quotes and Flat to depth.
        /// </summary>
        static void ProcessEntry(LogEntry e)
        {
            lock (_tickLogLock)
            {
                EnsureTickLogWritersLocked(e.Message, e.Time);
                StreamWriter sw;
                switch (e.Side)
                {
                    case LogKind.None:  sw = _tickWriter;  break;
                    case LogKind.Long:  sw = _bookWriter;  break;
                    case LogKind.Short: sw = _quoteWriter; break;
                    case LogKind.Flat:  sw = _depthWriter; break;
                    default: return;
                }
                if (sw == null) return;
                try { sw.WriteLine(e.Source); _pendingWrites++; } catch { }
                MaybeFlushLocked(e.Time);
            }
        }

        /// <summary>
        /// Each logger method builds its line on the caller's thread and leaves only file I/O to
        /// the logger thread; its columns match the header written by EnsureTickLogWritersLocked.
        /// </summary>
        internal static void LogTickLine(string symbolName, DateTime nowUtc,
            double price, double size, double bid, double ask,
            int aggressor, int tickDir)
        {
            EnsureLogThreadStarted();
            long ts = ToEpochNanos(nowUtc);
            var sb  = new StringBuilder(96);
            sb.Append(ts).Append(',')
              .Append(Fmt(price))  .Append(',')
              .Append(Fmt(size))   .Append(',')
              .Append(Fmt(bid))    .Append(',')
              .Append(Fmt(ask))    .Append(',')
              .Append(aggressor)   .Append(',')
              .Append(tickDir);
            Enqueue(LogKind.None, symbolName, nowUtc, sb.ToString());
        }

        internal static void LogBookLine(string symbolName, DateTime nowUtc,
            double bid, double bidSize, double ask, double askSize,
            double bidVolTop5, double askVolTop5,
            double bidVolTop10, double askVolTop10)
        {
            EnsureLogThreadStarted();
            long ts = ToEpochNanos(nowUtc);
            var sb  = new StringBuilder(128);
            sb.Append(ts).Append(',')
              .Append(Fmt(bid))        .Append(',')
              .Append(Fmt(bidSize))    .Append(',')
              .Append(Fmt(ask))        .Append(',')
              .Append(Fmt(askSize))    .Append(',')
              .Append(Fmt(bidVolTop5)) .Append(',')
              .Append(Fmt(askVolTop5)) .Append(',')
              .Append(Fmt(bidVolTop10)).Append(',')
              .Append(Fmt(askVolTop10));
            Enqueue(LogKind.Long, symbolName, nowUtc, sb.ToString());
        }

        internal static void LogQuoteLine(string symbolName, DateTime nowUtc,
            double bid, double bidSize, double ask, double askSize,
            int bidTickDir, int askTickDir)
        {
            EnsureLogThreadStarted();
            long ts = ToEpochNanos(nowUtc);
            var sb  = new StringBuilder(96);
            sb.Append(ts)        .Append(',')
              .Append(Fmt(bid))  .Append(',')
              .Append(Fmt(bidSize)).Append(',')
              .Append(Fmt(ask))  .Append(',')
              .Append(Fmt(askSize)).Append(',')
              .Append(bidTickDir).Append(',')
              .Append(askTickDir);
            Enqueue(LogKind.Short, symbolName, nowUtc, sb.ToString());
        }

        internal static void LogDepthLevel(string symbolName, DateTime nowUtc,
            long eventId, char side, int level,
            double price, double size, double impliedSize, int nOrders, string broker, bool closed)
        {
            EnsureLogThreadStarted();
            long ts    = ToEpochNanos(nowUtc);
            string brk = broker ?? string.Empty;
            // Quotes the broker field the usual CSV way when it contains a comma, quote or line
            // break: it is wrapped in quotes and any inner quote is doubled, so a"b becomes
            // "a""b".
            if (brk.IndexOfAny(new[] { ',', '\"', '\n', '\r' }) >= 0)
                brk = "\"" + brk.Replace("\"", "\"\"") + "\"";
            var sb = new StringBuilder(128);
            sb.Append(ts)             .Append(',')
              .Append(eventId)        .Append(',')
              .Append(side)           .Append(',')
              .Append(level)          .Append(',')
              .Append(Fmt(price))     .Append(',')
              .Append(Fmt(size))      .Append(',')
              .Append(Fmt(impliedSize)).Append(',')
              .Append(nOrders)        .Append(',')
              .Append(brk)            .Append(',')
              .Append(closed ? 1 : 0);
            Enqueue(LogKind.Flat, symbolName, nowUtc, sb.ToString());
        }

        /// <summary>
        /// Atomic, so concurrent callers get distinct ids; the first id is 1.
        /// </summary>
        internal static long NextDepthEventId()
        {
            return Interlocked.Increment(ref _depthEventSeq);
        }

        /// <summary>
        /// Writes one metadata row per symbol per UTC day to a per-symbol session file. The key is
        /// checked once without the lock and again under it, so racing callers write a single row.
        /// The key is stored only after a successful write, so a failed write is tried again on the
        /// next call.
        /// </summary>
        internal static void LogSessionMetaIfNew(string symbolName, DateTime nowUtc,
            string exchange, string expiration,
            double tickSize, double lotSize, double contractSize, string currency)
        {
            string key = symbolName + "|" + nowUtc.Date.ToString("yyMMdd");
            if (_sessionMetaWrittenKey == key) return;
            lock (_tickLogLock)
            {
                if (_sessionMetaWrittenKey == key) return;
                try
                {
                    string dir  = GetTickLogDirectory();
                    string safe = string.IsNullOrEmpty(symbolName) ? "UNKNOWN" : symbolName.Replace('/', '_').Replace('\\', '_');
                    string path = Path.Combine(dir, safe + "_session.csv");
                    bool fileExisted = File.Exists(path);
                    using (var sw = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8))
                    {
                        if (!fileExisted)
                            sw.WriteLine("ts_ns,symbol,exchange,expiration,tick_size,lot_size,contract_size,currency");
                        long ts = ToEpochNanos(nowUtc);
                        sw.Write(ts); sw.Write(',');
                        sw.Write(symbolName ?? "");   sw.Write(',');
                        sw.Write(exchange   ?? "");   sw.Write(',');
                        sw.Write(expiration ?? "");   sw.Write(',');
                        sw.Write(Fmt(tickSize));      sw.Write(',');
                        sw.Write(Fmt(lotSize));       sw.Write(',');
                        sw.Write(Fmt(contractSize));  sw.Write(',');
                        sw.WriteLine(currency ?? ""); 
                    }
                    _sessionMetaWrittenKey = key;
                }
                catch { }
            }
        }

        /// <summary>
        /// Stops the logger and waits up to 3 seconds for it to drain. It then closes the writers
        /// and clears the symbol and date whether or not the thread finished, so the next log call
        /// reopens the files.
        /// </summary>
        internal static void ShutdownTickLogger()
        {
            if (_logThreadRun)
            {
                _logThreadRun = false;
                _logSignal.Set();
                _logShutdownDone.Wait(TimeSpan.FromSeconds(3));
            }
            lock (_tickLogLock) { CloseTickLogWritersLocked(); _tickLogSymbol = null; _tickLogDateUtc = DateTime.MinValue; }
        }

        /// <summary>
        /// Closed-bar handling is handed to the signal evaluation engine with the absolute bar
        /// index.
        /// </summary>
        private void ProcessClosedBar(int absIndex)
        {
            signalEvaluationEngine.Notify(absIndex);
        }

        private void EvaluateBarCore(
            int absIndex,
            PlanState rt,
            Transform committedState,
            MtfDecision mtf,
            bool isLivePreview,
            out IndicatorState snapshot,
            out Transform resultingState)
        {
            signalEvaluationEngine.ProcessBar(
                absIndex,
                rt,
                committedState,
                mtf,
                isLivePreview,
                out snapshot,
                out resultingState);
        }

        /// <summary>
        /// Weakens a composite LVN for a live preview of a bar that has not closed. A specific
        /// event type becomes preliminary: PreliminaryInteraction when its score is 1.5 or less,
        /// otherwise None, and its event confidence is scaled. Base stage, persistence, structural
        /// confidence and text fields are then reset from the result.
        /// </summary>
        private static void DowngradeLivePreviewCompositeLvn(ref CompositeLvn lvn, double eventConfidenceMultiplier, double structuralConfidenceMultiplier)
        {
            if (!lvn.IsActive) return;
            if (lvn.EventType != EventKind.None && lvn.EventType != EventKind.LegacyLvnInteraction)
            {
                lvn.IsPreliminary = true;
                lvn.EventType = lvn.EventScore <= 1.5 ? EventKind.PreliminaryInteraction : EventKind.None;
                lvn.EventConfidence *= eventConfidenceMultiplier;
            }

            lvn.BaseStage        = ResolveCompositeLvnBaseStage(lvn.EventType);
            lvn.PersistenceBars  = 0;
            lvn.StructuralConfidence *= structuralConfidenceMultiplier;
            lvn.InteractionState = string.Empty;
            lvn.BreakQuality     = string.Empty;
            lvn.LevelSummary     = "Preliminary " + BuildCompositeLvnSummary(lvn);
        }

        private void EvaluatePreparedBarCore(PlanRecord input, PlanState rt, Transform committedState, IndicatorInputs storage, MtfDecision mtf, bool isLivePreview, out IndicatorState snapshot, out Transform resultingState)
        {
            // The micro context is built only when it is not already available and the micro
            // runtime is ready. A chart bar (one with an offset) is read at its close, a frame bar
            // at its time.
            if (MicroRuntime != null && MicroSubscriptionsReady && !input.MicroContext.IsAvailable)
            {
                input.MicroContext = BuildMicroModulationContext(input.Evaluation.providerIndex >= 0 ? ResolvePrimaryBarCloseTime(input.Evaluation.absoluteIndex) : input.Evaluation.BarIndex, 0, false, input.Evaluation, storage.Levels());
                // Only positive values replace the cached daily loss limit and slippage estimate,
                // so a context that reports 0 keeps the previous values.
                if (input.MicroContext.DynamicDailyLossLimit > 0) _dynamicDailyLossLimit = input.MicroContext.DynamicDailyLossLimit;
                if (input.MicroContext.SlippageEstimateTicks > 0) _expectedSlippageTicks = input.MicroContext.SlippageEstimateTicks;
            }

            signalEvaluationEngine.ProcessClosedBar2(
                input,
                rt,
                committedState,
                storage,
                mtf,
                isLivePreview,
                out snapshot,
                out resultingState);
        }

        private Balance AnalyzeClosedBarContext(App.Planning.Session context, PlanState rt, double prevHigh, double prevLow)
        {
            return signalEvaluationEngine.ComputeBandState(context, rt, prevHigh, prevLow);
        }

        /// <summary>
        /// Splits a close location into thirds; with a 0-to-1 location, 0.8 is High, 0.5 is Middle
        /// and 0.2 is Low.
        /// </summary>
        private static SignalBand ResolveCloseBand(double closeLocation)
        {
            if (closeLocation >= 2.0 / 3.0) return SignalBand.High;
            if (closeLocation <= 1.0 / 3.0) return SignalBand.Low;
            return SignalBand.Middle;
        }

        // Outcome a closed-bar evaluation starts with; notes are appended as it is evaluated.
        private const string SignalOutcomeEntryMissed = "EntryMissed";

        /// <summary>
        /// The committed state's dominant side is copied into the decision, and the text fields
        /// start empty rather than null, so later steps can append to them or compare them safely.
        /// </summary>
        private static Document CreateClosedBarEvaluationState(
            int absIndex,
            Transform committedState)
        {
            return new Document
            {
                Outcome = SignalOutcomeEntryMissed,
                Evaluation = new App.Planning.Session { AbsoluteIndex = absIndex },
                Decision = new Segment
                {
                    PriceOnlyDominantSide = committedState.DominantSide
                },
                Structure = new ExportOptions
                {
                    FailedBreakoutDirection = string.Empty,
                    FailedAuctionDirection = string.Empty,
                    Interaction = string.Empty
                },
                Execution = new Route
                {
                    EntryBlockReason = string.Empty
                }
            };
        }

        /// <summary>
        /// These wrappers pass the document by ref to the composite LVN scorer, so its changes land
        /// in the caller's document.
        /// </summary>
        private static void ApplyCompositeLvnScoreAdjustment(PlanState rt, ref Document state)
        {
            CompositeLvnScorer.ApplyExecutionPenalty(rt, ref state);
        }

        private static void ApplyCompositeMtfHierarchyScoreAdjustment(PlanState rt, MtfDecision mtf, ref Document state)
        {
            CompositeLvnScorer.ApplyPocketSizeAdjustment(rt, mtf, ref state);
        }

        private static void ApplyCompositeMtfHierarchyStructuralOutcome(PlanState rt, MtfDecision mtf, ref Document state)
        {
            CompositeLvnScorer.UpdateSignalState(rt, mtf, ref state);
        }

        private static void ApplyCompositeLvnStructuralEventOutcome(PlanState rt, MtfDecision mtf, ref Document state)
        {
            CompositeLvnScorer.RefreshEventState(rt, mtf, ref state);
        }

        private static CompositeStage ResolveCompositeLvnBaseStage(EventKind eventType)
        {
            return CompositeLvnScorer.ToEventSide(eventType);
        }

        private static double ResolveCompositeLvnStageWeight(CompositeStage stage)
        {
            return CompositeLvnScorer.ResolveStrengthWeight(stage);
        }

        private static string BuildCompositeLvnSummary(CompositeLvn lvn)
        {
            return CompositeLvnScorer.BuildStateSummary(lvn);
        }

        /// <summary>
        /// Per bar, in this order: every accumulator decays, then the impulses are added, then the
        /// opposite side is suppressed, then all values are clamped at zero. Example with decay 0.9
        /// and suppression 0.8: Bull 10 with an impulse of 2 becomes 11, and Bear 5 decays to 4.5
        /// and is then suppressed to 3.6.
        /// </summary>
        private static void ApplyDecayAndImpulses(
            ref Transform seed,
            PlanState rt,
            double bullImpulse,
            double bearImpulse,
            double rejectionTopImpulse,
            double rejectionBottomImpulse,
            double absorptionBottomImpulse,
            double absorptionTopImpulse)
        {
            // Decay is kept within 0.50..0.99 and suppression within 0.50..1.00, so history never
            // vanishes in one bar or grows without limit.
            double decay = Math.Max(0.50, Math.Min(0.99, rt.AccumulationDecay));
            double suppressionMultiplier = Math.Max(0.50, Math.Min(1.00, rt.AccumulationSuppressionMultiplier));

            seed.Bull *= decay; seed.Bear *= decay; seed.RejectTop *= decay; seed.RejectBottom *= decay; seed.AbsorbBottom *= decay; seed.AbsorbTop *= decay;

            seed.Bull += bullImpulse; seed.Bear += bearImpulse; seed.RejectTop += rejectionTopImpulse; seed.RejectBottom += rejectionBottomImpulse; seed.AbsorbBottom += absorptionBottomImpulse; seed.AbsorbTop += absorptionTopImpulse;

            // Any bullish-side impulse damps the bearish accumulators, and any bearish-side
            // impulse damps the bullish ones; when both occur, both sides are damped.
            if (bullImpulse > 0.0 || rejectionBottomImpulse > 0.0 || absorptionBottomImpulse > 0.0)
            {
                seed.Bear *= suppressionMultiplier; seed.RejectTop *= suppressionMultiplier; seed.AbsorbTop *= suppressionMultiplier;
            }

            if (bearImpulse > 0.0 || rejectionTopImpulse > 0.0 || absorptionTopImpulse > 0.0)
            {
                seed.Bull *= suppressionMultiplier; seed.RejectBottom *= suppressionMultiplier; seed.AbsorbBottom *= suppressionMultiplier;
            }

            seed.Bull = ClampNonNegative(seed.Bull); seed.Bear = ClampNonNegative(seed.Bear); seed.RejectTop = ClampNonNegative(seed.RejectTop); seed.RejectBottom = ClampNonNegative(seed.RejectBottom); seed.AbsorbBottom = ClampNonNegative(seed.AbsorbBottom); seed.AbsorbTop = ClampNonNegative(seed.AbsorbTop);
        }

        /// <summary>
        /// Resets the decision and structure flags before a regime is chosen, so nothing from an
        /// earlier evaluation of the same document carries over.
        /// </summary>
        private static void InitializeClosedBarDecision(PlanState rt, ref Document state)
        {
            state.decision.RegimeState = MarketRegime.Balanced;
            state.decision.MarketConditionTag = SignalStrength.Undefined;
            state.decision.ConfidenceOnChosenSide = 0;
            state.decision.Direction = 0;
            // The modulation revision is the bar index plus the configured delay; for example, bar
            // 120 with a delay of 3 gives 123.
            state.decision.ModulationRevision = state.Evaluation.AbsoluteIndex + rt.ModulationDelay;
            state.structure.OpposingImpulseKilledAcceptance = false;
            state.structure.SetupFamilyOverride = false;
            state.structure.LegacyBlockingCohort = false;
            state.structure.StructuralContradictionOverride = false;
            state.structure.FailedBreakoutDirection = string.Empty;
            state.structure.FailedAuctionDirection = string.Empty;
        }

        /// <summary>
        /// Detects a continuation that an opposing impulse has broken. A bull-family side with a
        /// bearish counter impulse flips to direction -1 when Strength is at least BullPressure
        /// times the conflict ceiling and also at least the failure floor; the bear case mirrors
        /// this. Example: BullPressure 0.6 and ceiling 0.8 require a Strength of at least 0.48, as
        /// well as the floor.
        /// </summary>
        private static bool TryResolveClosedBarFailureRegime(
            PlanState rt,
            double bullishCounterImpulse,
            double bearishCounterImpulse,
            ref Document state)
        {
            ref Segment evaluation = ref state.decision;
            bool isBullFamily = IsBullFamily(evaluation.PriceOnlyDominantSide);
            bool isBearFamily = IsBearFamily(evaluation.PriceOnlyDominantSide);
            // The stricter of the two floors applies.
            double failureFloor = Math.Max(rt.FailFloor, rt.ContinuationFailNeutral);

            if (isBullFamily && bearishCounterImpulse > 0.0 && evaluation.Strength >= evaluation.BullPressure * rt.ContinuationConflictCeiling && evaluation.Strength >= failureFloor)
            {
                evaluation.RegimeState = MarketRegime.ContinuationFailure;
                state.structure.OpposingImpulseKilledAcceptance = true;
                evaluation.Direction = -1;
                evaluation.ConfidenceOnChosenSide = Math.Max(evaluation.BullPressure, evaluation.Strength);
                return true;
            }

            if (isBearFamily && bullishCounterImpulse > 0.0 && evaluation.BullPressure >= evaluation.Strength * rt.ContinuationConflictCeiling && evaluation.BullPressure >= failureFloor)
            {
                evaluation.RegimeState = MarketRegime.BearContinuationFailure;
                state.structure.OpposingImpulseKilledAcceptance = true;
                evaluation.Direction = 1;
                evaluation.ConfidenceOnChosenSide = Math.Max(evaluation.BullPressure, evaluation.Strength);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks acceptance, rejection, failed breakout down, failed breakout up, failed auction
        /// up and failed auction down in that order, and the first that matches sets the regime.
        /// Earlier checks therefore take priority when several scores pass their floors.
        /// </summary>
        private static bool TryResolveClosedBarPrimaryRegime(PlanState rt, ref Document state)
        {
            ref Segment evaluation = ref state.decision;
            if (evaluation.Scores.AcceptanceScore >= rt.ImmediateAcceptanceFloor && evaluation.Scores.AcceptanceScore >= evaluation.Strength)
            {
                // With a bull impulse, the acceptance regime is MixedAcceptance when the dominant
                // side is in the bull acceptance family, otherwise WeakMixedAcceptance; with no
                // bull impulse it is plain Acceptance.
                evaluation.RegimeState = state.Impulses.Bull > 0.0 && IsBullAcceptanceFamily(evaluation.PriceOnlyDominantSide)
                    ? MarketRegime.MixedAcceptance
                    : state.Impulses.Bull > 0.0 ? MarketRegime.WeakMixedAcceptance : MarketRegime.Acceptance;
                evaluation.Direction = 1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.AcceptanceScore;
                return true;
            }

            if (evaluation.Scores.RejectionScore >= rt.ImmediateRejectionFloor && evaluation.Scores.RejectionScore >= evaluation.BullPressure)
            {
                evaluation.RegimeState = state.Impulses.Bear > 0.0 && IsBearAcceptanceFamily(evaluation.PriceOnlyDominantSide)
                    ? MarketRegime.MixedRejection
                    : state.Impulses.Bear > 0.0 ? MarketRegime.WeakMixedRejection : MarketRegime.Rejection;
                evaluation.Direction = -1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.RejectionScore;
                return true;
            }

            // When the two failed-breakout scores are equal and both pass their floors, the down
            // branch wins because it is checked first.
            if (evaluation.Scores.FailedBreakoutDownRev >= rt.ImmediateAcceptanceFloor && evaluation.Scores.FailedBreakoutDownRev >= evaluation.Scores.FailedBreakoutUpRev)
            {
                evaluation.RegimeState = MarketRegime.BreakoutFailDown;
                evaluation.Direction = -1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.FailedBreakoutDownRev;
                return true;
            }

            if (evaluation.Scores.FailedBreakoutUpRev >= rt.ImmediateRejectionFloor && evaluation.Scores.FailedBreakoutUpRev >= evaluation.Scores.FailedBreakoutDownRev)
            {
                evaluation.RegimeState = MarketRegime.BreakoutFailUp;
                evaluation.Direction = 1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.FailedBreakoutUpRev;
                return true;
            }

            if (evaluation.Scores.FailedAuctionUpRev >= rt.ImmediateRejectionFloor && evaluation.Scores.FailedAuctionUpRev >= evaluation.Scores.FailedAuctionDownRev)
            {
                evaluation.RegimeState = MarketRegime.AuctionFailUp;
                evaluation.Direction = 1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.FailedAuctionUpRev;
                return true;
            }

            // Reached only after every earlier branch has failed, so this one needs only its
            // floor.
            if (evaluation.Scores.FailedAuctionDownRev >= rt.ImmediateAcceptanceFloor)
            {
                evaluation.RegimeState = MarketRegime.AuctionFailDown;
                evaluation.Direction = -1;
                state.structure.SetupFamilyOverride = true;
                evaluation.ConfidenceOnChosenSide = evaluation.Scores.FailedAuctionDownRev;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the signal band from the regime already chosen and the active and strong
        /// thresholds from that band, so it must run after the regime has been set.
        /// </summary>
        private static void ApplyClosedBarDecisionThresholds(PlanState rt, ref Document state)
        {
            state.decision.SignalBand = ResolveSignalBand(state.Decision.RegimeState);
            state.decision.ThresholdUsed = GetActiveThresholdForBand(rt, state.Decision.SignalBand); state.decision.StrongThresholdUsed = GetStrongThresholdForBand(rt, state.Decision.SignalBand);
        }
    }
}
