/*
 * Turns recent tape prints and book snapshots into microstructure features and scores, evaluates
 * the backtest rules on indicator bar snapshots, and carries a fired rule through to alerts, an
 * order and a tracked position. On each closed bar, ProcessAutoTradeIntentForClosedBar picks the
 * best rule, writes its levels and decision onto the bar, and exits or resolves the synthetic
 * position held in previewEngine. It sends alerts and, for a recent bar whose rule has auto-trade
 * on, arms the pending-signal fields. ProcessMicroStalkingOnUpdate then adds up direction-aligned
 * book scores and waits for a half-tick pullback before ExecutePendingSignal routes the order by
 * ExecutionMode and registers the position. The two live-bar handlers share one pair of throttle
 * fields, and the Telegram and Alert Hub sends run on worker tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using Strings = global::Resources.TextResources;
namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// The four per-rule auto-trade switches are read only through IsAutoTradeEnabledForRule.
        /// They decide whether a fired rule arms a pending entry; alerts go out for a fired rule
        /// whether or not its switch is on.
        /// </summary>
        [InputParameter("AutoTrade L1 enabled (default OFF, opt-in)", 273, minimum: -2147483648.0, maximum: 2147483647.0, increment: 0.01, decimalPlaces: 2)]
        public bool AutoTradeL1Enabled;
        [InputParameter("AutoTrade S1 enabled", 274, minimum: -2147483648.0, maximum: 2147483647.0, increment: 0.01, decimalPlaces: 2)]
        public bool AutoTradeS1Enabled;
        [InputParameter("AutoTrade L2 enabled", 275, minimum: -2147483648.0, maximum: 2147483647.0, increment: 0.01, decimalPlaces: 2)]
        public bool AutoTradeL2Enabled;
        [InputParameter("AutoTrade S2 enabled (default OFF, opt-in)", 276, minimum: -2147483648.0, maximum: 2147483647.0, increment: 0.01, decimalPlaces: 2)]
        public bool AutoTradeS2Enabled;
        /// <summary>
        /// Gates the live preview handler and, through TryOpenTelegramWindow, every Telegram send.
        /// Alert Hub channels do not depend on it.
        /// </summary>
        [InputParameter("Enable Telegram signal alerts", 310, minimum: -2147483648.0, maximum: 2147483647.0, increment: 0.01, decimalPlaces: 2)]
        public bool EnableTelegramAlerts;
        /// <summary>
        /// Read only in ExecutePendingSignal. Mode 1 publishes the intent, 2 sends it through
        /// Quantower, 3 does both. Mode 0 submits nothing and registers no position, but the
        /// pending signal is still cleared as executed.
        /// </summary>
        [InputParameter("Execution Mode (0=Signal, 1=IG, 2=Quantower, 3=Both)", 448, minimum: 0.0, maximum: 3.0, increment: 1.0, decimalPlaces: 0)]
        public int ExecutionMode;
        /// <summary>
        /// Has two roles. Its Order is the latest live bar snapshot, read by the live handlers and
        /// by GetCurrentMidPrice. Its other members hold the one synthetic active position:
        /// RegisterActivePosition writes them, and ClearActivePosition resets them.
        /// </summary>
        private readonly global::Trading.OrderState previewEngine = new global::Trading.OrderState();
        /// <summary>
        /// Shared by both live-bar handlers. It is set only when a rule fires, so a bar that
        /// produced no fire is evaluated again once the interval has passed.
        /// </summary>
        private DateTime lastLiveIntentBarTime;
        /// <summary>
        /// Stamped before the rule is evaluated, so a check that fires nothing still uses up one
        /// LiveIntentEvalInterval for both live handlers.
        /// </summary>
        private DateTime lastLiveIntentEvalTime;
        /// <summary>
        /// Throttles the stalker to one check per second. It is reset to MinValue when a signal is
        /// armed, so the first check runs on the next update.
        /// </summary>
        private DateTime _lastStalkCheckUtc;
        // The armed entry waiting for its micro trigger, and the Telegram send windows.
        private global::App.Planning.IndicatorState _pendingSnapshot;
        private string _pendingSymbol;
        private double _pendingTickSize, _pendingCumAlignedScore, _pendingPullbackBasePrice;
        /// <summary>
        /// +1 for a long pending entry, -1 for a short, 0 when nothing is pending. The stalker
        /// multiplies book scores by it, so both sides share one threshold.
        /// </summary>
        private int _pendingDirection;
        /// <summary>
        /// The armed flag marks the second stalking stage. The base price is the extreme that the
        /// stage trails, and a pullback is measured from it.
        /// </summary>
        private bool _pendingPullbackArmed;
        /// <summary>
        /// The signal time drives the 450-second expiry in the stalker. The two Telegram stamps are
        /// the start points of the send windows checked by TryOpenTelegramWindow.
        /// </summary>
        private DateTime _pendingSignalTimeUtc, _telegramConfirmedSentUtc, _telegramPreviewSentUtc;
        /// <summary>
        /// Sums the tape window that GetTapeWindow returns for the signal time into one
        /// BarStatistics. When the window is empty or null, the result keeps its default values,
        /// and entryPrice and rt are not used.
        /// </summary>
        internal global::Contracts.BarStatistics BuildTapeFeatures(DateTime signalTimeUtc, double entryPrice, global::App.Planning.PlanState rt)
        {
            global::Contracts.BarStatistics features = new global::Contracts.BarStatistics();
            List<global::App.Planning.PricePoint> tape = GetTapeWindow(signalTimeUtc, 3);
            if (tape == null || tape.Count == 0)
                return features;
        
            double totalVolume = 0;
            double deltaVolume = 0;
            int aggregatedPrintCount = 0;
            double maxAttackVolume = 0;
            double buyVolume = 0;
            double sellVolume = 0;
        
            for (int index = 0; index < tape.Count; index++)
            {
                var print = tape[index];
                if (print == null)
                    continue;
        
                // Each print's Price, floored at zero, is the volume that is added up. Count acts
                // as a signed multiplier for the delta and decides the side.
                double volume = Math.Max(0, print.Price);
                totalVolume += volume;
                // Example: prints (Price 10, Count 1) and (Price 4, Count -1) give total 14, delta
                // 10 - 4 = 6, buy 10, sell 4.
                deltaVolume += volume * print.Count;
                if (print.IsValid) aggregatedPrintCount++;
                if (volume > maxAttackVolume) maxAttackVolume = volume;
        
                // A print with Count 0 adds to the total but to neither side, so the buy and sell
                // shares can sum to less than 1.
                if (print.Count > 0) buyVolume += volume; else if (print.Count < 0) sellVolume += volume;
            }
        
            // With no signed prints the denominator is 0, and MicroSafeDivide makes both shares 0
            // instead of NaN.
            double attackDenominator = buyVolume + sellVolume;
            // The slots hold total volume in Minimum, delta in Maximum, valid prints in Count,
            // largest print in Mean, buy share in Deviation and sell share in Variance.
            // ComputeRawTapeMicroScore and the surface checks read them by these slot names.
            features.SetMinimum(totalVolume);
            features.SetMaximum(deltaVolume);
            features.SetCount(aggregatedPrintCount);
            features.SetMean(maxAttackVolume);
            features.SetDeviation(MicroClamp01(MicroSafeDivide(buyVolume, attackDenominator)));
            features.SetVariance(MicroClamp01(MicroSafeDivide(sellVolume, attackDenominator)));
        
            return features;
        }
        
        /// <summary>
        /// Copies the latest book snapshot at the signal time into the seven coefficient slots. A
        /// missing snapshot leaves the default set. Size-like values are floored at zero, and
        /// Spread and Range are clamped to [-1, 1].
        /// </summary>
        internal global::Contracts.CoefficientSet BuildBookFeatures(DateTime signalTimeUtc, double entryPrice, global::App.Planning.PlanState rt)
        {
            global::Contracts.CoefficientSet features = new global::Contracts.CoefficientSet();
            global::App.Planning.OhlcStats snapshot = GetLatestBookSnapshot(signalTimeUtc, 3);
            if (snapshot == null)
                return features;
        
            // The mapping is Median to Alpha, Typical to Beta, Spread to Gamma, Range to Delta,
            // Low to Epsilon, Volume to Zeta and High to Eta. ComputeRawBookMicroScore, the
            // surface score and the penalty read Eta as a queue age in seconds.
            features.SetAlpha(Math.Max(0, snapshot.Median));
            features.SetBeta(Math.Max(0, snapshot.Typical));
            features.SetGamma(MicroClamp(snapshot.Spread, -1, 1));
            features.SetDelta(MicroClamp(snapshot.Range, -1, 1));
            features.SetEpsilon(Math.Max(0, snapshot.Low));
            features.SetZeta(Math.Max(0, snapshot.Volume));
            features.SetEta(Math.Max(0, snapshot.High));
        
            return features;
        }
        
        /// <summary>
        /// Usable when either tape or book data is recent around the reference time that
        /// ResolveBacktestMicroReferenceTimeUtc derives from the signal time; one source is enough.
        /// </summary>
        internal bool HasUsableMicrostructureData(DateTime signalTimeUtc, global::App.Planning.PlanState rt)
        {
            DateTime referenceTimeUtc = ResolveBacktestMicroReferenceTimeUtc(signalTimeUtc, 3);
            return HasRecentTapeData(referenceTimeUtc, 3) || HasRecentBookData(referenceTimeUtc, 3);
        }
        
        /// <summary>
        /// Copies tape and book features and the display-style flags and paddings into the trade
        /// snapshot. Missing statistics or parameters leave the matching target fields untouched,
        /// and a null target or source does nothing.
        /// </summary>
        internal void CopyMicrostructureSnapshotToTradeSnapshot(global::Contracts.TradeFeatureSnapshot target, global::Contracts.IndicatorSettings source)
        {
            if (target == null || source == null)
                return;
        
            if (source.Statistics != null)
            {
                target.SetTapeMinimum(source.Statistics.Minimum);
                target.SetTapeMaximum(source.Statistics.Maximum);
                target.SetTapeCount(source.Statistics.Count);
                target.SetTapeMean(source.Statistics.Mean);
                // The buy and sell shares are clamped to [0, 1] again here, because the source may
                // hold values that BuildTapeFeatures did not produce.
                target.SetTapeDeviation(MicroClamp01(source.Statistics.Deviation));
                target.SetTapeVariance(MicroClamp01(source.Statistics.Variance));
            }
        
            if (source.Parameters != null)
            {
                target.SetBookAlpha(source.Parameters.Alpha);
                target.SetBookBeta(source.Parameters.Beta);
                target.SetBookGamma(source.Parameters.Gamma);
                target.SetBookDelta(source.Parameters.Delta);
                target.SetBookEpsilon(source.Parameters.Epsilon);
                target.SetBookZeta(source.Parameters.Zeta);
                target.SetBookEta(source.Parameters.Eta);
            }
        
            target.SetShowLabels(source.ShowLabels);
            target.SetShowLegend(source.ShowLegend);
            target.SetShowAxis(source.ShowAxis);
            target.SetShowVolume(source.ShowVolume);
            target.SetLeftPadding(source.LeftPadding);
            target.SetRightPadding(source.RightPadding);
            target.SetTopPadding(source.TopPadding);
            target.SetBottomPadding(source.BottomPadding);
            target.SetShowWicks(source.ShowWicks);
            target.SetShowLastPriceLine(source.ShowLastPriceLine);
            target.SetThreshold(source.Threshold);
            target.SetMultiplier(source.Multiplier);
            // A null subtitle becomes empty. A blank title is skipped so that any title already on
            // the target is kept.
            target.SetSubtitle(source.Subtitle ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(source.Title))
                target.SetTitle(source.Title);
        }
        
        /// <summary>
        /// Writes the four score parts, their total and the cleared micro flags onto the target,
        /// then replaces the title with a bias reason. Without usable data, every score is zeroed
        /// and the title is set only when the target has none.
        /// </summary>
        internal void ApplyMicrostructureScoreSnapshot(global::Contracts.TradeFeatureSnapshot target, global::Contracts.IndicatorSettings source)
        {
            if (target == null)
                return;
        
            bool hasUsableMicro = HasUsableMicrostructureSnapshot(source);
            if (!hasUsableMicro)
            {
                target.SetTapeScore(0);
                target.SetBookScore(0);
                target.SetSurfaceScore(0);
                target.SetExecutionPenalty(0);
                target.SetRawMicroTotal(0);
                target.SetMicroPrimaryFlag(false);
                target.SetMicroSecondaryFlag(false);
                if (string.IsNullOrWhiteSpace(target.Title()))
                    target.SetTitle(source?.Title ?? Strings.MicroReasonNoData());
                return;
            }
        
            double tapeScore = ComputeRawTapeMicroScore(source.Statistics);
            double bookScore = ComputeRawBookMicroScore(source.Parameters);
            double surfaceScore = ComputeMicroSurfaceScore(source);
            double penalty = ComputeMicroExecutionPenalty(source);
            // Example: tape 0.3, book 0.42, surface 0.4 and penalty 0.2 give a raw total of 0.92.
            // Only the penalty lowers the total.
            double rawTotal = tapeScore + bookScore + surfaceScore - penalty;
            target.SetTapeScore(tapeScore);
            target.SetBookScore(bookScore);
            target.SetSurfaceScore(surfaceScore);
            target.SetExecutionPenalty(penalty);
            target.SetRawMicroTotal(rawTotal);
            // Both micro flags are always cleared here; this method sets neither of them.
            target.SetMicroPrimaryFlag(false);
            target.SetMicroSecondaryFlag(false);
            target.SetTitle(ResolveRawMicroBiasReason(tapeScore, bookScore, rawTotal, source));
        }
        
        /// <summary>
        /// Combines delta ratio, buy/sell balance and print count into one weighted sum, then
        /// scales it by attack volume. Example: Minimum 200, Maximum 80, Deviation 0.6, Variance
        /// 0.4, Count 2 give deltaRatio 0.4, balance 0.2 and aggregation 0.667. The weights come
        /// from the named constants and 0.45.
        /// </summary>
        internal static double ComputeRawTapeMicroScore(global::Contracts.BarStatistics tape)
        {
            if (tape == null)
                return 0;
        
            // The divisor is at least 1, and at least |delta|, so deltaRatio stays in [-1, 1] even
            // when delta exceeds the total.
            double totalVolume = Math.Max(1, Math.Max(tape.Minimum, Math.Abs(tape.Maximum)));
            double deltaRatio = MicroClamp(MicroSafeDivide(tape.Maximum, totalVolume), -1, 1);
            double aggressionBalance = MicroClamp(tape.Deviation - tape.Variance, -1, 1);
            // Takes the sign of the delta and grows with the print count, reaching full strength
            // at three prints: 1 print gives 0.333, and 3 or more give 1.
            double aggregationSignal = Math.Sign(tape.Maximum) * Math.Min(1, tape.Count / 3d);
            // Ranges from 0.4 with no volume to 1.0 once the total reaches
            // AbsorptionMinAttackVolume, so a thin tape keeps at most 40 percent of its score.
            double attackBoost = 0.4 + 0.6 * MicroClamp01(MicroSafeDivide(tape.Minimum, AbsorptionMinAttackVolume));
        
            return ((deltaRatio * PhaseTransitionBigTradeBiasThreshold) + (aggressionBalance * 0.45) + (aggregationSignal * GenotypeSwingSizeCvLow)) * attackBoost;
        }
        
        /// <summary>
        /// Example: Gamma 0.5 and Delta 0.2 give 0.38. Epsilon 30 and Zeta 10 give a top-level
        /// imbalance of 20/40 = 0.5. Alpha + Beta = 50 gives a confidence of 0.775. The score is
        /// (0.342 + 0.2) * 0.775 = 0.42. Positive leans long, negative short.
        /// </summary>
        internal static double ComputeRawBookMicroScore(global::Contracts.CoefficientSet book)
        {
            if (book == null)
                return 0;
        
            double normalizedImbalance = MicroClamp((book.Gamma * 0.6) + (book.Delta * 0.4), -1, 1);
            // Epsilon and Zeta act as the two sides. A divisor of at least 1 keeps small sizes
            // from producing extreme ratios.
            double topLevelImbalance = MicroClamp(MicroSafeDivide(book.Epsilon - book.Zeta, Math.Max(1d, book.Epsilon + book.Zeta)), -1, 1);
            // The depth factor runs from 0.55 with zero Alpha + Beta to 1.0 at 100 or more, so a
            // shallow book shrinks the score without flipping it.
            double depthConfidence = 0.55 + (0.45 * MicroClamp01(MicroSafeDivide(book.Alpha + book.Beta, 100d)));
        
            return ((normalizedImbalance * 0.9) + (topLevelImbalance * 0.4)) * depthConfidence;
        }
        
        /// <summary>
        /// Gives a non-negative bonus made of the wick and last-price flags, freshness of Eta, and
        /// any print activity or strong Gamma. Example: both flags (0.2), Eta 1.5 (0.1) and Count 2
        /// (0.1) give 0.4.
        /// </summary>
        internal static double ComputeMicroSurfaceScore(global::Contracts.IndicatorSettings source)
        {
            if (source == null)
                return 0;
        
            double bias = 0;
            if (source.ShowWicks && source.ShowLastPriceLine)
                bias += 0.2;
            else if (source.ShowWicks || source.ShowLastPriceLine)
                bias += 0.08;
        
            double queueAgeSec = source.Parameters?.Eta ?? 0;
            // An Eta of zero or below adds nothing, and the age bonus ends after 3 seconds.
            if (queueAgeSec > 0)
            {
                if (queueAgeSec <= 1) bias += 0.2;
                else if (queueAgeSec <= 2) bias += 0.1;
                else if (queueAgeSec <= 3) bias += 0.04;
            }
        
            // The activity bonus is a flat 0.1, whether the prints exist or |Gamma| is at least
            // 0.2.
            if ((source.Statistics?.Count ?? 0) > 0 || Math.Abs(source.Parameters?.Gamma ?? 0) >= 0.2)
                bias += 0.1;
        
            // The parts can sum to 0.5, so the 0.45 cap binds only when all three top bonuses
            // apply.
            return Math.Max(0, Math.Min(0.45, bias));
        }
        
        /// <summary>
        /// Adds fixed deductions for label/legend/axis/volume flag combinations, padding set
        /// without wicks or the last-price line, and a stale Eta. The result is capped at 0.9, and
        /// the parts can reach 1.25 before the cap.
        /// </summary>
        internal static double ComputeMicroExecutionPenalty(global::Contracts.IndicatorSettings source)
        {
            if (source == null)
                return 0;
        
            double penalty = 0;
            if (source.ShowLabels && !source.ShowLegend)
                penalty += 0.2;
            if (source.ShowLabels && !source.ShowAxis)
                penalty += 0.1;
            if (source.ShowLabels && !source.ShowVolume)
                penalty += 0.1;
            if (!source.ShowWicks && source.TopPadding > 0)
                penalty += 0.15;
            if (!source.ShowLastPriceLine && source.BottomPadding > 0)
                penalty += 0.15;
        
            double queueAgeSec = source.Parameters?.Eta ?? 0;
            // Age from 3 seconds grows by 0.1 per second above 2: Eta 3 gives 0.1, Eta 5 gives
            // 0.3, and 5.5 or more gives the 0.35 maximum.
            if (queueAgeSec >= 3)
                penalty += Math.Min(0.35, (queueAgeSec - 2) * 0.1);
        
            // Stacks on the two single-padding deductions above, so both flags off with both
            // paddings set costs 0.15 + 0.15 + 0.2 = 0.5.
            if (!source.ShowWicks && !source.ShowLastPriceLine && (source.TopPadding > 0 || source.BottomPadding > 0))
                penalty += 0.2;
        
            return Math.Max(0, Math.Min(0.9, penalty));
        }
        
        /// <summary>
        /// Shared gate for scoring and for the reason text.
        /// </summary>
        internal static bool HasUsableMicrostructureSnapshot(global::Contracts.IndicatorSettings source)
        {
            if (source == null)
                return false;
        
            // Either display flag counts as tape data even when the statistics are absent.
            bool hasTapeData = source.ShowWicks || source.ShowLastPriceLine || (source.Statistics != null && (source.Statistics.Minimum > 0d || Math.Abs(source.Statistics.Maximum) > 0d || source.Statistics.Count > 0));
            // Book data needs a non-zero size or imbalance slot; Eta alone does not count.
            bool hasBookData = source.Parameters != null && (source.Parameters.Epsilon > 0d || source.Parameters.Zeta > 0d || source.Parameters.Alpha > 0d || source.Parameters.Beta > 0d || Math.Abs(source.Parameters.Gamma) > 0d || Math.Abs(source.Parameters.Delta) > 0d);
            return hasTapeData || hasBookData;
        }
        
        /// <summary>
        /// Picks the reason text by the sign of the total and by which component dominates.
        /// Example: total 0.6, tape 0.2 and book 0.5 give the long-book reason, because 0.5 &gt;
        /// 0.2 + 0.15. Tape 0.3 against book 0.4 stays mixed.
        /// </summary>
        internal static string ResolveRawMicroBiasReason(double tapeScore, double bookScore, double rawTotal, global::Contracts.IndicatorSettings source)
        {
            if (!HasUsableMicrostructureSnapshot(source))
                return source?.Title ?? Strings.MicroReasonNoData();
        
            // Totals whose magnitude is under GenotypeSwingSizeCvLow are neutral. Any other total
            // that is not positive takes the short branch.
            if (Math.Abs(rawTotal) < GenotypeSwingSizeCvLow)
                return Strings.MicroReasonNeutral();
        
            double tapeMagnitude = Math.Abs(tapeScore);
            double bookMagnitude = Math.Abs(bookScore);
        
            if (rawTotal > 0)
            {
                // A 0.15 margin is needed before one component is named; anything closer reads as
                // mixed.
                if (bookMagnitude > tapeMagnitude + 0.15) return Strings.MicroReasonLongBook();
                if (tapeMagnitude > bookMagnitude + 0.15) return Strings.MicroReasonLongTape();
                return Strings.MicroReasonLongMixed();
            }
        
            if (bookMagnitude > tapeMagnitude + 0.15) return Strings.MicroReasonShortBook();
            if (tapeMagnitude > bookMagnitude + 0.15) return Strings.MicroReasonShortTape();
            return Strings.MicroReasonShortMixed();
        }
        
        /// <summary>
        /// Denominators within 1e-12 of zero return 0, so empty windows score zero instead of
        /// producing Infinity or NaN.
        /// </summary>
        internal static double MicroSafeDivide(double numerator, double denominator)
        {
            if (Math.Abs(denominator) < 1e-12)
                return 0;
            return numerator / denominator;
        }
        
        /// <summary>
        /// NaN fails both comparisons and comes back unchanged.
        /// </summary>
        internal static double MicroClamp(double value, double minValue, double maxValue)
        {
            if (value < minValue)
                return minValue;
            if (value > maxValue)
                return maxValue;
            return value;
        }
        
        internal static double MicroClamp01(double value)
        {
            return MicroClamp(value, 0, 1);
        }
        
        /// <summary>
        /// Scores every rule against the current snapshot, returning an empty list when no source
        /// snapshot resolves. preferLivePreview is passed to the resolver, and newsBlocked goes
        /// into the feature snapshot.
        /// </summary>
        internal IReadOnlyList<global::Contracts.RuleEvaluation> EvaluateBacktestRulesForCurrent(bool preferLivePreview = false, bool newsBlocked = false)
        {
            if (!TryResolveBacktestSourceSnapshot(preferLivePreview, out var snapshot, out var symbolName, out var tickSize, out var diagnostics))
                return Array.Empty<global::Contracts.RuleEvaluation>();
        
            global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, newsBlocked, diagnostics);
            return BuildAllRuleEvaluations(featureSnapshot);
        }
        
        /// <summary>
        /// Same resolution as the method above, but returns only the best rule, or null when no
        /// snapshot resolves.
        /// </summary>
        internal global::Contracts.RuleEvaluation EvaluateBestBacktestRuleForCurrent(bool preferLivePreview = false, bool newsBlocked = false)
        {
            if (!TryResolveBacktestSourceSnapshot(preferLivePreview, out var snapshot, out var symbolName, out var tickSize, out var diagnostics))
                return null;
        
            global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, newsBlocked, diagnostics);
            global::Contracts.RuleEvaluation evaluation = EvaluateBestBacktestRule(featureSnapshot);
            return evaluation;
        }
        
        /// <summary>
        /// Only the four known rules map to a switch; any other rule id never auto-trades.
        /// </summary>
        private bool IsAutoTradeEnabledForRule(global::Contracts.RuleId ruleId)
        {
            switch (ruleId)
            {
                case global::Contracts.RuleId.L1: return AutoTradeL1Enabled;
                case global::Contracts.RuleId.S1: return AutoTradeS1Enabled;
                case global::Contracts.RuleId.L2: return AutoTradeL2Enabled;
                case global::Contracts.RuleId.S2: return AutoTradeS2Enabled;
                default: return false;
            }
        }

        /// <summary>
        /// Sends a preview for the best rule on a new live bar, throttled by the two fields it
        /// shares with ProcessAutoTradeIntentForLiveBar. When an open position has not yet had an
        /// exit preview and the best rule is opposite to it, an exit preview is sent instead.
        /// </summary>
        private void ProcessTelegramPreviewForLiveBar()
        {
            if (!EnableTelegramAlerts)
                return;
        
            try
            {
                global::App.Planning.IndicatorState snapshot = previewEngine.Order;
                if (snapshot == null)
                    return;
        
                // Only evaluate once per new bar
                if (snapshot.BarTime == lastLiveIntentBarTime)
                    return;
        
                DateTime now = DateTime.UtcNow;
                // Calling both live handlers in one update lets the first one consume the
                // interval, so the second returns early.
                if (now - lastLiveIntentEvalTime < LiveIntentEvalInterval)
                    return;
                lastLiveIntentEvalTime = now;
        
                string symbolName = ResolveBacktestSymbolName();
                double tickSize = ResolveBacktestTickSize();
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, false, Strings.LiveIntentSource());
                global::Contracts.RuleEvaluation best = EvaluateBestBacktestRule(featureSnapshot);
                if (best != null && best.Fired())
                {
                    // Check for exit of active position
                    if (previewEngine.IsMarket && !previewEngine.IsConfirmed)
                    {
                        // Returns true only when the fired rule's side is opposite to the open
                        // position's Side.
                        bool isExitSignal = CheckOppositeSignalForExit(best, snapshot);
                        if (isExitSignal)
                        {
                            SendTelegramExitPreviewAlert(symbolName, snapshot.ClosePrice);
                            // Marks that the exit preview went out, so the same position does not
                            // send another one. RegisterActivePosition and ClearActivePosition
                            // reset the flag.
                            previewEngine.IsConfirmed = true;
                            // The bar is marked as handled even when the Telegram window dropped
                            // the message.
                            lastLiveIntentBarTime = snapshot.BarTime;
                            return;
                        }
                    }
            
                    SendTelegramPreviewAlert(best, symbolName);
                    lastLiveIntentBarTime = snapshot.BarTime;
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }
        
        /// <summary>
        /// Same throttled evaluation as the preview handler, but it also writes the fired rule's
        /// levels onto the live snapshot and sends no exit preview.
        /// </summary>
        private void ProcessAutoTradeIntentForLiveBar()
        {
            try
            {
                global::App.Planning.IndicatorState snapshot = previewEngine.Order;
                if (snapshot == null)
                    return;
        
                // Only evaluate once per new bar
                if (snapshot.BarTime == lastLiveIntentBarTime)
                    return;
        
                DateTime now = DateTime.UtcNow;
                if (now - lastLiveIntentEvalTime < LiveIntentEvalInterval)
                    return;
                lastLiveIntentEvalTime = now;
        
                string symbolName = ResolveBacktestSymbolName();
                double tickSize = ResolveBacktestTickSize();
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, false, Strings.LiveIntentSource());
                global::Contracts.RuleEvaluation best = EvaluateBestBacktestRule(featureSnapshot);
                // Store trade levels on snapshot for backtest replay (production: same gate as preview)
                if (best != null && best.Fired() && best.EntryPrice > 0)
                    StoreTradePricesOnSnapshot(snapshot, best);
                // Both the preview and the bar marking depend only on a fire; a fired rule with no
                // entry price still alerts.
                if (best != null && best.Fired())
                {
                    // Always send Telegram alert (production behavior)
                    SendTelegramPreviewAlert(best, symbolName);
                    lastLiveIntentBarTime = snapshot.BarTime;
                }

            }
            catch (Exception)
            {
                // Ignore intent errors
            }
        }
        
        /// <summary>
        /// Closed-bar pipeline, in order: evaluate the best rule, store its levels and decision on
        /// the bar, exit or resolve the open position, send alerts, then arm a pending entry. The
        /// exit comes before arming, so one opposite fire can close the position and then arm a
        /// reverse entry.
        /// </summary>
        private void ProcessAutoTradeIntentForClosedBar()
        {
            try
            {
                if (!TryResolveBacktestSourceSnapshot(false, out var snapshot, out var symbolName, out var tickSize, out var diagnostics))
                    return;
        
                // Bars older than 30 minutes, as during a history replay, still get levels and
                // decisions. They are kept from sending exit alerts and from arming entries.
                bool isRecentBar = snapshot.BarTime >= DateTime.UtcNow.AddMinutes(-30);
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, false, diagnostics);
                global::Contracts.RuleEvaluation best = EvaluateBestBacktestRule(featureSnapshot);
                // Store trade levels for backtest analysis (PR/FF replay)
                if (best != null && best.Fired() && best.EntryPrice > 0)
                    StoreTradePricesOnSnapshot(snapshot, best);
                // Always store decision for CSV export (even if rule didn't fire)
                if (best != null)
                    StoreDecisionOnSnapshot(snapshot, best);

                // Check for exit of active synthetic position
                if (previewEngine.IsMarket)
                {
                    // A null or unfired best rule returns false here, so the position is then
                    // checked against its target and stop.
                    bool isExitSignal = CheckOppositeSignalForExit(best, snapshot);
                    if (isExitSignal)
                    {
                        // An exit clears any entry still being stalked before the position is
                        // closed.
                        if (_pendingRule != null)
                            ClearPendingSignal(Strings.PendingClearedOnExit());
                        // isRecentBar is passed as sendAlert, so only recent exits send a Telegram
                        // exit message.
                        ProcessExitSignalForClosedBar(snapshot, symbolName, tickSize, isRecentBar);
                    }
                    else
                    {
                        // Runs only when no opposite signal fired, so an exit and a target or stop
                        // hit are never both processed on one bar.
                        CheckActivePositionResolved(snapshot);
                    }
                }
        
                if (best != null && best.Fired())
                {
                    SendTelegramSignalAlert(best, symbolName);
                    // Alert Hub failures are swallowed here, so they cannot stop the arming below.
                    try { SendMultiChannelAlert(best, symbolName); } catch { }
                    if (isRecentBar && IsAutoTradeEnabledForRule(best.Rule))
                    {
                        // A new fire replaces any older pending entry instead of queuing behind
                        // it.
                        if (_pendingRule != null)
                            ClearPendingSignal(Strings.PendingReplaced());
                        
                        // Only L1 and L2 count as long; any other fired rule arms a short.
                        bool isLong = (best.Rule == global::Contracts.RuleId.L1 || best.Rule == global::Contracts.RuleId.L2);
                        _pendingRule = best;
                        _pendingSnapshot = snapshot;
                        _pendingSymbol = symbolName;
                        _pendingTickSize = tickSize;
                        // The expiry counts from arming time, not from the bar time.
                        _pendingSignalTimeUtc = DateTime.UtcNow;
                        // The aligned score restarts at zero for each new signal.
                        _pendingCumAlignedScore = 0;
                        _pendingDirection = isLong ? 1 : -1;
                        _lastStalkCheckUtc = DateTime.MinValue;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore intent errors
            }
        }
        
        /// <summary>
        /// Runs on market updates while an entry is pending, at most once per second. It expires
        /// the entry after 450 seconds, adds direction-aligned book scores until the sum reaches
        /// 0.15, arms a pullback base, then executes on a half-tick retrace.
        /// </summary>
        internal void ProcessMicroStalkingOnUpdate()
        {
            if (_pendingRule == null)
                return;
            
            try
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _lastStalkCheckUtc).TotalSeconds < 1)
                    return;
                _lastStalkCheckUtc = now;
                
                double elapsedSec = (now - _pendingSignalTimeUtc).TotalSeconds;
                // 450 seconds is 7.5 minutes of stalking before the entry is dropped.
                if (elapsedSec >= 450)
                {
                    ClearPendingSignal(Strings.PendingExpired());
                    return;
                }
                
                global::Contracts.CoefficientSet bookFeatures = BuildBookFeatures(now, 3);
                double bookScore = ComputeRawBookMicroScore(bookFeatures);
                
                // Multiplying by the direction makes a supportive book positive for both sides.
                // Example for a long: scores 0.05, 0.06 and 0.07 sum to 0.18, which crosses 0.15
                // on the third check.
                double alignedBookScore = bookScore * _pendingDirection;
                _pendingCumAlignedScore += alignedBookScore;
                
                // The sum is never reset after arming. If opposing scores pull it back under 0.15,
                // pullback checks pause until it recovers.
                if (_pendingCumAlignedScore >= 0.15)
                {
                    if (!_pendingPullbackArmed)
                    {
                        // The first qualifying check only records the base price; execution can
                        // happen at the earliest on the next check, one second later.
                        _pendingPullbackArmed = true;
                        double currentPrice = GetCurrentMidPrice();
                        _pendingPullbackBasePrice = currentPrice;
                    }
                    else
                    {
                        double currentPrice = GetCurrentMidPrice();
                        // Example for a long with a 0.25 tick: the threshold is 0.125. A base of
                        // 100.50 triggers at 100.375 or lower, and a price of 100.60 first moves
                        // the base up to 100.60.
                        double dipThreshold = 0.5 * _pendingTickSize;
                        
                        bool dipDetected;
                        if (_pendingDirection > 0)
                        {
                            // For Longs: price must dip below recent high
                            dipDetected = currentPrice <= (_pendingPullbackBasePrice - dipThreshold);
                        }
                        else
                        {
                            // For Shorts: price must rally above recent low
                            dipDetected = currentPrice >= (_pendingPullbackBasePrice + dipThreshold);
                        }
                        
                        if (dipDetected)
                        {
                            ExecutePendingSignal();
                        }
                        else
                        {
                            // Trail the base price to capture better entry
                            if (_pendingDirection > 0 && currentPrice > _pendingPullbackBasePrice) _pendingPullbackBasePrice = currentPrice;
                            else if (_pendingDirection < 0 && currentPrice < _pendingPullbackBasePrice) _pendingPullbackBasePrice = currentPrice;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Converts the pending rule into an intent, submits it through the routes chosen by
        /// ExecutionMode, and registers the position only when a route accepted it. The pending
        /// state is cleared in every case.
        /// </summary>
        private void ExecutePendingSignal()
        {
            if (_pendingRule == null)
                return;

            global::Contracts.EmptyMarker intent = ConvertToSignalIntent(_pendingRule, _pendingSymbol, _pendingTickSize);
            if (intent != null)
            {
                bool wasSubmitted = false;
                // The compound OR always calls both routes in mode 3, and either success counts.
                if (ExecutionMode == 1 || ExecutionMode == 3)
                    wasSubmitted |= PublishSignalIntent(intent);
                if (ExecutionMode == 2 || ExecutionMode == 3)
                    wasSubmitted |= ExecuteSignalViaQuantower(intent);

                // The position is recorded against the bar where the signal fired, not the bar
                // where the stalker triggered.
                if (wasSubmitted)
                    RegisterActivePosition(_pendingRule, _pendingSnapshot);
            }
            ClearPendingSignal(Strings.PendingExecuted());
        }
        /// <summary>
        /// Returns the live snapshot's close, or 0 when there is no snapshot.
        /// </summary>
        private double GetCurrentMidPrice()
        {
            var snapshot = previewEngine?.Order;
            return snapshot != null ? snapshot.ClosePrice : 0d;
        }
        
        /// <summary>
        /// Resets every pending field to its idle value. The reason argument is not used.
        /// </summary>
        private void ClearPendingSignal(string reason)
        {
            _pendingRule = null;
            _pendingSnapshot = null;
            _pendingSymbol = null;
            _pendingTickSize = 0;
            _pendingSignalTimeUtc = DateTime.MinValue;
            _pendingCumAlignedScore = 0;
            _pendingDirection = 0;
            _lastStalkCheckUtc = DateTime.MinValue;
            _pendingPullbackArmed = false;
            _pendingPullbackBasePrice = 0;
        }
        
        /// <summary>
        /// Records the open position on previewEngine members used as position slots. Side holds
        /// direction, Route the rule name, Slippage the entry, ExpiresAt and Revision the entry bar
        /// time and index, Reason the local entry time text, Fee the target and Commission the
        /// stop.
        /// </summary>
        private void RegisterActivePosition(global::Contracts.RuleEvaluation rule, global::App.Planning.IndicatorState snapshot)
        {
            bool isLong = (rule.Rule == global::Contracts.RuleId.L1 || rule.Rule == global::Contracts.RuleId.L2);
            string ruleName;
            switch (rule.Rule)
            {
                case global::Contracts.RuleId.L1: ruleName = Strings.RuleNameL1(); break;
                case global::Contracts.RuleId.S1: ruleName = Strings.RuleNameS1(); break;
                case global::Contracts.RuleId.L2: ruleName = Strings.RuleNameL2(); break;
                case global::Contracts.RuleId.S2: ruleName = Strings.RuleNameS2(); break;
                default: ruleName = rule.Rule.ToString(); break;
            }
        
            previewEngine.IsMarket = true;
            previewEngine.Side = isLong ? 1 : -1;
            previewEngine.Route = ruleName;
            previewEngine.Slippage = rule.EntryPrice;
            previewEngine.ExpiresAt = snapshot.BarTime;
            // Revision holds the entry bar index. CheckActivePositionResolved skips bars up to it,
            // and ProcessExitSignalForClosedBar uses it to find the stored entry bar.
            previewEngine.Revision = snapshot.BarIndex;
            previewEngine.IsConfirmed = false;
            previewEngine.Reason = snapshot.BarTime.ToLocalTime().ToString(Strings.EntryTimeFormat());
            previewEngine.Fee = rule.TargetPrice;
            previewEngine.Commission = rule.StopPrice;
        }
        
        /// <summary>
        /// Also returns false when no position is open.
        /// </summary>
        private bool CheckOppositeSignalForExit(global::Contracts.RuleEvaluation best, global::App.Planning.IndicatorState snapshot)
        {
            if (!previewEngine.IsMarket || best == null || !best.Fired())
                return false;
        
            int activeDir = previewEngine.Side;
            if (activeDir > 0 && (best.Rule == global::Contracts.RuleId.S1 || best.Rule == global::Contracts.RuleId.S2))
                return true; // Exit Long with a Short Signal
            if (activeDir < 0 && (best.Rule == global::Contracts.RuleId.L1 || best.Rule == global::Contracts.RuleId.L2))
                return true; // Exit Short with a Long Signal
            return false;
        }
        
        /// <summary>
        /// Clears the position once a later closed bar touches the target or the stop; no alert is
        /// sent on this path.
        /// </summary>
        private void CheckActivePositionResolved(global::App.Planning.IndicatorState bar)
        {
            if (!previewEngine.IsMarket) return;
            // The entry bar itself and earlier bars are ignored, so the bar that opened the
            // position cannot also resolve it.
            if (bar.BarIndex <= previewEngine.Revision) return;
        
            bool isLong = previewEngine.Side > 0;
            double targetPrice = previewEngine.Fee;
            double stopPrice = previewEngine.Commission;
            
            // A level of zero or below is treated as not set; with neither level set, the position
            // can end only by an opposite signal.
            if (targetPrice <= 0 && stopPrice <= 0) return;
        
            if (isLong)
            {
                // Example: a long with target 105 and stop 98 is cleared by a bar with low 97.5,
                // even when its high does not reach the target.
                if ((targetPrice > 0 && bar.High >= targetPrice) || (stopPrice > 0 && bar.Low <= stopPrice)) ClearActivePosition();
            }
            else
            {
                // For a short, the target lies below the entry and the stop above it.
                if ((targetPrice > 0 && bar.Low <= targetPrice) || (stopPrice > 0 && bar.High >= stopPrice)) ClearActivePosition();
            }
        }
        
        /// <summary>
        /// Closes the position at the current bar's close, writing the exit onto this bar and onto
        /// the stored entry bar, then optionally sending the Telegram exit alert.
        /// </summary>
        private void ProcessExitSignalForClosedBar(global::App.Planning.IndicatorState snapshot, string symbolName, double tickSize, bool sendAlert = true)
        {
            snapshot.ExitPrice = snapshot.ClosePrice;
            snapshot.ExitReason = Strings.OppositeSignalExitReason();
            
            // The variable holds the entry bar index from Revision. After ClearActivePosition it
            // is -1, and the search is skipped.
            int activeBarTime = previewEngine.Revision;
            if (activeBarTime >= 0 && signalEngine?.OrdersById != null)
            {
                foreach (var kvp in signalEngine.OrdersById)
                {
                    // Only the first stored snapshot whose index matches is updated.
                    if (kvp.Value != null && kvp.Value.BarIndex == activeBarTime)
                    {
                        kvp.Value.ExitPrice = snapshot.ClosePrice;
                        kvp.Value.ExitReason = Strings.OppositeSignalExitReason();
                        break;
                    }
                }
            }
    
            
            if (sendAlert)
                SendTelegramExitAlert(symbolName, snapshot.ClosePrice);
            ClearActivePosition();
        }
        
        /// <summary>
        /// Returns every position slot to idle. The Revision value of -1 is the sentinel that the
        /// exit search checks.
        /// </summary>
        private void ClearActivePosition()
        {
            previewEngine.IsMarket = false;
            previewEngine.Side = 0;
            previewEngine.Route = string.Empty;
            previewEngine.Slippage = 0;
            previewEngine.ExpiresAt = DateTime.MinValue;
            previewEngine.Revision = -1;
            previewEngine.IsConfirmed = false;
            previewEngine.Reason = string.Empty;
            previewEngine.Fee = 0;
            previewEngine.Commission = 0;
        }
        
        /// <summary>
        /// Overwrites the bar's entry, target, stop and second target with the rule's levels.
        /// </summary>
        private static void StoreTradePricesOnSnapshot(global::App.Planning.IndicatorState snapshot, global::Contracts.RuleEvaluation rule)
        {
            snapshot.EntryPrice = rule.EntryPrice;
            snapshot.TargetPrice = rule.TargetPrice;
            snapshot.StopPrice = rule.StopPrice;
            snapshot.SecondTargetPrice = rule.SecondTargetPrice();
        }
        
        /// <summary>
        /// Writes the decision fields, and a text of the form name-score for a fire or with a
        /// near-miss or rejected prefix otherwise. The score text uses the ScoreFormat resource.
        /// </summary>
        private static void StoreDecisionOnSnapshot(global::App.Planning.IndicatorState snapshot, global::Contracts.RuleEvaluation rule)
        {
            if (snapshot == null || rule == null)
                return;

            string ruleName;
            switch (rule.Rule)
            {
                case global::Contracts.RuleId.L1: ruleName = Strings.RuleNameL1(); break;
                case global::Contracts.RuleId.S1: ruleName = Strings.RuleNameS1(); break;
                case global::Contracts.RuleId.L2: ruleName = Strings.RuleNameL2(); break;
                case global::Contracts.RuleId.S2: ruleName = Strings.RuleNameS2(); break;
                default: ruleName = rule.Rule.ToString(); break;
            }
            snapshot.DecisionRuleName = ruleName;
            snapshot.DecisionScore = rule.Score();
            snapshot.DecisionFired = rule.Fired();
            snapshot.DecisionReason = rule.Reason ?? Strings.DefaultSymbolName();
            
            if (rule.Fired())
                snapshot.DecisionText = ruleName + Strings.DecisionFiredSeparator() + rule.Score().ToString(Strings.ScoreFormat());
            else if (rule.IsNearMiss())
                snapshot.DecisionText = Strings.DecisionNearMissPrefix() + ruleName + Strings.DecisionScoreSeparator() + rule.Score().ToString(Strings.ScoreFormat());
            else
                snapshot.DecisionText = Strings.DecisionRejectedPrefix() + ruleName + Strings.DecisionScoreSeparator() + rule.Score().ToString(Strings.ScoreFormat());
        }
        
        /// <summary>
        /// The same level and decision storage as the closed-bar pipeline, without exits, alerts or
        /// arming.
        /// </summary>
        private void StoreTradePricesForClosedBar()
        {
            try
            {
                if (!TryResolveBacktestSourceSnapshot(false, out var snapshot, out var symbolName, out var tickSize, out var diagnostics))
                    return;
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, false, diagnostics);
                global::Contracts.RuleEvaluation best = EvaluateBestBacktestRule(featureSnapshot);
                if (best != null && best.Fired() && best.EntryPrice > 0)
                    StoreTradePricesOnSnapshot(snapshot, best);
                if (best != null)
                    StoreDecisionOnSnapshot(snapshot, best);
            }
            catch (Exception)
            {
                // Ignore - trade level calc errors don't break indicator
            }
        }
        
        /// <summary>
        /// Takes the highest-scoring fired rule that has a positive entry and writes its levels
        /// onto the resolved snapshot.
        /// </summary>
        private void StoreBestTradePricesOnCurrentSnapshot(IReadOnlyList<global::Contracts.RuleEvaluation> evaluations, bool preferLivePreview)
        {
            if (evaluations == null || evaluations.Count == 0)
                return;
        
            // Find strongest firing evaluation
            global::Contracts.RuleEvaluation best = null;
            for (int i = 0; i < evaluations.Count; i++)
            {
                var ev = evaluations[i];
                if (ev != null && ev.Fired() && ev.EntryPrice > 0)
                {
                    // A strict comparison keeps the earlier rule on a score tie.
                    if (best == null || ev.Score() > best.Score())
                        best = ev;
                }
            }
            if (best == null)
                return;
        
            // The levels are written only when a source snapshot resolves; otherwise the list has
            // no effect.
            if (TryResolveBacktestSourceSnapshot(preferLivePreview, out var snapshot, out _, out _, out _))
                StoreTradePricesOnSnapshot(snapshot, best);
        }
        
        /// <summary>
        /// Evaluates the best rule for each of the last maxBars stored snapshots, ordered by
        /// BarIndex. Example: 500 stored and maxBars 300 skips the first 200. A bar with no best
        /// rule is left out, so the result can be shorter than the window.
        /// </summary>
        internal IReadOnlyList<global::Contracts.RuleEvaluation> EvaluateBacktestRulesForHistory(int maxBars = 300, bool newsBlocked = false)
        {
            if (maxBars <= 0 || signalEngine.OrdersById.Count <= 0)
                return Array.Empty<global::Contracts.RuleEvaluation>();
        
            string symbolName = ResolveBacktestSymbolName();
            double tickSize = ResolveBacktestTickSize();
            List<global::Contracts.RuleEvaluation> evaluations = new List<global::Contracts.RuleEvaluation>(Math.Min(maxBars, signalEngine.OrdersById.Count));
            foreach (global::App.Planning.IndicatorState snapshot in signalEngine.OrdersById.Values.OrderBy(value => value.BarIndex).Skip(Math.Max(0, signalEngine.OrdersById.Count - maxBars)))
            {
                if (snapshot == null)
                    continue;
        
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, newsBlocked, Strings.HistorySource());
                global::Contracts.RuleEvaluation best = EvaluateBestBacktestRule(featureSnapshot);
                if (best != null)
                    evaluations.Add(best);
            }
        
            return evaluations;
        }
        
        /// <summary>
        /// Same window as the method above, but keeps every non-null rule evaluation for each bar.
        /// </summary>
        internal IReadOnlyList<global::Contracts.RuleEvaluation> EvaluateBacktestAllRulesForHistory(int maxBars = 300, bool newsBlocked = false)
        {
            if (maxBars <= 0 || signalEngine.OrdersById.Count <= 0)
                return Array.Empty<global::Contracts.RuleEvaluation>();
        
            string symbolName = ResolveBacktestSymbolName();
            double tickSize = ResolveBacktestTickSize();
            // The factor of four only presizes the list; the list still grows if a bar yields more
            // evaluations.
            List<global::Contracts.RuleEvaluation> evaluations = new List<global::Contracts.RuleEvaluation>(Math.Min(maxBars, signalEngine.OrdersById.Count) * 4);
            foreach (global::App.Planning.IndicatorState snapshot in signalEngine.OrdersById.Values.OrderBy(value => value.BarIndex).Skip(Math.Max(0, signalEngine.OrdersById.Count - maxBars)))
            {
                if (snapshot == null)
                    continue;
        
                global::Contracts.TradeFeatureSnapshot featureSnapshot = BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, newsBlocked, Strings.HistorySource());
                IReadOnlyList<global::Contracts.RuleEvaluation> ruleSet = BuildAllRuleEvaluations(featureSnapshot);
                if (ruleSet == null || ruleSet.Count == 0)
                {
                    continue;
                }
        
                foreach (global::Contracts.RuleEvaluation evaluation in ruleSet)
                {
                    if (evaluation != null)
                        evaluations.Add(evaluation);
                }
            }
        
            return evaluations;
        }
        
        /// <summary>
        /// Builds the feature snapshots for the same last-maxBars window without evaluating any
        /// rule.
        /// </summary>
        internal IReadOnlyList<global::Contracts.TradeFeatureSnapshot> BuildBacktestFeatureHistory(int maxBars = 300, bool newsBlocked = false)
        {
            if (maxBars <= 0 || signalEngine.OrdersById.Count <= 0)
                return Array.Empty<global::Contracts.TradeFeatureSnapshot>();
        
            string symbolName = ResolveBacktestSymbolName();
            double tickSize = ResolveBacktestTickSize();
            return signalEngine.OrdersById.Values
                .OrderBy(value => value.BarIndex)
                .Skip(Math.Max(0, signalEngine.OrdersById.Count - maxBars))
                .Where(value => value != null)
                .Select(snapshot => BuildTradeFeatureSnapshot(snapshot, symbolName, tickSize, newsBlocked, Strings.HistorySource()))
                .ToArray();
        }
        
        internal string SerializeRuleEvaluationsToCsv(IEnumerable<global::Contracts.RuleEvaluation> results)
        {
            return SerializeRuleEvaluationsToCsvCore(results, true);
        }

        /// <summary>
        /// Telegram goes out only with the alerts switch on and a filled config file. Confirmed
        /// messages (signals, exits) and previews keep separate windows of 30 s and 5 s; a message
        /// inside its window is dropped. The send itself runs on a worker task.
        /// </summary>
        private bool TryOpenTelegramWindow(bool preview)
        {
            // Both checks run before any window stamp, so a disabled switch or a missing config
            // never uses up a window.
            if (!EnableTelegramAlerts || !LoadTelegramConfig()) return false;
            DateTime now = DateTime.UtcNow;
            if (preview ? now - _telegramPreviewSentUtc < TelegramPreviewMinInterval : now - _telegramConfirmedSentUtc < TelegramConfirmedMinInterval) return false;
            // The stamp is written before the worker task runs, so a send that later fails still
            // blocks the next message in its window.
            if (preview) _telegramPreviewSentUtc = now; else _telegramConfirmedSentUtc = now;
            return true;
        }

        private void SendTelegramSignalAlert(global::Contracts.RuleEvaluation rule, string symbol)
        {
            if (rule == null || !TryOpenTelegramWindow(false)) return;
            // The message text is built on the calling thread; only the send runs on the worker
            // task.
            System.Threading.Tasks.Task.Run(new TelegramSignalSender { Owner = this, Message = FormatTelegramMessage(rule, symbol) }.Send);
        }

        private void SendTelegramPreviewAlert(global::Contracts.RuleEvaluation rule, string symbol)
        {
            if (rule == null || !TryOpenTelegramWindow(true)) return;
            System.Threading.Tasks.Task.Run(new TelegramMessageSender2 { Owner = this, Message = FormatTelegramPreviewMessage(rule, symbol) }.Send);
        }

        // Exit messages: the exit reason, the symbol line of the signal message and the exit price;
        // the preview variant ends with the preview line.
        private System.Text.StringBuilder BuildTelegramExitText(string symbol, double exitPrice)
            => new System.Text.StringBuilder().AppendLine(Strings.OppositeSignalExitReason())
                .AppendLine($"{Strings.IZ()}{symbol}{Strings.Iz()}").AppendLine(exitPrice.ToString(Strings.bQ()));

        /// <summary>
        /// Uses the confirmed window, the same as signal alerts, so an exit can be dropped when it
        /// comes within the interval after a signal.
        /// </summary>
        private void SendTelegramExitAlert(string symbol, double exitPrice)
        {
            if (!TryOpenTelegramWindow(false)) return;
            System.Threading.Tasks.Task.Run(new TelegramExitSender { Owner = this, Builder = BuildTelegramExitText(symbol, exitPrice) }.Send);
        }

        /// <summary>
        /// Uses the preview window and adds the preview line to the exit text.
        /// </summary>
        private void SendTelegramExitPreviewAlert(string symbol, double price)
        {
            if (!TryOpenTelegramWindow(true)) return;
            System.Threading.Tasks.Task.Run(new TelegramBuilderSender { Owner = this, Builder = BuildTelegramExitText(symbol, price).AppendLine(Strings.IV()) }.Send);
        }

        /// <summary>
        /// Sends a fired rule, in the confirmed-signal format, to every Alert Hub channel that is
        /// configured (Discord, Slack, e-mail, SMS). Each channel runs on its own task and swallows
        /// its own errors; the channel senders keep their own intervals and backoff.
        /// </summary>
        private void SendMultiChannelAlert(global::Contracts.RuleEvaluation rule, string symbol)
        {
            if (rule != null) SendAlertHubText(FormatTelegramMessage(rule, symbol), symbol);
        }

        // Returns whether the Alert Hub is on and at least one channel took the message.
        private bool SendAlertHubText(string message, string subject)
        {
            // The hub must be on as a module and its config must load; otherwise nothing is sent
            // and the method returns false.
            if (!IsModuleActive(AlertHubEnabled, Trading.ComponentRegistry.ComponentRule.Level14) || !LoadAlertHubConfig()) return false;
            // All channels share one sender object, which carries the message, subject and
            // screenshot.
            var sender = new AlertSender { owner = this, message = message, subject = subject, screenshot = AlertHubScreenshot() };
            bool discord = IsValid(alertHubDiscordWebhookUrl), slack = IsValid(alertHubSlackWebhookUrl);
            // E-mail needs server, user name and recipient, and SMS needs account id, token and
            // destination number; any missing one skips that channel.
            bool mail = IsValid(alertHubEmailSmtpServer) && IsValid(alertHubEmailUsername) && IsValid(alertHubEmailToAddress);
            bool sms = IsValid(alertHubTwilioSid) && IsValid(alertHubTwilioAuthToken) && IsValid(alertHubTwilioToNumber);
            if (discord) System.Threading.Tasks.Task.Run(sender.SendDiscordAlertAsync);
            if (slack) System.Threading.Tasks.Task.Run(sender.SendSlackAlertAsync);
            if (mail) System.Threading.Tasks.Task.Run(sender.SendEmailAlert);
            if (sms) System.Threading.Tasks.Task.Run(sender.SendSmsAlertAsync);
            // Reports that channels were started, not that they delivered. SendMultiChannelAlert
            // ignores the result.
            return discord || slack || mail || sms;
        }
    }
}
