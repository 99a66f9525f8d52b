/*
 * Scores trade signals against market microstructure and drives a CSV backtest export for the
 * indicator. EvaluateMicrostructureModulation adds component scores into a running Cluster value.
 * It then applies a chain of multiplicative and additive adjustments, books each adjustment's
 * change into one of five attribution totals, and turns the final Cluster into a multiplier of at
 * least 1 on the input score. ResolveEffectiveStrongFailureConflictPolicy picks a FailureClass
 * from regime, strength and mode evidence. On each closed bar the export seeds history once,
 * buffers rule rows, and flushes them every N bars to CSV. It also folds triggered and
 * profitability-veto rows, keyed by trade id, into simulated trades and summary files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Planning;
using Contracts;
using Model;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // Multi-factor modulation that scales a base score by microstructure context.
        private static ModulationResult EvaluateMicrostructureModulation(int signalDirection, double inputScore, IndicatorSettingsState ctx)
        {
            // Every component and attribution total starts from its default value, and the delta
            // bookkeeping below only adds onto those starting values.
            var res = default(ModulationResult);
            res.InputScore = inputScore;
            
            // An inactive context returns a neutral result: multiplier 1.0, output equal to input,
            // empty telemetry. No component is computed and no EOD weighting is applied.
            if (!ctx.IsActive)
            {
                res.Multiplier = 1.0;
                res.OutputScore = inputScore;
                res.Telemetry = string.Empty;
                return res;
            }

            // Velocity, Confidence and Structure come from helpers whose adjustments are scaled by
            // 100, so they land on the same point scale as the other components before being
            // summed.
            res.AbsorptionBonus = ComputeAbsorptionBoost(ctx.Absorption);
            res.Failure = ComputeExhaustionBoost(ctx.Exhaustion);
            res.Velocity = ComputeVpinAdjustment(ctx.Vpin, ctx.IsLong) * 100.0;
            res.Confidence = ComputeBocpdAdjustment(ctx.Bocpd, ctx.Absorption) * 100.0;
            res.Phase = ctx.cdt.Quality;
            res.Hazard = ctx.HazardState.Boost;
            res.Transition = ctx.TradeContext.Score;
            // Reversal is 5 for an active severe cascade, 3 for an active non-severe one, and 0
            // when the cascade is null or inactive. Mode is 4 when an exit has triggered at or
            // above FuelBurstCollapseRatio, 2 when it has triggered below that, and 0 otherwise.
            res.Reversal = (ctx.Cascade != null && ctx.Cascade.IsActive) ? (ctx.Cascade.IsSevere ? 5.0 : 3.0) : 0.0;
            res.Mode = (ctx.Exit != null && ctx.Exit.IsTriggered) ? (ctx.Exit.Level >= FuelBurstCollapseRatio ? 4.0 : 2.0) : 0.0;
            res.Structure = ComputeEntropyAdjustment(ctx.Entropy, ctx.IsLong) * 100.0;
            
            // A promoted signal keeps only 30% of these five components, so a Reversal of 5
            // becomes 1.5. Velocity, Confidence, Structure, Hazard and Phase are left as they are.
            if (ctx.Promotion.IsPromoted)
            {
                res.AbsorptionBonus *= 0.3;
                res.Failure *= 0.3;
                res.Reversal *= 0.3;
                res.Mode *= 0.3;
                res.Transition *= 0.3;
            }
            
            // EOD trust is read only when it has a source. Without one, EodTrust keeps its default
            // and the effective weight is 1.0, which makes both weighting branches near the end
            // skip.
            if (ctx.EodTrust.Source != null)
            {
                res.EodTrust = ctx.EodTrust.TrustMultiplier;
                res.EodEffectiveWeight = ctx.EodTrust.EffectiveWeight;
            }
            else
            {
                res.EodEffectiveWeight = 1.0; 
            }
            
            // Cluster is the sum of nine components. Phase is not summed; it is used later to
            // shrink the multiplier's excess over 1.
            res.Cluster = res.AbsorptionBonus + res.Failure + res.Velocity + res.Confidence + res.Structure + res.Reversal + res.Mode + res.Transition + res.Hazard;

            // reduceScale defaults to 1.0, so when neither the phase-transition test nor the
            // entropy test below matches, the reduction step leaves Cluster unchanged.
            double reduceScale = 1.0;
            if (ctx.PromotedPath)
            {
                // Hard veto on the promoted path: Cluster is zeroed and the whole removed amount
                // is booked to OrderVane. The multiplier then comes out as exactly 1, so the
                // output equals the input. The early return skips every later adjustment and the
                // EOD weighting. Example: a Cluster of 12 leaves OrderVane at −12 and a multiplier
                // of 1.
                if (ctx.VetoScore > 0.3)
                {
                    res.OrderVane += res.Cluster * -1.0;
                    reduceScale = 0.0;
                    res.Cluster = res.Cluster * reduceScale;
                    res.Multiplier = Math.Max(1, 1.0 + res.Cluster * 0.01);
                    if (res.Phase < 1.0) {
                        double scaled = 1.0 + (res.Multiplier - 1.0) * res.Phase;
                        res.Multiplier = Math.Max(1, scaled);
                    }
                    // This telemetry formats VetoScore with the current culture, unlike the
                    // invariant-culture telemetry at the end of the method.
                    res.Telemetry = "KF" + ctx.VetoScore.ToString("F2") + " (Hard Veto Relaxed to Bearish)";
                    res.OutputScore = res.InputScore * res.Multiplier;
                    return res;
                }

                // A phase transition keeps 60% of Cluster, or 30% for longs. Failing that, low
                // algorithmic entropy keeps 70%, or IcebergIntervalCvThreshold itself as the scale
                // for longs. Only the first matching test applies.
                if (ctx.PhaseTransition > 0.5) // Phase Transition
                {
                    reduceScale = 0.6;
                    if (ctx.IsLong) reduceScale = 0.3;
                }
                else if (ctx.AlgorithmicEntropy < IcebergIntervalCvThreshold) // Algorithmic entropy
                {
                    reduceScale = 0.7;
                    if (ctx.IsLong) reduceScale = IcebergIntervalCvThreshold;
                }

                // Every adjustment from here on follows the same pattern: remember Cluster, adjust
                // it, and add the change to one attribution total. The starting Cluster plus all
                // booked changes therefore equals the final Cluster. Example: with Cluster 10 and
                // a scale of 0.6, Cluster becomes 6 and OrderVane gets −4.
                double prevCluster = res.Cluster;
                res.Cluster *= reduceScale;
                res.OrderVane += res.Cluster - prevCluster;
                
                double prevCluster2 = res.Cluster;
                // The entropy disagreement test runs only when both entropies exceed 0.01. It
                // reacts only to permutation entropy exceeding algorithmic entropy: a gap above
                // 0.2 halves Cluster, and a gap above 0.1 applies the named constant. A negative
                // gap changes nothing.
                if (ctx.PermutationEntropy > 0.01 && ctx.AlgorithmicEntropy > 0.01)
                {
                    double disagreement = ctx.PermutationEntropy - ctx.AlgorithmicEntropy;
                    if (disagreement > 0.2) res.Cluster *= 0.5;
                    else if (disagreement > 0.1) res.Cluster *= PhaseTransitionBigTradeBiasThreshold;
                }
                res.OrderVane += res.Cluster - prevCluster2;
            }

            // The remaining steps mix multiplication and addition, so their order matters. For
            // example, Cluster 10 damped by 0.7 and then raised by 3 gives 10, while the reverse
            // order gives 9.1.
            double prevCluster3 = res.Cluster;
            // Co-occurrence strictly between 0 and 0.8 scales Cluster in proportion, with a floor
            // of 0.3. A value of 0.4 gives a factor of 0.5, while 0.2 would give 0.25 and is
            // raised to 0.3. Zero, or 0.8 and above, leaves Cluster unchanged.
            if (ctx.Cooccurrence > 0 && ctx.Cooccurrence < 0.8)
                res.Cluster *= Math.Max(0.3, ctx.Cooccurrence / 0.8);
            res.Pivot += res.Cluster - prevCluster3;

            double prevCluster4 = res.Cluster;
            // If the alternative side opposes the signal, Cluster is damped by 0.7. If it matches
            // and is confirmed, Cluster gains 3. If it matches, is nonzero and is unconfirmed,
            // Cluster is scaled by 1.15. The branches are checked in that order.
            if (ctx.AlternativeSide != 0 && ctx.AlternativeSide != signalDirection)
                res.Cluster *= 0.7;
            else if (ctx.AlternativeSide == signalDirection && ctx.AlternativeConfirmed)
                res.Cluster += 3.0;
			else if (ctx.AlternativeSide == signalDirection && ctx.AlternativeSide != 0)
				res.Cluster *= 1.15;
            res.OfiFlag += res.Cluster - prevCluster4;

            double prevCluster5 = res.Cluster;
            // The volatility-surprise damping is booked to Roughness rather than to Pivot or
            // OfiFlag.
            if (ctx.VolatilitySurprise) res.Cluster *= 0.7; // Volatility surprise damping
            res.Roughness += res.Cluster - prevCluster5;

            double prevCluster2a = res.Cluster;
            // Absorption variance counts only when the absorption data is present and the variance
            // is positive. Below 2 it damps Cluster by 0.7; above ModeTransitionDelta it scales
            // Cluster by PullbackB_VolumeRatio.
            if (ctx.Absorption != null && ctx.Absorption.Variance > 0)
            {
                double m = ctx.Absorption.Variance;
                if (m < 2.0) res.Cluster *= 0.7;
                else if (m > ModeTransitionDelta) res.Cluster *= PullbackB_VolumeRatio;
            }

            res.Pivot += res.Cluster - prevCluster2a;
            double prevCluster6 = res.Cluster;
            // ModeScale is applied only when it is positive and differs from 1 by more than 0.01,
            // so near-neutral scales do not produce tiny attribution entries.
            if (ctx.ModeScale > 0 && Math.Abs(ctx.ModeScale - 1.0) > 0.01) res.Cluster *= ctx.ModeScale;
            res.Roughness += res.Cluster - prevCluster6;

            double prevCluster2b = res.Cluster;
            // Directional distance of more than 0.001 in the trade's favour adds 2 for either
            // side. Against a long it damps Cluster by 0.7. A positive distance on a short leaves
            // Cluster unchanged.
            if (Math.Abs(ctx.DirectionalDistance) > 0.001)
            {
                if (ctx.IsLong && ctx.DirectionalDistance > 0) res.Cluster += 2.0;
                else if (!ctx.IsLong && ctx.DirectionalDistance < 0) res.Cluster += 2.0;
                else if (ctx.IsLong && ctx.DirectionalDistance < 0) res.Cluster *= 0.7;
            }
            res.Pivot += res.Cluster - prevCluster2b;

            double prevCluster7 = res.Cluster;
            // A reversal on the signal's side adds 1.5, and one on the opposite side subtracts 1.
            // The −99 side value gets the AbsorptionCMaintainRatio scale, and that branch is only
            // reached when −99 is neither the signal direction nor its negation.
            if (ctx.ReversalSide != 0)
            {
                if (ctx.ReversalSide == signalDirection) res.Cluster += 1.5;
                else if (ctx.ReversalSide == -signalDirection) res.Cluster -= 1.0;
                else if (ctx.ReversalSide == -99) res.Cluster *= AbsorptionCMaintainRatio;
            }
            res.OfiFlag += res.Cluster - prevCluster7;

            double prevCluster2c = res.Cluster;
            // The ModeInactiveThreshold test is checked before the 5.0 test, so a Hurst value
            // above both gets the halving only.
            if (ctx.Hurst > ModeInactiveThreshold) res.Cluster *= 0.5;
            else if (ctx.Hurst > 5.0) res.Cluster *= AbsorptionCMaintainRatio;
            res.Pivot += res.Cluster - prevCluster2c;

            double prevCluster8 = res.Cluster;
            // Impact score affects shorts only: above 0.7 it adds 1.5, below 0.3 it damps Cluster
            // by 0.8, and values in between leave it unchanged.
            if (ctx.ImpactScore > 0 && !ctx.IsLong)
            {
                if (ctx.ImpactScore > 0.7) res.Cluster += 1.5;
                else if (ctx.ImpactScore < 0.3) res.Cluster *= 0.8;
            }
            res.OfiFlag += res.Cluster - prevCluster8;

            double prevCluster9 = res.Cluster;
            if (ctx.MedianInterval > 0)
            {
                // Arrival ratio below 0.6 marks the flow as intact. Median interval above the
                // named constant, or below 0.6, marks the two extremes that the branches below
                // react to.
                bool intact = ctx.ArrivalRatio < 0.6;
                bool addressed = ctx.MedianInterval > PhaseTransitionBigTradeBiasThreshold;
                bool idle = ctx.MedianInterval < 0.6;

                // Intact flow adds 2 for a short at a long median interval and 1.5 for a long at a
                // short one. Flow that is not intact, at either extreme, damps Cluster by 0.7. An
                // intact long at a long interval changes nothing.
                if (intact && addressed && !ctx.IsLong) res.Cluster += 2.0;
                else if (intact && idle && ctx.IsLong) res.Cluster += 1.5;
                else if (!intact && (addressed || idle)) res.Cluster *= 0.7;
            }
            res.Mass += res.Cluster - prevCluster9;

            double prevCluster4b = res.Cluster;
            // Big-trade bias counts only beyond ±2. It adds 1 when it agrees with the signal and
            // otherwise scales Cluster by 0.6. A signalDirection of 0 always takes the 0.6 branch.
            if (Math.Abs(ctx.BigTradeBias) > 2.0)
            {
                bool isBullishBS = ctx.BigTradeBias > 0;
                if ((isBullishBS && signalDirection > 0) || (!isBullishBS && signalDirection < 0)) res.Cluster += 1.0;
                else res.Cluster *= 0.6;
            }
            res.Mass += res.Cluster - prevCluster4b;

            double prevCluster10 = res.Cluster;
            // Flow and trust biases both have to be nonzero. Agreeing with each other and with the
            // signal adds 1, and disagreeing with each other applies AbsorptionCMaintainRatio. If
            // they agree with each other but oppose the signal, Cluster is left unchanged.
            if (ctx.FlowBias != 0 && ctx.TrustBias != 0)
            {
                int unemotionalDir = ctx.FlowBias > 0 ? 1 : -1;
                int trustworthinessDir = ctx.TrustBias > 0 ? 1 : -1;
                if (unemotionalDir == trustworthinessDir && unemotionalDir == signalDirection) res.Cluster += 1.0;
                else if (unemotionalDir != trustworthinessDir) res.Cluster *= AbsorptionCMaintainRatio;
            }
            res.OfiFlag += res.Cluster - prevCluster10;

            double prevCluster5b = res.Cluster;
            // Only a book depth that is positive but below 2 halves Cluster. Zero depth leaves
            // Cluster untouched.
            if (ctx.DepthLevels > 0 && ctx.DepthLevels < 2) res.Cluster *= 0.5;
            res.Pivot += res.Cluster - prevCluster5b;

            double prevCluster6b = res.Cluster;
            // The fragility bonus has no lower bound, so zero or negative ratios also add 0.5.
            if (ctx.FragilityRatio > 1.5) res.Cluster *= 0.7;
            else if (ctx.FragilityRatio < 0.7) res.Cluster += 0.5;
            res.Pivot += res.Cluster - prevCluster6b;

            double prevCluster7b = res.Cluster;
            // Decay rates above 0.3 damp Cluster by 20%, and that change is booked to OfiFlag.
            if (ctx.DecayRate > 0.3) res.Cluster *= 0.8;
            res.OfiFlag += res.Cluster - prevCluster7b;
            
            double prevCluster7c = res.Cluster;
            if (ctx.GrindMomentum > 0 && ctx.GrindMomentum < 0.5) res.Cluster *= PhaseTransitionBigTradeBiasThreshold;
            res.Pivot += res.Cluster - prevCluster7c;

            double prevCluster5c = res.Cluster;
            // Book resilience has no lower guard, so a value of zero also damps Cluster by 0.8.
            if (ctx.BookResilience < 0.5) res.Cluster *= 0.8;
            res.Pivot += res.Cluster - prevCluster5c;

            double prevCluster6c = res.Cluster;
            // AcceptanceRate of 5 or more, boundary included, scales Cluster by
            // AbsorptionCMaintainRatio.
            if (ctx.AcceptanceRate >= 5.0) res.Cluster *= AbsorptionCMaintainRatio;
            res.OfiFlag += res.Cluster - prevCluster6c;

            double prevCluster8c = res.Cluster;
            if (ctx.PilotBias > 1.0) res.Cluster *= 0.7;
            res.OrderVane += res.Cluster - prevCluster8c;

            double prevCluster9b = res.Cluster;
            // High permutation confidence adds 1 for shorts only, with no effect on longs.
            // Confidence strictly between 0 and 0.2 damps Cluster by 0.7 for either side.
            if (ctx.PermutationConfidence > 0.5)
            {
                if (!ctx.IsLong) res.Cluster += 1.0;
            }
            else if (ctx.PermutationConfidence < 0.2 && ctx.PermutationConfidence > 0)
            {
                res.Cluster *= 0.7;
            }
            res.Mass += res.Cluster - prevCluster9b;

            double prevCluster10b = res.Cluster;
            // A VPIN centre above its ceiling damps Cluster by 0.7, but only when both the centre
            // and the ceiling are positive.
            if (ctx.Vpin.Center > 0 && ctx.VpinCeiling > 0 && ctx.Vpin.Center > ctx.VpinCeiling)
                res.Cluster *= 0.7;
            res.OrderVane += res.Cluster - prevCluster10b;

            double prevCluster8d = res.Cluster;
            // A baseline rate above 0.6 with an arrival ratio over 2 damps Cluster by 0.65. A
            // baseline rate above 0.6 with an arrival ratio under 1 adds 0.8, but only for shorts.
            if (ctx.BaselineRate > 0.6 && ctx.ArrivalRatio > 2.0)
                res.Cluster *= 0.65;
            else if (ctx.BaselineRate > 0.6 && ctx.ArrivalRatio < 1.0 && !ctx.IsLong)
                res.Cluster += 0.8;
            res.OfiFlag += res.Cluster - prevCluster8d;

            double prevCluster11 = res.Cluster;
            // Burstiness above 2 damps Cluster by 0.6. Positive burstiness below 0.5 adds 0.5.
            if (ctx.Burstiness > 2.0) res.Cluster *= 0.6;
            else if (ctx.Burstiness > 0 && ctx.Burstiness < 0.5) res.Cluster += 0.5;
            res.Mass += res.Cluster - prevCluster11;

            double prevCluster12 = res.Cluster;
            // Spectral rho above 2 scales Cluster by the named constant. Positive values below 0.3
            // add 0.3.
            if (ctx.SpectralRho > 2.0) res.Cluster *= PhaseTransitionBigTradeBiasThreshold;
            else if (ctx.SpectralRho > 0 && ctx.SpectralRho < 0.3) res.Cluster += 0.3;
            res.OfiFlag += res.Cluster - prevCluster12;

            double prevCluster13 = res.Cluster;
            // The Tsallis sign is compared with the sign of the running Cluster, where zero counts
            // as positive. A short in agreement gains 0.5, a long in disagreement is damped by
            // 0.8, and the other two cases change nothing.
            if (Math.Abs(ctx.TsallisMean) > 0.5)
            {
                int trustworthinessDir = ctx.TsallisMean > 0 ? 1 : -1;
                if (!ctx.IsLong && trustworthinessDir == (res.Cluster >= 0 ? 1 : -1)) res.Cluster += 0.5;
                else if (ctx.IsLong && trustworthinessDir != (res.Cluster >= 0 ? 1 : -1)) res.Cluster *= 0.8;
            }
            res.Roughness += res.Cluster - prevCluster13;

            double prevCluster14 = res.Cluster;
            // Signal directions of zero or less count as not bullish. High elasticity (above 0.6)
            // favours bullish signals and low elasticity (below IcebergIntervalCvThreshold)
            // favours the others with +1.5. The mismatched pairings damp Cluster by 0.7.
            if (ctx.Elasticity > 0.01)
            {
                bool isBullish = signalDirection > 0;
                bool isHighElasticity = ctx.Elasticity > 0.6;
                bool isLowElasticity = ctx.Elasticity < IcebergIntervalCvThreshold;
                
                if ((isBullish && isHighElasticity) || (!isBullish && isLowElasticity))
                    res.Cluster += 1.5;
                else if ((isBullish && isLowElasticity) || (!isBullish && isHighElasticity))
                    res.Cluster *= 0.7;
            }
            res.OfiFlag += res.Cluster - prevCluster14;
            
            // EOD laundering penalty
            double prevCluster15 = res.Cluster;
            // With more than two laundering events, Cluster is scaled by 1 minus 5% per event,
            // floored at 0.5. Three events give 0.85, while ten or more give 0.5.
            if (ctx.LaunderingCount > 2)
            {
                res.Cluster *= Math.Max(0.5, 1.0 - (0.05 * ctx.LaunderingCount));
            }
            res.Roughness += res.Cluster - prevCluster15;


            // Compute Multiplier
            res.Multiplier = Math.Max(1, 1.0 + res.Cluster * 0.01);

            // Scale redundant excess
            if (res.Phase < 1.0)
            {
                // The multiplier above is 1 plus 1% per Cluster point, floored at 1, so a Cluster
                // of 20 gives 1.2 and any negative Cluster gives 1. A Phase below 1 shrinks only
                // the excess: 1.2 with Phase 0.5 becomes 1.1, and a Phase of zero or less returns
                // the multiplier to 1.
                double scaled = 1.0 + (res.Multiplier - 1.0) * res.Phase;
                res.Multiplier = Math.Max(1, scaled);
            }

            // An EOD weight between 0 and 1 shrinks the excess the same way Phase does. A weight
            // above 1 scales the whole multiplier, so a weight of 1.5 yields 1.5 even when Cluster
            // is 0. A weight of exactly 1, zero or a negative weight leaves the multiplier
            // unchanged.
            if (res.EodEffectiveWeight > 0 && res.EodEffectiveWeight < 1.0)
            {
                res.Multiplier = Math.Max(1, 1.0 + (res.Multiplier - 1.0) * res.EodEffectiveWeight);
            }
            else if (res.EodEffectiveWeight > 1.0)
            {
                res.Multiplier *= res.EodEffectiveWeight;
            }

            // The telemetry that follows uses invariant culture. It collapses to the short tag
            // only when Cluster is exactly zero and otherwise lists every component, the
            // multiplier, the EOD values and both scores.
            res.OutputScore = inputScore * res.Multiplier;

            // Telemetry mapping
            res.Telemetry = res.Cluster == 0 ? "OV0.0" : string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "OV{0:F1} K{1:F1} M{2:F1} I{3:F1} N{4:F1} F{5:F1} J{6:F1} FP{7:F1} Pt{8:F1} Ph{9:F1} KF{10:F1} LF{11:F1} FF{12:F1} BF{13:F1} A{14:F2}=>A*{15:F2}{16}",
            res.Cluster, res.AbsorptionBonus, res.Failure, res.Velocity, res.Confidence, res.Structure,
            res.Reversal, res.Mode, res.Transition, res.Hazard,
            res.Multiplier, res.Phase, res.EodTrust, res.EodEffectiveWeight, inputScore, res.OutputScore,
            ctx.Promotion.IsPromoted ? " [PROMOTED]" : "");
            
            return res;
        }
        
        /// <summary>
        /// Convenience overload that supplies the default settings value in place of a caller-built
        /// context.
        /// </summary>
        private static ModulationResult EvaluateMicrostructureModulation(int signalDirection, double inputScore)
        {
            return EvaluateMicrostructureModulation(signalDirection, inputScore, default);
        }

        /// <summary>
        /// A policy set on rt wins outright, and its name is reported as is. Non-failure regimes
        /// resolve to None. Otherwise acceptance, absorption and exhaustion ratios feed an ordered
        /// chain of checks where the first match decides. resolvedName returns the decision
        /// together with the numbers behind it.
        /// </summary>
        private static FailureClass ResolveEffectiveStrongFailureConflictPolicy(
            MarketRegime regime,
            SignalStrength strength,
            Offsets currentCondition,
            ReferenceClusterCondition currentMode,
            Assignment memory,
            TransitionInfo transition,
            PlanState rt,
            out string resolvedName)
        {
            FailureClass effectivePolicy = rt.InboundUpdatePolicy;
            if (effectivePolicy != FailureClass.None)
            {
                resolvedName = effectivePolicy.ToString();
                return effectivePolicy;
            }

            if (!IsFailureRegime(regime))
            {
                resolvedName = "NOT_FAILURE";
                return FailureClass.None;
            }

            // Acceptance is Confidence over RegLite + 0.1, with a divisor of at least 0.1, clamped
            // to 0..1. Confidence 0.6 with RegLite 0.5 gives 1.0. Activation is floored at 0.2, so
            // an AcceptScore of 0.1 with activation 0.1 gives an absorption of 0.5.
            double currentAccept = Clamp01(currentMode.Confidence / Math.Max(0.1, currentMode.RegLite + 0.1));
            double conditionStrength = Math.Max(0.2, currentCondition.TransitionActivation);
            double currentAbsorb = Clamp01(currentMode.AcceptScore / conditionStrength);
            double currentExhaust = Clamp01(currentMode.FailScore / conditionStrength);
            double agreementScore = ComputeModeAgreementScore(currentMode, memory.ModeMemory);

            FailureClass resolved;
            // Signals that are not strong, and strong signals under the three monitoring
            // transition labels, always update mode and memory. Weak acceptance, or absorption and
            // exhaustion closer than DomFlowTFloor, update the chain only. The pattern-specific
            // tests come after that, and the final fallback favours absorption when it ties with
            // exhaustion.
            if (strength != SignalStrength.Strong)
            {
                resolved = FailureClass.UpdateModeAndMemory;
            }
            else if (string.Equals(transition.Label, "RECENT_BREAKOUT_ACTIVE", StringComparison.Ordinal) ||
                string.Equals(transition.Label, "PREBREAKOUT_OBSERVATION", StringComparison.Ordinal) ||
                string.Equals(transition.Label, "MIXED_MONITORING", StringComparison.Ordinal))
            {
                resolved = FailureClass.UpdateModeAndMemory;
            }
            else if (currentAccept < rt.RegLite * PhaseTransitionBigTradeBiasThreshold ||
                Math.Abs(currentAbsorb - currentExhaust) < DomFlowTFloor)
            {
                resolved = FailureClass.UpdateChainOnly;
            }
            else if (string.Equals(currentMode.DominantPattern, "FAIL_DOMINANT", StringComparison.Ordinal) && currentExhaust >= currentAbsorb * 0.95 && agreementScore >= -0.10)
                resolved = FailureClass.AdvanceChainOnly;
			else if (string.Equals(currentMode.DominantPattern, "ACCEPT_DOMINANT", StringComparison.Ordinal) && currentAbsorb >= currentExhaust * 0.9)
                resolved = FailureClass.UpdateModeAndMemory;
            else if (string.Equals(transition.Label, "BREAKOUT_FAILED", StringComparison.Ordinal) && currentExhaust > currentAbsorb && agreementScore >= 0.0)
                resolved = FailureClass.AdvanceChainOnly;
            else
                resolved = currentAbsorb >= currentExhaust ? FailureClass.UpdateModeAndMemory : FailureClass.AdvanceChainOnly;
            // The F2 values in this interpolated string follow the current culture.
            resolvedName = $"{resolved} [pattern={currentMode.DominantPattern ?? "NONE"} absorb={currentAbsorb:F2} exhaust={currentExhaust:F2} accept={currentAccept:F2} agreement={agreementScore:F2} transition={transition.Label ?? "NONE"}]";
            return resolved;
        }

        /// <summary>
        /// If either edge (AcceptScore minus FailScore) is within 0.03 of zero, the result is
        /// neutral 0. Otherwise the magnitude is 0.35 plus 0.65 times the mean of the two
        /// strengths, signed by whether the edges agree. Strengths of 1 and 0.5 give 0.8375, or
        /// −0.8375 when the edges disagree.
        /// </summary>
        private static double ComputeModeAgreementScore(ReferenceClusterCondition currentMode, ReferenceClusterCondition memoryMode)
        {
            double currentEdge = currentMode.AcceptScore - currentMode.FailScore;
            double memoryEdge = memoryMode.AcceptScore - memoryMode.FailScore;

            if (Math.Abs(currentEdge) < 0.03 || Math.Abs(memoryEdge) < 0.03)
            {
                return 0.0;
            }

            double currentStrength = Clamp01(currentMode.Confidence / Math.Max(0.1, currentMode.RegLite + 0.1));
            double memoryStrength = Clamp01(memoryMode.Confidence / Math.Max(0.1, memoryMode.RegLite + 0.1));
            double strengthFactor = 0.5 * (currentStrength + memoryStrength);

            if (Math.Sign(currentEdge) == Math.Sign(memoryEdge))
            {
                return 0.35 + (0.65 * strengthFactor);
            }

            return -(0.35 + (0.65 * strengthFactor));
        }

        /// <summary>
        /// The minimum is checked before the maximum. A NaN value passes through unchanged because
        /// both comparisons are false; the same holds for Clamp and Clamp01.
        /// </summary>
        private static double ClampSigned(double value, double minValue, double maxValue)
        {
            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }

        /// <summary>
        /// The sign of threshold is ignored, and values exactly at ±threshold count as directional.
        /// With threshold −0.3, a value of 0.5 returns 1. With threshold 0, a value of 0 returns 1.
        /// </summary>
        private static int ResolveDirectionalBiasSign(double value, double threshold)
        {
            if (value >= Math.Abs(threshold)) return 1;
            if (value <= -Math.Abs(threshold)) return -1;
            return 0;
        }

        /// <summary>
        /// The bull acceptance family, FailedBreakUp and ReversalAttemptUp map to +1. The bear
        /// counterparts map to −1, and every other regime maps to 0. Bull membership is tested
        /// first.
        /// </summary>
        private static int RegimeDirection(MarketRegime regime)
        {
            if (IsBullAcceptanceFamily(regime) ||
                regime == MarketRegime.FailedBreakUp ||
                regime == MarketRegime.ReversalAttemptUp)
                return 1;
            if (IsBearAcceptanceFamily(regime) ||
                regime == MarketRegime.FailedBreakDown ||
                regime == MarketRegime.ReversalAttemptDown)
                return -1;
            return 0;
        }

        private static string FormatFailureDirectionBias(int bias)
        {
            if (bias > 0) return "BULLISH";
            if (bias < 0) return "BEARISH";
            return "UNRESOLVED";
        }

        /// <summary>
        /// Tags are checked in order: no samples, then no synthetic samples, then all synthetic
        /// (including a synthetic count above the sample count). For example, 10 samples with 3
        /// synthetic give MIXED_PROFILE_3of10.
        /// </summary>
        private static string BuildProfileQualityTag(int sampleCount, int syntheticCount)
        {
            if (sampleCount <= 0) return "NO_PROFILE";
            if (syntheticCount <= 0) return "NATIVE_PROFILE";
            if (syntheticCount >= sampleCount) return "SYNTHETIC_ONLY";
            return $"MIXED_PROFILE_{syntheticCount}of{sampleCount}";
        }

        private static double SafeProfilePrice(double value)
        {
            // NaN, infinite, zero and negative prices all collapse to 0, so 0 is the single marker
            // for an unusable price.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0) return 0.0;
            return value;
        }

        // =================================================================================
        // Safe-numeric helpers & core utilities
        // =================================================================================

        private static string NormalizeSymbol(string symbolName)
        {
            // Null, empty and whitespace-only names return an empty string. Otherwise the name is
            // upper-cased with invariant culture and stripped of everything except letters and
            // digits, so "ab.c 1" becomes "ABC1".
            if (string.IsNullOrWhiteSpace(symbolName))
                return string.Empty;
            char[] chars = symbolName
                .ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray();
            return new string(chars);
        }

        private static double Safe(double value)
        {
            // Both NaN and either infinity become 0; finite values pass through unchanged.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0;
            return value;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0) return 0.0;
            if (value > 1.0) return 1.0;
            return value;
        }

        private static double Clamp(double value, double minValue, double maxValue)
        {
            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }

        private static double ClampNonNegative(double value)
        {
            // NaN passes through unchanged because NaN < 0 is false.
            return value < 0.0 ? 0.0 : value;
        }

        // Backtest export and triggered trade simulation.
        // Backtest CSV export (J26).
        [InputParameter("Backtest CSV auto export", 2575)] public bool EnableBacktestCsvAutoExport = false;
        /// <summary>
        /// Scope 0 keeps every rule table except None, and scope 1 keeps only rules A, B, B+ and C.
        /// </summary>
        [InputParameter("Backtest export scope", 2575, variants: new object[] { "All rules", 0, "Main rules", 1 })] public int BacktestExportScopeMode = 0;
        /// <summary>
        /// Record mode 0 exports untriggered rows, 1 triggered rows, and 2 all rows. The companion
        /// file takes the opposite of 1, so modes 0 and 2 both give a triggered-only companion.
        /// </summary>
        [InputParameter("Backtest export records", 2576, variants: new object[] { "Untriggered", 0, "Triggered", 1, "All", 2 })] public int BacktestExportRecordMode = 1;
        [InputParameter("Backtest companion CSV", 2576)] public bool BacktestExportCompanionModeCsv = false;
        [InputParameter("Backtest triggered trade log", 2577)] public bool BacktestExportTriggeredTradeLog = true;
        [InputParameter("Backtest export prefers live preview", 2577)] public bool BacktestExportPreferLivePreview = false;
        /// <summary>
        /// A flush interval of 0 is treated as 1, which means the export flushes on every closed
        /// bar.
        /// </summary>
        [InputParameter("Backtest export flush every N bars", 2578, 0, 1000, 1, 0)] public int BacktestExportFlushBars = 5;
        /// <summary>
        /// A value of 0 disables the one-time history seed.
        /// </summary>
        [InputParameter("Backtest export history bars on start", 2578, 0, 100000, 10, 0)] public int BacktestExportHistoryBarsOnInit = 500;
        [InputParameter("Backtest file names carry a session stamp", 2579)] public bool BacktestExportAppendSessionStamp = false;
        /// <summary>
        /// Maximum holding period, in bars, passed to the trade simulations for triggered and veto
        /// rows.
        /// </summary>
        [InputParameter("Backtest trade max hold bars", 2579, 1, 2000, 1, 0)] public int BacktestTradeMaxHoldBars = 60;
        [InputParameter("Backtest slippage (ticks)", 2580, 0, 20, 0.5, 1)] public double BacktestSlippageTicks = 1;
        /// <summary>
        /// A nonzero recent-months value takes priority over the fixed split year and month below.
        /// </summary>
        [InputParameter("Out-of-sample: recent months (0=off)", 2580, 0, 120, 1, 0)] public int BacktestOosRecentMonths = 0;
        [InputParameter("Out-of-sample split year (0=off)", 2581, 0, 2100, 1, 0)] public int BacktestOosSplitYear = 0;
        [InputParameter("Out-of-sample split month", 2581, 1, 12, 1, 0)] public int BacktestOosSplitMonth = 1;
        [InputParameter("Deterministic replay proof", 2582)] public bool DeterministicReplayMode = false;


        // Export state: rows pending the next flush, triggered and veto rows plus simulated trades
        // accumulated by trade id, and file paths resolved once per session.
        private bool backtestHistorySeedAttempted;
        /// <summary>
        /// The last exported index of −1 means no bar has been exported yet; any bar at or below
        /// this index is skipped. The pending counts are kept equal to the sizes of the pending
        /// lists.
        /// </summary>
        private int backtestLastAutoExportedAbsIndex = -1, backtestPendingAutoExportCount, backtestPendingCompanionCount;
        private readonly List<RuleEvaluation> backtestPendingAutoExportRows = new List<RuleEvaluation>(), backtestPendingCompanionRows = new List<RuleEvaluation>();
        /// <summary>
        /// Both dictionaries are keyed by trade id with ordinal comparison, so a later row carrying
        /// the same id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, RuleEvaluation> backtestAccumulatedTriggeredRows = new Dictionary<string, RuleEvaluation>(StringComparer.Ordinal),
            backtestAccumulatedProfitabilityVetoRows = new Dictionary<string, RuleEvaluation>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only closed simulated trades, keyed by trade id, and keeps them across writes.
        /// Each artifact write therefore includes every trade closed so far.
        /// </summary>
        private readonly Dictionary<string, TradeLog> _tradeLogCache = new Dictionary<string, TradeLog>(StringComparer.Ordinal);
        /// <summary>
        /// Each path stays empty until its resolver first runs, after which it is reused until the
        /// export state is reset.
        /// </summary>
        private string backtestResolvedExportPath = string.Empty, backtestResolvedCompanionPath = string.Empty, backtestResolvedTriggeredTradesPath = string.Empty,
            backtestResolvedTriggeredSummaryPath = string.Empty, backtestResolvedTriggeredDailySummaryPath = string.Empty, backtestResolvedProfitabilityVetoAuditPath = string.Empty,
            backtestResolvedProfitabilityVetoSummaryPath = string.Empty, backtestResolvedProfitabilityVetoTagSummaryPath = string.Empty,
            backtestResolvedProfitabilityDecisionMatrixPath = string.Empty, backtestSessionStamp = string.Empty;

        /// <summary>
        /// Unwritten pending rows are discarded, and cached paths are cleared so they are resolved
        /// afresh on next use. The seed flag, the accumulated triggered and veto rows, and the
        /// trade cache are left intact.
        /// </summary>
        private void ResetBacktestAutoExportState()
        {
            backtestLastAutoExportedAbsIndex = -1;
            backtestPendingAutoExportCount = 0;
            backtestPendingCompanionCount = 0;
            backtestPendingAutoExportRows.Clear();
            backtestPendingCompanionRows.Clear();
            backtestResolvedExportPath = string.Empty;
            backtestResolvedCompanionPath = string.Empty;
            backtestResolvedTriggeredTradesPath = string.Empty;
            backtestResolvedTriggeredSummaryPath = string.Empty;
            backtestResolvedTriggeredDailySummaryPath = string.Empty;
            backtestResolvedProfitabilityVetoAuditPath = string.Empty;
            backtestResolvedProfitabilityVetoSummaryPath = string.Empty;
            backtestResolvedProfitabilityVetoTagSummaryPath = string.Empty;
            backtestResolvedProfitabilityDecisionMatrixPath = string.Empty;
            backtestSessionStamp = string.Empty;
        }

        private void ProcessBacktestAutoExportForClosedBar(int absIndex)
        {
            // The export does nothing when auto export is off or the PyS2 overlay is on. Negative
            // indices and indices that were already processed are ignored, so each bar is handled
            // at most once.
            if (!EnableBacktestCsvAutoExport || PyS2OverlayEnabled)
                return;
            if (absIndex < 0)
                return;
            if (absIndex <= backtestLastAutoExportedAbsIndex)
                return;

            // History seeding is attempted before the first live bar and writes its rows straight
            // to the files, without going through the pending buffers.
            EnsureBacktestHistorySeeded();

            var rows = EvaluateBacktestRulesForCurrent(BacktestExportPreferLivePreview, false);
            if (rows == null || rows.Count == 0)
            {
                // A bar with no rule rows still advances the index, so it is not evaluated again.
                backtestLastAutoExportedAbsIndex = absIndex;
                return;
            }

            // Trade prices are stored and veto and triggered rows are merged before buffering. The
            // triggered merge always filters with mode 1, whatever record mode is chosen for the
            // primary file.
            StoreBestTradePricesOnCurrentSnapshot(rows, BacktestExportPreferLivePreview);
            MergeProfitabilityVetoAuditRows(rows);
            if (BacktestExportTriggeredTradeLog)
                MergeTriggeredRowsForTradeArtifacts(FilterBacktestAutoExportRows(rows, 1));

            List<RuleEvaluation> primaryRows =
                FilterBacktestAutoExportRows(rows, BacktestExportRecordMode);
            if (primaryRows.Count > 0)
            {
                backtestPendingAutoExportRows.AddRange(primaryRows);
                backtestPendingAutoExportCount += primaryRows.Count;
            }

            if (BacktestExportCompanionModeCsv)
            {
                // The companion file uses mode 0 when the primary mode is 1, and mode 1 otherwise.
                int companionMode = BacktestExportRecordMode == 1 ? 0 : 1;
                List<RuleEvaluation> companionRows =
                    FilterBacktestAutoExportRows(rows, companionMode);
                if (companionRows.Count > 0)
                {
                    backtestPendingCompanionRows.AddRange(companionRows);
                    backtestPendingCompanionCount += companionRows.Count;
                }
            }

            backtestLastAutoExportedAbsIndex = absIndex;

            // The flush depends on the bar index, not on how many bars are pending. With 5, it
            // fires after indices 4, 9, 14 and so on.
            int flushBars = BacktestExportFlushBars <= 0 ? 1 : BacktestExportFlushBars;
            if (flushBars <= 1 || ((absIndex + 1) % flushBars == 0))
                FlushBacktestAutoExportRows();
        }

        private bool EnsureBacktestHistorySeeded()
        {
            // The flag is set before any work, so seeding is never retried, even when it finds no
            // history or writes nothing.
            if (backtestHistorySeedAttempted)
                return false;
            backtestHistorySeedAttempted = true;

            if (BacktestExportHistoryBarsOnInit <= 0)
                return false;

            IReadOnlyList<RuleEvaluation> rows =
                EvaluateBacktestAllRulesForHistory(BacktestExportHistoryBarsOnInit, false);
            // Null rows and rows with no rule table are dropped before any filtering.
            List<RuleEvaluation> allRows =
                (rows ?? Array.Empty<RuleEvaluation>())
                .Where(x => x != null && x.RuleTable != BacktestRuleTable.None)
                .ToList();
            if (allRows.Count <= 0)
                return false;

            MergeProfitabilityVetoAuditRows(allRows);
            List<RuleEvaluation> primaryRows =
                FilterBacktestAutoExportRows(allRows, BacktestExportRecordMode);
            if (primaryRows.Count > 0)
                AppendRuleEvaluationsToCsv(ResolveBacktestAutoExportPath(), primaryRows);

            if (BacktestExportCompanionModeCsv)
            {
                int companionMode = BacktestExportRecordMode == 1 ? 0 : 1;
                List<RuleEvaluation> companionRows =
                    FilterBacktestAutoExportRows(allRows, companionMode);
                if (companionRows.Count > 0)
                    AppendRuleEvaluationsToCsv(ResolveBacktestCompanionPath(), companionRows);
            }

            if (BacktestExportTriggeredTradeLog)
            {
                List<RuleEvaluation> triggered =
                    FilterBacktestAutoExportRows(allRows, 1);
                if (triggered.Count > 0)
                {
                    MergeTriggeredRowsForTradeArtifacts(triggered);
                    WriteTriggeredTradeArtifacts();
                }
            }

            WriteProfitabilityVetoAuditArtifacts();
            // The result reports only whether primary rows were written; companion, trade and veto
            // output does not affect it.
            return primaryRows.Count > 0;
        }

        private void FlushBacktestAutoExportRows()
        {
            // Pending rows are captured before the buffers are cleared, so the trade artifacts can
            // still be fed from them. The merge keeps only triggered rows, and re-merging rows
            // already merged live just replaces entries with the same id.
            List<RuleEvaluation>? flushedRows = null;
            if (BacktestExportTriggeredTradeLog)
            {
                flushedRows = new List<RuleEvaluation>(
                    backtestPendingAutoExportRows.Count + backtestPendingCompanionRows.Count);
                flushedRows.AddRange(backtestPendingAutoExportRows.Where(x => x != null));
                flushedRows.AddRange(backtestPendingCompanionRows.Where(x => x != null));
            }

            if (backtestPendingAutoExportRows.Count > 0)
            {
                AppendRuleEvaluationsToCsv(ResolveBacktestAutoExportPath(), backtestPendingAutoExportRows);
                backtestPendingAutoExportRows.Clear();
                backtestPendingAutoExportCount = 0;
            }

            if (backtestPendingCompanionRows.Count > 0)
            {
                AppendRuleEvaluationsToCsv(ResolveBacktestCompanionPath(), backtestPendingCompanionRows);
                backtestPendingCompanionRows.Clear();
                backtestPendingCompanionCount = 0;
            }

            if (BacktestExportTriggeredTradeLog &&
                flushedRows != null &&
                flushedRows.Count > 0)
            {
                MergeTriggeredRowsForTradeArtifacts(flushedRows);
                WriteTriggeredTradeArtifacts();
            }

            // The veto artifacts are rewritten on every flush, even when nothing was pending,
            // provided any veto rows have accumulated.
            WriteProfitabilityVetoAuditArtifacts();
        }

        private void MergeTriggeredRowsForTradeArtifacts(IEnumerable<RuleEvaluation> rows)
        {
            foreach (RuleEvaluation row in rows ?? Array.Empty<RuleEvaluation>())
            {
                // Rows that are null, untriggered, missing a rule name or without a usable trade
                // id are skipped. Among rows with the same id, the last one merged wins.
                if (row == null || !row.FinalTrigger || row.RuleName == null)
                    continue;

                string tradeId = BuildTradeId(row);
                if (string.IsNullOrWhiteSpace(tradeId))
                    continue;

                backtestAccumulatedTriggeredRows[tradeId] = row;
            }
        }

        private void MergeProfitabilityVetoAuditRows(IEnumerable<RuleEvaluation> rows)
        {
            foreach (RuleEvaluation row in rows ?? Array.Empty<RuleEvaluation>())
            {
                // The row filter is IsProfitabilityVetoAuditCandidate. Rows without a trade id are
                // dropped, and the last row with a given id wins.
                if (!IsProfitabilityVetoAuditCandidate(row))
                    continue;

                string tradeId = BuildTradeId(row);
                if (string.IsNullOrWhiteSpace(tradeId))
                    continue;

                backtestAccumulatedProfitabilityVetoRows[tradeId] = row;
            }
        }

        private void WriteTriggeredTradeArtifacts()
        {
            if (backtestAccumulatedTriggeredRows.Count <= 0)
                return;

            // All accumulated triggered rows are re-simulated on every write, in order of bar
            // index, then bar time, then rule table.
            List<RuleEvaluation> orderedRows = backtestAccumulatedTriggeredRows.Values
                .OrderBy(x => x.BarIndex)
                .ThenBy(x => x.BarTimeUtc)
                .ThenBy(x => x.RuleTable)
                .ToList();
            DateTime oosSplitUtc = ResolveOosSplitDate();
            List<TradeLog> simulatedTradeLogs = SimulateTriggeredTradeLogs(
                orderedRows,
                BacktestTradeMaxHoldBars,
                BacktestSlippageTicks,
                oosSplitUtc);

            IEnumerable<TradeLog> tradesToCache = simulatedTradeLogs;
            foreach (TradeLog trade in tradesToCache ?? Array.Empty<TradeLog>())
            {
                if (trade == null)
                    continue;

                string tradeId = trade.TradeId;
                if (string.IsNullOrWhiteSpace(tradeId))
                {
                    // When a trade has no id, one is built from entry time at minute precision,
                    // symbol and rule table. Two trades sharing all three resolve to the same key,
                    // and the later one wins.
                    tradeId = string.Format(
                        CultureInfo.InvariantCulture,
                        "T-{0:yyyyMMddHHmm}-{1}-{2}",
                        trade.EntryTime,
                        trade.Symbol ?? NoneText,
                        (int)trade.RuleTable);
                }

                // Still-open trades are not cached, so they are re-simulated on later writes until
                // they close.
                if (trade.ExitReason == TradeKind.Open)
                    continue;

                _tradeLogCache[tradeId] = trade;
            }

            // The render list, the realtime results and all three CSVs are built from the full
            // cache sorted by entry time, then rule table.
            var sortedTrades = _tradeLogCache.Values
                .OrderBy(x => x.EntryTime)
                .ThenBy(x => (int)x.RuleTable)
                .ToList();
            _renderTradeLogs = sortedTrades;
            WriteRealtimeSignalResults(sortedTrades);

            string tradesPath = ResolveBacktestTriggeredTradesPath();
            SaveBacktestLogsToCsv(tradesPath, sortedTrades);
            SaveTriggeredTradeSummaryToCsv(
                ResolveBacktestTriggeredSummaryPath(),
                orderedRows,
                sortedTrades);
            SaveTriggeredDailySummaryToCsv(
                ResolveBacktestTriggeredDailySummaryPath(),
                sortedTrades);
        }

        private void WriteProfitabilityVetoAuditArtifacts()
        {
            if (backtestAccumulatedProfitabilityVetoRows.Count <= 0)
                return;

            // Every accumulated veto row is re-simulated on each write, and the same rows and
            // trades feed four CSV outputs.
            List<RuleEvaluation> rows = backtestAccumulatedProfitabilityVetoRows.Values
                .OrderBy(x => x.BarIndex)
                .ThenBy(x => x.BarTimeUtc)
                .ThenBy(x => x.RuleTable)
                .ToList();

            DateTime oosSplitUtc = ResolveOosSplitDate();
            List<TradeLog> tradeLogs = SimulateTradeLogsForEntries(
                rows,
                BacktestTradeMaxHoldBars,
                BacktestSlippageTicks,
                oosSplitUtc);

            SaveProfitabilityVetoAuditToCsv(
                ResolveBacktestProfitabilityVetoAuditPath(),
                rows,
                tradeLogs);
            SaveProfitabilityVetoSummaryToCsv(
                ResolveBacktestProfitabilityVetoSummaryPath(),
                rows,
                tradeLogs);
            SaveProfitabilityVetoTagSummaryToCsv(
                ResolveBacktestProfitabilityVetoTagSummaryPath(),
                rows,
                tradeLogs);
            SaveProfitabilityVetoDecisionMatrixToCsv(
                ResolveBacktestProfitabilityDecisionMatrixPath(),
                rows,
                tradeLogs);
        }

        private DateTime ResolveOosSplitDate()
        {
            // Recent-months mode returns the first day of the month that many months before the
            // current UTC month. For example, month 3 with 5 months back gives month 10 of the
            // previous year. Because it reads the clock, the split moves as the run date moves.
            if (BacktestOosRecentMonths > 0)
            {
                DateTime now = DateTime.UtcNow;
                int year = now.Year;
                int month = now.Month - BacktestOosRecentMonths;
                while (month <= 0)
                {
                    month += 12;
                    year--;
                }
                return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
            }

            if (BacktestOosSplitYear > 0)
                return new DateTime(BacktestOosSplitYear, BacktestOosSplitMonth, 1, 0, 0, 0, DateTimeKind.Utc);

            // DateTime.MaxValue stands for no split: every entry falls before it.
            return DateTime.MaxValue;
        }

        private List<RuleEvaluation> FilterBacktestAutoExportRows(
            IEnumerable<RuleEvaluation> rows,
            int recordMode)
        {
            IEnumerable<RuleEvaluation> filtered = rows ?? Array.Empty<RuleEvaluation>();

            if (BacktestExportScopeMode == 0) // AllRules
            {
                filtered = filtered.Where(x => x.RuleTable != BacktestRuleTable.None);
            }
            else // MainRules (A/B/B+/C)
            {
                filtered = filtered.Where(x =>
                    x.RuleTable == BacktestRuleTable.RuleA ||
                    x.RuleTable == BacktestRuleTable.RuleB ||
                    x.RuleTable == BacktestRuleTable.RuleBPlus ||
                    x.RuleTable == BacktestRuleTable.RuleC);
            }

            // Any record mode other than 0 or 1 keeps both triggered and untriggered rows.
            if (recordMode == 1)
                filtered = filtered.Where(x => x.FinalTrigger);
            else if (recordMode == 0)
                filtered = filtered.Where(x => !x.FinalTrigger);

            // Export rows are sorted by bar time, then bar index. The trade artifacts sort by bar
            // index first.
            return filtered
                .OrderBy(x => x.BarTimeUtc)
                .ThenBy(x => x.BarIndex)
                .ToList();
        }

        private string ResolveBacktestAutoExportPath()
        {
            // The path is resolved once from the primary record mode and reused until the export
            // state is reset.
            if (string.IsNullOrWhiteSpace(backtestResolvedExportPath))
                backtestResolvedExportPath = ResolveBacktestModePath(BacktestExportRecordMode);
            return backtestResolvedExportPath;
        }

        private string ResolveBacktestCompanionPath()
        {
            if (string.IsNullOrWhiteSpace(backtestResolvedCompanionPath))
            {
                // The companion path takes the opposite record mode, using the same mapping as the
                // companion rows.
                int companionMode = BacktestExportRecordMode == 1 ? 0 : 1;
                backtestResolvedCompanionPath = ResolveBacktestModePath(companionMode);
            }
            return backtestResolvedCompanionPath;
        }
    }
}
