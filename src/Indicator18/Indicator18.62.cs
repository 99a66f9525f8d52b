using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using TradingPlatform.BusinessLayer;
using Contracts;
using Trading;
namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        #region Footprint cluster geometry / colors

        /// <summary>Cluster column width as percent of bar slot (under spacing).</summary>
        [InputParameter("Footprint cluster render width %", 755, minimum: 20, maximum: 100, increment: 5, decimalPlaces: 0)]
        public int FootprintRenderWidthPercent = 100;

        /// <summary>Extra pixels between bars after applying width %.</summary>
        [InputParameter("Footprint bar spacing px", 826, minimum: 0, maximum: 20, increment: 1, decimalPlaces: 0)]
        public int FootprintBarSpacingPx = 4;

        [InputParameter("Footprint volume profile", 767, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool ShowFootprintProfile = true;

        [InputParameter("Footprint profile min bar width (px)", 1185, minimum: 10, maximum: 120, increment: 1, decimalPlaces: 0)]
        public int FootprintProfileMinBarWidthPx = 52;

        [InputParameter("Footprint profile width % (10-50)", 768, minimum: 10, maximum: 85, increment: 1, decimalPlaces: 0)]
        public int FootprintProfileWidthPct = 25;

        private int FpProfilePctEff() => Math.Max(10, Math.Min(85, FootprintProfileWidthPct));

        /// <summary>
        /// Splits one bar slot into a cluster cell and an optional profile band on its right. With
        /// lerpedW 100, profile 25% and spacing 4 at 100% width, profileW is 25, slotW 75, cellW 71
        /// and cellX is barXf plus 2.
        /// </summary>
        private void FpCellBand(float barXf, float lerpedW, int barWidthPx,
            out float cellX, out float cellW, out float profileW, out bool withProfile)
        {
            // The minimum bar width is clamped to 10..120 here, so an out-of-range field value
            // still gives a sane cutoff.
            withProfile = ShowFootprintProfile && barWidthPx >= Math.Max(10, Math.Min(120, FootprintProfileMinBarWidthPx));
            int cpct = Math.Max(20, Math.Min(100, FootprintRenderWidthPercent));
            float spacing = Math.Max(0, Math.Min(20, FootprintBarSpacingPx));
            profileW = 0f;
            float slotW = lerpedW;
            if (withProfile)
            {
                int pct = FpProfilePctEff();
                // The profile is never narrower than 8 px, even on thin bars.
                profileW = Math.Max(8f, lerpedW * pct / 100f);
                slotW = lerpedW - profileW;
            }
            // Floored at 2 px so the cell stays visible when spacing eats the whole slot.
            cellW = Math.Max(2f, (slotW - spacing) * cpct / 100f);
            // Centres the cell in the space left after the profile.
            cellX = barXf + (slotW - cellW) / 2f;
        }

        /// <summary>
        /// The four offset dark copies form a halo, and the foreground must be drawn last to sit on
        /// top.
        /// </summary>
        private void FpCellTextHalo(Graphics g, string txt, Font f, Brush fg, float x, float y)
        {
            Brush h = FpBrush(Color.FromArgb(230, 8, 13, 19));
            g.DrawString(txt, f, h, x - 1f, y);
            g.DrawString(txt, f, h, x + 1f, y);
            g.DrawString(txt, f, h, x, y - 1f);
            g.DrawString(txt, f, h, x, y + 1f);
            g.DrawString(txt, f, fg, x, y);
        }

        #endregion

        [InputParameter("Threshold enabled", 800, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool BTAdaptiveThresholdEnabled;

        [InputParameter("Lookback days (3-30)", 801, minimum: 3, maximum: 30, increment: 1, decimalPlaces: 0)]
        public int BTAdaptiveLookbackDays;

        [InputParameter("Factor (0.1-3.0, step 0.05)", 802, minimum: 0.1, maximum: 3, increment: 0.05, decimalPlaces: 2)]
        public double BTAdaptiveFactor;

        [InputParameter("Adaptive threshold percentile", 803, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2, variants: new object[] { "Max", 0, "90th %ile", 90, "95th %ile", 95, "99th %ile", 99 })]
        public int BTAdaptivePercentile;

        [InputParameter("Apply adaptive to markers", 1010, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool BTAdaptiveApplyToMarkers;

        private readonly Dictionary<int, SolidBrush> _fpBrushCache = new();
        /// <summary>
        /// Brushes are owned by the cache and keyed by ARGB, so callers must not dispose them.
        /// </summary>
        private SolidBrush FpBrush(Color c)
        {
            int k = c.ToArgb();
            if (!_fpBrushCache.TryGetValue(k, out SolidBrush b))
            {
                b = new SolidBrush(c);
                _fpBrushCache[k] = b;
            }

            return b;
        }

        /// <summary>
        /// Every cached brush is disposed here, so none may be kept across a call.
        /// </summary>
        private void FpBrushCacheFlushIfBloated()
        {
            if (_fpBrushCache.Count <= DOM_TAPE_N)
            {
                return;
            }

            foreach (SolidBrush br in _fpBrushCache.Values)
            {
                br.Dispose();
            }

            _fpBrushCache.Clear();
        }
        /// <summary>
        /// The adaptive value can only raise the configured threshold, never lower it. Any failure
        /// falls back to the configured value.
        /// </summary>
        private int EffectiveMarkerThreshold()
        {
            int @default = Math.Max(1, PowerTradeMinTotalVolume);
            if (this.BTAdaptiveThresholdEnabled && this.BTAdaptiveApplyToMarkers)
            {
                try
                {
                    var (num, reason, _) = HistoricalEstimator.GetCachedEstimate(((base.Symbol != null) ? base.Symbol.Name : null) ?? Resources.TextResources.DefaultSymbolName(), this.BTAdaptiveLookbackDays, this.BTAdaptiveFactor, this.BTAdaptivePercentile);
                    if (num > 0.0)
                    {
                        return Math.Max(@default, (int)Math.Round(num));
                    }
                    // With no positive estimate yet, a background compute is started and the
                    // default is used meanwhile.
                    KickAdaptiveBackgroundCompute(((base.Symbol != null) ? base.Symbol.Name : null) ?? Resources.TextResources.DefaultSymbolName());
                }
                catch
                {
                }
            }

            return @default;
        }

        private static bool FpTextHitsCandle(float tx, float tw, float ty, float th, float bx, float bw, float axis, float top, float bot)
        {
            // The text box is widened by 2 px on each side.
            float lx = tx - 2f, rx = tx + tw + 2f, y0 = ty, y1 = ty + th;
            // A body hit means the label overlaps the body vertically and either crosses a body
            // edge or lies within 2 px of its top or bottom.
            if (bot > top && y1 > top && y0 < bot && ((lx < bx && rx > bx) || (lx < bx + bw && rx > bx + bw) || (rx > bx && lx < bx + bw && ((y0 < top + 2f && y1 > top - 2f) || (y0 < bot + 2f && y1 > bot - 2f)))))
            {
                return true;
            }

            // A wick hit means the label straddles the axis and is not wholly inside the body
            // vertically.
            return ((bot <= top || y0 < top || y1 > bot) && lx < axis && rx > axis);
        }

        private RectangleF TvMarkBadge(Graphics g, string txt, Font f, Color c, float x, float y, bool strong)
        {
            SizeF sz = g.MeasureString(txt, f);
            // Pads 3 px left and right and 1 px top and bottom around the text.
            float w = sz.Width + 6f, h = sz.Height + 2f;
            g.FillRectangle(FpBrush(Color.FromArgb(strong ? 225 : 185, 8, DomSvaDiskCap, TG_TRAIL_N)), x, y, w, h);
            g.DrawRectangle(FpPen(Color.FromArgb(strong ? 235 : 170, (int)c.R, c.G, c.B), 1f, DashStyle.Solid), x, y, w, h);
            g.DrawString(txt, f, FpBrush(Color.FromArgb(strong ? 255 : 225, (int)c.R, c.G, c.B)), x + 3f, y + 1f);
            return new RectangleF(x, y, w, h);
        }
    }
}
