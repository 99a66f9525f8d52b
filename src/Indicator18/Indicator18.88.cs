using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TextResources = global::Resources.TextResources;

namespace Indicator18;

public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
{
    /// <summary>
    /// Derive session-start seed time from the last observed close/open UTC stamp,
    /// converted to the sessions container time zone. Returns null if no stamp.
    /// </summary>
    private TimeSpan? VtQpSessionSeed(bool open)
    {
        // Any conversion error is swallowed and reported as no seed, so callers fall back to fixed
        // defaults.
        try
        {
            var utc = open ? _vtLastOpenUtc : _vtLastCloseUtc;
            // MinValue is the "never observed" marker, and it maps to null like a failed
            // conversion.
            if (utc == DateTime.MinValue) return null;
            var sc = VtSessions();
            var tz = sc?.TimeZone;
            // With no sessions time zone, the UTC stamp's clock time is used unchanged. Seconds
            // are dropped so the seed is a whole minute.
            var local = tz != null ? TimeZoneInfo.ConvertTimeFromUtc(utc, tz) : utc;
            return new TimeSpan(local.Hour, local.Minute, 0);
        }
        catch { return null; }
    }

    internal void VtQpStepSession(bool open, bool up, TimeSpan? setTo = null)
    {
        var c = VtConfig(); if (c == null) return;
        // Manual mode decides whether the configured session strings are trusted at all.
        bool manual = VtUseManualSession();
        TimeSpan seed;
        // In auto mode the configured open is ignored even when it parses, so stepping starts from
        // the observed session time. The fallback chain is configured, then observed, then a fixed
        // 08:00.
        if (!manual || !VtParseHm(c.SessionOpen(), out seed))
        { var s = VtQpSessionSeed(true); seed = s ?? new TimeSpan(8, 0, 0); }
        TimeSpan sCloseSeed;
        // The close falls back the same way. Its fixed default has the minute part taken from
        // LifecycleLookback, and TimeSpan carries minutes past 59 into the hour.
        if (!manual || !VtParseHm(c.SessionClose(), out sCloseSeed))
        { var s = VtQpSessionSeed(false); sCloseSeed = s ?? new TimeSpan(13, LifecycleLookback, 0); }

        var step = TimeSpan.FromMinutes(up ? 1 : -1);
        // An explicit setTo replaces the chosen time outright, and up is then ignored. Only the
        // side named by open changes, but both are rewritten below because the setting holds them
        // together.
        if (setTo.HasValue) { if (open) seed = setTo.Value; else sCloseSeed = setTo.Value; }
        else { if (open) seed += step; else sCloseSeed += step; }

        // Each side is wrapped back into [00:00, 24:00) with a single correction, which covers a
        // one-minute step. Stepping 00:00 down gives -00:01, which becomes 23:59.
        var day = TimeSpan.FromHours(24);
        if (seed < TimeSpan.Zero) seed += day;
        if (seed >= day) seed -= day;
        if (sCloseSeed < TimeSpan.Zero) sCloseSeed += day;
        if (sCloseSeed >= day) sCloseSeed -= day;

        SessionLevelsHours = seed.ToString(TextResources.aIc()) + "-" + sCloseSeed.ToString(TextResources.aIc());

        // Both session writers reset the poll stamp and the settings cache after writing the new
        // hours. A failing invalidation is swallowed so the written value stands.
        _vtCfgPollUtc = DateTime.MinValue;
        try { InvalidateSettingsCache(); } catch { }
    }

    internal bool VtQpSessionAuto
    {
        // VtConfig is called first and its result discarded. Auto means no manual hours could be
        // read.
        get { VtConfig(); return !VtManualHours(out _, out _); }
    }

    /// <summary>
    /// AUTO ↔ MANUAL toggle. AUTO resets the host SessionLevelsHours; MANUAL snapshots
    /// the currently-active open and close so the visual state doesn't jump on toggle.
    /// </summary>
    internal void VtQpToggleSessionAuto()
    {
        // The mode is read before SessionLevelsHours is overwritten, since the write itself
        // decides the next mode.
        var wasAuto = VtQpSessionAuto;
        if (wasAuto)
        {
            // Going AUTO → MANUAL: snapshot the configured open and close, or the
            // last-observed open and close, so the visual does not jump.
            var cfgNow = VtConfig();
            TimeSpan so_, sc_;
            // Short-circuit evaluation means that if the config is missing or either time fails to
            // parse, both open and close are reseeded, even one that parsed. Unlike
            // VtQpStepSession, configured text is used here while still in auto mode.
            if (cfgNow == null || !VtParseHm(cfgNow.SessionOpen(), out so_) || !VtParseHm(cfgNow.SessionClose(), out sc_))
            { var s = VtQpSessionSeed(true); so_ = s ?? new TimeSpan(8, 0, 0); var c = VtQpSessionSeed(false); sc_ = c ?? new TimeSpan(13, LifecycleLookback, 0); }
            // The snapshot is written in the same open-separator-close form as VtQpStepSession
            // produces, so the shown times stay where they were.
            SessionLevelsHours = so_.ToString(TextResources.aIc()) + "-" + sc_.ToString(TextResources.aIc());

        }
        else
        {
            // Going MANUAL → AUTO.
            SessionLevelsHours = TextResources.aKc();
        }
        _vtCfgPollUtc = DateTime.MinValue;
        try { InvalidateSettingsCache(); } catch { }
    }

    private bool VtSessionPriceRange(DateTime fromUtc, DateTime toUtc,
        out double pLo, out double pHi)
    {
        // These sentinels guarantee that the check at the end fails unless some bar updated both
        // bounds.
        pLo = double.MaxValue; pHi = double.MinValue;
        try
        {
            var hd = base.HistoricalData; if (hd == null) return false;
            int n = hd.Count;
            for (int i = 0; i < n && i < VS_MAX_CAND; i++)
            {
                // Items that are not bars are skipped.
                var item = hd[i, SeekOriginHistory.End] as HistoryItemBar;
                if (item == null) continue;
                var utc = item.TimeLeft;
                // Bars are read from the newest backwards, so later bars are skipped and the first
                // bar before fromUtc ends the scan. The window is [fromUtc, toUtc), and at most
                // VS_MAX_CAND bars are examined.
                if (utc >= toUtc) continue;
                if (utc < fromUtc) break;
                if (item.Low  < pLo) pLo = item.Low;
                if (item.High > pHi) pHi = item.High;
            }
        }
        catch { }
        // The range is valid only if at least one bar was counted, high is strictly above low, and
        // low is positive. A single flat bar or an empty window returns false. If an exception
        // stops the scan, the bars read before it still count.
        return pHi > pLo && pLo > 0;
    }

    private static string VtFmtVol(double v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Values of 1,000,000 and up are shown in millions and values of 1,000 and up in
        // thousands. For example, 1,500,000 is divided to 1.5 before formatting. Invariant culture
        // keeps the decimal point independent of the user's locale, and negatives fall through to
        // the plain format.
        if (v >= 1_000_000) return (v / 1_000_000).ToString(TextResources.af(), inv) + TextResources.aE();
        if (v >= 1_000) return (v / 1_000).ToString(TextResources.af(), inv) + TextResources.ae();
        return v.ToString(TextResources.aF(), inv);
    }

    private global::Model.RuntimeUpdatePlan BuildRuntimeUpdatePlan(global::Model.BarCursor cursor)
    {
        return runtimeCoordinator.Evaluate(cursor);
    }


    internal bool TryBuildRuntimeSignaturePrimaryBarMinutes(out double metadataMinutes)
    {
        return TryGetPrimaryBarMinutesFromMetadata(out metadataMinutes);
    }

    internal double BuildRuntimeSignatureEstimatedPrimaryBarMinutes(out int nearOneMinutePairs, out int sampleCount)
    {
        return GetEstimatedPrimaryBarMinutes(out nearOneMinutePairs, out sampleCount);
    }

    private global::App.Planning.PlanState ResolveRuntimeSettings()
    {
        var presetMode = ResolveIndicatorSurfaceMode();
        var liveBarMode = ResolveLiveBarHandlingMode();

        // Every user value is clamped into its range here, so presets and overlays start from
        // bounded numbers. Fields that later steps own, such as the one-minute suppression state
        // and the policy summary and reason, start at neutral defaults.
        var rt = new global::App.Planning.PlanState
        {
            Preset = TextResources.aKD(),
            MinBiasDelta = MinBiasDeltaPercent,
            MinAbsDeltaWeak = MinAbsDeltaPercentWeak,
            MinAbsDeltaStrong = MinAbsDeltaPercentStrong,
            MinBasisRatio = MinBasisRatioPercent,
            MinBodyPercent = MinBodyPercent,
            WickReversalPercent = WickReversalPercent,
            AbsorptionOppPct = AbsorptionOppositeDeltaPercent,
            DecayFactor = DecayFactor,
            OppositeDampFactor = OppositeDampFactor,
            ActiveScore = ActiveScoreThreshold,
            ActiveScoreTop = TopActiveScoreThreshold,
            ActiveScoreMiddle = MiddleActiveScoreThreshold,
            ActiveScoreBottom = BottomActiveScoreThreshold,
            StrongScore = StrongScoreThreshold,
            StrongScoreTop = TopStrongScoreThreshold,
            StrongScoreMiddle = MiddleStrongScoreThreshold,
            StrongScoreBottom = BottomStrongScoreThreshold,
            FailureFlip = FailureFlipRatio,
            SignalLine = SignalLineBars,
            CooldownTop = TopCooldownBars,
            CooldownMiddle = MiddleCooldownBars,
            CooldownBottom = BottomCooldownBars,
            CooldownStrong = StrongAlertCooldownBars,
            WeakDisplay = ResolveWeakDisplayMode(),
            ShowWeakLabels = ShowWeakLabels,
            ShowWeakSummaryPanel = ShowWeakSummaryInPanel,
            ShowStrongSummaryPanel = ShowStrongSummaryInPanel,
            StrongAlerts = EnableStrongAlerts,
            StrongFailureAutoPolicySummary = TextResources.sC(),
            StrongFailureConflictPolicy = ResolveStrongFailureConflictPolicy(StrongFailureConflictPolicyMode),
            StrongFailureConflictPolicyName = ResolveStrongFailureConflictPolicy(StrongFailureConflictPolicyMode).ToString(),
            StrongFailureLabelCollisionAvoidanceEnabled = EnableStrongFailureLabelCollisionAvoidance,
            StrongFailureLabelCollisionStepFactor = Math.Max(0d, StrongFailureLabelCollisionStepFactor),
            StrongFailureLabelCollisionMinStepTicks = Math.Max(0, StrongFailureLabelCollisionMinStepTicks),
            StrongFailureLabelCollisionMaxSteps = Math.Max(1, StrongFailureLabelCollisionMaxSteps),
            StrongFailureLabelCollisionPaddingPixels = Math.Max(0, StrongFailureLabelCollisionPaddingPixels),
            ConflictsCsvPath = string.Empty,
            MaxSnapshotHistory = Math.Max(100, MaxSnapshotHistory),
            RecentSnapshotMemoryLookbackBars = Math.Max(1, RecentSnapshotMemoryLookbackBars),
            RecentSnapshotMemoryDecay = Math.Max(0.5, Math.Min(0.99, RecentSnapshotMemoryDecay)),
            RecentSnapshotTransitionThreshold = Math.Max(0.05, RecentSnapshotTransitionThreshold),
            RecentSnapshotExhaustionThreshold = Math.Max(0.0, RecentSnapshotExhaustionThreshold),
            EnableRecentSnapshotTransitionState = EnableRecentSnapshotTransitionState,
            EnableTransitionSignalGating = EnableTransitionSignalGating,
            EnableTransitionStrengthPromotion = EnableTransitionStrengthPromotion,
            SuppressCounterSpikeSignals = SuppressCounterSpikeSignals,
            CapPendingTransitionStrong = CapPendingTransitionStrong,
            ConfirmedTransitionPromotionFactor = Math.Max(0.5, ConfirmedTransitionPromotionFactor),
            ConfirmedContinuationPromotionFactor = Math.Max(0.5, ConfirmedContinuationPromotionFactor),
            EnableRecentMemoryScoreModulation = EnableRecentMemoryScoreModulation,
            RecentScoreModulationWeight = Math.Max(0.05, Math.Min(1.0, RecentScoreModulationWeight)),
            RecentAgreementBoostFactor = Math.Max(0.0, RecentAgreementBoostFactor),
            RecentDisagreementPenaltyFactor = Math.Max(0.0, RecentDisagreementPenaltyFactor),
            RecentHysteresisContinuationBonus = Math.Max(0.0, RecentHysteresisContinuationBonus),
            RecentHysteresisFlipPenalty = Math.Max(0.0, RecentHysteresisFlipPenalty),
            RecentDecayPenaltyFactor = Math.Max(0.0, RecentDecayPenaltyFactor),
            RecentNeutralConfidenceThreshold = Clamp01(RecentNeutralConfidenceThreshold),
            RecentMinScoreFactor = Math.Max(0.3, Math.Min(1.0, RecentMinScoreFactor)),
            RecentMaxScoreFactor = Math.Max(1.0, RecentMaxScoreFactor),
            EnableModeConditionedBlend = EnableModeConditionedBlend,
            ModeBlendWeight = Math.Max(0.05, Math.Min(1.0, ModeBlendWeight)),
            ModeLeakFactor = Math.Max(0d, ModeLeakFactor),
            ModeAgreementFactor = Math.Max(0d, ModeAgreementFactor),
            ModeStrengthFactor = Math.Max(0d, ModeStrengthFactor),
            ModeClarityFactor = Math.Max(0d, ModeClarityFactor),
            ModeMinScoreFactor = Math.Max(0.3, Math.Min(1.2, ModeMinScoreFactor)),
            ModeMaxScoreFactor = Math.Max(1.0, ModeMaxScoreFactor),
            StrongFailureAutoClarityThreshold = Clamp01(StrongFailureAutoClarityThreshold),
            StrongFailureAutoPolicyReason = TextResources.aKd(),
            OneMinuteSuppressionActive = false,
            OneMinuteSuppressionReason = TextResources.aDE(),
            BehaviorPolicyMode = presetMode,
            BehaviorPolicyName = presetMode.ToString(),
            LiveBarHandlingMode = liveBarMode,
            LiveBarHandlingName = liveBarMode.ToString(),
            ShowLivePreviewOnChart = ShowLivePreviewOnChart,
            ShowLivePreviewInPanel = ShowLivePreviewInPanel,
            PreviewArrowsOnly = PreviewArrowsOnly,
            PreviewOpacityPercent = Math.Max(10, Math.Min(100, PreviewOpacityPercent)),
            AlertOnLivePreview = EnableLivePreviewAlerts,
            EnableTrueMtfFusion = EnableTrueMtfFusion,
            ShowCompactStormTags = ShowCompactStormTags,
            HoldPreviewOnOperationalStorm = HoldPreviewOnOperationalStorm,
            MutePreviewAlertsOnOperationalStorm = MutePreviewAlertsOnOperationalStorm,
            PreviewOperationalRecoveryMinutes = Math.Max(0, Math.Min(LifecycleLookback, PreviewOperationalRecoveryMinutes)),
            PreviewAlertOperationalRecoveryMinutes = Math.Max(0, Math.Min(LifecycleLookback, PreviewAlertOperationalRecoveryMinutes)),
            MtfFreshnessPenaltyPerLagBar = Math.Max(0.0, Math.Min(0.8, MtfFreshnessPenaltyPerLagBar)),
            MtfMaxLagBars = Math.Max(0.5, MtfMaxLagBars),
            MtfFavorHigherTimeframeConsensus = MtfFavorHigherTimeframeConsensus,
            MtfHigherTimeframeConsensusFloor = Math.Max(0.1, Math.Min(1.5, MtfHigherTimeframeConsensusFloor)),
            MtfTailRewindBars1m = Math.Max(4, Math.Min(120, MtfTailRewindBars1m)),
            MtfTailRewindBars5m = Math.Max(4, Math.Min(120, MtfTailRewindBars5m)),
            MtfTailRewindBars15m = Math.Max(4, Math.Min(120, MtfTailRewindBars15m)),
            MtfWideTailRewindMultiplier = Math.Max(1.0, Math.Min(4.0, MtfWideTailRewindMultiplier)),
            MtfTailRewindMaxBars = Math.Max(8, Math.Min(200, MtfTailRewindMaxBars)),
            MtfStormDampingStrength = Clamp01(MtfStormDampingStrength),
            MtfStormRecentThreshold = Math.Max(1, Math.Min(DomSvaDiskCap, MtfStormRecentThreshold)),
            MtfStormPerFrameThreshold = Math.Max(1, Math.Min(8, MtfStormPerFrameThreshold)),
            EnableCompositeLvn = EnableCompositeLvn,
            CompositeDays = Math.Max(2, Math.Min(20, CompositeDays)),
            FastCompositeDays = Math.Max(2, Math.Min(20, FastCompositeDays)),
            SlowCompositeDays = Math.Max(2, Math.Min(20, SlowCompositeDays)),
            CompositeSessionMode = ResolveCompositeSessionMode(),
            CompositeRTHHours = Math.Max(5, Math.Min(MicroLogHeartbeatIntervalSec, TpoBracketMinutes)),
            LvnPriceBandTicks = Math.Max(1, Math.Min(8, PriceBinTicks)),
            LvnLocalWindowTicks = Math.Max(1, Math.Min(20, LvnLocalWindowTicks)),
            LvnPocketMergeTicks = Math.Max(1, Math.Min(20, LvnPocketMergeTicks)),
            LvnVolumePercentileMax = Math.Max(0.05, Math.Min(0.5, LvnVolumePercentileMax)),
            LvnTpoPercentileMax = Math.Max(0.05, Math.Min(0.5, LvnTpoPercentileMax)),
            LvnMinValleyDepth = Math.Max(0.05, Math.Min(1.0, LvnMinValleyDepth)),
            LvnMinPersistenceDays = Math.Max(1, Math.Min(10, LvnMinPersistenceDays)),
            LvnRequireRealVolumeAnalysis = LvnRequireRealVolumeAnalysis,
            LvnSinglePrintBoostEnabled = LvnSinglePrintBoostEnabled,
            LvnSinglePrintBoost = Math.Max(0.0, Math.Min(0.5, LvnSinglePrintBoost)),
            LvnBayesianPersistenceEnabled = LvnBayesianPersistenceEnabled,
            LvnBayesianPriorAlpha = Math.Max(0.5, Math.Min(ModeTransitionDelta, LvnBayesianPriorAlpha)),
            LvnBayesianPriorBeta = Math.Max(0.5, Math.Min(ModeTransitionDelta, LvnBayesianPriorBeta)),
            LvnUserPatternBoostEnabled = LvnUserPatternBoostEnabled,
            LvnUserPatternAcceptanceBoost = Math.Max(0.0, Math.Min(0.5, LvnUserPatternAcceptanceBoost)),
            LvnUserPatternHeightMinTicks = Math.Max(1.0, LvnUserPatternHeightMinTicks),
            LvnUserPatternHeightMaxTicks = Math.Max(LvnUserPatternHeightMinTicks + 1.0, LvnUserPatternHeightMaxTicks),
            LvnNodeWeight = Math.Max(0.0, Math.Min(1.5, LvnNodeWeight)),
            LvnEventWeight = Math.Max(0.0, Math.Min(1.5, LvnEventWeight)),
            LvnTransitPromotionThreshold = Math.Max(0.2, Math.Min(1.0, LvnTransitPromotionThreshold)),
            LvnReclaimPromotionThreshold = Math.Max(0.2, Math.Min(1.0, LvnReclaimPromotionThreshold)),
            DrawNearestCompositeLvn = DrawNearestCompositeLvn,
            LvnCanonicalPocRatio = Math.Max(0.05, Math.Min(0.5, LvnCanonicalPocRatio)),
            LvnCanonicalHvnRatio = Math.Max(0.2, Math.Min(1.0, LvnCanonicalHvnRatio)),
            LvnCanonicalLocalWindow = Math.Max(1, Math.Min(10, LvnCanonicalLocalWindow)),
            LvnCanonicalHvnProximityTicks = Math.Max(1, Math.Min(MicroLogHeartbeatIntervalSec, LvnCanonicalHvnProximityTicks)),
            LvnCanonicalVaTolerance = Math.Max(0.0, Math.Min(0.2, LvnCanonicalVaTolerance)),
            LvnCanonicalPocDistanceTicks = Math.Max(1, Math.Min(LifecycleLookback, LvnCanonicalPocDistanceTicks)),
            L2S2LvnBreakthroughBonus = Math.Max(0.0, Math.Min(3.0, L2S2LvnBreakthroughBonus)),
            L1S1LvnMicroOverride = L1S1LvnMicroOverride,
            L1S1LvnBiasThreshold = Math.Max(0.1, Math.Min(0.8, L1S1LvnBiasThreshold)),
            L1S1LvnMinGrade = Math.Max(1, Math.Min(3, L1S1LvnMinGrade)),
            L1S1MinAbsorptionGrade = Math.Max(3, Math.Min(5, L1S1MinAbsorptionGrade)),
            L2S2LvnPocketCenterPenalty = Math.Max(0.0, Math.Min(5.0, L2S2LvnPocketCenterPenalty)),
            L1S1PocketEdgeOverride = L1S1PocketEdgeOverride,
            L1S1MicroExitEnabled = L1S1MicroExitEnabled,
            L1S1MicroExitProximityTicks = Math.Max(2, Math.Min(20, L1S1MicroExitProximityTicks)),
            L1S1MicroExitMinMfeTicks = Math.Max(2, Math.Min(20, L1S1MicroExitMinMfeTicks)),
            AdaptiveLvnEnabled = AdaptiveLvnEnabled,
            AdaptiveLvnPriceWindowTicks = Math.Max(20, Math.Min(500, AdaptiveLvnPriceWindowTicks)),
            AdaptiveLvnMinOverlapRatio = Math.Max(0.0, Math.Min(1.0, AdaptiveLvnMinOverlapRatio)),
            LvnRenderSource = Math.Max(0, Math.Min(3, LvnRenderSource)),
            LvnUnifiedWeightFast = Math.Max(0.0, Math.Min(1.0, LvnUnifiedWeightFast)),
            LvnUnifiedWeightSlow = Math.Max(0.0, Math.Min(1.0, LvnUnifiedWeightSlow)),
            LvnUnifiedWeightAnchored = Math.Max(0.0, Math.Min(1.0, LvnUnifiedWeightAnchored)),
            C4UncertaintyGateEnabled = C4UncertaintyGateEnabled,
            C4MaxRelativeBandwidth = Math.Max(0.05, Math.Min(1.0, C4MaxRelativeBandwidth)),
            C4MinEffectiveSamples = Math.Max(1, Math.Min(100, C4MinEffectiveSamples)),
            P2AvoidanceEnabled = P2AvoidanceEnabled,
            P2AvoidanceWeight = Math.Max(0.0, Math.Min(0.5, P2AvoidanceWeight)),
            P2MinSamplesPerBin = Math.Max(5, Math.Min(200, P2MinSamplesPerBin)),
            P2ConfluenceWeightDelta = 0.0,
            ShowCompositeLvnInPanel = ShowCompositeLvnInPanel,
            ShowCompactCompositeLine = ShowCompactCompositeLine,
            CompositeValueAreaOverlapMin = Math.Max(0.1, Math.Min(1.0, CompositeValueAreaOverlapMin)),
            CompositePocDriftMaxWidth = Math.Max(0.1, Math.Min(2.0, CompositePocDriftMaxWidth)),
            CompositeRangeAnomalyThreshold = Math.Max(1.0, Math.Min(4.0, CompositeRangeAnomalyThreshold)),
            CompositeRangeAnomalyPenaltyWeight = Math.Max(0.0, Math.Min(0.5, CompositeRangeAnomalyPenaltyWeight)),
            CompositePocketConfluenceBoost = Math.Max(0.0, Math.Min(0.5, CompositePocketConfluenceBoost)),
            EnableAnchoredComposite = EnableAnchoredComposite,
            AnchoredCompositeMaxDays = Math.Max(2, Math.Min(10, AnchoredCompositeMaxDays)),
            AnchoredCompositeMinSessions = Math.Max(1, Math.Min(5, AnchoredCompositeMinSessions)),
            AnchoredCompositeBreakOverlapMax = Math.Max(0.05, Math.Min(0.8, AnchoredCompositeBreakOverlapMax)),
            AnchoredCompositeBreakDriftMin = Math.Max(IcebergIntervalCvThreshold, Math.Min(FuelBurstCollapseRatio, AnchoredCompositeBreakDriftMin)),
            UseManualAnchoredComposite = UseManualAnchoredComposite,
            AnchoredCompositeManualDateYmd = AnchoredCompositeManualDateYmd,
            AnchoredCompositeManualTimeHhmm = AnchoredCompositeManualTimeHhmm,
            AnchoredCompositeManualDateYmd2 = AnchoredCompositeManualDateYmd2,
            AnchoredCompositeManualTimeHhmm2 = AnchoredCompositeManualTimeHhmm2,
            AnchoredCompositeManualDateYmd3 = AnchoredCompositeManualDateYmd3,
            AnchoredCompositeManualTimeHhmm3 = AnchoredCompositeManualTimeHhmm3,
            EnableHybridManualFrozenGuidance = EnableHybridManualFrozenGuidance,
            HybridFrozenPreferAnchorRegime = HybridFrozenPreferAnchorRegime,
            HybridFrozenAnchorMinSessions = Math.Max(1, Math.Min(6, HybridFrozenAnchorMinSessions)),
            HybridFrozenManualAnchorBoost = Math.Max(0.0, Math.Min(0.5, HybridFrozenManualAnchorBoost)),
            HybridFrozenPreAnchorPenalty = Math.Max(0.0, Math.Min(0.5, HybridFrozenPreAnchorPenalty)),
            EnableAutoAnchoredGuidance = EnableAutoAnchoredGuidance,
            AutoAnchoredGuidanceMaxCandidates = Math.Max(1, Math.Min(6, AutoAnchoredGuidanceMaxCandidates)),
            AutoAnchoredBreakScoreMin = Math.Max(IcebergIntervalCvThreshold, Math.Min(0.95, AutoAnchoredBreakScoreMin)),
            AutoAnchoredQualityFloor = Math.Max(0.2, Math.Min(0.95, AutoAnchoredQualityFloor)),
            AutoAnchoredMigrationBoost = Math.Max(0.0, Math.Min(IcebergIntervalCvThreshold, AutoAnchoredMigrationBoost)),
            DrawCompositeLvnPocketZone = DrawCompositeLvnPocketZone,
            CompositeLvnPocketZoneOpacityPercent = Math.Max(5, Math.Min(MicroLogHeartbeatIntervalSec, CompositeLvnPocketZoneOpacityPercent)),
            CompositeLvnMinPocketQuality = Math.Max(0.1, Math.Min(1.0, CompositeLvnMinPocketQuality)),
            CompositeStormDampingStrength = Clamp01(CompositeStormDampingStrength),
            CompositeStormRecentThreshold = Math.Max(1, Math.Min(DomSvaDiskCap, CompositeStormRecentThreshold)),
            CompositeStormFullOrEmptyThreshold = Math.Max(1, Math.Min(8, CompositeStormFullOrEmptyThreshold)),
            EnableFrozenLiveCompositeWorkflow = EnableFrozenLiveCompositeWorkflow,
            ShowLiveDevelopingCompositeMap = ShowLiveDevelopingCompositeMap,
            LiveMapPromoteMinMinutes = Math.Max(15, Math.Min(240, LiveMapPromoteMinMinutes)),
            LiveMapIbMinutes = Math.Max(15, Math.Min(240, LiveMapIbMinutes)),
            LiveMapIbMinBrackets = Math.Max(1, Math.Min(DomSvaDiskCap, LiveMapIbMinBrackets)),
            LiveMapPocStableTicks = Math.Max(1, Math.Min(20, LiveMapPocStableTicks)),
            LiveMapVaStableTicks = Math.Max(1, Math.Min(SwingLegLookback, LiveMapVaStableTicks)),
            LiveMapStableHitsRequired = Math.Max(1, Math.Min(10, LiveMapStableHitsRequired)),
            LiveMapRetestTouchesRequired = Math.Max(0, Math.Min(DomSvaDiskCap, LiveMapRetestTouchesRequired)),
            LiveMapPromotionScoreThreshold = Math.Max(IcebergIntervalCvThreshold, Math.Min(1.0, LiveMapPromotionScoreThreshold)),
            DrawFrozenCompositeBackdrop = DrawFrozenCompositeBackdrop,
            DrawLiveCompositeOverlay = DrawLiveCompositeOverlay,
            UsePromotedLiveCompositeAsPrimary = UsePromotedLiveCompositeAsPrimary,
            EnableLiveMapMigrationOverride = EnableLiveMapMigrationOverride,
            EnableContextualFrozenScoring = EnableContextualFrozenScoring,
            ContextualFrozenEventPenaltyWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenEventPenaltyWeight)),
            ContextualFrozenMigrationBoostWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenMigrationBoostWeight)),
            ContextualFrozenShapeCompatibilityWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenShapeCompatibilityWeight)),
            ContextualFrozenLvnQualityWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenLvnQualityWeight)),
            ContextualFrozenSessionQualityWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenSessionQualityWeight)),
            ContextualFrozenAuctionQualityWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenAuctionQualityWeight)),
            ContextualFrozenOvernightPenaltyWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenOvernightPenaltyWeight)),
            ContextualFrozenNarrativeWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenNarrativeWeight)),
            ContextualFrozenOutlierPenaltyWeight = Math.Max(0.0, Math.Min(0.3, ContextualFrozenOutlierPenaltyWeight)),
            ContextualFrozenInclusionFloor = Math.Max(0.3, Math.Min(0.95, ContextualFrozenInclusionFloor)),
            MicroModulationEnabled = MicroModulationEnabled,
            MicroModulationWeight = Math.Max(0.0, Math.Min(3.0, MicroModulationWeight)),
            VpinBucketSize = Math.Max(100, Math.Min(2000, VpinBucketSize)),
            VpinWindowBuckets = Math.Max(10, Math.Min(200, VpinWindowBuckets)),
            BocpdHazardRate = Math.Max(0.001, Math.Min(0.05, BocpdHazardRate)),
            TimeMultiplierEnabled = TimeMultiplierEnabled,
            TScoreThreshold = Math.Max(20.0, Math.Min(100.0, TScoreThreshold)),
            CScoreThreshold = Math.Max(20.0, Math.Min(100.0, CScoreThreshold)),
            SpringWindowBars = Math.Max(1, Math.Min(10, SpringWindowBars)),
            EntropyWindowSize = Math.Max(20, Math.Min(500, EntropyWindowSize)),
            StrategyDecayLookback = Math.Max(5, Math.Min(100, StrategyDecayLookback)),
        };

        // Minimum and maximum are clamped independently, so an inverted pair is repaired here. For
        // Mode, a minimum clamped to 1.2 with a maximum of 1.0 gives a maximum of 1.2. This is
        // checked only at this point, before presets and overlays run.
        if (rt.RecentMaxScoreFactor < rt.RecentMinScoreFactor) rt.RecentMaxScoreFactor = rt.RecentMinScoreFactor;
        if (rt.ModeMaxScoreFactor < rt.ModeMinScoreFactor) rt.ModeMaxScoreFactor = rt.ModeMinScoreFactor;

        var engineMode = ResolvePresetMode();

        // A missing symbol or name becomes an empty string, so the symbol tests never receive
        // null.
        string startupSymName;
        if (Symbol == null)
            startupSymName = string.Empty;
        else
            startupSymName = Symbol.Name ?? string.Empty;
        string symName = startupSymName;
        // An explicit preset mode applies regardless of the symbol. Auto picks by symbol, and the
        // first matching test wins, so reordering the tests changes which preset a name gets when
        // more than one matches.
        if (engineMode == global::Model.PresetMode2.CL) ApplyCLPreset(ref rt, TextResources.aw());
        else if (engineMode == global::Model.PresetMode2.MNQ) ApplyMNQPreset(ref rt, TextResources.Bg());
        else if (engineMode == global::Model.PresetMode2.GC) ApplyGCPreset(ref rt, TextResources.Bp());
        else if (engineMode == global::Model.PresetMode2.ES) ApplyESPreset(ref rt, TextResources.Be());
        else if (engineMode == global::Model.PresetMode2.NQ) ApplyNQPreset(ref rt, TextResources.Bf());
        else if (engineMode == global::Model.PresetMode2.Auto)
        {
            if (IsCLSymbol(symName))   ApplyCLPreset(ref rt, TextResources.aKE());
            else if (IsMNQSymbol(symName)) ApplyMNQPreset(ref rt, TextResources.aKe());
            else if (IsGCSymbol(symName))  ApplyGCPreset(ref rt, TextResources.aKF());
            else if (IsESSymbol(symName))  ApplyESPreset(ref rt, TextResources.aKf());
            else if (IsNQSymbol(symName))  ApplyNQPreset(ref rt, TextResources.aKG());
            else rt.Preset = TextResources.aKg();
        }

        // The overlay is keyed on the family name derived from the preset label. Both the explicit
        // CL label and the Auto CL label must resolve to the same family as aw(), or the overlay
        // silently stops applying. The same holds for the MNQ overlay below.
        if (ResolveCLProfile() == global::Model.CLProfileMode2.Conservative && ResolvePresetFamilyName(rt.Preset) == TextResources.aw())
            ApplyCLConservativeOverlay(ref rt);
        if (ResolveMNQProfile() == global::Model.MNQProfileMode2.Aggressive && ResolvePresetFamilyName(rt.Preset) == TextResources.Bg())
            ApplyMNQAggressiveOverlay(ref rt);
        // The overlays run after the preset, so their increments are added to whatever the preset
        // left. The one-minute overlay also appends to the preset label and policy summary after
        // ApplyDisplayPolicy.
        ApplyDisplayPolicy(ref rt);
        ApplyOneMinuteSuppressionOverlay(ref rt);
        ApplyStrongFailureLabelCollisionPolicy(ref rt);
        return rt;
    }

    private void ApplyOneMinuteSuppressionOverlay(ref global::App.Planning.PlanState rt)
    {
        var mode = ResolveOneMinuteSuppressionMode();
        bool suppressionActive = false;
        string suppressionReason = TextResources.aDE();

        switch (mode)
        {
            case global::Model.OneMinuteSuppressionMode.AlwaysOn:
                suppressionActive = true;
                suppressionReason = TextResources.aKH();
                break;
            case global::Model.OneMinuteSuppressionMode.Off:
                suppressionActive = false;
                suppressionReason = TextResources.aKh();
                break;
            // Any mode other than AlwaysOn or Off is treated as automatic detection.
            default:
                double runtimePrimaryMinutes = GetPrimaryBarMinutesForOverlay(out int runtimeNearOneMinutePairs, out int runtimeSampleCount, out string runtimeSource);
                // Auto mode suppresses only when the bar length is in (0, 1.2] minutes. It also
                // needs either chart metadata as the source, or at least half of the sampled pairs
                // near one minute, with a floor of two. For example, 7 samples need (7+1)/2 = 4
                // pairs, 2 samples need 2 pairs, and 0 samples can never pass.
                bool autoSuppression = runtimePrimaryMinutes > 0d
                    && runtimePrimaryMinutes <= 1.2d
                    && (string.Equals(runtimeSource, TextResources.aKI(), StringComparison.Ordinal)
                        || runtimeNearOneMinutePairs >= Math.Max(2, (runtimeSampleCount + 1) / 2));
                suppressionActive = autoSuppression;
                // Without a positive bar length there is nothing to judge, so the reason reports
                // the unknown state and suppression stays off.
                suppressionReason = runtimePrimaryMinutes > 0d
                    ? string.Equals(runtimeSource, TextResources.aKI(), StringComparison.Ordinal)
                        ? TextResources.aKJ() + (suppressionActive ? TextResources.aKj() : TextResources.aDE()) + TextResources.aKK() + runtimePrimaryMinutes.ToString(TextResources.bQ()) + TextResources.uD()
                        : TextResources.aKJ() + (suppressionActive ? TextResources.aKj() : TextResources.aDE()) + TextResources.cA() + runtimePrimaryMinutes.ToString(TextResources.bQ()) + TextResources.vq() + runtimeNearOneMinutePairs.ToString() + TextResources.CM() + runtimeSampleCount.ToString() + TextResources.eI()
                    : TextResources.aKi();
                break;
        }

        rt.OneMinuteSuppressionActive = suppressionActive;
        rt.OneMinuteSuppressionReason = suppressionReason;

        // When suppression is off, only the active flag and reason change, and all thresholds keep
        // their preset values.
        if (!suppressionActive)
            return;

        // The one-minute tightening raises each score threshold slightly and gives the middle band
        // one extra cooldown bar.
        rt.Preset += TextResources.aKk();
        rt.ActiveScore += 0.02;
        rt.ActiveScoreTop += 0.01;
        rt.ActiveScoreMiddle += 0.03;
        rt.ActiveScoreBottom += 0.01;
        rt.CooldownMiddle += 1;

        // Math.Min also caps the factor, so this can lower it. A preset value of 1.20 becomes
        // min(1.08, 1.23) = 1.08 rather than rising.
        rt.ConfirmedContinuationPromotionFactor = Math.Min(1.08, rt.ConfirmedContinuationPromotionFactor + 0.03);
        // This is capped at 1.0 like the next two lines, so a factor already above 1.0 is pulled
        // down to 1.0. The increment is BocpdDefaultHazardRateFast, not a literal.
        rt.RecentDisagreementPenaltyFactor = Math.Min(1.0, rt.RecentDisagreementPenaltyFactor + BocpdDefaultHazardRateFast);
        rt.RecentDecayPenaltyFactor = Math.Min(1.0, rt.RecentDecayPenaltyFactor + 0.02);
        rt.RecentNeutralConfidenceThreshold = Math.Min(1.0, rt.RecentNeutralConfidenceThreshold + 0.02);

        string overlaySummary = TextResources.aKL();
        // Null summaries restart from the same defaults used when the plan was built, and the
        // overlay summary is then appended to both texts.
        rt.StrongFailureAutoPolicySummary = (rt.StrongFailureAutoPolicySummary ?? TextResources.sC()) + overlaySummary;
        rt.StrongFailureAutoPolicyReason = (rt.StrongFailureAutoPolicyReason ?? TextResources.aKd()) + overlaySummary;
    }

    private double GetPrimaryBarMinutesForOverlay(out int nearOneMinutePairs, out int sampleCount, out string source)
    {
        if (TryGetPrimaryBarMinutesFromMetadata(out double metadataMinutes))
        {
            // Metadata is reported as one sample, near one minute when in (0, 1.2]. This keeps the
            // counts shaped like the estimated path for the reason text.
            nearOneMinutePairs = metadataMinutes > 0d && metadataMinutes <= 1.2d ? 1 : 0;
            sampleCount = metadataMinutes > 0d ? 1 : 0;
            // The auto-suppression check compares against this exact source tag to trust metadata
            // without a sample majority.
            source = TextResources.aKI();
            return metadataMinutes;
        }

        // Without metadata, bar length is estimated from history and tagged with a different
        // source.
        source = TextResources.aKl();
        return GetEstimatedPrimaryBarMinutes(out nearOneMinutePairs, out sampleCount);
    }

    private bool TryGetPrimaryBarMinutesFromMetadata(out double minutes)
    {
        minutes = 0d;

        object chart = CurrentChart;

        // Sources are tried in order: the chart object itself, this indicator's timeframe member,
        // then the chart's. The first conversion that succeeds wins, and a null chart simply fails
        // its step.
        if (TryGetMinutesFromMetadataObject(chart, 0, out minutes))
            return true;

        object indicatorTimeframe = GetReflectedPropertyValue(this, TextResources.sU()) as object;
        if (TryGetMinutesFromMetadataObject(indicatorTimeframe, 0, out minutes))
            return true;

        object chartTimeframe = chart != null ? GetReflectedPropertyValue(chart, TextResources.sU()) as object : null;
        return TryGetMinutesFromMetadataObject(chartTimeframe, 0, out minutes);
    }

    private static bool TryGetMinutesFromMetadataObject(object value, int depth, out double minutes)
    {
        minutes = 0d;
        // Recursion stops below depth 2, so the object and at most two levels of child members are
        // searched. This bounds the walk over object graphs that refer back to themselves.
        if (value == null || depth > 2)
            return false;

        if (TryConvertMetadataValueToMinutes(value, out minutes))
            return true;

        // Member names are tried in this order, and the first child that yields minutes wins. A
        // failed recursive call leaves minutes at 0.
        string[] candidateMembers =
        {
            TextResources.aDe(),
            TextResources.aKM(),
            TextResources.aKm(),
            TextResources.aKN(),
            TextResources.aKn(),
            TextResources.aKO(),
            TextResources.aKo(),
            TextResources.nI()
        };

        for (int i = 0; i < candidateMembers.Length; i++)
        {
            object child = GetReflectedPropertyValue(value, candidateMembers[i]);
            if (child == null)
                continue;
            if (TryGetMinutesFromMetadataObject(child, depth + 1, out minutes))
                return true;
        }

        return false;
    }
}
