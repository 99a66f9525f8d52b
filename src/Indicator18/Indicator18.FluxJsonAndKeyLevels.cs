/*
 * Handles three jobs for the indicator: painting recent flux signal fires on the chart, loading
 * user-defined flux patterns from a JSON file, and gathering key price levels into one list. Fires
 * are copied out of _fluxFires under _fluxLock and drawn afterwards as arrows with labels.
 * GetFluxJsonPatterns finds the file, writes a template when it is missing, and re-parses only
 * when the file's write time changes, building a tree of composite and leaf condition nodes.
 * FeedKeyLevelsSessionVp and FeedKeyLevelsPreviousPeriod take bars in time order to build the
 * session volume profile and running day, week and month OHLC; CollectKeyLevels then reads that
 * state, plus the VWAP band values, into a fresh list.
 */
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Contracts;
using Trading;
using TextResources = Resources.TextResources;
  

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // Flux presets and key-level pivots.
        [InputParameter("Flux JSON custom patterns", 2583)] public bool FluxJsonConfigEnabled = false;
        /// <summary>
        /// The three preset switches turn the built-in flux presets on or off one by one, apart
        /// from the JSON switch above, which only gates GetFluxJsonPatterns.
        /// </summary>
        [InputParameter("Flux preset 1", 2583)] public bool FluxPreset1Enabled = true;
        [InputParameter("Flux preset 2", 2584)] public bool FluxPreset2Enabled = true;
        [InputParameter("Flux preset 3", 2584)] public bool FluxPreset3Enabled = true;
        /// <summary>
        /// Bounded to 1.5..20 in steps of 0.1 with one decimal, so the ratio can never drop to 1 or
        /// below.
        /// </summary>
        [InputParameter("Flux footprint imbalance ratio", 2585, 1.5, 20, 0.1, 1)] public double FootprintImbalanceRatio = 3;
        /// <summary>
        /// Whole numbers from 2 to 20, so a stack is at least two levels.
        /// </summary>
        [InputParameter("Flux footprint stacked levels", 2585, 2, 20, 1, 0)] public int FootprintStackedThreshold = 3;
        /// <summary>
        /// Also used as the fallback gap argument for absorption leaves read from JSON, floored at
        /// 0 there.
        /// </summary>
        [InputParameter("Absorption max range (ticks)", 2586, 0, 100, 1, 0)] public int AbsorptionMaxRangeTicks = 3;
        /// <summary>
        /// Gates AddPivotKeyLevels; when false no pivot lines reach the key-level list.
        /// </summary>
        [InputParameter("Key levels: pivots", 2586)] public bool KeyLevelPivotEnabled = false;
        /// <summary>
        /// The stored values 0, 1 and 2 pick the prior day, week or month in AddPivotKeyLevels; any
        /// other value falls through to the day branch.
        /// </summary>
        [InputParameter("Key levels: pivot period", 2587, variants: new object[] { "Day", 0, "Week", 1, "Month", 2 })] public int KeyLevelPivotTimeframe = 0;
        /// <summary>
        /// The stored value picks the switch case in AddPivotKeyLevels; 0 and any unknown value
        /// give the floor formulas.
        /// </summary>
        [InputParameter("Key levels: pivot style", 2587, variants: new object[] { "Floor", 0, "Woodie", 1, "Range fractions", 2, "DeMark", 3, "Fibonacci", 4 })] public int KeyLevelPivotStyle = 0;

        // ============================================================
        // FLUX SIGNAL DRAW (ON-CHART)
        // Paints an arrow at each recent fire with the signal label.
        // ============================================================
        private void DrawFluxPatterns(Graphics g, IChartWindow chartWindow)
        {
        // module gates (FluxEngineEnabled)
            if (!IsModuleActive(FluxEngineEnabled, ComponentRegistry.ComponentRule.Level9)) return;
            // Without a coordinates converter no fire can be placed, so drawing stops before
            // taking the lock.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;

            // Snapshot recent fires under lock, render outside lock.
            List<FluxFire> snap = new List<FluxFire>();
            // Only the copy happens under the lock, so the thread adding fires is never held up by
            // GDI drawing.
            lock (_fluxLock)
            {
                // Keeps at most MetaorderDefaultMaxDurSec of the newest fires; with 120 fires and
                // a cap of 60, indices 60 to 119 are copied.
                int n = _fluxFires.Count;
                // Math.Max keeps the start at 0 when there are fewer fires than the cap.
                int start = Math.Max(0, n - MetaorderDefaultMaxDurSec);
                for (int i = start; i < n; i++) snap.Add(_fluxFires[i]);
            }
            // Nothing to draw, so the font and brushes are never created.
            if (snap.Count == 0) return;

            // Any exception from the converter or GDI is swallowed by the empty catch at the end,
            // so a bad fire cannot break the chart's paint pass.
            try
            {
                IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
                Rectangle chartArea = chartWindow.ClientRectangle;
                // One font serves all labels in this pass and is disposed when the loop ends.
                using (Font font = new Font(TextResources.aD(), 7.5f, FontStyle.Bold))
                {
                    foreach (FluxFire fire in snap)
                    {
                        // Fires whose time maps more than 30 pixels past either side of the client
                        // area are skipped; the margin lets arrows just off the edge still show
                        // partly.
                        float x = (float)cc.GetChartX(fire.Time);
                        if (x < chartArea.Left - 30 || x > chartArea.Right + 30) continue;
                        float y = (float)cc.GetChartY(fire.Price);
                        // Only the Compact outcome counts as long; every other outcome is drawn as
                        // a short, red and above the price.
                        bool isLong = fire.Outcome == FluxDirection.Compact;
                        Color bodyColor = isLong
                            ? Color.FromArgb(255, 70, 215, 130)
                            : Color.FromArgb(255, 240, 95, 95);
                        float arrowSize = 7f;
                        // Screen y grows downward, so a long arrow sits 18 px below the price and
                        // a short one 18 px above, keeping the marker off the bar itself.
                        float tipY = isLong ? y + 18f : y - 18f;
                        // For long, the tip is the top vertex (tipY - 7) with the base 7 px lower,
                        // so the triangle points up at the price; the short triangle is its
                        // mirror.
                        PointF[] arrow = isLong
                            ? new PointF[] { new PointF(x, tipY - arrowSize),
                                             new PointF(x - arrowSize, tipY + arrowSize),
                                             new PointF(x + arrowSize, tipY + arrowSize) }
                            : new PointF[] { new PointF(x, tipY + arrowSize),
                                             new PointF(x - arrowSize, tipY - arrowSize),
                                             new PointF(x + arrowSize, tipY - arrowSize) };
                        // Brush and pen are made per fire because the fill colour depends on the
                        // side; the white outline keeps the arrow visible on either background.
                        using (SolidBrush br = new SolidBrush(bodyColor))
                        using (Pen outline = new Pen(Color.FromArgb(230, 255, 255, 255), 1f))
                        {
                            // Fill first, then outline, so the outline stays on top.
                            g.FillPolygon(br, arrow);
                            g.DrawPolygon(outline, arrow);
                        }
                        // A fire with no message falls back to the default name resource, so
                        // nameRaw is never null below.
                        string nameRaw = fire.Message ?? TextResources.DefaultSymbolName();

                        // When the name starts with the resource prefix, the first five characters
                        // are dropped before display.
                        if (nameRaw.StartsWith(TextResources.qY(), StringComparison.OrdinalIgnoreCase)) nameRaw = nameRaw.Substring(5);
                        // A non-empty Reason takes precedence over the name; one resource
                        // substring in it is swapped for another before measuring.
                        string label = string.IsNullOrEmpty(fire.Reason) ? nameRaw : fire.Reason.Replace(TextResources.Cl(), TextResources.Fa());
                        // Measuring with the same font used for drawing makes the background box
                        // fit the text exactly.
                        SizeF sz = g.MeasureString(label, font);
                        // The label is centred horizontally on the arrow's x.
                        float boxX = x - sz.Width / 2f;
                        // The label goes past the arrow's base, 2 px below it for long and 2 px
                        // above it for short, so text never covers the price the tip points at.
                        float boxY = isLong ? tipY + arrowSize + 2f : tipY - arrowSize - sz.Height - 2f;
                        using (SolidBrush boxBg = new SolidBrush(Color.FromArgb(205, 19, 23, 30)))
                        using (SolidBrush txt = new SolidBrush(bodyColor))
                        {
                            // The dark box is 2 px wider on each side and 1 px taller at top and
                            // bottom than the text, giving a small margin.
                            g.FillRectangle(boxBg, boxX - 2f, boxY - 1f, sz.Width + 4f, sz.Height + 2f);
                            // Text uses the arrow's colour so label and marker read as one signal.
                            g.DrawString(label, font, txt, boxX, boxY);
                        }
                    }
                }
            }
            catch { /* chart drawing must never throw */ }
        }

        // ============================================================
        // FLUX JSON CUSTOM SIGNALS (gated by FluxJsonConfigEnabled)
        // Loads a user JSON file of custom signals, reloaded whenever
        // its modification time changes.
        // ============================================================

        private static string ResolveFluxJsonPath()
        {
            // An environment variable, when set and non-empty, picks the base folder; otherwise
            // the user profile folder is used.
            string home = Environment.GetEnvironmentVariable(TextResources.r());
            if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The file sits two folders below the base, named by resource strings.
            return System.IO.Path.Combine(home, TextResources.DataFolderName(), TextResources.HR(), TextResources.qy());
        }

        /// <summary>
        /// Returns the cached pattern list, reloading it only when the file's write time differs
        /// from the one last seen.
        /// </summary>
        private List<FluxJsonPattern> GetFluxJsonPatterns()
        {
            // When the feature is off, a new empty list is returned and the cache is left alone.
            if (!FluxJsonConfigEnabled) return new List<FluxJsonPattern>();
            // Any I/O or parse failure falls to the catch, which records the exception type in
            // FluxJsonStatus and returns whatever list was cached before.
            try
            {
                string path = ResolveFluxJsonPath();
                // A missing file gets a template written, and existence is checked again because
                // WriteFluxJsonTemplate swallows its own errors.
                if (!System.IO.File.Exists(path))
                {
                    // write a template on first miss so the
                    // user has something to edit
                    WriteFluxJsonTemplate(path);
                    // If the template could not be written, an empty list is returned and no
                    // timestamp is stored, so the next call tries again.
                    if (!System.IO.File.Exists(path)) return new List<FluxJsonPattern>();
                }
                DateTime mtime = System.IO.File.GetLastWriteTimeUtc(path);
                // Comparing against the stored time means a file is parsed once per save, not once
                // per call.
                if (mtime != _fluxJsonMtimeUtc)
                {
                    // The time is stored before reading, so a file that throws while being read or
                    // parsed is not retried until its write time changes again.
                    _fluxJsonMtimeUtc = mtime;
                    string text = System.IO.File.ReadAllText(path);
                    _fluxJsonPatterns = ParseFluxJson(text);
                }
            }
            catch (Exception ex)
            {
                FluxJsonStatus = TextResources.qZ() + ex.GetType().Name;
            }
            return _fluxJsonPatterns;
        }

        /// <summary>
        /// JsonDocument.Parse throws on malformed JSON, and that exception ends the whole parse;
        /// the caller catches it and keeps its earlier list.
        /// </summary>
        private List<FluxJsonPattern> ParseFluxJson(string json)
        {
            List<FluxJsonPattern> outList = new List<FluxJsonPattern>();
            // Trailing commas and comments are accepted so a hand-edited file still loads.
            JsonDocumentOptions opts = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument doc = JsonDocument.Parse(json, opts))
            {
                // The root must hold an array under the pattern-list key; otherwise the status is
                // set and an empty list returned, which replaces any earlier cache.
                if (!doc.RootElement.TryGetProperty(TextResources.qz(), out JsonElement patsEl) || patsEl.ValueKind != JsonValueKind.Array)
                {
                    FluxJsonStatus = TextResources.RA();
                    return outList;
                }
                foreach (JsonElement entry in patsEl.EnumerateArray())
                {
                    // An entry without a string name gets the default name resource.
                    string name = entry.TryGetProperty(TextResources.gm(), out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String
                        ? nameEl.GetString()
                        : TextResources.Ra();
                    // Each entry holds up to two blocks: the first becomes Root and the second
                    // becomes Precondition.
                    ConditionNode longBlock = entry.TryGetProperty(TextResources.RB(), out JsonElement longEl)
                        ? ParseFluxJsonNode(longEl) : null;
                    ConditionNode shortBlock = entry.TryGetProperty(TextResources.Rb(), out JsonElement shortEl)
                        ? ParseFluxJsonNode(shortEl) : null;
                    // the first block is required; the second is optional
                    if (longBlock == null) continue;
                    // Entries whose first block parses to null, or is absent, were skipped above,
                    // so every added pattern has a non-null Root.
                    outList.Add(new FluxJsonPattern { Name = name, Root = longBlock, Precondition = shortBlock });
                }
            }
            // The status reports how many patterns survived, which may be fewer than the array's
            // entries.
            FluxJsonStatus = TextResources.RC() + outList.Count + TextResources.Rc();
            return outList;
        }

        /// <summary>
        /// Recursively turns one JSON object into a condition node, returning null for anything it
        /// cannot use so parents can drop it.
        /// </summary>
        private ConditionNode ParseFluxJsonNode(JsonElement el)
        {
            // Arrays, strings and numbers are not nodes and yield null.
            if (el.ValueKind != JsonValueKind.Object) return null;

            // composite
            if (el.TryGetProperty(TextResources.RD(), out JsonElement op) && op.ValueKind == JsonValueKind.String)
            {
                // Only the operator string matching the resource value, case-insensitively,
                // selects Alternate; any other string selects Default.
                FluxConditionMode r = string.Equals(op.GetString(), TextResources.Rd(), StringComparison.OrdinalIgnoreCase)
                    ? FluxConditionMode.Alternate : FluxConditionMode.Default;
                // An object with both an operator and a type is read as a composite, because this
                // check runs first.
                CompositeCondition composite = new CompositeCondition(r);
                JsonElement kids;
                // A missing or non-array child list leaves the composite empty.
                if (el.TryGetProperty(TextResources.RE(), out kids) && kids.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement k in kids.EnumerateArray())
                    {
                        ConditionNode child = ParseFluxJsonNode(k);
                        // Children that fail to parse are dropped instead of failing the parent.
                        if (child != null) composite.Children.Add(child);
                    }
                }
                // An empty composite becomes null, so a group whose children all failed vanishes
                // from its parent; at the top of an entry that skips the whole pattern.
                return composite.Children.Count > 0 ? composite : null;
            }

            // leaf — a typed signal
            if (el.TryGetProperty(TextResources.Re(), out JsonElement tp) && tp.ValueKind == JsonValueKind.String)
            {
                // Unknown type names give a null leaf, which is then dropped like any failed
                // child.
                FluxSignal leaf = BuildFluxSignalFromJson(tp.GetString(), el);
                // Leaf signals are wrapped so they can sit in the same tree as composites.
                return leaf != null ? new FluxRuleWrapper(leaf) : null;
            }

            return null;
        }

        /// <summary>
        /// Maps a type name to a signal object and fills its fields from properties of the same
        /// JSON object through the cursor.
        /// </summary>
        private FluxSignal BuildFluxSignalFromJson(string name, JsonElement el)
        {
            // The cursor carries the element by ref into each reader call.
            JsonCursor cursor;
            cursor.Element = el;
            // A null name becomes the default name resource, and trimming lets padded names still
            // match.
            string key = (name ?? TextResources.DefaultSymbolName()).Trim();
            // Matching is an exact, case-sensitive string compare against each resource key, tried
            // in order; the first match wins.
            if (key == TextResources.RF())
                return new CompositeFluxSignal { MinStrength = ReadDoubleProperty(TextResources.RJ(), Math.Max(1, PowerTradeMinTotalVolume), ref cursor), MinSwingLength = ReadIntProperty(TextResources.Rj(), 0, ref cursor), MinDistance = ReadDoubleProperty(TextResources.RK(), 0.0, ref cursor), Inverted = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            if (key == TextResources.Rf()) return new FluxPriceOptions { Threshold = ReadDoubleProperty(TextResources.RL(), 0.0, ref cursor) };
            if (key == TextResources.OS()) return new FluxJsonOptions { Inverted = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            if (key == TextResources.Ol()) return new FluxWallOptions { MinLevel = ReadDoubleProperty(TextResources.RJ(), 0.0, ref cursor) };
            if (key == TextResources.RG()) return new CounterRule { Inverted = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            // 3 is passed as the tolerance argument here, while the proximity and cluster leaves
            // below pass 6 and 2 for the same property name.
            if (key == TextResources.Rg()) return new IcebergRule { ToleranceFactor = ReadIntProperty(TextResources.Rl(), 3, ref cursor), Inverted = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            if (key == TextResources.RH()) return new ImbalanceSignal { PercentTolerance = ReadDoubleProperty(TextResources.RM(), 0.0, ref cursor), InvertResult = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            if (key == TextResources.Rh()) return new LevelProximitySignal { ProximityMultiplier = ReadIntProperty(TextResources.Rl(), 6, ref cursor), MinLevelBars = ReadDoubleProperty(TextResources.Rm(), 5.0, ref cursor), MinLevelStrength = ReadDoubleProperty(TextResources.RN(), 0.0, ref cursor), Inverted = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            if (key == TextResources.RI()) return new ClusterSignal { ToleranceMultiplier = ReadIntProperty(TextResources.Rl(), 2, ref cursor), MinVolume = ReadIntProperty(TextResources.Rn(), 0, ref cursor), InvertDirection = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            // The absorption leaf takes its size and gap arguments from the indicator's own
            // settings: AbsorptionMinVolume floored at 1 and AbsorptionMaxRangeTicks floored at 0.
            if (key == TextResources.Ri()) return new AbsorptionSignal { MinSwingSize = ReadDoubleProperty(TextResources.RJ(), Math.Max(1, AbsorptionMinVolume), ref cursor), GapMultiplier = ReadIntProperty(TextResources.RO(), Math.Max(0, AbsorptionMaxRangeTicks), ref cursor), InvertSide = ReadBoolProperty(TextResources.Rk(), ref cursor) };
            // No key matched, so the caller drops this leaf.
            return null;
        }

        /// <summary>
        /// Errors are swallowed here; the caller finds out by checking whether the file exists
        /// afterwards.
        /// </summary>
        private void WriteFluxJsonTemplate(string path)
        {
            // Drop the default template the user can edit.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                // The folder chain is created first because File.WriteAllText does not create
                // missing directories.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // The template body comes from a resource string and is written as-is.
                System.IO.File.WriteAllText(path, TextResources.Ro());
            }
            catch { }
        }
        // ============================================================
        // KEY LEVELS MODULE
        // Pulls live levels into one list the rest of the engine reads:
        //   - Volume Profile POC/VAH/VAL of the CURRENT session (from the
        //     platform's per-bar VolumeAnalysisData — we aggregate it)
        //   - VWAP and its standard-deviation bands
        //   - Prior-period H/L, pivots, range and Globex levels
        // ============================================================

        // ---------------- session volume profile -----------------
        internal void FeedKeyLevelsSessionVp(HistoryItemBar bar)
        {
            // Called per bar; a null bar leaves the profile untouched.
            if (bar == null) return;
            // A session here is a calendar date of the bar's left time, so the profile resets at
            // midnight in whatever time zone TimeLeft uses.
            DateTime d = bar.TimeLeft.Date;
            if (d != _klSessionVpDate)
            {
                // Only the clear runs under the lock; the date field itself is written outside it.
                lock (_klSessionVpLock) { _klSessionVp.Clear(); }
                _klSessionVpDate = d;
            }
            VolumeAnalysisData vad = null;
            // Reading the volume data may throw, and that is treated the same as no data.
            try { vad = bar.VolumeAnalysisData; } catch { vad = null; }
            // Bars without per-price volume add nothing, but a date change above has already
            // cleared the profile.
            if (vad == null || vad.PriceLevels == null) return;
            // Prices are keyed by whole tick counts so float noise cannot split one price into two
            // keys.
            double tick = KeyLevelsTickSize();
            lock (_klSessionVpLock)
            {
                foreach (KeyValuePair<double, VolumeAnalysisItem> kv in vad.PriceLevels)
                {
                    VolumeAnalysisItem item = kv.Value;
                    // Null items and zero or negative volumes are skipped, so every stored bucket
                    // holds a positive total.
                    if (item == null) continue;
                    double vol = item.Volume;
                    if (vol <= 0) continue;
                    // With a tick of 0.25, a price of 4500.25 maps to bucket 18001; rounding
                    // absorbs small float drift.
                    long bucket = (long)Math.Round(kv.Key / tick);   // price -> tick id
                    // Volume at the same tick is summed across every bar fed in the session.
                    if (_klSessionVp.TryGetValue(bucket, out double cur)) _klSessionVp[bucket] = cur + vol;
                    else _klSessionVp[bucket] = vol;
                }
            }
        }
        /// <summary>
        /// Clears the profile and forgets the session date so the next fed bar is treated as a new
        /// session.
        /// </summary>
        internal void ResetSessionVpForReload()
        {
            lock (_klSessionVpLock) { _klSessionVp.Clear(); }
            _klSessionVpDate = DateTime.MinValue;
        }
        /// <summary>
        /// Falls back to 0.01 when the symbol is missing, its tick size is not positive, or reading
        /// it throws.
        /// </summary>
        private double KeyLevelsTickSize()
        {
            double tick = 0.01;
            try { if (Symbol != null && Symbol.TickSize > 0) tick = Symbol.TickSize; } catch { }
            return tick > 0 ? tick : 0.01;
        }
        // Compute POC + VAH + VAL from the accumulated session profile.
        // POC  = tick with max volume.
        // VA   = smallest set of ticks around POC holding >= 70% of volume
        //        (standard Market Profile 70% rule).
        private bool TryGetSessionProfileLevels(out double poc, out double vah, out double val)
        {
            // Outputs are zeroed first so callers get defined values even on a false return.
            poc = vah = val = 0;
            // An empty profile gives no levels.
            if (_klSessionVp.Count == 0) return false;
            double tick = KeyLevelsTickSize();
            // pocVol starts at -1 so the first bucket always becomes the POC; on equal volumes the
            // first bucket met in enumeration keeps it because the compare is strict.
            long pocBucket = 0; double pocVol = -1; double total = 0;
            foreach (KeyValuePair<long, double> kv in _klSessionVp)
            {
                total += kv.Value;
                if (kv.Value > pocVol) { pocVol = kv.Value; pocBucket = kv.Key; }
            }
            if (total <= 0) return false;
            // The buckets are sorted ascending so index ±1 means the adjacent tick that has
            // volume.
            List<long> ticks = _klSessionVp.Keys.OrderBy(k => k).ToList();
            int pocIdx = ticks.IndexOf(pocBucket);
            if (pocIdx < 0) return false;
            double accum = _klSessionVp[pocBucket];
            // Example: buckets 100:10, 101:30, 102:20, 103:5 give total 65 and need 45.5; the POC
            // is 101 with 30, the step compares 10 below against 20 above, takes 102, reaches 50
            // and stops, so VAL is 101 and VAH 102.
            double need = total * 0.70;
            int loI = pocIdx, hiI = pocIdx;
            // expand outward from POC: pick the larger neighbour each step
            while (accum < need && (loI > 0 || hiI < ticks.Count - 1))
            {
                // -1 marks a side that has run out of buckets, so the other side always wins the
                // comparison.
                double loVol = loI > 0 ? _klSessionVp[ticks[loI - 1]] : -1;
                double hiVol = hiI < ticks.Count - 1 ? _klSessionVp[ticks[hiI + 1]] : -1;
                if (hiVol < 0 && loVol < 0) break;
                // On equal neighbour volumes the upper side is taken.
                if (hiVol >= loVol) { hiI++; accum += hiVol; }
                else { loI--; accum += loVol; }
            }
            // Bucket ids are turned back into prices with the current tick size.
            poc = pocBucket * tick;
            vah = ticks[hiI] * tick;
            val = ticks[loI] * tick;
            return true;
        }

        // ---------------- top-level: collect all key levels ------
        internal List<AlertSettings> CollectKeyLevels()
        {
            List<AlertSettings> out_;
            // 48 is only the starting capacity; the list grows if more levels are added.
            out_ = new List<AlertSettings>(48);
            AddProfileKeyLevels(out_);
            AddVwapKeyLevels(out_);
            AddPreviousPeriodKeyLevels(out_);
            AddPivotKeyLevels(out_);
            AddRangeKeyLevels(out_);
            AddGlobexKeyLevels(out_);
            return out_;
        }
        private void AddProfileKeyLevels(List<AlertSettings> list)
        {
            // This group has no enable switch of its own here; it adds levels whenever the session
            // profile has data.
            if (!TryGetSessionProfileLevels(out double poc, out double vah, out double val)) return;
            // The three profile levels share one title and carry weight 0.63 for the POC and 0.60
            // for the value-area edges.
            list.Add(new AlertSettings { Source = KeyLevelKind.A, Title = TextResources.RP(), Price = poc, Message = TextResources.bM(), Weight = 0.63 });
            list.Add(new AlertSettings { Source = KeyLevelKind.a, Title = TextResources.RP(), Price = vah, Message = TextResources.bm(), Weight = 0.60 });
            list.Add(new AlertSettings { Source = KeyLevelKind.B, Title = TextResources.RP(), Price = val, Message = TextResources.bN(), Weight = 0.60 });
        }

        // ---------------- Key VWAP (+ standard-deviation bands) -----
        private void AddVwapKeyLevels(List<AlertSettings> list)
        {
            // Runs when either VWAP bands or confluence zones are on, subject to the module gate.
            if (!IsModuleActive(VwapBandsEnabled || ConfluenceZonesEnabled, ComponentRegistry.ComponentRule.Level7)) return;
            // Until the VWAP calculation has produced a value, no VWAP levels are added.
            if (!_vwapBandsHasData) return;
            double vwap = _vwapBandsValue;
            double sd = _vwapBandsStdDev;
            double m1 = VwapBandsSd1Mult, m2 = VwapBandsSd2Mult, m3 = VwapBandsSd3Mult;
            // The VWAP line itself is added even when the deviation is zero.
            list.Add(new AlertSettings { Source = KeyLevelKind.b, Title = TextResources.RH(), Price = vwap, Message = TextResources.RH(), Weight = 0.62 });
            // Bands are skipped when the deviation is zero, since they would all sit on the VWAP;
            // example: VWAP 100, deviation 2, first multiplier 1 gives 102 and 98.
            if (sd > 0)
            {
                // Each of the three multipliers gives a pair of bands at equal distance above and
                // below VWAP, all with weight 0.59.
                list.Add(new AlertSettings { Source = KeyLevelKind.C, Title = TextResources.RH(), Price = vwap + sd * m1, Message = TextResources.Rp(), Weight = 0.59 });
                list.Add(new AlertSettings { Source = KeyLevelKind.c, Title = TextResources.RH(), Price = vwap - sd * m1, Message = TextResources.RQ(), Weight = 0.59 });
                list.Add(new AlertSettings { Source = KeyLevelKind.D, Title = TextResources.RH(), Price = vwap + sd * m2, Message = TextResources.Rq(), Weight = 0.59 });
                list.Add(new AlertSettings { Source = KeyLevelKind.d, Title = TextResources.RH(), Price = vwap - sd * m2, Message = TextResources.RR(), Weight = 0.59 });
                list.Add(new AlertSettings { Source = KeyLevelKind.E, Title = TextResources.RH(), Price = vwap + sd * m3, Message = TextResources.Rr(), Weight = 0.59 });
                list.Add(new AlertSettings { Source = KeyLevelKind.e, Title = TextResources.RH(), Price = vwap - sd * m3, Message = TextResources.RS(), Weight = 0.59 });
            }
        }

        private void AddPivotKeyLevels(List<AlertSettings> list)
        {
            // The series struct carries the target list plus the title and scale of the chosen
            // period into each QueueOrder call by ref.
            ChartSeries levels = default;
            levels.Series = list;
            // The list is attached before the enable check, but nothing is queued when pivots are
            // off.
            if (!KeyLevelPivotEnabled) return;
            double o, h, l, c;
            int tf = KeyLevelPivotTimeframe;
            // Each period branch returns early until one full prior period has been seen by
            // FeedKeyLevelsPreviousPeriod.
            if (tf == 2) // prior month
            {
                if (!_kpHasPrevMonth) return;
                o = _kpPrevMonthO; h = _kpPrevMonthH; l = _kpPrevMonthL; c = _kpPrevMonthC;
                // Scale differs by period: 0.95 for month, 0.58 for week, 0.55 for day.
                levels.Scale = 0.95; levels.Title = TextResources.aE();
            }
            else if (tf == 1) // prior week
            {
                if (!_kpHasPrevWeek) return;
                o = _kpPrevWeekO; h = _kpPrevWeekH; l = _kpPrevWeekL; c = _kpPrevWeekC;
                levels.Scale = 0.58; levels.Title = TextResources.Rs();
            }
            else // prior day
            {
                if (!_kpHasPrevDay) return;
                o = _kpPrevDayO; h = _kpPrevDayH; l = _kpPrevDayL; c = _kpPrevDayC;
                levels.Scale = 0.55; levels.Title = TextResources.RT();
            }
            // A prior period with no range, or with high below low, yields no pivots, since every
            // style scales from the range.
            double r = h - l;
            if (r <= 0) return;

            switch (KeyLevelPivotStyle)
            {
                case 1: // Woodie — close-weighted pivot
                {
                    // Example with H 110, L 100, C 108: the pivot is (110 + 100 + 216) / 4 =
                    // 106.5, the first pair 2·106.5 − 100 = 113 and 2·106.5 − 110 = 103, the
                    // second pair 106.5 ± 10.
                    double pp = (h + l + 2 * c) / 4.0;
                    // r1 and s1 feed both the third pair and, offset by the range, the outermost
                    // pair.
                    double r1 = h + 2 * (pp - l), s1 = l - 2 * (h - pp);
                    QueueOrder(KeyLevelKind.L, pp, TextResources.Rt(), ref levels);
                    QueueOrder(KeyLevelKind.l, 2 * pp - l, TextResources.RU(), ref levels);
                    QueueOrder(KeyLevelKind.M, 2 * pp - h, TextResources.iF(), ref levels);
                    QueueOrder(KeyLevelKind.m, pp + r, TextResources.Ru(), ref levels);
                    QueueOrder(KeyLevelKind.N, pp - r, TextResources.Dq(), ref levels);
                    QueueOrder(KeyLevelKind.n, r1, TextResources.RV(), ref levels);
                    QueueOrder(KeyLevelKind.O, s1, TextResources.Rv(), ref levels);
                    QueueOrder(KeyLevelKind.o, r1 + r, TextResources.RW(), ref levels);
                    QueueOrder(KeyLevelKind.P, s1 - r, TextResources.Rw(), ref levels);
                    break;
                }
                case 2: // close ± fractions of the prior range
                {
                    // No pivot line is queued in this style; every level is the close plus or
                    // minus range × PullbackB_VolumeRatio divided by 12, 6, 4 or 2. With range 10
                    // and ratio 1 the offsets are about 0.83, 1.67, 2.5 and 5.
                    QueueOrder(KeyLevelKind.l, c + r * PullbackB_VolumeRatio / 12.0, TextResources.RU(), ref levels);
                    QueueOrder(KeyLevelKind.M, c - r * PullbackB_VolumeRatio / 12.0, TextResources.iF(), ref levels);
                    QueueOrder(KeyLevelKind.m, c + r * PullbackB_VolumeRatio / 6.0, TextResources.Ru(), ref levels);
                    QueueOrder(KeyLevelKind.N, c - r * PullbackB_VolumeRatio / 6.0, TextResources.Dq(), ref levels);
                    QueueOrder(KeyLevelKind.n, c + r * PullbackB_VolumeRatio / 4.0, TextResources.RV(), ref levels);
                    QueueOrder(KeyLevelKind.O, c - r * PullbackB_VolumeRatio / 4.0, TextResources.Rv(), ref levels);
                    QueueOrder(KeyLevelKind.o, c + r * PullbackB_VolumeRatio / 2.0, TextResources.RW(), ref levels);
                    QueueOrder(KeyLevelKind.P, c - r * PullbackB_VolumeRatio / 2.0, TextResources.Rw(), ref levels);
                    break;
                }
                case 3: // DeMark — weighting depends on close vs open
                {
                    // The open is used only by this style, to choose the weighting.
                    double res;
                    // Example with H 110, L 100, O 102, C 105: close above open gives 2·110 + 100
                    // + 105 = 425, pivot 106.25, upper 212.5 − 100 = 112.5, lower 212.5 − 110 =
                    // 102.5.
                    if (c < o) res = h + 2 * l + c;
                    else if (c > o) res = 2 * h + l + c;
                    else res = h + l + 2 * c;
                    double pivot = res / 4.0;
                    // Only three levels are queued in this style: the pivot and one level on each
                    // side.
                    QueueOrder(KeyLevelKind.L, pivot, TextResources.Rt(), ref levels);
                    QueueOrder(KeyLevelKind.l, res / 2.0 - l, TextResources.RU(), ref levels);
                    QueueOrder(KeyLevelKind.M, res / 2.0 - h, TextResources.iF(), ref levels);
                    break;
                }
                case 4: // Fibonacci — ratio-based single H/L/C
                {
                    // The pivot uses the floor formula; the three pairs sit at 0.382, 0.618 and
                    // 1.0 of the range either side, so H 110, L 100, C 105 gives 105 ± 3.82, ±
                    // 6.18, ± 10.
                    double pp = (h + l + c) / 3.0;
                    QueueOrder(KeyLevelKind.L, pp, TextResources.Rt(), ref levels);
                    QueueOrder(KeyLevelKind.l, pp + 0.382 * r, TextResources.RU(), ref levels);
                    QueueOrder(KeyLevelKind.M, pp - 0.382 * r, TextResources.iF(), ref levels);
                    QueueOrder(KeyLevelKind.m, pp + 0.618 * r, TextResources.Ru(), ref levels);
                    QueueOrder(KeyLevelKind.N, pp - 0.618 * r, TextResources.Dq(), ref levels);
                    QueueOrder(KeyLevelKind.n, pp + 1.0 * r, TextResources.RV(), ref levels);
                    QueueOrder(KeyLevelKind.O, pp - 1.0 * r, TextResources.Rv(), ref levels);
                    break;
                }
                default: // Floor trader
                {
                    // Example with H 110, L 100, C 105: pivot 105, first pair 110 and 100, second
                    // pair 115 and 95, third pair 110 + 2·5 = 120 and 100 − 2·5 = 90.
                    double pp = (h + l + c) / 3.0;
                    QueueOrder(KeyLevelKind.L, pp, TextResources.Rt(), ref levels);
                    QueueOrder(KeyLevelKind.l, 2 * pp - l, TextResources.RU(), ref levels);
                    QueueOrder(KeyLevelKind.M, 2 * pp - h, TextResources.iF(), ref levels);
                    QueueOrder(KeyLevelKind.m, pp + r, TextResources.Ru(), ref levels);
                    QueueOrder(KeyLevelKind.N, pp - r, TextResources.Dq(), ref levels);
                    QueueOrder(KeyLevelKind.n, h + 2 * (pp - l), TextResources.RV(), ref levels);
                    QueueOrder(KeyLevelKind.O, l - 2 * (h - pp), TextResources.Rv(), ref levels);
                    break;
                }
            }
        }

        // ---------------- prior-period H/L -----------------------
        // Running OHLC of the current day, ISO week and month, and the last completed one of each.
        private DateTime _kpCurDayKey;
        /// <summary>
        /// -1 marks that no week or month has started; the day key relies on DateTime's default,
        /// which equals DateTime.MinValue, for the same purpose.
        /// </summary>
        private int _kpCurWeekKey = -1, _kpCurMonthKey = -1;
        /// <summary>
        /// Each flag turns true only after the first full period has ended, and the pivot code
        /// waits for it.
        /// </summary>
        private bool _kpHasPrevDay, _kpHasPrevWeek, _kpHasPrevMonth;
        /// <summary>
        /// For every period, the open is the first fed bar's open, high and low are running
        /// extremes, and the close is the last fed bar's close.
        /// </summary>
        private double _kpCurDayO, _kpCurDayH, _kpCurDayL, _kpCurDayC, _kpPrevDayO, _kpPrevDayH, _kpPrevDayL, _kpPrevDayC,
            _kpCurWeekO, _kpCurWeekH, _kpCurWeekL, _kpCurWeekC, _kpPrevWeekO, _kpPrevWeekH, _kpPrevWeekL, _kpPrevWeekC,
            _kpCurMonthO, _kpCurMonthH, _kpCurMonthL, _kpCurMonthC, _kpPrevMonthO, _kpPrevMonthH, _kpPrevMonthL, _kpPrevMonthC;

        /// <summary>
        /// Bars must arrive in time order: any key change rolls the current period into the
        /// previous one, so an out-of-order bar would close a period early.
        /// </summary>
        internal void FeedKeyLevelsPreviousPeriod(HistoryItemBar bar)
        {
            if (bar == null) return;
            // All three period keys come from the bar's left time, so a bar is filed by when it
            // opens.
            DateTime t = bar.TimeLeft;
            double o = bar.Open, h = bar.High, l = bar.Low, c = bar.Close;
            // day
            DateTime dayKey = t.Date;
            // The previous day is the last day that had bars, not strictly the calendar day
            // before, so a gap in data keeps the older day.
            if (dayKey != _kpCurDayKey)
            {
                // The very first bar has nothing to roll over, so the previous-day values stay
                // unset and the flag false.
                if (_kpCurDayKey != DateTime.MinValue)
                {
                    _kpPrevDayO = _kpCurDayO; _kpPrevDayH = _kpCurDayH; _kpPrevDayL = _kpCurDayL; _kpPrevDayC = _kpCurDayC;
                    _kpHasPrevDay = true;
                }
                // A new period starts from this bar's full OHLC, not only its open.
                _kpCurDayKey = dayKey; _kpCurDayO = o; _kpCurDayH = h; _kpCurDayL = l; _kpCurDayC = c;
            }
            else
            {
                // Within a period, only a new extreme moves the high or low, while the close
                // follows every bar.
                if (h > _kpCurDayH) _kpCurDayH = h;
                if (l < _kpCurDayL) _kpCurDayL = l;
                _kpCurDayC = c;
            }
            // week (ISO)
            int weekKey;
            // The key uses the ISO year, not the calendar year, so a week spanning the year end
            // keeps one key.
            // The ISO week is the one holding the Thursday of this Monday-based week.
            DateTime isoThursday = t.Date.AddDays(3 - ((int)t.DayOfWeek + 6) % 7);
            // (DayOfWeek + 6) % 7 makes Monday 0 and Sunday 6, so a Sunday moves back three days
            // to its Thursday and a Monday forward three. A Thursday on day 10 of the year gives 9
            // / 7 + 1 = 2, key Y·100 + 2.
            weekKey = isoThursday.Year * 100 + (isoThursday.DayOfYear - 1) / 7 + 1;
            // Same roll-over rule as for days, with the ISO key in place of the date.
            if (weekKey != _kpCurWeekKey)
            {
                // -1 means no week has started yet, so the first bar does not fill the previous
                // week.
                if (_kpCurWeekKey != -1)
                {
                    _kpPrevWeekO = _kpCurWeekO; _kpPrevWeekH = _kpCurWeekH; _kpPrevWeekL = _kpCurWeekL; _kpPrevWeekC = _kpCurWeekC;
                    _kpHasPrevWeek = true;
                }
                _kpCurWeekKey = weekKey; _kpCurWeekO = o; _kpCurWeekH = h; _kpCurWeekL = l; _kpCurWeekC = c;
            }
            else
            {
                if (h > _kpCurWeekH) _kpCurWeekH = h;
                if (l < _kpCurWeekL) _kpCurWeekL = l;
                _kpCurWeekC = c;
            }
            // month
            int monthKey = t.Year * 100 + t.Month;
            if (monthKey != _kpCurMonthKey)
            {
                // Skips the roll-over on the very first bar, as for days and weeks.
                if (_kpCurMonthKey != -1)
                {
                    _kpPrevMonthO = _kpCurMonthO; _kpPrevMonthH = _kpCurMonthH; _kpPrevMonthL = _kpCurMonthL; _kpPrevMonthC = _kpCurMonthC;
                    _kpHasPrevMonth = true;
                }
                _kpCurMonthKey = monthKey; _kpCurMonthO = o; _kpCurMonthH = h; _kpCurMonthL = l; _kpCurMonthC = c;
            }
            else
            {
                // Extends the running month the same way as the day and week.
                if (h > _kpCurMonthH) _kpCurMonthH = h;
                if (l < _kpCurMonthL) _kpCurMonthL = l;
                _kpCurMonthC = c;
            }
        }
    }
}
