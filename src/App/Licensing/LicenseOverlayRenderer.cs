/*
 * Draws a two-line license banner at the top centre of a chart window. The title is built from the
 * item name, and the detail line is chosen from the product name, the validation result and the
 * key string. The fonts, brushes and pen are static objects reused on every draw, and the box is
 * sized from the measured text.
 */
using System;
using System.Drawing;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace App.Licensing
{
    /// <summary>
    /// "라이선스 일련 + 상태" 배너 공통 헬퍼.
    /// </summary>
    public static class LicenseOverlayRenderer
    {
        private static readonly Font titleFont    = new Font("Consolas", 11, FontStyle.Bold);
        private static readonly SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(210, 18, 18, 28));
        private static readonly Pen       borderPen    = new Pen(Color.FromArgb(230, 245, 200, 90), 1.5f);
        private static readonly SolidBrush titleBrush = new SolidBrush(Color.FromArgb(245, 255, 230, 160));
        private static readonly SolidBrush detailBrush = new SolidBrush(Color.FromArgb(220, 220, 220, 220));
        private static readonly Font       detailFont  = new Font("Consolas",  8.5f);

        /// <summary>라이선스 일련 + 상태를 차트 상단 중앙에 그린다.</summary>
        public static void DrawLicenseOverlay(Graphics gr, IChartWindow window, string itemName, string keyStr,
                             TelvaVia.LicenseValidationResult lic, string productName = null)
        {
            // Without a graphics surface or window nothing is drawn, but a null license result
            // still draws, using the unauthenticated text.
            if (gr == null || window == null) return;
            Rectangle r = window.ClientRectangle;

            string line1 = (itemName ?? string.Empty) + " PX 라이선스";
            string line2;
            // A non-empty productName takes precedence, so the detail line then shows no license
            // state even when lic is inactive.
            if (!string.IsNullOrEmpty(productName))
                line2 = productName + " " + keyStr;
            else if (lic == null)
                line2 = "미인증 " + keyStr;
            else if (!lic.IsActive)
                line2 = (lic.Message ?? "라이선스 없음 또는 만료됨") + " " + keyStr;
            else
                line2 = "라이선스 " + keyStr;

            SizeF s1 = gr.MeasureString(line1, titleFont);
            SizeF s2 = gr.MeasureString(line2, detailFont);

            int pad = 14, pv = 8, gap = 2;
            // Example: text widths of 200 and 150 px give boxW = 200 + 2 × 14 = 228.
            int boxW = (int)Math.Ceiling(Math.Max(s1.Width, s2.Width)) + pad * 2;
            int boxH = (int)Math.Ceiling(s1.Height + s2.Height) + pv * 2 + gap;

            // Centres the box horizontally; when the window is narrower than the box, the left
            // edge is clamped to 4 px inside the client area and the box overflows to the right.
            int x = r.Left + (r.Width - boxW) / 2;
            int y = r.Top + 18;
            if (x < r.Left + 4) x = r.Left + 4;
            if (y < r.Top + 4) y = r.Top + 4;

            gr.FillRectangle(backgroundBrush, x, y, boxW, boxH);
            gr.DrawRectangle(borderPen, x, y, boxW, boxH);
            gr.DrawString(line1, titleFont, titleBrush, x + pad, y + pv);
            gr.DrawString(line2, detailFont,  detailBrush, x + pad, y + pv + s1.Height + gap);
        }
    }
}
