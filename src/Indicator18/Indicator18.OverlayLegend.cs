/*
 * Draws the chart's overlay legend and its signal markers. DrawOverlayLegendIfEnabled builds one
 * row per active overlay module, each a glyph kind, colour and label. OvLegendDedupe publishes
 * those rows in AppDomain data and removes any label already shown by a lower tier chart with the
 * same chart id. OlTopReservedHeight then sets how far down the legend sits. The legend is drawn
 * as either a collapsed pill or a full panel, and the pass records _olToggleRect and _olBottomY
 * for use elsewhere. DrawVisibleSignals and DrawLivePreviewSignal draw signal lines, arrows,
 * failure X marks and labels, and the preview fades with freshness.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Fixed width of the collapsed pill. Only the collapsed branch uses it; the expanded panel
        /// works out its own width from the labels.
        /// </summary>
        private const float OvPillW = 112f;
        [InputParameter("Range profile value area color", 2733)] public Color RangeProfileVaColor = Color.FromArgb(255, 100, 160, 220);
        [InputParameter("Volume shelves: verdict counter", 2734)] public bool VolumeShelfVerdictCounter = true;
        /// <summary>
        /// Width of the last expanded panel. It is reset to 0 on each pass that reaches row
        /// building, and stays 0 when the legend is collapsed or no rows remain after dedupe.
        /// </summary>
        private float _olContentW;
        /// <summary>
        /// Cleared at the start of every legend layout together with the other seen flags.
        /// </summary>
        private bool _olSeenDeltaShadow;
        /// <summary>
        /// Its Top counts toward the space reserved above the legend, but only while its Height is
        /// positive.
        /// </summary>
        private Rectangle _rpBtnRect;
        /// <summary>
        /// Rows are added in the order of the checks below, and that order is the order they are
        /// drawn. The integer kind picks the glyph in the switch further down, and the text is both
        /// the label and the dedupe key.
        /// </summary>
        private void DrawOverlayLegendIfEnabled(Graphics g, IChartWindow chartWindow)
        {
            // Clearing the toggle rectangle when the legend is off stops later clicks from hitting
            // an area that is no longer drawn.
            if (!OverlayLegendEnabled) { _olToggleRect = Rectangle.Empty; return; }
            if (g == null || chartWindow == null) return;
            EnsureRpMouseHook();

            // Each tuple is (glyph kind, glyph colour, label).
            var rows = new List<(int kind, Color col, string text)>(DomSvaDiskCap);
            bool fpOn = IsModuleActive(VolumeShelfEnabled, global::Trading.ComponentRegistry.ComponentRule.Level0);
            if (fpOn) rows.Add((11, GetBullishColor(255), Resources.TextResources.LegendShelfBid()));
            // The verdict row needs the shelf row's condition as well as the counter flag and a
            // label mode above zero.
            if (fpOn && VolumeShelfVerdictCounter && VolumeShelfLabelMode > 0) rows.Add((13, GetBullishColor(200), Resources.TextResources.LegendShelfVerdict()));
            if (IsModuleActive(FootprintStackedZoneExtendEnabled, global::Trading.ComponentRegistry.ComponentRule.Level1))
                rows.Add((0, Color.FromArgb(255, 80, 210, 130), Resources.TextResources.LegendStackedImbalance()));
            if (IsModuleActive(ZeroPrintEnabled, global::Trading.ComponentRegistry.ComponentRule.Level1))
                rows.Add((9, Color.FromArgb(255, 80, 215, 255), Resources.TextResources.LegendZeroPrint()));
            if (IsModuleActive(RangeProfileEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11) && RangeProfileLvnBands) rows.Add((DomSvaDiskCap, Color.FromArgb(255, TAPE_ROLL_CAP, 175, 255), Resources.TextResources.LegendLvnBand()));
            if (IsModuleActive(LvnRankingEnabled, global::Trading.ComponentRegistry.ComponentRule.Level15)) rows.Add((2, LvnLineColor, Resources.TextResources.LegendLvnGate()));
            // The module check passes when either the enabled or the show flag is set. The row
            // also needs the show flag, or UaRetired to be false.
            if ((FootprintUnfinishedAuctionShow || !UaRetired) && IsModuleActive(FootprintUnfinishedAuctionEnabled || FootprintUnfinishedAuctionShow, global::Trading.ComponentRegistry.ComponentRule.Level1)) rows.Add((3, Color.FromArgb(220, 170, 120, 230), Resources.TextResources.LegendUnfinishedAuction()));

            // Stays null if the Level16 check fails or VtConfig throws; the exception is
            // swallowed. Either way the POC and bar-delta rows are left out.
            SessionSettings shelfVerdictLegend = null;
            if (IsModuleActive(true, global::Trading.ComponentRegistry.ComponentRule.Level16))
            {
                try
                {
                    shelfVerdictLegend = VtConfig();
                }
                catch { }
            }

            // The null check comes first, so Enabled and IsCurrent are never called on a missing
            // settings object.
            bool rpOn = shelfVerdictLegend != null
                && shelfVerdictLegend.Enabled()
                && shelfVerdictLegend.IsCurrent()
                && IsModuleActive(RangeProfileEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11);
            // The POC row text switches between precise and rough labels according to
            // UsePrecisePoc, and the glyph uses the value-area colour.
            if (rpOn && shelfVerdictLegend.ShowPoc()) rows.Add((7, RangeProfileVaColor, shelfVerdictLegend.UsePrecisePoc() ? Resources.TextResources.LegendPocPrecise() : Resources.TextResources.LegendPocRough()));
            if (rpOn && shelfVerdictLegend.ShowDelta()) rows.Add((8, GetDeltaPosColor(255), Resources.TextResources.LegendBarDelta()));
            if (IsModuleActive(ReloadMarkersEnabled, global::Trading.ComponentRegistry.ComponentRule.Level1))
                rows.Add((10, BigTradeBuyColor, Resources.TextResources.LegendAbsorption()));
            if (IsModuleActive(BidAskWallsEnabled, global::Trading.ComponentRegistry.ComponentRule.Level13)) rows.Add((5, WallBidColor, Resources.TextResources.LegendBidWall()));
            if (IsModuleActive(FootprintDeltaShadowEnabled, global::Trading.ComponentRegistry.ComponentRule.Level1)) rows.Add((6, GetBullishColor(255), Resources.TextResources.LegendDeltaShadow()));

            // Runs before the empty check, so this chart publishes its full, unfiltered row list
            // even when every row is then removed as a duplicate.
            OvLegendDedupe(rows);
            // Per-pass layout state is reset here. An _olBottomY of int.MinValue means no legend
            // was drawn on this pass.
            _olSeenStackedZone = false; _olSeenUa = false; _olSeenWall = false; _olSeenDeltaShadow = false; _olBottomY = int.MinValue; _olContentW = 0f;
            // Dedupe can empty the list. In that case nothing is drawn and the toggle area is
            // cleared.
            if (rows.Count == 0) { _olToggleRect = Rectangle.Empty; return; }
            try
            {
                Rectangle clip = chartWindow.ClientRectangle;
                // Extra downward shift so the legend clears the panels at the top edge.
                float yShift = OlTopReservedHeight(clip);
                float px, py;
                // Collapsed state draws a title-only pill against the right edge. Its clickable
                // area is a fixed 78 by 17 box at the pill's top-left corner.
                if (_olCollapsed)
                {
                    px = clip.Right - 8f - OvPillW - OvRightReserve();
                    py = clip.Top + 8f + yShift;
                    OvSurface(g, new RectangleF(px, py, OvPillW, OvPillH), false, false, 238, true, null);
                    g.DrawString(Resources.TextResources.LegendCollapsedTitle(), OvFontHead, FpBrush(Color.FromArgb(215, OvTextSec.R, OvTextSec.G, OvTextSec.B)), px + 5f, py + 2f);
                    _olToggleRect = new Rectangle((int)px, (int)py, 78, 17);
                    _olBottomY = (int)(py + OvPillH);
                    return;
                }
                Font rf = OvFontRow, hf = OvFontHead;
                SolidBrush rb = FpBrush(Color.FromArgb(238, OvTextPri.R, OvTextPri.G, OvTextPri.B));
                SolidBrush hb = FpBrush(Color.FromArgb(215, OvTextSec.R, OvTextSec.G, OvTextSec.B));
                float maxW = 0f;
                // The panel width follows the widest label measured in the row font.
                foreach (var r in rows) { SizeF s = g.MeasureString(r.text, rf); if (s.Width > maxW) maxW = s.Width; }
                // glyph column + label + right inset
                float pw = Math.Max(176f, 22f + maxW + 16f + 4f);
                _olContentW = pw;
                // Height is the header plus 16 px per row plus 10 px of padding. Three rows give
                // OvPillH + 58.
                float ph = OvPillH + rows.Count * 16f + 10f;
                // Right-aligned with an 8 px margin plus OvRightReserve. The top is 8 px below the
                // clip plus the reserved shift.
                px = clip.Right - 8f - pw - OvRightReserve(); py = clip.Top + 8f + yShift;                OvSurface(g, new RectangleF(px, py, pw, ph), false, false, 238, true, null);
        _olBottomY = (int)(py + ph);
        // The title is inset 6 px from the left. The close glyph sits 14 px in from the right
        // edge.
        g.DrawString(Resources.TextResources.LegendTitle(), hf, hb, px + 8f - 2f, py + 3f);
        g.DrawString(Resources.TextResources.LegendCloseGlyph(), hf, hb, px + pw - 14f, py + 3f);
        // Hairline under the header, inset 1 px on each side.
        OvHairline(g, px + 1f, py + OvPillH, px + pw - 1f);
        // The toggle area covers the whole 17 px header strip, close glyph included.
        _olToggleRect = new Rectangle((int)px, (int)py, (int)pw, 17);
                for (int i = 0; i < rows.Count; i++)
                {
                    var (kind, col, text) = rows[i];
                    // Rows sit on a 16 px pitch starting 5 px below the header, and cy is the
                    // vertical centre of each row.
                    float lineY = py + OvPillH + 5f + i * 16f;
                    float cy = lineY + 8f, x0 = px + 8f, x1val = x0 + 22f - 6f; // 6px lead + 16px stroke window → 22px column
                    // A kind with no matching case falls through to the default bid/ask wall
                    // glyph.
                    switch (kind)
                    {
                        case 0: { // stacked imbalance — two hatched rectangles with edges
                            // Two 8 by 8 squares centred on cy, with the second starting 1 px
                            // after the first, so the pair spans 17 px.
                            float sw = 8f, sh = 8f;
                            Color fill = col;
                            Color fill2 = Color.FromArgb(255, 235, 95, 95);
                            using (var hb1 = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(150, fill.R, fill.G, fill.B), Color.FromArgb(LifecycleLookback, fill.R, fill.G, fill.B))) g.FillRectangle(hb1, x0, cy - sh / 2f, sw, sh);
                            using (var p1 = new Pen(Color.FromArgb(160, fill.R, fill.G, fill.B)) { Width = 1f }) g.DrawRectangle(p1, x0, cy - sh / 2f, sw, sh);
                            using (var hb2 = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(150, fill2.R, fill2.G, fill2.B), Color.FromArgb(LifecycleLookback, fill2.R, fill2.G, fill2.B))) g.FillRectangle(hb2, x0 + sw + 1f, cy - sh / 2f, sw, sh);
                            using (var p2 = new Pen(Color.FromArgb(160, fill2.R, fill2.G, fill2.B)) { Width = 1f }) g.DrawRectangle(p2, x0 + sw + 1f, cy - sh / 2f, sw, sh);
                            break;
                        }
                        // Dashed line across the 16 px stroke window.
                        case 2: using (var lp = new Pen(Color.FromArgb(220, col.R, col.G, col.B), 1.6f) { DashStyle = DashStyle.Dash }) g.DrawLine(lp, x0, cy, x1val, cy); break;   // LVN gate
                        case 3: using (var up = new Pen(Color.FromArgb(200, col.R, col.G, col.B), 1.2f)) g.DrawLine(up, x0, cy, x1val, cy); break;                                 // unfinished auction
                        case 7: // POC — filled value band + dotted outline + solid POC line
                        {
                            // Value band 16 by 8 centred on cy. The POC line is drawn over its
                            // centre.
                            using (var cf = new SolidBrush(Color.FromArgb(70, col.R, col.G, col.B))) g.FillRectangle(cf, x0, cy - 4f, 16f, 8f);
                            using (var cp = new Pen(Color.FromArgb(150, col.R, col.G, col.B), 1f) { DashStyle = DashStyle.Dot }) g.DrawRectangle(cp, x0, cy - 4f, 16f, 8f);
                            using (var cl = new Pen(Color.FromArgb(235, col.R, col.G, col.B), 1.4f)) g.DrawLine(cl, x0, cy, x1val, cy);
                            break;
                        }
                        case 8: // Bar delta — two-tone bar beside a framed box
                        {
                            Color dn = GetDeltaNegColor(255);
                            // Two 4 px halves in the positive and negative delta colours, followed
                            // by a 7 by 8 framed box starting at x0 + 9.
                            g.FillRectangle(FpBrush(Color.FromArgb(235, col.R, col.G, col.B)), x0, cy - 1.5f, 4f, 3f);
                            g.FillRectangle(FpBrush(Color.FromArgb(235, dn.R, dn.G, dn.B)), x0 + 4f, cy - 1.5f, 4f, 3f);
                            using (var oc = new SolidBrush(Color.FromArgb(190, DomSvaDiskCap, TG_TRAIL_N, OvQuickBtnSize))) g.FillRectangle(oc, x0 + 9f, cy - 4f, 7f, 8f);
                            using (var ob = new Pen(Color.FromArgb(210, col.R, col.G, col.B), 1f)) g.DrawRectangle(ob, x0 + 9f, cy - 4f, 7f, 8f);
                            break;
                        }
                        case 9: // zero-print — two-tone segment split at center
                        {
                            Color pale = Color.FromArgb(255, 120, 240, 210);
                            // The midpoint is x0 + 8. Each half stops 1 px short of it, leaving a
                            // 2 px gap between the two colours.
                            float mx = (x0 + x1val) / 2f;
                            using (var lp = new Pen(Color.FromArgb(230, col.R, col.G, col.B), 1.4f)) g.DrawLine(lp, x0, cy, mx - 1f, cy);
                            using (var zp = new Pen(Color.FromArgb(230, pale.R, pale.G, pale.B), 1.4f)) g.DrawLine(zp, mx + 1f, cy, x1val, cy);
                            break;
                        }
                        case 11: // shelf bid — bearish then bullish solid segment, split at center
                        {
                            Color redBr = GetBearishColor(255);
                            // The bearish half is drawn on the left and the bullish row colour on
                            // the right.
                            float mx = (x0 + x1val) / 2f;
                            using (var gp = new Pen(Color.FromArgb(235, redBr.R, redBr.G, redBr.B), 2f)) g.DrawLine(gp, x0, cy, mx - 1f, cy);
                            using (var rp = new Pen(Color.FromArgb(235, col.R, col.G, col.B), 2f)) g.DrawLine(rp, mx + 1f, cy, x1val, cy);
                            break;
                        }
                        case 13: // shelf verdict — dark rect with a small tag
                        {
                            // Box 16 wide and 10 high centred on cy. The tag text is drawn inside
                            // it in a 5.5 pt font.
                            var rect = new RectangleF(x0, cy - 5f, x1val - x0, 10f);
                            using (var tagFill = new SolidBrush(Color.FromArgb(240, DomSvaDiskCap, TG_TRAIL_N, OvQuickBtnSize))) g.FillRectangle(tagFill, rect);
                            using (var rp = new Pen(Color.FromArgb(205, col.R, col.G, col.B), 1f)) g.DrawRectangle(rp, rect.X, rect.Y, rect.Width, rect.Height);
                            var tf = OvFont(true, 5.5f, true, false);
                            using (var tb = new SolidBrush(Color.FromArgb(245, 234, 240, 246)))
                                g.DrawString(Resources.TextResources.LegendVerdictTag(), tf, tb, x0 + 0.5f, cy - 5.5f);
                            break;
                        }
                        case 14: // verdict badge alt — dark circle with a small tag
                        {
                            // Circle of diameter 11 centred 8 px right of x0.
                            float cx = x0 + 8f;
                            using (var cb = new SolidBrush(Color.FromArgb(240, DomSvaDiskCap, TG_TRAIL_N, OvQuickBtnSize))) g.FillEllipse(cb, cx - 5.5f, cy - 5.5f, 11f, 11f);
                            using (var cp = new Pen(Color.FromArgb(230, col.R, col.G, col.B), 1.2f)) g.DrawEllipse(cp, cx - 5.5f, cy - 5.5f, 11f, 11f);
                            var tf = OvFont(true, 6f, true, false);
                            using (var tb = new SolidBrush(Color.FromArgb(245, 234, 240, 246)))
                                g.DrawString(Resources.TextResources.RiskLabel(), tf, tb, cx - 3f, cy - 5f);
                            break;
                        }
                        case 12: { // signal-token active marker — faint transparent-blue band + dotted edges
                            // Band 16 by 9 with dotted top and bottom edges and no side edges.
                            var bandRect = new RectangleF(x0, cy - 4.5f, x1val - x0, 9f);
                            using (var fb = new SolidBrush(Color.FromArgb(90, 90, 160, 255))) g.FillRectangle(fb, bandRect);
                            using (var dp = new Pen(Color.FromArgb(200, col.R, col.G, col.B), 1f) { DashStyle = DashStyle.Dot })
                            { g.DrawLine(dp, bandRect.Left, bandRect.Top, bandRect.Right, bandRect.Top); g.DrawLine(dp, bandRect.Left, bandRect.Bottom, bandRect.Right, bandRect.Bottom); }
                            break;
                        }
                        case 10: { // absorption — buy line above, sell line below, tagged box
                            Color below = BigTradeSellColor;
                            // Buy and sell strokes are 8 px long and 4 px apart vertically. The
                            // tag box starts at x0 + 9.
                            using (var up = new Pen(Color.FromArgb(225, col.R, col.G, col.B), 2f)) g.DrawLine(up, x0, cy - 2f, x0 + 8f, cy - 2f);
                            using (var dp = new Pen(Color.FromArgb(225, below.R, below.G, below.B), 2f)) g.DrawLine(dp, x0, cy + 2f, x0 + 8f, cy + 2f);
                            using (var cf = new SolidBrush(Color.FromArgb(190, DomSvaDiskCap, TG_TRAIL_N, OvQuickBtnSize))) g.FillRectangle(cf, x0 + 9f, cy - 4f, 7f, 8f);
                            var tf = OvFont(false, 6f, true, false);
                            using (var tb = new SolidBrush(Color.FromArgb(240, col.R, col.G, col.B)))
                                g.DrawString(Resources.TextResources.AbsorptionTag(), tf, tb, x0 + 8.5f, cy - 5.5f);
                            break;
                        }
                        case 6: // delta shadow — mini up/down triangle pair
                        {
                            // The up triangle covers x0 to x0 + 8 and the down triangle x0 + 11 to
                            // x0 + 19. That is 3 px past the stroke window, but still 3 px short
                            // of the label.
                            using (var up = new SolidBrush(GetBullishColor(230))) g.FillPolygon(up, new PointF[] { new PointF(x0 + 4f, cy - 4f), new PointF(x0, cy + 4f), new PointF(x0 + 8f, cy + 4f) });
                            using (var dn = new SolidBrush(GetBearishColor(230))) g.FillPolygon(dn, new PointF[] { new PointF(x0 + 11f, cy - 4f), new PointF(x0 + 19f, cy - 4f), new PointF(x0 + 15f, cy + 4f) });
                            break;
                        }
                        default: { // bid/ask wall — bid color then ask color, split at center
                            Color askCol = WallAskColor;
                            // Bid colour left of the midpoint, ask colour right of it, with the
                            // same 2 px gap as the other split glyphs.
                            float mx = (x0 + x1val) / 2f;
                            using (var gp = new Pen(Color.FromArgb(210, col.R, col.G, col.B), 2.4f)) g.DrawLine(gp, x0, cy, mx - 1f, cy);
                            using (var rp = new Pen(Color.FromArgb(210, askCol.R, askCol.G, askCol.B), 2.4f)) g.DrawLine(rp, mx + 1f, cy, x1val, cy);
                            break;
                        }
                    }
                    // The label starts 6 px after the stroke window, at x0 + 22, for every kind.
                    g.DrawString(text, rf, rb, x1val + 6f, lineY + 1f);
                }
            }
            catch { }
        }

        /// <summary>
        /// De-duplicate overlay legend rows across tier charts of the same chart id. Publishes this
        /// chart's rows as {ticks, label...} under a per-tier key, then drops every row whose label was
        /// published by a lower tier within the layout TTL. Labels are compared with StringComparer.Ordinal.
        /// </summary>
        private void OvLegendDedupe(List<(int kind, Color col, string text)> rows)
        {
            try
            {
                // One timestamp serves both for publishing and for measuring the age of sibling
                // entries.
                int slot = OvTierSlot(); string cid = OvChartIdSafe(); var dom = AppDomain.CurrentDomain; long now = DateTime.UtcNow.Ticks;
                CultureInfo inv = CultureInfo.InvariantCulture;
                // The record separator character joins the timestamp and the labels into one
                // string.
                char sep = '\u001E';
                var sb = new StringBuilder(24 + rows.Count * 32);
                // Written with the invariant culture so the invariant TryParse below reads it
                // back.
                sb.Append(now.ToString(inv));
                for (int i = 0; i < rows.Count; i++) sb.Append(sep).Append(rows[i].text);
                // The key is made from the prefix, this tier's slot, a separator and the chart id,
                // so each tier of a chart has its own entry. It is written before any filtering,
                // so other tiers see every row this chart wanted.
                dom.SetData(Resources.TextResources.LegendRowsKeyPrefix() + slot.ToString() + Resources.TextResources.KeySeparator() + cid, sb.ToString());
                // Tier 0 keeps all its rows; only higher tiers give way.
                if (rows.Count == 0 || slot == 0) return;
                HashSet<string> seen = null;
                // Only lower slots are read. For example, slot 2 checks slots 0 and 1.
                for (int o = 0; o < slot; o++)
                {
                    string sib = dom.GetData(Resources.TextResources.LegendRowsKeyPrefix() + o.ToString() + Resources.TextResources.KeySeparator() + cid) as string;
                    if (sib == null) continue;
                    var parts = sib.Split(sep);
                    // entries without a timestamp match nothing
                    if (parts.Length < 2 || !long.TryParse(parts[0], NumberStyles.Integer, inv, out long ts)) continue;
                    long age = now - ts;
                    // A timestamp in the future gives a negative age and is skipped the same way
                    // as an expired one.
                    if (age < 0 || age >= OvLayoutTtlTicks) continue; // stale entry
                    // Created only once a fresh sibling is found. While it is null, no rows are
                    // removed.
                    seen ??= new HashSet<string>(StringComparer.Ordinal);
                    for (int i = 1; i < parts.Length; i++) seen.Add(parts[i]);
                }
                // Matching is by label text alone, whatever the kind or colour.
                if (seen != null) rows.RemoveAll(r => seen.Contains(r.text));
            }
            catch { }
        }

        /// <summary>Height this chart's overlay panels occupy at the clip's top edge, so the
        /// legend is dropped below them instead of overlapping.</summary>
        private float OlTopReservedHeight(Rectangle clip)
        {
            try
            {
                // The result starts at 0 and only grows, and any exception returns 0, so the
                // legend never moves upward.
                float reserved = 0f;
                // Top-most of the panels drawn at the plot's top edge.
                int panelLow = int.MaxValue;
                if (_rpBtnRect.Height > 0) panelLow = Math.Min(panelLow, _rpBtnRect.Top);
                if (_fpqBtnRect.Height > 0) panelLow = Math.Min(panelLow, _fpqBtnRect.Top);
                // int.MinValue means no quick stack was recorded.
                if (_ovQuickStackTopLast != int.MinValue) panelLow = Math.Min(panelLow, _ovQuickStackTopLast);
                // Subtracting 8 cancels the legend's own 8 px top margin. With clip.Top 0 and the
                // top-most panel at 40, reserved is 32 and the legend top lands at 40.
                if (panelLow != int.MaxValue) reserved = Math.Max(reserved, panelLow - clip.Top - 8f);
                else if (_bsgTopGridBottomY != int.MinValue) reserved = Math.Max(reserved, _bsgTopGridBottomY - clip.Top);
                int floorY = OvLegendFloorY();
                // The floor is compensated for the margin the same way, and the larger reservation
                // wins.
                if (floorY != int.MinValue) reserved = Math.Max(reserved, floorY - clip.Top - 8f);
                return reserved;
            }
            catch { return 0f; }
        }
        /// <summary>
        /// Draws each signal in the render snapshot at its bar's centre x and its price's chart y.
        /// </summary>
        private void DrawVisibleSignals(Graphics g, IChartWindow chartWindow, global::Model.StrategyContext renderSnapshot)
        {
            // A null snapshot or an empty signal list draws nothing.
            if (renderSnapshot == null || renderSnapshot.Signals.Count == 0) return;
            IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            // Bar width is at least 4, and is taken as 6 when there is no chart.
            int barWidth = Math.Max(CurrentChart != null ? CurrentChart.BarsWidth : 6, 4);
            Rectangle clip = chartWindow.ClientRectangle;

            // In split mode all lines are drawn here first, and the per-signal line step below is
            // skipped.
            if (ShowSignalLines && UseVisualStateSplit)
                DrawVisualSignalLines(g, chartWindow, renderSnapshot);

            foreach (global::App.Planning.IndicatorState s in renderSnapshot.Signals)
            {
                // Signals with default strength that are neither failures nor labelled draw
                // nothing.
                if (s.Strength == default(global::Model.SignalStrength) && !s.IsFailure && !s.ShowLabel) continue;
                int x = GetBarCenterX(chartWindow, s);
                int y = (int)Math.Round(converter.GetChartY(s.Price));
                Color c = GetSignalColor(s.Category, s.Regime, s.Strength);

                if (s.HasLine && ShowSignalLines && !UseVisualStateSplit)
                {
                    // The end bar is clamped to the last bar index.
                    int endX = GetBarCenterX(chartWindow, Math.Min(s.EndBar, Count - 1), GetTimeByAbsIndex(Math.Min(s.EndBar, Count - 1)));
                    // When the end is not right of the start, the line gets a minimum length of
                    // max(10, 2 × barWidth). A bar width of 6 gives 12 px.
                    if (endX <= x) endX = x + Math.Max(10, barWidth * 2);
                    // Strength B gets a 2.2 px pen; every other strength gets 1.4 px.
                    using (Pen pen = new Pen(c, s.Strength == global::Model.SignalStrength.B ? 2.2f : 1.4f))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, x, y, endX, y);
                    }
                }

                if (ShouldDrawArrowForSnapshot(s))
                {
                    int arrowSize = s.Strength == global::Model.SignalStrength.B ? 11 : 8;
                    // Direction above zero puts the arrow below the low by the offset price;
                    // otherwise it goes above the high.
                    int arrowY = s.Direction > 0
                        ? (int)Math.Round(converter.GetChartY(s.Low - GetArrowOffsetPriceForSnapshot(s)))
                        : (int)Math.Round(converter.GetChartY(s.High + GetArrowOffsetPriceForSnapshot(s)));
                    DrawArrow(g, c, x, arrowY, s.Direction > 0, arrowSize);
                    // The trust ring is drawn at the arrow's position and only when an arrow is
                    // drawn.
                    DrawForceTrustRing(g, s, x, arrowY, arrowSize);
                }

                if (ShouldDrawFailureXForSnapshot(s))
                    DrawXMark(g, GetSignalColor(s.Category, global::Model.MarketRegime.Failed, s.Strength), x, y, s.Strength == global::Model.SignalStrength.B ? 10 : 7);

                if (s.ShowLabel)
                {
                    int preferredLabelY = GetBaseSignalLabelY(y, s.Direction);
                    // The label starts at the base y for the direction and is then moved to avoid
                    // collisions before drawing.
                    int labelY = ResolveStrongFailureLabelYWithCollisionAvoidance(g, chartWindow, clip, s, x, preferredLabelY, y, barWidth);
                    DrawSignalLabel(g, s, x, labelY, c);
                }
            }
        }

        /// <summary>
        /// Draws one live signal with the same steps as DrawVisibleSignals, but fades it by
        /// freshness and uses a dashed line.
        /// </summary>
        private void DrawLivePreviewSignal(Graphics g, IChartWindow chartWindow, global::App.Planning.IndicatorState s)
        {
            if (s == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            // A signal with no direction that is neither a failure nor labelled draws nothing.
            if (s.Direction == 0 && !s.IsFailure && !s.ShowLabel) return;

            IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            Rectangle clip = chartWindow.ClientRectangle;
            int barWidth = Math.Max(CurrentChart != null ? CurrentChart.BarsWidth : 6, 4);
            int x = GetBarCenterX(chartWindow, s);
            int y = (int)Math.Round(converter.GetChartY(s.Price));
            Color baseColor = GetSignalColor(s.Category, s.Regime, s.Strength);
            // Alpha is 255 × Freshness / 100, clamped to 25–255. Freshness 40 gives 102, Freshness
            // 5 gives 13 and is raised to 25, and Freshness 120 gives 306 and is capped at 255.
            int previewAlpha = Math.Max(25, Math.Min(255, (int)Math.Round(255d * s.Freshness / 100d)));
            Color previewColor = Color.FromArgb(previewAlpha, baseColor.R, baseColor.G, baseColor.B);

            // Compact previews skip the line, the X and the label, but still draw the arrow.
            if (s.HasLine && ShowSignalLines && !s.IsCompact)
            {
                int endX = GetBarCenterX(chartWindow, Math.Min(s.EndBar, Count - 1), GetTimeByAbsIndex(Math.Min(s.EndBar, Count - 1)));
                if (endX <= x) endX = x + Math.Max(10, barWidth * 2);
                using (Pen pen = new Pen(previewColor, s.Strength == global::Model.SignalStrength.B ? 2f : 1.3f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawLine(pen, x, y, endX, y);
                }
            }

            if (ShouldDrawArrowForSnapshot(s))
            {
                int arrowSize = s.Strength == global::Model.SignalStrength.B ? 11 : 8;
                int arrowY = s.Direction > 0
                    ? (int)Math.Round(converter.GetChartY(s.Low - GetArrowOffsetPriceForSnapshot(s)))
                    : (int)Math.Round(converter.GetChartY(s.High + GetArrowOffsetPriceForSnapshot(s)));
                // No trust ring is drawn here, unlike in DrawVisibleSignals.
                DrawArrow(g, previewColor, x, arrowY, s.Direction > 0, arrowSize);
            }

            if (ShouldDrawFailureXForSnapshot(s) && !s.IsCompact)
                DrawXMark(g, Color.FromArgb(previewAlpha, 255, 210, TAPE_ROLL_CAP), x, y, s.Strength == global::Model.SignalStrength.B ? 10 : 7);

            if (s.ShowLabel && !s.IsCompact)
            {
                int preferredLabelY = GetBaseSignalLabelY(y, s.Direction);
                // Same collision-avoiding label placement as DrawVisibleSignals, but drawn in the
                // faded colour.
                int labelY = ResolveStrongFailureLabelYWithCollisionAvoidance(g, chartWindow, clip, s, x, preferredLabelY, y, barWidth);
                DrawSignalLabel(g, s, x, labelY, previewColor);
            }
        }
    }
}
