/*
 * Gathers coloured fill rectangles from chart drawings, applies one-shot symbol and footprint
 * style presets, manages an overlay repaint flag, paints a startup failure banner, and tracks
 * confluence of rule signals across instances. Preset requests arrive as input parameters. The
 * handlers read each request, reset it to 0, apply it and then invalidate the settings cache.
 * OvRedraw sets the overlay repaint flag, OvRedrawKeep carries it onto later mouse events, and
 * OvRedrawPainted clears it. Static Test* wrappers expose private helpers, building minimal state
 * structs from plain arguments, and confluence results live in static fields read or written only
 * under _confluenceLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App.Planning;
using Contracts;
using Model;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Collects the fill rectangles drawn on the chart for this symbol, with the fill colour resolved from each
        /// drawing's settings, in chart client coordinates.
        /// </summary>
        private List<(RectangleF Rect, Color Fill)> CollectDrawingFillRects(IChartWindowCoordinatesConverter conv)
        {
            List<(RectangleF, Color)> result = new List<(RectangleF, Color)>();
            List<IDrawing> drawings = CurrentChart?.Drawings?.GetAll(this.Symbol);
            // Returns an empty list, never null, when the chart, its drawing set or the converter
            // is missing; after this point a failure inside one drawing only skips that drawing.
            if (drawings == null || conv == null) return result;
            foreach (IDrawing d in drawings)
            { if (d == null) continue;
              // Reading Type can throw; such drawings are skipped the same way as any drawing that
              // is not a fill rectangle.
              try { if (d.Type != DrawingType.FillRectangle) continue; } catch { continue; }
              DateTime d1t, d2t; double d1p, d2p;
              // Only the first two anchor points are read, as (time, price) pairs; a drawing that
              // cannot supply both throws here and is skipped.
              try { var p1 = d.GetPoint(0); var p2 = d.GetPoint(1); d1t = p1.Item1; d1p = p1.Item2; d2t = p2.Item1; d2p = p2.Item2; }
              catch { continue; }
              if (d1p <= 0 && d2p <= 0) continue; // both anchors zero -> not a valid placed rect
              // Stays null unless some colour setting qualifies below, and a null fill at the end
              // drops the drawing.
              Color? fill = null;
              try
              { var setDump = ((ICustomizable)d).Settings;
                if (setDump != null)
                {
                    Color? fillKw = null;
                    double? fillKwOp = null, pollOp = null;
                    // Captured per drawing from the instance flag, so while the flag is still
                    // false every drawing on this pass is written to the diagnostics log, not just
                    // the first one.
                    bool dump1 = !_drawSettingsDumped;
                    foreach (var it in setDump)
                    { string nm = null; try { nm = it?.Name; } catch { }
                      if (string.IsNullOrEmpty(nm)) continue;
                      string lower = nm.ToLowerInvariant();
                      object v = null; try { v = it.Value; } catch { }
                      if (dump1)
                      { try { string vs; if (v is Color vc) vs = Resources.TextResources.MU() + vc.A + "," + vc.R + "," + vc.G + "," + vc.B + Resources.TextResources.eI(); else vs = (v?.ToString() ?? "null"); if (vs.Length > MicroLogHeartbeatIntervalSec) vs = vs.Substring(0, MicroLogHeartbeatIntervalSec); SettingsDiagAppend("DRAW id=" + d.Id + " type=" + nm + " " + vs); } catch { } }
                      // Only int or double values can be percentages; anything else leaves opC as
                      // NaN and is not captured.
                      double opC = double.NaN; if (v is int opI) opC = opI; else if (v is double opD) opC = opD;
                      // Values from 0 to 100 are taken as percentages: a name with the Mx()
                      // keyword gives an opacity, one with the MY() keyword a transparency, and
                      // only the first of each kind is kept. This runs before the exclusion check
                      // below, so a numeric setting is still captured when its name also carries
                      // an excluded keyword.
                      if (!double.IsNaN(opC) && opC >= 0 && opC <= 100) { if (lower.Contains(Resources.TextResources.Mx()) && !pollOp.HasValue) pollOp = opC; else if (lower.Contains(Resources.TextResources.MY()) && !fillKwOp.HasValue) fillKwOp = opC; }
                      // Settings whose names contain any of these three keywords are never
                      // considered as the fill colour.
                      if (lower.Contains(Resources.TextResources.My()) || lower.Contains(Resources.TextResources.MZ()) || lower.Contains(Resources.TextResources.Eb())) continue;
                      // Fully transparent colour settings are never a usable fill.
                      if (!(v is Color c0) || c0.A <= 0) continue;
                      // Near-opaque colours only count for the dedicated fill setting.
                      if (c0.A >= 250 && !lower.Contains(Resources.TextResources.Mz())) continue;
                      // The first qualifying colour with the Mz() keyword wins and ends the scan,
                      // so settings listed after it add neither opacity values nor log lines for
                      // this drawing.
                      if (lower.Contains(Resources.TextResources.Mz())) { fill = c0; break; }
                      // Otherwise the first partly transparent colour whose name has the mA()
                      // keyword is kept as a fallback.
                      if (!fillKw.HasValue && lower.Contains(Resources.TextResources.mA())) fillKw = c0;
                    }
                    // The fallback is used only when no Mz() colour was found. Alpha then becomes
                    // A times opacity/100, or A times (100 - transparency)/100 when only a
                    // transparency was found, rounded. For A=200, an opacity of 50 gives 100 and a
                    // transparency of 25 gives 150. An alpha of 0 drops the fill.
                    if (!fill.HasValue) fill = fillKw;
                    // The opacity (or transparency) percentage is a separate setting - fold it into the colour's alpha.
                    if (fill.HasValue)
                    { double fop01 = 1d; if (pollOp.HasValue) fop01 = pollOp.Value / 100d; else if (fillKwOp.HasValue) fop01 = (100d - fillKwOp.Value) / 100d; int alpha = (int)Math.Round(fill.Value.A * fop01); if (alpha <= 0) fill = null; else if (alpha != fill.Value.A) fill = Color.FromArgb(Math.Min(255, alpha), fill.Value.R, fill.Value.G, fill.Value.B); }
                }
              } catch { }
              // Drawings without a usable fill, including any whose settings read threw, are left
              // out of the result.
              if (!fill.HasValue) continue;
              try
              { float x1 = (float)conv.GetChartX(d1t), x2 = (float)conv.GetChartX(d2t);
                float y1 = (float)conv.GetChartY(d1p), y2 = (float)conv.GetChartY(d2p);
                // Corners are normalised so the rectangle is positive whichever order the anchors
                // were placed in; for example x1=200 and x2=120 give X=120 and Width=80.
                RectangleF r = new RectangleF(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
                // Zero-width or zero-height results, such as two anchors at the same time, are
                // dropped.
                if (r.Width > 0 && r.Height > 0) result.Add((r, fill.Value));
              } catch { continue; }
            }
            // The settings dump to the diagnostics log runs on the first pass only.
            _drawSettingsDumped = true;
            // The flag is set only after the loop, so an early return on missing drawings or
            // converter leaves it false and the dump waits for a call that reaches this point.
            return result;
        }

        /// <summary>
        /// The two preset parameters act once and are reset to 0 by their handlers; the footprint
        /// fields below are the values the style presets overwrite.
        /// </summary>
        [InputParameter("Symbol preset (apply once, 0=none)", 2200, 0, 6, 1, 0)] public int SymbolPreset = 0;
        [InputParameter("Footprint style preset (apply once, 0=none)", 2201, 0, 3, 1, 0)] public int FootprintStylePreset = 0;
        [InputParameter("Footprint color scheme", 2202, 0, 9, 1, 0)] public int FootprintColorScheme = 0;
        [InputParameter("Footprint cell volume bars", 2203)] public bool FootprintCellVolumeBars = false;
        [InputParameter("Footprint column mode", 2204, 0, 2, 1, 0)] public int FootprintColumnMode = 0;
        [InputParameter("Footprint cell intensity mode", 2205, 0, 1, 1, 0)] public int FootprintCellIntensityMode = 0;
        [InputParameter("Wide candle overlay", 2206)] public bool WideCandleOverlayEnabled = true;
        [InputParameter("Wide candle overlay style", 2207, 0, 7, 1, 0)] public int WideCandleOverlayStyle = 1;
        [InputParameter("Footprint POC highlight", 2208)] public bool ShowPocHighlight = true;
        [InputParameter("Footprint value area", 2209)] public bool FootprintShowValueArea = true;
        [InputParameter("Footprint dynamic row height", 2216)] public bool FootprintRowHeightDynamic = true;
        [InputParameter("Footprint price step (ticks)", 2217, 1, 50, 1, 0)] public int FootprintPriceStepTicks = 1;
        [InputParameter("Footprint grid background", 2218)] public bool FootprintGridBackgroundEnabled = false;
        [InputParameter("Footprint delta shadow", 2219)] public bool FootprintDeltaShadowEnabled = true;
        [InputParameter("Footprint imbalance style", 2220, 0, 1, 1, 0)] public int FootprintImbalanceStyle = 0;
        [InputParameter("Absorption min volume", 2221, 1, 50000, 1, 0)] public int AbsorptionMinVolume = 100;
        /// <summary>
        /// _drawSettingsDumped turns on after the first completed CollectDrawingFillRects pass;
        /// _ovRedrawPending is true from OvRedraw until OvRedrawPainted.
        /// </summary>
        private bool _drawSettingsDumped, _ovRedrawPending;
        internal const int ET_0600 = 360, SwingLegLookback = 40, OvQuickBtnSize = 26;

        private void HandleSymbolPresetRequest()
        {
            int req = SymbolPreset;
            // Zero or a negative value means no pending request, so the handler does nothing on
            // most calls.
            if (req <= 0) return;
            // Cleared before applying, so the preset runs once even when applying or cache
            // invalidation throws.
            SymbolPreset = 0;
            ApplySymbolPresetCore(req);
            // Invalidation failures are swallowed; the preset values stay set.
            try { InvalidateSettingsCache(); } catch { }
        }

        /// <summary>
        /// Sets the power-trade, aggression-bucket and absorption volume thresholds from
        /// PresetValuesFor for the given preset number, then clears SymbolPreset so a direct call
        /// also leaves no pending request.
        /// </summary>
        internal void ApplySymbolPresetCore(int req)
        {
            int powerMin, baseMin, absMin;
            PresetValuesFor(req, out powerMin, out baseMin, out absMin);
            PowerTradeMinTotalVolume = powerMin;
            AggressionBucketMinVolume = baseMin;
            AbsorptionMinVolume = absMin;
            SymbolPreset = 0;
        }

        private void HandleFootprintStylePresetRequest()
        {
            int style = FootprintStylePreset;
            if (style <= 0) return;
            // Cleared first so the request runs once; values other than 1 to 3 change no knobs but
            // still invalidate the settings cache.
            FootprintStylePreset = 0;
            switch (style)
            {
                // Each preset sets every related knob explicitly.
                case 1:
                    // Preset 1 uses colour scheme 2 with cell volume bars, intensity mode 1, a
                    // 2-tick price step, grid background and imbalance style 1.
                    FootprintColorScheme = 2; FootprintCellVolumeBars = true; FootprintColumnMode = 0; FootprintCellIntensityMode = 1;
                    WideCandleOverlayEnabled = true; WideCandleOverlayStyle = 1; ShowPocHighlight = true; FootprintShowValueArea = true;
                    FootprintRowHeightDynamic = true; FootprintCoverChartCandles = true; FootprintPriceStepTicks = 2; FootprintGridBackgroundEnabled = true; FootprintDeltaShadowEnabled = true; FootprintImbalanceStyle = 1;
                    break;
                case 2:
                    // Preset 2 sets each field declared in this part back to its declared initial
                    // value, and also sets FootprintCoverChartCandles true.
                    FootprintColorScheme = 0; FootprintCellVolumeBars = false; FootprintColumnMode = 0; FootprintCellIntensityMode = 0;
                    WideCandleOverlayEnabled = true; WideCandleOverlayStyle = 1; ShowPocHighlight = true; FootprintShowValueArea = true;
                    FootprintRowHeightDynamic = true; FootprintCoverChartCandles = true; FootprintPriceStepTicks = 1; FootprintGridBackgroundEnabled = false; FootprintDeltaShadowEnabled = true; FootprintImbalanceStyle = 0;
                    break;
                case 3:
                    // Preset 3 uses colour scheme 4, column mode 2, overlay style 3 and turns the
                    // value area off.
                    FootprintColorScheme = 4; FootprintCellVolumeBars = true; FootprintColumnMode = 2; FootprintCellIntensityMode = 1;
                    WideCandleOverlayEnabled = true; WideCandleOverlayStyle = 3; ShowPocHighlight = true; FootprintShowValueArea = false;
                    FootprintRowHeightDynamic = true; FootprintCoverChartCandles = true; FootprintPriceStepTicks = 1; FootprintGridBackgroundEnabled = false; FootprintDeltaShadowEnabled = true; FootprintImbalanceStyle = 0;
                    break;
            }
            try { InvalidateSettingsCache(); } catch { }
        }

        /// <summary>Marks an overlay repaint as pending, flags the mouse event for redraw and redraws the chart buffer.</summary>
        internal void OvRedraw(ChartMouseNativeEventArgs e = null)
        {
            // The flag outlives this event so OvRedrawKeep keeps asking for redraws on later mouse
            // events until OvRedrawPainted clears it.
            _ovRedrawPending = true;
            if (e != null) e.NeedRedraw = true;
            // Redraw failures are swallowed; the pending flag stays set either way.
            try { CurrentChart?.RedrawBuffer(); } catch { }
        }

        /// <summary>Requests a redraw for the mouse event only while an overlay repaint is still pending.</summary>
        internal void OvRedrawKeep(ChartMouseNativeEventArgs e)
        {
            if (_ovRedrawPending && e != null) e.NeedRedraw = true;
        }

        /// <summary>Clears the pending overlay repaint flag once the overlay has been painted.</summary>
        private void OvRedrawPainted()
        {
            _ovRedrawPending = false;
        }

        internal static string HostVersionString()
        {
            try
            {
                // Reads the version of the assembly that defines the platform's Indicator base
                // type, not this indicator's own assembly. A null version or any exception yields
                // the bk() fallback text.
                Version v = typeof(Indicator).Assembly.GetName().Version;
                return v == null ? Resources.TextResources.bk() : v.ToString();
            }
            catch { return Resources.TextResources.bk(); }
        }

        internal static string DescribeStartupFailure(Exception ex)
        {
            try
            {
                // Reports the innermost exception in the chain as "TypeName: message"; a null ex
                // throws on the first dereference and is reported as "(unavailable)".
                Exception root = ex;
                while (root.InnerException != null) root = root.InnerException;
                string msg = root.Message ?? "";
                // Messages over 160 characters are cut to 160 plus "...", so a 200-character
                // message becomes 163 characters.
                if (msg.Length > 160) msg = msg.Substring(0, 160) + "...";
                return root.GetType().Name + ": " + msg;
            }
            catch { return "(unavailable)"; }
        }

        internal void DrawStartupBanner(PaintChartEventArgs args)
        {
            Graphics g = args.Graphics;
            if (g == null) return;
            Rectangle rect;
            try
            {
                IChartWindow cw = GetChartWindow(args.WindowIndex);
                // Uses the client area of the window being painted; a missing window or a failed
                // lookup falls back to a 900 by 260 rectangle so the banner is still drawn.
                rect = cw != null ? cw.ClientRectangle : new Rectangle(0, 0, 900, 260);
            }
            catch { rect = new Rectangle(0, 0, 900, 260); }
            PaintStartupBanner(g, rect);
        }

        internal void PaintStartupBanner(Graphics g, Rectangle rect)
        {
            if (g == null) return;
            // Width is the client width minus SwingLegLookback, kept between ET_0600 and 760: a
            // 1000-pixel client gives 760, a 300-pixel one gives 360.
            int bannerW = Math.Min(760, Math.Max(Indicator18.ET_0600, rect.Width - Indicator18.SwingLegLookback));
            // The box is inset 20 pixels from the top-left corner, is fixed at 112 pixels high and
            // is not clipped to rect.
            Rectangle box = new Rectangle(rect.Left + 20, rect.Top + 20, bannerW, 112);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(238, Indicator18.OvQuickBtnSize, 14, 14)))
            using (Pen border = new Pen(Color.FromArgb(220, 214, 74, 66), 1.6f))
            using (SolidBrush title = new SolidBrush(Color.FromArgb(255, 240, 120, Indicator18.TAPE_ROLL_CAP)))
            using (SolidBrush text = new SolidBrush(Color.FromArgb(232, 226, 226, 226)))
            using (SolidBrush meta = new SolidBrush(Color.FromArgb(Indicator18.SpringMaxRecoverySec, 170, 170, 170)))
            using (Font bodyFont = new Font(Resources.TextResources.aD(), 11.5f, FontStyle.Bold))
            using (Font smallFont = new Font(Resources.TextResources.aD(), 9.5f))
            {
                g.FillRectangle(bg, box);
                g.DrawRectangle(border, box);
                // The four text lines start 14 pixels in from the box edge and step down by 24, 20
                // and TG_TRAIL_N pixels.
                int x = box.Left + 14;
                int y = box.Top + 10;
                g.DrawString(Resources.TextResources.mb(), bodyFont, title, x, y);
                y += 24;
                // Shows the stored startup error when there is one, otherwise the mC() text.
                g.DrawString(_startupError ?? Resources.TextResources.mC(), smallFont, text, x, y);
                y += 20;
                g.DrawString(Resources.TextResources.mc() + HostVersionString() + Resources.TextResources.mD(), smallFont, meta, x, y);
                y += Indicator18.TG_TRAIL_N;
                g.DrawString(Resources.TextResources.md(), smallFont, meta, x, y);
            }
        }

        /// <summary>
        /// Constant true, telling the volume-analysis host that this indicator needs price-level
        /// data.
        /// </summary>
        public bool IsRequirePriceLevelsCalculation { get { return true; } }

        public void VolumeAnalysisData_Loaded()
        {
        }

        /// <summary>
        /// These static hooks call private helpers with the same arguments or build the minimal
        /// structs those helpers read; fields they do not set keep default values.
        /// </summary>
        internal static string TestCompactSummary(string summary, int maxLength)
        {
            return CompactSummary(summary, maxLength);
        }

        internal static string TestNormalizeSymbol(string symbolName)
        {
            return NormalizeSymbol(symbolName);
        }

        internal static double TestClamp01(double value)
        {
            return Clamp01(value);
        }

        internal static double TestClampNonNegative(double value)
        {
            return ClampNonNegative(value);
        }

        internal static string TestBuildProfileQualityTag(int sampleCount, int syntheticCount)
        {
            return BuildProfileQualityTag(sampleCount, syntheticCount);
        }

        internal static string TestBuildOperationalPreviewHoldText(
            bool previewHoldActive,
            string previewHoldReason,
            string primaryReason,
            bool mtfStorm,
            bool compositeStorm)
        {
            // Initialized is forced true and null reasons become empty strings, so the text
            // builder always sees a ready state without null strings.
            Profile state = default(Profile);
            state.Initialized = true;
            state.PreviewHoldActive = previewHoldActive;
            state.PreviewHoldReason = previewHoldReason ?? string.Empty;
            state.PrimaryReason = primaryReason ?? string.Empty;
            state.MtfNeedsAttention = mtfStorm;
            state.CompositeNeedsAttention = compositeStorm;
            return BuildOperationalPreviewHoldText(state);
        }

        internal static bool TestShouldRunLivePreview(PlanState rt)
        {
            return IDomSource.IsLiveBarActive(rt);
        }

        internal static bool TestShouldPrepareMtf(
            PlanState rt,
            bool runtimeChanged,
            bool hasPendingClosedBars,
            bool shouldRunPreview,
            int lastPreparedClosedAbsIndex,
            bool shouldRefreshAnyFrame)
        {
            return IDomSource.NeedsMtfRefresh(rt, runtimeChanged, hasPendingClosedBars, shouldRunPreview, lastPreparedClosedAbsIndex, shouldRefreshAnyFrame);
        }

        internal static bool TestShouldPrepareComposite(
            bool enableAnchoredComposite,
            bool runtimeChanged,
            bool hasPendingClosedBars,
            bool hasFastProfile,
            bool hasSlowProfile,
            bool hasAnchoredEvaluation)
        {
            return IDomSource.NeedsCompositeRefresh(enableAnchoredComposite, runtimeChanged, hasPendingClosedBars, hasFastProfile, hasSlowProfile, hasAnchoredEvaluation);
        }

        internal static Profile TestBuildOperationalHealthStateCore(
            bool mtfIssue,
            bool mtfStorm,
            int mtfRecentRewindCount,
            string mtfSummary,
            string mtfReason,
            bool compositeIssue,
            bool compositeStorm,
            int compositeRecentBuildCount,
            string compositeSummary,
            string compositeReason,
            bool previewHoldActive,
            bool previewAlertMuteActive,
            string previewHoldReason)
        {
            // The profile is stamped with the current UTC time, so repeated calls with equal
            // arguments still differ in that field.
            return OperationalHealthEngine.CreateProfile(DateTime.UtcNow, mtfIssue, mtfStorm, mtfRecentRewindCount, mtfSummary, mtfReason, compositeIssue, compositeStorm, compositeRecentBuildCount, compositeSummary, compositeReason, previewHoldActive, previewAlertMuteActive, previewHoldReason);
        }

        internal static RuntimeUpdatePlan TestBuildRuntimeUpdatePlanCore(
            bool runtimeChanged,
            bool hasPendingClosedBars,
            bool shouldPrepareComposite,
            bool shouldPrepareMtf,
            bool shouldRunPreview)
        {
            // A default cursor and plan state are passed, so only the five flags vary between
            // calls.
            return IDomSource.BuildRuntimeUpdatePlan(default(BarCursor), default(PlanState), runtimeChanged, hasPendingClosedBars, shouldPrepareComposite, shouldPrepareMtf, shouldRunPreview);
        }

        internal static SignalBand TestResolveCloseBand(double closeLocation)
        {
            return ResolveCloseBand(closeLocation);
        }

        internal static double TestComputeMtfDirectionalAlignment(int contextDirection, int transitionDirection, int executionDirection)
        {
            // Each frame comes from BuildTestMtfFrame, so a direction of 0 gives a frame that is
            // not ready.
            MtfFrameState context = BuildTestMtfFrame(contextDirection);
            MtfFrameState transition = BuildTestMtfFrame(transitionDirection);
            MtfFrameState execution = BuildTestMtfFrame(executionDirection);
            return ComputeMtfDirectionalAlignment(context, transition, execution);
        }

        internal static CompositePocketState TestResolveCompositePocketState(
            LocationMode locationMode,
            EventKind eventType,
            bool closedAbovePocket,
            bool closedBelowPocket,
            bool reenteredPocket,
            bool crossedUp,
            bool crossedDown,
            double closePrice,
            double pocketLow,
            double pocketHigh)
        {
            return ResolveCompositePocketStateCore(
                locationMode,
                eventType,
                closedAbovePocket,
                closedBelowPocket,
                reenteredPocket,
                crossedUp,
                crossedDown,
                closePrice,
                pocketLow,
                pocketHigh);
        }

        internal static string TestBuildCompactCompositeLvnDisplayText(IndicatorState snapshot)
        {
            return BuildCompactCompositeLvnDisplayText(snapshot);
        }

        internal static double TestComputeCompositeValueAreaOverlap(
            double anchorVal,
            double anchorVah,
            double anchorPoc,
            double sessionVal,
            double sessionVah,
            double sessionPoc)
        {
            // RangeWidth is the value-area span clamped at zero; Val 100 with Vah 98 gives 0, not
            // -2. The session snapshot is built the same way.
            SessionSnapshot anchor = new SessionSnapshot
            {
                Val = anchorVal,
                Vah = anchorVah,
                Poc = anchorPoc,
                RangeWidth = Math.Max(0.0, anchorVah - anchorVal)
            };
            SessionSnapshot session = new SessionSnapshot
            {
                Val = sessionVal,
                Vah = sessionVah,
                Poc = sessionPoc,
                RangeWidth = Math.Max(0.0, sessionVah - sessionVal)
            };

            return ComputeCompositeValueAreaOverlap(anchor, session);
        }

        internal static double TestComputeCompositePocDriftWidth(
            double anchorVal,
            double anchorVah,
            double anchorPoc,
            double sessionVal,
            double sessionVah,
            double sessionPoc)
        {
            // Snapshots are built exactly as in TestComputeCompositeValueAreaOverlap, so both
            // tests see the same inputs for the same arguments.
            SessionSnapshot anchor = new SessionSnapshot
            {
                Val = anchorVal,
                Vah = anchorVah,
                Poc = anchorPoc,
                RangeWidth = Math.Max(0.0, anchorVah - anchorVal)
            };
            SessionSnapshot session = new SessionSnapshot
            {
                Val = sessionVal,
                Vah = sessionVah,
                Poc = sessionPoc,
                RangeWidth = Math.Max(0.0, sessionVah - sessionVal)
            };

            return ComputeCompositePocDriftWidth(anchor, session);
        }

        internal static double TestComputeCompositeRangeAnomalyRatio(double anchorRangeWidth, double sessionRangeWidth)
        {
            // Both snapshots start at 100, with Vah and RangeWidth set to half the requested width
            // but never below BocpdPruneThreshold.
            SessionSnapshot anchor = new SessionSnapshot
            {
                Val = 100.0,
                Vah = 100.0 + Math.Max(BocpdPruneThreshold, anchorRangeWidth * 0.5),
                RangeWidth = Math.Max(BocpdPruneThreshold, anchorRangeWidth * 0.5)
            };
            SessionSnapshot session = new SessionSnapshot
            {
                Val = 100.0,
                Vah = 100.0 + Math.Max(BocpdPruneThreshold, sessionRangeWidth * 0.5),
                RangeWidth = Math.Max(BocpdPruneThreshold, sessionRangeWidth * 0.5)
            };

            // Each histogram gets one unit at 100 and one at 100 plus the full width. For a width
            // of 4, Vah is 102 when BocpdPruneThreshold is at most 2, and the histogram points are
            // at 100 and 104.
            AccumulateHistogramValue(anchor.Histogram, 100.0, 1.0);
            AccumulateHistogramValue(anchor.Histogram, 100.0 + anchorRangeWidth, 1.0);
            AccumulateHistogramValue(session.Histogram, 100.0, 1.0);
            AccumulateHistogramValue(session.Histogram, 100.0 + sessionRangeWidth, 1.0);
            return ComputeCompositeRangeAnomalyRatio(anchor, session);
        }

        internal static bool TestIsCompositeSessionStructurallyCompatible(
            double overlap,
            double pocDriftWidth,
            double rangeAnomalyRatio,
            double overlapMin,
            double driftMaxWidth,
            double rangeAnomalyThreshold)
        {
            // Only the three compatibility thresholds are set on an otherwise default PlanState.
            PlanState runtime = default(PlanState);
            runtime.CompositeSessionOverlapMin = overlapMin;
            runtime.CompositeSessionPocDriftMaxWidth = driftMaxWidth;
            runtime.CompositeSessionRangeAnomalyThreshold = rangeAnomalyThreshold;
            return IsCompositeSessionStructurallyCompatible(overlap, pocDriftWidth, rangeAnomalyRatio, runtime);
        }

        internal static int TestResolveCompositeFastDays(int baseDays, int fastDays)
        {
            return ResolveCompositeFastDays(new PlanState
            {
                CompositeProfileLookbackDays = baseDays,
                CompositeFastLookbackDays = fastDays
            });
        }

        internal static int TestResolveCompositeSlowDays(int baseDays, int fastDays, int slowDays)
        {
            return ResolveCompositeSlowDays(new PlanState
            {
                CompositeProfileLookbackDays = baseDays,
                CompositeFastLookbackDays = fastDays,
                CompositeSlowLookbackDays = slowDays
            });
        }

        internal static bool TestIsAnchoredCompositeBreak(
            double overlap,
            double pocDriftWidth,
            double overlapMax,
            double driftMin)
        {
            // Only the two break thresholds are set; every other runtime field keeps its default.
            PlanState runtime = default(PlanState);
            runtime.CompositeAnchoredOverlapMax = overlapMax;
            runtime.CompositeAnchoredPocDriftMin = driftMin;
            return IsAnchoredCompositeBreak(overlap, pocDriftWidth, runtime);
        }

        internal static bool TestTryParseAnchoredCompositeDateYmd(int ymd, out DateTime date)
        {
            return TryParseAnchoredCompositeDateYmd(ymd, out date);
        }

        internal static bool TestTryParseAnchoredCompositeTimeHhmm(int hhmm, out int hour, out int minute)
        {
            return TryParseAnchoredCompositeTimeHhmm(hhmm, out hour, out minute);
        }

        internal static PlanState TestBuildCLPresetRuntime(bool conservative)
        {
            PlanState runtime = default(PlanState);
            // Starts from a default PlanState, applies the CL preset and, when requested, runs the
            // conservative overlay after it on the same state.
            ApplyCLPreset(ref runtime, Resources.TextResources.aw());
            if (conservative) ApplyCLConservativeOverlay(ref runtime);
            return runtime;
        }

        internal static PlanState TestBuildMNQPresetRuntime(bool aggressive)
        {
            PlanState runtime = default(PlanState);
            // Same order as the CL builder: base MNQ preset first, then the aggressive overlay on
            // the same state when requested.
            ApplyMNQPreset(ref runtime, Resources.TextResources.Bg());
            if (aggressive) ApplyMNQAggressiveOverlay(ref runtime);
            return runtime;
        }

        internal static List<SessionSnapshot> TestSelectStructurallyAlignedCompositeSessions(
            List<SessionSnapshot> sessions,
            PlanState rt,
            string horizonTag,
            int requestedDays,
            out double fitScore,
            out string fitSummary)
        {
            return SelectStructurallyAlignedCompositeSessionsCore(sessions, rt, horizonTag, requestedDays, out fitScore, out fitSummary);
        }

        internal static List<SessionSnapshot> TestSelectAnchoredCompositeSessionsAuto(
            List<SessionSnapshot> sessions,
            PlanState rt,
            out string anchorSummary)
        {
            return SelectAnchoredCompositeSessionsAutoCore(sessions, rt, out anchorSummary);
        }

        internal static CompositeHierarchyCase TestResolveCompositeHierarchyStructuralCase(
            CompositeLvn lvn,
            CompositeStage stage,
            bool slowSupport,
            bool fastSupport,
            bool execSupport,
            bool slowOppose,
            bool fastOppose,
            bool execOppose)
        {
            // The structural case is computed by CompositeLvnScorer.ResolveEventType, with the
            // arguments passed through in the same order.
            return CompositeLvnScorer.ResolveEventType(
                lvn,
                stage,
                slowSupport,
                fastSupport,
                execSupport,
                slowOppose,
                fastOppose,
                execOppose);
        }

        internal static bool TestDoesMtfFrameSupportCompositeRole(
            int frameDirection,
            int roleDirection,
            double roleConfidence,
            double threshold)
        {
            // The frame direction goes through BuildTestMtfFrame, so a direction of 0 produces an
            // unready frame before the alignment check.
            return CompositeLvnScorer.IsAlignedMtfFrame(BuildTestMtfFrame(frameDirection), roleDirection, roleConfidence, threshold);
        }

        internal static bool TestDoesMtfFrameOpposeCompositeRole(
            int frameDirection,
            int roleDirection,
            double roleConfidence,
            double threshold)
        {
            return CompositeLvnScorer.IsOpposedMtfFrame(BuildTestMtfFrame(frameDirection), roleDirection, roleConfidence, threshold);
        }

        internal static bool TestIsCompositePocketAcceptedInSignalDirection(
            EventKind eventType,
            bool closedAbovePocket,
            bool closedBelowPocket,
            int signalDirection)
        {
            // Only the initialised flag, event type and close side are set; the scorer's
            // directional flip check decides the result.
            CompositeLvn frame = default(CompositeLvn);
            frame.Initialized = true;
            frame.EventType = eventType;
            frame.ClosedAbovePocket = closedAbovePocket;
            frame.ClosedBelowPocket = closedBelowPocket;
            return CompositeLvnScorer.IsDirectionalFlip(frame, signalDirection);
        }

        internal static double TestResolveCompositePocketDirectionalScoreFactor(
            LocationMode locationMode,
            bool closedAbovePocket,
            bool closedBelowPocket,
            bool reenteredPocket,
            EventKind eventType,
            int signalDirection)
        {
            // Location, close sides, re-entry and event type are the only frame fields set before
            // the flip weight is resolved.
            CompositeLvn frame = default(CompositeLvn);
            frame.Initialized = true;
            frame.LocationMode = locationMode;
            frame.ClosedAbovePocket = closedAbovePocket;
            frame.ClosedBelowPocket = closedBelowPocket;
            frame.ReenteredPocket = reenteredPocket;
            frame.EventType = eventType;
            return CompositeLvnScorer.ResolveFlipWeight(frame, signalDirection);
        }

        internal static double TestResolveCompositePocketExecutionSuppression(
            CompositePocketState pocketState,
            LocationMode locationMode,
            bool closedAbovePocket,
            bool closedBelowPocket,
            bool reenteredPocket,
            double traverseAcceptanceScore)
        {
            // The pocket state and acceptance score are added to the location fields so the
            // suppression helper sees a fully initialised frame.
            CompositeLvn frame = default(CompositeLvn);
            frame.Initialized = true;
            frame.PocketState = pocketState;
            frame.LocationMode = locationMode;
            frame.ClosedAbovePocket = closedAbovePocket;
            frame.ClosedBelowPocket = closedBelowPocket;
            frame.ReenteredPocket = reenteredPocket;
            frame.TraverseAcceptanceScore = traverseAcceptanceScore;
            return ResolveCompositePocketExecutionSuppression(frame);
        }

        internal static double TestResolveCompositeLadderContainmentComponent(
            LocationMode locationMode,
            bool closedAbovePocket,
            bool closedBelowPocket)
        {
            return ResolveCompositeLadderContainmentComponent(new CompositeLvn
            {
                LocationMode = locationMode,
                ClosedAbovePocket = closedAbovePocket,
                ClosedBelowPocket = closedBelowPocket
            });
        }

        private static MtfFrameState BuildTestMtfFrame(int direction)
        {
            // Ready only when the direction is nonzero; ADX value and slope are fixed at 1.6 and
            // 1.0 with a Structured reason, so tests vary the direction alone.
            MtfFrameState frame = default(MtfFrameState);
            frame.Ready = direction != 0;
            frame.Direction = direction;
            frame.DirectionReason = SignalStrength.Structured;
            frame.AdxValue = 1.6;
            frame.AdxSlope = 1.0;
            return frame;
        }

        internal static TradeFeatureSnapshot TestBuildTradeFeatureSnapshot(
            Indicator18 owner,
            IndicatorState snapshot,
            string symbol,
            double tickSize,
            bool newsBlocked)
        {
            // A null owner or snapshot returns null without calling the instance method, and the
            // diagnostics argument is always null.
            return owner != null && snapshot != null
                ? owner.BuildTradeFeatureSnapshot(snapshot, symbol, tickSize, newsBlocked, (BacktestDiagnostics)null)
                : null;
        }

        internal static RuleEvaluation TestEvaluateBacktestRule(
            Indicator18 owner,
            TradeFeatureSnapshot snapshot,
            RuleId ruleId)
        {
            return owner != null && snapshot != null
                ? owner.EvaluateBacktestRule(snapshot, ruleId)
                : null;
        }

        internal static RuleEvaluation TestEvaluateBestBacktestRule(
            Indicator18 owner,
            TradeFeatureSnapshot snapshot)
        {
            return owner != null && snapshot != null
                ? owner.EvaluateBestBacktestRule(snapshot)
                : null;
        }

        internal static IReadOnlyList<RuleEvaluation> TestEvaluateBacktestRulesForCurrent(
            Indicator18 owner,
            bool preferLivePreview,
            bool newsBlocked)
        {
            // A null owner gives an empty array rather than null, so callers can enumerate the
            // result directly.
            return owner != null
                ? owner.EvaluateBacktestRulesForCurrent(preferLivePreview, newsBlocked)
                : Array.Empty<RuleEvaluation>();
        }

        internal static IReadOnlyList<RuleEvaluation> TestEvaluateBacktestRulesForHistory(
            Indicator18 owner,
            int maxBars,
            bool newsBlocked)
        {
            return owner != null
                ? owner.EvaluateBacktestRulesForHistory(maxBars, newsBlocked)
                : Array.Empty<RuleEvaluation>();
        }

        internal static string TestSerializeRuleEvaluationsToCsv(
            Indicator18 owner,
            IEnumerable<RuleEvaluation> results)
        {
            return owner != null
                ? owner.SerializeRuleEvaluationsToCsv(results)
                : string.Empty;
        }

        /// <summary>
        /// Static, so the conflict count and the last result are shared by every indicator instance
        /// in the process.
        /// </summary>
        private static long _confluenceConflictCount;
        private static ConfluenceResult _lastConfluenceResult;

        public static long ConfluenceConflictCount
        {
            // Reads take the same lock that RecordConfluence writes under, so a reader sees a
            // complete update.
            get { lock (_confluenceLock) { return _confluenceConflictCount; } }
        }

        public static ConfluenceResult LastConfluenceResult
        {
            get { lock (_confluenceLock) { return _lastConfluenceResult; } }
        }

        internal void RecordConfluence(RuleEvaluation[] results, DateTime barTime)
        {
            // Does nothing when confluence scoring is off or no results are given, leaving the
            // stored result and count unchanged.
            if (!ConfluenceScoreEnabled || results == null) return;

            int bullScore = 0;
            int bearScore = 0;
            int bullCount = 0;
            int bearCount = 0;

            foreach (RuleEvaluation res in results)
            {
                // Null and unsignaled results add nothing to either side.
                if (res == null || !res.IsSignaled()) continue;
                // The weight is the rounded confidence, floored at 0; 62.4 gives 62 and -3 gives
                // 0.
                int w = (int)Math.Round(res.Confidence());
                if (w < 0) w = 0;
                if (IsRuleBullish(res.RuleId))
                { bullScore += w; bullCount++; }
                else
                { bearScore += w; bearCount++; }
            }

            // Conflict is based on signal counts, not weight, so a zero-weight signal on each side
            // still counts as a conflict.
            bool conflict = bullCount > 0 && bearCount > 0;
            // For example, bull confidences 62.4 and 30.6 give bullScore 93 and bullCount 2, and
            // one bear at 40 gives bearScore 40; bias is then 1, Score 133 and conflict true.
            int bias = bullScore > bearScore ? 1 : (bearScore > bullScore ? -1 : 0);

            ConfluenceResult result = new ConfluenceResult
            {
                Time = barTime,
                Score = bullScore + bearScore,
                BullScore = bullScore,
                BearScore = bearScore,
                BullCount = bullCount,
                BearCount = bearCount,
                Bias = bias,
                Conflict = conflict
            };

            // Publishing the result and incrementing the conflict counter happen under one lock,
            // so readers never see one without the other.
            lock (_confluenceLock)
            {
                _lastConfluenceResult = result;
                if (conflict) _confluenceConflictCount++;
            }
        }

        private static bool IsRuleBullish(RuleId id)
        {
            // Classifies by the enum name. A contained mE() keyword takes precedence over a
            // contained me() keyword, which takes precedence over the CT() and cX() prefixes.
            // Matching ignores case, and any name that matches none of them counts as bullish.
            string idStr = id.ToString();
            if (idStr.IndexOf(Resources.TextResources.mE(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (idStr.IndexOf(Resources.TextResources.me(), StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (idStr.StartsWith(Resources.TextResources.CT(), StringComparison.OrdinalIgnoreCase)) return true;
            if (idStr.StartsWith(Resources.TextResources.cX(), StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
