namespace App.Planning
{
    using System;
    using Model;

    internal struct Balance
    {
        public double Value1, Value2, Value3, Value4, Value5;
        public bool Flag1,
            Flag2;
        public double Value6, Value7;
    }

    /// <summary>
    /// Time defaults to DateTime.MinValue and Text to null. Copying a Session copies its four
    /// buckets and its band and bias values along with it.
    /// </summary>
    internal struct Session
    {
        public int Number1,
            Number2;
        public DateTime Time;
        public double Value1,
            Value2,
            Value3,
            Value4,
            Value5;
        public VolumeBucket Bucket1,
            Bucket2,
            Bucket3,
            Bucket4;
        public SignalBand Band;
        public SignalBias Bias1,
            Bias2,
            Bias3;
        public bool Flag1;
        public CompositeLvn Lvn;
        public string Text;
        public int Number3;
        public bool Flag2;
        public PriceBinFeatureProfile FeatureProfile;
        public BandFeatureSet Features;
    }

    internal struct Vector
    {
        public double Value1, Value2, Value3, Value4, Value5, Value6;
    }

    /// <summary>
    /// Settings has the same type as PlanRecord.Settings, but each struct holds its own field.
    /// Setting one does not set the other.
    /// </summary>
    internal struct Workspace
    {
        public ScoreModulation Modulation;
        public Dimensions Dimensions;
        public global::Indicator18.Indicator18.IndicatorSettingsState Settings;
        public ModulationResult Result;
        public Notice Notice;
        public MtfDecision Decision;
    }

    /// <summary>
    /// The three text fields start as null and Value as zero, so an unfilled ExportOptions has
    /// every flag false.
    /// </summary>
    internal struct ExportOptions
    {
        public bool Flag1,
            Flag2,
            Flag3,
            Flag4;
        public string Text1,
            Text2;
        public double Value;
        public string Text3;
    }
}
