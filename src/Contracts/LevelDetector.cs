/*
 * Finds past bounces off profile levels in a bar series whose times must be ascending, because a
 * binary search locates each profile bar's first sample. Each profile bar's three levels are
 * checked from that bar's time to the next profile bar's time, or to one day after now for the
 * last one. A bar overlapping the level band starts a candidate only if, within the previous 35
 * minutes, price sat wholly on one side of the band. The candidate then absorbs touching bars for
 * up to 60 minutes and ends at any gap longer than 15 minutes. It is marked when its volume per
 * touching bar is at least 1.5 times the median bar volume of the prior six hours and price never
 * pushed past the band. highs, lows and volumes are read at the same indexes as times.
 */
namespace Contracts;

using System;
using System.Collections.Generic;

/// <summary>Finds past bounces off the profile levels of each session bar.</summary>
public static class LevelDetector
{
    public const double DefaultSpread = 3.0;
    public const double BackWindowMinutes = 35.0;
    public const double ForwardWindowMinutes = 60.0;
    public const double MergeWindowMinutes = 15.0;
    public const double LookbackHours = 6.0;
    public const double MinBounceScore = 1.5;
    public const double StrongBounceScore = 2.0;
    public const double MaxSpanSeconds = 600.0;
    public const int MinSamples = 100;
    public const int MinHistoryCount = 12;
    public const int ForwardSkip = 4;

    public static List<ProfileMark> DetectLevels(IReadOnlyList<DateTime> times, IReadOnlyList<double> highs, IReadOnlyList<double> lows, IReadOnlyList<double> volumes, double barSeconds, double tickSize, List<ProfileBar> bars, DateTime now, out string status, double spreadTicks = DefaultSpread)
    {
        status = Resources.TextResources.DetectionStarted();
        // Bar length must be more than zero and at most 600 seconds.
        if (barSeconds <= 0 || barSeconds > MaxSpanSeconds)
        {
            status = Resources.TextResources.InvalidBarSeconds();
            return new List<ProfileMark>();
        }

        int count = times == null ? 0 : times.Count;
        // Too few samples or a non-positive tick size return null, with the status still at its
        // starting text; the other early exits return an empty list.
        if (count < MinSamples || tickSize <= 0) return null;

        var marks = new List<ProfileMark>();
        if (bars == null || bars.Count == 0)
        {
            status = Resources.TextResources.NoProfileBars();
            return marks;
        }

        // Sorting a copy leaves the caller's list in its original order.
        var sorted = new List<ProfileBar>(bars);
        sorted.Sort((x, y) => x.Time.CompareTo(y.Time));
        // With spread 3 and tick 0.25 the band is ±0.75; the tiny extra term absorbs
        // floating-point error when a price sits exactly on the band's edge.
        double tolerance = (spreadTicks > 0 ? spreadTicks : DefaultSpread) * tickSize + tickSize * 1e-6;

        for (int b = 0; b < sorted.Count; b++)
        {
            DateTime start = sorted[b].Time;
            DateTime end = b + 1 < sorted.Count ? sorted[b + 1].Time : now.AddDays(1);

            // Lower-bound binary search for the first sample at or after the profile bar's start.
            int first = 0;
            int limit = count;
            while (first < limit)
            {
                int mid = (first + limit) >> 1;
                if (times[mid] < start) first = mid + 1; else limit = mid;
            }

            var levels = new (string Label, long Tick)[]
            {
                (Resources.TextResources.PointOfControlLabel(), sorted[b].PointOfControl),
                (Resources.TextResources.ValueAreaHighLabel(), sorted[b].ValueAreaHigh),
                (Resources.TextResources.ValueAreaLowLabel(), sorted[b].ValueAreaLow),
            };

            foreach (var (label, tick) in levels)
            {
                // long.MinValue marks a level the profile bar does not have.
                if (tick == long.MinValue) continue;
                double level = tick * tickSize;
                int i = first;
                while (i < count && times[i] < end)
                {
                    // The bar must overlap the band from level minus tolerance to level plus
                    // tolerance; NaN prices fail both tests and are skipped.
                    if (!(lows[i] <= level + tolerance) || !(highs[i] >= level - tolerance))
                    {
                        i++;
                        continue;
                    }

                    // Walks back for the nearest bar wholly outside the band: wholly above gives
                    // +1, an approach from above, and wholly below gives -1. If none lies within
                    // 35 minutes, the touch is skipped.
                    int approach = 0;
                    for (int back = i - 1; back >= 0 && (times[i] - times[back]).TotalMinutes <= BackWindowMinutes; back--)
                    {
                        if (lows[back] > level + tolerance) { approach = 1; break; }
                        if (highs[back] < level - tolerance) { approach = -1; break; }
                    }
                    if (approach == 0)
                    {
                        i++;
                        continue;
                    }

                    double volumeSum = volumes[i];
                    // Depth past the level on the far side: coming from above, level 100 and low
                    // 99.5 give 0.5.
                    double penetration = approach == 1 ? level - lows[i] : highs[i] - level;
                    int last = i;
                    int touches = 1;
                    int k = i + 1;
                    // Touching bars extend the run, and a non-touching bar ends it once more than
                    // 15 minutes have passed since the last touch.
                    while (k < count && times[k] < end && (times[k] - times[i]).TotalMinutes <= ForwardWindowMinutes)
                    {
                        if (lows[k] <= level + tolerance && highs[k] >= level - tolerance)
                        {
                            last = k;
                            touches++;
                            volumeSum += volumes[k];
                            double depth = approach == 1 ? level - lows[k] : highs[k] - level;
                            if (depth > penetration) penetration = depth;
                        }
                        else if ((times[k] - times[last]).TotalMinutes > MergeWindowMinutes)
                        {
                            break;
                        }
                        k++;
                    }

                    // A run that reaches the final sample, or whose data ends within 15 minutes of
                    // its last touch, could still grow, so it is not scored.
                    bool unfinished = last >= count - 1 || k >= count && (times[count - 1] - times[last]).TotalMinutes <= MergeWindowMinutes;
                    if (!unfinished)
                    {
                        var history = new List<double>(96);
                        // Volumes of the bars up to six hours before the first touch; at least 12
                        // are needed.
                        for (int h = i - 1; h >= 0 && (times[i] - times[h]).TotalHours <= LookbackHours; h--) history.Add(volumes[h]);
                        if (history.Count >= MinHistoryCount)
                        {
                            history.Sort();
                            // For an even count this takes the upper of the two middle values.
                            double median = history[history.Count / 2];
                            if (median > 0)
                            {
                                // Average volume per touching bar over the median: a sum of 900
                                // over 3 touches with median 100 scores 3.0, which is strong.
                                double score = volumeSum / (median * touches);
                                if (score >= MinBounceScore && penetration <= tolerance)
                                {
                                    marks.Add(new ProfileMark
                                    {
                                        Start = times[i],
                                        End = times[last].AddSeconds(barSeconds),
                                        Price = level,
                                        Direction = approach,
                                        IsStrong = score >= StrongBounceScore,
                                        Score = score,
                                        Label = label,
                                    });
                                }
                            }
                        }
                    }
                    // The scan resumes four bars past the run's last touch so the same bounce is
                    // not found again; since last is at least i, the scan always moves forward.
                    i = last + ForwardSkip;
                }
            }
        }

        status = marks.Count.ToString() + Resources.TextResources.LevelsFoundSuffix();
        return marks;
    }
}
