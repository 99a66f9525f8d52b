/*
 * Draws chart overlays for the indicator: composite-state trajectory lines, a live signal card,
 * confluence zone bands and a cumulative volume delta (CVD) strip along the bottom of the chart.
 * Trajectories and the card read position snapshots from compositeEngine.History. The zone bands
 * read GetConfluenceZonesSnapshot. The CVD strip reads HistoricalData plus optional footprint
 * totals through RebuildCvdCacheIfNeeded, which fills the _cvd* arrays; DrawCvdLineIfEnabled calls
 * it before reading those arrays on every paint. OvFont keeps a per-instance cache of Font objects
 * shared by the overlay code, and OvRoundedPath builds rounded card outlines.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Used as the base alpha in ConfluenceZoneColor, so even a zone with score 0 gets alpha 20
        /// rather than being fully transparent.
        /// </summary>
        internal const double AbDerivedGapSeconds = 20.0;
        [InputParameter("Confluence zone labels", 2688)] public bool ConfluenceZoneLabelEnabled = true;
        [InputParameter("CVD line", 2689)] public bool CvdLineEnabled;
        /// <summary>
        /// Only the value 1 selects candle mode in DrawCvdLineIfEnabled; 0 and any other value draw
        /// the line.
        /// </summary>
        [InputParameter("CVD display", 2690, variants: new object[] { "Line", 0, "Candles", 1 })] public int CvdDisplayMode;
        [InputParameter("CVD reset daily", 2691)] public bool CvdResetDaily = true;
        /// <summary>
        /// The parameter limits this to 10..40. DrawCvdLineIfEnabled clamps it again between 10 and
        /// SwingLegLookback before computing the strip height.
        /// </summary>
        [InputParameter("CVD strip height %", 2692, 10, 40, 1, 0)] public int CvdStripHeightPct = 20;
        [InputParameter("CVD positive color", 2693)] public Color CvdPositiveLineColor = Color.FromArgb(255, 80, 210, 130);
        [InputParameter("CVD positive width", 2694, 1, 5, 1, 0)] public int CvdPositiveLineWidth = 1;
        [InputParameter("CVD positive style", 2695)] public LineStyle CvdPositiveLineStyle = LineStyle.Solid;
        [InputParameter("CVD negative color", 2696)] public Color CvdNegativeLineColor = Color.FromArgb(255, 235, 95, 95);
        [InputParameter("CVD negative width", 2697, 1, 5, 1, 0)] public int CvdNegativeLineWidth = 1;
        [InputParameter("CVD negative style", 2698)] public LineStyle CvdNegativeLineStyle = LineStyle.Solid;
        /// <summary>
        /// A value of -1 means no valid cache. It is set when there are fewer than two bars, which
        /// forces the next call to rebuild.
        /// </summary>
        private int _cvdCacheBarCount = -1;
        /// <summary>
        /// Time of the last rebuild. A cache older than one second is rebuilt even if the bar count
        /// and reset setting are unchanged, so live delta on the newest bar keeps updating.
        /// </summary>
        private DateTime _cvdCacheBuiltUtc;
        private bool _cvdCacheResetDaily;
        /// <summary>
        /// Parallel arrays indexed like HistoricalData from the beginning: running CVD, per-bar
        /// delta, and per-bar max and min delta. The last three are only read in candle mode.
        /// </summary>
        private double[] _cvdValues, _cvdDelta, _cvdMaxD, _cvdMinD;
        private DateTime[] _cvdTimes;
        /// <summary>
        /// Key layout is described in OvFont. Values are shared Font instances that live as long as
        /// the indicator.
        /// </summary>
        private Dictionary<int, Font> _ovFontCache;
        /// <summary>
        /// Composite trajectory lines over the most recent snapshots, drawn inside the price map.
        /// </summary>
        private void DrawCompositeStateTrajectories(Graphics g,
                                                    TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
                                                    Rectangle priceMapRect)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (priceMapRect.Width <= 80) return;

            // Keeps the newest 72 non-null snapshots, then reverses them into oldest-first order.
            // Index 0 is therefore drawn at the left edge and the newest at the right edge of the
            // price map.
            var points = compositeEngine.History
                .Where(p => p != null)
                .OrderByDescending(p => p.Time)
                .Take(72).Reverse()
                .ToList();
            if (points.Count <= 1) return;

            // Three series share one x spacing: Swap as a solid line, Pnl as a dashed line and
            // StopPrice as a dotted line, each mapped to y through the chart's price axis.
            DrawTrajectorySeries(g, chartWindow, priceMapRect, points, p => p.Swap, Color.FromArgb(170, 160, TAPE_ROLL_CAP, 240), 1.4f, DashStyle.Solid);
            DrawTrajectorySeries(g, chartWindow, priceMapRect, points, p => p.Pnl, Color.FromArgb(150, 90, SpringMaxRecoverySec, 240), 1.1f, DashStyle.Dash);
            DrawTrajectorySeries(g, chartWindow, priceMapRect, points, p => p.StopPrice, Color.FromArgb(150, 255, 176, 84), 1.1f, DashStyle.Dot);
        }

        private void DrawTrajectorySeries(Graphics g,
                                          TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
                                          Rectangle priceMapRect,
                                          List<Trading.PositionSnapshot> points,
                                          Func<Trading.PositionSnapshot, double> selector,
                                          Color color,
                                          float width,
                                          DashStyle dashStyle)
        {
            if (points == null || points.Count <= 1) return;
            List<PointF> linePoints = new List<PointF>();
            // Spreads the points evenly across the rectangle width. For example, a width of 401
            // with 72 points gives a step of 400/71 ≈ 5.63 px, so the last point lands on Left +
            // 400.
            float step = points.Count > 1 ? (float)(priceMapRect.Width - 1) / (points.Count - 1) : 0f;
            for (int i = 0; i < points.Count; i++)
            {
                double value = selector(points[i]);
                // A NaN value is skipped, but i still advances, so later points keep their x slot.
                // The line joins straight across the gap.
                if (double.IsNaN(value)) continue;
                float x = priceMapRect.Left + i * step;
                float y = (float)Math.Round(chartWindow.CoordinatesConverter.GetChartY(value));
                // Values that map more than 6 px above or below the price map are dropped, not
                // clamped. This keeps off-scale series from drawing outside the rectangle.
                if (y < priceMapRect.Top - 6 || y > priceMapRect.Bottom + 6) continue;
                linePoints.Add(new PointF(x, y));
            }
            // At least two points must survive the filters, because DrawLines needs two or more
            // points.
            if (linePoints.Count <= 1) return;
            using (Pen pen = new Pen(color, width) { DashStyle = dashStyle })
            {
                g.DrawLines(pen, linePoints.ToArray());
            }
        }

        /// <summary>
        /// Live signal card above the composite state timeline: the newest snapshot's
        /// stage (0..6) as a segmented bar, the stage number and a status text.
        /// </summary>
        private void DrawPromotionSparkline(Graphics g,
                                            Rectangle priceMapRect,
                                            List<Trading.PositionSnapshot> points)
        {
            if (g == null || points == null || points.Count <= 0) return;
            // Only the newest snapshot is shown.
            Trading.PositionSnapshot p = points[points.Count - 1];
            if (p == null) return;

            Rectangle anchor = ResolveCompositeStateTimelineRect(priceMapRect);
            // Half the timeline width, clamped to 184..214 px. A 300 px timeline gives 150, which
            // is raised to 184.
            int panelWidth = Math.Min(214, Math.Max(184, anchor.Width / 2));
            Rectangle panel = new Rectangle(anchor.Left, anchor.Top - 82, panelWidth, 72);
            // The card sits 82 px above the timeline. If that would push it higher than 8 px below
            // the price map top, it is pinned there and may overlap the timeline.
            if (panel.Top < priceMapRect.Top + 8) panel.Y = priceMapRect.Top + 8;

            Color accent = ResolveLive15mTimelineColor(p);
            int stage = ResolveLive15mSignalStage(p);
            string signalText = ResolveLive15mSignalStatusText(p);
            string stageText = stage.ToString() + "/6";

            using (GraphicsPath card = CreateRoundedRect(panel, 10))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(148, 10, DomSvaDiskCap, RP_VK_SHIFT)))
            using (Pen border = new Pen(Color.FromArgb(170, accent), 1.3f))
            {
                g.FillPath(fill, card);
                g.DrawPath(border, card);
            }

            // Title text and title font come from the resource table; the font's first argument is
            // a family name.
            RectangleF titleRect = new RectangleF(panel.Left + DomSvaDiskCap, panel.Top + 6f, panel.Width - 28f, 16f);
            using (Font titleFont = new Font(global::Resources.TextResources.aD(), 9.2f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(238, 245, 245, 245)))
            {
                g.DrawString(global::Resources.TextResources.VC(), titleFont, titleBrush, titleRect.Location);
            }

            using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(228, accent)))
            {
                g.FillEllipse(accentBrush, panel.Right - TG_TRAIL_N, panel.Top + 7, 9, 9);
            }

            float bigY = panel.Top + 26f;
            float stackX = panel.Left + OvPadL;
            float gap = 5f;
            // Six equal segments with five 5 px gaps fill the card width minus 24 px. For a 184 px
            // card this gives (184 − 24 − 25) / 6 = 22.5 px per segment.
            float stackWidth = (panel.Width - 24f - gap * 5f) / 6f;
            for (int i = 0; i < 6; i++)
            {
                RectangleF block = new RectangleF(stackX + i * (stackWidth + gap), bigY, stackWidth, 9f);
                // The first `stage` segments take the accent colour and the rest stay dim. Stage 6
                // fills all segments and stage 0 fills none.
                Color fill = i < stage
                    ? Color.FromArgb(220, accent)
                    : Color.FromArgb(84, 88, 96, TAPE_ROLL_CAP);
                using (GraphicsPath seg = CreateRoundedRect(Rectangle.Round(block), 4))
                using (SolidBrush segFill = new SolidBrush(fill))
                using (Pen border = new Pen(Color.FromArgb(100, 220, 220, 220), 0.9f))
                {
                    g.FillPath(segFill, seg);
                    g.DrawPath(border, seg);
                }
            }

            using (Font stageLabel = new Font(global::Resources.TextResources.aD(), 7.2f, FontStyle.Bold))
            using (Font stageFont = new Font(global::Resources.TextResources.aD(), 15.0f, FontStyle.Bold))
            using (Font signalLabel = new Font(global::Resources.TextResources.aD(), 8.4f, FontStyle.Bold))
            using (SolidBrush stageBrush = new SolidBrush(Color.FromArgb(240, 248, 248, 248)))
            using (SolidBrush softBrush = new SolidBrush(Color.FromArgb(218, 228, 228, 228)))
            {
                g.DrawString(global::Resources.TextResources.VF(), stageLabel, softBrush, new PointF(panel.Left + OvPadL, panel.Top + 42f));
                g.DrawString(stageText, stageFont, stageBrush, new PointF(panel.Left + 10f, panel.Top + 50f));
                g.DrawString(signalText, signalLabel, softBrush, new PointF(panel.Left + 90f, panel.Top + 56f));
            }
        }

        /// <summary>
        /// Maps a snapshot to a stage from 0 to 6. IsLong gives 6 and IsHedged gives 5. Otherwise
        /// Pnl is clamped to 0..1 and scaled to 0..4, so Pnl 0.3 gives ceil(1.2) = 2.
        /// </summary>
        private static int ResolveLive15mSignalStage(Trading.PositionSnapshot point)
        {
            if (point == null) return 0;
            if (point.IsLong) return 6;
            if (point.IsHedged) return 5;
            double pressure = double.IsNaN(point.Pnl) ? 0.0 : Math.Max(0.0, Math.Min(1.0, point.Pnl));
            int stage = (int)Math.Ceiling(pressure * 4.0);
            // A non-zero Leverage with zero or NaN Pnl still shows one lit segment.
            if (point.Leverage != 0 && stage < 1) stage = 1;
            return Math.Max(0, Math.Min(4, stage));
        }

        /// <summary>
        /// Follows the same precedence as the stage: IsLong first, then IsHedged, then a non-zero
        /// Leverage. Within each group the sign of Leverage picks the text, and a null snapshot or
        /// one matching no group gets the same text.
        /// </summary>
        private static string ResolveLive15mSignalStatusText(Trading.PositionSnapshot point)
        {
            if (point == null) return global::Resources.TextResources.Vf();
            if (point.IsLong)
            {
                if (point.Leverage > 0) return global::Resources.TextResources.Vg();
                if (point.Leverage < 0) return global::Resources.TextResources.VG();
                return global::Resources.TextResources.jk();
            }
            if (point.IsHedged)
            {
                if (point.Leverage > 0) return global::Resources.TextResources.VI();
                if (point.Leverage < 0) return global::Resources.TextResources.Vh();
                return global::Resources.TextResources.VH();
            }
            if (point.Leverage != 0)
            {
                return point.Leverage > 0 ? global::Resources.TextResources.VJ()
                                          : global::Resources.TextResources.Vi();
            }
            return global::Resources.TextResources.Vf();
        }

        /// <summary>
        /// Cockpit — older Price Map trajectory overlay. Same mapping as the historical sparkline column.
        /// </summary>
        private static Color ResolveTimelineColor(Trading.PositionSnapshot p)
        {
            // Colours are checked in order IsClosed, IsBuy, IsOpen, then ExitPrice ≥ 0.6. The
            // first match wins, so a closed snapshot is coloured closed even if IsBuy is also set.
            if (p == null) return Color.FromArgb(TAPE_ROLL_CAP, 120, 120, 120);
            if (p.IsClosed) return Color.FromArgb(205, 190, 74, 74);
            if (p.IsBuy) return Color.FromArgb(205, 156, 102, 220);
            if (p.IsOpen) return Color.FromArgb(205, 72, SpringMaxRecoverySec, 92);
            if (!double.IsNaN(p.ExitPrice) && p.ExitPrice >= 0.6) return Color.FromArgb(205, 220, 166, 70);
            return Color.FromArgb(SpringMaxRecoverySec, 96, 146, 230);
        }

        /// <summary>
        /// Live timeline colour: hue from side and break/fail state, alpha from
        /// the snapshot's intensity values.
        /// </summary>
        private static Color ResolveLive15mTimelineColor(Trading.PositionSnapshot p)
        {
            if (p == null) return Color.FromArgb(120, 92, 92, 92);
            // Side comes from Leverage when it is non-zero and from Quantity otherwise. Only its
            // sign is used below.
            int side = p.Leverage != 0 ? p.Leverage : p.Quantity;
            bool break_ = p.IsLong || p.Direction != 0;
            bool fail = p.IsHedged;
            double lead = double.IsNaN(p.Pnl) ? 0.0 : Math.Max(0.0, Math.Min(1.0, p.Pnl));
            double aggression = double.IsNaN(p.Swap) ? 0.0 : Math.Max(0.0, Math.Min(1.0, p.Swap));
            // Opacity grows with Pnl ("lead") and Swap ("aggression"), each clamped to 0..1 first,
            // and is then limited between TAPE_ROLL_CAP and 220.
            int alpha = Math.Max(TAPE_ROLL_CAP, Math.Min(220, (int)Math.Round(110 + lead * AbsorptionMinAttackVolume + aggression * 60.0)));
            // The break state takes precedence over fail. A snapshot with both IsLong and IsHedged
            // uses the break palette.
            if (break_)
            {
                if (side > 0) return Color.FromArgb(alpha, 104, 226, 126);
                if (side < 0) return Color.FromArgb(alpha, 238, 118, 118);
                return Color.FromArgb(alpha, 198, 146, 232);
            }
            if (fail)
            {
                if (side > 0) return Color.FromArgb(alpha, 88, 188, 214);
                if (side < 0) return Color.FromArgb(alpha, 224, 154, 90);
                return Color.FromArgb(alpha, 164, 136, 208);
            }
            if (side > 0) return Color.FromArgb(alpha, 72, 156, 120);
            if (side < 0) return Color.FromArgb(alpha, 182, 92, 92);
            return Color.FromArgb(alpha, 112, 124, 142);
        }

        private void DrawConfluenceZones(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Needs both the ConfluenceZonesEnabled setting and the Level7 module rule to be
            // active.
            if (!IsModuleActive(ConfluenceZonesEnabled, Trading.ComponentRegistry.ComponentRule.Level7)) return;
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            List<Trading.AlertTemplate> zones = GetConfluenceZonesSnapshot();
            if (zones.Count == 0) return;
            try
            {
                TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter conv = chartWindow.CoordinatesConverter;
                Rectangle client = chartWindow.ClientRectangle;
                bool wantsLabel = ConfluenceZoneLabelEnabled;
                using (Font labelFont = new Font(global::Resources.TextResources.aD(), 8f, FontStyle.Bold))
                {
                    foreach (Trading.AlertTemplate cz in zones)
                    {
                        // Each zone's Left and Top are treated as prices and converted to y. Right
                        // is used as the 0..1 score for colour and label.
                        float y1 = (float)conv.GetChartY(cz.Left);
                        float y2 = (float)conv.GetChartY(cz.Top);
                        float top = Math.Min(y1, y2);
                        float height = Math.Abs(y2 - y1);
                        // Zones thinner than 3 px are widened to 3 px around the same centre, so a
                        // zone whose two prices are equal still shows as a visible line.
                        if (height < 3f) { top -= 1.5f; height = 3f; }
                        // Skips only zones entirely below or entirely above the client area;
                        // partly visible zones are drawn in full width.
                        if (top > client.Height) continue;
                        if (top + height < 0f) continue;
                        Color c = ConfluenceZoneColor(cz.Right);
                        using (SolidBrush fill = new SolidBrush(c))
                        using (Pen line = new Pen(Color.FromArgb(190, c.R, c.G, c.B), 1f))
                        {
                            g.FillRectangle(fill, 0f, top, client.Width, height);
                            g.DrawRectangle(line, 0f, top, client.Width - 1, height);
                        }
                        if (wantsLabel)
                        {
                            // Label text combines resource strings with the score (formatted with
                            // a resource format string), the zone's Format text and its Count.
                            string s = global::Resources.TextResources.aU()
                                     + cz.Right.ToString(global::Resources.TextResources.bQ())
                                     + global::Resources.TextResources.fK()
                                     + cz.Format
                                     + global::Resources.TextResources.Vj()
                                     + cz.Count
                                     + global::Resources.TextResources.eI();
                            SizeF ts = g.MeasureString(s, labelFont);
                            float padX = 6f, padY = 1f;
                            float lx = padX;
                            // The label is vertically centred on the band and anchored 6 px from
                            // the left edge.
                            float ly = top + height / 2f - ts.Height / 2f;
                            using (SolidBrush bg = new SolidBrush(Color.FromArgb(205, 19, LifecycleLookback, SwingLegLookback)))
                            using (SolidBrush fg = new SolidBrush(Color.FromArgb(235, 220, 240, 255)))
                            {
                                g.FillRectangle(bg, lx - 2f, ly - padY, ts.Width + 4f, ts.Height + padY * 2f);
                                g.DrawString(s, labelFont, fg, lx, ly);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a score to a fill colour: red is always 0, and green and blue shift across two
        /// halves of the 0..1 range. For example, score 0.25 gives t = 0.5, green (int)230.5 = 230,
        /// blue 232 and alpha (int)(20 + 16.25) = 36. Scores outside 0..1 are clamped.
        /// </summary>
        private static Color ConfluenceZoneColor(double score)
        {
            double u = score < 0 ? 0 : (score > 1 ? 1 : score);
            int r, gg, b2;
            if (u < 0.5)
            {
                double t = u / 0.5;
                r = 0;
                gg = (int)(255 - 49 * t);
                b2 = (int)(255 - 46 * t);
            }
            else
            {
                double t = (u - 0.5) / 0.5;
                r = 0;
                gg = (int)(206 - 15 * t);
                b2 = (int)(209 + 46 * t);
            }
            // Alpha rises linearly from 20 at score 0 to 85 at score 1, so higher-scoring zones
            // are more opaque.
            int a = (int)(AbDerivedGapSeconds + 65 * u);
            return Color.FromArgb(a, r, gg, b2);
        }

        /// <summary>
        /// Rebuild the cached cumulative-delta array only when the data or settings change.
        /// Cache key = (barCount, resetDaily) — below in RebuildCvdCacheIfNeeded we compare against
        /// _cvdCacheBarCount &amp; _cvdCacheResetDaily to decide whether to rebuild.
        /// </summary>
        private void RebuildCvdCacheIfNeeded()
        {
            int n = HistoricalData?.Count ?? 0;
            // With fewer than two bars the values and times arrays are cleared and the count is
            // reset. The delta arrays keep their old contents, but DrawCvdLineIfEnabled stops at
            // the null values array before reading them.
            if (n < 2)
            {
                _cvdValues = null; _cvdTimes = null; _cvdCacheBarCount = -1;
                return;
            }
            bool reset = CvdResetDaily;
            bool valid = _cvdValues != null
                      && _cvdValues.Length == n
                      && _cvdCacheBarCount == n
                      && _cvdCacheResetDaily == reset
                      && (DateTime.UtcNow - _cvdCacheBuiltUtc).TotalSeconds < 1.0;
            if (valid) return;

            double[] arr = new double[n];
            double[] perD = new double[n];
            double[] perHi = new double[n];
            double[] perLo = new double[n];
            DateTime[] ts = new DateTime[n];
            // Resolve the per-bar footprint totals once.
            Dictionary<long, double[]> fpBars = null;
            long fpT = 0;
            // Footprint totals are fetched once per rebuild for the whole history, keyed by bar
            // interval. A failure here leaves fpBars null, and every bar falls back to the
            // platform's volume analysis data.
            if (FootprintTickEngineEnabled)
            {
                try
                {
                    fpT = ComputePtBarIntervalTicks();
                    if (fpT > 0) fpBars = FpGetBarTotalsSnapshot(fpT);
                }
                catch { }
            }
            bool wantFpDelta = IsModuleActive(FootprintClusterEnabled, Trading.ComponentRegistry.ComponentRule.Level1);
            double running = 0;
            DateTime lastDate = DateTime.MinValue;
            for (int k = 0; k < n; k++)
            {
                int idx = k;
                HistoryItemBar bar = null;
                try { bar = HistoricalData[idx, SeekOriginHistory.Begin] as HistoryItemBar; } catch { }
                // A bar that cannot be read repeats the previous running value and timestamp, and
                // its per-bar arrays stay 0. The series therefore stays continuous and
                // time-ordered.
                if (bar == null) { arr[k] = running; ts[k] = k > 0 ? ts[k - 1] : DateTime.MinValue; continue; }
                var t = bar.TimeLeft;

                // Daily reset: detect start of a new trading day
                if (reset && lastDate != DateTime.MinValue && t.Date != lastDate)
                {
                    running = 0;
                }
                lastDate = t.Date;

                double d = 0;
                double mx = 0, mn = 0;
                bool fpHandled = false;
                if (fpBars != null && fpT > 0)
                {
                    long key = FpBarKeyOf(t.Ticks, fpT);
                    double[] fpBar;
                    if (fpBars.TryGetValue(key, out fpBar))
                    {
                        // Footprint totals give delta as the first element minus the second. Max
                        // and min delta are read only when the array has at least six elements;
                        // otherwise they stay 0.
                        d = fpBar[0] - fpBar[1];
                        if (fpBar.Length >= 6) { mx = fpBar[4]; mn = fpBar[5]; }
                        fpHandled = true;
                    }
                }
                if (!fpHandled)
                {
                    try
                    {
                        var vad = bar.VolumeAnalysisData;
                        if (vad?.Total != null)
                        {
                            d = vad.Total.Delta;
                            mx = vad.Total.MaxDelta;
                            mn = vad.Total.MinDelta;
                        }
                    }
                    catch { }
                }

                // When the FootprintCluster module is active and aggregation is non-uniform, a
                // cached footprint bar with at least one level replaces the delta. Max and min
                // delta still come from the earlier source.
                if (wantFpDelta && _fpNonUniformAgg && _fpBarCache.TryGetValue(t.Ticks, out var fp) && fp != null && fp.Levels != null && fp.Levels.Count > 0)
                    d = fp.Delta;

                running += d;
                arr[k] = running;
                perD[k] = d;
                perHi[k] = mx;
                perLo[k] = mn;
                ts[k] = t;
            }
            // All arrays are swapped in together after the loop, so a reader never sees a partly
            // built series.
            _cvdValues = arr;
            _cvdDelta = perD;
            _cvdMaxD = perHi;
            _cvdMinD = perLo;
            _cvdTimes = ts;
            _cvdCacheBarCount = n;
            _cvdCacheResetDaily = reset;
            _cvdCacheBuiltUtc = DateTime.UtcNow;
        }

        private static DashStyle ConvertLineStyleToDashStyle(LineStyle lineStyle)
        {
            // Any LineStyle other than Dash, Dot and DashDot draws solid.
            switch (lineStyle)
            {
                case LineStyle.Dash: return DashStyle.Dash;
                case LineStyle.Dot: return DashStyle.Dot;
                case LineStyle.DashDot: return DashStyle.DashDot;
                default: return DashStyle.Solid;
            }
        }

        private void DrawCvdLineIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;

            // Retired strip: the CVD sub-panel never renders.
            if (CvdStripRetired) return;

            if (!CvdLineEnabled) return;
            // Module on/off gate.
            if (!IsModuleActive(CvdLineEnabled, Trading.ComponentRegistry.ComponentRule.Level11)) return;

            // Must run before the arrays are read. It returns at once while the cache is still
            // valid, so calling it on every paint costs little.
            RebuildCvdCacheIfNeeded();
            CvdLayout st = default;
            double[] values = _cvdValues;
            DateTime[] times = _cvdTimes;
            if (values == null || times == null || values.Length < 2) return;

            Rectangle client = chartWindow.ClientRectangle;
            if (client.Width <= 100 || client.Height <= 100) return;

            var converter = chartWindow.CoordinatesConverter;
            // Height is the chosen percentage of the client height, e.g. 600 px at 20% gives 120
            // px. The strip is skipped when the result is below LifecycleLookback.
            st.Height = (int)(client.Height * Math.Max(10, Math.Min(SwingLegLookback, CvdStripHeightPct)) / 100.0);
            if (st.Height < LifecycleLookback) return;

            st.Bottom = client.Bottom - 8;
            // The strip's bottom is raised by whatever height BottomStripReservedHeight reports,
            // keeping the strip above the bottom cockpit.
            st.Bottom += -BottomStripReservedHeight(); // CVD strip sits above any docked BottomCockpit
            int bbTop = st.Bottom - st.Height;

            int firstIdx = values.Length;

            // Binary search on x coordinate to skip history offscreen to the left
            int lo = 0, hi = firstIdx;
            // Finds the first bar whose x is at least −60 px. This relies on _cvdTimes being in
            // ascending order, so x grows with the index; skipped bars do not affect the vertical
            // scale.
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                float mx = (float)converter.GetChartX(times[mid]);
                if (mx < -60) lo = mid + 1; else hi = mid;
            }

            // Both modes share the same sampling/decimation path so they scale together with zoom.
            bool histMode = CvdDisplayMode == 1; // histogram (candle) mode
            List<float> sxs = new List<float>(DOM_TAPE_N);
            List<double> rawVisible = new List<double>(DOM_TAPE_N); // running CVD at each visible column
            List<double> opens = histMode ? new List<double>(DOM_TAPE_N) : null; // candle open = cCVD - d
            List<double> mmax = histMode ? new List<double>(DOM_TAPE_N) : null;  // upper wick
            List<double> mmin = histMode ? new List<double>(DOM_TAPE_N) : null;  // lower wick

            double[] dArr = _cvdDelta;
            double[] hiArr = _cvdMaxD;
            double[] loArr = _cvdMinD;
            st.Minimum = double.MaxValue;
            double localMax = double.MinValue;

            // Collects bars until one lies more than 60 px past the right edge. The 60 px margins
            // on both sides let the line run off the edges instead of stopping short.
            for (int i = lo; i < values.Length; i++)
            {
                float sx = (float)converter.GetChartX(times[i]);
                if (sx > client.Width + 60) break;
                sxs.Add(sx);
                rawVisible.Add(values[i]);

                double low = values[i];
                double high = values[i];
                if (histMode)
                {
                    // Candle mode rebuilds each bar from its delta: open = CVD − delta, and the
                    // wicks are open + max delta and open + min delta. For example, CVD 100, delta
                    // 30, max 40 and min −10 give open 70, upper wick 110 and lower wick 60.
                    double dv = (dArr != null && i < dArr.Length) ? dArr[i] : 0;
                    double open = values[i] - dv;
                    double upper = open + (hiArr != null && i < hiArr.Length ? hiArr[i] : 0);
                    double lower = open + (loArr != null && i < loArr.Length ? loArr[i] : 0);
                    double barHi = Math.Max(open, values[i]);
                    double barLo = Math.Min(open, values[i]);
                    // Wicks are widened to cover the body when the max/min deltas are zero or
                    // inconsistent with the delta.
                    if (upper < barHi) upper = barHi;
                    if (lower > barLo) lower = barLo;
                    opens.Add(open);
                    mmax.Add(upper);
                    mmin.Add(lower);
                    high = upper;
                    low = lower;
                }
                if (low < st.Minimum) st.Minimum = low;
                if (high > localMax) localMax = high;
            }
            if (sxs.Count < 2) return;

            // Reset mode: 0 (start of day) must sit inside the scale.
            bool lineIsReset = CvdResetDaily;
            // In daily-reset mode the scale is stretched to include 0, so the zero line is always
            // inside the strip.
            if (lineIsReset) { if (0 < st.Minimum) st.Minimum = 0; if (0 > localMax) localMax = 0; }
            st.Range = localMax - st.Minimum;
            // A flat series (all values equal) gets a range of 1 so the y mapping never divides by
            // zero.
            if (st.Range <= 0) st.Range = 1;

            try
            {
                using (var bgBrush = new SolidBrush(Color.FromArgb(206, 10, RP_VK_SHIFT, 24)))
                    g.FillRectangle(bgBrush, 0, bbTop, client.Width, st.Height);
                using (var divPen = new Pen(Color.FromArgb(70, 90, TAPE_ROLL_CAP, 130), 1f))
                    g.DrawLine(divPen, 0, bbTop, client.Width, bbTop);

                // Reset mode: draw the zero line.
                if (lineIsReset && 0 >= st.Minimum && 0 <= localMax)
                {
                    float zeroY = PriceToY(0, ref st);
                    using (var zp = new Pen(Color.FromArgb(90, 160, 160, 170), 1f) { DashStyle = DashStyle.Dot })
                        g.DrawLine(zp, 0f, zeroY, client.Width, zeroY);
                }

                // Draw the CVD line differently depending on the display mode.
                if (!histMode)
                {
                    // Line mode: segments above the reference value use the positive pen, below it the
                    // negative pen; a segment crossing the reference is split at the crossing point.
                    double zeroVal = lineIsReset ? 0 : rawVisible[0];
                    using (var penPos = new Pen(CvdPositiveLineColor, (float)Math.Max(1, CvdPositiveLineWidth))
                    { DashStyle = ConvertLineStyleToDashStyle(CvdPositiveLineStyle) })
                    using (var penNeg = new Pen(CvdNegativeLineColor, (float)Math.Max(1, CvdNegativeLineWidth))
                    { DashStyle = ConvertLineStyleToDashStyle(CvdNegativeLineStyle) })
                    {
                        float zy = PriceToY(zeroVal, ref st);
                        for (int k = 0; k < sxs.Count - 1; k++)
                        {
                            double va = rawVisible[k], vb = rawVisible[k + 1];
                            float x1 = sxs[k], y1 = PriceToY(va, ref st);
                            float x2 = sxs[k + 1], y2 = PriceToY(vb, ref st);
                            bool ca = (va >= zeroVal), cb = (vb >= zeroVal);
                            if (ca == cb)
                            {
                                g.DrawLine(ca ? penPos : penNeg, x1, y1, x2, y2);
                            }
                            else
                            {
                                double vDelta = vb - va;
                                // Linear interpolation of the crossing point. With va = −10, vb =
                                // 30 and reference 0, t = 0.25, so the colour switches a quarter
                                // of the way along the segment.
                                float t = vDelta != 0 ? (float)((zeroVal - va) / vDelta) : 0.5f;
                                if (t < 0) t = 0; else if (t > 1) t = 1;
                                float xZero = x1 + (x2 - x1) * t;
                                g.DrawLine(ca ? penPos : penNeg, x1, y1, xZero, zy);
                                g.DrawLine(cb ? penPos : penNeg, xZero, zy, x2, y2);
                            }
                        }
                    }
                }
                else
                {
                    // Column spacing is taken from the first pair of bars more than 0.5 px apart,
                    // with 6 px as a default. Candle bodies are 62% of that spacing but at least 2
                    // px, e.g. 6.2 px for a 10 px spacing.
                    float gapPx = 0f;
                    for (int q = 0; q + 1 < sxs.Count; q++)
                    {
                        float d = sxs[q + 1] - sxs[q];
                        if (d > 0.5f) { gapPx = d; break; }
                    }
                    if (gapPx <= 0f) gapPx = 6f;
                    float barW = Math.Max(2f, gapPx * 0.62f);
                    using (var posFill = new SolidBrush(CvdPositiveLineColor))
                    using (var negFill = new SolidBrush(CvdNegativeLineColor))
                    using (var posPen = new Pen(CvdPositiveLineColor, 1f))
                    using (var negPen = new Pen(CvdNegativeLineColor, 1f))
                    {
                        for (int k = 0; k < sxs.Count; k++)
                        {
                            double open = opens[k], close = rawVisible[k];
                            bool greenBar = close >= open;
                            // Each candle is centred half a column to the right of its bar's x
                            // coordinate.
                            float xmid = sxs[k] + gapPx * 0.5f;
                            g.DrawLine(greenBar ? posPen : negPen, xmid, PriceToY(mmax[k], ref st), xmid, PriceToY(mmin[k], ref st));
                            float yTop = PriceToY(open, ref st);
                            float yBot = PriceToY(close, ref st);
                            float topPx = Math.Min(yTop, yBot);
                            float hPx = Math.Max(1f, Math.Abs(yTop - yBot));
                            g.FillRectangle(greenBar ? posFill : negFill, xmid - barW / 2f, topPx, barW, hPx);
                        }
                    }
                }

                string label = (lineIsReset) ? global::Resources.TextResources.Vk() : global::Resources.TextResources.VK();
                // The font comes from the shared cache and must not be disposed here.
                var font = OvFont(false, 8f, true);
                using (var tb = new SolidBrush(Color.FromArgb(205, 200, 200, 210)))
                    g.DrawString(label, font, tb, 4f, bbTop + 2);
            }
            catch { }
        }

        internal Font OvFont(bool mono, float pt, bool bold, bool italic = false)
        {
            // Size is clamped to 4..48 pt. The key packs mono, bold and italic into bits 0–2 and
            // the size in half points above them, e.g. 8.5 pt bold non-mono gives (17 << 3) | 2 =
            // 138. Sizes that round to the same half point share one Font.
            if (pt < 4f) pt = 4f; else if (pt > 48f) pt = 48f;
            int key = (mono ? 1 : 0) | (bold ? 2 : 0) | (italic ? 4 : 0) | ((int)Math.Round(pt * 2f) << 3);
            if (_ovFontCache == null) _ovFontCache = new Dictionary<int, Font>(24);
            Font f;
            // Cached instances are handed to every caller, so callers must not dispose them. A
            // disposed font would break later draws that get the same key.
            if (_ovFontCache.TryGetValue(key, out f)) return f;
            FontStyle fs = (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular);
            // Mono and proportional families are separate resource strings, chosen by the mono
            // flag.
            f = new Font(mono ? global::Resources.TextResources.bR() : global::Resources.TextResources.aD(), pt, fs);
            _ovFontCache[key] = f;
            return f;
        }
        internal Font OvFontHead  { get { return OvFont(false, 7.5f, true); } }
        internal Font OvFontSmall { get { return OvFont(false, 7.5f, false); } }
        internal Font OvFontRow   { get { return OvFont(false, 8.5f, false); } }
        internal Font OvFontLabel { get { return OvFont(false, 8.5f, true); } }
        internal Font OvFontMicro { get { return OvFont(true, 6.5f, false); } }
        internal Font OvFontNumSm { get { return OvFont(true, 7f, true); } }
        internal Font OvFontNum   { get { return OvFont(true, 8f, true); } }
        internal Font OvFontHero  { get { return OvFont(true, 13f, true); } }
        /// <summary>
        /// The corner diameter is twice the radius, capped at the rectangle's width and height, so
        /// a large radius on a small rectangle gives a pill or ellipse shape. A radius of zero or
        /// less gives a plain rectangle. The caller owns the returned path and must dispose it.
        /// </summary>
        internal static GraphicsPath OvRoundedPath(RectangleF rc, float r)
        {
            GraphicsPath path = new GraphicsPath();
            float d = r * 2f;
            if (d > rc.Width) d = rc.Width;
            if (d > rc.Height) d = rc.Height;
            if (d <= 0f) { path.AddRectangle(rc); return path; }
            // Arcs run clockwise from the top-left corner. CloseFigure adds the left edge back to
            // the start.
            path.AddArc(rc.X, rc.Y, d, d, 180f, 90f);
            path.AddArc(rc.Right - d, rc.Y, d, d, 270f, 90f);
            path.AddArc(rc.Right - d, rc.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rc.X, rc.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

    }

}
