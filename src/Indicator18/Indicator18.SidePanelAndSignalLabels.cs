/*
 * Paints chart overlays for the indicator and supplies the geometry that keeps signal marks apart.
 * DrawCurrentBarHighlight fills each history bar's open-to-close body. DrawChartSidePanel builds a
 * one-line status strip from a market analyzer report, an adaptive threshold estimate, server
 * state and suite tier, then draws it in a row granted by OvHudClaimRow. Both draw methods return
 * quietly when their toggle is off, on null arguments, or when an exception is thrown. The
 * remaining helpers pick badge colours from snapshot state, decide which marks a snapshot gets,
 * and compute label, arrow, X and line rectangles so DoesStrongFailureLabelCollide and
 * ClampSignalLabelYToChart can test and move labels against the same shapes that get drawn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// In this file these values serve as colour channels and alpha bases (180 and 120), as the
        /// grey of the label background (18), and as the pixel gap between a signal and its base
        /// label position (16).
        /// </summary>
        internal const int SpringMaxRecoverySec = 180, TAPE_ROLL_CAP = 120, TG_TRAIL_N = 18, RP_VK_SHIFT = 16;
        /// <summary>
        /// Data age in seconds under which the box segment reports the active mode.
        /// </summary>
        internal const double ModeInactiveThreshold = 0.6;
        [InputParameter("Current bar highlight", 2631)] public bool ShowCurrentBarHighlight = true;
        /// <summary>
        /// The draw code clamps this to 10–200 again, so an out-of-range stored value still
        /// renders.
        /// </summary>
        [InputParameter("Current bar highlight alpha", 2632, 10, 200, 1, 0)] public int CurrentBarHighlightAlpha = 60;
        [InputParameter("Chart side panel", 2633)] public bool ShowChartSidePanel;
        /// <summary>
        /// Clamped again to 0–200 px when the strip is positioned.
        /// </summary>
        [InputParameter("Chart side panel offset px", 2634, 0, 200, 1, 0)] public int ChartSidePanelOffsetPx = 10;
        /// <summary>
        /// Half-height of the virtual box in ticks; clamped again to 5–100 before use.
        /// </summary>
        [InputParameter("Chart side panel box ticks", 2635, 5, 100, 1, 0)] public int ChartSidePanelVirtualBoxTicks = 20;
        /// <summary>
        /// These box settings go straight into MarketAnalyzer.BuildReport as thresholds, most of
        /// them cast to double.
        /// </summary>
        [InputParameter("Box absorption min aggressor volume", 2636, 1, 100000, 1, 0)] public int BoxAbsorptionMinAggressorVol = 50;
        [InputParameter("Box absorption max range ticks", 2637, 1, 100, 1, 0)] public int BoxAbsorptionMaxRangeTicks = 3;
        [InputParameter("Box absorption window sec", 2638, 1, 3600, 1, 0)] public int BoxAbsorptionWindowSec = 60;
        [InputParameter("Box iceberg min refill count", 2639, 1, 100, 1, 0)] public int BoxIcebergMinRefillCount = 3;
        [InputParameter("Box iceberg min trade size", 2640, 1, 100000, 1, 0)] public int BoxIcebergMinTradeSize = 30;
        [InputParameter("Box iceberg max span sec", 2641, 1, 3600, 1, 0)] public int BoxIcebergMaxSpanSec = 60;
        [InputParameter("Box force measure interval ms", 2642, 100, 60000, 100, 0)] public int BoxForceMeasureIntervalMs = 1000;
        /// <summary>
        /// When on, the strip gains a segment with the server event count and diagnostics.
        /// </summary>
        [InputParameter("Server mode", 2643)] public bool ServerModeEnabled;
        /// <summary>
        /// These three toggles are read by the arrow and failure-X decision helpers further down.
        /// </summary>
        [InputParameter("Show arrows", 2644)] public bool ShowArrows = true;
        [InputParameter("Show failure X", 2645)] public bool ShowFailureX = true;
        [InputParameter("Show only executed trades", 2646)] public bool ShowOnlyExecutedTrades;

        // ============================================================
        //  DrawCurrentBarHighlight — paint a fill over each bar body: green for up
        //  bars, red for down bars, a neutral blue otherwise. Alpha is configurable;
        //  the fill width is a clamped percent of the chart's bar width.
        //
        //  When ShowFootprintProfile is on and the bar width is large enough to host
        //  a side profile, the fill is narrowed to the body region that remains
        //  beside the profile.
        // ============================================================
        public void DrawCurrentBarHighlight(Graphics g, IChartWindow chartWindow)
        {
            if (!this.ShowCurrentBarHighlight) return;
            if (g == null || chartWindow == null) return;
            try
            {
                var history = this.HistoricalData;
                if (history == null || history.Count == 0) return;
                int cnt = history.Count;

                // ---- Resolve geometry. Narrow to the body region when the profile is rendered. ----
                float fullBarWidth = 8f;
                // BarsWidth is read inside its own guard. If it cannot be read, or is under 2 px,
                // the width falls back to 8 px.
                try { if (this.CurrentChart != null) fullBarWidth = this.CurrentChart.BarsWidth; } catch { }
                if (fullBarWidth < 2f) fullBarWidth = 8f;

                // Example: a bar 10 px wide at 50 % gives 5 px. A setting of 10 % is raised to 20
                // %, giving 2 px, which the 4 px floor then lifts to 4.
                int renderPct = Math.Max(20, Math.Min(100, this.FootprintRenderWidthPercent));
                float renderWidth = Math.Max(4f, fullBarWidth * renderPct / 100f);

                // The profile only counts when bars are at least 30 px wide. Narrower bars keep
                // the full-width body at any setting.
                bool footprintWillRender = this.ShowFootprintProfile && fullBarWidth >= 30f;
                float profileWidth = 0f;
                float renderBarWidth = fullBarWidth;
                float bodyWidth = renderWidth;
                if (footprintWillRender)
                {
                    // Example: a bar 40 px wide with a 25 % profile gives a 10 px profile and 30
                    // px left for the body. At 50 % render the body is 15 px wide.
                    int profilePct = Math.Max(10, Math.Min(50, this.FootprintProfileWidthPct));
                    profileWidth = Math.Max(8f, fullBarWidth * profilePct / 100f);
                    renderBarWidth = fullBarWidth - profileWidth;
                    bodyWidth = Math.Max(4f, renderBarWidth * renderPct / 100f);
                }

                // Values above 200 are capped, so the fill never becomes fully opaque.
                int alpha = Math.Max(10, Math.Min(200, this.CurrentBarHighlightAlpha));
                var rect = chartWindow.ClientRectangle;

                var fillGreen = Color.FromArgb(alpha, 80, 220, 120);
                var fillRed = Color.FromArgb(alpha, 240, 100, TAPE_ROLL_CAP);
                var fillNeutral = Color.FromArgb(alpha, 130, 200, 240);

                // The three brushes are created once per paint and shared by every bar.
                using (var brushG = new SolidBrush(fillGreen))
                using (var brushR = new SolidBrush(fillRed))
                using (var brushN = new SolidBrush(fillNeutral))
                {
                    // Every history bar is visited. Bars outside the client area are skipped by
                    // the x test below, not by index.
                    for (int i = 0; i < cnt; i++)
                    {
                        HistoryItemBar b = null;
                        // A bar that cannot be read or is not a HistoryItemBar is skipped and the
                        // loop continues.
                        try { b = history[i, SeekOriginHistory.Begin] as HistoryItemBar; } catch { continue; }
                        if (b == null) continue;

                        double xLeft;
                        try { xLeft = chartWindow.CoordinatesConverter.GetChartX(b.TimeLeft); }
                        catch { continue; }

                        float effWidth;
                        float barLeft;
                        if (footprintWillRender)
                        {
                            effWidth = bodyWidth;
                            // The body is centred in the span that starts at xLeft and is
                            // renderBarWidth wide, so the profile occupies the part to its right.
                            // In the 40 px example the body starts 7.5 px from xLeft.
                            barLeft = (float)xLeft + (renderBarWidth - effWidth) / 2f;
                        }
                        else
                        {
                            effWidth = renderWidth;
                            barLeft = (float)xLeft + (fullBarWidth - effWidth) / 2f;
                        }

                        // Skips bars lying wholly left or right of the client rectangle.
                        if (barLeft + effWidth < rect.Left) continue;
                        if (barLeft > rect.Right) continue;

                        double yOpen, yClose;
                        try
                        {
                            yOpen = chartWindow.CoordinatesConverter.GetChartY(b.Open);
                            yClose = chartWindow.CoordinatesConverter.GetChartY(b.Close);
                        }
                        catch { continue; }

                        // Screen y grows downward, so the smaller y is the visual top of the body
                        // whatever the bar's direction.
                        float top = (float)Math.Min(yOpen, yClose);
                        float hh = (float)Math.Abs(yClose - yOpen);
                        // A bar whose open equals its close still gets a 1 px strip.
                        if (hh < 1f) hh = 1f;

                        // Up bars take green, down bars red, and bars with open equal to close the
                        // neutral brush.
                        SolidBrush chosen = b.Close > b.Open ? brushG
                                          : (b.Close < b.Open ? brushR : brushN);
                        g.FillRectangle(chosen, barLeft, top, effWidth, hh);
                    }
                }
            }
            catch { /* drawing is best-effort */ }
        }

        // ============================================================
        //  DrawChartSidePanel — draw a one-line status strip near the top of the chart,
        //  centered horizontally, in a row claimed from the shared HUD layout.
        //
        //  Segments (each only when its module is active):
        //    box zones        virtual box size, buy count, sell count, data mode / age
        //    dominant side    macro line for the side that leads by more than one
        //    adaptive thr     current threshold and sample count
        //    server link      event count and diagnostics
        //    suite            tier badge
        // ============================================================
        public void DrawChartSidePanel(Graphics g, IChartWindow chartWindow)
        {
            if (!this.ShowChartSidePanel) return;
            if (g == null || chartWindow == null) return;
            try
            {
                var rect = chartWindow.ClientRectangle;
                // Client areas under 200×100 px get no strip.
                if (rect.Width < 200 || rect.Height < 100) return;

                // Last price anchors the virtual box. Read once per frame.
                double last = 0;
                try { last = this.Symbol?.Last ?? 0; } catch { }
                // If neither the last price nor the fallback close is positive, nothing is drawn,
                // because the box limits would be meaningless.
                if (last <= 0)
                {
                    try
                    {
                        // Fall back to a history bar's close when no last price is available.
                        var b0 = this.HistoricalData?[0, SeekOriginHistory.Begin] as HistoryItemBar;
                        if (b0 != null) last = b0.Close;
                    }
                    catch { }
                }
                if (last <= 0) return;

                double tickPx = 0.01;
                try { tickPx = this.Symbol?.TickSize ?? 0.01; } catch { }
                // A missing or non-positive tick size falls back to 0.01.
                if (tickPx <= 0) tickPx = 0.01;

                int virtTicks = Math.Max(5, Math.Min(100, this.ChartSidePanelVirtualBoxTicks));
                // Example: last 100, 20 ticks, tick 0.25 gives a box from 95 to 105.
                double pTop = last + virtTicks * tickPx;
                double pBot = last - virtTicks * tickPx;
                string sym = this.Symbol?.Name ?? TextResources.DefaultSymbolName();
                // An empty symbol name stops the strip, since the lookups below are keyed by it.
                if (string.IsNullOrEmpty(sym)) return;

                // ---- Read box counts ----
                bool boxOn = IsModuleActive(true, global::Trading.ComponentRegistry.ComponentRule.Level6);
                global::App.Planning.MarketAnalyzer.AnalysisReport box = null;
                int buyCnt = 0, sellCnt = 0;
                if (boxOn)
                {
                    // The report is built for the box limits with fixed arguments 480 and 5 plus
                    // the box settings. Its scores are rounded into the buy and sell counts.
                    box = global::App.Planning.MarketAnalyzer.BuildReport(
                        sym, pTop, pBot, 480, tickPx,
                        5,
                        (double)this.BoxAbsorptionMinAggressorVol,
                        (double)this.BoxAbsorptionMaxRangeTicks,
                        this.BoxAbsorptionWindowSec,
                        this.BoxIcebergMinRefillCount,
                        (double)this.BoxIcebergMinTradeSize,
                        (double)this.BoxIcebergMaxSpanSec,
                        this.BoxForceMeasureIntervalMs);
                    buyCnt = (int)Math.Round(box.BuyScore);
                    sellCnt = (int)Math.Round(box.SellScore);
                }

                // ---- Read adaptive threshold ----
                double adaptTheta = 0;
                int adaptN = 0;
                bool adaptFull = false;
                if (IsModuleActive(this.BTAdaptiveThresholdEnabled, global::Trading.ComponentRegistry.ComponentRule.Level0))
                {
                    try
                    {
                        // Item1 is the threshold, Item3's length is the sample count, and an Item2
                        // status starting with the full-status literal marks the estimate as full.
                        var rr = global::Trading.HistoricalEstimator.GetCachedEstimate(sym, this.BTAdaptiveLookbackDays, this.BTAdaptiveFactor, this.BTAdaptivePercentile);
                        adaptTheta = rr.Item1;
                        adaptN = rr.Item3?.Length ?? 0;
                        adaptFull = rr.Item2 != null && rr.Item2.StartsWith(TextResources.BuildFullStatusLiteral());
                        // With no threshold cached yet, a background computation is started. This
                        // frame then shows the fallback segment.
                        if (adaptTheta <= 0)
                            this.KickAdaptiveBackgroundCompute(sym);
                    }
                    catch { }
                }

                // One side must lead by at least two to count as active. Buy 5 against sell 4
                // activates neither; buy 6 against sell 4 activates buy.
                bool buyActive = buyCnt > sellCnt + 1;
                bool sellActive = sellCnt > buyCnt + 1;

                Color buyTextActive;
                Color sellTextActive;
                if (buyActive)
                {
                    // Alpha rises by 6 per count: 10 gives 190, and from 21 (130+126=256) it is
                    // held at 255. The losing side is drawn dimmer.
                    buyTextActive = Color.FromArgb(Math.Min(255, 130 + buyCnt * 6), 80, 230, 120);
                    sellTextActive = Color.FromArgb(140, 200, 130, 130);
                }
                else if (sellActive)
                {
                    buyTextActive = Color.FromArgb(140, 130, 200, 130);
                    sellTextActive = Color.FromArgb(Math.Min(255, 130 + sellCnt * 6), 240, 100, TAPE_ROLL_CAP);
                }
                else
                {
                    buyTextActive = Color.FromArgb(200, 150, 220, 170);
                    sellTextActive = Color.FromArgb(200, 220, 150, 160);
                }

                // ---- Macro line for the dominant side ----
                Color momentumTextColor = Color.FromArgb(240, 200, 220, 240);
                Color armingScanTextColor = momentumTextColor;
                // Stays this resource value when neither side leads. The row is only added later
                // if the string is non-empty.
                string armingScanLine = TextResources.DefaultSymbolName();
                if (buyActive)
                {
                    armingScanLine = TextResources.BuildArmingScanMacroPrefix();
                    // Alpha is 180 plus 4 per count, capped at 255 from a count of 19 up.
                    armingScanTextColor = Color.FromArgb(Math.Min(255, SpringMaxRecoverySec + buyCnt * 4), 80, 240, 130);
                }
                else if (sellActive)
                {
                    armingScanLine = TextResources.BuildReleaseMacroPrefix();
                    armingScanTextColor = Color.FromArgb(Math.Min(255, SpringMaxRecoverySec + sellCnt * 4), 240, 100, TAPE_ROLL_CAP);
                }

                using (var fBase = new Font(TextResources.BuildUiSansFontFamily(), 8.5f, FontStyle.Regular))
                using (var fEmph = new Font(TextResources.BuildUiSansFontFamily(), 8.5f, FontStyle.Bold))
                {
                    // Each entry is a coloured segment of the same line, drawn left to right. None
                    // of them is a separate line.
                    var rows = new List<(string Text, Color Color)>();

                    if (boxOn && box != null)
                    {
                        string r1 = TextResources.BuildBoxZoneRangePrefix() + virtTicks + TextResources.BuildImbUtilHdr();
                        string r2Hdr;
                        if (!buyActive)
                        {
                            r2Hdr = TextResources.BuildBoxBuyZonePrefix() + buyCnt;
                        }
                        else
                        {
                            r2Hdr = TextResources.BuildBoxBuyZoneHotPrefix() + buyCnt + TextResources.BuildCounterHotSuffix();
                        }

                        string sellHdr;
                        if (!sellActive)
                        {
                            sellHdr = TextResources.BuildBoxSellZonePrefix() + sellCnt;
                        }
                        else
                        {
                            sellHdr = TextResources.BuildBoxSellZoneHotPrefix() + sellCnt + TextResources.BuildCounterHotSuffix();
                        }

                        string r3Hdr;
                        Color modeColor;
                        bool hasCounts = buyCnt > 0 || sellCnt > 0;

                        // With no counts, or a status equal to one of the three resource values,
                        // the segment shows the idle label.
                        if (!hasCounts
                            || box.Status == TextResources.BuildCounterIndexNoRead()
                            || box.Status == TextResources.BuildIcebergAliasStateIndexZero()
                            || box.Status == TextResources.BuildBoxStatusFailed())
                        {
                            r3Hdr = TextResources.BuildBoxModeIdleLabel();
                            modeColor = Color.FromArgb(220, SpringMaxRecoverySec, SpringMaxRecoverySec, SpringMaxRecoverySec);
                        }
                        else if (box.IsRecent || box.DataAgeSeconds < ModeInactiveThreshold)
                        {
                            r3Hdr = TextResources.BuildBoxModeActivePrefix();
                            modeColor = Color.FromArgb(255, 100, 230, 240);
                        }
                        else if (box.DataAgeSeconds < 60.0)
                        {
                            // Example: an age of 45.7 s shows 45 with the seconds suffix. 600 s
                            // falls through to the next branch and shows 10 with the minutes
                            // suffix. An hour or more shows the rest value.
                            r3Hdr = TextResources.BuildBoxModeSecsIdlePrefix() + (int)box.DataAgeSeconds + TextResources.BuildIcebergAliasSecSuffix();
                            modeColor = Color.FromArgb(240, SpringMaxRecoverySec, 240, SpringMaxRecoverySec);
                        }
                        else if (box.DataAgeSeconds < 3600.0)
                        {
                            r3Hdr = TextResources.BuildBoxModeSecsIdlePrefix() + (int)(box.DataAgeSeconds / 60.0) + TextResources.BuildIcebergAliasMinSuffix();
                            modeColor = Color.FromArgb(220, 200, 220, SpringMaxRecoverySec);
                        }
                        else
                        {
                            r3Hdr = TextResources.BuildIcebergAliasRestValue();
                            modeColor = Color.FromArgb(200, 220, 160, 160);
                        }

                        // The idle box segment is hidden unless live tick capture is on, so an
                        // idle box normally adds nothing to the strip.
                        bool shouldShowScannerRow = (r3Hdr != TextResources.BuildBoxModeIdleLabel() || this.LiveTickCaptureEnabled);
                        if (shouldShowScannerRow)
                        {
                            rows.Add((r1, momentumTextColor));
                            rows.Add((TextResources.BuildFmtLittleVertical(), momentumTextColor));
                            rows.Add((r2Hdr, buyTextActive));
                            rows.Add((TextResources.BuildFmtLittleVertical(), momentumTextColor));
                            rows.Add((sellHdr, sellTextActive));
                            rows.Add((r3Hdr, modeColor));
                            if (!string.IsNullOrEmpty(armingScanLine)) rows.Add((armingScanLine, armingScanTextColor));
                        }
                    }

                    // ---- Adaptive threshold segment ----
                    if (IsModuleActive(this.BTAdaptiveThresholdEnabled, global::Trading.ComponentRegistry.ComponentRule.Level0))
                    {
                        // Three cases: a threshold with at least 3 samples, a threshold with a
                        // full status, or the fallback that shows the sample count.
                        if (adaptTheta > 0 && adaptN >= 3)
                        {
                            rows.Add((TextResources.BuildImbContextPrefix() + adaptTheta.ToString(TextResources.BuildF2()), Color.FromArgb(220, 130, 240, 130)));
                        }
                        else if (adaptTheta > 0 && adaptFull)
                        {
                            rows.Add((TextResources.BuildImbContextPrefix() + adaptTheta.ToString(TextResources.BuildF2()) + TextResources.BuildAtrPointsFull(), Color.FromArgb(215, 195, 215, TAPE_ROLL_CAP)));
                        }
                        else
                        {
                            // With no threshold, PowerTradeMinTotalVolume is shown instead, at
                            // least 1. For example, a setting of 0 displays 1.
                            int thr = (int)Math.Round(adaptTheta > 0 ? adaptTheta : Math.Max(1, this.PowerTradeMinTotalVolume));
                            rows.Add((TextResources.BuildImbContextPrefix() + thr + TextResources.BuildImbContextMid() + adaptN + TextResources.BuildImbContextSuffix(), Color.FromArgb(150, 150, 165, 150)));
                        }
                    }

                    if (this.ServerModeEnabled)
                    {
                        rows.Add((TextResources.BuildArmingPrefix() + this.ServerEventCount + TextResources.BuildHealthCtx() + ServerDiag(),
                                  Color.FromArgb(220, 120, 200, 255)));
                    }

                    if (this.OrderVaneSuiteEnabled)
                    {
                        try
                        {
                            var tier = this.ResolveEffectiveSuiteTier(false);
                            // Only the default tier yields the lite badge. Other tiers get a
                            // resource value that is added only if non-empty.
                            string badge = (tier == default(global::Trading.SuiteTier)) ? TextResources.BuildSuitePanelBadgeLiteA() : TextResources.DefaultSymbolName();
                            if (!string.IsNullOrEmpty(badge))
                                rows.Add((badge, Color.FromArgb(160, SpringMaxRecoverySec, SpringMaxRecoverySec, SpringMaxRecoverySec)));
                        }
                        catch { }
                    }

                    float totalW = 0f;
                    // Every segment is measured with fBase, the same font used to draw it, so the
                    // sum matches the drawn width.
                    foreach (var r in rows) totalW += g.MeasureString(r.Text, fBase).Width;
                    // Row height is the measured height of one sample string plus 6 px of spacing.
                    float rowH = g.MeasureString(TextResources.BuildLittleX(), fBase).Height + 6f;

                    // Claim a HUD row for this text; skip drawing when none is granted.
                    var concatForClaim = new StringBuilder();
                    foreach (var r in rows) concatForClaim.Append(r.Text);
                    int rowIdxNext;
                    // The claim key is the concatenation of all segment texts.
                    if (!OvHudClaimRow(concatForClaim.ToString(), out rowIdxNext))
                        return;

                    float x = rect.Left + (rect.Width - totalW) / 2f;
                    int offsetPx = Math.Max(0, Math.Min(200, this.ChartSidePanelOffsetPx));
                    // Rows stack downward. Example: offset 10, granted row 2 and row height 20 put
                    // y at top + 10 + 2×22 = top + 54.
                    float y = rect.Top + offsetPx + rowIdxNext * (rowH + 2f);

                    // Keeps a 5 px margin. When the strip is wider than the client area, the
                    // right-edge check runs last and wins, leaving x left of the margin.
                    if (x < rect.Left + 5) x = rect.Left + 5;
                    if (x + totalW > rect.Right - 5) x = rect.Right - totalW - 5;
                    if (y < rect.Top + 5) y = rect.Top + 5;
                    if (y + rowH > rect.Bottom - 5) y = rect.Bottom - rowH - 5;

                    float cx = x;
                    foreach (var r in rows)
                    {
                        using (var b = new SolidBrush(r.Color))
                            g.DrawString(r.Text, fBase, b, cx, y);
                        // Advances by each segment's measured width so the coloured segments sit
                        // edge to edge.
                        cx += g.MeasureString(r.Text, fBase).Width;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Null yields an empty string. Whitespace-only or short text is returned unchanged.
        /// Example: with a max of 10, a 15-character text keeps 7 characters, trims trailing spaces
        /// and appends the ellipsis. A max under 3 leaves only the ellipsis.
        /// </summary>
        private static string CompactSummary(string summary, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(summary) || summary.Length <= maxLength)
                return summary ?? string.Empty;

            return summary.Substring(0, Math.Max(0, maxLength - 3)).TrimEnd() + TextResources.BuildEllipsisSymbol();
        }

        /// <summary>
        /// Blank input gives an empty string. Three resource literals map to their labels, and any
        /// other value passes through as given.
        /// </summary>
        private static string FormatReferenceSourceLabel(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            switch (source)
            {
                case var a when a == TextResources.BuildWallRefLiteralHigh():
                    return TextResources.BuildWallRefLabelHigh();
                case var a when a == TextResources.BuildWallRefLiteralLow():
                    return TextResources.BuildWallRefLabelLow();
                case var a when a == TextResources.BuildWallRefLiteralRange():
                    return TextResources.BuildWallRefLabelRange();
                default:
                    return source;
            }
        }

        private static Color ResolveExecBadgeColor(global::App.Planning.IndicatorState snapshot)
        {
            // A null snapshot counts as direction 0 and gets the grey colour.
            int dir = snapshot != null ? Math.Sign(snapshot.Direction) : 0;
            if (dir > 0)
                return Color.FromArgb(56, 146, 82);
            if (dir < 0)
                return Color.FromArgb(172, 70, 70);
            return Color.FromArgb(92, 104, 120);
        }

        /// <summary>
        /// Any suppression state other than the three named ones, including one computed from a
        /// null snapshot, gets the red fallback.
        /// </summary>
        private static Color ResolveSuppressionBadgeColor(global::App.Planning.IndicatorState snapshot)
        {
            var state = BuildPanelSuppressionState(snapshot);
            if (state == global::Contracts.PanelSuppressionState.TradePrint)
                return Color.FromArgb(52, 120, 84);
            if (state == global::Contracts.PanelSuppressionState.Baseline)
                return Color.FromArgb(100, 100, 112);
            if (state == global::Contracts.PanelSuppressionState.Ambient)
                return Color.FromArgb(154, 108, 44);
            return Color.FromArgb(156, 72, 72);
        }

        private static Color ResolveMtfBadgeColor(global::App.Planning.IndicatorState snapshot)
        {
            // Checks run in order, so a hard opposition outranks a soft regime, which outranks
            // alignment. A published result with none of the three flags gets blue.
            if (snapshot == null || !snapshot.IsMtfPublished)
                return Color.FromArgb(88, 96, TAPE_ROLL_CAP);

            if (snapshot.MtfHardOppose)
                return Color.FromArgb(156, 72, 72);
            if (snapshot.MtfSoftRegime)
                return Color.FromArgb(156, 120, 48);
            if (snapshot.MtfAligned)
                return Color.FromArgb(52, 132, 88);

            return Color.FromArgb(54, 104, 166);
        }

        /// <summary>
        /// States outside the five listed map to grey.
        /// </summary>
        private static Color GetAlignmentBadgeColor(global::Model.AlignmentState state)
        {
            switch (state)
            {
                case global::Model.AlignmentState.Aligned:     return Color.FromArgb(35, 130, 72);
                case global::Model.AlignmentState.Conflicting: return Color.FromArgb(150, 56, 56);
                case global::Model.AlignmentState.Partial:     return Color.FromArgb(46, 96, 164);
                case global::Model.AlignmentState.SuiteOutOfScope:            return Color.FromArgb(158, TAPE_ROLL_CAP, 34);
                case global::Model.AlignmentState.Warmup:       return Color.FromArgb(120, 56, 136);
                default:                 return Color.FromArgb(88, 88, 88);
            }
        }


        /// <summary>
        /// Returns null without a chart. With no window list, or no window whose Number matches,
        /// the main window is used.
        /// </summary>
        private TradingPlatform.BusinessLayer.Chart.IChartWindow GetChartWindow(int windowIndex)
        {
            if (this.CurrentChart == null)
                return null;

            var windows = this.CurrentChart.Windows;
            if (windows == null || windows.Length == 0)
                return this.CurrentChart.MainWindow;

            var selected = windows.FirstOrDefault(w => w != null && w.Number == windowIndex);
            return selected ?? this.CurrentChart.MainWindow;
        }

        private void DrawSignalLabel(Graphics g, global::App.Planning.IndicatorState s, int x, int yCenter, Color color)
        {
            // Executed snapshots show their executed label, all others their expected label. Blank
            // text draws nothing.
            string txt = s.IsExecuted ? s.ExecutedLabel : s.ExpectedLabel;
            if (string.IsNullOrWhiteSpace(txt)) return;

            using (var font = new Font(TextResources.BuildUiSansFontFamily(), s.Tier == global::Model.SignalStrength.Strong ? 9.5f : 8.5f, FontStyle.Bold))
            {
                var size = g.MeasureString(txt, font);
                // This box geometry matches GetSignalLabelBounds, so collision tests use the same
                // rectangle that is painted.
                var rect = new RectangleF(
                    x - size.Width / 2f - 5f,
                    yCenter - size.Height / 2f - 2f,
                    size.Width + 10f,
                    size.Height + 4f);

                using (var path = CreateRoundedRect(Rectangle.Round(rect), 6))
                using (var bg = new SolidBrush(Color.FromArgb(s.Tier == global::Model.SignalStrength.Strong ? 185 : 150, TG_TRAIL_N, TG_TRAIL_N, TG_TRAIL_N)))
                using (var border = new Pen(color, s.Tier == global::Model.SignalStrength.Strong ? 1.6f : 1.2f))
                using (var br = new SolidBrush(color))
                {
                    g.FillPath(bg, path);
                    g.DrawPath(border, path);
                    g.DrawString(txt, font, br, rect.Left + 5f, rect.Top + 2f);
                }
            }
        }

        /// <summary>
        /// Any tier other than Standard always draws. Standard tier draws only for the Management
        /// or Both role. A null snapshot never draws.
        /// </summary>
        private static bool ShouldDrawWeakChartVisuals(global::App.Planning.IndicatorState s)
        {
            if (s == null) return false;
            if (s.Tier != global::Model.SignalStrength.Standard) return true;

            return s.ProductionRole == global::Model.SignalPhase.Management ||
                   s.ProductionRole == global::Model.SignalPhase.Both;
        }

        private bool ShouldDrawArrowForSnapshot(global::App.Planning.IndicatorState s)
        {
            // Arrows need the toggle, a non-zero direction and a non-summary snapshot that passes
            // the weak-visual check.
            if (!ShowArrows || s == null || s.Direction == 0 || s.IsSummary || !ShouldDrawWeakChartVisuals(s))
                return false;

            // RenderMode 2 never gets an arrow. When only executed trades are shown, RenderMode
            // must be 1 and the primary-semantics value non-negative.
            if (s.RenderMode == 2)
                return false;

            if (ShowOnlyExecutedTrades)
            {
                if (s.RenderMode != 1)
                    return false;

                if (s.RenderArrowForPrimarySemantics < 0)
                    return false;
            }

            return true;
        }

        private bool ShouldDrawFailureXForSnapshot(global::App.Planning.IndicatorState s)
        {
            // Failure X marks go only to summary snapshots. Arrows exclude summaries, so a
            // snapshot never gets both.
            return ShowFailureX && s != null && s.IsSummary && ShouldDrawWeakChartVisuals(s);
        }

        private static bool ShouldDrawSignalLineForSnapshot(global::App.Planning.IndicatorState s)
        {
            return s != null && s.NeedSignalLine && ShouldDrawWeakChartVisuals(s);
        }

        private static int GetBaseSignalLabelY(int ySignal, int signalDirection)
        {
            // A positive direction places the label 16 px above the signal (smaller y). Zero or
            // negative places it 16 px below.
            return signalDirection > 0 ? ySignal - RP_VK_SHIFT : ySignal + RP_VK_SHIFT;
        }

        private double GetArrowOffsetPriceForSnapshot(global::App.Planning.IndicatorState s)
        {
            double tickSize = GetTickSize();
            // The offset is 12 % of the range with a floor of two ticks. Example: range 10 gives
            // 1.2. Range 2 with tick 0.25 gives max(0.24, 0.5) = 0.5.
            return Math.Max(s.Range() * 0.12, tickSize * 2.0);
        }

        private RectangleF GetSignalLabelBounds(Graphics g, global::App.Planning.IndicatorState s, int xCenter, int yCenter)
        {
            // Uses the same text choice, font and padding as DrawSignalLabel. Blank text yields an
            // empty rectangle.
            string txt = s.IsExecuted ? s.ExecutedLabel : s.ExpectedLabel;
            if (string.IsNullOrWhiteSpace(txt))
                return RectangleF.Empty;

            using (var font = new Font(TextResources.BuildUiSansFontFamily(), s.Tier == global::Model.SignalStrength.Strong ? 9.5f : 8.5f, FontStyle.Bold))
            {
                var size = g.MeasureString(txt, font);
                return new RectangleF(xCenter - size.Width / 2f - 5f, yCenter - size.Height / 2f - 2f, size.Width + 10f, size.Height + 4f);
            }
        }

        private static RectangleF InflateRect(RectangleF rect, float padding)
        {
            return new RectangleF(rect.Left - padding, rect.Top - padding, rect.Width + padding * 2f, rect.Height + padding * 2f);
        }

        private static bool RectsOverlap(RectangleF a, RectangleF b)
        {
            // Empty rectangles never overlap, so a snapshot without a label reports no collisions.
            return !a.IsEmpty && !b.IsEmpty && a.IntersectsWith(b);
        }

        private int GetStrongFailureLabelCollisionStepPixels(IChartWindow chartWindow, global::App.Planning.IndicatorState s)
        {
            if (chartWindow == null || chartWindow.CoordinatesConverter == null || s == null)
                return 6;

            double tickSize = GetTickSize();
            // The body height is range × VolumeUnitRatio, at least BodyMinTicks ticks. It is
            // converted to pixels at the snapshot price, with a 4 px minimum. Missing inputs give
            // 6.
            double vol = Math.Max(s.Range() * s.VolumeUnitRatio, tickSize * s.BodyMinTicks);
            int y1 = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(s.Price));
            int y2 = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(s.Price + vol));
            int bodyPixelDelta = Math.Abs(y2 - y1);
            return Math.Max(4, bodyPixelDelta);
        }

        private RectangleF GetArrowCollisionBounds(global::App.Planning.IndicatorState s, int x, int yArrow)
        {
            // Example for a strong up arrow: size 11, stem 15 and half-width 5 give a 16×32 box
            // starting 3 px above yArrow. A down arrow's box extends upward from yArrow instead.
            int size = s.Tier == global::Model.SignalStrength.Strong ? 11 : 8;
            int stemL = size + 4;
            int halfW = Math.Max(4, size / 2);

            if (s.Direction > 0)
            {
                return new RectangleF(x - halfW - 3, yArrow - 3, halfW * 2 + 6, stemL + size + 6);
            }
            else
            {
                return new RectangleF(x - halfW - 3, yArrow - stemL - size - 3, halfW * 2 + 6, stemL + size + 6);
            }
        }

        private RectangleF GetFailureXCollisionBounds(global::App.Planning.IndicatorState s, int x, int ySignal)
        {
            // A strong X gives a 26 px square centred on the signal, a standard one 20 px.
            int d = s.Tier == global::Model.SignalStrength.Strong ? 10 : 7;
            int extra = 3;
            return new RectangleF(x - d - extra, ySignal - d - extra, d * 2 + extra * 2, d * 2 + extra * 2);
        }

        private RectangleF GetSignalLineCollisionBounds(int x1, int x2, int yLine)
        {
            int left = Math.Min(x1, x2);
            int right = Math.Max(x1, x2);
            // The box is 6 px tall around the line and at least 1 px wide, whatever the order of
            // x1 and x2.
            return new RectangleF(left, yLine - 3, Math.Max(1, right - left), 6f);
        }

        private bool DoesStrongFailureLabelCollide(Graphics g, IChartWindow chartWindow, Rectangle chartRect, global::App.Planning.IndicatorState s, RectangleF labelRect, int candleCenterX, int ySignal, int barPixelWidth)
        {
            if (s == null)
                return false;

            // The padding inflates the label and is also subtracted from the chart edges, so the
            // label must stay twice the padding inside the chart.
            float padding = Math.Max(0, s.CollisionClearancePixels);
            RectangleF labelWithPadding = InflateRect(labelRect, padding);

            if (labelWithPadding.Left < chartRect.Left + padding ||
                labelWithPadding.Right > chartRect.Right - padding ||
                labelWithPadding.Top < chartRect.Top + padding ||
                labelWithPadding.Bottom > chartRect.Bottom - padding)
                return true;

            if (ShouldDrawArrowForSnapshot(s))
            {
                // The arrow y mirrors its placement: below the low for up signals, above the high
                // for down signals, offset by GetArrowOffsetPriceForSnapshot.
                int yArrow = s.Direction > 0
                    ? (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(s.Low - GetArrowOffsetPriceForSnapshot(s)))
                    : (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(s.High + GetArrowOffsetPriceForSnapshot(s)));

                RectangleF arrowRect = InflateRect(GetArrowCollisionBounds(s, candleCenterX, yArrow), padding);
                if (RectsOverlap(labelWithPadding, arrowRect))
                    return true;
            }

            if (ShouldDrawFailureXForSnapshot(s))
            {
                RectangleF xRect = InflateRect(GetFailureXCollisionBounds(s, candleCenterX, ySignal), padding);
                if (RectsOverlap(labelWithPadding, xRect))
                    return true;
            }

            if (ShouldDrawSignalLineForSnapshot(s))
            {
                // The line ends at the executed bar, clamped to the last bar. If that does not lie
                // right of the candle, the end is pushed out by max(10, 2 × bar width) px.
                int endCenterX = GetBarCenterX(chartWindow, Math.Min(s.ExecutedAbsoluteIndex, Count - 1), GetTimeByAbsIndex(Math.Min(s.ExecutedAbsoluteIndex, Count - 1)));
                if (endCenterX <= candleCenterX)
                    endCenterX = candleCenterX + Math.Max(10, barPixelWidth * 2);

                RectangleF lineRect = InflateRect(GetSignalLineCollisionBounds(candleCenterX, endCenterX, ySignal), padding);
                if (RectsOverlap(labelWithPadding, lineRect))
                    return true;
            }

            return false;
        }

        private int ClampSignalLabelYToChart(Graphics g, Rectangle chartRect, global::App.Planning.IndicatorState s, int xCenter, int yCenter)
        {
            RectangleF rect = GetSignalLabelBounds(g, s, xCenter, yCenter);
            if (rect.IsEmpty)
                return yCenter;

            // Example: chart top 0, padding 4, label top −6 moves the label down 10 px. The bottom
            // check runs second, so a label taller than the padded chart ends up aligned to the
            // bottom.
            int padding = Math.Max(0, s.CollisionClearancePixels);
            float adjustedY = yCenter;

            if (rect.Top < chartRect.Top + padding)
                adjustedY += chartRect.Top + padding - rect.Top;

            if (rect.Bottom > chartRect.Bottom - padding)
                adjustedY -= rect.Bottom - (chartRect.Bottom - padding);

            return (int)Math.Round(adjustedY);
        }
    }
}
