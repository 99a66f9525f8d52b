/*
 * Replays rule evaluations over the signal engine's stored bar states to turn each accepted entry
 * into a simulated trade log, and writes those logs out as CSV. SimulateTradeLogsForEntries walks
 * entries in bar order and first passes each through account-level filters: daily loss, stop
 * cooldown, and global and per-rule losing-streak pauses. Those filters are updated from each
 * finished trade, so the result depends on processing order. For each kept entry it scans forward
 * bars for break-even, trailing, micro-exit, stop and target hits, then adjusts the log for
 * slippage, a T1 partial close, position size, an optional tick-true override and a sample tag.
 * SerializeBacktestLogsToCsv flattens logs into invariant-culture rows, and SaveBacktestLogsToCsv
 * writes that text to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TradingPlatform.BusinessLayer;
using App.Planning;
using Contracts;
using Model;
using Trading;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Gates the micro-exit check in the forward scan; it applies only to evaluations flagged
        /// IsMicroExitEligible.
        /// </summary>
        [InputParameter("L1/S1 micro exit enabled (false=disabled)", 541)]
        public bool L1S1MicroExitEnabled;
        /// <summary>
        /// Upper bound, in ticks, of how far the bar close may still sit short of T1 for a micro
        /// exit; a close at or beyond T1 gives a negative distance and never qualifies.
        /// </summary>
        [InputParameter("L1/S1 micro exit proximity ticks (within N of T1)", 542, 2, 20, 1, 0)]
        public int L1S1MicroExitProximityTicks;
        /// <summary>
        /// The peak favourable excursion, in ticks, that must already be reached before a micro
        /// exit may fire.
        /// </summary>
        [InputParameter("L1/S1 micro exit min MFE ticks (profit floor)", 543, 2, 20, 1, 0)]
        public int L1S1MicroExitMinMfeTicks;
        /// <summary>
        /// Compared with the running sum of losing-trade ticks for the current calendar day; once
        /// the sum reaches this value, later entries that day are skipped.
        /// </summary>
        [InputParameter("Daily Loss Limit: max daily loss ticks (stop trading when cumulative loss >= this)", 440, 0, 200, 5, 0)]
        public double DailyLossLimitTicks;
        /// <summary>
        /// Turns on both the per-day skip check and the accumulation of losses after each trade.
        /// </summary>
        [InputParameter("Daily Loss Limit: enabled", 441)]
        public bool DailyLossLimitEnabled;
        /// <summary>
        /// When on, the stop moves to entry plus the offset once peak MFE reaches the trigger;
        /// trailing also depends on this flag, because it runs only after break-even has activated.
        /// </summary>
        [InputParameter("Backtest: enable breakeven stop simulation", 497)]
        public bool BacktestBreakEvenEnabled;
        /// <summary>
        /// Compared with peak MFE, not the current bar's excursion, so the trigger fires on the
        /// first bar whose high (long) or low (short) reaches it.
        /// </summary>
        [InputParameter("Backtest: breakeven trigger ticks (move stop to entry when MFE >= this)", 498, 1, 30, 1, 0)]
        public double BacktestBreakEvenTriggerTicks;
        /// <summary>
        /// Distance in ticks past entry, in the profit direction, for the break-even stop; 0 puts
        /// the stop exactly at entry.
        /// </summary>
        [InputParameter("Backtest: breakeven offset ticks (lock-in profit when BE triggers)", 524, 0, 5, 0.5, 1)]
        public double BacktestBreakEvenOffsetTicks;
        /// <summary>
        /// When on, each finished log is passed to CsvStatsCache after loading the resolved master
        /// CSV.
        /// </summary>
        [InputParameter("Tick-True Override enabled (v3 engine)", 583)]
        public bool TickTrueOverrideEnabled;
        /// <summary>
        /// Resolved through ResolveTickTrueCsvPath; an empty resolved path skips the override for
        /// that trade.
        /// </summary>
        [InputParameter("Tick-True master CSV path (relative to repo root)", 584)]
        public string TickTrueCsvPath;
        /// <summary>
        /// Enables the ratcheting stop, which only takes effect once break-even has activated.
        /// </summary>
        [InputParameter("Backtest: enable trailing stop simulation", 499)]
        public bool BacktestTrailingEnabled;
        /// <summary>
        /// Trailing starts when peak MFE reaches this value and break-even is already active, so a
        /// start lower than the break-even trigger behaves like the trigger.
        /// </summary>
        [InputParameter("Backtest: trailing start ticks (activate trailing when MFE >= this)", 500, 1, 50, 1, 0)]
        public double BacktestTrailingStartTicks;
        /// <summary>
        /// The trailing stop sits this many ticks behind the current bar's high (long) or above its
        /// low (short).
        /// </summary>
        [InputParameter("Backtest: trailing distance ticks (trail behind price by this)", 501, 1, 20, 1, 0)]
        public double BacktestTrailingDistanceTicks;
        /// <summary>
        /// Chooses how a bar that touches both the stop and a target is resolved: 0 takes the
        /// target, 2 leaves the bar unresolved and keeps scanning, and any other value falls
        /// through to the stop-first order.
        /// </summary>
        [InputParameter("Backtest: same-bar mode (0=Optimistic 1=Conservative 2=Drop)", 551, 0, 2, 1, 0)]
        public int BacktestSameBarMode;
        /// <summary>
        /// Number of losing trades in a row, across all rules, that starts a pause; a trade with
        /// zero or positive PnL resets the count.
        /// </summary>
        [InputParameter("Max consecutive losses before pause (0=disabled)", 446, 0, 10, 1, 0)]
        public int ConsecLossPauseThreshold;
        /// <summary>
        /// Extra bars added after the losing trade's exit bar during which all entries are skipped.
        /// </summary>
        [InputParameter("Bars to pause after consecutive loss threshold", 447, 0, 50, 5, 0)]
        public int ConsecLossPauseBars;
        /// <summary>
        /// Same streak logic as the global pause, but counted separately for each rule.
        /// </summary>
        [InputParameter("Per-rule consecutive stop threshold (0=disabled)", 466, 0, 8, 1, 0)]
        public int RuleConsecLossPauseThreshold;
        /// <summary>
        /// Bars added after the rule's losing exit during which that rule alone is skipped.
        /// </summary>
        [InputParameter("Per-rule bars to pause after consecutive stops", 467, 0, 20, 1, 0)]
        public int RuleConsecLossPauseBars;
        /// <summary>
        /// When on, any trade that exits at T1 is re-simulated as half closed at T1 and half kept
        /// as a runner.
        /// </summary>
        [InputParameter("Enable T1 partial close simulation (50% T1 + 50% T2/BE)", 353)]
        public bool EnablePartialCloseAtT1;
        /// <summary>
        /// Produces at most one log per evaluation, in bar order; filtered-out or unmatched entries
        /// yield no log. slippageTicks is subtracted once per trade before sizing, and a default
        /// oosSplitDate tags every trade in-sample.
        /// </summary>
        internal List<TradeLog> SimulateTradeLogsForEntries(IEnumerable<RuleEvaluation> results, int maxHoldBars, double slippageTicks = 0.0, DateTime oosSplitDate = default)
        {
            // Sorting by bar, then by rule enum value, fixes which of several same-bar entries is
            // processed first, and that order drives the cooldown and pause state below.
            List<RuleEvaluation> sorted = (results ?? Array.Empty<RuleEvaluation>()).Where((RuleEvaluation r) => r != null && r.Snapshot != null).OrderBy((RuleEvaluation r) => r.Snapshot.BarIndex).ThenBy((RuleEvaluation r) => (int)r.Rule).ToList();
            // With no usable evaluations or no stored bar states there is nothing to simulate, so
            // an empty list is returned.
            if (sorted.Count <= 0 || signalEngine == null || signalEngine.OrdersById == null || signalEngine.OrdersById.Count <= 0) return new List<TradeLog>();
            // Bar states are ordered by BarIndex so that list positions move forward in time;
            // forward scans step through positions, not through bar index values.
            List<IndicatorState> bars = signalEngine.OrdersById.Values.Where((IndicatorState b) => b != null).OrderBy((IndicatorState b) => b.BarIndex).ToList();
            if (bars.Count <= 0) return new List<TradeLog>();
            Dictionary<int, int> barIndexById = new Dictionary<int, int>(bars.Count);
            // Maps each bar's BarIndex to its position in the sorted list; if two states share a
            // BarIndex, the later one in the list wins.
            for (int i = 0; i < bars.Count; i++) barIndexById[bars[i].BarIndex] = i;
            // At least one forward bar is always examined when one exists, even if maxHoldBars is
            // 0 or negative.
            int holdBars = Math.Max(1, maxHoldBars);
            double dailyLossAccumTicks = 0.0;
            DateTime currentDay = DateTime.MinValue;
            // The values below persist across entries and act as running account state; they are
            // read before a trade is simulated and written after it.
            int StopCdK = StopCooldownBars;
            // Starts far in the past so the cooldown test cannot block the first entry.
            int lastBlockBar = -1000000;
            int lastBlockDir = 0;
            int PauseThreshold = ConsecLossPauseThreshold;
            int PauseBarsK = ConsecLossPauseBars;
            int consecLosses = 0;
            int consecPauseUntilBar = -1;
            Dictionary<RuleId, int> consecByRule = new Dictionary<RuleId, int>();
            Dictionary<RuleId, int> pausedUntilByRule = new Dictionary<RuleId, int>();
            int threshRule = RuleConsecLossPauseThreshold;
            int barsRule = RuleConsecLossPauseBars;
            List<TradeLog> logs = new List<TradeLog>(sorted.Count);
            foreach (RuleEvaluation res in sorted)
            {
                int i;
                // Entries whose bar has no stored state are dropped without a log and do not touch
                // any filter state.
                if (!barIndexById.TryGetValue(res.Snapshot.BarIndex, out i)) continue;
                // Daily Loss Limit
                if (DailyLossLimitEnabled && res.Snapshot != null)
                {
                    DateTime day = res.Snapshot.Time.Date;
                    // The accumulator resets when the entry's calendar date (from Snapshot.Time)
                    // changes, so the limit applies per day of entry time.
                    if (day != currentDay) { dailyLossAccumTicks = 0.0; currentDay = day; }
                    if (dailyLossAccumTicks >= DailyLossLimitTicks) continue;
                }
                // Stop cooldown
                if (StopCdK > 0)
                {
                    // Cooldown only blocks entries in the same direction as the last stopped
                    // trade. For example, a long stopped out after entering at bar 100 and holding
                    // 3 bars sets lastBlockBar 103; with a cooldown of 5, longs at bars up to 108
                    // are skipped.
                    int dKind = IsShortRule(res.Rule) ? -1 : 1;
                    // Entries whose bar comes before lastBlockBar give a negative difference and
                    // are also blocked.
                    bool thisBlocked = dKind == lastBlockDir && (res.Snapshot.BarIndex - lastBlockBar) <= StopCdK;
                    if (thisBlocked) continue;
                }
                // Consecutive loss pause
                if (PauseThreshold > 0 && consecPauseUntilBar >= 0 && res.Snapshot.BarIndex <= consecPauseUntilBar) continue;
                // The first entry after the pause window clears the global streak, so a pause is
                // followed by a fresh count.
                if (PauseThreshold > 0 && consecPauseUntilBar >= 0 && res.Snapshot.BarIndex > consecPauseUntilBar) { consecLosses = 0; consecPauseUntilBar = -1; }
                // Per-rule consecutive loss pause
                if (threshRule > 0)
                {
                    int rulePausedUntilPre;
                    // An expired per-rule pause is cleared before the blocking test, so the rule's
                    // streak restarts at zero.
                    if (pausedUntilByRule.TryGetValue(res.Rule, out rulePausedUntilPre) && res.Snapshot.BarIndex > rulePausedUntilPre)
                    {
                        consecByRule[res.Rule] = 0; pausedUntilByRule.Remove(res.Rule);
                    }
                    if (pausedUntilByRule.TryGetValue(res.Rule, out rulePausedUntilPre) && res.Snapshot.BarIndex <= rulePausedUntilPre) continue;
                }
                bool isShort = IsShortRule(res.Rule);
                // A missing or non-positive tick size falls back to 0.01 for every tick conversion
                // in this trade.
                double ticks = res.Snapshot.TickSize > 0.0 ? res.Snapshot.TickSize : 0.01;
                double peakUpTicks = 0.0, peakDownTicks = 0.0;
                double pathTargetMfeTicks = 0.0, pathTargetMaeTicks = 0.0;
                int tfpIdx = -1, tadIdx = -1;
                // Defaults describe a flat exit at entry on the entry bar; they are overwritten as
                // forward bars are read.
                DateTime exitTime = res.Snapshot.Time;
                double exitPrice = res.EntryPrice;
                TradeKind exitReason = TradeKind.TimeExit;
                bool hit = false;
                bool sameBarStopT1 = false, sameBarStopT2 = false, sameBarAmbiguous = false;
                int resolutionIdx = 0;
                // Starts at the evaluation's stop price and may later be raised (long) or lowered
                // (short) by break-even and trailing.
                double dynamicStop = res.StopPrice;
                bool beActivated = false;
                double beTriggerTicks = BacktestBreakEvenTriggerTicks;
                double beOffsetTicks = BacktestBreakEvenOffsetTicks;
                double trailingStartTicks = BacktestTrailingStartTicks;
                double trailingDistTicks = BacktestTrailingDistanceTicks;
                // Forward window is positions i+1 through i+holdBars, cut at the last stored bar;
                // if i is the last bar, the loop does not run.
                int end = Math.Min(bars.Count - 1, i + holdBars);
                for (int j = i + 1; j <= end; j++)
                {
                    IndicatorState fwd = bars[j];
                    if (fwd == null) continue;
                    // Favourable and adverse excursions are measured from entry to this bar's
                    // extreme, in ticks and floored at zero. For example, a long at 100 with tick
                    // 0.25 and a bar high of 101 gives 4 ticks MFE.
                    double fwdMfeTicks = isShort ? Math.Max(0.0, (res.EntryPrice - fwd.Low) / ticks) : Math.Max(0.0, (fwd.High - res.EntryPrice) / ticks);
                    double fwdMaeTicks = isShort ? Math.Max(0.0, (fwd.High - res.EntryPrice) / ticks) : Math.Max(0.0, (res.EntryPrice - fwd.Low) / ticks);
                    peakUpTicks = Math.Max(peakUpTicks, fwdMfeTicks);
                    peakDownTicks = Math.Max(peakDownTicks, fwdMaeTicks);
                    // Records the first bar offset, and the excursion at it, where price moved
                    // more than half a tick each way.
                    if (tfpIdx < 0 && fwdMfeTicks > 0.5) { tfpIdx = j - i; pathTargetMfeTicks = fwdMfeTicks; }
                    if (tadIdx < 0 && fwdMaeTicks > 0.5) { tadIdx = j - i; pathTargetMaeTicks = fwdMaeTicks; }
                    // Break-even activation
                    if (BacktestBreakEvenEnabled && !beActivated && peakUpTicks >= beTriggerTicks)
                    {
                        // Sets the stop directly to entry plus the offset; for example, long entry
                        // 100, offset 1 and tick 0.25 give a stop at 100.25.
                        if (isShort) dynamicStop = res.EntryPrice - beOffsetTicks * ticks;
                        else dynamicStop = res.EntryPrice + beOffsetTicks * ticks;
                        beActivated = true;
                    }
                    // Trailing stop
                    if (BacktestTrailingEnabled && beActivated && peakUpTicks >= trailingStartTicks)
                    {
                        double trailStop;
                        // Built from the current bar's extreme and applied before this bar's stop
                        // test, so a stop raised by this bar's high can be hit by the same bar's
                        // low.
                        if (isShort) trailStop = fwd.Low + trailingDistTicks * ticks;
                        else trailStop = fwd.High - trailingDistTicks * ticks;
                        // The Min and Max calls make the stop only tighten, never loosen, once
                        // trailing is active.
                        if (isShort) dynamicStop = Math.Min(dynamicStop, trailStop);
                        else dynamicStop = Math.Max(dynamicStop, trailStop);
                    }
                    // L1/S1 micro-exit
                    if (L1S1MicroExitEnabled && res.IsMicroExitEligible)
                    {
                        // Positive when the close is still short of T1 in the profit direction;
                        // for example, a long T1 of 102 with close 101.5 and tick 0.25 gives 2
                        // ticks.
                        double fwdDistFromT1Ticks = isShort ? (fwd.Close - res.Target1Price) / ticks : (res.Target1Price - fwd.Close) / ticks;
                        bool inZone = fwdDistFromT1Ticks >= 0.0 && fwdDistFromT1Ticks <= L1S1MicroExitProximityTicks;
                        bool mfeOk = peakUpTicks >= L1S1MicroExitMinMfeTicks;
                        if (inZone && mfeOk)
                        {
                            // A short needs either at least two micro confirmations in direction 1
                            // or the HasMicroConfirm flag; a long needs direction -1 or the same
                            // flag.
                            bool l1s1MicroStyleConfirm = isShort ? (fwd.MicroConfirmCount >= 2 && fwd.MicroConfirmDirection == 1) || fwd.HasMicroConfirm : (fwd.MicroConfirmCount >= 2 && fwd.MicroConfirmDirection == -1) || fwd.HasMicroConfirm;
                            if (l1s1MicroStyleConfirm)
                            {
                                // A micro exit fills at the bar close and stops the scan before
                                // this bar's stop and target tests run.
                                exitTime = fwd.Time; exitPrice = fwd.Close; exitReason = TradeKind.MicroExit; resolutionIdx = j - i; hit = true;
                                break;
                            }
                        }
                    }
                    bool hitStopLoss, hitT1, hitT2;
                    if (isShort)
                    {
                        // Targets count only when they lie more than half a tick beyond entry in
                        // the profit direction; see IsValidLongProfitTarget and
                        // IsValidShortProfitTarget.
                        hitStopLoss = fwd.High >= dynamicStop;
                        hitT1 = IsValidShortProfitTarget(res.EntryPrice, res.Target1Price, ticks) && fwd.Low <= res.Target1Price;
                        hitT2 = IsValidShortProfitTarget(res.EntryPrice, res.Target2Price, ticks) && fwd.Low <= res.Target2Price;
                    }
                    else
                    {
                        hitStopLoss = fwd.Low <= dynamicStop;
                        hitT1 = IsValidLongProfitTarget(res.EntryPrice, res.Target1Price, ticks) && fwd.High >= res.Target1Price;
                        hitT2 = IsValidLongProfitTarget(res.EntryPrice, res.Target2Price, ticks) && fwd.High >= res.Target2Price;
                    }
                    bool stopAndT1 = hitStopLoss && hitT1;
                    bool stopAndT2 = hitStopLoss && hitT2;
                    bool sameBarConflict = stopAndT1 || stopAndT2;
                    // Conflict flags accumulate over all scanned bars and are passed to the log
                    // whatever mode is chosen.
                    if (sameBarConflict) { sameBarStopT1 |= stopAndT1; sameBarStopT2 |= stopAndT2; sameBarAmbiguous = true; }
                    if (sameBarConflict && BacktestSameBarMode == 2)
                    {
                        // Drop mode marks this bar's close as the provisional exit and keeps
                        // scanning without setting hit, so if nothing resolves later the trade
                        // keeps the TimeExit reason at the last bar reached.
                        exitTime = fwd.Time; exitPrice = fwd.Close; resolutionIdx = j - i; continue;
                    }
                    if (sameBarConflict && BacktestSameBarMode == 0)
                    {
                        // Optimistic mode prefers T2 over T1 when the stop was also touched.
                        if (hitT2) { exitTime = fwd.Time; exitPrice = res.Target2Price; exitReason = TradeKind.Target2; resolutionIdx = j - i; hit = true; break; }
                        if (hitT1) { exitTime = fwd.Time; exitPrice = res.Target1Price; exitReason = TradeKind.Target1; resolutionIdx = j - i; hit = true; break; }
                    }
                    // Outside a resolved conflict the order is stop, then T2, then T1, so a bar
                    // touching both stop and a target exits at the stop in conservative mode.
                    if (hitStopLoss)
                    {
                        exitTime = fwd.Time; exitPrice = dynamicStop; exitReason = TradeKind.Stop; resolutionIdx = j - i; hit = true; break;
                    }
                    if (hitT2)
                    {
                        exitTime = fwd.Time; exitPrice = res.Target2Price; exitReason = TradeKind.Target2; resolutionIdx = j - i; hit = true; break;
                    }
                    if (hitT1)
                    {
                        exitTime = fwd.Time; exitPrice = res.Target1Price; exitReason = TradeKind.Target1; resolutionIdx = j - i; hit = true; break;
                    }
                    // No event on this bar: the close becomes the provisional time exit, so after
                    // the last bar the trade exits at the final close.
                    exitTime = fwd.Time;
                    exitPrice = fwd.Close;
                    resolutionIdx = j - i;
                }
                // Only when the entry is the last stored bar; the trade is then logged as a
                // zero-length exit at entry.
                if (!hit && end == i)
                {
                    exitTime = res.Snapshot.Time;
                    exitPrice = res.EntryPrice;
                    exitReason = TradeKind.TimeExit;
                    resolutionIdx = 0;
                }
                // Builds the base log from the path results; BarsHeld, RiskTicks, PnlTicks and
                // ExitKind read below come from this call.
                TradeLog log = CreateTradeLog(res, exitTime, exitPrice, exitReason, peakUpTicks, peakDownTicks, pathTargetMfeTicks, pathTargetMaeTicks, resolutionIdx, tfpIdx, tadIdx, sameBarStopT1, sameBarStopT2, sameBarAmbiguous, GetSameBarEvaluationMode());
                // Liquidity slippage
                if (slippageTicks != 0.0)
                {
                    // Slippage is charged once per trade in ticks, and R is recomputed from the
                    // adjusted PnL; zero risk gives R of 0.
                    log.PnlTicks -= slippageTicks;
                    log.RMultiple = log.RiskTicks > 0 ? log.PnlTicks / log.RiskTicks : 0.0;
                }
                // Partial Close
                if (EnablePartialCloseAtT1 && log.ExitKind == TradeKind.Target1)
                {
                    // The T1 figure already includes slippage, since the partial close runs after
                    // that adjustment.
                    double t1PnlTicks = log.PnlTicks;
                    int resolutionAbsIdx = i + resolutionIdx;
                    double beSimPrice = res.EntryPrice;
                    TradeKind runnerReason = TradeKind.TimeExit;
                    double runnerPnlTicks = 0.0;
                    DateTime runnerExitTime = log.ExitTime;
                    int beEndIdx = Math.Min(bars.Count - 1, i + holdBars);
                    // The runner is scanned from the bar after T1 was hit to the same hold limit
                    // as the main trade; if T1 was hit on the last bar, the loop does not run and
                    // the runner stays at 0 ticks with TimeExit.
                    for (int j2 = resolutionAbsIdx + 1; j2 <= beEndIdx; j2++)
                    {
                        IndicatorState f2 = bars[j2];
                        if (f2 == null) continue;
                        bool beHit = isShort ? f2.High >= beSimPrice : f2.Low <= beSimPrice;
                        bool runnerHitT2 = isShort ? IsValidShortProfitTarget(res.EntryPrice, res.Target2Price, ticks) && f2.Low <= res.Target2Price : IsValidLongProfitTarget(res.EntryPrice, res.Target2Price, ticks) && f2.High >= res.Target2Price;
                        // T2 is tested before the entry-price stop, so a bar touching both counts
                        // as a runner T2.
                        if (runnerHitT2)
                        {
                            runnerPnlTicks = isShort ? (res.EntryPrice - res.Target2Price) / ticks : (res.Target2Price - res.EntryPrice) / ticks;
                            runnerReason = TradeKind.Target2; runnerExitTime = f2.Time; break;
                        }
                        if (beHit)
                        {
                            runnerPnlTicks = 0.0;
                            runnerReason = TradeKind.Stop; runnerExitTime = f2.Time; break;
                        }
                        // Without an event, the runner is marked to each bar's close, so the last
                        // close reached sets its PnL.
                        runnerPnlTicks = isShort ? (res.EntryPrice - f2.Close) / ticks : (f2.Close - res.EntryPrice) / ticks;
                        runnerExitTime = f2.Time;
                    }
                    // Equal halves: for example, 8 ticks at T1 and a runner reaching T2 at 16
                    // ticks give 12 ticks.
                    double combinedPnlTicks = (t1PnlTicks + runnerPnlTicks) / 2.0;
                    log.IsPartialClose = true;
                    log.T1PnlTicks = t1PnlTicks;
                    log.RunnerPnlTicks = runnerPnlTicks;
                    // The log's exit kind, time and price now describe the runner; a runner that
                    // timed out still records the entry price as its exit price.
                    log.ExitKind = runnerReason;
                    log.PnlTicks = combinedPnlTicks;
                    log.RMultiple = log.RiskTicks > 0 ? combinedPnlTicks / log.RiskTicks : 0.0;
                    log.ExitTime = runnerExitTime;
                    log.ExitPrice = runnerReason == TradeKind.Target2 ? res.Target2Price : beSimPrice;
                }
                // Position sizing
                if (res.SizeMultiplier > 1.0)
                {
                    log.PositionSize = res.SizeMultiplier;
                    log.PnlTicks = log.PnlTicks * res.SizeMultiplier;
                    if (log.IsPartialClose)
                    {
                        log.T1PnlTicks = log.T1PnlTicks * res.SizeMultiplier;
                        log.RunnerPnlTicks = log.RunnerPnlTicks * res.SizeMultiplier;
                    }
                    log.RMultiple = log.RiskTicks > 0 ? log.PnlTicks / log.RiskTicks : 0.0;
                }
                // Tick-True Override
                if (TickTrueOverrideEnabled)
                {
                    // The path is resolved and the cache loaded for each trade, before the log is
                    // adjusted.
                    string masterPath = ResolveTickTrueCsvPath(TickTrueCsvPath);
                    if (!string.IsNullOrEmpty(masterPath))
                    {
                        CsvStatsCache.Load(masterPath);
                        CsvStatsCache.ApplyTo(log);
                    }
                }
                // Train/OOS tag
                log.DataSplit = oosSplitDate != default(DateTime) && res.Snapshot?.Time >= oosSplitDate ? Resources.TextResources.OutOfSampleTag() : Resources.TextResources.InSampleTag();
                // Daily loss accumulation
                if (DailyLossLimitEnabled && log.PnlTicks < 0.0) dailyLossAccumTicks += Math.Abs(log.PnlTicks);
                // Update stop cooldown state
                if (StopCdK > 0 && log.ExitKind == TradeKind.Stop)
                {
                    lastBlockDir = IsShortRule(res.Rule) ? -1 : 1;
                    // The cooldown is counted from the exit bar, found as the entry bar plus
                    // BarsHeld.
                    lastBlockBar = res.Snapshot.BarIndex + log.BarsHeld;
                }
                // Update consecutive loss state
                if (PauseThreshold > 0)
                {
                    // When the streak reaches the threshold the pause ends PauseBarsK bars after
                    // this exit; for example, threshold 3, entry bar 50, 4 bars held and 10 pause
                    // bars skip entries up to bar 64.
                    if (log.PnlTicks < 0.0) { consecLosses++; if (consecLosses >= PauseThreshold) consecPauseUntilBar = res.Snapshot.BarIndex + log.BarsHeld + PauseBarsK; }
                    else { consecLosses = 0; consecPauseUntilBar = -1; }
                }
                // Per-rule consecutive loss state
                if (threshRule > 0)
                {
                    if (log.PnlTicks < 0.0)
                    {
                        int previousCount;
                        // TryGetValue leaves previousCount at 0 for a rule with no recorded
                        // streak.
                        consecByRule.TryGetValue(res.Rule, out previousCount);
                        int nextCount = previousCount + 1;
                        consecByRule[res.Rule] = nextCount;
                        if (nextCount >= threshRule) pausedUntilByRule[res.Rule] = res.Snapshot.BarIndex + log.BarsHeld + barsRule;
                    }
                    else { consecByRule[res.Rule] = 0; pausedUntilByRule.Remove(res.Rule); }
                }
                // Logs are kept only for trades that passed every filter, in processing order.
                logs.Add(log);
            }
            return logs;
        }
        /// <summary>
        /// A long target is valid only if it lies more than half a tick above entry; for example,
        /// entry 100 with tick 0.25 needs a target above 100.125.
        /// </summary>
        private static bool IsValidLongProfitTarget(double entryPrice, double targetPrice, double tickSize)
        {
            double tickSizeVal = tickSize > 0.0 ? tickSize : 0.01;
            return targetPrice > entryPrice + tickSizeVal * 0.5;
        }
        /// <summary>
        /// Mirror of the long test: the target must lie more than half a tick below entry, using
        /// the same 0.01 fallback tick.
        /// </summary>
        private static bool IsValidShortProfitTarget(double entryPrice, double targetPrice, double tickSize)
        {
            double tickSizeVal = tickSize > 0.0 ? tickSize : 0.01;
            return targetPrice < entryPrice - tickSizeVal * 0.5;
        }

/// <summary>
/// Writes the header from resources, then one comma-separated row per non-null log; null or empty
/// input gives only the header line.
/// </summary>
internal static string SerializeBacktestLogsToCsv(IEnumerable<TradeLog> logs)
{
    StringBuilder sb = new StringBuilder();
    sb.AppendLine(Resources.TextResources.CsvHeader());
    foreach (TradeLog log in logs ?? Array.Empty<TradeLog>())
    {
        if (log == null) continue;
        // The column order here must stay aligned with the header text; numbers and timestamps use
        // the invariant culture, booleans use resource texts, and the string fields pass through
        // EscapeCsv.
        sb.Append(log.Field01).Append(',')
          .Append(log.Field02).Append(',')
          .Append(log.Field03).Append(',')
          .Append(log.Field04).Append(',')
          .Append(log.Field05).Append(',')
          .Append(log.EntryTime.ToString(Resources.TextResources.TimestampFormat(), global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.ExitTime.ToString(Resources.TextResources.TimestampFormat(), global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field08.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field09.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field10.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field11.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field12.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.RiskTicks.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field14.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field15.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field16.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.PnlTicks.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field18.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field19.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field20.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field21.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field22.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field23.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field24.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field25.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field26 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field27 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field28 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(EscapeCsv(log.Field29)).Append(',')
          .Append(log.BarsHeld).Append(',')
          .Append(log.Field31).Append(',')
          .Append(log.Field32).Append(',')
          .Append(log.Field33).Append(',')
          .Append(log.Field34).Append(',')
          .Append(log.Field35).Append(',')
          .Append(log.Field36).Append(',')
          .Append(log.Field37).Append(',')
          .Append(log.Field38 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field39 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field40 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field41.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field42.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field43).Append(',')
          .Append(log.Field44).Append(',')
          .Append(log.ExitKind).Append(',')
          .Append(EscapeCsv(log.Field46)).Append(',')
          .Append(log.Field47.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field48.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field49.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field50.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field51.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field52 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field53 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field54 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field55 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(EscapeCsv(log.Field56)).Append(',')
          .Append(log.Field57.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field58.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field59.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field60.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field61.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.IsPartialClose ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.T1PnlTicks.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.RunnerPnlTicks.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field65).Append(',')
          .Append(log.Field66.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field67.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field68.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field69.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field70.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field71.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field72 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field73.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field74.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field75).Append(',')
          .Append(log.Field76 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field77.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(log.Field78).Append(',')
          .Append(log.Field79 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field80 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field81 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field82 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field83 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field84 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field85 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field86 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field87 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field88 ? Resources.TextResources.TrueText() : Resources.TextResources.FalseText()).Append(',')
          .Append(log.Field89).Append(',')
          .Append(log.Field90.ToString(global::System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(EscapeCsv(log.Field91)).AppendLine();
    }
    return sb.ToString();
}
/// <summary>
/// Overwrites any existing file at path with the whole serialized text, UTF-8 encoded.
/// </summary>
internal static void SaveBacktestLogsToCsv(string path, IEnumerable<TradeLog> logs)
{
    global::System.IO.File.WriteAllText(path, SerializeBacktestLogsToCsv(logs), Encoding.UTF8);
}
    }
}
