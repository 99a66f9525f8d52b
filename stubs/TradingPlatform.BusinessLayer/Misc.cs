// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
namespace TradingPlatform.BusinessLayer
{
    public enum AggregateMethod { None, ByPriceLVL }
    public enum AggressorFlag { None, Buy, Sell }
    public enum BasePeriod { Tick, Minute }
    public enum ConnectionState { Disconnected, Connected }
    public enum HistoryType { Last }
    public enum LineStyle { Solid, Dash, Dot, DashDot, Points }
    public enum OrderStatus { Opened, PartiallyFilled }
    public enum OrderTypeBehavior { Market, Limit, Stop, StopLimit }
    public enum PriceType { Open, High, Low, Last, Volume, Bid, Ask }
    public enum QuotePriceType { Bid, Ask }
    public enum SeekOriginHistory { Begin, End }
    public enum SessionType { Regular }
    public enum Side { Buy, Sell }
    public enum TickDirection { None, Up, Down }
    public enum VisibilityMode { Show, Hide, Expanded }
    // The calculation here runs to its end at once; the code names the end state both ways.
    public enum VolumeAnalysisCalculationState { Finished, Completed = Finished }
    public enum UpdateReason { HistoricalBar, NewBar, NewTick }
}

namespace TradingPlatform.BusinessLayer.Native
{
    // Same values as System.Windows.Forms.MouseButtons, so a host can cast.
    public enum NativeMouseButtons { None = 0, Left = 0x100000, Right = 0x200000, Middle = 0x400000 }
}

// Namespaces the plug-in imports without taking a type from them.
namespace TradingPlatform.BusinessLayer.Integration { internal static class Anchor { } }
namespace TradingPlatform.BusinessLayer.Presentation { internal static class Anchor { } }
namespace TradingPlatform.BusinessLayer.Continuation { internal static class Anchor { } }
