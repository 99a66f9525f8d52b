/*
 * Turns the current bar's volume-analysis price levels and a filled trade feature snapshot into
 * extra signals, and writes them back onto that snapshot. A static bias routine shifts
 * snapshot.RawBias by fixed amounts, driven by trap, imbalance and skew flags, then clamps it to
 * [-1, 1]. Three scans fetch the same price-level data, sort it by price and set zone, rejection
 * and ladder flags. Small rolling queues keep closes, tail samples and per-bar deltas, keyed by
 * absolute bar index so repeated calls within one bar append only once. Each Update method must
 * run before the reader that uses its queue.
 */
using System;
using System.Collections.Generic;
using TradingPlatform.BusinessLayer;
using App.Planning;
using Contracts;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Rolling window of up to 20 closes feeding the Bollinger width; it holds one entry per
        /// distinct absolute bar index.
        /// </summary>
        private readonly Queue<double> _bbCloseHistory = new();
        /// <summary>
        /// -1 means no bar recorded yet, so the first call always appends.
        /// </summary>
        private int _bbLastUpdatedAbsIndex = -1;
        /// <summary>
        /// Last three bars of near-VAL and near-VAH strong-rejection flags, read by CountTail.
        /// </summary>
        private readonly Queue<BoolPair> _tailSamples = new();
        private int _tailLastUpdatedAbsIndex = -1;
        /// <summary>
        /// Per-bar deltas whose length is the session CVD lookback, with a floor of 3.
        /// </summary>
        private readonly Queue<double> _cvdBarHistory = new();
        private int _cvdLastUpdatedAbsIndex = -1;
        /// <summary>
        /// Truncated to int when used, and raised to 3 if lower.
        /// </summary>
        [InputParameter("Session CVD lookback bars", 320, 3.0, 20.0, 1.0, 0)] public double SessionCvdLookbackBars = 5.0;
        [InputParameter("Big trade ladder minimum progressive steps", 395, 2.0, 10.0, 1.0, 0)] public int BigTradeLadderMinSteps = 3;
        /// <summary>
        /// Compared with the zone's summed buy plus sell volume.
        /// </summary>
        [InputParameter("Big Trade Zone: min total volume for zone", 419, 1.0, 500.0, 1, 0)] public double BigTradeZoneMinVolume = 50.0;
        /// <summary>
        /// Compared against the number of price levels in a window, not its tick span.
        /// </summary>
        [InputParameter("Big Trade Zone: min zone height ticks", 423, 1.0, 20.0, 1, 0)] public double BigTradeZoneMinZoneHeightTicks = 2.0;
        [InputParameter("Big Trade Zone: max zone height ticks", 424, 1.0, 50.0, 1, 0)] public double BigTradeZoneMaxZoneHeightTicks = 8.0;
        /// <summary>
        /// Divided by 100, so 70 means one side must make up at least 70% of the zone volume.
        /// </summary>
        [InputParameter("Big Trade Zone: delta filter percentage (one side must be this %+)", 425, 50.0, 100.0, 1, 0)] public double BigTradeZoneDeltaFilterPct = 70.0;
        /// <summary>
        /// Adjusts RawBias in place with additive nudges and VPocConfidence shrinkage, then clamps
        /// it to [-1, 1]. A zero bias returns early, before the clamp.
        /// </summary>
        private static void EnhanceLvnBreakthroughBias(TradeFeatureSnapshot snapshot, IndicatorState s, double poc, double vah, double val)
        {
            double rawBias = snapshot.RawBias;
            if (rawBias == 0.0) return;
            // By De Morgan this is true when AttackVolume >= 0, TrapTrafficDirection > 0,
            // GravityTrapType > 0 or TrapHistoryScore > 0. For example, an AttackVolume of 0 alone
            // selects this branch.
            bool isHistory = !(!(snapshot.AttackVolume >= 0.0) && snapshot.TrapTrafficDirection <= 0 && snapshot.GravityTrapType <= 0) || snapshot.TrapHistoryScore > 0.0;
            if (isHistory)
            {
                switch (snapshot.TrapTrafficDirection)
                {
                    case 5: rawBias -= 0.22; break;
                    case 4: rawBias -= 0.14; break;
                    case 3: rawBias -= BocpdDualScaleBoost; break;
                }
                switch (snapshot.TrapDwellType)
                {
                    case 3: rawBias -= 0.12 * snapshot.TrapDwellConfidence; break;
                    case 1: rawBias -= BocpdDualScaleBoost * snapshot.TrapDwellConfidence; break;
                    case 2: rawBias -= 0.02 * snapshot.TrapDwellConfidence; break;
                }
                double atkVal = snapshot.AttackVolume;
                // Larger positive attack volume lowers the bias more, and very small attack volume
                // raises it. Zero gets its own nudge. A negative value, reachable only through
                // another history condition, changes nothing.
                if (atkVal > 0.0)
                {
                    if (atkVal >= AbsorptionMinAttackVolume) rawBias -= 0.16;
                    else if (atkVal >= 20.0) rawBias -= DomFlowTFloor;
                    else if (atkVal >= 5.0) rawBias -= 0.02;
                    else rawBias += BocpdDualScaleBoost;
                }
                else if (atkVal == 0.0) rawBias += BocpdDefaultHazardRateFast;
                switch (snapshot.GravityTrapType)
                {
                    case 4: rawBias -= 0.18; break;
                    case 3: rawBias -= 0.12; break;
                    case 2: rawBias -= BocpdDualScaleBoost; break;
                    case 1: rawBias -= 0.02; break;
                }
                if (snapshot.GravityTrapCvdAbsorption) rawBias -= 0.1;
                if (snapshot.PassiveTrapAggressiveHit) rawBias += 0.12;
                double trendStrength = snapshot.TrendStrengthScore;
                double mtfConf;
                // The sign of trend strength is ignored. At 0.4 it subtracts min(0.12, 0.08) =
                // 0.08, and from 0.6 upward the cut is capped at 0.12.
                if (Math.Abs(trendStrength) > 0.05)
                {
                    mtfConf = Math.Min(0.12, Math.Abs(trendStrength) * 0.2);
                    rawBias = rawBias - mtfConf;
                }
                double imbRatio = snapshot.ImbalanceRatio;
                if (imbRatio > 0.1) rawBias -= DomFlowTFloor;
                else if (imbRatio < -0.2) rawBias += 0.1;
                else if (imbRatio < -0.1) rawBias += BocpdDefaultHazardRateFast;
                double imbLevels = snapshot.ImbalanceLevels;
                // Level counts strictly between 0.7 and 2 fall through every tier and leave the
                // bias unchanged.
                if (imbLevels > 0)
                {
                    if (imbLevels >= 3) rawBias += 0.1;
                    else if (imbLevels >= 2) rawBias += BocpdDefaultHazardRateFast;
                    else if (imbLevels <= 0.3) rawBias -= 0.12;
                    else if (imbLevels <= 0.7) rawBias -= BocpdDualScaleBoost;
                }
                double conf = snapshot.VPocConfidence;
                // Shrinks the bias toward zero instead of shifting it. Confidence 4 gives scale
                // 0.1, so the bias is multiplied by 0.9, and from 8 up the scale caps at 0.5.
                if (conf >= 4.0)
                {
                    double scale = Math.Min(0.5, (conf - 3.0) * 0.1);
                    rawBias = rawBias * (1.0 - scale);
                }
            }
            // These trap nudges apply whichever branch was taken above.
            if (snapshot.VolumeTrapShortLocal || snapshot.VolumeTrapShortMid) rawBias += BocpdDefaultHazardRateFast;
            if (snapshot.VolumeTrapLongLocal || snapshot.VolumeTrapLongMid) rawBias += BocpdDefaultHazardRateFast;
            if (snapshot.WhaleTrapLongFar || snapshot.WhaleTrapLongMid) rawBias -= 0.1;
            if (snapshot.WhaleTrapShortFar || snapshot.WhaleTrapShortMid) rawBias += 0.03;
            if (snapshot.OceanTrapLongLocal || snapshot.OceanTrapLongMid) rawBias += 0.03;
            if (snapshot.OceanTrapShortLocal || snapshot.OceanTrapShortMid) rawBias += 0.03;
            if (!isHistory)
            {
                if (snapshot.AlphaShortSkew || snapshot.AlphaLongSkew) rawBias -= 0.1;
                // Counts how many of the alpha, delta and sigma skew families fired. Alpha skew is
                // also penalised on its own line above, so it counts toward both cuts.
                int alphaTotal = 0;
                if (snapshot.AlphaShortSkew || snapshot.AlphaLongSkew) alphaTotal++;
                if (snapshot.DeltaShortSkew || snapshot.DeltaLongSkew) alphaTotal++;
                if (snapshot.SigmaShortSkew || snapshot.SigmaLongSkew) alphaTotal++;
                if (alphaTotal >= 3) rawBias -= 0.12;
                else if (alphaTotal >= 2) rawBias -= BocpdDualScaleBoost;
                if (snapshot.BacktestCvdCoreFullCover) rawBias -= BocpdDualScaleBoost;
                if (snapshot.VolTargetLowerCover || snapshot.VolTargetLowerFullCover) rawBias -= BocpdDefaultHazardRateFast;
                if (snapshot.CvdQualMarketOriented || snapshot.CvdQualStrictMarketOriented)
                {
                    double qualConf = Math.Min(1.0, Math.Abs(snapshot.CvdQualGlobalReversal));
                    rawBias -= DomFlowTFloor * qualConf;
                }
                if (snapshot.VPocConfidence >= 4.0)
                {
                    double scale = Math.Min(0.5, (snapshot.VPocConfidence - 3.0) * 0.1);
                    rawBias = rawBias * (1.0 - scale);
                }
            }
            if (snapshot.AbsorptionShortJack) rawBias -= DomFlowTFloor;
            if (snapshot.AbsorptionLongJack) rawBias -= BocpdDualScaleBoost;
            // The clamp keeps the result in [-1, 1] however many nudges stacked up.
            snapshot.RawBias = Math.Max(-1.0, Math.Min(1.0, rawBias));
        }
        /// <summary>
        /// For each sorted price level as a start, it sums buy and sell volume over every level up
        /// to the max height above it. A window that has enough levels and volume and is dominated
        /// by one side counts as a zone. Windows overlap, so one cluster can add several
        /// detections.
        /// </summary>
        private void ComputeBigTradeZonesBacktest(TradeFeatureSnapshot snapshot, IndicatorState s, double tickSize)
        {
            if (tickSize <= 0.0) return;
            try
            {
                VolumeAnalysisData bgBacktest = null;
                try { bgBacktest = GetVolumeAnalysisData(0); } catch { }
                // Fewer than two levels, or missing data, returns without writing, so the snapshot
                // keeps its earlier zone values.
                if (bgBacktest == null || bgBacktest.PriceLevels == null || bgBacktest.PriceLevels.Count < 2) return;
                List<KeyValuePair<double, VolumeAnalysisItem>> bgSorted = new List<KeyValuePair<double, VolumeAnalysisItem>>(bgBacktest.PriceLevels);
                // Sorting by price ascending lets the inner loop stop at the first level beyond
                // the height limit.
                bgSorted.Sort((a, b) => a.Key.CompareTo(b.Key));
                int bgTotal = bgSorted.Count;
                int bgMaxH = (int)BigTradeZoneMaxZoneHeightTicks;
                int bgMinH = (int)BigTradeZoneMinZoneHeightTicks;
                double bgMinVol = BigTradeZoneMinVolume;
                double bgDeltaPct = BigTradeZoneDeltaFilterPct / 100.0;
                int bgDetected = 0;
                bool bgBullDetected = false, bgBearDetected = false;
                bool bgBullConfirmed = false, bgBearConfirmed = false;
                bool bgNearVal = false, bgNearVah = false;
                for (int bgStart = 0; bgStart < bgTotal; bgStart++)
                {
                    double bgStartPrice = bgSorted[bgStart].Key;
                    double bgSumBuy = 0, bgSumSell = 0;
                    double bgZoneVol = 0;
                    int bgTicks = 0;
                    for (int bgEnd = bgStart; bgEnd < bgTotal; bgEnd++)
                    {
                        // Distance in ticks from the start level. With tickSize 0.25 and a max of
                        // 8, levels up to 2.0 above the start are included.
                        double bgPriceDiff = (bgSorted[bgEnd].Key - bgStartPrice) / tickSize;
                        if (bgPriceDiff > bgMaxH) break;
                        VolumeAnalysisItem bgItem = bgSorted[bgEnd].Value;
                        double bgLevelBuy = 0, bgLevelSell = 0;
                        // A level whose volume read throws counts as zero but still adds to
                        // bgTicks.
                        try { bgLevelBuy = bgItem.BuyVolume; } catch { }
                        try { bgLevelSell = bgItem.SellVolume; } catch { }
                        bgSumBuy += bgLevelBuy;
                        bgSumSell += bgLevelSell;
                        bgZoneVol += bgLevelBuy + bgLevelSell;
                        bgTicks++;
                    }
                    if (bgTicks < bgMinH) continue;
                    if (bgZoneVol < bgMinVol) continue;
                    double bgBuyRatio = bgZoneVol > 0 ? bgSumBuy / bgZoneVol : 0;
                    double bgSellRatio = bgZoneVol > 0 ? bgSumSell / bgZoneVol : 0;
                    // Buy takes precedence over sell. For example, buy 40 and sell 10 give 0.8,
                    // which is at least 0.7, so the zone is bullish.
                    if (bgBuyRatio >= bgDeltaPct)
                    {
                        bgDetected++;
                        bgBullDetected = true;
                        // The midpoint is derived from the level count times half a tick, not from
                        // the highest included price.
                        double bgZoneMid = bgStartPrice + bgTicks * tickSize / 2.0;
                        // The near-VAL flag is set whenever HasSessions is true, or when the
                        // midpoint is at most five ticks above SessionValby.
                        if (snapshot.HasSessions || bgZoneMid <= snapshot.SessionValby + 5.0 * tickSize) bgNearVal = true;
                        if (snapshot.Close > snapshot.SessionMid) bgBullConfirmed = true;
                    }
                    else if (bgSellRatio >= bgDeltaPct)
                    {
                        bgDetected++;
                        bgBearDetected = true;
                        double bgZoneMid = bgStartPrice + bgTicks * tickSize / 2.0;
                        if (snapshot.HasUpperSession || bgZoneMid >= snapshot.SessionValtop - 5.0 * tickSize) bgNearVah = true;
                        if (snapshot.Close < snapshot.SessionMid) bgBearConfirmed = true;
                    }
                }
                // These fields are written only after the scan completes. Any exception is
                // swallowed by the outer catch and leaves the earlier values.
                snapshot.BigTradeZonesDetected = bgDetected;
                snapshot.BigTradeZoneBullDetected = bgBullDetected;
                snapshot.BigTradeZoneBullNearVal = bgNearVal;
                snapshot.BigTradeZoneBullConfirmed = bgBullConfirmed;
                snapshot.BigTradeZoneBearDetected = bgBearDetected;
                snapshot.BigTradeZoneBearNearVah = bgNearVah;
                snapshot.BigTradeZoneBearConfirmed = bgBearConfirmed;
            }
            catch { }
        }
        /// <summary>
        /// Flags levels whose volume is at least twice the mean level volume, then looks in the
        /// lowest and highest quarter of the sorted levels. Heavy low-price volume with a strong
        /// close suggests bullish rejection, and heavy high-price volume with a weak close suggests
        /// bearish rejection.
        /// </summary>
        private void ComputeBigTradeLevelRejection(TradeFeatureSnapshot snapshot, IndicatorState s, double tickSize)
        {
            if (tickSize <= 0.0) return;
            try
            {
                VolumeAnalysisData brBook = null;
                try { brBook = GetVolumeAnalysisData(0); } catch { }
                // Needs at least three levels, and a zero-volume book returns before any flag is
                // set.
                if (brBook == null || brBook.PriceLevels == null || brBook.PriceLevels.Count < 3) return;
                List<KeyValuePair<double, VolumeAnalysisItem>> brSorted = new List<KeyValuePair<double, VolumeAnalysisItem>>(brBook.PriceLevels);
                brSorted.Sort((a, b) => a.Key.CompareTo(b.Key));
                int brTotal = brSorted.Count;
                double brSum = 0;
                for (int brLvl = 0; brLvl < brTotal; brLvl++)
                {
                    try { brSum += brSorted[brLvl].Value.Volume; } catch { }
                }
                double brMean = brTotal > 0 ? brSum / brTotal : 0;
                if (brMean <= 0) return;
                double brMultiplier = brMean * 2.0;
                // With 10 levels the quarter is 2, so indices 0-1 form the low side and 8-9 the
                // high side. The floor of 1 keeps tiny books from using an empty slice.
                int brQuarter = Math.Max(1, brTotal / 4);
                double brBidLeaning = 0.0;
                for (int brI = 0; brI < brQuarter && brI < brTotal; brI++)
                {
                    try { if (brSorted[brI].Value.Volume >= brMultiplier) brBidLeaning += brSorted[brI].Value.Volume; } catch { }
                }
                double brAskLeaning = 0.0;
                int brAskStart = brTotal - brQuarter;
                for (int brI = brAskStart; brI < brTotal; brI++)
                {
                    try { if (brSorted[brI].Value.Volume >= brMultiplier) brAskLeaning += brSorted[brI].Value.Volume; } catch { }
                }
                // Close position within the bar's range, from 0 at the low to 1 at the high. A
                // zero-range bar gets 0.5.
                double brPdRatio = s.High > s.Low ? (s.Close - s.Low) / (s.High - s.Low) : 0.5;
                // The bull flag needs the large low-side volume to reach twice the mean, and the
                // close to sit in the top 40% of the range.
                if (brBidLeaning >= brMean * 2.0 && brPdRatio >= 0.6)
                    snapshot.BigTradeLevelRejectionBull = true;
                // The flags are only ever set to true here, never cleared, so the caller owns
                // resetting them.
                if (brAskLeaning >= brMean * 2.0 && brPdRatio <= IcebergIntervalCvThreshold)
                    snapshot.BigTradeLevelRejectionBear = true;
            }
            catch { }
        }
        /// <summary>
        /// Finds levels with at least twice the mean volume, then measures the longest run of them
        /// whose consecutive sorted positions are 1 to 3 apart. The result is reported as steps,
        /// and a direction is inferred from which half of the book holds more of these levels.
        /// </summary>
        private void ComputeBigTradeLadder(TradeFeatureSnapshot snapshot, IndicatorState s, double tickSize)
        {
            if (tickSize <= 0.0) return;
            try
            {
                VolumeAnalysisData brlBook = null;
                try { brlBook = GetVolumeAnalysisData(0); } catch { }
                if (brlBook == null || brlBook.PriceLevels == null || brlBook.PriceLevels.Count < 3) return;
                List<KeyValuePair<double, VolumeAnalysisItem>> brlSorted = new List<KeyValuePair<double, VolumeAnalysisItem>>(brlBook.PriceLevels);
                brlSorted.Sort((a, b) => a.Key.CompareTo(b.Key));
                int brlTotal = brlSorted.Count;
                double brlSum = 0;
                for (int brl = 0; brl < brlTotal; brl++)
                {
                    try { brlSum += brlSorted[brl].Value.Volume; } catch { }
                }
                double brlMean = brlTotal > 0 ? brlSum / brlTotal : 0;
                if (brlMean <= 0) return;
                double brlMultiplier = brlMean * 2.0;
                List<int> brlBigIndices = new List<int>();
                for (int brl = 0; brl < brlTotal; brl++)
                {
                    try { if (brlSorted[brl].Value.Volume >= brlMultiplier) brlBigIndices.Add(brl); } catch { }
                }
                // If there are too few big levels, the method returns before writing
                // BigTradeLadderSteps, so the old value stays.
                if (brlBigIndices.Count < BigTradeLadderMinSteps) return;
                int brlMaxSteps = 1;
                int brlCurrentSteps = 1;
                // For big indices 2, 4, 5 and 9, the gaps are 2, 1 and 4. The run grows to 3, then
                // resets at the gap of 4, so the max is 3.
                for (int brl = 1; brl < brlBigIndices.Count; brl++)
                {
                    int brlGap = brlBigIndices[brl] - brlBigIndices[brl - 1];
                    if (brlGap >= 1 && brlGap <= 3)
                    {
                        brlCurrentSteps++;
                        if (brlCurrentSteps > brlMaxSteps) brlMaxSteps = brlCurrentSteps;
                    }
                    else
                    {
                        brlCurrentSteps = 1;
                    }
                }
                int brlBidBigCount = 0, brlAskBigCount = 0;
                // Split by position, not price. With an odd count, the middle index counts toward
                // the upper (ask) side.
                int brlMid = brlTotal / 2;
                foreach (int brlIdx in brlBigIndices)
                {
                    if (brlIdx < brlMid) brlBidBigCount++;
                    else brlAskBigCount++;
                }
                snapshot.BigTradeLadderSteps = brlMaxSteps;
                // More big levels in the upper half marks bull and more in the lower half marks
                // bear. An equal split marks neither.
                if (brlMaxSteps >= BigTradeLadderMinSteps && brlAskBigCount > brlBidBigCount)
                    snapshot.BigTradeLadderBull = true;
                if (brlMaxSteps >= BigTradeLadderMinSteps && brlBidBigCount > brlAskBigCount)
                    snapshot.BigTradeLadderBear = true;
            }
            catch { }
        }
        /// <summary>
        /// Appends the close once per new bar, then computes a population standard deviation over
        /// up to 20 closes. It returns 4σ in ticks, and the out parameters are mean ±3σ. For
        /// example, σ 0.5 with tickSize 0.25 returns 8.
        /// </summary>
        private double UpdateAndGetBollingerBandWidth(int absIndex, double close, double tickSize, out double bbUpper, out double bbLower)
        {
            if (absIndex != _bbLastUpdatedAbsIndex)
            {
                _bbCloseHistory.Enqueue(close);
                while (_bbCloseHistory.Count > 20) _bbCloseHistory.Dequeue();
                _bbLastUpdatedAbsIndex = absIndex;
            }
            bbUpper = 0.0;
            bbLower = 0.0;
            // The close is already queued even when this returns 0, so the window still fills
            // while tickSize is invalid.
            if (_bbCloseHistory.Count < 5 || tickSize <= 0.0) return 0.0;
            double bbSum = 0.0;
            foreach (double c in _bbCloseHistory) bbSum += c;
            double bbMean = bbSum / _bbCloseHistory.Count;
            double bbSumSquares = 0.0;
            foreach (double c in _bbCloseHistory) bbSumSquares += (c - bbMean) * (c - bbMean);
            double bbStdDev = Math.Sqrt(bbSumSquares / _bbCloseHistory.Count);
            bbUpper = bbMean + 3.0 * bbStdDev;
            bbLower = bbMean - 3.0 * bbStdDev;
            return (4.0 * bbStdDev) / tickSize;
        }
        /// <summary>
        /// Records one bull and bear rejection sample per new bar and keeps only the last three.
        /// Repeat calls for the same bar are ignored.
        /// </summary>
        private void UpdateTailHistory(int absIndex, bool nearValStrongRej, bool nearVahStrongRej)
        {
            if (absIndex == _tailLastUpdatedAbsIndex) return;
            _tailLastUpdatedAbsIndex = absIndex;
            _tailSamples.Enqueue(new BoolPair { Bull = nearValStrongRej, Bear = nearVahStrongRej });
            while (_tailSamples.Count > 3) _tailSamples.Dequeue();
        }
        /// <summary>
        /// Returns 0 to 3, the number of retained bars whose chosen side flag was true.
        /// </summary>
        private int CountTail(bool isBull)
        {
            int count = 0;
            foreach (var sample in _tailSamples)
                if (isBull ? sample.Bull : sample.Bear) count++;
            return count;
        }
        /// <summary>
        /// Stores one delta per new bar. If the lookback parameter is lowered, the excess is
        /// trimmed on the next new bar.
        /// </summary>
        private void UpdateSessionCvd(int absIndex, double delta)
        {
            if (absIndex == _cvdLastUpdatedAbsIndex) return;
            _cvdLastUpdatedAbsIndex = absIndex;
            _cvdBarHistory.Enqueue(delta);
            int lookback = Math.Max(3, (int)SessionCvdLookbackBars);
            while (_cvdBarHistory.Count > lookback) _cvdBarHistory.Dequeue();
        }
        /// <summary>
        /// Running CVD over only the retained lookback window, not the whole session. It is 0 when
        /// the window is empty.
        /// </summary>
        private double ComputeSessionCvdRunning()
        {
            double sum = 0.0;
            foreach (double d in _cvdBarHistory) sum += d;
            return sum;
        }
        /// <summary>
        /// True when the newest delta's magnitude is under 30% of the largest in the window. For
        /// deltas 100, -40 and 20, the max is 100 and 20 &lt; 30, so it returns true. It returns
        /// false with fewer than three bars or when every magnitude is under 1.
        /// </summary>
        private bool ComputeDeltaExhaustion()
        {
            if (_cvdBarHistory.Count < 3) return false;
            double maxAbs = 0.0;
            foreach (double d in _cvdBarHistory) if (Math.Abs(d) > maxAbs) maxAbs = Math.Abs(d);
            if (maxAbs < 1.0) return false;
            double current = 0.0;
            // The loop leaves current holding the last enqueued value, which is the newest bar.
            foreach (double d in _cvdBarHistory) current = d;
            return Math.Abs(current) < maxAbs * 0.3;
        }
        /// <summary>
        /// Wraps a non-blank source label in BacktestDiagnostics; otherwise it passes null to the
        /// overload that builds the snapshot.
        /// </summary>
        internal TradeFeatureSnapshot BuildTradeFeatureSnapshot(IndicatorState s, string symbol, double tickSize, bool newsBlocked = false, string sourceLabel = null)
        {
            BacktestDiagnostics vol = null;
            if (!string.IsNullOrWhiteSpace(sourceLabel)) vol = new BacktestDiagnostics { Text = sourceLabel };
            return BuildTradeFeatureSnapshot(s, symbol, tickSize, newsBlocked, vol);
        }
    }
}
