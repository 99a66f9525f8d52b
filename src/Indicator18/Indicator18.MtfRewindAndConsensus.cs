/*
 * Rewinds the processed tail of each multi-timeframe frame so it can be replayed, tracks how often
 * those resyncs happen, and combines the 15m, 5m and 1m frame states into direction, confidence
 * and consensus adjustments. TryTailRewindMtfFrame checks that the frame's last processed bar
 * still matches the current bar list and picks a rewind depth. RewindMtfProcessingState then drops
 * snapshots from that point on and rebuilds the engine state and cooldown anchors from the
 * snapshot just before it. The frame direction and confidence helpers feed the alignment, the
 * consensus score and weight biasing, and the 15m promotion logic. That promotion logic keeps TTL
 * and flip-cooldown counters on the frame runtime, and they are advanced at most once per anchor
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using App.Planning;
using Model;
using Contracts;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // Pieces of the MTF, 15m-layer and operational-hold summary texts.
        private const string FMT_F2 = "F2", FMT_F3 = "F3", LIT_SPACE = " ", LIT_COLON = " : ", LIT_SLASH = "/", LIT_EQUAL = " = ", LIT_EQ = "=",
            LIT_CONF_SUFFIX = ")", LIT_ABSORPTION_SUFFIX = "", LIT_CONSENSUS_SUFFIX = "", LIT_SLASH_CONF = " /conf(", LIT_SLASH_DEVELOPING = " /developing",
            LIT_SLASH_RESCUE_OPEN = " /rescue open", LIT_SLASH_RESCUE_CLOSED = "", UI_UNKNOWN = "unknown", UI_UNKNOWN_FRAME = "?",
            LIT_CONFIRMED_15M_TAG = "15m confirmed", LIT_CONFIRMED_SUMMARY_PREFIX = "15m confirmed ", LIT_SEP_DIR_STRENGTH = " / ", LIT_EMPTY_15M_LAYER_SUMMARY = "15m -",
            LIT_EFFECTIVE_15M_LABEL = "15m effective", LIT_EFFECTIVE = "effective", LIT_EFF_SUFFIX = "+effective", LIT_RESCUE_DIAG_PREFIX = "rescue ", LIT_RESCUE_COMMA = ", ",
            LIT_EQ_COUNT = " promoted=", LIT_CONF_WEIGHT = " conf=", LIT_CONF_COUNT = " promoted=", UI_15M_CONFIRMED = "15m promoted", UI_15M_DEVELOPING = "15m developing", UI_15M_LAYER = "15m",
            LIT_PROMOTED_15M_CONTEXT = "15m promoted context", LIT_PROMOTED_SUMMARY_HELD = "promotion held", LIT_PROMOTED_SUMMARY_HELD_NO_CANDIDATE = "promotion held (no candidate)",
            LIT_PROMOTED_SUMMARY_ACTIVE_PREFIX = "promoted ", LIT_PROMOTED_CONF_WEIGHT = " conf=", LIT_PROMOTED_CONF_COUNT = " promoted=",
            OP_HOLD = "HOLD", OP_HOLD_COLON = "HOLD: ", OP_PREFIX = OP_HOLD_COLON, OP_BOTH = "MTF + composite storm", OP_MTF = "MTF storm", OP_COMPOSITE = "composite storm";

        #region [1-6] Analysis & Filter
        /// <summary>
        /// Returns true only when the last processed bar still matches bars, the computed rewind
        /// start is above zero, and a snapshot exists for the bar just before that start. In that
        /// case it cuts the frame's state back and records the resync type. Every false return
        /// happens before any field of the frame is changed.
        /// </summary>
        private bool TryTailRewindMtfFrame(IndicatorInstance frame, List<Timing> bars, PlanState config, bool allowTimeRightMismatch, string resyncType)
        {
            if (frame == null || bars == null || bars.Count <= 0)
                return false;

            if (!TryResolveMtfReusableProcessedAbsIndex(frame, bars, allowTimeRightMismatch, out int processedAbsIndex))
                return false;

            int rewindBars = ResolveMtfTailRewindBars(frame, config, allowTimeRightMismatch);
            // Example: processedAbsIndex 100 with rewindBars 30 gives a start of 71, so bars 71
            // through 100 are reprocessed. With processedAbsIndex 20 the start clamps to 0, and
            // the method gives up instead of rewinding to the beginning of history.
            int rewindStartAbsIndex = Math.Max(0, processedAbsIndex - rewindBars + 1);
            if (rewindStartAbsIndex <= 0)
            {
                return false;
            }

            // Restoring depends on the snapshot at start-1. Without it RewindMtfProcessingState
            // would fall into a full reset, so this check keeps the method free of side effects
            // when it returns false.
            if (!frame.ProcessedSnapshotsByAbsIndex.ContainsKey(rewindStartAbsIndex - 1))
                return false;

            RewindMtfProcessingState(frame, bars, rewindStartAbsIndex);
            frame.ResyncType = resyncType;
            return true;
        }

        /// <summary>
        /// The reusable index is ProcessedBarCount - 1, the last bar this frame finished. It counts
        /// only if that bar in the new list has the same open time and, unless
        /// allowTimeRightMismatch is set, the same right-edge time. On failure the out value is -1.
        /// </summary>
        private static bool TryResolveMtfReusableProcessedAbsIndex(IndicatorInstance frame, List<Timing> bars, bool allowTimeRightMismatch, out int reusableAbsIndex)
        {
            reusableAbsIndex = -1;
            if (frame == null || bars == null || bars.Count <= 0 || frame.ProcessedBarCount <= 0)
                return false;

            int processedAbsIndex = frame.ProcessedBarCount - 1;
            // If the bar list became shorter than the processed count, the old absolute indices no
            // longer point into it.
            if (processedAbsIndex < 0 || processedAbsIndex >= bars.Count)
                return false;

            Timing processedBar = bars[processedAbsIndex];
            if (processedBar.BarTime != frame.LastProcessedBarOpenTime)
                return false;
            if (!allowTimeRightMismatch && processedBar.TimeRight != frame.LastProcessedBarTimeRight)
                return false;

            reusableAbsIndex = processedAbsIndex;
            return true;
        }

        /// <summary>
        /// Lifts the configured depth to a minimum that covers the warm-up windows, then caps the
        /// result by MtfMaxResyncBars, which is itself at least 8. Example: windows 20/10/5 give a
        /// state warm-up of 20; with HeatPruneWarmupBars 10 and HealthRangeWindow 14 the minimum is
        /// max(18, 20, 26) = 26; a configured depth of 12 becomes 26, and a cap of 40 leaves 26.
        /// The cap wins over the minimum, so a cap of 20 returns 20. config is dereferenced without
        /// a null check.
        /// </summary>
        private static int ResolveMtfTailRewindBars(IndicatorInstance frame, PlanState config, bool wideRewind)
        {
            int stateWarmupBars = Math.Max(config.HazardWindow, Math.Max(config.MaintenanceWindow, config.AlertCooldownBars));
            int minSafeRewindBars = Math.Max(config.HeatPruneWarmupBars + 8, Math.Max(config.HealthRangeWindow + 6, stateWarmupBars + 6));
            int configuredRewindBars = ResolveConfiguredMtfTailRewindBars(frame, config, wideRewind);
            int maxResyncBars = Math.Max(8, config.MtfMaxResyncBars);
            return Math.Min(maxResyncBars, Math.Max(configuredRewindBars, minSafeRewindBars));
        }

        /// <summary>
        /// The base depth depends on the bar length resolved from the frame name. Up to 1.5 minutes
        /// uses the 1m setting, up to 3.5 minutes uses the 3m setting, and anything longer uses the
        /// 5m setting. Each is floored at 4.
        /// </summary>
        private static int ResolveConfiguredMtfTailRewindBars(IndicatorInstance frame, PlanState config, bool wideRewind)
        {
            double barMinutes = ResolveKnownMtfBarMinutes(frame != null ? frame.Name() : string.Empty, DateTime.MinValue, DateTime.MinValue);
            int baseRewindBars;
            if (barMinutes <= 1.5d)
                baseRewindBars = Math.Max(4, config.MtfTailRewindBars1m);
            else if (barMinutes <= 3.5d)
                baseRewindBars = Math.Max(4, config.MtfTailRewindBars3m);
            else
                baseRewindBars = Math.Max(4, config.MtfTailRewindBars5m);

            // Only the wide rewind scales the depth, and the factor is never below 1. Example: a
            // base of 10 with factor 1.5 rounds to 15.
            double factor = wideRewind ? Math.Max(1.0d, config.MtfHistoryCutRewindFactor) : 1.0d;
            return Math.Max(4, (int)Math.Round(baseRewindBars * factor));
        }

        /// <summary>
        /// Bumps either the tail-rewind or the history-cut counter on the frame. It then stamps the
        /// event with eventTime, or with LastAnchorTime if eventTime is unset. When neither time is
        /// known the counter still rises, but no timestamp is stored, so the event never shows in
        /// CountRecentMtfResyncEvents.
        /// </summary>
        private static void RecordMtfResyncEvent(IndicatorInstance frame, DateTime eventTime, bool tailRewind)
        {
            if (frame == null)
                return;

            if (tailRewind) frame.TailRewindCount++;
            else frame.HistoryCutCount++;

            DateTime referenceTime = eventTime > DateTime.MinValue ? eventTime : frame.LastAnchorTime > DateTime.MinValue ? frame.LastAnchorTime : DateTime.MinValue;
            if (referenceTime > DateTime.MinValue)
            {
                frame.ResyncEventTimes.Add(referenceTime);
                TrimMtfResyncEventTimes(frame, referenceTime);
            }
        }

        /// <summary>
        /// Drops events older than six hours before the reference time. It then keeps at most 96
        /// entries by removing from the front of the list, which holds the earliest-added events.
        /// </summary>
        private static void TrimMtfResyncEventTimes(IndicatorInstance frame, DateTime referenceTime)
        {
            if (frame == null || frame.ResyncEventTimes == null || frame.ResyncEventTimes.Count <= 0 || referenceTime <= DateTime.MinValue)
                return;

            DateTime cutoff = referenceTime.AddHours(-6.0d);
            frame.ResyncEventTimes.RemoveAll(x => x < cutoff);
            if (frame.ResyncEventTimes.Count > 96)
                frame.ResyncEventTimes.RemoveRange(0, frame.ResyncEventTimes.Count - 96);
        }

        /// <summary>
        /// Counts events from 90 minutes before the reference time onward. Only that lower bound is
        /// checked, so events stamped after the reference also count. A missing reference time
        /// yields 0.
        /// </summary>
        private static int CountRecentMtfResyncEvents(IndicatorInstance frame, DateTime anchorTime)
        {
            if (frame == null || frame.ResyncEventTimes == null || frame.ResyncEventTimes.Count <= 0)
                return 0;

            DateTime referenceTime = anchorTime > DateTime.MinValue ? anchorTime : frame.LastAnchorTime;
            if (referenceTime <= DateTime.MinValue)
                return 0;

            DateTime recentFloor = referenceTime.AddMinutes(-90.0d);
            int count = 0;
            for (int i = 0; i < frame.ResyncEventTimes.Count; i++)
            {
                if (frame.ResyncEventTimes[i] >= recentFloor)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// The Delta fields receive the sum of the three frames' cumulative counters; a null frame
        /// adds 0.
        /// </summary>
        private static void PopulateMtfRewindDiagnostics(IndicatorInstance context15m, IndicatorInstance transition5m, IndicatorInstance execution1m, DateTime anchorTime, PlanState config, ref MtfDecision mtf)
        {
            int contextRecent = CountRecentMtfResyncEvents(context15m, anchorTime);
            int transitionRecent = CountRecentMtfResyncEvents(transition5m, anchorTime);
            int executionRecent = CountRecentMtfResyncEvents(execution1m, anchorTime);

            // A non-positive config value falls back to the defaults of 4 for the total and 3 for
            // a single frame.
            int tailWarnRecent = config.MtfResyncWarnCountRecent > 0 ? config.MtfResyncWarnCountRecent : 4;
            int frameWarnRecent = config.MtfResyncFrameWarnCount > 0 ? config.MtfResyncFrameWarnCount : 3;
            int hotspotWarnRecent = Math.Max(2, tailWarnRecent - 2);
            mtf.TailRewindCountDelta = (context15m != null ? context15m.TailRewindCount : 0) + (transition5m != null ? transition5m.TailRewindCount : 0) + (execution1m != null ? execution1m.TailRewindCount : 0);
            mtf.HistoryCutCountDelta = (context15m != null ? context15m.HistoryCutCount : 0) + (transition5m != null ? transition5m.HistoryCutCount : 0) + (execution1m != null ? execution1m.HistoryCutCount : 0);
            mtf.RecentResyncEventCount = contextRecent + transitionRecent + executionRecent;
            // A warning is raised if any of these hold: the total reaches the tail threshold, any
            // one frame reaches the frame threshold, or there has been at least one history cut
            // and the total reaches max(2, tail threshold - 2). Example with the defaults: recent
            // counts 1/1/0 give a total of 2, which is below 4 and below 3 per frame, but one
            // history cut and the hotspot threshold of 2 still set the warning.
            mtf.DiagnosticWarning = (mtf.RecentResyncEventCount >= tailWarnRecent)
                || (contextRecent >= frameWarnRecent)
                || (transitionRecent >= frameWarnRecent)
                || (executionRecent >= frameWarnRecent)
                || (mtf.HistoryCutCountDelta > 0 && mtf.RecentResyncEventCount >= hotspotWarnRecent);
            mtf.WarningSummary = BuildMtfRewindSummary(mtf, contextRecent, transitionRecent, executionRecent);
        }

        /// <summary>
        /// Returns an empty string when nothing has happened. Otherwise it joins the parts with " |
        /// ": the tail/cut counts, the recent count with a per-frame breakdown in 15m/5m/1m order
        /// when any are recent, and a warning label when DiagnosticWarning is set.
        /// </summary>
        private static string BuildMtfRewindSummary(MtfDecision mtf, int contextRecent, int transitionRecent, int executionRecent)
        {
            if (mtf.TailRewindCountDelta <= 0 && mtf.HistoryCutCountDelta <= 0 && mtf.RecentResyncEventCount <= 0)
                return string.Empty;

            List<string> parts = new List<string>();
            parts.Add("꼬리⇄컷=" + mtf.TailRewindCountDelta.ToString() + "/" + mtf.HistoryCutCountDelta.ToString());
            if (mtf.RecentResyncEventCount > 0)
                parts.Add("최근" + mtf.RecentResyncEventCount.ToString() + "[CTX=" + contextRecent.ToString() + "/" + transitionRecent.ToString() + "/" + executionRecent.ToString() + "]");
            if (mtf.DiagnosticWarning)
                parts.Add("재동기화 잦음");
            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Order matters here. Stale snapshots are removed first, the cooldown states are cleared,
        /// and only then are the anchors rebuilt, so anchors come only from bars that were kept. A
        /// start of zero or below, or a missing prior snapshot, falls back to a full reset.
        /// </summary>
        private static void RewindMtfProcessingState(IndicatorInstance frame, List<Timing> bars, int rewindStartAbsIndex)
        {
            if (frame == null)
                return;

            if (rewindStartAbsIndex <= 0)
            {
                ResetMtfProcessingState(frame);
                return;
            }

            // Materializing the keys with ToList lets the loop remove entries from the dictionary
            // without changing the sequence it is walking.
            List<int> staleAbsIndices = frame.ProcessedSnapshotsByAbsIndex.Keys.Where(x => x >= rewindStartAbsIndex).OrderBy(x => x).ToList();
            for (int i = 0; i < staleAbsIndices.Count; i++)
                frame.ProcessedSnapshotsByAbsIndex.Remove(staleAbsIndices[i]);

            InitializeCooldownStates(frame.CooldownStatesBySlot);
            RestoreMtfCooldownAnchorsFromSnapshots(frame);

            IndicatorState snapshot = frame.ProcessedSnapshotsByAbsIndex.TryGetValue(rewindStartAbsIndex - 1, out IndicatorState prior) ? prior : null;
            if (snapshot == null)
            {
                ResetMtfProcessingState(frame);
                return;
            }

            // The carried engine state is rebuilt from the last kept snapshot. ProcessedBarCount
            // is set to the rewind start, so the next processing pass resumes at exactly that
            // absolute index. The right-edge time is read from bars and is MinValue if the index
            // falls outside the list.
            frame.LastReusableState = BuildEngineStateFromSnapshot(snapshot);
            frame.LastReusableSnapshot = snapshot;
            frame.ProcessedBarCount = rewindStartAbsIndex;
            frame.LastProcessedBarOpenTime = snapshot.BarTime;
            frame.LastProcessedBarTimeRight = rewindStartAbsIndex - 1 >= 0 && rewindStartAbsIndex - 1 < bars.Count ? bars[rewindStartAbsIndex - 1].TimeRight : DateTime.MinValue;
        }

        /// <summary>
        /// Walks the snapshots in ascending absolute index, so anchors are applied in bar order.
        /// Snapshots without a signal direction, or with a regime slot outside the array, are
        /// skipped.
        /// </summary>
        private static void RestoreMtfCooldownAnchorsFromSnapshots(IndicatorInstance frame)
        {
            // Reconstructs cooldown anchors from the processed MTF snapshots
            // so a rewound frame does not re-arm alerts/warnings on replay.
            if (frame == null || frame.CooldownStatesBySlot == null || frame.ProcessedSnapshotsByAbsIndex == null || frame.ProcessedSnapshotsByAbsIndex.Count <= 0)
                return;

            foreach (IndicatorState snapshot in frame.ProcessedSnapshotsByAbsIndex.OrderBy(x => x.Key).Select(x => x.Value))
            {
                if (snapshot == null || snapshot.SignalDirection == 0)
                    continue;

                int slot = (int)snapshot.RegimeSlotIndex;
                if (slot < 0 || slot >= frame.CooldownStatesBySlot.Length)
                    continue;

                // The slot's state is read out, updated through ref, and stored back into the
                // array.
                CooldownState state = frame.CooldownStatesBySlot[slot];
                SetSignalCooldownAnchorAbsIndex(ref state, snapshot.SignalDirection, snapshot.BarIndex);
                // The signal anchor is set for every directional snapshot, but the alert anchor
                // only for snapshots whose alert actually fired.
                if (snapshot.AlertFired)
                    SetAlertCooldownAnchorAbsIndex(ref state, snapshot.SignalDirection, snapshot.BarIndex);
                frame.CooldownStatesBySlot[slot] = state;
            }
        }

        /// <summary>
        /// A null snapshot gives a fresh state with a Neutral committed regime, the same default
        /// that ResetMtfProcessingState uses.
        /// </summary>
        private static Transform BuildEngineStateFromSnapshot(IndicatorState snapshot)
        {
            if (snapshot == null)
            {
                return new Transform { PreviousCommittedRegime = MarketRegime.Neutral };
            }

            Transform state = new Transform();
            state.PreviousClose = snapshot.PreviousClose;
            state.PreviousSignedMaintainScore = snapshot.PreviousSignedMaintainScore;
            state.PreviousHeat = snapshot.PreviousHazard;
            state.PreviousCommittedSignedAggression = snapshot.PreviousCommittedSignedAggression;
            state.PreviousResidualAbsorption = snapshot.PreviousResidualAbsorption;
            state.PreviousProcessedCompositeBuyAggression = snapshot.PreviousProcessedCompositeBuyAggression;
            // The committed regime is derived from the draft and closed regimes and the blocked-transition
            // flag (gru), not stored as is.
            state.PreviousCommittedRegime = ResolveNextCommittedDirectionalRegime(snapshot.DraftRegime, snapshot.ClosedRegimeState, snapshot.gru);
            return state;
        }

        /// <summary>
        /// Returns the frame to its initial state. Both snapshot stores are cleared, the promotion,
        /// TTL and cooldown counters go to zero, and the developing confidence and CVD are set to
        /// NaN rather than 0. LifecycleAdvanceAnchorTime is cleared so the next valid anchor
        /// advances the lifecycle again.
        /// </summary>
        private static void ResetMtfProcessingState(IndicatorInstance frame)
        {
            if (frame == null)
                return;

            frame.ProcessedSnapshots.Clear();
            frame.ProcessedSnapshotsByAbsIndex.Clear();
            frame.ProcessedBarCount = 0;
            frame.LastProcessedBarOpenTime = DateTime.MinValue;
            frame.LastProcessedBarTimeRight = DateTime.MinValue;
            frame.LastReusableState = new Transform { PreviousCommittedRegime = MarketRegime.Neutral };
            frame.LastReusableSnapshot = null;
            frame.DevelopingBarActive = false;
            frame.PromotedContextOverlayActive = false;
            frame.PromotedContextOverlayTTL = 0;
            frame.RegimeFlipCooldownRemaining = 0;
            frame.PromotionPersistenceCount = 0;
            frame.DevelopingStreakCount = 0;
            frame.LastPromotedDirection = 0;
            frame.LastPromotedConfidence = 0.0d;
            frame.LastDevelopingConfidence = double.NaN;
            frame.LastDevelopingCvd = double.NaN;
            frame.LifecycleAdvanceAnchorTime = DateTime.MinValue;

            InitializeCooldownStates(frame.CooldownStatesBySlot);
        }

        /// <summary>
        /// Builds an oldest-first list in which each Index equals its list position. List position
        /// 0 reads historyOffset count-1. Example with count 3: positions 0, 1, 2 read offsets 2,
        /// 1, 0. Any exception stops the loop, so the result is the prefix of bars read before the
        /// failure.
        /// </summary>
        private static List<Timing> ExtractMtfBars(HistoricalData history)
        {
            List<Timing> bars = new List<Timing>();
            if (history == null) return bars;

            int count = history.Count;
            if (count <= 0) return bars;

            bars.Capacity = count;
            for (int offset = 0; offset < count; offset++)
            {
                int historyOffset = count - 1 - offset;
                try
                {
                    Timing bar = new Timing();
                    bar.Index = offset;
                    bar.BarTime = history.Time(historyOffset);
                    bar.TimeRight = ResolveMtfBarTimeRight(history, historyOffset);
                    bar.Open = Safe(history.Open(historyOffset));
                    bar.High = Safe(history.High(historyOffset));
                    bar.Low = Safe(history.Low(historyOffset));
                    bar.Close = Safe(history.Close(historyOffset));
                    bar.Volume = Safe(history.Volume(historyOffset));
                    bars.Add(bar);
                }
                catch
                {
                    break;
                }
            }

            return bars;
        }

        /// <summary>
        /// Prefers the TimeRight of the bar item found by end-based offset. Otherwise it uses the
        /// open time of the next newer bar (offset-1), and for the newest bar its own open time.
        /// Returns MinValue if the history is null or every lookup throws.
        /// </summary>
        private static DateTime ResolveMtfBarTimeRight(HistoricalData history, int offset)
        {
            if (history == null) return DateTime.MinValue;

            try
            {
                HistoryItemBar item = history[offset, SeekOriginHistory.End] as HistoryItemBar;
                if (item != null && item.TimeRight > DateTime.MinValue)
                    return item.TimeRight;
            }
            catch
            {
            }

            try
            {
                if (offset > 0)
                    return history.Time(offset - 1);
                return history.Time(offset);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// An invalid frame renders as "label = unknown". A valid frame renders label, direction,
        /// regime, and strength/CVD, followed by optional absorption, rescue and consensus parts.
        /// It ends with either the developing tag or a confidence tag. Example: multiplier 0 and
        /// confidence 0.745 render " /conf(1.00=0.745)", because a non-positive multiplier is shown
        /// as 1.
        /// </summary>
        private static string FormatMtfFrameSummary(MtfFrameState state)
        {
            if (!state.Valid)
                return (state.FrameLabel ?? UI_UNKNOWN_FRAME) + LIT_EQUAL + UI_UNKNOWN;

            string developingTag = state.DevelopingOnly ? LIT_SLASH_DEVELOPING : state.Confidence > 0.0d ? LIT_SLASH_CONF + (state.ConfidenceMultiplier > 0.0d ? state.ConfidenceMultiplier : 1.0d).ToString(FMT_F2) + LIT_EQ + state.Confidence.ToString(FMT_F3) + LIT_CONF_SUFFIX : string.Empty;
            return (state.FrameLabel ?? UI_UNKNOWN_FRAME) + LIT_COLON + FormatFailureDirectionBias(ResolveMtfFrameDirection(state)) + LIT_COLON + FormatRegime(state.Regime) + LIT_COLON + state.Strength.ToString() + LIT_SLASH + state.Cvd.ToString(FMT_F2) + (string.IsNullOrWhiteSpace(state.AbsorptionType) ? string.Empty : " 흡수=" + state.AbsorptionType + LIT_ABSORPTION_SUFFIX) + (state.RescueGateOpen ? LIT_SLASH_RESCUE_OPEN : LIT_SLASH_RESCUE_CLOSED) + (string.IsNullOrWhiteSpace(state.ConsensusTag) ? string.Empty : " 합의=" + state.ConsensusTag + LIT_CONSENSUS_SUFFIX) + developingTag;
        }

        /// <summary>
        /// A non-positive configured value falls back to 0.58.
        /// </summary>
        private static double ResolveMtfHigherTimeframeConsensusFloor(PlanState config)
        {
            return config.MtfHigherTimeframeConsensusMinConfidence > 0.0d
                ? config.MtfHigherTimeframeConsensusMinConfidence
                : 0.58d;
        }

        /// <summary>
        /// Only the first matching branch applies. The 5m frame must reach max(0.35, 0.82 × floor),
        /// which is 0.4756 at the default floor of 0.58. Because the upper bounds use Math.Min, a
        /// factor already above a cap is lowered to it. Example: 1.30 + 0.09 becomes 1.36, and a
        /// factor of 1.50 also becomes 1.36 in the first branch.
        /// </summary>
        private static void ApplyHigherTimeframeConsensusScoreBias(PlanState config, int signalDirection, MtfDecision mtf, ref double scoreFactor)
        {
            // If the higher timeframes are aligned, raise the score factor; if they oppose the signal, lower it.
            if (!config.HigherTimeframeConsensusEnabled || signalDirection == 0)
                return;

            int contextDirection = ResolveMtfFrameDirection(mtf.Context15m);
            int transitionDirection = ResolveMtfFrameDirection(mtf.Transition5m);
            int executionDirection = ResolveMtfFrameDirection(mtf.Execution1m);
            double contextConfidence = ResolveMtfFrameConfidence(mtf.Context15m);
            double transitionConfidence = ResolveMtfFrameConfidence(mtf.Transition5m);
            double executionConfidence = ResolveMtfFrameConfidence(mtf.Execution1m);
            double minConfidence = ResolveMtfHigherTimeframeConsensusFloor(config);
            bool htfAligned = contextDirection == signalDirection && transitionDirection == signalDirection && contextConfidence >= minConfidence && transitionConfidence >= Math.Max(0.35, minConfidence * 0.82);
            bool htfAgainst = contextDirection == -signalDirection && transitionDirection == -signalDirection && contextConfidence >= minConfidence && transitionConfidence >= Math.Max(0.35, minConfidence * 0.82);

            if (mtf.Context15mConfirmed && contextDirection == signalDirection)
                scoreFactor = Math.Min(1.36d, scoreFactor + 0.09d);
            else if (htfAligned && executionDirection == -signalDirection && executionConfidence >= 0.5d)
                scoreFactor = Math.Min(1.3d, scoreFactor + 0.04d);
            else if (htfAligned)
                scoreFactor = Math.Min(1.3d, scoreFactor + 0.07d);
            else if (htfAgainst)
                scoreFactor = Math.Max(0.70d, scoreFactor - 0.10d);
        }

        /// <summary>
        /// Weights are overwritten only in the three cases below, and each set sums to 1.0; in any
        /// other case the caller's weights stay as they are. The 1m confidence threshold here is
        /// 0.4, not the 0.5 used in ApplyHigherTimeframeConsensusScoreBias. The third case shifts
        /// weight toward 15m when the higher frames oppose the signal but 1m agrees.
        /// </summary>
        private static void ApplyHigherTimeframeConsensusWeights(PlanState config, int signalDirection, MtfDecision mtf, ref double contextWeight, ref double transitionWeight, ref double executionWeight)
        {
            if (!config.HigherTimeframeConsensusEnabled || signalDirection == 0)
                return;

            int contextDirection = ResolveMtfFrameDirection(mtf.Context15m);
            int transitionDirection = ResolveMtfFrameDirection(mtf.Transition5m);
            int executionDirection = ResolveMtfFrameDirection(mtf.Execution1m);
            double contextConfidence = ResolveMtfFrameConfidence(mtf.Context15m);
            double transitionConfidence = ResolveMtfFrameConfidence(mtf.Transition5m);
            double executionConfidence = ResolveMtfFrameConfidence(mtf.Execution1m);
            double minConfidence = ResolveMtfHigherTimeframeConsensusFloor(config);
            bool htfAligned = contextDirection == signalDirection && transitionDirection == signalDirection && contextConfidence >= minConfidence && transitionConfidence >= Math.Max(0.35, minConfidence * 0.82);
            bool htfAgainst = contextDirection == -signalDirection && transitionDirection == -signalDirection && contextConfidence >= minConfidence && transitionConfidence >= Math.Max(0.35, minConfidence * 0.82);

            if (mtf.Context15mConfirmed && contextDirection == signalDirection)
            {
                contextWeight = 0.58d;
                transitionWeight = 0.32d;
                executionWeight = 0.10d;
            }
            else if (htfAligned && executionDirection == -signalDirection && executionConfidence >= 0.4d)
            {
                contextWeight = 0.56d;
                transitionWeight = 0.34d;
                executionWeight = 0.10d;
            }
            else if (htfAgainst && executionDirection == signalDirection && executionConfidence >= 0.4d)
            {
                contextWeight = 0.60d;
                transitionWeight = 0.32d;
                executionWeight = 0.08d;
            }
        }

        /// <summary>
        /// Returns a value in [-1, 1]: the weighted mean of the frame directions, where each weight
        /// is the base weight times the frame's confidence. Example: 15m up at confidence 1.0 gives
        /// 0.48, 5m down at 0.72 gives 0.2448, and 1m is invalid, so (0.48 - 0.2448) / 0.7248 ≈
        /// 0.32. It returns 0 when no frame contributes.
        /// </summary>
        internal static double ComputeMtfDirectionalAlignment(MtfFrameState context15m, MtfFrameState transition5m, MtfFrameState execution1m)
        {
            double weightedDirection = 0.0d;
            double totalWeight = 0.0d;
            AccumulateMtfDirectionalAlignment(context15m, 0.48d, ref weightedDirection, ref totalWeight);
            AccumulateMtfDirectionalAlignment(transition5m, 0.34d, ref weightedDirection, ref totalWeight);
            AccumulateMtfDirectionalAlignment(execution1m, 0.18d, ref weightedDirection, ref totalWeight);
            return totalWeight > 0.0d ? weightedDirection / totalWeight : 0.0d;
        }

        private static void AccumulateMtfDirectionalAlignment(MtfFrameState frame, double frameWeight, ref double weightedDirection, ref double weightSum)
        {
            // Directional alignment is built from MTF direction and confidence;
            // developing-only frames carry no confidence and so add no weight.
            if (!frame.Valid)
                return;

            int direction = ResolveMtfFrameDirection(frame);
            if (direction == 0)
                return;

            double confidence = ResolveMtfFrameConfidence(frame);
            double effectiveWeight = Math.Max(0.0d, frameWeight) * confidence;
            if (effectiveWeight <= 0.0d)
                return;

            weightedDirection += (effectiveWeight * direction);
            weightSum += effectiveWeight;
        }

        /// <summary>
        /// A non-zero PriorityFlowDirection overrides the regime, and Math.Sign reduces it to -1 or
        /// 1.
        /// </summary>
        internal static int ResolveMtfFrameDirection(MtfFrameState frame)
        {
            if (!frame.Valid)
                return 0;

            if (frame.PriorityFlowDirection != 0)
                return Math.Sign(frame.PriorityFlowDirection);

            return RegimeDirection(frame.Regime);
        }

        /// <summary>
        /// The strength factor is 1 for Strong and 0.72 for Medium; other strengths give 0.42 when
        /// the frame has a direction, else 0. It competes with 85% of Clamp01(Cvd / 1.6). Example:
        /// Medium with Cvd 1.2 gives 0.75 × 0.85 = 0.6375, so 0.72 wins. A developing-only frame is
        /// multiplied by 0, and a multiplier above 1 can push the result past 1.
        /// </summary>
        internal static double ResolveMtfFrameConfidence(MtfFrameState frame)
        {
            if (!frame.Valid)
                return 0.0d;

            double strengthFactor = frame.Strength == SignalStrength.Strong ? 1.0d : frame.Strength == SignalStrength.Medium ? 0.72d : ResolveMtfFrameDirection(frame) != 0 ? 0.42d : 0.0d;
            double cvdFactor = Clamp01(frame.Cvd / 1.6d);
            double weightedConfidence = Math.Max(strengthFactor, cvdFactor * 0.85d);
            double multiplier = frame.DevelopingOnly ? 0.0d : frame.ConfidenceMultiplier > 0.0d ? frame.ConfidenceMultiplier : 1.0d;
            return weightedConfidence * multiplier;
        }

        internal static int ResolveSnapshotRegimeDirection(IndicatorState snapshot)
        {
            return snapshot == null ? 0 : RegimeDirection(snapshot.ClosedRegimeState);
        }

        /// <summary>
        /// A non-zero signal direction takes precedence over the closed-regime direction.
        /// </summary>
        private static int ResolveSnapshotDirection(IndicatorState snapshot)
        {
            if (snapshot == null)
                return 0;

            return snapshot.SignalDirection != 0
                ? Math.Sign(snapshot.SignalDirection)
                : RegimeDirection(snapshot.ClosedRegimeState);
        }

        /// <summary>
        /// The layer's Confidence is simply 1 or 0 by validity. The computed frame confidence goes
        /// into SignalConfidence instead.
        /// </summary>
        internal static Schedule BuildConfirmed15mLayerState(MtfFrameState frame)
        {
            // This represents the confirmed 15m layer only; developing/promoted overlays are built separately.
            Schedule layer = new Schedule();
            layer.Tag = LIT_CONFIRMED_15M_TAG;
            layer.Valid = frame.Valid;
            layer.Confirmed = frame.Valid;
            layer.Confidence = frame.Valid ? 1.0d : 0.0d;
            layer.BarTime = frame.BarTime;
            layer.BarIndex = frame.BarIndex;
            layer.Direction = ResolveMtfFrameDirection(frame);
            layer.SignalConfidence = ResolveMtfFrameConfidence(frame);
            layer.Cvd = frame.Cvd;
            layer.Regime = frame.Regime;
            layer.Strength = frame.Strength;
            layer.Summary = frame.Valid ? LIT_CONFIRMED_SUMMARY_PREFIX + FormatFailureDirectionBias(layer.Direction) + LIT_SEP_DIR_STRENGTH + FormatSignalStrengthKorean(layer.Strength) : LIT_EMPTY_15M_LAYER_SUMMARY;
            return layer;
        }

        /// <summary>
        /// Returns confirmed as is unless promoted is both valid and promoted. Otherwise the
        /// promoted bar, regime, strength and direction are overlaid, and developing-only is
        /// cleared with the multiplier set to 1 so ResolveMtfFrameConfidence gives the frame full
        /// weight. CVD takes the larger of the promoted value and 82% of the confirmed value.
        /// Example: promoted 0.9 versus confirmed 1.5 × 0.82 = 1.23 gives 1.23.
        /// </summary>
        internal static MtfFrameState BuildEffectiveContext15mState(MtfFrameState confirmed, Schedule promoted)
        {
            if (!promoted.Valid || !promoted.Promoted)
                return confirmed;

            MtfFrameState effective = confirmed;
            effective.FrameLabel = LIT_EFFECTIVE_15M_LABEL;
            effective.Valid = true;
            effective.BarTime = promoted.BarTime;
            effective.BarIndex = promoted.BarIndex;
            effective.Regime = promoted.Regime;
            effective.Strength = promoted.Strength;
            effective.PriorityFlowDirection = promoted.Direction;
            effective.Cvd = Math.Max(promoted.Cvd, confirmed.Cvd * 0.82d);
            effective.DevelopingOnly = false;
            effective.ConfidenceMultiplier = 1.0d;
            effective.ConsensusTag = string.IsNullOrWhiteSpace(effective.ConsensusTag) ? LIT_EFFECTIVE : effective.ConsensusTag + LIT_EFF_SUFFIX;
            effective.RescueDiagnostics = LIT_RESCUE_DIAG_PREFIX + FormatFailureDirectionBias(promoted.Direction) + LIT_RESCUE_COMMA + promoted.Confidence.ToString(FMT_F2) + LIT_EQ_COUNT + promoted.PromotedConfidence.ToString(FMT_F2);
            return effective;
        }

        /// <summary>
        /// The tag checks Promoted before Developing. Invalid layers give an empty string.
        /// </summary>
        internal static string BuildCompact15mLayerSummary(Schedule layer)
        {
            if (!layer.Valid)
                return string.Empty;

            string tag = layer.Promoted ? UI_15M_CONFIRMED : layer.Developing ? UI_15M_DEVELOPING : UI_15M_LAYER;
            return tag + LIT_SPACE + FormatFailureDirectionBias(layer.Direction) + LIT_CONF_WEIGHT + layer.Confidence.ToString(FMT_F2) + LIT_CONF_COUNT + layer.PromotedConfidence.ToString(FMT_F2);
        }

        /// <summary>
        /// Returns a state tagged but not valid when the runtime is missing or the developing layer
        /// has no direction; those early returns neither advance the lifecycle nor touch any
        /// counter. Otherwise it scores a promoted confidence, updates the persistence count, and
        /// decides whether the overlay is active. An inactive result still carries the diagnostic
        /// fields; an active one copies developing and marks it promoted.
        /// </summary>
        internal static Schedule UpdatePromoted15mLayerState(IndicatorInstance frameRuntime, Schedule confirmed, Schedule developing, MtfFrameState transition5m, MtfFrameState execution1m, DateTime anchorTime)
        {
            Schedule state = new Schedule();
            state.Tag = LIT_PROMOTED_15M_CONTEXT;
            if (frameRuntime == null)
                return state;

            if (!developing.Valid || developing.Direction == 0)
                return state;

            // Advance lifecycle counters once per processed HTF bar before evaluating promotion state.
            AdvanceDeveloping15mLifecycle(frameRuntime, anchorTime);

            int transitionDirection = ResolveMtfFrameDirection(transition5m);
            int executionDirection = ResolveMtfFrameDirection(execution1m);
            double transitionConfidence = ResolveMtfFrameConfidence(transition5m);
            double executionConfidence = ResolveMtfFrameConfidence(execution1m);
            bool transitionSupports = transitionDirection == 0 || transitionDirection == developing.Direction;
            bool executionSupports = executionDirection == 0 || executionDirection == developing.Direction;
            // A strong opposing lower frame blocks both eligibility and staying active. The
            // thresholds are 0.52 for 5m and 0.68 for 1m.
            bool lowerFrameConflict = (transitionDirection == -developing.Direction && transitionConfidence >= 0.52d)
                || (executionDirection == -developing.Direction && executionConfidence >= 0.68d);
            // Example: 5m in the same direction at 0.72 adds 0.18 × 0.72 = 0.1296, 5m with no
            // direction adds 0.08, and 5m opposing at 0.2 subtracts 0.16 × 0.35 = 0.056 because of
            // the 0.35 floor.
            double directionMatch = transitionSupports
                ? transitionDirection == 0 ? 0.08d : 0.18d * Math.Max(0.35d, transitionConfidence)
                : -0.16d * Math.Max(0.35d, transitionConfidence);
            double confirmAlignment = executionSupports
                ? executionDirection == 0 ? 0.04d : 0.10d * Math.Max(0.30d, executionConfidence)
                : -0.08d * Math.Max(0.30d, executionConfidence);
            // Ramps from 0 at a developing confidence of 0.20 to the full 0.18 at 0.75. Example:
            // 0.5 gives 0.18 × 0.3 / 0.55 ≈ 0.098.
            double confidenceGain = 0.18d * Clamp01((developing.Confidence - 0.20d) / 0.55d);
            double strengthGain = 0.28d * developing.SignalConfidence;
            double stabilityGain = 0.16d * Clamp01(1.0d - Math.Min(1.0d, Math.Abs(developing.AbsorptionScore) / 6.0d));
            double absorptionGain = 0.12d * Clamp01(1.0d - Math.Min(1.0d, developing.AbsorptionRatio));
            double heatGain = 0.08d * Clamp01(developing.StabilityCount / 2.0d);
            // The parts plus a fixed 0.10 base are summed and clamped. Example: 0.098 + 0.28 × 0.6
            // + 0.16 + 0.12 + 0.08 + 0.1296 + 0.04 + 0.10 ≈ 0.90.
            double promotedConfidence = Clamp01(confidenceGain + strengthGain + stabilityGain + absorptionGain + heatGain + directionMatch + confirmAlignment + 0.10d);
            // The developing layer is eligible only with confidence ≥ 0.35, persistence ≥ 5, no
            // remaining flip cooldown and no lower-frame conflict.
            bool promotionEligible = developing.Confidence >= 0.35d && developing.Persistence >= 5 && frameRuntime.RegimeFlipCooldownRemaining <= 0 && !lowerFrameConflict;
            // The count rises (capped at 10) only for the same direction as the previous call,
            // while eligible, with confidence ≥ 0.52. It falls (floored at 0) when ineligible or
            // below 0.4; otherwise it is held at a minimum of 1. This compares against the
            // previous call's direction because LastPromotedDirection is overwritten only further
            // down.
            if (developing.Direction == frameRuntime.LastPromotedDirection && promotionEligible && promotedConfidence >= 0.52d)
                frameRuntime.PromotionPersistenceCount = Math.Min(10, frameRuntime.PromotionPersistenceCount + 1);
            else if (!promotionEligible || promotedConfidence < 0.4d)
                frameRuntime.PromotionPersistenceCount = Math.Max(0, frameRuntime.PromotionPersistenceCount - 1);
            else
                frameRuntime.PromotionPersistenceCount = Math.Max(1, frameRuntime.PromotionPersistenceCount);

            bool promotedActive = false;
            bool heldByTtl = false;
            // Staying active needs only no conflict and confidence ≥ 0.42, or a remaining TTL.
            // Entering needs eligibility, confidence ≥ 0.62 and a persistence of at least 3.
            if (frameRuntime.PromotedContextOverlayActive)
            {
                promotedActive = !lowerFrameConflict && promotedConfidence >= 0.42d;
                if (!promotedActive && frameRuntime.PromotedContextOverlayTTL > 0)
                    promotedActive = heldByTtl = true;
            }
            else
            {
                promotedActive = promotionEligible && promotedConfidence >= 0.62d && frameRuntime.PromotionPersistenceCount >= 3;
            }

            if (promotedActive)
            {
                frameRuntime.PromotedContextOverlayActive = true;
                // Every active bar sets the TTL to at least 4, except bars held only by the
                // TTL.
                if (!heldByTtl)
                    frameRuntime.PromotedContextOverlayTTL = Math.Max(frameRuntime.PromotedContextOverlayTTL, 4);
                // An active overlay cancels any pending flip cooldown.
                frameRuntime.RegimeFlipCooldownRemaining = 0;
            }
            else
            {
                // The cooldown of at least 3 is set only when an active overlay drops. It keeps
                // promotionEligible false until three later anchors have decremented it.
                if (frameRuntime.PromotedContextOverlayActive) frameRuntime.RegimeFlipCooldownRemaining = Math.Max(frameRuntime.RegimeFlipCooldownRemaining, 3);
                frameRuntime.PromotedContextOverlayActive = false;
                frameRuntime.PromotedContextOverlayTTL = 0;
            }

            // Stored after the decisions so that the next call compares against this bar's
            // direction and confidence.
            frameRuntime.LastPromotedDirection = developing.Direction;
            frameRuntime.LastPromotedConfidence = promotedConfidence;

            // The held summary distinguishes between an eligible candidate that did not activate
            // and no eligible candidate. Valid stays false.
            if (!frameRuntime.PromotedContextOverlayActive)
            {
                state.Summary = promotionEligible ? LIT_PROMOTED_SUMMARY_HELD : LIT_PROMOTED_SUMMARY_HELD_NO_CANDIDATE;
                state.PromotedConfidence = promotedConfidence;
                state.PromotionEligible = promotionEligible;
                state.RegimeFlipCooldownRemaining = frameRuntime.RegimeFlipCooldownRemaining;
                return state;
            }

            // The active result starts as a copy of developing, then takes the promotion fields
            // and the runtime counters.
            state = developing;
            state.Valid = true;
            state.Promoted = true;
            state.Tag = LIT_PROMOTED_15M_CONTEXT;
            state.PromotedConfidence = promotedConfidence;
            state.PromotionEligible = promotionEligible;
            state.PromotionPersistenceCount = frameRuntime.PromotionPersistenceCount;
            state.PromotedContextOverlayTTL = frameRuntime.PromotedContextOverlayTTL;
            state.RegimeFlipCooldownRemaining = frameRuntime.RegimeFlipCooldownRemaining;
            state.LowerFrameConflict = lowerFrameConflict;
            state.Summary = LIT_PROMOTED_SUMMARY_ACTIVE_PREFIX + FormatFailureDirectionBias(state.Direction) + LIT_PROMOTED_CONF_WEIGHT + state.Confidence.ToString(FMT_F2) + LIT_PROMOTED_CONF_COUNT + state.PromotedConfidence.ToString(FMT_F2);
            return state;
        }

        /// <summary>
        /// Keyed on the anchor time, so repeated calls for the same anchor decrement only once and
        /// a MinValue anchor never advances anything. Example: a TTL of 4 set on one anchor
        /// survives through the following anchors until it reaches 0 four anchors later.
        /// </summary>
        private static void AdvanceDeveloping15mLifecycle(IndicatorInstance frameRuntime, DateTime anchorTime)
        {
            // Lifecycle counters are advanced once per processed HTF bar.
            if (frameRuntime == null)
                return;

            if (anchorTime <= DateTime.MinValue)
                return;

            if (frameRuntime.LifecycleAdvanceAnchorTime == anchorTime)
                return;

            frameRuntime.LifecycleAdvanceAnchorTime = anchorTime;
            if (frameRuntime.PromotedContextOverlayTTL > 0)
                frameRuntime.PromotedContextOverlayTTL--;
            if (frameRuntime.RegimeFlipCooldownRemaining > 0)
                frameRuntime.RegimeFlipCooldownRemaining--;
        }

        /// <summary>
        /// Delegates to the operational health engine field; this class adds no logic.
        /// </summary>
        private Profile BuildCurrentOperationalHealthState(PlanState config, DateTime referenceTime, MtfDecision mtf)
        {
            return operationalHealthEngine.BuildProfile(config, referenceTime, mtf);
        }

        /// <summary>
        /// Delegates snapshot metadata to the same engine.
        /// </summary>
        private void ApplyOperationalHealthSnapshotMetadata(IndicatorState snapshot, PlanState config)
        {
            operationalHealthEngine.ApplyToState(snapshot, config);
        }

        /// <summary>
        /// Text appears only when health is enabled and the storm guard is active. It is bare
        /// "HOLD" when no reason resolves, else "HOLD: " plus the reason.
        /// </summary>
        private static string BuildOperationalPreviewHoldText(Profile health)
        {
            if (!health.Enabled || !health.StormGuardActive)
                return string.Empty;
            string reason = ResolveOperationalPreviewHoldReason(health);
            return string.IsNullOrWhiteSpace(reason) ? OP_HOLD : OP_HOLD_COLON + reason;
        }

        /// <summary>
        /// The reason is taken in priority order: preview-suppressed reason, then storm-guard
        /// reason, then a label from the storm flags. A leading "HOLD: " is stripped by ordinal
        /// comparison, so BuildOperationalPreviewHoldText does not add the prefix a second time.
        /// </summary>
        private static string ResolveOperationalPreviewHoldReason(Profile health)
        {
            string reason = !string.IsNullOrWhiteSpace(health.PreviewSuppressedReason) ? health.PreviewSuppressedReason
                : !string.IsNullOrWhiteSpace(health.StormGuardReason) ? health.StormGuardReason
                : BuildOperationalStormReason(health.MtfStormActive, health.CompositeStormActive);
            if (string.IsNullOrWhiteSpace(reason))
                return string.Empty;
            return reason.StartsWith(OP_PREFIX, StringComparison.Ordinal) ? reason.Substring(OP_PREFIX.Length) : reason;
        }

        /// <summary>
        /// Passes the live absolute index to the preview controller.
        /// </summary>
        private void UpdateLivePreview(int liveAbsIndex)
        {
            previewController.Update(liveAbsIndex);
        }

        /// <summary>
        /// Returns the combined label when both storms are active, a single label for one, and an
        /// empty string for neither.
        /// </summary>
        private static string BuildOperationalStormReason(bool mtfStorm, bool compositeStorm)
        {
            if (mtfStorm && compositeStorm)
                return OP_BOTH;
            if (mtfStorm)
                return OP_MTF;
            if (compositeStorm)
                return OP_COMPOSITE;
            return string.Empty;
        }
        #endregion
    }
}
