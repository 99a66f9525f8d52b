/*
 * Draws a vertical volume meter docked at the chart's right edge and rebuilds the per-session
 * profiles it shows. DrawTapeMeterBase first resets the layout fields, then fits the strip between
 * the top and bottom grids and derives a row height in ticks from the chart's price scale. It
 * refreshes a cache of DwellLayer entries, one per session window, newest first at index 0, when
 * the cache is empty or more than two seconds old; a symbol or row-size change clears that cache.
 * It then paints the header and controls, anchor shading, volume rows left of a centre line, dwell
 * bars right of it, and a footer. Layout rectangles, the anchor/follow mode and the layer cache
 * persist in fields between paints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Contracts;
using Trading;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        [InputParameter("Tape meter", 2757)] public bool TapeMeterVerticalEnabled;
        /// <summary>
        /// The declared range is 120 to 320 px; DrawTapeMeterBase clamps to the same range again,
        /// so a value set outside it still draws at the nearest bound.
        /// </summary>
        [InputParameter("Tape meter width px", 2758, 120, 320, 1, 0)] public int TapeMeterWidthPx = 180;
        /// <summary>
        /// How many session windows are stacked as layers when neither the anchor nor follow mode
        /// is in effect; clamped to 1..5 when layers are rebuilt.
        /// </summary>
        [InputParameter("Tape meter sessions", 2759, 1, 5, 1, 0)] public int TapeMeterSessions = 1;
        [InputParameter("Tape speed gauge", 2760)] public bool TapeSpeedGaugeEnabled;
        [InputParameter("Session hours (empty = platform session)", 2761)] public string SessionLevelsHours = "";
        /// <summary>
        /// _tmAutoStep is the row size in ticks derived from the pixel scale, _tmRowTicks is the
        /// manual row size (0 means automatic), and _tmStepEff is the larger of the two when manual
        /// is set. _tmLayerStep and _tmLayerSym record the row size and symbol the cached layers
        /// were built for.
        /// </summary>
        private int _tmAutoStep, _tmLayerStep, _tmRowTicks, _tmStepEff, _tmWinNetTk;
        private float _tmBaseX, _tmLaneX1;
        /// <summary>
        /// _tmBuiltUtc throttles layer rebuilds to one per two seconds; _tmSessOpen and
        /// _tmSessClose hold the first window and are reset to MinValue when no window is found.
        /// </summary>
        private DateTime _tmBuiltUtc, _tmSessOpen, _tmSessClose;
        /// <summary>
        /// _tmDiag holds the message shown in place of bars when the last rebuild found no
        /// interval, no session or no volume; it is cleared at the start of each rebuild.
        /// </summary>
        private string _tmDiag, _tmLayerSym, _vtSessName;
        private bool _tmWinOk;
        private double _tmWinVol;
        /// <summary>
        /// Session windows as (open, close) pairs; entry 0 is treated as the current window, and
        /// layers are matched to windows by their open time.
        /// </summary>
        private readonly System.Collections.Generic.List<(DateTime inicio, DateTime fim)> _tmWins = new System.Collections.Generic.List<(DateTime inicio, DateTime fim)>();
        internal void DrawTapeMeterBase(Graphics g, IChartWindow chartWindow)
        {
            // Every layout field is cleared before any early return, so a paint that draws nothing
            // leaves an empty rectangle and zero reserved width behind, not the previous paint's
            // values.
            ChartConverterState conv = default;
            _tmRect = Rectangle.Empty;
            _tmReservedRightW = 0;
            _tmBaseX = 0f;
            _tmLaneX1 = 0f;
            _tmHeaderBottomY = int.MinValue;   // reset header zone
            if (g == null || chartWindow == null) return;
            if (!IsModuleActive(TapeMeterVerticalEnabled, ComponentRegistry.ComponentRule.Level11)) return;

            conv.Converter = chartWindow.CoordinatesConverter;
            var cr = chartWindow.ClientRectangle;
            double tickPrice = Symbol == null ? 0 : Symbol.TickSize;
            // Without a converter or a positive tick size, no price-to-pixel scale or row size can
            // be derived.
            if (conv.Converter == null || tickPrice <= 0) return;   // invalid or unknown instrument — do not draw

            // Clamps the width here as well, so the input can only give 120..320 px; the strip's
            // right edge sits 8 px inside the client area.
            int tmW = Math.Max(120, Math.Min(320, TapeMeterWidthPx));
            int tmRight = cr.Right - 8;
            int tmLeft = tmRight - tmW;

            // The meter stays hidden while the current bar lies right of its strip.
            try
            {
                // Reads the newest bar; any exception from the history lookup or the converter is
                // swallowed and the default position stands.
                var curBar = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
                if (curBar != null)
                {
                    float barRightX = (float)conv.Converter.GetChartX(curBar.TimeLeft);
                    float tmMagnet = cr.Right - 8f - tmW;
                    // The bar's left time maps past the strip's right inset, so the method returns
                    // before anything is drawn or reserved.
                    if (barRightX > cr.Right - 8f) return;
                    if (tmMagnet > cr.Left + 8f) tmLeft = (int)Math.Min(tmMagnet, cr.Right - 8f - tmW);
                }
            }
            catch { }
            int tmRightEdge = tmLeft + tmW;

            int tmHeaderTop = cr.Top + OvQuickBtnSize;                       // top of meter (right of bell/flag)
            int tmBase = cr.Bottom - 6;
            // The grid edges are int.MinValue when that grid is not laid out; otherwise the meter
            // keeps 8 px below the top grid and 6 px above the bottom grid.
            if (_bsgTopGridBottomY != int.MinValue) tmHeaderTop = Math.Max(tmHeaderTop, _bsgTopGridBottomY + 8);   // keep clear of top grid
            if (_bsgBottomGridTopY != int.MinValue) tmBase = Math.Min(tmBase, _bsgBottomGridTopY - 6);              // keep clear of bottom grid
            // Requires at least 140 px of height between header top and base.
            if (tmBase - tmHeaderTop < 140 || tmW < MicroLogHeartbeatIntervalSec) return;

            // header: optional tick-speed gauge row, the controls row, then the lane captions and a hairline.
            bool hdrGauge = IsModuleActive(TapeSpeedGaugeEnabled, ComponentRegistry.ComponentRule.Level11);
            float tmTitleH = g.MeasureString(TextResources.TapeMeterFollowText(), OvFontLabel).Height;
            float tmHeadH = tmTitleH + 3f;
            // The controls row starts 38 px below the header top when the speed gauge occupies the
            // header, otherwise 2 px.
            float ovrY = tmHeaderTop + (hdrGauge ? 38f : 2f);
            float tsBtnY = ovrY + tmHeadH + 4f;
            float vtTitleH = g.MeasureString(TextResources.TapeMeterLeftCaption(), OvFontSmall).Height;
            // Header height sums the controls row, the lane header line and a small caption line,
            // measured with the actual fonts and rounded up to whole pixels.
            int tmHdrH = (int)Math.Ceiling((double)(tsBtnY + tmTitleH + 1f + vtTitleH + 3f)) - tmHeaderTop;
            _tmRect = new Rectangle(tmLeft, tmHeaderTop, tmW, tmBase - tmHeaderTop);
            // Zone top below the meter controls
            _tmHeaderBottomY = tmHeaderTop + tmHdrH + 2;

            // reserve the right strip when the meter crosses the DOM column.
            int domLim = cr.Right - 8 - tmRightEdge;
            // When less than 190 px remains between the meter's right edge and the 8 px inset, the
            // reserved width runs from the meter's left edge to that inset; with the meter flush
            // right at 180 px wide, the gap is 0 and 180 px is reserved.
            _tmReservedRightW = domLim < 190 ? Math.Max(0, (cr.Right - 8) - tmLeft) : 0;

            int axisW = 19;
            int tmBodyTop = tmHeaderTop + tmHdrH;
            int tmBodyBottom = tmBase - axisW;
            // The body below the header and above the 19 px axis strip must be at least
            // SwingLegLookback pixels tall.
            if (tmBodyBottom - tmBodyTop < SwingLegLookback) return;

            var lastBar = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;

            int tmW_clamped = 0;
            float tmBaseX = tmLeft + tmW * 0.5f;
            _tmBaseX = tmBaseX;
            _tmLaneX1 = 0;

            if (lastBar == null)
            {
                // Shows the empty-state text in the body but keeps the strip and header rectangles
                // already set above.
                TmEmptyState(g, tmBaseX, tmBodyTop, tmBodyBottom, tmLeft, tmW, tmBodyBottom, TextResources.TapeMeterNoBarText());
                return;   // no price data (instrument switching) — do not draw
            }

            double curClose = lastBar.Close;
            // Pixel height of one tick at the current close; floored at 0.001 so the division
            // below cannot blow up.
            double ptPxPerTick = Math.Abs(conv.Converter.GetChartY(curClose) - conv.Converter.GetChartY(curClose + tickPrice));
            if (ptPxPerTick < 0.001) ptPxPerTick = 0.001;
            // Picks enough ticks per row for each row to be at least 2 px tall: at 0.5 px per tick
            // this gives ceil(4) = 4 ticks, at 0.3 px ceil(6.67) = 7 ticks.
            int autoStep = Math.Max(1, (int)Math.Ceiling(2.0 / ptPxPerTick));
            // A manual row size can only coarsen rows: manual 3 with auto 4 yields 4, manual 10
            // with auto 4 yields 10.
            int stepEff = (_tmRowTicks > 0) ? Math.Max(autoStep, _tmRowTicks) : autoStep;
            _tmAutoStep = autoStep;
            _tmStepEff = stepEff;

            string sym = Symbol != null ? Symbol.Name : null;

            // A symbol change releases the anchor and returns to following the last bar.
            DateTime nowUtc = DateTime.UtcNow;
            // Only a change from a known symbol to another one resets the anchor; the first paint,
            // with _tmLayerSym still null, keeps any anchor.
            if (_tmLayerSym != sym && _tmLayerSym != null) { _tmAnchorUtc = DateTime.MinValue; _tmFollowBar = true; }
            if (_tmFollowBar && lastBar != null) _tmAnchorUtc = lastBar.TimeLeft;   // pin to the last bar

            // Cached profiles are binned at a given row size for a given symbol, so either change
            // discards them all.
            if (_tmLayerSym != sym || _tmLayerStep != stepEff)
            {
                _tmLayers.Clear();
                _tmLayerSym = sym;
                _tmLayerStep = stepEff;
            }

            // Rebuild when nothing is cached or two seconds have passed; between rebuilds each
            // paint reuses the cached profiles.
            if (_tmLayers.Count == 0 || (nowUtc - _tmBuiltUtc).TotalSeconds > 2.0)
            {
                _tmBuiltUtc = nowUtc; _tmDiag = null;

                long ptTicks = ComputePtBarIntervalTicks();
                if (ptTicks <= 0) { _tmLayers.Clear(); _tmDiag = TextResources.TapeMeterNoIntervalText(); }
                else
                {
                    int stretch = Math.Max(1, Math.Min(5, TapeMeterSessions));
                    // Window choice: an anchor gives one window from the anchor to three days
                    // later, one session gives one window from the trading-day open, and more
                    // sessions come from TmCollectSessions.
                    if (_tmAnchorUtc != DateTime.MinValue) { _tmWins.Clear(); _tmWins.Add((_tmAnchorUtc, _tmAnchorUtc.AddDays(3))); }
                    else if (stretch == 1)
                    {
                        DateTime a = TmTradingDayOpen(lastBar.TimeLeft, ptTicks);
                        _tmWins.Clear(); _tmWins.Add((a, a.AddDays(3)));
                    }
                    else TmCollectSessions(lastBar.TimeLeft, stretch, _tmWins);
                    if (_tmWins.Count == 0) { _tmLayers.Clear(); _tmSessOpen = _tmSessClose = DateTime.MinValue; _tmDiag = TextResources.TapeMeterNoSessionText(); }
                    else
                    {
                        _tmSessOpen = _tmWins[0].Item1; _tmSessClose = _tmWins[0].Item2;

                        for (int si = 0; si < _tmWins.Count; si++)
                        {
                            var w = _tmWins[si];
                            DwellLayer layer = null;
                            // Reuses the layer whose Open matches this window so finished sessions
                            // keep their profiles across rebuilds.
                            for (int k = 0; k < _tmLayers.Count; k++) if (_tmLayers[k].Open == w.Item1) { layer = _tmLayers[k]; break; }
                            if (layer == null) { layer = new DwellLayer { Open = w.Item1, Close = w.Item2 }; _tmLayers.Add(layer); }
                            // Only the first window that contains the last bar counts as live.
                            bool isCur = si == 0 && lastBar.TimeLeft >= w.Item1 && lastBar.TimeLeft < w.Item2;
                            // A layer is rebuilt when it has no profile, is live, or is not yet
                            // final and older than ModeTransitionDelta seconds. Once a non-live
                            // layer has volume it is marked final and is no longer rebuilt.
                            if (layer.Profile == null || isCur || (!layer.Final && (nowUtc - layer.Built).TotalSeconds > ModeTransitionDelta))
                            {
                                // When no price range is found for the window, the old profile
                                // stays, but Built is still stamped so the retry waits for the
                                // next interval.
                                if (VtSessionPriceRange(w.Item1, w.Item2, out double _rLo, out double _rHi))
                                {
                                    // A failing profile build leaves the layer with no profile,
                                    // which the drawing loops skip.
                                    try { layer.Profile = BuildRangeProfile(w.Item1, w.Item2, _rLo, _rHi, ptTicks, tickPrice, stepEff, 70, false, false); }
                                    catch { layer.Profile = null; }
                                }
                                layer.Built = nowUtc;
                                // Dwell data and its spring flags are recomputed only for the
                                // first window; older layers keep whatever they had.
                                if (si == 0) { layer.SpringAvailable = false; layer.SpringTouch = false; TmBuildDwell(layer, w.Item1, w.Item2, tickPrice, stepEff, nowUtc); }
                                if (!isCur && layer.Profile != null && layer.Profile.VtMax > 0) layer.Final = true;
                            }
                        }
                        // Walks backwards so RemoveAt does not shift entries that are still to be
                        // checked.
                        for (int k = _tmLayers.Count - 1; k >= 0; k--)        // drop profiles whose window is gone
                        {
                            bool have = false;
                            for (int j = 0; j < _tmWins.Count; j++) if (_tmWins[j].Item1 == _tmLayers[k].Open) { have = true; break; }
                            if (!have) _tmLayers.RemoveAt(k);
                        }
                        // Sorts newest Open first, so index 0 is the current session and higher
                        // indexes are older layers drawn fainter underneath.
                        _tmLayers.Sort((a, b) => b.Open.CompareTo(a.Open));     // index 0 = current session
                        // The diagnostic names either the current session or the first window's
                        // date, depending on whether the last bar falls inside that window.
                        if (_tmLayers.Count == 0 || _tmLayers[0].Profile == null || _tmLayers[0].Profile.VtMax <= 0)
                            _tmDiag = TextResources.TapeMeterEmptyPrefix() + (lastBar.TimeLeft >= _tmWins[0].Item1 && lastBar.TimeLeft < _tmWins[0].Item2 ? TextResources.TapeMeterCurrentSessionText() : _tmWins[0].Item1.ToString(TextResources.SessionDateFormat())) + TextResources.TapeMeterEmptySuffix();
                    }
                }
            }

            // ---- chart-price → meter-Y conversion around the current close ----
            double curYc = conv.Converter.GetChartY(curClose);
            // Fits a straight line through the converter over 100 ticks above the close. UseLinear
            // records whether that line still matches the converter within 0.6 px at
            // AbsorptionMinAttackVolume ticks away.
            conv.Scale = (conv.Converter.GetChartY(curClose + 100.0 * tickPrice) - curYc) / (100.0 * tickPrice);
            // Scale is pixels per price unit and Offset the pixel at price zero, so y = Offset +
            // Scale × price reproduces the converter at the close and at 100 ticks above it.
            conv.Offset = curYc - conv.Scale * curClose;
            // This linear state is passed by ref to ComputePixelY for every row below.
            conv.UseLinear = Math.Abs(conv.Offset + conv.Scale * (curClose + AbsorptionMinAttackVolume * tickPrice)
                                         - conv.Converter.GetChartY(curClose + AbsorptionMinAttackVolume * tickPrice)) < 0.6;
            float tapeYA = float.NaN, tapeYB = float.NaN;   // Y extent of the profiles for the tape atmosphere
            // Takes the union of the vertical extents of all layers that have volume, whatever
            // their age, so the backdrop covers every drawn profile.
            for (int li = 0; li < _tmLayers.Count; li++)
            {
                var lp = _tmLayers[li].Profile;
                if (lp == null || lp.VtMax <= 0) continue;
                float y1 = ComputePixelY(lp.PriceHi, ref conv);
                float y2 = ComputePixelY(lp.PriceLo, ref conv);
                float yMin = Math.Min(y1, y2);
                float yMax = Math.Max(y1, y2);
                if (float.IsNaN(tapeYA) || yMin < tapeYA) tapeYA = yMin;
                if (float.IsNaN(tapeYB) || yMax > tapeYB) tapeYB = yMax;
            }

            OvSurface(g, new RectangleF(tmLeft, tmHeaderTop, tmW, tmBase - tmHeaderTop), false, false, 96, false, null);
            g.FillRectangle(FpBrush(Color.FromArgb(70, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B)), tmLeft + 1f, tmHeaderTop + 1f, tmW - 2f, tmBodyTop - tmHeaderTop - 1f);

            // lane headers and captions
            Font hdrFont = OvFontLabel;
            SolidBrush hdrBrush = FpBrush(Color.FromArgb(165, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B));
            SizeF leftHdrSize = g.MeasureString(TextResources.TapeMeterLeftHeader(), hdrFont);
            // With dwell off, the right header is dimmed and the caption falls back to Status
            // or the fallback text.
            bool dwellOn = _tmLayers.Count > 0 && _tmLayers[0].Dwell != null && _tmLayers[0].SpringAvailable;
            SizeF rightHdrSize = g.MeasureString(TextResources.TapeMeterRightHeader(), hdrFont);
            float hdrY = tsBtnY;
            // Headers and captions are drawn only when the header line fits above the body top.
            if (hdrY + leftHdrSize.Height <= tmBodyTop + 1f)
            {
                g.DrawString(TextResources.TapeMeterLeftHeader(), hdrFont, hdrBrush, tmLeft + (tmBaseX - tmLeft - leftHdrSize.Width) * 0.5f, hdrY);
                string dwellLabel = _tmLayers.Count > 0 ? _tmLayers[0].Status : null;
                g.DrawString(TextResources.TapeMeterRightHeader(), hdrFont, dwellOn ? hdrBrush : FpBrush(Color.FromArgb(120, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), tmBaseX + (tmRightEdge - tmBaseX - rightHdrSize.Width) * 0.5f, hdrY);
                Font capFont = OvFontSmall;
                SolidBrush capBrush = FpBrush(Color.FromArgb(SpringMaxRecoverySec, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B));
                float leftLaneW = tmBaseX - tmLeft;
                float rightLaneW = tmRightEdge - tmBaseX;
                string leftCap = TextResources.TapeMeterLeftCaption();
                string rightCap = dwellOn ? TextResources.TapeMeterRightCaption() : (dwellLabel ?? TextResources.TapeMeterRightCaptionFallback());
                SizeF leftCapSize = g.MeasureString(leftCap, capFont);
                SizeF rightCapSize = g.MeasureString(rightCap, capFont);
                // Only the dwell caption has a short form; when even that, or any other caption,
                // is wider than its lane minus 4 px, that caption is skipped.
                if (rightCapSize.Width > rightLaneW - 4f && dwellOn)
                {
                    rightCap = TextResources.TapeMeterRightCaptionShort();
                    rightCapSize = g.MeasureString(rightCap, capFont);
                }
                float capY = hdrY + leftHdrSize.Height + 1f;
                if (leftCapSize.Width <= leftLaneW - 4f) g.DrawString(leftCap, capFont, capBrush, tmLeft + (leftLaneW - leftCapSize.Width) * 0.5f, capY);
                if (rightCapSize.Width <= rightLaneW - 4f) g.DrawString(rightCap, capFont, capBrush, tmBaseX + (rightLaneW - rightCapSize.Width) * 0.5f, capY);
                g.FillRectangle(FpBrush(Color.FromArgb(90, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B)), tmBaseX - 0.5f, hdrY + 1f, 1f, Math.Max(2f, leftHdrSize.Height - 2f));
            }
            OvHairline(g, tmLeft + 5f, tmBodyTop, tmRightEdge - 5f);

            // tape atmosphere behind the profiles, fading out above and below
            if (!float.IsNaN(tapeYA))
            {
                // The solid band extends 10 px beyond the profiles and is clipped to the body;
                // each fade then covers up to 90 px of the space left, and only when more than 2
                // px remain.
                float atmTop = Math.Max((float)tmBodyTop, tapeYA - 10f);
                float atmBottom = Math.Min((float)tmBodyBottom, tapeYB + 10f);
                if (atmBottom > atmTop)
                {
                    Color solid = Color.FromArgb(150, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B);
                    Color clear = Color.FromArgb(0, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B);
                    g.FillRectangle(FpBrush(solid), tmLeft + 1f, atmTop, tmW - 2f, atmBottom - atmTop);
                    float fadeUp = Math.Min(90f, atmTop - tmBodyTop);
                    if (fadeUp > 2f)
                    {
                        using (var fade = new LinearGradientBrush(new RectangleF(tmLeft, atmTop - fadeUp - 1f, tmW, fadeUp + 2f), clear, solid, 90f))
                        {
                            g.FillRectangle(fade, tmLeft + 1f, atmTop - fadeUp, tmW - 2f, fadeUp);
                        }
                    }
                    float fadeDown = Math.Min(90f, tmBodyBottom - atmBottom);
                    if (fadeDown > 2f)
                    {
                        using (var fade = new LinearGradientBrush(new RectangleF(tmLeft, atmBottom - 1f, tmW, fadeDown + 2f), solid, clear, 90f))
                        {
                            g.FillRectangle(fade, tmLeft + 1f, atmBottom, tmW - 2f, fadeDown);
                        }
                    }
                }
            }

            // controls row: follow, day, row-size stepper
            Font btnFont = OvFontLabel;
            float btnY = ovrY;
            SizeF followSize = g.MeasureString(TextResources.TapeMeterFollowText(), btnFont);
            float btnH = tmHeadH;
            // Buttons are laid out right to left from the meter's right edge: follow, then day,
            // then the row-size stepper; their rectangles stay in fields after the paint.
            _tmFollowBtnRect = new Rectangle((int)(tmRightEdge - followSize.Width - 14f), (int)btnY, (int)(followSize.Width + 10f), (int)btnH);
            using (var fill = new SolidBrush(Color.FromArgb(_tmFollowBar ? 70 : 28, OvAccent)))
            {
                g.FillRectangle(fill, _tmFollowBtnRect);
            }
            g.DrawRectangle(FpPen(Color.FromArgb(_tmFollowBar ? 225 : 120, OvAccent.R, OvAccent.G, OvAccent.B), 1f, DashStyle.Solid), _tmFollowBtnRect);
            g.DrawString(TextResources.TapeMeterFollowText(), btnFont, FpBrush(Color.FromArgb(_tmFollowBar ? 245 : 165, OvAccent.R, OvAccent.G, OvAccent.B)), _tmFollowBtnRect.X + 5f, _tmFollowBtnRect.Y + 1.5f);

            // Day mode is the state with neither follow nor an anchor, so exactly one of follow,
            // anchor or day describes the mode.
            bool dayMode = !_tmFollowBar && _tmAnchorUtc == DateTime.MinValue;
            SizeF daySize = g.MeasureString(TextResources.TapeMeterDayButtonText(), btnFont);
            _tmDayBtnRect = new Rectangle(_tmFollowBtnRect.X - (int)daySize.Width - RP_VK_SHIFT, (int)btnY, (int)(daySize.Width + 10f), (int)btnH);
            using (var fill = new SolidBrush(Color.FromArgb(dayMode ? 70 : 28, OvAccent)))
            {
                g.FillRectangle(fill, _tmDayBtnRect);
            }
            g.DrawRectangle(FpPen(Color.FromArgb(dayMode ? 225 : 120, OvAccent.R, OvAccent.G, OvAccent.B), 1f, DashStyle.Solid), _tmDayBtnRect);
            g.DrawString(TextResources.TapeMeterDayButtonText(), btnFont, FpBrush(Color.FromArgb(dayMode ? 245 : 165, OvAccent.R, OvAccent.G, OvAccent.B)), _tmDayBtnRect.X + 5f, _tmDayBtnRect.Y + 1.5f);

            string rowText = TextResources.TapeMeterRowPrefix() + stepEff.ToString() + TextResources.TicksSuffix();
            SizeF rowSize = g.MeasureString(rowText, btnFont);
            // The down arrow and the row text are brighter only while a manual row size is set;
            // the up arrow is always bright.
            bool rowManual = _tmRowTicks > 0;
            int upX = _tmDayBtnRect.X - 8 - 15;
            int rowTextX = upX - (int)rowSize.Width - 4;
            int downX = rowTextX - 15 - 2;
            _tmRowUpRect = new Rectangle(upX, (int)btnY, 15, (int)btnH);
            _tmRowDnRect = new Rectangle(downX, (int)btnY, 15, (int)btnH);
            using (var fill = new SolidBrush(Color.FromArgb(34, OvAccent)))
            {
                g.FillRectangle(fill, _tmRowDnRect);
                g.FillRectangle(fill, _tmRowUpRect);
            }
            g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid), _tmRowDnRect);
            g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid), _tmRowUpRect);
            g.DrawString(TextResources.DownArrowText(), btnFont, FpBrush(Color.FromArgb(rowManual ? 235 : 165, OvAccent.R, OvAccent.G, OvAccent.B)), _tmRowDnRect.X + 3f, _tmRowDnRect.Y + 1.5f);
            g.DrawString(TextResources.UpArrowText(), btnFont, FpBrush(Color.FromArgb(235, OvAccent.R, OvAccent.G, OvAccent.B)), _tmRowUpRect.X + 3f, _tmRowUpRect.Y + 1.5f);
            g.DrawString(rowText, btnFont, FpBrush(Color.FromArgb(rowManual ? 235 : 170, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), (float)rowTextX, btnY + 1.5f);
            g.DrawLine(FpPen(Color.FromArgb(130, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid), tmBaseX, (float)tmBodyTop, tmBaseX, (float)tmBodyBottom);

            // anchor shading and grip on the chart
            _tmAnchorPxX = float.MinValue;
            _tmAnchorGripRect = Rectangle.Empty;
            // Shades the chart from the anchor time up to the meter's left edge; the dashed line
            // and grip appear only when the anchor lies more than 2 px inside both the chart's
            // left edge and the meter, otherwise _tmAnchorPxX stays float.MinValue and the grip
            // rectangle stays empty.
            if (_tmAnchorUtc != DateTime.MinValue)
            {
                try
                {
                    float anchorX = (float)conv.Converter.GetChartX(_tmAnchorUtc);
                    float shadeLeft = Math.Max(cr.Left + 1f, anchorX);
                    float shadeRight = tmLeft - 1f;
                    if (shadeRight > shadeLeft) g.FillRectangle(FpBrush(Color.FromArgb(10, OvAccent.R, OvAccent.G, OvAccent.B)), shadeLeft, (float)tmBodyTop, shadeRight - shadeLeft, (float)(tmBodyBottom - tmBodyTop));
                    if (anchorX > cr.Left + 2f && anchorX < tmLeft - 2f)
                    {
                        _tmAnchorPxX = anchorX;
                        g.DrawLine(FpPen(Color.FromArgb(170, OvAccent.R, OvAccent.G, OvAccent.B), 1.2f, DashStyle.Dash), anchorX, (float)tmBodyTop, anchorX, (float)tmBodyBottom);
                        Font gripFont = OvFontLabel;
                        SizeF gripSize = g.MeasureString(TextResources.TapeMeterAnchorText(), gripFont);
                        var grip = new Rectangle((int)(anchorX - gripSize.Width * 0.5f - 3f), tmBodyTop, (int)(gripSize.Width + 6f), (int)(gripSize.Height + 3f));
                        using (var fill = new SolidBrush(Color.FromArgb(228, OvSurfaceBot)))
                        {
                            g.FillRectangle(fill, grip);
                        }
                        g.DrawRectangle(FpPen(Color.FromArgb(220, OvAccent.R, OvAccent.G, OvAccent.B), 1f, DashStyle.Solid), grip);
                        g.DrawString(TextResources.TapeMeterAnchorText(), gripFont, FpBrush(Color.FromArgb(245, OvAccent.R, OvAccent.G, OvAccent.B)), grip.X + 3f, grip.Y + 1.5f);
                        _tmAnchorGripRect = grip;
                    }
                }
                catch { }
            }

            // window totals for the current layer
            _tmWinOk = false;
            if (_tmLayers.Count > 0)
            {
                DwellLayer curLayer = _tmLayers[0];
                if (curLayer.Profile != null && curLayer.Profile.VtMax > 0)
                {
                    _tmWinVol = curLayer.Profile.VtMax;
                    if (curLayer.LastOpen > 0 && tickPrice > 0)
                    {
                        _tmWinNetTk = (int)Math.Round((lastBar.Close - curLayer.LastOpen) / tickPrice);
                        _tmWinOk = true;
                    }
                }
            }

            // Volume range: the current layer first, all layers as fallback (shared scale across windows).
            double ovMax = 0;
            bool haveBins = false;
            // Pass 0 scans only the current layer; pass 1 runs only if that gave no positive
            // maximum and scans all layers, so older sessions supply the scale when the current
            // one is empty.
            for (int pass = 0; pass < 2 && ovMax <= 0; pass++)
            for (int rk = 0; rk < _tmLayers.Count; rk++)
            {
                if (pass == 0 && rk != 0) break;
                var rp = _tmLayers[rk].Profile;
                if (rp == null || rp.BinLo == null || rp.BinLo.Length == 0 || rp.VtMax <= 0) continue;
                haveBins = true;
                for (int i = 0; i < rp.BinLo.Length; i++)
                {
                    double vv = rp.SellVol[i] + rp.BuyVol[i];
                    if (vv > ovMax) ovMax = vv;
                }
            }
            if (!haveBins || ovMax <= 0)
            {
                TmEmptyState(g, tmBaseX, tmBodyTop, tmBodyBottom, tmLeft, tmW, tmBodyBottom, _tmDiag ?? TextResources.TapeMeterNoDataText());
                return;
            }

            float laneTop = tmBodyTop + 2f;
            // Each lane is half the width minus 5 px of margin; tmW_clamped is 0 here, so nothing
            // is taken off the width.
            float laneHalfW = (tmW - tmW_clamped) * 0.5f - 5f;
            // Approximate pixel height of one row, used to decide gaps between rows and whether
            // older layers' rows touch.
            float tmPerBar = (float)(ptPxPerTick * stepEff);

            double peakOrd = 0; float peakTop = 0, peakH = 0, peakW = 0;

            // older layers first, current layer (index 0) on top
            for (int li = _tmLayers.Count - 1; li >= 0; li--)
            {
                var tpr = _tmLayers[li].Profile;
                if (tpr == null || tpr.BinLo == null || tpr.VtMax <= 0) continue;
                bool isCurLayer = li == 0;
                // Fade for older layers: index 1 gets 0.72^0 = 1, index 2 gets 0.72, index 3 about
                // 0.52. It only scales the outline alpha.
                float layerAlpha = isCurLayer ? 1f : (float)Math.Pow(0.72, li - 1);
                float prevX = float.NaN, prevTop = float.NaN;
                for (int i = 0; i < tpr.BinLo.Length; i++)
                {
                    double sellV = tpr.SellVol[i];
                    double buyV = tpr.BuyVol[i];
                    double totV = sellV + buyV;
                    if (totV <= 0) continue;
                    // BinLo is in ticks; a row spans half a tick below its first tick to half a
                    // tick below the next bin. With BinLo 1000, step 4 and tick 0.25, the row
                    // spans 249.875 to 250.875.
                    float yA = ComputePixelY((tpr.BinLo[i] + stepEff - 0.5) * tickPrice, ref conv);
                    float yB = ComputePixelY((tpr.BinLo[i] - 0.5) * tickPrice, ref conv);
                    if (yB < yA) { float t = yA; yA = yB; yB = t; }
                    // Rows reaching above the lane top or below the body are skipped whole, not
                    // clipped.
                    if (yA < laneTop || yB > tmBodyBottom) continue;
                    float rowTop = yA;
                    // Leaves a 1 px gap between rows once rows are at least 3 px tall.
                    float rowH = Math.Max(1f, yB - yA - (tmPerBar >= 3f ? 1f : 0f));
                    // Row width is the share of the largest row volume: half of ovMax fills half
                    // the lane. Rows grow leftward from the centre line.
                    float frac = (float)Math.Min(1d, totV / ovMax);
                    float rowW = Math.Max(1f, laneHalfW * frac);
                    float rowX = tmBaseX - rowW;
                    if (isCurLayer)
                    {
                        int alpha = SwingLegLookback + (int)(55f * frac);
                        // The bar is split at buyV/totV: buy volume sits against the centre line
                        // and sell volume outside it.
                        float buyW = rowW * (float)(buyV / totV);
                        Color bull = GetBullishColor(255);
                        Color bear = GetBearishColor(255);
                        // Mixes 45% of the bullish colour with 55% of the neutral grey (135, 162,
                        // 185) that the dwell bars use; the sell colour does the same with the
                        // bearish colour.
                        Color buyCol = Color.FromArgb(alpha, (int)(bull.R * 0.45 + 74.25), (int)(bull.G * 0.45 + 89.10000000000001), (int)(bull.B * 0.45 + 101.75000000000001));
                        Color sellCol = Color.FromArgb(alpha, (int)(bear.R * 0.45 + 74.25), (int)(bear.G * 0.45 + 89.10000000000001), (int)(bear.B * 0.45 + 101.75000000000001));
                        if (rowW - buyW >= 0.5f) g.FillRectangle(FpBrush(sellCol), rowX, rowTop, rowW - buyW, rowH);
                        if (buyW >= 0.5f) g.FillRectangle(FpBrush(buyCol), tmBaseX - buyW, rowTop, buyW, rowH);
                        g.FillRectangle(FpBrush(Color.FromArgb(130, 150, 178, 200)), rowX, rowTop, 1.2f, rowH);
                        // Tracks the current layer's largest row for the marker drawn after the
                        // loop.
                        if (totV > peakOrd)
                        {
                            peakOrd = totV;
                            peakTop = rowTop;
                            peakH = rowH;
                            peakW = rowW;
                        }
                    }
                    else
                    {
                        SolidBrush edge = FpBrush(Color.FromArgb((int)(110f * layerAlpha), 150, 178, 200));
                        g.FillRectangle(edge, rowX, rowTop, 1.2f, rowH);
                        // Older layers draw only outlines; when this row's bottom lies within 1.6
                        // row heights of the previous row's top, a horizontal stub joins their
                        // left edges.
                        if (!float.IsNaN(prevTop) && Math.Abs(rowTop + rowH - prevTop) < tmPerBar * 1.6f)
                            g.FillRectangle(edge, Math.Min(rowX, prevX), rowTop + rowH - DT_GAP_TIME, Math.Abs(rowX - prevX) + 1.2f, 1.2f);
                        prevX = rowX;
                        prevTop = rowTop;
                    }

                    // dwell bars on the right lane (current layer only)
                    double[] dwell = isCurLayer ? _tmLayers[li].Dwell : null;
                    // Dwell bars need one dwell value per bin, SpringAvailable, a positive
                    // DwellMax and a dwell of at least 0.05, which keeps 1/dwell at 20 or less.
                    if (dwell != null && dwell.Length == tpr.BinLo.Length && _tmLayers[li].SpringAvailable && _tmLayers[li].DwellMax > 0 && dwell[i] >= 0.05)
                    {
                        double median = _tmLayers[li].DwellMax;
                        double pace = 1d / dwell[i];
                        // Pace up to DwellMax maps linearly to 0..AbsorptionCMaintainRatio; beyond
                        // it a log curve adds up to 0.15 more, reached at six times DwellMax. At
                        // pace = 2 × DwellMax, log 2 / log 6 ≈ 0.39 adds about 0.058.
                        float dwellFrac = (float)(pace <= median
                            ? AbsorptionCMaintainRatio * (pace / median)
                            : AbsorptionCMaintainRatio + 0.15 * Math.Min(1d, Math.Log(1d + (pace / median - 1d)) / Math.Log(6d)));
                        float dwellW = laneHalfW * dwellFrac;
                        if (dwellW >= 1f)
                        {
                            bool slow = pace >= median;
                            int dwellAlpha = 55 + (int)(100f * dwellFrac);
                            double[] deltas = _tmLayers[li].DwellDelta;
                            double delta = deltas != null && deltas.Length == tpr.BinLo.Length ? deltas[i] : 0d;
                            double deltaMin = _tmLayers[li].DeltaScale;
                            int red = 135, green = 162, blue = 185;
                            // Tints toward the bullish or bearish colour only when the layer's
                            // DeltaScale is positive and the bin's delta reaches it; otherwise the
                            // bar keeps the neutral grey.
                            if (deltaMin > 0 && Math.Abs(delta) >= deltaMin)
                            {
                                Color tint = delta > 0 ? GetBullishColor(255) : GetBearishColor(255);
                                red = (int)(tint.R * 0.5 + 67.5);
                                green = (int)(tint.G * 0.5 + 81d);
                                blue = (int)(tint.B * 0.5 + 92.5);
                            }
                            g.FillRectangle(FpBrush(Color.FromArgb(dwellAlpha, red, green, blue)), tmBaseX, rowTop, dwellW, rowH);
                            // The bar's end tick turns to the warning colour when pace is at or
                            // above DwellMax.
                            g.FillRectangle(slow ? FpBrush(Color.FromArgb(235, OvWarn.R, OvWarn.G, OvWarn.B)) : FpBrush(Color.FromArgb(170, 150, 178, 200)), tmBaseX + dwellW - 1.2f, rowTop, 1.2f, rowH);
                        }
                    }
                }
            }
            // A gold tick 4 px left of the widest current-layer row marks the peak volume.
            if (peakOrd > 0) g.FillRectangle(FpBrush(Color.FromArgb(230, 255, 205, 90)), tmBaseX - peakW - 4f, peakTop, 3f, Math.Max(2f, peakH));

            // footer: mode, volume, layer count
            RangeProfile curProfile = _tmLayers.Count > 0 ? _tmLayers[0].Profile : null;
            string volText = FormatVolume2(curProfile != null ? curProfile.VtMax : 0d);
            string modeText;
            if (_tmFollowBar) modeText = TextResources.TapeMeterFollowLabel();
            else if (_tmAnchorUtc != DateTime.MinValue) modeText = _tmAnchorUtc.ToString(TextResources.AnchorTimeFormat());
            else modeText = lastBar.TimeLeft >= _tmSessOpen && lastBar.TimeLeft < _tmSessClose ? TextResources.TapeMeterTodayText() : _tmSessOpen.ToString(TextResources.SessionDateFormat());
            string footer = TextResources.TapeMeterFooterPrefix() + modeText + TextResources.Separator() + volText + TextResources.FooterSuffix();
            int shownLayers = 0;
            for (int k = 0; k < _tmLayers.Count; k++) if (_tmLayers[k].Profile != null && _tmLayers[k].Profile.VtMax > 0) shownLayers++;
            // Counts only layers with volume, and reports the layers beyond the current one.
            if (shownLayers > 1) footer = footer + TextResources.LayerCountPrefix() + (shownLayers - 1).ToString();
            if (_tmFollowBar) footer += TextResources.TapeMeterFollowSuffix();
            // The session-hours hint is added only for multi-session day mode and only when the
            // session name lacks the expected prefix; it then tells whether SessionLevelsHours is
            // set.
            if (_tmAnchorUtc == DateTime.MinValue && !_tmFollowBar && TapeMeterSessions >= 2)
            {
                string sessName = _vtSessName ?? TextResources.DefaultSymbolName();
                if (!sessName.StartsWith(TextResources.SessionNamePrefix(), StringComparison.OrdinalIgnoreCase))
                    footer += string.IsNullOrWhiteSpace(SessionLevelsHours) ? TextResources.TapeMeterNoHoursSuffix() : TextResources.TapeMeterHoursSuffix();
            }
            Font footFont = OvFontLabel;
            SizeF footSize = g.MeasureString(footer, footFont);
            // An over-wide footer is cut at the first trim marker, or else at the alternate
            // marker; when neither is found, or one sits at position 0, the full text is kept even
            // if it overflows.
            if (footSize.Width > tmW - 10f)
            {
                int cut = footer.IndexOf(TextResources.TapeMeterTrimMarker(), StringComparison.Ordinal);
                if (cut < 0) cut = footer.IndexOf(TextResources.TapeMeterTrimMarkerAlt(), StringComparison.Ordinal);
                if (cut > 0)
                {
                    footer = footer.Substring(0, cut);
                    footSize = g.MeasureString(footer, footFont);
                }
            }
            float footX = tmLeft + (tmW - footSize.Width) * 0.5f;
            // The footer sits on a backdrop in the axis strip just below the body.
            g.FillRectangle(FpBrush(Color.FromArgb(200, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B)), footX - 3f, tmBodyBottom + 1f, footSize.Width + 6f, footSize.Height + 2f);
            g.DrawString(footer, footFont, FpBrush(Color.FromArgb(215, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), footX, tmBodyBottom + 2f);
        }
    }
}
