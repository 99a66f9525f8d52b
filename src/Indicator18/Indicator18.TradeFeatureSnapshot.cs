/*
 * Builds one feature snapshot per bar from the indicator state and filters candidate rule results
 * before they are returned. BuildTradeFeatureSnapshot resolves value-area, swing, ATR, volume,
 * Bollinger, session and microstructure levels, writes them into a new TradeFeatureSnapshot, and
 * then reads some of those fields back to derive combined flags, so the order of the writes
 * matters. Queues and previous-bar fields in this class carry history from one call to the next,
 * and most of them are guarded by bar index so that repeat calls for the same bar do not add
 * history twice. EvaluateBacktestRule checks the pre-gates, sends the snapshot to one rule
 * evaluator, and then applies a score floor, a stop-distance floor, a chaos-zone filter and
 * consecutive-loss pauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using Contracts;
using Model;
using App.Planning;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // History carried from bar to bar by the snapshot builder; bar-index guards start at -1.
        private readonly Queue<double> _rangeHist20 = new Queue<double>(), _rangeHist100 = new Queue<double>(), _volumeHistory = new Queue<double>(),
            _recentBarHighs = new Queue<double>(), _recentBarLows = new Queue<double>(), _bbWidthHistory = new Queue<double>();
        /// <summary>
        /// Holds the volume and direction (+1, -1 or 0) of recent calls, capped at six entries, for
        /// the declining-volume run checks.
        /// </summary>
        private readonly Queue<BarVolumeEntry> _recentBarVolDir = new Queue<BarVolumeEntry>();
        /// <summary>
        /// Each index records the last bar whose data was added to its history, so a second call
        /// for the same bar skips the append.
        /// </summary>
        private int _rangeHistLastUpdatedAbsIndex = -1, _volumeLastUpdatedAbsIndex = -1, _prevBarStateAbsIndex = -1;
        /// <summary>
        /// The _last fields are overwritten on every call, and the _prev fields take over the _last
        /// values only when a new bar index arrives.
        /// </summary>
        private double _prevBarClose, _prevBarHigh, _prevBarLow, _bbPrevWidth, _lastBarClose, _lastBarHigh, _lastBarLow, _bbLastWidth;
        /// <summary>
        /// Whether the previous bar's snapshot had the r() and R() flags set; these are written at
        /// the end of each build.
        /// </summary>
        private bool _prevBarNearVal, _prevBarNearVah;
        /// <summary>
        /// The global loss counter and the bar index until which entries are rejected; -1 means no
        /// pause is active.
        /// </summary>
        private int _consecLossCount, _consecLossPauseUntilAbsIndex = -1;
        // Absorption build diagnostics: -1 / NaN until a build has run.
        private int _diagAbsTapeWindowCount = -1, _diagAbsConditionsMet, _diagAbsLastGrade = -1, _diagAbsBuildEntries;
        /// <summary>
        /// Seconds between bar time and tape time from the last absorption build, or NaN when no
        /// build has run.
        /// </summary>
        private double _diagAbsBarToTapeGapSec = double.NaN;

        /// <summary>
        /// The returned snapshot is newly created on each call, but the method also changes shared
        /// history fields on this class, so calls must come in bar order. The tickSize passed in is
        /// raised to at least AbQuoteEqualityEpsilon, so the tick divisions below never divide by
        /// zero or by a negative value.
        /// </summary>
        private TradeFeatureSnapshot BuildTradeFeatureSnapshot(IndicatorState s, string symbol, double tickSize, bool newsBlocked, BacktestDiagnostics sourceDiagnostics)
        {
            tickSize = Math.Max(tickSize, AbQuoteEqualityEpsilon);

            // The EIA window can only switch newsBlocked on; a value of true passed in by the
            // caller is never cleared. The hour test is inclusive at both ends.
            if (!newsBlocked && s != null && EnableEiaNewsBlocking && (int)s.Time.DayOfWeek == EiaBlockDayOfWeek)
            {
                double eiaHour = s.Time.TimeOfDay.TotalHours;
                if (eiaHour >= EiaBlockStartHourUtc && eiaHour <= EiaBlockEndHourUtc)
                    newsBlocked = true;
            }

            // VAH and VAL are resolved from the POC, so the POC has to be resolved first.
            double backtestPoc = ResolveBacktestPoc(s);
            double backtestVah = ResolveBacktestVah(s, backtestPoc);
            double backtestVal = ResolveBacktestVal(s, backtestPoc);
            // Value-area membership is inclusive. Re-entry means the bar traded beyond a boundary
            // and closed back at or inside it. For example, with VAL 100, a Low of 99.5 and a
            // Close of 100.25, reentersVaFromBelow is true.
            bool inVa = s.Close >= backtestVal && s.Close <= backtestVah;
            bool reentersVaFromBelow = s.Low < backtestVal && s.Close >= backtestVal;
            bool reentersVaFromAbove = s.High > backtestVah && s.Close <= backtestVah;
            bool bullishBias = s.RegimeState == MarketRegime.C;
            bool bearishBias = s.RegimeState == MarketRegime.b;
            bool bullishBeat = s.RegimeState == MarketRegime.c;
            bool bearishBeat = s.RegimeState == MarketRegime.D;
            double normalized15mProgress = ResolveBacktestDev15mProgress01(s, out bool hasFallback);
            // Progress from 0 to 1 is scaled to six steps, rounded away from zero and clamped to
            // 0–6. For example, 0.42 × 6 = 2.52 gives 3, 0.25 × 6 = 1.5 gives 2, and -0.1 gives
            // -1, which is clamped to 0.
            int fifteenMinPassed = ClampInt((int)Math.Round(normalized15mProgress * 6.0, MidpointRounding.AwayFromZero), 0, 6);
            int fifteenMinDirection = ResolveBacktestDev15mDirection(s);
            int snapshotRichnessScore = ComputeBacktestSnapshotRichnessScore(s);
            double swingPocValue = ResolveSwingPoc();
            double swingVahValue = ResolveSwingVah(swingPocValue);
            double swingValValue = ResolveSwingVal(swingPocValue);
            double atrTicksHmm = ComputePriorBarAtrTicks(s.BarIndex, tickSize);
            // The regime stays 0 when no prior-bar ATR is available (ATR ≤ 0). Otherwise the
            // thresholds are tested in order and the first band that fits sets 1 to 4. The Q3-high
            // bound is inclusive and anything above it gives 4.
            int liquidityRegime = 0;
            if (atrTicksHmm > 0.0)
            {
                if (atrTicksHmm < AtrQ2LowThresholdTicks) liquidityRegime = 1;
                else if (atrTicksHmm < AtrQ3LowThresholdTicks) liquidityRegime = 2;
                else if (atrTicksHmm <= AtrQ3HighThresholdTicks) liquidityRegime = 3;
                else liquidityRegime = 4;
            }

            // Bar index, ATR and liquidity regime are written first, followed by zero, false and
            // -1 defaults for other fields.
            var snapshot = new TradeFeatureSnapshot();
            snapshot.A(s.BarIndex);
            snapshot.F(atrTicksHmm);
            snapshot.b(liquidityRegime);
            snapshot.f(0.0);
            snapshot.C(0);
            snapshot.c(0);
            snapshot.b(false);
            snapshot.G(-1.0);

            snapshot.A(s.Time);
            snapshot.A(symbol ?? string.Empty);
            // When sourceDiagnostics is null, strings become empty, flags become false, and both
            // richness values become int.MinValue.
            snapshot.a(sourceDiagnostics?.Text ?? string.Empty);
            snapshot.B(sourceDiagnostics?.Reason ?? string.Empty);
            snapshot.A(sourceDiagnostics?.PreferLivePreview ?? false);
            snapshot.a(sourceDiagnostics != null ? sourceDiagnostics.PreviewRichness : int.MinValue);
            snapshot.B(sourceDiagnostics != null ? sourceDiagnostics.SignalRichness : int.MinValue);
            snapshot.b(sourceDiagnostics?.RuntimeState ?? string.Empty);
            snapshot.a(sourceDiagnostics?.HasPreviewSnapshot ?? false);
            snapshot.C(sourceDiagnostics?.PreviewAnchorComment ?? string.Empty);
            snapshot.B(sourceDiagnostics?.RuntimeHasPreviewAnchor ?? false);
            snapshot.c(ResolveBacktestDev15mProgressFallbackReason(s));

            snapshot.A(s.Close);
            snapshot.a(s.High);
            snapshot.B(s.Low);
            snapshot.aK(s.Close - s.Open);

            snapshot.b(backtestPoc);
            snapshot.C(backtestVah);
            snapshot.c(backtestVal);
            snapshot.D(tickSize);
            // Signed tick distances from the close to POC, VAH and VAL. The near flags below need
            // an absolute distance of 6 ticks or less; for example, a close 4 ticks under VAH is
            // near VAH.
            snapshot.D(ToTicks(s.Close - backtestPoc, tickSize));
            snapshot.d(ToTicks(s.Close - backtestVah, tickSize));
            snapshot.E(ToTicks(s.Close - backtestVal, tickSize));
            snapshot.C(Math.Abs(ToTicks(s.Close - backtestPoc, tickSize)) <= 6);
            snapshot.c(Math.Abs(ToTicks(s.Close - backtestVah, tickSize)) <= 6);
            snapshot.D(Math.Abs(ToTicks(s.Close - backtestVal, tickSize)) <= 6);

            // The second flag needs the close to be inside the value area and the bar to have
            // re-entered from either side.
            snapshot.d(!inVa);
            snapshot.E(inVa && (reentersVaFromBelow || reentersVaFromAbove));
            snapshot.e(reentersVaFromBelow);
            snapshot.F(reentersVaFromAbove);

            snapshot.A(ResolveBacktestLvnType(s));
            snapshot.A(ResolveEntryLocationType(s, tickSize, backtestVah, backtestVal, backtestPoc));
            // Text flags come from substring checks on state strings, and null strings are
            // replaced with empty ones.
            snapshot.f(ContainsText(s.guf, Resources.TextResources.kr()));
            snapshot.D(s.guh ?? string.Empty);
            snapshot.d(s.gvp ?? string.Empty);

            snapshot.G(bullishBias || bearishBias);
            snapshot.g(bullishBeat || bearishBeat);
            snapshot.H((s.RegimeState == MarketRegime.a || s.RegimeState == MarketRegime.B || s.RegimeState == MarketRegime.d || s.RegimeState == MarketRegime.F || s.RegimeState == MarketRegime.E) ||
                       s.RegimeState == MarketRegime.f);
            // The wick ratio is computed once with each flag value, and each result is then
            // compared again, inclusively, against StrongRejectionWickRatio.
            snapshot.g(ComputeWickRatio(s.High, s.Low, s.Close, true));
            snapshot.H(ComputeWickRatio(s.High, s.Low, s.Close, false));
            snapshot.h(ComputeBodyRatio(s.Open, s.Close, s.High, s.Low));
            snapshot.h(ComputeWickRatio(s.High, s.Low, s.Close, true) >= StrongRejectionWickRatio);
            snapshot.I(ComputeWickRatio(s.High, s.Low, s.Close, false) >= StrongRejectionWickRatio);
            snapshot.J(s.RegimeState == MarketRegime.a || s.RegimeState == MarketRegime.d || s.RegimeState == MarketRegime.E);
            snapshot.j(s.RegimeState == MarketRegime.B || s.RegimeState == MarketRegime.F || s.RegimeState == MarketRegime.f);

            // Needs |s.Bj| of at least 0.6 and at least 3 of the 6 fifteen-minute steps. Because
            // of the rounding on the progress value, this holds from a progress of about 0.417
            // upward (2.5 rounds to 3).
            snapshot.i(Math.Abs(s.Bj) >= 0.6 && fifteenMinPassed >= 3);
            // A bar that traded below the POC and closed at or above it sets the first flag; the
            // mirror case sets the second.
            snapshot.K(s.Close >= backtestPoc && s.Low < backtestPoc);
            snapshot.k(s.Close <= backtestPoc && s.High > backtestPoc);
            snapshot.L(bullishBias);
            snapshot.l(bearishBias);
            snapshot.M(bullishBeat);
            snapshot.m(bearishBeat);
            snapshot.N(bullishBias || bullishBeat || reentersVaFromBelow);
            snapshot.n(bearishBias || bearishBeat || reentersVaFromAbove);
            snapshot.O(ContainsText(s.gsv, Resources.TextResources.kS()) || ContainsText(s.gsv, Resources.TextResources.ks()));
            snapshot.o(ContainsText(s.gui, Resources.TextResources.kT()) || ContainsText(s.gui, Resources.TextResources.kt()) || ContainsText(s.gwg, Resources.TextResources.kU()));
            snapshot.A(ResolveBacktestBiasState(s.gow));
            snapshot.A(ResolveBacktestDev15mState(s));
            snapshot.e(fifteenMinPassed);
            snapshot.F(fifteenMinDirection);
            snapshot.P(s.gub || s.gtz != 0);
            // s.Bm is clamped to the range 0 to 1.
            snapshot.I(Math.Max(0.0, Math.Min(1.0, s.Bm)));
            snapshot.i(normalized15mProgress);
            snapshot.p(hasFallback);
            snapshot.f(snapshotRichnessScore);

            snapshot.J(s.Bj);
            snapshot.j(s.BK);
            snapshot.A(ResolveAlignmentBucket(s.Bj));

            snapshot.A(ResolveFiveMinAssistTag(s));
            snapshot.A(ResolveOneMinExecTag(s));

            snapshot.Q(ResolveCounterTradeAllowed(s));

            snapshot.q(newsBlocked);
            snapshot.d(swingPocValue);
            snapshot.E(swingVahValue);
            snapshot.e(swingValValue);
            snapshot.BH(HmmGetProbNormal());
            snapshot.Bh(HmmGetProbStress());
            snapshot.BI(HmmGetProbCrisis());
            snapshot.Bi(s.aO);
            snapshot.BJ(s.ao);
            snapshot.Bj(s.aP);
            snapshot.BK(s.ap);
            snapshot.Bk(s.aQ);
            snapshot.BL(s.aq);

            // Needs both s.BO and s.Bo to be positive, with s.BO at or above VAL and s.Bo at or
            // below VAH.
            bool icbRangeInsideValue = s.BO > 0.0 && s.Bo > 0.0 && s.BO >= backtestVal && s.Bo <= backtestVah;
            // These flags read fields back from the snapshot, so they must stay after the writes
            // above. Alignment needs LVN type a or B, and activity needs any LVN type other than
            // A.
            snapshot.R(snapshot.U() == LvnType.a && icbRangeInsideValue);
            bool firstPathAligned = snapshot.aB() && snapshot.z() && (snapshot.U() == LvnType.a || snapshot.U() == LvnType.B);
            bool secondPathAligned = snapshot.ab() && snapshot.aA() && (snapshot.U() == LvnType.a || snapshot.U() == LvnType.B);
            snapshot.r(firstPathAligned || secondPathAligned);
            bool firstPathActive = snapshot.aB() && snapshot.af() && snapshot.U() != LvnType.A;
            bool secondPathActive = snapshot.ab() && snapshot.aF() && snapshot.U() != LvnType.A;
            snapshot.S(firstPathActive || secondPathActive);
            snapshot.s(snapshot.U() == LvnType.b && !snapshot.aB() && !snapshot.ab());
            // Applies only when all three swing levels are positive. It is true when the close is
            // strictly above the swing VAH or strictly below the swing VAL.
            snapshot.T(swingPocValue > 0.0 && swingVahValue > 0.0 && swingValValue > 0.0 && (s.Close > swingVahValue || s.Close < swingValValue));

            snapshot.K(s.BW);
            snapshot.k(s.bC);

            snapshot.G(s.gpf);
            snapshot.g(s.gpg);
            snapshot.H(s.gph);
            snapshot.L(s.P);
            snapshot.l(s.p);
            snapshot.h(s.gpi);
            snapshot.I(s.gpj);
            snapshot.t(s.gpk);
            snapshot.U(s.gpl);
            snapshot.M(s.Q);
            snapshot.m(s.q);
            snapshot.N(s.R);
            snapshot.n(s.r);
            snapshot.O(s.S);
            snapshot.o(s.s);
            snapshot.P(s.T);
            snapshot.p(s.t);
            snapshot.i(s.gpm);
            snapshot.Q(s.U);
            snapshot.J(s.gpn);
            snapshot.q(s.u);
            snapshot.R(s.V);
            snapshot.r(s.v);
            snapshot.S(s.W);
            snapshot.s(s.w);
            snapshot.T(s.X);
            snapshot.t(s.x);
            snapshot.U(s.Y);
            snapshot.j(s.gpo);
            snapshot.u(s.y);
            snapshot.K(s.gpp);
            snapshot.V(s.Z);
            snapshot.W(s.z);
            snapshot.L(s.gpq);
            snapshot.w(s.aA);
            snapshot.l(s.gpr);
            snapshot.M(s.gps);
            snapshot.m(s.gpt);
            snapshot.N(s.gpu);
            snapshot.X(s.aa);
            snapshot.x(s.aB);

            // Falls back to 0.01 when the tick size read back from the snapshot is not positive.
            double snapshotTickSize = snapshot.j() > 0.0 ? snapshot.j() : 0.01;
            int icbRulePassed = 0;
            double nearestLevelTicks = double.NaN;
            // The result is 3 when s.Close's snapshot counterpart lies within 5 ticks of any positive
            // level, 2 when none is that close, 1 for LvnType.B or b, and 0 otherwise. Levels of 0
            // or below are skipped.
            if (snapshot.U() == LvnType.a)
            {
                bool nearLevel = false;
                double[] levels = { snapshot.I(), snapshot.i(), snapshot.J() };
                for (int levelIndex = 0; levelIndex < levels.Length; levelIndex++)
                {
                    if (levels[levelIndex] > 0.0)
                    {
                        // For example, with a tick of 0.25, a close of 101.0 and levels at 100.0
                        // and 99.5, the distances are 4 and 6 ticks. The close is near a level,
                        // and the nearest distance is 4.
                        double distanceTicks = Math.Abs(snapshot.g() - levels[levelIndex]) / snapshotTickSize;
                        if (double.IsNaN(nearestLevelTicks) || distanceTicks < nearestLevelTicks) nearestLevelTicks = distanceTicks;
                        if (distanceTicks <= 5.0) nearLevel = true;
                    }
                }
                icbRulePassed = nearLevel ? 3 : 2;
            }
            else if (snapshot.U() == LvnType.B || snapshot.U() == LvnType.b)
            {
                icbRulePassed = 1;
            }
            snapshot.k(icbRulePassed);
            // A NaN distance means no positive level was checked, either because the type was not
            // a or because every level was 0 or less. It is stored as 0.
            snapshot.v(double.IsNaN(nearestLevelTicks) ? 0.0 : nearestLevelTicks);
            snapshot.e(s.gvq ?? string.Empty);

            // The crop score runs from 1.0 to 1.5, from BB() clamped to 0–1; BB() = 0.4 gives 1.2.
            // HMM and delta scores clamp their raw inputs to 0–1 before scaling. A positive DQ()
            // multiplies the product by PullbackB_VolumeRatio, and the result is clamped to 0–1.5.
            double cropScore = 1.0 + Math.Max(0.0, Math.Min(1.0, snapshot.BB())) * 0.5;
            double hmmRaw = snapshot.Bn() / 3.0;
            double hmmScore = 0.5 + Math.Max(0.0, Math.Min(1.0, hmmRaw)) * PhaseTransitionBigTradeBiasThreshold;
            double zoneRaw = snapshot.Bb() / 3.0 + Math.Max(0.0, Math.Min(1.0, snapshot.BE())) * GenotypeSwingSizeCvLow;
            double deltaScore = PhaseTransitionBigTradeBiasThreshold + Math.Max(0.0, Math.Min(1.0, zoneRaw)) * 0.5;
            double pocShiftFactor = snapshot.DQ() > 0.0 ? PullbackB_VolumeRatio : 1.0;
            double controlScore = cropScore * hmmScore * deltaScore * pocShiftFactor;
            if (controlScore < 0.0) controlScore = 0.0;
            if (controlScore > 1.5) controlScore = 1.5;
            snapshot.y(cropScore);
            snapshot.fuv(hmmScore);
            snapshot.z(deltaScore);
            snapshot.Y(controlScore);
            // Copies the diagnostics from the latest absorption build as they stand now, before
            // the later feature steps in this call.
            snapshot.n(_diagAbsTapeWindowCount);
            snapshot.aA(_diagAbsBarToTapeGapSec);
            snapshot.O(_diagAbsConditionsMet);
            snapshot.o(_diagAbsLastGrade);
            snapshot.P(_diagAbsBuildEntries);

            int microstructureCount1 = s.gun;
            int microstructureCount2 = s.guo;
            int microstructureCount3 = s.gup;
            double tapeRatio = s.Bw;
            // The tape ratio is clamped to 0–1 before it is stored and before it is used for the
            // range regime.
            if (tapeRatio < 0.0) tapeRatio = 0.0;
            if (tapeRatio > 1.0) tapeRatio = 1.0;
            snapshot.p(microstructureCount1);
            snapshot.Q(microstructureCount2);
            snapshot.q(microstructureCount3);
            snapshot.aa(tapeRatio);

            snapshot.u(s.guy);
            snapshot.V(s.guz);
            snapshot.v(s.gva);
            snapshot.r(s.gvb);
            snapshot.S(s.gvc);
            snapshot.ab(s.BX);
            snapshot.aC(s.Bx);
            snapshot.ac(s.BY);

            double barRange = s.High - s.Low;
            if (barRange < 0.0) barRange = 0.0;
            // Range history grows by one entry per bar index. Later calls for the same bar keep
            // the range seen on the first call, and the 20- and 100-entry windows drop their
            // oldest values.
            if (s.BarIndex != _rangeHistLastUpdatedAbsIndex)
            {
                _rangeHist20.Enqueue(barRange);
                while (_rangeHist20.Count > 20) _rangeHist20.Dequeue();
                _rangeHist100.Enqueue(barRange);
                while (_rangeHist100.Count > 100) _rangeHist100.Dequeue();
                _rangeHistLastUpdatedAbsIndex = s.BarIndex;
            }
            double rangeAvg20 = _rangeHist20.Count > 0 ? _rangeHist20.Average() : 0.0;
            double rangeAvg100 = _rangeHist100.Count > 0 ? _rangeHist100.Average() : 0.0;
            // The short-over-long range ratio is 0 when there is no long history, and it is capped
            // at 5. For example, averages of 3 and 2 give 1.5.
            double rangeRatio = rangeAvg100 > 0.0 ? rangeAvg20 / rangeAvg100 : 0.0;
            if (rangeRatio < 0.0) rangeRatio = 0.0;
            if (rangeRatio > 5.0) rangeRatio = 5.0;
            snapshot.aB(rangeRatio);
            // Regime 0 is set by a ratio of at least 1.5 or a tape ratio in (0, 0.3]. Regime 2
            // needs a ratio in (0, 0.7] and a tape ratio of at least 0.7. Everything else is
            // regime 1. For example, a ratio of 0.6 with a tape ratio of 0.8 gives 2.
            int rangeRegime = 1;
            if (rangeRatio >= 1.5 || (tapeRatio > 0.0 && tapeRatio <= 0.3)) rangeRegime = 0;
            else if (rangeRatio > 0.0 && rangeRatio <= 0.7 && tapeRatio >= 0.7) rangeRegime = 2;
            snapshot.R(rangeRegime);

            snapshot.s(s.gvd);
            snapshot.T(s.gve);
            snapshot.t(s.gvf);
            snapshot.U(s.gvg);

            snapshot.aD(s.BZ);
            snapshot.u(s.gvh);

            snapshot.V(s.gvi);
            snapshot.v(s.gvj);
            snapshot.W(s.gvk);
            snapshot.w(s.gvl);
            snapshot.X(s.gvm);
            snapshot.x(s.gvn);

            // Reads back the r() and R() flags together with the sign of cV(), so these lines must
            // follow the writes that set them.
            snapshot.W(snapshot.r() && snapshot.cV() > 0.0);
            snapshot.w(snapshot.R() && snapshot.cV() < 0.0);

            // Hurst and naked-POC state are updated before the levels are read, so the current bar
            // is already included in the result.
            UpdateBarHurst(s.BarIndex, s.Close);
            UpdateNakedPocState(s.BarIndex, backtestPoc, s.Close, tickSize, s.Time);
            GetNakedPocLevels(s.Close, out double nakedPocLevel1, out bool hasNakedPoc1, out double nakedPocLevel2, out bool hasNakedPoc2);
            snapshot.ad(nakedPocLevel1);
            snapshot.Y(hasNakedPoc1);
            snapshot.aE(nakedPocLevel2);
            snapshot.y(hasNakedPoc2);
            // Returns the band width and sets the upper and lower bands through out parameters;
            // these are stored next to the width.
            snapshot.ae(UpdateAndGetBollingerBandWidth(s.BarIndex, s.Close, tickSize, out double bbUpper, out double bbLower));
            snapshot.aM(bbUpper);
            snapshot.al(bbLower);
            snapshot.fuv(snapshot.bk() > 0.0 && snapshot.bk() < BollingerBandWidthThresholdTicks);
            // Only applies when MinVaWidthTicks is positive and both VA edges are set. For
            // example, VAH 101, VAL 100 and a tick of 0.25 give a width of 4 ticks.
            snapshot.z(backtestVah > 0.0 && backtestVal > 0.0 && MinVaWidthTicks > 0.0 && (backtestVah - backtestVal) / tickSize < MinVaWidthTicks);
            snapshot.aA(MinT1DistanceTicks > 0.0 && Math.Abs(snapshot.P()) < MinT1DistanceTicks);

            double sessionHour = s.Time.TimeOfDay.TotalHours;
            // The lunch window starts inclusively and ends exclusively.
            bool inLunchSession = EnableLunchSessionFilter && sessionHour >= LunchSessionStartHourUtc && sessionHour < LunchSessionEndHourUtc;
            snapshot.aB(inLunchSession);

            double barVolume = s.Volume;
            // Only positive volumes are added, once per bar, and the window holds
            // VolumeSpikeAvgBars entries. The current bar is already in the average. With fewer
            // than 5 entries the average and the ratio are both 0. For example, an average of 1000
            // with a bar of 2500 gives a ratio of 2.5.
            if (s.BarIndex != _volumeLastUpdatedAbsIndex && barVolume > 0.0)
            {
                _volumeHistory.Enqueue(barVolume);
                while (_volumeHistory.Count > VolumeSpikeAvgBars) _volumeHistory.Dequeue();
                _volumeLastUpdatedAbsIndex = s.BarIndex;
            }
            double avgVolume = _volumeHistory.Count >= 5 ? _volumeHistory.Average() : 0.0;
            double volumeRatio = avgVolume > 0.0 ? barVolume / avgVolume : 0.0;
            snapshot.aF(barVolume);
            snapshot.af(avgVolume);
            snapshot.aG(volumeRatio);
            snapshot.aa(volumeRatio >= VolumeSpikeMultiplier && snapshot.fuv() <= 0.3);

            // Confluence needs the backtest VA edge to be within 3 ticks of another level on the
            // same side: a naked POC or the matching swing edge.
            double confluenceDistance = tickSize * 3.0;
            bool valConfluence1 = snapshot.r() && snapshot.bK() && Math.Abs(backtestVal - snapshot.bJ()) <= confluenceDistance;
            bool valConfluence2 = snapshot.r() && swingValValue > 0.0 && Math.Abs(backtestVal - swingValValue) <= confluenceDistance;
            bool vahConfluence1 = snapshot.R() && snapshot.bj() && Math.Abs(backtestVah - snapshot.bi()) <= confluenceDistance;
            bool vahConfluence2 = snapshot.R() && swingVahValue > 0.0 && Math.Abs(backtestVah - swingVahValue) <= confluenceDistance;
            snapshot.ab(valConfluence1 || valConfluence2);
            snapshot.aC(vahConfluence1 || vahConfluence2);

            bool longTail = snapshot.r() && snapshot.z();
            bool shortTail = snapshot.R() && snapshot.aA();
            // Tail history is updated before counting, so the counts include this bar. Two or more
            // tails set each flag.
            UpdateTailHistory(s.BarIndex, longTail, shortTail);
            int longTailCount = CountTail(true);
            int shortTailCount = CountTail(false);
            snapshot.ac(longTailCount);
            snapshot.aD(shortTailCount);
            snapshot.BU(longTailCount >= 2);
            snapshot.Bu(shortTailCount >= 2);

            // On a new bar the values last seen on the earlier bar become the previous values, so
            // repeat calls for the same bar keep reading the bar before it.
            if (s.BarIndex != _prevBarStateAbsIndex)
            {
                _prevBarClose = _lastBarClose;
                _prevBarHigh = _lastBarHigh;
                _prevBarLow = _lastBarLow;
                _bbPrevWidth = _bbLastWidth;
                _prevBarStateAbsIndex = s.BarIndex;
            }
            // The _last values are overwritten on every call, so the next bar takes the final
            // call's values of this bar as its previous values.
            _lastBarClose = s.Close; _lastBarHigh = s.High; _lastBarLow = s.Low; _bbLastWidth = snapshot.bk();
            // Crossing into the VA uses the previous bar's close and this bar's close. A previous
            // close of 0 means no previous bar has been recorded yet.
            snapshot.X(_prevBarClose > 0.0 && backtestVal > 0.0 && _prevBarClose < backtestVal && s.Close >= backtestVal);
            snapshot.x(_prevBarClose > 0.0 && backtestVah > 0.0 && _prevBarClose > backtestVah && s.Close <= backtestVah);
            // Expansion needs more than 5% growth; a previous width of 20 needs a width above 21.
            snapshot.BP(snapshot.bk() > 0.0 && _bbPrevWidth > 0.0 && snapshot.bk() > _bbPrevWidth * 1.05);
            if (bbUpper > 0.0 && bbLower > 0.0)
            {
                double bandProximity = BBBandProximityTicks * tickSize;
                snapshot.BQ(Math.Abs(s.Close - bbUpper) <= bandProximity);
                snapshot.Bp(Math.Abs(s.Close - bbLower) <= bandProximity);
            }

            // The previous bar's close location runs from 0 at its low to 1 at its high. For
            // example, high 102, low 100 and close 101.8 give 0.9, which is above 0.8. Tolerance
            // is 4 ticks.
            bool hasPrevBarRange = _prevBarHigh > _prevBarLow && _prevBarHigh > 0.0;
            if (hasPrevBarRange)
            {
                double closeLocation = (_prevBarClose - _prevBarLow) / (_prevBarHigh - _prevBarLow);
                double vaTolerance = tickSize * 4.0;
                snapshot.Br(closeLocation > 0.8 && backtestVah > 0.0 && _prevBarHigh >= backtestVah - vaTolerance);
                snapshot.BS(closeLocation < 0.2 && backtestVal > 0.0 && _prevBarLow <= backtestVal + vaTolerance);
            }
            snapshot.Bq(snapshot.r() && snapshot.Y() < LedgerWickRatioThreshold);
            snapshot.BR(snapshot.R() && snapshot.y() < LedgerWickRatioThreshold);

            UpdatePdhPdlState(s.BarIndex, s.High, s.Low, s.Time);
            snapshot.ag(previousDayHigh);
            snapshot.aH(previousDayLow);
            if (previousDayHigh > 0.0 && previousDayLow > 0.0)
            {
                double previousDayProximity = PdhPdlProximityTicks * tickSize;
                snapshot.ac(Math.Abs(s.Close - previousDayHigh) <= previousDayProximity);
                snapshot.aD(Math.Abs(s.Close - previousDayLow) <= previousDayProximity);
                snapshot.ad(_sessionHigh >= previousDayHigh - tickSize);
                snapshot.aE(_sessionLow <= previousDayLow + tickSize);
            }

            UpdatePdcState(s.BarIndex, s.Close, s.Time);
            snapshot.ah(_pdc);
            if (_pdc > 0.0)
            {
                double previousCloseProximity = PdcProximityTicks * tickSize;
                snapshot.ae(Math.Abs(s.Close - _pdc) <= previousCloseProximity);
                snapshot.aF(s.Close > _pdc + tickSize);
                snapshot.af(s.Close < _pdc - tickSize);
            }
            snapshot.BN(_prevBarNearVal && snapshot.r());
            snapshot.Bn(_prevBarNearVah && snapshot.R());

            // The queues hold earlier bars only, because this bar's values are added at the end of
            // the method. The loops check the newest lookback entries for strictly falling highs
            // or strictly rising lows, and then test whether this bar breaks beyond the latest
            // one. For example, with a lookback of 3, highs of 105, 104, 103 and a current high of
            // 103.5 give true.
            int higherHighLookback = Math.Max(2, (int)HigherHighLookbackBars);
            if (_recentBarHighs.Count >= higherHighLookback && _recentBarLows.Count >= higherHighLookback)
            {
                double[] highs = _recentBarHighs.ToArray();
                double[] lows = _recentBarLows.ToArray();
                int barCount = highs.Length;
                bool lowerHighs = true;
                for (int highIndex = barCount - higherHighLookback + 1; highIndex < barCount; highIndex++)
                {
                    if (highs[highIndex] >= highs[highIndex - 1])
                    {
                        lowerHighs = false;
                        break;
                    }
                }
                snapshot.BM(lowerHighs && s.High > highs[barCount - 1]);
                bool higherLows = true;
                for (int lowIndex = barCount - higherHighLookback + 1; lowIndex < barCount; lowIndex++)
                {
                    if (lows[lowIndex] <= lows[lowIndex - 1])
                    {
                        higherLows = false;
                        break;
                    }
                }
                snapshot.Bm(higherLows && s.Low < lows[barCount - 1]);
            }

            // _bbWidthHistory is appended only at the end of this method, so the minimum is taken
            // over earlier widths. The previous width counts as compressed when it is within 5% of
            // that minimum. Neither flag is set when s.Close equals _prevBarClose.
            if (snapshot.cM() && _bbPrevWidth > 0.0 && _bbWidthHistory.Count >= 3)
            {
                double minWidth = double.MaxValue;
                foreach (double width in _bbWidthHistory)
                    if (width < minWidth) minWidth = width;
                bool wasCompressed = _bbPrevWidth <= minWidth * 1.05;
                if (wasCompressed)
                {
                    snapshot.BO(s.Close > _prevBarClose);
                    snapshot.Bo(s.Close < _prevBarClose);
                }
            }

            // The POC position is 0 at VAL and 1 at VAH. For example, VAL 100, VAH 110 and POC 107
            // give 0.7, which is compared against VpShapeThreshold and against 1 minus that
            // threshold.
            double vaWidth = backtestVah - backtestVal;
            if (vaWidth > tickSize && backtestVah > 0.0 && backtestVal > 0.0)
            {
                double pocPosition = (backtestPoc - backtestVal) / vaWidth;
                snapshot.aI(pocPosition);
                snapshot.aG(pocPosition > VpShapeThreshold);
                snapshot.ag(pocPosition < 1.0 - VpShapeThreshold);
            }

            // The session-open state is updated before it is read; proximity and the above/below
            // tests use a one-tick margin.
            UpdateSessionOpenState(s.BarIndex, s.Open, s.Time);
            snapshot.ai(_sessionOpen);
            if (_sessionOpen > 0.0)
            {
                double sessionOpenProximity = SessionOpenProximityTicks * tickSize;
                snapshot.aH(Math.Abs(s.Close - _sessionOpen) <= sessionOpenProximity);
                snapshot.ah(s.Close > _sessionOpen + tickSize);
                snapshot.aI(s.Close < _sessionOpen - tickSize);
            }

            // The microstructure snapshot is built, copied into the trade snapshot and then
            // scored. The session CVD update runs after the copy and reads cV() from the snapshot.
            Contracts.IndicatorSettings microstructure = BuildMicrostructureSnapshot(s.Time, s.Close, default(PlanState));
            CopyMicrostructureSnapshotToTradeSnapshot(snapshot, microstructure);
            ApplyMicrostructureScoreSnapshot(snapshot, microstructure);
            UpdateSessionCvd(s.BarIndex, snapshot.cV());
            snapshot.am(ComputeSessionCvdRunning());
            snapshot.Bs(snapshot.cq() > 0.0);
            snapshot.BT(snapshot.cq() < 0.0);
            snapshot.Bt(ComputeDeltaExhaustion());
            // The footprint, live micro and big-trade ladder steps receive the snapshot and fill
            // further fields in it.
            ComputeFootprintFeatures(snapshot, s, tickSize, backtestVal, backtestVah, backtestPoc);
            ComputeLiveMicroFeatures(snapshot, s);
            ComputeBigTradeLadder(snapshot, s, tickSize);

            // Measures the distance in price units from the close to the nearest whole or half
            // number. For example, 4502.30 is 0.30 from a whole and 0.20 from a half, so 0.20 is
            // compared against RoundNumberProximityTicks × tickSize.
            double closePrice = s.Close;
            double fraction = closePrice - Math.Floor(closePrice);
            double distanceToWhole = Math.Min(fraction, 1.0 - fraction);
            double distanceToHalf = Math.Abs(fraction - 0.5);
            double distanceToRound = Math.Min(distanceToWhole, distanceToHalf);
            double roundProximity = RoundNumberProximityTicks * tickSize;
            snapshot.Bh(distanceToRound <= roundProximity);

            // Session POC/VA history is updated before the shift and balance computation reads it,
            // and VWAP state is updated before the session VWAP is read.
            UpdateSessionPocVaHistory(s.Time, backtestPoc, backtestVah, backtestVal);
            ComputePocVaShiftAndBalance(snapshot, tickSize);
            UpdateVwapState(s.BarIndex, s.High, s.Low, s.Close, s.Volume, s.Time);
            snapshot.aL(GetSessionVwap());
            if (snapshot.cG() > 0.0)
            {
                double vwapProximity = VwapProximityTicks * tickSize;
                snapshot.BK(Math.Abs(s.Close - snapshot.cG()) <= vwapProximity);
                snapshot.Bk(s.Close > snapshot.cG() + tickSize);
                snapshot.BL(s.Close < snapshot.cG() - tickSize);
            }

            int barDirection = s.Close > s.Open ? 1 : s.Close < s.Open ? -1 : 0;
            // This queue has no bar-index guard, unlike the other histories, and it keeps the
            // latest six entries.
            _recentBarVolDir.Enqueue(new BarVolumeEntry { A = barVolume, cdd = barDirection });
            while (_recentBarVolDir.Count > 6) _recentBarVolDir.Dequeue();
            // With VolumeDeclineLookbackBars above 6, the queue never reaches the lookback and
            // neither flag is set.
            int declineLookback = Math.Max(2, VolumeDeclineLookbackBars);
            if (_recentBarVolDir.Count >= declineLookback)
            {
                BarVolumeEntry[] entries = _recentBarVolDir.ToArray();
                int start = entries.Length - declineLookback;
                bool allDown = true;
                bool volumeDeclining = true;
                // Each window must be all down bars (or all up bars) with volume strictly falling
                // from bar to bar. For example, down bars with volumes 900, 700 and 500 pass,
                // while 900, 900 and 500 do not.
                for (int downIndex = start; downIndex < entries.Length; downIndex++)
                {
                    if (entries[downIndex].cdd >= 0)
                    {
                        allDown = false;
                        break;
                    }
                    if (downIndex > start && entries[downIndex].A >= entries[downIndex - 1].A) volumeDeclining = false;
                }
                if (allDown && volumeDeclining) snapshot.Bc(true);
                bool allUp = true;
                volumeDeclining = true;
                for (int upIndex = start; upIndex < entries.Length; upIndex++)
                {
                    if (entries[upIndex].cdd <= 0)
                    {
                        allUp = false;
                        break;
                    }
                    if (upIndex > start && entries[upIndex].A >= entries[upIndex - 1].A) volumeDeclining = false;
                }
                if (allUp && volumeDeclining) snapshot.BD(true);
            }

            // A bar with s.Close equal to s.Open sets neither direction.
            if (avgVolume > 0.0 && volumeRatio >= InitiativeCandleVolumeMultiplier && snapshot.fuv() >= InitiativeCandleMinBodyRatio)
            {
                snapshot.Bd(s.Close > s.Open);
                snapshot.BE(s.Close < s.Open);
            }
            // A bar passes when its volume ratio is positive but at or below
            // BookSweepMaxVolumeRatio and its fuv() reading is at or above BookSweepMinBodyRatio;
            // the direction then comes from close against open.
            if (avgVolume > 0.0 && volumeRatio > 0.0 && volumeRatio <= BookSweepMaxVolumeRatio && snapshot.fuv() >= BookSweepMinBodyRatio)
            {
                snapshot.Be(s.Close > s.Open);
                snapshot.BF(s.Close < s.Open);
            }

            ComputeBigTradeLevelRejection(snapshot, s, tickSize);
            ComputeBigTradeZonesBacktest(snapshot, s, tickSize);
            // The diagnostic summary is built after almost all features are set, so it sees their
            // final values.
            snapshot.E(BuildBacktestDiagnosticSummary(snapshot, s));

            // Saves this bar's state for the next call. The high and low queues keep lookback + 1
            // entries, and only positive Bollinger widths are added to the width history.
            _prevBarNearVal = snapshot.r();
            _prevBarNearVah = snapshot.R();
            _recentBarHighs.Enqueue(s.High);
            while (_recentBarHighs.Count > Math.Max(2, (int)HigherHighLookbackBars) + 1) _recentBarHighs.Dequeue();
            _recentBarLows.Enqueue(s.Low);
            while (_recentBarLows.Count > Math.Max(2, (int)HigherHighLookbackBars) + 1) _recentBarLows.Dequeue();
            if (snapshot.bk() > 0.0)
            {
                _bbWidthHistory.Enqueue(snapshot.bk());
                while (_bbWidthHistory.Count > Math.Max(3, (int)CompressionBreakoutLookbackBars) + 1) _bbWidthHistory.Dequeue();
            }

            snapshot.aX(s.ab);
            snapshot.ax(s.aC);
            snapshot.aY(s.ac);
            snapshot.ay(s.aD);
            snapshot.aZ(s.ad);
            snapshot.az(s.aE);
            snapshot.BA(s.ae);
            snapshot.Ba(s.aF);
            snapshot.BB(s.af);
            snapshot.Bb(s.aG);
            snapshot.BC(s.ag);
            snapshot.Bc(s.aH);
            snapshot.G(s.gpw ?? string.Empty);
            snapshot.g(s.gpx ?? string.Empty);
            snapshot.H(s.gpy ?? string.Empty);
            snapshot.BD(s.ai);
            snapshot.Bd(s.aJ);
            snapshot.BE(s.aM);
            snapshot.Be(s.aj);
            snapshot.BF(s.aK);
            snapshot.Bf(s.ak);
            snapshot.bA(s.gpv);
            snapshot.BG(s.ah);
            snapshot.Bg(s.aI);
            snapshot.BH(HmmGetProbNormal());
            snapshot.Bh(HmmGetProbStress());
            snapshot.BI(HmmGetProbCrisis());
            snapshot.Bi(s.aO);
            snapshot.BJ(s.ao);
            snapshot.Bj(s.aP);
            snapshot.BK(s.ap);
            snapshot.Bk(s.aQ);
            snapshot.BL(s.aq);
            // EnhanceLvnBreakthroughBias runs last, so it sees every field written above.
            snapshot.aG(MetaorderGetActiveDirection());
            snapshot.ba(MetaorderIsLargeDuration(0));
            EnhanceLvnBreakthroughBias(snapshot, s, backtestPoc, backtestVah, backtestVal);
            return snapshot;
        }
        
        /// <summary>
        /// Returns a blocked result when any pre-gate gives a reason. An unknown rule id returns a
        /// result built with RuleId.A and a fixed message, and the later filters are skipped.
        /// Otherwise the chosen evaluator's result goes through the floors and pauses below, and
        /// each one, when it trips, calls eval.a(false) and records its own message.
        /// </summary>
        internal RuleEvaluation EvaluateBacktestRule(TradeFeatureSnapshot f, RuleId ruleId)
        {
            string preGateReason = CheckPreGates(f);
            if (preGateReason != null)
            {
                var blocked = new RuleEvaluation();
                blocked.A(ruleId);
                blocked.A(f);
                blocked.F(true);
                blocked.D(preGateReason);
                blocked.C(preGateReason);
                return blocked;
            }

            RuleEvaluation eval;
            switch (ruleId)
            {
                case RuleId.L1:
                    eval = EvaluateL1(f);
                    break;
                case RuleId.L2:
                    eval = EvaluateL2(f);
                    break;
                case RuleId.S1:
                    eval = EvaluateS1(f);
                    break;
                case RuleId.S2:
                    eval = EvaluateS2(f);
                    break;
                case RuleId.IvbLong:
                    eval = EvaluateIvb(f, true);
                    break;
                case RuleId.IvbShort:
                    eval = EvaluateIvb(f, false);
                    break;
                case RuleId.d:
                    eval = EvaluateVpRetest(f);
                    break;
                default:
                    var unknown = new RuleEvaluation();
                    unknown.A(RuleId.A);
                    unknown.A(f);
                    unknown.C(Resources.TextResources.ku());
                    return unknown;
            }

            // The score floor is off when GlobalScoreFloor is 0 or less.
            if (eval.B() && GlobalScoreFloor > 0.0 && eval.c() < GlobalScoreFloor)
            {
                eval.a(false);
                eval.C($"{Resources.TextResources.kV()}{eval.c().ToString(Resources.TextResources.DG())}{Resources.TextResources.kv()}{GlobalScoreFloor.ToString(Resources.TextResources.DG())}");
            }

            if (eval.B())
            {
                // The stop distance in ticks uses the symbol's tick size, or 0.01 when there is no
                // symbol. For example, a distance of 2.0 with a tick of 0.25 is 8 ticks. Against a
                // floor of 10 ticks the result is rejected unless the score reaches
                // GlobalScoreFloor + 0.3.
                double __slDistTick = f.H() - f.h();
                if (__slDistTick > 0.0)
                {
                    double __tsRRFloor = Symbol?.TickSize ?? 0.01;
                    double __slTicksRRFloor = (double)StopDistanceTicks + (double)MinT1FloorTicks;
                    double __slTicksRR = __slDistTick / __tsRRFloor;
                    if (__slTicksRR < __slTicksRRFloor && eval.c() < GlobalScoreFloor + 0.3)
                    {
                        eval.a(false);
                        eval.C($"{Resources.TextResources.kW()}{eval.c().ToString(Resources.TextResources.DG())}{Resources.TextResources.kw()}{(GlobalScoreFloor + 0.3).ToString(Resources.TextResources.DG())}{Resources.TextResources.kX()}{__slTicksRR.ToString(Resources.TextResources.cB())}{Resources.TextResources.kx()}{__slTicksRRFloor.ToString(Resources.TextResources.cB())}{Resources.TextResources.Kx()}");
                    }
                }
            }

            // Chaos Zone filter
            if (EnableChaosZoneFilter && eval.B() && _barEntropy > AbsorptionCMaintainRatio &&
                _barHurstH > IcebergIntervalCvThreshold && _barHurstH < 0.6)
            {
                eval.a(false);
                eval.C($"{Resources.TextResources.kY()}{_barHurstH.ToString(Resources.TextResources.bQ())}{Resources.TextResources.ky()}{_barEntropy.ToString(Resources.TextResources.bQ())}{Resources.TextResources.kZ()}");
            }

            // An expired global pause is cleared whether or not this evaluation passed, so the
            // check below only sees pauses that are still active.
            if (ConsecLossPauseThreshold > 0 && _consecLossPauseUntilAbsIndex >= 0 && f.A() > _consecLossPauseUntilAbsIndex)
            {
                _consecLossCount = 0; // 复位后从干净状态重新判定本次
                _consecLossPauseUntilAbsIndex = -1;
            }

            // Rejects while the bar index is at or before the pause-until index.
            if (eval.B() && ConsecLossPauseThreshold > 0 && _consecLossPauseUntilAbsIndex >= 0 && f.A() <= _consecLossPauseUntilAbsIndex)
            {
                eval.a(false);
                eval.C($"{Resources.TextResources.kz()}{_consecLossPauseUntilAbsIndex}{Resources.TextResources.eI()}");
            }

            // Uses the same expire-then-check order as the global pause, but per rule, with
            // counters and pause indexes stored in dictionaries keyed by eval.A(). A rule with no
            // entry is not paused.
            if (eval.B() && RuleConsecLossPauseThreshold > 0)
            {
                if (_ruleConsecLossPauseUntilAbsIndex.TryGetValue(eval.A(), out int ruleResumeBarIndex) && f.A() > ruleResumeBarIndex)
                {
                    _ruleConsecLossCount[eval.A()] = 0; // 过期復位後從乾淨狀態重新判定本次
                    _ruleConsecLossPauseUntilAbsIndex.Remove(eval.A());
                }
                if (_ruleConsecLossPauseUntilAbsIndex.TryGetValue(eval.A(), out int ruleResumeBarIdx) && f.A() <= ruleResumeBarIdx)
                {
                    eval.a(false);
                    eval.C($"{Resources.TextResources.LA()}{eval.A()}{Resources.TextResources.La()}{ruleResumeBarIdx}{Resources.TextResources.eI()}");
                }
            }

            return eval;
        }
    }
}
