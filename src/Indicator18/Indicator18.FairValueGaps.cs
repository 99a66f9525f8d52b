/*
 * Finds three-bar price gaps in the chart history, keeps them in a cache for a bar window around
 * the visible area, and paints them as shaded boxes, along with their inverted zones and gaps
 * taken from a separate higher-timeframe history. DrawFvgIfEnabled is the per-paint entry point.
 * It asks FvgViewportWindow for a window, calls RebuildFvgCache when the bar count or window has
 * changed, and lets EnsureMTFFvgCache fetch and rebuild the higher-timeframe list through
 * RebuildFvgCacheMTF. The _fvgLast* and _fvgMTFLast* fields act as cache keys shared between these
 * calls. The remaining helpers pass the level arrays and _ptLkCount on to BandScanner, or derive
 * fade times and a price tolerance from them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using App.Licensing;
using Contracts;
using Trading;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // ---- 'LEVEL LIFECYCLE' FADE ----
        [InputParameter("Level lifecycle fade bars", 1019, 0, 50, 1, 0)]
        public int LevelLifecycleFadeBars = 10;

        // ---- FAIR VALUE GAP (FVG) - single source ----

        [InputParameter("Show inefficiency gaps (FVG, 3-bar imbalance)", 786)]
        public bool ShowFVG = false;

        /// <summary>
        /// Clamped to 10..500 wherever it is read. It is added to the left side of the viewport
        /// window so that gaps formed before the left edge and still reaching into view are found,
        /// and it sizes the fallback window of the last lookback bars.
        /// </summary>
        [InputParameter("Lookback bars (10-500)", 787, 10, 500, 10, 0)]
        public int FVGLookbackBars = 500;

        /// <summary>
        /// Multiplied by the symbol tick size, which falls back to 0.01, and the gap must be
        /// strictly larger. With a 0.25 tick and 3 ticks, minGap is 0.75, so a bullish gap needs
        /// next.Low above prev.High + 0.75.
        /// </summary>
        [InputParameter("Min gap ticks (3-50)", 788, 3, 50, 1, 0)]
        public int FVGMinGapTicks = 3;

        /// <summary>
        /// Clamped to 3..80 at draw time and used as the alpha of regular gap fills on the chart
        /// timeframe.
        /// </summary>
        [InputParameter("Fill alpha (3-80, default 10)", 789, 3, 80, 1, 0)]
        public int FVGAlpha = 10;

        [InputParameter("Show middle line (dashed center line)", 830)]
        public bool ShowFVGMiddleLine = true;

        /// <summary>
        /// Clamped to 0..3, where 0 is Solid, 1 is Dash, 2 is Dot and 3 is DashDot.
        /// </summary>
        [InputParameter("Middle line style (0=Solid / 1=Dash / 2=Dot)", 831, 0, 3, 1, 0)]
        public int FVGMiddleLineStyle = 1;

        [InputParameter("Show on-chart marker (▲▼)", 833)]
        public bool ShowFVGLabel = true;

        [InputParameter("Hide closed (filled) gaps", 834)]
        public bool HideClosedFVG = false;

        /// <summary>
        /// Filters regular and higher-timeframe gaps only. Inverted zones are drawn before this
        /// filter is checked, so they appear for both directions.
        /// </summary>
        [InputParameter("Direction (0=Both / 1=Up only / 2=Down only)", 835, 0, 2, 1, 0)]
        public int FVGDirection = 0;

        /// <summary>
        /// Gates both the inversion search in RebuildFvgCache and the drawing. The flag is not part
        /// of the cache key, so the search only picks up a change at the next rebuild.
        /// </summary>
        [InputParameter("Show inverted gap (IFVG, default ON)", 836)]
        public bool ShowIFVG = true;

        [InputParameter("IFVG fill alpha (3-60, default 8)", 837, 3, 60, 1, 0)]
        public int IFVGAlpha = 8;

        /// <summary>
        /// Clamped to 0..1440 minutes, and 0 turns the second history off. Changing the value makes
        /// EnsureMTFFvgCache dispose the old history and start over.
        /// </summary>
        [InputParameter("Additional timeframe minutes (0=Off / 60=H1 default)", 838, 0, 1440, 1, 0)]
        public int FVGAdditionalTimeframeMin = 0;

        [InputParameter("MTF gap fill alpha (3-60, default 6)", 839, 3, 60, 1, 0)]
        public int FVGMTFAlpha = 6;

        /// <summary>
        /// Number of valid entries in the level arrays. The level helpers pass it as the bar count,
        /// and LevelLifeNowTk reads the entry just before it.
        /// </summary>
        private int _ptLkCount;

        // ---- FVG cache fields ----
        private readonly System.Collections.Generic.List<FvgGap> _fvgCache = new System.Collections.Generic.List<FvgGap>();
        /// <summary>
        /// Cache key for _fvgCache, made of bar count and window bounds. The value -1 means never
        /// built, which forces a rebuild on the first paint.
        /// </summary>
        private int _fvgLastTotalBars = -1;
        private int _fvgLastWinStart = -1;
        private int _fvgLastWinEnd = -1;

        // ---- FVG MTF cache fields ----
        private int _fvgMTFLastWinStart = -1;
        /// <summary>
        /// The window fields start at -1, and EnsureMTFFvgCache falls back to them only once both
        /// are non-negative and ordered.
        /// </summary>
        private int _fvgMTFLastWinEnd = -1;
        private readonly System.Collections.Generic.List<FvgGap> _fvgCacheMTF = new System.Collections.Generic.List<FvgGap>();
        /// <summary>
        /// Higher-timeframe history owned here. It is disposed before each refetch and when the
        /// timeframe changes.
        /// </summary>
        private TradingPlatform.BusinessLayer.HistoricalData _fvgMTFHistoricalData;
        /// <summary>
        /// Reset to -1 when the timeframe changes, so the next call always rebuilds the
        /// higher-timeframe list.
        /// </summary>
        private int _fvgMTFLastTotalBars = -1;
        /// <summary>
        /// -1 means no timeframe is active. DrawFvgIfEnabled sets it back to -1 when the feature is
        /// off, so re-enabling goes through the reset branch.
        /// </summary>
        private int _fvgMTFLastTimeframeMin = -1;
        /// <summary>
        /// MinValue makes the first elapsed-time check exceed 60 seconds, so history is fetched on
        /// the first call.
        /// </summary>
        private System.DateTime _fvgMTFLastFetchUtc = System.DateTime.MinValue;
        /// <summary>
        /// Forward search bound for FVG fill and IFVG inversion:
        /// about 48 hours of bars, clamped to 300..12000 (3000 when the interval is unknown).
        /// </summary>
        private static int FvgForwardMaxBars(long intervalTicks)
        {
            try
            {
                // Converts .NET ticks to seconds and allows 48 hours of bars. One-minute bars give
                // 2880. Five-second bars give 34560, clamped to 12000. Daily bars give 2, raised
                // to 300. Intervals under one second, or 0, return 3000.
                double sec = intervalTicks / (double)TimeSpan.TicksPerSecond;
                if (sec >= 1.0)
                {
                    int bars = (int)(172800.0 / sec); // 48 * 3600 = 172800 sec
                    return Math.Max(300, Math.Min(12000, bars));
                }
            }
            catch { }
            return 3000;
        }

        // =====================================================================
        // FVG 
        // =====================================================================
        /// <summary>
        /// Bar index window around the visible chart area, padded and aligned
        /// so that small scrolls do not force a cache rebuild.
        /// </summary>
        private bool FvgViewportWindow(TradingPlatform.BusinessLayer.HistoricalData hd, int totalBars,
            TradingPlatform.BusinessLayer.Chart.IChartWindow cw, int lookback, out int winStart, out int winEnd)
        {
            // The default window is the last lookback bars. It is left in place, with a false
            // result, whenever the visible range cannot be resolved.
            winStart = Math.Max(0, totalBars - lookback);
            winEnd = totalBars - 1;
            if (hd == null || cw == null || cw.CoordinatesConverter == null || totalBars < 4)
                return false;
            try
            {
                System.Drawing.Rectangle cr = cw.ClientRectangle;
                // Converts the pixel edges of the client area to times. They are swapped if
                // reversed so that the searches below can assume tLeft <= tRight.
                DateTime tLeft = cw.CoordinatesConverter.GetTime(cr.Left);
                DateTime tRight = cw.CoordinatesConverter.GetTime(cr.Right);
                if (tRight < tLeft)
                {
                    var tmp = tLeft; tLeft = tRight; tRight = tmp;
                }
                // Bars are ordered by TimeLeft: binary search for the visible range.
                int lo = 0, hi = totalBars - 1, iLeft = totalBars - 1;
                // Index i counts from the oldest bar and becomes an End-based offset through
                // totalBars - 1 - i. That makes TimeLeft rise with i. This search finds the
                // smallest i whose TimeLeft >= tLeft. If there is none, iLeft stays at the newest
                // bar.
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    var it = hd[totalBars - 1 - mid, SeekOriginHistory.End];
                    if (it != null && it.TimeLeft >= tLeft) { iLeft = mid; hi = mid - 1; }
                    else lo = mid + 1;
                }
                lo = 0; hi = totalBars - 1; int iRight = 0;
                // Finds the largest i whose TimeLeft <= tRight. If every bar is later than the
                // right edge, iRight stays at 0.
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    var it = hd[totalBars - 1 - mid, SeekOriginHistory.End];
                    if (it != null && it.TimeLeft <= tRight) { iRight = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                if (iRight < iLeft) { int t = iLeft; iLeft = iRight; iRight = t; }
                // The MicroLogHeartbeatIntervalSec value is used as a padding count in bars on
                // both sides of the visible range.
                int pad = MicroLogHeartbeatIntervalSec;
                int newStart = iLeft - pad - lookback;
                int newEnd = iRight + pad;
                // Windows wider than 4000 bars are recentred on the visible middle. For example,
                // iLeft 1000 and iRight 6000 give c 3500 and the range 1500..5499, which drops the
                // lookback and padding.
                if (newEnd - newStart + 1 > 4000)
                {
                    int c = (iLeft + iRight) >> 1;
                    newStart = c - 2000;
                    newEnd = newStart + 4000 - 1;
                }
                // Snaps the start down to a multiple of 64 and the end up to the next multiple of
                // 64 minus one, for example 130..200 becoming 128..255. Small scrolls inside one
                // 64-bar block then keep the same cache key. A negative start rounds further down
                // and is then clamped to 0.
                newStart &= ~63;
                newEnd = ((newEnd >> 6) + 1 << 6) - 1;
                winStart = Math.Max(0, newStart);
                winEnd = Math.Min(totalBars - 1, newEnd);
                // A window shorter than three bars cannot hold a gap triple, so it reverts to the
                // default window and reports failure.
                if (winEnd < winStart + 2)
                { winStart = Math.Max(0, totalBars - lookback); winEnd = totalBars - 1; return false; }
                return true;
            }
            catch
            { winStart = Math.Max(0, totalBars - lookback); winEnd = totalBars - 1; return false; }
        }

        /// <summary>
        /// Draws fair value gaps, their inverted zones (IFVG) and higher-timeframe gaps.
        /// The cache is rebuilt when the bar count or the visible window changes.
        /// </summary>
        public void DrawFvgIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Draws nothing unless IsModuleActive accepts ShowFVG at ComponentRule.Level4.
            if (!this.IsModuleActive(this.ShowFVG, ComponentRegistry.ComponentRule.Level4))
            {
                return;
            }

            if (g == null || chartWindow == null)
            {
                return;
            }
            if (chartWindow.CoordinatesConverter == null)
            {
                return;
            }
            if (base.HistoricalData == null || base.HistoricalData.Count < 4)
            {
                return;
            }
            int n = (int)base.HistoricalData.Count;
            int lookback = Math.Max(10, Math.Min(500, this.FVGLookbackBars));
            bool okWin = FvgViewportWindow(base.HistoricalData, n, chartWindow, lookback,
                out int winStart, out int winEnd);
            // If the visible window cannot be resolved, the last good window is reused. A
            // transient failure then neither moves the cache key nor triggers a rebuild.
            if (!okWin && _fvgLastWinStart >= 0 && _fvgLastWinEnd >= _fvgLastWinStart)
            {
                winStart = _fvgLastWinStart;
                winEnd = _fvgLastWinEnd;
            }
            // The key is stored only after a rebuild succeeds, so a throwing rebuild is retried on
            // the next paint. RebuildFvgCache clears the list first, so until then the list holds
            // only the gaps added before the exception.
            if (n != _fvgLastTotalBars || winStart != _fvgLastWinStart || winEnd != _fvgLastWinEnd)
            {
                try
                {
                    RebuildFvgCache(n, winStart, winEnd);
                    _fvgLastTotalBars = n;
                    _fvgLastWinStart = winStart;
                    _fvgLastWinEnd = winEnd;
                }
                catch { }
            }

            // When the extra timeframe is off, its list and the timeframe key are cleared so that
            // nothing stale is drawn and a later enable starts fresh.
            int mtfMin = Math.Max(0, Math.Min(1440, this.FVGAdditionalTimeframeMin));
            if (mtfMin > 0)
            {
                // Exceptions are swallowed, and the higher-timeframe list keeps whatever it held
                // before.
                try { EnsureMTFFvgCache(mtfMin, chartWindow); } catch { }
            }
            else
            {
                _fvgCacheMTF.Clear();
                _fvgMTFLastTimeframeMin = -1;
            }

            // Settings are read and clamped once per paint rather than once per gap.
            int dir = Math.Max(0, Math.Min(2, this.FVGDirection));
            bool hideClosed = this.HideClosedFVG;
            bool showMid2 = this.ShowFVGMiddleLine;
            bool showLbl2 = this.ShowFVGLabel;
            bool showIFVG = this.ShowIFVG;
            int ifvgA = Math.Max(3, Math.Min(60, this.IFVGAlpha));
            int midStyle = Math.Max(0, Math.Min(3, this.FVGMiddleLineStyle));
            float midPenW = 1.0f;
            DashStyle midDash;
            switch (midStyle)
            {
                case 0: midDash = DashStyle.Solid; break;
                case 1: midDash = DashStyle.Dash; break;
                case 2: midDash = DashStyle.Dot; break;
                case 3: midDash = DashStyle.DashDot; break;
                default: midDash = DashStyle.Dash; break;
            }
            System.Drawing.Rectangle visibleRect = chartWindow.ClientRectangle;

            // Each gap has its own try block, so a failing coordinate conversion skips only that
            // gap.
            foreach (FvgGap f in _fvgCache)
            {
                try
                {
                    // The inverted zone runs from the fill bar's time to the inversion bar's time.
                    // If the gap has not inverted, it runs to the right of the client area. Its
                    // colours are those of the opposite direction's regular gap.
                    if (showIFVG && f.ClosedBar >= 0)
                    {
                        try
                        {
                            int ixL = (int)chartWindow.CoordinatesConverter.GetChartX(f.ClosedTimeUtc);
                            int ixR;
                            if (f.IfvgBar >= 0)
                                ixR = (int)chartWindow.CoordinatesConverter.GetChartX(f.IfvgTimeUtc);
                            else
                                ixR = visibleRect.Width;
                            // The zone is drawn only if it overlaps the client area horizontally.
                            // It is then clipped to the area and skipped if 2 px wide or narrower.
                            if (ixR > visibleRect.Left && ixL < visibleRect.Right)
                            {
                                ixL = Math.Max(ixL, visibleRect.Left);
                                ixR = Math.Min(ixR, visibleRect.Right);
                                if (ixR > ixL + 2)
                                {
                                    int iy1 = (int)chartWindow.CoordinatesConverter.GetChartY(f.Lo);
                                    int iy2 = (int)chartWindow.CoordinatesConverter.GetChartY(f.Hi);
                                    int iyTop = Math.Min(iy1, iy2);
                                    // Prices are turned into pixel rows, and the height is kept at
                                    // 2 px or more so that very thin gaps stay visible.
                                    int iyH = Math.Max(2, Math.Abs(iy2 - iy1));
                                    if (!(iyTop + iyH < visibleRect.Top || iyTop > visibleRect.Bottom))
                                    {
                                        Color inFill = f.IsBullish
                                            ? Color.FromArgb(ifvgA, 155, 114, 231)
                                            : Color.FromArgb(ifvgA, 97, 164, 245);
                                        using (var ifBr = new System.Drawing.SolidBrush(inFill))
                                            g.FillRectangle(ifBr, ixL, iyTop, ixR - ixL, iyH);

                                        Color inBorder = f.IsBullish
                                            ? Color.FromArgb(50, 111, 66, 193)
                                            : Color.FromArgb(50, 80, 131, 193);
                                        using (var ifPen = new System.Drawing.Pen(inBorder, 1))
                                        {
                                            ifPen.DashStyle = DashStyle.Dot;
                                            g.DrawRectangle(ifPen, ixL, iyTop, ixR - ixL, iyH);
                                        }

                                        // Text is drawn only inside boxes at least 14 px tall and
                                        // 30 px wide, and is centred in the box.
                                        if (showLbl2 && iyH >= 14 && (ixR - ixL) >= 30)
                                        {
                                            using (var ifFont = new System.Drawing.Font(Resources.TextResources.aD(), 7f, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))
                                            using (var ifTextBr = new System.Drawing.SolidBrush(Color.FromArgb(180, 230, 230, 230)))
                                            {
                                                string ifLbl = Resources.TextResources.adD() + (f.IsBullish ? Resources.TextResources.DS() : Resources.TextResources.Dr());
                                                SizeF ifSz = g.MeasureString(ifLbl, ifFont);
                                                float ifTx = ixL + (ixR - ixL) / 2f - ifSz.Width / 2f;
                                                float ifTy = iyTop + iyH / 2f - ifSz.Height / 2f;
                                                g.DrawString(ifLbl, ifFont, ifTextBr, ifTx, ifTy);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // The direction and hide-closed filters come after the inverted-zone drawing,
                    // so filled gaps can still show their inverted zone when HideClosedFVG is on.
                    if (dir == 1 && !f.IsBullish) continue;
                    if (dir == 2 && f.IsBullish) continue;
                    if (hideClosed && f.ClosedBar >= 0) continue;

                    // The box starts at the middle bar of the triple. It ends at the fill bar, or
                    // at the right of the client area while the gap is open.
                    int xs = (int)chartWindow.CoordinatesConverter.GetChartX(f.BarTimeUtc);
                    int xe;
                    if (f.ClosedBar >= 0)
                        xe = (int)chartWindow.CoordinatesConverter.GetChartX(f.ClosedTimeUtc);
                    else
                        xe = visibleRect.Width;
                    if (xe < visibleRect.Left || xs > visibleRect.Right) continue;
                    xs = Math.Max(xs, visibleRect.Left);
                    xe = Math.Min(xe, visibleRect.Right);
                    if (xe <= xs + 2) continue;

                    // For bullish gaps Hi holds prev.High and Lo holds next.Low, so Hi is the
                    // lower price. Taking Min and Abs gives the right top and height for either
                    // direction.
                    int yTopS = (int)chartWindow.CoordinatesConverter.GetChartY(f.Hi);
                    int yBotS = (int)chartWindow.CoordinatesConverter.GetChartY(f.Lo);
                    int yTop = Math.Min(yTopS, yBotS);
                    int h = Math.Max(2, Math.Abs(yBotS - yTopS));
                    if (yTop + h < visibleRect.Top || yTop > visibleRect.Bottom) continue;

                    // Uses the same green-free palette as the inverted zones but with the
                    // directions swapped: bullish gaps use the blue fill and bearish gaps the
                    // purple fill.
                    int a2 = Math.Max(3, Math.Min(80, this.FVGAlpha));
                    Color fill = f.IsBullish
                        ? Color.FromArgb(a2, 97, 164, 245)
                        : Color.FromArgb(a2, 155, 114, 231);
                    using (var br = new System.Drawing.SolidBrush(fill))
                        g.FillRectangle(br, xs, yTop, xe - xs, h);

                    Color border = f.IsBullish
                        ? Color.FromArgb(40, 80, 131, 193)
                        : Color.FromArgb(40, 111, 66, 193);
                    using (var pen = new System.Drawing.Pen(border, 1))
                        g.DrawRectangle(pen, xs, yTop, xe - xs, h);

                    // The middle line is drawn at half the box height in pixels, with the chosen
                    // dash style.
                    if (showMid2)
                    {
                        int yMid = yTop + h / 2;
                        Color mid = f.IsBullish
                            ? Color.FromArgb(220, 80, 131, 193)
                            : Color.FromArgb(220, 111, 66, 193);
                        using (var pen2 = new System.Drawing.Pen(mid, midPenW))
                        {
                            pen2.DashStyle = midDash;
                            g.DrawLine(pen2, xs, yMid, xe, yMid);
                        }
                    }
                    // The marker text is chosen from resource strings by direction and centred in
                    // the box when it is at least 14 by 30 px.
                    if (showLbl2 && h >= 14 && (xe - xs) >= 30)
                    {
                        string lbl2 = f.IsBullish ? Resources.TextResources.Dr() : Resources.TextResources.DS();
                        using (var font = new System.Drawing.Font(Resources.TextResources.aD(), 7.5f, System.Drawing.FontStyle.Bold))
                        using (var txtBr = new System.Drawing.SolidBrush(Color.FromArgb(220, 230, 230, 230)))
                        {
                            SizeF sz = g.MeasureString(lbl2, font);
                            float tx = xs + (xe - xs) / 2f - sz.Width / 2f;
                            float ty = yTop + h / 2f - sz.Height / 2f;
                            g.DrawString(lbl2, font, txtBr, tx, ty);
                        }
                    }
                }
                catch { }
            }

            // Higher-timeframe gaps use the same filters and clipping as chart gaps, but have no
            // inverted zone and no middle line. They get a dashed 1.2 px border and a corner
            // label.
            if (mtfMin > 0 && _fvgCacheMTF.Count > 0)
            {
                int mtfA = Math.Max(3, Math.Min(60, this.FVGMTFAlpha));
                // The label prefix depends on minutes. 1440 or more uses one resource string, and
                // 240..1439 another. 60..239 uses a prefix plus whole hours, so 120 gives the
                // prefix followed by 2. Below 60 uses a prefix plus minutes.
                string mtfLabel = mtfMin >= 1440 ? Resources.TextResources.adE()
                    : (mtfMin >= 240 ? Resources.TextResources.@add()
                    : (mtfMin >= 60 ? (Resources.TextResources.WX() + (mtfMin / 60).ToString())
                    : (Resources.TextResources.aE() + mtfMin.ToString())));
                foreach (FvgGap f in _fvgCacheMTF)
                {
                    try
                    {
                        if (dir == 1 && !f.IsBullish) continue;
                        if (dir == 2 && f.IsBullish) continue;
                        if (hideClosed && f.ClosedBar >= 0) continue;
                        int xs = (int)chartWindow.CoordinatesConverter.GetChartX(f.BarTimeUtc);
                        int xe = f.ClosedBar >= 0
                            ? (int)chartWindow.CoordinatesConverter.GetChartX(f.ClosedTimeUtc)
                            : visibleRect.Width;
                        if (xe < visibleRect.Left || xs > visibleRect.Right) continue;
                        xs = Math.Max(xs, visibleRect.Left);
                        xe = Math.Min(xe, visibleRect.Right);
                        if (xe <= xs + 2) continue;
                        int yTopS = (int)chartWindow.CoordinatesConverter.GetChartY(f.Hi);
                        int yBotS = (int)chartWindow.CoordinatesConverter.GetChartY(f.Lo);
                        int yTop = Math.Min(yTopS, yBotS);
                        int h = Math.Max(2, Math.Abs(yBotS - yTopS));
                        if (yTop + h < visibleRect.Top || yTop > visibleRect.Bottom) continue;

                        Color fill = f.IsBullish
                            ? Color.FromArgb(mtfA, 97, 164, 245)
                            : Color.FromArgb(mtfA, 155, 114, 231);
                        using (var br = new System.Drawing.SolidBrush(fill))
                            g.FillRectangle(br, xs, yTop, xe - xs, h);

                        Color border = f.IsBullish
                            ? Color.FromArgb(80, 80, 131, 193)
                            : Color.FromArgb(80, 111, 66, 193);
                        using (var pen = new System.Drawing.Pen(border, 1.2f))
                        {
                            pen.DashStyle = DashStyle.Dash;
                            g.DrawRectangle(pen, xs, yTop, xe - xs, h);
                        }

                        // The corner label needs a box at least 40 px wide, because it is drawn
                        // left-aligned, 4 px in and 2 px down from the top-left corner.
                        if (showLbl2 && h >= 14 && (xe - xs) >= 40)
                        {
                            string tag = mtfLabel + (f.IsBullish ? Resources.TextResources.adF() : Resources.TextResources.ade());
                            using (var font = new System.Drawing.Font(Resources.TextResources.aD(), 7.5f, System.Drawing.FontStyle.Bold))
                            using (var txtBr = new System.Drawing.SolidBrush(Color.FromArgb(200, 230, 230, 230)))
                                g.DrawString(tag, font, txtBr, xs + 4, yTop + 2);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Loads higher-timeframe history (refetched at most once a minute) and
        /// rebuilds its gap cache when the bar count or the visible window changes.
        /// </summary>
        private void EnsureMTFFvgCache(int tfMinutes, TradingPlatform.BusinessLayer.Chart.IChartWindow cw)
        {
            // A timeframe change discards the old history and list, and resets the bar-count key
            // so that a rebuild follows.
            if (tfMinutes != _fvgMTFLastTimeframeMin)
            {
                _fvgMTFHistoricalData?.Dispose();
                _fvgMTFHistoricalData = null;
                _fvgCacheMTF.Clear();
                _fvgMTFLastTotalBars = -1;
                _fvgMTFLastTimeframeMin = tfMinutes;
            }
            var nowUtcMTF = DateTime.UtcNow;
            // History is refetched when none is loaded or the last fetch is more than 60 seconds
            // old. Each fetch requests bars starting seven days before now.
            if (_fvgMTFHistoricalData == null
                || (nowUtcMTF - _fvgMTFLastFetchUtc).TotalSeconds > 60)
            {
                try
                {
                    if (base.Symbol == null) return;
                    // The previous history is disposed before being replaced, so only one instance
                    // is held at a time.
                    _fvgMTFHistoricalData?.Dispose();
                    var period = new Period(BasePeriod.Minute, tfMinutes);
                    var from = nowUtcMTF.AddDays(-7);
                    _fvgMTFHistoricalData = base.Symbol.GetHistory(period, from, default(DateTime));
                    _fvgMTFLastFetchUtc = nowUtcMTF;
                }
                catch { _fvgMTFHistoricalData = null; return; }
            }
            if (_fvgMTFHistoricalData == null) return;
            int n = _fvgMTFHistoricalData.Count;
            if (n < 4) return;
            int lookback = Math.Max(10, Math.Min(500, this.FVGLookbackBars));
            int winStart, winEnd;
            // The window is computed on the higher-timeframe history with the chart's time-based
            // converter, so it follows the same visible time range.
            bool okWin = FvgViewportWindow(_fvgMTFHistoricalData, n, cw, lookback,
                out winStart, out winEnd);
            if (!okWin && _fvgMTFLastWinStart >= 0 && _fvgMTFLastWinEnd >= _fvgMTFLastWinStart)
            {
                winStart = _fvgMTFLastWinStart;
                winEnd = _fvgMTFLastWinEnd;
            }
            // The same change-key rule as the chart cache, applied to the higher-timeframe fields.
            if (n != _fvgMTFLastTotalBars || winStart != _fvgMTFLastWinStart || winEnd != _fvgMTFLastWinEnd)
            {
                RebuildFvgCacheMTF(n, winStart, winEnd);
                _fvgMTFLastTotalBars = n;
                _fvgMTFLastWinStart = winStart;
                _fvgMTFLastWinEnd = winEnd;
            }
        }

        /// <summary>
        /// Detects gaps and their fills on the higher-timeframe history with the same rules as
        /// RebuildFvgCache, but runs no inversion search.
        /// </summary>
        private void RebuildFvgCacheMTF(int totalBars, int winStart, int winEnd)
        {
            _fvgCacheMTF.Clear();
            int s0 = Math.Max(0, winStart);
            // Capping at totalBars - 2 means the newest bar is never used as the third bar of a
            // triple. For example, totalBars 1000 and winEnd 999 give s1 998.
            int s1 = Math.Min(totalBars - 2, winEnd);
            double tick = 0.01;
            try { tick = base.Symbol?.TickSize ?? 0.01; } catch { }
            if (tick <= 0) tick = 0.01;
            double minGap = FVGMinGapTicks * tick;
            // Starting at s0 + 2 keeps the earliest bar of every triple (i - 2, i - 1, i) inside
            // the window.
            for (int i = s0 + 2; i <= s1; i++)
            {
                HistoryItemBar prev = null, mid = null, nxt = null;
                try
                {
                    int idxNext = totalBars - 1 - i;
                    int idxMid = totalBars - 1 - (i - 1);
                    int idxPrev = totalBars - 1 - (i - 2);
                    prev = _fvgMTFHistoricalData[idxPrev, SeekOriginHistory.End] as HistoryItemBar;
                    mid = _fvgMTFHistoricalData[idxMid, SeekOriginHistory.End] as HistoryItemBar;
                    nxt = _fvgMTFHistoricalData[idxNext, SeekOriginHistory.End] as HistoryItemBar;
                }
                catch { }
                if (prev == null || mid == null || nxt == null) continue;
                // Bullish when the third bar's low clears the first bar's high by more than
                // minGap. For example, prev.High 100.00, nxt.Low 100.80 and minGap 0.75 store the
                // gap with Lo 100.80 and Hi 100.00.
                if (nxt.Low > prev.High + minGap)
                {
                    _fvgCacheMTF.Add(new FvgGap { 
                        Prev = i - 2, Mid = i - 1, Next = i, 
                        BarTimeUtc = mid.TimeLeft,
                        Lo = nxt.Low, 
                        Hi = prev.High, IsBullish = true });
                }
                else if (nxt.High < prev.Low - minGap)
                {
                    _fvgCacheMTF.Add(new FvgGap { 
                        Prev = i - 2, Mid = i - 1, Next = i, 
                        BarTimeUtc = mid.TimeLeft,
                        Lo = prev.Low, Hi = nxt.High, 
                        IsBullish = false });
                }
            }
            // Converts the timeframe to .NET ticks for the forward bound. Sixty minutes is 3600
            // seconds, which gives 48 bars, raised to 300.
            int fillMaxMTF = FvgForwardMaxBars(_fvgMTFLastTimeframeMin > 0 ? (long)_fvgMTFLastTimeframeMin * 60L * 10000000L : 0L);
            foreach (FvgGap f in _fvgCacheMTF)
            {
                // The fill scan starts on the bar after the third bar of the triple and stops at
                // the forward bound or the newest bar.
                int end = Math.Min(totalBars, f.Next + 1 + fillMaxMTF);
                for (int j = f.Next + 1; j < end; j++)
                {
                    HistoryItemBar nb = null;
                    try
                    {
                        int idx = totalBars - 1 - j;
                        nb = _fvgMTFHistoricalData[idx, SeekOriginHistory.End] as HistoryItemBar;
                    }
                    catch { }
                    if (nb == null) continue;
                    // A gap counts as filled at the first close beyond its far side. For a bullish
                    // gap that is a close below prev.High. For a bearish gap it is a close above
                    // prev.Low. Closes inside the gap do not count.
                    bool closed = f.IsBullish ? nb.Close < f.Hi : nb.Close > f.Lo;
                    if (closed)
                    {
                        f.ClosedBar = j;
                        f.ClosedTimeUtc = nb.TimeLeft;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears and refills _fvgCache for the given window, in three passes: detection, fill, and
        /// then optionally inversion. ClosedBar and IfvgBar are treated as unset while negative.
        /// </summary>
        private void RebuildFvgCache(int totalBars, int winStart, int winEnd)
        {
            _fvgCache.Clear();
            int s0 = Math.Max(0, winStart);
            int s1 = Math.Min(totalBars - 2, winEnd);
            double tick = 0.01;
            try { tick = base.Symbol?.TickSize ?? 0.01; } catch { }
            if (tick <= 0) tick = 0.01;
            double minGap = FVGMinGapTicks * tick;
            for (int i = s0 + 2; i <= s1; i++)
            {
                HistoryItemBar prev = null, mid = null, nxt = null;
                try
                {
                    int idxNext = totalBars - 1 - i;
                    int idxMid = totalBars - 1 - (i - 1);
                    int idxPrev = totalBars - 1 - (i - 2);
                    prev = HistoricalData[idxPrev, SeekOriginHistory.End] as HistoryItemBar;
                    mid = HistoricalData[idxMid, SeekOriginHistory.End] as HistoryItemBar;
                    nxt = HistoricalData[idxNext, SeekOriginHistory.End] as HistoryItemBar;
                }
                catch { }
                if (prev == null || mid == null || nxt == null) continue;

                // A bearish gap is the mirror case: nxt.High must sit more than minGap below
                // prev.Low. Lo then holds the upper price (prev.Low) and Hi the lower price.
                if (nxt.Low > prev.High + minGap)
                {
                    _fvgCache.Add(new FvgGap
                    {
                        Prev = i - 2,
                        Mid = i - 1,
                        Next = i,
                        BarTimeUtc = mid.TimeLeft,
                        Lo = nxt.Low,
                        Hi = prev.High,
                        IsBullish = true
                    });
                }
                else if (nxt.High < prev.Low - minGap)
                {
                    _fvgCache.Add(new FvgGap
                    {
                        Prev = i - 2,
                        Mid = i - 1,
                        Next = i,
                        BarTimeUtc = mid.TimeLeft,
                        Lo = prev.Low,
                        Hi = nxt.High,
                        IsBullish = false
                    });
                }
            }

            // The forward bound comes from the chart's own bar interval through
            // ComputePtBarIntervalTicks.
            int fillMax = FvgForwardMaxBars(ComputePtBarIntervalTicks());
            foreach (FvgGap f in _fvgCache)
            {
                int end = Math.Min(totalBars, f.Next + 1 + fillMax);
                for (int j = f.Next + 1; j < end; j++)
                {
                    HistoryItemBar nb = null;
                    try
                    {
                        int idx = totalBars - 1 - j;
                        nb = HistoricalData[idx, SeekOriginHistory.End] as HistoryItemBar;
                    }
                    catch { }
                    if (nb == null) continue;
                    bool closed = f.IsBullish
                        ? nb.Close < f.Hi
                        : nb.Close > f.Lo;
                    if (closed)
                    {
                        f.ClosedBar = j;
                        f.ClosedTimeUtc = nb.TimeLeft;
                        break;
                    }
                }
            }

            // Inversion: first bar after the fill that touches the gap and closes through it.
            if (this.ShowIFVG)
            {
                foreach (FvgGap f in _fvgCache)
                {
                    // Only filled gaps are searched. The inversion bound counts fillMax bars from
                    // the fill bar, not from the triple.
                    if (f.ClosedBar < 0) continue;
                    int end = Math.Min(totalBars, f.ClosedBar + 1 + fillMax);
                    for (int j = f.ClosedBar + 1; j < end; j++)
                    {
                        HistoryItemBar nb = null;
                        try
                        {
                            int idx = totalBars - 1 - j;
                            nb = HistoricalData[idx, SeekOriginHistory.End] as HistoryItemBar;
                        }
                        catch { }
                        if (nb == null) continue;
                        // Because Hi and Lo together span the gap in either direction, this test
                        // is true when the bar's range overlaps the gap at all.
                        bool hit = nb.High >= f.Hi && nb.Low <= f.Lo;
                        if (!hit) continue;
                        // Inversion uses the same close rule as the fill. Example: bullish gap
                        // 100.00..100.80, filled by a close of 99.90. A later bar with high
                        // 100.10, low 99.50 and close 99.70 overlaps the gap and closes below
                        // 100.00, so it becomes IfvgBar.
                        bool closedDir = f.IsBullish
                            ? nb.Close < f.Hi
                            : nb.Close > f.Lo;
                        if (closedDir)
                        {
                            f.IfvgBar = j;
                            f.IfvgTimeUtc = nb.TimeLeft;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the forward scan on this indicator's own level arrays, with _ptLkCount as the
        /// number of valid entries.
        /// </summary>
        internal void AdvanceLevelLife(double price, long fromTk,
            bool requireDepart, double tol, LevelLifeState st)
            => AdvanceLevelLifeOn(levelTickTimes, levelLowPrices, levelHighPrices, _ptLkCount,
                price, fromTk, requireDepart, tol, st);

        /// <summary>
        /// Passes caller-supplied arrays and count through unchanged to BandScanner.ScanForward,
        /// which updates st.
        /// </summary>
        internal void AdvanceLevelLifeOn(long[] tk, double[] lo, double[] hi,
            int nb, double price, long fromTk, bool requireDepart, double tol, LevelLifeState st)
                => BandScanner.ScanForward(tk, lo, hi, nb, price, fromTk, requireDepart, tol, st);

        /// <summary>
        /// Same arrays and count as AdvanceLevelLife, but delegated to BandScanner.ScanLevel with a
        /// boundary and break side.
        /// </summary>
        internal void AdvanceLevelBreak(double boundary, bool breakBelow, long fromTk,
            double tol, LevelLifeState st)
            => BandScanner.ScanLevel(levelTickTimes, levelLowPrices, levelHighPrices,
                _ptLkCount, boundary, breakBelow, fromTk, tol, st);

        /// <summary>
        /// The fade ends LevelLifecycleFadeBars intervals after fadeStartTk, and negative counts
        /// act as 0. When _ptLkInterval is not positive, 3,000,000,000 is used instead, so 10 bars
        /// add 30,000,000,000.
        /// </summary>
        internal long LevelLifeFadeUntilTk(long fadeStartTk)
        {
            long per = _ptLkInterval > 0 ? _ptLkInterval : 3000000000L;
            return fadeStartTk + per * Math.Max(0, LevelLifecycleFadeBars);
        }

        /// <summary>
        /// Returns the time of the latest level entry, or 0 when there are no entries or the array
        /// is null.
        /// </summary>
        internal long LevelLifeNowTk()
            => _ptLkCount > 0 && levelTickTimes != null ? levelTickTimes[_ptLkCount - 1] : 0;

        /// <summary>
        /// Tolerance is half a tick, for example 0.125 for a 0.25 tick. It falls back to 0.005 when
        /// the tick size is missing, not positive, or throws.
        /// </summary>
        internal double LevelLifeTol()
        {
            double tick = 0.01;
            try
            {
                if (Symbol != null && Symbol.TickSize > 0)
                    tick = Symbol.TickSize;
            }
            catch { }
            return tick * 0.5;
        }
    }
}
