/*
 * Draws a small click popup for range-profile boxes, restyles the outline and fill settings of
 * chart drawings, and caches a linear price-to-pixel mapping. RpDrawPopup picks a layout from
 * _rpPopupAction and paints it inside the clip. It stores (rectangle, code) pairs in _rpPopupItems
 * for later hit testing; a negative action clears that list. The three outline methods walk an
 * ICustomizable settings list, change matching LineOptions or Color items, and write the list back
 * only when something changed. RpFyPrepare must run before RpPriceToChartY for the cached line to
 * be used; otherwise each conversion goes through the converter.
 */
namespace Indicator18
{
    using System;
    using TradingPlatform.BusinessLayer;
    using TradingPlatform.BusinessLayer.Chart;
    using TradingPlatform.BusinessLayer.Utils;

    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// True only after RpFyPrepare has checked the linear fit; every prepare call clears it
        /// first, so a failed prepare never leaves an older fit active.
        /// </summary>
        private bool _rpFyOk;
        /// <summary>
        /// Coefficients of y = rpFyIntercept + rpFySlope * price, valid only while _rpFyOk is true.
        /// </summary>
        private double rpFySlope, rpFyIntercept;
        [InputParameter("Range profile: tape histogram", 1161, -2147483648, 2147483647, 0.01, 2)]
        public bool RangeProfileTapeHistogram;
        /// <summary>
        /// Values 0..3 select Volume, Delta, Buy or Sell; the popup clamps the stored value into
        /// 0..3 before comparing it.
        /// </summary>
        [InputParameter("Range profile: tape source", 1164, -2147483648, 2147483647, 0.01, 2, new object[] { "Volume", 0, "Delta", 1, "Buy", 2, "Sell", 3 })]
        public int RangeProfileTapeSource;

        /// <summary>
        /// Holds the ids passed to RpAutoStyleBox while styling is on; the id is added before the
        /// settings are touched, so it is recorded even when styling then fails or finds no
        /// settings.
        /// </summary>
        private readonly HashSet<string> _rpStyledIds = new HashSet<string>();

        /// <summary>
        /// Saves the current clip and limits drawing to clip, and drains pending typed input first
        /// so the typed-value cell shows the latest text. Each branch fills li with (hit rectangle,
        /// code) pairs, stores it in _rpPopupItems and returns. The finally block restores the
        /// saved clip and disposes the saved region on every path.
        /// </summary>
        private void RpDrawPopup(Graphics g, Rectangle clip) { var da = g.Clip; try { g.SetClip(clip); } catch { } try { RpDrainTyped(); int db = _rpPopupAction; if (db < 0) { _rpPopupItems = null; return; } var inst = ResolveEffectiveSettings(_rpPopupBoxId); var li = new List<(Rectangle, int)>(8); if (db == 4) {
                        // Keeps the 92 px panel inside the clip with a 2 px margin, and flips it
                        // above the anchor when it would run past the bottom. Example: clip.Right
                        // 500 and anchor X 450 give Min(450, 406) = 406.
                        int px = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - 92 - 2)); int py = _rpPopupAnchor.Bottom + 2; if (py + 22 > clip.Bottom - 2) py = _rpPopupAnchor.Y - 22 - 2; var on = inst.SwingLegReach; var fy = OvFont(false, 9f, true, false);
                        using (var _f0 = new SolidBrush(Color.FromArgb(70, 120, 160, 200))) using (var _b1 = new SolidBrush(Color.FromArgb(240, 222, 230, 240)))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            var bR = new Rectangle(px, py, 92, 22); OvSurface(g, bR, false, false, 244, true);
                            // Left button, a middle value cell SwingLegLookback wide, and a right
                            // button, laid side by side from px.
                            var rect = new Rectangle(px, py, OvQuickBtnSize, 22); var rectmid = new Rectangle(px + OvQuickBtnSize, py, SwingLegLookback, 22); var rect2 = new Rectangle(px + OvQuickBtnSize + SwingLegLookback, py, OvQuickBtnSize, 22);
                            g.FillRectangle(_f0, rect); g.FillRectangle(_f0, rect2);
                            g.DrawString("t", fy, _b1, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), sf); g.DrawString(on + "[-]", fy, _b1, new RectangleF(rectmid.X, rectmid.Y, rectmid.Width, rectmid.Height), sf); g.DrawString("x", fy, _b1, new RectangleF(rect2.X, rect2.Y, rect2.Width, rect2.Height), sf);
                            // Codes here: -1 for the left "t" button, -2 for the right "x" button,
                            // and RpTypedCode for the value cell.
                            li.Add((rect, -1)); li.Add((rect2, -2)); li.Add((rectmid, RpTypedCode));
                        }
                        _rpPopupItems = li; return; } if (db == DomSvaDiskCap) { // tape histogram row source
                        // curF is clamped so an out-of-range input still matches a row; for
                        // example, 7 becomes 3 and -2 becomes 0.
                        var _srcs = new (string, int)[] { ("Off", -1), ("Volume", 0), ("Delta", 1), ("Buy", 2), ("Sell", 3) }; bool enFx = RangeProfileTapeHistogram; int curF = Math.Max(0, Math.Min(3, RangeProfileTapeSource));
                        // The panel is five rows of 20 px, so 100 px tall; the flip above the
                        // anchor uses that full height.
                        int px2 = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - TAPE_ROLL_CAP - 2)); int py2 = _rpPopupAnchor.Bottom + 2; if (py2 + _srcs.Length * 20 > clip.Bottom - 2) py2 = _rpPopupAnchor.Y - _srcs.Length * 20 - 2;
                        var fy2 = OvFontRow;
                        using (var _f3 = new SolidBrush(Color.FromArgb(55, 120, 160, 200))) using (var _bC = new SolidBrush(Color.FromArgb(255, 120, 200, 235))) using (var _bA = new SolidBrush(Color.FromArgb(235, 214, 222, 232)))
                        using (var sfL = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                        {
                            var bR2 = new Rectangle(px2, py2, TAPE_ROLL_CAP, _srcs.Length * 20); OvSurface(g, bR2, false, false, 244, true);
                            // "Off" is lit when the histogram is disabled; otherwise the row whose
                            // code equals curF is lit. Every row is registered, the lit one
                            // included, with -1 meaning Off.
                            for (int si2 = 0; si2 < _srcs.Length; si2++) { var rj = new Rectangle(px2, py2 + si2 * 20, TAPE_ROLL_CAP, 20); bool onFx = (_srcs[si2].Item2 == -1 && !enFx) || (enFx && _srcs[si2].Item2 == curF); if (onFx) g.FillRectangle(_f3, rj); g.DrawString(_srcs[si2].Item1, fy2, onFx ? _bC : _bA, new RectangleF(rj.X + 8, rj.Y, rj.Width - 8, rj.Height), sfL); li.Add((rj, _srcs[si2].Item2)); }
                        }
                        _rpPopupItems = li; return; } if (db == 13) {
                        int px = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - 92 - 2)); int py = _rpPopupAnchor.Bottom + 2; if (py + 22 > clip.Bottom - 2) py = _rpPopupAnchor.Y - 22 - 2;
                        // The shown length is clamped to 1..50; for example, 0 shows 1 and 80
                        // shows 50.
                        var len = Math.Max(1, Math.Min(50, ResolveEffectiveSettings(_rpPopupBoxId).SwingLegLength)); var fy = OvFont(false, 9f, true, false);
                        using (var _f0 = new SolidBrush(Color.FromArgb(70, 120, 160, 200))) using (var _b1 = new SolidBrush(Color.FromArgb(240, 222, 230, 240)))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            var bR = new Rectangle(px, py, 92, 22); OvSurface(g, bR, false, false, 244, true);
                            var rect = new Rectangle(px, py, OvQuickBtnSize, 22); var rectmid = new Rectangle(px + OvQuickBtnSize, py, SwingLegLookback, 22); var rect2 = new Rectangle(px + OvQuickBtnSize + SwingLegLookback, py, OvQuickBtnSize, 22);
                            g.FillRectangle(_f0, rect); g.FillRectangle(_f0, rect2);
                            g.DrawString("t", fy, _b1, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), sf); g.DrawString(len + "[-]", fy, _b1, new RectangleF(rectmid.X, rectmid.Y, rectmid.Width, rectmid.Height), sf); g.DrawString("x", fy, _b1, new RectangleF(rect2.X, rect2.Y, rect2.Width, rect2.Height), sf);
                            li.Add((rect, -1)); li.Add((rect2, -2)); li.Add((rectmid, RpTypedCode));
                        }
                        _rpPopupItems = li; return; } if (db == 2) {
                        // Two stacked rows make a 100 x 42 panel (a 22 px button row over a 20 px
                        // row), so the flip test and the upward offset both use 42.
                        var px = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - 100 - 2)); var py = _rpPopupAnchor.Bottom + 2; if (py + 22 + 20 > clip.Bottom - 2) py = _rpPopupAnchor.Y - 42 - 2;
                        bool kPath = inst.KeyPathMode; int wFx = inst.KeyWidth;
                        var fy = OvFont(false, 9f, true, false); var fyP = OvFontRow;
                        // The bottom row's brush is dim grey when KeyPathMode is on and bright
                        // when it is off.
                        using (var _f0 = new SolidBrush(Color.FromArgb(70, 120, 160, 200))) using (var _b1 = new SolidBrush(Color.FromArgb(240, 222, 230, 240))) using (var _bfx = new SolidBrush(Color.FromArgb(kPath ? 160 : 255, kPath ? 118 : 235, kPath ? 126 : 170, kPath ? 136 : 120)))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            var bR = new Rectangle(px, py, 100, 42); OvSurface(g, bR, false, false, 244, true);
                            var rect = new Rectangle(px, py, OvQuickBtnSize, 22); var rectmid = new Rectangle(px + OvQuickBtnSize, py, 48, 22); var rect2 = new Rectangle(px + OvQuickBtnSize + 48, py, OvQuickBtnSize, 22);
                            var rectm2 = new Rectangle(px, py + 22, 100, 20);
                            g.FillRectangle(_f0, rect); g.FillRectangle(_f0, rect2);
                            g.DrawString("t", fy, _b1, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), sf); g.DrawString(kPath ? wFx + "+" : "[-]", fy, _b1, new RectangleF(rectmid.X, rectmid.Y, rectmid.Width, rectmid.Height), sf); g.DrawString("x", fy, _b1, new RectangleF(rect2.X, rect2.Y, rect2.Width, rect2.Height), sf);
                            g.DrawString("[-]", fyP, _bfx, new RectangleF(rectm2.X, rectm2.Y, rectm2.Width, rectm2.Height), sf);
                            // This layout uses different codes from actions 4 and 13: RpTypedCode
                            // for the value cell, -2 left, -3 right and -1 for the bottom row, so
                            // click handling must follow this mapping.
                            li.Add((rectmid, RpTypedCode)); li.Add((rect, -2)); li.Add((rect2, -3)); li.Add((rectm2, -1));
                        }
                        _rpPopupItems = li; return; } if (db == 3 || db == 6) {
                        var cur = db == 3 ? inst.BorderColor : inst.DeltaColor; bool multi = db == 3 ? inst.BorderMulti : inst.DeltaMulti;
                        // rows is the ceiling of palette size / 4; for example, 10 colours give
                        // (10 + 3) / 4 = 3. The height adds one extra row of TG_TRAIL_N for the
                        // bottom entry, and the width 88 holds four 22 px cells.
                        int rows = (RpColorPalette.Length + 4 - 1) / 4; int px = 88; int py = rows * TG_TRAIL_N + TG_TRAIL_N;
                        int x0 = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - px - 2)); int y0 = _rpPopupAnchor.Bottom + 2; if (y0 + py > clip.Bottom - 2) y0 = _rpPopupAnchor.Y - py - 2;
                        var fy = OvFontRow;
                        using (var ringPen = new Pen(Color.FromArgb(255, 245, 248, 252), 2f)) using (var _bfx = new SolidBrush(Color.FromArgb(multi ? 160 : 255, multi ? 118 : 235, multi ? 126 : 170, multi ? 136 : 120)))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        { var bR = new Rectangle(x0, y0, px, py); OvSurface(g, bR, false, false, 244, true);
                            // The x offset comes from ci % 4 and the y offset from ci / 4, so the
                            // palette fills four cells per line; each swatch is inset 2 px inside
                            // its cell.
                            for (int ci = 0; ci < RpColorPalette.Length; ci++) { int col = ci / 4, row = ci % 4; var cellR = new Rectangle(x0 + row * 22, y0 + col * TG_TRAIL_N, 22, TG_TRAIL_N); var swR = new Rectangle(cellR.X + 2, cellR.Y + 2, cellR.Width - 4, cellR.Height - 4);
                                using (var sb = new SolidBrush(RpColorPalette[ci])) g.FillRectangle(sb, swR);
                                // Compares RGB only, ignoring alpha, and draws the ring only when
                                // the multi flag is set.
                                if (multi && RpColorPalette[ci].R == cur.R && RpColorPalette[ci].G == cur.G && RpColorPalette[ci].B == cur.B) g.DrawRectangle(ringPen, swR.X, swR.Y, swR.Width, swR.Height);
                                // A swatch's code is its palette index; the bottom row below the
                                // grid registers -1.
                                li.Add((cellR, ci)); }
                            var noneRect = new Rectangle(x0, y0 + rows * TG_TRAIL_N, px, TG_TRAIL_N); g.DrawString("[-]", fy, _bfx, new RectangleF(noneRect.X, noneRect.Y, noneRect.Width, noneRect.Height), sf); li.Add((noneRect, -1));
                        }
                        _rpPopupItems = li; return; } if (db == 8 || db == 9) {
                        // com is read as a bitmask of selected entries, and single is the one
                        // entry chosen as the main source.
                        var com = db == 8 ? inst.OverlayFlags : inst.SecondaryFlags; var single = db == 8 ? inst.SourceFlags : inst.SecondarySource;
                        var items = new (string name, int id)[] { ("Auto", 0), ("5 ticks", 1), ("6 ticks", 2), ("8 ticks", 3), ("10 ticks", 4), ("20 ticks", 5) };
                        int px3 = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - 120 - 2)); int py3 = _rpPopupAnchor.Bottom + 2; if (py3 + items.Length * 20 > clip.Bottom - 2) py3 = _rpPopupAnchor.Y - items.Length * 20 - 2;
                        var fy2 = OvFontRow;
                        using (var _f6 = new SolidBrush(Color.FromArgb(70, 120, 160, 200))) using (var _b6 = new SolidBrush(Color.FromArgb(240, 222, 230, 240))) using (var _b7 = new SolidBrush(Color.FromArgb(160, 150, 158, 168)))
                        using (var sf2 = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                        { var bRt = new Rectangle(px3, py3, 120, items.Length * 20); OvSurface(g, bRt, false, false, 244, true);
                            // Entry it maps to bit it-1 of com; for example, it = 3 tests bit 2
                            // (value 4). The entry equal to single is drawn dim and not
                            // registered, so it cannot be clicked; Auto (0) is never marked
                            // selected but is still registered.
                            for (int si = 0; si < items.Length; si++) { var r2 = new Rectangle(px3, py3 + si * 20, 120, 20); int it = items[si].id; bool selSing = it >= 1 && it == single; bool selMult = it >= 1 && !selSing && (com & (1 << (it - 1))) != 0; if (selMult) g.FillRectangle(_f6, r2); string pre = it == 0 ? "[-]" : (selSing || selMult ? "[-]" : "[-]"); g.DrawString(pre + items[si].name + (selSing ? "[-]" : "[-]"), fy2, it == 0 || selSing ? _b7 : _b6, new RectangleF(r2.X + 4, r2.Y, r2.Width - 4, r2.Height), sf2); if (!selSing) li.Add((r2, it)); }
                        }
                        _rpPopupItems = li; return; }
                        // Fallback list for any action not handled above, 0 included; cur2 reads
                        // SourceFlags only when the action is 0, and SecondarySource otherwise.
                        var items2 = new (string, int)[] { ("[-]", 0), ("5 ticks", 1), ("6 ticks", 2), ("8 ticks", 3), ("10 ticks", 4), ("20 ticks", 5) };
                        int cur2 = db == 0 ? inst.SourceFlags : inst.SecondarySource; int px4 = Math.Max(clip.Left + 2, Math.Min(_rpPopupAnchor.X, clip.Right - 96 - 2)); int py4 = _rpPopupAnchor.Bottom + 2; if (py4 + items2.Length * 20 > clip.Bottom - 2) py4 = _rpPopupAnchor.Y - items2.Length * 20 - 2; var fy3 = OvFontRow;
                        using (var _f9 = new SolidBrush(Color.FromArgb(70, 120, 160, 200))) using (var _bB = new SolidBrush(Color.FromArgb(240, 222, 230, 240))) using (var _bjj = new SolidBrush(Color.FromArgb(255, 120, 200, 190)))
                        using (var sfL = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                        {
                            var bR2 = new Rectangle(px4, py4, 96, items2.Length * 20); OvSurface(g, bR2, false, false, 244, true);
                            // Only the row whose code equals cur2 exactly is lit; all six rows are
                            // registered.
                            for (int si = 0; si < items2.Length; si++) { var r2 = new Rectangle(px4, py4 + si * 20, 96, 20); bool onFx = items2[si].Item2 == cur2; if (onFx) g.FillRectangle(_f9, r2); g.DrawString(items2[si].Item1, fy3, onFx ? _bjj : _bB, new RectangleF(r2.X + 8, r2.Y, r2.Width - 8, r2.Height), sfL); li.Add((r2, items2[si].Item2)); }
                        }
                        _rpPopupItems = li; }
                finally { try { g.Clip = da; } catch { } try { da.Dispose(); } catch { } } }

        /// <summary>
        /// Codes 1..5 have names; any other value, including 0 and negatives, returns "Off".
        /// </summary>
        private static string RpSourceName(int src) { switch (src) { case 1: return "Delta"; case 2: return "Buy"; case 3: return "Sell"; case 4: return "Vol sum"; case 5: return "Val sum"; default: return "Off"; } }

        /// <summary>
        /// Makes an outline invisible by setting alpha to 0 while keeping RGB, for every
        /// LineOptions item whose name matches none of three resource strings.
        /// </summary>
        private void RpHideQtOutline(IDrawing d)
        {
            try
            {
                // A null drawing or null settings ends the method before anything changes.
                var settings = d != null ? ((ICustomizable)d).Settings : null; if (settings == null) return;
                bool changed = false;
                foreach (var item in settings)
                {
                    string name; object val;
                    // Names are lowercased for the Contains checks, and a null name falls back to
                    // a resource default; an item that throws while being read is skipped.
                    try { name = item?.Name?.ToLowerInvariant() ?? Resources.TextResources.DefaultSymbolName(); val = item != null ? item.Value : null; } catch { continue; }
                    if (!(val is LineOptions lo)) continue;
                    if (name.Contains(Resources.TextResources.aHf()) || name.Contains(Resources.TextResources.aHG()) || name.Contains(Resources.TextResources.aHg())) continue;
                    // Items that are already transparent are skipped, so a second call changes
                    // nothing and writes nothing back.
                    if (lo.Color.A == 0) continue;
                    lo.Color = Color.FromArgb(0, lo.Color.R, lo.Color.G, lo.Color.B);
                    try { item.Value = lo; } catch { }
                    changed = true;
                }
                // The list is assigned back to the drawing only when an item changed; every
                // exception in the method is swallowed.
                if (changed) { try { ((ICustomizable)d).Settings = settings; } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Reverses RpHideQtOutline by raising alpha-0 outlines to alpha 120. The alpha before
        /// hiding is not stored, so restored lines always end at 120.
        /// </summary>
        private void RpRestoreQtOutline(IDrawing d)
        {
            try
            {
                var settings = d != null ? ((ICustomizable)d).Settings : null; if (settings == null) return;
                bool changed = false;
                foreach (var item in settings)
                {
                    string name; object val;
                    try { name = item?.Name?.ToLowerInvariant() ?? Resources.TextResources.DefaultSymbolName(); val = item != null ? item.Value : null; } catch { continue; }
                    if (!(val is LineOptions lo)) continue;
                    if (name.Contains(Resources.TextResources.aHf()) || name.Contains(Resources.TextResources.aHG()) || name.Contains(Resources.TextResources.aHg())) continue;
                    // Only fully transparent items are touched, so visible outlines keep their
                    // alpha.
                    if (lo.Color.A != 0) continue;
                    lo.Color = Color.FromArgb(120, lo.Color.R, lo.Color.G, lo.Color.B);
                    try { item.Value = lo; } catch { }
                    changed = true;
                }
                if (changed) { try { ((ICustomizable)d).Settings = settings; } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Applies the box style only when RangeProfileStyleBoxes is set. It clears fills, disables
        /// three named outline kinds, and makes the remaining lines dotted in a fixed colour.
        /// </summary>
        private void RpAutoStyleBox(IDrawing d, string id)
        {
            if (!RangeProfileStyleBoxes) return;
            _rpStyledIds.Add(id);
            try
            {
                // Unlike the hide and restore methods, d is cast with no null check; a null d
                // throws inside the try, the exception is swallowed, and nothing changes.
                var settings = ((ICustomizable)d).Settings; if (settings == null) return;
                bool changed = false;
                foreach (var item in settings)
                {
                    string name; object val;
                    try { name = item?.Name?.ToLowerInvariant() ?? Resources.TextResources.DefaultSymbolName(); val = item != null ? item.Value : null; } catch { continue; }
                    if (val is Color fill)
                    {
                        // Color settings whose name contains either resource string become fully
                        // transparent, keeping RGB; fills that are already transparent are left
                        // alone.
                        if ((name.Contains(Resources.TextResources.Mz()) || name.Contains(Resources.TextResources.mA())) && fill.A != 0)
                        { try { item.Value = Color.FromArgb(0, fill.R, fill.G, fill.B); changed = true; } catch { } }
                    }
                    else if (val is LineOptions lo)
                    {
                        if (name.Contains(Resources.TextResources.aHf()) || name.Contains(Resources.TextResources.aHG()) || name.Contains(Resources.TextResources.aHg()))
                        {
                            // Outlines matching these names are switched off instead of
                            // recoloured, and are written only when still enabled.
                            if (lo.Enabled) { lo.Enabled = false; try { item.Value = lo; } catch { } changed = true; }
                        }
                        else
                        {
                            bool dirty = false;
                            if (lo.LineStyle != LineStyle.Points) { lo.LineStyle = LineStyle.Points; dirty = true; }
                            // Forces ARGB (120, 90, 170, 205), the same alpha that
                            // RpRestoreQtOutline applies; the dirty flag avoids a write when style
                            // and colour already match.
                            if (!(lo.Color.A == 120 && lo.Color.R == 90 && lo.Color.G == 170 && lo.Color.B == 205)) { lo.Color = Color.FromArgb(120, 90, 170, 205); dirty = true; }
                            if (dirty) { try { item.Value = lo; } catch { } changed = true; }
                        }
                    }
                }
                if (changed) { try { ((ICustomizable)d).Settings = settings; } catch { } }
            }
            catch { }
        }

        private void RpFyPrepare(IChartWindowCoordinatesConverter conv, Rectangle clip)
        {
            _rpFyOk = false;
            // Without a converter, or with a clip under 4 px tall, the cache stays off.
            if (conv == null || clip.Height < 4) return;
            try
            {
                // Samples prices at the clip's top and bottom edges; NaN, infinite or nearly equal
                // prices (difference under 1e-12) end the method, since the slope divides by that
                // difference.
                double pTop = conv.GetPrice(clip.Top), pBot = conv.GetPrice(clip.Bottom);
                if (double.IsNaN(pTop) || double.IsNaN(pBot) || double.IsInfinity(pTop) || double.IsInfinity(pBot) || Math.Abs(pTop - pBot) < 1e-12) return;
                double yTop = conv.GetChartY(pTop), yBot = conv.GetChartY(pBot);
                // Example: if 110 maps to y 0 and 100 maps to y 200, slope = 200 / -10 = -20 and
                // intercept = 0 + 20 * 110 = 2200, so price 105 gives 2200 - 2100 = 100.
                double slope = (yBot - yTop) / (pBot - pTop);
                double intercept = yTop - slope * pTop;
                if (double.IsNaN(intercept) || double.IsNaN(slope) || double.IsInfinity(intercept) || double.IsInfinity(slope)) return;
                // Checks two interior points, at 31.83% and 70.71% of the range. If either differs
                // from the converter by more than 0.01 px, the scale is not linear here and the
                // cache stays off.
                double p1 = pTop + (pBot - pTop) * 0.3183, p2 = pTop + (pBot - pTop) * 0.7071;
                if (Math.Abs(intercept + slope * p1 - conv.GetChartY(p1)) > 0.01) return;
                if (Math.Abs(intercept + slope * p2 - conv.GetChartY(p2)) > 0.01) return;
                // All three fields are set together, and only after every check passes.
                rpFyIntercept = intercept; rpFySlope = slope; _rpFyOk = true;
            }
            catch { _rpFyOk = false; }
        }

        private double RpPriceToChartY(IChartWindowCoordinatesConverter conv, double price)
        {
            // Uses the cached line when valid, and otherwise asks the converter for each price.
            return _rpFyOk ? rpFyIntercept + rpFySlope * price : conv.GetChartY(price);
        }
    }
}
