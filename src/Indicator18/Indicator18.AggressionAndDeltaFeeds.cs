/*
 * Extends the indicator with the feeds and helpers that turn raw market input into event lists and
 * diagnostic text. DOM replay records are looked up by UTC minute, multi-timeframe frames are
 * reduced to state tags and a blended confidence, and live promotion is held steady by a
 * hysteresis counter stored in the strategy state. Trade prints are classified by
 * ClassifyAggressorFallback, whose +1/−1/0 output matches the aggressor argument
 * FeedAggressionBucket takes, and are grouped into buckets that become events when they finalize.
 * Bar feeds record POC checkpoints, delta flips and swing-based delta participation events. Each
 * event list is appended and read under its own lock and trimmed to a fixed cap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TradingPlatform.BusinessLayer;
using System.Windows.Forms;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Looks up the cached DOM snapshot for a bar by its minute, allowing one minute of skew
        /// either way. A record only counts when HasVisibleContent is true. On a false return from
        /// the neighbour path the out value is reset to default, but on the exact-minute path the
        /// found record is left in it.
        /// </summary>
        internal bool TryGetDomReplayRecord(DateTime barTimeUtc, out DomReplayRecord record)
        {
            record = default;
            if (_domReplayCache == null || _domReplayCache.Count == 0) return false;

            // Example: a bar at 14:37:45.500 UTC gives the 14:37:00 key. An exact hit decides the
            // result by itself, so the neighbours 14:36 and 14:38 are only tried when that key is
            // absent, not when it holds an empty record.
            long key = RoundToMinuteTicks(barTimeUtc);
            if (_domReplayCache.TryGetValue(key, out record)) return record.HasVisibleContent();

            // The earlier minute is tried before the later one, so when both neighbours have
            // content the earlier one wins.
            long minuteDelta = TimeSpan.FromMinutes(1).Ticks;
            if (_domReplayCache.TryGetValue(key - minuteDelta, out record) && record.HasVisibleContent()) return true;
            if (_domReplayCache.TryGetValue(key + minuteDelta, out record) && record.HasVisibleContent()) return true;
            record = default;
            return false;
        }

        /// <summary>
        /// Copies every DOM field of the record onto the planning snapshot, overwriting whatever it
        /// held; the record's Last2 lands in DomLast.
        /// </summary>
        internal static void InjectDomRecord(App.Planning.IndicatorState snapshot, DomReplayRecord record)
        {
            snapshot.DomTick = record.Tick; snapshot.DomMetric1 = record.Metric1; snapshot.DomMetric2 = record.Metric2;
            snapshot.DomPrice = record.Price; snapshot.DomVolume = record.Volume; snapshot.DomMetric3 = record.Metric3;
            snapshot.DomMetric4 = record.Metric4; snapshot.DomIsBuy = record.IsBuy; snapshot.DomIsSell = record.IsSell;
            snapshot.DomBid = record.Bid; snapshot.DomAsk = record.Ask; snapshot.DomLast = record.Last2;
            snapshot.DomMetric5 = record.Metric5;
        }

        /// <summary>
        /// Returns zero when the cache was never created, so callers need no null check.
        /// </summary>
        internal int GetDomReplayCacheCount()
        {
            return _domReplayCache == null ? 0 : _domReplayCache.Count;
        }

        internal int GetDomRecordedCount()
        {
            return _domRecordedCount;
        }

        /// <summary>
        /// Truncates to the whole minute by rebuilding the DateTime from its fields. The fields are
        /// read as given and stamped Utc without conversion, so callers must pass UTC for keys to
        /// line up with the cache.
        /// </summary>
        private static long RoundToMinuteTicks(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, DateTimeKind.Utc).Ticks;
        }

        /// <summary>
        /// Builds a one-line explanation of a frozen session selection. It starts with a header
        /// holding the horizon tag (a default text when blank), the selected count and a total that
        /// is never below the selected count. Up to three of the most recent selected sessions by
        /// Time follow. Each segment lists its time, then Quality, Confidence and SourceWeight
        /// passed through Clamp01, then its source, regime and selection-mode tags, with defaults
        /// for blanks. Segments are joined with one separator, and a null or empty selection yields
        /// an empty string.
        /// </summary>
        private static string BuildFrozenSelectionExplainSummary(string horizonTag, List<Model.SessionSnapshot> selectedSessions, List<Model.SessionSnapshot> candidateSessions)
        {
            if (selectedSessions == null || selectedSessions.Count <= 0) return string.Empty;
            List<string> parts = new List<string>();
            // Example: 4 selected of 3 candidates shows 4 for both numbers; a null candidate list
            // falls back to the selected count.
            parts.Add((string.IsNullOrWhiteSpace(horizonTag) ? Resources.TextResources.ch() : horizonTag) + Resources.TextResources.cA() + selectedSessions.Count.ToString() + Resources.TextResources.CM() + Math.Max(selectedSessions.Count, candidateSessions != null ? candidateSessions.Count : selectedSessions.Count).ToString());
            foreach (var session in selectedSessions.OrderByDescending(x => x.Time).Take(3))
            {
                if (session == null) continue;
                string sourceTag = string.IsNullOrWhiteSpace(session.SourceTag) ? Resources.TextResources.OA() : session.SourceTag;
                string sessionTag = string.IsNullOrWhiteSpace(session.RegimeTag) ? Resources.TextResources.Oa() : session.RegimeTag;
                string selectionMode = string.IsNullOrWhiteSpace(session.SelectionMode) ? Resources.TextResources.OB() : session.SelectionMode;
                parts.Add(session.Time.ToString(Resources.TextResources.Ob()) + Resources.TextResources.OC() + Clamp01(session.Quality).ToString(Resources.TextResources.bQ()) + Resources.TextResources.Oc() + Clamp01(session.Confidence).ToString(Resources.TextResources.bQ()) + Resources.TextResources.fE() + Clamp01(session.SourceWeight).ToString(Resources.TextResources.bQ()) + Resources.TextResources.cA() + sourceTag + Resources.TextResources.cA() + sessionTag + Resources.TextResources.cA() + selectionMode);
            }
            return string.Join(Resources.TextResources.OD(), parts.ToArray());
        }

        /// <summary>
        /// Picks the regime tag carried by the most sessions, with ties going to the tag that comes
        /// first in default string order. It then appends the mean Quality of the non-null sessions
        /// after Clamp01. Sessions without a regime tag are left out of the vote but still count in
        /// the mean. With no tagged session the default regime text is used.
        /// </summary>
        private static string BuildCompositeRegimeGraphSummary(List<Model.SessionSnapshot> sessions)
        {
            if (sessions == null || sessions.Count <= 0) return string.Empty;
            string bestRegime = sessions.Where(x => x != null && !string.IsNullOrWhiteSpace(x.RegimeTag)).GroupBy(x => x.RegimeTag).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault() ?? Resources.TextResources.Oa();
            double meanQuality = Clamp01(sessions.Where(x => x != null).Average(x => x.Quality));
            return bestRegime + Resources.TextResources.fE() + meanQuality.ToString(Resources.TextResources.bQ());
        }

        /// <summary>
        /// Chooses the source tag declared by the most sessions, with ties going to the tag that
        /// comes first in default string order. It reports the mean SourceWeight over only those
        /// declaring sessions. With no sessions or no declared tag the defaults stand: the default
        /// source text and weight 0.50.
        /// </summary>
        private static void ResolveCompositePreferredSource(List<Model.SessionSnapshot> sessions, out string sourceTag, out double sourceWeight)
        {
            sourceTag = Resources.TextResources.OB();
            sourceWeight = 0.50;
            if (sessions == null || sessions.Count <= 0) return;
            List<Model.SessionSnapshot> declared = sessions.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourceTag)).ToList();
            if (declared.Count <= 0) return;
            sourceTag = declared.GroupBy(x => x.SourceTag).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault() ?? Resources.TextResources.OB();
            sourceWeight = Clamp01(declared.Average(x => x.SourceWeight));
        }


        /// <summary>
        /// Fills the decision's per-frame state tags, a weighted frame confidence, an alignment
        /// flag and a summary string. When state diagnostics are disabled it does nothing and
        /// leaves those fields untouched. The transition tag depends on the context frame, and the
        /// execution tag depends on both higher frames.
        /// </summary>
        private static void PopulateMtfFiniteStateDiagnostics(App.Planning.PlanState rt, ref App.Planning.MtfDecision decision)
        {
            if (!rt.MtfStateDiagnosticsEnabled) return;
            decision.ContextStateTag = ResolveMtfContextStateTag(decision.Context);
            decision.TransitionStateTag = ResolveMtfTransitionStateTag(decision.Context, decision.Transition);
            decision.ExecutionStateTag = ResolveMtfExecutionStateTag(decision.Context, decision.Transition, decision.Execution);
            double contextConfidence = ResolveMtfFrameConfidence(decision.Context);
            double transitionConfidence = ResolveMtfFrameConfidence(decision.Transition);
            double executionConfidence = ResolveMtfFrameConfidence(decision.Execution);
            // Context weighs most and execution least, and the weights sum to 1. Example:
            // confidences 0.8, 0.6 and 0.5 give 0.336 + 0.204 + 0.12 = 0.66.
            double frameStateConfidence = 0.42 * contextConfidence + 0.34 * transitionConfidence + 0.24 * executionConfidence;
            // Alignment needs a non-zero context direction that all three frames share, so a flat
            // context never aligns.
            bool contextExecutionAligned = ResolveMtfFrameDirection(decision.Context) != 0 &&
                                           ResolveMtfFrameDirection(decision.Context) == ResolveMtfFrameDirection(decision.Transition) &&
                                           ResolveMtfFrameDirection(decision.Context) == ResolveMtfFrameDirection(decision.Execution);
            bool transitionAccepted = string.Equals(decision.TransitionStateTag, Resources.TextResources.Lu(), StringComparison.Ordinal) ||
                                      string.Equals(decision.TransitionStateTag, Resources.TextResources.LV(), StringComparison.Ordinal);
            bool executionAligned = string.Equals(decision.ExecutionStateTag, Resources.TextResources.LX(), StringComparison.Ordinal);
            // Continuing the example, aligned frames give 0.72 × 0.66 + 0.28 = 0.7552 and
            // unaligned ones give 0.4752. Without alignment the blend can reach at most 0.72.
            decision.FrameStateConfidence = Clamp01(0.72 * frameStateConfidence + 0.28 * (contextExecutionAligned ? 1.0 : 0.0));
            // Every gate must hold: an alignment level of at least 2, a shared direction, an
            // accepted transition tag, the aligned execution tag, and a blended confidence at or
            // above 0.62.
            decision.IsStateAligned = decision.AlignmentLevel >= 2 && contextExecutionAligned && transitionAccepted && executionAligned && decision.FrameStateConfidence >= 0.62;
            // Missing tags are replaced by default texts, and the aligned marker is appended only
            // when IsStateAligned is true.
            decision.StateSummary = (decision.ContextStateTag ?? Resources.TextResources.Od()) + Resources.TextResources.OE() +
                           (decision.TransitionStateTag ?? Resources.TextResources.Oe()) + Resources.TextResources.OE() +
                           (decision.ExecutionStateTag ?? Resources.TextResources.OF()) + Resources.TextResources.Of() +
                           decision.FrameStateConfidence.ToString(Resources.TextResources.bQ()) + (decision.IsStateAligned ? Resources.TextResources.OG() : string.Empty);
        }

        /// <summary>
        /// Tags the context frame by the sign of its direction. The direction is computed before
        /// the HasData check but only used after it, so a frame without data always gets the
        /// no-data tag.
        /// </summary>
        private static string ResolveMtfContextStateTag(App.Planning.MtfFrameState context)
        {
            int direction = ResolveMtfFrameDirection(context);
            if (!context.HasData) return Resources.TextResources.Og();
            if (direction > 0) return Resources.TextResources.OH();
            if (direction < 0) return Resources.TextResources.Oh();
            return Resources.TextResources.OI();
        }

        /// <summary>
        /// Classifies the transition frame against the context. The cases are no data, a flat
        /// transition, a transition agreeing with the context, and one opposing the context, which
        /// is split by whether the transition's confidence reaches 0.55. Any other combination,
        /// such as a flat context, gets the tag that PopulateMtfFiniteStateDiagnostics also
        /// accepts.
        /// </summary>
        private static string ResolveMtfTransitionStateTag(App.Planning.MtfFrameState context, App.Planning.MtfFrameState transition)
        {
            if (!transition.HasData) return Resources.TextResources.LW();
            int contextDirection = ResolveMtfFrameDirection(context);
            int transitionDirection = ResolveMtfFrameDirection(transition);
            if (transitionDirection == 0) return Resources.TextResources.Lv();
            if (contextDirection != 0 && contextDirection == transitionDirection) return Resources.TextResources.Lu();
            if (contextDirection != 0 && contextDirection == -transitionDirection) return ResolveMtfFrameConfidence(transition) >= 0.55 ? Resources.TextResources.Lt() : Resources.TextResources.LU();
            return Resources.TextResources.LV();
        }

        /// <summary>
        /// Execution gets the aligned tag when its own direction is non-zero and no non-flat higher
        /// frame differs from it; flat higher frames never block alignment. A differing non-flat
        /// higher frame gives the remaining tag.
        /// </summary>
        private static string ResolveMtfExecutionStateTag(App.Planning.MtfFrameState context, App.Planning.MtfFrameState transition, App.Planning.MtfFrameState execution)
        {
            if (!execution.HasData) return Resources.TextResources.LY();
            int contextDirection = ResolveMtfFrameDirection(context);
            int transitionDirection = ResolveMtfFrameDirection(transition);
            int executionDirection = ResolveMtfFrameDirection(execution);
            if (executionDirection == 0) return Resources.TextResources.Lx();
            if ((contextDirection == 0 || contextDirection == executionDirection) &&
                (transitionDirection == 0 || transitionDirection == executionDirection)) return Resources.TextResources.LX();
            return Resources.TextResources.Lw();
        }

        // Hysteresis logic: prevents live-mode promotion/demotion from oscillating
        // around a single threshold on noisy bars. Once live, the state stays live
        // during the hold window, shortly after a clear, while a migration is flagged,
        // and until enough consecutive qualifying demotion bars have accumulated.
        private static bool ResolveLivePromotionWithHysteresis(App.Planning.PlanState rt, Trading.StrategyState state, DateTime liveSessionStartTime, DateTime evaluationTime, bool eligible, double promotionScore, bool migrationFlag, out double demotionScore, out DateTime holdUntil, out string modeSummary)
        {
            // A bar qualifies for live only when promotion is enabled, the caller marks it
            // eligible, and the score reaches the promotion threshold. The strategy state doubles
            // as storage: ExpiryTime equal to the session start marks it as already live,
            // CreatedAt holds the hold-until time, Tier counts demotion bars and ModifiedAt
            // records the last clear.
            bool currentLivePass = rt.LivePromotionEnabled && eligible && promotionScore >= rt.PromotionThreshold;
            bool alreadyLive = state.IsRunning && state.ExpiryTime == liveSessionStartTime;
            holdUntil = state.CreatedAt;
            // The demotion score grows as the promotion score falls below the demotion threshold,
            // before Clamp01. Example: threshold 0.40 and score 0.30 give 0.10 / 0.40 = 0.25. The
            // 0.05 floor keeps the divisor positive when the threshold is zero or tiny.
            demotionScore = Clamp01((rt.DemotionThreshold - promotionScore) / Math.Max(0.05, rt.DemotionThreshold));
            modeSummary = alreadyLive ? Resources.TextResources.Oi() : Resources.TextResources.ch();
            if (!rt.HysteresisEnabled)
            {
                // Without hysteresis, a live state is kept while the score stays at or above the
                // larger of 0.45 and the promotion threshold minus DomFlowTFloor. Nothing in the
                // state changes on this path.
                return currentLivePass || (alreadyLive && promotionScore >= Math.Max(0.45, rt.PromotionThreshold - DomFlowTFloor));
            }

            if (currentLivePass)
            {
                // Promoting (or refreshing): reset the demotion counter and arm the hold timer.
                state.Tier = 0;
                // The hold lasts at least five minutes even when HoldMinutes is smaller. Example:
                // evaluated at 10:00 with HoldMinutes 3, the state holds until 10:05.
                state.CreatedAt = evaluationTime.AddMinutes(Math.Max(5, rt.HoldMinutes));
                holdUntil = state.CreatedAt;
                modeSummary = migrationFlag ? Resources.TextResources.Oj() : Resources.TextResources.OJ();
                return true;
            }

            if (!alreadyLive) return false;

            // The hold includes CreatedAt itself. The clear cooldown only applies once a clear has
            // been recorded, since ModifiedAt starts at MinValue.
            bool inHold = evaluationTime <= state.CreatedAt;
            bool recentlyCleared = state.ModifiedAt > DateTime.MinValue &&
                                   evaluationTime < state.ModifiedAt.AddMinutes(Math.Max(0, rt.ClearCooldownMinutes));
            // Bars inside the hold never count toward demotion. A qualifying bar raises Tier, up
            // to RP_VK_SHIFT, and any other bar lowers it by one, so weak bars must outnumber
            // strong ones before demotion.
            bool qualifyingDemotion = eligible && promotionScore < rt.DemotionThreshold && !inHold;
            if (qualifyingDemotion) state.Tier = Math.Min(RP_VK_SHIFT, state.Tier + 1);
            else state.Tier = Math.Max(0, state.Tier - 1);

            // Staying live wins if any guard holds. Example: DemotionBars 3 needs Tier 3, meaning
            // three net qualifying bars after the hold; DemotionBars 0 is treated as 1.
            if (inHold || recentlyCleared || state.Tier < Math.Max(1, rt.DemotionBars) || migrationFlag)
            {
                holdUntil = state.CreatedAt;
                modeSummary = inHold ? Resources.TextResources.Oi() : (recentlyCleared ? Resources.TextResources.Ok() : Resources.TextResources.OK());
                return true;
            }

            // Demotion stamps ModifiedAt, which starts the clear cooldown for later evaluations,
            // and reports no hold time.
            state.ModifiedAt = evaluationTime;
            holdUntil = DateTime.MinValue;
            modeSummary = Resources.TextResources.OL();
            return false;
        }

        // ── Aggression bucket state ──
        //
        // _aggressionBucketEvents is written and read under _aggressionBucketLock.
        [InputParameter("Aggression buckets enabled", 2222)] public bool AggressionBucketEnabled = true;
        /// <summary>
        /// Compared with the accumulated bucket volume when the bucket finalizes; a bucket below it
        /// emits nothing.
        /// </summary>
        [InputParameter("Aggression bucket min volume", 2223, 1, 5000, 1, 0)] public int AggressionBucketMinVolume = 50;
        /// <summary>
        /// Values map to the switch in FinalizeAbBucket, where any other value suppresses every
        /// bucket.
        /// </summary>
        [InputParameter("Aggression bucket side", 2224, variants: new object[] { "Both", 0, "Buy only", 1, "Sell only", 2 })] public int AggressionBucketSideFilter = 0;
        /// <summary>
        /// Read through ResolveAbIdleTimeoutMs, which treats 0 as off and clamps other values.
        /// </summary>
        [InputParameter("Aggression bucket idle timeout (ms, 0=off)", 2225, 0, 5000, 50, 0)] public int AggressionBucketIdleTimeoutMs = 1000;
        /// <summary>
        /// Measured from the last emitted bucket; 0 turns it off.
        /// </summary>
        [InputParameter("Aggression bucket cooldown (ms, 0=off)", 2226, 0, 60000, 100, 0)] public int AggressionBucketCooldownMs = 0;
        /// <summary>
        /// When off, a quote change no longer splits the bucket and only updates the stored bid and
        /// ask.
        /// </summary>
        [InputParameter("Aggression bucket ends on quote change", 2227)] public bool AggressionBucketFinalizeOnPriceChange = true;
        /// <summary>
        /// Clamped again to 20..2000 in FeedBarPoc before the history is trimmed.
        /// </summary>
        [InputParameter("Bar POC lookback bars", 2228, 20, 2000, 10, 0)] public int BarPocLookbackBars = 500;
        [InputParameter("Delta flip events", 2229)] public bool DeltaFlipEnabled = true;
        /// <summary>
        /// Both bars of a flip must strictly exceed this magnitude, and FeedDeltaFlip raises values
        /// below 1 to 1.
        /// </summary>
        [InputParameter("Delta flip min delta per bar", 2230, 1, 100000, 10, 0)] public int DeltaFlipMinMagnitude = 100;
        /// <summary>
        /// Converted to a price distance with the symbol tick size and clamped to 5..500 ticks in
        /// FeedDeltaParticipationBar.
        /// </summary>
        [InputParameter("Delta participation swing (ticks)", 2231, 5, 500, 1, 0)] public int DeltaParticipationDeviationTicks = 20;
        [InputParameter("Delta participation hidden divergence", 2232)] public bool DeltaParticipationHiddenEnabled = true;
        /// <summary>
        /// The absolute swing-delta floor for the sub-signal flags, raised to at least 1 in
        /// ClassifyDpSubSignals.
        /// </summary>
        [InputParameter("Delta participation imbalance min delta", 2233, 1, 100000, 10, 0)] public double DeltaParticipationImbalanceMinDelta = 300;
        /// <summary>
        /// Events whose strength on the 0..100 scale falls below this value are not recorded.
        /// </summary>
        [InputParameter("Delta participation min strength (0=off)", 2234, 0, 100, 1, 0)] public int DeltaParticipationMinStrength = 0;
        /// <summary>
        /// These fields hold the single open aggression bucket plus the time of the last emitted
        /// one for the cooldown. They are read and written without a lock.
        /// </summary>
        private bool _abHasBucket, _abBucketIsBuy, _abHasLastAccepted;
        private DateTime _abBucketStartTime, _abBucketLastTime, _abLastAcceptedEventTime;
        /// <summary>
        /// _aggressorLastTradePrice and _aggressorLastSide are the tick-rule reference kept by
        /// ClassifyAggressorFallback, separate from the bucket itself.
        /// </summary>
        private double _abBucketVolume, _abBucketLastPrice, _abBucketHighPrice, _abBucketLowPrice, _abBucketBid, _abBucketAsk, _aggressorLastTradePrice;
        private int _abBucketPrintCount, _aggressorLastSide;
        /// <summary>
        /// Per-bar POC checkpoints, oldest first, guarded by _barPocLock and trimmed to the
        /// lookback.
        /// </summary>
        private readonly List<App.Planning.Checkpoint> _barPocHistory = new();
        private readonly object _barPocLock = new();
        /// <summary>
        /// ZigZag state for delta participation: the current direction, the running extremes, start
        /// price and delta of the open swing, and the last completed swing-high and swing-low
        /// pivots with their deltas for divergence comparison.
        /// </summary>
        private bool _dpInitialized, _dpIsAdvance, _dpHasPrevHigh, _dpHasPrevLow;
        private double _dpSwingDeltaAccum, _dpSwingHigh, _dpSwingLow, _dpSwingStartPrice, _dpPrevPivotHigh, _dpPrevPivotLow, _dpPrevAdvanceDelta, _dpPrevPullbackDelta;

        // Completed-bucket event count (thread-safe snapshot). Accepted countable prints
        // remain on _ab* until the bucket finalizes, then they materialize here.
        public static int AggressionBucketEventCount
        {
            // The property is static, so the lock and list it reads are shared across all
            // indicator instances.
            get { lock (_aggressionBucketLock) { return _aggressionBucketEvents.Count; } }
        }

        /// <summary>
        /// Processes one trade print. A bucket groups consecutive same-side prints. It is closed by
        /// idle time, a side change or, optionally, a quote shift, and a print that closes a bucket
        /// opens the next one. Prints with non-positive price or volume are ignored entirely and do
        /// not even trigger the idle flush.
        /// </summary>
        internal void FeedAggressionBucket(DateTime ts, double price, double vol, int aggressor,
                                           double bid, double ask)
        {
            if (!AggressionBucketEnabled) return;
            if (vol <= 0 || price <= 0) return;

            int idleTimeoutMs = ResolveAbIdleTimeoutMs();
            // The idle check runs before the aggressor test, so a neutral print can still close a
            // stale bucket. Example: with a 1000 ms timeout, buys at 0 ms and 300 ms, and a next
            // print at 1500 ms, 1200 ms have passed, so the old bucket finalizes and that print
            // starts a new one.
            if (_abHasBucket && IsAbIdleTimeoutReached(ts, idleTimeoutMs))
                FinalizeAbBucket(ts);

            if (aggressor == 0) return; // neutral print; only meaningful as a flush trigger above

            bool isBuy = aggressor > 0;
            if (!_abHasBucket)
            {
                // The opening print's quote becomes the reference for later quote-shift checks.
                StartAbBucket(ts, price, vol, isBuy, bid, ask);
                return;
            }

            bool sideChanged = _abBucketIsBuy != isBuy;
            bool quoteShifted = HasAbQuoteShift(bid, ask);
            bool shouldFinalizeOnQuoteShift = AggressionBucketFinalizeOnPriceChange && quoteShifted;
            if (sideChanged || shouldFinalizeOnQuoteShift)
            {
                // The print that triggered finalization is not added to the closed bucket; it
                // seeds the new one with its own quote.
                FinalizeAbBucket(ts);
                StartAbBucket(ts, price, vol, isBuy, bid, ask);
                return;
            }

            if (quoteShifted && !AggressionBucketFinalizeOnPriceChange)
            {
                // Track new quote levels even when quote-shift finalization is disabled.
                _abBucketBid = bid;
                _abBucketAsk = ask;
            }

            AccumulateAbBucket(ts, price, vol);
        }

        /// <summary>
        /// Example: 20 becomes 50, zero or negative returns 0 (off), and values above
        /// ServerBufMaxTicks are capped to it.
        /// </summary>
        private int ResolveAbIdleTimeoutMs()
        {
            int timeout = AggressionBucketIdleTimeoutMs;
            if (timeout <= 0) return 0;   // disabled
            if (timeout < 50) return 50;
            if (timeout > ServerBufMaxTicks) return ServerBufMaxTicks;
            return timeout;
        }

        /// <summary>
        /// Seeds every bucket field from one print. The print count starts at 1, so a bucket needs
        /// at least one more print before it can emit.
        /// </summary>
        private void StartAbBucket(DateTime ts, double price, double vol, bool isBuy,
                                   double bid, double ask)
        {
            _abHasBucket      = true;
            _abBucketIsBuy    = isBuy;
            _abBucketStartTime= ts;
            _abBucketLastTime = ts;
            _abBucketVolume   = vol;
            _abBucketPrintCount = 1;
            _abBucketLastPrice  = price;
            _abBucketHighPrice  = price;
            _abBucketLowPrice   = price;
            _abBucketBid      = bid;
            _abBucketAsk      = ask;
        }

        /// <summary>
        /// Adds a same-side print: volume and count rise, last price and time move forward, and the
        /// high/low range widens as needed.
        /// </summary>
        private void AccumulateAbBucket(DateTime ts, double price, double vol)
        {
            _abBucketVolume   += vol;
            _abBucketPrintCount++;
            _abBucketLastPrice = price;
            _abBucketLastTime  = ts;
            if (price > _abBucketHighPrice) _abBucketHighPrice = price;
            if (price < _abBucketLowPrice) _abBucketLowPrice  = price;
        }

        /// <summary>
        /// Decides whether the open bucket becomes an event, then resets the bucket whether or not
        /// it emitted.
        /// </summary>
        private void FinalizeAbBucket(DateTime finalizedTime)
        {
            // Apply the side filter BEFORE the volume gate.
            bool sideOk = AggressionBucketSideFilter switch
            {
                0 => true,                  // BothSides
                1 => _abBucketIsBuy,        // Up only
                2 => !_abBucketIsBuy,       // Down only
                _ => false
            };

            bool suppressedByCooldown = IsAbSuppressedByCooldown(finalizedTime);
            // An event needs an open bucket with at least two prints, enough volume, a passing
            // side filter, no cooldown, and server mode off. Example: two buy prints of 30 lots
            // with a minimum of 50 emit (60 ≥ 50); a single 500-lot print never emits because its
            // count is 1.
            bool shouldEmit = _abHasBucket
                              && _abBucketPrintCount >= 2
                              && _abBucketVolume >= AggressionBucketMinVolume
                              && sideOk
                              && !suppressedByCooldown
                              // Hard gate: in server-feed mode the engine never emits bucket
                              // events — the server is the single source of truth.
                              && !_serverModeActive;
            if (shouldEmit)
            {
                // The event reuses the bar snapshot type: IsFinal carries the side, Open the
                // volume and TradeCount the prints, while High, Low and Close carry the last, high
                // and low prices in that order.
                var ev = new App.Planning.BarSnapshot
                {
                    Time = finalizedTime,
                    IsFinal = _abBucketIsBuy,
                    Open = _abBucketVolume,
                    TradeCount = _abBucketPrintCount,
                    High = _abBucketLastPrice,
                    Low = _abBucketHighPrice,
                    Close = _abBucketLowPrice
                };
                // Only the append and trim are locked. Past 100000 events the oldest are dropped,
                // so the list keeps the newest 100000.
                lock (_aggressionBucketLock)
                {
                    _aggressionBucketEvents.Add(ev);
                    if (_aggressionBucketEvents.Count > 100000)
                        _aggressionBucketEvents.RemoveRange(0, _aggressionBucketEvents.Count - 100000);
                }
                // Only emitted buckets update the cooldown reference, so filtered or suppressed
                // buckets do not extend it.
                _abLastAcceptedEventTime = finalizedTime;
                _abHasLastAccepted = true;
                // Fire the cluster sound once the event is in the buffer.
                try { PlayClusterSound(_abBucketIsBuy ? +1 : -1, finalizedTime); }
                catch { /* sound path must never throw into the feed thread */ }

                if (CalibrationAdvisorEnabled)
                {
                    try { App.Planning.QualityMonitor.RecordHit(Resources.TextResources.Ol()); }
                    catch { /* advisor must never throw into hot path */ }
                }
            }

            // The reset runs for every outcome, so the next print always starts a fresh bucket.
            ResetAbBucket();
        }

        /// <summary>
        /// Restores the no-bucket state. _abLastAcceptedEventTime and _abHasLastAccepted are left
        /// unchanged so the cooldown carries across buckets.
        /// </summary>
        private void ResetAbBucket()
        {
            _abHasBucket       = false;
            _abBucketIsBuy     = false;
            _abBucketStartTime = DateTime.MinValue;
            _abBucketLastTime  = DateTime.MinValue;
            _abBucketVolume    = 0;
            _abBucketPrintCount= 0;
            _abBucketLastPrice = 0;
            _abBucketHighPrice = 0;
            _abBucketLowPrice  = 0;
            _abBucketBid       = 0;
            _abBucketAsk       = 0;
        }

        private bool HasAbQuoteShift(double bid, double ask)
        {
            // A quote shift is reported only when both the new quote and the stored one are
            // positive, so a missing quote never splits a bucket.
            if (bid <= 0 || ask <= 0) return false;
            if (_abBucketBid <= 0 || _abBucketAsk <= 0) return false;

            double tickSize = 0;
            try { tickSize = Symbol?.TickSize ?? 0; }
            catch { /* TickSize may be unavailable on some adapters; fall back to epsilon */ }

            // The tolerance is half a tick, so any move of a full tick counts. Example: tick 0.25
            // gives 0.125, so a bid moving from 100.00 to 100.25 is a shift while a 0.01 float
            // wobble is not. Without a tick size the AbQuoteEqualityEpsilon constant is used.
            double epsilon = tickSize > 0 ? tickSize * 0.5 : AbQuoteEqualityEpsilon;
            if (Math.Abs(bid - _abBucketBid) > epsilon) return true;
            if (Math.Abs(ask - _abBucketAsk) > epsilon) return true;
            return false;
        }

        /// <summary>
        /// True when the gap since the bucket's last print reaches the timeout; a zero timeout or
        /// an unset timestamp never fires.
        /// </summary>
        private bool IsAbIdleTimeoutReached(DateTime ts, int idleMs)
        {
            if (!_abHasBucket) return false;
            if (idleMs <= 0) return false;
            if (ts == DateTime.MinValue || _abBucketLastTime == DateTime.MinValue) return false;
            // The absolute value makes an out-of-order earlier timestamp count as elapsed time
            // too.
            double elapsedMs = Math.Abs((ts - _abBucketLastTime).TotalMilliseconds);
            return elapsedMs >= idleMs;
        }

        /// <summary>
        /// Suppresses a candidate closing within cooldownMs of the last emitted bucket. Example:
        /// with a 2000 ms cooldown and the last event at 10:00:00.000, a candidate at 10:00:01.500
        /// is suppressed, while one at 10:00:02.000 passes because the test is strict.
        /// </summary>
        private bool IsAbSuppressedByCooldown(DateTime candidateTime)
        {
            int cooldownMs = AggressionBucketCooldownMs;
            if (cooldownMs <= 0) return false;
            if (!_abHasLastAccepted) return false;
            return Math.Abs((candidateTime - _abLastAcceptedEventTime).TotalMilliseconds) < cooldownMs;
        }

        // Bid/ask + tick-rule classifier for the per-print aggressor signal that feeds the
        // aggression bucket.
        //
        // Mode semantics:
        //   1     → always tick-rule
        //   2     → quote comparison; tick-rule when bid/ask are unavailable
        //   other → quote comparison; 0 when bid/ask are unavailable
        //
        // Prints strictly between bid and ask fall back to the tick rule.
        internal int ClassifyAggressorFallback(double price, double bid, double ask, int mode)
        {
            int side;
            // Example with bid 100.00 and ask 100.25: a print at 100.25 is +1, one at 100.00 is
            // −1, and one at 100.10 falls to the tick rule against the previous print.
            switch (mode)
            {
                case 1:
                    side = ClassifyUpDownTick(price);
                    break;
                case 2:
                    side = IsAggressorQuoteValid(bid, ask)
                        ? ClassifyBidAsk(price, bid, ask)
                        : ClassifyUpDownTick(price);
                    break;
                default:
                    side = ClassifyBidAsk(price, bid, ask);
                    break;
            }
            // Always track the running last-trade price, even on a 0 return, so that
            // subsequent up-tick / down-tick comparisons use the correct reference.
            _aggressorLastTradePrice = price;
            // A zero result leaves the remembered side unchanged, so later equal-price prints
            // inherit the last definite side.
            if (side != 0) _aggressorLastSide = side;
            return side;
        }

        /// <summary>
        /// A locked quote, with ask equal to bid, is accepted; a crossed or non-positive quote is
        /// not.
        /// </summary>
        private static bool IsAggressorQuoteValid(double bid, double ask)
        {
            return bid > 0 && ask > 0 && ask >= bid;
        }

        /// <summary>
        /// With a locked quote, a print at that price is checked against the ask first and so
        /// classifies as +1.
        /// </summary>
        private int ClassifyBidAsk(double price, double bid, double ask)
        {
            if (!IsAggressorQuoteValid(bid, ask)) return 0;
            if (price >= ask) return +1;
            if (price <= bid) return -1;
            // Strictly between bid and ask (midpoint or any internal level) — fall back to ticks.
            return ClassifyUpDownTick(price);
        }

        /// <summary>
        /// Compares with the previous print stored by ClassifyAggressorFallback, which saves the
        /// price only after classifying, so a print is never compared with itself. Until some
        /// nonzero side has been seen, equal prints return 0.
        /// </summary>
        private int ClassifyUpDownTick(double price)
        {
            if (_aggressorLastTradePrice <= 0) return 0; // no prior reference yet
            if (price > _aggressorLastTradePrice) return +1;
            if (price < _aggressorLastTradePrice) return -1;
            // Equal prints carry forward the last resolved side.
            return _aggressorLastSide;
        }

        // ── Bar POC state + event read accessors ─────────────────────────────────────
        public int BarPocCount
        {
            // Read under the same lock FeedBarPoc takes when it appends and trims.
            get { lock (_barPocLock) { return _barPocHistory.Count; } }
        }

        // Records the bar's POC price (max level by total volume) and the price candidates:
        //   • Price of the level with the largest absolute delta.
        //   • Price of the peak POSITIVE delta level       — biggest buy cluster.
        //   • Price of the peak NEGATIVE delta level       — biggest sell cluster.
        internal void FeedBarPoc(HistoryItemBar bar)
        {
            // Skips when the module is inactive or the bar carries no volume analysis; a
            // VolumeAnalysisData getter that throws is treated as absent.
            if (!IsModuleActive(BarPocEnabled, Trading.ComponentRegistry.ComponentRule.Level11) || bar == null) return;
            VolumeAnalysisData vaBar = null;
            try { vaBar = bar.VolumeAnalysisData; }
            catch { }
            if (vaBar == null || vaBar.PriceLevels == null) return;

            // Starting at −1 lets a level with zero volume still become the POC. bestVol stays
            // negative only when no non-null level was seen, and the method then returns at the
            // check below.
            double bestVol = -1;
            double bestPrice = 0;
            double bestPosDelta = 0;
            double bestPosPrice = 0;
            bool foundPos = false;
            double bestNegDeltaMag = 0;
            double bestNegPrice = 0;
            bool foundNeg = false;
            double highestPrintVol = -1;
            double highestPrintPrice = 0;
            foreach (var kv in vaBar.PriceLevels)
            {
                var item = kv.Value;
                if (item == null) continue;
                double p = kv.Key;
                double v = item.Volume;
                double d = item.BuyVolume - item.SellVolume;
                // Strict comparisons keep the first level seen on ties, in the dictionary's
                // enumeration order.
                if (v > bestVol)        { bestVol = v;   bestPrice = p; }
                if (d > 0 && (!foundPos || d > bestPosDelta))      { bestPosDelta = d; bestPosPrice = p; foundPos = true; }
                // bestNegDeltaMag keeps the most negative delta as a signed value: a level with
                // −300 replaces one with −120.
                if (d < 0 && (!foundNeg || d < bestNegDeltaMag))   { bestNegDeltaMag = d; bestNegPrice = p; foundNeg = true; }
                // The largest absolute delta on either side sets HighestPrintPrice. Example:
                // levels with deltas +200, −350 and +50 give the −350 level.
                double mag = d < 0 ? -d : d;
                if (mag > highestPrintVol) { highestPrintVol = mag; highestPrintPrice = p; }
            }
            if (bestVol < 0) return;

            // The setting is clamped to 20..2000, and the list is trimmed from the front so it
            // keeps the newest checkpoints.
            int lookback = Math.Max(20, Math.Min(2000, BarPocLookbackBars));
            lock (_barPocLock)
            {
                // When a bar has no positive or no negative delta level, that peak price falls
                // back to the POC and its matching Has flag is false.
                _barPocHistory.Add(new App.Planning.Checkpoint
                {
                    Time                = bar.TimeLeft,
                    PocPrice            = bestPrice,
                    PeakDeltaPlusPrice  = foundPos ? bestPosPrice   : bestPrice,
                    PeakDeltaMinusPrice = foundNeg ? bestNegPrice   : bestPrice,
                    HighestPrintPrice   = highestPrintPrice,
                    HasPeakDeltaPlus    = foundPos,
                    HasPeakDeltaMinus   = foundNeg
                });
                if (_barPocHistory.Count > lookback)
                    _barPocHistory.RemoveRange(0, _barPocHistory.Count - lookback);
            }
        }

        // ── Delta-flip event increment ───────────────────────────────────────────────
        public static int DeltaFlipEventCount
        {
            get { lock (_deltaFlipLock) { return _deltaFlipEvents.Count; } }
        }

        // Detects two-bar transitions: prev.delta < 0 → curr.delta > 0 (bullish flip),
        // and prev.delta > 0 → curr.delta < 0 (bearish flip). Pair high/low is captured
        // from the two bars.
        internal void FeedDeltaFlip(DateTime barTime, double prevDelta, double curDelta, double pairHigh, double pairLow)
        {
            if (!IsModuleActive(DeltaFlipEnabled, Trading.ComponentRegistry.ComponentRule.Level8)) return;
            // Example with magnitude 100: a previous delta of −150 then +120 is a bullish flip,
            // while −150 then +100 is not, because both sides must strictly exceed the threshold.
            double thr = Math.Max(1, (double)DeltaFlipMinMagnitude);
            bool bullFlip = prevDelta < -thr && curDelta > thr;
            bool bearFlip = prevDelta >  thr && curDelta < -thr;
            if (!bullFlip && !bearFlip) return;

            lock (_deltaFlipLock)
            {
                // TickSnapshot fields are reused: Bid holds the previous delta, Ask the current
                // delta, Size the direction (+1 bull, −1 bear), Mid the pair high and Last the
                // pair low.
                _deltaFlipEvents.Add(new App.Planning.TickSnapshot
                {
                    Time = barTime,
                    Bid  = prevDelta,
                    Ask  = curDelta,
                    Size = bullFlip ? +1 : -1,
                    Mid  = pairHigh,
                    Last = pairLow
                });
                // The same 100000-entry cap as the other event lists, with the oldest dropped
                // first.
                if (_deltaFlipEvents.Count > 100000)
                    _deltaFlipEvents.RemoveRange(0, _deltaFlipEvents.Count - 100000);
            }

            // Each emitted flip records one quality-monitor hit under its resource text, and any
            // exception there is swallowed.
            if (CalibrationAdvisorEnabled)
            {
                try { App.Planning.QualityMonitor.RecordHit(Resources.TextResources.OM()); }
                catch { /* advisor must never throw into hot path */ }
            }
        }
        // ── Delta-Participation Turn increment ─────────────
        public static int DeltaParticipationEventCount
        {
            get { lock (_deltaPartLock) { return _deltaPartEvents.Count; } }
        }

        // Per-kind count snapshot of delta-participation events.
        // Mutually non-exclusive: imbalance / absorption / poorEfficiency can co-fire on
        // the same swing event.
        public static void GetDeltaQualityCounts(out int imbalance, out int swingAbsorption, out int poorEfficiency)
        {
            // The counts are taken in one pass under the lock, so the three totals describe the
            // same list state.
            imbalance = 0; swingAbsorption = 0; poorEfficiency = 0;
            lock (_deltaPartLock)
            {
                foreach (var ev in _deltaPartEvents)
                {
                    if (ev.IsLower)   imbalance++;
                    if (ev.IsInside) swingAbsorption++;
                    if (ev.IsOutside) poorEfficiency++;
                }
            }
        }

        // State-machine ZigZag: completed-swing detection with cumulative per-swing delta.
        // Fires when a swing reversal completes (advance → pullback in bullish case,
        // pullback → advance in bearish case), and emits a divergence/hidden event if the
        // new swing's cumulative delta disagrees with the prior same-direction swing.
        internal void FeedDeltaParticipationBar(DateTime barTime, double high, double low, double barDelta)
        {
            if (!IsModuleActive(DeltaParticipationEnabled, Trading.ComponentRegistry.ComponentRule.Level8)) return;
            // A bar with a non-positive or inverted high/low is ignored before any state changes,
            // including the delta accumulator.
            if (high <= 0 || low <= 0 || high < low) return;

            // Resolve tick size once per call.
            double tickSize = 0.01;
            // 0.01 is used when the symbol or its tick size is unavailable. Example: tick 0.25
            // with 20 ticks gives a minSwing of 5.0 price units.
            try { if (Symbol != null && Symbol.TickSize > 0) tickSize = Symbol.TickSize; }
            catch { }
            int minTicks = Math.Max(5, Math.Min(500, DeltaParticipationDeviationTicks));
            double minSwing = minTicks * tickSize;

            // Accumulate this bar's delta into the current running swing.
            _dpSwingDeltaAccum += barDelta;

            // On the first bar the accumulator is overwritten with this bar's delta, so the
            // addition above has no lasting effect there.
            if (!_dpInitialized)
            {
                // First bar — initialize as advancing from this bar's low.
                _dpSwingHigh        = high;
                _dpSwingLow         = low;
                _dpIsAdvance        = true;
                _dpSwingDeltaAccum  = barDelta;
                _dpSwingStartPrice  = low;
                _dpInitialized      = true;
                return;
            }

            if (_dpIsAdvance)
            {
                if (high > _dpSwingHigh) _dpSwingHigh = high;
                // The advance completes once this bar's low pulls back far enough from the swing high.
                if ((_dpSwingHigh - low) >= minSwing)
                {
                    // The current in-progress swing IS the just-completed advance swing.
                    // dpSwingDeltaAccum is its cumulative delta.
                    double advDelta = _dpSwingDeltaAccum;

                    // Regular bearish divergence means a higher swing high with lower cumulative
                    // delta than the previous advance. Example: highs of 4010 then 4015 with
                    // deltas of 800 then 500.
                    bool bearishDiv = _dpHasPrevHigh
                                      && _dpSwingHigh > _dpPrevPivotHigh
                                      && advDelta < _dpPrevAdvanceDelta;
                    bool hiddenBearDiv = DeltaParticipationHiddenEnabled
                                      && _dpHasPrevHigh
                                      && _dpSwingHigh < _dpPrevPivotHigh   // pivot LOWER
                                      && advDelta > _dpPrevAdvanceDelta;   // delta HOTTER

                    // Strength is only measured against a previous advance, so the first completed
                    // advance gets 0. That advance cannot emit anyway, because no divergence is
                    // possible without a prior high.
                    double strength = _dpHasPrevHigh ? ComputeDeltaParticipationStrength(advDelta, _dpPrevAdvanceDelta) : 0.0;
                    // The price move runs from where this swing started up to its high.
                    ClassifyDpSubSignals(_dpSwingHigh - _dpSwingStartPrice, advDelta, minSwing,
                                          out bool eventIsImbalance, out bool eventIsAbsorption, out bool eventIsPoorEff);
                    EmitDeltaPart(barTime, true /* swing-high pivot */, _dpSwingHigh,
                                  advDelta, _dpPrevAdvanceDelta,
                                  bearishDiv, false, hiddenBearDiv, false, strength,
                                  eventIsImbalance, eventIsAbsorption, eventIsPoorEff);

                    // The reversal bar's delta was already counted in the completed advance and
                    // also seeds the new pullback, so it contributes to both swings. The new swing
                    // starts from the old high.
                    _dpPrevPivotHigh    = _dpSwingHigh;
                    _dpHasPrevHigh      = true;
                    _dpPrevAdvanceDelta = advDelta;
                    _dpIsAdvance        = false;
                    // Start fresh tracking on the pullback side.
                    _dpSwingLow         = low;
                    _dpSwingDeltaAccum  = barDelta;
                    _dpSwingStartPrice  = _dpSwingHigh;
                }
            }
            else // pullback phase — track running low, wait for a sufficient advance.
            {
                if (low < _dpSwingLow) _dpSwingLow = low;
                // Mirrors the advance branch: the pullback completes once a bar's high climbs
                // minSwing above the running low.
                if ((high - _dpSwingLow) >= minSwing)
                {
                    double pullDelta = _dpSwingDeltaAccum;
                    // Regular bullish divergence means a lower swing low with higher cumulative
                    // delta than the previous pullback. Because deltas are signed, a less negative
                    // delta counts as higher.
                    bool bullishDiv = _dpHasPrevLow
                                      && _dpSwingLow < _dpPrevPivotLow
                                      && pullDelta > _dpPrevPullbackDelta;
                    bool hiddenBullDiv = DeltaParticipationHiddenEnabled
                                      && _dpHasPrevLow
                                      && _dpSwingLow > _dpPrevPivotLow     // pivot HIGHER (shallower pullback)
                                      && pullDelta < _dpPrevPullbackDelta; // delta MILDER

                    double strength = _dpHasPrevLow ? ComputeDeltaParticipationStrength(pullDelta, _dpPrevPullbackDelta) : 0.0;
                    ClassifyDpSubSignals(_dpSwingStartPrice - _dpSwingLow, pullDelta, minSwing,
                                          out bool eventIsImbalance, out bool eventIsAbsorption, out bool eventIsPoorEff);
                    EmitDeltaPart(barTime, false /* swing-low pivot */, _dpSwingLow,
                                  pullDelta, _dpPrevPullbackDelta,
                                  false, bullishDiv, false, hiddenBullDiv, strength,
                                  eventIsImbalance, eventIsAbsorption, eventIsPoorEff);

                    _dpPrevPivotLow      = _dpSwingLow;
                    _dpHasPrevLow        = true;
                    _dpPrevPullbackDelta = pullDelta;
                    _dpIsAdvance         = true;
                    // Start fresh tracking on the new advance.
                    _dpSwingHigh        = high;
                    _dpSwingDeltaAccum  = barDelta;
                    _dpSwingStartPrice  = _dpSwingLow;
                }
            }
        }

        /// <summary>
        /// Records a swing event only when at least one of the four divergence flags is set and, if
        /// a minimum strength is configured, the strength reaches it. Sub-signal flags alone never
        /// create an event.
        /// </summary>
        private void EmitDeltaPart(DateTime barTime, bool isSwingHigh, double pivotPrice,
                           double curDelta, double prevDelta,
                           bool bearishDiv, bool bullishDiv,
                           bool hiddenBearDiv, bool hiddenBullDiv,
                           double strength,
                           bool isImbalance, bool isAbsorption, bool isPoorEff)
        {
            if (!bearishDiv && !bullishDiv && !hiddenBearDiv && !hiddenBullDiv) return;
            int minStr = DeltaParticipationMinStrength;
            if (minStr > 0 && strength < minStr) return;

            lock (_deltaPartLock)
            {
                // BarPatternFlags fields carry the event. IsBullish marks a swing-high pivot,
                // Range holds the pivot price, and Open and Close hold the current and previous
                // swing deltas. IsDoji, IsMarubozu, HasGap and IsHigher hold the four divergence
                // kinds, and Body holds the strength. IsLower, IsInside and IsOutside hold the
                // sub-signals read back by GetDeltaQualityCounts.
                _deltaPartEvents.Add(new App.Planning.BarPatternFlags
                {
                    Time       = barTime,
                    IsBullish  = isSwingHigh,
                    Range      = pivotPrice,
                    Open       = curDelta,
                    Close      = prevDelta,
                    IsDoji     = bearishDiv,
                    IsMarubozu = bullishDiv,
                    HasGap     = hiddenBearDiv,
                    IsHigher   = hiddenBullDiv,
                    Body       = strength,
                    IsLower    = isImbalance,
                    IsInside   = isAbsorption,
                    IsOutside  = isPoorEff
                });
                if (_deltaPartEvents.Count > 100000)
                    _deltaPartEvents.RemoveRange(0, _deltaPartEvents.Count - 100000);
            }

            if (CalibrationAdvisorEnabled)
            {
                try { App.Planning.QualityMonitor.RecordHit(Resources.TextResources.Om()); }
                catch { /* advisor must never throw into hot path */ }
            }
        }

        // Relative change between the two swings' deltas, clamped to 0..100. Pure ranking signal.
        private static double ComputeDeltaParticipationStrength(double curDelta, double prevDelta)
        {
            // Example: deltas of 200 and 500 give 300 / 500 × 100 = 60. The floor of 1 avoids
            // dividing by zero when both deltas are zero. A sign flip from +400 to −400 gives 200,
            // which is capped at 100.
            double denom = Math.Max(Math.Max(Math.Abs(curDelta), Math.Abs(prevDelta)), 1.0);
            double proj = Math.Abs(curDelta - prevDelta) / denom * 100.0;
            if (proj < 0) return 0; if (proj > 100) return 100;
            return proj;
        }

        // ── Sub-signal classifier (read-only sidecar) ─────────────
        // Derives three independent boolean flags per completed swing event using only
        // data already in scope inside FeedDeltaParticipationBar. None of these flags
        // change the pivot/divergence detection. The swing detection threshold minSwing
        // is used as the price-move floor.
        private void ClassifyDpSubSignals(double priceMove, double curDelta, double minSwing,
                                            out bool isImbalance, out bool isAbsorption, out bool isPoorEff)
        {
            // Every flag stays false when sub-signals are disabled. By the formulas below,
            // imbalance and absorption never fire together, and poor efficiency implies imbalance.
            isImbalance = false; isAbsorption = false; isPoorEff = false;
            if (!DeltaParticipationSubSignalsEnabled) return;

            double dAbs  = Math.Abs(curDelta);
            double minDT = Math.Max(1, DeltaParticipationImbalanceMinDelta);
            // Example with minSwing 5.0 and a floor of 300: a 12-point move with delta 150 is
            // absorption (12 ≥ 10 and 150 < 300). A 6-point move with delta 450 is both imbalance
            // and poor efficiency (6 < 7.5).
            double pAbs  = Math.Abs(priceMove);

            // Imbalance — swing delta clears the user-supplied absolute floor.
            isImbalance = dAbs >= minDT;
            // Absorption — the swing moved at least twice the detection threshold
            // while its delta stayed below the floor.
            isAbsorption = pAbs >= minSwing * 2.0 && dAbs < minDT;
            // Poor efficiency — delta clears the floor but the swing only matured
            // just barely past the detection threshold.
            isPoorEff = dAbs >= minDT && pAbs < minSwing * 1.5;
        }
        // Order-id helpers for DOM depth rows.
        internal static bool OvDepthIsOrderId(string id, out long oid)
            => global::App.Licensing.ValueKind.TryParseNumeric(id, out oid);

        /// <summary>
        /// Delegates to ValueKind.IsSpecialToken, alongside the numeric order-id check above it,
        /// which also returns the parsed id.
        /// </summary>
        internal static bool OvDepthIsSyntheticId(string id)
            => global::App.Licensing.ValueKind.IsSpecialToken(id);
    }


}
