/*
 * Turns rule evaluations into backtest output and picks the snapshot those evaluations read from.
 * SerializeRuleEvaluationsToCsvCore writes one comma-separated row for each evaluation that
 * carries a feature snapshot, mixing evaluation fields and snapshot fields in a fixed column
 * order. BuildBacktestEvaluationSummary formats a single best evaluation into a resource template.
 * BuildAllRuleEvaluations runs the four rules over one snapshot. TryResolveBacktestSourceSnapshot
 * reads the preview, signal and runtime engines held by the indicator. It chooses a preview or
 * signal snapshot by mode, presence and richness score, and records why in a diagnostics object.
 * All text, the true and false words and the number formats come from the resources, so the output
 * changes when they do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using Contracts;
using Trading;
using TradingPlatform.BusinessLayer;
using Strings = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Read only for the runtime state written into diagnostics.
        /// </summary>
        private readonly OrderMarker runtimeEngine;

        /// <summary>
        /// Columns are positional and must stay in step with the header text, so a column added,
        /// removed or moved here needs the same change in the header resource. Numbers use the
        /// invariant culture so the decimal separator is always a dot. A culture that writes 1,5
        /// would otherwise split one value across two comma-separated fields.
        /// </summary>
        internal static string SerializeRuleEvaluationsToCsvCore(IEnumerable<RuleEvaluation> results, bool includeHeader = true)
        {
            // One builder collects the header and every row, and text is produced only at the end.
            // Memory therefore grows with the whole export, and nothing is returned until every
            // row has been written.
            var builder = new System.Text.StringBuilder();

            // AppendLine uses the environment newline, so the header and every row end with the
            // same line terminator.
            if (includeHeader)
                builder.AppendLine(Strings.BacktestCsvHeader());

            // A null sequence yields only the header line, or an empty string when the header is
            // turned off.
            if (results == null)
                return builder.ToString();

            // The sequence is enumerated once, here, so a lazily built sequence does its work
            // during serialization. If any field conversion or escape call throws, the exception
            // leaves the method and no partial text is returned. Each valid entry yields exactly
            // one line: the first Append chain writes the leading columns, and the second
            // continues the same line and closes it.
            foreach (var result in results)
            {
                // The null-conditional read lets a null entry reach the skip below instead of
                // throwing.
                var feature = result?.Feature;
                // Entries that are null or carry no feature snapshot are skipped without a row, so
                // the row count can be lower than the input count.
                if (result == null || feature == null)
                    continue;

                // Text fields pass through the CSV escape helper. Booleans become the resource
                // true and false words. Enum-like kinds and the rule are appended through their
                // default string form without escaping.
                builder.Append(Strings.BacktestCsvRowPrefix())
                    .Append(',')
                    .Append(feature.Timestamp.ToString(Strings.BacktestCsvTimestampFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Symbol))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label01))
                    .Append(',')
                    .Append(feature.Flag01 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Value01.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value02.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label02))
                    .Append(',')
                    .Append(feature.Flag02 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label03))
                    .Append(',')
                    .Append(feature.Flag03 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label04))
                    .Append(',')
                    .Append(result.Rule)
                    .Append(',')
                    .Append(result.Kind01)
                    .Append(',')
                    .Append(result.Kind02)
                    .Append(',')
                    .Append(EscapeBacktestCsv(result.Label01))
                    .Append(',')
                    .Append(feature.Kind01)
                    .Append(',')
                    .Append(feature.Kind02)
                    .Append(',')
                    .Append(result.Flag01 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag02 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag03 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag04 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag05 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag06 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(EscapeBacktestCsv(result.Label02))
                    .Append(',')
                    .Append(result.Kind03)
                    .Append(',')
                    .Append(result.Value01.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value02.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value03.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value04.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value05.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value06.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value07.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value08.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value09.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value10.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Kind03)
                    .Append(',')
                    .Append(feature.Kind04)
                    .Append(',')
                    .Append(feature.Value03.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value04)
                    .Append(',')
                    .Append(feature.Value05.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value06.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Flag04 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label05))
                    .Append(',')
                    .Append(feature.Value07.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Kind05)
                    .Append(',')
                    .Append(feature.Kind06)
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label06))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label07))
                    .Append(',')
                    .Append(feature.Flag05 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag06 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag07 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag08 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Value08.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value09.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value10.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value11.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value12.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value13.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Flag09 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag10 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag11 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag12 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag13 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag14 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag15 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag16 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Value11.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value12.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value13.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Value14.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(result.Label03))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label08))
                    .Append(',')
                    .Append(feature.Flag17 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag18 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Value14.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value15.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value16.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value17.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value18.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value19.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value20.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value21.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value22.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value23.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label09))
                    .Append(',')
                    .Append(feature.Value24.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value25.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value26.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value27.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value28.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value29.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value30.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value31.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value32.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value33.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value34.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value35.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label10))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label11))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label12))
                    .Append(',')
                    .Append(feature.Value36.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value37.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value38.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value39.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value40.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value41.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Flag19 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',');

                // The row continues in a second Append chain. The chain above already ends with a
                // separator, so none is written before this value.
                double eligibilityBuy = feature.Value42;
                // From here on, many numbers use format strings taken from the resources, with
                // decimal, short, wide and precise variants chosen per column. Editing one of
                // those resources changes the precision of every column that uses it. Columns
                // without a format string use the default invariant form. The row closes with the
                // escaped Label13, or the default symbol name resource when Label13 is null,
                // followed by the line terminator.
                builder.Append(eligibilityBuy.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value43.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(result.Flag07 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag08 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Flag09 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(result.Value15.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value44.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value45.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value46.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value47.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value48.ToString(Strings.BacktestCsvShortDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value49.ToString(Strings.BacktestCsvShortDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value50.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value51.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Flag20 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Flag21 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue())
                    .Append(',')
                    .Append(feature.Value52.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value53.ToString(Strings.BacktestCsvWideDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value54.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value55.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value56.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value57.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value58.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value59.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value60.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value61.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value62.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value63.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value64.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value65.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value66.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value67.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value68.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value69.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value70.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value71.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value72.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value73.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value74.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value75.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value76.ToString(Strings.BacktestCsvDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value77.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value78.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value79.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value80.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value81.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value82.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value83.ToString(Strings.BacktestCsvWideDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value84.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value85.ToString(Strings.BacktestCsvShortDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value86.ToString(Strings.BacktestCsvShortDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value87.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value88.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value89.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value90.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value91.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value92.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value93.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value94.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value95.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value96.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value97.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value98.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value99.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value100.ToString(Strings.BacktestCsvShortDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value101.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value102.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value103.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value104.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value105.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value106.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value107.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value108.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value109.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value110.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value111.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value112.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value113.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value114.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value115.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value116.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value117.ToString(Strings.BacktestCsvPreciseDecimalFormat(), CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value118.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value119.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value120.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value121.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value122.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value123.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(feature.Value124.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(EscapeBacktestCsv(feature.Label13 ?? Strings.DefaultSymbolName()))
                    .AppendLine();
            }

            // With the header on and no usable entries, the result is the header line alone. With
            // the header off it is an empty string.
            return builder.ToString();
        }

        /// <summary>
        /// Formats the best-scoring rule for the current state using the invariant culture. Sixteen
        /// arguments are passed, so the template may use placeholders 0 to 15 in this order; any
        /// higher index throws a FormatException.
        /// </summary>
        internal string BuildBacktestEvaluationSummary(bool preferLivePreview = false, bool newsBlocked = false)
        {
            // Both flags are passed through unchanged. Which rule counts as best, and whether news
            // blocking applies, is decided entirely by that call; this method only formats its
            // answer.
            var result = EvaluateBestBacktestRuleForCurrent(preferLivePreview, newsBlocked);
            // Also covers a result that came back without a feature snapshot, which the summary
            // needs for its last six arguments.
            if (result == null || result.Feature == null)
                return Strings.BacktestSummaryReadyToEvaluateMessage();

            // The snapshot is read once into a local, so all six feature arguments below come from
            // the same object.
            var feature = result.Feature;

            // Argument order is the contract with the template. Index 0 is the rule, 1 to 9 come
            // from the evaluation and 10 to 15 from its snapshot, ending with the symbol at 15.
            // The three flags use the same true and false words as the CSV, so summary and export
            // agree. A null argument, such as a null label or symbol, is formatted as empty text
            // rather than throwing. Numbers follow any format specifier in the template, under the
            // invariant culture.
            return string.Format(
                CultureInfo.InvariantCulture,
                Strings.BacktestSummaryFormatTemplate(),
                result.Rule,
                result.Kind01,
                result.Kind02,
                result.Label01,
                result.Kind03,
                result.Value01,
                result.Flag02 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue(),
                result.Flag03 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue(),
                result.Flag04 ? Strings.BacktestCsvTrueValue() : Strings.BacktestCsvFalseValue(),
                result.Value05,
                feature.Kind03,
                feature.Kind04,
                feature.Value04,
                feature.Kind05,
                feature.Kind06,
                feature.Symbol);
        }

        /// <summary>
        /// Always returns four evaluations, one per rule, in the fixed order First, Second, Third,
        /// Fourth. Each evaluation is made against the same snapshot.
        /// </summary>
        private IReadOnlyList<RuleEvaluation> BuildAllRuleEvaluations(TradeFeatureSnapshot feature)
        {
            // Each call evaluates one rule on its own against the same snapshot. The array is
            // returned directly as the read-only list, with L1 at index 0, L2 at 1, S1 at 2 and S2
            // at 3, so callers that index by position depend on this order.
            return new[]
            {
                EvaluateBacktestRule(feature, RuleId.L1),
                EvaluateBacktestRule(feature, RuleId.L2),
                EvaluateBacktestRule(feature, RuleId.S1),
                EvaluateBacktestRule(feature, RuleId.S2)
            };
        }

        /// <summary>
        /// Chooses which snapshot a backtest reads and explains the choice. When live preview is
        /// preferred, the preview wins if there is no signal snapshot, or if its richness score
        /// beats the signal's by at least two; otherwise the signal snapshot is used. In the
        /// default mode a signal snapshot always wins, and the preview is used only when no signal
        /// snapshot exists. Returns true whenever a snapshot was chosen. Example: a preview score
        /// of 7 against a signal score of 5 meets 5 plus 2 and takes the preview; 6 against 5 falls
        /// short and takes the signal.
        /// </summary>
        private bool TryResolveBacktestSourceSnapshot(bool preferLivePreview, out IndicatorState snapshot, out string symbolName, out double tickSize, out BacktestDiagnostics diagnostics)
        {
            // Every out value is assigned before any branch, so each return path, including the
            // failing one, leaves them defined. Symbol name and tick size are resolved whatever
            // the outcome.
            snapshot = null;
            // A new diagnostics object on each call means no reason, label or score from an
            // earlier call carries over into this one.
            diagnostics = new BacktestDiagnostics();
            // Read from the indicator itself rather than from a snapshot, so it does not change
            // with the source picked below.
            symbolName = ResolveBacktestSymbolName();
            // Computed before any choice is made, so the tick size cannot depend on which snapshot
            // wins.
            tickSize = ResolveBacktestTickSize();

            // Read once into a local, so every check and the returned snapshot refer to the same
            // preview object, even if the engine's order changes during the call.
            var previewSnapshot = previewEngine.Order;
            // Takes the signal entry with the highest value of the cached selector. The count
            // check skips sorting an empty collection, which would otherwise give null anyway.
            // Ties resolve to the first entry in the collection's enumeration order, because the
            // ordering is stable.
            var signalSnapshot = signalEngine.OrdersById.Count > 0
                ? signalEngine.OrdersById.Values.OrderByDescending(DelegateCache.Instance.OrderCountValue4).FirstOrDefault()
                : null;
            // The runtime state feeds only the diagnostics text below and plays no part in
            // choosing a snapshot.
            var runtimeSnapshot = runtimeEngine.Kind;

            // Both scores are computed even when a snapshot is null. The comparison below uses
            // them only when both snapshots exist, and diagnostics replace an absent snapshot's
            // score with the sentinel.
            int previewRichness = ComputeBacktestSnapshotRichnessScore(previewSnapshot);
            // The signal score is compared with the preview score only in the preferred-preview
            // mode. In the default mode it is recorded and never compared.
            int signalRichness = ComputeBacktestSnapshotRichnessScore(signalSnapshot);
            // Stored for diagnostics only. The branches below test the snapshot itself, which
            // gives the same answer.
            bool hasPreviewSnapshot = previewSnapshot != null;
            // The anchor holds only when the preview engine has an open time, the preview snapshot
            // has a set time, and that time is not later than the open time. It is recorded in
            // diagnostics only and does not affect which snapshot is chosen.
            bool runtimeHasPreviewAnchor = previewEngine.OpenedAt > DateTime.MinValue &&
                                          previewSnapshot != null &&
                                          previewSnapshot.SnapshotTime != DateTime.MinValue &&
                                          previewSnapshot.SnapshotTime <= previewEngine.OpenedAt;

            // Recording the requested mode lets a reader of the diagnostics tell a preferred
            // preview that lost on richness from a default run that never compared the scores.
            diagnostics.PreferLivePreview = preferLivePreview;
            // Present means only non-null. A preview with a low richness score still counts as
            // present here.
            diagnostics.HasPreviewSnapshot = hasPreviewSnapshot;
            // int.MinValue marks an absent snapshot, so diagnostics never report the score
            // computed for a null snapshot as if it were real.
            diagnostics.PreviewRichness = hasPreviewSnapshot ? previewRichness : int.MinValue;
            // With no signal orders, the count check above yields null, and this field holds
            // int.MinValue rather than the score computed for null.
            diagnostics.SignalRichness = signalSnapshot != null ? signalRichness : int.MinValue;
            // A blank runtime label falls back to the stage name, so the runtime state text is
            // never blank just because the label is.
            diagnostics.RuntimeState = string.IsNullOrWhiteSpace(runtimeSnapshot.Label) ? runtimeSnapshot.Stage.ToString() : runtimeSnapshot.Label;
            // The anchor flag is copied as is. The comment field below is filled from the same
            // flag, so the two always agree.
            diagnostics.RuntimeHasPreviewAnchor = runtimeHasPreviewAnchor;
            // The anchor comment is filled only when the anchor holds, and is never null.
            diagnostics.PreviewAnchorComment = runtimeHasPreviewAnchor ? (previewEngine.Comment ?? string.Empty) : string.Empty;

            // Only this mode compares richness scores. The default path below never looks at them.
            if (preferLivePreview)
            {
                // With no preview, only the reason is set here. The signal snapshot, if any, is
                // taken below as a fallback.
                if (previewSnapshot == null)
                {
                    // No snapshot is assigned here. If a signal snapshot exists, it is taken below
                    // and this reason is kept, so the diagnostics say the preview was missing
                    // rather than that the signal was chosen.
                    diagnostics.Reason = Strings.BacktestExportEligibilityMissingPreviewMessage();
                }
                else if (signalSnapshot == null)
                {
                    // With no signal snapshot to compare against, the preview is taken regardless
                    // of its richness.
                    diagnostics.Reason = Strings.BacktestExportEligibilityConservativePreviewMessage();
                    snapshot = previewSnapshot;
                    // This label is shared by both branches in this mode that accept the preview.
                    // Only the reason text tells the no-signal case apart from the richer-preview
                    // case.
                    diagnostics.Text = Strings.BacktestSourceLabelPreview();
                    // Returning here skips the richness comparison entirely, so when no signal
                    // snapshot exists a preview is accepted whatever its score.
                    return true;
                }
                else if (previewRichness >= signalRichness + 2)
                {
                    // The preview must score at least two above the signal. With a signal score of
                    // 5, a preview scoring 7 passes and 6 does not, so equal scores never favor
                    // the preview. The two scores fill placeholders 0 and 1 of the resource text,
                    // preview first.
                    diagnostics.Reason = string.Format(CultureInfo.InvariantCulture, Strings.BacktestSourcePreviewRichAccepted(), previewRichness, signalRichness);
                    snapshot = previewSnapshot;
                    diagnostics.Text = Strings.BacktestSourceLabelPreview();
                    // Returning here ends the method before the default-mode signal branch, so the
                    // signal snapshot is not considered further.
                    return true;
                }
                else
                {
                    // Example: a preview score of 6 against a signal score of 5 lands here,
                    // because 6 is below 5 plus 2. The message records both scores, preview first,
                    // and selection continues with the signal snapshot.
                    diagnostics.Reason = string.Format(CultureInfo.InvariantCulture, Strings.BacktestSourcePreviewRichnessShortfall(), previewRichness, signalRichness);
                }

                // Reached after the missing-preview or shortfall branches. The reason already set
                // there is kept and only the label changes. If the signal snapshot is also absent,
                // control falls through, and the last branch replaces the reason with the none
                // message.
                if (signalSnapshot != null)
                {
                    // The signal snapshot is used here regardless of its own score.
                    snapshot = signalSnapshot;
                    // The fallback label, rather than the plain signal label, marks that a preview
                    // was wanted but not used.
                    diagnostics.Text = Strings.BacktestSourceLabelSignalFallback();
                    // Returning here keeps the preferred-mode reason intact. Without this return,
                    // the branch below would be reached with a signal snapshot present.
                    return true;
                }
            }

            // In the default mode a present signal snapshot is chosen without looking at either
            // richness score, even when the preview scores higher.
            if (signalSnapshot != null)
            {
                // In the default mode this always records the default signal reason.
                diagnostics.Reason = preferLivePreview ? diagnostics.Reason ?? Strings.BacktestSourceSelectedSignal() : Strings.BacktestSourceSelectedSignalDefault();
                snapshot = signalSnapshot;
                // This plain signal label is what separates a default-mode choice from the
                // fallback label used in the preferred mode.
                diagnostics.Text = Strings.BacktestSourceLabelSignalSnapshot();
                // Success here leaves any preview unused. Its presence and score remain visible
                // only in the diagnostics.
                return true;
            }

            // Reached only when live preview is not preferred, because a preferred, present
            // preview has already returned above whenever no signal snapshot exists.
            if (previewSnapshot != null)
            {
                // The preview is taken with no richness check, since there is no signal snapshot
                // to compare it against.
                diagnostics.Reason = Strings.BacktestSourceSelectedPreview();
                snapshot = previewSnapshot;
                // A separate fallback label marks a preview used only because no signal snapshot
                // existed, distinct from the label a preferred preview receives.
                diagnostics.Text = Strings.BacktestSourceLabelPreviewFallback();
                return true;
            }

            // On failure the snapshot stays null and the label is empty, while the reason still
            // explains the outcome.
            diagnostics.Reason = Strings.BacktestSourceSelectedNone();
            // Empty rather than null, so readers of the diagnostics always get a string for the
            // label.
            diagnostics.Text = string.Empty;
            // This is the only failure path. It is reached exactly when neither a preview nor a
            // signal snapshot exists, in either mode.
            return false;
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no symbol or its name is blank.
        /// </summary>
        private string ResolveBacktestSymbolName()
        {
            // Symbol is checked before Name so a missing symbol does not throw. A name made only
            // of whitespace counts as blank, so a name of two spaces yields an empty string.
            return Symbol != null && !string.IsNullOrWhiteSpace(Symbol.Name) ? Symbol.Name : string.Empty;
        }
    }
}
