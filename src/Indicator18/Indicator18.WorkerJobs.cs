/*
 * Holds the small job and closure objects the indicator passes to thread-pool work, UI invokes and
 * async notifications. Each one captures an owner reference plus the values a single call needs.
 * Background jobs read DOM flow snapshots, tick history and cache files, then publish into shared
 * owner state: DOM flow results go to _domFlowPending only when their stamp still matches,
 * footprint bars are merged under _fpLock, and cache writes serialize on _fpDiskLock and go
 * through a side file plus FpAtomicReplace. Long loops poll _removed and the current symbol name
 * so they stop once the chart changes, and finally blocks reset running flags and status strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Contracts;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Input parameter shown in the indicator settings, off by default.
        /// </summary>
        [InputParameter("PyS2 trade overlay", 2304)] public bool PyS2OverlayEnabled = false;
        /// <summary>Set once the indicator is removed from the chart; background jobs check it and stop.</summary>
        internal volatile bool _removed;
        /// <summary>
        /// Current DOM flow; its gen value is what a finished read job compares its Stamp against
        /// before publishing a result.
        /// </summary>
        private DomFlow _domFlow;
        /// <summary>
        /// Latest snapshot handed over by a background read job; it is written from a pool thread,
        /// and only reads whose stamp matched the live generation reach it.
        /// </summary>
        private DomFlowSnapshot _domFlowPending;
        /// <summary>
        /// Save marker for DOM flow writes, kept as an int so Volatile.Write can reset it; the
        /// write job sets it back to 0 when done.
        /// </summary>
        private int _domFlowSaving;
        // Pause between tick-history chunk requests of the deep footprint backfill.
        private const int ServerSendIntervalMs = 1500;

        private sealed partial class ClosureContext
        {
            /// <summary>
            /// Forwards the captured source and active flag to the Discord webhook sender; any
            /// exception is caught here, so the returned task completes normally even when the post
            /// fails.
            /// </summary>
            internal async Task NotifyDiscordAsync()
            {
                try
                {
                    await Owner.SendDiscordWebhookAsync(Source, IsActive);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Same pattern as the Discord path, passing only the source; a failing Slack post does
            /// not fault the returned task.
            /// </summary>
            internal async Task NotifySlackAsync()
            {
                try
                {
                    await Owner.SendSlackWebhookAsync(Source);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Captures an alert message for a later email send; the subject falls back to a resource
        /// text when there is no symbol or it has no name, and the AlertHubScreenshot result is
        /// passed along with it.
        /// </summary>
        private sealed class EmailAlertSender
        {
            public string Message;
            public Indicator18 Owner;

            internal void Send()
            {
                try
                {
                    Owner.SendEmailSmtp(Message, Owner.Symbol?.Name ?? Resources.TextResources.Bbj(), Owner.AlertHubScreenshot());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each Telegram sender just forwards its text to SendTelegramMessageAsync and returns that
        /// task, so errors surface to whoever awaits it.
        /// </summary>
        private sealed class TelegramSignalSender
        {
            public Indicator18 Owner;
            public string Message;
            internal Task Send() => Owner.SendTelegramMessageAsync(Message);
        }

        private sealed class TelegramMessageSender2
        {
            public Indicator18 Owner;
            public string Message;
            internal Task Send() => Owner.SendTelegramMessageAsync(Message);
        }

        /// <summary>
        /// The builder is read only when Send runs, so text appended after the sender was created
        /// is still sent.
        /// </summary>
        private sealed class TelegramBuilderSender
        {
            public Indicator18 Owner;
            public StringBuilder Builder;
            internal Task Send() => Owner.SendTelegramMessageAsync(Builder.ToString());
        }

        private sealed class TelegramExitSender
        {
            public Indicator18 Owner;
            public StringBuilder Builder;
            internal Task Send() => Owner.SendTelegramMessageAsync(Builder.ToString());
        }

        /// <summary>
        /// Loads a DOM flow snapshot for one symbol on a pool thread and hands it to the owner only
        /// if the flow generation it was started for is still live.
        /// </summary>
        private sealed class DomFlowReadJob
        {
            public string SymbolName;
            public double Step;
            public int Depth;
            public int Limit;
            public long Stamp;
            public Indicator18 Owner;
            internal void Run(object state)
            {
                DomFlowSnapshot result;
                try
                {
                    // DomFlowPath maps the symbol to its file; Step, Depth and Limit are passed
                    // through to the reader unchanged.
                    result = DomFlowRead(DomFlowPath(SymbolName), SymbolName, Step, Depth, Limit);
                }
                catch (Exception ex)
                {
                    // A failed read still yields a snapshot, whose a field carries a resource
                    // prefix plus the exception type name, so the consumer gets a result instead
                    // of nothing.
                    result = new DomFlowSnapshot { a = Resources.TextResources.BbK() + ex.GetType().Name };
                }
                // The stamp is set on both the success and the failure path so the consumer can
                // match the snapshot to its request.
                result.cjv = Stamp;
                // Read once into a local so the null check and the gen comparison look at the same
                // object even if _domFlow is replaced meanwhile. Example: a job started with Stamp
                // 7 finishes after the flow moved to gen 8, so its result is dropped.
                var flow = Owner._domFlow;
                if (flow != null && flow.gen == Stamp)
                    Owner._domFlowPending = result;
            }
        }

        /// <summary>
        /// Saves a DOM flow snapshot on a pool thread, optionally logging the written path, and
        /// releases the owner's save marker on every path.
        /// </summary>
        private sealed class DomFlowWriteJob
        {
            public DomFlowSnapshot Result;
            public bool LogResult;
            public Indicator18 Owner;
            internal void Run(object state)
            {
                try
                {
                    string path = DomFlowWrite(Result);
                    if (LogResult)
                        DomFlowLog(Resources.TextResources.Bbk() + path);
                }
                catch (Exception ex)
                {
                    // Write errors are logged with type name and message instead of being thrown,
                    // since nothing awaits a pool callback.
                    DomFlowLog(Resources.TextResources.BbL() + ex.GetType().Name + Resources.TextResources.cA() + ex.Message);
                }
                finally
                {
                    // In finally, so the marker drops back to 0 whether or not the write
                    // succeeded.
                    Volatile.Write(ref Owner._domFlowSaving, 0);
                }
            }
        }

        /// <summary>
        /// Carries the arguments for DomMarkApplyOnUi so the call can be queued as a parameterless
        /// delegate.
        /// </summary>
        private sealed class DomMarkApplyJob
        {
            public Indicator18 Owner;
            public long Key;
            public long Stamp;
            public bool Highlight;
            public Color Color;
            internal void Run() => Owner.DomMarkApplyOnUi(Key, Stamp, Highlight, Color);
        }

        /// <summary>
        /// Wraps a callback so any exception it throws stops here; Invoke2 fits callbacks that
        /// receive a state object, such as a pool work item, and Invoke3 fits a plain Action.
        /// </summary>
        private sealed class SafeInvoker
        {
            public Action Callback;
            internal void Invoke2(object state)
            {
                try
                {
                    Callback();
                }
                catch
                {
                }
            }

            internal void Invoke3()
            {
                try
                {
                    Callback();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Bundles a DomSva request with the symbol to load for, run later through DomSvaLoad on
        /// the owner.
        /// </summary>
        private sealed class DomSvaLoadJob
        {
            public DomSvaState Request;
            public Symbol TargetSymbol;
            public Indicator18 Owner;
            internal void Run() => Owner.DomSvaLoad(Request, TargetSymbol);
        }

        /// <summary>
        /// Runs DomSvaParkSweep for the captured request; the state argument is ignored.
        /// </summary>
        private sealed class DomSvaParkSweepJob
        {
            public DomSvaState Request;
            internal void Run(object state) => DomSvaParkSweep(Request);
        }

        /// <summary>
        /// Shared box for a cache path; DiskLoadWorker reads Path only when Run executes, so the
        /// holder may be filled after the worker is created.
        /// </summary>
        private sealed class DiskKeyHolder
        {
            public string Path;
        }

        private sealed class DiskLoadWorker
        {
            public SvaDiskEntry Store;
            public DiskKeyHolder PathHolder;
            internal void Run() => DomSvaDiskLoad(PathHolder.Path, Store);
        }

        /// <summary>
        /// Writes the captured cache snapshot to the given path through DomSvaDiskWrite.
        /// </summary>
        private sealed class DiskWriteWorker
        {
            public string Path;
            public DiskCacheEntry Snapshot;
            internal void Run() => DomSvaDiskWrite(Path, Snapshot);
        }

        /// <summary>
        /// Box for a DOM window; HostRemoveJob picks up whichever host is stored here at the moment
        /// it runs.
        /// </summary>
        private sealed class DomSvaHostHolder
        {
            public DomWindowForm Host;
        }

        /// <summary>
        /// Run asks the held host to capture a snapshot for Key.
        /// </summary>
        private sealed class HostRemoveJob
        {
            public long Key;
            public DomSvaHostHolder Holder;
            internal void Run() => Holder.Host.CaptureSnapshot(Key);
        }

        private sealed class HostStopJob
        {
            public DomWindowForm Host;
            internal void Run() => Host.CloseOverlay();
        }

        /// <summary>
        /// Attaches the owner indicator to the DOM window form when run.
        /// </summary>
        private sealed class AdoptState
        {
            public DomWindowForm Host;
            public Indicator18 Owner;
            internal void Run() => Host.AttachHost(Owner);
        }

        /// <summary>
        /// Hides the window and ignores any exception, such as one thrown if the form was already
        /// disposed.
        /// </summary>
        private sealed class HideRequest
        {
            public DomWindowForm Host;
            internal void Hide2()
            {
                try
                {
                    Host.Hide();
                }
                catch
                {
                }
            }
        }

        private sealed class HostShowJob
        {
            public DomWindowForm Host;
            internal void Show2()
            {
                try
                {
                    Host.Show();
                    // Show alone leaves a minimized window minimized, so the state is restored
                    // before Activate brings it to the front.
                    if (Host.WindowState == FormWindowState.Minimized)
                        Host.WindowState = FormWindowState.Normal;
                    Host.Activate();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Closes the window, ignoring any exception from Close.
        /// </summary>
        private sealed class CloseRequest
        {
            public DomWindowForm Host;
            internal void Close4()
            {
                try
                {
                    Host.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Getters over the owner so a delegate fetches live chart values at call time instead of
        /// values copied when it was built.
        /// </summary>
        private sealed class IndicatorReader
        {
            public Indicator18 Owner;
            internal Symbol GetSymbol() => Owner.Symbol;
            internal int GetCount() => Owner.Count;
            /// <summary>
            /// Returns DateTime.MinValue when there are no bars, because Time(0) needs at least
            /// one.
            /// </summary>
            internal DateTime GetTime() => Owner.Count > 0 ? Owner.Time(0) : DateTime.MinValue;
            internal bool GetUseVolumeAnalysis() => Owner.UseVolumeAnalysisIfAvailable;
        }

        private sealed class CountReader
        {
            public Indicator18 Owner;
            internal int GetCount() => Owner.Count;
        }

        /// <summary>
        /// Pairs the owner with a BarCache; IsCovered returns the cache's NeedsRefresh result for
        /// the given time.
        /// </summary>
        private sealed class CoverageChecker
        {
            public Indicator18 Owner;
            public BarCache Coverage;
            internal int GetVolumeLevel() => global::Trading.SignatureHasher.ComputeSignature(Owner);
            internal bool IsCovered(DateTime time) => Coverage.NeedsRefresh(time);
        }

        private sealed class CountProbe
        {
            public Indicator18 Owner;
            internal int GetBarCount() => Owner.Count;
        }

        /// <summary>
        /// Exposes bar count, history capacities, bar coloring and live-preview confidence
        /// multipliers, each read from the owner at call time.
        /// </summary>
        private sealed class SettingsProbe
        {
            public Indicator18 Owner;
            internal int GetBarCount() => Owner.Count;
            internal int GetWeakHistoryCapacity() => Owner.WeakHistoryCapacity;
            internal int GetStrongHistoryCapacity() => Owner.StrongHistoryCapacity;
            internal bool GetShowBarColoring() => Owner.ShowBarColoring;
            internal double GetLivePreviewEventConfidenceMultiplier() => Owner.LivePreviewEventConfidenceMultiplier;
            internal double GetLivePreviewStructuralConfidenceMultiplier() => Owner.LivePreviewStructuralConfidenceMultiplier;
        }

        private sealed class SymbolProbe
        {
            public Indicator18 Owner;
            internal int GetBarCount() => Owner.Count;
            /// <summary>
            /// Returns an empty string, never null, when the symbol or its name is missing.
            /// </summary>
            internal string GetSymbolName() => Owner.Symbol != null ? Owner.Symbol.Name ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Panel-related settings read from the owner at call time.
        /// </summary>
        private sealed class PanelSettingsProbe
        {
            public Indicator18 Owner;
            internal bool GetShowPanel() => Owner.ShowPanel;
            internal int GetMaxPaintSignals() => Owner.MaxPaintSignals;
            internal bool GetCompactTradingPanel() => Owner.CompactTradingPanel;
            internal int GetWeakSummaryLookbackCount() => Owner.WeakSummaryLookbackCount;
            internal int GetStrongSummaryLookbackCount() => Owner.StrongSummaryLookbackCount;
        }

        /// <summary>
        /// Rebuilds footprint bars for one interval from tick history between FromTime and ToTime,
        /// then adds only the bars the owner lacks.
        /// </summary>
        private sealed class FootprintBackfillJob
        {
            public Symbol HistorySymbol;
            public DateTime FromTime;
            public DateTime ToTime;
            public Indicator18 Owner;
            public long IntervalTicks;
            public double PriceStep;
            public string SymbolName;
            internal void Run()
            {
                // Counts bars actually inserted into the shared map; reported in the status even
                // when zero.
                int added = 0;
                try
                {
                    // Built privately, so the slow history walk holds no lock; only the final
                    // merge takes _fpLock.
                    var bars = new Dictionary<long, FootprintBar>();
                    HistoricalData history = null;
                    try
                    {
                        history = HistorySymbol.GetHistory(Period.TICK1, FromTime, ToTime);
                        int total = history != null ? history.Count : 0;
                        int index = 0;
                        while (index < total)
                        {
                            // Checked per tick so removing the indicator ends a long walk
                            // promptly; bars gathered so far are then not merged either, because
                            // the merge also requires !_removed.
                            if (Owner._removed)
                                break;
                            IHistoryItem item = history[index, SeekOriginHistory.Begin];
                            if (item != null)
                            {
                                double price = 0, volume = 0;
                                int side = 0;
                                if (item is HistoryItemLast last)
                                {
                                    volume = last.Volume;
                                    price = last.Price;
                                    try
                                    {
                                        // A buy aggressor adds to slot 0 and a sell to slot 1;
                                        // anything else, including a flag read that throws, counts
                                        // as unsided in slot 2.
                                        side = last.AggressorFlag switch { AggressorFlag.Buy => 1, AggressorFlag.Sell => -1, _ => 0 };
                                    }
                                    catch { side = 0; }
                                }
                                else
                                {
                                    // Other item types are read by price type; a failed read
                                    // leaves 0, which the positive check below then skips.
                                    try { price = item[PriceType.Last]; } catch { }
                                    try { volume = item[PriceType.Volume]; } catch { }
                                }
                                if (price > 0 && volume > 0)
                                {
                                    // Ticks are grouped by FpBarKeyOf on the tick's left time and
                                    // by price level in PriceStep units. Example: price 101.25
                                    // with step 0.25 gives level 405, and 101.37 also rounds to
                                    // 405 (405.48).
                                    long barKey = Owner.FpBarKeyOf(item.TimeLeft.Ticks, IntervalTicks);
                                    long level = (long)Math.Round(price / PriceStep);
                                    if (!bars.TryGetValue(barKey, out FootprintBar bar))
                                    {
                                        bar = new FootprintBar();
                                        bars[barKey] = bar;
                                    }
                                    if (!bar.barValues.TryGetValue(level, out var values))
                                    {
                                        values = new double[3];
                                        bar.barValues[level] = values;
                                    }
                                    if (side > 0) values[0] += volume; else if (side < 0) values[1] += volume; else values[2] += volume;
                                }
                            }
                            index++;
                        }
                    }
                    catch { }
                    finally
                    {
                        // History is disposed even when the walk fails part way.
                        try { history?.Dispose(); } catch { }
                    }
                    // Merges only if the chart symbol is still the one the job started for, so
                    // ticks of a previous symbol never land in the new symbol's map.
                    if (bars.Count > 0 && !Owner._removed && string.Equals(Owner.Symbol?.Name, SymbolName, StringComparison.Ordinal))
                    {
                        lock (Owner._fpLock)
                        {
                            if (!Owner._fpByInterval.TryGetValue(IntervalTicks, out SortedDictionary<long, FootprintBar> target))
                            {
                                target = new SortedDictionary<long, FootprintBar>();
                                Owner._fpByInterval[IntervalTicks] = target;
                            }
                            foreach (KeyValuePair<long, FootprintBar> pair in bars)
                            {
                                // Existing non-empty bars win: the backfill fills gaps and never
                                // overwrites bars built elsewhere, while empty placeholders are
                                // replaced.
                                if (target.TryGetValue(pair.Key, out FootprintBar existing) && existing.barValues.Count > 0)
                                    continue;
                                target[pair.Key] = pair.Value;
                                added++;
                            }
                        }
                    }
                    // Status carries the inserted-bar count; an unexpected failure sets a fixed
                    // resource text instead, and the running flag is cleared in every case.
                    Owner._fpGapRepairStatus = Resources.TextResources.Bbl() + added.ToString();
                }
                catch { Owner._fpGapRepairStatus = Resources.TextResources.MI(); }
                finally { Owner._fpGapRepairRunning = false; }
            }
        }

        /// <summary>
        /// Fetches older footprint data in chunks, either one per listed day when Times is set or
        /// walking backwards from CursorTime to StartTime, merging each chunk under _fpLock and
        /// pausing ServerSendIntervalMs between requests.
        /// </summary>
        private sealed class DeepBackfillJob
        {
            public List<DateTime> Times;
            public Indicator18 Owner;
            public string SymbolName;
            public long IntervalTicks;
            public Symbol TargetSymbol;
            public double PriceStep;
            public bool SkipCoverageCheck;
            public DateTime CursorTime;
            public DateTime StartTime;
            public string DisplayName;
            internal void Run()
            {
                try
                {
                    if (Times != null)
                    {
                        // Both tallies are passed by ref into every merge and shown in the final
                        // status only when positive.
                        long firstTally = 0, secondTally = 0;
                        int chunks = 0;
                        bool aborted = false;
                        foreach (DateTime day in Times)
                        {
                            // Gives up when the indicator is removed, the chart symbol changes,
                            // the shared observed interval is set and differs from this job's
                            // interval, or SwingLegLookback chunks have been fetched.
                            if (Owner._removed || !string.Equals(Owner.Symbol?.Name, SymbolName, StringComparison.Ordinal) || (_ptObservedIntervalTicks != 0 && _ptObservedIntervalTicks != IntervalTicks) || chunks >= SwingLegLookback)
                            {
                                aborted = true; break;
                            }
                            // Each chunk runs from the day floored to a bar key to 24 hours after
                            // the day, clipped to the start of the current bar; if clipping leaves
                            // nothing, the day is skipped without sleeping.
                            DateTime from = new DateTime(Owner.FpBarKeyOf(day.Ticks, IntervalTicks), DateTimeKind.Utc);
                            DateTime to = day.AddHours(24.0);
                            DateTime nowKey = new DateTime(Owner.FpBarKeyOf(DateTime.UtcNow.Ticks, IntervalTicks), DateTimeKind.Utc);
                            if (to > nowKey) to = nowKey;
                            if (to <= from) { continue; }
                            Owner._fpDeepBfStatus = Resources.TextResources.BbM() + ++chunks + Resources.TextResources.cA() + from.ToString(Resources.TextResources.Ob());
                            Dictionary<long, FootprintBar> primary = new Dictionary<long, FootprintBar>();
                            // Unless the job already targets the 3000000000-tick interval, the
                            // same ticks are also binned into that interval in a second map.
                            Dictionary<long, FootprintBar> secondary = IntervalTicks != 3000000000L ? new Dictionary<long, FootprintBar>() : null;
                            long firstTick, lastTick;
                            Owner.FpDeepFetchChunk(TargetSymbol, PriceStep, IntervalTicks, from, to, primary, secondary, out firstTick, out lastTick);
                            if (primary.Count > 0)
                            {
                                long spanStart, spanEnd;
                                // Derives the span passed to the merge from the requested range
                                // and the first and last tick times the fetch returned.
                                Owner.FpDeepSafeSpan(IntervalTicks, from.Ticks, to.Ticks, firstTick, lastTick, out spanStart, out spanEnd);
                                long secondaryStart = long.MaxValue, secondaryEnd = long.MinValue;
                                if (secondary != null) Owner.FpDeepSafeSpan(3000000000L, from.Ticks, to.Ticks, firstTick, lastTick, out secondaryStart, out secondaryEnd);
                                lock (Owner._fpLock)
                                {
                                    // Rechecked under the lock against _fpSymbol, because the
                                    // symbol may have switched during the fetch; breaking here
                                    // leaves the sweep unrecorded.
                                    if (!string.Equals(Owner._fpSymbol, SymbolName, StringComparison.Ordinal)) { aborted = true; break; }
                                    Owner.FpDeepMergeLocked(IntervalTicks, primary, ref firstTally, spanStart, spanEnd, ref secondTally);
                                    if (secondary != null && secondary.Count > 0) Owner.FpDeepMergeLocked(3000000000L, secondary, ref firstTally, secondaryStart, secondaryEnd, ref secondTally);
                                }
                                if (aborted) break;
                            }
                            Thread.Sleep(ServerSendIntervalMs);
                        }
                        // Only a run that got through every listed day adds the interval to
                        // _fpDeepSweepDone; an aborted run is not recorded.
                        if (!aborted) lock (Owner._fpLock) Owner._fpDeepSweepDone.Add(IntervalTicks);
                        Owner._fpDeepBfStatus = Resources.TextResources.OO() + (secondTally > 0L ? Resources.TextResources.Bbm() + secondTally : Resources.TextResources.DefaultSymbolName()) + (firstTally > 0L ? Resources.TextResources.BbN() + firstTally : Resources.TextResources.DefaultSymbolName());
                    }
                    else
                    {
                        // Cursor mode steps back 24 hours at a time until it reaches StartTime,
                        // takes SwingLegLookback steps, or sees three empty chunks in a row.
                        // Example: StartTime 60 hours before CursorTime gives chunks of about 24,
                        // 24 and 12 hours, then the loop ends with the totals status.
                        int emptyChunks = 0, steps = 0;
                        long firstTally = 0, secondTally = 0;
                        while (CursorTime > StartTime && steps < SwingLegLookback && emptyChunks < 3)
                        {
                            if (Owner._removed) break;
                            if (!string.Equals(Owner.Symbol?.Name, SymbolName, StringComparison.Ordinal)) break;
                            if (_ptObservedIntervalTicks != 0L && _ptObservedIntervalTicks != IntervalTicks) break;
                            // Unless skipped, the walk stops when the covered data ends two or
                            // more hours before now, setting _fpDeepBfNextKickUtc to the current
                            // time.
                            if (!SkipCoverageCheck)
                            {
                                DateTime coverEnd = Owner.FpCoverEndUtc(IntervalTicks);
                                if (coverEnd > DateTime.MinValue && (DateTime.UtcNow - coverEnd).TotalHours >= 2.0)
                                {
                                    Owner._fpDeepBfStatus = Resources.TextResources.Bbn(); Owner._fpDeepBfNextKickUtc = DateTime.UtcNow; break;
                                }
                            }
                            DateTime chunkStart = CursorTime.AddHours(-24.0);
                            if (chunkStart < StartTime) chunkStart = StartTime;
                            // Flooring the start to a bar key keeps chunk edges on bar boundaries,
                            // and the next chunk ends exactly here, so a bar is not split between
                            // two fetches.
                            chunkStart = new DateTime(Owner.FpBarKeyOf(chunkStart.Ticks, IntervalTicks), DateTimeKind.Utc);
                            Owner._fpDeepBfStatus = Resources.TextResources.BbO() + DisplayName + Resources.TextResources.mt() + (steps + 1) + Resources.TextResources.cA() + chunkStart.ToString(Resources.TextResources.Ob());
                            Dictionary<long, FootprintBar> primary = new Dictionary<long, FootprintBar>();
                            Dictionary<long, FootprintBar> secondary = IntervalTicks != 3000000000L ? new Dictionary<long, FootprintBar>() : null;
                            long firstTick, lastTick;
                            Owner.FpDeepFetchChunk(TargetSymbol, PriceStep, IntervalTicks, chunkStart, CursorTime, primary, secondary, out firstTick, out lastTick);
                            // An empty chunk still moves the cursor back; only a non-empty chunk
                            // resets the empty counter.
                            if (primary.Count == 0) { emptyChunks++; }
                            else
                            {
                                emptyChunks = 0;
                                bool reachedCovered = false;
                                long spanStart, spanEnd;
                                Owner.FpDeepSafeSpan(IntervalTicks, chunkStart.Ticks, CursorTime.Ticks, firstTick, lastTick, out spanStart, out spanEnd);
                                long secondaryStart = long.MaxValue, secondaryEnd = long.MinValue;
                                if (secondary != null) Owner.FpDeepSafeSpan(3000000000L, chunkStart.Ticks, CursorTime.Ticks, firstTick, lastTick, out secondaryStart, out secondaryEnd);
                                lock (Owner._fpLock)
                                {
                                    // A break inside the lock leaves the while loop, and the final
                                    // status then depends on where the cursor stopped.
                                    if (!string.Equals(Owner._fpSymbol, SymbolName, StringComparison.Ordinal)) break;
                                    // A true result from merging the primary map ends the walk
                                    // with a dedicated status; the secondary merge result does
                                    // not.
                                    reachedCovered = Owner.FpDeepMergeLocked(IntervalTicks, primary, ref firstTally, spanStart, spanEnd, ref secondTally);
                                    if (secondary != null && secondary.Count > 0) Owner.FpDeepMergeLocked(3000000000L, secondary, ref firstTally, secondaryStart, secondaryEnd, ref secondTally);
                                }
                                if (reachedCovered) { Owner._fpDeepBfStatus = Resources.TextResources.Oo(); break; }
                            }
                            steps++;
                            // The next chunk ends where this one started.
                            CursorTime = chunkStart;
                            Thread.Sleep(ServerSendIntervalMs);
                        }
                        // Totals are shown if the cursor reached StartTime, a distinct text after
                        // three empty chunks; otherwise a status still starting with the
                        // in-progress prefix is replaced by another fixed text, and other statuses
                        // stay as set.
                        if (CursorTime <= StartTime) Owner._fpDeepBfStatus = Resources.TextResources.OO() + (secondTally > 0L ? Resources.TextResources.Bbm() + secondTally : Resources.TextResources.DefaultSymbolName()) + (firstTally > 0L ? Resources.TextResources.BbN() + firstTally : Resources.TextResources.DefaultSymbolName());
                        else if (emptyChunks >= 3) Owner._fpDeepBfStatus = Resources.TextResources.Bbo();
                        else if (Owner._fpDeepBfStatus.StartsWith(Resources.TextResources.BbP(), StringComparison.Ordinal)) Owner._fpDeepBfStatus = Resources.TextResources.Bbp();
                    }
                }
                catch { Owner._fpDeepBfStatus = Resources.TextResources.MI(); }
                finally { Owner._fpDeepBfRunning = false; }
            }
        }

        /// <summary>
        /// Writes a symbol's big-trade rows for one interval to a CSV cache file: a header line,
        /// then one row per index of the five parallel lists, numbers formatted with the invariant
        /// culture.
        /// </summary>
        private sealed class BigTradeCsvWriteJob
        {
            public string SymbolKey;
            public long IntervalKey;
            public List<long> Times, Sizes;
            public List<double> Prices, Deltas, Weights;
            public Indicator18 Owner;
            internal void Run()
            {
                CultureInfo culture = CultureInfo.InvariantCulture;
                long started = Stopwatch.GetTimestamp();
                try
                {
                    // The static _fpDiskLock is taken by every cache writer here, so two of these
                    // jobs never write the same side file at once.
                    lock (_fpDiskLock)
                    {
                        try
                        {
                            string dir = BigTradeCacheDir();
                            Directory.CreateDirectory(dir);
                            string path = Path.Combine(dir, SafeFileName(SymbolKey) + Resources.TextResources.OQ() + IntervalKey.ToString(culture) + Resources.TextResources.jI());
                            // Rows go to a side file first and only then replace the target
                            // through FpAtomicReplace, so the target is never the file being
                            // written row by row.
                            string tempPath = path + Resources.TextResources.y();
                            using (StreamWriter writer = new StreamWriter(tempPath, false, Encoding.UTF8))
                            {
                                writer.WriteLine(Resources.TextResources.BbQ());
                                // One 48-char stack buffer is passed to every FpWNum call.
                                Span<char> buffer = stackalloc char[48];
                                // Times.Count drives the loop, so Sizes, Prices, Deltas and
                                // Weights must hold at least as many entries.
                                for (int i = 0; i < Times.Count; i++)
                                {
                                    FpWNum(writer, Times[i], buffer, culture); writer.Write(',');
                                    FpWNum(writer, Sizes[i], buffer, culture); writer.Write(',');
                                    FpWNum(writer, Prices[i], buffer, culture); writer.Write(',');
                                    FpWNum(writer, Deltas[i], buffer, culture); writer.Write(',');
                                    FpWNum(writer, Weights[i], buffer, culture); writer.WriteLine();
                                }
                            }
                            FpAtomicReplace(tempPath, path);
                        }
                        catch { }
                    }
                }
                finally { Owner._fpSaveDiagWriteMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency; Interlocked.Decrement(ref Owner._fpSaveIoInFlight); }
            }
        }

        /// <summary>
        /// Stores a value and a count for one symbol and interval in a small text file at
        /// FpGapTryPath, using the same lock and side-file replace as the CSV writer.
        /// </summary>
        private sealed class GapFileWriteJob
        {
            public Indicator18 Owner;
            public string SymbolName;
            public long IntervalKey, Value;
            public int Count;
            internal void Run()
            {
                CultureInfo culture = CultureInfo.InvariantCulture;
                lock (_fpDiskLock)
                {
                    try
                    {
                        Directory.CreateDirectory(BigTradeCacheDir());
                        string path = Owner.FpGapTryPath(SymbolName, IntervalKey);
                        string tempPath = path + Resources.TextResources.y();
                        File.WriteAllText(tempPath, Value.ToString(culture) + Resources.TextResources.aT() + Count.ToString(culture));
                        FpAtomicReplace(tempPath, path);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Saves the list of times for one symbol and interval to FpNoDataPath: a header line, then
        /// one invariant-culture number per line.
        /// </summary>
        private sealed class NoDataSaveJob
        {
            public Indicator18 Owner;
            public string SymbolName;
            public long IntervalKey;
            public List<long> Times;
            internal void Run()
            {
                CultureInfo culture = CultureInfo.InvariantCulture;
                lock (_fpDiskLock)
                {
                    try
                    {
                        Directory.CreateDirectory(BigTradeCacheDir());
                        string path = Owner.FpNoDataPath(SymbolName, IntervalKey);
                        string tempPath = path + Resources.TextResources.y();
                        using (StreamWriter writer = new StreamWriter(tempPath, false, Encoding.UTF8))
                        {
                            writer.WriteLine(Resources.TextResources.Bbq());
                            for (int i = 0; i < Times.Count; i++) writer.WriteLine(Times[i].ToString(culture));
                        }
                        FpAtomicReplace(tempPath, path);
                    }
                    catch { }
                }
            }
        }

        private sealed partial class DiskLoadJob
        {
            /// <summary>
            /// Symbol name and interval key naming the cache entry this job loads for the owner.
            /// </summary>
            public string Symbol;
            public long Interval;
            public Indicator18 Owner;
        }
    }
}
