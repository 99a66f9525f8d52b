// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradingPlatform.BusinessLayer.History.Aggregations;

namespace TradingPlatform.BusinessLayer
{
    public interface IHistoryItem
    {
        DateTime TimeLeft { get; }
        VolumeAnalysisData VolumeAnalysisData { get; }
        double this[PriceType priceType] { get; }
    }

    public abstract class HistoryItem : IHistoryItem
    {
        protected HistoryItem(DateTime timeLeft, DateTime timeRight) { TimeLeft = timeLeft; TimeRight = timeRight; }
        public DateTime TimeLeft { get; }
        public DateTime TimeRight { get; }
        public VolumeAnalysisData VolumeAnalysisData { get; internal set; }
        internal System.Drawing.Color? BarColor { get; set; }

        public abstract double this[PriceType priceType] { get; }
    }

    public class HistoryItemBar : HistoryItem
    {
        public HistoryItemBar(DateTime timeLeft, DateTime timeRight, double open, double high, double low, double close, double volume) : base(timeLeft, timeRight)
        {
            Open = open; High = high; Low = low; Close = close; Volume = volume;
        }
        public double Open { get; }
        public double High { get; private set; }
        public double Low { get; private set; }
        public double Close { get; private set; }
        public double Volume { get; private set; }

        internal void Merge(double high, double low, double close, double volume)
        {
            High = Math.Max(High, high); Low = Math.Min(Low, low); Close = close; Volume += volume;
        }

        public override double this[PriceType priceType] =>
            priceType == PriceType.Open ? Open : priceType == PriceType.High ? High : priceType == PriceType.Low ? Low
            : priceType == PriceType.Last ? Close : priceType == PriceType.Volume ? Volume : double.NaN;
    }

    public class HistoryItemLast : HistoryItem
    {
        public HistoryItemLast(DateTime time, double price, double volume, AggressorFlag aggressorFlag = AggressorFlag.None) : base(time, time)
        {
            Price = price; Volume = volume; AggressorFlag = aggressorFlag;
        }
        public double Price { get; }
        public double Volume { get; }
        public AggressorFlag AggressorFlag { get; }
        public override double this[PriceType priceType] =>
            priceType == PriceType.Volume ? Volume : priceType == PriceType.Bid || priceType == PriceType.Ask ? double.NaN : Price;
    }

    public class HistoryItemTick : HistoryItem
    {
        public HistoryItemTick(DateTime time, double bid, double ask) : base(time, time) { Bid = bid; Ask = ask; }
        private double Bid { get; }
        private double Ask { get; }
        public override double this[PriceType priceType] =>
            priceType == PriceType.Bid ? Bid : priceType == PriceType.Ask ? Ask : priceType == PriceType.Volume ? double.NaN : (Bid + Ask) / 2;
    }

    public class HistoryEventArgs : EventArgs
    {
        public HistoryEventArgs(IHistoryItem historyItem) { HistoryItem = historyItem; }
        public IHistoryItem HistoryItem { get; }
    }

    public class HistoricalData : IDisposable
    {
        private readonly Symbol symbol;
        private readonly List<IHistoryItem> items;
        private readonly List<Indicator> attached = new List<Indicator>();
        private bool priceLevels;

        internal HistoricalData(Symbol symbol, HistoryAggregation aggregation, DateTime fromTime, List<IHistoryItem> items)
        {
            this.symbol = symbol; Aggregation = aggregation; FromTime = fromTime; this.items = items;
        }

        public HistoryAggregation Aggregation { get; }
        public DateTime FromTime { get; }
        public IVolumeAnalysisCalculationProgress VolumeAnalysisCalculationProgress { get; private set; }
        public event EventHandler<HistoryEventArgs> NewHistoryItem;
        public int Count { get { lock (items) return items.Count; } }
        public Indicator[] AttachedIndicators { get { lock (attached) return attached.ToArray(); } }

        // Offset 0 is the newest item from End and the oldest from Begin; null outside the data.
        public IHistoryItem this[int offset, SeekOriginHistory origin = SeekOriginHistory.End]
        {
            get
            {
                lock (items)
                {
                    int i = origin == SeekOriginHistory.End ? items.Count - 1 - offset : offset;
                    return i >= 0 && i < items.Count ? items[i] : null;
                }
            }
        }

        public DateTime Time(int offset = 0) => this[offset]?.TimeLeft ?? default(DateTime);
        public double Open(int offset = 0) => this[offset]?[PriceType.Open] ?? double.NaN;
        public double High(int offset = 0) => this[offset]?[PriceType.High] ?? double.NaN;
        public double Low(int offset = 0) => this[offset]?[PriceType.Low] ?? double.NaN;
        public double Close(int offset = 0) => this[offset]?[PriceType.Last] ?? double.NaN;
        public double Volume(int offset = 0) => this[offset]?[PriceType.Volume] ?? double.NaN;

        public void Dispose() { lock (symbol.Trades) symbol.Live.Remove(this); }

        internal void Attach(Indicator indicator) { lock (attached) attached.Add(indicator); }
        internal void Detach(Indicator indicator) { lock (attached) attached.Remove(indicator); }

        // A new trade extends the newest bar or opens the next one; tick histories add the trade itself.
        internal void AddTrade(HistoryItemLast trade)
        {
            IHistoryItem added = null;
            lock (items)
            {
                if (Aggregation is HistoryAggregationTime time)
                {
                    var bar = items.Count > 0 ? (HistoryItemBar)items[items.Count - 1] : null;
                    if (bar == null || trade.TimeLeft >= bar.TimeRight) items.Add(added = bar = time.NewBar(trade.TimeLeft, trade.Price));
                    bar.Merge(trade.Price, trade.Price, trade.Price, trade.Volume);
                    if (VolumeAnalysisCalculationProgress != null) (bar.VolumeAnalysisData ?? (bar.VolumeAnalysisData = new VolumeAnalysisData())).Add(trade, priceLevels);
                }
                else if (Aggregation is HistoryAggregationTick) items.Add(added = trade);
                else return;
            }
            if (added != null) NewHistoryItem?.Invoke(this, new HistoryEventArgs(added));
            foreach (var indicator in AttachedIndicators) indicator.Update(added != null ? UpdateReason.NewBar : UpdateReason.NewTick);
        }

        // Buy/sell volume per bar (and per price when asked) from the symbol's trades inside each bar.
        internal IVolumeAnalysisCalculationProgress CalculateVolumeAnalysis(bool calculatePriceLevels)
        {
            HistoryItemLast[] trades;
            lock (symbol.Trades) trades = symbol.Trades.ToArray();
            lock (items)
            {
                priceLevels = calculatePriceLevels;
                int j = 0;
                foreach (var bar in items.OfType<HistoryItemBar>())
                {
                    var va = new VolumeAnalysisData();
                    while (j < trades.Length && trades[j].TimeLeft < bar.TimeLeft) j++;
                    for (; j < trades.Length && trades[j].TimeLeft < bar.TimeRight; j++) va.Add(trades[j], calculatePriceLevels);
                    bar.VolumeAnalysisData = va;
                }
                return VolumeAnalysisCalculationProgress = new CalculationProgress();
            }
        }
    }

    public abstract class HistoryAggregation { }

    public class HistoryAggregationTick : HistoryAggregation
    {
        /// <summary>
        /// The history type is dropped in this stub, so a tick history always holds trades. On the
        /// platform, the type chooses between trades and bid/ask quotes.
        /// </summary>
        public HistoryAggregationTick(HistoryType historyType) { }
        public override string ToString() => "Tick";
    }

    public class HistoryAggregationPowerTrades : HistoryAggregation
    {
        public HistoryAggregationPowerTrades(HistoryAggregationPowerTradesParameters parameters) { }
        public override string ToString() => "Power trades";
    }

    public class HistoryAggregationPowerTradesParameters
    {
        public int TotalVolume { get; set; }
        public int MinTradeVolume { get; set; }
        public int MaxTradeVolume { get; set; }
        public double TimeInterval { get; set; }
        public int MinZoneHeight { get; set; }
        public int MaxZoneHeight { get; set; }
        public double DeltaFilter { get; set; }
        public double BasisRatioFilter { get; set; }
        public double BasisVolumeInterval { get; set; }
    }

    public class HistoryRequestParameters
    {
        public Symbol Symbol { get; set; }
        public HistoryAggregation Aggregation { get; set; }
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }

    public struct Period
    {
        public static readonly Period TICK1 = new Period(BasePeriod.Tick, 1);
        public static readonly Period MIN1 = new Period(BasePeriod.Minute, 1);
        public static readonly Period MIN5 = new Period(BasePeriod.Minute, 5);
        public static readonly Period MIN15 = new Period(BasePeriod.Minute, 15);
        internal readonly BasePeriod BasePeriod;
        internal readonly int Multiplier;
        public Period(BasePeriod basePeriod, int periodMultiplier) { BasePeriod = basePeriod; Multiplier = periodMultiplier; }
        public override string ToString() => Multiplier + " " + BasePeriod;
    }

    public class VolumeAnalysisData
    {
        public VolumeAnalysisItem Total { get; } = new VolumeAnalysisItem();
        public Dictionary<double, VolumeAnalysisItem> PriceLevels { get; } = new Dictionary<double, VolumeAnalysisItem>();

        internal void Add(HistoryItemLast trade, bool priceLevels)
        {
            Total.Add(trade);
            if (!priceLevels) return;
            if (!PriceLevels.TryGetValue(trade.Price, out var level)) PriceLevels[trade.Price] = level = new VolumeAnalysisItem();
            level.Add(trade);
        }
    }

    public class VolumeAnalysisItem
    {
        public double Volume { get; private set; }
        public double BuyVolume { get; private set; }
        public double SellVolume { get; private set; }
        public double BuyTrades { get; private set; }
        public double SellTrades { get; private set; }
        public double Delta => BuyVolume - SellVolume;
        public double MaxDelta { get; private set; }
        public double MinDelta { get; private set; }

        internal void Add(HistoryItemLast trade)
        {
            Volume += trade.Volume;
            if (trade.AggressorFlag == AggressorFlag.Buy) { BuyVolume += trade.Volume; BuyTrades++; }
            else if (trade.AggressorFlag == AggressorFlag.Sell) { SellVolume += trade.Volume; SellTrades++; }
            MaxDelta = Math.Max(MaxDelta, Delta);
            MinDelta = Math.Min(MinDelta, Delta);
        }
    }

    public class VolumeAnalysisCalculationParameters { public bool CalculatePriceLevels { get; set; } }

    public interface IVolumeAnalysisCalculationProgress
    {
        int ProgressPercent { get; }
        VolumeAnalysisCalculationState State { get; }
        void Wait(CancellationToken token);
    }

    // The calculation runs inside CalculateProfile, so its progress is complete when handed out.
    public class CalculationProgress : IVolumeAnalysisCalculationProgress
    {
        /// <summary>
        /// Always 100 and finished in this stub, because the work is done before the progress
        /// object is returned. On the platform, volume analysis runs in the background, and its
        /// progress climbs while the state still reports processing.
        /// </summary>
        public int ProgressPercent => 100;
        public VolumeAnalysisCalculationState State => VolumeAnalysisCalculationState.Finished;
        /// <summary>
        /// This wait returns at once unless the token is already cancelled. The platform's wait
        /// blocks until the calculation ends or the token is cancelled.
        /// </summary>
        public void Wait(CancellationToken token) => token.ThrowIfCancellationRequested();
    }

    public class VolumeAnalysisManager
    {
        public IVolumeAnalysisCalculationProgress CalculateProfile(HistoricalData historicalData, VolumeAnalysisCalculationParameters parameters) =>
            historicalData.CalculateVolumeAnalysis(parameters.CalculatePriceLevels);
    }
}

namespace TradingPlatform.BusinessLayer.History.Aggregations
{
    // Bars of a fixed time span (minutes), aligned on multiples of the span.
    public class HistoryAggregationTime : HistoryAggregation
    {
        private readonly Period period;
        public HistoryAggregationTime(Period period) { this.period = period; }
        internal HistoryItemBar NewBar(DateTime time, double open)
        {
            // Every period is taken as that many minutes here, whatever its base period. The
            // platform also builds second, hour and day bars from their own base periods.
            long span = TimeSpan.FromMinutes(period.Multiplier).Ticks;
            var left = new DateTime(time.Ticks - time.Ticks % span, time.Kind);
            return new HistoryItemBar(left, left.AddTicks(span), open, open, open, open, 0);
        }
        public override string ToString() => period.ToString();
    }
}

namespace TradingPlatform.BusinessLayer.PowerTrades
{
    public interface IPowerTradesHistoryItem
    {
        DateTime LeftTime { get; }
        DateTime RightTime { get; }
        double Cumulative { get; }
        double DeltaPercent { get; }
        double MaxPrice { get; }
        double MinPrice { get; }
    }
}
