/*
 * Builds multi-timeframe state for Indicator18 from 1-, 5- and 15-minute histories of the current
 * symbol, and tracks a composite pattern state over the chart's closed bars. BarCache loads each
 * frame's history into its IndicatorInstance and re-extracts bars when the history changes. It
 * then feeds closed bars one at a time through the injected DomState delegate and finally
 * assembles an MtfDecision from each frame's latest snapshot. BuildMtfState reports a frame as
 * ready only after ProcessBar has stored a snapshot for it, so Synchronize and RefreshFrames must
 * run first. CompositeController rebuilds or extends the shared StrategyState as closed bars
 * arrive and records events into a pruned snapshot list used for churn reporting. Both holder
 * types reject a null dependency when they are constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
	public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
	{
        private sealed partial class DependencyBag
        {
            /// <summary>
            /// Every dependency is required and a null one throws. evaluateBar is stored in DomState,
            /// which ProcessBar invokes.
            /// </summary>
            public DependencyBag(global::Trading.RiskLimits frames, Func<TradingPlatform.BusinessLayer.Symbol> getSymbol, Func<Int32> getBarCount, Func<DateTime> getLastTime, Func<DateTime> getCurrentTime, Func<Boolean> isEnabled, Indicator18.IDomSnapshot resyncHistory, Indicator18.IDomState evaluateBar, Indicator18.IDomWriter computeBand, Indicator18.IDomReader readVolumeLevels, Indicator18.IDomBuffer fillVolumeLevels)
            {
                // Frames is the state BarCache shares across calls: the three frames and the
                // Level/Since pair that Synchronize compares to decide whether any work is due.
                this.Frames = frames ?? throw new ArgumentNullException(Resources.TextResources.ayK());
                this.GetSymbol = getSymbol ?? throw new ArgumentNullException(Resources.TextResources.ayk());
                this.GetBarCount = getBarCount ?? throw new ArgumentNullException(Resources.TextResources.ayL());
                this.GetLastTime = getLastTime ?? throw new ArgumentNullException(Resources.TextResources.ayl());
                this.GetCurrentTime = getCurrentTime ?? throw new ArgumentNullException(Resources.TextResources.ayM());
                this.IsEnabled = isEnabled ?? throw new ArgumentNullException(Resources.TextResources.aym());
                this.ResyncHistory = resyncHistory ?? throw new ArgumentNullException(Resources.TextResources.ayN());
                this.DomState = evaluateBar ?? throw new ArgumentNullException(Resources.TextResources.ayn());
                this.ComputeBand = computeBand ?? throw new ArgumentNullException(Resources.TextResources.ayO());
                this.ReadVolumeLevels = readVolumeLevels ?? throw new ArgumentNullException(Resources.TextResources.ayo());
                this.FillVolumeLevels = fillVolumeLevels ?? throw new ArgumentNullException(Resources.TextResources.ayP());
            }
        }

        /// <summary>
        /// Holds the StrategyState and the delegates that CompositeController uses. The constructor
        /// throws ArgumentNullException for any null argument, so every field is non-null after
        /// construction and callers need no null checks.
        /// </summary>
        private sealed class IndicatorContext
        {
            /// <summary>
            /// CompositeController reads and writes State in place: order lists, the timeline, the
            /// pattern slots, the index markers and the event snapshots all live here.
            /// </summary>
            public readonly global::Trading.StrategyState State;
            public readonly global::Trading.OrderMarker Config;
            public readonly Func<Int32> GetBarCount;
            public readonly Func<Int32, DateTime> GetBarTime;
            public readonly Indicator18.NameProvider ResolvePreset;
            public readonly Indicator18.LabelFormatter BuildPresetKey;
            public readonly Indicator18.CountHandler CanExtend;
            public readonly Indicator18.CountCalculator CountAdded;
            public readonly Indicator18.ResetHandler ApplyRefresh;
            public readonly Indicator18.SideResolver Evaluate;

            public IndicatorContext(global::Trading.StrategyState state, global::Trading.OrderMarker config, Func<Int32> getBarCount, Func<Int32, DateTime> getBarTime, Indicator18.NameProvider resolvePreset, Indicator18.LabelFormatter buildPresetKey, Indicator18.CountHandler canExtend, Indicator18.CountCalculator countAdded, Indicator18.ResetHandler applyRefresh, Indicator18.SideResolver evaluate)
            {
                this.State = state ?? throw new ArgumentNullException(Resources.TextResources.ayK());
                this.Config = config ?? throw new ArgumentNullException(Resources.TextResources.ayp());
                this.GetBarCount = getBarCount ?? throw new ArgumentNullException(Resources.TextResources.ayL());
                this.GetBarTime = getBarTime ?? throw new ArgumentNullException(Resources.TextResources.ayQ());
                this.ResolvePreset = resolvePreset ?? throw new ArgumentNullException(Resources.TextResources.ayq());
                this.BuildPresetKey = buildPresetKey ?? throw new ArgumentNullException(Resources.TextResources.ayR());
                this.CanExtend = canExtend ?? throw new ArgumentNullException(Resources.TextResources.ayr());
                this.CountAdded = countAdded ?? throw new ArgumentNullException(Resources.TextResources.ayS());
                this.ApplyRefresh = applyRefresh ?? throw new ArgumentNullException(Resources.TextResources.ays());
                this.Evaluate = evaluate ?? throw new ArgumentNullException(Resources.TextResources.ayT());
            }
        }

        /// <summary>
        /// Runs the three timeframes through load, bar extraction and per-bar evaluation, using
        /// only the delegates and Frames state in the DependencyBag.
        /// </summary>
        private sealed class BarCache
        {
            /// <summary>
            /// All per-frame state sits in context.Frames rather than in this object, so replacing
            /// the BarCache does not lose cached bars.
            /// </summary>
            private readonly Indicator18.DependencyBag context;

            public BarCache(Indicator18.DependencyBag dependencies)
            {
                this.context = dependencies ?? throw new ArgumentNullException(Resources.TextResources.ayt());
            }

            /// <summary>
            /// Loads and re-extracts all three frames when the last closed chart bar or its time
            /// has moved, or when a frame asks for a refresh. When gxw is false, there is no symbol
            /// or the chart has no bars, it resets every frame instead.
            /// </summary>
            public void Synchronize(global::App.Planning.PlanState plan)
            {
                TradingPlatform.BusinessLayer.Symbol symbol = this.context.GetSymbol.Invoke();
                Int32 barCount = this.context.GetBarCount.Invoke();

                if (plan.gxw == false || symbol == null || barCount <= 0)
                {
                    this.ResetFrames();
                    return;
                }

                // Level is the index of the last closed chart bar, one before the bar still
                // forming. Example: with 100 bars, Level is 98.
                Int32 level = barCount - 2;
                DateTime lastTime = barCount > 0 ? this.context.GetLastTime.Invoke() : DateTime.MinValue;
                
                // Skips the reload only when all three tests agree: same last closed index, same
                // last time, and no frame that needs a refresh. A change in any one of them forces
                // the full reload below.
                if (level == this.context.Frames.Level && lastTime == this.context.Frames.Since && !this.NeedsRefresh(lastTime)) return;

                // The same current time is used as the history start for all three frames.
                // LoadHistory reloads a frame whose cached history starts after this time.
                DateTime currentTime = this.context.GetCurrentTime.Invoke();
                this.LoadHistory(this.context.Frames.Primary, TradingPlatform.BusinessLayer.Period.MIN1, currentTime);
                this.LoadHistory(this.context.Frames.Secondary, TradingPlatform.BusinessLayer.Period.MIN5, currentTime);
                this.LoadHistory(this.context.Frames.Tertiary, TradingPlatform.BusinessLayer.Period.MIN15, currentTime);
                // Processing starts only after all three histories are loaded, so a failed load on
                // one frame is marked before any frame is processed.
                this.ProcessFrame(this.context.Frames.Primary, plan);
                this.ProcessFrame(this.context.Frames.Secondary, plan);
                this.ProcessFrame(this.context.Frames.Tertiary, plan);
                // Level and Since are stored only after processing, so the next call with the same
                // values and no pending refresh returns early at the check above.
                this.context.Frames.Level = level;
                this.context.Frames.Since = lastTime;
            }

            /// <summary>
            /// Returns true when any one frame reports it needs a refresh. The || stops at the
            /// first frame that does.
            /// </summary>
            public Boolean NeedsRefresh(DateTime time)
            {
                return Indicator18.ShouldRefreshMtfFrame(this.context.Frames.Primary, time) || Indicator18.ShouldRefreshMtfFrame(this.context.Frames.Secondary, time) || Indicator18.ShouldRefreshMtfFrame(this.context.Frames.Tertiary, time);
            }

            /// <summary>
            /// Evaluates the unprocessed closed bars of each frame, up to the cutoff time. It does
            /// nothing when gxw is false. Frames run from 15-minute to 5-minute to 1-minute.
            /// </summary>
            public void RefreshFrames(DateTime time, global::App.Planning.PlanState plan)
            {
                if (plan.gxw == false) return;
                this.ProcessFrameBars(this.context.Frames.Tertiary, time, plan);
                this.ProcessFrameBars(this.context.Frames.Secondary, time, plan);
                this.ProcessFrameBars(this.context.Frames.Primary, time, plan);
            }

            /// <summary>
            /// Assembles the decision from each frame's stored snapshot and a live summary of the
            /// forming 15-minute bar, then adds counts, diagnostics and text. Early returns leave
            /// the alignment and count fields at their defaults.
            /// </summary>
            public global::App.Planning.MtfDecision BuildMtfState(DateTime time, global::App.Planning.PlanState plan)
            {
                global::App.Planning.MtfDecision decision = new global::App.Planning.MtfDecision();
                decision.enabled = plan.gxw;
                decision.context = BuildFrameStatus(this.context.Frames.Tertiary, time, plan);
                decision.gmh = Indicator18.BuildConfirmed15mLayerState(decision.context);
                decision.liveDeveloping15m = this.BuildFrameSummary(this.context.Frames.Tertiary, time, plan);
                decision.transition = BuildFrameStatus(this.context.Frames.Secondary, time, plan);
                decision.execution = BuildFrameStatus(this.context.Frames.Primary, time, plan);
                decision.livePromoted15m = Indicator18.UpdatePromoted15mLayerState(this.context.Frames.Tertiary, decision.gmh, decision.liveDeveloping15m, decision.transition, decision.execution, time);
                
                // While the developing 15-minute summary is live, it takes its c, gmb, gme, gmd
                // and gmc values from the promoted layer. For gly it keeps whichever of the two
                // values is larger.
                if (decision.liveDeveloping15m.glo)
                {
                    decision.liveDeveloping15m.c = decision.livePromoted15m.c;
                    decision.liveDeveloping15m.gmb = decision.livePromoted15m.gmb;
                    decision.liveDeveloping15m.gme = decision.livePromoted15m.gme;
                    decision.liveDeveloping15m.gmd = decision.livePromoted15m.gmd;
                    decision.liveDeveloping15m.gmc = decision.livePromoted15m.gmc;
                    decision.liveDeveloping15m.gly = Math.Max(decision.liveDeveloping15m.gly, decision.livePromoted15m.gly);
                }
                
                // The effective 15-minute context replaces context only when B is both glo and b.
                if (decision.livePromoted15m.glo && decision.livePromoted15m.b) decision.context = Indicator18.BuildEffectiveContext15mState(decision.context, decision.livePromoted15m);
                // BuildFrameStatus sets gla only for a frame that already has a stored snapshot,
                // so the decision is ready once at least one frame has evaluated a bar.
                decision.isReady = decision.context.gla || decision.transition.gla || decision.execution.gla;
                // gmp is set before the enabled and ready checks, so it is filled on every return
                // path.
                decision.gmp = Indicator18.CountAvailableMtfFrames(decision.context, decision.transition, decision.execution);

                // A disabled decision still carries the frame statuses built above, but gets fixed
                // text and no alignment or diagnostics.
                if (!decision.enabled)
                {
                    decision.gmx = Resources.TextResources.ip();
                    decision.gmw = Resources.TextResources.rs();
                    return decision;
                }

                if (!decision.isReady)
                {
                    decision.gmx = Resources.TextResources.qm();
                    decision.gmw = Indicator18.BuildMtfOperationalSummary(decision);
                    return decision;
                }

                // Alignment, fresh, lagged and synthetic counts are computed only when the
                // decision is both enabled and ready.
                decision.gml = Indicator18.ComputeMtfDirectionalAlignment(decision.context, decision.transition, decision.execution);
                decision.gmq = Indicator18.CountFreshMtfFrames(decision.context, decision.transition, decision.execution);
                decision.gmr = Indicator18.CountLaggedMtfFrames(decision.context, decision.transition, decision.execution);
                decision.gms = Indicator18.CountSyntheticMtfFrames(decision.context, decision.transition, decision.execution);
                // Both diagnostics helpers write into the decision by ref. They run before the
                // text below so that gnb, if they set it, is included.
                Indicator18.PopulateMtfRewindDiagnostics(this.context.Frames.Tertiary, this.context.Frames.Secondary, this.context.Frames.Primary, time, plan, ref decision);
                Indicator18.PopulateMtfFiniteStateDiagnostics(plan, ref decision);

                // The text adds the gmr segment only when gmr is above zero. Each layer's
                // direction falls back to the rv text when that layer is not live or not ready.
                // The gnb segment is added only when gnb has text.
                decision.gmx = Resources.TextResources.ayU() + Indicator18.FormatSigned(decision.gml) + Resources.TextResources.ayu() + decision.gmq.ToString() + Resources.TextResources.adC() + (decision.gmr > 0 ? Resources.TextResources.ayV() + decision.gmr.ToString() : String.Empty) +
                         Resources.TextResources.ayv() + (decision.gmh.glo ? Indicator18.FormatFailureDirectionBias(decision.gmh.glr) : Resources.TextResources.rv()) +
                         (decision.liveDeveloping15m.glo ? Resources.TextResources.ayW() + Indicator18.FormatFailureDirectionBias(decision.liveDeveloping15m.glr) + Resources.TextResources.aiZ() + decision.liveDeveloping15m.glw.ToString(Resources.TextResources.bQ()) : String.Empty) +
                         (decision.livePromoted15m.glo ? Resources.TextResources.ayw() + Indicator18.FormatFailureDirectionBias(decision.livePromoted15m.glr) + Resources.TextResources.aiZ() + decision.livePromoted15m.c.ToString(Resources.TextResources.bQ()) : String.Empty) +
                         Resources.TextResources.ayX() + (decision.transition.gla ? Indicator18.FormatFailureDirectionBias(Indicator18.ResolveMtfFrameDirection(decision.transition)) : Resources.TextResources.rv()) +
                         Resources.TextResources.ayx() + (decision.execution.gla ? Indicator18.FormatFailureDirectionBias(Indicator18.ResolveMtfFrameDirection(decision.execution)) : Resources.TextResources.rv()) +
                         (String.IsNullOrWhiteSpace(decision.gnb) ? String.Empty : Resources.TextResources.ayY() + decision.gnb);
                decision.gmw = Indicator18.BuildMtfOperationalSummary(decision);
                return decision;
            }

            /// <summary>
            /// Exposes the same IDomState instance that ProcessBar calls for every closed bar.
            /// </summary>
            public Indicator18.IDomState EvaluatePrepared => this.context.DomState;

            /// <summary>
            /// Clears every frame and puts Level and Since back at -1 and DateTime.MinValue.
            /// Synchronize's skip check then has nothing cached to match against.
            /// </summary>
            public void ResetFrames()
            {
                Indicator18.ResetMtfFrame(this.context.Frames.Primary);
                Indicator18.ResetMtfFrame(this.context.Frames.Secondary);
                Indicator18.ResetMtfFrame(this.context.Frames.Tertiary);
                this.context.Frames.Level = -1;
                this.context.Frames.Since = DateTime.MinValue;
            }

            /// <summary>
            /// Wraps the frame's gnt and gnu with a false flag. This is the frame state that
            /// DomState receives for each bar.
            /// </summary>
            private static global::App.Planning.IndicatorInputs CreateFrameState(global::App.Planning.IndicatorInstance frame)
            {
                return new global::App.Planning.IndicatorInputs(frame.gnt, frame.gnu, false);
            }

            /// <summary>
            /// Requests history only when it is missing, when the symbol name changed (ordinal
            /// compare), when the period differs, or when the cached history starts after fromTime.
            /// A failed request leaves gnr null with a status text in goc, and ProcessFrame then
            /// resets that frame.
            /// </summary>
            private void LoadHistory(global::App.Planning.IndicatorInstance frame, TradingPlatform.BusinessLayer.Period period, DateTime fromTime)
            {
                TradingPlatform.BusinessLayer.Symbol symbol = this.context.GetSymbol.Invoke();
                if (frame == null || symbol == null) return;

                // A null symbol name is treated as empty, so the ordinal comparison against gny
                // still works.
                String symbolName = symbol.Name ?? String.Empty;
                Boolean reload = frame.gnr == null || !String.Equals(frame.gny, symbolName, StringComparison.Ordinal) || !Object.Equals(frame.gnq, period);
                if (reload == false && frame.gnr != null && frame.gnr.FromTime > fromTime) reload = true;
                if (reload == false) return;

                Indicator18.ResetMtfProcessingState(frame);
                // Setting a to -1 and gnw to MinValue makes ProcessFrame's unchanged test fail, so
                // the new history is always re-extracted.
                frame.a = -1;
                frame.gnw = DateTime.MinValue;
                frame.gny = symbolName;
                frame.gnq = period;

                try
                {
                    // Passing default(DateTime) as the end time is how this call requests history
                    // from fromTime onward.
                    frame.gnr = symbol.GetHistory(period, fromTime, default(DateTime));
                    frame.goc = frame.gnr != null ? String.Empty : Resources.TextResources.aGH();
                }
                catch
                {
                    frame.gnr = null;
                    frame.goc = Resources.TextResources.aGG();
                }
            }

            /// <summary>
            /// Re-extracts the frame's bars when the history's count or first bar time changed, or
            /// when historical volume analysis has just finished. On a just-finished history or an
            /// incompatible cache it runs ResyncHistory and records the outcome. It then stores the
            /// new bars and markers.
            /// </summary>
            private void ProcessFrame(global::App.Planning.IndicatorInstance frame, global::App.Planning.PlanState plan)
            {
                if (frame == null || frame.gnr == null)
                {
                    // A frame without history keeps any existing goc text and gets aGH only when
                    // goc is blank. Its processing state is then reset.
                    if (frame != null) frame.goc = String.IsNullOrWhiteSpace(frame.goc) ? Resources.TextResources.aGH() : frame.goc;
                    Indicator18.ResetMtfProcessingState(frame);
                    return;
                }

                Boolean finished = Indicator18.IsHistoricalVolumeAnalysisFinished(frame.gnr);
                // justFinished is true only on the first call that sees the history finished,
                // because gob still holds the previous call's finished flag.
                Boolean justFinished = finished && !frame.gob;
                Int32 count = frame.gnr.Count;
                // The count and the first bar's time together identify the extracted history. A
                // shift at the front or a new bar changes one of them.
                DateTime firstTime = count > 0 ? frame.gnr.Time(0) : DateTime.MinValue;

                // Nothing changed, so the cached bars stay. While still unfinished, a blank goc
                // gets the SA status text.
                if (justFinished == false && count == frame.a && firstTime == frame.gnw)
                {
                    if (String.IsNullOrWhiteSpace(frame.goc) && frame.gob == false) frame.goc = Resources.TextResources.SA();
                    return;
                }

                List<global::App.Planning.Timing> bars = Indicator18.ExtractMtfBars(frame.gnr);
                Boolean compatible = Indicator18.IsCompatibleMtfCache(frame, bars);
                Boolean resynced;

                // A just-finished history is always resynced, even if the cache is compatible,
                // with the true flag and reason aGK. An incompatible cache is resynced with the
                // false flag and reason aGl. A failure records a failed event and resets
                // processing, but the bars are still stored below.
                if (justFinished)
                {
                    resynced = this.context.ResyncHistory.Invoke(frame, bars, plan, true, Resources.TextResources.aGK());
                    if (resynced == false)
                    {
                        frame.goc = Resources.TextResources.aGj();
                        Indicator18.RecordMtfResyncEvent(frame, firstTime, false);
                        Indicator18.ResetMtfProcessingState(frame);
                    }
                    else
                    {
                        Indicator18.RecordMtfResyncEvent(frame, firstTime, true);
                    }
                }
                else if (compatible == false)
                {
                    resynced = this.context.ResyncHistory.Invoke(frame, bars, plan, false, Resources.TextResources.aGl());
                    if (resynced == false)
                    {
                        frame.goc = Resources.TextResources.aGL();
                        Indicator18.RecordMtfResyncEvent(frame, firstTime, false);
                        Indicator18.ResetMtfProcessingState(frame);
                    }
                    else
                    {
                        Indicator18.RecordMtfResyncEvent(frame, firstTime, true);
                    }
                }

                // gns is replaced in place, not reassigned, and the markers read back on the next
                // call are updated together with it.
                frame.gns.Clear();
                frame.gns.AddRange(bars);
                frame.a = count;
                frame.gnw = firstTime;
                frame.gob = finished;

                // While the history is unfinished, goc shows SA. Once finished, only the SA and
                // aGj texts are cleared; any other status text stays.
                if (frame.gob == false) frame.goc = Resources.TextResources.SA();
                else if (String.Equals(frame.goc, Resources.TextResources.SA(), StringComparison.Ordinal) ||
                         String.Equals(frame.goc, Resources.TextResources.aGj(), StringComparison.Ordinal)) frame.goc = String.Empty;
            }

            /// <summary>
            /// gnv is the cursor of the next bar to evaluate. The last entry in gns is treated as
            /// still forming, so at least two bars are needed. Example: with 10 bars and gnv at 7,
            /// indices 7 and 8 are evaluated if they end by the cutoff, and gnv ends at 9.
            /// </summary>
            private void ProcessFrameBars(global::App.Planning.IndicatorInstance frame, DateTime cutoff, global::App.Planning.PlanState plan)
            {
                if (frame == null || frame.gns.Count <= 1) return;
                Int32 lastClosed = frame.gns.Count - 2;

                while (frame.gnv <= lastClosed)
                {
                    // The range check and the catch stop the loop quietly if gns shrinks between
                    // checks, rather than throwing.
                    if (frame.gnv >= frame.gns.Count) return;

                    global::App.Planning.Timing bar;
                    try
                    {
                        bar = frame.gns[frame.gnv];
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return;
                    }

                    // Evaluation stops at the first bar that ends after the cutoff, and resumes
                    // from that bar on a later call. A cutoff of DateTime.MaxValue disables this
                    // limit.
                    if (cutoff < DateTime.MaxValue && bar.timeRight > cutoff) return;
                    this.ProcessBar(frame, bar, plan);
                    // The cursor advances even when ProcessBar stored nothing, so a bar that
                    // yields no state is not retried.
                    frame.gnv++;
                }
            }

            /// <summary>
            /// Evaluates one closed bar through DomState. It passes the frame's previous transform
            /// gnz and a default MtfDecision. A non-null state is stored by bar index and becomes
            /// the frame's latest snapshot; a null state leaves the frame unchanged.
            /// </summary>
            private void ProcessBar(global::App.Planning.IndicatorInstance frame, global::App.Planning.Timing bar, global::App.Planning.PlanState plan)
            {
                // previous is the gns entry at bar.index - 1 when that index is in range.
                // Otherwise it is null.
                global::App.Planning.Timing? previous = frame != null && bar.index > 0 && bar.index - 1 < frame.gns.Count ? frame.gns[bar.index - 1] : (global::App.Planning.Timing?)null;
                if (frame == null || this.BuildBarSnapshot(frame, bar, previous, plan, out global::App.Planning.PlanRecord record) == false) return;

                this.context.DomState.Invoke(record, plan, frame.gnz, CreateFrameState(frame), default(global::App.Planning.MtfDecision), false, out global::App.Planning.IndicatorState state, out global::App.Planning.Transform transform);
                if (state == null) return;

                // Snapshots are keyed by bar index and trimmed to plan.gxa after each insert. gnz
                // carries the returned transform into the next bar's call. goa is the snapshot
                // that BuildFrameStatus reads.
                frame.gnt[bar.index] = state;
                Indicator18.TrimSnapshotHistory(frame.gnt, plan.gxa);
                frame.gnz = transform;
                frame.goa = state;
                frame.gnx = bar.time;
                frame.B = bar.timeRight;
            }

            /// <summary>
            /// Turns a cached bar into a PlanRecord. It sanitises the OHLCV values, attaches volume
            /// buckets and biases, and computes the band from the previous bar's high and low. On
            /// every path shown it returns true.
            /// </summary>
            private Boolean BuildBarSnapshot(global::App.Planning.IndicatorInstance frame, global::App.Planning.Timing bar, global::App.Planning.Timing? previous, global::App.Planning.PlanState plan, out global::App.Planning.PlanRecord record)
            {
                global::App.Planning.Session session = new global::App.Planning.Session();
                session.absoluteIndex = bar.index;
                session.providerIndex = -1;
                session.time = bar.time;
                session.open = Indicator18.Safe(bar.open);
                session.high = Indicator18.Safe(bar.high);
                session.low = Indicator18.Safe(bar.low);
                session.close = Indicator18.Safe(bar.close);
                session.volume = Indicator18.Safe(bar.volume);
                
                // Swapping the values keeps high at or above low for the volume and band steps
                // that follow.
                if (session.high < session.low)
                {
                    Double swap = session.high;
                    session.high = session.low;
                    session.low = swap;
                }

                // isSyntheticProfile records whether the buckets came from real volume analysis or
                // from the OHLCV estimate.
                this.ApplyVolumeAnalysis(plan, frame, bar, session.low, session.high, session.open, session.close, session.volume, out session.upperBand, out session.hbw, out session.lowerBand, out session.hby, out session.isSyntheticProfile);
                session.hca = Indicator18.ToBias(session.upperBand.C, plan.gwh);
                session.hcb = Indicator18.ToBias(session.hbw.C, plan.gwh);
                session.hcc = Indicator18.ToBias(session.lowerBand.C, plan.gwh);

                // The first bar has no previous bar, so it uses its own high and low in place of
                // previous values.
                Double previousHigh = previous.HasValue ? Indicator18.Safe(previous.Value.high) : session.high;
                Double previousLow = previous.HasValue ? Indicator18.Safe(previous.Value.low) : session.low;
                global::App.Planning.Balance band = this.context.ComputeBand.Invoke(session, plan, previousHigh, previousLow);

                session.priceBinSignal = Indicator18.ResolveCloseBand(band.B);
                record = new global::App.Planning.PlanRecord();
                record.evaluation = session;
                record.BandMetrics = band;
                return true;
            }

            /// <summary>
            /// Uses real price-level data when the platform has it for this bar and
            /// ReadVolumeLevels accepts it. Otherwise it estimates the four buckets from OHLCV with
            /// FillVolumeLevels and sets estimated to true.
            /// </summary>
            private void ApplyVolumeAnalysis(global::App.Planning.PlanState plan, global::App.Planning.IndicatorInstance frame, global::App.Planning.Timing bar, Double low, Double high, Double open, Double close, Double volume, out global::App.Planning.VolumeBucket first, out global::App.Planning.VolumeBucket second, out global::App.Planning.VolumeBucket third, out global::App.Planning.VolumeBucket fourth, out Boolean estimated)
            {
                TradingPlatform.BusinessLayer.VolumeAnalysisData analysis;
                if (this.TryGetVolumeAnalysis(frame, bar.index, out analysis) && this.context.ReadVolumeLevels.Invoke(analysis, low, high, close, plan, out first, out second, out third, out fourth))
                {
                    estimated = false;
                    return;
                }
                
                estimated = true;
                this.context.FillVolumeLevels.Invoke(plan, low, high, open, close, volume, out first, out second, out third, out fourth);
            }

            /// <summary>
            /// Returns data only when volume analysis is enabled and the bar has at least one price
            /// level. Any failure reading the history item counts as no data.
            /// </summary>
            private Boolean TryGetVolumeAnalysis(global::App.Planning.IndicatorInstance frame, Int32 barIndex, out TradingPlatform.BusinessLayer.VolumeAnalysisData analysis)
            {
                analysis = null;
                if (this.context.IsEnabled.Invoke() == false || frame == null || frame.gnr == null || barIndex < 0 || barIndex >= frame.gns.Count) return false;

                // Converts the gns index into an offset from the end of the history. Example: with
                // 50 bars, index 49 gives offset 0 (the newest item) and index 0 gives offset 49.
                Int32 offset = frame.gns.Count - 1 - barIndex;
                if (offset < 0 || offset >= frame.gnr.Count) return false;

                try
                {
                    TradingPlatform.BusinessLayer.IHistoryItem item = frame.gnr[offset, TradingPlatform.BusinessLayer.SeekOriginHistory.End];
                    analysis = item?.VolumeAnalysisData;
                }
                catch
                {
                    analysis = null;
                }

                return analysis != null && analysis.PriceLevels != null && analysis.PriceLevels.Count > 0;
            }

            /// <summary>
            /// Summarises the still-forming last bar of a frame, using estimated buckets only. It
            /// returns a non-live summary, with glo false, when there are no bars or less than 1%
            /// of the bar has elapsed. It updates the frame's gog, goh and c across calls.
            /// </summary>
            private global::App.Planning.Schedule BuildFrameSummary(global::App.Planning.IndicatorInstance frame, DateTime time, global::App.Planning.PlanState plan)
            {
                global::App.Planning.Schedule summary = new global::App.Planning.Schedule();
                summary.A = Resources.TextResources.ayy();

                if (frame == null || frame.gns.Count <= 0)
                {
                    summary.gmf = Resources.TextResources.ayZ();
                    return summary;
                }

                global::App.Planning.Timing lastBar = frame.gns[frame.gns.Count - 1];
                // When the bar length cannot be resolved, 15 minutes is assumed.
                Double barMinutes = Indicator18.ResolveKnownMtfBarMinutes(frame.Name(), lastBar.time, lastBar.timeRight);
                if (barMinutes <= 0d) barMinutes = 15d;

                // progress is the elapsed fraction of the bar, clamped to 0..1. Example: 6 minutes
                // into a 15-minute bar gives elapsed 6 and progress 0.4.
                Double elapsed = Math.Max(0d, Math.Min(barMinutes, (time - lastBar.time).TotalMinutes));
                Double progress = Indicator18.Clamp01(barMinutes > 0d ? elapsed / barMinutes : 0d);
                
                if (progress <= 0.01)
                {
                    summary.gmf = Resources.TextResources.ayz();
                    return summary;
                }

                this.context.FillVolumeLevels.Invoke(plan, lastBar.low, lastBar.high, lastBar.open, lastBar.close, lastBar.volume, out global::App.Planning.VolumeBucket first, out global::App.Planning.VolumeBucket second, out global::App.Planning.VolumeBucket third, out global::App.Planning.VolumeBucket fourth);

                Double range = Math.Max(lastBar.high - lastBar.low, 0d);
                Double body = Math.Abs(lastBar.close - lastBar.open);
                Double bodyRatio = range > 0d ? body / range : 0d;
                
                // closeLocation maps the close into -1..1 across the range. Example: low 100, high
                // 110, close 107 gives 0.7 * 2 - 1 = 0.4.
                Double closeLocation = range > 0d ? (lastBar.close - lastBar.low) / range * 2d - 1d : 0d;
                Int32 direction = lastBar.close > lastBar.open ? 1 : lastBar.close < lastBar.open ? -1 : 0;
                
                // A bar with equal open and close takes its direction from closeLocation when that
                // is at least 0.2 away from the middle.
                if (direction == 0)
                {
                    if (closeLocation >= 0.2) direction = 1;
                    else if (closeLocation <= -0.2) direction = -1;
                }

                // deltaStrength reaches 1 once |fourth.C| is 35 or more. confidence weights
                // progress by 0.35 and quality by 0.65, so a bar that has only just started stays
                // low.
                Double deltaStrength = Indicator18.Clamp(Math.Abs(fourth.C) / 35d, 0d, 1d);
                Double quality = Indicator18.Clamp01(bodyRatio * 0.55d + Math.Abs(closeLocation) * Indicator18.GenotypeSwingSizeCvLow + deltaStrength * 0.2d);
                Double confidence = Indicator18.Clamp01(progress * 0.35d + quality * 0.65d);
                Double intensity = Math.Max(0d, quality * (0.8d + Indicator18.IcebergIntervalCvThreshold * progress));
                
                global::Model.MarketRegime regime = ResolveBias(direction, progress, confidence, closeLocation);
                global::Model.SignalStrength strength = ResolveStrength(progress, confidence);
                
                Double levelShift = 0d;
                // levelShift and rangeChange compare against the gog and goh values stored on the
                // previous call. They stay 0 until those are positive numbers.
                if (!Double.IsNaN(frame.gog) && frame.gog > 0d) levelShift = Math.Abs(fourth.d - frame.gog);
                
                Double currentRange = Math.Max(lastBar.high - lastBar.low, 0d);
                Double rangeChange = 0d;
                if (!Double.IsNaN(frame.goh) && frame.goh > 0d) rangeChange = Math.Abs(currentRange - frame.goh) / frame.goh;

                // When the direction matches frame.D, c rises by 1 only for a non-zero range with
                // bodyRatio below 0.45, capped at 5. A different non-zero direction lowers c by 1,
                // down to 0. A zero direction leaves c unchanged.
                if (frame.D == direction && direction != 0) frame.c = Math.Min(5, frame.c + (range > 0d && bodyRatio < 0.45d ? 1 : 0));
                else if (direction != 0) frame.c = Math.Max(0, frame.c - 1);
                
                frame.gog = fourth.d;
                frame.goh = currentRange;
                
                summary.glo = true;
                summary.B = true;
                summary.glp = lastBar.time;
                summary.glq = lastBar.timeRight;
                summary.glr = direction;
                summary.gls = confidence;
                summary.glt = intensity;
                summary.glu = regime;
                summary.glv = strength;
                summary.glw = progress;
                // glx is progress scaled to 15 and rounded, with a minimum of 1. Example: progress
                // 0.4 gives 6.
                summary.glx = Math.Max(1, (Int32)Math.Round(progress * 15d, MidpointRounding.AwayFromZero));
                summary.gma = levelShift;
                summary.C = rangeChange;
                summary.glz = frame.c;
                summary.gly = frame.C;
                summary.gmf = Resources.TextResources.aZA() + Indicator18.FormatFailureDirectionBias(direction) + Resources.TextResources.So() + progress.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aZa() + confidence.ToString(Resources.TextResources.bQ());
                return summary;
            }

            /// <summary>
            /// For each non-zero direction there are three tiers. The weak value applies when
            /// progress is below IcebergIntervalCvThreshold or confidence is below 0.45. The strong
            /// value needs closeLocation at least 0.2 toward that side and confidence of 0.6 or
            /// more. A zero direction gives A.
            /// </summary>
            private static global::Model.MarketRegime ResolveBias(Int32 direction, Double progress, Double confidence, Double closeLocation)
            {
                if (direction > 0)
                {
                    if (progress < Indicator18.IcebergIntervalCvThreshold || confidence < 0.45d) return global::Model.MarketRegime.d;
                    if (closeLocation >= 0.2d && confidence >= 0.6d) return global::Model.MarketRegime.E;
                    return global::Model.MarketRegime.a;
                }
                if (direction < 0)
                {
                    if (progress < Indicator18.IcebergIntervalCvThreshold || confidence < 0.45d) return global::Model.MarketRegime.F;
                    if (closeLocation <= -0.2d && confidence >= 0.6d) return global::Model.MarketRegime.f;
                    return global::Model.MarketRegime.B;
                }
                return global::Model.MarketRegime.A;
            }

            /// <summary>
            /// Example: progress 0.6 with confidence 0.7 gives B. Progress 0.6 with confidence 0.5
            /// falls to the second test.
            /// </summary>
            private static global::Model.SignalStrength ResolveStrength(Double progress, Double confidence)
            {
                if (progress >= 0.55d && confidence >= 0.68d) return global::Model.SignalStrength.B;
                if (progress >= Indicator18.GenotypeSwingSizeCvLow && confidence >= 0.38d) return global::Model.SignalStrength.a;
                return global::Model.SignalStrength.A;
            }

            /// <summary>
            /// A frame without a stored snapshot gets only its name and a summary text, with gla
            /// false, so it is not counted as ready. Otherwise the fields come from the latest
            /// snapshot and the frame's markers.
            /// </summary>
            private static global::App.Planning.MtfFrameState BuildFrameStatus(global::App.Planning.IndicatorInstance frame, DateTime time, global::App.Planning.PlanState plan)
            {
                global::App.Planning.MtfFrameState status = new global::App.Planning.MtfFrameState();
                status.A = frame == null ? String.Empty : frame.Name();
                
                if (frame == null || frame.goa == null)
                {
                    status.gln = (status.A ?? Resources.TextResources.qN()) + Resources.TextResources.Sd();
                    return status;
                }

                global::App.Planning.IndicatorState snapshot = frame.goa;
                status.gla = true;
                status.glb = snapshot.BarIndex;
                status.glc = snapshot.Time;
                status.a = frame.B;
                status.glg = snapshot.RegimeState;
                status.glh = snapshot.Strength;
                status.gli = Indicator18.ResolveSnapshotDirection(snapshot);
                status.C = snapshot.H;
                status.glj = snapshot.grq ?? String.Empty;
                status.glk = snapshot.grg;
                status.gll = frame.gob;
                status.glm = Indicator18.ResolveMtfFrameOperationalNote(frame, status);
                status.gld = Indicator18.ResolveKnownMtfBarMinutes(status.A, status.glc, status.a);
                // Freshness is applied by ref before gln is formatted, so the summary text
                // includes the freshness result.
                Indicator18.ApplyMtfFrameFreshness(time, plan, ref status);
                status.gln = Indicator18.FormatMtfFrameSummary(status);
                return status;
            }
        }

        private sealed partial class CompositeController
        {
            private readonly Indicator18.IndicatorContext context;

            public CompositeController(Indicator18.IndicatorContext indicatorContext)
            {
                this.context = indicatorContext ?? throw new ArgumentNullException(Resources.TextResources.ayt());
            }

            /// <summary>
            /// Rebuilds or extends the composite state as chart bars close. It needs gye set and at
            /// least 3 bars, and resets otherwise. Every exit after the early checks stores the
            /// index markers and the key, so the unchanged test can match them on the next call.
            /// </summary>
            public void Update(global::App.Planning.PlanState plan)
            {
                Int32 barCount = this.context.GetBarCount.Invoke();
                if (plan.gye == false || barCount < 3)
                {
                    this.Reset();
                    return;
                }

                Int32 lastClosed = barCount - 2;
                if (lastClosed < 0)
                {
                    this.Reset();
                    return;
                }

                DateTime barTime = this.context.GetBarTime.Invoke(lastClosed);
                // The key combines plan, preset family and preset. A change in it forces a
                // rebuild.
                String family = Indicator18.ResolvePresetFamilyName(plan.A);
                global::Model.SessionBoundaryInfo preset = this.context.ResolvePreset.Invoke(family);
                String key = this.context.BuildPresetKey.Invoke(plan, family, preset);
                
                // Example: with 100 bars, an unchanged state has the three count markers at 100,
                // LastPositionIndex at 98, LastUpdate at bar 98's time and the same key. Current,
                // Last and at least one order must also be present.
                Boolean unchanged = this.context.State.Current != null && this.context.State.Last != null && this.context.State.Orders.Count > 0 && this.context.State.LastUpdate == barTime && this.context.State.LastOrderIndex == barCount && this.context.State.LastBarIndex == barCount && this.context.State.LastTickIndex == barCount && this.context.State.LastPositionIndex == lastClosed && String.Equals(this.context.State.Account, key, StringComparison.Ordinal);
                if (unchanged) return;

                // A rebuild is needed when patterns, orders or timeline are missing, no position
                // was recorded, the last closed index moved backwards, or the key changed.
                Boolean rebuild = this.context.State.Current == null || this.context.State.Last == null || this.context.State.Orders.Count <= 0 || this.context.State.TimeLine.Count <= 0 || this.context.State.LastPositionIndex < 0 || lastClosed < this.context.State.LastPositionIndex || String.Equals(this.context.State.Account, key, StringComparison.Ordinal) == false;
                Int32 added = 0;
                Int32 newBars = 0;

                if (rebuild)
                {
                    // When CanExtend refuses, the state is reset, given the aGp status text and
                    // recorded as an mT event, which increments Attempts.
                    if (this.context.CanExtend.Invoke(plan, preset, lastClosed) == false)
                    {
                        this.Reset();
                        this.context.State.Instrument = Resources.TextResources.aGp();
                        this.Record(barTime, Resources.TextResources.mT());
                        this.context.State.LastUpdate = barTime;
                        this.context.State.LastOrderIndex = barCount;
                        this.context.State.LastBarIndex = barCount;
                        this.context.State.LastTickIndex = barCount;
                        this.context.State.LastPositionIndex = lastClosed;
                        this.context.State.Account = key;
                        return;
                    }
                }
                else if (lastClosed > this.context.State.LastPositionIndex)
                {
                    // Example: LastPositionIndex 95 and lastClosed 98 give newBars 3, and
                    // CountAdded runs over indices 96 to 98.
                    newBars = lastClosed - this.context.State.LastPositionIndex;
                    Int32 countBefore = this.context.State.TimeLine.Count;
                    added = this.context.CountAdded.Invoke(plan, preset, this.context.State.LastPositionIndex + 1, lastClosed);
                    Int32 countAfter = this.context.State.TimeLine.Count;
                    
                    // When the timeline did not grow, still matches Generation and a current
                    // pattern exists, ApplyRefresh is skipped and only the markers advance.
                    if (countAfter == countBefore && countBefore == this.context.State.Generation && this.context.State.Current != null)
                    {
                        this.context.State.Instrument = Resources.TextResources.aZB() + newBars.ToString() + Resources.TextResources.aZb();
                        this.context.State.LastUpdate = barTime;
                        this.context.State.LastOrderIndex = barCount;
                        this.context.State.LastBarIndex = barCount;
                        this.context.State.LastTickIndex = barCount;
                        this.context.State.LastPositionIndex = lastClosed;
                        this.context.State.Account = key;
                        return;
                    }
                }

                // Reached on a rebuild, after timeline growth, or when the index has not moved but
                // another marker differs. In that last case newBars is 0, so no status text or
                // event is recorded.
                this.context.ApplyRefresh.Invoke(plan);
                // Generation remembers the timeline length after this refresh. The skip test above
                // compares against it.
                this.context.State.Generation = this.context.State.TimeLine.Count;
                
                if (rebuild)
                {
                    this.context.State.Instrument = Resources.TextResources.aZC() + this.context.State.Orders.Count.ToString() + Resources.TextResources.aZc() + (lastClosed + 1).ToString() + Resources.TextResources.aZD();
                    this.Record(barTime, Resources.TextResources.aKc());
                }
                else if (newBars > 0)
                {
                    this.context.State.Instrument = Resources.TextResources.aZd() + newBars.ToString() + Resources.TextResources.aZE() + Math.Max(1, added).ToString() + Resources.TextResources.an();
                    this.Record(barTime, Resources.TextResources.aZe());
                }
                
                this.context.State.LastUpdate = barTime;
                this.context.State.LastOrderIndex = barCount;
                this.context.State.LastBarIndex = barCount;
                this.context.State.LastTickIndex = barCount;
                this.context.State.LastPositionIndex = lastClosed;
                this.context.State.Account = key;
            }

            /// <summary>
            /// Clears the orders, timeline, patterns, markers and texts, but keeps the event
            /// snapshots and counters. ClearCounters handles those.
            /// </summary>
            public void Reset()
            {
                this.context.State.Orders.Clear();
                this.context.State.TimeLine.Clear();
                this.context.State.Current = null;
                this.context.State.Last = null;
                this.context.State.Pending = null;
                this.context.State.LastUpdate = DateTime.MinValue;
                this.context.State.LastOrderIndex = -1;
                this.context.State.LastBarIndex = -1;
                this.context.State.LastTickIndex = -1;
                this.context.State.LastPositionIndex = -1;
                this.context.State.Account = String.Empty;
                this.context.State.Instrument = String.Empty;
            }

            public void ResetAll()
            {
                this.Reset();
                this.ClearCounters();
            }

            public void ClearCounters()
            {
                this.context.State.Snapshots.Clear();
                this.context.State.Step = 0;
                this.context.State.Phase = 0;
                this.context.State.Attempts = 0;
            }

            /// <summary>
            /// Increments Step, Phase or Attempts when kind matches aZe, aKc or mT, then appends a
            /// snapshot. Without a usable time or LastUpdate, the counter still changes but no
            /// snapshot is added.
            /// </summary>
            public void Record(DateTime time, String kind)
            {
                if (String.IsNullOrWhiteSpace(kind)) return;

                switch (kind)
                {
                    case var _ when String.Equals(kind, Resources.TextResources.aZe(), StringComparison.Ordinal):
                        this.context.State.Step++;
                        break;
                    case var _ when String.Equals(kind, Resources.TextResources.aKc(), StringComparison.Ordinal):
                        this.context.State.Phase++;
                        break;
                    case var _ when String.Equals(kind, Resources.TextResources.mT(), StringComparison.Ordinal):
                        this.context.State.Attempts++;
                        break;
                }

                DateTime stamp = time > DateTime.MinValue ? time : this.context.State.LastUpdate > DateTime.MinValue ? this.context.State.LastUpdate : DateTime.MinValue;
                if (stamp <= DateTime.MinValue) return;

                this.context.State.Snapshots.Add(new global::Model.W
                {
                    A = stamp,
                    gfz = kind
                });
                this.Prune(stamp);
            }

            /// <summary>
            /// Drops snapshots more than 6 hours older than time, then keeps only the newest 96.
            /// Entries are appended in order, so the front holds the oldest.
            /// </summary>
            public void Prune(DateTime time)
            {
                if (this.context.State.Snapshots.Count <= 0 || time <= DateTime.MinValue) return;

                DateTime cutoff = time.AddHours(-6d);
                this.context.State.Snapshots.RemoveAll(entry => entry.A < cutoff);
                if (this.context.State.Snapshots.Count > 96) this.context.State.Snapshots.RemoveRange(0, this.context.State.Snapshots.Count - 96);
            }

            public Int32 CountRecent(DateTime time)
            {
                return this.CountRecentMatching(time, String.Empty);
            }

            /// <summary>
            /// Counts snapshots in the 90 minutes up to the reference time. An empty kind counts
            /// every entry. Example: with a reference of 12:00, entries from 10:30 on are counted.
            /// </summary>
            public Int32 CountRecentMatching(DateTime time, String kind)
            {
                if (this.context.State.Snapshots.Count <= 0) return 0;

                // A missing time falls back to LastUpdate. If that is also unset, the count is 0.
                DateTime reference = time > DateTime.MinValue ? time : this.context.State.LastUpdate;
                if (reference <= DateTime.MinValue) return 0;

                DateTime windowStart = reference.AddMinutes(-90d);
                Int32 count = 0;
                
                for (Int32 index = 0; index < this.context.State.Snapshots.Count; index++)
                {
                    global::Model.W entry = this.context.State.Snapshots[index];
                    if (entry.A < windowStart) continue;
                    if (!String.IsNullOrWhiteSpace(kind) && !String.Equals(entry.gfz, kind, StringComparison.Ordinal)) continue;
                    count++;
                }
                
                return count;
            }

            /// <summary>
            /// Returns empty text, with no count and no churn, when there is no status text or
            /// pattern. It is also empty when every counter is zero and nothing is recent.
            /// Otherwise it joins a counter line, an optional recent-activity line and an optional
            /// churn line.
            /// </summary>
            public String BuildSummary(DateTime time, out Int32 recentCount, out Boolean churning)
            {
                Boolean hasState = !String.IsNullOrWhiteSpace(this.context.State.Instrument) || this.context.State.Current != null || this.context.State.Last != null || this.context.State.Pending != null;
                
                if (hasState == false)
                {
                    recentCount = 0;
                    churning = false;
                    return String.Empty;
                }

                recentCount = this.CountRecent(time);
                Int32 rebuilds = this.CountRecentMatching(time, Resources.TextResources.aKc());
                Int32 failures = this.CountRecentMatching(time, Resources.TextResources.mT());
                Int32 fastLimit = this.GetFastWindow();
                Int32 slowLimit = this.GetSlowWindow();
                // Example: with fastLimit 5 and slowLimit 3, 4 recent events of which 1 is a
                // rebuild and 2 are failures count as churning, since 4 >= max(2, 4) and 1 + 2 >=
                // 3.
                churning = recentCount >= fastLimit || rebuilds >= slowLimit || failures >= slowLimit || (recentCount >= Math.Max(2, fastLimit - 1) && rebuilds + failures >= slowLimit);
                
                if (this.context.State.Step <= 0 && this.context.State.Phase <= 0 && this.context.State.Attempts <= 0 && recentCount <= 0)
                    return String.Empty;

                List<String> lines = new List<String>();
                lines.Add(Resources.TextResources.aZF() + this.context.State.Step.ToString() + Resources.TextResources.CM() + this.context.State.Phase.ToString() + Resources.TextResources.CM() + this.context.State.Attempts.ToString());

                if (recentCount > 0)
                {
                    String recentLine = Resources.TextResources.SC() + recentCount.ToString();
                    if (rebuilds > 0 || failures > 0) recentLine += Resources.TextResources.aZf() + rebuilds.ToString() + Resources.TextResources.CM() + failures.ToString() + Resources.TextResources.eI();
                    lines.Add(recentLine);
                }

                if (churning) lines.Add(Resources.TextResources.SD());
                return String.Join(Resources.TextResources.OD(), lines.ToArray());
            }

            /// <summary>
            /// Returns State.Last. PendingPattern below returns State.Current, and SecondaryPattern
            /// returns State.Pending.
            /// </summary>
            public global::Model.PositionState CurrentPattern()
            {
                return this.context.State.Last;
            }

            public global::Model.PositionState PendingPattern()
            {
                return this.context.State.Current;
            }

            public global::Model.PositionState SecondaryPattern()
            {
                return this.context.State.Pending;
            }

            /// <summary>
            /// Passes the session straight to the context's Evaluate delegate; the controller's
            /// state is not touched.
            /// </summary>
            public global::Model.CompositeLvn Evaluate(global::App.Planning.Session session, global::App.Planning.PlanState plan)
            {
                return this.context.Evaluate.Invoke(session, plan);
            }
        }
	}
}
