namespace App.Planning
{
    using System;

    /// <summary>
    /// An unset Time is DateTime.MinValue, and both flags start false.
    /// </summary>
    internal struct Checkpoint
    {
        public DateTime Time;
        public double Value1, Value2, Value3, Value4;
        public bool Flag1,
            Flag2;
    }
}
