/*
 * Builds the short status texts for the panel badges and summaries, and draws two chart overlays:
 * price-node bands with edge labels, and a hover help card beside a panel. It also manages
 * range-profile box settings. Settings resolve from the input parameters, overridden per box by
 * entries in a delimited text file under the cache directory. That file is loaded once per
 * instance, migrated once per cache directory through marker files, and rewritten one line at a
 * time when RpApplyToBoxCfg changes a box. Every edit replaces the shared `_rpBoxCfg` dictionary
 * as a whole instead of mutating it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using App.Licensing;
using App.Planning;
using Contracts;
using Trading;
using Strs = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// The ranges declared on these parameters match the clamps in ResolveEffectiveSettings:
        /// sources 0–5 and overlay masks 0–31, which is five bit flags toggled by RpApplyToBoxCfg
        /// actions 8 and 9.
        /// </summary>
        [InputParameter("Range profile: left source", 2735, 0, 5, 1, 0)] public int RangeProfileLeftSource;
        [InputParameter("Range profile: right source", 2736, 0, 5, 1, 0)] public int RangeProfileRightSource = 1;
        [InputParameter("Range profile: left overlays", 2737, 0, 31, 1, 0)] public int RangeProfileLeftOverlays;
        [InputParameter("Range profile: right overlays", 2738, 0, 31, 1, 0)] public int RangeProfileRightOverlays;
        [InputParameter("Range profile: price step ticks", 2739, 1, 50, 1, 0)] public int RangeProfilePriceStepTicks = 1;
        [InputParameter("Range profile: show value area", 2740)] public bool RangeProfileShowValueArea = true;
        [InputParameter("Range profile: value area %", 2741, 1, 100, 1, 0)] public int RangeProfileValueAreaPct = 70;
        [InputParameter("Range profile: show POC", 2742)] public bool RangeProfileShowPoc = true;
        [InputParameter("Range profile: POC color", 2743)] public Color RangeProfilePocColor = Color.FromArgb(255, 255, 200, 80);
        [InputParameter("Range profile: show VWAP", 2744)] public bool RangeProfileShowVwap;
        [InputParameter("Range profile: VWAP color", 2745)] public Color RangeProfileVwapColor = Color.FromArgb(255, 186, 132, 232);
        [InputParameter("Range profile: fast LVN highlight", 2746)] public bool RangeProfileFastLvnHighlight;
        [InputParameter("Range profile: LVN %", 2747, 1, 100, 1, 0)] public int RangeProfileLvnPct = 30;
        [InputParameter("Range profile: tape step ticks", 2748, 1, 50, 1, 0)] public int RangeProfileTapeStepTicks = 1;
        [InputParameter("Range profile: tape contrast", 2749, 0, 1, 1, 0)] public int RangeProfileTapeContrast;
        /// <summary>
        /// RpLoadBoxCfg sets this the first time it runs and turns the global tape histogram off
        /// once, so later user changes to that option are not reverted.
        /// </summary>
        [InputParameter("Range profile: tape defaults applied", 2750)] public bool RangeProfileTapeDefaultApplied;
        /// <summary>
        /// Empty means no key has been generated yet; RpOriginKey fills it lazily.
        /// </summary>
        [InputParameter("Range profile: origin key", 2751)] public string RangeProfileOriginKey = "";
        /// <summary>
        /// Built elsewhere; each entry carries the node, whether it has ended, and the time its
        /// band starts, which DrawPriceNodes converts to an x position.
        /// </summary>
        private List<(Measurement price, bool fading, DateTime touchTime)> _pnLifeDisplay;
        /// <summary>
        /// Price height of one node band. A value of zero or less turns node drawing off.
        /// </summary>
        private double _priceNodeBand;
        /// <summary>
        /// Hover state shared by QhHover and DrawHoverLabel; a negative `_qhAct` means nothing is
        /// hovered.
        /// </summary>
        private int _qhAct, _qhX, _qhY;
        private bool _rpBoxCfgLoaded;
        /// <summary>
        /// Static, so the probe runs once for the whole process and is based on the type of the
        /// first drawing passed in.
        /// </summary>
        private static bool _rpSelProbed;
        private static PropertyInfo _rpSelProp;
        /// <summary>
        /// The checks run in priority order: global states before primary states before the context
        /// state. Any other state, including what BuildPanelSuppressionState yields for a null
        /// snapshot, gets the last text.
        /// </summary>
        internal static string BuildPanelSuppressionBadgeText(IndicatorState snapshot)
        {
            var state = BuildPanelSuppressionState(snapshot);
            if (state == PanelSuppressionState.GlobalBlocked) return Strs.agH();
            if (state == PanelSuppressionState.GlobalRestrained) return Strs.agh();
            if (state == PanelSuppressionState.PrimaryBlocked) return Strs.agI();
            if (state == PanelSuppressionState.PrimaryRestrained) return Strs.agi();
            if (state == PanelSuppressionState.ContextBlocked) return Strs.agJ();
            return Strs.agj();
        }
        internal static string BuildPanelMtfBadgeText(IndicatorState snapshot)
        {
            // A null snapshot and one with `gsn` unset share the same text. After that, the three
            // flags are tested in a fixed order, so the first one set wins.
            if (snapshot == null || !snapshot.gsn) return Strs.agK();
            if (snapshot.gtr) return Strs.agk();
            if (snapshot.gtt) return Strs.agL();
            if (snapshot.gts) return Strs.agl();
            // Values within 0.001 of zero count as absent, which keeps rounding noise from
            // selecting the cue text.
            if (!string.IsNullOrWhiteSpace(snapshot.gta)
                || Math.Abs(snapshot.Bj) > 0.001
                || Math.Abs(snapshot.BK) > 0.001)
            {
                return Strs.agM();
            }
            return Strs.agm();
        }
        internal static string BuildCompactMtfSummaryText(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) return Strs.agK();
            // The badge text always comes first. The two signed values are appended only when one
            // of them is non-zero or one of the three flags is set; otherwise a single placeholder
            // is appended.
            var parts = new List<string>
            {
                BuildPanelMtfBadgeText(snapshot)
            };
            var hasQualitativeCue = Math.Abs(snapshot.Bj) > 0.001 || Math.Abs(snapshot.BK) > 0.001;
            if (hasQualitativeCue
                || snapshot.gtr
                || snapshot.gtt
                || snapshot.gts)
            {
                parts.Add(Strs.agN()
                    + FormatSigned(snapshot.Bj));
                parts.Add(Strs.agn()
                    + FormatSigned(snapshot.BK));
            }
            else
            {
                parts.Add(Strs.agO());
            }
            return string.Join(Strs.OD(), parts.ToArray());
        }
        internal static string BuildCompactPreviewSummaryText(IndicatorState snapshot)
        {
            // Unlike the panel preview, this compact form has its own null fallback and only adds
            // the execution direction text.
            if (snapshot == null) return Strs.aFY();
            return Strs.ago() + BuildPanelExecDirectionTextKorean(snapshot);
        }
        internal static string BuildPanelPreviewSummaryText(IndicatorState snapshot)
        {
            if (snapshot == null) return Strs.rv();
            // A null `gst` falls back to a fixed text so the concatenation never starts with an
            // empty title.
            return (snapshot.gst ?? Strs.qw())
                + Strs.agP() + FormatRegime(snapshot.RegimeState) + Strs.agp()
                + BuildPanelRegimeDirectionText(snapshot)
                + Strs.agQ()
                + BuildPanelExecDirectionText(snapshot)
                + Strs.agq()
                + BuildPanelSuppressionStateText(snapshot)
                + Strs.agR()
                + snapshot.Strength.ToString();
        }
        // Price nodes: volume-weighted price bands drawn across the chart, each with a price/touch label at the right edge.
        private void DrawPriceNodes(Graphics g, IChartWindow chartWindow)
        {
            // Module gating comes first, before any null checks, so a disabled module costs
            // nothing per frame.
            if (!IsModuleActive(PriceNodeEnabled, ComponentRegistry.ComponentRule.Level3)) return;
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (_priceNodeBand <= 0.0) return;
            // With lifecycle on, nodes come with an ended flag and an end time.
            var ln = LevelLifecycleEnabled ? _pnLifeDisplay : null;
            // Both sources are read through the same index, so `count` must come from whichever
            // list `ln` selected.
            int count = ln != null ? ln.Count : _priceNodes.Count;
            if (count == 0) return;
            try
            {
                var conv = chartWindow.CoordinatesConverter;
                var cr = chartWindow.ClientRectangle;
                double half = _priceNodeBand * 0.5;
                // Starting at 1 keeps intensity from being inflated when all volumes are below 1.
                // For example, volumes 200 and 50 give intensities 1.0 and 0.25.
                double maxVol = 1.0;
                for (int i = 0; i < count; i++)
                {
                    double vi = ln != null ? ln[i].Item1.a : _priceNodes[i].a;
                    if (vi > maxVol) maxVol = vi;
                }
                var font = OvFont(false, 8f, true, false);
                for (int i = 0; i < count; i++)
                {
                    var node = ln != null ? ln[i].Item1 : _priceNodes[i];
                    bool ended = ln != null && ln[i].Item2;
                    // Screen y grows downward, so the upper price edge can map to either y; the
                    // min and abs below normalise the rectangle.
                    float yUp = (float)conv.GetChartY(node.A + half);
                    float yDn = (float)conv.GetChartY(node.A - half);
                    float top = Math.Min(yUp, yDn);
                    float hPx = Math.Abs(yDn - yUp);
                    // Thin bands are widened to 3 px and shifted up by half the growth, so they
                    // stay centred on the price and remain visible.
                    if (hPx < 3f) { top -= 1.5f; hPx = 3f; }
                    if (top > cr.Height || top + hPx < 0f) continue;   // off screen
                    double intensity = node.a / maxVol;
                    var col = PriceNodeColor(node, intensity);
                    // With intensity 0.5 the base alpha is 72; an ended node draws at 36. The
                    // floor of 12 keeps a faint trace even for the weakest ended node.
                    if (ended) col = Color.FromArgb(Math.Max(12, col.A / 2), col.R, col.G, col.B); // ended: half alpha
                    float startX = 0f;
                    // Only lifecycle nodes start at their own time. If the conversion throws or
                    // lands past the right edge, the band falls back to spanning the whole width
                    // from x = 0.
                    if (ln != null)
                    {
                        try { startX = Math.Max(0f, (float)conv.GetChartX(ln[i].Item3)); }
                        catch { startX = 0f; }
                        if (startX >= cr.Width) startX = 0f;
                    }
                    float wPx = cr.Width - startX;
                    using (var fill = new SolidBrush(col))
                    using (var edge = new Pen(Color.FromArgb(ended ? 85 : 170, col.R, col.G, col.B), 1f))
                    {
                        if (ended) edge.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        g.FillRectangle(fill, startX, top, wPx, hPx);
                        // The outline is one pixel narrower than the fill so its right edge stays
                        // inside the client area.
                        g.DrawRectangle(edge, startX, top, wPx - 1f, hPx);
                    }
                    string lbl = Strs.agr() + node.A.ToString(Strs.bQ()) + Strs.Uk() + node.hkl;
                    SizeF sz = g.MeasureString(lbl, font);
                    // The label is right-aligned 8 px from the edge and centred vertically on the
                    // band; its background box pads 2 px horizontally and 1 px vertically.
                    float lx = cr.Width - sz.Width - 8f, ly = top + hPx / 2f - sz.Height / 2f;
                    using (var bg = new SolidBrush(Color.FromArgb(205, 19, LifecycleLookback, SwingLegLookback)))
                    using (var tx = new SolidBrush(Color.FromArgb(ended ? 130 : 235, 220, 240, 255)))
                    {
                        g.FillRectangle(bg, lx - 2f, ly - 1f, sz.Width + 4f, sz.Height + 2f);
                        g.DrawString(lbl, font, tx, lx, ly);
                    }
                }
            }
            catch { }
        }
        // Tint by bid share (green / red / neutral), alpha by intensity.
        private static Color PriceNodeColor(Measurement nd, double intensity)
        {
            // Intensity is clamped to 0–1, so alpha spans 35–110. For example, 0.25 gives 35 +
            // 18.75, which truncates to 53.
            double t = intensity < 0 ? 0 : intensity > 1 ? 1 : intensity;
            int alpha = (int)(35 + 75 * t);
            double dd = nd.B + nd.b;
            // Both sides zero, or a non-positive sum, gives the neutral grey and also avoids
            // dividing by zero.
            if (dd <= 0.0) return Color.FromArgb(alpha, 175, 175, 185);
            double ratio = nd.B / dd;
            // The green test runs first and is inclusive. For example, 60 against 40 gives a ratio
            // of exactly 0.6, which is tinted green.
            if (ratio >= 0.6) return Color.FromArgb(alpha, 80, 210, 130);
            if (ratio <= IcebergIntervalCvThreshold) return Color.FromArgb(alpha, 235, 95, 95);
            return Color.FromArgb(alpha, SpringMaxRecoverySec, SpringMaxRecoverySec, 195);
        }
        // Hover help: QhHover records the hovered action, DrawHoverLabel paints the card beside the panel.
        internal void QhHover(int act, bool dom, ChartMouseNativeEventArgs e)
        {
            // A null event keeps the last known coordinates, so a programmatic call with no mouse
            // data does not move the card.
            int mx = e != null ? e.X : _qhX, my = e != null ? e.Y : _qhY;
            // Moving within the same action only updates the position without redrawing; the
            // card's y is re-read on the next paint anyway.
            if (act == _qhAct && dom == _qhDom) { _qhX = mx; _qhY = my; return; }
            _qhAct = act; _qhDom = dom; _qhX = mx; _qhY = my;
            OvRedraw(e);
        }
        private static string QhLabel(int act, bool dom)
        {
            // A negative action means nothing is hovered. The map is chosen by `dom`, so the same
            // action number can label differently in each panel.
            if (act < 0) return null;
            var m = dom ? _qhDomAct : _qhFpAct;
            string s;
            return (m != null && m.TryGetValue(act, out s)) ? s : null;
        }
        private static string QhBody(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            // Looks up the description by the visible label text, so a label with no entry
            // produces no card.
            try { string d; return (_descMap != null && _descMap.TryGetValue(label, out d)) ? d : null; }
            catch { return null; }
        }
        internal void DrawHoverLabel(Graphics g, IChartWindow chartWindow, Rectangle panel, bool dom)
        {
            try
            {
                // Each early return leaves the card undrawn. It needs a hovered action belonging
                // to this panel type, a description, and a client area of at least `ET_0600` by
                // 200 pixels.
                if (g == null || chartWindow == null || panel.Width <= 0) return;
                if (_qhAct < 0 || _qhDom != dom) return;
                string label = QhLabel(_qhAct, dom);
                string body = QhBody(label);
                if (string.IsNullOrEmpty(body)) return;
                var cr = chartWindow.ClientRectangle;
                if (cr.Width < ET_0600 || cr.Height < 200) return;
                var fL = OvFontLabel; var fB = OvFontSmall;
                // The width is a third of the chart, clamped to 200–320 px. For example, a 900 px
                // chart gives 300, and a 1200 px chart gives 320 because 400 is capped.
                int cardW = Math.Min(320, Math.Max(200, cr.Width / 3));   // 200-320
                float pad = 9f;
                // Line heights come from measuring the same sample string in each font, so the row
                // height does not vary with the text being shown.
                float hTitle = g.MeasureString(Strs.vI(), fL).Height;
                float lim = g.MeasureString(Strs.vI(), fB).Height;
                var lines = WrapHoverText(g, body, fB, cardW - pad * 2);
                // At most nine wrapped lines are kept; the ninth gets a suffix marking the cut.
                if (lines.Count > 9)
                {
                    lines.RemoveRange(9, lines.Count - 9);
                    lines[8] = lines[8] + Strs.agS();
                }
                float cardH = pad * 2 + hTitle + 3 + lines.Count * lim;
                // left of the panel if it fits, else right of it, else nothing
                float cardX;
                // Placement tries the left side first, then the right, each keeping 4 px from the
                // client edge. If neither fits, the card is skipped instead of overlapping the
                // panel.
                if (panel.Left - cardW - OvPadL >= cr.Left + 4f) cardX = panel.Left - cardW - OvPadL;
                else if (panel.Right + OvPadL + cardW <= cr.Right - 4f) cardX = panel.Right + OvPadL;
                else return;
                // The card is centred on the last pointer y, then clamped 4 px inside the client
                // area. The bottom clamp runs last, so it wins if the card is taller than the
                // area.
                float cardY = _qhY - cardH * 0.5f;
                if (cardY < cr.Top + 4f) cardY = cr.Top + 4f;
                if (cardY + cardH > cr.Bottom - 4f) cardY = cr.Bottom - 4f - cardH;
                OvSurface(g, new RectangleF(cardX, cardY, cardW, cardH), false, false, 248, true, default(Color?));
                g.DrawString(label, fL, FpBrush(OvTextPri), cardX + pad, cardY + pad);
                float ty = cardY + pad + hTitle + 3;
                for (int i = 0; i < lines.Count; i++) { g.DrawString(lines[i], fB, FpBrush(Color.FromArgb(232, OvTextSec)), cardX + pad, ty); ty += lim; }
            }
            catch { }
        }
        private static List<string> WrapHoverText(Graphics g, string text, Font f, float maxW)
        {
            var outList = new List<string>(8);
            if (string.IsNullOrEmpty(text)) return outList;
            // Splitting only on single spaces means repeated spaces produce empty words that are
            // rejoined as-is.
            var words = text.Split(' ');
            string cur = null;
            for (int i = 0; i < words.Length; i++)
            {
                string trial = cur == null ? words[i] : cur + Strs.cA() + words[i];
                // Wrapping is greedy. The `cur != null` test lets a first word wider than `maxW`
                // stand on its own line instead of looping or being dropped.
                if (cur != null && g.MeasureString(trial, f).Width > maxW) { outList.Add(cur); cur = words[i]; }
                else cur = trial;
            }
            if (cur != null) outList.Add(cur);
            return outList;
        }
        // Whether a drawing is selected — probed once by reflection, then read from the cached property.
        private static bool RpDrawingSelected(IDrawing d)
        {
            try
            {
                // The probed flag is set before the lookup, so a probe that throws is never
                // retried and the method keeps returning false.
                if (!_rpSelProbed)
                {
                    _rpSelProbed = true;
                    var t = ((object)d).GetType();
                    const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    // The three named candidates are tried in order and accepted only if they are
                    // bool or an enum; anything else is discarded before the fallback scan.
                    _rpSelProp = t.GetProperty(Strs.ags(), bf)
                        ?? t.GetProperty(Strs.agT(), bf)
                        ?? t.GetProperty(Strs.agt(), bf);
                    if (_rpSelProp != null && _rpSelProp.PropertyType != typeof(bool) && !_rpSelProp.PropertyType.IsEnum) _rpSelProp = null;
                    // No match: scan declared bool properties up the type chain.
                    if (_rpSelProp == null)
                    {
                        for (var bt = t; bt != null && _rpSelProp == null; bt = bt.BaseType)
                            foreach (var pi in bt.GetProperties(bf | BindingFlags.DeclaredOnly))
                                if (pi.PropertyType == typeof(bool) && pi.Name.IndexOf(Strs.agU(), StringComparison.OrdinalIgnoreCase) >= 0)
                                { _rpSelProp = pi; break; }
                    }
                    // The last fallback name is accepted without a type check, so its value is
                    // read through the bool or integer conversion below.
                    if (_rpSelProp == null) _rpSelProp = t.GetProperty(Strs.agu(), bf);
                }
                if (_rpSelProp == null) return false;
                object v = _rpSelProp.GetValue(d);
                if (v is bool bv) return bv;
                // An enum or other value that Convert cannot handle throws, and the catch turns
                // that into false.
                return v != null && Convert.ToInt32(v) != 0;   // enum: 0 = not selected
            }
            catch { return false; }
        }
        private string RpChartId()
        {
            // Both a null chart or ID and an exception fall back to the same default name.
            try { return CurrentChart?.ID ?? Strs.DefaultSymbolName(); } catch { return Strs.DefaultSymbolName(); }
        }
        private string RpOriginKey()
        {
            string k = RangeProfileOriginKey;
            // If writing the parameter back throws, this call still returns the new key, but the
            // next call generates a different one.
            if (string.IsNullOrEmpty(k)) { k = Guid.NewGuid().ToString(Strs.Kh()); try { RangeProfileOriginKey = k; } catch { } }
            return k;
        }
        // Effective settings for a box: globals, overridden by the box's stored config when present.
        private RangeProfileSettings ResolveEffectiveSettings(string boxId)
        {
            RangeProfileSettings g = default;
            // Globals are clamped the same way as stored values, except the tape settings, which
            // are taken as they are.
            g.SourceFlags = RangeProfileLeftSource; g.a = RangeProfileRightSource; g.OverlayFlags = RangeProfileLeftOverlays;
            g.b = RangeProfileRightOverlays; g.C = Math.Max(1, Math.Min(100, RangeProfileValueAreaPct));
            g.c = Math.Max(1, Math.Min(50, RangeProfilePriceStepTicks));
            g.dxi = RangeProfileShowValueArea; g.dxj = RangeProfileShowPoc; g.dxk = RangeProfileShowVwap;
            g.dxl = RangeProfilePocColor; g.dxm = RangeProfileVwapColor; g.dxn = RangeProfileTapeHistogram;
            g.dxo = RangeProfileFastLvnHighlight; g.dxp = RangeProfileLvnBands;
            g.D = RangeProfileTapeSource; g.d = RangeProfileTapeStepTicks; g.E = RangeProfileTapeWidthPct; g.e = RangeProfileTapeContrast;
            // Auto boxes turn off the tape histogram and force the `RP_VK_SHIFT` overlay bit. A
            // stored config for the shared auto key replaces these adjustments completely.
            if (RpIsAutoBox(boxId)) { g.dxn = false; g.OverlayFlags |= RP_VK_SHIFT; }
            if (string.IsNullOrEmpty(boxId)) return g;
            var dict = _rpBoxCfg;
            // The lookup goes through GetBoxConfigKey, so every auto box reads the single shared
            // entry.
            if (dict == null || !dict.TryGetValue(GetBoxConfigKey(boxId), out var o) || o == null) return g;
            g.SourceFlags = Math.Max(0, Math.Min(5, o.dxb));
            g.a = Math.Max(0, Math.Min(5, o.a));
            // The overlay masks keep only their low five bits, matching the 0–31 parameter range.
            g.OverlayFlags = o.B & 31;
            g.b = o.b & 31;
            g.C = Math.Max(1, Math.Min(100, o.C));
            g.c = Math.Max(1, Math.Min(50, o.c));
            g.dxi = o.dxc; g.dxj = o.dxd; g.dxk = o.dxe;
            // Stored colours are 24-bit RGB; this unpacks them with full alpha. For example,
            // 16762960 (0xFFC850) becomes 255, 200, 80.
            g.dxl = Color.FromArgb(255, o.D >> 16 & 255, o.D >> 8 & 255, o.D & 255);
            g.dxm = Color.FromArgb(255, o.d >> 16 & 255, o.d >> 8 & 255, o.d & 255);
            g.dxn = o.dxf; g.dxo = o.dxg; g.dxp = o.dxh;
            g.D = Math.Max(0, Math.Min(3, o.e));
            g.d = Math.Max(1, Math.Min(50, o.F));
            g.E = Math.Max(5, Math.Min(80, o.f));
            g.e = o.G;
            return g;
        }
        /// <summary>
        /// True when either source selects mode 5 or either overlay mask has the `RP_VK_SHIFT` bit.
        /// </summary>
        private static bool RpEffTpoActive(in RangeProfileSettings e) => e.SourceFlags == 5 || e.a == 5 || ((e.OverlayFlags | e.b) & RP_VK_SHIFT) != 0;
        private static bool RpIsAutoBox(string boxId) => boxId != null && boxId.StartsWith(Strs.agV(), StringComparison.Ordinal);
        // Auto boxes share one config key.
        private static string GetBoxConfigKey(string boxId) => RpIsAutoBox(boxId) ? Strs.agv() : boxId;
        private bool RpAnyBoxCfgActive()
        {
            var dict = _rpBoxCfg; if (dict == null) return false;
            // Only `dxb`, `a`, `B` and `b` are checked; a stored entry that differs only in other
            // fields does not count as active.
            foreach (var kv in dict) { var o = kv.Value; if (o != null && (o.dxb != 0 || o.a != 0 || o.B != 0 || o.b != 0)) return true; }
            return false;
        }
        private BoxConfig RpCfgFromGlobals() => new BoxConfig
        {
            dxb = RangeProfileLeftSource, a = RangeProfileRightSource, B = RangeProfileLeftOverlays, b = RangeProfileRightOverlays,
            dxc = RangeProfileShowValueArea, C = Math.Max(1, Math.Min(100, RangeProfileValueAreaPct)),
            dxd = RangeProfileShowPoc, D = RangeProfilePocColor.ToArgb() & 16777215,
            dxe = RangeProfileShowVwap, d = RangeProfileVwapColor.ToArgb() & 16777215,
            c = Math.Max(1, Math.Min(50, RangeProfilePriceStepTicks)),
            dxf = RangeProfileTapeHistogram, dxg = RangeProfileFastLvnHighlight, dxh = RangeProfileLvnBands,
            e = RangeProfileTapeSource, F = Math.Max(1, Math.Min(50, RangeProfileTapeStepTicks)),
            f = Math.Max(5, Math.Min(80, RangeProfileTapeWidthPct)), G = RangeProfileTapeContrast,
        };
        /// <summary>
        /// Thin wrapper that passes the global LVN percentage through to the valley search.
        /// </summary>
        private List<(int start, int end, double)> RpDetectLvnRuns(int gn, IReadOnlyList<double> gBuy, IReadOnlyList<double> gSell, IReadOnlyList<double> gUnk = null) => ProfileAnalysis.FindValleys(gn, gBuy, gSell, gUnk, RangeProfileLvnPct);

        // Per-box settings file, one line per box id.
        private static string RpBoxCfgPath() => Path.Combine(BigTradeCacheDir(), Strs.agW());
        /// <summary>
        /// Writes the id plus 19 fields, 20 columns in all. Bools are written as `Strs.bu()` or
        /// `Strs.aF()`, and the loader only tests for the first.
        /// </summary>
        private static string RpBoxCfgSerialize(string id, BoxConfig o)
        {
            // The field order must match the indices parsed in RpReloadBoxCfgFromDisk, which splits
            // on Strs.v() and compares bools against Strs.bu().
            return id + Strs.v() + o.dxb + Strs.v() + o.a + Strs.v() + o.B + Strs.v() + o.b + Strs.v()
                 + (o.dxc ? Strs.bu() : Strs.aF()) + Strs.v() + o.C + Strs.v() + (o.dxd ? Strs.bu() : Strs.aF()) + Strs.v() + o.D + Strs.v()
                 + (o.dxe ? Strs.bu() : Strs.aF()) + Strs.v() + o.d + Strs.v() + o.c + Strs.v() + o.E + Strs.v()
                 + (o.dxf ? Strs.bu() : Strs.aF()) + Strs.v() + o.e + Strs.v() + o.F + Strs.v() + o.f + Strs.v()
                 + (o.dxg ? Strs.bu() : Strs.aF()) + Strs.v() + o.G + Strs.v() + (o.dxh ? Strs.bu() : Strs.aF());
        }
        private void RpLoadBoxCfg()
        {
            // The flag is set before loading, so a failed load is not retried in this instance.
            if (_rpBoxCfgLoaded) return;
            _rpBoxCfgLoaded = true;
            RpReloadBoxCfgFromDisk();
            // One-time migration: tape histogram off by default and in every stored box.
            try
            {
                if (!RangeProfileTapeDefaultApplied)
                {
                    RangeProfileTapeDefaultApplied = true;
                    RangeProfileTapeHistogram = false;
                }
                // Each migration is keyed by its own marker file in the cache directory. The
                // marker is written even when nothing changed, so each migration runs once per
                // cache directory, not once per instance.
                string markerPath = Path.Combine(BigTradeCacheDir(), Strs.agw());
                if (!File.Exists(markerPath))
                {
                    int fixedN = 0;
                    var curDict = _rpBoxCfg;
                    if (curDict != null)
                        foreach (var kv in new List<KeyValuePair<string, BoxConfig>>(curDict))
                        {
                            if (kv.Value != null && kv.Value.dxf)
                            {
                                var fixedCfg = kv.Value.Clone();
                                fixedCfg.dxf = false;
                                // Each fixed box rewrites the whole file through
                                // RpWriteBoxCfgLine; the in-memory dictionary only catches up in
                                // the reload afterwards.
                                RpWriteBoxCfgLine(kv.Key, fixedCfg);
                                fixedN++;
                            }
                        }
                    if (fixedN > 0) RpReloadBoxCfgFromDisk();
                    var mdirM = Path.GetDirectoryName(markerPath);
                    if (!Directory.Exists(mdirM)) Directory.CreateDirectory(mdirM);
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString(Strs.nY()) + Strs.agX() + fixedN);
                }
            }
            catch { }
            // One-time migration: tape histogram off in stored auto boxes.
            try
            {
                string markerPath = Path.Combine(BigTradeCacheDir(), Strs.agx());
                if (!File.Exists(markerPath))
                {
                    int fixedN = 0;
                    var curDict = _rpBoxCfg;
                    if (curDict != null) foreach (var kv in new List<KeyValuePair<string, BoxConfig>>(curDict))
                    {
                        // This pass touches only auto-box keys and runs independently of the first
                        // marker, so it still applies where the first migration had already run.
                        if (kv.Key == null || !kv.Key.StartsWith(Strs.agV(), StringComparison.Ordinal)) continue;
                        if (kv.Value == null || !kv.Value.dxf) continue;
                        var c4 = kv.Value.Clone(); c4.dxf = false;
                        RpWriteBoxCfgLine(kv.Key, c4); fixedN++;
                    }
                    if (fixedN > 0) RpReloadBoxCfgFromDisk();
                    var mdir4 = Path.GetDirectoryName(markerPath);
                    if (!Directory.Exists(mdir4)) Directory.CreateDirectory(mdir4);
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString(Strs.nY()) + Strs.agY() + fixedN);
                }
            }
            catch { }
        }
        private void RpReloadBoxCfgFromDisk()
        {
            try
            {
                // A fresh dictionary is filled and swapped in at the end. If reading the file
                // fails, the previous `_rpBoxCfg` stays in place; if the file is missing, it
                // becomes empty.
                var dict = new Dictionary<string, BoxConfig>();
                string path = RpBoxCfgPath();
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        try
                        {
                            var f = line?.Trim().Split(new[] { Strs.v() }, StringSplitOptions.None);
                            // Twelve fields, the id through index 11, are the minimum. Shorter
                            // lines, and any line whose numbers fail to parse, are skipped
                            // individually.
                            if (f == null || f.Length < 12 || string.IsNullOrEmpty(f[0])) continue;
                            // A repeated id overwrites the earlier line, so the last occurrence in
                            // the file wins.
                            dict[f[0]] = new BoxConfig
                            {
                                dxb = int.Parse(f[1]), a = int.Parse(f[2]), B = int.Parse(f[3]), b = int.Parse(f[4]),
                                dxc = f[5] == Strs.bu(), C = int.Parse(f[6]), dxd = f[7] == Strs.bu(),
                                D = int.Parse(f[8]), dxe = f[9] == Strs.bu(), d = int.Parse(f[10]),
                                c = int.Parse(f[11]),
                                E = f.Length >= 13 ? int.Parse(f[12]) : 0,
                                dxf = f.Length >= 14 ? f[13] == Strs.bu() : RangeProfileTapeHistogram,
                                e = f.Length >= 15 ? int.Parse(f[14]) : RangeProfileTapeSource,
                                F = f.Length >= 16 ? int.Parse(f[15]) : RangeProfileTapeStepTicks,
                                f = f.Length >= 17 ? int.Parse(f[16]) : RangeProfileTapeWidthPct,
                                dxg = f.Length >= 18 ? f[17] == Strs.bu() : RangeProfileFastLvnHighlight,
                                G = f.Length >= 19 ? int.Parse(f[18]) : RangeProfileTapeContrast,
                                dxh = f.Length >= 20 ? f[19] == Strs.bu() : RangeProfileLvnBands,
                            };
                        }
                        catch { }
                    }
                _rpBoxCfg = dict;
            }
            catch { }
        }
        private void RpWriteBoxCfgLine(string boxId, BoxConfig o)
        {
            try
            {
                string path = RpBoxCfgPath();
                // Rewrite the file: keep other boxes' lines, replace this box's line, swap in via a temp file.
                var keep = new List<string>();
                // Blank lines are dropped while the others are kept.
                if (File.Exists(path))
                    foreach (var l in File.ReadAllLines(path))
                    {
                        string t = l?.Trim(); if (string.IsNullOrEmpty(t)) continue;
                        // Only an exact id before the first Strs.v() is dropped. Lines without a bar
                        // are kept as they are.
                        int bar = t.IndexOf(Strs.v(), StringComparison.Ordinal); if (bar > 0 && t.Substring(0, bar) == boxId) continue;
                        keep.Add(t);
                    }
                // A null config removes the box's line instead of writing one.
                if (o != null) keep.Add(RpBoxCfgSerialize(boxId, o));
                var dir = Path.GetDirectoryName(path); if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The full content goes to the temp file first; the old file is deleted only after
                // that write succeeds, and then the temp file is moved into place.
                string tmp = path + Strs.y();
                File.WriteAllLines(tmp, keep);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }
        private void RpApplyToBoxCfg(string boxId, int action, int value)
        {
            // This works copy-on-write: a new dictionary and a cloned config. Code holding the old
            // `_rpBoxCfg` reference never sees a half-applied change.
            var dict = _rpBoxCfg; var nd = dict != null ? new Dictionary<string, BoxConfig>(dict) : new Dictionary<string, BoxConfig>();
            string key = GetBoxConfigKey(boxId); BoxConfig cur; BoxConfig e = (nd.TryGetValue(key, out cur) && cur != null) ? cur.Clone() : RpCfgFromGlobals();
            // A first edit to an auto box starts from the same adjustments
            // ResolveEffectiveSettings applies, so the edit does not suddenly show the tape or
            // drop the forced overlay bit.
            if (cur == null && RpIsAutoBox(boxId)) { e.dxf = false; e.B |= RP_VK_SHIFT; }
            switch (action)
            {
                case 0: e.dxb = Math.Max(0, Math.Min(5, value)); break;
                case 1: e.a = Math.Max(0, Math.Min(5, value)); break;
                // For the colour actions 3 and 6, -1 turns the line off and a valid palette index
                // turns it on with that colour. An out-of-range index changes nothing, but the
                // entry is still saved.
                case 3: if (value == -1) e.dxd = false; else if (value >= 0 && value < RpColorPalette.Length) { e.dxd = true; e.D = RpColorPalette[value].ToArgb() & 16777215; } break;
                case 6: if (value == -1) e.dxe = false; else if (value >= 0 && value < RpColorPalette.Length) { e.dxe = true; e.d = RpColorPalette[value].ToArgb() & 16777215; } break;
                // For action 2, -1 hides the area, -2 and -3 step the percentage down or up by one
                // within 1–100, and other values set it directly. For example, 70 with -2 gives
                // 69, and a value of 150 gives 100.
                case 2: if (value == -1) e.dxc = false; else if (value == -2) { e.dxc = true; e.C = Math.Max(1, Math.Min(100, e.C) - 1); } else if (value == -3) { e.dxc = true; e.C = Math.Min(100, Math.Max(1, e.C) + 1); } else { e.dxc = true; e.C = Math.Max(1, Math.Min(100, value)); } break;
                case 12: if (value == -1) e.dxf = false; else { e.dxf = true; e.e = Math.Max(0, Math.Min(3, value)); } break;
                // For the step actions 13 and 4, -1 decrements and -2 increments within 1–50, and
                // 1 or more sets the value capped at 50. Zero or other negatives keep the clamped
                // current value. For example, 50 with -2 stays 50.
                case 13: int s12 = Math.Max(1, Math.Min(50, e.F)); if (value == -1) s12 = Math.Max(1, s12 - 1); else if (value == -2) s12 = Math.Min(50, s12 + 1); else if (value >= 1) s12 = Math.Min(50, value); e.F = s12; break;
                // This toggles one flag and copies it onto the other, so the two always end up
                // equal, whatever the second was before.
                case 11: e.dxh = !e.dxh; e.dxg = e.dxh; break;
                case 4: int s13 = Math.Max(1, Math.Min(50, e.c)); if (value == -1) s13 = Math.Max(1, s13 - 1); else if (value == -2) s13 = Math.Min(50, s13 + 1); else if (value >= 1) s13 = Math.Min(50, value); e.c = s13; break;
                // Overlay values 1–5 flip bit value-1. For example, 3 flips the bit worth 4, and
                // applying it twice restores the mask.
                case 8: if (value == 0) e.B = 0; else if (value >= 1 && value <= 5) e.B ^= 1 << (value - 1); break; // left overlay toggle (0 = off, 1..5 toggle)
                case 9: if (value == 0) e.b = 0; else if (value >= 1 && value <= 5) e.b ^= 1 << (value - 1); break; // right overlay toggle
                // Unknown actions return before anything is stored or written.
                default: return;
            }
            // Memory is updated before the file write. If the write fails silently, this instance
            // keeps the change until the next reload from disk.
            nd[key] = e; _rpBoxCfg = nd; RpWriteBoxCfgLine(key, e);
        }
    }
}
