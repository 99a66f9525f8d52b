/*
 * Mutable data holders for the trading side: order requests, position snapshots, strategy context
 * and state, risk indicator instances, order state and markers, market data rows and alert
 * settings. None of these types has behaviour beyond field initialisers and alias properties. Each
 * alias reads, and sometimes writes, an existing member under a second name, so both names always
 * see the same value or object. Unset values follow a convention: NaN for prices,
 * DateTime.MinValue for times, -1 for several indices and ids, and empty or resource-supplied
 * strings for text.
 */
using System;
using System.Collections.Generic;
using App.Planning;
using Model;
using TextResources = Resources.TextResources;

namespace Trading
{
    internal sealed class OrderRequest
    {
        public DateTime Time;
        public string Symbol = string.Empty;
        public string Account = string.Empty;
        /// <summary>
        /// Status starts at EventSeverity.None and the strings start empty, never null.
        /// </summary>
        public EventSeverity Status = EventSeverity.None;
        public string Comment = string.Empty;
    }

    internal sealed class PositionSnapshot
    {
        public DateTime Time;
        public bool IsBuy;
        public bool IsOpen;
        public bool IsClosed;
        public int Quantity;
        public int Leverage;
        public int Direction;
        public bool IsHedged;
        public bool IsLong;
        /// <summary>
        /// NaN marks a price that has not been set. NaN compares false with everything, itself
        /// included, so a reader has to test it with double.IsNaN rather than by equality.
        /// </summary>
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public double TakePrice = double.NaN;
        public double ExitPrice = double.NaN;
        public double Pnl = double.NaN;
        public double Swap = double.NaN;
    }

    internal sealed class StrategyContext
    {
        public int BarIndex;
        public int TickIndex;
        /// <summary>
        /// Readonly object used as a lock. A returns this same object, so locking through either
        /// name takes the same monitor.
        /// </summary>
        public readonly object SyncRoot = new object();
        public readonly Dictionary<int, IndicatorState> OrdersById = new Dictionary<int, IndicatorState>();
        public readonly List<PivotLevel> OpenOrders = new List<PivotLevel>();
        public readonly List<PivotLevel> ClosedOrders = new List<PivotLevel>();
        public readonly Dictionary<SignalBand, Zone> Positions = new Dictionary<SignalBand, Zone>();
        public readonly List<Zone> Fills = new List<Zone>();
        /// <summary>
        /// Fixed length of three. Each slot holds the default value of CooldownState until
        /// something assigns it.
        /// </summary>
        public readonly CooldownState[] Slots = new CooldownState[3];
        /// <summary>
        /// Starts at 1, not 0, and B reads and writes this same field.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// Each context gets its own Transform with Regime set to Unknown. Assigning through hlm
        /// replaces this object for every reader of Settings.
        /// </summary>
        public Transform Settings = new Transform { Regime = MarketRegime.Unknown };
        public int hll;

        // The same members as the signal engine names them.
        public object A => SyncRoot;
        public Dictionary<int, IndicatorState> hlf => OrdersById;
        public List<PivotLevel> hlg => OpenOrders;
        public List<PivotLevel> a => ClosedOrders;
        public Dictionary<SignalBand, Zone> hlh => Positions;
        public List<Zone> hli => Fills;
        public CooldownState[] hlj => Slots;
        public CooldownState[] CooldownStates => Slots;
        /// <summary>
        /// Read-write alias, so assigning hlk changes BarIndex.
        /// </summary>
        public int hlk { get => BarIndex; set => BarIndex = value; }
        public int B { get => Version; set => Version = value; }
        public Transform hlm { get => Settings; set => Settings = value; }
    }

    internal sealed class StrategyState
    {
        public PositionState Current;
        public PositionState Last;
        public PositionState Pending;
        public PositionState Reference;
        public int Step;
        public int Phase;
        public int Attempts;
        public int Retries;
        public int Cursor;
        public int Index;
        public int Limit;
        public bool IsRunning;
        public double Threshold;
        public int Tier;
        public int Rank;
        public bool IsPaused;
        public bool IsArmed;
        public bool IsTriggered;
        public bool IsCancelled;
        public bool IsReady;
        public bool IsEnabled;
        public bool IsSynced;
        public bool IsDirty;
        public bool IsLoaded;
        public int Generation;
        public readonly List<SessionSnapshot> Orders = new List<SessionSnapshot>();
        /// <summary>
        /// Keyed and sorted by time, so enumeration runs from oldest to newest. Add throws on a
        /// duplicate time, while the indexer overwrites the entry.
        /// </summary>
        public readonly SortedDictionary<DateTime, SessionTracker> TimeLine = new SortedDictionary<DateTime, SessionTracker>();
        public readonly List<W> Snapshots = new List<W>();
        public DateTime LastUpdate = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 puts these below any list index, so they begin by pointing at no element.
        /// </summary>
        public int LastOrderIndex = -1;
        public int LastBarIndex = -1;
        public int LastTickIndex = -1;
        public int LastPositionIndex = -1;
        public string Account = string.Empty;
        public string Instrument = string.Empty;
        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;
        /// <summary>
        /// Any &lt; or &gt; test against these NaN bounds is false until a number is stored in
        /// them.
        /// </summary>
        public double MinPrice = double.NaN;
        public double MaxPrice = double.NaN;
        public DateTime ExpiryTime = DateTime.MinValue;
        public string Note = string.Empty;
        public DateTime CreatedAt = DateTime.MinValue;
        public DateTime ModifiedAt = DateTime.MinValue;
        /// <summary>
        /// Prefix and Header both take DefaultHeader. Each resource default is fetched again for
        /// every new instance, because field initialisers run on each construction.
        /// </summary>
        public string Prefix = TextResources.DefaultHeader();
        public string Suffix = string.Empty;
        public string Separator = TextResources.DefaultSeparator();
        public string Header = TextResources.DefaultHeader();
        public string Footer = TextResources.DefaultFooter();
        public string Tag = TextResources.DefaultTag();
        public string Label = TextResources.DefaultLabel();
        public string Key = TextResources.DefaultKey();
        public string Mode = string.Empty;
        public string Source = string.Empty;
        public DateTime ClosedAt = DateTime.MinValue;
        public readonly List<OrderRequest> Requests = new List<OrderRequest>();
        public readonly List<PositionSnapshot> PositionSnapshots = new List<PositionSnapshot>();
        public int hlx;

        // The fast, slow and anchored composite profiles and the history under the names the
        // composite stage uses.
        public PositionState hlp => Current;
        public PositionState a => Last;
        public PositionState B => Pending;
        public int c => Index;
        public int D => Limit;
        /// <summary>
        /// History returns the PositionSnapshots list itself, so items added through either name
        /// appear in both.
        /// </summary>
        public List<PositionSnapshot> History => PositionSnapshots;
    }

    internal sealed class RiskLimits
    {
        /// <summary>
        /// Each RiskLimits builds three new IndicatorInstance objects named from the resources,
        /// with Level starting at -1 and Since at DateTime.MinValue.
        /// </summary>
        public readonly IndicatorInstance Primary = new IndicatorInstance(TextResources.PrimaryIndicatorName());
        public readonly IndicatorInstance Secondary = new IndicatorInstance(TextResources.SecondaryIndicatorName());
        public readonly IndicatorInstance Tertiary = new IndicatorInstance(TextResources.TertiaryIndicatorName());
        public int Level = -1;
        public DateTime Since = DateTime.MinValue;
    }

    internal sealed class OrderState
    {
        public IndicatorState Order;
        public int Quantity;
        public int Filled;
        public double Price;
        public bool IsMarket;
        public int Side;
        public double Slippage;
        public bool IsConfirmed;
        public double Fee;
        public double Commission;
        /// <summary>
        /// Id, Attempts and Revision start at -1 rather than 0, so a new instance can be told apart
        /// from one where zero was assigned.
        /// </summary>
        public int Id = -1;
        public string Symbol = string.Empty;
        public DateTime OpenedAt = DateTime.MinValue;
        public DateTime SubmittedAt = DateTime.MinValue;
        public string Comment = string.Empty;
        public int Attempts = -1;
        public string Tag = string.Empty;
        public string Route = string.Empty;
        public DateTime ExpiresAt = DateTime.MinValue;
        public int Revision = -1;
        public string Reason = string.Empty;
        public IndicatorState A => Order;
        /// <summary>
        /// Read-write alias over SubmittedAt, whereas A only reads Order.
        /// </summary>
        public DateTime a { get => SubmittedAt; set => SubmittedAt = value; }
        public string hnh, FiredCandleTimeLocal;
    }

    internal sealed class OrderMarker
    {
        public PlanState Kind;
        public int Index;
        public Profile Owner;
        /// <summary>
        /// New markers are visible until this is cleared. A and Composite both return Kind.
        /// </summary>
        public bool IsVisible = true;
        public PlanState A => Kind;
        public PlanState Composite => Kind;
    }

    public sealed class TickData
    {
        public DateTime Time;
        public double Bid;
        public double Ask;
        public bool IsUp;
        public bool IsDown;
        public int Volume;
        public bool IsNew;
        /// <summary>
        /// Spread and Mid are stored fields, not computed from Bid and Ask here, so they keep
        /// whatever value was last assigned.
        /// </summary>
        public double Spread;
        public double Mid;
    }

    public sealed class CandleData
    {
        public DateTime Time;
        public int Count;
        public double Open;
        public double Close;
        public double High;
    }

    public sealed class QuoteData
    {
        public DateTime Time;
        public bool IsSession;
        public double Value;
        public double Last;
    }

    internal sealed class AlertSettings
    {
        public KeyLevelKind Source;
        public double Price;
        public double Weight;
        /// <summary>
        /// Title and Message start with the resource default name rather than null.
        /// </summary>
        public string Title = TextResources.DefaultSymbolName();
        public string Message = TextResources.DefaultSymbolName();
    }

    internal sealed class AlertTemplate
    {
        public double Left;
        public double Top;
        public double Right;
        public double Bottom;
        public double Width;
        public double Height;
        public int Count;
        /// <summary>
        /// Format starts with the resource default name rather than null, and the other numeric
        /// fields start at zero.
        /// </summary>
        public string Format = TextResources.DefaultSymbolName();
    }
}
