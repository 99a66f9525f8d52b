/*
 * Takes typed numeric settings entered in prompts, and writes chart rectangles and engine levels
 * to CSV files. FpqAskTyped opens a prompt that carries a validator from FpqTypedCheck and hands
 * the committed text to FpqEnqueuer. FpqDrainTyped later dequeues (act, text) pairs from
 * _fpqTyped, applies each through FpqApplyTyped, and asks for at most one settings refresh per
 * drain. Act values at or above ServerBufMaxTicks go to the DOM helpers with that offset removed.
 * Each export is reached through a Tick method that throttles by UTC time, skips the write when a
 * signature string matches the last one written, and overwrites a per-symbol file in a folder
 * under My Documents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Pending (act, text) commits. A ConcurrentQueue lets items be added on one thread while
        /// the TryDequeue loop in FpqDrainTyped runs on another, with no lock.
        /// </summary>
        private readonly ConcurrentQueue<(int, string)> _fpqTyped = new ConcurrentQueue<(int, string)>();
        /// <summary>
        /// The two signatures start as null, and the signatures built for comparison are never
        /// null, so the first export call always writes.
        /// </summary>
        private string _adaptiveBgKey, _lastBoxExportSignature, _lastEngineLvnSig;
        /// <summary>
        /// Default DateTime values mean the first call to each Tick method passes its throttle
        /// check.
        /// </summary>
        private DateTime _lastBoxCheckUtc, _lastBoxExportTime, _lastEngineLvnExport, _lastEngineLvnTickUtc;
        /// <summary>
        /// Rectangle count at the last write, compared together with the signature.
        /// </summary>
        private int _lastBoxExportCount;
        // --- Settings input typing: act index -> (min, max). ---
        private static (int min, int max) FpqTypedRange(int act) => act switch
        {
            209 => (2, 400),                  // BarStatsTapeControlPeriod
            210 => (1, ServerBufMaxTicks),    // PowerTradeMinTotalVolume
            211 => (1, ServerBufMaxTicks),    // AggressionBucketMinVolume
            212 => (1, 50000),                // AbsorptionMinVolume
            214 => (0, 100000),               // PowerTradeDisplayWindowBars
            216 => (1, 500),                  // ZeroPrintMinVol
            218 => (1, SwingLegLookback),     // VolumeShelfMaxActive
            219 => (0, 2),                    // VolumeShelfLabelMode
            221 => (0, 50000),                // VolumeShelfMinVolume
            222 => (0, 200),                  // VolumeShelfLabelMax
            223 => (1, 3),                    // VolumeShelfMinScales
            224 => (0, 100000),               // VolumeShelfShowMin
            225 => (10, 85),                  // FootprintProfileWidthPct
            226 => (10, 34),                  // BarStatsRowHeight
            227 => (1, 100),                  // FootprintValueAreaPercent
            242 => (1, 100),                  // IbCarryDays
            243 => (1, 50),                   // VpSessionSplitMinutes
            244 => (1, 10),                   // VtQpStepDays
            _ => (0, 1000000)
        };

        // Validator returning null when ok, else an error message.
        private Func<string, string?> FpqTypedCheck(int act)
        {
            // DOM fields are encoded as offset acts. For example, act ServerBufMaxTicks + 10
            // becomes DOM act 10. The ?? fallback guarantees a non-null validator whatever
            // DqTypedCheckP leaves in vc.
            if (act >= ServerBufMaxTicks) { Func<string, string?>? vc = null; DqTypedCheckP(act - ServerBufMaxTicks, ref vc); return vc ?? global::Trading.InputPrompt.CreateIntValidator(0, 1000000); }
            switch (act)
            {
                // Act 215 does not use the range table. FpqApplyTyped accepts either an auto word
                // or a number clamped to 1..50 for it.
                case 215: return DelegateCache.Instance.ValidateSmallCount;
                // These two acts also have 0..100000 entries in FpqTypedRange, and FpqApplyTyped
                // still clamps to those values on apply.
                case 214: case 224: return DelegateCache.Instance.ValidateLargeCount;
                // Act 217 is the only decimal setting outside the DOM path. Its bounds match the
                // clamp in FpqApplyTyped.
                case 217: return global::Trading.InputPrompt.CreateDoubleValidator(1.5, ModeTransitionDelta);
                // Act 216 breaks out to the range validator, which gives 1..500.
                case 216: break;
                default:
                    // Acts 240 and 241 hold time values, which FpqApplyTyped parses with
                    // TimeSpan.TryParseExact.
                    if (act >= 240 && act <= 241) return DelegateCache.Instance.ParseTimeSpanOrNull;
                    break;
            }
            // Any act not in the table falls back to 0..1000000.
            var rk = FpqTypedRange(act); var rg = rk.min; var rx = rk.max;
            return global::Trading.InputPrompt.CreateIntValidator(rg, rx);
        }

        // Auto tokens accepted by the label editors.
        private static bool IsAutoWord(string? s)
        { var t = global::Trading.InputPrompt.NormalizeInput(s); return string.Equals(t, Resources.TextResources.adB(), StringComparison.OrdinalIgnoreCase) || string.Equals(t, Resources.TextResources.wj(), StringComparison.OrdinalIgnoreCase); }

        // Prompt for a typed value of the given setting.
        private void FpqAskTyped(int act)
        {
            // The enqueuer carries owner and id so the commit callback can tie the text to this
            // setting.
            var prompt = new FpqEnqueuer();
            prompt.owner = this;
            prompt.id = act;
            // Title and message come from _fpqTypeCur keyed by act. A missing entry falls back to
            // the same resource text for both.
            string t = _fpqTypeCur.TryGetValue(prompt.id, out (string ttl, string msg) x) ? x.ttl : Resources.TextResources.DefaultSymbolName();
            string p = _fpqTypeCur.TryGetValue(prompt.id, out (string ttl, string msg) x2) ? x2.msg : Resources.TextResources.DefaultSymbolName();
            // Nothing is applied here. The committed text goes only to prompt.EnqueueFpqLine.
            global::Trading.InputPrompt.Show(t, p, Resources.TextResources.agZ(), FpqTypedCheck(prompt.id), new Action<string>(prompt.EnqueueFpqLine));
        }

        // Drain typed commits; one settings refresh at most.
        internal void FpqDrainTyped()
        {
            // Set when any commit reports that a refresh is needed.
            bool ch = false;
            // Each item has its own try, so an item that throws (int.Parse on non-numeric text,
            // for example) is dropped alone. The loop runs until the queue is empty, including
            // items added during the drain.
            while (_fpqTyped.TryDequeue(out var it)) { try { if (FpqApplyTyped(it.Item1, it.Item2)) ch = true; } catch { } }
            // The refresh runs once per batch: three successful commits lead to a single
            // InvalidateSettingsCache call.
            if (ch) { try { InvalidateSettingsCache(); } catch { } }
        }
        // Validate/clamp a typed DOM numeric value and apply it.
        private void DqApplyTypedP(int act, string? txt, ref bool done)
        {
            // Only the bounds are used here. Item3, the decimal flag, matters only when choosing a
            // validator.
            var rk = DqTypedRange(act); var rg = rk.Item1; var rx = rk.Item2;
            // Parsing uses the invariant culture with NumberStyles.Float, so "2.5" parses and
            // "2,5" fails. On failure the method returns with done still false.
            if (!double.TryParse(global::Trading.InputPrompt.NormalizeInput(txt), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ag)) return;
            // The value is clamped before rounding. With range 1..10, input 12.7 becomes 10.
            ag = Math.Max(rg, Math.Min(rx, ag));
            // Math.Round uses round-half-to-even by default, so 2.5 gives 2 and 3.5 gives 4.
            int v = (int)Math.Round(ag);
            switch (act)
            {
                case 10: DomLadderWidthPx = v; break;
                case 12: DomLadderWindowTicks = v; break;
                case 14: DomAddPullWindowSec = v; break;
                // Case 16 keeps one decimal of the clamped double instead of v, so 2.46 is stored
                // as 2.5.
                case 16: DomLargeLotMult = Math.Round(ag, 1); break;
                case 22: DomTapeRows = v; break;
                case 24: DomTapeGroupMs = v; break;
                case 26: DomTapeMinSize = v; break;
                case 28: DomPowerMeterSec = v; break;
                case 73: DomRecentResetMs = v; break;
                case 79: DomProfile2Minutes = v; break;
                case 84: DomMboMinSize = v; break;
                case 86: DomMboHighlightSize = v; break;
                // An unknown DOM act leaves done false and skips DomEnsure.
                default: return;
            }
            // done = true makes FpqApplyTyped report that a refresh is needed.
            done = true;
            // DomEnsure runs after the property is set. Its exceptions are swallowed, so the new
            // value stays.
            try { DomEnsure(); } catch { }
        }
        // Validator for a DOM numeric field (decimal or whole-number range).
        private void DqTypedCheckP(int act, ref Func<string, string?>? chk)
        {
            // Item3 picks the decimal validator. The integer path truncates the bounds when
            // casting, so 0.5 becomes 0.
            var rk = DqTypedRange(act); var rg = rk.Item1; var rx = rk.Item2; bool di = rk.Item3;
            chk = di ? global::Trading.InputPrompt.CreateDoubleValidator(rg, rx) : global::Trading.InputPrompt.CreateIntValidator((int)rg, (int)rx);
        }

        // Apply a committed typed value. Returns true if a refresh is needed.
        private bool FpqApplyTyped(int act, string txt)
        {
            // DOM acts return whatever DqApplyTypedP sets: false for unparsed text or an unknown
            // act.
            if (act >= ServerBufMaxTicks) { bool di = false; DqApplyTypedP(act - ServerBufMaxTicks, txt, ref di); return di; }
            string u = global::Trading.InputPrompt.NormalizeInput(txt);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Matches either auto resource word, ignoring case, the same test that IsAutoWord
            // makes.
            bool auto = string.Equals(u, Resources.TextResources.adB(), StringComparison.OrdinalIgnoreCase) || string.Equals(u, Resources.TextResources.wj(), StringComparison.OrdinalIgnoreCase);
            if (act == 215)																		// price step ticks (auto or 1..50)
            {
                // Auto only sets the flag and leaves FootprintPriceStepTicks as it was. A number
                // clears auto and is clamped, so 80 gives 50 and 0 gives 1. Non-numeric text
                // throws from int.Parse.
                if (auto) FootprintPriceStepAuto = true;
                else { FootprintPriceStepAuto = false; FootprintPriceStepTicks = Math.Max(1, Math.Min(50, int.Parse(u, inv))); }
                return true;
            }
            if (act == 217)																		// shelf strength (decimal)
            {
                // double.Parse throws on bad text. Otherwise the value is clamped to
                // 1.5..ModeTransitionDelta.
                VolumeShelfStrength = Math.Max(1.5, Math.Min(ModeTransitionDelta, double.Parse(u, inv)));
                return true;
            }
            if (act == 240 || act == 241)
            {
                // Only the two resource formats are accepted. A mismatch returns false and changes
                // nothing.
                if (!TimeSpan.TryParseExact(u, new[] { Resources.TextResources.aIc(), Resources.TextResources.aID() }, inv, out var ab)) return false;
                // The first argument is true for act 240 and false for act 241.
                VtQpStepSession(act == 240, true, ab);
                return true;
            }
            // An auto word becomes 0 before clamping. That is 0 for act 214, but 1 for act 216,
            // whose range starts at 1.
            int z = auto ? 0 : int.Parse(u, inv);
            var rk = FpqTypedRange(act); var rg = rk.min; var rx = rk.max;
            // Example: act 225 entered as 90 is stored as 85.
            z = Math.Max(rg, Math.Min(rx, z));
            switch (act)
            {
                case 209: BarStatsTapeControlPeriod = z; return true;
                case 210: PowerTradeMinTotalVolume = z; return true;
                case 211: AggressionBucketMinVolume = z; return true;
                case 212: AbsorptionMinVolume = z; return true;
                case 214: PowerTradeDisplayWindowBars = z; return true;
                case 216: ZeroPrintMinVol = z; return true;
                case 218: VolumeShelfMaxActive = z; return true;
                case 219: VolumeShelfLabelMode = z; return true;
                case 221: VolumeShelfMinVolume = z; return true;
                case 222: VolumeShelfLabelMax = z; return true;
                case 223: VolumeShelfMinScales = z; return true;
                case 224: VolumeShelfShowMin = z; return true;
                case 225: FootprintProfileWidthPct = z; return true;
                case 226: BarStatsRowHeight = z; return true;
                case 227: FootprintValueAreaPercent = z; return true;
                // Acts 242, 243 and 244 map to VtQpStepInt indexes 0, 1 and 3.
                case 242: VtQpStepInt(0, true, z); return true;
                case 243: VtQpStepInt(1, true, z); return true;
                case 244: VtQpStepInt(3, true, z); return true;
            }
            // Acts without a case, such as 213 or 220, change nothing and need no refresh, though
            // int.Parse may already have thrown.
            return false;
        }

        // Start a background adaptive compute if the key changed.
        private void KickAdaptiveBackgroundCompute(string symbol)
        {
            // Current settings are copied into the state object before the task is started.
            var state = new AdaptiveComputeState();
            state.symbol = symbol;
            // A null or empty symbol returns before the key is touched.
            if (string.IsNullOrEmpty(state.symbol)) return;
            state.period = BTAdaptiveLookbackDays;
            state.price = BTAdaptiveFactor;
            state.side = BTAdaptivePercentile;
            state.volume = PowerTradeMinTotalVolume;
            // The key joins symbol, period, formatted price and side. state.volume is not part of
            // it, so changing only PowerTradeMinTotalVolume does not start a new compute.
            string kab = state.symbol + Resources.TextResources.aS() + state.period + Resources.TextResources.aS() + state.price.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aS() + state.side;
            if (_adaptiveBgKey == kab) return;            // already running or cached for this exact key
            // The key is stored before the task starts, so repeat calls with the same key return
            // at the check above even while the first run is still going.
            _adaptiveBgKey = kab;
            // Fire and forget.
            _ = Task.Run(new Action(state.SendOrderSafe));
        }

        // Per-symbol path for the user-rectangles CSV.
        private string? GetUserBoxesQuantowerPath()
        {
            try
            {
                // The folder is created if missing. Any exception returns null, which makes
                // callers skip the write.
                string pos = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string pos2 = Path.Combine(pos, Resources.TextResources.Dk());
                if (!Directory.Exists(pos2)) Directory.CreateDirectory(pos2);
                // Without a symbol, a fixed resource name is used.
                string prj = Symbol?.Name ?? Resources.TextResources.aId();
                return Path.Combine(pos2, prj + Resources.TextResources.aIE());
            }
            catch { return null; }
        }

        // User-drawn rectangles → CSV. The write is skipped when the drawings are unchanged.
        //
        // Row columns: index, top, bottom, earlier time, later time, label,
        // position relative to the last price, write time (UTC).
        public void ExportUserRectanglesToCSV()
        {
            try
            {
                // With no chart there is nothing to export, and the dedup state is left unchanged.
                if (CurrentChart == null) return;

                var drawings = CurrentChart.Drawings;
                if (drawings == null) return;
                // The cast on null selects the Symbol-typed overload of GetAll.
                var all = drawings.GetAll((TradingPlatform.BusinessLayer.Symbol)null);
                if (all == null) return;

                // ToList fixes the set of drawings, so the signature loop and the row loop see the
                // same drawings.
                var user = all.Where(new Func<IDrawing, bool>(DelegateCache.Instance.IsDrawingOfKind)).ToList();

                var userSig = new List<string>();
                foreach (var d in user)
                {
                    try
                    {
                        var p1 = d.GetPoint(0);
                        var p2 = d.GetPoint(1);
                        // Each drawing contributes its Id plus the time ticks and price of both
                        // points. A drawing whose GetPoint throws is left out of the signature.
                        userSig.Add($"{d.Id}{Resources.TextResources.v()}{p1.Item1.Ticks}{Resources.TextResources.v()}{p1.Item2}{Resources.TextResources.v()}{p2.Item1.Ticks}{Resources.TextResources.v()}{p2.Item2}");
                    }
                    catch { }
                }
                string sigStr = string.Join(Resources.TextResources.aIe(), userSig);
                // Both values must match to skip. The count catches cases the signature cannot:
                // adding a drawing whose points throw changes the count but not the signature.
                if (sigStr == _lastBoxExportSignature && user.Count == _lastBoxExportCount) return;

                // The path, and any directory creation, is resolved only after the dedup check
                // passes.
                string? path = GetUserBoxesQuantowerPath();
                if (path == null) return;

                var lines = new System.Collections.Generic.List<string>();
                lines.Add(Resources.TextResources.aIF());
                int idx = 0;
                double curPrice = 0;
                // With no symbol or a failed read, curPrice stays 0 and every row gets the aIf()
                // value.
                try { curPrice = Symbol?.Last ?? 0; } catch { }

                foreach (var d in user)
                {
                    // idx is incremented before the try, so a drawing that throws leaves a gap in
                    // the numbering, for example rows 1 and 3.
                    idx++;
                    try
                    {
                        var p1 = d.GetPoint(0);
                        var p2 = d.GetPoint(1);
                        double boxTop = Math.Max(p1.Item2, p2.Item2);
                        double boxBot = Math.Min(p1.Item2, p2.Item2);
                        // Bounds do not depend on which corner was placed first. Points (10:05,
                        // 101) and (10:00, 99) give top 101, bottom 99, c1 10:00 and c2 10:05.
                        DateTime c1 = p1.Item1 < p2.Item1 ? p1.Item1 : p2.Item1;
                        DateTime c2 = p1.Item1 > p2.Item1 ? p1.Item1 : p2.Item1;

                        string typ = Resources.TextResources.aIf();
                        if (curPrice > 0)
                        {
                            // The box midpoint is compared with the last price. For 101/99 the
                            // midpoint is 100: with last 99.5 it gets aIG(), and with last 100 or
                            // more it gets aIf().
                            double xa = (boxTop + boxBot) / 2.0;
                            if (xa > curPrice) typ = Resources.TextResources.aIG();
                            else typ = Resources.TextResources.aIf();
                        }

                        // Each row gets its own UtcNow stamp.
                        string when = DateTime.UtcNow.ToString(Resources.TextResources.nY());
                        // aT() occurrences in the Id are replaced with cf(). A null Id becomes
                        // aIg() followed by the row number.
                        string label = (d.Id?.Replace(Resources.TextResources.aT(), Resources.TextResources.cf())) ?? $"{Resources.TextResources.aIg()}{idx}";

                        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Prices are formatted with the invariant culture. The DateTime ToString
                        // calls pass no culture, so they use the current culture.
                        lines.Add($"{idx}{Resources.TextResources.aT()}{boxTop.ToString(Resources.TextResources.ca(), inv)}{Resources.TextResources.aT()}{boxBot.ToString(Resources.TextResources.ca(), inv)}{Resources.TextResources.aT()}{c1.ToString(Resources.TextResources.nY())}{Resources.TextResources.aT()}{c2.ToString(Resources.TextResources.nY())}{Resources.TextResources.aT()}{label}{Resources.TextResources.aT()}{typ}{Resources.TextResources.aT()}{when}");
                    }
                    catch { }
                }

                // The whole file is overwritten on every write.
                File.WriteAllLines(path, lines);
                // Dedup state changes only after a successful write, so a failed write is tried
                // again on the next call.
                _lastBoxExportTime = DateTime.UtcNow;
                _lastBoxExportCount = user.Count;
                _lastBoxExportSignature = sigStr;
                try
                {
                    Console.WriteLine($"{Resources.TextResources.aIH()}{user.Count}{Resources.TextResources.aIh()}{Path.GetFileName(path)}");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any failure in the export ends up here and only logs the message.
                try { Console.WriteLine($"{Resources.TextResources.aII()}{ex.Message}"); } catch { }
            }
        }

        // Throttled auto-export of user rectangles to CSV (at most every 2 seconds).
        public void TickUserBoxesExport()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // The check time is updated before the export, even if the export fails. Calls at
                // 0.0 s, 1.5 s and 2.1 s export at 0.0 s and 2.1 s.
                if ((now - _lastBoxCheckUtc).TotalSeconds < 2) return;
                _lastBoxCheckUtc = now;
                ExportUserRectanglesToCSV();
            }
            catch { }
        }

        // Build the engine CSV path for the current symbol. Lives next to the user-boxes CSV.
        private string? GetEngineLvnCsvPath()
        {
            try
            {
                string pos = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string pos2 = Path.Combine(pos, Resources.TextResources.Dk());
                if (!Directory.Exists(pos2)) Directory.CreateDirectory(pos2);
                string prj = Symbol?.Name ?? Resources.TextResources.aId();
                // Same folder as the rectangles file, with a different suffix.
                return Path.Combine(pos2, prj + Resources.TextResources.aIi());
            }
            catch { return null; }
        }

        // Write the engine's current LVN list to CSV, one row per level found.
        // Dedup against the last write with a signature of the level bounds — if nothing
        // changed, skip the file IO.
        internal void ExportEngineLvnSnapshot(global::App.Planning.IndicatorState? snapshot)
        {
            try
            {
                if (snapshot == null) return;
                // The signature covers BO, Bo, BS, Bs, Bt, BU and Bp only. A change confined to
                // other snapshot fields, such as guh, BP or gul, does not trigger a rewrite.
                string kj = snapshot.BO.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.Bo.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.BS.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.Bs.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.Bt.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.BU.ToString(Resources.TextResources.ca()) + Resources.TextResources.v() + snapshot.Bp.ToString(Resources.TextResources.bV());
                if (kj == _lastEngineLvnSig) return;

                string? path = GetEngineLvnCsvPath();
                if (path == null) return;

                var lines = new System.Collections.Generic.List<string>();
                lines.Add(Resources.TextResources.aIJ());
                int count = 0;
                // One timestamp is shared by every row of this write, unlike the per-row stamps in
                // the rectangle export.
                string pk = DateTime.UtcNow.ToString(Resources.TextResources.nY());

                // A row is written only when both values are positive. count numbers only the rows
                // written, so if only the second and third pairs qualify they become rows 1 and 2.
                if (snapshot.BO > 0 && snapshot.Bo > 0)
                {
                    count++;
                    // Midpoint of the pair: BO 101 and Bo 99 give 100.
                    double afi = (snapshot.BO + snapshot.Bo) / 2.0;
                    // aT() occurrences in guh are replaced with cf(). A null guh uses ci().
                    string label = snapshot.guh?.Replace(Resources.TextResources.aT(), Resources.TextResources.cf()) ?? Resources.TextResources.ci();
                    // The smaller-named field, Bo, is written before BO, and the same order holds
                    // in the other rows.
                    lines.Add($"{count}{Resources.TextResources.aIj()}{snapshot.Bo.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{snapshot.BO.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{afi.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{label}{Resources.TextResources.aT()}{snapshot.Bp.ToString(Resources.TextResources.bV())}{Resources.TextResources.aT()}{snapshot.BP.ToString(Resources.TextResources.DG())}{Resources.TextResources.aT()}{snapshot.guj}{Resources.TextResources.aT()}{pk}");
                }
                if (snapshot.BS > 0 && snapshot.Bs > 0)
                {
                    count++;
                    double afj = (snapshot.BS + snapshot.Bs) / 2.0;
                    lines.Add($"{count}{Resources.TextResources.aIK()}{snapshot.Bs.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{snapshot.BS.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{afj.ToString(Resources.TextResources.ca())}{Resources.TextResources.aIk()}{snapshot.Bp.ToString(Resources.TextResources.bV())}{Resources.TextResources.aT()}{snapshot.BT.ToString(Resources.TextResources.DG())}{Resources.TextResources.aIL()}{pk}");
                }
                if (snapshot.Bt > 0 && snapshot.BU > 0)
                {
                    count++;
                    double afk = (snapshot.Bt + snapshot.BU) / 2.0;
                    lines.Add($"{count}{Resources.TextResources.aIl()}{snapshot.BU.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{snapshot.Bt.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{afk.ToString(Resources.TextResources.ca())}{Resources.TextResources.aIk()}{snapshot.Bp.ToString(Resources.TextResources.bV())}{Resources.TextResources.aT()}{snapshot.Bu.ToString(Resources.TextResources.DG())}{Resources.TextResources.aIL()}{pk}");
                }
                // The fourth row also requires gul to be true.
                if (snapshot.gul && snapshot.BV > 0 && snapshot.Bv > 0)
                {
                    count++;
                    double afl = (snapshot.BV + snapshot.Bv) / 2.0;
                    lines.Add($"{count}{Resources.TextResources.aIM()}{snapshot.Bv.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{snapshot.BV.ToString(Resources.TextResources.ca())}{Resources.TextResources.aT()}{afl.ToString(Resources.TextResources.ca())}{Resources.TextResources.aIm()}{snapshot.Bp.ToString(Resources.TextResources.bV())}{Resources.TextResources.aT()}{snapshot.BW.ToString(Resources.TextResources.DG())}{Resources.TextResources.aIL()}{pk}");
                }

                File.WriteAllLines(path, lines);
                _lastEngineLvnExport = DateTime.UtcNow;
                // The signature is stored only after the write succeeds, so a failed write is
                // retried on the next tick.
                _lastEngineLvnSig = kj;
                // The log reports how many rows were written, not counting the header.
                try { Console.WriteLine($"{Resources.TextResources.aIN()}{count}{Resources.TextResources.aIn()}{Path.GetFileName(path)}"); } catch { }
            }
            catch (Exception ex)
            {
                try { Console.WriteLine($"{Resources.TextResources.aIO()}{ex.Message}"); } catch { }
            }
        }

        // Throttled call site for the engine LVN export.
        internal void TickEngineLvnExport(global::App.Planning.IndicatorState? snapshot)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // The throttle interval is ModeInactiveThreshold seconds. The tick time is updated
                // before the export runs, whatever its outcome.
                if ((now - _lastEngineLvnTickUtc).TotalSeconds < ModeInactiveThreshold) return;
                _lastEngineLvnTickUtc = now;
                ExportEngineLvnSnapshot(snapshot);
            }
            catch { }
        }
    }
}
