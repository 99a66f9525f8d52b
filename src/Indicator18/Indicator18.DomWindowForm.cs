/*
 * Holds the depth-of-market window of the Indicator18 indicator. DomSnapshot carries one depth
 * snapshot as per-level arrays, and DomWindowConfig and DomWindowItem are plain settings and
 * bookkeeping records. DomWindowForm is the WinForms window: its constructor restores bounds from
 * the owner's DomWindowBounds text, starts a 33 ms timer that drives OnPollTick and joins the
 * static DomWinGlobalRecenter event, and OnFormClosed undoes both and disposes the cached GDI
 * objects. WndProc reshapes the frame when the owner asks for a custom title band, answers the
 * mark and recenter hotkeys, and drops input while the form is closing. Moves and resizes set a
 * dirty flag, and SaveBoundsIfMoved writes the bounds back to the owner, throttled, in the same
 * format ParseBounds reads.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO.Compression;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Net.Mail;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Threading;
    using System.Windows.Forms;
    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Per-level arrays for one depth snapshot. Every array has levelCount entries except
        /// bookAge and bookMassBid, which hold 8 per level, so levelCount 50 gives 400.
        /// </summary>
        internal sealed class DomSnapshot
        {
            // levelCount rows from tick wLo; afterRange/closeRange are the best bid/ask ticks.
            public long wLo = long.MinValue;
            /// <summary>
            /// Starts at long.MinValue like wLo, while closeRange starts at long.MaxValue, so a
            /// freshly built snapshot holds these extremes until a feed writes real ticks.
            /// </summary>
            public long afterRange = long.MinValue;
            public int levelCount;
            public int rateSlots;
            public double tick;
            public long closeRange = long.MaxValue;
            // Feed counters: quotes, skipped, order rows, aggregate rows; coc the first quote id.
            public long cpo, d, E, e, version, publishTicks;
            public string coc;
            // Depth (sums bid, cumBid ask); bid adds (askPrices) and cumulative pulls (bidPrices,
            // base bidPricesBase); ask adds (askLive) and pulls (bidMass, base bidMassBase); the
            // windowed adds and pulls (cumCovDN/cumCovPC bid, cumMassPC/cumMassDN ask); session
            // volume M/m and recent volume n/O (buy/sell).
            public double[] sums, cumBid, bidPrices, bidPricesBase, askPrices, askLive, bidMass, bidMassBase, cumCovDN, cumCovPC,
                cumMassPC, cumMassDN, decayAsks, decayBids, askShare, bidShare, askShareRun, bidShareRun, askProm, bidProm,
                askInner, bidInner, askDepthCum, bidDepthCum, askAttr, bidAttr, liveAskW, liveBidW, peakValue, othBookAge,
                othBookMass, M, m, n, O;
            /// <summary>
            /// The constructor allocates these int arrays too, each with levelCount entries,
            /// because it covers every public array field whatever its element type.
            /// </summary>
            public int[] cumCovCntAsk, cumCovCntBid, domAsk, domBid, askHits, bidHits, topAskN, topBidN, buyTr, sellTr;
            /// <summary>
            /// The same holds for these long arrays: levelCount entries each, zero-filled.
            /// </summary>
            public long[] lastAskTk, lastBidTk, peakTk, shRingTk, shRingTk2, bidCap, askCap;
            // Eight slices per level.
            public double[] bookAge, bookMassBid;

            /// <summary>
            /// levelCount must not be negative, since a negative array length throws
            /// OverflowException here; zero gives empty arrays. rateSlots is only stored.
            /// </summary>
            public DomSnapshot(int levelCount, int rateSlots)
            {
                this.levelCount = levelCount;
                this.rateSlots = rateSlots;
                // GetFields() with no binding flags returns the public fields, so every public
                // array field gets a fresh zero-filled array here. A new public array field is
                // therefore sized automatically, while one made non-public would stay null. The
                // two eight-slice fields are picked by nameof, so renaming them keeps the size
                // choice in step.
                foreach (var f in typeof(DomSnapshot).GetFields())
                    if (f.FieldType.IsArray)
                        f.SetValue(this, Array.CreateInstance(f.FieldType.GetElementType(), f.Name == nameof(bookAge) || f.Name == nameof(bookMassBid) ? levelCount * 8 : levelCount));
            }
        }
    
        /// <summary>
        /// Plain mutable settings record for one DOM window; it has no logic, and every value is
        /// read or written by code that holds an instance.
        /// </summary>
        internal sealed class DomWindowConfig
        {
            public string Symbol2 = "";
            public string SessionTag = "";
            public double Tick;
            public int Surface;
            // a row height px, B font pt, b theme, C recenter ticks, c min depth highlight,
            // D scroll ticks, d ticks per row, E imbalance levels, e power meter sec, F tape rows,
            // f tape group ms, G iceberg min refills, g absorption chip min fill.
            public int a, B, b, C, c, D, d, E, e, F, f, G, g;
            public double TapeMinSize;
            public double LargeLotMult;
            public bool AutoRecenter, PrevCenterLine, TheoLine, AlwaysOnTop, ColCumulative, ColVolume, ColTrades, ColImbalance, ColOrders;
            public bool AbsorptionChips, TapePanel, PowerMeter, MyOrdersQueueEst, WallsOn;
            public Color LastPriceColor;
            // Column and behaviour switches: v changes, H recent, h LTQ, I/i/J volume profile
            // sides/delta/total, j notes, K/k reset recent on position/recenter, l levels,
            // M depth as percent, m tape alert sound, N title change, n net position,
            // L judgment line, o/P position average and SL/TP lines, p P/L ticks column,
            // q/R/r recent keep/previous/fill segments, S session OHL row, s/T/t/U/u pull
            // options, V iceberg row, W tape dial, w queue boxes, X flow panel, Z diagnostics,
            // z add/pull split, aA session VWAP line, ad cell notes, aE recenter hold.
            public bool v, H, h, I, i, J, j, K, k, l, M, m, N, O, n, L, o, P, p, PosPnlTicks, q, R, r, S, s, V, T, t, U, u, W, w, X, Z, z, aA, ad, aE;
            /// <summary>
            /// The suffixes give the units: Ms is milliseconds, Sec is seconds and Minutes is
            /// minutes; fields without a suffix are counts, sizes or indexes.
            /// </summary>
            public int VolatilityFadeMs, RecentResetMs, ImbalanceFormula, TapeSweepLevels, TapeSweepMs, TapeAlertSize, Profile2Minutes, CostLots;
            public int DelCumResetSec, BookPmLevels, DelFlashMs, TapeDialSec, BarFullWidthLots;
            public int WindowFlowMinutes, FlowMarkerMaxPx, FlowMinTradeSize, FlowMarkerScale, FlowHeatStyleIndex, FlowHeatFixedMin, FlowHeatFixedMax;
            public int FlowWidthPx, TapeWidthPx, FlowHeatLowerPct, FlowHeatUpperPct;
            // Flow panel: FlowMarkerAccent draws the last-price line, TrailVelocityValue the best
            // bid/ask lines, FlowShowTotals the volume bars, FlowShowLabels groups the trade dots.
            public bool FlowMarkersOn, FlowMarkerAccent, TrailVelocityValue, FlowHeatLogScale, FlowHeatRankBlend, FlowHeatFixedRange;
            public bool FlowShowTotals, FlowSplitSides, FlowShowLabels, Overlays;
            public double ChangePercent;
            public bool HasChangePercent;
        }
    
        /// <summary>
        /// Record that groups a symbol with a Thread, a DomWindowForm and a tick count; it holds no
        /// logic, so whoever creates it fills and reads the fields.
        /// </summary>
        private sealed class DomWindowItem
        {
            public string Symbol2 = "";
            public Thread Thread2;
            public long ParkedTicks;
            public DomWindowForm Form2;
        }
    
        private sealed partial class DomWindowForm : Form
        {
            /// <summary>
            /// Sets every cache and sentinel first, then the window settings, and only then starts
            /// the timer and subscribes to the static recenter event. Because of this order,
            /// neither OnPollTick nor RecenterWindow can run against fields that are still unset.
            /// </summary>
            public DomWindowForm(Indicator18 indicator)
                : base()
            {
                // The capacities are only starting sizes; the dictionaries grow as more brush, pen
                // or font keys are added.
                this.brushCache = new Dictionary<int, SolidBrush>(96);
                this.penCache = new Dictionary<long, Pen>(48);
                this.fontCache = new Dictionary<int, Font>(12);
                this.lastMoveTime = DateTime.MinValue;
                this.scaleUnit = 10f;
                this.rowHitAreas = new List<ValueTuple<Rectangle, int>>(12);
                // RecenterWindow writes the same long.MinValue, so a new window starts in the
                // recentered state with no previous center.
                this.centerTick = long.MinValue;
                this.previousCenterTick = long.MinValue;
                this.referenceTime = DateTime.MinValue;
                this.upperMarks = new List<double>(4);
                this.lowerMarks = new List<double>(4);
                this.rowCache = new DomLadderRows();
                this.priceScale = new BarScale();
                this.volumeScale = new BarScale(true);
                this.levelCache = new DomFlowState();
                this.cachedText1 = "";
                this.cachedText2 = "";
                this.cachedKey1 = long.MinValue;
                this.cachedKey2 = long.MinValue;
                // volumeHistory, timeHistory and priceHistory are all built with 600 entries; keep
                // their lengths equal if one of them changes.
                this.volumeHistory = new float[600];
                this.timeHistory = new long[600];
                this.priceHistory = new double[600];
                this.elements = new global::App.Licensing.LevelSelector();
                this.cachedText3 = "";
                this.cachedText4 = "";
                this.cachedKey3 = long.MinValue;
                // A width of -1 can never come from a text measurement, so it marks both cached
                // widths as not yet measured.
                this.cachedWidth1 = -1f;
                this.cachedWidth2 = -1f;
                this.sampleValues = new double[64];
                this.samplePositions = new float[64];
                this.statusMessage = "";
                // -1 for statusX and statusY means no status position; ShowStatus also falls back
                // to -1 when it cannot read the mouse position.
                this.statusX = -1;
                this.statusY = -1;
                this.rowTexts = new Dictionary<long, string>();
                this.lastFilterText = "";
                this.ladderHitAreas = new List<ValueTuple<Rectangle, long>>(64);
                this.lastCommandKey = long.MinValue;
                this.trackedText = "";
                // The revision, owner and snap fields start at -1 or long.MinValue, so the first
                // comparison with a real value counts as a change.
                this.lastConfigRevision = -1;
                this.lastMarkRevision = -1;
                this.lastOwnerFlag = -1;
                this.lastOwnerLimit = -1;
                this.ownerStateKey = long.MinValue;
                this.lastOwnerKey = -1;
                this.lastOwnerKeyBase = -1;
                this.lastSnapFlag = -1;
                this.lastSnapValue = -1;
                this.labelRects = new List<ValueTuple<Rectangle, string>>(20);
                this.labelRectsWithIndex = new List<ValueTuple<Rectangle, string, int>>(20);
                this.hoverLabelIndex = -1;
                this.levelTexts = new Dictionary<int, string>(12);
                this.leftButtonAreas = new List<ValueTuple<Rectangle, int>>(4);
                this.rightButtonAreas = new List<ValueTuple<Rectangle, int>>(4);
                this.dragIndex = -1;
                this.dragStartIndex = -1;
                this.statusText = "";
                this.bitmapCache = new Dictionary<long, Bitmap>();
                this.iconByItem = new Dictionary<ToolStripItem, string>();
                this.lastRenderCount = -1;
                this.hotKeyHandle = IntPtr.Zero;
                this.dcHandle = IntPtr.Zero;
                this.bitmapHandle = IntPtr.Zero;
                this.firstPaint = true;
                // The owner is set before hooks and Text, but ParseBounds below reads indicator
                // directly, so the bounds never depend on this field.
                this.owner = indicator;
                this.Text = global::Resources.TextResources.XL();
                // The snapper gets this form and two callbacks, GetSnapTargetCount and
                // GetBackgroundColor. It is attached in OnHandleCreated, once a window handle
                // exists, and detached in OnFormClosed.
                this.hooks = new global::App.Planning.WindowSnapper(this, new Func<int>(this.GetSnapTargetCount), new Func<Color>(this.GetBackgroundColor), "");
                // Manual start position makes Windows keep the Bounds set below instead of placing
                // the window itself.
                this.StartPosition = FormStartPosition.Manual;
                this.AutoScaleMode = AutoScaleMode.None;
                this.MinimumSize = new Size(260, 240);
                this.KeyPreview = true;
                this.ShowInTaskbar = true;
                // UserPaint with AllPaintingInWmPaint routes all drawing through the paint handler
                // and skips background erasing, OptimizedDoubleBuffer draws off-screen, and
                // ResizeRedraw repaints the whole client area on every resize.
                this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
                // ParseBounds returns the stored rectangle only if it is valid and on a screen,
                // otherwise 120,120,460,720; this matches MinimumSize 260 x 240, the lower limit
                // it checks.
                Rectangle rectangle = DomWindowForm.ParseBounds(indicator.DomWindowBounds);
                this.Bounds = rectangle;
                this.DoubleBuffered = true;
                // A WinForms timer raises Tick on the thread that owns the form's message loop, so
                // OnPollTick runs on the UI thread about 30 times a second (1000 / 33).
                this.refreshTimer = new System.Windows.Forms.Timer
                {
                    Interval = 33
                };
                this.refreshTimer.Tick += new EventHandler(this.OnPollTick);
                this.refreshTimer.Start();
                // This is a static event, so the subscription keeps the form reachable until
                // OnFormClosed removes it with an equal delegate (same target and method).
                Indicator18.DomWinGlobalRecenter += new Action(this.RecenterWindow);
            }
    
            /// <summary>
            /// Win32 imports; nint is the native-size integer, so window and GDI handles pass
            /// straight through as IntPtr values.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
            private static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int width, int height, uint flags);
    
            [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
            private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint virtualKey);
    
            [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
            private static extern bool UnregisterHotKey(nint hWnd, int id);
    
            /// <summary>
            /// BitBlt copies a block of pixels between device contexts; the rop argument selects
            /// the raster operation, see RasterCopy.
            /// </summary>
            [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
            private static extern bool BitBlt(nint destDc, int x, int y, int width, int height, nint sourceDc, int sourceX, int sourceY, int rop);
    
            [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
            private static extern nint CreateCompatibleDC(nint dc);
    
            [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
            private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    
            [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
            private static extern nint SelectObject(nint dc, nint gdiObject);
    
            [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
            private static extern bool DeleteObject(nint gdiObject);
    
            [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
            private static extern bool DeleteDC(nint dc);
    
            /// <summary>
            /// Returns an HRESULT instead of throwing; callers wrap it in try because on Windows
            /// builds without dwmapi or the entry point the call throws DllNotFoundException or
            /// EntryPointNotFoundException.
            /// </summary>
            [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
            private static extern int DwmSetWindowAttribute(nint hWnd, int attribute, ref int value, int size);
    
            /// <summary>
            /// IsZoomed reports whether the window is maximized; WndProc uses it because
            /// WindowState may not be updated yet during frame messages.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "IsZoomed")]
            private static extern bool IsZoomed(nint hWnd);
    
            /// <summary>
            /// Declared with new because Form already has an Owner member; inside this class the
            /// name gives the indicator, not a parent form.
            /// </summary>
            internal new Indicator18 Owner()
            {
                return this.owner;
            }
    
            /// <summary>
            /// Returns 28 with the custom title and 0 without; ShowStatus subtracts it so Y is
            /// counted from below the title band.
            /// </summary>
            internal int TitleBarOffset()
            {
                return (!this.customTitle) ? 0 : TitleBarHeight;
            }
    
            internal bool IsMaximized()
            {
                return base.WindowState == FormWindowState.Maximized;
            }
    
            private int CurrentRowIndex()
            {
                return this.currentRowIndex;
            }
    
            /// <summary>
            /// Each of the four colors falls back to a fixed value while its field is still
            /// Color.Empty, the default of an unassigned Color field. For example, an unset
            /// textColor yields (228, 234, 240) and an unset bidColor yields (37, 46, 55).
            /// </summary>
            private (Color, Color, Color, Color) ResolveColors()
            {
                Color background = this.bidColor;
                Color border = this.askColor;
                Color text = this.textColor;
                Color muted = this.mutedColor;
                if (background.IsEmpty)
                {
                    background = Color.FromArgb(37, 46, 55);
                }
                if (border.IsEmpty)
                {
                    border = Color.FromArgb(70, 84, 98);
                }
                if (text.IsEmpty)
                {
                    text = Color.FromArgb(228, 234, 240);
                }
                if (muted.IsEmpty)
                {
                    muted = Color.FromArgb(168, 182, 196);
                }
                return new ValueTuple<Color, Color, Color, Color>(background, border, text, muted);
            }
    
            /// <summary>
            /// Size is the owner's DomWindowFontPt minus 1.5, clamped to 7..11: 9 pt gives 7.5, 14
            /// pt gives 11 and 8 pt gives 7. Any exception while reading the owner leaves 8.25. The
            /// caller owns the returned Font and must dispose it, as MeasureTitleSize does with
            /// using.
            /// </summary>
            private Font CreateTitleFont(bool bold)
            {
                float size = 8.25f;
                try
                {
                    if (this.owner != null)
                    {
                        size = Math.Max(7f, Math.Min(11f, this.owner.DomWindowFontPt - 1.5f));
                    }
                }
                catch
                {
                }
                return new Font(FontFamily.GenericSansSerif, size, (!bold) ? FontStyle.Regular : FontStyle.Bold);
            }
    
            private static (string Title, string Detail) SplitTitle(string text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return new ValueTuple<string, string>("", "");
                }
                // Ordinal search for the space, middle dot, space separator, so culture rules
                // cannot match a different character.
                int index = text.IndexOf(" · ", StringComparison.Ordinal);
                // A separator found beyond index 140 is ignored and the whole text becomes the
                // title.
                if (index >= 0 && index <= 140)
                {
                    // Title keeps the space before the dot and Detail starts at the space after
                    // it, then is trimmed. For "ES · 5m" the separator is at 2, Title is "ES " and
                    // Detail is "5m".
                    return new ValueTuple<string, string>(text.Substring(0, index + 1), text.Substring(index + 2).Trim());
                }
                return new ValueTuple<string, string>(text, "");
            }
    
            /// <summary>
            /// The bold title is measured wrapping at 340 px (WordBreak). A detail line, if
            /// present, is measured in the regular font and adds a 5 px gap plus its height, and
            /// the width is the wider of the two, each capped at 340. The result adds 11 px of
            /// width and 14 px of height. Example: title height 15 and detail height 13 give a
            /// height of 15 + 5 + 13 + 14 = 47.
            /// </summary>
            private Size MeasureTitleSize(string text)
            {
                try
                {
                    (string Title, string Detail) parts = DomWindowForm.SplitTitle(text);
                    string title = parts.Title;
                    string detail = parts.Detail;
                    using (Graphics graphics = this.CreateGraphics())
                    {
                        using (Font boldFont = this.CreateTitleFont(bold: true))
                        {
                            using (Font regularFont = this.CreateTitleFont(bold: false))
                            {
                                int height = TextRenderer.MeasureText(graphics, title, boldFont, new Size(340, 0), TitleTextFlags).Height;
                                int width = Math.Min(340, TextRenderer.MeasureText(graphics, title, boldFont, new Size(340, 0), TitleTextFlags).Width);
                                if (detail.Length > 0)
                                {
                                    Size detailSize = TextRenderer.MeasureText(graphics, detail, regularFont, new Size(340, 0), TitleTextFlags);
                                    height += 5 + detailSize.Height;
                                    width = Math.Max(width, Math.Min(340, detailSize.Width));
                                }
                                return new Size(width + 9 + 2, height + 14);
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure, for example in CreateGraphics or font creation, gives a fixed
                    // 340 x 40 size instead of an exception.
                    return new Size(340, 40);
                }
            }
    
            /// <summary>
            /// OwnerDraw means the tooltip paints nothing itself: Popup goes to MeasureTooltip to
            /// size it and Draw goes to DrawTooltip to paint it. The returned instance is the one
            /// OnFormClosed disposes once it is stored in tooltip.
            /// </summary>
            private ToolTip CreateTooltip()
            {
                ToolTip toolTip = new ToolTip();
                toolTip.OwnerDraw = true;
                toolTip.ShowAlways = true;
                toolTip.UseAnimation = false;
                toolTip.UseFading = false;
                toolTip.Popup += new PopupEventHandler(this.MeasureTooltip);
                toolTip.Draw += new DrawToolTipEventHandler(this.DrawTooltip);
                return toolTip;
            }

            /// <summary>
            /// Runs every time a window handle is created, also if WinForms recreates it. The DWM
            /// calls need the handle. ApplyCustomTitle(true) forces a frame recalculation so the
            /// custom title band takes effect on the new handle. Each step is guarded so that one
            /// failing step does not stop the next.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                try
                {
                    // Attribute 33 is the DWM window corner preference and value 1 asks for square
                    // corners; 4 is the byte size of the int.
                    int cornerPreference = 1;
                    DomWindowForm.DwmSetWindowAttribute(this.Handle, 33, ref cornerPreference, 4);
                }
                catch
                {
                }
                this.RefreshDwmAttributes();
                this.ApplyCustomTitle(true);
                try
                {
                    this.hooks?.Attach();
                }
                catch
                {
                }
            }

            private static void ForwardSetting(string message) => global::App.Planning.WindowSnapper.Log(message);

            /// <summary>
            /// The order matters. Input is dropped while closing, hotkeys are answered, and
            /// custom-title frame messages are rewritten. Then the restore height is kept across
            /// minimize or maximize, and finally the snapper hook and the base handler run. Hotkey
            /// and hit-test branches return before the snapper hook sees the message.
            /// </summary>
            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                if (this.closing)
                {
                    int msg = m.Msg;
                    bool isInput;
                    // 786 is WM_HOTKEY, 256..265 are keyboard and character messages, and 512..526
                    // are client mouse messages from WM_MOUSEMOVE to the horizontal wheel.
                    if (msg == 786 || (msg >= 256 && msg <= 265) || (msg >= 512 && msg <= 526))
                    {
                        isInput = true;
                    }
                    else
                    {
                        // 161..173 are the non-client mouse button messages; 160, the non-client
                        // mouse move, is not in the range and still passes.
                        isInput = msg >= 161 && msg <= 173;
                    }
                    if (isInput)
                    {
                        // Returning without base.WndProc discards the message completely, so no
                        // click, key or hotkey reaches handlers of a closing form.
                        return;
                    }
                }
                // For WM_HOTKEY, wParam is the id given to RegisterHotKey; ids 20306 and 20307
                // both recenter, show a status text and repaint, and skip base processing.
                if (m.Msg == 786 && (m.WParam.ToInt64() == 20306L || m.WParam.ToInt64() == 20307L))
                {
                    try
                    {
                        this.RecenterWindow();
                        this.ShowStatus(global::Resources.TextResources.aXA());
                        this.Invalidate();
                    }
                    catch
                    {
                    }
                }
                else if (m.Msg == 786 && m.WParam.ToInt64() == 20301L)
                {
                    // Id 20301: while the drop-down menu is open it is closed and its target gets
                    // a mark request. Otherwise the row under the last snap position is marked. A
                    // target or hit of 0 means none, and then only a status text is shown.
                    try
                    {
                        if (this.dropDownMenu != null && this.dropDownMenu.Visible)
                        {
                            // Read before Close, so the request uses the target the open menu had,
                            // whatever closing the menu triggers.
                            long target = this.dropDownTarget;
                            try
                            {
                                this.dropDownMenu.Close();
                            }
                            catch
                            {
                            }
                            if (target != 0L)
                            {
                                this.SubmitMarkRequest(target, global::Resources.TextResources.aXa());
                            }
                        }
                        else
                        {
                            // lastSnapFlag and lastSnapValue are passed as they stand; they are
                            // the same pair ShowStatus uses as a position.
                            long hit = this.HitTestRow(this.lastSnapFlag, this.lastSnapValue);
                            if (hit != 0L)
                            {
                                this.SubmitMarkRequest(hit, global::Resources.TextResources.aXB());
                            }
                            else
                            {
                                this.ShowStatus(global::Resources.TextResources.aXb());
                            }
                        }
                        this.Invalidate();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (this.customTitle)
                    {
                        // WM_NCCALCSIZE with wParam set: the default handler computes the frame
                        // first, then field Top of the first rectangle is put back to its value from
                        // before the call. This way the system reserves no caption on that side.
                        // While maximized, Top moves by as much as Left grew, never less. Returning 0
                        // keeps this rectangle as the client area.
                        if (m.Msg == 131 && m.WParam != IntPtr.Zero && m.LParam != IntPtr.Zero)
                        {
                            Bounds4 before = Marshal.PtrToStructure<Bounds4>(m.LParam);
                            base.WndProc(ref m);
                            try
                            {
                                Bounds4 after = Marshal.PtrToStructure<Bounds4>(m.LParam);
                                // Example: maximized, with Left going from -8 before the call to 0
                                // after it, the new Top is before.Top + 8; a Left that shrank adds
                                // nothing because of Math.Max.
                                after.Top = before.Top + (DomWindowForm.IsZoomed(this.Handle) ? Math.Max(0, after.Left - before.Left) : 0);
                                Marshal.StructureToPtr(after, m.LParam, false);
                            }
                            catch
                            {
                            }
                            m.Result = IntPtr.Zero;
                            return;
                        }
                        // WM_NCHITTEST: the base result is changed only when it is HTCLIENT (1),
                        // so the real borders keep the codes Windows gave them.
                        if (m.Msg == 132)
                        {
                            base.WndProc(ref m);
                            if (m.Result.ToInt64() == 1L)
                            {
                                try
                                {
                                    long position = m.LParam.ToInt64();
                                    // lParam packs screen x in the low 16 bits and y in the high
                                    // 16 bits; the short casts keep negative coordinates from
                                    // monitors left of or above the primary one.
                                    Point point = this.PointToClient(new Point((short)(position & 65535L), (short)((position >> 16) & 65535L)));
                                    if (point.Y < TitleBarHeight)
                                    {
                                        // Inside the 28 px band the default is HTCAPTION (2), so
                                        // dragging there moves the window as a real caption would.
                                        int hitCode = 2;
                                        if (point.Y < 4 && !DomWindowForm.IsZoomed(this.Handle))
                                        {
                                            // The top 4 px resize the window unless it is
                                            // maximized: HTTOPLEFT (13) within 8 px of the left
                                            // edge, HTTOPRIGHT (14) within 8 px of the right edge,
                                            // otherwise HTTOP (12). With a client width of 460, x
                                            // = 3 gives 13, x = 455 gives 14 and x = 100 gives 12.
                                            hitCode = point.X < 8 ? 13 : point.X >= this.ClientSize.Width - 8 ? 14 : 12;
                                        }
                                        else
                                        {
                                            // rowHitAreas are stored in coordinates below the
                                            // title band, so y is shifted up by 28 before the
                                            // test; a hit returns HTCLIENT so clicks on those
                                            // areas reach the form instead of moving it.
                                            Point inner = new Point(point.X, point.Y - TitleBarHeight);
                                            for (int i = 0; i < this.rowHitAreas.Count; i++)
                                            {
                                                if (this.rowHitAreas[i].Item1.Contains(inner))
                                                {
                                                    hitCode = 1;
                                                    break;
                                                }
                                            }
                                        }
                                        m.Result = new IntPtr(hitCode);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Every WM_NCHITTEST ends here, whatever the result, so neither the
                            // snapper hook nor a second base call sees it.
                            return;
                        }
                        if (m.Msg == 134)
                        {
                            // WM_NCACTIVATE with lParam -1 tells the default handler not to
                            // repaint the non-client area on activation, which would draw the
                            // system caption over the custom band; the message still goes on to
                            // base below.
                            m.LParam = new IntPtr(-1);
                        }
                    }
                    // 71 is WM_WINDOWPOSCHANGED, after which the saved restore height may be put
                    // back.
                    bool isPosChanged = m.Msg == 71;
                    if (m.Msg == 5)
                    {
                        long sizeKind = m.WParam.ToInt64();
                        // WM_SIZE with wParam 1 (minimized) or 2 (maximized): RestoreBounds at
                        // that moment is kept for the check after the next outermost position
                        // change.
                        if (sizeKind == 1L || sizeKind == 2L)
                        {
                            try
                            {
                                this.savedRestoreBounds = this.RestoreBounds;
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (isPosChanged)
                    {
                        // Handling a position change can send another WM_WINDOWPOSCHANGED; the
                        // counter lets only the outermost one, back at depth 0, run the restore
                        // check, and finally keeps the count right if a handler throws.
                        this.windowPosDepth++;
                    }
                    try
                    {
                        // The snapper hook sees the message before base.WndProc and may change it
                        // through ref.
                        this.hooks?.WndProc(ref m);
                        base.WndProc(ref m);
                    }
                    finally
                    {
                        if (isPosChanged)
                        {
                            this.windowPosDepth--;
                        }
                    }
                    // Runs only once the window is back in the normal state; while minimized or
                    // maximized, savedRestoreBounds is kept for a later message.
                    if (isPosChanged && this.windowPosDepth == 0 && !this.savedRestoreBounds.IsEmpty)
                    {
                        try
                        {
                            if (this.IsHandleCreated && !Indicator18.DomWinIsIconic(this.Handle) && !DomWindowForm.IsZoomed(this.Handle))
                            {
                                Rectangle saved = this.savedRestoreBounds;
                                // Cleared before the comparison, so the saved rectangle is used
                                // once, whether or not the height is put back.
                                this.savedRestoreBounds = Rectangle.Empty;
                                Rectangle current = this.Bounds;
                                // Only the height is restored, and only when position and width
                                // are unchanged, the height differs and the saved height meets the
                                // minimum. Example: saved 120,120,460,720 and now 120,120,460,600
                                // gives Height 720.
                                if (saved.Height >= this.MinimumSize.Height && current.X == saved.X && current.Y == saved.Y && current.Width == saved.Width && current.Height != saved.Height)
                                {
                                    this.Height = saved.Height;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// The field is updated before SetWindowPos, because the frame change triggers
            /// WM_NCCALCSIZE and WM_NCHITTEST, which read customTitle. Without force, an unchanged
            /// owner setting returns early and no frame change is sent.
            /// </summary>
            private void ApplyCustomTitle(bool force)
            {
                bool wanted = this.owner.DomWindowCustomTitle;
                if (!force && wanted == this.customTitle)
                {
                    return;
                }
                this.customTitle = wanted;
                try
                {
                    if (this.IsHandleCreated)
                    {
                        // Flags 55 combine SWP_NOSIZE, SWP_NOMOVE, SWP_NOZORDER, SWP_NOACTIVATE
                        // and SWP_FRAMECHANGED: nothing moves, but Windows recalculates the frame.
                        DomWindowForm.SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, 55u);
                    }
                }
                catch
                {
                }
                this.Invalidate();
            }

            private MouseEventArgs AdjustMouseArgs(MouseEventArgs e)
            {
                // With the custom title, Y is made relative to the area below the 28 px band, the
                // same shift WndProc applies to rowHitAreas; otherwise the original args instance
                // is returned.
                return this.customTitle ? new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y - TitleBarHeight, e.Delta) : e;
            }

            /// <summary>
            /// Without a handle this does nothing, so it is called again from OnHandleCreated. Each
            /// attribute is set in its own try, so a failure on one leaves the other attempt
            /// intact.
            /// </summary>
            internal void RefreshDwmAttributes()
            {
                try
                {
                    if (!this.IsHandleCreated)
                    {
                        return;
                    }
                    int enabled = 1;
                    try
                    {
                        // DWM attribute 20 is the immersive dark mode flag and 19 is the number
                        // older Windows 10 builds used for it; both are set to 1.
                        DomWindowForm.DwmSetWindowAttribute(this.Handle, 20, ref enabled, 4);
                    }
                    catch
                    {
                    }
                    try
                    {
                        DomWindowForm.DwmSetWindowAttribute(this.Handle, 19, ref enabled, 4);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// The text must split into exactly four integers, with width in 260..4000, height in
            /// 240..4000, and the rectangle intersecting the working area of at least one screen.
            /// Anything else, or any exception, yields the fallback. Example: "100", "50", "200",
            /// "300" fails because 200 is below 260.
            /// </summary>
            private static Rectangle ParseBounds(string text)
            {
                Rectangle fallback = new Rectangle(120, 120, 460, 720);
                try
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        string[] parts = text.Split(new[] { global::Resources.TextResources.aT() }, StringSplitOptions.None);
                        int x, y, width, height;

                        if (parts.Length == 4 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) && int.TryParse(parts[2], out width) && int.TryParse(parts[3], out height) && width >= 260 && height >= 240 && width <= 4000 && height <= 4000)
                        {
                            Rectangle bounds = new Rectangle(x, y, width, height);
                            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
                            {
                                if (screen.WorkingArea.IntersectsWith(bounds))
                                {
                                    return bounds;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return fallback;
            }

            /// <summary>
            /// Three cases. A user close while closing but not yet requested is cancelled. A user
            /// close that is not requested, while the owner's _domWinKill is false, is cancelled
            /// and the window is minimized instead. Every other close, including non-user reasons,
            /// goes on to base.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                if (this.closing && !this.closeRequested && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                }
                else if (!this.closeRequested && !this.owner._domWinKill && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    this.WindowState = FormWindowState.Minimized;
                }
                else
                {
                    base.OnFormClosing(e);
                }
            }

            /// <summary>
            /// Effects are released first and the static event is left next, so a global recenter
            /// no longer reaches this form. The timer is stopped before the caches are disposed, so
            /// OnPollTick cannot tick into disposed brushes, pens or bitmaps. Every step has its
            /// own try so one failure does not skip the rest.
            /// </summary>
            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                this.ReleaseWindowEffects();
                try
                {
                    Indicator18.DomWinGlobalRecenter -= new Action(this.RecenterWindow);
                }
                catch
                {
                }
                try
                {
                    this.refreshTimer.Stop();
                    this.refreshTimer.Dispose();
                }
                catch
                {
                }
                try
                {
                    // The caches own their GDI objects; each one is disposed and the cache cleared
                    // so no disposed object can be handed out again.
                    foreach (SolidBrush brush in this.brushCache.Values)
                    {
                        brush.Dispose();
                    }
                    this.brushCache.Clear();
                }
                catch
                {
                }
                try
                {
                    foreach (Pen pen in this.penCache.Values)
                    {
                        pen.Dispose();
                    }
                    this.penCache.Clear();
                }
                catch
                {
                }
                try
                {
                    foreach (Font font in this.fontCache.Values)
                    {
                        font.Dispose();
                    }
                    this.fontCache.Clear();
                }
                catch
                {
                }
                try
                {
                    this.contextMenu?.Dispose();
                }
                catch
                {
                }
                try
                {
                    this.priceMenu?.Dispose();
                    this.orderMenu?.Dispose();
                    this.tooltip?.Dispose();
                    foreach (Bitmap bitmap in this.bitmapCache.Values)
                    {
                        bitmap.Dispose();
                    }
                    this.bitmapCache.Clear();
                }
                catch
                {
                }
                try
                {
                    this.levelCache.Dispose();
                }
                catch
                {
                }
                try
                {
                    this.bufferBitmap?.Dispose();
                    this.bufferBitmap = null;
                }
                catch
                {
                }
                try
                {
                    this.hooks?.Detach();
                }
                catch
                {
                }
                base.OnFormClosed(e);
            }

            protected override void OnLocationChanged(EventArgs e)
            {
                base.OnLocationChanged(e);
                // Only marks the bounds; SaveBoundsIfMoved writes them later, with a throttle.
                this.boundsDirty = true;
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                this.boundsDirty = true;
            }

            /// <summary>
            /// Saves only in the normal window state, so minimized or maximized bounds are never
            /// stored, and at most once per 800 ms. A call inside that time leaves boundsDirty set,
            /// so a later call saves. lastMoveTime starts at DateTime.MinValue, so the first call
            /// passes.
            /// </summary>
            internal void SaveBoundsIfMoved()
            {
                if (!this.boundsDirty || this.WindowState != FormWindowState.Normal)
                {
                    return;
                }
                if ((DateTime.UtcNow - this.lastMoveTime).TotalMilliseconds < 800d)
                {
                    return;
                }
                this.lastMoveTime = DateTime.UtcNow;
                // Both are updated before the write, so a write that throws is not retried until
                // the bounds change again.
                this.boundsDirty = false;
                try
                {
                    // Writes X, Y, width and height joined by the same separator resource
                    // ParseBounds splits on; 300,200,500,800 reads back as the same rectangle if
                    // it lies on a screen.
                    this.owner.DomWindowBounds = this.Bounds.X.ToString() + global::Resources.TextResources.aT() + this.Bounds.Y.ToString() + global::Resources.TextResources.aT() + this.Bounds.Width.ToString() + global::Resources.TextResources.aT() + this.Bounds.Height.ToString();
                    this.owner.InvalidateSettingsCache();
                }
                catch
                {
                }
            }

            internal void SetTopMost(bool topMost)
            {
                // Skips the call only when the last applied value and the live TopMost both match;
                // if setting throws, topMostApplied stays as it was, so the next call tries again.
                if (this.topMostApplied == topMost && this.TopMost == topMost)
                {
                    return;
                }
                try
                {
                    this.TopMost = topMost;
                    this.topMostApplied = topMost;
                }
                catch
                {
                }
            }

            internal void RecenterWindow()
            {
                try
                {
                    // The static recenter event can be raised on any thread, so the call is posted
                    // to the UI thread with BeginInvoke and the work runs there.
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new Action(this.RecenterWindow));
                        return;
                    }
                    // The old center is kept in previousCenterTick before centerTick is reset to
                    // long.MinValue, the not-centered value, and the center lock is released.
                    this.previousCenterTick = this.centerTick;
                    this.centerTick = long.MinValue;
                    this.centerLocked = false;
                    if (this.owner.DomResetRecentOnRecenter)
                    {
                        this.owner.DomClearRecent();
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Records the message and its UTC time and prefers the last snap position. If either
            /// coordinate is negative, the current mouse position is used instead, clamped to the
            /// client size with Y counted from below the title band. Example: client 460 x 720 with
            /// custom title and mouse at (500, 10) gives 460 and 0.
            /// </summary>
            internal void ShowStatus(string message)
            {
                this.statusMessage = message;
                this.statusTicks = DateTime.UtcNow.Ticks;
                this.statusX = this.lastSnapFlag;
                this.statusY = this.lastSnapValue;
                if (this.statusX < 0 || this.statusY < 0)
                {
                    try
                    {
                        Point point = this.PointToClient(Control.MousePosition);
                        this.statusX = Math.Max(0, Math.Min(point.X, this.ClientSize.Width));
                        this.statusY = Math.Max(0, Math.Min(point.Y - this.TitleBarOffset(), this.ClientSize.Height));
                    }
                    catch
                    {
                        this.statusX = -1;
                        this.statusY = -1;
                    }
                }
            }

            /// <summary>
            /// With count ≤ 0, a width results only when extra is positive. Otherwise the total,
            /// BarScale.FindLevelIndex(count) plus extra, gives 0 below 2 and is capped at 45 before the second
            /// conversion.
            /// </summary>
            private static int ComputeTrailWidth(int count, int extra)
            {
                if (count <= 0)
                {
                    return extra > 0 ? (int)Math.Round(BarScale.LevelForIndex(2)) : 0;
                }
                int total = BarScale.FindLevelIndex(count) + extra;
                if (total < 2)
                {
                    return 0;
                }
                // Math.Round(double) rounds halves to even, so a level of 2.5 becomes 2 and 3.5
                // becomes 4.
                return (int)Math.Round(BarScale.LevelForIndex(Math.Min(45, total)));
            }
    
            private Indicator18 owner;
    
            /// <summary>
            /// volatile, so a write from any thread is seen by the next check in WndProc; while
            /// true, input and hotkeys are dropped and a user close is cancelled unless
            /// closeRequested is set.
            /// </summary>
            private volatile bool closing;
    
            private long paintTicks;
    
            private Bitmap bufferBitmap;
    
            /// <summary>
            /// Lets OnFormClosing pass a user close to base even while closing is set.
            /// </summary>
            private bool closeRequested;
    
            /// <summary>
            /// The form owns the brushes, pens and fonts in these caches and disposes them in
            /// OnFormClosed.
            /// </summary>
            private readonly Dictionary<int, SolidBrush> brushCache;
    
            private readonly Dictionary<long, Pen> penCache;
    
            private readonly Dictionary<int, Font> fontCache;
    
            private readonly System.Windows.Forms.Timer refreshTimer;
    
            private DateTime lastMoveTime;
    
            internal float scaleUnit;
    
            /// <summary>
            /// Rectangles in coordinates below the title band; a WM_NCHITTEST point inside one of
            /// them becomes HTCLIENT instead of caption.
            /// </summary>
            internal readonly List<ValueTuple<Rectangle, int>> rowHitAreas;
    
            /// <summary>
            /// long.MinValue means no center yet; RecenterWindow resets it to that value.
            /// </summary>
            internal long centerTick;
    
            internal long previousCenterTick;
    
            internal Color bidColor;
    
            internal Color askColor;
    
            internal Color textColor;
    
            internal Color mutedColor;
    
            /// <summary>
            /// Cleared by RecenterWindow together with the center reset.
            /// </summary>
            internal bool centerLocked;
    
            internal double referenceValue1;
    
            internal bool referenceFlag1;

            private DateTime referenceTime;
    
            internal double referenceValue2;
    
            internal bool referenceFlag2;
    
            internal double referenceValue3;
    
            internal bool referenceFlag3;
    
            internal long lastDataTicks;
    
            /// <summary>
            /// volatile, so a request set from another thread is visible on the UI thread's next
            /// read.
            /// </summary>
            internal volatile bool forceRedraw;
    
            internal long statusTicks;
    
            private ContextMenuStrip contextMenu;
    
            private bool boundsDirty;
    
            private bool topMostApplied;
    
            /// <summary>
            /// The custom-title state last applied by ApplyCustomTitle, which WndProc,
            /// AdjustMouseArgs and TitleBarOffset read.
            /// </summary>
            private bool customTitle;
    
            /// <summary>
            /// Height of the custom title band in pixels: the hit-test band, the mouse Y shift and
            /// the status Y offset all use it.
            /// </summary>
            internal const int TitleBarHeight = 28;
    
            private bool commandActive;
    
            internal TextBox commandBox;
    
            private double commandValue;
            private bool commandPending;
    
            internal double trackedValue;
    
            internal bool trackedFlag;
    
            internal long trackedTicks;
    
            internal long lastTickCheck;
    
            internal bool ownerStateFlag;
    
            internal long lastOwnerX;
    
            internal long ownerStateTicks1;
    
            internal long lastRefreshDeadline;
    
            internal long ownerStateTicks2;
    
            internal bool ownerStateChanged;
    
            internal int layoutValue1;
    
            internal int layoutValue2;
    
            internal int minRecenterWidth;
    
            internal int layoutValue3;
    
            internal int layoutValue4;
    
            internal int layoutValue5;
    
            internal int layoutValue6;
    
            internal int layoutValue7;
    
            internal int layoutValue8;
    
            internal long layoutTicks;
    
            internal readonly List<double> upperMarks;
            internal readonly List<double> lowerMarks;

            internal readonly DomLadderRows rowCache;

            internal readonly BarScale priceScale;

            internal readonly BarScale volumeScale;

            internal readonly DomFlowState levelCache;

            internal string cachedText1;

            internal string cachedText2;

            internal long cachedKey1;

            internal long cachedKey2;

            internal readonly float[] volumeHistory;

            internal readonly long[] timeHistory;

            internal readonly double[] priceHistory;

            internal readonly global::App.Licensing.LevelSelector elements;

            internal string cachedText3;

            internal string cachedText4;

            internal long cachedKey3;

            internal float cachedWidth1;

            internal float cachedWidth2;

            internal double[] sampleValues;

            internal float[] samplePositions;

            internal string statusMessage;

            internal int statusX;

            internal int statusY;

            internal readonly Dictionary<long, string> rowTexts;

            private string lastFilterText;

            internal readonly List<ValueTuple<Rectangle, long>> ladderHitAreas;

            private long lastCommandKey;

            internal string trackedText;

            internal int lastConfigRevision;

            internal int lastMarkRevision;

            internal int lastOwnerFlag;

            internal int lastOwnerLimit;

            internal long ownerStateKey;

            internal int lastOwnerKey;

            internal int lastOwnerKeyBase;

            /// <summary>
            /// ShowStatus and the mark hotkey use this pair as an x, y position; -1 in either one
            /// means unset.
            /// </summary>
            internal int lastSnapFlag;

            internal int lastSnapValue;
    
            internal Rectangle ladderBounds;
    
            internal int currentRowIndex;
    
            private bool scrollActive;
    
            private int scrollStart;
    
            private int scrollOffset;
    
            internal Rectangle headerBounds;
    
            private bool resizeActive;
    
            private int resizeStart;
    
            private int resizeOffset;
    
            internal DomSnapshot snapshot;
    
            internal double snapshotValue;
    
            internal bool snapshotFlag;
    
            internal string snapshotText;
    
            internal int snapshotIndex1;
    
            internal int snapshotIndex2;
    
            internal int snapshotIndex3;
    
            internal int snapshotIndex4;
    
            internal long snapshotTicks;
    
            internal readonly List<ValueTuple<Rectangle, string>> labelRects;
    
            internal readonly List<ValueTuple<Rectangle, string, int>> labelRectsWithIndex;
    
            internal int hoverLabelIndex;

            internal Rectangle selectionBounds;

            internal int rowHighlight;

            internal int savedRowHighlight;
    
            internal readonly Dictionary<int, string> levelTexts;
    
            internal readonly List<ValueTuple<Rectangle, int>> leftButtonAreas;
    
            internal readonly List<ValueTuple<Rectangle, int>> rightButtonAreas;
    
            private TextBox filterBox;
    
            private ToolTip tooltip;
    
            private static bool? cachedSystemFlag;
            private int dragIndex;
            private int dragStartIndex;

            /// <summary>
            /// Width limit of the title measurement; MeasureTitleSize uses the same 340 as a
            /// literal.
            /// </summary>
            private const int MaxTitleWidth = 340;

            private const int MenuGap = 9;

            private const int TitlePadding = 7;

            /// <summary>
            /// WordBreak wraps the title at the width limit; NoPrefix shows an ampersand as itself
            /// instead of as a mnemonic underline.
            /// </summary>
            private const TextFormatFlags TitleTextFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            private string statusText;

            private long lastCloseClickTicks;

            private ContextMenuStrip priceMenu;

            private ContextMenuStrip orderMenu;

            private readonly Dictionary<long, Bitmap> bitmapCache;

            private Palette palette;

            private bool paletteReady;

            private global::App.Planning.WindowSnapper hooks;

            internal string captionText;

            private Point mouseDownPoint;

            private bool mouseDownActive;

            /// <summary>
            /// Restore rectangle captured on minimize or maximize; it is cleared after the next
            /// outermost position change in the normal state.
            /// </summary>
            private Rectangle savedRestoreBounds;

            /// <summary>
            /// Nesting depth of WM_WINDOWPOSCHANGED inside WndProc; it is back at 0 after the
            /// outermost one returns.
            /// </summary>
            private int windowPosDepth;

            private readonly Dictionary<ToolStripItem, string> iconByItem;

            private ContextMenuStrip dropDownMenu;

            /// <summary>
            /// Target of the open drop-down that the mark hotkey uses; 0 means none.
            /// </summary>
            private long dropDownTarget;
            internal int lastRenderCount;

            /// <summary>
            /// WndProc compares the WM_HOTKEY wParam with these values: 20301 marks, while 20306
            /// and 20307 both recenter.
            /// </summary>
            private const int MarkHotKeyId = 20301;

            private const int RecenterHotKeyId = 20306;

            private const int TitleBarAttribute = 20307;
            private IntPtr hotKeyHandle;

            private bool pendingAction;
            private IntPtr dcHandle;
            private IntPtr bitmapHandle;

            private long pendingActionDeadline;
            private bool optionFlag1;

            private bool optionFlag2;

            private bool optionFlag3;
            internal DomPanelLayout row;
            
            internal bool layoutFlag1;

            internal bool layoutFlag2;

            internal bool layoutFlag3;

            internal bool layoutFlag4;

            internal long lastChangeTicks;
            private int bufferWidth;
            private int pendingValue;
            private bool isPainting;
            private bool paintRequested;
            private bool inForcedPaint;
            private bool firstPaint;

            /// <summary>
            /// The raster-operation code SRCCOPY for BitBlt: the source pixels are copied to the
            /// destination unchanged.
            /// </summary>
            private const int RasterCopy = 13369376;

            // Ladder geometry of the last paint, read by the mouse handlers: body x range, body
            // top (minRecenterWidth) and bottom, rows, row height, gap row and gap height, the
            // first row's tick key and ticks per row.
            internal int ladderLeft, ladderRight, ladderBottom, ladderRowCount, ladderRowHeight, ladderGeoOffset, ladderGeoFactor, ladderTicksPerRow;
            /// <summary>
            /// long.MinValue marks viewCenterKey and editingKey as unset, and markStepTicks starts
            /// at 1 so it is never zero before it is set.
            /// </summary>
            internal long ladderBaseKey, viewCenterKey = long.MinValue, markStepTicks = 1, menuPriceTicks, editingKey = long.MinValue;
            internal bool manualScroll;
            // Hit areas of the last paint: EQ sliders and value boxes (row index), resize grips.
            internal readonly List<ValueTuple<Rectangle, int>> sliderRects = new List<ValueTuple<Rectangle, int>>(5);
            internal readonly List<ValueTuple<Rectangle, int>> sliderValueRects = new List<ValueTuple<Rectangle, int>>(5);
            internal Rectangle tapeGripRect, flowGripRect, hoveredArea;
            internal int hoveredKind = -1, sliderDragIndex = -1;
            private bool tapeResizing, flowResizing, columnDragging;
            private int tapeResizeStartX, tapeResizeStartWidth, flowResizeStartX, flowResizeStartWidth, resizeColumnStartX, resizeColumnStartWidth;
            private string dragColumn, resizeColumn;
            private Point dragColumnStart;
            internal long lastMouseMoveTicks, lastInputTicks;
            // Paint pipeline state.
            private bool invalidatedSinceBlit, recentActivity;
            internal bool overlayRequested;
            private Bitmap snapshotBitmap;
            private long handoverTicks;
            private bool markHotKeyRegistered, recenterHotKeyRegistered, spaceHotKeyRegistered;
            private bool? captionFontInstalled;
            internal float fontSize = 9f;
            internal string totalText;
            /// <summary>
            /// Both arrays hold 64 entries, the same length as sampleValues and samplePositions.
            /// </summary>
            internal double[] dqSegSz = new double[64];
            internal float[] dqSegAh = new float[64];
            // Note page of the current symbol.
            private bool pageLoaded;
            private string pageSymbol;
            // Position of this symbol, refreshed by RefreshPositionStats.
            private DateTime lastPositionRefresh;
            internal double netPosition, grossPnl, averagePrice, pnlTicks, lastNetPosition;
            internal bool hasPositionData, hasGrossPnl, hasAveragePrice, hasPnlTicks, hasLastNetPosition;
            /// <summary>
            /// Each list starts with room for four prices and grows as needed.
            /// </summary>
            internal readonly List<double> stopPrices = new List<double>(4), targetPrices = new List<double>(4);
            // Tape tooltip texts and their keys, tape-alert baseline, dial needle, hover settle
            // key and time, overlay vetoes.
            internal string cto, ctp, ctw, cty;
            internal int ctq = int.MinValue;
            internal long ctr = long.MinValue, ctz = long.MinValue, cub, cuv, cve = long.MinValue, cvf;
            internal float cua = -1f;
            internal bool cya, cyb;
        }
    }
}
