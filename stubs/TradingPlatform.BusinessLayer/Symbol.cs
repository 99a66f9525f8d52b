// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer.History.Aggregations;
using TradingPlatform.BusinessLayer.Licence;

namespace TradingPlatform.BusinessLayer
{
    public class Symbol
    {
        // The host loads history here (oldest first) before it starts; PushLast appends to Trades.
        public readonly List<HistoryItemBar> Bars = new List<HistoryItemBar>();
        public readonly List<HistoryItemLast> Trades = new List<HistoryItemLast>();
        internal readonly List<HistoricalData> Live = new List<HistoricalData>();

        public Symbol(string name, double tickSize)
        {
            Name = name;
            TickSize = tickSize;
            DepthOfMarket = new DepthOfMarket(this);
        }

        public string Name { get; set; }
        public string Root { get; set; }
        public double TickSize { get; set; }
        public double LotSize { get; set; } = 1;
        public string ConnectionId { get; set; }
        public DateTime ExpirationDate { get; set; }
        public Asset QuotingCurrency { get; set; }
        public ISessionsContainer CurrentSessionsInfo { get; set; }
        public double Bid { get; set; }
        public double Ask { get; set; }
        public double Last { get; set; }
        public double LastSize { get; set; }
        public double? Change { get; set; }
        public double? ChangePercentage { get; set; }
        public DepthOfMarket DepthOfMarket { get; }

        public event Action<Symbol, Last> NewLast;
        public event Action<Symbol, Quote> NewQuote;
        public event Action<Symbol, Level2Quote, DOMQuote> NewLevel2;

        public double CalculateTicks(double fromPrice, double toPrice) => (toPrice - fromPrice) / TickSize;

        // A trade: kept in Trades, raised as NewLast, then added to every open-ended history of this symbol.
        public void PushLast(Last last)
        {
            var item = new HistoryItemLast(last.Time, last.Price, last.Size, last.AggressorFlag);
            HistoricalData[] live;
            lock (Trades) { Trades.Add(item); live = Live.ToArray(); }
            Last = last.Price;
            LastSize = last.Size;
            NewLast?.Invoke(this, last);
            foreach (var hd in live) hd.AddTrade(item);
        }

        public void PushQuote(Quote quote)
        {
            Bid = quote.Bid;
            Ask = quote.Ask;
            NewQuote?.Invoke(this, quote);
        }

        public void PushLevel2(Level2Quote quote)
        {
            var dom = DepthOfMarket.Apply(quote);
            NewLevel2?.Invoke(this, quote, dom);
        }

        public HistoricalData GetHistory(Period period, DateTime fromTime, DateTime toTime = default(DateTime)) =>
            GetHistory(period.BasePeriod == BasePeriod.Tick ? new HistoryAggregationTick(HistoryType.Last) : (HistoryAggregation)new HistoryAggregationTime(period), fromTime, toTime);

        /// <summary>
        /// The historyType argument is dropped in this stub, so bars always come from trades. The
        /// platform builds them from the chosen price type, such as bid or ask.
        /// </summary>
        public HistoricalData GetHistory(Period period, HistoryType historyType, DateTime fromTime, DateTime toTime = default(DateTime)) => GetHistory(period, fromTime, toTime);

        public HistoricalData GetHistory(HistoryRequestParameters parameters) => GetHistory(parameters.Aggregation, parameters.FromTime, parameters.ToTime);

        // Answers from Bars and Trades; toTime left at default means "up to now", and such a history keeps growing with PushLast.
        public HistoricalData GetHistory(HistoryAggregation aggregation, DateTime fromTime, DateTime toTime = default(DateTime))
        {
            if (aggregation is HistoryAggregationPowerTrades) { Core.Instance.Licences.Refuse(CoreLicenceKeys.PowerTrades); return null; }
            DateTime to = toTime == default(DateTime) ? DateTime.MaxValue : toTime;
            var items = new List<IHistoryItem>();
            lock (Trades)
            {
                if (aggregation is HistoryAggregationTime time)
                {
                    DateTime end = Bars.Count > 0 ? Bars[Bars.Count - 1].TimeRight : DateTime.MinValue;
                    HistoryItemBar bar = null;
                    foreach (var b in Bars.Concat(Trades.Where(t => t.TimeLeft >= end).Select(t => new HistoryItemBar(t.TimeLeft, t.TimeLeft, t.Price, t.Price, t.Price, t.Price, t.Volume))))
                    {
                        if (bar == null || b.TimeLeft >= bar.TimeRight) items.Add(bar = time.NewBar(b.TimeLeft, b.Open));
                        bar.Merge(b.High, b.Low, b.Close, b.Volume);
                    }
                    items.RemoveAll(i => ((HistoryItem)i).TimeRight <= fromTime || i.TimeLeft >= to);
                }
                else items.AddRange(Trades.Where(t => t.TimeLeft >= fromTime && t.TimeLeft < to));
                var hd = new HistoricalData(this, aggregation, fromTime, items);
                if (toTime == default(DateTime)) Live.Add(hd);
                return hd;
            }
        }
    }

    public class Last
    {
        public Last(DateTime time, double price, double size, AggressorFlag aggressorFlag = AggressorFlag.None)
        {
            Time = time; Price = price; Size = size; AggressorFlag = aggressorFlag;
        }
        public DateTime Time { get; }
        public double Price { get; }
        public double Size { get; }
        public AggressorFlag AggressorFlag { get; }
        public TickDirection TickDirection { get; set; }
    }

    public class Quote
    {
        public Quote(DateTime time, double bid, double bidSize, double ask, double askSize)
        {
            Time = time; Bid = bid; BidSize = bidSize; Ask = ask; AskSize = askSize;
        }
        public DateTime Time { get; }
        public double Bid { get; }
        public double BidSize { get; }
        public double Ask { get; }
        public double AskSize { get; }
        public TickDirection BidTickDirection { get; set; }
        public TickDirection AskTickDirection { get; set; }
    }

    // One book row: an order when Id is set, else the price level of that side. Closed or size 0 removes it.
    public class Level2Quote
    {
        public Level2Quote(QuotePriceType priceType, double price, double size, string id = null)
        {
            PriceType = priceType; Price = price; Size = size; Id = id;
        }
        public QuotePriceType PriceType { get; }
        public double Price { get; }
        public double Size { get; }
        public string Id { get; }
        public bool Closed { get; set; }
        public string Broker { get; set; }
        public double ImpliedSize { get; set; }
        public int NumberOrders { get; set; }
        public long Priority { get; set; }
    }

    public class DOMQuote
    {
        public List<Level2Quote> Bids { get; } = new List<Level2Quote>();
        public List<Level2Quote> Asks { get; } = new List<Level2Quote>();
    }

    public class Level2Item
    {
        public string Id { get; set; }
        public double Price { get; set; }
        public double Size { get; set; }
        public DateTime QuoteTime { get; set; }
        public Level2Item[] DetailedLevels { get; set; }
    }

    public class GetLevel2ItemsParameters
    {
        public AggregateMethod AggregateMethod { get; set; }
        public bool GetMBOItems { get; set; }
        public int LevelsCount { get; set; }
        public bool CalculateCumulative { get; set; }
        public double CustomTickSize { get; set; }
    }

    public class DepthOfMarketAggregatedCollections
    {
        public Level2Item[] Bids { get; set; }
        public Level2Item[] Asks { get; set; }
    }

    public class DepthOfMarket
    {
        private readonly Symbol symbol;
        private readonly Dictionary<string, (Level2Quote Q, DateTime T)> book = new Dictionary<string, (Level2Quote, DateTime)>();

        internal DepthOfMarket(Symbol symbol) { this.symbol = symbol; }

        // Best first: highest bid, lowest ask.
        private IEnumerable<(Level2Quote Q, DateTime T)> Side(QuotePriceType side) =>
            book.Values.Where(e => e.Q.PriceType == side).OrderBy(e => side == QuotePriceType.Bid ? -e.Q.Price : e.Q.Price);

        internal DOMQuote Apply(Level2Quote q)
        {
            lock (book)
            {
                string key = q.Id ?? q.PriceType + ":" + q.Price.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                if (q.Closed || q.Size <= 0) book.Remove(key); else book[key] = (q, DateTime.UtcNow);
                var dom = new DOMQuote();
                dom.Bids.AddRange(Side(QuotePriceType.Bid).Select(e => e.Q));
                dom.Asks.AddRange(Side(QuotePriceType.Ask).Select(e => e.Q));
                return dom;
            }
        }

        public DepthOfMarketAggregatedCollections GetDepthOfMarketAggregatedCollections(GetLevel2ItemsParameters parameters)
        {
            // CalculateCumulative is never read in this stub, and its levels carry no running
            // total. The platform fills a cumulative size on each level when asked.
            lock (book) return new DepthOfMarketAggregatedCollections { Bids = Levels(QuotePriceType.Bid, parameters), Asks = Levels(QuotePriceType.Ask, parameters) };
        }

        // Rows grouped into price steps (bids down, asks up to the step), with the rows themselves as DetailedLevels.
        private Level2Item[] Levels(QuotePriceType side, GetLevel2ItemsParameters p)
        {
            double step = p.AggregateMethod == AggregateMethod.ByPriceLVL && p.CustomTickSize > 0 ? p.CustomTickSize : symbol.TickSize;
            var levels = Side(side).GroupBy(e => step <= 0 ? e.Q.Price : (side == QuotePriceType.Bid ? Math.Floor(Math.Round(e.Q.Price / step, 6)) : Math.Ceiling(Math.Round(e.Q.Price / step, 6))) * step)
                .Select(g => new Level2Item
                {
                    Price = g.Key,
                    Size = g.Sum(e => e.Q.Size),
                    QuoteTime = g.Max(e => e.T),
                    DetailedLevels = p.GetMBOItems ? g.Select(e => new Level2Item { Id = e.Q.Id, Price = e.Q.Price, Size = e.Q.Size, QuoteTime = e.T }).ToArray() : null
                });
            return (p.LevelsCount > 0 ? levels.Take(p.LevelsCount) : levels).ToArray();
        }
    }

    public interface ISession
    {
        string Name { get; }
        TimeSpan OpenTime { get; }
        TimeSpan CloseTime { get; }
        SessionType Type { get; }
    }

    public interface ISessionsContainer
    {
        TimeZoneInfo TimeZone { get; }
        ISession[] GetSessionsForDate(DateTime date);
    }

    public class TradingSession : ISession
    {
        public TradingSession(string name, TimeSpan openTime, TimeSpan closeTime, SessionType type = SessionType.Regular)
        {
            Name = name; OpenTime = openTime; CloseTime = closeTime; Type = type;
        }
        public string Name { get; }
        public TimeSpan OpenTime { get; }
        public TimeSpan CloseTime { get; }
        public SessionType Type { get; }
    }

    // The same sessions on every date, times of day in TimeZone.
    public class SessionsContainer : ISessionsContainer
    {
        private readonly ISession[] sessions;
        public SessionsContainer(TimeZoneInfo timeZone, params ISession[] sessions) { TimeZone = timeZone; this.sessions = sessions; }
        public TimeZoneInfo TimeZone { get; }
        /// <summary>
        /// The date is ignored here, so every day gets the same sessions. The platform gives each
        /// date its own sessions, so holidays and shortened days can differ.
        /// </summary>
        public ISession[] GetSessionsForDate(DateTime date) => (ISession[])sessions.Clone();
    }
}
