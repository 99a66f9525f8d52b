/*
 * Scores long and short trade setups from a per-bar feature snapshot and picks which rule result
 * to act on; this part holds the rule-engine tuning inputs and the L1 and L2 long evaluators.
 * EvaluateBestBacktestRule first runs CheckPreGates, which can block on session time, bid/ask
 * spread or the day's accumulated loss, and then runs every rule evaluator and keeps the
 * best-scoring eligible result. Each evaluator adds bonuses and penalties into five category
 * scores, sums them into ConstraintsScore, and then runs the threshold, veto and microstructure
 * steps and its own trigger conditions. Only after that does it set the entry, stop and target
 * levels, in a fixed order. The daily loss counter is shared with RecordDailyLoss and keyed by
 * trade date, and the L2 cooldown anchor changes whenever L2 triggers, so bars must be evaluated
 * in time order and each bar only once.
 */
using System;
using System.Linq;
using Contracts;
using Trading;
using InputParameterAttribute = TradingPlatform.BusinessLayer.InputParameterAttribute;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        // Rule engine inputs (L1/L2/S1/S2 scoring, gates, levels) read by the rule evaluators.
        [InputParameter("L1/S1 eligible score threshold", 2502, 0, 100, 0.1, 1)] public double L1S1EligibleThreshold = 3;
        /// <summary>
        /// In each InputParameter, the numbers after the caption are the sort index, minimum,
        /// maximum, step and decimal places the platform uses for the settings field. The trigger
        /// threshold sits above the eligible one, so a setup can be eligible without triggering.
        /// </summary>
        [InputParameter("L1/S1 trigger score threshold", 2502, 0, 100, 0.1, 1)] public double L1S1TriggerThreshold = 4;
        [InputParameter("L2/S2 eligible score threshold", 2502, 0, 100, 0.1, 1)] public double L2S2EligibleThreshold = 3;
        /// <summary>
        /// L2 raises this to at least 92 when L2Disabled is set, which puts it out of reach of any
        /// normal score.
        /// </summary>
        [InputParameter("L2/S2 trigger score threshold", 2503, 0, 100, 0.1, 1)] public double L2S2TriggerThreshold = 4.5;
        [InputParameter("S1 extra trigger threshold", 2503, 0, 10, 0.1, 1)] public double S1ExtraTriggerThreshold = 0.5;
        /// <summary>
        /// Compared against how many of Trigger, Discount, ValueShelf and Structure scores are
        /// above zero in L1. DistanceScore is not counted, which is why the range stops at 4.
        /// </summary>
        [InputParameter("Min positive score categories to trigger", 2503, 0, 4, 1, 0)] public int MinPositiveCategoriesForTrigger = 2;
        [InputParameter("Global score floor (0=off)", 2504, 0, 100, 0.1, 1)] public double GlobalScoreFloor = 0;
        /// <summary>
        /// Passed, together with the other L1/S1 and S1 switches, into
        /// ApplyProfitabilityVetoProfile by both L1 and L2.
        /// </summary>
        [InputParameter("L1/S1 disabled (shadow only)", 2504)] public bool L1S1Disabled = false;
        [InputParameter("S1 disabled (shadow only)", 2504)] public bool S1Disabled = false;
        /// <summary>
        /// When set, EvaluateL2 returns before any scoring with Eligible and Triggered both false.
        /// </summary>
        [InputParameter("L2 disabled", 2505)] public bool L2Disabled = false;
        [InputParameter("L1/S1 LVN micro override", 2505)] public bool L1S1LvnMicroOverride = false;
        [InputParameter("L1/S1 LVN bias threshold", 2505, 0.1, 0.8, 0.05, 2)] public double L1S1LvnBiasThreshold = 0.3;
        [InputParameter("L1/S1 LVN min grade", 2506, 1, 3, 1, 0)] public int L1S1LvnMinGrade = 2;
        [InputParameter("L1/S1 min absorption grade", 2506, 3, 5, 1, 0)] public int L1S1MinAbsorptionGrade = 3;
        [InputParameter("L1/S1 pocket edge override", 2506)] public bool L1S1PocketEdgeOverride = false;
        /// <summary>
        /// The gate compares the entry time as fractional hours against a half-open window [start,
        /// end). For example, 9.5 is 09:30. If the start is not below the end, every bar is
        /// blocked.
        /// </summary>
        [InputParameter("Session gate", 2507)] public bool SessionGateEnabled = false;
        [InputParameter("Session gate start hour", 2507, 0, 24, 0.25, 2)] public double SessionGateStartHour = 9.5;
        [InputParameter("Session gate end hour", 2507, 0, 24, 0.25, 2)] public double SessionGateEndHour = 16;
        /// <summary>
        /// A spread strictly above LiquidityMaxSpread blocks, so with 4 a 4-tick spread still
        /// passes the gate.
        /// </summary>
        [InputParameter("Liquidity gate", 2508)] public bool LiquidityGateEnabled = false;
        [InputParameter("Liquidity gate max spread (ticks)", 2508, 0, 100, 1, 0)] public double LiquidityMaxSpread = 4;
        /// <summary>
        /// Turns on RecordConfluence over all rule outcomes. Any exception it throws is swallowed,
        /// so recording can never stop rule selection.
        /// </summary>
        [InputParameter("Record rule confluence", 2508)] public bool ConfluenceScoreEnabled = false;
        /// <summary>
        /// A minimum of 0 turns the check off even while the gate is enabled. L1 tests
        /// DiscountScore and L2 tests ValueShelfScore against these values.
        /// </summary>
        [InputParameter("Conviction gate", 2509)] public bool ConvictionGateEnabled = false;
        [InputParameter("Conviction min failure score (L1/S1)", 2509, 0, 20, 1, 0)] public int ConvictionMinFailureScoreL1S1 = 2;
        [InputParameter("Conviction min structure score (L2/S2)", 2509, 0, 20, 1, 0)] public int ConvictionMinStructureScoreL2S2 = 2;
        /// <summary>
        /// Only consulted after every other L1 trigger condition has passed. A probability below
        /// L1MetaThreshold cancels the trigger.
        /// </summary>
        [InputParameter("L1 meta-labeler gate", 2510)] public bool L1MetaGateEnabled = false;
        [InputParameter("L1 meta-labeler threshold", 2510, 0, 1, 0.01, 2)] public double L1MetaThreshold = 0.55;
        [InputParameter("Meta-labeler gate", 2510)] public bool MetaGateEnabled = false;
        [InputParameter("Meta-labeler threshold", 2511, 0, 1, 0.01, 2)] public double MetaThreshold = 0.55;
        /// <summary>
        /// Only used when RegimeStrategyFilterEnabled is on. DDS above 0.5 blocks the L1 trigger if
        /// this flag is set. Otherwise a Stress above 0.5 subtracts RegimeStressCounterPenalty from
        /// DistanceScore.
        /// </summary>
        [InputParameter("Regime crisis blocks counter trades", 2511)] public bool RegimeCrisisCounterBlock = true;
        [InputParameter("Regime stress counter penalty", 2511, 0, 10, 0.1, 1)] public double RegimeStressCounterPenalty = 1;
        /// <summary>
        /// These three are passed unchanged into ApplyMicrostructureDecision for each long rule
        /// here.
        /// </summary>
        [InputParameter("Micro confirmed size threshold", 2512, 0, 1, 0.05, 2)] public double MicroConfirmedSizeThreshold = 0.6;
        [InputParameter("Micro confirmed size multiplier", 2512, 0, 3, 0.05, 2)] public double MicroConfirmedSizeMultiplier = 1.25;
        [InputParameter("Min aligned book score", 2512, 0, 1, 0.05, 2)] public double MinAlignedBookScore = 0.2;
        [InputParameter("S2 weak confirmation size multiplier", 2513, 0, 3, 0.05, 2)] public double S2WeakConfirmSizeMultiplier = 1;
        [InputParameter("S2 stop scale", 2513, 0.5, 3, 0.05, 2)] public double S2StopScale = 1;
        /// <summary>
        /// Base stop distance handed to the long level builders, before the ATR override, max-stop
        /// cap and dynamic stop adjustment act on it.
        /// </summary>
        [InputParameter("Stop distance (ticks)", 2513, 1, 200, 1, 0)] public int StopDistanceTicks = 10;
        /// <summary>
        /// Minimum T1 and maximum T2 distances used for L1. L2 uses its own floor and a cap that
        /// falls back to this one.
        /// </summary>
        [InputParameter("Min T1 floor (ticks)", 2514, 0, 100, 1, 0)] public int MinT1FloorTicks = 4;
        [InputParameter("Max T2 distance (ticks)", 2514, 0, 400, 1, 0)] public int MaxT2DistanceTicks = 40;
        [InputParameter("L2/S2 min T1 floor (ticks)", 2514, 0, 100, 1, 0)] public int L2S2MinT1FloorTicks = 4;
        /// <summary>
        /// Zero means L2 uses the global MaxT2DistanceTicks instead.
        /// </summary>
        [InputParameter("L2/S2 max T2 distance (ticks, 0=global)", 2515, 0, 400, 1, 0)] public int L2S2MaxT2DistanceTicks = 0;
        /// <summary>
        /// Applied after the T2 cap, so a minimum above the cap wins and T2 ends up at the minimum.
        /// </summary>
        [InputParameter("L2/S2 min T2 distance (ticks)", 2515, 0, 400, 1, 0)] public int L2S2MinT2DistanceTicks = 8;
        /// <summary>
        /// With 5, an L2 trigger at bar 100 blocks L2 triggers on bars 101 to 104, and bar 105 may
        /// trigger again. Zero disables the cooldown.
        /// </summary>
        [InputParameter("L2/S2 min bars between trades", 2515, 0, 200, 1, 0)] public int L2S2MinBarsBetweenTrades = 5;
        /// <summary>
        /// For L1 the naked POC replaces T2 only when it lies above both T1 and the reference
        /// price. For L2 it only has to lie above the current T2.
        /// </summary>
        [InputParameter("Naked POC as T2 target", 2516)] public bool NakedPocTargetEnabled = false;
        [InputParameter("ATR exit T1 (ticks)", 2516, 1, 200, 1, 0)] public double ExitT1EarlyTicks = 8;
        [InputParameter("ATR exit T2 (ticks)", 2516, 1, 400, 1, 0)] public double ExitT2Ticks = 16;
        [InputParameter("ATR-scaled exits", 2517)] public bool AtrScaledExitEnabled = false;
        [InputParameter("ATR lookback bars", 2517, 5, 28, 1, 0)] public int AtrLookbackBars = 14;
        [InputParameter("ATR Q2 low threshold (ticks)", 2517, 0, 500, 1, 0)] public double AtrQ2LowThresholdTicks = 8;
        [InputParameter("ATR Q3 low threshold (ticks)", 2518, 0, 500, 1, 0)] public double AtrQ3LowThresholdTicks = 14;
        [InputParameter("ATR Q3 high threshold (ticks)", 2518, 0, 1000, 1, 0)] public double AtrQ3HighThresholdTicks = 40;
        [InputParameter("ATR Q2 scale factor", 2518, 1, 3, 0.05, 2)] public double AtrQ2ScaleFactor = 1.1;
        [InputParameter("ATR Q3 scale factor", 2519, 1, 3, 0.05, 2)] public double AtrQ3ScaleFactor = 1.25;
        [InputParameter("Dynamic stop adjustment", 2519)] public bool DynamicStopEnabled = false;
        [InputParameter("Dynamic stop max extra (ticks)", 2519, 0, 50, 1, 0)] public double DynamicStopMaxExtraTicks = 8;
        [InputParameter("Dynamic stop max reduction (ticks)", 2520, 0, 50, 1, 0)] public double DynamicStopMaxReductionTicks = 4;
        [InputParameter("Adverse selection penalty", 2520)] public bool AdverseSelectionPenaltyEnabled = false;
        [InputParameter("Adverse selection cost threshold", 2520, 0, 5, 0.05, 2)] public double AdverseSelectionCostThreshold = 0.3;
        [InputParameter("Adverse selection penalty", 2521, 0, 10, 0.1, 1)] public double AdverseSelectionPenalty = 1;
        [InputParameter("Metaorder direction filter", 2521)] public bool MetaorderDirectionFilterEnabled = false;
        [InputParameter("Metaorder aligned bonus", 2521, 0, 10, 0.1, 1)] public double MetaorderAlignedBonus = 0.5;
        [InputParameter("Metaorder opposing penalty", 2522, 0, 10, 0.1, 1)] public double MetaorderOpposingPenalty = 1;
        /// <summary>
        /// Spreads at or above this take the wide-spread penalty. The liquidity gate blocks only
        /// above its own limit, so with both at 4 a 4-tick spread passes the gate but is penalized.
        /// </summary>
        [InputParameter("Wide spread threshold (ticks)", 2522, 1, 100, 1, 0)] public double WideSpreadThreshold = 4;
        [InputParameter("Wide spread penalty", 2522, 0, 10, 0.1, 1)] public double WideSpreadPenalty = 1;
        /// <summary>
        /// Applied when MicroLeaningDirection is exactly the string "SELL". The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        [InputParameter("Micro leaning against penalty", 2523, 0, 10, 0.1, 1)] public double MicroLeaningOpposePenalty = 0.8;
        [InputParameter("L1/S1 near VAL bonus", 2523, 0, 10, 0.1, 1)] public double L1S1NearValBonus = 1;
        [InputParameter("L1/S1 value re-entry bonus", 2523, 0, 10, 0.1, 1)] public double L1S1ReentryBonus = 1;
        [InputParameter("L1/S1 re-entered failure bonus", 2524, 0, 10, 0.1, 1)] public double L1S1ReenteredFailureBonus = 0.8;
        [InputParameter("L1/S1 failed break bonus", 2524, 0, 10, 0.1, 1)] public double L1S1FailedBreakBonus = 1;
        [InputParameter("L1/S1 rejection bonus", 2524, 0, 10, 0.1, 1)] public double L1S1RejectionBonus = 0.8;
        [InputParameter("L1/S1 strong rejection bonus", 2525, 0, 10, 0.1, 1)] public double L1S1StrongRejectionBonus = 1;
        /// <summary>
        /// In L1 this applies only when TrendDay and TrendDayBearish are both set.
        /// </summary>
        [InputParameter("L1/S1 trend-day counter penalty", 2525, 0, 10, 0.1, 1)] public double L1S1TrendDayCounterPenalty = 1.5;
        [InputParameter("L1/S1 LVN pocket bonus", 2525, 0, 10, 0.1, 1)] public double L1S1LvnPocketBonus = 0.8;
        [InputParameter("L1/S1 near HVN penalty", 2526, 0, 10, 0.1, 1)] public double L1S1NearHvnPenalty = 0.6;
        [InputParameter("L1/S1 VA interior LVN penalty", 2526, 0, 10, 0.1, 1)] public double L1S1VaInteriorLvnPenalty = 0.6;
        [InputParameter("L1/S1 trend LVN fail penalty", 2526, 0, 10, 0.1, 1)] public double L1S1TrendLvnFailPenalty = 0.8;
        [InputParameter("L1/S1 degraded level penalty", 2527, 0, 10, 0.1, 1)] public double L1S1LedgerPenalty = 0.6;
        [InputParameter("L1/S1 PDH/PDL bonus", 2527, 0, 10, 0.1, 1)] public double L1S1PdhPdlBonus = 0.6;
        [InputParameter("L1/S1 session open bonus", 2527, 0, 10, 0.1, 1)] public double L1S1SessionOpenBonus = 0.6;
        [InputParameter("L1/S1 PDC bonus", 2528, 0, 10, 0.1, 1)] public double L1S1PdcBonus = 0.6;
        [InputParameter("Between pockets undecided penalty", 2528, 0, 10, 0.1, 1)] public double BetweenPocketsUndecidedPenalty = 0.8;
        [InputParameter("Delta divergence bonus", 2528, 0, 10, 0.1, 1)] public double DeltaDivergenceBonus = 0.8;
        [InputParameter("Failed VA breakout bonus", 2529, 0, 10, 0.1, 1)] public double FailedVaBreakoutBonus = 0.8;
        [InputParameter("Overlap zone bonus", 2529, 0, 10, 0.1, 1)] public double OverlapZoneBonus = 0.6;
        [InputParameter("Tail bonus", 2529, 0, 10, 0.1, 1)] public double TailBonus = 0.6;
        [InputParameter("Range accumulation bonus", 2530, 0, 10, 0.1, 1)] public double RangeAccumulationBonus = 0.6;
        [InputParameter("Delta exhaustion bonus", 2530, 0, 10, 0.1, 1)] public double DeltaExhaustionBonus = 0.8;
        [InputParameter("Bollinger band proximity bonus", 2530, 0, 10, 0.1, 1)] public double BBBandProximityBonus = 0.5;
        [InputParameter("Above slow VAH penalty (L1)", 2531, 0, 10, 0.1, 1)] public double AboveSlowVahL1Penalty = 0.8;
        [InputParameter("Upper Bollinger band penalty (L1)", 2531, 0, 10, 0.1, 1)] public double BBUpperL1Penalty = 0.6;
        [InputParameter("PDH test penalty (L1)", 2531, 0, 10, 0.1, 1)] public double PdhL1Penalty = 0.6;
        [InputParameter("Narrow VA penalty (L1/S1)", 2532, 0, 10, 0.1, 1)] public double NarrowVaL1S1Penalty = 0.6;
        [InputParameter("Short T1 distance penalty (L1/S1)", 2532, 0, 10, 0.1, 1)] public double ShortT1DistanceL1S1Penalty = 0.6;
        [InputParameter("Volume spike narrow body bonus", 2532, 0, 10, 0.1, 1)] public double VolumeSpikeNarrowBodyBonus = 0.6;
        [InputParameter("Lunch session penalty", 2533, 0, 10, 0.1, 1)] public double LunchSessionPenalty = 0.6;
        [InputParameter("Double test bonus", 2533, 0, 10, 0.1, 1)] public double DoubleTestBonus = 0.6;
        [InputParameter("Iceberg bonus", 2533, 0, 10, 0.1, 1)] public double IcebergBonus = 0.8;
        /// <summary>
        /// L1 adds this and StopRunL1S1CounterBonus on the same StopRunDetected flag, so with
        /// defaults a detected stop run adds 1.2 to DiscountScore. L2 adds it on Stop2RunDetected.
        /// </summary>
        [InputParameter("Stop run bonus", 2534, 0, 10, 0.1, 1)] public double StopRunBonus = 0.8;
        [InputParameter("Stop run counter bonus (L1/S1)", 2534, 0, 10, 0.1, 1)] public double StopRunL1S1CounterBonus = 0.4;
        [InputParameter("Adverse stop run penalty", 2534, 0, 10, 0.1, 1)] public double StopRunPenalty = 0.8;
        [InputParameter("Precise absorption bonus", 2535, 0, 10, 0.1, 1)] public double PreciseAbsorptionBonus = 0.8;
        [InputParameter("Order book imbalance bonus", 2535, 0, 10, 0.1, 1)] public double OrderBookImbalanceBonus = 0.6;
        [InputParameter("Precise delta divergence bonus", 2535, 0, 10, 0.1, 1)] public double PreciseDeltaDivBonus = 0.6;
        [InputParameter("Footprint absorption bonus", 2536, 0, 10, 0.1, 1)] public double FootprintAbsorptionBonus = 0.8;
        [InputParameter("Footprint delta divergence bonus", 2536, 0, 10, 0.1, 1)] public double FootprintDeltaDivBonus = 0.6;
        [InputParameter("Footprint finished auction bonus", 2536, 0, 10, 0.1, 1)] public double FootprintFinishedAuctionBonus = 0.6;
        [InputParameter("Footprint imbalance bonus", 2537, 0, 10, 0.1, 1)] public double FootprintImbalanceBonus = 0.6;
        [InputParameter("Footprint delta align bonus", 2537, 0, 10, 0.1, 1)] public double FootprintDeltaAlignBonus = 0.6;
        [InputParameter("Big trade direction bonus", 2537, 0, 10, 0.1, 1)] public double BigTradeDirectionBonus = 0.6;
        [InputParameter("Big trade level rejection bonus", 2538, 0, 10, 0.1, 1)] public double BigTradeLevelRejectionBonus = 0.8;
        [InputParameter("Big trade zone bonus (L1/S1)", 2538, 0, 10, 0.1, 1)] public double BigTradeZoneL1S1Bonus = 0.6;
        [InputParameter("Big trade zone bonus (L2/S2)", 2538, 0, 10, 0.1, 1)] public double BigTradeZoneL2S2Bonus = 0.6;
        [InputParameter("Big trade ladder bonus", 2539, 0, 10, 0.1, 1)] public double BigTradeLadderBonus = 0.6;
        [InputParameter("Intra-bar CVD divergence bonus", 2539, 0, 10, 0.1, 1)] public double IntraBarCvdDivBonus = 0.6;
        [InputParameter("Intra-bar CVD align bonus", 2539, 0, 10, 0.1, 1)] public double IntraBarCvdAlignBonus = 0.6;
        [InputParameter("Sub-bar momentum shift bonus", 2540, 0, 10, 0.1, 1)] public double SubBarMomentumShiftBonus = 0.6;
        [InputParameter("Sub-bar momentum sustain bonus", 2540, 0, 10, 0.1, 1)] public double SubBarMomentumSustainBonus = 0.6;
        [InputParameter("Round number bonus", 2540, 0, 10, 0.1, 1)] public double RoundNumberBonus = 0.4;
        [InputParameter("VWAP location bonus", 2541, 0, 10, 0.1, 1)] public double VwapLocationBonus = 0.5;
        [InputParameter("VWAP context bonus", 2541, 0, 10, 0.1, 1)] public double VwapContextBonus = 0.5;
        [InputParameter("Multi-session balance bonus (L1/S1)", 2541, 0, 10, 0.1, 1)] public double MultiSessionBalanceL1S1Bonus = 0.6;
        [InputParameter("Multi-session balance penalty (L2/S2)", 2542, 0, 10, 0.1, 1)] public double MultiSessionBalanceL2S2Penalty = 0.8;
        [InputParameter("Volume decline exhaustion bonus", 2542, 0, 10, 0.1, 1)] public double VolumeDeclineExhaustionBonus = 0.6;
        [InputParameter("L2/S2 acceptance bonus", 2542, 0, 10, 0.1, 1)] public double L2S2AcceptanceBonus = 1;
        [InputParameter("L2/S2 trend day bonus", 2543, 0, 10, 0.1, 1)] public double L2S2TrendDayBonus = 1;
        [InputParameter("L2/S2 15m state bonus", 2543, 0, 10, 0.1, 1)] public double L2S2Dev15mStateBonus = 0.6;
        [InputParameter("L2/S2 between pockets bonus", 2543, 0, 10, 0.1, 1)] public double L2S2BetweenPocketsBonus = 0.6;
        [InputParameter("L2/S2 pullback rejection bonus", 2544, 0, 10, 0.1, 1)] public double L2S2PullbackRejectionBonus = 1;
        /// <summary>
        /// Compared with the absolute TicksFromPoc, so the penalty applies 13 or more ticks away on
        /// either side with the default.
        /// </summary>
        [InputParameter("L2/S2 POC divergence threshold (ticks)", 2544, 0, 200, 1, 0)] public int L2S2PocDivergenceThreshold = 12;
        [InputParameter("L2/S2 POC divergence penalty", 2544, 0, 10, 0.1, 1)] public double L2S2PocDivergencePenalty = 0.8;
        [InputParameter("L2/S2 slow profile LVN bonus", 2545, 0, 10, 0.1, 1)] public double L2S2SlowProfileLvnBonus = 0.6;
        /// <summary>
        /// Multiplied by LvnBreakthroughWeight in L2. For example, a weight of 0.5 with the default
        /// 1 adds 0.5 to ValueShelfScore.
        /// </summary>
        [InputParameter("L2/S2 LVN breakthrough bonus", 2545, 0, 3, 0.1, 1)] public double L2S2LvnBreakthroughBonus = 1;
        [InputParameter("L2/S2 profile shape bonus", 2545, 0, 10, 0.1, 1)] public double L2S2VpShapeBonus = 0.6;
        [InputParameter("L2/S2 session open context bonus", 2546, 0, 10, 0.1, 1)] public double L2S2SessionOpenContextBonus = 0.6;
        [InputParameter("L2/S2 PDC context bonus", 2546, 0, 10, 0.1, 1)] public double L2S2PdcContextBonus = 0.6;
        [InputParameter("Range contraction penalty", 2546, 0, 10, 0.1, 1)] public double RangeContractionPenalty = 0.6;
        [InputParameter("Session CVD align bonus", 2547, 0, 10, 0.1, 1)] public double SessionCvdAlignBonus = 0.6;
        [InputParameter("Unfinished auction bonus", 2547, 0, 10, 0.1, 1)] public double UnfinishedAuctionBonus = 0.6;
        [InputParameter("Bollinger expanding bonus", 2547, 0, 10, 0.1, 1)] public double BBExpandingBonus = 0.5;
        [InputParameter("Higher high after lower highs bonus", 2548, 0, 10, 0.1, 1)] public double HigherHighAfterLowerHighsBonus = 0.6;
        [InputParameter("Compression breakout bonus", 2548, 0, 10, 0.1, 1)] public double CompressionBreakoutBonus = 0.8;
        [InputParameter("POC shift bonus", 2548, 0, 10, 0.1, 1)] public double PocShiftBonus = 0.6;
        [InputParameter("VA shift bonus", 2549, 0, 10, 0.1, 1)] public double VaShiftBonus = 0.6;
        [InputParameter("Initiative candle bonus", 2549, 0, 10, 0.1, 1)] public double InitiativeCandleBonus = 0.8;
        [InputParameter("Book sweep bonus", 2549, 0, 10, 0.1, 1)] public double BookSweepBonus = 0.6;
        [InputParameter("S1 transition-aligned penalty", 2550, 0, 10, 0.1, 1)] public double S1TransitionAlignedPenalty = 0.8;
        [InputParameter("S1 transition-wait penalty", 2550, 0, 10, 0.1, 1)] public double S1TransitionWaitPenalty = 0.5;
        // Feature snapshot inputs (BuildTradeFeatureSnapshot).
        [InputParameter("EIA news blocking", 2550)] public bool EnableEiaNewsBlocking = false;
        /// <summary>
        /// Each variant pairs a caption with its stored value. The values follow the .NET DayOfWeek
        /// numbering, where Sunday is 0, so the default 3 is Wednesday.
        /// </summary>
        [InputParameter("EIA block weekday", 2551, variants: new object[] { "Sunday", 0, "Monday", 1, "Tuesday", 2, "Wednesday", 3, "Thursday", 4, "Friday", 5, "Saturday", 6 })] public int EiaBlockDayOfWeek = 3;
        /// <summary>
        /// Fractional UTC hours: 14.25 is 14:15 and 15 is 15:00.
        /// </summary>
        [InputParameter("EIA block start hour (UTC)", 2551, 0, 24, 0.25, 2)] public double EiaBlockStartHourUtc = 14.25;
        [InputParameter("EIA block end hour (UTC)", 2551, 0, 24, 0.25, 2)] public double EiaBlockEndHourUtc = 15;
        [InputParameter("Lunch session filter", 2552)] public bool EnableLunchSessionFilter = false;
        [InputParameter("Lunch start hour (UTC)", 2552, 0, 24, 0.25, 2)] public double LunchSessionStartHourUtc = 15.5;
        [InputParameter("Lunch end hour (UTC)", 2552, 0, 24, 0.25, 2)] public double LunchSessionEndHourUtc = 17;
        [InputParameter("Chaos zone filter", 2553)] public bool EnableChaosZoneFilter = false;
        [InputParameter("Strong rejection wick ratio", 2553, 0, 1, 0.05, 2)] public double StrongRejectionWickRatio = 0.6;
        [InputParameter("Degraded level wick ratio", 2553, 0, 1, 0.05, 2)] public double LedgerWickRatioThreshold = 0.3;
        [InputParameter("Bollinger squeeze width (ticks)", 2554, 0, 500, 1, 0)] public double BollingerBandWidthThresholdTicks = 12;
        [InputParameter("Bollinger band proximity (ticks)", 2554, 0, 100, 1, 0)] public double BBBandProximityTicks = 4;
        [InputParameter("Compression breakout lookback bars", 2554, 3, 100, 1, 0)] public int CompressionBreakoutLookbackBars = 10;
        [InputParameter("Min VA width (ticks)", 2555, 0, 500, 1, 0)] public double MinVaWidthTicks = 8;
        [InputParameter("Min T1 distance (ticks)", 2555, 0, 200, 1, 0)] public double MinT1DistanceTicks = 6;
        [InputParameter("Volume spike average bars", 2555, 5, 200, 1, 0)] public int VolumeSpikeAvgBars = 20;
        [InputParameter("Volume spike multiplier", 2556, 1, 10, 0.1, 1)] public double VolumeSpikeMultiplier = 2;
        [InputParameter("Volume decline lookback bars", 2556, 2, 6, 1, 0)] public int VolumeDeclineLookbackBars = 3;
        [InputParameter("Initiative candle volume multiplier", 2556, 1, 10, 0.1, 1)] public double InitiativeCandleVolumeMultiplier = 1.8;
        [InputParameter("Initiative candle min body ratio", 2557, 0, 1, 0.05, 2)] public double InitiativeCandleMinBodyRatio = 0.6;
        [InputParameter("Book sweep max volume ratio", 2557, 0, 5, 0.05, 2)] public double BookSweepMaxVolumeRatio = 0.8;
        [InputParameter("Book sweep min body ratio", 2557, 0, 1, 0.05, 2)] public double BookSweepMinBodyRatio = 0.6;
        [InputParameter("Higher-high lookback bars", 2558, 2, 50, 1, 0)] public int HigherHighLookbackBars = 5;
        [InputParameter("PDH/PDL proximity (ticks)", 2558, 0, 100, 1, 0)] public double PdhPdlProximityTicks = 4;
        [InputParameter("PDC proximity (ticks)", 2558, 0, 100, 1, 0)] public double PdcProximityTicks = 4;
        [InputParameter("Session open proximity (ticks)", 2559, 0, 100, 1, 0)] public double SessionOpenProximityTicks = 4;
        [InputParameter("Round number proximity (ticks)", 2559, 0, 100, 1, 0)] public double RoundNumberProximityTicks = 2;
        [InputParameter("VWAP proximity (ticks)", 2559, 0, 100, 1, 0)] public double VwapProximityTicks = 4;
        [InputParameter("Profile shape POC position threshold", 2560, 0.5, 1, 0.05, 2)] public double VpShapeThreshold = 0.65;
        [InputParameter("Multi-session balance min sessions", 2560, 1, 20, 1, 0)] public int MultiSessionBalanceMinSessions = 3;
        [InputParameter("Multi-session balance overlap fraction", 2560, 0, 1, 0.05, 2)] public double MultiSessionBalanceOverlapPct = 0.6;
        [InputParameter("Naked POC lookback sessions", 2561, 2, 50, 1, 0)] public int NakedPocLookbackSessions = 5;
        [InputParameter("POC shift lookback sessions", 2561, 2, 20, 1, 0)] public int PocShiftLookbackSessions = 3;

        // Daily loss counter (per trade date), micro overrides of limit and slippage, and the L2/S2
        // cooldown anchors (-1: no earlier trigger).
        private DateTime _dailyLossDate;
        /// <summary>
        /// Loss in ticks accumulated for _dailyLossDate. It is compared against the effective limit
        /// in CheckPreGates.
        /// </summary>
        private double _dailyLossTicks;
        /// <summary>
        /// A positive _dynamicDailyLossLimit replaces DailyLossLimitTicks, and a positive
        /// _expectedSlippageTicks tightens the limit. The L2 anchor holds the absolute bar index of
        /// the last L2 trigger. The S2 anchor is not read in this part.
        /// </summary>
        private int _dynamicDailyLossLimit, _expectedSlippageTicks, _lastL2TriggerAbsIndex = -1, _lastS2TriggerAbsIndex = -1;

        #region EvaluateBestBacktestRule

        /// <summary>
        /// Returns one evaluation per snapshot. When a pre-gate fails, the result carries no rule.
        /// Otherwise it is the eligible outcome with the highest ConstraintsScore. If nothing is
        /// eligible it is the highest-scoring outcome overall, which the caller must read through
        /// its Triggered and Eligible flags.
        /// </summary>
        internal RuleEvaluation EvaluateBestBacktestRule(TradeFeatureSnapshot f)
        {
            // A non-null string is the block reason. It is copied into both GateMessage and
            // Summary, and none of the rule evaluators run.
            string gate = CheckPreGates(f);
            if (gate != null)
            {
                var r = new RuleEvaluation();
                r.Rule = RuleId.None;
                r.Context = f;
                r.GateBlocked = true;
                r.GateMessage = gate;
                r.Summary = gate;
                return r;
            }

            // Every evaluator runs on every ungated bar even though only one result is returned,
            // because confluence recording needs all of them. This also means the L2 cooldown
            // anchor can move while a different rule is the one returned.
            var outcomes = IvbEnabled
                ? new RuleEvaluation[] { EvaluateL1(f), EvaluateL2(f), EvaluateS1(f), EvaluateS2(f), EvaluateIvb(f, true), EvaluateIvb(f, false), EvaluateVpRetest(f) }
                : new RuleEvaluation[] { EvaluateL1(f), EvaluateL2(f), EvaluateS1(f), EvaluateS2(f) };
            if (ConfluenceScoreEnabled)
            {
                // The catch block is empty on purpose, so a failure in confluence recording cannot
                // prevent a rule from being chosen.
                try { RecordConfluence(outcomes, f.EntryTime); } catch { }
            }

            // OrderByDescending is a stable sort, so on equal scores the earlier array entry wins.
            // That gives the order L1, L2, S1, S2 and then the extra candidates.
            var best = outcomes.Where(r => r.Eligible).OrderByDescending(r => r.ConstraintsScore).FirstOrDefault();
            // The fallback only runs when no outcome is eligible. First() cannot throw because
            // both arrays are non-empty.
            if (best == null) best = outcomes.OrderByDescending(r => r.ConstraintsScore).First();

            return best;
        }

        #endregion

        #region CheckPreGates (session/liquidity/loss cap)

        /// <summary>Pre-screen session window + liquidity + daily-loss-limit gates; returns a block reason or null to proceed.</summary>
        private string CheckPreGates(TradeFeatureSnapshot f)
        {
            // Session gate
            if (SessionGateEnabled)
            {
                // Seconds are ignored. For example, 09:45:59 becomes 9.75.
                double barHour = f.EntryTime.Hour + f.EntryTime.Minute / 60.0;
                // The start hour is inclusive and the end hour exclusive, so with the defaults
                // 16:00 is already outside the window.
                if (barHour < SessionGateStartHour || barHour >= SessionGateEndHour)
                    return $"SESSION_GATE: {f.EntryTime:HH:mm} outside [{SessionGateStartHour:F1}-{SessionGateEndHour:F1})";
            }
            // Liquidity gate
            if (LiquidityGateEnabled)
            {
                // Spread is taken from the snapshot at entry. Equality with the limit still
                // passes.
                if (f.CurrentBidAskSpreadTicks > LiquidityMaxSpread)
                    return $"LIQUIDITY_GATE: spread={f.CurrentBidAskSpreadTicks}t > {LiquidityMaxSpread}";
            }
            // Daily loss limit in ticks, optionally replaced by a dynamic limit.
            if (DailyLossLimitEnabled)
            {
                // The counter resets on the first gated bar of a new date, so a previous day's
                // losses never block today. RecordDailyLoss uses the same reset rule.
                DateTime tradeDate = f.EntryTime.Date;
                if (tradeDate != _dailyLossDate)
                {
                    _dailyLossTicks = 0.0;
                    _dailyLossDate = tradeDate;
                }
                // A positive dynamic limit takes precedence, and zero or negative falls back to
                // the configured DailyLossLimitTicks.
                double effLimit = _dynamicDailyLossLimit > 0 ? _dynamicDailyLossLimit : DailyLossLimitTicks;
                // Subtract expected slippage from the limit, never below ModeTransitionDelta.
                if (_expectedSlippageTicks > 0) effLimit = Math.Max(ModeTransitionDelta, effLimit - _expectedSlippageTicks);
                // Reaching the limit exactly already blocks. For example, a limit of 40 with 6
                // ticks of expected slippage becomes 34, and an accumulated loss of 34.00 blocks
                // further entries that day.
                if (_dailyLossTicks >= effLimit)
                    return $"DAILY_LOSS_CAP: {_dailyLossTicks:F2}t >= {effLimit:F0}t (deltaZ-adjusted={_dynamicDailyLossLimit > 0})";
            }
            // Null means no gate fired and the caller goes on to evaluate the rules.
            return null;
        }

        /// <summary>Accumulate a loss into the daily loss counter, keyed by the trade date.</summary>
        internal void RecordDailyLoss(DateTime tradeDate, double lossTicks)
        {
            // While the limit is disabled nothing is recorded, so turning it on mid-day starts the
            // count from zero.
            if (!DailyLossLimitEnabled) return;
            // Uses the same date-rollover reset as CheckPreGates, so whichever of the two runs
            // first on a new date clears the previous day's total.
            if (tradeDate.Date != _dailyLossDate) { _dailyLossTicks = 0.0; _dailyLossDate = tradeDate.Date; }
            _dailyLossTicks += lossTicks;
        }

        #endregion

        /// <summary>
        /// Scores the L1 long setup. It fails early if the counter-context gate rejects the bar or
        /// the setup is flagged impossible. Otherwise it scores, runs the shared post-score steps,
        /// decides the trigger, and sets levels even when the trigger fails.
        /// </summary>
        internal RuleEvaluation EvaluateL1(TradeFeatureSnapshot f)
        {
            // NewResult binds the snapshot to an L1 result. The thresholds set next are the L1/S1
            // pair.
            var r = NewResult(RuleId.L1, f);
            r.EligibleThreshold = L1S1EligibleThreshold;
            r.TriggerThreshold = L1S1TriggerThreshold;

            // The gate can write to r through the ref parameter. On failure the result is neither
            // eligible nor triggered, and the gate's ConstraintsSummary becomes the detail text.
            if (!PassLongCounterContextGate(f, ref r))
                return FinalizeRuleResult(r, false, false, "L1 evaluated", r.ConstraintsSummary);
            // From here on FinalizeRuleResult always receives eligible = true, so eligibility for
            // best-rule selection depends only on the context gate, not on the score.
            r.Eligible = true;

            // Unified impossible setup blocker
            if (f.ImpossibleSetup)
            {
                // This return happens before any scoring, so the category scores stay as NewResult
                // left them, and the result is eligible but never triggers.
                r.Summary = "L1 wrong trigger";
                return FinalizeRuleResult(r, true, false, "L1 evaluated", r.ConstraintsSummary);
            }

            // Near-VAL and VAL-reentry bonuses.
            if (f.NearVal) r.TriggerScore += L1S1NearValBonus;
            // Only the ReenteredValue location earns this bonus. The low-side location check for
            // triggering comes later.
            if (f.ExpectedLocation == EntryLocation.ReenteredValue) r.TriggerScore += L1S1ReentryBonus;
            // ReenteredValueRecently and FailedAuctionBreak also appear as hard requirements in
            // the trigger condition, so missing either one blocks L1 regardless of score.
            if (f.ReenteredValueRecently) r.DiscountScore += L1S1ReenteredFailureBonus;

            if (f.FailedAuctionBreak) r.DiscountScore += L1S1FailedBreakBonus;
            if (f.UpperWickRejection || f.RejectedAuctionBreak) r.DiscountScore += L1S1RejectionBonus;
            if (f.StrongRejectionL1S1) r.DiscountScore += L1S1StrongRejectionBonus;

            // The amount added is the IcebergIntervalCvThreshold value itself, not a separate
            // bonus input. The 0.3 cut-off is fixed.
            if (f.EffectiveIcebergIntervalCv <= 0.3) r.DiscountScore += IcebergIntervalCvThreshold;
            // The fixed 0.8 and 0.6 weights here are not configurable inputs.
            if (f.BelowAvwap) r.ValueShelfScore += 0.8;
            if (f.CurrentPrice <= f.PocPrice) r.ValueShelfScore += 0.6;
            // Only a bearish trend day penalizes L1, because a plain TrendDay flag alone does
            // nothing here.
            if (f.TrendDay && f.TrendDayBearish) r.DistanceScore -= L1S1TrendDayCounterPenalty;

            // LVN checks: strong LVN pocket adds a bonus, plain LVN and nearby HVN are penalized.
            if (f.PriceInLvn == LvnType.StrongLvnPocket) r.ValueShelfScore += L1S1LvnPocketBonus;
            // At a plain LVN the penalty is a fixed 1.0, while a strong LVN pocket above earns the
            // configurable bonus instead.
            if (f.PriceInLvn == LvnType.AtLvn) r.DistanceScore -= 1.0;
            if (f.PriceNearHvn) r.DistanceScore -= L1S1NearHvnPenalty;

            // Price above POC by more than 4 ticks is penalized.
            if (f.CurrentPrice > f.PocPrice && f.TicksFromPoc > 4) r.DistanceScore -= 0.8;

            if (f.BuyingExhaustion) r.ValueShelfScore += 0.6;
            // Negative delta divergence is only penalized when buying exhaustion is absent, so
            // exhaustion cancels the penalty.
            if (f.NegativeDeltaDivergence && !f.BuyingExhaustion) r.DistanceScore -= 0.6;
            if (f.Dev15m == Dev15mState.ResistanceTest) r.StructureScore += 0.8;
            // The amount added is the IcebergIntervalCvThreshold value. This step and the next are
            // cumulative, so 4 or more stacked imbalances earn both additions.
            if (f.StackedImbalanceBelow >= 2) r.StructureScore += IcebergIntervalCvThreshold;
            if (f.StackedImbalanceBelow >= 4) r.StructureScore += 0.6;
            if (f.WithinVaInteriorLvn) r.DistanceScore -= L1S1VaInteriorLvnPenalty;
            if (f.TrendLvnFail) r.DistanceScore -= L1S1TrendLvnFailPenalty;
            if (f.BetweenPocketsUndecided) r.DistanceScore -= BetweenPocketsUndecidedPenalty;

            // L1-specific confluence bonuses and penalties
            if (f.DeltaDivergenceAtVah) r.DiscountScore += DeltaDivergenceBonus;
            if (f.FailedVaBreakoutReversal) r.DiscountScore += FailedVaBreakoutBonus;
            if (f.StackedImbalanceFromVal) r.TriggerScore += OverlapZoneBonus;
            if (f.TailProtectionOk) r.DiscountScore += TailBonus;
            if (f.RangeAccumulationDetected) r.ValueShelfScore += RangeAccumulationBonus;
            if (f.DeltaExhaustionAtVah) r.DiscountScore += DeltaExhaustionBonus;
            if (f.DegradedLevelByLedger) r.DistanceScore -= L1S1LedgerPenalty;
            if (f.BollingerBandProximityBonus) r.DiscountScore += BBBandProximityBonus;
            // Prior day high/low and session open context.
            if (f.PdhPdlTargetContext) r.TriggerScore += L1S1PdhPdlBonus;
            if (f.PdhPdlAnyContext) r.DiscountScore += L1S1PdhPdlBonus;
            if (f.AtSessionOpenContext) r.TriggerScore += L1S1SessionOpenBonus;
            // Prior day close bonus.
            if (f.PdcTargetContext) r.TriggerScore += L1S1PdcBonus;
            // Price above slow VAH.
            if (f.SlowVah > 0 && f.CurrentPrice > f.SlowVah) r.DistanceScore -= AboveSlowVahL1Penalty;
            // Price at the upper Bollinger band.
            if (f.AtBollingerUpperBand) r.DistanceScore -= BBUpperL1Penalty;
            // Price testing the prior day high.
            if (f.PdhTestRejectionContext) r.DistanceScore -= PdhL1Penalty;
            // Narrow IB day.
            if (f.NarrowIbDayL1S1) r.DistanceScore -= NarrowVaL1S1Penalty;
            // Short distance to T1.
            if (f.ShortT1DistanceWarning) r.DistanceScore -= ShortT1DistanceL1S1Penalty;
            // Volume spike + narrow body at extreme.
            if (f.VolumeSpikeNarrowBody) r.DiscountScore += VolumeSpikeNarrowBodyBonus;
            // Lunch session.
            if (f.LunchSessionContext) r.DistanceScore -= LunchSessionPenalty;
            // Double test of the level.
            if (f.DoubleTestConfirmation) r.DiscountScore += DoubleTestBonus;
            // Iceberg detection.
            if (f.IcebergDetected) r.DiscountScore += IcebergBonus;
            // Stop run at the low.
            if (f.StopRunDetected) r.DiscountScore += StopRunBonus;
            // This second addition uses the same flag as StopRunBonus above. With defaults a stop
            // run contributes 0.8 + 0.4 = 1.2.
            if (f.StopRunDetected) r.DiscountScore += StopRunL1S1CounterBonus;
            // Absorption at support.
            if (f.PreciseAbsorption) r.DiscountScore += PreciseAbsorptionBonus;
            // Order book imbalance aligned with the long side.
            if (f.OrderBookImbalanceAligned) r.DiscountScore += OrderBookImbalanceBonus;
            // Precise delta divergence at demand.
            if (f.PreciseDeltaDivergenceAtDemand) r.DiscountScore += PreciseDeltaDivBonus;
            // Footprint absorption at support.
            if (f.L1_FootprintAbsorption) r.DiscountScore += FootprintAbsorptionBonus;
            // Footprint delta divergence at support.
            if (f.L1_FootprintDeltaDivergence) r.DiscountScore += FootprintDeltaDivBonus;
            // Footprint finished auction.
            if (f.L1_FootprintFinishedAuction) r.ValueShelfScore += FootprintFinishedAuctionBonus;
            // Adverse stop run.
            if (f.AdverseStopRunDetected) r.DistanceScore -= StopRunPenalty;
            // Big trade direction bullish.
            if (f.BigTradeDirectionBullish) r.DiscountScore += BigTradeDirectionBonus;
            // Intra-bar delta divergence bullish.
            if (f.IntraBarDeltaDivBullish) r.DiscountScore += IntraBarCvdDivBonus;
            // Sub-bar momentum shift bullish.
            if (f.SubBarMomentumShiftBullish) r.DiscountScore += SubBarMomentumShiftBonus;
            // Round number bonus.
            if (f.AtRoundNumber) r.TriggerScore += RoundNumberBonus;
            // VWAP location.
            if (f.PriorDayVwapContext) r.TriggerScore += VwapLocationBonus;
            // Multi-session balance.
            if (f.MultiSessionBalance) r.ValueShelfScore += MultiSessionBalanceL1S1Bonus;
            // Volume decline exhaustion.
            if (f.VolumeDeclineExhaustion) r.DiscountScore += VolumeDeclineExhaustionBonus;
            // Big trade rejection at the level.
            if (f.BigTradeRejection) r.DiscountScore += BigTradeLevelRejectionBonus;
            // Big trade zone at the low.
            if (f.BigTradeZoneAtLow) r.DiscountScore += BigTradeZoneL1S1Bonus;
            // Micro-structure leaning against the long side.
            if (f.MicroLeaningDirection == "SELL") r.DistanceScore -= MicroLeaningOpposePenalty;
            // Wide-spread penalty.
            if (f.CurrentBidAskSpreadTicks >= WideSpreadThreshold) r.DistanceScore -= WideSpreadPenalty;
            // Both adjustments run after every flag-based score. The +1 argument marks the long
            // direction.
            ApplyAdverseSelectionPenalty(r, f);
            ApplyMetaorderDirectionFilter(r, f, +1);

            // Regime-strategy filter: crisis blocks the trigger, stress adds a penalty.
            bool regimeBlocked = false;
            // The crisis and stress checks are exclusive: when DDS is above 0.5 but the crisis
            // block is off, the stress penalty can still apply through the else branch.
            if (RegimeStrategyFilterEnabled)
            {
                if (f.DDS > 0.5 && RegimeCrisisCounterBlock)
                    regimeBlocked = true;
                else if (f.Stress > 0.5)
                    r.DistanceScore -= RegimeStressCounterPenalty;
            }

            // Composite score: sum of category scores.
            r.ConstraintsScore = r.TriggerScore + r.DiscountScore + r.ValueShelfScore + r.StructureScore + r.DistanceScore;
            // These steps run after the category sum, so they see the final category scores. They
            // take the direction sign and, for the veto step, the L1/S1 and S1 switch inputs.
            ApplySubtypeThresholdProfile(r, f, +1);
            ApplyProfitabilityVetoProfile(r, f,
                L1S1Disabled,
                L1S1LvnMicroOverride,
                L1S1LvnBiasThreshold,
                L1S1LvnMinGrade,
                L1S1MinAbsorptionGrade,
                L1S1PocketEdgeOverride,
                S1Disabled);
            ApplyMicrostructureDecision(r, f, +1, MicroConfirmedSizeThreshold, MicroConfirmedSizeMultiplier, MinAlignedBookScore);
            // Category-diversity requirement.
            int l1PositiveCategories = (r.TriggerScore > 0 ? 1 : 0) + (r.DiscountScore > 0 ? 1 : 0)
                                     + (r.ValueShelfScore > 0 ? 1 : 0) + (r.StructureScore > 0 ? 1 : 0);
            // For example, TriggerScore 1.0, DiscountScore 1.6, ValueShelfScore 0 and
            // StructureScore 0 give 2 positive categories, which passes the default minimum of 2.
            bool categoryDiversityOk = l1PositiveCategories >= MinPositiveCategoriesForTrigger;
            // Conviction gate (discount cluster for L1).
            bool convictionOk = !ConvictionGateEnabled || ConvictionMinFailureScoreL1S1 <= 0
                || r.DiscountScore >= ConvictionMinFailureScoreL1S1;
            // Stored even when the conviction gate is off, in which case it is always true.
            r.Convicted = convictionOk;
            // Every condition must hold. Besides the subtype trigger check and the regime block,
            // L1 needs a recent value re-entry, a failed auction break and a low-side expected
            // location. The score alone is never enough.
            bool triggerOk = !regimeBlocked && AllowsSubtypeTrigger(r) && categoryDiversityOk && convictionOk && f.ReenteredValueRecently && f.FailedAuctionBreak && !f.ImpossibleSetup && IsLowSideLocation(f.ExpectedLocation);

            // Meta-labeler AND-gate, only when enabled and the trigger passed.
            if (triggerOk && L1MetaGateEnabled)
            {
                // The model is consulted only for a trigger that has already passed, so a failing
                // setup never pays for feature building or scoring.
                try
                {
                    double[] feats = BuildMetaFeatureVectorLong(f, r.SubtypeLabel);
                    double p = LogisticEnsemble.ScoreWithModel(MetaModelKind.Long, feats);
                    // The probability is written back into the snapshot. Rules evaluated later on
                    // the same snapshot will see it.
                    f.MetaLabelerProbability = p;
                    if (p < L1MetaThreshold)
                    {
                        triggerOk = false;
                        r.Summary = $"meta_p={p:F3}<{L1MetaThreshold:F2}";
                    }
                }
                catch (Exception ex)
                {
                    // A scoring error cancels the trigger rather than letting it through, and the
                    // exception message becomes the summary.
                    triggerOk = false;
                    r.Summary = "L1_META_ERR:" + ex.Message;
                }
            }

            // Level steps run whether or not the trigger passed, so a non-triggered result still
            // carries entry, stop and targets. Their order matters: the base levels, then the ATR
            // override, then the stop cap.
            ApplyDefaultLongLevels(f, r, StopDistanceTicks, true, true);
            ApplyAtrScaledOverride(f, r, +1);
            ApplyMaxStopCap(f, r, +1);
            // The naked POC replaces T2 only when it lies beyond both T1 and the reference price.
            // The T1 floor and T2 cap applied next can still move it.
            if (NakedPocTargetEnabled && f.HasHighestNakedPoc && f.HighestNakedPoc > r.TargetPrice1 && f.HighestNakedPoc > f.ReferencePrice)
                r.TargetPrice2 = f.HighestNakedPoc;
            // Runs after every target replacement, so the final T1 is at least MinT1FloorTicks
            // away and T2 at most MaxT2DistanceTicks away.
            EnforceLongT1FloorT2Cap(r, f, MinT1FloorTicks, MaxT2DistanceTicks);
            // The dynamic stop runs last, so its extra or reduction applies to the already capped
            // stop.
            ApplyDynamicStopAdjustment(r, f, +1);

            // A crisis block keeps the result eligible and scored but untriggered. The tag makes
            // the reason visible in the summary.
            string subtypeTag = regimeBlocked ? "L1 REGIME_BLOCKED (CRISIS)" : "L1 scored";
            return FinalizeRuleResult(r, true, triggerOk, "L1 evaluated", subtypeTag);
        }

        /// <summary>Evaluate the L2 long rule.</summary>
        internal RuleEvaluation EvaluateL2(TradeFeatureSnapshot f)
        {
            // L2 follows the same shape as L1 but uses the trend-context gate, a different score
            // table, a Hurst adjustment, a bar cooldown, optional swing targets and a minimum T2
            // distance.
            var r = NewResult(RuleId.L2, f);
            r.EligibleThreshold = L2S2EligibleThreshold;
            r.TriggerThreshold = L2S2TriggerThreshold;

            if (L2Disabled)
            {
                // Math.Max only ever raises the threshold, so a configured value above 92 is kept.
                r.TriggerThreshold = Math.Max(r.TriggerThreshold, 92);
                r.ThresholdProfile = AppendThresholdProfileToken(r.ThresholdProfile, "L2 disabled");
                r.Summary = "L2 disabled";
                return FinalizeRuleResult(r, false, false, "L2 evaluated", "subtype disabled");
            }

            // On failure the result is not eligible, and the gate's ConstraintsSummary is the
            // detail.
            if (!PassLongTrendContextGate(f, ref r))
                return FinalizeRuleResult(r, false, false, "L2 evaluated", r.ConstraintsSummary);

            r.Eligible = true;

            // This line and the next are exclusive: a confirmed rejection earns the acceptance
            // bonus, and an unconfirmed bar above AVWAP earns a fixed 1.0 instead.
            if (f.RejectionConfirmedByNextBar) r.ValueShelfScore += L2S2AcceptanceBonus;
            if (f.PriceAboveAvwap && !f.RejectionConfirmedByNextBar) r.ValueShelfScore += 1.0;
            if (f.TrendDay) r.StructureScore += L2S2TrendDayBonus;
            // Unified 15m development state.
            if (f.Dev15m == Dev15mState.ResistanceTest || f.Dev15m == Dev15mState.Balance || f.Dev15m == Dev15mState.Continuation)
                r.StructureScore += L2S2Dev15mStateBonus;
            // A fixed 1.0 for three or more stacked imbalances below, where L1 uses other cut-offs
            // and amounts.
            if (f.StackedImbalanceBelow >= 3) r.StructureScore += 1.0;
            // Iceberg interval bonus.
            if (f.IcebergIntervalCV >= IcebergIntervalCvThreshold) r.StructureScore += 0.8;

            if (f.CurrentPrice > f.PocPrice) r.TriggerScore += 1.0;
            if (f.BuyingExhaustion) r.TriggerScore += 0.8;
            if (f.StrongRejectionL1S1) r.DiscountScore += 0.8;
            if (f.PriceInLvn == LvnType.AtLvn) r.ValueShelfScore += L2S2BetweenPocketsBonus;
            // The penalty amount is the IcebergIntervalCvThreshold value itself.
            if (f.PriceNearHvn) r.DistanceScore -= IcebergIntervalCvThreshold;
            // A fixed 3.0 penalty for any bearish trend day, larger than the configurable
            // penalties around it.
            if (f.TrendDayBearish) r.DistanceScore -= 3.0;

            // Clean pullback rejection confirmed by the next bar.
            if (f.CleanPullbackRejection && f.RejectionConfirmedByNextBar) r.ValueShelfScore += L2S2PullbackRejectionBonus;
            if (f.BetweenPocketsUndecided) r.DistanceScore -= BetweenPocketsUndecidedPenalty;
            // Distance from POC in either direction counts. With the default 12, a bar 13 ticks
            // away takes the penalty.
            if (Math.Abs(f.TicksFromPoc) > L2S2PocDivergenceThreshold) r.DistanceScore -= L2S2PocDivergencePenalty;
            if (f.SlowProfileLvn && f.RejectionConfirmedByNextBar) r.ValueShelfScore += L2S2SlowProfileLvnBonus;
            // LVN breakthrough, weighted by its strength.
            if (f.LvnBreakthroughWeight > 0 && f.LvnBreakthroughLevels >= 1)
                r.ValueShelfScore += L2S2LvnBreakthroughBonus * f.LvnBreakthroughWeight;
            // L2 penalizes range accumulation by RangeContractionPenalty, while L1 rewards the
            // same flag.
            if (f.RangeAccumulationDetected) r.DistanceScore -= RangeContractionPenalty;
            if (f.SessionCvdAligned) r.StructureScore += SessionCvdAlignBonus;
            if (f.UnfinishedAuction) r.ValueShelfScore += UnfinishedAuctionBonus;
            if (f.BollingerBandExpanding) r.StructureScore += BBExpandingBonus;
            if (f.VpShapeAligned) r.ValueShelfScore += L2S2VpShapeBonus;
            if (f.SessionOpenTrendContext) r.StructureScore += L2S2SessionOpenContextBonus;
            if (f.PdcTrendContext) r.StructureScore += L2S2PdcContextBonus;
            if (f.HigherHighAfterLowerHighs) r.ValueShelfScore += HigherHighAfterLowerHighsBonus;
            if (f.CompressionBreakout) r.StructureScore += CompressionBreakoutBonus;
            if (f.FootprintImbalanceBullish) r.ValueShelfScore += FootprintImbalanceBonus;
            if (f.Stop2RunDetected) r.StructureScore += StopRunBonus;
            if (f.OrderBookImbalanceAligned) r.StructureScore += OrderBookImbalanceBonus;
            // Requires positive footprint delta and the L1 footprint divergence flag together.
            if (f.FootprintDelta > 0 && f.L1_FootprintDeltaDivergence) r.StructureScore += FootprintDeltaAlignBonus;
            if (f.AdverseStopRunDetected) r.DistanceScore -= StopRunPenalty;
            // Big trade direction bullish.
            if (f.BigTradeDirectionContinuationBullish) r.StructureScore += BigTradeDirectionBonus;
            // Intra-bar CVD aligned with candle direction.
            if (f.IntraBarCvdAlignBullish) r.StructureScore += IntraBarCvdAlignBonus;
            // Sub-bar momentum sustained into support.
            if (f.SubBarMomentumSustainBullish) r.StructureScore += SubBarMomentumSustainBonus;
            // POC shift up.
            if (f.PocShiftUp) r.ValueShelfScore += PocShiftBonus;
            // VA shift expanding.
            if (f.VaShiftExpanding) r.StructureScore += VaShiftBonus;
            // Big trade ladder bullish.
            if (f.BigTradeLadderBullish) r.StructureScore += BigTradeLadderBonus;
            // VWAP context bullish.
            if (f.VwapContextBullish) r.StructureScore += VwapContextBonus;
            // Multi-session balance penalty.
            if (f.MultiSessionBalance) r.DistanceScore -= MultiSessionBalanceL2S2Penalty;
            // Initiative candle.
            if (f.InitiativeCandleDetected) r.StructureScore += InitiativeCandleBonus;
            // Book sweep bullish.
            if (f.BookSweepBullish) r.ValueShelfScore += BookSweepBonus;
            // Big trade zone at the high.
            if (f.BigTradeZoneAtHigh) r.StructureScore += BigTradeZoneL2S2Bonus;
            // Micro-structure leaning against the long side.
            if (f.MicroLeaningDirection == "SELL") r.DistanceScore -= MicroLeaningOpposePenalty;
            // Wide-spread penalty.
            if (f.CurrentBidAskSpreadTicks >= WideSpreadThreshold) r.DistanceScore -= WideSpreadPenalty;
            // Same adverse-selection and metaorder adjustments as L1, with the long direction
            // sign.
            ApplyAdverseSelectionPenalty(r, f);
            ApplyMetaorderDirectionFilter(r, f, +1);

            // Hurst: low values are penalized, high values add structure.
            if (_barHurstH < 0.45) r.DistanceScore -= 2.0;
            else if (_barHurstH > 0.65) r.StructureScore += 1.0;

            // Composite score: sum of category scores.
            r.ConstraintsScore = r.TriggerScore + r.DiscountScore + r.ValueShelfScore + r.StructureScore + r.DistanceScore;
            // Same post-score steps as L1, including the L1/S1 and S1 switches passed to the veto
            // step.
            ApplySubtypeThresholdProfile(r, f, +1);
            ApplyProfitabilityVetoProfile(r, f,
                L1S1Disabled,
                L1S1LvnMicroOverride,
                L1S1LvnBiasThreshold,
                L1S1LvnMinGrade,
                L1S1MinAbsorptionGrade,
                L1S1PocketEdgeOverride,
                S1Disabled);
            ApplyMicrostructureDecision(r, f, +1, MicroConfirmedSizeThreshold, MicroConfirmedSizeMultiplier, MinAlignedBookScore);
            // Conviction gate (value shelf cluster for L2/S2).
            bool convictionOk = !ConvictionGateEnabled || ConvictionMinStructureScoreL2S2 <= 0
                || r.ValueShelfScore >= ConvictionMinStructureScoreL2S2;
            // Reflects only the ValueShelfScore check against ConvictionMinStructureScoreL2S2.
            r.Convicted = convictionOk;
            // L2/S2 cooldown: suppress back-to-back triggers within L2S2MinBarsBetweenTrades.
            bool cooldownOk = !(L2S2MinBarsBetweenTrades > 0 && _lastL2TriggerAbsIndex >= 0
                && (f.AbsoluteBarIndex - _lastL2TriggerAbsIndex) < L2S2MinBarsBetweenTrades);
            // The three sub-results are stored separately so a non-triggered L2 shows which
            // condition failed.
            bool triggerGateOk = AllowsSubtypeTrigger(r);
            r.TriggerGatePassed = triggerGateOk;
            r.ConvictionPassed = convictionOk;
            r.CooldownOk = cooldownOk;
            // Holds the previous trigger's bar index (-1 if none), because it is copied before the
            // anchor below is updated.
            r.AbsoluteBarIndex = _lastL2TriggerAbsIndex;
            bool triggerOk = triggerGateOk && convictionOk && cooldownOk;
            // The anchor moves only on a trigger. Calling EvaluateL2 twice for the same bar makes
            // the second call fail the cooldown, since the difference is 0.
            if (triggerOk)
                _lastL2TriggerAbsIndex = f.AbsoluteBarIndex;

            // Swing levels replace the default long levels when UseSwingTargetsForL2S2 is on. Both
            // builders take the same base stop distance.
            if (UseSwingTargetsForL2S2) ApplySwingLongLevels(f, r, StopDistanceTicks);
            else ApplyDefaultLongLevels(f, r, StopDistanceTicks, true, true);
            ApplyAtrScaledOverride(f, r, +1);
            ApplyMaxStopCap(f, r, +1);
            // Unlike L1, the naked POC only has to lie above the current T2 here.
            if (NakedPocTargetEnabled && f.HasHighestNakedPoc && f.HighestNakedPoc > r.TargetPrice2)
                r.TargetPrice2 = f.HighestNakedPoc;
            // Iceberg pocket as a further target.
            if (f.IcebergPocketPrice > 0 && f.IcebergPocketPrice > r.TargetPrice2 && f.IcebergPocketPrice > r.TargetPrice1)
                r.TargetPrice2 = f.IcebergPocketPrice;
            // A zero L2 cap falls back to the global MaxT2DistanceTicks.
            int maxT2Ticks = L2S2MaxT2DistanceTicks > 0 ? L2S2MaxT2DistanceTicks : MaxT2DistanceTicks;
            // The floor and cap run before the minimum-T2 step, so that step can still push T2
            // beyond the cap.
            EnforceLongT1FloorT2Cap(r, f, L2S2MinT1FloorTicks, maxT2Ticks);
            // Enforce the minimum T2 distance for L2/S2.
            if (L2S2MinT2DistanceTicks > 0)
            {
                // A zero or negative tick size falls back to 0.01, which keeps the minimum
                // distance from collapsing to zero.
                double tickSz = f.TickSize > 0 ? f.TickSize : 0.01;
                // For example, entry 100.00, tick 0.25 and the default 8 ticks give a minimum T2
                // of 102.00.
                double minT2 = r.EntryPrice + L2S2MinT2DistanceTicks * tickSz;
                // Only ever raises T2. A target already farther away is kept.
                if (r.TargetPrice2 < minT2) r.TargetPrice2 = minT2;
            }
            // Runs last, so it adjusts the stop that the ATR override and stop cap already
            // produced.
            ApplyDynamicStopAdjustment(r, f, +1);

            // Eligible is always true at this point. Triggered is the combined gate, conviction
            // and cooldown result.
            return FinalizeRuleResult(r, true, triggerOk, "L2 evaluated", "L2 scored");
        }
    }
}
