using System;
using System.Collections.Generic;

namespace Contracts
{
    /// <summary>
    /// Pure, stateless indicator math. Every function takes its history as arguments and returns
    /// arrays — no fields, no logging. Values that cannot be computed yet are NaN.
    /// </summary>
    public static class Indicators
    {
        /// <summary>
        /// Slots never written stay NaN, so callers can tell "not computed yet" apart from a real
        /// zero.
        /// </summary>
        private static double[] New(int count)
        {
            var values = new double[count];
            for (int i = 0; i < count; i++) values[i] = double.NaN;
            return values;
        }

        // ------------------------------------------------------------------ moving averages

        /// <summary>Simple moving average needing the last <paramref name="period"/> valid samples; a NaN restarts the window. NaN before that.</summary>
        public static double[] SimpleMovingAverage(IReadOnlyList<double> values, int period)
        {
            int count = values.Count;
            double[] result = New(count);
            if (period < 1) return result;

            double sum = 0;
            int window = 0;
            for (int index = 0; index < count; index++)
            {
                double sample = values[index];
                // A NaN clears both the sum and the count, so the average needs `period` fresh
                // valid samples after the gap.
                if (double.IsNaN(sample)) { sum = 0; window = 0; continue; }
                sum += sample;
                window++;
                // The window only passes `period` after period+1 valid samples in a row, so the
                // sample dropped here is never NaN.
                if (window > period) { sum -= values[index - period]; window = period; }
                // Example, period 3 over 1,2,3,4: index 2 gives 2 and index 3 gives 3. Indices 0
                // and 1 stay NaN.
                if (window == period) result[index] = sum / period;
            }
            return result;
        }

        /// <summary>Classic EMA: alpha = 2/(N+1), seeded with the SMA of the first N samples.</summary>
        public static double[] ExponentialMovingAverage(IReadOnlyList<double> values, int period) =>
            Exponential(values, period, 2.0 / (period + 1));

        /// <summary>Wilder smoothing: alpha = 1/N, also SMA-seeded.</summary>
        public static double[] WilderAverage(IReadOnlyList<double> values, int period) =>
            Exponential(values, period, 1.0 / period);

        /// <summary>
        /// Exponential smoothing seeded with the average of the first <paramref name="period"/>
        /// samples from the first valid one; a NaN sample holds the previous value.
        /// </summary>
        private static double[] Exponential(IReadOnlyList<double> values, int period, double alpha)
        {
            int count = values.Count;
            double[] result = New(count);
            if (period < 1) return result;

            // Leading NaNs are skipped, so the seed window starts at the first valid sample.
            int start = 0;
            while (start < count && double.IsNaN(values[start])) start++;
            if (start + period > count) return result;   // never accumulated `period` samples

            double sum = 0;
            int valid = 0;
            for (int index = start; index < start + period; index++)
                if (!double.IsNaN(values[index])) { sum += values[index]; valid++; }
            // Example, period 3 and alpha 0.5 over 2,4,6,8: the seed is 4 at index 2, and index 3
            // gives 0.5*8 + 0.5*4 = 6.
            double previous = sum / valid;
            result[start + period - 1] = previous;

            for (int index = start + period; index < count; index++)
            {
                double sample = values[index];
                if (double.IsNaN(sample)) { result[index] = previous; continue; }   // gap: hold flat
                previous = alpha * sample + (1 - alpha) * previous;
                result[index] = previous;
            }
            return result;
        }

        // ------------------------------------------------------------------ RSI

        /// <summary>
        /// RSI over <paramref name="period"/>: the first average gain and loss is a plain mean,
        /// later ones are Wilder-smoothed.
        /// </summary>
        public static double[] RelativeStrengthIndex(IReadOnlyList<double> values, int period)
        {
            int count = values.Count;
            double[] result = New(count);
            // The first output uses `period` changes, so it needs at least period+1 values.
            if (period < 1 || count <= period) return result;

            double gains = 0, losses = 0;
            for (int index = 1; index <= period; index++)
            {
                double change = values[index] - values[index - 1];
                if (change > 0) gains += change; else losses -= change;
            }
            gains /= period;
            losses /= period;
            // The first RSI lands at index `period`; everything before it stays NaN.
            result[period] = Score(gains, losses);

            for (int index = period + 1; index < count; index++)
            {
                double change = values[index] - values[index - 1];
                // Wilder step. Example, period 14 with average gain 1.0 and change +2: (1.0*13 +
                // 2)/14 ≈ 1.071.
                gains = (gains * (period - 1) + (change > 0 ? change : 0)) / period;
                losses = (losses * (period - 1) + (change < 0 ? -change : 0)) / period;
                result[index] = Score(gains, losses);
            }
            return result;
        }

        private static double Score(double gains, double losses)
        {
            if (losses <= 0) return gains <= 0 ? 50.0 : 100.0;     // all gains -> 100, dead flat -> 50
            // Example: gains 2 and losses 1 give RS 2, so 100 - 100/3 ≈ 66.67.
            return 100.0 - 100.0 / (1.0 + gains / losses);
        }

        // ------------------------------------------------------------------ MACD

        /// <summary>MACD line = EMA(fast) − EMA(slow); signal = EMA(line, signal); histogram = line − signal.</summary>
        public static void ComputeMacd(IReadOnlyList<double> values, int fast, int slow, int signal,
            out double[] line, out double[] signalLine, out double[] histogram)
        {
            var fastEma = ExponentialMovingAverage(values, fast);
            var slowEma = ExponentialMovingAverage(values, slow);
            int count = values.Count;

            line = New(count);
            for (int index = 0; index < count; index++)
                if (!double.IsNaN(fastEma[index]) && !double.IsNaN(slowEma[index]))
                    line[index] = fastEma[index] - slowEma[index];

            // The signal EMA skips the line's leading NaNs. Example, 12/26/9: the line starts at
            // index 25 and the signal at 33.
            signalLine = ExponentialMovingAverage(line, signal);
            histogram = New(count);
            for (int index = 0; index < count; index++)
                if (!double.IsNaN(line[index]) && !double.IsNaN(signalLine[index]))
                    histogram[index] = line[index] - signalLine[index];
        }

        // ------------------------------------------------------------------ Bollinger Bands

        /// <summary>Middle = SMA(period); upper/lower = middle ± multiplier × population stdev (÷N).</summary>
        public static void ComputeBollingerBands(IReadOnlyList<double> values, int period, double multiplier,
            out double[] middle, out double[] upper, out double[] lower)
        {
            middle = SimpleMovingAverage(values, period);

            int count = values.Count;
            upper = New(count);
            lower = New(count);

            for (int index = period - 1; index < count; index++)
            {
                // A non-NaN middle means the last `period` samples are all valid, so the loop
                // below never reads a NaN.
                if (double.IsNaN(middle[index])) continue;

                double mean = middle[index];
                double sumSq = 0;
                for (int i = index - period + 1; i <= index; i++)
                {
                    double diff = values[i] - mean;
                    sumSq += diff * diff;
                }
                // Population deviation. Example: 1,2,3 with period 3 gives mean 2, squared sum 2
                // and stdev √(2/3) ≈ 0.816.
                double stdev = Math.Sqrt(sumSq / period);

                upper[index] = mean + multiplier * stdev;
                lower[index] = mean - multiplier * stdev;
            }
        }

        // ------------------------------------------------------------------ True range

        /// <summary>True range: high − low, widened by the distance of high and low to the previous close.</summary>
        public static double[] TrueRange(IReadOnlyList<double> high, IReadOnlyList<double> low, IReadOnlyList<double> close)
        {
            int count = close.Count;
            // Not NaN-filled, because every slot is written below.
            var result = new double[count];

            for (int index = 0; index < count; index++)
            {
                double range = high[index] - low[index];
                // The first bar has no previous close, so it is plain high − low.
                if (index > 0)
                {
                    range = Math.Max(range, Math.Abs(high[index] - close[index - 1]));
                    // Example: previous close 10, high 12, low 11 gives max(1, 2, 1) = 2, so the
                    // gap counts.
                    range = Math.Max(range, Math.Abs(low[index] - close[index - 1]));
                }
                result[index] = range;
            }
            return result;
        }

        /// <summary>ATR: Wilder average of the true range.</summary>
        public static double[] AverageTrueRange(IReadOnlyList<double> high, IReadOnlyList<double> low,
            IReadOnlyList<double> close, int period) =>
            WilderAverage(TrueRange(high, low, close), period);

        // ------------------------------------------------------------------ Stochastic

        /// <summary>Raw %K = 100 × (C − lowest L) / (highest H − lowest L) over the lookback (50 on a flat range); %K = SMA(raw, smoothPeriod) when smoothPeriod &gt; 1; %D = SMA(%K, dPeriod).</summary>
        public static void ComputeStochastic(IReadOnlyList<double> high, IReadOnlyList<double> low, IReadOnlyList<double> close,
            int kPeriod, int smoothPeriod, int dPeriod, out double[] k, out double[] d)
        {
            int count = close.Count;
            double[] raw = New(count);

            // Raw %K starts at index kPeriod-1; earlier slots stay NaN.
            for (int index = kPeriod - 1; index < count; index++)
            {
                double windowHigh = double.MinValue;
                double windowLow = double.MaxValue;
                for (int i = index - kPeriod + 1; i <= index; i++)
                {
                    if (high[i] > windowHigh) windowHigh = high[i];
                    if (low[i] < windowLow) windowLow = low[i];
                }
                // A flat window reports 50 and avoids dividing by zero. Example: H 12, L 8, C 11
                // gives 75.
                raw[index] = windowHigh > windowLow ? 100.0 * (close[index] - windowLow) / (windowHigh - windowLow) : 50.0;
            }

            // With smoothPeriod ≤ 1, `k` is the same array as `raw`, not a copy.
            k = smoothPeriod > 1 ? SimpleMovingAverage(raw, smoothPeriod) : raw;
            // The SMA starts after the leading NaNs of `k`, so %D first appears dPeriod-1 bars
            // after %K.
            d = SimpleMovingAverage(k, dPeriod);
        }

        // ------------------------------------------------------------------ VWAP

        /// <summary>
        /// Session VWAP of the typical price and the volume-weighted standard deviation around it,
        /// restarting at every <paramref name="sessionId"/> change.
        /// </summary>
        public static void ComputeVwapBands(IReadOnlyList<double> high, IReadOnlyList<double> low, IReadOnlyList<double> close,
            IReadOnlyList<double> volume, IReadOnlyList<long> sessionId,
            out double[] vwap, out double[] stdDev)
        {
            int count = close.Count;
            vwap = New(count);
            stdDev = New(count);

            double cumulativePriceVolume = 0;
            double cumulativeVolume = 0;
            double cumulativeSquareVolume = 0;

            for (int index = 0; index < count; index++)
            {
                // A null sessionId means one session over the whole series.
                if (sessionId != null && index > 0 && sessionId[index] != sessionId[index - 1])
                {
                    cumulativePriceVolume = 0;
                    cumulativeVolume = 0;
                    cumulativeSquareVolume = 0;
                }

                double typical = (high[index] + low[index] + close[index]) / 3.0;
                double bar = volume[index];
                // Bars with zero or negative volume add nothing but still report the running VWAP.
                if (bar > 0)
                {
                    cumulativePriceVolume += typical * bar;
                    cumulativeVolume += bar;
                    cumulativeSquareVolume += typical * typical * bar;
                }

                // Before any volume in a session, both outputs stay NaN.
                if (cumulativeVolume > 0)
                {
                    double mean = cumulativePriceVolume / cumulativeVolume;
                    vwap[index] = mean;
                    // Variance is E[x²] − mean². The clamp absorbs rounding that can leave it
                    // slightly below zero. Example: typical 10 with volume 1 and 12 with volume 3
                    // give VWAP 11.5 and stdev √(133 − 132.25) ≈ 0.866.
                    stdDev[index] = Math.Sqrt(Math.Max(0, cumulativeSquareVolume / cumulativeVolume - mean * mean));
                }
            }
        }

        // ------------------------------------------------------------------ Cumulative difference

        /// <summary>Running sum of <paramref name="plus"/> − <paramref name="minus"/>; resets at each session change.</summary>
        public static double[] CumulativeDifference(IReadOnlyList<double> plus, IReadOnlyList<double> minus, IReadOnlyList<long> sessionId)
        {
            int count = plus.Count;
            var result = new double[count];
            double running = 0;

            for (int index = 0; index < count; index++)
            {
                // With a null sessionId the sum never resets.
                if (sessionId != null && index > 0 && sessionId[index] != sessionId[index - 1]) running = 0;

                running += plus[index] - minus[index];
                result[index] = running;
            }
            return result;
        }

        // ------------------------------------------------------------------ Volume profile

        /// <summary>
        /// Contiguous bin range whose volume reaches <paramref name="valueAreaFraction"/> of the
        /// total, grown outward from the peak bin toward whichever neighbour carries more volume
        /// (ties go upward). Returns false on an empty profile.
        /// </summary>
        public static bool FindValueArea(IReadOnlyList<double> bins, double valueAreaFraction,
            out int valueAreaLow, out int valueAreaHigh, out int peakBin)
        {
            valueAreaLow = valueAreaHigh = peakBin = 0;
            int count = bins != null ? bins.Count : 0;
            if (count == 0) return false;

            double total = 0;
            int peak = 0;
            for (int index = 0; index < count; index++)
            {
                // The strict > keeps the first of several equal peaks.
                if (bins[index] > bins[peak]) peak = index;
                total += bins[index];
            }
            // Written as !(total > 0) so a NaN total is also rejected.
            if (!(total > 0)) return false;

            int low = peak, high = peak;
            double captured = bins[peak];
            double target = valueAreaFraction * total;

            // Stops once the target is reached or the whole profile has been taken.
            while (captured < target && (low > 0 || high < count - 1))
            {
                // The -1 sentinel makes a missing side lose to any real bin, given nonnegative
                // volumes.
                double above = high < count - 1 ? bins[high + 1] : -1;
                double below = low > 0 ? bins[low - 1] : -1;
                // Example: bins 1,3,5,2 at 0.7 give total 11 and target 7.7. The peak 5 takes
                // below 3 over above 2, captures 8 and stops with bins 1..2.
                if (above >= below) { high++; captured += above; }
                else { low--; captured += below; }
            }

            valueAreaLow = low;
            valueAreaHigh = high;
            peakBin = peak;
            return true;
        }

        // ------------------------------------------------------------------ OHLC smoothing

        /// <summary>Smooths the four OHLC arrays in place twice with the same period (at least 1), first with <paramref name="firstMode"/>, then with <paramref name="secondMode"/>.</summary>
        public static void SmoothOhlcTwoPeriods(double[] open, double[] high, double[] low, double[] close,
            int firstMode, int secondMode, int period)
        {
            // A period below 1 would make the averages meaningless, so it is floored at 1.
            period = Math.Max(1, period);
            SmoothOhlc(open, high, low, close, firstMode, period);
            // The second pass reads the output of the first, because both work in place.
            SmoothOhlc(open, high, low, close, secondMode, period);
        }

        /// <summary>
        /// Mode 1 = EMA, 2 = linearly weighted, 3 = Wilder, anything else = simple average.
        /// Bars whose close is NaN are skipped and come out NaN.
        /// </summary>
        private static void SmoothOhlc(double[] open, double[] high, double[] low, double[] close, int mode, int period)
        {
            // `inputs` aliases the caller's arrays. Results go to `outputs` so every read sees
            // unsmoothed data until the copy at the end.
            double[][] inputs = { open, high, low, close };
            int count = close.Length;
            var outputs = new double[4][];
            for (int series = 0; series < 4; series++) outputs[series] = New(count);

            // Modes 1 and 3 seed from a simple average of the first `period` valid bars, then
            // recurse.
            bool recursive = mode == 1 || mode == 3;
            var recent = new List<int>(period);
            double[] previous = null;

            for (int index = 0; index < count; index++)
            {
                // A NaN-close bar is left out of `recent` and stays NaN. Recursion continues from
                // the last valid bar.
                if (double.IsNaN(close[index])) continue;

                // Once seeded, the recursive modes no longer update `recent`.
                bool fromPrevious = recursive && previous != null;
                if (!fromPrevious)
                {
                    // `recent` holds the indices of the last `period` valid-close bars, oldest
                    // first.
                    if (recent.Count == period) recent.RemoveAt(0);
                    recent.Add(index);
                }

                for (int series = 0; series < 4; series++)
                {
                    double value;
                    if (fromPrevious)
                    {
                        double sample = inputs[series][index];
                        // Mode 1 uses alpha 2/(N+1); mode 3 uses Wilder's (prev*(N-1) + x)/N.
                        value = mode == 1
                            ? previous[series] + 2.0 / (period + 1) * (sample - previous[series])
                            : (previous[series] * (period - 1) + sample) / period;
                    }
                    else if (recent.Count < period)
                    {
                        value = double.NaN;
                    }
                    else if (mode == 2)
                    {
                        double weighted = 0;
                        for (int k = 0; k < period; k++) weighted += inputs[series][recent[k]] * (k + 1);
                        // Weights run 1..N from oldest to newest. Example, N 3 over 1,2,3: (1 + 4
                        // + 9)/6 ≈ 2.33.
                        value = weighted / (period * (period + 1) / 2.0);
                    }
                    else
                    {
                        double sum = 0;
                        for (int k = 0; k < period; k++) sum += inputs[series][recent[k]];
                        value = sum / period;
                    }
                    outputs[series][index] = value;
                }

                // `previous` is only set from a complete, non-NaN result, so recursion starts
                // after the first full average.
                if (recursive && !double.IsNaN(outputs[3][index]))
                    previous = new[] { outputs[0][index], outputs[1][index], outputs[2][index], outputs[3][index] };
            }

            // Results are copied back only after every bar has been computed.
            for (int series = 0; series < 4; series++) Array.Copy(outputs[series], inputs[series], count);
        }

        // ------------------------------------------------------------------ Averaged candles

        /// <summary>
        /// Averaged candles: close = mean of OHLC; open = midpoint of the previous averaged open and
        /// close (first bar: of its own open and close); high/low extend to include both.
        /// </summary>
        public static void ComputePivotPoints(IReadOnlyList<double> open, IReadOnlyList<double> high,
            IReadOnlyList<double> low, IReadOnlyList<double> close,
            out double[] averagedOpen, out double[] averagedHigh, out double[] averagedLow, out double[] averagedClose)
        {
            int count = close.Count;
            averagedOpen = new double[count];
            averagedHigh = new double[count];
            averagedLow = new double[count];
            averagedClose = new double[count];

            for (int index = 0; index < count; index++)
            {
                averagedClose[index] = (open[index] + high[index] + low[index] + close[index]) / 4.0;
                // Example: a previous averaged open of 10 and averaged close of 12 give an open of
                // 11.
                averagedOpen[index] = index == 0
                    ? (open[index] + close[index]) / 2.0
                    : (averagedOpen[index - 1] + averagedClose[index - 1]) / 2.0;
                // High and low are widened so the averaged body always fits inside them.
                averagedHigh[index] = Math.Max(high[index], Math.Max(averagedOpen[index], averagedClose[index]));
                averagedLow[index] = Math.Min(low[index], Math.Min(averagedOpen[index], averagedClose[index]));
            }
        }
    }

    /// <summary>Scoring and summary helpers over metric values.</summary>
    public static class Statistics
    {
        /// <summary>
        /// Picks one metric by <paramref name="metric"/>, most of them divided by
        /// <paramref name="divisor"/> (at least 1); case 5 is a ratio of <paramref name="value"/>.
        /// </summary>
        public static double SelectMetric(int metric, double total, double first, double second, double value,
            double alternate, double third, double fourth, double divisor, bool suppressRatio = false)
        {
            // A divisor below 1 counts as 1, so the scaling never divides by zero or flips the
            // sign.
            double scale = Math.Max(1, divisor);
            switch (metric)
            {
                case 0:
                    return total > 0 ? total / scale : 0;
                case 1:
                    // Cases 1 and 2 are scaled even when negative; the others return 0 unless
                    // positive.
                    return value / scale;
                case 2:
                    return alternate / scale;
                case 3:
                    return first > 0 ? first / scale : 0;
                case 4:
                    return second > 0 ? second / scale : 0;
                case 5:
                    // Not scaled. It falls back to dividing by total when first + second is not
                    // positive.
                    return suppressRatio ? 0
                        : first + second > 0 ? value / (first + second)
                        : total > 0 ? value / total : 0;
                case 6:
                    return third > 0 ? third / scale : 0;
                case 7:
                    return fourth > 0 ? fourth / scale : 0;
                default:
                    // Unknown metric codes return `value` unscaled.
                    return value;
            }
        }

        /// <summary>Score of <paramref name="current"/> against <paramref name="average"/>; 0 when either is not positive.</summary>
        public static double ComputeRatioScore(double current, double average)
        {
            if (average <= 0 || current <= 0) return 0;

            double relative = current / average;                     // >1: above the average, <1: below
            // Example: relative 0.25 gives 0.5*0.85 = 0.425, relative 2 gives ≈ 0.908, and
            // relative 6 or more gives 1.0.
            return relative <= 1 ? Math.Sqrt(relative) * 0.85     // 0 -> 0.85 up to the average
                                 : 0.85 + 0.15 * Math.Min(1, Math.Log(relative) / Math.Log(6));   // 0.85 -> 1.0 at six times the average
        }

        /// <summary>
        /// 95th percentile, maximum, mean and 5th percentile of the nonzero absolute values among
        /// the first <paramref name="count"/>. Returns false with fewer than three such values.
        /// </summary>
        public static bool ComputePercentiles(IReadOnlyList<double> values, int count,
            out double trip, out double max, out double avg, out double min)
        {
            trip = max = avg = min = 0;

            var usable = new List<double>(Math.Max(4, count));
            double sum = 0;
            for (int index = 0; index < count; index++)
            {
                double sample = Math.Abs(values[index]);
                // Written as !(sample > 0) so zeros and NaN are both dropped.
                if (!(sample > 0)) continue;
                usable.Add(sample);
                sum += sample;
            }
            if (usable.Count < 3) return false;

            usable.Sort();
            // The index is floor(n*0.95), capped at the last one. Below 20 values this lands on
            // the maximum, and the 5% index below lands on the smallest value.
            trip = usable[Math.Min(usable.Count - 1, (int)(usable.Count * 0.95))];
            max = usable[usable.Count - 1];
            avg = sum / usable.Count;
            min = usable[Math.Min(usable.Count - 1, (int)(usable.Count * 0.05))];
            return true;
        }

        /// <summary>
        /// Average of the nonzero absolute values of <paramref name="series"/> over a window of
        /// <paramref name="usableSize"/> (capped at 200): an EMA (2/(N+1), seeded with the first
        /// value) when <paramref name="currentMode"/> is 1, else a simple average of the last N.
        /// Zero until a quarter of the window (at least 2) has accumulated.
        /// </summary>
        public static void ComputeAbsoluteAverage(IReadOnlyList<double> series, int count, int usableSize, int currentMode,
            double[] values)
        {
            // The window is clamped to 0..200.
            int lows = Math.Max(0, Math.Min(200, usableSize));
            // Only the first `count` slots are written; `values` must be at least that long.
            for (int index = 0; index < count; index++) values[index] = 0;
            // A window below 2 leaves every output at zero.
            if (lows < 2) return;

            // Example: usableSize 40 needs 10 nonzero samples, and 6 needs 2.
            int minUsable = Math.Max(2, lows / 4);

            if (currentMode == 1)                          // EMA, 2/(N+1)
            {
                double alpha = 2.0 / (lows + 1);
                double ema = 0;
                int consecutive = 0;

                for (int index = 0; index < count; index++)
                {
                    double value = Math.Abs(series[index]);
                    // Zero samples leave the EMA and the count untouched. The first nonzero one
                    // seeds the EMA directly.
                    if (value > 0) { ema = consecutive == 0 ? value : alpha * value + (1 - alpha) * ema; consecutive++; }
                    values[index] = consecutive >= minUsable ? ema : 0;
                }
            }
            else
            {
                double runningSum = 0;
                var window = new Queue<double>(lows);

                for (int index = 0; index < count; index++)
                {
                    double value = Math.Abs(series[index]);
                    if (value > 0)
                    {
                        window.Enqueue(value);
                        runningSum += value;
                        // The queue keeps only the last `lows` nonzero values, and the running sum
                        // tracks it.
                        if (window.Count > lows) runningSum -= window.Dequeue();
                    }

                    // Averages over however many values are held, once at least minUsable are.
                    values[index] = window.Count >= minUsable ? runningSum / window.Count : 0;
                }
            }
        }
    }
}
