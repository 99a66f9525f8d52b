/*
 * Holds the fixed text used when backtest results and signals are written out: number and boolean
 * cell formats, CSV quoting, the trade id pattern, reason and direction labels, and directory and
 * mode names. Most values come from nameof, so each constant's text is its own identifier, and
 * renaming a constant changes what is written.
 */
namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// None is the first member, so it is the default value (0) of any unset field of this
        /// type.
        /// </summary>
        public enum BacktestRuleTable { None, RuleA, RuleB, RuleBPlus, RuleC }

        /// <summary>Cell formats of the realtime signal CSV; numbers are written with the invariant culture.</summary>
        private static class BacktestCsvColumns
        {
            /// <summary>
            /// These are standard .NET numeric formats. For 1234.5678, F2 gives "1234.57" and F4
            /// gives "1234.5678". G6 keeps six significant digits, so 0.0123456789 gives
            /// "0.0123457".
            /// </summary>
            internal const string DecimalPriceFormat = "F2", DecimalLossFormat = "F4", DecimalLambdaFormat = "G6", DecimalStdFormat = "G", ProbFormat = "F4";
            internal const string BoolTrue = "1", BoolFalse = "0";
            // An empty cell stands for a missing value.
            internal const string ProbFallback = "", SentinelStringFallback = "";
            // One comma per column of the micro-metrics block (13), which the writer trims by one.
            internal static readonly string StepOverfittingEmptyCommas = new string(',', 13);
        }

        private static class IvbCsvSchema
        {
            internal const string HeaderLine = nameof(HeaderLine);
        }

        private static class BacktestDir
        {
            /// <summary>
            /// A quote inside a quoted CSV cell is written as two quotes, so a"b is stored as
            /// "a""b" inside the surrounding quotes.
            /// </summary>
            internal const string CsvEscapeQuote = "\"", CsvDoubledQuote = "\"\"";
            /// <summary>
            /// The o specifier writes a DateTime in round-trip ISO 8601 form. The trade id joins
            /// that stamp and three more values with '|'.
            /// </summary>
            internal const string CsvTimestampFormat = "o", TradeIdFormat = "{0:o}|{1}|{2}|{3}";
            internal const string IvbReasonNotEvaluated = nameof(IvbReasonNotEvaluated), IvbReasonDisabled = nameof(IvbReasonDisabled),
                IvbReasonOutsideRth = nameof(IvbReasonOutsideRth), IvbReasonFridayExcluded = nameof(IvbReasonFridayExcluded),
                IvbReasonCooldown = nameof(IvbReasonCooldown), IvbReasonWindowNotReady = nameof(IvbReasonWindowNotReady),
                IvbReasonWindowNotClosed = nameof(IvbReasonWindowNotClosed), IvbReasonNoBreakUp = nameof(IvbReasonNoBreakUp),
                IvbReasonNoBreakDown = nameof(IvbReasonNoBreakDown), IvbReasonStopInvalidLong = nameof(IvbReasonStopInvalidLong),
                IvbReasonStopInvalidShort = nameof(IvbReasonStopInvalidShort), IvbReasonTargetInvalid = nameof(IvbReasonTargetInvalid),
                IvbDirSuffixUp = nameof(IvbDirSuffixUp), IvbDirSuffixDown = nameof(IvbDirSuffixDown);
            internal const string UserProfileDocumentsRoot = nameof(UserProfileDocumentsRoot), PrimaryRepoDirName = nameof(PrimaryRepoDirName),
                TickTrueCsvDirName = nameof(TickTrueCsvDirName), RepoDirEnvVar = nameof(RepoDirEnvVar);
            internal const string SameBarOptimismNone = nameof(SameBarOptimismNone), SameBarConservativeOptimism = nameof(SameBarConservativeOptimism),
                SameBarDropMode = nameof(SameBarDropMode);
            // The trade history reads the long side back by comparing with LongSideName.
            internal static readonly string LongDirectionLabel = Resources.TextResources.LongSideName();
            /// <summary>
            /// Unlike the long label, this one comes from nameof rather than the resources, so the
            /// two direction labels do not share a source.
            /// </summary>
            internal const string ShortDirectionLabel = nameof(ShortDirectionLabel);
        }
    }
}
