/*
 * Chooses which stored sessions make up a composite profile, and reports how the choice was made.
 * Three selection routes exist. The first takes a window of sessions after a configured anchor and
 * falls back to an automatic break-walk. The second keeps sessions that structurally match the
 * newest session. The third is a hybrid of that match with anchor guidance. Every route first
 * orders sessions by A descending, so index 0 is the session with the highest A and serves as the
 * seed or first anchor. Diagnostic text is written into each session's gfs and into out summary
 * strings. The static helpers turn PlanState fields into overlap, drift, range and fit scores, and
 * into day-count limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using Model;
using App.Planning;
using Trading;
using Contracts;
namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Uses the latest usable configured anchor to take a window of sessions. If no such anchor
        /// exists, or the window holds fewer than rt.gzo sessions, the result comes from
        /// SelectAnchoredCompositeSessionsAutoCore. The caller's list is never reordered; a sorted
        /// copy is used.
        /// </summary>
        private List<SessionSnapshot> SelectAnchoredCompositeSessions(List<SessionSnapshot> sessions, PlanState rt, SessionBoundaryInfo boundaryInfo, out string anchorSummary)
        {
            // Out values are set before the early return, so an empty or null input yields an
            // empty list and an empty summary.
            anchorSummary = string.Empty;
            List<SessionSnapshot> anchoredWindow = new List<SessionSnapshot>();
            if (sessions == null || sessions.Count <= 0)
                return anchoredWindow;

            List<SessionSnapshot> orderedSessions = sessions
                .OrderByDescending(session => session.A)
                .ToList();
            // ResolveCompositeAnchoredMaxDays returns at least 2, so this cap is that value
            // limited to the session count, with a floor of 1. Example: max days 5 with 3 sessions
            // gives 3.
            int anchoredWindowMax = Math.Max(1, Math.Min(ResolveCompositeAnchoredMaxDays(rt), orderedSessions.Count));
            List<Tuple<DateTime, DateTime, string>> configuredAnchors = ResolveConfiguredAnchoredCompositeSessions(orderedSessions, rt, boundaryInfo);
            // Skips null anchors and any whose Item1 or Item2 is DateTime.MinValue. It then picks
            // the anchor with the latest Item2 and breaks ties by the latest Item1.
            Tuple<DateTime, DateTime, string> boundaryAnchor = configuredAnchors
                .Where(anchor => anchor != null
                                 && anchor.Item1 != DateTime.MinValue
                                 && anchor.Item2 != DateTime.MinValue)
                .OrderByDescending(anchor => anchor.Item2)
                .ThenByDescending(anchor => anchor.Item1)
                .FirstOrDefault();
            if (boundaryAnchor != null)
            {
                // Keeps sessions whose A is on or after the anchor's Item2. Because the source is
                // already sorted descending, Take keeps the anchoredWindowMax sessions with the
                // highest A.
                anchoredWindow = orderedSessions
                    .Where(session => session.A >= boundaryAnchor.Item2)
                    .Take(anchoredWindowMax)
                    .OrderByDescending(session => session.A)
                    .ToList();
                // Example of the summary: "<label> anchorTime=09:30 sessionDate=... window=3/5".
                // Item1 supplies the clock time and Item2 supplies the day.
                anchorSummary = boundaryAnchor.Item3
                                + " anchorTime=" + boundaryAnchor.Item1.ToString("HH:mm")
                                + " sessionDate=" + boundaryAnchor.Item2.ToString("yyyy-MM-dd")
                                + " window=" + anchoredWindow.Count.ToString()
                                + "/" + anchoredWindowMax.ToString();
                // rt.gzo is the smallest window accepted from an anchor. A shorter window drops
                // through to the automatic break detection below.
                if (anchoredWindow.Count >= rt.gzo)
                    return anchoredWindow;

                anchoredWindow.Clear();
                anchorSummary = boundaryAnchor.Item3 + " < minSessions";
            }

            // The automatic route assigns anchorSummary itself, so its text is what the caller
            // receives on this path.
            return SelectAnchoredCompositeSessionsAutoCore(orderedSessions, rt, out anchorSummary);
        }

        /// <summary>
        /// Builds a manual anchor from PlanState only when rt.gzp is set and both encoded fields
        /// parse. On any failure, both outs stay DateTime.MinValue and the method returns false.
        /// </summary>
        private bool TryResolveManualAnchoredCompositeSession(
            PlanState rt,
            SessionBoundaryInfo boundaryInfo,
            out DateTime manualAnchorTime,
            out DateTime manualAnchorSessionDate)
        {
            manualAnchorTime = DateTime.MinValue;
            manualAnchorSessionDate = DateTime.MinValue;
            if (!rt.gzp)
                return false;

            // rt.gzq holds the day as a yyyymmdd integer, and rt.gzr holds the clock time as an
            // hhmm integer.
            if (!TryParseAnchoredCompositeDateYmd(rt.gzq, out DateTime anchorDay))
                return false;

            if (!TryParseAnchoredCompositeTimeHhmm(rt.gzr, out int anchorHour, out int anchorMinute))
                return false;

            // Seconds are fixed at zero. The session date may differ from the calendar day,
            // because ResolveCompositeTradingDate maps the time through rt.gyi and the boundary
            // info.
            manualAnchorTime = new DateTime(anchorDay.Year, anchorDay.Month, anchorDay.Day, anchorHour, anchorMinute, 0);
            manualAnchorSessionDate = ResolveCompositeTradingDate(manualAnchorTime, rt.gyi, boundaryInfo);
            return true;
        }

        /// <summary>
        /// Splits a yyyymmdd integer into its parts with integer division and modulo. The range
        /// check accepts only years 1900 to 2099 in that encoding. Invalid months or days, such as
        /// month 13 or day 31 in a 30-day month, still pass the range check. The DateTime
        /// constructor then throws, and the catch turns that into false.
        /// </summary>
        internal static bool TryParseAnchoredCompositeDateYmd(int ymd, out DateTime date)
        {
            date = DateTime.MinValue;
            if (ymd < 19000101 || ymd > 20991231)
                return false;

            int year = ymd / 10000;
            int month = (ymd / 100) % 100;
            int day = ymd % 100;
            try
            {
                date = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits hhmm by dividing by 100. Example: 930 gives 9:30. 1275 passes the 0 to 2359 range
        /// check but gives minute 75 and is rejected. A false result resets nothing, so hour and
        /// minute may already hold the split values.
        /// </summary>
        internal static bool TryParseAnchoredCompositeTimeHhmm(int hhmm, out int hour, out int minute)
        {
            hour = 0;
            minute = 0;
            if (hhmm < 0 || hhmm > 2359)
                return false;

            hour = hhmm / 100;
            minute = hhmm % 100;
            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }

        /// <summary>
        /// Structural selection with optional anchor guidance. Guidance needs rt.gzw, at least one
        /// of rt.gzp or rt.gzz, and a horizonTag other than CCFS or AnchoredVP (case-insensitive).
        /// It also needs a configured anchor whose Item2 is not after the seed's A. When any of
        /// these is missing, the result comes from SelectStructurallyAlignedCompositeSessionsCore
        /// unchanged, and usedHybridGuidance stays false.
        /// </summary>
        private List<SessionSnapshot> SelectStructurallyAlignedCompositeSessionsHybridGuidance(
            List<SessionSnapshot> sessions,
            PlanState rt,
            string horizonTag,
            int requestedDays,
            out double fitScore,
            out string fitSummary,
            out string hybridGuidanceSummary,
            out bool usedHybridGuidance)
        {
            fitScore = 0d;
            fitSummary = string.Empty;
            hybridGuidanceSummary = string.Empty;
            usedHybridGuidance = false;
            if (sessions == null || sessions.Count <= 0)
                return new List<SessionSnapshot>();

            // Runs before any scoring. On the fallback paths the core method calls it again on the
            // same list.
            AnnotateContextualSessionAssessments(sessions, rt);

            bool shouldUseHybridGuidance = rt.gzw
                                           && (rt.gzp || rt.gzz)
                                           && !string.Equals(horizonTag, "CCFS", StringComparison.OrdinalIgnoreCase)
                                           && !string.Equals(horizonTag, "AnchoredVP", StringComparison.OrdinalIgnoreCase);
            if (!shouldUseHybridGuidance)
                return SelectStructurallyAlignedCompositeSessionsCore(sessions, rt, horizonTag, requestedDays, out fitScore, out fitSummary);

            string presetFamily = ResolvePresetFamilyName(rt.A);
            SessionBoundaryInfo boundaryInfo = ResolveCompositeSessionBoundaryInfo(presetFamily);
            List<SessionSnapshot> orderedSessions = sessions.OrderByDescending(session => session.A).ToList();
            List<Tuple<DateTime, DateTime, string>> configuredAnchors = ResolveConfiguredAnchoredCompositeSessions(orderedSessions, rt, boundaryInfo);
            if (orderedSessions.Count <= 0 || configuredAnchors.Count <= 0)
                return SelectStructurallyAlignedCompositeSessionsCore(sessions, rt, horizonTag, requestedDays, out fitScore, out fitSummary);

            DateTime currentSessionDate = orderedSessions[0].A;
            // Unlike SelectAnchoredCompositeSessions, this filter ignores Item1 being MinValue.
            // Anchors whose Item2 falls after the seed's A are excluded.
            Tuple<DateTime, DateTime, string> boundaryAnchor = configuredAnchors
                .Where(anchor => anchor != null
                                 && anchor.Item2 != DateTime.MinValue
                                 && anchor.Item2 <= currentSessionDate)
                .OrderByDescending(anchor => anchor.Item2)
                .ThenByDescending(anchor => anchor.Item1)
                .FirstOrDefault();
            if (boundaryAnchor == null)
                return SelectStructurallyAlignedCompositeSessionsCore(sessions, rt, horizonTag, requestedDays, out fitScore, out fitSummary);

            usedHybridGuidance = true;
            DateTime guidedAnchorSessionDate = boundaryAnchor.Item2;
            int minimumSessions = ResolveCompositeMinimumSessions(horizonTag, requestedDays, orderedSessions.Count);
            // Counts how many sessions have A on or after the anchor's session date; the seed
            // counts if it qualifies.
            int anchoredWindowSessions = orderedSessions.Count(session => session.A >= guidedAnchorSessionDate);
            // The post-anchor window is "repeated" when it holds at least the larger of the
            // minimum session count and rt.gzy. With rt.gzx set, this tightens admission of
            // pre-anchor sessions.
            bool postAnchorRepeatSatisfied = anchoredWindowSessions >= Math.Max(minimumSessions, rt.gzy);
            List<SessionSnapshot> guidedSelection = new List<SessionSnapshot>();
            SessionSnapshot seedSession = orderedSessions[0];
            guidedSelection.Add(seedSession);

            // The seed enters with a quality of 1 and a cohort of 1. fitScore is therefore an
            // average that includes a perfect seed.
            double qualitySum = 1d;
            int cohortSize = 1;
            List<ScoredEntry> rejectedCandidates = new List<ScoredEntry>();
            // Each later session is scored against the seed only, not against its neighbour.
            for (int i = 1; i < orderedSessions.Count; i++)
            {
                SessionSnapshot session = orderedSessions[i];
                double overlap = ComputeCompositeValueAreaOverlap(seedSession, session);
                double pocDriftWidth = ComputeCompositePocDriftWidth(seedSession, session);
                double rangeAnomalyRatio = ComputeCompositeRangeAnomalyRatio(seedSession, session);
                double structuralFit = ComputeCompositeSessionStructuralFit(seedSession, session, overlap, pocDriftWidth, rangeAnomalyRatio, rt);
                double totalFit = ComputeContextualFrozenSelectionScore(seedSession, session, structuralFit, rangeAnomalyRatio, rt);
                bool structurallyCompatible = IsCompositeSessionStructurallyCompatible(overlap, pocDriftWidth, rangeAnomalyRatio, rt);
                // This exception has no rt.hax switch and uses AbsorptionCMaintainRatio as the
                // ceiling on session.c. The core method differs on both points.
                bool qualityOnlyException = totalFit >= rt.aZ
                                            && session.F >= 0.45
                                            && session.c <= AbsorptionCMaintainRatio;
                bool postAnchorSession = session.A >= guidedAnchorSessionDate;
                // Linear position factor from 1 at the seed down to 0 at the last session.
                // Example: with 11 sessions, i = 5 gives 1 − 5/10 = 0.5.
                double baaFactor = orderedSessions.Count <= 1
                    ? 1d
                    : Clamp01(1d - ((double)i / Math.Max(1, orderedSessions.Count - 1)));
                double anchorProximity = postAnchorSession ? 1d : 0d;
                // Blends the two fits, adds rt.an for post-anchor sessions and a position bonus,
                // subtracts rt.aO for pre-anchor sessions, then clamps to 0..1. Example:
                // structural 0.8, total 0.5, post-anchor, rt.an 0.1 gives 0.464 + 0.12 + 0.1 plus
                // the DomFlowTFloor term.
                double adjustedFit = Clamp01(0.58 * structuralFit
                                             + 0.24 * totalFit
                                             + rt.an * anchorProximity
                                             + DomFlowTFloor * baaFactor
                                             - (postAnchorSession ? 0d : rt.aO));

                bool include = false;
                if (structurallyCompatible)
                {
                    // A compatible session is admitted unless all of these hold: rt.gzx is set,
                    // the post-anchor window is repeated, the session is pre-anchor, and
                    // adjustedFit is below max(0.60, rt.aZ).
                    include = !(rt.gzx && postAnchorRepeatSatisfied) || postAnchorSession || adjustedFit >= Math.Max(0.60d, rt.aZ);
                }
                else if (qualityOnlyException && (!rt.gzx || !postAnchorRepeatSatisfied || postAnchorSession))
                {
                    include = true;
                }
                else if (postAnchorRepeatSatisfied
                         && postAnchorSession
                         && adjustedFit >= Math.Max(0.62d, rt.aZ - 0.02d)
                         && guidedSelection.Count < Math.Max(minimumSessions, requestedDays))
                {
                    include = true;
                }

                if (include)
                {
                    // Admitted sessions record their metrics plus gfq, gfr and gft in gfs. A blank
                    // gft is written as NULL.
                    session.gfs = horizonTag
                                  + " structLinked overlap=" + overlap.ToString("F4")
                                  + " pocWidth=" + pocDriftWidth.ToString("F4")
                                  + " fit=" + totalFit.ToString("F4")
                                  + " adj=" + adjustedFit.ToString("F4")
                                  + (postAnchorSession ? " postAnchor" : " preAnchor")
                                  + " raw=" + (session.gfq ?? string.Empty)
                                  + " aux=" + (session.gfr ?? string.Empty)
                                  + " hybridGuidance=" + (string.IsNullOrWhiteSpace(session.gft) ? "NULL" : session.gft);
                    guidedSelection.Add(session);
                    // Uses a 0.7/0.3 weighting here. The fallback loops below use different
                    // weightings.
                    qualitySum += Clamp01(0.7 * structuralFit + 0.3 * totalFit);
                    cohortSize++;
                }
                else
                {
                    session.gfs = horizonTag
                                  + " structGated overlap=" + overlap.ToString("F4")
                                  + " pocWidth=" + pocDriftWidth.ToString("F4")
                                  + " fit=" + totalFit.ToString("F4")
                                  + " adj=" + adjustedFit.ToString("F4")
                                  + (postAnchorSession ? " postAnchor" : " preAnchor");
                    // Rejects keep structural fit in hoy, adjusted fit in a, and the post-anchor
                    // flag in hoz. The fallback passes rank them by these fields.
                    rejectedCandidates.Add(new ScoredEntry
                    {
                        A = session,
                        hoy = structuralFit,
                        a = adjustedFit,
                        B = overlap,
                        b = pocDriftWidth,
                        C = rangeAnomalyRatio,
                        hoz = postAnchorSession
                    });
                }
            }

            // First top-up pass: post-anchor rejects, best adjusted fit first, ties broken by
            // higher A. It stops as soon as the minimum is reached.
            if (guidedSelection.Count < minimumSessions)
            {
                foreach (ScoredEntry rejected in rejectedCandidates
                             .Where(candidate => candidate.hoz)
                             .OrderByDescending(candidate => candidate.a)
                             .ThenByDescending(candidate => candidate.A.A))
                {
                    rejected.A.gfs = (rejected.A.gfs ?? string.Empty) + " contextFallback=postAnchor";
                    guidedSelection.Add(rejected.A);
                    qualitySum += Clamp01(0.56 * rejected.hoy + 0.44 * rejected.a);
                    cohortSize++;
                    if (guidedSelection.Count >= minimumSessions)
                        break;
                }
            }

            // Second top-up pass, run only if still short: pre-anchor rejects in the same order.
            // Their gfs is tagged contextFallback=baa.
            if (guidedSelection.Count < minimumSessions)
            {
                foreach (ScoredEntry rejected in rejectedCandidates
                             .Where(candidate => !candidate.hoz)
                             .OrderByDescending(candidate => candidate.a)
                             .ThenByDescending(candidate => candidate.A.A))
                {
                    rejected.A.gfs = (rejected.A.gfs ?? string.Empty) + " contextFallback=baa";
                    guidedSelection.Add(rejected.A);
                    qualitySum += Clamp01(0.6 * rejected.hoy + 0.4 * rejected.a);
                    cohortSize++;
                    if (guidedSelection.Count >= minimumSessions)
                        break;
                }
            }

            // Keeps the requestedDays sessions with the highest A, at least 1, and returns them in
            // ascending A order. The trim runs after the top-ups, so a requestedDays below the
            // minimum still shortens the result.
            guidedSelection = guidedSelection
                .OrderByDescending(session => session.A)
                .Take(Math.Max(1, Math.Min(requestedDays, guidedSelection.Count)))
                .OrderBy(session => session.A)
                .ToList();

            // Averages quality over every session added, including any later dropped by the trim.
            fitScore = cohortSize > 0 ? Clamp01(qualitySum / cohortSize) : 0d;
            // Reports the anchor, its time and session date, the post-anchor count over all
            // sessions, and whether the repeat test passed.
            hybridGuidanceSummary = "hybridGuide anchor=" + boundaryAnchor.Item3
                                    + " anchorTime=" + boundaryAnchor.Item1.ToString("HH:mm")
                                    + " sessionDate=" + boundaryAnchor.Item2.ToString("yyyy-MM-dd")
                                    + " postAnchorWindow=" + anchoredWindowSessions.ToString()
                                    + "/" + orderedSessions.Count.ToString()
                                    + " repeat=" + (postAnchorRepeatSatisfied ? "pass" : "warn");
            fitSummary = "frozenLinked scanSessions=" + guidedSelection.Count.ToString()
                         + "/" + orderedSessions.Count.ToString()
                         + " overlapMin=" + rt.aK.ToString("F4")
                         + " pocWidthMax=" + rt.ak.ToString("F4")
                         + " rangeAnomalyMax=" + rt.aL.ToString("F4")
                         + " fitMin=" + rt.aZ.ToString("F4")
                         + " | " + hybridGuidanceSummary;
            return guidedSelection;
        }

        /// <summary>
        /// Returns 3 for an exact, case-sensitive ESFS tag and 2 otherwise, capped by the session
        /// count with a floor of 1. Example: ESFS with 2 sessions gives 2.
        /// </summary>
        private static int ResolveCompositeMinimumSessions(string horizonTag, int requestedDays, int orderedCount)
        {
            int minSessions = string.Equals(horizonTag, "ESFS", StringComparison.Ordinal) ? 3 : 2;
            minSessions = Math.Max(minSessions, Math.Min(requestedDays, minSessions));
            return Math.Min(minSessions, Math.Max(1, orderedCount));
        }

        /// <summary>
        /// Seed-relative structural selection without anchors. A session joins when it passes the
        /// structural gates, or when rt.hax enables the quality exception. If the minimum is still
        /// unmet, the best rejects fill the gap. The result is then trimmed to requestedDays and
        /// sorted ascending by A.
        /// </summary>
        internal static List<SessionSnapshot> SelectStructurallyAlignedCompositeSessionsCore(
            List<SessionSnapshot> sessions,
            PlanState rt,
            string horizonTag,
            int requestedDays,
            out double fitScore,
            out string fitSummary)
        {
            fitScore = 0d;
            fitSummary = string.Empty;
            List<SessionSnapshot> selected = new List<SessionSnapshot>();
            if (sessions == null || sessions.Count <= 0)
                return selected;

            AnnotateContextualSessionAssessments(sessions, rt);

            List<SessionSnapshot> orderedSessions = sessions.OrderByDescending(session => session.A).ToList();
            SessionSnapshot seedSession = orderedSessions[0];
            selected.Add(seedSession);

            List<ScoredEntry> rejectedCandidates = new List<ScoredEntry>();
            double qualitySum = 1d;
            int cohortSize = 1;
            for (int i = 1; i < orderedSessions.Count; i++)
            {
                SessionSnapshot session = orderedSessions[i];
                double overlap = ComputeCompositeValueAreaOverlap(seedSession, session);
                double pocDriftWidth = ComputeCompositePocDriftWidth(seedSession, session);
                double rangeAnomalyRatio = ComputeCompositeRangeAnomalyRatio(seedSession, session);
                double structuralFit = ComputeCompositeSessionStructuralFit(seedSession, session, overlap, pocDriftWidth, rangeAnomalyRatio, rt);
                double totalFit = ComputeContextualFrozenSelectionScore(seedSession, session, structuralFit, rangeAnomalyRatio, rt);
                bool structurallyCompatible = IsCompositeSessionStructurallyCompatible(overlap, pocDriftWidth, rangeAnomalyRatio, rt);
                // The quality exception needs rt.hax, total fit at least rt.aZ, session.F at least
                // 0.45, and session.c at most 0.84.
                bool qualityOnlyException = rt.hax
                                            && totalFit >= rt.aZ
                                            && session.F >= 0.45
                                            && session.c <= 0.84;
                if (structurallyCompatible || qualityOnlyException)
                {
                    session.gfs = horizonTag
                                  + " overlap=" + overlap.ToString("F4")
                                  + " pocWidth=" + pocDriftWidth.ToString("F4")
                                  + " fit=" + totalFit.ToString("F4")
                                  + " raw=" + (session.gfq ?? string.Empty)
                                  + " aux=" + (session.gfr ?? string.Empty)
                                  + " hybridGuidance=" + (string.IsNullOrWhiteSpace(session.gft) ? "NULL" : session.gft);
                    selected.Add(session);
                    qualitySum += Clamp01(0.68 * structuralFit + 0.32 * totalFit);
                    cohortSize++;
                }
                else
                {
                    session.gfs = horizonTag
                                  + " gated overlap=" + overlap.ToString("F4")
                                  + " pocWidth=" + pocDriftWidth.ToString("F4")
                                  + " fit=" + totalFit.ToString("F4");
                    // hoz is always false here, because this path has no anchor.
                    rejectedCandidates.Add(new ScoredEntry
                    {
                        A = session,
                        hoy = structuralFit,
                        a = totalFit,
                        B = overlap,
                        b = pocDriftWidth,
                        C = rangeAnomalyRatio,
                        hoz = false
                    });
                }
            }

            int minimumSessions = ResolveCompositeMinimumSessions(horizonTag, requestedDays, orderedSessions.Count);
            if (selected.Count < minimumSessions)
            {
                // Fallback ranks rejects by structural fit, then total fit, then A, and adds them
                // until the minimum is met.
                foreach (ScoredEntry rejected in rejectedCandidates
                             .OrderByDescending(candidate => candidate.hoy)
                             .ThenByDescending(candidate => candidate.a)
                             .ThenByDescending(candidate => candidate.A.A))
                {
                    rejected.A.gfs = (rejected.A.gfs ?? string.Empty) + " fallback=qualityTopK";
                    selected.Add(rejected.A);
                    qualitySum += Clamp01(0.58 * rejected.hoy + 0.42 * rejected.a);
                    cohortSize++;
                    if (selected.Count >= minimumSessions)
                        break;
                }
            }

            // Same trim-then-reorder as the hybrid path: keep the highest-A requestedDays
            // sessions, at least 1, and return them ascending by A.
            selected = selected.OrderByDescending(session => session.A).Take(Math.Max(1, Math.Min(requestedDays, selected.Count))).OrderBy(session => session.A).ToList();
            fitScore = cohortSize > 0 ? Clamp01(qualitySum / cohortSize) : 0d;
            fitSummary = "retained=" + selected.Count.ToString() + "/" + orderedSessions.Count.ToString()
                         + " overlapMin=" + rt.aK.ToString("F4")
                         + " pocWidthMax=" + rt.ak.ToString("F4")
                         + " rangeAnomalyMax=" + rt.aL.ToString("F4")
                         + " fitMin=" + rt.aZ.ToString("F4");
            return selected;
        }

        /// <summary>
        /// Walks sessions in descending A order, comparing each with its predecessor rather than
        /// with the seed. It stops at the first break, so the result is a contiguous run starting
        /// at the seed. The run is at most anchoredWindowMax long.
        /// </summary>
        internal static List<SessionSnapshot> SelectAnchoredCompositeSessionsAutoCore(List<SessionSnapshot> orderedSessions, PlanState rt, out string anchorSummary)
        {
            anchorSummary = string.Empty;
            List<SessionSnapshot> selected = new List<SessionSnapshot>();
            if (orderedSessions == null || orderedSessions.Count <= 0)
                return selected;

            AnnotateContextualSessionAssessments(orderedSessions, rt);
            List<SessionSnapshot> chronologicalSessions = orderedSessions.OrderByDescending(session => session.A).ToList();
            int anchoredWindowMax = Math.Max(1, Math.Min(ResolveCompositeAnchoredMaxDays(rt), chronologicalSessions.Count));
            selected.Add(chronologicalSessions[0]);

            bool breakDetected = false;
            double breakOverlap = 0d;
            double breakPocDriftWidth = 0d;
            double breakProbability = 0d;
            // The loop bound is the window cap, so no more than anchoredWindowMax sessions are
            // ever selected. Sessions beyond the cap are not scored.
            for (int i = 1; i < anchoredWindowMax; i++)
            {
                SessionSnapshot anchor = chronologicalSessions[i - 1];
                SessionSnapshot session = chronologicalSessions[i];
                double overlap = ComputeCompositeValueAreaOverlap(anchor, session);
                double pocDriftWidth = ComputeCompositePocDriftWidth(anchor, session);
                double rangeAnomalyRatio = ComputeCompositeRangeAnomalyRatio(anchor, session);
                double structuralFit = ComputeCompositeSessionStructuralFit(anchor, session, overlap, pocDriftWidth, rangeAnomalyRatio, rt);
                double contextualScore = ComputeContextualFrozenSelectionScore(anchor, session, structuralFit, rangeAnomalyRatio, rt);
                // Break probability mixes low contextual fit with session.D, G and c. Example:
                // contextual 0.5 with D, G and c all 0 gives 0.21, which is below the 0.62 floor,
                // so the walk continues.
                double breakProbabilityCandidate = Clamp01(0.42 * (1d - contextualScore)
                                                           + 0.24 * session.D
                                                           + 0.18 * session.G
                                                           + 0.16 * session.c);

                // A break is either a hard gate failure from IsAnchoredCompositeBreak or a
                // probability reaching max(rt.ao, 0.62). The breaking session is not added.
                if (IsAnchoredCompositeBreak(overlap, pocDriftWidth, rt)
                    || breakProbabilityCandidate >= Math.Max(rt.ao, 0.62))
                {
                    breakDetected = true;
                    breakOverlap = overlap;
                    breakPocDriftWidth = pocDriftWidth;
                    breakProbability = breakProbabilityCandidate;
                    break;
                }

                selected.Add(session);
            }

            // Summary holds either the break metrics or breakNotDetected, followed by the window
            // size over its cap.
            anchorSummary = (breakDetected
                                ? "breakOverlap=" + breakOverlap.ToString("F4")
                                  + " pocWidth=" + breakPocDriftWidth.ToString("F4")
                                  + " breakP=" + breakProbability.ToString("F4")
                                : "breakNotDetected")
                            + " | anchoredWindow=" + selected.Count.ToString()
                            + "/" + anchoredWindowMax.ToString();
            return selected;
        }

        /// <summary>
        /// Intersection of the two gfj/gfi bands divided by the narrower band's width, clamped to
        /// 0..1. Example: bands 100–110 and 105–120 give 5/10 = 0.5.
        /// </summary>
        internal static double ComputeCompositeValueAreaOverlap(SessionSnapshot anchor, SessionSnapshot session)
        {
            if (anchor == null || session == null)
                return 0d;

            // gfj and gfi may arrive in either order, so min/max gives each band its bounds.
            double anchorLow = Math.Min(anchor.gfj, anchor.gfi);
            double anchorHigh = Math.Max(anchor.gfj, anchor.gfi);
            double sessionLow = Math.Min(session.gfj, session.gfi);
            double sessionHigh = Math.Max(session.gfj, session.gfi);
            double intersection = Math.Max(0d, Math.Min(anchorHigh, sessionHigh) - Math.Max(anchorLow, sessionLow));
            double unionWidth = Math.Min(Math.Max(0d, anchorHigh - anchorLow), Math.Max(0d, sessionHigh - sessionLow));
            // When the narrower band has zero width (within AbQuoteEqualityEpsilon), the gfh
            // values decide instead: equal gives 1, and anything else gives 0.
            if (unionWidth <= AbQuoteEqualityEpsilon)
            {
                double fallbackWidth = Math.Abs(anchor.gfh - session.gfh);
                return fallbackWidth <= AbQuoteEqualityEpsilon ? 1d : 0d;
            }

            return Clamp01(intersection / unionWidth);
        }

        /// <summary>
        /// Absolute gfh difference divided by the wider session width, where each width is the
        /// larger of b and the band width. Null inputs give 1. The result is not clamped and can
        /// exceed 1.
        /// </summary>
        internal static double ComputeCompositePocDriftWidth(SessionSnapshot anchor, SessionSnapshot session)
        {
            if (anchor == null || session == null)
                return 1d;

            double anchorWidth = Math.Max(anchor.b, Math.Abs(anchor.gfi - anchor.gfj));
            double sessionWidth = Math.Max(session.b, Math.Abs(session.gfi - session.gfj));
            // Floors the denominator at 0.01. Example: gfh difference 2 with widths 8 and 10 gives
            // 0.2.
            double denominator = Math.Max(0.01d, Math.Max(anchorWidth, sessionWidth));
            return Math.Abs(anchor.gfh - session.gfh) / Math.Max(denominator, AbQuoteEqualityEpsilon);
        }

        /// <summary>
        /// Ratio of the larger range to the smaller, never below 1. Example: ranges 10 and 25 give
        /// 2.5. The smaller range is floored at the epsilon, so a zero range gives a very large
        /// ratio rather than dividing by zero.
        /// </summary>
        internal static double ComputeCompositeRangeAnomalyRatio(SessionSnapshot anchor, SessionSnapshot session)
        {
            if (anchor == null || session == null)
                return 1d;

            double anchorRange = ResolveCompositeRangeWidth(anchor);
            double sessionRange = ResolveCompositeRangeWidth(session);
            double smaller = Math.Max(AbQuoteEqualityEpsilon, Math.Min(anchorRange, sessionRange));
            double larger = Math.Max(anchorRange, sessionRange);
            return Math.Max(1d, larger / smaller);
        }

        /// <summary>
        /// Zero until the ratio exceeds max(1, rt.aL). Above that, the overflow is scaled by
        /// max(GenotypeSwingSizeCvLow, limit) and clamped to 1.
        /// </summary>
        private static double ComputeCompositeRangeAnomalyPenalty(double rangeAnomalyRatio, PlanState rt)
        {
            double limit = Math.Max(1d, rt.aL);
            if (rangeAnomalyRatio <= limit)
                return 0d;

            double overflowScale = (rangeAnomalyRatio - limit) / Math.Max(GenotypeSwingSizeCvLow, limit);
            return Clamp01(overflowScale);
        }

        /// <summary>
        /// Takes the larger of two spans. The first is the distance between the first and last
        /// histogram keys from gfe, counted only when there are two or more entries. The second is
        /// the larger of b and the gfi/gfj band width. The floor is AbQuoteEqualityEpsilon.
        /// </summary>
        private static double ResolveCompositeRangeWidth(SessionSnapshot session)
        {
            if (session == null)
                return AbQuoteEqualityEpsilon;

            double histogramRange = 0d;
            List<KeyValuePair<double, double>> histogramPairs = SnapshotHistogramEntries(session.gfe);
            if (histogramPairs.Count > 1)
                histogramRange = Math.Abs(histogramPairs[histogramPairs.Count - 1].Key - histogramPairs[0].Key);

            double ohlcRange = Math.Max(session.b, Math.Abs(session.gfi - session.gfj));
            return Math.Max(AbQuoteEqualityEpsilon, Math.Max(histogramRange, ohlcRange));
        }

        /// <summary>
        /// Weighted structural score in 0..1. Overlap carries the largest weight, then POC
        /// closeness, then range similarity, plus two DomFlowTFloor terms. The range anomaly
        /// penalty reduces one of those terms and is also subtracted again at a weight of rt.al.
        /// </summary>
        private static double ComputeCompositeSessionStructuralFit(SessionSnapshot anchor, SessionSnapshot session, double overlap, double pocDriftWidth, double rangeAnomalyRatio, PlanState rt)
        {
            double anchorRange = Math.Max(anchor != null ? anchor.b : 0d, AbQuoteEqualityEpsilon);
            double sessionRange = Math.Max(session != null ? session.b : 0d, AbQuoteEqualityEpsilon);
            // Ratio of the smaller b to the larger. Example: 10 and 20 give 0.5.
            double rangeCompatibility = Math.Min(anchorRange, sessionRange) / Math.Max(anchorRange, sessionRange);
            // Drift at or above 1.5 scores 0. Example: drift 0.75 gives 0.5.
            double pocCompatibility = Clamp01(1d - Math.Min(1.5d, pocDriftWidth) / 1.5d);
            double rangeCompatibilityScore = 1 - ComputeCompositeRangeAnomalyPenalty(rangeAnomalyRatio, rt);
            // The factor is 1 when gfm is at most 0 on both sessions. A positive gfm on the anchor
            // scales it by PhaseTransitionBigTradeBiasThreshold, and on the session by 0.78.
            double bigTradeBias = ((anchor != null && anchor.gfm <= 0) ? 1 : PhaseTransitionBigTradeBiasThreshold)
                                  * ((session != null && session.gfm <= 0) ? 1 : 0.78);

            double score = 0.46 * Clamp01(overlap)
                           + 0.24 * pocCompatibility
                           + 0.14 * Clamp01(rangeCompatibility)
                           + DomFlowTFloor * Clamp01(bigTradeBias)
                           + DomFlowTFloor * Clamp01(rangeCompatibilityScore);
            score -= Clamp01(rt.al) * ComputeCompositeRangeAnomalyPenalty(rangeAnomalyRatio, rt);
            return Clamp01(score);
        }

        /// <summary>
        /// All three gates are inclusive: overlap at least rt.aK, drift at most rt.ak, and range
        /// ratio at most rt.aL.
        /// </summary>
        internal static bool IsCompositeSessionStructurallyCompatible(double overlap, double pocDriftWidth, double rangeAnomalyRatio, PlanState rt)
        {
            return overlap >= rt.aK && pocDriftWidth <= rt.ak && rangeAnomalyRatio <= rt.aL;
        }

        /// <summary>
        /// A break needs only one condition: overlap at or below rt.am, or drift at or above rt.aN.
        /// </summary>
        internal static bool IsAnchoredCompositeBreak(double overlap, double pocDriftWidth, PlanState rt)
        {
            return overlap <= rt.am || pocDriftWidth >= rt.aN;
        }

        /// <summary>
        /// Geometric decay by index with a floor. Example: index 3 gives 0.729, while index 8 would
        /// give 0.43 and is raised to 0.45.
        /// </summary>
        private static double ResolveCompositeRecencyWeight(int index)
        {
            if (index <= 0)
                return 1d;

            return Math.Max(0.45d, Math.Pow(0.9d, index));
        }

        private static int ResolveCompositeFastDays(PlanState rt)
        {
            // rt.gyg wins when positive, otherwise rt.gyf is used, and the result is never below
            // 2.
            int fastDays = rt.gyg > 0 ? rt.gyg : rt.gyf;
            return Math.Max(2, fastDays);
        }

        private static int ResolveCompositeSlowDays(PlanState rt)
        {
            int fastDays = ResolveCompositeFastDays(rt);
            // Without a positive rt.gyh, the default is twice the fast days (at least fast + 2)
            // capped at 10. Example: fast 3 gives 6, and fast 7 gives 10. The result never falls
            // below the fast days.
            int slowDays = rt.gyh > 0 ? rt.gyh : Math.Min(10, Math.Max(fastDays + 2, fastDays * 2));
            return Math.Max(fastDays, slowDays);
        }

        private static int ResolveCompositeAnchoredMaxDays(PlanState rt)
        {
            // rt.gzn wins when positive, otherwise fast days are used. The result is kept between
            // 2 and the slow days.
            int anchoredMaxDays = rt.gzn > 0 ? rt.gzn : ResolveCompositeFastDays(rt);
            return Math.Max(2, Math.Min(ResolveCompositeSlowDays(rt), anchoredMaxDays));
        }

        private static int ResolveCompositeSessionCacheDays(PlanState rt)
        {
            int slowDays = ResolveCompositeSlowDays(rt);
            // With rt.gzm set, the cache covers the larger of the slow days and the anchored
            // window. Otherwise it covers only the slow days.
            int anchoredWindowDays = rt.gzm ? ResolveCompositeAnchoredMaxDays(rt) : 0;
            return Math.Max(slowDays, anchoredWindowDays);
        }
    }
}
