/*
 * Declares the labels and carriers that the rule and session logic exchanges. These are enums for
 * instrument kinds, tags, quality and hold levels and display modes; a six-part grouping key;
 * small microstructure and participant readings; a per-session assessment record; and text
 * constants for module ids and key level names. The enums and structs only hold values. The only
 * behaviour is the tuple-based equality of the grouping key and the accessors that read its items
 * back.
 */
using System;
using Model;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// None is the first member, so it is the value of a default or unset field. Unknown and
        /// Uncategorized are separate members after it.
        /// </summary>
        public enum InstrumentKind
        {
            None, Unknown, Uncategorized,
            L1Trend, L1Counter, L1Neutral, L2Trend, L2Counter, L2Neutral,
            S1Trend, S1Counter, S1Neutral, S2Trend, S2Counter, S2Neutral,
            ContinuationInExpectedPocket, ImbalanceAcceptedBreakout, BreakoutAboveDistribution,
            Rotation, RangeBreakoutDown, DominantControl, BreakoutBelowDistribution,
            BalancedSweetSpot, BalancedExpected, DistributionRotation
        }

        public enum DevAssistTag { None, Aligned, Unconfirmed, Misaligned, Trend, Balanced, Neutral }

        public enum AbsorptionState { None, Aligned, Opposing, Contested, Weak, CleanPullback, Stalled, AgainstFade, ContinuationDead }

        public enum FiveMinTag { None, Persistent, Reset, Oscillating, Choppy, CounterDirection, Turnover, AlignedContinuation, TransitionAligned, TransitionWait, Counter }

        /// <summary>
        /// Underlying values follow declaration order, from StructureFail at 0 up to TriggerStrong
        /// at 3, so comparing two buckets numerically ranks them in this order. Inserting a member
        /// in the middle shifts every later value.
        /// </summary>
        public enum QualityBucket { StructureFail, Weak, Eligible, TriggerStrong }

        /// <summary>
        /// The same ordering holds here: None 0, Watch 1, Hold 2, Block 3.
        /// </summary>
        public enum HoldSeverity { None, Watch, Hold, Block }

        public enum DisplayPolicyMode { Research, Trader }

        public enum CompositeProfileDisplayMode { Separate, Unified }

        /// <summary>Six-part grouping key; Tuple gives the value equality that grouping needs.</summary>
        internal sealed class RuleProfile<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6>
        {
            /// <summary>
            /// Arguments are stored as Item1 through Item6 in the order given, and the accessor
            /// methods below read them back under rule names.
            /// </summary>
            public RuleProfile(T1 ruleId, T2 subtype, T3 thresholdProfile, T4 devAssistTag, T5 fallback, T6 source)
                : base(ruleId, subtype, thresholdProfile, devAssistTag, fallback, source) { }
            /// <summary>
            /// Equality and hashing come from Tuple and compare all six items in order. Two
            /// profiles built from the same six values therefore group together, while two that
            /// differ only in source form two groups.
            /// </summary>
            public T1 RuleId() => Item1;
            public T2 RuleSubtype() => Item2;
            public T3 ThresholdProfile() => Item3;
            public T4 DevAssistTag() => Item4;
            public T5 Fallback() => Item5;
            public T6 Source() => Item6;
        }

        internal sealed class VwapBandPoint
        {
            public DateTime BarTime;
            public double Vwap, StdDev;
        }

        /// <summary>End-of-day trust applied by the microstructure modulation.</summary>
        internal struct EodTrustInfo { public string Source; public double TrustMultiplier, EffectiveWeight; }

        internal struct PromotionInfo { public bool IsPromoted; }

        /// <summary>One microstructure reading: a value and the boost it gives.</summary>
        internal struct MicroReading { public double Value, Boost; }

        internal struct ParticipantQuality
        {
            public int TotalBandSamples;
            public double AlgoPct, RetailPct, InstitutionalPct, LiquidityRatio;
            public ParticipantSession SessionDominant;
        }

        /// <summary>
        /// This is a class rather than a struct, so every holder of a reference sees the same
        /// scores and tags when one of them is changed.
        /// </summary>
        private sealed class SessionAssessment
        {
            public string ShapeTag, NarrativeTag, LvnClass, RegimeChainTag, PreferredSource, Summary;
            public double ShapeScore, EventDistortion, MigrationScore, StructuralLvnScore, LvnPrimaryScore, LvnSecondaryScore,
                OvernightDistortion, QualityScore, EdgeScore, NarrativeConfidence, RegimeGraphScore, SourceScore, CompositeScore;
        }

        private static class VelnoLiaCompositeConstants
        {
            internal const string LvnDisabledSummary = nameof(LvnDisabledSummary), LvnNoSelectionSummary = nameof(LvnNoSelectionSummary),
                LvnFastSourceTag = nameof(LvnFastSourceTag), LvnSlowSourceTag = nameof(LvnSlowSourceTag), LvnSessionSourceTag = nameof(LvnSessionSourceTag);
        }

        private static class VelnoLiaMainModuleId
        {
            internal const string SurgeZScore = nameof(SurgeZScore), TrappedTraders = nameof(TrappedTraders), UnfinishedBusiness = nameof(UnfinishedBusiness);
        }

        private static class KeyLevelLabels
        {
            /// <summary>
            /// Each label's text equals its constant's name, so renaming a constant changes the
            /// text it produces.
            /// </summary>
            internal const string PrevDayHigh = nameof(PrevDayHigh), PrevDayLow = nameof(PrevDayLow), PrevDayClose = nameof(PrevDayClose), PrevDayOpen = nameof(PrevDayOpen),
                PrevWeekHigh = nameof(PrevWeekHigh), PrevWeekLow = nameof(PrevWeekLow), PrevWeekClose = nameof(PrevWeekClose), PrevWeekOpen = nameof(PrevWeekOpen),
                PrevMonthHigh = nameof(PrevMonthHigh), PrevMonthLow = nameof(PrevMonthLow), PrevMonthClose = nameof(PrevMonthClose), PrevMonthOpen = nameof(PrevMonthOpen),
                OpeningRangeHigh = nameof(OpeningRangeHigh), OpeningRangeLow = nameof(OpeningRangeLow), OpeningRangeMid = nameof(OpeningRangeMid),
                InitialBalanceHigh = nameof(InitialBalanceHigh), InitialBalanceLow = nameof(InitialBalanceLow), InitialBalanceMid = nameof(InitialBalanceMid),
                AsiaHigh = nameof(AsiaHigh), AsiaLow = nameof(AsiaLow), LondonHigh = nameof(LondonHigh), LondonLow = nameof(LondonLow);
        }
    }
}
