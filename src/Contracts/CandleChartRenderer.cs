/*
 * RenderIndicatorChart collects up to 96 of an indicator's newest bars in oldest-first order and
 * widens their price range. It then has DrawChart paint a 900 by 420 bitmap and passes the bitmap
 * to EncodeJpeg. DrawChart draws the grid with price labels, then time labels, candles, a
 * last-price line with its marker, and the header. Every price is converted through PriceToY with
 * the same baseline, range and plot height. Too little data, a null indicator or any exception
 * gives null rather than a thrown error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using TradingPlatform.BusinessLayer;

namespace Contracts
{
    // Renders the most recent OHLC bars of an indicator's history into a JPEG chart image.
    internal static class CandleChartRenderer
    {
        /// <summary>
        /// The plot spans x from Pad to W minus AxisW (10 to 834) and y from SubH to H minus XH (36
        /// to 394); the right column holds price labels, the top band the header and the bottom
        /// band time labels.
        /// </summary>
        private const int W = 900;
        private const int H = 420;
        private const int MinBars = 10;
        private const int Pad = 10;
        private const int AxisW = 66;
        private const int SubH = 36;
        private const int XH = 26;
        private const int MaxBars = 96;

        public static byte[] RenderIndicatorChart(Indicator indicator)
        {
            if (indicator == null) return null;
            // Any exception from reading history, drawing or encoding is caught below and turned
            // into a null result.
            try
            {
                HistoricalData history = indicator.HistoricalData;
                if (history == null || history.Count < MinBars) return null;

                // Offsets count back from the end, so walking from barCount - 1 down to 0 adds
                // bars oldest first and bars[^1] is the newest; with 200 items, offsets 95 down to
                // 0 are read.
                int barCount = Math.Min(MaxBars, history.Count);
                List<HistoryItemBar> bars = new List<HistoryItemBar>(barCount);
                for (int offset = barCount - 1; offset >= 0; offset--)
                {
                    // Items that are not HistoryItemBar are skipped, so the list can be shorter
                    // than barCount, which is why MinBars is checked again after the loop.
                    if (history[offset, SeekOriginHistory.End] is HistoryItemBar bar)
                        bars.Add(bar);
                }
                if (bars.Count < MinBars) return null;

                double maxPrice = double.MinValue, minPrice = double.MaxValue;
                foreach (HistoryItemBar item in bars)
                {
                    if (item.High > maxPrice) maxPrice = item.High;
                    if (item.Low < minPrice) minPrice = item.Low;
                }
                // A zero range, as when every bar has one identical price, would make PriceToY
                // divide by zero, so no chart is produced.
                if (maxPrice <= minPrice) return null;
                // Five percent of the range is added on each side so extreme wicks stay off the
                // plot edges: a range of 100 to 110 becomes 99.5 to 110.5.
                double margin = (maxPrice - minPrice) * 0.05;
                maxPrice += margin; minPrice -= margin;

                using (Bitmap bitmap = new Bitmap(W, H, PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        DrawChart(graphics, indicator, bars, maxPrice, minPrice);
                    return EncodeJpeg(bitmap);
                }
            }
            catch (Exception) { return null; }
        }

        private static void DrawChart(Graphics graphics, Indicator indicator, List<HistoryItemBar> bars, double maxPrice, double minPrice)
        {
            int baseline = H - XH;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush background = new SolidBrush(Color.FromArgb(14, 24, 34)))
                graphics.FillRectangle(background, 0, 0, W, H);

            int left = Pad, right = W - AxisW, header = SubH, plotWidth = right - left;
            int plotHeight = baseline - header;

            using (Pen gridPen = new Pen(Color.FromArgb(36, 200, 210, 220), 1))
            using (Font labelFont = new Font(Resources.TextResources.aD(), 8f))
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(160, 200, 210, 220)))
            {
                for (int step = 0; step <= 5; step++)
                {
                    // Six evenly spaced levels run from minPrice at step 0 to maxPrice at step 5;
                    // each label goes in the axis column, raised 7 pixels to sit on its line.
                    double price = minPrice + (maxPrice - minPrice) * step / 5;
                    float y = PriceToY(price, baseline, minPrice, maxPrice, plotHeight);
                    graphics.DrawLine(gridPen, left, y, right, y);
                    graphics.DrawString(price.ToString(Resources.TextResources.bQ()), labelFont, labelBrush, right + 4, y - 7);
                }

                for (int step = 0; step <= 3; step++)
                {
                    // Integer division spreads four indices from first to last bar; with 96 bars
                    // they are 0, 31, 63 and 95, each labelled at the centre of its slot as the
                    // candles are.
                    int index = ((bars.Count - 1) * step) / 3;
                    float x = left + plotWidth * (index + 0.5f) / bars.Count;
                    graphics.DrawString(bars[index].TimeLeft.ToString(Resources.TextResources.DateTimeFormat()), labelFont, labelBrush, x - 16, baseline + 4);
                }
            }

            float slotWidth = (float)plotWidth / bars.Count;
            // With 96 bars each slot is about 8.58 pixels wide and a body about 5.84; a body is
            // never narrower than 2 pixels.
            float bodyWidth = MathF.Max(2f, slotWidth * 0.68f);

            using (Pen upPen = new Pen(Color.FromArgb(60, 205, 95), 1f))
            using (Pen downPen = new Pen(Color.FromArgb(232, 72, 72), 1f))
            using (SolidBrush upBrush = new SolidBrush(Color.FromArgb(60, 205, 95)))
            using (SolidBrush downBrush = new SolidBrush(Color.FromArgb(232, 72, 72)))
            {
                for (int index = 0; index < bars.Count; index++)
                {
                    HistoryItemBar bar = bars[index];
                    bool rising = bar.Close >= bar.Open;
                    Pen pen = rising ? upPen : downPen;
                    SolidBrush brush = rising ? upBrush : downBrush;

                    float x = left + slotWidth * (index + 0.5f);
                    graphics.DrawLine(pen, x, PriceToY(bar.High, baseline, minPrice, maxPrice, plotHeight), x, PriceToY(bar.Low, baseline, minPrice, maxPrice, plotHeight));

                    float openY = PriceToY(bar.Open, baseline, minPrice, maxPrice, plotHeight);
                    float closeY = PriceToY(bar.Close, baseline, minPrice, maxPrice, plotHeight);
                    // Screen y grows downward, so the smaller y is the body's top, and a bar whose
                    // open equals its close still gets a body 1 pixel high.
                    float bodyTop = MathF.Min(openY, closeY);
                    float bodyHeight = MathF.Max(1f, MathF.Abs(openY - closeY));
                    graphics.FillRectangle(brush, x - bodyWidth / 2f, bodyTop, bodyWidth, bodyHeight);
                }
            }

            double lastPrice = bars[^1].Close;
            float lastY = PriceToY(lastPrice, baseline, minPrice, maxPrice, plotHeight);
            using (Pen lastPen = new Pen(Color.FromArgb(150, 95, 206, 190), 1f) { DashStyle = DashStyle.Dash })
                graphics.DrawLine(lastPen, left, lastY, right, lastY);
            using (Font markerFont = new Font(Resources.TextResources.aD(), 8f, FontStyle.Bold))
            using (SolidBrush markerBrush = new SolidBrush(Color.FromArgb(42, 133, 123)))
            using (SolidBrush markerTextBrush = new SolidBrush(Color.White))
            {
                string lastText = lastPrice.ToString(Resources.TextResources.bQ());
                SizeF textSize = graphics.MeasureString(lastText, markerFont);
                // The marker box sits in the axis column, centred vertically on the last-price
                // line and 6 pixels wider than the text, which starts 3 pixels inside it.
                graphics.FillRectangle(markerBrush, right + 2, lastY - textSize.Height / 2, textSize.Width + 6, textSize.Height);
                graphics.DrawString(lastText, markerFont, markerTextBrush, right + 5, lastY - textSize.Height / 2);
            }

            // Header
            string symbolName = indicator.Symbol?.Name ?? Resources.TextResources.DefaultSymbolName();
            string aggregation = Resources.TextResources.DefaultSymbolName();
            // Reading or formatting the aggregation may throw; a failure keeps the fallback text
            // instead of aborting the chart.
            try
            {
                aggregation = indicator.HistoricalData?.Aggregation?.ToString() ?? Resources.TextResources.DefaultSymbolName();
            }
            catch { }
            using (Font titleFont = new Font(Resources.TextResources.bR(), 10f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(236, 237, 239)))
            using (Font captionFont = new Font(Resources.TextResources.aD(), 8.5f))
            using (SolidBrush captionBrush = new SolidBrush(Color.FromArgb(160, 200, 210, 220)))
            {
                graphics.DrawString(Resources.TextResources.br(), titleFont, titleBrush, 10, 8);
                // The bS() prefix and the aggregation appear only when the aggregation text is
                // non-empty; the caption ends with the bar count and the current UTC time.
                string caption = $"{symbolName}{(string.IsNullOrEmpty(aggregation) ? Resources.TextResources.DefaultSymbolName() : Resources.TextResources.bS() + aggregation)}{Resources.TextResources.bS()}{bars.Count}{Resources.TextResources.bs()}{DateTime.UtcNow.ToString(Resources.TextResources.bT())}";
                graphics.DrawString(caption, captionFont, captionBrush, 128, 10);
            }
        }

        private static byte[] EncodeJpeg(Bitmap bitmap)
        {
            using MemoryStream stream = new MemoryStream();
            // When a JPEG encoder is found, quality is set to 82; otherwise the default JPEG save
            // is used.
            ImageCodecInfo encoder = FindJpegEncoder();
            if (encoder != null)
            {
                using EncoderParameters parameters = new EncoderParameters(1);
                using EncoderParameter quality = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                parameters.Param[0] = quality;
                bitmap.Save(stream, encoder, parameters);
            }
            else
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Matches an installed encoder by the JPEG format GUID; no match or an exception returns
        /// null, which sends EncodeJpeg to its fallback.
        /// </summary>
        private static ImageCodecInfo FindJpegEncoder()
        {
            try
            {
                ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
                foreach (ImageCodecInfo encoder in encoders)
                    if (encoder.FormatID == ImageFormat.Jpeg.Guid)
                        return encoder;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps prices linearly so minPrice lands on baseline and maxPrice on baseline minus
        /// plotHeight; with 99.5 to 110.5 and height 358, price 105 gives 394 - 179 = 215. maxPrice
        /// must exceed minPrice, which RenderIndicatorChart ensures.
        /// </summary>
        private static float PriceToY(double price, int baseline, double minPrice, double maxPrice, int plotHeight)
        {
            return baseline - (float)((price - minPrice) / (maxPrice - minPrice) * plotHeight);
        }
    }
}
