/*
 * Draws a depth-of-market window and runs its popup menus, hot keys, tooltip and position summary,
 * with most drawing handed to the owning indicator through its DomWin* methods. OnPaint chooses
 * between a full repaint through PaintDom and a fast path that copies a cached native GDI bitmap
 * back to the screen and redraws only the overlay through PaintOverlay. The cached bitmap lives in
 * hotKeyHandle, dcHandle and bitmapHandle, sized by bufferWidth and pendingValue; TryBlitBuffer
 * creates and uses it and ReleaseNativeBuffers frees it. When the window is closing,
 * CaptureSnapshot and SetHandoverTicks keep a static image on screen until AttachHost binds a new
 * owner and clears that state. Brushes, pens and fonts come from per-window caches that callers
 * share and must not dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        private sealed partial class DomWindowForm : Form
        {
            /// <summary>
            /// Fills the column popup with check items tied to the owner's column and display
            /// settings, each passed a numeric id to AddCheckItem, then command items and a
            /// disabled footer; ColumnMenuBuilder keeps the palette, window and item list so its
            /// handlers can reach them after this method returns.
            /// </summary>
            private void BuildColumnMenu(ToolStripItemCollection da, Palette db)
            {
                ColumnMenuBuilder dc = new ColumnMenuBuilder
                {
                    Palette = db,
                    Window = this,
                    Items = da
                };
                dc.AddCheckItem(TextResources.wF(), owner.DomColCumulative, 2);
                dc.AddCheckItem(TextResources.aYh(), owner.DomColVolume, 3);
                dc.AddCheckItem(TextResources.aYI(), owner.DomColTrades, 4);
                dc.AddCheckItem(TextResources.aYi(), owner.DomColImbalance, 5);
                dc.AddCheckItem(TextResources.aYJ(), owner.DomColOrders, 7);
                dc.AddCheckItem(TextResources.aYj(), owner.DomColChanges, 95);
                dc.AddCheckItem(TextResources.wH(), owner.DomAbsorptionChips, 6);
                dc.AddCheckItem(TextResources.wI(), owner.DomMyOrdersQueueEst, 8);
                dc.AddCheckItem(TextResources.aYK(), owner.DomColRecent, 66);
                dc.AddCheckItem(TextResources.aYk(), owner.DomRecentFillSegments, 91);
                dc.AddCheckItem(TextResources.aYL(), owner.DomColLtq, 67);
                dc.AddCheckItem(TextResources.aYl(), owner.DomColVpSides, 68);
                dc.AddCheckItem(TextResources.aYM(), owner.DomColVpDelta, 69);
                dc.AddCheckItem(TextResources.aYm(), owner.DomColVpTotal, 70);
                dc.AddCheckItem(TextResources.aYN(), owner.DomColLevels, 78);
                dc.AddCheckItem(TextResources.wn(), owner.DomColNotes, 71);
                dc.AddCheckItem(TextResources.aYn(), owner.DomColPnlTicks, 133);
                dc.Items.Add(new ToolStripSeparator());
                dc.AddCheckItem(TextResources.aYO(), owner.DomDepthAsPercent, 81);
                // The imbalance and cumulative items take their caption from the current setting
                // and keep a reference on the builder, so their Click handlers can swap the
                // caption when the setting is toggled.
                bool domImbalanceFormula = owner.DomImbalanceFormula == 1;
                dc.ImbalanceItem = dc.AddCheckItem(domImbalanceFormula ? TextResources.aYP() : TextResources.aYo(), domImbalanceFormula, 82);
                dc.ImbalanceItem.Click += dc.OnImbalanceTextUpdate;
                bool domDelCumulative = owner.DomDelCumulative;
                dc.CumulativeItem = dc.AddCheckItem(domDelCumulative ? TextResources.aYQ() : TextResources.aYp(), domDelCumulative, 93);
                dc.CumulativeItem.Click += dc.OnCumulativeTextUpdate;
                dc.AddCheckItem(TextResources.aYq(), owner.DomColAddPullSplit, 143);
                dc.AddCheckItem(TextResources.aYR(), owner.DomDelSides, 163);
                dc.AddCheckItem(TextResources.aYr(), owner.DomDelApart, 161);
                dc.AddCheckItem(TextResources.aYS(), owner.DomDelResetOnMove, 164);
                dc.AddCheckItem(TextResources.aYs(), owner.DomPmSplit, 166);
                dc.Items.Add(new ToolStripSeparator());
                dc.AddCommandItem(TextResources.aYT(), dc.ApplyStepSeventyFive);
                dc.AddCommandItem(TextResources.aYt(), dc.ApplyStepSeventySix);
                dc.AddCommandItem(TextResources.aYU(), dc.ApplyStepSeventySeven);
                dc.AddCommandItem(TextResources.aYu(), dc.ResetColumnLayout);
                ToolStripMenuItem footerItem = new ToolStripMenuItem(TextResources.aYV()) { Enabled = false };
                dc.Items.Add(footerItem);
            }
            /// <summary>
            /// Shows the price-level popup for the price in ticks db at point da, offering to add
            /// or remove a mark at that price; any exception is swallowed so a failed menu never
            /// breaks the window.
            /// </summary>
            private void ShowContextMenu(Point da, long db)
            {
                ShortcutKeyHandler dc = new ShortcutKeyHandler
                {
                    Window = this,
                    PriceKey = db
                };
                try
                {
                    Palette dd = Indicator18.DomWinPalette(owner.DomWindowTheme);
                    // The menu strip is created once and reused; the KeyDown handler is wired only
                    // at creation, so later calls only clear and refill the items.
                    if ((object)dropDownMenu == null)
                    {
                        dropDownMenu = new ContextMenuStrip();
                        dropDownMenu.KeyDown += dc.OnShortcutKeyDown;
                    }
                    // menuPriceTicks keeps the price the menu was opened for, so it is still known
                    // after the handler object from this call goes out of scope.
                    menuPriceTicks = dc.PriceKey;
                    dropDownMenu.Items.Clear();
                    dropDownMenu.Renderer = new TapeMenuRenderer(dd);
                    dropDownMenu.BackColor = dd.E;
                    // A mark covers the range [price, price + step), and the step is at least one
                    // tick even when markStepTicks is zero or negative; with step 4 and price
                    // 18250 the range checked is 18250 to 18254.
                    long de = Math.Max(1L, markStepTicks);
                    bool df = Indicator18.DomMarkAt(owner._domMarkPub, dc.PriceKey, dc.PriceKey + de, out var _);
                    string dg = this.FormatPrice(dc.PriceKey);
                    // The caption and the disabled hint below it both depend on whether a mark
                    // already exists at that price, so the same menu reads as either add or
                    // remove.
                    ToolStripMenuItem dh = new ToolStripMenuItem((df ? TextResources.aYW() : TextResources.aYv()) + dg)
                    {
                        ShortcutKeyDisplayString = TextResources.aE(),
                        ForeColor = dd.b,
                        Image = this.RenderLabelBitmap(TextResources.aYw(), dd.C)
                    };
                    dh.Click += dc.OnShortcutClick;
                    dropDownMenu.Items.Add(dh);
                    dropDownMenu.Items.Add(new ToolStripMenuItem(df ? TextResources.aYx() : TextResources.aYX())
                    {
                        Enabled = false,
                        ForeColor = dd.c
                    });
                    ((ToolStripDropDown)dropDownMenu).Show((Control)this, new Point(da.X, da.Y + this.TitleBarOffset()));
                }
                catch
                {
                }
            }
            /// <summary>
            /// Registers three global hot keys on this window's handle and sets pendingAction when
            /// at least one succeeds; pendingActionDeadline moves 2 s ahead (20,000,000 ticks of
            /// 100 ns) on every call, including calls that register nothing.
            /// </summary>
            private void ApplyWindowEffects()
            {
                pendingActionDeadline = DateTime.UtcNow.Ticks + 20000000;
                // Registration is skipped when keys are already held, the handle does not exist
                // yet, or the command or filter box is visible, so typing into those boxes is not
                // taken over by the hot keys.
                if (!pendingAction && IsHandleCreated && !((commandBox != null && ((Control)commandBox).Visible) || (filterBox != null && ((Control)filterBox).Visible)))
                {
                    try
                    {
                        markHotKeyRegistered = RegisterHotKey(((Control)this).Handle, DomWindowForm.MarkHotKeyId, 16384u, 77u);
                        recenterHotKeyRegistered = RegisterHotKey(((Control)this).Handle, DomWindowForm.RecenterHotKeyId, 16384u, 82u);
                        spaceHotKeyRegistered = RegisterHotKey(((Control)this).Handle, DomWindowForm.TitleBarAttribute, 16384u, 32u);
                        pendingAction = markHotKeyRegistered || recenterHotKeyRegistered || spaceHotKeyRegistered;
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Undoes ApplyWindowEffects: each hot key is unregistered only if its own flag says it
            /// was registered, and only while the handle still exists; all flags are cleared even
            /// if unregistering throws.
            /// </summary>
            private void ReleaseWindowEffects()
            {
                if (!pendingAction)
                {
                    return;
                }
                // pendingAction is cleared before the native calls so a failure part-way cannot
                // leave the window thinking it still holds the keys.
                pendingAction = false;
                try
                {
                    if (((Control)this).IsHandleCreated)
                    {
                        if (markHotKeyRegistered)
                        {
                            UnregisterHotKey(((Control)this).Handle, DomWindowForm.MarkHotKeyId);
                        }
                        if (recenterHotKeyRegistered)
                        {
                            UnregisterHotKey(((Control)this).Handle, DomWindowForm.RecenterHotKeyId);
                        }
                        if (spaceHotKeyRegistered)
                        {
                            UnregisterHotKey(((Control)this).Handle, DomWindowForm.TitleBarAttribute);
                        }
                    }
                }
                catch
                {
                }
                spaceHotKeyRegistered = (recenterHotKeyRegistered = (markHotKeyRegistered = false));
            }
            /// <summary>
            /// Toggles the mark at price da: when a mark already covers [da, da + step) the request
            /// removes it, otherwise it adds one with the palette's H colour, or its d colour when
            /// H is empty.
            /// </summary>
            private void SubmitMarkRequest(long da, string db)
            {
                long dc = Math.Max(1L, markStepTicks);
                bool dd = Indicator18.DomMarkAt(owner._domMarkPub, da, da + dc, out var _);
                Palette de = Indicator18.DomWinPalette(owner.DomWindowTheme);
                string df = this.FormatPrice(da);
                bool dg = owner.DomMarkRequest(da, da + dc, !dd, de.H.IsEmpty ? de.d : de.H);
                // The log line records the source text db and the result path from DomMarkLastPath
                // on success or a fixed resource text on failure; the status bar then reports
                // either the add/remove result with the formatted price or a failure message.
                Indicator18.DomMarkLog(TextResources.aYY() + (dd ? TextResources.Nj() : TextResources.NK()) + df + TextResources.aYy() + db + TextResources.aYZ() + (dg ? Indicator18.DomMarkLastPath() : TextResources.aYz()));
                if (dg)
                {
                    this.ShowStatus((dd ? TextResources.aya() : TextResources.ayA()) + df);
                }
                else
                {
                    this.ShowStatus(TextResources.ayB());
                }
            }
            /// <summary>
            /// Turns a price in ticks into display text by multiplying by the symbol's tick size;
            /// with a tick size of 0.25, 18250 ticks becomes 4562.5 formatted with the middle
            /// format.
            /// </summary>
            private string FormatPrice(long da)
            {
                double num = 0.0;
                try
                {
                    num = owner.Symbol?.TickSize ?? 0.0;
                }
                catch
                {
                }
                // A missing symbol, a throwing getter, a zero, negative or NaN tick size all fall
                // back to the raw tick count, since the negated comparison is false for NaN too.
                if (!(num > 0.0))
                {
                    return da.ToString();
                }
                double num2 = (double)da * num;
                // The number format depends on tick size: one format for 1 or more, another for
                // 0.01 up to 1, and a third for smaller sizes.
                return num2.ToString((num >= 1.0) ? TextResources.aF() : ((num >= 0.01) ? TextResources.Db() : TextResources.Da()));
            }
            /// <summary>
            /// Shows the view popup with a pair of mutually exclusive auto-recenter items, both set
            /// from the current owner setting, followed by a reset item; like the other menus, the
            /// strip is built once and refilled on each call.
            /// </summary>
            private void ShowViewMenu(Point da)
            {
                try
                {
                    Palette db = Indicator18.DomWinPalette(owner.DomWindowTheme);
                    if ((object)priceMenu == null)
                    {
                        priceMenu = new ContextMenuStrip();
                        this.WireDropDownEvents(priceMenu);
                    }
                    priceMenu.Items.Clear();
                    priceMenu.Renderer = new TapeMenuRenderer(db);
                    priceMenu.BackColor = db.E;
                    bool dc = owner.DomWindowAutoRecenter;
                    ToolStripMenuItem dd = new ToolStripMenuItem(TextResources.xK())
                    {
                        Checked = dc,
                        ForeColor = db.b
                    };
                    dd.Click += this.OnAutoRecenterOnClicked;
                    ToolStripMenuItem de = new ToolStripMenuItem(TextResources.xj())
                    {
                        Checked = !dc,
                        ForeColor = db.b
                    };
                    de.Click += this.OnAutoRecenterOffClicked;
                    ToolStripMenuItem df = new ToolStripMenuItem(TextResources.ayb())
                    {
                        ShortcutKeyDisplayString = TextResources.aXX(),
                        ForeColor = db.b,
                        Image = this.RenderLabelBitmap(TextResources.xI(), db.C)
                    };
                    df.Click += this.OnResetClicked;
                    priceMenu.Items.Add(dd);
                    priceMenu.Items.Add(de);
                    priceMenu.Items.Add(new ToolStripSeparator());
                    priceMenu.Items.Add(df);
                    ((ToolStripDropDown)priceMenu).Show((Control)this, new Point(da.X, da.Y + this.TitleBarOffset()));
                }
                catch
                {
                }
            }
            /// <summary>
            /// Shows the column popup built by BuildColumnMenu; a click in the right half opens it
            /// to the left, and SetDropDirections turns submenus the same way so they stay over the
            /// window; with a width of 400, a click at x 250 gives BelowLeft.
            /// </summary>
            private void ShowSideMenu(Point da)
            {
                try
                {
                    Palette db = Indicator18.DomWinPalette(owner.DomWindowTheme);
                    if ((object)orderMenu == null)
                    {
                        orderMenu = new ContextMenuStrip();
                        this.WireDropDownEvents(orderMenu);
                    }
                    orderMenu.Items.Clear();
                    orderMenu.Renderer = new TapeMenuRenderer(db);
                    orderMenu.BackColor = db.E;
                    this.BuildColumnMenu(orderMenu.Items, db);
                    SetDropDirections(orderMenu.Items, da.X > base.Width / 2);
                    ((ToolStripDropDown)orderMenu).Show((Control)this, new Point(da.X, da.Y + this.TitleBarOffset()), (da.X > base.Width / 2) ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
                }
                catch
                {
                }
            }
            /// <summary>
            /// Puts menu items in the order of the prefix list db; the separator token inserts a
            /// separator, any item whose text starts with a prefix (ordinal) is taken at its first
            /// match, and unmatched items keep their order at the end.
            /// </summary>
            private static void ReorderMenuItems(ToolStripItemCollection da, string[] db)
            {
                try
                {
                    if (da == null || db == null || da.Count == 0)
                    {
                        return;
                    }
                    // Existing separators are dropped first because separators are rebuilt only
                    // from the tokens in db.
                    System.Collections.Generic.List<ToolStripItem> list = new System.Collections.Generic.List<ToolStripItem>(da.Count);
                    foreach (ToolStripItem item in da)
                    {
                        if (!(item is ToolStripSeparator))
                        {
                            list.Add(item);
                        }
                    }
                    da.Clear();
                    for (int i = 0; i < db.Length; i++)
                    {
                        // For prefixes [Vol, separator token, Tr] and items Trades, Volume, Notes
                        // the result is Volume, separator, Trades, Notes; a separator token at the
                        // start or one directly after another adds nothing.
                        if (!(db[i] == TextResources.v()))
                        {
                            ToolStripItem toolStripItem = null;
                            for (int j = 0; j < list.Count; j++)
                            {
                                // Items with null Text are compared through the DefaultSymbolName
                                // resource instead, so a null caption never throws here.
                                if ((list[j].Text ?? TextResources.DefaultSymbolName()).StartsWith(db[i], StringComparison.Ordinal))
                                {
                                    toolStripItem = list[j];
                                    break;
                                }
                            }
                            if (toolStripItem != null)
                            {
                                da.Add(toolStripItem);
                                list.Remove(toolStripItem);
                            }
                        }
                        else if (da.Count > 0 && !(da[da.Count - 1] is ToolStripSeparator))
                        {
                            da.Add(new ToolStripSeparator());
                        }
                    }
                    for (int k = 0; k < list.Count; k++)
                    {
                        da.Add(list[k]);
                    }
                    // A trailing separator can remain when the last tokens match nothing, so it is
                    // removed to keep the menu from ending on a rule.
                    if (da.Count > 0 && da[da.Count - 1] is ToolStripSeparator)
                    {
                        da.RemoveAt(da.Count - 1);
                    }
                }
                catch
                {
                }
            }
            /// <summary>
            /// Left empty so the background is not erased before OnPaint; all drawing of the client
            /// area happens in OnPaint.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs da)
            {
            }
            /// <summary>
            /// Any invalidation not raised during a forced paint marks the cached bitmap as stale,
            /// which makes the next OnPaint take the full repaint path.
            /// </summary>
            protected override void OnInvalidated(InvalidateEventArgs da)
            {
                if (!inForcedPaint)
                {
                    invalidatedSinceBlit = true;
                }
                base.OnInvalidated(da);
            }
            /// <summary>
            /// A resize makes the cached bitmap the wrong size, so isPainting is cleared to keep
            /// OnPaint off the fast path until a full paint recaptures it.
            /// </summary>
            protected override void OnResize(EventArgs da)
            {
                isPainting = false;
                base.OnResize(da);
            }
            /// <summary>
            /// The native buffers were created against this handle's device context, so they are
            /// released along with the handle.
            /// </summary>
            protected override void OnHandleDestroyed(EventArgs da)
            {
                this.ReleaseNativeBuffers();
                base.OnHandleDestroyed(da);
            }
            /// <summary>
            /// Frees the cached GDI bitmap: the object that was selected into the memory DC before
            /// the bitmap (bitmapHandle) is put back first, because GDI does not delete a bitmap
            /// while it is still selected into a DC; then the DC and the bitmap are deleted.
            /// </summary>
            private void ReleaseNativeBuffers()
            {
                isPainting = false;
                try
                {
                    if (!(hotKeyHandle == IntPtr.Zero))
                    {
                        if (!(bitmapHandle == IntPtr.Zero))
                        {
                            SelectObject(hotKeyHandle, bitmapHandle);
                        }
                        DeleteDC(hotKeyHandle);
                    }
                }
                catch
                {
                }
                try
                {
                    if (!(dcHandle == IntPtr.Zero))
                    {
                        DeleteObject(dcHandle);
                    }
                }
                catch
                {
                }
                // Zeroing the handles and the stored size makes TryBlitBuffer see no valid buffer
                // until it rebuilds one.
                bitmapHandle = (dcHandle = (hotKeyHandle = IntPtr.Zero));
                this.bufferWidth = (this.pendingValue = 0);
            }
            /// <summary>
            /// With db true, copies the current screen content of da into the memory buffer,
            /// creating or resizing the buffer first; with db false, copies the buffer onto da, but
            /// only when a buffer exists at exactly the current client size.
            /// </summary>
            private bool TryBlitBuffer(Graphics da, bool db)
            {
                try
                {
                    Size clientSize = base.ClientSize;
                    // A minimised or collapsed window has an empty client area, which cannot back
                    // a bitmap, so both directions fail.
                    if (clientSize.Width <= 0 || clientSize.Height <= 0)
                    {
                        return false;
                    }
                    if (!db && (hotKeyHandle == IntPtr.Zero || this.bufferWidth != clientSize.Width || this.pendingValue != clientSize.Height))
                    {
                        return false;
                    }
                    IntPtr hdc = da.GetHdc();
                    try
                    {
                        // Only the capture direction may rebuild the buffer; if the DC or bitmap
                        // cannot be created it returns false, leaving nothing half built.
                        if (db && (hotKeyHandle == IntPtr.Zero || this.bufferWidth != clientSize.Width || this.pendingValue != clientSize.Height))
                        {
                            this.ReleaseNativeBuffers();
                            hotKeyHandle = CreateCompatibleDC(hdc);
                            if (hotKeyHandle == IntPtr.Zero)
                            {
                                return false;
                            }
                            dcHandle = CreateCompatibleBitmap(hdc, clientSize.Width, clientSize.Height);
                            if (dcHandle == IntPtr.Zero)
                            {
                                this.ReleaseNativeBuffers();
                                return false;
                            }
                            bitmapHandle = SelectObject(hotKeyHandle, dcHandle);
                            this.bufferWidth = clientSize.Width;
                            this.pendingValue = clientSize.Height;
                        }
                        return db ? BitBlt(hotKeyHandle, 0, 0, clientSize.Width, clientSize.Height, hdc, 0, 0, RasterCopy) : BitBlt(hdc, 0, 0, clientSize.Width, clientSize.Height, hotKeyHandle, 0, 0, RasterCopy);
                    }
                    finally
                    {
                        // The HDC borrowed from the Graphics is always returned, since the
                        // Graphics cannot be used again until ReleaseHdc is called.
                        da.ReleaseHdc(hdc);
                    }
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// Draws the owner's overlay over the DOM, using the same title-bar shift and clip as
            /// PaintDom so overlay and DOM coordinates line up; the Graphics state is always
            /// restored, even when the owner throws.
            /// </summary>
            private void PaintOverlay(Graphics da)
            {
                int num = this.TitleBarOffset();
                GraphicsState state = da.Save();
                try
                {
                    if (num > 0)
                    {
                        Rectangle clientRectangle = ((Control)this).ClientRectangle;
                        da.TranslateTransform(0f, num);
                        da.SetClip(new Rectangle(0, 0, clientRectangle.Width, Math.Max(1, clientRectangle.Height - num)));
                    }
                    owner.DomWinDrawXh(da, this, row);
                }
                catch
                {
                }
                finally
                {
                    da.Restore(state);
                }
            }
            /// <summary>
            /// Chooses between two paths: the fast path blits the cached DOM bitmap and redraws
            /// only the overlay, the full path repaints everything and, when the overlay was
            /// requested, recaptures the bitmap.
            /// </summary>
            protected override void OnPaint(PaintEventArgs da)
            {
                // paintRequested is consumed on every paint, so the fast path serves only the one
                // paint that asked for it.
                bool flag = paintRequested;
                paintRequested = false;
                // The fast path needs all of these: not closing, a requested paint, no
                // invalidation since the last capture, a valid capture (isPainting), a row, a clip
                // covering the whole client, and the owner's approval for this window.
                bool flag2 = (!closing && flag && !invalidatedSinceBlit && isPainting && row != null && da.ClipRectangle.Contains(base.ClientRectangle) && owner.DomWinOverlayOk(this));
                if (flag2)
                {
                    if (this.TryBlitBuffer(da.Graphics, db: false))
                    {
                        // After a blit, the keys of the state now on screen are copied into the
                        // row and the last-owner fields before the overlay is drawn.
                        row.e = lastOwnerKey;
                        lastOwnerKeyBase = lastOwnerKey;
                        lastOwnerFlag = lastSnapValue;
                        lastOwnerLimit = lastSnapFlag;
                        lastOwnerX = owner.XhRaw;
                        this.PaintOverlay(da.Graphics);
                        hooks?.A(da.Graphics);
                        return;
                    }
                }
                // Everything after this point is a full repaint, which replaces the capture, so
                // the stale flag is cleared.
                invalidatedSinceBlit = false;
                // While closing, the window shows only a fixed background and the snapshot from
                // CaptureSnapshot, if there is one, and asks the owner for nothing.
                if (closing)
                {
                    try
                    {
                        da.Graphics.Clear(Color.FromArgb(20, Indicator18.OvQuickBtnSize, 34));
                        Bitmap bitmap = snapshotBitmap;
                        if ((object)bitmap != null)
                        {
                            da.Graphics.DrawImageUnscaled(bitmap, 0, 0);
                        }
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
                // recentActivity is true when input or a change arrived within the last 3 s
                // (30,000,000 ticks).
                long ticks = DateTime.UtcNow.Ticks;
                recentActivity = ticks - lastInputTicks < 30000000 || ticks - lastChangeTicks < 30000000;
                // overlayRequested is cleared before PaintDom so the code reached from it can set
                // it again for this frame; only then is the frame captured and the overlay drawn.
                overlayRequested = false;
                try
                {
                    this.PaintDom(da.Graphics);
                    if (overlayRequested)
                    {
                        // The capture is trusted only when this paint covered the whole client
                        // area; otherwise isPainting stays false and the next paint is a full
                        // repaint again.
                        isPainting = da.ClipRectangle.Contains(base.ClientRectangle) && this.TryBlitBuffer(da.Graphics, db: true);
                        this.PaintOverlay(da.Graphics);
                    }
                    else
                    {
                        isPainting = false;
                    }
                }
                catch (Exception ex)
                {
                    // A paint failure shows an error line with the exception type on the dark
                    // background instead of passing the exception on to the message loop.
                    try
                    {
                        da.Graphics.Clear(Color.FromArgb(20, Indicator18.OvQuickBtnSize, 34));
                        da.Graphics.DrawString(TextResources.ayC() + ex.GetType().Name, ((Control)this).Font, Brushes.OrangeRed, 8f, 8f);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Paints the DOM into da; when a title bar is drawn (offset above 0) the body is
            /// shifted down by that height and clipped below it, then the caption is drawn in the
            /// top strip after the transform is restored, so the caption is not shifted.
            /// </summary>
            private void PaintDom(Graphics da)
            {
                int num = this.TitleBarOffset();
                if (num > 0)
                {
                    Rectangle clientRectangle = ((Control)this).ClientRectangle;
                    // The body height is at least 1 so the owner never receives an empty rectangle
                    // when the window is shorter than the title bar.
                    Rectangle rectangle = new Rectangle(0, 0, clientRectangle.Width, Math.Max(1, clientRectangle.Height - num));
                    GraphicsState state = da.Save();
                    try
                    {
                        da.TranslateTransform(0f, num);
                        da.SetClip(rectangle);
                        owner.DomWinPaint(da, rectangle, this);
                    }
                    finally
                    {
                        da.Restore(state);
                    }
                    owner.DomWinPaintCaption(da, new Rectangle(0, 0, clientRectangle.Width, num), this);
                }
                else
                {
                    owner.DomWinPaint(da, ((Control)this).ClientRectangle, this);
                }
                hooks?.A(da);
            }
            /// <summary>
            /// Renders the current DOM into a premultiplied ARGB bitmap that OnPaint shows while
            /// closing, then records the handover time da; the time is set even when rendering
            /// fails or the window is minimised.
            /// </summary>
            internal void CaptureSnapshot(long da)
            {
                if (closing || base.IsDisposed)
                {
                    return;
                }
                try
                {
                    Size clientSize = base.ClientSize;
                    if (base.WindowState != FormWindowState.Minimized && clientSize.Width > 0 && clientSize.Height > 0)
                    {
                        Bitmap bitmap = new Bitmap(clientSize.Width, clientSize.Height, PixelFormat.Format32bppPArgb);
                        try
                        {
                            using (Graphics da2 = Graphics.FromImage(bitmap))
                            {
                                this.PaintDom(da2);
                            }
                            snapshotBitmap = bitmap;
                        }
                        catch
                        {
                            try
                            {
                                bitmap.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
                this.SetHandoverTicks(da);
            }
            /// <summary>
            /// Stores the handover time with a volatile write for other threads and switches the
            /// window into closing mode.
            /// </summary>
            internal void SetHandoverTicks(long da)
            {
                Volatile.Write(ref handoverTicks, da);
                closing = true;
            }
            /// <summary>
            /// Returns the time until which the closing view is kept; with handover time T, it is T
            /// + 60 s when the shared s_domWinHandoverTk lies between T - 1 s and T + 3 s,
            /// otherwise T + 3 s.
            /// </summary>
            private long ComputeHandoverDeadline()
            {
                long da = Volatile.Read(ref handoverTicks);
                long num = 30000000L;
                long num2 = Volatile.Read(ref s_domWinHandoverTk);
                if (num2 != 0L && num2 >= da - 10000000L && num2 <= da + num)
                {
                    return da + 600000000L;
                }
                return da + num;
            }
            /// <summary>
            /// Binds the window to a new owner indicator: hot keys are released, the revision
            /// markers are set to -1 and the tick check and render key are reset so the next paint
            /// rebuilds from the new owner, and the snapshot is dropped and closing cleared.
            /// </summary>
            internal void AttachHost(Indicator18 da)
            {
                if (base.IsDisposed || (object)da == null)
                {
                    return;
                }
                try
                {
                    this.ReleaseWindowEffects();
                    owner = da;
                    lastConfigRevision = -1;
                    lastMarkRevision = -1;
                    lastTickCheck = 0L;
                    levelCache.renderKey = -1L;
                    // The snapshot field is cleared before the bitmap is disposed, so a paint
                    // running in between cannot draw a bitmap that is already disposed.
                    Bitmap bitmap = snapshotBitmap;
                    snapshotBitmap = null;
                    closing = false;
                    try
                    {
                        bitmap?.Dispose();
                    }
                    catch
                    {
                    }
                    ((Control)this).Invalidate();
                }
                catch
                {
                }
            }
            /// <summary>
            /// closeRequested is set before Close so the flag is already in place when Close raises
            /// the form's closing events.
            /// </summary>
            internal void CloseOverlay()
            {
                closeRequested = true;
                try
                {
                    ((Form)this).Close();
                }
                catch
                {
                }
            }
            /// <summary>
            /// Returns a shared brush for the colour, keyed by its ARGB value; callers must not
            /// dispose it, and a brush fetched earlier may be disposed when the cache passes
            /// DOM_TAPE_N entries and is flushed all at once.
            /// </summary>
            internal SolidBrush GetSolidBrush(Color da)
            {
                int key = da.ToArgb();
                if (!brushCache.TryGetValue(key, out var value))
                {
                    if (brushCache.Count > DOM_TAPE_N)
                    {
                        foreach (SolidBrush value2 in brushCache.Values)
                        {
                            value2.Dispose();
                        }
                        brushCache.Clear();
                    }
                    value = new SolidBrush(da);
                    brushCache[key] = value;
                }
                return value;
            }
            /// <summary>
            /// Returns a shared pen keyed by (ARGB &lt;&lt; RP_VK_SHIFT) ^ (width × 100 &lt;&lt; 4)
            /// ^ dash style; a width of 1.5 adds 150 &lt;&lt; 4 = 2400 to the key, and more than
            /// 256 cached pens causes all of them to be disposed and cleared.
            /// </summary>
            internal Pen GetPen(Color da, float db, DashStyle dc = DashStyle.Solid)
            {
                long num = ((long)da.ToArgb() << RP_VK_SHIFT) ^ (long)Math.Round(db * 100.0) << 4 ^ (long)dc;
                if (!penCache.TryGetValue(num, out var value))
                {
                    if (penCache.Count > 256)
                    {
                        foreach (Pen value2 in penCache.Values)
                        {
                            value2.Dispose();
                        }
                        penCache.Clear();
                    }
                    value = new Pen(da, db)
                    {
                        DashStyle = dc
                    };
                    penCache[num] = value;
                }
                return value;
            }
            /// <summary>
            /// Returns a cached font with its size clamped to 4..48; the key puts the family choice
            /// da in bit 0, bold in bit 1 and size × 2 from bit 3 up, so 9.5 bold with da true
            /// gives 1 | 2 | (19 &lt;&lt; 3) = 155.
            /// </summary>
            internal Font GetFont(bool da, float db, bool dc)
            {
                if (db < 4f)
                {
                    db = 4f;
                }
                else if (db > 48f)
                {
                    db = 48f;
                }
                int num = (da ? 1 : 0) | (dc ? 2 : 0) | ((int)Math.Round((double)(db * 2f)) << 3);
                if (!fontCache.TryGetValue(num, out var value))
                {
                    value = new Font(da ? TextResources.bR() : TextResources.aD(), db, dc ? FontStyle.Bold : FontStyle.Regular);
                    fontCache[num] = value;
                }
                return value;
            }
            /// <summary>
            /// Returns the caption font, or null when its family is not installed, so callers must
            /// allow for null; the installed check runs once and its result, including a failure
            /// counted as not installed, is kept in captionFontInstalled.
            /// </summary>
            internal Font GetCaptionFont(float da)
            {
                if (!captionFontInstalled.HasValue)
                {
                    try
                    {
                        using InstalledFontCollection installedFontCollection = new InstalledFontCollection();
                        bool flag = false;
                        foreach (FontFamily fontFamily in installedFontCollection.Families)
                        {
                            if (fontFamily.Name == TextResources.ayc())
                            {
                                flag = true;
                                break;
                            }
                        }
                        captionFontInstalled = flag;
                    }
                    catch
                    {
                        captionFontInstalled = false;
                    }
                }
                if (!captionFontInstalled.GetValueOrDefault())
                {
                    return null;
                }
                if (da < 6f)
                {
                    da = 6f;
                }
                else if (da > 40f)
                {
                    da = 40f;
                }
                // Caption keys are negative, -(size × 2 + 1), so size 10 gives -21 and the
                // smallest, 6, gives -13; they cannot clash with GetFont keys, which start at 64
                // for size 4.
                int num = -((int)Math.Round((double)(da * 2f)) + 1);
                if (!fontCache.TryGetValue(num, out var value))
                {
                    value = new Font(TextResources.ayc(), da, FontStyle.Regular);
                    fontCache[num] = value;
                }
                return value;
            }
            /// <summary>
            /// Sums all open positions for the symbol named da into net size, gross P/L, P/L in
            /// ticks, a weighted average price and up to four distinct stop and target prices each;
            /// calls within 500 ms of the previous refresh return at once and keep the earlier
            /// values.
            /// </summary>
            internal void RefreshPositionStats(string da)
            {
                DateTime utcNow = DateTime.UtcNow;
                if ((utcNow - lastPositionRefresh).TotalMilliseconds < 500.0)
                {
                    return;
                }
                lastPositionRefresh = utcNow;
                double num = 0.0;
                bool dd = false;
                double num2 = 0.0;
                bool df = false;
                double num3 = 0.0;
                double num4 = 0.0;
                double num5 = 0.0;
                bool dj = false;
                int num6 = 0;
                stopPrices.Clear();
                targetPrices.Clear();
                try
                {
                    Position[] positions = Core.Instance.Positions;
                    if (positions != null)
                    {
                        foreach (Position position in positions)
                        {
                            if ((object)position == null)
                            {
                                continue;
                            }
                            string text = null;
                            try
                            {
                                text = position.Symbol?.Name;
                            }
                            catch
                            {
                            }
                            // Positions match only on the exact ordinal symbol name; a position
                            // whose symbol getter throws gets a null name and matches only a null
                            // da.
                            if (!string.Equals(text, da, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            double num7 = 0.0;
                            try
                            {
                                num7 = position.Quantity;
                            }
                            catch
                            {
                            }
                            // A position whose side cannot be read counts as a buy.
                            bool flag = true;
                            try
                            {
                                flag = position.Side == Side.Buy;
                            }
                            catch
                            {
                            }
                            num += (flag ? num7 : (0.0 - num7));
                            dd = true;
                            try
                            {
                                PnLItem grossPnL = position.GrossPnL;
                                if ((object)grossPnL != null)
                                {
                                    num2 += grossPnL.Value;
                                    df = true;
                                }
                            }
                            catch
                            {
                            }
                            // Bit 1 marks a buy and bit 2 a sell; when both sides are present (3)
                            // no average price is shown, because one average over mixed sides
                            // would not describe either.
                            num6 |= (flag ? 1 : 2);
                            try
                            {
                                double openPrice = position.OpenPrice;
                                if (openPrice > 0.0 && num7 > 0.0)
                                {
                                    // Average price is weighted by quantity: buys of 2 at 100 and
                                    // 1 at 103 give (200 + 103) / 3 = 101.
                                    num3 += openPrice * num7;
                                    num4 += num7;
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                num5 += position.GrossPnLTicks;
                                dj = true;
                            }
                            catch
                            {
                            }
                            try
                            {
                                Order stopLoss = position.StopLoss;
                                if ((object)stopLoss != null && stopPrices.Count < 4)
                                {
                                    double price = stopLoss.Price;
                                    if (price > 0.0 && !stopPrices.Contains(price))
                                    {
                                        stopPrices.Add(price);
                                    }
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                Order takeProfit = position.TakeProfit;
                                if ((object)takeProfit != null && targetPrices.Count < 4)
                                {
                                    double price2 = takeProfit.Price;
                                    if (price2 > 0.0 && !targetPrices.Contains(price2))
                                    {
                                        targetPrices.Add(price2);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Position data counts as present after a complete pass even when no position
                    // matched, giving a flat zero; only an exception from the outer block marks it
                    // missing.
                    dd = true;
                }
                catch
                {
                    dd = false;
                }
                netPosition = num;
                hasPositionData = dd;
                grossPnl = num2;
                hasGrossPnl = df;
                hasAveragePrice = (dd && num4 > 0.0 && num6 != 3);
                averagePrice = (hasAveragePrice ? (num3 / num4) : 0.0);
                pnlTicks = num5;
                hasPnlTicks = (dd && dj);
                // When the owner's setting asks for it, any change of net position of more than
                // 1e-9 since the last successful pass clears the recent-activity data; the very
                // first pass only records the baseline.
                if (dd && hasLastNetPosition && Math.Abs(num - lastNetPosition) > 1E-09 && owner.DomResetRecentOnPosition)
                {
                    owner.DomClearRecent();
                }
                if (dd)
                {
                    lastNetPosition = num;
                    hasLastNetPosition = true;
                }
            }
            /// <summary>
            /// Sizes the tooltip for the title and body parts of statusText, each wrapped at 340
            /// px: the height is the title height plus a 5 px gap and the body height, the width is
            /// the wider part capped at 340, and then the padding that DrawTooltip expects is
            /// added.
            /// </summary>
            private void MeasureTooltip(object s, PopupEventArgs da)
            {
                try
                {
                    (string, string) tuple = SplitTitle(statusText);
                    string item = tuple.Item1;
                    string item2 = tuple.Item2;
                    using Graphics graphics = this.CreateGraphics();
                    using Font font = this.CreateTitleFont(true);
                    using Font font2 = this.CreateTitleFont(false);
                    Size proposedSize = TextRenderer.MeasureText(graphics, item, font, new Size(340, 0), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    int num = proposedSize.Height;
                    int num2 = Math.Min(340, proposedSize.Width);
                    if (item2.Length > 0)
                    {
                        Size proposedSize2 = TextRenderer.MeasureText(graphics, item2, font2, new Size(340, 0), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                        num += 5 + proposedSize2.Height;
                        num2 = Math.Max(num2, Math.Min(340, proposedSize2.Width));
                    }
                    da.ToolTipSize = new Size(num2 + TG_TRAIL_N + 2, num + 14);
                }
                catch
                {
                }
            }
            /// <summary>
            /// Draws the tooltip with the colours from ResolveColors: fill, a 1 px border inside
            /// the bounds, then the title and the body 5 px below it, inside an inset of 9 px left
            /// and 7 px top that matches the padding added in MeasureTooltip.
            /// </summary>
            private void DrawTooltip(object s, DrawToolTipEventArgs da)
            {
                try
                {
                    (var value, var value2, var value3, var value4) = this.ResolveColors();
                    using (SolidBrush brush = new SolidBrush(value))
                    {
                        da.Graphics.FillRectangle(brush, da.Bounds);
                    }
                    using (Pen pen = new Pen(value2))
                    {
                        da.Graphics.DrawRectangle(pen, da.Bounds.X, da.Bounds.Y, da.Bounds.Width - 1, da.Bounds.Height - 1);
                    }
                    (string, string) tuple = SplitTitle(statusText);
                    string item = tuple.Item1;
                    string item2 = tuple.Item2;
                    using Font font = this.CreateTitleFont(true);
                    using Font font2 = this.CreateTitleFont(false);
                    Rectangle bounds = new Rectangle(da.Bounds.X + 9, da.Bounds.Y + 7, da.Bounds.Width - TG_TRAIL_N, da.Bounds.Height - 14);
                    Size proposedSize = TextRenderer.MeasureText(da.Graphics, item, font, new Size(bounds.Width, 0), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    TextRenderer.DrawText(da.Graphics, item, font, new Rectangle(bounds.X, bounds.Y, bounds.Width, proposedSize.Height), value3, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    if (item2.Length > 0)
                    {
                        // The body rectangle is at least 1 px high so a tall title cannot give
                        // DrawText a negative height.
                        TextRenderer.DrawText(da.Graphics, item2, font2, new Rectangle(bounds.X, bounds.Y + proposedSize.Height + 5, bounds.Width, Math.Max(1, bounds.Height - proposedSize.Height - 5)), value4, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    }
                }
                catch
                {
                }
            }
            /// <summary>
            /// Reads the owner's current snap-target setting on each call, so a change takes effect
            /// without rebuilding the window.
            /// </summary>
            private int GetSnapTargetCount()
            {
                return owner.DomWindowSnapTargets;
            }
        }
    }
}
