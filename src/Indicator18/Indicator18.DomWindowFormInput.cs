/*
 * Handles mouse, wheel and keyboard input for the DOM ladder window and keeps per-symbol row notes
 * in a text file. Hit rectangles recorded elsewhere (sliders, slider value labels, grips, column
 * headers, row hit areas) are tested in a fixed priority order, and the matching action writes a
 * setting on the owning indicator and calls InvalidateSettingsCache and Invalidate. Drags and
 * resizes are stateful: OnMouseDown records the target and start position, OnMouseMove updates
 * live values, and OnMouseUp commits and clears that state. Two lazily created text boxes edit
 * slider values and row notes. Notes map price keys to text and are written back to the file after
 * each edit.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Mail;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.Json;
    using System.Linq.Expressions;
    using TradingPlatform.BusinessLayer;
    using TradingPlatform.BusinessLayer.Integration;
    using System.Security.Cryptography;
    using System.Drawing.Imaging;
    using System.Windows.Forms;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class DomWindowForm : Form
        {
            internal void ApplyDragValue(int index, Rectangle bounds, int x)
            {
                // A width of 0 or 1 has no usable track and would make the ratio meaningless, so
                // nothing changes; no owner means there is nothing to write to.
                if (bounds.Width <= 1 || owner == null) return;
                // The cursor's position along the track, clamped to 0..1 next. Example: Left 100,
                // Width 200, x 150 gives 0.25.
                double ratio = (double)(x - bounds.Left) / (double)bounds.Width;
                ratio = Math.Max(0.0, Math.Min(1.0, ratio));
                try
                {
                    // Each index uses two scales, chosen by DomFlowHeatColorMode. With ratio 0.25:
                    // index 0 gives 25 in fixed mode, or round(4)*5 = 20 in percent mode.
                    switch (index)
                    {
                        case 0: // flow heat lo (0..80 %)
                            // Fixed mode maps the full track to 0..100, while the wheel and the
                            // numeric editor accept up to 10000.
                            if (owner.DomFlowHeatColorMode == 1) owner.DomFlowHeatFixedMin = (int)Math.Round(ratio * 100.0);
                            else owner.DomFlowHeatLowerPct = (int)Math.Round(ratio * 16.0) * 5;
                            break;
                        case 1: // flow heat hi (80..100 %)
                            // Fixed mode moves in steps of 10 from 10 to 500. With ratio 0.25: 10
                            // + round(12.25)*10 = 130. Percent mode moves in steps of 5 from 80 to
                            // 100; 0.25 gives 85.
                            if (owner.DomFlowHeatColorMode == 1) owner.DomFlowHeatFixedMax = 10 + (int)Math.Round(ratio * 49.0) * 10;
                            else owner.DomFlowHeatUpperPct = 80 + (int)Math.Round(ratio * 4.0) * 5;
                            break;
                        case 2: // marker max px (6..28)
                            // Math.Round rounds midpoints to even, so ratio 0.25 gives 6 +
                            // round(5.5) = 12.
                            owner.DomFlowMarkerMaxPx = 6 + (int)Math.Round(ratio * 22.0);
                            break;
                        case 3:
                            // The track spans 0 to AbsorptionMinAttackVolume. The wheel and the
                            // numeric editor clamp this setting to 0..50.
                            owner.DomFlowMinTradeSize = (int)Math.Round(ratio * Indicator18.AbsorptionMinAttackVolume);
                            break;
                        case 4:
                            // A zero step stores scale 0. Any other step n is stored as
                            // BarScale.LevelForIndex(n + 1), rounded.
                            int msDelta = (int)Math.Round(ratio * Indicator18.ModeTransitionDelta);
                            owner.DomFlowMarkerScale = msDelta <= 0 ? 0 : (int)Math.Round(Indicator18.BarScale.LevelForIndex(msDelta + 1));
                            break;
                    }
                }
                catch { }
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // The mouse location comes from AdjustMouseArgs, the same adjustment used for
                // clicks, so it matches the hit rectangles. The delta is read from the original
                // event.
                base.OnMouseWheel(e);
                this.ApplyWindowEffects();
                Point point = this.AdjustMouseArgs(new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y, 0)).Location;
                int index = 0;
                // A linear search for a slider under the cursor. Breaking out leaves index on the
                // matching slider. Reaching the end means no slider was hit, and the wheel falls
                // through to row hit areas and then to ladder scrolling.
                while (true)
                {
                    if (index >= sliderRects.Count)
                    {
                        Point cursor = this.AdjustMouseArgs(new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y, 0)).Location;
                        List<(Rectangle Rect, int Kind)> gears = rowHitAreas;
                        for (int gi = 0; gi < gears.Count; gi++)
                        {
                            int kind = gears[gi].Kind;
                            // Only hit areas of kind 142, 146 or 147 change the rows-per-tick
                            // setting. Wheel up passes -1 to DomTicksPerRowStep and wheel down
                            // passes +1. The method returns after the first match.
                            if ((kind != 142 && kind != 146 && kind != 147) || !gears[gi].Rect.Contains(cursor)) continue;
                            try { owner.DomLadderRowsPerTick = Indicator18.DomTicksPerRowStep(owner.DomLadderRowsPerTick, e.Delta > 0 ? -1 : +1); owner.InvalidateSettingsCache(); } catch { }
                            Invalidate();
                            return;
                        }
                        Indicator18.DomWindowConfig config = owner._domWinCfg;
                        // long.MinValue marks a view centre that has not been set yet, so the
                        // wheel scrolls nothing until it is set.
                        if (config != null && viewCenterKey != long.MinValue)
                        {
                            // One notch is a delta of 120. Smaller deltas give 0, which is forced
                            // to ±1 so a fine-resolution wheel still moves. A delta of 240 moves
                            // two steps of config.D * config.d keys each.
                            int ticks = e.Delta / 120;
                            if (ticks == 0) ticks = e.Delta > 0 ? 1 : -1;
                            viewCenterKey += (long)ticks * (long)config.D * config.d;
                            // The flag marks the view as moved by the user.
                            manualScroll = true;
                            Invalidate();
                        }
                        return;
                    }
                    else if (sliderRects[index].Item1.Contains(point))
                    {
                        break;
                    }
                    index++;
                }
                // Each notch moves a slider by one step. The clamps here match the ranges of the
                // numeric editor. Example: DomFlowHeatUpperPct 100 plus one notch up gives 105,
                // clamped back to 100.
                int step = (e.Delta > 0) ? 1 : (-1);
                try
                {
                    switch (sliderRects[index].Item2)
                    {
                        case 0:
                            if (owner.DomFlowHeatColorMode == 1) owner.DomFlowHeatFixedMin = Math.Max(0, Math.Min(10000, owner.DomFlowHeatFixedMin + step));
                            else owner.DomFlowHeatLowerPct = Math.Max(0, Math.Min(80, owner.DomFlowHeatLowerPct + step * 5));
                            break;
                        case 1:
                            if (owner.DomFlowHeatColorMode == 1) owner.DomFlowHeatFixedMax = Math.Max(1, Math.Min(100000, owner.DomFlowHeatFixedMax + step * 10));
                            else owner.DomFlowHeatUpperPct = Math.Max(80, Math.Min(100, owner.DomFlowHeatUpperPct + step * 5));
                            break;
                        case 2:
                            owner.DomFlowMarkerMaxPx = Math.Max(6, Math.Min(28, owner.DomFlowMarkerMaxPx + step));
                            break;
                        case 3:
                            owner.DomFlowMinTradeSize = Math.Max(0, Math.Min(50, owner.DomFlowMinTradeSize + step));
                            break;
                        case 4:
                            // The scale's next value comes from ComputeTrailWidth, not from a
                            // fixed increment.
                            owner.DomFlowMarkerScale = ComputeTrailWidth(owner.DomFlowMarkerScale, step);
                            break;
                    }
                    // The slider case does not return early, so the cache is invalidated and the
                    // window repaints after any slider change.
                    owner.InvalidateSettingsCache();
                }
                catch { }
                Invalidate();
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                // While the note box has focus, every key except Escape belongs to the box, so
                // typing R, T, M or Space into a note does not run a shortcut.
                if (commandBox != null && commandBox.Visible && commandBox.Focused && e.KeyCode != Keys.Escape)
                {
                    return;
                }
                if (e.KeyCode == Keys.R)
                {
                    if (e.Control)
                    {
                        // Ctrl+R calls the static DomWinGlobalRecenter delegate if one is set.
                        // Plain R recenters only this window.
                        try { Indicator18.DomWinGlobalRecenter?.Invoke(); } catch { }
                        this.ShowStatus(Resources.TextResources.aXC());
                    }
                    else
                    {
                        this.RecenterWindow();
                        this.ShowStatus(Resources.TextResources.aXA());
                    }
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Space)
                {
                    this.RecenterWindow();
                    this.ShowStatus(Resources.TextResources.aXA());
                    e.Handled = true;
                    // SuppressKeyPress stops the space character from reaching a focused control
                    // after the recenter.
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.T)
                {
                    // The status message is chosen from DomWindowAlwaysOnTop as read after
                    // DomWinApply(53) returns.
                    this.owner.DomWinApply(53);
                    this.ShowStatus(this.owner.DomWindowAlwaysOnTop ? Resources.TextResources.aXc() : Resources.TextResources.Pm());
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.M)
                {
                    // The key has no mouse coordinates, so the last position recorded by
                    // OnMouseMove is used. OnMouseLeave sets that position to -1, which makes the
                    // hit test fail.
                    long stamp = this.HitTestRow(lastSnapFlag, lastSnapValue);
                    if (stamp != 0L)
                    {
                        // A zero result from HitTestRow means no row. In that case the branch
                        // below shows a status and logs the stored coordinates.
                        this.SubmitMarkRequest(stamp, Resources.TextResources.aXD());
                    }
                    else
                    {
                        this.ShowStatus(Resources.TextResources.aXb());
                        Indicator18.DomMarkLog(Resources.TextResources.aXd() + lastSnapFlag.ToString() + Resources.TextResources.aT() + lastSnapValue.ToString());
                    }
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    if (commandBox != null && commandBox.Visible)
                    {
                        // Escape closes the note editor with commit false, so the note text is not
                        // changed.
                        this.CommitTextEditor(false);
                        e.Handled = true;
                    }
                }
            }

            private static string GetStorageFolder()
            {
                // Directory.CreateDirectory does nothing when the folder already exists. A failure
                // is swallowed, and the path is returned even if the folder could not be created.
                string text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Resources.TextResources.mo());
                try { System.IO.Directory.CreateDirectory(text); } catch { }
                return text;
            }

            /// <summary>
            /// Builds a file name from the symbol and stores it in the storage folder. Every
            /// character that is not a letter or digit becomes '_', so "AB/CD" becomes "AB_CD".
            /// </summary>
            private static string BuildCachePath(string symbol)
            {
                StringBuilder stringBuilder = new StringBuilder();
                string text = symbol ?? Resources.TextResources.DefaultSymbolName();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    stringBuilder.Append(((!char.IsLetterOrDigit(c)) ? '_' : c));
                }
                // A symbol that yields no characters at all gets a fixed resource name instead of
                // an empty one.
                return System.IO.Path.Combine(Indicator18.DomWindowForm.GetStorageFolder(), Resources.TextResources.aXE() + ((stringBuilder.Length == 0) ? Resources.TextResources.aXe() : stringBuilder.ToString()) + Resources.TextResources.jI());
            }

            internal void LoadPageFile(string symbol, double tickSize)
            {
                // Notes are read once per symbol. A repeat call for the same symbol returns at
                // once, and a call for a new symbol reloads.
                if (this.pageLoaded && this.pageSymbol == symbol) return;
                // The loaded flag and symbol are set before the tick-size check. A later call for
                // the same symbol therefore returns early even if this call stopped at a
                // non-positive tick size and loaded nothing.
                this.pageLoaded = true;
                this.pageSymbol = symbol;
                this.rowTexts.Clear();
                if (tickSize <= 0.0) return;
                try { this.ReadPageEntries(Indicator18.DomWindowForm.BuildCachePath(symbol), tickSize, false); } catch { }
            }

            /// <summary>
            /// Reads lines of the form price,text into rowTexts and returns the number of lines
            /// applied. Lines that are blank, have no comma, start with a comma or carry an
            /// unparsable price are skipped.
            /// </summary>
            private int ReadPageEntries(string path, double tickSize, bool merge)
            {
                // A missing file returns 0 before any clearing, so the current notes stay as they
                // are even when merge is false.
                if (!File.Exists(path)) return 0;
                string[] lines = File.ReadAllLines(path);
                if (!merge) this.rowTexts.Clear();
                int count = 0;
                string[] array = lines;
                foreach (var line in array)
                {
                    string text = line.Trim();
                    if (text.Length == 0) continue;
                    int comma = text.IndexOf(',');
                    if (comma <= 0) continue;
                    double price;
                    // The price is parsed with the invariant culture, so a decimal point is read
                    // the same way on every system locale.
                    if (!double.TryParse(text.Substring(0, comma).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out price)) continue;
                    string text2 = text.Substring(comma + 1).Trim();
                    // Surrounding quotes are removed and the escape written by WritePageEntries is
                    // reversed.
                    if (text2.Length >= 2 && text2[0] == '"' && text2[text2.Length - 1] == '"') text2 = text2.Substring(1, text2.Length - 2).Replace(Resources.TextResources.Kp(), Resources.TextResources.hF());
                    // Prices become integer tick keys. Example: 4500.25 with a tick size of 0.25
                    // gives key 18001.
                    long key = (long)Math.Round(price / tickSize);
                    // An empty text deletes the key. A later line for the same key overwrites an
                    // earlier one. Deletions also count toward the returned total.
                    if (text2.Length == 0) this.rowTexts.Remove(key); else this.rowTexts[key] = text2;
                    count++;
                }
                return count;
            }

            private void WritePageEntries(double tickSize)
            {
                if (tickSize <= 0.0) return;
                try
                {
                    string path = Indicator18.DomWindowForm.BuildCachePath(this.pageSymbol);
                    // The file is written to a side path first and then moved over the real one,
                    // so a failed write leaves the previous file in place.
                    string path2 = path + Resources.TextResources.y();
                    StringBuilder stringBuilder = new StringBuilder(Resources.TextResources.aXF());
                    // Each key is converted back to a price (18001 * 0.25 = 4500.25). Text is
                    // quoted and escaped in the reverse of ReadPageEntries, one entry per line
                    // after the header, in rowTexts enumeration order.
                    foreach (KeyValuePair<long, string> item in this.rowTexts) stringBuilder.Append((item.Key * tickSize).ToString(Resources.TextResources.aXf(), CultureInfo.InvariantCulture)).Append(',').Append('"').Append(item.Value.Replace(Resources.TextResources.hF(), Resources.TextResources.Kp())).Append('"')
                        .Append('\n');
                    File.WriteAllText(path2, stringBuilder.ToString());
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(path2, path);
                }
                catch { }
            }

            internal void ShowNumericEditor(int index, Rectangle bounds)
            {
                Indicator18.DomWindowConfig config = this.owner._domWinCfg;
                if (config == null) return;
                if (this.filterBox == null)
                {
                    // The box is created once and then reused. Its KeyDown and LostFocus handlers
                    // are attached only here.
                    this.filterBox = new TextBox { BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center, Font = this.GetFont(true, Math.Max(7f, config.B - 1f), true) };
                    this.filterBox.KeyDown += this.OnFormKeyDown;
                    this.filterBox.LostFocus += this.OnFilterVisibleChanged;
                    base.Controls.Add(this.filterBox);
                }
                // dragIndex tells CommitNumericEditor which setting to write back.
                this.dragIndex = index;
                Indicator18.Palette palette = Indicator18.DomWinPalette(this.owner.DomWindowTheme);
                this.filterBox.BackColor = palette.A;
                this.filterBox.ForeColor = palette.b;
                // The box is placed over the value label, shifted by TitleBarOffset and enlarged
                // to a minimum size so short labels still give an editable field.
                this.filterBox.Bounds = new Rectangle(bounds.X - 6, bounds.Y + this.TitleBarOffset() - 1, Math.Max(46, bounds.Width + Indicator18.DomSvaDiskCap), Math.Max(Indicator18.RP_VK_SHIFT, bounds.Height + 2));
                int value = 0;
                try
                {
                    // The box is filled with the same setting that the slider index controls,
                    // including the mode switch for indices 0 and 1.
                    switch (index)
                    {
                        case 0: value = ((this.owner.DomFlowHeatColorMode == 1) ? this.owner.DomFlowHeatFixedMin : this.owner.DomFlowHeatLowerPct); break;
                        case 1: value = ((this.owner.DomFlowHeatColorMode == 1) ? this.owner.DomFlowHeatFixedMax : this.owner.DomFlowHeatUpperPct); break;
                        case 2: value = this.owner.DomFlowMarkerMaxPx; break;
                        case 3: value = this.owner.DomFlowMinTradeSize; break;
                        case 4: value = this.owner.DomFlowMarkerScale; break;
                    }
                }
                catch { }
                this.filterBox.Text = value.ToString();
                // The form is activated first if it does not hold focus, so the Focus call that
                // follows can succeed.
                try { if (!ContainsFocus) Activate(); } catch { }
                this.ReleaseWindowEffects();
                this.filterBox.Visible = true;
                this.filterBox.BringToFront();
                this.filterBox.Focus();
                this.filterBox.SelectAll();
            }

            internal void CommitNumericEditor(bool commit)
            {
                // Hides the value box and, when commit is true, parses and clamps its text into
                // the setting chosen by dragIndex.
                TextBox box = this.filterBox;
                if (box == null || !box.Visible) return;
                int q = this.dragIndex;
                // The box is hidden and dragIndex cleared before parsing. A second call made while
                // this one runs finds the box hidden and returns at the guard.
                box.Visible = false;
                this.dragIndex = -1;
                if (commit && q >= 0)
                {
                    string text = (box.Text ?? Resources.TextResources.DefaultSymbolName()).Trim().ToLowerInvariant();
                    // Input is trimmed and lowercased. One typed value has its own replacement
                    // that applies only to index 4.
                    if (text == Resources.TextResources.adB() && q == 4) text = Resources.TextResources.aF();
                    // Several resource substrings are removed and a few whole values are mapped to
                    // one value before parsing. Text that still fails to parse leaves the setting
                    // unchanged.
                    string s = text.Replace(Resources.TextResources.vw(), Resources.TextResources.DefaultSymbolName()).Replace(Resources.TextResources.aXG(), Resources.TextResources.DefaultSymbolName()).Replace(Resources.TextResources.cx(), Resources.TextResources.DefaultSymbolName()).Replace(Resources.TextResources.uE(), Resources.TextResources.DefaultSymbolName()).Replace(Resources.TextResources.aO(), Resources.TextResources.DefaultSymbolName()).Trim();
                    if (s == Resources.TextResources.IN() || s == Resources.TextResources.wj() || s == Resources.TextResources.Mi()) s = Resources.TextResources.aF();
                    int value;
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        try
                        {
                            switch (q)
                            {
                                case 0: if (this.owner.DomFlowHeatColorMode == 1) this.owner.DomFlowHeatFixedMin = Math.Max(0, Math.Min(10000, value)); else this.owner.DomFlowHeatLowerPct = Math.Max(0, Math.Min(80, value)); break;
                                case 1: if (this.owner.DomFlowHeatColorMode == 1) this.owner.DomFlowHeatFixedMax = Math.Max(1, Math.Min(100000, value)); else this.owner.DomFlowHeatUpperPct = Math.Max(80, Math.Min(100, value)); break;
                                case 2: this.owner.DomFlowMarkerMaxPx = Math.Max(6, Math.Min(28, value)); break;
                                case 3: this.owner.DomFlowMinTradeSize = Math.Max(0, Math.Min(50, value)); break;
                                // The scale accepts 0..100000 as typed, without passing through
                                // BarScale.LevelForIndex as a drag does.
                                case 4: this.owner.DomFlowMarkerScale = Math.Max(0, Math.Min(100000, value)); break;
                            }
                            this.owner.InvalidateSettingsCache();
                        }
                        catch { }
                }
                // Focus goes back to the form, so keyboard shortcuts work again after editing.
                Focus();
                Invalidate();
            }

            /// <summary>
            /// Opens the note editor over a ladder row. key is the price key that the note will be
            /// stored under.
            /// </summary>
            internal void ShowTextEditor(long key, Rectangle bounds)
            {
                Indicator18.DomWindowConfig config = this.owner._domWinCfg;
                if (config == null) return;
                // The note box is created once, with its own KeyDown and LostFocus handlers, and
                // then reused.
                if (this.commandBox == null)
                {
                    this.commandBox = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = this.GetFont(false, Math.Max(7f, (float)config.B), false) };
                    this.commandBox.KeyDown += this.OnFilterKeyDown;
                    this.commandBox.LostFocus += this.OnSearchVisibleChanged;
                    base.Controls.Add(this.commandBox);
                }
                // editingKey holds the row being edited until CommitTextEditor resets it to
                // long.MinValue.
                this.editingKey = key;
                Indicator18.Palette palette = Indicator18.DomWinPalette(this.owner.DomWindowTheme);
                this.commandBox.BackColor = palette.a;
                this.commandBox.ForeColor = palette.b;
                this.commandBox.Bounds = new Rectangle(bounds.X, bounds.Y + this.TitleBarOffset(), Math.Max(80, bounds.Width), Math.Max(Indicator18.RP_VK_SHIFT, bounds.Height));
                // An existing note is loaded for editing. A row without a note starts from the
                // default resource string.
                this.commandBox.Text = (this.rowTexts.TryGetValue(key, out var value) ? value : Resources.TextResources.DefaultSymbolName());
                try { if (!ContainsFocus) Activate(); } catch { }
                this.ReleaseWindowEffects();
                this.commandBox.Visible = true;
                this.commandBox.BringToFront();
                bool flag = this.commandBox.Focus();
                this.commandBox.SelectAll();
                // The key, the result of the focus attempt, the box bounds and its visibility are
                // sent through ForwardSetting.
                ForwardSetting(Resources.TextResources.aXg() + key.ToString() + Resources.TextResources.aXH() + (flag ? 1 : 0).ToString() + Resources.TextResources.aXh() + this.commandBox.Bounds.ToString() + Resources.TextResources.aXI() + (this.commandBox.Visible ? 1 : 0).ToString());
            }

            internal void CommitTextEditor(bool commit)
            {
                if (this.commandBox == null || !this.commandBox.Visible) return;
                Indicator18.DomWindowConfig config = this.owner._domWinCfg;
                // long.MinValue means no row is being edited, so nothing is saved even when commit
                // is true.
                if (commit && this.editingKey != long.MinValue)
                {
                    string text = (this.commandBox.Text ?? Resources.TextResources.DefaultSymbolName()).Trim();
                    // A note that trims to empty deletes the row's entry instead of storing blank
                    // text.
                    if (text.Length == 0) this.rowTexts.Remove(this.editingKey); else this.rowTexts[this.editingKey] = text;
                    // The whole note set is rewritten after every committed edit, but only when a
                    // config is present to supply the tick size.
                    if (config != null) this.WritePageEntries(config.Tick);
                }
                this.commandBox.Visible = false;
                this.editingKey = long.MinValue;
                Focus();
                Invalidate();
            }

            private void ImportPageFile()
            {
                Indicator18.DomWindowConfig config = this.owner._domWinCfg;
                if (config == null || config.Tick <= 0.0) return;
                try
                {
                    using OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        Title = Resources.TextResources.aXi(),
                        Filter = Resources.TextResources.aXJ(),
                    };
                    if (openFileDialog.ShowDialog(this) != DialogResult.OK) return;
                    // merge is true, so imported lines add to or replace the existing notes. Keys
                    // with empty text are removed and all other keys are kept.
                    int count = this.ReadPageEntries(openFileDialog.FileName, config.Tick, true);
                    // The merged set is saved to this symbol's file, so the import survives a
                    // reload.
                    this.WritePageEntries(config.Tick);
                    // The count includes lines that removed notes, not only lines that added them.
                    this.ShowStatus(Resources.TextResources.aXj() + count.ToString() + Resources.TextResources.aXK());
                }
                catch (Exception ex) { this.ShowStatus(Resources.TextResources.aXk() + ex.GetType().Name); }
            }

            private void ClearPage()
            {
                Indicator18.DomWindowConfig config = this.owner._domWinCfg;
                // Nothing is cleared unless the user confirms with OK.
                if (MessageBox.Show(this, Resources.TextResources.aXL() + this.pageSymbol + Resources.TextResources.bk(), Resources.TextResources.XL(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                this.rowTexts.Clear();
                // Writing the empty set leaves a file that holds only the header line.
                if (config != null) this.WritePageEntries(config.Tick);
                this.ShowStatus(Resources.TextResources.aXl());
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                e = this.AdjustMouseArgs(e);
                // A right click opens the row menu only when HitTestRow finds a row, meaning a
                // nonzero key.
                if (e.Button == MouseButtons.Right)
                {
                    long price = this.HitTestRow(e.X, e.Y);
                    if (price != 0L) this.ShowContextMenu(e.Location, price);
                    return;
                }
                if (e.Button != MouseButtons.Left) return;
                // Left-button targets are tested in a fixed order: slider value labels, slider
                // tracks, the tape grip, the flow grip, column resize handles, then header labels.
                // The first match wins and the method returns.
                int valueIndex = 0;
                while (valueIndex < sliderValueRects.Count)
                {
                    if (sliderValueRects[valueIndex].Item1.Contains(e.Location))
                    {
                        this.ShowNumericEditor(sliderValueRects[valueIndex].Item2, sliderValueRects[valueIndex].Item1);
                        return;
                    }
                    valueIndex++;
                }
                int sliderIndex = 0;
                while (sliderIndex < sliderRects.Count)
                {
                    if (sliderRects[sliderIndex].Item1.Contains(e.Location))
                    {
                        this.sliderDragIndex = sliderRects[sliderIndex].Item2;
                        // The value is applied at the press position, so a single click on a track
                        // sets the value without any dragging.
                        this.ApplyDragValue(this.sliderDragIndex, sliderRects[sliderIndex].Item1, e.X);
                        Invalidate();
                        return;
                    }
                    sliderIndex++;
                }
                if (tapeGripRect.Width > 0 && tapeGripRect.Contains(e.Location))
                {
                    tapeResizing = true;
                    tapeResizeStartX = e.X;
                    // The drag starts from a width taken from the grip's left edge plus 2.
                    // OnMouseMove adds the horizontal movement to it.
                    tapeResizeStartWidth = tapeGripRect.Left + 2;
                    this.Cursor = Cursors.SizeWE;
                    return;
                }
                if (flowGripRect.Width > 0 && flowGripRect.Contains(e.Location))
                {
                    flowResizing = true;
                    flowResizeStartX = e.X;
                    flowResizeStartWidth = flowGripRect.Left - CurrentRowIndex();
                    this.Cursor = Cursors.SizeWE;
                    return;
                }
                // Column drag and resize state is cleared before the header tests, so a previous
                // gesture cannot carry over.
                columnDragging = false;
                dragColumn = null;
                resizeColumn = null;
                int handleIndex = 0;
                while (handleIndex < labelRectsWithIndex.Count)
                {
                    if (labelRectsWithIndex[handleIndex].Item1.Contains(e.Location))
                    {
                        resizeColumn = labelRectsWithIndex[handleIndex].Item2;
                        resizeColumnStartX = e.X;
                        resizeColumnStartWidth = labelRectsWithIndex[handleIndex].Item3;
                        // lastRenderCount holds the live cursor x used for the resize or drag
                        // preview. -1 means no preview.
                        this.lastRenderCount = e.X;
                        this.Cursor = Cursors.SizeWE;
                        return;
                    }
                    handleIndex++;
                }
                int labelIndex = 0;
                while (labelIndex < labelRects.Count)
                {
                    Rectangle item = labelRects[labelIndex].Item1;
                    if (item.Contains(e.Location))
                    {
                        // A press within 4 pixels of a header's right edge starts a resize, as
                        // long as the header is wider than 8 pixels. A press anywhere else on the
                        // header starts a column move.
                        if (Math.Abs(e.X - item.Right) <= 4 && item.Width > 8)
                        {
                            resizeColumn = labelRects[labelIndex].Item2;
                            resizeColumnStartX = e.X;
                            resizeColumnStartWidth = item.Width;
                            this.lastRenderCount = e.X;
                            this.Cursor = Cursors.SizeWE;
                        }
                        else
                        {
                            dragColumn = labelRects[labelIndex].Item2;
                            dragColumnStart = e.Location;
                            columnDragging = true;
                            this.Cursor = Cursors.SizeAll;
                        }
                        return;
                    }
                    labelIndex++;
                }
            }

            /// <summary>
            /// Maps a client point to a price key, or returns 0 when the point is outside the
            /// ladder or no row is found.
            /// </summary>
            private long HitTestRow(int x, int y)
            {
                if (!(ladderRowHeight > 0 && ladderRowCount > 0 && x >= ladderLeft && x <= ladderRight && y >= minRecenterWidth) || y >= ladderBottom)
                {
                    return 0L;
                }
                // The vertical offset is measured from minRecenterWidth. DomGeoGiAt turns it into
                // a row index using the row count, height and geometry values.
                int row = Indicator18.DomGeoGiAt(y - minRecenterWidth, ladderRowCount, ladderRowHeight, ladderGeoOffset, ladderGeoFactor);
                if (row < 0 || row >= ladderRowCount)
                {
                    return 0L;
                }
                // Each row covers ladderTicksPerRow keys, floored to 1. Example: base 18000, row 3
                // and 2 ticks per row give 18006.
                return ladderBaseKey + (long)row * (long)Math.Max(1, ladderTicksPerRow);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                e = this.AdjustMouseArgs(e);
                // The last position is stored for the M shortcut in OnKeyDown.
                lastSnapFlag = e.X;
                lastSnapValue = e.Y;
                lastMouseMoveTicks = DateTime.UtcNow.Ticks;
                if (tapeResizing)
                {
                    // The new tape width is the start width plus the horizontal movement, clamped
                    // to 120..2000. Example: start 400, moved +50, gives 450.
                    int val = Math.Max(120, Math.Min(2000, tapeResizeStartWidth + (e.X - tapeResizeStartX)));
                    // The setting is written and the window repainted only when the width really
                    // changes. The settings cache is invalidated later, in OnMouseUp.
                    if (val != this.owner.DomWindowTapeWidthPx)
                    {
                        this.owner.DomWindowTapeWidthPx = val;
                        Invalidate();
                    }
                    this.Cursor = Cursors.SizeWE;
                    return;
                }
                if (flowResizing)
                {
                    int val2 = Math.Max(Indicator18.MicroLogHeartbeatIntervalSec, Math.Min(2000, flowResizeStartWidth + (e.X - flowResizeStartX)));
                    if (val2 != this.owner.DomWindowFlowWidthPx)
                    {
                        this.owner.DomWindowFlowWidthPx = val2;
                        Invalidate();
                    }
                    this.Cursor = Cursors.SizeWE;
                    return;
                }
                // lastOwnerKey records the x position when the owner accepts the hovered row key,
                // and -1 when it does not.
                lastOwnerKey = ((!this.owner.XhDomMove(this.HitTestRow(e.X, e.Y))) ? (-1) : e.X);
                this.ApplyWindowEffects();
                if (this.sliderDragIndex >= 0)
                {
                    for (int i = 0; i < sliderRects.Count; i++)
                    {
                        // The dragged slider's current rectangle is looked up by index, so the
                        // value follows the track as it is laid out now.
                        if (sliderRects[i].Item2 == this.sliderDragIndex)
                        {
                            this.ApplyDragValue(this.sliderDragIndex, sliderRects[i].Item1, e.X);
                            Invalidate();
                            break;
                        }
                    }
                }
                else if (resizeColumn != null)
                {
                    this.lastRenderCount = e.X;
                    Invalidate();
                }
                else if (columnDragging && dragColumn != null)
                {
                    // A column move starts only after the cursor travels 4 pixels. Until then
                    // lastRenderCount stays -1 and OnMouseUp does not reorder.
                    if (this.lastRenderCount < 0 && Math.Abs(e.X - dragColumnStart.X) < 4)
                    {
                        return;
                    }
                    this.lastRenderCount = e.X;
                    this.Cursor = Cursors.SizeAll;
                    Invalidate();
                }
                else
                {
                    int kind = -1;
                    Rectangle hoverRect = Rectangle.Empty;
                    // The first hit area under the cursor sets the hover kind. No hit gives -1.
                    for (int gi = 0; gi < rowHitAreas.Count; gi++)
                    {
                        if (rowHitAreas[gi].Item1.Contains(e.Location))
                        {
                            kind = rowHitAreas[gi].Item2;
                            hoverRect = rowHitAreas[gi].Item1;
                            break;
                        }
                    }
                    hoveredArea = hoverRect;
                    // Repainting and the tooltip only happen when the hover kind changes, so
                    // moving within one area does not flicker.
                    if (kind != hoveredKind)
                    {
                        hoveredKind = kind;
                        Invalidate();
                        try
                        {
                            tooltip = tooltip ?? this.CreateTooltip();
                            tooltip.Hide(this);
                            if (kind >= 0 && levelTexts.TryGetValue(kind, out var text))
                            {
                                statusText = text;
                                Size size = this.MeasureTitleSize(text);
                                // The tooltip goes below the hovered rectangle, or beside the
                                // cursor when there is none. It is then kept inside the client
                                // area. Example: width 300, tip 120 and x 200 moves x to 174.
                                int baseX = (hoveredArea.Width > 0) ? hoveredArea.Left : (e.X + Indicator18.DomSvaDiskCap);
                                int top = (hoveredArea.Width > 0) ? (hoveredArea.Bottom + 6) : (e.Y + 22);
                                int clientW = base.ClientSize.Width;
                                int clientH = base.ClientSize.Height;
                                if (baseX + size.Width > clientW - 6) baseX = Math.Max(4, clientW - 6 - size.Width);
                                if (baseX < 4) baseX = 4;
                                // When the tooltip would run past the bottom edge, it is placed
                                // above the area. If there is no room above, it is pinned to the
                                // bottom edge.
                                if (top + this.TitleBarOffset() + size.Height > clientH - 4)
                                {
                                    int above = ((hoveredArea.Width > 0) ? hoveredArea.Top : e.Y) - 6 - size.Height;
                                    top = ((above >= 0) ? above : Math.Max(0, clientH - this.TitleBarOffset() - 4 - size.Height));
                                }
                                // The tooltip stays visible for 12000 ms unless it is hidden
                                // earlier.
                                tooltip.Show(text, this, baseX, top + this.TitleBarOffset(), 12000);
                            }
                        }
                        catch { }
                    }
                    bool flag = false;
                    for (int la = 0; la < labelRectsWithIndex.Count; la++)
                    {
                        (Rectangle Rect, string Col, int W) lbState = labelRectsWithIndex[la];
                        if (lbState.Rect.Contains(e.Location))
                        {
                            flag = true;
                            break;
                        }
                    }
                    if (!flag && flowGripRect.Width > 0 && flowGripRect.Contains(e.Location)) flag = true;
                    if (!flag && tapeGripRect.Width > 0 && tapeGripRect.Contains(e.Location)) flag = true;
                    // The resize cursor shows over column handles and both grips. The cursor is
                    // only assigned when it actually changes.
                    Cursor lc = flag ? Cursors.SizeWE : Cursors.Default;
                    if (Cursor != lc) Cursor = lc;
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                this.owner.XhDomLeave();
                // Clearing the stored positions makes a later M key report a miss instead of using
                // a stale row.
                lastOwnerKey = -1;
                lastSnapFlag = -1;
                lastSnapValue = -1;
                ReleaseWindowEffects();
                if (hoveredKind != -1)
                {
                    hoveredKind = -1;
                    Invalidate();
                }
                try { tooltip?.Hide(this); } catch { }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                e = this.AdjustMouseArgs(e);
                if (tapeResizing)
                {
                    // The width itself was already written during the move. Releasing the button
                    // only ends the drag and invalidates the settings cache.
                    tapeResizing = false;
                    this.Cursor = Cursors.Default;
                    try { this.owner.InvalidateSettingsCache(); } catch { }
                    Invalidate();
                    return;
                }
                if (flowResizing)
                {
                    flowResizing = false;
                    this.Cursor = Cursors.Default;
                    try { this.owner.InvalidateSettingsCache(); } catch { }
                    Invalidate();
                    return;
                }
                if (this.sliderDragIndex >= 0)
                {
                    this.sliderDragIndex = -1;
                    try { this.owner.InvalidateSettingsCache(); } catch { }
                    return;
                }
                if (resizeColumn != null)
                {
                    // The new width is the start width plus the horizontal movement. Releases that
                    // give a width under 8, or a start width of 0, change nothing.
                    int width = resizeColumnStartWidth + ((e.X - resizeColumnStartX));

                    if (resizeColumnStartWidth > 0 && width >= 8)
                    {
                        List<string> list = new List<string>();
                        bool replaced = false;
                        // Column widths are stored as factors. The resized column's factor is
                        // multiplied by new width / start width and clamped to
                        // GenotypeSwingSizeCvLow..5. Example: 100 to 150 pixels with factor 1.2
                        // gives 1.8.
                        foreach (var entry in this.owner.DomWinColumnWidths())
                        {
                            double val = entry.Value;
                            if (entry.Key == resizeColumn)
                            {
                                val = (Math.Max(Indicator18.GenotypeSwingSizeCvLow, Math.Min(5.0, val * (double)width / resizeColumnStartWidth)));
                                replaced = true;
                            }
                            // Factors within 1e-6 of 1.0 are left out, so columns at their default
                            // width are not stored.
                            if (Math.Abs(val - 1.0) > 0.000001)
                                list.Add(entry.Key + Resources.TextResources.aS() + val.ToString(Resources.TextResources.DB(), CultureInfo.InvariantCulture));
                        }
                        // A column with no stored factor yet gets the plain ratio, clamped to the
                        // same range.
                        if (!replaced)
                            list.Add(resizeColumn + Resources.TextResources.aS() + (Math.Max(Indicator18.GenotypeSwingSizeCvLow, Math.Min(5.0, (double)width / (double)resizeColumnStartWidth))).ToString(Resources.TextResources.DB(), CultureInfo.InvariantCulture));
                        try { this.owner.DomColumnWidths = string.Join(Resources.TextResources.aT(), list); this.owner.InvalidateSettingsCache(); } catch { }
                    }
                    resizeColumn = null;
                    this.lastRenderCount = -1;
                    this.Cursor = Cursors.Default;
                    Invalidate();
                    return;
                }
                // A reorder needs a drag that passed the 4 pixel threshold. The drop target is the
                // header whose horizontal span contains the release x.
                if (columnDragging && dragColumn != null && this.lastRenderCount >= 0)
                {
                    string col = null;
                    for (int i = 0; i < labelRects.Count; i++)
                    {
                        if (e.X >= labelRects[i].Item1.Left && e.X < labelRects[i].Item1.Right) { col = labelRects[i].Item2; break; }
                    }
                    if (col != null && col != dragColumn)
                    {
                        // The dragged column is removed first and then inserted before the target,
                        // or after it when the drop is past the target's midpoint. Example:
                        // dragging A onto the right half of C in A,B,C,D gives B,C,A,D.
                        List<string> order = new List<string>(this.owner.DomWinColumnOrder());
                        order.Remove(dragColumn);
                        int idx = order.IndexOf(col);
                        // If the target is not found in the stored order, the dragged column is
                        // appended at the end.
                        if (idx < 0) idx = order.Count;
                        Rectangle target = labelRects.Find((t) => t.Item2 == col).Item1;
                        if (e.X > target.Left + target.Width / 2) idx++;
                        order.Insert(Math.Min(idx, order.Count), dragColumn);
                        try { this.owner.DomColumnOrder = string.Join(Resources.TextResources.aT(), order); this.owner.InvalidateSettingsCache(); } catch { }
                        this.ShowStatus(Resources.TextResources.aXM());
                    }
                }
                // Drag state is cleared on every release path that reaches here, whether or not a
                // reorder happened.
                columnDragging = false;
                dragColumn = null;
                this.lastRenderCount = -1;
                this.Cursor = Cursors.Default;
                Invalidate();
            }
        }
    }
}
