/*
 * Declares the enumerations that hold the values for the model's composite LVN, pocket, event,
 * failure, location, display and preset settings. None of them has behavior. Members count up from
 * 0 in the order written unless one is set to another value, so inserting or reordering a member
 * changes the number of every member after it.
 */
namespace Model
{
    public enum CompositeStage
    {
        /// <summary>
        /// Forming is 0, so a CompositeStage field that was never assigned reads as Forming.
        /// </summary>
        Forming, Partial, Aligned, Confirmed, Full, A, a, B, b
    }

    public enum CompositeHierarchyCase
    {
        A, a, B, b, C, c, D, d, E, e, F, f, G
    }

    public enum CompositePocketState
    {
        NoFormation, Touch, Test, Probing, Contested, Defended, Accepted, Rejected, Reentered, Reclaimed, Drifting, Weakening,
        Broken, Lost, ClosedAbove, ClosedBelow, OpenHigh, OpenLow, Nested
    }

    public enum CompositeSessionMode
    {
        Auto, Full, AllSession, Rth, RthOnly, Eth, SameDay
    }

    /// <summary>
    /// None is 0, the value of an absent event.
    /// </summary>
    public enum EventKind
    {
        None, A, a, B, b, C, c, D, d, Unknown, Touch, Shelf, Inside, Up, Down, UpTest, DownTest, UpIrregular, DownIrregular,
        HoldAbove, HoldBelow, PassAbove, PassBelow, ReclaimAbove, ReclaimBelow, UpperProbe, LowerProbe, UpperReclaim, LowerReclaim,
        SupportHold, ResistanceHold, RangeCenterPoc, PreliminaryInteraction, LegacyLvnInteraction, InnerSwingArm, InnerSwingLeg,
        OuterSwingArm, OuterSwingLeg, OuterFailedSwingArm, OuterFailedSwingLeg, dynamicStop, dynamicRollover
    }

    public enum FailureClass
    {
        None, Off, Balanced, StrongWins, FailureWins, AdvanceChainOnly, UpdateChainOnly, UpdateModeAndMemory, B, b
    }

    public enum LocationMode
    {
        /// <summary>
        /// Inside is 0, so an unset LocationMode reads as Inside and not as an absent location.
        /// </summary>
        Inside, Above, Below, Edge, a, C, c, AbovePocket, BelowPocket, InsidePocket, InsideNested, BetweenLadders, CorridorEdge,
        CorridorMid, PocketUpperEdge, PocketLowerEdge, OutsideManifold, Trapped
    }

    /// <summary>
    /// Weak is 0 and ranks lowest.
    /// </summary>
    public enum PocketKind
    {
        Weak, Shallow, Single, Atomic, Standard, Strong, Deep, Cluster, Composite, Broad, Nested, Edge, Inner, Outer, Upper, Lower,
        High, Low
    }

    public enum IndicatorSurfaceMode
    {
        Narrative, Detailed, ExecutionRefinement, ScalpInternals, a
    }

    public enum OneMinuteSuppressionMode
    {
        /// <summary>
        /// ForceOn and ForceOff share the values of AlwaysOn (1) and Off (2), so a stored value
        /// can't show which name set it. Suppress1Mand2mOnly follows ForceOff and so is 3.
        /// </summary>
        Auto, AlwaysOn, Off, ForceOn = AlwaysOn, ForceOff = Off, Suppress1Mand2mOnly
    }

    public enum PresetMode2
    {
        Auto, ES, NQ, MNQ, CL, GC, CompareStrict, CompareConservative, CompareAggressive, ObserveStrict,
        /// <summary>
        /// CompareRelaxed is set to Auto and so equals 0: a value parsed from "CompareRelaxed"
        /// compares equal to Auto, and ToString on 0 may give either name.
        /// </summary>
        ObserveRelaxed, ObserveAggressive, CompareRelaxed = Auto
    }

    public enum CLProfileMode2
    {
        Auto, Conservative
    }

    public enum MNQProfileMode2
    {
        Auto, Aggressive
    }
}
