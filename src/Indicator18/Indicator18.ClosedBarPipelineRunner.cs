/*
 * Scores one closed bar and turns the result into a display snapshot. A bar index is mapped to a
 * provider bar, read into a session record with band, price-bin and composite metrics, and then
 * run through seeded impulses, decay and the closed-bar pipeline on a shared planning document.
 * Inside that pipeline, CompositeLvnScorer scales the document's decision score twice: once by an
 * execution factor and once by a multi-timeframe multiplier built from per-frame alignment, a
 * hierarchy case and volatility. The snapshot builder then copies bar, composite and chart
 * level-state fields into the indicator state, and keeps diagnostic counters that grow across
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private static partial class CompositeLvnScorer
        {
            /// <summary>
            /// Adds up a signed score nudge from alignment, the hierarchy case and opposition, with
            /// each term grown by stageWeight (0 to 1). Example: full alignment, all three frames
            /// aligned, stageWeight 1, case C and no opposition give 0.08 + 0.08 + 0.04 = 0.20, or
            /// 0.16 once the fallback damping applies.
            /// </summary>
            internal static double ComputeSignalBias(bool fastAligned, bool midAligned, bool slowAligned, bool fastOpposed, bool midOpposed, bool slowOpposed, double stageWeight, bool fullAlignment, bool slowOpposedToPosition, global::Model.CompositeHierarchyCase hierarchyCase, bool usedFallback)
            {
                double bias = 0d;
                // In the caller, fullAlignment means the fast and mid frames are aligned and the
                // flip agrees, so this term can stack with the next one.
                if (fullAlignment) bias += 0.03 + 0.05 * stageWeight;
                // This term is separate from fullAlignment, so a bar that meets both conditions
                // gets this credit twice.
                if (fastAligned && midAligned && slowAligned) bias += 0.03 + 0.05 * stageWeight;
                // When slow opposes the position under full alignment, this adds a small extra
                // credit rather than taking one away, so the alignment credit is kept.
                if (fullAlignment && slowOpposedToPosition) bias += 0d + 0.01 * stageWeight;

                // Cases B, C, c, D, E and e raise the bias and cases b, d, F, f and G lower it. G
                // is the largest cut here. Case a and any case not listed add nothing.
                switch (hierarchyCase)
                {
                    case global::Model.CompositeHierarchyCase.B:
                        bias += 0.03 + BocpdDualScaleBoost * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.b:
                        bias -= 0.03 + BocpdDefaultHazardRateFast * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.C:
                        bias += 0.01 + 0.03 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.c:
                        bias += 0.01 + 0.02 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.D:
                        bias += 0d + 0.02 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.d:
                        bias -= 0.02 + 0.03 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.E:
                        bias += 0.02 + BocpdDefaultHazardRateFast * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.e:
                        bias += 0.03 + 0.05 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.F:
                        bias -= 0.05 + 0.05 * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.f:
                        bias -= BocpdDefaultHazardRateFast + BocpdDefaultHazardRateFast * stageWeight;
                        break;
                    case global::Model.CompositeHierarchyCase.G:
                        bias -= 0.1 + 0.12 * stageWeight;
                        break;
                }

                // Only the first matching opposition branch applies, so fast plus mid opposition
                // takes the largest cut and slow opposition on its own takes the smallest.
                if (fastOpposed && midOpposed) bias -= 0.09 + 0.1 * stageWeight;
                else if (fastOpposed) bias -= BocpdDualScaleBoost + DomFlowTFloor * stageWeight;
                else if (midOpposed && slowOpposed) bias -= BocpdDualScaleBoost + 0.07 * stageWeight;
                else if (slowOpposed) bias -= 0.02 + 0.03 * stageWeight;

                // The damping multiplies the whole sum, so it shrinks penalties as well as
                // credits. A bias of -0.10 becomes -0.08.
                if (usedFallback) bias *= 0.8;
                return bias;
            }

            /// <summary>
            /// Gives the share of a multiplier's distance from 1 that survives on a synthetic
            /// (fallback) profile. Real profiles return 1, which leaves the distance whole.
            /// Example: case B at stage b gives 0.36, so a multiplier of 1.25 is pulled to 1 + 0.25
            /// × 0.36 = 1.09.
            /// </summary>
            internal static double ResolveRatioThreshold(bool usedFallback, global::Model.CompositeStage stage, global::Model.CompositeHierarchyCase hierarchyCase)
            {
                if (!usedFallback) return 1d;
                switch (hierarchyCase)
                {
                    case global::Model.CompositeHierarchyCase.B:
                        // Stage b keeps more of the adjustment than the other stages for the same
                        // case.
                        return stage == global::Model.CompositeStage.b ? 0.36 : 0.28;
                    case global::Model.CompositeHierarchyCase.C:
                        return stage == global::Model.CompositeStage.b ? 0.3 : 0.24;
                    case global::Model.CompositeHierarchyCase.c:
                        return stage == global::Model.CompositeStage.b ? 0.32 : 0.24;
                    case global::Model.CompositeHierarchyCase.b:
                        return stage == global::Model.CompositeStage.b ? 0.26 : 0.22;
                    case global::Model.CompositeHierarchyCase.D:
                        return stage == global::Model.CompositeStage.b ? 0.22 : 0.18;
                    case global::Model.CompositeHierarchyCase.d:
                        return 0.18;
                    case global::Model.CompositeHierarchyCase.E:
                        return stage == global::Model.CompositeStage.b ? 0.2 : 0.16;
                    case global::Model.CompositeHierarchyCase.e:
                        return stage == global::Model.CompositeStage.b ? 0.24 : 0.2;
                    case global::Model.CompositeHierarchyCase.F:
                        return stage == global::Model.CompositeStage.b ? 0.18 : 0.15;
                    case global::Model.CompositeHierarchyCase.f:
                        return 0.18;
                    case global::Model.CompositeHierarchyCase.G:
                        return 0.14;
                    case global::Model.CompositeHierarchyCase.a:
                        return 0.16;
                    default:
                        // Case a and any unlisted case are handled separately. Unlisted cases fall
                        // back to a ladder keyed on stage: b 0.28, B 0.22, a 0.16, and any other
                        // stage 0.2.
                        return stage == global::Model.CompositeStage.b ? 0.28 : stage == global::Model.CompositeStage.B ? 0.22 : stage == global::Model.CompositeStage.a ? 0.16 : 0.2;
                }
            }

            /// <summary>
            /// Scales the decision score by an execution factor. It does nothing unless plan.gye is
            /// set, the composite is active (A) and the decision has a direction.
            /// </summary>
            internal static void ApplyExecutionPenalty(global::App.Planning.PlanState plan, ref global::App.Planning.Document document)
            {
                if (!plan.gye || !document.evaluation.compositeLvn.A || document.decision.direction == 0)
                    return;

                global::Model.CompositeLvn composite = document.evaluation.compositeLvn;
                // The two composite terms each add half of their product with the plan weights.
                // Example: C 0.4 with ab 0.5, and ghn 0 give 1 + 0.1 = 1.1.
                double factor = 1d + composite.C * plan.ab * 0.5 + composite.ghn * plan.aC * 0.5;
                int direction = ResolveDirectionSign(composite, document.evaluation);
                // With no composite direction, only part of the gain is kept. If the composite
                // opposes the decision, the gain is turned into a cut with a floor of 0.7.
                // Example: a factor of 1.2 becomes 1 − 0.16 = 0.84, and 1.5 would give 0.6, which
                // is raised to 0.7.
                if (direction == 0) factor = 1d + (factor - 1d) * GenotypeSwingSizeCvLow;
                else if (direction != document.decision.direction) factor = System.Math.Max(0.7, 1d - (factor - 1d) * 0.8);

                // The directional boost, flip weight and pocket suppression multiply in after the
                // sign step, so their effect is not inverted.
                double boost = ResolveDirectionalBoost(plan, composite, document.decision.direction);
                factor *= boost;
                factor *= ResolveFlipWeight(composite, document.decision.direction);
                factor *= ResolveCompositePocketExecutionSuppression(composite);
                // A synthetic profile keeps half of the factor's distance from 1, whether that
                // distance is a gain or a cut.
                if (document.evaluation.isSyntheticProfile) factor = 1d + (factor - 1d) * 0.5;
                document.decision.score *= factor;
                // The note is edited in place through a ref alias, so the text is appended to the
                // document's own notes field.
                ref string note = ref document.notes;
                note += "[BP8-Adaptive×" + factor.ToString("F2");
            }

            /// <summary>
            /// Maps the composite event kind to +1, −1 or 0. Kinds B, c and d count as up, and b, C
            /// and D count as down.
            /// </summary>
            internal static int ResolveDirectionSign(global::Model.CompositeLvn composite, global::App.Planning.Session bar)
            {
                switch (composite.ghm)
                {
                    case global::Model.EventKind.B:
                    case global::Model.EventKind.c:
                    case global::Model.EventKind.d:
                        return 1;
                    case global::Model.EventKind.b:
                    case global::Model.EventKind.C:
                    case global::Model.EventKind.D:
                        return -1;
                    case global::Model.EventKind.a:
                        // For kind a, the sign comes from where the bar closed against
                        // composite.a. Example: close 101 against 100 gives +1, and an equal close
                        // gives 0.
                        return bar.close > composite.a ? 1 : bar.close < composite.a ? -1 : 0;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Gives a multiplier near 1 from composite pocket features on the trade's side. It
            /// returns 1 when the composite is inactive or the direction is zero.
            /// </summary>
            internal static double ResolveDirectionalBoost(global::App.Planning.PlanState plan, global::Model.CompositeLvn composite, int direction)
            {
                if (!composite.A || direction == 0) return 1d;
                // The distance limit never drops below 2 and the extent limit never drops below 4.
                // Example: plan.gym 3 gives 3 and 6.
                double maxDistance = System.Math.Max(2d, (double)plan.gym);
                double minExtent = System.Math.Max(4d, plan.gym * 2d);
                double boost = 1d;
                if (direction > 0)
                {
                    // For longs, kinds c or d with ghs set and G within range add a boost. Kind B
                    // with ghx and a long enough extent j adds 0.05. Kinds B or a with ghu set and
                    // h within range take one away.
                    if ((composite.ghm == global::Model.EventKind.c || composite.ghm == global::Model.EventKind.d) && composite.ghs && composite.G <= maxDistance)
                        boost += BocpdDualScaleBoost;
                    if (composite.ghm == global::Model.EventKind.B && composite.ghx && composite.j >= minExtent)
                        boost += 0.05;
                    if ((composite.ghm == global::Model.EventKind.B || composite.ghm == global::Model.EventKind.a) && composite.ghu && composite.h <= maxDistance)
                        boost -= BocpdDefaultHazardRateFast;
                }
                else
                {
                    // The short side mirrors the long side: C/D with ghu and h add, b with ghx and
                    // j adds 0.05, and b/a with ghs and G subtract.
                    if ((composite.ghm == global::Model.EventKind.C || composite.ghm == global::Model.EventKind.D) && composite.ghu && composite.h <= maxDistance)
                        boost += BocpdDualScaleBoost;
                    if (composite.ghm == global::Model.EventKind.b && composite.ghx && composite.j >= minExtent)
                        boost += 0.05;
                    if ((composite.ghm == global::Model.EventKind.b || composite.ghm == global::Model.EventKind.a) && composite.ghs && composite.G <= maxDistance)
                        boost -= BocpdDefaultHazardRateFast;
                }

                // Kind a with ghw set keeps only half of whatever net boost was built up.
                if (composite.ghw && composite.ghm == global::Model.EventKind.a) boost = 1d + (boost - 1d) * 0.5;
                // A blocked pocket caps the boost at 0.74 and lowers the final floor to 0.52.
                // Otherwise the result is held between AbsorptionCMaintainRatio and 1.12.
                if (IsCompositePocketExecutionBlocked(composite)) boost = System.Math.Min(boost, 0.74);
                return System.Math.Max(IsCompositePocketExecutionBlocked(composite) ? 0.52 : AbsorptionCMaintainRatio, System.Math.Min(1.12, boost));
            }

            /// <summary>
            /// Multiplies the decision score by a multi-timeframe multiplier. It does nothing
            /// unless the plan flag is set, the MTF decision is enabled and ready, the composite is
            /// active, and the score is positive and has a direction.
            /// </summary>
            internal static void ApplyPocketSizeAdjustment(global::App.Planning.PlanState plan, global::App.Planning.MtfDecision decision, ref global::App.Planning.Document document)
            {
                if (!plan.gye || !decision.enabled || !decision.isReady || !document.evaluation.compositeLvn.A || document.decision.direction == 0 || document.decision.score <= 0d)
                    return;
                global::Model.CompositeLvn composite = document.evaluation.compositeLvn;
                // The stage weight is 0, GenotypeSwingSizeCvLow, 0.6 or 1, and every stage-scaled
                // term below grows with it. At 0, only the constant parts remain.
                double stageWeight = ResolveStrengthWeight(composite.gho);
                bool usedFallback = document.evaluation.isSyntheticProfile;
                // The aligned thresholds fall from fast to slow (0.44, 0.38, 0.32). The opposed
                // thresholds are higher (0.52, 0.46, 0.36), so a frame can be neither aligned nor
                // opposed.
                bool fastAligned = IsAlignedMtfFrame(decision.context, composite.gid, composite.m, 0.44);
                bool midAligned = IsAlignedMtfFrame(decision.transition, composite.gie, composite.N, 0.38);
                bool slowAligned = IsAlignedMtfFrame(decision.execution, composite.gif, composite.n, 0.32);
                bool fastOpposed = IsOpposedMtfFrame(decision.context, composite.gid, composite.m, 0.52);
                bool midOpposed = IsOpposedMtfFrame(decision.transition, composite.gie, composite.N, 0.46);
                bool slowOpposed = IsOpposedMtfFrame(decision.execution, composite.gif, composite.n, 0.36);
                bool flipAligned = document.decision.direction != 0 && IsDirectionalFlip(composite, document.decision.direction);
                bool fullAlignment = fastAligned && midAligned && flipAligned;
                // This check tests the slow frame against the position direction rather than the
                // composite's own slow direction. The strength is held at least at
                // GenotypeSwingSizeCvLow and the threshold is 0.3.
                bool slowOpposedToPosition = document.decision.direction != 0 && IsOpposedMtfFrame(decision.execution, document.decision.direction, System.Math.Max(GenotypeSwingSizeCvLow, composite.n), 0.3);
                // The hierarchy case chosen here drives the bias, the ratio threshold, the slow
                // weight, and the gain, bonus, penalty and clamp range below.
                global::Model.CompositeHierarchyCase hierarchyCase = ResolveEventType(composite, composite.gho, fastAligned, midAligned, slowAligned, fastOpposed, midOpposed, slowOpposed);
                double ratioThreshold = ResolveRatioThreshold(usedFallback, composite.gho, hierarchyCase);
                double weightedSum = 0d, weightTotal = 0d;
                // The slow frame's weight defaults to 0.18. Under full alignment with slow opposed
                // to the position, it shrinks to 0.02–0.04, so a slow disagreement hardly dilutes
                // the fast and mid agreement.
                double slowWeight = 0.18;
                if (fullAlignment)
                {
                    slowWeight = slowOpposedToPosition ? 0.02 + 0.02 * (1d - stageWeight) : 0.1 + DomFlowTFloor * stageWeight;
                }
                else if (midAligned)
                {
                    slowWeight = 0.18 + 0.02 * stageWeight;
                }

                // Case B raises the slow weight. D and C raise it a little. F caps it at 0.1, and
                // f and G cap it at 0.12.
                if (hierarchyCase == global::Model.CompositeHierarchyCase.B) slowWeight += 0.03 + 0.03 * stageWeight;
                else if (hierarchyCase == global::Model.CompositeHierarchyCase.D || hierarchyCase == global::Model.CompositeHierarchyCase.C) slowWeight += 0.01 + 0.02 * stageWeight;
                else if (hierarchyCase == global::Model.CompositeHierarchyCase.F) slowWeight = System.Math.Min(slowWeight, 0.1);
                else if (hierarchyCase == global::Model.CompositeHierarchyCase.f || hierarchyCase == global::Model.CompositeHierarchyCase.G) slowWeight = System.Math.Min(slowWeight, 0.12);

                // The fast and mid frames use fixed weights of 0.48 and 0.34, and only the slow
                // weight changes. Frames that are inactive, lack a direction or have zero strength
                // add nothing.
                AccumulateMtfFrame(decision.context, composite.gid, composite.m, 0.48, ref weightedSum, ref weightTotal);
                AccumulateMtfFrame(decision.transition, composite.gie, composite.N, 0.34, ref weightedSum, ref weightTotal);
                AccumulateMtfFrame(decision.execution, composite.gif, composite.n, slowWeight, ref weightedSum, ref weightTotal);

                // If no frame contributed, the score is left as it is and no note is written.
                if (weightTotal <= 0d) return;
                // When frame and composite directions are ±1, this is a weighted vote between −1
                // and 1. Example: contributions of 0.4 agreeing, 0.2 opposing and 0.1 agreeing
                // give 0.3 / 0.7 ≈ 0.43.
                double alignment = weightedSum / weightTotal;
                double bias = ComputeSignalBias(fastAligned, midAligned, slowAligned, fastOpposed, midOpposed, slowOpposed, stageWeight, fullAlignment, slowOpposedToPosition, hierarchyCase, usedFallback);
                // These defaults apply when the case is not listed in the switch: the default
                // gain, no bonus or penalty, and a range of 0.72–1.24.
                double alignmentGain = BocpdDualScaleBoost + 0.1 * stageWeight;
                double bonus = 0d;
                double penalty = 0d;
                double floor = 0.72;
                double ceiling = 1.24;
                // Either volatility flag turns on ceiling shrinking and risk scaling further down.
                bool hasFastVolatility = decision.gmu;
                bool hasSessionVolatility = document.evaluation.hch;

                // Each case sets its own gain, bonus, penalty and clamp range. G's ceiling of 0.98
                // is below 1, and none of the later steps lifts it, so a G bar always ends with
                // its score cut.
                switch (hierarchyCase)
                {
                    case global::Model.CompositeHierarchyCase.a:
                        alignmentGain = BocpdDefaultHazardRateFast + BocpdDualScaleBoost * stageWeight;
                        penalty = 0.02 + 0.03 * stageWeight;
                        floor = 0.82;
                        ceiling = 1.06;
                        break;
                    case global::Model.CompositeHierarchyCase.B:
                        alignmentGain = DomFlowTFloor + 0.16 * stageWeight;
                        bonus = 0.05 + 0.09 * stageWeight;
                        floor = 0.88;
                        ceiling = usedFallback ? 1.18 : 1.32;
                        break;
                    case global::Model.CompositeHierarchyCase.b:
                        alignmentGain = BocpdDualScaleBoost + 0.1 * stageWeight;
                        bonus = 0.01 + 0.02 * stageWeight;
                        penalty = BocpdDualScaleBoost + 0.09 * stageWeight;
                        floor = 0.80;
                        // Case b and the fallback form of case E both take their ceiling from
                        // PullbackB_VolumeRatio.
                        ceiling = PullbackB_VolumeRatio;
                        break;
                    case global::Model.CompositeHierarchyCase.C:
                        alignmentGain = 0.05 + 0.1 * stageWeight;
                        bonus = 0.02 + BocpdDefaultHazardRateFast * stageWeight;
                        penalty = midOpposed ? 0.03 + 0.05 * stageWeight : 0.01 + 0.02 * stageWeight;
                        floor = 0.8;
                        ceiling = 1.16;
                        break;
                    case global::Model.CompositeHierarchyCase.c:
                        alignmentGain = 0.05 + 0.1 * stageWeight;
                        bonus = 0.03 + BocpdDefaultHazardRateFast * stageWeight;
                        penalty = midOpposed || slowOpposed ? 0.02 + 0.03 * stageWeight : 0d;
                        floor = 0.82;
                        ceiling = 1.18;
                        break;
                    case global::Model.CompositeHierarchyCase.D:
                        alignmentGain = 0.05 + DomFlowTFloor * stageWeight;
                        bonus = 0.01 + 0.03 * stageWeight;
                        penalty = fastOpposed ? 0.05 + 0.07 * stageWeight : 0.02 + 0.03 * stageWeight;
                        floor = 0.78;
                        ceiling = 1.12;
                        break;
                    case global::Model.CompositeHierarchyCase.d:
                        alignmentGain = BocpdDefaultHazardRateFast + DomFlowTFloor * stageWeight;
                        penalty = 0.05 + BocpdDualScaleBoost * stageWeight;
                        floor = 0.76;
                        ceiling = 1.08;
                        break;
                    case global::Model.CompositeHierarchyCase.E:
                        alignmentGain = BocpdDualScaleBoost + 0.12 * stageWeight;
                        bonus = 0.03 + 0.05 * stageWeight;
                        penalty = slowOpposed ? 0.03 + 0.05 * stageWeight : 0.01 + 0.02 * stageWeight;
                        floor = 0.82;
                        ceiling = usedFallback ? PullbackB_VolumeRatio : 1.2;
                        break;
                    case global::Model.CompositeHierarchyCase.e:
                        alignmentGain = BocpdDualScaleBoost + 0.11 * stageWeight;
                        bonus = BocpdDefaultHazardRateFast + BocpdDualScaleBoost * stageWeight;
                        penalty = fastOpposed || midOpposed ? BocpdDefaultHazardRateFast + 0.05 * stageWeight : 0.01 + 0.02 * stageWeight;
                        floor = 0.84;
                        ceiling = usedFallback ? 1.12 : 1.22;
                        break;
                    case global::Model.CompositeHierarchyCase.F:
                        alignmentGain = BocpdDefaultHazardRateFast + BocpdDualScaleBoost * stageWeight;
                        penalty = DomFlowTFloor + 0.1 * stageWeight;
                        floor = 0.72;
                        ceiling = 1.02;
                        break;
                    case global::Model.CompositeHierarchyCase.f:
                        alignmentGain = 0.03 + BocpdDualScaleBoost * stageWeight;
                        penalty = BocpdDualScaleBoost + DomFlowTFloor * stageWeight;
                        floor = 0.72;
                        ceiling = 1.04;
                        break;
                    case global::Model.CompositeHierarchyCase.G:
                        alignmentGain = 0.02 + BocpdDefaultHazardRateFast * stageWeight;
                        penalty = 0.12 + 0.14 * stageWeight;
                        floor = 0.60;
                        ceiling = 0.98;
                        break;
                }

                // Example: alignment 0.43 with gain 0.2, bias 0.1, bonus 0.05 and penalty 0.02
                // gives 1 + 0.086 + 0.1 + 0.05 − 0.02 = 1.216.
                double multiplier = 1d + alignment * alignmentGain + bias + bonus - penalty;
                // Full alignment with slow opposed to the position keeps the multiplier near
                // neutral, at 0.98 or more, so the slow disagreement cannot cut deeply. Case G is
                // left out of this.
                if (fullAlignment && slowOpposedToPosition && hierarchyCase != global::Model.CompositeHierarchyCase.G)
                    multiplier = System.Math.Max(multiplier, 0.98 + 0.03 * stageWeight);
                // Fast and mid opposition caps the multiplier at 0.82 − 0.12 × stageWeight (0.70
                // at stage b). Fast opposition alone caps it at 0.88 − 0.1 × stageWeight, except
                // in case B.
                if (fastOpposed && midOpposed) multiplier = System.Math.Min(multiplier, 0.82 - 0.12 * stageWeight);
                else if (fastOpposed && hierarchyCase != global::Model.CompositeHierarchyCase.B) multiplier = System.Math.Min(multiplier, 0.88 - 0.1 * stageWeight);

                // The risk scale is computed for every bar, but it only changes the multiplier,
                // and only appears in the note, when a volatility flag is set.
                double riskScale = ComputeRiskScale(plan, document.evaluation, decision, hierarchyCase, stageWeight, usedFallback);
                if (hasFastVolatility || hasSessionVolatility)
                {
                    if (hasFastVolatility)
                    {
                        // The ceiling moves toward the case's target ratio by plan.w for fast
                        // volatility and by plan.aq for session volatility. Math.Min stops either
                        // step from raising the ceiling.
                        ceiling = System.Math.Min(ceiling, ShrinkToward(ceiling, GetTargetRatio(hierarchyCase, usedFallback, true), plan.w));
                    }

                    if (hasSessionVolatility)
                    {
                        ceiling = System.Math.Min(ceiling, ShrinkToward(ceiling, GetTargetRatio(hierarchyCase, usedFallback, false), plan.aq));
                    }

                    // Risk scaling stretches or shrinks the distance from 1 before the clamp.
                    // Example: 1.2 with a scale of 0.5 becomes 1.1.
                    multiplier = 1d + (multiplier - 1d) * riskScale;
                }

                // The floor is applied last, so if volatility shrinks the ceiling below the floor,
                // the floor wins.
                multiplier = System.Math.Max(floor, System.Math.Min(ceiling, multiplier));
                if (usedFallback)
                {
                    // On a synthetic profile, only the ratio-threshold share of the distance from
                    // 1 is kept. Cases G, f, E, F, D and d are then capped at 0.94 or 1.02 so they
                    // cannot boost much.
                    multiplier = 1d + (multiplier - 1d) * ratioThreshold;
                    if (hierarchyCase == global::Model.CompositeHierarchyCase.G) multiplier = System.Math.Min(multiplier, 0.94);
                    else if (hierarchyCase == global::Model.CompositeHierarchyCase.f || hierarchyCase == global::Model.CompositeHierarchyCase.E || hierarchyCase == global::Model.CompositeHierarchyCase.F || hierarchyCase == global::Model.CompositeHierarchyCase.D || hierarchyCase == global::Model.CompositeHierarchyCase.d) multiplier = System.Math.Min(multiplier, 1.02);
                }

                document.decision.score *= multiplier;
                ref string note = ref document.notes;
                // The note records the multiplier, the stage weight (labelled align) and the case.
                // The risk scale is added only when a volatility flag was set.
                note += "[MTF×" + multiplier.ToString("F2") + " align=" + stageWeight.ToString("F2") + " regime=" + hierarchyCase.ToString() + (hasFastVolatility || hasSessionVolatility ? " vol=" + riskScale.ToString("F2") : string.Empty);
            }

            /// <summary>
            /// Adds one frame's signed vote to the running sums. A frame is skipped when the
            /// composite direction is zero, the strength is not positive, frame.gla is false, or
            /// the frame has no direction.
            /// </summary>
            internal static void AccumulateMtfFrame(global::App.Planning.MtfFrameState frame, int direction, double strength, double weight, ref double weightedSum, ref double weightTotal)
            {
                if (direction == 0 || strength <= 0d || !frame.gla) return;

                int frameDirection = ResolveMtfFrameDirection(frame);
                if (frameDirection == 0) return;

                double confidence = ResolveMtfFrameConfidence(frame);
                // A negative weight is treated as 0 and the strength is clamped to the range 0 to
                // 1, so a contribution is never negative. A zero contribution is skipped, so
                // weightTotal only grows on real votes.
                double contribution = System.Math.Max(0d, weight) * confidence * Clamp01(strength);
                if (contribution <= 0d) return;

                // The direction product makes the vote positive when the frame agrees with the
                // composite direction and negative when it opposes it, while the total always
                // grows by the unsigned amount.
                weightedSum += contribution * (frameDirection * direction);
                weightTotal += contribution;
            }

            /// <summary>
            /// Stage b returns the full weight of 1 and stage B returns 0.6. Stage a returns
            /// GenotypeSwingSizeCvLow, and any other stage returns 0, which removes all
            /// stage-scaled terms.
            /// </summary>
            internal static double ResolveStrengthWeight(global::Model.CompositeStage stage)
            {
                switch (stage)
                {
                    case global::Model.CompositeStage.a:
                        return GenotypeSwingSizeCvLow;
                    case global::Model.CompositeStage.B:
                        return 0.6;
                    case global::Model.CompositeStage.b:
                        return 1d;
                    default:
                        return 0d;
                }
            }
        }

        private sealed partial class IDomFormatter
        {
            private sealed partial class BarStateReader
            {
                /// <summary>
                /// Derives range-relative shape metrics for one bar and flags whether its high or
                /// low broke the given references.
                /// </summary>
                public global::App.Planning.Balance BuildBandMetrics2(global::App.Planning.Session bar, global::App.Planning.PlanState plan, double upperReference, double lowerReference)
                {
                    global::App.Planning.Balance metrics = default;
                    double minRange = context.ThresholdProvider();
                    // The range has a floor so the divisions below never divide by zero. It uses
                    // the context threshold when that is positive and AbQuoteEqualityEpsilon
                    // otherwise.
                    metrics.A = Math.Max(bar.high - bar.low, minRange > 0d ? minRange : AbQuoteEqualityEpsilon);
                    double body = Math.Abs(bar.close - bar.open);
                    // Example: high 105, low 100, open 101 and close 104 give range 5, body 60%, B value
                    // 0.8, upper wick 20% and lower wick 20%.
                    metrics.a = body / metrics.A * 100d;
                    metrics.B = Clamp01((bar.close - bar.low) / metrics.A);
                    double upperWick = Math.Max(bar.high - Math.Max(bar.open, bar.close), 0d);
                    double lowerWick = Math.Max(Math.Min(bar.open, bar.close) - bar.low, 0d);
                    metrics.b = upperWick / metrics.A * 100d;
                    metrics.C = lowerWick / metrics.A * 100d;
                    // Both break flags use strict comparisons, so a high equal to upperReference
                    // does not count as a break.
                    metrics.hbo = bar.high > upperReference;
                    metrics.hbp = bar.low < lowerReference;
                    // Each side's band value is the larger of its c and D fields.
                    metrics.c = Math.Max(bar.upperBand.c, bar.upperBand.D);
                    metrics.D = Math.Max(bar.lowerBand.c, bar.lowerBand.D);
                    return metrics;
                }

                /// <summary>
                /// Fills a session record for one absolute bar index. It returns false when the
                /// mapped provider index is outside the provider's bars, and in that case only the
                /// indices are set on the out value.
                /// </summary>
                public bool TryBuildBinSnapshot(int barIndex, global::App.Planning.PlanState plan, out global::App.Planning.Session bar)
                {
                    bar = new() { absoluteIndex = barIndex };
                    bar.providerIndex = context.IndexMapper(barIndex);
                    if (bar.providerIndex < 0 || bar.providerIndex >= context.CountProvider())
                        return false;
                    bar.time = context.TimeProvider(bar.providerIndex);
                    // Every OHLCV value goes through Safe before use, so the band and bin builders
                    // work on values that Safe has already checked.
                    bar.open = Safe(context.OpenProvider(bar.providerIndex));
                    bar.high = Safe(context.HighProvider(bar.providerIndex));
                    bar.low = Safe(context.LowProvider(bar.providerIndex));
                    bar.close = Safe(context.CloseProvider(bar.providerIndex));
                    bar.volume = Safe(context.VolumeProvider(bar.providerIndex));
                    // After this swap high is never below low, which the band metrics rely on for a
                    // non-negative range.
                    if (bar.high < bar.low)
                    {
                        double swap = bar.high;
                        bar.high = bar.low;
                        bar.low = swap;
                    }

                    // The calculator can itself report a synthetic profile through the out flag,
                    // even when it returns bins.
                    global::Model.ExecutionBatch batch = context.Calculator(plan, bar.providerIndex, bar.low, bar.high, bar.open, bar.close, bar.volume, out bar.isSyntheticProfile);
                    bool hasBins = batch != null && batch.gio != null && batch.gio.Count > 0;
                    // Without bins, the bar is rebuilt from the updater and resolver and marked as
                    // fallback. That isSyntheticProfile flag later damps the size multipliers.
                    if (!hasBins)
                    {
                        context.Updater(plan, bar.low, bar.high, bar.open, bar.close, bar.volume, out bar.upperBand, out bar.hbw, out bar.lowerBand, out bar.hby);
                        batch = context.Resolver(plan, bar.low, bar.high, bar.open, bar.close, bar.volume);
                        bar.isSyntheticProfile = true;
                    }
                    else
                    {
                        // With real bins, the upper, middle and lower band metrics and the
                        // extended features all come from the price-bin profile.
                        BuildBandMetricsFromPriceBinProfile(batch, bar.low, bar.high, bar.close, out bar.upperBand, out bar.hbw, out bar.lowerBand, out bar.hby, out bar.bandFeatures);
                    }

                    // Extended band features are built from the batch when the earlier step left
                    // them inactive. This covers the fallback path.
                    if (!bar.bandFeatures.A)
                        bar.bandFeatures = BuildExtendedBandFeatureSetFromPriceBinProfile(batch, bar.low, bar.high, bar.close);
                    // The three band biases use the same plan setting, gwh, so they are on one
                    // scale.
                    bar.hca = ToBias(bar.upperBand.C, plan.gwh);
                    bar.hcb = ToBias(bar.hbw.C, plan.gwh);
                    bar.hcc = ToBias(bar.lowerBand.C, plan.gwh);
                    bar.priceBinFeatures = BuildPriceBinFeatureProfile(batch, bar.low, bar.high, bar.open, bar.close);
                    // The composite is evaluated only after all bar fields are filled, because it
                    // receives the whole bar. The clock summary for the bar time then fills hcf,
                    // hcg and hch.
                    bar.compositeLvn = context.Clock.Evaluate(bar, plan);
                    bar.hcf = context.Clock.BuildSummary(bar.time, out int recentCount, out bool hasRecent);
                    bar.hcg = recentCount;
                    bar.hch = hasRecent;
                    return true;
                }
            }

            /// <summary>
            /// Builds the indicator snapshot for an evaluated document. It also keeps two
            /// diagnostic counters that grow with each snapshot for the life of the builder, and
            /// nothing here resets them.
            /// </summary>
            private sealed class ClosedBarSnapshotBuilder
            {
                private readonly ContextBundle state;
                private int _diagLvnFastZeroCount, _diagLvnFastZeroSlowNonZeroCount;

                public ClosedBarSnapshotBuilder(ContextBundle bundle)
                {
                    state = bundle ?? throw new ArgumentNullException(nameof(bundle));
                }

                /// <summary>
                /// Core fields are written first, then threshold, bar, composite and recent-memory
                /// metadata. The Settings5 step runs last, after all metadata are written.
                /// </summary>
                public global::App.Planning.IndicatorState BuildClosedBarSnapshot(global::App.Planning.Document document, global::App.Planning.PlanState plan, bool isLivePreview)
                {
                    global::App.Planning.IndicatorState snapshot = BuildClosedBarSnapshotCore(document, plan);
                    ApplyClosedBarSnapshotThresholdMetadata(snapshot, plan);
                    ApplyBarMetadata(snapshot, document);
                    ApplyCompositeMetadata(snapshot, document);
                    ApplyClosedBarSnapshotRecentMemoryMetadata(snapshot, document, plan, isLivePreview);
                    state.Settings5.ApplyToState(snapshot, plan);
                    return snapshot;
                }

                /// <summary>
                /// Copies execution pocket fields into the snapshot and formats the decision
                /// direction through FormatFailureDirectionBias.
                /// </summary>
                public void ApplyBarMetadata(global::App.Planning.IndicatorState snapshot, global::App.Planning.Document document)
                {
                    snapshot.aw = document.execution.A.A;
                    snapshot.aX = document.execution.A.a;
                    snapshot.ax = document.execution.A.B;
                    snapshot.grb = document.execution.A.gjm;
                    snapshot.grc = document.execution.A.gjn;
                    snapshot.grd = document.execution.hda.gjo;
                    snapshot.gre = document.execution.hdb.gjq;
                    snapshot.grf = FormatFailureDirectionBias(document.decision.direction);
                    snapshot.grg = document.evaluation.isSyntheticProfile;
                    snapshot.Ba = document.execution.hda.A;
                    snapshot.BB = document.execution.hda.a;
                    snapshot.Bb = document.execution.hda.B;
                    snapshot.BC = document.execution.hdb.A;
                    snapshot.Bc = document.execution.hdb.a;
                    snapshot.BD = document.execution.hdb.B;
                    snapshot.Bd = document.execution.hdb.b;
                    snapshot.BE = document.execution.hdb.C;
                    snapshot.Be = document.execution.hdb.c;
                    snapshot.BF = document.execution.hdb.D;
                }

                /// <summary>
                /// Copies composite LVN fields, clock summaries and chart level-state statistics
                /// into the snapshot. The fast, slow and anchor states may be null, and each
                /// statistic falls back to 0 or −1 when they are.
                /// </summary>
                public void ApplyCompositeMetadata(global::App.Planning.IndicatorState snapshot, global::App.Planning.Document document)
                {
                    global::Model.CompositeLvn composite = document.evaluation.compositeLvn;
                    snapshot.guf = BuildFailureDirectionLabel();
                    snapshot.gug = composite.gik;
                    snapshot.Bn = composite.a;
                    snapshot.BO = composite.B;
                    snapshot.Bo = composite.b;
                    snapshot.BP = composite.ghg;
                    snapshot.guh = composite.ghh.ToString();
                    snapshot.gui = composite.ghm.ToString();
                    snapshot.Bp = composite.C;
                    snapshot.BQ = composite.ghn;
                    snapshot.Bq = composite.D;
                    snapshot.BR = composite.d;
                    snapshot.Br = composite.E;
                    // guj is set only when the event kind is neither its default value nor kind a.
                    snapshot.guj = composite.ghm != default(global::Model.EventKind) && composite.ghm != global::Model.EventKind.a;
                    snapshot.guk = composite.gii;
                    snapshot.BS = composite.F;
                    snapshot.Bs = composite.f;
                    snapshot.BT = composite.G;
                    snapshot.Bt = composite.g;
                    snapshot.BU = composite.H;
                    snapshot.Bu = composite.h;
                    snapshot.gul = composite.ghw;
                    snapshot.BV = composite.I;
                    snapshot.Bv = composite.i;
                    snapshot.gum = composite.ghx;
                    snapshot.BW = composite.j;
                    snapshot.gvo = composite.gij;
                    snapshot.gvp = composite.gia;
                    snapshot.gvq = composite.ghz.ToString();
                    snapshot.Bz = composite.k;
                    snapshot.bA = composite.L;
                    snapshot.ba = composite.l;
                    snapshot.bB = composite.M;
                    snapshot.gvr = composite.gic;
                    snapshot.gvs = composite.ghq;
                    snapshot.gvt = BuildCompositeLvnDiagnosticSummary(composite);
                    snapshot.gvu = BuildCompositeLvnMapSummary(composite);
                    snapshot.gvv = BuildCompositeLvnCompactSummary(composite);
                    // The clock summary's out values become gwb and gwc, so those two fields
                    // describe the same summary as gvx.
                    snapshot.gvx = state.Clock.BuildSummary(document.evaluation.time, out int recentCount, out bool hasRecent);
                    snapshot.gvy = state.Chart.hlx;
                    snapshot.gvz = state.Chart.c;
                    snapshot.gwa = state.Chart.D;
                    snapshot.gwb = recentCount;
                    snapshot.gwc = hasRecent;
                    snapshot.gvw = state.Clock.BuildText(composite, document.evaluation.time);
                    snapshot.gwd = composite.gig;
                    snapshot.gwe = composite.gho.ToString();
                    snapshot.gwf = composite.ghp;
                    snapshot.bb = composite.e;
                    snapshot.gwg = composite.ghr;
                    snapshot.bC = composite.O;

                    // fast, slow and anchor are read from the chart state's hlp, a and B members.
                    global::Model.PositionState fast = state.Chart.hlp;
                    global::Model.PositionState slow = state.Chart.a;
                    global::Model.PositionState anchor = state.Chart.B;

                    int fastCount = fast != null && fast.ggc != null ? fast.ggc.Count : 0;
                    int slowCount = slow != null && slow.ggc != null ? slow.ggc.Count : 0;
                    int anchorCount = anchor != null && anchor.ggc != null ? anchor.ggc.Count : 0;
                    double overlapRatio = 0d;
                    // Gives the share of fast ggc entries whose price B lies within 0.05 of some
                    // slow entry. Each fast entry counts once because of the break. Example: 3 of
                    // 4 fast entries matched gives 0.75.
                    if (fastCount > 0 && slowCount > 0)
                    {
                        int matched = 0;
                        for (int i = 0; i < fast.ggc.Count; i++)
                        {
                            double price = fast.ggc[i].B;
                            for (int j = 0; j < slow.ggc.Count; j++)
                            {
                                if (Math.Abs(slow.ggc[j].B - price) <= 0.05)
                                {
                                    matched++;
                                    break;
                                }
                            }
                        }

                        overlapRatio = matched / (double)fastCount;
                    }

                    snapshot.gun = fastCount;
                    snapshot.guo = slowCount;
                    snapshot.gup = anchorCount;
                    snapshot.Bw = overlapRatio;
                    // The empty flags are worked out per snapshot, while the two counters add them
                    // up across every snapshot this builder has made.
                    bool fastEmpty = fastCount == 0;
                    bool anchorEmpty = anchorCount == 0;
                    bool fastEmptySlowFilled = fastEmpty && slowCount > 0;
                    if (fastEmpty) _diagLvnFastZeroCount++;
                    if (fastEmptySlowFilled) _diagLvnFastZeroSlowNonZeroCount++;
                    snapshot.guy = fastEmpty;
                    snapshot.guz = anchorEmpty;
                    snapshot.gva = fastEmptySlowFilled;
                    // When the fast state is empty, gvb reports the slow count in its place.
                    snapshot.gvb = fastEmpty ? slowCount : fastCount;
                    snapshot.gvc = _diagLvnFastZeroCount;

                    // The means of the b, C and c fields are taken over the fast ggc entries, and
                    // stay 0 when there are none.
                    double firstMean = 0d;
                    double secondMean = 0d;
                    double thirdMean = 0d;
                    if (fast != null && fast.ggc != null && fast.ggc.Count > 0)
                    {
                        double firstSum = 0d, secondSum = 0d, thirdSum = 0d;
                        for (int i = 0; i < fast.ggc.Count; i++)
                        {
                            firstSum += fast.ggc[i].b;
                            secondSum += fast.ggc[i].C;
                            thirdSum += fast.ggc[i].c;
                        }

                        double count = fast.ggc.Count;
                        firstMean = firstSum / count;
                        secondMean = secondSum / count;
                        thirdMean = thirdSum / count;
                    }

                    snapshot.BX = firstMean;
                    snapshot.Bx = secondMean;
                    snapshot.BY = thirdMean;

                    // The top level is taken as the first ggd entry. When there is none, By and
                    // gux are not written and keep whatever the snapshot already held.
                    global::Model.LvnLevel topLevel = default;
                    bool hasTopLevel = false;
                    if (fast != null && fast.ggd != null && fast.ggd.Count > 0)
                    {
                        topLevel = fast.ggd[0];
                        hasTopLevel = true;
                    }

                    if (hasTopLevel)
                    {
                        snapshot.By = topLevel.ghf.A();
                        snapshot.gux = topLevel.ghf.geo;
                    }

                    // Levels are matched with a tighter tolerance (0.02) than entries (0.05).
                    // matchedLevels counts fast levels that have a slow level nearby, not matched
                    // pairs.
                    int fastLevelCount = fast != null && fast.ggd != null ? fast.ggd.Count : 0;
                    int slowLevelCount = slow != null && slow.ggd != null ? slow.ggd.Count : 0;
                    int anchorLevelCount = anchor != null && anchor.ggd != null ? anchor.ggd.Count : 0;
                    int matchedLevels = 0;
                    if (fastLevelCount > 0 && slowLevelCount > 0)
                    {
                        for (int i = 0; i < fast.ggd.Count; i++)
                        {
                            double price = fast.ggd[i].B;
                            for (int j = 0; j < slow.ggd.Count; j++)
                            {
                                if (Math.Abs(slow.ggd[j].B - price) <= 0.02)
                                {
                                    matchedLevels++;
                                    break;
                                }
                            }
                        }
                    }

                    // The density is the number of levels per fast entry. Example: 3 levels over 6
                    // entries gives 0.5, and no entries gives 0.
                    double levelDensity = 0d;
                    if (fastCount > 0)
                        levelDensity = fastLevelCount / (double)fastCount;

                    snapshot.gvd = fastLevelCount;
                    snapshot.gve = slowLevelCount;
                    snapshot.gvf = anchorLevelCount;
                    snapshot.gvg = matchedLevels;
                    snapshot.BZ = levelDensity;

                    // The slow-state scalars read as 0 when the slow state is null.
                    snapshot.gvh = slow != null ? slow.gge : 0;
                    snapshot.gvi = slow != null ? slow.ggf : 0;
                    snapshot.gvj = slow != null ? slow.b : 0;
                    snapshot.gvk = slow != null ? slow.C : 0;
                    // −1 marks a null state, so it can be told apart from a state whose ggb list
                    // is empty (0).
                    snapshot.gvl = fast == null ? -1 : (fast.ggb != null ? fast.ggb.Count : 0);
                    snapshot.gvm = slow == null ? -1 : (slow.ggb != null ? slow.ggb.Count : 0);
                    snapshot.gvn = anchor == null ? -1 : (anchor.ggb != null ? anchor.ggb.Count : 0);
                }

                /// <summary>
                /// Joins the ggr text of each non-null state with " | " in fast, slow, anchor
                /// order. It returns "composite=n/a" only when all three are null.
                /// </summary>
                public string BuildFailureDirectionLabel()
                {
                    if (state.Chart.hlp == null && state.Chart.a == null && state.Chart.B == null) return "composite=n/a";
                    var parts = new List<string>();
                    if (state.Chart.hlp != null) parts.Add(state.Chart.hlp.ggr);
                    if (state.Chart.a != null) parts.Add(state.Chart.a.ggr);
                    if (state.Chart.B != null) parts.Add(state.Chart.B.ggr);
                    return string.Join(" | ", parts.ToArray());
                }

                /// <summary>
                /// Takes the decision's scores and sets gkh from the dominant side, the regime
                /// state and the transition gate. The caller uses the result as the next transform.
                /// </summary>
                public global::App.Planning.Transform ResolveDirectionalRegime(global::App.Planning.Document document)
                {
                    global::App.Planning.Transform regime = document.decision.scores;
                    regime.gkh = ResolveNextCommittedDirectionalRegime(document.decision.priceOnlyDominantSide, document.decision.regimeState, document.quality.TransitionGate.gka);
                    return regime;
                }
            }

            /// <summary>
            /// Holds the collaborators and callbacks the runner uses for each bar. Every
            /// constructor argument is required, and a null one throws ArgumentNullException.
            /// </summary>
            private sealed class PipelineDependencies
            {
                public readonly global::Trading.OrderMarker Options;
                public readonly global::Trading.StrategyContext Repository;
                public readonly BarCache Cache;
                public readonly Action<int> BarCallback;
                public readonly Func<int, DateTime> BarTimeProvider;
                public readonly Func<double> ThresholdProvider;
                public readonly Func<double> ScaleProvider;

                public PipelineDependencies(
                    global::Trading.OrderMarker options,
                    global::Trading.StrategyContext repository,
                    BarCache cache,
                    Action<int> barCallback,
                    Func<int, DateTime> barTimeProvider,
                    Func<double> thresholdProvider,
                    Func<double> scaleProvider)
                {
                    Options = options ?? throw new ArgumentNullException(nameof(options));
                    Repository = repository ?? throw new ArgumentNullException(nameof(repository));
                    Cache = cache ?? throw new ArgumentNullException(nameof(cache));
                    BarCallback = barCallback ?? throw new ArgumentNullException(nameof(barCallback));
                    BarTimeProvider = barTimeProvider ?? throw new ArgumentNullException(nameof(barTimeProvider));
                    ThresholdProvider = thresholdProvider ?? throw new ArgumentNullException(nameof(thresholdProvider));
                    ScaleProvider = scaleProvider ?? throw new ArgumentNullException(nameof(scaleProvider));
                }
            }

            /// <summary>
            /// Drives the per-bar evaluation. RunBar uses the cache's prepared-bar path and records
            /// the result, while EvaluateBar uses the evaluation-state builder and only returns the
            /// result.
            /// </summary>
            private sealed class PipelineRunner
            {
                private readonly PipelineDependencies dependencies;
                private readonly BarStateReader snapshotBuilder;
                private readonly EvaluationStateBuilder stateBuilder;
                private readonly BarEvaluator recorder;

                public PipelineRunner(PipelineDependencies pipelineDependencies, BarStateReader reader, EvaluationStateBuilder builder, BarEvaluator evaluator)
                {
                    dependencies = pipelineDependencies ?? throw new ArgumentNullException(nameof(pipelineDependencies));
                    snapshotBuilder = reader ?? throw new ArgumentNullException(nameof(reader));
                    stateBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
                    recorder = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
                }

                /// <summary>
                /// Processes one bar from start to finish. The bar callback runs first, before the
                /// plan, transform and bar time are read.
                /// </summary>
                public void RunBar(int barIndex)
                {
                    dependencies.BarCallback(barIndex);
                    global::App.Planning.PlanState plan = dependencies.Options.Kind;
                    global::App.Planning.Transform transform = dependencies.Repository.Settings;
                    DateTime barTime = dependencies.BarTimeProvider(barIndex);
                    // The cache frames are refreshed for this bar's time before the MTF decision
                    // is built from the cache.
                    dependencies.Cache.RefreshFrames(barTime, plan);
                    global::App.Planning.MtfDecision decision = dependencies.Cache.BuildMtfState(barTime, plan);
                    // A bar that cannot be read is not recorded. The closed bar takes the frames'
                    // prepared-bar path, which builds its microstructure context before evaluating.
                    if (!snapshotBuilder.TryReadBar(barIndex, plan, out global::App.Planning.PlanRecord record)) return;
                    // The prepared path always runs with live preview off.
                    dependencies.Cache.EvaluatePrepared(record, plan, transform, recorder.CreateSnapshot(), decision, false, out global::App.Planning.IndicatorState snapshot, out global::App.Planning.Transform nextTransform);
                    // A null snapshot means no result, so nothing is recorded for that bar.
                    if (snapshot == null) return;
                    recorder.RecordSignal(barIndex, snapshot, nextTransform, plan);
                }

                /// <summary>
                /// Gives back the incoming transform and a null snapshot when the bar cannot be
                /// read, so the caller can go on with its transform unchanged.
                /// </summary>
                public void EvaluateBar(int barIndex, global::App.Planning.PlanState plan, global::App.Planning.Transform transform, global::App.Planning.MtfDecision decision, bool isLivePreview, out global::App.Planning.IndicatorState snapshot, out global::App.Planning.Transform nextTransform)
                {
                    snapshot = null;
                    nextTransform = transform;
                    if (!snapshotBuilder.TryReadBar(barIndex, plan, out global::App.Planning.PlanRecord record)) return;
                    // In live preview, the composite is downgraded in place on the record before
                    // evaluation, using the current threshold and scale from the providers.
                    if (isLivePreview) DowngradeLivePreviewCompositeLvn(ref record.evaluation.compositeLvn, dependencies.ThresholdProvider(), dependencies.ScaleProvider());
                    stateBuilder.EvaluateClosedBar(record, plan, transform, recorder.CreateSnapshot(), decision, isLivePreview, out snapshot, out nextTransform);
                }
            }

            /// <summary>
            /// Runs the evaluation stages on a fresh document and turns the outcome into a snapshot
            /// and the next transform.
            /// </summary>
            private sealed class EvaluationStateBuilder
            {
                private readonly EvaluationStages stages;
                private readonly ClosedBarSnapshotBuilder resultBuilder;

                public EvaluationStateBuilder(EvaluationStages evaluationStages, ClosedBarSnapshotBuilder builder)
                {
                    stages = evaluationStages ?? throw new ArgumentNullException(nameof(evaluationStages));
                    resultBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
                }

                public void EvaluateClosedBar(global::App.Planning.PlanRecord record, global::App.Planning.PlanState plan, global::App.Planning.Transform transform, global::App.Planning.IndicatorInputs inputs, global::App.Planning.MtfDecision decision, bool isLivePreview, out global::App.Planning.IndicatorState snapshot, out global::App.Planning.Transform nextTransform)
                {
                    snapshot = null;
                    nextTransform = transform;
                    // The document starts from the bar index and the incoming transform. The
                    // record's evaluation and micro context then replace its fields before any
                    // stage runs.
                    global::App.Planning.Document document = CreateClosedBarEvaluationState(record.evaluation.absoluteIndex, transform);
                    document.evaluation = record.evaluation;
                    document.quality.MicroContext = record.microContext;
                    // Every stage takes the document by ref, so each one works on the changes made
                    // by the one before: impulses are seeded, then decayed, then run through the
                    // closed-bar pipeline.
                    stages.SeedImpulses(plan, record, ref document);
                    stages.ApplyDecay(plan, transform, ref document);
                    stages.RunClosedBarPipeline(plan, inputs, decision, ref document);
                    // The snapshot and the next transform are both read from the finished
                    // document, so they describe the same evaluation.
                    snapshot = resultBuilder.BuildClosedBarSnapshot(document, plan, isLivePreview);
                    nextTransform = resultBuilder.ResolveDirectionalRegime(document);
                }
            }
        }
    }
}
