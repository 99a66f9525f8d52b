/*
 * Turns loosely typed time-of-day metadata into minutes of the day, builds per-session volume,
 * delta and TPO profiles, and scores composite LVN pockets, their events and a three-role
 * direction hierarchy, with text summaries for display. Bars enter a SessionSnapshot through
 * AddBarToSessionProfile and AddTpoBracketToProfile. FinalizeSessionProfile then derives the value
 * area and the summary from what has accumulated. For LVN pockets,
 * PopulateCompositeHierarchyContext reads the Event, EventConfidence and ladder fields already set
 * on the CompositeLvn, writes the context, fast and execution roles, and builds the hierarchy
 * text. The summary builders only read fields that earlier steps have filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private const double AbQuoteEqualityEpsilon = 1e-07;
        private const double BocpdDefaultHazardRateFast = 0.04, BocpdDefaultHazardRate = 0.03;
        /// <summary>
        /// Apart from its name, this 0.0001 is the tolerance this file uses both for near-whole
        /// numeric times and for treating two pocket distances as equal.
        /// </summary>
        private const double BocpdPruneThreshold = 0.0001;
        private const double BocpdDualScaleBoost = 0.06;
        /// <summary>
        /// Its value of 60 also serves as the minutes-per-hour factor in every time-of-day
        /// conversion and in formatting.
        /// </summary>
        private const int MicroLogHeartbeatIntervalSec = 60;
        private const double ModeTransitionDelta = 10;
        private const double PhaseTransitionBigTradeBiasThreshold = 0.75;
        private const double IcebergIntervalCvThreshold = 0.4;
        private const double DomFlowTFloor = 0.08;
        internal const double AbsorptionCMaintainRatio = 0.85, PullbackB_VolumeRatio = 1.1, GenotypeSwingSizeCvLow = 0.25, FuelBurstCollapseRatio = 2.5,
            CascadePenaltyCritical = -0.15, AbsorptionMinAttackVolume = 50, VS_SHOW_PCT = 0.96;
        // Session minutes of day (RTH 09:00-14:30, equity close 16:00, 6.5 h default span) and the metaorder span.
        internal const int RthStartMinutes = 540, RthEndMinutes = 870, MicroMaxRetentionSeconds = 960, DefaultSessionSpanMinutes = 390,
            MetaorderDefaultMaxDurSec = 300;
        /// <summary>
        /// Tries the representations in a fixed order: TimeSpan, DateTime, reflected Hour/Minute,
        /// the value itself as a number, reflected TotalMinutes, reflected TotalHours, and finally
        /// the ToString text. The first one that yields a minute in [0,1440) wins, and minutes is 0
        /// when every attempt fails.
        /// </summary>
        private static bool TryGetTimeOfDayFromMetadataObject(object value, out int minutes)
        {
            minutes = 0;
            if (value == null)
            {
                return false;
            }

            if (value is TimeSpan timeSpan)
            {
                // A negative span is taken by its magnitude, so -09:30 gives 570. A span of one
                // day or more fails the range check rather than wrapping.
                int totalMinutes = (int)Math.Round(Math.Abs(timeSpan.TotalMinutes));
                if (IsValidCompositeMinuteOfDay(totalMinutes))
                {
                    minutes = totalMinutes;
                    return true;
                }

                return false;
            }

            if (value is DateTime dateTimeValue)
            {
                // A DateTime is always accepted because Hour*60+Minute stays within 0..1439.
                // Seconds are dropped, so 09:30:59 gives 570.
                minutes = (dateTimeValue.Hour * MicroLogHeartbeatIntervalSec) + dateTimeValue.Minute;
                return true;
            }

            // Other objects that expose integer-like Hour and Minute properties are read by
            // reflection, and both properties must be present.
            object hourProperty = GetReflectedPropertyValue(value, "Hour");
            object minuteProperty = GetReflectedPropertyValue(value, "Minute");
            if (hourProperty != null && minuteProperty != null)
            {
                // Convert.ToInt32 can throw on a non-numeric property value. The empty catch, like
                // an out-of-range combination, falls through to the numeric and text fallbacks
                // instead of failing the call.
                try
                {
                    int hourValue = Convert.ToInt32(hourProperty);
                    int minuteValue = Convert.ToInt32(minuteProperty);
                    int combinedMinutes = (hourValue * MicroLogHeartbeatIntervalSec) + minuteValue;
                    if (IsValidCompositeMinuteOfDay(combinedMinutes))
                    {
                        minutes = combinedMinutes;
                        return true;
                    }
                }
                catch { }
            }

            // Each helper resets minutes to 0 before it tries, so a failed attempt leaves nothing
            // behind for the next one.
            if (TryConvertTimeOfDayNumeric(value, out minutes))
                return true;

            // Property values go through the numeric rules below, which try the compact HHMM
            // reading first. A TotalMinutes of 930 therefore gives 570, while 570 itself
            // (remainder 70) falls through to the plain-minute reading and stays 570.
            object totalMinutesProperty = GetReflectedPropertyValue(value, "TotalMinutes");
            if (TryConvertTimeOfDayNumeric(totalMinutesProperty, out minutes))
                return true;

            // A fractional TotalHours such as 9.5 reaches the hours branch and gives 570. A whole
            // value such as 9 is first read as compact 0009 and gives 9.
            object totalHoursProperty = GetReflectedPropertyValue(value, "TotalHours");
            if (TryConvertTimeOfDayNumeric(totalHoursProperty, out minutes))
                return true;

            // Last resort: parse the text form of the object.
            return TryParseTimeOfDayText(value.ToString(), out minutes);
        }

        private static bool TryConvertTimeOfDayNumeric(object value, out int minutes)
        {
            minutes = 0;
            if (value == null)
            {
                return false;
            }

            double numericValue;
            try
            {
                numericValue = Convert.ToDouble(value);
            }
            catch
            {
                return false;
            }

            // Whole numbers from 0 to 23 are accepted by the compact reading as 0..23 minutes, so
            // they never reach the fractional-hours branch below.
            int wholeValue = (int)Math.Round(numericValue);
            if (Math.Abs(numericValue - wholeValue) <= BocpdPruneThreshold)
            {
                if (TryParseCompactTimeOfDay(wholeValue, out minutes))
                    return true;

                if (IsValidCompositeMinuteOfDay(wholeValue))
                {
                    minutes = wholeValue;
                    return true;
                }
            }

            // Reached by non-whole values, and by whole values that fit neither reading. For
            // example, 9.25 gives 555, while 2500 (hour 25, and not below 1440) returns false.
            if ((numericValue >= 0d) && (numericValue < 24d))
            {
                minutes = (int)Math.Round(numericValue * 60d);
                return IsValidCompositeMinuteOfDay(minutes);
            }

            return false;
        }

        /// <summary>
        /// TimeSpan.TryParse runs first, so "9:30" gives 570. DateTime.TryParse follows, using the
        /// current culture. Last, a run of three or four digits is read as compact HHMM.
        /// </summary>
        private static bool TryParseTimeOfDayText(string text, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // A bare number parses as days ("9" gives 12960 minutes). It fails the range check and
            // continues to the later attempts.
            if (TimeSpan.TryParse(trimmed, out TimeSpan timeSpan))
            {
                int totalMinutes = (int)Math.Round(timeSpan.TotalMinutes);
                if (IsValidCompositeMinuteOfDay(totalMinutes))
                {
                    minutes = totalMinutes;
                    return true;
                }
            }

            if (DateTime.TryParse(trimmed, out DateTime dateTimeValue))
            {
                minutes = (dateTimeValue.Hour * MicroLogHeartbeatIntervalSec) + dateTimeValue.Minute;
                return true;
            }

            // Every non-digit is stripped, so "09h30" becomes "0930" and then 570. Digit runs
            // shorter than 3 or longer than 4 characters are rejected.
            string digitsOnly = new string(trimmed.Where(char.IsDigit).ToArray());
            if ((digitsOnly.Length >= 3) && (digitsOnly.Length <= 4) && int.TryParse(digitsOnly, out int compactValue))
                return TryParseCompactTimeOfDay(compactValue, out minutes);

            return false;
        }

        /// <summary>
        /// Reads a number as HHMM: 1430 gives 14 h 30 min, which is 870. 1275 is rejected because
        /// its remainder 75 is 60 or more, and values from 0 to 59 are taken as minutes past
        /// midnight.
        /// </summary>
        private static bool TryParseCompactTimeOfDay(int value, out int minutes)
        {
            minutes = 0;
            if (value < 0)
            {
                return false;
            }

            int hours = value / 100;
            int remainder = value % 100;
            if ((hours >= 0) && (hours < 24) && (remainder >= 0) && (remainder < MicroLogHeartbeatIntervalSec))
            {
                minutes = (hours * MicroLogHeartbeatIntervalSec) + remainder;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A minute of the day is valid from 0 through 1439. 1440 itself is excluded.
        /// </summary>
        private static bool IsValidCompositeMinuteOfDay(int minutes)
        {
            return (minutes >= 0) && (minutes < 1440);
        }

        /// <summary>
        /// Wraps any integer into a single day before formatting, so -30 gives "23:30" and 1500
        /// gives "01:00".
        /// </summary>
        private static string FormatCompositeMinutes(int minutes)
        {
            int normalizedMinutes = minutes;
            while (normalizedMinutes < 0)
                normalizedMinutes += 1440;
            while (normalizedMinutes >= 1440)
                normalizedMinutes -= 1440;

            int hours = normalizedMinutes / MicroLogHeartbeatIntervalSec;
            int remainder = normalizedMinutes % MicroLogHeartbeatIntervalSec;
            return hours.ToString("00") + ":" + remainder.ToString("00");
        }

        /// <summary>
        /// Floors the minutes elapsed since the session anchor to a multiple of the bracket width,
        /// which is at least 5. Example: anchor 09:00, bar 10:17 and bracket 30 give 77 minutes,
        /// index 2, start 10:00. A bar before the anchor clamps to the anchor itself.
        /// </summary>
        private static DateTime ResolveCompositeTpoBracketStart(DateTime barTime, DateTime sessionDate, global::Model.CompositeSessionMode mode, global::Model.SessionBoundaryInfo boundaryInfo, int bracketMinutes)
        {
            DateTime sessionAnchor = ResolveCompositeSessionAnchor(sessionDate, mode, boundaryInfo);
            double elapsedMinutes = Math.Max(0.0, (barTime - sessionAnchor).TotalMinutes);
            int effectiveBracketMinutes = Math.Max(5, bracketMinutes);
            int bracketIndex = (int)Math.Floor(elapsedMinutes / effectiveBracketMinutes);
            return sessionAnchor.AddMinutes(bracketIndex * effectiveBracketMinutes);
        }

        /// <summary>
        /// SameDay mode anchors at midnight of the session date plus SameDayStartMinutes. Every
        /// other mode anchors on the previous calendar day at PriorDayStartMinutes.
        /// </summary>
        private static DateTime ResolveCompositeSessionAnchor(DateTime sessionDate, global::Model.CompositeSessionMode mode, global::Model.SessionBoundaryInfo boundaryInfo)
        {
            if (mode == global::Model.CompositeSessionMode.SameDay)
            {
                return sessionDate.Date.AddMinutes(boundaryInfo.SameDayStartMinutes);
            }

            return sessionDate.Date.AddDays(-1).AddMinutes(boundaryInfo.PriorDayStartMinutes);
        }

        /// <summary>
        /// Spreads one bar's volume and delta across price bins through
        /// BuildPrimaryPriceBinProfile, then merges them into the profile's histograms. It returns
        /// the bar's contribution, or null when nothing was added: null profile, out-of-range
        /// offset or no bins. In that case no counter changes.
        /// </summary>
        private global::Model.ExecutionBatch AddBarToSessionProfile(global::Model.SessionSnapshot profile, int offset, global::App.Planning.PlanState rt)
        {
            if (profile == null || offset < 0 || offset >= Count)
                return null;

            double barOpen = Safe(Open(offset));
            double barHigh = Safe(High(offset));
            double barLow = Safe(Low(offset));
            double barClose = Safe(Close(offset));
            double barVolume = Safe(Volume(offset));
            // An inverted high/low pair is swapped so the binning always gets low <= high.
            if (barHigh < barLow)
            {
                double swap = barHigh;
                barHigh = barLow;
                barLow = swap;
            }

            global::Model.ExecutionBatch contribution = BuildPrimaryPriceBinProfile(rt, offset, barLow, barHigh, barOpen, barClose, barVolume, out bool usedCloseFallback);
            if (contribution == null || contribution.Bins.Count <= 0)
                return null;

            profile.BarCount++;
            if (usedCloseFallback)
                profile.CloseFallbackCount++;
            // A negative contribution total adds nothing, so TotalVolume never decreases.
            profile.TotalVolume += Math.Max(0.0, contribution.TotalVolume);

            for (int i = 0; i < contribution.Bins.Count; i++)
            {
                // Keys are normalized so that bins from different bars land on the same histogram
                // entry for the same price.
                double normalizedPrice = NormalizePriceKey(contribution.Bins[i].Price);
                AccumulateHistogramValue(profile.VolumeByPrice, normalizedPrice, contribution.Bins[i].Volume);
                AccumulateHistogramValue(profile.DeltaByPrice, normalizedPrice, contribution.Bins[i].Delta);
            }

            return contribution;
        }

        /// <summary>
        /// Each call adds one TPO column and +1 to every distinct price in the set, so a price
        /// counts at most once per bracket. A null or empty set adds no column.
        /// </summary>
        private static void AddTpoBracketToProfile(global::Model.SessionSnapshot profile, HashSet<double> bracketPrices)
        {
            if (profile == null || bracketPrices == null || bracketPrices.Count <= 0)
                return;

            profile.TpoColumnCount++;
            foreach (double price in bracketPrices)
            {
                double normalizedPrice = NormalizePriceKey(price);
                if (profile.TpoCountByPrice.TryGetValue(normalizedPrice, out int bracketCount))
                    profile.TpoCountByPrice[normalizedPrice] = bracketCount + 1;
                else
                    profile.TpoCountByPrice[normalizedPrice] = 1;
            }
        }

        /// <summary>
        /// Run after accumulation. It derives VPOC and the value-area bounds from the volume
        /// histogram, plus the quality tag and summary. Only derived fields are overwritten, so it
        /// can run repeatedly on an in-progress session with isComplete false.
        /// </summary>
        private void FinalizeSessionProfile(global::Model.SessionSnapshot profile, bool isComplete)
        {
            if (profile == null)
                return;

            ComputeValueArea(profile.VolumeByPrice, out profile.Vpoc, out profile.ValueAreaHigh, out profile.ValueAreaLow);
            profile.ValueAreaWidth = Math.Max(0.0, profile.ValueAreaHigh - profile.ValueAreaLow);
            profile.IsComplete = isComplete;
            profile.QualityTag = BuildProfileQualityTag(profile.BarCount, profile.CloseFallbackCount);
            profile.Summary = profile.SessionDate.ToString("ddd yyyy-MM-dd")
                + " " + profile.QualityTag
                + (profile.IsComplete ? " complete" : " progress")
                + " vpoc=" + profile.Vpoc.ToString("F2")
                + " va=" + profile.ValueAreaHigh.ToString("F2") + "-" + profile.ValueAreaLow.ToString("F2")
                + " bars=" + profile.BarCount.ToString()
                + " tpoCols=" + profile.TpoColumnCount.ToString();
        }

        /// <summary>
        /// Keeps sessions whose price range overlaps a window of current price ±
        /// OverlapRangeTicks*tickUnits by at least MinOverlapFraction of the session's own range.
        /// Sessions without a histogram are kept. The input is returned as is when it is null or
        /// empty, when the price is not positive, or when fewer than two sessions survive.
        /// </summary>
        private static List<global::Model.SessionSnapshot> FilterSessionsByPriceOverlap(List<global::Model.SessionSnapshot> sessions, double currentPrice, global::App.Planning.PlanState rt)
        {
            if (sessions == null || sessions.Count <= 0 || currentPrice <= 0.0)
                return sessions;

            // tickUnits is TickUnitPercent/100, floored at 0.01. For example, 25 gives 0.25, and
            // OverlapRangeTicks 40 then gives a window of ±10.
            double tickUnits = Math.Max(0.01, rt.TickUnitPercent * 0.01);
            double hSessionExt = rt.OverlapRangeTicks * tickUnits;
            double volRangeMin = currentPrice - hSessionExt;
            double volRangeMax = currentPrice + hSessionExt;
            double minOverlapFrac = Math.Max(0.0, Math.Min(1.0, rt.MinOverlapFraction));

            List<global::Model.SessionSnapshot> survivors = new List<global::Model.SessionSnapshot>();
            for (int s = 0; s < sessions.Count; s++)
            {
                global::Model.SessionSnapshot session = sessions[s];
                if (session.VolumeByPrice == null || session.VolumeByPrice.Count <= 0)
                {
                    survivors.Add(session);
                    continue;
                }

                // The first and last histogram keys are taken as the session's low and high price.
                List<double> sortedSessionPrices = session.VolumeByPrice.Keys.ToList();
                double sessionMin = sortedSessionPrices[0];
                double sessionMax = sortedSessionPrices[sortedSessionPrices.Count - 1];
                // The 0.0001 floor avoids division by zero. A single-price session has zero
                // overlap width and survives only when the minimum fraction is 0.
                double sessionRange = Math.Max(0.0001, sessionMax - sessionMin);
                double overlapBottom = Math.Max(sessionMin, volRangeMin);
                double overlapTop = Math.Min(sessionMax, volRangeMax);
                double overlapWidth = Math.Max(0.0, overlapTop - overlapBottom);
                // Example: a session spanning 100–110 with price 112 and a ±5 window gives overlap
                // 107–110, a width of 3 and a fraction of 0.3.
                double overlapFrac = overlapWidth / sessionRange;

                if (overlapFrac >= minOverlapFrac)
                    survivors.Add(session);
            }

            if (survivors.Count < 2)
                return sessions;

            return survivors;
        }

        /// <summary>
        /// Returns 0 unless the selected, fast and slow candidates all have pockets. Otherwise it
        /// is a weighted sum clamped to [0,1]: 0.38 overlap, 0.22 distance, 0.20 strength, 0.08
        /// confidence, 0.06 anchored overlap, 0.04 anchored strength and 0.02 hierarchy. The
        /// weights add to 1.0.
        /// </summary>
        private double ResolveCompositePocketConfluenceScore(
            global::Model.LvnSelectionCandidate selectedCandidate,
            global::Model.LvnSelectionCandidate fastCandidate,
            global::Model.LvnSelectionCandidate slowCandidate,
            global::Model.LvnSelectionCandidate anchoredCandidate,
            global::App.Planning.PlanState rt)
        {
            if (!(selectedCandidate.HasPocket && fastCandidate.HasPocket && slowCandidate.HasPocket))
                return 0.0;

            double maxDistanceGuardTicks = Math.Max(1.0, rt.MaxPocketDistanceTicks);
            double overlapRatio = ComputeCompositePocketOverlapRatio(fastCandidate.Pocket, slowCandidate.Pocket);
            // The slow pocket's center is measured in ticks to the fast pocket's edges and scaled
            // by MaxPocketDistanceTicks (at least 1). A center inside the fast pocket gives 1, and
            // a distance of 4 against a maximum of 10 gives 0.6.
            double distanceRatio = 1.0 - Math.Min(1.0, CalculateCompositePocketDistanceTicks(fastCandidate.Pocket, slowCandidate.Pocket.Center, GetTickSize()) / Math.Max(maxDistanceGuardTicks, AbQuoteEqualityEpsilon));
            double averageStrength = Clamp01((fastCandidate.Pocket.Strength + slowCandidate.Pocket.Strength) * 0.5);
            double averageConfidence = Clamp01((fastCandidate.Confidence + slowCandidate.Confidence) * 0.5);
            double anchoredOverlap = anchoredCandidate.HasPocket
                ? Math.Max(ComputeCompositePocketOverlapRatio(fastCandidate.Pocket, anchoredCandidate.Pocket), ComputeCompositePocketOverlapRatio(slowCandidate.Pocket, anchoredCandidate.Pocket))
                : 0.0;
            double anchoredSupport = anchoredCandidate.HasPocket ? Clamp01(anchoredCandidate.Pocket.Strength) : 0.0;
            // A tag containing "confluence_" earns 1.0, exactly "local_reconfirmed" earns 0.88,
            // and any other tag, null included, earns 0.72.
            double hierarchyBonus = !string.IsNullOrWhiteSpace(selectedCandidate.SourceTag) && selectedCandidate.SourceTag.IndexOf("confluence_", StringComparison.Ordinal) >= 0
                ? 1.0
                : string.Equals(selectedCandidate.SourceTag, "local_reconfirmed", StringComparison.Ordinal)
                    ? 0.88
                    : 0.72;

            return Clamp01(
                (0.38 * Clamp01(overlapRatio)) +
                (0.22 * Clamp01(distanceRatio)) +
                (0.20 * averageStrength) +
                (DomFlowTFloor * averageConfidence) +
                (BocpdDualScaleBoost * Clamp01(anchoredOverlap)) +
                (BocpdDefaultHazardRateFast * anchoredSupport) +
                (0.02 * hierarchyBonus));
        }

        /// <summary>
        /// Overlap is measured against the narrower pocket. Pockets 100–104 and 102–110 give 2/4 =
        /// 0.5, and a narrow pocket fully inside a wide one gives 1.0. Zero-width spans are floored
        /// to avoid division by zero.
        /// </summary>
        private static double ComputeCompositePocketOverlapRatio(global::Model.LvnPocket left, global::Model.LvnPocket right)
        {
            double overlap = Math.Max(0.0, Math.Min(left.High, right.High) - Math.Max(left.Low, right.Low));
            double minSpan = Math.Min(Math.Max(AbQuoteEqualityEpsilon, left.High - left.Low), Math.Max(AbQuoteEqualityEpsilon, right.High - right.Low));
            return Clamp01(overlap / minSpan);
        }

        /// <summary>
        /// Maps the score to tiers: 0.75 and above, 0.45 and above, then any positive score. An
        /// invalid LVN or a non-positive score gives an empty string.
        /// </summary>
        private static string BuildCompositePocketConfluenceSummary(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid || lvn.ConfluenceScore <= 0.0)
                return string.Empty;

            if (lvn.ConfluenceScore >= PhaseTransitionBigTradeBiasThreshold)
                return "Fast/Slow/Anchored aligned";

            if (lvn.ConfluenceScore >= 0.45)
                return "Fast/Slow aligned";

            return "Slow overlap active";
        }

        /// <summary>
        /// Context comes from the slow candidate's structural position. Fast follows the event
        /// direction when the selected tag is "confirmed_fast" or "local_reconfirmed" and the event
        /// is directional; otherwise it follows the fast candidate's position. Execution is derived
        /// from the LVN's own ladder fields. Each confidence is scaled by syntheticPenalty, and
        /// result.Event and EventConfidence must already be set.
        /// </summary>
        private static void PopulateCompositeHierarchyContext(ref global::Model.CompositeLvn result, global::Model.LvnSelectionCandidate fastCandidate, global::Model.LvnSelectionCandidate slowCandidate, global::Model.LvnSelectionCandidate anchoredCandidate, global::Model.LvnSelectionCandidate selectedCandidate, double closePrice, double syntheticPenalty)
        {
            result.SelectionSource = selectedCandidate.SourceTag ?? string.Empty;
            result.ContextDirection = ResolveCompositeCandidateDirectionalBias(slowCandidate, closePrice);
            result.ContextConfidence = Clamp01(ResolveCompositeCandidateRoleConfidence(slowCandidate, closePrice, structuralRole: true) * syntheticPenalty);

            int selectedDirection = ResolveCompositeEventDirection(result.Event);
            bool selectedRole = string.Equals(selectedCandidate.SourceTag, "confirmed_fast", StringComparison.Ordinal)
                || string.Equals(selectedCandidate.SourceTag, "local_reconfirmed", StringComparison.Ordinal);
            result.FastDirection = selectedRole && selectedDirection != 0
                ? selectedDirection
                : ResolveCompositeCandidateDirectionalBias(fastCandidate, closePrice);
            double selectedRoleConfidence = ResolveCompositeCandidateRoleConfidence(fastCandidate, closePrice, structuralRole: false);
            // Blends 55% event confidence, counted only in the selected-role case, with 45% fast
            // role confidence. Example: 0.8 and 0.6 with penalty 1 give 0.44+0.27 = 0.71. Without
            // the selected role the value is at most 0.45.
            result.FastConfidence = Clamp01(((selectedRole && selectedDirection != 0 ? result.EventConfidence : 0.0) * 0.55 + selectedRoleConfidence * 0.45) * syntheticPenalty);

            result.ExecutionDirection = ResolveCompositeLadderExecutionDirection(result, closePrice);
            result.ExecutionConfidence = Clamp01(ResolveCompositeLadderExecutionConfidence(result) * syntheticPenalty);

            if (anchoredCandidate.HasPocket)
            {
                int anchoredBias = ResolveCompositeCandidateDirectionalBias(anchoredCandidate, closePrice);
                double anchoredConfidence = Clamp01(ResolveCompositeCandidateRoleConfidence(anchoredCandidate, closePrice, structuralRole: true) * syntheticPenalty);
                // An anchored pocket on the context's side adds 0.12×its confidence, and one on
                // the opposite side subtracts 0.08×. A neutral anchored bias leaves the context
                // confidence unchanged.
                if (anchoredBias != 0 && anchoredBias == result.ContextDirection)
                    result.ContextConfidence = Clamp01(result.ContextConfidence + 0.12 * anchoredConfidence);
                else if (anchoredBias != 0 && anchoredBias == -result.ContextDirection)
                    result.ContextConfidence = Clamp01(result.ContextConfidence - DomFlowTFloor * anchoredConfidence);
            }

            // Built last so the text reflects the final directions and confidences.
            result.HierarchySummary = BuildCompositeHierarchySummary(result);
        }

        /// <summary>
        /// A close above the pocket high gives +1 and below the low gives −1. Inside the pocket,
        /// the side of the center decides. A close exactly at the center, or no pocket, gives 0.
        /// </summary>
        private static int ResolveCompositeCandidateDirectionalBias(global::Model.LvnSelectionCandidate candidate, double closePrice)
        {
            if (!candidate.HasPocket)
                return 0;
            if (closePrice > candidate.Pocket.High)
                return 1;
            if (closePrice < candidate.Pocket.Low)
                return -1;
            if (closePrice > candidate.Pocket.Center)
                return 1;
            if (closePrice < candidate.Pocket.Center)
                return -1;
            return 0;
        }

        /// <summary>
        /// A weighted sum of 0.4 score, 0.32 strength, 0.18 nearness and 0.1 containment, clamped
        /// to [0,1]. A consumed pocket subtracts 0.38 in the structural role or 0.2 otherwise.
        /// Nearness falls to 0 at 10 ticks in the structural role and at 6 ticks otherwise.
        /// </summary>
        private static double ResolveCompositeCandidateRoleConfidence(global::Model.LvnSelectionCandidate candidate, double closePrice, bool structuralRole)
        {
            if (!candidate.HasPocket)
                return 0.0;

            double distancePenalty = 1.0 - Math.Min(1.0, candidate.DistanceTicks / (structuralRole ? 10.0 : 6.0));
            double activityBonus = candidate.IsConsumed ? (structuralRole ? 0.38 : 0.2) : 0.0;
            // A close outside the pocket scores 1. Inside, the score is the distance from the
            // center over the width, so the center gives 0 and pocket 100–104 with close 103 gives
            // 0.25.
            double containmentBonus = closePrice > candidate.Pocket.High || closePrice < candidate.Pocket.Low
                ? 1.0
                : Math.Min(1.0, Math.Abs(closePrice - candidate.Pocket.Center) / Math.Max(AbQuoteEqualityEpsilon, candidate.Pocket.High - candidate.Pocket.Low + AbQuoteEqualityEpsilon));
            return Clamp01((IcebergIntervalCvThreshold * Clamp01(candidate.Score)) + (0.32 * Clamp01(candidate.Pocket.Strength)) + (0.18 * distancePenalty) + (0.1 * containmentBonus) - activityBonus);
        }

        /// <summary>
        /// Support-side events (hold, lower probe, lower reclaim) map to +1 and resistance-side
        /// events to −1. Touch, None and any other kind map to 0.
        /// </summary>
        private static int ResolveCompositeEventDirection(global::Model.EventKind eventType)
        {
            switch (eventType)
            {
                case global::Model.EventKind.SupportHold:
                case global::Model.EventKind.LowerProbe:
                case global::Model.EventKind.LowerReclaim:
                    return 1;
                case global::Model.EventKind.ResistanceHold:
                case global::Model.EventKind.UpperProbe:
                case global::Model.EventKind.UpperReclaim:
                    return -1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Falls through in order: the event direction first, then the close versus the band
        /// anchor. Next comes a neighbor within max(2, BarsSinceEvent+1) that is more than 0.5
        /// nearer than the other side: upper gives −1 and lower gives +1. Last is the close versus
        /// the center, with 0 exactly at the center.
        /// </summary>
        private static int ResolveCompositeLadderExecutionDirection(global::Model.CompositeLvn lvn, double closePrice)
        {
            int eventDirection = ResolveCompositeEventDirection(lvn.Event);
            if (eventDirection != 0)
                return eventDirection;

            if (lvn.HasBandAnchor && lvn.BandAnchorPrice > 0.0)
            {
                if (closePrice > lvn.BandAnchorPrice)
                    return 1;
                if (closePrice < lvn.BandAnchorPrice)
                    return -1;
            }

            if (lvn.HasUpperNeighbor && lvn.UpperNeighborDistance <= Math.Max(2.0, lvn.BarsSinceEvent + 1.0) && (!lvn.HasLowerNeighbor || lvn.UpperNeighborDistance + 0.5 < lvn.LowerNeighborDistance))
                return -1;
            if (lvn.HasLowerNeighbor && lvn.LowerNeighborDistance <= Math.Max(2.0, lvn.BarsSinceEvent + 1.0) && (!lvn.HasUpperNeighbor || lvn.LowerNeighborDistance + 0.5 < lvn.UpperNeighborDistance))
                return 1;

            if (closePrice > lvn.CenterPrice)
                return 1;
            if (closePrice < lvn.CenterPrice)
                return -1;
            return 0;
        }

        /// <summary>
        /// Only hold and touch events qualify. They also need a corridor location, persistence of
        /// at least 0.4, or at least 2 bars within the band.
        /// </summary>
        private static bool IsCompositeCorridorTransitEvent(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return false;

            bool transitEvent = lvn.Event == global::Model.EventKind.SupportHold
                || lvn.Event == global::Model.EventKind.ResistanceHold
                || lvn.Event == global::Model.EventKind.Touch;
            if (!transitEvent)
                return false;

            return (lvn.Location == global::Model.LocationMode.CorridorEdge || lvn.Location == global::Model.LocationMode.CorridorMid)
                || (lvn.HasPersistence && lvn.Persistence >= IcebergIntervalCvThreshold)
                || (lvn.HasBandAnchor && lvn.BarsWithinBand >= 2.0);
        }

        /// <summary>
        /// Qualifies when the LVN is flagged reclaimed or the event is a reclaim or probe. It also
        /// needs a pocket location, or a reclaim with no rejection in either direction.
        /// </summary>
        private static bool IsCompositePocketReclaimEvent(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return false;

            bool reclaimEvent = lvn.IsReclaimed
                || lvn.Event == global::Model.EventKind.UpperReclaim
                || lvn.Event == global::Model.EventKind.LowerReclaim
                || lvn.Event == global::Model.EventKind.UpperProbe
                || lvn.Event == global::Model.EventKind.LowerProbe;
            if (!reclaimEvent)
                return false;

            return (lvn.Location == global::Model.LocationMode.InsidePocket || lvn.Location == global::Model.LocationMode.PocketUpperEdge || lvn.Location == global::Model.LocationMode.PocketLowerEdge)
                || (lvn.IsReclaimed && !lvn.RejectedUp && !lvn.RejectedDown);
        }

        /// <summary>
        /// Weights are 0.34 band bars (saturating at 8), 0.30 persistence, 0.20 location and 0.16
        /// event kind. Example: Touch, CorridorMid, 4 bars and persistence 0.5 give
        /// 0.17+0.15+0.20+0.093 ≈ 0.61.
        /// </summary>
        private static double ResolveCompositeTransitConfidence(global::Model.CompositeLvn lvn)
        {
            if (!IsCompositeCorridorTransitEvent(lvn))
                return 0.0;

            double barsWithinBand = lvn.HasBandAnchor ? Clamp01(lvn.BarsWithinBand / 8.0) : 0.0;
            double persistence = lvn.HasPersistence ? Clamp01(lvn.Persistence) : 0.0;
            double impulseShape = lvn.Location == global::Model.LocationMode.CorridorMid
                ? 1.0
                : lvn.Location == global::Model.LocationMode.CorridorEdge ? 0.88 : 0.56;
            double eventBonus = lvn.Event == global::Model.EventKind.Touch ? 0.58 : 0.86;
            return Clamp01(0.34 * barsWithinBand + 0.30 * persistence + 0.20 * impulseShape + 0.16 * eventBonus);
        }

        private static double ResolveCompositeReclaimConfidence(global::App.Planning.Session context, global::Model.CompositeLvn lvn)
        {
            if (!IsCompositePocketReclaimEvent(lvn))
                return 0.0;

            // The bar range is floored at 1e-7 so the progress ratios below never divide by zero.
            double ladderSpan = Math.Max(context.High - context.Low, AbQuoteEqualityEpsilon);
            double exitBonus = lvn.IsReclaimed
                ? 1.0
                : lvn.Event == global::Model.EventKind.UpperReclaim || lvn.Event == global::Model.EventKind.LowerReclaim ? 0.88 : 0.72;
            double ladderBonus = lvn.Location == global::Model.LocationMode.InsidePocket
                ? 1.0
                : Clamp01(1.0 - Math.Min(1.0, lvn.BarsSinceEvent / 2.0));
            double containmentBonus = (lvn.IsReclaimed && !lvn.RejectedUp && !lvn.RejectedDown) ? 1.0 : 0.58;
            // Upper events measure the upper wick (high minus the body top) over the bar range.
            // Lower events measure the lower wick, and other events use 0.5.
            double progress = lvn.Event == global::Model.EventKind.UpperProbe || lvn.Event == global::Model.EventKind.UpperReclaim
                ? Clamp01((context.High - Math.Max(context.Open, context.Close)) / ladderSpan)
                : (lvn.Event == global::Model.EventKind.LowerProbe || lvn.Event == global::Model.EventKind.LowerReclaim)
                    ? Clamp01((Math.Min(context.Open, context.Close) - context.Low) / ladderSpan)
                    : 0.5;

            return Clamp01(0.36 * exitBonus + 0.24 * ladderBonus + 0.22 * containmentBonus + 0.18 * progress);
        }

        /// <summary>
        /// Returns 0 for an invalid LVN or no event. Weights are 0.32 source, 0.24 recency
        /// (reaching 0 at 3 bars), 0.20 tested or reclaimed, 0.14 rejection and 0.10 event quality.
        /// </summary>
        private static double ResolveCompositeLvnEventFreshness(global::App.Planning.Session context, global::Model.CompositeLvn lvn, string sourceTag)
        {
            if (!lvn.IsValid || lvn.Event == global::Model.EventKind.None)
                return 0.0;

            double sourceBonus = string.Equals(sourceTag, "confirmed_fast", StringComparison.Ordinal)
                ? 1.0
                : string.Equals(sourceTag, "local_reconfirmed", StringComparison.Ordinal)
                    ? 0.92
                    : 0.78;
            double recencyBonus = Clamp01(1.0 - Math.Min(1.0, lvn.BarsSinceEvent / 3.0));
            double anchorBonus = (lvn.TestedFromAbove || lvn.TestedFromBelow || lvn.IsReclaimed) ? 1.0 : 0.55;
            // A rejection cuts this term to 0.6, except on hold events, where a rejection is the
            // event itself.
            double containmentBonus = ((lvn.RejectedUp || lvn.RejectedDown) && lvn.Event != global::Model.EventKind.SupportHold && lvn.Event != global::Model.EventKind.ResistanceHold) ? 0.6 : 1.0;
            // The transit check runs first, so an LVN that qualifies as both transit and reclaim
            // is scored as transit.
            double directionalValue = IsCompositeCorridorTransitEvent(lvn)
                ? ResolveCompositeTransitConfidence(lvn)
                : IsCompositePocketReclaimEvent(lvn)
                    ? ResolveCompositeReclaimConfidence(context, lvn)
                    : 0.5;
            return Clamp01((0.32 * sourceBonus) + (0.24 * recencyBonus) + (0.20 * anchorBonus) + (0.14 * containmentBonus) + (0.10 * directionalValue));
        }

        /// <summary>
        /// A location inside the pocket scores 0.35, any rejection 1.0, and everything else 0.6.
        /// </summary>
        internal static double ResolveCompositeLadderContainmentComponent(global::Model.CompositeLvn lvn)
        {
            if (lvn.Location == global::Model.LocationMode.InsidePocket)
                return 0.35;

            return (lvn.RejectedUp || lvn.RejectedDown)
                ? 1.0
                : 0.6;
        }

        /// <summary>
        /// Touch and None contribute no event bonus, and recency decays to 0 at 4 bars. Transit,
        /// reclaim and other LVNs each get their own weight set; each set adds to 1.0 before
        /// clamping.
        /// </summary>
        private static double ResolveCompositeLadderExecutionConfidence(global::Model.CompositeLvn lvn)
        {
            double eventBonus = lvn.Event == global::Model.EventKind.None || lvn.Event == global::Model.EventKind.Touch
                ? 0.0
                : lvn.EventConfidence;
            double spreadBonus = 1.0 - Math.Min(1.0, lvn.BarsSinceEvent / 4.0);
            double confirmationBonus = lvn.HasBandAnchor ? Clamp01(lvn.BarsWithinBand / 8.0) : 0.0;
            double repairBonus = lvn.HasPersistence ? Clamp01(lvn.Persistence) : 0.0;
            double coherenceBonus = Clamp01(lvn.Coherence);
            double anchorConfluenceBonus = Clamp01(lvn.AnchorConfluence);
            double crossBandFlowBonus = Clamp01(lvn.CrossBandFlow);
            double breakoutBonus = Clamp01(lvn.Breakout);
            double migrationBonus = Clamp01(lvn.Migration);
            double containmentBonus = ResolveCompositeLadderContainmentComponent(lvn);

            // Transit is checked before reclaim, so an LVN matching both gets the transit weights,
            // which use coherence. The reclaim weights instead use anchor confluence and
            // containment.
            if (IsCompositeCorridorTransitEvent(lvn))
            {
                return Clamp01(
                    (0.24 * eventBonus) +
                    (0.18 * spreadBonus) +
                    (0.18 * coherenceBonus) +
                    (0.14 * crossBandFlowBonus) +
                    (0.12 * confirmationBonus) +
                    (0.08 * repairBonus) +
                    (0.04 * breakoutBonus) +
                    (0.02 * migrationBonus));
            }

            if (IsCompositePocketReclaimEvent(lvn))
            {
                return Clamp01(
                    (0.24 * eventBonus) +
                    (0.18 * spreadBonus) +
                    (0.18 * anchorConfluenceBonus) +
                    (0.14 * crossBandFlowBonus) +
                    (0.12 * containmentBonus) +
                    (0.08 * repairBonus) +
                    (0.04 * breakoutBonus) +
                    (0.02 * migrationBonus));
            }

            return Clamp01(
                (0.30 * eventBonus) +
                (0.22 * spreadBonus) +
                (0.16 * crossBandFlowBonus) +
                (0.14 * confirmationBonus) +
                (0.10 * repairBonus) +
                (0.05 * breakoutBonus) +
                (0.03 * migrationBonus));
        }

        /// <summary>
        /// Produces text such as "ctx=L0.62 fast=S0.40 exec=N0.00". Unlike the compact "ha=" form,
        /// it is built even for an invalid LVN.
        /// </summary>
        private static string BuildCompositeHierarchySummary(global::Model.CompositeLvn lvn)
        {
            return "ctx=" + FormatHierarchyRole(lvn.ContextDirection, lvn.ContextConfidence)
                + " fast=" + FormatHierarchyRole(lvn.FastDirection, lvn.FastConfidence)
                + " exec=" + FormatHierarchyRole(lvn.ExecutionDirection, lvn.ExecutionConfidence);
        }

        private static string BuildCompositeHierarchyCompactSummary(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return string.Empty;

            return "ha=" + FormatHierarchyRole(lvn.ContextDirection, lvn.ContextConfidence)
                + " fast=" + FormatHierarchyRole(lvn.FastDirection, lvn.FastConfidence)
                + " exec=" + FormatHierarchyRole(lvn.ExecutionDirection, lvn.ExecutionConfidence);
        }

        /// <summary>
        /// Lists the optional labels present, then always cont and brk. cont is the largest of
        /// Continuation, EventConfidence and FlowContinuation. conf, coh, ax and xb appear only
        /// above their thresholds.
        /// </summary>
        private static string BuildCompositeLvnDiagnosticSummary(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return string.Empty;

            List<string> parts = new List<string>();
            parts.Add(lvn.Kind.ToString());
            if (!string.IsNullOrWhiteSpace(lvn.ModeLabel))
                parts.Add(lvn.ModeLabel);
            if (!string.IsNullOrWhiteSpace(lvn.EventLabel))
                parts.Add(lvn.EventLabel);
            if (lvn.Event != global::Model.EventKind.None)
                parts.Add(lvn.Event.ToString());
            if (!string.IsNullOrWhiteSpace(lvn.LocationSummary))
                parts.Add(TrimCompositeLocationLabel(lvn.LocationSummary));
            if (lvn.IsActive)
                parts.Add("active");
            if (!string.IsNullOrWhiteSpace(lvn.StateLabel))
                parts.Add(lvn.StateLabel);

            double continuationSignal = Math.Max(lvn.Continuation, Math.Max(lvn.EventConfidence, lvn.FlowContinuation));
            parts.Add("cont=" + Clamp01(continuationSignal).ToString("F2"));
            parts.Add("brk=" + Clamp01(lvn.Breakout).ToString("F2"));
            if (lvn.ConfluenceScore > 0.0)
                parts.Add("conf=" + Clamp01(lvn.ConfluenceScore).ToString("F2"));
            if (lvn.Coherence >= 0.2)
                parts.Add("coh=" + lvn.Coherence.ToString("F2"));
            if (lvn.AnchorConfluence >= 0.2)
                parts.Add("ax=" + lvn.AnchorConfluence.ToString("F2"));
            if (lvn.CrossBandFlow > 0.0)
                parts.Add("xb=" + lvn.CrossBandFlow.ToString("F2"));

            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Location, mode, state, confluence and the compact hierarchy text, each only when
        /// non-empty, joined with " | ".
        /// </summary>
        private static string BuildCompositeLvnMapSummary(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return string.Empty;

            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(lvn.LocationSummary))
                parts.Add(TrimCompositeLocationLabel(lvn.LocationSummary));
            if (!string.IsNullOrWhiteSpace(lvn.ModeLabel))
                parts.Add(lvn.ModeLabel);
            if (!string.IsNullOrWhiteSpace(lvn.StateLabel))
                parts.Add(lvn.StateLabel);
            if (!string.IsNullOrWhiteSpace(lvn.ConfluenceSummary))
                parts.Add(lvn.ConfluenceSummary);

            string hierarchySummary = BuildCompositeHierarchyCompactSummary(lvn);
            if (!string.IsNullOrWhiteSpace(hierarchySummary))
                parts.Add(hierarchySummary);

            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Kind is shown only when it differs from its default. Only one of coh and ax appears,
        /// with coh preferred. Bars since the event use "0.#", so 2.5 shows "2.5b" and 3 shows
        /// "3b".
        /// </summary>
        private static string BuildCompositeLvnCompactSummary(global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return string.Empty;

            List<string> parts = new List<string>();
            if (lvn.Kind != default)
                parts.Add(lvn.Kind.ToString());
            if (!string.IsNullOrWhiteSpace(lvn.ModeLabel))
                parts.Add(lvn.ModeLabel);
            if (!string.IsNullOrWhiteSpace(lvn.StateLabel))
                parts.Add(lvn.StateLabel);
            if (!string.IsNullOrWhiteSpace(lvn.EventLabel))
                parts.Add(lvn.EventLabel);
            if (!string.IsNullOrWhiteSpace(lvn.LocationSummary))
                parts.Add(TrimCompositeLocationLabel(lvn.LocationSummary));
            if (lvn.Event != global::Model.EventKind.None)
                parts.Add(lvn.Event.ToString());
            if (lvn.IsActive)
                parts.Add("active");
            if (lvn.Coherence >= 0.2)
                parts.Add("coh=" + lvn.Coherence.ToString("F2"));
            else if (lvn.AnchorConfluence >= 0.2)
                parts.Add("ax=" + lvn.AnchorConfluence.ToString("F2"));
            if (lvn.BarsSinceEvent > 0.0)
                parts.Add(lvn.BarsSinceEvent.ToString("0.#") + "b");
            if (lvn.Entropy >= 0.2)
                parts.Add("ent=" + lvn.Entropy.ToString("F2"));

            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Removes a leading "loc=" (ordinal comparison) so the location reads compactly inside the
        /// joined summaries.
        /// </summary>
        private static string TrimCompositeLocationLabel(string locationSummary)
        {
            if (string.IsNullOrWhiteSpace(locationSummary))
                return string.Empty;

            const string expandedLocationPrefix = "loc=";
            return locationSummary.StartsWith(expandedLocationPrefix, StringComparison.Ordinal)
                ? locationSummary.Substring(expandedLocationPrefix.Length)
                : locationSummary;
        }

        /// <summary>
        /// L for positive, S for negative and N for zero, followed by the confidence to two
        /// decimals.
        /// </summary>
        private static string FormatHierarchyRole(int direction, double confidence)
        {
            string directionLabel = direction > 0
                ? "L"
                : direction < 0
                    ? "S"
                    : "N";
            return directionLabel + confidence.ToString("F2");
        }

        /// <summary>
        /// Weights are 0.38 nearness (reaching 0 at 8 ticks), 0.11 strength, 0.42 inside and
        /// 0.09×kind bonus, plus an unweighted source bonus. The result is not clamped. Example:
        /// inside, 0 ticks, strength 0.5, Deep and "confirmed_fast" give
        /// 0.38+0.055+0.42+0.0108+0.08 ≈ 0.95.
        /// </summary>
        private static double ComputeCompositePocketSelectionScore(global::Model.LvnPocket pocket, double distanceTicks, string sourceTag, bool insidePocket)
        {
            double distanceScore = 1.0 - (Math.Min(Math.Max(0.0, distanceTicks), 8.0) / 8.0);
            double bandBonus;
            switch (pocket.Kind)
            {
                case global::Model.PocketKind.Shallow:
                    bandBonus = DomFlowTFloor;
                    break;
                case global::Model.PocketKind.Deep:
                    bandBonus = 0.12;
                    break;
                case global::Model.PocketKind.Standard:
                    bandBonus = 0.10;
                    break;
                case global::Model.PocketKind.Edge:
                    bandBonus = BocpdDefaultHazardRateFast;
                    break;
                default:
                    bandBonus = 0.0;
                    break;
            }
            // The exact "confirmed_fast" match is tested before the "confluence_" substring test.
            // Any tag matching neither that nor "local_reconfirmed" gets 0.05.
            double sourceBonus = string.Equals(sourceTag, "confirmed_fast", StringComparison.Ordinal)
                ? DomFlowTFloor
                : (!string.IsNullOrWhiteSpace(sourceTag) && sourceTag.IndexOf("confluence_", StringComparison.Ordinal) >= 0)
                    ? 0.10
                    : string.Equals(sourceTag, "local_reconfirmed", StringComparison.Ordinal)
                        ? 0.10
                        : 0.05;

            return (0.38 * distanceScore)
                + (0.11 * Clamp01(pocket.Strength))
                + (0.42 * (insidePocket ? 1.0 : 0.0))
                + (0.09 * bandBonus)
                + sourceBonus;
        }

        /// <summary>
        /// Gives 0 inside the pocket and the edge gap in ticks outside it. With a non-positive tick
        /// size, it returns the raw price distance to the center instead.
        /// </summary>
        private static double CalculateCompositePocketDistanceTicks(global::Model.LvnPocket pocket, double closePrice, double tickSize)
        {
            double priceGap = closePrice < pocket.Low
                ? pocket.Low - closePrice
                : closePrice > pocket.High
                    ? closePrice - pocket.High
                    : 0.0;

            return tickSize > 0.0 ? priceGap / tickSize : Math.Abs(closePrice - pocket.Center);
        }

        /// <summary>
        /// Scans every candidate from BuildCompositePocketCandidates and keeps the nearest one.
        /// Distances within 0.0001 ticks count as a tie and go to the stronger pocket. Returns
        /// false for a null profile or no candidates.
        /// </summary>
        private bool TryResolveNearestCompositePocket(global::Model.PositionState profile, double closePrice, global::App.Planning.PlanState rt, out global::Model.LvnPocket nearestPocket, out double distanceTicks)
        {
            nearestPocket = default(global::Model.LvnPocket);
            distanceTicks = double.MaxValue;

            if (profile == null)
                return false;

            List<global::Model.LvnPocket> pockets = BuildCompositePocketCandidates(profile);
            if (pockets.Count <= 0)
                return false;

            double tickSize = GetTickSize();
            for (int i = 0; i < pockets.Count; i++)
            {
                global::Model.LvnPocket pocket = pockets[i];
                double currentDistanceTicks = CalculateCompositePocketDistanceTicks(pocket, closePrice, tickSize);
                if (currentDistanceTicks < distanceTicks || (Math.Abs(currentDistanceTicks - distanceTicks) <= BocpdPruneThreshold && pocket.Strength > nearestPocket.Strength))
                {
                    nearestPocket = pocket;
                    distanceTicks = currentDistanceTicks;
                }
            }

            return distanceTicks < double.MaxValue;
        }

        /// <summary>
        /// Priority order: a reclaim (open outside the bounds, close inside), then holds from the
        /// tested-and-rejected flags, then probes (extreme beyond a bound, close back in), then
        /// Touch within 1.5 bars of the last event. Otherwise the result is None, and a bar
        /// matching several kinds takes the earliest.
        /// </summary>
        private static global::Model.EventKind ResolveCompositeLvnEvent(global::App.Planning.Session context, global::Model.CompositeLvn lvn)
        {
            if (!lvn.IsValid)
                return global::Model.EventKind.None;

            bool previousInside = context.Close >= lvn.LowerBound && context.Close <= lvn.UpperBound;
            if (context.Open > lvn.UpperBound && previousInside)
                return global::Model.EventKind.UpperReclaim;
            if (context.Open < lvn.LowerBound && previousInside)
                return global::Model.EventKind.LowerReclaim;
            if (lvn.TestedFromAbove && lvn.RejectedUp)
                return global::Model.EventKind.SupportHold;
            if (lvn.TestedFromBelow && lvn.RejectedDown)
                return global::Model.EventKind.ResistanceHold;
            if (context.High > lvn.UpperBound && context.Close <= lvn.UpperBound)
                return global::Model.EventKind.UpperProbe;
            if (context.Low < lvn.LowerBound && context.Close >= lvn.LowerBound)
                return global::Model.EventKind.LowerProbe;
            if (lvn.BarsSinceEvent <= 1.5)
                return global::Model.EventKind.Touch;
            return global::Model.EventKind.None;
        }
    }
}
