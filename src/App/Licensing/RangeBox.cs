/*
 * An immutable rectangle of four doubles; the constructor takes the edges in the order left, top,
 * right, bottom.
 */
namespace App.Licensing;

public readonly struct RangeBox
{
    public readonly double Left;
    public readonly double Top;
    public readonly double Right;
    public readonly double Bottom;

    public RangeBox(double left, double top, double right, double bottom)
    {
        Left = left; Top = top; Right = right; Bottom = bottom;
    }
}
