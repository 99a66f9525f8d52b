using System;
using App.Planning;

namespace Model
{
    /// <summary>Where the primary series stands on a tick: the bar count and the newest closed bar.</summary>
    internal struct BarCursor
    {
        public int CurrentCount, PendingClosedBarAbsoluteIndex, FutureFloorAbsoluteIndex;
        public DateTime LatestLoadedBarTime;

        public int Index => PendingClosedBarAbsoluteIndex;
        public DateTime Time => LatestLoadedBarTime;
    }

    /// <summary>What one update has to refresh.</summary>
    internal struct RuntimeUpdatePlan
    {
        public BarCursor Cursor;
        public PlanState State;
        public bool StateChanged, BarAdvanced, RefreshComposite, RefreshMtf, LiveBarActive, NeedsUpdate, NeedsRedraw;
    }

    /// <summary>
    /// Session boundaries in minutes after midnight: the session opens the day before at TimeOfDayMinutes,
    /// and the regular session runs from MinutesAfterMidnight to DayBoundaryOffsetMinutes.
    /// </summary>
    internal sealed class SessionBoundaryInfo
    {
        public int TimeOfDayMinutes, MinutesAfterMidnight, DayBoundaryOffsetMinutes, BoundaryLookupPriority;
        public bool IsResolvedFromRuntimeMetadata;
        public string MetadataSourceTag, BoundaryDebugToken;

        public int SameDayStartMinutes => MinutesAfterMidnight;
        public int PriorDayStartMinutes => TimeOfDayMinutes;
    }

    /// <summary>A timestamped event kind kept by the operational health log.</summary>
    internal sealed class W
    {
        public DateTime A;
        public string gfz;
    }
}
