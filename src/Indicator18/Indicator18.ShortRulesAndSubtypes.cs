/*
 * Scores two short setups from one feature snapshot: S1, a short against the prevailing move that
 * needs a failed break after repeated re-entry, and S2, a short that continues an existing trend.
 * Each rule starts from NewResult and passes a context gate. It then adds feature-driven weights
 * into four positive score categories plus a TrendPenalty bucket and sums them into
 * TotalCounterStrength. It then runs the subtype threshold profile, the profitability veto and the
 * microstructure decision before deciding the trigger. Short entry, stop and targets are set after
 * that, and FinalizeRuleResult builds the result. S2 also reads the shared fields _barHurstH and
 * _lastS2TriggerAbsIndex, and writes the second one to enforce a bar cooldown between S2 triggers.
 */
using System;
using Contracts;
using TradingPlatform.BusinessLayer;
using Trading;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Builds the S1 evaluation in a fixed order: gate, eligibility, scoring, threshold
        /// profile, trigger decision, levels, finalize. Each step after scoring reads values that
        /// the steps before it wrote into r.
        /// </summary>
        internal RuleEvaluation EvaluateS1(TradeFeatureSnapshot f)
        {
            // NewResult puts Entry and Stop at Close and both targets at ReferencePrice, so every
            // early return still carries usable prices. The two thresholds are overwritten right
            // away with the S1 values.
            RuleEvaluation r = NewResult(RuleId.S1, f);
            r.EligibleScoreThreshold = L1S1EligibleThreshold;
            r.TriggerScoreThreshold = L1S1TriggerThreshold;

            // The gate receives r by ref and can set RejectReason. That reason is passed straight
            // to FinalizeRuleResult as not eligible and not triggered.
            if (!PassShortCounterContextGate(f, ref r))
                return FinalizeRuleResult(r, false, false, TextResources.LL(), r.RejectReason);

            // Eligibility is set before the auction check, so a failed or undiscovered auction
            // returns as eligible but not triggered. TotalCounterStrength is still the 0.0 from
            // NewResult at that point.
            r.IsEligible = true;
            if (f.AutionFailed || f.AuctionNotDiscovered)
            {
                r.RejectReason = TextResources.Ll();
                return FinalizeRuleResult(r, true, false, TextResources.LL(), r.RejectReason);
            }

            // Each feature check below runs on its own, so bonuses and penalties stack. Every
            // TrendPenalty change is a subtraction, while the other four buckets only receive
            // additions.
            if (f.AfarPoc)
                r.CounterScore += L1S1NearValBonus;

            if (f.CurrentValueState == EntryLocation.InsideValue)
                r.CounterScore += L1S1ReentryBonus;

            if (f.WasReenteredMany)
                r.FailureScore += L1S1ReenteredFailureBonus;

            if (f.FailedBreak)
                r.FailureScore += L1S1FailedBreakBonus;

            if (f.RejectionUp || f.RejectionDown)
                r.FailureScore += L1S1RejectionBonus;

            if (f.IsRejectionDetected)
                r.FailureScore += L1S1StrongRejectionBonus;

            if (f.FutureUnfinishedVolumeLvl <= 0.3)
                r.FailureScore += IcebergIntervalCvThreshold;

            if (f.Is_LevelNotAbsorbEasily)
                r.StructureScore += 0.8;

            // A close at or above the reference price counts as structure for this short, since
            // price is still on the high side.
            if (f.Close >= f.ReferencePrice)
                r.StructureScore += 0.6;

            if (f.TrendDay && f.OneMinNearLevel)
                r.TrendPenalty -= L1S1TrendDayCounterPenalty;

            if (f.LvnPocket == LvnType.Bullish)
                r.StructureScore += L1S1LvnPocketBonus;

            if (f.LvnPocket == LvnType.Bearish)
                r.TrendPenalty -= 1.0;

            if (f.IsNearHVN)
                r.TrendPenalty -= L1S1NearHvnPenalty;

            // Both conditions must hold: price already below the reference and a 15-minute POC
            // deviation above 4 against the H4 POC.
            if (f.Close < f.ReferencePrice && f.PocDev15MinToPocH4 > 4)
                r.TrendPenalty -= 0.8;

            if (f.Is_DoubleTest_Andmore2)
                r.StructureScore += 0.6;

            // The `!Is_DoubleTest_Andmore2` condition makes this penalty and the +0.6 double-test
            // structure bonus mutually exclusive.
            if (f.Is_SingleTest && !f.Is_DoubleTest_Andmore2)
                r.TrendPenalty -= 0.6;

            if (f.DevState == Dev15mState.Directional)
                r.MomentumScore += 0.8;

            // With DevAge 4 or more, both age bonuses apply: IcebergIntervalCvThreshold here and
            // another 0.6 below.
            if (f.DevAge >= 2)
                r.MomentumScore += IcebergIntervalCvThreshold;

            if (f.DevAge >= 4)
                r.MomentumScore += 0.6;

            if (f.FiveMinAssist == FiveMinTag.Choppy)
                r.TrendPenalty -= S1TransitionAlignedPenalty;

            if (f.FiveMinAssist == FiveMinTag.CounterDirection)
                r.TrendPenalty -= S1TransitionWaitPenalty;

            if (f.AddedIn70PctValueAreaByLvn)
                r.TrendPenalty -= L1S1VaInteriorLvnPenalty;

            if (f.TrendLvnFailNotlongerL1S1)
                r.TrendPenalty -= L1S1TrendLvnFailPenalty;

            if (f.Is_BetweenHighAndLowVol_1MinOR_ValueArea70Pct)
                r.TrendPenalty -= BetweenPocketsUndecidedPenalty;

            if (f.DeltaBullishDivergence_L1S1)
                r.FailureScore += DeltaDivergenceBonus;

            if (f.FailedValueAreaBreakOut)
                r.FailureScore += FailedVaBreakoutBonus;

            if (f.MA50_EMA_200_Dist_Overlap)
                r.CounterScore += OverlapZoneBonus;

            if (f.Has_Tail)
                r.FailureScore += TailBonus;

            if (f.Is_Market_In_Range_Accumulation_Distribution)
                r.StructureScore += RangeAccumulationBonus;

            if (f.DeltaExhausting)
                r.FailureScore += DeltaExhaustionBonus;

            if (f.NarrowLevelQualityActive)
                r.TrendPenalty -= L1S1LedgerPenalty;

            if (f.AroundBBOneMin)
                r.FailureScore += BBBandProximityBonus;

            if (f.NearPDH_PDL)
                r.CounterScore += L1S1PdhPdlBonus;

            if (f.NarrowPDH_PDL_Bias_L1S2IgnoreS1)
                r.FailureScore += L1S1PdhPdlBonus;

            if (f.NearCentralPivot)
                r.CounterScore += L1S1SessionOpenBonus;

            if (f.SessionContextAlignmentL1S1)
                r.CounterScore += L1S1PdcBonus;

            if (f.Is_WideValueArea_L1S1)
                r.TrendPenalty -= NarrowVaL1S1Penalty;

            if (f.L1RejectionOrNotEnoughSpaceForT1)
                r.TrendPenalty -= ShortT1DistanceL1S1Penalty;

            if (f.VolumeSpikeNarrowBody)
                r.FailureScore += VolumeSpikeNarrowBodyBonus;

            if (f.IsLunch)
                r.TrendPenalty -= LunchSessionPenalty;

            if (f.HasDoubleTop)
                r.FailureScore += DoubleTestBonus;

            if (f.NarrowSpread)
                r.FailureScore += IcebergBonus;

            if (f.Is_StopRun_Penetration_Rejection)
                r.FailureScore += StopRunBonus;

            if (f.Is_StopRun_Penetration_Rejection)
                r.FailureScore += StopRunL1S1CounterBonus;

            if (f.Is_Absorption_Rejection_Precise)
                r.FailureScore += PreciseAbsorptionBonus;

            if (f.AggressiveSellers)
                r.FailureScore += OrderBookImbalanceBonus;

            if (f.DeltaBullishDivergence_L1S1_Precise)
                r.FailureScore += PreciseDeltaDivBonus;

            if (f.Is_Strong_Bearish_Fake_Down_Followthrough)
                r.FailureScore += FootprintAbsorptionBonus;

            if (f.DeltaDivergenceFootprint)
                r.FailureScore += FootprintDeltaDivBonus;

            if (f.Footprint_IsUnfinished_Bottom_MultiDimensional)
                r.StructureScore += FootprintFinishedAuctionBonus;

            // A stop-run penetration lowers TrendPenalty here, unlike the stop-run rejection flags
            // above, which add to FailureScore.
            if (f.StopRunPenetration)
                r.TrendPenalty -= StopRunPenalty;

            if (f.Aggressive_Sell_Big_trade_Orders)
                r.FailureScore += BigTradeDirectionBonus;

            if (f.IntraBarCvDivergence)
                r.FailureScore += IntraBarCvdDivBonus;

            if (f.SubBarMomentumShiftBearish)
                r.FailureScore += SubBarMomentumShiftBonus;

            if (f.NearWholeNumber)
                r.CounterScore += RoundNumberBonus;

            if (f.NearVWAP)
                r.CounterScore += VwapLocationBonus;

            if (f.MultiSessionBalance)
                r.StructureScore += MultiSessionBalanceL1S1Bonus;

            if (f.VolumeDeclineAfterSpike)
                r.FailureScore += VolumeDeclineExhaustionBonus;

            if (f.PrevBarSellerRejection)
                r.FailureScore += BigTradeLevelRejectionBonus;

            if (f.BigTradeSellerZone)
                r.FailureScore += BigTradeZoneL1S1Bonus;

            // MicroLeaning is compared by plain string equality against a resource value, so any
            // other casing or text does not match.
            if (f.MicroLeaning == TextResources.LG())
                r.TrendPenalty -= MicroLeaningOpposePenalty;

            if (f.CurrentSpread >= WideSpreadThreshold)
                r.TrendPenalty -= WideSpreadPenalty;

            // Both filters run before the sum below, so any changes they make to r's scores are
            // included in TotalCounterStrength.
            ApplyAdverseSelectionPenalty(r, f);
            ApplyMetaorderDirectionFilter(r, f, expectedDirection: -1);
            // regimeBlock only stops the trigger; eligibility and levels are unaffected. Because
            // of the else-if, the drawdown penalty is skipped only when the crisis block actually
            // fires. When crisis exceeds 0.5 but RegimeCrisisCounterBlock is off, drawdown is
            // still checked.
            bool regimeBlock = false;
            if (RegimeStrategyFilterEnabled)
            {
                if (f.PanicCrisisRegime > 0.5 && RegimeCrisisCounterBlock)
                    regimeBlock = true;
                else if (f.DrawdownProxy > 0.5)
                    r.TrendPenalty -= RegimeStressCounterPenalty;
            }

            // TrendPenalty has only been lowered, so it is added, not subtracted. Example: counter
            // 1.0, failure 2.0, structure 0.6, momentum 0.8, penalty −1.0 gives 3.4.
            r.TotalCounterStrength =
                r.CounterScore +
                r.FailureScore +
                r.StructureScore +
                r.MomentumScore +
                r.TrendPenalty;

            // Runs after the total exists and before the trigger decision. It sets Subtype and
            // DevAssistTag and shifts both thresholds for a short, expected direction −1.
            ApplySubtypeThresholdProfile(r, f, expectedDirection: -1);
            ApplyProfitabilityVetoProfile(
                r,
                f,
                L1S1Disabled,
                L1S1LvnMicroOverride,
                L1S1LvnBiasThreshold,
                L1S1LvnMinGrade,
                L1S1MinAbsorptionGrade,
                L1S1PocketEdgeOverride,
                S1Disabled);

            ApplyMicrostructureDecision(
                r,
                f,
                expectedDirection: -1,
                MicroConfirmedSizeThreshold,
                MicroConfirmedSizeMultiplier,
                MinAlignedBookScore);

            // Counts only the four positive buckets whose score is strictly above zero;
            // TrendPenalty never counts. Example: counter 0, failure 1.5, structure 0.6, momentum
            // 0 gives 2.
            int positiveCategories =
                (r.CounterScore > 0.0 ? 1 : 0) +
                (r.FailureScore > 0.0 ? 1 : 0) +
                (r.StructureScore > 0.0 ? 1 : 0) +
                (r.MomentumScore > 0.0 ? 1 : 0);
            bool hasCounterConfluence = positiveCategories >= MinPositiveCategoriesForTrigger;
            // Conviction passes automatically when the gate is off or the minimum is zero or
            // below. Otherwise FailureScore must reach the minimum.
            bool hasConviction = !ConvictionGateEnabled || ConvictionMinFailureScoreL1S1 <= 0.0 ||
                                 r.FailureScore >= ConvictionMinFailureScoreL1S1;
            r.ConvictionGatePassed = hasConviction;

            // Added after the subtype profile's clamp, so this extra amount sits on top of the
            // profile's adjustments and is not clamped again.
            r.TriggerScoreThreshold += S1ExtraTriggerThreshold;
            // Besides the score-based checks, S1 has hard structural requirements: repeated
            // re-entry, a failed break, a discovered auction and a high-side value location. Any
            // single one missing blocks the trigger whatever the score.
            bool isTriggered =
                !regimeBlock &&
                AllowsSubtypeTrigger(r) &&
                hasCounterConfluence &&
                hasConviction &&
                f.WasReenteredMany &&
                f.FailedBreak &&
                !f.AuctionNotDiscovered &&
                IsHighSideLocation(f.CurrentValueState);

            // Levels are computed whether or not the rule triggered. The order matters: default
            // levels first, then the ATR override, then the stop cap, so the cap bounds the
            // ATR-scaled stop.
            ApplyDefaultShortLevels(f, r, StopDistanceTicks, true, true);
            ApplyAtrScaledOverride(f, r, -1);
            ApplyMaxStopCap(f, r, -1);
            // The naked 30-day POC replaces Target2 only when it lies below both Target1 and the
            // previous session low, that is, further in the short direction.
            if (NakedPocTargetEnabled && f.UseNakedPoc30Day && f.Price_NakedValue30Days < r.Target1 && f.Price_NakedValue30Days < f.PreviousSessionLow)
                r.Target2 = f.Price_NakedValue30Days;
            // Runs after the naked-POC override, so the floor and cap also bound a Target2 taken
            // from that POC.
            EnforceShortT1FloorT2Cap(r, f, MinT1FloorTicks, MaxT2DistanceTicks);
            ApplyDynamicStopAdjustment(r, f, expectedDirection: -1);

            // The final reason tells a regime block apart from the ordinary outcome.
            return FinalizeRuleResult(
                r,
                true,
                isTriggered,
                TextResources.LL(),
                regimeBlock ? TextResources.Lm() : TextResources.LM());
        }

        /// <summary>
        /// Builds the S2 evaluation, a trend-continuation short. Its flow matches S1, but it uses
        /// the trend gate, a structure-based conviction check, a bar cooldown and an optional
        /// logistic meta gate.
        /// </summary>
        internal RuleEvaluation EvaluateS2(TradeFeatureSnapshot f)
        {
            RuleEvaluation r = NewResult(RuleId.S2, f);
            r.EligibleScoreThreshold = L2S2EligibleThreshold;
            r.TriggerScoreThreshold = L2S2TriggerThreshold;

            // S2 uses the trend context gate rather than the counter gate S1 uses; a failure
            // returns not eligible with the gate's reason.
            if (!PassShortTrendContextGate(f, ref r))
                return FinalizeRuleResult(r, false, false, TextResources.LN(), r.RejectReason);

            r.IsEligible = true;
            if (f.Is_TrendLongAccepting)
                r.StructureScore += L2S2AcceptanceBonus;

            // The `!Is_TrendLongAccepting` condition keeps this flat +1 and the acceptance bonus
            // above from both applying.
            if (f.GreenClose && !f.Is_TrendLongAccepting)
                r.StructureScore += 1;

            if (f.TrendDay)
                r.MomentumScore += L2S2TrendDayBonus;

            // Any one of the three directional 15-minute states earns the same single bonus; they
            // do not stack.
            if (f.DevState == Dev15mState.Directional || f.DevState == Dev15mState.Extended || f.DevState == Dev15mState.Reaccelerating)
                r.MomentumScore += L2S2Dev15mStateBonus;

            if (f.DevAge >= 3)
                r.MomentumScore += 1;

            if (f.FutureShortUnfinishedv2 <= -0.4)
                r.MomentumScore += 0.8;

            if (f.Close < f.ReferencePrice)
                r.CounterScore += 1;

            if (f.Is_DoubleTest_Andmore2)
                r.CounterScore += 0.8;

            if (f.IsRejectionDetected)
                r.FailureScore += 0.8;

            if (f.LvnPocket == LvnType.Bearish)
                r.StructureScore += L2S2BetweenPocketsBonus;

            if (f.IsNearHVN)
                r.TrendPenalty -= IcebergIntervalCvThreshold;

            // Sitting near a one-minute level costs a fixed 3, the largest fixed penalty in S2.
            if (f.OneMinNearLevel)
                r.TrendPenalty -= 3;

            if (f.PullbackRejection && f.Is_TrendLongAccepting)
                r.StructureScore += L2S2PullbackRejectionBonus;

            if (f.Is_BetweenHighAndLowVol_1MinOR_ValueArea70Pct)
                r.TrendPenalty -= BetweenPocketsUndecidedPenalty;

            // Math.Abs makes POC divergence in either direction count against the trade.
            if (Math.Abs(f.PocDev15MinToPocH4) > L2S2PocDivergenceThreshold)
                r.TrendPenalty -= L2S2PocDivergencePenalty;

            if (f.SlowProfileLvntoChase && f.Is_TrendLongAccepting)
                r.StructureScore += L2S2SlowProfileLvnBonus;

            // The bonus scales with the value and needs PreviousDayRange of at least 1. Example:
            // bonus 1.0 with UpperTestfinishedandbroke 0.5 adds 0.5.
            if (f.UpperTestfinishedandbroke > 0.0 && f.PreviousDayRange >= 1)
                r.StructureScore += L2S2LvnBreakthroughBonus * f.UpperTestfinishedandbroke;

            if (f.Is_Market_In_Range_Accumulation_Distribution)
                r.TrendPenalty -= RangeContractionPenalty;

            if (f.SessionCVD_L2S2)
                r.MomentumScore += SessionCvdAlignBonus;

            if (f.UnfinishedAuctionFromLowHistory)
                r.StructureScore += UnfinishedAuctionBonus;

            if (f.NearBBMiddle)
                r.MomentumScore += BBExpandingBonus;

            if (f.VolumeProfileShaping_L2S2)
                r.StructureScore += L2S2VpShapeBonus;

            if (f.NearSessionOpenL2S2)
                r.MomentumScore += L2S2SessionOpenContextBonus;

            if (f.SessionContextAlignmentL2S2)
                r.MomentumScore += L2S2PdcContextBonus;

            if (f.LowerHigh)
                r.StructureScore += HigherHighAfterLowerHighsBonus;

            if (f.NarrowValueArea)
                r.MomentumScore += CompressionBreakoutBonus;

            if (f.HasFootprintImbalanceLevels)
                r.StructureScore += FootprintImbalanceBonus;

            if (f.NearPOCCurrentVolumeProfile)
                r.MomentumScore += StopRunBonus;

            if (f.AggressiveSellers)
                r.MomentumScore += OrderBookImbalanceBonus;

            if (f.FootprintDelta < 0.0 && f.DeltaDivergenceFootprint)
                r.MomentumScore += FootprintDeltaAlignBonus;

            if (f.StopRunPenetration)
                r.TrendPenalty -= StopRunPenalty;

            if (f.Aggressive_Buy_Big_trade_Orders)
                r.MomentumScore += BigTradeDirectionBonus;

            if (f.IntraBarCvdAligned)
                r.MomentumScore += IntraBarCvdAlignBonus;

            if (f.SubBarMomentumShiftBullish)
                r.MomentumScore += SubBarMomentumSustainBonus;

            if (f.PocShift)
                r.StructureScore += PocShiftBonus;

            if (f.Up_Value_LVN)
                r.MomentumScore += VaShiftBonus;

            if (f.BigTradeLadder)
                r.MomentumScore += BigTradeLadderBonus;

            if (f.VwapContextAligned)
                r.MomentumScore += VwapContextBonus;

            if (f.MultiSessionBalance)
                r.TrendPenalty -= MultiSessionBalanceL2S2Penalty;

            if (f.InitiativeCandle)
                r.MomentumScore += InitiativeCandleBonus;

            if (f.BookSweep)
                r.StructureScore += BookSweepBonus;

            if (f.BigTradeBuyerZone)
                r.MomentumScore += BigTradeZoneL2S2Bonus;

            if (f.MicroLeaning == TextResources.LG())
                r.TrendPenalty -= MicroLeaningOpposePenalty;

            if (f.CurrentSpread >= WideSpreadThreshold)
                r.TrendPenalty -= WideSpreadPenalty;

            ApplyAdverseSelectionPenalty(r, f);
            ApplyMetaorderDirectionFilter(r, f, expectedDirection: -1);

            // Hurst regime: mean-reverting markets (H<0.45) penalize continuation entries;
            // trending markets (H>0.65) provide confidence boost
            if (_barHurstH < 0.45)
                r.TrendPenalty -= 2.0;
            else if (_barHurstH > 0.65)
                r.MomentumScore += 1.0;

            // Same five-bucket sum as S1, including the Hurst regime adjustment made just above.
            r.TotalCounterStrength =
                r.CounterScore +
                r.FailureScore +
                r.StructureScore +
                r.MomentumScore +
                r.TrendPenalty;

            // The threshold profile, veto and microstructure steps run in the same order as in S1,
            // each after the total is fixed.
            ApplySubtypeThresholdProfile(r, f, expectedDirection: -1);
            ApplyProfitabilityVetoProfile(
                r,
                f,
                L1S1Disabled,
                L1S1LvnMicroOverride,
                L1S1LvnBiasThreshold,
                L1S1LvnMinGrade,
                L1S1MinAbsorptionGrade,
                L1S1PocketEdgeOverride,
                S1Disabled);
            ApplyMicrostructureDecision(
                r,
                f,
                expectedDirection: -1,
                MicroConfirmedSizeThreshold,
                MicroConfirmedSizeMultiplier,
                MinAlignedBookScore);

            // Sets the size multiplier when micro confirmation is weak: at most one confirmation,
            // and an alignment score above zero but below the confirmed-size threshold. Any
            // multiplier set earlier in r is replaced.
            if (S2WeakConfirmSizeMultiplier > 1.0 &&
                r.TotalMicroConfirmations <= 1.0 &&
                r.MicroAlignmentScore > 0.0 &&
                r.MicroAlignmentScore < MicroConfirmedSizeThreshold)
            {
                r.ProfitabilitySizeMultiplier = S2WeakConfirmSizeMultiplier;
            }

            // S2 measures conviction by StructureScore, while S1 uses FailureScore. A gate that is
            // off, or a minimum of zero or below, always passes.
            bool hasConviction = !ConvictionGateEnabled || ConvictionMinStructureScoreL2S2 <= 0.0 ||
                                 r.StructureScore >= ConvictionMinStructureScoreL2S2;
            r.ConvictionGatePassed = hasConviction;

            // The cooldown is off when the minimum is zero or below, or when no S2 trigger has
            // happened yet (index below zero). Example: last trigger 100, current bar 104, minimum
            // 5 gives a gap of 4, which fails.
            bool cooldownOk = L2S2MinBarsBetweenTrades <= 0 || _lastS2TriggerAbsIndex < 0
                              || (f.AbsoluteBarIndex - _lastS2TriggerAbsIndex) >= L2S2MinBarsBetweenTrades;
            bool subtypeAllowsTrigger = AllowsSubtypeTrigger(r);
            // These flags and LastAbsIdx record each gate's outcome on r. StructureGatePassed
            // simply mirrors the conviction result.
            r.SubtypeTriggerPassed = subtypeAllowsTrigger; r.StructureGatePassed = hasConviction; r.CooldownPassed = cooldownOk;
            r.LastAbsIdx = _lastS2TriggerAbsIndex;
            bool isTriggered =
                subtypeAllowsTrigger &&
                hasConviction &&
                cooldownOk;

            // The meta model runs only for signals that already passed every other check. Its
            // probability is written back onto the snapshot, and a value below MetaThreshold
            // cancels the trigger with both numbers placed in the reason.
            if (isTriggered && MetaGateEnabled)
            {
                try
                {
                    double[] features = BuildMetaFeatureVector(f, r.SignalKind);
                    double metaProbability = LogisticEnsemble.ScoreSeries(features);
                    f.LastMetaProb = metaProbability;
                    if (metaProbability < MetaThreshold)
                    {
                        isTriggered = false;
                        r.RejectReason = TextResources.Ln()
                                         + metaProbability.ToString(TextResources.bV())
                                         + TextResources.kw()
                                         + MetaThreshold.ToString(TextResources.bQ());
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from building features or scoring cancels the trigger, and the
                    // exception message goes into the reason.
                    isTriggered = false;
                    r.RejectReason = TextResources.LO() + ex.Message;
                }
            }

            // The cooldown anchor moves only on a final trigger, after the meta gate, so signals
            // the meta gate rejected do not start a cooldown.
            if (isTriggered)
                _lastS2TriggerAbsIndex = f.AbsoluteBarIndex;

            if (UseSwingTargetsForL2S2)
                ApplySwingShortLevels(f, r, StopDistanceTicks);
            else
                ApplyDefaultShortLevels(f, r, StopDistanceTicks, true, true);

            ApplyAtrScaledOverride(f, r, -1);
            // The S2-only stop scale sits between the ATR override and the stop cap, so the cap
            // still bounds the scaled stop.
            ApplyRuleStopScale(f, r, -1, S2StopScale);
            ApplyMaxStopCap(f, r, -1);
            if (NakedPocTargetEnabled && f.UseNakedPoc30Day && f.Price_NakedValue30Days < r.Target2)
                r.Target2 = f.Price_NakedValue30Days;
            // The NY contracted level is used only if it is positive and below both targets, which
            // extends Target2 further down.
            if (f.DailyContractedNY > 0.0 && f.DailyContractedNY < r.Target2 && f.DailyContractedNY < r.Target1)
                r.Target2 = f.DailyContractedNY;
            // A rule-specific cap of zero or below falls back to the shared MaxT2DistanceTicks.
            var effectiveMaxT2 = L2S2MaxT2DistanceTicks > 0 ? L2S2MaxT2DistanceTicks : MaxT2DistanceTicks;
            EnforceShortT1FloorT2Cap(r, f, L2S2MinT1FloorTicks, effectiveMaxT2);
            if (L2S2MinT2DistanceTicks > 0)
            {
                // Falls back to a 0.01 tick when TickSize is not positive. Example: entry 100,
                // minimum 20 ticks, tick 0.25 gives 95, so a Target2 of 97 becomes 95,
                // guaranteeing a minimum distance for the short.
                double tickS2 = f.TickSize > 0.0 ? f.TickSize : 0.01;
                double maxT2ByDist = r.Entry - L2S2MinT2DistanceTicks * tickS2;
                if (r.Target2 > maxT2ByDist)
                    r.Target2 = maxT2ByDist;
            }
            // The dynamic stop adjustment runs last, after every target rule, in both rules.
            ApplyDynamicStopAdjustment(r, f, expectedDirection: -1);

            return FinalizeRuleResult(
                r,
                true,
                isTriggered,
                TextResources.LN(),
                TextResources.Lo());
        }

        /// <summary>
        /// With a null snapshot every price is 0.0. Otherwise Entry equals Stop, giving a zero stop
        /// distance until the level helpers run.
        /// </summary>
        private static RuleEvaluation NewResult(RuleId ruleId, TradeFeatureSnapshot f)
        {
            return new RuleEvaluation
            {
                RuleId = ruleId,
                Features = f,
                IsTriggered = false,
                IsVetoed = false,
                IsEligible = false,
                IsSuppressed = false,
                TotalCounterStrength = 0.0,
                EligibleScoreThreshold = 0.0,
                TriggerScoreThreshold = 0.0,
                Entry = f?.Close ?? 0.0,
                Stop = f?.Close ?? 0.0,
                Target1 = f?.ReferencePrice ?? 0.0,
                Target2 = f?.ReferencePrice ?? 0.0,
                Subtype = InstrumentKind.None,
                DevAssistTag = DevAssistTag.None,
                DecisionSource = string.Empty,
                Notes = string.Empty
            };
        }

        /// <summary>
        /// Picks one pair of threshold adjustments from the dev-assist tag and the subtype's class.
        /// Aligned trend subtypes get lower thresholds, and misaligned counter subtypes get the
        /// largest increase, +1.0 eligible and +2.0 trigger. The mode text becomes DecisionSource.
        /// </summary>
        private static void ApplySubtypeThresholdProfile(RuleEvaluation r, TradeFeatureSnapshot f, int expectedDirection)
        {
            // A null snapshot resolves with neutral bias, giving the neutral subtype for these
            // rule ids, and with DevAssistTag None.
            r.Subtype = ResolveRuleSubtype(r.RuleId, f?.FtRsBias ?? Bias.Neutral);
            r.DevAssistTag = ResolveDevAssistTag(f, expectedDirection);

            double eligibleAdj = 0.0;
            double triggerAdj = 0.0;
            string mode;
            // If a subtype matched more than one class, the if/else chains below would give the
            // trend-aligned class precedence, then counter.
            bool isTrendAligned = IsTrendAlignedSubtype(r.Subtype);
            bool isCounter = IsCounterSubtype(r.Subtype);
            bool isNeutral = IsNeutralSubtype(r.Subtype);

            // Unconfirmed and None both fall to the default branch.
            switch (r.DevAssistTag)
            {
                case DevAssistTag.Aligned:
                    if (isTrendAligned)
                    {
                        eligibleAdj = -0.4;
                        triggerAdj = -0.6;
                        mode = TextResources.LP();
                    }
                    else if (isCounter)
                    {
                        eligibleAdj = IcebergIntervalCvThreshold;
                        triggerAdj = 0.6;
                        mode = TextResources.Lp();
                    }
                    else
                    {
                        eligibleAdj = 0.1;
                        triggerAdj = 0.2;
                        mode = TextResources.LQ();
                    }
                    break;

                case DevAssistTag.Misaligned:
                    if (isTrendAligned)
                    {
                        eligibleAdj = 0.2;
                        triggerAdj = IcebergIntervalCvThreshold;
                        mode = TextResources.Lq();
                    }
                    else if (isCounter)
                    {
                        eligibleAdj = 1.0;
                        triggerAdj = 2.0;
                        mode = TextResources.LR();
                    }
                    else
                    {
                        eligibleAdj = 0.8;
                        triggerAdj = 1.5;
                        mode = TextResources.Lr();
                    }
                    break;

                default:
                    if (isTrendAligned)
                    {
                        eligibleAdj = 0.0;
                        triggerAdj = 0.0;
                        mode = TextResources.LS();
                    }
                    else if (isCounter)
                    {
                        eligibleAdj = 0.8;
                        triggerAdj = 1.5;
                        mode = TextResources.Ls();
                    }
                    else
                    {
                        eligibleAdj = IcebergIntervalCvThreshold;
                        triggerAdj = 0.8;
                        mode = TextResources.LT();
                    }
                    break;
            }

            // Eligible never drops below 0, and trigger never drops below eligible. Example:
            // eligible 0.3 plus −0.4 gives 0; trigger 0.5 plus −0.6 gives −0.1, which is clamped
            // up to 0.
            r.EligibleScoreThreshold = Math.Max(0.0, r.EligibleScoreThreshold + eligibleAdj);
            r.TriggerScoreThreshold = Math.Max(r.EligibleScoreThreshold, r.TriggerScoreThreshold + triggerAdj);
            r.DecisionSource = mode;
        }

        /// <summary>
        /// For longs a bearish bias makes the counter subtype; for shorts a bullish bias does. The
        /// matching bias gives the trend subtype, neutral bias the neutral one, and any other rule
        /// id gives None.
        /// </summary>
        private static InstrumentKind ResolveRuleSubtype(RuleId ruleId, Bias bias)
        {
            switch (ruleId)
            {
                case RuleId.L1:
                    return bias == Bias.Bearish ? InstrumentKind.L1Counter : (bias == Bias.Bullish ? InstrumentKind.L1Trend : InstrumentKind.L1Neutral);
                case RuleId.L2:
                    return bias == Bias.Bearish ? InstrumentKind.L2Counter : (bias == Bias.Bullish ? InstrumentKind.L2Trend : InstrumentKind.L2Neutral);
                case RuleId.S1:
                    return bias == Bias.Bullish ? InstrumentKind.S1Counter : (bias == Bias.Bearish ? InstrumentKind.S1Trend : InstrumentKind.S1Neutral);
                case RuleId.S2:
                    return bias == Bias.Bullish ? InstrumentKind.S2Counter : (bias == Bias.Bearish ? InstrumentKind.S2Trend : InstrumentKind.S2Neutral);
                default:
                    return InstrumentKind.None;
            }
        }

        /// <summary>
        /// Checks run in order: null gives None; no dev state, non-positive age or zero bias gives
        /// Unconfirmed; same direction with age of at least 2 or a re-entry gives Aligned; same
        /// direction but younger stays Unconfirmed; anything else is Misaligned. Example: short
        /// (−1), DevBias −1, DevAge 1, not re-entered gives Unconfirmed.
        /// </summary>
        private static DevAssistTag ResolveDevAssistTag(TradeFeatureSnapshot f, int expectedDirection)
        {
            if (f == null)
                return DevAssistTag.None;

            if (f.DevState == Dev15mState.None || f.DevAge <= 0 || f.DevBias == 0)
                return DevAssistTag.Unconfirmed;

            if (f.DevBias == expectedDirection && (f.DevAge >= 2 || f.DevReentered))
                return DevAssistTag.Aligned;

            if (f.DevBias == expectedDirection)
                return DevAssistTag.Unconfirmed;

            return DevAssistTag.Misaligned;
        }

        /// <summary>
        /// Maps the 15-minute text state to a FiveMinTag by checking the seed text first. The
        /// legacy state string is consulted only when the seed matches no marker, and the check
        /// order decides which tag wins when several markers are present. A null state is read as
        /// empty text.
        /// </summary>
        private static FiveMinTag ResolveFiveMinAssistTag(global::App.Planning.IndicatorState s)
        {
            var seed = s?.DevTFSeed_15Min ?? string.Empty;
            if (ContainsText(seed, TextResources.Lt()))
                return FiveMinTag.Persistent;
            if (ContainsText(seed, TextResources.LU()))
                return FiveMinTag.Reset;
            if (ContainsText(seed, TextResources.Lu()))
                return FiveMinTag.Oscillating;
            if (ContainsText(seed, TextResources.LV()))
                return FiveMinTag.Choppy;
            if (ContainsText(seed, TextResources.Lv()))
                return FiveMinTag.CounterDirection;
            if (ContainsText(seed, TextResources.LW()))
                return FiveMinTag.Turnover;

            var legacy = s?.DevTFState_15Min ?? string.Empty;
            if (ContainsText(legacy, TextResources.Lt()))
                return FiveMinTag.Persistent;
            if (ContainsText(legacy, TextResources.LU()))
                return FiveMinTag.Reset;
            if (ContainsText(legacy, TextResources.Lu()))
                return FiveMinTag.Oscillating;
            if (ContainsText(legacy, TextResources.LV()))
                return FiveMinTag.Choppy;
            if (ContainsText(legacy, TextResources.Lv()))
                return FiveMinTag.CounterDirection;
            if (ContainsText(legacy, TextResources.LW()))
                return FiveMinTag.Turnover;
            return FiveMinTag.None;
        }

        /// <summary>
        /// Maps the one-minute execution text to an AbsorptionState with the same seed-then-legacy
        /// fallback and first-match-wins order used for the 15-minute tag.
        /// </summary>
        private static AbsorptionState ResolveOneMinExecTag(global::App.Planning.IndicatorState s)
        {
            var seed = s?.DevExecSeed_1Min ?? string.Empty;
            if (ContainsText(seed, TextResources.Lw()))
                return AbsorptionState.CleanPullback;
            if (ContainsText(seed, TextResources.LX()))
                return AbsorptionState.Stalled;
            if (ContainsText(seed, TextResources.Lx()))
                return AbsorptionState.AgainstFade;
            if (ContainsText(seed, TextResources.LY()))
                return AbsorptionState.ContinuationDead;

            var legacy = s?.DevExecState_1Min ?? string.Empty;
            if (ContainsText(legacy, TextResources.Lw()))
                return AbsorptionState.CleanPullback;
            if (ContainsText(legacy, TextResources.LX()))
                return AbsorptionState.Stalled;
            if (ContainsText(legacy, TextResources.Lx()))
                return AbsorptionState.AgainstFade;
            if (ContainsText(legacy, TextResources.LY()))
                return AbsorptionState.ContinuationDead;
            return AbsorptionState.None;
        }
    }
}
