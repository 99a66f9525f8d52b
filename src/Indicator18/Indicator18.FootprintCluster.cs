/*
 * Draws a footprint cluster chart over the visible bars of the main chart window.
 * DrawFootprintClusterIfEnabled walks the history newest first and fits a linear bar axis. For
 * each bar it gets a BarSeries from FpBuildBarSeries, taken from tick-engine levels or the bar's
 * own volume analysis, and places it with FpCellBand. Closed bars are passed to the POC,
 * unfinished auction, zero print and stacked imbalance registries. Fills, outlines and candle
 * parts are batched and flushed before any text is drawn. A brush cache, the bar cache and the
 * per-bar axis map are shared across paints, and EffectiveMarkerThreshold blends a cached adaptive
 * estimate into the marker volume threshold.
 */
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

        /// <summary>
        /// The side profile appears only when the bar slot is at least
        /// FootprintProfileMinBarWidthPx wide; FpCellBand applies that test.
        /// </summary>
        [InputParameter("Footprint volume profile", 767, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool ShowFootprintProfile = true;

        /// <summary>
        /// FpCellBand clamps this to 10..120 px before comparing it with the slot width.
        /// </summary>
        [InputParameter("Footprint profile min bar width (px)", 1185, minimum: 10, maximum: 120, increment: 1, decimalPlaces: 0)]
        public int FootprintProfileMinBarWidthPx = 52;

        /// <summary>
        /// FpProfilePctEff clamps this to 10..85, so the profile never takes more than 85% of the
        /// slot.
        /// </summary>
        [InputParameter("Footprint profile width % (10-50)", 768, minimum: 10, maximum: 85, increment: 1, decimalPlaces: 0)]
        public int FootprintProfileWidthPct = 25;

        private int FpProfilePctEff() => Math.Max(10, Math.Min(85, FootprintProfileWidthPct));

        /// <summary>
        /// Splits one bar slot of width lerpedW into a centred cell column and, when enabled, a
        /// profile strip at the right end of the slot. Example: lerpedW 60, profile 25%, spacing 4,
        /// width 100% gives profileW 15, slotW 45, cellW 41 and cellX = barXf + 2.
        /// </summary>
        private void FpCellBand(float barXf, float lerpedW, int barWidthPx,
            out float cellX, out float cellW, out float profileW, out bool withProfile)
        {
            // barWidthPx is the slot width truncated by the caller, so the profile switches off on
            // narrow zoom levels.
            withProfile = ShowFootprintProfile && barWidthPx >= Math.Max(10, Math.Min(120, FootprintProfileMinBarWidthPx));
            int cpct = Math.Max(20, Math.Min(100, FootprintRenderWidthPercent));
            float spacing = Math.Max(0, Math.Min(20, FootprintBarSpacingPx));
            profileW = 0f;
            float slotW = lerpedW;
            if (withProfile)
            {
                int pct = FpProfilePctEff();
                // The profile keeps at least 8 px, which can leave a very small cell slot when the
                // bar is narrow.
                profileW = Math.Max(8f, lerpedW * pct / 100f);
                slotW = lerpedW - profileW;
            }
            // The cell never falls below 2 px, even if spacing exceeds the remaining slot.
            cellW = Math.Max(2f, (slotW - spacing) * cpct / 100f);
            cellX = barXf + (slotW - cellW) / 2f;
        }

        /// <summary>
        /// Draws the text four times, offset by one pixel in each direction, in a near-opaque dark
        /// colour, then once in the foreground brush, so it stays readable over the candle.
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

        /// <summary>
        /// One bar's cluster: the tick engine's levels for the bar, or the bar's volume analysis when
        /// the tape has none (origin 't' or 'v'), folded to the row step, highest price first, with
        /// POC, value area and imbalance flags set.
        /// </summary>
        private BarSeries FpBuildBarSeries(HistoryItemBar b, long iv, double tick, int stepTicks)
        {
            var s = new BarSeries { Time = b.TimeLeft, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Bar = b };
            // iv > 0 means the tick engine supplies uniform time buckets, so the bar is looked up
            // by its bucket key; a null result falls back to volume analysis.
            List<LevelSnapshot2> tape = iv > 0 ? FpGetBarLevels(iv, FpBarKeyOf(b.TimeLeft.Ticks, iv), tick) : null;
            if (tape != null)
            {
                // Tape levels count OtherVolume in TotalVolume, so a row's total can exceed buy
                // plus sell; trade counts are left at their defaults on this path.
                s.Origin = 't';
                foreach (var l in tape)
                    s.Levels.Add(new FootprintLevel { Price = l.Price, BuyVolume = l.BuyVolume, SellVolume = l.SellVolume, TotalVolume = l.BuyVolume + l.SellVolume + l.OtherVolume, Delta = l.BuyVolume - l.SellVolume });
            }
            else
            {
                VolumeAnalysisData va = null;
                // An exception while reading volume analysis is treated like missing data, and the
                // series returns with OHLC only, no levels and no origin.
                try { va = b.VolumeAnalysisData; } catch { }
                if (va?.PriceLevels == null) return s;
                s.Origin = 'v';
                foreach (var kv in va.PriceLevels)
                    if (kv.Value != null)
                        s.Levels.Add(new FootprintLevel { Price = kv.Key, BuyVolume = kv.Value.BuyVolume, SellVolume = kv.Value.SellVolume, TotalVolume = kv.Value.Volume, Delta = kv.Value.BuyVolume - kv.Value.SellVolume, BuyTrades = kv.Value.BuyTrades, SellTrades = kv.Value.SellTrades });
            }
            // Rows are folded to the step before totals, POC and imbalances are computed, so all
            // of them refer to the displayed rows.
            MergeFootprintLevelsByStep(s.Levels, stepTicks);
            FootprintLevel poc = null;
            // The ratio never drops below 1.5, whatever the input says.
            double ratio = Math.Max(1.5, FootprintImbalanceRatio);
            foreach (var lv in s.Levels)
            {
                s.BuyVolume += lv.BuyVolume; s.SellVolume += lv.SellVolume; s.Volume += lv.TotalVolume; s.Trades += lv.BuyTrades + lv.SellTrades;
                // The strict comparison keeps the first row seen when two rows tie for the largest
                // volume.
                if (poc == null || lv.TotalVolume > poc.TotalVolume) poc = lv;
                // Imbalance compares buy and sell on the same row. Example: buy 30, sell 10 gives
                // 3 ≥ 1.5, an ask imbalance. A row with sell 0 and buy > 0 always counts, and an
                // empty row is neither.
                lv.IsAskImbalance = lv.SellVolume > 0 ? lv.BuyVolume / lv.SellVolume >= ratio : lv.BuyVolume > 0;
                lv.IsBidImbalance = lv.BuyVolume > 0 ? lv.SellVolume / lv.BuyVolume >= ratio : lv.SellVolume > 0;
            }
            s.Delta = s.BuyVolume - s.SellVolume;
            // Runs after the totals and POC pass, so anything it adds does not enter those sums.
            FpFillLadderGaps(s.Levels, stepTicks);
            // Highest price first, so Levels[0] is the bar's top row; FpStackedRuns and the
            // registry feed in the caller rely on this order.
            s.Levels.Sort((x, y) => y.Price.CompareTo(x.Price));
            if (poc != null) { poc.IsPoc = true; s.PocPrice = poc.Price; }
            // The value area percent is clamped to 1..100 before use.
            ComputeFootprintValueArea(s, Math.Max(1, Math.Min(100, FootprintValueAreaPercent)));
            return s;
        }

        /// <summary>
        /// Marks runs of same-side imbalances (at least the stacked threshold long) on the levels and
        /// returns them as (sign, high, low, rows, volume).
        /// </summary>
        private List<(int, double, double, int, double)> FpStackedRuns(BarSeries s)
        {
            var runs = new List<(int, double, double, int, double)>();
            // A run needs at least 2 rows, even if the stacked threshold is set lower.
            int min = Math.Max(2, (int)FootprintStackedThreshold);
            // side -1 scans bid imbalances and side +1 scans ask imbalances, each in its own pass.
            for (int side = -1; side <= 1; side += 2)
            {
                int start = -1;
                // The loop runs one step past the last row, so that i == Count acts as an "off"
                // sentinel and closes a run that reaches the bottom row.
                for (int i = 0; i <= s.Levels.Count; i++)
                {
                    bool on = i < s.Levels.Count && (side > 0 ? s.Levels[i].IsAskImbalance : s.Levels[i].IsBidImbalance);
                    if (on) { if (start < 0) start = i; continue; }
                    // Example: min 3, rows 2..4 flagged, row 5 not; at i = 5 the run is 3 long and
                    // is recorded with the high price from row 2 and the low price from row 4.
                    if (start >= 0 && i - start >= min)
                    {
                        double vol = 0;
                        // Every row in the run gets its run length in AskStack or BidStack;
                        // shorter runs leave those fields untouched.
                        for (int k = start; k < i; k++) { vol += s.Levels[k].TotalVolume; if (side > 0) s.Levels[k].AskStack = i - start; else s.Levels[k].BidStack = i - start; }
                        runs.Add((side, s.Levels[start].Price, s.Levels[i - 1].Price, i - start, vol));
                    }
                    start = -1;
                }
            }
            return runs;
        }

        /// <summary>
        /// Footprint cluster chart over the visible bars: per bar a column of price rows (bid x ask,
        /// delta or volume as FootprintColumnMode says) with value area, POC and imbalance marks, an
        /// optional side profile, candle overlay and bar totals. Closed bars feed the naked POC,
        /// unfinished auction, zero print and stacked imbalance registries and the bar POC history.
        /// </summary>
        private void DrawFootprintClusterIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Reset first so that an early return leaves no stale hint position behind.
            _fpHintBottomY = float.MinValue;
            if (g == null || chartWindow?.CoordinatesConverter == null || !chartWindow.IsMainWindow) return;
            if (!IsModuleActive(FootprintClusterEnabled, ComponentRegistry.ComponentRule.Level1)) return;
            var hd = HistoricalData;
            int count = hd?.Count ?? 0;
            double tick = 0;
            try { tick = Symbol?.TickSize ?? 0; } catch { }
            // Without bars or a positive tick size no price rows can be built.
            if (count < 1 || tick <= 0) return;
            var conv = chartWindow.CoordinatesConverter;
            Rectangle rect = chartWindow.ClientRectangle;
            // Falls back to 8 px when no chart is attached, and never uses less than 2 px.
            int barsW = Math.Max(2, CurrentChart?.BarsWidth ?? 8);

            // Visible bars, newest first; the walk stops at the first bar left of the view.
            var vis = new List<(HistoryItemBar Bar, int Off, float X)>();
            long spanMin = long.MaxValue, spanMax = 0;
            // Offset 0 is the newest bar, because indexing seeks from SeekOriginHistory.End.
            for (int off = 0; off < count; off++)
            {
                if (!(hd[off, SeekOriginHistory.End] is HistoryItemBar b)) continue;
                float x = (float)conv.GetChartX(b.TimeLeft);
                // Bars right of the view are skipped, not ended on, because older bars further on
                // may still be visible.
                if (x > rect.Right) continue;
                // Offsets grow towards older bars, so once a bar lies two bar widths left of the
                // view, all remaining bars do too.
                if (x + barsW * 2 < rect.Left) break;
                vis.Add((b, off, x));
                // The shortest and longest bar spans feed the uniform-bar test below.
                long span = b.TimeRight.Ticks - b.TimeLeft.Ticks;
                if (span < spanMin) spanMin = span;
                if (span > spanMax) spanMax = span;
            }
            if (vis.Count == 0) return;
            // The visible time window runs from the oldest visible bar's left edge to the newest
            // bar's right edge.
            _fpVisT0Ticks = vis[vis.Count - 1].Bar.TimeLeft.Ticks;
            _fpVisT1Ticks = vis[0].Bar.TimeRight.Ticks;
            // Linear bar axis x = A + P * index (index from the oldest bar) for the bar stats grid.
            float pitch = barsW;
            if (vis.Count >= 2)
            {
                var first = vis[0]; var last = vis[vis.Count - 1];
                // P is pixels per bar. Example: newest visible bar at offset 0, x 500, and oldest
                // at offset 10, x 400, give P = 10. A is then the x of index 0, the oldest bar in
                // history, because index = count - 1 - offset.
                _fpAxisP = (first.X - last.X) / (double)(last.Off - first.Off);
                _fpAxisA = first.X - _fpAxisP * (count - 1 - first.Off);
                _fpAxisFast = _fpAxisP > 0.5;
                // The measured pitch replaces BarsWidth only when bars are more than 1 px apart.
                if (_fpAxisP > 1) pitch = (float)_fpAxisP;
            }
            float slotW = LerpBarWidth(pitch);
            // Bars of unequal length (tick, volume or range bars) cannot be keyed into the tick
            // engine's time buckets, so their clusters come from the bars' own volume analysis.
            _fpNonUniformAgg = spanMin <= 0 || spanMax > spanMin + spanMin / 2;
            long iv = 0;
            if (!_fpNonUniformAgg && FootprintTickEngineEnabled)
            {
                // Any failure leaves iv at 0, so every bar falls back to its volume analysis.
                try { iv = ComputePtBarIntervalTicks(); if (iv > 0) FpUpdateAnchorOff(iv); } catch { iv = 0; }
            }
            int stepTicks = FpEffectiveStepTicks();
            double step = tick * stepTicks;
            // Row height is the pixel distance of one step, measured at the newest visible bar's
            // close.
            float rowH = Math.Abs((float)(conv.GetChartY(vis[0].Bar.Close) - conv.GetChartY(vis[0].Bar.Close + step)));
            // The bar cache is cleared all at once when it grows past 5000 entries.
            if (_fpBarCache.Count > 5000) _fpBarCache.Clear();
            _barAxisXByTk.Clear();

            var cols = new List<(BarSeries S, float X, float CellX, float CellW, float ProfW, bool Prof)>(vis.Count);
            foreach (var v in vis)
            {
                BarSeries s;
                // A bar whose build throws is dropped from this paint: no column, no cache entry,
                // no registry feed.
                try { s = FpBuildBarSeries(v.Bar, iv, tick, stepTicks); } catch { continue; }
                _fpBarCache[v.Bar.TimeLeft.Ticks] = s;
                FpCellBand(v.X, slotW, (int)slotW, out float cellX, out float cellW, out float profW, out bool prof);
                // Stores the cell centre by bar time, rebuilt on every paint.
                _barAxisXByTk[v.Bar.TimeLeft.Ticks] = cellX + cellW / 2f;
                cols.Add((s, v.X, cellX, cellW, profW, prof));
                // Offset 0 is the forming bar; it is drawn but never fed to the registries, and
                // neither are bars without rows.
                if (v.Off < 1 || s.Levels.Count == 0) continue;
                // Closed bars feed the registries; each records a given bar and price once.
                long barTk = v.Bar.TimeLeft.Ticks;
                if (FootprintPocExtendEnabled) FpPocObserve(barTk, s.PocPrice);
                var top = s.Levels[0]; var bot = s.Levels[s.Levels.Count - 1];
                // Passes the top and bottom prices, each with whether both sides traded at that
                // extreme.
                if (FootprintUnfinishedAuctionEnabled || FootprintUnfinishedAuctionShow)
                    FpUaObserve(barTk, top.Price, top.BuyVolume > 0 && top.SellVolume > 0, bot.Price, bot.BuyVolume > 0 && bot.SellVolume > 0);
                // Zero prints skip the top and bottom rows; a middle row with one side empty and
                // the other at least ZeroPrintMinVol is reported, with +1 for buy-only and -1 for
                // sell-only.
                if (ZeroPrintEnabled)
                    for (int i = 1; i < s.Levels.Count - 1; i++)
                    {
                        var lv = s.Levels[i];
                        if (lv.SellVolume <= 0 && lv.BuyVolume >= ZeroPrintMinVol) FpZeroPrintObserve(barTk, lv.Price, 1);
                        else if (lv.BuyVolume <= 0 && lv.SellVolume >= ZeroPrintMinVol) FpZeroPrintObserve(barTk, lv.Price, -1);
                    }
                foreach (var r in FpStackedRuns(s))
                    RecordStackedImbalance(v.Bar.TimeLeft, r.Item1, r.Item2, r.Item3, r.Item4, r.Item5);
            }
            // Needs at least two columns; cols is newest first, so it is reversed into
            // oldest-first order.
            if (BarPocEnabled && cols.Count >= 2)
            {
                var oldestFirst = new List<BarSeries>(cols.Count);
                for (int i = cols.Count - 1; i >= 0; i--) oldestFirst.Add(cols[i].S);
                BackfillBarPocFromClusters(oldestFirst);
            }

            // Fills, outlines and candle parts are batched; text is drawn on top afterwards.
            bool rows = rowH >= 1.5f;
            bool text = rowH >= 8f;
            int barStyle = Math.Max(0, Math.Min(6, FootprintBarStyle));
            int colMode = Math.Max(0, Math.Min(2, FootprintColumnMode));
            int vaStyle = Math.Max(0, Math.Min(2, FootprintValueAreaStyle));
            int wcStyle = Math.Max(0, Math.Min(7, WideCandleOverlayStyle));
            string family = Resources.TextResources.FontFamilyName();
            // Dynamic size is 62% of row height within 6..11 pt; for example, a 12 px row gives
            // 7.44 pt.
            float fontPt = FootprintRowHeightDynamic ? Math.Max(6f, Math.Min(11f, rowH * 0.62f)) : 8f;
            Font cellFont = FpFontCached(family, fontPt, FontStyle.Regular);
            Font boldFont = FpFontCached(family, fontPt, FontStyle.Bold);
            Font starFont = FpFontCached(family, Math.Max(6f, fontPt - 1f), FontStyle.Bold);
            foreach (var c in cols)
            {
                var s = c.S;
                float yHi = (float)conv.GetChartY(s.High), yLo = (float)conv.GetChartY(s.Low);
                float yO = (float)conv.GetChartY(s.Open), yC = (float)conv.GetChartY(s.Close);
                Color candle = s.Close >= s.Open ? GetBullishColor() : GetBearishColor();
                if (WideCandleOverlayEnabled)
                {
                    // The low two bits of the style pick the kind: 0 is a wick, 1 a thin body, 2
                    // an outline across the cells, 3 a translucent fill across the cells. For
                    // kinds 0 and 1, styles 4 and up move the wick to the right of the cell.
                    int kind = wcStyle & 3;
                    float ax = kind >= 2 ? c.CellX + c.CellW / 2f : wcStyle >= 4 ? c.CellX + c.CellW + 3f : c.CellX - 3f;
                    float bTop = Math.Min(yO, yC), bH = Math.Max(1f, Math.Abs(yC - yO));
                    WcAddLine(Color.FromArgb(kind == 3 ? 120 : 220, candle), 1f, ax, yHi, ax, yLo);
                    if (kind == 1) WcAddBody(candle, ax - 2f, bTop, 4f, bH);
                    else if (kind == 2) WcAddBorder(Color.FromArgb(200, candle), 1f, c.CellX, bTop, c.CellW, bH);
                    else if (kind == 3) WcAddBody(Color.FromArgb(50, candle), c.CellX, bTop, c.CellW, bH);
                }
                // The candle overlay above is still drawn when rows are too small or the bar has
                // no levels.
                if (!rows || s.Levels.Count == 0) continue;
                double maxVol = 0, maxSide = 0;
                // maxVol is the largest row total and maxSide the largest single side, used as the
                // scales for the cell shading.
                foreach (var lv in s.Levels) { maxVol = Math.Max(maxVol, lv.TotalVolume); maxSide = Math.Max(maxSide, Math.Max(lv.BuyVolume, lv.SellVolume)); }
                if (maxVol <= 0) continue;
                if (FootprintGridBackgroundEnabled)
                    FpBatchAdd(Color.FromArgb(120, 10, 14, 20), c.CellX, yHi - rowH / 2f, c.CellW, yLo - yHi + rowH);
                if (FootprintDeltaShadowEnabled && s.Volume > 0)
                {
                    _olSeenDeltaShadow = true;
                    // Alpha runs from 40 to 200 with |delta|/volume; for example, delta 30 on
                    // volume 100 gives 40 + 48 = 88.
                    int a = 40 + (int)(160 * Math.Min(1.0, Math.Abs(s.Delta) / s.Volume));
                    FpBatchAdd(s.Delta >= 0 ? GetDeltaPosColor(a) : GetDeltaNegColor(a), c.CellX + c.CellW, yHi - rowH / 2f, 3f, yLo - yHi + rowH);
                }
                float vaTop = float.NaN, vaBot = float.NaN;
                foreach (var lv in s.Levels)
                {
                    float y = (float)conv.GetChartY(lv.Price) - rowH / 2f;
                    // Only visible rows are drawn, so the value-area bounds below come from
                    // visible rows alone.
                    if (y > rect.Bottom || y + rowH < rect.Top) continue;
                    // Subtracting 1 px leaves a gap line between rows.
                    float h = Math.Max(1f, rowH - 1f);
                    bool inVa = FootprintShowValueArea && lv.InValueArea;
                    // Rows come highest first, so vaTop is the top of the first visible value-area
                    // row and vaBot the bottom of the last.
                    if (inVa) { if (float.IsNaN(vaTop)) vaTop = y; vaBot = y + rowH; }
                    if (inVa && vaStyle == 0) FpBatchAdd(Color.FromArgb(40, 150, 170, 200), c.CellX, y, c.CellW, h);
                    // Cell fills apply only to bar styles 0 and 1.
                    if (!FpNoCellFill && barStyle < 2 && lv.TotalVolume > 0)
                    {
                        if (colMode == 0)
                        {
                            float half = c.CellW / 2f;
                            // Bid x ask mode puts sells in the left half and buys in the right
                            // half, each shaded against maxSide.
                            FpBatchAdd(GetBearishColor(FpCellAlpha(lv.SellVolume, maxSide)), c.CellX, y, half, h);
                            FpBatchAdd(GetBullishColor(FpCellAlpha(lv.BuyVolume, maxSide)), c.CellX + half, y, c.CellW - half, h);
                        }
                        else
                        {
                            // Intensity mode 1 shades by total against the bar's largest row;
                            // otherwise it shades by |delta| against the row's own total. Example:
                            // total 100, delta -40 gives 25 + 60 = 85, bearish.
                            int a = FpCellAlpha(FootprintCellIntensityMode == 1 ? lv.TotalVolume : Math.Abs(lv.Delta), FootprintCellIntensityMode == 1 ? maxVol : lv.TotalVolume);
                            FpBatchAdd(lv.Delta >= 0 ? GetBullishColor(a) : GetBearishColor(a), c.CellX, y, c.CellW, h);
                        }
                    }
                    if (barStyle == 1 || barStyle == 2) WcAddBorder(Color.FromArgb(70, 150, 165, 180), 1f, c.CellX, y, c.CellW, h);
                    if (FootprintCellVolumeBars && lv.TotalVolume > 0)
                        FpBatchAdd(Color.FromArgb(90, 205, 215, 228), c.CellX, y + h * 0.7f, c.CellW * (float)(lv.TotalVolume / maxVol), Math.Max(1f, h * 0.3f));
                    // Style 1 outlines imbalanced rows; style 0 marks them in bold text in the
                    // text pass instead.
                    if (FootprintImbalanceStyle == 1 && (lv.IsAskImbalance || lv.IsBidImbalance) && lv.TotalVolume > 0)
                        WcAddBorder(lv.IsAskImbalance ? GetDeltaPosColor(230) : GetDeltaNegColor(230), 1.2f, c.CellX, y, c.CellW, h);
                    if (lv.IsPoc && ShowPocHighlight)
                    {
                        _fpBatchPocOutline.Add((new RectangleF(c.CellX, y, c.CellW, h), FootprintPocColor, 1.5f));
                        // The POC star goes 9 px left of the cell, and only when text is shown and
                        // the cell is at least 20 px wide.
                        if (text && c.CellW >= 20f) _fpBatchPocStar.Add((c.CellX - 9f, y, FootprintPocColor));
                    }
                    if (c.Prof && lv.TotalVolume > 0)
                    {
                        Color pc = lv.IsPoc ? FootprintPocColor : inVa ? Color.FromArgb(170, 150, 170, 200) : Color.FromArgb(110, 130, 145, 160);
                        // The profile bar grows from the start of the strip at the right end of
                        // the slot, scaled to total over maxVol.
                        FpBatchAdd(pc, c.X + slotW - c.ProfW, y, c.ProfW * (float)(lv.TotalVolume / maxVol), h);
                    }
                }
                // Value-area style 0 is the fill drawn above; 1 is a vertical bar left of the
                // cell; 2 is lines at the top and bottom.
                if (!float.IsNaN(vaTop) && vaStyle == 1) WcAddLine(Color.FromArgb(200, 150, 170, 200), 2f, c.CellX - 1f, vaTop, c.CellX - 1f, vaBot);
                if (!float.IsNaN(vaTop) && vaStyle == 2)
                {
                    WcAddLine(Color.FromArgb(200, 150, 170, 200), 1f, c.CellX, vaTop, c.CellX + c.CellW, vaTop);
                    WcAddLine(Color.FromArgb(200, 150, 170, 200), 1f, c.CellX, vaBot, c.CellX + c.CellW, vaBot);
                }
            }
            // All batched shapes are flushed before the text pass, so the numbers sit on top of
            // fills and outlines.
            FpBatchFlush(g, starFont);
            WcFlush(g);

            // Cell text, then the bar totals under each bar.
            var textB = FpBrush(Color.FromArgb(235, 225, 232, 240));
            foreach (var c in cols)
            {
                var s = c.S;
                float axis = c.CellX + c.CellW / 2f;
                float bTop = (float)conv.GetChartY(Math.Max(s.Open, s.Close)), bBot = (float)conv.GetChartY(Math.Min(s.Open, s.Close));
                // Only overlay kinds 2 and 3 draw the candle across the cells, and only then is
                // text tested against the candle.
                bool candleOnCells = WideCandleOverlayEnabled && (wcStyle & 3) >= 2;
                // Bar style 3 hides cell text, and cells under 20 px are too narrow for it.
                if (text && barStyle != 3 && c.CellW >= 20f)
                    foreach (var lv in s.Levels)
                    {
                        float y = (float)conv.GetChartY(lv.Price) - rowH / 2f;
                        if (y > rect.Bottom || y + rowH < rect.Top || lv.TotalVolume <= 0) continue;
                        // Centres the font's line height within the row.
                        float ty = y + (rowH - cellFont.GetHeight(g)) / 2f;
                        bool boldImb = FootprintImbalanceStyle == 0;
                        if (colMode == 0)
                        {
                            // The sell value is right-aligned 1 px left of the cell axis and the
                            // buy value starts 1 px right of it.
                            string l = FpCellVal(lv, 0), r = FpCellVal(lv, 1);
                            Font lf = boldImb && lv.IsBidImbalance ? boldFont : cellFont, rf = boldImb && lv.IsAskImbalance ? boldFont : cellFont;
                            float lw = FpMeasure(g, l, lf).Width;
                            FpCellText(g, l, lf, lv.IsBidImbalance ? FpBrush(GetDeltaNegColor(255)) : textB, axis - 1f - lw, ty, candleOnCells, axis, bTop, bBot);
                            FpCellText(g, r, rf, lv.IsAskImbalance ? FpBrush(GetDeltaPosColor(255)) : textB, axis + 1f, ty, candleOnCells, axis, bTop, bBot);
                        }
                        else
                        {
                            // Mode 1 shows signed delta in delta colours; mode 2 shows FpCellVal
                            // slot 2 in the plain text brush.
                            string t = colMode == 1 ? FormatDelta(lv.Delta) : FpCellVal(lv, 2);
                            Brush br = colMode == 1 ? FpBrush(lv.Delta >= 0 ? GetDeltaPosColor(255) : GetDeltaNegColor(255)) : textB;
                            FpCellText(g, t, cellFont, br, axis - FpMeasure(g, t, cellFont).Width / 2f, ty, candleOnCells, axis, bTop, bBot);
                        }
                    }
                // Bar totals start half a row plus 2 px below the low row; delta is stacked under
                // volume when both are shown.
                float yb = (float)conv.GetChartY(s.Low) + rowH / 2f + 2f;
                Font totFont = FpFontCached(family, 7.5f, FontStyle.Bold);
                if (FootprintShowVolumeOnBar && s.Volume > 0 && c.CellW >= 16f)
                {
                    string t = FmtCell(s.Volume);
                    g.DrawString(t, totFont, textB, axis - FpMeasure(g, t, totFont).Width / 2f, yb);
                    yb += totFont.GetHeight(g);
                }
                if (FootprintShowDeltaOnBar && s.Volume > 0 && c.CellW >= 16f)
                {
                    string t = FormatDelta(s.Delta);
                    g.DrawString(t, totFont, FpBrush(s.Delta >= 0 ? GetDeltaPosColor(255) : GetDeltaNegColor(255)), axis - FpMeasure(g, t, totFont).Width / 2f, yb);
                }
            }
            // Both caches are trimmed once per paint, after all drawing is done.
            FpBrushCacheFlushIfBloated();
            FpFontCacheTrim();
        }

        // Cell fill alpha: 25 for an empty share up to 175 for the largest value.
        private static int FpCellAlpha(double v, double max) => max > 0 ? 25 + (int)(150 * Math.Min(1.0, v / max)) : 25;

        // Cell text gets a halo where it crosses the candle drawn over the cells.
        private void FpCellText(Graphics g, string t, Font f, Brush b, float x, float y, bool candleOnCells, float axis, float bodyTop, float bodyBot)
        {
            if (string.IsNullOrEmpty(t)) return;
            SizeF sz = FpMeasure(g, t, f);
            // The candle hit test uses a 4 px band centred on the cell axis as the wick.
            if (candleOnCells && FpTextHitsCandle(x, sz.Width, y, sz.Height, axis - 2f, 4f, axis, bodyTop, bodyBot)) FpCellTextHalo(g, t, f, b, x, y);
            else g.DrawString(t, f, b, x, y);
        }

        #endregion

        /// <summary>
        /// Together with the next inputs this drives EffectiveMarkerThreshold; the estimate is used
        /// only when markers opt in as well.
        /// </summary>
        [InputParameter("Threshold enabled", 800, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool BTAdaptiveThresholdEnabled;

        [InputParameter("Lookback days (3-30)", 801, minimum: 3, maximum: 30, increment: 1, decimalPlaces: 0)]
        public int BTAdaptiveLookbackDays;

        [InputParameter("Factor (0.1-3.0, step 0.05)", 802, minimum: 0.1, maximum: 3, increment: 0.05, decimalPlaces: 2)]
        public double BTAdaptiveFactor;

        /// <summary>
        /// A value of 0 selects the maximum; the other choices are percentiles.
        /// </summary>
        [InputParameter("Adaptive threshold percentile", 803, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2, variants: new object[] { "Max", 0, "90th %ile", 90, "95th %ile", 95, "99th %ile", 99 })]
        public int BTAdaptivePercentile;

        [InputParameter("Apply adaptive to markers", 1010, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2)]
        public bool BTAdaptiveApplyToMarkers;

        /// <summary>
        /// Brushes are keyed by their ARGB value and owned by the cache; they are disposed only in
        /// FpBrushCacheFlushIfBloated, so callers must not dispose them.
        /// </summary>
        private readonly Dictionary<int, SolidBrush> _fpBrushCache = new();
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

        private void FpBrushCacheFlushIfBloated()
        {
            // Trimming is all or nothing: past DOM_TAPE_N entries, every cached brush is disposed
            // and the cache is emptied.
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
        private int EffectiveMarkerThreshold()
        {
            // The configured minimum is raised to 1 so the threshold is never zero.
            int @default = Math.Max(1, PowerTradeMinTotalVolume);
            if (this.BTAdaptiveThresholdEnabled && this.BTAdaptiveApplyToMarkers)
            {
                try
                {
                    // The estimate is keyed by symbol name, with the resource default name when no
                    // symbol is set.
                    var (num, reason, _) = HistoricalEstimator.GetCachedEstimate(((base.Symbol != null) ? base.Symbol.Name : null) ?? Resources.TextResources.DefaultSymbolName(), this.BTAdaptiveLookbackDays, this.BTAdaptiveFactor, this.BTAdaptivePercentile);
                    // A positive estimate is rounded but never drops below the default. Example:
                    // default 50 and estimate 37.6 give 50; estimate 120.4 gives 120.
                    if (num > 0.0)
                    {
                        return Math.Max(@default, (int)Math.Round(num));
                    }
                    // When there is no estimate yet, a background computation is started and the
                    // default is returned for this call; any exception also yields the default.
                    KickAdaptiveBackgroundCompute(((base.Symbol != null) ? base.Symbol.Name : null) ?? Resources.TextResources.DefaultSymbolName());
                }
                catch
                {
                }
            }

            return @default;
        }

        /// <summary>
        /// The text box is widened by 2 px on each side. It hits when it crosses a body edge
        /// vertically, or overlaps the body within 2 px of its top or bottom while lying between
        /// its sides.
        /// </summary>
        private static bool FpTextHitsCandle(float tx, float tw, float ty, float th, float bx, float bw, float axis, float top, float bot)
        {
            float lx = tx - 2f, rx = tx + tw + 2f, y0 = ty, y1 = ty + th;
            if (bot > top && y1 > top && y0 < bot && ((lx < bx && rx > bx) || (lx < bx + bw && rx > bx + bw) || (rx > bx && lx < bx + bw && ((y0 < top + 2f && y1 > top - 2f) || (y0 < bot + 2f && y1 > bot - 2f)))))
            {
                return true;
            }

            // Otherwise the text hits the wick if it spans the axis while reaching above or below
            // the body, or when the body has no height.
            return ((bot <= top || y0 < top || y1 > bot) && lx < axis && rx > axis);
        }

        /// <summary>
        /// Draws a filled box padded 6 px wide and 2 px tall around the text, with an outline and
        /// the text in the given colour, and returns the box bounds; strong raises the alpha of all
        /// three.
        /// </summary>
        private RectangleF TvMarkBadge(Graphics g, string txt, Font f, Color c, float x, float y, bool strong)
        {
            SizeF sz = g.MeasureString(txt, f);
            float w = sz.Width + 6f, h = sz.Height + 2f;
            g.FillRectangle(FpBrush(Color.FromArgb(strong ? 225 : 185, 8, DomSvaDiskCap, TG_TRAIL_N)), x, y, w, h);
            g.DrawRectangle(FpPen(Color.FromArgb(strong ? 235 : 170, (int)c.R, c.G, c.B), 1f, DashStyle.Solid), x, y, w, h);
            g.DrawString(txt, f, FpBrush(Color.FromArgb(strong ? 255 : 225, (int)c.R, c.G, c.B)), x + 3f, y + 1f);
            return new RectangleF(x, y, w, h);
        }
    }
}
