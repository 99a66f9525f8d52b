/*
 * Turns groups of closed trades into CSV rows for a profitability-veto audit, and keeps the
 * per-bar session state that fills a trade feature snapshot. Each row writer computes the same
 * block of trade statistics, and the decision-matrix writer adds a rule-based classification from
 * ResolveProfitabilityVetoDecision. The state updaters each keep their own last-bar guard, so a
 * repeated call on the same absolute bar index changes nothing. A change in the calendar date of
 * the bar time starts a new session. ComputePocVaShiftAndBalance reads only the list that
 * UpdateSessionPocVaHistory fills, so it reflects the sessions recorded before the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using Contracts;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Writes one 21-column CSV line: four escaped labels, then 17 statistics for the group.
        /// Later columns are found by position, so inserting or reordering a field shifts every
        /// field after it.
        /// </summary>
        private static void AppendProfitabilityVetoSummaryRow(StringBuilder sb,
            string summaryLevel,
            string vetoReason,
            string auditMode,
            string subtype,
            List<ClusterItem> group)
        {
            // An empty group must return here, because Min and Max over DateTime values throw on
            // an empty sequence.
            if (sb == null || group == null || group.Count <= 0) return;

            int trades = group.Count;
            int winners = group.Count(x => x.NetPnLTicks > 0d);
            int losers = group.Count(x => x.NetPnLTicks < 0d);
            // Flats are trades with exactly zero net ticks; for example, 10 trades with 6 winners
            // and 3 losers give 1 flat.
            int flats = trades - winners - losers;
            // Rates are fractions from 0 to 1, not percentages: 6 winners of 10 trades is written
            // as 0.6.
            double winnerRate = trades > 0 ? winners / (double)trades : 0.0;
            double loserRate = trades > 0 ? losers / (double)trades : 0.0;
            double sumTicks = group.Sum(x => x.NetPnLTicks);
            double meanTicks = trades > 0 ? sumTicks / trades : 0.0;
            double sumUsd = group.Sum(x => x.NetPnLUsd);
            double meanUsd = trades > 0 ? sumUsd / trades : 0.0;
            // Profit factor is computed from tick P&L, not USD, and is the only double written
            // through FormatCsvNumber instead of plain invariant ToString.
            double profitFactor = ComputeProfitFactor(group.Select(x => x.NetPnLTicks));
            DateTime firstEntryDateTime = group.Min(x => x.EntryDateTime);
            DateTime lastEntryDateTime = group.Max(x => x.EntryDateTime);
            // Days are counted as distinct TradingDay values, not entry dates; 10 trades spread
            // over 4 distinct days give 2.5 trades per day.
            int tradingDays = group.Select(x => x.TradingDay).Distinct().Count();
            double tradesPerTradingDay = tradingDays > 0 ? trades / (double)tradingDays : 0.0;

            sb.Append(EscapeCsv(summaryLevel)).Append(',');
            sb.Append(EscapeCsv(vetoReason)).Append(',');
            sb.Append(EscapeCsv(auditMode)).Append(',');
            sb.Append(EscapeCsv(subtype)).Append(',');
            sb.Append(trades.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winners.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(losers.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(flats.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winnerRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(loserRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(FormatCsvNumber(profitFactor)).Append(',');
            // The tick and USD sums are written again with their sign flipped, so a group
            // totalling -30 ticks shows 30 in this column.
            sb.Append((-sumTicks).ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append((-sumUsd).ToString(CultureInfo.InvariantCulture)).Append(',');
            // First and last entry times use CsvTimeFormat with the invariant culture, so the
            // output does not depend on machine locale.
            sb.Append(firstEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(lastEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(tradingDays.ToString(CultureInfo.InvariantCulture)).Append(',');
            // The last field has no trailing comma, and AppendLine ends the row.
            sb.Append(tradesPerTradingDay.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
        }

        /// <summary>
        /// Writes the same statistics block as the summary row, keyed by veto reason, audit mode
        /// and the five-minute and one-minute tags instead of summary level and subtype. The block
        /// is repeated in all three writers, so a column change must be made in each to keep the
        /// files alike.
        /// </summary>
        private static void AppendProfitabilityVetoTagSummaryRow(StringBuilder sb,
            string vetoReason,
            string auditMode,
            string fiveMinAssist,
            string oneMinExec,
            List<ClusterItem> group)
        {
            if (sb == null || group == null || group.Count <= 0) return;

            int trades = group.Count;
            int winners = group.Count(x => x.NetPnLTicks > 0d);
            int losers = group.Count(x => x.NetPnLTicks < 0d);
            int flats = trades - winners - losers;
            double winnerRate = trades > 0 ? winners / (double)trades : 0.0;
            double loserRate = trades > 0 ? losers / (double)trades : 0.0;
            double sumTicks = group.Sum(x => x.NetPnLTicks);
            double meanTicks = trades > 0 ? sumTicks / trades : 0.0;
            double sumUsd = group.Sum(x => x.NetPnLUsd);
            double meanUsd = trades > 0 ? sumUsd / trades : 0.0;
            double profitFactor = ComputeProfitFactor(group.Select(x => x.NetPnLTicks));
            DateTime firstEntryDateTime = group.Min(x => x.EntryDateTime);
            DateTime lastEntryDateTime = group.Max(x => x.EntryDateTime);
            int tradingDays = group.Select(x => x.TradingDay).Distinct().Count();
            double tradesPerTradingDay = tradingDays > 0 ? trades / (double)tradingDays : 0.0;

            sb.Append(EscapeCsv(vetoReason)).Append(',');
            sb.Append(EscapeCsv(auditMode)).Append(',');
            sb.Append(EscapeCsv(fiveMinAssist)).Append(',');
            sb.Append(EscapeCsv(oneMinExec)).Append(',');
            sb.Append(trades.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winners.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(losers.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(flats.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winnerRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(loserRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(FormatCsvNumber(profitFactor)).Append(',');
            sb.Append((-sumTicks).ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append((-sumUsd).ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(firstEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(lastEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(tradingDays.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(tradesPerTradingDay.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
        }

        /// <summary>
        /// Writes a 26-column line: five labels, the 17 shared statistics, then four decision
        /// columns.
        /// </summary>
        private static void AppendProfitabilityVetoDecisionMatrixRow(StringBuilder sb,
            string vetoReason,
            string auditMode,
            string subtype,
            string fiveMinAssist,
            string oneMinExec,
            List<ClusterItem> group)
        {
            if (sb == null || group == null || group.Count <= 0) return;

            int trades = group.Count;
            int winners = group.Count(x => x.NetPnLTicks > 0d);
            int losers = group.Count(x => x.NetPnLTicks < 0d);
            int flats = trades - winners - losers;
            double winnerRate = trades > 0 ? winners / (double)trades : 0.0;
            double loserRate = trades > 0 ? losers / (double)trades : 0.0;
            double sumTicks = group.Sum(x => x.NetPnLTicks);
            double meanTicks = trades > 0 ? sumTicks / trades : 0.0;
            double sumUsd = group.Sum(x => x.NetPnLUsd);
            double meanUsd = trades > 0 ? sumUsd / trades : 0.0;
            double profitFactor = ComputeProfitFactor(group.Select(x => x.NetPnLTicks));
            DateTime firstEntryDateTime = group.Min(x => x.EntryDateTime);
            DateTime lastEntryDateTime = group.Max(x => x.EntryDateTime);
            int tradingDays = group.Select(x => x.TradingDay).Distinct().Count();
            double tradesPerTradingDay = tradingDays > 0 ? trades / (double)tradingDays : 0.0;

            string decisionFlag;
            string decisionConfidence;
            string actionProfile;
            string nextAction;
            // The decision sees only counts, rates and the tick sum; USD totals and profit factor
            // have no effect on it.
            ResolveProfitabilityVetoDecision(
                trades,
                tradingDays,
                loserRate,
                winnerRate,
                sumTicks,
                out decisionFlag,
                out decisionConfidence,
                out actionProfile,
                out nextAction);

            sb.Append(EscapeCsv(vetoReason)).Append(',');
            sb.Append(EscapeCsv(auditMode)).Append(',');
            sb.Append(EscapeCsv(subtype)).Append(',');
            sb.Append(EscapeCsv(fiveMinAssist)).Append(',');
            sb.Append(EscapeCsv(oneMinExec)).Append(',');
            sb.Append(trades.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winners.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(losers.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(flats.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(winnerRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(loserRate.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanTicks.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sumUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(meanUsd.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(FormatCsvNumber(profitFactor)).Append(',');
            sb.Append((-sumTicks).ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append((-sumUsd).ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(firstEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(lastEntryDateTime.ToString(CsvTimeFormat, CultureInfo.InvariantCulture)).Append(',');
            sb.Append(tradingDays.ToString(CultureInfo.InvariantCulture)).Append(',');
            // Unlike the other two writers, this field ends with a comma because the decision
            // columns follow it.
            sb.Append(tradesPerTradingDay.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(EscapeCsv(decisionFlag)).Append(',');
            sb.Append(EscapeCsv(decisionConfidence)).Append(',');
            sb.Append(EscapeCsv(actionProfile)).Append(',');
            sb.Append(EscapeCsv(nextAction));
            sb.AppendLine();
        }

        /// <summary>
        /// Classifies a group into one of four tiers, tested in order, with the first match
        /// winning. For example, 10 trades over 3 days with loser rate 0.8 and -40 ticks lands in
        /// the first tier. A group of 6 trades with loser rate 0.67 and -10 ticks fails the first
        /// tier and lands in the second with low confidence.
        /// </summary>
        private static void ResolveProfitabilityVetoDecision(int trades,
            int tradingDays,
            double loserRate,
            double winnerRate,
            double sumTicks,
            out string decisionFlag,
            out string decisionConfidence,
            out string actionProfile,
            out string nextAction)
        {
            // All four conditions must hold. The -24 tick bound is inclusive, and this is the only
            // tier that needs at least two distinct trading days.
            if (trades >= 8 && tradingDays >= 2 && loserRate >= 0.70 && sumTicks <= -24.0)
            {
                decisionFlag = "veto_keep_candidate";
                decisionConfidence = "high";
                actionProfile = "guardrail_tighten";
                nextAction = "escalate_for_followup";
                return;
            }

            // No day count is needed here, so 10 losing-heavy trades on one day land in this tier
            // with medium confidence. The tick sum must be strictly below zero.
            if (trades >= 4 && loserRate >= 0.60 && sumTicks < 0.0)
            {
                decisionFlag = "guardrail_tighten_candidate";
                decisionConfidence = trades >= 8 ? "medium" : "low";
                actionProfile = "escalate_to_reject";
                nextAction = "probe_integration_edge";
                return;
            }

            // A group can reach this tier with a negative sum through the winner-rate branch. For
            // example, 4 trades with 2 winners and -5 ticks has a loser rate of at most 0.5,
            // misses the second tier, and becomes a medium softening candidate.
            if ((sumTicks > 0.0 && trades >= 3) || (winnerRate >= 0.50 && trades >= 4))
            {
                decisionFlag = "softening_candidate";
                // Confidence is high for 8 or more trades and medium for 4 to 7. Low is reachable
                // only with 3 trades and a positive sum.
                decisionConfidence = trades >= 8 ? "high" : trades >= 4 ? "medium" : "low";
                actionProfile = "softening_candidate";
                nextAction = "preserve_for_shadow_softening_trial";
                return;
            }

            // Everything else falls through to here. For example, 2 trades with a positive sum is
            // too few for either softening branch and becomes low-confidence observe_only.
            decisionFlag = "observe_only";
            decisionConfidence = trades >= 3 ? "medium" : "low";
            actionProfile = "neutral_observe";
            nextAction = "requires_more_evidence";
        }

        /// <summary>
        /// Uses VirtualReason when it has non-whitespace text, otherwise BlockReason. A null row or
        /// null reason gives an empty string, never null.
        /// </summary>
        private static string ResolveProfitabilityAuditReason(RuleEvaluation row)
        {
            if (row == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(row.VirtualReason)) return row.VirtualReason;
            return row.BlockReason ?? string.Empty;
        }

        /// <summary>
        /// Uses an explicit non-blank AuditMode first. Otherwise a hard block is labelled
        /// "hard_veto", and anything else gets an empty string.
        /// </summary>
        private static string ResolveProfitabilityAuditMode(RuleEvaluation row)
        {
            if (row == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(row.AuditMode)) return row.AuditMode;
            return row.IsHardBlock ? "hard_veto" : string.Empty;
        }

        // Per-bar context state behind the feature snapshot. Bar-index guards start at -1 so bar 0
        // is taken; the running session extremes start at their sentinels.
        private readonly Dictionary<RuleId, int> _ruleConsecLossCount = new Dictionary<RuleId, int>();
        /// <summary>
        /// Absolute bar index until which each rule is paused. An entry is set only once the loss
        /// streak reaches the threshold and is removed on any non-loss.
        /// </summary>
        private readonly Dictionary<RuleId, int> _ruleConsecLossPauseUntilAbsIndex = new Dictionary<RuleId, int>();
        /// <summary>
        /// Recent closes for the Hurst fit, capped at 50 by UpdateBarHurst; _barDirHistory holds up
        /// to 20 close-to-close directions for the entropy.
        /// </summary>
        private readonly Queue<double> _hurstBarCloseHistory = new Queue<double>();
        private readonly Queue<int> _barDirHistory = new Queue<int>();
        private int _hurstBarLastAbsIndex = -1, _nakedPocLastUpdatedAbsIndex = -1, _pdhPdlLastUpdatedAbsIndex = -1,
            _pdcLastUpdatedAbsIndex = -1, _sessionOpenLastUpdatedAbsIndex = -1, _vwapLastUpdatedAbsIndex = -1;
        /// <summary>
        /// Hurst and entropy start at a neutral 0.5 and are reset to 0.5 whenever their history is
        /// too short.
        /// </summary>
        private double _barHurstH = 0.5, _barEntropy = 0.5, _sessionHigh = double.MinValue, _sessionLow = double.MaxValue,
            _sessionLastClose, _pdc, _vwapCumTpv, _vwapCumVolume;
        /// <summary>
        /// These dates start at DateTime.MinValue. The prior-day high/low and prior-day close
        /// updaters treat that value as "no session seen yet".
        /// </summary>
        private DateTime _nakedPocLastSessionDate, _pdhPdlSessionDate, _pdcSessionDate, _sessionOpenDate, _sessionPocVaLastDate, _vwapSessionDate;
        /// <summary>
        /// One entry per session date, capped at the 10 most recent.
        /// </summary>
        private readonly List<SessionPocVaEntry> _sessionPocVaHistory = new List<SessionPocVaEntry>();

        // Per-rule consecutive loss pause
        internal void UpdateRuleConsecLoss(RuleId ruleId, bool isLoss, int exitAbsIndex)
        {
            if (RuleConsecLossPauseThreshold <= 0) return;
            if (isLoss)
            {
                int count;
                // TryGetValue leaves count at 0 for a rule with no history, so its first loss
                // counts as 1.
                _ruleConsecLossCount.TryGetValue(ruleId, out count);
                count++;
                _ruleConsecLossCount[ruleId] = count;
                if (count >= RuleConsecLossPauseThreshold)
                    _ruleConsecLossPauseUntilAbsIndex[ruleId] = exitAbsIndex + RuleConsecLossPauseBars;
            }
            else
            {
                _ruleConsecLossCount[ruleId] = 0;
                _ruleConsecLossPauseUntilAbsIndex.Remove(ruleId);
            }
        }

        // Bar-level Hurst exponent (rescaled range over close-to-close changes)
        private void UpdateBarHurst(int absIndex, double close)
        {
            if (absIndex == _hurstBarLastAbsIndex)
                return;

            _hurstBarLastAbsIndex = absIndex;

            if (_hurstBarCloseHistory.Count > 0)
            {
                double prevClose = _hurstBarCloseHistory.Last();
                // An unchanged close counts as down (-1), so directions are only ever 1 or -1.
                int dir = close > prevClose ? 1 : -1;
                _barDirHistory.Enqueue(dir);
                while (_barDirHistory.Count > 20)
                    _barDirHistory.Dequeue();
                // Entropy is updated from the direction queue alone, before this close is queued,
                // so the two measures use separate histories.
                UpdateBarEntropy();
            }

            _hurstBarCloseHistory.Enqueue(close);
            // At most 50 closes are kept, giving up to 49 differences for the fit.
            while (_hurstBarCloseHistory.Count > 50)
                _hurstBarCloseHistory.Dequeue();

            // Below 20 closes, H is reported as neutral 0.5 and no fit is made.
            if (_hurstBarCloseHistory.Count < 20)
            {
                _barHurstH = 0.5;
                return;
            }

            double[] closes = _hurstBarCloseHistory.ToArray();
            int n = closes.Length;
            double[] diffs = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
                diffs[i] = closes[i + 1] - closes[i];

            // With 49 differences these sizes give 9, 4, 3 and 2 non-overlapping sub-windows.
            // Differences past the last full sub-window are ignored. With only 19 differences,
            // size 20 is skipped.
            int[] windowSizes = new int[] { 5, 10, 15, 20 };
            double sumLogRS = 0.0, sumLogK = 0.0, sumLogRSLogK = 0.0, sumLogK2 = 0.0;
            int validWindows = 0;

            foreach (int w in windowSizes)
            {
                if (w > diffs.Length)
                    continue;

                // Integer division, so only whole sub-windows are used.
                int numSubWindows = diffs.Length / w;
                if (numSubWindows < 1)
                    continue;

                double totalRS = 0.0;
                int validSubs = 0;

                for (int s = 0; s < numSubWindows; s++)
                {
                    int start = s * w;
                    double mean = 0.0;
                    for (int i = start; i < start + w; i++)
                        mean += diffs[i];
                    mean /= w;

                    // R is the range of the running sum of deviations from the sub-window mean. S
                    // is the population standard deviation, dividing by w.
                    double cumDev = 0.0;
                    double maxCum = double.MinValue;
                    double minCum = double.MaxValue;
                    for (int i = start; i < start + w; i++)
                    {
                        cumDev += (diffs[i] - mean);
                        if (cumDev > maxCum) maxCum = cumDev;
                        if (cumDev < minCum) minCum = cumDev;
                    }
                    double R = maxCum - minCum;

                    double variance = 0.0;
                    for (int i = start; i < start + w; i++)
                        variance += (diffs[i] - mean) * (diffs[i] - mean);
                    double S = Math.Sqrt(variance / w);

                    // Sub-windows with near-zero spread are skipped to avoid dividing by zero. If
                    // all of them are flat, that window size adds no point to the fit.
                    if (S > 1e-10)
                    {
                        totalRS += R / S;
                        validSubs++;
                    }
                }

                if (validSubs > 0)
                {
                    // Each usable size adds one point (natural log of w, natural log of mean R/S)
                    // to the least-squares sums.
                    double meanRS = totalRS / validSubs;
                    double logK = Math.Log(w);
                    double logRS = Math.Log(meanRS);
                    sumLogRS += logRS;
                    sumLogK += logK;
                    sumLogRSLogK += logRS * logK;
                    sumLogK2 += logK * logK;
                    validWindows++;
                }
            }

            // H is the least-squares slope (n Σxy − Σx Σy) / (n Σx² − (Σx)²). Window sizes differ,
            // so with two or more points the denominator is positive. The result is clamped to
            // 0..1. With fewer than two points, the previous H is kept rather than reset.
            if (validWindows >= 2)
            {
                double n2 = (double)validWindows;
                double denom = n2 * sumLogK2 - sumLogK * sumLogK;
                double H = (n2 * sumLogRSLogK - sumLogRS * sumLogK) / denom;
                _barHurstH = Math.Max(0.0, Math.Min(1.0, H));
            }
        }

        /// <summary>
        /// Needs at least 10 directions. From up to 20 directions it counts up to 19 transitions
        /// between consecutive bars.
        /// </summary>
        private void UpdateBarEntropy()
        {
            if (_barDirHistory.Count < 10)
            {
                _barEntropy = 0.5;
                return;
            }

            int[] dirs = _barDirHistory.ToArray();
            int upUp = 0, upDown = 0, downUp = 0, downDown = 0;

            for (int i = 1; i < dirs.Length; i++)
            {
                // Directions are only ±1, so the final else counts down-to-down transitions.
                if (dirs[i - 1] > 0 && dirs[i] > 0) upUp++;
                else if (dirs[i - 1] > 0 && dirs[i] < 0) upDown++;
                else if (dirs[i - 1] < 0 && dirs[i] > 0) downUp++;
                else downDown++;
            }

            // The result is the sum of two entropies in bits, one after an up bar and one after a
            // down bar, each at most 1, then halved into 0..1. The two are not weighted by how
            // often each state occurs. Strict alternation gives 0, and 50/50 continuation after
            // both states gives 1.
            double entropy = 0.0;
            int tUp = upUp + upDown;
            int tDown = downUp + downDown;

            if (tUp > 0)
            {
                double pUpUp = (double)upUp / tUp;
                double pUpDown = (double)upDown / tUp;
                if (pUpUp > 0) entropy -= pUpUp * Math.Log(pUpUp, 2.0);
                if (pUpDown > 0) entropy -= pUpDown * Math.Log(pUpDown, 2.0);
            }
            if (tDown > 0)
            {
                double pDownUp = (double)downUp / tDown;
                double pDownDown = (double)downDown / tDown;
                if (pDownUp > 0) entropy -= pDownUp * Math.Log(pDownUp, 2.0);
                if (pDownDown > 0) entropy -= pDownDown * Math.Log(pDownDown, 2.0);
            }
            _barEntropy = entropy / 2.0;
        }

        // Naked POC tracking
        private void UpdateNakedPocState(int absIndex, double poc, double currentPrice, double tickSize, DateTime barTime)
        {
            if (absIndex == _nakedPocLastUpdatedAbsIndex)
                return;
            _nakedPocLastUpdatedAbsIndex = absIndex;

            DateTime barDate = barTime.Date;
            if (barDate != _nakedPocLastSessionDate && poc > 0)
            {
                _nakedPocEntries.Add(new NakedPocEntry { Price = poc, SessionDate = barDate, IsFilled = false });
                _nakedPocLastSessionDate = barDate;
                // The lookback is truncated to int and held to at least 2 entries. The oldest
                // entries are dropped first.
                int maxSessions = Math.Max(2, (int)NakedPocLookbackSessions);
                while (_nakedPocEntries.Count > maxSessions)
                    _nakedPocEntries.RemoveAt(0);
            }

            // With a 0.25 tick, the tolerance is 0.5, so a POC at 4500.00 is filled by any price
            // from 4499.50 to 4500.50.
            double tolerance = tickSize * 2.0;
            for (int i = 0; i < _nakedPocEntries.Count; i++)
            {
                var entry = _nakedPocEntries[i];
                if (!entry.IsFilled && Math.Abs(currentPrice - entry.Price) <= tolerance)
                {
                    // The entry is replaced by one with the same price and date and IsFilled set.
                    // Nothing here ever marks a filled entry unfilled again.
                    _nakedPocEntries[i] = new NakedPocEntry { Price = entry.Price, SessionDate = entry.SessionDate, IsFilled = true };
                }
            }
        }

        /// <summary>
        /// Finds the nearest unfilled level strictly above the price (the lowest such) and strictly
        /// below it (the highest such). Levels exactly at the price count as neither. With unfilled
        /// 4480, 4510 and 4525 and price 4500, above is 4510 and below is 4480. A side with no
        /// level returns 0.0 with its flag false.
        /// </summary>
        private void GetNakedPocLevels(double currentPrice, out double above, out bool hasAbove, out double below, out bool hasBelow)
        {
            above = 0.0;
            below = 0.0;
            hasAbove = false;
            hasBelow = false;
            foreach (var entry in _nakedPocEntries)
            {
                if (entry.IsFilled)
                    continue;
                if (entry.Price > currentPrice)
                {
                    if (!hasAbove || entry.Price < above)
                    {
                        above = entry.Price;
                        hasAbove = true;
                    }
                }
                else if (entry.Price < currentPrice)
                {
                    if (!hasBelow || entry.Price > below)
                    {
                        below = entry.Price;
                        hasBelow = true;
                    }
                }
            }
        }

        // Prior Day High/Low state
        private void UpdatePdhPdlState(int absIndex, double high, double low, DateTime barTime)
        {
            if (absIndex == _pdhPdlLastUpdatedAbsIndex)
                return;
            _pdhPdlLastUpdatedAbsIndex = absIndex;

            DateTime barDate = barTime.Date;
            // The MinValue check sends the very first bar to the initializing branch, so nothing
            // is promoted before one full date has been seen. The sentinel checks stop an
            // untouched running extreme from becoming the prior-day level.
            if (barDate != _pdhPdlSessionDate && _pdhPdlSessionDate != DateTime.MinValue)
            {
                // New session: promote current accumulation to prior day, then reset
                if (_sessionHigh > double.MinValue / 2.0) previousDayHigh = _sessionHigh;
                if (_sessionLow < double.MaxValue / 2.0) previousDayLow = _sessionLow;
                _sessionHigh = high;
                _sessionLow = low;
                _pdhPdlSessionDate = barDate;
            }
            else if (barDate == _pdhPdlSessionDate)
            {
                // Same session: accumulate running high/low
                if (high > _sessionHigh) _sessionHigh = high;
                if (low < _sessionLow) _sessionLow = low;
            }
            else
            {
                // First bar, initialize
                _sessionHigh = high;
                _sessionLow = low;
                _pdhPdlSessionDate = barDate;
            }
        }

        // Prior Day Close state
        private void UpdatePdcState(int absIndex, double close, DateTime barTime)
        {
            if (absIndex == _pdcLastUpdatedAbsIndex)
                return;
            _pdcLastUpdatedAbsIndex = absIndex;

            DateTime barDate = barTime.Date;
            if (barDate != _pdcSessionDate && _pdcSessionDate != DateTime.MinValue)
            {
                // New session: promote current session last close to prior day close
                if (_sessionLastClose > 0.0) _pdc = _sessionLastClose;
                _sessionLastClose = close;
                _pdcSessionDate = barDate;
            }
            else if (barDate == _pdcSessionDate)
            {
                // Same session: update to latest close
                _sessionLastClose = close;
            }
            else
            {
                // First bar, initialize
                _sessionLastClose = close;
                _pdcSessionDate = barDate;
            }
        }

        // Session open state (captures open price of the first bar of each session date)
        private void UpdateSessionOpenState(int absIndex, double open, DateTime barTime)
        {
            if (absIndex == _sessionOpenLastUpdatedAbsIndex)
                return;
            _sessionOpenLastUpdatedAbsIndex = absIndex;

            DateTime barDate = barTime.Date;
            if (barDate != _sessionOpenDate)
            {
                _sessionOpen = open;
                _sessionOpenDate = barDate;
            }
        }

        // Session POC/VA history accumulator
        private void UpdateSessionPocVaHistory(DateTime barTime, double poc, double vah, double val)
        {
            if (poc <= 0.0 || vah <= 0.0 || val <= 0.0)
                return;
            DateTime barDate = barTime.Date;
            if (barDate != _sessionPocVaLastDate)
            {
                _sessionPocVaHistory.Add(new SessionPocVaEntry { SessionDate = barDate, Poc = poc, Vah = vah, Val = val });
                _sessionPocVaLastDate = barDate;
                while (_sessionPocVaHistory.Count > 10)
                    _sessionPocVaHistory.RemoveAt(0);
            }
            else
            {
                // Same session: update the last entry
                if (_sessionPocVaHistory.Count > 0)
                    _sessionPocVaHistory[_sessionPocVaHistory.Count - 1] = new SessionPocVaEntry { SessionDate = barDate, Poc = poc, Vah = vah, Val = val };
            }
        }

        // Session VWAP accumulator (typical price * volume)
        private void UpdateVwapState(int absIndex, double high, double low, double close, double volume, DateTime barTime)
        {
            if (absIndex == _vwapLastUpdatedAbsIndex)
                return;
            _vwapLastUpdatedAbsIndex = absIndex;

            DateTime barDate = barTime.Date;
            if (barDate != _vwapSessionDate)
            {
                _vwapCumTpv = 0.0;
                _vwapCumVolume = 0.0;
                _vwapSessionDate = barDate;
            }

            double tp = (high + low + close) / 3.0;
            // Negative volume is clamped to zero so it cannot reduce the running totals.
            double vol = Math.Max(volume, 0.0);
            _vwapCumTpv += tp * vol;
            _vwapCumVolume += vol;
        }

        /// <summary>
        /// Returns 0 rather than dividing by zero when no volume has been seen on the current date.
        /// </summary>
        private double GetSessionVwap()
        {
            return _vwapCumVolume > 0.0 ? _vwapCumTpv / _vwapCumVolume : 0.0;
        }

        // POC shift + multi-day VA balance
        private void ComputePocVaShiftAndBalance(TradeFeatureSnapshot snapshot, double tickSize)
        {
            int count = _sessionPocVaHistory.Count;
            if (count < 2)
                return;

            // POC shift consecutive
            int shiftLookback = Math.Max(2, PocShiftLookbackSessions);
            int shiftStart = count - Math.Min(count, shiftLookback);
            int bearishRun = 0, bullishRun = 0;
            for (int i = shiftStart + 1; i < count; i++)
            {
                double pocPrev = _sessionPocVaHistory[i - 1].Poc;
                double pocNow = _sessionPocVaHistory[i].Poc;
                // A POC more than one tick above the prior one increments bearishRun, and more
                // than one tick below increments bullishRun. Only a move within one tick resets
                // both, so up, down, up leaves bearishRun 2 and bullishRun 1.
                if (pocNow > pocPrev + tickSize) { bearishRun++; }
                else if (pocNow < pocPrev - tickSize) { bullishRun++; }
                else { bearishRun = 0; bullishRun = 0; }
            }
            // The count field holds the larger of the two runs, whichever direction it came from.
            snapshot.BearishPocShiftConsecutiveCount = Math.Max(bearishRun, bullishRun);
            // With a lookback of 4 there are 3 transitions and the threshold is 3. With a lookback
            // of 5 but only 3 sessions recorded, the threshold of 4 cannot be reached.
            int threshold = Math.Max(2, PocShiftLookbackSessions - 1);
            snapshot.BearishPocShiftDetected = (bearishRun >= threshold);
            snapshot.BullishPocShiftDetected = (bullishRun >= threshold);

            // VA mid shift
            bearishRun = 0; bullishRun = 0;
            for (int i = shiftStart + 1; i < count; i++)
            {
                // The value-area mid is (VAH + VAL) / 2. It uses the same counting and threshold,
                // but no consecutive count is stored for it.
                double midPrev = (_sessionPocVaHistory[i - 1].Vah + _sessionPocVaHistory[i - 1].Val) / 2.0;
                double midNow = (_sessionPocVaHistory[i].Vah + _sessionPocVaHistory[i].Val) / 2.0;
                if (midNow > midPrev + tickSize) { bearishRun++; }
                else if (midNow < midPrev - tickSize) { bullishRun++; }
                else { bearishRun = 0; bullishRun = 0; }
            }
            snapshot.BearishVAMidShift = (bearishRun >= threshold);
            snapshot.BullishVAMidShift = (bullishRun >= threshold);

            // Multi-day VA balance
            int balLookback = Math.Max(2, MultiSessionBalanceMinSessions);
            int balStart = count - Math.Min(count, balLookback);
            double refVah = _sessionPocVaHistory[balStart].Vah;
            double refVal = _sessionPocVaHistory[balStart].Val;
            int overlapDays = 1;
            for (int i = balStart + 1; i < count; i++)
            {
                double curVah = _sessionPocVaHistory[i].Vah;
                double curVal = _sessionPocVaHistory[i].Val;
                // oVerlapLow is the lower of the two highs (top of the overlap), and oVerlapHigh
                // is the higher of the two lows (bottom of the overlap).
                double oVerlapLow = Math.Min(refVah, curVah);
                double oVerlapHigh = Math.Max(refVal, curVal);
                // Value areas that only touch, with zero-width overlap, count as no overlap.
                if (oVerlapLow <= oVerlapHigh) break;
                double overlapSize = oVerlapLow - oVerlapHigh;
                double curWidth = curVah - curVal;
                // The overlap share is a 0..1 fraction of the current session's width. For
                // example, a reference of 100–110 and a current area of 104–112 overlap over
                // 104–110, giving 6/8 = 0.75. At a 0.7 setting this passes, the reference narrows
                // to 104–110, and the count becomes 2.
                if (curWidth > 0 && overlapSize / curWidth >= MultiSessionBalanceOverlapPct)
                {
                    refVah = oVerlapLow;
                    refVal = oVerlapHigh;
                    overlapDays++;
                }
                else break;
            }
            // The count starts at 1 for the reference session and can reach at most the window
            // size. The flag can therefore be true only once enough sessions exist, and is always
            // true when MultiSessionBalanceMinSessions is 1 or less.
            snapshot.MultiDayBalanceDays = overlapDays;
            snapshot.MultiDayBalanceBound = (overlapDays >= MultiSessionBalanceMinSessions);
        }
    }
}
