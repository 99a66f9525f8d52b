/*
 * Builds one bar's composite LVN reading from the three profiles held by compositeEngine (Current,
 * Last and Pending), and also writes contextual assessments onto session snapshots. Each profile
 * offers its best pocket as a candidate. The fast and slow candidates are resolved or blended
 * first, and that result is then compared or blended with the session-anchored candidate. The
 * chosen pocket is enriched step by step on one CompositeLvn value: ladder neighbours, hit flags,
 * location, quality, state, hierarchy and scores, where later steps read fields written by earlier
 * ones. CompositeLvn, LvnPocket and LvnSelectionCandidate are value types, filled from default and
 * passed by ref where a callee fills them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;
using Session = App.Planning.Session;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Step order matters here. ReenteredPocket needs the hit flags, location needs the ladder
        /// fields, the state core needs location and event type, the state score needs the
        /// hierarchy stage, and the breakthrough bias needs the traverse acceptance score. Moving a
        /// step above the one it reads leaves that field at its default.
        /// </summary>
        private CompositeLvn BuildCompositeLvnContext(
            Session context,
            PlanState runtime)
        {
            // Starting from default means both early exits return with IsAvailable false and only
            // Summary set, and the Resolve* scorers in this file return 0 for such a value.
            CompositeLvn result = default;
            if (!runtime.EnableLvnEngine)
            {
                result.Summary = VelnoLiaCompositeConstants.LvnDisabledSummary;
                return result;
            }

            // Each profile is scored on its own against the same close, and a null profile yields
            // an invalid candidate instead of an error.
            LvnSelectionCandidate fastCandidate = BuildCompositeLvnSelectionCandidate(
                compositeEngine.Current,
                context.ClosePrice,
                runtime,
                VelnoLiaCompositeConstants.LvnFastSourceTag);
            LvnSelectionCandidate slowCandidate = BuildCompositeLvnSelectionCandidate(
                compositeEngine.Last,
                context.ClosePrice,
                runtime,
                VelnoLiaCompositeConstants.LvnSlowSourceTag);
            // The anchored candidate comes from the Pending profile and carries the session source
            // tag.
            LvnSelectionCandidate anchoredCandidate = BuildCompositeLvnSelectionCandidate(
                compositeEngine.Pending,
                context.ClosePrice,
                runtime,
                VelnoLiaCompositeConstants.LvnSessionSourceTag);
            // Fast and slow are reconciled first, then weighed against the anchored one; an
            // invalid outcome means none of the three profiles offered a usable pocket.
            LvnSelectionCandidate selectedCandidate = ResolveCompositeLvnSelectionCandidate(
                fastCandidate,
                slowCandidate,
                anchoredCandidate,
                context.ClosePrice,
                runtime);
            if (!selectedCandidate.IsValid)
            {
                result.Summary = VelnoLiaCompositeConstants.LvnNoSelectionSummary;
                return result;
            }

            // The ladder pools pockets from all three profiles, so neighbours above and below the
            // close can come from any profile, not only the selected one.
            List<LvnPocket> ladderCandidates = BuildCompositeLadderCandidates(runtime);

            // The penalty drops by 0.5 per cluster candidate: a count of 0 gives 1, 1 gives 0.5
            // and 2 gives 0. Larger counts make it negative, and both scores it multiplies in this
            // method go through Clamp01.
            double transitPenalty = 1d - selectedCandidate.ClusterCandidateCount * 0.5d;
            if (context.IsPhaseTransitionWindow)
                transitPenalty *= PhaseTransitionBigTradeBiasThreshold;
            // With slow confirmation required, a selection with at least one cluster candidate is
            // damped further; a count of 1 outside a phase-transition window gives 0.5 × 0.55 =
            // 0.275.
            if (runtime.RequireSlowProfileConfirmation && selectedCandidate.ClusterCandidateCount >= 1d)
                transitPenalty *= 0.55d;

            result.IsAvailable = true;
            result.NearestDistanceTicks = selectedCandidate.NearestDistanceTicks;
            result.PocketCentroid = selectedCandidate.SelectedPocket.Centroid;
            result.PocketLow = selectedCandidate.SelectedPocket.Low;
            result.PocketHigh = selectedCandidate.SelectedPocket.High;
            result.PocketKind = selectedCandidate.SelectedPocket.Type;
            // The selected pocket's own score, damped by the penalty, becomes the distance score.
            result.DistanceScore = Clamp01(selectedCandidate.SelectedPocket.Score * transitPenalty);
            // A hit above needs the bar's high to pierce the pocket top while the previous close
            // sat at or below it, so a bar that simply stays above is no hit. Example: high 102,
            // pocket high 101.5 and previous close 101.0 give true, while a previous close of
            // 101.75 gives false.
            result.EventHitAbove = context.HighPrice > selectedCandidate.SelectedPocket.High
                                   && context.PreviousClosePrice <= selectedCandidate.SelectedPocket.High;
            // Mirror of the upper hit: the low pierces the pocket bottom from a previous close at
            // or above it.
            result.EventHitBelow = context.LowPrice < selectedCandidate.SelectedPocket.Low
                                   && context.PreviousClosePrice >= selectedCandidate.SelectedPocket.Low;
            // Strict comparisons leave a close exactly on an edge counted as neither above nor
            // below.
            result.AbovePocket = context.ClosePrice > selectedCandidate.SelectedPocket.High;
            result.BelowPocket = context.ClosePrice < selectedCandidate.SelectedPocket.Low;
            // Must run before PopulateCompositeLocationContext, which reads the nested and
            // air-pocket fields this fills.
            PopulateCompositeLadderContext(ref result, ladderCandidates, selectedCandidate.SelectedPocket, context.ClosePrice, runtime);
            // Re-entry means closing inside the pocket after the previous close was outside it, or
            // after this bar pierced an edge, so it must follow the hit flags set above.
            result.ReenteredPocket = context.ClosePrice >= selectedCandidate.SelectedPocket.Low
                                     && context.ClosePrice <= selectedCandidate.SelectedPocket.High
                                     && (context.PreviousClosePrice > selectedCandidate.SelectedPocket.High
                                         || context.PreviousClosePrice < selectedCandidate.SelectedPocket.Low
                                         || result.EventHitAbove
                                         || result.EventHitBelow);
            // Event type, transit and reclaim confidences and recency are derived from the fields
            // gathered so far; recency also gets the selected source tag, which after blending is
            // several tags joined with "+".
            result.EventType = ResolveCompositeLvnEvent(context, result);
            result.TransitConfidence = ResolveCompositeTransitConfidence(result);
            result.ReclaimConfidence = ResolveCompositeReclaimConfidence(context, result);
            result.EventRecency = ResolveCompositeLvnEventFreshness(context, result, selectedCandidate.SelectedSourceTag);
            // Location reads IsAvailable, the pocket bounds and the ladder fields, so it has to
            // come after the ladder step.
            PopulateCompositeLocationContext(ref result, context.ClosePrice);
            // This is the base quality only; the confluence term is added two steps later and
            // overwrites the field.
            result.PocketQuality = ResolveCompositePocketQualityScore(result, selectedCandidate.SelectedPocket);
            result.PocketConfluence = ResolveCompositePocketConfluenceScore(
                selectedCandidate,
                fastCandidate,
                slowCandidate,
                anchoredCandidate,
                runtime);
            // Confluence lifts quality in proportion to LvnPocketConfluenceWeight; a weight of 0
            // leaves the base quality unchanged.
            result.PocketQuality = Clamp01(result.PocketQuality + runtime.LvnPocketConfluenceWeight * result.PocketConfluence);
            // The state core is a pure mapping of fields already set;
            // ResolveCompositePocketStateCore holds the precedence.
            result.PocketStateCore = ResolveCompositePocketStateCore(
                result.LocationMode,
                result.EventType,
                result.AbovePocket,
                result.BelowPocket,
                result.ReenteredPocket,
                result.EventHitAbove,
                result.EventHitBelow,
                context.ClosePrice,
                result.PocketLow,
                result.PocketHigh);
            // Built here, so both summaries show the quality after confluence was added.
            result.PocketStateSummary = BuildCompositePocketStateSummary(result);
            result.PocketConfluenceSummary = BuildCompositePocketConfluenceSummary(result);
            // Event confidence is damped by the same transit penalty as the distance score.
            result.EventConfidence = Clamp01(ComputeCompositeLvnEventConfidence(
                                      context,
                                      result,
                                      selectedCandidate.SelectedSourceTag,
                                      result.TransitConfidence,
                                      result.ReclaimConfidence,
                                      result.EventRecency)
                                  * transitPenalty);
            // Fills the hierarchy fields, including HierarchyStage, which the state score on the
            // next line reads.
            PopulateCompositeHierarchyContext(ref result, fastCandidate, slowCandidate, anchoredCandidate, selectedCandidate, context.ClosePrice, transitPenalty);
            // The state score must come before traverse acceptance, which uses it, and traverse
            // acceptance before the breakthrough bias, which uses it in turn.
            result.PocketStateScore = ResolveCompositePocketStateScore(result);
            result.TransitAcceptanceScore = ResolveCompositeTraverseAcceptanceScore(result);
            result.BreakthroughBias = ResolveCompositeLvnBreakthroughBias(result, selectedCandidate.SelectedPocket, context);
            result.Summary = BuildCompositeLvnSummary(result);
            return result;
        }

        /// <summary>
        /// Picks one profile's best pocket for the given close. Pockets are ranked by selection
        /// score with BocpdPruneThreshold as the tie tolerance; ties fall back to the nearer pocket
        /// and then to the higher pocket score. A null profile or one with no pockets returns the
        /// default, invalid candidate.
        /// </summary>
        private LvnSelectionCandidate BuildCompositeLvnSelectionCandidate(
            Model.PositionState profile,
            double closePrice,
            PlanState runtime,
            string sourceTag)
        {
            LvnSelectionCandidate candidate = default;
            if (profile == null)
                return candidate;

            List<LvnPocket> pockets = BuildCompositePocketCandidates(profile);
            if (pockets.Count <= 0)
                return candidate;

            // Ties are decided by distance and then pocket score, so the best distance is tracked
            // beside the best score.
            double bestScore = double.MinValue;
            double bestDistance = double.MaxValue;
            LvnPocket bestPocket = default;
            // Tick size turns price distances into tick counts for every pocket below.
            double tickSize = GetTickSize();
            for (int index = 0; index < pockets.Count; index++)
            {
                LvnPocket pocket = pockets[index];
                double distanceTicks = CalculateCompositePocketDistanceTicks(pocket, closePrice, tickSize);
                // A pocket counts as contained when its distance is within the same threshold used
                // as the tie tolerance.
                bool isContained = distanceTicks <= BocpdPruneThreshold;
                double score = ComputeCompositePocketSelectionScore(
                    pocket,
                    distanceTicks,
                    sourceTag,
                    isContained);
                // A pocket replaces the best when it beats the best score by more than the
                // threshold, or ties within it and is nearer by more than the threshold, or ties
                // on both and has a higher pocket score.
                if (score > bestScore + BocpdPruneThreshold
                    || (Math.Abs(score - bestScore) <= BocpdPruneThreshold
                        && (distanceTicks < bestDistance - BocpdPruneThreshold
                            || (Math.Abs(distanceTicks - bestDistance) <= BocpdPruneThreshold
                                && pocket.Score > bestPocket.Score))))
                {
                    bestPocket = pocket;
                    bestDistance = distanceTicks;
                    bestScore = score;
                }
            }

            // Reached when no pocket passed the comparison, for example when every score was NaN,
            // because any comparison with NaN is false.
            if (bestScore == double.MinValue)
                return candidate;

            candidate.IsValid = true;
            candidate.Profile = profile;
            candidate.SelectedPocket = bestPocket;
            candidate.NearestDistanceTicks = bestDistance;
            // Reliability is stored and also adds a DomFlowTFloor-weighted bonus to the selection
            // score, so a more reliable profile can outrank an equal pocket from a less reliable
            // one.
            candidate.SourceReliability = Clamp01(profile.Reliability);
            candidate.SelectionScore = bestScore + DomFlowTFloor * candidate.SourceReliability;
            candidate.SelectedSourceTag = sourceTag;
            // Same test as isContained, applied to the chosen pocket's distance.
            candidate.IsContainedPocket = bestDistance <= BocpdPruneThreshold;
            // Copied from the profile; BuildCompositeLvnContext turns it into the transit penalty.
            candidate.ClusterCandidateCount = profile.ClusterCandidateCount;
            return candidate;
        }

        /// <summary>
        /// Three-way resolution: fast and slow are resolved first, then the anchored candidate is
        /// weighed against that result. Anchored wins with a lead above 0.02, the base needs more
        /// than 0.04, and inside that band containment and then pocket score decide. Example:
        /// anchored 0.50 against base 0.53 meets neither margin, so a contained anchored pocket
        /// beats an uncontained base.
        /// </summary>
        private LvnSelectionCandidate ResolveCompositeLvnSelectionCandidate(
            LvnSelectionCandidate fastCandidate,
            LvnSelectionCandidate slowCandidate,
            LvnSelectionCandidate anchoredCandidate,
            double closePrice,
            PlanState runtime)
        {
            LvnSelectionCandidate baseCandidate = ResolveCompositeLvnSelectionCandidate(fastCandidate, slowCandidate, closePrice, runtime);
            if (!anchoredCandidate.IsValid)
                return baseCandidate;
            if (!baseCandidate.IsValid)
                return anchoredCandidate;
            // Overlapping or co-centred pockets are merged; the base takes the first slot, so the
            // anchored candidate gets the 0.18 support floor and its profile is the one kept.
            if (ShouldBlendCompositeLvnCandidates(baseCandidate, anchoredCandidate, runtime))
                return BlendCompositeLvnSelectionCandidates(baseCandidate, anchoredCandidate, closePrice, runtime);
            if (anchoredCandidate.SelectionScore > baseCandidate.SelectionScore + 0.02d)
                return anchoredCandidate;
            if (baseCandidate.SelectionScore > anchoredCandidate.SelectionScore + 0.04d)
                return baseCandidate;
            if (anchoredCandidate.IsContainedPocket && !baseCandidate.IsContainedPocket)
                return anchoredCandidate;
            // Equal pocket scores keep the base, since the anchored candidate needs a strictly
            // higher score.
            return anchoredCandidate.SelectedPocket.Score > baseCandidate.SelectedPocket.Score
                ? anchoredCandidate
                : baseCandidate;
        }

        /// <summary>
        /// Two-way resolution. If either candidate is invalid the other is returned as it is, which
        /// may be invalid too. Otherwise overlapping pockets are blended, and separate ones are
        /// ranked by a symmetric 0.03 score margin, then containment, then a distance lead of more
        /// than 0.5, and finally pocket score with slow winning exact ties.
        /// </summary>
        private LvnSelectionCandidate ResolveCompositeLvnSelectionCandidate(
            LvnSelectionCandidate fastCandidate,
            LvnSelectionCandidate slowCandidate,
            double closePrice,
            PlanState runtime)
        {
            if (!fastCandidate.IsValid)
                return slowCandidate;
            if (!slowCandidate.IsValid)
                return fastCandidate;
            if (ShouldBlendCompositeLvnCandidates(fastCandidate, slowCandidate, runtime))
                return BlendCompositeLvnSelectionCandidates(fastCandidate, slowCandidate, closePrice, runtime);
            // Scores within 0.03 of each other count as a tie and pass on to containment.
            if (slowCandidate.SelectionScore > fastCandidate.SelectionScore + 0.03d)
                return slowCandidate;
            if (fastCandidate.SelectionScore > slowCandidate.SelectionScore + 0.03d)
                return fastCandidate;
            // Containment decides only when exactly one side is contained; if both or neither are,
            // distance is next.
            if (slowCandidate.IsContainedPocket && !fastCandidate.IsContainedPocket)
                return slowCandidate;
            if (fastCandidate.IsContainedPocket && !slowCandidate.IsContainedPocket)
                return fastCandidate;
            // Example: slow at 1.2 and fast at 1.6 ticks differ by only 0.4, so the choice falls
            // through to pocket score.
            if (slowCandidate.NearestDistanceTicks < fastCandidate.NearestDistanceTicks - 0.5d)
                return slowCandidate;
            if (fastCandidate.NearestDistanceTicks < slowCandidate.NearestDistanceTicks - 0.5d)
                return fastCandidate;
            return slowCandidate.SelectedPocket.Score >= fastCandidate.SelectedPocket.Score
                ? slowCandidate
                : fastCandidate;
        }

        /// <summary>
        /// Decides whether two candidates describe the same area: their pockets overlap once
        /// widened by a tolerance, or their centroids lie within it. An invalid candidate on either
        /// side means no blend.
        /// </summary>
        private bool ShouldBlendCompositeLvnCandidates(
            LvnSelectionCandidate fastCandidate,
            LvnSelectionCandidate slowCandidate,
            PlanState runtime)
        {
            if (!fastCandidate.IsValid || !slowCandidate.IsValid)
                return false;

            double tickSize = GetTickSize();
            // The tolerance is LvnRelativePocketMinimumOverlapTicks ticks, at least one tick; tick
            // 0.25 with a setting of 2 gives 0.5. Without a positive tick size the tick count
            // itself serves as a price distance of at least 1.
            double tolerance = tickSize > 0d
                ? tickSize * Math.Max(1, runtime.LvnRelativePocketMinimumOverlapTicks)
                : Math.Max(1e-7d, Math.Max(1, runtime.LvnRelativePocketMinimumOverlapTicks));
            // Example with tolerance 0.5: pockets 100–101 and 101.4–102 overlap because 100 ≤
            // 102.5 and 101.4 ≤ 101.5.
            bool overlapsInterval = fastCandidate.SelectedPocket.Low <= slowCandidate.SelectedPocket.High + tolerance
                                     && slowCandidate.SelectedPocket.Low <= fastCandidate.SelectedPocket.High + tolerance;
            bool centroidsAgree = Math.Abs(fastCandidate.SelectedPocket.Centroid - slowCandidate.SelectedPocket.Centroid) <= tolerance;
            return overlapsInterval || centroidsAgree;
        }

        /// <summary>
        /// Merges two overlapping candidates into one pocket spanning both ranges. Each side's
        /// weight is its selection score, floored at 0.15 for the first argument and 0.18 for the
        /// second, and sets its share of the merged pocket score and cluster count. The merged
        /// pocket is then scored afresh at its new distance, so its selection score is not an
        /// average of the inputs.
        /// </summary>
        private LvnSelectionCandidate BlendCompositeLvnSelectionCandidates(
            LvnSelectionCandidate fastCandidate,
            LvnSelectionCandidate slowCandidate,
            double closePrice,
            PlanState runtime)
        {
            LvnSelectionCandidate result = default;
            // The floors keep a weak or negative score from cancelling a side, and make
            // supportWeight at least 0.33, so the divisions below never divide by zero.
            double fastSupport = Math.Max(0.15d, fastCandidate.SelectionScore);
            double slowSupport = Math.Max(0.18d, slowCandidate.SelectionScore);
            double supportWeight = fastSupport + slowSupport;
            double tickSize = GetTickSize();
            // A null tag falls back to the matching constant; blending a blended candidate chains
            // the tags, so a three-way blend carries three parts joined with "+".
            string mergedSourceTag = (fastCandidate.SelectedSourceTag ?? VelnoLiaCompositeConstants.LvnFastSourceTag)
                + "+" + (slowCandidate.SelectedSourceTag ?? VelnoLiaCompositeConstants.LvnSlowSourceTag);
            LvnPocket selectedPocket = default;
            selectedPocket.Low = NormalizePriceKey(Math.Min(fastCandidate.SelectedPocket.Low, slowCandidate.SelectedPocket.Low));
            selectedPocket.High = NormalizePriceKey(Math.Max(fastCandidate.SelectedPocket.High, slowCandidate.SelectedPocket.High));
            // The centroid is the midpoint of the union, not a blend of the input centroids.
            selectedPocket.Centroid = NormalizePriceKey((selectedPocket.Low + selectedPocket.High) * 0.5d);
            selectedPocket.WidthTicks = tickSize > 0d
                ? Math.Max(0d, (selectedPocket.High - selectedPocket.Low) / tickSize)
                : Math.Max(fastCandidate.SelectedPocket.WidthTicks, slowCandidate.SelectedPocket.WidthTicks);
            // Importance is summed, not averaged, so a blend outweighs either input.
            selectedPocket.Importance = fastCandidate.SelectedPocket.Importance + slowCandidate.SelectedPocket.Importance;
            // Example: pocket scores 0.6 and 0.8 with supports 0.4 and 0.2 give (0.24 + 0.16) /
            // 0.6 ≈ 0.667, plus the 0.05 blend bonus ≈ 0.717.
            selectedPocket.Score = Clamp01((fastCandidate.SelectedPocket.Score * fastSupport
                                            + slowCandidate.SelectedPocket.Score * slowSupport) / supportWeight
                                           + 0.05d);
            // The blend is Nested if either input was, or if the union is at least max(2, 1.5 ×
            // LvnRelativePocketMinimumOverlapTicks) ticks wide, which is 3 ticks for a setting of
            // 2; otherwise it is a Cluster.
            selectedPocket.Type = fastCandidate.SelectedPocket.Type == PocketKind.Nested
                                  || slowCandidate.SelectedPocket.Type == PocketKind.Nested
                                  || selectedPocket.WidthTicks >= Math.Max(2d, runtime.LvnRelativePocketMinimumOverlapTicks * 1.5d)
                ? PocketKind.Nested
                : PocketKind.Cluster;
            // The pocket's SourceTag records kind, range and score for display, while
            // SelectedSourceTag keeps only the joined source names.
            selectedPocket.SourceTag = mergedSourceTag + "|" + selectedPocket.Type
                                       + "|" + selectedPocket.Low.ToString(CultureInfo.InvariantCulture)
                                       + "-" + selectedPocket.High.ToString(CultureInfo.InvariantCulture)
                                       + "|score=" + selectedPocket.Score.ToString(CultureInfo.InvariantCulture);

            // Distance and containment are recomputed against the widened range.
            double mergedDistance = CalculateCompositePocketDistanceTicks(selectedPocket, closePrice, tickSize);
            result.IsValid = true;
            // The second argument's profile is kept when present.
            result.Profile = slowCandidate.Profile ?? fastCandidate.Profile;
            result.SelectedPocket = selectedPocket;
            result.NearestDistanceTicks = mergedDistance;
            result.SelectionScore = ComputeCompositePocketSelectionScore(
                selectedPocket,
                mergedDistance,
                mergedSourceTag,
                mergedDistance <= BocpdPruneThreshold);
            result.SelectedSourceTag = mergedSourceTag;
            result.IsContainedPocket = mergedDistance <= BocpdPruneThreshold;
            // Example: counts 1 and 0 with supports 0.4 and 0.2 give 0.4 / 0.6 ≈ 0.67, a
            // fractional count that stays below the >= 1 check for slow-confirmation damping.
            result.ClusterCandidateCount = (fastCandidate.ClusterCandidateCount * fastSupport + slowCandidate.ClusterCandidateCount * slowSupport) / supportWeight;
            return result;
        }

        /// <summary>
        /// Flattens a profile's pockets into one list: atomic nodes as stored, then micro corridors
        /// turned into Nested pockets. A null profile or empty collections give an empty list,
        /// never null.
        /// </summary>
        private List<LvnPocket> BuildCompositePocketCandidates(Model.PositionState profile)
        {
            List<LvnPocket> candidates = new List<LvnPocket>();
            if (profile == null)
                return candidates;

            if (profile.AtomicNodes != null && profile.AtomicNodes.Count > 0)
                candidates.AddRange(profile.AtomicNodes);

            if (profile.MicroLvns != null && profile.MicroLvns.Count > 0)
            {
                for (int index = 0; index < profile.MicroLvns.Count; index++)
                {
                    LvnCorridor micro = profile.MicroLvns[index];
                    // BaseScore copies Score here; pocket quality scoring later reads BaseScore.
                    candidates.Add(new LvnPocket
                    {
                        Low = micro.Low,
                        High = micro.High,
                        Centroid = micro.Centroid,
                        Type = PocketKind.Nested,
                        WidthTicks = micro.WidthTicks,
                        Importance = micro.Importance,
                        Score = micro.Score,
                        BaseScore = micro.Score,
                        SourceTag = micro.SourceTag
                    });
                }
            }

            return candidates;
        }

        /// <summary>
        /// Pools pockets from every non-null engine profile; the same price zone can appear from
        /// several profiles, and the merge collapses those copies into one ladder pocket.
        /// </summary>
        private List<LvnPocket> BuildCompositeLadderCandidates(PlanState runtime)
        {
            List<LvnPocket> candidates = new List<LvnPocket>();
            if (compositeEngine.Current != null)
                candidates.AddRange(BuildCompositePocketCandidates(compositeEngine.Current));
            if (compositeEngine.Last != null)
                candidates.AddRange(BuildCompositePocketCandidates(compositeEngine.Last));
            if (compositeEngine.Pending != null)
                candidates.AddRange(BuildCompositePocketCandidates(compositeEngine.Pending));

            return MergeCompositeLadderCandidates(candidates, runtime);
        }

        /// <summary>
        /// Collapses overlapping or nearly touching pockets into ladder pockets in a single sweep
        /// over the sorted list. Null or empty input returns a new empty list.
        /// </summary>
        private List<LvnPocket> MergeCompositeLadderCandidates(
            List<LvnPocket> candidates,
            PlanState runtime)
        {
            if (candidates == null || candidates.Count <= 0)
                return new List<LvnPocket>();

            double tickSize = GetTickSize();
            double tolerance = tickSize > 0d
                ? tickSize * Math.Max(1, runtime.LvnRelativePocketMinimumOverlapTicks)
                : Math.Max(1e-7d, Math.Max(1, runtime.LvnRelativePocketMinimumOverlapTicks));
            // The single-pass sweep depends on this Low-then-High order. A pocket joins the open
            // group when its Low lies within tolerance of the highest High of the pockets already
            // in the group.
            List<LvnPocket> ordered = candidates
                .OrderBy(candidate => candidate.Low)
                .ThenBy(candidate => candidate.High)
                .ToList();
            List<LvnPocket> merged = new List<LvnPocket>();
            List<LvnPocket> currentGroup = new List<LvnPocket>();
            for (int index = 0; index < ordered.Count; index++)
            {
                LvnPocket candidate = ordered[index];
                if (currentGroup.Count <= 0)
                {
                    currentGroup.Add(candidate);
                    continue;
                }

                // The group's reach is the highest High of its members, not the last member's
                // High, so a wide early pocket keeps absorbing later ones. Example with tolerance
                // 0.5: 100–101 and 101.3–102 group together, and 103–104 opens a new group because
                // 103 > 102.5.
                if (candidate.Low <= currentGroup.Max(member => member.High) + tolerance)
                {
                    currentGroup.Add(candidate);
                    continue;
                }

                // A gap larger than the tolerance closes the current group and starts a new one
                // with this pocket.
                merged.Add(BuildMergedCompositeLadderPocket(currentGroup, tickSize));
                currentGroup.Clear();
                currentGroup.Add(candidate);
            }

            // The last open group is flushed after the loop.
            if (currentGroup.Count > 0)
                merged.Add(BuildMergedCompositeLadderPocket(currentGroup, tickSize));
            return merged;
        }

        /// <summary>
        /// Turns one group into a ladder pocket. A single member is returned unchanged, keeping its
        /// own type and tag; larger groups get the union range, summed importance and an averaged
        /// score with a size bonus.
        /// </summary>
        private static LvnPocket BuildMergedCompositeLadderPocket(
            List<LvnPocket> group,
            double tickSize)
        {
            if (group == null || group.Count <= 0)
                return default;
            if (group.Count == 1)
                return group[0];

            LvnPocket merged = default;
            merged.Low = NormalizePriceKey(group.Min(candidate => candidate.Low));
            merged.High = NormalizePriceKey(group.Max(candidate => candidate.High));
            merged.Centroid = NormalizePriceKey((merged.Low + merged.High) * 0.5d);
            // Without a tick size, width falls back to the member count.
            merged.WidthTicks = tickSize > 0d
                ? Math.Max(0d, (merged.High - merged.Low) / tickSize)
                : Math.Max(1d, group.Count);
            merged.Importance = group.Sum(candidate => candidate.Importance);
            // The bonus is 0.04 per extra member, capped at 0.12: two members add 0.04, four or
            // more add 0.12. Scores 0.5 and 0.7 give 0.6 + 0.04 = 0.64.
            merged.Score = Clamp01(group.Average(candidate => candidate.Score) + Math.Min(0.12d, (group.Count - 1) * 0.04d));
            // Any nested member makes the merge Nested; otherwise a multi-member group is a
            // Cluster.
            merged.Type = group.Any(candidate => candidate.Type == PocketKind.Nested)
                ? PocketKind.Nested
                : (group.Count > 1
                    ? PocketKind.Cluster
                    : group[0].Type);
            merged.SourceTag = "merged|" + merged.Type
                + "|" + merged.Low.ToString(CultureInfo.InvariantCulture)
                + "-" + merged.High.ToString(CultureInfo.InvariantCulture)
                + "|score=" + merged.Score.ToString(CultureInfo.InvariantCulture);
            return merged;
        }

        /// <summary>
        /// Scans the ladder around the close for three references: a nested pocket that contains or
        /// nearly touches the close, the nearest pocket wholly below and the nearest wholly above.
        /// When both neighbours exist with the close between them, the gap is recorded as an air
        /// pocket. An empty ladder returns at once, leaving the nested fields and LadderSummary
        /// unset.
        /// </summary>
        private void PopulateCompositeLadderContext(
            ref CompositeLvn result,
            List<LvnPocket> ladderCandidates,
            LvnPocket selectedPocket,
            double closePrice,
            PlanState runtime)
        {
            if (ladderCandidates == null || ladderCandidates.Count <= 0)
                return;

            double tickSize = GetTickSize();
            // Proximity is counted in ticks, at least one.
            double proximityTolerance = Math.Max(1d, runtime.LvnRelativePocketMinimumOverlapTicks);
            double nearestLowerDistance = double.MaxValue;
            double nearestUpperDistance = double.MaxValue;
            double nearestContainingDistance = double.MaxValue;
            double nearestLowerScore = 0d;
            double nearestUpperScore = 0d;

            // A nested selection seeds the nested reference; it remains only if no nested ladder
            // pocket qualifies in the loop.
            if (selectedPocket.Type == PocketKind.Nested)
            {
                result.HasContainingNestedPocket = true;
                result.NestedPocketLow = selectedPocket.Low;
                result.NestedPocketHigh = selectedPocket.High;
                result.NestedPocketScore = selectedPocket.Score;
            }

            for (int index = 0; index < ladderCandidates.Count; index++)
            {
                LvnPocket candidate = ladderCandidates[index];
                // The selected pocket is recognised by bounds matching within
                // AbQuoteEqualityEpsilon; if no ladder pocket matches, none is skipped.
                bool isSelectedCandidate = Math.Abs(candidate.Low - selectedPocket.Low) <= AbQuoteEqualityEpsilon
                                           && Math.Abs(candidate.High - selectedPocket.High) <= AbQuoteEqualityEpsilon;
                // This check runs before the selected-pocket skip, so the selected pocket itself
                // can also become the nested reference.
                if (candidate.Type == PocketKind.Nested)
                {
                    double containingDistanceTicks = CalculateCompositePocketDistanceTicks(candidate, closePrice, tickSize);
                    // Containment is an inclusive test on the raw bounds, with no epsilon.
                    bool isContaining = closePrice >= candidate.Low && closePrice <= candidate.High;
                    if (isContaining || containingDistanceTicks <= proximityTolerance)
                    {
                        // A pocket that contains the close always takes over. Because the distance
                        // tracker starts at MaxValue even after seeding, the first qualifying
                        // pocket also replaces the seed; later nearby ones must be nearer by more
                        // than BocpdPruneThreshold, or as near with a higher score.
                        bool preferUpdate = !result.HasContainingNestedPocket || isContaining;
                        if (preferUpdate
                            || containingDistanceTicks < nearestContainingDistance - BocpdPruneThreshold
                            || (Math.Abs(containingDistanceTicks - nearestContainingDistance) <= BocpdPruneThreshold
                                && candidate.Score > result.NestedPocketScore))
                        {
                            result.HasContainingNestedPocket = true;
                            result.NestedPocketLow = candidate.Low;
                            result.NestedPocketHigh = candidate.High;
                            result.NestedPocketScore = candidate.Score;
                            nearestContainingDistance = containingDistanceTicks;
                        }
                    }
                }

                if (isSelectedCandidate)
                    continue;

                // Only pockets lying wholly below the close are lower references; a pocket
                // straddling the close is neither lower nor upper.
                if (candidate.High < closePrice - AbQuoteEqualityEpsilon)
                {
                    // Without a tick size the distance stays in price units.
                    double lowerDistanceTicks = tickSize > 0d
                        ? (closePrice - candidate.High) / tickSize
                        : closePrice - candidate.High;
                    // Nearer by more than the threshold wins; an equal distance goes to the higher
                    // score.
                    if (lowerDistanceTicks < nearestLowerDistance - BocpdPruneThreshold
                        || (Math.Abs(lowerDistanceTicks - nearestLowerDistance) <= BocpdPruneThreshold
                            && candidate.Score > nearestLowerScore))
                    {
                        result.HasLowerPocketReference = true;
                        result.LowerPocketLow = candidate.Low;
                        result.LowerPocketHigh = candidate.High;
                        result.LowerPocketDistanceTicks = lowerDistanceTicks;
                        result.LowerPocketType = candidate.Type;
                        nearestLowerDistance = lowerDistanceTicks;
                        nearestLowerScore = candidate.Score;
                    }
                }
                else if (candidate.Low > closePrice + AbQuoteEqualityEpsilon)
                {
                    double upperDistanceTicks = tickSize > 0d
                        ? (candidate.Low - closePrice) / tickSize
                        : candidate.Low - closePrice;
                    if (upperDistanceTicks < nearestUpperDistance - BocpdPruneThreshold
                        || (Math.Abs(upperDistanceTicks - nearestUpperDistance) <= BocpdPruneThreshold
                            && candidate.Score > nearestUpperScore))
                    {
                        result.HasUpperPocketReference = true;
                        result.UpperPocketLow = candidate.Low;
                        result.UpperPocketHigh = candidate.High;
                        result.UpperPocketDistanceTicks = upperDistanceTicks;
                        result.UpperPocketType = candidate.Type;
                        nearestUpperDistance = upperDistanceTicks;
                        nearestUpperScore = candidate.Score;
                    }
                }
            }

            // Example: lower pocket high 100, upper pocket low 102 and tick 0.25 give an air
            // pocket 8 ticks wide, centred at 101.
            if (result.HasLowerPocketReference
                && result.HasUpperPocketReference
                && closePrice > result.LowerPocketHigh
                && closePrice < result.UpperPocketLow)
            {
                result.IsAirPocketContext = true;
                result.AirPocketWidthTicks = tickSize > 0d
                    ? Math.Max(0d, (result.UpperPocketLow - result.LowerPocketHigh) / tickSize)
                    : Math.Max(0d, result.UpperPocketLow - result.LowerPocketHigh);
                result.AirPocketCenter = NormalizePriceKey((result.LowerPocketHigh + result.UpperPocketLow) * 0.5d);
            }

            // Built last so the summary sees the air-pocket flag.
            result.LadderSummary = BuildCompositeLadderSummary(result);
        }

        /// <summary>
        /// Builds a compact ladder label, where the air width replaces the separate low and high
        /// distances. Example: "nest@100-101 | air=8t"; with no references it returns an empty
        /// string.
        /// </summary>
        private static string BuildCompositeLadderSummary(CompositeLvn lvn)
        {
            List<string> parts = new List<string>();
            if (lvn.HasContainingNestedPocket)
                parts.Add("nest@" + lvn.NestedPocketLow.ToString(CultureInfo.InvariantCulture) + "-" + lvn.NestedPocketHigh.ToString(CultureInfo.InvariantCulture));
            if (lvn.IsAirPocketContext && lvn.AirPocketWidthTicks > 0d)
            {
                parts.Add("air=" + lvn.AirPocketWidthTicks.ToString("0.##", CultureInfo.InvariantCulture) + "t");
            }
            else
            {
                if (lvn.HasLowerPocketReference)
                    parts.Add("low=" + lvn.LowerPocketDistanceTicks.ToString("0.##", CultureInfo.InvariantCulture) + "t");
                if (lvn.HasUpperPocketReference)
                    parts.Add("high=" + lvn.UpperPocketDistanceTicks.ToString("0.##", CultureInfo.InvariantCulture) + "t");
            }

            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Location must be set before its summary, which switches on LocationMode.
        /// </summary>
        private static void PopulateCompositeLocationContext(ref CompositeLvn result, double closePrice)
        {
            result.LocationMode = ResolveCompositeLvnLocationMode(result, closePrice);
            result.LocationSummary = BuildCompositeLocationSummary(result);
        }

        /// <summary>
        /// Resolves where the close sits, in priority order: unavailable, inside a containing
        /// nested pocket, between ladder neighbours, inside the selected pocket, then above or
        /// below it. The inside checks allow an AbQuoteEqualityEpsilon margin. As the air-pocket
        /// check comes first, a close inside the selected pocket is reported as BetweenLadders when
        /// ladder neighbours surround it.
        /// </summary>
        private static LocationMode ResolveCompositeLvnLocationMode(
            CompositeLvn lvn,
            double closePrice)
        {
            if (!lvn.IsAvailable)
                return LocationMode.OutsideManifold;

            // A close inside a containing nested pocket is InsideNested even when it also lies
            // inside the selected pocket.
            if (lvn.HasContainingNestedPocket
                && closePrice >= lvn.NestedPocketLow - AbQuoteEqualityEpsilon
                && closePrice <= lvn.NestedPocketHigh + AbQuoteEqualityEpsilon)
            {
                return LocationMode.InsideNested;
            }

            if (lvn.IsAirPocketContext)
                return LocationMode.BetweenLadders;

            if (closePrice >= lvn.PocketLow - AbQuoteEqualityEpsilon
                && closePrice <= lvn.PocketHigh + AbQuoteEqualityEpsilon)
            {
                return LocationMode.InsidePocket;
            }

            if (closePrice > lvn.PocketHigh)
                return LocationMode.AbovePocket;
            if (closePrice < lvn.PocketLow)
                return LocationMode.BelowPocket;
            return LocationMode.OutsideManifold;
        }

        /// <summary>
        /// Maps the mode to a lowercase label; OutsideManifold and any other mode give an empty
        /// string.
        /// </summary>
        private static string BuildCompositeLocationSummary(CompositeLvn lvn)
        {
            switch (lvn.LocationMode)
            {
                case LocationMode.InsidePocket:
                    return "inside_pocket";
                case LocationMode.AbovePocket:
                    return "above_pocket";
                case LocationMode.BelowPocket:
                    return "below_pocket";
                case LocationMode.InsideNested:
                    return "inside_nested";
                case LocationMode.BetweenLadders:
                    return "between_ladders";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Classifies the pocket state from values already computed, touching no instance state.
        /// Precedence: degenerate pocket, then event type, then a close above or below, then nested
        /// or between-ladders location, then re-entry, and last the close's position inside the
        /// pocket. Event kinds not in the switch, such as Touch, fall through to the flag checks.
        /// </summary>
        internal static CompositePocketState ResolveCompositePocketStateCore(
            LocationMode locationMode,
            EventKind eventType,
            bool closedAbovePocket,
            bool closedBelowPocket,
            bool reenteredPocket,
            bool crossedUp,
            bool crossedDown,
            double closePrice,
            double pocketLow,
            double pocketHigh)
        {
            // Zero-width or inverted bounds give NoFormation before anything else.
            if (pocketHigh <= pocketLow)
                return CompositePocketState.NoFormation;

            switch (eventType)
            {
                case EventKind.ReclaimAbove:
                    return CompositePocketState.ClosedAbove;
                case EventKind.ReclaimBelow:
                    return CompositePocketState.ClosedBelow;
                case EventKind.HoldAbove:
                case EventKind.HoldBelow:
                    return CompositePocketState.Rejected;
                case EventKind.PassAbove:
                case EventKind.PassBelow:
                    return CompositePocketState.Accepted;
            }

            if (closedAbovePocket)
                return CompositePocketState.ClosedAbove;
            if (closedBelowPocket)
                return CompositePocketState.ClosedBelow;
            if (locationMode == LocationMode.InsideNested
                || locationMode == LocationMode.BetweenLadders)
            {
                return CompositePocketState.Nested;
            }
            if (reenteredPocket)
                return CompositePocketState.Reentered;
            if (locationMode == LocationMode.InsidePocket)
            {
                // The 1e-7 floor keeps the division finite.
                double denominator = Math.Max(pocketHigh - pocketLow, 1e-7d);
                // Example: pocket 100–102 and close 101.6 give ratio 0.8, so OpenHigh; 100.4 gives
                // 0.2, OpenLow; 101 gives 0.5, Test. A crossing on this bar turns all three into
                // Touch.
                double midpointRatio = Clamp01((closePrice - pocketLow) / denominator);
                if (crossedUp || crossedDown)
                    return CompositePocketState.Touch;
                if (midpointRatio >= 0.72d)
                    return CompositePocketState.OpenHigh;
                if (midpointRatio <= 0.28d)
                    return CompositePocketState.OpenLow;
                return CompositePocketState.Test;
            }

            return CompositePocketState.NoFormation;
        }

        /// <summary>
        /// Sums bias terms and clamps the total to [-1, 1]. Narrow atomic pockets push it up, while
        /// wide or nested pockets, high distance scores, containing nested pockets and strong
        /// confluence push it down. An unavailable LVN gives 0.
        /// </summary>
        private static double ResolveCompositeLvnBreakthroughBias(
            CompositeLvn lvn,
            LvnPocket selectedPocket,
            Session context)
        {
            if (!lvn.IsAvailable)
                return 0d;

            // Despite its name, this holds the pocket width in ticks.
            double distancePenalty = Math.Max(0d, selectedPocket.WidthTicks);
            double ticksFromPocketBias;
            // A width of 4 or less gives +0.10, 12 or more −0.20, linear between: width 8 gives
            // 0.10 − 0.30 × 0.5 = −0.05.
            if (distancePenalty <= 4d)
                ticksFromPocketBias = 0.10d;
            else if (distancePenalty >= 12d)
                ticksFromPocketBias = -0.20d;
            else
                ticksFromPocketBias = 0.10d - 0.30d * Clamp01((distancePenalty - 4d) / 8d);
            double typeBias;
            switch (selectedPocket.Type)
            {
                case PocketKind.Atomic:
                    typeBias = 0.08d;
                    break;
                case PocketKind.Cluster:
                    typeBias = 0.02d;
                    break;
                case PocketKind.Broad:
                    typeBias = -0.18d;
                    break;
                case PocketKind.Nested:
                    typeBias = -0.24d;
                    break;
                default:
                    typeBias = 0d;
                    break;
            }

            // A higher distance score lowers the bias by up to 0.24, and a containing nested
            // pocket by up to 0.18 scaled by its score.
            double eventQualityPenalty = -0.24d * Clamp01(lvn.DistanceScore);
            double locationBias = lvn.HasContainingNestedPocket
                ? -0.18d * Clamp01(lvn.NestedPocketScore)
                : 0d;
            double ladderBias;
            // Neighbours on both sides give −0.12, one side +0.02, none BocpdDualScaleBoost.
            if (lvn.HasUpperPocketReference && lvn.HasLowerPocketReference)
                ladderBias = -0.12d;
            else if (lvn.HasUpperPocketReference || lvn.HasLowerPocketReference)
                ladderBias = 0.02d;
            else
                ladderBias = BocpdDualScaleBoost;
            double airPocketBias = 0d;
            if (lvn.IsAirPocketContext)
            {
                // Gaps of 3 ticks or less give −0.10, 8 or more BocpdDualScaleBoost, linear
                // between: 5.5 ticks gives −0.10 + 0.16 × 0.5 = −0.02.
                if (lvn.AirPocketWidthTicks >= 8d)
                    airPocketBias = BocpdDualScaleBoost;
                else if (lvn.AirPocketWidthTicks <= 3d)
                    airPocketBias = -0.10d;
                else
                    airPocketBias = -0.10d + 0.16d * Clamp01((lvn.AirPocketWidthTicks - 3d) / 5d);
            }
            double confluenceBias = -0.22d * Clamp01(lvn.PocketConfluence);
            // Reads TransitAcceptanceScore, so this method must run after
            // ResolveCompositeTraverseAcceptanceScore.
            double traverseAcceptanceBias = DomFlowTFloor * Clamp01(lvn.TransitAcceptanceScore);
            double raw = ticksFromPocketBias
                         + typeBias
                         + eventQualityPenalty
                         + locationBias
                         + ladderBias
                         + airPocketBias
                         + confluenceBias
                         + traverseAcceptanceBias;
            return Math.Max(-1d, Math.Min(1d, raw));
        }

        /// <summary>
        /// Blends distance score, the pocket's base score, its kind, width stability, nested or air
        /// context and ladder coverage into one quality figure. It runs before confluence is added
        /// and before the hierarchy is known.
        /// </summary>
        private static double ResolveCompositePocketQualityScore(
            CompositeLvn lvn,
            LvnPocket selectedPocket)
        {
            if (!lvn.IsAvailable)
                return 0d;

            double distancePenalty = Math.Max(0d, selectedPocket.WidthTicks);
            // Stability peaks at a width of 4 ticks and falls by 1/8 per tick away: 4 gives 1, 0
            // or 8 give 0.5, 12 or more give 0.
            double distanceStability = Clamp01(1d - Math.Abs(distancePenalty - 4d) / 8d);
            double typeWeight;
            switch (selectedPocket.Type)
            {
                case PocketKind.Nested:
                    typeWeight = 0.88d;
                    break;
                case PocketKind.Cluster:
                    typeWeight = 0.82d;
                    break;
                case PocketKind.Broad:
                    typeWeight = 0.74d;
                    break;
                case PocketKind.Atomic:
                    typeWeight = 0.6d;
                    break;
                default:
                    typeWeight = 0.45d;
                    break;
            }

            double nestedWeight = lvn.HasContainingNestedPocket
                ? Clamp01(lvn.NestedPocketScore)
                : 0d;
            double airPocketWeight = lvn.IsAirPocketContext
                ? Clamp01(lvn.AirPocketWidthTicks / 8d)
                : 0d;
            double ladderWeight;
            if (lvn.HasUpperPocketReference && lvn.HasLowerPocketReference)
                ladderWeight = 1d;
            else if (lvn.HasUpperPocketReference || lvn.HasLowerPocketReference)
                ladderWeight = 0.62d;
            else
                ladderWeight = 0.32d;

            // The nested and air terms share one slot through Math.Max, so having both counts no
            // more than the stronger one.
            double raw = 0.34d * Clamp01(lvn.DistanceScore)
                         + 0.16d * Clamp01(selectedPocket.BaseScore)
                         + 0.18d * typeWeight
                         + 0.16d * distanceStability
                         + 0.14d * Math.Max(nestedWeight, airPocketWeight)
                         + 0.10d * ladderWeight;
            return Clamp01(raw);
        }

        /// <summary>
        /// Scores how settled the pocket state is from the state core, hierarchy stage, quality,
        /// event type and location; closed states weigh most and unlisted states, NoFormation among
        /// them, least.
        /// </summary>
        private static double ResolveCompositePocketStateScore(CompositeLvn lvn)
        {
            if (!lvn.IsAvailable)
                return 0d;

            double stateWeight;
            switch (lvn.PocketStateCore)
            {
                case CompositePocketState.ClosedAbove:
                case CompositePocketState.ClosedBelow:
                    stateWeight = 0.96d;
                    break;
                case CompositePocketState.Rejected:
                case CompositePocketState.Accepted:
                case CompositePocketState.Reentered:
                    stateWeight = 0.84d;
                    break;
                case CompositePocketState.Nested:
                    stateWeight = 0.78d;
                    break;
                case CompositePocketState.OpenHigh:
                case CompositePocketState.OpenLow:
                    stateWeight = 0.66d;
                    break;
                case CompositePocketState.Touch:
                    stateWeight = 0.56d;
                    break;
                case CompositePocketState.Test:
                    stateWeight = 0.48d;
                    break;
                default:
                    stateWeight = 0.2d;
                    break;
            }

            // Full gives 1, Aligned 0.72, Partial 0.42 and any other stage 0.18.
            double lineageWeight = lvn.HierarchyStage == CompositeStage.Full
                ? 1d
                : (lvn.HierarchyStage == CompositeStage.Aligned ? 0.72d : (lvn.HierarchyStage == CompositeStage.Partial ? 0.42d : 0.18d));
            // The default EventKind value weighs 0.18, Touch 0.44 and any other event 0.88.
            double confirmationWeight = lvn.EventType == default(EventKind)
                ? 0.18d
                : (lvn.EventType == EventKind.Touch ? 0.44d : 0.88d);
            // Nested or between-ladders location weighs 0.86, inside the pocket 0.74 and anything
            // else 0.58.
            double locationWeight = lvn.LocationMode == LocationMode.InsideNested
                                    || lvn.LocationMode == LocationMode.BetweenLadders
                ? 0.86d
                : (lvn.LocationMode == LocationMode.InsidePocket ? 0.74d : 0.58d);
            double raw = 0.34d * stateWeight
                         + 0.24d * lineageWeight
                         + 0.22d * Clamp01(lvn.PocketQuality)
                         + 0.12d * confirmationWeight
                         + DomFlowTFloor * locationWeight;
            return Clamp01(raw);
        }

        /// <summary>
        /// Uses one of two weightings. When the pocket has closed beyond, sits in nested context or
        /// a reclaim fired, transit and event confidences lead; otherwise state score, quality and
        /// recency decide. Fallback example: state 0.6, quality 0.5 and recency 0.2 give 0.27 +
        /// 0.175 + 0.04 = 0.485 before Clamp01.
        /// </summary>
        private static double ResolveCompositeTraverseAcceptanceScore(CompositeLvn lvn)
        {
            if (!lvn.IsAvailable)
                return 0d;

            bool isTraverseReady = lvn.PocketStateCore == CompositePocketState.ClosedAbove
                                   || lvn.PocketStateCore == CompositePocketState.ClosedBelow
                                   || lvn.PocketStateCore == CompositePocketState.Nested
                                   || lvn.EventType == EventKind.ReclaimAbove
                                   || lvn.EventType == EventKind.ReclaimBelow;
            if (!isTraverseReady)
                return Clamp01(0.45d * lvn.PocketStateScore + 0.35d * lvn.PocketQuality + 0.2d * lvn.EventRecency);

            return Clamp01(0.34d * Clamp01(lvn.TransitConfidence)
                           + 0.24d * Clamp01(lvn.EventConfidence)
                           + 0.2d * Clamp01(lvn.PocketQuality)
                           + 0.12d * Clamp01(lvn.PocketStateScore)
                           + 0.1d * Clamp01(lvn.EventRecency));
        }

        /// <summary>
        /// Yields the enum name, a colon and the quality after Clamp01 in the invariant culture;
        /// empty when unavailable or NoFormation.
        /// </summary>
        private static string BuildCompositePocketStateSummary(CompositeLvn lvn)
        {
            if (!lvn.IsAvailable || lvn.PocketStateCore == CompositePocketState.NoFormation)
                return string.Empty;

            return lvn.PocketStateCore.ToString() + ":" + Clamp01(lvn.PocketQuality).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Assesses each non-null session in start order, giving it its previous and next neighbour
        /// and the medians of width and TPO brackets across all sessions, then writes the results
        /// onto the snapshot objects, the same instances the caller's list holds. An empty or
        /// all-null list does nothing.
        /// </summary>
        private static void AnnotateContextualSessionAssessments(List<SessionSnapshot> sessions, PlanState runtime)
        {
            if (sessions == null || sessions.Count <= 0)
                return;

            List<SessionSnapshot> orderedSessions = sessions
                .Where(session => session != null)
                .OrderBy(session => session.SessionStart)
                .ToList();
            if (orderedSessions.Count <= 0)
                return;

            // The medians are computed once over the whole ordered set, so each session is judged
            // against the same references.
            double referenceSessionWidth = ResolveMedianCompositeSessionWidth(orderedSessions);
            double referenceSessionTpo = ResolveMedianCompositeSessionTpoBrackets(orderedSessions);

            for (int index = 0; index < orderedSessions.Count; index++)
            {
                // The first session gets no previous neighbour and the last no next; both are
                // passed as null.
                SessionSnapshot previousSession = index > 0
                    ? orderedSessions[index - 1]
                    : null;
                SessionSnapshot session = orderedSessions[index];
                SessionSnapshot nextSession = index + 1 < orderedSessions.Count
                    ? orderedSessions[index + 1]
                    : null;
                SessionAssessment assessment = BuildContextualSessionAssessment(
                    session,
                    previousSession,
                    nextSession,
                    referenceSessionWidth,
                    referenceSessionTpo,
                    runtime);
                // Applied inside the loop, so a session's new values are already written when the
                // next session is assessed with it as its previous neighbour.
                ApplyContextualSessionAssessment(session, assessment);
            }
        }

        /// <summary>
        /// Copies an assessment onto a snapshot, turning null strings into empty ones and passing
        /// each numeric value through Clamp01; a null session is ignored.
        /// </summary>
        private static void ApplyContextualSessionAssessment(
            SessionSnapshot session,
            SessionAssessment assessment)
        {
            if (session == null)
                return;

            session.ShapeTag = assessment.ShapeTag ?? string.Empty;
            session.ShapeScore = Clamp01(assessment.ShapeScore);
            session.EventDistortion = Clamp01(assessment.EventDistortion);
            session.MigrationScore = Clamp01(assessment.MigrationScore);
            session.StructuralLvnScore = Clamp01(assessment.StructuralLvnScore);
            session.LvnPrimaryScore = Clamp01(assessment.LvnPrimaryScore);
            session.LvnSecondaryScore = Clamp01(assessment.LvnSecondaryScore);
            session.LvnClass = assessment.LvnClass ?? string.Empty;
            session.OvernightDistortion = Clamp01(assessment.OvernightDistortion);
            session.QualityScore = Clamp01(assessment.QualityScore);
            session.EdgeScore = Clamp01(assessment.EdgeScore);
            session.NarrativeTag = assessment.NarrativeTag ?? string.Empty;
            session.NarrativeConfidence = Clamp01(assessment.NarrativeConfidence);
            session.RegimeChainTag = assessment.RegimeChainTag ?? string.Empty;
            session.RegimeGraphScore = Clamp01(assessment.RegimeGraphScore);
            session.PreferredSource = assessment.PreferredSource ?? string.Empty;
            session.SourceScore = Clamp01(assessment.SourceScore);
            session.CompositeScore = Clamp01(assessment.CompositeScore);
            session.Summary = assessment.Summary ?? string.Empty;
        }
    }
}
