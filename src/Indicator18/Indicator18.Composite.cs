/*
 * Builds and maintains composite volume and TPO profiles from a rolling window of recent trading
 * sessions, and resolves the session boundaries they are split on. A full rebuild or an
 * incremental update feeds closed bars through session resolution into per-session trackers in
 * compositeEngine.TimeLine. Each pass then trims the timeline to the cache size and refills
 * compositeEngine.Orders with finalized profiles, newest first.
 * RebuildCompositeProfilesFromSessionCache reads Orders to build the fast, slow and anchored
 * composites and, in unified display mode, a weighted merge of them. Boundary times come from
 * defaults per preset family, overridden by matching properties found by reflection on chart,
 * connection and symbol objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;

namespace Indicator18;

public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
{
    /// <summary>
    /// Joins every setting that shapes the session cache with the boundary minutes, using the
    /// separator resource, so a change to any of them gives a different string. Numeric weights and
    /// thresholds are formatted with the shared number format, so equal values always give equal
    /// text. A null symbol or family adds an empty field, which keeps the field count fixed.
    /// </summary>
    private string BuildCompositeCacheSignature(PlanState rt, string family, SessionBoundaryInfo boundaryInfo)
    {
        return string.Join(Resources.TextResources.SignatureSeparator(), new[]
        {
            Symbol?.Name ?? string.Empty,
            family ?? string.Empty,
            rt.CompositeSessionMode.ToString(),
            rt.CompositeSlowDays.ToString(),
            rt.CompositeHvnTopN.ToString(),
            rt.CompositeLvnMaxCount.ToString(),
            rt.CompositeTpoBracketMinutes.ToString(),
            rt.CompositeHistogramBinCount.ToString(),
            rt.VolumeWeight.ToString(Resources.TextResources.NumberFormat()),
            rt.DeltaWeight.ToString(Resources.TextResources.NumberFormat()),
            rt.TpoWeight.ToString(Resources.TextResources.NumberFormat()),
            rt.AbsorptionWeight.ToString(Resources.TextResources.NumberFormat()),
            rt.UseExchangeInformedAttribution ? Resources.TextResources.ExchangeAttributionOn() : Resources.TextResources.ExchangeAttributionOff(),
            rt.PriceBucketSizeSetting.ToString(),
            rt.CompositeValueAreaPct.ToString(),
            rt.CompositeHvnThreshold.ToString(Resources.TextResources.NumberFormat()),
            rt.CompositeLvnThreshold.ToString(Resources.TextResources.NumberFormat()),
            UseVolumeAnalysisIfAvailable ? Resources.TextResources.VolumeAnalysisOn() : Resources.TextResources.VolumeAnalysisOff(),
            boundaryInfo.TimeOfDayMinutes.ToString(),
            boundaryInfo.MinutesAfterMidnight.ToString(),
            boundaryInfo.DayBoundaryOffsetMinutes.ToString()
        });
    }

    /// <summary>
    /// Discards the whole cache and rebuilds it from bar 0 up to latestClosedAbsIndex. Returns
    /// false when no session date resolves, or when no finalized profile comes out.
    /// </summary>
    private bool TryRebuildCompositeSessionCache(PlanState rt, SessionBoundaryInfo boundaryInfo, int latestClosedAbsIndex)
    {
        // Both collections are cleared before the date scan, so an early false return leaves the
        // cache empty rather than stale.
        compositeEngine.TimeLine.Clear();
        compositeEngine.Orders.Clear();

        // One session more than the configured cache days is kept; this extra session is the
        // newest one, which FinalizeCompositeSessionCacheProfiles treats differently from the
        // older ones.
        var desiredSessions = ResolveCompositeSessionCacheDays(rt) + 1;
        List<DateTime> recentDates = CollectRecentCompositeSessionDates(latestClosedAbsIndex, desiredSessions, rt.CompositeSessionMode, boundaryInfo);
        if (recentDates.Count <= 0)
            return false;

        // The set of allowed dates makes the forward scan skip bars from sessions older than the
        // window, so they never create trackers that would be trimmed later anyway.
        var allowedDates = new HashSet<DateTime>(recentDates);
        for (int absIndex = 0; absIndex <= latestClosedAbsIndex; absIndex++)
        {
            if (!TryResolveCompositeSessionBar(
                    absIndex,
                    rt,
                    boundaryInfo,
                    allowedDates,
                    out var sessionDate,
                    out var isRth,
                    out var isEth,
                    out var offset,
                    out var barTime))
            {
                continue;
            }
            AccumulateCompositeSessionBar(sessionDate, isRth, isEth, absIndex, offset, barTime, rt, boundaryInfo);
        }

        // The timeline can still exceed desiredSessions, for example when a bar resolves to a date
        // that the backward scan did not reach, so it is trimmed before finalizing.
        TrimCompositeSessionCache(desiredSessions);
        FinalizeCompositeSessionCacheProfiles();
        return compositeEngine.Orders.Count > 0;
    }

    /// <summary>
    /// Adds bars fromAbsIndex..toAbsIndex to the existing cache without a date filter, then trims
    /// and refinalizes. Returns how many distinct sessions actually took new tick data; 0 when the
    /// range is empty or inverted.
    /// </summary>
    private int UpdateCompositeSessionCacheIncrementally(PlanState rt, SessionBoundaryInfo boundaryInfo, int fromAbsIndex, int toAbsIndex)
    {
        if (fromAbsIndex > toAbsIndex)
            return 0;

        var changedSessionDates = new HashSet<DateTime>();
        // A negative start is clamped to 0. Bars already counted are rejected inside
        // AccumulateCompositeSessionBar through lastBarIndex, so overlapping ranges do no double
        // counting.
        for (int absIndex = Math.Max(0, fromAbsIndex); absIndex <= toAbsIndex; absIndex++)
        {
            if (!TryResolveCompositeSessionBar(
                    absIndex,
                    rt,
                    boundaryInfo,
                    allowedDates: null,
                    out var sessionDate,
                    out var isRth,
                    out var isEth,
                    out var offset,
                    out var barTime))
            {
                continue;
            }
            if (AccumulateCompositeSessionBar(sessionDate, isRth, isEth, absIndex, offset, barTime, rt, boundaryInfo))
                changedSessionDates.Add(sessionDate);
        }

        // New bars may open a new session, so the oldest timeline entries are dropped to keep the
        // cache size that a full rebuild would produce.
        TrimCompositeSessionCache(ResolveCompositeSessionCacheDays(rt) + 1);
        FinalizeCompositeSessionCacheProfiles();
        return changedSessionDates.Count;
    }

    /// <summary>
    /// Maps an absolute bar index to its chart offset, time and session, and reports whether the
    /// bar belongs in the composite. All out values are reset first, so on false callers see
    /// MinValue dates, false flags and offset -1.
    /// </summary>
    private bool TryResolveCompositeSessionBar(
        int absIndex,
        PlanState rt,
        SessionBoundaryInfo boundaryInfo,
        HashSet<DateTime> allowedDates,
        out DateTime sessionDate,
        out bool isRth,
        out bool isEth,
        out int offset,
        out DateTime barTime)
    {
        sessionDate = DateTime.MinValue;
        isRth = false;
        isEth = false;
        offset = -1;
        barTime = DateTime.MinValue;

        // Both the absolute index and the converted offset are range-checked against Count before
        // Time is read.
        if (absIndex < 0 || absIndex >= Count)
            return false;

        offset = AbsIndexToOffset(absIndex);
        if (offset < 0 || offset >= Count)
            return false;

        barTime = Time(offset);
        if (!TryResolveCompositeSession(
                barTime,
                rt.CompositeSessionMode,
                boundaryInfo,
                out sessionDate,
                out isRth,
                out isEth))
        {
            return false;
        }

        // A null allowedDates accepts every resolved session; the incremental path relies on this.
        return allowedDates == null || allowedDates.Contains(sessionDate);
    }

    /// <summary>
    /// Adds one bar to its session tracker and its TPO counts. Returns true only when the bar was
    /// new and had a non-empty tick profile.
    /// </summary>
    private bool AccumulateCompositeSessionBar(
        DateTime sessionDate,
        bool isRth,
        bool isEth,
        int absIndex,
        int offset,
        DateTime barTime,
        PlanState rt,
        SessionBoundaryInfo boundaryInfo)
    {
        // The tracker is fetched, and its first/last times widened, before the duplicate check, so
        // a repeated bar can still stretch those times.
        var session = GetOrCreateCompositeSessionAccumulator(sessionDate, isRth, isEth, barTime);
        // Bars must arrive in ascending absIndex order per session; any index at or below the last
        // one counted is treated as already accumulated.
        if (absIndex <= session.lastBarIndex)
            return false;

        var sessionKey = session.Profile;
        var barDelta = AddBarToSessionProfile(sessionKey, offset, rt);
        // lastBarIndex advances even when the bar has no ticks, so an empty bar is not retried on
        // the next incremental pass.
        session.lastBarIndex = absIndex;
        if (barDelta == null || barDelta.TickProfile.Count <= 0)
            return false;

        // TPO letters are counted per time bracket of CompositeTpoBracketMinutes. A new bracket
        // gets its own price-key set and raises TpoBracketCount by one.
        var tpoBracketStart = ResolveCompositeTpoBracketStart(barTime, sessionDate, rt.CompositeSessionMode, boundaryInfo, rt.CompositeTpoBracketMinutes);
        if (!session.TpoBracketPriceKeys.TryGetValue(tpoBracketStart, out var bracketPriceKeys))
        {
            bracketPriceKeys = new HashSet<double>();
            session.TpoBracketPriceKeys[tpoBracketStart] = bracketPriceKeys;
            sessionKey.TpoBracketCount++;
        }

        for (int i = 0; i < barDelta.TickProfile.Count; i++)
        {
            double priceKey = NormalizePriceKey(barDelta.TickProfile[i].Price);
            // A price counts once per bracket. Example: two bars in one bracket both trading
            // 100.25 raise TpoLevelCounts[100.25] by 1, and a bar in the next bracket trading
            // 100.25 raises it to 2.
            if (!bracketPriceKeys.Add(priceKey))
                continue;

            if (sessionKey.TpoLevelCounts.TryGetValue(priceKey, out var currentCount))
                sessionKey.TpoLevelCounts[priceKey] = currentCount + 1;
            else
                sessionKey.TpoLevelCounts[priceKey] = 1;
        }

        return true;
    }

    /// <summary>
    /// Returns the tracker for a session date, creating it seeded from this bar. For an existing
    /// tracker it widens FirstTime/LastTime to include barTime and ORs in the RTH/ETH flags, so a
    /// session holding both kinds of bar ends up flagged as both.
    /// </summary>
    private SessionTracker GetOrCreateCompositeSessionAccumulator(DateTime sessionDate, bool isRth, bool isEth, DateTime barTime)
    {
        if (!compositeEngine.TimeLine.TryGetValue(sessionDate, out var session))
        {
            session = new SessionTracker();
            session.Profile.SessionDate = sessionDate;
            session.Profile.FirstTime = barTime;
            session.Profile.LastTime = barTime;
            session.Profile.IsRth = isRth;
            session.Profile.IsEth = isEth;
            compositeEngine.TimeLine[sessionDate] = session;
            return session;
        }

        // A MinValue FirstTime is treated as unset and replaced by the first real bar time.
        if (session.Profile.FirstTime == DateTime.MinValue || barTime < session.Profile.FirstTime)
            session.Profile.FirstTime = barTime;
        if (barTime > session.Profile.LastTime)
            session.Profile.LastTime = barTime;
        session.Profile.IsRth = session.Profile.IsRth || isRth;
        session.Profile.IsEth = session.Profile.IsEth || isEth;
        return session;
    }

    /// <summary>
    /// Removes entries from the front of the timeline's key order until at most desiredSessions
    /// remain. A requested size below 1 is raised to 1, so one session always survives.
    /// </summary>
    private void TrimCompositeSessionCache(int desiredSessions)
    {
        desiredSessions = Math.Max(1, desiredSessions);
        while (compositeEngine.TimeLine.Count > desiredSessions)
        {
            var oldestSessionDate = compositeEngine.TimeLine.Keys.First();
            compositeEngine.TimeLine.Remove(oldestSessionDate);
        }
    }

    /// <summary>
    /// Rebuilds Orders from the timeline, newest session first. The flag passed to
    /// FinalizeSessionProfile is true for every session older than the newest and false only for
    /// the newest date.
    /// </summary>
    private void FinalizeCompositeSessionCacheProfiles()
    {
        compositeEngine.Orders.Clear();
        if (compositeEngine.TimeLine.Count <= 0)
            return;

        var newestSessionDate = compositeEngine.TimeLine.Keys.Max();
        foreach (var kvp in compositeEngine.TimeLine.OrderByDescending(item => item.Key))
        {
            var profile = kvp.Value.Profile;
            FinalizeSessionProfile(profile, kvp.Key < newestSessionDate);
            compositeEngine.Orders.Add(profile);
        }
    }

    /// <summary>
    /// Builds the composite horizons from Orders, which is newest first. Take(n) therefore selects
    /// the n most recent sessions, and those are then reordered oldest first before being merged.
    /// </summary>
    private void RebuildCompositeProfilesFromSessionCache(PlanState rt)
    {
        // The last close updates rt.LastPrice only when it is positive, so a missing or zero close
        // keeps the previous price.
        double lastClose = Safe(Close());
        if (lastClose > 0)
            rt.LastPrice = lastClose;

        var fastDays = ResolveCompositeFastDays(rt);
        var slowDays = ResolveCompositeSlowDays(rt);
        var anchoredMaxDays = ResolveCompositeAnchoredMaxDays(rt);

        var fastPrior = compositeEngine.Orders.Take(fastDays).OrderBy(p => p.SessionDate).ToList();
        var slowPrior = compositeEngine.Orders.Take(slowDays).OrderBy(p => p.SessionDate).ToList();

        compositeEngine.Current = BuildCompositeProfile(fastPrior, rt, "Rolling Fast", fastDays);
        compositeEngine.Last = BuildCompositeProfile(slowPrior, rt, "Rolling Slow", slowDays);
        compositeEngine.Pending = BuildAnchoredCompositeProfile(rt, anchoredMaxDays);
        // The unified profile exists only in Unified display mode; in any other mode Reference is
        // nulled so no stale merge remains. In Unified mode its LVNs then replace each horizon's
        // own LVNs and voids.
        if (rt.DisplayMode == CompositeProfileDisplayMode.Unified)
        {
            compositeEngine.Reference = BuildUnifiedCompositeProfile(compositeEngine.Current, compositeEngine.Last, compositeEngine.Pending, rt);
            ApplyUnifiedLvnToHorizonProfiles(compositeEngine.Reference, compositeEngine.Current, compositeEngine.Last, compositeEngine.Pending);
        }
        else
        {
            compositeEngine.Reference = null;
        }
    }

    /// <summary>
    /// Merges the fast, slow and anchored profiles price by price with clamped horizon weights,
    /// then computes the value area, filters LVNs and formats a token. Any of the three profiles
    /// may be null, and a null profile contributes nothing. SessionCount is the largest count among
    /// them.
    /// </summary>
    private Model.PositionState BuildUnifiedCompositeProfile(Model.PositionState fast, Model.PositionState slow, Model.PositionState anchored, PlanState rt)
    {
        var unified = new Model.PositionState
        {
            ProfileId = "composite_unified",
            ProfileMode = fast?.ProfileMode ?? CompositeSessionMode.Full,
            SessionCount = Math.Max(fast?.SessionCount ?? 0, Math.Max(slow?.SessionCount ?? 0, anchored?.SessionCount ?? 0))
        };

        // Negative weights are clamped to 0. If all three clamp to 0, each is reset to 1, which
        // gives an equal-weight sum instead of an empty profile.
        double wFast = Math.Max(0d, rt.FastWeight);
        double wSlow = Math.Max(0d, rt.SlowWeight);
        double wAnchored = Math.Max(0d, rt.AnchoredWeight);
        if (wFast + wSlow + wAnchored <= 0)
        {
            wFast = wSlow = wAnchored = 1d;
        }

        // Union of price keys, merged with the horizon weights.
        var allKeys = new SortedSet<double>();
        // Keys come only from VolumeByPrice maps, so buy or delta entries at prices without volume
        // in any horizon are not merged.
        CollectKeys(allKeys, fast);
        CollectKeys(allKeys, slow);
        CollectKeys(allKeys, anchored);

        foreach (var priceKey in allKeys)
        {
            double volFast = 0, volSlow = 0, volAnch = 0;
            double buyFast = 0, buySlow = 0, buyAnch = 0;
            double deltaFast = 0, deltaSlow = 0, deltaAnch = 0;
            if (fast != null) { fast.VolumeByPrice.TryGetValue(priceKey, out volFast); fast.BuyByPrice.TryGetValue(priceKey, out buyFast); fast.DeltaByPrice.TryGetValue(priceKey, out deltaFast); }
            if (slow != null) { slow.VolumeByPrice.TryGetValue(priceKey, out volSlow); slow.BuyByPrice.TryGetValue(priceKey, out buySlow); slow.DeltaByPrice.TryGetValue(priceKey, out deltaSlow); }
            if (anchored != null) { anchored.VolumeByPrice.TryGetValue(priceKey, out volAnch); anchored.BuyByPrice.TryGetValue(priceKey, out buyAnch); anchored.DeltaByPrice.TryGetValue(priceKey, out deltaAnch); }

            // Worked example: with weights 1, 0.5 and 2, volumes 100, 50 and 0 at one price merge
            // to 100 + 25 + 0 = 125.
            double vol = volFast * wFast + volSlow * wSlow + volAnch * wAnchored;
            double buy = buyFast * wFast + buySlow * wSlow + buyAnch * wAnchored;
            double delta = deltaFast * wFast + deltaSlow * wSlow + deltaAnch * wAnchored;
            // Only positive volume and buy totals, and non-zero deltas, are stored, so the unified
            // maps stay sparse.
            if (vol > 0) unified.VolumeByPrice[priceKey] = vol;
            if (buy > 0) unified.BuyByPrice[priceKey] = buy;
            if (Math.Abs(delta) > 0) unified.DeltaByPrice[priceKey] = delta;
        }

        // With no volume, the value area, LVN lists and ProfileToken are left unset on the
        // returned profile.
        if (unified.VolumeByPrice.Count <= 0)
            return unified;

        ComputeValueArea(unified.VolumeByPrice, out unified.VAH, out unified.VAL, out unified.POC);

        var canonicalLvnNodes = DetectCanonicalLvnNodes(unified, rt);

        // LVN filter: keep low-rank nodes, optionally only those that are statistically significant.
        var filteredNodes = new List<LvnLevel>();
        foreach (var lvn in canonicalLvnNodes)
        {
            // Only nodes with Rank below 0.15 survive. With LvnVaFilter on, each must also pass
            // its proportion estimate's significance test at the configured level and minimum
            // sample count.
            if (lvn.Rank < 0.15)
            {
                if (rt.LvnVaFilter)
                {
                    ProportionEstimate estimate = lvn.Proportion;
                    if (!estimate.IsSignificant(rt.LvnSignificanceLevel, rt.LvnMinSampleCount))
                        continue;
                }
                filteredNodes.Add(lvn);
            }
        }

        // The same filtered nodes go into both ResearchLvnDetections and LvnNodes.
        unified.ResearchLvnDetections.AddRange(filteredNodes);
        unified.LvnNodes.AddRange(filteredNodes);

        double unifiedTick = GetTickSize();
        foreach (var node in filteredNodes)
        {
            var canonicalVoid = node;
            var lvnEntry = new LvnPocket
            {
                StartPrice = canonicalVoid.RunStart,
                EndPrice = canonicalVoid.RunEnd,
                PocPrice = canonicalVoid.PocPrice,
                Multiplier = 1,
                ReferencePrice = canonicalVoid.PocReference,
                GapTicks = unifiedTick > 0 ? Math.Max(1, (canonicalVoid.RunEnd - canonicalVoid.RunStart) / unifiedTick) : 1,
                SourceCode = canonicalVoid.Side == PocketKind.High ? PocketKind.High : PocketKind.Low,
                PriceAnchor = canonicalVoid.PocReference,
                SourceToken = Resources.TextResources.LvnTokenPrefix() + canonicalVoid.RunStart.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.RangeSeparator() + canonicalVoid.RunEnd.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.LvnTokenPocSeparator() + canonicalVoid.PocReference.ToString(Resources.TextResources.NumberFormat())
            };
            unified.Lvns.Add(lvnEntry);
        }

        // The token records the three effective weights, the VAH and the counts of detections,
        // pockets and voids, so changes in any of these change the token text.
        unified.ProfileToken = Resources.TextResources.UnifiedTokenPrefix() + wFast.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.TokenFieldSeparator() + wSlow.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.TokenFieldSeparator() + wAnchored.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.UnifiedTokenVahLabel() + unified.VAH.ToString(Resources.TextResources.NumberFormat()) + Resources.TextResources.UnifiedTokenCountsLabel() + unified.ResearchLvnDetections.Count.ToString() + Resources.TextResources.TokenFieldSeparator() + unified.Lvns.Count.ToString() + Resources.TextResources.TokenFieldSeparator() + unified.Voids.Count.ToString();

        return unified;
    }

    /// <summary>
    /// Returns the largest volume in the profile's histogram. Null, empty, or all non-positive
    /// histograms give 0, because the running maximum starts at 0.
    /// </summary>
    private static double MaxHistogramValue(Model.PositionState p)
    {
        if (p == null || p.VolumeByPrice.Count <= 0)
            return 0;

        double maxVal = 0;
        foreach (var kv in p.VolumeByPrice)
            if (kv.Value > maxVal)
                maxVal = kv.Value;
        return maxVal;
    }

    /// <summary>
    /// Adds the profile's volume price keys to the shared sorted set; a null profile adds nothing,
    /// and duplicates collapse in the set.
    /// </summary>
    private static void CollectKeys(SortedSet<double> target, Model.PositionState p)
    {
        if (p == null) return;
        foreach (var k in p.VolumeByPrice.Keys)
            target.Add(k);
    }

    /// <summary>
    /// Replaces each non-null horizon profile's Lvns and Voids with the unified profile's entries,
    /// so all horizons show the same LVN set. Nothing changes when unified is null.
    /// </summary>
    private static void ApplyUnifiedLvnToHorizonProfiles(Model.PositionState unified, Model.PositionState fast, Model.PositionState slow, Model.PositionState anchored)
    {
        if (unified == null) return;
        var horizons = new[] { fast, slow, anchored };
        for (int h = 0; h < horizons.Length; h++)
        {
            var p = horizons[h];
            if (p == null) continue;
            p.Lvns.Clear();
            p.Voids.Clear();
            p.Lvns.AddRange(unified.Lvns);
            p.Voids.AddRange(unified.Voids);
        }
    }

    /// <summary>
    /// Builds finalized session profiles directly from bars without touching compositeEngine.
    /// Unlike the cache path, it collects every bracket's price keys first and applies them per
    /// session in bracket-start order before finalizing. The result list is newest first.
    /// </summary>
    private bool TryBuildSessionProfiles(PlanState rt, out List<SessionSnapshot> sessions)
    {
        sessions = new List<SessionSnapshot>();
        // Count - 2 leaves out the newest bar; with fewer than two bars there is nothing to build.
        var latestClosedAbsIndex = Count - 2;
        if (latestClosedAbsIndex < 0)
            return false;

        // Boundaries are resolved here from the preset family, whereas the cache methods take them
        // as a parameter.
        var family = ResolvePresetFamilyName(rt.ConfigurationPreset);
        var boundaryInfo = ResolveCompositeSessionBoundaryInfo(family);
        var desiredSessions = ResolveCompositeSessionCacheDays(rt) + 1;
        var recentDates = CollectRecentCompositeSessionDates(latestClosedAbsIndex, desiredSessions, rt.CompositeSessionMode, boundaryInfo);
        if (recentDates.Count <= 0)
            return false;

        var allowedDates = new HashSet<DateTime>(recentDates);
        var sessionMap = new SortedDictionary<DateTime, SessionSnapshot>();
        var sessionBracketMap = new Dictionary<DateTime, Dictionary<DateTime, HashSet<double>>>();
        var newestSessionDate = recentDates.Max();

        for (int absIndex = 0; absIndex <= latestClosedAbsIndex; absIndex++)
        {
            // There is no range check on offset here, unlike TryResolveCompositeSessionBar;
            // absIndex stays within 0..Count-2.
            int offset = AbsIndexToOffset(absIndex);
            DateTime barTime = Time(offset);
            if (!TryResolveCompositeSession(barTime, rt.CompositeSessionMode, boundaryInfo, out var sessionDate, out var isRth, out var isEth))
                continue;
            if (!allowedDates.Contains(sessionDate))
                continue;

            if (!sessionMap.TryGetValue(sessionDate, out var session))
            {
                session = new SessionSnapshot
                {
                    SessionDate = sessionDate,
                    FirstTime = barTime,
                    LastTime = barTime,
                    IsRth = isRth,
                    IsEth = isEth
                };
                sessionMap[sessionDate] = session;
            }
            else
            {
                if (session.FirstTime == DateTime.MinValue || barTime < session.FirstTime)
                    session.FirstTime = barTime;
                if (barTime > session.LastTime)
                    session.LastTime = barTime;
                session.IsRth = session.IsRth || isRth;
                session.IsEth = session.IsEth || isEth;
            }

            // Aggregate the bar's tick profile into the session and collect its TPO bracket price keys.
            var barDelta = AddBarToSessionProfile(session, offset, rt);
            // Bars without ticks still create or extend their session entry, but they add no TPO
            // bracket.
            if (barDelta == null || barDelta.TickProfile.Count <= 0)
                continue;

            var tpoBracketStart = ResolveCompositeTpoBracketStart(barTime, sessionDate, rt.CompositeSessionMode, boundaryInfo, rt.CompositeTpoBracketMinutes);
            if (!sessionBracketMap.TryGetValue(sessionDate, out var bracketsForSession))
            {
                bracketsForSession = new Dictionary<DateTime, HashSet<double>>();
                sessionBracketMap[sessionDate] = bracketsForSession;
            }
            if (!bracketsForSession.TryGetValue(tpoBracketStart, out var bracketPriceKeys))
            {
                bracketPriceKeys = new HashSet<double>();
                bracketsForSession[tpoBracketStart] = bracketPriceKeys;
            }
            for (int ti = 0; ti < barDelta.TickProfile.Count; ti++)
                bracketPriceKeys.Add(NormalizePriceKey(barDelta.TickProfile[ti].Price));
        }

        // Apply TPO bracket dedup and finalize each session.
        foreach (var session in sessionMap.Values.OrderByDescending(item => item.SessionDate))
        {
            if (sessionBracketMap.TryGetValue(session.SessionDate, out var brackets))
            {
                // Brackets are applied in ascending start time; each bracket's key set already
                // holds every price only once.
                foreach (var br in brackets.OrderBy(k => k.Key))
                    AddTpoBracketToProfile(session, br.Value);
            }
            FinalizeSessionProfile(session, session.SessionDate < newestSessionDate);
            sessions.Add(session);
        }

        return sessions.Count > 0;
    }

    /// <summary>
    /// Walks bars backward from latestClosedAbsIndex and collects distinct session dates until
    /// desiredCount are found or bar 0 is passed. Bars whose session is rejected by the mode are
    /// skipped. The list is returned newest first and may be shorter than requested.
    /// </summary>
    private List<DateTime> CollectRecentCompositeSessionDates(
        int latestClosedAbsIndex,
        int desiredCount,
        CompositeSessionMode mode,
        SessionBoundaryInfo boundaryInfo)
    {
        var sessions = new List<DateTime>();
        var seen = new HashSet<DateTime>();
        for (int absIndex = latestClosedAbsIndex; absIndex >= 0; absIndex--)
        {
            int offset = AbsIndexToOffset(absIndex);
            DateTime barTime = Time(offset);
            if (!TryResolveCompositeSession(barTime, mode, boundaryInfo, out var sessionDate, out var _, out var _))
                continue;

            if (!seen.Add(sessionDate))
                continue;

            sessions.Add(sessionDate);
            if (sessions.Count >= desiredCount)
                break;
        }

        return sessions.OrderByDescending(d => d).ToList();
    }

    /// <summary>
    /// Assigns a bar its RTH/ETH flags and trading date, then decides whether the mode admits it. A
    /// MinValue bar time is rejected. Every bar outside the RTH window counts as ETH, so exactly
    /// one flag is set on success.
    /// </summary>
    private bool TryResolveCompositeSession(DateTime barTime, CompositeSessionMode mode, SessionBoundaryInfo boundaryInfo, out DateTime sessionDate, out bool isRth, out bool isEth)
    {
        sessionDate = DateTime.MinValue;
        isRth = false;
        isEth = false;

        if (barTime <= DateTime.MinValue)
            return false;

        isRth = IsBarInCompositeRth(barTime, boundaryInfo);
        isEth = !isRth;
        sessionDate = ResolveCompositeTradingDate(barTime, mode, boundaryInfo);

        switch (mode)
        {
            // Rth mode admits only RTH bars and Eth mode only non-RTH bars; any other mode admits
            // every bar.
            case CompositeSessionMode.Rth: return isRth;
            case CompositeSessionMode.Eth: return isEth;
            default: return true;
        }
    }

    /// <summary>
    /// Minute-of-day is tested against the half-open window [MinutesAfterMidnight,
    /// DayBoundaryOffsetMinutes), computed within one calendar day; a window that crosses midnight
    /// never matches.
    /// </summary>
    private static bool IsBarInCompositeRth(DateTime barTime, SessionBoundaryInfo boundaryInfo)
    {
        int minOfDay = barTime.Hour * MicroLogHeartbeatIntervalSec + barTime.Minute;
        return minOfDay >= boundaryInfo.MinutesAfterMidnight && minOfDay < boundaryInfo.DayBoundaryOffsetMinutes;
    }

    /// <summary>
    /// In Rth mode the trading date is the bar's calendar date. In other modes, a bar at or after
    /// TimeOfDayMinutes rolls forward, so a late-Monday bar past that minute belongs to Tuesday's
    /// session.
    /// </summary>
    private static DateTime ResolveCompositeTradingDate(DateTime barTime, CompositeSessionMode mode, SessionBoundaryInfo boundaryInfo)
    {
        if (mode == CompositeSessionMode.Rth)
            return barTime.Date;

        int minOfDay = barTime.Hour * MicroLogHeartbeatIntervalSec + barTime.Minute;
        return minOfDay >= boundaryInfo.TimeOfDayMinutes ? barTime.Date.AddDays(1) : barTime.Date;
    }

    /// <summary>
    /// Starts from the family defaults at priority 0 and scans metadata candidates in order. A
    /// candidate replaces the current choice when its priority is at least as high, so ties go to
    /// the later candidate. The scan stops once a candidate supplies all three boundary fields
    /// (priority 3). Each candidate is filled over the defaults, not over earlier candidates.
    /// </summary>
    private SessionBoundaryInfo ResolveCompositeSessionBoundaryInfo(string family)
    {
        var fallback = BuildDefaultCompositeSessionBoundaryInfo(family);
        var resolved = fallback;
        var resolvedPriority = resolved.BoundaryLookupPriority;

        foreach (var candidateRoot in EnumerateCompositeSessionMetadataCandidates())
        {
            if (!TryExtractCompositeSessionBoundaryInfo(candidateRoot, fallback, out var candidate))
                continue;

            if (candidate.BoundaryLookupPriority < resolvedPriority)
                continue;

            resolved = candidate;
            resolvedPriority = candidate.BoundaryLookupPriority;
            if (resolvedPriority >= 3)
                break;
        }

        return resolved;
    }

    /// <summary>
    /// Candidate order is the chart, the chart's connection, this indicator's connection, then the
    /// symbol. Null objects are left out, so the list may be empty.
    /// </summary>
    private IEnumerable<object> EnumerateCompositeSessionMetadataCandidates()
    {
        var candidates = new List<object>();
        if (CurrentChart != null)
        {
            candidates.Add(CurrentChart);
            var chartConnection = GetReflectedPropertyValue(CurrentChart, Resources.TextResources.ConnectionPropertyName());
            if (chartConnection != null)
                candidates.Add(chartConnection);
        }
        var ownerConnection = GetReflectedPropertyValue(this, Resources.TextResources.ConnectionPropertyName());
        if (ownerConnection != null)
            candidates.Add(ownerConnection);
        if (Symbol != null)
            candidates.Add(Symbol);
        return candidates;
    }

    /// <summary>
    /// Every family gets the same TimeOfDayMinutes. Families 1 and 2 use the
    /// RthStartMinutes/RthEndMinutes constants for the RTH window, and all others use the fixed
    /// start and end shown. The result is marked as not resolved from metadata, at priority 0.
    /// </summary>
    private static SessionBoundaryInfo BuildDefaultCompositeSessionBoundaryInfo(string family)
    {
        var info = new SessionBoundaryInfo();
        if (family == Resources.TextResources.SessionFamily1() || family == Resources.TextResources.SessionFamily2() || family == Resources.TextResources.SessionFamily3() || family == Resources.TextResources.SessionFamily4() || family == Resources.TextResources.SessionFamily5())
            info.TimeOfDayMinutes = 18 * MicroLogHeartbeatIntervalSec;
        else
            info.TimeOfDayMinutes = 18 * MicroLogHeartbeatIntervalSec;

        if (family == Resources.TextResources.SessionFamily1() || family == Resources.TextResources.SessionFamily2())
        {
            info.MinutesAfterMidnight = RthStartMinutes;
            info.DayBoundaryOffsetMinutes = RthEndMinutes;
        }
        else
        {
            info.MinutesAfterMidnight = 9 * MicroLogHeartbeatIntervalSec + 30;
            info.DayBoundaryOffsetMinutes = MicroMaxRetentionSeconds;
        }

        info.IsResolvedFromRuntimeMetadata = false;
        info.BoundaryLookupPriority = 0;
        info.MetadataSourceTag = Resources.TextResources.DefaultSourceTag();
        info.BoundaryDebugToken = Resources.TextResources.DefaultBoundaryTokenPrefix() + FormatCompositeMinutes(info.TimeOfDayMinutes) + Resources.TextResources.BoundaryTokenSeparator() + FormatCompositeMinutes(info.MinutesAfterMidnight) + Resources.TextResources.RangeSeparator() + FormatCompositeMinutes(info.DayBoundaryOffsetMinutes);
        return info;
    }

    /// <summary>
    /// Probes the named session sub-objects in order and returns the first one that yields boundary
    /// data. If none does, it probes the candidate itself, tagged with its runtime type name.
    /// </summary>
    private static bool TryExtractCompositeSessionBoundaryInfo(object candidateRoot, SessionBoundaryInfo fallback, out SessionBoundaryInfo info)
    {
        info = fallback;
        if (candidateRoot == null)
            return false;

        var boundaryRoots = new[] { Resources.TextResources.SessionRootProperty1(), Resources.TextResources.SessionRootProperty2(), Resources.TextResources.SessionRootProperty3(), Resources.TextResources.SessionRootProperty4(), Resources.TextResources.SessionRootProperty5(), Resources.TextResources.SessionRootProperty6(), Resources.TextResources.SessionRootProperty7() };
        for (int i = 0; i < boundaryRoots.Length; i++)
        {
            var boundaryRoot = GetReflectedPropertyValue(candidateRoot, boundaryRoots[i]);
            if (TryBuildCompositeSessionBoundaryInfoFromObject(boundaryRoot, fallback, boundaryRoots[i], out info))
                return true;
        }

        return TryBuildCompositeSessionBoundaryInfoFromObject(candidateRoot, fallback, candidateRoot.GetType().Name, out info);
    }

    /// <summary>
    /// Looks for the trading-day start, the RTH start and the RTH end by property name. Returns
    /// false, with info left as fallback, when none is found. Found values override the fallback,
    /// and any value that fails IsValidCompositeMinuteOfDay reverts to the fallback.
    /// </summary>
    private static bool TryBuildCompositeSessionBoundaryInfoFromObject(object candidateRoot, SessionBoundaryInfo fallback, string sourceTag, out SessionBoundaryInfo info)
    {
        info = fallback;
        if (candidateRoot == null)
            return false;

        bool hasMinuteOfDay = TryFindCompositeTimeOfDay(candidateRoot, 0, new[]
        {
            Resources.TextResources.SessionStartProperty1(),
            Resources.TextResources.SessionStartProperty2(),
            Resources.TextResources.SessionStartProperty3(),
            Resources.TextResources.SessionStartProperty4(),
            Resources.TextResources.SessionStartProperty5(),
            Resources.TextResources.SessionStartProperty6(),
            Resources.TextResources.SessionStartProperty7(),
            Resources.TextResources.SessionStartProperty8(),
            Resources.TextResources.SessionStartProperty9()
        }, out int minuteOfDay);
        bool hasMinutesAfterMidnight = TryFindCompositeTimeOfDay(candidateRoot, 0, new[]
        {
            Resources.TextResources.RthStartProperty1(),
            Resources.TextResources.RthStartProperty2(),
            Resources.TextResources.RthStartProperty3(),
            Resources.TextResources.RthStartProperty4(),
            Resources.TextResources.RthStartProperty5(),
            Resources.TextResources.RthStartProperty6(),
            Resources.TextResources.RthStartProperty7(),
            Resources.TextResources.RthStartProperty8(),
            Resources.TextResources.RthStartProperty9(),
            Resources.TextResources.RthStartProperty10()
        }, out int minutesAfterMidnight);
        bool hasDayBoundary = TryFindCompositeTimeOfDay(candidateRoot, 0, new[]
        {
            Resources.TextResources.RthEndProperty1(),
            Resources.TextResources.RthEndProperty2(),
            Resources.TextResources.RthEndProperty3(),
            Resources.TextResources.RthEndProperty4(),
            Resources.TextResources.RthEndProperty5(),
            Resources.TextResources.RthEndProperty6(),
            Resources.TextResources.RthEndProperty7(),
            Resources.TextResources.RthEndProperty8(),
            Resources.TextResources.RthEndProperty9(),
            Resources.TextResources.RthEndProperty10()
        }, out int dayBoundaryAfterMinute);

        if (!hasMinuteOfDay && !hasMinutesAfterMidnight && !hasDayBoundary)
            return false;

        if (hasMinuteOfDay) info.TimeOfDayMinutes = minuteOfDay;
        if (hasMinutesAfterMidnight) info.MinutesAfterMidnight = minutesAfterMidnight;
        if (hasDayBoundary) info.DayBoundaryOffsetMinutes = dayBoundaryAfterMinute;
        if (!IsValidCompositeMinuteOfDay(info.TimeOfDayMinutes)) info.TimeOfDayMinutes = fallback.TimeOfDayMinutes;
        if (!IsValidCompositeMinuteOfDay(info.MinutesAfterMidnight)) info.MinutesAfterMidnight = fallback.MinutesAfterMidnight;
        if (!IsValidCompositeMinuteOfDay(info.DayBoundaryOffsetMinutes)) info.DayBoundaryOffsetMinutes = fallback.DayBoundaryOffsetMinutes;
        // An RTH end at or before the RTH start is replaced by the fallback end if that lies after
        // the start; otherwise it becomes start + DefaultSessionSpanMinutes.
        if (info.DayBoundaryOffsetMinutes <= info.MinutesAfterMidnight) info.DayBoundaryOffsetMinutes = fallback.DayBoundaryOffsetMinutes > info.MinutesAfterMidnight ? fallback.DayBoundaryOffsetMinutes : info.MinutesAfterMidnight + DefaultSessionSpanMinutes;

        // Priority counts how many of the three fields were found (0 to 3);
        // ResolveCompositeSessionBoundaryInfo prefers higher counts.
        info.BoundaryLookupPriority = (hasMinuteOfDay ? 1 : 0) + (hasMinutesAfterMidnight ? 1 : 0) + (hasDayBoundary ? 1 : 0);
        info.IsResolvedFromRuntimeMetadata = info.BoundaryLookupPriority > 0;
        info.MetadataSourceTag = string.IsNullOrWhiteSpace(sourceTag) ? Resources.TextResources.UnknownSourceTag() : sourceTag;
        info.BoundaryDebugToken = info.MetadataSourceTag + Resources.TextResources.SourceTagSeparator() + FormatCompositeMinutes(info.TimeOfDayMinutes) + Resources.TextResources.BoundaryTokenSeparator() + FormatCompositeMinutes(info.MinutesAfterMidnight) + Resources.TextResources.RangeSeparator() + FormatCompositeMinutes(info.DayBoundaryOffsetMinutes);
        return info.IsResolvedFromRuntimeMetadata;
    }

    /// <summary>
    /// Depth-first reflection search for the first property in propertyNames that holds a
    /// time-of-day. It checks direct properties first, then up to 24 items of a non-string
    /// enumerable, then the listed nested properties. Depth 0 through 3 are searched, and the first
    /// hit wins.
    /// </summary>
    private static bool TryFindCompositeTimeOfDay(object candidateRoot, int depth, string[] propertyNames, out int minutes)
    {
        minutes = 0;
        if (candidateRoot == null || propertyNames == null || propertyNames.Length <= 0 || depth > 3)
            return false;

        for (int i = 0; i < propertyNames.Length; i++)
        {
            var propertyValue = GetReflectedPropertyValue(candidateRoot, propertyNames[i]);
            if (TryGetTimeOfDayFromMetadataObject(propertyValue, out minutes))
                return true;
        }

        // Strings are excluded so their characters are not walked as items.
        if (candidateRoot is System.Collections.IEnumerable enumerable && candidateRoot is not string)
        {
            var items = SnapshotCompositeEnumerableItems(enumerable, 24);
            for (int i = 0; i < items.Count; i++)
            {
                if (TryFindCompositeTimeOfDay(items[i], depth + 1, propertyNames, out minutes))
                    return true;
            }
        }

        // Nested containers are searched in this fixed order, and the session root names are
        // reused so boundary objects nested inside other objects are found too.
        var nestedRoots = new[] { Resources.TextResources.NestedProperty1(), Resources.TextResources.NestedProperty2(), Resources.TextResources.NestedProperty3(), Resources.TextResources.NestedProperty4(), Resources.TextResources.SessionRootProperty1(), Resources.TextResources.SessionRootProperty2(), Resources.TextResources.SessionRootProperty3(), Resources.TextResources.SessionRootProperty4(), Resources.TextResources.SessionRootProperty5(), Resources.TextResources.SessionRootProperty6(), Resources.TextResources.SessionRootProperty7(), Resources.TextResources.NestedProperty5(), Resources.TextResources.NestedProperty6(), Resources.TextResources.NestedProperty7(), Resources.TextResources.NestedProperty8(), Resources.TextResources.DefaultSourceTag(), Resources.TextResources.NestedProperty9(), Resources.TextResources.NestedProperty10() };
        for (int i = 0; i < nestedRoots.Length; i++)
        {
            var nested = GetReflectedPropertyValue(candidateRoot, nestedRoots[i]);
            if (nested != null && TryFindCompositeTimeOfDay(nested, depth + 1, propertyNames, out minutes))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Copies at most maxItems items from the sequence. Any exception during enumeration is
    /// swallowed, and the items captured before the failure are returned. A null sequence or a
    /// non-positive limit gives an empty list.
    /// </summary>
    private static System.Collections.Generic.List<object> SnapshotCompositeEnumerableItems(System.Collections.IEnumerable enumerable, int maxItems)
    {
        var items = new System.Collections.Generic.List<object>();
        if (enumerable == null || maxItems <= 0)
            return items;

        try
        {
            int captured = 0;
            foreach (var item in enumerable)
            {
                items.Add(item);
                captured++;
                if (captured >= maxItems)
                    break;
            }
        }
        catch
        {
        }

        return items;
    }
}
