namespace App.Planning
{
    /// <summary>
    /// Unlike the other records here, Measurement is public, so renaming or removing its fields
    /// affects callers outside this assembly.
    /// </summary>
    public struct Measurement
    {
        public double Value1, Value2;
        public int Number;
        public double Value3, Value4;
        public System.DateTime Time;
    }
}
