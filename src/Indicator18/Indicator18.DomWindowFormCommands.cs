/*
 * Drives a nested Windows Forms DOM window and its menus, with some data holders of the enclosing
 * indicator. A poll-timer handler decides each tick whether to repaint, close after a handover
 * deadline, release pending window effects or reapply the title, based on the owner's state. Menu
 * helpers build items whose clicks run through small handler objects that catch exceptions, send a
 * numeric command to owner.DomWinApply and then invalidate the window. A custom renderer and color
 * table paint menus from the window palette, and ApplyThemeToStrip re-themes existing strips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using static System.Math;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    // Order Flow Vane — real-time Level-2 Depth-of-Market indicator.
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class DomWindowForm : Form{

            /// <summary>
            /// Looked up on every call from the owner's current theme, so a theme change shows up
            /// on the next paint without any cached color.
            /// </summary>
            private Color GetBackgroundColor()=>Indicator18.DomWinPalette(owner.DomWindowTheme).D;
            /// <summary>
            /// The whole body sits in a catch-all, so a failure in one tick never escapes the
            /// timer. While closing, nothing but the handover deadline check runs.
            /// </summary>
            void OnPollTick(object s,EventArgs da){
                try{
                    if(closing){
                        if(DateTime.UtcNow.Ticks>ComputeHandoverDeadline()){closeRequested=true;try{Close();}catch{}}
                        return;
                    }
                    long tk=DateTime.UtcNow.Ticks;
                    // st is true if the owner's XhRaw differs from lastOwnerX or either key/flag
                    // pair is unequal. It is also true if lastSnapFlag differs from lastOwnerLimit
                    // while lastSnapValue is at least minRecenterWidth.
                    bool st=!(owner.XhRaw==lastOwnerX&&lastOwnerKey==lastOwnerKeyBase&&lastSnapValue==lastOwnerFlag)||(lastSnapFlag!=lastOwnerLimit&&lastSnapValue>=minRecenterWidth);
                    // This method never updates lastOwnerX, so lastChangeTicks keeps moving
                    // forward on each tick until lastOwnerX is set to match XhRaw.
                    if(owner.XhRaw!=lastOwnerX)lastChangeTicks=tk;
                    // Repaint after 250 ms, on a settings change, on new DOM data, at the refresh deadline or on a new mark revision.
                    bool tick=!(tk-lastTickCheck<2500000L&&owner._domWinCfgRev==lastConfigRevision&&!owner.DomWinHasNewData()&&(lastRefreshDeadline==0||tk<lastRefreshDeadline)&&System.Threading.Volatile.Read(ref owner._domMarkRev)==lastMarkRevision)||forceRedraw;
                    // Runs whether or not a repaint is due, once the pending action's deadline has
                    // passed.
                    if(pendingAction&&tk>pendingActionDeadline)ReleaseWindowEffects();
                    if(customTitle!=owner.DomWindowCustomTitle)ApplyCustomTitle(false);
                    if(tick)Invalidate();
                    else if(st){
                        // During a paint the request is also recorded in paintRequested.
                        // inForcedPaint is true only for the length of the Invalidate call, and
                        // the finally clause resets it even if Invalidate throws.
                        if(isPainting){paintRequested=true;inForcedPaint=true;try{Invalidate();}finally{inForcedPaint=false;}}
                        else Invalidate();
                    }
                }catch{}
            }
            /// <summary>
            /// Enter commits the numeric editor's value and Escape cancels it. SuppressKeyPress
            /// stops the key from also raising KeyPress on the focused control.
            /// </summary>
            void OnFormKeyDown(object s,KeyEventArgs da){
                if(da.KeyCode==Keys.Enter){CommitNumericEditor(true);da.Handled=true;da.SuppressKeyPress=true;}
                else if(da.KeyCode==Keys.Escape){CommitNumericEditor(false);da.Handled=true;da.SuppressKeyPress=true;}
            }

            /// <summary>
            /// Showing the filter box commits any numeric edit in progress, so the two editors are
            /// not left open at once.
            /// </summary>
            void OnFilterVisibleChanged(object s,EventArgs da){if(filterBox.Visible)CommitNumericEditor(true);}
            /// <summary>
            /// Same Enter/Escape handling as the form, but for the text editor.
            /// </summary>
            void OnFilterKeyDown(object s,KeyEventArgs da){
                if(da.KeyCode==Keys.Enter){CommitTextEditor(true);da.Handled=true;da.SuppressKeyPress=true;}
                else if(da.KeyCode==Keys.Escape){CommitTextEditor(false);da.Handled=true;da.SuppressKeyPress=true;}
            }
            /// <summary>
            /// Showing the command box commits any text edit in progress.
            /// </summary>
            void OnSearchVisibleChanged(object s,EventArgs da){if(commandBox.Visible)CommitTextEditor(true);}
            // Command item; items that keep the menu open carry TextResources.ayD() as tag.
            ToolStripMenuItem AddMenuItem(ToolStripItemCollection dc,string df,string dd,string de,System.Action dg,[Optional,DefaultParameterValue(false)]bool dh,
                [Optional]bool? di,ref PaletteHolder dj){var dk=new ClickInvoker{Window=this,Callback=dg};var dm=new ToolStripMenuItem(df){ForeColor=dj.Palette.b,Tag=dh?TextResources.ayD():null};var dn=dm;
                // An icon label is rendered to a bitmap in palette color C and remembered in
                // iconByItem, so ApplyThemeToStrip can re-render it in a new palette later.
                if(!string.IsNullOrEmpty(de))dn.ShortcutKeyDisplayString=de;if(dd!=null){dn.Image=RenderLabelBitmap(dd,dj.Palette.C);iconByItem[dn]=dd;}
                // A null check state leaves the item's Checked at its default.
                if(di.HasValue)dn.Checked=di.Value;
                // Items without a callback get no Click handler; they serve as drop-down parents.
                if(dk.Callback!=null)dn.Click+=dk.OnInvokeClick;dc.Add(dn);return dn;}
            /// <summary>
            /// The toggle item is created before its ToggleItemAction can hold it, so Item is
            /// filled in after AddMenuItem returns. The item is tagged to keep the menu open, and
            /// Apply flips the check locally after sending the command rather than reading state
            /// back from the owner.
            /// </summary>
            void AddToggleMenu(ToolStripItemCollection dc,string df,bool dd,int de,[Optional,DefaultParameterValue(null)]string dg,
                [Optional,DefaultParameterValue(null)]string dh,ref PaletteHolder di){var dj=new ToggleItemAction{Window=this,Command=de,Item=null};dj.Item=AddMenuItem(dc,df,dg,dh,dj.Apply,true,dd,ref di);}
            /// <summary>
            /// Adds a top-level item to the context menu whose drop-down shares the menu's renderer
            /// and background E before its events are wired.
            /// </summary>
            private ToolStripMenuItem AddDropDownMenu(string da,string db,ref PaletteHolder dc){ToolStripMenuItem dd = AddMenuItem(contextMenu.Items,da,db,null,null,false,null,ref dc);dd.DropDown.BackColor=dc.Palette.E;dd.DropDown.Renderer=contextMenu.Renderer;WireDropDownEvents(dd.DropDown);return dd;}
            // One-of-several radio item: selects itself within its group and clears every sibling's check.
            void AddCheckedDropDownItem(ToolStripMenuItem dc,string dd,bool de,System.Action df,ref PaletteHolder dg){var dh=new CheckSyncHandler{Action=df,Parent=dc,Item=null};
                // If the action throws, SyncCheckedItems stops before the loop and ClickInvoker
                // swallows the exception, so the group's checks stay unchanged.
                dh.Item=AddMenuItem(dh.Parent.DropDownItems,dd,null,null,dh.SyncCheckedItems,true,de,ref dg);}
            void RefreshMenuState(){RecenterWindow();ShowStatus(TextResources.aXA());}
            /// <summary>
            /// Same as AddDropDownMenu but adds to any item collection, which allows nested
            /// submenus.
            /// </summary>
            private ToolStripMenuItem AddSubMenu(ToolStripItemCollection da,string db,ref PaletteHolder dc){ToolStripMenuItem dd = AddMenuItem(da,db,null,null,null,false,null,ref dc);dd.DropDown.BackColor=dc.Palette.E;dd.DropDown.Renderer=contextMenu.Renderer;WireDropDownEvents(dd.DropDown);return dd;}
            /// <summary>
            /// Most handlers below forward a fixed command number to owner.DomWinApply, some
            /// followed by a status message. OnMenuCloseRequested calls ImportPageFile and
            /// OnMenuReset calls ClearPage instead.
            /// </summary>
            void OnMenuItemOne()=>owner.DomWinApply(112);
            void OnMenuItemTwo()=>owner.DomWinApply(113);
            void OnMenuCloseRequested()=>ImportPageFile();
            void OnMenuReset()=>ClearPage();
            void OnThemeMenuItem(){owner.DomWinApply(62);ShowStatus(TextResources.ayd());}
            void OnLayoutMenuItem(){owner.DomWinApply(135);ShowStatus(TextResources.ayE());}
            void OnLayoutMenuItemAlt(){owner.DomWinApply(136);ShowStatus(TextResources.aye());}
            void OnSizeMenuItem(){owner.DomWinApply(63);ShowStatus(TextResources.ayF());}
            void OnSizeMenuItemAlt(){owner.DomWinApply(64);ShowStatus(TextResources.ayf());}
            void OnDensityMenuItem(){owner.DomWinApply(65);ShowStatus(TextResources.ayG());}
            void OnDensityMenuItemAlt()=>owner.DomWinApply(50);
            void OnMenuItemClicked(object s3,ToolStripItemClickedEventArgs da){
                // A click time is stored only for items tagged with TextResources.ayD(). Any other
                // click stores 0, which disables the keep-open check in OnDropDownClosing.
                lastCloseClickTicks=da.ClickedItem!=null&&da.ClickedItem.Tag as string==TextResources.ayD()?DateTime.UtcNow.Ticks:0L;}
            // Keep the menu open right after a click on an item that is meant to stay open.
            void OnDropDownClosing(object s3,ToolStripDropDownClosingEventArgs da){
                // 4,000,000 ticks is 400 ms. A close caused by a tagged click at T is cancelled at
                // T+0.1 s but allowed at T+0.5 s, and closes for any other reason are never
                // cancelled.
                if(da.CloseReason==ToolStripDropDownCloseReason.ItemClicked&&lastCloseClickTicks!=0L&&DateTime.UtcNow.Ticks-lastCloseClickTicks<4000000L)da.Cancel=true;}
            /// <summary>
            /// Linear search by ARGB value where the first match wins and unmatched colors pass
            /// through unchanged. TargetColors must be at least as long as SourceColors.
            /// </summary>
            private static Color MapColorToTheme(Color da,ref RendererState db){int dd=da.ToArgb();
                for(int de=0;de<db.SourceColors.Length;de++)if(db.SourceColors[de].ToArgb()==dd)return db.TargetColors[de];return da;}
            /// <summary>
            /// Recurses into drop-downs with dc counting depth from the caller's start value.
            /// Depths above 6 return at once, which bounds the recursion.
            /// </summary>
            private void ApplyThemeToStrip(ToolStrip da,int dc,ref RendererState dd){if(da==null||dc>6)return;da.Renderer=dd.Renderer;da.BackColor=dd.Palette.E;
                foreach(ToolStripItem de in da.Items){de.ForeColor=MapColorToTheme(de.ForeColor,ref dd);string df;if(iconByItem.TryGetValue(de,out df))de.Image=RenderLabelBitmap(df,dd.Palette.C);
                    if(de is ToolStripMenuItem dg&&dg.HasDropDownItems)ApplyThemeToStrip(dg.DropDown,dc+1,ref dd);}da.Invalidate();}
            /// <summary>
            /// Command 52 is sent as a toggle, so each handler sends it only when the setting is in
            /// the opposite state. Clicking "on" while already on does nothing except invalidate.
            /// </summary>
            void OnAutoRecenterOnClicked(object s,EventArgs da){if(!owner.DomWindowAutoRecenter){owner.DomWinApply(52);RecenterWindow();ShowStatus(TextResources.aXR());}Invalidate();}
            void OnAutoRecenterOffClicked(object s,EventArgs da){if(owner.DomWindowAutoRecenter){owner.DomWinApply(52);ShowStatus(TextResources.aXq());}Invalidate();}
            // Action: reset view.
            void OnResetClicked(object s,EventArgs da){RecenterWindow();ShowStatus(TextResources.aXA());Invalidate();}

            /// <summary>Renderer palette independent of the system colors.</summary>
            private sealed class TapeColorTable:ProfessionalColorTable{private readonly Indicator18.Palette palette;private readonly Color accent;[System.Runtime.CompilerServices.SpecialName]internal Color GetAccentColor()=>accent;internal TapeColorTable(Indicator18.Palette da){palette=da;UseSystemColors=false;accent=Color.FromArgb((int)(da.E.R+(da.b.R-da.E.R)*0.18),(int)(da.E.G+(da.b.G-da.E.G)*0.18),(int)(da.E.B+(da.b.B-da.E.B)*0.18));}
                /// <summary>
                /// The accent color is an 18% blend from background E toward text color b,
                /// truncated per channel; with E.R 20 and b.R 220, R is 20 + 200 × 0.18 = 56.
                /// </summary>
                public override Color ToolStripDropDownBackground=>palette.E;public override Color ImageMarginGradientBegin=>palette.E;public override Color ImageMarginGradientMiddle=>palette.E;public override Color ImageMarginGradientEnd=>palette.E;
                public override Color MenuBorder=>palette.B;public override Color MenuItemBorder=>accent;public override Color MenuItemSelected=>accent;public override Color MenuItemSelectedGradientBegin=>accent;public override Color MenuItemSelectedGradientEnd=>accent;
                public override Color MenuItemPressedGradientBegin=>accent;public override Color MenuItemPressedGradientMiddle=>accent;public override Color MenuItemPressedGradientEnd=>accent;
                public override Color CheckBackground=>palette.E;public override Color CheckSelectedBackground=>accent;public override Color CheckPressedBackground=>accent;
                public override Color SeparatorDark=>palette.B;public override Color SeparatorLight=>palette.B;}
            /// <summary>Flat owner-drawn menu renderer using the window palette.</summary>
            private sealed class TapeMenuRenderer:ToolStripProfessionalRenderer{private readonly Indicator18.Palette palette;private readonly TapeColorTable colorTable;internal TapeMenuRenderer(Indicator18.Palette da):this(da,new TapeColorTable(da)){}
                /// <summary>
                /// The public constructor builds one color table and passes it both to the base
                /// renderer and to colorTable, so the overrides can call GetAccentColor on the same
                /// table.
                /// </summary>
                private TapeMenuRenderer(Indicator18.Palette da,TapeColorTable db):base(db){palette=da;colorTable=db;RoundedEdges=false;}
                /// <summary>
                /// Every item is first filled with background E; disabled items stop there and
                /// never get the accent.
                /// </summary>
                protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs da){ToolStripItem w=da.Item;if(w==null)return;var v=new System.Drawing.Rectangle(Point.Empty,w.Size);if(v.Width<=0||v.Height<=0)return;
                    using(var cb=new System.Drawing.SolidBrush(palette.E))da.Graphics.FillRectangle(cb,v);
                    // An item whose sub-menu is open stays highlighted unless a sibling is selected.
                    if(!w.Enabled)return;var cc=(w as ToolStripMenuItem)?.DropDown?.Visible??false;if(cc&&!w.Selected&&w.Owner!=null){foreach(ToolStripItem cd in w.Owner.Items)if(cd!=w&&cd.Selected){cc=false;break;}}
                    // On drop-downs the highlight is inset 2 px on each side, so a 100 px wide
                    // item gets a band from x 2 with width 96, clamped at zero width.
                    if(!w.Selected&&!cc)return;System.Drawing.Rectangle ce;ce=w.IsOnDropDown?new System.Drawing.Rectangle(2,0,Max(0,w.Size.Width-4),w.Size.Height):v;
                    if(ce.Width<=0||ce.Height<=0)return;using(var cf=new System.Drawing.SolidBrush(colorTable.GetAccentColor()))da.Graphics.FillRectangle(cf,ce);}
                protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs da){
                    // Shortcut text and disabled items use the muted color.
                    var dc=da.Item as ToolStripMenuItem;bool dd=dc!=null&&!string.IsNullOrEmpty(dc.ShortcutKeyDisplayString)&&da.Text==dc.ShortcutKeyDisplayString;
                    // Shortcut text is recognised by being equal to ShortcutKeyDisplayString, so a
                    // label identical to its shortcut text would be muted too.
                    da.TextColor=!da.Item.Enabled?palette.c:dd?palette.c:palette.b;
                    base.OnRenderItemText(da);}
                /// <summary>
                /// Submenu arrows use palette color C instead of the system color.
                /// </summary>
                protected override void OnRenderArrow(ToolStripArrowRenderEventArgs da){da.ArrowColor=palette.C;base.OnRenderArrow(da);}
                protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs da){
                    // The smoothing mode is saved here and restored after drawing, so later
                    // drawing on the same Graphics is not left antialiased.
                    var dc=da.ImageRectangle;if(dc.Width<=0||dc.Height<=0)return;var dd=da.Graphics;var de=dd.SmoothingMode;dd.SmoothingMode=SmoothingMode.AntiAlias;
                    // The fill is the accent when the item is selected, otherwise E. The mark uses
                    // D if OvContrast of D against that fill is at least 3.0, otherwise b.
                    var df=da.Item!=null&&da.Item.Selected?colorTable.GetAccentColor():palette.E;var dg=Indicator18.OvContrast(palette.D,df)>=3.0?palette.D:palette.b;
                    using(var dh=new Pen(dg,1.8f)){float di=dc.X+dc.Width/2f;float dj=dc.Y+dc.Height/2f;dd.DrawLines(dh,new[]{new PointF(di-4.5f,dj+Indicator18.BARWIDTH_LERP_SPEED),new PointF(di-1.3f,dj+3.3f),new PointF(di+4.8f,dj-3.6f)});}dd.SmoothingMode=de;} // check mark readable against the item fill.
                /// <summary>
                /// Coordinates are item-local, so the rule sits at half the item's height and ends
                /// 6 px before its right edge.
                /// </summary>
                protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs da){var dc=da.Item.Bounds;int dd=dc.Height/2;using(var de=new Pen(Color.FromArgb(Indicator18.TAPE_ROLL_CAP,palette.B.R,palette.B.G,palette.B.B)))da.Graphics.DrawLine(de,Indicator18.LifecycleLookback,dd,dc.Width-6,dd);} // separator rule is faint border tone.
            }

            /// <summary>
            /// InvokeGlobalRecenter does nothing while DomWinGlobalRecenter is null. OpenHelpLink
            /// opens the storage folder through the shell and swallows any failure to launch.
            /// </summary>
            [Serializable]private sealed class SharedActions{public static readonly SharedActions Instance=new SharedActions();public static Action RecenterHandler=null;internal void InvokeGlobalRecenter(){Indicator18.DomWinGlobalRecenter?.Invoke();}internal void OpenHelpLink(){try{Process.Start(new ProcessStartInfo(GetStorageFolder()){UseShellExecute=true});}catch{}}
                public static Action OpenHandler=null;}

            /// <summary>
            /// Matching uses string equality, which is ordinal and case-sensitive.
            /// </summary>
            private sealed class RectTextMatcher{public string Text;internal bool MatchesText((Rectangle Board,string Instrument)c)=>c.Instrument==Text;}
            /// <summary>
            /// The window is invalidated after every click, including when the callback throws.
            /// </summary>
            private sealed class ClickInvoker{public Action Callback;public DomWindowForm Window;internal void OnInvokeClick(object s,EventArgs da){try{Callback();}catch{}Window.Invalidate();}}
            /// <summary>
            /// Sends command 90 until the owner's theme equals TargetTheme, at most 7 times, then
            /// refreshes the palette even if the target was never reached.
            /// </summary>
            private sealed class ThemeCycler{public int TargetTheme;public DomWindowForm Window;internal void CycleTheme(){for(int da=0;da<7&&!(Window.owner.DomWindowTheme==TargetTheme);da++)Window.owner.DomWinApply(90);Window.RefreshPalette();}}
            /// <summary>
            /// Like ThemeCycler but sends command 89 at most 3 times and does not refresh anything
            /// afterwards.
            /// </summary>
            private sealed class SnapTargetCycler{public int TargetCount;public DomWindowForm Window;internal void CycleSnapTargets(){for(int da=0;da<3&&!(Window.owner.DomWindowSnapTargets==TargetCount);da++)Window.owner.DomWinApply(89);}}
            /// <summary>
            /// Item must be assigned before Apply runs, otherwise flipping its check fails after
            /// the command was already sent.
            /// </summary>
            private sealed class ToggleItemAction{public int Command;public ToolStripMenuItem Item;public DomWindowForm Window;internal void Apply(){Window.owner.DomWinApply(Command);Item.Checked=!Item.Checked;}}
            /// <summary>
            /// The sibling checks are updated only after Action returns normally, leaving exactly
            /// Item checked among the menu items in Parent.
            /// </summary>
            private sealed class CheckSyncHandler{public Action Action;public ToolStripMenuItem Parent,Item;internal void SyncCheckedItems(){Action();foreach(var db in Parent.DropDownItems)if(db is ToolStripMenuItem dc)dc.Checked=ReferenceEquals(dc,Item);}}
            /// <summary>
            /// Each StepCommand class adds Offset to a fixed base command, so StepCommandOne with
            /// Offset 2 sends 139.
            /// </summary>
            private sealed class StepCommandOne{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(137+Offset);}
            private sealed class StepCommandTwo{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(100+Offset);}
            private sealed class StepCommandThree{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(107+Offset);}
            private sealed class StepCommandFour{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(117+Offset);}
            private sealed class StepCommandFive{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(122+Offset);}
            private sealed class StepCommandSix{public int Offset;public DomWindowForm Window;internal void Apply()=>Window.owner.DomWinApply(127+Offset);}
            private sealed class ColumnMenuBuilder
            {public Indicator18.Palette Palette;public DomWindowForm Window;public ToolStripItemCollection Items;
             public ToolStripMenuItem ImbalanceItem,CumulativeItem;
                /// <summary>
                /// Check items carry the keep-open tag, so the column menu stays open for several
                /// toggles in a row.
                /// </summary>
                internal ToolStripMenuItem AddCheckItem(string da,bool db,int dc){var dd=new CheckMenuHandler{Builder=this,Command=dc};dd.Item=new ToolStripMenuItem(da){Checked=db,ForeColor=Palette.b,Tag=TextResources.ayD()};dd.Item.Click+=dd.OnCheckItemClick;Items.Add(dd.Item);return dd.Item;}
                internal ToolStripMenuItem AddCommandItem(string da,Action db){var dc=new MenuCommandHandler{Builder=this,Action=db};var de=new ToolStripMenuItem(da){ForeColor=Palette.b};var dd=de;dd.Click+=dc.OnCommandItemClick;Items.Add(dd);return dd;}
                /// <summary>
                /// The two text updaters pick a label from the owner's current setting each time
                /// they run. ResetColumnLayout sets widths and order to
                /// TextResources.DefaultSymbolName(), zeroes both pixel widths and invalidates the
                /// settings cache; any error is swallowed, but the status message is always shown.
                /// </summary>
                internal void OnImbalanceTextUpdate(object s,EventArgs da){ImbalanceItem.Text=Window.owner.DomImbalanceFormula==1?TextResources.aYP():TextResources.aYo();}internal void OnCumulativeTextUpdate(object s,EventArgs da){CumulativeItem.Text=Window.owner.DomDelCumulative?TextResources.aYQ():TextResources.aYp();}internal void ApplyStepSeventyFive()=>Window.owner.DomWinApply(75);internal void ApplyStepSeventySix()=>Window.owner.DomWinApply(76);internal void ApplyStepSeventySeven()=>Window.owner.DomWinApply(77);internal void ResetColumnLayout(){try{Window.owner.DomColumnWidths=TextResources.DefaultSymbolName();Window.owner.DomColumnOrder=TextResources.DefaultSymbolName();Window.owner.DomWindowFlowWidthPx=0;Window.owner.DomWindowTapeWidthPx=0;Window.owner.InvalidateSettingsCache();}catch{}Window.ShowStatus(TextResources.BcC());}}
            /// <summary>
            /// The check is flipped only if the command did not throw, and the window is repainted
            /// either way.
            /// </summary>
            private sealed class CheckMenuHandler{public int Command;public ToolStripMenuItem Item;public ColumnMenuBuilder Builder;internal void OnCheckItemClick(object s,EventArgs da){try{Builder.Window.owner.DomWinApply(Command);Item.Checked=!Item.Checked;}catch{}Builder.Window.Invalidate();}}
            /// <summary>
            /// Failures in the action are swallowed and the window is still invalidated.
            /// </summary>
            private sealed class MenuCommandHandler{public Action Action;public ColumnMenuBuilder Builder;internal void OnCommandItemClick(object s,EventArgs da){try{Action();}catch{}Builder.Window.Invalidate();}}
            /// <summary>
            /// Only M without Ctrl or Alt is handled, and Shift is allowed. The key is consumed and
            /// the menu closed even when menuPriceTicks is 0, in which case no mark request is sent.
            /// </summary>
            private sealed class ShortcutKeyHandler{public DomWindowForm Window;public long PriceKey;internal void OnShortcutKeyDown(object s,KeyEventArgs da){if(!(da.KeyCode==Keys.M&&!da.Control)||da.Alt)return;da.Handled=true;da.SuppressKeyPress=true;var dc=Window.menuPriceTicks;try{Window.dropDownMenu.Close();}catch{}if(dc!=0){Window.SubmitMarkRequest(dc,TextResources.aXa());Window.Invalidate();}}internal void OnShortcutClick(object s,EventArgs da){Window.SubmitMarkRequest(PriceKey,TextResources.Bcc());Window.Invalidate();}}
            /// <summary>
            /// SourceColors and TargetColors are parallel arrays read by MapColorToTheme. The
            /// struct is passed by ref through the recursive theming.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]private struct RendererState{public System.Drawing.Color[]SourceColors,TargetColors;public TapeMenuRenderer Renderer;public Indicator18.Palette Palette;}
            /// <summary>
            /// Passed by ref into the menu builders so all items in one build share a single
            /// palette.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]private struct  PaletteHolder{public Indicator18.Palette Palette;}
            private struct Bounds4{public int Left,Top,Right,Bottom;}
        }

        /// <summary>
        /// Plain mutable value type; IsBuy and IsSell are separate flags and the type does not stop
        /// both being set.
        /// </summary>
        internal struct DomReplayRecord{
            public int Tick;
            public int Metric1;
            public int Metric2;
            public double Price;
            public double Volume;
            public int Metric3;
            public int Metric4;
            public bool IsBuy;
            public bool IsSell;
            public double Bid;
            public double Ask;
            public double Last2;
            public double Metric5;
            /// <summary>
            /// A record is visible if Tick, Metric3 or Volume is positive, or Ask is positive.
            /// An all-zero record with Ask 1.5 is visible. A NaN Volume counts as not positive.
            /// </summary>
            public bool HasVisibleContent()=>!(Tick<=0&&Metric3<=0&&!(Volume>0d))||Ask>0d;
        }

        /// <summary>
        /// Holds the services as readonly fields, so a bundle cannot be rewired after construction.
        /// </summary>
        private sealed class ServiceBundle{
            public readonly IDomSource Host;
            public readonly BarCache Rows;
            public readonly CompositeController Columns;
            public readonly OperationalHealthEngine Clock;
            public readonly IDomFormatter Formatter;
            public readonly CaptionUpdater Cache;
            public readonly IDomLogger Logger;
            public ServiceBundle(IDomSource host,BarCache rows,CompositeController columns,OperationalHealthEngine clock,IDomFormatter formatter,CaptionUpdater cache,IDomLogger logger){
                // Arguments are checked in declaration order, so the first null one is the one
                // reported.
                Host=host??throw new ArgumentNullException(TextResources.ayg());
                Rows=rows??throw new ArgumentNullException(TextResources.ayH());
                Columns=columns??throw new ArgumentNullException(TextResources.ayh());
                Clock=clock??throw new ArgumentNullException(TextResources.ayI());
                Formatter=formatter??throw new ArgumentNullException(TextResources.ayi());
                Cache=cache??throw new ArgumentNullException(TextResources.ayJ());
                Logger=logger??throw new ArgumentNullException(TextResources.ayj());
            }
        }

        /// <summary>
        /// lastBarTime starts at long.MinValue, so any real bar time compares greater on the first
        /// comparison.
        /// </summary>
        private sealed class FootprintBar{
            public double otherTrades;
            public double buyTrades;
            public double sellTrades;
            public double runningDelta;
            public double maxDelta;
            public double minDelta;
            public readonly Dictionary<long,double[]> barValues=new Dictionary<long,double[]>();
            public long lastBarTime=long.MinValue;
        }

        private sealed partial class DependencyBag{
            /// <summary>
            /// The Func members are delegates, so each call reads the current symbol, bar count,
            /// times or enabled state rather than a snapshot.
            /// </summary>
            public readonly global::Trading.RiskLimits Frames;
            public readonly Func<Symbol> GetSymbol;
            public readonly Func<int> GetBarCount;
            public readonly Func<DateTime> GetLastTime;
            public readonly Func<DateTime> GetCurrentTime;
            public readonly Func<bool> IsEnabled;
            public readonly IDomSnapshot ResyncHistory;
            public readonly IDomState DomState;
            public readonly IDomWriter ComputeBand;
            public readonly IDomReader ReadVolumeLevels;
            public readonly IDomBuffer FillVolumeLevels;
        }
    }
}
