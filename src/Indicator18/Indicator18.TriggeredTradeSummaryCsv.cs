/*
 * Builds a CSV summary that joins triggered rule evaluations to trade logs and reports statistics
 * per group of trades. Evaluations that pass a filter are grouped by trade id into the matcher's
 * dictionary. Logs are then kept and paired through that matcher, so the dictionary must be
 * assigned before the log query runs. The pairs are grouped by a composite key and the groups are
 * sorted. For each group the code computes counts, fractions, sums, means, profit factor,
 * drawdowns, an open-time span and many averages, and writes them as one line under a header line.
 */
using System;
using System.Globalization;
using System.Linq;
using App.Licensing;
using Contracts;
using Model;

namespace Indicator18
{
	public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, IIndicatorHost
	{
		/// <summary>
		/// Null inputs are treated as empty sequences, so the result is never null; with no
		/// matching logs it holds only the header line.
		/// </summary>
		internal static string SerializeTriggeredTradeSummaryToCsv(System.Collections.Generic.IEnumerable<RuleEvaluation> triggeredRows, System.Collections.Generic.IEnumerable<TradeLog> logs)
		{
			// The matcher is filled before any log is tested, because HasTrade and BuildPair are
			// bound to this instance and run when the log query is enumerated.
			var matcher = new TradeMatcher();
			// Grouping by BuildTradeId gathers every filtered evaluation that shares a trade id
			// before the dictionary is built from the groups.
			matcher.Trades = (triggeredRows ?? Array.Empty<RuleEvaluation>())
				.Where(DelegateCache.RecordPredicate11)
				.GroupBy(BuildTradeId)
				.ToDictionary(DelegateCache.GroupStringSelector01, DelegateCache.GroupRecordSelector01);
			// ToList runs the filter and BuildPair once per log right here, after Trades is set;
			// later grouping reads this list rather than re-pairing the logs.
			var tradeReports = (logs ?? Array.Empty<TradeLog>())
				.Where(matcher.HasTrade)
				.Select(matcher.BuildPair)
				.ToList();

			var sb = new System.Text.StringBuilder();
			// The header comes first, and its column order must match the Append chain below one
			// for one; adding or moving a metric means changing both.
			sb.AppendLine(Resources.TextResources.TradeSummaryCsvHeader());
			// Groups are ordered by side, kind, a string key, session and a second string key,
			// which gives the rows a fixed order for the same input.
			foreach (var g in tradeReports
				.GroupBy(DelegateCache.KeyedPairToGroupKey01)
				.OrderBy(DelegateCache.GroupKeySideSelector01)
				.ThenBy(DelegateCache.GroupKeyKindSelector01)
				.ThenBy(DelegateCache.GroupKeyStringSelector01)
				.ThenBy(DelegateCache.GroupKeySessionSelector01)
				.ThenBy(DelegateCache.GroupKeyStringSelector02))
			{
				// Rows are sorted by time with a string tiebreak, so the order-sensitive results
				// below (drawdowns, first and last open time) are computed in that order.
				var metricRows = g
					.OrderBy(DelegateCache.KeyedPairTimeSelector01)
					.ThenBy(DelegateCache.KeyedPairStringSelector01)
					.ToList();
				var totalCount = g.Count();
				// Each predicate is a separate full pass over the group, so one pair can be
				// counted under several predicates.
				var posCount = g.Count(DelegateCache.KeyedPairPredicate01);
				var negCount = g.Count(DelegateCache.KeyedPairPredicate02);
				var zeroCount = g.Count(DelegateCache.KeyedPairPredicate03);
				var positiveBinCount = g.Count(DelegateCache.KeyedPairPredicate04);
				var negativeBinCount = g.Count(DelegateCache.KeyedPairPredicate05);
				var uShapeCount = g.Count(DelegateCache.KeyedPairPredicate06);
				var uPosShapeCount = g.Count(DelegateCache.KeyedPairPredicate07);
				var downShapeCount = g.Count(DelegateCache.KeyedPairPredicate08);
				var reverseDipShapeCount = g.Count(DelegateCache.KeyedPairPredicate09);

				// Fractions are kept in the range 0 to 1 and not scaled to percent; for example, 3
				// positive out of 8 gives 0.375.
				var posPct = totalCount > 0 ? (double)posCount / totalCount : 0d;
				var zeroPct = totalCount > 0 ? (double)zeroCount / totalCount : 0d;
				var ticksBin14Pct = totalCount > 0 ? (double)positiveBinCount / totalCount : 0d;
				var ticksBin14Plus14MinusPct = totalCount > 0 ? (double)negativeBinCount / totalCount : 0d;
				var uShapePct = totalCount > 0 ? (double)uShapeCount / totalCount : 0d;
				var uPosShapePct = totalCount > 0 ? (double)uPosShapeCount / totalCount : 0d;
				var downShapePct = totalCount > 0 ? (double)downShapeCount / totalCount : 0d;
				var reverseDipShapePct = totalCount > 0 ? (double)reverseDipShapeCount / totalCount : 0d;

				// Sums cover the whole group, and each mean is its sum divided by the trade count;
				// a sum of 12.5 over 5 trades gives a mean of 2.5.
				var ticksOfProfitSum = g.Sum(DelegateCache.KeyedPairDoubleSelector01);
				var ticksOfAdvanSum = g.Sum(DelegateCache.KeyedPairDoubleSelector02);
				var ticksOfProfitMean = totalCount > 0 ? ticksOfProfitSum / totalCount : 0d;
				var ticksOfAdvanMean = totalCount > 0 ? ticksOfAdvanSum / totalCount : 0d;
				// Profit factor and both drawdowns take their values from the time-sorted rows,
				// and they are written later with FormatCsvNumber instead of a plain invariant
				// ToString.
				var profitFactor = ComputeProfitFactor(metricRows.Select(DelegateCache.KeyedPairDoubleSelector03));
				var tradeMaxDrawdown = ComputeMaxDrawdown(metricRows.Select(DelegateCache.KeyedPairDoubleSelector04));
				var advanMaxDrawdown = ComputeMaxDrawdown(metricRows.Select(DelegateCache.KeyedPairDoubleSelector05));
				// Taking the first and last rows as the first and last open times is only valid because
				// metricRows is sorted by time. DateTime.MinValue marks "no trade" and is written
				// later as an empty field.
				var firstOpenUtc = totalCount > 0 ? metricRows[0].Log().OpenTimeUtc() : DateTime.MinValue;
				// The last element of the sorted list gives the latest open time, in the same way
				// that index 0 gives the earliest.
				var lastOpenUtc = totalCount > 0 ? metricRows[metricRows.Count - 1].Log().OpenTimeUtc() : DateTime.MinValue;
				// Active days counts the distinct values returned by the time selector, and trades
				// per day divides by that count; 10 trades on 4 distinct days gives 2.5.
				var activeDays = totalCount > 0 ? metricRows.Select(DelegateCache.KeyedPairTimeSelector02).Distinct().Count() : 0;
				var tradesPerDay = activeDays > 0 ? (double)totalCount / activeDays : 0d;
				// Enumerable.Average throws on an empty sequence, so each average is guarded by
				// the count and falls back to 0.
				var avgMetric1 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector06) : 0d;
				var avgMetric2 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector07) : 0d;
				var avgMetric3 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector08) : 0d;
				var avgMetric4 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector09) : 0d;
				var avgMetric5 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector10) : 0d;
				var avgMetric6 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector11) : 0d;
				// Averaging an int selector still yields a double, so this column prints like the
				// double averages.
				var avgMetric7 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector01) : 0d;
				// AverageNonNegative does its own filtering and has no count guard here.
				var nonNegativeAvg1 = AverageNonNegative(g.Select(DelegateCache.KeyedPairIntSelector02));
				var nonNegativeAvg2 = AverageNonNegative(g.Select(DelegateCache.KeyedPairIntSelector03));
				var avgMetric8 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector12) : 0d;
				var avgMetric9 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector13) : 0d;
				var avgMetric10 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector14) : 0d;
				var avgMetric11 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector15) : 0d;
				var avgMetric12 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector16) : 0d;
				var avgMetric13 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector17) : 0d;
				var avgMetric14 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector18) : 0d;
				var avgMetric15 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector19) : 0d;
				var avgMetric16 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector20) : 0d;
				var avgMetric17 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector21) : 0d;
				var avgMetric18 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector22) : 0d;
				var avgMetric19 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector23) : 0d;
				// Each rate is the share of trades in the group that satisfy a predicate, in the
				// range 0 to 1 like the fractions above.
				var rate1 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate10) / totalCount : 0d;
				var rate2 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate11) / totalCount : 0d;
				var avgMetric20 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector24) : 0d;
				var avgMetric21 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector25) : 0d;
				var avgMetric22 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector04) : 0d;
				var rate3 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate12) / totalCount : 0d;
				var rate4 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate13) / totalCount : 0d;
				var rate5 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate14) / totalCount : 0d;
				var rate6 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate15) / totalCount : 0d;
				var avgMetric23 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector05) : 0d;
				var avgMetric24 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector06) : 0d;
				var avgMetric25 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector07) : 0d;
				var avgMetric26 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairIntSelector08) : 0d;
				var rate7 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate16) / totalCount : 0d;
				var rate8 = totalCount > 0 ? (double)g.Count(DelegateCache.KeyedPairPredicate17) / totalCount : 0d;
				// These two averages fall back to -1 instead of 0 when the group is empty, which
				// keeps their empty case apart from a real average of zero.
				var avgMetric27 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector26) : -1d;
				var avgMetric28 = totalCount > 0 ? g.Average(DelegateCache.KeyedPairDoubleSelector27) : -1d;

				// The label comes from all logs, not from the current group, so every row gets the
				// same value. It falls back to UnknownSourceLabel when logs is null, no log passes
				// the predicate, or the selected value is null.
				var sourceLabel = logs?
					.Where(DelegateCache.TradeBarPredicate01)
					.Select(DelegateCache.TradeBarStringSelector01)
					.FirstOrDefault() ?? Resources.TextResources.UnknownSourceLabel();

				// Only the free-text key fields and the source label go through EscapeCsv. Numbers
				// use the invariant culture, so the decimal separator is always a period and never
				// a comma. Timestamps equal to DateTime.MinValue become empty fields, and each row
				// ends with a line break.
				sb
					.Append(g.Key.RuleId()).Append(',')
					.Append(g.Key.RuleSubtype()).Append(',')
					.Append(EscapeCsv(g.Key.ThresholdProfile())).Append(',')
					.Append(g.Key.DevAssistTag()).Append(',')
					.Append(EscapeCsv(g.Key.Fallback())).Append(',')
					.Append(EscapeCsv(g.Key.Source())).Append(',')
					.Append(totalCount).Append(',')
					.Append(posCount).Append(',')
					.Append(negCount).Append(',')
					.Append(posPct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(zeroPct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(ticksBin14Pct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(ticksBin14Plus14MinusPct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(uShapePct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(uPosShapePct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(downShapePct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(reverseDipShapePct.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(EscapeCsv(sourceLabel)).Append(',')
					.Append(ticksOfProfitMean.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(ticksOfProfitSum.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(ticksOfAdvanMean.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(ticksOfAdvanSum.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(FormatCsvNumber(profitFactor)).Append(',')
					.Append(FormatCsvNumber(tradeMaxDrawdown)).Append(',')
					.Append(FormatCsvNumber(advanMaxDrawdown)).Append(',')
					.Append(firstOpenUtc > DateTime.MinValue ? firstOpenUtc.ToString(Resources.TextResources.TimestampFormat(), CultureInfo.InvariantCulture) : string.Empty).Append(',')
					.Append(lastOpenUtc > DateTime.MinValue ? lastOpenUtc.ToString(Resources.TextResources.TimestampFormat(), CultureInfo.InvariantCulture) : string.Empty).Append(',')
					.Append(activeDays.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(tradesPerDay.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric1.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric2.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric3.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric4.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric5.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric6.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric7.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(nonNegativeAvg1.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(nonNegativeAvg2.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric8.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric9.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric10.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric11.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric12.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric13.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric14.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric15.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric16.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric17.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric18.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric19.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate1.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate2.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric20.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric21.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric22.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate3.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate4.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate5.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate6.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric23.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric24.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric25.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric26.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate7.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(rate8.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric27.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(avgMetric28.ToString(CultureInfo.InvariantCulture))
					.AppendLine();
			}

			// The result ends with a line break after the header and after each group row.
			return sb.ToString();
		}
	}
}
