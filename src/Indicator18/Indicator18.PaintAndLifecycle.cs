/*
 * Draws the indicator's chart overlays and runs its lifecycle. The constructor wires the engines
 * together, OnInit and OnClear set up and tear down state, and OnSettingsUpdated reapplies inputs.
 * OnUpdate builds a bar cursor, which may reset the signal engine when the chart shrinks or bar
 * time goes backwards, then processes pending closed bars before the feeders and alert checks read
 * them. OnPaintChart layers overlays in a fixed order, saving and restoring the clip and smoothing
 * mode around groups so the footprint cluster, tape meter and DOM panels keep their areas.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using App.Planning;
using Contracts;
using Model;
using Trading;

// ReSharper disable ForCanBeConvertedToForeach
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Initial capacity of the cover patch list built by footprint cover mode 1, so a typical
        /// visible bar count fits without the list growing.
        /// </summary>
        internal const int DOM_TAPE_N = 256;
        /// <summary>
        /// Set by OnInit when startup throws. While it is non-null, OnPaintChart draws only the
        /// startup banner and returns. Each OnInit run clears it first.
        /// </summary>
        private string _startupError;
        /// <summary>
        /// _lastAnchorMonitorUtc limits drawing tracking to once per second.
        /// primaryLastKnownClosedBarTime holds the closed bar time seen by the last cursor build
        /// and is compared against the next one to detect time going backwards.
        /// </summary>
        private DateTime _lastAnchorMonitorUtc, _lastRecolorPaintUtc, primaryLastKnownClosedBarTime;
        /// <summary>
        /// Regime probabilities used on the latest paint, stored only after the fallback chain in
        /// OnPaintChart has run, so they never hold the degenerate all-near-zero case.
        /// </summary>
        private double _lastHmmPNormal, _lastHmmPStress, _lastHmmPCrisis;
        /// <summary>
        /// Screen rectangles of the tape meter, DOM ladder and DOM tape. A width above zero marks a
        /// rectangle that is cut out of the clip while later overlays paint, so those overlays
        /// cannot draw over these panels.
        /// </summary>
        private Rectangle _tmRect, _dlRect, _dtRect;
        /// <summary>
        /// _fpAxisFast is cleared at the start of every footprint block in OnPaintChart.
        /// _domReplayLoaded is cleared together with the replay cache by ResetState.
        /// </summary>
        private bool _fpAxisFast, _domReplayLoaded;
        // Auto-trade intents run when any of the four rule switches is on.
        private bool autoTradeEnabled => AutoTradeL1Enabled || AutoTradeS1Enabled || AutoTradeL2Enabled || AutoTradeS2Enabled;

        /// <summary>
        /// Exceptions from the footprint cluster paint are counted, and the type name of the latest
        /// is kept, rather than being dropped like the other overlay failures. _ovQuickBtnDrawn is
        /// zeroed at the start of each footprint block.
        /// </summary>
        private int _fpClusterPaintExcCount, _ovQuickBtnDrawn;
        private string _fpClusterPaintExcLast;
        /// <summary>
        /// Replay records keyed by a long value. ProcessPendingClosedBars reads them to fill DOM
        /// rows that came out empty.
        /// </summary>
        private Dictionary<long, DomReplayRecord> _domReplayCache;
        /// <summary>
        /// When non-null, ExecuteUpdatePlan runs the micro stalking step as its last action on
        /// every update.
        /// </summary>
        private RuleEvaluation _pendingRule;

        /// <summary>
        /// Cover modes: 1 paints a patch over each visible bar, 0 fills the whole window, and 2 to
        /// 5 recolour the native bars instead. Both paths drop the alpha of the cover colour and
        /// use it fully opaque.
        /// </summary>
        [InputParameter("Footprint: cover native candles", 2600)] public bool FootprintCoverChartCandles = true;
        [InputParameter("Footprint: cover mode", 2601, 0, 5, 1, 0)] public int FootprintCoverMode = 1;
        [InputParameter("Footprint: cover color", 2602)] public Color FootprintCoverColor = Color.FromArgb(255, 19, 23, 34);
        [InputParameter("Footprint: cover samples background", 2603)] public bool FootprintCoverSampleBackground = true;
        [InputParameter("Footprint: extend stacked imbalance zones", 2604)] public bool FootprintStackedZoneExtendEnabled;
        [InputParameter("Footprint: unfinished auction lines", 2605)] public bool FootprintUnfinishedAuctionEnabled;
        [InputParameter("Footprint: show unfinished auction", 2606)] public bool FootprintUnfinishedAuctionShow;
        [InputParameter("Footprint: extend naked POC", 2607)] public bool FootprintPocExtendEnabled;
        [InputParameter("Bar POC line", 2608)] public bool BarPocEnabled;
        [InputParameter("Drawing anchor fix", 2609)] public bool DrawingAnchorFixEnabled = true;
        [InputParameter("Calibration advisor", 2610)] public bool CalibrationAdvisorEnabled;
        [InputParameter("Surge z-score", 2611)] public bool SurgeZScoreEnabled = true;
        [InputParameter("Surge speed axis", 2612)] public bool SurgeSpeedAxisEnabled = true;
        [InputParameter("Delta participation", 2613)] public bool DeltaParticipationEnabled = true;
        [InputParameter("Delta participation sub-signals", 2614)] public bool DeltaParticipationSubSignalsEnabled = true;
        [InputParameter("Flux patterns", 2615)] public bool FluxEngineEnabled;
        [InputParameter("Paint benchmark", 2616)] public bool LightFlowBenchmarkEnabled;
        [InputParameter("Price nodes", 2617)] public bool PriceNodeEnabled;
        /// <summary>
        /// A blank value makes the marker step in OnPaintChart build the trades file path from the
        /// live symbol name instead.
        /// </summary>
        [InputParameter("PyS2 signals CSV path", 2618)] public string PyS2SignalsCsvPath = "";
        [InputParameter("PyS2 summary compact", 2619)] public bool PyS2SummaryCompactMode;
        /// <summary>
        /// Position and transparency are passed unchanged to the summary panel drawing, which is
        /// the only place in this code that reads them.
        /// </summary>
        [InputParameter("PyS2 summary position", 2620, 0, 3, 1, 0)] public int PyS2SummaryPosition;
        [InputParameter("PyS2 summary transparency %", 2621, 0, 100, 1, 0)] public int PyS2SummaryTransparencyPct = 20;
        [InputParameter("PyS2 signal markers", 2622)] public bool ShowPyS2SignalMarkers = true;
        [InputParameter("Show composite profile", 2623)] public bool ShowCompositeProfileArea = true;
        [InputParameter("Show directional signals", 2624)] public bool ShowDirectionalSignals = true;
        [InputParameter("Show trade history", 2625)] public bool ShowTradeHistory = true;
        [InputParameter("Show backtest trade exits", 2626)] public bool ShowBacktestTradeExits;
        [InputParameter("Show judgment lines", 2627)] public bool ShowJudgmentLines;
        [InputParameter("Show LVN structure labels", 2628)] public bool ShowLvnStructureLabels;
        [InputParameter("Show signal decision tags", 2629)] public bool ShowSignalDecisionTags;
        [InputParameter("Show swing value area", 2630)] public bool ShowSwingVaOverlay;

        /// <summary>
        /// Number of bars already coloured by the cover hide. Zero means no hide colouring is in
        /// place, which is also the condition that stops the clearing loop from running again.
        /// </summary>
        private int _mainHiddenBars;

        /// <summary>
        /// Cover modes 2 to 5 hide the native candles by colouring the bars with the cover colour
        /// instead of painting patches over them; new bars are coloured as they arrive, and leaving
        /// those modes clears the colour again.
        /// </summary>
        private void MaintainMainPriceRendererHide()
        {
            // Hiding needs the cover switch, a mode from 2 to 5 and an active footprint cluster
            // module. When any of these drops, the else branch clears the colours once.
            bool hide = FootprintCoverChartCandles && FootprintCoverMode >= 2 && FootprintCoverMode <= 5
                && IsModuleActive(FootprintClusterEnabled, ComponentRegistry.ComponentRule.Level1);
            // A missing history counts as zero bars, so neither loop runs.
            int count = HistoricalData?.Count ?? 0;
            if (hide)
            {
                var c = Color.FromArgb(255, FootprintCoverColor.R, FootprintCoverColor.G, FootprintCoverColor.B);
                // Only offsets 0 through the number of bars added since the last call are
                // recoloured. Example: the first call with 100 bars colours offsets 0 to 99. The
                // next call with 101 bars colours offsets 0 and 1. A call with still 101 bars
                // colours only offset 0, the forming bar.
                for (int off = 0; off <= Math.Max(0, count - _mainHiddenBars) && off < count; off++) SetBarColor(c, off);
                _mainHiddenBars = count;
            }
            else if (_mainHiddenBars > 0)
            {
                // Every bar is given the clear colour and the counter is zeroed, so this loop runs
                // only on the first paint after hiding ends.
                for (int off = 0; off < count; off++) SetBarColor(_clearBarColor, off);
                _mainHiddenBars = 0;
            }
        }

        /// <summary>
        /// Paints one chart window per call. Early returns happen on a startup failure, a missing
        /// window or converter, an invalid licence, or a failed snapshot build. In every case the
        /// finally block still restores the clip and ends the benchmark.
        /// </summary>
        public override void OnPaintChart(PaintChartEventArgs args)
        {
            // A startup failure replaces the whole overlay with the banner, and any error from the
            // banner itself is dropped.
            if (_startupError != null)
            {
                try { DrawStartupBanner(args); } catch { }
                return;
            }
            OvRedrawPainted();
            // The window, its coordinate converter and the Graphics are all needed for every later
            // step. This check comes after the banner, so a startup failure still shows even when
            // these are missing.
            if (GetChartWindow(args.WindowIndex) is not IChartWindow paintWindow ||
                paintWindow.CoordinatesConverter == null ||
                args.Graphics == null)
                return;
            // The timing scope is created only when the benchmark input is on. It is disposed in
            // the finally block, so its timing covers the whole paint, early returns included.
            TimingScope benchmark = default;
            bool useLightFlowBench = LightFlowBenchmarkEnabled;
            Region? overlayFullClipBackup = null;
            if (useLightFlowBench)
                benchmark = new TimingScope(0);
            try
            {
                var paintGraphics = args.Graphics;
                paintGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                paintGraphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                if (DrawingAnchorFixEnabled)
                {
                    try
                    {
                        var nowAnchor = DateTime.UtcNow;
                        // Drawing tracking runs at most once per second however often paint fires,
                        // because it scans the chart's drawings.
                        if ((nowAnchor - _lastAnchorMonitorUtc).TotalSeconds >= 1.0)
                        {
                            _lastAnchorMonitorUtc = nowAnchor;
                            // The tick size falls back to 0.01 when the symbol is missing, when
                            // reading it throws, or when it is zero or negative.
                            double driftTick = 0.01;
                            try { driftTick = Symbol?.TickSize ?? 0.01; } catch { }
                            if (driftTick <= 0) driftTick = 0.01;
                            DrawingTracker.TrackDrawings(CurrentChart, driftTick);
                            try { SendDriftAlertIfNew(); } catch { }
                        }
                    }
                    catch { }
                }
                // The current bar highlight is drawn here and again after the footprint cover, so
                // the highlight ends up above the cover patches.
                try { DrawCurrentBarHighlight(paintGraphics, paintWindow); } catch { }
                // Hard license wall: when no license is valid the overlay
                // renders a watermark and stops.
                if (!IsLicenseValid())
                {
                    // Returning here skips every other overlay, but the finally block still runs
                    // to restore the clip and dispose the benchmark.
                    try { DrawLicenseWatermark(paintGraphics, paintWindow); } catch { }
                    return;
                }
                try { DrawTrialExpiryPromptIfNeeded(paintGraphics, paintWindow); } catch { }
                // The clip starts VS_MAX_CAND pixels before the client's left and top edges, while
                // its right and bottom edges stay at the client edges. The clip that was active on
                // entry is cloned first so the finally block can put it back.
                Rectangle paintPixelClip = default;
                try
                {
                    paintPixelClip = paintWindow.ClientRectangle;
                    overlayFullClipBackup = paintGraphics.Clip.Clone();
                    paintGraphics.SetClip(new Rectangle(
                        paintPixelClip.Left - VS_MAX_CAND,
                        paintPixelClip.Top - VS_MAX_CAND,
                        paintPixelClip.Right - paintPixelClip.Left + VS_MAX_CAND,
                        paintPixelClip.Bottom - paintPixelClip.Top + VS_MAX_CAND));
                }
                catch { }
                // The recolour time, the occlusion frame start and the bar hide run only for the
                // main price window, not for sub-windows.
                if (paintWindow.IsMainWindow)
                {
                    _lastRecolorPaintUtc = System.DateTime.UtcNow;
                    OvOccBeginFrame();
                    try { MaintainMainPriceRendererHide(); } catch { }
                }
                // Footprint cover: hides the native candles behind patches
                // filled with the sampled background.
                if (FootprintCoverChartCandles
                    && paintWindow.IsMainWindow
                    && FootprintCoverMode != 2 && FootprintCoverMode != 3
                    && FootprintCoverMode != 4 && FootprintCoverMode != 5
                    && IsModuleActive(FootprintClusterEnabled, ComponentRegistry.ComponentRule.Level1))
                {
                    try
                    {
                        var coverColor = FootprintCoverColor;
                        var coverOpaqueColor = Color.FromArgb(255, coverColor.R, coverColor.G, coverColor.B);
                        using (var coverBrush = new SolidBrush(coverOpaqueColor))
                        {
                            // Mode 1 builds per-bar patches. Any other mode that reaches this
                            // branch, in practice mode 0, takes the else path and fills the whole
                            // client rectangle.
                            if (FootprintCoverMode == 1)
                            {
                                // Native candle bodies use aliased geometry so the
                                // cover matches the renderer at odd zoom widths.
                                var mode1PrevSmoothingMode = paintGraphics.SmoothingMode;
                                paintGraphics.SmoothingMode = SmoothingMode.None;
                                try
                                {
                                    var coverHd = HistoricalData;
                                    var coverConv = paintWindow.CoordinatesConverter;
                                    var coverClient = paintWindow.ClientRectangle;
                                    int coverBars = coverHd?.Count ?? 0;
                                    // The bar width falls back to 8 pixels when there is no chart
                                    // and is never below 2. It is used for the newest bar and
                                    // wherever bars sit at most 1 pixel apart.
                                    int barW = Math.Max(CurrentChart?.BarsWidth ?? 8, 2);
                                    List<(RectangleF Rect, Color Color)>? fillRects = null;
                                    // Rectangles and colours of drawing fills on the chart. If
                                    // collecting them throws, no fills are repainted over the
                                    // cover.
                                    try { fillRects = CollectDrawingFillRects(coverConv); } catch { }
                                    bool scanAllVisible = true;
                                    // A winding clip path is built only when there are drawing
                                    // fills to repaint. Without any it stays null and each
                                    // AddRectangle call below is skipped.
                                    GraphicsPath? clipPath = fillRects?.Count > 0
                                        ? new GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding) : null;
                                    // The patch list is kept between paints and cleared here, so
                                    // its capacity is reused from frame to frame.
                                    _coverPatches ??= new List<CoverPatch>(DOM_TAPE_N);
                                    _coverPatches.Clear();
                                    float prevCoverLeft = float.NaN;
                                    // Bars are read newest first. Because of that order, a bar
                                    // left of the window means every later bar is too, which is
                                    // what lets the loop break early.
                                    for (int ci = 0; ci < coverBars; ci++)
                                    {
                                        HistoryItemBar? hib = null;
                                        try { hib = coverHd![ci, SeekOriginHistory.End] as HistoryItemBar; }
                                        catch { continue; }
                                        if (hib == null)
                                            continue;
                                        float left;
                                        int highY, lowY, openY, closeY;
                                        try
                                        {
                                            left = (float)coverConv.GetChartX(hib.TimeLeft);
                                            // A bar right of the window is skipped, but its left
                                            // edge is still recorded so the next older bar can
                                            // measure its width against it.
                                            if (left > coverClient.Right)
                                            {
                                                prevCoverLeft = left;
                                                continue;
                                            }
                                            // Once a bar's right edge is left of the window, every
                                            // older bar is also off screen, so the scan stops.
                                            if (left + barW < coverClient.Left)
                                                break;
                                            highY = (int)coverConv.GetChartY(hib.High);
                                            lowY = (int)coverConv.GetChartY(hib.Low);
                                            openY = (int)coverConv.GetChartY(hib.Open);
                                            closeY = (int)coverConv.GetChartY(hib.Close);
                                        }
                                        catch { continue; }
                                        // The patch width is the gap to the next newer bar when
                                        // that gap is over 1 pixel, otherwise the bar width.
                                        // Example: a newer bar at x 120 and this one at x 110 give
                                        // a width of 10.
                                        float coverW = !float.IsNaN(prevCoverLeft) && prevCoverLeft - left > 1f
                                            ? prevCoverLeft - left : barW;
                                        prevCoverLeft = left;
                                        // The body spans the open and close plus one pixel above
                                        // and below, and at least 2 pixels high. Example: left
                                        // 110, width 10, open at y 200 and close at y 180 give x
                                        // 109 to 121 and y 179 to 201, so 12 by 22 pixels.
                                        int bodyY = Math.Min(openY, closeY) - 1;
                                        int bodyBottomY = Math.Max(openY, closeY) + 1;
                                        int bodyL = (int)Math.Floor(left - 1f);
                                        int bodyR = (int)Math.Ceiling(left + coverW + 1f);
                                        RectangleF bodyRect = new(bodyL, bodyY, bodyR - bodyL,
                                            Math.Max(2, bodyBottomY - bodyY));
                                        // The wick strip is centred on the bar and runs from one
                                        // pixel above the high to two below the low. Example:
                                        // centre 115 gives x 113 with width 4. A high at y 150 and
                                        // a low at y 230 give y 149 and height 83.
                                        float center = left + coverW / 2f;
                                        int wickL = (int)Math.Floor(center - 2f);
                                        RectangleF wickRect = new(wickL, highY - 1,
                                            (int)Math.Ceiling(center + 2f) - wickL,
                                            Math.Max(2, lowY - highY + 3));
                                        _coverPatches.Add(new CoverPatch
                                        {
                                            BodyRect = bodyRect,
                                            Wick = wickRect,
                                            WickColX = (int)Math.Round(center),
                                            WickTop = highY,
                                            WickBot = lowY,
                                            HasWickCol = coverW >= 4f,
                                            ChartX = left,
                                            BaseH = coverW
                                        });
                                    }
                                    Color[]? leftColors = null;
                                    Color[]? rightColors = null;
                                    // Background colours are sampled per patch only when sampling
                                    // is on and at least one patch exists. Otherwise both arrays
                                    // stay null and every patch uses the cover colour.
                                    if (FootprintCoverSampleBackground && _coverPatches.Count > 0)
                                        SampleCoverBackgrounds(paintGraphics, coverClient, fillRects,
                                            out leftColors, out rightColors);
                                    // The backing bitmap is used to copy the wick strip from the
                                    // existing pixels. It is only tried when background sampling
                                    // is on.
                                    var coverBacking = FootprintCoverSampleBackground
                                        ? TryGetBackingBitmap(paintGraphics) : null;
                                    for (int pi = 0; pi < _coverPatches.Count; pi++)
                                    {
                                        var patch = _coverPatches[pi];
                                        var fillDny = leftColors != null ? leftColors[pi] : Color.Empty;
                                        var fillDnz = rightColors != null ? rightColors[pi] : Color.Empty;
                                        // For bars at least 10 pixels wide that have a wick
                                        // column, a successful strip copy replaces the wick fill.
                                        // In that case the wick is neither filled nor added to the
                                        // clip path.
                                        bool usedMinimal = scanAllVisible
                                            && coverBacking != null
                                            && patch.HasWickCol
                                            && patch.BaseH >= 10f
                                            && CoverCopyWickStrip(paintGraphics, coverBacking,
                                                                  patch, coverClient);
                                        // The body is split at the wick column when the left and
                                        // right samples are both opaque and differ, and the column
                                        // sits more than 1 pixel inside the body. Each side is
                                        // then filled with its own sample.
                                        if (fillDny.A != 0 && fillDnz.A != 0 && fillDnz.ToArgb() != fillDny.ToArgb()
                                            && patch.WickColX > patch.BodyRect.X + 1f
                                            && patch.WickColX < patch.BodyRect.X + patch.BodyRect.Width - 1f)
                                        {
                                            float cutX = patch.WickColX;
                                            coverBrush.Color = fillDny;
                                            paintGraphics.FillRectangle(coverBrush,
                                                patch.BodyRect.X, patch.BodyRect.Y,
                                                cutX - patch.BodyRect.X, patch.BodyRect.Height);
                                            coverBrush.Color = fillDnz;
                                            paintGraphics.FillRectangle(coverBrush,
                                                cutX, patch.BodyRect.Y,
                                                patch.BodyRect.X + patch.BodyRect.Width - cutX,
                                                patch.BodyRect.Height);
                                            if (scanAllVisible && !usedMinimal)
                                            {
                                                coverBrush.Color = fillDny;
                                                paintGraphics.FillRectangle(coverBrush,
                                                    patch.Wick.X, patch.Wick.Y,
                                                    Math.Max(0f, cutX - patch.Wick.X),
                                                    patch.Wick.Height);
                                                coverBrush.Color = fillDnz;
                                                paintGraphics.FillRectangle(coverBrush,
                                                    cutX, patch.Wick.Y,
                                                    Math.Max(0f, patch.Wick.X + patch.Wick.Width - cutX),
                                                    patch.Wick.Height);
                                            }
                                        }
                                        else
                                        {
                                            // Without a split, the left sample is used when it is
                                            // opaque, otherwise the opaque cover colour. This
                                            // covers both the no-sampling case and transparent
                                            // samples.
                                            var sampledCoverColor = fillDny.A != 0 ? fillDny : coverOpaqueColor;
                                            coverBrush.Color = sampledCoverColor;
                                            paintGraphics.FillRectangle(coverBrush,
                                                patch.BodyRect.X, patch.BodyRect.Y,
                                                patch.BodyRect.Width, patch.BodyRect.Height);
                                            if (scanAllVisible && !usedMinimal)
                                                paintGraphics.FillRectangle(coverBrush,
                                                    patch.Wick.X, patch.Wick.Y,
                                                    patch.Wick.Width, patch.Wick.Height);
                                        }
                                        // Every painted area joins the clip path, so the drawing
                                        // fills repainted below land only on pixels the cover has
                                        // just hidden.
                                        clipPath?.AddRectangle(patch.BodyRect);
                                        if (scanAllVisible && !usedMinimal)
                                            clipPath?.AddRectangle(patch.Wick);
                                    }
                                    // Re-paint drawing fills only on pixels inside
                                    // cover patches so they stay visible above the cover.
                                    if (clipPath != null && clipPath.PointCount > 0)
                                    {
                                        System.Drawing.Region? savedClip = null;
                                        try
                                        {
                                            // The current clip is saved so it can be put back. If
                                            // reading it throws, the clip is reset to infinite
                                            // instead.
                                            try { savedClip = paintGraphics.Clip; } catch { }
                                            paintGraphics.SetClip(clipPath);
                                            // clipPath is only non-null when fillRects had
                                            // entries, so the list is present here.
                                            for (int ri = 0; ri < fillRects!.Count; ri++)
                                            {
                                                using var rb = new SolidBrush(fillRects[ri].Color);
                                                paintGraphics.FillRectangle(rb, fillRects[ri].Rect);
                                            }
                                        }
                                        finally
                                        {
                                            if (savedClip != null)
                                            {
                                                try { paintGraphics.Clip = savedClip; } catch { }
                                                try { savedClip.Dispose(); } catch { }
                                            }
                                            else
                                            {
                                                try { paintGraphics.ResetClip(); } catch { }
                                            }
                                            clipPath.Dispose();
                                        }
                                    }
                                    else
                                    {
                                        clipPath?.Dispose();
                                    }
                                }
                                finally { paintGraphics.SmoothingMode = mode1PrevSmoothingMode; }
                            }
                            else
                            {
                                // Mode 0 = hide all. Skip per-bar enumeration.
                                paintGraphics.FillRectangle(coverBrush, paintWindow.ClientRectangle);
                            }
                        }
                        try { DrawCurrentBarHighlight(paintGraphics, paintWindow); } catch { }
                    }
                    catch { }
                }
                if (DrawingAnchorFixEnabled)
                {
                    try
                    {
                        // Prices of drawings the tracker reports as moved. Each one gets a dashed
                        // guide line and a label.
                        var gridY = DrawingTracker.GetMovedPrices();
                        if (gridY.Count > 0)
                        {
                            var clientR = paintWindow.ClientRectangle;
                            using var glPen = new Pen(Color.FromArgb(SpringMaxRecoverySec, 255, 200, 80), 1.5f) { DashStyle = DashStyle.Dash };
                            using var glBrush = new SolidBrush(Color.FromArgb(220, 255, 200, 80));
                            using var glFont = new Font(Resources.TextResources.FontFamilyName(), 8f, FontStyle.Bold);
                            foreach (var gy in gridY)
                            {
                                int yPix = (int)paintWindow.CoordinatesConverter.GetChartY(gy);
                                // Prices that map above the window or below its height are
                                // skipped.
                                if (yPix < 0 || yPix > clientR.Height) continue;
                                paintGraphics.DrawLine(glPen, 0, yPix, clientR.Width, yPix);
                                // The label sits 90 pixels in from the right edge and 14 pixels
                                // above the line.
                                paintGraphics.DrawString($"{Resources.TextResources.GridLevelLabelPrefix()}{gy.ToString(Resources.TextResources.PriceFormat())}", glFont, glBrush, clientR.Width - 90, yPix - 14);
                            }
                        }
                    }
                    catch { }
                }
                if (CalibrationAdvisorEnabled)
                {
                    try
                    {
                        // The counts stay -1 unless both switches of their feature are on. The
                        // info box always receives all six values.
                        int kpiSurgeFixed = -1, kpiSurgeZ = -1;
                        if (SurgeZScoreEnabled && SurgeSpeedAxisEnabled)
                        {
                            kpiSurgeFixed = SpeedSurgeEventCount;
                            kpiSurgeZ = SurgeEventCount;
                        }
                        int kpiDeltaStrong = -1, kpiDeltaExhaust = -1, kpiDeltaNormal = -1, kpiDeltaTotal = -1;
                        if (DeltaParticipationEnabled && DeltaParticipationSubSignalsEnabled)
                        {
                            GetDeltaQualityCounts(out kpiDeltaStrong, out kpiDeltaExhaust, out kpiDeltaNormal);
                            kpiDeltaTotal = DeltaParticipationEventCount;
                        }
                        ChartInfoOverlay.DrawInfoBox(paintGraphics, paintWindow,
                            kpiSurgeFixed, kpiSurgeZ,
                            kpiDeltaStrong, kpiDeltaExhaust, kpiDeltaNormal, kpiDeltaTotal);
                    }
                    catch { }
                }
                if (ConfluenceZonesEnabled)
                {
                    try { DrawConfluenceZones(paintGraphics, paintWindow); } catch { }
                }
                if (PriceNodeEnabled)
                {
                    try { DrawPriceNodes(paintGraphics, paintWindow); } catch { }
                }
                if (LiquidityRunEnabled)
                {
                    try { DrawLiquidityRuns(paintGraphics, paintWindow); } catch { }
                }

                // The area between the top and bottom stats grids is clipped first, so the zone,
                // auction, POC and zero-print overlays cannot paint over the grids.
                Region? overlayClipBackup = paintGraphics.Clip;
                int gridFreeTop = int.MinValue;
                int gridFreeBottom = int.MinValue;
                try
                {
                    var paintRect = paintWindow.ClientRectangle;
                    gridFreeTop = paintRect.Top;
                    gridFreeBottom = paintRect.Bottom;
                    // A grid edge of int.MinValue means that grid is absent. Example: a client
                    // from 0 to 600, a top grid ending at 40 and a bottom grid starting at 560
                    // give a clip from 41 to 559, 518 pixels high. The clip is only set when
                    // bottom exceeds top.
                    if (!(_bsgTopGridBottomY == int.MinValue)) gridFreeTop = Math.Max(gridFreeTop, _bsgTopGridBottomY + 1);
                    if (!(_bsgBottomGridTopY == int.MinValue)) gridFreeBottom = Math.Min(gridFreeBottom, _bsgBottomGridTopY - 1);
                    if (gridFreeBottom > gridFreeTop)
                        paintGraphics.SetClip(new Rectangle(paintRect.Left, gridFreeTop, paintRect.Width, gridFreeBottom - gridFreeTop));
                    if (FootprintStackedZoneExtendEnabled)
                    {
                        try { DrawStackedImbalanceZonesIfEnabled(paintGraphics, paintWindow); } catch { }
                    }
                    if (FootprintUnfinishedAuctionEnabled || FootprintUnfinishedAuctionShow)
                    {
                        try { DrawUnfinishedAuctionIfEnabled(paintGraphics, paintWindow); } catch { }
                    }
                    if (FootprintPocExtendEnabled)
                    {
                        try { DrawNakedPocIfEnabled(paintGraphics, paintWindow); } catch { }
                    }
                    try { DrawZeroPrintsIfEnabled(paintGraphics, paintWindow); }
                    catch { }
                }
                finally
                {
                    // The clip from before the grid-free step is restored whatever the overlays
                    // did, and errors are dropped.
                    try { paintGraphics.Clip = overlayClipBackup; overlayClipBackup.Dispose(); } catch { }
                }
                if (FluxEngineEnabled)
                {
                    try { DrawFluxPatterns(paintGraphics, paintWindow); } catch { }
                }
                if (VwapBandsEnabled)
                {
                    try { DrawVwapBands(paintGraphics, paintWindow); } catch { }
                }
                if (BarPocEnabled)
                {
                    try { DrawBarPoc(paintGraphics, paintWindow); } catch { }
                }
                try { DrawVolumeShelvesIfEnabled(paintGraphics, paintWindow); } catch { }
                // Overlay settings are read from their file on every paint, before the user box
                // overlay and side panel draw.
                try { ChartOverlay.LoadSettings(ChartOverlay.GetSettingsFilePath()); } catch { }
                try { DrawUserBoxOverlay(paintGraphics, paintWindow); } catch { }
                try { DrawChartSidePanel(paintGraphics, paintWindow); } catch { }
                try { DrawFvgIfEnabled(paintGraphics, paintWindow); } catch { }
                try { SyncLicenseStatusDisplay(); } catch { }
                global::Model.StrategyContext renderSnapshot;
                try
                {
                    // Any failure to build the panel snapshot ends the paint here. All later
                    // overlays need the snapshot, and the finally block still restores the clip.
                    renderSnapshot = renderEngine.BuildPanel(paintWindow.IsMainWindow);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                // Fall back to the engine's HMM snapshot when the regime
                // probabilities are degenerate, then to fixed defaults.
                double _renderPNormal = HmmGetProbNormal();
                double _renderPStress = HmmGetProbStress();
                double _renderPCrisis = HmmGetProbCrisis();
                // Probabilities summing below 0.01 count as degenerate. The snapshot's priors are
                // tried next, and if they are also degenerate the fixed split 0.70, 0.20 and 0.10
                // is used. Example: all three at 0 with no snapshot priors end with that fixed
                // split.
                if (_renderPNormal + _renderPStress + _renderPCrisis < 0.01)
                {
                    var live = renderSnapshot.Hmm;
                    _renderPNormal = live?.PriorA ?? 0;
                    _renderPStress = live?.PriorB ?? 0;
                    _renderPCrisis = live?.PriorC ?? 0;
                    if (_renderPNormal + _renderPStress + _renderPCrisis < 0.01)
                    {
                        _renderPNormal = 0.70;
                        _renderPStress = 0.20;
                        _renderPCrisis = 0.10;
                    }
                }
                _lastHmmPNormal = _renderPNormal;
                _lastHmmPStress = _renderPStress;
                _lastHmmPCrisis = _renderPCrisis;

                UpdateRolloverNameBadge();
                DrawAmbientTemperature(paintGraphics, paintWindow, renderSnapshot);
                if (IsModuleActive(ShowCompositeProfileArea, ComponentRegistry.ComponentRule.Level5))
                    DrawCompositeProfileMap(paintGraphics, paintWindow, renderSnapshot);
                if (renderSnapshot.HasComposite &&
                    IsModuleActive(true, ComponentRegistry.ComponentRule.Level12))
                    DrawCompositeLvnPocketZoneOverlay(paintGraphics, paintWindow, renderSnapshot.Composite!, renderSnapshot.CompositeVersion);
                bool pyS2OverlayOn = PyS2OverlayEnabled;
                bool _showDirSignalsP = ShowDirectionalSignals;
                // Trade history, signals, price lines and backtest exits all need directional
                // signals on and the PyS2 overlay off. Markers are built before the profile start
                // line and the signals draw.
                if (ShowTradeHistory && !pyS2OverlayOn && _showDirSignalsP)
                    BuildTradeLifecycleMarkers();
                DrawProfileStartDateLine(paintGraphics, paintWindow);
                if (!pyS2OverlayOn && _showDirSignalsP)
                    DrawVisibleSignals(paintGraphics, paintWindow, renderSnapshot);
                if (ShowTradeHistory && !pyS2OverlayOn && _showDirSignalsP)
                    DrawTradeHistory(paintGraphics, paintWindow, renderSnapshot);
                if (ShowTradeHistory && !pyS2OverlayOn && _showDirSignalsP)
                    foreach (var tradeSignal in renderSnapshot.Signals) DrawTradePriceLines(paintGraphics, paintWindow, tradeSignal);
                if (ShowBacktestTradeExits && !pyS2OverlayOn && _showDirSignalsP)
                    DrawBacktestTradeExits(paintGraphics, paintWindow);
                // The trades file is loaded on each paint from the input path or, when that is
                // blank, from a path built for the live symbol. Nothing is drawn without a symbol
                // name.
                if (PyS2OverlayEnabled && ShowPyS2SignalMarkers && _showDirSignalsP)
                {
                    string? liveSym = Symbol?.Name;
                    if (!string.IsNullOrEmpty(liveSym))
                    {
                        string liveCsvPath = string.IsNullOrWhiteSpace(PyS2SignalsCsvPath)
                            ? ChartOverlay.BuildTradesFilePath(liveSym)
                            : PyS2SignalsCsvPath;
                        ChartOverlay.LoadTrades(liveCsvPath);
                        using var pyS2MarkersFont = new Font(Resources.TextResources.FontFamilyName(), 7.5f, FontStyle.Bold);
                        ChartOverlay.DrawTradeLevels(paintGraphics, paintWindow, liveSym, pyS2MarkersFont);
                    }
                }
                // Footprint-related overlays are skipped while the license
                // is slipping.
                bool footprintRenderAllowed =
                    !LicenseValidationActive || !LicenseDelayedInvalid();

                // Per-frame counters and stack bounds for the quick panels are reset before any
                // footprint overlay runs, so values from the last frame are not reused.
                _ovQuickBtnDrawn = 0;
                _ovQuickStackTopCur = Int32.MinValue;
                _ovQuickStackBottomCur = Int32.MinValue;
                _fpAxisFast = false;

                var fpBlockPrevSmoothingMode =
                    paintGraphics.SmoothingMode;
                // Tape meter, DOM ladder, DOM tape and layer 0 profiles draw without
                // anti-aliasing. The previous mode is restored before the cluster.
                paintGraphics.SmoothingMode = SmoothingMode.None;
                if (footprintRenderAllowed)
                {
                    try { DrawTapeMeterBase(paintGraphics, paintWindow); } catch { }
                    try { DrawTapeSpeedGaugeIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawDomLadderBaseIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawDomTapeIfEnabled(paintGraphics, paintWindow); } catch { }
                    try { XhDrawOnChart(paintGraphics, paintWindow); } catch { }
                }

                // Tape meter, DOM ladder and DOM tape rects are excluded from
                // the clip so later overlays don't paint over them.
                Region? dailyExtendedClipBackup = null;
                // The clip is cloned only once, before the first exclusion, so restoring it later
                // brings back the clip from before all three cuts.
                if (_tmRect.Width > 0) { try { dailyExtendedClipBackup = paintGraphics.Clip.Clone(); paintGraphics.ExcludeClip(_tmRect); } catch { } }
                if (_dlRect.Width > 0) { try { dailyExtendedClipBackup ??= paintGraphics.Clip.Clone(); paintGraphics.ExcludeClip(_dlRect); } catch { } }
                if (_dtRect.Width > 0) { try { dailyExtendedClipBackup ??= paintGraphics.Clip.Clone(); paintGraphics.ExcludeClip(_dtRect); } catch { } }

                // Layer 0 paints before the footprint cluster so the cluster
                // paints over the boxes.
                if (footprintRenderAllowed)
                {
                    // Phase 0 of the range profiles paints before the footprint cluster. Phase 1
                    // paints later inside the detail band clip.
                    try { DrawRangeProfilesIfEnabled(paintGraphics, paintWindow, phase: 0); } catch { }
                }
                paintGraphics.SmoothingMode = fpBlockPrevSmoothingMode;
                if (footprintRenderAllowed)
                {
                    try
                    {
                        // Cluster failures are counted and their type recorded rather than
                        // dropped, and painting continues with the next overlay.
                        DrawFootprintClusterIfEnabled(paintGraphics, paintWindow);
                    }
                    catch (Exception fpPaintEx)
                    {
                        _fpClusterPaintExcCount++;
                        _fpClusterPaintExcLast = fpPaintEx.GetType().Name;
                    }
                }
                // Restoring the saved clip undoes the three exclusions, so the cluster step cannot
                // leave a changed clip behind.
                if (dailyExtendedClipBackup != null)
                {
                    try { paintGraphics.Clip = dailyExtendedClipBackup; }
                    catch { }
                    try { dailyExtendedClipBackup.Dispose(); }
                    catch { }
                    dailyExtendedClipBackup = null;
                }
                Region? overlayRepunchBackup = null;
                try
                {
                    // The widened client clip is rebuilt and the three panel rectangles are cut
                    // out again for the CVD line, grid, band overlays and markers.
                    var repunchRect = paintWindow.ClientRectangle;
                    overlayRepunchBackup = paintGraphics.Clip.Clone();
                    paintGraphics.SetClip(new Rectangle(
                        repunchRect.Left - VS_MAX_CAND,
                        repunchRect.Top - VS_MAX_CAND,
                        repunchRect.Right - repunchRect.Left + VS_MAX_CAND,
                        repunchRect.Bottom - repunchRect.Top + VS_MAX_CAND));
                }
                catch { }
                if (_tmRect.Width > 0) { try { paintGraphics.ExcludeClip(_tmRect); } catch { } }
                if (_dlRect.Width > 0) { try { paintGraphics.ExcludeClip(_dlRect); } catch { } }
                if (_dtRect.Width > 0) { try { paintGraphics.ExcludeClip(_dtRect); } catch { } }
                if (footprintRenderAllowed)
                {
                    try { DrawCvdLineIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                var deltaGridPrevSmoothingMode =
                    paintGraphics.SmoothingMode;
                paintGraphics.SmoothingMode = SmoothingMode.None;
                if (footprintRenderAllowed)
                {
                    // The bar stats grid draws without anti-aliasing, and the earlier smoothing
                    // mode is restored right after.
                    try { DrawBarStatsGridIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                paintGraphics.SmoothingMode =
                    deltaGridPrevSmoothingMode;
                // Each BsgBandClipBegin is paired with a BsgBandClipEnd on the value it returned,
                // around the detail overlays here and the marker overlays below.
                var detailOverlayBandClip =
                    BsgBandClipBegin(paintGraphics, paintWindow);
                if (footprintRenderAllowed)
                {
                    try { DrawExecutionStrengthIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawBidAskWallsIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawLvnRankingIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawRangeProfilesIfEnabled(paintGraphics, paintWindow, phase: 1); } catch { }
                }
                BsgBandClipEnd(paintGraphics, detailOverlayBandClip);
                // The tape meter area is added back to the clip only for the legend, so the legend
                // may paint over the meter.
                if (_tmRect.Width > 0)
                {
                    try { paintGraphics.SetClip(_tmRect, CombineMode.Union); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawOverlayLegendIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                // The three panel rectangles are cut out again after the legend, so the markers
                // below stay off them.
                if (_tmRect.Width > 0) { try { paintGraphics.ExcludeClip(_tmRect); } catch { } }
                if (_dlRect.Width > 0) { try { paintGraphics.ExcludeClip(_dlRect); } catch { } }
                if (_dtRect.Width > 0) { try { paintGraphics.ExcludeClip(_dtRect); } catch { } }
                var markerBandClip =
                    BsgBandClipBegin(paintGraphics, paintWindow);
                if (footprintRenderAllowed)
                    { try { DrawAggressionBucketsIfEnabled(paintGraphics, paintWindow); } catch { } }
                if (footprintRenderAllowed)
                    { try { DrawBigTradeMarkersIfEnabled(paintGraphics, paintWindow); } catch { } }
                if (footprintRenderAllowed)
                    { try { DrawAbsorptionMarksIfEnabled(paintGraphics, paintWindow); } catch { } }
                if (footprintRenderAllowed)
                    { try { DrawReloadMarkersIfEnabled(paintGraphics, paintWindow); } catch { } }
                BsgBandClipEnd(paintGraphics, markerBandClip);
                // The clip saved before the repunch is restored. If it could not be cloned, the
                // clip is reset to infinite instead.
                if (overlayRepunchBackup != null)
                {
                    try { paintGraphics.Clip = overlayRepunchBackup; }
                    catch { }
                    try { overlayRepunchBackup.Dispose(); }
                    catch { }
                }
                else
                {
                    try { paintGraphics.ResetClip(); }
                    catch { }
                }
                // Compact mode uses slightly larger fonts, 8 and 7.5 points instead of 7.5 and 7.
                if (PyS2SummaryEnabled)
                {
                    ChartOverlay.LoadSettings(ChartOverlay.GetSettingsFilePath());
                    bool summaryCompact = PyS2SummaryCompactMode;
                    float summaryTitleSize = summaryCompact ? 8f : 7.5f;
                    float summaryBodySize = summaryCompact ? 7.5f : 7f;
                    using var summaryTitleFont = new Font(Resources.TextResources.SummaryFontFamilyName(), summaryTitleSize, FontStyle.Bold);
                    using var summaryBodyFont = new Font(Resources.TextResources.SummaryFontFamilyName(), summaryBodySize, FontStyle.Regular);
                    ChartOverlay.DrawOverlayPanel(paintGraphics, paintWindow, summaryTitleFont, summaryBodyFont,
                        summaryCompact, PyS2SummaryPosition, PyS2SummaryTransparencyPct);
                }
                // The live preview signal is shown only while judgment lines are off. Judgment
                // lines replace it with level lines, a state badge and a trajectory.
                if (!ShowJudgmentLines
                    && renderSnapshot.PreviewEligible
                    && renderSnapshot.Preview != null
                    && _showDirSignalsP)
                    DrawLivePreviewSignal(paintGraphics, paintWindow, renderSnapshot.Preview);
                if (ShowJudgmentLines)
                {
                    DrawJudgmentLevelLines(paintGraphics, paintWindow);
                    DrawCurrentStateBadge(paintGraphics, paintWindow, renderSnapshot);
                    DrawExpectedTrajectory(paintGraphics, paintWindow, renderSnapshot);
                }
                if (renderSnapshot.HasComposite &&
                    IsModuleActive(true, ComponentRegistry.ComponentRule.Level12))
                    DrawNearestCompositeLvnPocket(paintGraphics, paintWindow, renderSnapshot.Composite!);
                if (ShowLvnStructureLabels)
                    DrawLvnStructureLabels(paintGraphics, paintWindow, renderSnapshot);
                if (ShowSignalDecisionTags)
                    DrawSignalDecisionTags(paintGraphics, paintWindow, renderSnapshot);
                if (ShowSwingVaOverlay)
                    DrawSwingVaOverlay(paintGraphics, paintWindow);
                // The top centre panel is drawn only in the main window, from text that the render
                // engine builds out of the same snapshot.
                if (ShowPanel && paintWindow.IsMainWindow)
                    DrawTopCenterPanel(paintGraphics, paintWindow, renderEngine.RenderPanel(renderSnapshot));
                if (footprintRenderAllowed)
                {
                    try { DrawFpQuickPanelIfEnabled(paintGraphics, paintWindow, default(Rectangle?)); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawDomQuickPanelIfEnabled(paintGraphics, paintWindow, default(Rectangle?)); } catch { }
                }
                if (footprintRenderAllowed)
                {
                    try { DrawBigTradeListIfEnabled(paintGraphics, paintWindow); } catch { }
                }
                // Foreign menu repaint and layout publishing run only for the main window, as the
                // last steps of the paint.
                if (paintWindow.IsMainWindow)
                {
                    try { OvMenuRepaintForeignTop(paintGraphics); } catch { }
                }
                if (paintWindow.IsMainWindow)
                {
                    try { OvLayoutPublish(); } catch { }
                }
            }
            finally
            {
                // The clip captured on entry is restored on every exit path, including the licence
                // wall and a failed snapshot.
                if (overlayFullClipBackup != null)
                {
                    try
                    {
                        args.Graphics.Clip = overlayFullClipBackup;
                    }
                    catch
                    {
                    }
                    try { overlayFullClipBackup.Dispose(); }
                    catch
                    {
                    }
                }
                // Disposing the scope ends the timing measurement.
                if (useLightFlowBench)
                {
                    try { benchmark.Dispose(); } catch { }
                }
            }
        }

        // Time of the newest closed bar already handed to the per-bar feeders.
        private DateTime _fedClosedBarTime;

        /// <summary>
        /// Builds the engines of the update pipeline and the panel renderer; the risk limits hold
        /// the multi-timeframe frames that the coordinator and the bar cache share.
        /// </summary>
        public Indicator18()
        {
            // The indicator draws on the price chart, not in a separate window.
            Name = BaseIndicatorName;
            SeparateWindow = false;
            // One frames object is shared by the runtime coordinator and the multi-timeframe
            // cache, so both read and write the same timeframe state.
            var frames = new RiskLimits();
            runtimeEngine = new OrderMarker();
            // Count, symbol and bar time are passed as delegates, so each engine reads their
            // current values at call time rather than copies taken here.
            runtimeCoordinator = new IDomSource(runtimeEngine, signalEngine, compositeEngine, frames, ResolveRuntimeSettings, () => Count, IsInRthSession);
            mtfController = new BarCache(new DependencyBag(frames, () => Symbol, () => Count, () => GetTimeByAbsIndex(Count - 2), GetRequiredMtfHistoryFromTime,
                () => UseVolumeAnalysisIfAvailable, TryTailRewindMtfFrame, EvaluatePreparedBarCore, AnalyzeClosedBarContext, TryBuildBandMetricsFromVolumeAnalysisData, BuildSyntheticBandMetrics));
            compositeController = new CompositeController(new IndicatorContext(compositeEngine, runtimeEngine, () => Count, GetTimeByAbsIndex, ResolveCompositeSessionBoundaryInfo,
                BuildCompositeCacheSignature, TryRebuildCompositeSessionCache, UpdateCompositeSessionCacheIncrementally, RebuildCompositeProfilesFromSessionCache, BuildCompositeLvnContext));
            operationalHealthEngine = new OperationalHealthEngine(runtimeEngine, previewEngine, compositeEngine, compositeController, mtfController, () => Count, GetTimeByAbsIndex, ResolvePrimaryBarCloseTime);
            previewController = new CaptionUpdater(new EngineDependencies(previewEngine, runtimeEngine, signalEngine, operationalHealthEngine, mtfController, () => Count, GetTimeByAbsIndex, EvaluateBarCore, () => Symbol?.Name));
            signalEvaluationEngine = IDomFormatter.Create(new DependencyBundle(compositeEngine, compositeController, operationalHealthEngine, runtimeEngine, signalEngine, mtfController,
                () => Count, AbsIndexToOffset, Time, Low, High, Open, Close, Volume, ResolveStateTickSize, BuildPrimaryPriceBinProfile, BuildSyntheticBandMetrics,
                BuildSyntheticPriceBinProfile, ApplyReferenceOffset, () => WeakHistoryCapacity, () => StrongHistoryCapacity, () => ShowBarColoring, MarkSignalBandIndex,
                MarkOppositeActiveLinesAsFailed, IsAllowedByBandAlertCooldown, TrySendStrongAlert, MarkAlertBandIndex, s => { RecordDomSnapshot(s); RegisterVisualSignalLine(s); }, TrimSnapshotHistory, SetBarColor,
                UpdateVisualSignalLineStates, GetTimeByAbsIndex));
            // The render engine builds the panel snapshot that OnPaintChart uses. It reads its
            // panel options through delegates, so input changes apply on the next paint.
            renderEngine = new IDomLogger(new PanelDependencies(signalEngine, previewEngine, compositeEngine, runtimeEngine, operationalHealthEngine,
                () => ShowWeakSummaryInPanel || ShowStrongSummaryInPanel, () => MaxVisualSignalHistory, () => ShowPanel, () => WeakSummaryLookbackCount, () => StrongSummaryLookbackCount,
                ComputeBandHeatSummary, BuildWeightedSummaryLines, BuildActiveBandStateText, BuildCompositeProfileForRender, BuildAnchoredCompositeProfileForRender, ResolveStateTickSize,
                UpdateCompositeStateTelemetry));
            _midPriceSigns = new List<int>();
            _multiImbalanceTrades = new List<MultiImbalanceTrade>();
            _tmLayers = new List<DwellLayer>();
            _ovMenuTok = Guid.NewGuid().ToString();
            _ovMenuTags = new string[5];
            // The tape window arrays hold 64 entries each.
            _twDir = new sbyte[64]; _twNetTk = new int[64]; tapeVolumes = new double[64]; _twSecs = new int[64]; _twEndAgo = new int[64]; tapeExtPoints = new long[64];
        }

        /// <summary>
        /// Runs on load and after a symbol or timeframe change. A failure is kept for the startup
        /// banner.
        /// </summary>
        protected override void OnInit()
        {
            // Removal flags, the fed-bar time and the startup error are reset before any step that
            // can throw, so a reload starts clean.
            _removed = _domWinKill = false;
            _fedClosedBarTime = DateTime.MinValue;
            _startupError = null;
            try
            {
                ResetState();
                StartLicenseValidationAsync();
                EnsureMicroSubscriptions();
                EnsurePowerTradesNativeSubscribed();
                DomEnsure();
            }
            catch (Exception ex)
            {
                // The failure is only recorded here. OnPaintChart then shows the startup banner
                // instead of the overlays.
                _startupError = DescribeStartupFailure(ex);
            }
        }

        /// <summary>
        /// The update plan runs first so the closed bars are evaluated before the feeders, pollers
        /// and ticks below read them; each of those throttles itself.
        /// </summary>
        protected override void OnUpdate(UpdateArgs args)
        {
            // No plan runs while the cursor cannot be built, for example with fewer than 20 bars.
            // The steps below still run on every update.
            if (TryBuildPrimaryBarCursor(out var cursor))
                ExecuteUpdatePlan(BuildRuntimeUpdatePlan(cursor));
            // Feeders run after the plan, so they see the closed bars the plan has just evaluated.
            FeedClosedBars();
            ProcessAutoTradeIntentForLiveBar();
            SampleSurgeFormingBar();
            EvaluateConfluenceZoneTouch(Close(0));
            BackfillConfluenceIfNeeded();
            CheckPtTfBoundary();
            EnsurePowerTradesNativeSubscribed();
            PruneOldEvents(DateTime.UtcNow.AddHours(-PowerTradeHistoryHours));
            PublishFpPanelSnapshot();
            TickServerDetect();
            PositionThrottle.ReportNewPositions();
            SendConfluenceZoneAlertIfNew();
            SendSLTPMissingAlertIfNew();
            SendAggressionBucketAlertIfNew();
            SendConfluenceConflictAlertIfNew();
            SendStackedImbalanceAlertIfNew();
            SendSurgeAlertIfNew();
            SendLiquidityRunAlertIfNew();
            SendDeltaParticipationAlertIfNew();
            SendTrappedTradersAlertIfNew();
            SendDeltaFlipAlertIfNew();
            SendUnfinishedBusinessAlertIfNew();
            DomEnsure();
            // DOM ticks run only while the DOM is active. The MBO poll needs a snapshot that was
            // published because it changed.
            if (_domActive)
            {
                DomWinChartTick();
                DomMarksTick();
                var snap = DomPublishIfDirty();
                if (snap != null)
                    DomMboPoll(snap.wLo, snap.levelCount, snap.tick, false, snap);
            }
            TickUserBoxesExport();
            // Absolute index Count - 2 is the newest closed bar. A missing snapshot is passed on
            // as null.
            TickEngineLvnExport(signalEngine.OrdersById.TryGetValue(Count - 2, out var closed) ? closed : null);
        }

        /// <summary>
        /// Feeds every bar closed since the last call, oldest first (the whole history on the
        /// first call); the detectors that read the newest closed bar themselves run once after.
        /// </summary>
        private void FeedClosedBars()
        {
            // The scan walks back from the newest closed bar until it reaches a bar already fed.
            // Example: two bars closed since the last feed means offsets 1 and 2 are newer, so the
            // scan stops at 3. On the first call, with the minimum time, it runs to Count.
            int offset = 1;
            while (offset < Count && Time(offset) > _fedClosedBarTime)
                offset++;
            if (offset == 1)
                return;
            string symbol = ResolveBacktestSymbolName();
            double tickSize = ResolveBacktestTickSize();
            // Offsets are fed from the largest down to 1, so bars go in oldest first.
            for (offset--; offset >= 1; offset--)
            {
                if (!(HistoricalData[offset] is HistoryItemBar bar))
                    continue;
                // The previous bar is one offset older. Delta flip and trapped trader feeds need
                // it and are skipped when it is not a bar.
                var prev = HistoricalData[offset + 1] as HistoryItemBar;
                double delta = bar.VolumeAnalysisData?.Total?.Delta ?? 0d;
                double prevDelta = prev?.VolumeAnalysisData?.Total?.Delta ?? 0d;
                FeedBarPoc(bar);
                FeedSurgeBar(bar.TimeLeft, delta, bar.Volume);
                FeedDeltaParticipationBar(bar.TimeLeft, bar.High, bar.Low, delta);
                FeedUnfinishedBusiness(bar.TimeLeft, bar);
                // Bars before the one-time backfill are left to it.
                if (_confluenceBackfilled)
                    FeedKeyLevelsBar(bar);
                if (prev != null)
                {
                    FeedDeltaFlip(bar.TimeLeft, prevDelta, delta, Math.Max(prev.High, bar.High), Math.Min(prev.Low, bar.Low));
                    FeedTrappedTraders(bar.TimeLeft, prev.High, prev.Low, prev.Close, prev.Volume, prevDelta, bar.Close);
                }
                // Each closed bar is one calibration sample of the hits recorded until now, over
                // the bars on the chart.
                QualityMonitor.SetWindow(Count);
                // Offset 1 maps to absolute index Count - 2, the same index the cursor uses for
                // the pending closed bar.
                if (signalEngine.OrdersById.TryGetValue(Count - 1 - offset, out var snapshot) && snapshot != null)
                {
                    // A snapshot that fails to build leaves the rule caches as they are.
                    try
                    {
                        var f = BuildTradeFeatureSnapshot(snapshot, symbol, tickSize);
                        UpdateIvbCache(f.Symbol ?? string.Empty, f.AbsoluteBarIndexInCombined, f.UtcTimestamp, bar.High, bar.Low);
                        UpdateVpRetestPending(f.Symbol, f.AbsoluteBarIndexInCombined, bar.Close, f, f.AtrPoints);
                    }
                    catch { }
                }
            }
            // The newest closed bar time marks the feed point for the next call. Liquidity runs,
            // price nodes, confluence zones and flux patterns are rebuilt once for the whole
            // batch.
            _fedClosedBarTime = Time(1);
            DetectLiquidityRuns();
            RebuildPriceNodes();
            RebuildConfluenceZones();
            EvaluateFluxPatterns();
        }

        /// <summary>
        /// One-shot requests are consumed first; the licence is released before it is validated
        /// again. The microstructure runtimes are rebuilt so new VPIN, BOCPD and entropy inputs
        /// take effect.
        /// </summary>
        protected override void OnSettingsUpdated()
        {
            // Licence validation starts after the deactivate request is handled. Runtimes and
            // subscriptions are rebuilt before the caches and coordinator state are cleared.
            HandleSymbolPresetRequest();
            HandleFootprintStylePresetRequest();
            HandleAlertHubSendTestRequest();
            HandleLicenseDeactivateRequest();
            StartLicenseValidationAsync();
            ResetMicroSignalRuntimes();
            ReinitializeMicroSubscriptions();
            InvalidateSettingsCache();
            runtimeCoordinator.ClearState();
        }

        /// <summary>
        /// Runs on removal and before a reload: windows are parked or closed, the DOM state saved,
        /// handlers released, threads and timers stopped and the state cleared.
        /// </summary>
        protected override void OnClear()
        {
            // Setting the removal flag first lets other code see that teardown has begun.
            // ResetState runs after the DOM state is saved and parked.
            _removed = true;
            DomWinClose();
            BtwOnDispose();
            DomFlowSaveOnDispose();
            DomStatePark();
            DomReset();
            DomMarkUnhook();
            UnhookRangeProfileMouse();
            UnhookBtlMouse();
            ReleaseMicroSubscriptions();
            UnsubscribePowerTradesNative();
            FpqDisposeHoldTimer();
            ShutdownTickLogger();
            ShutdownBigTradeCache();
            ResetState();
            ResetMicroRuntime();
            ResetPowerTradeStateForReload();
            ResetIvbState();
            ResetVpRetestState();
            ResetMicroSignalRuntimes();
        }

        // Same clamped inputs as EnsureMicroSubscriptions.
        private void ResetMicroSignalRuntimes()
        {
            // Each input is clamped into its range before the reset. Example: a VPIN bucket size
            // of 5000 becomes 2000 and one of 50 becomes 100. The fast BOCPD runtime is reset only
            // while multi-scale is on.
            ResetVpinRuntime(Math.Max(100, Math.Min(2000, VpinBucketSize)), Math.Max(10, Math.Min(200, VpinWindowBuckets)));
            ResetBocpdRuntime(Math.Max(0.001, Math.Min(0.05, BocpdHazardRate)));
            if (BocpdMultiScaleEnabled)
                ResetBocpdRuntimeFast(Math.Max(0.010, Math.Min(0.100, BocpdHazardRateFast)));
            ResetEntropyRuntime(Math.Max(20, Math.Min(500, EntropyWindowSize)), 0);
        }

        void ResetState()
        {
            // The coordinator, signal engine, preview hold, composite, frames, auto-export state
            // and pending signal are all cleared before the DOM recording is flushed.
            runtimeCoordinator.ClearState();
            ResetSignalEngineState();
            previewController.ResetHold();
            compositeController.ResetAll();
            mtfController.ResetFrames();
            ResetBacktestAutoExportState();
            ClearPendingSignal(Resources.TextResources.ResetReason());
            // Flush any open recording buffer before clearing state.
            CloseDomRecording();
            // Clear the replay cache so a fresh chart load re-reads from disk.
            _domReplayLoaded = false;
            _domReplayCache = null;
        }

        private bool TryBuildPrimaryBarCursor(out BarCursor cursor)
        {
            cursor = default;
            try
            {
                // Fewer than 20 bars, or a history under 2 items, gives no cursor and skips the
                // update plan.
                if (Count < 20) return false;
                var hd = HistoricalData;
                if (hd == null || hd.Count < 2) return false;
                // The chart shrank since the last tick: the signal-engine
                // state is stale, so reset before processing.
                if (signalEngine.hll > 0 && Count < signalEngine.hll)
                    ResetState();
                // The newest closed bar has absolute index Count - 2, because Count - 1 is the
                // forming bar.
                int lookback = Count - 2;
                if (lookback < 0) return false;
                // Time-regression guard: reset when the chart grew but the
                // last closed bar is not newer than the one processed before.
                var barTime = Time(1);
                // A reset needs a chart that grew since the last cursor, known times, and a closed
                // bar no newer than before. Example: hll 500, Count 501, and a Time(1) equal to
                // the stored time cause a reset.
                bool timeRegression = signalEngine.hll > 0
                    && Count > signalEngine.hll
                    && primaryLastKnownClosedBarTime > DateTime.MinValue
                    && barTime > DateTime.MinValue
                    && barTime <= primaryLastKnownClosedBarTime;
                if (timeRegression)
                    ResetState();
                // The current Count and closed bar time are stored so the next call can detect a
                // shrink or a time regression.
                signalEngine.hll = Count;
                primaryLastKnownClosedBarTime = barTime;
                // The future floor is one past the pending closed bar, which is the index of the
                // forming bar.
                var ctx = new BarCursor
                {
                    CurrentCount = Count,
                    PendingClosedBarAbsoluteIndex = lookback,
                    FutureFloorAbsoluteIndex = lookback + 1,
                    LatestLoadedBarTime = Count > 0 ? Time(0) : DateTime.MinValue
                };
                cursor = ctx;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        private void ExecuteUpdatePlan(RuntimeUpdatePlan plan)
        {
            // The composite refresh also needs the composite module to be active. The frames are
            // synchronised before closed bars are processed.
            if (plan.RefreshComposite && IsModuleActive(ShowCompositeProfileArea, ComponentRegistry.ComponentRule.Level5))
                compositeController.Update(plan.State);
            if (plan.RefreshMtf)
                mtfController.Synchronize(plan.State);

            // Closed bars are processed before the preview, so the preview of the forming bar sees
            // the newest closed state.
            if (plan.BarAdvanced)
                ProcessPendingClosedBars(plan.Cursor.PendingClosedBarAbsoluteIndex);

            if (plan.LiveBarActive)
            {
                previewController.Update(plan.Cursor.FutureFloorAbsoluteIndex);
                ProcessTelegramPreviewForLiveBar();
            }
            else
            {
                // Without a live bar the preview hold is cleared instead of updated.
                previewController.ClearHold();
            }

            if (plan.NeedsUpdate)
            {
                operationalHealthEngine.UpdateHold(plan.State,
                    plan.Cursor.PendingClosedBarAbsoluteIndex,
                    plan.Cursor.FutureFloorAbsoluteIndex,
                    plan.LiveBarActive);
            }

            if (_pendingRule != null)
                ProcessMicroStalkingOnUpdate();
        }

        private void ResetSignalEngineState()
        {
            // The collections are cleared under signalEngine.A, so code locking the same object
            // does not see them half cleared.
            lock (signalEngine.A)
            {
                signalEngine.hlf.Clear();
                signalEngine.hlg.Clear();
                signalEngine.a.Clear();
                signalEngine.hlh.Clear();
                signalEngine.hli.Clear();
            }

            // Setting hlk to 0 makes the next ProcessPendingClosedBars call process again from
            // absolute bar 0. Setting hll to 0 turns off the shrink and regression checks until
            // the next cursor build.
            signalEngine.hlk = 0;
            signalEngine.hll = 0;
            signalEngine.B = 1;
            primaryLastKnownClosedBarTime = DateTime.MinValue;
            signalEngine.hlm = new Transform { gkh = MarketRegime.A };
            InitializeCooldownStates(signalEngine.hlj);
        }

        private void ProcessPendingClosedBars(int latestClosedAbsIndex)
        {
            LoadDomReplayCache();
            // Bars are processed from hlk up to the newest closed index, inclusive. Example: after
            // a reset with a newest closed index of 498, bars 0 to 498 run, 499 in all.
            while (signalEngine.hlk <= latestClosedAbsIndex)
            {
                int closedBarIndex = signalEngine.hlk;
                ProcessClosedBar(closedBarIndex);
                // Fill an empty DOM row from the replay cache.
                if (signalEngine.hlf.TryGetValue(closedBarIndex, out var emptyPs1) &&
                    emptyPs1.gpf == 0 &&
                    emptyPs1.gpi == 0 &&
                    emptyPs1.p <= 0 &&
                    emptyPs1.q <= 0 &&
                    TryGetDomReplayRecord(emptyPs1.Time, out var emptyReplayRecord))
                    InjectDomRecord(emptyPs1, emptyReplayRecord);

                // Trade prices are stored only for bars within MaxVisualSignalHistory of the
                // newest closed bar. Example: newest 498 and a history of 100 store bars 398 to
                // 498.
                bool withinHistoryWindow = latestClosedAbsIndex - closedBarIndex <= MaxVisualSignalHistory;
                if (withinHistoryWindow)
                    StoreTradePricesForClosedBar();
                ProcessBacktestAutoExportForClosedBar(closedBarIndex);

                bool isLatestClosedBar = (closedBarIndex == latestClosedAbsIndex);
                // Auto-trade intents are processed only for the newest closed bar, never for older
                // bars replayed in the same loop.
                if (autoTradeEnabled && isLatestClosedBar)
                {
                    ProcessAutoTradeIntentForClosedBar();
                }

                // hlk advances after each bar, so it always names the next bar still to process.
                signalEngine.hlk++;
            }
        }

        private static void ResetMtfFrame(IndicatorInstance frame)
        {
            // A null frame is ignored.
            if (frame == null)
                return;

            frame.gnr = null;
            frame.a = 0;
            frame.gnw = DateTime.MinValue;
            frame.gny = string.Empty;
            frame.goc = string.Empty;
            frame.god = false;
            frame.goe = 0;
            frame.b = 0;
            frame.C = 0;
            frame.c = 0;
            frame.D = 0;
            frame.gof = 0;
            // These two fields are reset to NaN rather than 0.
            frame.gog = double.NaN;
            frame.goh = double.NaN;
            frame.goi = DateTime.MinValue;
            frame.d = 0;
            frame.E = 0;
            frame.goj.Clear();
            ResetMtfProcessingState(frame);
        }

        private static void InitializeCooldownStates(CooldownState[] cooldownStates)
        {
            // A null array is ignored. Otherwise every slot is replaced with a new state whose
            // four fields are -1000000.
            if (cooldownStates == null) return;
            for (int SkipbackN = 0; SkipbackN < cooldownStates.Length; SkipbackN++)
            {
                cooldownStates[SkipbackN] = new CooldownState
                {
                    A = -1000000,
                    a = -1000000,
                    B = -1000000,
                    b = -1000000
                };
            }
        }

    }
}
