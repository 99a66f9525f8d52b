/*
 * Handles chart mouse input for the range-profile boxes and the other on-chart panels that share
 * one set of chart mouse subscriptions. EnsureRpMouseHook attaches the handlers only when at least
 * one feature needs them, and UnhookRangeProfileMouse detaches them and clears the hit areas. Each
 * handler tries the other panels first, and the first one that claims the event wins. Clicks then
 * go to the draw button, then an open chip popup, then the quick chips, and finally box selection.
 * Mouse-down either starts a width-grip drag or a box edit, or, while draw mode is armed, records
 * the start point of a new box. Esc is polled rather than hooked, and it cancels whatever is in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Native;
using Rectangle = System.Drawing.Rectangle;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Popup row value that is not applied directly: clicking that row calls RpAskTyped with
        /// the popup's action and bound box id, then closes the popup.
        /// </summary>
        private const int RpTypedCode = -99;
        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is physically down; used for
        /// Shift (fit toggle) and Esc (cancel).
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        /// <summary>
        /// Called with a zero instance handle, so the second argument is a system cursor ID taken
        /// from RpIdcByIdx.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SetCursor(IntPtr hCursor);
        /// <summary>
        /// _rpArmed is toggled by the draw button, and while it is set a left mouse-down starts a
        /// new box. _rpEditSwallowClick makes the next left click a no-op so the click that ends a
        /// box edit-drag does not also act.
        /// </summary>
        private bool _rpArmed, _rpEditSwallowClick;
        /// <summary>
        /// One hit rectangle per box id; RpPickBoxHit searches it for hover (6 px slack) and
        /// selection (3 px slack).
        /// </summary>
        private List<(RectangleF R, string Id)> _rpBoxHitRects;
        /// <summary>
        /// Chip hit areas: Side is the chip kind that picks the action in OnRpChartMouseClick, Src
        /// is the string passed to that action (usually the box id).
        /// </summary>
        private List<(Rectangle R, byte Side, string Src)> _rpChips;
        /// <summary>
        /// Rows of the open popup: rectangle plus the integer code handed to RpApplyPopupValue
        /// (RpTypedCode and negative codes have special meanings).
        /// </summary>
        private List<(Rectangle, int)> _rpPopupItems;
        private Rectangle _rpPopupAnchor;
        private RangeProfile _rpDragCache;
        /// <summary>
        /// _rpWDrag is 0 when no grip drag, 1 for the left (profile width) grip, 2 for the right
        /// (tape width) grip; _rpWDragPct0 is the percentage captured at press.
        /// </summary>
        private int _rpDragCurX, _rpDragCurY, _rpDragX0, _rpDragY0, _rpWDrag, _rpWDragPct0;
        /// <summary>
        /// _rpDragP0 is the start price of a new box; _rpEditPHi/_rpEditPLo are the edited
        /// drawing's original point prices, written back on Esc.
        /// </summary>
        private double _rpDragP0, _rpEditPHi, _rpEditPLo;
        /// <summary>
        /// Pixel length at grip press; every later move scales the saved percentage by current
        /// length divided by this.
        /// </summary>
        private float _rpWDragLen0;
        /// <summary>
        /// _rpDragT0 is the new box's start time in ticks; _rpEditT0/_rpEditT1 are the edited
        /// drawing's original point times, restored on Esc.
        /// </summary>
        private long _rpDragT0, _rpEditT0, _rpEditT1;
        private TradingPlatform.BusinessLayer.Chart.IDrawing _rpEditDrawing;
        /// <summary>
        /// Chart whose mouse events are currently subscribed; EnsureRpMouseHook compares against it
        /// so one chart is never subscribed twice.
        /// </summary>
        private TradingPlatform.BusinessLayer.Chart.IChart _rpHookedChart;
        private float _rpWActualLenT, _rpWDragXL, _rpWDragXR;
#region Range profile on rectangles (on-chart draw) and the zero-overhead gate
        /// <summary>
        /// Hover and selection write RpPickBoxHit's result here, which is string.Empty when no
        /// strip is hit, so both null and empty mean no box.
        /// </summary>
        private volatile string _rpChipsForBoxId;     // boxId whose chips are rendered (fade-to-box cue); null = nothing active
        private string _rpPopupBoxId;                 // boxId bound to the open popup
        /// <summary>
        /// Set from the kind of the chip that opened the popup; the click handler uses it to decide
        /// which rows keep the popup open.
        /// </summary>
        private volatile sbyte _rpPopupAction = -1;   // -1 = closed, else the row's action code
        private int _rpDragCacheX = int.MinValue;     // chart-down X of the current price-read snapshot; int.MinValue = none scheduled
        private RectangleF _rpWGripL;                 // left resize grip (scales the profile)
        private RectangleF _rpWGripT;                 // right resize grip (scales the tape)
        private DateTime _rpWDragRefUtc;              // last redraw time during a width drag
#endregion

#region Range profile quick chips (per-box exec list) and the new on-chart options
        /// <summary>
        /// Range 5–80 in steps of 5; the right grip drag clamps to the same bounds.
        /// </summary>
        [InputParameter("Range profile: tape width (% of box)", 1166, 5, 80, 5, 0)]
        public int RangeProfileTapeWidthPct = 60;

        /// <summary>
        /// With the bar-stats grid on, this row alone is enough to make EnsureRpMouseHook attach
        /// the mouse handlers.
        /// </summary>
        [InputParameter("Bar stats: show Tape speed row", 1138)]
        public bool BarStatsShowTapeSpeed = false;

        /// <summary>
        /// Master switch: the click handler returns before the draw button and chips when off, and
        /// mouse-down ignores arming.
        /// </summary>
        [InputParameter("Range profile on rectangles", 1056)]
        public bool RangeProfileEnabled = false;

        /// <summary>
        /// Range 20–300 in steps of 5; the left grip drag clamps to the same bounds.
        /// </summary>
        [InputParameter("Range profile width (% of box)", 1063, 20, 300, 5, 0)]
        public int RangeProfileWidthPct = 150;

        /// <summary>
        /// Also gates box edit and selection on mouse-down, and its absence makes the click handler
        /// stop before popup and chip handling.
        /// </summary>
        [InputParameter("Range profile quick chips (click under box)", 1069)]
        public bool RangeProfileQuickChips = false; // chip strip under each profile box; click → per-box popup

        [InputParameter("Range profile draw button (on-chart)", 1075)]
        public bool RangeProfileDrawButton = false; // on-chart draw button
        /// <summary>
        /// Applied once at mouse-down through RpMagnetSnapPoint, snapping the start time to a bar
        /// boundary and the price to a nearby OHLC value.
        /// </summary>
        [InputParameter("Range profile magnet (snap to bars)", 1076)]
        public bool RangeProfileMagnet = false;     // snap drawn boxes to bar open/high/low/close

#endregion

#region On-chart overlay + world counter (panels OFF by default for now)
        /// <summary>
        /// Turning this on is enough for EnsureRpMouseHook to subscribe to chart mouse events,
        /// since the legend's collapse toggle is a click target.
        /// </summary>
        [InputParameter("Overlay legend (level types)", 1041)]
        public bool OverlayLegendEnabled = false; // small P/L/OB/OS/HR level-type legend on the chart
#endregion

#region Range profile — drag a rectangle on the chart (like the drawing tools) to define the box
        /// <summary>
        /// Maps an edit-mode code to one of five cached system cursors: single codes 1, 2/4, 8/16
        /// take indexes 0–2, the combined codes 10 (2|8) and 20 (4|16) share index 3, and 12 (4|8)
        /// and 18 (2|16) share index 4. Any other code leaves the cursor unchanged.
        /// </summary>
        private static void RpSetEditCursor(int mode)
        {
            try
            {
                int idx;
                switch (mode)
                {
                    case 1:  idx = 0; break;
                    case 2:
                    case 4:  idx = 1; break;
                    case 8:
                    case 16: idx = 2; break;
                    case 10:
                    case 20: idx = 3; break;
                    case 12:
                    case 18: idx = 4; break;
                    default: return;
                }
                // Each cursor is loaded once and kept; a zero handle is retried on the next call
                // and SetCursor is skipped meanwhile.
                if (_rpCursorCache[idx] == IntPtr.Zero) _rpCursorCache[idx] = LoadCursor(IntPtr.Zero, RpIdcByIdx[idx]);
                if (_rpCursorCache[idx] != IntPtr.Zero) SetCursor(_rpCursorCache[idx]);
            }
            catch { }
        }

        /// <summary>
        /// Converts a pixel Y to a price. Y is first kept strictly between the bar-stats grids when
        /// their edges are known (int.MinValue means unknown). A result outside 0.1x–10x of the
        /// newest bar's close (or its High when the close is 0), or NaN/infinite, is replaced by
        /// that bar's High if above, else its Low. Example: close 100, raw 1500 exceeds 1000, so
        /// High is used. NaN fails the "greater" test and becomes Low.
        /// </summary>
        private double RpPriceAtClampedY(IChartWindowCoordinatesConverter conv, int y)
        {
            int cy = y;
            try { if (_bsgTopGridBottomY != int.MinValue && cy < _bsgTopGridBottomY + 1) cy = _bsgTopGridBottomY + 1; } catch { }
            try { if (_bsgBottomGridTopY != int.MinValue && cy > _bsgBottomGridTopY - 1) cy = _bsgBottomGridTopY - 1; } catch { }
            double rawP = 0;
            // If the converter throws, rawP stays 0, which the range check below turns into the
            // newest bar's Low.
            try { rawP = conv.GetPrice(cy); } catch { }
            try
            {
                var hd = HistoricalData;
                var last = hd != null && hd.Count > 0 ? hd[0, SeekOriginHistory.End] as HistoryItemBar : null; // newest bar (Begin is the OLDEST)
                if (last != null)
                {
                    double lastP = last.Close > 0 ? last.Close : last.High;
                    if (lastP > 0 && (rawP > lastP * 10 || rawP < lastP * 0.1 || double.IsNaN(rawP) || double.IsInfinity(rawP)))
                        rawP = rawP > lastP ? last.High : last.Low;
                }
            }
            catch { }
            return rawP;
        }

        /// <summary>
        /// Rounds the time to the nearest multiple of iv, then snaps the price to the nearest
        /// open/high/low/close of the newest bar starting at or before that time, but only within 8
        /// ticks. Example with iv 60: tk 100 floors to 60, remainder 40 &gt; 30, so 120. With tk 89
        /// the remainder is 29, so 60. An exact half rounds down. The time is snapped even if no
        /// bar qualifies.
        /// </summary>
        private void RpMagnetSnapPoint(ref long tk, ref double price, long iv)
        {
            try
            {
                if (iv <= 0) return;
                long bk = (tk / iv) * iv; if (tk - bk > iv / 2) bk += iv; // nearest bar boundary
                tk = bk;
                var hd = HistoricalData;
                int hc = hd != null ? hd.Count : 0;
                for (int i = 0; i < hc; i++)
                {
                    HistoryItemBar bar = null; try { bar = hd[i, SeekOriginHistory.End] as HistoryItemBar; } catch { } // i = 0 (newest) first — break at the bar containing the snapped time
                    if (bar == null) continue;
                    // Bars are read newest first, so the first bar not starting after the snapped
                    // time is the only one examined; the loop breaks after it whether or not the
                    // price moved.
                    if (bar.TimeLeft.Ticks > tk) continue;
                    double best = double.MaxValue, bestP = price; // price: nearest of open/high/low/close
                    double o = bar.Open, hh = bar.High, l = bar.Low, c = bar.Close;
                    // Strict "less than" means on a tie the earlier field in open, high, low,
                    // close order wins.
                    if (Math.Abs(o - price) < best) { best = Math.Abs(o - price); bestP = o; }
                    if (Math.Abs(hh - price) < best) { best = Math.Abs(hh - price); bestP = hh; }
                    if (Math.Abs(l - price) < best) { best = Math.Abs(l - price); bestP = l; }
                    if (Math.Abs(c - price) < best) { best = Math.Abs(c - price); bestP = c; }
                    double tick = 0; try { tick = Symbol?.TickSize ?? 0; } catch { }
                    // Example: tick 0.25 gives a 2.0 price window; an unknown or zero tick size
                    // disables price snapping.
                    double maxGap = tick > 0 ? tick * 8 : 0; // within 8 ticks → snap
                    if (maxGap > 0 && best <= maxGap) price = bestP;
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// A failed key read counts as fit on, so shift-free behaviour is the default.
        /// </summary>
        private bool RpFitOn()
        {
            try { return (GetAsyncKeyState(RP_VK_SHIFT) & 0x8000) == 0; } catch { return true; } // key DOWN = shift-held = manual (fit OFF)
        }

        // Min/Max of all bars overlapping [tA, tB); false if none qualify (so the caller keeps the manual width).
        private bool RpBarsHiLo(long tA, long tB, out double hi, out double lo)
        {
            // Sentinels chosen so the first qualifying bar replaces both.
            hi = double.MinValue; lo = double.MaxValue;
            try
            {
                long iv = 0; try { iv = ComputePtBarIntervalTicks(); } catch { }
                // Without a known interval each bar is treated as 1 tick wide so the overlap test
                // below still works.
                if (iv <= 0) iv = 1;
                var hd = HistoricalData;
                int hc = hd != null ? hd.Count : 0;
                for (int i = 0; i < hc; i++)
                {
                    HistoryItemBar bar = null;
                    try { bar = hd[i, SeekOriginHistory.End] as HistoryItemBar; } catch { } // End reads newest first
                    if (bar == null) continue;
                    long bt = bar.TimeLeft.Ticks;
                    // A bar covers [bt, bt+iv); if it ends at or before tA, it and every older bar
                    // miss the range. Example: iv 60, tA 120, bar at 60 ends at 120, so the scan
                    // stops.
                    if (bt + iv <= tA) { break; } // newest-first — once we fall below the range start, stop
                    // Bars starting at or after tB are newer than the range but older ones may
                    // still overlap, so keep scanning.
                    if (bt >= tB) { continue; }
                    if (bar.High <= 0) continue;
                    if (bar.High > hi) hi = bar.High;
                    if (bar.Low < lo) lo = bar.Low;
                }
            }
            catch { }
            // Requires hi strictly above lo, so a range whose only bars have High equal to Low
            // also returns false.
            return hi > lo && hi > double.MinValue;
        }

        /// <summary>
        /// Cheap early exit: the key state is read only when draw mode is armed, a drag or edit is
        /// active, or a popup is open.
        /// </summary>
        private void RpCheckEscCancel()
        {
            // Esc cancel — polled (no window hook); only while something is in flight.
            if (!_rpArmed && !_rpDragging && _rpPopupAction < 0 && _rpEditMode == 0) return;
            try
            {
                if ((GetAsyncKeyState(0x1B) & 0x8000) == 0) return; // VK_ESCAPE
                // One Esc clears everything at once: arming, the new-box drag and its price
                // snapshot, and the popup.
                _rpArmed = false; _rpDragging = false; _rpDragCache = null; _rpDragCacheX = int.MinValue; _rpPopupAction = -1; _rpPopupItems = null;
                if (_rpEditMode != 0)
                {
                    // Puts the edited drawing back on its original two points (high price at point
                    // 0, low at point 1) rebuilt from the saved UTC ticks.
                    try { var d = _rpEditDrawing; if (d != null) { d.SetPoint(0, new DateTime(_rpEditT0, DateTimeKind.Utc), _rpEditPHi); d.SetPoint(1, new DateTime(_rpEditT1, DateTimeKind.Utc), _rpEditPLo); } } catch { }
                    _rpEditMode = 0; _rpEditDrawing = null; _rpEditKey = null;
                }
                OvRedraw(null);
            }
            catch { }
        }

        /// <summary>
        /// Left button only; the left grip is tested first, so it wins where the grips overlap. The
        /// base length is the measured profile length when above 4 px, otherwise the distance from
        /// the anchor X to 6 px past the grip's left edge.
        /// </summary>
        private bool RpWidthGripMouseDown(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            if (e == null || e.Button != TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) return false;
            if (!_rpWGripL.IsEmpty && _rpWGripL.Contains(e.X, e.Y)) { _rpWDrag = 1; _rpWDragLen0 = _rpWActualLenL > 4f ? _rpWActualLenL : (_rpWGripL.X + 6f - _rpWDragXL); _rpWDragPct0 = RangeProfileWidthPct; e.Handled = true; return true; }
            // Tape length runs leftward from the right anchor, so the base is measured from the
            // grip to _rpWDragXR.
            if (!_rpWGripT.IsEmpty && _rpWGripT.Contains(e.X, e.Y)) { _rpWDrag = 2; _rpWDragLen0 = _rpWActualLenT > 4f ? _rpWActualLenT : (_rpWDragXR - (_rpWGripT.X + 6f)); _rpWDragPct0 = RangeProfileTapeWidthPct; e.Handled = true; return true; }
            return false;
        }

        /// <summary>
        /// Scales the starting percentage by how much the dragged length has changed. Example: left
        /// grip, 150 % at press, base 100 px, cursor now 130 px right of the anchor gives ratio 1.3
        /// and 195 %. Dragging past the anchor gives a negative ratio that clamps to the minimum.
        /// </summary>
        private bool RpWidthGripMouseMove(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            if (_rpWDrag == 0 || e == null) return false;
            RpSetEditCursor(2);
            // A floor of 4 px keeps the ratio from blowing up when the measured base was tiny.
            float baseLen = Math.Max(4f, _rpWDragLen0);
            if (_rpWDrag == 1) { float nLen = e.X - _rpWDragXL; float ratio = nLen / baseLen; RangeProfileWidthPct = Math.Max(20, Math.Min(300, (int)Math.Round(_rpWDragPct0 * ratio))); }
            else { float nLen = _rpWDragXR - e.X; float ratio = nLen / baseLen; RangeProfileTapeWidthPct = Math.Max(5, Math.Min(80, (int)Math.Round(_rpWDragPct0 * ratio))); }
            e.Handled = true;
            var now = DateTime.UtcNow; // 30 fps refresh cap
            // Redraws at most every 33 ms; the percentage field itself updates on every move.
            if ((now - _rpWDragRefUtc).TotalMilliseconds >= 33) { _rpWDragRefUtc = now; OvRedraw(e); }
            return true;
        }

        /// <summary>
        /// Ends a grip drag. The lightweight redraws during the move do not refresh settings, so
        /// the final width only shows after this full refresh.
        /// </summary>
        private bool RpWidthGripMouseUp(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            if (_rpWDrag == 0) return false;
            _rpWDrag = 0;
            try { InvalidateSettingsCache(); } catch { } // ALWAYS invalidate — otherwise the user can't see the new %/width
            try { base.Refresh(); } catch { }
            if (e != null) e.Handled = true;
            return true;
        }

        /// <summary>
        /// Subscribes only when some feature needs mouse input and the current chart differs from
        /// the hooked one. Old subscriptions are removed first so a chart switch leaves no handlers
        /// on the previous chart. Turning all features off later does not unhook here;
        /// UnhookRangeProfileMouse does that.
        /// </summary>
        internal void EnsureRpMouseHook()
        {
            if (!RangeProfileQuickChips && !RangeProfileDrawButton && !FootprintQuickPanelEnabled && !(BarStatsGridEnabled && BarStatsPosition == 1) && !(BarStatsGridEnabled && BarStatsShowTapeSpeed) && !OverlayLegendEnabled && !XhDeskOn() && !DqHookNeeded()) return;
            var chart = CurrentChart;
            if (chart == null || chart == _rpHookedChart) return;
            try { if (_rpHookedChart != null) { _rpHookedChart.MouseClick -= OnRpChartMouseClick; _rpHookedChart.MouseDown -= OnRpChartMouseDown; _rpHookedChart.MouseUp -= OnRpChartMouseUp; _rpHookedChart.MouseMove -= OnRpChartMouseMove; _rpHookedChart.MouseWheel -= OnRpChartMouseWheel; _rpHookedChart.MouseLeave -= OnRpChartMouseLeave; } } catch { }
            // _rpHookedChart is updated only after every subscription succeeds; otherwise the next
            // call tries again.
            try { chart.MouseClick += OnRpChartMouseClick; chart.MouseDown += OnRpChartMouseDown; chart.MouseUp += OnRpChartMouseUp; chart.MouseMove += OnRpChartMouseMove; chart.MouseWheel += OnRpChartMouseWheel; chart.MouseLeave += OnRpChartMouseLeave; _rpHookedChart = chart; } catch { }
        }

        private void OnRpChartMouseWheel(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (_removed || e == null) return;
                // Dock chips get the wheel before the flow panel; if neither claims it the chart
                // handles the wheel as usual.
                if (DqHandleWheel(e)) return;                                 // dock chips: wheel over a chip cycles its value
                if (FpqHandleWheel(e)) return;                                // flow panel: chart wheel scrolls the chip list
            }
            catch { }
        }

        /// <summary>
        /// Besides detaching, clears the chip list, popup and draw-button rect so no stale hit area
        /// can catch a click. With the chart reference null, EnsureRpMouseHook can hook again
        /// later.
        /// </summary>
        internal void UnhookRangeProfileMouse()
        {
            try { if (_rpHookedChart != null) { _rpHookedChart.MouseClick -= OnRpChartMouseClick; _rpHookedChart.MouseDown -= OnRpChartMouseDown; _rpHookedChart.MouseUp -= OnRpChartMouseUp; _rpHookedChart.MouseMove -= OnRpChartMouseMove; _rpHookedChart.MouseWheel -= OnRpChartMouseWheel; _rpHookedChart.MouseLeave -= OnRpChartMouseLeave; } } catch { }
            _rpHookedChart = null; _rpArmed = false; _rpDragging = false; _rpChips = null; _rpPopupAction = -1; _rpPopupItems = null; _rpBtnRect = Rectangle.Empty;
        }

        private void OnRpChartMouseLeave(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try { if (!_removed) XhChartLeave(); } catch { } // hover sink: clear on chart leave
        }

        /// <summary>
        /// Left clicks are offered in priority order to edit-click swallowing, the two legend
        /// toggles, the dock chips, the flow panel, the draw button, the open popup, the chips, and
        /// last box selection; the first handler that claims the click returns.
        /// </summary>
        private void OnRpChartMouseClick(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (_removed || e == null) return;
                if (e.Button != TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) return;
                if (_rpEditSwallowClick) { _rpEditSwallowClick = false; e.Handled = true; return; } // the click that ends a box edit-drag must not also act
                if (BsgHandleLegendToggleClick(e)) return;                     // toggle the bar-stats grid shown/collapsed
                if (OlHandleLegendClick(e)) return;                            // toggle the overlay legend shown/collapsed
                if (DqHandleClick(e)) return;                                 // dock chip / tag clicks
                if (FpqHandleClick(e)) return;                                // flow panel row clicks
                if (!RangeProfileEnabled) return;
                if (RangeProfileDrawButton)
                {
                    var b = _rpBtnRect;
                    // Arming claims menu slot 4, the same slot an opening chip popup claims, and
                    // any stale drag is cleared.
                    if (b.Width > 0 && b.Contains(e.X, e.Y)) { _rpArmed = !_rpArmed; if (_rpArmed) OvMenuClaim(4); _rpDragging = false; e.Handled = true; OvRedraw(e); return; } // Draw toggle → arm/disarm placement
                }
                if (!RangeProfileQuickChips) return;

                // Popup-over-chips claims the click first.
                if (_rpPopupAction >= 0)
                {
                    // Only the popup's own rows are tested; the first row containing the point
                    // decides.
                    var popup = _rpPopupItems;
                    if (popup != null)
                    {
                        for (int i = 0; i < popup.Count; i++)
                        {
                            if (!popup[i].Item1.Contains(e.X, e.Y)) continue;
                            if (popup[i].Item2 == RpTypedCode) { RpAskTyped(_rpPopupAction, _rpPopupBoxId ?? string.Empty); _rpPopupAction = -1; _rpPopupItems = null; e.Handled = true; OvRedraw(e); return; }
                            // These rows apply their value but keep the menu open for further
                            // choices: negative rows of the custom-% menus (4, 13), codes ≤ -2 in
                            // the scan menu (2), and value rows ≥ 1 in the HK/Glo menus (8, 9).
                            bool keepPopup = (_rpPopupAction == 4 || _rpPopupAction == 13) && popup[i].Item2 < 0 // custom % row: -1 = prompt, -2 = "none"
                                          || _rpPopupAction == 2 && popup[i].Item2 <= -2                       // scan menu: -2 = print
                                          || (_rpPopupAction == 8 || _rpPopupAction == 9) && popup[i].Item2 >= 1; // HK/Glo menu value rows
                            RpApplyPopupValue(_rpPopupAction, popup[i].Item2);
                            if (!keepPopup) { _rpPopupAction = -1; _rpPopupItems = null; }
                            e.Handled = true;
                            // Popup values change settings, so the cached settings are invalidated
                            // before the chart is refreshed.
                            try { InvalidateSettingsCache(); } catch { }
                            try { base.Refresh(); } catch { }
                            return;
                        }
                    }
                    // A click elsewhere closes the popup and falls through.
                    _rpPopupAction = -1; _rpPopupItems = null; OvRedraw(e);
                }

                var chips = _rpChips;
                // With no chips on screen the click can only change box selection.
                if (chips == null || chips.Count == 0) { RpHandleBoxSelectClick(e); return; }
                for (int i = 0; i < chips.Count; i++)
                {
                    if (!chips[i].Item1.Contains(e.X, e.Y)) continue;
                    byte kind = chips[i].Item2;
                    if (kind == 7)
                    {
                        // Kind 7 has two meanings: when the source starts with a fixed resource
                        // prefix it toggles VtQp, otherwise the source is taken as a box id and
                        // that box is deleted.
                        if ((chips[i].Item3 ?? string.Empty).StartsWith(Resources.TextResources.agV(), StringComparison.Ordinal)) VtQpToggle(1);
                        else RpDeleteOneBox(chips[i].Item3);
                    }
                    else
                    {
                        // Kinds 0–4, 6, 8, 9, 12 and 13 open a popup anchored on the chip; every
                        // other kind applies its action immediately.
                        bool opensPopup = kind <= 4 || kind == 6 || kind == 8 || kind == 9 || kind == 12 || kind == 13;
                        if (opensPopup)
                        {
                            _rpPopupAnchor = chips[i].Item1;
                            _rpPopupBoxId = chips[i].Item3 ?? string.Empty; // bind the popup to THIS box
                            // The chip kind becomes the popup action, which later selects the
                            // popup's rows and keep-open rules.
                            _rpPopupAction = (sbyte)kind; // the popup menu drops DOWN from the chip
                            OvMenuClaim(4); // popup opens — claim (same ownership slot as the draw button)
                        }
                        else
                        {
                            // Immediate chip actions also change settings, so the cache is
                            // invalidated before the refresh below.
                            ApplyRpChipAction(kind, chips[i].Item3);
                            try { InvalidateSettingsCache(); } catch { }
                        }
                    }
                    // Only the first chip containing the point acts; the click is consumed and the
                    // chart refreshed.
                    e.Handled = true;
                    try { base.Refresh(); } catch { }
                    return;
                }
                RpHandleBoxSelectClick(e);
            }
            catch { }
        }

        // Choose the SMALLEST bar strip containing (x,y).
        private static string RpPickBoxHit(List<(RectangleF, string)> rects, float x, float y, float inflate)
        {
            string best = string.Empty;
            if (rects == null) return best;
            double bestArea = double.MaxValue;
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i].Item1; r.Inflate(inflate, inflate);
                if (!r.Contains(x, y)) continue;
                double a = (double)r.Width * r.Height;
                if (a <= bestArea) { bestArea = a; best = rects[i].Item2; }
            }
            return best;
        }

        private void RpHoverUpdate(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                // A chip under a box wins the hover; otherwise the
                // smallest bar strip under the cursor is the active box.
                var chips = _rpChips;
                if (chips != null)
                {
                    for (int i = 0; i < chips.Count; i++)
                    {
                        // Chips get 6 px horizontal and 8 px vertical slack; while the cursor is
                        // near one the active box is left as is, so its chips do not fade while
                        // being reached.
                        var cr = chips[i].Item1; cr.Inflate(6, 8);
                        if (cr.Contains(e.X, e.Y)) return; /* chip active */
                    }
                }
                string id = RpPickBoxHit(_rpBoxHitRects, e.X, e.Y, 6f);
                // Redraws only when the active box actually changes, keeping mouse moves cheap.
                if (id != _rpChipsForBoxId) { _rpChipsForBoxId = id; OvRedraw(e); } // fade cue — lightweight invalidate
            }
            catch { }
        }

        /// <summary>
        /// Clicks on a chip, an open popup row or the draw button leave the selection unchanged.
        /// Any other click selects the smallest strip within 3 px, a tighter slack than hover's 6
        /// px; empty space clears the selection.
        /// </summary>
        private void RpHandleBoxSelectClick(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                var chips = _rpChips;
                if (chips != null)
                {
                    for (int i = 0; i < chips.Count; i++)
                        if (chips[i].Item1.Contains(e.X, e.Y)) return; // chip click — don't change selection
                }
                if (_rpPopupAction >= 0)
                {
                    var popup = _rpPopupItems;
                    if (popup != null)
                    {
                        for (int i = 0; i < popup.Count; i++)
                            if (popup[i].Item1.Contains(e.X, e.Y)) return; // popup click — don't change selection
                    }
                }
                if (_rpBtnRect.Width > 0 && _rpBtnRect.Contains(e.X, e.Y)) return; // draw button click

                // Clicking empty space clears the selected box.
                string id = RpPickBoxHit(_rpBoxHitRects, e.X, e.Y, 3f);
                if (id != _rpChipsForBoxId) { _rpChipsForBoxId = id; OvRedraw(e); }
            }
            catch { }
        }

        // Mouse-down: start tracking a new box while draw mode is armed.
        private void OnRpChartMouseDown(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                // This runs for every mouse-down on the hooked chart, so each feature check is
                // cheap and handled presses set e.Handled to stop the chart from panning.
                if (_removed || e == null) return;
                // The flow panel sees every left press first and does not stop the handlers below.
                if (e.Button == TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) FpqHandleMouseDown(e);
                // When not armed, left presses are offered in order to the bar-stats edge drag,
                // the TM anchor, the width grips, and, with chips on, box edit and then selection.
                if (!_rpArmed)
                {
                    // Bar-Stats grid edge drag: claim the down BEFORE the chart pans.
                    if (e != null && e.Button == TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left && BsgMeterEdgeMouseDown(e)) { return; }
                    if (e != null && e.Button == TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left && TmAnchorMouseDown(e)) { return; }
                    if (e.Button == TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left && RpWidthGripMouseDown(e)) return;
                    // Empty-area clicks clear the active profile box selection.
                    if (e.Button == TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left && RangeProfileEnabled && RangeProfileQuickChips)
                    {
                        if (RpTryBeginBoxEdit(e)) { e.Handled = true; return; }
                        RpHandleBoxSelectClick(e);
                    }
                    return;
                }
                if (!RangeProfileEnabled || !RangeProfileDrawButton) return;
                if (e.Button != TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) return;
                // A press on the draw button itself is left for the click handler, which toggles
                // arming.
                if (_rpBtnRect.Contains(e.X, e.Y)) return;
                // Falls back to the chart's main window converter when the event carries no
                // window.
                var conv = e.Window?.CoordinatesConverter ?? CurrentChart?.MainWindow?.CoordinatesConverter; if (conv == null) return;
                _rpDragT0 = conv.GetTime(e.X).Ticks;
                _rpDragP0 = RpPriceAtClampedY(conv, e.Y); // incl. clamp-to-bars spike guard
                // Magnet snapping runs on copies so a failure inside it cannot leave the start
                // point half updated.
                if (RangeProfileMagnet) { long iv = 0; try { iv = ComputePtBarIntervalTicks(); } catch { } long s = _rpDragT0; double sp = _rpDragP0; RpMagnetSnapPoint(ref s, ref sp, iv); _rpDragT0 = s; _rpDragP0 = sp; }
                // Start and current pixel positions begin equal; later mouse events update the
                // current one while dragging.
                _rpDragX0 = e.X; _rpDragY0 = e.Y;
                _rpDragCurX = e.X; _rpDragCurY = e.Y;
                _rpDragging = true;
                e.Handled = true;
            }
            catch { }
        }
#endregion
    }
}
