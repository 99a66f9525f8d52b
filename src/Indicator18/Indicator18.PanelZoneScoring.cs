/*
 * Scores price zones and turns a strategy context into text lines for an indicator panel.
 * PanelDependencies bundles the host, the renderer, a text formatter and the delegates that supply
 * counts and build metrics or lines, and rejects any null at construction. The zone helpers count
 * qualifying swings, compute strength and proximity scores, pick the best of up to three candidate
 * zones and turn runs of active levels into flat segments. PreviewTextBuilder.BuildPanelSnapshot
 * computes pivot totals and alignment first, then builds either a compact list of at most five
 * lines or a long detailed list, and joins the lines with newlines. Bar and fill collections come
 * from the shared host, and OrdersById is read inside a lock on its SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Bundle of collaborators and callbacks shared by the panel builders; every field is
        /// readonly and set once by the constructor, which rejects null for every argument, so
        /// consumers invoke the delegates without further null checks.
        /// </summary>
        private sealed class PanelDependencies
        {
            /// <summary>
            /// Source of bars (OrdersById) and fills; the zone helpers lock its SyncRoot around
            /// each read of OrdersById.
            /// </summary>
            public readonly Trading.StrategyContext host;
            public readonly OrderState configuration;
            public readonly StrategyState clock;
            public readonly OrderMarker renderer;
            public readonly OperationalHealthEngine textFormatter;
            public readonly Func<bool> isEnabledFunc;
            /// <summary>
            /// Result is used as the Take count in GetOrdersForSession, so zero or a negative value
            /// yields an empty list.
            /// </summary>
            public readonly Func<int> sessionCountFunc;
            public readonly Func<bool> isActiveFlag;
            /// <summary>
            /// Read on each snapshot and raised to at least 3 before use as the fast pivot
            /// lookback.
            /// </summary>
            public readonly Func<int> barCountFunc;
            /// <summary>
            /// Read on each snapshot and raised to at least 3 before use as the slow pivot
            /// lookback.
            /// </summary>
            public readonly Func<int> lookbackFunc;
            /// <summary>
            /// Turns a pivot list and a lookback into DeltaTotals; called only when the matching
            /// pivot series is in use in detailed mode.
            /// </summary>
            public readonly Func<List<PivotLevel>, int, DeltaTotals> buildMetricsFunc;
            /// <summary>
            /// Yields extra detail lines for one pivot series, given its list, a label resource,
            /// its lookback and its precomputed totals.
            /// </summary>
            public readonly Func<List<PivotLevel>, string, int, DeltaTotals, IEnumerable<string>> buildLinesFunc;
            /// <summary>
            /// Called three times per detailed panel, once each for the Fast, Medium and Slow
            /// bands.
            /// </summary>
            public readonly Func<SignalBand, StrategyConfig, string> fieldLabelFunc;
            public readonly Func<List<SessionSnapshot>, PlanState, string, int, Model.PositionState> buildEventsFunc;
            public readonly Func<List<SessionSnapshot>, PlanState, int, Model.PositionState> buildWindowFunc;
            public readonly Func<double> scaleFunc;
            public readonly Action<Model.StrategyContext> onAnalysisAction;
            /// <summary>
            /// Arguments are checked in declaration order and the first null throws
            /// ArgumentNullException, so no instance is ever left partially initialised.
            /// </summary>
            public PanelDependencies(
                Trading.StrategyContext host,
                OrderState configuration,
                StrategyState clock,
                OrderMarker renderer,
                OperationalHealthEngine textFormatter,
                Func<bool> isEnabledFunc,
                Func<int> sessionCountFunc,
                Func<bool> isActiveFlag,
                Func<int> barCountFunc,
                Func<int> lookbackFunc,
                Func<List<PivotLevel>, int, DeltaTotals> buildMetricsFunc,
                Func<List<PivotLevel>, string, int, DeltaTotals, IEnumerable<string>> buildLinesFunc,
                Func<SignalBand, StrategyConfig, string> fieldLabelFunc,
                Func<List<SessionSnapshot>, PlanState, string, int, Model.PositionState> buildEventsFunc,
                Func<List<SessionSnapshot>, PlanState, int, Model.PositionState> buildWindowFunc,
                Func<double> scaleFunc,
                Action<Model.StrategyContext> onAnalysisAction)
            {
                this.host = host ?? throw new ArgumentNullException(TextResources.aZL());
                this.configuration = configuration ?? throw new ArgumentNullException(TextResources.aZk());
                this.clock = clock ?? throw new ArgumentNullException(TextResources.aZN());
                this.renderer = renderer ?? throw new ArgumentNullException(TextResources.ayp());
                this.textFormatter = textFormatter ?? throw new ArgumentNullException(TextResources.ayI());
                this.isEnabledFunc = isEnabledFunc ?? throw new ArgumentNullException(TextResources.azK());
                this.sessionCountFunc = sessionCountFunc ?? throw new ArgumentNullException(TextResources.azk());
                this.isActiveFlag = isActiveFlag ?? throw new ArgumentNullException(TextResources.azL());
                this.barCountFunc = barCountFunc ?? throw new ArgumentNullException(TextResources.azl());
                this.lookbackFunc = lookbackFunc ?? throw new ArgumentNullException(TextResources.azM());
                this.buildMetricsFunc = buildMetricsFunc ?? throw new ArgumentNullException(TextResources.azm());
                this.buildLinesFunc = buildLinesFunc ?? throw new ArgumentNullException(TextResources.azN());
                this.fieldLabelFunc = fieldLabelFunc ?? throw new ArgumentNullException(TextResources.azn());
                this.buildEventsFunc = buildEventsFunc ?? throw new ArgumentNullException(TextResources.azO());
                this.buildWindowFunc = buildWindowFunc ?? throw new ArgumentNullException(TextResources.azo());
                this.scaleFunc = scaleFunc ?? throw new ArgumentNullException(TextResources.azP());
                this.onAnalysisAction = onAnalysisAction ?? throw new ArgumentNullException(TextResources.azp());
            }
        }

        private sealed partial class IDomLogger
        {
            /// <summary>
            /// Counts separate touches of a zone's center, upper or lower price by bars at or after
            /// cutoffTime; returns 0 for a null zone, a DateTime.MinValue cutoff or no matching
            /// bars.
            /// </summary>
            private int CountQualifyingSwings(DateTime cutoffTime, InstrumentState zone, double tolerance)
            {
                if (zone == null || cutoffTime == DateTime.MinValue)
                    return 0;
                // Widens the tolerance by half and floors it at AbQuoteEqualityEpsilon so a zero
                // tolerance still gives a positive band; tolerance 2.0 gives band 3.0.
                double band = Math.Max(tolerance * 1.5, AbQuoteEqualityEpsilon);
                List<IndicatorState> bars;
                // Copies and sorts the bars inside the lock, then scans the copy outside it, so
                // the lock is held only for the snapshot; the BarIndex ordering is what makes the
                // lastIndex comparison below meaningful.
                lock (dependencies.host.SyncRoot)
                {
                    bars = dependencies.host.OrdersById.Values.Where(bar => bar != null && bar.Time >= cutoffTime).OrderBy(bar => bar.BarIndex).ToList();
                }
                if (bars.Count <= 0)
                    return 0;
                int count = 0;
                // Starting at int.MinValue lets the first touching bar always count, and lastIndex
                // + 1 cannot overflow from there.
                int lastIndex = int.MinValue;
                for (int i = 0; i < bars.Count; i++)
                {
                    IndicatorState bar = bars[i];
                    bool touched = IsNearLevel(bar, zone.CenterPrice, band) || IsNearLevel(bar, zone.UpperPrice, band) || IsNearLevel(bar, zone.LowerPrice, band);
                    // A touch on the bar right after the last counted one is skipped, but
                    // lastIndex only moves on a counted bar: touches at indices 10, 11 and 12
                    // count 10 and 12, giving 2. A repeated BarIndex is skipped too.
                    if (!touched || bar.BarIndex <= lastIndex + 1)
                        continue;
                    count++;
                    lastIndex = bar.BarIndex;
                }
                return count;
            }

            /// <summary>
            /// True when the bar's High-Low range reaches into price ± tolerance and the close sits
            /// at least 0.35 × tolerance away from price. With price 100 and tolerance 3, a bar
            /// 98–104 closing at 101.5 qualifies (1.5 ≥ 1.05), one closing at 100.5 does not;
            /// non-positive prices never qualify.
            /// </summary>
            private static bool IsNearLevel(IndicatorState bar, double price, double tolerance)
            {
                if (bar == null || price <= 0.0)
                    return false;
                bool overlaps = bar.Low <= price + tolerance && bar.High >= price - tolerance;
                bool closedAway = Math.Abs(bar.Close - price) >= tolerance * 0.35;
                return overlaps && closedAway;
            }

            /// <summary>
            /// Length of the intersection of two ranges divided by the wider range's length,
            /// clamped to 0..1. For [100,110] and [105,120] the overlap is 5 and the span is 15,
            /// giving about 0.333; empty or inverted ranges give 0.
            /// </summary>
            private static double OverlapRatio(double minP, double maxP, double sliceMin, double sliceMax)
            {
                if (maxP <= minP || sliceMax <= sliceMin)
                    return 0.0;
                double low = Math.Max(minP, sliceMin);
                double high = Math.Min(maxP, sliceMax);
                double overlap = Math.Max(0.0, high - low);
                if (overlap <= 0.0)
                    return 0.0;
                double span = Math.Max(maxP - minP, sliceMax - sliceMin);
                return span > 0.0 ? Clamp01(overlap / span) : 0.0;
            }

            /// <summary>
            /// Weighted sum whose six base weights add to 1.0; touch and hold counts saturate at 5,
            /// reject and retest counts at 4, and erosion lowers the score through 1 − erosion. The
            /// composite bonus is added before the final clamp. Strength 0.5, 3 touches, 0 holds, 2
            /// rejects, 0 retests, erosion 0.2, not composite: 0.17 + 0.132 + 0.05 + 0.08 = 0.432.
            /// </summary>
            private static double ComputeStrengthScore(InstrumentState zone)
            {
                if (zone == null || !zone.IsValid)
                    return 0.0;
                double score = 0.34 * Clamp01(zone.Strength) + 0.22 * Clamp01(zone.TouchCount / 5.0) + 0.12 * Clamp01(zone.HoldCount / 5.0) + 0.1 * Clamp01(zone.RejectCount / 4.0) + 0.12 * Clamp01(zone.RetestCount / 4.0) + 0.1 * (1.0 - Clamp01(zone.Erosion)) + (zone.IsComposite ? DomFlowTFloor : 0.0);
                return Clamp01(score);
            }

            /// <summary>
            /// Inclusive check of price against each level's LowPrice–HighPrice range widened by
            /// tolerance on both sides; returns at the first match and false for a null or empty
            /// list.
            /// </summary>
            private static bool IsInAnyRange(List<LvnLevel> levels, double price, double tolerance)
            {
                if (levels == null || levels.Count <= 0)
                    return false;
                for (int i = 0; i < levels.Count; i++)
                {
                    LvnLevel level = levels[i];
                    if (price >= level.LowPrice - tolerance && price <= level.HighPrice + tolerance)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Walks zone.levels in order and turns each maximal run of consecutive IsActive levels
            /// into one segment. Pattern F,T,T,F,T gives segments [1,2] and [4,4]; the check after
            /// the loop closes a run that reaches the last level. Segments are appended to
            /// zone.trades without clearing what is already there.
            /// </summary>
            private static void MarkActiveSegments(InstrumentState zone)
            {
                if (zone == null || zone.levels.Count <= 0)
                    return;
                int start = -1;
                for (int i = 0; i < zone.levels.Count; i++)
                {
                    bool active = zone.levels[i].IsActive;
                    if (active && start < 0)
                    {
                        start = i;
                        continue;
                    }
                    if (!active && start >= 0)
                    {
                        AddSegment(zone, start, i - 1);
                        start = -1;
                    }
                }
                if (start >= 0)
                    AddSegment(zone, start, zone.levels.Count - 1);
            }

            /// <summary>
            /// Adds one Flat segment covering levels start..end inclusive, priced from the start
            /// level's LowPrice to the end level's HighPrice. Strength is the highest Score in the
            /// run, with 0 as the starting floor, then clamped to 0..1. The label uses the zone
            /// Source, or a fallback resource when Source is null, plus a fixed suffix.
            /// </summary>
            private static void AddSegment(InstrumentState zone, int start, int end)
            {
                if (zone == null || zone.levels.Count <= 0 || start < 0 || end < start)
                    return;
                double peak = 0.0;
                for (int i = start; i <= end; i++)
                    peak = Math.Max(peak, zone.levels[i].Score);
                zone.trades.Add(new TradeRecord
                {
                    StartPrice = zone.levels[start].LowPrice,
                    EndPrice = zone.levels[end].HighPrice,
                    Kind = BandKind.Flat,
                    Strength = Clamp01(peak),
                    label = (zone.Source ?? TextResources.aLP()) + TextResources.azh()
                });
            }

            /// <summary>
            /// Smallest positive gap between neighbouring prices, with zero and negative gaps
            /// ignored. [100, 100.25, 100.25, 100.75] gives 0.25; fewer than two prices, or no
            /// positive gap, gives 1.0.
            /// </summary>
            private static double MinPositiveStep(List<double> prices)
            {
                if (prices == null || prices.Count <= 1)
                    return 1.0;
                double minStep = double.MaxValue;
                for (int i = 1; i < prices.Count; i++)
                {
                    double step = prices[i] - prices[i - 1];
                    if (step > 0.0 && step < minStep)
                        minStep = step;
                }
                return minStep == double.MaxValue ? 1.0 : minStep;
            }

            /// <summary>
            /// Step at one index, taken as the smaller positive gap to either neighbour, or the
            /// only positive one. For [100, 100.5, 101.5] index 1 gives min(0.5, 1.0) = 0.5 and
            /// index 0 gives 0.5. Without a positive gap, or with fewer than two prices, fallback
            /// is used, and the result is always at least AbQuoteEqualityEpsilon.
            /// </summary>
            private static double LocalStep(List<double> prices, int index, double fallback)
            {
                if (prices == null || prices.Count <= 1)
                    return Math.Max(fallback, AbQuoteEqualityEpsilon);
                double below = index > 0 ? prices[index] - prices[index - 1] : 0.0;
                double above = index < prices.Count - 1 ? prices[index + 1] - prices[index] : 0.0;
                double step = 0.0;
                if (below > 0.0 && above > 0.0)
                    step = Math.Min(below, above);
                else if (below > 0.0)
                    step = below;
                else if (above > 0.0)
                    step = above;
                if (step <= 0.0)
                    step = fallback;
                return Math.Max(step, AbQuoteEqualityEpsilon);
            }

            /// <summary>
            /// Collects the valid zones among Primary, Secondary and Tertiary in that order and
            /// scores each against the reference price. It writes the score into each candidate's
            /// Rank as a side effect. Only a strictly higher score replaces the best, so ties keep
            /// the earlier zone; it returns null when no zone is valid.
            /// </summary>
            private static InstrumentState PickBestZone(Model.StrategyContext context)
            {
                if (context == null)
                    return null;
                List<InstrumentState> candidates = new List<InstrumentState>();
                if (context.PrimaryZone?.IsValid == true)
                    candidates.Add(context.PrimaryZone);
                if (context.SecondaryZone?.IsValid == true)
                    candidates.Add(context.SecondaryZone);
                if (context.TertiaryZone?.IsValid == true)
                    candidates.Add(context.TertiaryZone);
                if (candidates.Count <= 0)
                    return null;
                double reference = GetReferenceRange(context);
                InstrumentState best = null;
                double bestScore = double.MinValue;
                for (int i = 0; i < candidates.Count; i++)
                {
                    InstrumentState zone = candidates[i];
                    double score = ScoreZone(zone, reference);
                    zone.Rank = score;
                    if (score <= bestScore)
                        continue;
                    bestScore = score;
                    best = zone;
                }
                return best;
            }

            /// <summary>
            /// Returns a price rather than a width: the first positive Close among the current,
            /// confirmed, last closed and anchor bars, in that order. It returns 0.0 when none has
            /// one, which makes ProximityScore contribute nothing.
            /// </summary>
            private static double GetReferenceRange(Model.StrategyContext context)
            {
                if (context?.CurrentBar != null && context.CurrentBar.Close > 0.0)
                    return context.CurrentBar.Close;
                if (context?.ConfirmedBar != null && context.ConfirmedBar.Close > 0.0)
                    return context.ConfirmedBar.Close;
                if (context?.LastClosedBar != null && context.LastClosedBar.Close > 0.0)
                    return context.LastClosedBar.Close;
                if (context?.AnchorBar != null && context.AnchorBar.Close > 0.0)
                    return context.AnchorBar.Close;
                return 0.0;
            }

            /// <summary>
            /// Unclamped sum, so the result can exceed 1 or go negative, and erosion is subtracted.
            /// Holds saturate at 6 here, against 5 in ComputeStrengthScore. No source (0.10),
            /// strength 0.5 (0.17), 3 touches (0.072), proximity 0.5 (0.15), erosion 0.25 (−0.04),
            /// no holds, not composite: 0.452.
            /// </summary>
            private static double ScoreZone(InstrumentState zone, double reference)
            {
                if (zone == null)
                    return double.MinValue;
                double weight = ClassifyWeight(zone.Source);
                double strength = 0.34 * Clamp01(zone.Strength);
                double touches = 0.12 * Clamp01(zone.TouchCount / 5.0);
                double erosion = 0.16 * Clamp01(zone.Erosion);
                double proximity = 0.30 * ProximityScore(zone, reference);
                double holds = DomFlowTFloor * Clamp01(zone.HoldCount / 6.0);
                double composite = zone.IsComposite ? BocpdDualScaleBoost : 0.0;
                return weight + strength + touches + proximity + holds + composite - erosion;
            }

            /// <summary>
            /// Case-insensitive prefix tests run in order, so the first resource prefix wins if
            /// both match; a null, blank or unmatched source gets the base 0.10.
            /// </summary>
            private static double ClassifyWeight(string source)
            {
                if (!string.IsNullOrWhiteSpace(source))
                {
                    if (source.StartsWith(TextResources.VB(), StringComparison.OrdinalIgnoreCase))
                        return 0.24;
                    if (source.StartsWith(TextResources.sN(), StringComparison.OrdinalIgnoreCase))
                        return 0.18;
                }
                return 0.10;
            }

            /// <summary>
            /// A segment of kind Full, Centered or Lower containing the price scores 1.0, 0.92 or
            /// 0.78, checked in that order; Flat segments made by AddSegment are not checked.
            /// Otherwise the score falls linearly from the center and reaches 0 one zone width
            /// away. Center 100 with bounds 96–104 (width 8) and price 102 gives 1 − 2/8 = 0.75;
            /// price 110 gives 1 − 1.25, clamped to 0.
            /// </summary>
            private static double ProximityScore(InstrumentState zone, double price)
            {
                if (zone == null || price <= 0.0)
                    return 0.0;
                if (HasSegmentOfKind(zone, price, BandKind.Full))
                    return 1.0;
                if (HasSegmentOfKind(zone, price, BandKind.Centered))
                    return 0.92;
                if (HasSegmentOfKind(zone, price, BandKind.Lower))
                    return 0.78;
                // The width floor of 1.0 keeps very narrow or inverted bounds from inflating the
                // distance ratio.
                double width = Math.Max(1.0, Math.Abs(zone.UpperPrice - zone.LowerPrice));
                double distance = Math.Abs(price - zone.CenterPrice);
                return Clamp01(1.0 - Math.Min(2.0, distance / width));
            }

            /// <summary>
            /// Inclusive StartPrice–EndPrice test restricted to segments of the given kind; false
            /// when the zone has no segments.
            /// </summary>
            private static bool HasSegmentOfKind(InstrumentState zone, double price, BandKind kind)
            {
                if (zone == null || zone.trades.Count <= 0)
                    return false;
                for (int i = 0; i < zone.trades.Count; i++)
                {
                    TradeRecord segment = zone.trades[i];
                    if (segment.Kind != kind)
                        continue;
                    if (price >= segment.StartPrice && price <= segment.EndPrice)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// One-line zone description, empty for null or invalid zones. A fresh prefix takes
            /// precedence over a merged prefix, and the merge weight appears only for merged zones.
            /// A blank Origin is replaced by a fallback resource. Decimal values share a single
            /// format resource.
            /// </summary>
            private static string BuildZoneSummary(InstrumentState zone)
            {
                if (zone == null || !zone.IsValid)
                    return string.Empty;
                string label = PickLabel(zone.Source);
                string origin = string.IsNullOrWhiteSpace(zone.Origin) ? TextResources.rv() : zone.Origin;
                string prefix = zone.IsFresh ? TextResources.azI() : zone.IsMerged ? TextResources.CT() : string.Empty;
                return prefix + label + TextResources.OC() + zone.Strength.ToString(TextResources.bQ()) + TextResources.up() + zone.Confidence.ToString(TextResources.bQ()) + (zone.IsComposite ? TextResources.azi() : string.Empty) + TextResources.uR() + zone.TouchCount.ToString() + TextResources.ur() + zone.HoldCount.ToString() + TextResources.Oc() + zone.RejectCount.ToString() + TextResources.uS() + zone.RetestCount.ToString() + (zone.IsMerged ? TextResources.ut() + zone.MergeWeight.ToString(TextResources.bQ()) : string.Empty) + TextResources.cA() + origin;
            }

            /// <summary>
            /// Uses the same prefix tests in the same order as ClassifyWeight, so a zone's label
            /// matches the weight it was scored with.
            /// </summary>
            private static string PickLabel(string source)
            {
                if (!string.IsNullOrWhiteSpace(source))
                {
                    if (source.StartsWith(TextResources.VB(), StringComparison.OrdinalIgnoreCase))
                        return TextResources.Vb();
                    if (source.StartsWith(TextResources.sN(), StringComparison.OrdinalIgnoreCase))
                        return TextResources.cX();
                }
                return TextResources.aW();
            }

            /// <summary>
            /// A composite zone with a non-blank CompositeNote shows only that note, passed through
            /// CompactSummary with 52. Otherwise the anchor part appears only when AnchorName is
            /// non-blank and the comment part only when Comment is non-blank, compacted with 24.
            /// Validity is not checked here, only null.
            /// </summary>
            private static string BuildZoneNote(InstrumentState zone)
            {
                if (zone == null)
                    return string.Empty;
                if (zone.IsComposite && !string.IsNullOrWhiteSpace(zone.CompositeNote))
                    return TextResources.azJ() + CompactSummary(zone.CompositeNote, 52);
                string anchor = string.IsNullOrWhiteSpace(zone.AnchorName) ? string.Empty : TextResources.SV() + zone.AnchorName + TextResources.Sv() + zone.AnchorPrice.ToString(TextResources.bQ()) + TextResources.eI();
                string comment = string.IsNullOrWhiteSpace(zone.Comment) ? string.Empty : TextResources.OD() + CompactSummary(zone.Comment, 24);
                return TextResources.azj() + anchor + comment;
            }

            /// <summary>
            /// Returns the bar stored under the highest key, whatever the insertion order, or null
            /// when the map is empty; both the Max and the lookup run inside the same lock section.
            /// </summary>
            private IndicatorState GetLatestBar()
            {
                lock (dependencies.host.SyncRoot)
                {
                    if (dependencies.host.OrdersById.Count == 0)
                        return null;
                    int lastKey = dependencies.host.OrdersById.Keys.Max();
                    return dependencies.host.OrdersById.TryGetValue(lastKey, out IndicatorState bar) ? bar : null;
                }
            }

            /// <summary>
            /// Returns the candidate only when preview is enabled and the candidate is a different
            /// object from current, compared by reference, not by value; with no current bar any
            /// non-null candidate is returned.
            /// </summary>
            private static IndicatorState PickOtherBar(IndicatorState current, IndicatorState candidate, PlanState plan)
            {
                if (!plan.IsPreviewEnabled || candidate == null)
                    return null;
                if (current == null)
                    return candidate;
                return ReferenceEquals(current, candidate) ? null : candidate;
            }

            /// <summary>
            /// Keeps the fills whose Line equals the session under ==, takes the sessionCountFunc
            /// most recent by BarIndex, then returns them oldest first. With indices 3, 7, 9, 12
            /// and a count of 2 the result is 9, 12.
            /// </summary>
            private List<Zone> GetOrdersForSession(LineState session)
            {
                return dependencies.host.Fills.Where(zone => zone != null && zone.Line == session).OrderByDescending(zone => zone.BarIndex).Take(dependencies.sessionCountFunc.Invoke()).OrderBy(zone => zone.BarIndex).ToList();
            }
        }

        private sealed partial class PreviewTextBuilder
        {
            private readonly PanelDependencies dependencies;
            public PreviewTextBuilder(PanelDependencies panelDependencies)
            {
                dependencies = panelDependencies ?? throw new ArgumentNullException(TextResources.ayt());
            }

            /// <summary>
            /// Builds the panel state in a fixed order: base fields, pivot flags, totals,
            /// alignment, lines, then Text, because each step reads the ones before it. It returns
            /// null without a context or current bar. Lookbacks are raised to at least 3, so a bar
            /// count of 1 becomes 3.
            /// </summary>
            public StrategyConfig BuildPanelSnapshot(Model.StrategyContext context)
            {
                if (context == null || context.CurrentBar == null)
                    return null;
                IndicatorState current = context.CurrentBar;
                StrategyConfig state = new StrategyConfig
                {
                    Context = context,
                    CurrentBar = current,
                    PreviewBar = context.PreviewBar,
                    Profile = context.Profile,
                    PreviousBar = FindPreviousBar(current, context.PreviewBar),
                    ShowNarrative = dependencies.isActiveFlag.Invoke() && current.SurfaceMode == IndicatorSurfaceMode.Narrative,
                    IsDetailed = current.SurfaceMode == IndicatorSurfaceMode.Detailed,
                    FastLookback = Math.Max(3, dependencies.barCountFunc.Invoke()),
                    SlowLookback = Math.Max(3, dependencies.lookbackFunc.Invoke())
                };
                // Pivot flags require detailed mode, so the compact panel never calls
                // buildMetricsFunc and keeps default totals.
                state.HasFastPivots = state.IsDetailed && current.UsesFastPivots;
                state.HasSlowPivots = state.IsDetailed && current.UsesSlowPivots;
                state.FastTotals = state.HasFastPivots ? dependencies.buildMetricsFunc.Invoke(context.FastPivots, state.FastLookback) : default(DeltaTotals);
                state.SlowTotals = state.HasSlowPivots ? dependencies.buildMetricsFunc.Invoke(context.SlowPivots, state.SlowLookback) : default(DeltaTotals);
                // Alignment needs both series active with non-empty totals, so
                // ComputeDirectionalAlignmentScore never sees an empty side.
                state.HasAlignment = state.HasFastPivots && state.HasSlowPivots && state.FastTotals.Count > 0 && state.SlowTotals.Count > 0;
                state.AlignmentScore = state.HasAlignment ? ComputeDirectionalAlignmentScore(state.FastTotals, state.SlowTotals) : 0.0;
                // Without alignment the enum is set from the integer 0 instead of being resolved
                // from the score.
                state.Alignment = (AlignmentState)(state.HasAlignment ? (int)ResolveAlignmentState(state.AlignmentScore, state.FastTotals.Total(), state.SlowTotals.Total()) : 0);
                state.Lines.AddRange(state.IsDetailed ? BuildDetailedPanelLines(state) : BuildPanelLines(state));
                state.Text = string.Join(Environment.NewLine, state.Lines.ToArray());
                return state;
            }

            /// <summary>
            /// Compact panel built from the preview bar when there is one, else the current bar.
            /// Preview text becomes its own line when fewer than five lines exist, otherwise it is
            /// joined onto the last line. The list is then cut to five. With five narrative lines
            /// the preview lands on the fifth; with seven it lands on the seventh and is then cut
            /// off.
            /// </summary>
            private List<string> BuildPanelLines(StrategyConfig config)
            {
                IndicatorState current = config.CurrentBar;
                IndicatorState preview = config.PreviewBar;
                Profile profile = config.Profile;
                IndicatorState source = preview ?? current;
                List<string> lines = BuildNarrativeTradingPanelLines(source, config.PreviousBar, dependencies.renderer.Kind.ShowDiagnostics);
                string previewText = BuildPreviewText(config, preview, profile);
                if (!string.IsNullOrWhiteSpace(previewText))
                {
                    if (lines.Count < 5)
                        lines.Add(previewText);
                    else
                        lines[lines.Count - 1] = lines[lines.Count - 1] + TextResources.OD() + previewText;
                }
                if (lines.Count > 5)
                    lines = lines.GetRange(0, 5);
                return lines;
            }

            /// <summary>
            /// Detailed panel: a fixed sequence of status lines followed by optional sections for
            /// preview, profile note, diagnostics, composite, footer, pivot series and alignment;
            /// unlike the compact panel it has no line limit.
            /// </summary>
            private List<string> BuildDetailedPanelLines(StrategyConfig config)
            {
                IndicatorState current = config.CurrentBar;
                IndicatorState preview = config.PreviewBar;
                Profile profile = config.Profile;
                List<string> lines = new List<string>();
                lines.Add(TextResources.azQ() + current.ModeName + TextResources.azq() + current.StateName + TextResources.azR() + (current.HasSignal ? current.SignalName ?? TextResources.qw() : TextResources.qW()));
                // Vote shares are percentages of the total; 3 long, 1 short and 0 neutral give 75,
                // 25 and 0. A zero total takes the alternate text, so no division by zero occurs.
                int totalVotes = current.LongVotes + current.ShortVotes + current.NeutralVotes;
                string voteText;
                if (totalVotes > 0)
                {
                    double longShare = 100.0 * current.LongVotes / totalVotes;
                    double shortShare = 100.0 * current.ShortVotes / totalVotes;
                    double neutralShare = 100.0 * current.NeutralVotes / totalVotes;
                    voteText = TextResources.azr() + longShare.ToString(TextResources.cB()) + TextResources.CM() + shortShare.ToString(TextResources.cB()) + TextResources.CM() + neutralShare.ToString(TextResources.cB()) + TextResources.cx();
                }
                else
                    voteText = TextResources.azS();
                string countText = TextResources.azs() + current.EntryCount.ToString() + TextResources.CM() + current.ExitCount.ToString() + TextResources.CM() + current.SkipCount.ToString() + TextResources.CM() + current.BlockCount.ToString();
                // The streak score and length are shown only for a positive streak length;
                // otherwise a fixed resource text is used.
                string streakText = current.StreakLength > 0 ? TextResources.azt() + current.StreakScore.ToString(TextResources.bQ()) + TextResources.azU() + current.StreakLength.ToString() : TextResources.azT();
                lines.Add(TextResources.azu() + voteText + TextResources.azR() + countText + TextResources.azR() + streakText);
                lines.Add(TextResources.azV() + current.RegimeName + TextResources.azv() + FormatRegime(current.Regime) + TextResources.azW() + current.RegimeAge.ToString());
                lines.Add(TextResources.azw() + BuildPanelRegimeDirectionText(current) + TextResources.azX() + BuildPanelExecDirectionText(current) + TextResources.azx() + BuildPanelSuppressionStateText(current));
                lines.Add(TextResources.azY() + current.TrendName + TextResources.azy() + current.PhaseName + TextResources.azZ() + current.SetupName);
                lines.Add(TextResources.azz() + (current.EntryNote ?? TextResources.Jm()) + TextResources.BAA() + (current.ExitNote ?? TextResources.Jm()));
                lines.Add(TextResources.BAa() + current.ContextNote);
                lines.Add(TextResources.BAB() + BiasToText(current.BiasFast) + TextResources.Dj() + BiasToText(current.BiasMedium) + TextResources.Dj() + BiasToText(current.BiasSlow) + TextResources.BAb() + BiasToText(current.BiasSession));
                lines.Add(TextResources.BAC() + current.Strength.ToString(TextResources.bQ()) + TextResources.BAc() + current.Pressure.ToString(TextResources.bQ()) + TextResources.BAD() + current.Momentum.ToString(TextResources.bQ()) + TextResources.BAd() + current.Confidence.ToString(TextResources.bQ()) + TextResources.BAE() + current.Quality.ToString(TextResources.bQ()) + TextResources.BAe() + current.Stability.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAF() + current.LongScore.ToString(TextResources.bQ()) + TextResources.Dj() + current.ShortScore.ToString(TextResources.bQ()) + TextResources.BAf() + current.NetScore.ToString(TextResources.bQ()) + TextResources.Dj() + current.Threshold.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAG() + current.NetScore.ToString(TextResources.bQ()) + TextResources.BAg() + current.Decay.ToString(TextResources.bQ()) + TextResources.BAH() + current.Boost.ToString(TextResources.bQ()) + TextResources.BAh() + current.Threshold.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAI() + (current.FlowState ?? TextResources.CA()) + TextResources.BAi() + FormatSigned(current.FlowDelta) + TextResources.Dj() + FormatSigned(current.FlowCumulative) + TextResources.BAJ() + Math.Abs(current.FlowMagnitude).ToString(TextResources.bQ()));
                lines.Add(TextResources.BAj() + (current.BookState ?? TextResources.CA()) + TextResources.BAK() + FormatSigned(current.BookDelta) + TextResources.Dj() + FormatSigned(current.BookChange) + TextResources.Dj() + FormatSigned(current.BookSkew));
                // A preview bar is summarised directly; without one, the hold text from
                // BuildPreviewText is added only when it is non-blank.
                if (preview != null)
                    lines.Add(TextResources.BAk() + BuildPanelPreviewSummaryText(preview));
                else
                {
                    string previewText = BuildPreviewText(config);
                    if (!string.IsNullOrWhiteSpace(previewText))
                        lines.Add(TextResources.BAk() + previewText);
                }
                lines.Add(TextResources.BAL() + current.RiskLong.ToString(TextResources.bQ()) + TextResources.Dj() + current.RiskShort.ToString(TextResources.bQ()) + TextResources.Dj() + current.RewardLong.ToString(TextResources.bQ()) + TextResources.Dj() + current.RewardShort.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAl() + current.SizeLong.ToString(TextResources.bQ()) + TextResources.Dj() + current.SizeShort.ToString(TextResources.bQ()) + TextResources.Dj() + current.EdgeLong.ToString(TextResources.bQ()) + TextResources.Dj() + current.EdgeShort.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAM() + current.SignalCount.ToString() + TextResources.BAm() + current.WinCount.ToString() + TextResources.CM() + current.LossCount.ToString() + TextResources.CM() + current.OpenCount.ToString());
                lines.Add(TextResources.BAN() + current.ReferencePrice.ToString(TextResources.bQ()) + TextResources.Df() + FormatReferenceSourceLabel(current.ReferenceSource) + TextResources.BAn() + current.SessionBars.ToString() + TextResources.BAO() + current.TotalBars.ToString());
                lines.Add(TextResources.BAo() + dependencies.fieldLabelFunc.Invoke(SignalBand.Fast, config) + TextResources.Dj() + dependencies.fieldLabelFunc.Invoke(SignalBand.Medium, config) + TextResources.Dj() + dependencies.fieldLabelFunc.Invoke(SignalBand.Slow, config));
                lines.Add(TextResources.BAP() + current.FastFrame.Score.ToString(TextResources.DG()) + TextResources.Dj() + current.MediumFrame.Score.ToString(TextResources.DG()) + TextResources.Dj() + current.SlowFrame.Score.ToString(TextResources.DG()) + TextResources.BAp() + current.FrameSummary);
                lines.Add(TextResources.BAQ() + (current.GateNote ?? TextResources.CA()));
                lines.Add(TextResources.BAq() + (current.FilterNote ?? TextResources.CA()));
                lines.Add(TextResources.BAR() + (current.RiskNote ?? TextResources.CA()) + TextResources.OD() + (current.SizeNote ?? TextResources.CA()));
                lines.Add(TextResources.BAr() + (current.HigherRegimeName ?? TextResources.CA()) + TextResources.BAS() + FormatRegime(current.HigherRegime));
                lines.Add(TextResources.BAs() + (current.LiquidityNote ?? TextResources.CA()));
                lines.Add(TextResources.BAT() + (current.VolumeNote ?? TextResources.CA()) + TextResources.OD() + (current.DeltaNote ?? TextResources.CA()));
                lines.Add(TextResources.BAt() + (current.PocketName ?? TextResources.CA()) + TextResources.BAU() + current.PocketCount.ToString() + TextResources.CM() + current.PocketWidth.ToString(TextResources.bQ()) + TextResources.CM() + current.PocketDepth.ToString(TextResources.bQ()));
                lines.Add(TextResources.BAu() + (current.CorridorName ?? TextResources.CA()) + TextResources.BAV() + (current.CorridorUp ? TextResources.cX() : TextResources.t()) + (current.CorridorDown ? TextResources.adR() : TextResources.t()) + (current.CorridorInside ? TextResources.ace() : TextResources.t()));
                // Profile is read without a null check; its note is shown only when HasNote is set
                // and the note is non-blank.
                if (profile.HasNote && !string.IsNullOrWhiteSpace(profile.Note))
                {
                    lines.Add(TextResources.BAv() + profile.Note);
                }
                // Diagnostic lines appear only when the renderer asks for them, and the verbose
                // note also needs ShowVerbose.
                if (dependencies.renderer.Kind.ShowDiagnostics)
                {
                    lines.Add(TextResources.BAW() + (current.DiagnosticsState ?? TextResources.rv()));
                    lines.Add(TextResources.BAw() + (string.IsNullOrWhiteSpace(current.DiagnosticsReason) ? TextResources.rv() : current.DiagnosticsReason));
                    if (dependencies.renderer.Kind.ShowVerbose && !string.IsNullOrWhiteSpace(current.VerboseNote))
                        lines.Add(TextResources.BAX() + current.VerboseNote);
                    if (!string.IsNullOrWhiteSpace(current.TraceNote))
                        lines.Add(TextResources.BAx() + current.TraceNote);
                    // An override note replaces the gate and fallback reasons; the two reasons are
                    // shown only when there is no override.
                    if (!string.IsNullOrWhiteSpace(current.OverrideNote))
                        lines.Add(TextResources.BAY() + current.OverrideNote);
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(current.GateReason))
                            lines.Add(TextResources.BAy() + current.GateReason);
                        if (!string.IsNullOrWhiteSpace(current.FallbackReason))
                            lines.Add(TextResources.BAZ() + current.FallbackReason);
                    }
                    if (!string.IsNullOrWhiteSpace(current.AuditNote))
                        lines.Add(TextResources.BAz() + current.AuditNote);
                }
                // The composite block always writes its name, entry, exit and stop lines, with
                // fallback resources for null values; warning and note lines are added only when
                // non-blank.
                if (current.HasComposite)
                {
                    lines.Add(TextResources.BaA() + (current.CompositeName ?? TextResources.CA()) + TextResources.BAV() + (current.CompositeUp ? TextResources.cX() : TextResources.t()) + (current.CompositeDown ? TextResources.adR() : TextResources.t()) + (current.CompositeInside ? TextResources.ace() : TextResources.t()));
                    lines.Add(TextResources.Baa() + (current.CompositeEntry ?? TextResources.rv()));
                    lines.Add(TextResources.BaB() + (current.CompositeExit ?? TextResources.rv()));
                    lines.Add(TextResources.Bab() + (current.CompositeStop ?? TextResources.rv()));
                    if (!string.IsNullOrWhiteSpace(current.CompositeWarning))
                        lines.Add(TextResources.BaC() + current.CompositeWarning);
                    if (!string.IsNullOrWhiteSpace(current.CompositeNote))
                        lines.Add(TextResources.Bac() + current.CompositeNote);
                }
                if (!string.IsNullOrWhiteSpace(current.FooterNote))
                    lines.Add(TextResources.BaD() + current.FooterNote);
                // This builder runs only in detailed mode, so UsesFastPivots here matches
                // HasFastPivots, and the totals passed in are the ones computed in
                // BuildPanelSnapshot.
                if (current.UsesFastPivots)
                    lines.AddRange(dependencies.buildLinesFunc.Invoke(config.Context.FastPivots, TextResources.aEA(), config.FastLookback, config.FastTotals));
                if (current.UsesSlowPivots)
                    lines.AddRange(dependencies.buildLinesFunc.Invoke(config.Context.SlowPivots, TextResources.aEa(), config.SlowLookback, config.SlowTotals));
                // Written only when BuildPanelSnapshot found alignment, showing the score, the
                // resolved state and both signed totals.
                if (config.HasAlignment)
                    lines.Add(TextResources.Bad() + FormatSigned(config.AlignmentScore) + TextResources.BaE() + FormatAlignmentState(config.Alignment) + TextResources.Bae() + FormatSigned(config.FastTotals.Total()) + TextResources.Dj() + FormatSigned(config.SlowTotals.Total()));
                return lines;
            }

            /// <summary>
            /// Empty when the config or its current bar is missing or the bar has no preview;
            /// otherwise the text formatter builds the hold text from the profile.
            /// </summary>
            private string BuildPreviewText(StrategyConfig config)
            {
                IndicatorState current = config != null ? config.CurrentBar : null;
                if (current == null || !current.HasPreview)
                    return string.Empty;
                return dependencies.textFormatter.BuildHoldText(config.Profile);
            }
        }
    }
}
