/*
 * Turns per-bar price-bin profiles into band and feature summaries, and turns sorted power-trade
 * events into absorption marks and stack zones drawn on the chart. The static band and feature
 * builders are pure: each takes an ExecutionBatch plus the bar's low, high, open or close and
 * fills value-type results through AddPriceBinToBandMetrics and the bin finders. The drawing path
 * runs DrawAbsorptionStackZones, then AbsStackRebuildIfStale (at most every two seconds), then
 * GetPtRenderTimeBounds and DeriveAbsorptionMarksInWindow, whose result is cached by window, event
 * count and settings. Each zone's break time comes from AbsStackFindBreak. That method reads the
 * oldest-first bar arrays kept by EnsurePtBarPriceLookup, which PtMarkerInBar also uses. The mark
 * cache, the zone list and those arrays are instance state shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;


namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        [InputParameter("Absorption buy color", 2647)] public Color AbsorptionBuyColor = Color.FromArgb(255, 80, 210, 130);
        [InputParameter("Absorption sell color", 2648)] public Color AbsorptionSellColor = Color.FromArgb(255, 235, 95, 95);
        /// <summary>
        /// The chosen variant value 0, 1 or 2 is passed unchanged to ClusterBuilder.BuildClusters
        /// and is also folded into the mark cache key.
        /// </summary>
        [InputParameter("Absorption side filter", 2649, variants: new object[] { "Both", 0, "Buy", 1, "Sell", 2 })] public int AbsorptionSideFilter;
        /// <summary>
        /// Limited by the attribute to 1..100 in steps of 1, and forwarded to BuildClusters as its
        /// minimum print count.
        /// </summary>
        [InputParameter("Absorption min prints", 2650, 1, 100, 1, 0)] public int AbsorptionMinPrints = 3;
        /// <summary>
        /// Read only through IsModuleActive at the top of DrawAbsorptionStackZones, so turning it
        /// off skips the rebuild as well as the drawing.
        /// </summary>
        [InputParameter("Absorption stack zones", 2651)] public bool AbsorptionStackZoneEnabled;
        /// <summary>
        /// Limited to 2..6 and passed to ClusterBuilder.BuildSummaries when zones are rebuilt.
        /// </summary>
        [InputParameter("Absorption stack min count", 2652, 2, 6, 1, 0)] public int AbsorptionStackMinCount = 3;
        /// <summary>
        /// Colors the current pens and brushes were made with; EnsureAbsorptionColors compares them
        /// with the inputs to decide whether to recreate the GDI objects.
        /// </summary>
        private Color _absBuyColorCached, _absSellColorCached;
        /// <summary>
        /// Owned by this instance: each one is disposed before it is replaced in
        /// EnsureAbsorptionColors.
        /// </summary>
        private Pen _absBuyPen, _absBuyPenConfirm, _absSellPen, _absSellPenConfirm;
        private SolidBrush _absBuyFill, _absBuyFillConfirm, _absSellFill, _absSellFillConfirm;
        /// <summary>
        /// _absFromTicks and _absToTicks hold the window of the last mark computation;
        /// _ptLkInterval and _ptLkNewestTk hold the bar interval and newest bar time seen by the
        /// last full lookup build.
        /// </summary>
        private long _absFromTicks, _absToTicks, _ptLkInterval, _ptLkNewestTk;
        /// <summary>
        /// _absPtsLen is the event count and _absSettingsKey the folded settings at the time
        /// _absMarksCache was filled.
        /// </summary>
        private int _absPtsLen, _absSettingsKey;
        private AbsorptionMark[] _absMarksCache;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first AbsStackRebuildIfStale call always rebuilds.
        /// </summary>
        private DateTime _absStackBuiltUtc;
        /// <summary>
        /// Cleared and refilled by AbsStackRebuildIfStale and only read by
        /// DrawAbsorptionStackZones.
        /// </summary>
        private readonly List<AbsorptionStackZone> _absStackZones = new List<AbsorptionStackZone>();
        /// <summary>
        /// Parallel arrays indexed oldest bar first; only the first _ptLkCount entries are
        /// meaningful.
        /// </summary>
        private long[] levelTickTimes;
        private double[] levelLowPrices, levelHighPrices, levelCloses, levelVolumes;

        #region Session derived series

        /// <summary>
        /// Splits bins into thirds of [low, high] by each bin's B value. With low 100 and high 103
        /// the range is 3 and the boundaries are 101 and 102, so a bin at 101 goes to bottom, 101.5
        /// to middle and 102.5 to top. The band reference prices become the third midpoints 100.5,
        /// 101.5 and 102.5.
        /// </summary>
        private static void BuildLegacyBandMetricsFromPriceBinProfile(
            global::Model.ExecutionBatch profile,
            double low,
            double high,
            out global::App.Planning.VolumeBucket top,
            out global::App.Planning.VolumeBucket middle,
            out global::App.Planning.VolumeBucket bottom,
            out global::App.Planning.VolumeBucket total)
        {
            // All four outputs stay default when the profile has nothing to aggregate.
            top = default;
            middle = default;
            bottom = default;
            total = default;
            // The property pattern fails for a null profile, a null gio list and an empty gio list
            // alike.
            if (!(profile is { gio: { Count: > 0 } }))
            {
                return;
            }

            // The epsilon floor keeps range positive on a flat bar (high equal to low), where both
            // boundaries then sit just above low.
            double range = Math.Max(high - low, AbQuoteEqualityEpsilon);
            double bottomUpper = low + range / 3d;
            double middleUpper = low + (2d * range / 3d);
            double bottomRef = (low + bottomUpper) * 0.5;
            double middleRef = (bottomUpper + middleUpper) * 0.5;
            double topRef = (middleUpper + high) * 0.5;
            double barMidRef = (low + high) * 0.5;

            for (int i = 0; i < profile.gio.Count; i++)
            {
                global::Model.PriceBin bin = profile.gio[i];
                AddPriceBinToBandMetrics(ref total, bin);
                // A bin exactly on a boundary is counted in the lower band, because both tests use
                // <=.
                if (bin.B <= bottomUpper)
                {
                    AddPriceBinToBandMetrics(ref bottom, bin);
                }
                else if (bin.B <= middleUpper)
                {
                    AddPriceBinToBandMetrics(ref middle, bin);
                }
                else
                {
                    AddPriceBinToBandMetrics(ref top, bin);
                }
            }

            // Sums the absolute values of each band's net b, so opposing contributions inside one
            // band cancel before the absolute value is taken.
            double totalAbsDelta = Math.Abs(top.b) + Math.Abs(middle.b) + Math.Abs(bottom.b);
            // The overall bucket uses profile.B as its reference when positive, otherwise the bar
            // midpoint; every band is finalized against the same total gix and totalAbsDelta so
            // their results share one denominator.
            total.Finalize(total.gix, totalAbsDelta, profile.B > 0 ? profile.B : barMidRef);
            top.Finalize(total.gix, totalAbsDelta, topRef);
            middle.Finalize(total.gix, totalAbsDelta, middleRef);
            bottom.Finalize(total.gix, totalAbsDelta, bottomRef);
        }

        /// <summary>
        /// Builds two edge buckets from the outer 20% of the bar range and three 3-bin windows,
        /// centred on the bin nearest close, on the POC bin and on the deepest micro valley. With
        /// low 100 and high 110, bins at or above 108 feed extremeHigh and bins at or below 102
        /// feed extremeLow, finalized against references 109 and 101.
        /// </summary>
        private static global::App.Planning.BandFeatureSet BuildExtendedBandFeatureSetFromPriceBinProfile(
            global::Model.ExecutionBatch profile,
            double low,
            double high,
            double close)
        {
            global::App.Planning.BandFeatureSet result = default;
            if (!(profile is { gio: { Count: > 0 } }))
            {
                // An empty profile returns the default set with A left false; only the full path
                // below sets A.
                return result;
            }

            // Falls back to the sum of every bin's b when profile.gip is not positive.
            double totalForPocFallback = profile.gip > 0d ? profile.gip : profile.gio.Sum(static level => level.b);
            double totalAbsDelta = profile.gio.Sum(static level => Math.Abs(level.D));
            double edgeBand = Math.Max(high - low, AbQuoteEqualityEpsilon);
            // upperRef always lies 60% of the range above lowerRef, so no bin can enter both edge
            // buckets; bins between them enter neither.
            double upperRef = high - (edgeBand * 0.2d);
            double lowerRef = low + (edgeBand * 0.2d);
            int closeIndex = FindClosestPriceBinIndex(profile.gio, close);
            int pocIndex = FindPocPriceBinIndex(profile.gio, profile.B);
            // closeIndex is the fallback when no interior bin has two positive neighbours.
            int microValleyIndex = FindStrongestLocalMicroValleyIndex(profile.gio, closeIndex);

            global::App.Planning.VolumeBucket extremeHigh = default;
            global::App.Planning.VolumeBucket extremeLow = default;
            for (int i = 0; i < profile.gio.Count; i++)
            {
                global::Model.PriceBin bin = profile.gio[i];
                if (bin.B >= upperRef)
                {
                    AddPriceBinToBandMetrics(ref extremeHigh, bin);
                }

                if (bin.B <= lowerRef)
                {
                    AddPriceBinToBandMetrics(ref extremeLow, bin);
                }
            }

            extremeHigh.Finalize(totalForPocFallback, totalAbsDelta, high - (edgeBand * 0.1d));
            extremeLow.Finalize(totalForPocFallback, totalAbsDelta, low + (edgeBand * 0.1d));

            // Radius 1 gathers up to three bins, fewer at either end of the list; a -1 index from
            // an empty list yields a default bucket.
            global::App.Planning.VolumeBucket microClose = BuildBandMetricsFromPriceBinWindow(
                profile.gio,
                closeIndex,
                radius: 1,
                totalForPocFallback,
                totalAbsDelta,
                close);
            global::App.Planning.VolumeBucket microPoc = BuildBandMetricsFromPriceBinWindow(
                profile.gio,
                pocIndex,
                radius: 1,
                totalForPocFallback,
                totalAbsDelta,
                fallbackPocLikePrice: profile.B > 0 ? profile.B : close);
            // Uses close as the fallback reference, the same as the close window.
            global::App.Planning.VolumeBucket microValley = BuildBandMetricsFromPriceBinWindow(
                profile.gio,
                microValleyIndex,
                radius: 1,
                totalForPocFallback,
                totalAbsDelta,
                close);

            result.A = true;
            result.gja = extremeHigh;
            result.a = extremeLow;
            result.gjb = microClose;
            result.b = microPoc;
            result.C = microValley;
            // Text built from resource strings and the five buckets' c values, each formatted with
            // the DG() format string.
            result.gjc = global::Resources.TextResources.UF() +
                         extremeHigh.c.ToString(global::Resources.TextResources.DG()) + global::Resources.TextResources.CM() +
                         extremeLow.c.ToString(global::Resources.TextResources.DG()) + global::Resources.TextResources.Uf() +
                         microClose.c.ToString(global::Resources.TextResources.DG()) + global::Resources.TextResources.CM() +
                         microPoc.c.ToString(global::Resources.TextResources.DG()) + global::Resources.TextResources.CM() +
                         microValley.c.ToString(global::Resources.TextResources.DG());
            return result;
        }

        /// <summary>
        /// Sums bins centerIndex - radius through centerIndex + radius, clipped to the list. With
        /// centerIndex 0 and radius 1 only bins 0 and 1 are summed. A negative radius is treated as
        /// 0. A centerIndex two or more past the end leaves the loop empty, but the bucket is still
        /// finalized.
        /// </summary>
        private static global::App.Planning.VolumeBucket BuildBandMetricsFromPriceBinWindow(
            System.Collections.Generic.IReadOnlyList<global::Model.PriceBin> bins,
            int centerIndex,
            int radius,
            double totalVolume,
            double totalAbsDelta,
            double fallbackPocLikePrice)
        {
            global::App.Planning.VolumeBucket result = default;
            // Finder results of -1 arrive here and produce an unfinalized default bucket.
            if (bins == null || bins.Count == 0 || centerIndex < 0)
            {
                return result;
            }

            int startIndex = Math.Max(0, centerIndex - Math.Max(0, radius));
            int endIndex = Math.Min(bins.Count - 1, centerIndex + Math.Max(0, radius));
            for (int i = startIndex; i <= endIndex; i++)
            {
                AddPriceBinToBandMetrics(ref result, bins[i]);
            }

            result.Finalize(totalVolume, totalAbsDelta, fallbackPocLikePrice);
            return result;
        }

        /// <summary>
        /// Linear scan; ties keep the earliest bin because the test is strict. A NaN price never
        /// beats MaxValue, so index 0 comes back.
        /// </summary>
        private static int FindClosestPriceBinIndex(System.Collections.Generic.IReadOnlyList<global::Model.PriceBin> bins, double price)
        {
            if (bins == null || bins.Count == 0)
            {
                return -1;
            }

            int bestIndex = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < bins.Count; i++)
            {
                double distance = Math.Abs(bins[i].B - price);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// A positive pocPrice is matched to the nearest bin. Otherwise the bin with the largest b
        /// (negatives count as 0) wins, earliest on ties, which gives index 0 when every b is zero
        /// or below.
        /// </summary>
        private static int FindPocPriceBinIndex(System.Collections.Generic.IReadOnlyList<global::Model.PriceBin> bins, double pocPrice)
        {
            if (bins == null || bins.Count == 0)
            {
                return -1;
            }

            if (pocPrice > 0)
            {
                return FindClosestPriceBinIndex(bins, pocPrice);
            }

            int bestIndex = 0;
            double bestVolume = double.MinValue;
            for (int i = 0; i < bins.Count; i++)
            {
                double binVolume = Math.Max(0d, bins[i].b);
                if (binVolume > bestVolume)
                {
                    bestVolume = binVolume;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Scores each interior bin by (min(left, right) - center) / min(left, right). Left 10,
        /// centre 4 and right 8 give localHigh 8 and a prominence of 0.5. With fewer than three
        /// bins the loop never runs and the fallback index (or 0) is returned.
        /// </summary>
        private static int FindStrongestLocalMicroValleyIndex(System.Collections.Generic.IReadOnlyList<global::Model.PriceBin> bins, int fallbackIndex)
        {
            if (bins == null || bins.Count == 0)
            {
                return -1;
            }

            int bestIndex = fallbackIndex >= 0 ? fallbackIndex : 0;
            // Starting at MinValue means the first bin with two positive neighbours wins even when
            // its prominence is negative.
            double bestDepth = double.MinValue;
            for (int i = 1; i < bins.Count - 1; i++)
            {
                double leftVolume = Math.Max(0d, bins[i - 1].b);
                double rightVolume = Math.Max(0d, bins[i + 1].b);
                double centerVolume = Math.Max(0d, bins[i].b);
                double localHigh = Math.Min(leftVolume, rightVolume);
                // Skips bins where either neighbour has no positive b, which also prevents a
                // division by zero.
                if (localHigh <= 0d)
                {
                    continue;
                }

                double prominence = (localHigh - centerVolume) / Math.Max(AbQuoteEqualityEpsilon, localHigh);
                if (prominence > bestDepth)
                {
                    bestDepth = prominence;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Adds a bin's b, C, c and D into the bucket and tracks the largest b in E, with d taken
        /// from that bin's B. Because the test is &gt;=, a later bin wins a tie. A bin whose b is
        /// below the starting E of 0 never sets d.
        /// </summary>
        private static void AddPriceBinToBandMetrics(ref global::App.Planning.VolumeBucket metrics, global::Model.PriceBin bin)
        {
            metrics.gix += bin.b;
            metrics.giy += bin.C;
            metrics.B += bin.c;
            metrics.b += bin.D;
            if (bin.b >= metrics.E)
            {
                metrics.E = bin.b;
                metrics.d = bin.B;
            }

            // A bin without a positive gim still adds one to giz, so giz never grows by less than
            // one per bin.
            if (bin.gim > 0)
            {
                metrics.giz += bin.gim;
            }
            else
            {
                metrics.giz++;
            }
        }

        /// <summary>
        /// Computes split sums over the bar range and blends them into bull and bear scores, a
        /// structure band and a dominant side. closePos is close's position in the range clamped to
        /// 0..1; the top and bottom thresholds come from named range fractions. middleUp is the
        /// one-third boundary and middleDown the two-thirds boundary.
        /// </summary>
        private static global::App.Planning.PriceBinFeatureProfile BuildPriceBinFeatureProfile(
            global::Model.ExecutionBatch profile,
            double low,
            double high,
            double open,
            double close)
        {
            global::App.Planning.PriceBinFeatureProfile result = default;
            if (!(profile is { gio: { Count: > 0 } }))
            {
                return result;
            }

            double range = Math.Max(high - low, AbQuoteEqualityEpsilon);
            double closePos = Clamp01((close - low) / range);
            double bottomThreshold = low + (range * GenotypeSwingSizeCvLow);
            double topThreshold = low + (range * PhaseTransitionBigTradeBiasThreshold);
            double middleDown = low + (2d * range / 3d);
            double middleUp = low + (range / 3.0d);

            double totalVolume = profile.gip > 0 ? profile.gip : profile.gio.Sum(static level => level.b);
            double totalAbsDelta = profile.gio.Sum(static level => Math.Abs(level.D));
            double topVolume = 0.0;
            double bottomVolume = 0.0;
            double topAbsDelta = 0.0;
            double bottomAbsDelta = 0.0;
            double upperVolume = 0.0;
            double lowerVolume = 0.0;
            double upperAbsDelta = 0.0;
            double lowerAbsDelta = 0.0;
            double bottomThirdVolume = 0.0;
            double middleThirdVolume = 0.0;
            double topThirdVolume = 0.0;
            double maxAbsDelta = 0.0;
            int pocIndex = -1;
            double pocDistanceBest = double.MaxValue;
            for (int i = 0; i < profile.gio.Count; i++)
            {
                global::Model.PriceBin level = profile.gio[i];
                // Volume is floored at zero per bin, but D is added with its sign, so the
                // "AbsDelta" sums below are net signed values.
                double levelVolume = Math.Max(0.0, level.b);
                double levelDelta = level.D;
                if (level.B >= topThreshold)
                {
                    topVolume += levelVolume;
                    topAbsDelta += levelDelta;
                }

                if (level.B <= bottomThreshold)
                {
                    bottomVolume += levelVolume;
                    bottomAbsDelta += levelDelta;
                }

                // The half split puts a bin exactly at the midpoint into the upper half.
                if (level.B >= low + (range * 0.5d))
                {
                    upperVolume += levelVolume;
                    upperAbsDelta += levelDelta;
                }
                else
                {
                    lowerVolume += levelVolume;
                    lowerAbsDelta += levelDelta;
                }

                // Thirds follow the same lower-band-on-boundary rule as
                // BuildLegacyBandMetricsFromPriceBinProfile.
                if (level.B <= middleUp)
                {
                    bottomThirdVolume += levelVolume;
                }
                else if (level.B <= middleDown)
                {
                    middleThirdVolume += levelVolume;
                }
                else
                {
                    topThirdVolume += levelVolume;
                }

                maxAbsDelta = Math.Max(maxAbsDelta, Math.Abs(levelDelta));
                // pocIndex ends up as the bin whose B is nearest close, the earliest one on ties.
                double distance = Math.Abs(level.B - close);
                if (distance < pocDistanceBest)
                {
                    pocDistanceBest = distance;
                    pocIndex = i;
                }
            }

            // Net delta as a percent of volume: topVolume 200 with a net 30 gives a topShare of
            // 15. Each share is 0 when its zone has no volume.
            double topShare = topVolume > 0 ? (topAbsDelta / topVolume) * 100.0 : 0.0;
            double bottomShare = bottomVolume > 0 ? (bottomAbsDelta / bottomVolume) * 100.0 : 0.0;
            double upperShare = upperVolume > 0 ? (upperAbsDelta / upperVolume) * 100.0 : 0.0;
            double lowerShare = lowerVolume > 0 ? (lowerAbsDelta / lowerVolume) * 100.0 : 0.0;
            double pocWindowVolume = 0.0;
            double pocWindowAbsDelta = 0.0;
            // Sums the nearest-close bin and its immediate neighbours, clipped at the list ends.
            if (pocIndex >= 0)
            {
                int start = Math.Max(0, pocIndex - 1);
                int end = Math.Min(profile.gio.Count - 1, pocIndex + 1);
                for (int i = start; i <= end; i++)
                {
                    pocWindowVolume += Math.Max(0.0, profile.gio[i].b);
                    pocWindowAbsDelta += profile.gio[i].D;
                }
            }

            double microImbalanceRatio = 0.0;
            // Only for interior indexes. Each side takes the larger b of the one or two bins
            // beyond the centre. A left max of 10, a right max of 6 and a centre of 3 give (6 - 3)
            // / 6 = 0.5.
            if (pocIndex > 0 && pocIndex < profile.gio.Count - 1)
            {
                double leftWindowVolume = Math.Max(profile.gio[Math.Max(0, pocIndex - 1)].b, pocIndex > 1 ? profile.gio[pocIndex - 2].b : 0.0);
                double rightWindowVolume = Math.Max(profile.gio[Math.Min(profile.gio.Count - 1, pocIndex + 1)].b, pocIndex < profile.gio.Count - 2 ? profile.gio[pocIndex + 2].b : 0.0);
                double centerWindowVolume = Math.Max(0.0, profile.gio[pocIndex].b);
                double oppositeEdge = Math.Min(leftWindowVolume, rightWindowVolume);
                microImbalanceRatio = oppositeEdge > 0
                    ? Clamp01((oppositeEdge - centerWindowVolume) / Math.Max(AbQuoteEqualityEpsilon, Math.Max(oppositeEdge, centerWindowVolume)))
                    : 0.0;
            }

            // Dividing by 0.38 makes 38% of total volume map to 1; topVolume 19 of 100 gives 0.19
            // / 0.38 = 0.5.
            double topVolumeShare = Clamp01(topVolume / Math.Max(totalVolume, AbQuoteEqualityEpsilon) / 0.38d);
            double bottomVolumeShare = Clamp01(bottomVolume / Math.Max(totalVolume, AbQuoteEqualityEpsilon) / 0.38d);
            // Weights are 0.45, 0.35 and 0.20, and a topShare of 18 or more saturates its term. A
            // topVolumeShare of 0.5, a topShare of 9 and a closePos of 0.8 give 0.225 + 0.175 +
            // 0.16 = 0.56.
            double bullScore = Clamp01(0.45 * topVolumeShare + 0.35 * Clamp01(Math.Max(0.0, topShare) / 18.0) + 0.20 * closePos);
            // Mirror of bullScore: it uses the bottom zone, the negated bottomShare and 1 -
            // closePos.
            double bearScore = Clamp01(0.45 * bottomVolumeShare + 0.35 * Clamp01(Math.Max(0.0, -bottomShare) / 18.0) + 0.20 * (1.0 - closePos));
            // Top wins any tie it takes part in, and Bottom beats Middle on a tie.
            global::Model.SignalBand structureMode = topThirdVolume >= middleThirdVolume && topThirdVolume >= bottomThirdVolume
                ? global::Model.SignalBand.Top
                : bottomThirdVolume >= middleThirdVolume
                    ? global::Model.SignalBand.Bottom
                    : global::Model.SignalBand.Middle;
            // Scales the upper-minus-lower share gap by ModeInactiveThreshold and clamps it to
            // [-1, 1].
            double deltaImbalanceRatio = ClampSigned((upperShare - lowerShare) / ModeInactiveThreshold, -1.0, 1.0);
            // One score must lead by more than DomFlowTFloor for its own zone share to decide.
            // Otherwise the average of the half shares is passed to ToBias with 5 instead of 4.
            global::Model.SignalBias dominantSide = bullScore > bearScore + DomFlowTFloor ? ToBias(topShare, 4d) : bearScore > bullScore + DomFlowTFloor ? ToBias(bottomShare, 4d) : ToBias((upperShare + lowerShare) * 0.5, 5d);

            result.gir = true;
            result.a = profile.IsSynthetic;
            result.gis = structureMode;
            result.git = dominantSide;
            result.giu = bullScore;
            result.giv = bearScore;
            result.B = topShare;
            result.b = bottomShare;
            // The window around the nearest-close bin as a percent of total volume; c is its net
            // delta as a percent of its own volume.
            result.C = totalVolume > 0 ? (pocWindowVolume / totalVolume) * 100.0 : 0.0;
            result.c = pocWindowVolume > 0 ? (pocWindowAbsDelta / pocWindowVolume) * 100.0 : 0.0;
            result.D = deltaImbalanceRatio;
            // The largest single-bin absolute delta as a fraction of the sum of all absolute
            // deltas, or 0 when there is none.
            result.d = totalAbsDelta > 0 ? maxAbsDelta / totalAbsDelta : 0.0;
            result.E = microImbalanceRatio;
            // Text made from resource strings, the structure band, the side and the ratios
            // formatted with bQ().
            result.giw = global::Resources.TextResources.UG() + structureMode.ToString() +
                         global::Resources.TextResources.Ug() + dominantSide.ToString() +
                         global::Resources.TextResources.UH() + bullScore.ToString((global::Resources.TextResources.bQ())) +
                         global::Resources.TextResources.Uh() + bearScore.ToString((global::Resources.TextResources.bQ())) +
                         global::Resources.TextResources.UI() + deltaImbalanceRatio.ToString((global::Resources.TextResources.bQ())) +
                         global::Resources.TextResources.Ui() + result.d.ToString(global::Resources.TextResources.bQ()) +
                         global::Resources.TextResources.UJ() + microImbalanceRatio.ToString(global::Resources.TextResources.bQ());
            return result;
        }
        #endregion

        /// <summary>
        /// Prefers the symbol's tick size, then the chart's, and returns 0 when neither is
        /// positive.
        /// </summary>
        private double GetTickSize()
        {
            if (Symbol != null && Symbol.TickSize > 0d) return Symbol.TickSize;
            if (CurrentChart != null && CurrentChart.TickSize > 0d) return CurrentChart.TickSize;
            return 0d;
        }

        /// <summary>
        /// Rebuilds each side's two pens (widths 1.4 and 2) and two fills only when missing or when
        /// the input color changed. The fills replace the color's alpha with 170 and 245.
        /// </summary>
        private void EnsureAbsorptionColors()
        {
            if (_absBuyPen == null || _absBuyColorCached != AbsorptionBuyColor)
            {
                _absBuyPen?.Dispose();
                _absBuyPenConfirm?.Dispose();
                _absBuyFill?.Dispose();
                _absBuyFillConfirm?.Dispose();
                _absBuyPen = new Pen(AbsorptionBuyColor, 1.4f);
                _absBuyPenConfirm = new Pen(AbsorptionBuyColor, 2f);
                _absBuyFill = new SolidBrush(System.Drawing.Color.FromArgb(170, AbsorptionBuyColor));
                _absBuyFillConfirm = new SolidBrush(System.Drawing.Color.FromArgb(245, AbsorptionBuyColor));
                _absBuyColorCached = AbsorptionBuyColor;
            }

            if (_absSellPen == null || _absSellColorCached != AbsorptionSellColor)
            {
                _absSellPen?.Dispose();
                _absSellPenConfirm?.Dispose();
                _absSellFill?.Dispose();
                _absSellFillConfirm?.Dispose();
                _absSellPen = new Pen(AbsorptionSellColor, 1.4f);
                _absSellPenConfirm = new Pen(AbsorptionSellColor, 2f);
                _absSellFill = new SolidBrush(System.Drawing.Color.FromArgb(170, AbsorptionSellColor));
                _absSellFillConfirm = new SolidBrush(System.Drawing.Color.FromArgb(245, AbsorptionSellColor));
                _absSellColorCached = AbsorptionSellColor;
            }
        }

        /// <summary>
        /// Compute Absorption marks inside the given time window. Recomputed lazily
        /// when the window or settings change.
        /// </summary>
        private AbsorptionMark[] DeriveAbsorptionMarksInWindow(DateTime from, DateTime to)
        {
            // The binary searches below need these events in ascending Time order.
            PowerTradeEvent[] events = SnapshotPowerTradeEventsSorted(Symbol?.Name);
            DateTime cutoff = OvMarkerDisplayCutoffUtc();
            // Moving from up to the display cutoff happens before the cache check, so the cache
            // key holds the clamped start.
            if (cutoff > from) from = cutoff;
            double minVolume = AbsorptionMinVolume;
            int maxRangeTicks = AbsorptionMaxRangeTicks;
            int sideFilter = AbsorptionSideFilter;
            int minPrints = AbsorptionMinPrints;
            // Folds the four settings into one int; with the same window and event count, an equal
            // key returns the previous array without reclustering.
            int settingsKey = minVolume.GetHashCode() ^ maxRangeTicks * 131 ^ sideFilter * 397 ^ minPrints * 7919;
            if (from.Ticks == _absFromTicks && to.Ticks == _absToTicks && events.Length == _absPtsLen && settingsKey == _absSettingsKey)
            {
                return _absMarksCache;
            }

            AbsorptionMark[] marks;
            double tick = 0d;
            // Tick size read guarded; a missing or non-positive tick gives an empty mark array,
            // which is still cached below.
            try { tick = Symbol?.TickSize ?? 0d; } catch { }
            if (events.Length == 0 || tick <= 0d)
            {
                marks = Array.Empty<AbsorptionMark>();
            }
            else
            {
                int lo = 0, hi = events.Length;
                // Lower bound: the first index whose Time is at or after from. Times 1, 2, 3, 4
                // with from 2 give 1.
                while (lo < hi) { int m = (lo + hi) >> 1; if (events[m].Time < from) lo = m + 1; else hi = m; }
                int firstInWindow = lo;
                lo = 0; hi = events.Length;
                // Upper bound: the first index whose Time is after to. With to 3 in the same list
                // this gives 3, so events 1..2 are inside the window.
                while (lo < hi) { int m = (lo + hi) >> 1; if (events[m].Time <= to) lo = m + 1; else hi = m; }
                int pastWindow = lo;
                // Widens the slice by up to five events on each side: firstInWindow 1 and
                // pastWindow 3 in ten events give indices 0 through 7.
                int startIndex = Math.Max(0, firstInWindow - 5);
                int endIndex = Math.Min(events.Length - 1, pastWindow - 1 + 5);
                List<global::App.Licensing.AbsorptionPoint> points = new List<global::App.Licensing.AbsorptionPoint>(Math.Max(0, endIndex - startIndex + 1));
                for (int i = startIndex; i <= endIndex; i++)
                {
                    PowerTradeEvent evt = events[i];
                    // Null entries are skipped, so points can be shorter than the slice.
                    if (evt == null) continue;
                    points.Add(new global::App.Licensing.AbsorptionPoint
                    {
                        A = evt.Time,
                        bmd = evt.Count,
                        bme = evt.Maximum,
                        a = evt.Total,
                        B = evt.Minimum,
                        b = evt.Scale
                    });
                }

                // The whole point list is passed; with no points the last index argument is -1.
                List<global::App.Licensing.AbsorptionCluster> clusters = global::App.Licensing.ClusterBuilder.BuildClusters(points, 0, points.Count - 1, tick, minVolume, maxRangeTicks, sideFilter, minPrints);
                List<AbsorptionMark> markList = new List<AbsorptionMark>(clusters.Count);
                foreach (global::App.Licensing.AbsorptionCluster cluster in clusters)
                {
                    markList.Add(new AbsorptionMark
                    {
                        Timestamp = cluster.A,
                        Value = cluster.bmf,
                        Change2 = cluster.a,
                        IsValid2 = cluster.bmg,
                        Weight = cluster.B
                    });
                }
                marks = markList.ToArray();
            }

            // The cache is refreshed on every computed path, including empty results.
            _absFromTicks = from.Ticks;
            _absToTicks = to.Ticks;
            _absPtsLen = events.Length;
            _absSettingsKey = settingsKey;
            _absMarksCache = marks;
            return marks;
        }

        /// <summary>
        /// Time bounds of the loaded history: `first` = left edge of the oldest bar, `rightEdge` = one bar
        /// interval past the newest bar's left edge (one day when the interval cannot be derived).
        /// </summary>
        private void GetPtRenderTimeBounds(out DateTime first, out DateTime rightEdge)
        {
            // Defaults: widest possible bounds.
            first = DateTime.MinValue;
            // DateTime.MinValue and MaxValue also act as sentinels that AbsStackRebuildIfStale
            // treats as no usable bounds.
            rightEdge = DateTime.MaxValue;
            try
            {
                int n = HistoricalData != null ? HistoricalData.Count : 0;
                if (n <= 0) return;
                // With SeekOriginHistory.End, index 0 is the newest bar and n - 1 the oldest.
                HistoryItemBar oldestBar = HistoricalData[n - 1, SeekOriginHistory.End] as HistoryItemBar;
                HistoryItemBar newestBar = HistoricalData[0, SeekOriginHistory.End] as HistoryItemBar;
                if (oldestBar != null) first = oldestBar.TimeLeft;
                if (newestBar != null)
                {
                    long barIntervalTicks = 0L;
                    // The interval is the gap between the two newest bars' left edges, so it needs
                    // at least two bars.
                    if (n > 1)
                    {
                        HistoryItemBar secondBarItem = HistoricalData[1, SeekOriginHistory.End] as HistoryItemBar;
                        if (secondBarItem != null)
                            barIntervalTicks = newestBar.TimeLeft.Ticks - secondBarItem.TimeLeft.Ticks;
                    }
                    rightEdge = barIntervalTicks > 0L
                        ? newestBar.TimeLeft.AddTicks(barIntervalTicks)
                        : newestBar.TimeLeft.AddTicks(864000000000L);
                }
            }
            catch
            {
                // Any failure resets both bounds to the sentinels rather than leaving half-set
                // values.
                first = DateTime.MinValue;
                rightEdge = DateTime.MaxValue;
            }
        }

        /// <summary>Populates the cached price-lookup arrays from HistoricalData. `_ptLkCount = 0` on
        /// any failure so PtMarkerInBar falls OPEN (shows the marker) rather than silently suppressing it.</summary>
        internal void EnsurePtBarPriceLookup()
        {
            int n = 0;
            try { n = HistoricalData != null ? HistoricalData.Count : 0; }
            catch { }
            // No bars sets _ptLkCount to 0, which makes PtMarkerInBar accept every marker.
            if (n <= 0) { _ptLkCount = 0; return; }
            long newestTk = long.MinValue;
            HistoryItemBar newestBarPeek = null;
            try
            {
                newestBarPeek = HistoricalData[0, SeekOriginHistory.End] as HistoryItemBar;
                if (newestBarPeek != null) newestTk = newestBarPeek.TimeLeft.Ticks;
            }
            catch { }
            // Same bar count and same newest time mean only the newest bar's values can have
            // changed.
            if (n == _ptLkCount && newestTk == _ptLkNewestTk && levelTickTimes != null)
            {
                // Same bar count and same newest bar: refresh only the newest bar's values in place.
                if (newestBarPeek != null)
                {
                    // The newest bar sits at the last index because the arrays are oldest first.
                    int last = _ptLkCount - 1;
                    levelLowPrices[last] = newestBarPeek.Low;
                    levelHighPrices[last] = newestBarPeek.High;
                    if (levelCloses != null) levelCloses[last] = newestBarPeek.Close;
                    if (levelVolumes != null) levelVolumes[last] = newestBarPeek.Volume;
                }
            }
            else
            {
                try
                {
                    // New arrays are filled first and swapped in together afterwards, so an
                    // exception part way leaves the old arrays untouched while _ptLkCount becomes
                    // 0.
                    long[] tk = new long[n];
                    double[] lo = new double[n];
                    double[] hi = new double[n];
                    double[] cl = new double[n];
                    double[] vol = new double[n];
                    // HistoricalData[0 = newest] -> our array index n-1 (oldest first).
                    for (int i = 0; i < n; i++)
                    {
                        HistoryItemBar b = HistoricalData[n - 1 - i, SeekOriginHistory.End] as HistoryItemBar;
                        if (b != null)
                        {
                            tk[i] = b.TimeLeft.Ticks;
                            lo[i] = b.Low;
                            hi[i] = b.High;
                            cl[i] = b.Close;
                            vol[i] = (double)b.Volume;
                        }
                        else
                        {
                            // A missing bar repeats the previous time and gets a
                            // MinValue..MaxValue price span with a NaN close, so any price passes
                            // for that slot.
                            tk[i] = i > 0 ? tk[i - 1] : long.MinValue;
                            lo[i] = double.MinValue;
                            hi[i] = double.MaxValue;
                            cl[i] = double.NaN;
                            vol[i] = 0d;
                        }
                    }
                    long ivl = 0L;
                    // A failed interval leaves 0, which turns off the gap test in PtMarkerInBar.
                    try { ivl = ComputePtBarIntervalTicks(); } catch { }
                    levelTickTimes = tk; levelLowPrices = lo; levelHighPrices = hi;
                    levelCloses = cl; levelVolumes = vol;
                    _ptLkCount = n; _ptLkNewestTk = newestTk; _ptLkInterval = ivl;
                }
                catch { _ptLkCount = 0; }
            }
        }

        /// <summary>
        /// Whether a marker at time <paramref name="tks"/> and <paramref name="price"/> lies inside the
        /// [Low, High] range (widened by <paramref name="tol"/>) of the bar containing that time, using the
        /// lookup built in <see cref="EnsurePtBarPriceLookup"/>. Without lookup data the marker is accepted.
        /// </summary>
        internal bool PtMarkerInBar(long tks, double price, double tol) => PtMarkerInBar(tks, price, tol, out _);

        /// <summary>
        /// Same bar-containment test as <see cref="PtMarkerInBar(long,double,double)"/> but also returns the
        /// <c>TimeLeft</c> ticks of the containing bar (0 when the marker is rejected or no lookup data exists).
        /// A marker before the first bar, or falling in a gap between two bars, is rejected.
        /// </summary>
        internal bool PtMarkerInBar(long tks, double price, double tol, out long barTk)
        {
            barTk = 0L;
            // Covers both an empty history and a failed build.
            if (_ptLkCount <= 0 || levelTickTimes == null) return true; // no data -> never suppress
            long[] atk = levelTickTimes;
            int o = _ptLkCount;
            int lo = 0, hi = o;
            // Upper bound over bar start times, so i is the last bar starting at or before tks.
            // With bars at 0, 60 and 120 and an interval of 60, tks 75 gives i = 1 and is checked
            // against bar 1's range.
            while (lo < hi) { int m = (lo + hi) >> 1; if (atk[m] <= tks) lo = m + 1; else hi = m; }
            int i = lo - 1;
            if (i < 0) return false; // tks BEFORE any bar
            // The newest bar skips this test, so any time after it still matches the newest bar.
            if (_ptLkInterval > 0L && i < o - 1 && (tks >= atk[i] + _ptLkInterval)) return false; // inside two bars -> not matched to either
            // Both ends are inclusive and widened by tol on each side.
            bool inRange = price >= levelLowPrices[i] - tol && price <= levelHighPrices[i] + tol;
            if (inRange) barTk = atk[i];
            return inRange;
        }

        #region Absorption stack zones

        /// <summary>
        /// Rebuilds the absorption stack zones from the absorption marks of the loaded history window, at most
        /// once every 2 seconds, and looks up the break time of each zone.
        /// </summary>
        private void AbsStackRebuildIfStale()
        {
            DateTime now = DateTime.UtcNow;
            // The timestamp is set before any work, so early returns and failures also wait two
            // seconds before the next try.
            if ((now - _absStackBuiltUtc).TotalSeconds < 2.0) return;
            _absStackBuiltUtc = now;
            // Clearing first leaves no zones whenever a later check returns early.
            _absStackZones.Clear();
            double tick = 0d;
            try { tick = Symbol?.TickSize ?? 0d; } catch { }
            if (tick <= 0) return;
            GetPtRenderTimeBounds(out DateTime from, out DateTime to);
            // Either sentinel from GetPtRenderTimeBounds means there is no history window to scan.
            if (from == DateTime.MinValue || to == DateTime.MaxValue) return;
            AbsorptionMark[] absMarks = DeriveAbsorptionMarksInWindow(from, to);
            // At least two marks are needed before any stack is attempted.
            if (absMarks.Length < 2) return;

            // The cached marks are copied back into cluster objects because BuildSummaries takes
            // clusters.
            List<global::App.Licensing.AbsorptionCluster> clusters = new List<global::App.Licensing.AbsorptionCluster>(absMarks.Length);
            for (int i = 0; i < absMarks.Length; i++)
            {
                clusters.Add(new global::App.Licensing.AbsorptionCluster
                {
                    A = absMarks[i].Timestamp,
                    bmf = absMarks[i].Value,
                    a = absMarks[i].Change2,
                    bmg = absMarks[i].IsValid2,
                    B = absMarks[i].Weight
                });
            }
            foreach (global::App.Licensing.AbsorptionStack stack in global::App.Licensing.ClusterBuilder.BuildSummaries(clusters, tick, AbsorptionStackMinCount))
            {
                AbsorptionStackZone z = new AbsorptionStackZone
                {
                    A = stack.A,
                    dqb = stack.bmi,
                    a = stack.a,
                    B = stack.B,
                    dqc = stack.bmj,
                    dqd = stack.bmk,
                    dqe = stack.bml,
                    dqf = 0L
                };
                // The break time is looked up once per rebuild and stored in dqf; 0 means
                // unbroken.
                z.dqf = AbsStackFindBreak(z, tick);
                _absStackZones.Add(z);
            }
        }

        /// <summary>
        /// Returns the break time of a stack zone determined by the cluster builder from the cached bar lows and
        /// highs, or 0 when the zone has not been broken.
        /// </summary>
        private long AbsStackFindBreak(AbsorptionStackZone z, double tick)
        {
            // Refreshes the bar arrays first, since FindExitTime reads them directly.
            EnsurePtBarPriceLookup();
            // With fewer than two bars the zone is reported as unbroken.
            if (_ptLkCount <= 1 || levelTickTimes == null) return 0L;
            global::App.Licensing.AbsorptionStack stackIn;
            stackIn = default(global::App.Licensing.AbsorptionStack);
                    // Only these four fields are copied into the stack passed to FindExitTime; the
                    // rest stay default.
                    stackIn.A = z.A;
                    stackIn.bmi = z.dqb;
                    stackIn.a = z.a;
                    stackIn.bml = z.dqe;
            global::App.Licensing.AbsorptionStack zoneView = stackIn;
            return global::App.Licensing.ClusterBuilder.FindExitTime(zoneView, levelTickTimes, levelLowPrices, levelHighPrices, _ptLkCount, tick);
        }

        /// <summary>
        /// Draws every absorption stack zone as two horizontal lines in its side's color (faded and dotted once
        /// broken, ending one bar after the break), hatches the part of an unbroken zone lying beyond the newest
        /// bar, and labels tall enough zones with their side and count.
        /// </summary>
        private void DrawAbsorptionStackZones(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, Rectangle clip)
        {
            // The module gate is checked before the rebuild, so a disabled module does no
            // clustering work.
            if (!IsModuleActive(AbsorptionStackZoneEnabled, global::Trading.ComponentRegistry.ComponentRule.Level0)) return;
            AbsStackRebuildIfStale();
            if (_absStackZones.Count == 0) return;
            TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter conv = chartWindow.CoordinatesConverter;
            double tick = 0d;
            try { tick = Symbol?.TickSize ?? 0d; } catch { }
            if (conv == null || tick <= 0) return;
            // Defaults to the clip's right edge and becomes the X of the newest bar's right edge
            // when that bar can be read.
            float chartRight = clip.Right;
            try
            {
                HistoryItemBar newestBar = HistoricalData != null ? HistoricalData[0, SeekOriginHistory.End] as HistoryItemBar : null;
                if (newestBar != null) chartRight = (float)conv.GetChartX(newestBar.TimeRight);
            }
            catch { }
            // One bar interval added to the break time makes a broken zone end one bar after its
            // break.
            long ivl = ComputePtBarIntervalTicks();
            foreach (AbsorptionStackZone z in _absStackZones)
            {
                AbsorptionStackZone zone = z;
                bool broken = zone.dqf != 0L;
                float x0, x1;
                try
                {
                    // dqd holds UTC ticks of the zone's start.
                    x0 = (float)conv.GetChartX(new DateTime(zone.dqd, DateTimeKind.Utc));
                    // An unbroken zone runs to the right edge of the clip.
                    x1 = broken ? (float)conv.GetChartX(new DateTime(zone.dqf + ivl, DateTimeKind.Utc)) : clip.Right;
                }
                catch { continue; }
                if (float.IsNaN(x0) || float.IsInfinity(x0)) continue;
                x0 = Math.Max(x0, clip.Left);
                x1 = Math.Min(x1, clip.Right);
                // Zones narrower than 4 pixels after clipping are skipped.
                if (x1 - x0 < 4f) continue;

                float yTop, yBottom;
                try
                {
                    // The band is drawn half a tick beyond a on one side and beyond dqb on the
                    // other.
                    yTop = (float)conv.GetChartY(zone.a + tick * 0.5);
                    yBottom = (float)conv.GetChartY(zone.dqb - tick * 0.5);
                }
                catch { continue; }
                // Whichever way GetChartY maps prices, the swap makes yTop the smaller pixel
                // value.
                if (yBottom < yTop)
                {
                    float swap = yTop;
                    yTop = yBottom;
                    yBottom = swap;
                }
                // Zones wholly above or below the clip are skipped, and the rest are clipped
                // before the 2-pixel height check.
                if (yBottom < clip.Top || yTop > clip.Bottom) continue;
                yTop = Math.Max(yTop, clip.Top);
                yBottom = Math.Min(yBottom, clip.Bottom);
                if (yBottom - yTop < 2f) continue;

                System.Drawing.Color stackCol = zone.A ? AbsorptionBuyColor : AbsorptionSellColor;
                // A broken zone is drawn at alpha 70 with a dotted pen; an unbroken one at alpha
                // 150 with a solid pen.
                int alpha = broken ? 70 : 150;
                Pen linePen = FpPen(System.Drawing.Color.FromArgb(alpha, stackCol), 1f, broken ? DashStyle.Dot : DashStyle.Solid);
                g.DrawLine(linePen, x0, yTop, x1, yTop);
                g.DrawLine(linePen, x0, yBottom, x1, yBottom);

                // Only the part of an unbroken zone right of the newest bar is hatched, and only
                // when it is wider than 2 pixels.
                if (!broken && chartRight < x1 - 2f)
                {
                    float fillX = Math.Max(x0, chartRight);
                    using (HatchBrush hatch = new HatchBrush(HatchStyle.BackwardDiagonal, System.Drawing.Color.FromArgb(56, stackCol), System.Drawing.Color.FromArgb(14, stackCol)))
                    {
                        g.FillRectangle(hatch, fillX, yTop, x1 - fillX, yBottom - yTop);
                    }
                }

                // Labels are drawn only for zones at least 9 pixels tall.
                if (yBottom - yTop >= 9f)
                {
                    // Side text chosen by zone.A, a separator, then zone.dqc.
                    string label = (zone.A ? global::Resources.TextResources.UK() : global::Resources.TextResources.Uj()) + global::Resources.TextResources.Uk() + zone.dqc.ToString();
                    Font labelFont = OvFont(false, 7.5f, true, false);
                    SizeF labelSize = g.MeasureString(label, labelFont);
                    // The label stays at least 2 pixels inside the clip's left edge even when the
                    // zone starts off screen.
                    float labelX = Math.Max(x0 + 2f, clip.Left + 2f);
                    float labelY = yTop + 1f;
                    // The backing rectangle is more opaque for unbroken zones (200 against 120),
                    // as is the text (235 against 140).
                    using (SolidBrush background = new SolidBrush(System.Drawing.Color.FromArgb(broken ? 120 : 200, RP_VK_SHIFT, 24, 34)))
                    {
                        g.FillRectangle(background, labelX - 1f, labelY, labelSize.Width + 2f, labelSize.Height);
                    }
                    using (SolidBrush text = new SolidBrush(System.Drawing.Color.FromArgb(broken ? 140 : 235, stackCol)))
                    {
                        g.DrawString(label, labelFont, text, labelX, labelY);
                    }
                }
            }
        }

        #endregion
    }
}
