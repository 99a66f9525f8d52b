/*
 * Draws a recent-trades tape on the chart, left of the DOM liquidity heat map, and paints parts of
 * a separate DOM window: per-order slices on price levels, dwell strips, total chips, the caption
 * bar, change figures and closed-session text. It also applies mouse-wheel steps and maps caption
 * labels to tooltips. The tape takes a snapshot, sizes the panel from the last price, builds one
 * column layout and then places each row's columns. Both segment paths fill the form's reusable
 * dqSegSz/dqSegAh buffers and draw them through DomWinSegDraw. The tape writes _dtRect on every
 * call and widens _dlReservedRightW.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // ── DOM tape — panel placed LEFT of the DOM liquidity heat map ──
        [InputParameter("DOM tape panel", 1234)] public bool DomTapePanel = false;
        [InputParameter("DOM tape rows", 1235, 5, 60, 1, 0)] public int DomTapeRows = 28;
        /// <summary>
        /// Clamped to 0..500 when drawn; in this code it only changes the header text, and 0 leaves
        /// the grouping suffix out.
        /// </summary>
        [InputParameter("DOM tape group window (ms)", 1236, 0, 500, 10, 0)] public int DomTapeGroupMs = 0;
        /// <summary>
        /// Rows below this size are skipped at draw time but still come from the same snapshot, so
        /// fewer rows than requested may show; 0 shows all.
        /// </summary>
        [InputParameter("DOM tape min size (0=all)", 1237, 0, 100000, 1, 0)] public int DomTapeMinSize = 0;

        // ── Per-order segments on DOM levels ──
        [InputParameter("DOM segment min size (0=all)", 1287, 0, 1000, 1, 0)] public int DomMboMinSize = 0;
        /// <summary>
        /// Slices at or above this size get the highlight colour and a 1.4px pen; 0 turns
        /// highlighting off.
        /// </summary>
        [InputParameter("DOM segment highlight (0=off)", 1288, 0, 10000, 1, 0)] public int DomMboHighlightSize = 0;

        /// <summary>Wheel step handler: returns false when the wheel didn't land on a step zone; otherwise applies the steps and marks the event handled.</summary>
        internal bool DqHandleWheel(ChartMouseNativeEventArgs e)
        {
            // Wheel input is ignored unless the quick panel is open and the wheel actually moved.
            if (e == null || !_dqOpen || e.Delta == 0) return false;
            // The field is read once into a local, so the loop keeps using this list even if the
            // field is reassigned.
            var zones = _dqWheelZones;
            if (zones == null) return false;
            for (int i = 0; i < zones.Count; i++)
            {
                var zone = zones[i];
                if (!zone.Item1.Contains(e.X, e.Y)) continue;
                // 120 is the standard delta for one wheel notch, so a delta of 240 gives 2
                // notches; a high-resolution delta of 60 gives 0 and is forced to one notch in its
                // own direction.
                int notches = e.Delta / 120;
                if (notches == 0) notches = e.Delta > 0 ? 1 : -1;
                // Each notch calls DqApply once: with the zone's value plus 1 when scrolling up
                // and the bare value when scrolling down. For example, a zone value of 4 with a
                // delta of -240 calls DqApply(4) twice.
                for (int n = Math.Abs(notches); n > 0; n--) DqApply(zones[i].Item2 + (notches > 0 ? 1 : 0));
                // Failures in cache invalidation and refresh are swallowed, so the event is still
                // marked handled and reported as consumed.
                try { InvalidateSettingsCache(); } catch { }
                DomEnsure();
                e.Handled = true;
                try { Refresh(); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>DOM tape: panel anchored left of the DOM liquidity heat map, newest trades first.</summary>
        internal void DrawDomTapeIfEnabled(Graphics g, IChartWindow chartWindow)
        {
            // Cleared first, so any early return below leaves no panel rectangle behind from an
            // earlier frame.
            _dtRect = Rectangle.Empty;
            if (g == null || chartWindow == null || !DomTapePanel) return;
            // The panel is positioned from the heat map's rectangle, so it is drawn only when that
            // map is rendering and has a width.
            if (!_domRenderActive || _dlRect.Width <= 0) return;
            double tick = 0.0;
            try { tick = Symbol?.TickSize ?? 0.0; } catch { }
            // The tick size is needed to turn each row's tick index into a price; without it the
            // panel is hidden.
            if (tick <= 0.0) return;
            int rows = Math.Max(5, Math.Min(MicroLogHeartbeatIntervalSec, DomTapeRows));
            // cnt is the number of snapshot rows in vis, newest first.
            int cnt = DomTapeSnapshot(rows, out var vis);
            // Each row's pitch is the measured text height rounded up plus 1px. For example, a
            // height of 13.4 gives a pitch of 15.
            double minSz = Math.Max(0, DomTapeMinSize); float rowH = g.MeasureString(Resources.TextResources.vI(), OvFontSmall).Height; int pitch = (int)Math.Ceiling(rowH) + 1;
            // adv is a per-glyph advance taken from half the width difference of two measured
            // samples, at least 1px; resCap is half of what remains of the second sample after two
            // advances. For example, widths of 30 and 20 give adv 5 and resCap 5.
            float padL = g.MeasureString(Resources.TextResources.wy(), OvFontNumSm).Width; float pawW = g.MeasureString(Resources.TextResources.wZ(), OvFontNumSm).Width; float adv = Math.Max(1f, (padL - pawW) * 0.5f); float resCap = Math.Max(0f, (pawW - 2f * adv) * 0.5f);
            // pxC sizes the price column from the live last price, with 6 characters when there is
            // none.
            double cLast = 0.0; try { cLast = Symbol?.Last ?? 0.0; } catch { } int pxC = DomTapePxChars(cLast);
            // The panel is never narrower than 156px, even when the computed need is smaller.
            int need = Math.Max(156, (int)Math.Ceiling(DomTapeNeedW(adv, resCap, pxC, false)));
            int hdrH = (int)Math.Ceiling(rowH) + 6;
            // The panel's right edge sits 8px left of the heat map.
            int left = _dlRect.Left - 8 - need; Rectangle bounds = chartWindow.ClientRectangle;
            if (left < bounds.Left + 60) return; // no room to the left: hide rather than overlapping the view edge
            // The list is capped both by the heat map height and by the requested rows; if fewer
            // than three rows would fit, the panel is not drawn.
            int top = _dlRect.Top; int listH = Math.Min(_dlRect.Height - hdrH - 6, rows * pitch + 4); if (listH < pitch * 3) return;
            var rc = new Rectangle(left, top, need, hdrH + listH + 2); _dtRect = rc;
            // Only ever raised here. It covers everything from the panel's left edge to 8px short
            // of the chart's right edge.
            _dlReservedRightW = Math.Max(_dlReservedRightW, bounds.Right - 8 - left);
            OvSurface(g, new RectangleF(rc.X, rc.Y, rc.Width, rc.Height), false, false, 232);
            g.FillRectangle(FpBrush(Color.FromArgb(70, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B)), left + 1, top + 1, need - 2, hdrH);
            OvHairline(g, left + 4, top + hdrH + 1, left + need - 4);
            int gm = Math.Max(0, Math.Min(500, DomTapeGroupMs));
            // The grouping and size suffixes are appended only when non-zero; if the full header
            // is wider than the panel, only the base title is drawn.
            string hdr = Resources.TextResources.wz() + (gm > 0 ? Resources.TextResources.XA() + gm.ToString() + Resources.TextResources.Xa() : Resources.TextResources.DefaultSymbolName()) + (minSz > 0 ? Resources.TextResources.XB() + DlFmt(minSz) : Resources.TextResources.DefaultSymbolName()); if (hdr.Length > 4 && g.MeasureString(hdr, OvFontLabel).Width > need - 8) hdr = Resources.TextResources.wz();
            g.DrawString(hdr, OvFontLabel, FpBrush(OvTextPri), left + 6, top + 3);
            float y = top + hdrH + 4;
            // resCap is trimmed from both sides, so column math works on glyph edges rather than
            // on GDI+ string boxes.
            var cols = DomTapeLayout(left + 6 + resCap, left + need - 6 - resCap, adv, pxC, false);
            // The caller's clip is saved here and restored in finally, even if drawing throws.
            int drawn = 0; var oldClip = g.Clip;
            try
            {
                // The clip keeps row text out of the header and inside the panel border.
                g.SetClip(new Rectangle(left + 1, top + hdrH + 2, need - 2, listH), CombineMode.Intersect);
                // The loop stops at the first row whose full pitch would cross 2px above the panel
                // bottom, however many snapshot rows remain.
                for (int i = 0; i < cnt && y + pitch <= rc.Bottom - 2; i++)
                {
                    var s = vis[i];
                    if (s.cqd < minSz) continue;  // size filter = visual slice of the same table
                    // The sign of cqc picks the bullish colour, the bearish colour or neutral
                    // secondary text.
                    Color hue = s.cqc > 0 ? GetBullishColor(235) : s.cqc < 0 ? GetBearishColor(235) : OvTextSec;
                    // A count label appears only when cqe is above 1. The price is the tick index
                    // times the tick size, formatted with the shared format.
                    string cL = s.cqe > 1 ? Resources.TextResources.WV() + s.cqe.ToString() : null; string sText = DlFmt(s.cqd); string pxText = (s.a * tick).ToString(Resources.TextResources.Db());
                    // This decides, for this row's text lengths, which columns fit and how many
                    // time characters can be shown.
                    DomTapeRowX(in cols, adv, resCap, cL != null ? cL.Length : 0, sText.Length, pxText.Length, false, out var xCnt, out var xQty, out bool qtyOk, out var xPx, out bool pxOk, out _, out _, out var xTime, out int timeDur);
                    if (cL != null) g.DrawString(cL, OvFontNumSm, FpBrush(hue), xCnt, y);
                    if (qtyOk) g.DrawString(sText, OvFontNumSm, FpBrush(hue), xQty, y);
                    if (pxOk) g.DrawString(pxText, OvFontNumSm, FpBrush(hue), xPx, y);
                    // A holds UTC ticks and is shown in local time.
                    if (timeDur > 0) g.DrawString(new DateTime(s.A, DateTimeKind.Utc).ToLocalTime().ToString(timeDur == 8 ? Resources.TextResources.cv() : Resources.TextResources.Xb()), OvFontNumSm, FpBrush(OvTextMuted), xTime, y);
                    // Only rows that pass the size filter advance y and count as drawn.
                    y += pitch; drawn++;
                }
                // With nothing drawn, the message depends on the cause: an empty snapshot gets one
                // text, and rows that were all filtered out get another text followed by the size
                // threshold.
                if (drawn == 0) g.DrawString(cnt == 0 ? Resources.TextResources.Xc() : Resources.TextResources.XC() + DlFmt(minSz), OvFontSmall, FpBrush(OvTextMuted), left + 6, top + hdrH + 6);
            }
            finally { g.Clip = oldClip; }
        }

        /// <summary>Character count of a price: integer digits (up to 15) plus decimals.</summary>
        private static int DomTapePxChars(double px)
        {
            // The negated comparison also catches NaN, so NaN, zero, negative and infinite prices
            // all fall back to 6 characters.
            if (!(px > 0.0) || double.IsInfinity(px)) return 6;
            int digits = 1;
            // The value is rounded first, so a price like 9.999 counts as 10.00 with two integer
            // digits.
            double v = Math.Round(px, 2);
            // This counts integer digits by repeated division, capped at 15. For example, 4512.25
            // → 451.2 → 45.1 → 4.5 gives 4 digits.
            while (v >= 10.0 && digits < 15) { v /= 10.0; digits++; }
            // Three characters are added to the digit count, so 4512.25 gives 7 and 0.5 gives 4.
            return digits + 3;
        }

        /// <summary>
        /// Gap widths measured in glyph advances: one before the arrow column and one before the
        /// time column.
        /// </summary>
        private const float DT_GAP_ARR = 0.35f, DT_GAP_TIME = 1.2f;
        /// <summary>
        /// Pixel width needed for a row. With adv 5, padL 5, 7 price characters and no arrow it is
        /// 13 + 10 + 5 × 24.7 = 146.5, which the tape then raises to 156.
        /// </summary>
        private static float DomTapeNeedW(float adv, float padL, int pxChars, bool arrow) => 13f + 2f * padL + adv * (8.5f + pxChars + (arrow ? 1.35f : 0f) + DT_GAP_TIME + 8f);
        /// <summary>
        /// Works leftward from the right glyph edge. With glyph edges 100..250, adv 5 and 7 price
        /// characters, pxTickRel is 235, arrTickRel 232.5 and cntR 207.5, the left edge is 172.5,
        /// and leftClose is 172.5 − 6 − 100 + 0.5 = 67, which is at least 40, so dur is 8.
        /// </summary>
        private static FloatBounds DomTapeLayout(float glyphLeft, float glyphRight, float adv, int pxChars, bool arrow)
        {
            var c = new FloatBounds { qtyR = glyphRight, pxR = glyphLeft };
            c.pxTickRel = glyphRight - 3f * adv;
            c.arrTickRel = c.pxTickRel - 0.5f * adv;
            c.cntR = c.arrTickRel - 5f * adv;
            float qtyL = c.cntR - pxChars * adv;
            c.arrR = arrow ? qtyL - DT_GAP_ARR * adv : qtyL;
            float leftClose = (arrow ? c.arrR - adv : c.arrR) - DT_GAP_TIME * adv - glyphLeft + 0.5f;
            // dur is the widest time text that fits: 8 characters, 5 characters or none.
            c.dur = leftClose >= 8f * adv ? 8 : leftClose >= 5f * adv ? 5 : 0;
            return c;
        }
        private static void DomTapeRowX(in FloatBounds c, float adv, float padL, int cntLen, int qtyLen, int pxLen, bool arrow,
            out float xCnt, out float xQty, out bool qtyOk, out float xPx, out bool pxOk, out float xArr, out bool arrOk, out float xTime, out int timeChars)
        {
            // hard is the left limit. A column whose left edge would pass it is not drawn, and
            // neither is any column to its left.
            float hard = c.pxR - 0.5f;
            float arrR = c.arrTickRel;
            xCnt = 0f;
            // A count label is right-aligned at the panel edge and pushes the quantity's right
            // edge left, so the two do not overlap.
            if (cntLen > 0)
            {
                float cntW = cntLen * adv;
                xCnt = c.qtyR - cntW - padL;
                arrR = Math.Min(c.arrTickRel, c.qtyR - cntW - 0.5f * adv);
            }
            // padL is subtracted because DrawString places its box padding before the glyphs.
            float qtyW = qtyLen * adv; xQty = arrR - qtyW - padL; qtyOk = (arrR - qtyW) >= hard;
            // The price sits at least one advance left of the quantity and never right of cntR. In
            // the layout example with a 3-character quantity and no count, pxR = min(207.5, 212.5)
            // = 207.5.
            float pxR = Math.Min(c.cntR, arrR - qtyW - 1 * adv);
            // The price requires the quantity to fit as well, so columns drop out from the left
            // side first.
            float pxW = pxLen * adv; xPx = pxR - pxW - padL; pxOk = qtyOk && (pxR - pxW) >= hard;
            float timeR = arrow ? Math.Min(c.arrR, pxR - pxW - DT_GAP_ARR * adv) : pxR - pxW; xArr = timeR - adv - padL; arrOk = arrow && pxOk && (timeR - adv) >= hard;
            float leftClose = (arrow ? timeR - adv : timeR) - DT_GAP_TIME * adv - c.pxR + 0.5f;
            // The time column starts from the layout's dur, but only when every column to its
            // right was drawn.
            timeChars = (pxOk && (!arrow || arrOk)) ? c.dur : 0;
            // The time is shortened from 8 to 5 characters, or dropped, based on the room this
            // row's price actually leaves. Rows with long prices or counts lose the time first.
            if (timeChars == 8 && leftClose < 8f * adv) timeChars = leftClose >= 5f * adv ? 5 : 0; else if (timeChars == 5 && leftClose < 5f * adv) timeChars = 0;
            // The time is left-aligned at the left glyph edge, whatever its width.
            xTime = c.pxR - padL;
        }

        /// <summary>Dwell marker: a 2px strip on the level's edge whose alpha grows with the time since the level's latest cap stamp.</summary>
        private void DomWinDwellCap(Graphics g, DomWindowForm f, Palette pal, float x, float y, float w, float h,
            bool isBid, DomSnapshot s, long gBase, int step, long nowTk, float med)
        {
            // Nothing is drawn for levels under 2px or without a snapshot.
            if (w < 2f || h < 2f || s == null) return;
            var cap = isBid ? s.bidCap : s.askCap; if (cap == null) return;
            // This scans the step grouped levels from gBase, indexed relative to wLo, skips
            // indices outside the snapshot, and keeps the most recent cap stamp.
            long maxCap = 0; for (int st = 0; st < Math.Max(1, step); st++) { int idx = (int)(gBase + st - s.wLo); if (idx < 0 || idx >= s.levelCount) continue; if (cap[idx] > maxCap) maxCap = cap[idx]; }
            // A missing stamp, or one that is not in the past, draws nothing.
            if (maxCap <= 0 || nowTk <= maxCap) return;
            // DateTime ticks are 100 ns, so dividing by 1e7 gives seconds.
            float secs = (float)((nowTk - maxCap) / 1e7);
            // Age thresholds scale with the median dwell med; with no median they are 30, 60, 120
            // and 240 s.
            float m1 = med > 0f ? med * 0.5f : 30f, m2 = med > 0f ? med : 60f, m3 = med > 0f ? med * 2f : 120f, m4 = med > 0f ? med * 4f : 240f;
            // With med 20 the thresholds are 10, 20, 40 and 80 s, so an age of 45 s gives alpha
            // 205.
            int a = secs >= m4 ? 240 : secs >= m3 ? 205 : secs >= m2 ? 170 : secs >= m1 ? 135 : 100;
            // On the bid side the strip is drawn at the right edge of the level, on the ask side
            // at the left edge.
            float dx = isBid ? x + w - 2f : x;
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(a, pal.dwellColor.R, pal.dwellColor.G, pal.dwellColor.B)), dx, y, 2f, h);
        }

        /// <summary>
        /// True when the width reaches 900px scaled by the point size over 10, with the scale never
        /// below 0.6. For example, 12pt needs 1080px and 5pt needs 540px.
        /// </summary>
        private static bool DomWinHdrMerge(int w, float pt) =>
            w >= 900f * Math.Max(0.6f, pt / 10f);

        /// <summary>Segment row: actual resting orders at this level, drawn as slices along the own-side edge. Returns false when no aligned data.</summary>
        private bool DomWinSeg(Graphics g, DomWindowForm f, Palette pal, float x, float y, float w, float h,
            long gBase, int step, bool isBid, Font fLbl, float lblAdv, float lblH, float reserve, float avoidX0 = 0f, float avoidX1 = 0f)
        {
            if (w < 3f || h < 4f) return false;
            // The published snapshot is read once, so both passes below use the same arrays.
            var snap = DomMboPublished; if (snap == null) return false;
            var slIx = isBid ? snap.bsIdx : snap.asIdx; var slCnt = isBid ? snap.bsCnt : snap.asCnt;
            var sz = isBid ? snap.bSize : snap.aSize; var ah = isBid ? snap.bAgeH : snap.aAgeH;
            if (slIx == null || slCnt == null || sz == null) return false;
            // First pass: each level's orders are a run of slCnt[idx] sizes starting at slIx[idx].
            // Runs that fall outside sz are skipped, and total and sum cover only valid runs.
            int sp = Math.Max(1, step); int total = 0; double sum = 0.0;
            for (int st = 0; st < sp; st++)
            {
                int idx = (int)(gBase + st - snap.firstT);
                if (idx < 0 || idx >= snap.n) continue;
                int cn = slCnt[idx]; int st0 = slIx[idx];
                if (cn <= 0 || st0 < 0 || st0 + cn > sz.Length) continue;
                total += cn; for (int k = 0; k < cn; k++) sum += sz[st0 + k];
            }
            if (total <= 0 || sum <= 0.0) return false;
            // The form's buffers are shared by both segment paths. They are replaced together with
            // at least 64 slots and are otherwise reused across calls.
            if (f.dqSegSz.Length < total) { f.dqSegSz = new double[Math.Max(total, 64)]; f.dqSegAh = new float[Math.Max(total, 64)]; }
            int m = 0;
            // The second pass applies the same checks, so m matches total and the slices add up to
            // sum. A missing or short age array gives age 0.
            for (int st = 0; st < sp && m < total; st++)
            {
                int idx = (int)(gBase + st - snap.firstT);
                if (idx < 0 || idx >= snap.n) continue;
                int cn = slCnt[idx]; int st0 = slIx[idx];
                if (cn <= 0 || st0 < 0 || st0 + cn > sz.Length) continue;
                for (int k = 0; k < cn && m < total; k++) { f.dqSegSz[m] = sz[st0 + k]; f.dqSegAh[m] = ah != null && st0 + k < ah.Length ? ah[st0 + k] : 0f; m++; }
            }
            // Thresholds are clamped at zero, and the snapshot's dwell median scales the age
            // alpha.
            return DomWinSegDraw(g, f, pal, x, y, w, h, f.dqSegSz, f.dqSegAh, m, sum, isBid, snap.dwellMed, Math.Max(0, DomMboMinSize), Math.Max(0, DomMboHighlightSize),
                fLbl, lblAdv, lblH, reserve, avoidX0, avoidX1);
        }

        /// <summary>Segment row from the ladder rows' slices (no per-order age). A single slice is only outlined when it reaches the highlight size.</summary>
        private bool DomWinRecSeg(Graphics g, DomWindowForm f, Palette pal, float x, float y, float w, float h,
            DomLadderRows R, int gi, bool bidSide, Font fLbl, float lblAdv, float lblH, float reserve)
        {
            // ln is the number of slices on this side for row gi; sc is used as the width
            // denominator.
            int ln = bidSide ? R.bookBidN[gi] : R.bookAskN[gi];
            double sc = bidSide ? R.decayBids[gi] : R.decayAsks[gi];
            if (ln <= 0 || sc <= 0.0) return false;
            // The bid side takes its slices from bookMass and the ask side from bookAge. The
            // slices for row gi start at slot gi × 8.
            double[] aSl = bidSide ? R.bookMass : R.bookAge;
            int o = gi * 8;
            double hlSz = Math.Max(0, DomMboHighlightSize);
            // A lone slice below the highlight size draws nothing, yet reports true whenever the
            // level is at least 1.5px wide.
            if (ln == 1 && !(hlSz > 0.0 && aSl[o] >= hlSz)) return w >= 1.5f;
            if (f.dqSegSz.Length < ln) { f.dqSegSz = new double[Math.Max(ln, 64)]; f.dqSegAh = new float[Math.Max(ln, 64)]; }
            for (int t = 0; t < ln; t++) f.dqSegSz[t] = aSl[o + t];
            // sc, rather than the slice total, is the denominator, so the slices fill the width
            // only when they add up to sc. With no ages every outline gets alpha 100, a minimum
            // size of 0 keeps every slice, and a null font draws no labels.
            return DomWinSegDraw(g, f, pal, x, y, w, h,
                f.dqSegSz, null, ln, sc, bidSide, 0f, 0.0, Math.Max(0, DomMboHighlightSize),
                null, lblAdv, lblH, reserve, 0f, 0f);
        }

        /// <summary>Shared segment raster: slices proportional to order size from the own-side edge, outline alpha from the order age.</summary>
        private bool DomWinSegDraw(Graphics g, DomWindowForm f, Palette pal, float x, float y, float w, float h,
            double[] sz, float[] age, int n, double sum, bool rootRight, float ageMed, double minSz, double hiSz,
            Font fLbl, float lblAdv, float lblH, float reserve, float avoidX0 = 0f, float avoidX1 = 0f)
        {
            // Nothing is drawn, and false is returned, for an empty list, a non-positive sum, or a
            // rectangle narrower than 3px or shorter than 4px.
            if (n <= 0 || sum <= 0.0 || w < 3f || h < 4f) return false;
            float m1 = ageMed > 0f ? ageMed * 0.5f : 30f, m2 = ageMed > 0f ? ageMed : 60f, m3 = ageMed > 0f ? ageMed * 2f : 120f, m4 = ageMed > 0f ? ageMed * 4f : 240f;
            float edge = rootRight ? x + w : x; bool anyDrawn = false;
            for (int t = 0; t < n; t++)
            {
                // Width is proportional to the slice's share. With sum 100, w 200 and a slice of
                // 25, the slice is 50px. With rootRight it spans edge−50..edge.
                double sl = sz[t]; float wSeg = (float)(sl / sum * w); float sx = rootRight ? edge - wSeg : edge;
                // Slices under 1.5px or under minSz are not drawn, but edge still advances past
                // them.
                if (wSeg >= 1.5f && sl >= minSz)
                {
                    anyDrawn = true;
                    float ah = age != null && t < age.Length ? age[t] : 0f;
                    int a = ah >= m4 ? 240 : ah >= m3 ? 205 : ah >= m2 ? 170 : ah >= m1 ? 135 : 100;
                    bool hi = hiSz > 0.0 && sl >= hiSz; bool prime = n == 1;
                    // A single order is inset by up to 1.5px so its 2px pen stays inside the
                    // level.
                    float a12H = prime ? Math.Max(0f, Math.Min(1.5f, Math.Min((h - 2f) * 0.5f, (wSeg - 2f) * 0.5f))) : 0f;
                    // The highlight colour wins over the single-order dwell colour, which wins
                    // over the normal slice colour.
                    var hue = hi ? pal.highlightColor : prime ? pal.dwellColor : pal.sliceColor;
                    g.DrawRectangle(f.GetPen(Color.FromArgb(a, hue.R, hue.G, hue.B), prime ? 2f : hi ? 1.4f : 1f, DashStyle.Solid), sx + a12H, y + a12H, wSeg - a12H * 2f, h - a12H * 2f);
                    // In-slot print of the order size, kept clear of the reserved anchor zone and the avoid span.
                    if (fLbl != null && !prime && lblH <= h)
                    {
                        // Label width is estimated as character count × lblAdv, not measured.
                        string lt = DlFmt(sl); float tw = lt.Length * lblAdv;
                        // ix marks the end of the reserved zone, measured inward from the root
                        // edge; a centred label that enters the zone is moved out of it.
                        float lx = sx + (wSeg - tw) * 0.5f; float ix = rootRight ? x + w - reserve : x + reserve;
                        if (rootRight) { if (lx + tw > ix) lx = ix - tw - 1f; } else { if (lx < ix) lx = ix + 1f; }
                        // The avoid span applies only when it is non-empty, and keeps a 3px margin
                        // on each side.
                        bool clash = avoidX1 > avoidX0 && lx < avoidX1 + 3f && lx + tw > avoidX0 - 3f;
                        // The label is drawn only if it still fits inside the slice with a 1.5px
                        // margin after being moved.
                        if (!clash && lx >= sx + 1.5f && lx + tw <= sx + wSeg - 1.5f) g.DrawString(lt, fLbl, f.GetSolidBrush(pal.labelColor), lx, y + (h - lblH) * 0.5f);
                    }
                }
                // The edge moves even for skipped slices, so later slices stay at their
                // proportional positions.
                edge = rootRight ? edge - wSeg : edge + wSeg;
            }
            return anyDrawn;
        }

        /// <summary>Total chip: dark underlay behind the glyphs only.</summary>
        private static void DomWinTotChip(Graphics g, DomWindowForm f, Palette pal, float tx, float tw, float y, float h, float fh)
        {
            if (tw <= 0f || h <= 0f) return;
            // Chip height is the font height, kept within h − 2, but never under 4px even on short
            // rows.
            float a = Math.Max(4f, Math.Min(h - 2f, fh));
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(235, pal.chipColor.R, pal.chipColor.G, pal.chipColor.B)), tx - 2f, y + (h - a) * 0.5f, tw + 4f, a);
        }

        /// <summary>Flat fill at the root alpha.</summary>
        private void DomWinGradBar(Graphics g, DomWindowForm f, float x, float y, float w, float h,
            Color c, int aRoot, int aTip, bool rootLeft)
        {
            if (w <= 0f || h <= 0f) return;
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(aRoot, c.R, c.G, c.B)), x, y, w, h);
        }

        /// <summary>
        /// Returns false, with all three texts left at the default, when no next open time is known
        /// or anything throws.
        /// </summary>
        private bool DomWinClosedWhy(out string head, out string body, out string sub)
        {
            sub = head = body = Resources.TextResources.DefaultSymbolName();
            try
            {
                var nowReal = DateTime.UtcNow;
                if (!DomSessionNextOpenUtc(nowReal, out var open, out var board)) return false;
                var localOpen = open.ToLocalTime(); var dLeft = open - nowReal;
                // Opens less than 24h away use one format; later opens use another, with the
                // invariant culture.
                string openLocal = dLeft.TotalHours < 24 ? localOpen.ToString(Resources.TextResources.DateTimeFormat()) : localOpen.ToString(Resources.TextResources.XD(), CultureInfo.InvariantCulture);
                // The span uses whole hours plus the minute component, for example 2h35m gives 2
                // and 35 with the separators. Under one hour it shows only minutes.
                string span = dLeft.TotalHours >= 1.0 ? ((int)dLeft.TotalHours).ToString() + Resources.TextResources.Xd() + dLeft.Minutes.ToString() + Resources.TextResources.aN() : dLeft.Minutes.ToString() + Resources.TextResources.aN();
                head = Resources.TextResources.XE() + openLocal; body = Resources.TextResources.Xe(); sub = board + Resources.TextResources.XF() + openLocal + Resources.TextResources.Xf() + span; return true;
            }
            catch { } return false;
        }

        /// <summary>Change in points and percent from Symbol.Change/ChangePercentage, snapped to the tick; falls back to the configured percent.</summary>
        private bool DomWinChange(DomWindowConfig cfg, double tick, string pxFmt, double last, out string pts, out string pct, out int sign)
        {
            pts = pct = null; sign = 0;
            // The configured percent is the fallback; a valid ChangePercentage from the symbol
            // replaces it.
            double p = cfg.ChangePercent; bool ok = cfg.HasChangePercent;
            try { var cp = Symbol?.ChangePercentage; if (cp.HasValue && !double.IsNaN(cp.Value)) { p = cp.Value; ok = true; } } catch { }
            if (!ok || double.IsNaN(p) || double.IsInfinity(p)) return false;
            double d = double.NaN; try { var cv = Symbol?.Change; if (cv.HasValue && !double.IsNaN(cv.Value)) d = cv.Value; } catch { }
            // Without a point change it is derived from the percent: the prior value is last / (1
            // + p/100), so the change is last × p / (100 + p). For example, last 105 and p 5 give
            // 5. p = −100 is excluded.
            if (double.IsNaN(d) && last > 0.0 && Math.Abs(100.0 + p) > 1e-9) d = last * p / (100.0 + p);
            // The percent is rounded to two decimals, and its sign is used unless a point change
            // is available.
            double pp = Math.Round(p, 2); pct = SignLabel(pp) + Math.Abs(pp).ToString(Resources.TextResources.Db()) + Resources.TextResources.cx(); sign = pp > 0.0 ? 1 : pp < 0.0 ? -1 : 0;
            // The point change is snapped to the tick: 5.13 with tick 0.25 becomes round(20.52) ×
            // 0.25 = 5.25. Its sign then replaces the percent's sign, and pts stays null when no
            // change is known.
            if (!double.IsNaN(d) && !double.IsInfinity(d)) { double ds = tick > 0.0 ? Math.Round(d / tick) * tick : d; pts = SignLabel(ds) + Math.Abs(ds).ToString(pxFmt); sign = ds > 0.0 ? 1 : ds < 0.0 ? -1 : 0; }
            return true;
        }

        /// <summary>Caption bar: background, bottom border, three caption buttons and the clipped total text.</summary>
        private void DomWinPaintCaption(Graphics g, Rectangle rc, DomWindowForm f)
        {
            // The state is passed by reference to every DrawButton call, and the clip for the
            // total text below uses state.RightEdge after all three buttons.
            var state = new CaptionPaintState { Bounds = rc, Form = f, Graphics = g };
            // The form's colours override the defaults only when they are set. The bid colour is
            // used for the background and the ask colour for the border line.
            var bg = f.bidColor.IsEmpty ? Color.FromArgb(37, 46, 55) : f.bidColor;
            var border = f.askColor.IsEmpty ? Color.FromArgb(14, 19, 24) : f.askColor;
            state.TitleColor = f.textColor.IsEmpty ? Color.FromArgb(226, 232, 240) : f.textColor;
            state.SubColor = f.mutedColor.IsEmpty ? Color.FromArgb(160, 170, 184) : f.mutedColor;
            g.SmoothingMode = SmoothingMode.None; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.FillRectangle(f.GetSolidBrush(bg), rc);
            g.FillRectangle(f.GetSolidBrush(border), rc.Left, rc.Bottom - 1, rc.Width, 1);
            // The title font is half a point under the form font, at least 7pt; the small font is
            // 2.5pt smaller again, at least 6pt.
            float sz = Math.Max(7f, f.fontSize - 0.5f);
            state.TitleFont = f.GetFont(false, sz, false);
            state.SmallFont = f.GetCaptionFont(Math.Max(6f, sz - 2.5f));
            state.Pad = 42; state.TitleHeight = rc.Height - 1; state.RightEdge = rc.Right;
            bool maximized = f.IsMaximized();
            // Buttons 13, 12 and 11 are drawn in that order. Button 12 switches its texts based on
            // whether the form is maximized.
            DrawButton(13, Resources.TextResources.XG(), Resources.TextResources.WV(), Resources.TextResources.Xg(), true, ref state);
            DrawButton(12, maximized ? Resources.TextResources.Xh() : Resources.TextResources.XH(), maximized ? Resources.TextResources.Xi() : Resources.TextResources.XI(), maximized ? Resources.TextResources.Xj() : Resources.TextResources.XJ(), false, ref state);
            DrawButton(11, Resources.TextResources.XK(), Resources.TextResources.cw(), Resources.TextResources.Xk(), false, ref state);
            // An empty total text falls back to a fixed label.
            string tot = string.IsNullOrEmpty(state.Form.totalText) ? Resources.TextResources.XL() : state.Form.totalText;
            float th = state.Graphics.MeasureString(Resources.TextResources.vI(), state.TitleFont).Height;
            var oldCl = state.Graphics.Clip;
            // The total text is clipped from 10px inside the left edge to 6px short of RightEdge,
            // with at least 1px of width, so it never runs under the buttons.
            state.Graphics.SetClip(new Rectangle(state.Bounds.Left + 10, state.Bounds.Top, Math.Max(1, state.RightEdge - state.Bounds.Left - 16), state.TitleHeight), CombineMode.Intersect);
            try { state.Graphics.DrawString(tot, state.TitleFont, state.Form.GetSolidBrush(state.SubColor), state.Bounds.Left + 10f, state.Bounds.Top + (state.TitleHeight - th) / 2f); }
            finally { state.Graphics.Clip = oldCl; }
        }

        /// <summary>Tooltip text for a caption label.</summary>
        private static string DomWinInfoTip(string lab)
        {
            // Checks run in order and the first match wins, so a prefix check placed earlier takes
            // priority over later exact matches. Unknown labels get no tooltip.
            if (string.IsNullOrEmpty(lab)) return null;
            if (lab.StartsWith(Resources.TextResources.Xl(), StringComparison.Ordinal)) return Resources.TextResources.XM();
            if (lab == Resources.TextResources.Xm()) return Resources.TextResources.XN();
            if (lab.StartsWith(Resources.TextResources.Xn(), StringComparison.Ordinal)) return Resources.TextResources.XO();
            if (lab == Resources.TextResources.Xo()) return Resources.TextResources.XP();
            if (lab == Resources.TextResources.Xp()) return Resources.TextResources.XQ();
            if (lab == Resources.TextResources.Xq()) return Resources.TextResources.XR();
            if (lab == Resources.TextResources.Xr()) return Resources.TextResources.XS();
            if (lab == Resources.TextResources.Xs()) return Resources.TextResources.XT();
            if (lab.StartsWith(Resources.TextResources.Xt(), StringComparison.Ordinal)) return Resources.TextResources.XU();
            if (lab.StartsWith(Resources.TextResources.Xu(), StringComparison.Ordinal)) return Resources.TextResources.XV();
            if (lab.StartsWith(Resources.TextResources.Xv(), StringComparison.Ordinal)) return Resources.TextResources.XW();
            if (lab.StartsWith(Resources.TextResources.Xw(), StringComparison.Ordinal)) return Resources.TextResources.XX();
            if (lab.StartsWith(Resources.TextResources.Xx(), StringComparison.Ordinal)) return Resources.TextResources.XY();
            if (lab == Resources.TextResources.Xy()) return Resources.TextResources.XZ();
            if (lab == Resources.TextResources.Xz()) return Resources.TextResources.xA();
            if (lab == Resources.TextResources.xa()) return Resources.TextResources.xB();
            if (lab == Resources.TextResources.xb()) return Resources.TextResources.xC();
            if (lab == Resources.TextResources.xc()) return Resources.TextResources.xD();
            if (lab == Resources.TextResources.xd()) return Resources.TextResources.xE();
            if (lab == Resources.TextResources.xe()) return Resources.TextResources.xF();
            if (lab == Resources.TextResources.xf()) return Resources.TextResources.xG();
            return null;
        }
    }
}
