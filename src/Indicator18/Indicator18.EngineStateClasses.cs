/*
 * Holds the update-pipeline engines of Indicator18 and the small state classes behind them.
 * IDomSource turns each bar cursor into a RuntimeUpdatePlan, deciding from a cached plan state and
 * bar count whether composite, multi-timeframe and redraw work is due. OperationalHealthEngine
 * merges the multi-timeframe decision, the composite summary and the hold and cooldown times in an
 * OrderState into a Profile with a severity, reason, detail and badge, and caches it in
 * OrderMarker.Owner. CaptionUpdater builds the live-bar preview and first runs ShouldHold, which
 * moves the hold-until time before the profile is rebuilt. The remaining classes are field bags
 * whose Reset restores their construction values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Model;
using Trading;
using App.Planning;
using TextResources = Resources.TextResources;
using StrategyContext = Trading.StrategyContext;

namespace Indicator18;

public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, IIndicatorHost
{
    // Engines of the update pipeline and the panel renderer; the constructor builds them.
    private readonly IDomSource runtimeCoordinator;
    private readonly IDomLogger renderEngine;
    private readonly CaptionUpdater previewController;
    private readonly CompositeController compositeController;
    private readonly BarCache mtfController;
    private readonly OperationalHealthEngine operationalHealthEngine;
    private readonly IDomFormatter signalEvaluationEngine;

    // ===================== NESTED HELPER CLASSES =====================

    private sealed partial class CompositeController
    {
        /// <summary>
        /// Builds the multi-line composite text by joining lines with the resource separator. The
        /// order is: instrument, the upcoming-event summary, then one line each for the current,
        /// last and pending positions. If the level is missing, a fixed line is added and the
        /// method returns early. Otherwise zone, pocket and either distance or score lines follow.
        /// The storm count and flag from BuildSummary are discarded here.
        /// </summary>
        public string BuildText(CompositeLvn lvn, DateTime time)
        {
            System.Collections.Generic.List<string> keyLines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(context.State.Instrument)) { keyLines.Add(context.State.Instrument); }
            string upcomingEventSummary = this.BuildSummary(time, out int _, out bool _);
            if (!string.IsNullOrWhiteSpace(upcomingEventSummary)) { keyLines.Add(upcomingEventSummary); }
            AppendSummaryLine(keyLines, TextResources.aW(), context.State.Current);
            AppendSummaryLine(keyLines, TextResources.cX(), context.State.Last);
            AppendSummaryLine(keyLines, TextResources.Vb(), context.State.Pending);
            // Without a level, the zone, pocket, distance and score fields are never read.
            if (!lvn.HasLevel)
            {
                keyLines.Add(TextResources.aZG());
                return keyLines.Count > 0 ? string.Join(TextResources.OD(), keyLines.ToArray()) : TextResources.aFZ();
            }
            if (!string.IsNullOrWhiteSpace(lvn.ZoneLabel)) { keyLines.Add(TextResources.aZg() + lvn.ZoneLabel); }
            if (lvn.InPocket) { keyLines.Add(TextResources.aZH()); }
            // Distance is shown only when it is present and strictly positive. A zero or negative
            // distance falls through to the score line, if a score exists.
            if (lvn.HasDistance && lvn.Distance > 0D) { keyLines.Add(TextResources.aZh() + lvn.Distance.ToString(TextResources.DG()) + TextResources.aO()); }
            else if (lvn.HasScore) { keyLines.Add(TextResources.aZI() + lvn.Score.ToString(TextResources.bQ())); }
            return keyLines.Count > 0 ? string.Join(TextResources.OD(), keyLines.ToArray()) : TextResources.aFZ();
        }

        /// <summary>
        /// Adds up to two lines for one position. A null position gives a single placeholder line.
        /// Confidence of 0.5 or more takes the first label and 0.2 up to 0.5 takes the second, so
        /// 0.35 gets the second label and 0.1 gets none. A status line is added unless the status
        /// equals the resource text ordinally.
        /// </summary>
        private static void AppendSummaryLine(System.Collections.Generic.List<string> lines, string prefix, global::Model.PositionState position)
        {
            // A null list is ignored rather than thrown on.
            if (lines is null) { return; }
            if (position is null)
            {
                lines.Add(prefix + TextResources.aZi());
                return;
            }
            if (position.Confidence >= .5d) { lines.Add(prefix + TextResources.aZJ() + position.Confidence.ToString(TextResources.aZj())); }
            else if (position.Confidence >= .2d) { lines.Add(prefix + TextResources.aZK() + position.Confidence.ToString(TextResources.aZj())); }
            if (!string.Equals(position.Status, TextResources.JN(), System.StringComparison.Ordinal)) { lines.Add(prefix + TextResources.cA() + position.Status); }
        }

        /// <summary>
        /// A configured fast window of zero or less falls back to 4.
        /// </summary>
        private int GetFastWindow() => context.Config.Composite.FastWindow > 0 ? context.Config.Composite.FastWindow : 4;

        /// <summary>
        /// A configured slow window of zero or less falls back to 2.
        /// </summary>
        private int GetSlowWindow() => context.Config.Composite.SlowWindow > 0 ? context.Config.Composite.SlowWindow : 2;
    }

    /// <summary>
    /// Mutable per-event record. All fields are public and are written directly by the code that
    /// uses them.
    /// </summary>
    internal sealed class AbsorptionEvent
    {
        /// <summary>
        /// Always five flags, allocated per instance.
        /// </summary>
        public bool[] Flags = new bool[5];
        public Indicator18.AbsorptionSide Settings6;
        public int RunLength;
        public Indicator18.PriceMode WindowSettings;
        public double Hazard;
        public double Mean;
        public double Variance;
        public int Phase;
        public double Weight;
        public double Threshold;
        public double Score;
        public string Label = string.Empty;
    }

    /// <summary>
    /// Plain mutable regime record with no Reset of its own. A fresh instance is the zero state,
    /// apart from Label, which starts empty.
    /// </summary>
    internal sealed class RegimeState
    {
        public Indicator18.FillMode Profile;
        public bool IsActive;
        public int Bars;
        public bool IsConfirmed;
        public int Streak;
        public double Strength;
        public double Drift;
        public double Volatility;
        public int Age;
        public string Label = string.Empty;
    }

    /// <summary>
    /// State for a run-length model. RunProbabilities has one slot per run length up to
    /// MaxRunLength, and starts with all mass on run length zero.
    /// </summary>
    internal sealed class BocpdModel
    {
        public double HazardRate;
        public double[] RunProbabilities;
        public int MaxRunLength;
        public double Evidence;
        public double Prior;
        public int Position;
        public double Posterior;
        public int Cursor;

        public BocpdModel(double hazardRate, int maxRunLength)
        {
            // A hazard rate of zero or less is replaced by the class default, so the stored rate
            // is always positive.
            this.HazardRate = hazardRate > 0D ? hazardRate : BocpdDefaultHazardRate;
            // A maximum run length of zero or less becomes 500. That length also sizes
            // RunProbabilities, so it cannot change after construction.
            this.MaxRunLength = maxRunLength > 0 ? maxRunLength : 500;
            this.RunProbabilities = new double[MaxRunLength];
            this.RunProbabilities[0] = 1D;
            this.Evidence = 0D;
            this.Prior = 1D;
            this.Position = 0;
        }

        /// <summary>
        /// Returns the model to its construction state without reallocating. Posterior and Cursor,
        /// which the constructor leaves at their default 0, are zeroed explicitly here.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(RunProbabilities, 0, RunProbabilities.Length);
            // Clearing the array first and then setting slot 0 leaves exactly one nonzero entry,
            // the same as after construction.
            this.RunProbabilities[0] = 1D;
            this.Evidence = 0D;
            this.Prior = 1D;
            this.Position = 0;
            this.Posterior = 0D;
            this.Cursor = 0;
        }
    }

    /// <summary>
    /// Fixed-size sample window with running Sum and SumSquares. Head and Count are kept by the
    /// code that writes samples.
    /// </summary>
    internal sealed class BounceState2
    {
        public readonly int Capacity;
        public readonly double[] Samples;
        public int Head;
        public int Count;
        public double Sum;
        public double SumSquares;

        public BounceState2(int capacity)
        {
            // A requested capacity of 10 or less becomes 100, so 8 gives 100 and 11 stays 11.
            this.Capacity = capacity > 10 ? capacity : 100;
            this.Samples = new double[this.Capacity];
        }

        /// <summary>
        /// Clears samples and running totals but keeps Capacity and the same array.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(Samples, 0, Samples.Length);
            this.Head = 0;
            this.Count = 0;
            this.Sum = 0D;
            this.SumSquares = 0D;
        }
    }

    /// <summary>
    /// Two parallel fixed-size windows that share one Head and Count, with a running sum for each.
    /// </summary>
    internal sealed class DualRingBuffer
    {
        public readonly int Capacity;
        public readonly double[] First;
        public readonly double[] Second;
        public int Head;
        public int Count;
        public double FirstSum;
        public double SecondSum;

        public DualRingBuffer(int capacity)
        {
            // Uses the same rule as BounceState2: a capacity of 10 or less becomes 100. Both
            // arrays get that length.
            this.Capacity = capacity > 10 ? capacity : 100;
            this.First = new double[this.Capacity];
            this.Second = new double[this.Capacity];
        }

        /// <summary>
        /// Clears both arrays and both sums together, keeping the two windows aligned.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(First, 0, First.Length);
            System.Array.Clear(Second, 0, Second.Length);
            this.Head = 0;
            this.Count = 0;
            this.FirstSum = 0D;
            this.SecondSum = 0D;
        }
    }

    /// <summary>
    /// Holds a 4 by 4 count table, a record list and running values. Capacity and Smoothing are
    /// fixed at construction and survive Reset.
    /// </summary>
    internal sealed class EntropyEngine
    {
        public readonly int Capacity;
        public readonly int[,] Counts;
        public readonly List<Indicator18.ClusterMode> Records;
        public double Total;
        public double Last;
        public double Smoothing;

        public EntropyEngine(int capacity, double smoothing)
        {
            // Non-positive capacity falls back to 100.
            this.Capacity = capacity > 0 ? capacity : 100;
            this.Counts = new int[4, 4];
            // The list is pre-sized 20 above Capacity. Capacity is not enforced by the list
            // itself.
            this.Records = new List<Indicator18.ClusterMode>(this.Capacity + 20);
            // Smoothing of zero or less becomes 0.05.
            this.Smoothing = smoothing > 0D ? smoothing : .05D;
        }

        public void Reset()
        {
            // Array.Clear on a two-dimensional array with Length clears all 16 cells.
            System.Array.Clear(Counts, 0, Counts.Length);
            this.Records.Clear();
            this.Total = 0D;
            this.Last = 0D;
        }
    }

    /// <summary>
    /// Three-state model whose Mu and Sigma have five columns per state. Every array is readonly
    /// and allocated once, and Reset refills them in place.
    /// </summary>
    internal sealed class HmmModel
    {
        public readonly double[] Pi = new double[3];
        public readonly double[,] Transition = new double[3, 3];
        public readonly double[,] Mu = new double[3, 5];
        public readonly double[,] Sigma = new double[3, 5];
        public readonly double[] Nu = new double[3];
        public double PriorA;
        public double PriorB;
        public double PriorC;
        public Indicator18.HmmRegime Regime;
        public int Step;
        public readonly double[] Emission = new double[5];
        public readonly double[,] Alpha = new double[3, 3];
        public readonly double[] Scale = new double[3];

        /// <summary>
        /// Running Reset from the constructor means a new model and a reset model start from the
        /// same default tables.
        /// </summary>
        public HmmModel()
        {
            this.Reset();
        }

        public void Reset()
        {
            // Copies the three default start probabilities and mirrors them into PriorA, PriorB
            // and PriorC, so both views start equal.
            System.Array.Copy(HmmDefaultPi, this.Pi, 3);
            this.PriorA = HmmDefaultPi[0];
            this.PriorB = HmmDefaultPi[1];
            this.PriorC = HmmDefaultPi[2];
            this.Regime = HmmRegime.Neutral;
            this.Step = 0;
            // Copies element by element because the default tables are separate arrays. Assigning
            // them directly would share them between models.
            for (int row = 0; row < 3; row++) { for (int col = 0; col < 3; col++) { Transition[row, col] = HmmDefaultTransition[row, col]; } }
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    this.Mu[row, col] = HmmDefaultMu[row, col];
                    this.Sigma[row, col] = HmmDefaultSigma[row, col];
                }
                this.Nu[row] = HmmDefaultNu[row];
            }
            // Alpha and Scale are working buffers, so they start from zero rather than from
            // defaults.
            System.Array.Clear(this.Alpha, 0, this.Alpha.Length);
            System.Array.Clear(Scale, 0, Scale.Length);
        }
    }

    /// <summary>
    /// Position-like bookkeeping with PnL extremes.
    /// </summary>
    internal sealed class OmegaModel
    {
        public double Quantity;
        public double AveragePrice;
        public DateTime OpenedAt;
        public double RealizedPnl;
        public double UnrealizedPnl;
        public double Multiplier;
        public int Trades;
        public double MaxAdverse;
        public double MaxFavorable;
        public bool HasSnapshot;

        /// <summary>
        /// Returns every field to zero, false or MinValue, except Multiplier, which becomes 1.
        /// </summary>
        public void Reset()
        {
            this.Quantity = 0D;
            this.AveragePrice = 0D;
            this.OpenedAt = DateTime.MinValue;
            this.RealizedPnl = 0D;
            this.UnrealizedPnl = 0D;
            this.Multiplier = 1D;
            this.Trades = 0;
            this.MaxAdverse = 0D;
            this.MaxFavorable = 0D;
            this.HasSnapshot = false;
        }
    }

    internal sealed class SignalState
    {
        public bool IsLong;
        public bool IsShort;
        public int HitCount;
        public double Price;
        public string Reason = string.Empty;
    }

    internal sealed class ExitState
    {
        public bool IsTriggered;
        public int Bars;
        public double Level;
        public string Reason = string.Empty;
    }

    internal sealed class EntryState
    {
        public bool IsArmed;
        public int Bars;
        public double Price;
        public int Direction;
        public string Reason = string.Empty;
    }

    internal sealed class AbsenceResult
    {
        public double Level;
        public bool IsAbove;
        public bool IsBreached;
        public string Label = string.Empty;
    }

    /// <summary>
    /// Plain record of a book depth, recovery times in seconds, a tick value and a pending flag. It
    /// has no Reset, so callers overwrite the fields.
    /// </summary>
    internal sealed class PriceState
    {
        public double BigTradeBookDepth;
        public double LastRecoverySeconds;
        public double SmoothedRecoverySeconds;
        public long BigTradeTicks;
        public bool IsRecoveryPending;
        public int BigTradeCount;
    }

    /// <summary>
    /// Accumulates MetaorderEntry items with price range, volume split and counters. Capacity is a
    /// stored limit and is independent of the list's initial size of 256.
    /// </summary>
    internal sealed class VolumeClockState
    {
        public readonly int Capacity;
        public readonly List<MetaorderEntry> Entries;
        public double Total;
        public double MinPrice;
        public double MaxPrice;
        public double Volume;
        public double BuyVolume;
        public double SellVolume;
        public double Delta2;
        public int Count;
        public DateTime LastTime;
        public int Index;
        public int Sequence;
        public int Flushes;

        public VolumeClockState(int capacity)
        {
            // Non-positive capacity falls back to 500.
            this.Capacity = capacity > 0 ? capacity : 500;
            this.Entries = new List<MetaorderEntry>(256);
            // The price sentinels set here are set again, with the same values, in Reset.
            this.MinPrice = double.MinValue;
            this.MaxPrice = double.MaxValue;
            this.Index = 0;
        }

        /// <summary>
        /// Restores every counter and total to its construction value and empties Entries. Capacity
        /// is kept.
        /// </summary>
        public void Reset()
        {
            this.Entries.Clear();
            this.Total = 0D;
            this.MinPrice = double.MinValue;
            this.MaxPrice = double.MaxValue;
            this.Volume = 0D;
            this.BuyVolume = 0D;
            this.SellVolume = 0D;
            this.Delta2 = 0D;
            this.Count = 0;
            this.LastTime = DateTime.MinValue;
            this.Index = 0;
            this.Sequence = 0;
            this.Flushes = 0;
        }
    }

    /// <summary>
    /// Tracks completed metaorders plus the open one's volume, notional, time span, price list and
    /// derived Vwap, Spread and Imbalance. The three limits are fixed at construction.
    /// </summary>
    internal sealed class MetaorderState2
    {
        public readonly int MaxEntries;
        public readonly int MinEntries;
        public readonly int MaxDurationSec;
        public readonly List<CompletedMetaorder> Entries;
        public int Index;
        public double Volume;
        public double Notional;
        public int Count;
        public DateTime StartTime;
        public DateTime EndTime;
        public int Direction;
        public int Status;
        public readonly List<double> Prices;
        public double Vwap;
        public double Spread;
        public double Imbalance;

        public MetaorderState2(int maxEntries, int minEntries, int maxDurationSec)
        {
            // Each limit falls back when zero or negative: 50 entries, a minimum of 5, and the
            // class default duration in seconds.
            this.MaxEntries = maxEntries > 0 ? maxEntries : 50;
            this.MinEntries = minEntries > 0 ? minEntries : 5;
            this.MaxDurationSec = maxDurationSec > 0 ? maxDurationSec : MetaorderDefaultMaxDurSec;
            // Pre-sized five above MaxEntries. The list does not cap itself.
            this.Entries = new List<CompletedMetaorder>(this.MaxEntries + 5);
            this.Prices = new List<double>(256);
        }

        /// <summary>
        /// Clears both lists and all running fields. The three limits survive.
        /// </summary>
        public void Reset()
        {
            this.Entries.Clear();
            this.Index = 0;
            this.Volume = 0D;
            this.Notional = 0D;
            this.Count = 0;
            this.StartTime = DateTime.MinValue;
            this.EndTime = DateTime.MinValue;
            this.Direction = 0;
            this.Status = 0;
            this.Prices.Clear();
            this.Vwap = 0D;
            this.Spread = 0D;
            this.Imbalance = 0D;
        }
    }

    /// <summary>
    /// Running totals and RangeSample records with a price range and a buy/sell split. Capacity and
    /// MaxRecords are fixed at construction.
    /// </summary>
    internal sealed class VpinState2
    {
        public double Total;
        public double Delta3;
        public readonly List<RangeSample> Records;
        public readonly int Capacity;
        public readonly int MaxRecords;
        public double MinPrice;
        public double MaxPrice;
        public double BuyVolume;
        public double SellVolume;

        public VpinState2(int capacity, int maxRecords)
        {
            // Capacity defaults to 500 and MaxRecords to 50 when given zero or less.
            this.Capacity = capacity > 0 ? capacity : 500;
            this.MaxRecords = maxRecords > 0 ? maxRecords : 50;
            this.Records = new List<RangeSample>(this.MaxRecords + 10);
        }

        public void Reset()
        {
            this.Total = 0D;
            this.Delta3 = 0D;
            this.Records.Clear();
            // Unlike VolumeClockState, Reset sets the price range to zero here.
            this.MinPrice = 0D;
            this.MaxPrice = 0D;
            this.BuyVolume = 0D;
            this.SellVolume = 0D;
        }
    }

    /// <summary>
    /// Bundles the collaborators CaptionUpdater needs. Every argument is checked for null, so a
    /// half-built bundle cannot exist.
    /// </summary>
    private sealed class EngineDependencies
    {
        public readonly OrderState Settings2;
        public readonly OrderMarker Model;
        public readonly StrategyContext Context;
        public readonly OperationalHealthEngine Evaluator;
        public readonly BarCache Store;
        public readonly Func<int> GetBarCount;
        public readonly Func<int, DateTime> GetBarTime;
        public readonly MetaorderEvaluator Metaorder;
        public readonly Func<string> GetSymbol;

        public EngineDependencies(OrderState settings, OrderMarker model, StrategyContext context, OperationalHealthEngine evaluator, BarCache store, Func<int> getBarCount, Func<int, DateTime> getBarTime, MetaorderEvaluator metaorder, Func<string> getSymbol)
        {
            // Each null argument throws ArgumentNullException with the matching resource text as
            // the parameter name.
            this.Settings2 = settings ?? throw new ArgumentNullException(TextResources.aZk());
            this.Model = model ?? throw new ArgumentNullException(TextResources.ayp());
            this.Context = context ?? throw new ArgumentNullException(TextResources.aZL());
            this.Evaluator = evaluator ?? throw new ArgumentNullException(TextResources.ayI());
            this.Store = store ?? throw new ArgumentNullException(TextResources.ayH());
            this.GetBarCount = getBarCount ?? throw new ArgumentNullException(TextResources.ayL());
            this.GetBarTime = getBarTime ?? throw new ArgumentNullException(TextResources.aZl());
            this.Metaorder = metaorder ?? throw new ArgumentNullException(TextResources.aZM());
            this.GetSymbol = getSymbol ?? throw new ArgumentNullException(TextResources.aZm());
        }
    }

    /// <summary>
    /// Decides per update what work is due. It caches the resolved PlanState in Model.Kind and the
    /// bar count it was resolved at in Model.Index.
    /// </summary>
    private sealed class IDomSource
    {
        private readonly OrderMarker Model;
        private readonly StrategyContext Context;
        private readonly StrategyState Calendar;
        private readonly RiskLimits Session;
        private readonly Func<PlanState> GetState;
        private readonly Func<int> GetBarCount;
        private readonly Func<DateTime, bool> IsTradingTime;

        public IDomSource(OrderMarker model, StrategyContext context, StrategyState calendar, RiskLimits session, Func<PlanState> getState, Func<int> getBarCount, Func<DateTime, bool> isTradingTime)
        {
            this.Model = model ?? throw new ArgumentNullException(TextResources.ayp());
            this.Context = context ?? throw new ArgumentNullException(TextResources.aZL());
            this.Calendar = calendar ?? throw new ArgumentNullException(TextResources.aZN());
            this.Session = session ?? throw new ArgumentNullException(TextResources.aZn());
            this.GetState = getState ?? throw new ArgumentNullException(TextResources.aZO());
            this.GetBarCount = getBarCount ?? throw new ArgumentNullException(TextResources.aZo());
            this.IsTradingTime = isTradingTime ?? throw new ArgumentNullException(TextResources.aZP());
        }

        /// <summary>
        /// ResolveState runs first because the refresh rules depend on whether the plan state
        /// changed. Calendar nulls and a negative LastTickIndex force a composite refresh.
        /// </summary>
        public RuntimeUpdatePlan Evaluate(BarCursor cursor)
        {
            PlanState state = this.ResolveState(out var stateChanged);
            // The cursor counts as advanced when its index has reached or passed the context's bar
            // index.
            bool barAdvanced = cursor.Index >= this.Context.BarIndex;
            bool liveBarActive = IsLiveBarActive(state);
            bool refreshComposite = NeedsCompositeRefresh(state.CompositeEveryTick, stateChanged, barAdvanced, this.Calendar.Current is not null, this.Calendar.Last is not null, this.Calendar.LastTickIndex >= 0);
            bool refreshMtf = NeedsMtfRefresh(state, stateChanged, barAdvanced, liveBarActive, this.Session.Level, this.IsTradingTime(cursor.Time));
            return BuildRuntimeUpdatePlan(cursor, state, stateChanged, barAdvanced, refreshComposite, refreshMtf, liveBarActive);
        }

        /// <summary>
        /// Clears the cached state and sets IsVisible. The next ResolveState then rereads the state
        /// even if the bar count has not changed.
        /// </summary>
        public void ClearState()
        {
            this.Model.Kind = default;
            this.Model.Owner = default;
            this.Model.Index = 0;
            this.Model.IsVisible = true;
        }

        /// <summary>
        /// Rereads GetState only when forced by IsVisible or when the bar count differs from the
        /// cached one. For example, with a cached Index of 120 and 121 bars, the state is reread
        /// and Index becomes 121. The next call with 121 bars returns the cached Kind and reports
        /// no change.
        /// </summary>
        private PlanState ResolveState(out bool changed)
        {
            int barCount = this.GetBarCount();
            changed = this.Model.IsVisible || barCount != this.Model.Index;
            if (changed)
            {
                this.Model.Kind = this.GetState();
                this.Model.Index = barCount;
                // Clearing the flag here makes the forced reread from ClearState happen once.
                this.Model.IsVisible = false;
            }
            return this.Model.Kind;
        }

        /// <summary>
        /// The live bar counts as active only when live-bar handling is not Off and at least one
        /// preview option is set.
        /// </summary>
        internal static bool IsLiveBarActive(PlanState state)
        {
            if (state.LiveBarMode == LiveBarHandlingMode.Off) { return false; }
            return state.PreviewEvents || state.PreviewStructure || state.PreviewAlways;
        }

        /// <summary>
        /// True if anything changed, or if either calendar position is missing. With every-tick
        /// mode on, it is also true while no tick index exists yet.
        /// </summary>
        internal static bool NeedsCompositeRefresh(bool everyTick, bool stateChanged, bool barAdvanced, bool hasCurrent, bool hasLast, bool hasTick)
        {
            return stateChanged || barAdvanced || !hasCurrent || !hasLast || (everyTick && !hasTick);
        }

        internal static bool NeedsMtfRefresh(PlanState state, bool stateChanged, bool barAdvanced, bool liveBarActive, int level, bool tradingTime)
        {
            // With MTF off, only a plan-state change triggers the refresh. The bar, live-bar,
            // level and trading-time inputs are ignored.
            if (!state.UseMtf) { return stateChanged; }
            // With MTF on, a negative session level or a trading-time cursor is enough to refresh,
            // even on an unchanged bar.
            return stateChanged || barAdvanced || liveBarActive || level < 0 || tradingTime;
        }

        /// <summary>
        /// Packs the decisions into a fresh plan. NeedsUpdate and NeedsRedraw are both set to the
        /// OR of every trigger, so one true flag causes both.
        /// </summary>
        internal static RuntimeUpdatePlan BuildRuntimeUpdatePlan(BarCursor cursor, PlanState state, bool stateChanged, bool barAdvanced, bool refreshComposite, bool refreshMtf, bool liveBarActive)
        {
            bool anyChange = stateChanged || barAdvanced || liveBarActive || refreshComposite || refreshMtf;
            RuntimeUpdatePlan plan = default;
            plan.Cursor = cursor;
            plan.State = state;
            plan.StateChanged = stateChanged;
            plan.BarAdvanced = barAdvanced;
            plan.RefreshComposite = refreshComposite;
            plan.RefreshMtf = refreshMtf;
            plan.LiveBarActive = liveBarActive;
            plan.NeedsUpdate = anyChange;
            plan.NeedsRedraw = anyChange;
            return plan;
        }
    }

    /// <summary>
    /// Builds hold profiles from the multi-timeframe decision, the composite summary and the hold
    /// and cooldown times in Settings3. Every Apply method and ApplyToState stores the result in
    /// Model.Owner, which GetProfile then prefers over rebuilding.
    /// </summary>
    private sealed class OperationalHealthEngine
    {
        private readonly OrderMarker Model;
        private readonly OrderState Settings3;
        private readonly StrategyState Calendar;
        private readonly CompositeController Builder;
        private readonly BarCache Store;
        private readonly Func<int> GetBarCount;
        private readonly Func<int, DateTime> GetEntryTime;
        private readonly Func<int, DateTime> GetExitTime;

        public OperationalHealthEngine(OrderMarker model, OrderState settings, StrategyState calendar, CompositeController builder, BarCache store, Func<int> getBarCount, Func<int, DateTime> getEntryTime, Func<int, DateTime> getExitTime)
        {
            this.Model = model ?? throw new ArgumentNullException(TextResources.ayp());
            this.Settings3 = settings ?? throw new ArgumentNullException(TextResources.aZk());
            this.Calendar = calendar ?? throw new ArgumentNullException(TextResources.aZN());
            this.Builder = builder ?? throw new ArgumentNullException(TextResources.ayh());
            this.Store = store ?? throw new ArgumentNullException(TextResources.ayH());
            this.GetBarCount = getBarCount ?? throw new ArgumentNullException(TextResources.ayL());
            this.GetEntryTime = getEntryTime ?? throw new ArgumentNullException(TextResources.ayQ());
            this.GetExitTime = getExitTime ?? throw new ArgumentNullException(TextResources.aZl());
        }

        /// <summary>
        /// Picks the exit bar's time when useExit is set and the exit index is in range, otherwise
        /// the entry bar's time when that is in range. If neither bar is usable, the cached profile
        /// is cleared and nothing else happens.
        /// </summary>
        public void UpdateHold(PlanState state, int entryIndex, int exitIndex, bool useExit)
        {
            DateTime time = useExit && exitIndex >= 0 && exitIndex < this.GetBarCount() ? this.GetExitTime(exitIndex) : entryIndex >= 0 && entryIndex < this.GetBarCount() ? this.GetEntryTime(entryIndex) : DateTime.MinValue;
            if (time <= DateTime.MinValue) { this.Model.Owner = default; return; }
            MtfDecision decision;
            decision = default;
            // Frames are refreshed before BuildMtfState so the decision reflects the chosen time.
            // With MTF off, the decision stays default.
            if (state.UseMtf)
            {
                this.Store.RefreshFrames(time, state);
                decision = this.Store.BuildMtfState(time, state);
            }
            this.ApplyProfile(state, time, decision);
        }

        /// <summary>
        /// Builds a profile for one time from live sources. Hold and cooldown are active while the
        /// time is at or before OpenedAt and SubmittedAt respectively. A time of exactly OpenedAt
        /// still counts as held.
        /// </summary>
        public Profile BuildProfile(PlanState state, DateTime time, MtfDecision decision)
        {
            bool useMtf = state.UseMtf;
            // With MTF off, the summary becomes the fixed resource text, and hasMtfNote is false
            // regardless of content.
            string mtfSummary = useMtf ? decision.Summary ?? string.Empty : TextResources.rs();
            bool hasMtfNote = useMtf && !string.IsNullOrWhiteSpace(mtfSummary) && !string.Equals(mtfSummary, TextResources.rV(), System.StringComparison.Ordinal);
            string compositeSummary = this.BuildCompositeSummary(state, time);
            // The builder is called a second time, apart from BuildCompositeSummary, to obtain the
            // storm count and flag. Its text is used only as a reason candidate.
            string builderSummary = this.Builder.BuildSummary(time, out int compositeStormCount, out bool compositeStorm);
            // Both resource placeholders count as no composite note: the empty-summary text and
            // the composite-disabled text.
            bool hasCompositeNote = state.UseComposite && !string.IsNullOrWhiteSpace(compositeSummary) && !string.Equals(compositeSummary, TextResources.aFZ(), System.StringComparison.Ordinal) && !string.Equals(compositeSummary, TextResources.aFz(), System.StringComparison.Ordinal);
            bool held = state.UseOperationalHold && this.Settings3.OpenedAt > DateTime.MinValue && time > DateTime.MinValue && time <= this.Settings3.OpenedAt;
            bool cooling = state.UseCooldown && this.Settings3.SubmittedAt > DateTime.MinValue && time > DateTime.MinValue && time <= this.Settings3.SubmittedAt;
            string holdReason = held && !string.IsNullOrWhiteSpace(this.Settings3.Comment) ? this.Settings3.Comment : string.Empty;
            return CreateProfile(time, hasMtfNote, decision.IsStorm, decision.StormCount, mtfSummary, BuildMtfReason(decision), hasCompositeNote, compositeStorm, compositeStormCount, compositeSummary, PickCompositeReason(builderSummary, compositeSummary), held, cooling, holdReason);
        }

        public Profile ApplyProfile(PlanState state, DateTime time, MtfDecision decision)
        {
            Profile profile = this.BuildProfile(state, time, decision);
            this.Model.Owner = profile;
            return profile;
        }

        /// <summary>
        /// Writes the profile's hold fields onto the IndicatorState itself and caches the profile.
        /// Severity is stored as its enum name.
        /// </summary>
        public void ApplyToState(IndicatorState target, PlanState state)
        {
            Profile profile = this.BuildProfile(state, target);
            target.HoldActive = profile.IsHeld;
            target.CooldownActive = profile.IsCoolingDown;
            target.HoldLevel = profile.Severity.ToString();
            target.HoldReason = profile.Reason;
            target.HoldDetail = profile.Detail;
            target.HoldBadge = profile.Badge;
            this.Model.Owner = profile;
        }

        /// <summary>
        /// Rebuilds a profile from fields already stored on an IndicatorState. It is used when the
        /// original MTF decision is not at hand. A null source gives a default profile whose IsSet
        /// is false.
        /// </summary>
        public Profile BuildProfile(PlanState state, IndicatorState source)
        {
            if (source is null) { return default; }
            bool held = state.UseOperationalHold && this.Settings3.OpenedAt > DateTime.MinValue && source.Time > DateTime.MinValue && source.Time <= this.Settings3.OpenedAt;
            bool cooling = state.UseCooldown && this.Settings3.SubmittedAt > DateTime.MinValue && source.Time > DateTime.MinValue && source.Time <= this.Settings3.SubmittedAt;
            string holdReason = held && !string.IsNullOrWhiteSpace(this.Settings3.Comment)
                ? this.Settings3.Comment
                : string.Empty;
            // Here the MTF note also excludes the MTF-disabled text, because the stored summary
            // may hold it.
            return CreateProfile(source.Time, !string.IsNullOrWhiteSpace(source.MtfSummary) && !string.Equals(source.MtfSummary, TextResources.rV(), System.StringComparison.Ordinal) && !string.Equals(source.MtfSummary, TextResources.rs(), System.StringComparison.Ordinal), source.MtfStorm, source.MtfStormCount, source.MtfSummary, FirstSummaryLine(source.MtfSummary, TextResources.rV(), TextResources.rs()), !string.IsNullOrWhiteSpace(source.CompositeSummary) && !string.Equals(source.CompositeSummary, TextResources.aFZ(), System.StringComparison.Ordinal) && !string.Equals(source.CompositeSummary, TextResources.aFz(), System.StringComparison.Ordinal), source.CompositeStorm, source.CompositeStormCount, source.CompositeSummary, PickCompositeReason(source.CompositeReason, source.CompositeSummary), held, cooling, holdReason);
        }

        public Profile ApplyProfile(PlanState state, IndicatorState source)
        {
            Profile profile = this.BuildProfile(state, source);
            this.Model.Owner = profile;
            return profile;
        }

        /// <summary>
        /// Returns the cached profile when one was set. Otherwise it builds one without caching, so
        /// repeated calls before any Apply rebuild each time.
        /// </summary>
        public Profile GetProfile(PlanState state, IndicatorState source)
        {
            if (this.Model.Owner.IsSet) { return this.Model.Owner; }
            return source is null ? default : this.BuildProfile(state, source);
        }

        public string BuildHoldText(Profile profile) => Indicator18.BuildOperationalPreviewHoldText(profile);

        /// <summary>The state's profile (the cached one when set).</summary>
        public Profile B(PlanState state, IndicatorState source) => GetProfile(state, source);

        public string ResolveHoldReason(Profile profile) => Indicator18.ResolveOperationalPreviewHoldReason(profile);

        /// <summary>
        /// Severity ranks as follows: any storm gives Block; hold, cooldown, or both notes together
        /// give Hold; exactly one note gives Watch; otherwise None. For example, an MTF note alone
        /// with no storm or hold gives Watch. Reason must be set before Detail and Badge, which
        /// read it.
        /// </summary>
        internal static Profile CreateProfile(System.DateTime time, bool hasMtfNote, bool mtfStorm, int mtfStormCount, string mtfSummary, string mtfReason, bool hasCompositeNote, bool compositeStorm, int compositeStormCount, string compositeSummary, string compositeReason, bool held, bool cooling, string holdReason)
        {
            Profile profile = default;
            profile.IsSet = true;
            profile.Time = time;
            profile.HasMtfNote = hasMtfNote;
            profile.HasCompositeNote = hasCompositeNote;
            profile.MtfStorm = mtfStorm;
            profile.CompositeStorm = compositeStorm;
            profile.IsHeld = held;
            profile.IsCoolingDown = cooling;
            profile.HoldReason = holdReason ?? string.Empty;
            profile.MtfStormCount = mtfStormCount;
            profile.CompositeStormCount = compositeStormCount;
            profile.MtfReason = mtfReason ?? string.Empty;
            profile.CompositeReason = compositeReason ?? string.Empty;
            profile.Severity = mtfStorm || compositeStorm ? HoldSeverity.Block : held || cooling || (hasMtfNote && hasCompositeNote) ? HoldSeverity.Hold : (hasMtfNote || hasCompositeNote) ? HoldSeverity.Watch : HoldSeverity.None;
            profile.Reason = BuildReason(profile);
            profile.Detail = BuildDetail(profile, mtfSummary, compositeSummary);
            profile.Badge = BuildBadge(profile);
            profile.HoldText = Indicator18.BuildOperationalPreviewHoldText(profile);
            return profile;
        }

        /// <summary>
        /// Composite text for the hold profile. It has the same first five kinds of line as
        /// CompositeController.BuildText, without the level lines. With composite off, it returns
        /// the disabled placeholder, which later checks treat as no note.
        /// </summary>
        private string BuildCompositeSummary(PlanState state, DateTime time)
        {
            if (!state.UseComposite) { return TextResources.aFz(); }
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(this.Calendar.Instrument)) { lines.Add(this.Calendar.Instrument); }
            string summary = this.Builder.BuildSummary(time, out int _, out bool _);
            if (!string.IsNullOrWhiteSpace(summary)) { lines.Add(summary); }
            AppendSummaryLine(lines, TextResources.aW(), this.Calendar.Current);
            AppendSummaryLine(lines, TextResources.cX(), this.Calendar.Last);
            AppendSummaryLine(lines, TextResources.Vb(), this.Calendar.Pending);
            return lines.Count > 0 ? string.Join(TextResources.OD(), lines.ToArray()) : TextResources.aFZ();
        }

        /// <summary>
        /// Uses the same confidence bands as the composite builder: 0.5 and above, then 0.2 to
        /// below 0.5, with no line below 0.2.
        /// </summary>
        private static void AppendSummaryLine(System.Collections.Generic.List<string> lines, string prefix, global::Model.PositionState position)
        {
            if (lines is null) { return; }
            if (position is null)
            {
                lines.Add(prefix + TextResources.aZi());
                return;
            }
            if (position.Confidence >= .5d) { lines.Add(prefix + TextResources.aZJ() + position.Confidence.ToString(TextResources.aZj())); }
            else if (position.Confidence >= .2d) { lines.Add(prefix + TextResources.aZK() + position.Confidence.ToString(TextResources.aZj())); }
            if (!string.Equals(position.Status, TextResources.JN(), System.StringComparison.Ordinal)) { lines.Add(prefix + TextResources.cA() + position.Status); }
        }

        /// <summary>
        /// The first non-blank warning wins, checked in primary, secondary, tertiary order. Without
        /// any warning, the first line of the summary is used, unless the summary is one of the two
        /// MTF placeholders.
        /// </summary>
        private static string BuildMtfReason(MtfDecision decision)
        {
            if (!string.IsNullOrWhiteSpace(decision.Primary.Warning)) { return TextResources.aZp() + decision.Primary.Warning; }
            if (!string.IsNullOrWhiteSpace(decision.Secondary.Warning)) { return TextResources.aZQ() + decision.Secondary.Warning; }
            if (!string.IsNullOrWhiteSpace(decision.Tertiary.Warning)) { return TextResources.aZq() + decision.Tertiary.Warning; }
            return FirstSummaryLine(decision.Summary, TextResources.rV(), TextResources.rs());
        }

        /// <summary>
        /// A reason that is blank or equal to either placeholder is replaced by the first line of
        /// the summary.
        /// </summary>
        private static string PickCompositeReason(string reason, string summary)
        {
            if (!string.IsNullOrWhiteSpace(reason)
                && !string.Equals(reason, TextResources.aGp(), System.StringComparison.Ordinal)
                && !string.Equals(reason, TextResources.aFZ(), System.StringComparison.Ordinal))
            {
                return reason;
            }
            return FirstSummaryLine(summary, TextResources.aFZ(), TextResources.aFz());
        }

        /// <summary>
        /// Returns the text before the first separator, or empty for a blank summary or one equal
        /// to any ignored text. For example, A, separator, B gives A. Split always returns at least
        /// one element, so parts[0] exists.
        /// </summary>
        private static string FirstSummaryLine(string summary, params string[] ignoredSummaries)
        {
            if (string.IsNullOrWhiteSpace(summary)) { return string.Empty; }
            if (ignoredSummaries is not null)
            {
                for (int i = 0; i < ignoredSummaries.Length; i++)
                {
                    if (string.Equals(summary, ignoredSummaries[i], System.StringComparison.Ordinal)) { return string.Empty; }
                }
            }
            string[] parts = summary.Split(new string[] { TextResources.OD() }, System.StringSplitOptions.None);
            return parts.Length != 0 ? parts[0] : summary;
        }

        /// <summary>
        /// Priority order: held with a reason, then storm, then MTF reason, then composite reason,
        /// then cooldown. A held profile without a hold reason falls through to the later checks.
        /// </summary>
        private static string BuildReason(Profile profile)
        {
            if (profile.IsHeld && !string.IsNullOrWhiteSpace(profile.HoldReason)) { return TextResources.Sq() + profile.HoldReason; }
            if (profile.MtfStorm || profile.CompositeStorm)
            {
                string stormReason = Indicator18.BuildOperationalStormReason(profile.MtfStorm, profile.CompositeStorm);
                // A blank storm reason falls through, so the MTF or composite reason can still be
                // used.
                if (!string.IsNullOrWhiteSpace(stormReason)) { return stormReason; }
            }
            if (!string.IsNullOrWhiteSpace(profile.MtfReason)) { return TextResources.aZR() + profile.MtfReason; }
            if (!string.IsNullOrWhiteSpace(profile.CompositeReason)) { return TextResources.aZr() + profile.CompositeReason; }
            if (profile.IsCoolingDown) { return TextResources.aZS(); }
            return string.Empty;
        }

        /// <summary>
        /// Severity None gives a fixed resource text rather than empty. Otherwise the lines are
        /// severity, reason, summaries shortened to 56 via CompactSummary, and cooldown.
        /// </summary>
        private static string BuildDetail(Profile profile, string mtfSummary, string compositeSummary)
        {
            if (!profile.IsSet || profile.Severity == HoldSeverity.None) { return TextResources.aZs(); }
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            lines.Add(TextResources.aZT() + profile.Severity.ToString());
            if (!string.IsNullOrWhiteSpace(profile.Reason)) { lines.Add(profile.Reason); }
            if (profile.HasMtfNote && !string.IsNullOrWhiteSpace(mtfSummary)) { lines.Add(TextResources.aZR() + Indicator18.CompactSummary(mtfSummary, 56)); }
            if (profile.HasCompositeNote && !string.IsNullOrWhiteSpace(compositeSummary)) { lines.Add(TextResources.aZr() + Indicator18.CompactSummary(compositeSummary, 56)); }
            if (profile.IsCoolingDown) { lines.Add(TextResources.aZS()); }
            return string.Join(TextResources.OD(), lines.ToArray());
        }

        /// <summary>
        /// Empty for an unset profile or severity None. Otherwise the severity tag comes first,
        /// then storm counts, reason, hold and cooldown, joined by the resource separator.
        /// </summary>
        private static string BuildBadge(Profile profile)
        {
            if (!profile.IsSet || profile.Severity == HoldSeverity.None) { return string.Empty; }
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            switch (profile.Severity)
            {
                case HoldSeverity.Block:
                    parts.Add(TextResources.aZt());
                    break;
                case HoldSeverity.Hold:
                    parts.Add(TextResources.aZU());
                    break;
                default:
                    parts.Add(TextResources.aZu());
                    break;
            }
            // Math.Max shows at least 1 for an active storm, so a storm with a reported count of 0
            // displays 1.
            if (profile.MtfStorm) { parts.Add(TextResources.ady() + Math.Max(1, profile.MtfStormCount).ToString()); }
            if (profile.CompositeStorm) { parts.Add(TextResources.adZ() + Math.Max(1, profile.CompositeStormCount).ToString()); }
            // The reason is shortened to 36 characters, a tighter limit than the 56 used in the
            // detail.
            if (!string.IsNullOrWhiteSpace(profile.Reason)) { parts.Add(Indicator18.CompactSummary(profile.Reason, 36)); }
            if (profile.IsHeld) { parts.Add(TextResources.ajP()); }
            if (profile.IsCoolingDown) { parts.Add(TextResources.aZV()); }
            return string.Join(TextResources.cA(), parts.ToArray());
        }
    }

    private sealed partial class CaptionUpdater
    {
        private readonly EngineDependencies Dependencies;

        /// <summary>
        /// Every dependency is reached through this bundle, which the constructor already checked
        /// for null.
        /// </summary>
        public CaptionUpdater(EngineDependencies ctx) => this.Dependencies = ctx ?? throw new ArgumentNullException(TextResources.ayt());

        /// <summary>
        /// Builds the live preview for one bar and updates the per-bar counters in Settings2. The
        /// order matters: the frames are refreshed, the MTF decision is built, then ShouldHold runs
        /// before any preview. A held bar therefore leaves no preview behind.
        /// </summary>
        public void Update(int barIndex)
        {
            // Clearing Order and Id first means every early return below leaves no stale preview
            // from an earlier bar.
            this.Dependencies.Settings2.Order = null;
            this.Dependencies.Settings2.Id = -1;
            if (barIndex < 0 || barIndex >= this.Dependencies.GetBarCount()) { this.Dependencies.Settings2.Symbol = string.Empty; return; }
            LiveBarHandlingMode mode = this.Dependencies.Model.Kind.LiveBarMode;
            if (mode == LiveBarHandlingMode.Off) { this.Dependencies.Settings2.Symbol = string.Empty; return; }
            DateTime time = this.Dependencies.GetBarTime(barIndex);
            // The frames are refreshed before building the decision, the same order as in
            // UpdateHold.
            this.Dependencies.Store.RefreshFrames(time, this.Dependencies.Model.Kind);
            MtfDecision decision = this.Dependencies.Store.BuildMtfState(time, this.Dependencies.Model.Kind);
            if (this.ShouldHold(this.Dependencies.Model.Kind, decision, time)) { this.Dependencies.Settings2.Symbol = string.Empty; return; }
            this.Dependencies.Settings2.Order = this.BuildPreview(barIndex, this.Dependencies.Model.Kind, decision, mode);
            // Attempts records which bar the counters belong to. Moving to a new bar zeroes them,
            // while repeated updates on the same bar keep adding.
            if (this.Dependencies.Settings2.Attempts != barIndex)
            {
                this.Dependencies.Settings2.Attempts = barIndex;
                this.Dependencies.Settings2.Quantity = 0;
                this.Dependencies.Settings2.Filled = 0;
                this.Dependencies.Settings2.Price = 0D;
                this.Dependencies.Settings2.Tag = string.Empty;
            }
            // Quantity counts preview builds on this bar and Filled counts those with a signal.
            // For example, three updates on bar 50 with a signal only on the second leave Quantity
            // 3 and Filled 1, with Price and Tag from that signal.
            this.Dependencies.Settings2.Quantity++;
            if (this.Dependencies.Settings2.Order is not null && this.Dependencies.Settings2.Order.HasSignal)
            {
                this.Dependencies.Settings2.Filled++;
                this.Dependencies.Settings2.Price = this.Dependencies.Settings2.Order.Score;
                this.Dependencies.Settings2.Tag = this.Dependencies.Settings2.Order.SignalLabel ?? string.Empty;
            }
            if (this.Dependencies.Settings2.Order is null) { this.Dependencies.Settings2.Symbol = string.Empty; return; }
            // Id is set only once a preview exists, so Id of -1 means no current preview.
            this.Dependencies.Settings2.Id = barIndex;
            this.RefreshCaption(this.Dependencies.Settings2.Order);
        }

        public void ClearHold() { this.Dependencies.Settings2.Order = null; this.Dependencies.Settings2.Id = -1; this.Dependencies.Settings2.Symbol = string.Empty; }

        /// <summary>
        /// Beyond ClearHold, this also forgets the hold-until and cooldown times and the hold
        /// comment. Any hold in progress ends.
        /// </summary>
        public void ResetHold() { this.ClearHold(); this.Dependencies.Settings2.OpenedAt = DateTime.MinValue; this.Dependencies.Settings2.SubmittedAt = DateTime.MinValue; this.Dependencies.Settings2.Comment = string.Empty; }

        /// <summary>
        /// Returns whether the bar is held, and moves the hold-until time as a side effect. Each
        /// path ends in ApplyProfile, so the cached profile always matches the updated OpenedAt.
        /// </summary>
        private bool ShouldHold(PlanState state, MtfDecision decision, DateTime time)
        {
            // With holds disabled, any pending hold is dropped. The profile is still applied so
            // that MTF and composite notes are cached, and false is returned.
            if (!state.UseOperationalHold) { this.Dependencies.Settings2.OpenedAt = DateTime.MinValue; this.Dependencies.Settings2.Comment = string.Empty; this.Dependencies.Evaluator.ApplyProfile(state, time, decision); return false; }
            Profile profile = this.Dependencies.Evaluator.BuildProfile(state, time, decision);
            bool stormActive = profile.MtfStorm || profile.CompositeStorm;
            if (stormActive)
            {
                // A negative hold length is clamped to zero. For example, a storm at 10:00 with 15
                // minutes sets the hold until 10:15, and bars up to 10:15 inclusive are held. With
                // 0 minutes, the hold lasts only for that bar's time.
                int holdMinutes = Math.Max(0, state.HoldMinutes);
                this.Dependencies.Settings2.OpenedAt = holdMinutes > 0 ? time.AddMinutes(holdMinutes) : time;
                this.Dependencies.Settings2.Comment = this.Dependencies.Evaluator.ResolveHoldReason(profile);
                // The profile is rebuilt after OpenedAt moves, so IsHeld reflects the new
                // hold-until time.
                return this.Dependencies.Evaluator.ApplyProfile(state, time, decision).IsHeld;
            }
            // No storm now, so only a hold started earlier can keep the bar held.
            bool holdRunning = this.Dependencies.Settings2.OpenedAt > DateTime.MinValue && time <= this.Dependencies.Settings2.OpenedAt;
            if (!holdRunning)
            {
                this.Dependencies.Settings2.OpenedAt = DateTime.MinValue;
                this.Dependencies.Settings2.Comment = string.Empty;
                return this.Dependencies.Evaluator.ApplyProfile(state, time, decision).IsHeld;
            }
            // While an earlier hold runs on, a resource suffix is added to the comment. The
            // IndexOf check keeps it from being appended again on later bars.
            if (!string.IsNullOrWhiteSpace(this.Dependencies.Settings2.Comment) && this.Dependencies.Settings2.Comment.IndexOf(TextResources.aZv(), System.StringComparison.Ordinal) < 0)
            {
                this.Dependencies.Settings2.Comment += TextResources.aZW();
            }
            Profile current = this.Dependencies.Evaluator.ApplyProfile(state, time, decision);
            return current.IsHeld;
        }

        /// <summary>
        /// Runs the metaorder delegate for this bar with its flag set to true, and keeps only the
        /// IndicatorState output. A null preview is passed through as null.
        /// </summary>
        private IndicatorState BuildPreview(int barIndex, PlanState state, MtfDecision decision, LiveBarHandlingMode mode)
        {
            Transform settings = this.Dependencies.Context.Settings;
            this.Dependencies.Metaorder(barIndex, state, settings, decision, true, out IndicatorState preview, out Transform _);
            if (preview is null) { return null; }
            ApplyLiveMode(preview, mode, state);
            return preview;
        }

        /// <summary>
        /// Marks the preview as live and unconfirmed, and never alertable. The preview-mode text is
        /// appended to the notes after the separator.
        /// </summary>
        private static void ApplyLiveMode(IndicatorState preview, LiveBarHandlingMode mode, PlanState state)
        {
            if (preview is null) { return; }
            preview.IsLivePreview = true;
            preview.IsConfirmed = false;
            // Only the Preview mode gets the first text. Any other mode that is not Off gets the
            // second.
            preview.PreviewMode = mode == LiveBarHandlingMode.Preview ? TextResources.uO() : TextResources.qw();
            preview.Notes = (preview.Notes ?? string.Empty) + TextResources.OD() + preview.PreviewMode;
            string label = ResolveModeLabel(preview.SignalLabel, preview.SignalKind);
            // Entry and exit notes are replaced by the mode label only when they already had text,
            // so an empty note stays empty.
            if (!string.IsNullOrWhiteSpace(preview.EntryNote)) { preview.EntryNote = label; }
            if (!string.IsNullOrWhiteSpace(preview.ExitNote)) { preview.ExitNote = label; }
            // Hiding preview levels turns off all four level displays and clears both notes. It
            // runs after the label step, so it overrides it.
            if (state.HidePreviewLevels) { preview.ShowEntry = false; preview.ShowExit = false; preview.ShowTarget = false; preview.ShowStop = false; preview.ExitNote = string.Empty; preview.EntryNote = string.Empty; }
            preview.IsAlertable = false;
        }
    }
}
