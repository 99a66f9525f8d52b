/*
 * Draws the composite volume-profile layer onto a GDI+ surface, one lane per InstrumentState in
 * the models list. For each lane it draws band ribbons, a histogram of total, buy and delta volume
 * with ridge outlines, and level lines with labels. It can also draw a caption with the lookback
 * date range, a vertical marker at the first bar of the profile's earliest session, and a
 * live-session overlay on the price map's right edge. Prices become pixels through the chart
 * window's coordinates converter, either directly or through TryResolveVerticalBandRect. The
 * primary or operating model is drawn with higher alpha and thicker lines than the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Model;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18 : IVolumeAnalysisIndicator
    {
        /// <summary>
        /// When true, the histogram skips the total and buy bars, their headers and their ridges.
        /// The label column moves to the plot's left edge, so delta bars get nearly the whole lane
        /// width, and the delta header is centered.
        /// </summary>
        [InputParameter("Profile delta-only mode (hide TPO + VOL)", 732)]
        public bool ShowProfileDeltaOnly = false;

        /// <summary>
        /// For each model that has trades, shades its lane and then fills one ribbon per trade band
        /// inside it. A band's kind sets the ribbon shape: Centered bands become a narrow centered
        /// ribbon, Flat bands a ribbon on the lane's right side, and any other kind fills the whole
        /// band rectangle. Null models and models with no trades are skipped.
        /// </summary>
        private void DrawCompositeLaneBands(Graphics g, IChartWindow chartWindow,
                                            Rectangle[] laneRects, List<InstrumentState> models,
                                            InstrumentState primaryModel)
        {
            if (models == null || models.Count <= 0)
                return;

            for (int bandIndex = 0; bandIndex < models.Count; bandIndex++)
            {
                InstrumentState model = models[bandIndex];
                if (model == null || model.trades.Count <= 0)
                    continue;

                // Models past the end of laneRects reuse the last rectangle. With 3 models and 2
                // rects, model 2 draws into laneRects[1].
                Rectangle laneRect = laneRects[Math.Min(bandIndex, laneRects.Length - 1)];
                Color baseColor = ResolveCompositeBaseColor(model.Name);
                // Primary is decided by reference identity, not value equality, so only the exact
                // primaryModel instance gets the darker lane shade (alpha 20 instead of 12).
                bool isPrimary = ReferenceEquals(model, primaryModel);
                using (SolidBrush laneBrush = new SolidBrush(Color.FromArgb(isPrimary ? 20 : 12, 10, 10, 10)))
                    g.FillRectangle(laneBrush, laneRect);

                for (int i = 0; i < model.trades.Count; i++)
                {
                    TradeRecord band = model.trades[i];
                    Rectangle bandRect;
                    // Bands whose price range cannot be resolved to a rectangle inside the lane
                    // draw nothing.
                    if (!TryResolveVerticalBandRect(chartWindow, laneRect, band.MinPrice, band.MaxPrice, out bandRect))
                        continue;

                    Rectangle ribbonRect = bandRect;
                    if (band.Type == BandKind.Centered)
                        ribbonRect = BuildCenteredRibbonRect(laneRect, bandRect, 3);
                    else if (band.Type == BandKind.Flat)
                        ribbonRect = BuildRightRibbonRect(laneRect, bandRect, Math.Max(8, laneRect.Width / 3));

                    Color color = ResolveCompositeBandColor(baseColor, band.Type, band.Side, true, isPrimary);
                    // The color resolver can return a fully transparent color. Such bands are
                    // skipped instead of being filled with an invisible brush.
                    if (color.A <= 0)
                        continue;

                    using (SolidBrush brush = new SolidBrush(color))
                        g.FillRectangle(brush, ribbonRect);
                }
            }
        }

        /// <summary>
        /// Per lane: draws a frame and column headers, marks price gaps between levels, draws
        /// total, buy and delta bars per level, shades Full and Centered trade zones, then draws
        /// ridge outlines and a separator on top. The ridge point lists are built across the gap
        /// pass and the level pass, and they are only sorted and drawn after both passes finish.
        /// </summary>
        private void DrawCompositeProfileHistogram(Graphics g, IChartWindow chartWindow,
                                                           Rectangle[] laneRects, List<InstrumentState> models)
        {
            if (models == null || models.Count <= 0)
                return;

            for (int laneIndex = 0; laneIndex < models.Count; laneIndex++)
            {
                InstrumentState model = models[laneIndex];
                Rectangle laneRect = laneRects[Math.Min(laneIndex, laneRects.Length - 1)];
                Color baseColor = ResolveCompositeBaseColor(model.Name);

                using (Pen framePen = new Pen(Color.FromArgb(68, baseColor), 1f))
                    g.DrawRectangle(framePen, laneRect);

                // Insets the lane by 3 px on each side horizontally and 4 px vertically, with 10
                // px minimums. plotRect below is one pixel narrower, with an 8 px minimum.
                Rectangle mapRect = new Rectangle(
                    laneRect.Left + 3,
                    laneRect.Top + 4,
                    Math.Max(10, laneRect.Width - 6),
                    Math.Max(10, laneRect.Height - 8));
                Rectangle plotRect = new Rectangle(
                    mapRect.Left,
                    mapRect.Top,
                    Math.Max(8, mapRect.Width - 1),
                    mapRect.Height);
                // labelColumnX is the shared baseline. Total bars grow left from it and delta bars
                // grow right from it. For plotRect.Left 100 and width 80 it is 140; in delta-only
                // mode it is 101.
                int labelColumnX = ShowProfileDeltaOnly ? plotRect.Left + 1 : plotRect.Left + (int)(plotRect.Width * 0.5);

                // This maximum is used only for the top-volume outline threshold. It uses
                // MaxVolume when positive and otherwise falls back to scanning the levels.
                double maxTotalVolume = model.MaxVolume > 0 ? model.MaxVolume : 0;
                if (maxTotalVolume <= 0)
                {
                    for (int i = 0; i < model.levels.Count; i++)
                    {
                        double totalVolume = model.levels[i].TotalVolume;
                        if (totalVolume > maxTotalVolume)
                            maxTotalVolume = totalVolume;
                    }
                }

                double maxDelta = 0;
                for (int i = 0; i < model.levels.Count; i++)
                {
                    double delta = Math.Abs(model.levels[i].Delta);
                    if (delta > maxDelta)
                        maxDelta = delta;
                }
                // The tiny floor avoids dividing by zero when every delta is zero. The ratio then
                // stays 0 and no delta bar is drawn.
                if (maxDelta <= 0)
                    maxDelta = 1e-9;

                // Mirrors ShowProfileDeltaOnly. When true, the total and buy parts of headers,
                // bars and ridges are skipped.
                bool colHeaders = ShowProfileDeltaOnly;
                using (Font labelFont = new Font(Resources.TextResources.AppFontFamily(), 6.5f, System.Drawing.FontStyle.Bold))
                {
                    int headerY = laneRect.Top + 2;
                    string totalHeader = Resources.TextResources.ProfileTotalHeader();
                    string buyHeader = Resources.TextResources.ProfileBuyHeader();
                    string deltaHeader = Resources.TextResources.ProfileDeltaHeader();

                    SizeF totalSize = g.MeasureString(totalHeader, labelFont);
                    SizeF buySize = g.MeasureString(buyHeader, labelFont);
                    SizeF deltaSize = g.MeasureString(deltaHeader, labelFont);

                    int totalX = plotRect.Left + 2;
                    // The buy header is right-aligned so that it ends 4 px left of the label
                    // column.
                    int buyX = labelColumnX - (int)buySize.Width - 4;
                    // In delta-only mode the delta header is centered in the plot, with a 2 px
                    // minimum offset. Otherwise it starts 4 px right of the label column.
                    int deltaX = ShowProfileDeltaOnly
                        ? plotRect.Left + Math.Max(2, (plotRect.Width - (int)deltaSize.Width) / 2)
                        : labelColumnX + 4;

                    // All header backgrounds are filled before any header text is drawn, so the
                    // text sits on top of them.
                    using (SolidBrush headerBgBrush = new SolidBrush(Color.FromArgb(180, 14, 17, 26)))
                    {
                        if (!colHeaders)
                        {
                            g.FillRectangle(headerBgBrush, totalX - 2, headerY, totalSize.Width + 4, totalSize.Height);
                            g.FillRectangle(headerBgBrush, buyX - 2, headerY, buySize.Width + 4, buySize.Height);
                        }
                        g.FillRectangle(headerBgBrush, deltaX - 2, headerY, deltaSize.Width + 4, deltaSize.Height);
                    }

                    using (SolidBrush headerBrush = new SolidBrush(Color.FromArgb(180, 200, 210, 230)))
                    {
                        if (!colHeaders)
                        {
                            g.DrawString(totalHeader, labelFont, headerBrush, totalX, headerY);
                            g.DrawString(buyHeader, labelFont, headerBrush, buyX, headerY);
                        }
                        g.DrawString(deltaHeader, labelFont, headerBrush, deltaX, headerY);
                    }
                }

                // Room on each side of the label column, minus a 1 px gap. With left 100, width 80
                // and column 140, both widths are 39 px.
                int totalAxisWidth = labelColumnX - plotRect.Left - 1;
                int deltaAxisWidth = plotRect.Right - labelColumnX - 1;
                List<Point> totalRidgeLeft = new List<Point>();
                List<Point> buyRidgeRight = new List<Point>();
                List<Point> deltaRidgePoints = new List<Point>();

                // Tick size is inferred from the first two levels, so it assumes evenly spaced
                // levels. It defaults to 0.01 with fewer than two levels and is floored at 0.001.
                double step = 0.01;
                if (model.levels.Count >= 2)
                    step = Math.Max(0.001, Math.Abs(model.levels[1].Price - model.levels[0].Price));

                // With no levels, minPrice stays at MaxValue and maxPrice at MinValue, so the gap
                // loop below never runs.
                double minPrice = double.MaxValue;
                double maxPrice = double.MinValue;
                for (int i = 0; i < model.levels.Count; i++)
                {
                    if (model.levels[i].MinPrice < minPrice) minPrice = model.levels[i].MinPrice;
                    if (model.levels[i].MaxPrice > maxPrice) maxPrice = model.levels[i].MaxPrice;
                }

                // Holds the rounded tick index of every level's price. With step 0.25, price 100.5
                // maps to tick 402. Any tick missing from this set is a gap with no level.
                HashSet<int> zeroVolTickSet = new HashSet<int>();
                for (int li = 0; li < model.levels.Count; li++) zeroVolTickSet.Add((int)Math.Round(model.levels[li].Price / step));

                using (SolidBrush zeroBrush = new SolidBrush(Color.FromArgb(22, 220, 155, 50)))
                using (SolidBrush ghostZeroBrush = new SolidBrush(Color.FromArgb(22, 150, 150, 150)))
                    for (double p = minPrice; p <= maxPrice; p += step)
                        {
                            // Rounding absorbs floating-point drift from repeatedly adding step,
                            // so p still maps to the same tick as a level's price.
                            int tick = (int)Math.Round(p / step);
                            if (zeroVolTickSet.Contains(tick))
                                continue;
                            Rectangle zRect;
                            // A gap row spans half a step on each side of the tick price.
                            if (!TryResolveVerticalBandRect(chartWindow, plotRect, p - step * 0.5, p + step * 0.5, out zRect))
                                continue;
                            g.FillRectangle(zeroBrush, new Rectangle(labelColumnX - 1, zRect.Top, 1, zRect.Height));
                            g.FillRectangle(ghostZeroBrush, new Rectangle(labelColumnX + 1, zRect.Top, 1, zRect.Height));
                            int zCenterY = zRect.Top + zRect.Height / 2;
                            totalRidgeLeft.Add(new Point(labelColumnX, zCenterY));
                            buyRidgeRight.Add(new Point(plotRect.Left + 1, zCenterY));
                            deltaRidgePoints.Add(new Point(labelColumnX, zCenterY));
                        }

                for (int levelIndex = 0; levelIndex < model.levels.Count; levelIndex++)
                {
                    BarMetrics level = model.levels[levelIndex];
                    Rectangle rowRect;
                    if (!TryResolveVerticalBandRect(chartWindow, plotRect, level.MinPrice, level.MaxPrice, out rowRect))
                        continue;

                    int centerY = rowRect.Top + rowRect.Height / 2;
                    // Total and buy widths share one denominator: MaxVolume, or TotalVolume
                    // floored at 1e-9 when MaxVolume is not positive. With MaxVolume 500 and a
                    // level total of 250, the ratio is 0.5.
                    double totalWidthDenom = model.MaxVolume > 0 ? model.MaxVolume : Math.Max(1e-9, model.TotalVolume);
                    double totalWidthRatio = Math.Max(0, Math.Min(1.0, level.TotalVolume / totalWidthDenom));
                    // Buy width is scaled against the same volume denominator as the total. The
                    // ratio is clamped to 0..1.
                    double buyWidthRatio = Math.Max(0, Math.Min(1.0, level.BuyVolume / totalWidthDenom));

                    if (!colHeaders)
                    {
                        // Total bars use at most 86% of their axis. With an axis of 39 px and a
                        // ratio of 0.5, round(16.77) gives 17 px. The drawn bar is at least 1 px
                        // wide, but the ridge point uses the unclamped width.
                        int totalWidth = (int)Math.Round(totalAxisWidth * totalWidthRatio * 0.86);
                        int totalW = Math.Max(1, totalWidth);
                        Rectangle totalBar = new Rectangle(
                            labelColumnX - totalW,
                            rowRect.Top,
                            totalW,
                            rowRect.Height);
                        Color totalColor = ResolveCompositeHistogramColor(baseColor, level, false);
                        using (SolidBrush brush = new SolidBrush(totalColor))
                            g.FillRectangle(brush, totalBar);

                        // Ridge point at the tip of the total bar on this row's center line.
                        totalRidgeLeft.Add(new Point(labelColumnX - totalWidth, centerY));

                        // Buy bars are anchored at the plot's left edge, grow right, and use only
                        // 24% of the total axis. A buy volume of 200 against 500 on a 39 px axis
                        // gives round(3.744) = 4 px.
                        int buyWidth = (int)Math.Round(totalAxisWidth * 0.24 * buyWidthRatio);
                        int buyW = Math.Max(1, buyWidth);
                        Rectangle buyBar = new Rectangle(
                            plotRect.Left + 1,
                            rowRect.Top,
                            buyW,
                            rowRect.Height);
                        Color buyColor = ResolveCompositeHistogramColor(baseColor, level, true);
                        using (SolidBrush brush = new SolidBrush(buyColor))
                            g.FillRectangle(brush, buyBar);

                        // Ridge point at the tip of the buy bar.
                        buyRidgeRight.Add(new Point(plotRect.Left + 1 + buyWidth, centerY));
                    }

                    // Delta length is relative to the lane's largest absolute delta, capped at 95%
                    // of the delta axis. A delta of -60 against a maximum of 120 on a 39 px axis
                    // gives round(18.525) = 19 px. Both signs extend right; the sign only affects
                    // the color.
                    double ratio = Clamp01(Math.Abs(level.Delta) / maxDelta);
                    int deltaLen = (int)Math.Round(deltaAxisWidth * ratio * 0.95);
                    // Absorption means |delta| is more than half of the level's total volume. A
                    // total of 100 with a delta of -60 gives 0.6, so it is true.
                    bool isAbsorption = level.TotalVolume > 0 && (Math.Abs(level.Delta) / level.TotalVolume) > 0.5;
                    // Levels at or above 70% of the lane's largest total volume get a yellow
                    // outline.
                    bool isTopVolume = level.TotalVolume >= maxTotalVolume * 0.7;
                    if (deltaLen > 0)
                    {
                        Color deltaColor = ResolveCompositeDeltaBarColor(level, level.Delta >= 0, ratio, isAbsorption);
                        Rectangle deltaBar = new Rectangle(
                            labelColumnX + 1,
                            rowRect.Top,
                            deltaLen,
                            rowRect.Height);
                        using (SolidBrush brush = new SolidBrush(deltaColor))
                            g.FillRectangle(brush, deltaBar);

                        if (isTopVolume)
                        {
                            using (Pen volumePen = new Pen(Color.FromArgb(255, 255, 230, 100), 1f))
                                g.DrawRectangle(volumePen, deltaBar.Left, deltaBar.Top, deltaBar.Width - 1, deltaBar.Height - 1);
                        }

                        // The zero-cross marker sits 2 px past the end of the delta bar. It
                        // appears only when the delta bar has a nonzero length.
                        if (level.IsZeroCross)
                        {
                            int nx = labelColumnX + deltaLen + 2;
                            int ny = rowRect.Top + rowRect.Height / 2 - 4;
                            using (SolidBrush nzBrush = new SolidBrush(Color.FromArgb(255, 255, 240, 80)))
                            using (Font nzFont = new Font(Resources.TextResources.AppFontFamily(), 7f, System.Drawing.FontStyle.Bold))
                                g.DrawString(Resources.TextResources.ZeroCrossMarker(), nzFont, nzBrush, nx, ny - 2);
                        }
                    }
                    // A delta ridge point is added for every resolved row, even in delta-only mode
                    // and even when deltaLen is 0, which puts the point on the baseline.
                    deltaRidgePoints.Add(new Point(labelColumnX + deltaLen, centerY));
                }

                // Gap points and level points were added in separate passes. Sorting by Y puts
                // them in top-to-bottom order, so each list becomes one continuous polyline.
                totalRidgeLeft.Sort((a, b) => a.Y.CompareTo(b.Y));
                buyRidgeRight.Sort((a, b) => a.Y.CompareTo(b.Y));
                deltaRidgePoints.Sort((a, b) => a.Y.CompareTo(b.Y));

                // Baseline points are added before the first and after the last point, so each
                // ridge starts and ends on its axis instead of at a bar tip.
                if (totalRidgeLeft.Count > 0)
                {
                    totalRidgeLeft.Insert(0, new Point(labelColumnX, totalRidgeLeft[0].Y));
                    totalRidgeLeft.Add(new Point(labelColumnX, totalRidgeLeft[totalRidgeLeft.Count - 1].Y));
                }
                if (buyRidgeRight.Count > 0)
                {
                    buyRidgeRight.Insert(0, new Point(plotRect.Left + 1, buyRidgeRight[0].Y));
                    buyRidgeRight.Add(new Point(plotRect.Left + 1, buyRidgeRight[buyRidgeRight.Count - 1].Y));
                }
                if (deltaRidgePoints.Count > 0)
                {
                    deltaRidgePoints.Insert(0, new Point(labelColumnX, deltaRidgePoints[0].Y));
                    deltaRidgePoints.Add(new Point(labelColumnX, deltaRidgePoints[deltaRidgePoints.Count - 1].Y));
                }

                // Trade zones of kind Full or Centered are shaded across the whole plot width,
                // with dotted lines at their top and bottom.
                IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
                using (SolidBrush gapBrush = new SolidBrush(Color.FromArgb(25, 240, 80, 80)))
                using (Pen zeroBoundPen = new Pen(Color.FromArgb(50, 240, 100, 100), 0.5f) { DashStyle = DashStyle.Dot })
                {
                    for (int z = 0; z < model.trades.Count; z++)
                    {
                        TradeRecord zeroBand = model.trades[z];
                        if (zeroBand.Type != BandKind.Full && zeroBand.Type != BandKind.Centered)
                            continue;
                        int topY = (int)Math.Round(converter.GetChartY(zeroBand.MaxPrice));
                        int botY = (int)Math.Round(converter.GetChartY(zeroBand.MinPrice));
                        // The two converted Y values are swapped if needed, so topY is never below
                        // botY whichever order the converter yields.
                        if (topY > botY) { int temp = topY; topY = botY; botY = temp; }
                        // Zones entirely outside the plot are skipped. The rest are clipped to the
                        // plot, and anything under 2 px high after clipping is dropped.
                        if (botY < plotRect.Top || topY > plotRect.Bottom) continue;
                        topY = Math.Max(topY, plotRect.Top);
                        botY = Math.Min(botY, plotRect.Bottom);
                        int h = botY - topY;
                        if (h < 2) continue;
                        g.FillRectangle(gapBrush, plotRect.Left, topY, plotRect.Width, h);
                        g.DrawLine(zeroBoundPen, plotRect.Left, topY, plotRect.Right, topY);
                        g.DrawLine(zeroBoundPen, plotRect.Left, botY, plotRect.Right, botY);
                    }
                }

                // Ridges are drawn after the bars and zones so they sit on top. A ridge needs at
                // least two points to be drawn.
                using (Pen ridgePen = new Pen(Color.FromArgb(70, 255, 255, 255), 0.5f))
                {
                    if (!colHeaders)
                    {
                        if (totalRidgeLeft.Count >= 2) DrawRidgeLine(g, ridgePen, totalRidgeLeft);
                        if (buyRidgeRight.Count >= 2) DrawRidgeLine(g, ridgePen, buyRidgeRight);
                    }
                    if (deltaRidgePoints.Count >= 2) DrawRidgeLine(g, ridgePen, deltaRidgePoints);
                }

                // The separator at the label column is drawn last, over everything else in the
                // lane.
                using (Pen separatorPen = new Pen(Color.FromArgb(80, 200, 210, 230), 1f))
                    g.DrawLine(separatorPen, labelColumnX, plotRect.Top, labelColumnX, plotRect.Bottom);
            }
        }

        /// <summary>
        /// For each model, draws three labeled lines limited to its own lane: point (solid),
        /// value-area high and value-area low (both dashed). The primary model gets a 1.7 px point
        /// line instead of 1.15 px, and value-area alpha 178 instead of 132.
        /// </summary>
        private void DrawCompositeProfileLevels(Graphics g, IChartWindow chartWindow,
                                                        Rectangle priceMapRect, Rectangle[] laneRects,
                                                        List<InstrumentState> models,
                                                        InstrumentState primaryModel)
        {
            if (models == null || models.Count <= 0)
                return;

            using (Font labelFont = new Font(Resources.TextResources.AppFontFamily(), 6.5f))
            {
                for (int bandIndex = 0; bandIndex < models.Count; bandIndex++)
                {
                    InstrumentState model = models[bandIndex];
                    Rectangle laneRect = laneRects[Math.Min(bandIndex, laneRects.Length - 1)];
                    Color baseColor = ResolveCompositeBaseColor(model.Name);
                    bool isPrimary = ReferenceEquals(model, primaryModel);
                    DrawCompositeLevelLine(g, chartWindow, priceMapRect, laneRect, model.Point, baseColor, isPrimary ? 1.7f : 1.15f,
                            DashStyle.Solid, BuildCompositeLevelLabel(model.Name, Resources.TextResources.PointLabel()), labelFont, false);
                    DrawCompositeLevelLine(g, chartWindow, priceMapRect, laneRect, model.ValueAreaHigh, Color.FromArgb(isPrimary ? 178 : 132, baseColor), 1f,
                            DashStyle.Dash, BuildCompositeLevelLabel(model.Name, Resources.TextResources.ValueAreaHighLabel()), labelFont, false);
                    DrawCompositeLevelLine(g, chartWindow, priceMapRect, laneRect, model.ValueAreaLow, Color.FromArgb(isPrimary ? 178 : 132, baseColor), 1f,
                            DashStyle.Dash, BuildCompositeLevelLabel(model.Name, Resources.TextResources.ValueAreaLowLabel()), labelFont, false);
                }
            }
        }

        /// <summary>
        /// Writes a caption just above the value-area high. It spans from the oldest to the newest
        /// of the most recent session snapshot times, followed by the count. The caption is
        /// right-aligned 4 px left of the price map. Any exception is swallowed, so a failure here
        /// does not stop the rest of the drawing.
        /// </summary>
        private void DrawCompositeProfileDateRange(Graphics g, IChartWindow chartWindow,
                                                           Rectangle priceMapRect, InstrumentState model,
                                                           Color baseColor, Font font)
        {
            try
            {
                List<SessionSnapshot> sourceTrades = compositeEngine?.Orders;
                if (sourceTrades == null || sourceTrades.Count == 0)
                    return;

                // LookBack caps how many snapshots are counted, and zero or less means all of
                // them. With 12 snapshots, LookBack 5 gives 5, LookBack 0 gives 12, and LookBack
                // 20 gives 12.
                int count = Math.Min(model.LookBack > 0 ? model.LookBack : sourceTrades.Count, sourceTrades.Count);
                List<DateTime> selected = sourceTrades
                    .Select(t => t.Time)
                    .OrderByDescending(t => t)
                    .Take(count)
                    .ToList();

                if (selected.Count == 0)
                    return;

                // Times are sorted newest first, so First is the newest selected time and Last is
                // the oldest.
                DateTime newest = selected.First();
                DateTime oldest = selected.Last();
                int spanDays = (int)(newest.Date - oldest.Date).TotalDays + 1;
                // The caption shows count, the number of snapshots selected, which is not
                // necessarily the number of distinct calendar days.
                string text = $"{oldest.ToString(Resources.TextResources.ShortDateFormat())}{Resources.TextResources.DateRangeSeparator()}{newest.ToString(Resources.TextResources.ShortDateFormat())}{Resources.TextResources.DateRangeCountPrefix()}{count}{Resources.TextResources.DateRangeCountSuffix()}";

                IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
                int y = (int)Math.Round(converter.GetChartY(model.ValueAreaHigh));
                int labelRight = priceMapRect.Left - 4;

                SizeF size = g.MeasureString(text, font);
                float x = labelRight - size.Width;
                float labelY = y - size.Height - 2;

                using (SolidBrush bg = new SolidBrush(Color.FromArgb(160, 10, 10, 10)))
                    g.FillRectangle(bg, x - 2, labelY, size.Width + 4, size.Height);

                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(220, baseColor)))
                    g.DrawString(text, font, textBrush, x, labelY);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the date of the earliest session snapshot and scans bars from index 0 for the
        /// first bar dated on or after it. It then draws a dashed vertical line at that bar's
        /// center with a labeled date at the top. It returns without drawing if no bar qualifies or
        /// the bar's X is outside the client area. Exceptions are swallowed.
        /// </summary>
        private void DrawProfileStartDateLine(Graphics g, IChartWindow chartWindow)
        {
            try
            {
                if (g == null || chartWindow?.CoordinatesConverter == null) return;
                List<SessionSnapshot> sourceTrades = compositeEngine?.Orders;
                if (sourceTrades == null || sourceTrades.Count == 0) return;

                // Only the date part is kept, so any bar on the start day matches, whatever its
                // time of day.
                DateTime profileStart = sourceTrades.Min(t => t.Time).Date;
                int barIdx = -1;
                DateTime barTime = DateTime.MinValue;
                for (int i = 0; i < Count; i++)
                {
                    DateTime t = GetTimeByAbsIndex(i);
                    if (t.Date >= profileStart) { barIdx = i; barTime = t; break; }
                }
                if (barIdx < 0) return;

                int cx = GetBarCenterX(chartWindow, barIdx, barTime);
                Rectangle clientRect = chartWindow.ClientRectangle;
                // The line is not drawn when the bar center lies outside the window, for example
                // when the start bar has scrolled off screen.
                if (cx < clientRect.Left || cx > clientRect.Right) return;

                Color lineColor = Color.FromArgb(140, 100, 180, 255);
                using (Pen pen = new Pen(lineColor, 1.2f) { DashStyle = DashStyle.Dash })
                    g.DrawLine(pen, cx, clientRect.Top + 2, cx, clientRect.Bottom - 2);

                string dateStr = Resources.TextResources.ProfileStartPrefix() + profileStart.ToString(Resources.TextResources.ShortDateFormat());
                using (Font dateFont = new Font(Resources.TextResources.DateLineFontFamily(), 7.5f, System.Drawing.FontStyle.Bold))
                {
                    SizeF sz = g.MeasureString(dateStr, dateFont);
                    float tx = cx + 3;
                    float ty = clientRect.Top + 4;
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(180, 10, 10, 30)))
                        g.FillRectangle(bg, tx - 2, ty, sz.Width + 4, sz.Height);
                    using (SolidBrush tb = new SolidBrush(lineColor))
                        g.DrawString(dateStr, dateFont, tb, tx, ty);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws the live session's levels near the price map's right edge, and does nothing unless
        /// the session is active. The model counts as operating if it is the operatingModel
        /// instance, pinned or manual. An operating model gets stronger alpha, thicker lines and
        /// two highlighted bands instead of one.
        /// </summary>
        private void RenderLiveCompositeOverlay(Graphics g, IChartWindow chartWindow, Rectangle priceMapRect,
                                                        InstrumentState liveModel,
                                                        InstrumentState operatingModel)
        {
            if (liveModel == null || !liveModel.SessionActive)
                return;

            bool isOperating = ReferenceEquals(liveModel, operatingModel) || liveModel.IsPinned || liveModel.IsManual;
            Color baseColor = ResolveCompositeBaseColor(Resources.TextResources.CompositeOverlayColorName());
            Color fillColor = Color.FromArgb(isOperating ? 205 : 150, baseColor);
            Color guideColor = Color.FromArgb(isOperating ? 34 : 20, baseColor);

            Rectangle valueAreaRect;
            // The value-area guide needs a high that is strictly above the low and a resolvable
            // rectangle. An inverted or zero-height range is skipped.
            if (liveModel.ValueAreaHigh > liveModel.ValueAreaLow &&
                TryResolveVerticalBandRect(chartWindow, priceMapRect, liveModel.ValueAreaLow, liveModel.ValueAreaHigh, out valueAreaRect))
            {
                // Guide width is 1/14 of the map width with a 14 px floor. A 280 px map gives 20
                // px and a 140 px map gives 14 px.
                int guideWidth = Math.Max(14, priceMapRect.Width / 14);
                Rectangle guideRect = new Rectangle(priceMapRect.Right - guideWidth, valueAreaRect.Top, guideWidth, valueAreaRect.Height);
                using (SolidBrush brush = new SolidBrush(guideColor))
                    g.FillRectangle(brush, guideRect);
                using (Pen pen = new Pen(fillColor, isOperating ? 1.4f : 1.0f))
                    g.DrawRectangle(pen, guideRect);
            }

            using (Font labelFont = new Font(Resources.TextResources.AppFontFamily(), 6.5f, System.Drawing.FontStyle.Bold))
            {
                DrawCompositeLiveLevelLine(g, chartWindow, priceMapRect, liveModel.Point, fillColor, isOperating ? 1.7f : 1.15f,
                    DashStyle.Solid, isOperating ? Resources.TextResources.OperatingPointLabel() : Resources.TextResources.LivePointLabel(), labelFont);
                // The fill alpha is 205 or 150, both under the 230 cap, so the value-area lines
                // keep the fill color's alpha.
                DrawCompositeLiveLevelLine(g, chartWindow, priceMapRect, liveModel.ValueAreaHigh,
                    Color.FromArgb(Math.Min(230, (int)fillColor.A), fillColor), 1.0f, DashStyle.Dot, Resources.TextResources.LiveValueAreaHighLabel(), labelFont);
                DrawCompositeLiveLevelLine(g, chartWindow, priceMapRect, liveModel.ValueAreaLow,
                    Color.FromArgb(Math.Min(230, (int)fillColor.A), fillColor), 1.0f, DashStyle.Dot, Resources.TextResources.LiveValueAreaLowLabel(), labelFont);
            }

            // The busiest non-historical bands by TradeCount are chosen. LINQ ordering is stable,
            // so ties keep their order in the trade list.
            List<TradeRecord> topBands = liveModel.trades
                .Where(b => !b.IsHistorical)
                .OrderByDescending(b => b.TradeCount)
                .Take(isOperating ? 2 : 1)
                .ToList();

            for (int i = 0; i < topBands.Count; i++)
            {
                Rectangle bandRect;
                if (!TryResolveVerticalBandRect(chartWindow, priceMapRect, topBands[i].MinPrice, topBands[i].MaxPrice, out bandRect))
                    continue;

                Rectangle ribbonRect = BuildCenteredRibbonRect(priceMapRect, bandRect, 2);
                using (SolidBrush ribbonBrush = new SolidBrush(Color.FromArgb(isOperating ? 30 : 18, baseColor)))
                    g.FillRectangle(ribbonBrush, ribbonRect);
                using (Pen ribbonPen = new Pen(Color.FromArgb(isOperating ? 180 : 132, baseColor), 1.0f))
                    g.DrawRectangle(ribbonPen, ribbonRect);
            }
        }

        /// <summary>
        /// Draws a short line ending 2 px before the map's right edge, with its label right-aligned
        /// on a dark background. A price of zero or less is treated as unset, and prices more than
        /// 3 px outside the map are skipped.
        /// </summary>
        private void DrawCompositeLiveLevelLine(Graphics g, IChartWindow chartWindow, Rectangle priceMapRect,
                                                        double price, Color color, float width, DashStyle dashStyle,
                                                        string label, Font labelFont)
        {
            if (price <= 0)
                return;

            IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            int y = (int)Math.Round(converter.GetChartY(price));
            if (y < priceMapRect.Top - 3 || y > priceMapRect.Bottom + 3)
                return;

            using (Pen pen = new Pen(color, width))
            {
                pen.DashStyle = dashStyle;
                // The line starts at either the map's midpoint or max(96, width/4) from the right
                // edge, whichever is further right. A 400 px map starts at Left+300 and a 150 px
                // map at its midpoint, Left+75.
                int lineStart = Math.Max(priceMapRect.Left + priceMapRect.Width / 2, priceMapRect.Right - Math.Max(96, priceMapRect.Width / 4));
                g.DrawLine(pen, lineStart, y, priceMapRect.Right - 2, y);
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(230, color)))
                {
                    SizeF size = g.MeasureString(label, labelFont);
                    // The label box is centered vertically on the line and right-aligned 6 px in
                    // from the map's right edge.
                    RectangleF labelRect = new RectangleF(
                        priceMapRect.Right - size.Width - 6,
                        y - size.Height * 0.5f,
                        size.Width + 4,
                        size.Height);
                    using (SolidBrush labelBg = new SolidBrush(Color.FromArgb(116, 18, 18, 18)))
                        g.FillRectangle(labelBg, labelRect);
                    g.DrawString(label, labelFont, textBrush, new PointF(labelRect.Left + 1, labelRect.Top));
                }
            }
        }

        /// <summary>
        /// Draws a lane-bounded level line with a label on the lane's left side, using the same
        /// price and visibility checks as the live version. When drawAcrossMap is true the line
        /// starts at the larger of the map midpoint or max(72, width/3) from the right edge.
        /// Otherwise it starts at the lane's left edge, and either way it ends at the lane's right
        /// edge.
        /// </summary>
        private void DrawCompositeLevelLine(Graphics g, IChartWindow chartWindow, Rectangle priceMapRect,
                                                    Rectangle laneRect, double price, Color color, float width, DashStyle dashStyle,
                                                    string label, Font labelFont, bool drawAcrossMap)
        {
            if (price <= 0)
                return;

            IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            int y = (int)Math.Round(converter.GetChartY(price));
            if (y < priceMapRect.Top - 3 || y > priceMapRect.Bottom + 3)
                return;

            using (Pen pen = new Pen(color, width))
            {
                pen.DashStyle = dashStyle;
                int lineStart = drawAcrossMap
                    ? Math.Max(priceMapRect.Left + priceMapRect.Width / 2, priceMapRect.Right - Math.Max(72, priceMapRect.Width / 3))
                    : laneRect.Left;
                g.DrawLine(pen, lineStart, y, laneRect.Right, y);
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(235, color)))
                {
                    SizeF size = g.MeasureString(label, labelFont);
                    // The background width is capped at the lane width minus 4, so the label's
                    // backdrop does not spill past a narrow lane.
                    RectangleF labelRect = new RectangleF(
                        laneRect.Left + 2,
                        y - size.Height * 0.5f,
                        Math.Min(laneRect.Width - 4, size.Width + 4),
                        size.Height);
                    using (SolidBrush labelBg = new SolidBrush(Color.FromArgb(112, 18, 18, 18)))
                        g.FillRectangle(labelBg, labelRect);
                    g.DrawString(label, labelFont, textBrush, new PointF(labelRect.Left + 1, labelRect.Top));
                }
            }
        }
    }
}
