/*
 * Draws a chart overlay panel and the composite LVN pocket marks, and builds the localized text
 * lines shown in them. DrawTopCenterPanel measures the primary text and adds fixed heights for the
 * optional status-badge row, mini heat rows and alignment badge to size one rounded panel. It then
 * draws those parts top to bottom, passing a running Y from each part to the next, so the heights
 * reserved here must match what the drawing helpers advance. The pocket methods map the snapshot
 * prices BO and Bo to pixel rows: one fills the band between them and the other draws dashed edges
 * with labels. The static builders turn snapshot fields into text through resource accessors and
 * sentinel comparisons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Contracts;
using Model;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Heat rows also need the compact panel flag and at least one of model.gec or model.b;
        /// this flag alone does not show them.
        /// </summary>
        [InputParameter("Show mini heat bars in panel", 724)]
        public bool ShowMiniHeatBarsInPanel;

        /// <summary>
        /// Acts only as an upper cap: DrawPanelMiniHeatRow shrinks cells so three fit beside the 64
        /// px label column, and never below 28 px.
        /// </summary>
        [InputParameter("Mini heat cell width", 45, 36, 160, 2, 0)]
        public int MiniHeatCellWidth;

        /// <summary>
        /// Floored to 8 wherever it is read. Each heat row takes this height plus 16 px, both in
        /// the layout reservation and in DrawPanelMiniHeatBars, so the two places stay in step.
        /// </summary>
        [InputParameter("Mini heat bar height", 46, 8, 28, 1, 0)]
        public int MiniHeatBarHeight;

        /// <summary>
        /// Lower bound on the value that maps to a full half-cell, so small totals do not fill the
        /// whole bar; values under 0.1 are raised to 0.1.
        /// </summary>
        [InputParameter("Mini heat auto scale floor", 47, 0.1, 10, 0.05, 2)]
        public double MiniHeatAutoScaleFloor;

        [InputParameter("Show alignment badge in panel", 725)]
        public bool ShowAlignmentBadgeInPanel;

        /// <summary>
        /// Floored to 4 when used; added on both sides of the badge text.
        /// </summary>
        [InputParameter("Alignment badge padding X", 49, 4, 20, 1, 0)]
        public int AlignmentBadgePaddingX;

        /// <summary>
        /// Floored to 4 when used; it also enters the panel height reserved for the badge (28 plus
        /// this value).
        /// </summary>
        [InputParameter("Alignment badge padding Y", 50, 4, 20, 1, 0)]
        public int AlignmentBadgePaddingY;

        /// <summary>
        /// Clamped to 52..100 and scaled to a 0..255 alpha with integer division: 80 gives 204, and
        /// the minimum 20 is raised to 52, giving 132. Used only when the full trading panel is
        /// drawn.
        /// </summary>
        [InputParameter("Trading panel opacity %", 153, 20, 100, 5, 0)]
        public int TradingPanelOpacityPercent;

        /// <summary>
        /// Fills a translucent horizontal band between the pixel rows of snapshot.BO and
        /// snapshot.Bo, inset 8 px from each side of the client area. It draws nothing when any
        /// drawing input is null, rt.hab is false, either price is not positive, or snapshot.Bz is
        /// below rt.aQ.
        /// </summary>
        private void DrawCompositeLvnPocketZoneOverlay(Graphics g, IChartWindow chartWindow, App.Planning.IndicatorState snapshot, App.Planning.PlanState rt)
        {
            if ((object)g == null || (object)chartWindow == null || (object)chartWindow.CoordinatesConverter == null || snapshot == null)
                return;

            if (!rt.hab)
                return;

            // Zero or negative prices mark a pocket with no usable edges, so neither GetChartY
            // call is made for them.
            if (snapshot.BO <= 0.0 || snapshot.Bo <= 0.0)
                return;

            // rt.aQ acts as the minimum Bz for the band to appear at all.
            if (snapshot.Bz < rt.aQ)
                return;

            Rectangle clientRect = chartWindow.ClientRectangle;
            int pocketTopPixel = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(snapshot.BO));
            int pocketBottomPixel = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(snapshot.Bo));
            // Taking the smaller row and the absolute difference handles either price order. The
            // Max(1, …) keeps equal prices visible as a one-pixel band.
            int bandTop = Math.Min(pocketTopPixel, pocketBottomPixel);
            int bandHeight = Math.Max(1, Math.Abs(pocketBottomPixel - pocketTopPixel));
            // A pocket with BQ <= 0 uses fixed light grey. A default Strength is swapped for
            // SignalStrength.a before the colour lookup. Only the RGB is kept, and the alpha comes
            // from the next calculation.
            Color bandColor = snapshot.BQ > 0.0
                ? GetSignalColor(snapshot.gqo, snapshot.RegimeState, snapshot.Strength == default(SignalStrength) ? SignalStrength.a : snapshot.Strength)
                : Color.FromArgb(200, 180, 180, 180);
            // Opacity grows with Bz and is scaled by rt.hac as a percentage, then clamped to
            // 10..180. With hac 100 and Clamp01(Bz) 0.5: 1.0 × (95 + 40) = 135. With hac 120 and
            // Clamp01(Bz) 1: 1.2 × 175 = 210, clamped to 180.
            int alpha = Math.Max(10, Math.Min(180, (int)Math.Round(rt.hac / 100.0 * (95.0 + 80.0 * Clamp01(snapshot.Bz)))));

            using (SolidBrush pocketBrush = new SolidBrush(Color.FromArgb(alpha, bandColor.R, bandColor.G, bandColor.B)))
            {
                // Width is floored at 1 so a client area narrower than the 16 px inset still
                // yields a drawable rectangle.
                g.FillRectangle(pocketBrush, clientRect.Left + 8, bandTop, Math.Max(1, clientRect.Width - 16), bandHeight);
            }
        }

        /// <summary>
        /// Marks the pocket edges with dashed lines across the client area and labels each edge
        /// with stage, dominance and price. It picks its colour the same way as the band overlay.
        /// Unlike that overlay, it takes no PlanState, so rt.hab and the Bz threshold do not gate
        /// it.
        /// </summary>
        private void DrawNearestCompositeLvnPocket(Graphics g, IChartWindow chartWindow, App.Planning.IndicatorState snapshot)
        {
            if ((object)g == null || (object)chartWindow == null || (object)chartWindow.CoordinatesConverter == null || snapshot == null)
                return;

            if (snapshot.BO <= 0.0 || snapshot.Bo <= 0.0)
                return;

            Rectangle clientRect = chartWindow.ClientRectangle;
            int pocketTopPixel = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(snapshot.BO));
            int pocketBottomPixel = (int)Math.Round(chartWindow.CoordinatesConverter.GetChartY(snapshot.Bo));
            Color boundaryColor = snapshot.BQ > 0.0
                ? GetSignalColor(snapshot.gqo, snapshot.RegimeState, snapshot.Strength == default(SignalStrength) ? SignalStrength.a : snapshot.Strength)
                : Color.FromArgb(200, 180, 180, 180);
            // The boundary lines and label text share this fixed alpha of 165, whatever alpha the
            // looked-up colour carried.
            Color dashColor = Color.FromArgb(165, boundaryColor.R, boundaryColor.G, boundaryColor.B);

            using (Pen boundaryPen = new Pen(dashColor, 1.2f) { DashStyle = DashStyle.Dash })
            {
                g.DrawLine(boundaryPen, clientRect.Left + 8, pocketTopPixel, clientRect.Right - 8, pocketTopPixel);

                // A second line is drawn only when the edges are more than one pixel apart;
                // otherwise it would land on the first.
                if (Math.Abs(pocketBottomPixel - pocketTopPixel) > 1)
                {
                    g.DrawLine(boundaryPen, clientRect.Left + 8, pocketBottomPixel, clientRect.Right - 8, pocketBottomPixel);
                }
            }

            // Three-way pick on Bz: 0.80 and above takes Vb, 0.50 up to 0.80 takes Cu, anything
            // lower takes adR. For example, Bz 0.65 selects Cu.
            string dominant = snapshot.Bz >= 0.80 ? Resources.TextResources.Vb() : snapshot.Bz >= 0.50 ? Resources.TextResources.Cu() : Resources.TextResources.adR();
            // gum is checked before gul, so when both are set the gum label wins.
            string stageLabel = snapshot.gum ? Resources.TextResources.jq() : snapshot.gul ? Resources.TextResources.jp() : Resources.TextResources.adr();
            // The Bo label sits 14 px above its line and the BO label 2 px below its own, so each
            // label stays inside the band. Both prices use the bQ format string.
            DrawPocketBoundaryLabel(g, $"{Resources.TextResources.aBm()}{stageLabel}{Resources.TextResources.t()}{dominant}{Resources.TextResources.cA()}{snapshot.Bo.ToString(Resources.TextResources.bQ())}", dashColor, clientRect.Left + 12, pocketBottomPixel - 14);
            DrawPocketBoundaryLabel(g, $"{Resources.TextResources.aBM()}{stageLabel}{Resources.TextResources.t()}{dominant}{Resources.TextResources.cA()}{snapshot.BO.ToString(Resources.TextResources.bQ())}", dashColor, clientRect.Left + 12, pocketTopPixel + 2);
        }

        /// <summary>
        /// Measures the text and draws it on a dark translucent box 6 px wider and 2 px taller,
        /// with the text inset 3 px and 1 px. The font is created and disposed on each call.
        /// </summary>
        private static void DrawPocketBoundaryLabel(Graphics g, string text, Color color, int x, int y)
        {
            using (Font labelFont = new Font(Resources.TextResources.bR(), 7.5f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(text, labelFont);
                RectangleF rect = new RectangleF(x, y, size.Width + 6f, size.Height + 2f);
                using (SolidBrush background = new SolidBrush(Color.FromArgb(175, 14, 14, 14)))
                using (SolidBrush foreground = new SolidBrush(color))
                {
                    g.FillRectangle(background, rect);
                    g.DrawString(text, labelFont, foreground, rect.Left + 3f, rect.Top + 1f);
                }
            }
        }

        /// <summary>
        /// Composes the main panel from model fields: a rounded box, an optional row of four status
        /// badges, the primary text with a one-pixel shadow, then the optional heat rows and
        /// alignment badge stacked below. Width comes from the text or a mode-dependent minimum.
        /// Height is the text plus fixed reservations for each enabled part.
        /// </summary>
        private void DrawTopCenterPanel(Graphics g, IChartWindow mainWindow, StrategyConfig model)
        {
            if (model == null)
                return;

            App.Planning.IndicatorState snapshot = model.gdw;
            bool drawTradingPanel = model.gdy;
            bool drawCompactTradingPanel = model.gdz;
            string primaryText = model.gei;

            using (Font primaryFont = new Font(Resources.TextResources.aD(), 9.6f, FontStyle.Bold))
            {
                SizeF primarySize = g.MeasureString(primaryText, primaryFont);
                Rectangle clientRect = mainWindow.ClientRectangle;
                // Heat rows need the compact-panel flag, the input toggle, and at least one of the
                // two summaries (gec for the first row, b for the second).
                bool showHeatBars = drawCompactTradingPanel && ShowMiniHeatBarsInPanel && (model.gec || model.b);
                bool showAlignmentBadge = drawCompactTradingPanel && ShowAlignmentBadgeInPanel && model.C;
                bool showStatusBadges = drawTradingPanel;
                // Reserves one row per enabled summary, each MiniHeatBarHeight (floored 8) plus
                // 16, plus 6 px slack. Both rows with height 12 give 2 × 28 + 6 = 62 px.
                int reservedLineCount = (model.gec ? 1 : 0) + (model.b ? 1 : 0);
                int heatBarHeight = showHeatBars ? (reservedLineCount * (Math.Max(8, MiniHeatBarHeight) + 16)) + 6 : 0;
                // Reserves 28 px plus padding Y for the badge; padding 6 gives 34 px.
                int alignmentBadgeHeight = showAlignmentBadge ? (28 + Math.Max(4, AlignmentBadgePaddingY)) : 0;
                // Fixed 30 px for the single badge row, which starts 8 px below the panel top.
                int statusBadgeHeight = showStatusBadges ? 30 : 0;
                // The full panel has a floor of 340 px. Otherwise the floor is 460 px when
                // snapshot.gse is IndicatorSurfaceMode.a and 420 px for any other mode.
                int minPanelWidth = drawTradingPanel
                    ? 340
                    : (snapshot.gse == IndicatorSurfaceMode.a ? 460 : 420);
                // Text width is rounded up and padded, then raised to the floor. A 300.4 px text
                // on the full panel gives 301 + 28 = 329, so 340 is used.
                int panelWidth = Math.Max((int)Math.Ceiling(primarySize.Width) + (drawTradingPanel ? 28 : 24), minPanelWidth);
                int panelHeight = (int)Math.Ceiling(primarySize.Height)
                    + (drawTradingPanel ? 18 : 16)
                    + heatBarHeight
                    + alignmentBadgeHeight
                    + statusBadgeHeight;
                // Centred horizontally and kept inside 12 px margins; the top is fixed 12 px below
                // the client top.
                int panelX = ResolvePanelX(clientRect, panelWidth, drawTradingPanel);
                int panelY = clientRect.Top + 12;
                Rectangle panelRect = new Rectangle(panelX, panelY, panelWidth, panelHeight);

                // The full panel takes the configurable opacity; the other mode uses a fixed alpha
                // of 170.
                int panelAlpha = drawTradingPanel
                    ? Math.Max(52, Math.Min(100, TradingPanelOpacityPercent)) * 255 / 100
                    : 170;
                int textX = panelX + (drawTradingPanel ? 12 : 11);
                // When badges are shown, the text moves down by the whole badge reservation so it
                // starts below the badge row.
                int textY = panelY + (drawTradingPanel ? 9 : 8)
                    + (showStatusBadges ? statusBadgeHeight : 0);

                // Here Strength is passed unchanged, unlike the band and badge colours, which swap a
                // default value for SignalStrength.a.
                using (SolidBrush panelBrush = new SolidBrush(Color.FromArgb(panelAlpha, 20, 20, 20)))
                using (Pen panelBorderPen = new Pen(Color.FromArgb(178, GetSignalColor(snapshot.gqo, snapshot.RegimeState, snapshot.Strength)), 1f))
                using (GraphicsPath panelPath = CreateRoundedRect(panelRect, 10))
                {
                    // Fill, then border, then badges, then text: each later step paints over the
                    // earlier ones.
                    g.FillPath(panelBrush, panelPath);
                    g.DrawPath(panelBorderPen, panelPath);
                    if (showStatusBadges)
                        DrawTradingPanelStatusBadges(g, panelRect, panelY + 8f, snapshot);

                    using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                    using (SolidBrush textBrush = new SolidBrush(Color.White))
                    {
                        // The shadow is drawn first, one pixel down and right, so the white text
                        // lands on top of it.
                        g.DrawString(primaryText, primaryFont, shadowBrush, new PointF(textX + 1f, textY + 1f));
                        g.DrawString(primaryText, primaryFont, textBrush, new PointF(textX, textY));
                    }
                }

                // Both branches add 8 px, so the gap below the text is the same in either panel
                // mode.
                float nextY = textY + primarySize.Height + (drawCompactTradingPanel ? 8f : 8f);
                if (showHeatBars)
                {
                    // The returned Y is the bottom of the last heat row, so the alignment badge
                    // stacks directly under the rows.
                    nextY = DrawPanelMiniHeatBars(g, panelRect, nextY, model.gec, model.ged, model.b, model.gee);
                }

                if (showAlignmentBadge)
                {
                    DrawPanelAlignmentBadge(g, panelRect, nextY, model.geg, model.gef);
                }
            }
        }

        /// <summary>
        /// A confirmed snapshot always wins. The live preview is used only when there is no
        /// confirmed one and the runtime flag allows it. Otherwise the result is null.
        /// </summary>
        internal static App.Planning.IndicatorState ResolvePreferredPanelSnapshot(App.Planning.IndicatorState latestConfirmedSnapshot, bool runtimeShowLivePreviewInPanel, App.Planning.IndicatorState livePreviewSnapshot)
        {
            if (latestConfirmedSnapshot != null)
                return latestConfirmedSnapshot;

            if (runtimeShowLivePreviewInPanel && livePreviewSnapshot != null)
                return livePreviewSnapshot;

            return null;
        }

        /// <summary>
        /// Builds the short composite-LVN text from four localized fields, using the ads() text as
        /// the "nothing" sentinel. An empty event is upgraded to adT when BP is positive and either
        /// at most 2 or backed by a location: BP 1.5 upgrades, while BP 3 with no location does
        /// not. If event, location, stage and class are all empty, adS is returned. Otherwise the
        /// parts are the prefixed event, the location, and either the stage or, failing that, a
        /// non-sentinel class, joined by OD.
        /// </summary>
        private static string BuildCompactCompositeLvnText(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.adS();

            string eventText = LocalizeCompositeLvnEventText(snapshot.gui);
            string locationText = LocalizeCompositeLvnLocationText(snapshot.gvp);
            string stageText = LocalizeCompositeLvnStageText(snapshot.gwe);
            string classText = LocalizeCompositeLvnClassText(snapshot.guh);

            if (string.Equals(eventText, Resources.TextResources.ads(), StringComparison.Ordinal)
                && snapshot.BP > 0.0
                && (snapshot.BP <= 2.0 || !string.IsNullOrWhiteSpace(locationText)))
            {
                eventText = Resources.TextResources.adT();
            }

            // A sentinel stage is cleared so that gwd can supply adt in its place, and so the
            // sentinel never reaches the output.
            if (string.Equals(stageText, Resources.TextResources.ads(), StringComparison.Ordinal))
                stageText = string.Empty;
            if (snapshot.gwd && string.IsNullOrWhiteSpace(stageText))
                stageText = Resources.TextResources.adt();

            if (string.Equals(eventText, Resources.TextResources.ads(), StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(locationText)
                && string.IsNullOrWhiteSpace(stageText)
                && string.IsNullOrWhiteSpace(classText))
            {
                return Resources.TextResources.adS();
            }

            List<string> parts = new List<string>
            {
                Resources.TextResources.adi() + eventText
            };

            if (!string.IsNullOrWhiteSpace(locationText))
                parts.Add(locationText);

            if (!string.IsNullOrWhiteSpace(stageText))
                parts.Add(stageText);
            else if (!string.IsNullOrWhiteSpace(classText) && !string.Equals(classText, Resources.TextResources.ads(), StringComparison.Ordinal))
                parts.Add(classText);

            return string.Join(Resources.TextResources.OD(), parts.ToArray());
        }

        /// <summary>
        /// Same shape as BuildCompactCompositeLvnText, but adu() is the sentinel and adV, adv and
        /// adU are the replacements. The localized pocket state from gvq replaces a sentinel event
        /// first. Because of that, the BP upgrade to adV applies only when the pocket state is
        /// blank.
        /// </summary>
        internal static string BuildCompactCompositeLvnDisplayText(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.adU();

            string pocketStateText = LocalizeCompositePocketStateText(snapshot.gvq);
            string eventText = LocalizeCompositeLvnEventText(snapshot.gui);
            string locationText = LocalizeCompositeLvnLocationText(snapshot.gvp);
            string stageText = LocalizeCompositeLvnStageText(snapshot.gwe);
            string classText = LocalizeCompositeLvnClassText(snapshot.guh);

            // The pocket state is shown only by taking the event's place; when the event already
            // has real text, the pocket state does not appear.
            if (!string.IsNullOrWhiteSpace(pocketStateText)
                && string.Equals(eventText, Resources.TextResources.adu(), StringComparison.Ordinal))
            {
                eventText = pocketStateText;
            }

            if (string.Equals(eventText, Resources.TextResources.adu(), StringComparison.Ordinal)
                && snapshot.BP > 0.0
                && (snapshot.BP <= 2.0 || !string.IsNullOrWhiteSpace(locationText)))
            {
                eventText = Resources.TextResources.adV();
            }

            if (string.Equals(stageText, Resources.TextResources.adu(), StringComparison.Ordinal))
                stageText = string.Empty;
            if (snapshot.gwd && string.IsNullOrWhiteSpace(stageText))
                stageText = Resources.TextResources.adv();

            // A non-blank pocket state counts as content, so adU is returned only when all five
            // texts are empty.
            if (string.Equals(eventText, Resources.TextResources.adu(), StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(locationText)
                && string.IsNullOrWhiteSpace(stageText)
                && string.IsNullOrWhiteSpace(classText)
                && string.IsNullOrWhiteSpace(pocketStateText))
            {
                return Resources.TextResources.adU();
            }

            List<string> parts = new List<string>
            {
                Resources.TextResources.adi() + eventText
            };

            if (!string.IsNullOrWhiteSpace(locationText))
                parts.Add(locationText);

            if (!string.IsNullOrWhiteSpace(stageText))
                parts.Add(stageText);
            else if (!string.IsNullOrWhiteSpace(classText) && !string.Equals(classText, Resources.TextResources.adu(), StringComparison.Ordinal))
                parts.Add(classText);

            return string.Join(Resources.TextResources.OD(), parts.ToArray());
        }

        /// <summary>
        /// Builds one operational line with up to two slots. The MTF slot shows adw when the health
        /// profile reports b or the snapshot reports gtk; otherwise it shows the MTF summary when
        /// that summary is meaningful. The composite slot works the same way with C, gwc and the
        /// composite summary. Health fields count only when health.A is set. The c fallback is used
        /// only when both slots are empty. With no parts the result is adW; otherwise the parts are
        /// joined by Fa after the adY prefix.
        /// </summary>
        private static string BuildCompactOperationalLine(App.Planning.IndicatorState snapshot, App.Planning.Profile health)
        {
            List<string> parts = new List<string>();

            // With no snapshot and an inactive profile, neither slot can produce text, so the
            // result returns early.
            if (snapshot == null && !health.A)
                return Resources.TextResources.adW();

            if ((health.A && health.b)
                || (snapshot != null && snapshot.gtk))
            {
                parts.Add(Resources.TextResources.adw());
            }
            else if (snapshot != null && HasMeaningfulMtfOperationalSummary(snapshot))
            {
                parts.Add(LocalizeMtfOperationalSummary(snapshot.gtb));
            }

            if ((health.A && health.C)
                || (snapshot != null && snapshot.gwc))
            {
                parts.Add(Resources.TextResources.adX());
            }
            else if (snapshot != null && HasMeaningfulCompositeOperationalSummary(snapshot))
            {
                parts.Add(LocalizeCompositeOperationalSummary(snapshot.gvw));
            }

            if (parts.Count == 0 && health.A && health.c)
                parts.Add(Resources.TextResources.adx());

            return 0 == parts.Count ? Resources.TextResources.adW() : Resources.TextResources.adY() + string.Join(Resources.TextResources.Fa(), parts.ToArray());
        }

        /// <summary>
        /// Returns a tag only when snapshot.gso is set and at least one of gtk or gwc holds. Each
        /// flag adds its label with its positive count appended: gtj 3 gives ady followed by "3",
        /// while a zero count adds the label alone. Parts are joined by CM after the adz prefix; in
        /// every other case the result is empty.
        /// </summary>
        private static string BuildCompactOperationalStormTag(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gso)
                return string.Empty;

            List<string> parts = new List<string>();
            if (snapshot.gtk)
            {
                string mtfText = Resources.TextResources.ady();
                if (snapshot.gtj > 0)
                    mtfText += snapshot.gtj.ToString();
                parts.Add(mtfText);
            }

            if (snapshot.gwc)
            {
                string lvnText = Resources.TextResources.adZ();
                if (snapshot.gwb > 0)
                    lvnText += snapshot.gwb.ToString();
                parts.Add(lvnText);
            }

            return parts.Count > 0
                ? Resources.TextResources.adz() + string.Join(Resources.TextResources.CM(), parts.ToArray())
                : string.Empty;
        }

        /// <summary>
        /// Draws the first summary row and then the second, each only if enabled. Y advances by
        /// MiniHeatBarHeight (floored 8) plus 16 per row, the same step DrawTopCenterPanel
        /// reserves, and the method returns the Y below the last row.
        /// </summary>
        private float DrawPanelMiniHeatBars(Graphics g, Rectangle panelRect, float startY, bool showWeakSummary, App.Planning.DeltaTotals weakHeat, bool showStrongSummary, App.Planning.DeltaTotals strongHeat)
        {
            float y = startY;
            using (Font font = new Font(Resources.TextResources.aD(), 7.5f, FontStyle.Bold))
            {
                if (showWeakSummary)
                {
                    DrawPanelMiniHeatRow(g, font, panelRect, y, Resources.TextResources.aEA(), weakHeat);
                    y += Math.Max(8, MiniHeatBarHeight) + 16;
                }

                if (showStrongSummary)
                {
                    DrawPanelMiniHeatRow(g, font, panelRect, y, Resources.TextResources.aEa(), strongHeat);
                    y += Math.Max(8, MiniHeatBarHeight) + 16;
                }
            }

            return y;
        }

        /// <summary>
        /// Lays out one row: the title and signed total in a 64 px column, then three cells 6 px
        /// apart for gjg, gjh and B. The section is at least 180 px wide. Cell width is a third of
        /// what remains after the label and gaps, capped by MiniHeatCellWidth and floored at 28. On
        /// a 340 px panel the section is 318 px, a third of 242 is 80, so a setting of 45 gives 45
        /// px cells.
        /// </summary>
        private void DrawPanelMiniHeatRow(Graphics g, Font font, Rectangle panelRect, float y, string title, App.Planning.DeltaTotals heat)
        {
            int labelX = panelRect.Left + 11;
            int sectionWidth = Math.Max(180, panelRect.Width - 22);
            int labelWidth = 64;
            int cellGap = 6;
            int cellWidth = Math.Max(28, Math.Min(MiniHeatCellWidth, (sectionWidth - labelWidth - (cellGap * 2)) / 3));
            int barHeight = Math.Max(8, MiniHeatBarHeight);
            // The scale is the larger of the floor and heat.MaxAbs(), so the cell with the largest
            // magnitude fills its half, unless the floor is bigger.
            double scale = Math.Max(Math.Max(MiniHeatAutoScaleFloor, 0.1), heat.MaxAbs());

            using (SolidBrush labelBrush = new SolidBrush(Color.Gainsboro))
            {
                // Drawn 1 px above the cell top and confined to the label column that sits left of
                // the cells.
                g.DrawString(title + Resources.TextResources.cA() + FormatSigned(heat.Total()), font, labelBrush, new PointF(labelX, y - 1f));
            }

            int cellsLeft = labelX + labelWidth;
            DrawMiniHeatCell(g, font, new Rectangle(cellsLeft, (int)Math.Round(y), cellWidth, barHeight), Resources.TextResources.Ct(), heat.gjg, scale);
            DrawMiniHeatCell(g, font, new Rectangle(cellsLeft + cellWidth + cellGap, (int)Math.Round(y), cellWidth, barHeight), Resources.TextResources.aE(), heat.gjh, scale);
            DrawMiniHeatCell(g, font, new Rectangle(cellsLeft + ((cellWidth + cellGap) * 2), (int)Math.Round(y), cellWidth, barHeight), Resources.TextResources.Cu(), heat.B, scale);
        }

        /// <summary>
        /// Draws a bar that grows from the centre: values of zero or more fill to the right in
        /// green, negatives fill to the left in red. Length is |value| / scale, clamped, times half
        /// the width less 2. With width 45, halfWidth is 20, so value 3 at scale 6 fills 10 px to
        /// the right and value -6 fills 20 px to the left. The fill is at least 1 px, so zero still
        /// shows a sliver on the green side.
        /// </summary>
        private void DrawMiniHeatCell(Graphics g, Font font, Rectangle rect, string label, double value, double scale)
        {
            // Floors the size so halfWidth and the inner fill height never collapse to zero or
            // below.
            rect.Width = Math.Max(24, rect.Width);
            rect.Height = Math.Max(8, rect.Height);
            int midX = rect.Left + (rect.Width / 2);
            int halfWidth = Math.Max(1, (rect.Width / 2) - 2);
            // The 0.0001 floor keeps the division finite even if scale arrives as zero.
            double normalized = Clamp01(Math.Abs(value) / Math.Max(scale, 0.0001));
            int fillWidth = Math.Max(1, (int)Math.Round(halfWidth * normalized));
            Rectangle fillRect = value >= 0
                ? new Rectangle(midX, rect.Top + 1, fillWidth, Math.Max(1, rect.Height - 2))
                : new Rectangle(midX - fillWidth, rect.Top + 1, fillWidth, Math.Max(1, rect.Height - 2));
            Color fillColor = value >= 0
                ? Color.FromArgb(195, 52, 181, 108)
                : Color.FromArgb(195, 216, 88, 88);

            using (SolidBrush bg = new SolidBrush(Color.FromArgb(85, 255, 255, 255)))
            using (SolidBrush fillBrush = new SolidBrush(fillColor))
            using (Pen borderPen = new Pen(Color.FromArgb(150, 220, 220, 220), 1f))
            using (Pen guidePen = new Pen(Color.FromArgb(110, 240, 240, 240), 1f))
            using (SolidBrush labelBrush = new SolidBrush(Color.White))
            {
                // Background, fill, centre divider, outline, then the label, so the label stays
                // readable over the fill.
                g.FillRectangle(bg, rect);
                g.FillRectangle(fillBrush, fillRect);
                g.DrawLine(borderPen, midX, rect.Top + 1, midX, rect.Bottom - 2);
                g.DrawRectangle(guidePen, rect);
                g.DrawString(label, font, labelBrush, rect.Left + 3f, rect.Top - 1f);
            }
        }

        /// <summary>
        /// Draws a rounded badge with the alignment state and the signed alignment value, placed 2
        /// px below startY at the panel's text indent. Width is the text plus padding X on each
        /// side. Height is the text plus padding Y plus 2, and the text sits half of padding Y down
        /// from the top. The fill is GetAlignmentBadgeColor(state) at alpha 185.
        /// </summary>
        private void DrawPanelAlignmentBadge(Graphics g, Rectangle panelRect, float startY, AlignmentState state, double alignment)
        {
            string badgeText = Resources.TextResources.aEB() + FormatAlignmentState(state) + Resources.TextResources.cA() + FormatSigned(alignment);
            int paddingX = Math.Max(4, AlignmentBadgePaddingX);
            int paddingY = Math.Max(4, AlignmentBadgePaddingY);

            using (Font badgeFont = new Font(Resources.TextResources.aD(), 8.5f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(badgeText, badgeFont);
                int badgeWidth = (int)Math.Ceiling(size.Width) + (paddingX * 2);
                int badgeHeight = (int)Math.Ceiling(size.Height) + paddingY + 2;
                Rectangle badgeRect = new Rectangle(panelRect.Left + 11, (int)Math.Round(startY + 2f), badgeWidth, badgeHeight);

                using (GraphicsPath badgePath = CreateRoundedRect(badgeRect, 8))
                using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(185, GetAlignmentBadgeColor(state))))
                using (Pen badgeBorderPen = new Pen(Color.FromArgb(235, 255, 255, 255), 1.1f))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                {
                    g.FillPath(badgeBrush, badgePath);
                    g.DrawPath(badgeBorderPen, badgePath);
                    g.DrawString(badgeText, badgeFont, textBrush, badgeRect.Left + paddingX, badgeRect.Top + (paddingY * 0.5f));
                }
            }
        }

        /// <summary>
        /// Centres the panel but keeps it 12 px from both edges. If it cannot fit between the
        /// margins, it is pinned to the left margin. In a 1000 px client a 340 px panel goes to x
        /// 330. In a 300 px client, safeRightX is 300 − 340 − 12 = −52, below 12, so the panel
        /// starts at x 12.
        /// </summary>
        private int ResolvePanelX(Rectangle clientRect, int panelWidth, bool useCompactTradingPanel)
        {
            int edgeMargin = 12;
            int centeredX = clientRect.Left + ((clientRect.Width - panelWidth) / 2);
            int safeLeft = clientRect.Left + edgeMargin;
            int safeRightX = clientRect.Right - panelWidth - edgeMargin;
            if (safeRightX < safeLeft)
                return safeLeft;

            return Math.Max(safeLeft, Math.Min(centeredX, safeRightX));
        }

        /// <summary>
        /// Draws four badges left to right with 6 px gaps: regime, exec, suppression and MTF. Each
        /// uses its own builder and colour resolver. The regime badge swaps a default Strength for
        /// SignalStrength.a, as the pocket colours do. The returned Y is 26 px below the row start.
        /// </summary>
        private float DrawTradingPanelStatusBadges(Graphics g, Rectangle panelRect, float startY, App.Planning.IndicatorState snapshot)
        {
            float x = panelRect.Left + 9f;
            float y = startY;
            float maxRight = panelRect.Right - 9f;

            using (Font badgeFont = new Font(Resources.TextResources.aD(), 8.8f, FontStyle.Bold))
            {
                x = DrawPanelStatusBadge(g, badgeFont, x, y, maxRight, BuildPanelRegimeBadgeText(snapshot), GetSignalColor(snapshot.gqo, snapshot.RegimeState, snapshot.Strength == default(SignalStrength) ? SignalStrength.a : snapshot.Strength)) + 6f;
                x = DrawPanelStatusBadge(g, badgeFont, x, y, maxRight, BuildPanelExecBadgeText(snapshot), ResolveExecBadgeColor(snapshot)) + 6f;
                x = DrawPanelStatusBadge(g, badgeFont, x, y, maxRight, BuildPanelSuppressionBadgeText(snapshot), ResolveSuppressionBadgeColor(snapshot)) + 6f;
                DrawPanelStatusBadge(g, badgeFont, x, y, maxRight, BuildPanelMtfBadgeText(snapshot), ResolveMtfBadgeColor(snapshot));
            }

            return y + 26f;
        }

        /// <summary>
        /// Sizes a badge as the text plus 18 px across and 8 px down. A badge that would pass
        /// maxRight is shifted left so it ends there, and is never moved past x 0. Crowded badges
        /// therefore overlap the previous one instead of wrapping. The right edge is returned so
        /// callers can chain the next badge.
        /// </summary>
        private float DrawPanelStatusBadge(Graphics g, Font font, float x, float y, float maxRight, string text, Color fillColor)
        {
            SizeF textSize = g.MeasureString(text, font);
            float width = (float)Math.Ceiling(textSize.Width) + 18f;
            float height = (float)Math.Ceiling(textSize.Height) + 8f;
            if (x + width > maxRight)
            {
                x = maxRight - width;
                if (x < 0f)
                    x = 0f;
            }

            Rectangle rect = new Rectangle((int)Math.Round(x), (int)Math.Round(y), (int)Math.Ceiling(width), (int)Math.Ceiling(height));
            using (GraphicsPath path = CreateRoundedRect(rect, 8))
            using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(216, fillColor)))
            using (Pen borderPen = new Pen(Color.FromArgb(190, 255, 255, 255), 1f))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            {
                g.FillPath(fillBrush, path);
                g.DrawPath(borderPen, path);
                g.DrawString(text, font, textBrush, rect.Left + 9f, rect.Top + 3f);
            }

            return rect.Right;
        }

        /// <summary>
        /// Lists the total and then the three parts in the same order as the heat cells (gjg, gjh,
        /// B), each signed.
        /// </summary>
        private static string BuildCompactHeatSummaryLine(string title, App.Planning.DeltaTotals heat)
        {
            return title + Resources.TextResources.aEb()
                + FormatSigned(heat.Total()) + Resources.TextResources.aEC()
                + FormatSigned(heat.gjg) + Resources.TextResources.Dj()
                + FormatSigned(heat.gjh) + Resources.TextResources.Dj()
                + FormatSigned(heat.B);
        }

        /// <summary>
        /// Only the sign matters: any positive value maps to kd, any negative to kE, and zero to
        /// aEc.
        /// </summary>
        private static string FormatSignalDirection(int signalDirection)
        {
            if (signalDirection > 0)
                return Resources.TextResources.kd();

            if (signalDirection < 0)
                return Resources.TextResources.kE();

            return Resources.TextResources.aEc();
        }

        /// <summary>
        /// Joins four localized parts with OD: regime, direction from gpb, strength, and zone band
        /// from gos. A null snapshot yields aED.
        /// </summary>
        internal static string BuildTradingPrimarySummaryLine(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.aED();

            return FormatRegimeKorean(snapshot.RegimeState)
                + Resources.TextResources.OD()
                + FormatSignalDirectionKorean(snapshot.gpb)
                + Resources.TextResources.OD()
                + FormatSignalStrengthKorean(snapshot.Strength)
                + Resources.TextResources.OD()
                + FormatZoneBandKorean(snapshot.gos);
        }

        /// <summary>
        /// The list always holds the flow, action, reason and MTF entries in that order. One of
        /// these can be an empty string when its body is blank, because PrefixNarrativeLine returns
        /// empty and the entry is still kept. The profile line and the live 15m detail line are
        /// appended only when non-blank, the latter only if ShouldExpandLive15mNarrative allows it,
        /// so there are at most six lines.
        /// </summary>
        internal static List<string> BuildNarrativeTradingPanelLines(App.Planning.IndicatorState snapshot, App.Planning.IndicatorState comparisonSnapshot, bool includeLvnNarrative)
        {
            List<string> lines = new List<string>(6)
            {
                PrefixNarrativeLine(Resources.TextResources.aEd(), BuildNarrativeCompactFlowLine(snapshot)),
                PrefixNarrativeLine(Resources.TextResources.aEE(), BuildNarrativeCompactActionLine(snapshot)),
                PrefixNarrativeLine(Resources.TextResources.aEe(), BuildNarrativeCompactReasonLine(snapshot)),
                PrefixNarrativeLine(Resources.TextResources.aEF(), BuildNarrativeCompactMtfLine(snapshot))
            };

            string profileLine = BuildNarrativeCompactProfileLine(snapshot, includeLvnNarrative);
            if (!string.IsNullOrWhiteSpace(profileLine))
                lines.Add(PrefixNarrativeLine(Resources.TextResources.aEf(), profileLine));

            if (ShouldExpandLive15mNarrative(snapshot, comparisonSnapshot))
            {
                string live15mDetailLine = BuildNarrativeCompactLive15mDetailLine(snapshot);
                if (!string.IsNullOrWhiteSpace(live15mDetailLine))
                    lines.Add(PrefixNarrativeLine(Resources.TextResources.VC(), live15mDetailLine));
            }

            return lines;
        }

        /// <summary>
        /// A blank body yields an empty string rather than a bare label.
        /// </summary>
        private static string PrefixNarrativeLine(string label, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return string.Empty;

            return label + Resources.TextResources.DF() + body;
        }

        /// <summary>
        /// Regimes f and G share one text, and H and h share another. Every other regime falls
        /// through to the sign of ResolveSnapshotRegimeDirection.
        /// </summary>
        private static string BuildNarrativeCompactFlowLine(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.aEG();

            switch (snapshot.RegimeState)
            {
                case MarketRegime.f:
                case MarketRegime.G:
                    return Resources.TextResources.aEg();
                case MarketRegime.H:
                case MarketRegime.h:
                    return Resources.TextResources.aEH();
            }

            int signalDirection = ResolveSnapshotRegimeDirection(snapshot);
            if (signalDirection > 0)
                return Resources.TextResources.aEh();
            if (signalDirection < 0)
                return Resources.TextResources.aEI();
            return Resources.TextResources.aEi();
        }

        /// <summary>
        /// Several regimes share texts (a, d and E; B, F and f). Regimes not listed, H and h among
        /// them, get aEJ, the same text as a null snapshot.
        /// </summary>
        private static string BuildNarrativeCompactActionLine(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.aEJ();

            switch (snapshot.RegimeState)
            {
                case MarketRegime.A:
                    return Resources.TextResources.aEj();
                case MarketRegime.a:
                case MarketRegime.d:
                case MarketRegime.E:
                    return Resources.TextResources.aEK();
                case MarketRegime.e:
                    return Resources.TextResources.aEk();
                case MarketRegime.B:
                case MarketRegime.F:
                case MarketRegime.f:
                    return Resources.TextResources.aEL();
                case MarketRegime.G:
                    return Resources.TextResources.aEl();
                case MarketRegime.b:
                    return Resources.TextResources.aEM();
                case MarketRegime.C:
                    return Resources.TextResources.aEm();
                case MarketRegime.c:
                    return Resources.TextResources.aEN();
                case MarketRegime.D:
                    return Resources.TextResources.aEn();
            }

            return Resources.TextResources.aEJ();
        }

        /// <summary>
        /// Each listed regime has its own text. Unlisted regimes get aEV, which differs from the
        /// aEO returned for a null snapshot.
        /// </summary>
        private static string BuildNarrativeCompactReasonLine(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.aEO();

            switch (snapshot.RegimeState)
            {
                case MarketRegime.A:
                    return Resources.TextResources.aEo();
                case MarketRegime.a:
                    return Resources.TextResources.aEP();
                case MarketRegime.d:
                    return Resources.TextResources.aEp();
                case MarketRegime.E:
                    return Resources.TextResources.aEQ();
                case MarketRegime.e:
                    return Resources.TextResources.aEq();
                case MarketRegime.B:
                    return Resources.TextResources.aER();
                case MarketRegime.F:
                    return Resources.TextResources.aEr();
                case MarketRegime.f:
                    return Resources.TextResources.aES();
                case MarketRegime.G:
                    return Resources.TextResources.aEs();
                case MarketRegime.b:
                    return Resources.TextResources.aET();
                case MarketRegime.C:
                    return Resources.TextResources.aEt();
                case MarketRegime.c:
                    return Resources.TextResources.aEU();
                case MarketRegime.D:
                    return Resources.TextResources.aEu();
            }

            return Resources.TextResources.aEV();
        }

        /// <summary>
        /// Flags are checked in a fixed order: gsn missing, then gub, gua and gtr. After that,
        /// thresholds on Bj and BK apply. Strong texts need both values past ±0.6 and ±0.4 with the
        /// same sign. Otherwise the positive checks run first, so a mixed case such as Bj 0.5 with
        /// BK −0.5 gives aEZ. Bj 0.1 with BK −0.5 reaches the negative check and gives aEz.
        /// </summary>
        private static string BuildNarrativeCompactMtfLine(App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null)
                return Resources.TextResources.aEv();

            if (!snapshot.gsn)
                return Resources.TextResources.aEW();
            if (snapshot.gub)
                return Resources.TextResources.aEw();
            if (snapshot.gua)
                return Resources.TextResources.aEX();
            if (snapshot.gtr)
                return Resources.TextResources.aEx();

            double fractalAlignment = snapshot.Bj;
            double intervalCv = snapshot.BK;
            if (fractalAlignment >= 0.6 && intervalCv >= 0.4)
                return Resources.TextResources.aEY();
            if (fractalAlignment <= -0.6 && intervalCv <= -0.4)
                return Resources.TextResources.aEy();
            if (fractalAlignment > 0.2 || intervalCv > 0.2)
                return Resources.TextResources.aEZ();
            if (fractalAlignment < -0.2 || intervalCv < -0.2)
                return Resources.TextResources.aEz();
            return Resources.TextResources.aeA();
        }

        /// <summary>
        /// A null snapshot yields empty, so the caller adds no profile line. The flag chooses
        /// between the LVN body and the fixed aea text. gpc is formatted with bQ and wrapped by aeB
        /// and aeb.
        /// </summary>
        private static string BuildNarrativeCompactProfileLine(App.Planning.IndicatorState snapshot, bool includeLvnNarrative)
        {
            if (snapshot == null)
                return string.Empty;

            string context = includeLvnNarrative ? BuildNarrativeCompactProfileBody(snapshot) : Resources.TextResources.aea();
            return Resources.TextResources.aeB() + snapshot.gpc.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aeb() + context;
        }
    }
}
