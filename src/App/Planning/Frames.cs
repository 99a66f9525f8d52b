/*
 * Structs carry the multi-timeframe result. MtfDecision embeds three MtfFrameState values and
 * three Schedule values by value. CooldownState keeps bar-index anchors, and LiveBarHandlingMode
 * lists five modes, with Off as the zero value. The read-only properties return copies of embedded
 * structs, so changes must go through the fields themselves. Many properties are alternate names
 * for one field, which gives each caller its own vocabulary over shared storage.
 */
namespace App.Planning
{
    using System;
    using Model;

    /// <summary>
    /// The multi-timeframe result: context, transition and execution are the 15-, 5- and 1-minute frames; gmh,
    /// liveDeveloping15m and livePromoted15m the confirmed, developing and promoted 15-minute layers.
    /// </summary>
    internal struct MtfDecision
    {
        /// <summary>
        /// All scalar fields start at false, 0 or null. A default MtfDecision therefore reports
        /// Enabled and IsReady as false, and every embedded frame and schedule is in its default
        /// state.
        /// </summary>
        public bool enabled, isReady, b, C;
        public int c, D;
        public Schedule livePromoted15m;
        public MtfFrameState context;
        public Schedule gmh, liveDeveloping15m;
        public MtfFrameState transition, execution;
        public double gml, gmm, gmn;
        public bool gmo;
        public int gmp, gmq, gmr, gms, gmt;
        public bool gmu;
        public int gmv;
        public string gmw, gmx, gmy, gmz, gna, gnb;

        public bool Enabled => enabled;
        public bool IsReady => isReady;
        /// <summary>
        /// Context, Context15m, Tf4Direction and Tertiary all return the same context field, and
        /// the next two groups do the same for transition and execution. Because each getter
        /// returns a struct copy, decision.Context.Direction = 1 does not compile. Assign
        /// decision.context.Direction instead.
        /// </summary>
        public MtfFrameState Context => context;
        public MtfFrameState Context15m => context;
        public MtfFrameState Tf4Direction => context;
        public MtfFrameState Tertiary => context;
        public MtfFrameState Transition => transition;
        public MtfFrameState Transition5m => transition;
        public MtfFrameState Tf3Direction => transition;
        public MtfFrameState Secondary => transition;
        public MtfFrameState Execution => execution;
        public MtfFrameState Execution1m => execution;
        public MtfFrameState Tf2Direction => execution;
        public MtfFrameState Primary => execution;
        /// <summary>
        /// The three Schedule getters have no setters and return copies of gmh, liveDeveloping15m
        /// and livePromoted15m respectively.
        /// </summary>
        public Schedule LiveConfirmed15m => gmh;
        public Schedule LiveDeveloping15m => liveDeveloping15m;
        public Schedule LivePromoted15m => livePromoted15m;
        /// <summary>
        /// Alignment stores gml. It is not linked to the int AlignmentLevel or the bool
        /// IsStateAligned, so each has to be kept current on its own.
        /// </summary>
        public double Alignment { get => gml; set => gml = value; }
        /// <summary>
        /// FreshFrameCount and StaleFrameCount read gmq and gmr and have no setters, so those
        /// counts can only be written through the fields.
        /// </summary>
        public int FreshFrameCount => gmq;
        public int StaleFrameCount => gmr;
        /// <summary>
        /// Summary writes gmx and StateSummary writes gnb. They are distinct strings, as are
        /// WarningSummary and DemotedLocalProfileSummary below.
        /// </summary>
        public string Summary { get => gmx; set => gmx = value; }
        public string ContextStateTag { get => gmy; set => gmy = value; }
        public string TransitionStateTag { get => gmz; set => gmz = value; }
        public string ExecutionStateTag { get => gna; set => gna = value; }
        public string StateSummary { get => gnb; set => gnb = value; }
        /// <summary>
        /// These are plain fields with no alias. Each holds 0, false or null until it is assigned.
        /// </summary>
        public double Agreement, ScoreMultiplier, FrameStateConfidence, AgreementMinimumWeight, ConfirmedAgreementWeight;
        public int AlignmentLevel, AgeingBars, SparseFrames, StormCount, HistoryCutCountDelta, RecentResyncEventCount, TailRewindCountDelta;
        public bool IsStateAligned, IsStorm, IsHeavyTrim, HasAnchors, HasScoreSignal, Context15mConfirmed, DiagnosticWarning;
        public string WarningSummary, DemotedLocalProfileSummary;
    }

    /// <summary>
    /// One timeframe's state: name (A), last update (a), bar index and time (glb, glc), regime,
    /// strength and direction (glg, glh, gli), and the expected bar length (gld).
    /// </summary>
    internal struct MtfFrameState
    {
        public string A;
        public DateTime a;
        public double C;
        public bool gla;
        public int glb;
        public DateTime glc;
        public double gld;
        public MarketRegime glg;
        public SignalStrength glh;
        public int gli;
        public string glj;
        public bool glk, gll;
        public string glm, gln;

        /// <summary>
        /// Label is the settable name for A. FrameLabel, further down, is a separate string, so
        /// setting one leaves the other unchanged.
        /// </summary>
        public string Label { get => A; set => A = value; }
        public DateTime LastUpdatedUtc { get => a; set => a = value; }
        /// <summary>
        /// Valid, Ready, HasData and LocalFeedAvailable all return gla. Setting Ready to false
        /// therefore also makes HasData and LocalFeedAvailable read false.
        /// </summary>
        public bool Valid { get => gla; set => gla = value; }
        public bool HasData => gla;
        public bool LocalFeedAvailable => gla;
        public bool Ready { get => gla; set => gla = value; }
        public int BarIndex { get => glb; set => glb = value; }
        /// <summary>
        /// BarTime sets glc and TimeLeft reads it back. LastUpdatedUtc is a separate field, so the
        /// bar time and the update time can differ.
        /// </summary>
        public DateTime BarTime { get => glc; set => glc = value; }
        public DateTime TimeLeft => glc;
        /// <summary>
        /// EffectiveExpectedBarMinutes stores gld unchecked, and a default frame holds 0.
        /// </summary>
        public double EffectiveExpectedBarMinutes { get => gld; set => gld = value; }
        public MarketRegime Regime { get => glg; set => glg = value; }
        public SignalStrength Strength { get => glh; set => glh = value; }
        public int Direction { get => gli; set => gli = value; }
        /// <summary>
        /// IsLocalFeedSynthetic and Warning have no setters, so glk and glm are assigned through
        /// the fields. glj, gll and gln have no property at all.
        /// </summary>
        public bool IsLocalFeedSynthetic => glk;
        public string Warning => glm;
        /// <summary>
        /// DirectionReason has the same type as Strength but is its own field, and it does not
        /// follow glh.
        /// </summary>
        public SignalStrength DirectionReason;
        /// <summary>
        /// Confidence here is plain storage, unrelated to Schedule.Confidence, and the same holds
        /// for the other fields with names that recur elsewhere.
        /// </summary>
        public double AdxValue, AdxSlope, Cvd, Confidence, ConfidenceMultiplier, FreshnessFactor, LocalFeedLagBars, LocalFeedLagMinutes;
        public int PriorityFlowDirection;
        public bool DevelopingOnly, RescueGateOpen, WasLocalFeedLaggedForLastBar;
        public string FrameLabel, ConsensusTag, AbsorptionType, RescueDiagnostics, LocalFeedStatus;
    }

    /// <summary>
    /// Cooldown anchors by bar index for buy and sell signals and alerts.
    /// </summary>
    internal struct CooldownState
    {
        /// <summary>
        /// In a default CooldownState all four indices are 0, the same value a signal or alert
        /// recorded at bar index 0 would leave. A, a, B and b read and write these four fields in
        /// declaration order.
        /// </summary>
        public int LastBuySignalAbsIndex, LastSellSignalAbsIndex, LastBuyAlertAbsIndex, LastSellAlertAbsIndex;
        public int A { get => LastBuySignalAbsIndex; set => LastBuySignalAbsIndex = value; }
        public int a { get => LastSellSignalAbsIndex; set => LastSellSignalAbsIndex = value; }
        public int B { get => LastBuyAlertAbsIndex; set => LastBuyAlertAbsIndex = value; }
        public int b { get => LastSellAlertAbsIndex; set => LastSellAlertAbsIndex = value; }
    }

    /// <summary>
    /// Off is the first member and therefore the enum's zero value, which is what an unassigned
    /// value of this type holds.
    /// </summary>
    internal enum LiveBarHandlingMode { Off, Preview, UpdateOnly, UpdateAppend, ReplayReplaceLiveBar }
}
