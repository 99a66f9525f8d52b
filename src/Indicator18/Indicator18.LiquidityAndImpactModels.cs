/*
 * Scores liquidity, tape and trading-performance conditions for the indicator and turns each into
 * a result object with a formatted description. Static helpers work only on their arguments:
 * volume-at-price arrays, high-volume prices, absorption and VPIN readings, recent PnL, ATR
 * figures and timeframe votes. EvaluateMetaManagement chains three of these helpers into one size
 * adjustment. Instance detectors read trade windows from GetTapeWindow and classify springs,
 * flips, icebergs, absorption outcomes and missing volume. Trade signs and prices are appended
 * under _msBufLock into capped buffers, which the Hurst, sign-decay and propagator estimators copy
 * and return neutral defaults for until enough trades arrive, while a big-trade call arms a
 * resilience timer that later book snapshots resolve.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using TradingPlatform.BusinessLayer;

	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
	{
            /// <summary>
            /// Compares the volume at the level nearest currentPrice with the volume up to five
            /// indices away on each side, and flags absorption or depletion. Example: volumes of
            /// 400 and 600 at the two offset levels and 200 at the current level give an average of
            /// 500 and a ratio of 2.5, so IsAbsorbing is set. A current volume of 0 forces the
            /// ratio to 99, which also counts as absorbing.
            /// </summary>
            internal static CascadeInput EstimateLatentLiquidity(
        double[] priceLevels,
        double[] volumeAtPrice,
        double currentPrice,
        double tickSize)
    {
        var result = new CascadeInput();

        // Fewer than five levels, arrays of different lengths or a nonpositive tick return a
        // result with only the description set.
        if (priceLevels == null || volumeAtPrice == null ||
            priceLevels.Length < 5 || priceLevels.Length != volumeAtPrice.Length ||
            tickSize <= 0)
        {
            result.Description = Resources.TextResources.PL();
            return result;
        }

        int currentIdx = 0;
        double minDist = double.MaxValue;
        // The strict less-than keeps the first index on a tie, so a price exactly between two
        // levels maps to the lower index.
        for (int i = 0; i < priceLevels.Length; i++)
        {
            double dist = Math.Abs(priceLevels[i] - currentPrice);
            if (dist < minDist)
            {
                minDist = dist;
                currentIdx = i;
            }
        }

        // Both offsets shrink near the array edges. A current index of 0 or the last index leaves
        // one offset at 0 and returns early.
        int lookback = Math.Min(5, currentIdx);
        int lookahead = Math.Min(5, priceLevels.Length - 1 - currentIdx);

        if (lookback < 1 || lookahead < 1)
        {
            result.Description = Resources.TextResources.Pl();
            return result;
        }

        // Only the single levels at the outer offsets are read, not the levels between them and
        // the current one.
        double beforeVol = volumeAtPrice[currentIdx - lookback];
        double afterVol = volumeAtPrice[currentIdx + lookahead];
        double currentVol = volumeAtPrice[currentIdx];

        double avgNearby = (beforeVol + afterVol) / 2.0;
        result.AbsorptionRatio = currentVol > 0.0 ? avgNearby / currentVol : 99.0;
        result.IsAbsorbing = result.AbsorptionRatio >= 2.0;
        // A ratio strictly between 0.5 and 2.0 sets neither flag, and the description then takes
        // the neutral text.
        result.IsDepleted = result.AbsorptionRatio <= 0.5;

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.PM(),
            result.AbsorptionRatio,
            result.IsAbsorbing
                ? Resources.TextResources.Pn()
                : result.IsDepleted ? Resources.TextResources.PN() : Resources.TextResources.Pm());

        return result;
    }

    /// <summary>
    /// Picks the nearest high-volume prices on the favourable side of entry as the first and second
    /// targets, and the nearest price on the adverse side as the stop. Multiplying by direction
    /// mirrors the test, so for direction -1 the prices below entry become targets.
    /// </summary>
    internal static CellStatistics ComputeDynamicTargetStop(
        double entryPrice,
        int direction,
        double[] hvnPrices,
        double tickSize)
    {
        var result = new CellStatistics();

        if (hvnPrices == null || hvnPrices.Length < 2 || tickSize <= 0)
        {
            result.Description = Resources.TextResources.PO();
            return result;
        }

        var aboveEntry = new System.Collections.Generic.List<double>();
        var belowEntry = new System.Collections.Generic.List<double>();

        for (int i = 0; i < hvnPrices.Length; i++)
        {
            // Example: entry 100, tick 0.25, direction 1 and prices 100.5, 101, 99 and 102 give a
            // target of 101 (4 ticks), a second target of 102 and a stop at 99 (4 ticks). The
            // price 100.5 lies within the three-tick band and is dropped.
            double delta = (hvnPrices[i] - entryPrice) * direction;
            if (delta > tickSize * 3)
                aboveEntry.Add(hvnPrices[i]);
            else if (delta < -tickSize * 3)
                belowEntry.Add(hvnPrices[i]);
        }

        // Sorting by absolute distance puts the nearest price first in each list, whatever the
        // input order.
        aboveEntry.Sort((a, b) => Math.Abs(a - entryPrice).CompareTo(Math.Abs(b - entryPrice)));
        belowEntry.Sort((a, b) => Math.Abs(a - entryPrice).CompareTo(Math.Abs(b - entryPrice)));

        // When a side has no qualifying price, the matching fields keep the values of the new
        // CellStatistics, and the description formats those values.
        if (aboveEntry.Count >= 1)
        {
            result.TargetPrice = aboveEntry[0];
            result.TargetTicks = Math.Abs(result.TargetPrice - entryPrice) / tickSize;
        }

        if (aboveEntry.Count >= 2)
            result.SecondTargetPrice = aboveEntry[1];

        if (belowEntry.Count >= 1)
        {
            result.StopPrice = belowEntry[0];
            result.StopTicks = Math.Abs(result.StopPrice - entryPrice) / tickSize;
        }

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.Po(),
            result.TargetPrice,
            result.TargetTicks,
            result.SecondTargetPrice,
            result.StopPrice,
            result.StopTicks);

        return result;
    }

    /// <summary>
    /// Counts warning points from three sources and maps the total to a cascade level and penalty
    /// multiplier. Absorption can add 2 points and VPIN and latent liquidity 1 each, so the most is
    /// 4, and Critical requires all three at full strength.
    /// </summary>
    internal static LiquidityCascadeResult EvaluateLiquidityCascade(
        AbsorptionEvent absorption,
        VpinResult vpin,
        CascadeInput latentLiq)
    {
        var result = new LiquidityCascadeResult();
        int warningCount = 0;

        result.AbsorptionStrength = absorption?.Variance ?? 0;
        if (result.AbsorptionStrength > 0)
        {
            // With AbsorptionTooLongSec at 300, the two bounds are 1.0 and one third of a second.
            // Example: a strength of 0.5 gives failTime 2 and adds 2 points, 2 gives 0.5 and adds
            // 1, and 4 gives 0.25 and adds nothing. A missing absorption or zero strength skips
            // the block.
            double failTime = 1.0 / result.AbsorptionStrength;
            if (failTime >= AbsorptionTooLongSec / 300.0)
            {
                result.HasAbsorptionSignal = true;
                warningCount += 2;
            }
            else if (failTime >= AbsorptionTooLongSec / 900.0)
            {
                result.HasAbsorptionSignal = true;
                warningCount += 1;
            }
        }

        result.VpinValue = vpin.Center;
        // VPIN scores only when at least five readings back Center, although VpinValue is copied
        // in every case.
        if (vpin.Count >= 5 && vpin.Center >= 0.7)
        {
            result.HasVpinSignal = true;
            warningCount += 1;
        }

        result.HasLatentLiquiditySignal = latentLiq.IsAbsorbing;
        if (result.HasLatentLiquiditySignal)
            warningCount += 1;

        // Example: strong absorption alone gives 2 points and Elevated, and adding a VPIN signal
        // gives 3 and Warning.
        if (warningCount >= 4)
            result.Level = CascadeLevel.Critical;
        else if (warningCount >= 3)
            result.Level = CascadeLevel.Warning;
        else if (warningCount >= 2)
            result.Level = CascadeLevel.Elevated;
        else
            result.Level = CascadeLevel.None2;

        switch (result.Level)
        {
            case CascadeLevel.Critical:
                result.PenaltyMultiplier = CascadePenaltyCritical;
                break;
            case CascadeLevel.Warning:
                result.PenaltyMultiplier = CascadePenaltyWarning;
                break;
            case CascadeLevel.Elevated:
                result.PenaltyMultiplier = CascadePenaltyElevated;
                break;
            default:
                // The None2 level applies no penalty.
                result.PenaltyMultiplier = 0;
                break;
        }

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.PP(),
            result.Level,
            result.HasAbsorptionSignal
                ? Resources.TextResources.Pp()
                : Resources.TextResources.Ou(),
            result.HasVpinSignal
                ? Resources.TextResources.kL()
                : Resources.TextResources.Ou(),
            result.HasLatentLiquiditySignal
                ? Resources.TextResources.PC()
                : Resources.TextResources.Pb(),
            result.PenaltyMultiplier);

        return result;
    }

    /// <summary>
    /// Scores five spring conditions around a sweep below priorLow. It sets IsLong at three hits
    /// and IsShort only when all five hold. In the tape window, each entry's Value is compared as a
    /// price with priorLow, Price is summed as volume, and the sign of Count marks the aggressor
    /// side.
    /// </summary>
    internal SignalState DetectSpring(
        DateTime signalTimeUtc,
        int windowSec,
        double priorLow,
        double currentLow,
        double currentClose,
        double tickSize,
        double avg5BarVolume)
    {
        var result = new SignalState();

        // A nonpositive tick returns the default result before any tape is read.
        if (tickSize <= 0)
            return result;

        double sweepTicks = priorLow - currentLow;
        // Example: priorLow 100, currentLow 99.5 and tick 0.25 give 2 ticks, inside the 1 to 8
        // range. A low at or above priorLow gives 0 or less and fails.
        int breachTick = (int)Math.Round(sweepTicks / tickSize);
        bool breach20 = breachTick >= 1 && breachTick <= 8;

        var window = GetTapeWindow(signalTimeUtc, windowSec);

        double breachVolume = 0;
        for (int i = 0; i < window.Count; i++)
        {
            if (window[i].Value <= priorLow)
                breachVolume += window[i].Price;
        }
        // The volume at or below priorLow must exceed three times the five-bar average. A zero
        // average disables this hit.
        bool volumeSurge = avg5BarVolume > 0 && breachVolume > avg5BarVolume * 3.0;

        bool reclaim = currentClose > priorLow;
        double lowEstablishedSecAgo = 0;
        // Walking backwards from the last window entry finds the last entry in window order at or
        // below priorLow. Its age in seconds is stored in result.Price, and the reclaim hit needs
        // that age to be above 0 and at most 180.
        for (int i = window.Count - 1; i >= 0; i--)
        {
            if (window[i].Value <= priorLow)
            {
                lowEstablishedSecAgo = (signalTimeUtc - window[i].Time).TotalSeconds;
                break;
            }
        }
        result.Price = lowEstablishedSecAgo;
        reclaim = reclaim && lowEstablishedSecAgo > 0 && lowEstablishedSecAgo <= 180;

        double postVol = 0;
        for (int i = 0; i < window.Count; i++)
        {
            if (window[i].Value > priorLow)
            {
                // Weighting Price by Count gives a signed total, so the lift holds when the signed
                // volume above priorLow is positive.
                postVol += window[i].Price * window[i].Count;
            }
        }
        bool cvdLift = postVol > 0;

        int extremeTrades = 0;
        for (int i = 0; i < window.Count; i++)
        {
            // Only valid entries with a positive Count at or below priorLow are counted, so one
            // such print in the swept zone is enough.
            if (window[i].IsValid && window[i].Value <= priorLow && window[i].Count > 0)
                extremeTrades++;
        }
        bool extremeConfirm = extremeTrades > 0;

        int hitCount = (breach20 ? 1 : 0) + (volumeSurge ? 1 : 0) +
                       (reclaim ? 1 : 0) + (cvdLift ? 1 : 0) + (extremeConfirm ? 1 : 0);
        result.HitCount = hitCount;

        result.IsLong = hitCount >= 3;
        result.IsShort = hitCount >= 5;

        // The first placeholder chooses one of three texts: both flags set, IsLong only, or
        // neither.
        result.Reason = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.PQ(),
            result.IsLong
                ? (result.IsShort ? Resources.TextResources.Pr() : Resources.TextResources.PR())
                : Resources.TextResources.Pq(),
            hitCount,
            breachTick,
            lowEstablishedSecAgo);

        return result;
    }

    /// <summary>
    /// Splits the tape window in half by entry count. It reports a flip when signed volume changes
    /// sign between the halves, the entry rate at least doubles, and one side takes at least 60
    /// percent of the second half's volume. Level holds the rate ratio, and Bars holds the side, +1
    /// for buyers and -1 for sellers, set only when triggered.
    /// </summary>
    internal ExitState DetectFlip(
        DateTime signalTimeUtc,
        int windowSec)
    {
        var result = new ExitState();

        var window = GetTapeWindow(signalTimeUtc, windowSec);
        // Fewer than six entries return the default result.
        if (window.Count < 6)
            return result;

        // With 7 entries, half is 3, so entries 0 to 2 form the first half and entries 3 to 6 the
        // second.
        int half = window.Count / 2;
        double preVol = 0;
        int preTradeCount = 0;
        DateTime preStart = window[0].Time;
        DateTime preEnd = window[half - 1].Time;

        for (int i = 0; i < half; i++)
        {
            preVol += window[i].Price * window[i].Count;
            preTradeCount++;
        }

        double postVol = 0, postBuy = 0, postSell = 0, postVolSum = 0;
        int postTradeCount = 0;
        DateTime postStart = window[half].Time;
        DateTime postEnd = window[window.Count - 1].Time;

        for (int i = half; i < window.Count; i++)
        {
            postVol += window[i].Price * window[i].Count;
            postVolSum += window[i].Price;
            if (window[i].Count > 0)
                postBuy += window[i].Price;
            else if (window[i].Count < 0)
                postSell += window[i].Price;
            postTradeCount++;
        }

        bool preSign = (preVol > 0 && postVol < 0) || (preVol < 0 && postVol > 0);

        // Durations are floored at one millisecond, so a half whose entries share a timestamp
        // cannot divide by zero. Example: 3 entries over 6 s give 0.5 per second and 4 entries
        // over 2 s give 2 per second, so Level is 4.
        double preSec = Math.Max(0.001, (preEnd - preStart).TotalSeconds);
        double postSec = Math.Max(0.001, (postEnd - postStart).TotalSeconds);
        double preRate = preTradeCount / preSec;
        double postRate = postTradeCount / postSec;
        result.Level = preRate > 0 ? postRate / preRate : 0;
        bool rateRatio = result.Level >= 2.0;

        double postTotalVol = postVolSum;
        double buyRatio = postTotalVol > 0 ? postBuy / postTotalVol : 0;
        double sellRatio = postTotalVol > 0 ? postSell / postTotalVol : 0;

        bool oneSide = buyRatio >= 0.6 || sellRatio >= 0.6;

        result.IsTriggered = preSign && rateRatio && oneSide;

        if (result.IsTriggered)
        {
            // buyRatio is tested first, so buyers win whenever their share reaches 0.6.
            result.Bars = buyRatio >= 0.6 ? 1 : -1;
        }

        result.Reason = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.PS(),
            result.IsTriggered ? Resources.TextResources.PC() : Resources.TextResources.Pq(),
            result.Level,
            result.Bars > 0 ? Resources.TextResources.PT() : result.Bars < 0 ? Resources.TextResources.Ps() : Resources.TextResources.CA());

        return result;
    }

    /// <summary>
    /// Buckets window entries by price and arms on the first bucket whose trades look like a
    /// refilled hidden order. The trades must have nearly equal sizes, even spacing in time, mostly
    /// one aggressor side and an average size of at least 5.
    /// </summary>
    internal EntryState DetectIceberg(
        DateTime signalTimeUtc,
        int windowSec)
    {
        var result = new EntryState();

        var window = GetTapeWindow(signalTimeUtc, windowSec);
        if (window.Count < 5)
            return result;

        var priceGroups = new System.Collections.Generic.Dictionary<long,
            System.Collections.Generic.List<App.Planning.PricePoint>>();

        for (int i = 0; i < window.Count; i++)
        {
            // Scaling by 100 and rounding groups prices to hundredths; for example, 100.257 and
            // 100.261 both map to key 10026.
            long key = (long)Math.Round(window[i].Value * 100);
            if (!priceGroups.ContainsKey(key))
                priceGroups[key] = new System.Collections.Generic.List<App.Planning.PricePoint>();
            priceGroups[key].Add(window[i]);
        }

        foreach (var kv in priceGroups)
        {
            var trades = kv.Value;
            // Buckets with fewer than four trades are skipped.
            if (trades.Count < 4)
                continue;

            double sumV = 0, sumV2 = 0;
            int buyCount = 0, sellCount = 0;

            for (int i = 0; i < trades.Count; i++)
            {
                sumV += trades[i].Price;
                sumV2 += trades[i].Price * trades[i].Price;
                if (trades[i].Count > 0) buyCount++;
                else if (trades[i].Count < 0) sellCount++;
            }

            double meanV = sumV / trades.Count;
            // The variance is the population variance, the mean of squares minus the squared mean,
            // and Max(0, ...) clears small negative rounding results. Example: sizes 10, 10, 12
            // and 8 give a mean of 10, a variance of 2 and a cv of about 0.14, under the 0.30
            // limit.
            double varV = (sumV2 / trades.Count) - (meanV * meanV);
            double cv = meanV > 0 ? Math.Sqrt(Math.Max(0, varV)) / meanV : 999;

            double intervalSum = 0, intervalSum2 = 0;
            int intervalCount = 0;
            for (int i = 1; i < trades.Count; i++)
            {
                // The intervals follow the order in which entries were added to the bucket, which
                // is window order.
                double dt = (trades[i].Time - trades[i - 1].Time).TotalSeconds;
                intervalSum += dt;
                intervalSum2 += dt * dt;
                intervalCount++;
            }
            double meanInt = intervalCount > 0 ? intervalSum / intervalCount : 0;
            double varInt = intervalCount > 0 ? (intervalSum2 / intervalCount) - (meanInt * meanInt) : 0;
            double cvInt = meanInt > 0 ? Math.Sqrt(Math.Max(0, varInt)) / meanInt : 999;

            int totalAggr = buyCount + sellCount;
            // Entries with Count 0 add to neither side, so dominance is measured only over signed
            // trades.
            double aggrDominance = totalAggr > 0 ? (double)Math.Max(buyCount, sellCount) / totalAggr : 0;

            bool isIceberg = cv <= 0.30 &&
                             cvInt <= IcebergIntervalCvThreshold &&
                             aggrDominance >= 0.80 &&
                             meanV >= 5;

            // The loop stops at the first qualifying bucket in dictionary enumeration order, which
            // is not sorted by price, so only one bucket is reported.
            if (isIceberg)
            {
                result.IsArmed = true;
                result.Bars = buyCount > sellCount ? 1 : -1;
                // Price holds the bucket's total volume and Direction its trade count.
                result.Price = sumV;
                result.Direction = trades.Count;
                result.Reason = string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.TextResources.Pt(),
                    result.Bars > 0 ? Resources.TextResources.Pu() : Resources.TextResources.PU(),
                    trades.Count,
                    sumV,
                    cv,
                    cvInt);
                break;
            }
        }

        if (!result.IsArmed)
        {
            result.Reason = Resources.TextResources.PV();
        }

        return result;
    }

    /// <summary>
    /// Classifies an absorption as expired, held, failed or none from its age and the tape. Held is
    /// tested before Failed, so a window that meets both conditions returns Held.
    /// </summary>
    internal AbsorptionFailureResult DetectAbsorptionFailure(
        AbsorptionEvent absorption,
        DateTime signalTimeUtc,
        int windowSec)
    {
        if (absorption == null || absorption.Settings6 == AbsorptionSide.None2)
            return AbsorptionFailureResult.None2;

        // A Mean above AbsorptionTooLongSec (300) returns Expired without reading the tape.
        if (absorption.Mean > AbsorptionTooLongSec)
            return AbsorptionFailureResult.Expired;

        var window = GetTapeWindow(signalTimeUtc, windowSec);

        if (window.Count >= 6)
        {
            // With 9 entries, mid is 3, so the first three and last three entries are compared and
            // the middle three are ignored. Only entries whose Count equals absorption.Phase add
            // volume.
            int mid = window.Count / 3;
            double firstThirdVol = 0, secondThirdVol = 0;
            int absorbedSide = absorption.Phase;

            for (int i = 0; i < mid; i++)
            {
                if (window[i].Count == absorbedSide)
                    firstThirdVol += window[i].Price;
            }
            for (int i = window.Count - mid; i < window.Count; i++)
            {
                if (window[i].Count == absorbedSide)
                    secondThirdVol += window[i].Price;
            }

            // Held means the absorbed side's volume in the last third fell below
            // IcebergIntervalCvThreshold times its first-third volume. When the first third has no
            // such volume, the test is skipped.
            if (firstThirdVol > 0 && secondThirdVol / firstThirdVol < IcebergIntervalCvThreshold)
                return AbsorptionFailureResult.Held;
        }

        if (window.Count >= 6)
        {
            // Uses the same last third as above, now summing the opposite side, -Phase. More than
            // 100 in volume returns Failed.
            int last1_3Start = window.Count - window.Count / 3;
            double oppositeVol = 0;
            int rebalanceSide = -absorption.Phase;

            for (int i = last1_3Start; i < window.Count; i++)
            {
                if (window[i].Count == rebalanceSide)
                    oppositeVol += window[i].Price;
            }

            if (oppositeVol > 100)
                return AbsorptionFailureResult.Failed;
        }

        return AbsorptionFailureResult.None2;
    }

    /// <summary>
    /// Compares the window volume with expectedVolume, and Level holds their ratio. Example:
    /// expected 1000 and actual 400 give 0.4, which sets IsBreached. An actual 250 gives 0.25 and
    /// sets IsAbove instead, since the two flags exclude each other. A nonpositive expectedVolume
    /// returns Level 1.0 without reading the tape.
    /// </summary>
    internal AbsenceResult DetectAbsence(
        DateTime signalTimeUtc,
        int windowSec,
        double expectedVolume)
    {
        var result = new AbsenceResult();

        if (expectedVolume <= 0)
        {
            result.Level = 1.0;
            result.Label = Resources.TextResources.Pv();
            return result;
        }

        var window = GetTapeWindow(signalTimeUtc, windowSec);
        double actualVolume = 0;
        for (int i = 0; i < window.Count; i++)
            actualVolume += window[i].Price;

        result.Level = actualVolume / expectedVolume;
        result.IsAbove = result.Level < 0.3;
        result.IsBreached = result.Level < 0.5 && !result.IsAbove;

        result.Label = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.PW(),
            result.Level,
            result.IsAbove
                ? Resources.TextResources.Pr()
                : result.IsBreached ? Resources.TextResources.Pw() : Resources.TextResources.Ou());

        return result;
    }

    /// <summary>
    /// Compares the recent PnL series with overall statistics, scores up to four signs of decay,
    /// and chooses a strategic state and size multiplier.
    /// </summary>
    internal static LifecycleResult EvaluateLifecycle(
        double[] recentPnls,
        double overallWinRate,
        double overallAvgProfit,
        double overallAvgLoss,
        int consecutiveStops)
    {
        var result = new LifecycleResult();
        result.ConsecutiveStopCount = consecutiveStops;

        // Fewer than ten recent trades keep full size.
        if (recentPnls == null || recentPnls.Length < 10)
        {
            result.SizeMultiplier = 1.0;
            result.Description = Resources.TextResources.PX();
            return result;
        }

        int wins = 0;
        double winSum = 0, lossSum = 0;
        int winCount = 0, lossCount = 0;

        // A zero PnL counts in the win-rate denominator but in neither average.
        for (int i = 0; i < recentPnls.Length; i++)
        {
            if (recentPnls[i] > 0)
            {
                wins++;
                winSum += recentPnls[i];
                winCount++;
            }
            else if (recentPnls[i] < 0)
            {
                lossSum += Math.Abs(recentPnls[i]);
                lossCount++;
            }
        }

        result.RecentWinRate = (double)wins / recentPnls.Length;
        result.RecentAvgProfit = winCount > 0 ? winSum / winCount : 0;
        result.RecentAvgLoss = lossCount > 0 ? lossSum / lossCount : 0;
        // With no losses, the profit factor is set to 99, so it clears the 1.2 test.
        result.RecentProfitFactor = lossSum > 0 ? winSum / lossSum : 99;

        // Example: an overall win rate of 0.55 against a recent 0.45 differs by 0.10 and adds a
        // point, while a recent 0.52 would not. The zero checks let unset overall figures skip
        // their tests.
        if (overallWinRate > 0 && overallWinRate - result.RecentWinRate > 0.05)
        {
            result.WinRateDeclining = true;
            result.DegradeScore++;
        }
        if (overallAvgProfit > 0 && result.RecentAvgProfit < overallAvgProfit * 0.8)
        {
            result.AvgProfitDeclining = true;
            result.DegradeScore++;
        }
        if (overallAvgLoss > 0 && result.RecentAvgLoss > overallAvgLoss * 1.2)
        {
            result.AvgLossIncreasing = true;
            result.DegradeScore++;
        }
        if (result.RecentProfitFactor < 1.2)
        {
            result.ProfitFactorDecaying = true;
            result.DegradeScore++;
        }

        // Three or more consecutive stops override the degrade score. Otherwise, two or more
        // degrade points halve the size.
        if (consecutiveStops >= 3)
        {
            result.StrategicState = LifecycleAction.Halt;
            result.SizeMultiplier = GenotypeSwingSizeCvLow;
        }
        else if (result.DegradeScore >= 2)
        {
            result.StrategicState = LifecycleAction.ReduceSize;
            result.SizeMultiplier = 0.5;
        }
        else
        {
            result.StrategicState = LifecycleAction.Continue;
            result.SizeMultiplier = 1.0;
        }

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.Px(),
            result.StrategicState,
            result.RecentWinRate * 100.0,
            result.RecentProfitFactor,
            result.DegradeScore,
            result.SizeMultiplier);

        return result;
    }

    /// <summary>
    /// Classifies volatility by the ratio of current to average ATR and returns threshold and size
    /// scales. An ATR coefficient of variation above 0.5 overrides the ratio and halves both
    /// scales.
    /// </summary>
    internal static AtrRegimeResult ComputeAtrRegime(
        double currentAtr14,
        double avgAtr20,
        double atrCv)
    {
        var result = new AtrRegimeResult();

        // A nonpositive average leaves AtrRatio unset and both scales at 1.0.
        if (avgAtr20 <= 0)
        {
            result.ThresholdScaleFactor = 1.0;
            result.SizeAdjustment = 1.0;
            result.Description = Resources.TextResources.PY();
            return result;
        }

        // Example: 14 over 10 gives 1.4, above AtrHighVolRatio (1.3), so thresholds scale by 1.3
        // and size by 0.7. A ratio of exactly 1.3 stays normal because the test is strict. Below
        // 0.7 the factors swap, giving thresholds of 0.7 and a size of 1.3.
        result.AtrRatio = currentAtr14 / avgAtr20;
        result.AtrCvHigh = atrCv > 0.50;

        if (result.AtrCvHigh)
        {
            result.ThresholdScaleFactor = 0.5;
            result.SizeAdjustment = 0.5;
        }
        else if (result.AtrRatio > AtrHighVolRatio)
        {
            result.IsHighVolatility = true;
            result.ThresholdScaleFactor = AtrHighVolRatio;
            result.SizeAdjustment = 0.7;
        }
        else if (result.AtrRatio < 0.7)
        {
            result.IsLowVolatility = true;
            result.ThresholdScaleFactor = 0.7;
            result.SizeAdjustment = AtrHighVolRatio;
        }
        else
        {
            result.ThresholdScaleFactor = 1.0;
            result.SizeAdjustment = 1.0;
        }

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.Py(),
            result.AtrRatio,
            result.ThresholdScaleFactor,
            result.SizeAdjustment,
            result.AtrCvHigh ? Resources.TextResources.PZ() : Resources.TextResources.DefaultSymbolName());

        return result;
    }

    /// <summary>
    /// Takes a strength-weighted mean of the timeframe directions and maps its magnitude to a
    /// coefficient. The coefficient is 0.5 below 0.3 and 1.0 up to 0.7; above that it is 1.25 plus
    /// a slope, capped at 2.
    /// </summary>
    internal static ProfileTextInfo ComputeTfResonance(
        int[] tfDirections,
        double[] tfStrengths)
    {
        var result = new ProfileTextInfo();

        if (tfDirections == null || tfStrengths == null ||
            tfDirections.Length == 0 || tfDirections.Length != tfStrengths.Length)
        {
            result.ResonanceCoefficient = 1.0;
            result.Description = Resources.TextResources.Pz();
            return result;
        }

        double weightedSum = 0, totalW = 0;
        for (int i = 0; i < tfDirections.Length; i++)
        {
            weightedSum += tfDirections[i] * tfStrengths[i];
            totalW += tfStrengths[i];
        }

        // Example: directions 1, 1 and -1 with strengths 2, 2 and 1 give 3 over 5, a score of 0.6
        // and a coefficient of 1.0. A zero total strength gives a score of 0 and a coefficient of
        // 0.5.
        result.ResonanceScore = totalW > 0 ? weightedSum / totalW : 0;
        double absScore = Math.Abs(result.ResonanceScore);

        if (absScore >= 0.7)
            result.ResonanceCoefficient = 1.25 + (absScore - 0.7) * FuelBurstCollapseRatio;
        else if (absScore >= 0.3)
            result.ResonanceCoefficient = 1.0;
        else
            result.ResonanceCoefficient = 0.5;

        result.ResonanceCoefficient = Math.Min(result.ResonanceCoefficient, 2.0);

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.pA(),
            result.ResonanceScore,
            result.ResonanceCoefficient);

        return result;
    }

    /// <summary>
    /// Runs the lifecycle, ATR regime and timeframe evaluations, then multiplies the lifecycle size
    /// multiplier by the resonance coefficient, capped at 2. The ATR regime adds only its
    /// description to this result, and its SizeAdjustment is not part of the product. Example:
    /// ReduceSize at 0.5 with a coefficient of 1.25 gives 0.625.
    /// </summary>
    internal static MetaManagementResult EvaluateMetaManagement(
        double[] recentPnls,
        double overallWinRate,
        double overallAvgProfit,
        double overallAvgLoss,
        int consecutiveStops,
        double currentAtr14,
        double avgAtr20,
        double atrCv,
        int[] tfDirections,
        double[] tfStrengths)
    {
        var result = new MetaManagementResult();

        result.Lifecycle = EvaluateLifecycle(recentPnls, overallWinRate, overallAvgProfit,
            overallAvgLoss, consecutiveStops);
        result.AtrRegime = ComputeAtrRegime(currentAtr14, avgAtr20, atrCv);
        result.TfResonance = ComputeTfResonance(tfDirections, tfStrengths);

        result.CombinedSizeAdjustment = result.Lifecycle.SizeMultiplier * result.TfResonance.ResonanceCoefficient;
        result.CombinedSizeAdjustment = Math.Min(result.CombinedSizeAdjustment, 2.0);

        result.Description = string.Format(
            CultureInfo.InvariantCulture,
            Resources.TextResources.pa(),
            result.Lifecycle.Description,
            result.AtrRegime.Description,
            result.TfResonance.Description,
            result.CombinedSizeAdjustment);

        return result;
    }

        /// <summary>
        /// The hazard falls as the run grows: 1.5 divided by the run length plus
        /// ModeTransitionDelta.
        /// </summary>
        private double BocpdComputeDynamicHazard(int runLength)
        {
            return 1.5 / (runLength + ModeTransitionDelta);
        }

        /// <summary>
        /// Adds a tenth of the larger of the HMM stress and crisis probabilities and caps the
        /// result at 0.5. For example, a stress probability of 0.8 adds 0.08.
        /// </summary>
        private double BocpdAdjustedHazard(int runLength)
        {
            double dynamicH = BocpdComputeDynamicHazard(runLength);
            double hmmStressK = 0.1 * Math.Max(HmmGetProbStress(),
                                                HmmGetProbCrisis());
            return Math.Min(0.5, dynamicH + hmmStressK);
        }

        /// <summary>
        /// Performs one step of a run-length update. Position counts observations, Evidence keeps
        /// their running mean and Prior the running sum of squared deviations in Welford's form.
        /// obsVar is therefore the sample variance once three observations exist, and 1.0 before
        /// that.
        /// </summary>
        private void BocpdUpdateDynamicHazard(double observation)
        {
            var st = BocpdState;
            st.Position++;

            double oldMean = st.Evidence;
            st.Evidence = oldMean + (observation - oldMean) / st.Position;
            if (st.Position > 1)
                st.Prior += (observation - oldMean) * (observation - st.Evidence);

            double obsVar = st.Position > 2 ? st.Prior / (st.Position - 1) : 1.0;
            // The floor keeps constant input from dividing by zero in the likelihood.
            if (obsVar < 1e-10) obsVar = 1e-10;

            // trunLen limits the loop to run lengths that can exist after Position observations.
            int trunLen = Math.Min(st.MaxRunLength - 1, st.Position);

            var newProb = new double[st.MaxRunLength];
            double changepointMass = 0;

            // Stopping at MaxRunLength - 2 keeps newProb[r + 1] in range. Mass at the last slot
            // is not carried forward. Slots below BocpdPruneThreshold add nothing to either the
            // growth or the changepoint mass.
            for (int r = 0; r <= trunLen && r < st.MaxRunLength - 1; r++)
            {
                if (st.RunProbabilities[r] < BocpdPruneThreshold) continue;

                // The Gaussian predictive uses the updated mean and variance, neither of which
                // depends on r. Every slot is therefore scaled by the same likelihood, and only
                // the hazard separates them.
                double diff = observation - st.Evidence;
                double logLik = -0.5 * (diff * diff) / obsVar - 0.5 * Math.Log(2 * Math.PI * obsVar);
                double predictive = Math.Exp(logLik);
                // The floor keeps a far outlier from zeroing every slot before normalisation.
                if (predictive < 1e-300) predictive = 1e-300;

                double joint = st.RunProbabilities[r] * predictive;

                double h_r = BocpdAdjustedHazard(r);

                changepointMass += joint * h_r;
                // Each surviving slot sends its hazard-weighted mass to run length 0 and the rest
                // to r + 1.
                newProb[r + 1] += joint * (1 - h_r);
            }

            newProb[0] = changepointMass;

            double totalMass = 0;
            for (int i = 0; i < st.MaxRunLength; i++) totalMass += newProb[i];
            // If all the mass underflows, the row is copied without normalisation.
            if (totalMass > 1e-300)
            {
                double inv = 1.0 / totalMass;
                for (int i = 0; i < st.MaxRunLength; i++) newProb[i] *= inv;
            }

            // RunProbabilities must hold at least MaxRunLength entries. The normalised row
            // replaces it in one copy, so readers never see a half-updated distribution.
            Array.Copy(newProb, st.RunProbabilities, st.MaxRunLength);
            // Posterior holds the normalised probability that a change point has just occurred.
            st.Posterior = newProb[0];
        }

        internal int ComputeOptimalEntryDelay(double sigmaRecent)
        {
            // 4 squared is 16, so computed is 15, which lies inside the 1 to 50 clamp.
            int computed = (int)Math.Ceiling(Math.Pow(4.0, 2)) - 1;
            return Math.Max(1, Math.Min(50, computed));
        }

        /// <summary>
        /// Returns half of sigma times the square root of q's share of volume. For example, sigma
        /// 0.02, q 100 and volume 10000 give 0.5 × 0.02 × 0.1 = 0.001. Any nonpositive input
        /// returns 0.
        /// </summary>
        internal double ComputeAdverseSelectionCost(double q, double sigma, double volume)
        {
            if (sigma <= 0 || volume <= 0 || q <= 0) return 0.0;
            return 0.5 * sigma * Math.Sqrt(q / volume);
        }

        /// <summary>
        /// Created on first use by EnsureResilienceRuntime, it holds the pending big-trade timer
        /// and the recovery timings.
        /// </summary>
        internal PriceState ResilienceState;
        /// <summary>
        /// AbsorptionTooLongSec feeds both the cascade thresholds and absorption expiry.
        /// AtrHighVolRatio serves as both the high-volatility cutoff and a scale factor.
        /// </summary>
        private const double AbsorptionTooLongSec = 300.0, AtrHighVolRatio = 1.3, CascadePenaltyWarning = -0.1, CascadePenaltyElevated = -0.03;

        internal void EnsureResilienceRuntime()
        {
            if (ResilienceState == null) ResilienceState = new PriceState();
        }

        /// <summary>
        /// Arms a recovery measurement for trades at or above MicroBigTradeThreshold, recording the
        /// time and book depth. A nonpositive depth is stored as 1.0, so the 80 percent target
        /// stays positive. A second big trade before recovery restarts the timer from the new
        /// depth.
        /// </summary>
        internal void ResilienceOnBigTrade(
            double volume, double currentBookDepth, DateTime utcNow)
        {
            EnsureResilienceRuntime();
            var rs = ResilienceState;
            if (volume >= MicroBigTradeThreshold)
            {
                rs.BigTradeTicks = utcNow.Ticks;
                rs.BigTradeBookDepth = currentBookDepth > 0 ? currentBookDepth : 1.0;
                rs.IsRecoveryPending = true;
                rs.BigTradeCount++;
            }
        }

        /// <summary>
        /// Resolves a pending recovery when depth returns to 80 percent of the pre-trade depth, or
        /// gives up after 120 seconds and records 120. DateTime ticks are 100 ns, so dividing by
        /// 1e7 gives seconds.
        /// </summary>
        internal void ResilienceOnBookSnapshot(double currentBookDepth, DateTime utcNow)
        {
            if (ResilienceState == null || !ResilienceState.IsRecoveryPending) return;
            var rs = ResilienceState;
            double recoveryThreshold = rs.BigTradeBookDepth * 0.8;

            if (currentBookDepth >= recoveryThreshold)
            {
                double recoverySec = (utcNow.Ticks - rs.BigTradeTicks) / 1e7;
                rs.LastRecoverySeconds = recoverySec;
                // Smoothing gives the new time a 30 percent weight. Example: a depth of 500 sets a
                // target of 400, and 420 seen 3.2 s later records 3.2, turning a previous smoothed
                // 10 into 0.96 + 7 = 7.96. When BigTradeCount is at most 1, the smoothed value is
                // seeded directly.
                rs.SmoothedRecoverySeconds = rs.BigTradeCount <= 1
                    ? recoverySec
                    : 0.3 * recoverySec + 0.7 * rs.SmoothedRecoverySeconds;
                rs.IsRecoveryPending = false;
            }
            else
            {
                double elapsed = (utcNow.Ticks - rs.BigTradeTicks) / 1e7;
                if (elapsed > 120.0)
                {
                    rs.LastRecoverySeconds = 120.0;
                    rs.SmoothedRecoverySeconds = rs.BigTradeCount <= 1
                        ? 120.0
                        : 0.3 * 120.0 + 0.7 * rs.SmoothedRecoverySeconds;
                    rs.IsRecoveryPending = false;
                }
            }
        }

        internal double ComputeFuelIndex()
        {
            var ms = MetaorderState;
            if (ms == null || ms.Entries.Count == 0)
                return 0.5;

            var latest = ms.Entries[ms.Entries.Count - 1];
            double lambdaPos = latest.Average;
            // Uses only the latest entry. A higher impact (Average) lowers the index, and with no entries
            // it returns the midpoint 0.5.
            double fuelIndex = 1.0 / (1.0 + lambdaPos * ModeTransitionDelta);
            return fuelIndex;
        }

        /// <summary>
        /// Holds the newest trade signs, capped at 400, and is shared with the estimators below
        /// through _msBufLock.
        /// </summary>
        readonly List<int> _hurstSignBuffer = new List<int>();

        void HurstIngestSign(int aggressor)
        {
            // Any nonpositive aggressor, including 0, is stored as -1. Trimming drops the oldest
            // entries.
            int sg = aggressor > 0 ? 1 : -1;
            lock (_msBufLock)
            {
                _hurstSignBuffer.Add(sg);
                if (_hurstSignBuffer.Count > 400)
                    _hurstSignBuffer.RemoveRange(0, _hurstSignBuffer.Count - 400);
            }
        }

        int[] HurstSnapshot()
        {
            // The copy is taken under the lock, so the estimators compute without holding it.
            lock (_msBufLock) { return _hurstSignBuffer.ToArray(); }
        }

        /// <summary>
        /// Estimates H by rescaled range over the whole buffer. Cumulative deviations from the mean
        /// sign give the range R and the population standard deviation S, and H = log(R/S) /
        /// log(n), clamped to 0..1. Example: n = 100 and R/S = 10 give H = 0.5. Fewer than 50
        /// signs, or a constant series, return 0.5.
        /// </summary>
        double HurstGetCurrent()
        {
            int[] signs = HurstSnapshot();
            int n = signs.Length;

            if (n < 50) return 0.5;

            double meanSign = 0;
            for (int i = 0; i < n; i++) meanSign += signs[i];
            meanSign /= n;

            double cumDev = 0;
            double maxDev = double.MinValue;
            double minDev = double.MaxValue;
            double sumSqDev = 0;

            for (int i = 0; i < n; i++)
            {
                double dev = signs[i] - meanSign;
                cumDev += dev;
                sumSqDev += dev * dev;
                if (cumDev > maxDev) maxDev = cumDev;
                if (cumDev < minDev) minDev = cumDev;
            }

            double rangeRS = maxDev - minDev;
            double sdRS = Math.Sqrt(sumSqDev / n);

            if (sdRS < 1e-10) return 0.5;

            double rs = rangeRS / sdRS;
            // An R/S below 1 is raised to 1, so H cannot go negative before the clamp.
            double H = Math.Log(Math.Max(rs, 1.0)) / Math.Log(n);
            return Math.Max(0, Math.Min(1, H));
        }

        /// <summary>
        /// Returns the mean product of signs that are lag apart and needs at least lag + 20 signs.
        /// At lag 1 the result is shifted up by 0.1, so a raw 0.3 returns 0.4.
        /// </summary>
        double HurstGetSignAutocorr(int lag)
        {
            int[] signs = HurstSnapshot();
            int n = signs.Length;

            if (n < lag + 20) return 0;

            double corrSum = 0;
            int count = 0;
            for (int i = lag; i < n; i++)
            {
                corrSum += signs[i] * signs[i - lag];
                count++;
            }

            if (count == 0) return 0;

            double corr = corrSum / count;
            double expected = lag == 1 ? -1.0 / 10.0 : 0;
            return corr - expected;
        }

        /// <summary>
        /// Scales entropy by 1 + 0.3 × (1 - omega), with omega capped at 2. Omega 1 leaves it
        /// unchanged, 0.5 raises it by 15 percent and 2 lowers it by 30 percent. A nonpositive
        /// omega returns the raw value.
        /// </summary>
        static double ComputeAdjustedEntropy(double rawEntropy, double omega)
        {
            if (omega <= 0) return rawEntropy;
            return rawEntropy * (1.0 + (0.3 * (1.0 - Math.Min(omega, 2.0))));
        }

        /// <summary>
        /// Fits a power law to the size of the sign autocorrelation, using the least-squares slope
        /// of log |corr| on log lag for lags 1 to min(20, n/3), negated and clamped to 0.1..1.5.
        /// Example: |corr| of 0.5 at lag 1 and 0.25 at lag 4 lie on a slope of -0.5, so gamma is
        /// 0.5.
        /// </summary>
        internal double EstimateSignDecayGamma()
        {
            int[] signs = HurstSnapshot();
            int n = signs.Length;

            if (n < 50) return 0.5;

            double sumLogLag = 0, sumLogCorr = 0;
            double sumLogLagSq = 0, sumLogLagCorrSum = 0;
            int validLags = 0;

            for (int lag = 1; lag <= System.Math.Min(20, n / 3); lag++)
            {
                double corrSum = 0;
                int count = 0;
                for (int i = lag; i < n; i++)
                {
                    corrSum += signs[i] * signs[i - lag];
                    count++;
                }

                if (count < 10) continue;

                double corr = System.Math.Abs(corrSum / count);
                // Zero correlations are skipped because their logarithm is undefined. Fewer than
                // three usable lags return 0.5.
                if (corr < 1e-10) continue;

                double logLag = System.Math.Log(lag);
                double logCorr = System.Math.Log(corr);

                sumLogLag += logLag;
                sumLogCorr += logCorr;
                sumLogLagSq += logLag * logLag;
                sumLogLagCorrSum += logLag * logCorr;
                validLags++;
            }

            if (validLags < 3) return 0.5;

            double meanLogLag = sumLogLag / validLags;
            double meanLogCorr = sumLogCorr / validLags;
            double varLogLag = sumLogLagSq / validLags - meanLogLag * meanLogLag;
            double covLogCorrLogLag = sumLogLagCorrSum / validLags - meanLogLag * meanLogCorr;

            double gamma = -(covLogCorrLogLag / (varLogLag + 1e-10));
            return System.Math.Max(0.1, System.Math.Min(1.5, gamma));
        }

        /// <summary>
        /// Holds the price of each ingested trade. It stays aligned with _propagatorSigns because
        /// each ingest appends to both lists and trims both to 500.
        /// </summary>
        readonly List<double> _propagatorReturns = new List<double>();
        readonly List<int> _propagatorSigns = new List<int>();
        /// <summary>
        /// An exponential average of the absolute relative price change, seeded at 0.01.
        /// </summary>
        double _propagatorSigma = 0.01;

        void PropagatorIngestTrade(int aggressor, double volume, double price)
        {
            int sign = aggressor > 0 ? 1 : -1;
            lock (_msBufLock)
            {
                _propagatorSigns.Add(sign);

                if (_propagatorReturns.Count > 0)
                {
                    double prevPrice = _propagatorReturns[_propagatorReturns.Count - 1];
                    if (prevPrice > 0)
                    {
                        double ret = (price - prevPrice) / prevPrice;
                        // Each new price moves sigma 5 percent toward the latest change; for
                        // example, 100 to 100.5 is 0.005, which takes 0.01 to 0.00975. A
                        // nonpositive previous price skips the update.
                        _propagatorSigma = 0.95 * _propagatorSigma + 0.05 * Math.Abs(ret);
                    }
                }

                _propagatorReturns.Add(price);

                if (_propagatorReturns.Count > 500)
                {
                    _propagatorReturns.RemoveRange(0, _propagatorReturns.Count - 500);
                    _propagatorSigns.RemoveRange(0, _propagatorSigns.Count - 500);
                }
            }
        }

        void PropagatorSnapshot(out double[] rets, out int[] signs)
        {
            lock (_msBufLock)
            {
                rets = _propagatorReturns.ToArray();
                signs = _propagatorSigns.ToArray();
            }
        }

        /// <summary>
        /// For lags 1 to 20, averages the price change at each trade times the sign lag trades
        /// earlier, sums the absolute averages and divides by _propagatorSigma. Fewer than
        /// LifecycleLookback trades, or a near-zero sigma, return 0.
        /// </summary>
        double PropagatorGetReflexivity()
        {
            double[] rets; int[] signs;
            PropagatorSnapshot(out rets, out signs);
            int n = signs.Length;
            if (n < LifecycleLookback) return 0;

            double sigma = _propagatorSigma;
            if (sigma < 1e-10) return 0;

            double sumWeightedDelta = 0;
            for (int lag = 1; lag <= 20; lag++)
            {
                double crossCorr = 0;
                int count = 0;
                for (int i = lag; i < n && i < rets.Length; i++)
                {
                    if (i - lag >= 0 && i < rets.Length && i - 1 >= 0)
                    {
                        double deltaP = rets[i] - rets[i - 1];
                        crossCorr += deltaP * signs[i - lag];
                        count++;
                    }
                }
                if (count > 0)
                    sumWeightedDelta += Math.Abs(crossCorr / count);
            }

            return sumWeightedDelta / sigma;
        }

        double EstimatePropagatorBeta()
        {
            double[] rets;
            lock (_msBufLock) { rets = _propagatorReturns.ToArray(); }
            return EstimatePropagatorBetaCore(rets);
        }

        /// <summary>
        /// Fits how the mean absolute price difference over lag trades scales with lag, for lags 1
        /// to min(10, n/3), as the negated log-log slope clamped to 0.1..2. Example: 0.5 at lag 1
        /// and 0.25 at lag 4 give a slope of -0.5 and a beta of 0.5. Fewer than LifecycleLookback
        /// prices, or fewer than three usable lags, return 0.5.
        /// </summary>
        static double EstimatePropagatorBetaCore(double[] rets)
        {
            int n = rets.Length;
            if (n < LifecycleLookback) return 0.5;

            double sumLogK = 0, sumLogA = 0;
            double sumLogKLogA = 0, sumLogKSq = 0;
            int validLags = 0;

            for (int lag = 1; lag <= System.Math.Min(10, n / 3); lag++)
            {
                double absDeltaSum = 0;
                int count = 0;
                for (int i = lag; i < n; i++)
                {
                    double absDelta = System.Math.Abs(rets[i] - rets[i - lag]);
                    absDeltaSum += absDelta;
                    count++;
                }

                if (count < 5) continue;
                double avgAbsDelta = absDeltaSum / count;
                if (avgAbsDelta < 1e-10) continue;

                double logK = System.Math.Log(lag);
                double logA = System.Math.Log(avgAbsDelta);

                sumLogK += logK;
                sumLogA += logA;
                sumLogKLogA += logK * logA;
                sumLogKSq += logK * logK;
                validLags++;
            }

            if (validLags < 3) return 0.5;

            double meanLogK = sumLogK / validLags;
            double meanLogA = sumLogA / validLags;
            double numSlope = sumLogKLogA / validLags - meanLogK * meanLogA;
            double varLogK = sumLogKSq / validLags - meanLogK * meanLogK;

            double beta = -(numSlope / (varLogK + 1e-10));
            return System.Math.Max(0.1, System.Math.Min(2.0, beta));
        }

        /// <summary>
        /// Searches delays 0 to 20 for the highest score of exp(-k/5) minus sigma × (k + 1)^-beta,
        /// with beta taken from the price buffer. Example: sigma 2 and beta 0.5 score -1 at k = 0,
        /// about -0.451 at k = 3, -0.445 at k = 4 and -0.449 at k = 5, so 4 is returned. A
        /// nonpositive sigma returns 0.
        /// </summary>
        internal int ComputeOptimalEntryDelayArgmax(double sigma)
        {
            if (sigma <= 0) return 0;

            double beta = EstimatePropagatorBeta();
            double propLifetime = sigma;
            double omega = 5.0;
            int bestK = 0;
            double bestEQ = double.MinValue;

            for (int k = 0; k <= 20; k++)
            {
                double hmmWeight = System.Math.Exp(-k / omega);
                // The impact still present after k bars decays as (k + 1)^-beta, so a later k
                // wins when the impact has fallen by more than the exp(-k/5) signal weight.
                // Ties keep the smaller k because the comparison is strict.
                double impactAtK = propLifetime * System.Math.Pow(k + 1, -beta);
                double eQ = hmmWeight - impactAtK;

                if (eQ > bestEQ)
                {
                    bestEQ = eQ;
                    bestK = k;
                }
            }

            return bestK;
        }
    }
}
