/*
 * Draws the range-profile parts of the indicator and keeps the state they need. RpFillSide queues
 * each row's bar and tip into colour-keyed batches, and RpBatchFlushOne later paints each batch
 * with one fill call per colour. RpDrawSmoothOutline and RpDrawStairOutline trace a contour along
 * the row ends, and RpDrawChips lays out toggle chips under a box and records their rectangles in
 * a list supplied by the caller. RlRebuildIfStale recomputes reload zones from sorted power-trade
 * events at most every two seconds, and DrawReloadMarkersIfEnabled paints them as lines with
 * labels. TmBuildDwell fills a DwellLayer with per-row dwell times from history bars, or from a
 * 3700-slot per-second tape ring when there are too few bars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// DrawReloadMarkersIfEnabled reads this through IsModuleActive together with the
        /// reload-markers component rule.
        /// </summary>
        [InputParameter("Reload markers", 1143, int.MinValue, int.MaxValue, 0.01, 2)]
        public bool ReloadMarkersEnabled;

        /// <summary>
        /// Passed as the window argument to the cluster builder in RlRebuildIfStale. The attribute
        /// limits it to 5–300 in steps of 5.
        /// </summary>
        [InputParameter("Reload window (sec)", 1144, 5, 300, 5, 0)]
        public int ReloadWindowSec = 300;

        /// <summary>
        /// Passed as the minimum-count argument to the cluster builder. The attribute limits it to
        /// 2–10.
        /// </summary>
        [InputParameter("Reload min count", 1145, 2, 10, 1, 0)]
        public int ReloadMinCount = 3;

        /// <summary>
        /// Used for zones with a positive sign. Only the RGB part is kept: the line is drawn at
        /// alpha 225 and the label text at alpha 240.
        /// </summary>
        [InputParameter("Buy color", 955, int.MinValue, int.MaxValue, 0.01, 2)]
        public Color BigTradeBuyColor = Color.FromArgb(255, 224, 224, 224);

        [InputParameter("Sell color", 956, int.MinValue, int.MaxValue, 0.01, 2)]
        public Color BigTradeSellColor = Color.FromArgb(255, 129, 129, 129);

        [InputParameter("VelnoLia Suite enabled", 9998, int.MinValue, int.MaxValue, 0.01, 2)]
        public bool VelnoLiaSuiteEnabled;

        /// <summary>
        /// UpdateRolloverNameBadge adds this to the name in brackets, but only while
        /// _licenseConfirmUntilUtc is still in the future and the text is non-empty.
        /// </summary>
        [InputParameter("License status (auto)", 985, int.MinValue, int.MaxValue, 0.01, 2)]
        public string LicenseStatusDisplay = "";

        /// <summary>
        /// Stamps for the per-second tape ring, indexed by second modulo 3700. A slot counts only
        /// when its stamp equals the second being read. Both arrays are read with Interlocked.Read,
        /// so a 64-bit value is never read half-written.
        /// </summary>
        private readonly long[] _tapeSecLongStamp = new long[3700];
        /// <summary>
        /// Price in ticks for the matching stamp slot. TmBuildDwell treats zero as "no price this
        /// second".
        /// </summary>
        private readonly long[] _tapeSecLongPt = new long[3700];

        // The license status is appended to the indicator name until this time (UTC).
        internal DateTime _licenseConfirmUntilUtc = DateTime.MinValue;

        // v1.0.85: colour key → list of filled rects to batch. The key packs the colour with alpha reduced to 5 bits.
        private readonly Dictionary<int, List<RectangleF>> _rpBatchBars = new Dictionary<int, List<RectangleF>>();
        /// <summary>
        /// Uses the same colour-key packing as _rpBatchBars but holds the tip rectangles. Keeping
        /// it separate lets tips be flushed as their own layer.
        /// </summary>
        private readonly Dictionary<int, List<RectangleF>> _rpBatchTips = new Dictionary<int, List<RectangleF>>();

        // v1.0.91: range level zones cache (reload markers).
        private readonly List<(double price, long tStart, long tEnd, int sign, int count, double totalVol)> _rlZones
            = new List<(double, long, long, int, int, double)>();
        /// <summary>
        /// Set before any early return in RlRebuildIfStale, so a rebuild that fails also waits two
        /// seconds before it is tried again.
        /// </summary>
        private DateTime _rlBuiltUtc = DateTime.MinValue;

        // v1.0.58: dash pattern = border + (gap + seg) × N. If the start is left of the canvas, advance xa
        // by whole periods so visible cycles stay aligned instead of being clipped at the first canvas pixel.
        private static void RpDashSpan(ref float xa, ref float xb, Rectangle clip, float period)
        {
            // An 8px margin on each side of the clip keeps dash caps and pen width from showing a
            // cut edge.
            float leftBound = clip.Left - 8f;
            float rightBound = clip.Right + 8f;
            if (xa < leftBound && period > 0f)
            {
                // Example: clip.Left 0, xa −100, period 12. Then (−8 − (−100)) / 12 = 7.67, which
                // floors to 7, so xa becomes −16. The start stays within one period of the bound
                // and keeps its phase.
                double skip = Math.Floor((leftBound - xa) / period);
                if (skip > 0) xa = (float)(xa + skip * period);
            }
            // Only xb is clamped. xa is never pulled to the right, and a period of zero or less
            // skips the advance entirely.
            if (xb > rightBound) xb = rightBound;
        }

        // v1.0.85: drop a single filled bar into the batch keyed by colour.
        private static void RpBatchAdd(Dictionary<int, List<RectangleF>> d, Color c, float x, float y, float w, float h)
        {
            // The top 5 bits of alpha go into bits 27–31 of the key. For alpha 255 this sets bit
            // 31, so the key is negative. Colours whose alpha differs only in the low 3 bits share
            // one batch; for example, alpha 225 and 230 both become 224.
            int key = (c.A & 0xF8) << 24 | (c.R << 16) | (c.G << 8) | c.B;
            if (!d.TryGetValue(key, out var list))
            {
                // Lists stay in the dictionary after a flush (they are only cleared), so this
                // allocation happens once per new colour key.
                list = new List<RectangleF>(256);
                d[key] = list;
            }
            list.Add(new RectangleF(x, y, w, h));
        }

        private void RpBatchFlushOne(Graphics g, Dictionary<int, List<RectangleF>> d)
        {
            // v1.0.85: one FillRectangles call per colour; the brush comes from FpBrush.
            foreach (var kvp in d)
            {
                var list = kvp.Value;
                // Lists for colours that were not used since the last flush are empty and are
                // skipped.
                if (list.Count == 0) continue;
                int key = kvp.Key;
                // Reverses the packing in RpBatchAdd. The arithmetic shift plus the 0x1F mask
                // undoes the sign bit, so alpha comes back as a multiple of 8, at most 248.
                Color c = Color.FromArgb((key >> 27 & 0x1F) << 3, key >> 16 & 0xFF, key >> 8 & 0xFF, key & 0xFF);
                g.FillRectangles(FpBrush(c), list.ToArray());
                // Clearing keeps each list and its capacity for the next frame.
                list.Clear();
            }
        }

        // v1.0.82: shared per-side bar drawer used by both branches (smooth subN + non-smooth).
        // v1.0.85: instead of drawing immediately, bars and tips go into the batch dictionaries,
        // which RpBatchFlushOne draws later.
        private void RpFillSide(Color cBar, Color cTip, float x0, int dir, int i, int gn, // dir: -1 = leftward, +1 = rightward
                                List<long> gKeys, int mergeTicks, float y1, float h,
                                float[] lens, bool smooth, int subN, float rowGap, float tipW)
        {
            // lens holds the bar length in pixels for each row. i is this row's index into lens
            // and gKeys.
            float segL = lens[i];
            if (!(smooth && subN > 1))
            {
                // The row gap is taken off only when at least 3px would remain. With rowGap 1, h 3
                // stays 3 and h 4 becomes 3. Smooth slices ignore rowGap.
                float hh = rowGap > 0f && h >= rowGap + 3f ? h - rowGap : h;
                // v1.0.85: bar + tip are filled rects; tipW is clipped to segL.
                RpBatchAdd(_rpBatchBars, cBar, dir < 0 ? x0 - segL : x0, y1, segL, hh);
                // The tip sits at the far end of the bar on either side, and it is never wider
                // than the bar.
                float tw = Math.Min(tipW, segL);
                RpBatchAdd(_rpBatchTips, cTip, dir < 0 ? x0 - segL : x0 + segL - tw, y1, tw, hh);
                return;
            }
            // v1.0.53: edge width = average with the neighbouring row when the rows are contiguous (step = mergeTicks).
            bool bridgeL = i > 0 && gKeys[i - 1] + mergeTicks == gKeys[i];
            bool bridgeR = i < gn - 1 && gKeys[i] + mergeTicks == gKeys[i + 1];
            // Example: lens[i−1] 20, segL 10, rows contiguous, so wL is 15.
            float wL = bridgeL ? (lens[i - 1] + segL) * 0.5f : segL;
            float wR = bridgeR ? (lens[i + 1] + segL) * 0.5f : segL;
            // Slice s = 0 is the bottom slice (closest to yTop) and blends toward the i−1
            // neighbour. The last slice blends toward i+1.
            float yTop = y1 + h;
            for (int s = 0; s < subN; s++)
            {
                float subFrac = (s + 0.5f) / subN;
                // Length goes linearly from wL at the lower edge to segL at mid-row, then to wR at
                // the upper edge. Example: subN 4, s 0, wL 15, segL 10 gives subFrac 0.125 and 15
                // + (−5)(0.25) = 13.75.
                float subLen = subFrac < 0.5f ? wL + (segL - wL) * (subFrac * 2f) : segL + (wR - segL) * ((subFrac - 0.5f) * 2f);
                // Slices shorter than 0.4px are skipped, bar and tip alike.
                if (subLen < 0.4f) continue;
                float sy1 = yTop - (s + 1) * h / subN;
                float sh = h / subN;
                RpBatchAdd(_rpBatchBars, cBar, dir < 0 ? x0 - subLen : x0, sy1, subLen, sh);
                float sw = Math.Min(tipW, subLen);
                RpBatchAdd(_rpBatchTips, cTip, dir < 0 ? x0 - subLen : x0 + subLen - sw, sy1, sw, sh);
            }
        }

        // v1.0.81 / v1.0.85: smooth contour — one polyline through the row tips, split where the pen changes.
        private static void RpDrawSmoothOutline(Graphics g, Pen penUp, Pen penDn, sbyte[] rowSign,
                                                float x0, int dir, List<long> gKeys, int mergeTicks,
                                                float[] y1s, float[] y2s, float[] lens)
        {
            // The contour starts at x0 on the y2 edge of the first row and ends at x0 on the y1
            // edge of the last row.
            int gn = gKeys.Count;
            if (gn == 0) return;
            List<PointF> pts = new List<PointF>(gn + 4);
            pts.Add(new PointF(x0, y2s[0]));
            Pen? segPen = null;
            for (int i = 0; i < gn; i++)
            {
                // When keys are not contiguous, the line returns to x0 at the previous row's y1
                // and then goes to the current row's y2, so gaps show as steps back to the axis.
                if (i > 0 && gKeys[i] != gKeys[i - 1] + mergeTicks)
                {
                    // разрыв: вертикальный шаг между концом предыдущей строки и началом текущей
                    pts.Add(new PointF(x0, y1s[i - 1]));
                    pts.Add(new PointF(x0, y2s[i]));
                }
                // With a null rowSign every row uses penUp, and no pen switch ever happens.
                Pen edge = rowSign != null && rowSign[i] < 0 ? penDn : penUp;
                if (segPen == null) segPen = edge;
                else if (rowSign != null && !ReferenceEquals(edge, segPen))
                {
                    // смена цвета — flush полилинии с переходной точкой в общей вершине
                    PointF joint = pts[pts.Count - 1];
                    if (pts.Count >= 2) g.DrawLines(segPen, pts.ToArray());
                    pts.Clear();
                    pts.Add(joint);
                    segPen = edge;
                }
                // вершина на конце строки, по середине её высоты
                pts.Add(new PointF(x0 + dir * lens[i], (y1s[i] + y2s[i]) * 0.5f));
            }
            pts.Add(new PointF(x0, y1s[gn - 1]));
            // segPen is non-null here whenever gn > 0, so the last pending polyline is always
            // drawn.
            if (pts.Count >= 2 && segPen != null) g.DrawLines(segPen, pts.ToArray());
        }

        // v1.0.52: ступенчатый контур по "слоям" (одинаковый key/mergeTicks).
        private static void RpDrawStairOutline(Graphics g, Pen penUp, Pen penDn, sbyte[] rowSign,
                                               float x0, int dir, List<long> gKeys, int outlineMergeTicks,
                                               float[] y1s, float[] y2s, float[] lens)
        {
            int gn = gKeys.Count;
            if (gn == 0) return;
            // Rows are grouped into layers of outlineMergeTicks measured from the first key.
            // Example: base 100, merge 4: keys 100, 101 and 103 form layer 0, and key 104 starts
            // layer 1.
            long baseKey = gKeys[0];
            List<long> slyK = new List<long>(gn);
            List<float> slyMaxW = new List<float>(gn);
            List<float> slyMinY = new List<float>(gn);
            List<float> slyMaxY = new List<float>(gn);
            List<float> slySign = new List<float>(gn);
            long cur = long.MinValue; int curIdx = -1;
            for (int i = 0; i < gn; i++)
            {
                long slyIdx = (gKeys[i] - baseKey) / outlineMergeTicks;
                int signI = rowSign != null ? rowSign[i] : 1;
                // Each row adds its sign times its length, so the layer's pen follows its
                // length-weighted sign. Example: +10 and −30 sum to −20, which selects penDn.
                float dlSignI = signI * lens[i];
                // A new layer is started whenever the layer index changes between consecutive
                // rows. The same index coming back after a change starts another entry, because
                // only the current index is compared.
                if (slyIdx != cur)
                {
                    cur = slyIdx; curIdx++;
                    slyK.Add(baseKey + slyIdx * outlineMergeTicks);
                    slyMaxW.Add(lens[i]);
                    slyMinY.Add(y1s[i]);
                    slyMaxY.Add(y2s[i]);
                    slySign.Add(dlSignI);
                }
                else
                {
                    // A layer takes the widest row and the full vertical span of its rows.
                    if (lens[i] > slyMaxW[curIdx]) slyMaxW[curIdx] = lens[i];
                    if (y1s[i] < slyMinY[curIdx]) slyMinY[curIdx] = y1s[i];
                    if (y2s[i] > slyMaxY[curIdx]) slyMaxY[curIdx] = y2s[i];
                    slySign[curIdx] += dlSignI;
                }
            }
            int ln = slyK.Count;
            // 2 точки на край слоя: нижняя и верхняя на конце слоя; разрывы идут по x0.
            List<PointF> pts = new List<PointF>(ln * 2 + 4);
            pts.Add(new PointF(x0, slyMaxY[0]));
            Pen? segPen = null;
            for (int i = 0; i < ln; i++)
            {
                // Layers whose keys are not one step apart are joined by a return to x0, as in the
                // smooth outline.
                if (i > 0 && slyK[i] != slyK[i - 1] + outlineMergeTicks)
                {
                    pts.Add(new PointF(x0, slyMinY[i - 1]));
                    pts.Add(new PointF(x0, slyMaxY[i]));
                }
                Pen edge = rowSign != null && slySign[i] < 0 ? penDn : penUp;
                if (segPen == null) segPen = edge;
                else if (rowSign != null && !ReferenceEquals(edge, segPen))
                {
                    PointF joint = pts[pts.Count - 1];
                    if (pts.Count >= 2) g.DrawLines(segPen, pts.ToArray());
                    pts.Clear();
                    pts.Add(joint);
                    segPen = edge;
                }
                // Two points at the layer's tip give a vertical edge. The step to the next layer's
                // width forms the stair.
                float tipX = x0 + dir * slyMaxW[i];
                pts.Add(new PointF(tipX, slyMaxY[i]));
                pts.Add(new PointF(tipX, slyMinY[i]));
            }
            pts.Add(new PointF(x0, slyMinY[ln - 1]));
            if (pts.Count >= 2 && segPen != null) g.DrawLines(segPen, pts.ToArray());
        }

        // плашки-пилюли под боксом
        // v1.0.16 — takes pre-computed effective states so drawing reflects them
        private void RpDrawChips(Graphics g, Rectangle clip, float xL, float yBotBox, string boxId,
                                 List<(Rectangle, byte, string)> chipSink,
                                 RangeProfileSettings eff)
        {
            // The chip row sits 5px below the box but is kept inside the clip. The top clamp runs
            // last, so it wins when the clip is very short.
            float chipY = yBotBox + 5;
            if (chipY > clip.Bottom - 24) chipY = clip.Bottom - 24;
            if (chipY < clip.Top + 4) chipY = clip.Top + 4;
            // Clears from the overlay flags the bit RpSrcBit gives for the primary source before
            // the initials are built.
            int effVolProf = eff.OverlayFlags & ~RpSrcBit(eff.SourceFlags);
            int effDom = eff.b & ~RpSrcBit(eff.a);
            // Each entry is the label text, the action code stored in chipSink, and whether the
            // chip is drawn as on. The codes do not follow the display order.
            var labels = new (string txt, byte act, bool on)[]
            {
                ("PRI " + RpSourceName(eff.SourceFlags), 0, eff.SourceFlags != 0),
                ("GUIDE" + RpOverlayInitials(effVolProf), 8, effVolProf != 0),
                ("DATA " + RpSourceName(eff.a), 1, eff.a != 0),
                ("GUIDE" + RpOverlayInitials(effDom), 9, effDom != 0),
                ("LVL " + eff.C.ToString(), 2, eff.dxi),
                ("QTY", 3, eff.dxj),
                ("VEL", 6, eff.dxk),
                (eff.c.ToString() + "x", 4, true),
                ("SNAP", 5, RangeProfileMagnet),
                ("TL", 11, eff.dxp),
                ("HST " + (eff.dxn
                    ? new[] { "off", "dim", "rev", "both" }[Math.Max(0, Math.Min(3, eff.D))]
                    : "auto"), 12, eff.dxn),
                ("HIST " + Math.Max(1, Math.Min(50, eff.d)).ToString() + "x", 13, eff.dxn),
                ("SET", 7, true),
            };
            var fontChip = OvFont(false, 8f, false, false);
            using var bgBr = new SolidBrush(Color.FromArgb(238, OvTextPri));
            using var txBr = new SolidBrush(Color.FromArgb(168, OvTextMuted));
            using var ctrState0 = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
            {
                var widths = new int[labels.Length];
                float totalW = 0;
                // If measuring fails, a 34×14 size is used. Each chip gets 10px of padding, and
                // totalW also counts the 4px spacing after each chip.
                for (int i = 0; i < labels.Length; i++) { SizeF m; try { m = g.MeasureString(labels[i].txt, fontChip); } catch { m = new SizeF(34f, 14f); } widths[i] = (int)Math.Ceiling(m.Width) + 10; totalW += widths[i] + 4f; }
                // Chips start at xL but are shifted left so the whole row fits inside the right
                // edge. The left limit is applied last, so a row wider than the clip overflows to
                // the right.
                float cxStart = Math.Max(clip.Left + 2, Math.Min(xL, clip.Right - totalW - 2));
                int wi = 0;
                foreach (var (txt, act, on) in labels)
                {
                    int w = widths[wi++];
                    Rectangle ch = new Rectangle((int)cxStart, (int)chipY, w, 18);
                    OvSurface(g, ch, false, false, 226, false, null);
                    SolidBrush? fg = null;
                    // When active, QTY and VEL use their own colours from eff, and SET always uses
                    // a fixed colour. The others use bgBr when on and the muted txBr when off. Any
                    // brush made here is disposed in finally.
                    try { if (on && act == 3) fg = new SolidBrush(eff.dxl); else if (on && act == 6) fg = new SolidBrush(eff.dxm); else if (act == 7) fg = new SolidBrush(Color.FromArgb(235, 239, 108, 100)); g.DrawString(txt, fontChip, fg ?? (on ? bgBr : txBr), new RectangleF(ch.X, ch.Y, ch.Width, ch.Height), ctrState0); } finally { fg?.Dispose(); }
                    // Each chip's rectangle is recorded with its action code and boxId, so the
                    // caller can map a rectangle back to both.
                    chipSink.Add((ch, act, boxId));
                    cxStart += w + 4;
                }
            }
        }

        // reload-marker zones are rebuilt on demand, at most every 2 seconds
        private void RlRebuildIfStale()
        {
            DateTime nowUtc = DateTime.UtcNow;
            // Within two seconds of the last rebuild, the cached zones are kept as they are.
            if ((nowUtc - _rlBuiltUtc).TotalSeconds < 2.0) return; // don't hammer rebuilds
            _rlBuiltUtc = nowUtc;
            // The cache is cleared before the symbol checks, so a missing symbol or tick size
            // leaves no markers.
            _rlZones.Clear();
            string? sym = null; try { sym = Symbol?.Name; } catch { }
            if (string.IsNullOrEmpty(sym)) return;
            double tick = 0; try { tick = Symbol?.TickSize ?? 0; } catch { }
            if (tick <= 0) return;
            PowerTradeEvent[] evs = SnapshotPowerTradeEventsSorted(sym);
            if (evs == null || evs.Length < 2) return;
            int n = evs.Length;
            var t = new DateTime[n]; var p = new double[n]; var s = new int[n]; var v = new double[n];
            for (int i = 0; i < n; i++)
            {
                var e = evs[i];
                // The zone price is the midpoint of Total and Minimum, the count comes from Count,
                // and the weight comes from Maximum.
                t[i] = e.Time; p[i] = (e.Total + e.Minimum) * 0.5; s[i] = e.Count; v[i] = e.Maximum;
            }
            // The builder gets the tick size, the window and minimum-count inputs, and a start
            // time eight hours before now. Zone times are stored as ticks and turned back into UTC
            // DateTime values when drawn.
            foreach (var z in App.Licensing.ClusterBuilder2.BuildClusters(t, p, s, v, n, tick, ReloadWindowSec, ReloadMinCount, nowUtc.AddHours(-8), 200))
                _rlZones.Add((z.Price, z.StartTime.Ticks, z.EndTime.Ticks, z.Direction, z.Count, z.TotalWeight));
        }

        private void DrawReloadMarkersIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            // module switch
            if (!IsModuleActive(ReloadMarkersEnabled, Trading.ComponentRegistry.ComponentRule.ReloadMarkersModule))
                return;
            // v1.0.101: drawn only in the main chart window.
            if (!chartWindow.IsMainWindow) return;
            // Any exception is swallowed, so a failing marker never stops the rest of the chart
            // paint.
            try
            {
                RlRebuildIfStale();
                if (_rlZones.Count == 0) return;
                var conv = chartWindow.CoordinatesConverter;
                var rect = chartWindow.ClientRectangle;
                using var labelFont = new Font(Resources.TextResources.LabelFontName(), 7.5f, FontStyle.Bold);
                using var labelBgBrush = new SolidBrush(Color.FromArgb(190, 12, 18, 26));
                foreach (var z in _rlZones)
                {
                    float xStart, xEnd;
                    // If a zone's time cannot be converted to x, that zone is skipped and the
                    // others are still drawn.
                    try { xStart = (float)conv.GetChartX(new DateTime(z.tStart, DateTimeKind.Utc)); xEnd = (float)conv.GetChartX(new DateTime(z.tEnd, DateTimeKind.Utc)); } catch { continue; }
                    if (xEnd < rect.Left || xStart > rect.Right) continue;
                    int py;
                    try { py = (int)conv.GetChartY(z.price); } catch { continue; }
                    // Zones more than 4px above or below the client area are skipped.
                    if (py < rect.Top - 4 || py > rect.Bottom + 4) continue;
                    var oc = z.sign > 0 ? BigTradeBuyColor : BigTradeSellColor;
                    var ocPen = FpPen(Color.FromArgb(225, oc.R, oc.G, oc.B), 2f, DashStyle.Solid);
                    // The line is clipped to the client area and runs 2px past the zone's end.
                    g.DrawLine(ocPen, Math.Max(xStart, rect.Left), py, Math.Min(xEnd + 2f, rect.Right), py);
                    string txt = "SET" + z.count.ToString();
                    SizeF sz = g.MeasureString(txt, labelFont);
                    // The label goes just after the zone's end but is pulled left to stay inside
                    // the right edge.
                    float lx = Math.Min(xEnd + 4f, rect.Right - sz.Width - 2f);
                    using var labelFg = new SolidBrush(Color.FromArgb(240, oc.R, oc.G, oc.B));
                    g.FillRectangle(labelBgBrush, lx, py - sz.Height * 0.5f, sz.Width + 2f, sz.Height);
                    g.DrawString(txt, labelFont, labelFg, lx + 1f, py - sz.Height * 0.5f);
                }
            }
            catch { }
        }

        private void UpdateRolloverNameBadge()
        {
            DateTime? expUtc = GetSymbolExpiry();
            string futRoll = Contracts.FuturesDates.FormatExpiryLabel(expUtc, DateTime.UtcNow);
            // v1.0.49: the regulator status line stays empty while VelnoLiaSuiteEnabled is set.
            string licLine;
            // Precedence: the crisis text needs crisis above both others, and LIMITED needs stress
            // above normal. ACTIVE needs the three values to sum above 0.01. Example: normal 0.2,
            // stress 0.5, crisis 0.3 gives LIMITED.
            if (VelnoLiaSuiteEnabled)
                licLine = string.Empty;
            else if (_lastHmmPCrisis > _lastHmmPStress && _lastHmmPCrisis > _lastHmmPNormal)
                licLine = "spill limit reached";
            else if (_lastHmmPStress > _lastHmmPNormal)
                licLine = "⚠ REGULATORS: LIMITED";
            else if (_lastHmmPNormal + _lastHmmPStress + _lastHmmPCrisis > 0.01)
                licLine = "REGULATORS: ACTIVE";
            else
                licLine = string.Empty;
            // v1.0.22: prepend " · " only when the segment is non-empty
            string nm = BaseIndicatorName + " Adapter";
            if (!string.IsNullOrEmpty(licLine)) nm += " · " + licLine;
            if (!string.IsNullOrEmpty(futRoll)) nm += " · " + futRoll;
            // v1.0.24: license status as a short tag while the confirmation is fresh.
            if (DateTime.UtcNow < _licenseConfirmUntilUtc && !string.IsNullOrEmpty(LicenseStatusDisplay))
                nm += "  [" + LicenseStatusDisplay + "]";
            // The update check runs before _ovUpdAvailable is read, so the tag reflects this
            // call's result.
            OvMaybeCheckForUpdate();
            if (_ovUpdAvailable) nm += "  [UPDATE AVAILABLE]";
            OvMaybeClaimTrial();
            // Name is assigned only when the composed text differs from the current one.
            if (Name != nm) Name = nm;
        }

        private DateTime? GetSymbolExpiry()
        {
            DateTime? bufExp = null;
            // A failing read leaves null, and ResolveExpiry then works from the symbol name alone.
            try { bufExp = Symbol.ExpirationDate; } catch { }
            return Contracts.FuturesDates.ResolveExpiry(bufExp, Symbol?.Name ?? string.Empty, DateTime.UtcNow);
        }

        // v1.0.69 - dwell time per price row of the range profile, from history bars inside [o, c);
        // with fewer than two bars it is estimated from the per-second tape price ring.
        private void TmBuildDwell(DwellLayer lay, DateTime o, DateTime c, double tick, int step, DateTime nowUtc)
        {
            // All outputs are reset first, so any early return leaves an empty layer. IsEstimated
            // and SpringAvailable are not reset here.
            lay.Dwell = null; lay.DwellMax = 0; lay.DwellBars = 0;
            lay.DwellDelta = null; lay.Status = null; lay.DeltaScale = 0; lay.LastOpen = 0;
            var da = lay.Profile; var hist = HistoricalData;
            if (da?.PriceKeys == null || da.PriceKeys.Length == 0 || hist == null || tick <= 0) return;
            int n = da.PriceKeys.Length;
            double[] dw = new double[n];
            // per-row sum of bar body size in ticks (signed)
            double[] dtY = new double[n];
            int used = 0;
            int hn = hist.Count;
            Dictionary<long, KeyValuePair<long, double>[]>? profPerBar = null;
            try
            {
                // The per-level bar volumes cover the bar keys from o to c. Any failure leaves
                // profPerBar null, and every bar is then spread evenly.
                long pt = ComputePtBarIntervalTicks();
                if (pt > 0) profPerBar = FpGetBarRangeLevelVols(pt, FpBarKeyOf(o.Ticks, pt), FpBarKeyOf(c.Ticks, pt));
            }
            catch { }
            try
            {
                // Bars are read from the newest backward, with at most 60000. Bars opening at or
                // after c are skipped, and the first bar opening before o ends the walk.
                for (int i = 0; i < hn && i < 60000; i++)
                {
                    if ((hist[i, SeekOriginHistory.End] as HistoryItemBar) is not HistoryItemBar bInput) continue;
                    if (bInput.TimeLeft >= c) continue;
                    if (bInput.TimeLeft < o) break;
                    // The newest bar's duration is capped by the time since it opened. Example: a
                    // 300s bar opened 90s ago counts as 90s. Every bar counts at least 1s.
                    double dur = i == 0 ? Math.Min((nowUtc - bInput.TimeLeft).TotalSeconds, Math.Max(1.0, (bInput.TimeRight - bInput.TimeLeft).TotalSeconds)) : (bInput.TimeRight - bInput.TimeLeft).TotalSeconds;
                    if (dur < 1) dur = 1;
                    lay.LastOpen = bInput.Open;
                    long pMin = (long)Math.Round(Math.Min(bInput.Low, bInput.High) / tick), pMax = (long)Math.Round(Math.Max(bInput.Low, bInput.High) / tick);
                    // Example: dur 60s over a 100.00–100.05 range with tick 0.01 is 6 ticks, so
                    // 10s per tick.
                    double perTick = dur / Math.Max(1L, pMax - pMin + 1);
                    // v1.0.68: when a per-level profile exists for this bar, half of dur is spread evenly and
                    // the other half by the profile share of each row.
                    KeyValuePair<long, double>[]? prof = null;
                    double profTotal = 0;
                    if (profPerBar != null && profPerBar.TryGetValue(bInput.TimeLeft.Ticks, out prof) && prof != null)
                        for (int q = 0; q < prof.Length; q++) profTotal += prof[q].Value;
                    double hasProfile = profTotal > 0 ? 0.5 : 1.0;
                    // Searching from pMin − (step − 1) finds the first row whose bucket [key, key
                    // + step − 1] can still reach pMin.
                    int lo = TmLowerBound(da.PriceKeys, pMin - (step - 1));
                    for (int j = lo; j < n && da.PriceKeys[j] <= pMax; j++)
                    {
                        long cptr = da.PriceKeys[j], hb = cptr + step - 1;
                        // Example: step 4, so row 100 covers 100–103. A bar spanning 102–110
                        // overlaps it by 2 ticks.
                        long ov = Math.Min(hb, pMax) - Math.Max(cptr, pMin) + 1;
                        if (ov <= 0) continue;
                        double share = hasProfile * perTick * ov;
                        if (profTotal > 0)
                        {
                            double profInBucket = 0;
                            for (int q = 0; q < prof!.Length; q++) { long lv = prof[q].Key; if (lv >= cptr && lv <= hb) profInBucket += prof[q].Value; }
                            // The profile half is shared out by each row's fraction of the bar's
                            // total profile volume.
                            if (profInBucket > 0) share += 0.5 * dur * (profInBucket / profTotal);
                        }
                        dw[j] += share;
                        if (tick > 0)
                        {
                            // The bar's full signed body in ticks is added to every row it
                            // overlaps, without scaling by the overlap.
                            dtY[j] += (bInput.Close - bInput.Open) / tick;
                        }
                    }
                    used++;
                }
            }
            catch { }
            // These values are kept unless the tape estimate below succeeds and replaces them.
            lay.Dwell = dw;
            lay.DwellBars = used;
            if (used < 2)
            {
                // Too few bars in the window: count the seconds the tape price spent in each row instead.
                try
                {
                    long nowSec = nowUtc.Ticks / TimeSpan.TicksPerSecond;
                    long oSec = o.Ticks / TimeSpan.TicksPerSecond;
                    long cSec = Math.Min(nowSec, c.Ticks / TimeSpan.TicksPerSecond);
                    // the tape ring holds 3700 seconds
                    if (cSec - oSec > 3680)
                    {
                        lay.Status = Resources.TextResources.DwellWindowTooLong();
                        return;
                    }
                    double[] estDw = new double[n];
                    // price movement in ticks, credited to the row it started from
                    double[] estDt = new double[n];
                    int estUsed = 0, estUniq = 0;
                    int prevGridRow = -1;
                    long prevSec = 0;
                    var estUsedRows = new HashSet<int>();
                    // v1.0.95: seconds outside the grid are skipped and the walk continues.
                    for (long sec = oSec; sec <= cSec; sec++)
                    {
                        // The double modulo keeps the index non-negative.
                        int apIdx = (int)(((sec % 3700) + 3700) % 3700);
                        long tmpTape;
                        // A stale stamp or a zero price carries the previous second's price
                        // forward. prevSec holds a price, not a second.
                        if (Interlocked.Read(ref _tapeSecLongStamp[apIdx]) == sec)
                        {
                            tmpTape = Interlocked.Read(ref _tapeSecLongPt[apIdx]);
                            if (tmpTape == 0L) tmpTape = prevSec;
                        }
                        else tmpTape = prevSec;
                        if (tmpTape == 0L) continue;
                        int apj = TmLowerBound(da.PriceKeys, tmpTape - (step - 1));
                        // A price outside every bucket resets prevGridRow, so movement across that
                        // gap is credited to no row.
                        if (apj >= n || da.PriceKeys[apj] > tmpTape) { prevSec = tmpTape; prevGridRow = -1; continue; } // skip, keep walking
                        estDw[apj]++;
                        estUsed++;
                        if (estUsedRows.Add(apj)) estUniq++;
                        // Example: price 100 in row j, then 103 the next second, adds 3 to
                        // estDt[j].
                        if (prevGridRow >= 0 && tmpTape != prevSec) estDt[prevGridRow] += tmpTape - prevSec;
                        prevSec = tmpTape; prevGridRow = apj;
                    }
                    long pTicks = ComputePtBarIntervalTicks();
                    int barSec = pTicks > 0 ? (int)(pTicks / TimeSpan.TicksPerSecond) : 300;
                    // Example: 60s bars need 12 seconds. With no bar interval, 300s gives 60,
                    // which is capped at 20.
                    int need = Math.Max(8, Math.Min(20, barSec / 5));
                    if (estUsed >= need && estUniq >= 3)
                    {
                        // dw and dtY are replaced too, so the statistics below use the estimate.
                        lay.Dwell = dw = estDw;
                        lay.DwellDelta = dtY = estDt;
                        lay.IsEstimated = true;
                    }
                    else
                    {
                        lay.Status = estUsed < need
                            ? Resources.TextResources.DwellTooFewTicks() + estUsed.ToString() + " ticks, need ~" + need.ToString() + Resources.TextResources.DwellNeedSuffix()
                            : Resources.TextResources.DwellTooFewLevels() + estUniq.ToString() + " levels, need ~3 (pause)";
                        return;
                    }
                }
                catch { lay.Status = Resources.TextResources.DwellTapeUnavailable(); return; }
            }
            lay.SpringAvailable = true;
            lay.DwellDelta = dtY;
            var pos = new List<double>(n);
            // Rows with volume count once their dwell is at least 0.05. In estimated mode, rows
            // with dwell of at least 0.5 count even with no volume. The volume arrays are indexed
            // in parallel with PriceKeys.
            for (int s = 0; s < n; s++) { double rs = da.BidVolumes[s] + da.AskVolumes[s]; if (rs > 0 && dw[s] >= 0.05) pos.Add(1 / dw[s]); else if (lay.IsEstimated && dw[s] >= 0.5) pos.Add(1 / dw[s]); }
            // Takes the 95th-percentile inverse dwell. Example: 20 values gives index 19 (the
            // largest), and 40 values gives index 38. With fewer than 3 values, DwellMax stays 0.
            if (pos.Count >= 3) { pos.Sort(); lay.DwellMax = pos[Math.Min(pos.Count - 1, (int)Math.Floor(pos.Count * 0.95))]; }
            // delta scale = a third of the median non-zero |delta|
            var dtAbs = new List<double>(n);
            for (int j = 0; j < n; j++) { if (dtY[j] != 0) dtAbs.Add(Math.Abs(dtY[j])); }
            // Needs at least 3 non-zero rows, otherwise DeltaScale stays 0. With an even count,
            // the upper middle value is used.
            if (dtAbs.Count >= 3) { dtAbs.Sort(); lay.DeltaScale = dtAbs[dtAbs.Count / 2] / 3.0; }
        }

        /// <summary>
        /// Smallest index i with a[i] >= v (a sorted ascending); a.Length if there is none.
        /// </summary>
        private static int TmLowerBound(long[] a, long v)
        {
            // hi starts at a.Length, so a value above every key returns a.Length. Callers check
            // for this with j < n or apj >= n.
            int lo = 0, hi = a.Length;
            while (lo < hi) { int mid = (lo + hi) >> 1; if (a[mid] < v) lo = mid + 1; else hi = mid; }
            return lo;
        }
    }
}
