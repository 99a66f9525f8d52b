/*
 * Paints chart overlays from the most recent entry of a strategy snapshot's gdl list and from the
 * profiles that compositeController supplies. The overlays are a state badge in the bottom-right
 * corner, a volume histogram with level labels along the right edge, and an expected-price
 * trajectory. The badge, histogram and trajectory methods take the Graphics and the chart window,
 * and they return early when an input they need is missing or not positive. ResolveTradeStyleLabel
 * is shared by the badge and the trajectory, so both show the same text for a given gqd value. The
 * level fields declared here feed the histogram, where a value of zero or below means the level is
 * absent.
 */
using TradingPlatform.BusinessLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Naked entries checked by the histogram. Only entries with IsFilled false and a Price
        /// above zero are highlighted or labelled.
        /// </summary>
        private readonly List<NakedPocEntry> _nakedPocEntries = new List<NakedPocEntry>();
        /// <summary>
        /// Previous-day high and low and the session open. The histogram treats a value of zero or
        /// below as not set and skips both the bar highlight and the label.
        /// </summary>
        private double previousDayHigh;
        private double previousDayLow;
        private double _sessionOpen;

        /// <summary>
        /// Draws a rounded box in the bottom-right corner with up to four centered rows: regime
        /// text, price location within a profile range, trade style, and an optional fill meter
        /// with a progress bar. Every text is measured before drawing so the background and border
        /// enclose all rows.
        /// </summary>
        private void DrawCurrentStateBadge(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, global::Model.StrategyContext renderSnapshot)
        {
            // Nothing is drawn without a Graphics, a chart window and a snapshot.
            if (!(g != null && chartWindow != null) || renderSnapshot == null) return;

            // Only the last gdl entry is used. An empty list or a null last entry ends the method.
            global::App.Planning.IndicatorState latestLabeledAgreement = null;
            if (renderSnapshot.gdl.Count > 0) latestLabeledAgreement = renderSnapshot.gdl[renderSnapshot.gdl.Count - 1];
            if (latestLabeledAgreement == null) return;

            var clientRect = chartWindow.ClientRectangle;
            string currentTradingState;
            Color currentTradingStateColor;
            // Maps the regime to a resource string and a color. Grouped cases share one result,
            // and any value not listed falls to the grey default.
            switch (latestLabeledAgreement.RegimeState)
            {
                case global::Model.MarketRegime.a:
                case global::Model.MarketRegime.d:
                case global::Model.MarketRegime.E: currentTradingState = Resources.TextResources.oF(); currentTradingStateColor = Color.FromArgb(255, 40, 200, 100); break;
                case global::Model.MarketRegime.B:
                case global::Model.MarketRegime.F:
                case global::Model.MarketRegime.f: currentTradingState = Resources.TextResources.oe(); currentTradingStateColor = Color.FromArgb(255, 220, 70, 70); break;
                case global::Model.MarketRegime.b:
                case global::Model.MarketRegime.D: currentTradingState = Resources.TextResources.ahQ(); currentTradingStateColor = Color.FromArgb(230, 220, 180, 50); break;
                case global::Model.MarketRegime.C:
                case global::Model.MarketRegime.c: currentTradingState = Resources.TextResources.ahq(); currentTradingStateColor = Color.FromArgb(230, 60, 160, 240); break;
                default: currentTradingState = Resources.TextResources.ahR(); currentTradingStateColor = Color.FromArgb(180, 120, 120, 120); break;
            }

            string pdLocationText;
            Color pdLocationColor;
            // Prefers CurrentPattern and falls back to PendingPattern when the current one is null
            // or its ggi value is not positive.
            global::Model.PositionState dossierForLensChart = compositeController?.CurrentPattern();
            if (dossierForLensChart == null || dossierForLensChart.ggi <= 0)
                dossierForLensChart = compositeController?.PendingPattern();
            // A missing profile or field becomes 0, which sends the location row to the fallback
            // text further down.
            double miniPocPrice = dossierForLensChart?.ggi ?? 0;
            double miniVaheadPrice = dossierForLensChart?.ggj ?? 0;
            double miniValadPrice = dossierForLensChart?.ggk ?? 0;
            double latestLabeledPrice = latestLabeledAgreement.Close;

            // Location is judged against ggj as the upper bound and ggk as the lower bound.
            // Example: upper 110, lower 100, ggi 104 and close 105. The close is inside the range,
            // and |105-104| = 1 is within 10% of the 10-point width, so the near-ggi branch wins.
            // A close of 107 would take the above-ggi branch instead.
            if (miniVaheadPrice > 0 && miniValadPrice > 0 && latestLabeledPrice > 0)
            {
                if (latestLabeledPrice > miniVaheadPrice)
                {
                    pdLocationText = Resources.TextResources.ahr();
                    pdLocationColor = Color.FromArgb(210, 40, 180, 90);
                }
                else if (latestLabeledPrice < miniValadPrice)
                {
                    pdLocationText = Resources.TextResources.ahS();
                    pdLocationColor = Color.FromArgb(210, 200, 60, 60);
                }
                else if (miniPocPrice > 0 && Math.Abs(latestLabeledPrice - miniPocPrice) <= (miniVaheadPrice - miniValadPrice) * 0.1)
                {
                    pdLocationText = Resources.TextResources.ahs();
                    pdLocationColor = Color.FromArgb(210, 200, 200, 60);
                }
                else if (latestLabeledPrice > miniPocPrice)
                {
                    pdLocationText = Resources.TextResources.ahT();
                    pdLocationColor = Color.FromArgb(190, 100, 180, 120);
                }
                else
                {
                    pdLocationText = Resources.TextResources.aht();
                    pdLocationColor = Color.FromArgb(190, 180, 120, 100);
                }
            }
            else
            {
                // Reached when either bound or the close is not positive.
                pdLocationText = Resources.TextResources.ue();
                pdLocationColor = Color.FromArgb(150, 120, 120, 120);
            }

            string currentTradeStyle;
            Color currentTradeStyleColor;
            // The style row needs gqe set and a non-empty gqd. Its color is green when gpb is
            // positive and red when gpb is zero or negative.
            if (latestLabeledAgreement.gqe && !string.IsNullOrEmpty(latestLabeledAgreement.gqd))
            {
                string translatedTradeStyle = ResolveTradeStyleLabel(latestLabeledAgreement.gqd);
                currentTradeStyle = Resources.TextResources.ahU() + translatedTradeStyle;
                currentTradeStyleColor = latestLabeledAgreement.gpb > 0
                    ? Color.FromArgb(255, 40, 200, 100)
                    : Color.FromArgb(255, 220, 70, 70);
            }
            else
            {
                currentTradeStyle = Resources.TextResources.ahu();
                currentTradeStyleColor = Color.FromArgb(130, 100, 100, 100);
            }

            string arrowMeterTextString = string.Empty;
            var arrowMeterColor = Color.FromArgb(130, 100, 100, 100);
            double arrowPercentage = 0;

            // The meter ratio is Filled over Quantity from previewEngine. A Quantity of zero or
            // below leaves the text empty, which hides the row.
            int domMaxVolumeTotal = previewEngine.Quantity;
            int arrowDomBidCount = previewEngine.Filled;

            if (domMaxVolumeTotal > 0)
            {
                double arrowRatio = arrowDomBidCount / (double)domMaxVolumeTotal;
                // Capped at 100%. Example: Filled 8 of Quantity 10 gives 80, which lands in the 70
                // tier. Filled 12 of 10 is clamped to 100.
                arrowPercentage = Math.Min(1.0, arrowRatio) * 100;

                // All four tiers use the same text format and differ only in color. Below 50% the
                // row appears only when Filled is positive, so 0 filled of a positive Quantity
                // hides it.
                if (arrowPercentage >= 90)
                {
                    arrowMeterTextString = $"{Resources.TextResources.ahV()}{arrowPercentage.ToString(Resources.TextResources.cB())}{Resources.TextResources.cx()}";
                    arrowMeterColor = Color.FromArgb(220, 40, 200, 100);
                }
                else if (arrowPercentage >= 70)
                {
                    arrowMeterTextString = $"{Resources.TextResources.ahV()}{arrowPercentage.ToString(Resources.TextResources.cB())}{Resources.TextResources.cx()}";
                    arrowMeterColor = Color.FromArgb(220, 200, 200, 60);
                }
                else if (arrowPercentage >= 50)
                {
                    arrowMeterTextString = $"{Resources.TextResources.ahV()}{arrowPercentage.ToString(Resources.TextResources.cB())}{Resources.TextResources.cx()}";
                    arrowMeterColor = Color.FromArgb(200, 220, 150, 40);
                }
                else if (arrowDomBidCount > 0)
                {
                    arrowMeterTextString = $"{Resources.TextResources.ahV()}{arrowPercentage.ToString(Resources.TextResources.cB())}{Resources.TextResources.cx()}";
                    arrowMeterColor = Color.FromArgb(180, 200, 80, 60);
                }
            }

            // Both the meter row and its bar depend on whether any tier produced text.
            bool showArrowRow = !string.IsNullOrEmpty(arrowMeterTextString);

            using (var stateFont = new Font(Resources.TextResources.aD(), 14, FontStyle.Bold))
            using (var pdLocFont = new Font(Resources.TextResources.aD(), 9.5f, FontStyle.Bold))
            using (var metaFont = new Font(Resources.TextResources.aD(), 8, FontStyle.Regular))
            {
                SizeF stateSize = g.MeasureString(currentTradingState, stateFont);
                SizeF pdSize = g.MeasureString(pdLocationText, pdLocFont);
                SizeF tradeStyleSize = g.MeasureString(currentTradeStyle, pdLocFont);
                SizeF arrowSize = showArrowRow ? g.MeasureString(arrowMeterTextString, metaFont) : SizeF.Empty;

                float padding = 10;
                float lineSpacing = 4;

                // Content width is the widest row. The meter text gets an extra 20 px allowance.
                float boxWidth = Math.Max(stateSize.Width, Math.Max(pdSize.Width, Math.Max(tradeStyleSize.Width, arrowSize.Width + 20)));

                float arrowMeterSpacing = showArrowRow ? 8 : 0;
                // Height covers the three fixed rows, two gaps, and top and bottom padding. The
                // meter row adds its text height, one gap, the 8 px bar and 4 px more.
                float boxHeight = stateSize.Height + pdSize.Height + tradeStyleSize.Height + lineSpacing * 2 + padding * 2;
                if (showArrowRow)
                    boxHeight += arrowSize.Height + lineSpacing + arrowMeterSpacing + 4;

                // Padding is added on both sides. The box is then pinned 14 px from the right edge
                // and 12 px from the bottom of the client area.
                float contentWidth = boxWidth + padding * 2;
                float left = clientRect.Right - contentWidth - 14;
                float top = clientRect.Bottom - boxHeight - 12;

                RectangleF boxRect = new RectangleF(left, top, contentWidth, boxHeight);
                // The border reuses the regime color at alpha 100 so the frame matches the
                // headline text.
                using (var path = CreateRoundedRect(Rectangle.Round(boxRect), 8))
                using (var bgBrush = new SolidBrush(Color.FromArgb(210, 8, 8, 14)))
                using (var borderPen = new Pen(Color.FromArgb(100, currentTradingStateColor.R, currentTradingStateColor.G, currentTradingStateColor.B), 1.6f))
                {
                    g.FillPath(bgBrush, path);
                    g.DrawPath(borderPen, path);

                    // Each row is centered within the box. y advances by the row height plus
                    // lineSpacing, in the same order the height was summed.
                    float y = boxRect.Top + padding;
                    float stateLeft = boxRect.Left + (boxRect.Width - stateSize.Width) / 2f;
                    using (var stateBrush = new SolidBrush(currentTradingStateColor))
                    {
                        g.DrawString(currentTradingState, stateFont, stateBrush, stateLeft, y);
                    }
                    y += stateSize.Height + lineSpacing;

                    // Thin separator just above the location row.
                    using (var sepPen = new Pen(Color.FromArgb(50, 255, 255, 255), 0.8f))
                        g.DrawLine(sepPen, boxRect.Left + padding, y - 1, boxRect.Right - padding, y - 1);

                    float pdLeft = boxRect.Left + (boxRect.Width - pdSize.Width) / 2f;
                    using (var pdBrush = new SolidBrush(pdLocationColor))
                    {
                        g.DrawString(pdLocationText, pdLocFont, pdBrush, pdLeft, y);
                    }
                    y += pdSize.Height + lineSpacing;

                    float tsLeft = boxRect.Left + (boxRect.Width - tradeStyleSize.Width) / 2f;
                    using (var tsBrush = new SolidBrush(currentTradeStyleColor))
                    {
                        g.DrawString(currentTradeStyle, pdLocFont, tsBrush, tsLeft, y);
                    }
                    y += tradeStyleSize.Height + lineSpacing;

                    if (showArrowRow)
                    {
                        float amLeft = boxRect.Left + (boxRect.Width - arrowSize.Width) / 2f;
                        using (var amBrush = new SolidBrush(arrowMeterColor))
                        {
                            g.DrawString(arrowMeterTextString, metaFont, amBrush, amLeft, y);
                        }
                        // The bar sits 2 px below the meter text and is arrowMeterSpacing (8 px)
                        // tall. Its background spans the inner width and the fill covers the
                        // percentage, so 80% of a 200 px bar is 160 px.
                        y += arrowSize.Height + (arrowMeterSpacing > 0 ? 2 : 0);
                        float barLeft = boxRect.Left + padding;
                        float barW = boxRect.Width - padding * 2;
                        RectangleF barBg = new RectangleF(barLeft, y, barW, arrowMeterSpacing);
                        RectangleF barFill = new RectangleF(barLeft, y, (float)(barW * arrowPercentage / 100.0), arrowMeterSpacing);
                        using (var barBgBrush = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                            g.FillRectangle(barBgBrush, barBg);
                        using (var barFillBrush = new SolidBrush(Color.FromArgb(180, arrowMeterColor.R, arrowMeterColor.G, arrowMeterColor.B)))
                            g.FillRectangle(barFillBrush, barFill);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a volume histogram on the right edge from merged profile levels. Each bar is
        /// colored by its relation to the range and reference prices, a stepped outline traces the
        /// bar tips, and the key prices are labelled to the left of the histogram.
        /// </summary>
        private void DrawJudgmentLevelLines(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (!(g != null && chartWindow != null) || chartWindow.CoordinatesConverter == null)
                return;

            var converter = chartWindow.CoordinatesConverter;
            var clientRect = chartWindow.ClientRectangle;
            // Histogram width is one eighth of the chart but at least 60 px: 800 px gives 100, and
            // 400 px gives 60. It ends 4 px inside the right edge.
            int histWidth = Math.Max(60, clientRect.Width / 8);
            int rightEdge = clientRect.Right - 4;
            int histLeftX = rightEdge - histWidth;

            global::Model.PositionState dossierForLensChart = compositeController?.CurrentPattern();
            global::Model.PositionState slowProfileDossier = compositeController?.PendingPattern();
            global::Model.PositionState fastProfileDossier = compositeController?.SecondaryPattern();

            // The pending, current and secondary profiles are merged, in that order, into one
            // SortedDictionary whose keys are used as prices and values as volumes. A null profile
            // is passed to MergeLevels as it is.
            var levelMap = new ProfileLevelMap { A = new SortedDictionary<double, double>() };
            MergeLevels(slowProfileDossier, ref levelMap);
            MergeLevels(dossierForLensChart, ref levelMap);
            MergeLevels(fastProfileDossier, ref levelMap);
            var ladders = levelMap.A;

            if (ladders.Count == 0)
                return;

            // The three range prices come from the merged ladder. A first price that is not
            // positive ends the method before anything is drawn.
            ComputeValueArea(ladders, out double pocPrice, out double vaheadPrice, out double valadPrice);

            if (pocPrice <= 0)
                return;

            double maxVolume = 0;
            foreach (var kv in ladders) if (kv.Value > maxVolume) maxVolume = kv.Value;
            if (maxVolume <= 0)
                return;

            // Bar height depends on the tick size, so a tick size that is not positive stops the
            // method. Every early exit happens before the background strip is painted.
            double tickSize = ResolveBacktestTickSize();
            if (tickSize <= 0)
                return;

            // A dark strip behind the histogram, starting 2 px to its left, extending 4 px past
            // its right side and covering the full chart height.
            using (var bgBrush = new SolidBrush(Color.FromArgb(120, 4, 4, 8)))
                g.FillRectangle(bgBrush, histLeftX - 2, clientRect.Top, histWidth + 6, clientRect.Height);

            foreach (var kvp in ladders)
            {
                double price = kvp.Key;
                double vol = kvp.Value;
                // Each bar spans from its price to one tick below in screen space and is at least
                // 1 px tall. Filling from the smaller y works whichever way the converter orients
                // prices.
                int y = (int)Math.Round(converter.GetChartY(price));
                int yAbove = (int)Math.Round(converter.GetChartY(price - tickSize));
                int lineH = Math.Max(1, Math.Abs(yAbove - y));
                double ratio = vol / maxVolume;
                // Bars are scaled to 90% of the width at the largest volume. Example: volume 50
                // against a maximum of 200 gives 100 × 0.25 × 0.9 = 22 px. A bar is never narrower
                // than 1 px.
                int barW = Math.Max(1, (int)(histWidth * ratio * 0.9));

                Color barColor;
                // Base color: gold within 1.5 ticks of the first range price, reddish above the
                // second, greenish below the third, and blue otherwise.
                if (pocPrice > 0 && Math.Abs(price - pocPrice) < tickSize * 1.5)
                    barColor = Color.FromArgb(200, 255, 215, 0);
                else if (vaheadPrice > 0 && price > vaheadPrice)
                    barColor = Color.FromArgb(140, 220, 60, 60);
                else if (valadPrice > 0 && price < valadPrice)
                    barColor = Color.FromArgb(140, 40, 180, 80);
                else
                    barColor = Color.FromArgb(100, 80, 130, 200);

                // Reference levels within 2 ticks override the base color. Previous-day high is
                // checked before the low, and both before the session open.
                if (previousDayHigh > 0 && Math.Abs(price - previousDayHigh) < tickSize * 2)
                    barColor = Color.FromArgb(180, 255, 0, 255);
                else if (previousDayLow > 0 && Math.Abs(price - previousDayLow) < tickSize * 2)
                    barColor = Color.FromArgb(180, 255, 0, 255);
                else if (_sessionOpen > 0 && Math.Abs(price - _sessionOpen) < tickSize * 2)
                    barColor = Color.FromArgb(160, 0, 200, 255);

                // An unfilled naked entry within 2 ticks overrides every color above, and the loop
                // stops at the first match.
                foreach (var npoc in _nakedPocEntries)
                {
                    if (!npoc.IsFilled && npoc.Price > 0 && Math.Abs(price - npoc.Price) < tickSize * 2)
                    {
                        barColor = Color.FromArgb(170, 255, 165, 0);
                        break;
                    }
                }

                using (var barBrush = new SolidBrush(barColor))
                    g.FillRectangle(barBrush, histLeftX, Math.Min(y, yAbove), barW, lineH);
            }

            // A second pass over the same ascending keys draws a stepped outline. From the
            // previous tip it goes vertically to the current row's y, then horizontally to the
            // current tip. The first row only sets the starting point.
            Point? lastBarEndpoint = null;
            using (var outlinePen = new Pen(Color.FromArgb(160, 200, 200, 220), 1.2f))
            {
                foreach (var kvp in ladders)
                {
                    double price = kvp.Key;
                    double vol = kvp.Value;
                    // Width must be computed exactly as in the fill pass, or the outline will not
                    // meet the bar ends.
                    int y = (int)Math.Round(converter.GetChartY(price));
                    double ratio = vol / maxVolume;
                    int barW = Math.Max(1, (int)(histWidth * ratio * 0.9));
                    int barRightEdge = histLeftX + barW;
                    Point barEndpoint = new Point(barRightEdge, y);

                    if (lastBarEndpoint.HasValue)
                    {
                        g.DrawLine(outlinePen, lastBarEndpoint.Value.X, lastBarEndpoint.Value.Y,
                            lastBarEndpoint.Value.X, barEndpoint.Y);
                        g.DrawLine(outlinePen, lastBarEndpoint.Value.X, barEndpoint.Y,
                            barEndpoint.X, barEndpoint.Y);
                    }

                    lastBarEndpoint = barEndpoint;
                }
            }

            // Labels are drawn after the bars and outline so they sit on top. Each label is
            // skipped when its price is not positive.
            using (var labelFont = new Font(Resources.TextResources.aD(), 7f, FontStyle.Bold))
            {
                if (pocPrice > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.bM(), pocPrice, Color.FromArgb(255, 255, 215, 0), histLeftX);
                if (vaheadPrice > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.bm(), vaheadPrice, Color.FromArgb(200, 40, 200, 100), histLeftX);
                if (valadPrice > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.bN(), valadPrice, Color.FromArgb(200, 220, 70, 70), histLeftX);
                if (previousDayHigh > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.Rx(), previousDayHigh, Color.FromArgb(200, 255, 0, 255), histLeftX);
                if (previousDayLow > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.RY(), previousDayLow, Color.FromArgb(200, 255, 0, 255), histLeftX);
                if (_sessionOpen > 0)
                    DrawProfileLabel(g, converter, labelFont, Resources.TextResources.ahv(), _sessionOpen, Color.FromArgb(200, 0, 200, 255), histLeftX);
                // Every unfilled naked entry with a positive price gets its own label. Bar
                // coloring, by contrast, stops at the first match.
                foreach (var npoc in _nakedPocEntries)
                {
                    if (!npoc.IsFilled && npoc.Price > 0)
                        DrawProfileLabel(g, converter, labelFont, Resources.TextResources.acF(), npoc.Price, Color.FromArgb(200, 255, 165, 0), histLeftX);
                }
            }
        }

        /// <summary>
        /// Draws a price label that ends 4 px left of xLeft, on a dark backing, vertically centered
        /// on the price, plus a 1.5 px leader line from the label to xLeft. The converter arrives
        /// as object, so GetChartY is resolved by dynamic dispatch at run time.
        /// </summary>
        private static void DrawProfileLabel(Graphics g, object converter, Font font, string label, double price, Color color, int xLeft)
        {
            // NaN fails every comparison, so it needs its own check alongside the test for
            // non-positive prices.
            if (price <= 0 || double.IsNaN(price))
                return;

            int y = (int)Math.Round(((dynamic)converter).GetChartY(price));

            string text = $"{label} {price.ToString(Resources.TextResources.bQ())}";
            SizeF textSz = g.MeasureString(text, font);
            float lblX = xLeft - textSz.Width - 4;
            float lblY = y - textSz.Height / 2f;

            using (var bgBrush = new SolidBrush(Color.FromArgb(200, 4, 4, 10)))
            using (var textBrush = new SolidBrush(color))
            {
                g.FillRectangle(bgBrush, lblX - 2, lblY - 1, textSz.Width + 4, textSz.Height + 2);
                g.DrawString(text, font, textBrush, lblX, lblY);
            }

            using (var pen = new Pen(color, 1.5f))
                g.DrawLine(pen, (int)(lblX + textSz.Width + 2f), y, xLeft, y);
        }

        /// <summary>
        /// Draws the last gdl entry as a small path anchored at three quarters of the chart width.
        /// A style label and marker sit at EntryPrice. A dotted line runs 30 px left to StopPrice,
        /// and a dotted arrow runs 20 px right to TargetPrice. From there a fainter arrow runs 30
        /// px further to SecondTargetPrice.
        /// </summary>
        private void DrawExpectedTrajectory(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, global::Model.StrategyContext renderSnapshot)
        {
            if (!(g != null && chartWindow != null && chartWindow.CoordinatesConverter != null) || renderSnapshot == null)
                return;

            global::App.Planning.IndicatorState latestLabeledAgreement = null;
            if (renderSnapshot.gdl.Count > 0) latestLabeledAgreement = renderSnapshot.gdl[renderSnapshot.gdl.Count - 1];
            if (latestLabeledAgreement == null) return;

            double targetPrice = latestLabeledAgreement.EntryPrice;
            double stopPrice = latestLabeledAgreement.StopPrice;
            double target2Price = latestLabeledAgreement.TargetPrice;
            double stop2Price = latestLabeledAgreement.SecondTargetPrice;
            int tradeDir = latestLabeledAgreement.gpb;
            string currentTradeStyle = latestLabeledAgreement.gqd ?? string.Empty;

            // Requires a positive EntryPrice, a non-zero gpb, and at least one of StopPrice or
            // TargetPrice above zero.
            if (targetPrice <= 0 || tradeDir == 0) return;
            if (stopPrice <= 0 && target2Price <= 0) return;

            var converter = chartWindow.CoordinatesConverter;
            var clientRect = chartWindow.ClientRectangle;
            // Swing coloring applies only when UseSwingTargetsForL2S2 is on and gqd equals one of
            // two specific resource ids.
            string translatedTradeStyle = ResolveTradeStyleLabel(currentTradeStyle);
            bool useSwingTargetStyle = UseSwingTargetsForL2S2
                && (currentTradeStyle == Resources.TextResources.@if() || currentTradeStyle == Resources.TextResources.Dq());
            // The anchor x is 25% of the width in from the right edge, so a 1000 px chart with
            // Right at 1000 gives 750.
            int startX = clientRect.Right - (int)(clientRect.Width * 0.25);
            int targetY = (int)Math.Round(converter.GetChartY(targetPrice));
            // A missing level gets y 0, but each y is only drawn under the same positive-price
            // test that produced it.
            int stopY = stopPrice > 0 ? (int)Math.Round(converter.GetChartY(stopPrice)) : 0;
            int target2Y = target2Price > 0 ? (int)Math.Round(converter.GetChartY(target2Price)) : 0;
            int stop2Y = stop2Price > 0 ? (int)Math.Round(converter.GetChartY(stop2Price)) : 0;

            Color targetLineColor, stopLineColor, labelColor;
            // The first pair of ids is tested before the swing flag, so those styles keep their
            // own colors even when swing styling is on. Only the target line and label colors
            // differ between branches; the stop color is the same in all three.
            if (currentTradeStyle == Resources.TextResources.DM() || currentTradeStyle == Resources.TextResources.iF())
            {
                targetLineColor = Color.FromArgb(200, 100, 180, 255);
                stopLineColor = Color.FromArgb(200, 220, 70, 70);
                labelColor = Color.FromArgb(220, 180, 160, 255);
            }
            else if (useSwingTargetStyle)
            {
                targetLineColor = Color.FromArgb(200, 255, 180, 40);
                stopLineColor = Color.FromArgb(200, 220, 70, 70);
                labelColor = Color.FromArgb(220, 255, 210, 100);
            }
            else
            {
                targetLineColor = Color.FromArgb(200, 40, 200, 100);
                stopLineColor = Color.FromArgb(200, 220, 70, 70);
                labelColor = Color.FromArgb(220, 255, 255, 255);
            }

            using (var labelFont = new Font(Resources.TextResources.aD(), 8.5f, FontStyle.Bold))
            {
                string labelText = Resources.TextResources.ahX() + translatedTradeStyle + Resources.TextResources.ahx();
                SizeF textSize = g.MeasureString(labelText, labelFont);
                float labelX = startX - textSize.Width / 2f;
                // The style label is centered on the anchor x and raised above the EntryPrice y by
                // its own height plus OvPadL.
                float labelY = targetY - textSize.Height - OvPadL;

                using (var bgBrush = new SolidBrush(Color.FromArgb(190, 4, 4, 10)))
                using (var textBrush = new SolidBrush(labelColor))
                {
                    g.FillRectangle(bgBrush, labelX - 4, labelY - 1, textSize.Width + 8, textSize.Height + 2);
                    g.DrawString(labelText, labelFont, textBrush, labelX, labelY);
                }
            }

            DrawTrajectoryMarker(g, startX, targetY, labelColor, Resources.TextResources.ahY() + targetPrice.ToString(Resources.TextResources.bQ()));

            if (stopPrice > 0)
            {
                // The pen is created first and then disposed by the using block that takes it
                // over.
                var stopLinePen = new Pen(stopLineColor, 1.8f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                using (var pathTrajectoryStopPen = stopLinePen)
                {
                    g.DrawLine(pathTrajectoryStopPen, startX, targetY, startX - 30, stopY);
                }
                DrawTrajectoryMarker(g, startX - 30, stopY, stopLineColor, Resources.TextResources.ZP() + stopPrice.ToString(Resources.TextResources.bQ()));
            }

            // Later legs reuse the target line color at lower alpha: 120 for the TargetPrice leg
            // and 90 for the SecondTargetPrice leg. targetLineColor is used only for these two.
            var target2LineColor = Color.FromArgb(120, targetLineColor.R, targetLineColor.G, targetLineColor.B);

            if (target2Price > 0)
            {
                var pathTrajectoryTarget2Pen = new Pen(target2LineColor, 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                using (var t3Pen = pathTrajectoryTarget2Pen)
                {
                    t3Pen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                    g.DrawLine(t3Pen, startX, targetY, startX + 20, target2Y);
                }
                DrawTrajectoryMarker(g, startX + 20, target2Y, target2LineColor, Resources.TextResources.ahy() + target2Price.ToString(Resources.TextResources.bQ()));
            }

            // The SecondTargetPrice leg starts at the TargetPrice point, so it is drawn only when
            // both are positive.
            if (stop2Price > 0 && target2Price > 0)
            {
                var stop2LineColor = Color.FromArgb(90, targetLineColor.R, targetLineColor.G, targetLineColor.B);
                var pathTrajectoryStop2Pen = new Pen(stop2LineColor, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                using (var s3Pen = pathTrajectoryStop2Pen)
                {
                    s3Pen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                    g.DrawLine(s3Pen, startX + 20, target2Y, startX + 50, stop2Y);
                }
                DrawTrajectoryMarker(g, startX + 50, stop2Y, stop2LineColor, Resources.TextResources.ahZ() + stop2Price.ToString(Resources.TextResources.bQ()));
            }
        }

        /// <summary>
        /// Turns a gqd id into display text by comparing it with resource ids. Two of the ids
        /// choose between two labels depending on UseSwingTargetsForL2S2. Null or empty input
        /// returns the same fallback text the badge shows for an unknown location, and any
        /// unmatched id is returned unchanged.
        /// </summary>
        private string ResolveTradeStyleLabel(string ruleId)
        {
            if (string.IsNullOrEmpty(ruleId)) return Resources.TextResources.ue();
            bool useSwing = UseSwingTargetsForL2S2;
            if (ruleId == Resources.TextResources.DM()) return Resources.TextResources.ahz();
            if (ruleId == Resources.TextResources.iF()) return Resources.TextResources.aIA();
            if (ruleId == Resources.TextResources.@if()) return useSwing ? Resources.TextResources.aIB() : Resources.TextResources.aIa();
            if (ruleId == Resources.TextResources.Dq()) return useSwing ? Resources.TextResources.aIC() : Resources.TextResources.aIb();
            return ruleId;
        }

        /// <summary>
        /// Draws a 6 px dot centered on the point and a label starting 6 px to its right,
        /// vertically centered, on a dark backing padded 2 px on each side.
        /// </summary>
        private static void DrawTrajectoryMarker(Graphics g, int x, int y, Color color, string label)
        {
            using (var pathTrajectoryMarkerFillBrush = new SolidBrush(color))
                g.FillEllipse(pathTrajectoryMarkerFillBrush, x - 3, y - 3, 6, 6);

            using (var labelFont = new Font(Resources.TextResources.aD(), 7.5f, FontStyle.Bold))
            {
                SizeF textSize = g.MeasureString(label, labelFont);
                float labelX = x + 6;
                float labelY = y - textSize.Height / 2f;

                using (var bgBrush = new SolidBrush(Color.FromArgb(190, 4, 4, 10)))
                using (var textBrush = new SolidBrush(color))
                {
                    g.FillRectangle(bgBrush, labelX - 2, labelY - 1, textSize.Width + 4, textSize.Height + 2);
                    g.DrawString(label, labelFont, textBrush, labelX, labelY);
                }
            }
        }

        /// <summary>
        /// Draws a price label right-aligned to xRight with a 4 px gap and 3 px inner padding,
        /// vertically centered on y. Unlike DrawProfileLabel, it takes a screen y directly and does
        /// not skip non-positive prices.
        /// </summary>
        private static void DrawSwingVaLabel(Graphics g, string label, double price, Color color, int xRight, int y)
        {
            var text = $"{label} {price.ToString(Resources.TextResources.bQ())}";
            using (var font = new Font(Resources.TextResources.aD(), 7.5f, FontStyle.Bold))
            {
                var sz = g.MeasureString(text, font);
                float pad = 3;
                float x = xRight - sz.Width - pad * 2 - 4;
                var bgRect = new RectangleF(x, y - sz.Height / 2f - 1, sz.Width + pad * 2, sz.Height + 2);
                using (var bgBrush = new SolidBrush(Color.FromArgb(170, 12, 12, 12)))
                using (var textBrush = new SolidBrush(color))
                {
                    g.FillRectangle(bgBrush, bgRect);
                    g.DrawString(text, font, textBrush, bgRect.Left + pad, bgRect.Top + 1);
                }
            }
        }
    }
}
