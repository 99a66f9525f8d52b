using System;

namespace Contracts
{
    /// <summary>
    /// A finished session profile: its levels, in ticks (long.MinValue when absent), hold from its end time on.
    /// </summary>
    public struct ProfileBar
    {
        public DateTime EndTime;
        public long PocTicks, VahTicks, ValTicks;

        public DateTime Time => EndTime;
        public long PointOfControl => PocTicks;
        public long ValueAreaHigh => VahTicks;
        public long ValueAreaLow => ValTicks;
    }

    /// <summary>A bounce off a profile level found by <see cref="LevelDetector"/>.</summary>
    public sealed class ProfileMark
    {
        public DateTime Start, End;
        public double Price, Score;
        public int Direction;
        public bool IsStrong;
        public string Label;

        public DateTime StartTime => Start;
        public DateTime EndTime => End;
        public int Side => Direction;
    }
}
