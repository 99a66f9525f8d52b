/*
 * Immutable value types that carry trades, candles and level touches between the feed and the
 * trackers, plus the enum of profile level kinds.
 */
namespace Contracts;

using System;

public readonly struct TradeTick
{
    public readonly DateTime Time;
    public readonly double Price;
    public readonly double Volume;
    /// <summary>
    /// LevelTracker counts a positive side as buy volume, a negative side as sell volume, and 0 as
    /// neither.
    /// </summary>
    public readonly int Side;

    public TradeTick(DateTime time, double price, double volume, int side)
    {
        Time = time;
        Price = price;
        Volume = volume;
        Side = side;
    }
}

public readonly struct Candle
{
    public readonly DateTime Time;
    public readonly double Open;
    public readonly double High;
    public readonly double Low;
    public readonly double Close;
    public readonly double Volume;
    public readonly double BidVolume;
    public readonly double AskVolume;

    /// <summary>
    /// Bid and ask volume are set to zero.
    /// </summary>
    public Candle(DateTime time, double open, double high, double low, double close, double volume)
    {
        Time = time;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        BidVolume = 0;
        AskVolume = 0;
    }

    public Candle(DateTime time, double open, double high, double low, double close, double volume, double bidVolume, double askVolume)
    {
        Time = time;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        BidVolume = bidVolume;
        AskVolume = askVolume;
    }
}

public readonly struct PriceTouch
{
    public readonly DateTime Time;
    public readonly LevelKind Source;
    public readonly double Price;
    public readonly double Quantity;
    public readonly int Strength;
    /// <summary>
    /// LevelTracker turns zero or positive into +1 and negative into -1.
    /// </summary>
    public readonly int Direction;
    public readonly string Label;

    public PriceTouch(DateTime time, LevelKind source, double price, double quantity, int strength, int direction, string label)
    {
        Time = time;
        Source = source;
        Price = price;
        Quantity = quantity;
        Strength = strength;
        Direction = direction;
        Label = label;
    }
}

/// <summary>A and a are the short names TradeBook uses for the first two levels.</summary>
public enum LevelKind
{
    PointOfControl,
    ValueAreaHigh,
    ValueAreaLow,
    /// <summary>
    /// The aliases share their underlying values, so A compares equal to PointOfControl and
    /// switches on them reach the same cases.
    /// </summary>
    A = PointOfControl,
    a = ValueAreaHigh
}
