/*
 * Lets the user create, move and resize owned rectangle boxes on the chart with the mouse, and
 * applies chip, popup and typed-number settings either to one box or to the global scan row. Mouse
 * move offers the pointer to other overlay handlers first, then updates hover state, then drives
 * either an active box edit or a creation drag; mouse up commits whichever gesture is active, with
 * magnet and ⚡ FIT snapping. RpTryBeginBoxEdit snapshots the box bounds, and RpApplyBoxEdit
 * recomputes from that snapshot on every move until mouse up clears _rpEditMode. Typed numbers are
 * queued by a prompt callback and applied as one batch by RpDrainTyped. New boxes come from a
 * Rectangle drawing type found once by reflection and are registered in the owned-box maps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Native;
namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// Box id whose reveal chip is shown because the pointer is over that box or its chip zone;
        /// it changes only in OnRpChartMouseMove, and each change triggers a repaint.
        /// </summary>
        private string _rpAutoHoverId;
        /// <summary>
        /// Hover flags for the ⚙ button and the left/top width grips, plus whether the active edit
        /// has passed the 4 px drag threshold; comparing old and new flags limits repaints to state
        /// changes.
        /// </summary>
        private bool _rpBtnHover, _rpEditMoved, _rpWHovL, _rpWHovT;
        /// <summary>
        /// Time of the last mid-drag repaint, used to throttle OvRedraw to one call per 16 ms.
        /// </summary>
        private DateTime _rpDragRefreshUtc;
        /// <summary>
        /// Pointer position when the box edit began; move mode measures its time and price offsets
        /// from here, not from the previous event.
        /// </summary>
        private int _rpEditX0, _rpEditY0;
        /// <summary>
        /// Cached Rectangle drawing type, shared by all instances; together with the searched flag
        /// it lets the assembly scan run at most once per process.
        /// </summary>
        private static Type _rpRectType;
        private static bool _rpRectTypeSearched;
        /// <summary>
        /// Prompt answers as (action, box id, clamped value); the callback only enqueues, and
        /// RpDrainTyped applies the values later.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(int, string, int)> _rpTyped = new System.Collections.Concurrent.ConcurrentQueue<(int, string, int)>();
    // mode bits: 1 = move, 2 = left, 4 = right, 8 = top, 16 = bottom; corners combine them
    private bool RpEditZoneHitTest(ChartMouseNativeEventArgs e, bool diag, out int mode, out RectangleF r)
    {
        // Outputs are reset first so every early false return leaves mode 0 and an empty
        // rectangle.
        mode = 0; r = RectangleF.Empty;
        try
        {
            string ownKey = _rpChipsForBoxId;
            // Only the box whose chips are open can be edited; every other box yields no edit
            // zone.
            if (string.IsNullOrEmpty(ownKey)) return false;  // edit zone belongs to the box whose chips are open
            List<(Rectangle cr, byte act, string bid)> ch = _rpChips;  // open chips own their cell
            // Chips, open popup items and the ⚙ button sit on top of the box, so a pointer on any
            // of them must reach the click handlers instead of starting a drag.
            if (ch != null) for (int j = 0; j < ch.Count; j++) if (ch[j].cr.Contains(e.X, e.Y)) return false;
            if (_rpPopupAction >= 0) { List<(Rectangle cr, int val)> pi2 = _rpPopupItems; if (pi2 != null) for (int q = 0; q < pi2.Count; q++) if (pi2[q].cr.Contains(e.X, e.Y)) return false; }
            if (_rpBtnRect.Width > 0 && _rpBtnRect.Contains(e.X, e.Y)) return false;  // under the ⚙ button = clicks only
            List<(RectangleF bbr, string bid)> hits = _rpBoxHitRects;
            if (hits == null) return false;
            RectangleF br = RectangleF.Empty; bool have = false;
            // The first hit rectangle whose id matches the open box supplies the bounds; r is
            // returned even when the later checks fail to find a zone.
            for (int i = 0; i < hits.Count; i++) if (hits[i].bid == ownKey) { br = hits[i].bbr; r = br; have = true; break; }
            if (!have) return false;  // closed/deleted → suppress
            // Handles stick out past the box, so the test area is the box grown by 7 px on every
            // side.
            RectangleF grab = br; grab.Inflate(7f, 7f);
            if (!grab.Contains(e.X, e.Y)) return false;
            float cx = (br.Left + br.Right) * 0.5f, cy = (br.Top + br.Bottom) * 0.5f;  // mids
            // Corners are tested before edge midpoints, and midpoints before plain edges, so the
            // most specific zone wins. Example: box 100..200 × 50..150 has cx 150 and cy 100; a
            // pointer at (103, 98) misses all corners, misses the top and bottom midpoints, and
            // matches the left midpoint → mode 2. A pointer at (103, 60) matches no handle but
            // lies within 6 px of the left edge → mode 1.
            if (Math.Abs(e.X - br.Left) <= 7f && Math.Abs(e.Y - br.Top) <= 7f) mode = 10;
            else if (Math.Abs(e.X - br.Right) <= 7f && Math.Abs(e.Y - br.Top) <= 7f) mode = 12;
            else if (Math.Abs(e.X - br.Left) <= 7f && Math.Abs(e.Y - br.Bottom) <= 7f) mode = 18;
            else if (Math.Abs(e.X - br.Right) <= 7f && Math.Abs(e.Y - br.Bottom) <= 7f) mode = 20;
            else if (Math.Abs(e.X - cx) <= 7f && Math.Abs(e.Y - br.Top) <= 7f) mode = 8;
            else if (Math.Abs(e.X - cx) <= 7f && Math.Abs(e.Y - br.Bottom) <= 7f) mode = 16;
            else if (Math.Abs(e.X - br.Left) <= 7f && Math.Abs(e.Y - cy) <= 7f) mode = 2;
            else if (Math.Abs(e.X - br.Right) <= 7f && Math.Abs(e.Y - cy) <= 7f) mode = 4;
            else if ((Math.Abs(e.X - br.Left) <= 6f || Math.Abs(e.X - br.Right) <= 6f) && e.Y >= br.Top - 6f && e.Y <= br.Bottom + 6f) mode = 1;  // side edge = move
            else if ((Math.Abs(e.Y - br.Top) <= 6f || Math.Abs(e.Y - br.Bottom) <= 6f) && e.X >= br.Left - 6f && e.X <= br.Right + 6f) mode = 1;  // top/bottom edge = move
            else return false;
            // Anything inside the inflated rectangle but away from the edges, such as the box
            // interior, has already returned false above.
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Starts an edit only when the pointer is on an edit zone of the open box, and stores
    /// normalized bounds so later moves can be recomputed from a fixed starting state.
    /// </summary>
    private bool RpTryBeginBoxEdit(ChartMouseNativeEventArgs e)
    {
        try
        {
            int mode; RectangleF _;
            // This shares the hit-test with the hover cursor, so the zone shown on hover is the
            // zone a press will edit.
            if (!RpEditZoneHitTest(e, true, out mode, out _)) return false;
            string key = _rpChipsForBoxId;
            IDrawing d;
            // Without a drawing handle nothing could be moved, so the press is not taken as an
            // edit.
            if (!_rpOwnedObj.TryGetValue(key, out d) || d == null) { return false; }  // unreadable = block interaction
            (DateTime t, double pr) p0 = d.GetPoint(0), p1 = d.GetPoint(1);
            // Points are normalized to min/max because either drawing point may be the earlier or
            // the higher one.
            _rpEditT0 = Math.Min(p0.t.Ticks, p1.t.Ticks); _rpEditT1 = Math.Max(p0.t.Ticks, p1.t.Ticks);
            _rpEditPLo = Math.Min(p0.pr, p1.pr); _rpEditPHi = Math.Max(p0.pr, p1.pr);
            _rpEditX0 = e.X; _rpEditY0 = e.Y; _rpEditKey = key;
            _rpEditDrawing = d;  // live drags paint this object
            // _rpEditMoved starts false, so a press with no movement never changes the box; on
            // release the edit state is only cleared.
            _rpEditMoved = false; _rpEditMode = mode;
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Writes the box bounds for the current pointer position, always starting from the snapshot
    /// taken by RpTryBeginBoxEdit, so repeated calls for the same position give the same result.
    /// </summary>
    private void RpApplyBoxEdit(ChartMouseNativeEventArgs e)
    {
        try
        {
            IDrawing d = _rpEditDrawing;
            // With no handle, the edit mode is cleared so the next move is not routed here again.
            if (d == null) { _rpEditMode = 0; return; }  // lost mid-drag = settle
            IChartWindowCoordinatesConverter conv = e.Window?.CoordinatesConverter ?? CurrentChart?.MainWindow?.CoordinatesConverter;
            if (conv == null) { return; }  // no converter: bail before mutation
            long t0 = _rpEditT0, t1 = _rpEditT1; double pLo = _rpEditPLo, pHi = _rpEditPHi;
            int mode = _rpEditMode;
            if (mode == 1)
            {
                // Move mode shifts both time and price by the pointer's offset from the press
                // point, which keeps the box size.
                long dt = conv.GetTime(e.X).Ticks - conv.GetTime(_rpEditX0).Ticks;
                double dp = RpPriceAtClampedY(conv, e.Y) - RpPriceAtClampedY(conv, _rpEditY0);  // same clamped model as resize
                t0 += dt; t1 += dt; pLo += dp; pHi += dp;
            }
            else
            {
                long nt = conv.GetTime(e.X).Ticks;
                double np = RpPriceAtClampedY(conv, e.Y);
                const double MINPR = 1e-09;  // minimal height at the real price scale
                // Each set bit moves one edge to the pointer, clamped so the box keeps at least 1
                // tick of width and MINPR of height. Example: t0 1000, t1 2000, mode 2 with the
                // pointer at time 2500 → t0 = min(2500, 1999) = 1999.
                if ((mode & 2) != 0) t0 = Math.Min(nt, t1 - 1);
                if ((mode & 4) != 0) t1 = Math.Max(nt, t0 + 1);
                if ((mode & 8) != 0) pHi = Math.Max(np, pLo + MINPR);
                if ((mode & 16) != 0) pLo = Math.Min(np, pHi - MINPR);
            }
            // a ⚡ FIT box re-fits to the bars under its new span on move and horizontal resize
            if ((mode == 1 || (mode & 24) == 0) && RpFitOn() && RpBarsHiLo(Math.Min(t0, t1), Math.Max(t0, t1), out double fh, out double flw)) { pHi = fh; pLo = flw; }
            // Point 0 always gets the earlier time with the high price and point 1 the later time
            // with the low price, so the stored drawing is kept normalized.
            d.SetPoint(0, new DateTime(t0, DateTimeKind.Utc), pHi);
            d.SetPoint(1, new DateTime(t1, DateTimeKind.Utc), pLo);
        }
        catch { }
    }
    /// <summary>
    /// Runs the overlay handlers in priority order; any handler that claims the move ends
    /// processing, so later box hover and drag logic does not see it.
    /// </summary>
    private void OnRpChartMouseMove(object sender, ChartMouseNativeEventArgs e)
    {
        try
        {
            OvRedrawKeep(e);
            // ⚡ quick-add chip: hover state + repaint only on edge change
            bool nFpq = e != null && _fpqBtnRect.Width > 0 && _fpqBtnRect.Contains(e.X, e.Y);
            bool nRp = e != null && _rpBtnRect.Width > 0 && _rpBtnRect.Contains(e.X, e.Y);
            // Repaint only when either button's hover state flips, not on every move.
            if (nFpq != _fpqBtnHover || nRp != _rpBtnHover) { _fpqBtnHover = nFpq; _rpBtnHover = nRp; OvRedraw(e); }
            DqHoverUpdate(e);
            QhTrackFp(e);
            if (BsgMeterEdgeMouseMove(e)) return;
            if (TmAnchorMouseMove(e)) return;
            if (e != null && !_bsgMeterEdgeRect.IsEmpty && _bsgMeterEdgeRect.Contains(e.X, e.Y)) RpSetEditCursor(8);  // ⠿ meter edge: resize cursor
            // auto-hover id for the per-box reveal chip: the box, its move grip, its chip strip or its open popup count
            string hoverTarget = _rpAutoHoverId;
            if (e != null && _rpWDrag == 0)
            {
                hoverTarget = Resources.TextResources.DefaultSymbolName();
                List<(RectangleF bbr, string bid)> hr2 = _rpBoxHitRects;
                // Only ids with the owned-box prefix count, and the first rectangle containing the
                // pointer wins.
                if (hr2 != null) foreach (var hr in hr2) if (hr.bid != null && hr.bid.StartsWith(Resources.TextResources.OwnedBoxIdPrefix(), StringComparison.Ordinal) && hr.bbr.Contains(e.X, e.Y)) { hoverTarget = hr.bid; break; }  // winner only
                // The Length == 0 checks treat an empty target as nothing matched; the fallbacks
                // below keep the current box revealed while the pointer is on its grip, chips, the
                // strip below it or its popup.
                if (hoverTarget.Length == 0 && _rpAutoHoverId.Length > 0 && !_rpWGripL.IsEmpty && _rpWGripL.Contains(e.X, e.Y)) hoverTarget = _rpAutoHoverId;  // move grip = chip zone
                if (hoverTarget.Length == 0 && _rpAutoHoverId.Length > 0)
                {
                    List<(Rectangle cr, byte act, string bid)> ich = _rpChips;
                    // Chip cells are grown by 4 px horizontally and 8 px vertically so small gaps
                    // between chips do not hide them.
                    if (ich != null) foreach (var ic in ich) if (ic.bid == _rpAutoHoverId && Rectangle.Inflate(ic.cr, 4, 8).Contains(e.X, e.Y)) { hoverTarget = _rpAutoHoverId; break; }
                    // A 30 px band below the box keeps the chips revealed while the pointer
                    // travels from the box to the strip.
                    if (hoverTarget.Length == 0 && hr2 != null) foreach (var hr in hr2) if (hr.bid == _rpAutoHoverId && new RectangleF(hr.bbr.X, hr.bbr.Bottom, hr.bbr.Width, 30f).Contains(e.X, e.Y)) { hoverTarget = _rpAutoHoverId; break; }
                    if (hoverTarget.Length == 0 && _rpPopupAction >= 0 && _rpPopupBoxId == _rpAutoHoverId) hoverTarget = _rpAutoHoverId;  // popup belongs to this box
                }
            }
            if (hoverTarget != _rpAutoHoverId) { _rpAutoHoverId = hoverTarget; OvRedraw(e); }
            if (RpWidthGripMouseMove(e)) return;  // width grips
            bool onL = e != null && !_rpWGripL.IsEmpty && _rpWGripL.Contains(e.X, e.Y);
            bool onT = e != null && !_rpWGripT.IsEmpty && _rpWGripT.Contains(e.X, e.Y);
            if (onL != _rpWHovL || onT != _rpWHovT) { _rpWHovL = onL; _rpWHovT = onT; OvRedraw(e); }  // hover highlight
            if (_rpWDrag == 0 && (onL || onT)) RpSetEditCursor(2);
            // Escape is polled only while a gesture (armed, dragging, popup or edit) is active.
            if (_rpArmed || _rpDragging || _rpPopupAction >= 0 || _rpEditMode != 0) RpCheckEscCancel();  // ESC cancels the active gesture
            if (_rpEditMode != 0)  // an active edit takes the move
            {
                if (e == null) return;
                RpSetEditCursor(_rpEditMode);
                // Movement counts only once the Manhattan distance from the press exceeds 4 px;
                // smaller jitter leaves the box untouched and the press stays a click.
                if (!_rpEditMoved && Math.Abs(e.X - _rpEditX0) + Math.Abs(e.Y - _rpEditY0) > 4) _rpEditMoved = true;
                if (_rpEditMoved)
                {
                    RpApplyBoxEdit(e); e.Handled = true;
                    // mid-drag repaint throttled to ~60fps
                    DateTime now = DateTime.UtcNow;
                    if ((now - _rpDragRefreshUtc).TotalMilliseconds >= 16d) { _rpDragRefreshUtc = now; OvRedraw(e); }
                }
                return;
            }
            // Hover feedback is suppressed while a creation drag, an arm or a popup is active, and
            // when the quick-chip feature is off.
            if (e != null && !_rpArmed && !_rpDragging && _rpPopupAction < 0 && RangeProfileEnabled && RangeProfileQuickChips)
            {
                RpHoverUpdate(e);  // owned-chip reveal gate + hover repaint
                // The hit-test only picks the cursor here; it does not start an edit.
                if (!_rpWHovL && !_rpWHovT && RpEditZoneHitTest(e, false, out int hm, out RectangleF _)) RpSetEditCursor(hm);  // a width grip hover wins the cursor
            }
            // From here on only a creation drag remains: it records the current pointer and
            // repaints at most every 16 ms.
            if (!_rpDragging || e == null) return;
            _rpDragCurX = e.X; _rpDragCurY = e.Y; e.Handled = true;
            DateTime nowm = DateTime.UtcNow;
            if ((nowm - _rpDragRefreshUtc).TotalMilliseconds >= 16d) { _rpDragRefreshUtc = nowm; OvRedraw(e); }
        }
        catch { }
    }
    // release = commit: magnet + ⚡ FIT snapping, then the box enters the scan
    private void OnRpChartMouseUp(object sender, ChartMouseNativeEventArgs e)
    {
        try
        {
            // FpqHandleMouseUp runs unconditionally, ahead of the handlers that can end processing
            // early.
            FpqHandleMouseUp();
            if (BsgMeterEdgeMouseUp(e)) return; if (TmAnchorMouseUp(e)) return; if (RpWidthGripMouseUp(e)) return;  // grip end
            if (_rpEditMode != 0)  // edit ends
            {
                // A press that never passed the drag threshold skips the commit, so a plain click
                // on a box edge changes nothing.
                if (_rpEditMoved && e != null)  // final clamped position applied
                {
                    RpApplyBoxEdit(e);
                    if (RangeProfileMagnet)  // persist the magnet snap for edits
                    {
                        try
                        {
                            IDrawing d = _rpEditDrawing;
                            if (d != null)
                            {
                                // Bar duration is best-effort; if it cannot be computed, 0 is
                                // passed to the snap.
                                long pbIv = 0; try { pbIv = ComputePtBarIntervalTicks(); } catch { }
                                (DateTime t, double pr) p0 = d.GetPoint(0), p1 = d.GetPoint(1);
                                long a0 = p0.t.Ticks; double pa = p0.pr; long a1 = p1.t.Ticks; double pb = p1.pr;
                                // Both corners snap on their own, so the magnet can change the
                                // box's width and height after a move.
                                RpMagnetSnapPoint(ref a0, ref pa, pbIv); RpMagnetSnapPoint(ref a1, ref pb, pbIv);
                                int mode = _rpEditMode;  // edit FIT = re-fit to range on release
                                // Re-fitting after the snap uses the same move or
                                // horizontal-resize rule as RpApplyBoxEdit, so the committed
                                // height matches the snapped span's bars.
                                if ((mode == 1 || (mode & 24) == 0) && RpFitOn() && RpBarsHiLo(Math.Min(a0, a1), Math.Max(a0, a1), out double hi, out double lo)) { pa = hi; pb = lo; }
                                d.SetPoint(0, new DateTime(a0, DateTimeKind.Utc), pa);
                                d.SetPoint(1, new DateTime(a1, DateTimeKind.Utc), pb);
                            }
                        }
                        catch { }
                    }
                    // The release that ends a real drag would also arrive as a click; this flag
                    // marks it to be ignored.
                    _rpEditSwallowClick = true;
                    e.Handled = true;
                }
                // Edit state is cleared on every edit release, moved or not, so the next press
                // starts fresh.
                _rpEditMode = 0; _rpEditDrawing = null; _rpEditKey = null;
                OvRedraw(e);  // immediate repaint
                return;
            }
            if (!_rpDragging || e == null) return;
            _rpDragging = false; _rpArmed = false;
            // Clearing the drag cache forces the scan to run again for the final repaint.
            _rpDragCache = null; _rpDragCacheX = int.MinValue;  // drag-final repaint must re-run the scan
            IChartWindowCoordinatesConverter conv = e.Window?.CoordinatesConverter ?? CurrentChart?.MainWindow?.CoordinatesConverter;
            if (conv == null) return;
            bool fit = RpFitOn();
            // A release within 6 px of the press on either axis makes no box; with FIT on only the
            // time axis counts, because the height comes from the bars.
            if (Math.Abs(e.X - _rpDragX0) < 6 || (!fit && Math.Abs(e.Y - _rpDragY0) < 6)) { OvRedraw(e); return; }  // deadzone kills ghost boxes (fit = time axis only)
            long tB = conv.GetTime(e.X).Ticks;
            double pB = RpPriceAtClampedY(conv, e.Y);  // series-clamped release price
            if (RangeProfileMagnet)
            {
                long pbIv = 0; try { pbIv = ComputePtBarIntervalTicks(); } catch { }  // bar duration for bar-time snap
                // Only the release point is snapped here; the press point in _rpDragT0/_rpDragP0
                // is used as stored.
                RpMagnetSnapPoint(ref tB, ref pB, pbIv);  // bar-time + level snap at creation
            }
            long tLow = Math.Min(_rpDragT0, tB), tHigh = Math.Max(_rpDragT0, tB);
            double pHi = Math.Max(_rpDragP0, pB), pLo = Math.Min(_rpDragP0, pB);
            // With FIT on, the dragged price span is replaced by the high and low of the bars
            // between the two times, when bars are found.
            if (fit && RpBarsHiLo(tLow, tHigh, out double fHi, out double fLo)) { pHi = fHi; pLo = fLo; }  // fit boxes commit the bar-derived range
            // A box with no width or height after snapping or fitting is dropped; it returns
            // before the repaint.
            if (tHigh <= tLow || pHi <= pLo) return;  // degenerate
            RpCreateOwnedBox(new DateTime(tLow, DateTimeKind.Utc), pHi, new DateTime(tHigh, DateTimeKind.Utc), pLo);
            e.Handled = true;
            OvRedraw(e);
        }
        catch { }
    }
    // chip action (popup OK, chip click, or keyboard shortcut)
    private void ApplyRpChipAction(byte act, string boxId)
    {
        // Act 5 flips the magnet globally; act 11 goes to the open box's settings when chips are
        // open, else it flips the global LVN bands.
        if (act == 5) RangeProfileMagnet = !RangeProfileMagnet;
        else if (act == 11) { if (!string.IsNullOrEmpty(_rpChipsForBoxId)) RpApplyToBoxCfg(_rpChipsForBoxId, 11, 0); else RangeProfileLvnBands = !RangeProfileLvnBands; }
    }
    // typed-number prompt for a number chip; the answer is queued and applied by RpDrainTyped
    private void RpAskTyped(int act, string boxId)
    {
        // The prompt is prefilled with the effective value for the box. Act 2 allows 1..100 (value
        // area); act 4 and any other act allow 1..50, and the buy threshold prefill is clamped to
        // that range.
        RangeProfileSettings cur = ResolveEffectiveSettings(boxId);
        int min = 1, max = act == 2 ? 100 : 50;
        int curV = act == 2 ? cur.VaPct : act == 4 ? cur.Step : Math.Max(1, Math.Min(50, cur.BuyTh));
        string title = act == 2 ? Resources.TextResources.ValueAreaPromptTitle() : act == 4 ? Resources.TextResources.StepPromptTitle() : Resources.TextResources.BuyThresholdPromptTitle();
        // The callback ignores empty or non-integer input and clamps again before queuing; nothing
        // is applied until RpDrainTyped runs.
        global::Trading.InputPrompt.Show(title, curV.ToString(CultureInfo.InvariantCulture), Resources.TextResources.PromptLabel(), global::Trading.InputPrompt.CreateIntValidator(min, max),
            s => { if (!string.IsNullOrEmpty(s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) _rpTyped.Enqueue((act, boxId, Math.Max(min, Math.Min(max, v)))); });
    }
    // drains the typed-value queue, then one settings refresh for the whole batch
    private void RpDrainTyped()
    {
        bool any = false;
        while (_rpTyped.TryDequeue(out (int act, string bid, int val) it))
        {
            // RpApplyPopupValue scopes by _rpPopupBoxId, so each queued item sets it to its own
            // box id for the call and the finally restores the previous id, even if the apply
            // throws.
            string bid = _rpPopupBoxId;  // restore exact scoping
            try { _rpPopupBoxId = it.bid; RpApplyPopupValue(it.act, it.val); any = true; } catch { }
            finally { _rpPopupBoxId = bid; }
        }
        // The settings cache is invalidated once for the batch, and only if at least one item was
        // applied.
        if (any) { try { InvalidateSettingsCache(); } catch { } }
    }
    /// <summary>
    /// Routes a chip or popup value to the open box's settings when _rpPopupBoxId is set, otherwise
    /// to the global scan-row properties; negative values are commands such as off, decrease and
    /// increase.
    /// </summary>
    private void RpApplyPopupValue(int action, int value)
    {
        if (action == 12)  // value: 0..3 source, -1=off (per-box when open, else scan row)
        {
            if (!string.IsNullOrEmpty(_rpPopupBoxId)) RpApplyToBoxCfg(_rpPopupBoxId, 12, value);
            else if (value == -1) RangeProfileTapeHistogram = false;
            else { RangeProfileTapeHistogram = true; RangeProfileTapeSource = Math.Max(0, Math.Min(3, value)); }
        }
        else if (action == 13)  // value: ticks ≥1, -1 slower / -2 tighter (per-box when open)
        {
            // Global tape step: -1 decreases and -2 increases by 1 within 1..50, and values of 1
            // or more are taken directly, capped at 50. Example: step 10 with -2 → 11; value 80 →
            // 50.
            if (!string.IsNullOrEmpty(_rpPopupBoxId)) RpApplyToBoxCfg(_rpPopupBoxId, 13, value);
            else { int st5 = Math.Max(1, Math.Min(50, RangeProfileTapeStepTicks)); if (value == -1) st5 = Math.Max(1, st5 - 1); else if (value == -2) st5 = Math.Min(50, st5 + 1); else if (value >= 1) st5 = Math.Min(50, value); RangeProfileTapeStepTicks = st5; }
        }
        else if (action == 2 && (_rpPopupBoxId ?? Resources.TextResources.DefaultSymbolName()).StartsWith(Resources.TextResources.OwnedBoxIdPrefix(), StringComparison.Ordinal)) VtSetVaPctFromChip(value);  // owned box: value area chip
        else if (!string.IsNullOrEmpty(_rpPopupBoxId)) RpApplyToBoxCfg(_rpPopupBoxId, action, value);
        else switch (action)
        {
            case 0: RangeProfileLeftSource = Math.Max(0, Math.Min(5, value)); break;
            case 1: RangeProfileRightSource = Math.Max(0, Math.Min(5, value)); break;
            // Value area: -1 turns it off, -2 and -3 step the percent down or up by 1 within
            // 1..100, and any other value switches it on with that percent clamped to 1..100.
            case 2: if (value == -1) RangeProfileShowValueArea = false; else if (value == -2) { RangeProfileShowValueArea = true; RangeProfileValueAreaPct = Math.Max(1, Math.Min(100, RangeProfileValueAreaPct) - 1); } else if (value == -3) { RangeProfileShowValueArea = true; RangeProfileValueAreaPct = Math.Min(100, Math.Max(1, RangeProfileValueAreaPct) + 1); } else { RangeProfileShowValueArea = true; RangeProfileValueAreaPct = Math.Max(1, Math.Min(100, value)); } break;
            // POC and VWAP values are palette indexes; -1 turns the line off, and indexes outside
            // the palette are ignored.
            case 3: if (value == -1) RangeProfileShowPoc = false; else if (value >= 0 && value < RpColorPalette.Length) { RangeProfileShowPoc = true; RangeProfilePocColor = RpColorPalette[value]; } break;
            case 4: { int st = Math.Max(1, Math.Min(50, RangeProfilePriceStepTicks)); if (value == -1) st = Math.Max(1, st - 1); else if (value == -2) st = Math.Min(50, st + 1); else if (value >= 1) st = Math.Min(50, value); RangeProfilePriceStepTicks = st; break; }
            case 6: if (value == -1) RangeProfileShowVwap = false; else if (value >= 0 && value < RpColorPalette.Length) { RangeProfileShowVwap = true; RangeProfileVwapColor = RpColorPalette[value]; } break;
            // Overlay values 1..5 toggle one bit each and 0 clears all. Example: value 3 flips bit
            // 1 << 2 = 4.
            case 8: if (value == 0) RangeProfileLeftOverlays = 0; else if (value >= 1 && value <= 5) RangeProfileLeftOverlays ^= (1 << (value - 1)); break;
            case 9: if (value == 0) RangeProfileRightOverlays = 0; else if (value >= 1 && value <= 5) RangeProfileRightOverlays ^= (1 << (value - 1)); break;
            default: break;
        }
    }
    // the Rectangle drawing type is found once by scanning the loaded assemblies, then instantiated per box
    private static IDrawing RpCreateRectangleDrawing()
    {
        // Returns a new Rectangle drawing, or null when no matching type exists or creation
        // throws.
        try
        {
            if (_rpRectType == null && !_rpRectTypeSearched)
            {
                // The flag is set before scanning, so a scan that finds nothing is not repeated.
                _rpRectTypeSearched = true;  // one search per session
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm == null || asm.IsDynamic) continue;
                    Type[] tarr = null;
                    // When some types fail to load, the types that did load are still scanned.
                    try { tarr = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException rtle) { tarr = rtle.Types; } catch { continue; }
                    if (tarr == null) continue;
                    foreach (Type cand in tarr)
                    {
                        try
                        {
                            if (cand == null || cand.IsAbstract || cand.IsInterface) continue;
                            if (!typeof(IDrawing).IsAssignableFrom(cand)) continue;
                            if (cand.GetConstructor(Type.EmptyTypes) == null) continue;
                            // Each candidate is created once to read its Type, so the scan runs
                            // the constructors of the IDrawing types it checks.
                            IDrawing probe = Activator.CreateInstance(cand) as IDrawing;
                            if (probe != null && probe.Type == DrawingType.Rectangle) { _rpRectType = cand; break; }
                        }
                        catch { }  // per-type guards: one weird type can't kill the scan
                    }
                    if (_rpRectType != null) break;
                }
            }
            // The cached type is reused; each call creates a separate drawing object.
            return _rpRectType != null ? Activator.CreateInstance(_rpRectType) as IDrawing : null;  // fresh instance per box
        }
        catch { return null; }
    }
    // owned-box creation
    private void RpCreateOwnedBox(DateTime tA, double pA, DateTime tB, double pB)
    {
        try
        {
            IDrawing d = RpCreateRectangleDrawing();
            if (d == null) { _rpBtnFailUtc = DateTime.UtcNow; return; }
            // The symbol is set by reflection on the property named by SymbolPropertyName; a
            // missing property or a failed set is ignored.
            try { d.GetType().GetProperty(Resources.TextResources.SymbolPropertyName())?.SetValue(d, Symbol); } catch { }
            d.SetPoint(0, tA, pA); d.SetPoint(1, tB, pB);
            CurrentChart?.Drawings?.Add(d);
            try
            {
                string rid = d.Id;
                if (!string.IsNullOrEmpty(rid))
                {
                    // Owned ids are loaded first so the collision check below sees ids already
                    // saved.
                    RpLoadOwnedIds();
                    string sid = rid; int n = 2;
                    while (_rpOwnedIds.Contains(sid)) sid = rid + Resources.TextResources.OwnedIdSuffixSeparator() + n++;  // suffix only on collision
                    _rpOwnedIds.Add(sid);
                    long rl = Math.Min(tA.Ticks, tB.Ticks), rr = Math.Max(tA.Ticks, tB.Ticks);
                    double rt = Math.Min(pA, pB), rb = Math.Max(pA, pB);
                    // Anchors are read back from the drawing when possible, so the stored values
                    // are what the drawing kept; the normalized arguments are the fallback.
                    try { (DateTime t, double pr) q0 = d.GetPoint(0), q1 = d.GetPoint(1); rl = Math.Min(q0.t.Ticks, q1.t.Ticks); rr = Math.Max(q0.t.Ticks, q1.t.Ticks); rt = Math.Min(q0.pr, q1.pr); rb = Math.Max(q0.pr, q1.pr); } catch { }
                    _rpOwnedAnchors[sid] = (rl, rt, rr, rb);
                    _rpOwnedOrigin[sid] = RpOriginKey();
                    _rpOwnedChart[sid] = RpChartId();  // the chart the box lives on
                    _rpOwnedObj[sid] = d;  // draw via this handle
                    _rpOwnedAdopted.Add(sid);
                    // Opening chips on the new box makes it the target of the edit zone and chip
                    // actions right away.
                    _rpChipsForBoxId = sid;  // chips open immediately
                    // The anchors are written to disk before styling, so the box is saved even if
                    // RpAutoStyleBox fails.
                    RpWriteOwnedLineToDisk(sid, rl, rt, rr, rb);
                    RpAutoStyleBox(d, sid);
                }
                else _rpBtnFailUtc = DateTime.UtcNow;
            }
            catch { }
        }
        catch { _rpBtnFailUtc = DateTime.UtcNow; }
    }
    }
}
