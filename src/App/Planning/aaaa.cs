namespace App.Planning
{
    using System;
    using Model;

    /// <summary>
    /// Unset Time1 and Time2 are DateTime.MinValue, so a span taken between an unset and a set time
    /// is huge rather than zero.
    /// </summary>
    internal struct Timing
    {
        public int Number;
        public DateTime Time1, Time2;
        public double Value1, Value2, Value3, Value4, Value5;
    }

    /// <summary>
    /// Text1 and Text2 default to null. Time1 and Time2 default to DateTime.MinValue.
    /// </summary>
    internal struct Schedule
    {
        public string Text1;
        public bool Flag1,
            Flag2,
            Flag3,
            Flag4;
        public DateTime Time1,
            Time2;
        public int Number1;
        public double Value1,
            Value2;
        public MarketRegime Regime;
        public SignalStrength Strength;
        public double Value3;
        public int Number2,
            Number3,
            Number4;
        public double Value4,
            Value5,
            Value6;
        public bool Flag5,
            Flag6;
        public int Number5,
            Number6;
        public string Text2;
    }

    /// <summary>
    /// Time defaults to DateTime.MinValue, and Text1 to Text7 default to null, until assigned.
    /// </summary>
    internal struct Profile
    {
        public bool Flag1;
        public DateTime Time;
        public t Kind;
        public bool Flag2, Flag3, Flag4, Flag5, Flag6, Flag7;
        public string Text1, Text2;
        public int Number1, Number2;
        public string Text3;
        public string Text4;
        public string Text5;
        public string Text6;
        public string Text7;
    }
}
