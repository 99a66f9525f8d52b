/*
 * Draws a small glyph button on the main chart window and, while the panel is open, a
 * quick-settings panel beside it with a fixed left column and up to four row columns. The panel
 * has a master toggle, expandable style lists, three stepper rows and category toggles, and the
 * columns are built from row lists gated by module checks and by QuickPanelCollapsedMask. Each
 * pass rebuilds, from the current field values, a list of hit rectangles tagged with an id and a
 * sub-code, plus a list of wheel zones. These are stored in _fpqItems and _fpqWheelZones only when
 * the pass finishes, so clicks and wheel events can be matched against exactly what was painted.
 * Expansion state lives in the _fpqStyleOpen and _fpqTapeOpen bit fields, and the current text of
 * each stepper is recorded in _fpqTypeCur.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TradingPlatform.BusinessLayer;
using Contracts;
using Trading;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Gates the whole module together with the Level1 component rule. When either is off, the
        /// button rectangle is cleared and nothing is drawn.
        /// </summary>
        [InputParameter("Footprint quick panel", 2711)] public bool FootprintQuickPanelEnabled = true;
        /// <summary>
        /// Read through a clamp to 0..6 before it indexes FpqBarStyleNames, so an out-of-range
        /// stored value still draws a valid name.
        /// </summary>
        [InputParameter("Footprint: bar style", 2712, 0, 6, 1, 0)] public int FootprintBarStyle;
        [InputParameter("Footprint: volume on bar", 2713)] public bool FootprintShowVolumeOnBar = true;
        [InputParameter("Footprint: delta on bar", 2714)] public bool FootprintShowDeltaOnBar = true;
        /// <summary>
        /// The panel clamps this to 1..100 for display and greys the [-] at 1 and the [+] at 100.
        /// </summary>
        [InputParameter("Footprint: value area %", 2715, 1, 100, 1, 0)] public int FootprintValueAreaPercent = 70;
        /// <summary>
        /// Shown only when FootprintShowValueArea is on, and then as list entry style+1, because
        /// entry 0 of FpqVaLabels stands for the hidden state.
        /// </summary>
        [InputParameter("Footprint: value area style", 2716, 0, 2, 1, 0)] public int FootprintValueAreaStyle;
        /// <summary>
        /// The stepper for this value greys [-] at 1 and [+] at 500, which match this attribute's
        /// bounds.
        /// </summary>
        [InputParameter("Zero print min volume", 2717, 1, 500, 1, 0)] public int ZeroPrintMinVol = 1;
        [InputParameter("Absorption on chart", 2718)] public bool AbsorptionShowOnChart = true;
        [InputParameter("Aggression buckets on chart", 2719)] public bool AggressionBucketShowOnChart = true;
        [InputParameter("Big trades: lane stacking", 2720)] public bool BTLaneStackingEnabled;
        [InputParameter("Big trades: importance level of detail", 2721)] public bool BigTradeImportanceLodEnabled = true;
        [InputParameter("Big trades: split bubbles", 2722)] public bool BigTradeBubbleSplit;
        [InputParameter("Range profile LVN bands", 2723)] public bool RangeProfileLvnBands;
        [InputParameter("Volume shelves", 2724)] public bool VolumeShelfEnabled;
        /// <summary>
        /// The stepper for this value greys [-] at 1.5 and [+] once it reaches ModeTransitionDelta.
        /// It does not compare against this attribute's upper bound.
        /// </summary>
        [InputParameter("Volume shelves: strength", 2725, 1.5, 10, 0.1, 1)] public double VolumeShelfStrength = 2.5;
        [InputParameter("Volume shelves: max active", 2726, 1, 40, 1, 0)] public int VolumeShelfMaxActive = 12;
        [InputParameter("Volume shelves: label mode", 2727, 0, 2, 1, 0)] public int VolumeShelfLabelMode = 1;
        [InputParameter("Volume shelves: min volume", 2728, 0, 50000, 1, 0)] public int VolumeShelfMinVolume;
        [InputParameter("Volume shelves: max labels", 2729, 0, 200, 1, 0)] public int VolumeShelfLabelMax = 20;
        /// <summary>
        /// Clamped to 1..3 before display, and shown wrapped in the text from TextResources.aBU and
        /// adC.
        /// </summary>
        [InputParameter("Volume shelves: min scales", 2730, 1, 3, 1, 0)] public int VolumeShelfMinScales = 2;
        [InputParameter("Volume shelves: show min volume", 2731, 0, 100000, 1, 0)] public int VolumeShelfShowMin;
        /// <summary>
        /// Read once per draw into a local. Each set bit hides the rows of one section while its
        /// header stays visible.
        /// </summary>
        [InputParameter("Quick panel collapsed mask", 2732)] public int QuickPanelCollapsedMask;
        /// <summary>
        /// _fpqOpen decides whether the panel is drawn at all, and it is forced back to false
        /// whenever overlay menu slot 2 is not held by this panel. _fpqBtnHover only brightens the
        /// glyph.
        /// </summary>
        private bool _fpqOpen, _fpqBtnHover;
        /// <summary>
        /// Holds the last drawn button rectangle, or Rectangle.Empty while the module is inactive,
        /// so a hit test against it misses.
        /// </summary>
        private Rectangle _fpqBtnRect;
        /// <summary>
        /// _fpqStyleOpen uses bits 0, 1, 3 and 4 for the bar style, scheme, value-area and candle
        /// lists (values 1, 2, 8 and 16 in the height sum). _fpqTapeOpen bit n marks the kind-2 row
        /// whose option bit is n+4 as expanded.
        /// </summary>
        private int _fpqStyleOpen, _fpqTapeOpen;
        /// <summary>
        /// UTC tick count of the last action press. A value of 0 disables the flash, and otherwise
        /// the action button shows alternate text until FuelBurstCollapseRatio seconds have passed.
        /// </summary>
        private long _fpqActFlashTk;
        /// <summary>
        /// Hit rectangles from the last complete draw. sub is 0 for a toggle, expand or [-] click,
        /// 1 for [+], 2 for a stepper value box, or the chosen option index. The list is null while
        /// the panel is closed.
        /// </summary>
        private List<(Rectangle r, int id, int sub)> _fpqItems;
        /// <summary>
        /// Full-width row rectangles of every stepper, paired with the stepper's type id, from the
        /// last complete draw.
        /// </summary>
        private List<(Rectangle r, int id)> _fpqWheelZones;
        #region FpQuickPanel

        /// <summary>
        /// When topBtn is null this is the primary pass: it places the button itself, counts it and
        /// publishes a redraw callback. The callback calls back in with the same rectangle, which
        /// skips both the counting and the publishing, so the call does not recurse.
        /// </summary>
        private void DrawFpQuickPanelIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, Rectangle? topBtn = null)
        {
            // Runs before any early return, so it executes on every paint even when the panel or
            // module is off.
            FpqDrainTyped();
            if (g == null || chartWindow == null) return;
            // Clearing the rectangle here keeps a button from an earlier enabled state from still
            // being hit-tested.
            if (!IsModuleActive(FootprintQuickPanelEnabled, ComponentRegistry.ComponentRule.Level1))
            { _fpqBtnRect = Rectangle.Empty; return; }
            // Only the main window gets the button. Other panes return without touching
            // _fpqBtnRect.
            if (!chartWindow.IsMainWindow) return;
            // Closing here also drops the hit list, so clicks cannot reach rows from a panel that
            // is no longer shown.
            if (_fpqOpen && !OvMenuMine(2)) { _fpqOpen = false; _fpqItems = null; }
            try
            {
                EnsureRpMouseHook();
                Rectangle clip = chartWindow.ClientRectangle;
                int btnX = clip.Left + 8;
                // The default button sits 8 px inside the left edge, at the shared quick-button Y,
                // as an OvQuickBtnSize square.
                Rectangle btn = topBtn ?? new Rectangle(btnX, OvQuickBtnY(clip), OvQuickBtnSize, OvQuickBtnSize);
                if (topBtn == null) _ovQuickBtnDrawn++;
                btnX = btn.X;
                int btnY = btn.Y;
                bool btnHover = _fpqBtnHover;
                DrawGlyphButtonFrame(g, btn, btnHover, _fpqOpen);
                // The glyph is a 16x15 grid placed 5 px inside the button and split at sxR =
                // bx0+8. Each cell fill is 8-3 = 5 px wide on both sides.
                int bx0 = btnX + 5, by0 = btnY + 5;
                int sxR = bx0 + 8;
                int wL = sxR - bx0 - 3;
                int wR = bx0 + 16 - sxR - 3;
                Color tap = Color.FromArgb(120, 200, 235);
                using (var tb = new SolidBrush(tap))
                using (var edge = new Pen(Color.FromArgb(btnHover ? 235 : 195, 150, 168, 186), 1f))
                {
                    // Alpha per row for the left and right cells. Rows are drawn 3 px tall at
                    // offsets 1, 6 and 11, between the grid lines at +5 and +10.
                    int[] lA = btnHover ? new[] { 120, 240, 155 } : new[] { 95, 225, 125 };
                    int[] lB = btnHover ? new[] { 240, 140, 255 } : new[] { 220, 110, 240 };
                    for (int s = 0; s < 3; s++)
                    {
                        int ty = by0 + s * 5 + 1;
                        tb.Color = Color.FromArgb(lA[s], tap.R, tap.G, tap.B);
                        g.FillRectangle(tb, bx0 + 2, ty, wL, 3);
                        tb.Color = Color.FromArgb(lB[s], tap.R, tap.G, tap.B);
                        g.FillRectangle(tb, sxR + 2, ty, wR, 3);
                    }
                    g.DrawRectangle(edge, bx0, by0, 16, 15);
                    g.DrawLine(edge, sxR, by0, sxR, by0 + 15);
                    g.DrawLine(edge, bx0, by0 + 5, bx0 + 16, by0 + 5);
                    g.DrawLine(edge, bx0, by0 + 10, bx0 + 16, by0 + 10);
                }
                // Stored after drawing so the hover and click code tests the same rectangle that
                // was just painted.
                _fpqBtnRect = btn;
                // The callback is published only while open. Publishing null on a closed pass
                // withdraws any earlier callback.
                if (topBtn == null) OvMenuPublishTop(2, _fpqOpen ? (Action<object>)(o => DrawFpQuickPanelIfEnabled(o as Graphics, chartWindow, btn)) : null);
                // On a closed pass both hit lists are cleared, so only the button itself stays
                // clickable.
                if (!_fpqOpen) { _fpqItems = null; _fpqWheelZones = null; return; }

                var items = new List<(Rectangle r, int id, int sub)>(24);
                var wheelZones = new List<(Rectangle r, int id)>(2);
                // Left-column category toggles as label, current state and click id. Their count
                // also feeds plBaseH.
                var typeP = new (string label, bool on, int id)[] {
                    (TextResources.acI(), ShowPocHighlight, 2),
                    (TextResources.aci(), FootprintShowVolumeOnBar, 4),
                    (TextResources.acJ(), FootprintShowDeltaOnBar, 5),
                    (TextResources.acj(), FootprintDeltaShadowEnabled, 8),
                };
                bool liveOn = IsModuleActive(true, ComponentRegistry.ComponentRule.Level11);
                bool footprintSub = IsModuleActive(true, ComponentRegistry.ComponentRule.Level1);
                bool bookSub = IsModuleActive(true, ComponentRegistry.ComponentRule.Level13);
                // Row kinds used below: 0 header, 1 toggle, 2 drop-down with options, 3 stepper, 4
                // indented toggle, 6 boxed on/off, 7 action button. Stepper ids in the 100s are
                // mapped to type ids in the 200s by the switch further down.
                var syrotorRows = new List<(int k, string label, bool on, int id)> {
                    (2, TextResources.acK() + CurrentSymbolPresetName(), false, 130),
                    (1, TextResources.ack(), PowerTradeShowMarkers, 301),
                    (3, TextResources.acL(), true, 110),
                    (3, TextResources.acl(), true, 114),
                    (4, TextResources.acM(), BTLaneStackingEnabled, 315),
                    (4, TextResources.acm(), BTAdaptiveApplyToMarkers, 316),
                    (4, TextResources.acN(), BigTradeImportanceLodEnabled, 319),
                    (4, TextResources.acn(), BigTradeBubbleSplit, 341),
                    (4, TextResources.acO(), BigTradeListEnabled, 340),
                    (1, TextResources.aco(), AggressionBucketShowOnChart, 302),
                    (3, TextResources.acP(), true, 111),
                    (1, TextResources.acp(), AbsorptionShowOnChart, 303),
                    (3, TextResources.acQ(), true, 112),
                };
                // The row for ReloadMarkersEnabled exists only when the Level1 rule is active.
                if (footprintSub) syrotorRows.Add((1, TextResources.acq(), ReloadMarkersEnabled, 313));
                var rowsFP = new List<(int k, string label, bool on, int id)>(6);
                if (footprintSub)
                {
                    rowsFP.Add((1, TextResources.acR(), FootprintStackedZoneExtendEnabled, 304));
                    rowsFP.Add((1, TextResources.acr(), FootprintPocExtendEnabled, 305));
                    rowsFP.Add((1, TextResources.acS(), FootprintUnfinishedAuctionShow, 306));
                    rowsFP.Add((1, TextResources.acs(), ZeroPrintEnabled, 312));
                    // The zero-print minimum stepper appears only while zero prints are on, so
                    // turning them off shrinks the column.
                    if (ZeroPrintEnabled) rowsFP.Add((3, TextResources.acT(), true, 120));
                }
                rowsFP.Add((1, TextResources.act(), VolumeShelfEnabled, 320));
                // The seven shelf steppers are listed only while shelves are enabled.
                if (VolumeShelfEnabled)
                {
                    rowsFP.Add((3, TextResources.acU(), true, 121));
                    rowsFP.Add((3, TextResources.acu(), true, 122));
                    rowsFP.Add((3, TextResources.acV(), true, 123));
                    rowsFP.Add((3, TextResources.acv(), true, 125));
                    rowsFP.Add((3, TextResources.acW(), true, 128));
                    rowsFP.Add((3, TextResources.acw(), true, 126));
                    rowsFP.Add((3, TextResources.acX(), true, 127));
                }
                // BarPoc needs the Level11 rule and bid/ask walls need Level13. The other
                // footprint rows above depend on Level1 or on nothing.
                if (liveOn) rowsFP.Add((1, TextResources.acx(), BarPocEnabled, 307));
                if (bookSub) rowsFP.Add((1, TextResources.acY(), BidAskWallsEnabled, 309));
                var rowsFullRP = new List<(int k, string label, bool on, int id)>(3);
                // With Level11 inactive, both the range-profile list and the tape list stay empty,
                // and only their headers are drawn.
                if (liveOn)
                {
                    rowsFullRP.Add((1, TextResources.acy(), RangeProfileEnabled, 308));
                    rowsFullRP.Add((1, TextResources.acZ(), RangeProfileLvnBands, 311));
                    rowsFullRP.Add((1, TextResources.acz(), RangeProfileTapeHistogram, 318));
                }
                var rowsTape = new List<(int k, string label, bool on, int id)>(9);
                if (liveOn)
                {
                    rowsTape.Add((1, TextResources.aDA(), BarStatsGridEnabled, 9));
                    rowsTape.Add((3, TextResources.aDa(), true, 129));
                    rowsTape.Add((1, TextResources.aDB(), BarStatsShowTapeSpeed, 314));
                    // Indexes are clamped to 0..7 and 0..2 so the name arrays are never read out
                    // of range, whatever the stored setting.
                    rowsTape.Add((2, TextResources.aDb() + FpqTapeDataNames[Math.Max(0, Math.Min(7, BarStatsTapeMeterData))], true, 104));
                    rowsTape.Add((2, TextResources.aDC() + FpqTapeStyleNames[Math.Max(0, Math.Min(2, BarStatsTapeSpeedStyle))], true, 105));
                    // A period of 2 or more counts as fixed. Only then does the period stepper (id
                    // 109) appear, and that stepper greys [-] at 2.
                    bool tpFixed = BarStatsTapeControlPeriod >= 2;
                    string tpLabel = TextResources.aDc() + (!tpFixed ? TextResources.aDE()
                        : (BarStatsTapeControlType == 1 ? TextResources.aDd() : TextResources.aDD()));
                    rowsTape.Add((2, tpLabel, true, 106));
                    if (tpFixed) rowsTape.Add((3, TextResources.aDe(), true, 109));
                    rowsTape.Add((2, TextResources.aDF() + FpqTapeAlertNames[Math.Max(0, Math.Min(2, TapeHotAlertMode))], true, 107));
                    rowsTape.Add((1, TextResources.aDf(), BarStatsTapeVolBackdrop, 317));
                }
                var rowsOverlays = new List<(int k, string label, bool on, int id)>(2);
                rowsOverlays.Add((1, TextResources.aDG(), OverlayLegendEnabled, 310));

                // Bit n of the mask hides the rows of section n but keeps its header. The bits are
                // 0 syrotorRows, 1 rowsFP, 2 rowsFullRP, 3 rowsTape, 4 rowsOverlays and 5 rowsServer.
                int cm = QuickPanelCollapsedMask;
                var payload = new List<(int k, string label, bool on, int id)>[4];
                for (int i = 0; i < 4; i++) payload[i] = new List<(int, string, bool, int)>();
                // Each call adds a header row with id 0 and, unless the section's bit is set in
                // cm, all of the section's rows. An empty header string becomes "·", so the header
                // line is never blank.
                void addP(int col, string h, int bit, List<(int k, string label, bool on, int id)> rs)
                { payload[col].Add((0, string.IsNullOrEmpty(h) ? "·" : h, false, 0)); if ((cm & (1 << bit)) == 0) foreach (var r in rs) payload[col].Add(r); }
                // Columns 0 to 2 receive these sections in this order. Column 1 gets the range
                // profile first and then the overlays, so overlays sit under it.
                addP(0, TextResources.aDg(), 0, syrotorRows);
                addP(0, TextResources.aDH(), 1, rowsFP);
                addP(1, TextResources.aDh(), 2, rowsFullRP);
                addP(2, TextResources.aDI(), 3, rowsTape);
                addP(1, TextResources.aDi(), 4, rowsOverlays);

                bool sysOn = IsModuleActive(true, ComponentRegistry.ComponentRule.Level16);
                var rowsServer = new List<(int k, string label, bool on, int id)>(10) {
                    (1, TextResources.aDJ(), VtQpAutoProfile, 351),
                    (4, TextResources.aDj(), VtQpExtend, 352),
                    (4, TextResources.aDK(), VtQpBand, 353),
                    (7, TextResources.aDk(), true, 355),
                    (4, TextResources.aDL(), VtQpTouchVerdict, 356),
                    (6, TextResources.aDl(), VtQpSessionAuto, 354),
                    (3, TextResources.aDM(), true, 115),
                    (3, TextResources.aDm(), true, 116),
                    (3, TextResources.aDN(), true, 117),
                    (3, TextResources.aDn(), true, 118),
                    (3, TextResources.aDO(), true, 119),
                };
                // Column 3 is filled only when the Level16 rule is active. Otherwise it stays
                // empty, and both its title and its divider are skipped.
                if (sysOn) addP(3, TextResources.aDo(), 5, rowsServer);
                // One title per payload column, indexed by column. The fourth title differs with
                // sysOn, but it is drawn only when that column has rows.
                var colTitles = new string[] {
                    TextResources.aDP(), TextResources.aDp(), TextResources.aDQ(),
                    sysOn ? TextResources.aDq() : TextResources.DefaultSymbolName()
                };

                // Each open style list adds 19 px per option. For example, a list with 7 names
                // adds 133 px when open.
                int styleX = 0;
                if ((_fpqStyleOpen & 1) != 0) styleX += FpqBarStyleNames.Length * 19;
                if ((_fpqStyleOpen & 2) != 0) styleX += FpqSchemeNames.Length * 19;
                if ((_fpqStyleOpen & 8) != 0) styleX += FpqVaLabels.Length * 19;
                if ((_fpqStyleOpen & 16) != 0) styleX += FpqCandleStyleNames.Length * 19;
                // 182 is the fixed left-column content: master toggle 19, header 15, four style
                // rows 76, three steppers 57, group header 15. With four category toggles the
                // total is 258 plus styleX.
                int plBaseH = 182 + 19 * typeP.Length + styleX;
                int maxRows = 0, maxRowsSyrotor = 0, activeCols = 0;
                foreach (var col in payload)
                {
                    // Empty columns are skipped here and again when drawing, so activeCols counts
                    // only the columns that get painted.
                    if (col.Count == 0) continue;
                    activeCols++;
                    int rh = 0, rhSyrotor = 0;
                    foreach (var app in col)
                    {
                        // Headers are 15 px and all other rows 19 px. rh also counts the options
                        // under expanded kind-2 rows and rhSyrotor does not, which matches the
                        // plH/plHSyrotor split below.
                        int h = app.k == 0 ? 15 : 19;
                        rh += h;
                        rhSyrotor += h;
                        if (app.k == 2)
                        {
                            // Only rows whose option bit is at least 4 can expand, because their
                            // flag sits at bit pbit-4 of _fpqTapeOpen.
                            var popt0 = FpqTapeRowOpts(app.id, out int pid0, out int pcur0, out int pbit0);
                            if (popt0 != null && pbit0 >= 4 && (_fpqTapeOpen & (1 << (pbit0 - 4))) != 0) rh += popt0.Length * 19;
                        }
                    }
                    // The tallest column decides the height, so shorter columns leave blank space
                    // beneath them.
                    if (rh > maxRows) maxRows = rh;
                    if (rhSyrotor > maxRowsSyrotor) maxRowsSyrotor = rhSyrotor;
                }
                // plH sizes the panel with its drop-downs expanded. plHSyrotor leaves the expansions
                // out and only drives the vertical clamp, so opening a list grows the panel
                // downward instead of moving it.
                int plH = TG_TRAIL_N + Math.Max(plBaseH, maxRows) + 6;
                int plHSyrotor = TG_TRAIL_N + Math.Max(plBaseH - styleX, maxRowsSyrotor) + 6;
                // 178 px per column plus the left column, with at least one row column assumed.
                // Three active columns give 178·4 = 712 px.
                int plW = 178 * (1 + Math.Max(1, activeCols));
                // The panel opens 6 px to the right of the button.
                int ppX = btn.Right + 6;
                // Prefers the button's top and moves up just enough for plHSyrotor to fit 4 px
                // above the bottom, but never above clip.Top+4. With clip 0..600, btn.Top 500 and
                // plHSyrotor 300, the result is min(500, 296) = 296.
                int ppYRaw = Math.Max(clip.Top + 4, Math.Min(btn.Top, clip.Bottom - plHSyrotor - 4));
                Rectangle pp = new Rectangle(ppX, ppYRaw, plW, plH);
                using (var titleB = new SolidBrush(Color.FromArgb(215, OvTextSec)))
                using (var rowB = new SolidBrush(Color.FromArgb(248, OvTextPri)))
                using (var hintB = new SolidBrush(Color.FromArgb(165, OvTextMuted)))
                using (var accB = new SolidBrush(Color.FromArgb(240, OvAccent)))
                using (var border = new Pen(Color.FromArgb(90, OvBorderDim), 1f))
                {
                    // Paints the background and frame first, so every row drawn later sits on top
                    // of it.
                    OvSurface(g, pp, false, false, 244, true);
                    int py = ppYRaw + 2;
                    g.DrawString(TextResources.aDR(), OvFontHead, titleB, ppX + 6, py);
                    py += TG_TRAIL_N;

                    // Footprint ON/OFF master toggle.
                    Rectangle masterBox = new Rectangle(ppX + 2, py, 174, 19);
                    g.DrawString(FootprintClusterEnabled ? TextResources.wY() : TextResources.wx(), OvFontRow,
                        FootprintClusterEnabled ? accB : hintB, ppX + 6, py + 2);
                    g.DrawString(TextResources.aDr(), OvFontRow, FootprintClusterEnabled ? rowB : hintB, ppX + 24, py + 2);
                    items.Add((masterBox, 1, 0));
                    py += 19;

                    g.DrawString(TextResources.aDS(), OvFontHead, titleB, ppX + 6, py + 2);
                    py += 15;

                    // Clamped before indexing the name arrays, so invalid stored values fall back
                    // to the nearest valid entry.
                    int barStyle = Math.Max(0, Math.Min(6, FootprintBarStyle));
                    int scheme = Math.Max(0, Math.Min(9, FootprintColorScheme));
                    int gq = 1;
                    // If the effective step cannot be computed, the display falls back to 1 tick
                    // instead of aborting the panel.
                    try { gq = FpEffectiveStepTicks(); } catch { }
                    // Index 0 means the value area is hidden, and styles 0..2 shift to 1..3.
                    int vaIdx = !FootprintShowValueArea ? 0 : Math.Max(0, Math.Min(2, FootprintValueAreaStyle)) + 1;
                    int candle = Math.Max(0, Math.Min(7, WideCandleOverlayStyle));
                    // id toggles the list, optId tags each option click with sub set to the option
                    // index (all vals are null here), and openBit selects the _fpqStyleOpen flag.
                    var fixedRows = new (int id, string label, string cur, string[] opts, int sel, int optId, int openBit, int[] vals)[] {
                        (100, TextResources.aDT(), FpqBarStyleNames[barStyle], FpqBarStyleNames, barStyle, 200, 0, null),
                        (101, TextResources.aDt(), FpqSchemeNames[scheme], FpqSchemeNames, scheme, 201, 1, null),
                        (103, TextResources.aDU(), FpqVaLabels[vaIdx], FpqVaLabels, vaIdx, 203, 3, null),
                        (108, TextResources.aDu(), FpqCandleStyleNames[candle], FpqCandleStyleNames, candle, 208, 4, null),
                    };

                    // Style rows (expand on click)
                    foreach (var def in fixedRows)
                    {
                        bool opened = (_fpqStyleOpen & (1 << def.openBit)) != 0;
                        Rectangle selBox = new Rectangle(ppX + 2, py, 174, 19);
                        g.DrawString(def.label, OvFontRow, rowB, ppX + 8, py + 2);
                        // The value is right-aligned to 8 px inside the 178 px column edge, with
                        // an open or closed marker appended.
                        string valueText = def.cur + (opened ? TextResources.aDv() : TextResources.aDV());
                        var valueSz = g.MeasureString(valueText, OvFontRow);
                        g.DrawString(valueText, OvFontRow, accB, ppX + 178 - 8 - valueSz.Width, py + 2);
                        // An open list pushes every later row down by 19 px per option, the same
                        // amount added to styleX.
                        items.Add((selBox, def.id, 0));                  // expand/collapse
                        py += 19;
                        if (opened)
                        {
                            for (int k = 0; k < def.opts.Length; k++)
                            {
                                Rectangle optBox = new Rectangle(ppX + 2, py, 174, 19);
                                bool sel = k == def.sel;
                                g.DrawString(sel ? TextResources.aDw() : TextResources.aDW(), OvFontRow, sel ? accB : hintB, ppX + 24, py + 2);
                                g.DrawString(def.opts[k], OvFontRow, sel ? rowB : hintB, ppX + 40, py + 2);
                                items.Add((optBox, def.optId, def.vals != null ? def.vals[k] : k));
                                py += 19;
                            }
                        }
                    }

                    {
                        g.DrawString(TextResources.wP(), OvFontRow, rowB, ppX + 8, py + 2);
                        bool stepAuto = FootprintPriceStepAuto;
                        // In auto mode, or when the clamped tick count is not in FpqStepVals
                        // (IndexOf gives -1), the index is 0, which greys [-].
                        int stepIdx = stepAuto ? 0 : Math.Max(0, Array.IndexOf(FpqStepVals, Math.Max(1, Math.Min(50, FootprintPriceStepTicks))));
                        // Shows the effective step gq in both modes, with the auto prefix added
                        // only when the step is automatic.
                        string stepVal = !stepAuto ? gq + TextResources.aO() : TextResources.aDX() + gq + TextResources.aO();
                        bool canDec = stepIdx > 0, canInc = stepIdx < FpqStepVals.Length - 1;
                        // Right-to-left layout: rInnerR = ppX+176, [+] at ppX+156, the value box
                        // at ppX+104 (52 wide) and [-] at ppX+88.
                        int rInnerR = ppX + 2 + 174;
                        const int gBw = 16, vW = 52, gToVGap = 4;
                        int incL = rInnerR - gToVGap - gBw;         // [+] left edge
                        int valL = incL - vW;                       // value left edge
                        int decL = valL - gBw;                      // [-] left edge
                        Rectangle decBox = new Rectangle(decL, py + 2, gBw, 14);
                        Rectangle incBox = new Rectangle(incL, py + 2, gBw, 14);
                        using (var btnFillR = new SolidBrush(Color.FromArgb(34, OvAccent)))
                        { g.FillRectangle(btnFillR, decBox); g.FillRectangle(btnFillR, incBox); }
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), decBox);
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), incBox);
                        var decSz = g.MeasureString(TextResources.aG(), OvFontRow);
                        var incSz = g.MeasureString(TextResources.Cl(), OvFontRow);
                        g.DrawString(TextResources.aG(), OvFontRow, canDec ? accB : hintB, decBox.Left + (16f - decSz.Width) / 2f, py + 2);
                        g.DrawString(TextResources.Cl(), OvFontRow, canInc ? accB : hintB, incBox.Left + (16f - incSz.Width) / 2f, py + 2);
                        var valSz = g.MeasureString(stepVal, OvFontRow);
                        g.DrawString(stepVal, OvFontRow, rowB, valL + (52f - valSz.Width) / 2f, py + 2);
                        // The hit boxes are 22 px wide and start 2 px left of the 16 px buttons,
                        // for an easier target. All three carry id 215 and are told apart by sub
                        // 0, 2 and 1.
                        items.Add((new Rectangle(decL - 2, py, 22, 19), 215, 0));   // [-]
                        items.Add((new Rectangle(valL, py, 52, 19), 215, 2));       // value
                        // Keeps the label and current text for id 215, refreshed on every open
                        // draw.
                        _fpqTypeCur[215] = (TextResources.wP(), stepVal);
                        items.Add((new Rectangle(incL - 2, py, 22, 19), 215, 1));   // [+]
                        // The wheel zone spans the whole row, so scrolling anywhere on it maps to
                        // this stepper.
                        wheelZones.Add((new Rectangle(ppX + 2, py, 174, 19), 215));
                        py += 19;
                    }
                    {
                        g.DrawString(TextResources.aDx(), OvFontRow, rowB, ppX + 8, py + 2);
                        // Clamped to 10..85, and the buttons grey out at those same limits, so
                        // display and enabled state agree.
                        int wPct = Math.Max(10, Math.Min(85, FootprintProfileWidthPct));
                        string wVal = wPct + TextResources.cx();
                        bool wCanDec = wPct > 10, wCanInc = wPct < 85;
                        int pwRInnerR = ppX + 2 + 174;
                        const int pwBw = 16, pwVw = 52, pwGap = 4;
                        int pwIncL = pwRInnerR - pwGap - pwBw;
                        int pwValL = pwIncL - pwVw;
                        int pwDecL = pwValL - pwBw;
                        Rectangle pwDecBox = new Rectangle(pwDecL, py + 2, pwBw, 14);
                        Rectangle pwIncBox = new Rectangle(pwIncL, py + 2, pwBw, 14);
                        using (var btnFillPW = new SolidBrush(Color.FromArgb(34, OvAccent)))
                        { g.FillRectangle(btnFillPW, pwDecBox); g.FillRectangle(btnFillPW, pwIncBox); }
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), pwDecBox);
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), pwIncBox);
                        var pwDecSz = g.MeasureString(TextResources.aG(), OvFontRow);
                        var pwIncSz = g.MeasureString(TextResources.Cl(), OvFontRow);
                        g.DrawString(TextResources.aG(), OvFontRow, wCanDec ? accB : hintB, pwDecBox.Left + (16f - pwDecSz.Width) / 2f, py + 2);
                        g.DrawString(TextResources.Cl(), OvFontRow, wCanInc ? accB : hintB, pwIncBox.Left + (16f - pwIncSz.Width) / 2f, py + 2);
                        var wValSz = g.MeasureString(wVal, OvFontRow);
                        g.DrawString(wVal, OvFontRow, rowB, pwValL + (52f - wValSz.Width) / 2f, py + 2);
                        // Same layout and sub codes as the step row, under id 225.
                        items.Add((new Rectangle(pwDecL - 2, py, 22, 19), 225, 0));
                        items.Add((new Rectangle(pwValL, py, 52, 19), 225, 2));
                        _fpqTypeCur[225] = (TextResources.aDY(), wVal);
                        items.Add((new Rectangle(pwIncL - 2, py, 22, 19), 225, 1));
                        wheelZones.Add((new Rectangle(ppX + 2, py, 174, 19), 225));
                        py += 19;
                    }
                    {
                        g.DrawString(TextResources.aDy(), OvFontRow, rowB, ppX + 8, py + 2);
                        // Clamped to 1..100, matching the attribute's bounds for this field.
                        int vaPct = Math.Max(1, Math.Min(100, FootprintValueAreaPercent));
                        string vaVal = vaPct + TextResources.cx();
                        bool canDecVA = vaPct > 1, canIncVA = vaPct < 100;
                        int vaRInnerR = ppX + 2 + 174;
                        const int vaBw = 16, vaVw = 52, vaGap = 4;
                        int vaIncL = vaRInnerR - vaGap - vaBw;
                        int vaValL = vaIncL - vaVw;
                        int vaDecL = vaValL - vaBw;
                        Rectangle vaDecBox = new Rectangle(vaDecL, py + 2, vaBw, 14);
                        Rectangle vaIncBox = new Rectangle(vaIncL, py + 2, vaBw, 14);
                        using (var btnFillVA = new SolidBrush(Color.FromArgb(34, OvAccent)))
                        { g.FillRectangle(btnFillVA, vaDecBox); g.FillRectangle(btnFillVA, vaIncBox); }
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), vaDecBox);
                        g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), vaIncBox);
                        var vaDecSz = g.MeasureString(TextResources.aG(), OvFontRow);
                        var vaIncSz = g.MeasureString(TextResources.Cl(), OvFontRow);
                        g.DrawString(TextResources.aG(), OvFontRow, canDecVA ? accB : hintB, vaDecBox.Left + (16f - vaDecSz.Width) / 2f, py + 2);
                        g.DrawString(TextResources.Cl(), OvFontRow, canIncVA ? accB : hintB, vaIncBox.Left + (16f - vaIncSz.Width) / 2f, py + 2);
                        var vaValSz = g.MeasureString(vaVal, OvFontRow);
                        g.DrawString(vaVal, OvFontRow, rowB, vaValL + (52f - vaValSz.Width) / 2f, py + 2);
                        // Same pattern again, under id 227.
                        items.Add((new Rectangle(vaDecL - 2, py, 22, 19), 227, 0));
                        items.Add((new Rectangle(vaValL, py, 52, 19), 227, 2));
                        _fpqTypeCur[227] = (TextResources.aDy(), vaVal);
                        items.Add((new Rectangle(vaIncL - 2, py, 22, 19), 227, 1));
                        wheelZones.Add((new Rectangle(ppX + 2, py, 174, 19), 227));
                        py += 19;
                    }

                    // Group header + category toggles
                    g.DrawString(TextResources.aDZ(), OvFontHead, titleB, ppX + 6, py + 2);
                    py += 15;
                    foreach (var tp in typeP)
                    {
                        Rectangle box = new Rectangle(ppX + 2, py, 174, 19);
                        g.DrawString(tp.on ? TextResources.wY() : TextResources.wx(), OvFontRow, tp.on ? accB : hintB, ppX + 6, py + 2);
                        g.DrawString(tp.label, OvFontRow, tp.on ? rowB : hintB, ppX + 24, py + 2);
                        items.Add((box, tp.id, 0));
                        py += 19;
                    }

                    // The first row column starts 178 px right of the panel's left edge. Each
                    // non-empty column then advances by 178.
                    int colX = ppX + 178;
                    for (int cc = 0; cc < payload.Length; cc++)
                    {
                        var rows = payload[cc];
                        if (rows.Count == 0) continue;
                        // The divider is drawn at the left edge of each painted column and runs
                        // the full panel height except 4 px at each end.
                        g.DrawLine(border, colX, ppYRaw + 4, colX, ppYRaw + plH - 4);
                        g.DrawString(colTitles[cc], OvFontHead, titleB, colX + 6, ppYRaw + 2);
                        // Rows start below the title strip, level with the left column's first
                        // row.
                        int cy = ppYRaw + 2 + TG_TRAIL_N;
                        foreach (var row in rows)
                        {
                            if (row.k == 0)
                            {
                                g.DrawString(row.label, OvFontHead, titleB, colX + 6, cy + 2);
                                // Only headers with a positive id become clickable. The headers
                                // added by addP all carry id 0.
                                if (row.id > 0) items.Add((new Rectangle(colX + 2, cy, 174, 15), row.id, 0));
                                cy += 15;
                                continue;
                            }
                            Rectangle rowBox = new Rectangle(colX + 2, cy, 174, 19);
                            if (row.k == 2)
                            {
                                var opts = FpqTapeRowOpts(row.id, out int optId, out int optCur, out int optBit);
                                // Uses the same rule as the height pass, so the drawn expansion
                                // always matches the height reserved for it.
                                bool expanded = opts != null && optBit >= 4 && (_fpqTapeOpen & (1 << (optBit - 4))) != 0;
                                g.DrawString(expanded ? TextResources.adA() : TextResources.aDz(), OvFontRow, accB, colX + 6, cy + 2);
                                g.DrawString(row.label, OvFontRow, accB, colX + 24, cy + 2);
                                items.Add((rowBox, row.id, 0));
                                cy += 19;
                                if (expanded)
                                {
                                    // Each option is hit-tested with the row's option id and its
                                    // index j as sub.
                                    for (int j = 0; j < opts.Length; j++)
                                    {
                                        Rectangle optBox = new Rectangle(colX + 2, cy, 174, 19);
                                        bool sel = j == optCur;
                                        g.DrawString(sel ? TextResources.aDw() : TextResources.aDW(), OvFontRow, sel ? accB : hintB, colX + 24, cy + 2);
                                        g.DrawString(opts[j], OvFontRow, sel ? rowB : hintB, colX + 40, cy + 2);
                                        items.Add((optBox, optId, j));
                                        cy += 19;
                                    }
                                }
                            }
                            else if (row.k == 6)
                            {
                                // The boxed toggle spans from colX+100 to colX+172 (72 px),
                                // covering the area where a stepper's [-], value and [+] would
                                // sit.
                                int tRight = colX + 2 + 174;
                                int tIncL = tRight - 4 - 16;
                                int tValL = tIncL - 40;
                                int tDecL = tValL - 16;
                                Rectangle toggleBox = new Rectangle(tDecL, cy + 2, 72, 14);
                                g.DrawString(row.label, OvFontRow, rowB, colX + 6, cy + 2);
                                using (var toggleFill = new SolidBrush(Color.FromArgb(34, OvAccent)))
                                    g.FillRectangle(toggleFill, toggleBox);
                                g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), toggleBox);
                                string toggleText = row.on ? TextResources.adB() : TextResources.ada();
                                var toggleSz = g.MeasureString(toggleText, OvFontRow);
                                g.DrawString(toggleText, OvFontRow, accB, toggleBox.Left + (toggleBox.Width - toggleSz.Width) / 2f, cy + 2);
                                // The hit box covers the full row with sub 0, not only the drawn
                                // box.
                                items.Add((new Rectangle(colX + 2, cy, 174, 19), row.id, 0));
                                cy += 19;
                            }
                            else if (row.k == 3)
                            {
                                string label = row.label;
                                // Stepper layout for row columns: [-] at colX+100, a 40 px value
                                // box at colX+116 and [+] at colX+156, narrower than the 52 px
                                // value box in the left column.
                                int sRight = colX + 2 + 174;
                                int sIncL = sRight - 4 - 16;
                                int sValL = sIncL - 40;
                                int sDecL = sValL - 16;
                                int typeId;
                                string valText;
                                bool sCanDec, sCanInc;
                                // Maps each stepper row id to its type id, display text and button
                                // states. The states only choose the brush, since hit boxes are
                                // added either way.
                                switch (row.id)
                                {
                                    case 110:
                                        { int v = PowerTradeMinTotalVolume; typeId = 210; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < ServerBufMaxTicks; break; }
                                    case 111:
                                        { int v = AggressionBucketMinVolume; typeId = 211; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < ServerBufMaxTicks; break; }
                                    case 112:
                                        { int v = AbsorptionMinVolume; typeId = 212; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < 50000; break; }
                                    case 114:
                                        {
                                            // A bar count of 0 or less shows alternate text. [-]
                                            // is enabled while more than 10 bars are loaded, and
                                            // [+] only while a positive count is set.
                                            int bars = PowerTradeDisplayWindowBars;
                                            int loaded = OvLoadedBarCount();
                                            typeId = 214;
                                            valText = bars <= 0 ? TextResources.adb() : bars.ToString();
                                            sCanDec = loaded > 10;
                                            sCanInc = bars > 0;
                                            break;
                                        }
                                    case 120:
                                        { int v = ZeroPrintMinVol; typeId = 216; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < 500; break; }
                                    case 121:
                                        {
                                            double v = VolumeShelfStrength;
                                            typeId = 217;
                                            // Formats the double with the format string from
                                            // TextResources.ad under the invariant culture, so the
                                            // decimal separator does not follow the system locale.
                                            valText = TextResources.WV() + v.ToString(TextResources.ad(), CultureInfo.InvariantCulture);
                                            sCanDec = v > 1.5;
                                            sCanInc = v < ModeTransitionDelta;
                                            break;
                                        }
                                    case 122:
                                        { int v = VolumeShelfMaxActive; typeId = 218; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < 40; break; }
                                    case 123:
                                        { int v = Math.Max(0, Math.Min(2, VolumeShelfLabelMode)); typeId = 219; valText = VsLabelModeText(v); sCanDec = v > 0; sCanInc = v < 2; break; }
                                    case 125:
                                        { int v = VolumeShelfMinVolume; typeId = 221; valText = v <= 0 ? TextResources.adB() : v.ToString(); sCanDec = v > 0; sCanInc = v < 50000; break; }
                                    case 126:
                                        { int v = VolumeShelfLabelMax; typeId = 222; valText = v <= 0 ? TextResources.wj() : v.ToString(); sCanDec = v > 0; sCanInc = v < 200; break; }
                                    case 127:
                                        { int v = Math.Max(1, Math.Min(3, VolumeShelfMinScales)); typeId = 223; valText = TextResources.aBU() + v.ToString() + TextResources.adC(); sCanDec = v > 1; sCanInc = v < 3; break; }
                                    case 128:
                                        { int v = VolumeShelfShowMin; typeId = 224; valText = v <= 0 ? TextResources.adB() : v.ToString(); sCanDec = v > 0; sCanInc = v < 100000; break; }
                                    case 129:
                                        { int v = BarStatsRowHeight; typeId = 226; valText = v.ToString() + TextResources.uE(); sCanDec = v > 10; sCanInc = v < 34; break; }
                                    case 115:
                                        // Both session steppers always draw enabled buttons,
                                        // whatever the current value.
                                        typeId = 240; valText = VtQpSessionText(true); sCanDec = true; sCanInc = true; break;
                                    case 116:
                                        typeId = 241; valText = VtQpSessionText(false); sCanDec = true; sCanInc = true; break;
                                    case 117:
                                        { int v = VtQpVaPct; typeId = 242; valText = v.ToString() + TextResources.cx(); sCanDec = v > 1; sCanInc = v < 100; break; }
                                    case 118:
                                        { int v = VtQpBandTicks; typeId = 243; valText = v.ToString() + TextResources.aO(); sCanDec = v > 0; sCanInc = v < 50; break; }
                                    case 119:
                                        { int v = VtQpDays; typeId = 244; valText = v.ToString(); sCanDec = v > 1; sCanInc = v < 10; break; }
                                    // Reached only by row id 109, the fixed tape period stepper,
                                    // because every other kind-3 id listed above has its own case.
                                    default:
                                        { int v = BarStatsTapeControlPeriod; typeId = 209; valText = v.ToString(); sCanDec = v > 2; sCanInc = v < 400; break; }
                                }
                                g.DrawString(label, OvFontRow, rowB, colX + 24, cy + 2);
                                Rectangle sDecBox = new Rectangle(sDecL, cy + 2, 16, 14);
                                Rectangle sIncBox = new Rectangle(sIncL, cy + 2, 16, 14);
                                using (var btnFillS = new SolidBrush(Color.FromArgb(34, OvAccent)))
                                { g.FillRectangle(btnFillS, sDecBox); g.FillRectangle(btnFillS, sIncBox); }
                                g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), sDecBox);
                                g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1f, DashStyle.Solid), sIncBox);
                                var sDecSz = g.MeasureString(TextResources.aG(), OvFontRow);
                                var sIncSz = g.MeasureString(TextResources.Cl(), OvFontRow);
                                g.DrawString(TextResources.aG(), OvFontRow, sCanDec ? accB : hintB, sDecBox.Left + (16f - sDecSz.Width) / 2f, cy + 2);
                                g.DrawString(TextResources.Cl(), OvFontRow, sCanInc ? accB : hintB, sIncBox.Left + (16f - sIncSz.Width) / 2f, cy + 2);
                                var sValSz = g.MeasureString(valText, OvFontRow);
                                g.DrawString(valText, OvFontRow, rowB, sValL + (40f - sValSz.Width) / 2f, cy + 2);
                                // As in the left column: sub 0 is [-], sub 2 the value box and sub
                                // 1 [+], all under the mapped type id.
                                items.Add((new Rectangle(sDecL - 2, cy, 22, 19), typeId, 0));
                                items.Add((new Rectangle(sValL, cy, 40, 19), typeId, 2));
                                // Stores the row label with the formatted value, so each type id's
                                // entry reflects the latest draw.
                                _fpqTypeCur[typeId] = (label, valText);
                                items.Add((new Rectangle(sIncL - 2, cy, 22, 19), typeId, 1));
                                wheelZones.Add((new Rectangle(colX + 2, cy, 174, 19), typeId));
                                cy += 19;
                            }
                            else if (row.k == 7)
                            {
                                Rectangle actBox = new Rectangle(colX + 4, cy + 1, 168, 15);
                                long flashTk = _fpqActFlashTk;
                                // The flash lasts while fewer than FuelBurstCollapseRatio seconds
                                // have passed since the stored UTC ticks. A tick value of 0 turns
                                // it off.
                                bool flash = flashTk > 0L && (DateTime.UtcNow - new DateTime(flashTk, DateTimeKind.Utc)).TotalSeconds < FuelBurstCollapseRatio;
                                using (var actFill = new SolidBrush(Color.FromArgb(flash ? 70 : 34, OvAccent)))
                                    g.FillRectangle(actFill, actBox);
                                g.DrawRectangle(FpPen(Color.FromArgb(flash ? 215 : 150, OvAccent), 1f, DashStyle.Solid), actBox);
                                // During the flash the button shows fixed text. Otherwise it shows
                                // a prefix plus the row label.
                                string actText = flash ? TextResources.adc() : TextResources.ZY() + row.label;
                                var actSz = g.MeasureString(actText, OvFontRow);
                                g.DrawString(actText, OvFontRow, accB, actBox.Left + (actBox.Width - actSz.Width) / 2f, cy + 2);
                                // The hit box is the whole row, larger than the 168x15 drawn
                                // button.
                                items.Add((rowBox, row.id, 0));
                                cy += 19;
                            }
                            else if (row.k == 4)
                            {
                                // Kind 4 indents the check glyph to +24 and the label to +42, 18
                                // px right of a plain toggle.
                                g.DrawString(row.on ? TextResources.wY() : TextResources.wx(), OvFontRow, row.on ? accB : hintB, colX + 24, cy + 2);
                                g.DrawString(row.label, OvFontRow, row.on ? rowB : hintB, colX + 42, cy + 2);
                                items.Add((rowBox, row.id, 0));
                                cy += 19;
                            }
                            else
                            {
                                // Any kind not handled above, in practice kind 1, draws as a plain
                                // toggle with the glyph at +6 and the label at +24.
                                g.DrawString(row.on ? TextResources.wY() : TextResources.wx(), OvFontRow, row.on ? accB : hintB, colX + 6, cy + 2);
                                g.DrawString(row.label, OvFontRow, row.on ? rowB : hintB, colX + 24, cy + 2);
                                items.Add((rowBox, row.id, 0));
                                cy += 19;
                            }
                        }
                        // Advances only after a painted column, because empty columns were skipped
                        // before drawing.
                        colX += 178;
                    }
                }
                // Published only after every row is drawn. If an exception is thrown earlier, the
                // empty catch ends the pass and leaves the lists from the previous draw in place.
                _fpqItems = items;
                _fpqWheelZones = wheelZones;
                // Drawn last, so the hover label sits above the panel.
                DrawHoverLabel(g, chartWindow, pp, false);
            }
            catch
            {
            }
        }

        #endregion FpQuickPanel
    }
}
