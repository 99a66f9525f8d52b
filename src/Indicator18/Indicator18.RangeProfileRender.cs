/*
 * Draws a range profile on the chart in two passes. RenderRangeProfileCore merges price rows into
 * buckets at least about one pixel tall and maps each bucket to chart coordinates. Phase 0 paints
 * the band fills and the side histograms, and phase 1 paints the outlines, the POC line, the
 * time/price polyline, the tape strip and the active box's grips and chips. RpBoxRightX can swap
 * the box's right edge for a width in bars that it holds once the measured width has stayed steady
 * for half a second. While phase 1 draws overlays, RpDrawOneOverlay raises _rpWActualLenL, which
 * later sets where the left grip goes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// When set, RpBoxRightX treats every box as being edited and drops its held width.
        /// </summary>
        private volatile bool _rpDragging;
        /// <summary>
        /// A nonzero mode marks only the box whose id equals _rpEditKey as being edited.
        /// </summary>
        private volatile int _rpEditMode;
        private string _rpEditKey;
        /// <summary>
        /// True only while phase 1 of an active box draws its overlays, and cleared in a finally
        /// block, so the length tracking in RpDrawOneOverlay stays off at all other times.
        /// </summary>
        private bool _rpWTracking;
        /// <summary>
        /// Longest drawn length in pixels, used to place the left grip. Phase 0 resets it to the
        /// longest left histogram bar, RpDrawOneOverlay may raise it, and values under 4 px fall
        /// back to lenMax.
        /// </summary>
        private float _rpWActualLenL;
        [InputParameter("Range profile auto-style box (no fill, points border)", 1068)]
        public bool RangeProfileStyleBoxes = false;
        internal string _rpHoldNote;

        /// <summary>
        /// Held box width in bars, keyed by box id; once present it fixes the right edge while the
        /// chart zooms.
        /// </summary>
        private readonly Dictionary<string, float> _rpHoldW = new Dictionary<string, float>();
        /// <summary>
        /// Last measured width in bars; it becomes the held width only after it stops changing.
        /// </summary>
        private readonly Dictionary<string, float> _rpHoldSeedW = new Dictionary<string, float>();
        /// <summary>
        /// UTC time the current seed width was recorded; the 0.5 s stability timer runs from it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _rpHoldSeedUtc = new Dictionary<string, DateTime>();

        /// <summary>
        /// Draws one overlay line for the rows. Source 5 with order values draws a rainbow step
        /// line; any other case builds two pens, dashed by slot (0 solid, 1 dash, 2 or more dot),
        /// and draws either a smooth or a stair outline.
        /// </summary>
        private void RpDrawOneOverlay(Graphics g, int s, float x0, int dir, int gn, List<long> gKeys,
            List<double> gBuy, List<double> gSell, double[] gOrd, int mergeTicks, int outlineMerge,
            float[] y1s, float[] y2s, float[] lens, bool smooth,
            Color volC, Color upC, Color dnC, Color upF, Color dnF, int slot)
        {
            // Only overlays drawn leftward (dir < 0) feed the grip length, and only while tracking
            // is on.
            if (_rpWTracking && dir < 0)
            {
                for (int k = 0; k < gn; k++)
                    if (lens[k] > _rpWActualLenL) _rpWActualLenL = lens[k];
            }

            if (s == 5 && gOrd != null)
            {
                // The smoothing mode is saved and restored in finally, so the shared Graphics
                // keeps its state even if drawing throws.
                var smRain = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                try
                {
                    float prevX = float.NaN;
                    for (int k = 0; k < gn; k++)
                    {
                        // Rows under half a pixel are drawn as thin grey ticks at x0 instead of
                        // being skipped, so the line stays continuous.
                        bool empty = lens[k] < 0.5f;
                        float xh = empty ? x0 : x0 + dir * lens[k];
                        Color rc = empty ? Color.FromArgb(150, 160, 172)
                                   : RpRainbow(gOrd[k]);
                        var rpen = FpPen(Color.FromArgb(empty ? 130 : 240,
                            (int)rc.R, (int)rc.G, (int)rc.B), empty ? 1f : 1.5f,
                            System.Drawing.Drawing2D.DashStyle.Solid);
                        g.DrawLine(rpen, xh, y1s[k], xh, y2s[k]);
                        // Adjacent tips are joined by a horizontal step on the row boundary
                        // y2s[k]; gaps of 0.4 px or less are not drawn.
                        if (k > 0 && !float.IsNaN(prevX)
                            && Math.Abs(prevX - xh) > 0.4f)
                            g.DrawLine(rpen, prevX, y2s[k], xh, y2s[k]);
                        // The first and last rows get a cap back to x0, so the rainbow line closes
                        // against the box edge.
                        if (k == 0 && Math.Abs(xh - x0) > 0.4f)
                            g.DrawLine(rpen, x0, y1s[k], xh, y1s[k]);
                        if (k == gn - 1 && Math.Abs(xh - x0) > 0.4f)
                            g.DrawLine(rpen, x0, y2s[k], xh, y2s[k]);
                        prevX = xh;
                    }
                }
                finally
                {
                    g.SmoothingMode = smRain;
                }
            }
            else

            {
            var colSign = RpRowSigns(s, gBuy, gSell, gn);
            Color colTor, colCry;
            // Source 2 splits the colours by sign into the bullish and bearish fills; every other
            // source uses one overlay colour for both pens.
            if (s == 2) { colTor = upF; colCry = dnF; }
            else { colTor = RpOverlayColor(s, volC, upC, dnC); colCry = colTor; }
            var dsT = slot == 1
                ? System.Drawing.Drawing2D.DashStyle.Dash
                : (slot >= 2 ? System.Drawing.Drawing2D.DashStyle.Dot
                             : System.Drawing.Drawing2D.DashStyle.Solid);
            float pw = 1.5f;
            // This branch sees s == 5 only when gOrd is null, and the overlay then gets the higher
            // alpha.
            int ovA = s == 5 ? 240 : 215;
            var penT = FpPen(Color.FromArgb(ovA,
                (int)colTor.R, (int)colTor.G, (int)colTor.B), pw, dsT);
            var penC = FpPen(Color.FromArgb(ovA,
                (int)colCry.R, (int)colCry.G, (int)colCry.B), pw, dsT);
            // With smooth set, the outline is drawn anti-aliased and the caller's smoothing mode
            // is restored afterwards.
            if (smooth)
            {
                var smO = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                try
                {
                    RpDrawSmoothOutline(g, penT, penC, colSign,
                        x0, dir, gKeys, mergeTicks, y1s, y2s, lens);
                }
                finally
                {
                    g.SmoothingMode = smO;
                }
            }
            else
            {
                RpDrawStairOutline(g, penT, penC, colSign,
                    x0, dir, gKeys, outlineMerge, y1s, y2s, lens);
            }
            }
        }

        /// <summary>
        /// Returns the right x for a box. Example: the bar width is 8 px and xRraw − xL is 96, so
        /// the measured width is 12 bars and becomes the seed. A later frame measuring 12.1 is
        /// within the tolerance max(0.05, 0.24). After 0.5 s the value 12 is held, and when the bar
        /// width zooms to 10 px the result is xL + 120.
        /// </summary>
        private float RpBoxRightX(IChartWindowCoordinatesConverter conv, string boxId,
                                  long t0Tk, long t1Tk, float xL, float xRraw)
        {
            // Cleared on every call, so the note only describes the outcome of this call.
            _rpHoldNote = null;
            if (!RangeProfileStyleBoxes) return xRraw;
            if (string.IsNullOrEmpty(boxId)) return xRraw;
            try
            {
                bool isEdit = _rpDragging || (_rpEditMode != 0 && boxId == _rpEditKey);
                // While a box is edited or listed in _rpOwnedDirty, its hold is dropped, so it
                // follows its raw edge and seeds again afterwards.
                if (isEdit || _rpOwnedDirty.ContainsKey(boxId))
                {
                    RpHoldForget(boxId);
                    _rpHoldNote = Resources.TextResources.aHl();
                    return xRraw;
                }

                // Holding applies only while the last bar's start time lies in [t0, t1), that is,
                // while the box still reaches the live bar.
                HistoryItemBar right = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
                if (right == null) return xRraw;
                long anchor = right.TimeLeft.Ticks;
                if (t1Tk <= anchor || t0Tk > anchor)
                {
                    RpHoldForget(boxId);
                    return xRraw;
                }

                double ppi = 0.0;
                // If reading the bar width throws, ppi stays 0 and the raw edge is used.
                try { ppi = CurrentChart.BarsWidth; } catch { }
                if (ppi <= 0.0) return xRraw;

                float held;
                // An existing hold wins, so the edge becomes the held bar count times the current
                // bar width.
                if (_rpHoldW.TryGetValue(boxId, out held) && held > 0f)
                {
                    _rpHoldNote = Resources.TextResources.aHM() + held.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aHm();
                    return xL + (float)(held * ppi);
                }

                float actual = (float)((xRraw - xL) / ppi);
                if (actual <= 0f) return xRraw;

                float seed;
                if (!_rpHoldSeedW.TryGetValue(boxId, out seed)
                    || Math.Abs(actual - seed) > Math.Max(0.05f, Math.Abs(seed) * 0.02f))
                {
                    _rpHoldSeedW[boxId] = actual;
                    _rpHoldSeedUtc[boxId] = DateTime.UtcNow;
                    _rpHoldNote = Resources.TextResources.aHN() + actual.ToString(Resources.TextResources.bQ());
                    return xRraw;
                }

                DateTime seedUtc;
                // The seed and its time are always written together, so a seed found here also has
                // a time.
                _rpHoldSeedUtc.TryGetValue(boxId, out seedUtc);
                if ((DateTime.UtcNow - seedUtc).TotalSeconds < 0.50)
                {
                    _rpHoldNote = Resources.TextResources.aHn();
                    return xRraw;
                }

                // The seed turns into the hold, and later calls return through the branch above.
                _rpHoldW[boxId] = seed;
                _rpHoldNote = Resources.TextResources.aHO() + seed.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aHm();
                return xL + (float)(seed * ppi);
            }
            catch { return xRraw; }
        }

        /// <summary>
        /// Removes all three entries, so the next call for this box starts seeding again.
        /// </summary>
        private void RpHoldForget(string boxId)
        {
            _rpHoldW.Remove(boxId);
            _rpHoldSeedW.Remove(boxId);
            _rpHoldSeedUtc.Remove(boxId);
        }

        private void RpDriftDiag(IChartWindowCoordinatesConverter conv, RangeProfile c,
                                 string boxId, float xL, float xR, int phase)
        {
        }

        /// <summary>
        /// Forwards unchanged to RenderRangeProfileCore.
        /// </summary>
        private void RenderRangeProfile(Graphics g, IChartWindowCoordinatesConverter conv,
                                        Rectangle clip, RangeProfile c, string boxId,
                                        List<ValueTuple<Rectangle, byte, string>> chipSink, int phase,
                                        RangeProfileSettings eff)
        {
            RenderRangeProfileCore(g, conv, clip, c, boxId, chipSink, phase, eff);
        }

        /// <summary>
        /// Paints one range profile inside its box. Phase 0, under the footprint, fills the value-area
        /// and LVN bands and the histograms of the left and right sources; phase 1 adds the overlay
        /// outlines, the POC and VWAP lines and the tape strip, and for the active box the resize
        /// grips and the quick chips.
        /// </summary>
        private void RenderRangeProfileCore(Graphics g, IChartWindowCoordinatesConverter conv, Rectangle clip, RangeProfile c,
            string boxId, List<ValueTuple<Rectangle, byte, string>> chipSink, int phase, RangeProfileSettings eff)
        {
            long[] keys = c.dwm;
            int n = keys?.Length ?? 0;
            double tick = c.dwp;
            // Nothing is drawn without rows, without both volume arrays or with a tick of zero or
            // less.
            if (n == 0 || c.dwn == null || c.dwo == null || tick <= 0) return;
            long t0 = Math.Min(c.A, c.a), t1 = Math.Max(c.A, c.a);
            float xL = (float)conv.GetChartX(new DateTime(t0, DateTimeKind.Utc));
            // The right edge goes through RpBoxRightX before the swap below, so xL passed to it is
            // the edge at the earlier time.
            float xR = RpBoxRightX(conv, boxId, t0, t1, xL, (float)conv.GetChartX(new DateTime(t1, DateTimeKind.Utc)));
            float yTop = (float)RpPriceToChartY(conv, c.dwi), yBot = (float)RpPriceToChartY(conv, c.dwh);
            if (xR < xL) { float t = xL; xL = xR; xR = t; }
            if (yBot < yTop) { float t = yTop; yTop = yBot; yBot = t; }
            // Boxes narrower than 16 px, or lying entirely outside the clip, are skipped.
            if (xR - xL < 16f || xR < clip.Left || xL > clip.Right || yBot < clip.Top || yTop > clip.Bottom) return;

            // Rows are grouped in whole steps until each drawn row is at least 1 px tall, as RpGroupedMax does.
            int step = Math.Max(1, c.dwj);
            // Example: keys from 1000 to 1099 with step 1 on 50 px give pxPerTick = 50/100 = 0.5.
            // Because 0.5 < 1, grp = ceil(1/0.5) = 2 and rows are paired. The 0.02 floor caps grp
            // at 50 ticks.
            float pxPerTick = (yBot - yTop) / Math.Max(1L, keys[n - 1] - keys[0] + step);
            int grp = pxPerTick * step < 1f ? (int)Math.Ceiling(1f / Math.Max(0.02f, pxPerTick)) : step;
            // Rounds grp up to a multiple of step: grp 5 with step 2 becomes (5+1)/2*2 = 6.
            grp = (grp + step - 1) / step * step;
            var gKeys = new List<long>(n); var gBuy = new List<double>(n); var gSell = new List<double>(n); var gTpo = new List<double>(n); var gUnk = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                // Bucket keys are aligned to keys[0]. Only consecutive equal keys merge, so the
                // merging relies on the keys arriving in ascending order.
                long k = keys[0] + (keys[i] - keys[0]) / grp * grp;
                if (gKeys.Count == 0 || gKeys[gKeys.Count - 1] != k) { gKeys.Add(k); gBuy.Add(0); gSell.Add(0); gTpo.Add(0); gUnk.Add(0); }
                int j = gKeys.Count - 1;
                // Buy, sell and the extra array are summed per bucket, while the other array keeps
                // its maximum. The optional arrays are read only where they are long enough.
                gBuy[j] += c.dwn[i]; gSell[j] += c.dwo[i];
                if (c.B != null && i < c.B.Length) gUnk[j] += c.B[i];
                if (c.b != null && i < c.b.Length && c.b[i] > gTpo[j]) gTpo[j] = c.b[i];
            }
            int gn = gKeys.Count;
            float[] y1s = new float[gn], y2s = new float[gn];
            double[] gOrd = new double[gn];
            double tpoMax = 0, volMax = 0, maxL = 0, maxR = 0;
            for (int k = 0; k < gn; k++) { tpoMax = Math.Max(tpoMax, gTpo[k]); RpAccMax(ref maxL, ref maxR, ref volMax, eff.SourceFlags, eff.a, gBuy[k], gSell[k], gTpo[k], gUnk[k]); }
            // With global scale, shared maxima let all boxes draw at one scale.
            if (RangeProfileGlobalScale) { maxL = Math.Max(maxL, _rpGMaxL); maxR = Math.Max(maxR, _rpGMaxR); }
            for (int k = 0; k < gn; k++)
            {
                // y1s comes from the bucket's top price and y2s from its bottom price; the swap
                // keeps y1s no greater than y2s.
                y1s[k] = (float)RpPriceToChartY(conv, (gKeys[k] + grp) * tick);
                y2s[k] = (float)RpPriceToChartY(conv, gKeys[k] * tick);
                if (y1s[k] > y2s[k]) { float t = y1s[k]; y1s[k] = y2s[k]; y2s[k] = t; }
                // Order values are normalised to 0..1 by the bucket maximum and are 0 when that
                // maximum is 0.
                gOrd[k] = tpoMax > 0 ? gTpo[k] / tpoMax : 0;
            }
            // The maximum bar length is 30% of the box width scaled by the setting, clamped to
            // 20..300 percent. A 200 px box at 100% gives 60 px, and at 300% gives 180 px.
            float lenMax = (xR - xL) * 0.3f * Math.Max(20, Math.Min(300, RangeProfileWidthPct)) / 100f;
            Color volC = Color.FromArgb(150, 140, 160, 185), upC = GetDeltaPosColor(200), dnC = GetDeltaNegColor(200), upF = GetBullishColor(150), dnF = GetBearishColor(150);
            // Only the active box, meaning one with a chip sink or forced grips, gets grips and
            // grip length tracking.
            bool active = chipSink != null || _rpGripForce;

            if (phase == 0)
            {
                if (eff.dxi && c.dwr != c.dws)
                {
                    // The band runs from the higher bound plus one step down to the lower bound,
                    // so both boundary rows are covered.
                    float va1 = (float)RpPriceToChartY(conv, (Math.Max(c.dwr, c.dws) + step) * tick), va2 = (float)RpPriceToChartY(conv, Math.Min(c.dwr, c.dws) * tick);
                    g.FillRectangle(FpBrush(Color.FromArgb(28, RangeProfileVaColor)), xL, Math.Min(va1, va2), xR - xL, Math.Abs(va2 - va1));
                }
                if (eff.dxp)
                    foreach (var run in RpDetectLvnRuns(gn, gBuy, gSell, gUnk))
                        g.FillRectangle(FpBrush(Color.FromArgb(34, TAPE_ROLL_CAP, 175, 255)), xL, y1s[Math.Min(gn - 1, run.end)], xR - xL, y2s[Math.Max(0, run.start)] - y1s[Math.Min(gn - 1, run.end)]);
                // The left source grows rightward from the left edge, the right source leftward from
                // the right edge unless the tape strip holds that edge.
                for (int side = 0; side < 2; side++)
                {
                    int src = side == 0 ? eff.SourceFlags : eff.a;
                    double max = side == 0 ? maxL : maxR;
                    // A side is skipped when its source is 0 or its maximum is not positive; the
                    // right side is also skipped when the tape strip takes that edge.
                    if (src == 0 || max <= 0 || (side == 1 && eff.dxn)) continue;
                    float x0 = side == 0 ? xL : xR;
                    int dir = side == 0 ? 1 : -1;
                    float[] lens = new float[gn];
                    for (int k = 0; k < gn; k++) lens[k] = (float)(Math.Abs(RpSourceValue(src, gBuy[k], gSell[k], gTpo[k], gUnk[k])) / max) * lenMax;
                    for (int k = 0; k < gn; k++)
                    {
                        if (lens[k] < 0.5f) continue;
                        // A bucket is the POC row when the POC key falls inside [key, key + grp).
                        bool poc = eff.dxj && c.dwq >= gKeys[k] && c.dwq < gKeys[k] + grp;
                        double v = RpSourceValue(src, gBuy[k], gSell[k], gTpo[k], gUnk[k]);
                        Color bar = poc ? eff.dxl : src == 5 ? Color.FromArgb(150, RpRainbow(gOrd[k])) : src == 2 ? (v >= 0 ? upF : dnF) : src == 3 ? upF : src == 4 ? dnF : volC;
                        RpFillSide(Color.FromArgb(Math.Min(bar.A, (byte)170), bar), RpSaturate(bar, 1.3f), x0, dir, k, gn, gKeys, grp, y1s[k], y2s[k] - y1s[k], lens, false, 1, 1f, 2f);
                    }
                    // Resets the grip length to this frame's longest left bar, so a shrinking
                    // profile pulls the grip back.
                    if (side == 0 && active) { _rpWActualLenL = 0; foreach (float l in lens) _rpWActualLenL = Math.Max(_rpWActualLenL, l); }
                }
                // Phase 0 fills are batched and flushed here, before the early return.
                RpBatchFlushOne(g, _rpBatchBars);
                RpBatchFlushOne(g, _rpBatchTips);
                return;
            }

            // Tracking stays on only for the two overlay calls, so the right-side outlines can
            // raise _rpWActualLenL.
            _rpWTracking = active;
            try
            {
                RpDrawSideOverlays(g, eff.OverlayFlags, eff.SourceFlags, xL, 1, gn, gKeys, gBuy, gSell, gTpo, gUnk, gOrd, grp, grp, y1s, y2s, lenMax, false, volC, upC, dnC, upF, dnF, volMax);
                RpDrawSideOverlays(g, eff.b, eff.a, xR, -1, gn, gKeys, gBuy, gSell, gTpo, gUnk, gOrd, grp, grp, y1s, y2s, lenMax, false, volC, upC, dnC, upF, dnF, volMax);
                if (eff.dxn) RpDrawTapeStrip(g, conv, clip, xL, xR, yTop, yBot, c, in eff);
            }
            finally { _rpWTracking = false; }
            if (eff.dxj && c.dwq != long.MinValue)
            {
                // The POC line sits at the middle of its row, half a step above its key.
                float y = (float)RpPriceToChartY(conv, (c.dwq + step / 2.0) * tick), xa = xL, xb = xR;
                RpDashSpan(ref xa, ref xb, clip, 9f);
                g.DrawLine(FpPen(eff.dxl, 1.5f, System.Drawing.Drawing2D.DashStyle.Dash), xa, y, xb, y);
            }
            // DrawLines needs at least two points, so shorter series are skipped.
            if (eff.dxk && c.dww != null && c.dww.Count >= 2)
            {
                var pts = new PointF[c.dww.Count];
                for (int i = 0; i < pts.Length; i++) pts[i] = new PointF((float)conv.GetChartX(new DateTime(c.dww[i].Item1, DateTimeKind.Utc)), (float)RpPriceToChartY(conv, c.dww[i].Item2));
                g.DrawLines(FpPen(eff.dxm, 1.5f, System.Drawing.Drawing2D.DashStyle.Solid), pts);
            }
            if (!active) return;
            // Resize grips at the outer ends of the left profile and of the tape strip.
            float ym = (yTop + yBot) / 2f;
            // Records the box edges for use elsewhere during a grip drag.
            _rpWDragXL = xL; _rpWDragXR = xR;
            // The grip's hit box is 12×20 px, centred 6 px before the left profile's tip and at
            // least 8 px in from xL. Only a 4 px bar in its middle is painted.
            _rpWGripL = new RectangleF(xL + Math.Max(8f, _rpWActualLenL > 4f ? _rpWActualLenL : lenMax) - 6f, ym - 10f, 12f, 20f);
            g.FillRectangle(FpBrush(Color.FromArgb(_rpWHovL ? 240 : 170, 150, 220, 210)), _rpWGripL.X + 4f, _rpWGripL.Y, 4f, _rpWGripL.Height);
            if (eff.dxn)
            {
                _rpWGripT = new RectangleF(xR - Math.Max(8f, _rpWActualLenT) - 6f, ym - 10f, 12f, 20f);
                g.FillRectangle(FpBrush(Color.FromArgb(_rpWHovT ? 240 : 170, 150, 220, 210)), _rpWGripT.X + 4f, _rpWGripT.Y, 4f, _rpWGripT.Height);
            }
            if (chipSink != null) RpDrawChips(g, clip, xL, yBot, boxId, chipSink, eff);
        }
    }
}
