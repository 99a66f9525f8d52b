namespace App.Licensing
{
    /// <summary>
    /// Kind of a CacheWindow. The bar-building kinds that have no text form of their own follow
    /// the window kinds.
    /// </summary>
    public enum WindowKind
    {
        Time, Ticks, Volume, Range, Blocks, WeightedBlocks, Bars, Percent, Swings, Pivots, Sessions, Segments,
        Renko, RenkoWicks, Reversal, PointAndFigure, LineBreak, PriceChange, Delta
    }

    /// <summary>
    /// The window kinds as the bar builder names them: a tick or swing bar is a Ticks or Swings window.
    /// </summary>
    public static class BarKind
    {
        public const WindowKind Time = WindowKind.Time, Tick = WindowKind.Ticks, Volume = WindowKind.Volume, Range = WindowKind.Range,
            Renko = WindowKind.Renko, RenkoWicks = WindowKind.RenkoWicks, Reversal = WindowKind.Reversal, PointAndFigure = WindowKind.PointAndFigure,
            Swing = WindowKind.Swings, LineBreak = WindowKind.LineBreak, PriceChange = WindowKind.PriceChange, Delta = WindowKind.Delta;
    }
}
