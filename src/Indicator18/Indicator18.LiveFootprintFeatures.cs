/*
 * Derives order-flow features for a trade snapshot and runs a value-area-high (VAH) retest rule.
 * ComputeFootprintFeatures reads the current bar's per-price volume analysis and sets
 * candle-delta, absorption, stacked-imbalance, exhaustion, effort-versus-result and fallback CVD
 * and big-trade flags. ComputeLiveMicroFeatures reads recent tape windows and book snapshots and
 * sets many of the same flags; the footprint fallbacks keep effort and big-trade values already on
 * the snapshot. UpdateVpRetestPending records per-symbol VAH breakouts each bar, and
 * EvaluateVpRetest consumes them through filters, trade geometry checks and ComputeVpRetestScore.
 * The confluence members read or update _klZones and the touch counters under _klZoneLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Planning;
using Contracts;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using static Indicator18.Indicator18;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        // Order-flow feature inputs (footprint, tape, book, VP retest).
        [InputParameter("Footprint absorption ratio", 2561, 1, 20, 0.1, 1)] public double FootprintAbsorptionRatio = 2.5;
        /// <summary>
        /// Minimum run of consecutive imbalanced price levels for a stacked-imbalance flag;
        /// ComputeFootprintFeatures raises any value below 2 to 2.
        /// </summary>
        [InputParameter("Footprint stacked imbalance min levels", 2561, 2, 20, 1, 0)] public int FootprintImbalanceStackMin = 3;
        /// <summary>
        /// Per-level buy/sell ratio that counts as an imbalance; the larger of this and
        /// PullbackB_VolumeRatio is used.
        /// </summary>
        [InputParameter("Footprint stacked imbalance ratio", 2562, 1.1, 20, 0.1, 1)] public double FootprintImbalanceStackRatio = 3;
        /// <summary>
        /// Multiple of the average level volume used by both effort-versus-result checks, the
        /// bar-footprint one and the tape one.
        /// </summary>
        [InputParameter("Precise absorption volume multiplier", 2562, 1, 20, 0.1, 1)] public double PreciseAbsorptionVolumeMultiplier = 2;
        /// <summary>
        /// Largest price span, in ticks, of the iceberg-window tape entries for the live absorption
        /// approximation to apply.
        /// </summary>
        [InputParameter("Precise absorption max move (ticks)", 2563, 0, 50, 1, 0)] public double PreciseAbsorptionMaxMoveTicks = 2;
        /// <summary>
        /// Minimum absolute delta that gates the candle-delta divergence flags, both from the bar
        /// footprint and from the 3-second tape delta.
        /// </summary>
        [InputParameter("Precise delta divergence min delta", 2563, 0, 100000, 10, 0)] public double PreciseDeltaDivMinDelta = 200;
        /// <summary>
        /// Absolute threshold for the bullish and bearish CVD flags, used for the intra-bar CVD
        /// fallback and for the 900-second tape net delta.
        /// </summary>
        [InputParameter("Intra-bar CVD min delta", 2564, 0, 100000, 10, 0)] public double IntraBarCvdMinDelta = 300;
        /// <summary>
        /// Big-trade count needed before dominance and alignment flags are set; below it those
        /// flags keep their earlier values.
        /// </summary>
        [InputParameter("Big trade min count", 2564, 1, 100, 1, 0)] public int BigTradeMinCount = 3;
        /// <summary>
        /// Length in seconds of the tape window whose valid entries are counted as big trades.
        /// </summary>
        [InputParameter("Big trade window (s)", 2565, 5, 3600, 5, 0)] public int BigTradeWindowSec = 60;
        /// <summary>
        /// Longest time, in seconds, from a zone's first trade to the last trade that may join it.
        /// </summary>
        [InputParameter("Big trade zone interval (s)", 2565, 10, 7200, 10, 0)] public double BigTradeZoneTimeIntervalSec = 300;
        /// <summary>
        /// Per-trade volume range for big-trade zones; both the starting trade and each joining
        /// trade must fall inside it.
        /// </summary>
        [InputParameter("Big trade zone min trade volume", 2566, 1, 100000, 1, 0)] public double BigTradeZoneMinTradeVolume = 20;
        [InputParameter("Big trade zone max trade volume", 2566, 1, 1000000, 1, 0)] public double BigTradeZoneMaxTradeVolume = 100000;
        /// <summary>
        /// Tape window used for cluster detection and for the absorption approximation.
        /// </summary>
        [InputParameter("Iceberg detection window (s)", 2567, 1, 600, 1, 0)] public int IcebergDetectionWindowSec = 30;
        /// <summary>
        /// Needed both as the overall entry count in the window and as the entry count of a single
        /// price group.
        /// </summary>
        [InputParameter("Iceberg detection min fills", 2567, 1, 100, 1, 0)] public int IcebergDetectionMinFills = 5;
        /// <summary>
        /// Minimum summed volume of one price group for it to count as a cluster.
        /// </summary>
        [InputParameter("Iceberg detection min volume", 2568, 1, 100000, 1, 0)] public double IcebergDetectionMinVolume = 50;
        /// <summary>
        /// How many times the baseline volume the 3-second volume must reach to count as a spike.
        /// </summary>
        [InputParameter("Stop run volume multiplier", 2568, 1, 20, 0.1, 1)] public double StopRunVolumeMultiplier = 2;
        /// <summary>
        /// Fractional drop in the book value that confirms a stop run; 0.3 means a 30% drop.
        /// </summary>
        [InputParameter("Stop run book depletion (fraction)", 2569, 0, 1, 0.05, 2)] public double StopRunBookDepletionPct = 0.3;
        /// <summary>
        /// Absolute order-book imbalance at which the divergence flags turn on, positive for bull
        /// and negative for bear.
        /// </summary>
        [InputParameter("Order book imbalance threshold", 2569, 1, 100000, 1, 0)] public int OrderBookImbalanceThreshold = 30;
        /// <summary>
        /// Number of one-minute buckets in the connected-window analysis; it is also multiplied by
        /// MicroLogHeartbeatIntervalSec to get the window length.
        /// </summary>
        [InputParameter("Sub-bar momentum window (min)", 2570, 1, 60, 1, 0)] public int SubBarMomentumWindowMin = 5;
        /// <summary>
        /// Minimum zone score for a price entry to count as a touch; it is clamped through
        /// ConfluenceClamp01 before use.
        /// </summary>
        [InputParameter("Confluence zone alert min score", 2570, 0, 1, 0.05, 2)] public double ConfluenceZoneAlertMinScore = 0.7;
        /// <summary>
        /// Turns off both recording of breakouts and evaluation of the retest rule.
        /// </summary>
        [InputParameter("VP retest rule", 2571)] public bool VpRetestEnabled = true;
        [InputParameter("VP retest min score", 2571, 0, 10, 0.5, 1)] public double VpRetestMinScore = 6;
        /// <summary>
        /// Bars that must pass after the last trigger; 0 lets every bar through.
        /// </summary>
        [InputParameter("VP retest cooldown bars", 2572, 0, 200, 1, 0)] public int VpRetestCooldownBars = 10;
        /// <summary>
        /// When set, a non-positive M15 ATR from the snapshot blocks evaluation.
        /// </summary>
        [InputParameter("VP retest requires MTF data", 2572)] public bool VpRetestRequireMtf = false;
        /// <summary>
        /// Hour filter; the hours are checked on the entry-window timestamp of the snapshot.
        /// </summary>
        [InputParameter("VP retest: skip weak hours", 2573)] public bool VpRetestExcludeBadHours = false;
        [InputParameter("VP retest: skip Thursday", 2573)] public bool VpRetestExcludeThursday = false;
        /// <summary>
        /// Uses the snapshot's lunch-session flag.
        /// </summary>
        [InputParameter("VP retest: skip lunch", 2574)] public bool VpRetestExcludeLunch = false;
        /// <summary>
        /// Uses the snapshot's trend-day flag.
        /// </summary>
        [InputParameter("VP retest: skip trend days", 2574)] public bool VpRetestExcludeTrendDay = false;

		/// <summary>
		/// Reads the current bar's volume analysis (index 0), sorts its price levels ascending so
		/// index 0 is the lowest price, and sets footprint flags; val, vah and poc are not read.
		/// Nothing is written when tickSize is not positive or fewer than 3 levels exist, so n is
		/// at least 3 from there on.
		/// </summary>
		private void ComputeFootprintFeatures(TradeFeatureSnapshot snapshot, IndicatorState s, double tickSize, double val, double vah, double poc)
{
    // BUY/SELL/BIG BUY/BIG SELL — реальные данные из VolumeAnalysisData текущего бара
    if (tickSize <= 0) return;

    VolumeAnalysisData vad = null;
    // Any exception from the call leaves vad null, and the method then returns.
    try { vad = this.GetVolumeAnalysisData(0); } catch { }
    if (vad == null || vad.PriceLevels == null || vad.PriceLevels.Count < 3) return;

    // Copying into a new list lets the sort run without reordering the analysis data's own
    // collection.
    var levels = new List<KeyValuePair<double, VolumeAnalysisItem>>(vad.PriceLevels);
    levels.Sort((a, b) => a.Key.CompareTo(b.Key));
    int n = levels.Count;

    // Total volume and total delta
    double totalVol = 0, totalDelta = 0;
    foreach (var kv in levels)
    {
        // Each property read is guarded separately; a read that throws adds 0 instead of aborting
        // the loop.
        try { totalVol += kv.Value.Volume; } catch { }
        try { totalDelta += kv.Value.Delta; } catch { }
    }

    // Average volume per level, e.g. 8 levels totalling 400 give 50.
    double avgLevelVol = n > 0 ? totalVol / n : 0;

    // Candle delta
    snapshot.SetFpCandleDelta(totalDelta);
    // Below the threshold both divergence flags keep whatever value they had; they are not
    // cleared. Above it, a red candle with positive delta or a green candle with negative delta
    // sets the matching flag.
    if (Math.Abs(totalDelta) >= PreciseDeltaDivMinDelta)
    {
        snapshot.SetFpNegativeCandleDelta(snapshot.GetIsRedCandle() && totalDelta > 0);
        snapshot.SetFpPositiveCandleDelta(snapshot.GetIsGreenCandle() && totalDelta < 0);
    }

    // Strong absorption: volume much higher than neighbors
    if (avgLevelVol > 0)
    {
        // A quarter of the levels, at least one, e.g. 10 levels give 2.
        int topN = Math.Max(1, n / 4);
        double highVol = 0;
        // Takes the largest single-level volume among the lowest-priced levels.
        for (int i = 0; i < topN && i < n; i++)
        {
            try { if (levels[i].Value.Volume > highVol) highVol = levels[i].Value.Volume; } catch { }
        }
        double lowVol = 0;
        // Same for the highest-priced levels.
        for (int i = n - topN; i < n; i++)
        {
            try { if (levels[i].Value.Volume > lowVol) lowVol = levels[i].Value.Volume; } catch { }
        }
        // Bottom comes from the low-price edge and Top from the high-price edge; with an average
        // of 50 and ratio 2.5 a level needs 125.
        snapshot.SetFpStrongAbsorptionBottom(highVol >= avgLevelVol * FootprintAbsorptionRatio);
        snapshot.SetFpStrongAbsorptionTop(lowVol >= avgLevelVol * FootprintAbsorptionRatio);
    }

    // Cumulative delta at edges
    int edges = Math.Min(3, n / 3);
    if (edges >= 1)
    {
        double bottomDelta = 0, topDelta = 0;
        for (int i = 0; i < edges; i++) { try { bottomDelta += levels[i].Value.Delta; } catch { } }
        for (int i = n - edges; i < n; i++) { try { topDelta += levels[i].Value.Delta; } catch { } }
        // A red candle with buyers' net delta at its low edge sets the positive flag, and a green
        // candle with sellers' net delta at its high edge sets the negative flag.
        snapshot.SetFpPositiveCumulativeDelta(snapshot.GetIsRedCandle() && bottomDelta > 0);
        snapshot.SetFpNegativeCumulativeDelta(snapshot.GetIsGreenCandle() && topDelta < 0);
    }

    // Stacked imbalance
    int stackMin = Math.Max(2, FootprintImbalanceStackMin);
    double ratio = Math.Max(PullbackB_VolumeRatio, FootprintImbalanceStackRatio);
    int bullStreak = 0, bullMax = 0;
    int bearStreak = 0, bearMax = 0;
    // Walks prices upward and counts runs of adjacent imbalanced levels, keeping the longest run
    // per side.
    for (int i = 0; i < n; i++)
    {
        double buy = 0, sell = 0;
        try { buy = levels[i].Value.BuyVolume; } catch { }
        try { sell = levels[i].Value.SellVolume; } catch { }
        // Noise gate: skip levels with very low volume to avoid
        // triggering on thin price levels with 1-2 contracts
        double totalLevelVol = buy + sell;
        // Levels with under 5 contracts in total break both runs, so a thin gap splits a stack.
        if (totalLevelVol < 5.0)
        {
            bullStreak = 0;
            bearStreak = 0;
            continue;
        }
        // Requiring the divisor above zero avoids division by zero, so a level with no sell volume
        // never extends the bull run. With ratio 3, buy 30 and sell 10 extends it.
        if (sell > 0 && buy / sell >= ratio) bullStreak++; else bullStreak = 0;
        if (buy > 0 && sell / buy >= ratio) bearStreak++; else bearStreak = 0;
        if (bullStreak > bullMax) bullMax = bullStreak;
        if (bearStreak > bearMax) bearMax = bearStreak;
    }
    snapshot.SetFpBullishStackedImbalance(bullMax >= stackMin);
    snapshot.SetFpBearishStackedImbalance(bearMax >= stackMin);
    // The count stored is the longer run of either side.
    snapshot.SetFpStackedImbalanceBars(Math.Max(bullMax, bearMax));

    // BUY/SELL exhaustion at edges
    if (n >= 3)
    {
        double bottomBuy = 0, bottomAll = 0;
        // Sums SellVolume and Volume over the two lowest levels; the flag needs over 5 contracts
        // with under 5% of them in SellVolume, and the 0.001 keeps the division finite.
        for (int i = 0; i < Math.Min(2, n); i++)
        {
            try { bottomBuy += levels[i].Value.SellVolume; } catch { }
            try { bottomAll += levels[i].Value.Volume; } catch { }
        }
        snapshot.SetFpSellExhaustionBottom(bottomAll > 5.0 && bottomBuy / (bottomAll + 0.001) < 0.05);

        double topBuy = 0, topAll = 0;
        // Mirror for the two highest levels using BuyVolume.
        for (int i = n - Math.Min(2, n); i < n; i++)
        {
            try { topBuy += levels[i].Value.BuyVolume; } catch { }
            try { topAll += levels[i].Value.Volume; } catch { }
        }
        snapshot.SetFpBuyExhaustionTop(topAll > 5.0 && topBuy / (topAll + 0.001) < 0.05);
    }

    // Effort vs result
    double factualBarHeight = (s.ask - s.bid) / tickSize;
    if (avgLevelVol > 0 && factualBarHeight > 0)
    {
        // Top quarter volume
        int topQ = Math.Max(1, n / 4);
        double topQVol = 0;
        // Average volume over the lowest-priced quarter of the levels.
        for (int i = 0; i < topQ && i < n; i++) { try { topQVol += levels[i].Value.Volume; } catch { } }
        double topQAvg = topQVol / topQ;

        int botQ = Math.Max(1, n / 4);
        double botQVol = 0;
        // Average volume over the highest-priced quarter.
        for (int i = n - botQ; i < n; i++) { try { botQVol += levels[i].Value.Volume; } catch { } }
        double botQAvg = botQVol / botQ;

        // Set only when the snapshot has no value yet, so an earlier value is kept. With an
        // average of 50 and multiplier 2 the quarter average must reach 100.
        if (!snapshot.HasFpEffortVsResultBull())
            snapshot.SetFpEffortVsResultBull(topQAvg >= avgLevelVol * PreciseAbsorptionVolumeMultiplier && snapshot.GetIsRedCandle());
        if (!snapshot.HasFpEffortVsResultBear())
            snapshot.SetFpEffortVsResultBear(botQAvg >= avgLevelVol * PreciseAbsorptionVolumeMultiplier && snapshot.GetIsGreenCandle());
    }

    // Fallback CVD trend: only when the candle delta is zero and intra-bar CVD is present.
    if (snapshot.GetFpCandleDelta() == 0 && Math.Abs(snapshot.GetFpIntraBarCVD()) > 0)
    {
        // The intra-bar CVD replaces the trend only when the bar's footprint delta is exactly
        // zero; thresholds match the tape-based CVD block.
        snapshot.SetFpCVDTrendUsdt(snapshot.GetFpIntraBarCVD());
        snapshot.SetFpBullishCVD(snapshot.GetFpIntraBarCVD() >= IntraBarCvdMinDelta);
        snapshot.SetFpBearishCVD(snapshot.GetFpIntraBarCVD() <= -IntraBarCvdMinDelta);
        snapshot.SetFpBullishCVDAligned(snapshot.GetIsRedCandle() && snapshot.GetFpIntraBarCVD() >= IntraBarCvdMinDelta);
        snapshot.SetFpBearishCVDAligned(snapshot.GetIsGreenCandle() && snapshot.GetFpIntraBarCVD() <= -IntraBarCvdMinDelta);
        // These flags compare the snapshot's last price with the snapshot's POC, not with the poc
        // argument.
        snapshot.SetFpCVDPriceDivergenceBull(snapshot.GetHasFpBullishCVD() && snapshot.GetLastPrice() > snapshot.GetPoc());
        snapshot.SetFpCVDPriceDivergenceBear(snapshot.GetHasFpBearishCVD() && snapshot.GetLastPrice() < snapshot.GetPoc());
    }

    // Big trade clusters — fallback only
    if (avgLevelVol > 0 && n >= 3 && snapshot.GetFpBigTradeCount() == 0)
    {
        int bigBull = 0, bigBear = 0, bigTotal = 0;
        // A level is big at three times the average level volume, e.g. average 50 gives 150.
        double bigThreshold = avgLevelVol * 3.0;
        for (int i = 0; i < n; i++)
        {
            double buy = 0, sell = 0, vol = 0;
            try { vol = levels[i].Value.Volume; } catch { }
            try { buy = levels[i].Value.BuyVolume; } catch { }
            try { sell = levels[i].Value.SellVolume; } catch { }
            if (vol < bigThreshold) continue;
            bigTotal++;
            // A level with equal buy and sell volume counts in the total but for neither side.
            if (buy > sell) bigBull++; else if (sell > buy) bigBear++;
        }
        snapshot.SetFpBigTradeCount(bigTotal);
        snapshot.SetFpBigTradeBullishCount(bigBull);
        snapshot.SetFpBigTradeBearishCount(bigBear);
        // Below the minimum count the dominance and alignment flags are left as they were.
        if (bigTotal >= BigTradeMinCount)
        {
            snapshot.SetFpBigTradeDominanceBull(bigBull > bigBear);
            snapshot.SetFpBigTradeDominanceBear(bigBear > bigBull);
            snapshot.SetFpBigTradeAlignedBull(snapshot.GetHasFpBigTradeDominanceBull() && snapshot.GetLastPrice() > snapshot.GetPoc());
            snapshot.SetFpBigTradeAlignedBear(snapshot.GetHasFpBigTradeDominanceBear() && snapshot.GetLastPrice() < snapshot.GetPoc());
        }
    }
}

/// Live footprint approximation from the tick tape and book snapshots.
/// This is NOT a full native footprint.
private void ComputeLiveMicroFeatures(TradeFeatureSnapshot snapshot, IndicatorState s)
{
    // Nothing is computed until the micro runtime exists and its subscriptions are ready.
    if (MicroRuntime == null || !MicroSubscriptionsReady)
        return;

    // Every tape window below is measured back from the wall clock, not from the bar's time.
    DateTime now = DateTime.UtcNow;
    double tickSize = snapshot.GetTickSize();
    if (tickSize <= 0) return;

    // ---- 1. Cluster detection from tape ----
    var clusterWindow = GetTapeWindow(now, IcebergDetectionWindowSec);
    // In this method each tape entry's Value is used as the price, its Price is summed as volume,
    // and its Count gives direction and weights the delta.
    if (clusterWindow.Count >= IcebergDetectionMinFills)
    {
        // Group by price level (within 1 tick)
        var priceGroups = new Dictionary<long, (int Count, double Vol, int NetDir)>();
        foreach (var t in clusterWindow)
        {
            // Price in whole ticks, e.g. 100.25 with tick 0.25 gives key 401.
            long key = (long)Math.Round(t.Value / tickSize);
            if (!priceGroups.ContainsKey(key))
                priceGroups[key] = (0, 0, 0);
            var g = priceGroups[key];
            // Accumulates, per tick key, the number of entries, the summed Price and the summed
            // Count.
            priceGroups[key] = (g.Count + 1, g.Vol + t.Price, g.NetDir + t.Count);
        }

        // Find price levels with cluster attributes
        foreach (var kv in priceGroups)
        {
            // A group needs both enough entries and enough volume.
            if (kv.Value.Count >= IcebergDetectionMinFills &&
                kv.Value.Vol >= IcebergDetectionMinVolume)
            {
                // A net-negative group on a red candle, or a net-positive group on a green one,
                // only sets flags to true and never clears them.
                if (kv.Value.NetDir < 0 && snapshot.GetIsRedCandle())
                    snapshot.SetFpBuyAbsorptionMax(true);
                if (kv.Value.NetDir > 0 && snapshot.GetIsGreenCandle())
                    snapshot.SetFpSellAbsorptionMax(true);
            }
        }
    }

    // ---- 2. Stop-run detection: volume spike + book depletion ----
    var spikeWindow = GetTapeWindow(now, 3); // 3s recent window
    // Volume and signed delta over the last 3 seconds; the delta weights each entry's Price by its
    // Count.
    double recentVol = 0;
    double recentDelta = 0;
    foreach (var t in spikeWindow) { recentVol += t.Price; recentDelta += t.Count * t.Price; }

    var wider = GetTapeWindow(now, 10);
    double widerVol = 0;
    foreach (var t in wider) widerVol += t.Price;
    // The 10-second volume, divided by ModeTransitionDelta and multiplied by 3, is the baseline
    // for the 3-second volume; an empty wider window gives 0 and skips the spike check.
    double avgVol = wider.Count > 0 ? widerVol / ModeTransitionDelta * 3.0 : 0;

    // E.g. baseline 100 and multiplier 2 need at least 200 in the last 3 seconds.
    if (avgVol > 0 && recentVol >= avgVol * StopRunVolumeMultiplier)
    {
        // Volume spike — check book depletion
        var nowBook = GetLatestBookSnapshot(now, 2);
        // Book snapshots are looked up near now and near three seconds earlier; both must exist.
        var priorBook = GetLatestBookSnapshot(now.AddSeconds(-3), 3);

        if (nowBook != null && priorBook != null)
        {
            // Sell flow with a positive prior Median compares the book's Median values.
            if (recentDelta < 0 && priorBook.Median > 0)
            {
                // Fraction of the prior value gone, e.g. 200 falling to 120 gives 0.4, which
                // passes 0.3.
                double askDepletion = (priorBook.Median - nowBook.Median) / priorBook.Median;
                if (askDepletion >= StopRunBookDepletionPct)
                {
                    // Exactly one of the two flags ends true: the max flag on a red candle, the
                    // bottom flag otherwise.
                    snapshot.SetSellAbsorptionMax(snapshot.GetIsRedCandle());
                    snapshot.SetFpSellAbsorptionBottom(!snapshot.GetIsRedCandle());
                }
            }

            // Buy flow uses the book's Typical value in the same way.
            if (recentDelta > 0 && priorBook.Typical > 0)
            {
                double bidDepletion = (priorBook.Typical - nowBook.Typical) / priorBook.Typical;
                if (bidDepletion >= StopRunBookDepletionPct)
                {
                    snapshot.SetFpBuyAbsorptionTop(snapshot.GetIsGreenCandle());
                    snapshot.SetBuyAbsorptionMax(!snapshot.GetIsGreenCandle());
                }
            }
        }
    }

    // ---- 3. Live delta from order book imbalance ----
    if (snapshot.GetFpOrderBookImbalance() != 0)
    {
        // A zero imbalance leaves the live delta and both flags untouched; with threshold 30, an
        // imbalance of 30 sets the bull flag.
        snapshot.SetFpLiveDelta(snapshot.GetFpOrderBookImbalance());
        snapshot.SetHasNegativeDivergenceBull(snapshot.GetFpOrderBookImbalance() >= OrderBookImbalanceThreshold);
        snapshot.SetHasPositiveDivergenceBear(snapshot.GetFpOrderBookImbalance() <= -OrderBookImbalanceThreshold);
    }

    // ---- 4. Absorption approximation: volume concentrated at one level with tiny price movement ----
    if (clusterWindow.Count >= 3)
    {
        double minPrice = double.MaxValue;
        double maxPrice = double.MinValue;
        // Tracks the price span and the summed Price per tick key in one pass.
        var priceVolMap = new Dictionary<long, double>();
        foreach (var t in clusterWindow)
        {
            if (t.Value < minPrice) minPrice = t.Value;
            if (t.Value > maxPrice) maxPrice = t.Value;
            long key = (long)Math.Round(t.Value / tickSize);
            if (!priceVolMap.ContainsKey(key)) priceVolMap[key] = 0;
            priceVolMap[key] += t.Price;
        }

        double priceSpan = maxPrice - minPrice;
        // E.g. a 0.5 span with tick 0.25 is 2 ticks, within the default 2; the 3-second volume
        // must also be positive.
        if (priceSpan / tickSize <= PreciseAbsorptionMaxMoveTicks && recentVol > 0)
        {
            double maxLevelVol = 0;
            foreach (var kv in priceVolMap)
                if (kv.Value > maxLevelVol) maxLevelVol = kv.Value;
            // Average volume per tick key that had any entries.
            double avgLevelVol = priceVolMap.Count > 0 ? priceVolMap.Values.Sum() / priceVolMap.Count : 0;
            if (avgLevelVol > 0 && maxLevelVol >= avgLevelVol * PreciseAbsorptionVolumeMultiplier)
            {
                // Only sets these flags to true, on top of any value from the bar footprint.
                if (snapshot.GetIsRedCandle()) snapshot.SetFpEffortVsResultBull(true);
                if (snapshot.GetIsGreenCandle()) snapshot.SetFpEffortVsResultBear(true);
            }
        }
    }

    // ---- 5. Precise delta divergence ----
    if (spikeWindow.Count >= 3 && Math.Abs(recentDelta) >= PreciseDeltaDivMinDelta)
    {
        if (!snapshot.GetFpNegativeCandleDelta() && snapshot.GetIsRedCandle() && recentDelta > 0)
            snapshot.SetFpNegativeCandleDelta(true);
        if (!snapshot.GetFpPositiveCandleDelta() && snapshot.GetIsGreenCandle() && recentDelta < 0)
            snapshot.SetFpPositiveCandleDelta(true);
    }

    // ---- 6. Big trade clusters from tape ----
    var bigWindow = GetTapeWindow(now, BigTradeWindowSec);
    // Every valid entry in the window counts as a big trade, and the sign of Count picks the side.
    int bigBull = 0, bigBear = 0, bigTotal = 0;
    foreach (var t in bigWindow)
    {
        if (!t.IsValid) continue;
        bigTotal++;
        if (t.Count > 0) bigBull++; else if (t.Count < 0) bigBear++;
    }

    // Counts are overwritten on each call, which also makes the footprint fallback skip its own
    // big-trade counting when it runs afterwards.
    snapshot.SetFpBigTradeCount(bigTotal);
    snapshot.SetFpBigTradeBullishCount(bigBull);
    snapshot.SetFpBigTradeBearishCount(bigBear);
    if (bigTotal >= BigTradeMinCount)
    {
        snapshot.SetFpBigTradeDominanceBull(bigBull > bigBear);
        snapshot.SetFpBigTradeDominanceBear(bigBear > bigBull);
        snapshot.SetFpBigTradeAlignedBull(snapshot.GetHasFpBigTradeDominanceBull() &&
                                           snapshot.GetLastPrice() > snapshot.GetPoc());
        snapshot.SetFpBigTradeAlignedBear(snapshot.GetHasFpBigTradeDominanceBear() &&
                                           snapshot.GetLastPrice() < snapshot.GetPoc());
    }

    // ---- 7. Net delta over the current bar window from the tape ----
    int barSeconds = 900; // M15 bar window
    // Net signed volume over the last 900 seconds.
    var barWindow = GetTapeWindow(now, barSeconds);
    double netDelta = 0;
    foreach (var t in barWindow)
        netDelta += t.Count * t.Price;

    // These CVD fields are overwritten on every call, including values set by the intra-bar
    // fallback.
    snapshot.SetFpCVDTrendUsdt(netDelta);
    snapshot.SetFpBullishCVD(netDelta >= IntraBarCvdMinDelta);
    snapshot.SetFpBearishCVD(netDelta <= -IntraBarCvdMinDelta);
    snapshot.SetFpBullishCVDAligned(snapshot.GetIsRedCandle() && netDelta >= IntraBarCvdMinDelta);
    snapshot.SetFpBearishCVDAligned(snapshot.GetIsGreenCandle() && netDelta <= -IntraBarCvdMinDelta);
    snapshot.SetFpCVDPriceDivergenceBull(snapshot.GetHasFpBullishCVD() && snapshot.GetLastPrice() > snapshot.GetPoc());
    snapshot.SetFpCVDPriceDivergenceBear(snapshot.GetHasFpBearishCVD() && snapshot.GetLastPrice() < snapshot.GetPoc());

    // ---- 8. Connected window and big-trade zones ----
    // Layer 1: connected window — directional flow per one-minute bucket
    int connectedWindowMin = SubBarMomentumWindowMin * MicroLogHeartbeatIntervalSec;
    // The window length passed is SubBarMomentumWindowMin times MicroLogHeartbeatIntervalSec; at
    // least 10 entries are needed.
    var connectedWindow = GetTapeWindow(now, connectedWindowMin);
    if (connectedWindow.Count >= 10)
    {
        // Accumulate delta into one-minute buckets (index 0=oldest)
        int numBuckets = SubBarMomentumWindowMin;
        // One slot per minute, slot 0 the oldest.
        double[] bucketDelta = new double[numBuckets];
        foreach (var t in connectedWindow)
        {
            double ageSec = (now - t.Time).TotalSeconds;
            // With a 300-second window, an entry 290 seconds old lands in slot 0 and one 10
            // seconds old in slot 4; out-of-range slots are clamped to the ends.
            int bucket = (int)((connectedWindowMin - ageSec) / 60.0);
            if (bucket < 0) bucket = 0;
            if (bucket >= numBuckets) bucket = numBuckets - 1;
            bucketDelta[bucket] += t.Count * t.Price;
        }

        // Store read count
        snapshot.SetFpConnectedWindowMinutes(numBuckets);

        // Split into an older part and the newest slot
        int newestSlot = Math.Min(3, Math.Max(1, numBuckets / 2));
        // The newest slots number half the buckets, from 1 to 3: 5 buckets give 2 new and 3 older.
        // With 1 bucket the older part is empty, so neither improving flag can be set.
        int oldestEnd = numBuckets - newestSlot;
        double recentInterval = 0, olderInterval = 0;
        for (int i = 0; i < oldestEnd; i++) olderInterval += bucketDelta[i];
        for (int i = oldestEnd; i < numBuckets; i++) recentInterval += bucketDelta[i];

        // The improving flags need the sign of the delta to flip between the older part and the
        // newest part.
        snapshot.SetFpVpImprovingDown(recentInterval < 0 && olderInterval > 0);
        snapshot.SetFpVpImprovingUp(recentInterval > 0 && olderInterval < 0);

        // Gradient quality: in how many buckets is one side stronger?
        int bullWins = 0, bearWins = 0;
        for (int i = 0; i < numBuckets; i++)
        {
            if (bucketDelta[i] > 0) bullWins++; else if (bucketDelta[i] < 0) bearWins++;
        }
        // 80% of the buckets rounded up, e.g. 5 buckets need 4 wins for one side.
        int gradientStrength = (int)Math.Ceiling(numBuckets * 0.8);
        snapshot.SetFpConnectedBullDominance(bullWins >= gradientStrength);
        snapshot.SetFpConnectedBearDominance(bearWins >= gradientStrength);
    }

    // Layer 2: BigTrade zone accumulation (15-min window)
    // Track BIG buy/sell zones across price — volume, count, dominance, alignment.
    var bigZoneWindow = GetTapeWindow(now, 900);
    // Needs at least 5 entries in the last 900 seconds.
    if (bigZoneWindow.Count >= 5)
    {
        double tickSz = snapshot.GetTickSize();
        if (tickSz <= 0) tickSz = 0.01;

        double timeIntervalSec = BigTradeZoneTimeIntervalSec;
        int maxZoneHeight = (int)BigTradeZoneMaxZoneHeightTicks;
        double zMinVol = BigTradeZoneMinVolume;
        double zMinTradeVol = BigTradeZoneMinTradeVolume;
        double zMaxTradeVol = BigTradeZoneMaxTradeVolume;
        // The percentage becomes a fraction, e.g. 60 becomes 0.6.
        double deltaFilterPct = BigTradeZoneDeltaFilterPct / 100.0;

        int zoneCount = 0;
        bool hasBullZone = false, hasBearZone = false;
        bool anyZoneNearHvn = false;
        bool anyZoneNearLvn = false;
        bool anyZoneAligned = false; // zone direction == price direction
        bool anyZoneContrary = false; // zone direction == contrary to price

        // Consumed only stops an entry from starting a new zone; the inner scan does not check it.
        bool[] consumed = new bool[bigZoneWindow.Count];
        for (int i = 0; i < bigZoneWindow.Count; i++)
        {
            if (consumed[i]) continue;
            var start = bigZoneWindow[i];

            // Filter: starting BIG trade must be within volume range
            if (start.Price < zMinTradeVol || start.Price > zMaxTradeVol) continue;

            double bullVol = 0, bearVol = 0;
            double zMinPrice = start.Value, zMaxPrice = start.Value;
            var zoneIndices = new List<int>();

            // The scan runs forward from the start entry, and its break assumes the entries are in
            // ascending time order.
            for (int j = i; j < bigZoneWindow.Count; j++)
            {
                var t = bigZoneWindow[j];
                if ((t.Time - start.Time).TotalSeconds > timeIntervalSec) break;
                if ((t.Time - start.Time).TotalSeconds < 0) continue;

                // Filter: each trade within volume range
                if (t.Price < zMinTradeVol || t.Price > zMaxTradeVol) continue;

                // Price range check
                double newMin = Math.Min(zMinPrice, t.Value);
                double newMax = Math.Max(zMaxPrice, t.Value);
                // Height if this entry joined, e.g. 100.00 to 100.50 with tick 0.25 is 2 ticks; an
                // entry that would exceed the maximum is skipped while the scan goes on.
                double rangeTicks = (newMax - newMin) / tickSz;
                if (rangeTicks > maxZoneHeight) continue;

                zMinPrice = newMin;
                zMaxPrice = newMax;
                zoneIndices.Add(j);

                // Entries with Count zero join the zone but add to neither side.
                if (t.Count > 0) bullVol += t.Price;
                else if (t.Count < 0) bearVol += t.Price;
            }

            double totalVol = bullVol + bearVol;
            // Zones below the minimum total volume are dropped without consuming entries.
            if (totalVol < zMinVol) continue;

            double bullPct = totalVol > 0 ? bullVol / totalVol : 0;
            double bearPct = totalVol > 0 ? bearVol / totalVol : 0;

            // Delta filter: dominant direction must exceed threshold
            bool zoneValid = false;
            // Bull is checked first, so when the threshold is 0.5 or lower and both sides pass,
            // the zone counts as bull. E.g. 70/30 with threshold 0.6 is a bull zone.
            if (bullPct >= deltaFilterPct)
            {
                zoneCount++;
                hasBullZone = true;
                zoneValid = true;
                double zoneMidPrice = (zMinPrice + zMaxPrice) / 2.0;
                // Near-HVN is set by a red candle or by a zone midpoint no more than 5 ticks above
                // VAL.
                if (snapshot.GetIsRedCandle() || zoneMidPrice <= snapshot.GetVal() + 5 * tickSz)
                    anyZoneNearHvn = true;
                // Aligned depends only on last price versus POC, not on the zone's own price.
                if (snapshot.GetLastPrice() > snapshot.GetPoc())
                    anyZoneAligned = true;
            }
            else if (bearPct >= deltaFilterPct)
            {
                zoneCount++;
                hasBearZone = true;
                zoneValid = true;
                double zoneMidPrice = (zMinPrice + zMaxPrice) / 2.0;
                // Near-LVN is set by a green candle or by a zone midpoint no more than 5 ticks
                // below VAH.
                if (snapshot.GetIsGreenCandle() || zoneMidPrice >= snapshot.GetVah() - 5 * tickSz)
                    anyZoneNearLvn = true;
                if (snapshot.GetLastPrice() < snapshot.GetPoc())
                    anyZoneContrary = true;
            }

            // Mark consumed trades only if the zone is valid
            if (zoneValid)
            {
                foreach (int idx in zoneIndices) consumed[idx] = true;
            }
        }

        // With no valid zone, every zone field keeps its earlier value.
        if (zoneCount > 0)
        {
            snapshot.SetFpBigTradeZoneCount(zoneCount);
            snapshot.SetFpBigTradeBullZone(hasBullZone);
            snapshot.SetFpBigTradeBearZone(hasBearZone);
            snapshot.SetFpBigTradeZoneNearHvn(anyZoneNearHvn);
            snapshot.SetFpBigTradeZoneNearLvn(anyZoneNearLvn);
            snapshot.SetFpBigTradeZoneAligned(anyZoneAligned);
            snapshot.SetFpBigTradeZoneContrary(anyZoneContrary);
        }
    }
}


// Pending VAH breakouts per symbol awaiting their retest, and the last VP retest trigger (-1: none).
private readonly Dictionary<string, List<ChannelState>> _vahBreakPending = new Dictionary<string, List<ChannelState>>();
/// <summary>
/// Bar index of the last VP retest trigger; from -1 the cooldown difference is curAbsIdx + 1, e.g.
/// 6 at bar 5.
/// </summary>
private int _vpRetestLastTriggerAbsIdx = -1;
// Confluence zone entries counted so far; the last entered zone midpoint (NaN: none).
private long _klZoneTouchCount;
/// <summary>
/// Zone midpoint of the last counted touch, used so staying inside a zone counts once.
/// </summary>
private double _klLastTouchKey = double.NaN;

/// <summary>
/// Clears pending breakouts for every symbol and resets the cooldown; the confluence touch counters
/// are not reset.
/// </summary>
internal void ResetVpRetestState()
{
    _vahBreakPending.Clear();
    _vpRetestLastTriggerAbsIdx = -1;
}

/// VP-test filter E: true если час бара (UTC) равен 13, 14 или 1.
private bool IsExcludedHourForVpRetest(DateTime tsUtc)
{
    // Returns false whenever the option is off.
    if (!VpRetestExcludeBadHours)
        return false;
    int h = tsUtc.Hour;
    return h == 13 || h == 14 || h == 1;
}

/// VP-test filter F: выключаем четверг.
private bool IsExcludedWeekdayForVpRetest(DateTime tsUtc)
{
    // Returns false whenever the option is off.
    if (!VpRetestExcludeThursday)
        return false;
    return tsUtc.DayOfWeek == DayOfWeek.Thursday;
}

/// <summary>
/// Records a breakout whenever the bar closes above the snapshot's VAH, then drops expired
/// breakouts for the symbol. It needs the option on, a symbol name and positive VAH, VAL and POC.
/// </summary>
internal void UpdateVpRetestPending(string symbol, int absIdx, double barClose, TradeFeatureSnapshot f, double barAtr)
{
    if (!VpRetestEnabled) return;
    if (string.IsNullOrEmpty(symbol)) return;
    if (f == null || f.GetVah() <= 0 || f.GetVal() <= 0 || f.GetPoc() <= 0) return;

    // Creates the symbol's list on first use.
    if (!_vahBreakPending.TryGetValue(symbol, out var list))
    {
        list = new List<ChannelState>();
        _vahBreakPending[symbol] = list;
    }

    // Detect close above VAH (3-layer confirmation step 1).
    if (barClose > f.GetVah())
    {
        // Repeated calls for the same bar add the breakout only once.
        bool dupFound = list.Any(b => b.SetupAbsIdx == absIdx);
        if (!dupFound)
        {
            // The breakout stays open for 5 bars; BreakSideExtreme holds the value-area width,
            // which later sets the targets, and BarClose holds the POC.
            list.Add(new ChannelState
            {
                SetupAbsIdx = absIdx,
                VahLevel = f.GetVah(),
                BoxExpiryAbsIdx = absIdx + 5,
                BreakSideExtreme = f.GetVah() - f.GetVal(),
                BarAtr = barAtr,
                BarClose = f.GetPoc(),
            });
        }
    }

    // Pruning runs on every call, even on bars with no breakout; an entry survives through bar
    // setup+5.
    list.RemoveAll(b => absIdx > b.BoxExpiryAbsIdx);
}

/// <summary>
/// Returns a failed, unevaluated result with a reason at the first filter that blocks, and a
/// passing result with entry, stop and targets when a pending breakout is retested and scores high
/// enough. A breakout that is picked is removed whether it passes or fails.
/// </summary>
internal RuleEvaluation EvaluateVpRetest(TradeFeatureSnapshot f)
{
    var result = new RuleEvaluation();
    result.SetAbsorption(RuleId.None);
    result.SetSnapshot(f);
    result.SetEvaluated(false);
    result.SetPass(false);
    result.SetScore(0.0);
    result.SetStatus(TextResources.lX());

    if (!VpRetestEnabled)
    {
        result.SetReason(TextResources.lx());
        return result;
    }

    // A null snapshot yields -1 and stops with a reason.
    int curAbsIdx = f?.GetSetupBarAbsIdx() ?? -1;
    if (curAbsIdx < 0)
    {
        result.SetReason(TextResources.lY());
        return result;
    }

    // Cooldown
    if (curAbsIdx - _vpRetestLastTriggerAbsIdx < VpRetestCooldownBars)
    {
        // E.g. last trigger at 100 and cooldown 10: bar 105 is blocked with a gap of 5, and bar
        // 110 passes.
        result.SetReason(TextResources.ly() + (curAbsIdx - _vpRetestLastTriggerAbsIdx) + TextResources.fV() + VpRetestCooldownBars + TextResources.eI());
        return result;
    }

    // MTF ATR set — required by retest detection
    if (VpRetestRequireMtf && f.GetMtfM15Atr() <= 0)
    {
        result.SetReason(TextResources.lZ() + f.GetMtfM15Atr().ToString(TextResources.bQ()) + TextResources.lz());
        return result;
    }

    // Session, trend-day, weekday and hour filters.
    if (VpRetestExcludeLunch && f.GetSessionIsLunch())
    {
        result.SetReason(TextResources.MA());
        return result;
    }
    if (VpRetestExcludeTrendDay && f.GetDayIsTrendDay())
    {
        result.SetReason(TextResources.Ma());
        return result;
    }
    // The weekday and hour filters read the entry-window timestamp from the snapshot.
    if (IsExcludedWeekdayForVpRetest(f.GetEntryWindowNy()))
    {
        result.SetReason(TextResources.MB());
        return result;
    }
    if (IsExcludedHourForVpRetest(f.GetEntryWindowNy()))
    {
        result.SetReason(TextResources.Mb() + f.GetEntryWindowNy().Hour + TextResources.MC());
        return result;
    }

    // Pending breakout step 1
    string symbolName = Symbol?.Name ?? string.Empty;
    // The lookup uses the current Symbol name, so breakouts recorded under another key are not
    // seen.
    if (!_vahBreakPending.TryGetValue(symbolName, out var pendingList) || pendingList.Count == 0)
    {
        result.SetReason(TextResources.Mc());
        return result;
    }

    double curClose = f.GetLastPrice();
    double curLow = f.GetBarLow();

    ChannelState picked = null;
    // Takes the first match in insertion order, which is the oldest breakout still open.
    foreach (var p in pendingList)
    {
        if (p.SetupAbsIdx == curAbsIdx) continue;          // L2 strictly after L1
        if (curAbsIdx > p.BoxExpiryAbsIdx) continue;       // box expired
        // A retest needs the bar low at or below the VAH and the close above it.
        bool touchVah = curLow <= p.VahLevel;               // L2: pullback to VAH
        bool reclaim = curClose > p.VahLevel;              // L3: reclaim above VAH
        if (touchVah && reclaim)
        {
            picked = p;
            break;
        }
    }

    if (picked == null)
    {
        result.SetReason(TextResources.MD());
        return result;
    }

    // Uses a tick of 0.01 when there is no Symbol.
    double tickSize = Symbol?.TickSize ?? 0.01;
    double entry = curClose;
    // Stop 1.5 ATR below VAH, targets at one and two value-area widths above entry. E.g. VAH 100,
    // ATR 2, entry 101 and width 4 give a stop of 97 and targets of 105 and 109.
    double sl = picked.VahLevel - 1.5 * picked.BarAtr;
    double tp1 = entry + picked.BreakSideExtreme * 1.0;
    double tp2 = entry + picked.BreakSideExtreme * 2.0;

    // Валидация геометрии
    if (sl >= entry)
    {
        result.SetReason(TextResources.Md());
        // A breakout with bad geometry is discarded so it is not retried on later bars.
        pendingList.Remove(picked);
        return result;
    }

    // E.g. entry 101, stop 97 and tick 0.25 give 16 ticks.
    double stopDistTicks = (entry - sl) / tickSize;
    if (stopDistTicks > MaxStopDistanceTicks)
    {
        result.SetReason(TextResources.ME() + stopDistTicks.ToString(TextResources.cB())
            + TextResources.Me() + MaxStopDistanceTicks + TextResources.Kx());
        pendingList.Remove(picked);
        return result;
    }
    // Fails when the value-area width stored on the breakout is not positive.
    if (tp1 <= entry || tp2 <= tp1)
    {
        result.SetReason(TextResources.MF());
        pendingList.Remove(picked);
        return result;
    }

    // VP-Retest scoring
    double atrTicks = picked.BarAtr / tickSize;
    // Bounce is how far the close sits above VAH, and depth is how far the low went below it, both
    // in ticks.
    double bounceTicks = (curClose - picked.VahLevel) / tickSize;
    double retestDepthTicks = (picked.VahLevel - curLow) / tickSize;
    int barsSinceBreak = curAbsIdx - picked.SetupAbsIdx;
    bool bullAcceptance = f.GetBullAcceptance();
    double score = ComputeVpRetestScore(atrTicks, bounceTicks, retestDepthTicks, barsSinceBreak, bullAcceptance);
    result.SetScore(score);
    // A low score also discards the breakout.
    result.SetPass(score >= VpRetestMinScore);
    if (!result.HasPass())
    {
        result.SetReason(TextResources.Ky() + score.ToString(TextResources.bQ())
            + TextResources.KZ() + VpRetestMinScore);
        pendingList.Remove(picked);
        return result;
    }

    // Marked evaluated only on a full pass.
    result.SetEvaluated(true);
    result.SetReason(TextResources.Mf() + picked.VahLevel.ToString(TextResources.bQ()) + TextResources.MG()
        + bounceTicks.ToString(TextResources.DG()) + TextResources.Mg()
        + score.ToString(TextResources.DG()));
    // The reason above is set before the trade levels, which are filled only on a passing result.
    result.SetEntry(entry);
    result.SetSl(sl);
    result.SetTp1(tp1);
    result.SetTp2(tp2);

    // Drop pending после триггера — повторный триггер только после нового пробоя.
    _vpRetestLastTriggerAbsIdx = curAbsIdx;
    pendingList.Remove(picked);
    return result;
}

/// VP-Retest score, capped at ModeTransitionDelta.
private double ComputeVpRetestScore(
    double atrTicks,
    double bounceTicks,
    double retestDepthTicks,
    int barsSinceBreak,
    bool bullAcceptance)
{
    // The score adds an ATR band, bounce, retest depth, freshness and acceptance. E.g. a 4-tick
    // bounce adds 2, two bars since the break add 2, and acceptance adds 1.5.
    double score = 0.0;

    // ATR filter: 3 за 15..AbsorptionMinAttackVolume ticks, 2 выше, 1.5 за 5..15, иначе 0.5
    if (atrTicks >= 15.0 && atrTicks <= AbsorptionMinAttackVolume) score += 3.0;
    else if (atrTicks > AbsorptionMinAttackVolume) score += 2.0;
    else if (atrTicks >= 5.0) score += 1.5;
    else score += 0.5;

    // +3 bounce: ≥5 ticks = идеал, ≥3 хорошо, ≥1 принято
    if (bounceTicks >= 5.0) score += 3.0;
    else if (bounceTicks >= 3.0) score += 2.0;
    else if (bounceTicks >= 1.0) score += 1.0;

    // +2 retest depth: 3..ModeTransitionDelta ticks идеал, ≤15 приемлемо, иначе 0.5
    if (retestDepthTicks >= 3.0 && retestDepthTicks <= ModeTransitionDelta) score += 2.0;
    else if (retestDepthTicks <= 15.0) score += 1.5;
    else if (retestDepthTicks < 3.0) score += 0.5;
    else score += 0.5; // глубокий — возможен разворот

    // +2 свежесть: ≤2 бара; 3 — принято; дальше — слабый edge
    if (barsSinceBreak <= 2) score += 2.0;
    else if (barsSinceBreak <= 3) score += 1.0;
    else score += 0.5;

    // +1.5 Bull Acceptance
    if (bullAcceptance) score += 1.5;

    // The result never exceeds ModeTransitionDelta.
    return Math.Min(ModeTransitionDelta, score);
}
    /// <summary>Number of confluence zones.</summary>
    public int ConfluenceZoneCount
    {
        // Reads under the same lock that guards the zone list.
        get { lock (_klZoneLock) return _klZones.Count; }
    }

    internal List<AlertTemplate> GetConfluenceZonesSnapshot()
    {
        lock (_klZoneLock)
        {
            // Returns a new list, so callers can enumerate it while _klZones changes under the
            // lock.
            return new List<AlertTemplate>(_klZones);
        }
    }

    /// <summary>Count of price-entries into a high-score zone (≥ ConfluenceZoneAlertMinScore).</summary>
    public long ConfluenceZoneTouchCount
    {
        // Read under the lock so it matches increments made in EvaluateConfluenceZoneTouch.
        get { lock (_klZoneLock) return _klZoneTouchCount; }
    }

    /// <summary>
    /// Counts a touch when the price enters a zone whose score is high enough; it counts once per
    /// stay and again after the price leaves every qualifying zone.
    /// </summary>
    internal void EvaluateConfluenceZoneTouch(double price)
    {
        // Values are clamped to 0..1, so 0.7 stays 0.7.
        double minScore = ConfluenceClamp01(ConfluenceZoneAlertMinScore);
        lock (_klZoneLock)
        {
            // The first qualifying zone in list order decides the outcome.
            foreach (var z in _klZones)
            {
                // Right is compared as the zone's score.
                if (z.Right < minScore) continue;
                // The price must lie between Top and Left, inclusive.
                if (price < z.Top || price > z.Left) continue;
                // A midpoint rounded to 4 decimals identifies the zone between calls.
                double midKey = Math.Round((z.Left + z.Top) * 0.5, 4);
                // The same zone as the last touch returns without counting, so staying inside
                // counts once.
                if (!double.IsNaN(_klLastTouchKey) && Math.Abs(midKey - _klLastTouchKey) < 1e-6) return;
                _klLastTouchKey = midKey;
                _klZoneTouchCount++;
                _klLastTouchZoneScore = z.Right;
                _klLastTouchZoneTags = z.Format;
                return;
            }
            // When no qualifying zone holds the price, the key is reset, so re-entering the same
            // zone counts again. E.g. in, out, in gives two touches.
            _klLastTouchKey = double.NaN;
        }
    }
    }
}
