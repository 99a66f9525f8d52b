/*
 * A standalone window paints the trades published in the shared s_btwPub snapshot on every
 * repaint, driven by a 200ms timer. Each paint reads the snapshot once, filters its records by
 * side (filterKind) and minimum volume (extraBars), and draws the custom header, the toolbar and
 * the rows through ChartThemes. The hit rectangles stored during painting are what the hit tests
 * read later. Until the first paint they are empty, so HitTestButton returns -1. StepValue and
 * BeginEdit change the volume threshold, save settings and request a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using App.Planning;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        #region Trade list window

        /// <summary>
        /// A published state read by the paint. Defaults give an empty item list, tick 0.01 and the
        /// default caption.
        /// </summary>
        private sealed class BubbleTapeSnapshot
        {
            public int Precision;
            public Color PrimaryColor;
            public Color SecondaryColor;
            public bool IsHighlighted;
            public long Timestamp;
            public ChartThemes.TradeRecord[] Items = new ChartThemes.TradeRecord[0];
            public double TickSize = 0.01;
            public string Caption = Resources.TextResources.DefaultSymbolName();
        }

        /// <summary>
        /// Boxes a single TradeRecord in a reference type.
        /// </summary>
        private sealed class BubbleTapeSyrotor
        {
            public ChartThemes.TradeRecord Item;
        }

        /// <summary>
        /// The trade list window: a standalone resizable form with its own header and toolbar bars, driven by a 200ms clock,
        /// that lists the published trades filtered by side and minimum size.
        /// </summary>
        private sealed partial class BtwForm : Form
        {
            /// <summary>Reads the native maximized flag.</summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
            private static extern bool IsZoomed(IntPtr hWnd);

            /// <summary>Sets a Desktop Window Manager attribute on the window.</summary>
            [System.Runtime.InteropServices.DllImport("dwmapi.dll", SetLastError = false)]
            private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

            /// <summary>Asks Win32 to repaint the given parts of the window.</summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
            private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

            /// <summary>
            /// Win32 SendMessage: delivers a message to the window synchronously and returns its
            /// result.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// Returns the handle of the window currently in the foreground.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
            private static extern IntPtr GetForegroundWindow();

            private readonly System.Windows.Forms.Timer refreshTimer;        // 200ms clock
            /// <summary>
            /// Index of the first visible row; it is clamped on every paint.
            /// </summary>
            private int scrollOffset;
            private int modeOverride;                                        // 0 = follow the snapshot, otherwise the forced theme mode
            /// <summary>
            /// Restored by LoadSettings, copied to TopMost in the constructor, and drawn as the
            /// active state of the pin button.
            /// </summary>
            private bool keepOnTop;
            private const int ControlSize = 30;
            private const int HeaderHeight = 28;
            /// <summary>
            /// The three header button rectangles are written by DrawHeader and read by
            /// HitTestButton.
            /// </summary>
            private Rectangle minimizeButtonBounds;
            private Rectangle maximizeButtonBounds;
            private Rectangle closeButtonBounds;
            /// <summary>
            /// 0 shows all sides; 1 or -1 keeps only records whose Side equals it, matching the
            /// three toolbar segments.
            /// </summary>
            private int filterKind;
            /// <summary>
            /// Minimum record Volume to list; 0 means no extra filter, and the count box then shows
            /// the baseline value.
            /// </summary>
            private int extraBars;
            /// <summary>
            /// The toolbar rectangles below are refreshed by each DrawToolbar call.
            /// </summary>
            private Rectangle firstButtonRect;
            private Rectangle secondButtonRect;
            private Rectangle thirdButtonRect;
            private Rectangle firstToolButtonBounds;
            private Rectangle fifthButtonRect;
            private Rectangle countBoxBounds;
            private Rectangle middleButtonBounds;
            private Rectangle rightmostButtonBounds;
            private Rectangle leftmostButtonBounds;
            /// <summary>
            /// Non-null while an inline editor is open, which blocks a second one.
            /// </summary>
            private TextBox editBox;
            private Rectangle headerRect;
            private readonly WindowSnapper overlayHost;
            private long lastUpdateTicks;
            private readonly Font titleFont = new Font(Resources.TextResources.aD(), 9f, FontStyle.Bold);
            private readonly Font labelFont = new Font(Resources.TextResources.aD(), 8.25f);
            private readonly Font priceFont = new Font(Resources.TextResources.bR(), 8.5f);
            private readonly Font smallFont = new Font(Resources.TextResources.bR(), 8.5f, FontStyle.Bold);
            private readonly Font smallBoldFont = new Font(Resources.TextResources.aD(), 7f, FontStyle.Bold);
            /// <summary>
            /// lastPaintedState starts at -1, so the first paint always applies the title bar
            /// style.
            /// </summary>
            private long lastHitTicks = -1L;
            /// <summary>
            /// Row index passed to DrawTradeRows as the hovered row.
            /// </summary>
            private int hoverBarIndex = -1;
            private int lastPaintedState = -1;
            private bool autoRefresh = true;
            private int hoveredButton = -1;                                  // header button the cursor is over (20, 21, 22), -1 = none
            private int hoverButton = -1;                                    // toolbar control the cursor is over, -1 = none
            private readonly ToolTip tooltip = new ToolTip();
            /// <summary>
            /// Column rectangles copied from the style after rows are drawn.
            /// </summary>
            private Rectangle[] buttonRects = new Rectangle[0];
            private string caption = Resources.TextResources.DefaultSymbolName();
            private double pendingValue = double.NaN;
            /// <summary>
            /// Row rectangles returned by DrawTradeRows; emptied when there is no snapshot.
            /// </summary>
            private List<Rectangle> barRects = new List<Rectangle>();
            /// <summary>
            /// The filtered records from the last paint.
            /// </summary>
            private ChartThemes.TradeRecord[] bars = new ChartThemes.TradeRecord[0];

            /// <summary>The list area below the header and toolbar bars.</summary>
            private Rectangle BodyBounds => new Rectangle(0, 58, ClientSize.Width, Math.Max(SwingLegLookback, ClientSize.Height - 28 - LifecycleLookback));

            /// <summary>
            /// LoadSettings runs before TopMost is set so a saved pin state takes effect, and the
            /// timer starts last, once the snapper exists.
            /// </summary>
            public BtwForm()
            {
                Text = Resources.TextResources.BBO();
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                MinimumSize = new Size(346, 220);
                ShowInTaskbar = true;
                KeyPreview = true;
                DoubleBuffered = true;
                // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, and
                // ResizeRedraw repaints the whole client on resize.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                LoadSettings();
                TopMost = keepOnTop;
                overlayHost = new WindowSnapper(this, new Func<int>(ToFlag), new Func<Color>(GetAccentColor), Resources.TextResources.BBo());
                refreshTimer = new System.Windows.Forms.Timer { Interval = 200 };
                refreshTimer.Tick += new EventHandler(OnRefreshTick);
                refreshTimer.Start();
            }

            /// <summary>
            /// With no override, a highlighted snapshot selects mode 2 and anything else, including
            /// no snapshot, selects mode 1.
            /// </summary>
            private int ResolveMode(BubbleTapeSnapshot snapshot) => modeOverride == 0 ? (snapshot != null && snapshot.IsHighlighted ? 2 : 1) : modeOverride;

            /// <summary>
            /// Reads s_btwPub into a local once, so the whole paint uses a single snapshot even if
            /// the field is replaced meanwhile.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                // Any exception while painting is swallowed, leaving whatever was already drawn.
                try
                {
                    BubbleTapeSnapshot snapshot = s_btwPub;
                    int mode = ResolveMode(snapshot);
                    // The title bar is only re-applied when the mode changes, and is dark for
                    // every mode except 2.
                    if (mode != lastPaintedState)
                    {
                        lastPaintedState = mode;
                        ApplyDarkTitleBar(mode != 2);
                    }

                    ChartThemes.ChartStyle style = new ChartThemes.ChartStyle { HeaderFont = titleFont, ValueFont = labelFont, SmallFont = priceFont, BodyFont = smallFont, LabelFont = smallBoldFont };
                    ChartThemes.ApplyTheme(mode, style);
                    // Without a snapshot, fixed fallback colors stand in for the published ones.
                    style.PositiveColor = snapshot != null ? snapshot.PrimaryColor : Color.FromArgb(90, 140, 185);
                    style.NegativeColor = snapshot != null ? snapshot.SecondaryColor : Color.FromArgb(160, 65, 90);
                    BackColor = style.BackgroundColor;

                    // A missing snapshot or a null Items array is treated as an empty list.
                    ChartThemes.TradeRecord[] all = (snapshot != null ? snapshot.Items : null) ?? new ChartThemes.TradeRecord[0];
                    List<ChartThemes.TradeRecord> filtered = new List<ChartThemes.TradeRecord>(all.Length);
                    foreach (ChartThemes.TradeRecord record in all)
                        if ((filterKind == 0 || record.Side == filterKind) && record.Volume >= extraBars) filtered.Add(record);
                    ChartThemes.TradeRecord[] visible = filtered.ToArray();
                    bars = visible;

                    DrawHeader(e.Graphics, style);
                    DrawToolbar(e.Graphics, style, snapshot != null ? snapshot.Precision : 0);
                    int rows = ChartThemes.CalculateVisibleRows(BodyBounds.Height);
                    // With 30 rows and 12 visible, the offset is capped at 18. With fewer items
                    // than visible rows the upper bound is negative, so the offset becomes 0.
                    scrollOffset = Math.Max(0, Math.Min(scrollOffset, visible.Length - rows));
                    int selectedIndex = FindBarIndex(visible, snapshot != null ? snapshot.TickSize : 0.01);

                    // The header and toolbar are still drawn; only the body shows the placeholder
                    // text.
                    if (snapshot == null)
                    {
                        using (SolidBrush background = new SolidBrush(style.BackgroundColor))
                        {
                            e.Graphics.FillRectangle(background, BodyBounds);
                        }
                        using (SolidBrush dimText = new SolidBrush(style.DimTextColor))
                        {
                            e.Graphics.DrawString(Resources.TextResources.BBP(), labelFont, dimText, OvPadL, 70f);
                        }
                        // Clearing the row rectangles keeps hover tests from matching rows that
                        // are no longer drawn.
                        barRects = new List<Rectangle>();
                        return;
                    }

                    barRects = ChartThemes.DrawTradeRows(e.Graphics, BodyBounds, visible, scrollOffset, hoverBarIndex, selectedIndex, snapshot.TickSize, snapshot.Precision, snapshot.Caption, DateTime.Now, style, null);
                    // Header and column bounds are only known after DrawTradeRows has filled them
                    // into the style.
                    headerRect = style.HeaderBounds;
                    buttonRects = style.ColumnBounds;
                    // A failure in the snapper overlay is ignored because the rest of the window
                    // is already drawn.
                    try
                    {
                        overlayHost?.Paint(e.Graphics);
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
            /// A light background (brightness above 0.5) gets a fixed pale gray. A dark one is
            /// darkened by 6 per channel, floored at 0: for example, (30, 32, 40) becomes (24, 26,
            /// 34).
            /// </summary>
            private static Color ComputeBorderColor(ChartThemes.ChartStyle style)
            {
                return style.BackgroundColor.GetBrightness() > 0.5f
                    ? Color.FromArgb(236, 239, 243)
                    : Color.FromArgb(Math.Max(0, style.BackgroundColor.R - 6), Math.Max(0, style.BackgroundColor.G - 6), Math.Max(0, style.BackgroundColor.B - 6));
            }

            /// <summary>
            /// Fills the 28px header bar with a separator at y 27. It then draws close, maximize
            /// and minimize in that order through the ref-state DrawButton, starting from
            /// state.buttonX at the right edge, and finally the title text.
            /// </summary>
            private void DrawHeader(Graphics g, ChartThemes.ChartStyle style)
            {
                DrawState state = default;
                state.owner = this;
                state.theme = style;
                state.graphics = g;
                Rectangle bar = new Rectangle(0, 0, ClientSize.Width, 28);
                using (SolidBrush fill = new SolidBrush(ComputeBorderColor(state.theme)))
                {
                    state.graphics.FillRectangle(fill, bar);
                }
                using (Pen line = new Pen(Color.FromArgb(MicroLogHeartbeatIntervalSec, state.theme.BorderColor)))
                {
                    state.graphics.DrawLine(line, 0, 27, bar.Right, 27);
                }
                state.buttonX = bar.Right;
                // The maximize button shows a different glyph while maximized.
                bool maximized = WindowState == FormWindowState.Maximized;
                FontState glyph = default;
                // The glyph font is created outside the using block and disposed in the finally.
                glyph.font = new Font(Resources.TextResources.ayc(), 9f);
                try
                {
                    using (Font titleTextFont = new Font(Resources.TextResources.aD(), 9f))
                    {
                        closeButtonBounds = DrawButton(22, Resources.TextResources.XG(), ref state, ref glyph);
                        maximizeButtonBounds = DrawButton(21, maximized ? Resources.TextResources.Xh() : Resources.TextResources.XH(), ref state, ref glyph);
                        minimizeButtonBounds = DrawButton(20, Resources.TextResources.XK(), ref state, ref glyph);
                        float textHeight = state.graphics.MeasureString(Resources.TextResources.vI(), titleTextFont).Height;
                        // The clip runs from x 10 to state.buttonX minus TG_TRAIL_N, as left by
                        // the button calls, and is at least 1px wide. The saved clip is restored
                        // afterwards so later drawing is not cut off.
                        Region savedClip = state.graphics.Clip;
                        state.graphics.SetClip(new Rectangle(10, 0, Math.Max(1, state.buttonX - TG_TRAIL_N), 27), CombineMode.Intersect);
                        try
                        {
                            using (SolidBrush textBrush = new SolidBrush(state.theme.MutedTextColor))
                            {
                                // The text is centered vertically within the 27px above the
                                // separator line.
                                state.graphics.DrawString(Text, titleTextFont, textBrush, 10f, (27f - textHeight) / 2f);
                            }
                        }
                        finally
                        {
                            state.graphics.Clip = savedClip;
                        }
                    }
                }
                finally
                {
                    if (glyph.font != null) glyph.font.Dispose();
                }
            }

            /// <summary>
            /// Returns 22, 21 or 20 for close, maximize or minimize, and -1 below the header or
            /// over no button, using the bounds from the last paint.
            /// </summary>
            private int HitTestButton(Point point)
            {
                if (point.Y >= 28) return -1;
                if (closeButtonBounds.Contains(point)) return 22;
                if (maximizeButtonBounds.Contains(point)) return 21;
                if (minimizeButtonBounds.Contains(point)) return 20;
                return -1;
            }

            /// <summary>
            /// The count argument receives the snapshot's Precision. The bar starts at y 28, with
            /// its bottom line at 57 matching the body's top at 58.
            /// </summary>
            private void DrawToolbar(Graphics g, ChartThemes.ChartStyle style, int count)
            {
                Rectangle bar = new Rectangle(0, 28, ClientSize.Width, LifecycleLookback);
                bool light = style.BackgroundColor.GetBrightness() > 0.5f;
                // Uses the same light-or-darkened fill as ComputeBorderColor.
                using (SolidBrush fill = new SolidBrush(light ? Color.FromArgb(236, 239, 243) : Color.FromArgb(Math.Max(0, style.BackgroundColor.R - 6), Math.Max(0, style.BackgroundColor.G - 6), Math.Max(0, style.BackgroundColor.B - 6))))
                {
                    g.FillRectangle(fill, bar);
                }
                using (Pen line = new Pen(Color.FromArgb(90, style.BorderColor)))
                {
                    g.DrawLine(line, 0, 57, bar.Right, 57);
                }

                SmoothingMode savedSmoothing = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int x = 8;
                int top = 34;
                int height = TG_TRAIL_N;
                string[] labels = new string[] { Resources.TextResources.adb(), Resources.TextResources.mE(), Resources.TextResources.me() };
                // Maps segment index to filterKind: all, then 1, then -1.
                int[] kinds = new int[] { 0, 1, -1 };
                Rectangle[] segments = new Rectangle[3];
                // Each segment is its label width plus 14px, laid out left to right from x 8.
                for (int i = 0; i < 3; i++)
                {
                    int width = (int)g.MeasureString(labels[i], smallBoldFont).Width + 14;
                    segments[i] = new Rectangle(x, top, width, height);
                    x += width;
                }

                Rectangle group = Rectangle.FromLTRB(segments[0].Left, top, segments[2].Right, top + height);
                using (GraphicsPath groupPath = CreateRoundedPath(group, 4))
                {
                    using (Pen outline = new Pen(Color.FromArgb(120, style.BorderColor)))
                    {
                        g.DrawPath(outline, groupPath);
                    }
                }

                // Hover codes 0 to 2 are the segments. The other toolbar controls use 3 and 4
                // (tool buttons), 5 (pin), 6 (rightmost), 7 (count box) and 8 (leftmost).
                for (int i = 0; i < 3; i++)
                {
                    bool selected = filterKind == kinds[i];
                    bool hovered = hoverButton == i;
                    Color accent = i == 1 ? style.PositiveColor : i == 2 ? style.NegativeColor : style.AccentColor;
                    if (selected)
                    {
                        using (GraphicsPath selectedPath = CreateRoundedPath(Rectangle.Inflate(segments[i], -1, -1), 3))
                        {
                            // The selected fill is stronger on dark backgrounds (alpha 80).
                            using (SolidBrush selectedFill = new SolidBrush(Color.FromArgb(light ? MicroLogHeartbeatIntervalSec : 80, accent)))
                            {
                                g.FillPath(selectedFill, selectedPath);
                            }
                        }
                    }
                    else if (hovered)
                    {
                        using (SolidBrush hoverFill = new SolidBrush(Color.FromArgb(24, style.TextColor)))
                        {
                            g.FillRectangle(hoverFill, Rectangle.Inflate(segments[i], -1, -1));
                        }
                    }
                    using (SolidBrush textBrush = new SolidBrush(selected ? style.TextColor : style.MutedTextColor))
                    {
                        SizeF size = g.MeasureString(labels[i], smallBoldFont);
                        g.DrawString(labels[i], smallBoldFont, textBrush, segments[i].X + (segments[i].Width - size.Width) / 2f, top + (height - size.Height) / 2f);
                    }
                    // Separators are drawn only between segments, not after the last one.
                    if (i < 2)
                    {
                        using (Pen separator = new Pen(Color.FromArgb(70, style.BorderColor)))
                        {
                            g.DrawLine(separator, segments[i].Right, top + 3, segments[i].Right, top + height - 3);
                        }
                    }
                }
                firstButtonRect = segments[0];
                secondButtonRect = segments[1];
                thirdButtonRect = segments[2];

                x += DomSvaDiskCap;
                using (SolidBrush dimText = new SolidBrush(style.DimTextColor))
                {
                    SizeF size = g.MeasureString(Resources.TextResources.BBp(), smallBoldFont);
                    g.DrawString(Resources.TextResources.BBp(), smallBoldFont, dimText, (float)x, top + (height - size.Height) / 2f);
                    x += (int)size.Width + 2;
                }

                // Shows the user threshold when set, otherwise the count argument, using a format
                // string from resources.
                string countText = (extraBars > 0 ? extraBars : count).ToString(Resources.TextResources.cY(), CultureInfo.InvariantCulture);
                // The box is at least SwingLegLookback wide, or the text plus 10px.
                int countWidth = Math.Max(SwingLegLookback, (int)g.MeasureString(countText, smallFont).Width + 10);
                countBoxBounds = new Rectangle(x, top, countWidth, height);
                using (GraphicsPath countPath = CreateRoundedPath(countBoxBounds, 3))
                {
                    using (Pen countPen = new Pen(hoverButton == 7 ? Color.FromArgb(200, style.AccentColor) : Color.FromArgb(120, style.BorderColor)))
                    {
                        g.DrawPath(countPen, countPath);
                    }
                }
                using (SolidBrush countBrush = new SolidBrush(extraBars > 0 ? style.AccentColor : style.MutedTextColor))
                {
                    SizeF size = g.MeasureString(countText, smallFont);
                    g.DrawString(countText, smallFont, countBrush, x + (countWidth - size.Width) / 2f, top + (height - size.Height) / 2f);
                }

                x += countWidth + 3;
                firstToolButtonBounds = new Rectangle(x, top, height, height);
                fifthButtonRect = new Rectangle(x + height + 2, top, height, height);
                DrawButton(g, style, firstToolButtonBounds, Resources.TextResources.aG(), hoverButton == 3, false);
                DrawButton(g, style, fifthButtonRect, Resources.TextResources.Cl(), hoverButton == 4, false);

                // Three square buttons are right-aligned with an 8px margin and 4px gaps, placed
                // from the right edge leftwards.
                rightmostButtonBounds = new Rectangle(bar.Right - 8 - height, top, height, height);
                middleButtonBounds = new Rectangle(rightmostButtonBounds.Left - 4 - height, top, height, height);
                leftmostButtonBounds = new Rectangle(middleButtonBounds.Left - 4 - height, top, height, height);
                DrawButton(g, style, leftmostButtonBounds, Resources.TextResources.DefaultSymbolName(), hoverButton == 8, false);
                // The collapse icon takes the accent color while the list is scrolled.
                DrawCollapseIcon(g, style, leftmostButtonBounds, hoverButton == 8, scrollOffset > 0);
                DrawButton(g, style, rightmostButtonBounds, Resources.TextResources.DefaultSymbolName(), hoverButton == 6, false);
                DrawMinusIcon(g, style, rightmostButtonBounds, hoverButton == 6);
                DrawButton(g, style, middleButtonBounds, Resources.TextResources.DefaultSymbolName(), hoverButton == 5, keepOnTop);
                DrawPinIcon(g, style, middleButtonBounds, keepOnTop);
                // The smoothing mode is restored so row drawing is not affected.
                g.SmoothingMode = savedSmoothing;
            }

            /// <summary>
            /// Three 11px horizontal strokes spaced 3.5px apart around the center.
            /// </summary>
            private void DrawMinusIcon(Graphics g, ChartThemes.ChartStyle style, Rectangle bounds, bool hovered)
            {
                using (Pen pen = new Pen(hovered ? style.TextColor : style.MutedTextColor, 1.6f))
                {
                    float centerX = bounds.X + bounds.Width / 2f;
                    float centerY = bounds.Y + bounds.Height / 2f;
                    float halfWidth = 5.5f;
                    for (int row = -1; row <= 1; row++) g.DrawLine(pen, centerX - halfWidth, centerY + row * 3.5f, centerX + halfWidth, centerY + row * 3.5f);
                }
            }

            /// <summary>
            /// A top bar over an upward arrow; active overrides hover for the color.
            /// </summary>
            private void DrawCollapseIcon(Graphics g, ChartThemes.ChartStyle style, Rectangle bounds, bool hovered, bool active)
            {
                Color color = active ? style.AccentColor : hovered ? style.TextColor : style.MutedTextColor;
                float centerX = bounds.X + bounds.Width / 2f;
                float centerY = bounds.Y + bounds.Height / 2f;
                using (Pen pen = new Pen(color, 1.6f))
                {
                    g.DrawLine(pen, centerX - 5f, centerY - 5f, centerX + 5f, centerY - 5f);
                    g.DrawLine(pen, centerX, centerY - 2.5f, centerX, centerY + 5.5f);
                    g.DrawLine(pen, centerX - 3.5f, centerY + 1f, centerX, centerY - 2.5f);
                    g.DrawLine(pen, centerX + 3.5f, centerY + 1f, centerX, centerY - 2.5f);
                }
            }

            /// <summary>
            /// A filled square head, a crossbar and a needle below; smoothing is restored after
            /// drawing.
            /// </summary>
            private void DrawPinIcon(Graphics g, ChartThemes.ChartStyle style, Rectangle bounds, bool pinned)
            {
                float centerX = bounds.X + bounds.Width / 2f;
                float centerY = bounds.Y + bounds.Height / 2f;
                Color color = pinned ? style.TextColor : style.MutedTextColor;
                SmoothingMode savedSmoothing = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(color))
                {
                    using (Pen pen = new Pen(color, 1.4f))
                    {
                        g.FillRectangle(brush, centerX - 2.5f, centerY - 6f, 5f, 5f);
                        g.DrawLine(pen, centerX - 4.5f, centerY - 1f, centerX + 4.5f, centerY - 1f);
                        g.DrawLine(pen, centerX, centerY - 1f, centerX, centerY + 6f);
                    }
                }
                g.SmoothingMode = savedSmoothing;
            }

            /// <summary>
            /// Active takes precedence over hover. The rounded outline is always drawn, and the
            /// text is centered only when non-empty.
            /// </summary>
            private void DrawButton(Graphics g, ChartThemes.ChartStyle style, Rectangle bounds, string text, bool hovered, bool active = false)
            {
                if (active)
                {
                    using (GraphicsPath activePath = CreateRoundedPath(bounds, 3))
                    {
                        using (SolidBrush activeFill = new SolidBrush(Color.FromArgb(70, style.AccentColor)))
                        {
                            g.FillPath(activeFill, activePath);
                        }
                    }
                }
                else if (hovered)
                {
                    using (GraphicsPath hoverPath = CreateRoundedPath(bounds, 3))
                    {
                        using (SolidBrush hoverFill = new SolidBrush(Color.FromArgb(28, style.TextColor)))
                        {
                            g.FillPath(hoverFill, hoverPath);
                        }
                    }
                }
                using (GraphicsPath outlinePath = CreateRoundedPath(bounds, 3))
                {
                    using (Pen outline = new Pen(Color.FromArgb(active ? 200 : TAPE_ROLL_CAP, active ? style.AccentColor : style.BorderColor)))
                    {
                        g.DrawPath(outline, outlinePath);
                    }
                }
                if (text.Length > 0)
                {
                    using (SolidBrush textBrush = new SolidBrush(active ? style.TextColor : style.MutedTextColor))
                    {
                        SizeF size = g.MeasureString(text, labelFont);
                        g.DrawString(text, labelFont, textBrush, bounds.X + (bounds.Width - size.Width) / 2f + 0.5f, bounds.Y + (bounds.Height - size.Height) / 2f);
                    }
                }
            }

            /// <summary>
            /// Four quarter arcs of the given radius, clockwise from the top-left corner. The
            /// caller owns and disposes the path.
            /// </summary>
            private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                int diameter = radius * 2;
                path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
                path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// With baseline 10 and no threshold, +1 gives 11, and with Shift +10 gives 20.
            /// Stepping to 10 or below resets to 0, so the box falls back to the baseline.
            /// </summary>
            private void StepValue(int step)
            {
                int baseline = s_btwPub?.Precision ?? 0;
                int current = extraBars > 0 ? extraBars : baseline;
                int multiplier = (Control.ModifierKeys & Keys.Shift) != 0 ? 10 : 1;
                int next = current + step * multiplier;
                extraBars = next <= baseline ? 0 : next;
                // The scroll position is reset because the filtered list changes length.
                scrollOffset = 0;
                SaveSettings();
                Invalidate();
            }

            /// <summary>
            /// Opens at most one inline editor over the count box, styled with the last painted
            /// mode (at least 1).
            /// </summary>
            private void BeginEdit(string initial = null)
            {
                LevelEditor editor = new LevelEditor();
                editor.owner = this;
                if (editBox != null) return;

                int baseline = s_btwPub?.Precision ?? 0;
                ChartThemes.ChartStyle style = new ChartThemes.ChartStyle();
                ChartThemes.ApplyTheme(lastPaintedState < 1 ? 1 : lastPaintedState, style);
                editor.editBox = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    Font = smallFont,
                    TextAlign = HorizontalAlignment.Center,
                    MaxLength = 7,
                    BackColor = style.BackgroundColor,
                    ForeColor = style.TextColor,
                    Text = initial ?? (extraBars > 0 ? extraBars : baseline).ToString(CultureInfo.InvariantCulture)
                };
                // The editor sits 3px inside the count box, at least 46px wide, and is centered
                // vertically.
                editor.editBox.Width = Math.Max(countBoxBounds.Width - 6, 46);
                editor.editBox.Location = new Point(countBoxBounds.X + 3, countBoxBounds.Y + (countBoxBounds.Height - editor.editBox.Height) / 2);
                editor.committed = false;
                // The editor's Commit handles closing; committed starts false.
                editor.onClose = new Action<bool>(editor.Commit);
                // The digit filter delegate is created once and cached in a static field, so every
                // editor shares it.
                editor.editBox.KeyPress += DigitOnlyFilter.keyPressHandler ?? (DigitOnlyFilter.keyPressHandler = new KeyPressEventHandler(DigitOnlyFilter.Instance.FilterDigits));
                editor.editBox.KeyDown += new KeyEventHandler(editor.OnEditKeyDown);
                editor.editBox.LostFocus += new EventHandler(editor.OnEditLostFocus);
                editBox = editor.editBox;
                Controls.Add(editor.editBox);
                editor.editBox.Focus();
                // Given initial text, the caret goes to its end; otherwise the current value is
                // selected for overwriting.
                if (initial != null) editor.editBox.SelectionStart = editor.editBox.Text.Length;
                else editor.editBox.SelectAll();
                // Hiding the tooltip can fail, and any exception from it is ignored.
                try
                {
                    tooltip.Hide(this);
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
