/*
 * Builds volume composite profiles from session snapshots, plus anchored variants of them.
 * BuildCompositeProfile picks candidate sessions and keeps a structurally aligned subset. It sums
 * their recency-weighted price, bid and ask histograms, then derives the value area, LVN nodes,
 * pockets, corridors and a one-line summary. The anchored entry points first try manual and auto
 * anchors; each anchor yields a profile built through BuildCompositeProfile under the "anchored"
 * horizon, and the best-scoring one is returned. Only when no anchor yields a profile do they fall
 * back to a date-based session selection. Auto anchors come from scoring each consecutive pair of
 * reliable sessions for a regime break.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using App.Planning;
using Model;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        private Model.PositionState BuildCompositeProfile(List<SessionSnapshot> sessions, PlanState rt, string horizonTag, int requestedDays)
        {
            // A null or empty list returns null, so every caller must handle a missing profile.
            if (sessions == null || sessions.Count <= 0)
                return null;

            // Newest start first, which is the order the overlap prefilter, the annotation and the
            // structural selection all receive.
            var candidateSessions = sessions.OrderByDescending(x => x.StartTime).ToList();
            // The overlap prefilter runs only when enabled and a positive tick size is known.
            if (rt.UseOverlapPrefilter && rt.ComputedTickSize > 0.0)
                candidateSessions = FilterSessionsByPriceOverlap(candidateSessions, rt.ComputedTickSize, rt);
            // Runs before selection, so the annotations on the candidates exist before the
            // selector and the later summaries read them.
            AnnotateContextualSessionAssessments(candidateSessions, rt);

            bool structuralAlignmentApplied = false;
            string structuralAlignmentSummary = string.Empty;
            // Besides the chosen sessions, the selector reports a score, a policy, a summary text
            // and whether hybrid selection was applied; all of these are copied onto the profile.
            var selectedSessions = SelectStructurallyAlignedCompositeSessionsHybridGuidance(
                candidateSessions,
                rt,
                horizonTag,
                requestedDays,
                out var structuralAlignmentScore,
                out var structuralAlignmentPolicy,
                out structuralAlignmentSummary,
                out structuralAlignmentApplied);
            // An empty selection falls back to every candidate rather than producing a profile
            // from no sessions.
            if (selectedSessions.Count <= 0)
                selectedSessions = candidateSessions;

            // SessionsAvailable counts candidates after the optional prefilter, not the raw input
            // list.
            var profile = new Model.PositionState
            {
                RequestedDays = requestedDays,
                StepTicks = rt.CompositeStepTicks,
                SessionsAvailable = candidateSessions.Count,
                SessionsUsed = selectedSessions.Count,
                StructuralAlignmentScore = structuralAlignmentScore,
                StructuralAlignmentPolicy = structuralAlignmentPolicy,
                Horizon = horizonTag,
                StructuralAlignmentSelectionApplied = structuralAlignmentApplied,
                StructuralAlignmentSelectionSummary = structuralAlignmentSummary
            };

            // Re-sorted by end time so index 0 is the most recently ended session; the recency
            // weight depends on this rank, not on timestamps.
            var ordered = selectedSessions.OrderByDescending(x => x.EndTime).ToList();
            for (int si = 0; si < ordered.Count; si++)
            {
                var session = ordered[si];
                double recencyWeight = ResolveCompositeRecencyWeight(si);
                // Only sessions with continuous samples count here; this count later drives
                // coverage and the quality tag.
                if (session.ContinuousVolumeSampleCount > 0)
                    profile.ContinuousSessionsUsed++;

                // Prices are normalized before accumulating, so the same level from different
                // sessions lands in one bucket. For example, 100 at a price with weight w0 plus 50
                // at that price with weight w1 gives 100*w0 + 50*w1.
                var priceVolumeEntries = SnapshotHistogramEntries(session.ContinuousPriceVolume);
                for (int i = 0; i < priceVolumeEntries.Count; i++)
                {
                    var kv = priceVolumeEntries[i];
                    AccumulateHistogramValue(profile.PriceVolume, NormalizePriceKey(kv.Key), kv.Value * recencyWeight);
                }

                // Bid volume is merged with the same per-session weight and key normalization as
                // price volume.
                var bidEntries = SnapshotHistogramEntries(session.ContinuousBidVolume);
                for (int i = 0; i < bidEntries.Count; i++)
                {
                    var kv = bidEntries[i];
                    AccumulateHistogramValue(profile.BidVolume, NormalizePriceKey(kv.Key), kv.Value * recencyWeight);
                }

                // Ask volume likewise, keeping the three histograms aligned on the same keys.
                var askEntries = SnapshotHistogramEntries(session.ContinuousAskVolume);
                for (int i = 0; i < askEntries.Count; i++)
                {
                    var kv = askEntries[i];
                    AccumulateHistogramValue(profile.AskVolume, NormalizePriceKey(kv.Key), kv.Value * recencyWeight);
                }
            }

            // Share of used sessions that had continuous data, e.g. 3 of 5 gives 0.6; zero used
            // sessions gives 0 instead of dividing by zero.
            profile.ContinuousCoverage = profile.SessionsUsed > 0 ? (double)profile.ContinuousSessionsUsed / profile.SessionsUsed : 0.0;
            profile.QualityTag = BuildProfileQualityTag(profile.SessionsUsed, profile.ContinuousSessionsUsed);
            // Mean per-session quality, clamped to 0..1.
            profile.AverageSessionQualityScore = selectedSessions.Count > 0 ? Clamp01(selectedSessions.Average(x => x.SessionQualityScore)) : 0.0;
            profile.ContextualSummary = BuildCompositeContextualSummary(selectedSessions);
            // The explain text is built only when the flag is on; otherwise it stays empty and is
            // left out of the summary.
            profile.FrozenSelectionSummary = rt.ShowFrozenSelectionExplain ? BuildFrozenSelectionExplainSummary(horizonTag, selectedSessions, candidateSessions) : string.Empty;
            ResolveCompositePreferredSource(selectedSessions, out string compositePreferredSource, out double compositeQualityScore);
            profile.PreferredSource = compositePreferredSource;
            profile.CompositeQualityScore = compositeQualityScore;
            profile.RegimeGraphSummary = BuildCompositeRegimeGraphSummary(selectedSessions);
            // Value area low, point of control and high come from the weighted price histogram
            // only, not from bid or ask.
            ComputeValueArea(profile.PriceVolume, out profile.VAL, out profile.POC, out profile.VAH);
            // Primary detection also gets the ordered sessions, while canonical detection works
            // from the profile alone.
            var primaryLvns = DetectCompositeLvnNodes(profile, ordered, rt);
            profile.LVNNodes.AddRange(primaryLvns);
            profile.CanonicalLvnNodes.AddRange(DetectCanonicalLvnNodes(profile, rt));
            List<LvnLevel> lvnNodesToUse;
            // Strategy 1 uses canonical nodes, 2 uses the union of both sets, and any other value
            // uses the primary nodes.
            switch (rt.LvnStrategy)
            {
                case 1:
                    lvnNodesToUse = profile.CanonicalLvnNodes;
                    break;
                case 2:
                    lvnNodesToUse = new List<LvnLevel>(primaryLvns);
                    for (int i = 0; i < profile.CanonicalLvnNodes.Count; i++)
                    {
                        var node = profile.CanonicalLvnNodes[i];
                        bool exists = false;
                        for (int j = 0; j < lvnNodesToUse.Count; j++)
                        {
                            // Duplicates are judged by an absolute price distance of 0.02, not by
                            // ticks. With a primary node at 100.00, a canonical node at 100.015 is
                            // dropped and one at 100.03 is added. Because the list grows as nodes
                            // are added, canonical nodes are also deduplicated against each other.
                            if (Math.Abs(lvnNodesToUse[j].Price - node.Price) <= 0.02) { exists = true; break; }
                        }
                        if (!exists) lvnNodesToUse.Add(node);
                    }
                    break;
                default:
                    lvnNodesToUse = primaryLvns;
                    break;
            }
            // Corridors are built from the pockets just added, so pockets must be filled first.
            profile.LVNPockets.AddRange(BuildCompositeLvnPockets(lvnNodesToUse, rt));
            profile.LVNCorridors.AddRange(BuildCompositeLvnCorridors(profile.LVNPockets, rt));

            // sess compares used sessions with requested days, while raw compares used sessions
            // with available candidates; numbers are formatted with Inv.
            profile.Summary = horizonTag
                + " stepTicks=" + profile.StepTicks.ToString()
                + " qual=" + profile.QualityTag
                + " sess=" + profile.SessionsUsed.ToString()
                + "/" + requestedDays.ToString()
                + " raw=" + profile.SessionsUsed.ToString()
                + "/" + profile.SessionsAvailable.ToString()
                + " struct=" + profile.StructuralAlignmentScore.ToString(Inv)
                + " avgq=" + profile.AverageSessionQualityScore.ToString(Inv)
                + (string.IsNullOrWhiteSpace(profile.RegimeGraphSummary) ? string.Empty : " graph=" + profile.RegimeGraphSummary)
                + (string.IsNullOrWhiteSpace(profile.PreferredSource) ? string.Empty : " pref=" + profile.PreferredSource + ":" + profile.CompositeQualityScore.ToString(Inv) + "(comp)")
                + " VAL=" + profile.VAL.ToString(Inv) + " POC=" + profile.POC.ToString(Inv) + " VAH=" + profile.VAH.ToString(Inv)
                + " LVN=" + profile.LVNNodes.Count.ToString() + "/" + profile.LVNPockets.Count.ToString() + "/" + profile.LVNCorridors.Count.ToString();
            // Each optional part is appended only when its text is non-blank, keeping the summary
            // compact.
            if (!string.IsNullOrWhiteSpace(profile.AnchoredSummary))
                profile.Summary = profile.Summary + " anchor=" + profile.AnchoredSummary;
            // The hybrid selection text is shown only when that selection was actually applied.
            if (structuralAlignmentApplied && !string.IsNullOrWhiteSpace(structuralAlignmentSummary))
                profile.Summary = profile.Summary + " hyb=" + structuralAlignmentSummary;
            if (!string.IsNullOrWhiteSpace(profile.ContextualSummary))
                profile.Summary = profile.Summary + " ctx=" + profile.ContextualSummary;
            if (!string.IsNullOrWhiteSpace(profile.FrozenSelectionSummary))
                profile.Summary = profile.Summary + " fselx=" + CompactSummary(profile.FrozenSelectionSummary, 120);

            return profile;
        }

        /// <summary>
        /// Presorts by end time, though BuildCompositeProfile re-sorts candidates by start time
        /// itself.
        /// </summary>
        private Model.PositionState BuildCompositeProfileForRender(List<SessionSnapshot> sessions, PlanState rt, string horizonTag, int requestedDays)
        {
            if (sessions == null || sessions.Count <= 0)
                return null;

            var ordered = sessions.OrderByDescending(x => x.EndTime).ToList();
            return BuildCompositeProfile(ordered, rt, horizonTag, requestedDays);
        }

        /// <summary>
        /// Returns null when anchoring is off or there are no sessions.
        /// </summary>
        private Model.PositionState BuildAnchoredCompositeProfileForRender(List<SessionSnapshot> sessions, PlanState rt, int anchoredDays)
        {
            if (!rt.AnchorEnabled || sessions == null || sessions.Count <= 0)
                return null;

            // Keeps the newest sessions by start time, at least one even when anchoredDays is zero
            // or negative.
            var anchoredSessions = sessions
                .OrderByDescending(x => x.StartTime)
                .Take(Math.Max(1, anchoredDays))
                .ToList();
            if (anchoredSessions.Count <= 0)
                return null;
            AnnotateContextualSessionAssessments(anchoredSessions, rt);

            // Session boundary rules come from the preset's family and are used to map anchor
            // times to trading dates.
            string presetFamilyName = ResolvePresetFamilyName(rt.InstrumentPreset);
            var boundaryInfo = ResolveCompositeSessionBoundaryInfo(presetFamilyName);
            var manualAnchored = BuildManualAnchoredCompositeProfiles(anchoredSessions, rt, boundaryInfo, anchoredDays);
            // Manual or auto anchor profiles take precedence; if any was built, the best of them
            // is returned.
            if (manualAnchored.Count > 0)
                return SelectBestAnchoredCompositeProfile(manualAnchored, anchoredDays, rt);

            // Fallback path: the date-based selection must reach the configured minimum, and the
            // sessions are passed oldest first.
            var sessionsByDate = SelectAnchoredCompositeSessions(anchoredSessions, rt, boundaryInfo, out string autoAnchorSummary);
            if (sessionsByDate.Count < rt.AnchoredCompositeMinSessions)
                return null;

            return TryBuildAnchoredCompositeProfileFromSessionDate(
                sessionsByDate.OrderBy(x => x.StartTime).ToList(),
                autoAnchorSummary,
                rt,
                anchoredDays);
        }

        /// <summary>
        /// Same flow as the render variant, but sourced from compositeEngine.Orders and needing no
        /// input list.
        /// </summary>
        private Model.PositionState BuildAnchoredCompositeProfile(PlanState rt, int anchoredDays)
        {
            if (!rt.AnchorEnabled)
                return null;

            // Takes the first anchoredDays entries in their stored order, at least one, and only
            // then sorts them by end time, newest first.
            var anchoredSessions = compositeEngine.Orders
                .Take(Math.Max(1, anchoredDays))
                .OrderByDescending(x => x.EndTime)
                .ToList();
            if (anchoredSessions.Count <= 0)
                return null;
            AnnotateContextualSessionAssessments(anchoredSessions, rt);

            string presetFamilyName = ResolvePresetFamilyName(rt.InstrumentPreset);
            var boundaryInfo = ResolveCompositeSessionBoundaryInfo(presetFamilyName);
            var manualAnchored = BuildManualAnchoredCompositeProfiles(anchoredSessions, rt, boundaryInfo, anchoredDays);
            if (manualAnchored.Count > 0)
                return SelectBestAnchoredCompositeProfile(manualAnchored, anchoredDays, rt);

            var sessionsByDate = SelectAnchoredCompositeSessions(anchoredSessions, rt, boundaryInfo, out string autoAnchorSummary);
            if (sessionsByDate.Count < rt.AnchoredCompositeMinSessions)
                return null;

            return TryBuildAnchoredCompositeProfileFromSessionDate(
                sessionsByDate.OrderBy(x => x.StartTime).ToList(),
                autoAnchorSummary,
                rt,
                anchoredDays);
        }

        /// <summary>
        /// Returns an empty list when neither anchor mode is enabled or there are no candidates.
        /// </summary>
        private List<Model.PositionState> BuildManualAnchoredCompositeProfiles(
            List<SessionSnapshot> candidateSessions,
            PlanState rt,
            SessionBoundaryInfo boundaryInfo,
            int anchoredDays)
        {
            var results = new List<Model.PositionState>();
            if (!(rt.AnchoredCompositeManualAnchorEnabled || rt.AnchoredCompositeAutoAnchorEnabled) || candidateSessions == null || candidateSessions.Count <= 0)
                return results;

            var anchors = ResolveConfiguredAnchoredCompositeSessions(candidateSessions, rt, boundaryInfo);
            foreach (var anchor in anchors)
            {
                // Keeps sessions starting at or before the anchor's trading date, which includes
                // the anchoring session itself. Take applies in the newest-first order both
                // callers give, so these are the most recent sessions up to the anchor, then
                // sorted oldest first.
                var anchoredSessions = candidateSessions
                    .Where(x => x.StartTime <= anchor.Item2)
                    .Take(Math.Max(1, anchoredDays))
                    .OrderBy(x => x.StartTime)
                    .ToList();
                // An anchor with too few sessions behind it is skipped rather than producing a
                // thin profile.
                if (anchoredSessions.Count < rt.AnchoredCompositeMinSessions)
                    continue;

                // The summary reads label @ anchor local date -> trading date and time.
                var profile = TryBuildAnchoredCompositeProfileFromSessionDate(
                    anchoredSessions,
                    anchor.Item3 + " @ " + anchor.Item1.ToString("yyyy/MM/dd") + " -> " + anchor.Item2.ToString("yyyy/MM/dd HH:mm"),
                    rt,
                    anchoredDays);
                if (profile != null)
                    results.Add(profile);
            }

            return results;
        }

        /// <summary>
        /// Merges manual and auto anchors and drops null entries.
        /// </summary>
        private List<Tuple<DateTime, DateTime, string>> ResolveConfiguredAnchoredCompositeSessions(
            List<SessionSnapshot> candidateSessions,
            PlanState rt,
            SessionBoundaryInfo boundaryInfo)
        {
            var anchors = new List<Tuple<DateTime, DateTime, string>>();
            if (rt.AnchoredCompositeManualAnchorEnabled)
                anchors.AddRange(ResolveManualAnchoredCompositeSessions(rt, boundaryInfo));
            if (rt.AnchoredCompositeAutoAnchorEnabled)
                anchors.AddRange(ResolveAutoAnchoredCompositeSessions(candidateSessions, rt));

            // Anchors sharing a trading date collapse to one, keeping the label that sorts last in
            // string order, e.g. manual1 over auto1. The result lists the newest trading date
            // first, so ties in SelectBestAnchoredCompositeProfile go to newer anchors.
            return anchors
                .Where(x => x != null)
                .GroupBy(x => x.Item2)
                .Select(g => g.OrderByDescending(x => x.Item3).First())
                .OrderByDescending(x => x.Item2)
                .ThenByDescending(x => x.Item1)
                .ToList();
        }

        /// <summary>
        /// Three fixed manual slots; if two slots map to the same trading date, the lower-numbered
        /// slot is kept.
        /// </summary>
        private List<Tuple<DateTime, DateTime, string>> ResolveManualAnchoredCompositeSessions(PlanState rt, SessionBoundaryInfo boundaryInfo)
        {
            var anchors = new List<Tuple<DateTime, DateTime, string>>();
            TryAppendManualAnchoredCompositeSession(anchors, rt.AnchoredCompositeManualAnchorYmd1, rt.AnchoredCompositeManualAnchorHhmm1, "manual1", rt, boundaryInfo);
            TryAppendManualAnchoredCompositeSession(anchors, rt.AnchoredCompositeManualAnchorYmd2, rt.AnchoredCompositeManualAnchorHhmm2, "manual2", rt, boundaryInfo);
            TryAppendManualAnchoredCompositeSession(anchors, rt.AnchoredCompositeManualAnchorYmd3, rt.AnchoredCompositeManualAnchorHhmm3, "manual3", rt, boundaryInfo);
            return anchors
                .GroupBy(x => x.Item2)
                .Select(g => g.First())
                .OrderByDescending(x => x.Item2)
                .ToList();
        }

        private List<Tuple<DateTime, DateTime, string>> ResolveAutoAnchoredCompositeSessions(List<SessionSnapshot> candidateSessions, PlanState rt)
        {
            var anchors = new List<Tuple<DateTime, DateTime, string>>();
            // A break needs at least one older/newer pair, so fewer than two sessions yield no
            // anchors.
            if (!rt.AnchoredCompositeAutoAnchorEnabled || candidateSessions == null || candidateSessions.Count < 2)
                return anchors;
            AnnotateContextualSessionAssessments(candidateSessions, rt);

            // Only sessions with reliable continuous volume take part, oldest first, so each
            // adjacent pair is (older, newer).
            var ordered = candidateSessions
                .Where(x => x.ContinuousVolumeReliable)
                .OrderBy(x => x.StartTime)
                .ToList();
            if (ordered.Count < 2)
                return anchors;

            var candidates = new List<Tuple<SessionSnapshot, double, double, double, double>>();
            for (int i = 1; i < ordered.Count; i++)
            {
                var older = ordered[i - 1];
                var newer = ordered[i];
                if (older == null || newer == null)
                    continue;

                double overlap = ComputeCompositeValueAreaOverlap(older, newer);
                double pocDriftWidth = ComputeCompositePocDriftWidth(older, newer);
                double rangeAnomalyRatio = ComputeCompositeRangeAnomalyRatio(older, newer);
                // Blends the derived quality of the newer session (52%) with its own quality score
                // (48%).
                double qualityScore = Clamp01(0.52 * ComputeAutoAnchoredSessionQuality(newer) + 0.48 * newer.SessionQualityScore);
                // Linear rank from 0 to 1 across the ordered list, e.g. with 5 sessions i=1 gives
                // 0.25 and i=4 gives 1.0.
                double recencyScore = ordered.Count <= 1 ? 1.0 : Clamp01((double)i / (double)System.Math.Max(1, ordered.Count - 1));
                // The newer session's GtFoundationSmoothedMagnitude can raise the migration score
                // above the structural value.
                double migrationScore = System.Math.Max(ComputeAutoAnchoredMigrationScore(older, newer, overlap), newer.GtFoundationSmoothedMagnitude);
                double breakScore = ComputeAutoAnchoredBreakScore(overlap, pocDriftWidth, rangeAnomalyRatio, qualityScore, recencyScore, migrationScore, rt);
                // Aggressor pressure and completeness push the break up, while quote coverage and
                // interval regularity pull it down; the result is clamped again.
                breakScore = Clamp01(breakScore
                    + 0.1 * newer.HsmmDecodedAggressorPressureS
                    + 0.08 * newer.CompletenessScore
                    - 0.08 * newer.ContinuousQuoteCoverage
                    - 0.04 * newer.ContinuousTickIntervalCvInverse);
                // A pair becomes a candidate only if it passes both the break and the quality
                // thresholds.
                if (breakScore < rt.AnchoredCompositeAutoAnchorMinConfidence || qualityScore < rt.AnchoredCompositeAutoAnchorMinQualityScore)
                    continue;

                // The weights sum to 1.0, so the confidence stays within 0..1 even before the
                // clamp.
                double confidenceScore = Clamp01(0.64 * breakScore + 0.14 * qualityScore + 0.1 * recencyScore
                    + 0.06 * newer.ContinuousReliabilityScore
                    + 0.06 * newer.HsmmDecodedAggressorPressureS);
                candidates.Add(System.Tuple.Create(newer, breakScore, qualityScore, migrationScore, confidenceScore));
            }

            // At least one leg. The highest confidence wins, newer start breaks ties, and the kept
            // legs are re-sorted newest first so auto1 is the newest.
            int maxLegs = System.Math.Max(1, rt.AnchoredCompositeAutoAnchorMaxLegs);
            var selected = candidates.OrderByDescending(x => x.Item5)
                .ThenByDescending(x => x.Item1.StartTime)
                .Take(maxLegs)
                .OrderByDescending(x => x.Item1.StartTime)
                .ToList();
            for (int i = 0; i < selected.Count; i++)
            {
                var session = selected[i].Item1;
                // The anchor time is the session end, or its start when no end is recorded.
                var anchorTime = session.EndTime != DateTime.MinValue ? session.EndTime : session.StartTime;
                // " mig" marks legs whose migration score is at least 0.5.
                string label = "auto" + (i + 1).ToString() + " conf=" + selected[i].Item5.ToString(Inv) + " brk=" + selected[i].Item2.ToString(Inv)
                    + (selected[i].Item4 >= 0.5 ? " mig" : string.Empty)
                    + (!string.IsNullOrWhiteSpace(session.ContextualSummary) ? " ctx=" + session.ContextualSummary : string.Empty);
                // Item2 is the session start, which is the key used for grouping anchors and for
                // filtering sessions up to the anchor.
                anchors.Add(System.Tuple.Create(anchorTime, session.StartTime, label));
            }

            return anchors;
        }

        /// <summary>
        /// Fixed weights of 0.34, 0.20, 0.18, 0.12 and 0.10 on clamped inputs, plus
        /// BocpdDualScaleBoost scaled by the regularity complement; the total is clamped to 0..1.
        /// </summary>
        private static double ComputeAutoAnchoredSessionQuality(SessionSnapshot session)
        {
            if (session == null)
                return 0.0;

            double dataQuality = Clamp01(session.SessionQualityScore);
            double structuralQuality = Clamp01(session.StructuralAlignmentScore);
            double coverageQuality = Clamp01(session.ContinuousCoverage);
            double complete = Clamp01(session.CompletenessScore);
            double reliable = Clamp01(session.ContinuousReliabilityScore);
            double irregularInterval = Clamp01(0.6 * Clamp01(session.ContinuousQuoteCoverage) + IcebergIntervalCvThreshold * Clamp01(session.ContinuousTickIntervalCvInverse));
            return Clamp01(0.34 * dataQuality + 0.20 * structuralQuality + 0.18 * coverageQuality + 0.12 * complete + 0.10 * reliable + BocpdDualScaleBoost * (1.0 - irregularInterval));
        }

        /// <summary>
        /// Tiered score: a newer POC outside the older value area gives 1.0, disjoint value areas
        /// give 0.8, overlap of at most 0.18 gives 0.55, and otherwise 0. The POC check comes
        /// first, so it wins when both apply.
        /// </summary>
        private static double ComputeAutoAnchoredMigrationScore(SessionSnapshot older, SessionSnapshot newer, double overlap)
        {
            if (older == null || newer == null)
                return 0.0;

            bool overlapMigration = newer.PointOfControl > older.ValueAreaHigh || newer.PointOfControl < older.ValueAreaLow;
            bool boundaryMigration = newer.ValueAreaLow > older.ValueAreaHigh || newer.ValueAreaHigh < older.ValueAreaLow;
            if (overlapMigration)
                return 1.0;
            if (boundaryMigration)
                return 0.8;
            if (overlap <= 0.18)
                return 0.55;
            return 0.0;
        }

        /// <summary>
        /// Each part maps to 0..1. POC drift is measured against the configured minimum width, e.g.
        /// drift 3 over width 2 clamps to 1. A range ratio of 1 or less adds nothing; with a
        /// maximum ratio of 2, a ratio of 1.5 gives 0.5.
        /// </summary>
        private static double ComputeAutoAnchoredBreakScore(double overlap, double pocDriftWidth, double rangeAnomalyRatio, double qualityScore, double recencyScore, double migrationScore, PlanState rt)
        {
            double valueAreaBreak = Clamp01(1.0 - overlap);
            double pocBreak = Clamp01(pocDriftWidth / System.Math.Max(AbQuoteEqualityEpsilon, rt.CompositeRegimeMinPocDriftWidth));
            double rangeBreak = Clamp01((rangeAnomalyRatio - 1.0) / System.Math.Max(GenotypeSwingSizeCvLow, rt.CompositeRegimeAnomalousMaxRangeRatio - 1.0));
            return Clamp01(0.34 * valueAreaBreak + 0.24 * pocBreak + 0.12 * rangeBreak + 0.16 * qualityScore + DomFlowTFloor * recencyScore + Clamp01(rt.AutoAnchorRegimeBiasWeight) * migrationScore);
        }

        private void TryAppendManualAnchoredCompositeSession(List<Tuple<DateTime, DateTime, string>> anchors, int ymd, int hhmm, string label, PlanState rt, SessionBoundaryInfo boundaryInfo)
        {
            // A zero or negative ymd marks an unused slot; a value that fails to parse is silently
            // skipped.
            if (anchors == null || ymd <= 0)
                return;
            if (!TryParseAnchoredCompositeDateYmd(ymd, out var dateLocal))
                return;
            if (!TryParseAnchoredCompositeTimeHhmm(hhmm, out int hour, out int minute))
                return;

            // Seconds are fixed at zero and no DateTimeKind is set.
            var localDateTime = new DateTime(dateLocal.Year, dateLocal.Month, dateLocal.Day, hour, minute, 0);
            // Maps the local anchor time to its trading date using the session boundary info.
            var tradingDate = ResolveCompositeTradingDate(localDateTime, rt.CompositeStepTicks, boundaryInfo);
            anchors.Add(Tuple.Create(localDateTime, tradingDate, label));
        }

        private Model.PositionState TryBuildAnchoredCompositeProfileFromSessionDate(
            List<SessionSnapshot> anchoredSessions,
            string anchorSummary,
            PlanState rt,
            int anchoredDays)
        {
            // Requested days are at least the minimum session count, so the summary's sess= ratio
            // uses that floor.
            var profile = BuildCompositeProfile(
                anchoredSessions,
                rt,
                "anchored",
                System.Math.Max(rt.AnchoredCompositeMinSessions, anchoredDays));
            if (profile == null)
                return null;

            profile.AnchoredSummary = anchorSummary;
            profile.Summary = profile.Summary + " anchor=" + anchorSummary;
            return profile;
        }

        private Model.PositionState SelectBestAnchoredCompositeProfile(List<Model.PositionState> profiles, int anchoredDays, PlanState rt)
        {
            if (profiles == null || profiles.Count <= 0)
                return null;

            // Normalization price is the close of the bar at absolute index Count-2; it stays 0
            // with fewer than two bars or on an out-of-range lookup.
            double normalizationPrice = 0.0;
            try
            {
                if (Count >= 2)
                    normalizationPrice = Safe(Close(AbsIndexToOffset(Count - 2)));
            }
            catch (ArgumentOutOfRangeException)
            {
            }

            Model.PositionState best = null;
            double bestScore = double.MinValue;
            for (int i = 0; i < profiles.Count; i++)
            {
                var profile = profiles[i];
                var lvnCandidate = BuildCompositeLvnSelectionCandidate(profile, normalizationPrice, rt, "anchored");
                // Ordinal, case-sensitive match on the labels written by the manual and auto
                // anchor builders.
                double autoSelectedBonus = profile.AnchoredSummary != null
                    && (profile.AnchoredSummary.IndexOf("auto", StringComparison.Ordinal) >= 0
                        || profile.AnchoredSummary.IndexOf("manual", StringComparison.Ordinal) >= 0) ? 1.0 : 0.0;
                // KDE counts only when the LVN candidate matches. Example: KDE 0.4, structure 0.5,
                // 5 of 10 days and a bonus gives 0.4 + 0.08 + 0.05 + 0.08 = 0.61.
                double score = (lvnCandidate.IsMatch ? lvnCandidate.Kde : 0.0)
                    + 0.16 * Clamp01(profile.StructuralAlignmentScore)
                    + 0.1 * Clamp01((double)profile.SessionsUsed / (double)System.Math.Max(1, anchoredDays))
                    + 0.08 * autoSelectedBonus;
                // A strict comparison means the earlier profile, which comes from the newer
                // anchor, wins ties.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = profile;
                }
            }

            // Falls back to the first profile when no score exceeded the initial value, e.g. when
            // every score is NaN.
            return best ?? profiles[0];
        }
    }
}
