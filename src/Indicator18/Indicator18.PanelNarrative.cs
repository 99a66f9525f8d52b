/*
 * Turns an IndicatorState snapshot into display text for a panel: narrative lines for the profile,
 * flow, action, reason, multi-timeframe and live 15m views, direction and badge labels, and a
 * suppression state. Each builder works through an ordered chain of tests and returns the first
 * match, and all of its text comes from TextResources accessors. Null snapshots get a fixed
 * fallback resource. The live 15m builders return an empty string, false or mode A when gsn is
 * false. Several builders walk the same ladder over gub, gua, Bm, gty, gtx and gtz. Operational
 * strings stored on the snapshot are mapped to resource text by exact or substring lookups, and a
 * value that matches nothing falls to a default.
 */
using Contracts;
using Model;
using App.Planning;
using System;
using System.Collections.Generic;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Returns one compact profile message from a fixed priority: blocked, waiting for anchor,
        /// structural hold, throttled, entry-supportive, then the default. The first test that
        /// matches wins. For example, if gvp equals tm() and gui equals aeE(), the waiting text aeD
        /// is returned and the throttle test never runs. BuildNarrativeProfileBody uses the same
        /// ladder with different resources, and it also treats gum as a structural hold.
        /// </summary>
        private static string BuildNarrativeCompactProfileBody(IndicatorState snapshot)
        {
            // A null snapshot returns aeC here. BuildNarrativeProfileBody has no such guard.
            if (snapshot == null) { return TextResources.aeC(); }

            // Null text fields become empty strings so the Equals and IndexOf calls below can run
            // without a null receiver.
            string hvaResult = snapshot.gvp ?? string.Empty;
            string anchorDirection = snapshot.guh ?? string.Empty;
            string entryState = snapshot.gui ?? string.Empty;
            string sidecarState = snapshot.gvq ?? string.Empty;
            string decisionReason = snapshot.guf ?? string.Empty;
            // Blocking uses exact matches that ignore case: gvp against tO() or guh against jQ().
            bool interpretationBlocked =
                hvaResult.Equals(TextResources.tO(), StringComparison.OrdinalIgnoreCase)
                || anchorDirection.Equals(TextResources.jQ(), StringComparison.OrdinalIgnoreCase);
            if (interpretationBlocked) { return TextResources.aec(); }

            // The sidecar test is a substring search, unlike the exact tests on gvp and guh. A gvq
            // that merely contains the ci() text anywhere still counts as waiting.
            bool waitingAnchor =
                hvaResult.Equals(TextResources.tm(), StringComparison.OrdinalIgnoreCase)
                || anchorDirection.Equals(TextResources.ci(), StringComparison.OrdinalIgnoreCase)
                || sidecarState.IndexOf(TextResources.ci(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (waitingAnchor) { return TextResources.aeD(); }

            // Only an exact match of gvp against to() counts as a hold in this compact version.
            // The gum flag is not consulted.
            bool structuralHold = hvaResult.Equals(TextResources.to(), StringComparison.OrdinalIgnoreCase);
            if (structuralHold) { return TextResources.aed(); }

            // Throttles when gui equals aeE() or when BP lies in the half-open range (0, 2]. BP of
            // 1.5 or 2.0 throttles, while 0, a negative value or 2.01 does not.
            bool throttled =
                entryState.Equals(TextResources.aeE(), StringComparison.OrdinalIgnoreCase)
                || (snapshot.BP > 0d && snapshot.BP <= 2d);
            if (throttled) { return TextResources.aee(); }

            // Substring test on guf that ignores case. It runs only after every blocking, waiting,
            // hold and throttle test has failed.
            bool preferEntrySupportiveCopy = decisionReason.IndexOf(TextResources.kr(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (preferEntrySupportiveCopy) { return TextResources.aeF(); }

            return TextResources.aef();
        }

        /// <summary>
        /// Returns an empty string when there is no snapshot or gsn is false. Otherwise the
        /// priority is gub, then gua, then Bm at least 0.35 with a nonzero confirmed direction that
        /// differs from the preview, then Bm at least 0.2 with a nonzero confirmed direction, and
        /// finally the aeJ fallback.
        /// </summary>
        private static string BuildNarrativeCompactLive15mDetailLine(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) { return string.Empty; }

            int confirmed = snapshot.gty;
            int preview = snapshot.gtx;
            // gtz is used only when nonzero and otherwise falls back to gty. With gtz 0 and gty
            // -1, promoted is -1.
            int promoted = snapshot.gtz != 0 ? snapshot.gtz : confirmed;
            if (snapshot.gub) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(promoted) + TextResources.aeg(); }

            if (snapshot.gua) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(confirmed) + TextResources.aeH(); }

            // Example: Bm 0.4, gty 1, gtx -1 takes this branch. Bm 0.4, gty 1, gtx 1 fails it
            // because confirmed equals preview, and then takes the 0.2 branch below.
            if (snapshot.Bm >= 0.35 && confirmed != 0 && confirmed != preview) { return TextResources.aeh() + DescribeMtf15mDirectionKorean(confirmed) + TextResources.aeI(); }

            if (snapshot.Bm >= 0.2 && confirmed != 0) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(confirmed) + TextResources.aei(); }

            return TextResources.aeJ();
        }

        /// <summary>
        /// The regime pairs f/G and H/h each share one text. Every other regime value falls to the
        /// direction sign from ResolveSnapshotRegimeDirection: positive, negative or zero each
        /// select their own resource.
        /// </summary>
        private static string BuildNarrativeFlowLine(IndicatorState snapshot)
        {
            if (snapshot == null) { return TextResources.aEG(); }

            switch (snapshot.RegimeState)
            {
                case MarketRegime.f:
                case MarketRegime.G:
                    return TextResources.aej();
                case MarketRegime.H:
                case MarketRegime.h:
                    return TextResources.aeK();
                default:
                    // Only the sign of the resolved direction matters, not its size.
                    int regimeDirection = ResolveSnapshotRegimeDirection(snapshot);
                    if (regimeDirection > 0) { return TextResources.aek(); }

                    if (regimeDirection < 0) { return TextResources.aeL(); }

                    return TextResources.ael();
            }
        }

        /// <summary>
        /// Maps each of the thirteen listed regime values to its own resource. H, h and any
        /// unlisted value fall to aEJ, which is the same text a null snapshot gets.
        /// </summary>
        private static string BuildNarrativeActionLine(IndicatorState snapshot)
        {
            if (snapshot == null) { return TextResources.aEJ(); }

            switch (snapshot.RegimeState)
            {
                case MarketRegime.A:
                    return TextResources.aeM();
                case MarketRegime.a:
                    return TextResources.aem();
                case MarketRegime.d:
                    return TextResources.aeN();
                case MarketRegime.E:
                    return TextResources.aen();
                case MarketRegime.e:
                    return TextResources.aeO();
                case MarketRegime.B:
                    return TextResources.aeo();
                case MarketRegime.F:
                    return TextResources.aeP();
                case MarketRegime.f:
                    return TextResources.aep();
                case MarketRegime.G:
                    return TextResources.aeQ();
                case MarketRegime.b:
                    return TextResources.aeq();
                case MarketRegime.C:
                    return TextResources.aeR();
                case MarketRegime.c:
                    return TextResources.aer();
                case MarketRegime.D:
                    return TextResources.aeS();
                default:
                    return TextResources.aEJ();
            }
        }

        /// <summary>
        /// Covers the same thirteen regime values as the action line. Here the default aeZ differs
        /// from the null fallback aEO, so a missing snapshot and an unlisted regime read
        /// differently.
        /// </summary>
        private static string BuildNarrativeReasonLine(IndicatorState snapshot)
        {
            if (snapshot == null) { return TextResources.aEO(); }

            switch (snapshot.RegimeState)
            {
                case MarketRegime.A:
                    return TextResources.aes();
                case MarketRegime.a:
                    return TextResources.aeT();
                case MarketRegime.d:
                    return TextResources.aet();
                case MarketRegime.E:
                    return TextResources.aeU();
                case MarketRegime.e:
                    return TextResources.aeu();
                case MarketRegime.B:
                    return TextResources.aeV();
                case MarketRegime.F:
                    return TextResources.aev();
                case MarketRegime.f:
                    return TextResources.aeW();
                case MarketRegime.G:
                    return TextResources.aew();
                case MarketRegime.b:
                    return TextResources.aeX();
                case MarketRegime.C:
                    return TextResources.aex();
                case MarketRegime.c:
                    return TextResources.aeY();
                case MarketRegime.D:
                    return TextResources.aey();
                default:
                    return TextResources.aeZ();
            }
        }

        /// <summary>
        /// Works in two phases. First come 15m tests that mirror the live ladder. These read gtx,
        /// gty and gtz directly, so unlike the live builders a gub snapshot with gtz 0 is described
        /// as direction 0 rather than falling back to gty. When no 15m case applies, the alignment
        /// Bj and slope BK pick a trend text.
        /// </summary>
        private static string BuildNarrativeMtfLine(IndicatorState snapshot)
        {
            if (snapshot == null) { return TextResources.aez(); }

            // Unlike the live 15m builders, a false gsn returns the aEW text here rather than an
            // empty string.
            if (!snapshot.gsn) { return TextResources.aEW(); }

            if (snapshot.gub)
            {
                return TextResources.aFA()
                    + DescribeMtf15mDirectionKorean(snapshot.gtx)
                    + TextResources.aFa()
                    + DescribeMtf15mDirectionKorean(snapshot.gtz)
                    + TextResources.aFB();
            }

            // Same divergence rule as the detail line: Bm at least 0.35 and a nonzero gty that
            // differs from gtx.
            if (snapshot.Bm >= 0.35 && snapshot.gty != 0 && snapshot.gty != snapshot.gtx)
            {
                return TextResources.aFA()
                    + DescribeMtf15mDirectionKorean(snapshot.gtx)
                    + TextResources.aFa()
                    + DescribeMtf15mDirectionKorean(snapshot.gty)
                    + TextResources.aFb();
            }

            if (snapshot.Bm >= 0.2 && snapshot.gty != 0)
            {
                return TextResources.aeG()
                    + DescribeMtf15mDirectionKorean(snapshot.gty)
                    + TextResources.aFC();
            }

            // Reached only when none of the 15m cases matched.
            double alignment = snapshot.Bj;
            double slope = snapshot.BK;
            // gtr overrides all alignment and slope tests.
            if (snapshot.gtr) { return TextResources.aFc(); }

            // When gtt is set, the strong tests run before gts and before the neutral band. When
            // gtt is clear, the same two tests repeat further down, after gts and the neutral
            // check. The bullish slope bound is IcebergIntervalCvThreshold, while the bearish
            // bound is a fixed -0.4.
            if (snapshot.gtt && alignment >= 0.6 && slope >= IcebergIntervalCvThreshold)
            {
                return TextResources.aFD();
            }

            if (snapshot.gtt && alignment <= -0.6 && slope <= -0.4)
            {
                return TextResources.aFd();
            }

            // gts is checked only after the gtt-gated strong tests, so with gtt set a strong trend
            // wins over gts.
            if (snapshot.gts) { return TextResources.aFE(); }

            // The neutral band needs both magnitudes below 0.2. Bj 0.1 with BK -0.15 returns aFe,
            // while Bj 0.1 with BK 0.25 does not.
            if (Math.Abs(alignment) < 0.2 && Math.Abs(slope) < 0.2) { return TextResources.aFe(); }

            if (alignment >= 0.6 && slope >= IcebergIntervalCvThreshold)
            {
                return TextResources.aFD();
            }

            if (alignment <= -0.6 && slope <= -0.4)
            {
                return TextResources.aFd();
            }

            // The leaning tests use OR, and the positive test runs first. Mixed signs such as Bj
            // 0.3 with BK -0.3 therefore return the positive text aFF.
            if (alignment > 0.2 || slope > 0.2) { return TextResources.aFF(); }

            if (alignment < -0.2 || slope < -0.2) { return TextResources.aFf(); }

            // Reached when values sit on a boundary. For example, Bj 0.2 with BK 0.1 misses the
            // neutral band, because 0.2 is not below 0.2, and also misses both leaning tests,
            // because 0.2 is not greater than 0.2.
            return TextResources.aFG();
        }

        /// <summary>
        /// A shorter form of the detail line. It has no 0.35 divergence branch, so any Bm of at
        /// least 0.2 with a nonzero gty uses the aFh wording whether or not gty differs from gtx.
        /// </summary>
        private static string BuildNarrativeLive15mCompactLine(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) { return string.Empty; }

            int confirmed = snapshot.gty;
            int promoted = snapshot.gtz != 0 ? snapshot.gtz : confirmed;
            if (snapshot.gub) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(promoted) + TextResources.aFg(); }

            if (snapshot.gua) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(confirmed) + TextResources.aFH(); }

            if (snapshot.Bm >= 0.2 && confirmed != 0) { return TextResources.aeG() + DescribeMtf15mDirectionKorean(confirmed) + TextResources.aFh(); }

            return TextResources.aeJ();
        }

        /// <summary>
        /// With no comparison snapshot, expands only for the modes C, c, D and d, which come from
        /// gua or gub with a nonzero direction. With a comparison snapshot, expands when either the
        /// visual mode or the resolved direction differs between the two.
        /// </summary>
        private static bool ShouldExpandLive15mNarrative(IndicatorState snapshot, IndicatorState comparisonSnapshot)
        {
            // A false gsn on the current snapshot never expands, whatever the comparison snapshot
            // holds.
            if (snapshot == null || !snapshot.gsn) { return false; }

            ChartPartMode current = ResolveLive15mNarrativeVisualState(snapshot);
            if (comparisonSnapshot == null)
            {
                return current == ChartPartMode.C
                    || current == ChartPartMode.c
                    || current == ChartPartMode.D
                    || current == ChartPartMode.d;
            }

            ChartPartMode comparison = ResolveLive15mNarrativeVisualState(comparisonSnapshot);
            if (current != comparison) { return true; }

            // The direction check catches changes the mode misses. If two snapshots both have Bm
            // below 0.2, with gty 1 and -1, both resolve to mode a, but their directions differ,
            // so the narrative expands.
            if (ResolveLive15mNarrativeDirection(snapshot) != ResolveLive15mNarrativeDirection(comparisonSnapshot)) { return true; }

            return false;
        }

        /// <summary>
        /// Returns A when there is no snapshot or gsn is false, and a when no direction applies.
        /// Otherwise it returns D or d for gub, C or c for gua, and B or b for Bm of at least 0.2
        /// with a nonzero gty. The upper-case letter is used for a positive direction and the
        /// lower-case one for a negative direction.
        /// </summary>
        private static ChartPartMode ResolveLive15mNarrativeVisualState(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) { return ChartPartMode.A; }

            // promoted is read only in the gub branch. The gua and Bm branches use gty directly.
            int promoted = snapshot.gtz != 0 ? snapshot.gtz : snapshot.gty;
            if (snapshot.gub)
            {
                if (promoted > 0) { return ChartPartMode.D; }

                if (promoted < 0) { return ChartPartMode.d; }

                // A gub snapshot whose gtz and gty are both 0 resolves to a, the same mode as
                // having no signal.
                return ChartPartMode.a;
            }

            if (snapshot.gua)
            {
                if (snapshot.gty > 0) { return ChartPartMode.C; }

                if (snapshot.gty < 0) { return ChartPartMode.c; }

                return ChartPartMode.a;
            }

            if (snapshot.Bm >= 0.2 && snapshot.gty != 0)
            {
                if (snapshot.gty > 0) { return ChartPartMode.B; }

                return ChartPartMode.b;
            }

            return ChartPartMode.a;
        }

        /// <summary>
        /// Does not check gsn, so it returns gty even when gsn is false. Under gub it applies the
        /// same gtz-then-gty fallback the other live builders use.
        /// </summary>
        private static int ResolveLive15mNarrativeDirection(IndicatorState snapshot)
        {
            if (snapshot == null) { return 0; }

            if (snapshot.gub) { return snapshot.gtz != 0 ? snapshot.gtz : snapshot.gty; }

            return snapshot.gty;
        }

        /// <summary>
        /// Clamps Bm and BN to [0, 1] before formatting. Bm 1.3 is shown as 100 and Bm -0.1 as 0.
        /// Because the thresholds 0.35 and 0.2 lie inside that range, clamping never changes which
        /// branch is taken compared with the raw Bm.
        /// </summary>
        private static string BuildNarrativeLive15mStripLine(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) { return string.Empty; }

            int confirmed = snapshot.gty;
            int preview = snapshot.gtx;
            int promoted = snapshot.gtz != 0 ? snapshot.gtz : confirmed;
            double rawStrength = Math.Max(0d, Math.Min(1d, snapshot.Bm));
            double decisionScore = Math.Max(0d, Math.Min(1d, snapshot.BN));
            // The strength is scaled to a percentage and formatted with the cB() format followed
            // by the cx() suffix. The decision score is formatted with bQ().
            string strengthLocalized = (rawStrength * 100d).ToString(TextResources.cB()) + TextResources.cx();
            string decisionLocalized = decisionScore.ToString(TextResources.bQ());
            if (snapshot.gub)
            {
                return TextResources.aFI() + DescribeLive15mPromotedColorKorean(promoted)
                    + TextResources.aFi() + DescribeMtf15mDirectionKorean(promoted)
                    + TextResources.aFJ()
                    + strengthLocalized + TextResources.aFj() + decisionLocalized
                    + TextResources.aFK();
            }

            if (snapshot.gua)
            {
                return TextResources.aFk()
                    + DescribeLive15mEligibleColorKorean(confirmed)
                    + TextResources.aFi() + DescribeMtf15mDirectionKorean(confirmed)
                    + TextResources.aFL()
                    + strengthLocalized + TextResources.aFj() + decisionLocalized
                    + TextResources.aFK();
            }

            if (rawStrength >= 0.35 && confirmed != 0 && confirmed != preview)
            {
                return TextResources.aFl()
                    + DescribeMtf15mDirectionKorean(confirmed)
                    + TextResources.aFM()
                    + strengthLocalized
                    + TextResources.aFm();
            }

            if (rawStrength >= 0.2 && confirmed != 0)
            {
                return TextResources.aFN()
                    + DescribeMtf15mDirectionKorean(confirmed)
                    + TextResources.aFn()
                    + strengthLocalized
                    + TextResources.aFm();
            }

            // Unlike the compact and detail lines, there is no fallback text. When no case applies
            // the strip is empty.
            return string.Empty;
        }

        /// <summary>
        /// Returns the fixed aFO legend only while gsn is set, and an empty string otherwise.
        /// </summary>
        private static string BuildNarrativeTimelineLegendLine(IndicatorState snapshot)
        {
            if (snapshot == null || !snapshot.gsn) { return string.Empty; }

            return TextResources.aFO();
        }

        /// <summary>
        /// Maps the sign of the direction to one of three resources. Zero shares aFp with the
        /// promoted variant below.
        /// </summary>
        private static string DescribeLive15mEligibleColorKorean(int direction)
        {
            if (direction > 0) { return TextResources.aFo(); }

            if (direction < 0) { return TextResources.aFP(); }

            return TextResources.aFp();
        }

        /// <summary>
        /// Has the same shape as the eligible-color mapping, but uses its own positive and negative
        /// resources.
        /// </summary>
        private static string DescribeLive15mPromotedColorKorean(int direction)
        {
            if (direction > 0) { return TextResources.aFQ(); }

            if (direction < 0) { return TextResources.aFq(); }

            return TextResources.aFp();
        }

        /// <summary>
        /// Zero maps to aFS, which the regime direction text also uses for a zero direction.
        /// </summary>
        private static string DescribeMtf15mDirectionKorean(int direction)
        {
            if (direction > 0) { return TextResources.aFR(); }

            if (direction < 0) { return TextResources.aFr(); }

            return TextResources.aFS();
        }

        /// <summary>
        /// The prefix always carries gpc formatted with bQ(). When includeLvnNarrative is false,
        /// the fixed aFU text replaces the profile body.
        /// </summary>
        private static string BuildNarrativeProfileLine(IndicatorState snapshot, bool includeLvnNarrative)
        {
            if (snapshot == null) { return TextResources.aFs(); }

            string prefix = TextResources.aFT() + snapshot.gpc.ToString(TextResources.bQ()) + TextResources.aFt();
            if (!includeLvnNarrative) { return prefix + TextResources.aFU(); }

            // The null case has already returned above, and BuildNarrativeProfileBody does no null
            // check of its own.
            return prefix + BuildNarrativeProfileBody(snapshot);
        }

        /// <summary>
        /// Uses the same priority ladder as BuildNarrativeCompactProfileBody, but returns the aF*
        /// resources. It also has an extra structural-hold trigger from gum. The caller must pass a
        /// non-null snapshot.
        /// </summary>
        private static string BuildNarrativeProfileBody(IndicatorState snapshot)
        {
            string hvaResult = snapshot.gvp ?? string.Empty;
            string anchorDirection = snapshot.guh ?? string.Empty;
            string entryState = snapshot.gui ?? string.Empty;
            string sidecarState = snapshot.gvq ?? string.Empty;
            string decisionReason = snapshot.guf ?? string.Empty;
            bool interpretationBlocked =
                hvaResult.Equals(TextResources.tO(), StringComparison.OrdinalIgnoreCase)
                || anchorDirection.Equals(TextResources.jQ(), StringComparison.OrdinalIgnoreCase);
            if (interpretationBlocked) { return TextResources.aFu(); }

            bool waitingAnchor =
                hvaResult.Equals(TextResources.tm(), StringComparison.OrdinalIgnoreCase)
                || anchorDirection.Equals(TextResources.ci(), StringComparison.OrdinalIgnoreCase)
                || sidecarState.IndexOf(TextResources.ci(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (waitingAnchor) { return TextResources.aFV(); }

            // Either an exact match of gvp against to() or the gum flag forces a hold. A hold
            // still ranks below blocking and waiting.
            bool structuralHold = hvaResult.Equals(TextResources.to(), StringComparison.OrdinalIgnoreCase) || snapshot.gum;
            if (structuralHold) { return TextResources.aFv(); }

            // Same throttle rule as the compact body: gui equals aeE(), or BP lies in (0, 2].
            bool throttled =
                entryState.Equals(TextResources.aeE(), StringComparison.OrdinalIgnoreCase)
                || (snapshot.BP > 0d && snapshot.BP <= 2d);
            if (throttled) { return TextResources.aFW(); }

            bool preferEntrySupportiveCopy = decisionReason.IndexOf(TextResources.kr(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (preferEntrySupportiveCopy) { return TextResources.aFw(); }

            return TextResources.aFX();
        }

        /// <summary>
        /// Starts from aeB plus gpc formatted with bQ(). The source label is appended between Df()
        /// and eI() only when it is not blank.
        /// </summary>
        internal static string BuildTradingReferenceSummaryText(IndicatorState snapshot)
        {
            if (snapshot == null) { return TextResources.aFx(); }

            string summary = TextResources.aeB() + snapshot.gpc.ToString(TextResources.bQ());
            string sourceText = FormatReferenceSourceLabelKorean(snapshot.gpd);
            if (!string.IsNullOrWhiteSpace(sourceText)) { summary += TextResources.Df() + sourceText + TextResources.eI(); }

            return summary;
        }

        /// <summary>
        /// Blank input returns aFY() alone. Otherwise an Sp() prefix is stripped, or an exact SQ()
        /// value is cleared, using case-sensitive ordinal comparison. The remainder is then passed
        /// through LocalizeOperationalReason.
        /// </summary>
        internal static string LocalizePreviewHoldText(string previewHoldText)
        {
            if (string.IsNullOrWhiteSpace(previewHoldText)) { return TextResources.aFY(); }

            string sanitized = previewHoldText;
            if (sanitized.StartsWith(TextResources.Sp(), StringComparison.Ordinal)) { sanitized = sanitized.Substring(TextResources.Sp().Length); }
            else if (string.Equals(sanitized, TextResources.SQ(), StringComparison.Ordinal)) { sanitized = string.Empty; }

            sanitized = LocalizeOperationalReason(sanitized);
            // An empty result after localizing gives aFy(). For example, input equal to SQ()
            // becomes empty and yields aFy(). Any other result is appended after aFY().
            return string.IsNullOrWhiteSpace(sanitized) ? TextResources.aFy() : TextResources.aFY() + sanitized;
        }

        /// <summary>
        /// True only for a non-null snapshot whose gtb is non-blank and is not exactly rV() or
        /// rs(), compared ordinally.
        /// </summary>
        private static bool HasMeaningfulMtfOperationalSummary(IndicatorState snapshot)
        {
            return snapshot != null
                && !string.IsNullOrWhiteSpace(snapshot.gtb)
                && !string.Equals(snapshot.gtb, TextResources.rV(), StringComparison.Ordinal)
                && !string.Equals(snapshot.gtb, TextResources.rs(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Same rule as the MTF check, applied to gvw with aFZ() and aFz() as the excluded values.
        /// </summary>
        private static bool HasMeaningfulCompositeOperationalSummary(IndicatorState snapshot)
        {
            return snapshot != null
                && !string.IsNullOrWhiteSpace(snapshot.gvw)
                && !string.Equals(snapshot.gvw, TextResources.aFZ(), StringComparison.Ordinal)
                && !string.Equals(snapshot.gvw, TextResources.aFz(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses jT(), jV() and aFS() for the positive, negative and zero signs of
        /// ResolveSnapshotRegimeDirection.
        /// </summary>
        private static string BuildPanelRegimeDirectionTextKorean(IndicatorState snapshot)
        {
            int direction = ResolveSnapshotRegimeDirection(snapshot);
            if (direction > 0) { return TextResources.jT(); }

            if (direction < 0) { return TextResources.jV(); }

            return TextResources.aFS();
        }

        private static string BuildPanelExecDirectionTextKorean(IndicatorState snapshot)
        {
            // A null snapshot is treated as direction 0.
            return FormatSignalDirectionKorean(snapshot != null ? snapshot.gpb : 0);
        }

        /// <summary>
        /// Only the sign matters. 0 selects VE().
        /// </summary>
        internal static string FormatSignalDirectionKorean(int signalDirection)
        {
            if (signalDirection > 0) { return TextResources.afA(); }

            if (signalDirection < 0) { return TextResources.afa(); }

            return TextResources.VE();
        }

        /// <summary>
        /// Only a and B have their own text. A and every other value fall to ads().
        /// </summary>
        internal static string FormatSignalStrengthKorean(SignalStrength strength)
        {
            switch (strength)
            {
                case SignalStrength.a:
                    return TextResources.afB();
                case SignalStrength.B:
                    return TextResources.afb();
                default:
                    return TextResources.ads();
            }
        }

        /// <summary>
        /// B and A have their own text. Any other band gets afD().
        /// </summary>
        internal static string FormatZoneBandKorean(SignalBand band)
        {
            switch (band)
            {
                case SignalBand.B:
                    return TextResources.afC();
                case SignalBand.A:
                    return TextResources.afc();
                default:
                    return TextResources.afD();
            }
        }

        /// <summary>
        /// Maps twelve regime values. A, H, h and any other value fall to afj().
        /// </summary>
        private static string FormatRegimeKorean(MarketRegime regime)
        {
            switch (regime)
            {
                case MarketRegime.a:
                    return TextResources.afd();
                case MarketRegime.B:
                    return TextResources.afE();
                case MarketRegime.b:
                    return TextResources.afe();
                case MarketRegime.C:
                    return TextResources.afF();
                case MarketRegime.c:
                    return TextResources.aff();
                case MarketRegime.D:
                    return TextResources.afG();
                case MarketRegime.d:
                    return TextResources.afg();
                case MarketRegime.E:
                    return TextResources.afH();
                case MarketRegime.e:
                    return TextResources.afh();
                case MarketRegime.F:
                    return TextResources.afI();
                case MarketRegime.f:
                    return TextResources.afi();
                case MarketRegime.G:
                    return TextResources.afJ();
                default:
                    return TextResources.afj();
            }
        }

        /// <summary>
        /// Uses string ==, which is an exact case-sensitive comparison. Null becomes an empty
        /// string, and an unmatched value returns ads(). The first key, aeE(), is the same resource
        /// the throttle tests compare gui against.
        /// </summary>
        private static string LocalizeCompositeLvnEventText(string value)
        {
            string text = value ?? string.Empty;
            if (text == TextResources.aeE()) { return TextResources.adT(); }

            if (text == TextResources.afK()) { return TextResources.afN(); }

            if (text == TextResources.afk()) { return TextResources.afn(); }

            if (text == TextResources.afL()) { return TextResources.afO(); }

            if (text == TextResources.afl()) { return TextResources.afo(); }

            if (text == TextResources.afM()) { return TextResources.afP(); }

            if (text == TextResources.afm()) { return TextResources.afp(); }

            return TextResources.ads();
        }

        /// <summary>
        /// Unmatched values return an empty string rather than a default label. The ci() and jQ()
        /// keys are the same resources the profile ladders test.
        /// </summary>
        private static string LocalizeCompositeLvnClassText(string value)
        {
            string text = value ?? string.Empty;
            if (text == TextResources.afQ()) { return TextResources.afR(); }

            if (text == TextResources.afq()) { return TextResources.afr(); }

            if (text == TextResources.ci()) { return TextResources.afS(); }

            if (text == TextResources.jQ()) { return TextResources.afs(); }

            return string.Empty;
        }

        /// <summary>
        /// The keys tm(), tO() and to() are shared with the profile ladders. The results aft() and
        /// afU() are shared with the reference source labels.
        /// </summary>
        private static string LocalizeCompositeLvnLocationText(string value)
        {
            string text = value ?? string.Empty;
            if (text == TextResources.tm()) { return TextResources.afT(); }

            if (text == TextResources.tN()) { return TextResources.aft(); }

            if (text == TextResources.tn()) { return TextResources.afU(); }

            if (text == TextResources.tO()) { return TextResources.afu(); }

            if (text == TextResources.to()) { return TextResources.afV(); }

            return string.Empty;
        }

        /// <summary>
        /// Three exact keys. Anything else, including null, returns an empty string.
        /// </summary>
        private static string LocalizeCompositeLvnStageText(string value)
        {
            string text = value ?? string.Empty;
            if (text == TextResources.iR()) { return TextResources.adt(); }

            if (text == TextResources.KD()) { return TextResources.afW(); }

            if (text == TextResources.afv()) { return TextResources.afw(); }

            return string.Empty;
        }

        /// <summary>
        /// Ten exact keys, each mapped to its own result. Unmatched input returns an empty string.
        /// </summary>
        private static string LocalizeCompositePocketStateText(string value)
        {
            string text = value ?? string.Empty;
            if (text == TextResources.afX()) { return TextResources.aGB(); }

            if (text == TextResources.afx()) { return TextResources.aGb(); }

            if (text == TextResources.afY()) { return TextResources.aGC(); }

            if (text == TextResources.afy()) { return TextResources.aGc(); }

            if (text == TextResources.afZ()) { return TextResources.aGD(); }

            if (text == TextResources.afz()) { return TextResources.aGd(); }

            if (text == TextResources.LZ()) { return TextResources.aGE(); }

            if (text == TextResources.Ly()) { return TextResources.aGe(); }

            if (text == TextResources.aGA()) { return TextResources.aGF(); }

            if (text == TextResources.aGa()) { return TextResources.aGf(); }

            return string.Empty;
        }

        /// <summary>
        /// The summary is lowercased with the invariant culture and then searched with Contains.
        /// The first key in listed order wins. Null or unmatched input returns aGn().
        /// </summary>
        private static string LocalizeMtfOperationalSummary(string summary)
        {
            string value = (summary ?? string.Empty).ToLowerInvariant();
            if (value.Contains(TextResources.aGG())) { return TextResources.aGg(); }

            if (value.Contains(TextResources.aGH())) { return TextResources.aGh(); }

            if (value.Contains(TextResources.SA())) { return TextResources.aGI(); }

            if (value.Contains(TextResources.aGi())) { return TextResources.aGJ(); }

            if (value.Contains(TextResources.aGj()) || value.Contains(TextResources.aGK())) { return TextResources.aGk(); }

            if (value.Contains(TextResources.aGL()) || value.Contains(TextResources.aGl())) { return TextResources.aGM(); }

            if (value.Contains(TextResources.aGm())) { return TextResources.aGN(); }

            return TextResources.aGn();
        }

        /// <summary>
        /// Uses the same lowercase Contains approach: aGO() first, then any of three keys.
        /// Everything else returns aGq().
        /// </summary>
        private static string LocalizeCompositeOperationalSummary(string summary)
        {
            string value = (summary ?? string.Empty).ToLowerInvariant();
            if (value.Contains(TextResources.aGO())) { return TextResources.adX(); }

            if (value.Contains(TextResources.aGo()) || value.Contains(TextResources.aGP()) || value.Contains(TextResources.aGp())) { return TextResources.aGQ(); }

            return TextResources.aGq();
        }

        /// <summary>
        /// Trims the input and returns an empty string for blank input. Matching runs on a
        /// lowercased copy. When nothing matches, the trimmed text is returned with its original
        /// casing.
        /// </summary>
        private static string LocalizeOperationalReason(string reason)
        {
            string value = (reason ?? string.Empty).Trim();
            if (value.Length == 0) { return string.Empty; }

            string normalized = value.ToLowerInvariant();
            // The combined test must run first. With both aGR() and aGr() present, aGS() is
            // returned instead of the single-key text either one would give alone.
            if (normalized.Contains(TextResources.aGR()) && normalized.Contains(TextResources.aGr())) { return TextResources.aGS(); }

            if (normalized.Contains(TextResources.aGR())) { return TextResources.aGk(); }

            if (normalized.Contains(TextResources.aGr())) { return TextResources.aGs(); }

            if (normalized.Contains(TextResources.aGT())) { return TextResources.aFy(); }

            // All four keys map to aGk() here. LocalizeMtfOperationalSummary instead sends aGL()
            // and aGl() to aGM().
            if (normalized.Contains(TextResources.aGK())
                || normalized.Contains(TextResources.aGj())
                || normalized.Contains(TextResources.aGL())
                || normalized.Contains(TextResources.aGl())) { return TextResources.aGk(); }

            if (normalized.Contains(TextResources.aGo()) || normalized.Contains(TextResources.aGP()) || normalized.Contains(TextResources.aGp())) { return TextResources.aGQ(); }

            return value;
        }

        /// <summary>
        /// Exact matches, where several pairs of keys share one label. An unmatched value goes to
        /// FormatReferenceSourceLabel with the original source, which may be null.
        /// </summary>
        private static string FormatReferenceSourceLabelKorean(string source)
        {
            string text = source ?? string.Empty;
            if (text == TextResources.aGt() || text == TextResources.aGU()) { return TextResources.aga(); }

            if (text == TextResources.aGu() || text == TextResources.aGV()) { return TextResources.agB(); }

            if (text == TextResources.aGv()) { return TextResources.agb(); }

            if (text == TextResources.aGW()) { return TextResources.agC(); }

            if (text == TextResources.aGw() || text == TextResources.aGX()) { return TextResources.agc(); }

            if (text == TextResources.aGx()) { return TextResources.agD(); }

            if (text == TextResources.aGY()) { return TextResources.agd(); }

            if (text == TextResources.aGy()) { return TextResources.agE(); }

            if (text == TextResources.aGZ()) { return TextResources.afU(); }

            if (text == TextResources.aGz()) { return TextResources.aft(); }

            if (text == TextResources.agA()) { return TextResources.age(); }

            return FormatReferenceSourceLabel(source);
        }

        /// <summary>
        /// Same sign rule as the other regime direction text, but returns Ot(), OT() and aEc().
        /// </summary>
        internal static string BuildPanelRegimeDirectionText(IndicatorState snapshot)
        {
            int direction = ResolveSnapshotRegimeDirection(snapshot);
            if (direction > 0) { return TextResources.Ot(); }

            if (direction < 0) { return TextResources.OT(); }

            return TextResources.aEc();
        }

        internal static string BuildPanelExecDirectionText(IndicatorState snapshot)
        {
            // Mirrors the other exec direction text, with gpb or 0 passed to
            // FormatSignalDirection.
            return FormatSignalDirection(snapshot != null ? snapshot.gpb : 0);
        }

        internal static string BuildPanelRegimeBadgeText(IndicatorState snapshot)
        {
            // The badge is the agF() prefix followed by the regime direction text.
            return TextResources.agF() + BuildPanelRegimeDirectionTextKorean(snapshot);
        }

        internal static string BuildPanelExecBadgeText(IndicatorState snapshot)
        {
            // The badge is the agf() prefix followed by the exec direction text.
            return TextResources.agf() + BuildPanelExecDirectionTextKorean(snapshot);
        }

        /// <summary>
        /// Flags collect from grx, gru and gtr. C is returned only when none of them is set, the
        /// regime has a direction, gpb is 0 and Strength (not RegimeState) is not A. C is never combined with
        /// other flags.
        /// </summary>
        internal static PanelSuppressionState BuildPanelSuppressionState(IndicatorState snapshot)
        {
            // A null snapshot gives the same A value as a snapshot with no flags set.
            if (snapshot == null) { return PanelSuppressionState.A; }

            // A is the starting value, and each set flag ORs its own value into it, so several
            // reasons can combine.
            PanelSuppressionState suppression = PanelSuppressionState.A;
            if (snapshot.grx) { suppression |= PanelSuppressionState.a; }

            if (snapshot.gru) { suppression |= PanelSuppressionState.B; }

            if (snapshot.gtr) { suppression |= PanelSuppressionState.b; }

            // C takes the place of A, not of any flag. It is checked only after all three flag
            // tests have left the value unchanged.
            if (suppression == PanelSuppressionState.A
                && ResolveSnapshotRegimeDirection(snapshot) != 0
                && snapshot.gpb == 0
                && snapshot.Strength != SignalStrength.A)
            {
                return PanelSuppressionState.C;
            }

            return suppression;
        }

        /// <summary>
        /// Single values are matched exactly first. Only combined flags reach the join below.
        /// </summary>
        internal static string BuildPanelSuppressionStateText(IndicatorState snapshot)
        {
            PanelSuppressionState state = BuildPanelSuppressionState(snapshot);
            if (state == PanelSuppressionState.A) { return TextResources.CA(); }

            if (state == PanelSuppressionState.C) { return TextResources.agG(); }

            if (state == PanelSuppressionState.a) { return TextResources.Ok(); }

            if (state == PanelSuppressionState.B) { return TextResources.agg(); }

            if (state == PanelSuppressionState.b) { return TextResources.qN(); }

            // Reasons are added in the fixed order a, B, b. For example, with grx and gtr both
            // set, the state is a|b, and the result is Ok() and qN() joined by CM().
            var reasons = new List<string>();
            if ((state & PanelSuppressionState.a) != 0) { reasons.Add(TextResources.Ok()); }

            if ((state & PanelSuppressionState.B) != 0) { reasons.Add(TextResources.agg()); }

            if ((state & PanelSuppressionState.b) != 0) { reasons.Add(TextResources.qN()); }

            return string.Join(TextResources.CM(), reasons.ToArray());
        }
    }
}
