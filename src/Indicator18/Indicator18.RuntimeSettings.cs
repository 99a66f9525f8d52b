/*
 * Turns the indicator's user inputs and session controls into the runtime state the signal engine
 * reads. The session helpers step or toggle the SessionLevelsHours text. They seed it from the
 * configured manual hours, then the last observed open and close stamps, then fixed defaults.
 * After every write they clear _vtCfgPollUtc and invalidate the settings cache.
 * ResolveRuntimeSettings clamps each input into a new PlanState, repairs inverted minimum and
 * maximum pairs, then applies in fixed order the instrument preset, the CL and MNQ overlays, the
 * display policy, the one-minute suppression overlay and the label collision policy. The
 * one-minute overlay judges bar length from chart metadata found by reflection, or else from a
 * history estimate.
 */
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
            // The open flag picks which of the two observed stamps is used, so one method serves
            // both ends of the session.
            var utc = open ? _vtLastOpenUtc : _vtLastCloseUtc;
            // MinValue is the "never observed" marker, and it maps to null like a failed
            // conversion.
            if (utc == DateTime.MinValue) return null;
            // VtSessions may return no container, and the null-conditional read on the next line
            // then leaves tz null as well.
            var sc = VtSessions();
            var tz = sc?.TimeZone;
            // With no sessions time zone, the UTC stamp's clock time is used unchanged. Seconds
            // are dropped so the seed is a whole minute.
            var local = tz != null ? TimeZoneInfo.ConvertTimeFromUtc(utc, tz) : utc;
            // The date part is dropped along with the seconds. A local time of 14:37:52 on any day
            // seeds 14:37:00, so a stamp from an earlier session still gives a usable clock time.
            return new TimeSpan(local.Hour, local.Minute, 0);
        }
        catch { return null; }
    }

    /// <summary>
    /// Moves one end of the session window by one minute, or sets it to setTo, then writes both
    /// ends back as one string. Both ends are seeded first, so the end that is not touched is
    /// rewritten with the value it already had.
    /// </summary>
    internal void VtQpStepSession(bool open, bool up, TimeSpan? setTo = null)
    {
        // Without a config nothing is seeded or written, so the step is dropped and
        // SessionLevelsHours keeps its old text.
        var c = VtConfig(); if (c == null) return;
        // Manual mode decides whether the configured session strings are trusted at all.
        bool manual = VtUseManualSession();
        TimeSpan seed;
        // In auto mode the configured open is ignored even when it parses, so stepping starts from
        // the observed session time. The fallback chain is configured, then observed, then a fixed
        // 08:00.
        if (!manual || !VtParseHm(c.ManualOpen(), out seed))
        { var s = VtQpSessionSeed(true); seed = s ?? new TimeSpan(8, 0, 0); }
        TimeSpan sCloseSeed;
        // The close falls back the same way. Its fixed default has the minute part taken from
        // LifecycleLookback, and TimeSpan carries minutes past 59 into the hour.
        if (!manual || !VtParseHm(c.ManualClose(), out sCloseSeed))
        { var s = VtQpSessionSeed(false); sCloseSeed = s ?? new TimeSpan(13, LifecycleLookback, 0); }

        // The step is a single minute either way. From a seed of 08:00, up gives 08:01 and down
        // gives 07:59.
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
        // Stepping 23:59 up gives 24:00, which equals day and becomes 00:00.
        if (seed >= day) seed -= day;
        // The close is wrapped on its own and never compared with the open. A window such as
        // 22:00-05:00 is kept as written and not reordered.
        if (sCloseSeed < TimeSpan.Zero) sCloseSeed += day;
        if (sCloseSeed >= day) sCloseSeed -= day;

        // The open and the close are each formatted with the TimeSpan format from
        // TextResources.aIc() and joined with a hyphen. Both ends are always written, even when
        // only one moved.
        SessionLevelsHours = seed.ToString(TextResources.aIc()) + "-" + sCloseSeed.ToString(TextResources.aIc());

        // Both session writers reset the poll stamp and the settings cache after writing the new
        // hours. A failing invalidation is swallowed so the written value stands.
        _vtCfgPollUtc = DateTime.MinValue;
        try { InvalidateSettingsCache(); } catch { }
    }

    /// <summary>
    /// Recomputed on every read rather than kept in a field. It reports the state that VtConfig and
    /// VtManualHours give at that moment.
    /// </summary>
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
        // A true wasAuto means the next state is manual, so explicit hours are written. A false
        // one writes the TextResources.aKc() text instead of hours.
        if (wasAuto)
        {
            // Going AUTO → MANUAL: snapshot the configured open and close, or the
            // last-observed open and close, so the visual does not jump.
            var cfgNow = VtConfig();
            // Both locals are definitely assigned on every path, by the parse calls' out
            // parameters or by the fallback block that overwrites them.
            TimeSpan so_, sc_;
            // Short-circuit evaluation means that if the config is missing or either time fails to
            // parse, both open and close are reseeded, even one that parsed. Unlike
            // VtQpStepSession, configured text is used here while still in auto mode.
            if (cfgNow == null || !VtParseHm(cfgNow.ManualOpen(), out so_) || !VtParseHm(cfgNow.ManualClose(), out sc_))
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

    /// <summary>
    /// Finds the lowest low and highest high of bars whose TimeLeft falls in [fromUtc, toUtc),
    /// reading newest first. For example, take bars at 09:00, 09:01 and 09:02 with lows 10, 9.5 and
    /// 9.8 and highs 10.4, 10.1 and 10.6, and a window of [09:00, 09:02). The 09:02 bar is skipped
    /// as not before toUtc, which gives pLo 9.5 and pHi 10.4. On false, callers should not rely on
    /// the out values, which may still hold the sentinels.
    /// </summary>
    private bool VtSessionPriceRange(DateTime fromUtc, DateTime toUtc,
        out double pLo, out double pHi)
    {
        // These sentinels guarantee that the check at the end fails unless some bar updated both
        // bounds.
        pLo = double.MaxValue; pHi = double.MinValue;
        try
        {
            // Without historical data the method returns at once, and the sentinels set above stay
            // in both outs.
            var hd = base.HistoricalData; if (hd == null) return false;
            // Count is read once before the loop, so bars appended while scanning are not visited.
            int n = hd.Count;
            // Two bounds limit the loop, the data count and VS_MAX_CAND. A window reaching deeper
            // than VS_MAX_CAND bars from the end is cut there, and the older bars in it are not
            // counted.
            for (int i = 0; i < n && i < VS_MAX_CAND; i++)
            {
                // Items that are not bars are skipped.
                var item = hd[i, SeekOriginHistory.End] as HistoryItemBar;
                if (item == null) continue;
                // TimeLeft is the bar's left edge, and the comparisons below treat it as a UTC
                // time like the window bounds.
                var utc = item.TimeLeft;
                // Bars are read from the newest backwards, so later bars are skipped and the first
                // bar before fromUtc ends the scan. The window is [fromUtc, toUtc), and at most
                // VS_MAX_CAND bars are examined.
                if (utc >= toUtc) continue;
                // Stopping here relies on the history being in time order, so that no bar older
                // than fromUtc can be followed by one inside the window.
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

    /// <summary>
    /// Scales a volume for display. The numeric format strings and the scale suffixes all come from
    /// TextResources, so only the thresholds and divisors are fixed here.
    /// </summary>
    private static string VtFmtVol(double v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Values of 1,000,000 and up are shown in millions and values of 1,000 and up in
        // thousands. For example, 1,500,000 is divided to 1.5 before formatting. Invariant culture
        // keeps the decimal point independent of the user's locale, and negatives fall through to
        // the plain format.
        if (v >= 1_000_000) return (v / 1_000_000).ToString(TextResources.af(), inv) + TextResources.aE();
        // For example, 2,500 is divided to 2.5, formatted with af() and suffixed with ae(). A
        // value of 999 falls through to the plain aF() format with no suffix.
        if (v >= 1_000) return (v / 1_000).ToString(TextResources.af(), inv) + TextResources.ae();
        return v.ToString(TextResources.aF(), inv);
    }

    /// <summary>
    /// Thin wrapper. The plan comes entirely from runtimeCoordinator.Evaluate for the given cursor,
    /// and no settings are resolved in this method.
    /// </summary>
    private global::Model.RuntimeUpdatePlan BuildRuntimeUpdatePlan(global::Model.BarCursor cursor)
    {
        return runtimeCoordinator.Evaluate(cursor);
    }


    /// <summary>
    /// Exposes the metadata bar-length lookup under the runtime-signature name. It returns false
    /// when none of the chart or timeframe sources converts to minutes.
    /// </summary>
    internal bool TryBuildRuntimeSignaturePrimaryBarMinutes(out double metadataMinutes)
    {
        return TryGetPrimaryBarMinutesFromMetadata(out metadataMinutes);
    }

    /// <summary>
    /// Exposes the history estimate, with the same near-one-minute pair count and sample count that
    /// the one-minute overlay uses for its majority rule.
    /// </summary>
    internal double BuildRuntimeSignatureEstimatedPrimaryBarMinutes(out int nearOneMinutePairs, out int sampleCount)
    {
        return GetEstimatedPrimaryBarMinutes(out nearOneMinutePairs, out sampleCount);
    }

    // Signal engine inputs read by ResolveRuntimeSettings; the runtime signature hashes them too.
    [InputParameter("Bars required before signals", 2400, 2, 1000, 1, 0)] public int BarsRequired = 20;
    /// <summary>
    /// Each InputParameter gives the label, a sort index, then the minimum, maximum, increment and
    /// decimal places. Sort indices are shared in pairs, and the field initializer is the default
    /// before any user edit.
    /// </summary>
    [InputParameter("Min bias delta %", 2400, 0, 100, 0.5, 1)] public double MinBiasDeltaPercent = 8;
    [InputParameter("Min abs delta % (weak)", 2401, 0, 100, 0.5, 1)] public double MinAbsDeltaPercentWeak = 10;
    [InputParameter("Min abs delta % (strong)", 2401, 0, 100, 0.5, 1)] public double MinAbsDeltaPercentStrong = 20;
    [InputParameter("Min basis ratio %", 2402, 0, 100, 1, 0)] public double MinBasisRatioPercent = 55;
    [InputParameter("Min body %", 2402, 0, 100, 1, 0)] public double MinBodyPercent = 30;
    [InputParameter("Wick reversal %", 2403, 0, 100, 1, 0)] public double WickReversalPercent = 40;
    [InputParameter("Absorption opposite delta %", 2403, 0, 100, 0.5, 1)] public double AbsorptionOppositeDeltaPercent = 15;
    /// <summary>
    /// From here the factors are ratios on a 0 to 1 scale, not percentages like the delta, basis
    /// and body inputs above. ResolveRuntimeSettings copies both without clamping.
    /// </summary>
    [InputParameter("Score decay factor", 2404, 0, 1, 0.01, 2)] public double DecayFactor = 0.85;
    [InputParameter("Opposite-side damp factor", 2404, 0, 1, 0.01, 2)] public double OppositeDampFactor = 0.5;
    /// <summary>
    /// The unbanded threshold and the top, middle and bottom band thresholds are copied to the plan
    /// unclamped. Only the attribute range of 0 to 2 bounds them.
    /// </summary>
    [InputParameter("Active score threshold", 2405, 0, 2, 0.01, 2)] public double ActiveScoreThreshold = 0.55;
    [InputParameter("Active score threshold (top band)", 2405, 0, 2, 0.01, 2)] public double TopActiveScoreThreshold = 0.55;
    [InputParameter("Active score threshold (middle band)", 2406, 0, 2, 0.01, 2)] public double MiddleActiveScoreThreshold = 0.6;
    [InputParameter("Active score threshold (bottom band)", 2406, 0, 2, 0.01, 2)] public double BottomActiveScoreThreshold = 0.55;
    [InputParameter("Strong score threshold", 2407, 0, 2, 0.01, 2)] public double StrongScoreThreshold = 0.75;
    [InputParameter("Strong score threshold (top band)", 2407, 0, 2, 0.01, 2)] public double TopStrongScoreThreshold = 0.75;
    [InputParameter("Strong score threshold (middle band)", 2408, 0, 2, 0.01, 2)] public double MiddleStrongScoreThreshold = 0.8;
    [InputParameter("Strong score threshold (bottom band)", 2408, 0, 2, 0.01, 2)] public double BottomStrongScoreThreshold = 0.75;
    [InputParameter("Failure flip ratio", 2409, 0, 2, 0.01, 2)] public double FailureFlipRatio = 0.6;
    [InputParameter("Signal line length (bars)", 2409, 1, 50, 1, 0)] public int SignalLineBars = 3;
    /// <summary>
    /// Cooldowns are counted in bars and copied unclamped. The middle band's default is one higher
    /// than the others, and the one-minute overlay adds one more bar to it.
    /// </summary>
    [InputParameter("Cooldown bars (top band)", 2410, 0, 50, 1, 0)] public int TopCooldownBars = 3;
    [InputParameter("Cooldown bars (middle band)", 2410, 0, 50, 1, 0)] public int MiddleCooldownBars = 4;
    [InputParameter("Cooldown bars (bottom band)", 2411, 0, 50, 1, 0)] public int BottomCooldownBars = 3;
    [InputParameter("Strong alert cooldown bars", 2411, 0, 100, 1, 0)] public int StrongAlertCooldownBars = 8;
    /// <summary>
    /// The display and alert switches are copied to the plan as they are. The separate weak display
    /// mode comes from ResolveWeakDisplayMode, not from these flags.
    /// </summary>
    [InputParameter("Show weak signal labels", 2412)] public bool ShowWeakLabels = false;
    [InputParameter("Show weak summary in panel", 2412)] public bool ShowWeakSummaryInPanel = true;
    [InputParameter("Show strong summary in panel", 2413)] public bool ShowStrongSummaryInPanel = true;
    [InputParameter("Strong signal alerts", 2413)] public bool EnableStrongAlerts = true;
    /// <summary>
    /// Stored as the variant's integer. ResolveStrongFailureConflictPolicy turns it into the policy
    /// the plan holds, and its ToString text fills the policy name.
    /// </summary>
    [InputParameter("Strong/failure conflict policy", 2414, variants: new object[] { "Off", 0, "Strong wins", 1, "Failure wins", 2, "Balanced", 3 })] public int StrongFailureConflictPolicyMode = 0;
    [InputParameter("Avoid strong/failure label collisions", 2414)] public bool EnableStrongFailureLabelCollisionAvoidance = true;
    /// <summary>
    /// The plan gives the collision settings lower bounds only. The step factor, minimum step and
    /// padding have a floor of 0, the maximum steps have a floor of 1, and the attribute maxima are
    /// not applied.
    /// </summary>
    [InputParameter("Label collision step factor", 2415, 0, 5, 0.1, 1)] public double StrongFailureLabelCollisionStepFactor = 1.2;
    [InputParameter("Label collision min step (ticks)", 2415, 0, 50, 1, 0)] public int StrongFailureLabelCollisionMinStepTicks = 2;
    [InputParameter("Label collision max steps", 2416, 1, 20, 1, 0)] public int StrongFailureLabelCollisionMaxSteps = 6;
    [InputParameter("Label collision padding (px)", 2416, 0, 50, 1, 0)] public int StrongFailureLabelCollisionPaddingPixels = 4;
    /// <summary>
    /// The plan enforces only the lower bound of 100 here, not the 20000 maximum.
    /// </summary>
    [InputParameter("Max snapshot history", 2417, 100, 20000, 100, 0)] public int MaxSnapshotHistory = 2000;
    [InputParameter("Recent memory lookback bars", 2417, 1, 200, 1, 0)] public int RecentSnapshotMemoryLookbackBars = 12;
    /// <summary>
    /// Clamped in the plan to [0.5, 0.99], the same range as this attribute. The transition
    /// threshold below gets only a floor of 0.05.
    /// </summary>
    [InputParameter("Recent memory decay", 2418, 0.5, 0.99, 0.01, 2)] public double RecentSnapshotMemoryDecay = 0.85;
    [InputParameter("Recent transition threshold", 2418, 0.05, 2, 0.01, 2)] public double RecentSnapshotTransitionThreshold = 0.35;
    /// <summary>
    /// The exhaustion threshold gets only a floor of 0 in the plan, so values above the attribute
    /// maximum of 2 pass through.
    /// </summary>
    [InputParameter("Recent exhaustion threshold", 2419, 0, 2, 0.01, 2)] public double RecentSnapshotExhaustionThreshold = 0.6;
    [InputParameter("Recent transition state", 2419)] public bool EnableRecentSnapshotTransitionState = true;
    [InputParameter("Transition signal gating", 2420)] public bool EnableTransitionSignalGating = true;
    [InputParameter("Transition strength promotion", 2420)] public bool EnableTransitionStrengthPromotion = true;
    [InputParameter("Suppress counter-spike signals", 2421)] public bool SuppressCounterSpikeSignals = true;
    [InputParameter("Cap strong while transition pending", 2421)] public bool CapPendingTransitionStrong = true;
    /// <summary>
    /// Both promotion factors get only a floor of 0.5 in the plan. When one-minute suppression is
    /// active, the continuation factor is further capped at 1.08.
    /// </summary>
    [InputParameter("Confirmed transition promotion factor", 2422, 0.5, 3, 0.01, 2)] public double ConfirmedTransitionPromotionFactor = 1.1;
    [InputParameter("Confirmed continuation promotion factor", 2422, 0.5, 3, 0.01, 2)] public double ConfirmedContinuationPromotionFactor = 1.05;
    [InputParameter("Recent memory score modulation", 2423)] public bool EnableRecentMemoryScoreModulation = true;
    /// <summary>
    /// The modulation weight is clamped to [0.05, 1], matching the attribute range.
    /// </summary>
    [InputParameter("Recent modulation weight", 2423, 0.05, 1, 0.01, 2)] public double RecentScoreModulationWeight = 0.35;
    /// <summary>
    /// The five recent boost, penalty and bonus factors get only a floor of 0 in the plan, and
    /// their attribute maximum of 1 is not applied there.
    /// </summary>
    [InputParameter("Recent agreement boost", 2424, 0, 1, 0.01, 2)] public double RecentAgreementBoostFactor = 0.1;
    [InputParameter("Recent disagreement penalty", 2424, 0, 1, 0.01, 2)] public double RecentDisagreementPenaltyFactor = 0.15;
    [InputParameter("Recent continuation bonus", 2425, 0, 1, 0.01, 2)] public double RecentHysteresisContinuationBonus = 0.05;
    [InputParameter("Recent flip penalty", 2425, 0, 1, 0.01, 2)] public double RecentHysteresisFlipPenalty = 0.08;
    [InputParameter("Recent decay penalty", 2426, 0, 1, 0.01, 2)] public double RecentDecayPenaltyFactor = 0.1;
    [InputParameter("Recent neutral confidence threshold", 2426, 0, 1, 0.01, 2)] public double RecentNeutralConfidenceThreshold = 0.35;
    /// <summary>
    /// The minimum score factor is clamped to [0.3, 1] and the maximum only raised to at least 1.
    /// If the minimum ever exceeds the maximum, ResolveRuntimeSettings raises the maximum to match.
    /// </summary>
    [InputParameter("Recent min score factor", 2427, 0.3, 1, 0.01, 2)] public double RecentMinScoreFactor = 0.8;
    [InputParameter("Recent max score factor", 2427, 1, 3, 0.01, 2)] public double RecentMaxScoreFactor = 1.2;
    [InputParameter("Mode-conditioned blend", 2428)] public bool EnableModeConditionedBlend = true;
    /// <summary>
    /// The blend weight is clamped to [0.05, 1]. The four mode factors that follow get only a floor
    /// of 0.
    /// </summary>
    [InputParameter("Mode blend weight", 2428, 0.05, 1, 0.01, 2)] public double ModeBlendWeight = 0.35;
    [InputParameter("Mode leak factor", 2429, 0, 2, 0.01, 2)] public double ModeLeakFactor = 0.15;
    [InputParameter("Mode agreement factor", 2429, 0, 2, 0.01, 2)] public double ModeAgreementFactor = 0.1;
    [InputParameter("Mode strength factor", 2430, 0, 2, 0.01, 2)] public double ModeStrengthFactor = 0.1;
    [InputParameter("Mode clarity factor", 2430, 0, 2, 0.01, 2)] public double ModeClarityFactor = 0.1;
    /// <summary>
    /// The mode minimum is clamped to [0.3, 1.2] and the mode maximum has a floor of 1.0. The two
    /// ranges overlap, so a pair such as 1.15 and 1.05 is possible and is repaired after clamping.
    /// </summary>
    [InputParameter("Mode min score factor", 2431, 0.3, 1.2, 0.01, 2)] public double ModeMinScoreFactor = 0.85;
    [InputParameter("Mode max score factor", 2431, 1, 3, 0.01, 2)] public double ModeMaxScoreFactor = 1.15;
    /// <summary>
    /// Clamp01 bounds this to the 0 to 1 range, the same as the attribute.
    /// </summary>
    [InputParameter("Strong/failure auto clarity threshold", 2432, 0, 1, 0.01, 2)] public double StrongFailureAutoClarityThreshold = 0.6;
    [InputParameter("Live preview on chart", 2432)] public bool ShowLivePreviewOnChart = true;
    [InputParameter("Live preview in panel", 2433)] public bool ShowLivePreviewInPanel = true;
    [InputParameter("Live preview arrows only", 2433)] public bool PreviewArrowsOnly = false;
    /// <summary>
    /// The opacity is clamped to [10, 100] percent in the plan and copied under the same name.
    /// </summary>
    [InputParameter("Live preview opacity %", 2434, 10, 100, 5, 0)] public int PreviewOpacityPercent = 55;
    /// <summary>
    /// In the plan this switch becomes AlertOnLivePreview.
    /// </summary>
    [InputParameter("Live preview alerts", 2434)] public bool EnableLivePreviewAlerts = false;
    [InputParameter("True MTF fusion", 2435)] public bool EnableTrueMtfFusion = true;
    [InputParameter("Compact storm tags", 2435)] public bool ShowCompactStormTags = true;
    [InputParameter("Hold preview on operational storm", 2436)] public bool HoldPreviewOnOperationalStorm = true;
    [InputParameter("Mute preview alerts on operational storm", 2436)] public bool MutePreviewAlertsOnOperationalStorm = true;
    /// <summary>
    /// Both recovery times are clamped in the plan to [0, LifecycleLookback] rather than to the 120
    /// shown in the attribute.
    /// </summary>
    [InputParameter("Preview storm recovery (min)", 2437, 0, 120, 1, 0)] public int PreviewOperationalRecoveryMinutes = 5;
    [InputParameter("Preview alert storm recovery (min)", 2437, 0, 120, 1, 0)] public int PreviewAlertOperationalRecoveryMinutes = 10;
    /// <summary>
    /// The freshness penalty is clamped to [0, 0.8]. The maximum lag gets only a floor of 0.5.
    /// </summary>
    [InputParameter("MTF freshness penalty per lag bar", 2438, 0, 0.8, 0.01, 2)] public double MtfFreshnessPenaltyPerLagBar = 0.15;
    [InputParameter("MTF max lag bars", 2438, 0.5, 20, 0.5, 1)] public double MtfMaxLagBars = 2;
    [InputParameter("MTF favour higher-timeframe consensus", 2439)] public bool MtfFavorHigherTimeframeConsensus = true;
    /// <summary>
    /// The consensus floor is clamped to [0.1, 1.5], the same range as the attribute.
    /// </summary>
    [InputParameter("MTF higher-timeframe consensus floor", 2439, 0.1, 1.5, 0.05, 2)] public double MtfHigherTimeframeConsensusFloor = 0.6;
    /// <summary>
    /// The 1m, 5m and 15m rewind depths are each clamped to [4, 120]. The wide multiplier is
    /// clamped to [1, 4] and the maximum depth to [8, 200], each on its own.
    /// </summary>
    [InputParameter("MTF tail rewind bars (1m)", 2440, 4, 120, 1, 0)] public int MtfTailRewindBars1m = 30;
    [InputParameter("MTF tail rewind bars (5m)", 2440, 4, 120, 1, 0)] public int MtfTailRewindBars5m = 12;
    [InputParameter("MTF tail rewind bars (15m)", 2441, 4, 120, 1, 0)] public int MtfTailRewindBars15m = 8;
    [InputParameter("MTF wide rewind multiplier", 2441, 1, 4, 0.1, 1)] public double MtfWideTailRewindMultiplier = 2;
    [InputParameter("MTF tail rewind max bars", 2442, 8, 200, 1, 0)] public int MtfTailRewindMaxBars = 90;
    /// <summary>
    /// Clamp01 bounds the damping strength to [0, 1].
    /// </summary>
    [InputParameter("MTF storm damping strength", 2442, 0, 1, 0.05, 2)] public double MtfStormDampingStrength = 0.5;
    /// <summary>
    /// The plan's upper bound for this is DomSvaDiskCap, not the 12 given here. The per-frame
    /// threshold below is clamped to [1, 8].
    /// </summary>
    [InputParameter("MTF storm recent threshold", 2443, 1, 12, 1, 0)] public int MtfStormRecentThreshold = 4;
    [InputParameter("MTF storm per-frame threshold", 2443, 1, 8, 1, 0)] public int MtfStormPerFrameThreshold = 2;
    [InputParameter("Composite LVN", 2444)] public bool EnableCompositeLvn = true;
    /// <summary>
    /// The three day counts are each clamped to [2, 20] on their own, and no ordering between fast,
    /// default and slow is imposed.
    /// </summary>
    [InputParameter("Composite days", 2444, 2, 20, 1, 0)] public int CompositeDays = 5;
    [InputParameter("Fast composite days", 2445, 2, 20, 1, 0)] public int FastCompositeDays = 3;
    [InputParameter("Slow composite days", 2445, 2, 20, 1, 0)] public int SlowCompositeDays = 10;
    /// <summary>
    /// The bracket length feeds the plan field CompositeRTHHours, clamped to [5,
    /// MicroLogHeartbeatIntervalSec].
    /// </summary>
    [InputParameter("TPO bracket (min)", 2446, 5, 60, 5, 0)] public int TpoBracketMinutes = 30;
    /// <summary>
    /// This feeds the plan field LvnPriceBandTicks, clamped to [1, 8].
    /// </summary>
    [InputParameter("LVN price bin (ticks)", 2446, 1, 8, 1, 0)] public int PriceBinTicks = 2;
    [InputParameter("LVN local window (ticks)", 2447, 1, 20, 1, 0)] public int LvnLocalWindowTicks = 4;
    [InputParameter("LVN pocket merge (ticks)", 2447, 1, 20, 1, 0)] public int LvnPocketMergeTicks = 3;
    [InputParameter("LVN volume percentile max", 2448, 0.05, 0.5, 0.01, 2)] public double LvnVolumePercentileMax = 0.2;
    [InputParameter("LVN TPO percentile max", 2448, 0.05, 0.5, 0.01, 2)] public double LvnTpoPercentileMax = 0.25;
    /// <summary>
    /// The valley depth is clamped to [0.05, 1] and the persistence to [1, 10] days.
    /// </summary>
    [InputParameter("LVN min valley depth", 2449, 0.05, 1, 0.01, 2)] public double LvnMinValleyDepth = 0.3;
    [InputParameter("LVN min persistence days", 2449, 1, 10, 1, 0)] public int LvnMinPersistenceDays = 2;
    [InputParameter("LVN requires real volume analysis", 2450)] public bool LvnRequireRealVolumeAnalysis = false;
    [InputParameter("LVN single-print boost", 2450)] public bool LvnSinglePrintBoostEnabled = true;
    /// <summary>
    /// The single-print boost is clamped to [0, 0.5] whether or not its switch is on.
    /// </summary>
    [InputParameter("LVN single-print boost amount", 2451, 0, 0.5, 0.01, 2)] public double LvnSinglePrintBoost = 0.15;
    [InputParameter("LVN Bayesian persistence", 2451)] public bool LvnBayesianPersistenceEnabled = true;
    /// <summary>
    /// The Bayesian alpha and beta are each clamped to [0.5, ModeTransitionDelta] rather than to
    /// the attribute maximum of 10.
    /// </summary>
    [InputParameter("LVN Bayesian prior alpha", 2452, 0.5, 10, 0.5, 1)] public double LvnBayesianPriorAlpha = 2;
    [InputParameter("LVN Bayesian prior beta", 2452, 0.5, 10, 0.5, 1)] public double LvnBayesianPriorBeta = 2;
    [InputParameter("LVN user pattern boost", 2453)] public bool LvnUserPatternBoostEnabled = false;
    [InputParameter("LVN user pattern acceptance boost", 2453, 0, 0.5, 0.01, 2)] public double LvnUserPatternAcceptanceBoost = 0.1;
    /// <summary>
    /// The plan raises the maximum height to at least the minimum plus one tick. For example, a
    /// minimum of 30 with a maximum of 24 gives a maximum of 31.
    /// </summary>
    [InputParameter("LVN user pattern min height (ticks)", 2454, 1, 200, 1, 0)] public double LvnUserPatternHeightMinTicks = 4;
    [InputParameter("LVN user pattern max height (ticks)", 2454, 2, 400, 1, 0)] public double LvnUserPatternHeightMaxTicks = 24;
    /// <summary>
    /// The node and event weights are clamped to [0, 1.5], and both promotion thresholds to [0.2,
    /// 1].
    /// </summary>
    [InputParameter("LVN node weight", 2455, 0, 1.5, 0.05, 2)] public double LvnNodeWeight = 1;
    [InputParameter("LVN event weight", 2455, 0, 1.5, 0.05, 2)] public double LvnEventWeight = 0.8;
    [InputParameter("LVN transit promotion threshold", 2456, 0.2, 1, 0.05, 2)] public double LvnTransitPromotionThreshold = 0.6;
    [InputParameter("LVN reclaim promotion threshold", 2456, 0.2, 1, 0.05, 2)] public double LvnReclaimPromotionThreshold = 0.6;
    [InputParameter("Draw nearest composite LVN", 2457)] public bool DrawNearestCompositeLvn = true;
    [InputParameter("LVN canonical POC ratio", 2457, 0.05, 0.5, 0.01, 2)] public double LvnCanonicalPocRatio = 0.25;
    [InputParameter("LVN canonical HVN ratio", 2458, 0.2, 1, 0.01, 2)] public double LvnCanonicalHvnRatio = 0.6;
    [InputParameter("LVN canonical local window", 2458, 1, 10, 1, 0)] public int LvnCanonicalLocalWindow = 3;
    /// <summary>
    /// Clamped in the plan to [1, MicroLogHeartbeatIntervalSec]. The POC distance two lines down
    /// uses LifecycleLookback as its upper bound.
    /// </summary>
    [InputParameter("LVN canonical HVN proximity (ticks)", 2459, 1, 60, 1, 0)] public int LvnCanonicalHvnProximityTicks = 8;
    [InputParameter("LVN canonical VA tolerance", 2459, 0, 0.2, 0.01, 2)] public double LvnCanonicalVaTolerance = 0.05;
    [InputParameter("LVN canonical POC distance (ticks)", 2460, 1, 100, 1, 0)] public int LvnCanonicalPocDistanceTicks = 6;
    /// <summary>
    /// The pocket centre penalty is clamped to [0, 5] in the plan.
    /// </summary>
    [InputParameter("L2/S2 LVN pocket centre penalty", 2460, 0, 5, 0.1, 1)] public double L2S2LvnPocketCenterPenalty = 0.5;
    [InputParameter("Adaptive LVN", 2461)] public bool AdaptiveLvnEnabled = false;
    /// <summary>
    /// The price window is clamped to [20, 500] ticks and the overlap ratio to [0, 1].
    /// </summary>
    [InputParameter("Adaptive LVN price window (ticks)", 2461, 20, 500, 10, 0)] public int AdaptiveLvnPriceWindowTicks = 120;
    [InputParameter("Adaptive LVN min overlap ratio", 2462, 0, 1, 0.05, 2)] public double AdaptiveLvnMinOverlapRatio = 0.5;
    /// <summary>
    /// The stored variant integer is clamped to [0, 3] in the plan, so an out-of-range stored value
    /// maps to the nearest end.
    /// </summary>
    [InputParameter("LVN render source", 2462, variants: new object[] { "Unified", 0, "Fast", 1, "Slow", 2, "Anchored", 3 })] public int LvnRenderSource = 0;
    /// <summary>
    /// The three unified weights are clamped to [0, 1] separately and not normalised. The defaults
    /// 0.4, 0.4 and 0.2 happen to sum to one.
    /// </summary>
    [InputParameter("Unified LVN weight (fast)", 2463, 0, 1, 0.05, 2)] public double LvnUnifiedWeightFast = 0.4;
    [InputParameter("Unified LVN weight (slow)", 2463, 0, 1, 0.05, 2)] public double LvnUnifiedWeightSlow = 0.4;
    [InputParameter("Unified LVN weight (anchored)", 2464, 0, 1, 0.05, 2)] public double LvnUnifiedWeightAnchored = 0.2;
    [InputParameter("C4 uncertainty gate", 2464)] public bool C4UncertaintyGateEnabled = false;
    /// <summary>
    /// The bandwidth is clamped to [0.05, 1] and the effective sample count to [1, 100].
    /// </summary>
    [InputParameter("C4 max relative bandwidth", 2465, 0.05, 1, 0.01, 2)] public double C4MaxRelativeBandwidth = 0.35;
    [InputParameter("C4 min effective samples", 2465, 1, 100, 1, 0)] public int C4MinEffectiveSamples = 20;
    [InputParameter("P2 avoidance", 2466)] public bool P2AvoidanceEnabled = false;
    [InputParameter("P2 avoidance weight", 2466, 0, 0.5, 0.01, 2)] public double P2AvoidanceWeight = 0.15;
    /// <summary>
    /// The sample count is clamped to [5, 200]. The plan's P2ConfluenceWeightDelta always starts at
    /// 0, whatever these inputs are.
    /// </summary>
    [InputParameter("P2 min samples per bin", 2467, 5, 200, 1, 0)] public int P2MinSamplesPerBin = 30;
    [InputParameter("Composite LVN in panel", 2467)] public bool ShowCompositeLvnInPanel = true;
    [InputParameter("Compact composite line", 2468)] public bool ShowCompactCompositeLine = true;
    /// <summary>
    /// Each of the five composite shape settings is clamped to its own attribute range in the plan.
    /// </summary>
    [InputParameter("Composite VA overlap min", 2468, 0.1, 1, 0.05, 2)] public double CompositeValueAreaOverlapMin = 0.5;
    [InputParameter("Composite POC drift max (widths)", 2469, 0.1, 2, 0.05, 2)] public double CompositePocDriftMaxWidth = 0.75;
    [InputParameter("Composite range anomaly threshold", 2469, 1, 4, 0.1, 1)] public double CompositeRangeAnomalyThreshold = 1.8;
    [InputParameter("Composite range anomaly penalty", 2470, 0, 0.5, 0.01, 2)] public double CompositeRangeAnomalyPenaltyWeight = 0.2;
    [InputParameter("Composite pocket confluence boost", 2470, 0, 0.5, 0.01, 2)] public double CompositePocketConfluenceBoost = 0.1;
    [InputParameter("Anchored composite", 2471)] public bool EnableAnchoredComposite = true;
    /// <summary>
    /// The maximum days are clamped to [2, 10], the minimum sessions to [1, 5] and the break
    /// overlap to [0.05, 0.8].
    /// </summary>
    [InputParameter("Anchored composite max days", 2471, 2, 10, 1, 0)] public int AnchoredCompositeMaxDays = 5;
    [InputParameter("Anchored composite min sessions", 2472, 1, 5, 1, 0)] public int AnchoredCompositeMinSessions = 2;
    [InputParameter("Anchored composite break overlap max", 2472, 0.05, 0.8, 0.05, 2)] public double AnchoredCompositeBreakOverlapMax = 0.35;
    /// <summary>
    /// The plan clamps this between IcebergIntervalCvThreshold and FuelBurstCollapseRatio, not
    /// between the 0.4 and 2.5 of the attribute.
    /// </summary>
    [InputParameter("Anchored composite break drift min", 2473, 0.4, 2.5, 0.05, 2)] public double AnchoredCompositeBreakDriftMin = 1;
    [InputParameter("Manual anchored composite", 2473)] public bool UseManualAnchoredComposite = false;
    /// <summary>
    /// The manual anchors are packed integers, a date as yyyymmdd and a time as hhmm. All six are
    /// copied to the plan as stored, and 0 is every slot's default.
    /// </summary>
    [InputParameter("Manual anchor date (yyyymmdd)", 2474, 0, 99991231, 1, 0)] public int AnchoredCompositeManualDateYmd = 0;
    [InputParameter("Manual anchor time (hhmm)", 2474, 0, 2359, 1, 0)] public int AnchoredCompositeManualTimeHhmm = 0;
    [InputParameter("Manual anchor 2 date (yyyymmdd)", 2475, 0, 99991231, 1, 0)] public int AnchoredCompositeManualDateYmd2 = 0;
    [InputParameter("Manual anchor 2 time (hhmm)", 2475, 0, 2359, 1, 0)] public int AnchoredCompositeManualTimeHhmm2 = 0;
    [InputParameter("Manual anchor 3 date (yyyymmdd)", 2476, 0, 99991231, 1, 0)] public int AnchoredCompositeManualDateYmd3 = 0;
    [InputParameter("Manual anchor 3 time (hhmm)", 2476, 0, 2359, 1, 0)] public int AnchoredCompositeManualTimeHhmm3 = 0;
    [InputParameter("Hybrid manual/frozen guidance", 2477)] public bool EnableHybridManualFrozenGuidance = false;
    [InputParameter("Hybrid: prefer anchor regime", 2477)] public bool HybridFrozenPreferAnchorRegime = true;
    /// <summary>
    /// The minimum sessions are clamped to [1, 6], and the boost and penalty to [0, 0.5].
    /// </summary>
    [InputParameter("Hybrid anchor min sessions", 2478, 1, 6, 1, 0)] public int HybridFrozenAnchorMinSessions = 2;
    [InputParameter("Hybrid manual anchor boost", 2478, 0, 0.5, 0.01, 2)] public double HybridFrozenManualAnchorBoost = 0.1;
    [InputParameter("Hybrid pre-anchor penalty", 2479, 0, 0.5, 0.01, 2)] public double HybridFrozenPreAnchorPenalty = 0.1;
    [InputParameter("Auto anchored guidance", 2479)] public bool EnableAutoAnchoredGuidance = true;
    /// <summary>
    /// The candidate count is clamped to [1, 6] and the quality floor to [0.2, 0.95].
    /// </summary>
    [InputParameter("Auto anchored max candidates", 2480, 1, 6, 1, 0)] public int AutoAnchoredGuidanceMaxCandidates = 3;
    /// <summary>
    /// The lower bound in the plan is IcebergIntervalCvThreshold, the same constant that caps the
    /// migration boost below.
    /// </summary>
    [InputParameter("Auto anchored break score min", 2480, 0.4, 0.95, 0.05, 2)] public double AutoAnchoredBreakScoreMin = 0.6;
    [InputParameter("Auto anchored quality floor", 2481, 0.2, 0.95, 0.05, 2)] public double AutoAnchoredQualityFloor = 0.5;
    [InputParameter("Auto anchored migration boost", 2481, 0, 0.4, 0.01, 2)] public double AutoAnchoredMigrationBoost = 0.1;
    [InputParameter("Draw composite LVN pocket zone", 2482)] public bool DrawCompositeLvnPocketZone = true;
    /// <summary>
    /// Clamped in the plan to [5, MicroLogHeartbeatIntervalSec]. The minimum pocket quality below
    /// is clamped to [0.1, 1].
    /// </summary>
    [InputParameter("LVN pocket zone opacity %", 2482, 5, 60, 5, 0)] public int CompositeLvnPocketZoneOpacityPercent = 20;
    [InputParameter("LVN pocket min quality", 2483, 0.1, 1, 0.05, 2)] public double CompositeLvnMinPocketQuality = 0.5;
    [InputParameter("Composite storm damping strength", 2483, 0, 1, 0.05, 2)] public double CompositeStormDampingStrength = 0.5;
    /// <summary>
    /// The recent threshold's plan upper bound is DomSvaDiskCap, and the full or empty threshold is
    /// clamped to [1, 8].
    /// </summary>
    [InputParameter("Composite storm recent threshold", 2484, 1, 12, 1, 0)] public int CompositeStormRecentThreshold = 4;
    [InputParameter("Composite storm full/empty threshold", 2484, 1, 8, 1, 0)] public int CompositeStormFullOrEmptyThreshold = 2;
    [InputParameter("Frozen/live composite workflow", 2485)] public bool EnableFrozenLiveCompositeWorkflow = true;
    [InputParameter("Live developing composite map", 2485)] public bool ShowLiveDevelopingCompositeMap = true;
    /// <summary>
    /// The promotion and IB minutes are each clamped to [15, 240].
    /// </summary>
    [InputParameter("Live map promote min (min)", 2486, 15, 240, 5, 0)] public int LiveMapPromoteMinMinutes = 60;
    [InputParameter("Live map IB (min)", 2486, 15, 240, 5, 0)] public int LiveMapIbMinutes = 60;
    /// <summary>
    /// In the plan, the brackets and the retest touches are capped by DomSvaDiskCap, and the VA
    /// stable ticks by SwingLegLookback. The promotion score below uses IcebergIntervalCvThreshold
    /// as its floor.
    /// </summary>
    [InputParameter("Live map IB min brackets", 2487, 1, 12, 1, 0)] public int LiveMapIbMinBrackets = 2;
    [InputParameter("Live map POC stable (ticks)", 2487, 1, 20, 1, 0)] public int LiveMapPocStableTicks = 4;
    [InputParameter("Live map VA stable (ticks)", 2488, 1, 40, 1, 0)] public int LiveMapVaStableTicks = 8;
    [InputParameter("Live map stable hits required", 2488, 1, 10, 1, 0)] public int LiveMapStableHitsRequired = 3;
    [InputParameter("Live map retest touches required", 2489, 0, 12, 1, 0)] public int LiveMapRetestTouchesRequired = 1;
    [InputParameter("Live map promotion score threshold", 2489, 0.4, 1, 0.05, 2)] public double LiveMapPromotionScoreThreshold = 0.65;
    [InputParameter("Draw frozen composite backdrop", 2490)] public bool DrawFrozenCompositeBackdrop = true;
    [InputParameter("Draw live composite overlay", 2490)] public bool DrawLiveCompositeOverlay = true;
    [InputParameter("Use promoted live composite as primary", 2491)] public bool UsePromotedLiveCompositeAsPrimary = false;
    [InputParameter("Live map migration override", 2491)] public bool EnableLiveMapMigrationOverride = true;
    [InputParameter("Contextual frozen scoring", 2492)] public bool EnableContextualFrozenScoring = true;
    /// <summary>
    /// The nine contextual weights are each clamped to [0, 0.3] and not normalised. The inclusion
    /// floor after them is clamped to [0.3, 0.95].
    /// </summary>
    [InputParameter("Frozen scoring: event penalty", 2492, 0, 0.3, 0.01, 2)] public double ContextualFrozenEventPenaltyWeight = 0.1;
    [InputParameter("Frozen scoring: migration boost", 2493, 0, 0.3, 0.01, 2)] public double ContextualFrozenMigrationBoostWeight = 0.1;
    [InputParameter("Frozen scoring: shape compatibility", 2493, 0, 0.3, 0.01, 2)] public double ContextualFrozenShapeCompatibilityWeight = 0.1;
    [InputParameter("Frozen scoring: LVN quality", 2494, 0, 0.3, 0.01, 2)] public double ContextualFrozenLvnQualityWeight = 0.1;
    [InputParameter("Frozen scoring: session quality", 2494, 0, 0.3, 0.01, 2)] public double ContextualFrozenSessionQualityWeight = 0.1;
    [InputParameter("Frozen scoring: auction quality", 2495, 0, 0.3, 0.01, 2)] public double ContextualFrozenAuctionQualityWeight = 0.1;
    [InputParameter("Frozen scoring: overnight penalty", 2495, 0, 0.3, 0.01, 2)] public double ContextualFrozenOvernightPenaltyWeight = 0.1;
    [InputParameter("Frozen scoring: narrative", 2496, 0, 0.3, 0.01, 2)] public double ContextualFrozenNarrativeWeight = 0.1;
    [InputParameter("Frozen scoring: outlier penalty", 2496, 0, 0.3, 0.01, 2)] public double ContextualFrozenOutlierPenaltyWeight = 0.1;
    [InputParameter("Frozen scoring: inclusion floor", 2497, 0.3, 0.95, 0.05, 2)] public double ContextualFrozenInclusionFloor = 0.55;
    [InputParameter("Microstructure modulation", 2497)] public bool MicroModulationEnabled = true;
    /// <summary>
    /// The modulation weight is clamped to [0, 3].
    /// </summary>
    [InputParameter("Microstructure modulation weight", 2498, 0, 3, 0.1, 1)] public double MicroModulationWeight = 1;
    [InputParameter("Time-of-day multiplier", 2498)] public bool TimeMultiplierEnabled = true;
    /// <summary>
    /// The T and C thresholds are on a 20 to 100 scale, unlike the 0 to 2 score thresholds above,
    /// and each is clamped to that range.
    /// </summary>
    [InputParameter("T-score threshold", 2499, 20, 100, 1, 0)] public double TScoreThreshold = 60;
    [InputParameter("C-score threshold", 2499, 20, 100, 1, 0)] public double CScoreThreshold = 60;
    /// <summary>
    /// The spring window is clamped to [1, 10] bars and the decay lookback to [5, 100].
    /// </summary>
    [InputParameter("Spring window bars", 2500, 1, 10, 1, 0)] public int SpringWindowBars = 3;
    [InputParameter("Strategy decay lookback", 2500, 5, 100, 1, 0)] public int StrategyDecayLookback = 20;
    /// <summary>
    /// Stored as the variant integer. ResolveRuntimeSettings does not copy it into the plan.
    /// </summary>
    [InputParameter("Trading panel anchor", 2501, variants: new object[] { "Top left", 0, "Top right", 1, "Bottom left", 2, "Bottom right", 3 })] public int TradingPanelAnchorMode = 0;

    /// <summary>
    /// Builds a fresh PlanState on every call and returns it. Each later step edits the same object
    /// through ref, so it sees what the earlier steps wrote.
    /// </summary>
    private global::App.Planning.PlanState ResolveRuntimeSettings()
    {
        // Both resolved modes are stored twice, as the value and as its ToString name, so the two
        // copies come from one call and always agree.
        var presetMode = ResolveIndicatorSurfaceMode();
        var liveBarMode = ResolveLiveBarHandlingMode();

        // Every user value is clamped into its range here, so presets and overlays start from
        // bounded numbers. Fields that later steps own, such as the one-minute suppression state
        // and the policy summary and reason, start at neutral defaults.
        var rt = new global::App.Planning.PlanState
        {
            // The label starts as TextResources.aKD(). The preset chain below replaces it, and in
            // Auto mode with no symbol match it is set to aKg(). A mode outside that chain keeps
            // this starting label.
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

        // This mode is resolved apart from presetMode. presetMode fills the behaviour policy
        // fields, while this one picks the instrument preset.
        var engineMode = ResolvePresetMode();

        // A missing symbol or name becomes an empty string, so the symbol tests never receive
        // null.
        string startupSymName;
        // Symbol is read here once, and the copy is used for every test below, so all five tests
        // see the same name.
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
            // For example, a name that both IsMNQSymbol and IsNQSymbol accept gets the MNQ preset,
            // because MNQ is tested first.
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
        // Each overlay needs its own profile setting and its own family match. Both checks run, so
        // each applies independently of the other.
        if (ResolveMNQProfile() == global::Model.MNQProfileMode2.Aggressive && ResolvePresetFamilyName(rt.Preset) == TextResources.Bg())
            ApplyMNQAggressiveOverlay(ref rt);
        // The overlays run after the preset, so their increments are added to whatever the preset
        // left. The one-minute overlay also appends to the preset label and policy summary after
        // ApplyDisplayPolicy.
        ApplyDisplayPolicy(ref rt);
        ApplyOneMinuteSuppressionOverlay(ref rt);
        // The collision policy runs last, so it sees the thresholds and labels after the preset,
        // the display policy and the one-minute overlay.
        ApplyStrongFailureLabelCollisionPolicy(ref rt);
        return rt;
    }

    /// <summary>
    /// Sets the one-minute suppression flag and reason on the plan and, when active, tightens
    /// several thresholds in place. The mode forces suppression on or off, or leaves it to
    /// detection from the primary bar length.
    /// </summary>
    private void ApplyOneMinuteSuppressionOverlay(ref global::App.Planning.PlanState rt)
    {
        var mode = ResolveOneMinuteSuppressionMode();
        // These starting values match the neutral flag and reason that ResolveRuntimeSettings
        // already wrote into the plan.
        bool suppressionActive = false;
        string suppressionReason = TextResources.aDE();

        switch (mode)
        {
            // AlwaysOn skips detection, so neither metadata nor history is read for this call.
            case global::Model.OneMinuteSuppressionMode.AlwaysOn:
                suppressionActive = true;
                suppressionReason = TextResources.aKH();
                break;
            // Off writes its own reason text, apart from the neutral default, so a forced off can
            // be told from an undetected state.
            case global::Model.OneMinuteSuppressionMode.Off:
                suppressionActive = false;
                suppressionReason = TextResources.aKh();
                break;
            // Any mode other than AlwaysOn or Off is treated as automatic detection.
            default:
                // runtimeSource records which path gave the length. The checks below compare it
                // with aKI() by ordinal equality to choose the rule and the reason wording.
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

        // Both values are written before the early return, so the plan records the decision even
        // when nothing is tightened.
        rt.OneMinuteSuppressionActive = suppressionActive;
        rt.OneMinuteSuppressionReason = suppressionReason;

        // When suppression is off, only the active flag and reason change, and all thresholds keep
        // their preset values.
        if (!suppressionActive)
            return;

        // The one-minute tightening raises each score threshold slightly and gives the middle band
        // one extra cooldown bar.
        rt.Preset += TextResources.aKk();
        // For example, if the preset left ActiveScore at 0.55, the one-minute value is 0.57. A
        // middle band of 0.6 becomes 0.63.
        rt.ActiveScore += 0.02;
        rt.ActiveScoreTop += 0.01;
        rt.ActiveScoreMiddle += 0.03;
        rt.ActiveScoreBottom += 0.01;
        // Only the middle cooldown changes. The top, bottom and strong alert cooldowns keep their
        // preset values.
        rt.CooldownMiddle += 1;

        // Math.Min also caps the factor, so this can lower it. A preset value of 1.20 becomes
        // min(1.08, 1.23) = 1.08 rather than rising.
        rt.ConfirmedContinuationPromotionFactor = Math.Min(1.08, rt.ConfirmedContinuationPromotionFactor + 0.03);
        // This is capped at 1.0 like the next two lines, so a factor already above 1.0 is pulled
        // down to 1.0. The increment is BocpdDefaultHazardRateFast, not a literal.
        rt.RecentDisagreementPenaltyFactor = Math.Min(1.0, rt.RecentDisagreementPenaltyFactor + BocpdDefaultHazardRateFast);
        // The decay penalty and the neutral threshold each rise by 0.02 under the same cap. For
        // example, a neutral threshold of 0.35 becomes 0.37.
        rt.RecentDecayPenaltyFactor = Math.Min(1.0, rt.RecentDecayPenaltyFactor + 0.02);
        rt.RecentNeutralConfidenceThreshold = Math.Min(1.0, rt.RecentNeutralConfidenceThreshold + 0.02);

        // The same suffix text from aKL() is appended to both the summary and the reason.
        string overlaySummary = TextResources.aKL();
        // Null summaries restart from the same defaults used when the plan was built, and the
        // overlay summary is then appended to both texts.
        rt.StrongFailureAutoPolicySummary = (rt.StrongFailureAutoPolicySummary ?? TextResources.sC()) + overlaySummary;
        rt.StrongFailureAutoPolicyReason = (rt.StrongFailureAutoPolicyReason ?? TextResources.aKd()) + overlaySummary;
    }

    /// <summary>
    /// Returns the primary bar length in minutes, with the counts and source tag the overlay needs.
    /// Metadata is preferred whenever it converts, and the history estimate is used only otherwise.
    /// </summary>
    private double GetPrimaryBarMinutesForOverlay(out int nearOneMinutePairs, out int sampleCount, out string source)
    {
        if (TryGetPrimaryBarMinutesFromMetadata(out double metadataMinutes))
        {
            // Metadata is reported as one sample, near one minute when in (0, 1.2]. This keeps the
            // counts shaped like the estimated path for the reason text.
            nearOneMinutePairs = metadataMinutes > 0d && metadataMinutes <= 1.2d ? 1 : 0;
            // For example, metadata of 5 minutes gives 0 near pairs and 1 sample. The overlay then
            // rejects it on the 1.2 limit before the counts matter.
            sampleCount = metadataMinutes > 0d ? 1 : 0;
            // The auto-suppression check compares against this exact source tag to trust metadata
            // without a sample majority.
            source = TextResources.aKI();
            return metadataMinutes;
        }

        // Without metadata, bar length is estimated from history and tagged with a different
        // source.
        source = TextResources.aKl();
        // The estimate fills its own pair and sample counts, and the overlay applies the
        // half-of-samples rule to them.
        return GetEstimatedPrimaryBarMinutes(out nearOneMinutePairs, out sampleCount);
    }

    private bool TryGetPrimaryBarMinutesFromMetadata(out double minutes)
    {
        minutes = 0d;

        // CurrentChart is read once and reused for the third source, so both chart-based lookups
        // use the same object.
        object chart = CurrentChart;

        // Sources are tried in order: the chart object itself, this indicator's timeframe member,
        // then the chart's. The first conversion that succeeds wins, and a null chart simply fails
        // its step.
        if (TryGetMinutesFromMetadataObject(chart, 0, out minutes))
            return true;

        // The member named by TextResources.sU() is read from this indicator. A null result makes
        // the next call return false, and the search moves on to the chart.
        object indicatorTimeframe = GetReflectedPropertyValue(this, TextResources.sU()) as object;
        if (TryGetMinutesFromMetadataObject(indicatorTimeframe, 0, out minutes))
            return true;

        // The chart's member is read only when a chart exists. Otherwise the last step gets null
        // and fails.
        object chartTimeframe = chart != null ? GetReflectedPropertyValue(chart, TextResources.sU()) as object : null;
        // The last result is returned directly, so the method reports false only after all three
        // sources have failed.
        return TryGetMinutesFromMetadataObject(chartTimeframe, 0, out minutes);
    }

    /// <summary>
    /// Turns a metadata object into minutes, first directly and then through a fixed list of child
    /// members, depth first. The same list is used at every level.
    /// </summary>
    private static bool TryGetMinutesFromMetadataObject(object value, int depth, out double minutes)
    {
        minutes = 0d;
        // Recursion stops below depth 2, so the object and at most two levels of child members are
        // searched. This bounds the walk over object graphs that refer back to themselves.
        if (value == null || depth > 2)
            return false;

        // Direct conversion comes before any child lookup, so an object that converts itself never
        // has its members read.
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

        // With eight names and three levels, one call tests at most 1 + 8 + 64 = 73 objects. This
        // holds even when members point back to earlier objects.
        for (int i = 0; i < candidateMembers.Length; i++)
        {
            object child = GetReflectedPropertyValue(value, candidateMembers[i]);
            // A member that is absent and a member whose value is null are both skipped the same
            // way.
            if (child == null)
                continue;
            if (TryGetMinutesFromMetadataObject(child, depth + 1, out minutes))
                return true;
        }

        // Reaching here means no candidate converted at this level or any level beneath it.
        return false;
    }
}
