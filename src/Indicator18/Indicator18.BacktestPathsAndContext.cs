/*
 * Builds the file paths for backtest CSV exports in one folder under the user's desktop, and turns
 * indicator snapshots into the levels, enum states and scores that those exports record. The path
 * resolvers build each name from a sanitized symbol, a scope token and an optional session stamp.
 * All of them except the mode path store their result in a field, so later calls reuse the same
 * file. The session stamp is created once and shared, so every stamped file from one run carries
 * the same suffix. Static helpers derive value-area levels, Dev15m direction, progress and state,
 * LVN type and entry location from an `IndicatorState`, falling back step by step when fields are
 * zero or blank. Other members append rule evaluations to a CSV, run a replay that writes a proof
 * text file, and build a microstructure snapshot from tape and book data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text.Json;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Recomputed on each access from the profile folder, giving Desktop\cs_exp\data_dev_ideas;
        /// every resolver below writes into this folder.
        /// </summary>
        internal static string BacktestExportRootDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Desktop", "cs_exp", "data_dev_ideas");

        /// <summary>
        /// Not cached, so each call rebuilds the name. With stamping on, repeated calls still agree
        /// because the stamp itself is cached. Example: symbol "ES/MES", scope 0, recordMode 1, no
        /// stamp gives backtest_results_ES_MES_all_plusdetails.csv.
        /// </summary>
        private string ResolveBacktestModePath(int recordMode)
        {
            string root = BacktestExportRootDir;
            // Creating the folder here means any writer given this path can open it; the call does
            // nothing if the folder already exists.
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            // Sanitizing returns empty for a null or blank name, and also for a name made only of
            // separators ("///" becomes "___", then trims to ""), so a fixed token keeps the file
            // name well formed.
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            // Only scope mode 0 means all history; every other value produces the premerge_only
            // token.
            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            // recordMode 1 and 0 get their own suffixes; any other value, negative ones included,
            // falls to "all".
            string modeSuffix = recordMode switch
            {
                1 => "plusdetails",
                0 => "triggeronly",
                _ => "all"
            };

            // InvariantCulture keeps the name independent of the machine's locale.
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture, "backtest_results_{0}_{1}_{2}_{3}.csv", symbol, scope, modeSuffix, ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture, "backtest_results_{0}_{1}_{2}.csv", symbol, scope, modeSuffix);

            return Path.Combine(root, filename);
        }

        /// <summary>
        /// Once set, the stored path is returned as is. Later changes to the symbol, scope or
        /// stamping flag have no effect until the field is blank again.
        /// </summary>
        private string ResolveBacktestTriggeredTradesPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedTriggeredTradesPath))
            {
                return backtestResolvedTriggeredTradesPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}_{2}.csv", symbol, scope, ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}.csv", symbol, scope);

            // Storing the path here keeps every append in this session aimed at one file.
            backtestResolvedTriggeredTradesPath = Path.Combine(root, filename);
            return backtestResolvedTriggeredTradesPath;
        }

        /// <summary>
        /// Same naming as the trades file with a _summary suffix, so the two sort side by side; the
        /// result is stored in its own field.
        /// </summary>
        private string ResolveBacktestTriggeredSummaryPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedTriggeredSummaryPath))
            {
                return backtestResolvedTriggeredSummaryPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}_{2}_summary.csv", symbol, scope, ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}_summary.csv", symbol, scope);

            backtestResolvedTriggeredSummaryPath = Path.Combine(root, filename);
            return backtestResolvedTriggeredSummaryPath;
        }

        /// <summary>
        /// Uses the trades name with a _by_day suffix, cached separately from the other two trades
        /// files.
        /// </summary>
        private string ResolveBacktestTriggeredDailySummaryPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedTriggeredDailySummaryPath))
            {
                return backtestResolvedTriggeredDailySummaryPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}_{2}_by_day.csv", symbol, scope, ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture, "backtest_triggered_trades_{0}_{1}_by_day.csv", symbol, scope);

            backtestResolvedTriggeredDailySummaryPath = Path.Combine(root, filename);
            return backtestResolvedTriggeredDailySummaryPath;
        }

        /// <summary>
        /// Same cached pattern with the profitability_veto_audit prefix; the stamp, when present,
        /// sits between scope and extension.
        /// </summary>
        private string ResolveBacktestProfitabilityVetoAuditPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedProfitabilityVetoAuditPath))
            {
                return backtestResolvedProfitabilityVetoAuditPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_audit_{0}_{1}_{2}.csv",
                    symbol,
                    scope,
                    ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_audit_{0}_{1}.csv",
                    symbol,
                    scope);

            backtestResolvedProfitabilityVetoAuditPath = Path.Combine(root, filename);
            return backtestResolvedProfitabilityVetoAuditPath;
        }

        /// <summary>
        /// Shares the audit prefix and adds _day_rule_summary after the optional stamp, so the
        /// audit and its summary stay paired by name.
        /// </summary>
        private string ResolveBacktestProfitabilityVetoSummaryPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedProfitabilityVetoSummaryPath))
            {
                return backtestResolvedProfitabilityVetoSummaryPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_audit_{0}_{1}_{2}_day_rule_summary.csv",
                    symbol,
                    scope,
                    ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_audit_{0}_{1}_day_rule_summary.csv",
                    symbol,
                    scope);

            backtestResolvedProfitabilityVetoSummaryPath = Path.Combine(root, filename);
            return backtestResolvedProfitabilityVetoSummaryPath;
        }

        /// <summary>
        /// Same cached pattern for the veto tag summary file.
        /// </summary>
        private string ResolveBacktestProfitabilityVetoTagSummaryPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedProfitabilityVetoTagSummaryPath))
            {
                return backtestResolvedProfitabilityVetoTagSummaryPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_tag_summary_{0}_{1}_{2}.csv",
                    symbol,
                    scope,
                    ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture,
                    "profitability_veto_tag_summary_{0}_{1}.csv",
                    symbol,
                    scope);

            backtestResolvedProfitabilityVetoTagSummaryPath = Path.Combine(root, filename);
            return backtestResolvedProfitabilityVetoTagSummaryPath;
        }

        /// <summary>
        /// The file prefix is directional_outcome_probabilistic_fusion, even though the method and
        /// cache field use the decision-matrix name. Anything that looks for the file on disk must
        /// use the prefix.
        /// </summary>
        private string ResolveBacktestProfitabilityDecisionMatrixPath()
        {
            if (!string.IsNullOrWhiteSpace(backtestResolvedProfitabilityDecisionMatrixPath))
            {
                return backtestResolvedProfitabilityDecisionMatrixPath;
            }

            string root = BacktestExportRootDir;
            Directory.CreateDirectory(root);

            string symbol = SanitizeBacktestFileToken(ResolveBacktestSymbolName());
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = "symbol";
            }

            string scope = BacktestExportScopeMode == 0 ? "all" : "premerge_only";
            string filename = BacktestExportAppendSessionStamp
                ? string.Format(CultureInfo.InvariantCulture,
                    "directional_outcome_probabilistic_fusion_{0}_{1}_{2}.csv",
                    symbol,
                    scope,
                    ResolveBacktestSessionStamp())
                : string.Format(CultureInfo.InvariantCulture,
                    "directional_outcome_probabilistic_fusion_{0}_{1}.csv",
                    symbol,
                    scope);

            backtestResolvedProfitabilityDecisionMatrixPath = Path.Combine(root, filename);
            return backtestResolvedProfitabilityDecisionMatrixPath;
        }

        /// <summary>
        /// Created lazily on first need from local time (not UTC) at one-second resolution, then
        /// reused. That way every stamped file name in the run ends with the same 15-character
        /// yyyyMMdd_HHmmss token.
        /// </summary>
        private string ResolveBacktestSessionStamp()
        {
            if (!string.IsNullOrWhiteSpace(backtestSessionStamp))
            {
                return backtestSessionStamp;
            }

            backtestSessionStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return backtestSessionStamp;
        }

        private static string SanitizeBacktestFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            return sb.ToString().Trim('_');
        }

        /// <summary>
        /// Produces the one-line export status shown to the user.
        /// </summary>
        internal string BuildBacktestAutoExportStatusText()
        {
            // The PYS2 check comes first, so that mode reports disabled even when CSV auto-export
            // is switched on.
            if (PyS2OverlayEnabled)
            {
                return "Export Disabled (PYS2 decision-only mode)";
            }

            if (!EnableBacktestCsvAutoExport)
            {
                return "Export Disabled";
            }

            string scopeLabel = BacktestExportScopeMode == 0
                ? "All History"
                : "Premerge Only";
            // Mirrors the recordMode mapping in ResolveBacktestModePath: 1 and 0 have labels, and
            // every other value reads as All Rows.
            string modeLabel = BacktestExportRecordMode == 1
                ? "Triggered + Details"
                : BacktestExportRecordMode == 0
                    ? "Triggered Only"
                    : "All Rows";
            // Shows "(pending)" until the primary export path has been resolved and stored.
            string primaryFile = string.IsNullOrWhiteSpace(backtestResolvedExportPath)
                ? "(pending)"
                : Path.GetFileName(backtestResolvedExportPath);
            string companionFile = BacktestExportCompanionModeCsv
                ? (string.IsNullOrWhiteSpace(backtestResolvedCompanionPath)
                    ? "(pending)"
                    : Path.GetFileName(backtestResolvedCompanionPath))
                : "(disabled)";

            return string.Format(
                CultureInfo.InvariantCulture,
                "Export: {0} | Rows: {1} | Pending snapshots {2} | Companion {3} | {4}",
                scopeLabel,
                modeLabel,
                backtestPendingAutoExportRows.Count,
                backtestPendingCompanionRows.Count,
                primaryFile,
                companionFile);
        }

        /// <summary>
        /// Appends one CSV block per call. A blank path, a null sequence, or a sequence with only
        /// null entries writes nothing and creates no file or folder.
        /// </summary>
        internal static void AppendRuleEvaluationsToCsv(
            string path,
            IEnumerable<global::Contracts.RuleEvaluation> results)
        {
            if (string.IsNullOrWhiteSpace(path) || results == null)
            {
                return;
            }

            // Nulls are dropped and the sequence is materialized once, so a lazy source is
            // enumerated a single time.
            var rows = results.Where(row => row != null).ToList();
            if (rows.Count <= 0)
            {
                return;
            }

            // A bare file name has no directory part, so the folder step is skipped and the
            // relative path is used as given.
            string dir = Path.GetDirectoryName(path) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A header goes out only for a missing or zero-length file, so repeated appends build
            // one table with one header row.
            bool writeHeader = !File.Exists(path)
                || new FileInfo(path).Length <= 0L;

            string csv = SerializeRuleEvaluationsToCsvCore(rows, writeHeader);
            if (string.IsNullOrEmpty(csv))
            {
                return;
            }

            // Append mode writes at the end. ReadWrite sharing lets other readers and writers keep
            // the file open meanwhile. StreamWriter emits the UTF-8 BOM only when the stream
            // starts at position 0, so the BOM appears once, at the top of a new file.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
            {
                writer.Write(csv);
            }
        }

        /// <summary>
        /// True when the row and its fwx() value are non-null, and either n() is true, or m()
        /// equals "direction_election" exactly (case-sensitive ordinal) with N() true and M() not
        /// blank.
        /// </summary>
        private static bool IsProfitabilityVetoAuditCandidate(global::Contracts.RuleEvaluation row)
        {
            return row != null
                && row.fwx() != null
                && (row.n()
                    || (string.Equals(row.m(), "direction_election", StringComparison.Ordinal)
                        && row.N()
                        && !string.IsNullOrWhiteSpace(row.M())));
        }

        /// <summary>
        /// Returns the all-false marker when replay mode is off, history is null or empty, or no
        /// bar falls in the window. Otherwise it writes a proof text file and returns a marker with
        /// success, event count, mismatch count, proof path and hash.
        /// </summary>
        public MarkerInfo TryRunDeterministicReplay(
            HistoricalData hist,
            DateTime fromUtc,
            DateTime toUtc,
            string symbolName)
        {
            var fail = new MarkerInfo(false, 0, 0, string.Empty, string.Empty);

            if (!DeterministicReplayMode)
            {
                return fail;
            }

            if (hist == null || hist.Count == 0)
            {
                return fail;
            }

            int histCount = hist.Count;
            var events = new List<PriceSample>(histCount);
            // History is read from the beginning, so events keep chronological order. Items that
            // are not bars are skipped.
            for (int index = 0; index < histCount; index++)
            {
                var bar = hist[index, SeekOriginHistory.Begin] as HistoryItemBar;
                if (bar == null)
                {
                    continue;
                }
                DateTime barTime = bar.TimeLeft;
                // Both window ends are inclusive. TimeLeft is compared with fromUtc and toUtc
                // directly, so the caller must pass the same DateTime kind as the history.
                if (barTime >= fromUtc && barTime <= toUtc)
                {
                    events.Add(new PriceSample(barTime, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume));
                }
            }

            if (events.Count == 0)
            {
                return fail;
            }

            int mismatchCount = 0;
            var ids = new List<string>();

            // Writes to the same desktop folder as the CSV exports.
            Directory.CreateDirectory(BacktestExportDir);
            // This run stamp comes from its own clock read, not from the cached session stamp, so
            // proof files are named apart from the CSV exports.
            string runStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // A symbol that sanitizes to empty yields a file name starting with "_replay_proof_".
            string proofPath = Path.Combine(BacktestExportDir, $"{SanitizeBacktestFileToken(symbolName)}_replay_proof_{runStamp}.txt");

            var sb = new StringBuilder();
            sb.AppendLine("DOM replay-harness proof");
            sb.AppendFormat(
                CultureInfo.InvariantCulture,
                "Symbol={0} EventsReplayed={1} Mismatches={2}\n",
                symbolName,
                events.Count,
                mismatchCount);
            // WriteAllText replaces any file of the same name, so two replays of one symbol within
            // the same second keep only the last proof.
            System.IO.File.WriteAllText(proofPath, sb.ToString());

            string hash = ComputeOrderedHash(ids);
            return new MarkerInfo(true, events.Count, mismatchCount, proofPath, hash);
        }

        /// <summary>
        /// Order-sensitive 64-bit hash over the id list. Each char is XORed in as its full 16-bit
        /// value, and a comma step after every id separates records, so ["ab","c"] and ["a","bc"]
        /// hash differently. An empty list returns the starting value, and a null id throws on
        /// s.Length.
        /// </summary>
        private static string ComputeOrderedHash(IReadOnlyList<string> ids)
        {
            // FNV-1a, deterministic.
            ulong hash = 14695981039346656037UL;
            foreach (var id in ids)
            {
                var s = id;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    hash ^= c;
                    // ulong multiplication wraps on overflow in the default unchecked context,
                    // which this hash depends on.
                    hash *= 1099511628211UL;
                }
                hash ^= (byte)','; // record separator
                hash *= 1099511628211UL;
            }
            // "X16" always gives 16 uppercase hex digits, zero-padded, so hashes compare as
            // fixed-width strings.
            return hash.ToString("X16");
        }

        /// <summary>
        /// Builds the same path as BacktestExportRootDir.
        /// </summary>
        private static string BacktestExportDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Desktop", "cs_exp", "data_dev_ideas");

        /// <summary>
        /// Prefers the current pattern's swing POC and falls back to the pending pattern. Only
        /// positive prices count. The result is 0 when the controller is null or neither pattern
        /// has one.
        /// </summary>
        internal double ResolveSwingPoc()
        {
            var compositeVp = compositeController?.CurrentPattern();
            if (compositeVp != null && compositeVp.SwingPoc > 0d)
            {
                return compositeVp.SwingPoc;
            }

            var legacyVp = compositeController?.PendingPattern();
            if (legacyVp != null && legacyVp.SwingPoc > 0d)
            {
                return legacyVp.SwingPoc;
            }

            return 0d;
        }

        /// <summary>
        /// Same current-then-pending order as the POC. With no positive VAH it returns the POC
        /// passed in, so resolve the POC first; the result may be 0 if that POC was 0.
        /// </summary>
        internal double ResolveSwingVah(double swingPoc)
        {
            var compositeVp = compositeController?.CurrentPattern();
            if (compositeVp != null && compositeVp.SwingVah > 0d)
            {
                return compositeVp.SwingVah;
            }

            var legacyVp = compositeController?.PendingPattern();
            if (legacyVp != null && legacyVp.SwingVah > 0d)
            {
                return legacyVp.SwingVah;
            }

            return swingPoc;
        }

        /// <summary>
        /// Mirror of ResolveSwingVah for the low edge; without a positive VAL the value area
        /// collapses onto the given POC.
        /// </summary>
        internal double ResolveSwingVal(double swingPoc)
        {
            var compositeVp = compositeController?.CurrentPattern();
            if (compositeVp != null && compositeVp.SwingVal > 0d)
            {
                return compositeVp.SwingVal;
            }

            var legacyVp = compositeController?.PendingPattern();
            if (legacyVp != null && legacyVp.SwingVal > 0d)
            {
                return legacyVp.SwingVal;
            }

            return swingPoc;
        }

        /// <summary>
        /// Takes the first positive value from swing POC, then low-volume cluster POC. If neither
        /// is positive it returns FallbackMidPrice, even when that price is zero.
        /// </summary>
        internal static double ResolveBacktestPoc(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return 0d;
            }

            if (s.SwingVP_POC > 0d)
            {
                return s.SwingVP_POC;
            }

            if (s.LowVolumeClusterPocPrice > 0d)
            {
                return s.LowVolumeClusterPocPrice;
            }

            return s.FallbackMidPrice;
        }

        /// <summary>
        /// The fallback keeps VAH at or above the POC. Example: POC 100 with HvaUpperRange 0 gives
        /// 100, and with 102 gives 102.
        /// </summary>
        internal static double ResolveBacktestVah(global::App.Planning.IndicatorState s, double poc)
        {
            if (s == null)
            {
                return poc;
            }

            if (s.SwingVP_VAH > 0d)
            {
                return s.SwingVP_VAH;
            }

            return Math.Max(poc, s.HvaUpperRange);
        }

        /// <summary>
        /// The fallback takes the smaller of POC and HvaLowerRange. Example: POC 100 with lower
        /// range 98 gives 98, and with a lower range of 0 it gives 0.
        /// </summary>
        internal static double ResolveBacktestVal(global::App.Planning.IndicatorState s, double poc)
        {
            if (s == null)
            {
                return poc;
            }

            if (s.SwingVP_VAL > 0d)
            {
                return s.SwingVP_VAL;
            }

            return Math.Min(poc, s.HvaLowerRange);
        }

        /// <summary>
        /// Maps SignalBias.A to Bias.A and B to B; every other value, including future ones,
        /// becomes Bias.a.
        /// </summary>
        internal static global::Contracts.Bias ResolveBacktestBiasState(global::Model.SignalBias bias)
        {
            switch (bias)
            {
                case global::Model.SignalBias.A:
                    return global::Contracts.Bias.A;

                case global::Model.SignalBias.B:
                    return global::Contracts.Bias.B;

                default:
                    return global::Contracts.Bias.a;
            }
        }

        /// <summary>
        /// Combines direction and 0–6 progress into one state. Freeze mode applies when the cycle
        /// is complete, BoomState is nonzero, or the cycle text contains "F_SEG_T2_WAIT"
        /// (case-insensitive). In freeze mode only direction matters. Otherwise direction picks the
        /// pair of states and nearTarget picks within the pair. Example: direction 1, progress 3,
        /// extension 0.6 makes nearTarget true and gives Dev15mState.b.
        /// </summary>
        internal static global::Contracts.Dev15mState ResolveBacktestDev15mState(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return global::Contracts.Dev15mState.A;
            }

            int dir = ResolveBacktestDev15mDirection(s);
            int progress = ResolveBacktestDev15mProgress(s);
            bool freezeMode = s.Dev15mCycleComplete || s.BoomState != 0 || ContainsText(s.Dev15mCycleStateValue, "F_SEG_T2_WAIT");
            // Any one of three signals counts: the 2.8 cross flag, extension ratio ≥ 0.55, or
            // progress of at least 4 of 6.
            bool nearTarget = s.Dev15mReadyFor2Point8Cross || s.PriceExtensionRatio >= 0.55d || progress >= 4;

            if (freezeMode)
            {
                return dir > 0 ? global::Contracts.Dev15mState.c : dir < 0 ? global::Contracts.Dev15mState.D : global::Contracts.Dev15mState.A;
            }

            if (dir > 0)
            {
                return nearTarget ? global::Contracts.Dev15mState.b : global::Contracts.Dev15mState.a;
            }

            if (dir < 0)
            {
                return nearTarget ? global::Contracts.Dev15mState.C : global::Contracts.Dev15mState.B;
            }

            return global::Contracts.Dev15mState.A;
        }

        /// <summary>
        /// Returns -1, 0 or 1 from the first source that gives a direction: the sign of BoomState,
        /// then HoldState, then the text of the cycle state value, then the cycle state, then order
        /// flow.
        /// </summary>
        internal static int ResolveBacktestDev15mDirection(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return 0;
            }

            if (s.BoomState != 0)
            {
                return Math.Sign(s.BoomState);
            }

            if (s.HoldState != 0)
            {
                return Math.Sign(s.HoldState);
            }

            int direction = InferBacktestDirectionFromText(s.Dev15mCycleStateValue);
            if (direction != 0)
            {
                return direction;
            }

            direction = InferBacktestDirectionFromText(s.Dev15mCycleState);
            if (direction != 0)
            {
                return direction;
            }

            // Both flow checks must pass; an imbalance of exactly 0 can never reach the branch.
            // Example: imbalance -0.6 with big trades 0.4 gives -1, while imbalance -0.6 with big
            // trades 0.2 gives 0.
            if (Math.Abs(s.NetImbalance) >= 0.55d && Math.Abs(s.NetBigTrades) >= 0.35d)
            {
                return s.NetImbalance > 0d ? 1 : -1;
            }

            return 0;
        }

        /// <summary>
        /// Returns progress in [0,1]. An explicit stage fraction above BocpdPruneThreshold is used
        /// after clamping. Otherwise usedFallback is set and a ladder in sixths applies, matching
        /// the 0–6 scale of ResolveBacktestDev15mProgress. A null snapshot returns 0 with
        /// usedFallback false.
        /// </summary>
        internal static double ResolveBacktestDev15mProgress01(global::App.Planning.IndicatorState s, out bool usedFallback)
        {
            usedFallback = false;
            if (s == null)
            {
                return 0d;
            }

            // The clamp keeps out-of-range stage values inside [0,1] before the threshold test;
            // for example 1.4 becomes 1.
            double explicitProgress = Math.Max(0d, Math.Min(1d, s.Dev15mCycleStageProgress));
            if (explicitProgress > BocpdPruneThreshold)
            {
                return explicitProgress;
            }

            usedFallback = true;
            if (s.Dev15mCycleComplete || s.BoomState != 0)
            {
                return 1d;
            }

            if (s.Dev15mReadyFor2Point8Cross || s.PriceExtensionRatio >= 0.8d)
            {
                return 5d / 6d;
            }

            if (s.PriceExtensionRatio >= 0.62d)
            {
                return 2d / 3d;
            }

            // The bias ladder only applies when some direction is known; with no direction the
            // result is 0.
            int direction = ResolveBacktestDev15mDirection(s);
            if (direction != 0)
            {
                double bias = Math.Abs(s.NetImbalance);
                double big = Math.Abs(s.NetBigTrades);
                // The high step needs the flow bias at or above
                // PhaseTransitionBigTradeBiasThreshold and big trades of at least 0.5. The middle
                // step needs only one of its two looser thresholds.
                if (bias >= PhaseTransitionBigTradeBiasThreshold && big >= 0.5d)
                {
                    return 0.5d;
                }

                if (bias >= 0.45d || big >= 0.3d)
                {
                    return 1d / 3d;
                }

                return 1d / 6d;
            }

            return 0d;
        }

        /// <summary>
        /// Scales to sixths and rounds half away from zero. Example: 5/6 gives 5, 2/3 gives 4, 0.5
        /// gives 3, and an explicit 0.75 gives 4.5, then 5. The clamp bounds the result to 0–6.
        /// </summary>
        internal static int ResolveBacktestDev15mProgress(global::App.Planning.IndicatorState s)
        {
            double progress01 = ResolveBacktestDev15mProgress01(s, out _);
            return ClampInt((int)Math.Round(progress01 * 6d, MidpointRounding.AwayFromZero), 0, 6);
        }

        /// <summary>
        /// Follows the same branch order and thresholds as ResolveBacktestDev15mProgress01 and
        /// names the branch taken; change both together or the labels stop matching the values.
        /// </summary>
        internal static string ResolveBacktestDev15mProgressFallbackReason(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return "snapshot_null";
            }

            double explicitProgress = Math.Max(0d, Math.Min(1d, s.Dev15mCycleStageProgress));
            if (explicitProgress > BocpdPruneThreshold)
            {
                return "explicit_cycle_fraction";
            }

            if (s.Dev15mCycleComplete || s.BoomState != 0)
            {
                return "complete_state";
            }

            if (s.Dev15mReadyFor2Point8Cross || s.PriceExtensionRatio >= 0.8d)
            {
                return "target_proximity";
            }

            if (s.PriceExtensionRatio >= 0.62d)
            {
                return "mid_progress_extension";
            }

            int direction = ResolveBacktestDev15mDirection(s);
            if (direction != 0)
            {
                double bias = Math.Abs(s.NetImbalance);
                double big = Math.Abs(s.NetBigTrades);
                if (bias >= PhaseTransitionBigTradeBiasThreshold && big >= 0.5d)
                {
                    return "directional_bias_high";
                }

                if (bias >= 0.45d || big >= 0.3d)
                {
                    return "directional_bias_medium";
                }

                return "directional_bias_low";
            }

            return "no_progress_signal";
        }

        /// <summary>
        /// Null text fields become empty strings so the substring checks never see null. The bull
        /// check runs first, then bear, then neutral, so a "hole" match anywhere outranks "cliff"
        /// and "neut".
        /// </summary>
        internal static global::Contracts.LvnType ResolveBacktestLvnType(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return global::Contracts.LvnType.A;
            }

            string bull = s.LvnBullContextDetails ?? string.Empty;
            string bullCtx = s.LvnBullContext ?? string.Empty;
            string bear = s.LvnBearContextDetails ?? string.Empty;
            string bearCtx = s.LvnBearContext ?? string.Empty;
            string postUp = s.PostLvnStateProbabilityUp ?? string.Empty;
            string postDown = s.PostLvnStateProbabilityDown ?? string.Empty;
            string postLoc = s.PostLvnMoveLocationSummary ?? string.Empty;

            bool bullContext = s.LvnBullContextAvailable
                || ContainsText(bull, "available")
                || ContainsText(bullCtx, "hole")
                || ContainsText(bearCtx, "hole")
                || ContainsText(postUp, "hole")
                || ContainsText(postDown, "hole")
                || ContainsText(postLoc, "hole");
            bool bearContext = s.LvnBearContextAvailable
                || ContainsText(bull, "available")
                || ContainsText(bearCtx, "cliff")
                || ContainsText(postUp, "cliff")
                || ContainsText(postDown, "cliff")
                || ContainsText(postLoc, "cliff");
            // Neutral holds when the LVN score is positive and above its baseline, or when "neut"
            // appears in any of the seven text fields.
            bool neutralContext = (s.LvnScore > s.LvnScoreBaseline && s.LvnScore > 0d)
                || ContainsText(bull, "neut")
                || ContainsText(bullCtx, "neut")
                || ContainsText(bear, "neut")
                || ContainsText(bearCtx, "neut")
                || ContainsText(postUp, "neut")
                || ContainsText(postDown, "neut")
                || ContainsText(postLoc, "neut");

            if (bullContext)
            {
                return global::Contracts.LvnType.B;
            }

            if (bearContext)
            {
                return global::Contracts.LvnType.b;
            }

            if (neutralContext)
            {
                return global::Contracts.LvnType.a;
            }

            return global::Contracts.LvnType.A;
        }

        /// <summary>
        /// Classifies the mid price against the value area. First come overshoots, where the HVA
        /// range extends past VAL or VAH while the mid price stays inside. Next is a 6-tick band
        /// around VAL, VAH and then POC. Last, the location follows the LVN type. A null snapshot
        /// returns EntryLocation.A.
        /// </summary>
        internal static global::Contracts.EntryLocation ResolveEntryLocationType(
            global::App.Planning.IndicatorState s,
            double tickSize,
            double vah,
            double val,
            double poc)
        {
            if (s == null)
            {
                return global::Contracts.EntryLocation.A;
            }

            // Flooring the tick size at AbQuoteEqualityEpsilon keeps ToTicks from returning 0 for
            // every distance when the tick size passed in is zero or negative.
            tickSize = Math.Max(tickSize, AbQuoteEqualityEpsilon);
            int ticksFromVal = ToTicks(s.FallbackMidPrice - val, tickSize);
            int ticksFromVah = ToTicks(s.FallbackMidPrice - vah, tickSize);
            int ticksFromPoc = ToTicks(s.FallbackMidPrice - poc, tickSize);
            bool beyondVal = s.HvaLowerRange < val;
            bool beyondVah = s.HvaUpperRange > vah;
            // Any overshoot counts as at least 1 tick. Example: VAL 100, HvaLowerRange 99.5, tick
            // 0.25 gives outsideVal 2.
            int outsideVal = beyondVal ? Math.Max(1, ToTicks(val - s.HvaLowerRange, tickSize)) : 0;
            int outsideVah = beyondVah ? Math.Max(1, ToTicks(s.HvaUpperRange - vah, tickSize)) : 0;
            bool outsideValAndAligned = outsideVal > 0 && s.FallbackMidPrice >= val;
            bool outsideVahAndAligned = outsideVah > 0 && s.FallbackMidPrice <= vah;

            // When both edges overshoot, the larger overshoot in ticks wins. On a tie, the mid
            // price against POC decides, and a mid exactly at POC goes to B.
            if (outsideValAndAligned && outsideVahAndAligned)
            {
                if (outsideVal > outsideVah)
                {
                    return global::Contracts.EntryLocation.B;
                }

                if (outsideVah > outsideVal)
                {
                    return global::Contracts.EntryLocation.C;
                }

                if (s.FallbackMidPrice <= poc)
                {
                    return global::Contracts.EntryLocation.B;
                }

                if (s.FallbackMidPrice >= poc)
                {
                    return global::Contracts.EntryLocation.C;
                }
            }

            if (outsideValAndAligned)
            {
                return global::Contracts.EntryLocation.B;
            }

            if (outsideVahAndAligned)
            {
                return global::Contracts.EntryLocation.C;
            }

            int dist = Math.Abs(ticksFromVal);
            int distVah = Math.Abs(ticksFromVah);
            // Example: tick 0.25, VAL 100, mid 101.25 is 5 ticks from VAL. That is inside the
            // band, so the result is EntryLocation.a unless VAH is also within 6 ticks.
            if (dist <= 6 && distVah <= 6)
            {
                if (s.FallbackMidPrice <= poc)
                {
                    return global::Contracts.EntryLocation.a;
                }

                if (s.FallbackMidPrice >= poc)
                {
                    return global::Contracts.EntryLocation.b;
                }

                return dist <= distVah ? global::Contracts.EntryLocation.a : global::Contracts.EntryLocation.b;
            }

            if (dist <= 6)
            {
                return global::Contracts.EntryLocation.a;
            }

            if (distVah <= 6)
            {
                return global::Contracts.EntryLocation.b;
            }

            if (Math.Abs(ticksFromPoc) <= 6)
            {
                return global::Contracts.EntryLocation.c;
            }

            // Only reached when the mid is more than 6 ticks from VAL, VAH and POC. LVN type a
            // maps to D, B maps to d, b maps to E, and anything else gives A.
            global::Contracts.LvnType lvnType = ResolveBacktestLvnType(s);
            if (lvnType == global::Contracts.LvnType.a)
            {
                return global::Contracts.EntryLocation.D;
            }

            if (lvnType == global::Contracts.LvnType.B)
            {
                return global::Contracts.EntryLocation.d;
            }

            if (lvnType == global::Contracts.LvnType.b)
            {
                return global::Contracts.EntryLocation.E;
            }

            return global::Contracts.EntryLocation.A;
        }

        /// <summary>
        /// Buckets: ≤ -0.6 gives A, up to -0.2 (exclusive) gives a, [-0.2, 0.2) gives B, [0.2, 0.6)
        /// gives b, and ≥ 0.6 gives C. NaN fails every comparison and lands in C.
        /// </summary>
        internal static global::Contracts.AlignmentBucket ResolveAlignmentBucket(double alignment)
        {
            if (alignment <= -0.6d)
            {
                return global::Contracts.AlignmentBucket.A;
            }

            if (alignment < -0.2d)
            {
                return global::Contracts.AlignmentBucket.a;
            }

            if (alignment < 0.2d)
            {
                return global::Contracts.AlignmentBucket.B;
            }

            if (alignment < 0.6d)
            {
                return global::Contracts.AlignmentBucket.b;
            }

            return global::Contracts.AlignmentBucket.C;
        }

        /// <summary>
        /// Allows a counter trade only when none of three blocks applies. The first is a short-side
        /// setup: profile bias A with downward Dev15m at progress 4 or more and imbalance ≤ -0.55.
        /// The second is its long mirror with bias B. The third is an LVN bull context (the flag or
        /// "hole" in the text) while more than 3 ticks from the swing POC. A null snapshot returns
        /// false.
        /// </summary>
        internal static bool ResolveCounterTradeAllowed(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return false;
            }
            int dev15mDirection = ResolveBacktestDev15mDirection(s);
            int dev15mProgress = ResolveBacktestDev15mProgress(s);
            bool shortCounter = s.SgnProfileBias == global::Model.SignalBias.A
                && dev15mDirection < 0
                && dev15mProgress >= 4
                && s.NetImbalance <= -0.55d;
            bool longCounter = s.SgnProfileBias == global::Model.SignalBias.B
                && dev15mDirection > 0
                && dev15mProgress >= 4
                && s.NetImbalance >= 0.55d;
            bool veryLowVolumeAtVacuum =
                (
                 s.LvnBullContextAvailable
                 || ContainsText(s.LvnBullContext, "hole")
                ) && s.SwingVPTicksToPoc > 3d;

            return !shortCounter && !longCounter && !veryLowVolumeAtVacuum;
        }

        /// <summary>
        /// Ranks snapshots by how many optional fields carry data, with weights from 2 to 4 and a
        /// maximum of 25. A null snapshot scores int.MinValue, so any real snapshot outranks it.
        /// Example: a nonzero HoldState plus a cycle state text scores 6.
        /// </summary>
        internal static int ComputeBacktestSnapshotRichnessScore(global::App.Planning.IndicatorState s)
        {
            if (s == null)
            {
                return int.MinValue;
            }

            int score = 0;
            if (Math.Abs(s.NetImbalance) > BocpdPruneThreshold || Math.Abs(s.NetBigTrades) > BocpdPruneThreshold)
            {
                score += 3;
            }

            if (s.HoldState != 0)
            {
                score += 4;
            }

            if (s.BoomState != 0 || s.Dev15mCycleComplete)
            {
                score += 4;
            }

            if (s.Dev15mCycleStageProgress > BocpdPruneThreshold)
            {
                score += 3;
            }

            if (!string.IsNullOrWhiteSpace(s.Dev15mCycleState))
            {
                score += 2;
            }

            if (!string.IsNullOrWhiteSpace(s.LvnBullContext))
            {
                score += 2;
            }

            if (!string.IsNullOrWhiteSpace(s.LvnBullContextDetails))
            {
                score += 2;
            }

            if (s.LvnBullContextAvailable || s.LvnBearContextAvailable)
            {
                score += 3;
            }

            if (s.LvnScore > s.LvnScoreBaseline && s.LvnScore > 0d)
            {
                score += 2;
            }

            return score;
        }

        /// <summary>
        /// Matching is by case-insensitive substring, so any word containing "up" or "long" counts
        /// as bullish. Bullish tokens are tested first, so text containing both "up" and "down"
        /// returns 1.
        /// </summary>
        internal static int InferBacktestDirectionFromText(string text)
        {
            if (ContainsText(text, "bull") || ContainsText(text, "long") || ContainsText(text, "up"))
            {
                return 1;
            }

            if (ContainsText(text, "bear") || ContainsText(text, "short") || ContainsText(text, "down"))
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Rounds half away from zero: delta 0.375 at tick 0.25 is 1.5 and gives 2, and -0.375
        /// gives -2. A non-positive tick size gives 0.
        /// </summary>
        internal static int ToTicks(double delta, double tickSize)
        {
            return tickSize <= 0d ? 0 : (int)Math.Round(delta / tickSize, MidpointRounding.AwayFromZero);
        }

        internal static int ClampInt(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Null or empty text returns false before IndexOf runs. The comparison ignores case.
        /// </summary>
        internal static bool ContainsText(string text, string token)
        {
            return !string.IsNullOrEmpty(text)
                && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns a ratio clamped to [0,1], and 0 for a bar with no range. With isLower it
        /// measures close minus low, otherwise high minus close. Example: high 10, low 8, close 9.5
        /// gives 0.75 for isLower and 0.25 otherwise.
        /// </summary>
        internal static double ComputeWickRatio(double high, double low, double close, bool isLower)
        {
            double range = high - low;
            if (range <= 0d)
            {
                return 0d;
            }

            return isLower
                ? Math.Max(0d, Math.Min(1d, (close - low) / range))
                : Math.Max(0d, Math.Min(1d, (high - close) / range));
        }

        /// <summary>
        /// Body size as a fraction of the bar range, clamped to [0,1]. Example: open 8.5, close
        /// 9.5, high 10, low 8 gives 0.5; a zero-range bar gives 0.
        /// </summary>
        internal static double ComputeBodyRatio(double open, double close, double high, double low)
        {
            double range = high - low;
            if (range <= 0d)
            {
                return 0d;
            }

            return Math.Max(0d, Math.Min(1d, Math.Abs(close - open) / range));
        }

        /// <summary>
        /// Subscriptions are attempted first so the flags and counters read below reflect that
        /// attempt. Tape and book features are built at the reference time chosen by
        /// ResolveBacktestMicroReferenceTimeUtc with a 3-second window. UseLogScale carries the
        /// subscription-attempted flag and ShowGrid carries MicroSubscriptionsReady; the status
        /// text is derived from those two.
        /// </summary>
        internal global::Contracts.IndicatorSettings BuildMicrostructureSnapshot(
            DateTime signalTimeUtc,
            double entryPrice,
            global::App.Planning.PlanState rt)
        {
            TryEnableMicrostructureSubscriptions();
            DateTime referenceTimeUtc = ResolveBacktestMicroReferenceTimeUtc(signalTimeUtc, 3);
            var snapshot = new global::Contracts.IndicatorSettings
            {
                Statistics = BuildTapeFeatures(referenceTimeUtc, entryPrice, rt),
                Parameters = BuildBookFeatures(referenceTimeUtc, entryPrice, rt),
                UseLogScale = GetMicroSubscriptionAttempted(),
                ShowGrid = MicroSubscriptionsReady,
                mLevel2AttachSucceeded = GetMicroLevel2AttachSucceeded(),
                mLastAttachSucceeded = GetMicroLastAttachSucceeded(),
                mTapeSampleCount = GetMicroTapeSampleCount(),
                mBookSampleCount = GetMicroBookSampleCount(),
                mTapeCaptureCount = GetMicroTapeCaptureCount(),
                mBookCaptureCount = GetMicroBookCaptureCount(),
                mRecentTape = HasRecentTapeData(referenceTimeUtc, 3),
                mRecentBook = HasRecentBookData(referenceTimeUtc, 3),
                mTapeAgeSec = GetMicroLastTapeAgeSec(referenceTimeUtc),
                mBookAgeSec = GetMicroLastBookAgeSec(referenceTimeUtc),
                mSubscriptionDiagnostic = GetMicroSubscriptionDiagnostic(),
            };
            // Tape counts as active when the statistics exist and any of A(), B() or the magnitude
            // of a() is above zero.
            snapshot.mTapeActive = snapshot.Statistics != null
                && (snapshot.Statistics.A() > 0d
                    || snapshot.Statistics.B() > 0
                    || Math.Abs(snapshot.Statistics.a()) > 0d);
            // Book counts as active when any of its five feature values is positive, with B()
            // tested by magnitude.
            snapshot.mBookActive = snapshot.Parameters != null
                && (snapshot.Parameters.C() > 0d
                    || snapshot.Parameters.c() > 0d
                    || snapshot.Parameters.A() > 0d
                    || snapshot.Parameters.a() > 0d
                    || Math.Abs(snapshot.Parameters.B()) > 0d);
            // Attempted and ready gives Live, attempted only gives Subscribed, ready only gives
            // Ready, and neither gives Idle.
            if (snapshot.UseLogScale && snapshot.ShowGrid)
            {
                snapshot.mStatus = "F0:Live";
            }
            else if (snapshot.UseLogScale)
            {
                snapshot.mStatus = "F0:Subscribed";
            }
            else if (snapshot.ShowGrid)
            {
                snapshot.mStatus = "F0:Ready";
            }
            else
            {
                snapshot.mStatus = "F0:Idle";
            }

            return snapshot;
        }

        /// <summary>
        /// Uses the later of the last tape and book timestamps. The signal time is returned when
        /// there is no runtime or no data has arrived yet. The latest timestamp is returned when
        /// the signal time is unset, or when the latest data is more than the window past the
        /// signal. Example: signal t with data at t+5s and window 3 gives t+5s, while data at t+2s
        /// gives t.
        /// </summary>
        internal DateTime ResolveBacktestMicroReferenceTimeUtc(
            DateTime signalTimeUtc,
            int recentWindowSeconds)
        {
            if (MicroRuntime == null)
            {
                return signalTimeUtc;
            }

            var latestTape = MicroRuntime.mTapeUtc;
            if (MicroRuntime.mBookUtc > latestTape)
            {
                latestTape = MicroRuntime.mBookUtc;
            }

            if (latestTape == DateTime.MinValue)
            {
                return signalTimeUtc;
            }

            if (signalTimeUtc == DateTime.MinValue)
            {
                return latestTape;
            }

            // A window below 1 second is raised to 1, so zero or negative input still needs data
            // strictly later than the signal before switching.
            int window = Math.Max(1, recentWindowSeconds);
            return latestTape > signalTimeUtc.AddSeconds(window)
                ? latestTape
                : signalTimeUtc;
        }
    }
}
