using System;
using System.Collections.Generic;
using System.Linq;
using App.Licensing;
using App.Planning;
using Contracts;
using Model;
using Trading;
using TradingPlatform.BusinessLayer;
using ComponentRule = Trading.ComponentRegistry.ComponentRule;

namespace Indicator18
{
	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
	{
		// Looks up one of the indicator's own hidden strings by key; like Resources.TextResources it
		// gives the neutral value, the key itself, or for a format key the format of the same name.
		private static string E(string key) => key == "NumberFormat" ? Resources.TextResources.NumberFormat() : key == "ScoreFormat" ? Resources.TextResources.ScoreFormat() : key;

		// Sound files (labelled with the keys MaybeSoundFilePicker matches; default: the tones EnsureDefaultSoundFiles writes), summary decay, configured suite tier.
		[InputParameter("PowerTradesSoundBuyFile", 2590)] public string BigTradeSoundBuyFile = Resources.TextResources.gX();
		[InputParameter("PowerTradesSoundSellFile", 2590)] public string BigTradeSoundSellFile = Resources.TextResources.gx();
		[InputParameter("AggressionSoundBuyFile", 2591)] public string AggressionBucketSoundBuyFile = Resources.TextResources.gY();
		[InputParameter("AggressionSoundSellFile", 2591)] public string AggressionBucketSoundSellFile = Resources.TextResources.gy();
		[InputParameter("Signal summary recency decay", 2592, 0.5, 0.99, 0.01, 2)] public double SummaryRecencyDecay = 0.85;
		[InputParameter("Suite tier (0-4)", 2592, 0, 4, 1, 0)] public int VelnoLiaSuiteTier = 0;

		// === Static helpers: per-direction cooldown anchors ===

		private static bool IsAllowedByCooldownAnchor(int absIndex, int anchorAbsIndex, int cooldownBars, int signalDirection)
		{
			// A direction of zero is never allowed, whatever the anchor says.
			if (signalDirection == 0) return false;
			// The gap must be strictly greater than the cooldown. For example, with cooldownBars 3
			// and an anchor at 10, bar 13 is still blocked and bar 14 is the first one allowed.
			return absIndex - anchorAbsIndex > cooldownBars;
		}

		/// <summary>
		/// Buy and sell keep separate anchors, so a buy never delays a sell. Direction zero gets 0
		/// here.
		/// </summary>
		private static int GetSignalCooldownAnchorAbsIndex(CooldownState cooldownState, int signalDirection)
		{
			if (signalDirection > 0) return cooldownState.LastBuySignalAbsIndex;
			if (signalDirection < 0) return cooldownState.LastSellSignalAbsIndex;
			return 0;
		}

		private static int GetAlertCooldownAnchorAbsIndex(CooldownState cooldownState, int signalDirection)
		{
			if (signalDirection > 0) return cooldownState.LastBuyAlertAbsIndex;
			if (signalDirection < 0) return cooldownState.LastSellAlertAbsIndex;
			return 0;
		}

		private static void SetSignalCooldownAnchorAbsIndex(ref CooldownState cooldownState, int signalDirection, int absIndex)
		{
			// Direction zero leaves both anchors unchanged.
			if (signalDirection > 0) cooldownState.LastBuySignalAbsIndex = absIndex;
			else if (signalDirection < 0) cooldownState.LastSellSignalAbsIndex = absIndex;
		}

		private static void SetAlertCooldownAnchorAbsIndex(ref CooldownState cooldownState, int signalDirection, int absIndex)
		{
			if (signalDirection > 0) cooldownState.LastBuyAlertAbsIndex = absIndex;
			else if (signalDirection < 0) cooldownState.LastSellAlertAbsIndex = absIndex;
		}

		// === Signal-history adapters (last-N summaries) ===

		private static void AddSignalHistory(List<PivotLevel> target, IndicatorState snapshot, int capacity)
		{
			// Null and zero-signal snapshots leave the history as it is. A bar whose signal later
			// drops to zero keeps its earlier entry.
			if (snapshot == null || snapshot.Signal == 0)
				return;

			PivotLevel last = target.Count > 0 ? target[target.Count - 1] : null;
			// A snapshot for the same bar as the last entry overwrites that entry in place, so a
			// recomputed bar keeps one entry with its latest values. Only the last entry is
			// checked, so this relies on snapshots arriving in bar order.
			if (last != null && last.BarAbsIndex == snapshot.BarAbsIndex)
			{
				last.BarIndex = snapshot.BarIndex;
				last.Regime = snapshot.Regime;
				last.Band = snapshot.Band;
				last.Signal = snapshot.Signal;
				last.Score = snapshot.Score;
				last.Confidence01 = snapshot.Confidence01;
				last.StrengthWeight = snapshot.StrengthWeight;
				return;
			}

			target.Add(new PivotLevel
			{
				BarAbsIndex = snapshot.BarAbsIndex,
				BarIndex = snapshot.BarIndex,
				Regime = snapshot.Regime,
				Band = snapshot.Band,
				Signal = snapshot.Signal,
				Score = snapshot.Score,
				Confidence01 = snapshot.Confidence01,
				StrengthWeight = snapshot.StrengthWeight
			});

			// The oldest entries are trimmed from the front. A capacity of zero or less empties
			// the list right after the add.
			while (target.Count > capacity)
				target.RemoveAt(0);
		}

		private IEnumerable<string> BuildWeightedSummaryLines(List<PivotLevel> source, string title, int lookback, DeltaTotals bandHeat)
		{
			List<string> lines = new List<string>();
			// Sorting newest first makes index 0 the newest bar, whatever order the list is in. A
			// lookback of zero or less selects nothing and produces the no-signals line.
			List<PivotLevel> selected = source.OrderByDescending(entry => entry.BarAbsIndex).Take(lookback).ToList();
			lines.Add(title + E("SummarySectionPrefix") + selected.Count + E("SummaryCountSep") + lookback + E("SummaryLastSuffix"));

			if (selected.Count == 0)
			{
				lines.Add(E("SummaryNoSignals"));
				return lines;
			}

			// The decay is clamped to 0.5..0.99, so older entries always weigh less but never drop
			// to zero.
			double decay = Math.Max(0.5, Math.Min(0.99, SummaryRecencyDecay));
			int buyCount = 0;
			int sellCount = 0;
			double buyWeight = 0.0;
			double sellWeight = 0.0;
			double totalAbsWeight = 0.0;
			double weightTotal = 0.0;

			for (int i = 0; i < selected.Count; i += 1)
			{
				PivotLevel entry = selected[i];
				// The newest entry gets weight 1. With decay 0.9 the weights run 1, 0.9, 0.81.
				double recencyWeight = Math.Pow(decay, i);
				double weightedScore = entry.Confidence01 * recencyWeight;
				if (entry.Signal > 0)
				{
					buyCount++;
					buyWeight += weightedScore;
				}
				else if (entry.Signal < 0)
				{
					sellCount++;
					sellWeight += weightedScore;
				}

				totalAbsWeight += weightedScore;
				weightTotal += recencyWeight;
			}

			double directionalSum = buyWeight - sellWeight;
			// This is the recency-weighted mean confidence. For example, confidences 0.8 and 0.6
			// with decay 0.9 give (0.8 + 0.54) / 1.9 ≈ 0.705.
			double avgWeight = weightTotal > 0.0 ? totalAbsWeight / weightTotal : 0.0;
			PivotLevel newest = selected[0];

			lines.Add(E("SummaryLabelPrefix") + buyCount + E("SummaryCountSep") + sellCount + E("SummaryWeightSum") + FormatSigned(directionalSum) + E("SummaryAvgWeight") + avgWeight.ToString(E("NumberFormat")));
			lines.Add(E("SummaryBandPrefix") + FormatSigned(bandHeat.LeftLabel) + E("Args_DashSp") + FormatSigned(bandHeat.RightLabel) + E("Args_DashSp") + FormatSigned(bandHeat.CenterLabel));
			// Any non-positive signal prints the sell word. Entries added through AddSignalHistory
			// are never zero.
			lines.Add(E("SummaryNewestPrefix") + newest.BarIndex.ToString(Resources.TextResources.DateTimeFormat()) + E("SummaryFieldSep") + RegimeToShortCode(newest.Regime) + E("SummaryFieldSep") + (newest.Signal > 0 ? E("SignalBuyWord") : E("SignalSellWord")) + E("SummaryBandFieldSep") + BandToShortText(newest.Band) + E("SummarySigned") + newest.Score.ToString(E("ScoreFormat")) + E("SummaryConfPrefix") + newest.Confidence01.ToString(E("NumberFormat")));
			return lines;
		}

		private DeltaTotals ComputeBandHeatSummary(List<PivotLevel> source, int lookback)
		{
			DeltaTotals result = new DeltaTotals();
			// Unlike the text summary, at least one entry is always taken here.
			List<PivotLevel> selected = source.OrderByDescending(entry => entry.BarAbsIndex).Take(Math.Max(1, lookback)).ToList();
			result.SampleCount = selected.Count;
			if (selected.Count == 0)
				return result;

			double decay = Math.Max(0.5, Math.Min(0.99, SummaryRecencyDecay));
			for (int i = 0; i < selected.Count; i += 1)
			{
				PivotLevel entry = selected[i];
				if (entry.Signal == 0)
					continue;

				double recencyWeight = Math.Pow(decay, i);
				// Sell signals subtract, so each band total is a net buy-minus-sell heat.
				double signed = entry.Confidence01 * recencyWeight * (entry.Signal > 0 ? 1.0 : -1.0);
				switch (entry.Band)
				{
					case SignalBand.Left:
						result.LeftLabel += signed;
						break;
					case SignalBand.Right:
						result.RightLabel += signed;
						break;
					case SignalBand.Center:
						result.CenterLabel += signed;
						break;
				}
			}

			return result;
		}

		private static double ComputeDirectionalAlignmentScore(DeltaTotals weak, DeltaTotals strong)
		{
			double aggregate = 0.0;
			double weightTotal = 0.0;
			AccumulateBandAlignment(weak.LeftLabel, strong.LeftLabel, ref aggregate, ref weightTotal);
			AccumulateBandAlignment(weak.RightLabel, strong.RightLabel, ref aggregate, ref weightTotal);
			AccumulateBandAlignment(weak.CenterLabel, strong.CenterLabel, ref aggregate, ref weightTotal);
			// When no band has a non-negligible value on both sides, the score is 0. Otherwise it
			// lies between -1 and 1.
			return weightTotal <= 0.0 ? 0.0 : aggregate / weightTotal;
		}

		/// <summary>
		/// Same-sign bands add and opposite-sign bands subtract, scaled by how close the two
		/// magnitudes are. For example, a=2 and b=1 give ratio 0.5 and weight 1.5, adding 0.75 to
		/// the total. That band alone scores 0.5.
		/// </summary>
		private static void AccumulateBandAlignment(double a, double b, ref double total, ref double weight)
		{
			double left = Math.Abs(a);
			double right = Math.Abs(b);
			// A band that is near zero on either side is left out of both the total and the
			// weight.
			if (left <= AbQuoteEqualityEpsilon || right <= AbQuoteEqualityEpsilon)
				return;

			double avgWeight = (left + right) * 0.5;
			double polarity = Math.Sign(a) == Math.Sign(b) ? 1.0 : -1.0;
			double ratio = Math.Min(left, right) / Math.Max(left, right);
			total += polarity * ratio * avgWeight;
			weight += avgWeight;
		}

		private static AlignmentState ResolveAlignmentState(double score, double weakNet, double strongNet)
		{
			int weakSign = Math.Sign(weakNet);
			int strongSign = Math.Sign(strongNet);

			// The bands are checked from the top down. A score of 0.65 or more with mixed or zero
			// net signs falls to BlendedWave.
			if (score >= 0.65)
			{
				if (weakSign > 0 && strongSign > 0) return AlignmentState.Aligned;
				if (weakSign < 0 && strongSign < 0) return AlignmentState.Divergent;
				return AlignmentState.BlendedWave;
			}

			if (score >= 0.25)
			{
				if ((weakSign > 0 && strongSign > 0) || (weakSign < 0 && strongSign < 0))
					return AlignmentState.BlendedWave;

				return AlignmentState.Confluence;
			}

			// Scores strictly between -0.25 and 0.25 count as Confluence whatever the signs are.
			if (score > -0.25)
				return AlignmentState.Confluence;

			if (score > -0.65)
				return AlignmentState.Opposing;

			return AlignmentState.StronglyOpposing;
		}

		private static string FormatAlignmentState(AlignmentState state)
		{
			switch (state)
			{
				case AlignmentState.Aligned: return E("AlignAgreeFull");
				case AlignmentState.Divergent: return E("AlignDivergeFull");
				case AlignmentState.BlendedWave: return E("AlignPartialFull");
				case AlignmentState.Confluence: return E("AlignMixedFull");
				case AlignmentState.Opposing: return E("StateBreakingLong");
				case AlignmentState.StronglyOpposing: return E("View2StateEvolvingLong");
				default: return E("NoDataWord");
			}
		}

		/// <summary>
		/// The closed-bar check behind a strong signal's alert: sends one line (symbol, regime,
		/// side, band) to Telegram and the Alert Hub channels that are set up, and reports whether
		/// any of them took it, so the alert cooldown anchor moves only for a sent alert.
		/// </summary>
		private bool TrySendStrongAlert(IndicatorState s)
		{
			if (s == null || s.Signal == 0) return false;
			string symbol = Symbol?.Name ?? Resources.TextResources.DefaultSymbolName();
			string text = symbol + E("SummaryFieldSep") + RegimeToShortCode(s.Regime) + E("SummaryFieldSep") + (s.Signal > 0 ? E("SignalBuyWord") : E("SignalSellWord")) + E("SummaryBandFieldSep") + BandToShortText(s.Band);
			bool telegram = TryOpenTelegramWindow(false);
			if (telegram) System.Threading.Tasks.Task.Run(new TelegramSignalSender { Owner = this, Message = text }.Send);
			return SendAlertHubText(text, symbol) | telegram;
		}

		// === VWAP data accessors ===
		// Session VWAP accumulators: volume, price x volume and price squared x volume since the session date.
		private double _vwapBandsCumVol, _vwapBandsCumPV, _vwapBandsCumSqPV, _vwapBandsValue, _vwapBandsStdDev;
		private bool _vwapBandsHasData;
		private DateTime _vwapBandsSessionDate;

		public double VwapBandsCurrentVwap
		{
			// Callers get 0.0 until the first bar with volume in the current session.
			get { return _vwapBandsHasData ? _vwapBandsValue : 0.0; }
		}

		public double VwapBandsCurrentStdDev
		{
			get { return _vwapBandsHasData ? _vwapBandsStdDev : 0.0; }
		}

		/// <summary>
		/// Per-bar hook. Computes session VWAP/StdDev from the bar OHLCV using the
		/// configured price source (Close/Typical/Average); resets on a new date.
		/// </summary>
		internal void FeedVwapBandsBar(DateTime barTime, double open, double high, double low, double close, double volume)
		{
			// The feed runs when either VWAP bands or confluence zones is enabled, and only if the
			// tier also allows Level7.
			if (!(IsModuleActive(VwapBandsEnabled || ConfluenceZonesEnabled, ComponentRule.Level7))) return;

			// Bars with zero or negative volume are skipped entirely. A session reset therefore
			// waits for the first bar with volume on the new date.
			if (volume <= 0) return;

			DateTime barDate = barTime.Date;
			// Sessions are split on the calendar date of barTime, in whatever zone barTime is in.
			if (barDate != _vwapBandsSessionDate)
			{
				_vwapBandsCumVol = 0.0;
				_vwapBandsCumPV = 0.0;
				_vwapBandsCumSqPV = 0.0;
				_vwapBandsSessionDate = barDate;
				_vwapBandsHasData = false;
				_vwapBandsHistory.Clear();
			}

			double p;
			// 0 uses the close and 2 uses the OHLC average. Any other value uses the typical price
			// (H+L+C)/3.
			switch (VwapBandsPriceSource)
			{
				case 0: p = close; break;
				case 2: p = (open + high + low + close) / 4.0; break;
				default: p = (high + low + close) / 3.0; break;
			}

			_vwapBandsCumVol += volume;
			_vwapBandsCumPV += p * volume;
			_vwapBandsCumSqPV += p * p * volume;

			if (_vwapBandsCumVol > 0.0)
			{
				_vwapBandsValue = _vwapBandsCumPV / _vwapBandsCumVol;
				// Variance is E[p²] − VWAP². For example, p=10 and p=12 with volume 1 each give
				// CumPV 22, CumSqPV 244 and CumVol 2. That makes VWAP 11, variance 122 − 121 = 1
				// and StdDev 1.
				double variance = _vwapBandsCumSqPV / _vwapBandsCumVol - _vwapBandsValue * _vwapBandsValue;
				// Floating-point subtraction can leave a tiny negative variance, which is clamped
				// to 0 before the square root.
				_vwapBandsStdDev = variance > 0.0 ? Math.Sqrt(variance) : 0.0;
				_vwapBandsHasData = true;

				_vwapBandsHistory.Add(new VwapBandPoint
				{
					BarTime = barTime,
					Vwap = _vwapBandsValue,
					StdDev = _vwapBandsStdDev
				});
				// The history holds at most 2000 points, and the oldest are dropped first.
				if (_vwapBandsHistory.Count > 2000)
					_vwapBandsHistory.RemoveRange(0, _vwapBandsHistory.Count - 2000);
			}
		}

		/// <summary>
		/// Effective tier = the lower of the configured tier and the licensed tier.
		/// Cached for 60s so module checks don't hit the license validator on every call.
		/// </summary>
		private SuiteTier _effectiveSuiteTier;
		private DateTime _lastSuiteTierResolveUtc;
		// Bumped on every settings change, so the DOM window config rebuilds.
		private int _domWinCfgRev;

		private SuiteTier ResolveEffectiveSuiteTier(bool forceRefresh = false)
		{
			SuiteTier configuredTier = SuiteTier.Off;
			configuredTier = SuiteTier.Indis;
			if (configuredTier != SuiteTier.Off) return configuredTier;
			if (!VelnoLiaSuiteEnabled) return SuiteTier.Off;

			DateTime nowUtc = DateTime.UtcNow;
			// Within 60 seconds the cached tier is returned unless forceRefresh is set.
			if (!forceRefresh && (nowUtc - _lastSuiteTierResolveUtc).TotalSeconds < 60.0)
				return _effectiveSuiteTier;

			// The timestamp is taken before the lookups, so a failing lookup is still only retried
			// after 60 seconds.
			_lastSuiteTierResolveUtc = nowUtc;

			SuiteTier configured = SuiteTier.Off;
			try
			{
				int raw = VelnoLiaSuiteTier;
				// A raw value outside 0..4 leaves the configured tier Off.
				if (raw >= 0 && raw <= 4) configured = (SuiteTier)raw;
			}
			catch { /* settings getter can fire pre-init */ }

			SuiteTier licensed = SuiteTier.Off;
			try
			{
				var status = GetLicenseStatus();
				if (status != null && LicenseChecks.IsUsable(status))
					licensed = ComponentRegistry.ParseKind(status.ProductCode);
			}
			catch { /* license query may throw on platform restart */ }

			SuiteTier effective;
			// When the licence is missing, unusable or throws, the configured tier is used as it
			// is.
			if (licensed == SuiteTier.Off)
				effective = configured;
			else
				effective = (int)configured < (int)licensed ? configured : licensed;

			_effectiveSuiteTier = effective;
			return effective;
		}

		internal bool IsSuiteModuleActive(ComponentRule module)
		{
			SuiteTier tier = ResolveEffectiveSuiteTier();
			// An Off tier disables every module, whatever the registry says.
			if (tier == SuiteTier.Off) return false;
			return ComponentRegistry.Allows(tier, module);
		}

		/// <summary>
		/// TRUE only when BOTH the per-setting bool and the tier allow this module.
		/// </summary>
		internal bool IsModuleActive(bool legacyEnabled, ComponentRule module)
		{
			return legacyEnabled && IsSuiteModuleActive(module);
		}

		public string GetSuiteStatusLabel()
		{
			SuiteTier tier = ResolveEffectiveSuiteTier();
			int count = ComponentRegistry.CountRules(tier);
			string label = ComponentRegistry.GetLabel(tier);
			return $"{E("SuiteStatusPrefix")}{tier}{E("SuiteStatusModules")}{count}{E("SuiteStatusSkipped")}{_settingsGetterHits}{E("SuiteStatusCooldown")}{label}";
		}

		private static bool IsAlwaysHidden(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			if (_layerBExclusionSet.Contains(name)) return true;
			if (_domTierHidden.Contains(name)) return true;
			return false;
		}

		private static bool RpIsCandleLabel(string n)
		{
			return (n.StartsWith(E("WordBig"), StringComparison.Ordinal)
				|| n.StartsWith(E("WordLarge"), StringComparison.Ordinal)
				|| n.StartsWith(E("WordBtt"), StringComparison.Ordinal)
				|| n.StartsWith(E("WordRng"), StringComparison.Ordinal)
				|| n == E("MleTfTickLabel"));
		}

		private static bool FpIsImbalanceLabel(string n)
		{
			return (n.StartsWith(E("LabelStacked"), StringComparison.Ordinal)
				|| n.StartsWith(E("FpClr_Stack"), StringComparison.Ordinal)
				|| n.StartsWith(E("FpClr_Imb"), StringComparison.Ordinal)
				|| n.StartsWith(E("WordImb"), StringComparison.Ordinal)
				|| n.StartsWith(E("CtDebug_Stk"), StringComparison.Ordinal)
				|| n.StartsWith(E("WordImb"), StringComparison.Ordinal)
				|| n.StartsWith(E("FpClr_Imbal"), StringComparison.Ordinal));
		}

		private static bool FpIsPocVaLabel(string n)
		{
			return (n.StartsWith(E("LabelProfile"), StringComparison.Ordinal)
				|| n.StartsWith(E("PocLabel_Poc"), StringComparison.Ordinal)
				|| n.StartsWith(E("HolRoll"), StringComparison.Ordinal)
				|| n.StartsWith(E("PocLabel_Vah"), StringComparison.Ordinal)
				|| n.StartsWith(E("FpClr_Hvn"), StringComparison.Ordinal))
				|| n.StartsWith(E("HolPriorHon_Poc"), StringComparison.Ordinal);
		}

		private static TradingPlatform.BusinessLayer.SettingItemSeparatorGroup ResolveSection(ComponentRule m, string name)
		{
			string key = name ?? string.Empty;

			if (m == ComponentRule.Level0)
			{
				string section;
				// Level0 names are sorted through the lookup table. Unmapped or empty names land
				// in the main power-trades section.
				if (key.Length > 0 && _bigTradesSection.TryGetValue(key, out section))
				{
					if (section == E("SectionPowerTradesAdv")) return _secPowerTradesAdv;
					if (section == E("SectionAdaptive")) return _secAdaptive;
					if (section == E("SectionAggression")) return _secAggression;
					if (section == E("SectionBtDisplay")) return _secBtDisplay;
					if (section == E("SectionSound")) return _secSound;
					if (section == E("SectionAbsorption")) return _secAbsorption;
					if (section == E("SectionDom")) return _secDom;
					if (section == E("SectionLicense")) return _secLicense;
				}
				return _secPowerTrades;
			}

			switch (m)
			{
				// The first matching check wins, so the order of these checks decides where an
				// overlapping name goes.
				case ComponentRule.Level1:
					if (RpIsCandleLabel(key)) return _secCandles;
					if (FpIsImbalanceLabel(key)) return _secImbalance;
					if (FpIsPocVaLabel(key)) return _secPocVa;
					return _secFootprint;
				case ComponentRule.Level11:
					// This is checked before the candle test, which also matches this prefix, so
					// these names go to the range-profile section under Level11.
					if (key.StartsWith(E("WordRng"), StringComparison.Ordinal)) return _secRangeProfile;
					if (RpIsCandleLabel(key)) return _secCandles;
					if (FpIsImbalanceLabel(key)) return _secImbalance;
					if (FpIsPocVaLabel(key)) return _secPocVa;
					if (key.StartsWith(E("CvdStatsPrefix1"), StringComparison.Ordinal)
						|| key.StartsWith(E("CvdStatsPrefix2"), StringComparison.Ordinal)
						|| key.StartsWith(E("CvdStatsPrefix3"), StringComparison.Ordinal)
						|| key.StartsWith(E("CvdStatsPrefix4"), StringComparison.Ordinal))
						return _secCvdStats;
					return _secFootprintAdv;
				case ComponentRule.Level4:
					return _secGap;
				case ComponentRule.Level5:
					return _secComposite;
				case ComponentRule.Level12:
					return _secComposite;
				case ComponentRule.Level6:
					return _secBoxForce;
				case ComponentRule.Level7:
					return _secVwap;
				case ComponentRule.Level3:
					return key == E("BtDisplaySettingName") ? _secBtDisplay : _secBigAdv;
				case ComponentRule.Level8:
					return _secOrderFlow;
				case ComponentRule.Level9:
					return _secFlux;
				case ComponentRule.Level10:
					return _secTradeAuto;
				case ComponentRule.Level13:
					return _secDom;
				case ComponentRule.Level17:
					string ladderSection;
					if (key.Length > 0 && _domLadderSection.TryGetValue(key, out ladderSection))
					{
						if (ladderSection == E("SectionDomColumns")) return _secDomColumns;
						if (ladderSection == E("SectionDomAbsMbo")) return _secDomAbsMbo;
						if (ladderSection == E("SectionDomTape")) return _secDomTape;
						if (ladderSection == E("SectionDomFlow")) return _secDomFlow;
						if (ladderSection == E("SectionDomWindow")) return _secDomWindow;
						if (ladderSection == E("SectionDomLines")) return _secDomLines;
						if (ladderSection == E("SectionDomSupport")) return _secDomSupport;
					}
					return _secDomLadder;
				case ComponentRule.Level14:
					return _secAlertHub;
				case ComponentRule.Level16:
					return _secSessionLevels;
				case ComponentRule.Level15:
					return _secLvn;
			}
			// Modules not listed here get no section.
			return null;
		}

		private static ComponentRule? ResolveSettingModule(string settingName)
		{
			if (string.IsNullOrEmpty(settingName)) return null;

			ComponentRule dict;
			// An exact-name entry takes priority over the substring rules below.
			if (_settingExactMap.TryGetValue(settingName, out dict)) return dict;
			return ResolveByPrefix(settingName);
		}

		private static ComponentRule? ResolveByPrefix(string n)
		{
			string key = n;
			bool ContainsIgnoreCase(string token) => key.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

			// These are case-insensitive substring tests and the first match wins. Moving a rule
			// up or down can reassign names that contain several tokens.
			if (key.StartsWith(E("WordRng"), StringComparison.OrdinalIgnoreCase)) return ComponentRule.Level11;
			if (ContainsIgnoreCase(E("HolTodayO")) || ContainsIgnoreCase(E("HolTodayH"))) return ComponentRule.Level3;
			if (ContainsIgnoreCase(E("WordBcvd"))
				|| ContainsIgnoreCase(E("WordLarge"))
				|| ContainsIgnoreCase(E("FpClr_Hvn"))
				|| ContainsIgnoreCase(E("CbX"))
				|| ContainsIgnoreCase(E("CbxVtSt"))
				|| ContainsIgnoreCase(E("UpE"))
				|| ContainsIgnoreCase(E("WordBuyD")))
				return ComponentRule.Level11;
			if (ContainsIgnoreCase(E("HolPrevL")) || ContainsIgnoreCase(E("LabHol")) || ContainsIgnoreCase(E("GapPrefix3"))) return ComponentRule.Level4;
			if (ContainsIgnoreCase(E("WordDiff")) || ContainsIgnoreCase(E("WordD")) || ContainsIgnoreCase(E("CompositePrefix3"))) return ComponentRule.Level5;
			if (ContainsIgnoreCase(E("HolPriorSes")) || ContainsIgnoreCase(E("HolPriorH")) || ContainsIgnoreCase(E("BoxForcePrefix3")) || ContainsIgnoreCase(E("BoxForcePrefix4"))) return ComponentRule.Level6;
			if (ContainsIgnoreCase(E("WordVw")) || ContainsIgnoreCase(E("WordVwap")) || ContainsIgnoreCase(E("VwapPrefix3"))) return ComponentRule.Level7;
			if (ContainsIgnoreCase(E("WordOfl")) || ContainsIgnoreCase(E("WordPt")) || ContainsIgnoreCase(E("WordSpr")) || ContainsIgnoreCase(E("WordSds")) || ContainsIgnoreCase(E("OrderFlowPrefix5"))) return ComponentRule.Level8;
			if (ContainsIgnoreCase(E("WordFlux")) || ContainsIgnoreCase(E("TBox")) || ContainsIgnoreCase(E("WordLbl")) || ContainsIgnoreCase(E("FluxPrefix4"))) return ComponentRule.Level9;
			if (ContainsIgnoreCase(E("WordLg"))) return ComponentRule.Level14;
			if (ContainsIgnoreCase(E("WordDomAb")) || ContainsIgnoreCase(E("WordDomSet")) || ContainsIgnoreCase(E("TradeAutoPrefix3"))) return ComponentRule.Level10;
			if (ContainsIgnoreCase(E("HolSingN"))
				|| ContainsIgnoreCase(E("BigTradesPrefix2"))
				|| ContainsIgnoreCase(E("BigTradesPrefix3"))
				|| ContainsIgnoreCase(E("SectionAggression"))
				|| ContainsIgnoreCase(E("BigTradesPrefix5")))
				return ComponentRule.Level0;
			return null;
		}

		// === Settings visibility filter ===
		private TradingPlatform.BusinessLayer.SettingItem MaybeSoundFilePicker(TradingPlatform.BusinessLayer.SettingItem item, string name)
		{
			// Four sound settings become .wav file pickers. If creating one throws, the original
			// item is returned.
			try
			{
				if (name == E("PowerTradesSoundBuyFile")) return new TradingPlatform.BusinessLayer.SettingItemFile(name, BigTradeSoundBuyFile, E("FilterWav"), 0) { Text = name };
				if (name == E("PowerTradesSoundSellFile")) return new TradingPlatform.BusinessLayer.SettingItemFile(name, BigTradeSoundSellFile, E("FilterWav"), 0) { Text = name };
				if (name == E("AggressionSoundBuyFile")) return new TradingPlatform.BusinessLayer.SettingItemFile(name, AggressionBucketSoundBuyFile, E("FilterWav"), 0) { Text = name };
				if (name == E("AggressionSoundSellFile")) return new TradingPlatform.BusinessLayer.SettingItemFile(name, AggressionBucketSoundSellFile, E("FilterWav"), 0) { Text = name };
			}
			catch
			{
			}
			return item;
		}


		internal void InvalidateSettingsCache()
		{
			// MinValue forces the next settings read to rebuild. The revision bump lets anything
			// comparing _domWinCfgRev see that the configuration changed.
			_cachedSettingsUtc = DateTime.MinValue;
			_cachedSettings = null;
			_domWinCfgRev++;
		}

		private static IList<TradingPlatform.BusinessLayer.SettingItem> SettingsHandOut(IList<TradingPlatform.BusinessLayer.SettingItem> src, int diagMode, bool isRebuildList)
		{
			if (src == null) return null;

			// Mode 8 only runs the probe. It returns the same list for rebuild lists and a shallow
			// copy otherwise.
			if (diagMode == 8)
			{
				SettingsContaminationProbe(src);
				return isRebuildList ? (IList<TradingPlatform.BusinessLayer.SettingItem>)src
				       : new List<TradingPlatform.BusinessLayer.SettingItem>(src);
			}

			bool wantCopy = diagMode == 9;
			int hiddenTreated = 0;
			var filtered = new List<TradingPlatform.BusinessLayer.SettingItem>(src.Count);
			for (int i = 0; i < src.Count; i++)
			{
				var orig = src[i];
				// Null entries are kept so that positions stay aligned with src.
				if (orig == null) { filtered.Add(null); continue; }

				bool visible = true;
				// An item whose Visible getter throws is treated as visible.
				try { visible = orig.Visible; } catch { visible = true; }
				if (visible) hiddenTreated++;

				// Hidden items are passed through uncopied unless mode 9 is active.
				if (!visible && !wantCopy)
				{
					filtered.Add(orig);
					continue;
				}

				TradingPlatform.BusinessLayer.SettingItem copy = null;
				try { copy = orig.GetCopy(); } catch { copy = null; }
				// When GetCopy throws or returns null, the original item is used.
				filtered.Add(copy ?? orig);
			}
			return filtered;
		}

		private static void SettingsContaminationProbe(IList<TradingPlatform.BusinessLayer.SettingItem> src)
		{
			try
			{
				int total = 0, alreadyHidden = 0;
				TradingPlatform.BusinessLayer.SettingItem leakSample = null;
				for (int i = 0; i < src.Count; i++)
				{
					var it = src[i];
					if (it == null || it.Group == null) continue;
					total++;
					if (leakSample == null) leakSample = it;
					if (!it.IsVisualizationAllowed) alreadyHidden++;
				}
				// Logging is throttled to once every 2 seconds. Nothing is logged when no item has
				// a group.
				if (total == 0 || (DateTime.UtcNow - _contamLogUtc).TotalSeconds < 2) return;
				_contamLogUtc = DateTime.UtcNow;
				var sb = new System.Text.StringBuilder();
				var anchor = leakSample.Group;
				// The walk goes up at most 4 ancestor groups of the first grouped item.
				for (int guard = 0; anchor != null && guard < 4; anchor = anchor.Group, guard++)
				{
					if (sb.Length > 0) sb.Append(E("SupportKvSep"));
					sb.Append(anchor.Name).Append(anchor.VisibilityMode == TradingPlatform.BusinessLayer.VisibilityMode.Expanded
						? E("MateTopLabel")
						: Resources.TextResources.DefaultSymbolName());
				}
				string contexts = sb.ToString();
				SettingsDiagAppend(string.Concat(E("SameMaterialMatTotal"), src.Count, E("MateWorkingKit"), total, E("SameThanYes"), alreadyHidden, E("MateMode"), contexts));
			}
			catch { }
		}

		internal string CurrentSymbolPresetName()
		{
			string hits = null;
			// Presets are numbered from 1. Every matching preset name is joined into the result,
			// and a result with no match reports the custom label.
			for (int i = 1; i <= SymbolPresetNames.Length; i++)
				if (SymbolPresetMatches(i))
					hits = hits == null ? SymbolPresetNames[i - 1] : hits + E("Args_DashSp") + SymbolPresetNames[i - 1];
			return hits ?? E("SymbolPresetCustom");
		}

		internal bool SymbolPresetMatches(int idx)
		{
			int minTot, minBucket, minAbs;
			PresetValuesFor(idx, out minTot, out minBucket, out minAbs);
			// A preset matches only when all three thresholds are exactly equal.
			return PowerTradeMinTotalVolume == minTot
			       && AggressionBucketMinVolume == minBucket
			       && AbsorptionMinVolume == minAbs;
		}

		internal static void PresetValuesFor(int req, out int bt, out int cl, out int ab)
		{
			switch (req)
			{
				case 2: bt = SpringMaxRecoverySec; cl = 150; ab = MetaorderDefaultMaxDurSec; break;
				case 3: bt = 90; cl = 75; ab = 150; break;
				case 4: bt = 50; cl = SwingLegLookback; ab = 80; break;
				case 5: bt = SwingLegLookback; cl = LifecycleLookback; ab = MicroLogHeartbeatIntervalSec; break;
				case 6: bt = SwingLegLookback; cl = LifecycleLookback; ab = MicroLogHeartbeatIntervalSec; break;
				// Index 1 and any index outside 2..6 get this default row.
				default: bt = MicroLogHeartbeatIntervalSec; cl = 50; ab = 100; break;
			}
		}
	}
}
