/*
 * Finds low-volume price nodes in a composite volume-at-price profile, groups them into pockets
 * and corridors, and scores events that happen at those nodes. DetectCompositeLvnNodes ranks
 * swing-arm and swing-leg volumes per price and checks how many sessions agree.
 * DetectCanonicalLvnNodes looks for sharp dips in total volume that sit next to high-volume bins,
 * and records its filter counts on the composite. BuildCompositeLvnPockets takes either node list
 * and merges nodes that lie close together. BuildCompositeLvnCorridors then chains those pockets,
 * so nodes must come before pockets and pockets before corridors. The histogram helpers round
 * every price key to 8 decimals so that lookups and accumulation hit the same bins.
 */
#region Imports
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Presentation;
using TradingPlatform.BusinessLayer.Utils;
using TradingPlatform.BusinessLayer.Continuation;
using App.Planning;
using Contracts;
using Model;
#endregion Imports

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        #region Composite-Native Detection Helpers
        /// <summary>
        /// Returns 0 for an invalid or Unknown event. Otherwise it builds three scores from where
        /// the last price sits against the session range and the event's prices, then mixes them
        /// with a source prior and the caller's transit, reclaim and freshness inputs. It uses one
        /// of three weight sets. The transit check runs before the reclaim check, so an event that
        /// matches both gets the transit weights.
        /// </summary>
        private static double ComputeCompositeLvnEventConfidence(App.Planning.Session context, CompositeLvn lvn, string sourceTag, double transitConfidence, double reclaimConfidence, double eventFreshness)
        {
            if (!lvn.IsValid || lvn.LocationType == EventKind.Unknown)
                return 0;

            // The range width has a floor of AbQuoteEqualityEpsilon, which keeps the divisions
            // below finite when RangeHigh equals RangeLow.
            double rangeWidth = Math.Max(context.RangeHigh - context.RangeLow, AbQuoteEqualityEpsilon);
            double validationDistance = 0;
            double rangeFouling = 0;
            double aggression = 0;

            // Each case sets validation distance (how far price has moved from the event), range
            // fouling (how much range lies between price and one edge) and aggression (signed
            // delta, where 20 or more counts as full). Example for InnerSwingArm with range
            // 100–110, last 104, reference 102 and delta 10: validation 2/10=0.2, fouling
            // 4/10=0.4, aggression 10/20=0.5. Kinds not listed keep all three at 0.
            switch (lvn.LocationType)
            {
                case EventKind.InnerSwingArm: validationDistance = Clamp01((context.LastPrice - lvn.ReferencePrice) / rangeWidth); rangeFouling = Clamp01((context.LastPrice - context.RangeLow) / rangeWidth); aggression = Clamp01(Math.Max(0, context.Features.TradeSignedDelta) / 20d); break;
                case EventKind.InnerSwingLeg: validationDistance = Clamp01((lvn.CenterPrice - context.LastPrice) / rangeWidth); rangeFouling = Clamp01((context.RangeHigh - context.LastPrice) / rangeWidth); aggression = Clamp01(Math.Max(0, -context.Features.TradeSignedDelta) / 20d); break;
                case EventKind.OuterSwingArm: case EventKind.OuterSwingLeg: validationDistance = Clamp01((lvn.ReferencePrice - context.LastPrice) / rangeWidth); rangeFouling = Clamp01((context.RangeHigh - Math.Max(context.ArmPrice, context.LastPrice)) / rangeWidth); aggression = Clamp01(Math.Max(0, -context.Features.TradeSignedDelta) / 20d); break;
                case EventKind.OuterFailedSwingArm: case EventKind.OuterFailedSwingLeg: validationDistance = Clamp01((context.LastPrice - lvn.CenterPrice) / rangeWidth); rangeFouling = Clamp01((Math.Min(context.ArmPrice, context.LastPrice) - context.RangeLow) / rangeWidth); aggression = Clamp01(Math.Max(0, context.Features.TradeSignedDelta) / 20d); break;
                // RangeCenterPoc has no direction, so fouling is fixed at 0.5 and aggression uses
                // the absolute delta. Validation falls linearly from 1 at percentile 0 to 0 at
                // percentile 3 and above.
                case EventKind.RangeCenterPoc: validationDistance = Clamp01(1d - Math.Min(1d, lvn.StateRangePercentile / 3d)); rangeFouling = 0.5; aggression = Clamp01(Math.Abs(context.Features.TradeSignedDelta) / 20d); break;
            }

            // The prior is 1.0 for the session source tag, 0.92 for the sixty-minute tag and 0.78
            // for any other tag, null included. The match is an exact ordinal comparison.
            double sourcePrior = string.Equals(sourceTag, Resources.TextResources.Session(), StringComparison.Ordinal) ? 1.0 : string.Equals(sourceTag, Resources.TextResources.SixtyMinutes(), StringComparison.Ordinal) ? 0.92 : 0.78;
            if (IsCompositeCorridorTransitEvent(lvn))
            {
                // In the transit blend the six fixed weights add up to 0.96, and the quantity term
                // is added on top before the final clamp.
                return Clamp01(
                    0.24 * validationDistance +
                    0.16 * rangeFouling +
                    0.18 * aggression +
                    0.12 * sourcePrior +
                    0.16 * transitConfidence +
                    0.10 * eventFreshness +
                    BocpdDefaultHazardRateFast * Clamp01(lvn.Quantity));
            }
            if (IsCompositePocketReclaimEvent(lvn))
            {
                // The reclaim blend swaps the transit input for reclaimConfidence and weights
                // freshness by the constant DomFlowTFloor instead of a literal.
                return Clamp01(
                    0.24 * validationDistance +
                    0.18 * rangeFouling +
                    0.16 * aggression +
                    0.12 * sourcePrior +
                    0.18 * reclaimConfidence +
                    DomFlowTFloor * eventFreshness +
                    BocpdDefaultHazardRateFast * Clamp01(lvn.Quantity));
            }

            // The default blend uses neither transit nor reclaim confidence. Its five fixed
            // weights also add up to 0.96.
            return Clamp01(
                0.31 * validationDistance +
                0.20 * rangeFouling +
                0.20 * aggression +
                0.15 * sourcePrior +
                0.10 * eventFreshness +
                BocpdDefaultHazardRateFast * Clamp01(lvn.Quantity));
        }

        /// <summary>
        /// Finds the point of control (the bin with the most volume) and a 70% value area around
        /// it. Negative bin values count as zero. A tie for most volume goes to the later,
        /// higher-priced bin because the comparison is &gt;=. All three outputs stay 0 for a null
        /// or empty histogram.
        /// </summary>
        private static void ComputeValueArea(SortedDictionary<double, double> histogram, out double poc, out double vah, out double val)
        {
            poc = 0;
            vah = 0;
            val = 0;
            if (histogram == null || histogram.Count <= 0)
                return;

            // The list is indexed so the expansion loop can step one neighbour at a time to either
            // side.
            List<KeyValuePair<double, double>> ordered = histogram.OrderBy(x => x.Key).ToList();
            int pocIndex = 0;
            double total = 0;
            double best = double.MinValue;
            for (int i = 0; i < ordered.Count; i++)
            {
                double value = Math.Max(0d, ordered[i].Value);
                total += value;
                if (value >= best)
                {
                    best = value;
                    pocIndex = i;
                }
            }

            poc = ordered[pocIndex].Key;
            // With a single bin or no positive volume, the value area is just the POC price.
            if (ordered.Count == 1 || total <= 0)
            {
                vah = poc;
                val = poc;
                return;
            }

            // The area grows from the POC, each step taking whichever adjacent bin has more
            // volume; ties go up. Example with volumes [1,5,10,3,1]: total 20, target 14, start at
            // index 2 with 10. The lower neighbour (5) beats the upper (3), cumulative becomes 15
            // and the loop stops, so VAL is bin 1 and VAH is bin 2.
            double target = total * 0.70;
            double cumulative = Math.Max(0d, ordered[pocIndex].Value);
            int lower = pocIndex;
            int upper = pocIndex;
            while (cumulative < target && (lower > 0 || upper < ordered.Count - 1))
            {
                // A side that is already at the edge reports -1, so the other side always wins
                // while it still has bins left. The loop ends once both edges are reached.
                double lowerGain = lower > 0 ? Math.Max(0d, ordered[lower - 1].Value) : -1d;
                double upperGain = upper < ordered.Count - 1 ? Math.Max(0d, ordered[upper + 1].Value) : -1d;
                if (upperGain >= lowerGain)
                {
                    upper = Math.Min(ordered.Count - 1, upper + 1);
                    cumulative += Math.Max(0d, ordered[upper].Value);
                }
                else
                {
                    lower = Math.Max(0, lower - 1);
                    cumulative += Math.Max(0d, ordered[lower].Value);
                }
            }

            vah = ordered[upper].Key;
            val = ordered[lower].Key;
        }

        /// <summary>
        /// Adds value to the bin for the rounded price, creating the bin if it is missing, so
        /// prices that differ only by floating-point noise share one bin. A null histogram is
        /// ignored.
        /// </summary>
        private static void AccumulateHistogramValue(SortedDictionary<double, double> histogram, double price, double value)
        {
            if (histogram == null)
                return;

            double key = NormalizePriceKey(price);
            if (histogram.TryGetValue(key, out double existing))
                histogram[key] = existing + value;
            else
                histogram[key] = value;
        }

        /// <summary>
        /// Copies the entries into a new list in key order. If enumeration throws, for example
        /// because the dictionary changed while it was being read, the entries copied so far are
        /// returned and the exception is dropped.
        /// </summary>
        private static List<KeyValuePair<double, double>> SnapshotHistogramEntries(SortedDictionary<double, double> histogram)
        {
            var entries = new List<KeyValuePair<double, double>>();
            if (histogram == null)
                return entries;

            try
            {
                foreach (var kvp in histogram)
                    entries.Add(kvp);
            }
            catch
            {
            }

            return entries;
        }

        /// <summary>
        /// Same as the double overload, for count histograms.
        /// </summary>
        private static List<KeyValuePair<double, int>> SnapshotHistogramEntries(SortedDictionary<double, int> histogram)
        {
            var entries = new List<KeyValuePair<double, int>>();
            if (histogram == null)
                return entries;

            try
            {
                foreach (var kvp in histogram)
                    entries.Add(kvp);
            }
            catch
            {
            }

            return entries;
        }

        /// <summary>
        /// Returns just the values, in ascending key order, for use in percentile ranking.
        /// </summary>
        private static List<double> SnapshotHistogramValues(SortedDictionary<double, double> histogram)
        {
            var entries = SnapshotHistogramEntries(histogram);
            var values = new List<double>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
                values.Add(entries[i].Value);
            return values;
        }

        private static List<double> SnapshotHistogramValues(SortedDictionary<double, int> histogram)
        {
            var entries = SnapshotHistogramEntries(histogram);
            var values = new List<double>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
                values.Add(entries[i].Value);
            return values;
        }

        /// <summary>
        /// Tries an exact lookup on the rounded price first. On a miss it scans a snapshot. With
        /// tolerance 0 a miss returns 0. With a positive tolerance it returns the value of the
        /// nearest key within tolerance; on a tie the lower key wins because only a strictly
        /// smaller distance replaces the current best. Example: keys 100.0 and 100.5, price 100.3,
        /// tolerance 0.25 gives distances 0.3 and 0.2, so the value at 100.5 is returned.
        /// </summary>
        private static double GetHistogramValue(SortedDictionary<double, double> histogram, double price, double tolerance = 0)
        {
            if (histogram == null)
                return 0;

            double key = NormalizePriceKey(price);
            try
            {
                if (histogram.TryGetValue(key, out double directValue))
                    return directValue;
            }
            catch
            {
            }

            var entries = SnapshotHistogramEntries(histogram);
            if (entries.Count <= 0)
                return 0;

            double best = double.MaxValue;
            double bestValue = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                var kvp = entries[i];
                double diff = Math.Abs(kvp.Key - key);
                // This catches an exact key that the direct lookup missed, for example because its
                // exception was swallowed.
                if (diff <= 0)
                    return kvp.Value;
                if (tolerance > 0 && diff <= tolerance && diff < best)
                {
                    best = diff;
                    bestValue = kvp.Value;
                }
            }

            return tolerance > 0 ? bestValue : 0;
        }

        /// <summary>
        /// Same search as the double overload; count values are widened to double.
        /// </summary>
        private static double GetHistogramValue(SortedDictionary<double, int> histogram, double price, double tolerance = 0)
        {
            if (histogram == null)
                return 0;

            double key = NormalizePriceKey(price);
            try
            {
                if (histogram.TryGetValue(key, out int directValue))
                    return directValue;
            }
            catch
            {
            }

            var entries = SnapshotHistogramEntries(histogram);
            if (entries.Count <= 0)
                return 0;

            double best = double.MaxValue;
            double bestValue = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                var kvp = entries[i];
                double diff = Math.Abs(kvp.Key - key);
                if (diff <= 0)
                    return kvp.Value;
                if (tolerance > 0 && diff <= tolerance && diff < best)
                {
                    best = diff;
                    bestValue = kvp.Value;
                }
            }

            return tolerance > 0 ? bestValue : 0;
        }

        /// <summary>
        /// Returns the fraction of values at or below current, so a value that is itself in the
        /// list counts once. Example: [2,4,4,9] with current 4 gives 3/4=0.75. An empty or null
        /// list returns 1, which is the top rank and fails any low-percentile test.
        /// </summary>
        private static double ComputePercentileRank(IList<double> values, double current)
        {
            if (values == null || values.Count <= 0)
                return 1;

            int less = 0;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] <= current)
                    less++;
            }

            return (double)less / values.Count;
        }

        /// <summary>
        /// Uses Math.Round's default midpoint-to-even rounding at 8 decimals. Every key written or
        /// looked up by these helpers passes through here.
        /// </summary>
        private static double NormalizePriceKey(double price) => Math.Round(price, 8);

        /// <summary>
        /// Finds composite low-volume nodes at prices where swing-arm or swing-leg volume is a
        /// local minimum. Each candidate must also rank low, sit in a deep enough valley and recur
        /// in enough sessions. The result is sorted by center price.
        /// </summary>
        private List<LvnLevel> DetectCompositeLvnNodes(Model.PositionState composite, List<SessionSnapshot> sessions, PlanState rt)
        {
            var nodes = new List<LvnLevel>();
            if (composite == null)
                return nodes;

            // The price grid is the union of all-data and leg keys. A price missing from the arm
            // or leg histogram is read as 0 volume through the zero-tolerance lookups below.
            List<double> prices = composite.CompositeAllDataByPrice.Keys
                .Concat(composite.CompositeSwingLegByPrice.Keys)
                .Distinct()
                .OrderBy(p => p)
                .ToList();
            if (prices.Count < 3)
                return nodes;

            List<double> armValues = prices.Select(p => GetHistogramValue(composite.CompositeSwingArmByPrice, p, 0)).ToList();
            List<double> legValues = prices.Select(p => GetHistogramValue(composite.CompositeSwingLegByPrice, p, 0)).ToList();
            double compositeBinSize = ResolvePriceBinSize(composite.CompositeMaxPrice, composite.CompositeMinPrice > composite.CompositeMaxPrice ? composite.CompositeMinPrice : composite.CompositeLowPrice, rt.LvnBinSizeTicks);
            // The neighbour window is the lookback in bars divided by the bin size in ticks,
            // rounded up, with at least 1. Example: lookback 5 and bin size 2 give ceil(2.5)=3
            // bins on each side.
            int persistenceExtension = Math.Max(1, (int)Math.Ceiling((double)rt.CompositeNodePersistenceLookbackBars / Math.Max(1, rt.LvnBinSizeTicks)));

            for (int i = 0; i < prices.Count; i++)
            {
                double arm = armValues[i];
                double leg = legValues[i];
                double armPct = ComputePercentileRank(armValues, arm);
                double legPct = ComputePercentileRank(legValues, leg);
                int from = Math.Max(0, i - persistenceExtension);
                int to = Math.Min(prices.Count - 1, i + persistenceExtension);
                if (from == i && to == i)
                    continue;

                // A side counts as a local minimum when no neighbour in the window is strictly
                // lower, so flat stretches still qualify. Only one of the arm and leg series needs
                // to pass.
                bool localArmMin = true;
                bool localLegMin = true;
                double left = arm;
                double right = arm;
                double legLeft = leg;
                double legRight = leg;
                for (int j = from; j <= to; j++)
                {
                    if (j == i)
                        continue;

                    if (armValues[j] < arm)
                        localArmMin = false;
                    if (legValues[j] < leg)
                        localLegMin = false;

                    if (j < i)
                    {
                        left = Math.Max(left, armValues[j]);
                        legLeft = Math.Max(legLeft, legValues[j]);
                    }
                    else
                    {
                        right = Math.Max(right, armValues[j]);
                        legRight = Math.Max(legRight, legValues[j]);
                    }
                }

                if (!localArmMin && !localLegMin)
                    continue;

                // Valley depth is the lower of the two side peaks minus the node value, divided by
                // the larger of that peak and the node value. Example: arm 2 with side peaks 10
                // and 6 gives (6-2)/6≈0.667. A node with no higher shoulder on one side scores 0.
                double armVortexStrength = Math.Max(0d, Math.Min(left, right) - arm) / Math.Max(AbQuoteEqualityEpsilon, Math.Max(Math.Min(left, right), arm));
                double legVortexStrength = Math.Max(0d, Math.Min(legLeft, legRight) - leg) / Math.Max(AbQuoteEqualityEpsilon, Math.Max(Math.Min(legLeft, legRight), leg));
                double nodeVortexStrength = Clamp01(armVortexStrength * 0.6 + legVortexStrength * IcebergIntervalCvThreshold);
                int persistenceDays = CountCompositeNodePersistenceDays(sessions, prices[i], rt, compositeBinSize);
                // Persistence is the share of sessions where this price also ranked low.
                double persistenceScore = sessions.Count > 0 ? (double)persistenceDays / sessions.Count : 0;
                double naiveHierarchicalBoost;
                if (rt.UseHierarchicalBayesianPersistence && sessions.Count > 0)
                {
                    double priorAlpha = rt.HierarchicalPriorSuccessCount;
                    double priorBeta = rt.HierarchicalPriorFailureCount;
                    // This is the posterior mean of a beta prior updated with the session counts.
                    // Example: prior 1 and 1, with 3 of 5 sessions persistent, gives
                    // (1+3)/(1+1+5)=4/7≈0.571.
                    naiveHierarchicalBoost = (priorAlpha + persistenceDays) / (priorAlpha + priorBeta + sessions.Count);
                }
                else
                {
                    naiveHierarchicalBoost = persistenceScore;
                }

                // A candidate survives only if arm and leg both rank at or below their thresholds,
                // the valley is at least the configured strength, and it persisted in enough
                // sessions. Failing any one of these drops it.
                if ((armPct > rt.CompositeNodeArmTraversalThreshold ||
                     legPct > rt.CompositeNodeLegTraversalThreshold ||
                     nodeVortexStrength < rt.CompositeNodeIcebergIntervalCvThreshold) ||
                    persistenceDays < rt.CompositeNodeMinPersistenceDays)
                {
                    continue;
                }

                // True when the leg volume at this price is at most one, allowing for
                // floating-point error. Only such nodes can receive the tick confirmation boost.
                bool lowestTierComposite = leg <= 1.0001;
                // Lower arm and leg ranks, a deeper valley and more persistence all raise the
                // score. The two boosts are added before the clamp.
                double score = 0.30 * (1d - armPct) + GenotypeSwingSizeCvLow * (1d - legPct) + GenotypeSwingSizeCvLow * nodeVortexStrength + 0.20 * naiveHierarchicalBoost;
                double tickBoost = 0;
                if (rt.CompositeNodeTickConfirmationEnabled && lowestTierComposite)
                {
                    tickBoost = rt.CompositeNodeTickConfirmationBoost;
                }

                double proximityBoost = 0;
                bool withinProximity = false;
                if (rt.CompositeNodeVpGapProximityEnabled)
                {
                    // Depends only on the composite bin size and tick size, so in one call every
                    // node gets the boost or none does.
                    double gapTickSize = GetTickSize();
                    double gapTicks = gapTickSize > 0 ? compositeBinSize / gapTickSize : compositeBinSize * 100d;
                    if (gapTicks >= rt.CompositeNodeVpGapProximityTicksLow && gapTicks <= rt.CompositeNodeVpGapProximityTicksHigh)
                    {
                        proximityBoost = rt.CompositeNodeVpGapProximityScoreBoost;
                        withinProximity = true;
                    }
                }

                double clampedScore = Clamp01(score + tickBoost + proximityBoost);
                var node = new LvnLevel
                {
                    PriceLow = NormalizePriceKey(prices[i] - compositeBinSize * 0.5),
                    PriceHigh = NormalizePriceKey(prices[i] + compositeBinSize * 0.5),
                    CenterPrice = NormalizePriceKey(prices[i]),
                    ArmPercentile = armPct,
                    LegPercentile = legPct,
                    NodeVortexStrength = nodeVortexStrength,
                    PersistenceScore = naiveHierarchicalBoost,
                    Score = clampedScore
                };

                // The strong tier starts at 0.7 here. The canonical detector uses 0.8.
                node.Tier = node.Score >= 0.7 ? PocketKind.Strong : PocketKind.Weak;
                // The session count is the sample size for the estimate, with a minimum of 1 so an
                // empty session list still gives a valid count.
                node.ScoreEstimate = ProportionEstimate.FromProportion(node.Score, Math.Max(1, sessions.Count));
                string tickLog = rt.CompositeNodeTickConfirmationEnabled && lowestTierComposite ? Resources.TextResources.TickConfBoostAppendBracket() + tickBoost.ToString(Resources.TextResources.InvariantFormatDouble()) : string.Empty;
                string vpLog = withinProximity ? Resources.TextResources.VpProxBoostAppendBracket() + proximityBoost.ToString(Resources.TextResources.InvariantFormatDouble()) : string.Empty;
                tickLog = tickLog + vpLog;
                node.NodeDetails = node.Tier.ToString() + Resources.TextResources.Sep() + node.CenterPrice.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.CompNodeArmLabel() + node.ArmPercentile.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.CompNodeLegLabel() + node.LegPercentile.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.CompNodeVortexLabel() + node.NodeVortexStrength.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.CompNodePersistLabel() + node.PersistenceScore.ToString(Resources.TextResources.InvariantFormatDouble()) + tickLog;
                nodes.Add(node);
            }

            return nodes.OrderBy(x => x.CenterPrice).ToList();
        }

        /// <summary>
        /// Finds nodes where total composite volume dips sharply near a high-volume bin, away from
        /// the busiest bin. It records how many candidates pass each filter and returns the nodes
        /// sorted by ascending score.
        /// </summary>
        private List<LvnLevel> DetectCanonicalLvnNodes(Model.PositionState composite, PlanState rt)
        {
            var nodes = new List<LvnLevel>();
            if (composite == null)
                return nodes;

            int localMinimumCount = 0;
            int occupancyQualifiedCount = 0;
            int tpQualifiedCount = 0;
            int retainedCount = 0;

            List<double> prices = composite.CompositeAllDataByPrice.Keys.OrderBy(p => p).ToList();
            // Needs at least five bins so the window around each candidate has room on both sides.
            if (prices.Count < 5)
                return nodes;

            List<double> allValues = prices.Select(p => GetHistogramValue(composite.CompositeAllDataByPrice, p, 0)).ToList();
            double maxAllData = 0;
            for (int i = 0; i < allValues.Count; i++)
                maxAllData = Math.Max(maxAllData, allValues[i]);
            if (maxAllData <= 0)
                return nodes;

            // Both thresholds are fractions of the busiest bin. A candidate must be at or below
            // the low one, and a nearby bin must reach the high one.
            double lowThresholdBound = maxAllData * rt.LvnLowThresholdPct;
            double highThresholdBound = maxAllData * rt.LvnHighThresholdPct;
            int lookback = Math.Max(1, rt.LvnLocalMinimumLookbackBins);
            // This is the first bin, by ascending price, that holds the maximum. Candidates too
            // close to it are dropped later.
            int runningBestIndex = -1;
            for (int i = 0; i < allValues.Count; i++)
                if (allValues[i] >= maxAllData) { runningBestIndex = i; break; }

            double rawBinSize = ResolvePriceBinSize(composite.CompositeMaxPrice, composite.CompositeMinPrice > composite.CompositeMaxPrice ? composite.CompositeMinPrice : composite.CompositeLowPrice, rt.LvnBinSizeTicks);
            // A bin size of zero or less falls back to 0.01 so node edges stay apart.
            if (rawBinSize <= 0)
                rawBinSize = 0.01;
            int persistenceExtension = Math.Max(1, (int)Math.Ceiling((double)rt.LvnDynamicPersistenceLookbackBars / Math.Max(1, rt.LvnBinSizeTicks)));
            int tpZoneExtension = Math.Max(1, (int)Math.Ceiling((double)rt.LvnTpFilterZoneBars / Math.Max(1, rt.LvnBinSizeTicks)));

            // Bins within lookback of either end are never tested, so the window check cannot go
            // out of bounds.
            for (int i = lookback; i < prices.Count - lookback; i++)
            {
                double value = allValues[i];
                if (value > lowThresholdBound)
                    continue;

                // This counts bins at or below the low threshold, before the local-minimum test.
                localMinimumCount++;

                bool localMinimum = true;
                for (int j = i - lookback; j <= i + lookback; j++)
                {
                    if (j == i)
                        continue;
                    // The test is strict: a neighbour equal to the candidate rules it out, so a
                    // flat bottom of two or more equal bins yields no node.
                    if (allValues[j] <= value)
                    {
                        localMinimum = false;
                        break;
                    }
                }
                if (!localMinimum)
                    continue;

                occupancyQualifiedCount++;

                bool reclaimTarget = false;
                bool pathTarget = false;
                // Looks within the persistence window for a high-volume bin below the candidate
                // (reclaim) or above it (path). One of the two is enough.
                int tpFrom = Math.Max(0, i - persistenceExtension);
                int tpTo = Math.Min(allValues.Count - 1, i + persistenceExtension);
                for (int j = tpFrom; j < i; j++)
                {
                    if (allValues[j] >= highThresholdBound)
                    {
                        reclaimTarget = true;
                        break;
                    }
                }
                for (int j = i + 1; j <= tpTo; j++)
                {
                    if (allValues[j] >= highThresholdBound)
                    {
                        pathTarget = true;
                        break;
                    }
                }
                if (!reclaimTarget && !pathTarget)
                    continue;

                tpQualifiedCount++;

                // Drops candidates closer than the zone extension, in bins, to the busiest bin.
                if (runningBestIndex >= 0 && Math.Abs(i - runningBestIndex) < tpZoneExtension)
                    continue;

                retainedCount++;

                // Score is one minus volume relative to the peak. Example: 12 against a peak of
                // 200 gives normalized 0.06 and score 0.94.
                double normalized = value / maxAllData;
                var node = new LvnLevel
                {
                    PriceLow = NormalizePriceKey(prices[i] - rawBinSize * 0.5),
                    PriceHigh = NormalizePriceKey(prices[i] + rawBinSize * 0.5),
                    CenterPrice = NormalizePriceKey(prices[i]),
                    ArmPercentile = normalized,
                    LegPercentile = 0,
                    NodeVortexStrength = Clamp01(1d - normalized),
                    PersistenceScore = 0,
                    Score = Clamp01(1d - normalized)
                };

                if (rt.LvnParticipantFilterEnabled)
                {
                    // When enough participant samples fall inside the node's price span, the score
                    // is blended with their liquidity ratio. Weight 0.3 keeps 70% of the volume
                    // score.
                    ParticipantQuality pq = GetParticipantQualityForPriceRange(node.PriceLow, node.PriceHigh, rt.LvnParticipantMinCount);
                    if (pq.TotalBandSamples >= rt.LvnParticipantMinCount)
                    {
                        double weight = rt.LvnParticipantWeight;
                        node.Score = Clamp01((1d - weight) * node.Score + weight * pq.LiquidityRatio);
                    }
                }
                node.Tier = node.Score >= 0.8 ? PocketKind.Strong : PocketKind.Weak;
                // The sample size for the estimate is the node's distance in bins from the busiest
                // bin.
                node.ScoreEstimate = ProportionEstimate.FromProportion(node.Score, Math.Max(1, Math.Abs(i - runningBestIndex)));
                node.NodeDetails = Resources.TextResources.CanonicalNodeLogTag() + node.Tier.ToString() + Resources.TextResources.Sep() + node.CenterPrice.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.CanonicalNodeVolLabel() + normalized.ToString(Resources.TextResources.InvariantFormatDouble());
                nodes.Add(node);
            }

            // These counters are overwritten on every call, so they always describe the most
            // recent detection pass.
            composite.CanonicalTopographyLocalMinimaCount = localMinimumCount;
            composite.CanonicalTopographyOccupancyQualifiedCount = occupancyQualifiedCount;
            composite.CanonicalTopographyTpQualifiedCount = tpQualifiedCount;
            composite.CanonicalTopographyRetainedCount = retainedCount;
            return nodes.OrderBy(x => x.Score).ToList();
        }

        /// <summary>
        /// Counts the sessions in which this price ranks at or below the arm threshold or the leg
        /// threshold within that session's own distribution. A session passes if either one does.
        /// The lookup is the nearest bin within tolerance, and no bin in range reads as 0 volume.
        /// </summary>
        private int CountCompositeNodePersistenceDays(List<SessionSnapshot> sessions, double price, PlanState rt, double tolerance)
        {
            if (sessions == null || sessions.Count <= 0)
                return 0;

            int count = 0;
            for (int i = 0; i < sessions.Count; i++)
            {
                SessionSnapshot session = sessions[i];
                List<double> armValues = SnapshotHistogramValues(session.SessionSwingArmByPrice);
                List<double> legValues = SnapshotHistogramValues(session.SessionSwingLegByPrice);
                double arm = GetHistogramValue(session.SessionSwingArmByPrice, price, tolerance);
                double leg = GetHistogramValue(session.SessionSwingLegByPrice, price, tolerance);
                double armPct = ComputePercentileRank(armValues, arm);
                double legPct = ComputePercentileRank(legValues, leg);
                if (armPct <= rt.CompositeNodeArmTraversalThreshold || legPct <= rt.CompositeNodeLegTraversalThreshold)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Sorts nodes by center price and merges neighbours into pockets. A node joins the current
        /// pocket when the gap from the previous node's high to its low is no more than the allowed
        /// gap. Example: tick 0.25 and a gap of 2 ticks allow 0.5, so a node starting 0.5 above the
        /// previous high joins.
        /// </summary>
        private List<LvnPocket> BuildCompositeLvnPockets(List<LvnLevel> nodes, PlanState rt)
        {
            var pockets = new List<LvnPocket>();
            if (nodes == null || nodes.Count <= 0)
                return pockets;

            double tickSize = GetTickSize();
            // Without a tick size, the gap is the configured ticks times a bin size resolved for a
            // unit range, with a floor of AbQuoteEqualityEpsilon.
            double pocketGap = tickSize > 0 ? tickSize * Math.Max(1, rt.LvnCompositePocketContiguousGapTicks) : Math.Max(AbQuoteEqualityEpsilon, rt.LvnCompositePocketContiguousGapTicks * ResolvePriceBinSize(0, 1, rt.LvnBinSizeTicks));
            List<LvnLevel> sortedNodes = nodes.OrderBy(x => x.CenterPrice).ToList();
            List<LvnLevel> current = new List<LvnLevel>();

            for (int i = 0; i < sortedNodes.Count; i++)
            {
                LvnLevel node = sortedNodes[i];
                if (current.Count == 0)
                {
                    current.Add(node);
                    continue;
                }

                LvnLevel previous = current[current.Count - 1];
                // Only the last node added is compared. Overlapping nodes give a negative gap and
                // always join.
                if (node.PriceLow - previous.PriceHigh <= pocketGap)
                {
                    current.Add(node);
                    continue;
                }

                pockets.Add(BuildCompositePocket(current, tickSize));
                current.Clear();
                current.Add(node);
            }

            // The loop only closes a pocket when a gap appears, so the last group is closed here.
            if (current.Count > 0)
                pockets.Add(BuildCompositePocket(current, tickSize));

            return pockets;
        }

        /// <summary>
        /// Spans the given nodes and averages their scores. Groups with more than one node get a
        /// DomFlowTFloor bonus and the Cluster tier. A single node is Strong if its tier ranks
        /// above Weak in the enum's order, otherwise Weak. An empty list gives a default pocket.
        /// </summary>
        private static LvnPocket BuildCompositePocket(List<LvnLevel> nodes, double tickSize)
        {
            var pocket = new LvnPocket();
            if (nodes == null || nodes.Count <= 0)
                return pocket;

            pocket.PriceLow = NormalizePriceKey(nodes.Min(x => x.PriceLow));
            pocket.PriceHigh = NormalizePriceKey(nodes.Max(x => x.PriceHigh));
            pocket.CenterPrice = NormalizePriceKey((pocket.PriceLow + pocket.PriceHigh) * 0.5);
            pocket.NodeCount = nodes.Count;
            pocket.Score = Clamp01(nodes.Average(x => x.Score) + (nodes.Count > 1 ? DomFlowTFloor : 0));
            // Without a tick size, the width falls back to the node count, with a minimum of 1.
            pocket.WidthTicks = tickSize > 0 ? Math.Max(0, (pocket.PriceHigh - pocket.PriceLow) / tickSize) : Math.Max(1, nodes.Count);
            pocket.Tier = nodes.Count > 1 ? PocketKind.Cluster : (nodes.Any(x => x.Tier > PocketKind.Weak) ? PocketKind.Strong : PocketKind.Weak);
            // The width term is 1 at exactly 4 ticks and falls by 1/8 per tick of difference.
            // Example: 0 or 8 ticks give 0.5, and 12 or more give 0.
            pocket.Confidence = Clamp01(0.62 * pocket.Score + 0.20 * Clamp01(nodes.Average(x => x.PersistenceScore)) + 0.18 * Clamp01(1d - Math.Min(1d, Math.Abs(pocket.WidthTicks - 4d) / 8d)));
            pocket.PocketLogDetails = pocket.Tier.ToString() + Resources.TextResources.PocketPriceLabel() + pocket.PriceLow.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.SepDash() + pocket.PriceHigh.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.PocketScoreLabel() + pocket.Score.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.PocketConfidenceLabel() + pocket.Confidence.ToString(Resources.TextResources.InvariantFormatDouble());
            return pocket;
        }

        /// <summary>
        /// Chains pockets into corridors using twice the pocket gap. Groups of a single pocket are
        /// dropped, and fewer than two pockets give no corridors. Example: tick 0.25 and a gap of 2
        /// ticks give 4 ticks, so pockets up to 1.0 apart chain.
        /// </summary>
        private List<LvnCorridor> BuildCompositeLvnCorridors(List<LvnPocket> pockets, PlanState rt)
        {
            var corridors = new List<LvnCorridor>();
            if (pockets == null || pockets.Count <= 1)
                return corridors;

            double tickSize = GetTickSize();
            double corridorGap = tickSize > 0 ? tickSize * Math.Max(1, rt.LvnCompositePocketContiguousGapTicks * 2) : Math.Max(AbQuoteEqualityEpsilon, (rt.LvnCompositePocketContiguousGapTicks * ResolvePriceBinSize(0, 1, rt.LvnBinSizeTicks)) * 2);
            List<LvnPocket> sortedPockets = pockets.OrderBy(x => x.PriceLow).ToList();
            List<LvnPocket> current = new List<LvnPocket>();

            for (int i = 0; i < sortedPockets.Count; i++)
            {
                LvnPocket pocket = sortedPockets[i];
                if (current.Count == 0)
                {
                    current.Add(pocket);
                    continue;
                }

                LvnPocket previous = current[current.Count - 1];
                if (pocket.PriceLow - previous.PriceHigh <= corridorGap)
                {
                    current.Add(pocket);
                    continue;
                }

                // A lone pocket that ends a chain is dropped, not emitted as a corridor.
                if (current.Count > 1)
                    corridors.Add(BuildCompositeCorridor(current, tickSize));
                current.Clear();
                current.Add(pocket);
            }

            if (current.Count > 1)
                corridors.Add(BuildCompositeCorridor(current, tickSize));

            return corridors;
        }

        /// <summary>
        /// Spans the pockets and uses the mean of their confidences. The log line reuses the pocket
        /// score label to print that confidence.
        /// </summary>
        private static LvnCorridor BuildCompositeCorridor(List<LvnPocket> pockets, double tickSize)
        {
            var corridor = new LvnCorridor();
            if (pockets == null || pockets.Count <= 0)
                return corridor;

            corridor.PriceLow = NormalizePriceKey(pockets.Min(x => x.PriceLow));
            corridor.PriceHigh = NormalizePriceKey(pockets.Max(x => x.PriceHigh));
            corridor.CenterPrice = NormalizePriceKey((corridor.PriceLow + corridor.PriceHigh) * 0.5);
            corridor.PocketCount = pockets.Count;
            corridor.Confidence = Clamp01(pockets.Average(x => x.Confidence));
            // Without a tick size, the width falls back to the pocket count, with a minimum of 1.
            corridor.WidthTicks = tickSize > 0 ? Math.Max(0, (corridor.PriceHigh - corridor.PriceLow) / tickSize) : Math.Max(1, pockets.Count);
            corridor.CorridorLogDetails = Resources.TextResources.CorridorPriceLabel() + corridor.PriceLow.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.SepDash() + corridor.PriceHigh.ToString(Resources.TextResources.InvariantFormatDouble()) + Resources.TextResources.PocketScoreLabel() + corridor.Confidence.ToString(Resources.TextResources.InvariantFormatDouble());
            return corridor;
        }
        #endregion Composite-Native Detection Helpers
    }
}
