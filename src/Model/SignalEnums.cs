namespace Model
{
    public enum MarketRegime
    {
        None, A, a, B, b, C, c, D, d, E, e, F, f, G, H, h, Unknown, Neutral, Balanced, Mixed, Acceptance, Rejection, Failed,
        MixedAcceptance, MixedRejection, WeakMixedAcceptance, WeakMixedRejection, AbsorptionBullBurstStart, AbsorptionBearBurstStart,
        AbsorptionBullFailure, AbsorptionBearFailure, AbsorptionBullImpulse, AbsorptionBearImpulse, RejectionBullFailure,
        RejectionBearFailure, RejectionBullImpulse, RejectionBearImpulse, AuctionFailUp, AuctionFailDown, BreakoutFailUp,
        BreakoutFailDown, FailedBreakout, FailedBreakUp, FailedBreakDown, ReversalAttemptUp, ReversalAttemptDown,
        ContinuationFailure, BearContinuationFailure, StackedImbalanceBull, StackedImbalanceBear, BigTradeBias, EmergeTentative,
        EmergeConfirm, GuLandingTentative, GuLandingConfirm, EntrySeed, ManipulationSpike, PhaseTransition, StopBreak, StopStop,
        VolAccTransition
    }

    // Three bands (the signal engine keeps one cooldown slot per band); the code names each band
    // in several ways: by regime (Impulse/Observe/Failure), by close location or volume third
    // (High/Middle/Low, Upper/Lower, Top/Bottom, bullish/none), and by frame (Fast/Base/Slow).
    public enum SignalBand
    {
        Impulse, Observe, Failure,
        High = Impulse, Upper = Impulse, Top = Impulse, bullish = Impulse, Fast = Impulse, Left = Impulse, A = Impulse,
        Middle = Observe, Center = Observe, Medium = Observe, Base = Observe,
        Low = Failure, Lower = Failure, Bottom = Failure, none = Failure, Slow = Failure, Right = Failure, B = Failure
    }


    public enum SignalBias
    {
        Neutral, Bullish, Bearish, Long, Short, aggBuy, aggSell, A, B
    }

    public enum SignalPhase
    {
        Hidden, ShowOnly, DebugOnly, Management, OffsetLabels, Both
    }

    public enum SignalStrength
    {
        None, none, A, a, B, Undefined, Medium, Standard, Strong, Structured, bullish, bearish
    }

    /// <summary>The short names stand for the same states.</summary>
    public enum LineState
    {
        Active, Failed, Historical, A = Active, a = Failed, B = Historical
    }

    public enum AlignmentState
    {
        Warmup, Aligned, Confluence, BlendedWave, Partial, Conflicting, Divergent, Opposing, StronglyOpposing, SuiteOutOfScope
    }

    public enum BandKind
    {
        Flat, Centered, Full, Lower
    }

    public enum EstimateQuality
    {
        Normal, Low
    }

    /// <summary>
    /// Size tiers; the trader-type names stand for the same tiers.
    /// </summary>
    public enum ParticipantClass
    {
        None, Small, Medium, Large, Unknown = None, Retail = Small, Professional = Medium, Institutional = Large
    }

    public enum ParticipantSession
    {
        Night, EarlyMorning, Morning, Afternoon, Unknown
    }
}
