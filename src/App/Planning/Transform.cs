namespace App.Planning
{
    using Model;

    /// <summary>
    /// This Regime is a separate field from Segment.Regime, and nothing here ties the two together.
    /// </summary>
    internal struct Transform
    {
        public double Value1, Value2, Value3, Value4, Value5, Value6;
        public MarketRegime Regime;
    }
}
