/*
 * Reduces the settings of an Indicator18 instance to one int fingerprint, so that two instances
 * with equal values in the covered inputs produce the same number within a process.
 * ComputeSignature hashes the symbol name and the one-minute suppression choice. When suppression
 * is on, it also adds the primary bar length, either the runtime value or an estimate together
 * with the inputs behind that estimate. It then feeds every entry of a fixed list of property
 * readers through AddValue, which rounds floating values and compares strings ordinally before
 * adding them. All steps write into one HashCode accumulator, so the order of additions is part of
 * the result.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;
using Indicator18;

namespace Trading
{
    /// <summary>
    /// Stateless holder whose only shared data is the read-only list of property readers, so
    /// concurrent calls do not interfere with each other.
    /// </summary>
    internal static class SignatureHasher
    {
        /// <summary>
        /// Returns a value that changes when any hashed input changes. System.HashCode is seeded
        /// per process, so the number can differ between runs and is only comparable inside a
        /// single process.
        /// </summary>
        public static int ComputeSignature(Indicator18.Indicator18 instance)
        {
            // The first property access below would otherwise fail with a less specific
            // NullReferenceException.
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            // HashCode is a mutable struct. Every Add, including those made through AddValue by
            // ref, must reach this same local for the final value to reflect it.
            var hash = new HashCode();
            // A missing symbol and a symbol with a null name both hash as the empty string, so the
            // two cases give the same signature. The ordinal comparer makes the name
            // case-sensitive, so "es" and "ES" hash differently.
            hash.Add(instance.Symbol?.Name ?? string.Empty, StringComparer.Ordinal);
            // The raw input value is cast to the model enum. Only the Suppress1Mand2mOnly member
            // enables the bar-length branch, and every other mode skips it.
            var inputSurfaceSuppressed = (global::Model.OneMinuteSuppressionMode)instance.OneMinuteSuppressionModeInput == global::Model.OneMinuteSuppressionMode.Suppress1Mand2mOnly;
            // The flag is added even when false, which keeps the suppressed and unsuppressed cases
            // distinct before the shared list of readers is applied.
            hash.Add(inputSurfaceSuppressed);
            if (inputSurfaceSuppressed)
            {
                // The measured primary bar length is preferred. The estimate is used only when
                // this call reports failure.
                if (instance.TryBuildRuntimeSignaturePrimaryBarMinutes(out var runtimePrimaryBarMinutes))
                {
                    // The true marker, and the matching false below, separate the two branches.
                    // Without it, a measured 5.0 and an estimated 5.0 would feed identical values
                    // into the hash.
                    hash.Add(true);
                    // Rounding to 4 decimals absorbs tiny floating noise. For example, 4.99999 and
                    // 5.00001 both become 5.0 and leave the signature unchanged.
                    hash.Add(Math.Round(runtimePrimaryBarMinutes, 4));
                }
                else
                {
                    hash.Add(false);
                    // The estimate is hashed together with its two out values, the one-minute bar
                    // count and the window minutes. A change in either input alters the signature
                    // even when the rounded estimate stays the same.
                    hash.Add(Math.Round(instance.BuildRuntimeSignatureEstimatedPrimaryBarMinutes(out var fallbackBars1m, out var fallbackWindowMinutes), 4));
                    hash.Add(fallbackBars1m);
                    hash.Add(fallbackWindowMinutes);
                }
            }

            // The readers are applied in array order, and each result goes through the same
            // normalization, so every listed property affects the outcome.
            foreach (var provider in RuntimeSignatureProviders)
                AddValue(ref hash, provider(instance));

            // Finalizes the mixed state into the single int returned to the caller.
            return hash.ToHashCode();
        }

        /// <summary>
        /// This table decides which settings count toward the signature. A property absent from it
        /// never affects the result. Inserting, removing or reordering entries changes the
        /// signature for every instance, even one with unchanged settings.
        /// OneMinuteSuppressionModeInput is read here and in the explicit branch above, so it
        /// enters the hash twice.
        /// </summary>
        private static readonly Func<Indicator18.Indicator18, object?>[] RuntimeSignatureProviders =
        [
            instance => instance.BarsRequired,
            instance => instance.MinBiasDeltaPercent,
            instance => instance.MinAbsDeltaPercentWeak,
            instance => instance.MinAbsDeltaPercentStrong,
            instance => instance.MinBasisRatioPercent,
            instance => instance.MinBodyPercent,
            instance => instance.WickReversalPercent,
            instance => instance.AbsorptionOppositeDeltaPercent,
            instance => instance.DecayFactor,
            instance => instance.OppositeDampFactor,
            instance => instance.ActiveScoreThreshold,
            instance => instance.TopActiveScoreThreshold,
            instance => instance.MiddleActiveScoreThreshold,
            instance => instance.BottomActiveScoreThreshold,
            instance => instance.StrongScoreThreshold,
            instance => instance.TopStrongScoreThreshold,
            instance => instance.MiddleStrongScoreThreshold,
            instance => instance.BottomStrongScoreThreshold,
            instance => instance.FailureFlipRatio,
            instance => instance.SignalLineBars,
            instance => instance.TopCooldownBars,
            instance => instance.MiddleCooldownBars,
            instance => instance.BottomCooldownBars,
            instance => instance.StrongAlertCooldownBars,
            instance => instance.ReferencePriceOffsetTicks,
            instance => instance.MaxPaintSignals,
            instance => instance.WeakSummaryLookbackCount,
            instance => instance.WeakHistoryCapacity,
            instance => instance.PresetMode,
            instance => instance.WeakDisplayMode,
            instance => instance.ShowWeakLabels,
            instance => instance.ShowWeakSummaryInPanel,
            instance => instance.ShowBarColoring,
            instance => instance.ShowArrows,
            instance => instance.ShowSignalLines,
            instance => instance.ShowFailureX,
            instance => instance.ShowPanel,
            instance => instance.EnableStrongAlerts,
            instance => instance.UseVolumeAnalysisIfAvailable,
            instance => instance.SummaryRecencyDecay,
            instance => instance.StrongSummaryLookbackCount,
            instance => instance.StrongHistoryCapacity,
            instance => instance.ShowStrongSummaryInPanel,
            instance => instance.ShowMiniHeatBarsInPanel,
            instance => instance.MiniHeatCellWidth,
            instance => instance.MiniHeatBarHeight,
            instance => instance.MiniHeatAutoScaleFloor,
            instance => instance.ShowAlignmentBadgeInPanel,
            instance => instance.AlignmentBadgePaddingX,
            instance => instance.AlignmentBadgePaddingY,
            instance => instance.CLProfileMode,
            instance => instance.MNQProfileMode,
            instance => instance.DisplayPolicyModeInput,
            instance => instance.UseVisualStateSplit,
            instance => instance.HistoricalLineOpacityPercent,
            instance => instance.FailedLineOpacityPercent,
            instance => instance.MaxVisualSignalHistory,
            instance => instance.ShowFailedLineTag,
            instance => instance.HistoricalExtraFadeBars,
            instance => instance.ShowActiveBandScoreAge,
            instance => instance.StrongFailureConflictPolicyMode,
            instance => instance.EnableStrongFailureLabelCollisionAvoidance,
            instance => instance.StrongFailureLabelCollisionStepFactor,
            instance => instance.StrongFailureLabelCollisionMinStepTicks,
            instance => instance.StrongFailureLabelCollisionMaxSteps,
            instance => instance.StrongFailureLabelCollisionPaddingPixels,
            instance => instance.MaxSnapshotHistory,
            instance => instance.RecentSnapshotMemoryLookbackBars,
            instance => instance.RecentSnapshotMemoryDecay,
            instance => instance.RecentSnapshotTransitionThreshold,
            instance => instance.RecentSnapshotExhaustionThreshold,
            instance => instance.EnableRecentSnapshotTransitionState,
            instance => instance.EnableTransitionSignalGating,
            instance => instance.EnableTransitionStrengthPromotion,
            instance => instance.SuppressCounterSpikeSignals,
            instance => instance.CapPendingTransitionStrong,
            instance => instance.ConfirmedTransitionPromotionFactor,
            instance => instance.ConfirmedContinuationPromotionFactor,
            instance => instance.EnableRecentMemoryScoreModulation,
            instance => instance.RecentScoreModulationWeight,
            instance => instance.RecentAgreementBoostFactor,
            instance => instance.RecentDisagreementPenaltyFactor,
            instance => instance.RecentHysteresisContinuationBonus,
            instance => instance.RecentHysteresisFlipPenalty,
            instance => instance.RecentDecayPenaltyFactor,
            instance => instance.RecentNeutralConfidenceThreshold,
            instance => instance.RecentMinScoreFactor,
            instance => instance.RecentMaxScoreFactor,
            instance => instance.EnableModeConditionedBlend,
            instance => instance.ModeBlendWeight,
            instance => instance.ModeLeakFactor,
            instance => instance.ModeAgreementFactor,
            instance => instance.ModeStrengthFactor,
            instance => instance.ModeClarityFactor,
            instance => instance.ModeMinScoreFactor,
            instance => instance.ModeMaxScoreFactor,
            instance => instance.StrongFailureAutoClarityThreshold,
            instance => instance.IndicatorSurfaceModeInput,
            instance => instance.OneMinuteSuppressionModeInput,
            instance => instance.LiveBarModeInput,
            instance => instance.ShowLivePreviewOnChart,
            instance => instance.ShowLivePreviewInPanel,
            instance => instance.PreviewArrowsOnly,
            instance => instance.PreviewOpacityPercent,
            instance => instance.EnableLivePreviewAlerts,
            instance => instance.EnableTrueMtfFusion,
            instance => instance.CompactTradingPanel,
            instance => instance.TradingPanelAnchorMode,
            instance => instance.TradingPanelOpacityPercent,
            instance => instance.MtfFreshnessPenaltyPerLagBar,
            instance => instance.MtfMaxLagBars,
            instance => instance.MtfFavorHigherTimeframeConsensus,
            instance => instance.MtfHigherTimeframeConsensusFloor,
            instance => instance.EnableCompositeLvn,
            instance => instance.CompositeDays,
            instance => instance.FastCompositeDays,
            instance => instance.SlowCompositeDays,
            instance => instance.CompositeSessionModeInput,
            instance => instance.TpoBracketMinutes,
            instance => instance.PriceBinTicks,
            instance => instance.LvnLocalWindowTicks,
            instance => instance.LvnPocketMergeTicks,
            instance => instance.LvnVolumePercentileMax,
            instance => instance.LvnTpoPercentileMax,
            instance => instance.LvnMinValleyDepth,
            instance => instance.LvnMinPersistenceDays,
            instance => instance.LvnRequireRealVolumeAnalysis,
            instance => instance.LvnNodeWeight,
            instance => instance.LvnEventWeight,
            instance => instance.DrawNearestCompositeLvn,
            instance => instance.ShowCompositeLvnInPanel,
            instance => instance.LvnTransitPromotionThreshold,
            instance => instance.LvnReclaimPromotionThreshold,
            instance => instance.ShowCompactCompositeLine,
            instance => instance.CompositeValueAreaOverlapMin,
            instance => instance.CompositePocDriftMaxWidth,
            instance => instance.CompositeRangeAnomalyThreshold,
            instance => instance.CompositeRangeAnomalyPenaltyWeight,
            instance => instance.CompositePocketConfluenceBoost,
            instance => instance.EnableAnchoredComposite,
            instance => instance.AnchoredCompositeMaxDays,
            instance => instance.AnchoredCompositeMinSessions,
            instance => instance.AnchoredCompositeBreakOverlapMax,
            instance => instance.AnchoredCompositeBreakDriftMin,
            instance => instance.UseManualAnchoredComposite,
            instance => instance.AnchoredCompositeManualDateYmd,
            instance => instance.AnchoredCompositeManualTimeHhmm,
            instance => instance.AnchoredCompositeManualDateYmd2,
            instance => instance.AnchoredCompositeManualTimeHhmm2,
            instance => instance.AnchoredCompositeManualDateYmd3,
            instance => instance.AnchoredCompositeManualTimeHhmm3,
            instance => instance.EnableHybridManualFrozenGuidance,
            instance => instance.HybridFrozenPreferAnchorRegime,
            instance => instance.HybridFrozenAnchorMinSessions,
            instance => instance.HybridFrozenManualAnchorBoost,
            instance => instance.HybridFrozenPreAnchorPenalty,
            instance => instance.EnableAutoAnchoredGuidance,
            instance => instance.AutoAnchoredGuidanceMaxCandidates,
            instance => instance.AutoAnchoredBreakScoreMin,
            instance => instance.AutoAnchoredQualityFloor,
            instance => instance.AutoAnchoredMigrationBoost,
            instance => instance.DrawCompositeLvnPocketZone,
            instance => instance.CompositeLvnPocketZoneOpacityPercent,
            instance => instance.CompositeLvnMinPocketQuality,
            instance => instance.MtfTailRewindBars1m,
            instance => instance.MtfTailRewindBars5m,
            instance => instance.MtfTailRewindBars15m,
            instance => instance.MtfWideTailRewindMultiplier,
            instance => instance.MtfTailRewindMaxBars,
            instance => instance.MtfStormDampingStrength,
            instance => instance.CompositeStormDampingStrength,
            instance => instance.ShowCompactStormTags,
            instance => instance.MtfStormRecentThreshold,
            instance => instance.MtfStormPerFrameThreshold,
            instance => instance.CompositeStormRecentThreshold,
            instance => instance.CompositeStormFullOrEmptyThreshold,
            instance => instance.EnableFrozenLiveCompositeWorkflow,
            instance => instance.ShowLiveDevelopingCompositeMap,
            instance => instance.LiveMapPromoteMinMinutes,
            instance => instance.LiveMapIbMinutes,
            instance => instance.LiveMapIbMinBrackets,
            instance => instance.LiveMapPocStableTicks,
            instance => instance.LiveMapVaStableTicks,
            instance => instance.LiveMapStableHitsRequired,
            instance => instance.LiveMapRetestTouchesRequired,
            instance => instance.LiveMapPromotionScoreThreshold,
            instance => instance.DrawFrozenCompositeBackdrop,
            instance => instance.DrawLiveCompositeOverlay,
            instance => instance.UsePromotedLiveCompositeAsPrimary,
            instance => instance.EnableLiveMapMigrationOverride,
            instance => instance.EnableContextualFrozenScoring,
            instance => instance.ContextualFrozenEventPenaltyWeight,
            instance => instance.ContextualFrozenMigrationBoostWeight,
            instance => instance.ContextualFrozenShapeCompatibilityWeight,
            instance => instance.ContextualFrozenLvnQualityWeight,
            instance => instance.ContextualFrozenSessionQualityWeight,
            instance => instance.ContextualFrozenAuctionQualityWeight,
            instance => instance.ContextualFrozenOvernightPenaltyWeight,
            instance => instance.ContextualFrozenNarrativeWeight,
            instance => instance.ContextualFrozenOutlierPenaltyWeight,
            instance => instance.ContextualFrozenInclusionFloor,
            instance => instance.HoldPreviewOnOperationalStorm,
            instance => instance.MutePreviewAlertsOnOperationalStorm,
            instance => instance.PreviewOperationalRecoveryMinutes,
            instance => instance.PreviewAlertOperationalRecoveryMinutes
        ];

        /// <summary>
        /// Brings each boxed property value to a stable form before it is hashed, so values that
        /// differ only by floating representation noise produce the same contribution.
        /// </summary>
        private static void AddValue(ref HashCode hash, object? value)
        {
            // Pattern cases are tested top to bottom. A null value matches only the first case,
            // and each typed case catches its exact runtime type.
            switch (value)
            {
                // A null value is hashed as the integer 0. Zero-valued ints, and other values
                // whose hash code is 0 such as false, therefore contribute the same as null.
                case null:
                    // A fixed placeholder is still added for null, so each later value keeps its
                    // position in the sequence.
                    hash.Add(0);
                    break;
                // Strings use ordinal comparison, which is case-sensitive and independent of the
                // current culture.
                case string text:
                    // This makes the hash of a text setting such as a manual anchor date depend
                    // only on its exact characters.
                    hash.Add(text, StringComparer.Ordinal);
                    break;
                // Doubles are rounded to 8 decimals, using the default to-even rounding at
                // midpoints. For example, 0.1 + 0.2 evaluates to 0.30000000000000004, rounds to
                // 0.3, and so matches a setting typed as 0.3.
                case double number:
                    hash.Add(Math.Round(number, 8));
                    break;
                // No float overload of Math.Round exists, so the float widens to double and comes
                // back as a double. For example, 0.1f widens to about 0.100000001490116 and rounds
                // to 0.1. A float and a double with the same rounded value therefore hash alike.
                case float number:
                    // Six decimals matches roughly the precision a float can hold, so widening
                    // noise beyond that is removed.
                    hash.Add(Math.Round(number, 6));
                    break;
                // Decimals hold exact base-10 values, but rounding still puts them on the same
                // 8-decimal grid as doubles. It uses the default to-even midpoint rule.
                case decimal number:
                    hash.Add(decimal.Round(number, 8));
                    break;
                // Ints, bools, enums and any other types fall through to their own GetHashCode on
                // the boxed value. An enum therefore hashes like its underlying number.
                default:
                    hash.Add(value);
                    break;
            }
        }
    }
}
