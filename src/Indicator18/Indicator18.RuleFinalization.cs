/*
 * Post-processes one rule evaluation after scoring. It raises thresholds and tags vetoes, weighs
 * microstructure confirmation, adjusts scores, sets entry, stop and targets, and then settles
 * eligibility, quality bucket and reason. ApplyProfitabilityVetoProfile records base thresholds,
 * lifts EligibleThreshold to at least 92 for each veto, and gathers veto tokens into
 * ReservedTokens and the shadow reason; FinalizeRuleResult later reads those thresholds, any
 * positive overrides and the reserved tokens. Price helpers work from the snapshot's close and
 * tick size, using 0.01 when the tick size is not positive, and later helpers scale, cap or clamp
 * the resulting levels. Context gates write a reason into the evaluation and return false at the
 * first failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Copies the incoming thresholds to the Base fields, then applies independent checks that
        /// can stack. A veto raises EligibleThreshold to at least 92 with Math.Max, so a threshold
        /// already above 92 is kept, and adds its token to both ThresholdProfile and the reserved
        /// list. Informational checks only append a token. Contested or weak absorption rebuilds
        /// TriggerThreshold from EligibleThreshold. Finally it stores Final thresholds,
        /// ReservedTokens and the shadow reason and decision. A null evaluation or snapshot leaves
        /// everything untouched, including the Base fields.
        /// </summary>
        private static void ApplyProfitabilityVetoProfile(
            RuleEvaluation r,
            TradeFeatureSnapshot f,
            bool l1s1Disabled = false,
            bool l1s1LvnMicroOverride = false,
            double l1s1LvnBiasThreshold = 0.3,
            int l1s1LvnMinGrade = 2,
            int l1s1MinAbsorptionGrade = 3,
            bool l1s1PocketEdgeOverride = false,
            bool s1Disabled = false)
        {
            if (r == null || f == null)
                return;

            // Taken before any change so Base and Final values can be compared to see how much
            // this profile moved each threshold.
            r.BaseEligibleThreshold = r.EligibleThreshold;
            r.BaseTriggerThreshold = r.TriggerThreshold;
            // Only veto tokens go here; informational tokens go to ThresholdProfile alone. The
            // list is de-duplicated with ordinal comparison when joined at the end.
            var extraReserved = new List<string>();

            bool shadowL1S1 = r.RuleId == RuleId.L1;
            bool shadowS1 = r.RuleId == RuleId.S1;
            // l1s1Disabled shadows both L1 and S1. s1Disabled shadows S1 alone.
            bool l1s1Shadowed = l1s1Disabled && (shadowL1S1 || shadowS1);
            bool s1Shadowed = s1Disabled && shadowS1;
            // Shadowing only ever applies to L1 or S1. Because s1Shadowed is tested first below,
            // an S1 rule under s1Disabled is vetoed even when an override condition holds; the
            // overrides can rescue a rule only when l1s1Disabled alone shadows it.
            if (l1s1Shadowed || s1Shadowed)
            {
                // The bias must be strictly below the negated threshold. With the default 0.3, a
                // bias of -0.35 qualifies and -0.25 does not; LVN grade must also be at least 2
                // and absorption grade at least 3 by default.
                bool microOverride = (
                    l1s1LvnMicroOverride &&
                    f.ExpectedLvnBias < -l1s1LvnBiasThreshold &&
                    f.ExpectedLvnNetGrade >= l1s1LvnMinGrade &&
                    f.ExpectedAbsorptionNetGrade >= l1s1MinAbsorptionGrade
                );
                // The pocket-edge override only needs a negative bias, but the LVN location must
                // match the rule's side: above-edge for L1, below-edge for S1.
                bool pocketEdgeOverride = (
                    l1s1PocketEdgeOverride &&
                    f.ExpectedLvnNetGrade >= l1s1LvnMinGrade &&
                    f.ExpectedLvnBias < 0.0 &&
                    f.ExpectedAbsorptionNetGrade >= l1s1MinAbsorptionGrade &&
                    (
                        (r.RuleId == RuleId.L1 && f.LvnRelativeLocation == TextResources.PocketCenterAboveEdge()) ||
                        (r.RuleId == RuleId.S1 && f.LvnRelativeLocation == TextResources.PocketCenterBelowEdge())
                    )
                );

                // Veto path: the threshold rises to at least 92 and the shadow token becomes
                // reserved, which later marks the decision as vetoed.
                if (s1Shadowed || (!microOverride && !pocketEdgeOverride))
                {
                    r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                    // The token records which switch caused the shadow: the S1-only switch wins
                    // when both are set for an S1 rule.
                    var key = s1Shadowed
                        ? TextResources.S1PipelineToken()
                        : TextResources.L1S1PipelineToken();
                    r.ThresholdProfile = AppendThresholdProfileToken(
                        r.ThresholdProfile, key);
                    extraReserved.Add(key);
                }
                else
                {
                    // When both overrides hold, the micro token is the one recorded, but
                    // ForceWatchRoute is still set because the pocket-edge condition was also met.
                    // This path neither raises the threshold nor adds a reserved token, so it
                    // never produces a veto by itself.
                    var key = microOverride
                        ? TextResources.L1S1LvnMicroOverrideToken()
                        : TextResources.L1S1LvnOverrideToken();
                    r.ThresholdProfile = AppendThresholdProfileToken(
                        r.ThresholdProfile, key);
                    if (pocketEdgeOverride)
                    {
                        r.ForceWatchRoute = true;
                    }
                }
            }

            // Subtype, absorption and five-minute flags are computed once and then read by the
            // independent blocks below, so one evaluation can collect several tokens and several
            // veto raises.
            bool continuationAlignedSubtype = IsTrendAlignedSubtype(r.ProfileSubtype);
            bool neutralProfileSubtype = IsNeutralSubtype(r.ProfileSubtype);
            bool opposingAbsorption = f.AbsorptionState == AbsorptionState.Opposing;
            bool alignedAbsorption = f.AbsorptionState == AbsorptionState.Aligned;
            bool contestedAbsorption = f.AbsorptionState == AbsorptionState.Contested;
            bool fiveMinTransitionWait = f.FiveMinTag == FiveMinTag.TransitionWait;
            bool fiveMinTransitionAligned = f.FiveMinTag == FiveMinTag.TransitionAligned;
            bool fiveMinAlignedContinuation = f.FiveMinTag == FiveMinTag.AlignedContinuation;
            bool fiveMinCounter = f.FiveMinTag == FiveMinTag.Counter;
            // Combines a trend-aligned subtype, aligned absorption and either aligned five-minute
            // tag.
            bool alignedContinuationScenario = continuationAlignedSubtype && alignedAbsorption &&
                (fiveMinTransitionAligned || fiveMinAlignedContinuation);

            // Informational only: a Balanced profile gets this token unless its subtype is one of
            // the two excluded kinds; thresholds do not change.
            if (r.ProfileType == DevAssistTag.Balanced &&
                r.ProfileSubtype != InstrumentKind.ContinuationInExpectedPocket &&
                r.ProfileSubtype != InstrumentKind.BreakoutAboveDistribution)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.AntiContinuationToken());
            }
            // Informational only; tags Trend profiles whose subtype is in the trend-aligned set.
            if (r.ProfileType == DevAssistTag.Trend && continuationAlignedSubtype)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.CounterExpectedZoneBreakoutToken());
            }
            // Rotation subtype is a veto: threshold to at least 92 and a reserved token.
            if (r.ProfileSubtype == InstrumentKind.Rotation)
            {
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.RotationPiercingSweepToken());
                extraReserved.Add(TextResources.RotationPiercingSweepToken());
            }
            // Neutral subtypes are vetoed unless the five-minute tag is AlignedContinuation, in
            // which case they only get the exempt token and no threshold raise.
            if (neutralProfileSubtype && !fiveMinAlignedContinuation)
            {
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.NeutralLvnBiasToken());
                extraReserved.Add(TextResources.NeutralLvnBiasToken());
            }
            else if (neutralProfileSubtype)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.NeutralLvnBiasExemptToken());
            }
            // Informational only; DominantControl adds a token without touching thresholds.
            if (r.ProfileSubtype == InstrumentKind.DominantControl)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.DominantControlToken());
            }
            // A continuation-in-pocket subtype during an aligned five-minute transition is treated
            // as a veto.
            if (r.ProfileSubtype == InstrumentKind.ContinuationInExpectedPocket && fiveMinTransitionAligned)
            {
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.ContinuationTransitionToken());
                extraReserved.Add(TextResources.ContinuationTransitionToken());
            }
            // Informational only; counter five-minute tag together with opposing absorption adds a
            // token, while the opposing-absorption veto below applies separately.
            if (fiveMinCounter && opposingAbsorption)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.CounterOpposingAbsorptionToken());
            }
            if (fiveMinTransitionWait)
            {
                r.ThresholdProfile = AppendThresholdProfileToken(
                    r.ThresholdProfile, TextResources.TransitionWaitToken());
            }
            // Exactly one absorption branch runs. Opposing is a veto. Contested and weak or
            // default absorption instead rebuild TriggerThreshold from the current
            // EligibleThreshold, which discards any earlier trigger value, and then keep
            // EligibleThreshold above the new trigger.
            if (opposingAbsorption)
            {
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.OpposingAbsorptionVetoToken());
                extraReserved.Add(TextResources.OpposingAbsorptionVetoToken());
            }
            else if (contestedAbsorption)
            {
                // L2 and S2 get only a token under contested absorption; their thresholds are left
                // as they are.
                bool pairedRule = r.RuleId == RuleId.L2 || r.RuleId == RuleId.S2;
                if (pairedRule)
                {
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.ContestedAbsorptionRuleToken());
                }
                else if (neutralProfileSubtype)
                {
                    // Example: eligible 70 gives trigger 70.8 and eligible max(70, 73.0) = 73.0,
                    // so eligible ends 2.2 above trigger. Math.Max with 0 keeps a negative sum
                    // from making the trigger negative.
                    r.TriggerThreshold = Math.Max(0.0, r.EligibleThreshold + 0.8);
                    r.EligibleThreshold = Math.Max(r.EligibleThreshold, r.TriggerThreshold + 2.2);
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.ContestedAbsorptionToken());
                }
                else
                {
                    // Same pattern with IcebergIntervalCvThreshold as the trigger offset and a 0.8
                    // gap: eligible ends at least 0.8 above the new trigger.
                    r.TriggerThreshold = Math.Max(0.0, r.EligibleThreshold + IcebergIntervalCvThreshold);
                    r.EligibleThreshold = Math.Max(r.EligibleThreshold, r.TriggerThreshold + 0.8);
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.ContestedAbsorptionToken());
                }
            }
            else if (f.AbsorptionState == default(AbsorptionState) || f.AbsorptionState == AbsorptionState.Weak)
            {
                r.TriggerThreshold = Math.Max(0.0, r.EligibleThreshold + 0.1);
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, r.TriggerThreshold + 0.2);
                r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.WeakAbsorptionToken());
            }
            // Aligned absorption only adds tokens. The first condition holds whenever the subtype
            // is trend-aligned, because the scenario flag already requires that.
            if (alignedAbsorption)
            {
                if (alignedContinuationScenario || continuationAlignedSubtype)
                {
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.AlignedAbsorptionToken());
                }
                // AppendThresholdProfileToken ignores a token already present, so the shared
                // five-minute token appears at most once.
                if (fiveMinTransitionAligned)
                {
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.AlignedAbsorptionFiveMinToken());
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.AlignedTransitionToken());
                }
                else if (fiveMinAlignedContinuation)
                {
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.AlignedAbsorptionFiveMinToken());
                    r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, TextResources.AlignedContinuationToken());
                }
            }

            // Captured here, so changes that other methods make to EligibleThreshold afterwards
            // are not reflected in these Final values.
            r.FinalEligibleThreshold = r.EligibleThreshold;
            r.FinalTriggerThreshold = r.TriggerThreshold;
            // An empty reserved list joins to an empty string, which leaves the shadow decision
            // empty below.
            r.ReservedTokens = string.Join(
                TextResources.TokenSeparator(),
                extraReserved.Distinct(StringComparer.Ordinal));
            r.ShadowReason = r.ReservedTokens;
            // Any reserved token makes the decision vetoed; with none, both reason and decision
            // are empty.
            r.ShadowDecision = string.IsNullOrWhiteSpace(r.ShadowReason) ? string.Empty : TextResources.DecisionVetoed();

            // Applies only when no veto was recorded: a trend-aligned subtype in a Neutral profile
            // with contested absorption is marked not-ready rather than vetoed.
            bool noTriggerAlignedWait = continuationAlignedSubtype &&
                r.ProfileType == DevAssistTag.Neutral &&
                contestedAbsorption &&
                string.IsNullOrWhiteSpace(r.ShadowReason);
            if (noTriggerAlignedWait)
            {
                r.ShadowReason = ResolveTriggerWaitShadowReason(
                    fiveMinAlignedContinuation: fiveMinAlignedContinuation,
                    fiveMinTransitionAligned: fiveMinTransitionAligned,
                    fiveMinTransitionWait: fiveMinTransitionWait);
                r.ShadowDecision = TextResources.DecisionNotReady();
            }
        }

        /// <summary>
        /// Picks the first true flag in a fixed priority: aligned continuation, then aligned
        /// transition, then transition wait, and the expected-zone rejection text when none is set.
        /// </summary>
        private static string ResolveTriggerWaitShadowReason(
            bool fiveMinAlignedContinuation,
            bool fiveMinTransitionAligned,
            bool fiveMinTransitionWait)
        {
            if (fiveMinAlignedContinuation)
                return TextResources.FiveMinAlignedContinuation();
            if (fiveMinTransitionAligned)
                return TextResources.FiveMinTransitionAligned();
            if (fiveMinTransitionWait)
                return TextResources.FiveMinTransitionWait();
            return TextResources.ExpectedZoneRejected();
        }

        /// <summary>
        /// Splits the existing profile on '+', trims each piece and drops empty pieces. It appends
        /// the token only if no existing piece equals it ignoring case, and rejoins with
        /// TokenSeparator, keeping the original order and putting the new token last. Example:
        /// profile "A + B" and token "b" leaves the pieces A and B unchanged. A blank token returns
        /// the profile as given, or an empty string when it is null.
        /// </summary>
        private static string AppendThresholdProfileToken(string profile, string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return profile ?? string.Empty;

            var tokens = (profile ?? string.Empty)
                .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();
            if (!tokens.Any(item => string.Equals(
                item, token, StringComparison.OrdinalIgnoreCase)))
            {
                tokens.Add(token);
            }

            return string.Join(TextResources.TokenSeparator(), tokens);
        }

        /// <summary>
        /// A null evaluation is refused. When the profile ends with the subtype-trigger suffix
        /// (case-sensitive), only L2 and S2 may trigger on subtype. Otherwise, including a null
        /// profile, every rule may.
        /// </summary>
        private static bool AllowsSubtypeTrigger(RuleEvaluation r)
        {
            if (r == null)
                return false;

            if (r.ThresholdProfile?.EndsWith(TextResources.SubtypeTriggerSuffix(), StringComparison.Ordinal) ?? false)
                return r.RuleId == RuleId.L2 || r.RuleId == RuleId.S2;

            return true;
        }

        /// <summary>
        /// Unknown counts as trend-aligned. This set, the counter set and the neutral set below
        /// share no member.
        /// </summary>
        private static bool IsTrendAlignedSubtype(InstrumentKind subtype)
        {
            return subtype == InstrumentKind.ContinuationInExpectedPocket ||
                subtype == InstrumentKind.ImbalanceAcceptedBreakout ||
                subtype == InstrumentKind.BreakoutAboveDistribution ||
                subtype == InstrumentKind.Unknown;
        }

        /// <summary>
        /// The four subtypes treated as counter-trend.
        /// </summary>
        private static bool IsCounterSubtype(InstrumentKind subtype)
        {
            return subtype == InstrumentKind.Rotation ||
                subtype == InstrumentKind.RangeBreakoutDown ||
                subtype == InstrumentKind.DominantControl ||
                subtype == InstrumentKind.BreakoutBelowDistribution;
        }

        /// <summary>
        /// Uncategorized is grouped with the balanced and distribution-rotation kinds, so it falls
        /// under the neutral-subtype veto above.
        /// </summary>
        private static bool IsNeutralSubtype(InstrumentKind subtype)
        {
            return subtype == InstrumentKind.BalancedSweetSpot ||
                subtype == InstrumentKind.BalancedExpected ||
                subtype == InstrumentKind.DistributionRotation ||
                subtype == InstrumentKind.Uncategorized;
        }

        /// <summary>
        /// Only these four rules have their thresholds and size multiplier adjusted by the
        /// microstructure decision; others just receive scores and a reason.
        /// </summary>
        private static bool IsMicrostructureCandidateRule(RuleId ruleId)
        {
            return ruleId == RuleId.L1 ||
                ruleId == RuleId.S1 ||
                ruleId == RuleId.L2 ||
                ruleId == RuleId.S2;
        }

        /// <summary>
        /// Turns the snapshot's directional micro means into scores aligned with the expected
        /// direction, sums them, and classifies the sum as confirmed (at least 1.0), rejected (at
        /// most -0.8) or neither. For candidate rules, rejection widens the gap between eligible
        /// and trigger thresholds, confirmation can raise eligible toward trigger, and a strong
        /// enough total can scale position size. A book score below the minimum is an early veto.
        /// </summary>
        private static void ApplyMicrostructureDecision(
            RuleEvaluation r,
            TradeFeatureSnapshot f,
            int expectedDirection,
            double microConfirmedSizeThreshold = 0.5,
            double microConfirmedSizeMultiplier = 1.0,
            double minAlignedBookScore = -99.0)
        {
            if (r == null || f == null)
                return;

            bool hasMicroData = HasUsableDirectionalMicroData(f);
            // Without usable data all aligned fields and flags are cleared and thresholds are
            // untouched. MicroSizeMultiplier is not assigned on this path and keeps whatever value
            // it had.
            if (!hasMicroData)
            {
                r.MicroAlignedTapeScore = 0.0;
                r.MicroAlignedBookScore = 0.0;
                r.MicroAlignedMomentum = 0.0;
                r.MicroAlignedStale = 0.0;
                r.MicroAlignedTotal = 0.0;
                r.MicroConfirmed = false;
                r.MicroRejected = false;
                r.MicroRelaxed = false;
                r.MicroBlocking = false;
                r.MicroReason = string.IsNullOrWhiteSpace(f.MicroReason)
                    ? TextResources.MicroContextUnavailable()
                    : f.MicroReason;
                return;
            }

            // A direction of 0 is treated as long (+1), so raw means are used as they are.
            double sign = expectedDirection == 0 ? 1.0 : expectedDirection;
            double alignedTapeScore = sign * f.MicroEscaladeMean;
            double alignedBookScore = sign * f.MicroObiMean;
            double alignedMomentum = sign * f.MicroMomentumMean;
            // Stale pressure is not sign-adjusted, so it counts the same for either direction.
            // Example: tape 0.6 + book 0.5 + momentum 0.2 - stale 0.1 = 1.2, which is confirmed.
            double alignedTotal =
                alignedTapeScore +
                alignedBookScore +
                alignedMomentum -
                f.MicroStalePressure;

            // Checked for every rule, not only candidates. Example: minimum -0.5 and aligned book
            // -0.7 raise eligible to at least 92 and return early, so only the book score and
            // reason are written here; the other micro fields and the size multiplier keep their
            // prior values.
            if (alignedBookScore < minAlignedBookScore)
            {
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, 92.0);
                r.MicroAlignedBookScore = alignedBookScore;
                r.MicroReason =
                    TextResources.MicroBookOpposesPrefix() +
                    alignedBookScore.ToString(TextResources.BookScoreFormat()) +
                    TextResources.MicroBookOpposesSeparator() +
                    minAlignedBookScore.ToString(TextResources.ThresholdFormat()) +
                    TextResources.MicroBookOpposesSuffix();
                return;
            }

            r.MicroAlignedTapeScore = alignedTapeScore;
            r.MicroAlignedBookScore = alignedBookScore;
            r.MicroAlignedMomentum = alignedMomentum;
            r.MicroAlignedStale = f.MicroStalePressure;
            r.MicroAlignedTotal = alignedTotal;
            // Between -0.8 and 1.0 neither flag is set; 1.0 and -0.8 themselves count as confirmed
            // and rejected.
            r.MicroConfirmed = alignedTotal >= 1.0;
            r.MicroRejected = alignedTotal <= -0.8;
            r.MicroRelaxed = false;
            r.MicroBlocking = false;
            r.MicroReason = ResolveDirectionalMicroReason(
                f,
                alignedTapeScore,
                alignedBookScore,
                alignedTotal);

            // Non-candidate rules stop here with scores and reason filled in, but with no
            // threshold change and no size multiplier assigned.
            if (!IsMicrostructureCandidateRule(r.RuleId))
                return;

            if (r.MicroRejected)
            {
                // Example: trigger 80 and eligible 78 gives eligible 80.2; an eligible already
                // above 80.2 stays.
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, r.TriggerThreshold + 0.2);
                r.MicroBlocking = true;

                if (string.IsNullOrWhiteSpace(r.MicroReason))
                {
                    r.MicroReason = TextResources.MicroRejectedReason();
                }
            }
            else if (r.MicroConfirmed)
            {
                // Math.Max means this can only raise eligible, never lower it. Example: trigger 80
                // and eligible 78 gives 79.8, while eligible 85 stays 85. MicroRelaxed is set in
                // either case.
                r.EligibleThreshold = Math.Max(r.EligibleThreshold, r.TriggerThreshold - 0.2);
                r.MicroRelaxed = true;
                if (string.IsNullOrWhiteSpace(r.MicroReason))
                {
                    r.MicroReason = TextResources.MicroConfirmedReason();
                }
            }

            // Applies to candidate rules that reach this point, whether confirmed or not. With the
            // defaults (0.5 and 1.0) the multiplier is always 1.0. Example: total 0.6 with
            // multiplier 1.5 gives 1.5, even though 0.6 is below the 1.0 confirmation line.
            if (r.MicroAlignedTotal >= microConfirmedSizeThreshold && microConfirmedSizeMultiplier > 1.0)
                r.MicroSizeMultiplier = microConfirmedSizeMultiplier;
            else
                r.MicroSizeMultiplier = 1.0;
        }

        /// <summary>
        /// The cost is the product of the adverse-selection mean and the VPIN window mean. The
        /// penalty is taken from HistoricalScore, so it replaces any earlier PenalizedScore instead
        /// of adding to it.
        /// </summary>
        private void ApplyAdverseSelectionPenalty(RuleEvaluation r, TradeFeatureSnapshot f)
        {
            if (!AdverseSelectionPenaltyEnabled)
                return;

            double adverseCost = f.AdverseSelectionMean * f.VpinWindowMean;
            if (adverseCost >= AdverseSelectionCostThreshold)
                r.PenalizedScore = r.HistoricalScore - AdverseSelectionPenalty;
        }

        /// <summary>
        /// Does nothing when no metaorder direction is set or the metaorder is inactive. Direction
        /// must equal expectedDirection exactly to count as aligned. Opposing flow lowers
        /// PenalizedScore from HistoricalScore; aligned flow sets BoostedScore from TriggerScore.
        /// </summary>
        private void ApplyMetaorderDirectionFilter(RuleEvaluation r, TradeFeatureSnapshot f, int expectedDirection)
        {
            if (!MetaorderDirectionFilterEnabled)
                return;

            if (f.MetaorderDirection == 0)
                return;

            bool alignedWithExpected = f.MetaorderDirection == expectedDirection;
            if (!alignedWithExpected && f.MetaorderActive)
                r.PenalizedScore = r.HistoricalScore - MetaorderOpposingPenalty;
            else if (alignedWithExpected && f.MetaorderActive)
                r.BoostedScore = r.TriggerScore + MetaorderAlignedBonus;
        }

        /// <summary>
        /// Cascade state is multiplied by the expected direction so a positive value supports the
        /// trade. Strongly adverse cascades push the stop further from price, mildly to strongly
        /// supportive ones pull it closer, and values in between leave it alone.
        /// </summary>
        private void ApplyDynamicStopAdjustment(RuleEvaluation r, TradeFeatureSnapshot f, int expectedDirection)
        {
            if (!DynamicStopEnabled || r == null || f == null)
                return;

            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double expectedAlignedCascade = expectedDirection * f.CascadeState;
            int extraStopTicks = 0;

            // Severity saturates at a magnitude of 0.5. Example: aligned cascade -0.25 and
            // DynamicStopMaxExtraTicks 4 gives severity 0.5 and 2 extra ticks; Math.Round uses
            // round-half-to-even, so 2.5 rounds to 2.
            if (expectedAlignedCascade < CascadePenaltyCritical)
            {
                double severity = Math.Min(1.0, Math.Abs(expectedAlignedCascade) / 0.5);
                extraStopTicks = (int)Math.Round(severity * DynamicStopMaxExtraTicks);
            }
            else if (expectedAlignedCascade > 0.15)
            {
                double support = Math.Min(1.0, expectedAlignedCascade / 0.5);
                extraStopTicks = -(int)Math.Round(support * DynamicStopMaxReductionTicks);
            }

            if (extraStopTicks == 0)
                return;

            // For longs, positive extra ticks lower the stop and negative ones raise it; shorts
            // mirror this. Any non-positive direction takes the short branch.
            if (expectedDirection > 0)
                r.StopPrice = r.StopPrice - extraStopTicks * tickSize;
            else
                r.StopPrice = r.StopPrice + extraStopTicks * tickSize;
        }

        /// <summary>
        /// Fills the micro fields from DiagnosticFeatures only when nothing micro-related has been
        /// set: a blank reason, all scores within 1e-9 of zero and both flags false. This keeps
        /// values from ApplyMicrostructureDecision from being overwritten. A null diagnostic reason
        /// becomes an empty string.
        /// </summary>
        private static void AttachRuleResultMicroFields(RuleEvaluation r)
        {
            if (r == null || r.DiagnosticFeatures == null)
                return;
            if (!string.IsNullOrWhiteSpace(r.MicroReason) ||
                Math.Abs(r.MicroAlignedTapeScore) > 1e-9 ||
                Math.Abs(r.MicroAlignedBookScore) > 1e-9 ||
                Math.Abs(r.MicroAlignedMomentum) > 1e-9 ||
                Math.Abs(r.MicroAlignedStale) > 1e-9 ||
                Math.Abs(r.MicroAlignedTotal) > 1e-9 ||
                r.MicroConfirmed ||
                r.MicroRejected)
            {
                return;
            }

            r.MicroAlignedTapeScore = r.DiagnosticFeatures.MicroEscaladeMean;
            r.MicroAlignedBookScore = r.DiagnosticFeatures.MicroObiMean;
            r.MicroAlignedMomentum = r.DiagnosticFeatures.MicroMomentumMean;
            r.MicroAlignedStale = r.DiagnosticFeatures.MicroStalePressure;
            r.MicroAlignedTotal = r.DiagnosticFeatures.MicroAlignedTotal;
            r.MicroConfirmed = r.DiagnosticFeatures.MicroConfirmedProvisional;
            r.MicroRejected = r.DiagnosticFeatures.MicroRejected;
            r.MicroReason = r.DiagnosticFeatures.MicroReason ?? string.Empty;
        }

        /// <summary>
        /// Any single non-zero or true signal is enough to treat the data as usable; all must be
        /// zero or false to count as missing.
        /// </summary>
        private static bool HasUsableDirectionalMicroData(TradeFeatureSnapshot f)
        {
            if (f == null)
                return false;

            return f.MicroDataAvailable ||
                f.HasEscaladeData ||
                f.MicroMeaningfulDirectionalUpdates > 0.0 ||
                Math.Abs(f.MicroMomentumLast) > 0.0 ||
                f.MicroContextObservations > 0 ||
                f.MicroEscaladePeak > 0.0 ||
                f.MicroObiPeak > 0.0 ||
                Math.Abs(f.CascadeState) > 0.0 ||
                Math.Abs(f.MicroAlignedEscaladeMean) > 0.0 ||
                f.MicroEscaladeChannelAge > 0.0 ||
                f.MicroObiActivity > 0.0;
        }

        /// <summary>
        /// Checks in a fixed order: missing data, stale pressure, confirmed, rejected, mixed, then
        /// partial. Dominance needs one absolute score to beat the other by more than 0.15.
        /// Example: tape 0.6 and book 0.5 differ by only 0.1, so a confirmed total is reported as
        /// balanced.
        /// </summary>
        private static string ResolveDirectionalMicroReason(
            TradeFeatureSnapshot f,
            double alignedTapeScore,
            double alignedBookScore,
            double alignedTotal)
        {
            if (!HasUsableDirectionalMicroData(f))
            {
                return string.IsNullOrWhiteSpace(f?.MicroReason)
                    ? TextResources.MicroContextUnavailable()
                    : f.MicroReason;
            }

            // Requiring a total below 0.3 means a stale reading never hides a confirmed total of
            // 1.0 or more.
            if (f != null && f.MicroStalePressure >= 0.35 && alignedTotal < 0.3)
            {
                return TextResources.MicroStaleReason();
            }

            double absTape = Math.Abs(alignedTapeScore);
            double absBook = Math.Abs(alignedBookScore);
            if (alignedTotal >= 1.0)
            {
                if (absBook > absTape + 0.15)
                    return TextResources.ConfirmedBookDominates();
                if (absTape > absBook + 0.15)
                    return TextResources.ConfirmedTapeDominates();
                return TextResources.ConfirmedBalanced();
            }

            if (alignedTotal <= -0.8)
            {
                if (absBook > absTape + 0.15)
                    return TextResources.RejectedBookDominates();
                if (absTape > absBook + 0.15)
                    return TextResources.RejectedTapeDominates();
                return TextResources.RejectedBalanced();
            }

            // Totals strictly inside plus or minus GenotypeSwingSizeCvLow are reported as mixed;
            // the rest are partial, with the sign choosing confirmed or resisted.
            if (Math.Abs(alignedTotal) < GenotypeSwingSizeCvLow)
                return TextResources.MicroMixed();

            return alignedTotal > 0.0
                ? TextResources.MicroPartiallyConfirmed()
                : TextResources.MicroPartiallyResisted();
        }

        /// <summary>
        /// Settles the final flags. TradeEligible uses override thresholds, SelectionEligible uses
        /// selection thresholds, and EligibleMatch, TriggerEligible, margins and bucket use the
        /// plain thresholds. An override or selection value of zero or less means none is set and
        /// the plain threshold applies. Micro fields are back-filled last.
        /// </summary>
        private static RuleEvaluation FinalizeRuleResult(
            RuleEvaluation r,
            bool gatePassed,
            bool triggerGatePassed,
            string triggeredReason,
            string rejectedReason)
        {
            double eligibleThreshold = r.EligibleThresholdOverride > 0.0 ? r.EligibleThresholdOverride : r.EligibleThreshold;
            double triggerThreshold = r.TriggerThresholdOverride > 0.0 ? r.TriggerThresholdOverride : r.TriggerThreshold;
            double selectionEligibleThreshold = r.SelectionEligibleThreshold > 0.0 ? r.SelectionEligibleThreshold : r.EligibleThreshold;
            double selectionTriggerThreshold = r.SelectionTriggerThreshold > 0.0 ? r.SelectionTriggerThreshold : r.TriggerThreshold;

            r.GatePassed = gatePassed;
            r.TriggerGatePassed = triggerGatePassed;
            // Example: gates pass, override eligible 90, plain trigger 75 and score 85 leave
            // TradeEligible false, while EligibleMatch against a plain eligible of 80 is true.
            r.TradeEligible = gatePassed && triggerGatePassed &&
                r.OverallScore >= eligibleThreshold &&
                r.OverallScore >= triggerThreshold;
            bool selectionEligible = gatePassed && triggerGatePassed &&
                r.OverallScore >= selectionEligibleThreshold &&
                r.OverallScore >= selectionTriggerThreshold;
            // This can only clear ShadowBlocked, never set it: it stays true only if it was
            // already true, the selection test failed and reserved tokens exist.
            r.ShadowBlocked = r.ShadowBlocked &&
                !selectionEligible &&
                !string.IsNullOrWhiteSpace(r.ReservedTokens);
            // Fills the shadow reason from reserved tokens only when a shadow is pending and no
            // reason was written earlier, such as the not-ready reason.
            if (r.ShadowPending && string.IsNullOrWhiteSpace(r.ShadowReason))
            {
                r.ShadowReason = r.ReservedTokens ?? string.Empty;
                r.ShadowDecision = string.IsNullOrWhiteSpace(r.ShadowReason) ? string.Empty : TextResources.DecisionVetoed();
            }

            r.EligibleMatch = gatePassed && r.OverallScore >= r.EligibleThreshold;
            // ANDed with its prior value, so a rule already marked not trigger-eligible stays that
            // way.
            r.TriggerEligible = r.TriggerEligible && triggerGatePassed && r.OverallScore >= r.TriggerThreshold;
            r.EligibleMargin = r.OverallScore - r.EligibleThreshold;
            r.TriggerMargin = r.OverallScore - r.TriggerThreshold;
            r.QualityBucket = ResolveQualityBucket(
                r.OverallScore,
                r.TriggerThreshold,
                r.EligibleThreshold,
                gatePassed,
                triggerGatePassed);
            // TradeEligible above is the rule's Triggered.
            r.Reason = r.Triggered ? triggeredReason : rejectedReason;
            AttachRuleResultMicroFields(r);
            return r;
        }

        /// <summary>
        /// Order matters: structure failure first, then below eligible, then trigger failure, then
        /// strength. Example with eligible 70 and trigger 75: a score of 69 is Weak, 74 and 75.5
        /// are Eligible, and 76 is TriggerStrong. A failed trigger gate yields Eligible even for a
        /// high score.
        /// </summary>
        private static QualityBucket ResolveQualityBucket(
            double score,
            double triggerThreshold,
            double eligibleThreshold,
            bool gatePassed,
            bool triggerGatePassed)
        {
            if (!gatePassed)
                return QualityBucket.StructureFail;
            if (score < eligibleThreshold)
                return QualityBucket.Weak;
            if (!triggerGatePassed || score < triggerThreshold)
                return QualityBucket.Eligible;
            if (score >= triggerThreshold + 1.0)
                return QualityBucket.TriggerStrong;
            return QualityBucket.Eligible;
        }

        /// <summary>
        /// Counter-trend long gate. Checks in order: snapshot present, not context-blocked,
        /// returning to the expected value zone, and no strong opposing higher-timeframe context.
        /// The reason for the first failure is written and the rest are skipped.
        /// </summary>
        private static bool PassLongCounterContextGate(TradeFeatureSnapshot? f, ref RuleEvaluation r)
        {
            if (f == null)
            {
                r.Reason = TextResources.ContextMissing();
                return false;
            }

            if (f.ContextBlocked)
            {
                r.Reason = TextResources.ContextBlockedReason();
                return false;
            }

            if (!f.ReturningToExpectedValueZone)
            {
                r.Reason = TextResources.ExpectedReturnRequired();
                return false;
            }

            // Opposing context needs all three: bearish HTF bias, POC volume share of at least 4,
            // and one of the three listed fifteen-minute states.
            bool htfBearOpposingStrongVolume =
                f.HtfBias == Bias.Bearish &&
                f.HtfPocVolumeShare >= 4 &&
                (f.FifteenMinuteState == Dev15mState.Bearish ||
                    f.FifteenMinuteState == Dev15mState.UpwardTransition ||
                    f.FifteenMinuteState == Dev15mState.BearishPullback);
            if (htfBearOpposingStrongVolume)
            {
                r.Reason = TextResources.LongCounterHtfOpposing();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as the counter gate except the return-to-value-zone check is not required for trend
        /// entries.
        /// </summary>
        private static bool PassLongTrendContextGate(TradeFeatureSnapshot? f, ref RuleEvaluation r)
        {
            if (f == null)
            {
                r.Reason = TextResources.ContextMissing();
                return false;
            }

            if (f.ContextBlocked)
            {
                r.Reason = TextResources.ContextBlockedReason();
                return false;
            }

            bool htfBearOpposingStrongVolume =
                f.HtfBias == Bias.Bearish &&
                f.HtfPocVolumeShare >= 4 &&
                (f.FifteenMinuteState == Dev15mState.Bearish ||
                    f.FifteenMinuteState == Dev15mState.UpwardTransition ||
                    f.FifteenMinuteState == Dev15mState.BearishPullback);
            if (htfBearOpposingStrongVolume)
            {
                r.Reason = TextResources.LongTrendHtfOpposing();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirror of the long trend gate: a bullish HTF bias with share of at least 4 and a
        /// bullish-leaning fifteen-minute state blocks shorts.
        /// </summary>
        private static bool PassShortTrendContextGate(TradeFeatureSnapshot? f, ref RuleEvaluation r)
        {
            if (f == null)
            {
                r.Reason = TextResources.ContextMissing();
                return false;
            }

            if (f.ContextBlocked)
            {
                r.Reason = TextResources.ContextBlockedReason();
                return false;
            }

            bool htfBullOpposingStrongVolume =
                f.HtfBias == Bias.Bullish &&
                f.HtfPocVolumeShare >= 4 &&
                (f.FifteenMinuteState == Dev15mState.Bullish ||
                    f.FifteenMinuteState == Dev15mState.DownwardTransition ||
                    f.FifteenMinuteState == Dev15mState.BullishPullback);
            if (htfBullOpposingStrongVolume)
            {
                r.Reason = TextResources.ShortTrendHtfOpposing();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Short counterpart of the counter gate; it also requires a return to the expected value
        /// zone.
        /// </summary>
        private static bool PassShortCounterContextGate(TradeFeatureSnapshot? f, ref RuleEvaluation r)
        {
            if (f == null)
            {
                r.Reason = TextResources.ContextMissing();
                return false;
            }

            if (f.ContextBlocked)
            {
                r.Reason = TextResources.ContextBlockedReason();
                return false;
            }

            if (!f.ReturningToExpectedValueZone)
            {
                r.Reason = TextResources.ExpectedReturnRequired();
                return false;
            }

            bool htfBullOpposingStrongVolume =
                f.HtfBias == Bias.Bullish &&
                f.HtfPocVolumeShare >= 4 &&
                (f.FifteenMinuteState == Dev15mState.Bullish ||
                    f.FifteenMinuteState == Dev15mState.DownwardTransition ||
                    f.FifteenMinuteState == Dev15mState.BullishPullback);
            if (htfBullOpposingStrongVolume)
            {
                r.Reason = TextResources.ShortCounterHtfOpposing();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Entry is the close and the stop sits riskTicks below it. T1 candidate is the POC when
        /// requested, otherwise one risk distance above close; T2 is VAH or two risk distances
        /// above. Each target must clear its floor by a tick. Example: close 100, tick 0.25, risk 8
        /// gives stop 98; a POC of 99.5 is not above 100.25, so T1 becomes 102, and T2 must exceed
        /// 102.25. A zero POC or VAH cannot clear the floor, so it falls back.
        /// </summary>
        private static void ApplyDefaultLongLevels(
            TradeFeatureSnapshot f,
            RuleEvaluation r,
            int riskTicks,
            bool t1AtPoc,
            bool t2AtVah)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double stop = f.Close + riskTicks * tickSize;
            double independentT2 = f.Close + riskTicks * 2.0 * tickSize;
            double candidateT1 = t1AtPoc ? f.Poc : stop;
            double candidateT2 = t2AtVah ? f.Vah : independentT2;

            r.EntryPrice = f.Close;
            r.StopPrice = f.Close - riskTicks * tickSize;
            r.TargetPrice = ResolveLongProfitTarget(f.Close, candidateT1, stop, tickSize, f.Close);
            r.Target2Price = ResolveLongProfitTarget(f.Close, candidateT2, independentT2, tickSize, r.TargetPrice);
        }

        /// <summary>
        /// Mirror of the long version. The &gt;0 checks matter here: an unset 0 price lies below
        /// any positive ceiling and would otherwise be accepted as a target.
        /// </summary>
        private static void ApplyDefaultShortLevels(
            TradeFeatureSnapshot f,
            RuleEvaluation r,
            int riskTicks,
            bool t1AtPoc,
            bool t2AtVal)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double stop = f.Close - riskTicks * tickSize;
            double independentT2 = f.Close - riskTicks * 2.0 * tickSize;
            double candidateT1 = t1AtPoc && f.Poc > 0 ? f.Poc : stop;
            double candidateT2 = t2AtVal && f.Val > 0 ? f.Val : independentT2;

            r.EntryPrice = f.Close;
            r.StopPrice = f.Close + riskTicks * tickSize;
            r.TargetPrice = ResolveShortProfitTarget(f.Close, candidateT1, stop, tickSize, f.Close);
            r.Target2Price = ResolveShortProfitTarget(f.Close, candidateT2, independentT2, tickSize, r.TargetPrice);
        }

        /// <summary>
        /// T1 is the POC when set, otherwise one risk distance above close. T2 is the recent swing
        /// high when set, otherwise three risk distances above, and must clear T1 by a tick.
        /// </summary>
        private static void ApplySwingLongLevels(
            TradeFeatureSnapshot f,
            RuleEvaluation r,
            int riskTicks)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double risk = riskTicks * tickSize;
            double stop = f.Close + riskTicks * tickSize;
            double independentT2 = f.Close + risk * 3.0;
            double swingT2 = f.RecentSwingHigh > 0 ? f.RecentSwingHigh : independentT2;

            r.EntryPrice = f.Close;
            r.StopPrice = f.Close - risk;
            r.TargetPrice = ResolveLongProfitTarget(f.Close, f.Poc > 0 ? f.Poc : stop, stop, tickSize, f.Close);
            r.Target2Price = ResolveLongProfitTarget(f.Close, swingT2, independentT2, tickSize, r.TargetPrice);
        }

        /// <summary>
        /// Short mirror: T2 uses the recent swing low when positive, otherwise three risk distances
        /// below close.
        /// </summary>
        private static void ApplySwingShortLevels(
            TradeFeatureSnapshot f,
            RuleEvaluation r,
            int riskTicks)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double risk = riskTicks * tickSize;
            double stop = f.Close - riskTicks * tickSize;
            double independentT2 = f.Close - risk * 3.0;
            double swingT2 = f.RecentSwingLow > 0 ? f.RecentSwingLow : independentT2;

            r.EntryPrice = f.Close;
            r.StopPrice = f.Close + risk;
            r.TargetPrice = ResolveShortProfitTarget(f.Close, f.Poc > 0 ? f.Poc : stop, stop, tickSize, f.Close);
            r.Target2Price = ResolveShortProfitTarget(f.Close, swingT2, independentT2, tickSize, r.TargetPrice);
        }

        /// <summary>
        /// Tries the candidate, then the fallback, and finally the floor plus one tick. A target
        /// must be strictly above that level. The negated comparison also rejects NaN. Example:
        /// floor 100, tick 0.25, candidate 100.25 and fallback 102 gives 102.
        /// </summary>
        private static double ResolveLongProfitTarget(
            double entryPrice,
            double candidatePrice,
            double fallbackPrice,
            double tickSize,
            double floorExclusive)
        {
            double tick = tickSize > 0 ? tickSize : 0.01;
            double minimumAboveFloor = floorExclusive + tick;
            double target = candidatePrice;
            if (!(target > minimumAboveFloor))
                target = fallbackPrice;
            if (!(target > minimumAboveFloor))
                target = minimumAboveFloor;
            return target;
        }

        /// <summary>
        /// Short mirror: the target must be strictly below the ceiling minus one tick, with the
        /// same NaN handling and fallback order.
        /// </summary>
        private static double ResolveShortProfitTarget(
            double entryPrice,
            double candidatePrice,
            double fallbackPrice,
            double tickSize,
            double ceilingExclusive)
        {
            double tick = tickSize > 0 ? tickSize : 0.01;
            double maximumBelowCeiling = ceilingExclusive - tick;
            double target = candidatePrice;
            if (!(target < maximumBelowCeiling))
                target = fallbackPrice;
            if (!(target < maximumBelowCeiling))
                target = maximumBelowCeiling;
            return target;
        }

        /// <summary>
        /// Eleven values in a fixed positional order, with booleans encoded as 1 or 0; reordering
        /// changes what each index holds.
        /// </summary>
        private static double[] BuildMetaFeatureVector(TradeFeatureSnapshot f, double ruleScore)
        {
            return new double[]
            {
                ruleScore,
                f.HistoricalScore,
                f.AdverseSelectionMean,
                f.HtfPocVolumeShare,
                f.PocRunLength,
                f.RuleFlag ? 1.0 : 0.0,
                f.ClosedInReturnWindow ? 1.0 : 0.0,
                f.InExpectedZone ? 1.0 : 0.0,
                f.TriggerScore,
                f.MicroConfirmedSize,
                f.MicroEvaluationTriggered ? 1.0 : 0.0
            };
        }

        /// <summary>
        /// Eighteen values; the first five match the general vector, and the rest add value-area,
        /// initial-balance and long-side flags, with booleans as 1 or 0.
        /// </summary>
        private static double[] BuildMetaFeatureVectorLong(TradeFeatureSnapshot f, double ruleScore)
        {
            return new double[]
            {
                ruleScore,
                f.HistoricalScore,
                f.AdverseSelectionMean,
                f.HtfPocVolumeShare,
                f.PocRunLength,
                f.VahRunLength,
                f.ValRunLength,
                f.IbHigh,
                f.OriginTowardPoc ? 1.0 : 0.0,
                f.ClosedInExpectedZone ? 1.0 : 0.0,
                f.TriggerBand ? 1.0 : 0.0,
                f.TriggerScore,
                f.MicroConfirmedSize,
                f.PreviousIbRetest ? 1.0 : 0.0,
                f.CrossedVah ? 1.0 : 0.0,
                f.HtfBullishPocAbove ? 1.0 : 0.0,
                f.MicroConfirmedVisible ? 1.0 : 0.0,
                f.NearPriorHighBand ? 1.0 : 0.0
            };
        }

        /// <summary>
        /// Mean high-low range, in ticks, of the bars before absIndex, returning 0 when disabled,
        /// when tick size is not positive or when history is too short. The lookback is clamped to
        /// 5 to 28. currentRev turns the absolute index into the offset that High and Low take,
        /// counted back from the last bar, so currentRev + k is k bars earlier. Example: Count 100
        /// and absIndex 99 read offsets 1 to lookback.
        /// </summary>
        private double ComputePriorBarAtrTicks(int absIndex, double tickSize)
        {
            if (!AtrScaledExitEnabled)
                return 0.0;
            if (tickSize <= 0.0)
                return 0.0;
            int lookback = Math.Max(5, Math.Min(28, AtrLookbackBars));
            HistoricalData hd = HistoricalData;
            if (hd == null || hd.Count < lookback + 1)
                return 0.0;

            int currentRev = hd.Count - 1 - absIndex;
            if (currentRev < 0)
                return 0.0;

            double sum = 0.0;
            int validCount = 0;
            for (int k = 1; k <= lookback; k++)
            {
                int priorRev = currentRev + k;
                if (priorRev >= hd.Count)
                    break;
                double priorHigh = hd.High(priorRev);
                double priorLow = hd.Low(priorRev);
                // Bars with no positive range are skipped rather than counted as zero, so they do
                // not pull the mean down.
                if (priorHigh <= priorLow)
                    continue;
                double tickRange = (priorHigh - priorLow) / tickSize;
                sum += tickRange;
                validCount++;
            }

            // Needs at least half the lookback as valid bars, using integer division: a lookback
            // of 14 needs 7 and 5 needs 2.
            if (validCount < lookback / 2)
                return 0.0;

            double mean = sum / validCount;
            return mean;
        }

        /// <summary>
        /// Only widens: a scale of 1 or less, or a stop on the wrong side of entry, leaves the stop
        /// alone. dirSign is +1 for long and -1 for short. Example: long entry 100, stop 98 and
        /// scale 1.5 give stop 97.
        /// </summary>
        private void ApplyRuleStopScale(TradeFeatureSnapshot f, RuleEvaluation r, int dirSign, double scale)
        {
            if (scale <= 1.0)
                return;
            if (r == null)
                return;

            double entry = r.EntryPrice;
            double riskDist = dirSign * (entry - r.StopPrice);
            if (riskDist <= 0.0)
                return;

            double scaledRiskDist = riskDist * scale;
            r.StopPrice = entry - dirSign * scaledRiskDist;
        }

        /// <summary>
        /// Example: MaxStopDistanceTicks 10 and tick 0.25 cap the distance at 2.5, so a long stop
        /// at 97 from entry 100 moves to 97.5. A setting of zero or less disables the cap.
        /// </summary>
        private void ApplyMaxStopCap(TradeFeatureSnapshot f, RuleEvaluation r, int dirSign)
        {
            int maxTicks = MaxStopDistanceTicks;
            if (maxTicks <= 0)
                return;
            if (r == null)
                return;

            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double entry = r.EntryPrice;
            double riskDist = dirSign * (entry - r.StopPrice);
            if (riskDist <= 0.0)
                return;

            double maxDistPrice = maxTicks * tickSize;
            if (riskDist > maxDistPrice)
                r.StopPrice = entry - dirSign * maxDistPrice;
        }

        /// <summary>
        /// Picks a factor by ATR band: the Q3 band is inclusive at both ends and checked first, and
        /// the Q2 band runs up to but not including the Q3 low. Outside both bands, or with a
        /// factor of 1 or less, nothing changes. Otherwise stop and both targets are rebuilt from
        /// the configured tick distances, replacing any earlier levels. Example: StopDistanceTicks
        /// 8, factor 1.25 and tick 0.25 give a stop 2.5 from entry.
        /// </summary>
        private void ApplyAtrScaledOverride(TradeFeatureSnapshot f, RuleEvaluation r, int dirSign)
        {
            if (!AtrScaledExitEnabled)
                return;

            double atrTicks = f.PriorBarAtrTicks;
            if (atrTicks <= 0.0)
                return;

            double factor;
            if (atrTicks >= AtrQ3LowThresholdTicks && atrTicks <= AtrQ3HighThresholdTicks)
                factor = AtrQ3ScaleFactor;
            else if (atrTicks >= AtrQ2LowThresholdTicks && atrTicks < AtrQ3LowThresholdTicks)
                factor = AtrQ2ScaleFactor;
            else
                return;

            if (factor <= 1.0)
                return;

            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;
            double entry = r.EntryPrice;
            double stopDist = StopDistanceTicks * factor * tickSize;
            double t1Dist = ExitT1EarlyTicks * factor * tickSize;
            double t2Dist = ExitT2Ticks * factor * tickSize;

            r.StopPrice = entry - dirSign * stopDist;
            r.TargetPrice = entry + dirSign * t1Dist;
            r.Target2Price = entry + dirSign * t2Dist;
        }

        /// <summary>
        /// Raises T1 to at least the floor distance above entry and lowers T2 to at most the cap; a
        /// setting of zero or less skips that step. The final step forces T2 at least a tick above
        /// T1, which takes precedence over the cap.
        /// </summary>
        private static void EnforceLongT1FloorT2Cap(
            RuleEvaluation r,
            TradeFeatureSnapshot f,
            int minT1FloorTicks,
            int maxT2DistanceTicks)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;

            if (minT1FloorTicks > 0)
            {
                double minT1 = r.EntryPrice + (minT1FloorTicks * tickSize);
                if (r.TargetPrice < minT1)
                    r.TargetPrice = minT1;
            }

            if (maxT2DistanceTicks > 0)
            {
                double maxT2 = r.EntryPrice + (maxT2DistanceTicks * tickSize);
                if (r.Target2Price > maxT2)
                    r.Target2Price = maxT2;
            }

            if (r.Target2Price <= r.TargetPrice)
                r.Target2Price = r.TargetPrice + tickSize;
        }

        /// <summary>
        /// Short mirror: T1 at least the floor distance below entry, T2 no further than the cap,
        /// then T2 forced at least a tick below T1.
        /// </summary>
        private static void EnforceShortT1FloorT2Cap(
            RuleEvaluation r,
            TradeFeatureSnapshot f,
            int minT1FloorTicks,
            int maxT2DistanceTicks)
        {
            double tickSize = f.TickSize > 0 ? f.TickSize : 0.01;

            if (minT1FloorTicks > 0)
            {
                double minT1 = r.EntryPrice - (minT1FloorTicks * tickSize);
                if (r.TargetPrice > minT1)
                    r.TargetPrice = minT1;
            }

            if (maxT2DistanceTicks > 0)
            {
                double maxT2 = r.EntryPrice - (maxT2DistanceTicks * tickSize);
                if (r.Target2Price < maxT2)
                    r.Target2Price = maxT2;
            }

            if (r.Target2Price >= r.TargetPrice)
                r.Target2Price = r.TargetPrice - tickSize;
        }

        /// <summary>
        /// InsideValueArea, Neutral and SingleTicks count as both low-side and high-side locations.
        /// </summary>
        private static bool IsLowSideLocation(EntryLocation location)
        {
            return location == EntryLocation.BelowVah ||
                location == EntryLocation.BelowEdge ||
                location == EntryLocation.InsideValueArea ||
                location == EntryLocation.Neutral ||
                location == EntryLocation.SingleTicks;
        }

        private static bool IsHighSideLocation(EntryLocation location)
        {
            return location == EntryLocation.AboveVal ||
                location == EntryLocation.AboveEdge ||
                location == EntryLocation.InsideValueArea ||
                location == EntryLocation.Neutral ||
                location == EntryLocation.SingleTicks;
        }

        /// <summary>
        /// Builds a one-line summary by passing 21 values positionally into the format from
        /// TextResources, so the argument order must match its placeholders. A null snapshot gives
        /// an empty string, a null state leaves the evidence field empty, and a blank plan type
        /// falls back to the default plan type.
        /// </summary>
        internal static string BuildBacktestDiagnosticSummary(TradeFeatureSnapshot f, App.Planning.IndicatorState? s)
        {
            if (f == null)
                return string.Empty;

            // Three outcomes: failed volume shows No, a pass without a reason shows Yes, and a
            // pass with a reason shows the soft prefix followed by that reason.
            string volumeDetail = f.PassVolume
                ? (string.IsNullOrWhiteSpace(f.VolumeReason) ? TextResources.Yes() : TextResources.VolumeSoftPrefix() + f.VolumeReason)
                : TextResources.No();
            return string.Format(
                TextResources.DiagnosticSummaryFormat(),
                f.VolumePatternId,
                f.PocDecisionRole,
                f.PocDetected ? TextResources.Yes() : TextResources.No(),
                f.PocPersistent ? TextResources.Yes() : TextResources.No(),
                f.ExpectedLvnType,
                f.ExpectedLvnSource,
                f.FinalSelectionReason,
                volumeDetail,
                f.ProfileSubtypeLabel,
                f.HtfBias,
                s != null ? s.EvidenceSource.ToString() : string.Empty,
                f.StopMultiplier,
                f.HtfPocVolumeShare,
                f.CascadeAwareStopMultiplier,
                f.CandidateId,
                f.ClassOverrideApplied ? TextResources.Yes() : TextResources.No(),
                f.TriggerStateLabel,
                f.TriggerScore,
                f.TriggerSubtypeLabel,
                f.LocationLabel,
                string.IsNullOrWhiteSpace(f.PlanType) ? f.DefaultPlanType : f.PlanType
            );
        }
    }
}
