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
        /// The field is volatile so reads here see flags set on other threads.
        /// </summary>
        private volatile bool _rpDragging;
        private volatile int _rpEditMode;
        private string _rpEditKey;
        private bool _rpWTracking;
        private float _rpWActualLenL;
        [InputParameter("Range profile auto-style box (no fill, points border)", 1068)]
        public bool RangeProfileStyleBoxes = false;
        internal string _rpHoldNote;

        private readonly Dictionary<string, float> _rpHoldW;
        private readonly Dictionary<string, float> _rpHoldSeedW;
        private readonly Dictionary<string, DateTime> _rpHoldSeedUtc;

        private void RpDrawOneOverlay(Graphics g, int s, float x0, int dir, int gn, List<long> gKeys,
            List<double> gBuy, List<double> gSell, double[] gOrd, int mergeTicks, int outlineMerge,
            float[] y1s, float[] y2s, float[] lens, bool smooth,
            Color volC, Color upC, Color dnC, Color upF, Color dnF, int slot)
        {
            // While tracking, this records the widest row of left-facing overlays only.
            if (_rpWTracking && dir < 0)
            {
                for (int k = 0; k < gn; k++)
                    if (lens[k] > _rpWActualLenL) _rpWActualLenL = lens[k];
            }

            if (s == 5 && gOrd != null)
            {
                var smRain = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                try
                {
                    float prevX = float.NaN;
                    for (int k = 0; k < gn; k++)
                    {
                        // Rows narrower than half a pixel are drawn grey and thin at the base
                        // line.
                        bool empty = lens[k] < 0.5f;
                        float xh = empty ? x0 : x0 + dir * lens[k];
                        Color rc = empty ? Color.FromArgb(150, 160, 172)
                                   : RpRainbow(gOrd[k]);
                        var rpen = FpPen(Color.FromArgb(empty ? 130 : 240,
                            (int)rc.R, (int)rc.G, (int)rc.B), empty ? 1f : 1.5f,
                            System.Drawing.Drawing2D.DashStyle.Solid);
                        g.DrawLine(rpen, xh, y1s[k], xh, y2s[k]);
                        // Connectors are skipped when the step is under 0.4 px, which avoids
                        // zero-length strokes.
                        if (k > 0 && !float.IsNaN(prevX)
                            && Math.Abs(prevX - xh) > 0.4f)
                            g.DrawLine(rpen, prevX, y2s[k], xh, y2s[k]);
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
            // Style 2 colours the two signs with the fill colours. Other styles use one colour for
            // both signs.
            if (s == 2) { colTor = upF; colCry = dnF; }
            else { colTor = RpOverlayColor(s, volC, upC, dnC); colCry = colTor; }
            // Slot 0 draws solid, slot 1 dashed, and slot 2 or higher dotted.
            var dsT = slot == 1
                ? System.Drawing.Drawing2D.DashStyle.Dash
                : (slot >= 2 ? System.Drawing.Drawing2D.DashStyle.Dot
                             : System.Drawing.Drawing2D.DashStyle.Solid);
            float pw = 1.5f;
            int ovA = s == 5 ? 240 : 215;
            var penT = FpPen(Color.FromArgb(ovA,
                (int)colTor.R, (int)colTor.G, (int)colTor.B), pw, dsT);
            var penC = FpPen(Color.FromArgb(ovA,
                (int)colCry.R, (int)colCry.G, (int)colCry.B), pw, dsT);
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
                    // The smoothing mode is restored even if drawing throws, so later painting on
                    // this Graphics is unaffected.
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

        private float RpBoxRightX(IChartWindowCoordinatesConverter conv, string boxId,
                                  long t0Tk, long t1Tk, float xL, float xRraw)
        {
            // The note is cleared first so a note from an earlier call never carries over.
            _rpHoldNote = null;
            if (!RangeProfileStyleBoxes) return xRraw;
            if (string.IsNullOrEmpty(boxId)) return xRraw;
            try
            {
                bool isEdit = _rpDragging || (_rpEditMode != 0 && boxId == _rpEditKey);
                // Any edit on any box, or a box marked dirty, clears the hold. The box then has to
                // settle again before it is held.
                if (isEdit || _rpOwnedDirty.ContainsKey(boxId))
                {
                    RpHoldForget(boxId);
                    _rpHoldNote = Resources.TextResources.aHl();
                    return xRraw;
                }

                HistoryItemBar right = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
                if (right == null) return xRraw;
                long anchor = right.TimeLeft.Ticks;
                // Only boxes whose span covers the open time of the last bar are held. Any other
                // box drops its hold and draws at its measured edge.
                if (t1Tk <= anchor || t0Tk > anchor)
                {
                    RpHoldForget(boxId);
                    return xRraw;
                }

                double ppi = 0.0;
                // If reading the bar width throws, it is treated as zero and the raw edge is used.
                try { ppi = CurrentChart.BarsWidth; } catch { }
                if (ppi <= 0.0) return xRraw;

                float held;
                if (_rpHoldW.TryGetValue(boxId, out held) && held > 0f)
                {
                    _rpHoldNote = Resources.TextResources.aHM() + held.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aHm();
                    return xL + (float)(held * ppi);
                }

                // Width is measured in bars, not pixels, so zoom changes keep the same bar count.
                // Example: xL 100, xRraw 400 and 6 px per bar give 50 bars.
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
                _rpHoldSeedUtc.TryGetValue(boxId, out seedUtc);
                if ((DateTime.UtcNow - seedUtc).TotalSeconds < 0.50)
                {
                    _rpHoldNote = Resources.TextResources.aHn();
                    return xRraw;
                }

                // The seed is stored rather than the current width, so jitter inside the tolerance
                // never moves the held edge.
                _rpHoldW[boxId] = seed;
                _rpHoldNote = Resources.TextResources.aHO() + seed.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aHm();
                return xL + (float)(seed * ppi);
            }
            catch { return xRraw; }
        }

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

        private void RenderRangeProfile(Graphics g, IChartWindowCoordinatesConverter conv,
                                        Rectangle clip, RangeProfile c, string boxId,
                                        List<ValueTuple<Rectangle, byte, string>> chipSink, int phase,
                                        RangeProfileSettings eff)
        {
            RenderRangeProfileCore(g, conv, clip, c, boxId, chipSink, phase, eff);
        }
    }
}
