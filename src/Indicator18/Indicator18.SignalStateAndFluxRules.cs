// ===================== using =====================

using System;
using System.Collections.Generic;
using App.Planning;
using Model;
using TradingPlatform.BusinessLayer;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, global::TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private static partial class CompositeLvnScorer
        {
            /// <summary>
            /// Starts from 1, subtracts a penalty for each stress flag that is set, then clamps to
            /// [0.34, 0.96]. Session penalties scale with plan.aq and MTF penalties with plan.w,
            /// both clamped to [0,1]. Reversal hierarchies (D through f) take larger penalties.
            /// Example: session.hcg 4 and plan.aq 0.5 take off min(0.18, 0.12) × 0.5 = 0.06. Adding
            /// session.hch for a non-reversal case takes off 0.16 × 0.5 = 0.08, leaving 0.86. With
            /// no penalties the result is 0.96, not 1.
            /// </summary>
            internal static double ComputeRiskScale(PlanState plan, global::App.Planning.Session session, MtfDecision mtf, CompositeHierarchyCase hierarchy, double targetRatio, bool isLate)
            {
                bool reversal = IsReversalType(hierarchy);
                double planWeight = Indicator18.Clamp01(plan.w);
                double sessionStress = Indicator18.Clamp01(plan.aq);
                double scale = 1d;
                if (session.hcg > 0)
                    scale -= Math.Min(0.18, session.hcg * 0.03) * sessionStress;
                if (session.hch)
                    scale -= (reversal ? 0.22 : 0.16) * sessionStress;
                if (mtf.gmu)
                    scale -= (reversal ? 0.2 : 0.14) * planWeight;
                if (mtf.c > 0)
                    scale -= Math.Min(0.1, Indicator18.BocpdDefaultHazardRateFast + mtf.c * 0.02) * planWeight;
                if (isLate)
                    scale -= 0.05;
                // The B bonus only shows when penalties have pulled scale below 0.96, because the
                // clamp cuts anything above that back to 0.96.
                if (hierarchy == CompositeHierarchyCase.B && !isLate && targetRatio >= 1d)
                    scale += 0.05;
                return Math.Max(0.34, Math.Min(0.96, scale));
            }

            /// <summary>
            /// Returns a fixed ratio chosen by hierarchy and two flags. For B, tight wins over
            /// extended, so tight and extended together still gives 1.06. The lowercase and
            /// uppercase C cases share 1.04/1.08. Every other case, reversals included, gets
            /// 1.01/1.04.
            /// </summary>
            internal static double GetTargetRatio(CompositeHierarchyCase hierarchy, bool tight, bool extended)
            {
                if (hierarchy == CompositeHierarchyCase.B)
                {
                    if (tight)
                        return 1.06;
                    return extended ? 1.12 : Indicator18.PullbackB_VolumeRatio;
                }
                if (hierarchy == CompositeHierarchyCase.c || hierarchy == CompositeHierarchyCase.C)
                    return tight ? 1.04 : 1.08;
                return tight ? 1.01 : 1.04;
            }

            /// <summary>
            /// Moves value toward target by a share of the distance between them. Example: value
            /// 10, target 4, amount 0.25 gives 10 − 6 × 0.25 = 8.5. An amount of 1 or more lands
            /// exactly on target.
            /// </summary>
            internal static double ShrinkToward(double value, double target, double amount)
            {
                double share = Indicator18.Clamp01(amount);
                // A share of zero or less returns value unchanged, so a non-positive amount is a
                // no-op rather than a move away from target.
                if (share <= 0d)
                    return value;
                return value - (value - target) * share;
            }

            /// <summary>
            /// Marks D, d, E, e, F and f as reversal cases. ComputeRiskScale, the severe test in
            /// UpdateSignalState and ApplyPositionSizing all branch on this, so adding an enum
            /// member means deciding here which side it falls on.
            /// </summary>
            internal static bool IsReversalType(CompositeHierarchyCase hierarchy)
            {
                switch (hierarchy)
                {
                    case CompositeHierarchyCase.D:
                    case CompositeHierarchyCase.d:
                    case CompositeHierarchyCase.E:
                    case CompositeHierarchyCase.e:
                    case CompositeHierarchyCase.F:
                    case CompositeHierarchyCase.f:
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Classifies the current event against the three MTF frames, then per case adds notes,
            /// may move the tag between a and B, and multiplies doc.decision.score. Every
            /// adjustment compounds with the sizing pass that follows the switch. It reads the
            /// stage and e that RefreshEventState writes into doc.evaluation.compositeLvn. Changes
            /// to lvn reach doc only through the assignment back into doc.evaluation.compositeLvn
            /// before each return that edits it.
            /// </summary>
            internal static void UpdateSignalState(PlanState plan, MtfDecision mtf, ref global::App.Planning.Document doc)
            {
                // Does nothing unless the plan and both MTF flags are on, the event flag is set, a
                // direction is held and the strength is not A.
                if (!(plan.gye && mtf.enabled && mtf.isReady && doc.evaluation.compositeLvn.A && doc.decision.direction != 0) || doc.decision.marketConditionTag == SignalStrength.A)
                    return;

                // Edits go into this local and are written back at the end of each path that
                // changes it. Stage A returns without writing anything back.
                CompositeLvn lvn = doc.evaluation.compositeLvn;
                double strengthWeight = ResolveStrengthWeight(lvn.gho);
                bool isLate = doc.evaluation.isSyntheticProfile;
                // Aligned gates loosen from fast to slow (0.48, 0.42, 0.36). Opposed gates are
                // higher for each frame (0.58, 0.48, 0.42), so opposition needs more strength than
                // alignment.
                bool fastAligned = IsAlignedMtfFrame(mtf.context, lvn.gid, lvn.m, 0.48);
                bool midAligned = IsAlignedMtfFrame(mtf.transition, lvn.gie, lvn.N, 0.42);
                bool slowAligned = IsAlignedMtfFrame(mtf.execution, lvn.gif, lvn.n, 0.36);
                bool fastOpposed = IsOpposedMtfFrame(mtf.context, lvn.gid, lvn.m, 0.58);
                bool midOpposed = IsOpposedMtfFrame(mtf.transition, lvn.gie, lvn.N, 0.48);
                bool slowOpposed = IsOpposedMtfFrame(mtf.execution, lvn.gif, lvn.n, 0.42);
                // Resolved before the stage check. For stage A the result is A, and the method
                // returns on the next line without using it.
                CompositeHierarchyCase hierarchy = ResolveEventType(lvn, lvn.gho, fastAligned, midAligned, slowAligned, fastOpposed, midOpposed, slowOpposed);
                if (lvn.gho == CompositeStage.A)
                    return;

                if (hierarchy == CompositeHierarchyCase.a)
                {
                    // Stage a yields hierarchy a. It only records the case and notes, then returns
                    // without touching score, tag or the sizing pass.
                    lvn.ghq = hierarchy.ToString();
                    lvn.ghr = (string.IsNullOrWhiteSpace(lvn.ghr) ? TextResources.iR() : lvn.ghr) + TextResources.Bat();
                    lvn.gik = BuildStateSummary(lvn);
                    doc.evaluation.compositeLvn = lvn;
                    doc.notes += TextResources.BaU();
                    return;
                }

                // counterEvent and reclaimEvent are read only in the e and G cases.
                bool counterEvent = lvn.ghm == EventKind.C || lvn.ghm == EventKind.c;
                bool reclaimEvent = lvn.c || lvn.ghm == EventKind.D || lvn.ghm == EventKind.d;
                double planWeight = Indicator18.Clamp01(plan.w);
                double sessionStress = Indicator18.Clamp01(plan.aq);
                // pressure is the larger of the two stress weights whose flag is set. Example: gmu
                // set with plan.w 0.3 and hch set with plan.aq 0.7 give 0.7.
                double pressure = Math.Max(mtf.gmu ? planWeight : 0d, doc.evaluation.hch ? sessionStress : 0d);
                bool mtfStressed = mtf.gmu;
                bool sessionStressed = doc.evaluation.hch;
                // A flag set with a zero weight leaves pressured false, so no thresholds are
                // raised and ApplyPositionSizing does nothing.
                bool pressured = pressure > 0d && (mtfStressed || sessionStressed);
                // Severe needs pressure of at least 0.45 and one of four triggers. Example: both
                // flags set with pressure 0.5 is severe. Pressure 0.6 alone is severe only for a
                // reversal hierarchy.
                bool severe = pressure >= 0.45
                    && ((mtfStressed && sessionStressed)
                        || (mtf.c > 0 && mtf.D >= 2)
                        || (sessionStressed && doc.evaluation.hcg >= 5)
                        || (pressured && pressure >= 0.6 && IsReversalType(hierarchy)));
                // A late event counts as confirmed only as a full B alignment at stage b with e ≥
                // 0.82 and ghn ≥ 0.62. Without that, case B cannot escalate when late.
                bool lateConfirmed = isLate && lvn.gho == CompositeStage.b && hierarchy == CompositeHierarchyCase.B && lvn.e >= 0.82 && lvn.ghn >= 0.62;
                // For late events both thresholds get a fixed offset and a floor of 0.7 or 0.68.
                // Only the E and e cases read them.
                double corridorThreshold = isLate ? Math.Max(0.7, plan.ac + Indicator18.DomFlowTFloor) : plan.ac;
                double reclaimThreshold = isLate ? Math.Max(0.68, plan.aD + Indicator18.DomFlowTFloor) : plan.aD;
                if (pressured)
                {
                    // Pressure raises both thresholds by 0.1 (severe) or 0.05 (not severe), times
                    // the larger of pressure and a fixed floor. Example: severe with pressure 0.6,
                    // if that exceeds the floor, adds 0.06. The caps of 0.92 and 0.9 keep the
                    // thresholds reachable.
                    double bump = (severe ? 0.1 : 0.05) * Math.Max(Indicator18.GenotypeSwingSizeCvLow, pressure);
                    corridorThreshold = Math.Min(0.92, corridorThreshold + bump);
                    reclaimThreshold = Math.Min(0.9, reclaimThreshold + bump);
                }

                // Cases A and a never get here because both returned earlier. Every case except G
                // appends its own note before choosing a branch.
                switch (hierarchy)
                {
                    case CompositeHierarchyCase.B:
                        doc.notes += TextResources.Bau();
                        if (lvn.gho == CompositeStage.b)
                        {
                            // Severe pressure blocks escalation unless the event is not late and
                            // has e ≥ 0.9 and ghn ≥ 0.7. A late event escalates only when
                            // lateConfirmed holds. EscalateRegime changes nothing but the notes
                            // unless the tag is a.
                            bool canEscalate = (!severe || (!isLate && lvn.e >= 0.9 && lvn.ghn >= 0.7)) && (!isLate || lateConfirmed);
                            if (canEscalate)
                                EscalateRegime(TextResources.BaV(), ref doc);
                            else if (doc.decision.marketConditionTag == SignalStrength.B)
                                DeescalateRegime(pressured ? TextResources.BaW() : TextResources.Bav(), ref doc);
                            if (pressured)
                                doc.decision.score *= isLate ? 1d : 1.01 + 0.02 * strengthWeight;
                            else
                                doc.decision.score *= isLate ? 1d + 0.01 * strengthWeight : 1.05 + 0.05 * strengthWeight;
                        }
                        else if (lvn.gho == CompositeStage.B && !isLate)
                        {
                            // At stage B, escalation needs no pressure plus ghn ≥ 0.55, N ≥ 0.5
                            // and n ≥ 0.48. The score still gets a small boost when those fail.
                            if (!pressured && lvn.ghn >= 0.55 && lvn.N >= 0.5 && lvn.n >= 0.48)
                                EscalateRegime(TextResources.Baw(), ref doc);
                            doc.decision.score *= pressured ? 1d + 0.01 * strengthWeight : 1.02 + 0.03 * strengthWeight;
                        }
                        else if (lvn.gho == CompositeStage.B && isLate)
                        {
                            // A late event that never reached stage b drops a B tag back to a.
                            if (doc.decision.marketConditionTag == SignalStrength.B)
                                DeescalateRegime(TextResources.BaX(), ref doc);
                            doc.decision.score *= 1d + 0.01 * strengthWeight;
                        }
                        break;

                    case CompositeHierarchyCase.b:
                        doc.notes += TextResources.Bax();
                        if (doc.decision.marketConditionTag == SignalStrength.B)
                            DeescalateRegime(TextResources.BaY(), ref doc);
                        // Case b always loses score. Example: strengthWeight 1 gives 0.94 when not
                        // late and 0.91 when late.
                        doc.decision.score *= isLate ? 0.92 - 0.01 * strengthWeight : 0.96 - 0.02 * strengthWeight;
                        break;

                    case CompositeHierarchyCase.C:
                        doc.notes += TextResources.Bay();
                        // Only a stage b event that is not late, not severe, has no mid opposition
                        // and has e ≥ 0.76 is rewarded. Escalation here also needs tag a and ghn ≥
                        // 0.58.
                        if (lvn.gho == CompositeStage.b && !isLate && !severe && !midOpposed && lvn.e >= 0.76)
                        {
                            if (doc.decision.marketConditionTag == SignalStrength.a && lvn.ghn >= 0.58)
                                EscalateRegime(TextResources.BaZ(), ref doc);
                            doc.decision.score *= 1.01 + 0.03 * strengthWeight;
                        }
                        else
                        {
                            // Every other C event is scaled down, but a B tag is dropped only when
                            // the event is late or the mid frame opposes.
                            if (doc.decision.marketConditionTag == SignalStrength.B && (isLate || midOpposed))
                                DeescalateRegime(TextResources.Baz(), ref doc);
                            doc.decision.score *= (midOpposed || isLate) ? 0.95 + 0.01 * strengthWeight : 0.99 + 0.02 * strengthWeight;
                        }
                        break;

                    case CompositeHierarchyCase.c:
                        doc.notes += TextResources.BBA();
                        // Case c has no plain else. An event that fails the first test and does
                        // not meet the de-escalation test leaves score and tag as they are.
                        if (lvn.gho == CompositeStage.b && !isLate && !severe && !midOpposed && !slowOpposed)
                        {
                            doc.decision.score *= 1.02 + 0.03 * strengthWeight;
                        }
                        else if (doc.decision.marketConditionTag == SignalStrength.B && (isLate || midOpposed || slowOpposed))
                        {
                            DeescalateRegime(TextResources.BBa(), ref doc);
                            doc.decision.score *= Indicator18.VS_SHOW_PCT;
                        }
                        break;

                    case CompositeHierarchyCase.D:
                        doc.notes += TextResources.BBB();
                        // A stage b event that is not late, not severe, has no fast opposition and
                        // has e ≥ 0.8 gets a mild boost and keeps its tag.
                        if (lvn.gho == CompositeStage.b && !isLate && !severe && !fastOpposed && lvn.e >= 0.8)
                        {
                            doc.decision.score *= 1d + 0.02 * strengthWeight;
                        }
                        else
                        {
                            // A stage b event that is not late but failed on severity, fast
                            // opposition or e keeps a B tag and only takes the score cut.
                            if (doc.decision.marketConditionTag == SignalStrength.B && (isLate || lvn.gho != CompositeStage.b))
                                DeescalateRegime(TextResources.BBb(), ref doc);
                            doc.decision.score *= isLate ? 0.9 + 0.02 * strengthWeight : 0.96 + 0.02 * strengthWeight;
                        }
                        break;

                    case CompositeHierarchyCase.d:
                        doc.notes += TextResources.BBC();
                        if (doc.decision.marketConditionTag == SignalStrength.B)
                            DeescalateRegime(TextResources.BBc(), ref doc);
                        doc.decision.score *= isLate ? 0.9 + 0.01 * strengthWeight : 0.94 + 0.02 * strengthWeight;
                        break;

                    case CompositeHierarchyCase.E:
                        doc.notes += TextResources.BBD();
                        // Corridor transit is rewarded only when the event is at stage b and not
                        // late or severe, the mid or slow frame agrees, the fast frame does not
                        // oppose, and lvn.D clears the pressure-adjusted corridor threshold. ghn
                        // must clear the threshold less a fixed offset, with a floor of 0.52.
                        if (lvn.gho == CompositeStage.b && !isLate && !severe && (midAligned || slowAligned) && !fastOpposed
                            && lvn.D >= corridorThreshold && lvn.ghn >= Math.Max(0.52, corridorThreshold - Indicator18.BocpdDualScaleBoost))
                        {
                            // Escalation also needs lvn.J above the same offset threshold, floored
                            // at 0.48. It applies only when the tag is still a.
                            if (doc.decision.marketConditionTag == SignalStrength.a && lvn.J >= Math.Max(0.48, corridorThreshold - Indicator18.BocpdDualScaleBoost))
                                EscalateRegime(TextResources.BBd(), ref doc);
                            doc.decision.score *= 1.01 + 0.03 * strengthWeight;
                        }
                        else
                        {
                            // A failed transit drops a B tag only when late or when the slow frame
                            // opposes.
                            if (doc.decision.marketConditionTag == SignalStrength.B && (isLate || slowOpposed))
                                DeescalateRegime(TextResources.BBE(), ref doc);
                            doc.decision.score *= isLate ? 0.94 + 0.01 * strengthWeight : 0.99 + 0.02 * strengthWeight;
                        }
                        break;

                    case CompositeHierarchyCase.e:
                        doc.notes += TextResources.BBe();
                        // Pocket reclaim accepts stage b or B. It needs a reclaim or counter
                        // event, and lvn.d must clear the pressure-adjusted reclaim threshold. ghn
                        // must clear that threshold less a fixed offset, with a floor of 0.5.
                        if ((lvn.gho == CompositeStage.b || lvn.gho == CompositeStage.B)
                            && !isLate && !severe && !fastOpposed && (reclaimEvent || counterEvent) && lvn.d >= reclaimThreshold
                            && lvn.ghn >= Math.Max(0.5, reclaimThreshold - Indicator18.BocpdDualScaleBoost))
                        {
                            // Escalation further needs the fast or mid frame aligned.
                            if (doc.decision.marketConditionTag == SignalStrength.a && (fastAligned || midAligned))
                                EscalateRegime(TextResources.BBF(), ref doc);
                            doc.decision.score *= 1.02 + 0.03 * strengthWeight;
                        }
                        else
                        {
                            // A failed reclaim drops a B tag only when it is late and below stage
                            // b.
                            if (doc.decision.marketConditionTag == SignalStrength.B && isLate && lvn.gho != CompositeStage.b)
                                DeescalateRegime(TextResources.BBf(), ref doc);
                            doc.decision.score *= isLate ? Indicator18.VS_SHOW_PCT + 0.01 * strengthWeight : 1d + 0.01 * strengthWeight;
                        }
                        break;

                    case CompositeHierarchyCase.F:
                        doc.notes += TextResources.BBG();
                        if (doc.decision.marketConditionTag == SignalStrength.B)
                            DeescalateRegime(TextResources.BBg(), ref doc);
                        // F is always scaled down. Example: strengthWeight 1 gives 0.95 when not
                        // late and 0.89 when late.
                        doc.decision.score *= isLate ? 0.88 + 0.01 * strengthWeight : 0.93 + 0.02 * strengthWeight;
                        break;

                    case CompositeHierarchyCase.f:
                        doc.notes += TextResources.BBH();
                        if (doc.decision.marketConditionTag == SignalStrength.B || isLate)
                            DeescalateRegime(TextResources.BBh(), ref doc);
                        doc.decision.score *= isLate ? 0.88 + 0.01 * strengthWeight : 0.92 + 0.02 * strengthWeight;
                        break;

                    case CompositeHierarchyCase.G:
                        // G at stage b or B, or any late G, resets the regime unless the event is
                        // a counter event, which only takes a cut (0.87 at strengthWeight 1).
                        if (lvn.gho == CompositeStage.b || lvn.gho == CompositeStage.B || isLate)
                        {
                            // ResetRegime zeroes the direction, so the sizing pass below returns
                            // at once.
                            if (!counterEvent)
                                ResetRegime(TextResources.BBI(), ref doc);
                            else
                                doc.decision.score *= 0.9 - 0.03 * strengthWeight;
                        }
                        else if (doc.decision.marketConditionTag == SignalStrength.B)
                        {
                            DeescalateRegime(TextResources.BBi(), ref doc);
                            // A B tag that is dropped here also takes a flat 0.94 cut that does
                            // not depend on strength.
                            doc.decision.score *= 0.94;
                        }
                        else
                        {
                            // The remaining G events keep their tag and lose more score as
                            // strengthWeight rises.
                            doc.decision.score *= 0.92 - Indicator18.BocpdDefaultHazardRateFast * strengthWeight;
                        }
                        break;
                }

                // Runs after the switch, so its factor compounds with the case multiplier and it
                // can de-escalate a second time. After a G reset direction is 0 and marketConditionTag is A, so it
                // returns without changes.
                ApplyPositionSizing(hierarchy, lvn.gho, pressured, severe, pressure, ref doc);
                // The pressure suffix is empty when not pressured, so an unpressured note has no
                // pressure text.
                string pressureNote = pressured ? TextResources.qO() + (severe ? TextResources.BBK() : TextResources.BBj()) : string.Empty;
                // Appends to the existing ghr instead of replacing it, joined by a separator when
                // ghr already has text.
                lvn.ghr = (string.IsNullOrWhiteSpace(lvn.ghr) ? string.Empty : lvn.ghr + TextResources.OD()) + TextResources.BBJ() + hierarchy.ToString() + pressureNote;
                lvn.ghq = hierarchy.ToString();
                // Rebuilt after ghr and ghq are set, because BuildStateSummary copies ghr into the
                // summary.
                lvn.gik = BuildStateSummary(lvn);
                doc.evaluation.compositeLvn = lvn;
            }

            /// <summary>
            /// Extra score cut under pressure, applied after the case multipliers. Severe pressure
            /// always scales the score. Non-severe pressure scales only reversal cases, and a
            /// non-reversal case with non-severe pressure is left alone. relief is 1 − pressure, so
            /// higher pressure means a smaller factor. Example: pressure 0.7 gives relief 0.3,
            /// which adds 0.006 to the base in the non-severe reversal factor.
            /// </summary>
            internal static void ApplyPositionSizing(CompositeHierarchyCase hierarchy, CompositeStage stage, bool pressured, bool severe, double pressure, ref global::App.Planning.Document doc)
            {
                if (!(pressured && doc.decision.direction != 0) || doc.decision.marketConditionTag == SignalStrength.A)
                    return;

                bool reversal = IsReversalType(hierarchy);
                double relief = 1d - Indicator18.Clamp01(pressure);
                if (severe)
                {
                    // Under severe pressure a B tag survives only for a non-reversal B case at
                    // stage b. Any other mix drops it to a.
                    if (doc.decision.marketConditionTag == SignalStrength.B && (reversal || stage != CompositeStage.b || hierarchy != CompositeHierarchyCase.B))
                        DeescalateRegime(TextResources.BBk(), ref doc);
                    double factor = reversal
                        ? 0.94 + relief * Indicator18.BocpdDefaultHazardRateFast
                        : Indicator18.VS_SHOW_PCT + relief * 0.02;
                    doc.decision.score *= factor;
                }
                else if (reversal)
                {
                    // Non-severe pressure drops a B tag for reversals only when the stage is not
                    // b.
                    if (doc.decision.marketConditionTag == SignalStrength.B && stage != CompositeStage.b)
                        DeescalateRegime(TextResources.BBL(), ref doc);
                    doc.decision.score *= Indicator18.VS_SHOW_PCT + relief * 0.02;
                }
            }

            /// <summary>
            /// Ordered cascade in which the first matching test decides the case. Stage A and stage
            /// a map straight to their own cases. Any fast opposition, or mid and slow opposition
            /// together, gives G before any alignment is checked. Corridor and pocket tests come
            /// before pure alignment, so an event with all three frames aligned can still come out
            /// as E or e. Example: fast and mid aligned gives b when slow opposes and c when slow
            /// is neutral. No aligned frame gives G.
            /// </summary>
            internal static CompositeHierarchyCase ResolveEventType(CompositeLvn lvn, CompositeStage stage, bool fastAligned, bool midAligned, bool slowAligned, bool fastOpposed, bool midOpposed, bool slowOpposed)
            {
                if (stage == CompositeStage.A)
                    return CompositeHierarchyCase.A;
                if (stage == CompositeStage.a)
                    return CompositeHierarchyCase.a;
                if (fastOpposed || (midOpposed && slowOpposed))
                    return CompositeHierarchyCase.G;
                if ((midAligned || slowAligned) && IsCompositeCorridorTransit(lvn))
                    return CompositeHierarchyCase.E;
                if ((fastAligned || midAligned || slowAligned) && IsCompositePocketReclaim(lvn))
                    return CompositeHierarchyCase.e;
                if (fastAligned && midAligned && slowAligned)
                    return CompositeHierarchyCase.B;
                if (fastAligned && midAligned)
                    return slowOpposed ? CompositeHierarchyCase.b : CompositeHierarchyCase.c;
                if (fastAligned && slowAligned)
                    return CompositeHierarchyCase.C;
                if ((fastAligned || midAligned) && slowOpposed)
                    return CompositeHierarchyCase.F;
                // A lone aligned fast frame also maps to c, the same case as fast plus mid with a
                // neutral slow frame.
                if (fastAligned)
                    return CompositeHierarchyCase.c;
                if (midAligned && slowAligned)
                    return CompositeHierarchyCase.D;
                if (midAligned)
                    return CompositeHierarchyCase.d;
                if (slowAligned)
                    return CompositeHierarchyCase.f;
                return CompositeHierarchyCase.G;
            }

            /// <summary>
            /// Needs the corridor-transit event test first. After that, location mode C or c is
            /// enough, or ghw with J ≥ 0.48, or ghx with j ≥ 3.
            /// </summary>
            internal static bool IsCompositeCorridorTransit(CompositeLvn lvn)
            {
                if (!Indicator18.IsCompositeCorridorTransitEvent(lvn))
                    return false;
                if (lvn.ghy == LocationMode.C || lvn.ghy == LocationMode.c)
                    return true;
                if (lvn.ghw && lvn.J >= 0.48)
                    return true;
                return lvn.ghx && lvn.j >= 3d;
            }

            /// <summary>
            /// Needs the pocket-reclaim event test first. After that, it needs location mode a, or
            /// lvn.c with both ghk and ghl clear.
            /// </summary>
            internal static bool IsCompositePocketReclaim(CompositeLvn lvn)
            {
                if (!Indicator18.IsCompositePocketReclaimEvent(lvn))
                    return false;
                return lvn.ghy == LocationMode.a || (lvn.c && !lvn.ghk && !lvn.ghl);
            }

            /// <summary>
            /// Only a moves to B. The note is appended even when nothing changed. structure.a is set only
            /// while a direction is held and regimeState is not a failure regime.
            /// </summary>
            internal static void EscalateRegime(string note, ref global::App.Planning.Document doc)
            {
                // Tags A and B stay as they are, so escalating never undoes a reset and never
                // repeats a promotion.
                if (doc.decision.marketConditionTag == SignalStrength.a)
                {
                    doc.decision.marketConditionTag = SignalStrength.B;
                    if (doc.decision.direction != 0 && !Indicator18.IsFailureRegime(doc.decision.regimeState))
                        doc.structure.a = true;
                }
                doc.notes += note;
            }

            /// <summary>
            /// Moves only from B to a and clears structure.a. Unlike EscalateRegime, it appends the
            /// note only when it changed something.
            /// </summary>
            internal static void DeescalateRegime(string note, ref global::App.Planning.Document doc)
            {
                if (doc.decision.marketConditionTag != SignalStrength.B)
                    return;
                doc.decision.marketConditionTag = SignalStrength.a;
                doc.structure.a = false;
                doc.notes += note;
            }

            /// <summary>
            /// Clears the direction and all structure flags. With direction at 0 the guards in
            /// UpdateSignalState and ApplyPositionSizing skip later calls.
            /// </summary>
            internal static void ResetRegime(string note, ref global::App.Planning.Document doc)
            {
                doc.decision.direction = 0;
                doc.decision.marketConditionTag = SignalStrength.A;
                doc.structure.a = false;
                doc.structure.A = false;
                doc.structure.B = false;
                doc.structure.b = false;
                doc.structure.hdg = string.Empty;
                doc.structure.hdh = string.Empty;
                doc.notes += note;
            }

            /// <summary>
            /// Rebuilds the event fields of doc.evaluation.compositeLvn for this pass. It sets the
            /// stage from the event kind and the direction from the event, with a fallback when
            /// that yields 0, plus a base confidence e. A stage B event may then be promoted to b
            /// when every frame check passes. UpdateSignalState later reads the stage and e written
            /// here.
            /// </summary>
            internal static void RefreshEventState(PlanState plan, MtfDecision mtf, ref global::App.Planning.Document doc)
            {
                CompositeLvn lvn = doc.evaluation.compositeLvn;
                // With no event, stage, direction, confidence and both text fields are cleared.
                // gik is not rebuilt on this path.
                if (!lvn.A)
                {
                    lvn.gho = CompositeStage.A;
                    lvn.ghp = 0;
                    lvn.e = 0d;
                    lvn.ghq = string.Empty;
                    lvn.ghr = string.Empty;
                    doc.evaluation.compositeLvn = lvn;
                    return;
                }

                lvn.gho = ToEventSide(lvn.ghm);
                lvn.ghp = Indicator18.ResolveCompositeEventDirection(lvn.ghm);
                if (lvn.ghp == 0)
                    lvn.ghp = ResolveDirectionSign(lvn, doc.evaluation);
                // e is the larger of ghn and 0.65 × C, clamped. Example: ghn 0.4 and C 0.8 give
                // 0.52.
                lvn.e = lvn.gho == CompositeStage.A ? 0d : Indicator18.Clamp01(Math.Max(lvn.ghn, lvn.C * 0.65));

                bool midLabelMatch = false;
                bool midAligned = false;
                bool slowAligned = false;
                bool fastAligned = false;
                // Promotion from stage B to b only happens when the event direction matches the
                // held direction. These gates are stricter than the ones UpdateSignalState
                // uses later: mid 0.5 instead of 0.42, fast opposition 0.52 instead of 0.58.
                if (plan.gye && lvn.gho == CompositeStage.B && mtf.enabled && mtf.isReady && doc.decision.direction != 0 && doc.decision.direction == lvn.ghp && doc.decision.marketConditionTag != SignalStrength.A)
                {
                    int side = doc.decision.direction;
                    midLabelMatch = IsPlaceholderLabel(mtf.transition.glj);
                    bool flip = IsDirectionalFlip(lvn, side);
                    midAligned = lvn.gie == side && IsAlignedMtfFrame(mtf.transition, lvn.gie, lvn.N, 0.5);
                    slowAligned = lvn.gif == side && IsAlignedMtfFrame(mtf.execution, lvn.gif, lvn.n, 0.36);
                    bool fastOpposed = IsOpposedMtfFrame(mtf.context, lvn.gid, lvn.m, 0.52);
                    fastAligned = IsAlignedMtfFrame(mtf.context, lvn.gid, lvn.m, 0.46);
                    bool fastCompatible = lvn.gid == 0 || lvn.gid == side;
                    bool fastWeak = lvn.gid == 0 || lvn.m < 0.28;
                    // Promotion needs a placeholder mid label, a directional flip in the held
                    // direction, mid and slow frames aligned on that side, and a fast frame that
                    // is neutral or on the same side and not opposed. The fast frame must also be
                    // aligned, or weak (strength under 0.28 or no direction).
                    if (midLabelMatch && flip && midAligned && slowAligned && fastCompatible && !fastOpposed && (fastAligned || fastWeak))
                    {
                        lvn.gho = CompositeStage.b;
                        double midConfidence = Indicator18.ResolveMtfFrameConfidence(mtf.transition);
                        // When the fast frame is only weak, its share is 0.35 × m with a floor at
                        // 0, instead of the frame confidence.
                        double fastConfidence = fastAligned
                            ? Indicator18.ResolveMtfFrameConfidence(mtf.context) * Math.Max(0.35, lvn.m)
                            : Math.Max(0d, lvn.m * 0.35);
                        // The weights add up to 1. Example: ghn 0.8, N 0.6, n 0.5, mid confidence
                        // 0.7 and fast 0.4 give 0.256 + 0.144 + 0.1 + 0.098 + 0.04 = 0.638.
                        lvn.e = Indicator18.Clamp01(0.32 * lvn.ghn + 0.24 * lvn.N + 0.2 * lvn.n + 0.14 * midConfidence + 0.1 * fastConfidence);
                    }
                }

                // The four flags stay false unless the promotion block ran. BuildEventNote prints
                // them only for stage b, which only that block sets.
                lvn.ghr = BuildEventNote(lvn.gho, lvn.ghp, lvn.e, midLabelMatch, midAligned, slowAligned, fastAligned);
                lvn.gik = BuildStateSummary(lvn);
                doc.evaluation.compositeLvn = lvn;
            }

            /// <summary>
            /// Maps kinds A and a to their stages and every other kind to B. Stage b is never
            /// produced here.
            /// </summary>
            internal static CompositeStage ToEventSide(EventKind kind)
            {
                switch (kind)
                {
                    case EventKind.A:
                        return CompositeStage.A;
                    case EventKind.a:
                        return CompositeStage.a;
                }
                return CompositeStage.B;
            }

            internal static bool IsPlaceholderLabel(string label)
            {
                // Ordinal, case-sensitive match against two resource strings. A null label matches
                // neither.
                return string.Equals(label, TextResources.iT(), StringComparison.Ordinal)
                    || string.Equals(label, TextResources.@is(), StringComparison.Ordinal);
            }

            /// <summary>
            /// A long side flips only on event kind B with ghk set, and a short side only on kind b
            /// with ghl set. No event or a zero direction is never a flip.
            /// </summary>
            internal static bool IsDirectionalFlip(CompositeLvn lvn, int direction)
            {
                if (!lvn.A || direction == 0)
                    return false;
                if (direction > 0)
                    return lvn.ghm == EventKind.B && lvn.ghk;
                return lvn.ghm == EventKind.b && lvn.ghl;
            }

            /// <summary>
            /// Multiplies the adjustments together. A flip needs ghk or ghl set, while pocketOnly
            /// and reclaimOnly need both clear, so a flip never combines with them. The results are
            /// 1, 0.72, 0.82, 0.5904 (both pocket and reclaim) or 1.05.
            /// </summary>
            internal static double ResolveFlipWeight(CompositeLvn lvn, int direction)
            {
                if (!lvn.A || direction == 0)
                    return 1d;
                bool pocketOnly = lvn.ghy == LocationMode.a && !lvn.ghk && !lvn.ghl;
                bool reclaimOnly = lvn.c && !lvn.ghk && !lvn.ghl;
                bool flip = IsDirectionalFlip(lvn, direction);
                double weight = 1d;
                if (pocketOnly)
                    weight *= 0.72;
                if (reclaimOnly)
                    weight *= 0.82;
                if (flip)
                    weight *= 1.05;
                return weight;
            }

            /// <summary>
            /// Empty for stage A. Otherwise stage, direction bias and clamped confidence, with the
            /// four yes/no flags added only for stage b.
            /// </summary>
            internal static string BuildEventNote(CompositeStage stage, int direction, double confidence, bool midLabelMatch, bool midAligned, bool slowAligned, bool fastAligned)
            {
                if (stage == CompositeStage.A)
                    return string.Empty;
                string note = stage.ToString() + TextResources.cA() + Indicator18.FormatFailureDirectionBias(direction)
                    + TextResources.sT() + Indicator18.Clamp01(confidence).ToString(TextResources.bQ());
                if (stage == CompositeStage.b)
                {
                    note = note
                        + TextResources.BBl() + (midLabelMatch ? TextResources.KI() : TextResources.Kh())
                        + TextResources.BBM() + (midAligned ? TextResources.KI() : TextResources.Kh())
                        + TextResources.BBm() + (slowAligned ? TextResources.KI() : TextResources.Kh())
                        + TextResources.BBN() + (fastAligned ? TextResources.KI() : TextResources.Kh());
                }
                return note;
            }

            internal static string BuildStateSummary(CompositeLvn lvn)
            {
                // With no event, an existing summary is kept. A fallback text is used only when
                // the summary is blank.
                if (!lvn.A)
                    return string.IsNullOrWhiteSpace(lvn.gik) ? TextResources.tj() : lvn.gik;

                string name = string.IsNullOrWhiteSpace(lvn.gih) ? TextResources.aLP() : lvn.gih;
                // Built fresh on every call. Optional parts follow in a fixed order and are added
                // only when non-blank, with ghr always last.
                string summary = name + TextResources.cA() + lvn.ghh.ToString()
                    + TextResources.cA() + lvn.B.ToString(TextResources.bQ())
                    + TextResources.t() + lvn.b.ToString(TextResources.bQ())
                    + TextResources.Df() + lvn.ghg.ToString(TextResources.DG())
                    + TextResources.BBn() + lvn.ghm.ToString()
                    + TextResources.sT() + lvn.ghn.ToString(TextResources.bQ());
                if (!string.IsNullOrWhiteSpace(lvn.gii))
                    summary = summary + TextResources.OD() + lvn.gii;
                if (!string.IsNullOrWhiteSpace(lvn.gia))
                    summary = summary + TextResources.OD() + lvn.gia;
                if (!string.IsNullOrWhiteSpace(lvn.gib))
                    summary = summary + TextResources.OD() + lvn.gib;
                if (!string.IsNullOrWhiteSpace(lvn.gic))
                    summary = summary + TextResources.OD() + lvn.gic;
                if (!string.IsNullOrWhiteSpace(lvn.gij))
                    summary = summary + TextResources.OD() + lvn.gij;
                if (!string.IsNullOrWhiteSpace(lvn.ghr))
                    summary = summary + TextResources.OD() + lvn.ghr;
                return summary;
            }

            /// <summary>
            /// The same threshold is used twice: on the raw strength, and on frame confidence times
            /// clamped strength. Example: threshold 0.48, strength 0.6 and confidence 0.7 give
            /// 0.42, so the frame is not aligned.
            /// </summary>
            internal static bool IsAlignedMtfFrame(MtfFrameState frame, int direction, double strength, double threshold)
            {
                if (direction == 0 || strength < threshold || !frame.gla)
                    return false;
                int frameDirection = Indicator18.ResolveMtfFrameDirection(frame);
                if (frameDirection == 0 || frameDirection != direction)
                    return false;
                return Indicator18.ResolveMtfFrameConfidence(frame) * Indicator18.Clamp01(strength) >= threshold;
            }

            /// <summary>
            /// Mirrors IsAlignedMtfFrame but needs the frame direction to be the negated input
            /// direction. A frame can be neither aligned nor opposed, but never both.
            /// </summary>
            internal static bool IsOpposedMtfFrame(MtfFrameState frame, int direction, double strength, double threshold)
            {
                if (direction == 0 || strength < threshold || !frame.gla)
                    return false;
                int frameDirection = Indicator18.ResolveMtfFrameDirection(frame);
                if (frameDirection == 0 || frameDirection != -direction)
                    return false;
                return Indicator18.ResolveMtfFrameConfidence(frame) * Indicator18.Clamp01(strength) >= threshold;
            }
        }

		/// <summary>
		/// Plain data record with public mutable fields and no logic.
		/// </summary>
		public sealed class FluxFire
		{
            public DateTime Time;
            public double Price;
            public string Message;
            public FluxDirection Outcome;
            public string Reason;

            public FluxFire()
            {
            }
		}
		/// <summary>
		/// Input bundle shared by every FluxSignal rule. The list fields are readonly and created
		/// in the constructor, so the references stay the same while callers add to or clear their
		/// contents.
		/// </summary>
		public sealed class FluxContext
		{
            public DateTime Timestamp;
            public double TickSize;
            public double Momentum;
            public double LastPrice;
            public int SignedCounter;
            public double Volume;
            public double AverageRange;
            public readonly List<PowerTradeEvent> SwingPoints;
            public readonly List<OrderInfo> Orders;
            public readonly List<BarSnapshot> Levels;
            public readonly List<Measurement> IcebergLevels;
            public readonly List<SignalInfo> Candles;
            public FluxWallSnapshot[] Extras;

            public FluxContext()
            {
                this.SwingPoints = new List<PowerTradeEvent>();
                this.Orders = new List<OrderInfo>();
                this.Levels = new List<BarSnapshot>();
                this.IcebergLevels = new List<Measurement>();
                this.Candles = new List<SignalInfo>();
                // Extras starts as an empty array rather than null, but it is a writable field and
                // can be replaced.
                this.Extras = Array.Empty<FluxWallSnapshot>();
            }
		}
        /// <summary>
        /// Base of the condition tree. Evaluate takes a direction carried in from earlier nodes,
        /// and a Kind of Standard serves as the no-result value throughout these nodes and rules.
        /// </summary>
        public abstract class ConditionNode
        {
            public abstract FluxResult Evaluate(FluxContext context, FluxDirection direction);
            protected ConditionNode()
            {
            }
		}
        /// <summary>
        /// Adapts a FluxSignal rule into a tree node by passing the context and direction straight
        /// to GetProfile.
        /// </summary>
        public sealed class FluxRuleWrapper : ConditionNode
        {
            public readonly FluxSignal Rule;

            public FluxRuleWrapper(FluxSignal rule)
            {
                this.Rule = rule;
            }
            public override FluxResult Evaluate(FluxContext context, FluxDirection direction)
            {
                return this.Rule.GetProfile(context, direction);
            }
        }
        /// <summary>
        /// Default mode chains the children: each child gets the direction combined from the
        /// results before it, and any Standard ends the whole chain. Any other mode returns the
        /// first child whose Kind is Compact or Detailed, unchanged.
        /// </summary>
        public sealed class CompositeCondition : ConditionNode
        {
            public FluxConditionMode Mode;
            public readonly List<ConditionNode> Children;
            public CompositeCondition(FluxConditionMode mode, params ConditionNode[] children)
            {
                this.Mode = mode;
                this.Children = new List<ConditionNode>();
                // A null params array leaves Children empty, and Evaluate then returns Standard.
                if (children != null)
                    this.Children.AddRange(children);
            }
            public override FluxResult Evaluate(FluxContext context, FluxDirection direction)
            {
                if (this.Children.Count == 0)
                    return new FluxResult { Kind = FluxDirection.Standard };

                if (this.Mode == FluxConditionMode.Default)
                {
                    FluxDirection combined = direction;
                    string label = "";
                    foreach (ConditionNode child in this.Children)
                    {
                        FluxResult result = child.Evaluate(context, combined);
                        if (result.Kind == FluxDirection.Standard)
                            return new FluxResult { Kind = FluxDirection.Standard };

                        // Standard is checked before and after combining, so a child result can
                        // pass yet still end the chain when FluxCombine rejects the pair.
                        combined = Indicator18.FluxCombine(combined, result.Kind);
                        if (combined == FluxDirection.Standard)
                            return new FluxResult { Kind = FluxDirection.Standard };

                        // Labels are joined with " -> ". A null first label starts as empty, and a
                        // later null adds nothing after the arrow.
                        if (label.Length > 0)
                            label = label + " -> " + result.Label;
                        else
                            label = result.Label ?? "";
                    }

                    FluxResult chained = new FluxResult();
                    chained.Kind = combined;
                    chained.Label = label;
                    return chained;
                }

                foreach (ConditionNode child in this.Children)
                {
                    FluxResult result = child.Evaluate(context, direction);
                    // Any Kind other than Compact or Detailed is skipped, so all-other results
                    // fall through to Standard.
                    if (result.Kind == FluxDirection.Compact || result.Kind == FluxDirection.Detailed)
                        return result;
                }

                return new FluxResult { Kind = FluxDirection.Standard };
            }
		}
		public sealed class FluxJsonPattern
		{
            public string Name;
            public ConditionNode Root;

            /// <summary>
            /// The optional Precondition is run first with Custom, and its Kind becomes the
            /// direction handed to Root. A Standard precondition or a null Root yields Standard.
            /// </summary>
            public FluxResult Evaluate(FluxContext context)
            {
                FluxDirection direction = FluxDirection.Custom;

                if (this.Precondition != null)
                {
                    direction = this.Precondition.Evaluate(context, FluxDirection.Custom).Kind;
                    if (direction == FluxDirection.Standard)
                        return new FluxResult { Kind = FluxDirection.Standard };
                }

                if (this.Root == null)
                    return new FluxResult { Kind = FluxDirection.Standard };
                return this.Root.Evaluate(context, direction);
            }

            public FluxJsonPattern()
            {
            }

            public ConditionNode Precondition;
		}
        public sealed class CompositeFluxSignal : FluxSignal
        {
            public double MinStrength;
            public int MinSwingLength;
            public double MinDistance;
            public bool Inverted;

			public string Name => "[TL] TICK";

			public FluxResult GetProfile(FluxContext context, FluxDirection direction)
			{
                PowerTradeEvent match = null;

                // Scans from the last swing point back and takes the first one that passes every
                // filter. MinSwingLength and MinDistance of 0 turn their filters off, while
                // MinStrength always applies.
                for (int i = context.SwingPoints.Count - 1; i >= 0; i--)
                {
                    PowerTradeEvent candidate = context.SwingPoints[i];
                    if (candidate.Count == 0)
                        continue;
                    if (candidate.Maximum < this.MinStrength)
                        continue;
                    if (this.MinSwingLength > 0 && candidate.Mode < this.MinSwingLength)
                        continue;
                    if (this.MinDistance > 0d && candidate.Scale < this.MinDistance)
                        continue;
                    match = candidate;
                    break;
                }

                if (match == null)
                    return new FluxResult { Kind = FluxDirection.Standard };

                // The side comes from the sign of Count, with Inverted flipping it. Count 0 was
                // skipped above, so side is never 0 here.
                int side = this.Inverted ? -match.Count : match.Count;

                FluxResult result = new FluxResult();
                result.Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed;
                result.Price = 1d;
                result.Label = side > 0 ? "TL TICK up" : "TL TICK dn";
                return result;
			}

			public CompositeFluxSignal()
            {
            }
		}
        public sealed class FluxPriceOptions : FluxSignal
        {
            public double Threshold;

            public string Name => TextResources.Rf();

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                double momentum = context.Momentum;
                // Needs |momentum| strictly above Threshold. The zero check also rejects momentum
                // 0 when Threshold is negative.
                if (Math.Abs(momentum) <= this.Threshold || momentum == 0d)
                    return new FluxResult { Kind = FluxDirection.Standard };

                FluxResult result = new FluxResult();
                result.Kind = momentum > 0d ? FluxDirection.Compact : FluxDirection.Detailed;
                result.Price = 1d;
                result.Label = momentum > 0d ? TextResources.BcK() : TextResources.Bcj();
                return result;
            }
        }
        public sealed class FluxJsonOptions : FluxSignal
		{
            public bool Inverted;

			public string Name => "[TL] DELTA";

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                if (context.Orders.Count == 0)
                    return new FluxResult { Kind = FluxDirection.Standard };

                // Only the newest order is read. A zero quantity gives no signal, and the sign of
                // the quantity picks up or down.
                OrderInfo last = context.Orders[context.Orders.Count - 1];
                if (last.Quantity == 0)
                    return new FluxResult { Kind = FluxDirection.Standard };

                int side = this.Inverted ? -last.Quantity : last.Quantity;

                FluxResult result = new FluxResult();
                result.Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed;
                result.Price = 1d;
                result.Label = side > 0 ? "TL DELTA up" : "TL DELTA dn";
                return result;
            }
		}
        public sealed class FluxWallOptions : FluxSignal
		{
            public double MinLevel;

			public string Name => "[TL] OI";

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                // Takes the newest level with Open at or above MinLevel. IsFinal picks Compact,
                // otherwise Detailed.
                for (int i = context.Levels.Count - 1; i >= 0; i--)
                {
                    BarSnapshot level = context.Levels[i];
                    if (level.Open < this.MinLevel)
                        continue;

                    FluxResult result = new FluxResult();
                    result.Kind = level.IsFinal ? FluxDirection.Compact : FluxDirection.Detailed;
                    result.Price = 1d;
                    result.Label = level.IsFinal ? "TL OI+" : "TL OI-";
                    return result;
                }

                return new FluxResult { Kind = FluxDirection.Standard };
            }
        }
        public sealed class CounterRule : FluxSignal
        {
            public bool Inverted;

			public string Name => "[TL] RERUN";

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                // Signal purely from the sign of SignedCounter. Zero gives Standard, and Inverted
                // flips the sign.
                int side = context.SignedCounter;
                if (side == 0)
                    return new FluxResult { Kind = FluxDirection.Standard };
                if (this.Inverted)
                    side = -side;

                FluxResult result = new FluxResult();
                result.Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed;
                result.Price = 1d;
                result.Label = side > 0 ? "TL RERUN up" : "TL RERUN dn";
                return result;
            }
        }
        
        public sealed class IcebergRule : FluxSignal
        {
            public bool Inverted;

			public string Name => "[TL] ICEBERG";

            public FluxResult GetProfile(FluxContext context, FluxDirection direction)
            {
                if (context.IcebergLevels.Count == 0 || context.LastPrice <= 0d || context.TickSize <= 0d)
                    return new FluxResult { Kind = FluxDirection.Standard };

                // Tolerance is ToleranceFactor ticks, with values below 1 treated as 1. Example:
                // tick 0.25 and factor 3 give 0.75.
                double tolerance = Math.Max(1, this.ToleranceFactor) * context.TickSize;
                Measurement? nearest = null;
                double bestDistance = double.MaxValue;
                foreach (Measurement level in context.IcebergLevels)
                {
                    double distance = Math.Abs(context.LastPrice - level.A);
                    // The strict less-than keeps the earlier level when two are equally close.
                    if (distance <= tolerance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        nearest = level;
                    }
                }

                if (!nearest.HasValue)
                    return new FluxResult { Kind = FluxDirection.Standard };

                Measurement found = nearest.Value;
                double total = found.B + found.b;
                if (total <= 0d)
                    return new FluxResult { Kind = FluxDirection.Standard };

                // The up side needs B to be at least 60% of B + b. Example: B 70 and b 30 give
                // 0.7, which is up. Ratios between the two cutoffs give no signal.
                double ratio = found.B / total;
                int side = ratio >= 0.6 ? 1 : (ratio <= Indicator18.IcebergIntervalCvThreshold ? -1 : 0);
                if (side == 0)
                    return new FluxResult { Kind = FluxDirection.Standard };

                if (this.Inverted)
                    side = -side;

                FluxResult result = new FluxResult();
                result.Kind = side > 0 ? FluxDirection.Compact : FluxDirection.Detailed;
                result.Price = 1d;
                result.Label = side > 0 ? "TL ICEBERG up" : "TL ICEBERG dn";
                return result;
            }

            /// <summary>
            /// Default of 3 ticks, used in the tolerance above.
            /// </summary>
            public int ToleranceFactor = 3;
        }
        public sealed partial class LevelProximitySignal : FluxSignal
        {
            public double MinLevelStrength;
            public bool Inverted;

			public string Name => "[TL] BOOK";
        }
	}
}
