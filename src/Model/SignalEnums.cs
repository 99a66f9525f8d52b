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

    public enum SignalBand
    {
        none, A, B, Base, Bottom, Center, Top, Upper, Middle, Lower, High, Medium, Low, Left, Right, Fast, Slow, Impulse, Failure,
        Observe, bullish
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
