/*
 * Computes scalar order-flow, impact and metaorder metrics, and a trend-evaluation pipeline over
 * swing legs, as one part of the indicator class. Trade-driven buffers are appended by the ingest
 * methods under _msBufLock, and the metric methods copy them under that lock before doing any
 * arithmetic. Other metrics read the MetaorderState entries, the latest BookLast() snapshot or
 * cached fields such as _lastSigma15min. EvaluateTrend feeds the swing legs through the genotype,
 * fuel, pullback, death and breathing analyses, and then hands the assembled TradeContext to
 * ComputeTrendBoost. ComputeArrivalRateChange compares against a baseline that only
 * UpdatePrevArrivalRate sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        // ==================== Multi-lag imbalance state ====================
        private readonly List<int> _midPriceSigns;
        /// <summary>
        /// Entries are appended in arrival order, so the oldest sit at the front. The front trim in
        /// the ingest method and the early break in MultiImbalanceGet both rely on this time
        /// ordering.
        /// </summary>
        private readonly List<MultiImbalanceTrade> _multiImbalanceTrades; // 60s ring of (t, vol, aggressor)

        #region — Spring-Adjusted Propagator Confidence —

        /// <summary>
        /// Returns one of three fixed values. It compares the move over the newest five-step span
        /// with the move over the five steps before it, against the expected decay 6^-beta.
        /// Example: beta 0.5 gives about 0.408, and a recent move of 0.3 against a prior move of
        /// 1.0 gives a ratio of 0.3, so the result is 0.7. A ratio at or above the expected decay
        /// gives 0.3.
        /// </summary>
        internal double ComputeSpringPropagatorConfidence()
        {
            double[] returns;
            // Copies the buffer so that the beta estimate and the index math run without holding
            // the lock.
            lock (_msBufLock) { returns = _propagatorReturns.ToArray(); }
            int n = returns.Length;
            // Fewer than 10 values give a neutral 0.5. At exactly 10 values the Math.Max clamps
            // keep the earliest index at 0 instead of -1.
            if (n < 10) return 0.5;
            double beta = EstimatePropagatorBetaCore(returns);
            double expectedDecay = System.Math.Pow(6.0, -beta);
            double springReturn = System.Math.Abs(returns[n - 1] - returns[System.Math.Max(0, n - 6)]);
            double preSpringReturn = System.Math.Abs(returns[System.Math.Max(0, n - 6)] - returns[System.Math.Max(0, n - 11)]);
            // A flat prior span would make the ratio divide by almost zero, so the result stays
            // neutral.
            if (preSpringReturn < 1e-10) return 0.5;
            double recoveryFraction = springReturn / preSpringReturn;
            if (recoveryFraction < expectedDecay) return 0.7;
            return 0.3;
        }

        #endregion

        #region — D.2 Multi-Lag Order Flow Imbalance —

        /// <summary>
        /// The trim measures age against the utcNow passed in, not against the clock. A timestamp
        /// earlier than the front entry gives negative ages, so nothing is trimmed on that call.
        /// </summary>
        private void MultiImbalanceIngestTrade(double volume, int aggressor, DateTime utcNow)
        {
            lock (_msBufLock)
            {
                // A positive aggressor is later counted as buying, and zero or negative as
                // selling.
                _multiImbalanceTrades.Add(new MultiImbalanceTrade
                {
                    Time = utcNow,
                    Volume = volume,
                    Aggressor = aggressor
                });
                // Trim older than 60s
                while (_multiImbalanceTrades.Count > 0 &&
                       (utcNow - _multiImbalanceTrades[0].Time).TotalSeconds > 60.0)
                    _multiImbalanceTrades.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns a signed imbalance in [-1, 1] over the last windowSec seconds. The window ends
        /// at the newest stored trade, not at the current time. Each trade is weighted by the
        /// square root of its volume, which damps large prints. Example: buys of 4 and 9 give 2 + 3
        /// = 5, and a sell of 16 gives 4, so the result is (5 - 4) / 9, about 0.111. Windows longer
        /// than 60 s see no more data, because the ring keeps only 60 s.
        /// </summary>
        private double MultiImbalanceGet(double windowSec)
        {
            // Snapshot under lock
            MultiImbalanceTrade[] snap;
            lock (_msBufLock) { snap = _multiImbalanceTrades.ToArray(); }
            if (snap.Length == 0) return 0.0;
            DateTime cutoff = snap[snap.Length - 1].Time.AddSeconds(-windowSec);
            double buyVol = 0, sellVol = 0;
            // Scans from the newest trade backward. The break at the first trade older than the
            // cutoff depends on the buffer being in time order.
            for (int i = snap.Length - 1; i >= 0; i--)
            {
                MultiImbalanceTrade tr = snap[i];
                if (tr.Time < cutoff) break;
                // Negative volumes are clamped to zero before the square root, so they add
                // nothing.
                double sqrtVol = System.Math.Sqrt(System.Math.Max(0.0, tr.Volume));
                if (tr.Aggressor > 0) buyVol += sqrtVol; else sellVol += sqrtVol;
            }
            double total = buyVol + sellVol;
            // Covers an empty window and an all-zero-volume window, which both return 0 instead of
            // dividing by zero.
            if (total < 1e-10) return 0.0;
            return (buyVol - sellVol) / total;
        }
        #endregion

        #region — D.3 Stability Index —

        /// <summary>
        /// The result equals omega × relDamp². relDamp is the sum of Median and Typical from the
        /// latest book statistics, divided by High (floored at 1). Example: 40 / 80 gives 0.5, so
        /// the result is 0.25 × omega. With no book snapshot, depthDamp stays 0 and the index is 0.
        /// </summary>
        private double ComputeStabilityIndex()
        {
            double omega = OmegaGetCurrent();
            double depthDamp = 0.0;
            // The floor at 1 keeps the division defined when High is zero or missing.
            double maxDepth = 1.0;
            { global::App.Planning.OhlcStats db0 = BookLast(); if (db0 != null) { depthDamp = db0.Median + db0.Typical; maxDepth = System.Math.Max(1.0, db0.High); } }
            double relDamp = depthDamp / maxDepth;
            double stability = relDamp * omega;
            // relDamp is applied a second time here, on top of the multiplication by omega above.
            return stability * relDamp;
        }

        #endregion

        #region — D.4 Depth Impact Multiplier —

        /// <summary>
        /// Returns (average depth / current depth)^0.75, so a thinner book than its 20-sample
        /// average raises the multiplier. Example: average 100 and current 50 give 2^0.75, about
        /// 1.68. Any depth below 1, including a missing book, gives the neutral 1.0.
        /// </summary>
        private double ComputeDepthImpactMultiplier()
        {
            double curDepth = 0.0;
            { global::App.Planning.OhlcStats db0 = BookLast(); if (db0 != null) curDepth = db0.Median + db0.Typical; }
            double avgDepth = _avgBookDepth20;
            if (curDepth < 1 || avgDepth < 1) return 1.0;
            return System.Math.Pow(avgDepth / curDepth, 0.75);
        }

        #endregion

        #region — D.6 Post-Metaorder Decay Weight —

        /// <summary>
        /// Returns the weight 1 - sqrt(seconds / 60) for the newest completed metaorder, floored at
        /// 0. It reaches 0 at 60 s, so the 300 s cutoff only short-circuits older cases. Example:
        /// 15 s after End gives 1 - 0.5 = 0.5. The value is based on the clock, so it changes
        /// between calls even without new data.
        /// </summary>
        internal double ComputePostMetaorderDecay()
        {
            // Reads the property once into a local, so the null check, the count check and the
            // indexing all use the same instance.
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count == 0) return 0.0;
            CompletedMetaorder last = метаордер.Entries[метаордер.Entries.Count - 1];
            double sec =  (DateTime.UtcNow - last.End).TotalSeconds;
            if (sec > 300.0) return 0.0;
            double lambda = 60.0;
            return System.Math.Max(0.0, 1.0 - System.Math.Pow(sec / lambda, 0.5));
        }
        #endregion

        #region — D.7 LOB-Fractal-Alpha —

        /// <summary>
        /// Returns log base 4 of far depth / near depth. Example: far 400 and near 100 give a ratio
        /// of 4 and a result of 1.0. Equal depths give 0. A missing or sub-1 depth on either side
        /// returns 1.0.
        /// </summary>
        internal double EstimateLobAlpha()
        {
            double near = _lastBookDepthNear;
            double far = _lastBookDepthFar;
            if (near < 1 || far < 1) return 1.0;
            return System.Math.Log(far / near) / System.Math.Log(4.0);
        }

        #endregion

        #region — D.8 Order Balance Ratio —

        /// <summary>
        /// Returns the ratio of order creation rate to cancel rate, for example 3 / 2 = 1.5. A
        /// cancel rate below 0.01 returns the neutral 1.0 instead of a huge ratio.
        /// </summary>
        internal double ComputeOrderBalanceRatio()
        {
            if (_orderCancelRate < 0.01) return 1.0;
            return _orderCreateRate / System.Math.Max(0.01, _orderCancelRate);
        }
        #endregion

        #region — D.10 Child Volume Std Dev —

        /// <summary>
        /// Returns the Spread of the newest completed metaorder, or 1.0 when there is none.
        /// </summary>
        internal double ComputeChildVolStd()
        {
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count == 0) return 1.0;
            return метаордер.Entries[метаордер.Entries.Count - 1].Spread;
        }

        /// <summary>
        /// Counts completed metaorders that ended in the last 15 minutes of the clock, returned as
        /// a double. The backward scan stops at the first older entry, so it assumes Entries are
        /// ordered by End. A null state or empty list gives 0.
        /// </summary>
        internal double ComputeMetaorderArrivalRate()
        {
            var метаордер =  MetaorderState;
            if (метаордер == null) return 0.0;
            var cutoff =  DateTime.UtcNow;
            int count = 0;
            for (int i = метаордер.Entries.Count - 1; i >= 0; i--)
            {
                if ((cutoff - метаордер.Entries[i].End).TotalMinutes > 15.0) break;
                count++;
            }
            return count;
        }
        #endregion

        #region — D.11 Half-Life Volatility Predictor —

        /// <summary>
        /// With c = 1, this equals sigma1² × (T + iaHalf²), a variance-scale quantity. Example: T
        /// 4, sigma1 2 and iaHalf 2 give an iaRatio of 1, so 4 × 4 × 2 = 32. A non-positive T or
        /// sigma1 returns 0, which also keeps the square root of T defined.
        /// </summary>
        internal double PredictVolatility(int T, double sigma1, double iaHalf)
        {
            if (T <= 0 || sigma1 <= 0) return 0.0;
            double c = 1.0;
            double iaRatio = iaHalf / System.Math.Sqrt(T);
            return sigma1 * sigma1 * T * (1.0 + c * iaRatio * iaRatio);
        }

        /// <summary>
        /// Returns the relative deviation of the realized value from the prediction. Example:
        /// realized 40 against predicted 32 gives 0.25. A prediction below 1e-10 returns 0.
        /// </summary>
        internal double ComputeVolatilityAnomaly(double realized, double predicted)
        {
            if (predicted < 1e-10) return 0.0;
            return System.Math.Abs(realized - predicted) / predicted;
        }
        #endregion

        #region — D.12 Square-Root Impact with Permanent/Temporary Split —

        /// <summary>
        /// Returns the permanent share of accumulated big-trade impact, clamped to [0, 1]. A total
        /// below 0.01 returns the neutral 0.5.
        /// </summary>
        internal double EstimatePermanentImpactFraction()
        {
            if (_bigTradeImpactTotal < 0.01) return 0.5;
            return System.Math.Max(0.0, System.Math.Min(1.0, _bigTradeImpactPerm / _bigTradeImpactTotal));
        }
        #endregion

        #region — D.13 Normalized Spring Depth —

        /// <summary>
        /// Divides the spring size by the square-root impact 0.5 × sigma × sqrt(qSpring / volume).
        /// Example: sigma 4, qSpring 100 and volume 400 give 0.5 × 4 × 0.5 = 1, so the result
        /// equals springTicks. Non-positive inputs, or an impact below 0.01, return 1.0.
        /// </summary>
        internal double ComputeNormalizedSpringDepth(double springTicks, double sigma, double qSpring, double volume)
        {
            if (sigma <= 0 || volume <= 0 || qSpring <= 0) return 1.0;
            double sqrtImpact = 0.5 * sigma * System.Math.Sqrt(qSpring / volume);
            if (sqrtImpact < 0.01) return 1.0;
            return springTicks / sqrtImpact;
        }
        #endregion

        #region — D.14 Spring Omega Pre/Post Recovery —

        /// <summary>
        /// _omegaPreSpring is the baseline read by ComputeSpringOmegaRecovery. _prevArrivalCount is
        /// written only by UpdatePrevArrivalRate and read by ComputeArrivalRateChange. Both start
        /// at 0.
        /// </summary>
        private double _omegaPreSpring, _prevArrivalCount;

        /// <summary>
        /// Returns current omega divided by the pre-spring baseline. While the baseline is below
        /// 0.01, including its initial 0, the result is 1.0.
        /// </summary>
        internal double ComputeSpringOmegaRecovery()
        {
            if (_omegaPreSpring < 0.01) return 1.0;
            return OmegaGetCurrent() / _omegaPreSpring;
        }
        #endregion

        #region — D.15 Glosten-Milgrom Adverse Selection —

        /// <summary>
        /// With informedFraction fixed at 1, this reduces to 0.5 × sigma / sqrt(volume). Example:
        /// sigma 2 and volume 100 give 0.1. Non-positive inputs return 0.
        /// </summary>
        internal double ComputeAdverseSelectionTicks(double sigma15min, double volume15min)
        {
            if (sigma15min <= 0 || volume15min <= 0) return 0.0;
            double informedFraction = 1.0;
            return 0.5 * sigma15min * System.Math.Sqrt(informedFraction / volume15min);
        }
        #endregion

        #region — D.16 Glosten-Milgrom Mode Score —

        /// <summary>
        /// Adds up six pass/fail tests and clamps the total to [-1, 1]. If every test passes, the
        /// total is 0.9. The entropy and feedback tests add CascadePenaltyCritical when they fail,
        /// instead of a fixed amount.
        /// </summary>
        internal double ComputeLiquidityMode()
        {
            // A null VpinState gives 0, which counts as passing the below-0.3 test.
            double vpinVal = VpinState?.MinPrice ?? 0.0;
            double entropy = 0.0;
            { if (MicroRuntime != null) { entropy = ComputeEntropy().Value; } }
            double hurstVal = HurstGetCurrent();
            double omega = OmegaGetCurrent();
            double spread = 0.0;
            { global::App.Planning.OhlcStats db1 = BookLast(); if (db1 != null) spread = db1.High; }
            double feedback = PropagatorGetReflexivity();

            double score = 0.0;
            if (omega > 1.0) score += 0.2; else score -= 0.2;
            if (vpinVal < 0.3) score += 0.2; else score -= 0.1;
            if (entropy < 1.5) score += 0.15; else score += CascadePenaltyCritical;
            if (spread <= 2.0) score += 0.15; else score -= 0.1;
            if (hurstVal > 0.6) score += 0.1;
            if (feedback < 2.0) score += 0.1; else score += CascadePenaltyCritical;
            return System.Math.Max(-1.0, System.Math.Min(1.0, score));
        }
        #endregion

        #region — D.18 Cross-Metaorder Time-Lag Correlation —

        /// <summary>
        /// Returns a Price-weighted average of the signs of up to the five newest metaorders, in
        /// [-1, 1]. An Index of zero counts as negative. Example: Price 3 with a positive Index and
        /// Price 1 with a negative Index give (3 - 1) / 4 = 0.5. A total weight below 1 returns 0.
        /// </summary>
        internal double ComputeCrossMetaorderScore()
        {
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count < 2) return 0.0;
            int windowSize = System.Math.Min(5, метаордер.Entries.Count);
            int startIdx = метаордер.Entries.Count - windowSize;
            double score = 0.0;
            double weightSum = 0.0;
            for (int i = startIdx; i < метаордер.Entries.Count; i++)
            {
                CompletedMetaorder r = метаордер.Entries[i];
                double sign = r.Index > 0 ? 1.0 : -1.0;
                score += sign * r.Price;
                weightSum += r.Price;
            }
            if (weightSum < 1.0) return 0.0;
            return score / weightSum;
        }
        #endregion

        #region — E.1 Fractal Dimension D —

        /// <summary>
        /// Returns the Hurst estimate minus 0.5, so an estimate of 0.5 maps to 0.
        /// </summary>
        internal double ComputeFractionalD()
        {
            double Hv = HurstGetCurrent();
            return Hv - 0.5;
        }

        /// <summary>
        /// Scales sigma1 by T^H. Example: sigma1 1, T 16 and H 0.5 give 4. A non-positive H, T or
        /// sigma1 returns sigma1 unchanged.
        /// </summary>
        internal double FractionalVolScaling(double sigma1, int T)
        {
            double Hv = HurstGetCurrent();
            if (Hv <= 0 || T <= 0 || sigma1 <= 0) return sigma1;
            return sigma1 * System.Math.Pow(T, Hv);
        }
        #endregion

        #region — E.2 Hurst-Weighted Signal Probability —

        /// <summary>
        /// Maps a weighted mean m of the newest snapshot values to 0.5 + 0.5m. For example, m = 0.2
        /// gives 0.6. The lookback is int(20H + 10), so H = 0.5 gives 20, capped at the snapshot
        /// length. The weight (i + 1)^-(1 - H) gives the newest value a weight of 1 and decays more
        /// slowly as H rises. Fewer than 30 values return 0.5.
        /// </summary>
        internal double PredictNextSignProb()
        {
            int[] hurstSnap;
            { hurstSnap = HurstSnapshot(); }
            int n = hurstSnap.Length;
            if (n < 30) return 0.5;
            double Hv = HurstGetCurrent();
            int lookback = (int)(20.0 * Hv + 10.0);
            lookback = System.Math.Min(lookback, n);
            double weightedSum = 0.0;
            double weightSum = 0.0;
            for (int i = 0; i < lookback; i++)
            {
                int idx = n - 1 - i;
                double w = System.Math.Pow(i + 1, -(1.0 - Hv));
                weightedSum += hurstSnap[idx] * w;
                weightSum += w;
            }
            // Guards the division for degenerate weights and keeps the neutral 0.5.
            if (weightSum < 0.01) return 0.5;
            double trend = weightedSum / weightSum;
            return 0.5 + 0.5 * trend;
        }
        #endregion

        #region — E.3 Metaorder Direction Bias —

        /// <summary>
        /// Returns a multiplier of 1.2 when the aggregate metaorder sign agrees with
        /// signalDirection, and 0.8 when it opposes it. A zero Index, a null state, or a
        /// signalDirection other than +1/-1 gives 1.0.
        /// </summary>
        internal double ComputeMetaorderDirectionBias(int signalDirection)
        {
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Index == 0) return 1.0;
            int metaSign = метаордер.Index > 0 ? 1 : -1;
            if (metaSign == signalDirection) return 1.2;
            if (metaSign == -signalDirection) return 0.8;
            return 1.0;
        }
        #endregion

        #region — E.5 Hidden Large Participant Detection —

        /// <summary>
        /// Flags the newest metaorder when its Volume exceeds mean + 2·std over the last up-to-20
        /// entries, with the newest included in those statistics. Example: volumes 10, 10, 10, 10,
        /// 30 give a mean of 14 and a std of 8, so the threshold is 30 and 30 is not flagged. At
        /// least 5 entries are required.
        /// </summary>
        internal bool DetectLargeParticipant()
        {
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count < 5) return false;
            int windowSize = System.Math.Min(20, метаордер.Entries.Count);
            int startIdx = метаордер.Entries.Count - windowSize;
            double meanSize = 0.0, varSize = 0.0;
            for (int i = startIdx; i < метаордер.Entries.Count; i++)
            {
                double vol = метаордер.Entries[i].Volume;
                meanSize += vol;
                varSize += vol * vol;
            }
            meanSize /= windowSize;
            // Uses the population variance E[x²] - mean². The clamp below removes small negative
            // values that rounding can produce.
            double variance = varSize / windowSize - meanSize * meanSize;
            double std = System.Math.Sqrt(System.Math.Max(0.0, variance));
            CompletedMetaorder last = метаордер.Entries[метаордер.Entries.Count - 1];
            return last.Volume > meanSize + 2.0 * std;
        }
        #endregion

        #region — E.6 Multi-Regime VPIN Dynamic Threshold —

        /// <summary>
        /// Blends fixed thresholds 0.7, 0.5 and 0.3 by the regime probabilities. When the
        /// probabilities sum to 1, the result lies between 0.3 and 0.7. Example: 0.5 normal and 0.5
        /// stress give 0.6.
        /// </summary>
        internal double ComputeVpinDynamicThreshold(double pNormal, double pStress, double pCrisis)
        {
            return 0.7 * pNormal + 0.5 * pStress + 0.3 * pCrisis;
        }
        #endregion

        #region — E.10 Metaorder Sign Autocorrelation —

        /// <summary>
        /// Averages the product of consecutive metaorder signs over the last up-to-20 entries. An
        /// all-same run gives +1 and a strictly alternating run gives -1. A non-positive Index
        /// counts as -1. Example: +, +, -, -, + gives +1, -1, +1, -1, which averages to 0.
        /// </summary>
        internal double ComputeMetaorderSignCorrelation()
        {
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count < 5) return 0.0;
            int windowSize = System.Math.Min(20, метаордер.Entries.Count);
            int startIdx = метаордер.Entries.Count - windowSize;
            double corrSum = 0.0;
            int corrCount = 0;
            for (int i = startIdx + 1; i < метаордер.Entries.Count; i++)
            {
                int signCurr = метаордер.Entries[i].Index > 0 ? 1 : -1;
                int signPrev = метаордер.Entries[i - 1].Index > 0 ? 1 : -1;
                corrSum += signCurr * signPrev;
                corrCount++;
            }
            if (corrCount == 0) return 0.0;
            return corrSum / corrCount;
        }
        #endregion

        #region — E.14 Feedback Loop Ratio —

        /// <summary>
        /// Divides the absolute reflexivity by |beta| × (0.01 × sigma15) × sqrt(volume15). Example:
        /// beta 0.5, sigma 10 (giving 0.1) and volume 100 (giving 10) produce 0.5, so a feedback of
        /// 1 gives 2. A denominator below 0.01 returns 1.0.
        /// </summary>
        internal double ComputeFeedbackRatio()
        {
            double feedback = System.Math.Abs(PropagatorGetReflexivity());
            double beta = EstimatePropagatorBeta();
            // When the 15-minute sigma or volume is not positive yet, 0.01 and 1.0 are used
            // instead, so the formula stays finite.
            double deltaDtPrice = _lastSigma15min > 0 ? _lastSigma15min * 0.01 : 0.01;
            double deltaQPlus = _lastVolume15min > 0 ? _lastVolume15min : 1.0;
            double tempImpact = System.Math.Abs(beta) * deltaDtPrice * System.Math.Sqrt(deltaQPlus);
            if (tempImpact < 0.01) return 1.0;
            return feedback / tempImpact;
        }
        #endregion

        #region — E.15 Metaorder Arrival Rate Change —

        /// <summary>
        /// Returns the current 15-minute arrival count divided by the baseline from the last
        /// UpdatePrevArrivalRate call. Example: a baseline of 4 and a current count of 6 give 1.5.
        /// Because counts are whole numbers, a baseline below 0.5 means zero, and the result is
        /// 1.0.
        /// </summary>
        internal double ComputeArrivalRateChange()
        {
            double curr = ComputeMetaorderArrivalRate();
            if (_prevArrivalCount < 0.5) return 1.0;
            return curr / _prevArrivalCount;
        }

        /// <summary>
        /// Rolls the baseline forward. Until it is first called, the baseline is 0, so
        /// ComputeArrivalRateChange stays at 1.0.
        /// </summary>
        internal void UpdatePrevArrivalRate()
        {
            _prevArrivalCount = ComputeMetaorderArrivalRate();
        }
        #endregion

        #region — E.7 Temporary Impact T₁ Term (within D.12 formula) —

        /// <summary>
        /// Produces a negative adjustment -decay × 0.5 × sigma × sqrt(latest.Price / volume).
        /// Example: decay 0.5, sigma 2, Price 100 and volume 400 give -0.5 × 0.5 = -0.25. The decay
        /// floor of 0.1 means the adjustment is nonzero only within about 48.6 s of the newest
        /// metaorder's End.
        /// </summary>
        internal double ComputeTempImpactT1Adjust()
        {
            double decay = ComputePostMetaorderDecay();
            if (decay < 0.1) return 0.0;
            var метаордер =  MetaorderState;
            if (метаордер == null || метаордер.Entries.Count == 0) return 0.0;
            CompletedMetaorder latest = метаордер.Entries[метаордер.Entries.Count - 1];
            // Falls back to 1.0 for sigma or volume when the cached 15-minute statistics are not
            // positive.
            double sigma = _lastSigma15min > 0 ? _lastSigma15min : 1.0;
            double volume = _lastVolume15min > 0 ? _lastVolume15min : 1.0;
            double sqrtComp = 0.5 * sigma * System.Math.Sqrt(latest.Price / volume);
            return -decay * sqrtComp;
        }
        #endregion

        #region — C.1 Mid-Price Sign Bias —

        /// <summary>
        /// Records +1 for a trade above the mid and -1 for a trade below it. Trades exactly at the
        /// mid, or with a non-positive bid or ask, are skipped. The oldest sign is dropped once the
        /// list grows beyond 500.
        /// </summary>
        internal void MidPriceIngestTrade(double tradePrice, double bidPrice, double askPrice)
        {
            if (bidPrice <= 0 || askPrice <= 0) return;
            double mid = (bidPrice + askPrice) * 0.5;
            int sign = tradePrice > mid ? 1 : tradePrice < mid ? -1 : 0;
            if (sign == 0) return;
            lock (_msBufLock)
            {
                _midPriceSigns.Add(sign);
                if (_midPriceSigns.Count > 500) _midPriceSigns.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns a weighted mean in [-1, 1] of up to the 100 newest signs, with weights 1 / (1 +
        /// 0.05i). The newest sign has weight 1 and the 20th back has weight 0.5. Fewer than 20
        /// signs give 0.
        /// </summary>
        internal double ComputeMidPriceSignBias()
        {
            int[] snap;
            lock (_msBufLock) { snap = _midPriceSigns.ToArray(); }
            int n = snap.Length;
            if (n < 20) return 0.0;
            int lookback = System.Math.Min(100, n);
            double weightedSum = 0.0, weightSum = 0.0;
            for (int i = 0; i < lookback; i++)
            {
                int idx = n - 1 - i;
                double w = 1.0 / (1.0 + i * 0.05);
                weightedSum += snap[idx] * w;
                weightSum += w;
            }
            return weightSum > 0 ? weightedSum / weightSum : 0.0;
        }
        #endregion


        // ==================== NOTEWORTHY 20-36: TREND ANALYSIS ENGINE ====================

        /// <summary>Evaluates full trend from outer-most swing backward to current pullback area.</summary>
        internal TradeContext EvaluateTrend(List<SwingLeg> swingLegs, DateTime signalTimeUtc, int tapeWindowSec, AbsorptionEvent latestAbsorption)
        {
            // For null input or fewer than 3 legs, only Comment is filled and every other field
            // keeps its default.
            TradeContext result = default;
            if (swingLegs == null || swingLegs.Count < 3)
            {
                result.Comment = global::Resources.TextResources.TrendInsufficientLegs();
                return result;
            }
            // The order matters. DetectTrendDeath reads the fuel (Entry) and genotype (Source)
            // results computed first, and ComputeTrendBoost must run last because it reads every
            // filled field.
            result.Source = ClassifyTrendGenotype(swingLegs);
            result.Entry = AnalyzeTrendFuel(signalTimeUtc, tapeWindowSec);
            result.Exit = GradeLatestPullback(swingLegs, latestAbsorption);
            result.Flags = DetectTrendDeath(swingLegs, result.Entry, result.Source);
            result.Zone = EvaluateSwingBreathing(swingLegs);
            result.Score = ComputeTrendBoost(result);
            result.Comment = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.TrendSummaryFormat(),
                result.Source.Genotype, result.Entry.Kind, result.Exit.Kind, result.Flags.Kind,
                result.Zone.Kind, result.Score);
            return result;
        }

        /// <summary>NOTEWORTHY 22: Classify impulse vs correction legs and assign genotype.</summary>
        internal ColorInfo ClassifyTrendGenotype(List<SwingLeg> swingLegs)
        {
            // Splits the legs into impulse and correction sets and derives size, retest, tick and
            // reversal statistics. A fixed decision order then picks the genotype. Fewer than 2
            // impulse legs return None with only Summary set.
            ColorInfo r = default;
            var impulse = new List<SwingLeg>();
            var correction = new List<SwingLeg>();
            for (int i = 0; i < swingLegs.Count; i++)
            {
                if (swingLegs[i].IsImpulse) impulse.Add(swingLegs[i]); else correction.Add(swingLegs[i]);
            }
            if (impulse.Count < 2)
            {
                r.Genotype = ColorMode.None;
                r.Summary = global::Resources.TextResources.GenotypeInsufficientImpulses();
                return r;
            }
            // The coefficient of variation uses absolute impulse sizes and the population std.
            // Example: sizes 2 and 4 give a mean of 3, a std of 1 and a CV of about 0.333.
            double mean = 0;
            for (int i = 0; i < impulse.Count; i++) mean += System.Math.Abs(impulse[i].PriceChange);
            mean /= impulse.Count;
            double varSum = 0;
            for (int i = 0; i < impulse.Count; i++)
            {
                double d = System.Math.Abs(impulse[i].PriceChange) - mean;
                varSum += d * d;
            }
            varSum /= impulse.Count;
            double std = System.Math.Sqrt(varSum);
            r.SwingSizeCv = mean > 0 ? std / mean : 0;
            // SizeTrend is the relative change of the mean impulse size from the earlier half to
            // the later half. Example: impulses 2, 2, 3, 3 give (3 - 2) / 2 = 0.5.
            int half = impulse.Count / 2;
            if (half < 1) half = 1;
            double gapFirst = 0, gapAfter = 0;
            int cntFirst = 0, cntAfter = 0;
            for (int i = 0; i < impulse.Count; i++)
            {
                if (i < half) { gapFirst += System.Math.Abs(impulse[i].PriceChange); cntFirst++; }
                else { gapAfter += System.Math.Abs(impulse[i].PriceChange); cntAfter++; }
            }
            if (cntFirst > 0) gapFirst /= cntFirst;
            if (cntAfter > 0) gapAfter /= cntAfter;
            r.SizeTrend = gapFirst > 0 ? (gapAfter - gapFirst) / gapFirst : 0;
            // Pairs the i-th correction with the i-th impulse. RetestTrend is the relative change
            // of the retracement ratio between the earlier and later halves of those pairs. With
            // fewer than 2 corrections it stays 0.
            if (correction.Count >= 2 && impulse.Count >= 2)
            {
                double retestFirst = 0, retestAfter = 0;
                int retSlots = System.Math.Min(correction.Count, impulse.Count);
                int half2 = retSlots / 2;
                if (half2 < 1) half2 = 1;
                int rf = 0, ra = 0;
                for (int i = 0; i < retSlots; i++)
                {
                    double imp = System.Math.Abs(impulse[System.Math.Min(i, impulse.Count - 1)].PriceChange);
                    double corr = System.Math.Abs(correction[i].PriceChange);
                    double ratio = imp > 0 ? corr / imp : 0;
                    if (i < half2) { retestFirst += ratio; rf++; }
                    else { retestAfter += ratio; ra++; }
                }
                if (rf > 0) retestFirst /= rf;
                if (ra > 0) retestAfter /= ra;
                r.RetestTrend = retestFirst > 0 ? (retestAfter - retestFirst) / retestFirst : 0;
            }
            double sumImpTick = 0, sumCorrTick = 0;
            for (int i = 0; i < impulse.Count; i++) sumImpTick += impulse[i].TickCount;
            for (int i = 0; i < correction.Count; i++) sumCorrTick += correction[i].TickCount;
            // The value 99 is used when the corrections have no ticks, so the ratio stays finite.
            r.ImpulseTickRatio = sumCorrTick > 0 ? sumImpTick / sumCorrTick : 99;
            int reversals = 0;
            for (int i = 1; i < swingLegs.Count; i++)
            {
                // Counts a reversal where a leg starts more than 0.02 price units away from where
                // the previous leg ended. ReversalRate is that count divided by the number of leg
                // transitions.
                double range = System.Math.Abs(swingLegs[i].StartPrice - swingLegs[i - 1].EndPrice);
                if (range > 0.02) reversals++;
            }
            r.ReversalRate = swingLegs.Count > 1 ? (double)reversals / (swingLegs.Count - 1) : 0;
            ColorMode genotype;
            double conf = 0.5;
            // Tests are checked in order. A ReversalRate of 0.2 or more means Choppy, whatever the
            // other statistics say. Confidence is capped at 1, so a rate of 0.5 gives 1.1 and then
            // 1.0.
            if (r.ReversalRate >= 0.2)
            {
                genotype = ColorMode.Choppy;
                conf = 0.6 + r.ReversalRate;
            }
            else if (r.SwingSizeCv >= 0.6)
            {
                if (r.SizeTrend > 0.2 && r.ImpulseTickRatio >= 2.0)
                {
                    genotype = ColorMode.Accelerating;
                    conf = 0.5 + System.Math.Min(r.SizeTrend, 0.5);
                }
                else
                {
                    genotype = ColorMode.Erratic;
                    conf = 0.5 + r.SwingSizeCv * 0.5;
                }
            }
            else if (r.SwingSizeCv <= GenotypeSwingSizeCvLow)
            {
                if (r.RetestTrend < 0.15 && System.Math.Abs(r.SizeTrend) < 0.2)
                {
                    genotype = ColorMode.Steady;
                    conf = 0.7 + (1.0 - r.SwingSizeCv) * 0.3;
                }
                else
                {
                    genotype = ColorMode.Regular;
                    conf = 0.6;
                }
            }
            else
            {
                genotype = ColorMode.Mixed;
                conf = IcebergIntervalCvThreshold;
            }
            r.Genotype = genotype;
            r.Confidence = System.Math.Min(conf, 1.0);
            r.Summary = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.GenotypeSummaryFormat(),
                genotype, r.SwingSizeCv, r.SizeTrend, r.RetestTrend, r.ImpulseTickRatio, r.ReversalRate, r.Confidence);
            return r;
        }

        /// <summary>NOTEWORTHY 23: Three big-money signals – consumption + engagement + competition.</summary>
        internal PriceLevelState AnalyzeTrendFuel(DateTime signalTimeUtc, int windowSec)
        {
            // Scores three components from the tape window. PricePoint.Price is summed as volume,
            // the sign of Count decides buy or sell, and IsValid counts as an up trade. Fewer than
            // 10 tape points return only the Note.
            PriceLevelState r = default;
            List<global::App.Planning.PricePoint> tapeWindow =  GetTapeWindow(signalTimeUtc, windowSec);
            if (tapeWindow.Count < 10)
            {
                r.Note = global::Resources.TextResources.FuelInsufficientTape();
                return r;
            }
            // Splits the tape into earlier and later halves by index, not by time. With an odd
            // count, the later half holds the extra point.
            int halfIdx = tapeWindow.Count / 2;
            double firstVol = 0, secondVol = 0;
            int firstUp = 0, secondUp = 0;
            int tinyTradeCount = 0;
            int totalTrades = tapeWindow.Count;
            double totalVol = 0;
            double cvdDeltaWindow = 0;
            double buyVolWindow = 0, sellVolWindow = 0;
            for (int i = 0; i < tapeWindow.Count; i++)
            {
                global::App.Planning.PricePoint tr =  tapeWindow[i];
                totalVol += tr.Price;
                if (tr.Count > 0) buyVolWindow += tr.Price;
                else if (tr.Count < 0) sellVolWindow += tr.Price;
                if (tr.Price <= 5.0) tinyTradeCount++;
                if (i < halfIdx)
                {
                    firstVol += tr.Price;
                    if (tr.IsValid) firstUp++;
                }
                else
                {
                    secondVol += tr.Price;
                    if (tr.IsValid) secondUp++;
                }
            }
            cvdDeltaWindow = buyVolWindow - sellVolWindow;
            double dominantVol = cvdDeltaWindow >= 0 ? buyVolWindow : sellVolWindow;
            double dominantRatio = totalVol > 0 ? dominantVol / totalVol : 0;
            double sizeConcentration = totalTrades > 0 ? (double)tinyTradeCount / totalTrades : 0;
            int pbUp = firstUp + secondUp;
            // upAppetite becomes negative when the later half has more up trades than the earlier
            // half.
            double upAppetite = firstUp > 0 ? 1.0 - (double)secondUp / firstUp : 0;
            double volRatio = firstVol > 0 ? secondVol / firstVol : 1.0;
            r.Price = 0;
            // Example: a dominant-side share of 0.7 adds 28 to the consumption score (Price).
            // Shares below 0.55 add nothing.
            if (dominantRatio >= 0.55) r.Price += dominantRatio * 40;
            if (pbUp >= 3 && upAppetite < 0.3) r.Price += 30;
            if (volRatio >= 0.7 && volRatio <= 1.5) r.Price += 20;
            r.Weight = 0;
            if (volRatio >= FuelBurstCollapseRatio) r.Weight += System.Math.Min(volRatio * 15, 50.0);
            if (dominantRatio >= 0.6) r.Weight += 25;
            {
                double secondHalfBurst = 0;
                // A score above 2 means the last quarter of the points carried more than half of
                // the window's total volume.
                int secondHalfStart = tapeWindow.Count * 3 / 4;
                for (int i = secondHalfStart; i < tapeWindow.Count; i++) secondHalfBurst += tapeWindow[i].Price;
                double avgBurst = totalVol / 4.0;
                if (avgBurst > 0 && secondHalfBurst / avgBurst > 2.0) r.Weight += 25;
            }
            r.Limit = 0;
            if (sizeConcentration >= 0.7) r.Limit += sizeConcentration * 40;
            if (upAppetite >= 0.5) r.Limit += upAppetite * 30;
            {
                // Compares the trade rate of the later half with that of the earlier half, with
                // spans floored at 0.1 s. Example: 50 trades over 10 s (5/s) followed by 50 trades
                // over 2 s (25/s) give 5, which adds min(50, 30) = 30.
                double tBackMin = halfIdx > 1 ? (tapeWindow[halfIdx - 1].Time - tapeWindow[0].Time).TotalSeconds : 1;
                double tForwMin = tapeWindow.Count - halfIdx > 1 ? (tapeWindow[tapeWindow.Count - 1].Time - tapeWindow[halfIdx].Time).TotalSeconds : 1;
                if (tBackMin < 0.1) tBackMin = 0.1;
                if (tForwMin < 0.1) tForwMin = 0.1;
                double logScore = (tapeWindow.Count - halfIdx) / tForwMin / (halfIdx / tBackMin);
                if (logScore > 2.0) r.Limit += System.Math.Min(logScore * 10, 30.0);
            }
            // A top score under 20 means None. Ties favour Consumption and then Engagement.
            double scMax = System.Math.Max(r.Price, System.Math.Max(r.Weight, r.Limit));
            if (scMax < 20)
            {
                r.Kind = FuelKind.None;
                r.Label = global::Resources.TextResources.FuelNone();
            }
            else if (r.Price >= r.Weight && r.Price >= r.Limit)
            {
                r.Kind = FuelKind.Consumption;
                r.Label = r.Weight >= 40 ? global::Resources.TextResources.FuelDual() : global::Resources.TextResources.FuelConsumption();
            }
            else if (r.Weight >= r.Limit)
            {
                r.Kind = FuelKind.Engagement;
                r.Label = r.Price >= 40 ? global::Resources.TextResources.FuelDual() : global::Resources.TextResources.FuelEngagement();
            }
            else
            {
                r.Kind = FuelKind.Competition;
                r.Label = global::Resources.TextResources.FuelCompetition();
            }
            // IsActive later sets the fuel-fade test in DetectTrendDeath and subtracts 4 in
            // ComputeTrendBoost.
            r.IsActive = r.Limit >= AbsorptionMinAttackVolume && r.Limit > r.Price;
            r.Note = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.FuelSummaryFormat(),
                r.Kind, r.Price, r.Weight, r.Limit, r.Label);
            return r;
        }

        /// <summary>NOTEWORTHY 24: Grade the most recent pullback using Fibonacci + volume + absorption.</summary>
        internal PullbackGrade GradeLatestPullback(List<SwingLeg> swingLegs, AbsorptionEvent latestAbsorption)
        {
            // Walks back from the newest leg. The most recent non-impulse leg becomes pull, with
            // foundPush marking it, and the most recent impulse leg becomes push, with foundPull
            // marking it. The two legs may come in either order.
            PullbackGrade r = default;
            SwingLeg push = default;
            SwingLeg pull = default;
            bool foundPush = false, foundPull = false;
            for (int i = swingLegs.Count - 1; i >= 0; i--)
            {
                if (!foundPush && !swingLegs[i].IsImpulse)
                {
                    pull = swingLegs[i];
                    foundPush = true;
                }
                else if (!foundPull && swingLegs[i].IsImpulse)
                {
                    push = swingLegs[i];
                    foundPull = true;
                }
                if (foundPush && foundPull) break;
            }
            // A push below 0.001 would make the retracement ratio blow up, so the method returns
            // only Label.
            if (!foundPush || !foundPull || System.Math.Abs(push.PriceChange) < 0.001)
            {
                r.Label = global::Resources.TextResources.PullbackInsufficientLegs();
                return r;
            }
            double pushAbs = System.Math.Abs(push.PriceChange);
            double pullAbs = System.Math.Abs(pull.PriceChange);
            // Volume holds the retracement depth, pull size / push size, so 0.45 means 45 %.
            // Delta5 is the volume ratio of pull to push, and Ratio is the tick-count ratio.
            r.Volume = pullAbs / pushAbs;
            r.Delta5 = push.Volume > 0 ? pull.Volume / push.Volume : 1.0;
            // Tick volume ratio: pullback tick count vs push tick count
            r.Ratio = push.TickCount > 0 ? (double)pull.TickCount / push.TickCount : 1.0;
            // IsSell reads the Settings6 value of the latest absorption, cast to int, as 4 or
            // more.
            r.IsSell = (int)latestAbsorption.Settings6 >= 4;
            if (r.Volume < 0.382 && r.Ratio >= 1.5) r.IsBuy = true;
            // Example: depth 0.45, Delta5 0.6 and Settings6 5 give GradeA. Deeper pullbacks up to
            // 0.618 can reach GradeB through the PullbackB_VolumeRatio limit, and anything else is
            // GradeC.
            if (r.Volume >= 0.382 && r.Volume <= 0.5 && r.Delta5 <= 0.7 && r.IsSell)
            {
                r.Kind = PriceSide.GradeA;
            }
            else if (r.Volume >= 0.382 && r.Volume <= 0.618 && r.Delta5 <= PullbackB_VolumeRatio)
            {
                r.Kind = PriceSide.GradeB;
            }
            else
            {
                r.Kind = PriceSide.GradeC;
            }
            // IsBuy requires a depth below 0.382, so this override upgrades a shallow GradeC
            // pullback to GradeA when absorption is also present.
            if (r.IsBuy && r.IsSell) r.Kind = PriceSide.GradeA;
            r.Label = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.PullbackSummaryFormat(),
                r.Kind, r.Volume * 100, r.Delta5, r.Ratio,
                r.IsBuy ? global::Resources.TextResources.PullbackClimaxTag() : global::Resources.TextResources.DefaultSymbolName(),
                r.IsSell ? global::Resources.TextResources.PullbackAbsorptionTag() : global::Resources.TextResources.DefaultSymbolName());
            return r;
        }

        /// <summary>NOTEWORTHY 25: Detect trend death signals A–E.</summary>
        internal FlagState DetectTrendDeath(List<SwingLeg> swingLegs, PriceLevelState fuel, ColorInfo genotype)
        {
            // Evaluates five flags and counts each one that fires. Kind is taken from the
            // highest-priority flag set. The genotype argument is not read.
            FlagState r = default;
            var push = new List<SwingLeg>();
            var pull = new List<SwingLeg>();
            for (int i = 0; i < swingLegs.Count; i++)
            {
                if (swingLegs[i].IsImpulse) push.Add(swingLegs[i]); else pull.Add(swingLegs[i]);
            }
            if (push.Count < 2)
            {
                r.Tag = global::Resources.TextResources.DeathInsufficientPushes();
                return r;
            }
            double lastPush =  System.Math.Abs(push[push.Count - 1].PriceChange);
            double prevPush =  System.Math.Abs(push[push.Count - 2].PriceChange);
            // Push-shrink (IsEnabled) example: pushes of 10 then 5 give 0.5, which is below 0.6,
            // so the flag fires.
            if (prevPush > 0 && lastPush / prevPush < 0.6)
            {
                r.IsEnabled = true;
                r.Count++;
            }
            if (pull.Count >= 2 && push.Count >= 2)
            {
                // The last pull is measured against the push at the same index, clamped to the
                // last push. The flag fires when that ratio exceeds 0.618 and also exceeds the
                // previous pull's ratio by 20 %.
                double lastRatio =  System.Math.Abs(pull[pull.Count - 1].PriceChange) / System.Math.Max(System.Math.Abs(push[System.Math.Min(pull.Count - 1, push.Count - 1)].PriceChange), 0.001);
                double prevRatio = pull.Count >= 2 && push.Count >= 2 ? System.Math.Abs(pull[pull.Count - 2].PriceChange) / System.Math.Max( System.Math.Abs(push[System.Math.Min(pull.Count - 2, push.Count - 1)].PriceChange), 0.001) : 0;
                if (lastRatio > 0.618 && lastRatio > prevRatio * 1.2)
                {
                    r.IsVisible = true;
                    r.Count++;
                }
            }
            // Fuel fade needs the last push to be under half the push three back, and the fuel
            // result to be IsActive.
            if (push.Count >= 3)
            {
                double current =  System.Math.Abs(push[push.Count - 3].PriceChange);
                if (prevPush > 0 && current > 0)
                {
                    double volRatio = lastPush / current;
                    if (volRatio < 0.5 && fuel.IsActive)
                    {
                        r.IsLocked = true;
                        r.Count++;
                    }
                }
            }
            // Confluence needs at least two flags already, one of them push-shrink or
            // deep-pullback, and it adds a further count itself.
            if (r.Count >= 2 && (r.IsEnabled || r.IsVisible))
            {
                r.IsFilled = true;
                r.Count++;
            }
            // Gap failure fires when two consecutive pushes go the same way but the later one ends
            // short of the earlier one: lower for rising pushes, higher for falling pushes.
            if (push.Count >= 2)
            {
                double lastGap =  push[push.Count - 1].EndPrice;
                double prevGap =  push[push.Count - 2].EndPrice;
                bool lastBull =  push[push.Count - 1].PriceChange > 0;
                bool prevBull =  push[push.Count - 2].PriceChange > 0;
                if (lastBull && prevBull && lastGap < prevGap)
                {
                    r.IsMarked = true;
                    r.Count++;
                }
                else if (!lastBull && !prevBull && lastGap > prevGap)
                {
                    r.IsMarked = true;
                    r.Count++;
                }
            }
            // Priority runs gap failure, then confluence, fuel fade, deep pullback and push
            // shrink. With no flag set, Kind keeps its default.
            if (r.IsMarked) r.Kind = DeathKind.GapFailure;
            else if (r.IsFilled) r.Kind = DeathKind.Confluence;
            else if (r.IsLocked) r.Kind = DeathKind.FuelFade;
            else if (r.IsVisible) r.Kind = DeathKind.DeepPullback;
            else if (r.IsEnabled) r.Kind = DeathKind.PushShrink;
            r.Tag = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.DeathSummaryFormat(),
                r.Kind, r.Count, r.IsEnabled ? 1 : 0, r.IsVisible ? 1 : 0, r.IsLocked ? 1 : 0, r.IsFilled ? 1 : 0, r.IsMarked ? 1 : 0);
            return r;
        }

        /// <summary>NOTEWORTHY 26: "Swing breathing" – three relationship deltas between the latest push and pullback legs.</summary>
        internal SwingBreathing EvaluateSwingBreathing(List<SwingLeg> swingLegs)
        {
            // Finds the newest correction leg, then the nearest impulse leg older than it. Unlike
            // GradeLatestPullback, an impulse newer than the correction is ignored here.
            SwingBreathing r = default;
            SwingLeg push = default;
            SwingLeg pull = default;
            bool foundPull = false, foundPush = false;
            for (int i = swingLegs.Count - 1; i >= 0; i--)
            {
                if (!foundPush && !swingLegs[i].IsImpulse)
                {
                    pull = swingLegs[i];
                    foundPush = true;
                }
                else if (foundPush && !foundPull && swingLegs[i].IsImpulse)
                {
                    push = swingLegs[i];
                    foundPull = true;
                }
                if (foundPull & foundPush) break;
            }
            if (!foundPull || !foundPush)
            {
                r.Name = global::Resources.TextResources.BreathingInsufficientLegs();
                return r;
            }
            // Three push/pull ratios are formed: ticks (Lower), volume (Upper) and Gap (Mid). Each
            // ratio inside its band sets a flag. The value 99 is used when the pull value is zero,
            // and it lies outside every band.
            r.Lower = pull.TickCount > 0 ? (double)push.TickCount / pull.TickCount : 99.0;
            r.IsTop = r.Lower >= 1.5 && r.Lower <= 4.0;
            r.Upper = pull.Volume > 0 ? push.Volume / pull.Volume : 99.0;
            r.IsBottom = r.Upper >= 1.2 && r.Upper <= 3.0;
            double pullGapAbs = System.Math.Abs(pull.Gap);
            double pushGapAbs = System.Math.Abs(push.Gap);
            r.Mid = pullGapAbs > 0 ? pushGapAbs / pullGapAbs : 99.0;
            r.IsActive = r.Mid >= 1.5 && r.Mid <= 4.0;
            // Rank counts the in-band ratios. All three give Expanding, one or two give Partial,
            // and none gives Contracting. Example: tick ratio 3, volume ratio 2 and gap ratio 5
            // give Rank 2, so Partial.
            r.Rank = (r.IsTop ? 1 : 0) + (r.IsBottom ? 1 : 0) + (r.IsActive ? 1 : 0);
            if (r.Rank >= 3) r.Kind = BreathingKind.Expanding;
            else if (r.Rank >= 1) r.Kind = BreathingKind.Partial;
            else r.Kind = BreathingKind.Contracting;
            r.Name = string.Format(CultureInfo.InvariantCulture,
                global::Resources.TextResources.BreathingSummaryFormat(),
                r.Kind, r.Lower, r.Upper, r.Mid, r.Rank);
            return r;
        }

        /// <summary>NOTEWORTHY 32: Compute trend score modifier from four modules.</summary>
        internal static double ComputeTrendBoost(TradeContext trend)
        {
            // Adds the module bonuses and penalties and floors the result at 0. The highest
            // possible value is 17. Example: Steady at confidence 0.9 gives 7.2, Consumption adds
            // 2, GradeB adds 1.5 and PushShrink subtracts 1, for a total of 9.7.
            double b = 0;
            // NOTEWORTHY 22: Trend genotype bonus
            double genomeBonus;
            switch (trend.Source.Genotype)
            {
                case ColorMode.Steady: genomeBonus = 8.0; break;
                case ColorMode.Regular: genomeBonus = 6.0; break;
                case ColorMode.Erratic: genomeBonus = 5.0; break;
                case ColorMode.Accelerating: genomeBonus = 3.0; break;
                case ColorMode.Choppy: genomeBonus = 5.0; break;
                case ColorMode.Mixed: genomeBonus = 4.5; break;
                default: genomeBonus = 0.0; break;
            }
            // The genotype bonus is scaled by the classifier's confidence, so an uncertain
            // classification earns less.
            b += genomeBonus * trend.Source.Confidence;
            // NOTEWORTHY 23: Fuel bonus
            if (trend.Entry.Label == global::Resources.TextResources.FuelDual()) b += 3.0;
            else if (trend.Entry.Kind == FuelKind.Consumption) b += 2.0;
            else if (trend.Entry.Kind == FuelKind.Engagement) b += 1.0;
            // Dual fuel is recognised by comparing Label with FuelDual(), the text
            // AnalyzeTrendFuel assigns in its dual cases. The IsActive penalty applies whichever
            // fuel kind was chosen.
            if (trend.Entry.IsActive) b += -4.0; // absorption-burst bearish
            // NOTEWORTHY 24: Pullback quality
            switch (trend.Exit.Kind)
            {
                case PriceSide.GradeA: b += 3.0; break;
                case PriceSide.GradeB: b += 1.5; break;
            }
            if (trend.Exit.IsBuy && trend.Exit.IsSell) b += 1.0;
            // NOTEWORTHY 26: Swing breathing perk (legs expand = +2)
            if (trend.Zone.Kind == BreathingKind.Expanding) b += 2.0;
            else if (trend.Zone.Kind == BreathingKind.Contracting) b -= 2.0;
            // NOTEWORTHY 25: Trend death penalty (A–E)
            switch (trend.Flags.Kind)
            {
                case DeathKind.PushShrink: b -= 1.0; break;
                case DeathKind.DeepPullback: b += -2; break;
                case DeathKind.FuelFade: b += -3; break;
                case DeathKind.Confluence: b -= 5.0; break;
                case DeathKind.GapFailure: b -= 6.0; break;
            }
            // The floor means penalties can cancel the boost but never make it negative.
            return System.Math.Max(0, b);
        }
        /// <summary>
        /// Creates the volume-clock state only when none exists. A later call with a different
        /// barSize leaves the existing state in place.
        /// </summary>
        internal void EnsureVolumeClockRuntime(int barSize = 0)
        {
            if (VolClockState == null) VolClockState = new VolumeClockState(barSize);
        }
    }
}
