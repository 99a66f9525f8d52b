/*
 * Grades order-flow patterns around a signal time and keeps several rolling microstructure
 * estimators on the indicator. DetectAbsorption and DetectExhaustion read tape points from
 * GetTapeWindow and book snapshots from GetBookWindow or GetLatestBookSnapshot, run checklists
 * over them and store grades. ComputeAbsorptionBoost, ComputeExhaustionBoost and
 * ComputeBocpdAdjustment turn those grades into additive scores. The Eastern-time helpers share
 * s_easternTimeZone and return fixed fallback values when it is null or conversion fails. The
 * BOCPD, bounce and lambda states must be created by their Ensure or Reset methods first, because
 * the process and ingest calls return early while they are null.
 */
using TradingPlatform.BusinessLayer;
using System;
using System.Collections.Generic;
using App.Planning;
using Model;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator
    {
        /// <summary>
        /// Grades absorption at signalTimeUtc from a tape window of windowSec seconds. Five checks
        /// go into result.Flags and their count into RunLength. The grade in Settings6 comes from
        /// that count and the replenishment rate, and is then capped by HMM state and by window
        /// span. priceDirection is the attack side as a signed value. The method also writes the
        /// _diagAbs fields.
        /// </summary>
        internal AbsorptionEvent DetectAbsorption(DateTime signalTimeUtc, int windowSec, int priceDirection)
        {
            // A fresh event is returned even on early exit, so callers get default flags and grade
            // rather than null.
            AbsorptionEvent result = new AbsorptionEvent();
            List<PricePoint> window = GetTapeWindow(signalTimeUtc, windowSec);
            // The count is recorded before the size check, so it also reflects windows that are
            // too short.
            _diagAbsTapeWindowCount = window.Count;
            // Fewer than three points cannot give meaningful halves or a price stack, so the grade
            // diagnostic is reset to 0 and the default event is returned.
            if (window.Count < 3)
            {
                _diagAbsLastGrade = 0;
                return result;
            }

            // Compute aggregate metrics
            double totalVol = 0;
            double vwapSum = 0;
            double minPrice = double.MaxValue;
            double maxPrice = double.MinValue;
            int buyAgg = 0, sellAgg = 0;
            // Integer split: with 7 points mid is 3, so indices 0-2 form the first half and 3-6
            // the second; the second half is never the smaller one.
            int mid = window.Count / 2;
            double firstHalfVol = 0, secondHalfVol = 0;

            // Trade count per price bucket
            Dictionary<long, int> priceTradeCounts = new Dictionary<long, int>();

            for (int i = 0; i < window.Count; i++)
            {
                PricePoint t = window[i];
                // Price is summed as the volume figure. Price times Count gives a flow signed by
                // Count, which acts as the side in the comparisons below.
                totalVol += t.Price;
                vwapSum += t.Price * t.Count;
                if (t.Value < minPrice) minPrice = t.Value;
                if (t.Value > maxPrice) maxPrice = t.Value;
                if (i < mid) firstHalfVol += t.Price; else secondHalfVol += t.Price;

                // Only valid points feed the aggressor tallies, while every point feeds volume,
                // range and price buckets.
                if (t.IsValid)
                {
                    // def is the side opposite the attack. Matches to it go to buyAgg and matches
                    // to the attack side go to sellAgg, whichever sign the attack has.
                    int def = -priceDirection;
                    if (t.Count == def) buyAgg++;
                    else if (t.Count == priceDirection) sellAgg++;
                }

                // Rounding Value*100 groups prices to the cent: 101.234 gives 10123.4 and 101.226
                // gives 10122.6, and both round to key 10123.
                long priceKey = (long)Math.Round(t.Value * 100.0); // penny bucket
                if (!priceTradeCounts.ContainsKey(priceKey)) priceTradeCounts[priceKey] = 0;
                priceTradeCounts[priceKey]++;
            }

            // 1. Elapsed time of the window
            double spanSec = window.Count >= 2
                ? (window[window.Count - 1].Time - window[0].Time).TotalSeconds
                : 0;
            // Mean stores the seconds between the first and last point of the window. It is
            // compared below with AbsorptionTooLongSec and with 3 seconds.
            result.Mean = spanSec;

            // 2. Volume continuity: second half keeps absorbing with reasonable volume
            double volumeContinuity = firstHalfVol > 0 ? secondHalfVol / firstHalfVol : 0;
            // Example: a first half of 40 and a second half of 30 give continuity 0.75. The flag
            // needs that ratio at or above AbsorptionCMaintainRatio and total volume at or above
            // AbsorptionMinAttackVolume. An empty first half forces the ratio to 0 and the flag to
            // false.
            bool c1VolumeContinuing = firstHalfVol > 0
                && volumeContinuity >= AbsorptionCMaintainRatio
                && totalVol >= AbsorptionMinAttackVolume;
            result.Flags[0] = c1VolumeContinuing;
            // Score keeps the raw ratio, which has no upper bound; the confidence sum below caps
            // it at 1.
            result.Score = volumeContinuity;

            // 3. Price range tightness
            double priceRange = maxPrice - minPrice;
            double tickSize = 0.01;
            // With the fixed 0.01 tick, a range from 100.00 to 100.04 is 4 ticks and still narrow,
            // while 100.05 would give 5 ticks and fail.
            int priceRangeTicks = tickSize > 0 ? (int)Math.Round(priceRange / tickSize) : 0;
            bool c2NarrowRange = priceRangeTicks <= 4;
            result.Flags[1] = c2NarrowRange;

            // 4. Single-penny price stacking
            int maxTradesAtSinglePrice = 0;
            // The largest per-cent trade count decides stacking; three points at one cent are
            // enough.
            foreach (KeyValuePair<long, int> kvp in priceTradeCounts)
            {
                if (kvp.Value > maxTradesAtSinglePrice) maxTradesAtSinglePrice = kvp.Value;
            }
            bool c3PriceStacking = maxTradesAtSinglePrice >= 3;
            result.Flags[2] = c3PriceStacking;

            // Net flow must oppose the attack: a negative direction needs positive signed flow and
            // a positive direction needs negative flow. Direction 0 never sets this flag.
            bool c4NetZero = false;
            if (priceDirection < 0 && vwapSum > 0) c4NetZero = true;
            else if (priceDirection > 0 && vwapSum < 0) c4NetZero = true;
            result.Flags[3] = c4NetZero;

            // True when opposite-side hits exist and are at least as many as attack-side hits; 4
            // against 4 passes, 3 against 4 fails.
            bool c5AggressiveCount = buyAgg > 0 && !(buyAgg < sellAgg);
            result.Flags[4] = c5AggressiveCount;

            // Count how many conditions met
            int met = 0;
            // Only the five flags just set are counted, so RunLength ranges from 0 to 5.
            for (int i = 0; i < 5; i++) { if (result.Flags[i]) met++; }
            result.RunLength = met;

            // Replenishment-rate estimation before grading
            result.Variance = EstimateReplenishmentRate(signalTimeUtc, windowSec);
            bool replenishmentAdequate = result.Variance >= 5.0;

            // Grade (A requires replenishment >= 5 contracts/sec in addition to 5/5 conditions)
            if (met >= 5 && replenishmentAdequate) result.Settings6 = AbsorptionSide.A;
            else if (met >= 5 && !replenishmentAdequate) result.Settings6 = AbsorptionSide.B; // downgrade: not replenishing
            else if (met >= 4) result.Settings6 = AbsorptionSide.B;
            else if (met >= 3) result.Settings6 = AbsorptionSide.C;
            else result.Settings6 = AbsorptionSide.None2;

            // Defense side is the counter-side of the attack
            result.Phase = -priceDirection;

            // Price zone
            result.Weight = (minPrice + maxPrice) / 2.0;

            // Phase must be set before this call because the classifier filters on the defense
            // side. Hazard then maps Type3, Type1 and Type2 to 0.9, 0.6 and 0.3, and anything else
            // to 0.
            result.WindowSettings = ClassifyAbsorberType(window, result.Phase);
            result.Hazard = result.WindowSettings == PriceMode.Type3 ? 0.9
                : result.WindowSettings == PriceMode.Type1 ? 0.6
                : result.WindowSettings == PriceMode.Type2 ? 0.3
                : 0.0;

            // HMM tape state gating: crisis voids the grade, stress downgrades it.
            double hmmProbCrisis = HmmGetProbCrisis();
            double hmmProbStress = HmmGetProbStress();
            // Crisis probability above 0.3 voids the grade. Otherwise stress above 0.5 lowers to C
            // any grade whose enum value exceeds 3, so the effect of the cast depends on how
            // AbsorptionSide is numbered.
            if (hmmProbCrisis > 0.3)
                result.Settings6 = AbsorptionSide.None2;
            else if (hmmProbStress > 0.5 && (int)result.Settings6 > 3)
                result.Settings6 = AbsorptionSide.C;

            // Upper limit check - too-long absorption treated as noise
            if (spanSec > AbsorptionTooLongSec)
                result.Settings6 = AbsorptionSide.None2;
            else if (spanSec < 3.0 && (int)result.Settings6 > 3)
                result.Settings6 = AbsorptionSide.C; // very short may indicate sweep, not absorption

            // Weights: 0.3 scaled by continuity capped at 1, 0.15 for narrow range, 0.2 scaled by
            // stack depth over 6, 0.2 for net flow and 0.15 for aggressor count, so the top is 1.0
            // before penalties. Example: all flags, continuity 0.8 and a 3-deep stack give
            // 0.24+0.15+0.1+0.2+0.15 = 0.84.
            double absorptionConfidence = 0.0;
            if (result.Flags[0]) absorptionConfidence += 0.3 * Math.Min(1.0, volumeContinuity);
            if (result.Flags[1]) absorptionConfidence += 0.15;
            if (result.Flags[2]) absorptionConfidence += 0.2 * Math.Min(1.0, maxTradesAtSinglePrice / 6.0);
            if (result.Flags[3]) absorptionConfidence += 0.2;
            if (result.Flags[4]) absorptionConfidence += 0.15;
            // Replenishment penalty on the confidence score
            if (!replenishmentAdequate) absorptionConfidence = Math.Max(0.0, absorptionConfidence - 0.15);
            // Stress penalty when HMM reports elevated stress
            if (HmmGetProbStress() > 0.5) absorptionConfidence *= 0.70;
            // A voided grade forces confidence to zero after the penalties. This includes grades
            // voided by crisis or by an overlong span.
            if (result.Settings6 == AbsorptionSide.None2) absorptionConfidence = 0.0;
            // Clamped to the range 0 to 1. The 0.15 replenishment penalty comes before the 0.70
            // stress factor, so 0.84 becomes 0.69 and then 0.483.
            result.Threshold = Math.Max(0.0, Math.Min(1.0, absorptionConfidence));

            _diagAbsConditionsMet = result.RunLength;
            // Diagnostic codes are 3 for A, 2 for B, 1 for C and 0 otherwise.
            _diagAbsLastGrade = result.Settings6 == AbsorptionSide.A ? 3
                : result.Settings6 == AbsorptionSide.B ? 2
                : result.Settings6 == AbsorptionSide.C ? 1 : 0;
            // Uses the invariant culture and a resource template. Its arguments, in order, are
            // grade, condition count, a side word chosen by the sign of Phase, span, absorber type
            // and replenishment rate.
            result.Label = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                global::Resources.TextResources.Os(),
                result.Settings6, met,
                result.Phase > 0 ? global::Resources.TextResources.Ot() : global::Resources.TextResources.OT(),
                spanSec,
                result.WindowSettings,
                result.Variance);

            return result;
        }

        /// <summary>
        /// Measures whether attack-side volume is building just past the midpoint of the absorption
        /// zone, and returns a stepped score of 0, 0.3, 0.5, 0.7 or 1.0. It reads the tape again
        /// for the given time and window, while the zone level comes from the event's Weight.
        /// </summary>
        internal double EstimateBypassBuildup(AbsorptionEvent absorption, DateTime signalTimeUtc, int windowSec)
        {
            // Null or ungraded events score 0 without reading the tape.
            if (absorption == null || absorption.Settings6 == AbsorptionSide.None2) return 0.0;

            List<PricePoint> window = GetTapeWindow(signalTimeUtc, windowSec);
            // Six points are needed here, compared with three in DetectAbsorption.
            if (window.Count < 6) return 0.0;

            double tickSize = 0.01;
            // Phase holds the defense side, so negating it gives back the attack side.
            int attackSide = -absorption.Phase;
            double defenseLevel = absorption.Weight;

            double tol = tickSize * 1.0;
            double high4tick = tickSize * 4;

            int mid = window.Count / 2;
            double firstHalfVol = 0;
            double secondHalfVol = 0;

            for (int i = 0; i < window.Count; i++)
            {
                PricePoint t = window[i];
                if (t.Count != attackSide) continue;

                // The offset is measured in the attack's direction. For a positive attack, a trade
                // 0.02 above the midpoint has offset 0.02; for a negative attack, a trade 0.02
                // below it does.
                double tickOffset = attackSide > 0
                    ? t.Value - defenseLevel
                    : defenseLevel - t.Value;

                // Only trades 1 to 4 ticks past the midpoint count. Trades at or behind the
                // midpoint, or more than 0.04 beyond it, are skipped.
                if (tickOffset < tol || tickOffset > high4tick) continue;

                // The halves are split by position in the whole window, not among matching trades,
                // so filtered-out trades still move the split.
                if (i < mid) firstHalfVol += t.Price;
                else secondHalfVol += t.Price;
            }

            // With no first-half volume, any second-half volume scores 0.5 and none scores 0.
            if (firstHalfVol <= 0) return secondHalfVol > 0 ? 0.5 : 0.0;

            // Example: 20 then 30 gives 1.5, which falls in the 1.3 band and returns 0.7.
            double continuity = secondHalfVol / firstHalfVol;
            if (continuity >= 2.0) return 1.0;
            if (continuity >= 1.3) return 0.7;
            if (continuity >= 1.0) return 0.3;
            return 0.0;
        }

        /// <summary>Safely resolve Eastern Time zone (handles missing tzdata on Linux).</summary>
        private static TimeZoneInfo SafeGetEasternTimeZone()
        {
            // Exceptions are swallowed at both levels, so callers only have to handle a null
            // result.
            try
            {
                // Windows ID first
                return TimeZoneInfo.FindSystemTimeZoneById(global::Resources.TextResources.aZ());
            }
            catch
            {
                try
                {
                    // IANA fallback (Linux, macOS with tzdata)
                    return TimeZoneInfo.FindSystemTimeZoneById(global::Resources.TextResources.ay());
                }
                catch
                {
                    // A null zone makes every ET helper in this file return its fallback value.
                    return null; // no ET available
                }
            }
        }

        /// <summary>
        /// Compute session weight based on US market hours (ET).
        /// Wednesday 10:25-10:45 ET = 0.0, 09:15-10:25 and 10:45-11:30 ET = 1.0,
        /// 11:30-13:00 ET = 0.8, 13:00-14:00 ET = 0.5, 14:00-14:30 ET = 0.3, otherwise 0.0.
        /// </summary>
        internal static double ComputeSessionWeight(DateTime signalTimeUtc)
        {
            // With no zone the weight is a neutral 1.0 rather than 0, so signals keep their full
            // weight.
            if (s_easternTimeZone == null) return 1.0;

            DateTime et;
            try
            {
                // ConvertTimeFromUtc throws when the DateTime's Kind is Local; that failure and
                // any other also give 1.0.
                et = TimeZoneInfo.ConvertTimeFromUtc(signalTimeUtc, s_easternTimeZone);
            }
            catch
            {
                return 1.0;
            }

            // Seconds are dropped, so 10:24:59 ET gives 624 and still counts as before 10:25.
            int totalMin = et.Hour * 60 + et.Minute;

            // Wednesday EIA window
            if (et.DayOfWeek == DayOfWeek.Wednesday)
            {
                // The Wednesday check comes first and returns 0 at once. On other days,
                // 10:25-10:45 lies in none of the bands below, so it also ends at the final 0.0.
                if (totalMin >= ET_1025 && totalMin < ET_1045)
                    return 0.0;
            }

            // && binds tighter than ||, so this tests two separate half-open ranges, 9:15-10:25
            // and 10:45-11:30.
            if (totalMin >= ET_0915 && totalMin < ET_1025 ||
                totalMin >= ET_1045 && totalMin < ET_1130)
                return 1.0;

            // Lunch silent zone 11:30-13:00 ET: liquidity trough.
            if (totalMin >= ET_1130 && totalMin < ET_1300)
                return 0.8;

            // 13:00-14:00 ET: post-silent window, moderate liquidity.
            if (totalMin >= ET_1300 && totalMin < ET_1400)
                return 0.5;

            // 14:00-14:30 ET: pre-close thinning.
            if (totalMin >= ET_1400 && totalMin < RthEndMinutes)
                return 0.3;

            // Any minute outside every band weights 0, including before 9:15 and at or after
            // RthEndMinutes.
            return 0.0;
        }

        // Minutes since midnight ET.
        private const int ET_0915 = 555, ET_1025 = 625, ET_1045 = 645, ET_1130 = 690, ET_1300 = 780, ET_1400 = 840;

        /// <summary>Returns true if in Wed 10:25-10:45 ET (EIA release).</summary>
        internal static bool IsEiaBlackoutWindow(DateTime signalTimeUtc)
        {
            // With no zone, no time counts as a blackout.
            if (s_easternTimeZone == null) return false;

            DateTime et;
            try
            {
                et = TimeZoneInfo.ConvertTimeFromUtc(signalTimeUtc, s_easternTimeZone);
            }
            catch
            {
                return false;
            }

            // This uses the same half-open range as the Wednesday check in ComputeSessionWeight,
            // minutes 625 through 644.
            if (et.DayOfWeek != DayOfWeek.Wednesday) return false;
            int totalMin = et.Hour * 60 + et.Minute;
            return totalMin >= ET_1025 && totalMin < ET_1045;
        }

        // ---------------------------------------------------------------
        // Iceberg detection: repeated same-size trades at the same price level
        // with a steady inter-arrival time.
        // ---------------------------------------------------------------

        internal void DetectIcebergPattern(List<PricePoint> tape, ref IndicatorSettingsState ctx)
        {
            // Outputs are cleared first, so an early return or a set of rejected groups leaves ctx
            // showing no iceberg.
            ctx.icebergDetected = 0;
            ctx.icebergConfidence = 0.0;
            ctx.icebergSide = 0;
            ctx.icebergSizeTotal = 0.0;

            // A null tape or one with fewer than three points leaves the cleared state.
            if (tape == null || tape.Count < 3) return;

            // Group trades by price level
            Dictionary<long, List<int>> priceGroups = new Dictionary<long, List<int>>();
            for (int i = 0; i < tape.Count; i++)
            {
                // Uses the same cent bucketing as DetectAbsorption. Each group lists tape indices
                // in tape order, which the interval step relies on.
                long priceKey = (long)Math.Round(tape[i].Value * 100.0);
                List<int> idxs;
                if (!priceGroups.TryGetValue(priceKey, out idxs))
                {
                    idxs = new List<int>();
                    priceGroups[priceKey] = idxs;
                }
                idxs.Add(i);
            }

            // Check each price group for iceberg signature
            double bestConfidence = 0.0;
            int bestGroupSize = 0;
            double bestSizePerTrade = 0.0;
            int bestSide = 0;
            bool bestRepeatingSize = false;

            foreach (KeyValuePair<long, List<int>> kvp in priceGroups)
            {
                List<int> idxs = kvp.Value;
                if (idxs.Count < 3) continue; // need >= 3 trades to detect pattern

                // All in this group must have the same, known aggressor side
                int side = tape[idxs[0]].Count;
                // A group qualifies only if every point shares the first point's Count and that
                // value is nonzero; one mismatch drops the whole price level.
                bool sideConsistent = true;
                for (int i = 1; i < idxs.Count; i++)
                {
                    if (tape[idxs[i]].Count != side)
                    {
                        sideConsistent = false;
                        break;
                    }
                }
                if (!sideConsistent || side == 0) continue;

                // Size regularity: CV(size)
                double sizeMean = 0.0;
                // Mean and mean of squares give a population variance, clamped at 0 against
                // rounding, and CV is stddev over mean. Example: sizes 10, 10 and 12 give mean
                // 10.67, stddev 0.94 and CV about 0.088.
                double sizeM2 = 0.0;
                for (int i = 0; i < idxs.Count; i++)
                {
                    double x = tape[idxs[i]].Price;
                    sizeMean += x;
                    sizeM2 += x * x;
                }
                sizeMean /= idxs.Count;
                // A mean size of zero or less skips the group.
                if (sizeMean <= 0) continue;
                double sizeVariance = Math.Max(0.0, (sizeM2 / idxs.Count) - (sizeMean * sizeMean));
                double sizeStddev = Math.Sqrt(sizeVariance);
                double sizeCv = sizeMean > 0 ? sizeStddev / sizeMean : 1.0;

                // Inter-arrival time regularity: stddev(interval)
                double intervalMean = 0.0;
                double intervalM2 = 0.0;
                int intervalCount = 0;
                // Intervals are taken between consecutive points at the same price level, so n
                // points give n-1 intervals.
                for (int i = 1; i < idxs.Count; i++)
                {
                    double dt = (tape[idxs[i]].Time - tape[idxs[i - 1]].Time).TotalSeconds;
                    intervalMean += dt;
                    intervalM2 += dt * dt;
                    intervalCount++;
                }
                // Two intervals are required, which three points already supply.
                if (intervalCount < 2) continue;
                intervalMean /= intervalCount;
                double intervalVariance = Math.Max(0.0, (intervalM2 / intervalCount) - (intervalMean * intervalMean));
                double intervalStddev = Math.Sqrt(intervalVariance);

                // constantSize needs a CV under 0.2 and an interval stddev under 1 second.
                // constantInterval checks the size CV against IcebergIntervalCvThreshold and
                // allows timing up to 1.5 seconds.
                bool constantSize = sizeCv < 0.2 && intervalStddev < 1.0;
                bool constantInterval = sizeCv < IcebergIntervalCvThreshold && intervalStddev < 1.5;

                if (!constantSize && !constantInterval) continue;

                // A constantSize match scores 1.0. Otherwise confidence falls as CV rises: CV 0.3
                // gives 0.55, and a CV of 0.67 or more gives 0.
                double confidence = constantSize ? 1.0 : Math.Max(0.0, 1.0 - (sizeCv * 1.5));

                // Strict greater-than keeps the first group reached on ties, in dictionary
                // enumeration order.
                if (confidence > bestConfidence)
                {
                    bestConfidence = confidence;
                    bestGroupSize = idxs.Count;
                    bestSizePerTrade = sizeMean;
                    bestSide = side;
                    bestRepeatingSize = constantSize;
                }
            }

            if (bestConfidence > 0)
            {
                // icebergDetected is 1 only when the best group matched on constant size. A
                // timing-only match still publishes confidence, side and size, with
                // icebergDetected left at 0.
                ctx.icebergDetected = bestRepeatingSize ? 1 : 0;
                ctx.icebergConfidence = bestConfidence;
                ctx.icebergSide = bestSide;
                // Total size is mean size times point count, which equals the group's summed
                // Price.
                ctx.icebergSizeTotal = bestSizePerTrade * bestGroupSize;
            }
        }

        /// <summary>
        /// Looks up a confidence for absorberType by ET time-of-day bucket in a fixed 3x6 table.
        /// Types above 3 use the type 3 row, and types of 0 or less, or a missing zone, return 0.
        /// </summary>
        internal static double ComputeAbsorberTimeConfidence(int absorberType, DateTime signalTimeUtc)
        {
            if (absorberType <= 0 || s_easternTimeZone == null) return 0.0;

            DateTime et;
            try
            {
                et = TimeZoneInfo.ConvertTimeFromUtc(signalTimeUtc, s_easternTimeZone);
            }
            catch
            {
                return 0.0;
            }

            int totalMin = et.Hour * 60 + et.Minute;

            int timeZone;
            // Buckets are in minutes since midnight ET: 2 from RthStartMinutes to 11:30, 3 to 810
            // (13:30), 4 to 1020 (17:00), 5 to 1080 (18:00), 1 from 180 (3:00) up to
            // RthStartMinutes, and 0 for everything else.
            if (totalMin >= RthStartMinutes && totalMin < ET_1130) timeZone = 2;
            else if (totalMin >= ET_1130 && totalMin < 810) timeZone = 3;
            else if (totalMin >= 810 && totalMin < 1020) timeZone = 4;
            else if (totalMin >= 1020 && totalMin < 1080) timeZone = 5;
            else if (totalMin >= 180 && totalMin < RthStartMinutes) timeZone = 1;
            else timeZone = 0;

            double[,] timeConfidenceTable = new double[,]
            {
                {0.30, 0.55, 0.85, 0.60, 0.75, 0.25},
                {0.35, 0.55, 0.70, 0.55, 0.65, 0.30},
                {0.30, 0.60, 0.95, 0.60, 0.85, 0.25}
            };

            // The type is clamped to rows 0-2. Type 3 in bucket 2 reads 0.95, and type 5 also uses
            // row 2.
            int typeIdx = Math.Min(2, Math.Max(0, absorberType - 1));
            return timeConfidenceTable[typeIdx, timeZone];
        }

        /// <summary>
        /// Classifies the defenders from points whose Count equals defenseSide or is 0. Rules are
        /// tried in order: Type3, then Type2, then Type1, and None if none of them match.
        /// </summary>
        private PriceMode ClassifyAbsorberType(List<PricePoint> window, int defenseSide)
        {
            if (window.Count < 5) return PriceMode.None;

            // Filter to defense-side and unknown-side trades only
            List<PricePoint> defTrades = new List<PricePoint>();
            for (int i = 0; i < window.Count; i++)
            {
                if (window[i].Count == defenseSide || window[i].Count == 0)
                    defTrades.Add(window[i]);
            }
            // At least three filtered points are needed; a window of 5 does not guarantee that.
            if (defTrades.Count < 3) return PriceMode.None;

            // Compute size regularity
            double sizeMean = 0, sizeM2 = 0;
            for (int i = 0; i < defTrades.Count; i++)
            {
                double x = defTrades[i].Price;
                sizeMean += x;
                sizeM2 += x * x;
            }
            sizeMean /= defTrades.Count;
            double sizeVar = (sizeM2 / defTrades.Count) - (sizeMean * sizeMean);
            double sizeCv = sizeMean > 0 ? Math.Sqrt(Math.Max(0, sizeVar)) / sizeMean : 0;

            // Compute buy/sell balance
            int buyCount = 0, sellCount = 0;
            for (int i = 0; i < defTrades.Count; i++)
            {
                if (defTrades[i].Count > 0) buyCount++;
                else if (defTrades[i].Count < 0) sellCount++;
            }
            // Points with Count 0 enter the size statistics but not the side counts.
            int totalSided = buyCount + sellCount;
            // This is the larger side's share: 9 of 10 sided points gives 0.9, which clears the
            // 0.8 bar for Type3.
            double sizeWeightBuyRatio = totalSided > 0 ? (double)Math.Max(buyCount, sellCount) / totalSided : 0;
            // Balanced means the gap between sides is at most 30% of sided points; 6 against 4 out
            // of 10 passes.
            bool hasBalance = totalSided > 0 && Math.Abs(buyCount - sellCount) <= totalSided * 0.3;

            if (sizeCv < 0.3 && sizeWeightBuyRatio > 0.8 && sizeMean > 5)
                return PriceMode.Type3;

            if (hasBalance && sizeMean < 10) return PriceMode.Type2;

            if (sizeCv > 0.5 && sizeMean > 15) return PriceMode.Type1;

            return PriceMode.None;
        }

        // ---------------------------------------------------------------
        // Replenishment rate: fastest size refill at best bid or ask
        // between consecutive book snapshots.
        // ---------------------------------------------------------------

        private double EstimateReplenishmentRate(DateTime signalTimeUtc, int windowSec)
        {
            // Fewer than two snapshots return -1 as a no-data marker. DetectAbsorption treats it
            // as inadequate, and ComputeAbsorptionBoost adds nothing for rates of 0 or less.
            List<OhlcStats> books = GetBookWindow(signalTimeUtc, windowSec);
            if (books.Count < 2) return -1.0;

            double maxReplenishmentRate = 0.0;

            for (int i = 1; i < books.Count; i++)
            {
                OhlcStats prev = books[i - 1];
                OhlcStats curr = books[i];
                double timeDelta = (curr.Time - prev.Time).TotalSeconds;
                // Snapshots with equal or reversed times are skipped, which avoids dividing by a
                // zero or negative span.
                if (timeDelta <= 0) continue;

                double sizeDelta = curr.Low - prev.Low;
                // A refill counts only if the size more than doubled. From 40 to 100 over 2
                // seconds gives 30 per second, while 60 to 100 does not qualify.
                if (sizeDelta > 0 && prev.Low < (curr.Low * 0.5))
                {
                    double rate = sizeDelta / timeDelta;
                    if (rate > maxReplenishmentRate) maxReplenishmentRate = rate;
                }

                // The same test runs on the Volume field, and the highest rate across both fields
                // and all pairs is kept.
                sizeDelta = curr.Volume - prev.Volume;
                if (sizeDelta > 0 && prev.Volume < (curr.Volume * 0.5))
                {
                    double rate = sizeDelta / timeDelta;
                    if (rate > maxReplenishmentRate) maxReplenishmentRate = rate;
                }
            }

            // Returns 0 when no pair qualified, which differs from the -1 returned when there are
            // too few snapshots.
            return maxReplenishmentRate;
        }

        /// <summary>
        /// Grades whether an attack in attackDirection is running out. It uses caller-supplied
        /// swing and retrace figures plus the last 3 seconds of tape and the latest book snapshot.
        /// Profile takes the first of four patterns that holds, Bars counts confirmations, Streak
        /// counts rhythm signs and Strength sums five 0.2 contributions.
        /// </summary>
        internal RegimeState DetectExhaustion(
            DateTime signalTimeUtc, int windowSec, int attackDirection,
            double priorSwingSize, double currentSwingSize,
            double priorRetracePct, double currentRetracePct,
            double barBodyRatio, double barVolume, double avgVolume,
            bool priorExhaustionDetected)
        {
            RegimeState result = new RegimeState();
            // Age holds the defense side, the opposite of attackDirection, in the same way Phase
            // does in DetectAbsorption.
            result.Age = -attackDirection;

            // A: Attack swing size shrinking
            bool swingSizeShrinking = false;
            if (priorSwingSize > 0)
            {
                // Volatility is the ratio of current to prior swing. It stays 0 with no prior
                // swing, which keeps every check on Volatility below false.
                result.Volatility = currentSwingSize / priorSwingSize;
                swingSizeShrinking = result.Volatility < 0.8;
            }

            // B: Retrace rhythm change - counter-side pulls more frequently/longer
            bool retraceRhythmChange = currentRetracePct > priorRetracePct && currentRetracePct > 0.38;

            // C: Current bar shows defense - weak attack bar with low body
            bool c3WeakBar = result.Volatility > 0 && result.Volatility < 0.5;
            // True when bar volume is more than 1.5 times the average, for example 300 against
            // 180, a ratio of 1.67. A zero average leaves it false.
            bool c4LowVolume = avgVolume > 0 && barVolume / avgVolume > 1.5;
            bool c5LowBody = barBodyRatio < 0.3;
            // All three conditions must hold before the tape check can confirm grade A.
            bool c3Exhausting = c4LowVolume && c5LowBody && c3WeakBar;

            // The 3-second tape window is fetched once and reused by every later tape check.
            List<PricePoint> win3 = GetTapeWindow(signalTimeUtc, 3);

            // If exhibiting weak bar, confirm attack side is exhausted vs aggressor volume
            if (win3.Count > 0 && c3Exhausting)
            {
                double totalDelta = 0;
                int defCounter = 0;
                for (int i = 0; i < win3.Count; i++)
                {
                    // For grade A to stand, the flow signed by Price times Count must oppose the
                    // attack and at least one valid defense-side hit must exist. Otherwise the
                    // candidate falls through to the next pattern.
                    totalDelta += win3[i].Price * win3[i].Count;
                    if (win3[i].IsValid && win3[i].Count == -attackDirection) defCounter++;
                }
                bool isLongAttackButOppLessDelta = (attackDirection > 0 && totalDelta < 0) || (attackDirection < 0 && totalDelta > 0);
                c3Exhausting = c3Exhausting && isLongAttackButOppLessDelta && defCounter > 0;
            }

            // The first pattern that holds, from A to D, sets Profile; if none holds, it keeps its
            // default.
            if (c3Exhausting) result.Profile = FillMode.A;
            else if (c3WeakBar) result.Profile = FillMode.B;
            else if (retraceRhythmChange) result.Profile = FillMode.C;
            else if (swingSizeShrinking) result.Profile = FillMode.D;

            // Chain check - preceded by another exhaustion and graded B or better
            result.IsActive = priorExhaustionDetected && (int)result.Profile >= 3;

            // Book confirmation count
            int confirmCount = 0;

            // A missing snapshot adds no confirmation.
            OhlcStats snap = GetLatestBookSnapshot(signalTimeUtc, 3);
            if (snap != null)
            {
                double queueDepth = snap.Median + snap.Typical;
                if (queueDepth < 100) confirmCount++; // small queue, book exhausting
            }

            if (win3.Count > 0)
            {
                int smallAttackTrades = 0;
                for (int i = 0; i < win3.Count; i++)
                {
                    if (win3[i].Count == attackDirection && win3[i].Price < 10.0) smallAttackTrades++;
                }
                // More than 30% of the window must be attack-side points with Price under 10; 4 of
                // 10 passes, 3 of 10 does not.
                if (smallAttackTrades > win3.Count * 0.3) confirmCount++;
            }

            // The last three confirmations come from caller inputs and the swing ratio, so Bars
            // ranges from 0 to 5 and IsConfirmed needs any three.
            if (currentRetracePct < 0.3) confirmCount++;
            if (result.Volatility > 0.7) confirmCount++;
            if (c4LowVolume && !c5LowBody && result.Volatility > 0.5) confirmCount++;

            result.Bars = confirmCount;
            result.IsConfirmed = confirmCount >= 3;

            // Rhythm count
            int rhythmCount = 0;
            // Retrace growth of more than 20% over the prior value counts; 0.30 to 0.40 qualifies
            // because 0.40 exceeds 0.36.
            if (priorRetracePct > 0 && currentRetracePct > priorRetracePct * 1.2) rhythmCount++;

            if (win3.Count >= 4)
            {
                int half = win3.Count / 2;
                double firstHalfVol = 0;
                double secondHalfVol = 0;
                // Each half's span is floored at 0.01 seconds so that equal timestamps cannot
                // cause a division by zero. Attack-side Price per second is then compared between
                // the halves.
                double firstSpan = Math.Max(0.01, (win3[half - 1].Time - win3[0].Time).TotalSeconds);
                double secondSpan = Math.Max(0.01, (win3[win3.Count - 1].Time - win3[half].Time).TotalSeconds);
                for (int i = 0; i < win3.Count; i++)
                {
                    if (win3[i].Count != attackDirection) continue;
                    if (i < half) firstHalfVol += win3[i].Price;
                    else secondHalfVol += win3[i].Price;
                }
                double firstRate = firstHalfVol / firstSpan;
                double secondRate = secondHalfVol / secondSpan;
                // Drift keeps the ratio of second-half to first-half rate. A rate of 20 per second
                // falling to 12 gives 0.6, which is under 0.7 and counts.
                double rateRatio = firstRate > 0 ? secondRate / firstRate : 0;
                result.Drift = rateRatio;
                if (firstRate > 0 && rateRatio < 0.7) rhythmCount++;
            }

            if (win3.Count >= 4)
            {
                int half = win3.Count / 2;
                int lateAggressive = 0;
                for (int i = half; i < win3.Count; i++)
                {
                    if (win3[i].IsValid && win3[i].Count == attackDirection) lateAggressive++;
                }
                // No valid attack-side points in the later half counts as the third rhythm sign,
                // so Streak ranges from 0 to 3.
                if (lateAggressive == 0) rhythmCount++;
            }

            result.Streak = rhythmCount;

            double confidence = 0.0;
            // Each of five checks adds 0.2, so Strength reaches 1.0 only when all of them hold.
            if (priorExhaustionDetected) confidence += 0.2;
            if ((int)result.Profile >= 3) confidence += 0.2;
            if (result.Volatility > 0 && result.Volatility < 0.5) confidence += 0.2;
            if (rhythmCount >= 2) confidence += 0.2;

            double deltaSum = 0;
            int defenseHits = 0;
            for (int i = 0; i < win3.Count; i++)
            {
                deltaSum += win3[i].Price * win3[i].Count;
                if (win3[i].IsValid && win3[i].Count == -attackDirection) defenseHits++;
            }
            // Defense counts as active on any valid defense-side hit or on net flow against the
            // attack. Either one is enough here, whereas the grade A test needs both.
            bool defenseActive = defenseHits > 0
                || (attackDirection > 0 && deltaSum < 0)
                || (attackDirection < 0 && deltaSum > 0);
            if (defenseActive) confidence += 0.2;

            result.Strength = Math.Max(0.0, Math.Min(1.0, confidence));

            // Uses the invariant culture and a resource template taking profile, a chain word,
            // swing ratio, confirmation count and a confirmed word.
            result.Label = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                global::Resources.TextResources.OU(),
                result.Profile,
                result.IsActive ? global::Resources.TextResources.KI() : global::Resources.TextResources.Kh(),
                result.Volatility,
                confirmCount,
                result.IsConfirmed ? global::Resources.TextResources.OV() : global::Resources.TextResources.Ou());

            return result;
        }

        /// <summary>
        /// Base points are 8, 5 and 2 for grades A to C, multiplied by 1.2 for Type3 absorbers,
        /// plus up to 1 point from the replenishment rate, capped at 10. Example: grade A, Type3
        /// and rate 12 give 9.6 + 1.0 = 10.6, which is capped to 10.
        /// </summary>
        internal static double ComputeAbsorptionBoost(AbsorptionEvent absorption)
        {
            if (absorption == null || absorption.Settings6 == AbsorptionSide.None2) return 0.0;

            double boost = absorption.Settings6 == AbsorptionSide.A ? 8.0
                : absorption.Settings6 == AbsorptionSide.B ? 5.0
                : absorption.Settings6 == AbsorptionSide.C ? 2.0 : 0.0;

            if (absorption.WindowSettings == PriceMode.Type3) boost *= 1.2;

            // Further boost from the replenishment rate
            if (absorption.Variance > 0)
            {
                // Only positive rates add, so the -1 no-book marker contributes nothing; a rate of
                // 4 adds 0.4.
                double volBoost = Math.Min(1.0, absorption.Variance * 0.1);
                boost += volBoost;
            }

            return Math.Min(10.0, boost);
        }

        /// <summary>
        /// Only confirmed exhaustions score. Profiles A to D give 6, 4, 2 and 1, multiplied by 1.5
        /// when chained and capped at 9, so chained A reaches exactly 9.
        /// </summary>
        internal static double ComputeExhaustionBoost(RegimeState exhaustion)
        {
            if (exhaustion == null || exhaustion.Profile == FillMode.None) return 0.0;

            // An unconfirmed exhaustion contributes no boost; only confirmed ones score.
            if (!exhaustion.IsConfirmed) return 0.0;

            double boost = exhaustion.Profile == FillMode.A ? 6.0
                : exhaustion.Profile == FillMode.B ? 4.0
                : exhaustion.Profile == FillMode.C ? 2.0
                : exhaustion.Profile == FillMode.D ? 1.0 : 0.0;

            if (exhaustion.IsActive) boost *= 1.5;

            return Math.Min(9.0, boost);
        }

        /// <summary>
        /// BOCPD models for the primary and fast hazard scales. The fast model is optional and is
        /// updated only when it exists.
        /// </summary>
        internal BocpdModel BocpdState, BocpdStateFast;
        /// <summary>
        /// Ring state created by EnsureBounceRuntime; ingestion does nothing while it is null.
        /// </summary>
        internal BounceState2 BounceState;
        /// <summary>
        /// Paired rings for the lambda regression. While this is null, LambdaIngestTrade does
        /// nothing and the readers return 0 or false.
        /// </summary>
        internal DualRingBuffer LambdaState;

        /// <summary>
        /// Creates the primary model with 500 run-length slots only once. Later hazard values have
        /// no effect until ResetBocpdRuntime replaces the model.
        /// </summary>
        internal void EnsureBocpdRuntime(double hazardRate)
        {
            if (BocpdState == null)
                BocpdState = new BocpdModel(hazardRate, 500);
        }

        internal void ResetBocpdRuntime(double hazardRate)
        {
            // Replaces the model, discarding the old instance together with everything it
            // accumulated.
            BocpdState = new BocpdModel(hazardRate, 500);
        }

        /// <summary>Initialize fast BOCPD runtime with the short-timescale hazard.</summary>
        internal void EnsureBocpdRuntimeFast(double hazardRateFast)
        {
            if (BocpdStateFast == null)
                BocpdStateFast = new BocpdModel(hazardRateFast, 500);
        }

        /// <summary>Reset fast BOCPD runtime.</summary>
        internal void ResetBocpdRuntimeFast(double hazardRateFast)
        {
            BocpdStateFast = new BocpdModel(hazardRateFast, 500);
        }

        internal void BocpdProcessBuckets()
        {
            // Feeds in only the VPIN records added since the primary Cursor, then moves both
            // cursors to the record count, so repeated calls are incremental.
            if (BocpdState == null || VpinState == null) return;

            int processed = BocpdState.Cursor;
            int totalBuckets = VpinState.Records.Count;

            // The fast model is driven from the primary cursor, so it always consumes the same
            // records in the same call as the primary.
            for (int i = processed; i < totalBuckets; i++)
            {
                double observation = VpinState.Records[i].VpinValue;
                BocpdUpdate(BocpdState, observation);
                if (BocpdStateFast != null)
                    BocpdUpdate(BocpdStateFast, observation);
            }

            BocpdState.Cursor = totalBuckets;
            if (BocpdStateFast != null)
                BocpdStateFast.Cursor = totalBuckets;
        }

        /// <summary>
        /// Runs one step of the run-length recursion. Evidence and Prior hold a Welford running
        /// mean and sum of squared deviations over all observations. RunProbabilities is replaced
        /// with the new normalized distribution, and Posterior with its run-length-zero mass.
        /// </summary>
        private void BocpdUpdate(BocpdModel state, double observation)
        {
            state.Position++;

            // Online Welford update for running mean and variance
            double prevMean = state.Evidence;
            state.Evidence += (observation - state.Evidence) / state.Position;
            if (state.Position > 1)
                state.Prior += (observation - prevMean) * (observation - state.Evidence);

            // The variance is fixed at 1 until three observations exist; with Prior 0.5 after 6
            // points it is 0.1. The 1e-10 floor keeps the Gaussian finite.
            double variance = state.Position > 2
                ? state.Prior / (state.Position - 1)
                : 1.0;
            if (variance < 1e-10) variance = 1e-10;

            double h = state.HazardRate;
            // Run lengths are examined up to Position or MaxRunLength-1, and the loop guard keeps
            // r+1 inside the 500-slot array.
            int maxRun = Math.Min(state.MaxRunLength - 1, state.Position);

            // Adams & MacKay 2007 Algorithm 1:
            // Step 1: Compute predictive probabilities and update run lengths.
            // Growth: posterior[r+1] = pred[r] * posterior[r] * (1-h) / evidence
            // Changepoint: posterior[0] = sum(pred[r] * posterior[r] * h) / evidence

            double[] newPosterior = new double[state.MaxRunLength];
            double changepointMass = 0;

            for (int r = 0; r <= maxRun && r < state.MaxRunLength - 1; r++)
            {
                // Runs with probability below BocpdPruneThreshold contribute nothing; this also
                // skips the still-empty slots of a new model.
                if (state.RunProbabilities[r] < BocpdPruneThreshold) continue;

                // The predictive density uses the single running mean and variance, so every run
                // length gets the same pred. For example, diff 1 with variance 1 gives
                // exp(-0.5)/sqrt(2π), about 0.242.
                double diff = observation - state.Evidence;
                double logPred = -0.5 * diff * diff / variance
                    - 0.5 * Math.Log(2.0 * Math.PI * variance);
                double pred = Math.Exp(logPred);
                // Floored at 1e-300 so that an outlying observation cannot zero every weight.
                if (pred < 1e-300) pred = 1e-300;

                double weighted = state.RunProbabilities[r] * pred;
                changepointMass += weighted * h;
                // A fraction h of each surviving run's weight moves to run length 0, and the rest
                // shifts up one slot.
                newPosterior[r + 1] += weighted * (1.0 - h);
            }

            // Step 2: Set changepoint posterior
            newPosterior[0] = changepointMass;

            // Step 3: Normalize
            double evidence = 0;
            for (int i = 0; i < state.MaxRunLength; i++) evidence += newPosterior[i];

            // If the total mass underflows, the unnormalized values are copied back unchanged.
            if (evidence > 1e-300)
            {
                double scale = 1.0 / evidence;
                for (int i = 0; i < state.MaxRunLength; i++) newPosterior[i] *= scale;
            }

            // Copy back full normalized posterior
            Array.Copy(newPosterior, state.RunProbabilities, state.MaxRunLength);
            // Posterior is the run-length-zero probability that GetBocpdResult reports as CpProb.
            state.Posterior = newPosterior[0];
        }

        /// <summary>
        /// Return the latest BOCPD posterior summary.
        /// When the fast instance is initialized, also publishes the
        /// fast-scale cp probability and the dual-scale HighRisk consensus flag.
        /// </summary>
        internal ProfileRowInfo GetBocpdResult()
        {
            // Below 10 observations only the Description is filled, from a resource text, and
            // every numeric field keeps its default.
            ProfileRowInfo result = default;
            if (BocpdState == null || BocpdState.Position < 10)
            {
                result.Description = global::Resources.TextResources.Ov();
                return result;
            }

            result.CpProb = BocpdState.Posterior;
            result.CpProbPrimary = BocpdState.Posterior;

            // Populate fast instance when initialized
            if (BocpdStateFast != null && BocpdStateFast.Position >= 10)
            {
                result.CpProbFast = BocpdStateFast.Posterior;
                result.FastScaleReady = true;
                // HighRisk needs both scales at 0.3 or above. HighRisk and FastScaleReady stay
                // false until the fast model has 10 observations.
                result.HighRisk = result.CpProbPrimary >= 0.3
                               && result.CpProbFast >= 0.3;
            }

            // Find most probable run length
            double maxProb = 0;
            // The most probable run length is the first index with the largest probability,
            // because later ties do not replace it.
            for (int i = 0; i < BocpdState.MaxRunLength; i++)
            {
                if (BocpdState.RunProbabilities[i] > maxProb)
                {
                    maxProb = BocpdState.RunProbabilities[i];
                    result.RunLengthMapIndex = i;
                }
            }

            // A 0 or 1 flag using the same 0.3 cut as HighRisk.
            result.ChangePointProb = result.CpProb >= 0.3
                ? 1.0 : 0.0;

            // Mean VPIN over the current segment
            if (VpinState != null)
            {
                // RunLengthEstimate scales the run index by VpinState.Capacity. The segment mean
                // averages the last RunLengthMapIndex VPIN records, so index 4 over 0.2, 0.3, 0.4
                // and 0.5 gives 0.35; index 0 gives 0.
                result.RunLengthEstimate = result.RunLengthMapIndex * VpinState.Capacity;
                int totalBuckets = VpinState.Records.Count;
                int segStart = Math.Max(0, totalBuckets - result.RunLengthMapIndex);
                double sum = 0;
                for (int i = segStart; i < totalBuckets; i++)
                    sum += VpinState.Records[i].VpinValue;
                result.SegmentMeanVpin = result.RunLengthMapIndex > 0
                    ? sum / result.RunLengthMapIndex : 0;
            }

            // The dual-scale template also carries the fast probability and the HighRisk word.
            if (result.FastScaleReady)
            {
                result.Description = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    global::Resources.TextResources.OW(),
                    result.CpProbPrimary,
                    result.CpProbFast,
                    result.HighRisk ? global::Resources.TextResources.KI() : global::Resources.TextResources.Kh(),
                    result.RunLengthMapIndex,
                    result.ChangePointProb,
                    result.RunLengthEstimate,
                    result.SegmentMeanVpin);
            }
            else
            {
                result.Description = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    global::Resources.TextResources.Ow(),
                    result.CpProb,
                    result.RunLengthMapIndex,
                    result.ChangePointProb,
                    result.RunLengthEstimate,
                    result.SegmentMeanVpin);
            }

            return result;
        }

        /// <summary>
        /// Returns nothing when CpProb is below 0.01. At 0.3 or more it adds 0.10 when the
        /// absorption grade's enum value is at least 4, and otherwise the constant
        /// BocpdDefaultHazardRateFast. BocpdDualScaleBoost is added on top when the fast scale is
        /// ready and flags high risk, so values between 0.01 and 0.3 can still earn it.
        /// </summary>
        internal static double ComputeBocpdAdjustment(ProfileRowInfo bocpd, AbsorptionEvent absorption)
        {
            if (bocpd.CpProb < 0.01) return 0.0;

            double boost = 0.0;

            if (bocpd.CpProb >= 0.3 && absorption != null && (int)absorption.Settings6 >= 4)
            {
                boost += 0.10;
            }
            else if (bocpd.CpProb >= 0.3)
            {
                boost += BocpdDefaultHazardRateFast;
            }

            // Dual-scale consensus boost (additive, stacked atop the above).
            if (bocpd.FastScaleReady && bocpd.HighRisk)
            {
                boost += BocpdDualScaleBoost;
            }

            return boost;
        }

        /// <summary>
        /// Creates the 100-sample ring only once.
        /// </summary>
        internal void EnsureBounceRuntime()
        {
            if (BounceState == null)
                BounceState = new BounceState2(100);
        }

        internal void ResetBounceRuntime()
        {
            BounceState = new BounceState2(100);
        }

        /// <summary>
        /// Appends a price change and overwrites the oldest sample once 100 are held. From 20
        /// samples on, it recomputes the estimate over every held sample.
        /// </summary>
        internal void BounceIngestPriceChange(double priceChange)
        {
            if (BounceState == null) return;

            BounceState2 state = BounceState;
            state.Samples[state.Head] = priceChange;
            state.Head = (state.Head + 1) % state.Capacity;
            if (state.Count < state.Capacity) state.Count++;
            if (state.Count < 20) return;

            int n = state.Count;
            double sumProduct = 0;
            double sumCurrent = 0;
            double sumPrevious = 0;
            for (int i = 1; i < n; i++)
            {
                // Indices walk the ring from oldest to newest: with Head 5, Count 100 and Capacity
                // 100, i=1 gives cur 6 and prev 5.
                int cur = (state.Head - n + i + state.Capacity) % state.Capacity;
                int prev = (state.Head - n + i - 1 + state.Capacity) % state.Capacity;
                double x = state.Samples[cur];
                double y = state.Samples[prev];
                sumProduct += x * y;
                sumCurrent += x;
                sumPrevious += y;
            }

            // Lag-1 autocovariance; negative values imply bid-ask bounce
            int pairs = n - 1;
            // Covariance of each sample with its predecessor over n-1 pairs. A negative value c
            // sets Sum to 2*sqrt(-c), so c = -0.0004 gives 0.04.
            double autocov = sumProduct / pairs - sumCurrent / pairs * (sumPrevious / pairs);
            if (autocov < 0) state.Sum = 2.0 * Math.Sqrt(-autocov);
            else state.Sum = 0.0;

            double sumSquares = 0;
            for (int i = 0; i < n; i++)
            {
                int idx = (state.Head - n + i + state.Capacity) % state.Capacity;
                sumSquares += state.Samples[idx] * state.Samples[idx];
            }
            double meanSquare = sumSquares / n;
            // Sum squared over four times the mean square equals -c over the mean square. With
            // mean square 0.0016 and c = -0.0004 it is 0.25.
            if (meanSquare > 0) state.SumSquares = state.Sum * state.Sum / (4.0 * meanSquare);
            else state.SumSquares = 0.0;
        }

        internal double BounceGetCorrectedAutocorr(double rawAutocorr, int lag)
        {
            // Only lag 1 is adjusted, by adding the stored SumSquares; with no bounce state the
            // raw value is returned as is.
            if (lag == 1 && BounceState != null) return rawAutocorr + BounceState.SumSquares;
            return rawAutocorr;
        }

        internal void EnsureLambdaRuntime()
        {
            if (LambdaState == null)
                LambdaState = new DualRingBuffer(100);
        }

        internal void ResetLambdaRuntime()
        {
            LambdaState = new DualRingBuffer(100);
        }

        /// <summary>
        /// Skips trades with side 0. It stores the side times the square root of volume, floored at
        /// 0.01, together with the price change, and from 20 pairs on refits the slope through the
        /// origin.
        /// </summary>
        internal void LambdaIngestTrade(double priceChange, double volume, int aggressorSide)
        {
            if (LambdaState == null) return;
            if (aggressorSide == 0) return;

            DualRingBuffer state = LambdaState;
            double signedFlow = aggressorSide * Math.Sqrt(Math.Max(volume, 0.01));
            state.First[state.Head] = signedFlow;
            state.Second[state.Head] = priceChange;
            state.Head = (state.Head + 1) % state.Capacity;
            if (state.Count < state.Capacity) state.Count++;
            if (state.Count < 20) return;

            // Regression of price change on signed square-root flow through the origin
            int n = state.Count;
            double sumXY = 0;
            double sumXX = 0;
            for (int i = 0; i < n; i++)
            {
                int idx = (state.Head - n + i + state.Capacity) % state.Capacity;
                double x = state.First[idx];
                double y = state.Second[idx];
                sumXY += x * y;
                sumXX += x * x;
            }

            // The slope is sumXY over sumXX. SecondSum is seeded whenever it is 0, then moves 1%
            // toward each new absolute slope, so a baseline of 0.02 and a slope of 0.05 give
            // 0.0203.
            state.FirstSum = sumXX > 0 ? sumXY / sumXX : 0.0;
            if (state.SecondSum == 0.0) state.SecondSum = Math.Abs(state.FirstSum);
            else state.SecondSum = 0.99 * state.SecondSum + 0.01 * Math.Abs(state.FirstSum);
        }

        internal double LambdaGetCurrent()
        {
            // Magnitude of the latest slope, or 0 while there is no state.
            return Math.Abs(LambdaState?.FirstSum ?? 0.0);
        }

        internal bool LambdaIsHigh(double mult)
        {
            if (LambdaState == null) return false;
            double baseline = LambdaState.SecondSum;
            if (baseline <= 0) return false;
            // True when the slope magnitude exceeds mult times the smoothed baseline; it is false
            // with no state or a baseline of 0 or less.
            return Math.Abs(LambdaState.FirstSum) > baseline * mult;
        }

        /// <summary>
        /// Sums the three per-bin counts for bins whose key lies in the price band, in either
        /// argument order. It turns them into shares and a score from MarketClassifier, then picks
        /// the session with the highest count.
        /// </summary>
        internal ParticipantQuality GetParticipantQualityForPriceRange(double priceLow, double priceHigh, int minSamplesHint)
        {
            ParticipantQuality result = default(ParticipantQuality);
            // With no bins, the default result returns before the session scan, so SessionDominant
            // keeps its default too.
            if (ParticipantBinCounts == null || ParticipantBinCounts.Count == 0)
                return result;

            int totalAlgo = 0, totalRetail = 0, totalInst = 0;
            double lo = Math.Min(priceLow, priceHigh);
            double hi = Math.Max(priceLow, priceHigh);

            foreach (KeyValuePair<double, int[]> kvp in ParticipantBinCounts)
            {
                double bin = kvp.Key;
                // Both ends of the band are inclusive.
                if (bin < lo || bin > hi) continue;
                int[] counts = kvp.Value;
                totalAlgo += counts[0];
                totalRetail += counts[1];
                totalInst += counts[2];
            }

            int totalInBand = totalAlgo + totalRetail + totalInst;
            result.TotalBandSamples = totalInBand;
            if (totalInBand > 0)
            {
                result.AlgoPct = (double)totalAlgo / totalInBand;
                result.RetailPct = (double)totalRetail / totalInBand;
                result.InstitutionalPct = (double)totalInst / totalInBand;
                result.LiquidityRatio = MarketClassifier.ComputeScore(totalAlgo, totalRetail, totalInst);
            }

            // Starting from -1 makes index 0 win when every count is 0, and ties go to the lower
            // index.
            int dominantCount = -1;
            int dominantIdx = 0;
            for (int i = 0; i < ParticipantSessionCounts.Length; i++)
            {
                if (ParticipantSessionCounts[i] > dominantCount)
                {
                    dominantCount = ParticipantSessionCounts[i];
                    dominantIdx = i;
                }
            }
            result.SessionDominant = (ParticipantSession)dominantIdx;

            return result;
        }

        private void MicroLogEnsureOpen()
        {
            // Opened on the first line, appending and flushed per line; a failed open is tried
            // again on the next line.
            if (_microLogWriter == null)
                try { _microLogWriter = new System.IO.StreamWriter(MicroLogPath, true) { AutoFlush = true }; } catch { }
        }
    }
}
