/*
 * Runs the floating trade-list window: it turns mouse, wheel and key input into row selection,
 * scrolling, filter and count changes. It draws its own caption area by reshaping the Win32
 * non-client messages and asking DWM for a dark or light frame, and it persists its bounds and
 * options to a text file. The selection is kept as a trade time plus a price (lastUpdateTicks and
 * pendingValue), not as an index, so FindBarIndex can find the same row after the list changes.
 * SelectBar publishes the selection through the static s_btwSyrotor and asks s_btwOwner to redraw,
 * while a timer tick repaints the form when the static s_btwPub snapshot or the resolved mode
 * changes. DomFlowState and BarBuffers only hold cached chart arrays and a render bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using Contracts;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        private sealed partial class BtwForm : Form
        {
            #region Win32 / DWM (title bar activation + border colour)

            /// <summary>
            /// Client rectangle passed with WM_NCCALCSIZE.
            /// </summary>
            private struct NcCalcSizeParams
            {
                /// <summary>
                /// Only the first rectangle of the WM_NCCALCSIZE parameter block is mapped: four
                /// ints in left, top, right, bottom order, read and written in place at LParam.
                /// </summary>
                public int LeftPos, TopPos, RightPos, BottomPos;
            }
            #endregion

            #region Tooltips and row navigation
            /// <summary>
            /// Builds a key for whatever is under the cursor (the header, a tool button or a data
            /// row) and the tooltip text for it. The key is compared with caption, so the tooltip
            /// is only shown again when the cursor reaches a different target. rowIndex counts
            /// visible rows from the top of the view and is -1 when no row is hit.
            /// </summary>
            private void ShowTooltip (Point location, int rowIndex)
            {
                string key = Resources.TextResources.DefaultSymbolName ();
                string text = null;
                // Reads the shared snapshot once into a local, so every use below sees the same
                // instance even if s_btwPub is replaced meanwhile.
                BubbleTapeSnapshot snapshot = s_btwPub;
                // The header tooltip shows the snapshot's precision, or 0 when there is no
                // snapshot yet.
                if (headerRect.Contains (location)) { key = Resources.TextResources.BBQ (); text = Resources.TextResources.BBq () + (snapshot?.Precision ?? 0).ToString (Resources.TextResources.cY (), CultureInfo.InvariantCulture) + Resources.TextResources.BBR (); }
                else
                {
                    string[] buttonTips = new[] { Resources.TextResources.BBr (), Resources.TextResources.BBS (), Resources.TextResources.BBs (), Resources.TextResources.BBT (), Resources.TextResources.BBt (), Resources.TextResources.BBU (), Resources.TextResources.BBu () };
                    // The loop bound takes the shorter of the two arrays, so a button rectangle
                    // without a tip text is never indexed past the end. A button key is a prefix
                    // plus the index, for example the prefix followed by "2" for button 2.
                    for (int i = 0; i < buttonRects.Length && i < buttonTips.Length; i++)
                        if (buttonRects[i].Contains (location)) { key = Resources.TextResources.am () + i.ToString (); text = buttonTips[i]; break; }
                    // Rows are checked only when no button matched. scrollOffset + rowIndex turns
                    // a visible row into an index in bars, and the upper check keeps a stale
                    // barRects entry from reading past the array.
                    if (text == null && rowIndex >= 0 && scrollOffset + rowIndex < bars.Length)
                    {
                        ChartThemes.TradeRecord bar = bars[scrollOffset + rowIndex];
                        CultureInfo culture = CultureInfo.InvariantCulture;
                        // The row key is built from the trade time's ticks, so two adjacent rows
                        // with the same timestamp share one tooltip until the cursor leaves them.
                        key = Resources.TextResources.aP () + bar.Time.Ticks.ToString ();
                        // The buy/sell split appears only when the two volumes sum above zero,
                        // which also keeps the percentage from dividing by zero. For example, buy
                        // 300 and sell 100 give Math.Round(75.0) = 75.
                        string split = bar.BuyVolume + bar.SellVolume > 0.0 ? Resources.TextResources.BBV () + Math.Round (bar.BuyVolume).ToString (Resources.TextResources.cY (), culture) + Resources.TextResources.BBv () + Math.Round (bar.SellVolume).ToString (Resources.TextResources.cY (), culture) + Resources.TextResources.FJ () + Math.Round (100.0 * bar.BuyVolume / (bar.BuyVolume + bar.SellVolume)).ToString (culture) + Resources.TextResources.BBW () : Resources.TextResources.DefaultSymbolName ();
                        // The side prefix takes one text for a positive Side, another for a
                        // negative one and the default for zero. The price format follows the
                        // snapshot tick size (0.01 without a snapshot), and the trade time is
                        // converted to local time before formatting.
                        text = (bar.Side > 0 ? Resources.TextResources.BBX () : bar.Side < 0 ? Resources.TextResources.BBw () : Resources.TextResources.DefaultSymbolName ()) + Math.Round (bar.Volume).ToString (Resources.TextResources.cY (), culture) + Resources.TextResources.aAz () + bar.Price.ToString (ChartThemes.FormatMagnitude (snapshot?.TickSize ?? 0.01), culture) + Resources.TextResources.bS () + bar.Time.ToLocalTime ().ToString (Resources.TextResources.BBx (), culture) + split + Resources.TextResources.BBY ();
                    }
                }
                if (key == caption) return;                          // same cell - keep the current tooltip (no flicker)
                caption = key;
                // Tooltip failures are swallowed. The tip sits 14 and 16 pixels off the cursor and
                // hides after 4000 ms.
                try { if (text == null) tooltip.Hide (this); else tooltip.Show (text, this, location.X + 14, location.Y + 16, 4000); } catch { }
            }

            /// <summary>
            /// Maps a point to one of nine toolbar targets, 0 to 8, testing them in a fixed order
            /// so the first rectangle that contains the point wins; -1 means none. OnMouseMove,
            /// OnMouseClick and the wheel handler all rely on these numbers, so reordering the
            /// tests changes every caller.
            /// </summary>
            private int HitTestButton2 (Point location)
            {
                if (firstButtonRect.Contains (location)) return 0; if (secondButtonRect.Contains (location)) return 1; if (thirdButtonRect.Contains (location)) return 2; if (firstToolButtonBounds.Contains (location)) return 3; if (fifthButtonRect.Contains (location)) return 4; if (middleButtonBounds.Contains (location)) return 5; if (rightmostButtonBounds.Contains (location)) return 6; if (countBoxBounds.Contains (location)) return 7; if (leftmostButtonBounds.Contains (location)) return 8; return -1;
            }

            /// <summary>
            /// The row matching the stored time and price, within a half-tick tolerance (-1 if gone).
            /// </summary>
            private int FindBarIndex (ChartThemes.TradeRecord[] rows, double tickSize)
            {
                // A NaN pendingValue can match no row, so the search is skipped.
                if (double.IsNaN (pendingValue)) return -1;
                // The stored selection is found again by exact time ticks and a price within half
                // a tick. For example, with tickSize 0.25 a stored 100.00 matches 100.10 but not
                // 100.125. This lets the selection follow its trade as rows are added or removed;
                // the first match wins.
                for (int i = 0; i < rows.Length; i++)
                    if (rows[i].Time.Ticks == lastUpdateTicks && Math.Abs (rows[i].Price - pendingValue) < tickSize * 0.5) return i;
                return -1;
            }

            /// <summary>
            /// Scrolls the row into view, marks it and hands it to the chart owner to paint.
            /// </summary>
            private void SelectBar (int index)
            {
                // Takes bars once, so the bounds check and the read use the same array.
                ChartThemes.TradeRecord[] rows = bars;
                if (index < 0 || index >= rows.Length) return;
                ChartThemes.TradeRecord row = rows[index];
                // Storing time and price instead of the index is what FindBarIndex later matches
                // against.
                lastUpdateTicks = row.Time.Ticks;
                pendingValue = row.Price;
                // Scrolls by the least amount: a row above the view becomes the top row and a row
                // below becomes the bottom one. For example, with 10 visible rows and scrollOffset
                // 0, index 14 sets scrollOffset to 5.
                int visibleRows = ChartThemes.CalculateVisibleRows (BodyBounds.Height);
                if (index < scrollOffset) scrollOffset = index;
                else if (index >= scrollOffset + visibleRows) scrollOffset = index - visibleRows + 1;

                // The selected row is handed to the chart through the static s_btwSyrotor, and the
                // owner is asked to redraw so it paints it. When there is no owner, the call is
                // skipped.
                BubbleTapeSyrotor syrotorTarget = new BubbleTapeSyrotor { Item = row };
                s_btwSyrotor = syrotorTarget;
                try { s_btwOwner?.OvRedraw (null); } catch { }
                Invalidate ();
            }
            #endregion

            #region Mouse handlers
            /// <summary>
            /// Tracks three hover states, each repainting only when it changes: caption buttons in
            /// hoveredButton (the top 28 pixels), toolbar targets in hoverButton (the top 58
            /// pixels) and rows in hoverBarIndex (the whole form).
            /// </summary>
            protected override void OnMouseMove (MouseEventArgs args)
            {
                base.OnMouseMove (args);
                int button = HitTestButton (args.Location);
                if (button != hoveredButton) { hoveredButton = button; Invalidate (new Rectangle (0, 0, ClientSize.Width, 28)); }
                int action = HitTestButton2 (args.Location);
                if (action != hoverButton)
                {
                    hoverButton = action; Invalidate (new Rectangle (0, 0, ClientSize.Width, 58));
                    // Gives the tooltip text for each target number. Target 5 reads differently
                    // depending on keepOnTop, so its tip reflects the current on/off state.
                    string tip = action switch { 0 => Resources.TextResources.BbD (), 1 => Resources.TextResources.Bbc (), 2 => Resources.TextResources.BbC (), 3 => Resources.TextResources.Bbb (), 4 => Resources.TextResources.BbB (), 5 => keepOnTop ? Resources.TextResources.Bba () : Resources.TextResources.BbA (), 6 => Resources.TextResources.BBz (), 7 => Resources.TextResources.BBy (), 8 => Resources.TextResources.BBZ (), _ => null };
                    // Toolbar tips are placed at a fixed y of 62, under the toolbar, following the
                    // cursor only horizontally.
                    try { if (tip == null) tooltip.Hide (this); else tooltip.Show (tip, this, args.X + 12, 62, 2500); } catch { }
                }
                int row = -1;                                        // row under the cursor
                // barRects holds the rectangles of the rows painted last, indexed from the top of
                // the view.
                List<Rectangle> rects = barRects;
                for (int i = 0; i < rects.Count; i++)
                    if (rects[i].Contains (args.Location)) { row = i; break; }
                // Row and header tooltips are shown only when the cursor is not over a toolbar
                // target, so they never replace the toolbar tip.
                if (action < 0) ShowTooltip (args.Location, row);
                if (row != hoverBarIndex) { hoverBarIndex = row; Invalidate (); }
                // The hand cursor marks anything clickable: a row or a toolbar target.
                Cursor cursor = (row >= 0 || action >= 0) ? Cursors.Hand : Cursors.Default;
                if (Cursor != cursor) Cursor = cursor;
            }

            protected override void OnMouseLeave (EventArgs args)
            {
                base.OnMouseLeave (args);
                try { tooltip.Hide (this); } catch { }
                // Resetting caption to the default key lets the next ShowTooltip call show a tip
                // again, even over the same target.
                caption = Resources.TextResources.DefaultSymbolName ();
                if (hoverBarIndex != -1 || hoverButton != -1 || hoveredButton != -1) { hoverBarIndex = -1; hoverButton = -1; hoveredButton = -1; Invalidate (); }
            }

            protected override void OnMouseWheel (MouseEventArgs args)
            {
                base.OnMouseWheel (args);
                // One wheel notch is 120 delta units. Smaller high-resolution deltas are rounded
                // to one step in their direction so they still scroll.
                int steps = args.Delta / 120;
                if (steps == 0) steps = args.Delta > 0 ? 1 : -1;
                // Over the count box or its two step buttons, the wheel changes the value by
                // exactly one step whatever the notch count. Elsewhere it scrolls three rows per
                // notch; for example, two notches up (delta 240) move scrollOffset back by 6,
                // floored at 0.
                if (countBoxBounds.Contains (args.Location) || firstToolButtonBounds.Contains (args.Location) || fifthButtonRect.Contains (args.Location)) StepValue (steps > 0 ? 1 : -1);
                else { scrollOffset = Math.Max (0, scrollOffset - steps * 3); Invalidate (); }
            }

            protected override void OnMouseDown (MouseEventArgs args)
            {
                // A click outside the count box while it is being edited clears ActiveControl,
                // which takes focus from the edit box before the base handling runs.
                if (editBox != null && !countBoxBounds.Contains (args.Location)) { try { ActiveControl = null; } catch { } }
                base.OnMouseDown (args);
            }

            /// <summary>
            /// A right click anywhere opens the context menu. Left clicks are resolved in order:
            /// caption buttons (20 to 22 from HitTestButton), then toolbar targets, then rows. Each
            /// handled case returns, so one click acts on one target only.
            /// </summary>
            protected override void OnMouseClick (MouseEventArgs args)
            {
                base.OnMouseClick (args);
                if (args.Button == MouseButtons.Right) ShowContextMenu (args.Location);
                else if (args.Button == MouseButtons.Left)
                {
                    switch (HitTestButton (args.Location))
                    {
                        case 20: WindowState = FormWindowState.Minimized; return;     // minimize
                        case 21: WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; Invalidate (); return; // maximize / restore
                        case 22: Close (); return;                                    // close
                    }
                    switch (HitTestButton2 (args.Location))
                    {
                        // Targets 0 to 2 set filterKind to 0, 1 or -1, go back to the top of the
                        // list and save the choice.
                        case 0: filterKind = 0; scrollOffset = 0; SaveSettings (); Invalidate (); return;
                        case 1: filterKind = 1; scrollOffset = 0; SaveSettings (); Invalidate (); return;
                        case 2: filterKind = -1; scrollOffset = 0; SaveSettings (); Invalidate (); return;
                        // Targets 3 and 4 step the count down and up through StepValue, the same
                        // path the wheel uses over those buttons.
                        case 3: StepValue (-1); return;
                        case 4: StepValue (1); return;
                        case 5: keepOnTop = !keepOnTop; TopMost = keepOnTop; SaveSettings (); Invalidate (); return;   // 'on top' toggle
                        // Target 6 opens the same context menu as a right click, anchored 2 pixels
                        // under its button.
                        case 6: ShowContextMenu (new Point (rightmostButtonBounds.Left, rightmostButtonBounds.Bottom + 2)); return;
                        case 7: BeginEdit ((string)null); return;
                        case 8: scrollOffset = 0; SelectBar (0); return;                // jump back to the latest row
                    }
                    List<Rectangle> rects = barRects;
                    // A row click selects scrollOffset + i, because barRects is indexed from the
                    // top of the view.
                    for (int i = 0; i < rects.Count; i++) if (rects[i].Contains (args.Location)) { SelectBar (scrollOffset + i); return; }
                }
            }
            #endregion

            #region Keyboard
            /// <summary>
            /// Digits start editing the count box; arrows, Home, Enter and the page keys move through the rows.
            /// </summary>
            protected override bool ProcessCmdKey (ref Message msg, Keys keyData)
            {
                if (editBox != null) return base.ProcessCmdKey (ref msg, keyData);   // editing the count box - let it handle the keys
                // A digit key opens the count editor seeded with that digit; for example, NumPad7
                // gives "7". Each digit range of Keys is consecutive, so the subtraction yields
                // the digit.
                if (keyData >= Keys.D0 && keyData <= Keys.D9) { BeginEdit (((int)keyData - (int)Keys.D0).ToString ()); return true; }
                if (keyData >= Keys.NumPad0 && keyData <= Keys.NumPad9) { BeginEdit (((int)keyData - (int)Keys.NumPad0).ToString ()); return true; }

                ChartThemes.TradeRecord[] rows = bars;
                // Recovers the current selection from the stored time and price. The result is -1
                // when nothing is selected or its row has gone.
                int selected = FindBarIndex (rows, s_btwPub?.TickSize ?? 0.01);
                switch (keyData)
                {
                    // With no selection, Down and Up start at the top visible row; otherwise they
                    // move one row, clamped to the list. With an empty list, Down computes Min(-1,
                    // ...) = -1 and Up selects 0, and SelectBar ignores both.
                    case Keys.Down: SelectBar (Math.Min (rows.Length - 1, selected < 0 ? scrollOffset : selected + 1)); return true;
                    case Keys.Up: SelectBar (Math.Max (0, selected < 0 ? scrollOffset : selected - 1)); return true;
                    case Keys.Home: scrollOffset = 0; SelectBar (0); return true;                                  // the latest row
                    // Enter reselects the current row, which scrolls it back into view and
                    // publishes it to the chart again.
                    case Keys.Enter: if (selected >= 0) SelectBar (selected); return true;
                    // The page keys move scrollOffset by as many rows as fit the body height;
                    // PageUp stops at 0.
                    case Keys.PageDown: scrollOffset += ChartThemes.CalculateVisibleRows (BodyBounds.Height); Invalidate (); return true;
                    case Keys.PageUp: scrollOffset = Math.Max (0, scrollOffset - ChartThemes.CalculateVisibleRows (BodyBounds.Height)); Invalidate (); return true;
                }
                return base.ProcessCmdKey (ref msg, keyData);
            }
            #endregion

            #region Context menu and title bar
            /// <summary>
            /// Builds a new menu on every call. The handlers live on a MenuContext and on
            /// PeriodMenuItem objects, so each item knows its form and its period index.
            /// </summary>
            private void ShowContextMenu (Point location)
            {
                MenuContext context = new MenuContext ();
                context.owner = this;
                ContextMenuStrip menuStrip = new ContextMenuStrip ();
                menuStrip.ShowItemToolTips = true;
                context.contextMenu = menuStrip;
                ToolStripMenuItem modeItem = new ToolStripMenuItem (Resources.TextResources.axw ());
                // Adds one item per header label, with the current modeOverride checked. Item 0
                // gets a different tooltip from the rest.
                for (int i = 0; i < ChartThemes.HeaderLabels.Length; i++)
                {
                    PeriodMenuItem period = new PeriodMenuItem ();
                    period.menu = context;
                    period.periodIndex = i;
                    ToolStripMenuItem item = new ToolStripMenuItem (ChartThemes.HeaderLabels[i]) { Checked = modeOverride == i };
                    item.ToolTipText = i == 0 ? Resources.TextResources.BbE () : Resources.TextResources.Bbd ();
                    item.Click += period.OnPeriodSelected;
                    modeItem.DropDownItems.Add (item);
                }
                context.contextMenu.Items.Add (modeItem);
                // This item toggles autoRefresh and is shown checked while it is on.
                ToolStripMenuItem volumeItem = new ToolStripMenuItem (Resources.TextResources.Bbe ()) { Checked = autoRefresh };
                volumeItem.ToolTipText = Resources.TextResources.BbF ();
                volumeItem.Click += context.OnToggleVolume;
                context.contextMenu.Items.Add (volumeItem);
                ToolStripMenuItem topMostItem = new ToolStripMenuItem (Resources.TextResources.aXZ ()) { Checked = keepOnTop };
                topMostItem.ToolTipText = Resources.TextResources.Bbf ();
                topMostItem.Click += context.OnToggleTopMost;
                context.contextMenu.Items.Add (topMostItem);
                context.contextMenu.Items.Add (new ToolStripSeparator ());
                ToolStripMenuItem latestItem = new ToolStripMenuItem (Resources.TextResources.BbG ());
                latestItem.ToolTipText = Resources.TextResources.Bbg ();
                latestItem.Click += context.OnResetScroll;
                context.contextMenu.Items.Add (latestItem);
                // Disposal is tied to Closed, because each call creates a new strip.
                context.contextMenu.Closed += context.OnMenuClosed;
                context.contextMenu.Show (this, location);
            }

            /// <summary>
            /// Switches the system title bar between dark and light through DwmSetWindowAttribute.
            /// It does nothing before a window handle exists, and any failure is swallowed.
            /// </summary>
            private void ApplyDarkTitleBar (bool dark)
            {
                try
                {
                    if (!IsHandleCreated) return;
                    int value = dark ? 1 : 0;
                    // A nonzero HRESULT for attribute 20 triggers the retry with 19. The value is
                    // passed as a 4-byte BOOL.
                    if (DwmSetWindowAttribute (Handle, 20, ref value, 4) != 0) DwmSetWindowAttribute (Handle, 19, ref value, 4);   // immersive dark mode (older builds use 19)
                    if (Visible)
                    {
                        // The first message sends the opposite of the real activation state and
                        // the second the real one, so the frame ends in its true active or
                        // inactive look.
                        bool active = GetForegroundWindow () == Handle;
                        SendMessage (Handle, 134, (IntPtr)(active ? 0 : 1), IntPtr.Zero);   // WM_NCACTIVATE toggle forces the frame to repaint
                        SendMessage (Handle, 134, (IntPtr)(active ? 1 : 0), IntPtr.Zero);
                        RedrawWindow (Handle, IntPtr.Zero, IntPtr.Zero, 1281u);            // RDW_INVALIDATE | RDW_UPDATENOW | RDW_FRAME
                    }
                }
                catch { }
            }

            /// <summary>
            /// Once a handle exists, the title bar is themed from the current snapshot: dark unless
            /// ResolveMode returns 2. On failure lastPaintedState is reset to -1, and OnRefreshTick
            /// repaints whenever the resolved mode differs from it.
            /// </summary>
            protected override void OnHandleCreated (EventArgs args)
            {
                base.OnHandleCreated (args);
                try
                {
                    lastPaintedState = ResolveMode (s_btwPub);
                    ApplyDarkTitleBar (lastPaintedState != 2);
                }
                catch { lastPaintedState = -1; }
                try { overlayHost?.Attach (); } catch { }
            }
            #endregion

            #region Custom border, resize, redraw (NCCALCSIZE / NCHITTEST / NCACTIVATE)
            /// <summary>
            /// Handles three non-client messages itself: NCCALCSIZE, NCHITTEST and NCACTIVATE. The
            /// first two return early. Every other message, and a modified NCACTIVATE, goes to
            /// overlayHost first and then to the base handler.
            /// </summary>
            protected override void WndProc (ref Message msg)
            {
                try
                {
                    if (msg.Msg == 0x0083 && msg.WParam != IntPtr.Zero && msg.LParam != IntPtr.Zero)
                    {                               // WM_NCCALCSIZE: keep the original top edge; when maximized, inset it by the frame width
                        // The rectangle is read before and after default processing. The default
                        // result keeps its left, right and bottom frame, and only the top is
                        // replaced, which drops the standard caption but keeps the resize border.
                        NcCalcSizeParams original = Marshal.PtrToStructure<NcCalcSizeParams> (msg.LParam);
                        base.WndProc (ref msg);
                        NcCalcSizeParams updated = Marshal.PtrToStructure<NcCalcSizeParams> (msg.LParam);
                        // When the window is maximized, the left inset the default handler applied
                        // is reused for the top. For example, if the left edge moved in by 8, the
                        // top moves down by 8 from where it started.
                        updated.TopPos = original.TopPos + (IsZoomed (Handle) ? Math.Max (0, updated.LeftPos - original.LeftPos) : 0);
                        Marshal.StructureToPtr (updated, msg.LParam, false);
                        msg.Result = IntPtr.Zero;
                        return;
                    }
                    if (msg.Msg == 0x0084)
                    {                                     // WM_NCHITTEST: normal resize edges, custom thin title drag
                        base.WndProc (ref msg);
                        // Only points the default handler classifies as client area (HTCLIENT, 1)
                        // are reclassified.
                        if (msg.Result.ToInt64 () == 1)
                        {
                            long position = msg.LParam.ToInt64 ();
                            // The screen coordinates packed in LParam are signed 16-bit values.
                            // Casting through short keeps negative coordinates on monitors left of
                            // or above the primary one.
                            Point point = PointToClient (new Point ((int)(short)(position & 0xFFFF), (int)(short)((position >> 16) & 0xFFFF)));
                            // The top 28 client pixels act as the title bar. Unless the window is
                            // maximized, the top 4 become the top resize edge: 13 or 14 for the
                            // corners within 8 pixels of each side, 12 elsewhere. Caption buttons
                            // stay client so they receive clicks, and the rest drags the window.
                            if (point.Y < 28)
                            {
                                int hit = 2;                                       // HTCAPTION
                                if (point.Y < 4 && !IsZoomed (Handle)) hit = point.X < 8 ? 13 : (point.X >= ClientSize.Width - 8 ? 14 : 12);  // custom top edge
                                else if (HitTestButton (point) >= 0) hit = 1;                                   // HTCLIENT
                                msg.Result = (IntPtr)hit;
                            }
                        }
                        return;
                    }
                    if (msg.Msg == 0x0086) msg.LParam = new IntPtr (-1);   // WM_NCACTIVATE: keep the non-client area from repainting
                }
                catch { }
                // overlayHost exceptions are ignored so the base handler below still runs.
                try { overlayHost?.WndProc (ref msg); } catch { }
                base.WndProc (ref msg);
            }
            #endregion

            #region Window persistence
            /// <summary>
            /// The settings file sits in a subfolder of the user's Documents folder; both names
            /// come from resources.
            /// </summary>
            private static string GetSettingsPath () => Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments), Resources.TextResources.aMe (), Resources.TextResources.BbH ());

            /// <summary>
            /// The default placement is 380 by 460 pixels, 40 pixels right of the cursor and 200
            /// above it, but never above y = 40. A saved file overrides the bounds only when it has
            /// at least six fields and its position still meets a screen. After a parse error the
            /// default bounds stay, though options read before the failing field keep their new
            /// values.
            /// </summary>
            private void LoadSettings ()
            {
                Rectangle bounds = new Rectangle (Cursor.Position.X + 40, Math.Max (40, Cursor.Position.Y - 200), 380, 460);
                try
                {
                    // The fields are read by position in the order SaveSettings writes them, split
                    // on the separator it writes.
                    string[] parts = File.Exists (GetSettingsPath ()) ? File.ReadAllText (GetSettingsPath ()).Trim ().Split (new[] { Resources.TextResources.aT () }, StringSplitOptions.None) : new string[0];

                    if (parts.Length >= 6)
                    {
                        CultureInfo culture = CultureInfo.InvariantCulture;
                        Rectangle saved = new Rectangle (int.Parse (parts[0], culture), int.Parse (parts[1], culture), int.Parse (parts[2], culture), int.Parse (parts[3], culture));
                        // The mode is clamped to a valid label index; for example, a saved 9 with
                        // four labels becomes 3.
                        modeOverride = Math.Max (0, Math.Min (ChartThemes.HeaderLabels.Length - 1, int.Parse (parts[4], culture)));
                        // keepOnTop is true only for the exact resource text SaveSettings writes
                        // for true.
                        keepOnTop = parts[5] == Resources.TextResources.bu ();
                        if (parts.Length >= 7) autoRefresh = parts[6] != Resources.TextResources.aF ();   // flag absent from older files: keep the current value
                        // filterKind is clamped to -1 through 1 and extraBars to at least 0. Both
                        // are read only from files with nine or more fields.
                        if (parts.Length >= 9) { filterKind = Math.Max (-1, Math.Min (1, int.Parse (parts[7], culture))); extraBars = Math.Max (0, int.Parse (parts[8], culture)); }
                        // The probe is the top strip of the saved window, at most 120 by 40
                        // pixels, so a window whose title area would be off every screen is not
                        // restored even if its body would show.
                        foreach (Screen screen in Screen.AllScreens)                   // only restore onto a screen that still exists
                            if (screen.WorkingArea.IntersectsWith (new Rectangle (saved.X, saved.Y, Math.Min (saved.Width, 120), 40)))
                            { bounds = saved; break; }
                    }
                }
                catch { }
                // The minimum size applies to both the default and the restored bounds.
                bounds.Width = Math.Max (MinimumSize.Width, bounds.Width);
                bounds.Height = Math.Max (MinimumSize.Height, bounds.Height);
                Bounds = bounds;
            }

            /// <summary>
            /// Writes nine fields, joined by the separator, in the order LoadSettings reads them
            /// back by position.
            /// </summary>
            private void SaveSettings ()
            {
                try
                {
                    // While the window is minimized or maximized, RestoreBounds is saved so the
                    // next load reopens at the normal size and position.
                    Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    // Creates the folder on first save. Any IO failure is swallowed and the
                    // settings are simply not written.
                    Directory.CreateDirectory (Path.GetDirectoryName (GetSettingsPath ()));
                    File.WriteAllText (GetSettingsPath (), bounds.X.ToString () + Resources.TextResources.aT () + bounds.Y.ToString () + Resources.TextResources.aT () + bounds.Width.ToString () + Resources.TextResources.aT () + bounds.Height.ToString () + Resources.TextResources.aT () + modeOverride.ToString () + Resources.TextResources.aT () + (keepOnTop ? Resources.TextResources.bu () : Resources.TextResources.aF ()) + Resources.TextResources.aT () + (autoRefresh ? Resources.TextResources.bu () : Resources.TextResources.aF ()) + Resources.TextResources.aT () + filterKind.ToString () + Resources.TextResources.aT () + extraBars.ToString ());
                }
                catch { }
            }
            #endregion

            #region Closing
            /// <summary>
            /// Settings are saved before the base closing logic, while the bounds and window state
            /// still describe the open window.
            /// </summary>
            protected override void OnFormClosing (FormClosingEventArgs args) { SaveSettings (); base.OnFormClosing (args); }

            /// <summary>
            /// Releases the timer, the tooltip, the overlay hook and the five fonts, each in its
            /// own try block so one failure does not skip the rest. After the base handling, it
            /// asks the owner to redraw.
            /// </summary>
            protected override void OnFormClosed (FormClosedEventArgs args)
            {
                try { refreshTimer.Stop (); refreshTimer.Dispose (); } catch { }
                try { tooltip.Dispose (); } catch { }
                try { overlayHost?.Detach (); } catch { }
                foreach (Font font in new[] { titleFont, labelFont, priceFont, smallFont, smallBoldFont }) { try { font.Dispose (); } catch { } }
                base.OnFormClosed (args);
                try { s_btwOwner?.OvRedraw (null); } catch { }
            }

            private int ToFlag () => autoRefresh ? 1 : 0;
            #endregion

            #region Periodic refresh + redraw
            private Color GetAccentColor ()                    // accent colour of the current theme
            {
                ChartThemes.ChartStyle style = new ChartThemes.ChartStyle ();
                // Modes below 1, including the -1 used for an unknown state, fall back to theme 1.
                ChartThemes.ApplyTheme (lastPaintedState < 1 ? 1 : lastPaintedState, style);
                return style.AccentColor;
            }

            /// <summary>
            /// On each timer tick, closes the window once it has been ownerless for more than
            /// 60,000,000 ticks (6 seconds) since s_btwOrphanTk was stamped; a zero stamp disables
            /// that check. It also repaints on a new snapshot or mode and keeps the window text in
            /// step with the snapshot caption.
            /// </summary>
            private void OnRefreshTick (object sender, EventArgs args)
            {
                try
                {
                    if (s_btwOwner == null && s_btwOrphanTk != 0 && DateTime.UtcNow.Ticks - s_btwOrphanTk > 60000000L)
                    { Close (); return; }                       // orphan grace expired
                    BubbleTapeSnapshot snapshot = s_btwPub;
                    if (snapshot == null) { try { s_btwOwner?.OvRedraw (null); } catch { } }  // no snapshot yet - ask the owner to redraw
                    int mode = ResolveMode (snapshot);
                    // Because && binds tighter than ||, this repaints when a snapshot exists with
                    // a new timestamp, or when the mode changed. lastHitTicks becomes -1 while
                    // there is no snapshot.
                    if (snapshot != null && snapshot.Timestamp != lastHitTicks || mode != lastPaintedState) { lastHitTicks = snapshot?.Timestamp ?? -1; Invalidate (); }
                    // The separator and caption are appended only when the snapshot has a
                    // non-empty caption.
                    string title = Resources.TextResources.BBO () + (snapshot != null && snapshot.Caption.Length > 0 ? Resources.TextResources.aB () + snapshot.Caption : Resources.TextResources.DefaultSymbolName ());
                    if (Text != title) Text = title;
                }
                catch { }
            }

            /// <summary>
            /// Draws one caption button, laid out right to left, and returns its bounds.
            /// </summary>
            private Rectangle DrawButton (int button, string glyph, ref DrawState state, ref FontState fonts)
            {
                // state.buttonX is decremented before use, so each call places its 42-pixel button
                // left of the previous one. For example, starting from 400, the first button spans
                // 358 to 400 and the second 316 to 358.
                Rectangle bounds = new Rectangle (state.buttonX -= 42, 0, 42, 27);
                bool hovered = hoveredButton == button;
                // Button 22, the close button, gets a solid red hover background with a white
                // glyph. The others get the theme text colour at alpha 40.
                if (hovered) { using (SolidBrush brush = new SolidBrush (button == 22 ? Color.FromArgb (232, 17, 35) : Color.FromArgb (40, state.theme.TextColor))) state.graphics.FillRectangle (brush, bounds); }
                Color color = hovered ? (button == 22 ? Color.White : state.theme.TextColor) : state.theme.MutedTextColor;
                SizeF size = state.graphics.MeasureString (glyph, fonts.font);
                // The glyph is centred with its measured size and nudged one pixel right and down.
                using (SolidBrush textBrush = new SolidBrush (color)) state.graphics.DrawString (glyph, fonts.font, textBrush, bounds.X + (bounds.Width - size.Width) / 2 + 1, bounds.Y + (bounds.Height - size.Height) / 2 + 1);
                return bounds;
            }
            #endregion

            /// <summary>
            /// FilterDigits marks every key press that is neither a digit nor a control character
            /// as handled, so it never reaches the text box, while Backspace and other control keys
            /// still work.
            /// </summary>
            [Serializable]
            private sealed class DigitOnlyFilter
            {
                public static readonly DigitOnlyFilter Instance = new DigitOnlyFilter ();
                public static KeyPressEventHandler keyPressHandler;
                internal void FilterDigits (object sender, KeyPressEventArgs args) { if (!char.IsDigit (args.KeyChar) && !char.IsControl (args.KeyChar)) args.Handled = true; }
            }

            /// <summary>
            /// Holds one edit of the count box: Enter, Escape and losing focus each call onClose.
            /// Commit runs its body only once, and it removes the text box on a later message-loop
            /// turn through BeginInvoke, not inside the text box's own event.
            /// </summary>
            private sealed class LevelEditor
            {
                public BtwForm owner;
                public bool committed;                                  // re-entrancy guard (fires once, however we exit)
                public TextBox editBox;
                public Action deferredClose;
                public Action<bool> onClose;

                internal void Commit (bool accept)
                {
                    if (committed) return; committed = true;
                    int value;
                    // With NumberStyles.None only plain digits parse, with no sign, inner spaces
                    // or separators. Escape passes accept as false, which keeps the old value.
                    if (accept && int.TryParse (editBox.Text.Trim (), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                    {
                        int precision = s_btwPub?.Precision ?? 0;
                        // A value at or below the snapshot precision resets extraBars to 0; for
                        // example, with precision 5, input 3 gives 0 and input 8 gives 8.
                        owner.extraBars = value <= precision ? 0 : value;
                        owner.scrollOffset = 0;
                        owner.SaveSettings ();
                    }
                    // Clearing editBox first lets ProcessCmdKey and OnMouseDown treat editing as
                    // over at once, before the text box is actually removed.
                    owner.editBox = null;
                    // The removal delegate is created on first use and cached in deferredClose.
                    try { owner.BeginInvoke (deferredClose ?? (deferredClose = RemoveEditor)); } catch { }
                }

                /// <summary>
                /// Focus returns to the form so its own key handling takes over again.
                /// </summary>
                internal void RemoveEditor ()
                { try { owner.Controls.Remove (editBox); editBox.Dispose (); } catch { } owner.Focus (); owner.Invalidate (); }

                internal void OnEditKeyDown (object sender, KeyEventArgs args)
                {
                    if (args.KeyCode == Keys.Enter) { args.SuppressKeyPress = true; onClose (true); }
                    else if (args.KeyCode == Keys.Escape) { args.SuppressKeyPress = true; onClose (false); }
                }

                internal void OnEditLostFocus (object sender, EventArgs args) => onClose (true);
            }

            // mode + 'on top' context menu
            private sealed class MenuContext
            {
                public BtwForm owner;
                public ContextMenuStrip contextMenu;
                public Action deferredDispose;

                /// <summary>
                /// Each handler changes the owning form and saves the settings at once.
                /// </summary>
                internal void OnToggleVolume (object sender, EventArgs args) { owner.autoRefresh = !owner.autoRefresh; owner.SaveSettings (); }
                internal void OnToggleTopMost (object sender, EventArgs args) { owner.keepOnTop = !owner.keepOnTop; owner.TopMost = owner.keepOnTop; owner.SaveSettings (); }
                /// <summary>
                /// Scrolls to the top and selects row 0, the same as the Home key.
                /// </summary>
                internal void OnResetScroll (object sender, EventArgs args) { owner.scrollOffset = 0; owner.SelectBar (0); }

                /// <summary>
                /// Disposes the menu after its Closed event has returned.
                /// </summary>
                internal void OnMenuClosed (object sender, ToolStripDropDownClosedEventArgs args) { try { owner.BeginInvoke (deferredDispose ?? (deferredDispose = DisposeMenu)); } catch { } }

                internal void DisposeMenu () { try { contextMenu.Dispose (); } catch { } }
            }

            private sealed class PeriodMenuItem
            {
                public int periodIndex;
                public MenuContext menu;
                /// <summary>
                /// Sets the form's mode to this item's label index, saves it and repaints. The menu
                /// is rebuilt on each opening, so the check mark follows.
                /// </summary>
                internal void OnPeriodSelected (object sender, EventArgs args) { menu.owner.modeOverride = periodIndex; menu.owner.SaveSettings (); menu.owner.Invalidate (); }
            }

            /// <summary>
            /// Passed by ref to DrawButton, so the shrinking buttonX carries over from one button
            /// to the next.
            /// </summary>
            private struct DrawState
            {
                public int buttonX;
                public BtwForm owner;
                public ChartThemes.ChartStyle theme;
                public Graphics graphics;
            }

            private struct FontState
            {
                public Font font;
            }
        }

        /// <summary>
        /// Holds a chart render bitmap with its renderKey, plus many per-bar coordinate and time
        /// arrays. The arrays start empty rather than null, so their Length can be read before the
        /// first fill.
        /// </summary>
        internal sealed class DomFlowState : IDisposable
        {
            public Bitmap chartBitmap;
            /// <summary>
            /// Starts at -1, and Dispose sets it back to -1 when it drops the bitmap.
            /// </summary>
            public long renderKey = -1;
            public readonly BufferSet options = new BufferSet ();
            public long cachedBarTicks; public int firstVisibleBar, visibleBarCount, highIndex, lowIndex, pivotIndex, pivotLevel;
            public double priceStep;
            public double minPrice, maxPrice;
            public bool needsRedraw;
            public long timeStart, timeEnd;
            public double deltaSum, volumeSum, buyVolume, sellVolume;
            public int sampleCount;
            public double averageValue;
            public long lastUpdateTicks;
            public int bufferOffset, bufferLength;
            public int frameIndex;
            public double[] openPrices = new double[0];
            public double[] closePrices = new double[0];
            public int[] colorIndices = new int[0];
            public float[] xCoords = new float[0];
            public float[] yCoords = new float[0];
            public long[] barTimes = new long[0];
            public long[] tickTimes = new long[0];
            public long[] startTimes = new long[0];
            public long[] endTimes = new long[0];
            public float[] highLine = new float[0];
            public float[] lowLine = new float[0];
            public float[] bodyTop = new float[0];
            public float[] bodyBottom = new float[0];
            public float[] upperBand = new float[0];
            public float[] lowerBand = new float[0];
            public long[] signalTimes = new long[0];
            public int lastSignalIndex = -1;
            public float[] midLine = new float[0];
            public float[] trendLine = new float[0];
            public float[] upLine = new float[0];
            public float[] downLine = new float[0];
            public float[] signalLine = new float[0];
            public float[] histogramLine = new float[0];
            public float[] zeroLine = new float[0];
            public long[] markerTimes = new long[0];
            /// <summary>
            /// Both start at int.MinValue, below any real index.
            /// </summary>
            public int minIndexSeen = int.MinValue;
            public int maxIndexSeen = int.MinValue;
            public int lastBarIndex = -1;
            public long lastBarTicks = long.MinValue;
            public int[] histogramBuckets = new int[256], redBuckets = new int[256], greenBuckets = new int[256];
            public long firstTradeTicks = long.MinValue;
            public string statusText = Resources.TextResources.DefaultSymbolName ();
            public long sessionStartTicks = long.MinValue;
            public long sessionEndTicks = long.MinValue;
            public int barStep = 1;
            public int tickStep = 1;
            /// <summary>
            /// The legend arrays are readonly and fixed at 16 entries, so the references stay the
            /// same while their contents can change.
            /// </summary>
            public readonly float[] legendValues = new float[16];
            public readonly string[] legendLabels = new string[16];
            public int[] legendIndices = new int[0];
            public float[] markerXs = new float[0];
            public float[] markerYs = new float[0];
            public float[] volumeBars = new float[0];

            /// <summary>
            /// Releases only the bitmap and resets its key; all arrays stay in place.
            /// </summary>
            public void Dispose ()
            {
                try { chartBitmap?.Dispose (); } catch { }
                chartBitmap = null;
                renderKey = -1;
            }
        }

        /// <summary>
        /// Holds three arrays of bar ticks, label texts and label indices, each starting empty.
        /// </summary>
        internal sealed class BarBuffers
        {
            public long[] barTicks = new long[0];
            public string[] labelTexts = new string[0];
            public int[] labelIndices = new int[0];
        }
    }
}
