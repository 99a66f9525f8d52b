/*
 * Turns one bar's traded volume into a price-binned profile, then splits that profile into bottom,
 * middle and top bands plus a total. BuildBandMetrics tries the platform's per-bar volume analysis
 * first; if it is off, out of range or empty, it builds a synthetic profile from open, high, low,
 * close and volume. The profile then goes through BuildAdaptiveBandMetricsFromPriceBinProfile,
 * which blends legacy band metrics, an extended band feature set and fixed structural anchors to
 * place the two band boundaries. The static helpers score session snapshots: regime tag choice and
 * compatibility, composite source choice, LVN classification and a text summary.
 */
using System.Linq;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// When false, TryGetPrimaryVolumeAnalysisData returns false at once, so
        /// BuildPrimaryPriceBinProfile always falls back to the synthetic profile.
        /// </summary>
        [InputParameter("Use volume analysis when available", 39)]
        public bool UseVolumeAnalysisIfAvailable;

        /// <summary>
        /// Averages five numeric session fields and takes the most frequent non-blank tag in each
        /// of four tag fields; ties go to the tag that sorts first (A, B, B, A, C gives A).
        /// Resource tags stand in when no session carries a tag.
        /// </summary>
        private static string BuildCompositeContextualSummary(System.Collections.Generic.List<global::Model.SessionSnapshot> sessions)
        {
            // Enumerable.Average throws on an empty sequence, so this guard must come before the
            // averages.
            if (sessions == null || sessions.Count <= 0)
                return string.Empty;

            // Each average passes through Clamp01 after averaging, so the clamp applies to the
            // mean and not to each session's value.
            double winningTension = Clamp01(sessions.Average(s => s.Tension));
            double winningAgreement = Clamp01(sessions.Average(s => s.Agreement));
            double winningSyntheticShare = Clamp01(sessions.Average(s => s.SyntheticShare));
            double winningRegimeCoherence = Clamp01(sessions.Average(s => s.RegimeCoherence));
            double winningGenotypeIdStability = Clamp01(sessions.Average(s => s.GenotypeIdStability));
            // Sessions whose tag is null or whitespace are dropped before grouping, so they never
            // count toward the winning tag.
            string winningRegimeTag = sessions.Where(s => !string.IsNullOrWhiteSpace(s.RegimeTag))
                .GroupBy(s => s.RegimeTag)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .FirstOrDefault() ?? Resources.TextResources.SummaryRegimeFallbackTag();
            string winningShapeTag = sessions.Where(s => !string.IsNullOrWhiteSpace(s.ShapeTag))
                .GroupBy(s => s.ShapeTag)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .FirstOrDefault() ?? Resources.TextResources.DefaultTag();
            string dominantSourceTag = sessions.Where(s => !string.IsNullOrWhiteSpace(s.SourceTag))
                .GroupBy(s => s.SourceTag)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .FirstOrDefault() ?? Resources.TextResources.DefaultTag();
            string dominantLvnClassTag = sessions.Where(s => !string.IsNullOrWhiteSpace(s.LvnClassTag))
                .GroupBy(s => s.LvnClassTag)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .FirstOrDefault() ?? Resources.TextResources.NeutralTag();
            // Each numeric value follows its label and uses DecimalFormat; TagSeparator comes
            // before the regime tag and again before the source tag.
            return Resources.TextResources.TensionLabel()
                + winningTension.ToString(Resources.TextResources.DecimalFormat())
                + Resources.TextResources.AgreementLabel()
                + winningAgreement.ToString(Resources.TextResources.DecimalFormat())
                + Resources.TextResources.SyntheticShareLabel()
                + winningSyntheticShare.ToString(Resources.TextResources.DecimalFormat())
                + Resources.TextResources.CoherenceLabel()
                + winningRegimeCoherence.ToString(Resources.TextResources.DecimalFormat())
                + Resources.TextResources.GenotypeStabilityLabel()
                + winningGenotypeIdStability.ToString(Resources.TextResources.DecimalFormat())
                + Resources.TextResources.TagSeparator()
                + winningRegimeTag
                + Resources.TextResources.ShapeLabel()
                + winningShapeTag
                + Resources.TextResources.TagSeparator()
                + dominantSourceTag
                + Resources.TextResources.LvnClassLabel()
                + dominantLvnClassTag;
        }

        /// <summary>
        /// pocketScore blends the LVN score (0.72) with a peak count scaled so four peaks saturate
        /// (0.28). corridorScore adds spacing regularity. Example: lvnScore 0.5 and 2 peaks give
        /// pocket 0.36 + 0.14 = 0.50; prices 100, 101, 102, 104 give spacings 1, 1, 2, median 1 and
        /// mean 1.333, so stability is 1 − 0.333/2 = 0.833; corridor = 0.29 + 0.11 + 0.167 = 0.567.
        /// That is below 0.62, and pocket is at least 0.42, so the class is Pocket.
        /// </summary>
        private static void ResolveStructuralLvnClassification(double lvnScore, System.Collections.Generic.List<double> prices, System.Collections.Generic.List<double> volumes, out string classTag, out double pocketScore, out double corridorScore)
        {
            pocketScore = Clamp01((0.72 * lvnScore) + (0.28 * Clamp01(CountLocalPeaks(volumes, IcebergIntervalCvThreshold) / 4.0)));
            double spacingStability = 0.0;
            // With fewer than four prices, spacing stability stays 0 and the corridor score relies
            // on lvnScore and pocketScore alone.
            if (prices != null && prices.Count >= 4)
            {
                var spacings = new System.Collections.Generic.List<double>();
                for (int i = 1; i < prices.Count; i++)
                    spacings.Add(System.Math.Abs(prices[i] - prices[i - 1]));

                // The median uses only positive spacings, but the mean below includes zero
                // spacings, so repeated prices pull the mean away from the median and lower
                // stability.
                var positiveSpacings = spacings.Where(v => v > 0.0).ToList();
                double medianSpacing = positiveSpacings.Count > 0 ? ResolveMedian(positiveSpacings) : 0.0;
                // If every spacing is zero, the median is 0 and stability stays 0, which avoids a
                // division by zero.
                if (medianSpacing > 0.0)
                    spacingStability = Clamp01(1.0 - Clamp01(System.Math.Abs(spacings.Average() - medianSpacing) / System.Math.Max(AbQuoteEqualityEpsilon, medianSpacing * 2.0)));
            }

            corridorScore = Clamp01((0.58 * lvnScore) + (0.22 * pocketScore) + (0.20 * spacingStability));
            // The corridor test runs first, so a level that qualifies as both corridor and pocket
            // is tagged Corridor.
            if (corridorScore >= 0.62)
                classTag = Resources.TextResources.CorridorClassTag();
            else if (pocketScore >= 0.42)
                classTag = Resources.TextResources.PocketClassTag();
            else
                classTag = Resources.TextResources.PlainClassTag();
        }

        /// <summary>
        /// The first matching rule wins, in this order: overnight distortion ≥ 0.68, event
        /// distortion ≥ 0.7, migration ≥ 0.62, trend tags (split by trendiness 0.55), alternate
        /// tags, then centerShare ≥ 0.58; anything else gets DefaultTag. Reordering the checks
        /// changes which tag a session with several high scores receives.
        /// </summary>
        private static string ResolveRegimeChainTag(string shapeTag, string narrativeTag, double migrationScore, double eventDistortion, double overnightDistortion, double trendiness, double centerShare)
        {
            if (overnightDistortion >= 0.68)
                return Resources.TextResources.OvernightRegimeTag();
            if (eventDistortion >= 0.7)
                return Resources.TextResources.EventRegimeTag();
            if (migrationScore >= 0.62)
                return Resources.TextResources.MigrationRegimeTag();
            if (string.Equals(shapeTag, Resources.TextResources.TrendShapeTag(), System.StringComparison.Ordinal) || string.Equals(narrativeTag, Resources.TextResources.TrendNarrativeTag(), System.StringComparison.Ordinal))
                return trendiness >= 0.55 ? Resources.TextResources.TrendingRegimeTag() : Resources.TextResources.WeakTrendRegimeTag();
            if (string.Equals(shapeTag, Resources.TextResources.AlternateShapeTag(), System.StringComparison.Ordinal) || string.Equals(narrativeTag, Resources.TextResources.AlternateRegimeTag(), System.StringComparison.Ordinal))
                return Resources.TextResources.AlternateRegimeTag();
            if (centerShare >= 0.58)
                return Resources.TextResources.CenteredRegimeTag();
            return Resources.TextResources.DefaultTag();
        }

        /// <summary>
        /// Weights are 0.42 for the older neighbour, 0.38 for the newer one and 0.20 for
        /// participation; a missing neighbour counts as 0.55. Example: no older neighbour, a newer
        /// one with the same tag and participation 0.5 give 0.231 + 0.38 + 0.1 = 0.711.
        /// </summary>
        private static double ComputeRegimeGraphScore(global::Model.SessionSnapshot olderReference, global::Model.SessionSnapshot session, global::Model.SessionSnapshot newerReference, string regimeChainTag)
        {
            double olderCompatibility = olderReference == null ? 0.55 : ComputeRegimeTagCompatibility(olderReference.RegimeTag, regimeChainTag);
            double newerCompatibility = newerReference == null ? 0.55 : ComputeRegimeTagCompatibility(regimeChainTag, newerReference.RegimeTag);
            double participationSource = session == null ? 0.0 : Clamp01(session.Participation);
            return Clamp01((0.42 * olderCompatibility) + (0.38 * newerCompatibility) + (0.20 * participationSource));
        }

        /// <summary>
        /// The table is symmetric, so argument order does not matter. Blank tags are treated as
        /// DefaultTag, equal tags score 1.0, the listed related pairs score 0.82, 0.72 or 0.76, any
        /// pairing with Overnight scores 0.28, and everything else scores 0.46. The equality check
        /// comes first, so Overnight against Overnight still scores 1.0.
        /// </summary>
        private static double ComputeRegimeTagCompatibility(string leftTag, string rightTag)
        {
            leftTag = string.IsNullOrWhiteSpace(leftTag) ? Resources.TextResources.DefaultTag() : leftTag;
            rightTag = string.IsNullOrWhiteSpace(rightTag) ? Resources.TextResources.DefaultTag() : rightTag;
            if (string.Equals(leftTag, rightTag, System.StringComparison.Ordinal))
                return 1.0;
            if ((leftTag == Resources.TextResources.TrendingRegimeTag() && rightTag == Resources.TextResources.WeakTrendRegimeTag()) || (leftTag == Resources.TextResources.WeakTrendRegimeTag() && rightTag == Resources.TextResources.TrendingRegimeTag()))
                return 0.82;
            if ((leftTag == Resources.TextResources.CenteredRegimeTag() && rightTag == Resources.TextResources.AlternateRegimeTag()) || (leftTag == Resources.TextResources.AlternateRegimeTag() && rightTag == Resources.TextResources.CenteredRegimeTag()))
                return 0.72;
            if ((leftTag == Resources.TextResources.MigrationRegimeTag() && rightTag == Resources.TextResources.TrendingRegimeTag()) || (leftTag == Resources.TextResources.TrendingRegimeTag() && rightTag == Resources.TextResources.MigrationRegimeTag()))
                return 0.76;
            if (leftTag == Resources.TextResources.OvernightRegimeTag() || rightTag == Resources.TextResources.OvernightRegimeTag())
                return 0.28;
            return 0.46;
        }

        private static double ComputeSessionRegimeChainCompatibility(global::Model.SessionSnapshot anchor, global::Model.SessionSnapshot session)
        {
            // A missing snapshot gives a neutral 0.5 instead of reading a tag.
            if (anchor == null || session == null)
                return 0.5;
            return ComputeRegimeTagCompatibility(anchor.RegimeTag, session.RegimeTag);
        }

        /// <summary>
        /// Defaults to the neutral tag at weight 0.5, which is also the result when selection is
        /// disabled. rt is dereferenced unchecked, so callers must pass one. Example: overnight
        /// distortion 0.8 at or above the threshold, migration 0.3 and bonus 0.1 give Overnight
        /// with weight 0.6 + 0.1 + 0.16 = 0.86.
        /// </summary>
        private static void ResolvePreferredCompositeSource(global::Model.SessionSnapshot session, double overnightDistortion, double migrationScore, global::App.Planning.PlanState rt, out string sourceTag, out double sourceWeight)
        {
            sourceTag = Resources.TextResources.NeutralTag();
            sourceWeight = 0.5;
            if (!rt.UseCompositeSourceSelection)
                return;
            // The overnight source needs migration below 0.58. A session with high overnight
            // distortion and migration between 0.58 and 0.62 matches neither branch and reaches
            // the neutral checks.
            if (overnightDistortion >= rt.OvernightDistortionThreshold && migrationScore < 0.58)
            {
                sourceTag = Resources.TextResources.OvernightSourceTag();
                sourceWeight = Clamp01(0.6 + rt.OvernightSourceWeightBonus + (0.2 * overnightDistortion));
                return;
            }
            if (migrationScore >= 0.62)
            {
                sourceTag = Resources.TextResources.MigrationSourceTag();
                sourceWeight = Clamp01(0.56 + (0.2 * migrationScore));
                return;
            }
            // Without full coverage and a value area, the neutral tag keeps the default weight
            // 0.5. With both, the weight rises as overnight distortion falls, from 0.55 up to
            // 0.67.
            if (session != null && session.HasFullCoverage && session.HasValueArea)
            {
                sourceTag = Resources.TextResources.NeutralTag();
                sourceWeight = Clamp01(0.55 + (0.12 * (1.0 - overnightDistortion)));
            }
        }

        /// <summary>
        /// Null snapshots and blank tags count as neutral. Equal sources score 1.0, Migration
        /// paired with Neutral or Overnight scores 0.76, and the only remaining pairing, Overnight
        /// with Neutral, scores 0.34.
        /// </summary>
        private static double ComputeSessionSourceCompatibility(global::Model.SessionSnapshot anchor, global::Model.SessionSnapshot session)
        {
            string leftSource = anchor == null || string.IsNullOrWhiteSpace(anchor.SourceTag) ? Resources.TextResources.NeutralTag() : anchor.SourceTag;
            string rightSource = session == null || string.IsNullOrWhiteSpace(session.SourceTag) ? Resources.TextResources.NeutralTag() : session.SourceTag;
            if (string.Equals(leftSource, rightSource, System.StringComparison.Ordinal))
                return 1.0;
            if ((leftSource == Resources.TextResources.MigrationSourceTag() && rightSource == Resources.TextResources.NeutralTag()) ||
                (leftSource == Resources.TextResources.NeutralTag() && rightSource == Resources.TextResources.MigrationSourceTag()) ||
                (leftSource == Resources.TextResources.MigrationSourceTag() && rightSource == Resources.TextResources.OvernightSourceTag()) ||
                (leftSource == Resources.TextResources.OvernightSourceTag() && rightSource == Resources.TextResources.MigrationSourceTag()))
                return 0.76;
            return 0.34;
        }

        /// <summary>
        /// The bias grows with the score that matches the session's class. Example: a Corridor
        /// session with CorridorScore 0.8 gets 0.45 + 0.44 = 0.89; unclassified sessions stay
        /// between 0.1 and 0.5 from LvnScore.
        /// </summary>
        private static double ResolveLvnSelectionClassBias(global::Model.SessionSnapshot session, global::App.Planning.PlanState rt)
        {
            if (session == null || !rt.UseLvnClassBias)
                return 0.0;
            if (string.Equals(session.LvnClassTag, Resources.TextResources.CorridorClassTag(), System.StringComparison.Ordinal))
                return Clamp01(0.45 + (0.55 * session.CorridorScore));
            if (string.Equals(session.LvnClassTag, Resources.TextResources.PocketClassTag(), System.StringComparison.Ordinal))
                return Clamp01(0.35 + (0.65 * session.PocketScore));
            return Clamp01(0.1 + (0.4 * session.LvnScore));
        }

        /// <summary>
        /// All four buckets start at default and stay default when no profile bins are produced.
        /// isSyntheticProfile is already set by then, so callers still learn which source was
        /// attempted. The extended feature set is computed here but not returned.
        /// </summary>
        private void BuildBandMetrics(global::App.Planning.PlanState rt, int offset, double low, double high, double open, double close, double volume, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total, out bool isSyntheticProfile)
        {
            top = default;
            middle = default;
            bottom = default;
            total = default;
            global::Model.ExecutionBatch priceBinProfile = BuildPrimaryPriceBinProfile(rt, offset, low, high, open, close, volume, out isSyntheticProfile);
            if (priceBinProfile == null || priceBinProfile.Bins.Count <= 0)
                return;
            global::App.Planning.BandFeatureSet extendedBands;
            BuildBandMetricsFromPriceBinProfile(priceBinProfile, low, high, close, out top, out middle, out bottom, out total, out extendedBands);
        }

        private global::Model.ExecutionBatch BuildPrimaryPriceBinProfile(global::App.Planning.PlanState rt, int offset, double low, double high, double open, double close, double volume, out bool isSyntheticProfile)
        {
            TradingPlatform.BusinessLayer.VolumeAnalysisData volumeAnalysisData;
            global::Model.ExecutionBatch priceBinProfile;
            // The && short-circuits, so the profile is built only when volume analysis exists. If
            // either step fails, the synthetic profile is used instead.
            if (TryGetPrimaryVolumeAnalysisData(offset, out volumeAnalysisData) &&
                TryBuildPriceBinProfileFromVolumeAnalysisData(volumeAnalysisData, low, high, rt, out priceBinProfile))
            {
                isSyntheticProfile = false;
                return priceBinProfile;
            }

            isSyntheticProfile = true;
            return BuildSyntheticPriceBinProfile(rt, low, high, open, close, volume);
        }

        // Volume analysis of the bar at offset (0 = newest); null until the platform has calculated it.
        private TradingPlatform.BusinessLayer.VolumeAnalysisData GetVolumeAnalysisData(int offset)
            => (HistoricalData?[offset, TradingPlatform.BusinessLayer.SeekOriginHistory.End] as TradingPlatform.BusinessLayer.HistoryItemBar)?.VolumeAnalysisData;

        /// <summary>
        /// Returns false without touching history when the option is off or the offset falls
        /// outside the indicator's Count. Otherwise it succeeds only when at least one price level
        /// exists.
        /// </summary>
        private bool TryGetPrimaryVolumeAnalysisData(int offset, out TradingPlatform.BusinessLayer.VolumeAnalysisData volumeAnalysis)
        {
            volumeAnalysis = null;
            if (!UseVolumeAnalysisIfAvailable || offset < 0 || offset >= Count)
                return false;

            // Any exception while reading history is treated the same as missing data, so the
            // caller falls back to the synthetic profile.
            try
            {
                volumeAnalysis = GetVolumeAnalysisData(offset);
            }
            catch
            {
                volumeAnalysis = null;
            }

            return volumeAnalysis != null && volumeAnalysis.PriceLevels != null && volumeAnalysis.PriceLevels.Count > 0;
        }

        /// <summary>
        /// Unlike BuildBandMetrics, this takes data the caller already holds, has no synthetic
        /// fallback, and reports success only when the resulting total has volume or bins.
        /// </summary>
        private bool TryBuildBandMetricsFromVolumeAnalysisData(TradingPlatform.BusinessLayer.VolumeAnalysisData volumeAnalysis, double low, double high, double close, global::App.Planning.PlanState rt, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total)
        {
            top = default;
            middle = default;
            bottom = default;
            total = default;

            if (volumeAnalysis == null || volumeAnalysis.PriceLevels == null || volumeAnalysis.PriceLevels.Count <= 0)
                return false;

            global::Model.ExecutionBatch priceBinProfile;
            if (!TryBuildPriceBinProfileFromVolumeAnalysisData(volumeAnalysis, low, high, rt, out priceBinProfile) || priceBinProfile == null)
                return false;

            global::App.Planning.BandFeatureSet extendedBands;
            BuildBandMetricsFromPriceBinProfile(priceBinProfile, low, high, close, out top, out middle, out bottom, out total, out extendedBands);
            return total.Volume > 0.0 || total.BinCount > 0;
        }

        /// <summary>
        /// Always uses the synthetic profile, even when volume analysis data exists for the bar.
        /// </summary>
        private void BuildSyntheticBandMetrics(global::App.Planning.PlanState rt, double low, double high, double open, double close, double volume, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total)
        {
            global::Model.ExecutionBatch priceBinProfile = BuildSyntheticPriceBinProfile(rt, low, high, open, close, volume);
            global::App.Planning.BandFeatureSet extendedBands;
            BuildBandMetricsFromPriceBinProfile(priceBinProfile, low, high, close, out top, out middle, out bottom, out total, out extendedBands);
        }

        /// <summary>
        /// Bins are anchored at whole multiples of binSize from zero, not at the bar's low, so
        /// equal prices map to the same bin on every bar. Example: tick 0.25 and PriceBinTicks 4
        /// give binSize 1.0; price 101.75 lands in bin 101 with From 101, To 102 and Center 101.5.
        /// </summary>
        private bool TryBuildPriceBinProfileFromVolumeAnalysisData(TradingPlatform.BusinessLayer.VolumeAnalysisData volumeAnalysis, double low, double high, global::App.Planning.PlanState rt, out global::Model.ExecutionBatch profile)
        {
            profile = null;
            if (volumeAnalysis == null || volumeAnalysis.PriceLevels == null || volumeAnalysis.PriceLevels.Count <= 0)
                return false;

            // low and high matter here only when no tick size is available and the bin size must
            // be inferred from the range.
            double binSize = ResolvePriceBinSize(low, high, rt.PriceBinTicks);
            if (binSize <= 0.0)
                return false;

            // SortedDictionary keeps bins ordered by index, so profile.Bins comes out in ascending
            // price order whatever order PriceLevels is enumerated in.
            var groupedBins = new System.Collections.Generic.SortedDictionary<int, global::Model.PriceBin>();
            double totalVolume = 0.0;
            double totalDelta = 0.0;
            double dominantVolume = -1.0;
            double dominantPrice = 0.0;

            foreach (System.Collections.Generic.KeyValuePair<double, TradingPlatform.BusinessLayer.VolumeAnalysisItem> level in volumeAnalysis.PriceLevels)
            {
                double rawPrice = Safe(level.Key);
                TradingPlatform.BusinessLayer.VolumeAnalysisItem item = level.Value;
                if (item == null)
                    continue;

                int binIndex = ResolvePriceBinIndex(rawPrice, binSize);
                global::Model.PriceBin bin;
                // A new bin gets its edges on first use and enters the dictionary only through the
                // write-back after its totals are added.
                if (!groupedBins.TryGetValue(binIndex, out bin))
                {
                    double rawFrom = NormalizePriceKey(binIndex * binSize);
                    double rawTo = NormalizePriceKey(rawFrom + binSize);
                    bin = new global::Model.PriceBin
                    {
                        From = rawFrom,
                        To = rawTo,
                        Center = NormalizePriceKey((rawFrom + rawTo) * 0.5)
                    };
                }

                double volume = Safe(item.Volume);
                double buyVolume = Safe(item.BuyVolume);
                double sellVolume = Safe(item.SellVolume);
                double delta = Safe(item.Delta);

                bin.Volume += volume;
                bin.BuyVolume += buyVolume;
                bin.SellVolume += sellVolume;
                bin.Delta += delta;
                bin.LevelCount++;
                bin.SampleCount++;
                // MaxLevelVolume records the largest single raw level that fell into the bin, not
                // the bin total.
                if (volume >= bin.MaxLevelVolume)
                    bin.MaxLevelVolume = volume;

                // The bin is stored back after every update, so both new and existing bins keep
                // their accumulated totals.
                groupedBins[binIndex] = bin;

                totalVolume += volume;
                totalDelta += delta;
                // The comparison uses the bin's running total at each update. With non-negative
                // volumes, PocPrice ends on a bin holding the largest final total; on ties the bin
                // updated last wins.
                if (bin.Volume >= dominantVolume)
                {
                    dominantVolume = bin.Volume;
                    dominantPrice = bin.Center;
                }
            }

            // Levels whose item is null are skipped, so a data set made only of such levels yields
            // no bins and reports failure.
            if (groupedBins.Count <= 0)
                return false;

            profile = new global::Model.ExecutionBatch
            {
                // Max(1, …) keeps the recorded tick count in step with ResolvePriceBinSize, which
                // applies the same floor.
                BinTicks = System.Math.Max(1, rt.PriceBinTicks),
                IsSynthetic = false,
                TotalVolume = totalVolume,
                TotalDelta = totalDelta,
                PocPrice = dominantPrice
            };
            foreach (global::Model.PriceBin groupedBin in groupedBins.Values)
                profile.Bins.Add(groupedBin);
            profile.Description = Resources.TextResources.BinsLabel() + profile.Bins.Count.ToString() + Resources.TextResources.BinTicksLabel() + profile.BinTicks.ToString() + Resources.TextResources.VolumeLabel() + profile.TotalVolume.ToString(Resources.TextResources.VolumeFormat()) + Resources.TextResources.PocLabel() + profile.PocPrice.ToString(Resources.TextResources.DecimalFormat());
            return true;
        }

        /// <summary>
        /// Spreads the bar's volume over bins weighted toward the close and the body centre, and
        /// turns the body direction into a signed delta. The profile has at least 1 and at most 256
        /// bins.
        /// </summary>
        private global::Model.ExecutionBatch BuildSyntheticPriceBinProfile(global::App.Planning.PlanState rt, double low, double high, double open, double close, double volume)
        {
            global::Model.ExecutionBatch profile = new global::Model.ExecutionBatch
            {
                BinTicks = System.Math.Max(1, rt.PriceBinTicks),
                IsSynthetic = true
            };

            double binSize = ResolvePriceBinSize(low, high, profile.BinTicks);
            // Flooring low to a bin multiple aligns synthetic bins with the grid used for real
            // volume analysis. Example: low 100.3, high 102.1 and binSize 0.5 give anchoredLow
            // 100.0 and ceil(2.1/0.5) = 5 bins, from 100.0 to 102.5.
            double anchoredLow = NormalizePriceKey(System.Math.Floor(low / System.Math.Max(binSize, AbQuoteEqualityEpsilon)) * binSize);
            double coveredRange = System.Math.Max(high - anchoredLow, binSize);
            double safeRange = System.Math.Max(high - low, binSize);
            int binCount = System.Math.Max(1, (int)System.Math.Ceiling(coveredRange / System.Math.Max(binSize, AbQuoteEqualityEpsilon)));
            // The 256 cap bounds work when a wide bar meets a small bin size. Bins past the cap
            // are not created, so the top of such a bar is not covered.
            binCount = System.Math.Min(256, binCount);

            // closeNorm and bodyCenterNorm place the close and the body midpoint as 0–1 fractions
            // of the bar's range; proximity to them drives the weights below.
            double closeNorm = Clamp01((close - low) / System.Math.Max(safeRange, AbQuoteEqualityEpsilon));
            double bodyCenter = (open + close) * 0.5;
            double bodyCenterNorm = Clamp01((bodyCenter - low) / System.Math.Max(safeRange, AbQuoteEqualityEpsilon));
            double directionSign = close > open ? 1.0 : close < open ? -1.0 : 0.0;
            // bodyRatio is the body as a percent of the range. The imbalance share is 1.15 times
            // that, clamped to 2–100 percent. Example: range 2 and body 1 give 50%, then 57.5%, so
            // 57.5% of volume becomes signed imbalance.
            double bodyRatio = System.Math.Abs(close - open) / System.Math.Max(safeRange, AbQuoteEqualityEpsilon) * 100.0;
            double imbalanceShare = System.Math.Max(2.0, System.Math.Min(100.0, bodyRatio * 1.15));
            double imbalanceVolume = volume * imbalanceShare / 100.0;

            double[] weights = new double[binCount];
            double[] imbalanceWeights = new double[binCount];
            double weightSum = 0.0;
            double imbalanceWeightSum = 0.0;

            for (int i = 0; i < binCount; i++)
            {
                double rawFrom = NormalizePriceKey(anchoredLow + (i * binSize));
                double rawTo = NormalizePriceKey(rawFrom + binSize);
                double rawCenter = NormalizePriceKey((rawFrom + rawTo) * 0.5);
                double centerNorm = Clamp01((rawCenter - low) / System.Math.Max(safeRange, AbQuoteEqualityEpsilon));
                double closeProximity = 1.0 - System.Math.Abs(centerNorm - closeNorm);
                double bodyProximity = 1.0 - System.Math.Abs(centerNorm - bodyCenterNorm);

                // A bin centred on both the close and the body gets 0.55 + 0.8 + 0.35 = 1.7; the
                // far end gets about 0.55, so volume concentrates near the close.
                weights[i] = System.Math.Max(0.05, 0.55 + closeProximity * 0.8 + bodyProximity * 0.35);
                imbalanceWeights[i] = System.Math.Max(0.05, 0.25 + closeProximity * 0.75);
                weightSum += weights[i];
                imbalanceWeightSum += imbalanceWeights[i];
            }

            double dominantWeight = -1.0;
            // Bin edges are recomputed exactly as in the first loop, because the weights needed
            // their sums before any volume could be assigned.
            for (int i = 0; i < binCount; i++)
            {
                double rawFrom = NormalizePriceKey(anchoredLow + (i * binSize));
                double rawTo = NormalizePriceKey(rawFrom + binSize);
                double rawCenter = NormalizePriceKey((rawFrom + rawTo) * 0.5);
                // Each bin receives its share of the weight sum, so the bin volumes add back up to
                // the bar's volume.
                double binVolume = weightSum > 0.0 ? volume * (weights[i] / weightSum) : 0.0;
                double binImbalance = 0.0;
                // A bar that closes at its open has directionSign 0, so every bin gets zero delta
                // and an even buy/sell split.
                if (directionSign != 0.0 && imbalanceWeightSum > 0.0)
                {
                    binImbalance = directionSign * imbalanceVolume * (imbalanceWeights[i] / imbalanceWeightSum);
                    // Capping the imbalance at the bin's volume keeps both buy and sell volume
                    // between 0 and binVolume.
                    if (System.Math.Abs(binImbalance) > binVolume)
                        binImbalance = System.Math.Sign(binImbalance) * binVolume;
                }

                // buy = (volume + delta)/2 and sell is the remainder. Example: binVolume 10 and
                // delta 4 give buy 7, sell 3.
                double buyVolume = (binVolume + binImbalance) * 0.5;
                double sellVolume = binVolume - buyVolume;
                buyVolume = ClampNonNegative(System.Math.Min(binVolume, buyVolume));
                sellVolume = ClampNonNegative(System.Math.Min(binVolume, sellVolume));

                global::Model.PriceBin bin = new global::Model.PriceBin
                {
                    From = rawFrom,
                    To = rawTo,
                    Center = rawCenter,
                    Volume = binVolume,
                    BuyVolume = buyVolume,
                    SellVolume = sellVolume,
                    Delta = binImbalance,
                    LevelCount = 1,
                    MaxLevelVolume = binVolume,
                    SampleCount = 1
                };
                profile.Bins.Add(bin);
                profile.TotalVolume += binVolume;
                profile.TotalDelta += binImbalance;
                // The ≥ lets the later, higher-priced bin win ties, so the synthetic POC leans
                // upward when weights are equal.
                if (binVolume >= dominantWeight)
                {
                    dominantWeight = binVolume;
                    profile.PocPrice = rawCenter;
                }
            }

            profile.Description = Resources.TextResources.BinsLabel() + profile.Bins.Count.ToString() + Resources.TextResources.BinTicksLabel() + profile.BinTicks.ToString() + Resources.TextResources.SyntheticPocLabel() + profile.PocPrice.ToString(Resources.TextResources.DecimalFormat());
            return profile;
        }

        /// <summary>
        /// With a positive tick size, the bin is that many ticks wide, at least one. Otherwise a
        /// tick is inferred as one twelfth of the range. Example: range 6 and PriceBinTicks 2 give
        /// 0.5 × 2 = 1.0.
        /// </summary>
        private double ResolvePriceBinSize(double low, double high, int priceBinTicks)
        {
            double tickSize = GetTickSize();
            if (tickSize > 0.0)
                return System.Math.Max(tickSize * System.Math.Max(1, priceBinTicks), tickSize);

            double rangeAbQ = System.Math.Max(high - low, AbQuoteEqualityEpsilon);
            double inferredTick = System.Math.Max(rangeAbQ / 12.0, AbQuoteEqualityEpsilon);
            return inferredTick * System.Math.Max(1, priceBinTicks);
        }

        /// <summary>
        /// A non-positive bin size puts every price in bin 0.
        /// </summary>
        private static int ResolvePriceBinIndex(double price, double binSize)
        {
            if (binSize <= 0.0)
                return 0;

            // The epsilon added before flooring lets a price that sits just below a bin edge from
            // floating-point error still fall into the upper bin.
            double normalized = price / binSize;
            return (int)System.Math.Floor(normalized + AbQuoteEqualityEpsilon);
        }

        /// <summary>
        /// Used when no close is supplied: the POC serves as the anchor, or the range midpoint if
        /// the POC is not positive (low 100 and high 104 give 102).
        /// </summary>
        private static void BuildBandMetricsFromPriceBinProfile(global::Model.ExecutionBatch profile, double low, double high, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total)
        {
            double closeAnchor = profile != null && profile.PocPrice > 0.0
                ? profile.PocPrice
                : low + System.Math.Max(high - low, AbQuoteEqualityEpsilon) * 0.5;
            global::App.Planning.BandFeatureSet extendedBands;
            BuildAdaptiveBandMetricsFromPriceBinProfile(profile, low, high, closeAnchor, out top, out middle, out bottom, out total, out extendedBands);
        }

        private static void BuildBandMetricsFromPriceBinProfile(global::Model.ExecutionBatch profile, double low, double high, double close, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total, out global::App.Planning.BandFeatureSet extendedBands)
        {
            BuildAdaptiveBandMetricsFromPriceBinProfile(profile, low, high, close, out top, out middle, out bottom, out total, out extendedBands);
        }

        private static void BuildAdaptiveBandMetricsFromPriceBinProfile(global::Model.ExecutionBatch profile, double low, double high, double close, out global::App.Planning.VolumeBucket top, out global::App.Planning.VolumeBucket middle, out global::App.Planning.VolumeBucket bottom, out global::App.Planning.VolumeBucket total, out global::App.Planning.BandFeatureSet extendedBands)
        {
            top = default;
            middle = default;
            bottom = default;
            total = default;
            extendedBands = default;
            // A null or empty profile returns all-default buckets and feature set.
            if (!(profile != null && profile.Bins != null) || profile.Bins.Count <= 0)
                return;

            global::App.Planning.VolumeBucket legacyTop;
            global::App.Planning.VolumeBucket legacyMiddle;
            global::App.Planning.VolumeBucket legacyBottom;
            global::App.Planning.VolumeBucket legacyTotal;
            // The legacy metrics and the extended feature set are computed first because both feed
            // the boundary placement. The legacy buckets are also kept as replacements for empty
            // adaptive bands.
            BuildLegacyBandMetricsFromPriceBinProfile(profile, low, high, out legacyTop, out legacyMiddle, out legacyBottom, out legacyTotal);
            extendedBands = BuildExtendedBandFeatureSetFromPriceBinProfile(profile, low, high, close);

            double boundary1;
            double boundary2;
            double topFocus;
            double middleFocus;
            double bottomFocus;
            ResolveAdaptiveBandBoundaries(low, high, close, legacyTop, legacyMiddle, legacyBottom, extendedBands, out boundary1, out boundary2, out topFocus, out middleFocus, out bottomFocus);

            for (int i = 0; i < profile.Bins.Count; i++)
            {
                global::Model.PriceBin bin = profile.Bins[i];
                AddPriceBinToBandMetrics(ref total, bin);
                // A bin whose centre lies exactly on a boundary goes to the lower band. The total
                // receives every bin, whichever band it falls in.
                if (bin.Center <= boundary1)
                    AddPriceBinToBandMetrics(ref bottom, bin);
                else if (bin.Center <= boundary2)
                    AddPriceBinToBandMetrics(ref middle, bin);
                else
                    AddPriceBinToBandMetrics(ref top, bin);
            }

            // Adding each band's absolute delta keeps opposing band deltas from cancelling in the
            // normaliser passed to Finalize.
            double totalAbsDelta = System.Math.Abs(top.Delta) + System.Math.Abs(middle.Delta) + System.Math.Abs(bottom.Delta);
            // The total's focus is the POC when it is positive, otherwise the close.
            double totalFocus = profile.PocPrice > 0.0 ? profile.PocPrice : close;
            total.Finalize(total.Volume, totalAbsDelta, totalFocus);
            top.Finalize(total.Volume, totalAbsDelta, topFocus);
            middle.Finalize(total.Volume, totalAbsDelta, middleFocus);
            bottom.Finalize(total.Volume, totalAbsDelta, bottomFocus);
            // Stabilizing runs last, so a band the adaptive split left empty still reports legacy
            // values normalised with the same totals.
            StabilizeAdaptiveBandMetrics(ref top, ref middle, ref bottom, legacyTop, legacyMiddle, legacyBottom, total.Volume, totalAbsDelta, topFocus, middleFocus, bottomFocus);
        }

        /// <summary>
        /// Each band focus is a weighted mean of the legacy focus, the extended band focus, the
        /// value-band focus and a structural anchor. The anchors sit at 16% and 84% of the range
        /// for bottom and top, and at 50% plus the close clamped into 20–80% for the middle.
        /// </summary>
        private static void ResolveAdaptiveBandBoundaries(double low, double high, double close, global::App.Planning.VolumeBucket legacyTop, global::App.Planning.VolumeBucket legacyMiddle, global::App.Planning.VolumeBucket legacyBottom, global::App.Planning.BandFeatureSet extendedBands, out double boundary1, out double boundary2, out double topFocus, out double middleFocus, out double bottomFocus)
        {
            double safeRange = System.Math.Max(high - low, AbQuoteEqualityEpsilon);
            double structuralMid = low + safeRange * 0.5;
            double structuralTop = high - safeRange * 0.16;
            double structuralClose = Clamp(close, low + safeRange * 0.2, high - safeRange * 0.2);
            double structuralBottom = low + safeRange * 0.16;

            bottomFocus = ResolveWeightedFocusPrice(
                new[] { legacyBottom.FocusPrice, extendedBands.LowerBand.FocusPrice, extendedBands.ValueBand.FocusPrice, structuralBottom },
                new[] { 0.34, 0.34, 0.12, 0.20 },
                structuralBottom,
                low,
                high);
            middleFocus = ResolveWeightedFocusPrice(
                new[] { legacyMiddle.FocusPrice, extendedBands.MiddleBand.FocusPrice, extendedBands.ValueBand.FocusPrice, close, structuralMid },
                new[] { 0.20, 0.30, 0.22, 0.18, 0.10 },
                structuralClose,
                low,
                high);
            topFocus = ResolveWeightedFocusPrice(
                new[] { legacyTop.FocusPrice, extendedBands.UpperBand.FocusPrice, extendedBands.ValueBand.FocusPrice, structuralTop },
                new[] { 0.34, 0.34, 0.12, 0.20 },
                structuralTop,
                low,
                high);

            // The foci are pushed at least 12% of the range apart: bottom first, then top, then
            // middle against each. Each push is clamped, so on a cramped layout a later step can
            // narrow an earlier gap again.
            double minimumSeparation = safeRange * 0.12;
            if (bottomFocus > middleFocus - minimumSeparation)
                bottomFocus = Clamp(middleFocus - minimumSeparation, low + safeRange * DomFlowTFloor, high - safeRange * 0.28);
            if (topFocus < middleFocus + minimumSeparation)
                topFocus = Clamp(middleFocus + minimumSeparation, low + safeRange * 0.28, high - safeRange * DomFlowTFloor);
            if (middleFocus < bottomFocus + minimumSeparation)
                middleFocus = Clamp(bottomFocus + minimumSeparation, low + safeRange * 0.18, high - safeRange * 0.18);
            if (middleFocus > topFocus - minimumSeparation)
                middleFocus = Clamp(topFocus - minimumSeparation, low + safeRange * 0.18, high - safeRange * 0.18);

            // The boundaries are the midpoints between adjacent foci, clamped into fixed range
            // bands. Example: low 100, high 110 and foci 102, 105 and 108 give boundary1 103.5 and
            // boundary2 106.5.
            boundary1 = Clamp((bottomFocus + middleFocus) * 0.5, low + safeRange * 0.1, high - safeRange * 0.24);
            // The lower clamp keeps boundary2 above boundary1 by DomFlowTFloor times the range, so
            // the middle band always has some width.
            boundary2 = Clamp((middleFocus + topFocus) * 0.5, boundary1 + safeRange * DomFlowTFloor, high - safeRange * 0.1);
        }

        /// <summary>
        /// A weighted mean over only the usable entries, with the weights renormalised over those
        /// entries. Example: prices {101, 0, 103, 102} with weights {0.34, 0.34, 0.12, 0.20} drop
        /// the 0 and give 67.1/0.66 ≈ 101.67.
        /// </summary>
        private static double ResolveWeightedFocusPrice(double[] prices, double[] weights, double fallback, double low, double high)
        {
            if (prices == null || weights == null || prices.Length <= 0 || prices.Length != weights.Length)
                return Clamp(fallback, low, high);

            double weightedPrice = 0.0;
            double weightedSum = 0.0;
            for (int i = 0; i < prices.Length; i++)
            {
                double weight = System.Math.Max(0.0, weights[i]);
                double price = prices[i];
                // A zero or negative price is skipped, so a focus of 0 drops out instead of
                // dragging the mean toward zero.
                if (weight <= 0.0 || double.IsNaN(price) || double.IsInfinity(price) || price <= 0.0)
                    continue;

                weightedPrice += price * weight;
                weightedSum += weight;
            }

            // The fallback is used only when no entry is usable. Both it and the mean are clamped
            // into [low, high].
            if (weightedSum <= 0.0)
                return Clamp(fallback, low, high);

            return Clamp(weightedPrice / weightedSum, low, high);
        }

        /// <summary>
        /// A band with no bins or no volume takes its legacy counterpart, which is re-finalised
        /// with the adaptive focus and the adaptive totals. If the legacy band is also empty, the
        /// band stays empty.
        /// </summary>
        private static void StabilizeAdaptiveBandMetrics(ref global::App.Planning.VolumeBucket top, ref global::App.Planning.VolumeBucket middle, ref global::App.Planning.VolumeBucket bottom, global::App.Planning.VolumeBucket legacyTop, global::App.Planning.VolumeBucket legacyMiddle, global::App.Planning.VolumeBucket legacyBottom, double totalVolume, double totalAbsDelta, double topFocus, double middleFocus, double bottomFocus)
        {
            if (top.BinCount <= 0 || top.Volume <= 0.0)
            {
                top = legacyTop;
                top.Finalize(totalVolume, totalAbsDelta, topFocus);
            }
            if (middle.BinCount <= 0 || middle.Volume <= 0.0)
            {
                middle = legacyMiddle;
                middle.Finalize(totalVolume, totalAbsDelta, middleFocus);
            }
            if (bottom.BinCount <= 0 || bottom.Volume <= 0.0)
            {
                bottom = legacyBottom;
                bottom.Finalize(totalVolume, totalAbsDelta, bottomFocus);
            }
        }
    }
}
