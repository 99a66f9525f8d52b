/*
 * Renders a scrollable trade table onto a GDI+ surface. Callers size the panel with
 * CalculateVisibleRows or CalculateTotalHeight, fill a ChartStyle (ApplyTheme supplies the colour
 * set for a mode), and pass records ordered oldest first together with a scroll offset.
 * DrawTradeRows draws the caption, the column headers, at most one screenful of rows starting at
 * the offset, a footer and a scroll thumb. It writes the column header rectangles back into the
 * style and returns one rectangle per drawn row for hit testing. The smoothing mode and text
 * rendering hint of the Graphics are restored before it returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using TextResources = Resources.TextResources;

namespace Trading;

/// <summary>
/// Input: trade rows (oldest -> newest), a draw rect, a scroll offset and a style.
/// Output: a caption header above a trade table (time, side, price, optional
/// imbalance and range columns, volume bar and volume), a footer with the shown
/// range and a scroll thumb, and the hit rect of every drawn row.
/// </summary>
internal static class ChartThemes
{
    /// <summary>
    /// With the constants below, 330 px yields (330-26-18-20)/18 = 14 visible rows.
    /// </summary>
    internal const int DefaultPanelHeight = 330;
    internal const int HeaderHeight = 26;
    internal const int RowHeight = 18;
    internal const int ItemHeight = 18;
    internal const int EdgePadding = 20;

    /// <summary>
    /// This is a mutable bag shared between caller and renderer. DrawTradeRows reads the fonts and
    /// colours and overwrites HeaderBounds and ColumnBounds on every call.
    /// </summary>
    internal sealed class ChartStyle
    {
        public Font HeaderFont;
        public Font ValueFont;
        public Font SmallFont;
        public Font BodyFont;
        public Font LabelFont;
        public Color BackgroundColor;
        public Color StripeColor;
        public Color TextColor;
        public Color MutedTextColor;
        public Color DimTextColor;
        public Color AccentColor;
        public Color BorderColor;
        public Color PositiveColor;
        public Color NegativeColor;
        public Rectangle HeaderBounds;
        /// <summary>
        /// Starts empty so readers see no columns until the first draw.
        /// </summary>
        public Rectangle[] ColumnBounds = new Rectangle[0];
    }

    /// <summary>
    /// Sets only the background, stripe, text tiers, accent and border colours. Fonts and the
    /// positive/negative colours keep whatever the caller set. Modes 2, 3 and 4 have their own
    /// sets, and any other value uses the default set.
    /// </summary>
    internal static void ApplyTheme(int mode, ChartStyle style)
    {
        switch (mode)
        {
            case 2:
                style.BackgroundColor = Color.FromArgb(250, 251, 253);
                // Stripe colours carry a low alpha so odd rows are only faintly tinted over the
                // background.
                style.StripeColor = Color.FromArgb(10, 0, 20, 60);
                style.TextColor = Color.FromArgb(22, 27, 32);
                style.MutedTextColor = Color.FromArgb(62, 73, 84);
                style.DimTextColor = Color.FromArgb(104, 114, 124);
                style.AccentColor = Color.FromArgb(0, 119, 99);
                style.BorderColor = Color.FromArgb(150, 160, 172);
                break;
            case 3:
                style.BackgroundColor = Color.FromArgb(30, 37, 48);
                style.StripeColor = Color.FromArgb(10, 255, 255, 255);
                style.TextColor = Color.FromArgb(226, 232, 240);
                style.MutedTextColor = Color.FromArgb(160, 174, 192);
                style.DimTextColor = Color.FromArgb(120, 134, 152);
                style.AccentColor = Color.FromArgb(129, 161, 255);
                style.BorderColor = Color.FromArgb(90, 104, 124);
                break;
            case 4:
                style.BackgroundColor = Color.FromArgb(4, 6, 8);
                style.StripeColor = Color.FromArgb(12, 255, 200, 90);
                style.TextColor = Color.FromArgb(236, 236, 228);
                style.MutedTextColor = Color.FromArgb(176, 176, 166);
                style.DimTextColor = Color.FromArgb(120, 120, 112);
                style.AccentColor = Color.FromArgb(255, 176, 0);
                style.BorderColor = Color.FromArgb(70, 70, 64);
                break;
            default:
                style.BackgroundColor = Color.FromArgb(20, 26, 34);
                style.StripeColor = Color.FromArgb(9, 255, 255, 255);
                style.TextColor = Color.FromArgb(222, 230, 240);
                style.MutedTextColor = Color.FromArgb(150, 168, 186);
                style.DimTextColor = Color.FromArgb(130, 140, 152);
                style.AccentColor = Color.FromArgb(120, 200, 235);
                style.BorderColor = Color.FromArgb(112, 132, 152);
                break;
        }
    }

    /// <summary>
    /// Side is read only by its sign: positive means buy, negative means sell, zero is neutral. A
    /// NaN MaxPrice or MinPrice is shown as a dash.
    /// </summary>
    internal struct TradeRecord
    {
        public DateTime Time;
        public double Price;
        public double Volume;
        public double BuyVolume;
        public double SellVolume;
        public double MaxPrice;
        public double MinPrice;
        public int Side;
    }

    internal static readonly string[] HeaderLabels = new string[]
    {
        TextResources.Timeframe1S(), TextResources.Timeframe1M(), TextResources.Timeframe5M(),
        TextResources.Timeframe1H(), TextResources.Timeframe1D()
    };

    /// <summary>Rows that fit below the caption, the column header and the footer.</summary>
    internal static int CalculateVisibleRows(int height) =>
        Math.Max(1, (height - HeaderHeight - RowHeight - EdgePadding) / RowHeight);

    /// <summary>Panel height needed to show the given number of rows.</summary>
    internal static int CalculateTotalHeight(int rows) =>
        HeaderHeight + RowHeight + Math.Max(1, rows) * RowHeight + EdgePadding;

    /// <summary>Draws the caption header + trade table and returns the hit rect of every drawn row (empty when none).</summary>
    internal static List<Rectangle> DrawTradeRows(Graphics g, Rectangle bounds, IList<TradeRecord> records,
        int offset, int selectedRow, int armedRow, double priceStep, int volumeThreshold, string instrumentLabel,
        DateTime now, ChartStyle style, Action<Graphics, Rectangle> drawBackground)
    {
        int total = records != null ? records.Count : 0;
        int maxVisibleRows = CalculateVisibleRows(bounds.Height);
        // An offset at or past the end gives 0 rows and the no-data note. For example, with 20
        // records, offset 15 and 14 visible rows, only 5 rows are drawn.
        int rowsToDraw = Math.Max(0, Math.Min(maxVisibleRows, total - offset));
        var hits = new List<Rectangle>(rowsToDraw);
        Rectangle canvas = bounds;

        // A caller-supplied background painter replaces the plain fill entirely.
        if (drawBackground != null)
            drawBackground(g, canvas);
        else
            using (var bg = new SolidBrush(style.BackgroundColor)) g.FillRectangle(bg, canvas);

        var ci = CultureInfo.InvariantCulture;
        int cx = bounds.X;
        int top = bounds.Y;
        int w = bounds.Width;

        // These settings are changed during drawing and restored at the end so the caller's
        // Graphics state is left as found.
        var savedSmoothing = g.SmoothingMode;
        var savedText = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using (var brHead = new SolidBrush(style.TextColor))
        using (var brSub = new SolidBrush(style.MutedTextColor))
        using (var brDim = new SolidBrush(style.DimTextColor))
        using (new SolidBrush(style.AccentColor))
        using (var brBull = new SolidBrush(style.PositiveColor))
        using (var brBear = new SolidBrush(style.NegativeColor))
        using (var guide = new Pen(Color.FromArgb(80, style.BorderColor), 1f))
        {
            // ---- header: title and instrument ----
            int hx = cx + 10;
            int hRight = canvas.Right - 10;
            g.DrawString(TextResources.PanelTitle(), style.HeaderFont, brHead, hx, top + 6);
            float titleW = g.MeasureString(TextResources.PanelTitle(), style.HeaderFont).Width;
            if (!string.IsNullOrEmpty(instrumentLabel))
                g.DrawString(instrumentLabel, style.ValueFont, brDim, hx + titleW + 2f, top + 7.5f);
            // The caption has no clickable area, so any stale value from an earlier call is
            // cleared.
            style.HeaderBounds = Rectangle.Empty;

            // ---- column layout ----
            int trY = top + HeaderHeight;
            int timeX = hx + 4;
            int sideX = cx + 112;
            int priceX = cx + 194;
            int volumeX = hRight - 4;
            // Measures a sample time string. If the time column plus a 14 px gap would reach the
            // side column, the side and price columns shift right by the overlap. Columns derived
            // from priceX below move with them.
            int timeOverflow = timeX + (int)Math.Ceiling(g.MeasureString(TextResources.TimeColumnSample(), style.SmallFont).Width) + 14 - sideX;
            if (timeOverflow > 0)
            {
                sideX += timeOverflow;
                priceX += timeOverflow;
            }
            const int volumeTextWidth = 52;
            // Imbalance, max and min columns appear only when the panel is at least 520 px wide.
            // Without them the volume bar starts right after the price column.
            bool extendedRows = w >= 520;
            int imbalanceX = priceX + 54;
            int maxX = imbalanceX + 52;
            int minX = maxX + 48;
            // Without overflow the bar starts at cx+364 on wide panels (price 194, +54, +52, +48,
            // +16) and at cx+210 on narrow ones.
            int barLeft = (extendedRows ? minX : priceX) + 16;
            int barRight = volumeX - volumeTextWidth - 6;

            g.DrawString(TextResources.TimeColumnHeader(), style.LabelFont, brDim, timeX, trY + 3);
            g.DrawString(TextResources.SideColumnHeader(), style.LabelFont, brDim, sideX - 6, trY + 3);
            DrawRight(g, TextResources.PriceColumnHeader(), style.LabelFont, brDim, priceX, trY + 3);
            if (extendedRows)
            {
                DrawRight(g, TextResources.ImbalanceColumnHeader(), style.LabelFont, brDim, imbalanceX, trY + 3);
                DrawRight(g, TextResources.MaxColumnHeader(), style.LabelFont, brDim, maxX, trY + 3);
                DrawRight(g, TextResources.MinColumnHeader(), style.LabelFont, brDim, minX, trY + 3);
            }
            DrawRight(g, TextResources.VolumeColumnHeader(), style.LabelFont, brDim, volumeX, trY + 3);

            // Header rectangles are stored in this order: time, side, price, volume, then
            // imbalance, max and min when extended. Readers of ColumnBounds depend on that order
            // and on the count being 4 or 7.
            var columns = new List<Rectangle>
            {
                new Rectangle(timeX - 4, trY, sideX - 12 - timeX, RowHeight),
                new Rectangle(sideX - 10, trY, 36, RowHeight),
                new Rectangle(priceX - 46, trY, 50, RowHeight),
                new Rectangle(volumeX - 40, trY, 44, RowHeight)
            };
            if (extendedRows)
            {
                columns.Add(new Rectangle(imbalanceX - 30, trY, 34, RowHeight));
                columns.Add(new Rectangle(maxX - 40, trY, 44, RowHeight));
                columns.Add(new Rectangle(minX - 36, trY, 40, RowHeight));
            }
            style.ColumnBounds = columns.ToArray();
            g.DrawLine(guide, cx + 6, trY + RowHeight - 1, canvas.Right - 6, trY + RowHeight - 1);

            double maxVolume = 0;
            // The bar scale uses the largest volume across all records, not only the visible ones,
            // so bar lengths stay stable while scrolling.
            for (int i = 0; i < total; i++) if (records[i].Volume > maxVolume) maxVolume = records[i].Volume;
            // The number of price decimals follows the price step. For example, a step of 0.25
            // selects the two-decimal format.
            string priceFormat = FormatMagnitude(priceStep);

            int ty = trY + RowHeight;

            // ---- data rows (oldest index 0 at top) ----
            if (rowsToDraw == 0)
            {
                SizeF note = g.MeasureString(TextResources.NoDataText(), style.ValueFont);
                g.DrawString(TextResources.NoDataText(), style.ValueFont, brDim, cx + (w - note.Width) / 2f, ty + (RowHeight - note.Height) / 2f);
            }
            for (int r = 0; r < rowsToDraw; r++)
            {
                // Visible row r shows record offset + r. The returned hit list follows the same
                // order, so hits[i] belongs to record offset + i.
                int recordIndex = offset + r;
                TradeRecord c = records[recordIndex];
                Rectangle rowRect = new Rectangle(cx + 4, ty + r * RowHeight, w - 8, RowHeight);

                SolidBrush fieldBrush = c.Side > 0 ? brBull : c.Side < 0 ? brBear : brDim;
                Color lineColor = c.Side > 0 ? style.PositiveColor : c.Side < 0 ? style.NegativeColor : style.DimTextColor;

                // Precedence is armed, then selected, then stripe. armedRow is compared with the
                // record index, while selectedRow is compared with the visible row position r.
                if (recordIndex == armedRow)
                    using (var armBg = new SolidBrush(Color.FromArgb(60, style.AccentColor))) g.FillRectangle(armBg, rowRect);
                else if (r == selectedRow)
                    using (var selBg = new SolidBrush(Color.FromArgb(28, style.AccentColor))) g.FillRectangle(selBg, rowRect);
                else if ((r & 1) == 1)
                    using (var bandBg = new SolidBrush(style.StripeColor)) g.FillRectangle(bandBg, rowRect);

                // A 3 px side-coloured marker at the row's left edge.
                g.FillRectangle(fieldBrush, rowRect.X, rowRect.Y + 2, 3, RowHeight - 4);

                DateTime local = c.Time.ToLocalTime();

                // A day change is detected against the previous record, even when that record is
                // scrolled out of view. The divider is drawn only below another visible row (r >
                // 0).
                bool newDay = recordIndex > 0 && records[recordIndex - 1].Time.ToLocalTime().Date != local.Date;
                if (newDay && r > 0)
                {
                    using (var divider = new Pen(Color.FromArgb(130, style.AccentColor), 1f) { DashStyle = DashStyle.Dot })
                        g.DrawLine(divider, rowRect.X + 6, rowRect.Y, rowRect.Right, rowRect.Y);
                }

                float textY = rowRect.Y + (RowHeight - style.SmallFont.Height) / 2f + 0.5f;
                bool isToday = local.Date == now.Date;
                // Times from today show the time only. Rows from another day show the time only
                // when they continue the previous visible row's day. The first visible row and
                // rows starting a new day show the full date and time.
                if (isToday || (r > 0 && !newDay))
                    g.DrawString(local.ToString(TextResources.TimeFormat(), ci), style.SmallFont, isToday ? brSub : brDim, timeX, textY);
                else
                    g.DrawString(local.ToString(TextResources.DateFormat(), ci).ToUpperInvariant()
                        + TextResources.DateTimeSeparator()
                        + local.ToString(TextResources.DateTimeFormat(), ci),
                        style.SmallFont, brDim, timeX, textY);

                SizeF sideSize = g.MeasureString(TextResources.BuySideLabel(), style.BodyFont);
                // The side label is centred around sideX+2 using the width of the buy label, so
                // buy, sell and dash share one centre.
                g.DrawString(c.Side > 0 ? TextResources.BuySideLabel() : c.Side < 0 ? TextResources.SellSideLabel() : TextResources.DashText(), style.BodyFont, fieldBrush, sideX + 2 - sideSize.Width / 2f, textY);
                DrawRight(g, c.Price.ToString(priceFormat, ci), style.BodyFont, brHead, priceX, textY);
                if (extendedRows)
                {
                    double flow = c.BuyVolume + c.SellVolume;
                    if (flow > 0)
                    {
                        // This is the signed buy share of the row's flow. For buy 30 and sell 10:
                        // (30-10)*100/40 = 50, drawn as +50 in the positive colour.
                        double pct = (c.BuyVolume - c.SellVolume) * 100.0 / flow;
                        DrawRight(g, (pct > 0 ? TextResources.PlusSign() : TextResources.DefaultSymbolName()) + Math.Round(pct).ToString(ci),
                            style.SmallFont, pct > 0 ? brBull : pct < 0 ? brBear : brSub, imbalanceX, textY);
                    }
                    else DrawRight(g, TextResources.DashText(), style.SmallFont, brDim, imbalanceX, textY);
                    DrawRight(g, double.IsNaN(c.MaxPrice) ? TextResources.DashText() : Math.Round(c.MaxPrice).ToString(ci) + TextResources.ValueSuffix(), style.SmallFont, double.IsNaN(c.MaxPrice) ? brDim : brSub, maxX, textY);
                    DrawRight(g, double.IsNaN(c.MinPrice) ? TextResources.DashText() : Math.Round(c.MinPrice).ToString(ci) + TextResources.ValueSuffix(), style.SmallFont, double.IsNaN(c.MinPrice) ? brDim : brSub, minX, textY);
                }

                // Volume bar: buy/sell split when both sides traded, side colour otherwise.
                bool heavy = volumeThreshold > 0 && c.Volume >= volumeThreshold * 2.0;
                // No bar is drawn when every volume is zero or the space between the price area
                // and the volume text is under 24 px.
                if (maxVolume > 0 && !(barRight - barLeft < 24))
                {
                    float barY = rowRect.Y + 9f;
                    float barH = 6f;
                    float radius = 1.5f;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var barTrack = new SolidBrush(Color.FromArgb(16, style.TextColor)))
                    using (var trackPath = RoundedRect(new RectangleF(barLeft, barY - barH / 2f, barRight - barLeft, barH), radius))
                        g.FillPath(barTrack, trackPath);

                    // The bar length is proportional to the share of the maximum, with a 3 px
                    // minimum. For a 200 px track, volume 50 and maximum 200, barW = 50.
                    float barW = Math.Max(3f, (float)((barRight - barLeft) * Math.Min(1.0, c.Volume / maxVolume)));
                    int alpha = heavy ? 255 : 205;
                    double split = c.BuyVolume + c.SellVolume;
                    using (var barPath = RoundedRect(new RectangleF(barLeft, barY - barH / 2f, barW, barH), radius))
                    {
                        if (split > 0 && c.BuyVolume > 0 && c.SellVolume > 0)
                        {
                            // For buy 30 and sell 20 on a 50 px bar, buyW = 30 and the sell part
                            // takes the remaining 20.
                            float buyW = (float)(barW * c.BuyVolume / split);
                            Region savedClip = g.Clip;
                            // Clipping to the rounded path gives the two plain rectangles rounded
                            // ends. The previous clip is put back afterwards so later rows are not
                            // clipped.
                            g.SetClip(barPath, CombineMode.Intersect);
                            using (var buyBrush = new SolidBrush(Color.FromArgb(alpha, style.PositiveColor)))
                                g.FillRectangle(buyBrush, barLeft, barY - barH / 2f, buyW, barH);
                            using (var sellBrush = new SolidBrush(Color.FromArgb(alpha, style.NegativeColor)))
                                g.FillRectangle(sellBrush, barLeft + buyW, barY - barH / 2f, barW - buyW, barH);
                            // A background-coloured divider appears only when both parts are wider
                            // than 2 px, so a thin slice is not hidden by it.
                            if (buyW > 2f && barW - buyW > 2f)
                            {
                                using (var gap = new Pen(style.BackgroundColor, 1f))
                                    g.DrawLine(gap, barLeft + buyW, barY - barH / 2f, barLeft + buyW, barY + barH / 2f);
                            }
                            g.Clip = savedClip;
                        }
                        else
                        {
                            using (var fill = new SolidBrush(Color.FromArgb(alpha, lineColor)))
                                g.FillPath(fill, barPath);
                        }
                    }
                    // Antialiasing is switched on only for the bar, so the text and lines drawn
                    // next use the caller's smoothing mode.
                    g.SmoothingMode = savedSmoothing;
                }

                DrawRight(g, Math.Round(c.Volume).ToString(TextResources.CountFormat(), ci), heavy ? style.BodyFont : style.SmallFont, heavy ? brHead : brSub, volumeX, textY);
                hits.Add(rowRect);
            }

            // When no rows are drawn, the line still sits one row down, below the no-data note.
            int tableBottom = ty + Math.Max(1, rowsToDraw) * RowHeight;
            g.DrawLine(guide, cx + 6, tableBottom, canvas.Right - 6, tableBottom);

            // ---- footer: label plus "shown A-B of N" or "N rows" ----
            if (total > 0)
                g.DrawString(TextResources.FooterLabel(), style.LabelFont, brDim, hx, tableBottom + 5);

            if (total > 0)
            {
                // With more records than fit, the footer shows a one-based range and the total.
                // For offset 10, 14 rows and 100 records that is 11 to 24 of 100. Otherwise it
                // shows just the count with a singular or plural suffix.
                string footer = total > maxVisibleRows
                    ? (offset + 1) + TextResources.DashText() + (offset + rowsToDraw) + TextResources.OfText() + total.ToString(TextResources.CountFormat(), ci)
                    : total.ToString(TextResources.CountFormat(), ci) + (total == 1 ? TextResources.RowSingularSuffix() : TextResources.RowPluralSuffix());
                DrawRight(g, footer, style.LabelFont, brDim, hRight, tableBottom + 5);
            }

            // scroll bar along the right edge when not all rows fit
            if (total > maxVisibleRows)
            {
                float trackTop = ty + 2;
                // The thumb is proportional to the visible share, at least 14 px. For 100 records
                // and 10 drawn rows the track is 176 px, the thumb 17.6 px, and its top moves
                // (176-17.6)*offset/90 below trackTop. Max(1, ...) prevents division by zero.
                float trackLen = rowsToDraw * RowHeight - 4;
                float thumbLen = Math.Max(14f, trackLen * rowsToDraw / total);
                float thumbTop = trackTop + (trackLen - thumbLen) * offset / Math.Max(1, total - rowsToDraw);
                using (var track = new SolidBrush(Color.FromArgb(30, style.TextColor)))
                    g.FillRectangle(track, canvas.Right - 5, trackTop, 2f, trackLen);
                using (var thumb = new SolidBrush(Color.FromArgb(160, style.AccentColor)))
                    g.FillRectangle(thumb, canvas.Right - 5, thumbTop, 2f, thumbLen);
            }
        }

        g.SmoothingMode = savedSmoothing;
        g.TextRenderingHint = savedText;
        return hits;
    }

    /// <summary>
    /// A step gets the decimals it is written with, up to four, so 0.25 shows two and 1 none. A
    /// step of zero or less gets four.
    /// </summary>
    internal static string FormatMagnitude(double v)
    {
        // The count is capped at 4, so four decimals and steps of zero or less both reach the
        // default branch.
        switch (v > 0 ? Math.Min(4, App.Licensing.DecimalFormatter.CountDecimals(v)) : 4)
        {
            case 0: return TextResources.ZeroDecimalsFormat();
            case 1: return TextResources.OneDecimalFormat();
            case 2: return TextResources.TwoDecimalsFormat();
            case 3: return TextResources.ThreeDecimalsFormat();
            default: return TextResources.FourDecimalsFormat();
        }
    }

    // Right-aligns a value so its right edge sits at rightX.
    private static void DrawRight(Graphics g, string s, Font f, Brush b, float rightX, float y)
    {
        // Measuring and drawing both use GenericTypographic, which leaves out the default GDI+
        // padding, so the measured width matches the drawn text and the right edge lands on
        // rightX.
        var size = g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic);
        g.DrawString(s, f, b, rightX - size.Width, y, StringFormat.GenericTypographic);
    }

    private static GraphicsPath RoundedRect(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        // Each corner is a quarter-circle arc of diameter 2*radius, added clockwise from the
        // top-left. CloseFigure joins them with the straight edges. A 1.5 radius on the 6 px bar
        // gives 3 px corners.
        float d = radius * 2f;
        path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
