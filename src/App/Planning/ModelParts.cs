/*
 * Gives the fields of five records a second set of names. Each property forwards its get, and its
 * set where it has one, straight to one backing field, so nothing is computed or stored twice.
 * Several names often share one field, and a value written through any of them reads back through
 * all the others. VolumeBucket and DeltaTotals are structs, so a setter called on a copy changes
 * only that copy. Zone and IndicatorInstance are classes, so a change through any reference is
 * seen by every holder.
 */
namespace App.Planning
{
    using System;
    using System.Collections.Generic;
    using Model;

    // The fields of these records under the names their callers use.

    internal partial struct VolumeBucket
    {
        /// <summary>
        /// Each read-write alias sets exactly the field its getter returns, with no check or
        /// rounding. After gix = 120, both gix and Volume read 120.
        /// </summary>
        public double gix { get => Volume; set => Volume = value; }
        public double giy { get => BuyVolume; set => BuyVolume = value; }
        public double B { get => SellVolume; set => SellVolume = value; }
        public double b { get => Delta; set => Delta = value; }
        public double C { get => DeltaPercent; set => DeltaPercent = value; }
        public double c { get => VolumeShare; set => VolumeShare = value; }
        public double D { get => DeltaShare; set => DeltaShare = value; }
        public double d { get => PocPrice; set => PocPrice = value; }
        public double E { get => MaxVolume; set => MaxVolume = value; }
        /// <summary>
        /// giz and BinCount both read Count. BinCount has no setter, so counts are written through
        /// giz or Count.
        /// </summary>
        public int giz { get => Count; set => Count = value; }
        public int BinCount => Count;
        /// <summary>
        /// FocusPrice and Poc return PocPrice, the value d sets, and PocVolume returns the
        /// MaxVolume that E sets. None of the four can be assigned.
        /// </summary>
        public double FocusPrice => PocPrice;
        public double Poc => PocPrice;
        public double PocVolume => MaxVolume;
    }

    /// <summary>
    /// Net heat of the left, centre and right bands, drawn as three cells in that order.
    /// </summary>
    internal partial struct DeltaTotals
    {
        /// <summary>
        /// gjg, gjh and B are read-only views of the same values LeftLabel, CenterLabel and
        /// RightLabel write, so setting LeftLabel changes what gjg returns.
        /// </summary>
        public double gjg => Value1;
        public double gjh => Value2;
        public double B => Value3;
        public double LeftLabel { get => Value1; set => Value1 = value; }
        public double CenterLabel { get => Value2; set => Value2 = value; }
        public double RightLabel { get => Value3; set => Value3 = value; }
        public int SampleCount { get => Count; set => Count = value; }
    }

    internal sealed partial class Zone
    {
        /// <summary>
        /// Zone is a class, so a Zone kept in a list and changed later shows the change to every
        /// holder.
        /// </summary>
        public int Id { get => Count1; set => Count1 = value; }
        public int StartAbsIndex { get => Count2; set => Count2 = value; }
        /// <summary>
        /// BarIndex is a read-only view of Count2, so it always equals StartAbsIndex and moves
        /// whenever StartAbsIndex is set.
        /// </summary>
        public int BarIndex => Count2;
        public DateTime StartTime { get => Time; set => Time = value; }
        public int ExpiryAbsIndex { get => Count3; set => Count3 = value; }
        public double Price { get => Value1; set => Value1 = value; }
        public int Direction { get => Count4; set => Count4 = value; }
        public double Score { get => Value2; set => Value2 = value; }
        public string PresetName { get => Text; set => Text = value; }
        public LineState State { get => Line; set => Line = value; }
        public bool IsFailed { get => Flag; set => Flag = value; }
        public int StateAbsIndex { get => Count5; set => Count5 = value; }
        public MarketRegime Regime;
    }

    internal sealed partial class IndicatorInstance
    {
        /// <summary>
        /// The get-only collection aliases return the very objects behind Timings, States,
        /// Cooldowns and Times. Items added through gns, gnt or ResyncEventTimes land in that
        /// shared collection, and these names cannot replace it.
        /// </summary>
        public TradingPlatform.BusinessLayer.Period gnq { get => Period; set => Period = value; }
        public TradingPlatform.BusinessLayer.HistoricalData gnr { get => History; set => History = value; }
        public List<Timing> gns => Timings;
        public Dictionary<int, IndicatorState> gnt => States;
        public Dictionary<int, IndicatorState> ProcessedSnapshotsByAbsIndex => States;
        public CooldownState[] gnu => Cooldowns;
        public CooldownState[] CooldownStatesBySlot => Cooldowns;
        public Transform gnz { get => Transform; set => Transform = value; }
        public Transform LastReusableState { get => Transform; set => Transform = value; }
        public IndicatorState goa { get => Current; set => Current = value; }
        public IndicatorState LastReusableSnapshot { get => Current; set => Current = value; }
        public double gog { get => Value2; set => Value2 = value; }
        public double goh { get => Value3; set => Value3 = value; }
        public List<DateTime> goj => Times;
        public List<DateTime> ResyncEventTimes => Times;
        public int gnv { get => Count1; set => Count1 = value; }
        public int goe { get => Count2; set => Count2 = value; }
        public int gof { get => Count3; set => Count3 = value; }
        public int a { get => Count4; set => Count4 = value; }
        public int b { get => Count5; set => Count5 = value; }
        public int c { get => Count6; set => Count6 = value; }
        public int d { get => Count7; set => Count7 = value; }
        public int C { get => Count8; set => Count8 = value; }
        public int D { get => Count9; set => Count9 = value; }
        public DateTime gnw { get => Time1; set => Time1 = value; }
        public DateTime gnx { get => Time2; set => Time2 = value; }
        public DateTime goi { get => Time3; set => Time3 = value; }
        public DateTime B { get => Time4; set => Time4 = value; }
        public string gny { get => Text1; set => Text1 = value; }
        public string goc { get => Text2; set => Text2 = value; }
        public bool gob { get => Flag1; set => Flag1 = value; }
        public bool god { get => Flag2; set => Flag2 = value; }
        /// <summary>
        /// On a new instance these plain fields start at 0, false, default(DateTime) or null, and
        /// they keep those values until a caller assigns them.
        /// </summary>
        public int E, AppliedCount, CachedBarCount, DevelopingStreakCount, HistoryCutCount, LastPromotedDirection, ProcessedBarCount, PromotedContextOverlayTTL;
        public int PromotionPersistenceCount, RegimeFlipCooldownRemaining, StaleSequenceRejected, TailRewindCount;
        public bool DevelopingBarActive, IsSnapshotStructurallyReady, PromotedContextOverlayActive;
        public double LastDevelopingConfidence, LastDevelopingCvd, LastPromotedConfidence, Open;
        public DateTime LastAnchorTime, LastProcessedBarOpenTime, LastProcessedBarTimeRight, LastUpdatedUtc, LifecycleAdvanceAnchorTime, TimeRight;
        public string ResyncType, SnapshotReadinessReason;
        /// <summary>
        /// readonly fixes only the reference. The list is created with each instance and never
        /// swapped, but items can still be added and removed.
        /// </summary>
        public readonly List<IndicatorState> ProcessedSnapshots = new List<IndicatorState>();
    }
}
