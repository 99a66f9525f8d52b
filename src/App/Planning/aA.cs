namespace App.Planning
{
    using System.Drawing;

    internal struct Extent
    {
        public double Value1, Value2, Value3, Value4, Value5, Value6;
        public string Text;
    }

    /// <summary>
    /// An unassigned colour is default(Color), which equals Color.Empty and has zero alpha, so it
    /// draws nothing. Set every field before drawing.
    /// </summary>
    internal struct ColorScheme
    {
        public Color Color1,
            Color2,
            Color3,
            Color4,
            Color5,
            Color6,
            Color7,
            Color8,
            Color9,
            Color10,
            Color11,
            Color12,
            Color13,
            Color14;
    }

    /// <summary>
    /// Text is null until assigned.
    /// </summary>
    internal struct Offsets
    {
        public double Value1, Value2, Value3, Value4;
        public string Text;
    }
}
