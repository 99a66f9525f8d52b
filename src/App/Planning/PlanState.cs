/*
 * Holds tuning and display settings in PlanState and groups per-bar results in PlanRecord,
 * Segment, RouteInfo, Route and Document, all of them value types. Document carries a Segment, a
 * RouteInfo, a Route and other records inline, so one Document holds a full set of results by
 * value. Most fields get one or more property aliases that forward get and set to the field, so
 * every name for a field reads and writes the same storage. None of these types runs logic or
 * needs calls in any order; they only hold what other stages compute.
 */
namespace App.Planning
{
    using Model;

    /// <summary>
    /// PlanState is a mutable struct, so each assignment or by-value argument copies every field. A
    /// change made to a copy never reaches the original, so pass it by ref wherever the callee must
    /// write back. With over a hundred doubles, each copy is also large.
    /// </summary>
    internal struct PlanState
    {
        // In a default PlanState every number is zero, every flag is false, every string is null
        // rather than empty and every enum starts at its value 0.
        public string Preset;
        /// <summary>
        /// MinBiasDelta through AbsorptionOppPct have the short aliases gwh, a, B, b, C, c and D
        /// below. C# tells B from b and C from c by case, so B sets MinAbsDeltaStrong while b sets
        /// MinBasisRatio.
        /// </summary>
        public double MinBiasDelta;
        public double MinAbsDeltaWeak;
        public double MinAbsDeltaStrong;
        public double MinBasisRatio;
        public double MinBodyPercent;
        public double WickReversalPercent;
        public double AbsorptionOppPct;
        /// <summary>
        /// DecayFactor, OppositeDampFactor and FailureFlip have no alias below, so code that uses
        /// them must name these fields directly.
        /// </summary>
        public double DecayFactor;
        public double OppositeDampFactor;
        /// <summary>
        /// ActiveScore and StrongScore each sit beside Top, Middle and Bottom variants that are
        /// separate fields. Nothing in the struct derives the variants from the base value, so in a
        /// default PlanState all eight are 0.
        /// </summary>
        public double ActiveScore;
        public double ActiveScoreTop;
        public double ActiveScoreMiddle;
        public double ActiveScoreBottom;
        public double StrongScore;
        public double StrongScoreTop;
        public double StrongScoreMiddle;
        public double StrongScoreBottom;
        public double FailureFlip;
        /// <summary>
        /// Of the four cooldowns, Top, Middle and Bottom have aliases (gwj, gwk, gwl), while
        /// CooldownStrong has none. SignalLine is also gwi.
        /// </summary>
        public int SignalLine;
        public int CooldownTop;
        public int CooldownMiddle;
        public int CooldownBottom;
        public int CooldownStrong;
        /// <summary>
        /// WeakDisplay is also read and written as gwn and WeakDisplayModeResolved, so setting
        /// either of those replaces this value.
        /// </summary>
        public SignalPhase WeakDisplay;
        public bool ShowWeakLabels;
        public bool ShowWeakSummaryPanel;
        public bool ShowStrongSummaryPanel;
        public bool StrongAlerts;
        /// <summary>
        /// StrongFailureAutoPolicySummary, aliased as gws, and StrongFailureAutoPolicyReason
        /// further down are separate strings; neither is derived from the other here.
        /// </summary>
        public string StrongFailureAutoPolicySummary;
        /// <summary>
        /// StrongFailureConflictPolicy is an enum and StrongFailureConflictPolicyName a string.
        /// They are stored apart, and nothing in this struct keeps the name in step with the enum.
        /// StrongFailureConflictPolicyResolved reads and writes the enum.
        /// </summary>
        public FailureClass StrongFailureConflictPolicy;
        public string StrongFailureConflictPolicyName;
        /// <summary>
        /// The collision flag is gwv, and the four collision settings after it map to J, gww, gwx
        /// and gwy in declaration order.
        /// </summary>
        public bool StrongFailureLabelCollisionAvoidanceEnabled;
        public double StrongFailureLabelCollisionStepFactor;
        public int StrongFailureLabelCollisionMinStepTicks;
        public int StrongFailureLabelCollisionMaxSteps;
        public int StrongFailureLabelCollisionPaddingPixels;
        public string ConflictsCsvPath;
        /// <summary>
        /// MaxSnapshotHistory and RecentSnapshotMemoryLookbackBars are ints aliased as gxa and gxb.
        /// Both start at 0, and the struct puts no bound on either.
        /// </summary>
        public int MaxSnapshotHistory;
        public int RecentSnapshotMemoryLookbackBars;
        /// <summary>
        /// RecentSnapshotMemoryDecay is j and RecentSnapshotTransitionThreshold is K.
        /// RecentSnapshotExhaustionThreshold has no alias.
        /// </summary>
        public double RecentSnapshotMemoryDecay;
        public double RecentSnapshotTransitionThreshold;
        public double RecentSnapshotExhaustionThreshold;
        /// <summary>
        /// The five switches starting here map in order to gxc, gxd, gxe, gxf and gxg, and the two
        /// promotion factors after them map to L and l.
        /// </summary>
        public bool EnableRecentSnapshotTransitionState;
        public bool EnableTransitionSignalGating;
        public bool EnableTransitionStrengthPromotion;
        public bool SuppressCounterSpikeSignals;
        public bool CapPendingTransitionStrong;
        public double ConfirmedTransitionPromotionFactor;
        public double ConfirmedContinuationPromotionFactor;
        /// <summary>
        /// The enable flag (gxh) is stored apart from the weights, so a factor can be set while the
        /// flag is false and is simply kept. RecentMinScoreFactor and RecentMaxScoreFactor (p and
        /// Q) are independent fields, and nothing here compares them.
        /// </summary>
        public bool EnableRecentMemoryScoreModulation;
        public double RecentScoreModulationWeight;
        public double RecentAgreementBoostFactor;
        public double RecentDisagreementPenaltyFactor;
        public double RecentHysteresisContinuationBonus;
        public double RecentHysteresisFlipPenalty;
        public double RecentDecayPenaltyFactor;
        public double RecentNeutralConfidenceThreshold;
        public double RecentMinScoreFactor;
        public double RecentMaxScoreFactor;
        /// <summary>
        /// The flag is gxj, and the seven mode factors map in declaration order to q, R, r, S, s, T
        /// and t. ModeMinScoreFactor and ModeMaxScoreFactor are independent of each other, like the
        /// recent pair.
        /// </summary>
        public bool EnableModeConditionedBlend;
        public double ModeBlendWeight;
        public double ModeLeakFactor;
        public double ModeAgreementFactor;
        public double ModeStrengthFactor;
        public double ModeClarityFactor;
        public double ModeMinScoreFactor;
        public double ModeMaxScoreFactor;
        public double StrongFailureAutoClarityThreshold;
        public string StrongFailureAutoPolicyReason;
        /// <summary>
        /// OneMinuteSuppressionActive (gxl) and OneMinuteSuppressionReason (gxm) are stored apart,
        /// so the reason stays set after the flag is cleared unless a caller resets it too.
        /// </summary>
        public bool OneMinuteSuppressionActive;
        public string OneMinuteSuppressionReason;
        /// <summary>
        /// Each mode here is paired with a name string that the struct does not keep in step with
        /// it. The aliases gxn, gxo, gxp and gxq cover all four fields, and LiveBarMode is one more
        /// name for LiveBarHandlingMode.
        /// </summary>
        public IndicatorSurfaceMode BehaviorPolicyMode;
        public string BehaviorPolicyName;
        public LiveBarHandlingMode LiveBarHandlingMode;
        public string LiveBarHandlingName;
        /// <summary>
        /// The preview switches map to gxr, gxs, gxt, gxv and gxw. PreviewOpacityPercent (gxu) is a
        /// plain int that is stored with no range check.
        /// </summary>
        public bool ShowLivePreviewOnChart;
        public bool ShowLivePreviewInPanel;
        public bool PreviewArrowsOnly;
        public int PreviewOpacityPercent;
        public bool HoldPreviewOnOperationalStorm;
        public bool MutePreviewAlertsOnOperationalStorm;
        /// <summary>
        /// Among the Mtf settings only MtfFavorHigherTimeframeConsensus has aliases, gxx and
        /// HigherTimeframeConsensusEnabled. The lag, rewind and storm values are reached by field
        /// name alone.
        /// </summary>
        public double MtfFreshnessPenaltyPerLagBar;
        public double MtfMaxLagBars;
        public bool MtfFavorHigherTimeframeConsensus;
        public double MtfHigherTimeframeConsensusFloor;
        /// <summary>
        /// The 1m, 5m and 15m rewind counts are separate ints. MtfTailRewindBars3m sits with the
        /// plain fields at the end of the struct, and MtfTailRewindMaxBars is not applied to any of
        /// them here.
        /// </summary>
        public int MtfTailRewindBars1m;
        public int MtfTailRewindBars5m;
        public int MtfTailRewindBars15m;
        public double MtfWideTailRewindMultiplier;
        public int MtfTailRewindMaxBars;
        public double MtfStormDampingStrength;
        public int MtfStormRecentThreshold;
        public int MtfStormPerFrameThreshold;
        /// <summary>
        /// EnableCompositeLvn answers to gye and UseCompositeLvn. CompositeDays, FastCompositeDays
        /// and SlowCompositeDays answer to gyf, gyg and gyh, and FastCompositeDays is also
        /// CompositeFastLookbackDays.
        /// </summary>
        public bool EnableCompositeLvn;
        public int CompositeDays;
        public int FastCompositeDays;
        public int SlowCompositeDays;
        /// <summary>
        /// The field has the same name as its enum type, which C# allows.
        /// CompositeSessionMode.Member resolves to the enum's member, so enum values stay reachable
        /// inside the struct. gyi reads and writes the field.
        /// </summary>
        public CompositeSessionMode CompositeSessionMode;
        public int CompositeRTHHours;
        /// <summary>
        /// LvnPriceBandTicks is read and written as k and PriceBinTicks. LvnBinSizeTicks, among the
        /// plain fields at the end, is a separate int.
        /// </summary>
        public int LvnPriceBandTicks;
        public int LvnLocalWindowTicks;
        public int LvnPocketMergeTicks;
        /// <summary>
        /// The percentile and valley settings alias as X, x and Y. X and x differ only by case and
        /// map to the volume and TPO maxima respectively.
        /// </summary>
        public double LvnVolumePercentileMax;
        public double LvnTpoPercentileMax;
        public double LvnMinValleyDepth;
        public int LvnMinPersistenceDays;
        public bool LvnRequireRealVolumeAnalysis;
        public bool LvnSinglePrintBoostEnabled;
        public double LvnSinglePrintBoost;
        /// <summary>
        /// LvnBayesianPriorAlpha and LvnBayesianPriorBeta, aliased gym and gyn, start at 0 in a
        /// default PlanState. The enable flag just before them has no alias.
        /// </summary>
        public bool LvnBayesianPersistenceEnabled;
        public double LvnBayesianPriorAlpha;
        public double LvnBayesianPriorBeta;
        public bool LvnUserPatternBoostEnabled;
        public double LvnUserPatternAcceptanceBoost;
        public double LvnUserPatternHeightMinTicks;
        public double LvnUserPatternHeightMaxTicks;
        /// <summary>
        /// The weights and promotion thresholds alias as ab, aC, ac and aD. As with the other case
        /// pairs, ac and aC are different members.
        /// </summary>
        public double LvnNodeWeight;
        public double LvnEventWeight;
        public double LvnTransitPromotionThreshold;
        public double LvnReclaimPromotionThreshold;
        public bool DrawNearestCompositeLvn;
        /// <summary>
        /// The LvnCanonical, L1S1, L2S2, AdaptiveLvn, C4 and P2 settings that follow have no alias,
        /// so callers read them by field name.
        /// </summary>
        public double LvnCanonicalPocRatio;
        public double LvnCanonicalHvnRatio;
        public int LvnCanonicalLocalWindow;
        public int LvnCanonicalHvnProximityTicks;
        public double LvnCanonicalVaTolerance;
        public int LvnCanonicalPocDistanceTicks;
        public double L2S2LvnBreakthroughBonus;
        public bool L1S1LvnMicroOverride;
        public double L1S1LvnBiasThreshold;
        public int L1S1LvnMinGrade;
        public int L1S1MinAbsorptionGrade;
        public double L2S2LvnPocketCenterPenalty;
        public bool L1S1PocketEdgeOverride;
        public bool L1S1MicroExitEnabled;
        public int L1S1MicroExitProximityTicks;
        public int L1S1MicroExitMinMfeTicks;
        public bool AdaptiveLvnEnabled;
        public int AdaptiveLvnPriceWindowTicks;
        public double AdaptiveLvnMinOverlapRatio;
        public int LvnRenderSource;
        public bool C4UncertaintyGateEnabled;
        public double C4MaxRelativeBandwidth;
        public int C4MinEffectiveSamples;
        public bool P2AvoidanceEnabled;
        public double Value68;
        public int Number36;
        public double Value69;
        public double P2AvoidanceWeight;
        public double P2MinSamplesPerBin;
        public double P2ConfluenceWeightDelta;
        public bool ShowCompositeLvnInPanel;
        public bool ShowCompactCompositeLine;
        /// <summary>
        /// These four alias as aK, ak, aL and al. CompositeSessionOverlapMin,
        /// CompositeSessionPocDriftMaxWidth and CompositeSessionRangeAnomalyThreshold in the plain
        /// block are separate doubles that these aliases never touch.
        /// </summary>
        public double CompositeValueAreaOverlapMin;
        public double CompositePocDriftMaxWidth;
        public double CompositeRangeAnomalyThreshold;
        public double CompositeRangeAnomalyPenaltyWeight;
        public double CompositePocketConfluenceBoost;
        /// <summary>
        /// EnableAnchoredComposite is gzm and AnchoredCompositeMinSessions is gzn, while
        /// AnchoredCompositeMaxDays has no alias. The two break thresholds alias as am and gzo.
        /// </summary>
        public bool EnableAnchoredComposite;
        public int AnchoredCompositeMaxDays;
        public int AnchoredCompositeMinSessions;
        public double AnchoredCompositeBreakOverlapMax;
        public double AnchoredCompositeBreakDriftMin;
        /// <summary>
        /// UseManualAnchoredComposite is also gzp and AnchoredCompositeManualAnchorEnabled.
        /// </summary>
        public bool UseManualAnchoredComposite;
        /// <summary>
        /// The three manual anchors are three pairs of date and time ints, kept without parsing or
        /// range checks. Pair 1 answers to gzq/gzr and to AnchoredCompositeManualAnchorYmd1/Hhmm1.
        /// Pairs 2 and 3 have only the AnchorYmd2/Hhmm2 and AnchorYmd3/Hhmm3 names. A default
        /// PlanState leaves all six at 0.
        /// </summary>
        public int AnchoredCompositeManualDateYmd;
        public int AnchoredCompositeManualTimeHhmm;
        public int AnchoredCompositeManualDateYmd2;
        public int AnchoredCompositeManualTimeHhmm2;
        public int AnchoredCompositeManualDateYmd3;
        public int AnchoredCompositeManualTimeHhmm3;
        /// <summary>
        /// The hybrid-frozen settings alias as gzw, gzx, gzy, an and aO in declaration order.
        /// </summary>
        public bool EnableHybridManualFrozenGuidance;
        public bool HybridFrozenPreferAnchorRegime;
        public int HybridFrozenAnchorMinSessions;
        public double HybridFrozenManualAnchorBoost;
        public double HybridFrozenPreAnchorPenalty;
        /// <summary>
        /// The auto-anchored settings alias as gzz, w and ao. AutoAnchoredQualityFloor and
        /// AutoAnchoredMigrationBoost have none.
        /// </summary>
        public bool EnableAutoAnchoredGuidance;
        public int AutoAnchoredGuidanceMaxCandidates;
        public double AutoAnchoredBreakScoreMin;
        public double AutoAnchoredQualityFloor;
        public double AutoAnchoredMigrationBoost;
        /// <summary>
        /// DrawCompositeLvnPocketZone is hab and CompositeLvnMinPocketQuality is aQ.
        /// CompositeLvnPocketZoneOpacityPercent has no alias and no range check here.
        /// </summary>
        public bool DrawCompositeLvnPocketZone;
        public int CompositeLvnPocketZoneOpacityPercent;
        public double CompositeLvnMinPocketQuality;
        /// <summary>
        /// CompositeStormDampingStrength is hac; the other storm values are read by field name.
        /// </summary>
        public double CompositeStormDampingStrength;
        public bool had;
        public int CompositeStormRecentThreshold;
        public int CompositeStormFullOrEmptyThreshold;
        /// <summary>
        /// EnableFrozenLiveCompositeWorkflow and ShowLiveDevelopingCompositeMap alias as hag and
        /// hah.
        /// </summary>
        public bool EnableFrozenLiveCompositeWorkflow;
        public bool ShowLiveDevelopingCompositeMap;
        public int hai;
        public int haj;
        /// <summary>
        /// The live-map settings here alias as hak, hal, ham, han and hao. LiveMapVaStableTicks,
        /// LiveMapRetestTouchesRequired and LiveMapPromotionScoreThreshold have no alias.
        /// </summary>
        public int LiveMapPromoteMinMinutes;
        public int LiveMapIbMinutes;
        public int LiveMapIbMinBrackets;
        public int LiveMapPocStableTicks;
        public int LiveMapVaStableTicks;
        public double LiveMapStableHitsRequired;
        public bool Flag43;
        public bool Flag44;
        public bool Flag45;
        public bool Flag46;
        public bool Flag47;
        public int LiveMapRetestTouchesRequired;
        public double LiveMapPromotionScoreThreshold;
        public int Number58;
        public int Number59;
        public bool Flag48;
        public bool DrawFrozenCompositeBackdrop;
        public double Value89;
        public bool DrawLiveCompositeOverlay;
        public double Value90;
        public double Value91;
        public bool UsePromotedLiveCompositeAsPrimary;
        public bool EnableLiveMapMigrationOverride;
        /// <summary>
        /// EnableContextualFrozenScoring is hax. Of the ContextualFrozen weights below, only
        /// ContextualFrozenInclusionFloor has an alias, aZ.
        /// </summary>
        public bool EnableContextualFrozenScoring;
        public double Value92;
        public double Value93;
        public double ContextualFrozenEventPenaltyWeight;
        public double ContextualFrozenMigrationBoostWeight;
        public double ContextualFrozenShapeCompatibilityWeight;
        public double ContextualFrozenLvnQualityWeight;
        public double ContextualFrozenSessionQualityWeight;
        public double ContextualFrozenAuctionQualityWeight;
        public double ContextualFrozenOvernightPenaltyWeight;
        public double ContextualFrozenNarrativeWeight;
        public double ContextualFrozenOutlierPenaltyWeight;
        public double ContextualFrozenInclusionFloor;
        public bool hbd;
        public bool hbe;
        public int Number60;
        public int hbg;
        /// <summary>
        /// MicroModulationEnabled and MicroModulationWeight alias as hbh and az. The aZ above is a
        /// different member.
        /// </summary>
        public bool MicroModulationEnabled;
        public double MicroModulationWeight;
        /// <summary>
        /// VpinBucketSize, VpinWindowBuckets, BocpdHazardRate and the window sizes below are plain
        /// values with no alias, and all start at 0 in a default PlanState.
        /// </summary>
        public int VpinBucketSize;
        public int VpinWindowBuckets;
        public double BocpdHazardRate;
        /// <summary>
        /// TimeMultiplierEnabled is hbk and TScoreThreshold is Ba. CScoreThreshold has no alias.
        /// </summary>
        public bool TimeMultiplierEnabled;
        public double TScoreThreshold;
        public double CScoreThreshold;
        public int SpringWindowBars;
        public int EntropyWindowSize;
        public int StrategyDecayLookback;

        // The same fields under the names the pipeline stages read.
        public string A { get => Preset; set => Preset = value; }
        /// <summary>
        /// Every alias forwards straight to its field with no check, so writing any name is the
        /// same as assigning the field. None of these getters is marked readonly, so reading one
        /// through an in parameter or a readonly field makes the compiler copy the whole PlanState
        /// first. Setting an alias on a PlanState returned by a method or property is rejected,
        /// because that result is not a variable.
        /// </summary>
        public double gwh { get => MinBiasDelta; set => MinBiasDelta = value; }
        public double a { get => MinAbsDeltaWeak; set => MinAbsDeltaWeak = value; }
        public double B { get => MinAbsDeltaStrong; set => MinAbsDeltaStrong = value; }
        public double b { get => MinBasisRatio; set => MinBasisRatio = value; }
        public double C { get => MinBodyPercent; set => MinBodyPercent = value; }
        public double c { get => WickReversalPercent; set => WickReversalPercent = value; }
        public double D { get => AbsorptionOppPct; set => AbsorptionOppPct = value; }
        public double e { get => ActiveScore; set => ActiveScore = value; }
        public double F { get => ActiveScoreTop; set => ActiveScoreTop = value; }
        public double f { get => ActiveScoreMiddle; set => ActiveScoreMiddle = value; }
        public double G { get => ActiveScoreBottom; set => ActiveScoreBottom = value; }
        public double g { get => StrongScore; set => StrongScore = value; }
        public double H { get => StrongScoreTop; set => StrongScoreTop = value; }
        public double h { get => StrongScoreMiddle; set => StrongScoreMiddle = value; }
        public double I { get => StrongScoreBottom; set => StrongScoreBottom = value; }
        public int gwi { get => SignalLine; set => SignalLine = value; }
        public int gwj { get => CooldownTop; set => CooldownTop = value; }
        public int gwk { get => CooldownMiddle; set => CooldownMiddle = value; }
        public int gwl { get => CooldownBottom; set => CooldownBottom = value; }
        public SignalPhase gwn { get => WeakDisplay; set => WeakDisplay = value; }
        public bool gwo { get => ShowWeakLabels; set => ShowWeakLabels = value; }
        public bool gwp { get => ShowWeakSummaryPanel; set => ShowWeakSummaryPanel = value; }
        public bool gwq { get => ShowStrongSummaryPanel; set => ShowStrongSummaryPanel = value; }
        public bool gwr { get => StrongAlerts; set => StrongAlerts = value; }
        public string gws { get => StrongFailureAutoPolicySummary; set => StrongFailureAutoPolicySummary = value; }
        public bool gwv { get => StrongFailureLabelCollisionAvoidanceEnabled; set => StrongFailureLabelCollisionAvoidanceEnabled = value; }
        public double J { get => StrongFailureLabelCollisionStepFactor; set => StrongFailureLabelCollisionStepFactor = value; }
        public int gww { get => StrongFailureLabelCollisionMinStepTicks; set => StrongFailureLabelCollisionMinStepTicks = value; }
        public int gwx { get => StrongFailureLabelCollisionMaxSteps; set => StrongFailureLabelCollisionMaxSteps = value; }
        public int gwy { get => StrongFailureLabelCollisionPaddingPixels; set => StrongFailureLabelCollisionPaddingPixels = value; }
        public string gwz { get => ConflictsCsvPath; set => ConflictsCsvPath = value; }
        public int gxa { get => MaxSnapshotHistory; set => MaxSnapshotHistory = value; }
        public int gxb { get => RecentSnapshotMemoryLookbackBars; set => RecentSnapshotMemoryLookbackBars = value; }
        public double j { get => RecentSnapshotMemoryDecay; set => RecentSnapshotMemoryDecay = value; }
        public double K { get => RecentSnapshotTransitionThreshold; set => RecentSnapshotTransitionThreshold = value; }
        public bool gxc { get => EnableRecentSnapshotTransitionState; set => EnableRecentSnapshotTransitionState = value; }
        public bool gxd { get => EnableTransitionSignalGating; set => EnableTransitionSignalGating = value; }
        public bool gxe { get => EnableTransitionStrengthPromotion; set => EnableTransitionStrengthPromotion = value; }
        public bool gxf { get => SuppressCounterSpikeSignals; set => SuppressCounterSpikeSignals = value; }
        public bool gxg { get => CapPendingTransitionStrong; set => CapPendingTransitionStrong = value; }
        public double L { get => ConfirmedTransitionPromotionFactor; set => ConfirmedTransitionPromotionFactor = value; }
        public double l { get => ConfirmedContinuationPromotionFactor; set => ConfirmedContinuationPromotionFactor = value; }
        public bool gxh { get => EnableRecentMemoryScoreModulation; set => EnableRecentMemoryScoreModulation = value; }
        public double M { get => RecentScoreModulationWeight; set => RecentScoreModulationWeight = value; }
        public double m { get => RecentAgreementBoostFactor; set => RecentAgreementBoostFactor = value; }
        public double gxi { get => RecentDisagreementPenaltyFactor; set => RecentDisagreementPenaltyFactor = value; }
        public double n { get => RecentHysteresisContinuationBonus; set => RecentHysteresisContinuationBonus = value; }
        public double O { get => RecentHysteresisFlipPenalty; set => RecentHysteresisFlipPenalty = value; }
        public double o { get => RecentDecayPenaltyFactor; set => RecentDecayPenaltyFactor = value; }
        public double P { get => RecentNeutralConfidenceThreshold; set => RecentNeutralConfidenceThreshold = value; }
        public double p { get => RecentMinScoreFactor; set => RecentMinScoreFactor = value; }
        public double Q { get => RecentMaxScoreFactor; set => RecentMaxScoreFactor = value; }
        public bool gxj { get => EnableModeConditionedBlend; set => EnableModeConditionedBlend = value; }
        public double q { get => ModeBlendWeight; set => ModeBlendWeight = value; }
        public double R { get => ModeLeakFactor; set => ModeLeakFactor = value; }
        public double r { get => ModeAgreementFactor; set => ModeAgreementFactor = value; }
        public double S { get => ModeStrengthFactor; set => ModeStrengthFactor = value; }
        public double s { get => ModeClarityFactor; set => ModeClarityFactor = value; }
        public double T { get => ModeMinScoreFactor; set => ModeMinScoreFactor = value; }
        public double t { get => ModeMaxScoreFactor; set => ModeMaxScoreFactor = value; }
        public bool gxl { get => OneMinuteSuppressionActive; set => OneMinuteSuppressionActive = value; }
        public string gxm { get => OneMinuteSuppressionReason; set => OneMinuteSuppressionReason = value; }
        public IndicatorSurfaceMode gxn { get => BehaviorPolicyMode; set => BehaviorPolicyMode = value; }
        public string gxo { get => BehaviorPolicyName; set => BehaviorPolicyName = value; }
        public LiveBarHandlingMode gxp { get => LiveBarHandlingMode; set => LiveBarHandlingMode = value; }
        public string gxq { get => LiveBarHandlingName; set => LiveBarHandlingName = value; }
        public bool gxr { get => ShowLivePreviewOnChart; set => ShowLivePreviewOnChart = value; }
        public bool gxs { get => ShowLivePreviewInPanel; set => ShowLivePreviewInPanel = value; }
        public bool gxt { get => PreviewArrowsOnly; set => PreviewArrowsOnly = value; }
        public int gxu { get => PreviewOpacityPercent; set => PreviewOpacityPercent = value; }
        public bool gxv { get => HoldPreviewOnOperationalStorm; set => HoldPreviewOnOperationalStorm = value; }
        public bool gxw { get => MutePreviewAlertsOnOperationalStorm; set => MutePreviewAlertsOnOperationalStorm = value; }
        public bool gxx { get => MtfFavorHigherTimeframeConsensus; set => MtfFavorHigherTimeframeConsensus = value; }
        public bool gye { get => EnableCompositeLvn; set => EnableCompositeLvn = value; }
        public int gyf { get => CompositeDays; set => CompositeDays = value; }
        public int gyg { get => FastCompositeDays; set => FastCompositeDays = value; }
        public int gyh { get => SlowCompositeDays; set => SlowCompositeDays = value; }
        public CompositeSessionMode gyi { get => CompositeSessionMode; set => CompositeSessionMode = value; }
        public int k { get => LvnPriceBandTicks; set => LvnPriceBandTicks = value; }
        public double X { get => LvnVolumePercentileMax; set => LvnVolumePercentileMax = value; }
        public double x { get => LvnTpoPercentileMax; set => LvnTpoPercentileMax = value; }
        public double Y { get => LvnMinValleyDepth; set => LvnMinValleyDepth = value; }
        public double gym { get => LvnBayesianPriorAlpha; set => LvnBayesianPriorAlpha = value; }
        public double gyn { get => LvnBayesianPriorBeta; set => LvnBayesianPriorBeta = value; }
        public double ab { get => LvnNodeWeight; set => LvnNodeWeight = value; }
        public double aC { get => LvnEventWeight; set => LvnEventWeight = value; }
        public double ac { get => LvnTransitPromotionThreshold; set => LvnTransitPromotionThreshold = value; }
        public double aD { get => LvnReclaimPromotionThreshold; set => LvnReclaimPromotionThreshold = value; }
        public bool gys { get => DrawNearestCompositeLvn; set => DrawNearestCompositeLvn = value; }
        public double aK { get => CompositeValueAreaOverlapMin; set => CompositeValueAreaOverlapMin = value; }
        public double ak { get => CompositePocDriftMaxWidth; set => CompositePocDriftMaxWidth = value; }
        public double aL { get => CompositeRangeAnomalyThreshold; set => CompositeRangeAnomalyThreshold = value; }
        public double al { get => CompositeRangeAnomalyPenaltyWeight; set => CompositeRangeAnomalyPenaltyWeight = value; }
        public bool gzm { get => EnableAnchoredComposite; set => EnableAnchoredComposite = value; }
        public int gzn { get => AnchoredCompositeMinSessions; set => AnchoredCompositeMinSessions = value; }
        public double am { get => AnchoredCompositeBreakOverlapMax; set => AnchoredCompositeBreakOverlapMax = value; }
        public double gzo { get => AnchoredCompositeBreakDriftMin; set => AnchoredCompositeBreakDriftMin = value; }
        public bool gzp { get => UseManualAnchoredComposite; set => UseManualAnchoredComposite = value; }
        public int gzq { get => AnchoredCompositeManualDateYmd; set => AnchoredCompositeManualDateYmd = value; }
        public int gzr { get => AnchoredCompositeManualTimeHhmm; set => AnchoredCompositeManualTimeHhmm = value; }
        public bool gzw { get => EnableHybridManualFrozenGuidance; set => EnableHybridManualFrozenGuidance = value; }
        public bool gzx { get => HybridFrozenPreferAnchorRegime; set => HybridFrozenPreferAnchorRegime = value; }
        public int gzy { get => HybridFrozenAnchorMinSessions; set => HybridFrozenAnchorMinSessions = value; }
        public double an { get => HybridFrozenManualAnchorBoost; set => HybridFrozenManualAnchorBoost = value; }
        public double aO { get => HybridFrozenPreAnchorPenalty; set => HybridFrozenPreAnchorPenalty = value; }
        public bool gzz { get => EnableAutoAnchoredGuidance; set => EnableAutoAnchoredGuidance = value; }
        public int w { get => AutoAnchoredGuidanceMaxCandidates; set => AutoAnchoredGuidanceMaxCandidates = value; }
        public double ao { get => AutoAnchoredBreakScoreMin; set => AutoAnchoredBreakScoreMin = value; }
        public bool hab { get => DrawCompositeLvnPocketZone; set => DrawCompositeLvnPocketZone = value; }
        public double aQ { get => CompositeLvnMinPocketQuality; set => CompositeLvnMinPocketQuality = value; }
        public double hac { get => CompositeStormDampingStrength; set => CompositeStormDampingStrength = value; }
        public bool hag { get => EnableFrozenLiveCompositeWorkflow; set => EnableFrozenLiveCompositeWorkflow = value; }
        public bool hah { get => ShowLiveDevelopingCompositeMap; set => ShowLiveDevelopingCompositeMap = value; }
        public int hak { get => LiveMapPromoteMinMinutes; set => LiveMapPromoteMinMinutes = value; }
        public int hal { get => LiveMapIbMinutes; set => LiveMapIbMinutes = value; }
        public int ham { get => LiveMapIbMinBrackets; set => LiveMapIbMinBrackets = value; }
        public int han { get => LiveMapPocStableTicks; set => LiveMapPocStableTicks = value; }
        public double hao { get => LiveMapStableHitsRequired; set => LiveMapStableHitsRequired = value; }
        public bool has { get => DrawLiveCompositeOverlay; set => DrawLiveCompositeOverlay = value; }
        public bool hax { get => EnableContextualFrozenScoring; set => EnableContextualFrozenScoring = value; }
        public double aZ { get => ContextualFrozenInclusionFloor; set => ContextualFrozenInclusionFloor = value; }
        public bool hbh { get => MicroModulationEnabled; set => MicroModulationEnabled = value; }
        public double az { get => MicroModulationWeight; set => MicroModulationWeight = value; }
        public bool hbk { get => TimeMultiplierEnabled; set => TimeMultiplierEnabled = value; }
        public double Ba { get => TScoreThreshold; set => TScoreThreshold = value; }
        /// <summary>
        /// PresetName and ConfigurationPreset join A as further names for Preset. After PresetName
        /// = "Core", both A and ConfigurationPreset return "Core".
        /// </summary>
        public string PresetName { get => Preset; set => Preset = value; }
        /// <summary>
        /// These names repeat fields that already have aliases above: EnableStrongAlerts and gwr
        /// both reach StrongAlerts, and ShowWeakLabelsInChart and gwo both reach ShowWeakLabels.
        /// </summary>
        public bool EnableStrongAlerts { get => StrongAlerts; set => StrongAlerts = value; }
        public bool ShowWeakSummaryInPanel { get => ShowWeakSummaryPanel; set => ShowWeakSummaryPanel = value; }
        public bool ShowStrongSummaryInPanel { get => ShowStrongSummaryPanel; set => ShowStrongSummaryPanel = value; }
        public bool ShowWeakLabelsInChart { get => ShowWeakLabels; set => ShowWeakLabels = value; }
        public FailureClass StrongFailureConflictPolicyResolved { get => StrongFailureConflictPolicy; set => StrongFailureConflictPolicy = value; }
        public SignalPhase WeakDisplayModeResolved { get => WeakDisplay; set => WeakDisplay = value; }
        /// <summary>
        /// CompositeSlowDays reaches SlowCompositeDays, not CompositeSlowLookbackDays. After
        /// CompositeSlowDays = 20, gyh reads 20 while CompositeSlowLookbackDays is unchanged.
        /// </summary>
        public int CompositeSlowDays { get => SlowCompositeDays; set => SlowCompositeDays = value; }
        public int CompositeFastLookbackDays { get => FastCompositeDays; set => FastCompositeDays = value; }
        public int PriceBinTicks { get => LvnPriceBandTicks; set => LvnPriceBandTicks = value; }
        public string ConfigurationPreset { get => Preset; set => Preset = value; }
        public int AnchoredCompositeManualAnchorYmd1 { get => AnchoredCompositeManualDateYmd; set => AnchoredCompositeManualDateYmd = value; }
        public int AnchoredCompositeManualAnchorHhmm1 { get => AnchoredCompositeManualTimeHhmm; set => AnchoredCompositeManualTimeHhmm = value; }
        public int AnchoredCompositeManualAnchorYmd2 { get => AnchoredCompositeManualDateYmd2; set => AnchoredCompositeManualDateYmd2 = value; }
        public int AnchoredCompositeManualAnchorHhmm2 { get => AnchoredCompositeManualTimeHhmm2; set => AnchoredCompositeManualTimeHhmm2 = value; }
        public int AnchoredCompositeManualAnchorYmd3 { get => AnchoredCompositeManualDateYmd3; set => AnchoredCompositeManualDateYmd3 = value; }
        public int AnchoredCompositeManualAnchorHhmm3 { get => AnchoredCompositeManualTimeHhmm3; set => AnchoredCompositeManualTimeHhmm3 = value; }
        public bool AnchoredCompositeManualAnchorEnabled { get => UseManualAnchoredComposite; set => UseManualAnchoredComposite = value; }
        public bool UseCompositeLvn { get => EnableCompositeLvn; set => EnableCompositeLvn = value; }
        public bool HigherTimeframeConsensusEnabled { get => MtfFavorHigherTimeframeConsensus; set => MtfFavorHigherTimeframeConsensus = value; }
        public CompositeSessionMode CompositeStepTicks { get => CompositeSessionMode; set => CompositeSessionMode = value; }
        public FailureClass InboundUpdatePolicy { get => StrongFailureConflictPolicy; set => StrongFailureConflictPolicy = value; }
        public LiveBarHandlingMode LiveBarMode { get => LiveBarHandlingMode; set => LiveBarHandlingMode = value; }

        /// <summary>
        /// global:: starts the lookup of Indicator18 at the root namespace, so a type or namespace
        /// called Indicator18 inside App.Planning cannot capture it. DisplayMode has no alias.
        /// </summary>
        public global::Indicator18.Indicator18.CompositeProfileDisplayMode DisplayMode;
        /// <summary>
        /// The grouped fields from here to the end are plain storage: each starts at false, 0 or
        /// null and is read and written only under its own name. Some echo aliased fields above,
        /// such as FreshnessPenaltyPerLagBar beside MtfFreshnessPenaltyPerLagBar or MaxLagBars
        /// beside MtfMaxLagBars, but each is separate storage.
        /// </summary>
        public bool AlertOnLivePreview, AnchorEnabled, AnchoredCompositeAutoAnchorEnabled, CompositeEveryTick, CompositeNodeTickConfirmationEnabled, CompositeNodeVpGapProximityEnabled;
        public bool EnableFailureLabelCollisionShift, EnableLvnEngine, EnableTrueMtfFusion, HidePreviewLevels, HysteresisEnabled, IsPreviewEnabled;
        public bool LivePromotionEnabled, LvnParticipantFilterEnabled, LvnVaFilter, MtfStateDiagnosticsEnabled, PreviewAlways, PreviewEvents;
        public bool PreviewStructure, RequireSlowProfileConfirmation, ShowCompactStormTags, ShowDiagnostics, ShowFrozenSelectionExplain, ShowVerbose;
        public bool UseComposite, UseCompositeSourceSelection, UseContextualSelection, UseCooldown, UseExchangeInformedAttribution, UseHierarchicalBayesianPersistence;
        public bool UseLvnClassBias, UseMtf, UseOperationalHold, UseOverlapPrefilter, UseRegimeGraph, UseSourcePreference;
        public double AbsorptionDefendVolume, AbsorptionMaintainRatio, AbsorptionMinAttackPercent, AbsorptionMinAttackVolume, AbsorptionWeight, AccumulationDecay;
        public double AccumulationSuppressionMultiplier, AnchoredCompositeAutoAnchorMinConfidence, AnchoredCompositeAutoAnchorMinQualityScore, AnchoredWeight, AutoAnchorRegimeBiasWeight, ClearCooldownMinutes;
        public double CompositeAnchoredOverlapMax, CompositeAnchoredPocDriftMin, CompositeEventSalvoThreshold, CompositeExecutionWeight, CompositeHvnThreshold, CompositeLvnThreshold;
        public double CompositeNodeArmTraversalThreshold, CompositeNodeIcebergIntervalCvThreshold, CompositeNodeLegTraversalThreshold, CompositeNodeTickConfirmationBoost, CompositeNodeVpGapProximityScoreBoost, CompositeNodeVpGapProximityTicksHigh;
        public double CompositeNodeVpGapProximityTicksLow, CompositeRegimeAnomalousMaxRangeRatio, CompositeRegimeMinPocDriftWidth, CompositeSessionOverlapMin, CompositeSessionPocDriftMaxWidth, CompositeSessionRangeAnomalyThreshold;
        public double CompositeStrongFailureThreshold, CompositeStrongLiquidityStressThreshold, CompositeStrongMacroThreshold, CompositeStrongMicroThreshold, CompositeStrongSpreadDepthThreshold, CompositeValueAreaPct;
        public double CompositeZoneWeight, ComputedTickSize, ContinuationConflictCeiling, ContinuationFailNeutral, CvdActiveThreshold, CvdStrongThreshold;
        public double CvdWeakThreshold, DeltaWeight, DemotionBars, DemotionThreshold, EdgePocVolume, EventDistortionPenalty;
        public double ExtremeInternalPocVolume, FailFloor, FailureLabelCollisionTickSizeOverride, FastWeight, FreshnessPenaltyPerLagBar, HierarchicalPriorFailureCount;
        public double HierarchicalPriorSuccessCount, ImmediateAcceptanceFloor, ImmediateRejectionFloor, LastPrice, LvnCompositePocketContiguousGapTicks, LvnHighThresholdPct;
        public double LvnLowThresholdPct, LvnParticipantWeight, LvnPocketConfluenceWeight, LvnRelativePocketMinimumOverlapTicks, LvnSignificanceLevel, LvnUnifiedWeightAnchored;
        public double LvnUnifiedWeightFast, LvnUnifiedWeightSlow, LvnWeight, MaxLagBars, MaxPocketDistanceTicks, MinHeldBars;
        public double MinOverlapFraction, MtfHigherTimeframeConsensusMinConfidence, MtfHistoryCutRewindFactor, MtfStabilityWeight, NarrativeCompatibilityWeight, NarrativeConfidenceWeight;
        public double OverlapRangeTicks, OvernightDistortionPenalty, OvernightDistortionThreshold, OvernightSourceWeightBonus, PriceBucketSizeSetting, PromotionThreshold;
        public double QualityWeight, RElActiveThreshold, RElStrongThreshold, RElWeakThreshold, RangeAnomalyPenalty, RegLite;
        public double RegimeGraphWeight, RloActiveThreshold, RloBreakoutRatio, RloBreakoutVolume, RloStrongThreshold, RloWeakThreshold;
        public double ShapeCompatibilityWeight, ShapeScoreWeight, SlowWeight, TickUnitPercent, TpoWeight, VolumeBinSize;
        public double VolumeWeight, aN, aq;
        public int AlertCooldownBars, AnchoredCompositeAutoAnchorMaxLegs, CompositeFastMaPeriod, CompositeHistogramBinCount, CompositeHvnTopN, CompositeLvnMaxCount;
        public int CompositeMinConfirmingMetrics, CompositeMode, CompositeNodeMinPersistenceDays, CompositeNodePersistenceLookbackBars, CompositeProfileLookbackDays, CompositeSlowLookbackDays;
        public int CompositeSlowMaPeriod, CompositeTpoBracketMinutes, ConfirmCooldownBarsActive, ConfirmCooldownBarsStrong, ConfirmCooldownBarsWeak, FailureLabelCollisionCooldownBars;
        public int FailureLabelCollisionMaxStrongTicks, FailureLabelCollisionSeverityBoost, FastWindow, HazardWindow, HealthRangeWindow, HeatPruneWarmupBars;
        public int HoldMinutes, LvnBinSizeTicks, LvnDynamicPersistenceLookbackBars, LvnLocalMinimumLookbackBins, LvnMinSampleCount, LvnParticipantMinCount;
        public int LvnStrategy, LvnTpFilterZoneBars, MaintenanceWindow, MinImbalanceRun, ModulationDelay, MtfMaxResyncBars;
        public int MtfResyncFrameWarnCount, MtfResyncWarnCountRecent, MtfTailRewindBars3m, PreviewAlertOperationalRecoveryMinutes, PreviewOperationalRecoveryMinutes, SlowWindow;
        public int Stage;
        public string DisplayPolicyDetail, DisplayPolicySummary, FailureLabelCollisionSummary, InstrumentPreset, Label, StrongFailureConflictSummary;
    }
    /// <summary>
    /// Session and Balance are structs, so storing them here copies them. Later changes to the
    /// source values do not show up in this record.
    /// </summary>
    internal struct PlanRecord
    {
        /// <summary>
        /// Evaluation returns a copy of the stored Session. To change one member, read it, change
        /// it and assign it back, or write through the evaluation field itself. BandMetrics has no
        /// property and is used by field name.
        /// </summary>
        public Session evaluation;
        public Balance BandMetrics;
        /// <summary>
        /// The same root lookup through global:: applies here.
        /// </summary>
        public global::Indicator18.Indicator18.IndicatorSettingsState microContext;
        public Session Evaluation { get => evaluation; set => evaluation = value; }
        public global::Indicator18.Indicator18.IndicatorSettingsState MicroContext { get => microContext; set => microContext = value; }
    }
    /// <summary>
    /// Transform is nested by value, so copying a Segment copies its transform too.
    /// priceOnlyDominantSide and regimeState are separate fields with no link between them.
    /// </summary>
    internal struct Segment
    {
        public MarketRegime priceOnlyDominantSide;
        /// <summary>
        /// Scores returns a copy of scores, so setting a member on the result of Scores is rejected
        /// by the compiler. Edit the scores field in place or assign a whole Transform.
        /// </summary>
        public Transform scores;

        public double bullPressure,
                         strength;

        /// <summary>
        /// hcm and b have no property alias, so they are read and written by field name only.
        /// </summary>
        public SignalBias hcm;
        public MarketRegime regimeState;
        public SignalStrength marketConditionTag;

        /// <summary>
        /// Score and ConfidenceOnChosenSide both read and write score. After Score = 0.8,
        /// ConfidenceOnChosenSide returns 0.8.
        /// </summary>
        public double score,
                         b;

        /// <summary>
        /// Direction reads and writes direction and ModulationRevision reads and writes hcq.
        /// Nothing here limits direction to any set of values.
        /// </summary>
        public int direction,
                    hcq;
        public SignalBand signalBand;

        /// <summary>
        /// C and c are distinct fields because C# names are case-sensitive. ThresholdUsed maps to C
        /// and StrongThresholdUsed maps to c.
        /// </summary>
        public double C,
                         c;

        // The names the decision stage uses for the same fields.
        public MarketRegime PriceOnlyDominantSide { get => priceOnlyDominantSide; set => priceOnlyDominantSide = value; }
        public Transform Scores { get => scores; set => scores = value; }
        public double BullPressure { get => bullPressure; set => bullPressure = value; }
        public double Strength { get => strength; set => strength = value; }
        public MarketRegime RegimeState { get => regimeState; set => regimeState = value; }
        public SignalStrength MarketConditionTag { get => marketConditionTag; set => marketConditionTag = value; }
        public double ConfidenceOnChosenSide { get => score; set => score = value; }
        public double Score { get => score; set => score = value; }
        public int Direction { get => direction; set => direction = value; }
        public int ModulationRevision { get => hcq; set => hcq = value; }
        public SignalBand SignalBand { get => signalBand; set => signalBand = value; }
        public double ThresholdUsed { get => C; set => C = value; }
        public double StrongThresholdUsed { get => c; set => c = value; }
    }

    /// <summary>
    /// Offsets here is an independent copy. Nothing in this struct keeps it equal to the Offsets
    /// held by a Route or an Assignment.
    /// </summary>
    internal struct RouteInfo
    {
        /// <summary>
        /// A, hcs, hct and hcu have no aliases, so a RouteInfo is filled and read by field name. A
        /// default RouteInfo holds the default value of each of the four types.
        /// </summary>
        public Offsets A;
        public ReferenceClusterCondition hcs;
        public Assignment hct;
        public TransitionInfo hcu;
    }
    /// <summary>
    /// hde defaults to null and hdf to false until set.
    /// </summary>
    internal struct Route
    {
        /// <summary>
        /// Only hde has a second name, EntryBlockReason. A, hda, hdb, hdd and hdf are reached by
        /// field name.
        /// </summary>
        public ProfileStats A;
        public Offsets hda;
        public ReferenceClusterCondition hdb;
        /// <summary>
        /// hdd is a FailureClass enum, so a default Route holds that enum's value 0 here.
        /// </summary>
        public FailureClass hdd;
        public string hde;
        public bool hdf;
        public string EntryBlockReason { get => hde; set => hde = value; }
    }
    /// <summary>
    /// Every member is stored inline, so copying a Document duplicates Segment, RouteInfo, Route,
    /// Workspace and the other nested records. Edits to one copy stay local.
    /// </summary>
    internal struct Document
    {
        /// <summary>
        /// The RouteInfo field has the same name as its type, which C# allows. doc.RouteInfo names
        /// the field, and no separate property wraps it.
        /// </summary>
        public Session evaluation;
        public Vector impulses;
        public string notes;
        public Segment decision;
        public RouteInfo RouteInfo;
        public Workspace quality;
        public Route execution;
        public ExportOptions structure;

        // The names the decision stage uses for the same fields.
        public Session Evaluation { get => evaluation; set => evaluation = value; }
        public Vector Impulses { get => impulses; set => impulses = value; }
        public string Notes { get => notes; set => notes = value; }
        /// <summary>
        /// Outcome is a second name for notes, so text set through Outcome is what Notes returns.
        /// </summary>
        public string Outcome { get => notes; set => notes = value; }
        /// <summary>
        /// Decision and Signal both return a copy of decision, so doc.Decision.Score = 1 does not
        /// compile. Read the Segment into a local, change it and assign it back. For example, var s
        /// = doc.Signal; s.Score = 0.7; doc.Decision = s; after that, doc.Signal.Score reads 0.7.
        /// </summary>
        public Segment Decision { get => decision; set => decision = value; }
        public Segment Signal { get => decision; set => decision = value; }
        public Workspace Quality { get => quality; set => quality = value; }
        /// <summary>
        /// Execution and Structure also return copies, so route and structure values are replaced
        /// as whole values through these setters or edited through the fields.
        /// </summary>
        public Route Execution { get => execution; set => execution = value; }
        public ExportOptions Structure { get => structure; set => structure = value; }
    }
}
