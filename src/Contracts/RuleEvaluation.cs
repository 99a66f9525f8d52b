/*
 * Carries the outcome of one rule evaluation as a mutable record of public fields: the rule, the
 * feature snapshot it was evaluated on, gate and threshold results, scores and trade prices. Most
 * properties and methods are further names for a few of these fields, so a value written through
 * any one of them is read back through all the others. For example, SetSl(4500.25) makes Stop,
 * StopLoss and StopPrice all return 4500.25. No member validates, copies or synchronises anything.
 */
using System;

namespace Contracts
{
    /// <summary>
    /// The result of evaluating one rule on a feature snapshot: the rule, its gates, scores, thresholds and trade levels.
    /// </summary>
    internal sealed class RuleEvaluation
    {
        /// <summary>
        /// The fields have no checks: bools start false, numbers 0, and strings and snapshots null
        /// until a caller sets them.
        /// </summary>
        public RuleId Rule;
        public TradeFeatureSnapshot Context;
        /// <summary>
        /// GateBlocked is written by F(bool); Eligible and Triggered each have several more names
        /// below.
        /// </summary>
        public bool Eligible, Triggered, GateBlocked;
        public double ConstraintsScore, EntryPrice, StopPrice, TargetPrice, Target2Price;
        public string Reason, Summary, GateMessage;
        /// <summary>
        /// Starts as its own instance, so EntryContext is not null unless a caller assigns null.
        /// </summary>
        public EntryContextInfo EntryContext = new EntryContextInfo();
        public int AbsoluteBarIndex, BarIndex, CurrentRuleCountAboveThreshold, LastAbsIdx, RecentLossStreak, VetoTriggeredBitmask;
        public double AggregateScore, BaseEligibleThreshold, BaseTriggerThreshold, BoostedScore, BoxTicks, BrkDistTicks;
        public double CandidateScore, CandleScore, CounterScore, CumulativeSessionPnL, Direction, DiscountScore;
        public double DistanceScore, EligibleMargin, EligibleThreshold, EligibleThresholdOverride, ExpectedTarget1Points;
        public double ExpectedTarget2Points, ExpectedValuePoints, FailureScore, FinalEligibleThreshold, FinalTriggerThreshold, FootprintScore;
        public double HistoricalScore, IvbAggregateScore, IvbEntryPrice, IvbMinScoreForTrigger, IvbStopPrice, IvbT1Price;
        public double IvbT2Price, IvbTriggerPrice, Kind01, Kind02, Kind03, MicroAlignedBookScore;
        public double MicroAlignedMomentum, MicroAlignedStale, MicroAlignedTapeScore, MicroAlignedTotal, MicroAlignmentScore, MicroSizeMultiplier;
        public double MomentumScore, PenalizedScore, PriceLevel, ProfitabilitySizeMultiplier, RiskPoints;
        public double ScoreThreshold, SelectionEligibleThreshold, SelectionTriggerThreshold, SignalKind, SizeMultiplier, StructureScore;
        public double SubtypeLabel, Target1LossSensitivity, Target2LossSensitivity, ThresholdValue, TotalMicroConfirmations;
        public double TrendPenalty, TriggerMargin, TriggerScore, TriggerThreshold, TriggerThresholdOverride;
        public double Value01, Value02, Value03, Value04, Value05, Value06;
        public double Value07, Value08, Value09, Value10, Value11, Value12;
        public double Value13, Value14, Value15, ValueShelfScore;
        public bool AllowCandidate, Convicted, ConvictionGatePassed, ConvictionPassed, CooldownOk, CooldownPassed;
        public bool EligibleMatch, FinalTrigger, Flag01, Flag02, Flag03, Flag04;
        public bool Flag05, Flag06, Flag07, Flag08, Flag09, ForceWatchRoute;
        public bool GatePassed, IsHardBlock, IsMicroExitEligible, IsSuppressed, IsVetoed, MasterAllow;
        public bool MicroBlocking, MicroConfirmed, MicroRejected, MicroRelaxed, PassedMasterVeto, PassedThreshold;
        public bool ShadowBlocked, ShadowPending, StructureGatePassed, SubtypeTriggerPassed, TradeWasTriggered;
        public bool TriggerEligible, TriggerGatePassed;
        public string AuditMode, BlockReason, ConstraintsSummary, DecisionSource, Label01, Label02;
        public string Label03, LogSessionId, MicroReason, Notes, RejectReason, ReservedTokens;
        public string ShadowDecision, ShadowReason, StrategyTag, ThresholdProfile, VirtualReason;
        public DateTime BarTimeUtc, Timestamp;
        /// <summary>
        /// DevAssistTag and ProfileType share a type but are separate fields; i() reads only
        /// DevAssistTag.
        /// </summary>
        public global::Indicator18.Indicator18.DevAssistTag DevAssistTag, ProfileType;
        public App.Planning.IndicatorState Feature;
        public global::Indicator18.Indicator18.InstrumentKind Subtype;
        public global::Indicator18.Indicator18.QualityBucket QualityBucket;
        public global::Indicator18.Indicator18.BacktestRuleTable RuleTable;

        // Other names the callers use for the members above.
        public RuleId RuleId { get => Rule; set => Rule = value; }
        /// <summary>
        /// RuleId, RuleName and RuleType all read and write the one field Rule.
        /// </summary>
        public RuleId RuleName { get => Rule; set => Rule = value; }
        public RuleId RuleType { get => Rule; set => Rule = value; }
        /// <summary>
        /// Four names for Context: assigning through one changes what all four return.
        /// </summary>
        public TradeFeatureSnapshot Features { get => Context; set => Context = value; }
        public TradeFeatureSnapshot MasterSnapshot { get => Context; set => Context = value; }
        public TradeFeatureSnapshot Snapshot { get => Context; set => Context = value; }
        public TradeFeatureSnapshot DiagnosticFeatures { get => Context; set => Context = value; }
        public bool IsEligible { get => Eligible; set => Eligible = value; }
        public bool IsTriggered { get => Triggered; set => Triggered = value; }
        public double Entry { get => EntryPrice; set => EntryPrice = value; }
        public double Stop { get => StopPrice; set => StopPrice = value; }
        /// <summary>
        /// Stop and StopLoss are both StopPrice.
        /// </summary>
        public double StopLoss { get => StopPrice; set => StopPrice = value; }
        /// <summary>
        /// Three names for TargetPrice, the first target; Target2 and TargetPrice2 both map to
        /// Target2Price.
        /// </summary>
        public double Target1 { get => TargetPrice; set => TargetPrice = value; }
        public double Target1Price { get => TargetPrice; set => TargetPrice = value; }
        public double TargetPrice1 { get => TargetPrice; set => TargetPrice = value; }
        public double Target2 { get => Target2Price; set => Target2Price = value; }
        /// <summary>
        /// OverallScore and TotalCounterStrength both store ConstraintsScore.
        /// </summary>
        public double OverallScore { get => ConstraintsScore; set => ConstraintsScore = value; }
        public double TotalCounterStrength { get => ConstraintsScore; set => ConstraintsScore = value; }
        public double EligibleScoreThreshold { get => EligibleThreshold; set => EligibleThreshold = value; }
        public double TriggerScoreThreshold { get => TriggerThreshold; set => TriggerThreshold = value; }
        /// <summary>
        /// TradeEligible maps to Triggered, not Eligible: setting it true marks the evaluation
        /// triggered and leaves IsEligible unchanged.
        /// </summary>
        public bool TradeEligible { get => Triggered; set => Triggered = value; }
        /// <summary>
        /// ProfileSubtype is Subtype under another name, which I() also reads.
        /// </summary>
        public global::Indicator18.Indicator18.InstrumentKind ProfileSubtype { get => Subtype; set => Subtype = value; }
        public double TargetPrice2 { get => Target2Price; set => Target2Price = value; }

        /// <summary>
        /// Fired, IsSignaled and HasPass all return Triggered.
        /// </summary>
        public bool Fired() => Triggered;
        public bool IsSignaled() => Triggered;
        public bool HasPass() => Triggered;
        /// <summary>
        /// Eligible true with Triggered false gives true; both true gives false, and Eligible false
        /// always gives false.
        /// </summary>
        public bool IsNearMiss() => Eligible && !Triggered;
        public double Score() => ConstraintsScore;
        public double GetScore() => ConstraintsScore;
        public RuleId GetRuleId() => Rule;
        /// <summary>
        /// Same value as Target2 and TargetPrice2.
        /// </summary>
        public double SecondTargetPrice() => Target2Price;
        public TradeFeatureSnapshot fwx() => Context;
        /// <summary>
        /// Returns the held instance itself, so changes made through it show in EntryContext.
        /// </summary>
        public EntryContextInfo GetPreviewInstant() => EntryContext;
        /// <summary>
        /// Stores whatever RuleId it is given in Rule.
        /// </summary>
        public void SetAbsorption(RuleId value) => Rule = value;
        public void SetSnapshot(TradeFeatureSnapshot value) => Context = value;
        /// <summary>
        /// SetEvaluated writes Eligible, while SetPass writes Triggered.
        /// </summary>
        public void SetEvaluated(bool value) => Eligible = value;
        public void SetPass(bool value) => Triggered = value;
        public void SetScore(double value) => ConstraintsScore = value;
        /// <summary>
        /// SetStatus writes Summary; SetReason below writes Reason.
        /// </summary>
        public void SetStatus(string value) => Summary = value;
        public void SetReason(string value) => Reason = value;
        public void SetEntry(double value) => EntryPrice = value;
        public void SetSl(double value) => StopPrice = value;
        public void SetTp1(double value) => TargetPrice = value;
        public void SetTp2(double value) => Target2Price = value;

        // Short accessors: getters follow the declaration order, setters that order per value type.
        public RuleId A() => Rule;
        /// <summary>
        /// a() reads Eligible, yet a(bool) writes Triggered.
        /// </summary>
        public bool a() => Eligible;
        public bool B() => Triggered;
        public double c() => ConstraintsScore;
        /// <summary>
        /// The A overloads are chosen by argument type: a RuleId goes to Rule and a snapshot to
        /// Context.
        /// </summary>
        public void A(RuleId value) => Rule = value;
        public void A(TradeFeatureSnapshot value) => Context = value;
        public void a(bool value) => Triggered = value;
        /// <summary>
        /// F writes GateBlocked, C writes Summary and D writes GateMessage.
        /// </summary>
        public void F(bool value) => GateBlocked = value;
        public void C(string value) => Summary = value;
        public void D(string value) => GateMessage = value;
        public global::Indicator18.Indicator18.InstrumentKind I() => Subtype;
        public global::Indicator18.Indicator18.DevAssistTag i() => DevAssistTag;
        public string J() => ThresholdProfile;

        /// <summary>
        /// No member of this class assigns these fields, so the getters below return their
        /// defaults: false, 0, null and TradeKind.None.
        /// </summary>
        private bool flagged, n_, N_;
        private double confidence, weight;
        private string m_, M_;
        private TradeKind outcome;
        private Model.TradeLog trade;
        public bool IsFlagged() => flagged;
        public double Confidence() => confidence;
        public double Weight() => weight;
        public bool n() => n_;
        public bool N() => N_;
        public string m() => m_;
        public string M() => M_;
        public TradeKind Outcome() => outcome;
        public Model.TradeLog Trade() => trade;

        /// <summary>Where and when the entry was considered.</summary>
        public sealed class EntryContextInfo
        {
            /// <summary>
            /// Timestamp starts as DateTime.MinValue and the two strings as null.
            /// </summary>
            public DateTime Timestamp;
            public string RegimeStatus, FormationPhase;
        }
    }
}
