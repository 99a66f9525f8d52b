/*
 * Handles mouse input and menu building for a floating ladder window owned by the indicator.
 * Clicks are matched against hit rectangles stored in two lists: rowHitAreas holds toolbar buttons
 * with integer codes, and ladderHitAreas holds editable cells. A matching left click turns its
 * code into an owner command through DomWinApply, shows a status message and repaints. The context
 * menu is rebuilt on every opening, with check marks read from the owner's current flags and
 * actions bound to small command objects that carry an index. RefreshPalette recolors an already
 * built menu after a theme change, and RenderLabelBitmap draws one-character icons and caches
 * them.
 */
namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class DomWindowForm : System.Windows.Forms.Form
        {
            /// <summary>
            /// Calls the base handler first so attached handlers still run. Hit testing then uses
            /// the coordinates returned by AdjustMouseArgs, not the raw event coordinates, and any
            /// button other than left is ignored.
            /// </summary>
            protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs da)
            {
                base.OnMouseDoubleClick(da);
                da = this.AdjustMouseArgs(da);
                if (da.Button != System.Windows.Forms.MouseButtons.Left) return;
                // When the owner has no window config, the ladder scan is skipped, so dc stays -1,
                // which means no cell was hit.
                Indicator18.DomWindowConfig db = owner._domWinCfg;
                int dc = -1;
                if (db != null)
                {
                    // Scans linearly and stops at the first rectangle containing the point. If
                    // rectangles overlap, the earlier entry in ladderHitAreas wins.
                    for (int df = 0; df < ladderHitAreas.Count; df++)
                    {
                        var dh = ladderHitAreas[df];
                        if (dh.Item1.Contains(da.Location))
                        {
                            dc = df;
                            break;
                        }
                    }
                }
                // Reports a diagnostic record through ForwardSetting, built from the adjusted X
                // and Y, 0 or 1 for whether the config exists, and 0 or 1 for whether its j flag
                // is set. It then adds the hit-area count and the hit index, which is -1 on a
                // miss. When the list is non-empty it also appends the first and last rectangles;
                // when it is empty it appends a default text instead.
                ForwardSetting(Resources.TextResources.aXm() + da.X.ToString() + Resources.TextResources.aT() + da.Y.ToString() + Resources.TextResources.aXN() + (db == null ? 0 : 1).ToString() + Resources.TextResources.aXn() + ((db != null && db.j) ? 1 : 0).ToString() + Resources.TextResources.aXO() + ladderHitAreas.Count.ToString() + Resources.TextResources.aXo() + dc.ToString() + ((ladderHitAreas.Count > 0) ? (Resources.TextResources.aXP() + ladderHitAreas[0].Item1.ToString() + Resources.TextResources.aXp() + ladderHitAreas[ladderHitAreas.Count - 1].Item1.ToString()) : Resources.TextResources.DefaultSymbolName()));
                // With no config or j cleared, a status message is shown and the window repaints,
                // and the method returns without opening an editor, even if a cell was under the
                // cursor.
                if (db == null || !db.j)
                {
                    this.ShowStatus(Resources.TextResources.aXQ());
                    base.Invalidate();
                    return;
                }
                // A miss does nothing more. A hit opens the text editor with the area's second
                // item, positioned on that area's rectangle.
                if (dc >= 0) this.ShowTextEditor(ladderHitAreas[dc].Item2, ladderHitAreas[dc].Item1);
            }
            /// <summary>
            /// Handles single left clicks on toolbar areas. The first rectangle in rowHitAreas that
            /// contains the point handles the click. Every matched area ends with Invalidate and
            /// return, even for an unlisted code, so one click triggers at most one action.
            /// </summary>
            protected override void OnMouseClick(System.Windows.Forms.MouseEventArgs da)
            {
                base.OnMouseClick(da);
                da = this.AdjustMouseArgs(da);
                if (da.Button != System.Windows.Forms.MouseButtons.Left) return;
                for (int dc = 0; dc < rowHitAreas.Count; dc++)
                {
                    var de = rowHitAreas[dc];
                    if (!de.Item1.Contains(da.Location)) continue;
                    // The area's integer code picks the action. Several codes forward a different
                    // command number to DomWinApply; for example, code 2 sends 52 and code 3 sends
                    // 53.
                    switch (rowHitAreas[dc].Item2)
                    {
                        case 1:
                            this.RecenterWindow();
                            this.ShowStatus(Resources.TextResources.aXA());
                            break;
                        case 2:
                            owner.DomWinApply(52);
                            // The flag is read after DomWinApply runs, so the status text
                            // describes the new state. If auto-recenter is now on, the window also
                            // recenters at once.
                            this.ShowStatus(owner.DomWindowAutoRecenter ? Resources.TextResources.aXR() : Resources.TextResources.aXq());
                            if (owner.DomWindowAutoRecenter) this.RecenterWindow();
                            break;
                        case 3:
                            owner.DomWinApply(53);
                            this.ShowStatus(owner.DomWindowAlwaysOnTop ? Resources.TextResources.aXc() : Resources.TextResources.Pm());
                            break;
                        case 5:
                            owner.DomWinApply(62);
                            // Applies command 62 and then clears through DomClearDelOnly. An
                            // exception from the clear is ignored, and the status message is shown
                            // either way.
                            try { owner.DomClearDelOnly(); } catch { }
                            this.ShowStatus(Resources.TextResources.aXr());
                            break;
                        case 4:
                            // The context menu (code 4) and the side menu (code 8) are anchored at
                            // the bottom-right corner of their button. The view menu (code 6) is
                            // anchored at the bottom-left corner.
                            de = rowHitAreas[dc];
                            int dr = de.Item1.Right;
                            de = rowHitAreas[dc];
                            this.ShowContextMenu(new System.Drawing.Point(dr, de.Item1.Bottom));
                            break;
                        case 6:
                            de = rowHitAreas[dc];
                            int dt = de.Item1.Left;
                            de = rowHitAreas[dc];
                            this.ShowViewMenu(new System.Drawing.Point(dt, de.Item1.Bottom));
                            break;
                        case 7:
                            owner.DomWinApply(20);
                            this.ShowStatus(owner.DomTapePanel ? Resources.TextResources.aXs() : Resources.TextResources.aXS());
                            break;
                        case 8:
                            de = rowHitAreas[dc];
                            int dx = de.Item1.Right;
                            de = rowHitAreas[dc];
                            this.ShowSideMenu(new System.Drawing.Point(dx, de.Item1.Bottom));
                            break;
                        case 14:
                            owner.DomWinApply(99);
                            this.ShowStatus(owner.DomWindowFlowPanel ? Resources.TextResources.aXt() : Resources.TextResources.aXT());
                            break;
                        case 17:
                            owner.DomWinApply(162);
                            this.ShowStatus(owner.DomTapeDial ? Resources.TextResources.aXu() : Resources.TextResources.aXU());
                            break;
                        case 15:
                            owner.DomWinApply(116);
                            this.ShowStatus(owner.DomFlowEqOpen ? Resources.TextResources.aXv() : Resources.TextResources.aXV());
                            break;
                        // Unlike code 15, which applies command 116 unconditionally, this code
                        // applies it only while DomFlowEqOpen is true. It always shows the same
                        // status text.
                        case 116:
                            if (owner.DomFlowEqOpen) owner.DomWinApply(116);
                            this.ShowStatus(Resources.TextResources.aXV());
                            break;
                        case 9:
                            // Code 9 restores the highlight value kept in savedRowHighlight, and
                            // code 10 sets it to 0; the repaint below makes the change visible.
                            rowHighlight = savedRowHighlight;
                            break;
                        case 10:
                            rowHighlight = 0;
                            break;
                        case 11:
                            base.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                            break;
                        case 12:
                            // Only a Maximized window goes back to Normal. A Normal or Minimized
                            // window becomes Maximized.
                            base.WindowState = base.WindowState == System.Windows.Forms.FormWindowState.Maximized ? System.Windows.Forms.FormWindowState.Normal : System.Windows.Forms.FormWindowState.Maximized;
                            break;
                        case 13:
                            base.Close();
                            break;
                        // Code 16 takes no action; the click is consumed and only a repaint
                        // happens.
                        case 16:
                            break;
                        case 146:
                        case 147:
                            // Codes 146 and 147 are passed through unchanged as command numbers.
                            // The status shows rows per tick clamped to at least 1, so a stored 0
                            // is reported as 1.
                            owner.DomWinApply(rowHitAreas[dc].Item2);
                            this.ShowStatus(Resources.TextResources.aXW() + System.Math.Max(1, owner.DomLadderRowsPerTick).ToString());
                            break;
                    }
                    base.Invalidate();
                    return;
                }
            }
            /// <summary>
            /// Builds and shows the context menu at point da. The strip and its ItemClicked and
            /// Closing handlers are created only on the first call, so later calls do not attach
            /// the handlers twice. The items are cleared and rebuilt each time, so check marks
            /// always reflect current owner state. Everything runs inside a try: an exception
            /// before the final Show leaves the menu unshown without any error.
            /// </summary>
            private void ShowContextMenu(System.Drawing.Point da)
            {
                try
                {
                    if (contextMenu == null)
                    {
                        contextMenu = new System.Windows.Forms.ContextMenuStrip();
                        this.WireDropDownEvents(contextMenu);
                    }
                    contextMenu.Items.Clear();
                    // The same PaletteHolder is passed by ref to every Add helper below, so all
                    // items share the palette chosen from DomWindowTheme.
                    Indicator18.DomWindowForm.PaletteHolder db = default(Indicator18.DomWindowForm.PaletteHolder);
                    db.Palette = Indicator18.DomWinPalette(owner.DomWindowTheme);
                    contextMenu.Renderer = new Indicator18.DomWindowForm.TapeMenuRenderer(db.Palette);
                    contextMenu.BackColor = db.Palette.E;
                    contextMenu.ForeColor = db.Palette.b;
                    // The palette is stored and paletteReady is set so RefreshPalette can later
                    // recolor this menu. iconByItem is cleared because the items it was built for
                    // have just been removed.
                    palette = db.Palette;
                    paletteReady = true;
                    iconByItem.Clear();
                    this.AddMenuItem(contextMenu.Items, Resources.TextResources.aXw(), Resources.TextResources.xI(), Resources.TextResources.aXX(), new System.Action(this.RefreshMenuState), false, null, ref db);
                    this.AddMenuItem(contextMenu.Items, Resources.TextResources.aXx(), null, Resources.TextResources.aXY(), new System.Action(Indicator18.DomWindowForm.SharedActions.Instance.InvokeGlobalRecenter), false, null, ref db);
                    contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    // Each toggle takes a label, the current flag as its check state, and the
                    // command number to apply. Several numbers match the toolbar codes in
                    // OnMouseClick, such as 52 for auto-recenter.
                    this.AddToggleMenu(contextMenu.Items, Resources.TextResources.xK(), owner.DomWindowAutoRecenter, 52, null, null, ref db);
                    this.AddToggleMenu(contextMenu.Items, Resources.TextResources.aXy(), owner.DomWindowRecenterHold, 157, null, null, ref db);
                    this.AddToggleMenu(contextMenu.Items, Resources.TextResources.aXZ(), owner.DomWindowAlwaysOnTop, 53, Resources.TextResources.xx(), Resources.TextResources.Ct(), ref db);
                    this.AddToggleMenu(contextMenu.Items, Resources.TextResources.aXz(), owner.DomWindowCellNotes, 156, null, null, ref db);
                    contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    System.Windows.Forms.ToolStripMenuItem dc = this.AddDropDownMenu(Resources.TextResources.xP(), Resources.TextResources.xO(), ref db);
                    this.BuildColumnMenu(dc.DropDownItems, db.Palette);
                    System.Windows.Forms.ToolStripMenuItem dd = this.AddDropDownMenu(Resources.TextResources.axA(), Resources.TextResources.xr(), ref db);
                    System.Windows.Forms.ToolStripMenuItem de = this.AddSubMenu(dd.DropDownItems, Resources.TextResources.axa(), ref db);
                    // The submenu title shows the current rows-per-tick value, clamped to at least
                    // 1.
                    System.Windows.Forms.ToolStripMenuItem df = this.AddSubMenu(de.DropDownItems, Resources.TextResources.axB() + System.Math.Max(1, owner.DomLadderRowsPerTick).ToString() + Resources.TextResources.eI(), ref db);
                    // Each choice gets a StepCommandOne whose Offset is the array index, not the
                    // value, so the item for 5 carries Offset 3. An item is checked only when the
                    // clamped owner value equals its choice; a stored 3 checks none of them.
                    int[] dg = new int[]
                    {
                    1,
                    2,
                    4,
                    5,
                    10
                };
                    for (int dh = 0; dh < dg.Length; dh++)
                    {
                        Indicator18.DomWindowForm.StepCommandOne di = new Indicator18.DomWindowForm.StepCommandOne();
                        di.Window = this;
                        di.Offset = dh;
                        // The choice 1 uses its own label instead of the digit.
                        this.AddCheckedDropDownItem(df, dg[dh] == 1 ? Resources.TextResources.axb() : dg[dh].ToString(), System.Math.Max(1, owner.DomLadderRowsPerTick) == dg[dh], new System.Action(di.Apply), ref db);
                    }
                    de.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                    this.AddToggleMenu(de.DropDownItems, Resources.TextResources.axC(), owner.DomSessionOhlRow, 92, null, null, ref db);
                    this.AddToggleMenu(de.DropDownItems, Resources.TextResources.Xy(), owner.DomIceRow, 94, null, null, ref db);
                    this.AddToggleMenu(de.DropDownItems, Resources.TextResources.wk(), owner.DomQueueBoxes, 96, null, null, ref db);
                    this.AddToggleMenu(dd.DropDownItems, Resources.TextResources.wS(), owner.DomTapePanel, 20, null, null, ref db);
                    this.AddToggleMenu(dd.DropDownItems, Resources.TextResources.axc(), owner.DomTapeDial, 162, null, null, ref db);
                    this.AddToggleMenu(dd.DropDownItems, Resources.TextResources.axD(), owner.DomPowerMeter, 21, null, null, ref db);
                    System.Windows.Forms.ToolStripMenuItem dn = this.AddSubMenu(dd.DropDownItems, Resources.TextResources.axd(), ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axE(), owner.DomWindowFlowPanel, 99, null, null, ref db);
                    dn.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axe(), owner.DomFlowTradeMarkers, 104, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axF(), owner.DomFlowLastLine, 105, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axf(), owner.DomFlowBboLines, 145, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axG(), owner.DomFlowHeatBichrome, 106, null, null, ref db);
                    // Three toggles here show a derived check: heat style equal to 0, heat color
                    // mode equal to 1, and a flow width of 0 pixels.
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axg(), owner.DomFlowHeatStyle == 0, 149, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axH(), owner.DomFlowHeatColorMode == 1, 158, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axh(), owner.DomFlowVolumeBars, 159, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axI(), owner.DomFlowDotSplit, 154, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axi(), owner.DomFlowDotGroup, 155, null, null, ref db);
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axJ(), owner.DomWindowFlowWidthPx == 0, 150, null, null, ref db);
                    dn.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                    System.Windows.Forms.ToolStripMenuItem dv = this.AddSubMenu(dn.DropDownItems, Resources.TextResources.axj(), ref db);
                    // Minute choices 1, 3, 5 and 10 follow the same pattern: a StepCommandTwo
                    // carries the index, and an item is checked when DomWindowFlowMinutes equals
                    // its value.
                    int[] dw = new int[]
                    {
                    1,
                    3,
                    5,
                    10
                    };
                    for (int dx = 0; dx < dw.Length; dx++)
                    {
                        Indicator18.DomWindowForm.StepCommandTwo dy = new Indicator18.DomWindowForm.StepCommandTwo();
                        dy.Window = this;
                        dy.Offset = dx;
                        this.AddCheckedDropDownItem(dv, dw[dx].ToString() + Resources.TextResources.vJ(), owner.DomWindowFlowMinutes == dw[dx], new System.Action(dy.Apply), ref db);
                    }
                    // These two flags decide which heat submenus appear. Color mode 1 replaces the
                    // lower-bound submenu with an info line, and the scale submenu appears only
                    // when neither flag is set.
                    bool dx2 = owner.DomFlowHeatStyle == 0;
                    bool dy2 = owner.DomFlowHeatColorMode == 1;
                    if (dy2)
                    {
                        // A disabled, display-only line showing the fixed minimum clamped to at
                        // least 0 and the maximum clamped to at least 1. For example, a stored min
                        // of -5 and max of 0 display as 0 and 1.
                        dn.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(Resources.TextResources.axK() + System.Math.Max(0, owner.DomFlowHeatFixedMin).ToString() + Resources.TextResources.axk() + System.Math.Max(1, owner.DomFlowHeatFixedMax).ToString() + Resources.TextResources.axL())
                        {
                            Enabled = false
                        });
                    }
                    else
                    {
                        // The submenu title and each item's suffix change with dx2, so the same
                        // percentages are labeled differently when the heat style is 0.
                        System.Windows.Forms.ToolStripMenuItem ed = this.AddSubMenu(dn.DropDownItems, dx2 ? Resources.TextResources.axM() : Resources.TextResources.axl(), ref db);
                        // The percentages include two named constants. Each item's
                        // StepCommandThree carries its index, and the 0 entry gets its own label
                        // instead of a number.
                        int[] ee = new int[]
                        {
                        0,
                        10,
                        20,
                        Indicator18.LifecycleLookback,
                        Indicator18.SwingLegLookback
                        };
                        for (int ef = 0; ef < ee.Length; ef++)
                        {
                            Indicator18.DomWindowForm.StepCommandThree eg = new Indicator18.DomWindowForm.StepCommandThree();
                            eg.Window = this;
                            eg.Offset = ef;
                            this.AddCheckedDropDownItem(ed, ee[ef] == 0 ? Resources.TextResources.aDE() : ee[ef].ToString() + (dx2 ? Resources.TextResources.axN() : Resources.TextResources.axm()), owner.DomFlowHeatLowerPct == ee[ef], new System.Action(eg.Apply), ref db);
                        }
                    }
                    // The scale choices are checked for DomFlowHeatScale equal to 0 or 1. Any
                    // other stored value leaves both items unchecked.
                    if (!dx2 && !dy2)
                    {
                        System.Windows.Forms.ToolStripMenuItem ej = this.AddSubMenu(dn.DropDownItems, Resources.TextResources.axn(), ref db);
                        this.AddCheckedDropDownItem(ej, Resources.TextResources.axO(), owner.DomFlowHeatScale == 0, new System.Action(this.OnMenuItemOne), ref db);
                        this.AddCheckedDropDownItem(ej, Resources.TextResources.axo(), owner.DomFlowHeatScale == 1, new System.Action(this.OnMenuItemTwo), ref db);
                    }
                    dn.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                    this.AddToggleMenu(dn.DropDownItems, Resources.TextResources.axP(), owner.DomFlowEqOpen, 116, null, null, ref db);
                    System.Windows.Forms.ToolStripMenuItem ek = this.AddSubMenu(dd.DropDownItems, Resources.TextResources.aLK(), ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axp(), owner.DomWindowPrevCenterLine, 54, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axQ(), owner.DomWindowTheoLine, 55, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axq(), owner.DomWindowNetPosition, 88, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axR(), owner.DomPosPnlTicks, 134, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axr(), owner.DomSessionVwapLine, 144, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axS(), owner.DomChartCrosshairLink, 148, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axs(), owner.DomPosAvgLine, 131, null, null, ref db);
                    this.AddToggleMenu(ek.DropDownItems, Resources.TextResources.axT(), owner.DomPosSlTpLines, 132, null, null, ref db);
                    System.Windows.Forms.ToolStripMenuItem el = this.AddSubMenu(dd.DropDownItems, Resources.TextResources.axt(), ref db);
                    System.Windows.Forms.ToolStripMenuItem em = this.AddSubMenu(el.DropDownItems, Resources.TextResources.aDa(), ref db);
                    // Row heights in pixels, two of them given by named constants. StepCommandFour
                    // carries the index, and an item is checked when DomWindowRowHeightPx equals
                    // its value.
                    int[] en = new int[]
                    {
                14,
                Indicator18.RP_VK_SHIFT,
                Indicator18.TG_TRAIL_N,
                20,
                24
                    };
                    for (int eo = 0; eo < en.Length; eo++)
                    {
                        Indicator18.DomWindowForm.StepCommandFour ep = new Indicator18.DomWindowForm.StepCommandFour();
                        ep.Window = this;
                        ep.Offset = eo;
                        this.AddCheckedDropDownItem(em, en[eo].ToString() + Resources.TextResources.axU(), owner.DomWindowRowHeightPx == en[eo], new System.Action(ep.Apply), ref db);
                    }
                    System.Windows.Forms.ToolStripMenuItem eq = this.AddSubMenu(el.DropDownItems, Resources.TextResources.axu(), ref db);
                    // Font sizes in points, the last given by a named constant. StepCommandFive
                    // carries the index, and an item is checked when DomWindowFontPt equals its
                    // value.
                    int[] er = new int[]
                    {
                8,
                9,
                10,
                11,
                Indicator18.DomSvaDiskCap
                    };
                    for (int es = 0; es < er.Length; es++)
                    {
                        Indicator18.DomWindowForm.StepCommandFive et = new Indicator18.DomWindowForm.StepCommandFive();
                        et.Window = this;
                        et.Offset = es;
                        this.AddCheckedDropDownItem(eq, er[es].ToString() + Resources.TextResources.axV(), owner.DomWindowFontPt == er[es], new System.Action(et.Apply), ref db);
                    }
                    System.Windows.Forms.ToolStripMenuItem eu = this.AddSubMenu(el.DropDownItems, Resources.TextResources.axv(), ref db);
                    // Recenter distances, checked when DomWindowRecenterTicks matches.
                    // StepCommandSix carries the index.
                    int[] ev = new int[]
                    {
                10,
                20,
                Indicator18.SwingLegLookback,
                80
                    };
                    for (int ew = 0; ew < ev.Length; ew++)
                    {
                        Indicator18.DomWindowForm.StepCommandSix ex = new Indicator18.DomWindowForm.StepCommandSix();
                        ex.Window = this;
                        ex.Offset = ew;
                        this.AddCheckedDropDownItem(eu, ev[ew].ToString() + Resources.TextResources.axW(), owner.DomWindowRecenterTicks == ev[ew], new System.Action(ex.Apply), ref db);
                    }
                    System.Windows.Forms.ToolStripMenuItem de2 = this.AddDropDownMenu(Resources.TextResources.axw(), Resources.TextResources.axX(), ref db);
                    // Seven theme names whose array index is the theme number. ThemeCycler
                    // receives that index as TargetTheme, and the item is checked when
                    // DomWindowTheme equals the index.
                    string[] df2 = new string[]
                    {
                Resources.TextResources.Dc(),
                Resources.TextResources.DD(),
                Resources.TextResources.BrandedAppId(),
                Resources.TextResources.DE(),
                Resources.TextResources.aMe(),
                Resources.TextResources.axx(),
                Resources.TextResources.axY()
                    };
                    for (int dg2 = 0; dg2 < df2.Length; dg2++)
                    {
                        Indicator18.DomWindowForm.ThemeCycler dh3 = new Indicator18.DomWindowForm.ThemeCycler();
                        dh3.Window = this;
                        dh3.TargetTheme = dg2;
                        this.AddCheckedDropDownItem(de2, df2[dg2], owner.DomWindowTheme == dg2, new System.Action(dh3.CycleTheme), ref db);
                    }
                    System.Windows.Forms.ToolStripMenuItem dg3 = this.AddDropDownMenu(Resources.TextResources.axy(), Resources.TextResources.axZ(), ref db);
                    // Three snap-target choices numbered 0 to 2 by position. The item is checked
                    // when DomWindowSnapTargets equals that position.
                    string[] dh2 = new string[]
                    {
                Resources.TextResources.aDE(),
                Resources.TextResources.axz(),
                Resources.TextResources.aYA()
                    };
                    for (int dh = 0; dh < dh2.Length; dh++)
                    {
                        Indicator18.DomWindowForm.SnapTargetCycler di2 = new Indicator18.DomWindowForm.SnapTargetCycler();
                        di2.Window = this;
                        di2.TargetCount = dh;
                        this.AddCheckedDropDownItem(dg3, dh2[dh], owner.DomWindowSnapTargets == dh, new System.Action(di2.CycleSnapTargets), ref db);
                    }
                    contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    System.Windows.Forms.ToolStripMenuItem ei = this.AddDropDownMenu(Resources.TextResources.wn(), Resources.TextResources.aYa(), ref db);
                    this.AddMenuItem(ei.DropDownItems, Resources.TextResources.aYB(), null, null, new System.Action(Indicator18.DomWindowForm.SharedActions.Instance.OpenHelpLink), false, null, ref db);
                    this.AddMenuItem(ei.DropDownItems, Resources.TextResources.aYb(), null, null, new System.Action(this.OnMenuCloseRequested), false, null, ref db);
                    this.AddMenuItem(ei.DropDownItems, Resources.TextResources.aYC(), null, null, new System.Action(this.OnMenuReset), false, null, ref db);
                    // Added with no action and then disabled, so this entry only displays its
                    // label.
                    System.Windows.Forms.ToolStripMenuItem ej2 = this.AddMenuItem(ei.DropDownItems, Resources.TextResources.aYc(), null, null, null, false, null, ref db);
                    ej2.Enabled = false;
                    System.Windows.Forms.ToolStripMenuItem ek2 = this.AddDropDownMenu(Resources.TextResources.aHD(), Resources.TextResources.xL(), ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.wL(), null, null, new System.Action(this.OnThemeMenuItem), false, null, ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.aYD(), null, null, new System.Action(this.OnLayoutMenuItem), false, null, ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.aYd(), null, null, new System.Action(this.OnLayoutMenuItemAlt), false, null, ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.aYE(), null, null, new System.Action(this.OnSizeMenuItem), false, null, ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.aYe(), null, null, new System.Action(this.OnSizeMenuItemAlt), false, null, ref db);
                    this.AddMenuItem(ek2.DropDownItems, Resources.TextResources.adb(), null, null, new System.Action(this.OnDensityMenuItem), false, null, ref db);
                    ek2.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                    this.AddToggleMenu(ek2.DropDownItems, Resources.TextResources.aYF(), owner.DomResetRecentOnRecenter, 72, null, null, ref db);
                    contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    this.AddMenuItem(contextMenu.Items, Resources.TextResources.aYf(), Resources.TextResources.xT(), null, new System.Action(this.OnDensityMenuItemAlt), false, null, ref db);
                    // Rearranges the top-level items to follow this label sequence. The same
                    // resource entry appears at three positions in the list.
                    ReorderMenuItems(contextMenu.Items, new string[]
                    {
                Resources.TextResources.xP(),
                Resources.TextResources.aYG(),
                Resources.TextResources.v(),
                Resources.TextResources.aXw(),
                Resources.TextResources.aXx(),
                Resources.TextResources.xK(),
                Resources.TextResources.aXy(),
                Resources.TextResources.v(),
                Resources.TextResources.wn(),
                Resources.TextResources.aHD(),
                Resources.TextResources.v(),
                Resources.TextResources.axw(),
                Resources.TextResources.axy(),
                Resources.TextResources.aXZ(),
                Resources.TextResources.aYg(),
                Resources.TextResources.aXz(),
                Resources.TextResources.v(),
                Resources.TextResources.aYH()
                    });
                    // A click in the right half of the window makes every nested submenu open
                    // leftward and the menu drop below-left. For example, with a width of 400, X =
                    // 250 opens left; X = 200 is not greater than 200, so it opens right.
                    SetDropDirections(contextMenu.Items, da.X > base.Width / 2);
                    // The vertical position is shifted by TitleBarOffset before the menu is shown.
                    contextMenu.Show(this, new System.Drawing.Point(da.X, da.Y + this.TitleBarOffset()), da.X > base.Width / 2 ? System.Windows.Forms.ToolStripDropDownDirection.BelowLeft : System.Windows.Forms.ToolStripDropDownDirection.BelowRight);
                }
                catch { }
            }
            /// <summary>
            /// Recursively sets the open direction on every menu item that has children. Leaf items
            /// and separators are left unchanged.
            /// </summary>
            private static void SetDropDirections(System.Windows.Forms.ToolStripItemCollection da, bool db)
            {
                System.Windows.Forms.ToolStripDropDownDirection dc = db ? System.Windows.Forms.ToolStripDropDownDirection.Left : System.Windows.Forms.ToolStripDropDownDirection.Right;
                foreach (System.Windows.Forms.ToolStripItem df in da)
                {
                    System.Windows.Forms.ToolStripMenuItem df2 = df as System.Windows.Forms.ToolStripMenuItem;
                    if (df2 == null || df2.DropDownItems.Count == 0) continue;
                    df2.DropDownDirection = dc;
                    Indicator18.DomWindowForm.SetDropDirections(df2.DropDownItems, db);
                }
            }
            /// <summary>
            /// Attaches ItemClicked and Closing to a drop-down. ShowContextMenu calls it only when
            /// the strip is first created, so each handler is attached once.
            /// </summary>
            private void WireDropDownEvents(System.Windows.Forms.ToolStripDropDown da)
            {
                da.ItemClicked += this.OnMenuItemClicked;
                da.Closing += this.OnDropDownClosing;
            }
            /// <summary>
            /// Recolors the built context menu after a theme change. It returns early until
            /// ShowContextMenu has set paletteReady, and exceptions are ignored.
            /// </summary>
            private void RefreshPalette()
            {
                Indicator18.DomWindowForm.RendererState da = default(Indicator18.DomWindowForm.RendererState);
                try
                {
                    if (contextMenu == null || !paletteReady) return;
                    // The old palette is captured before the field is overwritten, because the
                    // color mapping below needs both the old and the new palettes.
                    Indicator18.Palette db = palette;
                    da.Palette = Indicator18.DomWinPalette(owner.DomWindowTheme);
                    palette = da.Palette;
                    da.Renderer = new Indicator18.DomWindowForm.TapeMenuRenderer(da.Palette);
                    // Source and target arrays list the same nine palette fields in the same
                    // order. Index i therefore maps an old color to its replacement when
                    // ApplyThemeToStrip walks the strip starting at depth 0.
                    da.SourceColors = new System.Drawing.Color[]
                    {
                    db.b, db.C, db.c, db.d, db.D, db.E, db.a, db.A, db.B
                    };
                    da.TargetColors = new System.Drawing.Color[]
                    {
                    da.Palette.b, da.Palette.C, da.Palette.c, da.Palette.d, da.Palette.D, da.Palette.E, da.Palette.a, da.Palette.A, da.Palette.B
                    };
                    contextMenu.ForeColor = da.Palette.b;
                    this.ApplyThemeToStrip(contextMenu, 0, ref da);
                }
                catch { }
            }
            /// <summary>
            /// Returns a small bitmap of the text da drawn in color db, or null when the caption
            /// font is missing, the text is empty, or drawing throws.
            /// </summary>
            private System.Drawing.Image RenderLabelBitmap(string da, System.Drawing.Color db)
            {
                try
                {
                    System.Drawing.Font dc = this.GetCaptionFont(10f);
                    if (dc == null || string.IsNullOrEmpty(da)) return null;
                    // The cache key puts the first character in the upper 32 bits and the color's
                    // ARGB in the lower 32. For example, 'A' (0x41) with opaque red 0xFFFF0000
                    // gives 0x41FFFF0000.
                    long dd = ((long)da[0] << 32) ^ (uint)db.ToArgb();
                    System.Drawing.Bitmap de;
                    // A cached bitmap is returned as the same instance on every call, shared by
                    // every caller with that key.
                    if (bitmapCache.TryGetValue(dd, out de)) return de;
                    // The bitmap is square, RP_VK_SHIFT pixels on each side. The text is drawn
                    // centered in a 16 by 16 rectangle shifted down by 1 pixel.
                    de = new System.Drawing.Bitmap(Indicator18.RP_VK_SHIFT, Indicator18.RP_VK_SHIFT);
                    using (System.Drawing.Graphics di = System.Drawing.Graphics.FromImage(de))
                    {
                        using (System.Drawing.SolidBrush dj = new System.Drawing.SolidBrush(db))
                        {
                            System.Drawing.StringFormat dm = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center }
                            ;
                            using (System.Drawing.StringFormat dk = dm)
                            {
                                di.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                                di.DrawString(da, dc, dj, new System.Drawing.RectangleF(0f, 1f, 16f, 16f), dk);
                            }
                        }
                    }
                    // The new bitmap is stored only after drawing succeeds, so a failed draw
                    // caches nothing.
                    bitmapCache[dd] = de;
                    return de;
                }
                catch { return null; }
            }
        }
    }
}
