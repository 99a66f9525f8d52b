/*
 * Builds the footprint display: per-cell text and number formatting, the price step for grouping
 * levels (manual, or widened automatically from recent bar ranges), filling missing ladder rows
 * and merging levels into step-sized buckets. It also keeps three rolling registries keyed by bar
 * time in ticks: bar POCs, unfinished-auction highs and lows, and zero-print prices. The
 * Fp…Observe methods add entries and the matching Draw… methods render them. On each paint a draw
 * method advances every entry's life. A live level is drawn to the right edge, an ended one only
 * up to its end time and more faintly, and it is removed once its fade time has passed.
 * Separately, bar POC history is seeded once from loaded clusters, and stacked or pinned volume
 * zones are drawn as bands whose fill fades with age.
 */
using System;

using System.Drawing;


using global::Contracts;

using global::Trading;

using global::System.ComponentModel;

using global::TradingPlatform.BusinessLayer;

using global::TradingPlatform.BusinessLayer.Utils;

using global::TradingPlatform.BusinessLayer.Chart;

using global::System.Net.Mail;

using global::System.Windows.Forms;

using global::System.IO.Compression;

using global::System.Net;

using global::System.Net.Http;

using global::System.Threading;

using global::System.Threading.Tasks;

using global::System.Text;

using global::System.Text.RegularExpressions;

using global::System.Collections.Concurrent;

using global::System.Security.Cryptography;

using global::System.Text.Json;

using global::System.Text.Json.Serialization;

using global::System.Text.Encodings.Web;



namespace Indicator18

{
    public sealed partial class Indicator18: Indicator, IVolumeAnalysisIndicator, IIndicatorHost

    {
        /// <summary>
        /// Selects the branch taken in FpCellVal. Any value other than 1, 2 or 3, or a branch whose
        /// guard fails, falls back to plain volume text.
        /// </summary>
        [InputParameter("Footprint: cell data", 2703, variants: new object[] { "Volume", 0, "Trades", 1, "Percent", 2, "Average size", 3 })] public int FootprintCellDataType;
        /// <summary>
        /// When set, a bid or ask cell whose own side volume is zero or less shows the
        /// DefaultSymbolName text instead of a number. Centre cells are never blanked.
        /// </summary>
        [InputParameter("Footprint: hide zero cells", 2704)] public bool FootprintHideZeroRows;
        [InputParameter("Footprint: number format", 2705, variants: new object[] { "Default", 0, "Whole", 1, "Short", 2 })] public int FootprintNumberFormat;
        /// <summary>
        /// When set, FpEffectiveStepTicks may widen the manual step using a range-based value
        /// computed from the last FootprintPriceStepAtrLength bars.
        /// </summary>
        [InputParameter("Footprint: auto price step", 2706)] public bool FootprintPriceStepAuto;
        [InputParameter("Footprint: auto step ATR length", 2707, 2, 200, 1, 0)] public int FootprintPriceStepAtrLength = 14;
        /// <summary>
        /// Multiplier passed to RangeVolatility.ComputePeriod together with the tick size to turn
        /// the averaged range into a step in ticks.
        /// </summary>
        [InputParameter("Footprint: auto step ATR multiple", 2708, 0.01, 2, 0.01, 2)] public double FootprintPriceStepAtrMult = 0.1;
        [InputParameter("Footprint: POC color", 2709)] public System.Drawing.Color FootprintPocColor = System.Drawing.Color.FromArgb(255, 255, 200, 80);
        /// <summary>
        /// Gates DrawZeroPrintsIfEnabled through IsModuleActive.
        /// </summary>
        [InputParameter("Zero prints", 2710)] public bool ZeroPrintEnabled;
        /// <summary>
        /// Registry size above which each Observe method prunes the oldest entries, keeping the
        /// newest 2000.
        /// </summary>
        private const int VS_MAX_REGISTRY = 2400;
        /// <summary>
        /// Cached automatic step in ticks. It is refreshed at most once per second by
        /// FpEffectiveStepTicks and is 1 until the first computation.
        /// </summary>
        private int _fpAutoStepTicks = 1;
        /// <summary>
        /// Time of the last automatic step computation. It starts at DateTime.MinValue, so the
        /// first call always recomputes.
        /// </summary>
        private DateTime _fpAutoStepUtc;
        /// <summary>
        /// Set to true when a stacked zone or an unfinished-auction line actually reaches the
        /// visible area during drawing. This code never clears them.
        /// </summary>
        private bool _olSeenStackedZone, _olSeenUa;
        /// <summary>
        /// Bar POC registry: key is the bar time in ticks, value is the POC price and its life
        /// state.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, (double, LevelLifeState)> _fpPocLife = new System.Collections.Generic.Dictionary<long, (double, LevelLifeState)>();
        /// <summary>
        /// Unfinished-auction registry: key is bar ticks * 2 + 1 for a high and bar ticks * 2 for a
        /// low, so the lowest bit gives the side and the key still sorts by time.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, (double, LevelLifeState)> _fpUaLife = new System.Collections.Generic.Dictionary<long, (double, LevelLifeState)>();
        /// <summary>
        /// Zero-print registry keyed by bar ticks and the price scaled by 1e6 and rounded. Value is
        /// the exact price, the side sign and the life state.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(long, long), (double, sbyte, LevelLifeState)> _fpZpLife = new System.Collections.Generic.Dictionary<(long, long), (double, sbyte, LevelLifeState)>();

        /// <summary>
        /// Default number format for cell values. Zero or negative gives the empty-volume text,
        /// 1000 and above is divided by 1000 and gets the thousands suffix, anything else is
        /// truncated to an integer.
        /// </summary>
        private static string FormatVolume(double v)

        {

            // Example: 0 or -5 both give the empty-volume text rather than a number.
            if (v <= 0) return Resources.TextResources.EmptyVolumeText();

            // Example: 2500 becomes 2.5 formatted with ThousandsFormat, followed by
            // ThousandsSuffix.
            if (v >= 1000)

                return $"{(v / 1000).ToString(Resources.TextResources.ThousandsFormat())}{Resources.TextResources.ThousandsSuffix()}";

            if (v >= 100)

                return $"{(int)v}";

            return $"{(int)v}";

        }

        // ── FOOTPRINT CELL TEXT. The data type decides what each cell shows (side 0 = bid cell, 1 = ask cell, 2 = centre):

        //      0 (default) = volume: sells on the bid cell, buys on the ask cell, total in the centre;

        //      1           = number of trades on each side, total in the centre;

        //      2           = the side's volume as a percent of the level's volume;

        //      3           = average trade size (volume / trades).

        private string FpCellVal(FootprintLevel lv, int side)

        {

            // Blanking applies only to the side cells and is checked before the data type. Side 0
            // tests SellVolume and side 1 tests BuyVolume, so a row with sells but no buys can
            // show a bid number and a blank ask cell.
            if (FootprintHideZeroRows && side != 2 && (side == 0 ? lv.SellVolume : lv.BuyVolume) <= 0) return Resources.TextResources.DefaultSymbolName();
            int dataType = FootprintCellDataType;
            // Trade counts are held as doubles so the same variables can feed the averages and
            // FmtCell.
            double buy = lv.BuyTrades;
            double sell = lv.SellTrades;
            double total = buy + sell;
            // Trade-count mode needs at least one trade on the level. With zero trades it falls
            // through to volume text.
            if (dataType == 1 && total > 0) // trade count of THIS side
            {
                double part = side switch { 0 => sell, 1 => buy, _ => total };
                return FmtCell(part);
            }
            // Percent mode applies only to side cells. The centre cell, or a level with zero total
            // volume, falls through to volume text.
            if (dataType == 2 && side != 2 && lv.TotalVolume > 0) // side's share of the level volume in percent
            {
                // Example: SellVolume 30 of TotalVolume 120 gives 25, shown as 25 with the percent
                // suffix. 37.5 rounds to 38 because Math.Round is used before the int cast.
                double v = (side == 0 ? lv.SellVolume : lv.BuyVolume) / lv.TotalVolume * 100;
                return ((int)Math.Round(v)).ToString() + Resources.TextResources.PercentSuffix();
            }
            // Average-size mode needs trades on the level. A side with no trades shows 0 rather
            // than dividing by zero.
            if (dataType == 3 && total > 0) // average trade size of this side
            {
                // Example: SellVolume 50 over 10 sell trades gives 5. The centre divides total
                // volume by all trades.
                double avgSize = side switch { 0 => sell > 0 ? lv.SellVolume / sell : 0, 1 => buy > 0 ? lv.BuyVolume / buy : 0, _ => lv.TotalVolume / total };
                return FmtCell(avgSize);
            }
            // default / Volume
            double val = side switch { 0 => lv.SellVolume, 1 => lv.BuyVolume, _ => lv.TotalVolume };
            // Reached for data type 0 and for every case where a branch above was skipped,
            // including values outside 0–3.
            return FmtCell(val);
        }

        // Cell value format: 1 = whole number (70150), 2 = shortened with k / M suffix, otherwise FormatVolume.

        private string FmtCell(double v)

        {

            // The format applies to every data type's number except the percent text, which
            // FpCellVal builds itself.
            switch (FootprintNumberFormat)

            {

                case 1: // whole number

                    // Rounds half to even, so 70150.5 becomes 70150. It keeps negative values with
                    // their sign.
                    return ((long)Math.Round(v)).ToString();

                case 2: // shortened: thousands get k, millions get M

                    {

                        // The absolute value picks the suffix so negative values are shortened the
                        // same way as positive ones.
                        double av = Math.Abs(v);

                        // Example: 1,234,567 becomes 1.234567 formatted with CompactNumberFormat,
                        // followed by MillionsSuffix.
                        if (av >= 1_000_000) return $"{(v / 1_000_000.0).ToString(Resources.TextResources.CompactNumberFormat())}{Resources.TextResources.MillionsSuffix()}";

                        if (av >= 1_000)  return $"{(v / 1_000.0).ToString(Resources.TextResources.CompactNumberFormat())}{Resources.TextResources.ThousandsSuffix()}";

                        // Values below 1000 in magnitude are truncated toward zero, so -999.7
                        // becomes -999.
                        return ((int)v).ToString();

                    }

                default:

                    // FormatVolume blanks zero and negatives, unlike the two explicit formats
                    // above.
                    return FormatVolume(v);

            }

        }

        // Runtime status badge drawn into the top right of the chart area. isError=true → error colours;

        // false → normal colours.

        private static void DrawStatusBadge(System.Drawing.Graphics g, System.Drawing.Rectangle chartRect, string msg, bool isError)

        {

            // Any drawing failure is swallowed, so a badge problem never interrupts the rest of
            // the chart render.
            try

            {

                // Font and brushes are disposed at the end of the try block by the using
                // declarations.
                using var font = new System.Drawing.Font(Resources.TextResources.BadgeFontName(), 8f, System.Drawing.FontStyle.Bold);

                var bg = isError ? System.Drawing.Color.FromArgb(220, TAPE_ROLL_CAP, LifecycleLookback, LifecycleLookback) : System.Drawing.Color.FromArgb(SpringMaxRecoverySec, LifecycleLookback, 50, 50);

                var fg = isError ? System.Drawing.Color.FromArgb(255, 255, 200, 100) : System.Drawing.Color.FromArgb(240, 100, 240, 200);

                using var bgBrush = new System.Drawing.SolidBrush(bg);

                using var fgBrush = new System.Drawing.SolidBrush(fg);

                // The badge is right-aligned from the measured text width: it ends 24 px left of
                // the chart's right edge and sits 4 px below its top.
                var sz = g.MeasureString(msg, font);

                int bx = chartRect.Right - (int)sz.Width - 24;

                int by = chartRect.Top + 4;

                // The background rectangle pads the text by 4 px horizontally and 2 px vertically
                // on each side.
                g.FillRectangle(bgBrush, bx - 4, by - 2, sz.Width + 8, sz.Height + 4);

                g.DrawString(msg, font, fgBrush, bx, by);

            }

            catch { }

        }

        // Prior bars' POC for the bar-POC line. Backfilled from already-loaded footprint clusters (completed bars
        // only - the forming/last bar is excluded since its profile is still changing). Only seeds an empty history.
        private void BackfillBarPocFromClusters(System.Collections.Generic.List<BarSeries> clusters)
        {
            // Needs at least two clusters, because the last one is treated as the forming bar and
            // skipped.
            if (clusters == null || clusters.Count < 2) return;
            // Early check under the lock avoids building the list when history already exists. The
            // real guard is repeated before the insert below.
            lock (_barPocLock) { if (_barPocHistory.Count > 0) return; }
            // The kept history is clamped to between 20 and 2000 bars whatever BarPocLookbackBars
            // holds.
            int cap = Math.Max(20, Math.Min(2000, BarPocLookbackBars));
            var list = new System.Collections.Generic.List<global::App.Planning.Checkpoint>();
            for (int i = 0; i < clusters.Count - 1; i++) // skip the last = forming bar
            {
                var c = clusters[i]; var vm = c.Levels;
                if (vm == null || vm.Count == 0) continue;
                // Per-bar scan state. hasBuy and hasSell record whether any level had positive or
                // negative delta, so the price fallback below can use the POC.
                double bestVol = -1, poc = 0, bestDelta = 0, topDelta = 0; bool hasBuy = false;
                double worstDelta = 0, bottomDelta = 0; bool hasSell = false;
                // topMag starts at -1, so the first level always becomes the initial peak even
                // when its delta is zero.
                double topMag = -1, topPart = 0;
                foreach (var lv in vm)
                {
                    double dv = lv.BuyVolume - lv.SellVolume; // delta = buys - sells
                    // Strict comparison keeps the first level seen among equal top volumes as the
                    // POC.
                    if (lv.TotalVolume > bestVol) { bestVol = lv.TotalVolume; poc = lv.Price; }
                    // Tracks the price of the most positive delta. Example: deltas +5, +12, +3
                    // give the price of the +12 level.
                    if (dv > 0 && (!hasBuy || dv > bestDelta)) { bestDelta = dv; topDelta = lv.Price; hasBuy = true; }
                    // Tracks the price of the most negative delta, the mirror of the buy branch.
                    if (dv < 0 && (!hasSell || dv < worstDelta)) { worstDelta = dv; bottomDelta = lv.Price; hasSell = true; }
                    // The peak uses absolute delta, so a -20 level beats a +15 level.
                    double mag = dv < 0 ? -dv : dv;
                    if (mag > topMag) { topMag = mag; topPart = lv.Price; }
                }
                // Guards against a bar where no level raised bestVol above its starting value.
                if (bestVol < 0) continue;
                list.Add(new global::App.Planning.Checkpoint
                {
                    Time = c.Time,
                    Poc = poc,
                    BuyDeltaPrice = hasBuy ? topDelta : poc,
                    SellDeltaPrice = hasSell ? bottomDelta : poc,
                    PeakDeltaPrice = topPart,
                    HasBuyDelta = hasBuy,
                    HasSellDelta = hasSell
                });
            }
            if (list.Count == 0) return;
            // Trims from the front, keeping the last cap entries in cluster order.
            if (list.Count > cap) list.RemoveRange(0, list.Count - cap);
            // Rechecked under the lock so that, if another caller filled history since the first
            // check, this list is discarded instead of being appended twice.
            lock (_barPocLock) { if (_barPocHistory.Count == 0) _barPocHistory.AddRange(list); }
        }



        private int FpEffectiveStepTicks()

        {

            // ClampStep bounds the manual setting. This value is also the lower limit of the
            // automatic step.
            int manual = global::App.Licensing.BinMath.ClampStep(FootprintPriceStepTicks);

            // With auto off, the manual step is returned and the cached auto value is left
            // untouched.
            if (!FootprintPriceStepAuto) return manual;

            // Throttles the range scan to once per second of wall-clock time. Calls within the
            // same second reuse _fpAutoStepTicks.
            if ((DateTime.UtcNow - _fpAutoStepUtc).TotalSeconds >= 1) { _fpAutoStepUtc = DateTime.UtcNow; _fpAutoStepTicks = ComputeFpAutoStepTicks(); }

            // The automatic step can only widen the grouping, never make it finer than the manual
            // step.
            return Math.Max(manual, _fpAutoStepTicks);

        }



        private int ComputeFpAutoStepTicks()

        {

            try

            {

                // HistoricalData is read once into a local so the count and indexing use the same
                // collection.
                var hd = HistoricalData;

                int n = hd?.Count ?? 0;

                int len = global::App.Licensing.RangeVolatility.ClampPeriod(FootprintPriceStepAtrLength);

                // Needs len + 2 bars, because indexes 1 to len from the end are read. Shorter
                // history gives a step of 1 tick.
                if (n < len + 2) return 1;

                // Fallback tick of 0.01 when the symbol is missing, reports no positive tick size
                // or throws.
                double tick = 0.01;

                try { if (Symbol != null && Symbol.TickSize > 0) tick = Symbol.TickSize; } catch { }

                var r = new global::App.Licensing.RangeVolatility();

                // Walks from the oldest of the last len bars toward the newest. Offset 0 from the
                // end is never read. Items that are not bars are skipped.
                for (int i = len; i >= 1; i--)

                {

                    if (hd[i, SeekOriginHistory.End] is not HistoryItemBar b) continue;

                    r.RecordRange(b.High, b.Low, b.Close);

                }

                // Any exception while reading history or computing returns 1 tick, so a failure
                // never blocks drawing.
                return r.ComputePeriod(FootprintPriceStepAtrMult, tick);

            }

            catch { return 1; }

        }

        // Add empty rows for the step prices missing between the lowest and highest level so the ladder has no gaps.
        // Skipped if the range is degenerate, the row count exceeds FpLadderFillMaxRows or no row is missing.
        private void FpFillLadderGaps(System.Collections.Generic.List<FootprintLevel> levels, int stepTicks)
        {
            // Unlike MergeFootprintLevelsByStep, there is no 0.01 fallback here. Without a
            // positive tick size no rows are added.
            double tick = 0; try { tick = Symbol?.TickSize ?? 0; } catch { }
            if (tick <= 0) return;
            double step = global::App.Licensing.BinMath.ScaleByStep(tick, stepTicks);
            if (step <= 0) return;
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < levels.Count; i++) { double p = levels[i].Price; if (p < lo) lo = p; if (p > hi) hi = p; }
            // A single price, or an empty list (lo stays MaxValue), leaves the list unchanged.
            if (hi <= lo) return;
            // n is the step count between lo and hi, so the full ladder has n + 1 rows: lo plus lo
            // + k * step for k = 1 to n.
            int n = global::App.Licensing.StatisticsHelpers.CountSteps(lo, hi, step);
            if (n <= 1) return;
            // Caps work on very wide ranges. If the full ladder would exceed FpLadderFillMaxRows,
            // nothing is filled.
            if (n + 1 > FpLadderFillMaxRows) return;
            // A list already holding at least n + 1 rows is treated as complete.
            if (levels.Count >= n + 1) return;
            var present = new System.Collections.Generic.HashSet<long>();
            // Each existing level is mapped to its step index from lo, so present rows can be
            // matched against k.
            for (int i = 0; i < levels.Count; i++) present.Add(global::App.Licensing.StatisticsHelpers.CountStepsLong(levels[i].Price, lo, step));
            // Only inner indexes 1 to n - 1 are checked, because lo and hi themselves come from
            // existing levels. Filled rows are appended with zero volumes, and the list is not
            // re-sorted here.
            for (int k = 1; k < n; k++)
            {
                if (present.Contains(k)) continue;
                levels.Add(new FootprintLevel { Price = lo + k * step });
            }
        }

        // Fold the levels into step-sized buckets (one summed row per price bucket); applied only when that reduces the row count.
        private void MergeFootprintLevelsByStep(System.Collections.Generic.List<FootprintLevel> levels, int stepTicks)
        {
            // Fallback tick of 0.01 when the symbol has no usable tick size.
            double tick = 0.01;
            try { if (Symbol != null && Symbol.TickSize > 0) tick = Symbol.TickSize; } catch { }
            double step = global::App.Licensing.BinMath.ScaleByStep(tick, stepTicks);
            if (step <= 0) return;

            var merged = new System.Collections.Generic.Dictionary<long, FootprintLevel>();

            foreach (var lv in levels)
            {
                // Floor bucketing: every price from a bucket's lower bound up to just below the
                // next bound lands in the same row.
                long bucket = global::App.Licensing.BinMath.FloorBinIndex(lv.Price, step);

                if (!merged.TryGetValue(bucket, out var m))
                {
                    // The merged row is priced at the bucket centre, not at any original level
                    // price.
                    m = new FootprintLevel { Price = global::App.Licensing.BinMath.BinCenter(bucket, step) };
                    merged[bucket] = m;
                }

                // All volume, delta and trade fields are summed, so bucket totals equal the sums
                // of their source rows.
                m.BuyVolume += lv.BuyVolume;
                m.SellVolume += lv.SellVolume;
                m.TotalVolume += lv.TotalVolume;
                m.Delta += lv.Delta;
                m.BuyTrades += lv.BuyTrades;
                m.SellTrades += lv.SellTrades;
            }

            // If grouping did not remove any row, the original levels, with their original prices,
            // are kept.
            if (merged.Count >= levels.Count) return;

            levels.Clear();

            foreach (var kv in merged)
                levels.Add(kv.Value);

            // Dictionary order is not price order, so rows are re-sorted highest price first.
            levels.Sort(static (x, y) => y.Price.CompareTo(x.Price));
        }

        // Register an unfinished-auction edge: a bar's high (key barTk*2+1) or low (key barTk*2).
        // Oldest entries are pruned once the registry grows past VS_MAX_REGISTRY.
        internal void FpUaObserve(long barTk, double hiPrice, bool hiUnfinished, double loPrice, bool loUnfinished)
        {
            // The first observation of a key wins. Later calls do not move the price or reset the
            // life state.
            if (hiUnfinished) { long k = barTk * 2L + 1L; if (!_fpUaLife.ContainsKey(k)) _fpUaLife[k] = (hiPrice, new LevelLifeState()); }
            if (loUnfinished) { long k = barTk * 2L; if (!_fpUaLife.ContainsKey(k)) _fpUaLife[k] = (loPrice, new LevelLifeState()); }
            // Pruning starts only above 2400 entries. Ascending key order is oldest bar first, and
            // all but the newest 2000 are removed.
            if (_fpUaLife.Count > VS_MAX_REGISTRY)
            {
                var keys = new System.Collections.Generic.List<long>(_fpUaLife.Keys); keys.Sort();
                for (int i = 0; i < keys.Count - 2000; i++) _fpUaLife.Remove(keys[i]);
            }
        }

        // Register a footprint bar POC (volume point of control) for POC extension; rolling cap mirrors FpUaObserve.
        internal void FpPocObserve(long barTk, double pocPrice)
        {
            // Keyed by bar ticks alone, so one POC per bar is kept and the first reported price
            // stays.
            if (!_fpPocLife.ContainsKey(barTk)) _fpPocLife[barTk] = (pocPrice, new LevelLifeState());
            if (_fpPocLife.Count > VS_MAX_REGISTRY)
            {
                var keys = new System.Collections.Generic.List<long>(_fpPocLife.Keys); keys.Sort();
                for (int i = 0; i < keys.Count - 2000; i++) _fpPocLife.Remove(keys[i]);
            }
        }

        // Extend each retained footprint bar POC as a dashed line until its life ends; faded lines are dropped
        // once their fade time has passed.
        private void DrawNakedPocIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Needs a coordinate converter to map bar time and price to pixels.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (!IsModuleActive(FootprintPocExtendEnabled, global::Trading.ComponentRegistry.ComponentRule.ReloadMarkersModule)) return;
            if (_fpPocLife.Count == 0) return;
            try
            {
                // Prepares the bar price data that AdvanceLevelLife checks each level against.
                EnsurePtBarPriceLookup();
                double tol = LevelLifeTol();
                var conv = chartWindow.CoordinatesConverter;
                var rect = chartWindow.ClientRectangle;
                long nowTk = LevelLifeNowTk();
                System.Collections.Generic.List<long> drop = null;
                var nameFont = OvFont(false, 7.5f, true, false);
                using var nameBack = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(185, 10, RP_VK_SHIFT, 22));
                // Entries to delete are collected in drop and removed after the loop, because the
                // dictionary cannot change while it is enumerated.
                foreach (var kv in _fpPocLife)
                {
                    long barTk = kv.Key; double price = kv.Value.Item1; var life = kv.Value.Item2;
                    // Advances the life state each paint. EndTicks stays 0 while the level is live
                    // and becomes the end time once it ends.
                    AdvanceLevelLife(price, barTk, false, tol, life);
                    int alpha = 190;
                    float xEnd;
                    // A live POC runs to the right edge at alpha 190.
                    if (life.EndTicks == 0) { xEnd = rect.Right; }
                    else { if (nowTk > LevelLifeFadeUntilTk(life.EndTicks)) { (drop ??= new System.Collections.Generic.List<long>()).Add(kv.Key); continue; }
                        // An ended POC stops at its end time at alpha 75. After
                        // LevelLifeFadeUntilTk of that end it is queued for removal instead of
                        // being drawn.
                        try { xEnd = (float)conv.GetChartX(new System.DateTime(life.EndTicks, System.DateTimeKind.Utc)); } catch { continue; } alpha = 75; }
                    float x1;
                    try { x1 = (float)conv.GetChartX(new System.DateTime(barTk, System.DateTimeKind.Utc)); } catch { continue; }
                    // Skips lines that end left of the view or start right of it, and below any
                    // coordinate conversion that throws.
                    if (xEnd < rect.Left || x1 > rect.Right) continue;
                    int y;
                    try { y = (int)conv.GetChartY(price); } catch { continue; }
                    // Allows a 4 px margin above and below the client rectangle before a line is
                    // treated as off-screen.
                    if (y < rect.Top - 4 || y > rect.Bottom + 4) continue;
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(alpha, FootprintPocColor.R, FootprintPocColor.G, FootprintPocColor.B), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        g.DrawLine(pen, x1, y, xEnd, y);
                    // Only live POCs get the label, and only when it fits before the right edge.
                    // It is drawn just above the line at the bar's start.
                    if (life.EndTicks == 0)
                    {
                        var label = Resources.TextResources.NakedPocLabel();
                        var sz = g.MeasureString(label, nameFont);
                        if (x1 + sz.Width < rect.Right)
                        using (var nameBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(Math.Min(235, alpha + 35), FootprintPocColor.R, FootprintPocColor.G, FootprintPocColor.B)))
                        {
                            g.FillRectangle(nameBack, x1, y - sz.Height - 1f, sz.Width + 2f, sz.Height);
                            g.DrawString(label, nameFont, nameBrush, x1 + 1f, y - sz.Height - 1f);
                        }
                    }
                }
                // Removal happens only after a full pass, so a failure part-way through the loop
                // leaves queued entries for a later paint.
                if (drop != null) foreach (var dk in drop) _fpPocLife.Remove(dk);
            }
            catch { }
        }

        // Track zero print prices per bar for the zero-print lines; rolling cap mirrors FpUaObserve.
        internal void FpZeroPrintObserve(long barTk, double price, sbyte side)
        {
            // Price is scaled by 1e6 and rounded for the key, so float noise below one millionth
            // does not create duplicate entries.
            var key = (barTk, (long)Math.Round(price * 1e6));
            if (!_fpZpLife.ContainsKey(key)) _fpZpLife[key] = (price, side, new LevelLifeState());
            // Same 2400 and 2000 limits as the other registries. Here the sort uses only the bar
            // ticks, so pruning removes the oldest bars' prints first.
            if (_fpZpLife.Count > VS_MAX_REGISTRY)
            {
                var keys = new System.Collections.Generic.List<(long, long)>(_fpZpLife.Keys);
                keys.Sort(static (a, b) => a.Item1.CompareTo(b.Item1));
                for (int i = 0; i < keys.Count - 2000; i++) _fpZpLife.Remove(keys[i]);
            }
        }

        // Zero-print rays on footprint profile rows, coloured by side.
        private void DrawZeroPrintsIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (!IsModuleActive(ZeroPrintEnabled, global::Trading.ComponentRegistry.ComponentRule.ReloadMarkersModule)) return;
            // Nothing to do when no zero print has been observed.
            if (_fpZpLife.Count == 0) return;
            try
            {
                EnsurePtBarPriceLookup();
                double tol = LevelLifeTol();
                var conv = chartWindow.CoordinatesConverter;
                var rect = chartWindow.ClientRectangle;
                long nowTk = LevelLifeNowTk();
                System.Collections.Generic.List<(long, long)> drop = null;
                var nameFont = OvFont(false, 7.5f, true, false);
                using var nameBack = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(185, 10, RP_VK_SHIFT, 22));
                foreach (var kv in _fpZpLife)
                {
                    long barTk = kv.Key.Item1; double price = kv.Value.Item1; var life = kv.Value.Item3;
                    AdvanceLevelLife(price, barTk, false, tol, life);
                    int alpha = 200;
                    float xEnd;
                    // Live zero prints run to the right edge at alpha 200. Ended ones stop at
                    // their end time at alpha 70 until their fade time passes.
                    if (life.EndTicks == 0) { xEnd = rect.Right; }
                    else { if (nowTk > LevelLifeFadeUntilTk(life.EndTicks)) { (drop ??= new System.Collections.Generic.List<(long, long)>()).Add(kv.Key); continue; }
                        try { xEnd = (float)conv.GetChartX(new System.DateTime(life.EndTicks, System.DateTimeKind.Utc)); } catch { continue; } alpha = 70; }
                    float x1;
                    try { x1 = (float)conv.GetChartX(new System.DateTime(barTk, System.DateTimeKind.Utc)); } catch { continue; }
                    if (xEnd < rect.Left || x1 > rect.Right) continue;
                    int y;
                    try { y = (int)conv.GetChartY(price); } catch { continue; }
                    if (y < rect.Top - 4 || y > rect.Bottom + 4) continue;
                    // The side sign chooses the colour: a negative side gets the first colour,
                    // zero or positive the second.
                    var c = kv.Value.Item2 < 0 ? System.Drawing.Color.FromArgb(alpha, 80, 215, 255) : System.Drawing.Color.FromArgb(alpha, 120, 240, 210);
                    // The pen comes from FpPen rather than a local using block.
                    g.DrawLine(FpPen(c, 1.1f, System.Drawing.Drawing2D.DashStyle.Solid), x1, y, xEnd, y);
                    // As with POCs, the label is only drawn on live lines that leave room before
                    // the right edge.
                    if (life.EndTicks == 0)
                    {
                        var label = Resources.TextResources.ZeroPrintLabel();
                        var sz = g.MeasureString(label, nameFont);
                        if (x1 + sz.Width < rect.Right)
                        using (var nameBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(Math.Min(240, alpha + SwingLegLookback), c.R, c.G, c.B)))
                        {
                            g.FillRectangle(nameBack, x1, y - sz.Height - 1f, sz.Width + 2f, sz.Height);
                            g.DrawString(label, nameFont, nameBrush, x1 + 1f, y - sz.Height - 1f);
                        }
                    }
                }
                if (drop != null) foreach (var dk in drop) _fpZpLife.Remove(dk);
            }
            catch { }
        }

        // Extend a footprint bar's unfinished high (probe-up) / low (probe-down) as a line until its life ends.
        private void DrawUnfinishedAuctionIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            // Once UaRetired is set, lines are drawn only when FootprintUnfinishedAuctionShow is
            // on.
            if (UaRetired && !FootprintUnfinishedAuctionShow) return; // retired + the UA option off -> skip
            // Either the enabled or the show option is enough to pass the module check.
            if (!IsModuleActive(FootprintUnfinishedAuctionEnabled || FootprintUnfinishedAuctionShow, global::Trading.ComponentRegistry.ComponentRule.ReloadMarkersModule)) return;
            if (_fpUaLife.Count == 0) return;
            try
            {
                EnsurePtBarPriceLookup();
                double tol = LevelLifeTol();
                var conv = chartWindow.CoordinatesConverter;
                var rect = chartWindow.ClientRectangle;
                long nowTk = LevelLifeNowTk();
                System.Collections.Generic.List<long> drop = null;
                var nameFont = OvFont(false, 7.5f, true, false);
                using var nameBack = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(185, 10, RP_VK_SHIFT, 22));
                foreach (var kv in _fpUaLife)
                {
                    // Decodes the registry key: shifting right restores the bar ticks, and the low
                    // bit 1 marks a high, 0 a low.
                    long barTk = kv.Key >> 1; bool hi = (kv.Key & 1L) == 1L;
                    double price = kv.Value.Item1; var life = kv.Value.Item2;
                    AdvanceLevelLife(price, barTk, false, tol, life);
                    int alpha = 200;
                    float xEnd;
                    // Live lines use alpha 200 to the right edge. Ended ones use alpha 80 up to
                    // their end time until the fade time passes.
                    if (life.EndTicks == 0) { xEnd = rect.Right; }
                    else { if (nowTk > LevelLifeFadeUntilTk(life.EndTicks)) { (drop ??= new System.Collections.Generic.List<long>()).Add(kv.Key); continue; }
                        try { xEnd = (float)conv.GetChartX(new System.DateTime(life.EndTicks, System.DateTimeKind.Utc)); } catch { continue; } alpha = 80; }
                    float x1;
                    try { x1 = (float)conv.GetChartX(new System.DateTime(barTk, System.DateTimeKind.Utc)); } catch { continue; }
                    if (xEnd < rect.Left || x1 > rect.Right) continue;
                    int y;
                    try { y = (int)conv.GetChartY(price); } catch { continue; }
                    if (y < rect.Top - 4 || y > rect.Bottom + 4) continue;
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(alpha, 186, 132, 232), 1.2f))
                        g.DrawLine(pen, x1, y, xEnd, y);
                    // Set only when a line passed the visibility checks and was drawn.
                    _olSeenUa = true;
                    // Unlike POC and zero-print lines, unfinished-auction lines are labelled
                    // whether live or faded.
                    var label = hi ? Resources.TextResources.ProbeUpLabel() : Resources.TextResources.ProbeDownLabel(); // probe-up (unfinished at the high) / probe-down
                    var sz = g.MeasureString(label, nameFont);
                    // A high's label sits above the line and a low's below it, so the text points
                    // away from the bar.
                    float ty = hi ? y - sz.Height - 1f : y + 1f;
                    if (x1 + sz.Width < rect.Right)
                    using (var nameBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(Math.Min(235, alpha + 35), 200, 156, 240)))
                    {
                        g.FillRectangle(nameBack, x1, ty, sz.Width + 2f, sz.Height);
                        g.DrawString(label, nameFont, nameBrush, x1 + 1f, ty);
                    }
                }
                if (drop != null) foreach (var dk in drop) _fpUaLife.Remove(dk);
            }
            catch { }
        }

        // ── STACKED / PINNED VOLUME ZONE: draw one zone as a horizontal band from its start time.
        // Stacked (faded) = light fill up to the time its life ended;
        // Pinned (live) = band to the right edge that fades with its age in bars; the part up to the next bar is outlined,
        // the part beyond it is hatched.

        private void DrawOneStackedZone(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, System.Drawing.Rectangle clip, global::App.Planning.SignalInfo ev, long nowTk, long ivTk, int maxAgeBars, bool faded)
        {
            // Draws a single zone. It sets _olSeenStackedZone only if the band intersects the clip
            // rectangle.
            var conv = chartWindow.CoordinatesConverter;
            bool buy = ev.Direction > 0;
            var life = ev.Handle;
            float visRight, xStart, top, bot, rightEdge;
            System.Drawing.Color baseCol;
            int fillA, outlineA;
            if (!faded)
            {
                // pinned: runs to the right edge, alphas shrink with the zone's age in bars
                visRight = clip.Right;
                // pin is the zone's age in bars relative to maxAgeBars. Example: pin 0.5 gives
                // fillA 28 - 8 = 20, and pin 0 keeps fillA 28 and outlineA 120.
                double pin = global::App.Licensing.StatisticsHelpers.RatioOfCount(global::App.Licensing.StatisticsHelpers.StepsBetween(nowTk, ev.Time.Ticks, ivTk), maxAgeBars);
                fillA = 28 - (int)(pin * 16); outlineA = 120 - (int)(pin * AbsorptionMinAttackVolume);
            }
            else
            {
                // A faded zone needs a recorded life, because its right edge is the life's end
                // time.
                if (life == null) return; // no life recorded → nothing to draw as stacked
                try { visRight = (float)conv.GetChartX(new System.DateTime(life.EndTicks, System.DateTimeKind.Utc)); } catch { return; }
                // Faded zones use fixed alphas instead of the age-based ones.
                fillA = DomSvaDiskCap; outlineA = 55;
            }
            try { xStart = (float)conv.GetChartX(ev.Time); } catch { return; }
            // Skips empty or inverted spans and spans wholly outside the clip horizontally. A
            // conversion failure aborts the zone.
            if (visRight <= xStart || visRight < clip.Left || xStart > clip.Right) return;
            // The band is vertically bounded by the Strength and Entry prices. They are swapped
            // below if needed, so either may be the higher price.
            try { top = (float)conv.GetChartY(ev.Strength); bot = (float)conv.GetChartY(ev.Entry); } catch { return; }
            if (bot < top) { float t = top; top = bot; bot = t; }
            // Minimum height of 2 px, so a zone whose two prices coincide stays visible.
            float h = Math.Max(2f, bot - top);
            if (top > clip.Bottom || top + h < clip.Top) return;
            _olSeenStackedZone = true;
            // Direction above 0 means buy (green). Zero or negative means sell (red).
            baseCol = buy ? System.Drawing.Color.FromArgb(255, 80, 210, 130) : System.Drawing.Color.FromArgb(255, 235, 95, 95);
            // split point = one bar-width past the current bar time, kept inside the band
            try { rightEdge = ivTk > 0 ? (float)conv.GetChartX(new System.DateTime(nowTk + ivTk, System.DateTimeKind.Utc)) : visRight; } catch { rightEdge = visRight; }
            // rightEdge is kept between xStart and visRight. With ivTk of 0 or less it equals
            // visRight, so the whole band is drawn as the old part.
            if (rightEdge > visRight) rightEdge = visRight; if (rightEdge < xStart) rightEdge = xStart;
            if (faded)
            {
                // stacked: light fill to its own end time, no outline
                using (var f = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(22, baseCol.R, baseCol.G, baseCol.B))) g.FillRectangle(f, xStart, top, visRight - xStart, h);
            }
            else
            {
                // a thin band (under 10px) is drawn as two fills; a taller band gets outlines and a hatched part.
                bool isLine = h < 10f;
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(outlineA, baseCol.R, baseCol.G, baseCol.B), 1f))
                {
                    // Bands under 10 px cannot show outlines and hatching clearly, so both parts
                    // are solid fills: the old part at up to alpha 90, the part past the next bar
                    // at up to alpha 140.
                    if (isLine)
                    {
                        // old part and new part filled with different strengths
                        using (var oldStrong = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(System.Math.Min(90, fillA + 14), baseCol.R, baseCol.G, baseCol.B)))
                        {
                            if (rightEdge > xStart) g.FillRectangle(oldStrong, xStart, top, rightEdge - xStart, h);
                            if (visRight > rightEdge)
                            using (var newFaint = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(System.Math.Min(140, fillA + 46), baseCol.R, baseCol.G, baseCol.B)))
                                g.FillRectangle(newFaint, rightEdge, top, visRight - rightEdge, h);
                        }
                    }
                    else
                    {
                        // The right side is left open here, because the new part's rectangle
                        // outline closes the band at rightEdge.
                        if (rightEdge > xStart) // old part: top, bottom and left outline
                        {
                            g.DrawLine(pen, xStart, top, rightEdge, top); g.DrawLine(pen, xStart, top + h, rightEdge, top + h); g.DrawLine(pen, xStart, top, xStart, top + h);
                        }
                        if (visRight > rightEdge) // new part: hatched fill with an outline
                        {
                            // Hatch foreground is fillA + 42 capped at 255. Background is a third
                            // of fillA but at least 4, so the hatch keeps a faint tint.
                            using (var newTint = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.BackwardDiagonal, System.Drawing.Color.FromArgb(Math.Min(255, fillA + 42), baseCol.R, baseCol.G, baseCol.B), System.Drawing.Color.FromArgb(Math.Max(4, fillA / 3), baseCol.R, baseCol.G, baseCol.B)))
                                g.FillRectangle(newTint, rightEdge, top, visRight - rightEdge, h);
                            g.DrawRectangle(pen, rightEdge, top, visRight - rightEdge, h);
                        }
                    }
                }
                // The label needs at least 9 px of band height. It shows the buy or sell label,
                // the separator and the zone's bar count.
                if (!faded && h >= 9f)
                {
                    string lab = (buy ? Resources.TextResources.BuyZoneLabel() : Resources.TextResources.SellZoneLabel()) + Resources.TextResources.LabelSeparator() + ev.BarCount.ToString();
                    var font = OvFont(false, 7.5f, true, false);
                    using (var text = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(205, baseCol.R, baseCol.G, baseCol.B)))
                    using (var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(150, 8, 13, 20)))
                    {
                        // The label is held at least 4 px inside the clip's left edge, so it stays
                        // readable when the zone starts off-screen.
                        float lx = Math.Max(xStart + 3f, clip.Left + 4f);
                        var sz = g.MeasureString(lab, font);
                        g.FillRectangle(back, lx - 1f, top + 1f, sz.Width + 2f, sz.Height);
                        g.DrawString(lab, font, text, lx, top + 1f);
                    }
                }
            }
        }

    }

}
