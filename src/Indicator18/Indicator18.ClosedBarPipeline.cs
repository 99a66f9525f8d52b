/*
 * Runs the per-bar closed-bar pipeline that turns a bar's prices, bands and stored history into an
 * IndicatorState, a painted bar and a carried-forward Transform. IDomFormatter.Create checks one
 * DependencyBundle and splits it into smaller dependency sets. From those it wires a reader that
 * builds a session and balance for a bar, evaluation stages that seed impulses and decay and
 * adjust scores, a snapshot builder, an evaluator that records results, a state builder and a
 * runner that drives them. The stages share one Document passed by ref, so each stage reads what
 * the earlier ones wrote and the call order inside each method matters.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using App.Planning;
    using Contracts;
    using Model;
    using Trading;
    using TradingPlatform.BusinessLayer;
    using TextResources = global::Resources.TextResources;
    using StrategyContext = Trading.StrategyContext;

    /// <summary>
    /// Order Vane - 체결과 호가 불균형 신호 지표
    /// </summary>
    public sealed partial class Indicator18: Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Immutable holder of every service and callback the pipeline needs. BuildParts copies
        /// each entry into one or more of the smaller dependency sets, so a new dependency has to
        /// be added here, to its constructor and to the matching set.
        /// </summary>
        private sealed class DependencyBundle
        {
            public readonly StrategyState Source;
            public readonly CompositeController Clock;
            public readonly OperationalHealthEngine Settings4;
            public readonly OrderMarker Bars;
            public readonly StrategyContext Feed;
            public readonly BarCache Cache;
            /// <summary>
            /// Reaches the reader, where TryReadBar uses it as the upper bound when deciding
            /// whether a next bar exists.
            /// </summary>
            public readonly Func<int> CountProvider;
            /// <summary>
            /// Shared by the reader and the evaluator; the evaluator maps the bar index through it
            /// right before painting.
            /// </summary>
            public readonly Func<int, int> IndexMapper;
            public readonly Func<int, DateTime> TimeProvider;
            public readonly Func<int, double> LowProvider;
            public readonly Func<int, double> HighProvider;
            public readonly Func<int, double> OpenProvider;
            public readonly Func<int, double> CloseProvider;
            public readonly Func<int, double> VolumeProvider;
            /// <summary>
            /// Passed to the reader only, together with the price and volume providers.
            /// </summary>
            public readonly Func<double> ThresholdProvider;
            public readonly ComputeDelegate Calculator;
            public readonly IDomBuffer Updater;
            public readonly ValueDelegate Resolver;
            /// <summary>
            /// Takes a raw reference price and a direction and returns the adjusted price;
            /// ResolveReferencePrice2 is its only caller here.
            /// </summary>
            public readonly Func<double, int, double> Blender;
            /// <summary>
            /// Lands in SignalCallbacks under the name CountProvider and sizes the bullish
            /// OpenOrders history, never below 10.
            /// </summary>
            public readonly Func<int> LimitProvider;
            /// <summary>
            /// Sizes the bearish ClosedOrders history, also never below 10.
            /// </summary>
            public readonly Func<int> WindowProvider;
            /// <summary>
            /// Gates only bar painting; saving the state and the history callbacks run either way.
            /// </summary>
            public readonly Func<bool> IsEnabled;
            public readonly Action<int, SignalBand, int> OnBarUpdated;
            public readonly Action<int, int> OnBarRemoved;
            /// <summary>
            /// Asked only for bearish signals when plan.gwr is set, and only after the cheaper flag
            /// checks have passed.
            /// </summary>
            public readonly Func<int, SignalBand, int, PlanState, bool> ShouldNotify;
            /// <summary>
            /// Its result is written to state.gqm and decides whether OnSignal fires.
            /// </summary>
            public readonly Func<IndicatorState, bool> IsClosedCheck;
            public readonly Action<int, SignalBand, int> OnSignal;
            public readonly Action<IndicatorState> OnBarSaved;
            public readonly Action<PlanState> OnRecordAdded;
            public readonly Action<Color?, int> PaintBar;
            public readonly Action<int> OnStatusChanged;
            public readonly Func<int, DateTime> DateOf;
            /// <summary>
            /// Optional: when the constructor gets null, a provider returning the constant 0.55 is
            /// used instead.
            /// </summary>
            public readonly Func<double> ScoreDefault;
            /// <summary>
            /// Optional: null falls back to a provider returning the constant 0.35.
            /// </summary>
            public readonly Func<double> AlternateScore;
            /// <summary>
            /// Every argument except the last two is required, and a null one throws
            /// ArgumentNullException while the pipeline is being built, not later while a bar is
            /// processed. The checks run in parameter order, so the first null argument decides
            /// which message is reported.
            /// </summary>
            public DependencyBundle(
                StrategyState source,
                CompositeController clock,
                OperationalHealthEngine settings,
                OrderMarker bars,
                StrategyContext feed,
                BarCache cache,
                Func<int> countProvider,
                Func<int, int> indexMapper,
                Func<int, DateTime> timeProvider,
                Func<int, double> lowProvider,
                Func<int, double> highProvider,
                Func<int, double> openProvider,
                Func<int, double> closeProvider,
                Func<int, double> volumeProvider,
                Func<double> thresholdProvider,
                ComputeDelegate calculator,
                IDomBuffer updater,
                ValueDelegate resolver,
                Func<double, int, double> blender,
                Func<int> limitProvider,
                Func<int> windowProvider,
                Func<bool> isEnabled,
                Action<int, SignalBand, int> onBarUpdated,
                Action<int, int> onBarRemoved,
                Func<int, SignalBand, int, PlanState, bool> shouldNotify,
                Func<IndicatorState, bool> isClosedCheck,
                Action<int, SignalBand, int> onSignal,
                Action<IndicatorState> onBarSaved,
                Action<PlanState> onRecordAdded,
                Action<Color?, int> paintBar,
                Action<int> onStatusChanged,
                Func<int, DateTime> dateOf,
                Func<double> scoreDefault = null,
                Func<double> alternateScore = null)
            {
                Source = source ?? throw new ArgumentNullException(TextResources.aZN());
                Clock = clock ?? throw new ArgumentNullException(TextResources.ayh());
                Settings4 = settings ?? throw new ArgumentNullException(TextResources.ayI());
                Bars = bars ?? throw new ArgumentNullException(TextResources.ayp());
                Feed = feed ?? throw new ArgumentNullException(TextResources.aZL());
                Cache = cache ?? throw new ArgumentNullException(TextResources.ayH());
                CountProvider = countProvider ?? throw new ArgumentNullException(TextResources.ayL());
                IndexMapper = indexMapper ?? throw new ArgumentNullException(TextResources.Baf());
                TimeProvider = timeProvider ?? throw new ArgumentNullException(TextResources.BaG());
                LowProvider = lowProvider ?? throw new ArgumentNullException(TextResources.Bag());
                this.HighProvider = highProvider ?? throw new ArgumentNullException(TextResources.BaH());
                this.OpenProvider = openProvider ?? throw new ArgumentNullException(TextResources.Bah());
                this.CloseProvider = closeProvider ?? throw new ArgumentNullException(TextResources.BaI());
                this.VolumeProvider = volumeProvider ?? throw new ArgumentNullException(TextResources.Bai());
                ThresholdProvider = thresholdProvider ?? throw new ArgumentNullException(TextResources.azP());
                Calculator = calculator ?? throw new ArgumentNullException(TextResources.BaJ());
                Updater = updater ?? throw new ArgumentNullException(TextResources.ayP());
                Resolver = resolver ?? throw new ArgumentNullException(TextResources.Baj());
                Blender = blender ?? throw new ArgumentNullException(TextResources.BaK());
                LimitProvider = limitProvider ?? throw new ArgumentNullException(TextResources.Bak());
                WindowProvider = windowProvider ?? throw new ArgumentNullException(TextResources.BaL());
                IsEnabled = isEnabled ?? throw new ArgumentNullException(TextResources.Bal());
                OnBarUpdated = onBarUpdated ?? throw new ArgumentNullException(TextResources.BaM());
                OnBarRemoved = onBarRemoved ?? throw new ArgumentNullException(TextResources.Bam());
                ShouldNotify = shouldNotify ?? throw new ArgumentNullException(TextResources.BaN());
                IsClosedCheck = isClosedCheck ?? throw new ArgumentNullException(TextResources.Ban());
                OnSignal = onSignal ?? throw new ArgumentNullException(TextResources.BaO());
                OnBarSaved = onBarSaved ?? throw new ArgumentNullException(TextResources.Bao());
                OnRecordAdded = onRecordAdded ?? throw new ArgumentNullException(TextResources.BaP());
                PaintBar = paintBar ?? throw new ArgumentNullException(TextResources.Bap());
                OnStatusChanged = onStatusChanged ?? throw new ArgumentNullException(TextResources.BaQ());
                DateOf = dateOf ?? throw new ArgumentNullException(TextResources.Baq());
                // The fallbacks are lambdas, so the runner always gets a callable provider and
                // never has to test for null; for example, leaving both out gives scores of 0.55
                // and 0.35.
                ScoreDefault = scoreDefault ?? ((Func<double>)(() => 0.55));
                AlternateScore = alternateScore ?? ((Func<double>)(() => 0.35));
            }
        }

        private sealed partial class IDomFormatter
        {
            /// <summary>
            /// The six parts are assigned once in the private constructor and kept for the
            /// formatter's lifetime; the public methods below just forward to them.
            /// </summary>
            private readonly BarStateReader barProvider;
            private readonly EvaluationStages impulseSeeder;
            private readonly ClosedBarSnapshotBuilder contextHolder;
            private readonly BarEvaluator evaluator;
            private readonly EvaluationStateBuilder decisionRouter;
            private readonly PipelineRunner notifier;
            /// <summary>
            /// Static factory: builds every part from the bundle, then passes them to the private
            /// constructor.
            /// </summary>
            internal static IDomFormatter Create(DependencyBundle bundle)
            {
                return new IDomFormatter(BuildParts(bundle));
            }

            /// <summary>
            /// Parts are built in dependency order. The reader, the stages and the snapshot builder
            /// need nothing from each other. The state builder needs the stages and the snapshot
            /// builder, and the runner needs the reader, the state builder and the evaluator, so
            /// those two are built last. The same stages instance ends up both in PipelineParts and
            /// inside the state builder.
            /// </summary>
            private static PipelineParts BuildParts(DependencyBundle bundle)
            {
                // A null bundle throws before any part is built.
                if (bundle == null)
                    throw new ArgumentNullException(TextResources.ayt());

                // The reader gets all price, volume and threshold providers, the calculator, the
                // updater, the resolver and the clock: what it needs to build a session snapshot
                // and band metrics.
                BarStateReader reader = new BarStateReader(new BinFunctionSet(
                    bundle.CountProvider,
                    bundle.IndexMapper,
                    bundle.TimeProvider,
                    bundle.LowProvider,
                    bundle.HighProvider,
                    bundle.OpenProvider,
                    bundle.CloseProvider,
                    bundle.VolumeProvider,
                    bundle.ThresholdProvider,
                    bundle.Calculator,
                    bundle.Updater,
                    bundle.Resolver,
                    bundle.Clock));
                // The stages need only the blender; everything else they use comes from the
                // Document and PlanState passed to each call.
                EvaluationStages stages = new EvaluationStages(bundle.Blender);
                // The snapshot builder sees the source as Chart and the settings engine as
                // Settings5 through ContextBundle.
                ClosedBarSnapshotBuilder snapshotBuilder = new ClosedBarSnapshotBuilder(new ContextBundle(
                    bundle.Source,
                    bundle.Clock,
                    bundle.Settings4));
                // The evaluator gets only the feed and callbacks. Note that bundle.LimitProvider
                // fills the countProvider slot of SignalCallbacks.
                BarEvaluator barEvaluator = new BarEvaluator(new SignalCallbacks(
                    bundle.Feed,
                    bundle.LimitProvider,
                    bundle.WindowProvider,
                    bundle.IsEnabled,
                    bundle.IndexMapper,
                    bundle.OnBarUpdated,
                    bundle.OnBarRemoved,
                    bundle.ShouldNotify,
                    bundle.IsClosedCheck,
                    bundle.OnSignal,
                    bundle.OnBarSaved,
                    bundle.OnRecordAdded,
                    bundle.PaintBar));
                // The state builder reuses the instances built above, so state in the stages or
                // snapshot builder is shared with any other holder of them.
                EvaluationStateBuilder stateBuilder = new EvaluationStateBuilder(stages, snapshotBuilder);
                // The runner combines its own dependencies (bars, feed, cache, status and date
                // callbacks, the two score providers) with the reader, state builder and evaluator
                // it drives.
                PipelineRunner runner = new PipelineRunner(new PipelineDependencies(
                    bundle.Bars,
                    bundle.Feed,
                    bundle.Cache,
                    bundle.OnStatusChanged,
                    bundle.DateOf,
                    bundle.ScoreDefault,
                    bundle.AlternateScore), reader, stateBuilder, barEvaluator);

                // All six parts go into one carrier so the constructor can check them together.
                return new PipelineParts(reader, stages, snapshotBuilder, barEvaluator, stateBuilder, runner);
            }

            /// <summary>
            /// Private, so callers go through Create; a null carrier throws.
            /// </summary>
            private IDomFormatter(PipelineParts parts)
            {
                if (parts == null)
                    throw new ArgumentNullException(TextResources.BaR());

                this.barProvider = parts.Provider;
                this.impulseSeeder = parts.Seeder;
                this.contextHolder = parts.Context;
                this.evaluator = parts.Evaluator;
                this.decisionRouter = parts.Router;
                this.notifier = parts.Notifier;
            }

            /// <summary>
            /// Full per-bar run through the runner; the formatter adds no logic of its own.
            /// </summary>
            public void Notify(int barIndex)
            {
                this.notifier.RunBar(barIndex);
            }

            /// <summary>
            /// Forwards to the runner's EvaluateBar; the caller gets the finished state and the
            /// transform to pass in for the next bar.
            /// </summary>
            public void ProcessBar(int barIndex, PlanState plan, Transform transform, MtfDecision mtf, bool isFinal, out IndicatorState state, out Transform nextTransform)
            {
                this.notifier.EvaluateBar(barIndex, plan, transform, mtf, isFinal, out state, out nextTransform);
            }

            /// <summary>
            /// Skips the runner and the reader: the caller supplies an already-read record and
            /// inputs, and the state builder evaluates the closed bar directly.
            /// </summary>
            public void ProcessClosedBar2(PlanRecord record, PlanState plan, Transform transform, IndicatorInputs inputs, MtfDecision mtf, bool isFinal, out IndicatorState state, out Transform nextTransform)
            {
                this.decisionRouter.EvaluateClosedBar(record, plan, transform, inputs, mtf, isFinal, out state, out nextTransform);
            }

            /// <summary>
            /// Exposes the reader's band-metric build so a caller can compute a Balance with its
            /// own next-bar high and open values.
            /// </summary>
            public Balance ComputeBandState(App.Planning.Session session, PlanState plan, double nextHigh, double nextOpen)
            {
                return this.barProvider.BuildBandMetrics2(session, plan, nextHigh, nextOpen);
            }

            /// <summary>
            /// Carrier between BuildParts and the constructor; its constructor rejects any null, so
            /// the formatter can rely on all six fields being set.
            /// </summary>
            private sealed class PipelineParts
            {
                internal readonly BarStateReader Provider;
                internal readonly EvaluationStages Seeder;
                internal readonly ClosedBarSnapshotBuilder Context;
                internal readonly BarEvaluator Evaluator;
                internal readonly EvaluationStateBuilder Router;
                internal readonly PipelineRunner Notifier;
                public PipelineParts(
                    BarStateReader reader,
                    EvaluationStages stages,
                    ClosedBarSnapshotBuilder snapshotBuilder,
                    BarEvaluator barEvaluator,
                    EvaluationStateBuilder stateBuilder,
                    PipelineRunner runner)
                {
                    this.Provider = reader ?? throw new ArgumentNullException(TextResources.BcD());
                    this.Seeder = stages ?? throw new ArgumentNullException(TextResources.Bcd());
                    this.Context = snapshotBuilder ?? throw new ArgumentNullException(TextResources.BcE());
                    this.Evaluator = barEvaluator ?? throw new ArgumentNullException(TextResources.Bce());
                    this.Router = stateBuilder ?? throw new ArgumentNullException(TextResources.BcF());
                    this.Notifier = runner ?? throw new ArgumentNullException(TextResources.Bcf());
                }
            }

            /// <summary>
            /// Subset of the bundle that the evaluator needs: the feed, the history-size providers
            /// and the signal, save and paint callbacks.
            /// </summary>
            private sealed class SignalCallbacks
            {
                public readonly StrategyContext Feed;
                /// <summary>
                /// Holds the bundle's LimitProvider; it is the size argument for the bullish
                /// OpenOrders history.
                /// </summary>
                public readonly Func<int> CountProvider;
                public readonly Func<int> WindowProvider;
                public readonly Func<bool> IsEnabled;
                public readonly Func<int, int> IndexMapper;
                public readonly Action<int, SignalBand, int> OnBarUpdated;
                public readonly Action<int, int> OnBarRemoved;
                public readonly Func<int, SignalBand, int, PlanState, bool> ShouldNotify;
                public readonly Func<IndicatorState, bool> IsClosedCheck;
                public readonly Action<int, SignalBand, int> OnSignal;
                public readonly Action<IndicatorState> OnBarSaved;
                public readonly Action<PlanState> OnRecordAdded;
                public readonly Action<Color?, int> PaintBar;
                public SignalCallbacks(
                    StrategyContext feed,
                    Func<int> countProvider,
                    Func<int> windowProvider,
                    Func<bool> isEnabled,
                    Func<int, int> indexMapper,
                    Action<int, SignalBand, int> onBarUpdated,
                    Action<int, int> onBarRemoved,
                    Func<int, SignalBand, int, PlanState, bool> shouldNotify,
                    Func<IndicatorState, bool> isClosedCheck,
                    Action<int, SignalBand, int> onSignal,
                    Action<IndicatorState> onBarSaved,
                    Action<PlanState> onRecordAdded,
                    Action<Color?, int> paintBar)
                {
                    this.Feed = feed ?? throw new ArgumentNullException(TextResources.aZL());
                    this.CountProvider = countProvider ?? throw new ArgumentNullException(TextResources.Bak());
                    this.WindowProvider = windowProvider ?? throw new ArgumentNullException(TextResources.BaL());
                    this.IsEnabled = isEnabled ?? throw new ArgumentNullException(TextResources.Bal());
                    this.IndexMapper = indexMapper ?? throw new ArgumentNullException(TextResources.Baf());
                    this.OnBarUpdated = onBarUpdated ?? throw new ArgumentNullException(TextResources.BaM());
                    this.OnBarRemoved = onBarRemoved ?? throw new ArgumentNullException(TextResources.Bam());
                    this.ShouldNotify = shouldNotify ?? throw new ArgumentNullException(TextResources.BaN());
                    this.IsClosedCheck = isClosedCheck ?? throw new ArgumentNullException(TextResources.Ban());
                    this.OnSignal = onSignal ?? throw new ArgumentNullException(TextResources.BaO());
                    this.OnBarSaved = onBarSaved ?? throw new ArgumentNullException(TextResources.Bao());
                    this.OnRecordAdded = onRecordAdded ?? throw new ArgumentNullException(TextResources.BaP());
                    this.PaintBar = paintBar ?? throw new ArgumentNullException(TextResources.Bap());
                }
            }

            /// <summary>
            /// Records one finished bar: signal history callbacks first, then the stored state and
            /// save callbacks under the feed lock, then optional painting, and finally the
            /// transform written to Feed.Settings.
            /// </summary>
            private sealed class BarEvaluator
            {
                private readonly SignalCallbacks dependencies;
                public BarEvaluator(SignalCallbacks callbacks)
                {
                    this.dependencies = callbacks ?? throw new ArgumentNullException(TextResources.ayt());
                }

                /// <summary>
                /// Packs the feed's OrdersById and Slots into an IndicatorInputs for the closed-bar
                /// stages.
                /// </summary>
                public IndicatorInputs CreateSnapshot()
                {
                    return new IndicatorInputs(this.dependencies.Feed.OrdersById, this.dependencies.Feed.Slots, true);
                }

                /// <summary>
                /// A null state returns at once, so nothing is recorded and Feed.Settings keeps its
                /// earlier transform. History runs before saving, so a gqm value set by
                /// IsClosedCheck is already on the state when it is stored and handed to
                /// OnBarSaved.
                /// </summary>
                public void RecordSignal(int barIndex, IndicatorState state, Transform transform, PlanState plan)
                {
                    if (state == null)
                        return;

                    this.UpdateSignalHistory(barIndex, state, plan);
                    this.ApplyScoreModulation(barIndex, state, plan);
                    // Written only after the state has been saved, so Feed.Settings holds the
                    // transform from the last bar that produced a state.
                    this.dependencies.Feed.Settings = transform;
                }

                /// <summary>
                /// Every branch needs state.gpb to be nonzero, so a zero gpb leaves all history
                /// callbacks untouched.
                /// </summary>
                private void UpdateSignalHistory(int barIndex, IndicatorState state, PlanState plan)
                {
                    // Runs for any nonzero gpb, before the removal check, so a bar can be updated
                    // and removed in the same call.
                    if (state.gpb != 0)
                        this.dependencies.OnBarUpdated(barIndex, state.gos, state.gpb);
                    // Removal needs all three: a signal, a failure regime in RegimeState, and gqh.
                    if (state.gpb != 0 && IsFailureRegime(state.RegimeState) && state.gqh)
                        this.dependencies.OnBarRemoved(state.gpb, barIndex);
                    // Bullish strength with plan.gwp set adds to OpenOrders. The size argument is
                    // never below 10: a provider result of 4 gives 10, and 25 stays 25.
                    if (plan.gwp && state.gpb != 0 && state.Strength == SignalStrength.bullish)
                        AddSignalHistory(this.dependencies.Feed.OpenOrders, state, Math.Max(10, this.dependencies.CountProvider()));
                    // Bearish strength with plan.gwq set adds to ClosedOrders, with WindowProvider
                    // floored at 10 in the same way.
                    if (plan.gwq && state.gpb != 0 && state.Strength == SignalStrength.bearish)
                        AddSignalHistory(this.dependencies.Feed.ClosedOrders, state, Math.Max(10, this.dependencies.WindowProvider()));
                    // Because of short-circuit evaluation, ShouldNotify is called only when
                    // plan.gwr is set, gpb is nonzero and strength is bearish; bullish states
                    // never reach it.
                    if (plan.gwr && state.gpb != 0 && state.Strength == SignalStrength.bearish &&
                        this.dependencies.ShouldNotify(barIndex, state.gos, state.gpb, plan))
                    {
                        // gqm is written only inside this branch; otherwise it keeps whatever
                        // value the state already had.
                        state.gqm = this.dependencies.IsClosedCheck(state);
                        if (state.gqm)
                            this.dependencies.OnSignal(barIndex, state.gos, state.gpb);
                    }
                }

                /// <summary>
                /// Storing the state and running OnBarSaved and OnRecordAdded happen inside one
                /// lock on Feed.SyncRoot. A reader taking that lock sees either none or all of
                /// them, and the callbacks run while the lock is held.
                /// </summary>
                private void ApplyScoreModulation(int barIndex, IndicatorState state, PlanState plan)
                {
                    lock (this.dependencies.Feed.SyncRoot)
                    {
                        // The indexer assignment replaces any state already stored for this bar
                        // index, so evaluating a bar again overwrites its earlier result.
                        this.dependencies.Feed.OrdersById[barIndex] = state;
                        this.dependencies.OnBarSaved(state);
                        this.dependencies.OnRecordAdded(plan);
                    }

                    // Painting runs outside the lock and only when IsEnabled returns true at this
                    // moment.
                    if (this.dependencies.IsEnabled())
                    {
                        // The color comes from gqo, the regime and the strength and may be null;
                        // PaintBar gets it as is.
                        Color? barColor = GetBarColorForRegime(state.gqo, state.RegimeState, state.Strength);
                        // The bar index is mapped through IndexMapper first, so PaintBar receives
                        // the mapped index, not the one used as the OrdersById key.
                        this.dependencies.PaintBar(barColor, this.dependencies.IndexMapper(barIndex));
                    }
                }
            }

            /// <summary>
            /// Apart from the blender, holds no state of its own: each method works on a Document
            /// passed by ref, so its writes land in the caller's document, and most of the work
            /// goes to static helpers of the enclosing class.
            /// </summary>
            private sealed class EvaluationStages
            {
                private readonly Func<double, int, double> blender;
                public EvaluationStages(Func<double, int, double> referenceBlender)
                {
                    this.blender = referenceBlender ?? throw new ArgumentNullException(TextResources.BaK());
                }

                /// <summary>
                /// Builds buy and sell impulse seeds from three sources (bands, price bin,
                /// composite LVN), then merges them into doc.impulses. Drives need the matching band,
                /// the aggressor bias, band strength beyond plan.a and both balance thresholds.
                /// </summary>
                public void SeedImpulses(PlanState plan, PlanRecord record, ref Document doc)
                {
                    // Both inputs come from the record that TryReadBar built, so priceBinSignal
                    // here is the value ResolveCloseBand set from balance.B.
                    App.Planning.Session session = record.evaluation;
                    Balance balance = record.BandMetrics;

                    // All five conditions must hold. For example, with plan.a = 2, upperBand.C =
                    // 2.5 passes, and 1.9 fails.
                    bool bullishDrive = session.priceBinSignal == SignalBand.bullish &&
                        session.hca == SignalBias.aggBuy &&
                        session.upperBand.C >= plan.a &&
                        balance.c >= plan.b &&
                        balance.a >= plan.C;
                    // Mirror of the bullish drive: lowerBand.C must be at or below -plan.a, sell
                    // aggression must come from hcc, balance.D replaces balance.c, and the price
                    // bin must read none.
                    bool bearishDrive = session.priceBinSignal == SignalBand.none &&
                        session.hcc == SignalBias.aggSell &&
                        session.lowerBand.C <= -plan.a &&
                        balance.D >= plan.b &&
                        balance.a >= plan.C;

                    // Needs balance.b of at least plan.c, balance.B of at most 0.6, and one sign
                    // against the upside: sell aggression, hby.C at or below half of -plan.a (with
                    // plan.a = 2, at most -1), or a close below the open.
                    bool bullishHold = (balance.hbo || balance.b >= plan.c || session.priceBinSignal != SignalBand.bullish) &&
                        balance.b >= plan.c &&
                        balance.B <= 0.6 &&
                        (session.hca == SignalBias.aggSell ||
                         session.hby.C <= -plan.a * 0.5 ||
                         session.close < session.open);
                    // Mirror of the bullish hold on balance.C, with balance.B at least
                    // IcebergIntervalCvThreshold, and buy aggression, hby.C at or above half of
                    // plan.a, or a close above the open.
                    bool bearishHold = (balance.hbp || balance.C >= plan.c || session.priceBinSignal != SignalBand.none) &&
                        balance.C >= plan.c &&
                        balance.B >= IcebergIntervalCvThreshold &&
                        (session.hcc == SignalBias.aggBuy ||
                         session.hby.C >= plan.a * 0.5 ||
                         session.close > session.open);
                    // Reversals use plan.D as the band limit and only half of plan.c on the
                    // balance side; with plan.c = 0.4 the limit is 0.2. The bearish case also
                    // needs a close at or above the open and balance.B of at least 0.5.
                    bool bearishReversal = session.lowerBand.C <= -plan.D &&
                        balance.B >= 0.5 &&
                        session.close >= session.open &&
                        balance.C >= plan.c * 0.5;
                    bool bullishReversal = session.upperBand.C >= plan.D &&
                        balance.B <= 0.5 &&
                        session.close <= session.open &&
                        balance.b >= plan.c * 0.5;

                    // Only the band seed takes the six flags; the price-bin and LVN seeds are
                    // built from plan, session and balance alone.
                    Extent bandSeed = BuildImpulseSeedFromBands(
                        plan,
                        session,
                        balance,
                        bullishDrive,
                        bearishDrive,
                        bullishHold,
                        bearishHold,
                        bearishReversal,
                        bullishReversal);
                    Extent priceBinSeed = BuildImpulseSeedFromPriceBin(
                        plan,
                        session,
                        balance);
                    Extent lvnSeed = BuildImpulseSeedFromCompositeLvn(
                        plan,
                        session,
                        balance);
                    // The merge also gets the session, so the combined seed can depend on it and
                    // not just on the three seeds.
                    Extent combinedSeed = CombineImpulseSeeds(
                        session,
                        bandSeed,
                        priceBinSeed,
                        lvnSeed);

                    // The combined seed's gjd component lands in impulses.b; the other names match one
                    // to one.
                    doc.impulses.A = combinedSeed.A;
                    doc.impulses.a = combinedSeed.a;
                    doc.impulses.B = combinedSeed.B;
                    doc.impulses.b = combinedSeed.gjd;
                    doc.impulses.C = combinedSeed.C;
                    doc.impulses.c = combinedSeed.c;
                    // The note comes from whichever component dominates the combined seed; a blank
                    // result is replaced by a fixed resource text, so the tags below always follow
                    // some text.
                    doc.notes = ResolveDominantImpulseSeedNote(combinedSeed);
                    if (string.IsNullOrWhiteSpace(doc.notes))
                        doc.notes = TextResources.cI();
                    // A tag is appended when any price-bin component is positive; all-zero or
                    // negative seeds add nothing, so the note shows whether this source
                    // contributed.
                    if ((priceBinSeed.A > 0.0 ||
                         priceBinSeed.a > 0.0 ||
                         priceBinSeed.B > 0.0 ||
                         priceBinSeed.gjd > 0.0 ||
                         priceBinSeed.C > 0.0) ||
                        priceBinSeed.c > 0.0)
                    {
                        doc.notes += TextResources.BcG();
                    }
                    // Same test for the LVN seed; when both apply, the price-bin tag comes first.
                    if ((lvnSeed.A > 0.0 ||
                         lvnSeed.a > 0.0 ||
                         lvnSeed.B > 0.0 ||
                         lvnSeed.gjd > 0.0 ||
                         lvnSeed.C > 0.0) ||
                        lvnSeed.c > 0.0)
                    {
                        doc.notes += TextResources.Bcg();
                    }
                }

                /// <summary>
                /// The incoming transform is copied into segment.scores and decayed in place with this
                /// bar's seeds. Bullish sides are A, b and C; bearish sides are a, B and c. For
                /// example, A=0.2, b=0.7, C=0.1 gives 0.7.
                /// </summary>
                public void ApplyDecay(PlanState plan, Transform transform, ref Document doc)
                {
                    // segment is a ref alias into doc.decision, so every write below goes straight
                    // into the caller's document.
                    ref Segment segment = ref doc.decision;
                    // The previous scores are replaced by the incoming transform before decay, so
                    // decay always starts from the caller's carried-forward values.
                    segment.scores = transform;
                    // The helper changes the scores in place through the ref, using this bar's six
                    // impulse components.
                    ApplyDecayAndImpulses(
                        ref segment.scores,
                        plan,
                        doc.impulses.A,
                        doc.impulses.a,
                        doc.impulses.B,
                        doc.impulses.b,
                        doc.impulses.C,
                        doc.impulses.c);
                    segment.bullPressure = Math.Max(
                        segment.scores.A,
                        Math.Max(segment.scores.b, segment.scores.C));
                    segment.strength = Math.Max(
                        segment.scores.a,
                        Math.Max(segment.scores.B, segment.scores.c));
                    // The composite bias is taken from the two decayed pressures, before any
                    // regime is chosen.
                    segment.hcm = ToCompositeBias(segment.bullPressure, segment.strength);
                    // Runs after scores, pressures and bias are set and before either regime
                    // resolver.
                    InitializeClosedBarDecision(plan, ref doc);
                    // These maxima use only this bar's impulses, not the decayed scores; for
                    // example a = 0.1, B = 0.4, c = 0.3 gives a bearish impulse of 0.4.
                    double bullishImpulse = Math.Max(
                        doc.impulses.A,
                        Math.Max(doc.impulses.b, doc.impulses.C));
                    double bearishImpulse = Math.Max(
                        doc.impulses.a,
                        Math.Max(doc.impulses.B, doc.impulses.c));
                    // Failure regimes are tried first; the primary regime is resolved only when no
                    // failure regime applied.
                    bool resolvedFailure = TryResolveClosedBarFailureRegime(
                        plan,
                        bullishImpulse,
                        bearishImpulse,
                        ref doc);

                    if (!resolvedFailure)
                        TryResolveClosedBarPrimaryRegime(plan, ref doc);

                    // Thresholds are applied last, whichever resolver set the regime.
                    ApplyClosedBarDecisionThresholds(plan, ref doc);
                }

                /// <summary>
                /// Three fixed phases. The failure state writes RouteInfo.hct and hcu, which the
                /// score modulation and the transition gate read, so it has to run first; labels
                /// and cooldown come last so they see the final score.
                /// </summary>
                public void RunClosedBarPipeline(PlanState plan, IndicatorInputs inputs, MtfDecision mtf, ref Document doc)
                {
                    this.UpdateFailureState(plan, inputs.Levels(), ref doc);
                    this.ApplyScoreAdjustments(plan, mtf, ref doc);
                    this.ApplySurfaceNotes(plan, inputs, ref doc);
                }

                /// <summary>
                /// Each value feeds the next: the cluster state A goes into hcs, the recent-history
                /// memory hct goes into the transition state hcu, so reordering these calls would
                /// feed stale values forward.
                /// </summary>
                public void UpdateFailureState(PlanState plan, IReadOnlyDictionary<int, IndicatorState> history, ref Document doc)
                {
                    ref Segment segment = ref doc.decision;
                    ref RouteInfo routeInfo = ref doc.RouteInfo;

                    routeInfo.A = ComputeFailureClusterConditionState(
                        segment.scores.A,
                        segment.scores.a,
                        segment.scores.B,
                        segment.scores.b,
                        segment.scores.C,
                        segment.scores.c,
                        segment.regimeState,
                        segment.score);
                    routeInfo.hcs = ComputeFailureReferenceClusterCondition(
                        segment.direction,
                        routeInfo.A);
                    // Looks up recent stored states around this bar's absoluteIndex in the
                    // supplied history.
                    routeInfo.hct = BuildRecentSnapshotMemoryState(
                        history,
                        doc.evaluation.absoluteIndex,
                        plan);
                    routeInfo.hcu = ComputeRecentSnapshotTransitionState(
                        segment.priceOnlyDominantSide,
                        segment.regimeState,
                        segment.direction,
                        segment.score,
                        routeInfo.hct,
                        plan);
                }

                /// <summary>
                /// Score-changing steps (modulation, MTF, LVN, hierarchy) run first and their notes
                /// are appended after them. Strength assessment, the transition gate and the
                /// structural outcomes follow, and the failure policy runs last so it reads the
                /// final regime and score.
                /// </summary>
                public void ApplyScoreAdjustments(PlanState plan, MtfDecision mtf, ref Document doc)
                {
                    this.ApplyScoreModulation(plan, ref doc);
                    ApplyClosedBarMtfScoreAdjustment(plan, mtf, ref doc);
                    ApplyCompositeLvnScoreAdjustment(plan, ref doc);
                    ApplyCompositeMtfHierarchyScoreAdjustment(plan, mtf, ref doc);
                    AppendClosedBarAdjustmentNotes(ref doc);
                    ApplyClosedBarStrengthAssessment(plan, ref doc);
                    this.ApplyTransitionGate(plan, ref doc);
                    ApplyClosedBarMtfStructuralOutcome(plan, mtf, ref doc);
                    ApplyCompositeLvnStructuralEventOutcome(plan, mtf, ref doc);
                    ApplyCompositeMtfHierarchyStructuralOutcome(plan, mtf, ref doc);
                    this.ResolveFailurePolicy(plan, ref doc);
                }

                /// <summary>
                /// The score passes through up to three stages in turn: recent-snapshot modulation,
                /// the mode-conditioned blend, and, when plan.hbh is set, microstructure
                /// modulation. Each stage's result becomes segment.score for the next one.
                /// </summary>
                public void ApplyScoreModulation(PlanState plan, ref Document doc)
                {
                    ref Segment segment = ref doc.decision;
                    ref RouteInfo routeInfo = ref doc.RouteInfo;
                    ref Workspace workspace = ref doc.quality;

                    workspace.ScoreModulation = EvaluateRecentSnapshotScoreModulation(
                        segment.priceOnlyDominantSide,
                        segment.regimeState,
                        segment.direction,
                        segment.score,
                        routeInfo.hct,
                        routeInfo.hcu,
                        plan);
                    // The score from before modulation is kept in segment.b before it is
                    // overwritten.
                    segment.b = segment.score;
                    segment.score = workspace.ScoreModulation.D;

                    workspace.ScoreBlend = EvaluateModeConditionedScoreBlend(
                        segment.priceOnlyDominantSide,
                        segment.regimeState,
                        segment.signalBand,
                        segment.direction,
                        segment.score,
                        routeInfo.hct,
                        routeInfo.hcu,
                        routeInfo.A,
                        routeInfo.hcs,
                        plan);
                    // The blend starts from the score already modulated above, not from the
                    // original.
                    segment.score = workspace.ScoreBlend.D;

                    // Dual-mode evaluation only runs when plan.hbh is set and MicroContext.A holds.
                    // Otherwise MicroContext.cea is left as it was.
                    if (plan.hbh && workspace.MicroContext.A)
                    {
                        // Counts as a dynamic exit only when compositeLvn.A holds and its event
                        // kind is dynamicStop or dynamicRollover.
                        bool isDynamicExit = doc.evaluation.compositeLvn.A &&
                            (doc.evaluation.compositeLvn.ghm == EventKind.dynamicStop ||
                             doc.evaluation.compositeLvn.ghm == EventKind.dynamicRollover);
                        // When compositeLvn.A is false, the pocket is the PocketKind with value 0
                        // and ghh is not read.
                        PocketKind pocket = (PocketKind)(doc.evaluation.compositeLvn.A
                            ? doc.evaluation.compositeLvn.ghh
                            : 0);
                        // Inner or Outer marks strong absorption, Upper moderate and Lower weak;
                        // other pocket values set none of the three.
                        bool isCorePocket = pocket == PocketKind.Inner ||
                            pocket == PocketKind.Outer;
                        bool isUpperPocket = pocket == PocketKind.Upper;
                        bool isLowerPocket = pocket == PocketKind.Lower;
                        // Missing micro-context parts fall back to defaults: a null cdp gives no
                        // momentum and None2, a null cdq gives FillMode.none, and a null cdw or
                        // cdx gives false. maxT and maxC start at zero, and the threshold comes
                        // from plan.Ba.
                        ModeInput modeInput = new ModeInput
                        {
                            MtfBias = segment.direction,
                            HasStructure = isDynamicExit,
                            Side = workspace.MicroContext.cdv.Exit.Kind,
                            HasMomentum = workspace.MicroContext.cdp != null &&
                                workspace.MicroContext.cdp.Settings6 >= AbsorptionSide.fusion,
                            Level = workspace.MicroContext.cdv.Entry,
                            Absorption = workspace.MicroContext.cdp != null
                                ? workspace.MicroContext.cdp.Settings6
                                : AbsorptionSide.None2,
                            PriceActionLevel = workspace.MicroContext.cdq != null
                                ? workspace.MicroContext.cdq.Profile
                                : FillMode.none,
                            HasPriceActionConfirm = workspace.MicroContext.cdq != null &&
                                workspace.MicroContext.cdq.Profile >= FillMode.fusion,
                            HasAbsorptionConfirm = workspace.MicroContext.cdw != null &&
                                workspace.MicroContext.cdw.IsLong,
                            HasCounterSignal = workspace.MicroContext.cdx != null &&
                                workspace.MicroContext.cdx.IsTriggered,
                            HasStrongAbsorption = isCorePocket,
                            HasModerateAbsorption = isUpperPocket,
                            HasWeakAbsorption = isLowerPocket,
                            maxT = 0.0,
                            maxC = 0.0,
                            activeThreshold = plan.Ba
                        };
                        workspace.MicroContext.cea = EvaluateDualMode(modeInput);
                    }

                    // Microstructure modulation depends only on plan.hbh, not on MicroContext.A,
                    // so it can run even when the dual-mode step above was skipped.
                    if (plan.hbh)
                    {
                        // When hbk is off, cdt.Quality is forced to 1.0 before the microstructure
                        // modulation reads it.
                        if (!plan.hbk)
                            workspace.MicroContext.cdt.Quality = 1.0;

                        workspace.MicrostructureModulation = EvaluateMicrostructureModulation(
                            segment.direction,
                            segment.score,
                            workspace.MicroContext);
                        // plan.az scales only boosts above 1.0. With g = 1.4 and az = 0.5, g
                        // becomes 1.0 + 0.4 × 0.5 = 1.2 and gkf is recomputed as score × 1.2. A
                        // result below 1.0, for example az = -2 giving 0.2, is raised to 1.0. With
                        // az = 1.0 or g ≤ 1.0 the evaluator's values are kept.
                        double boostWeight = plan.az;
                        if (boostWeight != 1.0 && workspace.MicrostructureModulation.g > 1.0)
                        {
                            double scaledBoost = 1.0 + (workspace.MicrostructureModulation.g - 1.0) * boostWeight;
                            workspace.MicrostructureModulation.g = Math.Max(1.0, scaledBoost);
                            workspace.MicrostructureModulation.gkf = segment.score * workspace.MicrostructureModulation.g;
                        }
                        // gkf always replaces the score, whether it came straight from the
                        // evaluator or was rebuilt above.
                        segment.score = workspace.MicrostructureModulation.gkf;
                    }
                }

                /// <summary>
                /// The gate result is stored in quality.TransitionGate before its outcome is applied, because the
                /// outcome step reads it from the document.
                /// </summary>
                public void ApplyTransitionGate(PlanState plan, ref Document doc)
                {
                    ref Segment segment = ref doc.decision;
                    ref RouteInfo routeInfo = ref doc.RouteInfo;
                    // Besides the snapshot states, the gate also reads the market-condition tag
                    // and the signal band.
                    doc.quality.TransitionGate = EvaluateRecentSnapshotTransitionGate(
                        segment.priceOnlyDominantSide,
                        segment.regimeState,
                        segment.signalBand,
                        segment.direction,
                        segment.score,
                        segment.marketConditionTag,
                        routeInfo.hct,
                        routeInfo.hcu,
                        plan);
                    ApplyClosedBarTransitionGateOutcome(ref doc);
                }

                /// <summary>
                /// Recomputes the cluster condition from the final scores, after all adjustments,
                /// and stores it in doc.execution instead of RouteInfo, so route.hda can differ
                /// from routeInfo.A. hct and hcu are still the values from UpdateFailureState.
                /// </summary>
                public void ResolveFailurePolicy(PlanState plan, ref Document doc)
                {
                    ref App.Planning.Session session = ref doc.evaluation;
                    ref Segment segment = ref doc.decision;
                    ref RouteInfo routeInfo = ref doc.RouteInfo;
                    ref Route route = ref doc.execution;
                    // The reference profile is built from the upper band, hbw, the lower band and
                    // the synthetic-profile flag.
                    route.A = BuildFailureReferenceComponentProfileFromBands(
                        session.upperBand,
                        session.hbw,
                        session.lowerBand,
                        session.isSyntheticProfile);
                    route.hda = ComputeFailureClusterConditionState(
                        segment.scores.A,
                        segment.scores.a,
                        segment.scores.B,
                        segment.scores.b,
                        segment.scores.C,
                        segment.scores.c,
                        segment.regimeState,
                        segment.score);
                    route.hdb = ComputeFailureReferenceClusterCondition(
                        segment.direction,
                        route.hda);
                    // The policy decision goes to hdd and its explanatory text comes back through
                    // an out parameter, stored in hde below.
                    route.hdd = ResolveEffectiveStrongFailureConflictPolicy(
                        segment.regimeState,
                        segment.marketConditionTag,
                        route.hda,
                        route.hdb,
                        routeInfo.hct,
                        routeInfo.hcu,
                        plan,
                        out string policyNote);

                    route.hde = policyNote;
                }

                /// <summary>
                /// Cooldown suppression runs after the labels so it can override them. It only
                /// applies when inputs are ready and the direction is nonzero.
                /// </summary>
                public void ApplySurfaceNotes(PlanState plan, IndicatorInputs inputs, ref Document doc)
                {
                    // Surface notes are appended first, then the reference price is resolved, and
                    // then the labels are applied.
                    AppendClosedBarSurfaceNotes(ref doc);
                    this.ResolveReferencePrice2(ref doc);
                    ApplyClosedBarSignalLabels(plan, ref doc);
                    // Short-circuit evaluation means the cooldown check and inputs.Bars() are not
                    // touched when inputs are not ready or the direction is zero.
                    if (inputs.IsReady() &&
                        doc.decision.direction != 0 &&
                        !IsAllowedByBandSignalCooldown(
                            doc.evaluation.absoluteIndex,
                            doc.decision.signalBand,
                            doc.decision.direction,
                            plan,
                            inputs.Bars()))
                    {
                        SuppressClosedBarSignalForCooldown(ref doc);
                    }
                }

                public void ResolveReferencePrice2(ref Document doc)
                {
                    // Session and segment are read as copies; only doc.structure is written.
                    App.Planning.Session session = doc.evaluation;
                    Segment segment = doc.decision;
                    string referenceNote;
                    // The regime picks among the bar's open, high, low and close and the d
                    // components of hby, upperBand, hbw and lowerBand.
                    doc.structure.hdi = ResolveReferencePrice(
                        segment.regimeState,
                        session.open,
                        session.high,
                        session.low,
                        session.close,
                        session.hby.d,
                        session.upperBand.d,
                        session.hbw.d,
                        session.lowerBand.d,
                        out referenceNote);
                    doc.structure.hdj = referenceNote;

                    // The blender runs after the raw price is resolved, using the direction.
                    // The note describes the price before blending.
                    doc.structure.hdi = this.blender(doc.structure.hdi, segment.direction);
                }
            }

            /// <summary>
            /// The reader's view of the bundle: the bar-data providers, the threshold, the
            /// calculation delegates and the clock.
            /// </summary>
            private sealed class BinFunctionSet
            {
                public readonly Func<int> CountProvider;
                public readonly Func<int, int> IndexMapper;
                public readonly Func<int, DateTime> TimeProvider;
                public readonly Func<int, double> LowProvider;
                public readonly Func<int, double> HighProvider;
                public readonly Func<int, double> OpenProvider;
                public readonly Func<int, double> CloseProvider;
                public readonly Func<int, double> VolumeProvider;
                public readonly Func<double> ThresholdProvider;
                public readonly ComputeDelegate Calculator;
                public readonly IDomBuffer Updater;
                public readonly ValueDelegate Resolver;
                public readonly CompositeController Clock;
                public BinFunctionSet(
                    Func<int> countProvider,
                    Func<int, int> indexMapper,
                    Func<int, DateTime> timeProvider,
                    Func<int, double> lowProvider,
                    Func<int, double> highProvider,
                    Func<int, double> openProvider,
                    Func<int, double> closeProvider,
                    Func<int, double> volumeProvider,
                    Func<double> thresholdProvider,
                    ComputeDelegate calculator,
                    IDomBuffer updater,
                    ValueDelegate resolver,
                    CompositeController clock)
                {
                    this.CountProvider = countProvider ?? throw new ArgumentNullException(TextResources.ayL());
                    this.IndexMapper = indexMapper ?? throw new ArgumentNullException(TextResources.Baf());
                    this.TimeProvider = timeProvider ?? throw new ArgumentNullException(TextResources.BaG());
                    this.LowProvider = lowProvider ?? throw new ArgumentNullException(TextResources.Bag());
                    this.HighProvider = highProvider ?? throw new ArgumentNullException(TextResources.BaH());
                    this.OpenProvider = openProvider ?? throw new ArgumentNullException(TextResources.Bah());
                    this.CloseProvider = closeProvider ?? throw new ArgumentNullException(TextResources.BaI());
                    this.VolumeProvider = volumeProvider ?? throw new ArgumentNullException(TextResources.Bai());
                    this.ThresholdProvider = thresholdProvider ?? throw new ArgumentNullException(TextResources.azP());
                    this.Calculator = calculator ?? throw new ArgumentNullException(TextResources.BaJ());
                    this.Updater = updater ?? throw new ArgumentNullException(TextResources.ayP());
                    this.Resolver = resolver ?? throw new ArgumentNullException(TextResources.Baj());
                    this.Clock = clock ?? throw new ArgumentNullException(TextResources.ayh());
                }
            }

            /// <summary>
            /// The snapshot builder's view: source, clock and settings engine. It uses the same
            /// null-check messages as the matching bundle entries, so a missing argument is
            /// reported the same way at either level.
            /// </summary>
            private sealed class ContextBundle
            {
                public readonly StrategyState Chart;
                public readonly CompositeController Clock;
                public readonly OperationalHealthEngine Settings5;
                public ContextBundle(StrategyState chart, CompositeController clock, OperationalHealthEngine settings)
                {
                    this.Chart = chart ?? throw new ArgumentNullException(TextResources.aZN());
                    this.Clock = clock ?? throw new ArgumentNullException(TextResources.ayh());
                    this.Settings5 = settings ?? throw new ArgumentNullException(TextResources.ayI());
                }
            }

            private sealed partial class BarStateReader
            {
                /// <summary>
                /// The only state the reader holds; all bar data is read through these delegates at
                /// call time.
                /// </summary>
                private readonly BinFunctionSet context;
                public BarStateReader(BinFunctionSet functions)
                {
                    this.context = functions ?? throw new ArgumentNullException(TextResources.ayt());
                }

                /// <summary>
                /// On failure the record is default and the method returns false, so callers must
                /// check the result before using the record. On success it combines next-bar
                /// values, band metrics and the resolved close band into one record.
                /// </summary>
                public bool TryReadBar(int barIndex, PlanState plan, out PlanRecord record)
                {
                    App.Planning.Session session;
                    if (!this.TryBuildBinSnapshot(barIndex, plan, out session))
                    {
                        record = default(PlanRecord);
                        return false;
                    }
                    else
                    {
                        // The next bar's high and open are used when one exists. Otherwise the
                        // bar's own high and low are used. For example, with a count of 100 and
                        // session.providerIndex = 99, the fallback applies.
                        double nextHigh = session.providerIndex + 1 < this.context.CountProvider()
                            ? Safe(this.context.HighProvider(session.providerIndex + 1))
                            : session.high;
                        // Same bound test as for nextHigh; CountProvider is called again here
                        // rather than reused.
                        double nextOpen = session.providerIndex + 1 < this.context.CountProvider()
                            ? Safe(this.context.OpenProvider(session.providerIndex + 1))
                            : session.low;
                        Balance balance = this.BuildBandMetrics2(
                            session,
                            plan,
                            nextHigh,
                            nextOpen);
                        // The close band is set after the balance is built, because it derives
                        // from balance.B. The balance build therefore sees the earlier priceBinSignal value.
                        session.priceBinSignal = ResolveCloseBand(balance.B);

                        // The record starts from default, so any field other than evaluation and
                        // BandMetrics keeps its default value.
                        PlanRecord result;
                        result = default(PlanRecord);
                        result.evaluation = session;
                        result.BandMetrics = balance;
                        record = result;
                        return true;
                    }
                }
            }
        }
    }
}
