/*
 * Carries everything chosen for one bar's composite LVN as a single struct of public fields:
 * pocket bounds and neighbors, location and event flags, stages, text summaries and scores. It has
 * no methods, so every rule about which fields must agree is kept by the code that fills and reads
 * it. Being a struct, it is copied whole on assignment and when passed by value, so changing a
 * copy leaves the original as it was.
 */
namespace Model
{
    /// <summary>
    /// The composite LVN chosen for a bar: its pocket, location, event, hierarchy and the scores built on them.
    /// </summary>
    internal struct CompositeLvn
    {
        /// <summary>
        /// In default(CompositeLvn) every flag is false, Initialized and IsValid included.
        /// </summary>
        public bool A, AbovePocket, BelowPocket, c, ClosedAbovePocket, ClosedBelowPocket;
        public bool EventHitAbove, EventHitBelow, ghk, ghl, ghs, ghu;
        public bool ghw, ghx, gig, HasBandAnchor, HasContainingNestedPocket, HasDistance;
        public bool HasLevel, HasLowerNeighbor, HasLowerPocketReference, HasPersistence, HasScore, HasUpperNeighbor;
        public bool HasUpperPocketReference, Initialized, InPocket, IsActive, IsAirPocketContext, IsAnchorReady;
        public bool IsAvailable, IsExhausted, IsHeld, IsPreliminary, IsReclaimed, IsReclaimReady;
        public bool IsValid, O, ReenteredPocket, RejectedDown, RejectedUp, TestedFromAbove;
        public bool TestedFromBelow;
        /// <summary>
        /// Every double starts at 0.0, which is also a real price or score, so a zero alone doesn't
        /// show that a value was never set.
        /// </summary>
        public double a, AirPocketCenter, AirPocketWidthTicks, AnchorConfluence, BandAnchorPrice, BarsSinceEvent;
        public double BarsWithinBand, Breakout, BreakthroughBias, C, CenterPrice, Coherence;
        public double ConfluenceScore, ContextConfidence, Continuation, CrossBandFlow, D, d;
        public double Distance, DistanceScore, E, e, Entropy, EventConfidence;
        public double EventRecency, EventScore, ExecutionConfidence, ExecutionScore, FastConfidence, FlowContinuation;
        public double G, ghg, ghn, ghz, h, HeldBars;
        public double J, j, k, L, l, LowerBound;
        public double LowerNeighborDistance, LowerPocketDistanceTicks, LowerPocketHigh, LowerPocketLow, M, m;
        public double Migration, N, n, NearestDistanceTicks, NestedPocketHigh, NestedPocketLow;
        public double NestedPocketScore, Persistence, PocketCentroid, PocketConfluence, PocketHigh, PocketLow;
        public double PocketQuality, PocketStateScore, Price, Quality, Quantity, ReclaimConfidence;
        public double ReclaimStrength, ReferencePrice, Score, SignalConfidence, StateRangePercentile, StructuralConfidence;
        public double SupportScore, TransitAcceptanceScore, TransitConfidence, TransitStrength, TraverseAcceptanceScore, UpperBound;
        public double UpperNeighborDistance, UpperPocketDistanceTicks, UpperPocketHigh, UpperPocketLow, ZoneScore;
        public int B, b, BiasDirection, ContextDirection, Direction, ExecutionDirection;
        public int F, f, FastDirection, FlowDirection, g, ghp;
        public int gid, gie, gif, H, I, i;
        public int PersistenceBars, SlopeDirection;
        /// <summary>
        /// An unset stage reads as CompositeStage.Forming, the enum's 0 member.
        /// </summary>
        public CompositeStage BaseStage, gho, HierarchyStage, Stage;
        /// <summary>
        /// Strings default to null, not to an empty string, so code that formats or compares the
        /// summaries of an unfilled value meets null.
        /// </summary>
        public string BreakQuality, ConfluenceSummary, EventLabel, ghq, ghr, gia;
        public string gib, gic, gih, gii, gij, gik;
        public string HierarchySummary, InteractionState, LadderSummary, LevelSummary, LocationSummary, ModeLabel;
        public string PocketConfluenceSummary, PocketStateSummary, SelectionSource, StateLabel, Summary, ZoneLabel;
        /// <summary>
        /// An unset event field reads as EventKind.None.
        /// </summary>
        public EventKind Event, EventType, ghm, LocationType;
        /// <summary>
        /// An unset kind reads as PocketKind.Weak, the lowest rank, so an unfilled pocket kind
        /// can't be told from a weak pocket.
        /// </summary>
        public PocketKind ghh, Kind, LowerPocketType, PocketKind, UpperPocketType;
        public LocationMode ghy, Location, LocationMode;
        /// <summary>
        /// An unset state reads as NoFormation.
        /// </summary>
        public CompositePocketState PocketState, PocketStateCore;
    }
}
