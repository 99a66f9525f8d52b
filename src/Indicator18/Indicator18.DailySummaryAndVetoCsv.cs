/*
 * Builds CSV reports from trade logs and rule-evaluation rows: a per-day summary of closed trades,
 * a per-row audit of profitability veto rows, and three aggregated veto reports (by reason and
 * direction, by tag combination, and a decision matrix). Each report has a Serialize method that
 * builds the whole text in memory and a Save wrapper that writes that text to a path. The veto
 * reports match each candidate row to a trade log through the id that BuildTradeId derives from
 * the row, keeping the first log seen for each id. The three aggregated reports share
 * BuildProfitabilityVetoForwardOutcomes, so they count the same set of matched outcomes. All
 * members here are static and share no mutable state, only the string constants at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Contracts;
using Model;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Writes the serialized trade summary with File.WriteAllText, which replaces any existing
        /// file at the path; Encoding.UTF8 makes it start with a byte-order mark.
        /// </summary>
        internal static void SaveTriggeredTradeSummaryToCsv(
            string path,
            IEnumerable<RuleEvaluation> triggeredRows,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeTriggeredTradeSummaryToCsv(triggeredRows, logs), Encoding.UTF8);
        }

        /// <summary>
        /// Emits one row per calendar date of closed trades, in ascending date order, with per-day
        /// statistics plus running totals carried across days. With null or empty logs, or no
        /// closed trades, only the header line is returned.
        /// </summary>
        internal static string SerializeTriggeredDailySummaryToCsv(IEnumerable<TradeLog> logs)
        {
            // Sorting by timestamp and then by TradeId (ordinal) fixes the trade order even when
            // timestamps tie. This matters because drawdown depends on the sequence of the trades.
            var closedTrades = (logs ?? Array.Empty<TradeLog>())
                .Where(log => IsClosedTradeStatus(log.Status))
                .OrderBy(log => log.Timestamp)
                .ThenBy(log => log.TradeId, StringComparer.Ordinal)
                .ToList();

            StringBuilder csv = new StringBuilder();
            // The header's column order must match the Append chain below, field for field. The
            // PeakPnl and PeakPnlTicks columns receive the running totals cumulativePnl and
            // cumulativePnlTicks.
            csv.AppendLine("Status,SessionDate,TradeCount,WinCount,LossCount,WinRate,TotalPnl,AveragePnl,TotalPnlTicks,AverageTradePnlTicks,ProfitFactor,MaxPnlDrawdown,MaxPnlTicksDrawdown,PeakPnl,PeakPnlTicks");

            // These totals stay outside the loop so each row carries the sum of all closed-trade
            // PnL up to and including that date.
            double cumulativePnl = 0;
            double cumulativePnlTicks = 0;
            // Grouping uses Timestamp.Date, so a session here is a calendar date of the trade
            // timestamp. The groups are ordered by date so the running totals accumulate
            // chronologically.
            foreach (var sessionGroup in closedTrades
                         .GroupBy(log => log.Timestamp.Date)
                         .OrderBy(group => group.Key))
            {
                // Each day's trades are sorted again so the drawdown below walks them in the same
                // timestamp-then-id order.
                List<TradeLog> rows = sessionGroup
                    .OrderBy(log => log.Timestamp)
                    .ThenBy(log => log.TradeId, StringComparer.Ordinal)
                    .ToList();

                int tradeCount = rows.Count;
                // A trade with Pnl exactly 0 counts as neither a win nor a loss, but it still
                // counts in tradeCount. Example: day PnLs 10, -5, 0, 20 give 4 trades, 2 wins, 1
                // loss, winRate 0.5, total 25 and average 6.25.
                int winCount = rows.Count(log => log.Pnl > 0);
                int lossCount = rows.Count(log => log.Pnl < 0);
                double totalPnl = rows.Sum(log => log.Pnl);
                double totalPnlTicks = rows.Sum(log => log.PnlTicks);
                double averagePnl = tradeCount > 0 ? totalPnl / tradeCount : 0;
                double averageTradePnlTicks = tradeCount > 0 ? totalPnlTicks / tradeCount : 0;
                double winRate = tradeCount > 0 ? (double)winCount / tradeCount : 0;
                // For the example day, the profit factor is 30 / 5 = 6. The drawdown walks equity
                // 10, 5, 5, 25 and gives 5.
                double profitFactor = ComputeProfitFactor(rows.Select(log => log.Pnl));
                double maxPnlDrawdown = ComputeMaxDrawdown(rows.Select(log => log.Pnl));
                double maxPnlTicksDrawdown = ComputeMaxDrawdown(rows.Select(log => log.PnlTicks));

                // The totals are added after the day's own figures are computed, so the row
                // reports the total through the end of this date.
                cumulativePnl += totalPnl;
                cumulativePnlTicks += totalPnlTicks;

                // One losing trade marks the whole day as Loss. A day with only winning or flat
                // trades is Win.
                string status = rows.Any(log => log.Pnl < 0) ? TriggeredDailySummaryLossStatus : TriggeredDailySummaryWinStatus;

                // Plain numbers use InvariantCulture, so the decimal point is always "." and never
                // clashes with the comma separator. Profit factor and drawdowns go through
                // FormatCsvNumber because the profit factor can be infinite.
                csv.Append(status).Append(',')
                    .Append(sessionGroup.Key.ToString(TriggeredTradeDateKeyFormat, CultureInfo.InvariantCulture)).Append(',')
                    .Append(tradeCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(winCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(lossCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(winRate.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(totalPnl.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(averagePnl.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(totalPnlTicks.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(averageTradePnlTicks.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(FormatCsvNumber(profitFactor)).Append(',')
                    .Append(FormatCsvNumber(maxPnlDrawdown)).Append(',')
                    .Append(FormatCsvNumber(maxPnlTicksDrawdown)).Append(',')
                    .Append(cumulativePnl.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(cumulativePnlTicks.ToString(CultureInfo.InvariantCulture))
                    .AppendLine();
            }

            return csv.ToString();
        }

        /// <summary>
        /// Same overwrite-and-UTF-8 write as the other Save methods, applied to the daily summary
        /// text.
        /// </summary>
        internal static void SaveTriggeredDailySummaryToCsv(
            string path,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeTriggeredDailySummaryToCsv(logs), Encoding.UTF8);
        }

        /// <summary>
        /// Writes one audit line per veto candidate row, ordered by row Timestamp, then
        /// VetoTriggeredBitmask, then LogSessionId. When a trade log matches the row, the line also
        /// carries that trade's PnL and status.
        /// </summary>
        internal static string SerializeProfitabilityVetoAuditToCsv(
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            // When several logs share a TradeId, only the first one in the input order is kept.
            // Logs with a null or empty TradeId are skipped, so they can never match a row.
            var tradeLookup = (logs ?? Array.Empty<TradeLog>())
                .Where(log => !string.IsNullOrEmpty(log.TradeId))
                .GroupBy(log => log.TradeId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

            // IsProfitabilityVetoAuditCandidate decides which rows appear at all. A null vetoRows
            // is treated as empty, which gives a header-only result.
            var orderedRows = (vetoRows ?? Array.Empty<RuleEvaluation>())
                .Where(IsProfitabilityVetoAuditCandidate)
                .OrderBy(row => row.Timestamp)
                .ThenBy(row => row.VetoTriggeredBitmask)
                .ThenBy(row => row.LogSessionId)
                .ToList();

            StringBuilder csv = new StringBuilder();
            csv.AppendLine("Timestamp,LogSessionId,PriceLevel,Direction,StrategyTag,RegimeStatus,FormationPhase,CandidateScore,ScoreThreshold,CandleScore,FootprintScore,FootprintBuyConfirmed,FootprintSellConfirmed,FootprintConfirmed,SessionPnl,RecentLossStreak,CooldownState,AuditReasonSummary,AuditEntryMode,TradeWasTriggered,SimulatedPnlTicks,SimulatedPnl,SimulatedStatus");

            foreach (var row in orderedRows)
            {
                // The row is linked to a trade only through this derived id, so a log matches only
                // if its TradeId equals BuildTradeId(row) under ordinal comparison.
                string tradeId = BuildTradeId(row);
                // If no log matches, triggeredTrade stays null and the three Simulated columns are
                // written empty.
                tradeLookup.TryGetValue(tradeId, out var triggeredTrade);

                // The Timestamp column comes from EntryContext.Timestamp, while the sort above
                // uses row.Timestamp. The string.Empty appends hold the places of the
                // Footprint*Confirmed and CooldownState columns, so later fields stay under the
                // right headers. Only StrategyTag, the audit reason and the entry mode pass
                // through EscapeCsv.
                csv.Append(row.EntryContext.Timestamp.ToString(TriggeredTradeTimestampFormat, CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.LogSessionId).Append(',')
                    .Append(row.PriceLevel).Append(',')
                    .Append(row.Direction).Append(',')
                    .Append(EscapeCsv(row.StrategyTag)).Append(',')
                    .Append(row.EntryContext.RegimeStatus).Append(',')
                    .Append(row.EntryContext.FormationPhase).Append(',')
                    .Append(row.CandidateScore.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.ScoreThreshold.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.CandleScore.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.FootprintScore.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(string.Empty).Append(',')
                    .Append(string.Empty).Append(',')
                    .Append(string.Empty).Append(',')
                    .Append(row.CumulativeSessionPnL.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.RecentLossStreak.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(string.Empty).Append(',')
                    .Append(EscapeCsv(ResolveProfitabilityAuditReason(row))).Append(',')
                    .Append(EscapeCsv(ResolveProfitabilityAuditMode(row))).Append(',')
                    .Append(row.TradeWasTriggered ? TriggeredTradeWasTriggeredValue : TriggeredTradeWasNotTriggeredValue).Append(',')
                    .Append(triggeredTrade != null ? triggeredTrade.PnlTicks.ToString(CultureInfo.InvariantCulture) : string.Empty).Append(',')
                    .Append(triggeredTrade != null ? triggeredTrade.Pnl.ToString(CultureInfo.InvariantCulture) : string.Empty).Append(',')
                    .Append(triggeredTrade != null ? triggeredTrade.Status.ToString() : string.Empty)
                    .AppendLine();
            }

            return csv.ToString();
        }

        /// <summary>
        /// Writes the veto audit text, replacing the file if it exists.
        /// </summary>
        internal static void SaveProfitabilityVetoAuditToCsv(
            string path,
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeProfitabilityVetoAuditToCsv(vetoRows, logs), Encoding.UTF8);
        }

        /// <summary>
        /// Writes two blocks into one table: first the "overall" rows grouped by veto reason and
        /// direction across all dates, then the "daily" rows that split each of those groups by
        /// session date. The overall rows leave SessionDate empty.
        /// </summary>
        internal static string SerializeProfitabilityVetoSummaryToCsv(
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            // Only outcomes with a matched trade come back from this call, so EventCount counts
            // matched rows only, never pending ones.
            var forwardOutcomes = BuildProfitabilityVetoForwardOutcomes(vetoRows, logs);

            StringBuilder csv = new StringBuilder();
            csv.AppendLine("AggregationScope,VetoReason,Direction,SessionDate,EventCount,ForwardLabeledCount,ForwardWinCount,ForwardLossCount,ForwardWinRate,ForwardTotalPnl,ForwardAveragePnl,ForwardAveragePnlTicks");

            // Larger groups come first; ties are broken by reason and then direction, using
            // ordinal comparison so the order does not depend on culture.
            foreach (var overallGroup in forwardOutcomes
                         .GroupBy(outcome => new { outcome.VetoReason, DirectionKey = NormalizeOutcomeKey(outcome.Direction) })
                         .OrderByDescending(group => group.Count())
                         .ThenBy(group => group.Key.VetoReason, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.DirectionKey, StringComparer.Ordinal))
            {
                AppendProfitabilityVetoSummaryRow(
                    csv,
                    ProfitabilityVetoSummaryOverallScope,
                    overallGroup.Key.VetoReason,
                    overallGroup.Key.DirectionKey,
                    string.Empty,
                    overallGroup.ToList());
            }

            // The date is keyed as a yyyy-MM-dd string, so ordinal ordering of the key matches
            // chronological order. For example, 2023-09-30 sorts before 2023-10-01.
            foreach (var sessionGroup in forwardOutcomes
                         .GroupBy(outcome => new { outcome.VetoReason, DirectionKey = NormalizeOutcomeKey(outcome.Direction), SessionDate = outcome.SessionDate.ToString(TriggeredTradeDateKeyFormat, CultureInfo.InvariantCulture) })
                         .OrderByDescending(group => group.Count())
                         .ThenBy(group => group.Key.VetoReason, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.DirectionKey, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.SessionDate, StringComparer.Ordinal))
            {
                AppendProfitabilityVetoSummaryRow(
                    csv,
                    ProfitabilityVetoSummaryDailyScope,
                    sessionGroup.Key.VetoReason,
                    sessionGroup.Key.DirectionKey,
                    sessionGroup.Key.SessionDate,
                    sessionGroup.ToList());
            }

            return csv.ToString();
        }

        /// <summary>
        /// Writes the veto summary text, replacing the file if it exists.
        /// </summary>
        internal static void SaveProfitabilityVetoSummaryToCsv(
            string path,
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeProfitabilityVetoSummaryToCsv(vetoRows, logs), Encoding.UTF8);
        }

        /// <summary>
        /// Groups matched outcomes by tag type, tag value, direction and session date, with one row
        /// per group. BuildProfitabilityVetoForwardOutcomes always sets TagType to "combination",
        /// so the grouping effectively falls on TagValue, direction and date.
        /// </summary>
        internal static string SerializeProfitabilityVetoTagSummaryToCsv(
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            var forwardOutcomes = BuildProfitabilityVetoForwardOutcomes(vetoRows, logs);

            StringBuilder csv = new StringBuilder();
            csv.AppendLine("TagType,TagValue,Direction,SessionDate,EventCount,ForwardLabeledCount,ForwardWinCount,ForwardLossCount,ForwardWinRate,ForwardTotalPnl,ForwardAveragePnl,ForwardAveragePnlTicks");

            // Because the tag value already joins strategy, regime and formation keys, two rows
            // fall into one group only if all three keys agree after trimming and blank-to-"none"
            // mapping.
            foreach (var tagGroup in forwardOutcomes
                         .GroupBy(outcome => new
                         {
                             outcome.TagType,
                             outcome.TagValue,
                             DirectionKey = NormalizeOutcomeKey(outcome.Direction),
                             SessionDate = outcome.SessionDate.ToString(TriggeredTradeDateKeyFormat, CultureInfo.InvariantCulture)
                         })
                         .OrderByDescending(group => group.Count())
                         .ThenBy(group => group.Key.TagType, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.TagValue, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.DirectionKey, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.SessionDate, StringComparer.Ordinal))
            {
                AppendProfitabilityVetoTagSummaryRow(
                    csv,
                    tagGroup.Key.TagType,
                    tagGroup.Key.TagValue,
                    tagGroup.Key.DirectionKey,
                    tagGroup.Key.SessionDate,
                    tagGroup.ToList());
            }

            return csv.ToString();
        }

        /// <summary>
        /// Writes the tag summary text, replacing the file if it exists.
        /// </summary>
        internal static void SaveProfitabilityVetoTagSummaryToCsv(
            string path,
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeProfitabilityVetoTagSummaryToCsv(vetoRows, logs), Encoding.UTF8);
        }

        /// <summary>
        /// Groups matched outcomes by veto reason, strategy, regime, formation and direction, with
        /// no date split, so each combination gets a single row covering all dates.
        /// </summary>
        internal static string SerializeProfitabilityVetoDecisionMatrixToCsv(
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            var forwardOutcomes = BuildProfitabilityVetoForwardOutcomes(vetoRows, logs);

            StringBuilder csv = new StringBuilder();
            csv.AppendLine("MatrixType,VetoReason,StrategyTag,RegimeStatus,FormationPhase,Direction,EventCount,ForwardLabeledCount,ForwardWinCount,ForwardLossCount,ForwardWinRate,ForwardTotalPnl,ForwardAveragePnl,ForwardAveragePnlTicks");

            // Every key is already normalized, so blank values from different rows share the
            // single "none" bucket rather than forming separate empty groups.
            foreach (var matrixGroup in forwardOutcomes
                         .GroupBy(outcome => new { outcome.VetoReason, outcome.StrategyTag, outcome.RegimeStatus, outcome.FormationPhase, DirectionKey = NormalizeOutcomeKey(outcome.Direction) })
                         .OrderByDescending(group => group.Count())
                         .ThenBy(group => group.Key.VetoReason, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.StrategyTag, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.RegimeStatus, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.FormationPhase, StringComparer.Ordinal)
                         .ThenBy(group => group.Key.DirectionKey, StringComparer.Ordinal))
            {
                AppendProfitabilityVetoDecisionMatrixRow(
                    csv,
                    matrixGroup.Key.VetoReason,
                    matrixGroup.Key.StrategyTag,
                    matrixGroup.Key.RegimeStatus,
                    matrixGroup.Key.FormationPhase,
                    matrixGroup.Key.DirectionKey,
                    matrixGroup.ToList());
            }

            return csv.ToString();
        }

        /// <summary>
        /// Writes the decision matrix text, replacing the file if it exists.
        /// </summary>
        internal static void SaveProfitabilityVetoDecisionMatrixToCsv(
            string path,
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            File.WriteAllText(path, SerializeProfitabilityVetoDecisionMatrixToCsv(vetoRows, logs), Encoding.UTF8);
        }

        /// <summary>
        /// Averages only the values that are zero or greater and returns -1 when the input is null
        /// or has no such value. Example: 3, -1, 5 averages 3 and 5 to 4.
        /// </summary>
        private static double AverageNonNegative(IEnumerable<int> values)
        {
            if (values == null)
                return -1;

            var source = values.Where(value => value >= 0).ToList();
            return source.Count == 0
                ? -1
                : source.Average();
        }

        /// <summary>
        /// Returns true only for RuleId.S1 and RuleId.S2.
        /// </summary>
        private static bool IsShortRule(RuleId ruleId)
        {
            return ruleId == RuleId.S1 || ruleId == RuleId.S2;
        }

        /// <summary>
        /// Null or empty text becomes an empty field. Text is quoted only when it contains a comma,
        /// a double quote, CR or LF, so ordinary values pass through unchanged.
        /// </summary>
        private static string EscapeCsv(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            bool requiresQuotes = text.Contains(",")
                                  || text.Contains("\"")
                                  || text.Contains("\n")
                                  || text.Contains("\r");

            if (!requiresQuotes)
                return text;

            // Inner quotes are doubled inside the outer quotes, so a,"b" becomes "a,""b""", which
            // a CSV reader reads back as the original text.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Computes gross wins divided by the absolute gross losses, with zero values ignored.
        /// Example: 10, -5, 20 gives 30 / 5 = 6. It returns 0 for null input or when there are no
        /// nonzero values, and 0 when there are losses but no wins.
        /// </summary>
        private static double ComputeProfitFactor(IEnumerable<double> values)
        {
            if (values == null)
                return 0;

            var source = values.ToList();
            double grossWins = source.Where(value => value > 0).Sum();
            double grossLossesAbs = -source.Where(value => value < 0).Sum();
            if (grossWins <= 0 && grossLossesAbs <= 0)
                return 0;

            // Wins with no losses give positive infinity, which FormatCsvNumber writes as the
            // "Infinity" text.
            return grossLossesAbs <= 0 ? double.PositiveInfinity : grossWins / grossLossesAbs;
        }

        /// <summary>
        /// Tracks running equity from 0 and returns the largest fall from a prior peak, measured in
        /// the units of the input. Both peak and equity start at 0, so early losses count. Example:
        /// -3, +5, -4 gives equity -3, 2, -2 against peaks 0, 2, 2, and a drawdown of 4. The result
        /// is never negative.
        /// </summary>
        private static double ComputeMaxDrawdown(IEnumerable<double> values)
        {
            if (values == null)
                return 0;

            double equity = 0;
            double peak = 0;
            double maxDrawdown = 0;

            foreach (double value in values)
            {
                equity += value;
                peak = Math.Max(peak, equity);
                maxDrawdown = Math.Max(maxDrawdown, peak - equity);
            }

            return maxDrawdown;
        }

        /// <summary>
        /// NaN becomes an empty field and the infinities become fixed text. Any other value is
        /// written in invariant form.
        /// </summary>
        private static string FormatCsvNumber(double value)
        {
            if (double.IsNaN(value))
                return string.Empty;
            if (double.IsPositiveInfinity(value))
                return TriggeredDailySummaryInfinityText;
            if (double.IsNegativeInfinity(value))
                return TriggeredDailySummaryNegativeInfinityText;

            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps each veto candidate to a ClusterItem that carries its normalized grouping keys and
        /// the matched trade's PnL, then drops the rows that have no matching trade. The result is
        /// ordered by session date and then veto reason.
        /// </summary>
        private static List<ClusterItem> BuildProfitabilityVetoForwardOutcomes(
            IEnumerable<RuleEvaluation> vetoRows,
            IEnumerable<TradeLog> logs)
        {
            // This lookup repeats the audit's rule: non-empty ids only, and the first log wins for
            // each TradeId.
            var tradeLookup = (logs ?? Array.Empty<TradeLog>())
                .Where(log => !string.IsNullOrEmpty(log.TradeId))
                .GroupBy(log => log.TradeId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

            return (vetoRows ?? Array.Empty<RuleEvaluation>())
                .Where(IsProfitabilityVetoAuditCandidate)
                .Select(row =>
                {
                    string tradeId = BuildTradeId(row);
                    tradeLookup.TryGetValue(tradeId, out var triggeredTrade);

                    // The outcome depends only on the trade's Pnl, and the trade's Status is not
                    // consulted. A Pnl of 0 counts as Win. Rows with no matching trade get the
                    // Pending sentinel and are then filtered out.
                    string outcomeStatus = triggeredTrade != null
                        ? ResolveTradeOutcomeStatus(triggeredTrade.Pnl)
                        : TriggeredDailySummaryPendingStatus;

                    // Pending rows are removed, so every kept item has a matched trade and its
                    // SessionDate is that trade's date. The row date in the fallback is never
                    // kept.
                    return new ClusterItem
                    {
                        SessionDate = triggeredTrade?.Timestamp.Date ?? row.Timestamp.Date,
                        Direction = row.Direction.ToString(CultureInfo.InvariantCulture),
                        VetoReason = NormalizeOutcomeKey(ResolveProfitabilityAuditReason(row)),
                        AuditEntryMode = NormalizeOutcomeKey(ResolveProfitabilityAuditMode(row)),
                        OutcomeStatus = outcomeStatus,
                        SimulatedPnl = triggeredTrade?.Pnl,
                        SimulatedPnlTicks = triggeredTrade?.PnlTicks,
                        StrategyTag = NormalizeOutcomeKey(row.StrategyTag),
                        RegimeStatus = NormalizeOutcomeKey(row.EntryContext.RegimeStatus),
                        FormationPhase = NormalizeOutcomeKey(row.EntryContext.FormationPhase),
                        TagType = TriggeredDailySummaryTagCombination,
                        TagValue = BuildProfitabilityVetoTagValue(row)
                    };
                })
                .Where(outcome => outcome.OutcomeStatus != TriggeredDailySummaryPendingStatus)
                .OrderBy(outcome => outcome.SessionDate)
                .ThenBy(outcome => outcome.VetoReason, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// These strings are written into the CSV output, so changing one changes the files. The
        /// Pending value is also the filter sentinel that BuildProfitabilityVetoForwardOutcomes
        /// compares against.
        /// </summary>
        private const string NoneText = "none", TriggeredDailySummaryWinStatus = "Win", TriggeredDailySummaryLossStatus = "Loss", TriggeredDailySummaryPendingStatus = "Pending",
            TriggeredDailySummaryInfinityText = "Infinity", TriggeredDailySummaryNegativeInfinityText = "-Infinity", TriggeredDailySummaryTagCombination = "combination",
            TriggeredTradeDateKeyFormat = "yyyy-MM-dd", TriggeredTradeTimestampFormat = "yyyy-MM-dd HH:mm:ss", CsvTimeFormat = TriggeredTradeTimestampFormat,
            TriggeredTradeWasTriggeredValue = "1", TriggeredTradeWasNotTriggeredValue = "0", ProfitabilityVetoSummaryOverallScope = "overall", ProfitabilityVetoSummaryDailyScope = "daily";

        // A trade counts as closed once it has an exit; open or unset trades stay out of the daily summary.
        private static bool IsClosedTradeStatus(TradeKind status) => status != TradeKind.Open && status != TradeKind.None;

        // Same rule as the daily summary status: a losing trade is a loss, anything else a win.
        private static string ResolveTradeOutcomeStatus(double pnl) => pnl < 0 ? TriggeredDailySummaryLossStatus : TriggeredDailySummaryWinStatus;

        // Blank keys group together under one visible value.
        private static string NormalizeOutcomeKey(string key) => string.IsNullOrWhiteSpace(key) ? NoneText : key.Trim();

        // The combination tag joins the strategy, regime and formation keys of the veto row.
        private static string BuildProfitabilityVetoTagValue(RuleEvaluation row)
            => NormalizeOutcomeKey(row.StrategyTag) + "|" + NormalizeOutcomeKey(row.EntryContext.RegimeStatus) + "|" + NormalizeOutcomeKey(row.EntryContext.FormationPhase);
    }
}
