/*
 * Builds and caches per-bar statistics for the Bar Stats grid, and widens the chart window's top
 * and bottom margins while that grid is shown. RebuildBarStatsCacheIfNeeded reads each history bar
 * and takes its volume, delta and trade figures from a footprint totals snapshot, the bar's volume
 * analysis data or the cluster cache. From these it derives rates, a daily cumulative delta, and
 * tape-meter series with their percentiles, all held in parallel fields indexed oldest-first.
 * Between full rebuilds only the last bar is updated in place, reusing the previous footprint
 * snapshot. The formatting helpers turn these values into cell text, and the margin maintainers
 * set MarginBottom and MarginTop through reflection, capturing the original value before
 * overriding it and restoring it when the grid turns inactive.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using TradingPlatform.BusinessLayer;
    using TradingPlatform.BusinessLayer.Chart;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Gates, together with IsModuleActive, whether the rebuild may take bar figures from
        /// _fpBarCache.
        /// </summary>
        [InputParameter("Footprint cluster cells enabled", 734)]
        public bool FootprintClusterEnabled = true;

        /// <summary>
        /// Clamped to 0..7 in the rebuild; 0 keeps the plain trades-per-span series and any other
        /// value replaces it with the chosen SelectMetric series.
        /// </summary>
        [InputParameter("Bar stats: tape meter metric", 1153, variants: new object[] { "Trades/s", 0, "Volume/s", 1, "Delta/s", 2, "Buy trades/s", 3, "Sell trades/s", 4, "Avg trade size", 5, "Buy volume/s", 6, "Sell volume/s", 7 })]
        public int BarStatsTapeMeterData;
        /// <summary>
        /// Clamped to 0..200; below 2 the control line is not computed, so the control array keeps
        /// whatever BsgReuse returned.
        /// </summary>
        [InputParameter("Bar stats: tape control line period", 1154, 0, 200, 1, 0)] public int BarStatsTapeControlPeriod = 10;
        [InputParameter("Bar stats: tape control type", 1156, variants: new object[] { "SMA", 0, "EMA", 1 })]
        public int BarStatsTapeControlType;
        /// <summary>
        /// Clamped to 0..8 and passed to SelectMetric as the metric id for the second tape series,
        /// which gets its own P95 and max.
        /// </summary>
        [InputParameter("Bar stats: tape meter 2nd series", 1171, 0, 8, 1, 0)]
        public int BarStatsTapeLineData;
        /// <summary>
        /// When on, a full or live rebuild fills pocPrice from the volume-analysis price level with
        /// the highest volume.
        /// </summary>
        [InputParameter("Bar stats: show POC price row", 1119)] public bool BarStatsShowPocPrice = true;
        /// <summary>
        /// Clamped to 0..20 and added as a percentage of the plot height to the top margin wanted
        /// in BsgMaintainTopMarginCore.
        /// </summary>
        [InputParameter("Bar stats: clearance below grid (%)", 1168, 0, 20, 1, 0)] public int BarStatsTopClearancePct = 4;

        /// <summary>
        /// Percentage of bars with delta from any source; stays 100 until the first full rebuild.
        /// </summary>
        private double _bsgDeltaCoverPct = 100;
        /// <summary>
        /// Last MarginTop and MarginBottom values read from the chart window, stored before any
        /// change is made.
        /// </summary>
        internal int topMarginDiagnostic, _bsgDiagMb;
        /// <summary>
        /// Time of the last live-bar refresh, used to throttle those refreshes to one per 100 ms.
        /// </summary>
        private DateTime _bsgLiveUpdUtc = DateTime.MinValue;
        /// <summary>
        /// Bar count the cache was built for; -1 forces a full rebuild on the next call.
        /// </summary>
        private int _bsgCacheBarCount = -1;
        private DateTime _bsgCacheBuiltUtc = DateTime.MinValue;
        /// <summary>
        /// Captured original margins; -1 means not captured yet for the current window.
        /// </summary>
        private int _bsgMtOriginal = -1;
        private int _bsgMbOriginal = -1;

        /// <summary>
        /// Cluster bars keyed by bar TimeLeft ticks; the rebuild only reads it, and uses its
        /// figures only when _fpNonUniformAgg is set.
        /// </summary>
        private readonly Dictionary<long, BarSeries> _fpBarCache = new Dictionary<long, BarSeries>();
        private bool _fpNonUniformAgg;
        // Chart layout probes go to the diagnostic log, which writes only while the support option is on.
        private static void ChartProbeWrite(string msg) => DomFlowLog(msg);
        /// <summary>
        /// Every array below has one entry per bar, with index 0 the oldest, and is replaced as a
        /// set at the end of a full rebuild.
        /// </summary>
        private DateTime[] _bsgTimes;
        private double[] _bsgRsec, _bsgVolume, _bsgDelta, _bsgMaxDelta, _bsgMinDelta, _bsgVolPerSec, _bsgDurationSec, _bsgDeltaPct, _bsgCumDelta,
            _bsgTrades, _bsgBuyTrd, _bsgSellTrd, _bsgSellVol, _bsgPocPrice, _bsgDeltaChg, _bsgTapeSpeed, _bsgTapeCtl, _bsgTapeLine, _bsgBufTps, _bsgBufAlt, barBuyVolumes;
        private bool[] _bsgHasDelta, _bsgBufTrdEst, barCrossDayOk, barVadFlags;
        /// <summary>
        /// Footprint bin key per bar, or long.MinValue when no footprint interval was available.
        /// </summary>
        private long[] footprintBarKeys;
        private long footprintInterval;
        /// <summary>
        /// Footprint totals per bin key: [0]/[1] buy/sell volume, [2]/[3] buy/sell trades and
        /// [4]/[5] max/min delta. When 8 entries are present, [6] and [7] are added into total
        /// volume and trade count.
        /// </summary>
        private Dictionary<long, double[]> _bsgFpTotals;
        private double _bsgTapeP95, _bsgTapeMax, _bsgTapeAvg, _bsgTapeFloor, _bsgTapeLineP95, _bsgTapeLineMax, volumeP95;
        private int _bsgNoDeltaBars;
        /// <summary>
        /// Applied means this code wrote the margin; OrphanDone means the one-time reset check has
        /// already run for the current window.
        /// </summary>
        private bool _bsgMbApplied, _bsgMbOrphanDone, _bsgMtApplied, _bsgMtOrphanDone;
        /// <summary>
        /// Reflected margin properties, cached per window and looked up again whenever a different
        /// window object is passed in.
        /// </summary>
        private PropertyInfo _bsgMbProp, _bsgMtProp;
        private IChartWindow _bsgMbWin, _bsgMtWin;

        // Rebuilds the per-bar Bar Stats arrays (index 0 = oldest bar). A full rebuild runs when the bar
        // count changes or the cache is at least 1 s old; otherwise only the live last bar is refreshed,
        // at most every 100 ms.
        private void RebuildBarStatsCacheIfNeeded()
        {
            // A null HistoricalData counts as zero bars.
            int count = HistoricalData?.Count ?? 0;
            if (count < 1)
            {
                // Clearing the times and setting the count to -1 makes the next call with bars do
                // a full rebuild.
                _bsgTimes = null;
                _bsgCacheBarCount = -1;
                _bsgRsec = null;
                footprintBarKeys = null;
                barVadFlags = null;
                return;
            }

            // Example: same bar count and cache built 0.4 s ago means no full rebuild. A new bar,
            // or a cache 1.2 s old, means a full rebuild.
            bool fullRebuild = !(_bsgTimes != null && _bsgTimes.Length == count && _bsgCacheBarCount == count)
                || (DateTime.UtcNow - _bsgCacheBuiltUtc).TotalSeconds >= 1;
            bool liveOnly = false;
            if (!fullRebuild)
            {
                if ((DateTime.UtcNow - _bsgLiveUpdUtc).TotalMilliseconds < 100) return;
                // BsgCacheArraysUsable decides whether the cached arrays can take an in-place
                // update for this count; if it says no, the call does nothing.
                if (!BsgCacheArraysUsable(count)) return;
                liveOnly = true;
                _bsgLiveUpdUtc = DateTime.UtcNow;
            }

            // In live mode the published arrays are written in place. In a full rebuild each array
            // comes from BsgReuse and is only stored back into its field after the loop.
            double[] volume = liveOnly ? _bsgVolume : BsgReuse<double>(_bsgVolume, count);
            double[] delta = liveOnly ? _bsgDelta : BsgReuse<double>(_bsgDelta, count);
            double[] maxDelta = liveOnly ? _bsgMaxDelta : BsgReuse<double>(_bsgMaxDelta, count);
            bool[] crossDayOk = liveOnly ? barCrossDayOk : BsgReuse<bool>(barCrossDayOk, count);
            long[] fpKeys = liveOnly ? footprintBarKeys : BsgReuse<long>(footprintBarKeys, count);
            bool[] vadFlags = liveOnly ? barVadFlags : BsgReuse<bool>(barVadFlags, count);
            double[] minDelta = liveOnly ? _bsgMinDelta : BsgReuse<double>(_bsgMinDelta, count);
            double[] volPerSec = liveOnly ? _bsgVolPerSec : BsgReuse<double>(_bsgVolPerSec, count);
            double[] duration = liveOnly ? _bsgDurationSec : BsgReuse<double>(_bsgDurationSec, count);
            double[] barSpan = liveOnly ? _bsgRsec : BsgReuse<double>(_bsgRsec, count);
            double[] deltaPct = liveOnly ? _bsgDeltaPct : BsgReuse<double>(_bsgDeltaPct, count);
            double[] cumDelta = liveOnly ? _bsgCumDelta : BsgReuse<double>(_bsgCumDelta, count);
            // Running cumulative delta and its trading day, carried from bar to bar through the
            // loop.
            double runningCum = 0;
            DateTime runningDay = DateTime.MinValue;
            DateTime[] times = liveOnly ? _bsgTimes : BsgReuse<DateTime>(_bsgTimes, count);
            double[] trades = liveOnly ? _bsgTrades : BsgReuse<double>(_bsgTrades, count);
            double[] buyTrades = liveOnly ? _bsgBuyTrd : BsgReuse<double>(_bsgBuyTrd, count);
            double[] sellTrades = liveOnly ? _bsgSellTrd : BsgReuse<double>(_bsgSellTrd, count);
            double[] buyVol = liveOnly ? barBuyVolumes : BsgReuse<double>(barBuyVolumes, count);
            double[] sellVol = liveOnly ? _bsgSellVol : BsgReuse<double>(_bsgSellVol, count);
            double[] pocPrice = liveOnly ? _bsgPocPrice : BsgReuse<double>(_bsgPocPrice, count);
            bool showPoc = BarStatsShowPocPrice;

            Dictionary<long, double[]> fpTotals;
            long fpInterval;
            if (liveOnly)
            {
                // Live updates keep the snapshot and interval from the last full rebuild, so the
                // live bar's footprint totals are whatever that snapshot held.
                fpTotals = _bsgFpTotals;
                fpInterval = footprintInterval;
            }
            else
            {
                fpTotals = null;
                fpInterval = 0;
                // Any exception while computing the interval or snapshot leaves fpTotals null, so
                // bars fall back to volume analysis or bar volume.
                if (FootprintTickEngineEnabled)
                {
                    try
                    {
                        fpInterval = ComputePtBarIntervalTicks();
                        if (fpInterval > 0)
                        {
                            FpUpdateAnchorOff(fpInterval);
                            // The previous snapshot is passed in, and the call runs after
                            // FpUpdateAnchorOff for the same interval.
                            fpTotals = FpGetBarTotalsSnapshot(fpInterval, _bsgFpTotals);
                        }
                    }
                    catch { }
                }
                _bsgFpTotals = fpTotals;
                footprintInterval = fpInterval;
            }

            bool clusterActive = IsModuleActive(FootprintClusterEnabled, global::Trading.ComponentRegistry.ComponentRule.ReloadMarkersModule);
            int noDeltaBars = 0;
            bool[] hasDelta = liveOnly ? _bsgHasDelta : BsgReuse<bool>(_bsgHasDelta, count);
            // Live mode resumes the cumulative sum from the previous bar so the last bar's value
            // continues the day's total. With a single bar it starts at 0.
            if (liveOnly && count >= 2)
            {
                runningCum = cumDelta[count - 2];
                runningDay = times[count - 2].Date;
            }

            for (int i = liveOnly ? count - 1 : 0; i < count; i++)
            {
                // Maps the oldest-first index to an offset from the end. Example: count 500, i 0
                // reads offset 499, and i 499 reads offset 0, the live bar.
                int offset = count - 1 - i;
                HistoryItemBar bar = null;
                try { bar = HistoricalData[offset, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                if (bar == null)
                {
                    // An unreadable bar repeats the previous bar's time, and none of its other
                    // entries are written in this pass.
                    times[i] = i > 0 ? times[i - 1] : DateTime.MinValue;
                    continue;
                }

                times[i] = bar.TimeLeft;
                double elapsed = 0;
                double span = 0;
                try
                {
                    DateTime left = bar.TimeLeft;
                    DateTime right = bar.TimeRight;
                    elapsed = (right - left).TotalSeconds;
                    span = elapsed;
                    // Only the live bar gets this adjustment; span keeps the bar's full width.
                    if (offset == 0)
                    {
                        // Live bar: use the time elapsed so far when it is plausible.
                        double live = (DateTime.UtcNow - left).TotalSeconds;
                        // Example: a 60 s bar opened 25 s ago gives elapsed 25. If the clock gives
                        // 300 s, which is not below 241, elapsed stays 60.
                        if (live > 0 && live < elapsed * 4 + 1) elapsed = live;
                    }
                }
                catch { }
                // A negative elapsed is clamped to 0, and a non-positive span takes elapsed
                // instead.
                if (elapsed < 0) elapsed = 0;
                if (span <= 0) span = elapsed;
                duration[i] = elapsed;
                barSpan[i] = span;

                double vol = 0, del = 0, maxD = 0, minD = 0;
                double barVolume = 0;
                try { barVolume = bar.Volume; } catch { }
                bool fromFootprint = false, fromVolumeAnalysis = false, fromCluster = false;

                if (fpTotals != null && fpInterval > 0)
                {
                    long key = FpBarKeyOf(bar.TimeLeft.Ticks, fpInterval);
                    if (fpTotals.TryGetValue(key, out double[] totals))
                    {
                        // Total volume is buy plus sell, plus slot 6 when the totals array has 8
                        // entries.
                        vol = totals[0] + totals[1] + (totals.Length >= 8 ? totals[6] : 0);
                        del = totals[0] - totals[1];
                        buyVol[i] = totals[0];
                        sellVol[i] = totals[1];
                        // Shorter totals arrays only fill the slots they have; trades and max/min
                        // delta keep prior values or zero.
                        if (totals.Length >= 4)
                        {
                            buyTrades[i] = totals[2];
                            sellTrades[i] = totals[3];
                            trades[i] = totals[2] + totals[3] + (totals.Length >= 8 ? totals[7] : 0);
                        }
                        if (totals.Length >= 6)
                        {
                            maxD = totals[4];
                            minD = totals[5];
                        }
                        fromFootprint = true;
                    }
                }

                bool footprintMismatch = false;
                try
                {
                    VolumeAnalysisData va = bar.VolumeAnalysisData;
                    if (va?.Total != null)
                    {
                        fromVolumeAnalysis = true;
                        // With bar volume 1000, footprint volume outside 900..1100 counts as a
                        // mismatch. Without bar volume, a mismatch is footprint volume below 45%
                        // of the volume-analysis total.
                        footprintMismatch = fromFootprint && (barVolume > 0
                            ? vol < barVolume * 0.9 || vol > barVolume * 1.1
                            : va.Total.Volume > 0 && vol < va.Total.Volume * 0.45);
                        // Volume analysis replaces footprint figures only when there was no
                        // footprint entry or the two disagree.
                        if (!fromFootprint | footprintMismatch)
                        {
                            vol = va.Total.Volume;
                            del = va.Total.Delta;
                            maxD = va.Total.MaxDelta;
                            minD = va.Total.MinDelta;
                            // Marks the bar unless max and min delta are both zero while delta is
                            // nonzero.
                            vadFlags[i] = !(maxD == 0 && minD == 0) || del == 0;
                            trades[i] = va.Total.BuyTrades + va.Total.SellTrades;
                            buyTrades[i] = va.Total.BuyTrades;
                            sellTrades[i] = va.Total.SellTrades;
                            buyVol[i] = va.Total.BuyVolume;
                            sellVol[i] = va.Total.SellVolume;

                            // Rescale the volume-analysis side figures to the bar's own volume.
                            double scale = 1;
                            // Example: bar volume 1200 and analysis volume 1000 give ratio 1.2, so
                            // delta 100 becomes 120. A ratio of 0.1 or 8, or a difference under 1
                            // lot, leaves scale at 1. Trade counts are never scaled.
                            if (barVolume > 0 && va.Total.Volume > 0)
                            {
                                double ratio = barVolume / va.Total.Volume;
                                if (ratio > 0.2 && ratio < 5 && Math.Abs(barVolume - va.Total.Volume) >= 1) scale = ratio;
                            }
                            if (scale != 1)
                            {
                                del *= scale;
                                maxD *= scale;
                                minD *= scale;
                                buyVol[i] *= scale;
                                sellVol[i] *= scale;
                            }
                            // The bar's own volume wins for the total whenever it is positive.
                            if (barVolume > 0) vol = barVolume;
                        }
                        if (showPoc && va.PriceLevels != null)
                        {
                            // The first level with the strictly highest volume wins. If no level
                            // has positive volume, the price stays 0, which BsgFmtPrice shows as
                            // "-".
                            double bestVolume = 0;
                            double bestPrice = 0;
                            foreach (KeyValuePair<double, VolumeAnalysisItem> level in va.PriceLevels)
                            {
                                VolumeAnalysisItem item = level.Value;
                                if (item != null && item.Volume > bestVolume)
                                {
                                    bestVolume = item.Volume;
                                    bestPrice = level.Key;
                                }
                            }
                            pocPrice[i] = bestPrice;
                        }
                    }
                    else if (!fromFootprint)
                    {
                        try { vol = bar.Volume; } catch { }
                    }
                }
                catch
                {
                    if (!fromFootprint)
                    {
                        try { vol = bar.Volume; } catch { }
                    }
                }

                // A cached cluster bar marks delta as available even when _fpNonUniformAgg is off
                // and none of its figures are used.
                if (clusterActive && _fpBarCache.TryGetValue(bar.TimeLeft.Ticks, out BarSeries cached)
                    && cached != null && cached.Levels != null && cached.Levels.Count > 0)
                {
                    fromCluster = true;
                    if (_fpNonUniformAgg)
                    {
                        // A cluster volume within 10% of the bar volume, or any cluster volume
                        // when the bar has none, counts as agreeing.
                        bool volumeAgrees = barVolume <= 0 || cached.Volume >= barVolume * 0.9 && cached.Volume <= barVolume * 1.1;
                        bool liveBar = (offset == 0 && cached.Origin == 'v') & volumeAgrees;
                        // Evaluates as (no mismatch and agrees) or liveBar. Since liveBar already
                        // needs agreement, a live bar whose Origin is 'v' can also override a
                        // mismatched footprint.
                        if (!footprintMismatch & volumeAgrees | liveBar)
                        {
                            vol = cached.Volume;
                            del = cached.Delta;
                            buyVol[i] = cached.BuyVolume;
                            sellVol[i] = cached.SellVolume;
                            if (cached.Trades > 0) trades[i] = cached.Trades;
                        }
                        else if (barVolume > 0) vol = barVolume;
                    }
                }

                // Values are rounded half away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
                vol = Math.Round(vol, MidpointRounding.AwayFromZero);
                del = Math.Round(del, MidpointRounding.AwayFromZero);
                maxD = Math.Round(maxD, MidpointRounding.AwayFromZero);
                minD = Math.Round(minD, MidpointRounding.AwayFromZero);
                trades[i] = Math.Round(trades[i], MidpointRounding.AwayFromZero);
                buyTrades[i] = Math.Round(buyTrades[i], MidpointRounding.AwayFromZero);
                sellTrades[i] = Math.Round(sellTrades[i], MidpointRounding.AwayFromZero);
                buyVol[i] = Math.Round(buyVol[i], MidpointRounding.AwayFromZero);
                sellVol[i] = Math.Round(sellVol[i], MidpointRounding.AwayFromZero);
                if (!double.IsNaN(del) && !double.IsNaN(maxD) && !double.IsNaN(minD))
                {
                    // The range is widened to contain the bar's delta. Example: del 150 with maxD
                    // 120 gives maxD 150. NaN values skip this step.
                    if (maxD < del) maxD = del;
                    if (minD > del) minD = del;
                }

                // Uses a non-short-circuit OR; any of the three sources counts as delta being
                // present.
                hasDelta[i] = fromFootprint | fromVolumeAnalysis | fromCluster;
                if (!hasDelta[i]) noDeltaBars++;
                volume[i] = vol;
                delta[i] = del;
                maxDelta[i] = maxD;
                minDelta[i] = minD;
                try
                {
                    fpKeys[i] = fpInterval > 0 ? FpBarKeyOf(bar.TimeLeft.Ticks, fpInterval) : long.MinValue;
                }
                catch
                {
                    fpKeys[i] = long.MinValue;
                }
                // The span is floored at 1 s, so 600 lots over 0.5 s gives 600 per second, not
                // 1200.
                volPerSec[i] = vol / Math.Max(1, span);
                // Example: delta -300 on volume 1200 gives -25; zero volume gives 0.
                deltaPct[i] = vol > 0 ? del / vol * 100 : 0;

                // Cumulative delta restarts on each new trading day.
                DateTime day = bar.TimeLeft.Date;
                // Example: the last bar of Monday has a running total of 5000. The first bar on
                // Tuesday with delta 200 stores 200.
                if (runningDay != DateTime.MinValue && day != runningDay) runningCum = 0;
                runningDay = day;
                runningCum += del;
                cumDelta[i] = runningCum;
            }

            // A bar is cross-day comparable unless it shares its footprint bin with a neighbour.
            void MarkCrossDayOk(int i)
            {
                if (vadFlags[i])
                {
                    crossDayOk[i] = true;
                }
                else if (fpKeys[i] == long.MinValue)
                {
                    crossDayOk[i] = true;
                }
                else
                {
                    // Operator precedence makes this (left neighbour shares key) or (right
                    // neighbour shares key), with bounds checked before each index.
                    bool sharedBin = i > 0 && fpKeys[i - 1] == fpKeys[i] || i + 1 < count && fpKeys[i + 1] == fpKeys[i];
                    crossDayOk[i] = !sharedBin;
                }
            }

            if (liveOnly)
            {
                // Only the last bar's delta change and the last two cross-day flags change,
                // because the last bar's key affects its left neighbour. Trade estimates, tape
                // series, percentiles and delta coverage keep their values from the last full
                // rebuild.
                int last = count - 1;
                if (last >= 1) _bsgDeltaChg[last] = delta[last] - delta[last - 1];
                for (int i = Math.Max(0, last - 1); i <= last; i++) MarkCrossDayOk(i);
                return;
            }

            double[] deltaChange = BsgReuse<double>(_bsgDeltaChg, count);
            // Entry 0 has no previous bar and is not written by this loop.
            for (int i = 1; i < count; i++) deltaChange[i] = delta[i] - delta[i - 1];

            // Bars without a trade count get one estimated from the average trade size.
            bool[] tradesEstimated = _bsgBufTrdEst = BsgReuse<bool>(_bsgBufTrdEst, count);
            double sumVolume = 0;
            double sumTrades = 0;
            for (int i = 0; i < count; i++)
            {
                if (trades[i] > 0 && volume[i] > 0)
                {
                    sumVolume += volume[i];
                    sumTrades += trades[i];
                }
            }
            // Needs at least 200 observed trades before estimating. Example: 50000 lots over 2000
            // trades gives an average of 25, so a bar with 500 lots and no trades gets 20. With
            // 300 buy and 200 sell volume, that is 12 buy and 8 sell trades.
            if (sumTrades >= 200 && sumVolume > 0)
            {
                double avgTradeSize = sumVolume / sumTrades;
                if (avgTradeSize > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (trades[i] <= 0 && volume[i] > 0)
                        {
                            trades[i] = volume[i] / avgTradeSize;
                            tradesEstimated[i] = true;
                            double sides = buyVol[i] + sellVol[i];
                            // With no buy or sell volume the estimate is split evenly between the
                            // sides.
                            buyTrades[i] = sides > 0 ? trades[i] * (buyVol[i] / sides) : trades[i] * 0.5;
                            sellTrades[i] = trades[i] - buyTrades[i];
                        }
                    }
                }
            }

            double[] tapeSpeed = _bsgBufTps = BsgReuse<double>(_bsgBufTps, count);
            for (int i = 0; i < count; i++)
                tapeSpeed[i] = global::Contracts.Statistics.SelectMetric(0, trades[i], 0, 0, 0, 0, 0, 0, barSpan[i], false);
            int meterData = Math.Max(0, Math.Min(7, BarStatsTapeMeterData));
            if (meterData != 0)
            {
                double[] alternate = _bsgBufAlt = BsgReuse<double>(_bsgBufAlt, count);
                for (int i = 0; i < count; i++)
                    alternate[i] = global::Contracts.Statistics.SelectMetric(meterData, trades[i], buyTrades[i], sellTrades[i], volume[i], delta[i], buyVol[i], sellVol[i], barSpan[i], tradesEstimated[i]);
                tapeSpeed = alternate;
            }

            int controlPeriod = Math.Max(0, Math.Min(200, BarStatsTapeControlPeriod));
            double[] control = BsgReuse<double>(_bsgTapeCtl, count);
            if (controlPeriod >= 2)
                global::Contracts.Statistics.ComputeAbsoluteAverage(tapeSpeed, count, controlPeriod, BarStatsTapeControlType, control);
            _bsgTapeCtl = control;

            // When ComputePercentiles reports failure, all four tape statistics are reset to 0
            // instead of keeping stale values.
            if (global::Contracts.Statistics.ComputePercentiles(tapeSpeed, count, out double tapeP95, out double tapeMax, out double tapeAvg, out double tapeFloor))
            {
                _bsgTapeP95 = tapeP95;
                _bsgTapeMax = tapeMax;
                _bsgTapeAvg = tapeAvg;
                _bsgTapeFloor = tapeFloor;
            }
            else
            {
                _bsgTapeP95 = 0;
                _bsgTapeAvg = 0;
                _bsgTapeMax = 0;
                _bsgTapeFloor = 0;
            }
            // Only the 95th percentile of volume is kept; it becomes 0 on failure.
            volumeP95 = global::Contracts.Statistics.ComputePercentiles(volume, count, out double volP95, out _, out _, out _) ? volP95 : 0;

            int lineData = Math.Max(0, Math.Min(8, BarStatsTapeLineData));
            double[] line = BsgReuse<double>(_bsgTapeLine, count);
            for (int i = 0; i < count; i++)
                line[i] = global::Contracts.Statistics.SelectMetric(lineData, trades[i], buyTrades[i], sellTrades[i], volume[i], delta[i], buyVol[i], sellVol[i], barSpan[i], false);
            _bsgTapeLine = line;
            if (global::Contracts.Statistics.ComputePercentiles(line, count, out double lineP95, out double lineMax, out _, out _))
            {
                _bsgTapeLineP95 = lineP95;
                _bsgTapeLineMax = lineMax;
            }
            else
            {
                _bsgTapeLineP95 = 0;
                _bsgTapeLineMax = 0;
            }

            // Example: 500 bars with 25 lacking delta gives 95.
            _bsgDeltaCoverPct = count > 0 ? 100.0 * (count - noDeltaBars) / count : 100;
            _bsgNoDeltaBars = noDeltaBars;
            for (int i = 0; i < count; i++) MarkCrossDayOk(i);

            // The bar count and build time are set last, after every array has been published.
            barCrossDayOk = crossDayOk;
            _bsgRsec = barSpan;
            footprintBarKeys = fpKeys;
            barVadFlags = vadFlags;
            _bsgVolume = volume;
            _bsgDelta = delta;
            _bsgMaxDelta = maxDelta;
            _bsgMinDelta = minDelta;
            _bsgHasDelta = hasDelta;
            _bsgVolPerSec = volPerSec;
            _bsgDurationSec = duration;
            _bsgTimes = times;
            _bsgDeltaPct = deltaPct;
            _bsgCumDelta = cumDelta;
            _bsgTrades = trades;
            barBuyVolumes = buyVol;
            _bsgSellVol = sellVol;
            _bsgPocPrice = pocPrice;
            _bsgDeltaChg = deltaChange;
            _bsgTapeSpeed = tapeSpeed;
            _bsgBuyTrd = buyTrades;
            _bsgSellTrd = sellTrades;
            _bsgCacheBarCount = count;
            _bsgCacheBuiltUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Delegates scoring the value against its P95 to the shared statistics helper.
        /// </summary>
        private static double BsgTapeNorm(double av, double p95) => global::Contracts.Statistics.ComputeRatioScore(av, p95);
        private static string FormatTapeSpeed(double v) // trades/s -> "51.7K" / "3.2M"
        {
            // Magnitudes below 100 show up to one decimal, so 12.5 gives "12.5" and 7.0 gives "7".
            double magnitude = Math.Abs(v);
            return magnitude >= 100 ? FormatVolume2(v) : v.ToString(@"0.#");
        }
        private static string FormatVolume2(double v) // large volumes K/M
        {
            // Example: 2500000 gives "2.5M", -1500 gives "-1.5K", and 999.6 rounds to "1000". The
            // number format uses the current culture.
            double magnitude = Math.Abs(v);
            if (magnitude >= 1e6) return (v / 1e6).ToString(@"0.#") + @"M";
            if (magnitude >= 1000) return (v / 1000).ToString(@"0.#") + @"K";
            return ((long)Math.Round(v)).ToString();
        }
        private static string FormatDelta(double v) // volume delta -> K/M, signed: positive = buy pressure, negative = sell
        {
            // Formats the magnitude and then adds the sign, so zero shows "+0" and -2500 shows
            // "-2.5K".
            string m = FormatVolume2(Math.Abs(v)); return (v >= 0 ? @"+" : @"-") + m;
        }
        // Percent columns. Near-zero collapses to "0".
        private static string FormatPercent(double v, int mode)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Anything with magnitude below 0.005 returns "0" in every mode. Mode 2 and above uses
            // two decimals with no suffix. Mode 1 uses two decimals with the fixed suffix. Other
            // modes use up to one decimal with that suffix, so 12.34 gives "12.3".
            if (Math.Abs(v) < 0.005) return @"0";
            if (mode >= 2) return v.ToString(@"0.00", inv);
            if (mode == 1) return v.ToString(@"0.00", inv) + @"\" + @"T";
            return v.ToString(@"0.#;-0.#", inv) + @"\" + @"T";
        }
        private static string BsgFmtDeltaFull(double v) // signed value with two decimals
        {
            // Example: -0.5 gives "-0.50" and 0 gives "+0.00".
            return ((v >= 0 ? @"+" : @"-")) + Math.Abs(v).ToString(@"0.00", CultureInfo.InvariantCulture);
        }
        private static string BsgFmtPrice(double v)  // for POC price row
        {
            // Non-positive prices, including the 0 left when no POC was found, show as "-". Other
            // prices show up to nine decimals in invariant format.
            if (v <= 0) return @"-";
            return v.ToString(@"0.#########", CultureInfo.InvariantCulture);
        }
        private static string FormatDuration(double secs) // duration -> minutes and seconds, or hours and minutes
        {
            // Negative input is clamped to 0 and rounded to whole seconds. From 3600 seconds up,
            // the text is hours plus the remaining seconds divided by
            // MicroLogHeartbeatIntervalSec, padded to two digits. Below that it is the quotient
            // and remainder by that constant, joined by a fixed infix.
            if (secs < 0) secs = 0;
            int t = (int)Math.Round(secs);
            if (t >= 3600) return (t / 3600) + @"h" + (t % 3600 / MicroLogHeartbeatIntervalSec).ToString(@"00");
            return (t / MicroLogHeartbeatIntervalSec) + @"mv" + (t % MicroLogHeartbeatIntervalSec).ToString(@"00");
        }
        // Widen the chart window's MarginBottom while the bar stats grid is active;
        // restore the captured original value as soon as it is turned off.
        private void BsgMaintainBottomMargin(
            IChartWindow chartWindow,
            int gridTopAbs, int rectTop, int rectHeight, bool active)
        {
            // Delegates to the core method without changing any argument.
            BsgMaintainBottomMarginCore(chartWindow, gridTopAbs, rectTop, rectHeight, active);
        }

        private void BsgMaintainBottomMarginCore(
            IChartWindow chartWindow,
            int gridTopAbs, int rectTop, int rectHeight, bool active)
        {
            try
            {
                // A new window object drops the cached property, the captured original and both
                // flags, so capture and the one-time reset run again for it.
                if (!ReferenceEquals(_bsgMbWin, chartWindow))
                {
                    _bsgMbWin = chartWindow;
                    _bsgMbProp = chartWindow.GetType().GetProperty("MarginBottom",
                        BindingFlags.Instance | BindingFlags.Public);
                    _bsgMbOriginal = -1;
                    _bsgMbApplied = false;
                    _bsgMbOrphanDone = false;
                }
                // Windows without a writable int MarginBottom are left untouched.
                if (_bsgMbProp == null || !_bsgMbProp.CanWrite) return;
                if (_bsgMbProp.PropertyType != typeof(int)) return;

                try { _bsgDiagMb = (int)_bsgMbProp.GetValue(chartWindow); } catch { }

                // The plot must be taller than SwingLegLookback pixels before any override
                // happens; otherwise the call falls through to restore or the one-time reset.
                if (active && rectHeight > SwingLegLookback)
                {
                    // Capture BEFORE overriding, and guard against capturing our own override.
                    if (_bsgMbOriginal < 0)
                    {
                        _bsgMbOriginal = (int)_bsgMbProp.GetValue(chartWindow);
                        // A captured value from 20 to 70 is taken as an earlier override still in
                        // place, and 8 is remembered as the original instead.
                        if (_bsgMbOriginal >= 20 && _bsgMbOriginal <= 70)
                        {
                            try { ChartProbeWrite(@"mb_orphan capture_clip orig=" + _bsgMbOriginal + @" ->8"); } catch { }
                            _bsgMbOriginal = 8;
                        }
                    }
                    // Percent of the plot from the grid top to the plot bottom, plus 4. Example:
                    // top 100, height 500, grid top 450 gives 150*100/500 + 4 = 34, so want is the
                    // larger of the original and 34, capped at 70.
                    int rq = (rectTop + rectHeight - gridTopAbs) * 100 / Math.Max(1, rectHeight) + 4;
                    int want = Math.Max(_bsgMbOriginal, Math.Min(70, rq));
                    // Writes only when the value differs, so repeated calls with the same layout
                    // do not set the property again.
                    if ((int)_bsgMbProp.GetValue(chartWindow) != want)
                    {
                        _bsgMbProp.SetValue(chartWindow, want);
                        _bsgMbApplied = true;
                    }
                }
                else if (_bsgMbApplied && _bsgMbOriginal >= 0)
                {
                    // Restores only a margin this code applied, and clears the flag so the restore
                    // happens once.
                    if ((int)_bsgMbProp.GetValue(chartWindow) != _bsgMbOriginal)
                        _bsgMbProp.SetValue(chartWindow, _bsgMbOriginal);
                    _bsgMbApplied = false;
                }
                // Self-heal once: a margin still left widened by an earlier session is reset to 8.
                else if (!_bsgMbApplied && !_bsgMbOrphanDone)
                {
                    _bsgMbOrphanDone = true;
                    int cur = (int)_bsgMbProp.GetValue(chartWindow);
                    // This reset uses the range 12..70, wider than the 20..70 used at capture.
                    if (cur >= 12 && cur <= 70)
                    {
                        _bsgMbProp.SetValue(chartWindow, 8);
                        try { ChartProbeWrite(@"mb_orphan restored cur=" + cur + @" ->8"); } catch { }
                    }
                }
            }
            catch { }
        }
        private void BsgMaintainTopMargin(
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
            int gridBottomAbs, int rectTop, int rectHeight, bool active)
        {
            // Delegates to the core method without changing any argument.
            BsgMaintainTopMarginCore(chartWindow, gridBottomAbs, rectTop, rectHeight, active);
        }

        private void BsgMaintainTopMarginCore(
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
            int gridBottomAbs, int rectTop, int rectHeight, bool active)
        {
            try
            {
                // Same per-window caching and reset of state as the bottom margin, using
                // MarginTop.
                if (!ReferenceEquals(_bsgMtWin, chartWindow))
                {
                    _bsgMtWin = chartWindow;
                    _bsgMtProp = chartWindow.GetType().GetProperty("MarginTop",
                        BindingFlags.Instance | BindingFlags.Public);
                    _bsgMtOriginal = -1;
                    _bsgMtApplied = false;
                    _bsgMtOrphanDone = false;
                }
                if (_bsgMtProp == null || !_bsgMtProp.CanWrite) return;
                if (_bsgMtProp.PropertyType != typeof(int)) return;

                try { topMarginDiagnostic = (int)_bsgMtProp.GetValue(chartWindow); } catch { }

                if (active && rectHeight > SwingLegLookback)
                {
                    if (_bsgMtOriginal < 0)
                    {
                        // The same 20..70 clip to 8 applies to the captured top margin.
                        _bsgMtOriginal = (int)_bsgMtProp.GetValue(chartWindow);
                        if (_bsgMtOriginal >= 20 && _bsgMtOriginal <= 70)
                        {
                            try { ChartProbeWrite(@"mt_orphan capture_clip orig=" + _bsgMtOriginal + @" ->8"); } catch { }
                            _bsgMtOriginal = 8;
                        }
                    }
                    int tq = Math.Max(0, Math.Min(20, BarStatsTopClearancePct));
                    // Percent of the plot from its top to the grid bottom, plus the clearance.
                    // Example: grid bottom 160, top 100, height 500 and clearance 4 give
                    // 60*100/500 + 4 = 16, capped at 70.
                    int rq = (gridBottomAbs - rectTop) * 100 / Math.Max(1, rectHeight) + tq;
                    int want = Math.Max(_bsgMtOriginal, Math.Min(70, rq));
                    if ((int)_bsgMtProp.GetValue(chartWindow) != want)
                    {
                        _bsgMtProp.SetValue(chartWindow, want);
                        _bsgMtApplied = true;
                    }
                }
                else if (_bsgMtApplied && _bsgMtOriginal >= 0)
                {
                    // Puts back the captured original only after this code has written the margin.
                    if ((int)_bsgMtProp.GetValue(chartWindow) != _bsgMtOriginal)
                        _bsgMtProp.SetValue(chartWindow, _bsgMtOriginal);
                    _bsgMtApplied = false;
                }
                else if (!_bsgMtApplied && !_bsgMtOrphanDone)
                {
                    // Runs once per window while no override is applied.
                    _bsgMtOrphanDone = true;
                    int cur = (int)_bsgMtProp.GetValue(chartWindow);
                    if (cur >= 20 && cur <= 70)   // same clamp as the original capture above
                    {
                        _bsgMtProp.SetValue(chartWindow, 8);
                        try { ChartProbeWrite(@"mt_orphan restored cur=" + cur + @" ->8"); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
