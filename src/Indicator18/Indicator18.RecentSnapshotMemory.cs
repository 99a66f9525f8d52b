/*
 * Turns the per-bar snapshots kept in the signal engine's OrdersById store into a decay-weighted
 * memory of recent direction and channel weights, then uses that memory to label the current bar's
 * transition, gate its signal strength and rescale its raw score. The memory is an input to the
 * transition method, and memory and transition together feed the gate, score modulation and
 * mode-conditioned blend methods. Those three match on the transition label strings, so the labels
 * must stay identical everywhere. The failure-cluster helpers turn three channel weights into
 * one-sided differences and a role label that the blend reads back as a string.
 * TrimSnapshotHistory bounds the shared store, and every threshold or weight that is not a literal
 * comes from the PlanState argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using TradingPlatform.BusinessLayer;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Mixes raw scores into an Offsets triple. A takes top rejection and absorption 70/30, a
        /// takes the bottom pair the same way, and B is the neutral channel. Negative inputs count
        /// as zero: rejectionTop 0.8 and absorptionTop -0.2 give A = 0.56.
        /// </summary>
        private static global::App.Planning.Offsets ComputeFailureClusterConditionState(
            double bullAcceptanceScore,
            double bearAcceptanceScore,
            double rejectionTopScore,
            double rejectionBottomScore,
            double absorptionBottomScore,
            double absorptionTopScore,
            global::Model.MarketRegime regime,
            double effectiveScore)
        {
            global::App.Planning.Offsets state = new global::App.Planning.Offsets();
            state.A = Math.Max(0.0, rejectionTopScore) * 0.7 + Math.Max(0.0, absorptionTopScore) * 0.3;
            state.a = Math.Max(0.0, rejectionBottomScore) * 0.7 + Math.Max(0.0, absorptionBottomScore) * 0.3;
            // The neutral channel takes whichever acceptance score is larger after
            // ClampNonNegative, so bull and bear acceptance are not added together.
            double neutral = Math.Max(ClampNonNegative(bullAcceptanceScore), ClampNonNegative(bearAcceptanceScore));
            // For regimes e and G, half the effective score can raise the neutral channel but
            // never lower it. With effective 0.9 and neutral 0.3, neutral becomes 0.45.
            if (regime == global::Model.MarketRegime.e || regime == global::Model.MarketRegime.G)
            {
                neutral = Math.Max(neutral, ClampNonNegative(effectiveScore) * 0.5);
            }
            state.B = neutral;
            // b is the total of the three channels; EvaluateModeConditionedScoreBlend uses a
            // condition's b as its normaliser.
            state.b = state.A + state.a + state.B;
            // Each value is written with three decimals under fixed labels, and the same format is
            // reused for the history mode condition.
            state.gjo = "ZHdToChannel=" + state.A.ToString("F3")
                + "; ZHdTwBChannel=" + state.a.ToString("F3")
                + "; neutralChannel=" + state.B.ToString("F3");
            return state;
        }

        /// <summary>
        /// Derives one-sided gaps between A and B, so at most one of b and C is positive; c is the
        /// larger and D their absolute gap. The field a is only echoed in the text. Example: A 0.4,
        /// B 0.1 gives b 0.3, C 0 and role bid_side_failure_cluster. A 0.12, B 0.1 gives b 0.02,
        /// which is under 0.05, so the role is flat.
        /// </summary>
        private static void FinalizeFailureReferenceClusterCondition(ref global::App.Planning.ReferenceClusterCondition completion)
        {
            completion.b = Math.Max(0.0, completion.A - completion.B);
            completion.C = Math.Max(0.0, completion.B - completion.A);
            completion.c = Math.Max(completion.b, completion.C);
            completion.D = Math.Abs(completion.b - completion.C);
            if (completion.b > completion.C && completion.b > 0.05)
                completion.gjp = "bid_side_failure_cluster";
            else if (completion.C > completion.b && completion.C > 0.05)
                completion.gjp = "ask_side_failure_cluster";
            else
                completion.gjp = "flat";
            // The role string set above is what EvaluateModeConditionedScoreBlend compares
            // against, so these literals must not change independently.
            completion.gjq = "refZHdToChannel=" + completion.A.ToString("F3")
                + "; refZHdTwBChannel=" + completion.a.ToString("F3")
                + "; neutralChannel=" + completion.B.ToString("F3")
                + "; refAlignmentBull=" + completion.b.ToString("F3")
                + "; refAlignmentBear=" + completion.C.ToString("F3")
                + "; role=" + completion.gjp;
        }

        /// <summary>
        /// Orients the channels by the direction bias. A negative bias keeps A and a as given, a
        /// positive bias swaps them, and zero puts the larger in A. B is copied unchanged, so the
        /// resulting role depends only on how the oriented A compares with the neutral channel.
        /// </summary>
        private static global::App.Planning.ReferenceClusterCondition ComputeFailureReferenceClusterCondition(
            int failureDirectionBias,
            global::App.Planning.Offsets state)
        {
            global::App.Planning.ReferenceClusterCondition completion = new global::App.Planning.ReferenceClusterCondition();
            if (failureDirectionBias < 0)
            {
                completion.A = state.A;
                completion.a = state.a;
            }
            else if (failureDirectionBias > 0)
            {
                completion.A = state.a;
                completion.a = state.A;
            }
            else
            {
                completion.A = Math.Max(state.A, state.a);
                completion.a = Math.Min(state.A, state.a);
            }

            completion.B = state.B;
            // Must run after A, a and B are assigned, because every derived field and the role
            // read them.
            FinalizeFailureReferenceClusterCondition(ref completion);
            return completion;
        }

        /// <summary>
        /// Trims the engine's OrdersById store, using rt.gxa as the requested limit.
        /// </summary>
        private void TrimSnapshotHistory(global::App.Planning.PlanState rt)
        {
            TrimSnapshotHistory(this.signalEngine.OrdersById, rt.gxa);
        }

        private static void TrimSnapshotHistory(
            System.Collections.Generic.Dictionary<int, global::App.Planning.IndicatorState> snapshotStore,
            int runtimeMaxSnapshotHistory)
        {
            if (snapshotStore == null)
                return;

            // The kept count never drops below 100. With gxa 50 and 130 entries, keep is 100 and
            // the 30 lowest keys go.
            int keep = Math.Max(100, runtimeMaxSnapshotHistory);
            if (snapshotStore.Count <= keep)
                return;

            int removeCount = snapshotStore.Count - keep;
            // Keys are bar indices, so ascending order removes the earliest bars first. ToList
            // copies the keys before any removal, since changing the dictionary while enumerating
            // its Keys would throw.
            foreach (int key in snapshotStore.Keys.OrderBy((k) => k).Take(removeCount).ToList())
                snapshotStore.Remove(key);
        }

        /// <summary>
        /// Reads memory from the same OrdersById store that TrimSnapshotHistory trims, keyed by
        /// absolute bar index.
        /// </summary>
        private global::App.Planning.Assignment BuildRecentSnapshotMemoryState(int currentAbsIndex, global::App.Planning.PlanState rt)
        {
            return BuildRecentSnapshotMemoryState(
                this.signalEngine.OrdersById,
                currentAbsIndex,
                rt);
        }

        /// <summary>
        /// Looks back over the windowBars bars before the current one; the current bar itself is
        /// excluded because lag starts at 1. Each found snapshot adds to three weighted averages:
        /// signed direction, profile prices and mode channels. These become the gjr direction, the
        /// gju profile edge and the gjv mode condition, and gjv is also oriented into gjw.
        /// </summary>
        private static global::App.Planning.Assignment BuildRecentSnapshotMemoryState(
            System.Collections.Generic.IReadOnlyDictionary<int, global::App.Planning.IndicatorState> snapshotStore,
            int currentAbsIndex,
            global::App.Planning.PlanState rt)
        {
            global::App.Planning.Assignment memory = new global::App.Planning.Assignment();
            // The window is at least one bar, and decay is held within 0.5 to 0.99 so older bars
            // always count less but never vanish immediately.
            int windowBars = Math.Max(1, rt.gxb);
            double decay = Math.Max(0.5, Math.Min(0.99, rt.j));

            double weightedDirectionSum = 0.0;
            double signWeightSum = 0.0;
            double totalWeightSum = 0.0;
            double weightedModeAlignSum = 0.0;
            double weightedBullDominanceSum = 0.0;
            double weightedBearDominanceSum = 0.0;
            double profileWeightSum = 0.0;
            int profilePopulationCount = 0;
            int profileWelfordCount = 0;
            double profileWelfordMeanBull = 0.0;
            double profileWelfordMeanBear = 0.0;
            double profileWelfordMeanNeutral = 0.0;

            // The loop stops early at bar index 0, so near the start of data fewer bars are
            // examined.
            for (int lag = 1; lag <= windowBars; lag++)
            {
                int snapshotIdx = currentAbsIndex - lag;
                if (snapshotIdx < 0)
                    break;

                global::App.Planning.IndicatorState snapshot;
                // Missing or null snapshots are skipped, but lag still advances, so later bars
                // keep their normal decayed weight. memory.A counts only snapshots actually found.
                if (snapshotStore == null
                    || !snapshotStore.TryGetValue(snapshotIdx, out snapshot)
                    || snapshot == null)
                    continue;

                // Weight is decay^(lag-1). With decay 0.9, lag 1 weighs 1.0 and lag 3 weighs 0.81.
                double weight = Math.Pow(decay, lag - 1);
                memory.A++;

                // Only snapshots with nonzero gpb vote on direction, weighted by H floored at 0.2.
                // Example: gpb +1 with H 0.5 at lag 1 (0.5) and gpb -1 with H 0.1 at lag 2 (0.9 ×
                // 0.2 = 0.18) give gjr = 0.32 / 0.68 ≈ 0.47.
                if (snapshot.gpb != 0)
                {
                    double signedWeight = weight * Math.Max(0.2, snapshot.H);
                    weightedDirectionSum += signedWeight * snapshot.gpb;
                    signWeightSum += signedWeight;
                }

                // A snapshot joins the profile average when any of aw, aX or ax is positive.
                // Despite the Welford names, these are plain weighted sums divided by
                // profileWeightSum later. The Welford count only counts snapshots with grg set.
                if (snapshot.aw > 0.0 || snapshot.aX > 0.0 || snapshot.ax > 0.0)
                {
                    profileWeightSum += weight;
                    profilePopulationCount++;
                    if (snapshot.grg)
                        profileWelfordCount++;

                    double bullProfile = SafeProfilePrice(snapshot.aw);
                    double bearProfile = SafeProfilePrice(snapshot.aX);
                    double neutralProfile = SafeProfilePrice(snapshot.ax);
                    profileWelfordMeanBull += weight * bullProfile;
                    profileWelfordMeanBear += weight * bearProfile;
                    profileWelfordMeanNeutral += weight * neutralProfile;
                }

                // Every found snapshot feeds the mode channels, weighted by its own channel total
                // (floored at 0.2) times the decay weight, so snapshots with stronger channels
                // dominate the averages.
                double stateWeight = Math.Max(0.2, snapshot.Ba + snapshot.BB + snapshot.Bb) * weight;
                weightedModeAlignSum += stateWeight * snapshot.Ba;
                weightedBullDominanceSum += stateWeight * snapshot.BB;
                weightedBearDominanceSum += stateWeight * snapshot.Bb;
                totalWeightSum += stateWeight;
            }

            // gjr is the weighted mean direction, or 0 when no snapshot had a direction. Its
            // magnitude through Clamp01 becomes the strength a, and ResolveDirectionalBiasSign
            // with 0.1 gives the sign gjs.
            memory.gjr = signWeightSum > 0.0
                ? weightedDirectionSum / signWeightSum
                : 0.0;
            memory.a = Clamp01(Math.Abs(memory.gjr));
            memory.gjs = ResolveDirectionalBiasSign(memory.gjr, 0.1);

            // B and gjt record how many populated profile snapshots had grg set and what share
            // that is. Three of four gives 0.75.
            memory.B = profileWelfordCount;
            memory.gjt = profilePopulationCount > 0
                ? (double)profileWelfordCount / (double)profilePopulationCount
                : 0.0;

            // Each profile mean is its weighted sum over the profile weight, or 0 when there were
            // none. gjl is true only when at least one populated snapshot existed and all of them
            // had grg set.
            global::App.Planning.ProfileStats profileEdge = default(global::App.Planning.ProfileStats);
            profileEdge.A = profileWeightSum > 0.0
                ? profileWelfordMeanBull / profileWeightSum
                : 0.0;
            profileEdge.a = profileWeightSum > 0.0
                ? profileWelfordMeanBear / profileWeightSum
                : 0.0;
            profileEdge.B = profileWeightSum > 0.0
                ? profileWelfordMeanNeutral / profileWeightSum
                : 0.0;
            profileEdge.gjj = profilePopulationCount;
            profileEdge.gjk = profileWelfordCount;
            profileEdge.gjl = profilePopulationCount > 0
                && profileWelfordCount >= profilePopulationCount;
            profileEdge.gjm = BuildProfileQualityTag(
                profilePopulationCount,
                profileWelfordCount);
            // The text falls back to "--" when no snapshot carried a profile.
            profileEdge.gjn = profileWeightSum > 0.0
                ? "quality=" + profileEdge.gjm
                    + "; meanBull=" + profileEdge.A.ToString("F3")
                    + "; meanBear=" + profileEdge.a.ToString("F3")
                    + "; meanNeutral=" + profileEdge.B.ToString("F3")
                : "--";
            memory.gju = profileEdge;

            // With no found snapshots the three channels stay at their default values, so b and
            // the derived reference cluster are built from those defaults.
            global::App.Planning.Offsets modeCondition = default(global::App.Planning.Offsets);
            if (totalWeightSum > 0.0)
            {
                modeCondition.A = weightedModeAlignSum / totalWeightSum;
                modeCondition.a = weightedBullDominanceSum / totalWeightSum;
                modeCondition.B = weightedBearDominanceSum / totalWeightSum;
            }

            modeCondition.b = modeCondition.A + modeCondition.a + modeCondition.B;
            modeCondition.gjo = "ZHdToChannel=" + modeCondition.A.ToString("F3")
                + "; ZHdTwBChannel=" + modeCondition.a.ToString("F3")
                + "; neutralChannel=" + modeCondition.B.ToString("F3");
            memory.gjv = modeCondition;
            // gjw orients the history channels by the memory's own direction sign. The blend later
            // compares it with the current mode through ComputeModeAgreementScore.
            memory.gjw = ComputeFailureReferenceClusterCondition(
                memory.gjs,
                modeCondition);
            memory.gjx =
                "recentHistoryBars=" + memory.A.ToString()
                + "; directionBias=" + FormatFailureDirectionBias(memory.gjs)
                + "; weightedDirection=" + memory.gjr.ToString("F3")
                + "; directionStrength=" + memory.a.ToString("F3")
                + "; profileQuality=" + profileEdge.gjm;

            return memory;
        }

        /// <summary>
        /// Labels how the current direction relates to the previous directional regime and to
        /// memory, and sets a confidence gjy. When rt.gxc is false, both labels are "off" and gjy
        /// keeps its default. "off" matches no case in the gate, modulation or blend switches.
        /// </summary>
        private static global::App.Planning.TransitionInfo ComputeRecentSnapshotTransitionState(
            global::Model.MarketRegime previousDirectionalRegime,
            global::Model.MarketRegime currentRegime,
            int currentSignalDirection,
            double currentScore,
            global::App.Planning.Assignment memory,
            global::App.Planning.PlanState rt)
        {
            global::App.Planning.TransitionInfo transition = new global::App.Planning.TransitionInfo();
            if (!rt.gxc)
            {
                transition.A = "off";
                transition.a = "off";
                return transition;
            }

            int previousDirection = RegimeDirection(previousDirectionalRegime);
            // A nonzero signal direction takes precedence; the regime direction is only a
            // fallback.
            int currentDirection = currentSignalDirection != 0
                ? currentSignalDirection
                : RegimeDirection(currentRegime);
            double divergenceFloor = Math.Max(0.05, rt.K);
            double confirmationFloor = Math.Max(0.0, rt.k);
            // The score is divided by rt.g, with the divisor at least 0.01 to avoid division by
            // zero, then passed through Clamp01.
            double scoreConfidence = Clamp01(currentScore / Math.Max(0.01, rt.g));
            // The relation is positive when the current direction agrees with memory. A current
            // direction of -1 with gjr -0.6 gives +0.6.
            double signedDirectionRelation = currentDirection == 0
                ? 0.0
                : currentDirection * memory.gjr;

            // The branches are checked in order, so a bar with no previous direction and no
            // current direction is flat before any other case is tried.
            if (previousDirection == 0 && currentDirection == 0)
            {
                transition.A = "flat";
                transition.gjy = 0.0;
            }
            else if (currentDirection == 0)
            {
                // With no current direction, confidence is 1 minus memory strength. The label is
                // Stable when memory strength is at or below the confirmation floor, and Momentum
                // otherwise.
                transition.gjy = 1.0 - memory.a;
                transition.A = memory.a <= confirmationFloor
                    ? "regimeStableWithoutReentry"
                    : "regimeMomentumWithoutReentry";
            }
            else if (previousDirection == 0)
            {
                // A re-entry from no previous direction weighs score confidence and memory
                // strength equally, and the relation's sign picks aligned or against history.
                transition.gjy = 0.5 * scoreConfidence + 0.5 * memory.a;
                transition.A = signedDirectionRelation >= 0.0
                    ? "reentryAligned"
                    : "reentryAgainstHistory";
            }
            else if (currentDirection == previousDirection)
            {
                // A continuation is only stressed when the relation falls below a quarter of the
                // divergence floor, negated. With floor 0.2 that is below -0.05.
                transition.gjy = 0.55 * scoreConfidence
                    + 0.45 * Math.Max(0.0, signedDirectionRelation);
                transition.A = signedDirectionRelation >= -divergenceFloor * 0.25
                    ? "continuationPressure"
                    : "continuationUnderHistoryStress";
            }
            else
            {
                // For a flip, the relation is split three ways. With floor 0.2, a relation of 0.3
                // gives reversalWithHistory, -0.05 gives transitionTension (at least -0.07), and
                // -0.1 gives reversalAgainstHistory.
                transition.gjy = 0.55 * scoreConfidence
                    + 0.45 * Clamp01(Math.Abs(signedDirectionRelation));
                if (signedDirectionRelation >= divergenceFloor)
                    transition.A = "reversalWithHistory";
                else if (signedDirectionRelation >= -divergenceFloor * 0.35)
                    transition.A = "transitionTension";
                else
                    transition.A = "reversalAgainstHistory";
            }

            // a prefixes the label, so text consumers see the label first, followed by the
            // directions and relation.
            transition.a = transition.A
                + "; previousDirection=" + FormatFailureDirectionBias(previousDirection)
                + "; currentDirection=" + FormatFailureDirectionBias(currentDirection)
                + "; memoryBias=" + FormatFailureDirectionBias(memory.gjs)
                + "; signedRelation=" + signedDirectionRelation.ToString("F3")
                + "; scoreConfidence=" + transition.gjy.ToString("F3");
            return transition;
        }

        /// <summary>
        /// Sets at most one of three flags from the transition label: gka, a or B. The rt.gxd
        /// switch governs gka and a, and the rt.gxe switch governs B. The gkb text reports the
        /// outcome.
        /// </summary>
        private static global::App.Planning.Notice EvaluateRecentSnapshotTransitionGate(
            global::Model.MarketRegime previousDirectionalRegime,
            global::Model.MarketRegime currentRegime,
            global::Model.SignalBand signalBand,
            int currentSignalDirection,
            double currentScore,
            global::Model.SignalStrength currentStrength,
            global::App.Planning.Assignment memory,
            global::App.Planning.TransitionInfo transition,
            global::App.Planning.PlanState rt)
        {
            global::App.Planning.Notice gate = new global::App.Planning.Notice();
            gate.A = transition.A ?? "--";
            gate.gjz = transition.gjy;

            // Signals with no direction or strength A leave every flag false and return before the
            // flag switches are checked.
            if (currentSignalDirection == 0 || currentStrength == global::Model.SignalStrength.A)
            {
                gate.gkb = "inactive";
                return gate;
            }
            if (!rt.gxd && !rt.gxe)
            {
                gate.gkb = "off";
                return gate;
            }

            int previousDirection = RegimeDirection(previousDirectionalRegime);
            int currentDirection = currentSignalDirection != 0
                ? currentSignalDirection
                : RegimeDirection(currentRegime);
            // Directional context means an actual flip: both directions are nonzero and they
            // differ.
            bool hasDirectionalContext = previousDirection != 0
                && currentDirection != 0
                && previousDirection != currentDirection;
            // The bridge and confirmation thresholds scale the band's strong threshold by rt.L and
            // rt.l. With strong 0.6 and L 0.9, the bridge is 0.54.
            double strongThreshold = GetStrongThresholdForBand(rt, signalBand);
            double weakStrongBridgeThreshold = strongThreshold * rt.L;
            double weakConfirmationThreshold = strongThreshold * rt.l;
            double divergenceFloor = Math.Max(0.05, rt.K);
            double signedDirectionRelation = currentDirection == 0
                ? 0.0
                : currentDirection * memory.gjr;

            // Labels with no case here, such as flat or off, leave all flags false and fall
            // through to the no-action text.
            switch (transition.A)
            {
                case "reversalAgainstHistory":
                    // A reversal against history sets gka when rt.gxf is on and there is a real
                    // flip. Otherwise a strength-B signal gets a instead.
                    if (rt.gxd && rt.gxf && hasDirectionalContext)
                        gate.gka = true;
                    else if (rt.gxd && currentStrength == global::Model.SignalStrength.B)
                        gate.a = true;
                    break;

                case "transitionTension":
                case "reentryAgainstHistory":
                case "reentryAligned":
                    if (rt.gxd && rt.gxg && currentStrength == global::Model.SignalStrength.B)
                        gate.a = true;
                    break;

                case "regimeMomentumWithoutReentry":
                case "regimeStableWithoutReentry":
                case "continuationUnderHistoryStress":
                    // These labels set a only for strength-B signals scoring below 1.05 times the
                    // strong threshold, for example below 0.63 when the threshold is 0.6.
                    if (rt.gxd && currentStrength == global::Model.SignalStrength.B
                        && currentScore < strongThreshold * 1.05)
                        gate.a = true;
                    break;

                case "reversalWithHistory":
                    // B needs strength a, a real flip, a score at or above the bridge threshold,
                    // confidence at least the divergence floor, and a relation that is not
                    // negative.
                    if (rt.gxe && currentStrength == global::Model.SignalStrength.a
                        && hasDirectionalContext
                        && currentScore >= weakStrongBridgeThreshold
                        && transition.gjy >= divergenceFloor
                        && signedDirectionRelation >= 0.0)
                    {
                        gate.B = true;
                    }
                    break;

                case "continuationPressure":
                    // A continuation also needs memory strength of at least 0.45, so a weak or
                    // mixed history never confirms.
                    if (rt.gxe && currentStrength == global::Model.SignalStrength.a
                        && currentScore >= weakConfirmationThreshold
                        && memory.a >= 0.45
                        && signedDirectionRelation >= 0.0)
                    {
                        gate.B = true;
                    }
                    break;
            }

            // The flags are checked in order gka, a, B, so the text names one outcome and the
            // direction details are appended after it.
            if (gate.gka)
                gate.gkb = gate.A + "_blockingWeakTransition";
            else if (gate.a)
                gate.gkb = gate.A + "_retainedStrongThresholdCross";
            else if (gate.B)
                gate.gkb = gate.A + "_allowedStrongConfirmation";
            else
                gate.gkb = gate.A + "_noGateAction";

            gate.gkb
                += "; previousDirection=" + FormatFailureDirectionBias(previousDirection)
                + "; currentDirection=" + FormatFailureDirectionBias(currentDirection)
                + "; signedRelation=" + signedDirectionRelation.ToString("F3")
                + "; transitionConfidence=" + gate.gjz.ToString("F3");
            return gate;
        }

        /// <summary>
        /// Scales the raw score by a clamped factor built from three parts: agreement with memory
        /// (a), a transition bias (B) and a decay penalty (b). When disabled, or when there is no
        /// direction or the score is not positive, the factor stays 1 and D equals the raw score.
        /// </summary>
        private static global::App.Planning.ScoreModulation EvaluateRecentSnapshotScoreModulation(
            global::Model.MarketRegime previousDirectionalRegime,
            global::Model.MarketRegime currentRegime,
            int currentSignalDirection,
            double rawScore,
            global::App.Planning.Assignment memory,
            global::App.Planning.TransitionInfo transition,
            global::App.Planning.PlanState rt)
        {
            global::App.Planning.ScoreModulation modulation = new global::App.Planning.ScoreModulation();
            modulation.A = rawScore;
            modulation.c = 1.0;
            modulation.D = rawScore;

            if (!rt.gxh || currentSignalDirection == 0 || rawScore <= 0.0)
            {
                modulation.gkc = "off";
                return modulation;
            }

            int previousDirection = RegimeDirection(previousDirectionalRegime);
            int currentDirection = currentSignalDirection != 0
                ? currentSignalDirection
                : RegimeDirection(currentRegime);
            double signedDirectionRelation = currentDirection == 0
                ? 0.0
                : currentDirection * memory.gjr;
            // Agreement earns a bonus and disagreement a penalty; only one of them is nonzero. A
            // relation of 0.4 with m 0.5 adds 0.2.
            double confirmationBonus = Math.Max(0.0, signedDirectionRelation) * rt.m;
            double divergencePenalty = Math.Max(0.0, -signedDirectionRelation) * rt.gxi;
            modulation.a = confirmationBonus - divergencePenalty;

            double transitionBias = 0.0;
            // The same direction adds n scaled between 0.5 and 1.0 by memory strength, and a flip
            // subtracts O scaled between 0.6 and 1.0. Only an aligned re-entry adds 0.35 n; other
            // cases add nothing.
            if (previousDirection != 0 && currentDirection != 0)
            {
                if (previousDirection == currentDirection)
                    transitionBias += rt.n * (0.5 + 0.5 * memory.a);
                else
                    transitionBias -= rt.O * (0.6 + 0.4 * memory.a);
            }
            else if (previousDirection == 0 && currentDirection != 0
                && string.Equals(transition.A, "reentryAligned", StringComparison.Ordinal))
            {
                transitionBias += rt.n * 0.35;
            }
            modulation.B = transitionBias;

            // The penalty grows with how far memory strength falls short of the floor. With floor
            // 0.4 and strength 0.1, it is (0.3 / 0.4) × o × 0.5 = 0.375 o.
            double decayFloor = Clamp01(rt.P);
            double decayFloorPenalty = 0.0;
            if (decayFloor > 0.0 && memory.a < decayFloor)
            {
                decayFloorPenalty += ((decayFloor - memory.a) / Math.Max(0.01, decayFloor)) * rt.o * 0.5;
            }

            // Weaker or contrary transitions add a fixed multiple of rt.o on top; labels not
            // listed add nothing.
            switch (transition.A ?? string.Empty)
            {
                case "regimeStableWithoutReentry":
                    decayFloorPenalty += rt.o;
                    break;
                case "regimeMomentumWithoutReentry":
                    decayFloorPenalty += rt.o * 0.7;
                    break;
                case "reentryAgainstHistory":
                case "transitionTension":
                    decayFloorPenalty += rt.o * 0.4;
                    break;
                case "reversalAgainstHistory":
                    decayFloorPenalty += rt.o * 0.85;
                    break;
                case "continuationUnderHistoryStress":
                    decayFloorPenalty += rt.o * 0.55;
                    break;
            }
            modulation.b = decayFloorPenalty;

            // C is the net pressure, and the factor is 1 + M × C, then held between p and Q, with
            // p applied last. With M 0.5 and C 0.2 the factor is 1.1, or 1.05 if Q is 1.05.
            modulation.C = modulation.a + modulation.B - modulation.b;
            double factor = 1.0 + rt.M * modulation.C;
            factor = Math.Max(rt.p, Math.Min(rt.Q, factor));
            modulation.c = factor;
            modulation.D = rawScore * factor;

            modulation.gkc
                = "scoreFactor=" + modulation.c.ToString("F3")
                + "; rawScore=" + modulation.A.ToString("F3")
                + "; modulatedScore=" + modulation.D.ToString("F3")
                + "; signedRelation=" + FormatSigned(modulation.a)
                + "; transitionBias=" + FormatSigned(modulation.B)
                + "; decayPenalty=" + Math.Abs(modulation.b).ToString("F3")
                + "; scorePressure=" + FormatSigned(modulation.C)
                + "; transition=" + (transition.A ?? "--");
            return modulation;
        }

        /// <summary>
        /// Scales the raw score by a factor built from three signed parts: a from the cluster role
        /// against the regime family, B from normalised current-cluster severity plus a transition
        /// correction, and b from agreement with the history cluster. The factor is 1 + q × their
        /// sum, held between T and t.
        /// </summary>
        private static global::App.Planning.Dimensions EvaluateModeConditionedScoreBlend(
            global::Model.MarketRegime previousDirectionalRegime,
            global::Model.MarketRegime currentRegime,
            global::Model.SignalBand signalBand,
            int currentSignalDirection,
            double rawScore,
            global::App.Planning.Assignment memory,
            global::App.Planning.TransitionInfo transition,
            global::App.Planning.Offsets currentCondition,
            global::App.Planning.ReferenceClusterCondition currentMode,
            global::App.Planning.PlanState rt)
        {
            global::App.Planning.Dimensions blend = new global::App.Planning.Dimensions();
            blend.A = rawScore;
            blend.c = 1.0;
            blend.D = rawScore;

            if (!rt.gxj || currentSignalDirection == 0 || rawScore <= 0.0)
            {
                blend.gkd = "off";
                return blend;
            }

            // failureRegime also covers regimes b, C, D and c beyond IsFailureRegime. Because it
            // is tested first below, a regime in both families is treated as failure.
            bool failureRegime = IsFailureRegime(currentRegime)
                || currentRegime == global::Model.MarketRegime.b
                || currentRegime == global::Model.MarketRegime.C
                || currentRegime == global::Model.MarketRegime.D
                || currentRegime == global::Model.MarketRegime.c;
            bool acceptanceRegime = IsBullAcceptanceFamily(currentRegime)
                || IsBearAcceptanceFamily(currentRegime);
            // The strong threshold is at least 0.1. referenceStrength compares c with the
            // threshold plus 0.35 × b, with the divisor at least 0.25. Example: c 0.3, threshold
            // 0.6, b 1.0 gives 0.3 / 0.95 ≈ 0.32.
            double strongThreshold = Math.Max(0.1, GetStrongThresholdForBand(rt, signalBand));
            double referenceStrength = Clamp01(
                currentMode.c / Math.Max(0.25, strongThreshold + currentCondition.b * 0.35));
            // With D 0.3 and c 0.3, quality is 0.3 / 0.4 = 0.75; the +0.1 keeps the divisor
            // positive when c is zero.
            double modeqQuality = Clamp01(
                currentMode.D / Math.Max(0.1, currentMode.c + 0.1));

            // Failure regimes favour a bid-side role and acceptance regimes an ask-side one. The
            // opposing role costs -0.7 or -0.55, flat earns 0.1, and any other regime earns 0.
            double failureReferenceAlignment = 0.0;
            if (failureRegime)
            {
                if (string.Equals(currentMode.gjp, "bid_side_failure_cluster", StringComparison.Ordinal))
                    failureReferenceAlignment = 1.0;
                else if (string.Equals(currentMode.gjp, "ask_side_failure_cluster", StringComparison.Ordinal))
                    failureReferenceAlignment = -0.7;
                else
                    failureReferenceAlignment = 0.1;
            }
            else if (acceptanceRegime)
            {
                if (string.Equals(currentMode.gjp, "ask_side_failure_cluster", StringComparison.Ordinal))
                    failureReferenceAlignment = 1.0;
                else if (string.Equals(currentMode.gjp, "bid_side_failure_cluster", StringComparison.Ordinal))
                    failureReferenceAlignment = -0.55;
                else
                    failureReferenceAlignment = 0.1;
            }

            blend.a = failureReferenceAlignment * (
                rt.S * referenceStrength
                + rt.s * modeqQuality);

            // Channels are divided by the current condition's total, floored at 0.2, and clamped
            // to ±1.5. With A 0.6 and b 1.0 that gives 0.6.
            double equalizedNeutral = Math.Max(0.2, currentCondition.b);
            double normalizedRefFail = ClampSigned(currentMode.A / equalizedNeutral, -1.5, 1.5);
            double normalizedRefSuccess = ClampSigned(currentMode.a / equalizedNeutral, -1.5, 1.5);
            double normalizedRefNeutral = ClampSigned(currentMode.B / equalizedNeutral, -1.5, 1.5);
            double currentFailureClusterSeverity = normalizedRefFail
                - 0.65 * normalizedRefSuccess
                - 0.25 * normalizedRefNeutral;
            double currentSuccessClusterSeverity = normalizedRefNeutral
                - 0.55 * normalizedRefFail
                - 0.25 * normalizedRefSuccess;
            // Failure regimes weight failure severity 70/30, acceptance regimes weight success
            // severity 70/30, and other regimes average the two.
            double currentRegimeClusterSeverity = failureRegime
                ? 0.7 * currentFailureClusterSeverity + 0.3 * currentSuccessClusterSeverity
                : acceptanceRegime
                    ? 0.7 * currentSuccessClusterSeverity + 0.3 * currentFailureClusterSeverity
                    : 0.5 * (currentFailureClusterSeverity + currentSuccessClusterSeverity);

            // Supportive transitions nudge the severity up by 0.08; contrary ones cut it by 0.05
            // or 0.1; other labels leave it unchanged.
            double transitionRegimeCorrection = 0.0;
            switch (transition.A ?? string.Empty)
            {
                case "reversalWithHistory":
                case "continuationPressure":
                    transitionRegimeCorrection += 0.08;
                    break;
                case "reversalAgainstHistory":
                    transitionRegimeCorrection -= 0.1;
                    break;
                case "transitionTension":
                case "reentryAgainstHistory":
                    transitionRegimeCorrection -= 0.05;
                    break;
            }

            // Severity is scaled by rt.R and by 0.55 to 1.0 depending on referenceStrength, so
            // weak references damp this part.
            blend.B = rt.R * (0.55 + 0.45 * referenceStrength) * (currentRegimeClusterSeverity + transitionRegimeCorrection);

            // historyPairRelation is the same signed direction relation used elsewhere, clamped to
            // ±1 here so it cannot outweigh the agreement score.
            double modeAgreementScore = ComputeModeAgreementScore(currentMode, memory.gjw);
            double historyPairRelation = currentSignalDirection == 0
                ? 0.0
                : ClampSigned(currentSignalDirection * memory.gjr, -1.0, 1.0);
            blend.b = rt.r * (0.4 + 0.6 * modeqQuality)
                * (0.65 * modeAgreementScore + 0.35 * historyPairRelation);
            blend.C = blend.a + blend.B + blend.b;
            // With q 0.5 and C 0.2 the factor is 1.1 before clamping; T is applied last, so it
            // wins if it exceeds t.
            double factor = 1.0 + rt.q * blend.C;
            factor = Math.Max(rt.T, Math.Min(rt.t, factor));
            blend.c = factor;
            blend.D = rawScore * factor;

            // The three blend parts are printed together as a/B/b after modeqAlign.
            blend.gkd
                = "scoreFactor=" + blend.c.ToString("F3")
                + "; rawScore=" + blend.A.ToString("F3")
                + "; modulatedScore=" + blend.D.ToString("F3")
                + "; role=" + (currentMode.gjp ?? "--")
                + "; modeqAlign=" + FormatSigned(blend.a)
                + "/" + FormatSigned(blend.B)
                + "/" + FormatSigned(blend.b)
                + "; modeqQuality=" + modeqQuality.ToString("F3")
                + "; referenceStrength=" + referenceStrength.ToString("F3")
                + "; transition=" + (transition.A ?? "--");
            return blend;
        }
    }
}
