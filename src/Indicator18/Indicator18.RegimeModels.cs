/*
 * Scores and classifies market conditions for the indicator. Static helpers turn one ModeInput
 * into a trend-style score, a counter-style score, a timeframe-alignment grade, a mode label and a
 * size multiplier. Instance helpers keep rolling state in three models held in fields on the
 * partial class: entropy, Hmm and Omega. Each model follows the same pattern: an Ensure method
 * creates it only if absent, a Reset method replaces it, ingest and update methods return early
 * while it is null, and getters return fixed defaults. Other helpers read tape and book windows to
 * flag phase transitions and level proximity, rate the signal time by Eastern-time session, and
 * estimate impact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Indicator18
{
	public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, global::TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
	{
		/// <summary>
		/// Combines the three scorers. The T and C totals feed DecideMode, with input.maxT and
		/// input.maxC serving as the previous-score baseline. The alignment result overrides the
		/// mode to Inactive when confirmation is impossible, and its grade drives sizing. The
		/// summary is built last, so it shows the overridden mode.
		/// </summary>
		internal static Indicator18.DualModeResult EvaluateDualMode(Indicator18.ModeInput input)
		{
			Indicator18.DualModeResult result = default(Indicator18.DualModeResult);
			Indicator18.RowStatistics tscore = Indicator18.ComputeTScore(input);
			Indicator18.BarStatistics cscore = Indicator18.ComputeCScore(input);
			result.tScore = tscore.Total;
			result.cScore = cscore.Total;
			result.tf = Indicator18.ComputeTfAlignment(input);
			result.Mode = Indicator18.DecideMode(tscore.Total, cscore.Total, input.maxT, input.maxC, input.activeThreshold);
			if (result.tf.cannotConfirm)
			{
				result.Mode = Indicator18.LabelMode.Inactive;
			}
			// Sizing reads the grade, not the final mode. A negative MtfBias still yields a zero
			// multiplier, because it forces Grade None, and every absorption case returns base 0
			// for None.
			result.SizeMultiplier = Indicator18.ComputeAdaptiveSizing(input, result.tf.Grade);
			result.summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.DualModeSummaryFormat(), new object[]
			{
				result.Mode,
				result.tScore,
				result.cScore,
				result.tf.Grade,
				result.tf.score,
				result.SizeMultiplier
			});
			return result;
		}

		/// <summary>
		/// Adds fixed points per condition, and each tiered group takes only its highest matching
		/// tier. MtfBias gives 25 when positive and 10 when zero. Structure gives 20, and Side
		/// gives 20 for Aligned or 10 for Partial. Momentum gives 15. Level price and weight each
		/// give 10 at 40 or more, or 5 at 20 or more. An active level subtracts 15. The maximum is
		/// 100. Example: bias 1, structure, Partial side, price 25 and an active level give
		/// 25+20+10+5-15 = 45.
		/// </summary>
		internal static Indicator18.RowStatistics ComputeTScore(Indicator18.ModeInput input)
		{
			Indicator18.RowStatistics result = default(Indicator18.RowStatistics);
			if (input.MtfBias > 0)
			{
				result.MtfPoints = 25.0;
			}
			else
			{
				if (input.MtfBias == 0)
				{
					result.MtfPoints = 10.0;
				}
			}
			if (input.HasStructure)
			{
				result.StructurePoints = 20.0;
			}
			if (input.Side == Indicator18.PriceSide.Aligned)
			{
				result.SidePoints = 20.0;
			}
			else
			{
				if (input.Side == Indicator18.PriceSide.Partial)
				{
					result.SidePoints = 10.0;
				}
			}
			if (input.HasMomentum)
			{
				result.MomentumPoints = 15.0;
			}
			if (input.Level.Price >= 40.0)
			{
				result.LevelPricePoints = 10.0;
			}
			else
			{
				if (input.Level.Price >= 20.0)
				{
					result.LevelPricePoints = 5.0;
				}
			}
			if (input.Level.Weight >= 40.0)
			{
				result.LevelWeightPoints = 10.0;
			}
			else
			{
				if (input.Level.Weight >= 20.0)
				{
					result.LevelWeightPoints = 5.0;
				}
			}
			if (input.Level.IsActive)
			{
				result.ActivePenalty = -15.0;
			}
			// The clamp matters only when the active-level penalty outweighs the other points. For
			// example, a lone 10-point zero-bias score with an active level gives -5, which is
			// reported as 0.
			result.Total = Math.Max(0.0, result.MtfPoints + result.StructurePoints + result.SidePoints + result.MomentumPoints + result.LevelPricePoints + result.LevelWeightPoints + result.ActivePenalty);
			result.tScoreExplanation = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.TScoreFormat(), new object[]
			{
				result.Total,
				result.MtfPoints,
				result.StructurePoints,
				result.SidePoints,
				result.MomentumPoints,
				result.LevelPricePoints,
				result.LevelWeightPoints,
				result.ActivePenalty
			});
			return result;
		}

		/// <summary>
		/// Uses the same tiered scheme for the counter side. Absorption flags give 25, 12 or 5, and
		/// the strongest flag wins. Absorption side gives 25, 15 or 5. Price-action level gives 20,
		/// 12 or 5 for levels 3, 2 and 1 and above. MtfBias gives 15 when zero and 8 when positive,
		/// the reverse emphasis of the T score. A counter signal adds 15 and an active level adds
		/// 10. Every term is non-negative, so no clamp is needed; the maximum is 110.
		/// </summary>
		internal static Indicator18.BarStatistics ComputeCScore(Indicator18.ModeInput input)
		{
			Indicator18.BarStatistics result = default(Indicator18.BarStatistics);
			if (input.HasStrongAbsorption)
			{
				result.AbsorptionPoints = 25.0;
			}
			else
			{
				if (input.HasModerateAbsorption)
				{
					result.AbsorptionPoints = 12.0;
				}
				else
				{
					if (input.HasWeakAbsorption)
					{
						result.AbsorptionPoints = 5.0;
					}
				}
			}
			if (input.Absorption == Indicator18.AbsorptionSide.Strong)
			{
				result.AbsorptionSidePoints = 25.0;
			}
			else
			{
				if (input.Absorption == Indicator18.AbsorptionSide.Moderate)
				{
					result.AbsorptionSidePoints = 15.0;
				}
				else
				{
					if (input.Absorption == Indicator18.AbsorptionSide.Weak)
					{
						result.AbsorptionSidePoints = 5.0;
					}
				}
			}
			// The enum is compared by its underlying integer value, so these thresholds depend on
			// the numeric values of its members.
			if ((int)input.PriceActionLevel >= 3)
			{
				result.PriceActionPoints = 20.0;
			}
			else
			{
				if ((int)input.PriceActionLevel >= 2)
				{
					result.PriceActionPoints = 12.0;
				}
				else
				{
					if ((int)input.PriceActionLevel >= 1)
					{
						result.PriceActionPoints = 5.0;
					}
				}
			}
			if (input.MtfBias == 0)
			{
				result.MtfPoints = 15.0;
			}
			else
			{
				if (input.MtfBias > 0)
				{
					result.MtfPoints = 8.0;
				}
			}
			if (input.HasCounterSignal)
			{
				result.CounterPoints = 15.0;
			}
			if (input.Level.IsActive)
			{
				result.ActiveLevelPoints = 10.0;
			}
			result.Total = result.AbsorptionPoints + result.AbsorptionSidePoints + result.PriceActionPoints + result.MtfPoints + result.CounterPoints + result.ActiveLevelPoints;
			result.cScoreExplanation = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.CScoreFormat(), new object[]
			{
				result.Total,
				result.AbsorptionPoints,
				result.AbsorptionSidePoints,
				result.PriceActionPoints,
				result.MtfPoints,
				result.CounterPoints,
				result.ActiveLevelPoints
			});
			return result;
		}

		/// <summary>
		/// Builds an alignment score from four parts. MtfBias gives 30 when positive, 15 when zero,
		/// or -30 with cannotConfirm when negative. Absorption flags give 25, 10 or 5, and
		/// absorption side gives 25, 15 or 5. Price action gives 20 when both confirms are set, 15
		/// for level 1 or more with absorption confirm, or 5 for level 1 or more alone. The grade
		/// is A at 80, B at 60, C at 40, else None, and cannotConfirm always forces None. Example:
		/// bias 0, moderate absorption, Strong side and level 1 with absorption confirm give
		/// 15+10+25+15 = 65, which is Grade B.
		/// </summary>
		internal static Indicator18.RowLabelInfo ComputeTfAlignment(Indicator18.ModeInput input)
		{
			Indicator18.RowLabelInfo result = default(Indicator18.RowLabelInfo);
			if (input.MtfBias > 0)
			{
				result.MtfPoints = 30.0;
			}
			else
			{
				if (input.MtfBias == 0)
				{
					result.MtfPoints = 15.0;
				}
				else
				{
					result.MtfPoints = -30.0;
					result.cannotConfirm = true;
				}
			}
			if (input.HasStrongAbsorption)
			{
				result.AbsorptionPoints = 25.0;
			}
			else
			{
				if (input.HasModerateAbsorption)
				{
					result.AbsorptionPoints = 10.0;
				}
				else
				{
					if (input.HasWeakAbsorption)
					{
						result.AbsorptionPoints = 5.0;
					}
				}
			}
			if (input.Absorption == Indicator18.AbsorptionSide.Strong)
			{
				result.AbsorptionSidePoints = 25.0;
			}
			else
			{
				if (input.Absorption == Indicator18.AbsorptionSide.Moderate)
				{
					result.AbsorptionSidePoints = 15.0;
				}
				else
				{
					if (input.Absorption == Indicator18.AbsorptionSide.Weak)
					{
						result.AbsorptionSidePoints = 5.0;
					}
				}
			}
			if (input.HasPriceActionConfirm && input.HasAbsorptionConfirm)
			{
				result.PriceActionPoints = 20.0;
			}
			else
			{
				if ((int)input.PriceActionLevel >= 1 && input.HasAbsorptionConfirm)
				{
					result.PriceActionPoints = 15.0;
				}
				else
				{
					if ((int)input.PriceActionLevel >= 1)
					{
						result.PriceActionPoints = 5.0;
					}
				}
			}
			result.score = result.MtfPoints + result.AbsorptionPoints + result.AbsorptionSidePoints + result.PriceActionPoints;
			if (result.cannotConfirm)
			{
				result.Grade = Indicator18.DisplayMode.None;
			}
			else
			{
				if (result.score >= 80.0)
				{
					result.Grade = Indicator18.DisplayMode.GradeA;
				}
				else
				{
					if (result.score >= 60.0)
					{
						result.Grade = Indicator18.DisplayMode.GradeB;
					}
					else
					{
						if (result.score >= 40.0)
						{
							result.Grade = Indicator18.DisplayMode.GradeC;
						}
						else
						{
							result.Grade = Indicator18.DisplayMode.None;
						}
					}
				}
			}
			result.tfExplanation = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.TfAlignmentFormat(), new object[]
			{
				result.Grade,
				result.score,
				result.MtfPoints,
				result.AbsorptionPoints,
				result.AbsorptionSidePoints,
				result.PriceActionPoints,
				result.cannotConfirm ? Resources.TextResources.CannotConfirmTag() : Resources.TextResources.DefaultSymbolName()
			});
			return result;
		}

		/// <summary>
		/// Returns the first rule that matches, in priority order: Transition when T fell and C
		/// rose by at least 10 from the previous values; Trend when T reaches the active threshold
		/// with C under 30; Counter for the mirror case; Dual when both reach 50; Inactive when
		/// both are under 40. Otherwise the larger score wins, and ties go to Trend. Example: T 55
		/// and C 45 with no previous scores match none of the first five rules and yield Trend.
		/// </summary>
		internal static Indicator18.LabelMode DecideMode(double tScore, double cScore, double prevT, double prevC, double activeThreshold = 0.0)
		{
			// A zero or negative threshold means the default of 60.
			double activeTh = activeThreshold > 0.0 ? activeThreshold : 60.0;
			// A previous value of zero or less disables the jump test, so without positive
			// baselines the result can never be Transition.
			bool tCollapsed = prevT > 0.0 && (prevT - tScore >= 10.0);
			bool cSurged = prevC > 0.0 && (cScore - prevC >= 10.0);
			Indicator18.LabelMode result;
			if (tCollapsed && cSurged)
			{
				result = Indicator18.LabelMode.Transition;
			}
			else
			{
				if (tScore >= activeTh && cScore < 30.0)
				{
					result = Indicator18.LabelMode.Trend;
				}
				else
				{
					if (cScore >= activeTh && tScore < 30.0)
					{
						result = Indicator18.LabelMode.Counter;
					}
					else
					{
						if (tScore >= 50.0 && cScore >= 50.0)
						{
							result = Indicator18.LabelMode.Dual;
						}
						else
						{
							if (tScore < 40.0 && cScore < 40.0)
							{
								result = Indicator18.LabelMode.Inactive;
							}
							else
							{
								result = (tScore >= cScore ? Indicator18.LabelMode.Trend : Indicator18.LabelMode.Counter);
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Multiplies three factors: a base set by absorption side and grade, a price-action scale,
		/// and 0.5 when absorption is unconfirmed. The base is 1, 0.75 or 0.5 for Strong at grades
		/// A, B and C; 0.75, 0.5 or 0.25 for Moderate; and 0.5, 0.25 or 0 for Weak. Grade None, or
		/// any other side, gives base 0 and therefore a result of 0. Example: Moderate, Grade B,
		/// level 1 without price-action confirm and no absorption confirm gives 0.5*0.75*0.5 =
		/// 0.1875.
		/// </summary>
		internal static double ComputeAdaptiveSizing(Indicator18.ModeInput input, Indicator18.DisplayMode tfGrade)
		{
			double baseSize;
			switch (input.Absorption)
			{
			case Indicator18.AbsorptionSide.Strong:
				baseSize = tfGrade == Indicator18.DisplayMode.GradeA ? 1.0 : (tfGrade == Indicator18.DisplayMode.GradeB ? 0.75 : (tfGrade == Indicator18.DisplayMode.GradeC ? 0.5 : 0.0));
				break;
			case Indicator18.AbsorptionSide.Moderate:
				baseSize = tfGrade == Indicator18.DisplayMode.GradeA ? 0.75 : (tfGrade == Indicator18.DisplayMode.GradeB ? 0.5 : (tfGrade == Indicator18.DisplayMode.GradeC ? 0.25 : 0.0));
				break;
			case Indicator18.AbsorptionSide.Weak:
				baseSize = tfGrade == Indicator18.DisplayMode.GradeA ? 0.5 : (tfGrade == Indicator18.DisplayMode.GradeB ? 0.25 : 0.0);
				break;
			default:
				baseSize = 0.0;
				break;
			}
			double priceActionScale;
			if (input.HasPriceActionConfirm)
			{
				// With price-action confirmation the scale exceeds 1 only at Grade A; Grade C and
				// None use 0.75.
				priceActionScale = tfGrade == Indicator18.DisplayMode.GradeA ? 1.25 : (tfGrade == Indicator18.DisplayMode.GradeB ? 1.0 : 0.75);
			}
			else
			{
				if ((int)input.PriceActionLevel >= 1)
				{
					priceActionScale = tfGrade == Indicator18.DisplayMode.GradeA ? 1.0 : (tfGrade == Indicator18.DisplayMode.GradeB ? 0.75 : 0.5);
				}
				else
				{
					// Without price-action evidence the base is left unscaled rather than reduced.
					priceActionScale = 1.0;
				}
			}
			double absorptionScale = input.HasAbsorptionConfirm ? 1.0 : 0.5;
			double raw = baseSize * priceActionScale * absorptionScale;
			// The largest possible product is 1.0*1.25*1.0 = 1.25, so with these tables the cap
			// can be reached but not exceeded.
			return Math.Min(raw, 1.25);
		}

		/// <summary>
		/// Creates the engine only once. Later calls with a different window or tick size are
		/// ignored, so ResetEntropyRuntime is needed to apply new settings.
		/// </summary>
		internal void EnsureEntropyRuntime(int windowSize, double medianTickSize = 0)
		{
			if (this.EntropyState == null)
			{
				this.EntropyState = new Indicator18.EntropyEngine(windowSize, medianTickSize);
			}
		}

		internal void ResetEntropyRuntime(int windowSize, double medianTickSize)
		{
			this.EntropyState = new Indicator18.EntropyEngine(windowSize, medianTickSize);
		}

		/// <summary>
		/// Buckets a price change into one of four moves, using the engine's Smoothing as the
		/// large-move threshold. It then counts the transition from the previous bucket to the new
		/// one in Counts and appends the bucket to Records. Example with a threshold of 0.5: +0.7
		/// is LargeUp, +0.2 is SmallUp, 0 is SmallDown, and -0.5 is LargeDown because the lower
		/// test is strict.
		/// </summary>
		internal void EntropyIngestPriceChange(double priceChange)
		{
			if (this.EntropyState == null)
			{
				return;
			}
			double threshold = this.EntropyState.Smoothing;
			Indicator18.ClusterMode transition;
			if (priceChange > threshold)
			{
				transition = Indicator18.ClusterMode.LargeUp;
			}
			else
			{
				if (priceChange > 0.0)
				{
					transition = Indicator18.ClusterMode.SmallUp;
				}
				else
				{
					if (priceChange > -threshold)
					{
						transition = Indicator18.ClusterMode.SmallDown;
					}
					else
					{
						transition = Indicator18.ClusterMode.LargeDown;
					}
				}
			}
			List<Indicator18.ClusterMode> history = this.EntropyState.Records;
			if (history.Count > 0)
			{
				Indicator18.ClusterMode prev = history[history.Count - 1];
				// Counts is indexed by the enum's integer values, and ComputeEntropy reads only
				// indices 0 to 3.
				ref int ptr = ref this.EntropyState.Counts[(int)prev, (int)transition];
				ptr++;
			}
			history.Add(transition);
			// History may grow to Capacity plus 50 before trimming. Each eviction first removes
			// the count for the pair formed by the two oldest records, never going below zero, so
			// Counts keeps matching the adjacent pairs that remain.
			while (history.Count > this.EntropyState.Capacity + 50)
			{
				if (history.Count >= 2)
				{
					Indicator18.ClusterMode evicted = history[0];
					Indicator18.ClusterMode evictedNext = history[1];
					int ecount = this.EntropyState.Counts[(int)evicted, (int)evictedNext];
					if (ecount > 0)
					{
						this.EntropyState.Counts[(int)evicted, (int)evictedNext] = ecount - 1;
					}
				}
				history.RemoveAt(0);
			}
		}

		/// <summary>
		/// Treats the transition counts as a joint distribution over 16 bucket pairs and returns
		/// its entropy in bits, from 0 to 4. With fewer than 20 records or fewer than 10 counted
		/// transitions, it returns only a summary with Value 0 and leaves the stored values
		/// untouched. Below 1.5 is ordered, above 1.8 is chaotic, and anything between is neutral.
		/// Example: 10 transitions split evenly over two pairs give p = 0.5 each, so entropy is 1
		/// bit and the result is ordered.
		/// </summary>
		internal Indicator18.EntropyResult ComputeEntropy()
		{
			Indicator18.EntropyResult result = default(Indicator18.EntropyResult);
			if (this.EntropyState == null || this.EntropyState.Records.Count < 20)
			{
				result.Summary = Resources.TextResources.EntropyInsufficientHistory();
				return result;
			}
			int[,] P = this.EntropyState.Counts;
			int total = 0;
			for (int i = 0; i < 4; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					total += P[i, j];
				}
			}
			if (total < 10)
			{
				result.Summary = Resources.TextResources.EntropyInsufficientTransitions();
				return result;
			}
			double entropy = 0.0;
			double invTotal = 1.0 / total;
			for (int i2 = 0; i2 < 4; i2++)
			{
				for (int j2 = 0; j2 < 4; j2++)
				{
					if (P[i2, j2] > 0)
					{
						double p = (double)P[i2, j2] * invTotal;
						entropy -= p * Math.Log(p) / Math.Log(2.0);
					}
				}
			}
			// Last and Total shift only on a successful computation, so Delta compares against the
			// previous successful result, not the previous ingest.
			this.EntropyState.Last = this.EntropyState.Total;
			this.EntropyState.Total = entropy;
			result.Value = entropy;
			result.Delta = entropy - this.EntropyState.Last;
			result.IsOrdered = entropy < 1.5;
			result.IsChaotic = entropy > 1.8;
			result.IsNeutral = !result.IsOrdered && !result.IsChaotic;
			result.Summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.EntropySummaryFormat(), entropy, result.Delta, result.IsOrdered ? Resources.TextResources.EntropyOrderedLabel() : (result.IsChaotic ? Resources.TextResources.EntropyChaoticLabel() : Resources.TextResources.EntropyNeutralLabel()));
			return result;
		}

		/// <summary>
		/// Returns a small additive adjustment. It adds 0.04 when a counter signal meets chaotic
		/// entropy or a non-counter signal meets ordered entropy. It subtracts 0.02 when entropy
		/// moved by 0.3 or more, so results range from -0.02 to +0.04. A Value near zero, such as
		/// the insufficient-history result, yields 0.
		/// </summary>
		internal static double ComputeEntropyAdjustment(Indicator18.EntropyResult entropy, bool signalIsCounter)
		{
			if (Math.Abs(entropy.Value) < 0.001)
			{
				return 0.0;
			}
			double adj = 0.0;
			if (signalIsCounter && entropy.IsChaotic)
			{
				adj += 0.04;
			}
			if (!signalIsCounter && entropy.IsOrdered)
			{
				adj += 0.04;
			}
			if (Math.Abs(entropy.Delta) >= 0.3)
			{
				adj -= 0.02;
			}
			return adj;
		}

		/// <summary>
		/// Reads tape and book windows around the signal time and raises up to four flags; three or
		/// more mark a phase transition. Fewer than 20 tape points return no flags. The flags are:
		/// high dispersion of per-price totals, a sign flip or more than doubling of Count-weighted
		/// Price between the window's halves, a lopsided latest book entry, and one-sided direction
		/// among valid points.
		/// </summary>
		internal Indicator18.AlertFlags DetectPhaseTransition(DateTime signalTimeUtc, int windowSec)
		{
			Indicator18.AlertFlags result = default(Indicator18.AlertFlags);
			List<global::App.Planning.PricePoint> tapeWindow = this.GetTapeWindow(signalTimeUtc, windowSec);
			if (tapeWindow.Count < 20)
			{
				result.summary = Resources.TextResources.PhaseTransitionInsufficientTape();
				return result;
			}
			Dictionary<long, double> priceLevels = new Dictionary<long, double>();
			for (int t = 0; t < tapeWindow.Count; t++)
			{
				// Keys round Value*100, so 101.234 and 101.229 both land in 10123. Each bucket
				// sums the Price field.
				long priceKey = (long)Math.Round(tapeWindow[t].Value * 100.0);
				if (!priceLevels.ContainsKey(priceKey))
				{
					priceLevels[priceKey] = 0.0;
				}
				priceLevels[priceKey] += tapeWindow[t].Price;
			}
			if (priceLevels.Count >= 3)
			{
				double mean = 0.0;
				foreach (KeyValuePair<long, double> pl in priceLevels)
				{
					mean += pl.Value;
				}
				mean /= (double)priceLevels.Count;
				double variance = 0.0;
				foreach (KeyValuePair<long, double> pl2 in priceLevels)
				{
					double diff = pl2.Value - mean;
					variance += diff * diff;
				}
				variance /= (double)priceLevels.Count;
				// The coefficient of variation is the population standard deviation divided by the
				// mean. A non-positive mean gives 0, so the flag stays off, and fewer than 3
				// buckets skip the test.
				double cv = (mean > 0.0) ? (Math.Sqrt(variance) / mean) : 0.0;
				result.whaleFragmentation = (cv > 1.5);
			}
			// With an odd count the extra point goes to the second half, so 21 points split 10 and
			// 11.
			int half = tapeWindow.Count / 2;
			double firstHalfVolume = 0.0;
			double secondHalfVolume = 0.0;
			for (int i = 0; i < tapeWindow.Count; i++)
			{
				double signedVol = (double)tapeWindow[i].Count * tapeWindow[i].Price;
				if (i < half)
				{
					firstHalfVolume += signedVol;
				}
				else
				{
					secondHalfVolume += signedVol;
				}
			}
			// The ratio test runs only when the first half exceeds 0.1 in magnitude, which also
			// avoids dividing by zero. Halves of 5 and 12 set the flag through a ratio of 2.4, and
			// halves of 5 and -1 set it through the sign test.
			if (firstHalfVolume * secondHalfVolume < 0.0 || (Math.Abs(firstHalfVolume) > 0.1 && Math.Abs(secondHalfVolume / firstHalfVolume) > 2.0))
			{
				result.causeTraceDivergence = true;
			}
			List<global::App.Planning.OhlcStats> bookWindow = this.GetBookWindow(signalTimeUtc, windowSec);
			if (bookWindow.Count > 0)
			{
				// Only the latest book entry is used. Median 70 and Typical 30 give |70-30|/100 =
				// 0.4, which is above 0.3.
				global::App.Planning.OhlcStats recentBook = bookWindow[bookWindow.Count - 1];
				double bookTotal = recentBook.Median + recentBook.Typical;
				if (bookTotal > 0.0)
				{
					double imbalance = Math.Abs(recentBook.Median - recentBook.Typical) / bookTotal;
					result.bookShapeChanged = (imbalance > 0.3);
				}
			}
			int isCounterCount = 0;
			int notCounterCount = 0;
			for (int j = 0; j < tapeWindow.Count; j++)
			{
				if (tapeWindow[j].IsValid)
				{
					if (tapeWindow[j].Count > 0)
					{
						isCounterCount++;
					}
					else
					{
						if (tapeWindow[j].Count < 0)
						{
							notCounterCount++;
						}
					}
				}
			}
			int totalCounter = isCounterCount + notCounterCount;
			// At least 3 directional valid points are required. The flag is set when one sign
			// holds 75 percent or more, for example 6 positive and 2 negative.
			if (totalCounter >= 3)
			{
				result.flowConcentrationChanged = ((double)Math.Max(isCounterCount, notCounterCount) / (double)totalCounter >= 0.75);
			}
			result.signalCount = (result.whaleFragmentation ? 1 : 0) + (result.causeTraceDivergence ? 1 : 0) + (result.bookShapeChanged ? 1 : 0) + (result.flowConcentrationChanged ? 1 : 0);
			result.isPhaseTransition = (result.signalCount >= 3);
			result.summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.PhaseTransitionFormat(), result.isPhaseTransition ? Resources.TextResources.PhaseTransitionLabel() : Resources.TextResources.NoPhaseTransitionLabel(), result.signalCount, result.whaleFragmentation ? 1 : 0, result.causeTraceDivergence ? 1 : 0, result.bookShapeChanged ? 1 : 0, result.flowConcentrationChanged ? 1 : 0);
			return result;
		}

		/// <summary>
		/// Converts the signal time to the Eastern zone named in resources, falling back to a fixed
		/// four-hour offset if lookup or conversion throws. It then maps minutes since midnight to
		/// a session label and a quality from 0 to 1. The blocked windows at 08:20-08:30 and
		/// 10:25-10:45 are tested first and set quality 0. Every range is half-open, so 09:05
		/// (minute 545) is post-open, not open. Uncovered times, such as 06:30-08:20, 08:30-09:00
		/// and from 14:30 on, are off-hours at 0.4.
		/// </summary>
		internal static Indicator18.MarkerInfo2 EvaluateTimeQuality(DateTime signalTimeUtc)
		{
			Indicator18.MarkerInfo2 result = default(Indicator18.MarkerInfo2);
			DateTime easternTime;
			try
			{
				TimeZoneInfo tzEastern = TimeZoneInfo.FindSystemTimeZoneById(Resources.TextResources.EasternTimeZoneId());
				easternTime = TimeZoneInfo.ConvertTimeFromUtc(signalTimeUtc, tzEastern);
			}
			catch
			{
				easternTime = signalTimeUtc.AddHours(-4.0);
			}
			int etMinutes = easternTime.Hour * 60 + easternTime.Minute;
			if (etMinutes >= 500 && etMinutes < 510)
			{
				result.Quality = 0.0;
				result.Session = Resources.TextResources.DataReleaseSessionLabel();
				result.IsBlocked = true;
			}
			else
			{
				if (etMinutes >= 625 && etMinutes < 645)
				{
					result.Quality = 0.0;
					result.Session = Resources.TextResources.NewsWindowSessionLabel();
					result.IsBlocked = true;
				}
				else
				{
					if (etMinutes >= 360 && etMinutes < 390)
					{
						result.Quality = 0.5;
						result.Session = Resources.TextResources.EarlySessionLabel();
					}
					else
					{
						if (etMinutes >= 540 && etMinutes < 545)
						{
							result.Quality = 0.3;
							result.Session = Resources.TextResources.OpenSessionLabel();
						}
						else
						{
							if (etMinutes >= 545 && etMinutes < 555)
							{
								result.Quality = 0.7;
								result.Session = Resources.TextResources.PostOpenSessionLabel();
							}
							else
							{
								if (etMinutes >= 555 && etMinutes < 625)
								{
									result.Quality = 1.0;
									result.Session = Resources.TextResources.MorningSessionLabel();
								}
								else
								{
									if (etMinutes >= 645 && etMinutes < 690)
									{
										result.Quality = 1.0;
										result.Session = Resources.TextResources.LateMorningSessionLabel();
									}
									else
									{
										if (etMinutes >= 690 && etMinutes < 780)
										{
											result.Quality = 0.8;
											result.Session = Resources.TextResources.MiddaySessionLabel();
										}
										else
										{
											if (etMinutes >= 780 && etMinutes < 840)
											{
												result.Quality = 0.5;
												result.Session = Resources.TextResources.AfternoonSessionLabel();
											}
											else
											{
												if (etMinutes >= 840 && etMinutes < 870)
												{
													result.Quality = 0.3;
													result.Session = Resources.TextResources.CloseSessionLabel();
												}
												else
												{
													result.Quality = 0.4;
													result.Session = Resources.TextResources.OffHoursSessionLabel();
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			result.Summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.TimeQualityFormat(), result.Session, result.Quality, result.IsBlocked ? Resources.TextResources.BlockedTag() : Resources.TextResources.DefaultSymbolName());
			return result;
		}

		/// <summary>
		/// Counts valid tape points within five ticks of any lvn price, any hvn price, or either
		/// the vah or val edge; null arrays simply add no hits. Fewer than 5 points or a
		/// non-positive tickSize returns only a summary. Score adds 1.5 per edge hit, capped at 4,
		/// and 1 per lvn hit, capped at 3, then caps the sum at 4. Hvn hits are reported but not
		/// scored. Example: 2 edge hits and 1 lvn hit score 3+1 = 4.
		/// </summary>
		internal Indicator18.LvnProximityResult ScoreLvnProximity(DateTime signalTimeUtc, int windowSec, double[] lvnPrices, double[] hvnPrices, double vah, double val, double tickSize)
		{
			Indicator18.LvnProximityResult result = default(Indicator18.LvnProximityResult);
			List<global::App.Planning.PricePoint> tapeWindow = this.GetTapeWindow(signalTimeUtc, windowSec);
			if (tapeWindow.Count < 5 || tickSize <= 0.0)
			{
				result.Summary = Resources.TextResources.LvnInsufficientTape();
				return result;
			}
			double proximityThreshold = tickSize * 5.0;
			double deepBuy = 0.0;
			double deepSell = 0.0;
			int deepCount = 0;
			for (int t = 0; t < tapeWindow.Count; t++)
			{
				global::App.Planning.PricePoint trade = tapeWindow[t];
				if (trade.IsValid)
				{
					bool atLvn = false;
					bool atHvn = false;
					bool atVaEdge = false;
					if (lvnPrices != null)
					{
						for (int l = 0; l < lvnPrices.Length; l++)
						{
							if (Math.Abs(trade.Value - lvnPrices[l]) <= proximityThreshold)
							{
								atLvn = true;
								break;
							}
						}
					}
					if (hvnPrices != null)
					{
						for (int h = 0; h < hvnPrices.Length; h++)
						{
							if (Math.Abs(trade.Value - hvnPrices[h]) <= proximityThreshold)
							{
								atHvn = true;
								break;
							}
						}
					}
					if (Math.Abs(trade.Value - vah) <= proximityThreshold || Math.Abs(trade.Value - val) <= proximityThreshold)
					{
						atVaEdge = true;
					}
					if (atLvn)
					{
						result.LvnHits++;
					}
					if (atHvn)
					{
						result.HvnHits++;
					}
					if (atVaEdge)
					{
						result.VaEdgeHits++;
					}
					// Only points near an lvn or an edge feed the flow balance. The sign of Count
					// gives the direction and Price gives the weight, so zero-Count points add to
					// neither side.
					if (atLvn || atVaEdge)
					{
						deepCount++;
						if (trade.Count > 0)
						{
							deepBuy += trade.Price;
						}
						else
						{
							if (trade.Count < 0)
							{
								deepSell += trade.Price;
							}
						}
					}
				}
			}
			double deepTotal = deepBuy + deepSell;
			// Buy 30 against sell 10 gives 20/40 = 0.5, and no qualifying weight gives 0.
			result.DeepFlowBias = ((deepTotal > 0.0) ? ((deepBuy - deepSell) / deepTotal) : 0.0);
			result.Score = 0.0;
			result.Score += Math.Min((double)result.VaEdgeHits * 1.5, 4.0);
			result.Score += Math.Min((double)result.LvnHits * 1.0, 3.0);
			result.Score = Math.Min(result.Score, 4.0);
			result.Summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.LvnProximityFormat(), new object[]
			{
				result.Score,
				result.LvnHits,
				result.HvnHits,
				result.VaEdgeHits,
				result.DeepFlowBias
			});
			return result;
		}

		/// <summary>
		/// These models are created lazily. A null field means the model is inactive, and each
		/// method below checks for null before touching it.
		/// </summary>
		internal Indicator18.HmmModel HmmState_;
		internal Indicator18.OmegaModel OmegaState;
		internal Indicator18.EntropyEngine EntropyState;

		internal void EnsureHmmRuntime()
		{
			if (this.HmmState_ == null)
			{
				this.HmmState_ = new Indicator18.HmmModel();
			}
		}

		internal void ResetHmmRuntime()
		{
			this.HmmState_ = new Indicator18.HmmModel();
		}

		/// <summary>
		/// Performs one normalized forward-filter step over three states, treating the stored Pi as
		/// the previous probabilities. Each new state's log weight is the log-sum-exp of previous
		/// log probability plus log transition probability, plus that state's log density for the
		/// five-value observation. The result is renormalized into Pi and copied to PriorA, PriorB
		/// and PriorC. Regime takes the largest, with ties favoring Normal, then Stress. After more
		/// than 100 steps, each update also adapts the parameters.
		/// </summary>
		internal void HmmUpdate(double volatilityBps, double depthChangePct, double spreadTicks, double omega, double kyleLambda)
		{
			if (this.HmmState_ == null)
			{
				return;
			}
			Indicator18.HmmModel rt = this.HmmState_;
			double[] obs = new double[]
			{
				volatilityBps,
				depthChangePct,
				spreadTicks,
				omega,
				kyleLambda
			};
			Array.Copy(obs, rt.Emission, 5);
			double[] logPrevState = new double[3];
			for (int i = 0; i < 3; i++)
			{
				// Zero or tiny probabilities map to -700 instead of negative infinity, so the sums
				// stay finite.
				logPrevState[i] = ((rt.Pi[i] > 1E-300) ? Math.Log(rt.Pi[i]) : -700.0);
			}
			double[] logEmission = new double[3];
			for (int j = 0; j < 3; j++)
			{
				logEmission[j] = Indicator18.HmmStudentTLogPdf(obs, j, rt);
			}
			double[] logAlpha = new double[3];
			double[] tmp = new double[3];
			for (int k = 0; k < 3; k++)
			{
				double maxVal = double.NegativeInfinity;
				for (int i2 = 0; i2 < 3; i2++)
				{
					double trLog = (rt.Transition[i2, k] > 1E-300) ? Math.Log(rt.Transition[i2, k]) : -700.0;
					tmp[i2] = logPrevState[i2] + trLog;
					if (tmp[i2] > maxVal)
					{
						maxVal = tmp[i2];
					}
				}
				double sumExp = 0.0;
				for (int n = 0; n < 3; n++)
				{
					// Subtracting the maximum keeps the largest term at exp(0) = 1, which avoids
					// underflow when all log values are very negative.
					sumExp += Math.Exp(tmp[n] - maxVal);
				}
				double logSum = maxVal + Math.Log(sumExp);
				logAlpha[k] = logSum + logEmission[k];
			}
			double maxAlpha = double.NegativeInfinity;
			for (int l = 0; l < 3; l++)
			{
				if (logAlpha[l] > maxAlpha)
				{
					maxAlpha = logAlpha[l];
				}
			}
			double normSum = 0.0;
			double[] newAlpha = new double[3];
			for (int m = 0; m < 3; m++)
			{
				newAlpha[m] = Math.Exp(logAlpha[m] - maxAlpha);
				normSum += newAlpha[m];
			}
			// Pi is overwritten only when the sum is positive, so non-finite log weights leave the
			// previous probabilities in place.
			if (normSum > 1E-300)
			{
				for (int m2 = 0; m2 < 3; m2++)
				{
					rt.Pi[m2] = newAlpha[m2] / normSum;
				}
			}
			rt.PriorA = rt.Pi[0];
			rt.PriorB = rt.Pi[1];
			rt.PriorC = rt.Pi[2];
			if (rt.PriorA >= rt.PriorB && rt.PriorA >= rt.PriorC)
			{
				rt.Regime = Indicator18.HmmRegime.Normal;
			}
			else
			{
				if (rt.PriorB >= rt.PriorC)
				{
					rt.Regime = Indicator18.HmmRegime.Stress;
				}
				else
				{
					rt.Regime = Indicator18.HmmRegime.Crisis;
				}
			}
			rt.Step++;
			if (rt.Step > 100)
			{
				Indicator18.HmmOnlineAdapt(obs, rt);
			}
		}

		/// <summary>
		/// Scores the observation under one state's per-dimension Mu, Sigma and Nu with a
		/// t-distribution-style log density using diagonal scaling. Each deviation is divided by
		/// Sigma, floored at 1e-10, then squared and summed, and the log of each Sigma is
		/// subtracted. A larger value means the observation fits that state better.
		/// </summary>
		private static double HmmStudentTLogPdf(double[] obs, int state, Indicator18.HmmModel rt)
		{
			int D = 5;
			double nu = rt.Nu[state];
			double logDet = 0.0;
			double quadForm = 0.0;
			for (int i = 0; i < D; i++)
			{
				double variance = rt.Sigma[state, i];
				if (variance < 1E-10)
				{
					variance = 1E-10;
				}
				double diff = (obs[i] - rt.Mu[state, i]) / variance;
				quadForm += diff * diff;
				logDet += Math.Log(variance);
			}
			double nuPlus = nu + (double)D;
			double logConst = Indicator18.LogGamma(0.5 * nuPlus) - Indicator18.LogGamma(0.5 * nu);
			double logPdf = logConst - 0.5 * (double)D * Math.Log(nu * 3.141592653589793) - logDet - 0.5 * nuPlus * Math.Log(1.0 + quadForm / nu);
			return logPdf;
		}

		/// <summary>
		/// Approximates the natural log of the gamma function by a series over table g, evaluated
		/// around x + 6.5. Non-positive inputs return 0. Here it receives half of Nu and half of Nu
		/// plus 5, which are positive whenever Nu is.
		/// </summary>
		private static double LogGamma(double x)
		{
			if (x <= 0.0)
			{
				return 0.0;
			}
			double[] g = new double[]
			{
				0.9999999999998099,
				676.5203681218851,
				-1259.1392167224028,
				771.3234287776531,
				-176.6150291621406,
				12.507343278686905,
				-0.13857109526572012,
				9.984369578019572E-06,
				1.5056327351493116E-07
			};
			double xx = x + 6.5;
			double sum = g[0];
			for (int i = 1; i < 9; i++)
			{
				sum += g[i] / (x + (double)i - 1.0);
			}
			return 0.5 * Math.Log(6.283185307179586) + (x - 0.5) * Math.Log(xx) - xx + Math.Log(sum);
		}

		/// <summary>
		/// Nudges the parameters toward recent data with very small steps weighted by the current
		/// Pi. Each transition row moves 0.1 percent toward Pi, is renormalized, and is replaced by
		/// the HmmDefaultTransition row if its self-transition drops below 0.7. Each state with
		/// probability of at least 0.01 moves its Mu toward obs by 0.001 times that probability. Nu
		/// is tuned from the average fourth power of the standardized deviations, but only while Nu
		/// exceeds 4.01, where 3(nu-2)/(nu-4) is finite and positive.
		/// </summary>
		private static void HmmOnlineAdapt(double[] obs, Indicator18.HmmModel rt)
		{
			for (int i = 0; i < 3; i++)
			{
				double w = rt.Pi[i];
				for (int j = 0; j < 3; j++)
				{
					double weighted = w * rt.Transition[i, j] * rt.Pi[j];
					rt.Transition[i, j] = 0.999 * rt.Transition[i, j] + 0.001 * ((weighted > 0.0) ? rt.Pi[j] : 0.0);
				}
				double rowSum = 0.0;
				for (int j2 = 0; j2 < 3; j2++)
				{
					rowSum += rt.Transition[i, j2];
				}
				if (rowSum > 0.0)
				{
					for (int j3 = 0; j3 < 3; j3++)
					{
						rt.Transition[i, j3] /= rowSum;
					}
				}
				if (rt.Transition[i, i] < 0.7)
				{
					for (int j4 = 0; j4 < 3; j4++)
					{
						rt.Transition[i, j4] = Indicator18.HmmDefaultTransition[i, j4];
					}
				}
			}
			for (int s = 0; s < 3; s++)
			{
				double w2 = rt.Pi[s];
				if (w2 >= 0.01)
				{
					for (int d = 0; d < 5; d++)
					{
						rt.Mu[s, d] = (1.0 - 0.001 * w2) * rt.Mu[s, d] + 0.001 * w2 * obs[d];
					}
				}
			}
			for (int s2 = 0; s2 < 3; s2++)
			{
				double w3 = rt.Pi[s2];
				if (w3 >= 0.01)
				{
					double nu = rt.Nu[s2];
					if (nu > 4.01)
					{
						double kurtosisSum = 0.0;
						for (int d2 = 0; d2 < 5; d2++)
						{
							double variance = rt.Sigma[s2, d2];
							if (variance < 1E-10)
							{
								variance = 1E-10;
							}
							double z = (obs[d2] - rt.Mu[s2, d2]) / variance;
							kurtosisSum += z * z * z * z;
						}
						double avgKurtosis = kurtosisSum / 5.0;
						// For nu 10 the expected value is 3*8/6 = 4, so an average above 4.8
						// lowers nu and an average below 3.2 raises it, each by 0.05 times the
						// state probability.
						double expectedKurtosis = 3.0 * (nu - 2.0) / (nu - 4.0);
						double nuAdjustment = 0.0;
						if (avgKurtosis > expectedKurtosis * 1.2)
						{
							nuAdjustment = -0.05;
						}
						else
						{
							if (avgKurtosis < expectedKurtosis * 0.8)
							{
								nuAdjustment = 0.05;
							}
						}
						if (nuAdjustment != 0.0)
						{
							double newNu = rt.Nu[s2] + nuAdjustment * w3;
							// Nu limits differ by state index: 8 to 50 for state 0, 4.5 to 20 for
							// state 1, and 3 to 10 for state 2.
							double floor2 = (s2 == 0) ? 8.0 : ((s2 == 1) ? 4.5 : 3.0);
							double cap;
							if (s2 == 0)
							{
								cap = 50.0;
							}
							else
							{
								if (s2 == 1)
								{
									cap = 20.0;
								}
								else
								{
									cap = 10.0;
								}
							}
							rt.Nu[s2] = Math.Max(floor2, Math.Min(cap, newNu));
						}
					}
				}
			}
		}

		/// <summary>
		/// Without a model the getters return fixed priors of 0.7, 0.2 and 0.1, plus Normal, so
		/// callers get usable values before EnsureHmmRuntime.
		/// </summary>
		internal double HmmGetProbNormal()
		{
			return (this.HmmState_ != null) ? this.HmmState_.PriorA : 0.7;
		}

		internal double HmmGetProbStress()
		{
			return (this.HmmState_ != null) ? this.HmmState_.PriorB : 0.2;
		}

		internal double HmmGetProbCrisis()
		{
			return (this.HmmState_ != null) ? this.HmmState_.PriorC : 0.1;
		}

		internal Indicator18.HmmRegime HmmGetMostLikelyState()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Regime : Indicator18.HmmRegime.Normal;
		}

		/// <summary>
		/// Emission holds the raw observation last passed to HmmUpdate, in parameter order; without
		/// a model these return 0.
		/// </summary>
		internal double HmmGetLastObsVolatilityBps()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Emission[0] : 0.0;
		}

		internal double HmmGetLastObsDepthChangePct()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Emission[1] : 0.0;
		}

		internal double HmmGetLastObsSpreadTicks()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Emission[2] : 0.0;
		}

		internal double HmmGetLastObsOmega()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Emission[3] : 0.0;
		}

		internal double HmmGetLastObsKyleLambda()
		{
			return (this.HmmState_ != null) ? this.HmmState_.Emission[4] : 0.0;
		}

		internal void EnsureOmegaRuntime()
		{
			if (this.OmegaState == null)
			{
				this.OmegaState = new Indicator18.OmegaModel();
			}
		}

		internal void ResetOmegaRuntime()
		{
			this.OmegaState = new Indicator18.OmegaModel();
		}

		/// <summary>
		/// Accumulates only increases in top-five bid and ask volume into Quantity, comparing
		/// against the previous snapshot stored in MaxAdverse and MaxFavorable. A previous bid of
		/// 100 and ask of 80 followed by 120 and 70 adds 20. Before HasSnapshot is set, a snapshot
		/// only records the levels. While OpenedAt is DateTime.MinValue, a snapshot starts the
		/// interval. Once a later snapshot arrives at least one second after OpenedAt,
		/// OmegaCalculate closes the interval.
		/// </summary>
		internal void OmegaIngestBookSnapshot(double bidVolTop5, double askVolTop5, DateTime timeUtc)
		{
			if (this.OmegaState == null)
			{
				return;
			}
			Indicator18.OmegaModel s = this.OmegaState;
			if (s.HasSnapshot)
			{
				double bidChange = Math.Max(0.0, bidVolTop5 - s.MaxAdverse);
				double askChange = Math.Max(0.0, askVolTop5 - s.MaxFavorable);
				s.Quantity += bidChange + askChange;
			}
			s.MaxAdverse = bidVolTop5;
			s.MaxFavorable = askVolTop5;
			s.HasSnapshot = true;
			if (s.OpenedAt != DateTime.MinValue)
			{
				double elapsedSec = (timeUtc - s.OpenedAt).TotalSeconds;
				if (elapsedSec >= 1.0)
				{
					this.OmegaCalculate(timeUtc, elapsedSec);
				}
			}
			else
			{
				s.OpenedAt = timeUtc;
			}
		}

		/// <summary>
		/// Sums traded volume for the current interval into AveragePrice, which OmegaCalculate
		/// divides by elapsed time and then clears.
		/// </summary>
		internal void OmegaIngestTrade(double volume)
		{
			if (this.OmegaState == null)
			{
				return;
			}
			this.OmegaState.AveragePrice += volume;
		}

		/// <summary>
		/// Turns the interval totals into per-second rates and sets RealizedPnl to the book-add
		/// rate divided by the trade rate. When trading is near zero it uses 10 if book volume was
		/// added, else 0. Example: 50 added against 20 traded over 2 seconds gives 25/10 = 2.5. The
		/// accumulators then reset, and the next interval starts at timeUtc.
		/// </summary>
		private void OmegaCalculate(DateTime timeUtc, double elapsedSec)
		{
			Indicator18.OmegaModel s = this.OmegaState;
			double bookDelta = s.Quantity / elapsedSec;
			double tradeDelta = s.AveragePrice / elapsedSec;
			s.RealizedPnl = ((tradeDelta > 0.001) ? (bookDelta / tradeDelta) : ((bookDelta > 0.0) ? 10.0 : 0.0));
			// Trades counts completed intervals. The first interval seeds the 0.05-weighted
			// average, and Multiplier copies that average for the first 10 intervals before
			// switching to a slower 0.001 average.
			if (s.Trades == 0)
			{
				s.UnrealizedPnl = s.RealizedPnl;
			}
			else
			{
				s.UnrealizedPnl = 0.05 * s.RealizedPnl + 0.95 * s.UnrealizedPnl;
			}
			if (s.Trades < 10)
			{
				s.Multiplier = s.UnrealizedPnl;
			}
			else
			{
				s.Multiplier = 0.001 * s.RealizedPnl + 0.999 * s.Multiplier;
			}
			s.Trades++;
			s.Quantity = 0.0;
			s.AveragePrice = 0.0;
			s.OpenedAt = timeUtc;
		}

		/// <summary>
		/// This is the 0.05-weighted average that OmegaIsStable compares. Without a model it is 0,
		/// so any positive threshold fails.
		/// </summary>
		internal double OmegaGetCurrent()
		{
			return (this.OmegaState != null) ? this.OmegaState.UnrealizedPnl : 0.0;
		}

		internal bool OmegaIsStable(double minThreshold)
		{
			return this.OmegaGetCurrent() >= minThreshold;
		}

		/// <summary>
		/// Applies a square-root impact rule: sigma times the square root of metaorder size over
		/// daily volume. Non-positive inputs are replaced with 150 for sigma and 300000 for volume.
		/// Because of that replacement, only a non-positive metaorder size reaches the
		/// invalid-input summary. Example: sigma 150, size 3000 and volume 300000 give 150*0.1 =
		/// 15.
		/// </summary>
		internal static Indicator18.ImpactResult EstimateImpact(double sigma, double metaorderSize, double dailyVolume)
		{
			Indicator18.ImpactResult result = default(Indicator18.ImpactResult);
			result.Sigma = ((sigma > 0.0) ? sigma : 150.0);
			result.MetaorderSize = metaorderSize;
			result.DailyVolume = ((dailyVolume > 0.0) ? dailyVolume : 300000.0);
			if (result.MetaorderSize <= 0.0 || result.DailyVolume <= 0.0)
			{
				result.Summary = Resources.TextResources.ImpactInvalidInput();
				return result;
			}
			result.ImpactBps = result.Sigma * Math.Sqrt(result.MetaorderSize / result.DailyVolume);
			result.Summary = string.Format(CultureInfo.InvariantCulture, Resources.TextResources.ImpactFormat(), new object[]
			{
				result.ImpactBps,
				result.Sigma,
				result.MetaorderSize,
				result.DailyVolume
			});
			return result;
		}
	}
}
