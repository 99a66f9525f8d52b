using System;
using System.Collections.Generic;
using System.Globalization;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Half-life of the exponential weighting in the time-decayed delta. At 5 s, a tick 10 s
        /// old counts a quarter.
        /// </summary>
        [TradingPlatform.BusinessLayer.InputParameterAttribute("Time-decay delta half-life seconds", 527, 1.0, 60.0, 0.5, 1, (object[])null)]
        public double TimeDecayHalfLifeSec;

        [TradingPlatform.BusinessLayer.InputParameterAttribute("Regime: enable regime×strategy filter (HMM-based counter suppression)", 503, int.MinValue, int.MaxValue, 0.01, 2, (Object[])null)]
        public bool RegimeStrategyFilterEnabled;

        // Square-root impact law defaults: daily sigma in bps and daily volume (as EstimateImpact's fallbacks).
        private const double SqrtLawDefaultSigma = 150.0, SqrtLawDefaultDailyVol = 300000.0;
        private double _prevBarHmmPNormal;

        // ========================================================================
        // Signal Context Integration — microstructure context build
        // ========================================================================
        internal IndicatorSettingsState BuildMicroModulationContext(
            DateTime signalTimeUtc, int signalDirection, bool signalIsCounter,
            App.Planning.Session barContext,
            IReadOnlyDictionary<int, App.Planning.IndicatorState> snapshotStore)
        {
            var ctx = new IndicatorSettingsState();
            // The diagnostics are reset and the entry counter is bumped before any gate, so even
            // an early-returned call leaves -1/NaN/0 markers and is counted.
            _diagAbsTapeWindowCount = -1;
            _diagAbsBarToTapeGapSec = double.NaN;
            _diagAbsConditionsMet = 0;
            _diagAbsLastGrade = -1;
            _diagAbsBuildEntries++;
            // Without a runtime or ready subscriptions, the freshly constructed context is
            // returned with no field computed.
            if (MicroRuntime == null || !MicroSubscriptionsReady) return ctx;

            // Tape needs at least 10 points, but the book needs only one. The build continues if
            // either source is present.
            var hasTape = MicroRuntime.Points.Count >= 10;
            var hasBook = MicroRuntime.Bars.Count >= 1;
            if (!hasTape && !hasBook) return ctx;

            // Diagnose tape→signal continuity gap to explain low absorber_cond counts.
            if (hasTape)
            {
                // The gap is positive when the last tape print precedes the signal. It stays NaN
                // without tape or a last tick.
                var gapTape = TapeLast();
                if (gapTape != null)
                    _diagAbsBarToTapeGapSec = (signalTimeUtc - gapTape.Time).TotalSeconds;
            }

            // These are reached only after the gates above, so an early-returned context never has
            // them set here.
            ctx.A = true;
            ctx.a = signalIsCounter;

            // Cached values change only when the new value is positive, so a zero-volume or
            // zero-range bar keeps the previous one. The impact ratio and scaledSigma below read
            // these cached fields, not barContext.
            if (barContext.volume > 0.0) _lastVolume15min = barContext.volume;

            var sigma15m = barContext.high - barContext.low;
            if (sigma15m > 0.0) _lastSigma15min = sigma15m;

            int windowSec = 10;
            double tickSize = 0.01;
            if (Symbol != null && Symbol.TickSize > 0.0)
                tickSize = Symbol.TickSize;

            // Bar-level features from barContext + snapshot store
            double rangeRatio = 0.0;
            double rangeSpan = barContext.high - barContext.low;
            if (rangeSpan > 0.0)
                rangeRatio = Math.Abs(barContext.close - barContext.open) / rangeSpan;

            double barVolume = barContext.volume;

            double barMa20Vol = 0.0;
            double barMa5Vol = 0.0;
            double prevBarClose = 0.0;
            double l1Range = 0.0;
            double l0Range = 0.0;
            double squeezeRatio = 0.0;
            double barBollingerWidth = 0.0;
            bool barBollingerSqueeze = false;
            if (snapshotStore != null && barContext.absoluteIndex > 1)
            {
                double vol20Sum = 0.0;
                int vol20Count = 0;
                double vol5Sum = 0.0;
                int vol5Count = 0;
                for (int i = 1; i <= 20; i++)
                {
                    // Bars are probed, and missing or null snapshots are skipped. The
                    // averages divide by the number found, not by 20 or 5.
                    int absIdx = barContext.absoluteIndex - i;
                    if (snapshotStore.TryGetValue(absIdx, out var snap) && snap != null)
                    {
                        vol20Sum += snap.Volume;
                        vol20Count++;
                        if (i <= 5)
                        {
                            vol5Sum += snap.Volume;
                            vol5Count++;
                        }
                    }
                }
                if (vol20Count > 0) barMa20Vol = vol20Sum / vol20Count;
                if (vol5Count > 0) barMa5Vol = vol5Sum / vol5Count;

                if (snapshotStore.TryGetValue(barContext.absoluteIndex - 1, out var prevSnap) && prevSnap != null)
                    prevBarClose = prevSnap.Low;

                // Zone data proxy from snapshot store
                double zone6RangeH = barContext.high;
                // The near zone starts from the current bar's own high/low and only widens. The far
                // zone starts from sentinels (0 and MaxValue) that the check below uses to tell
                // whether any of bars 6..10 were found.
                double zone6RangeL = barContext.low;
                double zone16RangeH = 0.0;
                double zone16RangeL = double.MaxValue;

                // Last 10 bars: first 5 extend the near zone, the rest the far zone
                for (int i = 1; i <= 10; i++)
                {
                    int absIdx = barContext.absoluteIndex - i;
                    if (snapshotStore.TryGetValue(absIdx, out var snap) && snap != null)
                    {
                        if (i <= 5)
                        {
                            if (snap.High > zone6RangeH) zone6RangeH = snap.High;
                            if (snap.Low < zone6RangeL) zone6RangeL = snap.Low;
                        }
                        else
                        {
                            if (snap.High > zone16RangeH) zone16RangeH = snap.High;
                            if (snap.Low < zone16RangeL) zone16RangeL = snap.Low;
                        }
                    }
                }

                // The near zone contains the current bar, so l0Range is never below rangeSpan and
                // the width ratio stays in 0..1. For example, a current span of 2 inside a
                // near-zone span of 5 gives 0.4.
                l0Range = zone6RangeH - zone6RangeL;
                if (zone16RangeL < double.MaxValue && zone16RangeH > 0.0)
                    l1Range = zone16RangeH - zone16RangeL;

                // Bollinger squeeze
                if (l1Range > 0.0) squeezeRatio = 0.382;

                // Bollinger width (normalized)
                if (l0Range > 0.0 && rangeSpan > 0.0)
                    barBollingerWidth = Math.Min(1.0, rangeSpan / l0Range);
            }

            // Micro detectors
            if (hasTape)
            {
                // Absorption Pointer
                ctx.cdp = DetectAbsorption(signalTimeUtc, windowSec, signalDirection);
                ctx.D = EstimateBypassBuildup(ctx.cdp, signalTimeUtc, windowSec);
                // A null detector result leaves these fields at 0.
                ctx.d = ctx.cdp != null ? ctx.cdp.Threshold : 0.0;
                ctx.k = ctx.cdp != null ? ctx.cdp.Score : 0.0;

                // Exhaustion Pointer
                ctx.cdq = DetectExhaustion(
                    signalTimeUtc, windowSec, signalDirection,
                    l1Range, l0Range, squeezeRatio, barBollingerWidth,
                    rangeRatio, barVolume, barMa20Vol, barBollingerSqueeze);
                ctx.ceh = ctx.cdq != null ? ctx.cdq.Streak : 0;
                ctx.f = ctx.cdq != null ? ctx.cdq.Strength : 0.0;
                ctx.L = ctx.cdq != null ? ctx.cdq.Drift : 0.0;
            }

            // HMM observation for this bar
            double barAlpha = sigma15m > 0.0 ? sigma15m / (barContext.close > 0.0 ? barContext.close : 1.0) * 10000.0 : 40.0;

            // Get imbalance from book snapshot if available
            double imbalanceVal = 0.0;
            // imbalanceVal = (prev - now) / now over Median+Typical. For example, prev 100 and now
            // 80 give 0.25. It stays 0 when the two snapshots are unavailable or now is not
            // positive.
            if (BookLast2(out var _bidPrev, out var _bookNow))
            {
                double bidNow = _bookNow.Median + _bookNow.Typical;
                double bidPrev = _bidPrev.Median + _bidPrev.Typical;
                imbalanceVal = bidNow > 0.0 ? (bidPrev - bidNow) / bidNow : 0.0;
            }

            // These fallbacks apply when no book snapshot exists or omega is not positive, so
            // HmmUpdate always gets a finite spread and omega.
            double bookSpread = 1.5;
            var bookNow2 = BookLast();
            if (bookNow2 != null) bookSpread = bookNow2.High;
            double bookOmega = OmegaGetCurrent();
            if (bookOmega <= 0.0) bookOmega = 1.2;
            double bookLambda = LambdaGetCurrent();
            // The HMM advances once per call here, before HmmGetProb* is read further down, so l,
            // M and m already include this bar's observation.
            HmmUpdate(barAlpha, imbalanceVal, bookSpread, bookOmega, bookLambda);

            // VPIN → BOCPD (online event-driven)
            if (VpinState != null)
            {
                ctx.cdr = GetVpinResult();

                // BOCPD: process VPIN buckets → update last_max_prob
                if (BocpdState != null)
                {
                    // BOCPD buckets are processed only when VPIN state exists, so cds keeps its
                    // default without VPIN even if BocpdState is set.
                    BocpdProcessBuckets();
                    ctx.cds = GetBocpdResult();
                }
            }

            // Time quality diagnostics
            ctx.cdt = EvaluateTimeQuality(signalTimeUtc);

            // LVN proximity from sweep levels and profile sources
            if (hasTape && barContext.compositeLvn.A)
            {
                var sweepLevels = new List<double>();
                var levelSources = new List<double>();

                // Level a is used only when both B and b are positive.
                if (barContext.compositeLvn.B > 0.0 && barContext.compositeLvn.b > 0.0)
                    sweepLevels.Add(barContext.compositeLvn.a);
                if (barContext.compositeLvn.ghs)
                    sweepLevels.Add((barContext.compositeLvn.F + barContext.compositeLvn.f) * 0.5);
                if (barContext.compositeLvn.ghu)
                    sweepLevels.Add((barContext.compositeLvn.g + barContext.compositeLvn.H) * 0.5);

                if (barContext.compositeLvn.ghw)
                {
                    levelSources.Add(barContext.compositeLvn.I);
                    levelSources.Add(barContext.compositeLvn.i);
                }

                double currentPrice = barContext.compositeLvn.b;
                double currentThreshold = barContext.compositeLvn.B;

                // When no level source is present, ScoreLvnProximity is not called and cdu keeps
                // its default.
                if (sweepLevels.Count > 0 || levelSources.Count > 0)
                {
                    ctx.cdu = ScoreLvnProximity(
                        signalTimeUtc, windowSec,
                        sweepLevels.ToArray(),
                        levelSources.ToArray(),
                        currentPrice,
                        currentThreshold,
                        tickSize);
                }
            }

            // Spring detection + Flip
            if (hasTape)
            {
                ctx.cdw = DetectSpring(
                    signalTimeUtc, windowSec,
                    prevBarClose, barContext.low, barContext.close,
                    tickSize, barMa5Vol);
                ctx.cdx = DetectFlip(signalTimeUtc, windowSec);
            }

            // Entropy
            if (EntropyState != null)
                ctx.cdy = ComputeEntropy();

            // Phase transition
            if (hasTape)
                ctx.cdz = DetectPhaseTransition(signalTimeUtc, windowSec);

            // Trend evaluation from swing legs
            if (hasTape && snapshotStore != null && snapshotStore.Count >= 6)
            {
                // This needs at least 6 stored snapshots and at least 3 extracted legs before the
                // trend is evaluated.
                var swingLegs = ExtractSwingLegs(snapshotStore, barContext.absoluteIndex, SwingLegLookback);
                if (swingLegs.Count >= 3)
                    ctx.cdv = EvaluateTrend(
                        swingLegs,
                        signalTimeUtc, windowSec,
                        ctx.cdp);
            }

            // Square-Root Law impact
            if (ctx.cds.CpProb > 0.0)
            {
                // Without a positive RunLengthEstimate, the lot size is scaled from CpProb. For example, 0.2 gives
                // 1000.
                double largeLotSize = ctx.cds.RunLengthEstimate > 0.0 ? ctx.cds.RunLengthEstimate : ctx.cds.CpProb * 5000.0;
                ctx.cec = EstimateImpact(SqrtLawDefaultSigma, largeLotSize, SqrtLawDefaultDailyVol);
            }

            // Dynamic target/stop from liquidity levels
            if (barContext.compositeLvn.A && signalDirection != 0)
            {
                double entryBar  = barContext.close;

                var levels   = new List<double>();

                if (barContext.compositeLvn.ghw)  { levels.Add(barContext.compositeLvn.I); levels.Add(barContext.compositeLvn.i); }
                if (barContext.compositeLvn.B > 0.0) levels.Add(barContext.compositeLvn.B);
                if (barContext.compositeLvn.b > 0.0) levels.Add(barContext.compositeLvn.b);
                if (barContext.compositeLvn.ghs)  { levels.Add(barContext.compositeLvn.F); levels.Add(barContext.compositeLvn.f); }
                if (barContext.compositeLvn.ghu)  { levels.Add(barContext.compositeLvn.g); levels.Add(barContext.compositeLvn.H); }

                // A target/stop needs at least two candidate levels.
                if (levels.Count >= 2)
                {
                    ctx.ceb = ComputeDynamicTargetStop(
                        entryBar, signalDirection,
                        levels.ToArray(), tickSize);
                }
            }

            // Liquidity cascade breaker
            ctx.ced = EvaluateLiquidityCascade(ctx.cdp, ctx.cdr, default);

            // OFI, book imbalance, microprice, pressure ratio
            if (hasBook)
            {
                var bookWindow = GetBookWindow(signalTimeUtc, windowSec);
                if (bookWindow.Count >= 2)
                {
                    // Prev is taken from the last element and current from index 0, so this
                    // depends on GetBookWindow's ordering. Swapping them changes the sign of ofi
                    // and the value of book_imbalance.
                    var prevSnap = bookWindow[bookWindow.Count - 1];
                    var currSnap = bookWindow[0];

                    ctx.cef = prevSnap.Spread - currSnap.Spread; // ofi
                    ctx.ceg = prevSnap.Median + prevSnap.Typical; // microprice
                    double currMid = currSnap.Median + currSnap.Typical;
                    ctx.B = currMid > 0.0 ? (ctx.ceg - currMid) / currMid : 0.0; // book_imbalance
                }
                else if (bookWindow.Count == 1)
                {
                    // Single snapshot — set microprice only, leave OFI/imbalance as 0
                    var snap = bookWindow[0];
                    ctx.ceg = snap.Median + snap.Typical; // microprice
                }

                // Pressure ratio + pre-signal score
                if (bookWindow.Count >= 1)
                {
                    var snap = bookWindow[bookWindow.Count - 1];
                    // Depth above Median/Typical counts as removed, floored at 0. For example,
                    // Weighted 50, Median 30, Upper 40 and Typical 45 give removed 20 + 0, e =
                    // 20/90 ≈ 0.22, and F = 1.
                    double bidRemoved = Math.Max(0.0, snap.Weighted - snap.Median);
                    double askRemoved = Math.Max(0.0, snap.Upper - snap.Typical);
                    double totalDepth = snap.Weighted + snap.Upper;
                    ctx.e = totalDepth > 0.0 ? (bidRemoved + askRemoved) / totalDepth : 0.0; // pressure_removal_ratio
                    double rawPre = bidRemoved + askRemoved;
                    ctx.F = rawPre > 0.0 ? (bidRemoved - askRemoved) / rawPre : 0.0; // pre_signal_score
                }
            }

            // Session weight
            ctx.E = ComputeSessionWeight(signalTimeUtc);

            // EIA blackout window
            ctx.cei = IsEiaBlackoutWindow(signalTimeUtc) ? 1 : 0;

            // Lifecycle fatigue, phase and iceberg half ratio
            if (hasTape)
            {
                // The window is at least windowSec wide and needs 4 or more ticks.
                var lifecycleTapeWindow = GetTapeWindow(signalTimeUtc, Math.Max(windowSec, LifecycleLookback));
                int lifecycleWindowSize = lifecycleTapeWindow.Count;

                if (lifecycleWindowSize >= 4)
                {
                    int lastTripwireIdx = -1;
                    // This scans backwards for the most recent IsValid tick. If none exists, j and
                    // cem keep their defaults.
                    for (int i = lifecycleWindowSize - 1; i >= 0; i--)
                    {
                        if (lifecycleTapeWindow[i].IsValid)
                        {
                            lastTripwireIdx = i;
                            break;
                        }
                    }

                    if (lastTripwireIdx >= 0)
                    {
                        double lastTripwireAggression = lifecycleTapeWindow[lastTripwireIdx].Value;
                        double maxDeviation = 0.0;
                        for (int i = lastTripwireIdx + 1; i < lifecycleWindowSize; i++)
                        {
                            double deviation = Math.Abs(lifecycleTapeWindow[i].Value - lastTripwireAggression);
                            if (deviation > maxDeviation)
                                maxDeviation = deviation;
                        }
                        // This expresses the deviation in units of 0.01, so 0.03 gives 3. It is 0
                        // when the valid tick is the last one.
                        ctx.j = maxDeviation / 0.01;
                    }

                    if (lastTripwireIdx >= 0 && lastTripwireIdx < lifecycleWindowSize - 1)
                    {
                        double buildUpMag = lifecycleTapeWindow[lastTripwireIdx].Price;
                        double currentMag = 0.0;
                        for (int i = lastTripwireIdx + 1; i < lifecycleWindowSize; i++)
                            currentMag += lifecycleTapeWindow[i].Price;
                        // Set to 1 when volume after the valid tick falls under 30% of that tick's
                        // volume. For example, 100 followed by 25 gives 1.
                        ctx.cem = (buildUpMag > 0.0 && currentMag < buildUpMag * 0.3) ? 1 : 0;
                    }

                    // The halves are split by index, not time. With an odd count the middle tick
                    // lands in the second half. K is 0 when the first half has no ticks on the
                    // signal side.
                    int icebergMidpoint = lifecycleWindowSize / 2;
                    double icebergFirstHalf = 0.0;
                    double icebergSecondHalf = 0.0;
                    var icebergMethod = signalDirection != 0 ? signalDirection : 0;
                    if (icebergMethod != 0)
                    {
                        for (int i = 0; i < lifecycleWindowSize; i++)
                        {
                            if (lifecycleTapeWindow[i].Count != icebergMethod) continue;
                            if (i < icebergMidpoint)
                                icebergFirstHalf += lifecycleTapeWindow[i].Price;
                            else
                                icebergSecondHalf += lifecycleTapeWindow[i].Price;
                        }
                        ctx.K = icebergFirstHalf > 0.0
                            ? icebergSecondHalf / icebergFirstHalf
                            : 0.0;
                    }
                }
            }

            // Direction flips from the recent snapshot store
            if (snapshotStore != null && barContext.absoluteIndex > 0)
            {
                // The thresholds 0.05, 0.03 and 0.01 are absolute price units and are not scaled
                // by tickSize. A missing snapshot contributes 0.
                int decayLookback = 96;
                int decayLookback2 = 16;
                int decayLookback3 = 2;
                double price = barContext.close;

                int decay1 = 0;
                int decay2 = 0;
                int decay3 = 0;

                // Decay factor 1: direction over the last 96 bars
                if (snapshotStore.TryGetValue(barContext.absoluteIndex - decayLookback, out var macroSnap) && macroSnap != null)
                {
                    double macroDelta = price - macroSnap.Close;
                    if (macroDelta > 0.05) decay1 = 1;
                    else if (macroDelta < -0.05) decay1 = -1;
                }

                // Decay factor 2: direction over the last 16 bars
                if (snapshotStore.TryGetValue(barContext.absoluteIndex - decayLookback2, out var structSnap) && structSnap != null)
                {
                    double structDelta = price - structSnap.Close;
                    if (structDelta > 0.03) decay2 = 1;
                    else if (structDelta < -0.03) decay2 = -1;
                }

                // Decay factor 3: direction over the last 2 bars
                if (snapshotStore.TryGetValue(barContext.absoluteIndex - decayLookback3, out var intraSnap) && intraSnap != null)
                {
                    double intraDelta = price - intraSnap.Close;
                    if (intraDelta > 0.01) decay3 = 1;
                    else if (intraDelta < -0.01) decay3 = -1;
                }

                ctx.cen = decay1;
                ctx.ceo = decay2;
                ctx.cep = decay3;
                // The sum ranges from -3 to 3.
                ctx.ceq = decay1 + decay2 + decay3;
            }

            // Iceberg detection
            if (hasTape)
            {
                // The iceberg window is at least 30 seconds wide.
                var icebergTapeWindow = GetTapeWindow(signalTimeUtc, Math.Max(windowSec, 30));
                DetectIcebergPattern(icebergTapeWindow, ref ctx);
            }

            // Absorber time confidence
            ctx.I = ComputeAbsorberTimeConfidence(
                ctx.cdp != null ? (int)ctx.cdp.WindowSettings : 0,
                signalTimeUtc);

            // Velocity, tape clustering, drift rate, market mode
            if (hasTape)
            {
                var tapeWindow = GetTapeWindow(signalTimeUtc, Math.Max(windowSec, 60));
                int twSize = tapeWindow.Count;
                if (twSize >= 6)
                {
                    // Velocity — time slope of cumulative delta
                    var firstX = tapeWindow[0].Time;
                    // Least-squares slope of cumulative signed volume against seconds since the
                    // first tick. For example, 10, 20, 30 at 0, 1, 2 s gives 10 per second. A zero
                    // denominator (all ticks at one timestamp) gives 0.
                    double sumT = 0.0, sumD = 0.0, sumTD = 0.0, sumT2 = 0.0;
                    var cd = 0.0;
                    for (int i = 0; i < twSize; i++)
                    {
                        double dt = (tapeWindow[i].Time - firstX).TotalSeconds;
                        cd += tapeWindow[i].Count * tapeWindow[i].Price;
                        sumT += dt;
                        sumD += cd;
                        sumTD += dt * cd;
                        sumT2 += dt * dt;
                    }
                    double denom = twSize * sumT2 - sumT * sumT;
                    ctx.g = denom > 1e-9 ? (twSize * sumTD - sumT * sumD) / denom : 0.0;

                    // Tape clustering
                    int sameDirCount = 0;
                    // H averages Count, not Price, over IsValid ticks.
                    double sizeSum = 0.0;
                    for (int i = 0; i < twSize; i++)
                    {
                        if (!tapeWindow[i].IsValid) continue;
                        sameDirCount++;
                        sizeSum += tapeWindow[i].Count;
                    }
                    ctx.H = sameDirCount > 0 ? sizeSum / sameDirCount : 0.0;

                    // Drift rate — CoV of volume over 6 equal time bins
                    int numBins = 6;
                    double[] binValues = new double[numBins];
                    double lastTs = (tapeWindow[twSize - 1].Time - firstX).TotalSeconds;
                    // The range is floored at 0.01 s, so ticks sharing one timestamp all fall in
                    // bin 0. The last tick has ratio 1 and is clamped into bin 5. For example, a
                    // 30 s span with a tick at 14 s gives 2.8, which is bin 2.
                    double tsRange = Math.Max(0.01, lastTs);
                    for (int i = 0; i < twSize; i++)
                    {
                        double elapsed = (tapeWindow[i].Time - firstX).TotalSeconds;
                        double ratio = elapsed / tsRange;
                        int bin = (int)Math.Min(numBins - 1, Math.Max(0.0, ratio * numBins));
                        binValues[bin] += tapeWindow[i].Price;
                    }
                    double meanBin = 0.0;
                    for (int i = 0; i < numBins; i++) meanBin += binValues[i];
                    meanBin /= numBins;
                    double variance = 0.0;
                    if (meanBin > 0.0)
                    {
                        for (int i = 0; i < numBins; i++)
                        {
                            double diff = binValues[i] - meanBin;
                            variance += diff * diff;
                        }
                        variance /= numBins;
                        ctx.cej = Math.Sqrt(variance) / meanBin; // CoV as drift rate
                    }

                    // Market mode composite
                    double modeInactiveTerm = Math.Min(1.0, ctx.cej / 1.2);
                    double modeTransitionTerm = Math.Min(1.0, Math.Abs(ctx.g) / ModeTransitionDelta);
                    double modeMeanTerm = Math.Abs(ctx.H);
                    double modeGaugeDistance = Math.Min(1.0, Math.Abs(ctx.cef) / 0.5);

                    // The weights sum to 1.0, but modeMeanTerm is not capped, so the outer clamp
                    // is what keeps h in 0..1.
                    ctx.h = Math.Max(0.0, Math.Min(1.0, 0.25 * modeInactiveTerm + 0.3 * modeTransitionTerm + 0.25 * modeMeanTerm + 0.2 * modeGaugeDistance));
                }
            }

            // Tape-to-microprice ratio, buy share and time-decayed delta
            if (hasTape && hasBook)
            {
                var decayTapeWindow = GetTapeWindow(signalTimeUtc, windowSec);
                double tapeVolume = 0.0;
                for (int i = 0; i < decayTapeWindow.Count; i++) tapeVolume += decayTapeWindow[i].Price;
                // ctx.ceg comes from the book block above. With no book window, microprice is 0
                // and b stays 0.
                double microprice = ctx.ceg;
                ctx.b = microprice > 0.0 ? tapeVolume / microprice : 0.0;

                double buyVolume = 0.0;
                double sellVolume = 0.0;
                // decayRate = ln2 / halfLife. With a 2 s half-life, a tick 2 s old weighs 0.5 and
                // one 4 s old weighs 0.25. Ticks stamped after the signal are left out of the
                // decayed delta but still counted in buy and sell volume.
                double decayRate = TimeDecayHalfLifeSec > 0.0 ? Math.Log(2.0) / TimeDecayHalfLifeSec : 0.0;
                double decayedDelta = 0.0;
                for (int i = 0; i < decayTapeWindow.Count; i++)
                {
                    var tick = decayTapeWindow[i];
                    if (tick.Count > 0) buyVolume += tick.Price;
                    else if (tick.Count < 0) sellVolume += tick.Price;
                    double ageSec = (signalTimeUtc - tick.Time).TotalSeconds;
                    if (ageSec >= 0.0 && decayRate > 0.0)
                    {
                        double weight = Math.Exp(-decayRate * ageSec);
                        decayedDelta += weight * (tick.Count * tick.Price);
                    }
                }
                double sidedVolume = buyVolume + sellVolume;
                // The buy share is 0.5 when no sided volume exists.
                ctx.C = sidedVolume > 0.0 ? buyVolume / sidedVolume : 0.5;
                ctx.c = decayedDelta;
            }

            // Meta-management from true ranges of the last 20 bars
            if (snapshotStore != null && snapshotStore.Count >= 20)
            {
                double atr14Sum = 0.0;
                int atr14Count = 0;
                double atr20Sum = 0.0;
                int atr20Count = 0;
                var trueRanges = new List<double>();
                for (int i = 1; i <= 20; i++)
                {
                    // Each true range needs both the bar and the bar before it. The store-size
                    // check does not guarantee these exact indices exist.
                    if (snapshotStore.TryGetValue(barContext.absoluteIndex - i, out var barSnap) && barSnap != null
                        && snapshotStore.TryGetValue(barContext.absoluteIndex - i - 1, out var priorSnap) && priorSnap != null)
                    {
                        double trueRange = Math.Max(barSnap.High - barSnap.Low,
                            Math.Max(Math.Abs(barSnap.High - priorSnap.Close), Math.Abs(barSnap.Low - priorSnap.Close)));
                        trueRanges.Add(trueRange);
                        atr20Sum += trueRange;
                        atr20Count++;
                        if (i <= 14)
                        {
                            atr14Sum += trueRange;
                            atr14Count++;
                        }
                    }
                }
                // At least 10 of the 14 most recent true ranges are required. Every one of those
                // also counts toward atr20.
                if (atr14Count >= 10)
                {
                    double atr14 = atr14Sum / atr14Count;
                    double atr20 = atr20Count > 0 ? atr20Sum / atr20Count : atr14;
                    double atrCv = 0.0;
                    if (trueRanges.Count >= 10 && atr20 > 0.0)
                    {
                        double squares = 0.0;
                        for (int i = 0; i < trueRanges.Count; i++)
                            squares += (trueRanges[i] - atr20) * (trueRanges[i] - atr20);
                        // Population std divided by the 20-bar mean. For example, ranges 1 and 3
                        // with mean 2 give CV 0.5.
                        atrCv = Math.Sqrt(squares / trueRanges.Count) / atr20;
                    }
                    // The ATRs are passed in ticks: 0.05 at a 0.01 tick gives 5.
                    ctx.cee = EvaluateMetaManagement(new double[0], 0.0, 0.0, 0.0, 0,
                        atr14 / tickSize, atr20 / tickSize, atrCv, new int[0], new double[0]);
                }
            }

            // Regime filter and HMM probabilities
            ctx.cer = RegimeStrategyFilterEnabled;
            // N must be read from _prevBarHmmPNormal before it is overwritten with this call's
            // value. Reordering these two lines would make N equal to l.
            ctx.l = HmmGetProbNormal();
            ctx.M = HmmGetProbStress();
            ctx.m = HmmGetProbCrisis();
            ctx.N = _prevBarHmmPNormal;
            _prevBarHmmPNormal = ctx.l;
            ctx.n = OmegaGetCurrent();
            ctx.ces = MetaorderGetActiveDirection();
            ctx.cet = MetaorderIsLargeDuration(0);
            ctx.ceu = LambdaIsHigh(2.0);
            ctx.p = LambdaGetCurrent();

            // Impact ratio of the last 3 seconds of volume
            if (hasTape && _lastSigma15min > 0.0 && _lastVolume15min > 0.0)
            {
                double recentVolume = 0.0;
                var recentCutoff = signalTimeUtc.AddSeconds(-3.0);
                var recentTape = TapeSnapshot();
                // The backward scan stops at the first tick older than the cutoff, so it assumes
                // the snapshot is time-ordered; null slots are skipped without stopping.
                for (int i = recentTape.Length - 1; i >= 0; i--)
                {
                    var tick = recentTape[i];
                    if (tick == null) continue;
                    if (tick.Time < recentCutoff) break;
                    recentVolume += tick.Price;
                }
                if (recentVolume > 0.0)
                {
                    // impactRef uses a volume ratio of 1, so sigma cancels and O is
                    // sqrt(recentVolume / _lastVolume15min) clamped to 0.5..2. For example, 40
                    // recent against 160 gives sqrt(0.25) = 0.5.
                    double impactNow = 0.5 * _lastSigma15min * Math.Sqrt(recentVolume / _lastVolume15min);
                    double impactRef = 0.5 * _lastSigma15min * Math.Sqrt(1.0);
                    ctx.O = impactRef > 0.0 ? Math.Max(0.5, Math.Min(2.0, impactNow / impactRef)) : 1.0;
                }
                else
                {
                    ctx.O = 1.0;
                }
            }
            else
            {
                ctx.O = 1.0;
            }

            double omegaNow = ctx.n;
            // Omega above 1 gives +0.15, strictly between 0 and 0.2 gives -0.15, and otherwise 0.
            if (omegaNow > 1.0) ctx.o = 0.15;
            else if (omegaNow > 0.0 && omegaNow < 0.2) ctx.o = -0.15;
            else ctx.o = 0.0;

            // Sign agreement of count, sqrt-volume and volume deltas
            if (hasTape)
            {
                double signCount = 0.0;
                double signSqrtVolume = 0.0;
                double signVolume = 0.0;
                var signCutoff = signalTimeUtc.AddSeconds(-windowSec);
                var signTape = TapeSnapshot();
                for (int i = signTape.Length - 1; i >= 0; i--)
                {
                    var tick = signTape[i];
                    if (tick == null) continue;
                    if (tick.Time < signCutoff) break;
                    int sign = tick.Count;
                    if (sign == 0) continue;
                    double size = tick.Price;
                    signCount += sign;
                    signSqrtVolume += sign * Math.Sqrt(size);
                    signVolume += sign * size;
                }
                int countSign = signCount > 0.0 ? 1 : signCount < 0.0 ? -1 : 0;
                int sqrtSign = signSqrtVolume > 0.0 ? 1 : signSqrtVolume < 0.0 ? -1 : 0;
                int volumeSign = signVolume > 0.0 ? 1 : signVolume < 0.0 ? -1 : 0;
                // Equality is transitive, so two matching pairs force the third: agreement can
                // only be 0, 1 or 3. Any disagreement therefore yields the -99 sentinel, and 0 is
                // reached only when all three sums are zero, i.e. no signed ticks in the window.
                int agreement = (countSign == sqrtSign ? 1 : 0) + (sqrtSign == volumeSign ? 1 : 0) + (countSign == volumeSign ? 1 : 0);
                if (agreement == 3 && countSign != 0) ctx.cev = countSign;
                else if (agreement <= 1) ctx.cev = -99;
                else ctx.cev = 0;
            }

            // If the three probabilities sum to 1, P lies between 15 and 40.
            ctx.P = 40.0 * ctx.l + 25.0 * ctx.M + 15.0 * ctx.m;
            ctx.Q = HurstGetCurrent();
            ctx.q = HurstGetSignAutocorr(1);
            double entropyRaw = ctx.cdy.Value;
            double entropyOmega = ctx.n;
            ctx.R = ComputeAdjustedEntropy(entropyRaw, entropyOmega);
            ctx.r = VpinComputeIaHalf();
            ctx.S = PropagatorGetReflexivity();
            ctx.s = MultiImbalanceGet(3.0);
            ctx.T = MultiImbalanceGet(30.0);

            // 1% of the cached sigma, or 0.01 when none is cached. For example, sigma 2 gives 0.02
            // and expectedVariance 0.02² × 15 = 0.006.
            double scaledSigma = _lastSigma15min > 0.0 ? _lastSigma15min * 0.01 : 0.01;
            double volumeOrOne = _lastVolume15min > 0.0 ? _lastVolume15min : 1.0;
            ctx.cew = ComputeOptimalEntryDelayArgmax(scaledSigma);
            ctx.t = ComputeAdverseSelectionCost(_lastVolume15min > 0.0 ? 1.0 : 0.0, scaledSigma, volumeOrOne);
            ctx.U = ResilienceState?.SmoothedRecoverySeconds ?? 0.0;
            ctx.u = ComputeFuelIndex();
            ctx.V = ComputeStabilityIndex();
            ctx.v = ComputeDepthImpactMultiplier();
            ctx.W = ComputePostMetaorderDecay();
            ctx.w = EstimateLobAlpha();
            ctx.X = ComputeOrderBalanceRatio();
            ctx.x = ComputeChildVolStd();
            ctx.Y = ComputeMetaorderArrivalRate();

            double predictedVol = PredictVolatility(15, scaledSigma, ctx.r);
            double expectedVariance = scaledSigma * scaledSigma * 15.0;
            ctx.y = ComputeVolatilityAnomaly(expectedVariance, predictedVol);
            ctx.Z = EstimatePermanentImpactFraction();

            // prevBarClose is 0 when the previous snapshot was missing, which floors the depth at
            // 0. For example, 100.05 against B 100.00 at a 0.01 tick gives 5 ticks.
            double springDepthTicks = tickSize > 0.0 ? Math.Max(0.0, prevBarClose - barContext.low) / tickSize : 0.0;
            double springSigma = _lastSigma15min > 0.0 ? _lastSigma15min : 1.0;
            double springBarVolume = barVolume > 0.0 ? barVolume : 1.0;
            ctx.z = ComputeNormalizedSpringDepth(springDepthTicks, springSigma, springBarVolume, volumeOrOne);
            ctx.aA = ComputeSpringOmegaRecovery();
            ctx.aa = ComputeAdverseSelectionTicks(scaledSigma, volumeOrOne);
            ctx.aB = ComputeLiquidityMode();
            ctx.ab = ComputeCrossMetaorderScore();
            ctx.aC = ComputeFractionalD();
            ctx.ac = PredictNextSignProb();
            ctx.aD = ComputeMetaorderDirectionBias(signalDirection);
            ctx.cex = DetectLargeParticipant();
            ctx.ad = EstimatePropagatorBeta();
            ctx.aE = EstimateSignDecayGamma();
            ctx.ae = ComputeSpringPropagatorConfidence();
            ctx.cey = ComputeDynamicBucketSize();
            ctx.aF = ComputeVpinDynamicThreshold(ctx.l, ctx.M, ctx.m);
            ctx.af = ComputeMetaorderSignCorrelation();
            ctx.aG = ComputeFeedbackRatio();
            // The change is read before UpdatePrevArrivalRate stores the current rate. Swapping
            // the two calls would compare the rate with itself.
            ctx.ag = ComputeArrivalRateChange();
            UpdatePrevArrivalRate();
            ctx.aH = ComputeTempImpactT1Adjust();
            ctx.ah = ComputeMidPriceSignBias();

            // Logged only after every field is filled, so the log reflects the returned context.
            MicroLogSignalContext(ctx, signalDirection, signalIsCounter);
            return ctx;
        }

        /// <summary>
        /// Walks from bar currentAbsIndex-lookback to the current bar, skipping missing ones, and
        /// cuts legs at reversals of at least 3 ticks.
        /// </summary>
        internal List<SwingLeg> ExtractSwingLegs(
            IReadOnlyDictionary<int, App.Planning.IndicatorState> snapshotStore,
            int currentAbsIndex, int lookback)
        {
            var legs = new List<SwingLeg>();
            double tickSize = 0.01;
            if (Symbol != null && Symbol.TickSize > 0.0)
                tickSize = Symbol.TickSize;
            double reversalThreshold = 3.0 * tickSize;

            // Extract close prices from recent bars
            var closes = new List<App.Planning.IndicatorState>();
            for (int i = lookback; i >= 0; i--)
            {
                int absIdx = currentAbsIndex - i;
                if (snapshotStore.TryGetValue(absIdx, out var snap) && snap != null)
                    closes.Add(snap);
            }

            // Fewer than 4 available bars returns an empty list.
            if (closes.Count < 4) return legs;

            // Simple swing detection: find direction reversals
            bool isRising = closes[1].High > closes[0].High;
            double legStart = isRising ? closes[0].Low : closes[0].High;
            double legEnd = isRising ? closes[0].High : closes[0].Low;
            double legMass = closes[0].Volume;
            int legTicks = 1;

            for (int i = 1; i < closes.Count; i++)
            {
                var c = closes[i];
                bool extended = false;

                if (isRising)
                {
                    if (c.High > legEnd) { legEnd = c.High; extended = true; }
                    // A reversal counts only on a bar that did not extend the leg. The new leg
                    // starts at the old extreme, and its mass restarts with this bar's C.
                    if (legEnd - c.Low >= reversalThreshold && !extended)
                    {
                        legs.Add(new SwingLeg
                        {
                            StartPrice = legStart, EndPrice = legEnd, PriceChange = legEnd - legStart,
                            TickCount = legTicks, Volume = legMass, Gap = 0.0,
                            IsImpulse = true
                        });
                        isRising = false;
                        legStart = legEnd;
                        legEnd = c.Low;
                        legMass = c.Volume;
                        legTicks = 1;
                        continue;
                    }
                }
                else
                {
                    if (c.Low < legEnd) { legEnd = c.Low; extended = true; }
                    if (c.High - legEnd >= reversalThreshold && !extended)
                    {
                        legs.Add(new SwingLeg
                        {
                            StartPrice = legStart, EndPrice = legEnd, PriceChange = legStart - legEnd,
                            TickCount = legTicks, Volume = legMass, Gap = 0.0,
                            IsImpulse = false
                        });
                        isRising = true;
                        legStart = legEnd;
                        legEnd = c.High;
                        legMass = c.Volume;
                        legTicks = 1;
                        continue;
                    }
                }

                legMass += c.Volume;
                legTicks++;
            }

            // Add final leg if it has meaningful size
            double finalSwingSize = isRising
                ? legEnd - legStart
                : legStart - legEnd;
            // The open final leg is kept only at half the reversal threshold or more, i.e. 1.5
            // ticks.
            if (finalSwingSize >= reversalThreshold * 0.5)
            {
                legs.Add(new SwingLeg
                {
                    StartPrice = legStart, EndPrice = legEnd, PriceChange = finalSwingSize,
                    TickCount = legTicks, Volume = legMass, Gap = 0.0,
                    IsImpulse = isRising
                });
            }

            return legs;
        }

        internal Contracts.BarStatistics BuildTapeFeatures(DateTime signalTimeUtc, int windowSec)
        {
            var features = new Contracts.BarStatistics();
            var tapeWindow = GetTapeWindow(signalTimeUtc, windowSec);
            // An empty window returns default features.
            if (tapeWindow.Count == 0) return features;

            var totalVol = 0.0;
            var netDelta = 0.0;
            var sameDirCount = 0;
            var maxTick = 0.0;
            var buyVol = 0.0;
            var sellVol = 0.0;

            for (int i = 0; i < tapeWindow.Count; i++)
            {
                var tape = tapeWindow[i];
                totalVol += tape.Price;
                netDelta += tape.Price * tape.Count;
                if (tape.IsValid) sameDirCount++;
                if (tape.Price > maxTick) maxTick = tape.Price;
                if (tape.Count > 0) buyVol += tape.Price;
                else if (tape.Count < 0) sellVol += tape.Price;
            }

            // A is called with a double here and with an int below, so the two calls resolve to
            // different overloads.
            features.A(totalVol);
            features.a(netDelta);
            features.A(sameDirCount);
            features.B(maxTick);
            // The shares are set only with volume. Ticks with Count 0 are in totalVol but in
            // neither share, so the two shares can sum to less than 1.
            if (totalVol > 0.0)
            {
                features.b(buyVol / totalVol);
                features.C(sellVol / totalVol);
            }

            return features;
        }

        internal Contracts.CoefficientSet BuildBookFeatures(DateTime signalTimeUtc, int windowSec)
        {
            var features = new Contracts.CoefficientSet();
            var latestSnapshot = GetLatestBookSnapshot(signalTimeUtc, windowSec);
            // With no snapshot in the window, the default features are returned.
            if (latestSnapshot == null) return features;

            features.A(latestSnapshot.Median);
            features.a(latestSnapshot.Typical);
            features.B(latestSnapshot.Spread);
            features.b(latestSnapshot.Range);
            features.C(latestSnapshot.Low);
            features.c(latestSnapshot.Volume);
            features.D(latestSnapshot.High);

            return features;
        }

        internal Contracts.IndicatorSettings BuildMicrostructureSnapshot(DateTime signalTimeUtc)
        {
            var snapshot = new Contracts.IndicatorSettings();
            snapshot.B(MicroSubscriptionAttempted);
            snapshot.b(MicroSubscriptionsReady);
            snapshot.C(MicroLevel2AttachSucceeded);
            snapshot.c(MicroLastAttachSucceeded);
            snapshot.B(MicroTapeCaptureCount);
            snapshot.b(MicroBookCaptureCount);
            snapshot.A(MicroRuntime == null ? 0 : MicroRuntime.Points.Count);
            snapshot.a(MicroRuntime == null ? 0 : MicroRuntime.Bars.Count);
            snapshot.D(HasRecentTapeData(signalTimeUtc, 3));
            snapshot.d(HasRecentBookData(signalTimeUtc, 3));
            snapshot.A(GetMicroLastTapeAgeSec(signalTimeUtc));
            snapshot.a(GetMicroLastBookAgeSec(signalTimeUtc));
            snapshot.a(GetMicroSubscriptionDiagnostic());
            snapshot.A(snapshot.ShowWicks && snapshot.LeftPadding > 0);

            if (snapshot.UseLogScale)
                snapshot.A(BuildTapeFeatures(signalTimeUtc, 3));

            snapshot.a(snapshot.ShowLastPriceLine && snapshot.RightPadding > 0);
            if (snapshot.ShowGrid)
                snapshot.A(BuildBookFeatures(signalTimeUtc, 3));

            // The invariant culture keeps numeric formatting independent of the machine locale.
            // The resource format must provide placeholders for all eight arguments.
            snapshot.A(string.Format(
                CultureInfo.InvariantCulture,
                Resources.TextResources.ou(),
                snapshot.UseLogScale ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                snapshot.LeftPadding,
                snapshot.Statistics.Minimum,
                snapshot.Statistics.Maximum,
                snapshot.Statistics.Count,
                snapshot.ShowGrid ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                snapshot.Parameters.Gamma));

            return snapshot;
        }
    }
}
