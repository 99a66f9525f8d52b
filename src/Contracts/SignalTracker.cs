/*
 * Walks bars incrementally against one price, updating a direction state per bar and reporting
 * touches, closes and resets to an optional host. Each Process call resumes after the later of
 * sinceTime and LastTime, so the public fields carry state between calls and no bar is processed
 * twice. Direction records whether the bar's level is above (1) or below (-1) the price. A touch
 * confirms the episode, and a later bar outside the range closes it as a success or a flip.
 */
using System;

namespace Contracts
{
    /// <summary>Sigue los toques del precio sobre una serie de barras y cuenta cambios de dirección de la señal.</summary>
    public class SignalTracker
    {
        public int StreakCount;
        public int SignalFlips;
        public int HoldBars;
        public bool JustFlipped;
        public long FlipTime;
        public long LastTime;
        public sbyte Direction;
        public bool HasConfirmed;
        public double PeakExcursion;
        public double AccumulatedWeight;
        public sbyte EntryDirection;

        /// <summary>
        /// Clears only the per-episode accumulators; Process sets Direction, the counters and the
        /// flags itself.
        /// </summary>
        public void Reset()
        {
            PeakExcursion = 0.0;
            AccumulatedWeight = 0.0;
            EntryDirection = 0;
        }

        public void Process(long[] times, double[] lows, double[] highs, double[] levels, double[] weights, int count,
                            double price, long sinceTime, double tolerance, double unit, IIndicatorHost host = null)
        {
            if (!(count > 1 && times != null) || levels == null) return;
            // The last array entry is never processed; bars run only up to count-2.
            int last = count - 2;
            long after = Math.Max(sinceTime, LastTime);

            // Primera barra posterior al último instante procesado.
            int lo = 0, hi = count;
            // Binary search for the first bar whose time is after 'after', which requires times in
            // ascending order.
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (times[mid] <= after) lo = mid + 1; else hi = mid;
            }
            double p = price;
            double scale = Math.Max(1e-09, unit);

            for (int i = lo; i <= last; i++)
            {
                // LastTime advances even for a bar with a NaN level, so that bar is not revisited.
                LastTime = times[i];
                double level = levels[i];
                if (double.IsNaN(level)) continue;
                // A touch means the price lies within the bar's low-high range, widened by
                // tolerance on both sides.
                bool inside = p >= lows[i] - tolerance && p <= highs[i] + tolerance;
                if (inside)
                {
                    HasConfirmed = true;
                    if (weights != null && i < weights.Length) AccumulatedWeight += weights[i];
                    if (Direction > 0)
                    {
                        // Excursion is measured in units of unit, floored at 1e-9 to avoid
                        // division by zero: low 99, price 100 and unit 0.25 give 4.
                        double excursion = (p - lows[i]) / scale;
                        if (excursion > PeakExcursion) PeakExcursion = excursion;
                    }
                    else if (Direction < 0)
                    {
                        double excursion = (highs[i] - p) / scale;
                        if (excursion > PeakExcursion) PeakExcursion = excursion;
                    }
                    if (host != null) host.OnTouch(this, i);
                    if (EntryDirection == 0 && Direction != 0) EntryDirection = Direction;
                    if (Direction != 0)
                    {
                        // A level within tolerance of the price gives side 0 and cannot flip the
                        // direction.
                        int side = level > p + tolerance ? 1 : level < p - tolerance ? -1 : 0;
                        if (side != 0 && side != Direction)
                        {
                            if (SignalFlips < 9999) SignalFlips++;
                            if (host != null) host.OnClose(this, i, false);
                            Reset();
                            if (host != null) host.OnReset(this);
                            JustFlipped = true;
                            FlipTime = times[i];
                            StreakCount = 0;
                            HasConfirmed = false;
                            Direction = (sbyte)side;
                        }
                    }
                }
                else
                {
                    // Outside a touch, no tolerance applies, and a level equal to the price counts
                    // as below (-1).
                    int side = level > p ? 1 : -1;
                    if (Direction != 0 && side != Direction)
                    {
                        // An opposing move counts as a flip and is reported as a failed close only
                        // if the episode had been confirmed.
                        if (HasConfirmed)
                        {
                            if (SignalFlips < 9999) SignalFlips++;
                            if (host != null) host.OnClose(this, i, false);
                        }
                        Reset();
                        if (host != null) host.OnReset(this);
                        JustFlipped = true;
                        FlipTime = times[i];
                        StreakCount = 0;
                        HasConfirmed = false;
                        Direction = (sbyte)side;
                    }
                    else
                    {
                        // A confirmed episode whose level stays on the same side closes as a
                        // success, and SignalFlips counts these too. StreakCount stops at 99,
                        // after which confirmed episodes end with neither a close nor a reset.
                        if (HasConfirmed && Direction != 0 && StreakCount < 99)
                        {
                            StreakCount++;
                            JustFlipped = false;
                            if (SignalFlips < 9999) SignalFlips++;
                            if (HoldBars < 9999) HoldBars++;
                            if (host != null) host.OnClose(this, i, true);
                            Reset();
                            if (host != null) host.OnReset(this);
                        }
                        else if (!HasConfirmed)
                        {
                            Reset();
                            if (host != null) host.OnReset(this);
                        }
                        // Whatever the outcome, the episode ends unconfirmed and Direction takes
                        // this bar's side; this is also how the first direction is set while it is
                        // still 0.
                        HasConfirmed = false;
                        Direction = (sbyte)side;
                    }
                }
            }
        }
    }
}
