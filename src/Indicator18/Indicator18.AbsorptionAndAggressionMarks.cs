/*
 * Draws three chart overlays: absorption marks as short horizontal bars, aggression buckets as
 * diamonds, and per-bar POC dots. It also handles dragging the meter edge, the legend toggle
 * click, and clipping to the band between the bar stats grids. Both mark painters follow one path.
 * They map the client rectangle to a time window and fetch a time-sorted array. They binary-search
 * the visible range with a 20-entry margin and optionally keep only the top-scoring items. Each
 * item is then snapped to a bar, tested against the window and drawn with an optional volume
 * label. The aggression source merges live bucket snapshots with clusters derived from power trade
 * events, and both are cached. The meter drag needs mouse down, then move, then up, sharing
 * _bsgMeterDragging and the recorded start values.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using TradingPlatform.BusinessLayer;
using App.Planning;
using Contracts;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Range 0 to 20. Zero turns off the confirmed (strong) mark style, because strong requires
        /// a positive depth.
        /// </summary>
        [InputParameter("Absorption DOM confirm depth", 2780, 0, 20, 1, 0)] public int AbsorptionDomConfirmDepth = 3;
        [InputParameter("Absorption volume label", 2781)] public bool AbsorptionShowVolumeLabel = true;
        /// <summary>
        /// Clamped to 0..3 when drawing: 0 draws the abs-delta POC, 1 the positive-delta POC, 2 the
        /// negative-delta POC, and 3 both signed POCs.
        /// </summary>
        [InputParameter("Bar POC delta mode", 2782, 0, 3, 1, 0)] public int BarPocDeltaMode;
        /// <summary>
        /// When true, marks are placed at a bar centre instead of at their own timestamp's x.
        /// </summary>
        [InputParameter("Big trade markers at bar center", 2783)] public bool PowerTradeMarkerXAtBarCenter;
        /// <summary>
        /// _abChartSrcCache holds the merged chart source, keyed by live count and the derived
        /// array reference. _abDerivedCache holds derived clusters, keyed by the from/to ticks, the
        /// event count and the settings key.
        /// </summary>
        private App.Planning.BarSnapshot[] _abChartSrcCache, _abChartSrcDerivedRef, _abDerivedCache;
        private int _abChartSrcLiveCount, _abDerivedPtsLen, _abDerivedSettingsKey, _bsgMeterDragPx0, _bsgMeterDragY0;
        private long _abDerivedFromTicks, _abDerivedToTicks;
        /// <summary>
        /// Bar open ticks mapped to an axis x. It is consulted before falling back to GetChartX
        /// plus half a bar width.
        /// </summary>
        private readonly Dictionary<long, float> _barAxisXByTk = new Dictionary<long, float>();
        /// <summary>
        /// Reflection cache keyed by the chart window's runtime type; the field is looked up again
        /// only when that type changes.
        /// </summary>
        private static System.Reflection.FieldInfo _bsgAxisPadFi;
        private static Type _bsgAxisType;
        /// <summary>
        /// Time of the last settings-cache invalidation during a drag, used to limit it to once per
        /// 100 ms.
        /// </summary>
        private DateTime _bsgMeterDragRefreshUtc;
    private void DrawAbsorptionMarksIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
    {
        if (g == null || chartWindow == null) return;
        if (!AbsorptionShowOnChart) return;
        if (!IsModuleActive(AbsorptionShowOnChart, global::Trading.ComponentRegistry.ComponentRule.Level0)) return;
        var cc = chartWindow.CoordinatesConverter;
        if (cc == null) return;
        System.Drawing.Rectangle cr = chartWindow.ClientRectangle;
        if (cr.Width <= 10 || cr.Height <= 10) return;

        DateTime tL, tR;
        // If either edge cannot be converted to a time, nothing is drawn.
        try { tL = cc.GetTime(cr.Left); tR = cc.GetTime(cr.Right); }
        catch { return; }
        // Ordering tL <= tR is required by the two binary searches below.
        if (tR < tL) { var s = tL; tL = tR; tR = s; }

        // Stack zones are painted first so marks land on top; a failure there does not stop the
        // marks.
        try { DrawAbsorptionStackZones(g, chartWindow, cr); } catch { }

        var marks = DeriveAbsorptionMarksInWindow(tL, tR);
        if (marks.Length == 0) return;

        // Lower bound: the first index whose Timestamp is >= tL. This relies on the marks being
        // sorted by Timestamp.
        int lIdx = 0, lHi = marks.Length;
        while (lIdx < lHi)
        {
            int m = (lIdx + lHi) >> 1;
            if (marks[m].Timestamp < tL) lIdx = m + 1; else lHi = m;
        }
        // Exclusive upper bound: the first index whose Timestamp is > tR.
        int hiEx = 0, hHi = marks.Length;
        while (hiEx < hHi)
        {
            int m = (hiEx + hHi) >> 1;
            if (marks[m].Timestamp <= tR) hiEx = m + 1; else hHi = m;
        }
        // Widen by 20 entries on each side so marks that snap into view are still considered; the
        // 20 px pixel tests decide. Example: length 100, lIdx 5, hiEx 40 gives indices 0..59.
        int fromIdx = Math.Max(0, lIdx - 20);
        int toIdx = Math.Min(marks.Length - 1, hiEx - 1 + 20);

        bool hScreenCenter = PowerTradeMarkerXAtBarCenter;
        // Falls back to a width of 8 when there is no chart, with a minimum of 2 px.
        int viBarW = Math.Max((int)(CurrentChart?.BarsWidth ?? 8.0), 2);
        int viBarC0 = int.MinValue;
        if (hScreenCenter)
        {
            try
            {
                // Centre of the newest bar, used as the origin of the snapping grid below.
                var vb = HistoricalData != null ? HistoricalData[0, SeekOriginHistory.End] as HistoryItemBar : null;
                if (vb != null) viBarC0 = (int)cc.GetChartX(vb.TimeLeft) + viBarW / 2;
            }
            catch { }
        }

        EnsureAbsorptionColors();
        // Half-width of a mark is 38% of the bar width, at least 3. Example: bar width 20 gives d
        // = 7 and a mark 15 px wide.
        int d = Math.Max(3, (int)(viBarW * 0.38));
        int confDepthLvls = AbsorptionDomConfirmDepth;
        bool showVolLbl = AbsorptionShowVolumeLabel;
        Font volLblFont = showVolLbl ? GetMarkerVolFont(8.5f, out _) : null;
        double symTickD = 0;
        try { symTickD = Symbol?.TickSize ?? 0; } catch { }

        GetPtRenderTimeBounds(out DateTime absRtB, out DateTime absRtCur);
        EnsurePtBarPriceLookup();

        // Half bar width measured from the last level tick interval. It is accepted only when the
        // span is between 2 and FpLadderFillMaxRows px; otherwise half of viBarW is used.
        int absRtHalfPx = viBarW / 2;
        try
        {
            if (_ptLkInterval > 0L && _ptLkCount > 0 && levelTickTimes != null)
            {
                long lastTk = levelTickTimes[_ptLkCount - 1];
                int xa0 = (int)cc.GetChartX(new DateTime(lastTk, DateTimeKind.Utc));
                int xa1 = (int)cc.GetChartX(new DateTime(lastTk + _ptLkInterval, DateTimeKind.Utc));
                if (xa1 - xa0 >= 2 && xa1 - xa0 <= FpLadderFillMaxRows)
                    absRtHalfPx = (xa1 - xa0) / 2;
            }
        }
        catch { }
        // Volume labels are suppressed when a bar is narrower than 14 px.
        if (absRtHalfPx * 2 < 14) showVolLbl = false;

        double dynamicMinScore = 0;
        DateTime cutoff = DateTime.MinValue;
        // Level of detail: if more in-window marks exist than visibleCount, the threshold is the
        // visibleCount-th largest score. Example: width 1200 gives 50; with 80 scores, the sorted
        // index 30 is the threshold.
        if (BigTradeImportanceLodEnabled)
        {
            try
            {
                var inWinScores = new List<double>(256);
                for (int i = fromIdx; i <= toIdx; i++)
                {
                    var sM = marks[i];
                    // Same time filter as the draw loop, so only drawable marks are ranked.
                    if (sM.Timestamp < absRtB || sM.Timestamp > absRtCur) continue;
                    inWinScores.Add(sM.Change2);
                }
                int visibleCount = Math.Max(24, cr.Width / 24);
                if (inWinScores.Count > visibleCount)
                {
                    inWinScores.Sort();
                    dynamicMinScore = inWinScores[inWinScores.Count - visibleCount];
                    cutoff = DateTime.UtcNow.AddMinutes(-10);
                }
            }
            catch { dynamicMinScore = 0; cutoff = DateTime.MinValue; }
        }

        for (int i = fromIdx; i <= toIdx; i++)
        {
            var mk = marks[i];
            if (mk.Timestamp < absRtB || mk.Timestamp > absRtCur) continue;

            // dynamicMinScore stays 0 when the level of detail is off or there are few marks.
            // Low-scoring marks are hidden only when older than ten minutes, and ties with the
            // threshold are kept.
            if (dynamicMinScore > 0 && mk.Change2 < dynamicMinScore && mk.Timestamp < cutoff) continue;

            long barTkA;
            // Accepts the mark only if PtMarkerInBar places it within two ticks of a bar's range,
            // and returns that bar's open ticks.
            if (!PtMarkerInBar(mk.Timestamp.Ticks, mk.Value, symTickD * 2.0, out barTkA)) continue;

            int xPx;
            if (hScreenCenter && barTkA > 0L)
            {
                float abX;
                // A cached axis x is used as is, while the fallback adds the half width to the
                // bar's left edge.
                if (_barAxisXByTk.TryGetValue(barTkA, out abX))
                    xPx = (int)abX;
                else
                {
                    try { xPx = (int)cc.GetChartX(new DateTime(barTkA, DateTimeKind.Utc)) + absRtHalfPx; }
                    catch { continue; }
                }
            }
            else
            {
                try { xPx = (int)cc.GetChartX(mk.Timestamp); } catch { continue; }
                if (hScreenCenter && viBarC0 != int.MinValue)
                    xPx = viBarC0 + (int)Math.Round((xPx - viBarC0) / (double)viBarW) * viBarW;
            }
            // The 20 px slack keeps marks that are partly visible at the edges.
            if (xPx < cr.Left - 20 || xPx > cr.Right + 20) continue;
            int yPx;
            try { yPx = (int)cc.GetChartY(mk.Value); } catch { continue; }
            if (yPx < cr.Top - 20 || yPx > cr.Bottom + 20) continue;

            // The mark is 2d+1 wide, centred on xPx, then clipped into the client rectangle; it is
            // skipped if nothing is left.
            int left = xPx - d, width = d * 2 + 1;
            if (left < cr.Left) { width -= (cr.Left - left); left = cr.Left; }
            if (left + width > cr.Right) width = cr.Right - left;
            if (width <= 0) continue;

            // Strong marks (Weight >= depth) are drawn 5 px tall with confirm colours; others are
            // 3 px tall.
            bool strong = confDepthLvls > 0 && mk.Weight >= confDepthLvls;
            SolidBrush fill;
            Pen pen;
            // IsValid2 selects the buy colour set; otherwise the sell set is used.
            if (mk.IsValid2)
            {
                fill = strong ? _absBuyFillConfirm : _absBuyFill;
                pen = strong ? _absBuyPenConfirm : _absBuyPen;
            }
            else
            {
                fill = strong ? _absSellFillConfirm : _absSellFill;
                pen = strong ? _absSellPenConfirm : _absSellPen;
            }

            if (strong)
            {
                g.FillRectangle(fill, left, yPx - 2, width, 5);
                g.DrawRectangle(pen, left, yPx - 2, width, 5);
            }
            else
            {
                g.FillRectangle(fill, left, yPx - 1, width, 3);
                g.DrawRectangle(pen, left, yPx - 1, width, 3);
            }

            if (showVolLbl)
            {
                // Label shows Change2 rounded, centred under the mark and clamped inside the
                // client rectangle.
                int volDisp = (int)Math.Round(mk.Change2);
                string txt = volDisp.ToString();
                var sz = g.MeasureString(txt, volLblFont);
                float lxV = xPx - sz.Width / 2f;
                float lyV = yPx + 3;
                if (lxV + sz.Width + 1 > cr.Right) lxV = cr.Right - sz.Width - 1;
                if (lxV - 1 < cr.Left) lxV = cr.Left + 1;
                g.FillRectangle(_abLabelBg, lxV - 1, lyV, sz.Width + 2, sz.Height);
                g.DrawString(txt, volLblFont, _abLabelFg, lxV, lyV);
            }
        }
    }

    // ====== Agresyon Bucket Marker ======

    private static BarSnapshot[] SnapshotAggressionBuckets()
    {
        // Returns one shared copy of the bucket list made under the lock. It is copied again only
        // when the count differs from the cached count, so a change is detected by count alone.
        lock (_aggressionBucketLock)
        {
            int count = _aggressionBucketEvents.Count;
            if (count == _abSnapCacheCount) return _abSnapCache;
            _abSnapCache = _aggressionBucketEvents.ToArray();
            _abSnapCacheCount = count;
            return _abSnapCache;
        }
    }

    /// <summary>
    /// Groups consecutive power trade events of the same side into clusters and emits each finished
    /// cluster through FlushPendingEvent into cluster.Items. Events join a cluster when they are
    /// within AbDerivedGapSeconds and within four ticks of the cluster's last midpoint. The result
    /// is cached for repeated identical windows.
    /// </summary>
    private BarSnapshot[] DeriveAggressionClustersInWindow(DateTime from, DateTime to)
    {
        AggressionBucketFilter filter = default;
        ClusterBuilder cluster = default;
        PowerTradeEvent[] pts = SnapshotPowerTradeEventsSorted(Symbol?.Name);
        DateTime displayCutoff = OvMarkerDisplayCutoffUtc();
        // The window start is raised to the display cutoff before the cache key is compared.
        if (displayCutoff > from) from = displayCutoff;
        filter.MinVolume = AggressionBucketMinVolume;
        filter.SideFilter = AggressionBucketSideFilter;
        // Combines the minimum-volume hash and the side filter. Together with from, to and the
        // event count, this forms the cache key.
        int settingsKey = filter.MinVolume.GetHashCode() ^ filter.SideFilter * 397;
        if (from.Ticks == _abDerivedFromTicks && to.Ticks == _abDerivedToTicks
            && pts.Length == _abDerivedPtsLen && settingsKey == _abDerivedSettingsKey)
            return _abDerivedCache;

        BarSnapshot[] result;
        if (pts.Length == 0)
        {
            result = Array.Empty<BarSnapshot>();
        }
        else
        {
            int lo = 0, loHi = pts.Length;
            while (lo < loHi)
            {
                int m = (lo + loHi) >> 1;
                if (pts[m].Time < from) lo = m + 1; else loHi = m;
            }
            int hi = 0, hiHi = pts.Length;
            while (hi < hiHi)
            {
                int m = (hi + hiHi) >> 1;
                if (pts[m].Time <= to) hi = m + 1; else hiHi = m;
            }
            // Five events of margin on each side so clusters crossing the window edges stay
            // intact.
            int fromIdx = Math.Max(0, lo - 5);
            int toIdx = Math.Min(pts.Length - 1, hi - 1 + 5);
            double tick = 0;
            try { tick = Symbol?.TickSize ?? 0; } catch { }
            // Four ticks of price gap; when the tick size is unknown (0), the price check is
            // skipped.
            double maxPriceGap = tick > 0 ? tick * 4.0 : 0;

            // Reset the builder; IsComplete false means no open cluster yet.
            cluster.Items = new List<BarSnapshot>();
            cluster.IsComplete = false;
            cluster.Phase = 0;
            cluster.Index = 0;
            cluster.Threshold = 0;
            cluster.Ratio = 0;
            cluster.Upper = 0;
            cluster.Lower = 0;
            cluster.Time = default(DateTime);

            for (int i = fromIdx; i <= toIdx; i++)
            {
                PowerTradeEvent ev = pts[i];
                if (ev == null) continue;
                // Count carries the side; zero ends any open cluster without starting a new one.
                int side = ev.Count;
                if (side == 0)
                {
                    FlushPendingEvent(ref filter, ref cluster);
                    continue;
                }
                double vol = ev.Maximum;
                if (vol <= 0) continue;
                double midPrice = (ev.Total + ev.Minimum) * 0.5;
                // Extends only an open cluster of the same side whose last event is within the
                // time gap and, when checked, the price gap.
                bool extend = cluster.IsComplete && cluster.Phase == side
                    && Math.Abs((ev.Time - cluster.Time).TotalSeconds) <= AbDerivedGapSeconds
                    && (maxPriceGap <= 0 || Math.Abs(midPrice - cluster.Ratio) <= maxPriceGap);
                if (!extend)
                {
                    // Emit the previous cluster before starting a new one. Upper starts at Minimum
                    // and Lower at Total, and both are widened below.
                    FlushPendingEvent(ref filter, ref cluster);
                    cluster.IsComplete = true;
                    cluster.Phase = side;
                    cluster.Threshold = 0;
                    cluster.Index = 0;
                    cluster.Upper = ev.Minimum;
                    cluster.Lower = ev.Total;
                }
                // Volume and count accumulate, while midpoint and time follow the latest event.
                // Gaps are therefore measured from the last event: with a 2 s gap, events at 0,
                // 1.5 and 3 s form one cluster.
                cluster.Threshold += vol;
                cluster.Index++;
                cluster.Ratio = midPrice;
                cluster.Time = ev.Time;
                if (ev.Minimum > cluster.Upper) cluster.Upper = ev.Minimum;
                if (ev.Total < cluster.Lower) cluster.Lower = ev.Total;
            }
            // Emit the cluster still open after the last event.
            FlushPendingEvent(ref filter, ref cluster);
            result = cluster.Items.ToArray();
        }

        // Store the key alongside the result; the same array is returned on a cache hit, which the
        // chart source cache relies on.
        _abDerivedFromTicks = from.Ticks;
        _abDerivedToTicks = to.Ticks;
        _abDerivedPtsLen = pts.Length;
        _abDerivedSettingsKey = settingsKey;
        _abDerivedCache = result;
        return result;
    }

    /// <summary>
    /// Builds the aggression chart source: live buckets trimmed to the display cutoff, preceded by
    /// derived clusters dated before the first live bucket. This fills history the live list does
    /// not cover.
    /// </summary>
    private BarSnapshot[] GetAggressionChartSource(DateTime tL, DateTime tR)
    {
        BarSnapshot[] live = SnapshotAggressionBuckets();
        DateTime cutoff = OvMarkerDisplayCutoffUtc();
        // Leading live entries older than the cutoff are skipped; this assumes the live snapshot
        // is time-ordered.
        if (cutoff != DateTime.MinValue && live.Length != 0 && live[0].Time < cutoff)
        {
            int skip = 0;
            while (skip < live.Length && live[skip].Time < cutoff) skip++;
            var trimmed = new BarSnapshot[live.Length - skip];
            Array.Copy(live, skip, trimmed, 0, trimmed.Length);
            live = trimmed;
        }
        BarSnapshot[] derived = DeriveAggressionClustersInWindow(tL, tR);
        // Reuses the merged array when the live length is unchanged and the derived array is the
        // same instance.
        if (_abChartSrcLiveCount == live.Length && _abChartSrcDerivedRef == derived) return _abChartSrcCache;

        BarSnapshot[] merged;
        if (live.Length == 0) merged = derived;
        else if (derived.Length == 0) merged = live;
        else
        {
            DateTime firstLive = live[0].Time;
            var list = new List<BarSnapshot>(derived.Length + live.Length);
            // Only derived clusters strictly earlier than the first live bucket are kept, so the
            // two sources do not overlap.
            for (int i = 0; i < derived.Length; i++)
                if (derived[i].Time < firstLive) list.Add(derived[i]);
            list.AddRange(live);
            merged = list.ToArray();
        }
        _abChartSrcLiveCount = live.Length;
        _abChartSrcDerivedRef = derived;
        _abChartSrcCache = merged;
        return merged;
    }

    /// <summary>
    /// Draws aggression buckets as diamonds using the same windowing, level-of-detail and bar
    /// snapping steps as the absorption marks. It adds occupancy checks so diamonds and labels
    /// shift right past earlier overlay items.
    /// </summary>
    private void DrawAggressionBucketsIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
    {
        if (g == null || chartWindow == null) return;
        if (!AggressionBucketShowOnChart) return;
        if (!IsModuleActive(AggressionBucketShowOnChart, global::Trading.ComponentRegistry.ComponentRule.Level0)) return;
        var cc = chartWindow.CoordinatesConverter;
        if (cc == null) return;
        System.Drawing.Rectangle cr = chartWindow.ClientRectangle;
        if (cr.Width <= 10 || cr.Height <= 10) return;

        DateTime tL, tR;
        try { tL = cc.GetTime(cr.Left); tR = cc.GetTime(cr.Right); }
        catch { return; }
        if (tR < tL) { var s = tL; tL = tR; tR = s; }

        var arr = GetAggressionChartSource(tL, tR);
        if (arr.Length == 0) return;

        int lIdx = 0, lHi = arr.Length;
        while (lIdx < lHi)
        {
            int m = (lIdx + lHi) >> 1;
            if (arr[m].Time < tL) lIdx = m + 1; else lHi = m;
        }
        int hiEx = 0, hHi = arr.Length;
        while (hiEx < hHi)
        {
            int m = (hiEx + hHi) >> 1;
            if (arr[m].Time <= tR) hiEx = m + 1; else hHi = m;
        }
        int fromIdx = Math.Max(0, lIdx - 20);
        int toIdx = Math.Min(arr.Length - 1, hiEx - 1 + 20);

        int gMkX = System.Math.Max((int)(CurrentChart?.BarsWidth ?? 8), 2);
        bool gRtOn = PowerTradeMarkerXAtBarCenter;
        int gBarC0 = int.MinValue;
        if (gRtOn)
        {
            try
            {
                var vb0 = HistoricalData != null ? HistoricalData[0, SeekOriginHistory.End] as HistoryItemBar : null;
                if (vb0 != null) gBarC0 = (int)cc.GetChartX(vb0.TimeLeft) + gMkX / 2;
            }
            catch { }
        }
        int gfH;
        Font volLblFont = GetMarkerVolFont(8.5f, out gfH);
        double symTickD = 0;
        try { symTickD = Symbol?.TickSize ?? 0; } catch { }
        GetPtRenderTimeBounds(out var barB, out var barC);
        EnsurePtBarPriceLookup();
        int gMkHalfPx = gMkX / 2;
        try
        {
            if (_ptLkInterval > 0L && _ptLkCount > 0 && levelTickTimes != null)
            {
                long lastTk = levelTickTimes[_ptLkCount - 1];
                int xA0 = (int)cc.GetChartX(new DateTime(lastTk, DateTimeKind.Utc));
                int xA1 = (int)cc.GetChartX(new DateTime(lastTk + _ptLkInterval, DateTimeKind.Utc));
                if (xA1 - xA0 >= 2 && xA1 - xA0 <= FpLadderFillMaxRows) gMkHalfPx = (xA1 - xA0) / 2;
            }
        }
        catch { }
        // Here the ranking score is the bucket's Open value.
        double dynamicMinScoreAb = 0;
        DateTime cutoffAb = DateTime.MinValue;
        if (BigTradeImportanceLodEnabled)
        {
            try
            {
                var inPx = new List<double>(256);
                for (int i = fromIdx; i <= toIdx; i++)
                {
                    var p = arr[i];
                    if (p.Time < barB || p.Time > barC) continue;
                    inPx.Add(p.Open);
                }
                int visibleCount = Math.Max(24, cr.Width / 24);
                if (inPx.Count > visibleCount)
                {
                    inPx.Sort();
                    dynamicMinScoreAb = inPx[inPx.Count - visibleCount];
                    cutoffAb = DateTime.UtcNow.AddMinutes(-10);
                }
            }
            catch { dynamicMinScoreAb = 0; cutoffAb = DateTime.MinValue; }
        }
        // Occupancy count captured before this loop adds any rectangles, and passed to each
        // overlap test.
        int viOvOccCount = OvOccCurCount;
        for (int i = fromIdx; i <= toIdx; i++)
        {
            var p = arr[i];
            if (p.Time < barB || p.Time > barC) continue;

            if (dynamicMinScoreAb > 0 && p.Open < dynamicMinScoreAb && p.Time < cutoffAb)
                continue;

            // Anchor price is High. If High is not positive, it is the midpoint of Close and Low
            // when both are positive, otherwise Close for IsFinal buckets and Low for the rest.
            // The bucket is skipped if no anchor is positive.
            double anchor = p.High;
            if (anchor <= 0) anchor = (p.Close > 0 && p.Low > 0) ? (p.Close + p.Low) * 0.5 : (p.IsFinal ? p.Close : p.Low);
            if (anchor <= 0) continue;

            long markerBarTkAb;
            if (!PtMarkerInBar(p.Time.Ticks, anchor, symTickD * 2.0, out markerBarTkAb)) continue;
            int xPx;
            if (gRtOn && markerBarTkAb > 0L)
            {
                float abX;
                if (_barAxisXByTk.TryGetValue(markerBarTkAb, out abX))
                    xPx = (int)abX;
                else
                {
                    try { xPx = (int)cc.GetChartX(new DateTime(markerBarTkAb, DateTimeKind.Utc)) + gMkHalfPx; }
                    catch { continue; }
                }
            }
            else
            {
                try { xPx = (int)cc.GetChartX(p.Time); } catch { continue; }
                if (gRtOn && gBarC0 != int.MinValue)
                    xPx = gBarC0 + (int)Math.Round((xPx - gBarC0) / (double)gMkX) * gMkX;
            }
            if (xPx < cr.Left - 20 || xPx > cr.Right + 20) continue;
            // Diamond half-size grows with TradeCount, clamped to 4..10. Example: TradeCount 2
            // gives 5, and 9 or more gives 10.
            int viHalfPx = System.Math.Max(4, System.Math.Min(10, 3 + p.TradeCount));
            int yPx;
            try { yPx = (int)cc.GetChartY(anchor); } catch { continue; }
            if (yPx < cr.Top - 20 || yPx > cr.Bottom + 20) continue;

            // On overlap with an occupied rectangle, move right past it by the half-size plus one
            // pixel.
            if (OvOccHitCur(new RectangleF(xPx - viHalfPx, yPx - viHalfPx, 2 * viHalfPx, 2 * viHalfPx), viOvOccCount, out var viOvR))
            {
                xPx = (int)Math.Ceiling(viOvR.Right) + viHalfPx + 1;
            }
            // Keep the whole diamond inside the client rectangle after any shift.
            if (xPx + viHalfPx > cr.Right) xPx = cr.Right - viHalfPx;
            if (xPx - viHalfPx < cr.Left) xPx = cr.Left + viHalfPx;
            // IsFinal selects the buy colours; otherwise the sell colours are used.
            SolidBrush fill = (p.IsFinal ? _abFillBuy : _abFillSell);
            Pen outPen = (p.IsFinal ? _abPenBuy : _abPenSell);
            var pts = new Point[]
            {
                new Point(xPx, yPx - viHalfPx),
                new Point(xPx + viHalfPx, yPx),
                new Point(xPx, yPx + viHalfPx),
                new Point(xPx - viHalfPx, yPx),
            };
            g.FillPolygon(fill, pts);
            g.DrawPolygon(outPen, pts);
            // Reserve the diamond's area, padded by one pixel, so later overlay items avoid it.
            OvOccAdd(xPx - viHalfPx - 1, yPx - viHalfPx - 1, 2 * viHalfPx + 3, 2 * viHalfPx + 3);

            // No label when a bar is narrower than 14 px.
            if (gMkHalfPx * 2 < 14) continue;
            {
                // Label shows Open rounded, placed under the diamond, clamped horizontally and
                // reserved in the occupancy list.
                int volDispAb = (int)Math.Round(p.Open);
                string txt = volDispAb.ToString();
                var sz = g.MeasureString(txt, volLblFont);
                float tx = xPx - sz.Width / 2f;
                float ty = yPx + viHalfPx + 1;
                if (tx + sz.Width + 1 > cr.Right) tx = cr.Right - sz.Width - 1;
                if (tx - 1 < cr.Left) tx = cr.Left + 1;
                g.FillRectangle(_abLabelBg, tx - 1, ty, sz.Width + 2, sz.Height);
                g.DrawString(txt, volLblFont, _abLabelFg, tx, ty);
                OvOccAdd(tx - 1, ty, sz.Width + 2, sz.Height);
            }
        }
    }

    // ====== BAR POC HISTORY ======

    private void DrawBarPoc(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
    {
        // Draws one volume POC dot per recorded bar, plus delta POC dots chosen by
        // BarPocDeltaMode.
        if (!IsModuleActive(BarPocEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11)) return;
        if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
        Checkpoint[] history;
        lock (_barPocLock)
        {
            // Copy under the lock so drawing does not hold it; any drawing exception abandons the
            // remaining dots.
            history = _barPocHistory.ToArray();
        }
        int count = history.Length;
        if (count < 1) return;
        try
        {
            var cc = chartWindow.CoordinatesConverter;
            float barW = (float)(CurrentChart?.BarsWidth ?? 6.0);
            float halfW = barW * 0.5f;
            // Dot radius is 22% of the bar width, clamped to 1.6..4. Example: width 6 gives 1.6,
            // and width 12 gives 2.64.
            float r = Math.Max(1.6f, Math.Min(4f, barW * 0.22f));
            int mode = Math.Max(0, Math.Min(3, BarPocDeltaMode));
            using (var volBrush = new SolidBrush(BarPocVolumeColor))
            using (var posBrush = new SolidBrush(BarPocPosColor))
            using (var negBrush = new SolidBrush(BarPocNegColor))
            using (var absBrush = new SolidBrush(BarPocAbsColor))
            {
                for (int i = 0; i < count; i++)
                {
                    var p = history[i];
                    // Bar time plus half a bar width puts the dot at the bar centre.
                    float x = (float)cc.GetChartX(p.Time) + halfW;
                    // The volume POC is drawn in every mode; signed dots appear only when the bar
                    // has that delta.
                    DrawPocDot(g, volBrush, x, (float)cc.GetChartY(p.PocPrice), r);
                    if (mode == 0)
                    {
                        DrawPocDot(g, absBrush, x, (float)cc.GetChartY(p.AbsDeltaPocPrice), r);
                    }
                    else if (mode == 1)
                    {
                        if (p.HasPosDelta) DrawPocDot(g, posBrush, x, (float)cc.GetChartY(p.PosDeltaPocPrice), r);
                    }
                    else if (mode == 2)
                    {
                        if (p.HasNegDelta) DrawPocDot(g, negBrush, x, (float)cc.GetChartY(p.NegDeltaPocPrice), r);
                    }
                    else
                    {
                        if (p.HasPosDelta) DrawPocDot(g, posBrush, x, (float)cc.GetChartY(p.PosDeltaPocPrice), r);
                        if (p.HasNegDelta) DrawPocDot(g, negBrush, x, (float)cc.GetChartY(p.NegDeltaPocPrice), r);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fills a circle of radius r centred on (cx, cy).
    /// </summary>
    private static void DrawPocDot(Graphics g, Brush brush, float cx, float cy, float r)
    {
        g.FillEllipse(brush, cx - r, cy - r, r * 2f, r * 2f);
    }

    /// <summary>
    /// Starts a meter drag when the press lands in the edge rectangle, recording the start y and
    /// current height for the move handler.
    /// </summary>
    internal bool BsgMeterEdgeMouseDown(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
    {
        try
        {
            if (e == null || _bsgMeterEdgeRect.IsEmpty) return false;
            if (!_bsgMeterEdgeRect.Contains(e.X, e.Y)) return false;
            _bsgMeterDragging = true;
            _bsgMeterDragY0 = e.Y;
            _bsgMeterDragPx0 = BarStatsTapeMeterHeightPx;
            e.Handled = true;
            return true;
        }
        catch { return false; }
    }

    internal bool BsgMeterEdgeMouseMove(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
    {
        try
        {
            if (!_bsgMeterDragging || e == null) return false;
            // Inverted for a top-side edge so dragging away from the meter grows it. The height is
            // clamped with an upper bound of 160 px.
            int dy = e.Y - _bsgMeterDragY0;
            if (_bsgMeterEdgeTopSide) dy = -dy;
            BarStatsTapeMeterHeightPx = Math.Max(RP_VK_SHIFT, Math.Min(160, _bsgMeterDragPx0 + dy));
            e.Handled = true;
            var now = DateTime.UtcNow;
            // Settings invalidation is limited to every 100 ms, but the overlay redraws on every
            // move.
            if ((now - _bsgMeterDragRefreshUtc).TotalMilliseconds >= 100.0)
            {
                _bsgMeterDragRefreshUtc = now;
                try { InvalidateSettingsCache(); } catch { }
            }
            OvRedraw(e);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Ends the drag, invalidates settings and refreshes once. It returns false if no drag was
    /// active.
    /// </summary>
    internal bool BsgMeterEdgeMouseUp(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
    {
        if (!_bsgMeterDragging) return false;
        _bsgMeterDragging = false;
        try { InvalidateSettingsCache(); } catch { }
        try { Refresh(); } catch { }
        if (e != null) e.Handled = true;
        return true;
    }

    /// <summary>
    /// Reads a public int instance field from the chart window by reflection. It returns 0 when the
    /// window is null, the field is missing or not an int, reading fails, or the value is outside
    /// 24..200.
    /// </summary>
    private static int BsgPriceScaleWidth(TradingPlatform.BusinessLayer.Chart.IChartWindow cw)
    {
        try
        {
            if (cw == null) return 0;
            Type cwType = cw.GetType();
            if (cwType != _bsgAxisType)
            {
                _bsgAxisType = cwType;
                _bsgAxisPadFi = cwType.GetField(global::Resources.TextResources.UL(), BindingFlags.Instance | BindingFlags.Public);
                if (_bsgAxisPadFi != null && _bsgAxisPadFi.FieldType != typeof(int)) _bsgAxisPadFi = null;
            }
            if (_bsgAxisPadFi == null) return 0;
            int width = (int)_bsgAxisPadFi.GetValue(cw);
            return (width < 24 || width > 200) ? 0 : width;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Excludes the area above the top grid's bottom and below the bottom grid's top from the clip.
    /// int.MinValue marks an unset boundary. It returns a clone of the previous clip for
    /// BsgBandClipEnd, or null when nothing was changed.
    /// </summary>
    internal Region BsgBandClipBegin(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
    {
        try
        {
            if (g == null || chartWindow == null) return null;
            int topY = _bsgTopGridBottomY;
            int bottomY = _bsgBottomGridTopY;
            if (topY == int.MinValue && bottomY == int.MinValue) return null;
            System.Drawing.Rectangle cr = chartWindow.ClientRectangle;
            Region saved = g.Clip.Clone();
            if (topY != int.MinValue && topY > cr.Top)
                g.ExcludeClip(new System.Drawing.Rectangle(cr.Left, cr.Top, Math.Max(1, cr.Width), topY - cr.Top));
            if (bottomY != int.MinValue && bottomY < cr.Bottom)
                g.ExcludeClip(new System.Drawing.Rectangle(cr.Left, bottomY, Math.Max(1, cr.Width), cr.Bottom - bottomY));
            return saved;
        }
        catch { return null; }
    }

    /// <summary>
    /// Restores and disposes the Region returned by BsgBandClipBegin; each saved Region should be
    /// passed here once.
    /// </summary>
    internal void BsgBandClipEnd(Graphics g, Region saved)
    {
        if (g == null || saved == null) return;
        try { g.Clip = saved; } catch { }
        try { saved.Dispose(); } catch { }
    }

    /// <summary>
    /// Acts only when the grid is enabled and BarStatsPosition is 1. A click on the toggle button
    /// flips the legend, marks the event handled and returns true. A click in the window-header
    /// area also flips it but returns false without marking the event handled.
    /// </summary>
    internal bool BsgHandleLegendToggleClick(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
    {
        try
        {
            if (e == null || !BarStatsGridEnabled || BarStatsPosition != 1) return false;
            bool byButton = _bsgToggleRect.Width > 0
                && _bsgToggleRect.Contains(e.X, e.Y);
            bool byWindowFallback = e.X >= _bsgWinLeft && e.X <= _bsgWinLeft + SwingLegLookback
                && e.Y >= _bsgWinTop && e.Y <= _bsgWinTop + 36;
            if (byButton)
            {
                _bsgLegendCollapsed = !_bsgLegendCollapsed;
                e.Handled = true;
                OvRedraw(e);
                return true;
            }
            if (byWindowFallback)
            {
                _bsgLegendCollapsed = !_bsgLegendCollapsed;
                OvRedraw(e);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// True only when every per-bar array exists with exactly n elements. Any missing or
    /// differently sized array gives false.
    /// </summary>
    private bool BsgCacheArraysUsable(int n)
    {
        return _bsgVolume != null && _bsgVolume.Length == n
            && _bsgDelta != null && _bsgDelta.Length == n
            && _bsgMaxDelta != null && _bsgMaxDelta.Length == n
            && _bsgMinDelta != null && _bsgMinDelta.Length == n
            && _bsgVolPerSec != null && _bsgVolPerSec.Length == n
            && _bsgDurationSec != null && _bsgDurationSec.Length == n
            && _bsgRsec != null && _bsgRsec.Length == n
            && _bsgDeltaPct != null && _bsgDeltaPct.Length == n
            && _bsgCumDelta != null && _bsgCumDelta.Length == n
            && _bsgTimes != null && _bsgTimes.Length == n
            && _bsgTrades != null && _bsgTrades.Length == n
            && _bsgBuyTrd != null && _bsgBuyTrd.Length == n
            && _bsgSellTrd != null && _bsgSellTrd.Length == n
            && barBuyVolumes != null && barBuyVolumes.Length == n
            && _bsgSellVol != null && _bsgSellVol.Length == n
            && _bsgPocPrice != null && _bsgPocPrice.Length == n
            && barCrossDayOk != null && barCrossDayOk.Length == n
            && barVadFlags != null && barVadFlags.Length == n
            && footprintBarKeys != null && footprintBarKeys.Length == n
            && _bsgHasDelta != null && _bsgHasDelta.Length == n
            && _bsgDeltaChg != null && _bsgDeltaChg.Length == n;
    }

    /// <summary>
    /// Reuses the previous array, cleared to defaults, when its length is n; otherwise it allocates
    /// a new one.
    /// </summary>
    private static T[] BsgReuse<T>(T[] prev, int n)
    {
        if (prev != null && prev.Length == n)
        {
            Array.Clear(prev, 0, n);
            return prev;
        }
        return new T[n];
    }
    }
}
