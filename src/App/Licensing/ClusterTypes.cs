using System;

namespace App.Licensing
{
    /// <summary>
    /// One big trade for ClusterBuilder: time, side (bmd, 0 for none), volume (bme), low and high
    /// of the quote (a, B) and trade size (b).
    /// </summary>
    public struct AbsorptionPoint
    {
        public DateTime A;
        public int bmd;
        public double bme, a, B, b;
    }

    /// <summary>
    /// A run of same-side points: last time, mid price (bmf), volume (a), buy side (bmg), peak size
    /// (B) and trade count (bmh).
    /// </summary>
    public struct AbsorptionCluster
    {
        public DateTime A;
        public double bmf, a, B;
        public bool bmg;
        public int bmh;
    }

    /// <summary>
    /// Stacked clusters of one side: buy side (A), lowest and highest price (bmi, a), volume (B),
    /// cluster count (bmj), first and last time in ticks (bmk, bml).
    /// </summary>
    public struct AbsorptionStack
    {
        public bool A;
        public double bmi, a, B;
        public int bmj, bmm;
        public long bmk, bml;
    }

    public sealed class ReloadZone
    {
        public double Price, TotalWeight;
        public DateTime StartTime, EndTime;
        public int Direction, Count;
    }

    public sealed class LvnCluster
    {
        public double Price, Strength;
    }

    /// <summary>
    /// Volume seen at one price of one side: total (A), total with the pending amount (a) and
    /// accumulated (B).
    /// </summary>
    public struct H
    {
        public double A, a, B;
    }
}
