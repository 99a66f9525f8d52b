using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;
using TradingPlatform;
using System.Windows.Forms;
using System.Net.Mail;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Number of newest bars summed by the execution-strength gauge;
        /// DrawExecutionStrengthIfEnabled clamps it to 1..500 again.
        /// </summary>
        [InputParameter("Execution strength lookback bars", 2699, 1, 500, 1, 0)] public int ExecStrengthLookbackBars = 20;
        [InputParameter("Tape verdict marks", 2700)] public bool TapeVerdictMarksEnabled;
        [InputParameter("Tape compression zones", 2701)] public bool TapeCompressionZonesEnabled;
        /// <summary>
        /// Share of the 90th-percentile span volume that a span must reach before TvBackfillMarks
        /// may label it; 0 sets the floor to zero so every span qualifies.
        /// </summary>
        [InputParameter("Tape verdict volume floor %", 2702, 0, 200, 5, 0)] public int TapeVerdictFloorPct = 50;
        /// <summary>
        /// Fill rectangles grouped under the packed colour key built in FpBatchAdd; the lists are
        /// emptied on flush but kept for reuse.
        /// </summary>
        private readonly Dictionary<int, List<RectangleF>> _fpBatchRects = new Dictionary<int, List<RectangleF>>();
        /// <summary>
        /// POC outline rectangles with their pen colour and width, drawn after the cell fills in
        /// FpBatchFlush.
        /// </summary>
        private readonly List<(RectangleF, Color, float)> _fpBatchPocOutline = new List<(RectangleF, Color, float)>();
        /// <summary>
        /// Positions and colours of POC star glyphs, drawn last in FpBatchFlush.
        /// </summary>
        private readonly List<(float, float, Color)> _fpBatchPocStar = new List<(float, float, Color)>();
        /// <summary>
        /// Fonts keyed by family, raw float bits of the size and style; FpFontCacheTrim disposes
        /// and clears them once there are more than 64.
        /// </summary>
        private readonly Dictionary<string, Font> _fpFontCache = new Dictionary<string, Font>();
        /// <summary>
        /// Text sizes keyed by font, DPI, hinting and text; emptied as a whole when it reaches
        /// OvOccCap entries.
        /// </summary>
        private readonly Dictionary<string, SizeF> _fpMeasureCache = new Dictionary<string, SizeF>();
        /// <summary>
        /// Pens keyed by FpPen's packed colour/width/dash key; disposed and cleared as a whole past
        /// 256 entries.
        /// </summary>
        private readonly Dictionary<long, Pen> _fpPenCache = new Dictionary<long, Pen>();
        /// <summary>
        /// Marker volume fonts keyed by twice the point size, limited to 11..32.
        /// </summary>
        private readonly Dictionary<int, Font> _markerFontCache = new Dictionary<int, Font>();
        /// <summary>
        /// Line segments grouped by WcPenKey, so each colour and width pair becomes one DrawPath
        /// call.
        /// </summary>
        private readonly Dictionary<long, List<(float, float, float, float)>> _wcLineBatch = new Dictionary<long, List<(float, float, float, float)>>();
        private readonly Dictionary<long, List<RectangleF>> _wcBorderBatch = new Dictionary<long, List<RectangleF>>();
        /// <summary>
        /// Body rectangles keyed by the full ARGB value, alpha included.
        /// </summary>
        private readonly Dictionary<int, List<RectangleF>> _wcBodyBatch = new Dictionary<int, List<RectangleF>>();
        /// <summary>
        /// Colours the cached marker pens and brushes were built from, compared on each
        /// EnsureMarkerColorPens call to detect a change.
        /// </summary>
        private Color _mBuyColorCached, _mSellColorCached;
        private Pen _mPenBuyDyn, _mPenSellDyn;
        private SolidBrush _mFillBuyDyn, _mFillSellDyn;
        /// <summary>
        /// Symbol last handled by TvLoadMarks; a repeated call for the same symbol does not read
        /// the file again.
        /// </summary>
        private string _tvLoadedSym;
        /// <summary>
        /// Splits summed volume V and delta D into buy (V+D)/2 and sell (V-D)/2, then draws
        /// buy/sell ×100 as a bar growing left or right from the track's midpoint. Example: V=1000,
        /// D=200 gives buy 600, sell 400, level 150, so pos is 0.75×240 = 180 px from the left edge
        /// and the fill spans 60 px right of the midpoint at 120.
        /// </summary>
        private void DrawExecutionStrengthIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (!ExecStrengthEnabled) return;
            // Both the parameter flag and the module gate must pass.
            if (!IsModuleActive(ExecStrengthEnabled, global::Trading.ComponentRegistry.ComponentRule.Level13)) return;
            int count = HistoricalData?.Count ?? 0;
            if (count < 1) return;
            int lookback = Math.Max(1, Math.Min(500, ExecStrengthLookbackBars));
            // Taking the smaller of lookback and count keeps the index inside the loaded history.
            int start = Math.Min(lookback, count);
            double sumV = 0, sumDelta = 0;
            for (int i = 0; i < start; i++)
            {
                try
                {
                    // Indexed from the end, so i = 0 is the newest bar.
                    var bar = HistoricalData[i, SeekOriginHistory.End] as HistoryItemBar;
                    var vad = bar?.VolumeAnalysisData;
                    // Bars without volume-analysis totals add nothing to either sum; an exception
                    // on one bar also just skips it.
                    if (vad?.Total == null) continue;
                    sumV += vad.Total.Volume;
                    sumDelta += vad.Total.Delta;
                }
                catch { }
            }
            // With no volume there is nothing to draw, and the ratio below would be undefined.
            if (sumV <= 0) return;
            double buyV = (sumV + sumDelta) / 2.0;
            double sellV = (sumV - sumDelta) / 2.0;
            // When sell volume is zero, any buying counts as the maximum 200; no volume on either
            // side counts as neutral 100.
            double rawLevel = sellV > 0 ? (buyV / sellV) * 100.0 : (buyV > 0 ? 200.0 : 100.0);
            double level = rawLevel;
            if (level < 0) level = 0;
            if (level > 200) level = 200;

            var bounds = chartWindow.ClientRectangle;
            // Windows of 120 px or less in either dimension get no gauge.
            if (bounds.Width <= 120 || bounds.Height <= 120) return;
            int trackW = 240;
            int trackH = 16;
            int trackLeft = bounds.Left + 14;
            // The track sits 56 px above the bottom edge, plus whatever height the bottom strip
            // reserves.
            int trackTop = bounds.Bottom - 56 - BottomStripReservedHeight();
            float mid = trackLeft + trackW / 2f;
            float pos = trackLeft + (float)(level / 200.0) * trackW;
            // 100 or more means buy volume is at least sell volume; this picks the colour and the
            // fill direction.
            bool positive = rawLevel >= 100;
            Color fillColor = positive ? Color.FromArgb(90, 140, 185) : Color.FromArgb(160, 65, 90);
            try
            {
                using (var track = new SolidBrush(Color.FromArgb(150, 14, 24, 34))) g.FillRectangle(track, trackLeft, trackTop, trackW, trackH);
                using (var fill = new SolidBrush(Color.FromArgb(205, fillColor.R, fillColor.G, fillColor.B)))
                {
                    // Math.Max keeps the width from going negative when pos sits on the midpoint.
                    if (positive) g.FillRectangle(fill, mid, trackTop, Math.Max(0f, pos - mid), trackH);
                    else g.FillRectangle(fill, pos, trackTop, Math.Max(0f, mid - pos), trackH);
                }
                using (var midPen = new Pen(Color.FromArgb(210, 200, 200, 210), 1f)) g.DrawLine(midPen, mid, trackTop - 2, mid, trackTop + trackH + 2);
                using (var borderPen = new Pen(Color.FromArgb(120, 90, TAPE_ROLL_CAP, 128), 1f)) g.DrawRectangle(borderPen, trackLeft, trackTop, trackW, trackH);
                // The label shows the unclamped level, so it can read above 200% while the bar
                // stops at the track's end.
                var font = OvFont(false, 8.5f, true, false);
                using (var textBrush = new SolidBrush(Color.FromArgb(232, 232, 241, 242)))
                    g.DrawString($"{rawLevel:F0}%", font, textBrush, trackLeft, trackTop - TG_TRAIL_N);
            }
            catch { }
        }
        /// <summary>
        /// Scheme 9 means no cell fill; for colours it uses the same values as scheme 2 in every
        /// palette below.
        /// </summary>
        private bool FpNoCellFill => FootprintColorScheme == 9;
        // Footprint palette per colour scheme.
        private Color GetBullishColor(int alpha = 255)
        {
            // Scheme 1 and any unlisted value fall through to the default colour.
            switch (FootprintColorScheme)
            {
                case 0: return Color.FromArgb(alpha, 38, 166, 154);
                case 2: case 9: return Color.FromArgb(alpha, 55, 219, 186);
                case 3: return Color.FromArgb(alpha, 79, 195, 247);
                case 4: return Color.FromArgb(alpha, 205, 205, 205);
                case 5: return Color.FromArgb(alpha, 240, 200, 72);
                case 6: return Color.FromArgb(alpha, 74, 144, 217);
                case 7: return Color.FromArgb(alpha, 125, 211, 252);
                case 8: return Color.FromArgb(alpha, 57, 255, 136);
                default: return Color.FromArgb(alpha, 42, 133, 123);
            }
        }
        private Color GetBearishColor(int alpha = 255)
        {
            switch (FootprintColorScheme)
            {
                case 0: return Color.FromArgb(alpha, 239, 83, 80);
                case 2: case 9: return Color.FromArgb(alpha, 235, 96, 47);
                case 3: return Color.FromArgb(alpha, 255, 138, 101);
                case 4: return Color.FromArgb(alpha, 120, 120, 120);
                case 5: return Color.FromArgb(alpha, 149, 117, 205);
                case 6: return Color.FromArgb(alpha, 217, 87, 74);
                case 7: return Color.FromArgb(alpha, 251, 146, MicroLogHeartbeatIntervalSec);
                case 8: return Color.FromArgb(alpha, 255, 77, 109);
                default: return Color.FromArgb(alpha, 160, 65, 90);
            }
        }
        /// <summary>
        /// Delta colours default to alpha 200, unlike the bar colours' 255.
        /// </summary>
        private Color GetDeltaPosColor(int alpha = 200)
        {
            switch (FootprintColorScheme)
            {
                case 0: return Color.FromArgb(alpha, 102, 187, 106);
                case 2: case 9: return Color.FromArgb(alpha, 100, 235, 210);
                case 3: return Color.FromArgb(alpha, 129, 212, 250);
                case 4: return Color.FromArgb(alpha, 230, 230, 230);
                case 5: return Color.FromArgb(alpha, 255, 213, 79);
                case 6: return Color.FromArgb(alpha, 120, 170, 230);
                case 7: return Color.FromArgb(alpha, 170, 225, 255);
                case 8: return Color.FromArgb(alpha, 130, 255, SpringMaxRecoverySec);
                default: return Color.FromArgb(alpha, 95, 206, 190);
            }
        }
        private Color GetDeltaNegColor(int alpha = 200)
        {
            switch (FootprintColorScheme)
            {
                case 0: return Color.FromArgb(alpha, 229, 115, 115);
                case 2: case 9: return Color.FromArgb(alpha, 255, 138, 101);
                case 3: return Color.FromArgb(alpha, 255, 171, 145);
                case 4: return Color.FromArgb(alpha, 150, 150, 150);
                case 5: return Color.FromArgb(alpha, 179, 157, 219);
                case 6: return Color.FromArgb(alpha, 235, 130, 120);
                case 7: return Color.FromArgb(alpha, 255, SpringMaxRecoverySec, TAPE_ROLL_CAP);
                case 8: return Color.FromArgb(alpha, 255, 130, 150);
                default: return Color.FromArgb(alpha, 201, 122, 142);
            }
        }
        // Computes the value area from the footprint cell volumes themselves (percent of the contributing volume,
        // centred on the POC). No timeframes involved.
        private static void ComputeFootprintValueArea(BarSeries data, double percent)
        {
            // With no levels or no volume, InValueArea, Vlo and Vhi are left unchanged.
            if (data.Levels.Count == 0 || data.Volume <= 0) return;
            // Sorting a copy leaves data.Levels in its order, while the flags set below land on the
            // shared level objects.
            var cells = new List<FootprintLevel>(data.Levels);
            // Ascending price order lets the lo/hi indices returned below map straight to the
            // lowest and highest prices of the area.
            cells.Sort((a, b) => a.Price.CompareTo(b.Price));
            double[] vol = new double[cells.Count];
            for (int j = 0; j < vol.Length; j++) vol[j] = cells[j].TotalVolume;
            // When FindPeakCoverage reports failure, nothing is flagged or written.
            if (!global::App.Licensing.PeakCoverage.FindPeakCoverage(vol, data.Volume, percent,
                out int pocIdx, out int loIdx, out int hiIdx)) return;
            // Every cell from loIdx to hiIdx inclusive is flagged; this method sets flags but
            // never clears them.
            for (int k = loIdx; k <= hiIdx; k++) cells[k].InValueArea = true;
            data.Vlo = cells[loIdx].Price;
            data.Vhi = cells[hiIdx].Price;
        }
        /// <summary>
        /// Smooths bar-width changes across calls: a negative stored width means no value yet, so
        /// the first call snaps to the target. Later calls move by delta × BARWIDTH_LERP_SPEED and
        /// snap once the gap is under 0.05 px, so the value settles rather than creeping forever.
        /// </summary>
        private float LerpBarWidth(float targetBarWidthF)
        {
            if (_lerpBarWidthF < 0f) { _lerpBarWidthF = targetBarWidthF; }
            else
            {
                float delta = targetBarWidthF - _lerpBarWidthF;
                if (Math.Abs(delta) < 0.05f) _lerpBarWidthF = targetBarWidthF;
                else _lerpBarWidthF += delta * BARWIDTH_LERP_SPEED;
            }
            return _lerpBarWidthF;
        }
        // Marker backdrop colour follows BigTradeBuyColor / BigTradeSellColor (cached pens).
        private void EnsureMarkerColorPens()
        {
            // Rebuilt only when missing or when the colour parameter changed; the old pen and
            // brush are disposed first. Fills use alpha 170 of the same colour.
            if (_mPenBuyDyn == null || _mBuyColorCached != BigTradeBuyColor)
            {
                _mPenBuyDyn?.Dispose(); _mFillBuyDyn?.Dispose();
                _mPenBuyDyn = new Pen(BigTradeBuyColor, 1.6f);
                _mFillBuyDyn = new SolidBrush(Color.FromArgb(170, BigTradeBuyColor));
                _mBuyColorCached = BigTradeBuyColor;
            }
            if (_mPenSellDyn == null || _mSellColorCached != BigTradeSellColor)
            {
                _mPenSellDyn?.Dispose(); _mFillSellDyn?.Dispose();
                _mPenSellDyn = new Pen(BigTradeSellColor, 1.6f);
                _mFillSellDyn = new SolidBrush(Color.FromArgb(170, BigTradeSellColor));
                _mSellColorCached = BigTradeSellColor;
            }
        }
        /// <summary>
        /// The key is the size in half points, clamped to 11..32 (5.5pt to 16pt). Example: 7.3pt →
        /// 14.6 → 15 → a 7.5pt font. The key is also returned to the caller.
        /// </summary>
        private Font GetMarkerVolFont(float sizePt, out int fontKey)
        {
            fontKey = (int)Math.Round(sizePt * 2);
            if (fontKey < 11) fontKey = 11; else if (fontKey > 32) fontKey = 32;
            if (!_markerFontCache.TryGetValue(fontKey, out var f))
            {
                f = new Font(Resources.TextResources.aD(), fontKey / 2f, FontStyle.Regular);
                _markerFontCache[fontKey] = f;
            }
            return f;
        }
        internal Pen FpPen(Color c, float w, DashStyle ds = DashStyle.Solid)
        {
            // Packs colour, width and dash into one long: ARGB shifted up 24 bits, width in
            // hundredths (1..0xFFFFF) in bits 4..23, dash style in the low 4 bits. Example: width
            // 1.5 stores 150.
            long key = ((long)c.ToArgb() << 24) | ((long)Math.Max(1, Math.Min(0xFFFFF, (int)(w * 100f))) << 4) | (int)ds;
            if (!_fpPenCache.TryGetValue(key, out var p))
            {
                // The whole cache is disposed at once, so a pen returned earlier must be used
                // straight away and not held across calls.
                if (_fpPenCache.Count > 256)
                {
                    foreach (var old in _fpPenCache.Values) old.Dispose();
                    _fpPenCache.Clear();
                }
                p = new Pen(c, w);
                // Only non-solid styles are set, since new pens are already solid.
                if (ds != DashStyle.Solid) p.DashStyle = ds;
                _fpPenCache[key] = p;
            }
            return p;
        }
        private SizeF FpMeasure(Graphics g, string text, Font f)
        {
            if (string.IsNullOrEmpty(text) || f == null) return SizeF.Empty;
            // Font, size, style, DPI, hinting and the text all form the key, so the same string
            // measured under different settings gets separate entries.
            string key = f.Name + "|" + f.SizeInPoints.ToString("R", CultureInfo.InvariantCulture) + "|" + ((int)f.Style) + "|" + g.DpiX.ToString("R", CultureInfo.InvariantCulture) + "|" + ((int)g.TextRenderingHint) + "|" + text;
            if (_fpMeasureCache.TryGetValue(key, out var hit)) return hit;
            var sz = g.MeasureString(text, f);
            // Reaching OvOccCap entries empties the whole cache rather than evicting single
            // entries.
            if (_fpMeasureCache.Count >= OvOccCap) _fpMeasureCache.Clear();
            _fpMeasureCache[key] = sz;
            return sz;
        }
        private Font FpFontCached(string family, float size, FontStyle style)
        {
            // The size goes into the key as its raw float bits, so only exactly equal sizes share
            // a font.
            string key = family + "|" + BitConverter.ToInt32(BitConverter.GetBytes(size), 0).ToString(CultureInfo.InvariantCulture) + "|" + ((int)style);
            // A null entry is treated as a miss and replaced.
            if (!_fpFontCache.TryGetValue(key, out var f) || f == null)
            {
                f = new Font(family, size, style);
                _fpFontCache[key] = f;
            }
            return f;
        }
        private void FpFontCacheTrim()
        {
            // Once there are more than 64 fonts, all of them are disposed, including any a caller
            // still holds from FpFontCached.
            if (_fpFontCache.Count <= 64) return;
            foreach (var f in _fpFontCache.Values) { try { f?.Dispose(); } catch { } }
            _fpFontCache.Clear();
        }

        private void FpBatchAdd(Color c, float x, float y, float w, float h)
        {
            // Key layout: the top 5 bits of alpha (A >> 3) in bits 27..31 and RGB in the low 24
            // bits, so alphas differing only in their low 3 bits share a batch. Example: A = 205 →
            // 25 → rebuilt as 200 on flush.
            int key = (int)((c.A >> 3) << 27) | (c.R << 16) | (c.G << 8) | c.B;
            if (!_fpBatchRects.TryGetValue(key, out var list)) { list = new List<RectangleF>(256); _fpBatchRects[key] = list; }
            list.Add(new RectangleF(x, y, w, h));
        }
        /// <summary>
        /// Draws fills first, then POC outlines over them, then stars on top. Each list is cleared
        /// after drawing, while the dictionary keys stay for the next frame.
        /// </summary>
        private void FpBatchFlush(Graphics g, Font starFont)
        {
            foreach (var kv in _fpBatchRects)
            {
                var list = kv.Value;
                if (list.Count == 0) continue;
                int k = kv.Key;
                // Reverses FpBatchAdd's packing; alpha comes back as a multiple of 8.
                var fill = Color.FromArgb((k >> 27 & 0x1F) << 3, k >> 16 & 0xFF, k >> 8 & 0xFF, k & 0xFF);
                g.FillRectangles(FpBrush(fill), list.ToArray());
                list.Clear();
            }
            for (int i = 0; i < _fpBatchPocOutline.Count; i++)
            {
                var t = _fpBatchPocOutline[i];
                // Outline pens are created and disposed for each item here instead of coming from
                // FpPen.
                using (var pen = new Pen(t.Item2, t.Item3)) g.DrawRectangle(pen, t.Item1.X, t.Item1.Y, t.Item1.Width, t.Item1.Height);
            }
            _fpBatchPocOutline.Clear();
            for (int i = 0; i < _fpBatchPocStar.Count; i++)
                g.DrawString(Resources.TextResources.aU(), starFont, FpBrush(_fpBatchPocStar[i].Item3), _fpBatchPocStar[i].Item1, _fpBatchPocStar[i].Item2);
            _fpBatchPocStar.Clear();
        }

        /// <summary>
        /// ARGB shifted up 20 bits, with width in hundredths (1..0xFFFFF) in the low 20 bits;
        /// WcFlush unpacks it with k &gt;&gt; 20 and k &amp; 0xFFFFF. Example: width 1.25 → 125 →
        /// 1.25 again.
        /// </summary>
        private static long WcPenKey(Color c, float w) { return ((long)c.ToArgb() << 20) | (uint)Math.Max(1, Math.Min(0xFFFFF, (int)(w * 100f))); }
        private void WcAddLine(Color c, float w, float x1, float y1, float x2, float y2)
        {
            long key = WcPenKey(c, w);
            // New lists start with capacity DOM_TAPE_N.
            if (!_wcLineBatch.TryGetValue(key, out var list)) { list = new List<(float, float, float, float)>(DOM_TAPE_N); _wcLineBatch[key] = list; }
            list.Add((x1, y1, x2, y2));
        }
        private void WcAddBorder(Color c, float w, float x, float y, float wd, float h)
        {
            long key = WcPenKey(c, w);
            if (!_wcBorderBatch.TryGetValue(key, out var list)) { list = new List<RectangleF>(DOM_TAPE_N); _wcBorderBatch[key] = list; }
            list.Add(new RectangleF(x, y, wd, h));
        }
        private void WcAddBody(Color c, float x, float y, float w, float h)
        {
            // Body batches keep the full ARGB value, so unlike FpBatchAdd no alpha precision is
            // lost.
            int key = c.ToArgb();
            if (!_wcBodyBatch.TryGetValue(key, out var list)) { list = new List<RectangleF>(DOM_TAPE_N); _wcBodyBatch[key] = list; }
            list.Add(new RectangleF(x, y, w, h));
        }
        /// <summary>
        /// Lines are drawn first, then bodies over them, then borders on top of the bodies;
        /// changing this order changes which shapes cover which.
        /// </summary>
        private void WcFlush(Graphics g)
        {
            foreach (var kv in _wcLineBatch)
            {
                var list = kv.Value;
                if (list.Count == 0) continue;
                long k = kv.Key;
                // The pen comes from FpPen, so it shares that cache, and the width is rounded to
                // hundredths by the key.
                var pen = FpPen(Color.FromArgb((int)(k >> 20)), (k & 0xFFFFF) / 100f);
                using (var path = new GraphicsPath())
                {
                    // StartFigure before each segment keeps segments from being joined into one
                    // polyline, yet all of them draw in a single DrawPath call.
                    for (int i = 0; i < list.Count; i++) { path.StartFigure(); path.AddLine(list[i].Item1, list[i].Item2, list[i].Item3, list[i].Item4); }
                    g.DrawPath(pen, path);
                }
                list.Clear();
            }
            foreach (var kv in _wcBodyBatch)
            {
                var list = kv.Value;
                if (list.Count == 0) continue;
                g.FillRectangles(FpBrush(Color.FromArgb(kv.Key)), list.ToArray());
                list.Clear();
            }
            foreach (var kv in _wcBorderBatch)
            {
                var list = kv.Value;
                if (list.Count == 0) continue;
                long k = kv.Key;
                g.DrawRectangles(FpPen(Color.FromArgb((int)(k >> 20)), (k & 0xFFFFF) / 100f), list.ToArray());
                list.Clear();
            }
        }
        // ==================================================================
        // TAPE VERDICT marks + compression zones
        // ==================================================================
        private bool TvMarksActive => TapeVerdictMarksEnabled && !TvMarksRetired;
        /// <summary>
        /// Zones need their own flag, and like the marks they stop when TvMarksRetired is set.
        /// </summary>
        private bool TvZonesActive => TapeCompressionZonesEnabled && !TvMarksRetired;
        /// <summary>
        /// One file per symbol in the big-trade cache folder, named from SafeFileName of the
        /// symbol.
        /// </summary>
        private string TvMarksFile(string sym) => Path.Combine(BigTradeCacheDir(), SafeFileName(sym) + Resources.TextResources.aBX());
        /// <summary>
        /// Reads comma-separated marks into tapeEvents. The fields are kind, start ticks, end
        /// ticks, price, ratio, direction, faded flag and, when present, low and high. Lines with
        /// fewer than 7 fields, a kind outside _tvNames, bad ticks or a price of zero or less are
        /// skipped; an unparsable ratio becomes 0.
        /// </summary>
        private void TvLoadMarks(string sym)
        {
            // The symbol is recorded before reading, so a missing file or a read error still
            // counts as loaded for this symbol.
            if (sym == null || _tvLoadedSym == sym) return;
            _tvLoadedSym = sym;
            var ci = CultureInfo.InvariantCulture;
            try
            {
                string f = TvMarksFile(sym);
                if (!File.Exists(f)) return;
                foreach (var ln in File.ReadAllLines(f))
                {
                    var p = ln.Split(',');
                    if (p.Length < 7) continue;
                    if (!sbyte.TryParse(p[0], out var lab) || lab < 0 || lab >= _tvNames.Length) continue;
                    if (!long.TryParse(p[1], out var t0) || !long.TryParse(p[2], out var t2)) continue;
                    if (!double.TryParse(p[3], System.Globalization.NumberStyles.Float, ci, out var pr) || pr <= 0) continue;
                    if (!double.TryParse(p[4], System.Globalization.NumberStyles.Float, ci, out var sc)) sc = 0;
                    sbyte.TryParse(p[5], out var gt);
                    // IsFaded is true only when field 7 equals this resource string.
                    bool grad = p[6] == Resources.TextResources.bu();
                    double mp = 0, xp = 0;
                    // Files whose lines have 7 or 8 fields leave low and high at 0, which the
                    // backfill treats as an unset LowPrice.
                    if (p.Length >= 9) { double.TryParse(p[7], System.Globalization.NumberStyles.Float, ci, out mp); double.TryParse(p[8], System.Globalization.NumberStyles.Float, ci, out xp); }
                    // Entries are appended without a duplicate check against marks already in the
                    // list.
                    tapeEvents.Add(new PriceBucket { Kind = lab, StartUtc = new DateTime(t0, DateTimeKind.Utc), EndUtc = new DateTime(t2, DateTimeKind.Utc),
                        Price = pr, Ratio = sc, Direction = gt, IsFaded = grad, SymbolName = sym, LowPrice = mp, HighPrice = xp });
                }
                // Keeps tapeEvents in start-time order after the appends.
                tapeEvents.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
            }
            catch { }
        }
        /// <summary>
        /// Writes only this symbol's marks, 9 fields per line with invariant culture. It writes to
        /// a side file first, then deletes the old file and moves the new one into place, so a
        /// failed write leaves the previous file as it was.
        /// </summary>
        private void TvSaveMarks(string sym)
        {
            if (sym == null) return;
            var ci = CultureInfo.InvariantCulture;
            try
            {
                Directory.CreateDirectory(BigTradeCacheDir());
                var sb = new StringBuilder();
                foreach (var e in tapeEvents)
                {
                    if (e.SymbolName != sym) continue;
                    sb.Append(e.Kind).Append(',').Append(e.StartUtc.Ticks).Append(',').Append(e.EndUtc.Ticks).Append(',')
                      .Append(e.Price.ToString("R", ci)).Append(',').Append(e.Ratio.ToString("F4", ci)).Append(',')
                      .Append(e.Direction).Append(',').Append(e.IsFaded ? '1' : '0').Append(',')
                      .Append(e.LowPrice.ToString("R", ci)).Append(',').Append(e.HighPrice.ToString("R", ci)).Append('\n');
                }
                string dest = TvMarksFile(sym);
                File.WriteAllText(dest + Resources.TextResources.y(), sb.ToString());
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(dest + Resources.TextResources.y(), dest);
            }
            catch { }
        }
        /// <summary>
        /// Groups bars into consecutive spans of perSpan bars. Because index scnt-1 from the end is
        /// the oldest bar, the spans come out oldest first. The loop stops before index 0, so the
        /// newest bar is never used. Example: scnt=10, perSpan=3 gives spans 9..7, 6..4, 3..1. At
        /// most 4000 spans are built.
        /// </summary>
        private void TvBackfillMarks(HistoricalData shd, int scnt, double ivSec, int perSpan, double tickSz, string sym)
        {
            var stubs = new List<double>(OvOccCap); var deltas = new List<double>(OvOccCap); var times = new List<DateTime>(OvOccCap);
            var prices = new List<double>(OvOccCap); var minP = new List<double>(OvOccCap); var maxP = new List<double>(OvOccCap);
            int i = scnt - 1;
            while (i - perSpan + 1 >= 1 && stubs.Count < 4000)
            {
                // Each span's open comes from its oldest bar (j = 0) and its close and end time
                // from its newest (j = perSpan-1); the end time is that bar's time plus ivSec.
                double vol = 0, v = 0, close = 0; DateTime xDate = DateTime.MinValue; bool ok = true; double hi = double.MinValue, lo = double.MaxValue;
                for (int j = 0; j < perSpan; j++)
                {
                    var b = shd[i - j, SeekOriginHistory.End] as HistoryItemBar;
                    // One missing bar drops the whole span, and the walk moves to the next one.
                    if (b == null) { ok = false; break; }
                    vol += Math.Max(0, b.Volume);
                    if (b.High > hi) hi = b.High;
                    // Lows of zero or less are ignored; a span with no valid low falls back to its
                    // close.
                    if (b.Low > 0 && b.Low < lo) lo = b.Low; 
                    if (j == 0) v = b.Open;
                    if (j == perSpan - 1) { close = b.Close; xDate = b.TimeLeft.AddSeconds(ivSec); }
                }
                if (!ok) { i -= perSpan; continue; }
                // Delta is the close minus the open in ticks; it is not the traded volume delta.
                stubs.Add(vol); deltas.Add((close - v) / tickSz); times.Add(xDate); prices.Add(close); maxP.Add(hi > double.MinValue ? hi : close); minP.Add(lo < double.MaxValue ? lo : close);
                i -= perSpan;
            }
            // Fewer than LifecycleLookback spans gives too little history to label anything.
            if (stubs.Count < LifecycleLookback) return;
            var sorted = new List<double>(stubs); sorted.Sort();
            // Takes the 90th-percentile span volume; with 100 spans that is sorted[90].
            double vFloor = sorted[(int)(sorted.Count * 0.90)];
            double vMinA = TapeVerdictFloorPct > 0 ? vFloor * TapeVerdictFloorPct / 100.0 : 0;
            double dtc = perSpan * ivSec;
            // The rolling window covers 21600 seconds, with a minimum of 3 spans. Example: 300 s
            // bars with perSpan 3 give dtc 900 and a window of 24 spans.
            int winLen = Math.Max(3, (int)(21600.0 / dtc));
            var baseRatio = new double[stubs.Count];
            // A span's ratio is |delta| / volume; -1 marks zero-volume spans so they stay out of
            // the average.
            for (int k = 0; k < stubs.Count; k++) baseRatio[k] = stubs[k] > 0 ? Math.Abs(deltas[k]) / stubs[k] : -1;

            double sv = 0, st = 0, sDr = 0; int cns = 0; PriceBucket ep = null; DateTime gapStart = DateTime.MinValue;
            for (int k = 0; k < stubs.Count; k++)
            {
                double s = stubs[k], d = deltas[k];
                int o = k - winLen;
                // Once the window is full, the span winLen places back is removed from the rolling
                // sums.
                if (o >= 0)
                {
                    sv -= stubs[o]; st -= dtc;
                    if (baseRatio[o] >= 0) { sDr -= baseRatio[o]; cns--; }
                }
                sbyte label = -1; double gradR = 0;
                // A span is labelled only when the window holds at least three spans' worth of
                // time and at least 20 valid ratios, and the span itself has volume. The window
                // sums do not yet include the current span, which is added after labelling.
                if (st >= dtc * 3 && cns >= 20 && s > 0)
                {
                    // rvRaw is the span's volume rate over the window's average rate; gradR is its
                    // ratio over the window's average ratio.
                    double rvRaw = (s / dtc) / Math.Max(1e-9, sv / st);
                    double rawR = Math.Abs(d) / s;
                    gradR = rawR / Math.Max(1e-9, sDr / cns);
                    bool isCompr = rvRaw >= 1.5, isQuiet = rvRaw < 0.8, isPers = gradR >= 1.6, isAbs = gradR <= 0.6;
                    if (s >= vMinA)
                    {
                        // Mapping: high rate with low ratio → 2, high rate with high ratio → 3,
                        // high ratio alone → 1, low ratio → 0 unless the rate is quiet. Spans
                        // below vMinA stay unlabelled.
                        if (isCompr && isAbs) label = 2;
                        else if (isCompr && isPers) label = 3;
                        else if (isPers) label = 1;
                        else if (isAbs && !isQuiet) label = 0;
                    }
                }
                sv += s; st += dtc; if (baseRatio[k] >= 0) { sDr += baseRatio[k]; cns++; }
                if (label >= 0)
                {
                    // A span extends the current event when the label is the same and the span
                    // starts within 20 seconds of the end of the event's last span.
                    if (ep != null && ep.Kind == label && times[k].AddSeconds(-dtc) <= gapStart.AddSeconds(20))
                    {
                        ep.EndUtc = times[k]; ep.Ratio = gradR; gapStart = times[k];
                        if (maxP[k] > ep.HighPrice) ep.HighPrice = maxP[k];
                        // A LowPrice of zero or less counts as unset.
                        if (ep.LowPrice <= 0 || minP[k] < ep.LowPrice) ep.LowPrice = minP[k];
                    }
                    else
                    {
                        // Direction carries the sign of the move only for labels 1 and 3; other
                        // labels get 0.
                        ep = new PriceBucket { Kind = label, StartUtc = times[k].AddSeconds(-dtc), EndUtc = times[k], Price = prices[k], Ratio = gradR, 
                                             LowPrice = minP[k], HighPrice = maxP[k], Direction = (label == 1 || label == 3) ? (sbyte)(d > 0 ? 1 : d < 0 ? -1 : 0) : (sbyte)0, SymbolName = sym, IsFaded = true };
                        gapStart = times[k];
                        // A new event counts as a duplicate when an existing event for the same
                        // symbol overlaps it and either has the same kind or covers at least half
                        // of its duration; the duration is at least 1 second.
                        bool dup = false; double eDur = Math.Max(1d, (ep.EndUtc - ep.StartUtc).TotalSeconds);
                        foreach (var pre in tapeEvents)
                        {
                            if (pre.SymbolName != sym) continue;
                            if (pre.StartUtc > ep.EndUtc || pre.EndUtc < ep.StartUtc) continue;
                            if (pre.Kind == label) { dup = true; break; }
                            var ovMin = (pre.StartUtc > ep.StartUtc ? pre.StartUtc : ep.StartUtc);
                            var ovMax = (pre.EndUtc < ep.EndUtc ? pre.EndUtc : ep.EndUtc);
                            if ((ovMax - ovMin).TotalSeconds >= eDur * 0.5) { dup = true; break; }
                        }
                        // A duplicate is dropped and ep cleared, so the next span cannot extend
                        // it.
                        if (!dup) tapeEvents.Add(ep); else ep = null;
                    }
                }
                else ep = null;
            }
            // Sorted by start time so the events stay in chronological order after the new
            // appends.
            tapeEvents.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        }
    }
}
