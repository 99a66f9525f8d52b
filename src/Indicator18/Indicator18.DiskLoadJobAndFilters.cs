/*
 * Holds nested helper types of Indicator18. The largest is a background job that reads a
 * per-symbol, per-interval footprint cache file and merges it into the owner's in-memory footprint
 * store. The rest are small objects that carry captured values into filters, comparers, scorers,
 * callbacks and painting routines. LoadFromDisk uses two locks in turn and never nests them: the
 * static _fpDiskLock guards the disk bookkeeping (loaded, hit, in-flight and bar-count sets), and
 * the owner's _fpLock guards the footprint bars. The file is parsed while neither lock is held.
 * PaintContext collects graphics objects, palette and layout values so its methods can draw tabs,
 * buttons and labels and register hit areas and tooltips on the canvas.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading;
using TradingPlatform.BusinessLayer;
using Color = System.Drawing.Color;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Forms.Label;
using WinApiCursor = System.Windows.Forms.Cursor;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using Position = TradingPlatform.BusinessLayer.Position;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Size = System.Drawing.Size;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class DiskLoadJob
        {
            /// <summary>
            /// Runs as the disk half of a footprint load for one Symbol and Interval. Rows are
            /// parsed into parallel lists first and merged under _fpLock afterwards, so file I/O
            /// never holds the footprint lock. Whatever path it leaves by, including exceptions,
            /// the finally block clears the interval's in-flight mark so another load can be
            /// scheduled.
            /// </summary>
            internal void LoadFromDisk()
            {
                try
                {
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    // The cache file name joins the sanitised symbol with the interval, written in
                    // invariant culture so the name does not depend on the machine's locale.
                    string dir = Indicator18.BigTradeCacheDir();
                    string path = Path.Combine(dir, SafeFileName(Symbol) + TextResources.OQ() + Interval.ToString(inv) + TextResources.jI());

                    // With no cache file the interval is marked as loaded only when no companion
                    // file (path plus a fixed suffix) exists either. If that companion exists, the
                    // interval stays unmarked so a later call can try again.
                    if (!File.Exists(path))
                    {
                        bool hasPending = false;
                        try
                        {
                            // A failure to probe the companion file is treated as "no companion",
                            // which marks the interval loaded.
                            hasPending = File.Exists(path + TextResources.y());
                        }
                        catch
                        {
                        }
                        if (!hasPending)
                        {
                            lock (Indicator18._fpDiskLock)
                            {
                                Owner._fpDiskLoaded.Add(Interval);
                            }
                        }
                        return;
                    }

                    var barKeys = new List<long>();
                    var rowKeys = new List<long>();
                    var firstValues = new List<double>();
                    var secondValues = new List<double>();
                    var thirdValues = new List<double>();

                    try
                    {
                        // ReadWrite and Delete sharing let another writer keep the file open, or
                        // rename or delete it, while this reader has it open.
                        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                        {
                            // A missing header, or one without either expected marker, is treated
                            // as a file with nothing usable. The interval is marked loaded so the
                            // same file is not read again.
                            string header = reader.ReadLine();
                            if (header == null
                                || (header.IndexOf(TextResources.BbR(), StringComparison.Ordinal) < 0
                                    && header.IndexOf(TextResources.Bbr(), StringComparison.Ordinal) < 0))
                            {
                                lock (Indicator18._fpDiskLock)
                                {
                                    Owner._fpDiskLoaded.Add(Interval);
                                }
                                return;
                            }

                            // Устаревший формат: файл откладываем в сторону и грузим заново
                            if (header.IndexOf(TextResources.BbS(), StringComparison.Ordinal) < 0)
                            {
                                // The reader is disposed before the move so this process no longer
                                // holds the file open while it is renamed.
                                reader.Dispose();
                                try
                                {
                                    // Any older set-aside copy is deleted first, because File.Move
                                    // fails when the destination exists. Failures here are
                                    // ignored, and the interval is still marked loaded below.
                                    string stalePath = path + TextResources.Bbs();
                                    if (File.Exists(stalePath)) File.Delete(stalePath);
                                    File.Move(path, stalePath);
                                }
                                catch
                                {
                                }
                                // Dropping the stored bar count stops the old count from being
                                // reported for a file that has just been moved aside.
                                lock (Indicator18._fpDiskLock)
                                {
                                    Owner._fpDiskLoaded.Add(Interval);
                                    Owner._fpDiskBarCount.Remove(Interval);
                                }
                                return;
                            }

                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Rows are comma separated and need at least four fields. A row is
                                // skipped only when one of its two integer keys does not parse.
                                // Values that do not parse become 0, and a missing fifth value is
                                // 0. For example, "12,34,x,5" stores 0 and 5 as the first two
                                // values and 0 as the third.
                                if (string.IsNullOrEmpty(line)) continue;
                                string[] parts = line.Split(',');
                                if (parts.Length < 4) continue;
                                if (!long.TryParse(parts[0], NumberStyles.Integer, inv, out long barKey)) continue;
                                if (!long.TryParse(parts[1], NumberStyles.Integer, inv, out long rowKey)) continue;
                                double.TryParse(parts[2], NumberStyles.Float, inv, out double first);
                                double.TryParse(parts[3], NumberStyles.Float, inv, out double second);
                                double third = 0d;
                                if (parts.Length > 4) double.TryParse(parts[4], NumberStyles.Float, inv, out third);
                                barKeys.Add(barKey);
                                rowKeys.Add(rowKey);
                                firstValues.Add(first);
                                secondValues.Add(second);
                                thirdValues.Add(third);
                            }
                        }
                    }
                    catch
                    {
                        // A read error abandons the load without marking the interval loaded, so a
                        // later call may retry; the finally block still clears the in-flight mark.
                        return;
                    }

                    lock (Owner._fpLock)
                    {
                        // If the owner switched to another symbol while the file was being read,
                        // the parsed rows are dropped rather than merged into the wrong symbol's
                        // bars.
                        if (!string.Equals(Owner._fpSymbol, Symbol, StringComparison.Ordinal)) return;
                        if (!Owner._fpByInterval.TryGetValue(Interval, out SortedDictionary<long, FootprintBar> bars))
                        {
                            bars = new SortedDictionary<long, FootprintBar>();
                            Owner._fpByInterval[Interval] = bars;
                        }

                        // Each parsed row is matched to its bar by key, and the bar is created on
                        // first sight.
                        for (int i = 0; i < barKeys.Count; i++)
                        {
                            long barKey = barKeys[i];
                            long rowKey = rowKeys[i];
                            if (!bars.TryGetValue(barKey, out FootprintBar bar))
                            {
                                bar = new FootprintBar();
                                bars[barKey] = bar;
                                // Вытесняем самые старые бары сверх лимита
                                while (bars.Count > Indicator18.FpCapBars(Interval))
                                {
                                    // SortedDictionary enumerates keys in ascending order, so the
                                    // first key is the smallest. That bar is removed until the
                                    // count is back within FpCapBars(Interval).
                                    long oldestKey = 0L;
                                    bool found = false;
                                    foreach (long key in bars.Keys)
                                    {
                                        oldestKey = key;
                                        found = true;
                                        break;
                                    }
                                    if (!found) break;
                                    bars.Remove(oldestKey);
                                }
                            }

                            // Данные из памяти приоритетнее — заполняем только пустые значения
                            if (rowKey == long.MinValue)
                            {
                                // Three reserved row keys just above long.MinValue carry per-bar
                                // data instead of price rows. This one holds the three trade
                                // totals, and they are written only while all three are still 0.
                                // For example, a bar already holding buyTrades 5 from live data
                                // ignores the file row.
                                if (bar.buyTrades == 0d && bar.sellTrades == 0d && bar.otherTrades == 0d)
                                {
                                    bar.buyTrades = firstValues[i];
                                    bar.sellTrades = secondValues[i];
                                    bar.otherTrades = thirdValues[i];
                                }
                            }
                            else if (rowKey == long.MinValue + 1)
                            {
                                // The second reserved key carries the max and min delta, filled
                                // only when both are still 0.
                                if (bar.maxDelta == 0d && bar.minDelta == 0d)
                                {
                                    bar.maxDelta = firstValues[i];
                                    bar.minDelta = secondValues[i];
                                }
                            }
                            else if (rowKey == long.MinValue + 2)
                            {
                                // The third reserved key stores the last bar time in the first
                                // value column, cast from double back to long. It is applied only
                                // while the field still holds its long.MinValue unset value.
                                if (bar.lastBarTime == long.MinValue) bar.lastBarTime = (long)firstValues[i];
                            }
                            else
                            {
                                // Any other key is a price row with a three-cell array, created on
                                // demand. The file fills it only if all three cells are 0, so
                                // non-zero cells from memory win.
                                if (!bar.barValues.TryGetValue(rowKey, out double[] cells))
                                {
                                    cells = new double[3];
                                    bar.barValues[rowKey] = cells;
                                }
                                if (cells[0] == 0d && cells[1] == 0d && cells[2] == 0d)
                                {
                                    cells[0] = firstValues[i];
                                    cells[1] = secondValues[i];
                                    cells[2] = thirdValues[i];
                                }
                            }
                        }
                    }

                    int loadedCount;
                    lock (Owner._fpLock)
                    {
                        // The count is read under _fpLock and then released before _fpDiskLock is
                        // taken, keeping the two locks un-nested. It includes bars that were
                        // already in memory, not only those read from disk.
                        loadedCount = Owner._fpByInterval.TryGetValue(Interval, out SortedDictionary<long, FootprintBar> loaded) ? loaded.Count : 0;
                    }
                    // Marks the interval as both loaded and served from disk. The bar count is
                    // recorded only when at least one bar exists.
                    lock (Indicator18._fpDiskLock)
                    {
                        Owner._fpDiskLoaded.Add(Interval);
                        Owner._fpDiskHit.Add(Interval);
                        if (loadedCount > 0) Owner._fpDiskBarCount[Interval] = loadedCount;
                    }
                }
                finally
                {
                    lock (Indicator18._fpDiskLock)
                    {
                        // Runs on every exit, including the early returns and the swallowed read
                        // failure.
                        Owner._fpDiskLoadInFlight.Remove(Interval);
                    }
                }
            }
        }

        /// <summary>
        /// Captures a time window for a PricePoint predicate. Both ends are inclusive and a null
        /// point never matches.
        /// </summary>
        private sealed class DateWindowFilterX
        {
            public DateTime From;
            public DateTime To;

            internal bool IsInRangeX(global::App.Planning.PricePoint point) => point != null && point.Time >= From && point.Time <= To;
        }

        /// <summary>
        /// Same inclusive window test as DateWindowFilterX, applied to OhlcStats; null stats do not
        /// match.
        /// </summary>
        private sealed class BookWindowFilter
        {
            public DateTime From;
            public DateTime To;

            internal bool IsInRangeY(global::App.Planning.OhlcStats stats) => stats != null && stats.Time >= From && stats.Time <= To;
        }

        /// <summary>
        /// Supplies a comparison that orders values by their absolute distance from Center.
        /// </summary>
        private sealed class DistanceComparer
        {
            public double Center;

            /// <summary>
            /// With Center 100, comparing 98 and 103 gives distances 2 and 3, so the result is
            /// negative and 98 sorts first. Equal distances on opposite sides compare as 0.
            /// </summary>
            internal int CompareDistance(double left, double right)
            {
                double leftDistance = Math.Abs(left - Center);
                double rightDistance = Math.Abs(right - Center);
                return leftDistance.CompareTo(rightDistance);
            }

            internal int CompareDistanceCopy(double left, double right)
            {
                double leftDistance = Math.Abs(left - Center);
                double rightDistance = Math.Abs(right - Center);
                return leftDistance.CompareTo(rightDistance);
            }
        }

        /// <summary>
        /// Bundles the history series, the bar period and the owning indicator for TradeBarScanner,
        /// which reads bars and computes bar keys through it.
        /// </summary>
        private sealed class HistoryContext
        {
            public HistoricalData Data;
            public long Period;
            public Indicator18 Owner;
        }

        /// <summary>
        /// Accumulates scan results across calls to CollectClusters. TradeCount, Tally, FirstTime,
        /// LastTime, SampleKeys and the Cluster fields are never reset here. SampleKeys must be set
        /// before scanning, while SeenKeys may be null.
        /// </summary>
        private sealed class TradeBarScanner
        {
            public int BarCount;
            public int TradeCount;
            public HashSet<long> SeenKeys;
            public int Tally;
            public DateTime LastTime;
            public List<long> SampleKeys;
            public DateTime FirstTime;
            public DateTime ClusterStart;
            public bool ClusterFlag;
            public DateTime ClusterEnd;
            public HistoryContext History;

            /// <summary>
            /// Binary search over End-relative indexes 1 to BarCount-1. When a bar starts at or
            /// before ticks it is recorded and the search moves to lower indexes, so the result is
            /// the lowest such index, or -1 if none is found. This holds when bar times fall as the
            /// index rises. A bar that cannot be read or is not a HistoryItemBar moves the search
            /// to higher indexes.
            /// </summary>
            internal int FindBarIndex(long ticks)
            {
                int low = 1;
                int high = BarCount - 1;
                int found = -1;
                while (low <= high)
                {
                    int mid = (low + high) >> 1;
                    HistoryItemBar bar = null;
                    try
                    {
                        bar = History.Data[mid, SeekOriginHistory.End] as HistoryItemBar;
                    }
                    catch
                    {
                    }
                    if (bar == null)
                    {
                        low = mid + 1;
                    }
                    else if (bar.TimeLeft.Ticks <= ticks)
                    {
                        found = mid;
                        high = mid - 1;
                    }
                    else
                    {
                        low = mid + 1;
                    }
                }
                return found;
            }

            /// <summary>
            /// Walks bars fromIndex..toIndex and skips unreadable or zero-volume bars. A bar whose
            /// key is absent from SeenKeys (or every bar, when SeenKeys is null) counts toward
            /// Tally and extends or starts a run of new keys. A bar with a known key closes the
            /// current run.
            /// </summary>
            internal void CollectClusters(int fromIndex, int toIndex, bool preferred)
            {
                // An empty or inverted range, or a start below 1, leaves every accumulator
                // untouched.
                if (fromIndex < 1 || toIndex < fromIndex) return;
                DateTime runStart = DateTime.MinValue;
                DateTime runEnd = DateTime.MinValue;
                bool inRun = false;
                long previousKey = 0L;
                for (int i = fromIndex; i <= toIndex; i++)
                {
                    HistoryItemBar bar = null;
                    try
                    {
                        bar = History.Data[i, SeekOriginHistory.End] as HistoryItemBar;
                    }
                    catch
                    {
                    }
                    if (bar == null || bar.Volume <= 0d) continue;

                    TradeCount++;
                    long key = History.Owner.FpBarKeyOf(bar.TimeLeft.Ticks, History.Period);
                    if (SeenKeys == null || !SeenKeys.Contains(key))
                    {
                        Tally++;
                        LastTime = bar.TimeLeft;
                        // Only the first DOM_TAPE_N new keys are kept as samples, and FirstTime is
                        // set by the first new bar in the whole scan, not per call.
                        if (SampleKeys.Count < DOM_TAPE_N) SampleKeys.Add(key);
                        if (FirstTime == DateTime.MinValue) FirstTime = bar.TimeLeft;
                        // A run continues while the key gap stays within two periods. With Period
                        // 10 and previousKey 100, key 80 (gap 20) extends the run and key 70 (gap
                        // 30) starts a new one.
                        if (inRun && previousKey - key <= History.Period * 2L)
                        {
                            runEnd = bar.TimeLeft;
                        }
                        else
                        {
                            runStart = bar.TimeLeft;
                            runEnd = bar.TimeLeft;
                            inRun = true;
                        }
                        previousKey = key;
                    }
                    else if (inRun)
                    {
                        // A closed run becomes the recorded cluster only if none is recorded yet,
                        // or if this call is preferred and the stored cluster was not. A preferred
                        // cluster is therefore never replaced by a later non-preferred run.
                        if (ClusterStart == DateTime.MinValue || (preferred && !ClusterFlag))
                        {
                            ClusterStart = runStart;
                            ClusterEnd = runEnd;
                            ClusterFlag = preferred;
                        }
                        inRun = false;
                    }
                }
                // A run still open at the end of the range is recorded under the same rule as a
                // run closed by a known key.
                if (inRun && runStart != DateTime.MinValue && (ClusterStart == DateTime.MinValue || (preferred && !ClusterFlag)))
                {
                    ClusterStart = runStart;
                    ClusterEnd = runEnd;
                    ClusterFlag = preferred;
                }
            }
        }

        /// <summary>
        /// Carries symbol, threshold and flag so Build can be passed as a single-argument function
        /// over IndicatorState.
        /// </summary>
        private sealed class HistoryBuilderContext
        {
            public Indicator18 Owner;
            public string Symbol;
            public double Threshold;
            public bool Flag;

            internal global::Contracts.TradeFeatureSnapshot Build(global::App.Planning.IndicatorState state) =>
                Owner.BuildTradeFeatureSnapshot(state, Symbol, Threshold, Flag, TextResources.Kf());
        }

        private sealed class ClaimRequest
        {
            public string Name;

            /// <summary>
            /// Sends a JSON claim holding the trimmed name, machine fingerprint and bind id, and
            /// blocks until the reply or the 8-second timeout. A null fingerprint or bind id is
            /// sent as the default text, and one fixed substring is replaced in each value before
            /// it is concatenated. Every exception is swallowed, and the finally block clears
            /// _ovTgBusy on every path so another claim can start.
            /// </summary>
            internal void PostTrialClaim()
            {
                try
                {
                    try
                    {
                        string fingerprint = global::App.Licensing.LicenseStorage.GetMachineFingerprint();
                        string bindId = global::App.Licensing.LicenseStorage.GetBindId();
                        string json = TextResources.BbT()
                            + Name.Trim().Replace(TextResources.hF(), TextResources.DefaultSymbolName())
                            + TextResources.Bbt()
                            + (fingerprint ?? TextResources.DefaultSymbolName()).Replace(TextResources.hF(), TextResources.DefaultSymbolName())
                            + TextResources.BbU()
                            + (bindId ?? TextResources.DefaultSymbolName()).Replace(TextResources.hF(), TextResources.DefaultSymbolName())
                            + TextResources.Hn();
                        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8d) })
                        using (var content = new StringContent(json, Encoding.UTF8, TextResources.e()))
                        {
                            HttpResponseMessage response = http.PostAsync(TextResources.Bbu(), content).GetAwaiter().GetResult();
                            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? TextResources.DefaultSymbolName();
                            // The reply body is only scanned for two markers. The first sets the
                            // blocked flag, and the second sets the success flag only when the
                            // first is absent. A body with neither leaves both flags as they were.
                            if (body.Contains(TextResources.BbV())) Indicator18._ovTrialBlocked = true;
                            else if (body.Contains(TextResources.Bbv())) Indicator18._ovTgClaimOk = true;
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    Indicator18._ovTgBusy = false;
                }
            }
        }

        /// <summary>
        /// Strict comparison: a time equal to Cutoff is not before it.
        /// </summary>
        private sealed class BeforeCutoffFilter
        {
            public DateTime Cutoff;

            internal bool IsBeforeCutoff(DateTime time) => time < Cutoff;
        }

        /// <summary>
        /// Inclusive minimum: with MinCount 3, a count of 3 passes and 2 fails.
        /// </summary>
        private sealed class MinCountFilter
        {
            public int MinCount;
            public Func<int, bool> Predicate;

            internal bool AtLeastMin(int count) => count >= MinCount;
        }

        /// <summary>
        /// Matches snapshots whose A is at or after the range's second item. Range must be non-null
        /// when the method runs.
        /// </summary>
        private sealed class TupleRangeFilter
        {
            public Tuple<DateTime, DateTime, string> Range;

            internal bool MatchesFrom(global::Model.SessionSnapshot snapshot) => snapshot.A >= Range.Item2;
        }

        private sealed class AnchoredSessionState
        {
            public List<global::Model.SessionSnapshot> Items;
            public Tuple<DateTime, DateTime, string> Range;

            /// <summary>
            /// A range matches when it is present and has a set second item (not DateTime.MinValue)
            /// no later than the first item's A. Items must hold at least one element.
            /// </summary>
            internal bool MatchesRange(Tuple<DateTime, DateTime, string> range) =>
                range != null && range.Item2 != DateTime.MinValue && range.Item2 <= Items[0].A;

            internal bool MatchesVolume(global::Model.SessionSnapshot snapshot) => snapshot.A >= Range.Item2;
        }

        private sealed class CutoffMatcher
        {
            public DateTime Cutoff;
            public DateTime Start4;

            /// <summary>
            /// Same test as MatchesRange, but against the fixed Cutoff instead of the first item.
            /// </summary>
            internal bool MatchesCutoffRange(Tuple<DateTime, DateTime, string> range) =>
                range != null && range.Item2 != DateTime.MinValue && range.Item2 <= Cutoff;

            internal bool MatchesCutoff(global::Model.SessionSnapshot snapshot) => snapshot.A >= Start4;
        }

        /// <summary>
        /// Joins trade logs to rule evaluations by a shared string key.
        /// </summary>
        private sealed class TradeMatcher
        {
            public Dictionary<string, global::Contracts.RuleEvaluation> Trades;

            /// <summary>
            /// Null logs are rejected before the key lookup.
            /// </summary>
            internal bool HasTrade(global::Model.TradeLog log) => log != null && Trades.ContainsKey(log.gay());

            /// <summary>
            /// Uses the indexer, so the log's key must be present. Filtering with HasTrade before
            /// BuildPair keeps the lookup from throwing.
            /// </summary>
            internal global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation> BuildPair(global::Model.TradeLog log) =>
                new global::App.Licensing.LogRowPair<global::Model.TradeLog, global::Contracts.RuleEvaluation>(log, Trades[log.gay()]);
        }

        private sealed class CompositeScope
        {
            public global::Model.PositionState Histogram;

            /// <summary>
            /// Reads two histograms of the same state at one price, passing 0 as the fallback
            /// argument.
            /// </summary>
            internal double SampleBid(double price) => Indicator18.GetHistogramValue(Histogram.ggb, price, 0d);

            internal double SampleAsk(double price) => Indicator18.GetHistogramValue(Histogram.B, price, 0d);
        }

        private sealed class CanonicalScope
        {
            public global::Model.PositionState Histogram;

            internal double ReadValue(double price) => Indicator18.GetHistogramValue(Histogram.ggb, price, 0d);
        }

        private sealed class PositiveHistogramReader
        {
            public global::Model.SessionSnapshot Histogram;

            /// <summary>
            /// Negative histogram values are clamped to 0; for example -3 reads as 0 and 5 reads as
            /// 5.
            /// </summary>
            internal double ReadPositiveValue(double price) => Math.Max(0d, Indicator18.GetHistogramValue(Histogram.gfe, price, 0d));
        }

        private sealed class ForwardOutcomeBuilder
        {
            public Dictionary<string, global::Model.TradeLog> Trades;

            /// <summary>
            /// Looks up the trade by the id built from the evaluation and returns null when no
            /// trade matches. Otherwise it copies the audit reason and mode, then evaluation and
            /// trade values, into a new ClusterItem.
            /// </summary>
            internal ClusterItem BuildAuditEntry(global::Contracts.RuleEvaluation evaluation)
            {
                string tradeId = Indicator18.BuildTradeId(evaluation);
                Trades.TryGetValue(tradeId, out global::Model.TradeLog trade);
                if (trade == null) return null;

                var entry = new ClusterItem();
                entry.A(Indicator18.ResolveProfitabilityAuditReason(evaluation));
                entry.a(Indicator18.ResolveProfitabilityAuditMode(evaluation));
                entry.B(evaluation.I().ToString());
                entry.b(evaluation.fwx().aN().ToString());
                entry.C(evaluation.fwx().an().ToString());
                entry.A(evaluation.fwx().a());
                entry.A(trade.h());
                entry.a(trade.I());
                return entry;
            }
        }

        private sealed class BtwFormInvoker
        {
            public BtwForm Window;

            /// <summary>
            /// Restores a minimised window to normal before activating it, then requests a repaint.
            /// Errors, such as a form that has already been disposed, are ignored.
            /// </summary>
            internal void Restore()
            {
                try
                {
                    if (Window.WindowState == FormWindowState.Minimized) Window.WindowState = FormWindowState.Normal;
                    Window.Activate();
                    Window.Invalidate();
                }
                catch
                {
                }
            }
        }

        private sealed class BtwCloseAction
        {
            public BtwForm Window;

            /// <summary>
            /// Close errors are ignored, so the call can be made against a form that is already
            /// closing or disposed.
            /// </summary>
            internal void Close5()
            {
                try
                {
                    Window.Close();
                }
                catch
                {
                }
            }
        }

        private sealed class BandFilter
        {
            public global::Model.TradeRecord Primary;
            public double Low;
            public double Span;

            /// <summary>
            /// Compares by reference, so an equal but separate record still counts as not primary.
            /// </summary>
            internal bool IsNotPrimary(global::Model.TradeRecord band) => band != null && !ReferenceEquals(band, Primary);

            internal bool IntersectsWindow(global::Model.TradeRecord band) => Indicator18.BandIntersectsWindow(band, Low, Span);

            /// <summary>
            /// A band counts as above only when its mid price clears Low by more than a tenth of
            /// Span. With Low 100 and Span 20, a mid above 102 is above, a mid below 98 is below,
            /// and anything between is neither.
            /// </summary>
            internal bool IsAbovePrice(global::Model.TradeRecord band) => Indicator18.ResolveBandMidPrice(band) > Low + Span * 0.1;

            internal bool IsBelowPrice(global::Model.TradeRecord band) => Indicator18.ResolveBandMidPrice(band) < Low - Span * 0.1;
        }

        private sealed class BandScorer
        {
            public Func<global::Model.TradeRecord, bool> Predicate;
            public double Low;
            public double Span;

            /// <summary>
            /// A null Predicate accepts every non-null band.
            /// </summary>
            internal bool PassesFilter(global::Model.TradeRecord band) => band != null && (Predicate == null || Predicate(band));

            internal double Score(global::Model.TradeRecord band) => Indicator18.ScoreCompositeBandForPrimaryDisplay(band, Low, Span);
        }

        private sealed class DomDrawContext
        {
            public Indicator18 Owner;
            public TradingPlatform.BusinessLayer.Chart.IChartWindow Window;
            public Rectangle Bounds;

            /// <summary>
            /// Takes state as object so it can serve as a generic callback. Anything other than a
            /// Graphics is ignored.
            /// </summary>
            internal void Draw(object state)
            {
                var graphics = state as Graphics;
                if (graphics != null) Owner.DrawDomQuickPanelIfEnabled(graphics, Window, Bounds);
            }
        }

        private sealed partial class PaintContext
        {
            /// <summary>
            /// Canvas supplies brushes and pens and collects the hit areas and tooltip texts that
            /// each drawing method registers.
            /// </summary>
            public DomWindowForm Canvas;
            public Palette Palette;
            public Graphics Graphics;
            public Font Font;
            public double scaleFactor;
            public string numberFormat;
            public DomWindowConfig ViewOptions;
            public DomSnapshot BarData;
            public Font NarrowFont;
            public Dictionary<string, double> WeightOverrides;
            public bool ShowLevelA;
            public bool ShowLevelB;
            public bool ShowLevelC;
            public bool ShowLevelD;
            public bool ShowLevelE;
            public bool ShowLevelF;
            public bool ShowMinMarker;
            public bool ShowMaxMarker;
            public bool ShowAverageMarker;
            public bool ShowSplitMarker;
            public bool ShowCumulative;
            public bool ShowNetBars;
            public bool ShowTotals;
            public bool ShowRatio;
            public bool ShowPercentBars;
            public string Symbol;
            public string[] ItemNames;
            public int PlotLeft;
            public float[] ItemPositions;
            public float[] ItemValues;
            public int TopY;
            public int BottomY;
            public Font LabelFont;
            public float HighlightWidth;
            public float HighlightX;
            public int RightX;
            public int PlotRight;
            public int BaselineY;
            public Rectangle PanelRect;
            public int PanelHeight;
            public float TextHeight;
            public Font SmallFont;
            public double PosValue;
            public double NegValue;
            public float PosBarLeft;
            public float PosBarRight;
            public float NegBarLeft;
            public float NegBarRight;
            public float SplitLabelLeft;
            public float SplitLabelWidth;
            public Color PositiveColor;
            public Color NegativeColor;
            public bool UseAltColor;
            public float SumALeft;
            public float SumARight;
            public float SumBLeft;
            public float SumBRight;
            public float ProfileWidth;
            public float ProfileTop;
            public float ProfileWidthB;
            public float ProfileOffset;
            public int GeoTopA;
            public int GeoTopB;
            public double TotalVolume;
            public bool ShowLabels;
            public Font smallFont;
            public long originTicks;
            public int stepSize;
            public float labelAreaWidth;
            public float ExtraOffset;
            public long nowTicks;
            public Indicator18 owner;

            /// <summary>
            /// Fills the rounded tab, more opaque when active and hovered, and draws a border only
            /// when it is active or uses style 1. The corner radius drops to 0 when Palette.dac is
            /// set. The compact text is used whenever metrics.A holds a font. The text is centred
            /// with a 1-pixel nudge, and the rectangle is registered as a hit area under hitId.
            /// </summary>
            internal void DrawTab(Rectangle rect, string compactText, string fullText, bool active, int hitId, int style, string tooltip, ref FontMetricsState metrics)
            {
                bool hovered = Canvas.hoveredKind == hitId;
                using (GraphicsPath path = Indicator18.OvRoundedPath(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), Palette.dac ? 0f : 4f))
                {
                    if (active) Graphics.FillPath(Canvas.GetSolidBrush(Color.FromArgb(hovered ? 96 : 68, Palette.D.R, Palette.D.G, Palette.D.B)), path);
                    else if (hovered) Graphics.FillPath(Canvas.GetSolidBrush(Color.FromArgb(38, Palette.b.R, Palette.b.G, Palette.b.B)), path);

                    if (active) Graphics.DrawPath(Canvas.GetPen(Color.FromArgb(200, Palette.D.R, Palette.D.G, Palette.D.B), 1f, DashStyle.Solid), path);
                    else if (style == 1) Graphics.DrawPath(Canvas.GetPen(Color.FromArgb(hovered ? 132 : 74, Palette.B.R, Palette.B.G, Palette.B.B), 1f, DashStyle.Solid), path);
                }

                Color textColor = active || hovered ? Palette.b : Palette.C;
                string text = metrics.A != null ? compactText : fullText;
                Font font = metrics.A ?? Font;
                SizeF size = Graphics.MeasureString(text, font);
                Graphics.DrawString(text, font, Canvas.GetSolidBrush(textColor),
                    rect.X + (rect.Width - size.Width) / 2f + 1f,
                    rect.Y + (rect.Height - size.Height) / 2f + 1f);
                Canvas.rowHitAreas.Add((rect, hitId));
                if (tooltip != null) Canvas.levelTexts[hitId] = tooltip;
            }

            /// <summary>
            /// Lays tabs out from right to left: metrics.eze is a cursor that moves left by the tab
            /// width, and then by a 3-pixel gap. With eze 300 and width 40, the tab is drawn at x
            /// 260 and the cursor ends at 257. Without force, a tab that HasSpace rejects is
            /// skipped.
            /// </summary>
            internal void DrawTabAligned(string compactText, string fullText, bool active, int hitId, int style, string tooltip, [Optional, DefaultParameterValue(false)] bool force, ref FontMetricsState metrics)
            {
                if (!force && !Indicator18.HasSpace(metrics.ezf, ref metrics)) return;
                metrics.eze -= metrics.ezf;
                DrawTab(new Rectangle((int)metrics.eze, 4, metrics.ezf, metrics.ezg), compactText, fullText, active, hitId, style, tooltip, ref metrics);
                metrics.eze -= 3f;
            }

            /// <summary>
            /// Draws a plus or minus glyph centred in the cell with arms at least 3 pixels long. A
            /// disabled cell gets no hover fill and the disabled colour, but its hit area is still
            /// registered.
            /// </summary>
            internal void DrawCrosshairCell(Rectangle rect, bool withVertical, int hitId, bool disabled, ref CellState cell)
            {
                bool hovered = cell.A == hitId && !disabled;
                if (hovered)
                    Graphics.FillRectangle(Canvas.GetSolidBrush(Color.FromArgb(38, Palette.b.R, Palette.b.G, Palette.b.B)), rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);

                Color color = disabled ? Palette.c : hovered ? Palette.b : Palette.C;
                float centerX = rect.X + rect.Width / 2f;
                float centerY = rect.Y + rect.Height / 2f;
                float arm = Math.Max(3f, rect.Width * BARWIDTH_LERP_SPEED);
                var pen = Canvas.GetPen(color, 1.3f, DashStyle.Solid);
                Graphics.DrawLine(pen, centerX - arm, centerY, centerX + arm, centerY);
                if (withVertical) Graphics.DrawLine(pen, centerX, centerY - arm, centerX, centerY + arm);
                Canvas.rowHitAreas.Add((rect, hitId));
            }

            /// <summary>
            /// Scales the font's pixel height by ascent over line spacing to give the height above
            /// the baseline. For example, height 16 with ascent 1800 and spacing 2400 gives 12.
            /// </summary>
            internal float MeasureLineHeight(Font font) =>
                font.GetHeight(Graphics) * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetLineSpacing(font.Style);

            /// <summary>
            /// Returns the first bar value whose label equals label, multiplied by scaleFactor. For
            /// example, 4210 ticks at scale 0.25 gives 1052.5. It returns null when there is no
            /// data, the scale is not positive, or no label matches.
            /// </summary>
            internal string FormatLevel(string label, ref BarHolder holder)
            {
                if (holder.A == null || scaleFactor <= 0d) return null;
                for (int i = 0; i < holder.A.labelTexts.Length; i++)
                {
                    if (holder.A.labelTexts[i] == label) return (holder.A.barTicks[i] * scaleFactor).ToString(numberFormat);
                }
                return null;
            }

            /// <summary>
            /// With ViewOptions.t set, only the net of each pair is added, positive net to A and
            /// negative net (as a magnitude) to a. Buy 7 and sell 3 add 4 to A, while buy 2 and
            /// sell 5 add 3 to a. Otherwise both raw values are added.
            /// </summary>
            internal void AccumulateValue(double buy, double sell, ref CoordinatePair sum)
            {
                if (ViewOptions.t)
                {
                    double net = buy - sell;
                    if (net > 0d) sum.A += net;
                    else sum.a -= net;
                }
                else
                {
                    sum.A += buy;
                    sum.a += sell;
                }
            }

            /// <summary>
            /// Finds the three highest positive counts in one pass by shifting places down. Strict
            /// comparisons keep the earlier index on ties. Counts [0,5,9,5,2] give indexes 2, 1 and
            /// 3. It returns null when no count is positive, and it scans no further than
            /// levelCount or the array length.
            /// </summary>
            internal string FormatTopLevels(int[] counts)
            {
                IntArrayHolder holder = default;
                holder.A = counts;
                int first = -1;
                int second = -1;
                int third = -1;
                for (int i = 0; i < BarData.levelCount && i < holder.A.Length; i++)
                {
                    int count = holder.A[i];
                    if (count <= 0) continue;
                    if (first < 0 || count > holder.A[first])
                    {
                        third = second;
                        second = first;
                        first = i;
                    }
                    else if (second < 0 || count > holder.A[second])
                    {
                        third = second;
                        second = i;
                    }
                    else if (third < 0 || count > holder.A[third])
                    {
                        third = i;
                    }
                }
                if (first < 0) return null;
                return FormatLevelEntry(first, ref holder)
                    + (second >= 0 ? TextResources.cA() + FormatLevelEntry(second, ref holder) : TextResources.DefaultSymbolName())
                    + (third >= 0 ? TextResources.cA() + FormatLevelEntry(third, ref holder) : TextResources.DefaultSymbolName());
            }

            /// <summary>
            /// Price is (BarData.wLo + index) × scaleFactor; with wLo 4200, index 3 and scale 0.25 that
            /// is 1050.75.
            /// </summary>
            internal string FormatLevelEntry(int index, ref IntArrayHolder holder) =>
                ((BarData.wLo + index) * scaleFactor).ToString(numberFormat) + TextResources.WV() + holder.A[index].ToString();

            /// <summary>
            /// Draws a left or right chevron inside a rectangle taken from the metrics row, with a
            /// rounded hover fill. It registers the hit area and sets the tooltip text from the
            /// direction.
            /// </summary>
            internal void DrawArrow2(bool pointsRight, int hitId, float x, ref FontMetricsState metrics)
            {
                var rect = new Rectangle((int)x, (int)metrics.B + 3, (int)metrics.b - 2, (int)metrics.C - 6);
                bool hovered = Canvas.hoveredKind == hitId;
                if (hovered)
                {
                    using (GraphicsPath path = Indicator18.OvRoundedPath(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), Palette.dac ? 0f : 4f))
                    {
                        Graphics.FillPath(Canvas.GetSolidBrush(Color.FromArgb(38, Palette.b.R, Palette.b.G, Palette.b.B)), path);
                    }
                }

                float centerX = rect.X + rect.Width / 2f;
                float centerY = rect.Y + rect.Height / 2f;
                var pen = Canvas.GetPen(hovered ? Palette.b : Palette.C, 1.4f, DashStyle.Solid);
                if (pointsRight)
                {
                    Graphics.DrawLine(pen, centerX - 2f, centerY - 4.5f, centerX + 2.5f, centerY);
                    Graphics.DrawLine(pen, centerX + 2.5f, centerY, centerX - 2f, centerY + 4.5f);
                }
                else
                {
                    Graphics.DrawLine(pen, centerX + 2f, centerY - 4.5f, centerX - 2.5f, centerY);
                    Graphics.DrawLine(pen, centerX - 2.5f, centerY, centerX + 2f, centerY + 4.5f);
                }
                Canvas.rowHitAreas.Add((rect, hitId));
                Canvas.levelTexts[hitId] = pointsRight ? TextResources.Bbw() : TextResources.BbW();
            }

            /// <summary>
            /// Text that fits is returned unchanged. Otherwise trailing words are dropped one at a
            /// time and a suffix is appended. "Large buyer cluster" is tried as "Large buyer" plus
            /// suffix, then "Large" plus suffix. When even one word does not fit, a fixed fallback
            /// string is returned.
            /// </summary>
            internal string FitText(string text, float maxWidth)
            {
                if (string.IsNullOrEmpty(text) || Graphics.MeasureString(text, NarrowFont).Width <= maxWidth) return text;
                string[] words = text.Split(' ');
                for (int count = words.Length - 1; count >= 1; count--)
                {
                    string candidate = string.Join(TextResources.cA(), words, 0, count) + TextResources.agS();
                    if (Graphics.MeasureString(candidate, NarrowFont).Width <= maxWidth) return candidate;
                }
                return TextResources.ma();
            }

            /// <summary>
            /// Scales the base weight by an override only when the weight is positive and an
            /// override exists. A weight of 40 with override 1.5 gives 60. WeightOverrides is read
            /// only when the weight is positive.
            /// </summary>
            internal float MeasureText(string name)
            {
                float weight = GetWeight(name);
                return weight > 0f && WeightOverrides.TryGetValue(name, out double scale) ? weight * (float)scale : weight;
            }
        }
    }
}
