/*
 * Declares the shared value sets as plain enums, plus one flags enum whose nonzero members are
 * distinct powers of two so they can be combined.
 */
namespace Contracts
{
    public enum RuleId
    {
        /// <summary>
        /// None comes first, so it is value 0 and the default of an unassigned RuleId.
        /// </summary>
        None, A, a, B, b, C, c, D, d, L1, L2, S1, S2, IvbLong, IvbShort,
        AbsorptionShort, DistributionShort, First, Second, Third, Fourth, PrimaryOne, PrimaryTwo, PrimaryThree, PrimaryFour,
        SecondaryOne, SecondaryTwo, SecondaryThree, Setup1, Setup2, Setup3, Setup4
    }

    public enum TradeKind
    {
        None, A, a, B, b, C, c, D, d, Open, Target, Target1, Target2, TrailingTarget, Stop, StopOut, TimeExit, MicroExit,
        Breakout, Confirmation, Continuation, Momentum, Reversal
    }

    public enum Bias
    {
        /// <summary>
        /// Neutral is value 0, so an unassigned Bias reads as Neutral.
        /// </summary>
        Neutral, Bullish, Bearish, A, a, B
    }

    public enum Dev15mState
    {
        None, A, a, B, b, C, c, D, Balance, Bullish, Bearish, BullishPullback, BearishPullback, Continuation, Directional,
        UpwardTransition, DownwardTransition, Extended, Reaccelerating, ResistanceTest
    }

    public enum EntryLocation
    {
        Neutral, A, a, B, b, C, c, D, d, E, AboveEdge, AboveVal, BelowEdge, BelowVah, InsideValue, InsideValueArea, ReenteredValue, SingleTicks
    }

    public enum LvnType
    {
        A, a, B, b, AtLvn, StrongLvnPocket, Bullish, Bearish
    }

    /// <summary>
    /// Buckets of an alignment value: (-inf,-0.6] A, (-0.6,-0.2) a, [-0.2,0.2) B, [0.2,0.6) b and [0.6,inf) C.
    /// </summary>
    public enum AlignmentBucket
    {
        /// <summary>
        /// Values 0 to 4 follow the bucket ranges from lowest to highest, so numeric comparison
        /// orders the buckets.
        /// </summary>
        A, a, B, b, C
    }

    /// <summary>
    /// Flags: A is none, a, B and b combine; C stands alone.
    /// </summary>
    [System.Flags]
    public enum PanelSuppressionState
    {
        /// <summary>
        /// A is 0, the empty set, so HasFlag(A) is true for any value; test it with equality
        /// instead.
        /// </summary>
        A = 0, a = 1, B = 2, b = 4, C = 8, Baseline = 16, Ambient = 32, TradePrint = 64, GlobalBlocked = 128, GlobalRestrained = 256,
        /// <summary>
        /// ContextBlocked is 2048, the highest bit, so every combination fits in the low 12 bits.
        /// </summary>
        PrimaryBlocked = 512, PrimaryRestrained = 1024, ContextBlocked = 2048
    }
}
