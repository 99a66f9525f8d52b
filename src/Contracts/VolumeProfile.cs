/*
 * Result of ProfileBuilder2.BuildProfile: level prices, opening range, per-bin counts and letters,
 * and an Error text set when building failed.
 */
namespace Contracts;

using System;

/// <summary>
/// Index is the absolute bin number, Price its lower edge, Count how many candles crossed it, and
/// Label their letters in bar order.
/// </summary>
public readonly struct PriceBin
{
    public readonly long Index;
    public readonly double Price;
    public readonly int Count;
    public readonly string Label;

    public PriceBin(long index, double price, int count, string label)
    {
        Index = index;
        Price = price;
        Count = count;
        Label = label;
    }
}

public sealed class VolumeProfile
{
    public double PointOfControl;
    public double ValueAreaHigh;
    public double ValueAreaLow;
    public double OpeningHigh;
    public double OpeningLow;
    public double HighestBin;
    public double LowestBin;
    public int BarCount;
    public int TotalBinCount;
    public int OpeningBarCount;

    /// <summary>
    /// Requires an Error of length zero and at least one bin.
    /// </summary>
    public bool IsValid => Error.Length == 0 && Bins.Length != 0;

    public PriceBin[] Bins = Array.Empty<PriceBin>();
    public double[] SingleTouchPrices = Array.Empty<double>();
    public string Profile = Resources.TextResources.DefaultSymbolName();
    public string Error = Resources.TextResources.DefaultSymbolName();
}
