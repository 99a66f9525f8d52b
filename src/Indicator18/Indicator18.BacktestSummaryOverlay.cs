/*
 * Draws trade annotations and summary overlays onto a chart with GDI+, and holds a few helpers for
 * shelf tracking. The static drawing helpers take a Graphics and pixel coordinates, and each call
 * creates and disposes its own fonts, pens and brushes. The backtest summary makes one pass over
 * the trade logs to tally counts and sums, builds label/value/colour rows, measures them to size a
 * panel, then centres and paints it. The ambient gradient reads cached regime probabilities and
 * the chart window's client rectangle. Shelf-life advancement chooses between footprint-bar arrays
 * and level arrays, and the host callbacks update an OrderFlowState's hit time and life during a
 * verdict walk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Defaults to true; while it is true, DrawAmbientTemperature returns before drawing
        /// anything.
        /// </summary>
        [InputParameter("OrderVane Suite enabled", 9998)]
        public bool OrderVaneSuiteEnabled = true;

        private static void DrawTradePriceLabel(Graphics g, string tag, double price, Color color, int xRight, int y)
        {
            // The label is the tag, a space and the price in the two-decimal format.
            string txt = tag + TextResources.Space() + price.ToString(TextResources.TwoDecimalFormat());
            using (Font f = new Font(TextResources.FontFamilyName(), 7.5f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(color))
            {
                SizeF sz = g.MeasureString(txt, f);
                // The label is right-aligned so that its text ends 4 px left of xRight, and its
                // bottom sits 1 px above y.
                float tx = xRight - sz.Width - 4;
                float ty = y - sz.Height - 1;
                // A translucent dark box, 2 px wider than the text on each side, is drawn under
                // the text so it stays readable over candles.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(160, 20, 20, 20))) g.FillRectangle(bg, tx - 2, ty, sz.Width + 4, sz.Height);
                g.DrawString(txt, f, b, tx, ty);
            }
        }
        private static void DrawBacktestSummaryOverlay(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, List<global::Model.TradeLog> trades)
        {
            // A null or empty list draws nothing, so later divisions by n always have n ≥ 1.
            if (trades == null || trades.Count == 0) return;
            int n = trades.Count;
            int wins = 0, losses = 0, flat = 0;
            int longN = 0, shortN = 0;
            int longWins = 0, shortWins = 0;
            int resWins = 0, resFlat = 0, resLosses = 0, confWins = 0, confLosses = 0;
            double totalPnl = 0, sumWin = 0, sumLoss = 0;
            double maxWin = double.MinValue, minPnl = double.MaxValue;
            int momN = 0, gateApproved = 0, flaggedN = 0, resProfitN = 0;
            foreach (var t in trades)
            {
                double pnl = t.GetPnl();
                bool isLong = string.Equals(t.GetSide(), TextResources.LongSideName(), StringComparison.OrdinalIgnoreCase);
                totalPnl += pnl;
                // Results inside ±0.5 count as flat rather than as wins or losses, so a trade at
                // +0.3 adds to totalPnl but not to wins.
                if (pnl > 0.5) { wins++; sumWin += pnl; if (pnl > maxWin) maxWin = pnl; }
                else if (pnl < -0.5) { losses++; sumLoss += -pnl; if (pnl < minPnl) minPnl = pnl; }
                else { flat++; }
                // Long/short win counts use a strict pnl > 0 test instead of the ±0.5 band, so a
                // +0.3 long counts as a long win but also as a flat trade.
                if (isLong) { longN++; if (pnl > 0) longWins++; }
                else { shortN++; if (pnl > 0) shortWins++; }
                // Any side value that does not match the long name case-insensitively, including
                // null, is counted as short.
                if (t.IsGateApproved()) gateApproved++;
                if (t.IsFlagged()) flaggedN++;
                if (t.GetKind() == global::Contracts.TradeKind.Reversal && pnl > 0.5) resProfitN++;
                switch (t.GetKind())
                {
                    case global::Contracts.TradeKind.Reversal: if (pnl > 0.5) resWins++; else if (pnl >= -0.5) resFlat++; else resLosses++; break;
                    // Confirmation trades use pnl ≥ 0, so a flat confirmation counts as a win
                    // here.
                    case global::Contracts.TradeKind.Confirmation: if (pnl >= 0) confWins++; else confLosses++; break;
                    // Momentum, breakout and continuation trades are only counted, whatever their
                    // result. Kinds not listed in this switch add to no per-kind counter.
                    case global::Contracts.TradeKind.Momentum: case global::Contracts.TradeKind.Breakout: case global::Contracts.TradeKind.Continuation: momN++; break;
                }
            }
            int confTotal = confWins + confLosses;
            double winRate = n > 0 ? (100.0 * wins / n) : 0;
            double avgPnl = n > 0 ? (totalPnl / n) : 0;
            double rr = sumLoss > 0 ? (sumWin / sumLoss) : (sumWin > 0 ? 999.99 : 0);
            if (maxWin == double.MinValue) maxWin = 0;
            if (minPnl == double.MaxValue) minPnl = 0;
            Color cTitle = Color.FromArgb(255, 120, 220, 255);
            Color cLabel = Color.FromArgb(255, 180, 180, 180);
            Color cValue = Color.FromArgb(255, 255, 255, 255);
            Color cWin = Color.FromArgb(255, 60, 230, 130);
            Color cLoss = Color.FromArgb(255, 255, 80, 90);
            Color cWarn = Color.FromArgb(255, 255, 220, 80);
            Color pnlColor = totalPnl >= 0 ? cWin : cLoss;
            var lines = new List<(string, string, Color)>();
            lines.Add((TextResources.TradesLabel(), n + TextResources.TradesLongPrefix() + longN + TextResources.TradesShortPrefix() + shortN + TextResources.TradesSuffix(), cValue));
            // Colour bands: 60 % or more is green, 50–60 % is yellow, and anything lower is red.
            lines.Add((TextResources.WinRateLabel(), winRate.ToString(TextResources.PercentFormat()) + TextResources.WinRateWinsPrefix() + wins + TextResources.WinRateLossesPrefix() + losses + TextResources.WinRateFlatPrefix() + flat + TextResources.WinRateSuffix(), winRate >= 60 ? cWin : winRate >= 50 ? cWarn : cLoss));
            // Only non-negative totals get an explicit plus prefix. Negative values carry the
            // minus sign produced by formatting.
            lines.Add((TextResources.TotalPnlLabel(), (totalPnl >= 0 ? TextResources.PlusSign() : TextResources.DefaultSymbolName()) + totalPnl.ToString(TextResources.OneDecimalFormat()) + TextResources.PnlSuffix(), pnlColor));
            lines.Add((TextResources.AvgPnlLabel(), (avgPnl >= 0 ? TextResources.PlusSign() : TextResources.DefaultSymbolName()) + avgPnl.ToString(TextResources.TwoDecimalFormat()) + TextResources.PnlSuffix(), avgPnl >= 0 ? cWin : cLoss));
            // Any ratio of at least 999 prints the infinity text. Colour: 1.5 or more is green, 1
            // up to 1.5 is yellow, and below 1 is red.
            lines.Add((TextResources.RiskRewardLabel(), (rr >= 999 ? TextResources.InfinityText() : rr.ToString(TextResources.TwoDecimalFormat())), rr >= 1.5 ? cWin : rr >= 1 ? cWarn : cLoss));
            lines.Add((TextResources.BestWorstLabel(), TextResources.PlusSign() + maxWin.ToString(TextResources.OneDecimalFormat()) + TextResources.BestWorstSeparator() + minPnl.ToString(TextResources.OneDecimalFormat()) + TextResources.PnlSuffix(), cValue));
            lines.Add((TextResources.TypeBreakdownLabel(),
                TextResources.OtherPrefix() + momN + TextResources.ReversalWinsPrefix() + resWins + TextResources.ReversalFlatPrefix() + resFlat + TextResources.ConfirmWinsPrefix() + confWins, cWin));
            lines.Add((TextResources.LossBreakdownLabel(),
                TextResources.ReversalLossesPrefix() + resLosses + TextResources.ConfirmLossesPrefix() + confLosses, resLosses + confLosses > 0 ? cLoss : cValue));
            double gatePct = n > 0 ? (100.0 * gateApproved / n) : 0.0;
            // All trades approved gives green, none approved gives red, and a mix gives yellow.
            // The same three cases choose the gate text and the rejection suffix below.
            Color gateColor = gateApproved == n ? cWin : gateApproved == 0 ? cLoss : cWarn;
            string gateText = gateApproved == n ? TextResources.GateAllText() : gateApproved == 0 ? TextResources.GateNoneText() : TextResources.GatePartialText();
            // In the mixed case the suffix shows the rejected count, n − gateApproved. For
            // example, 7 approved of 10 shows 3 rejected.
            string gateRejBreak = gateApproved == n ? TextResources.DefaultSymbolName() : gateApproved == 0 ? TextResources.RejectedAllText() : TextResources.RejectedPrefix() + (n - gateApproved) + TextResources.RejectedSuffix();
            lines.Add((TextResources.GateLabel(), gateText + TextResources.Space() + gateApproved + TextResources.Slash() + n + TextResources.PercentOpen() + gatePct.ToString(TextResources.OneDecimalFormat()) + TextResources.PercentClose() + gateRejBreak, gateColor));
            // The flagged row shows flagged trades over gate-approved trades, not over all trades.
            // It and the next row are added only when their count is non-zero, so the panel height
            // varies.
            if (flaggedN > 0) lines.Add((TextResources.FlaggedLabel(), flaggedN + TextResources.Slash() + gateApproved + TextResources.FlaggedSuffix(), cWarn));
            if (resProfitN > 0) lines.Add((TextResources.ReversalWarningLabel(), resProfitN + TextResources.ReversalWarningSuffix(), cLoss));
            string title = TextResources.SummaryTitle();
            int padX = 12;
            int pad = 10;
            int lineH = 18;
            // One extra row is reserved for the title.
            int lineCount = lines.Count + 1;
            int gap = 10;
            using (Font fTitle = new Font(TextResources.FontFamilyName(), 9.5f, FontStyle.Bold))
            using (Font fMono = new Font(TextResources.FontFamilyName(), 9.0f, FontStyle.Regular))
            {
                float maxLabel = 0, maxValue = 0;
                // Labels are measured in the regular font and values in the bold font, the same
                // fonts used to draw them. This keeps the value column aligned at the widest label
                // plus the gap.
                foreach (var (l, v, _) in lines)
                {
                    SizeF szL = g.MeasureString(l, fMono);
                    SizeF szV = g.MeasureString(v, fTitle);
                    if (szL.Width > maxLabel) maxLabel = szL.Width;
                    if (szV.Width > maxValue) maxValue = szV.Width;
                }
                SizeF titleSz = g.MeasureString(title, fTitle);
                float totalW = maxLabel + gap + maxValue;
                float boxW = Math.Max(totalW, titleSz.Width);
                // The width is the wider of the two-column content and the title, plus 12 px
                // padding on each side and 4 px slack. Height example: 9 rows give lineCount 10,
                // so h = 20 + 180 = 200.
                int w = (int)Math.Ceiling(boxW) + padX * 2 + 4;
                int h = pad * 2 + lineH * lineCount;
                // v2.13.5 HF-05: horizontally center the backtest summary overlay window.
                int winW = chartWindow != null ? chartWindow.ClientRectangle.Width : 800;
                // Example: an 800 px window and a 300 px panel give x = 250. A panel wider than
                // the window minus 16 px is pinned 8 px from the left rather than going
                // off-screen. A null chart window is treated as 800 px wide.
                int x = Math.Max(8, (winW - w) / 2);
                int y = 14;
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(210, 15, 15, 15)))
                    g.FillRectangle(bg, x, y, w, h);
                using (Pen border = new Pen(Color.FromArgb(255, 80, 200, 255), 1.2f))
                    g.DrawRectangle(border, x, y, w, h);
                float tx = x + padX;
                float ty = y + pad;
                using (SolidBrush br = new SolidBrush(cTitle)) g.DrawString(title, fTitle, br, tx, ty);
                ty += lineH;
                // Each value starts at the same x, just past the widest label, so the values form
                // a column.
                float valueX = tx + maxLabel + gap;
                foreach (var (l, v, col) in lines)
                {
                    using (SolidBrush lb = new SolidBrush(cLabel)) g.DrawString(l, fMono, lb, tx, ty);
                    using (SolidBrush vb = new SolidBrush(col)) g.DrawString(v, fTitle, vb, valueX, ty);
                    ty += lineH;
                }
            }
        }
        private static void DrawDirectionTriangle(Graphics g, int x, int y, Color color, bool isBuy)
        {
            // A buy draws an upward triangle with its apex 8 px above y, and a sell draws a
            // downward one. The base is pulled 1 px toward the apex, so each triangle spans 15 px
            // vertically.
            Point[] tri = isBuy
                ? new[] { new Point(x, y - 8), new Point(x - 8, y + 8 - 1), new Point(x + 8, y + 8 - 1) }
                : new[] { new Point(x, y + 8), new Point(x - 8, y - 8 + 1), new Point(x + 8, y - 8 + 1) };
            using (SolidBrush fill = new SolidBrush(color)) g.FillPolygon(fill, tri);
            // The white outline is drawn after the fill so the edge stays visible on dark and on
            // coloured backgrounds.
            using (Pen outline = new Pen(Color.FromArgb(255, 255, 255, 255), 1.5f)) g.DrawPolygon(outline, tri);
        }
        private static void DrawExitMarker(Graphics g, int x, int y, Color color, string exitTag)
        {
            // Tags are compared with string equality. A null or unrecognised tag falls through to
            // the square in the final branch.
            if (exitTag == TextResources.ExitTagTarget()) // target — X cross.
            {
                // A wider white stroke is drawn first and the coloured stroke over it, leaving a
                // white halo around the cross.
                using (Pen halo = new Pen(Color.White, 4.2f))
                {
                    halo.StartCap = LineCap.Round; halo.EndCap = LineCap.Round;
                    g.DrawLine(halo, x - 6, y - 6, x + 6, y + 6);
                    g.DrawLine(halo, x - 6, y + 6, x + 6, y - 6);
                }
                using (Pen p = new Pen(color, 2.4f))
                {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                    g.DrawLine(p, x - 6, y - 6, x + 6, y + 6);
                    g.DrawLine(p, x - 6, y + 6, x + 6, y - 6);
                }
            }
            else if (exitTag == TextResources.ExitTagProtective()) // protective — filled circle + checkmark.
            {
                using (Pen white = new Pen(Color.White, 1.8f))
                using (SolidBrush fill = new SolidBrush(color))
                {
                    g.FillEllipse(fill, x - 6, y - 6, 12, 12);
                    g.DrawEllipse(white, x - 6, y - 6, 12, 12);
                }
                using (Pen ckP = new Pen(Color.White, 1.8f))
                {
                    ckP.StartCap = LineCap.Round; ckP.EndCap = LineCap.Round;
                    // Two short segments form a check mark inside the 12 px circle, meeting at (x
                    // − 1, y + 3).
                    g.DrawLine(ckP, x - 3, y + 1, x - 1, y + 3);
                    g.DrawLine(ckP, x - 1, y + 3, x + 3, y - 2);
                }
            }
            else if (exitTag == TextResources.ExitTagMaxHold()) // max-hold — double horizontal bar (pause-like).
            {
                // The same halo-then-colour layering as the target cross, applied to two bars 4 px
                // apart.
                using (Pen halo = new Pen(Color.White, 3.6f))
                {
                    g.DrawLine(halo, x - 6, y - 2, x + 6, y - 2);
                    g.DrawLine(halo, x - 6, y + 2, x + 6, y + 2);
                }
                using (Pen p = new Pen(color, 2.0f))
                {
                    g.DrawLine(p, x - 6, y - 2, x + 6, y - 2);
                    g.DrawLine(p, x - 6, y + 2, x + 6, y + 2);
                }
            }
            else if (exitTag == TextResources.ExitTagReversal()) // reversal exit — diamond.
            {
                // The top and bottom points sit one pixel further out than the side points, so the
                // diamond is 14 px tall and 12 px wide.
                Point[] diamond = { new Point(x, y - 6 - 1), new Point(x + 6, y), new Point(x, y + 6 + 1), new Point(x - 6, y) };
                using (SolidBrush fill = new SolidBrush(color)) g.FillPolygon(fill, diamond);
                using (Pen outline = new Pen(Color.White, 1.5f)) g.DrawPolygon(outline, diamond);
            }
            else // stop loss and anything else — filled square.
            {
                using (SolidBrush fill = new SolidBrush(color)) g.FillRectangle(fill, x - 6, y - 6, 12, 12);
                using (Pen outline = new Pen(Color.White, 1.5f)) g.DrawRectangle(outline, x - 6, y - 6, 12, 12);
            }
        }
        private static void DrawPnlBadge(Graphics g, string text, Color bgColor, int x, int y)
        {
            using (Font f = new Font(TextResources.FontFamilyName(), 7.5f, FontStyle.Bold))
            {
                SizeF sz = g.MeasureString(text, f);
                // y is the vertical centre of the badge and x is the left edge of the text. The
                // box extends 2 px left, 2 px right and 1 px above and below.
                float top = y - (sz.Height / 2f);
                // Only the RGB of bgColor is used; the alpha is fixed at 220. The text is
                // near-black, so light background colours read best.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(220, bgColor.R, bgColor.G, bgColor.B)))
                    g.FillRectangle(bg, x - 2, top - 1, sz.Width + 4, sz.Height + 2);
                using (Pen border = new Pen(Color.White, 0.8f))
                    g.DrawRectangle(border, x - 2, top - 1, sz.Width + 4, sz.Height + 2);
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(255, 15, 15, 15)))
                    g.DrawString(text, f, textBrush, x, top);
            }
        }
        private static void DrawDirectionLabel(Graphics g, string text, Color dirColor, int x, int y)
        {
            using (Font f = new Font(TextResources.FontFamilyName(), 7.5f, FontStyle.Bold))
            {
                SizeF sz = g.MeasureString(text, f);
                float top = y - (sz.Height / 2f);
                // Unlike the PnL badge, this label puts coloured text on a fixed dark box and
                // draws no border.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(210, 10, 10, 10)))
                    g.FillRectangle(bg, x - 2, top - 1, sz.Width + 4, sz.Height + 2);
                using (SolidBrush textBrush = new SolidBrush(dirColor))
                    g.DrawString(text, f, textBrush, x, top);
            }
        }
        private static bool ShouldHoldForT2(global::App.Planning.IndicatorState bar, int direction)
        {
            if (bar == null) return false;
            // A bar with no range, or with a negative range, returns false. This also avoids
            // dividing by zero below.
            double range = bar.High - bar.Low;
            if (range <= 0) return false;
            // Where the close sits within the bar: 0 at the low and 1 at the high. Example: low
            // 100, high 110, close 107 gives 0.7.
            double imbalance = (bar.Close - bar.Low) / range;
            double delta = bar.Delta;
            double cvd = bar.Cvd;
            // A long holds when the close is in the top 40 % and delta exceeds cvd. Any
            // non-positive direction is treated as short, which needs the close at or below
            // IcebergIntervalCvThreshold and cvd above delta.
            if (direction > 0) return imbalance >= 0.6 && delta > cvd; else return imbalance <= IcebergIntervalCvThreshold && cvd > delta;
        }
        private void DrawForceTrustRing(Graphics g, global::App.Planning.IndicatorState s, int cx, int cy, int arrowSize)
        {
            double[] values = { s.EffForce, s.DisbForce, s.TurqForce, s.TrustForce, s.UnnamedForce };
            double maxAbs = 0.0;
            // Despite its name, maxAbs is the sum of the five absolute values. The ring is skipped
            // when that total is under 0.05.
            for (int i = 0; i < values.Length; i++) maxAbs += Math.Abs(values[i]);
            if (maxAbs < 0.05) return; // below visible threshold
            int radius = arrowSize + 8;
            // Each of the five forces owns a 72° slot. Starting at −90° puts slot 0 at the top,
            // because GDI+ measures angles clockwise from the positive x axis. The 4° gap leaves a
            // 68° arc per slot.
            float sweepTotal = 360f / values.Length;
            float gap = 4f; // intrinsic angular gap between slots
            for (int i = 0; i < values.Length; i++)
            {
                double v = values[i];
                // Forces below 0.01 in magnitude leave their slot empty. The other slots keep
                // their fixed positions.
                if (Math.Abs(v) < 0.01) continue;
                float start = i * sweepTotal - 90f + gap / 2f;
                float sweep = sweepTotal - gap;
                // Stroke width is three times the magnitude, clamped to 1.2–4 px. For example, 0.5
                // gives 1.5 px.
                float width = Math.Max(1.2f, Math.Min(4f, (float)(Math.Abs(v) * 3)));
                // Positive values are brighter and negative ones fainter. For example, +0.5 gives
                // alpha 200, while −0.5 gives alpha 120 and the slot colour darkened to 40 %.
                int alpha = v > 0 ? Math.Min(220, (int)(100 + Math.Abs(v) * 200))
                                  : Math.Min(160, (int)(60 + Math.Abs(v) * 120));
                // ForceColors is indexed by slot, so it needs at least five entries in the same
                // order as the values array.
                Color fc = ForceColors[i];
                Color c = v > 0 ? Color.FromArgb(alpha, fc.R, fc.G, fc.B)
                                : Color.FromArgb(alpha, (int)(fc.R * 0.4), (int)(fc.G * 0.4), (int)(fc.B * 0.4));
                using (Pen p = new Pen(c, width))
                {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                    g.DrawArc(p, cx - radius, cy - radius, radius * 2, radius * 2, start, sweep);
                }
            }
        }
        /// <summary>Full-height ambient temperature gradient: pNormal=neutral, stress=orange, crisis=red. Gradient fades in from the window edges.</summary>
        private void DrawAmbientTemperature(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, global::Model.StrategyContext renderSnapshot)
        {
            // v3.15.16: when OrderVane Suite host is collapsing this indicator into its 10-canvas, skip drawing entirely.
            if (OrderVaneSuiteEnabled) return;
            // The latest state is only checked for null here. The colours come from the cached
            // probabilities, not from the state.
            global::App.Planning.IndicatorState s = renderSnapshot != null ? renderSnapshot.LatestState : null;
            if (s == null) return;
            // Read HMM probabilities from the cached last-known values; if zero, fall back to flat baseline.
            double pNormal = _lastHmmPNormal;
            double pStress = _lastHmmPStress;
            double pCrisis = _lastHmmPCrisis;
            bool allZero = pNormal + pStress + pCrisis < 0.01;
            // The fallback split is 0.7 / 0.2 / 0.1. With it, heat = 0.15 + 0.12 + 0.085 = 0.355.
            if (allZero) { pNormal = 0.7; pStress = 0.2; pCrisis = 0.1; }
            double heat = Math.Min(1.0, 0.15 + pStress * 0.6 + pCrisis * 0.85);
            var rect = chartWindow.ClientRectangle;
            int barH = rect.Height;
            // The fade width grows with window width and heat, clamped to 6–40 px. For example,
            // 1000 px at heat 0.355 gives 17 px.
            int fadeW = Math.Max(6, Math.Min(40, (int)(rect.Width * 0.02 * heat * 2.5)));
            // Hot fraction = pStress + pCrisis, weighted toward crisis red.
            double hotWeight = pStress + pCrisis > 0.05 ? Math.Min(1.0, pCrisis / Math.Max(0.01, pStress + pCrisis)) : 0.0;
            // Despite its name, this is the share of stress and crisis in the total. Under 0.2 the
            // gradient is a fixed blue.
            double normality = Math.Min(1.0, (pStress + pCrisis) / Math.Max(0.01, pNormal + pStress + pCrisis));
            int R, G, B;
            if (normality < 0.2)
            {
                R = 60;
                G = 120;
                B = 200;
            }
            else
            {
                // Example with the fallback split: the share is 0.3, so this branch runs.
                // hotWeight is 1/3, giving R = 229, G = 127 and B = 0. The alpha from heat 0.355
                // is 21.
                R = (int)(255 * Math.Min(1.0, 0.85 + hotWeight * 0.15));
                G = (int)(255 * Math.Max(0.0, 0.75 * (1 - hotWeight)));
                B = 0;
            }
            int alpha = (int)(60 * heat);
            Color peakColor = Color.FromArgb(alpha, R, G, B);
            Color edgeColor = Color.FromArgb(0, R, G, B);
            // Left fade: left-edge full alpha -> inside edge transparent.
            using (LinearGradientBrush leftBrush = new LinearGradientBrush(
                new Rectangle(rect.Left, rect.Top, fadeW + 1, barH), peakColor, edgeColor, LinearGradientMode.Horizontal))
                g.FillRectangle(leftBrush, rect.Left, rect.Top, fadeW, barH);
            // Right fade: inside edge transparent -> right-edge full alpha.
            using (LinearGradientBrush rightBrush = new LinearGradientBrush(
                new Rectangle(rect.Right - fadeW - 1, rect.Top, fadeW + 1, barH), edgeColor, peakColor, LinearGradientMode.Horizontal))
                g.FillRectangle(rightBrush, rect.Right - fadeW, rect.Top, fadeW, barH);
        }
        // Footprint-bar lookup for shelf lives; while it is not filled, lives run on the level arrays.
        private bool footprintActive;
        /// <summary>
        /// Number of valid entries in the three footprint arrays. It is passed with them as their
        /// usable length.
        /// </summary>
        private int _vsLkCount;
        private long[] footprintTimes;
        private double[] footprintLows, footprintHighs;

        private void VsAdvanceLife(double price, long fromTk, double tol, LevelLifeState st)
        {
            // The footprint arrays are used only when they are marked active and hold at least two
            // bars. Otherwise the life is advanced on the level arrays.
            if (footprintActive && _vsLkCount > 1) AdvanceLevelLifeOn(footprintTimes, footprintLows, footprintHighs, _vsLkCount, price, fromTk, true, tol, st);
            else AdvanceLevelLife(price, fromTk, true, tol, st);
        }

        // SignalTracker callbacks for a shelf's verdict walk. A touch stamps the hit time, so the life
        // window drifts to the latest post-hit bar; a held test restarts the life scan from there,
        // while a break keeps the life ending at its last interaction.
        void global::Contracts.IIndicatorHost.OnTouch(global::Contracts.SignalTracker tracker, int index)
        {
            // Trackers that are not OrderFlowState are ignored. The hit time is copied from the
            // tracker's LastTime at this touch.
            if (tracker is OrderFlowState lf) lf.LastHitTicks = tracker.LastTime;
        }

        void global::Contracts.IIndicatorHost.OnClose(global::Contracts.SignalTracker tracker, int index, bool held)
        {
            // Nothing is changed when held is false, so a broken test leaves LastTouch as it was.
            if (held && tracker is OrderFlowState lf) lf.LastTouch = new LevelLifeState();
        }

        // Reset already clears the per-test stats; the shelf's hit time and life carry over to the next test.
        void global::Contracts.IIndicatorHost.OnReset(global::Contracts.SignalTracker tracker) { }
    }
}
