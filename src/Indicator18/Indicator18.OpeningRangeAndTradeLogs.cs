/*
 * Builds a per-symbol, per-UTC-day opening range from the bars that follow the session start, then
 * judges closes beyond that range as long or short breakout candidates, each with a stop, two
 * targets and a score. UpdateIvbCache must run on each bar first: it creates and grows the window
 * stored in _ivbWindows, and EvaluateIvb reads only completed windows. A successful EvaluateIvb
 * records its bar index in _ivbLastTriggerAbsIdx, which drives the cooldown, and ResetIvbState
 * clears both pieces of state. The rest of the file writes realtime signal rows to a CSV file,
 * turns an evaluation plus exit data into a TradeLog record, and searches several folders for a
 * configured data file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using TradingPlatform.BusinessLayer;
using Contracts;
using Model;
using App.Planning;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Keyed by symbol and UTC calendar date, so each symbol holds at most one window per day.
        /// A window whose box fails the size check on completion is removed, so that day has no
        /// entry at all.
        /// </summary>
        private readonly Dictionary<(string Symbol, DateTime TradingDay), OpeningRangeWindow> _ivbWindows = new();
        /// <summary>
        /// Absolute bar index of the last successful IVB trigger, or -1 when none has fired since
        /// the last reset. It is one value shared by every symbol and day.
        /// </summary>
        private int _ivbLastTriggerAbsIdx = -1;
        // IVB / Opening Range Break input parameters.
        [InputParameter("Max stop distance cap (all rules, ticks)", sortIndex: 582, minimum: 0, maximum: 120, increment: 1, decimalPlaces: 0)]
        public int MaxStopDistanceTicks = 120;
        [InputParameter("IVB / Opening Range Break rule enabled", sortIndex: 589)]
        public bool IvbEnabled = false;
        [InputParameter("IVB minimum score for trigger", sortIndex: 591, minimum: 0, maximum: 10, increment: 0.1, decimalPlaces: 1)]
        public double IvbMinScore = 4.0;
        [InputParameter("IVB session start UTC hour (14 = RTH 9:00 ET)", sortIndex: 592, minimum: 0, maximum: 23, increment: 1, decimalPlaces: 0)]
        public int IvbSessionStartUtcHour = 14;
        [InputParameter("IVB window minutes (30 = first 2 × 15min bars)", sortIndex: 593, minimum: 15, maximum: 120, increment: 15, decimalPlaces: 0)]
        public int IvbWindowMinutes = 30;
        [InputParameter("IVB stop buffer ticks beyond opposite IVB boundary", sortIndex: 595, minimum: 0, maximum: 30, increment: 1, decimalPlaces: 0)]
        public int IvbStopBufferTicks = 2;
        [InputParameter("IVB cooldown bars (same-session duplicate fire prevention)", sortIndex: 596, minimum: 0, maximum: 20, increment: 1, decimalPlaces: 0)]
        public int IvbCooldownBars = 5;
        [InputParameter("IVB exclude Friday (Validation E2: -18.16t mean Friday)", sortIndex: 597)]
        public bool IvbExcludeFriday = false;
        [InputParameter("IVB RTH duration hours (default 5 = 14~19 UTC, was 7)", sortIndex: 598, minimum: 1, maximum: 12, increment: 1, decimalPlaces: 0)]
        public int IvbRthDurationHours = 5;
        [InputParameter("Micro metrics logging: enable Zone 14/19/27 measurement columns", sortIndex: 509)]
        public bool MicroMetricsLoggingEnabled = false;
        /// <summary>
        /// Tries the symbol's tick size first, then the chart's, then falls back to 0.01. A
        /// non-positive value from either source is skipped.
        /// </summary>
        private double ResolveBacktestTickSize()
        {
            if (Symbol != null && Symbol.TickSize > 0) return Symbol.TickSize;
            // Any exception from reading the chart is swallowed so the fallback still applies.
            try { if (CurrentChart != null && CurrentChart.TickSize > 0) return CurrentChart.TickSize; } catch { }
            return 0.01;
        }
        /// <summary>
        /// Null or empty input becomes an empty field. A value containing a comma, a CsvEscapeQuote
        /// character, or a line break is wrapped in CsvEscapeQuote, and each CsvEscapeQuote inside
        /// it is replaced with CsvDoubledQuote, so the value stays one column.
        /// </summary>
        private static string EscapeBacktestCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            bool probe = value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r');
            if (!probe) return value;
            return BacktestDir.CsvEscapeQuote + value.Replace(BacktestDir.CsvEscapeQuote, BacktestDir.CsvDoubledQuote) + BacktestDir.CsvEscapeQuote;
        }

        /// <summary>
        /// Appends one row per call to RealtimeSignalCsvPath. The column order built here must
        /// match IvbCsvSchema.HeaderLine, which is written only when the file is new. Any exception
        /// is swallowed, so a failed write simply loses that row.
        /// </summary>
        private void LogRealtimeSignalCsv(RuleEvaluation best, IndicatorState snapshot)
        {
            try
            {
                if (best == null)
                    return;

                // Compares against the wall clock rather than bar time, so snapshots from
                // historical or replayed bars older than 30 minutes are never logged. A null
                // snapshot is also dropped here.
                bool fresh =
                    snapshot != null &&
                    snapshot.UtcTimestamp >= DateTime.UtcNow.AddMinutes(-30);
                if (!fresh)
                    return;

                // DOM_TAPE_N only sets the builder's starting capacity; the row grows beyond it as
                // needed.
                StringBuilder sb = new StringBuilder(DOM_TAPE_N);
                // Invariant culture keeps '.' as the decimal separator, so numbers never put extra
                // commas into a row.
                IFormatProvider inv = System.Globalization.CultureInfo.InvariantCulture;

                sb.Append(snapshot.UtcTimestamp.ToString(BacktestDir.CsvTimestampFormat, inv)).Append(',');
                sb.Append(best.RuleName).Append(',');
                sb.Append(best.Direction).Append(',');
                sb.Append(best.RiskPoints.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.EntryPrice.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.StopLoss.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.Target1.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.Target2.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.Target1LossSensitivity.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                sb.Append(best.Target2LossSensitivity.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                sb.Append(best.ExpectedTarget1Points.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                sb.Append(best.ExpectedTarget2Points.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                sb.Append(best.ExpectedValuePoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                sb.Append(best.AllowCandidate ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append(best.PassedThreshold ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append(best.MasterAllow ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append(best.PassedMasterVeto ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append(EscapeBacktestCsv(best.Reason ?? string.Empty)).Append(',');

                // MasterSnapshot may be null, so every column read from it falls back to zero,
                // false or a placeholder string.
                TradeFeatureSnapshot _snapDec = best.MasterSnapshot;
                sb.Append((_snapDec != null && _snapDec.IsReady) ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append((_snapDec != null && _snapDec.HasSufficientDepth) ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                sb.Append(_snapDec?.BidDepth ?? 0).Append(',');
                sb.Append(_snapDec?.AskDepth ?? 0).Append(',');

                // These four HMM columns come from the indicator's live state at write time, not
                // from the snapshot.
                sb.Append(HmmGetMostLikelyState()).Append(',');
                sb.Append(HmmGetProbNormal().ToString(BacktestCsvColumns.ProbFormat, inv)).Append(',');
                sb.Append(HmmGetProbStress().ToString(BacktestCsvColumns.ProbFormat, inv)).Append(',');
                sb.Append(HmmGetProbCrisis().ToString(BacktestCsvColumns.ProbFormat, inv)).Append(',');

                // Logs the snapshot's own HMM state so it can be compared with the live value
                // written above.
                sb.Append(_snapDec?.HmmMostLikelyState.ToString(BacktestCsvColumns.DecimalStdFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(best.BoxTicks.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.BrkDistTicks.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.IvbTriggerPrice.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.IvbEntryPrice.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                sb.Append(best.IvbAggregateScore.ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');

                // The enabled branch writes thirteen values with no trailing comma. The disabled
                // branch writes the placeholder and trims its last character. Both end the same
                // way, so the single comma added after the branch separates this block from the
                // next column.
                if (MicroMetricsLoggingEnabled)
                {
                    sb.Append(PropagatorGetReflexivity().ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                    sb.Append(LambdaGetCurrent().ToString(BacktestCsvColumns.DecimalLambdaFormat, inv)).Append(',');
                    sb.Append(MetaorderGetActiveDirection()).Append(',');
                    sb.Append(MetaorderIsLargeDuration(0) ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse).Append(',');
                    sb.Append(_snapDec?.ZScore.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                    sb.Append(_snapDec?.EntropyRaw.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                    // Reads the VPIN and entropy values at write time rather than from the
                    // snapshot.
                    var vpinResult = GetVpinResult();
                    sb.Append(vpinResult.Center.ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                    var entropyResult = ComputeEntropy();
                    sb.Append(entropyResult.Value.ToString(BacktestCsvColumns.DecimalLossFormat, inv));
                    sb.Append(',');
                    sb.Append(HmmGetLastObsVolatilityBps().ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                    sb.Append(HmmGetLastObsDepthChangePct().ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                    sb.Append(HmmGetLastObsSpreadTicks().ToString(BacktestCsvColumns.DecimalPriceFormat, inv)).Append(',');
                    sb.Append(HmmGetLastObsOmega().ToString(BacktestCsvColumns.DecimalLossFormat, inv)).Append(',');
                    sb.Append(HmmGetLastObsKyleLambda().ToString(BacktestCsvColumns.DecimalLambdaFormat, inv));
                }
                else
                {
                    sb.Append(BacktestCsvColumns.StepOverfittingEmptyCommas);
                    // Drops the placeholder's final character so this branch also ends without a
                    // separator, matching the enabled branch.
                    sb.Length -= 1;
                }

                sb.Append(',');

                sb.Append(_snapDec?.DistToIvbTargetPoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.DistToNearbyResistancePoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.SentinelStringFallback).Append(',');
                sb.Append(_snapDec?.DistToNearbySupportPoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.DistToVwapPoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.VwapRevGateVolumeRatio.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.DistToProfileHighVaPoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.DistToProfileLowVaPoints.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback);
                sb.Append(',');
                sb.Append(_snapDec?.NearestDpipDistance.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.NearestDpipDistanceTicks ?? 0).Append(',');
                sb.Append(_snapDec?.SpoofFadeDetected ?? 0);
                sb.Append(',');

                // The snapshot cannot be null here, because the freshness check already returned
                // for null. The rule names may contain commas, so they are escaped.
                string snapRedundancyMet = snapshot != null ? snapshot.SupportiveRuleNames : string.Empty;
                sb.Append(EscapeBacktestCsv(snapRedundancyMet));
                sb.Append(',');
                sb.Append(_snapDec?.IcebergResistanceDist.ToString(BacktestCsvColumns.DecimalPriceFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.IcebergResistanceZScore.ToString(BacktestCsvColumns.DecimalLossFormat, inv) ?? BacktestCsvColumns.ProbFallback).Append(',');
                sb.Append(_snapDec?.IcebergResistanceTicks ?? 0).Append(',');
                // Three-valued column: the placeholder when there is no snapshot, otherwise true
                // or false.
                sb.Append(_snapDec == null ? BacktestCsvColumns.ProbFallback : _snapDec.IcebergDetected ? BacktestCsvColumns.BoolTrue : BacktestCsvColumns.BoolFalse);

                // The lock serializes appends from concurrent callers. The header check is inside
                // the lock, so only the call that creates the file writes the header.
                lock (_realtimeSignalCsvLock)
                {
                    // The header goes only into a new file. An existing file keeps whatever header
                    // it already has, even if the column set has changed.
                    bool writeHeader = !File.Exists(RealtimeSignalCsvPath);
                    using (StreamWriter writer = new StreamWriter(RealtimeSignalCsvPath, true, System.Text.Encoding.UTF8))
                    {
                        if (writeHeader) writer.WriteLine(IvbCsvSchema.HeaderLine);
                        writer.WriteLine(sb.ToString());
                    }
                }
            }
            catch
            {
                // CSV logging must not affect live indicator behavior.
            }
        }

        private void WriteRealtimeSignalResults(System.Collections.Generic.List<TradeLog> logs)
        {
        }

        /// <summary>
        /// Clears all windows and restores -1, so cooldown and window-readiness checks start fresh.
        /// </summary>
        internal void ResetIvbState()
        {
            _ivbWindows.Clear();
            _ivbLastTriggerAbsIdx = -1;
        }

        /// <summary>
        /// Only the hour is compared. With the defaults, 14:00 and 18:59 fall inside and 19:00
        /// falls outside.
        /// </summary>
        private bool IsInRthSession(DateTime tsUtc)
        {
            int rthStart = IvbSessionStartUtcHour;
            int rthEnd = rthStart + IvbRthDurationHours;
            return tsUtc.Hour >= rthStart && tsUtc.Hour < rthEnd;
        }
        private bool IsExcludedWeekday(DateTime tsUtc)
        {
            if (!IvbExcludeFriday) return false;
            return tsUtc.DayOfWeek == DayOfWeek.Friday;
        }

        /// <summary>
        /// Requires minute 0 exactly. If a day's first bar is stamped 14:15, no window opens that
        /// day.
        /// </summary>
        private bool IsIvbWindowStart(DateTime tsUtc)
        {
            return tsUtc.Hour == IvbSessionStartUtcHour && tsUtc.Minute == 0;
        }

        /// <summary>
        /// Call once per bar, in bar order. The start bar opens the window, and the following bars
        /// up to EndBarIndex widen its high and low.
        /// </summary>
        internal void UpdateIvbCache(string symbol, int absIdx, DateTime tsUtc, double barHigh, double barLow)
        {
            if (!IvbEnabled) return;
            int windowMinutes = IvbWindowMinutes;
            // With 30 minutes, barsInWindow is 2. A window starting at absolute index 100 then
            // ends at 101.
            int barsInWindow = Math.Max(1, windowMinutes / 15);
            DateTime tradingDay = tsUtc.Date;
            var key = (symbol, tradingDay);

            // The ContainsKey check keeps a repeated start-bar call on the same day from resetting
            // an existing window.
            if (IsIvbWindowStart(tsUtc) && !_ivbWindows.ContainsKey(key))
            {
                _ivbWindows[key] = new OpeningRangeWindow
                {
                    Symbol = symbol,
                    TradingDay = tradingDay,
                    StartBarIndex = absIdx,
                    EndBarIndex = absIdx + barsInWindow - 1,
                    RunningHigh = barHigh,
                    RunningLow = barLow,
                    IsComplete = barsInWindow == 1,
                };
                // Returns so the start bar is not also treated as an extending bar.
                return;
            }

            if (!_ivbWindows.TryGetValue(key, out var w)) return;
            // Completed windows are frozen, so later bars cannot stretch the range.
            if (w.IsComplete) return;

            // Ignores bars at or before the start index, including re-sent start bars, and bars
            // past the end.
            if (absIdx <= w.StartBarIndex || absIdx > w.EndBarIndex) return;

            if (barHigh > w.RunningHigh) w.RunningHigh = barHigh;
            if (barLow < w.RunningLow) w.RunningLow = barLow;

            // Completion happens only on the exact end index. If that bar is never delivered, the
            // window stays incomplete and EvaluateIvb reports it as not ready.
            if (absIdx == w.EndBarIndex)
            {
                w.IsComplete = true;
                // Uses the instrument's tick size here, while EvaluateIvb uses the snapshot's.
                // Both fall back to 0.01.
                double tickSize = Symbol?.TickSize ?? 0.01;
                double boxTicks = w.Box(tickSize);
                // Only boxes from 5 to 100 ticks are kept. Removing the key means EvaluateIvb
                // later finds no window for that day.
                if (boxTicks < 5 || boxTicks > 100)
                {
                    _ivbWindows.Remove(key);
                }
            }
        }

        /// <summary>
        /// Runs the gates in a fixed order and returns at the first failure, with Reason naming the
        /// gate. Only a result that clears every gate and the score threshold is marked allowed and
        /// advances the cooldown.
        /// </summary>
        internal RuleEvaluation EvaluateIvb(TradeFeatureSnapshot snapshot, bool isLong)
        {
            RuleId direction = isLong ? RuleId.IvbLong : RuleId.IvbShort;
            RuleEvaluation result = new RuleEvaluation
            {
                RuleName = direction,
                MasterSnapshot = snapshot,
                AllowCandidate = false,
                PassedThreshold = false,
                AggregateScore = 0d,
                Reason = BacktestDir.IvbReasonNotEvaluated,
            };

            if (!IvbEnabled) { result.Reason = BacktestDir.IvbReasonDisabled; return result; }
            if (!IsInRthSession(snapshot.UtcTimestamp)) { result.Reason = BacktestDir.IvbReasonOutsideRth; return result; }
            if (IsExcludedWeekday(snapshot.UtcTimestamp)) { result.Reason = BacktestDir.IvbReasonFridayExcluded; return result; }
            // Measured from the single shared trigger index. A trigger on one symbol therefore
            // also holds back the others for IvbCooldownBars bars.
            if (snapshot.AbsoluteBarIndexInCombined - _ivbLastTriggerAbsIdx < IvbCooldownBars) { result.Reason = BacktestDir.IvbReasonCooldown; return result; }

            // A null symbol is looked up as an empty string, which matches only a window stored
            // under an empty symbol.
            string symbol = snapshot.Symbol ?? string.Empty;
            DateTime tradingDay = snapshot.UtcTimestamp.Date;
            if (!_ivbWindows.TryGetValue((symbol, tradingDay), out var window) || !window.IsComplete)
            {
                result.Reason = BacktestDir.IvbReasonWindowNotReady; return result;
            }

            // The breakout must come on a bar after the window's last bar, so the range bars
            // themselves can never trigger.
            if (snapshot.AbsoluteBarIndexInCombined <= window.EndBarIndex)
            {
                result.Reason = BacktestDir.IvbReasonWindowNotClosed;
                return result;
            }

            // Both tests use strict comparisons on the close, so a close exactly at the high or
            // low is not a break.
            bool breakHigh = snapshot.CurrentClose > window.RunningHigh;
            bool breakLow = snapshot.CurrentClose < window.RunningLow;
            if (isLong && !breakHigh) { result.Reason = BacktestDir.IvbReasonNoBreakUp; return result; }
            if (!isLong && !breakLow) { result.Reason = BacktestDir.IvbReasonNoBreakDown; return result; }

            double tickSize = snapshot.TickSize > 0 ? snapshot.TickSize : 0.01;
            double boxRange = window.Range;
            double breakDistTicks;
            double stop, target1, target2;
            // Entry is the current close, which is also logged as the trigger price.
            double entry = snapshot.CurrentClose;

            if (isLong)
            {
                // Example long: low 4000.00, buffer 2 and tick 0.25 give a stop of 3999.50. With
                // entry 4010.25, high 4010.00 and a range of 10, target1 is 4020.25, target2 is
                // 4025.25, and breakDistTicks is (4010.25 - 4010.00) / 0.25 = 1.
                stop = window.RunningLow - IvbStopBufferTicks * tickSize;
                target1 = entry + boxRange * 1.0;
                target2 = entry + boxRange * 1.5;
                breakDistTicks = (snapshot.CurrentClose - window.RunningHigh) / tickSize;
            }
            else
            {
                // Mirror of the long case: the stop sits above the range high, and both targets
                // step down from entry by 1.0 and 1.5 ranges.
                stop = window.RunningHigh + IvbStopBufferTicks * tickSize;
                target1 = entry - boxRange * 1.0;
                target2 = entry - boxRange * 1.5;
                breakDistTicks = (window.RunningLow - snapshot.CurrentClose) / tickSize;
            }

            // Rejects a stop on the wrong side of entry, which can only happen if the buffer ticks
            // are negative.
            if (isLong && stop >= entry) { result.Reason = BacktestDir.IvbReasonStopInvalidLong; return result; }
            if (!isLong && stop <= entry) { result.Reason = BacktestDir.IvbReasonStopInvalidShort; return result; }

            // Continuing the example: |3999.50 - 4010.25| / 0.25 = 43 ticks, which is within the
            // default cap of 120.
            double stopDistTicks = Math.Abs(stop - entry) / tickSize;
            if (MaxStopDistanceTicks > 0 && stopDistTicks > MaxStopDistanceTicks)
            {
                result.Reason = $"IVB stop too wide ({stopDistTicks:0.0} ticks)";
                return result;
            }

            // Both targets are offset from entry by positive multiples of boxRange, so these
            // checks fail only when the range is zero or negative.
            bool t1AboveEntry = isLong ? target1 > entry : target1 < entry;
            bool t2AboveT1 = isLong ? target2 > target1 : target2 < target1;
            if (!t1AboveEntry || !t2AboveT1)
            {
                result.Reason = BacktestDir.IvbReasonTargetInvalid;
                return result;
            }

            double boxTicks = window.Box(tickSize);
            double aggregateScore = ComputeIvbScore(boxTicks, breakDistTicks, isLong);
            result.AggregateScore = aggregateScore;
            // These fields are fixed multiples of the score. A score of 7 gives 3.5, 2.1 and 1.4.
            result.Target1LossSensitivity = aggregateScore * 0.5;
            result.Target2LossSensitivity = aggregateScore * 0.3;
            result.ExpectedTarget1Points = aggregateScore * 0.2;
            result.IvbTriggerPrice = entry;
            result.IvbEntryPrice = entry;
            result.EntryPrice = entry;
            result.StopLoss = stop;
            result.Target1 = target1;
            result.Target2 = target2;
            result.RiskPoints = Math.Abs(entry - stop);
            result.BoxTicks = boxTicks;
            result.BrkDistTicks = breakDistTicks;
            result.IvbAggregateScore = aggregateScore;
            result.IvbStopPrice = stop;
            result.IvbT1Price = target1;
            result.IvbT2Price = target2;
            result.IvbMinScoreForTrigger = IvbMinScore;
            result.ThresholdValue = IvbMinScore;
            // Inclusive comparison, so a score equal to IvbMinScore passes.
            result.PassedThreshold = (aggregateScore >= IvbMinScore);
            if (!result.PassedThreshold)
            {
                result.Reason = $"IVB score {aggregateScore:0.#} < min {IvbMinScore:0.#}";
                return result;
            }

            result.AllowCandidate = true;
            result.MasterAllow = true;
            result.PassedMasterVeto = true;
            result.Reason = $"IVB_{(isLong ? BacktestDir.IvbDirSuffixUp : BacktestDir.IvbDirSuffixDown)} box={boxTicks:0.#}t breakDist={breakDistTicks:0.#}";

            // Set only on a full pass. Rejected evaluations leave the cooldown unchanged.
            _ivbLastTriggerAbsIdx = snapshot.AbsoluteBarIndexInCombined;
            return result;
        }

        /// <summary>
        /// Adds three parts: box size (1–3 points), break distance (0–3 points), and a constant 2,
        /// plus 1 for shorts. With the example box of 43 ticks (3 points) and a break of 1 tick (1
        /// point), a long scores 3 + 1 + 2 = 6 and a short scores 7.
        /// </summary>
        private double ComputeIvbScore(double boxTicks, double breakDistTicks, bool isLong)
        {
            double score = 0.0;
            // Boxes from 10 to 50 ticks score highest. Boxes of 5–9 or 51–80 ticks score 2, and
            // anything else scores 1.
            if (boxTicks >= 10 && boxTicks <= 50) score += 3;
            else if (boxTicks >= 5 && boxTicks < 10)
                score += 2;
            else if (boxTicks > 50 && boxTicks <= 80)
                score += 2;
            else score += 1;

            // A break below 1 tick adds nothing.
            if (breakDistTicks >= 5) score += 3;
            else if (breakDistTicks >= 2)
                score += 2;
            else if (breakDistTicks >= 1)
                score += 1;

            score += 2;
            if (!isLong) score += 1;
            // The largest reachable total is 9, so the cap of 10 never changes the result.
            return Math.Min(10, score);
        }

        /// <summary>
        /// Returns an empty string when the entry or its snapshot is missing. Otherwise it fills
        /// TradeIdFormat with the timestamp, symbol, rule and absolute bar index, using invariant
        /// culture so the id does not vary with locale.
        /// </summary>
        internal static string BuildTradeId(RuleEvaluation entry)
        {
            if (entry == null || entry.MasterSnapshot == null)
                return string.Empty;

            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                BacktestDir.TradeIdFormat,
                entry.MasterSnapshot.UtcTimestamp,
                entry.MasterSnapshot.Symbol,
                entry.RuleName,
                entry.MasterSnapshot.AbsoluteBarIndexInCombined);
        }

        /// <summary>
        /// Returns the first existing file found, or null if none exists or any path operation
        /// throws. The search order is: a rooted path alone; then relative to the current
        /// directory; then the assembly folder and up to five parent folders; then three folders
        /// under the user profile; then the folder named by an environment variable.
        /// </summary>
        private static string ResolveTickTrueCsvPath(string configured)
        {
            if (string.IsNullOrWhiteSpace(configured)) return null;

            try
            {
                if (Path.IsPathRooted(configured))
                {
                    // A rooted path is checked only as given; no other folder is searched for it.
                    return File.Exists(configured) ? configured : null;
                }

                // Resolves against the process's current working directory.
                string full = Path.GetFullPath(configured);
                if (File.Exists(full)) return full;

                string asmDir = Path.GetDirectoryName(typeof(Indicator18).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    // When up is 0 the assembly folder itself is tried. The loop stops early once
                    // climbing reaches the drive root.
                    for (int up = 0; up <= 5; up++)
                    {
                        string baseDir = asmDir;
                        for (int i = 0; i < up; i++)
                        {
                            baseDir = Path.GetDirectoryName(baseDir);
                            if (string.IsNullOrEmpty(baseDir)) break;
                        }
                        if (string.IsNullOrEmpty(baseDir)) break;

                        string candidate = Path.GetFullPath(Path.Combine(baseDir, configured));
                        if (File.Exists(candidate)) return candidate;
                    }
                }

                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(userProfile))
                {
                    string[] roots =
                    {
                        Path.Combine(userProfile, BacktestDir.UserProfileDocumentsRoot, BacktestDir.PrimaryRepoDirName, BacktestDir.TickTrueCsvDirName),
                        Path.Combine(userProfile, BacktestDir.UserProfileDocumentsRoot, BacktestDir.TickTrueCsvDirName),
                        Path.Combine(userProfile, BacktestDir.TickTrueCsvDirName)
                    };
                    foreach (var root in roots)
                    {
                        string candidate = Path.GetFullPath(Path.Combine(root, configured));
                        if (File.Exists(candidate)) return candidate;
                    }
                }

                // The environment variable is the last place tried.
                string repoDir = Environment.GetEnvironmentVariable(BacktestDir.RepoDirEnvVar);
                if (!string.IsNullOrEmpty(repoDir))
                {
                    string candidate = Path.GetFullPath(Path.Combine(repoDir, configured));
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Maps the setting to a label. 1 and 2 have their own labels; 0 and any other value give
        /// the no-optimism label.
        /// </summary>
        private string GetSameBarEvaluationMode()
        {
            switch (BacktestSameBarMode)
            {
                case 1:
                    return BacktestDir.SameBarConservativeOptimism;
                case 2:
                    return BacktestDir.SameBarDropMode;
                default:
                    return BacktestDir.SameBarOptimismNone;
            }
        }

        /// <summary>
        /// Derives tick-based risk, P&amp;L and excursion ratios from the entry and exit. Example
        /// long: entry 4000, stop 3990 and tick 0.25 give 40 risk ticks. An exit at 4010 gives 40
        /// P&amp;L ticks and PnlR 1.0. With an MFE of 60 ticks, give-back is 20 and MFE capture is
        /// about 0.667.
        /// </summary>
        internal static TradeLog CreateTradeLog(RuleEvaluation entry, DateTime exitTime, double exitPrice, TradeKind exitType,
            double mfeTicks, double maeTicks, double firstFavorableExcursionTicks, double firstAdverseExcursionTicks,
            int barsHeld, int barsToFirstFavorable, int barsToFirstAdverse, bool bothStopAndTarget1SameBar, bool bothStopAndTarget2SameBar, bool ambiguousSameBar, string evaluationMode)
        {
            // Falls back to 0.01 when the snapshot's tick size is missing or not positive.
            double tickSize = entry?.MasterSnapshot?.TickSize > 0 ? entry.MasterSnapshot.TickSize : 0.01;
            double riskTicks = Math.Abs((entry.StopLoss - entry.EntryPrice) / tickSize);
            double target1Ticks = Math.Abs((entry.Target1 - entry.EntryPrice) / tickSize);
            double target2Ticks = Math.Abs((entry.Target2 - entry.EntryPrice) / tickSize);
            double pnlTicks = (exitPrice - entry.EntryPrice) / tickSize;
            // Short trades flip the sign, so a positive pnlTicks means profit in both directions.
            bool isShort = IsShortRule(entry?.RuleName ?? RuleId.None);
            if (isShort) pnlTicks = -pnlTicks;
            // A zero-risk trade reports 0 R instead of dividing by zero.
            double pnlR = riskTicks > 0 ? pnlTicks / riskTicks : 0d;
            // Excursion inputs are taken as tick counts, the same unit as pnlTicks.
            double maxGiveBackTicks = mfeTicks - pnlTicks;
            // Capture ratios are 0 when the excursion is not positive. They can be negative when
            // the trade exits at a loss.
            double mfeCaptureRatio = mfeTicks > 0 ? pnlTicks / mfeTicks : 0d;
            double firstFavorableCaptureRatio = firstFavorableExcursionTicks > 0 ? pnlTicks / firstFavorableExcursionTicks : 0d;
            return new TradeLog
            {
                TradeId = BuildTradeId(entry),
                RuleName = entry.RuleName,
                Symbol = entry.MasterSnapshot.Symbol,
                DirectionLabel = isShort ? BacktestDir.ShortDirectionLabel : BacktestDir.LongDirectionLabel,
                EntryUtc = entry.MasterSnapshot.UtcTimestamp,
                ExitUtc = exitTime,
                EntryPrice = entry.EntryPrice,
                StopLoss = entry.StopLoss,
                ExitPrice = exitPrice,
                Target1 = entry.Target1,
                Target2 = entry.Target2,
                OriginalRiskTicks = riskTicks,
                RiskTicks = riskTicks,
                Target1Ticks = target1Ticks,
                Target2Ticks = target2Ticks,
                PnlTicks = pnlTicks,
                PnlR = pnlR,
                MfeTicks = mfeTicks,
                MaeTicks = maeTicks,
                FirstFavorableExcursionTicks = firstFavorableExcursionTicks,
                FirstAdverseExcursionTicks = firstAdverseExcursionTicks,
                MaxGiveBackTicks = maxGiveBackTicks,
                MfeCaptureRatio = mfeCaptureRatio,
                FirstFavorableCaptureRatio = firstFavorableCaptureRatio,
                BothStopAndTarget1SameBar = bothStopAndTarget1SameBar,
                BothStopAndTarget2SameBar = bothStopAndTarget2SameBar,
                AmbiguousSameBar = ambiguousSameBar,
                SameBarEvaluationMode = evaluationMode ?? string.Empty,
                BarsHeld = Math.Max(0, barsHeld),
                BarsToFirstFavorable = barsToFirstFavorable,
                BarsToFirstAdverse = barsToFirstAdverse,
                BlockedSessionContext = entry.MasterSnapshot.BlockedSessionContext,
                OverlappedSession = entry.MasterSnapshot.OverlappedSession,
                SessionCloseRisk = entry.MasterSnapshot.SessionCloseRisk,
                MinutesToCombinedRthClose = entry.MasterSnapshot.MinutesToCombinedRthClose,
                NearestDpipDistanceTicks = entry.MasterSnapshot.NearestDpipDistanceTicks,
                IcebergResistanceDist = entry.MasterSnapshot.IcebergResistanceDist,
                PriceDisplacementRegime = entry.MasterSnapshot.PriceDisplacementRegime ?? string.Empty,
                MinutesToEsRthClose = entry.MasterSnapshot.MinutesToEsRthClose,
                MinutesToNqRthClose = entry.MasterSnapshot.MinutesToNqRthClose,
                MinutesSincePrimaryRthOpen = entry.MasterSnapshot.MinutesSincePrimaryRthOpen,
                MinutesSinceSecondaryRthOpen = entry.MasterSnapshot.MinutesSinceSecondaryRthOpen,
                BarsBetweenLiquidityOrderblockAndLiquiditySweep = entry.MasterSnapshot.BarsBetweenLiquidityOrderblockAndLiquiditySweep,
                AtrPoints = entry.MasterSnapshot.AtrPoints,
                LiquidityOrderblockRecentVolumeRatio = entry.MasterSnapshot.LiquidityOrderblockRecentVolumeRatio,
                OrderblockVolumeThresholdRatio = entry.MasterSnapshot.OrderblockVolumeThresholdRatio,
                ExitType = exitType,
                AggregateScore = entry.AggregateScore,
                Target1LossSensitivity = entry.Target1LossSensitivity,
                Target2LossSensitivity = entry.Target2LossSensitivity,
                ExpectedTarget1Points = entry.ExpectedTarget1Points,
                ExpectedTarget2Points = entry.ExpectedTarget2Points,
                ExpectedValuePoints = entry.ExpectedValuePoints,
                AllowCandidate = entry.AllowCandidate,
                PassedThreshold = entry.PassedThreshold,
                MasterAllow = entry.MasterAllow,
                PassedMasterVeto = entry.PassedMasterVeto,
                Reason = entry.Reason ?? string.Empty,
                ThresholdValue = entry.ThresholdValue,
                OfiValue = entry.MasterSnapshot?.OfiValue ?? 0d,
                CtvDelta = entry.MasterSnapshot?.CtvDelta ?? 0,
                ZScore = entry.MasterSnapshot?.ZScore ?? 0d,
                EntropyRaw = entry.MasterSnapshot?.EntropyRaw ?? 0d,
                HmmMostLikelyState = entry.MasterSnapshot?.HmmMostLikelyState ?? 0d,
                RiskPoints = entry.RiskPoints,
                IvbBoxTicks = entry.BoxTicks,
                IvbBreakDistTicks = entry.BrkDistTicks,
                IvbTriggerPrice = entry.IvbTriggerPrice,
                IvbEntryPrice = entry.IvbEntryPrice,
                IvbAggregateScore = entry.IvbAggregateScore,
                CurrentRuleCountAboveThreshold = entry.CurrentRuleCountAboveThreshold,
                MinutesSinceImbalance = entry.MasterSnapshot?.MinutesSinceImbalance ?? -1d,
                ImbalanceBarIndex = entry.MasterSnapshot?.ImbalanceBarIndex ?? 0,
                RetestFresh = entry.MasterSnapshot?.RetestFresh ?? false,
                LimitOrderImbalanceRatio = entry.MasterSnapshot?.LimitOrderImbalanceRatio ?? 0d,
                NofiValue = entry.MasterSnapshot?.NofiValue ?? 0,
                SweepFresh = entry.MasterSnapshot?.SweepFresh ?? false,
                AntiTrapModeActive = entry.MasterSnapshot?.AntiTrapModeActive ?? false,
                LiquidityChaseBlockActive = entry.MasterSnapshot?.LiquidityChaseBlockActive ?? false,
                PreEntryStructureComplete = entry.MasterSnapshot?.PreEntryStructureComplete ?? false,
                OfiAligned = entry.MasterSnapshot?.OfiAligned ?? false,
                ImbalanceAligned = entry.MasterSnapshot?.ImbalanceAligned ?? false,
                VwapAligned = entry.MasterSnapshot?.VwapAligned ?? false,
                ProfileAligned = entry.MasterSnapshot?.ProfileAligned ?? false,
            };
        }

        /// <summary>
        /// Keeps only non-null evaluations that passed the master veto, then passes them with the
        /// hold limit, slippage and split date to SimulateTradeLogsForEntries. A null results
        /// sequence is treated as empty.
        /// </summary>
        internal List<TradeLog> SimulateTriggeredTradeLogs(
            IEnumerable<RuleEvaluation> results,
            int maxHoldBars,
            double slippageTicks = 0d,
            DateTime oosSplitDate = default)
        {
            // Where is lazy, so the filter runs only when the callee enumerates the entries.
            var entries = (results ?? Array.Empty<RuleEvaluation>()).Where(r => r != null && r.PassedMasterVeto);
            return SimulateTradeLogsForEntries(entries, maxHoldBars, slippageTicks, oosSplitDate);
        }
    }
}
