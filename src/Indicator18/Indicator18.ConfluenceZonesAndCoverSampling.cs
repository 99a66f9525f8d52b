using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : global::Contracts.IIndicatorHost
    {
        private readonly List<global::Trading.AlertTemplate> _klZones = new List<global::Trading.AlertTemplate>();
        private readonly object _klZoneLock = new object();
        private bool _confluenceBackfilled;
        private long _klObservedIntervalTicks;
        #region ===== Confluence zones (gap clustering + scoring) =====

        [InputParameter("VWAP+SD bands enabled (session-anchored)", 883, -2147483648, 2147483647, 0.01, 2)]
        public bool VwapBandsEnabled = false;
        [InputParameter("VWAP bands price source", 2588, variants: new object[] { "Close", 0, "Typical (HLC/3)", 1, "OHLC/4", 2 })] public int VwapBandsPriceSource = 1;
        [InputParameter("VWAP band 1 SD multiplier", 2588, 0.1, 10, 0.1, 1)] public double VwapBandsSd1Mult = 1;
        [InputParameter("VWAP band 2 SD multiplier", 2589, 0.1, 10, 0.1, 1)] public double VwapBandsSd2Mult = 2;
        [InputParameter("VWAP band 3 SD multiplier", 2589, 0.1, 10, 0.1, 1)] public double VwapBandsSd3Mult = 3;

        [InputParameter("Confluence zones enabled", 890, -2147483648, 2147483647, 0.01, 2)]
        public bool ConfluenceZonesEnabled = false;

        [InputParameter("Confluence cluster distance (ticks)", 891, 1, 200, 1, 0)]
        public int ConfluenceDistanceTicks = 20;

        [InputParameter("Confluence merge threshold (ticks)", 892, 0, 100, 1, 0)]
        public int ConfluenceMergeTicks = 10;

        [InputParameter("Confluence min members per zone", 893, 2, 10, 1, 0)]
        public int ConfluenceMinMembers = 3;

        [InputParameter("Confluence min score (0~1)", 894, 0, 1, 0.05, 2)]
        public double ConfluenceMinScore = 0.3;

        [InputParameter("Confluence max visible zones", 895, 1, 30, 1, 0)]
        public int ConfluenceMaxZones = 8;

        [InputParameter("Confluence ranking mode (0=align 1=diversity 2=timeframe 3=balanced)", 896, 0, 3, 1, 0)]
        public int ConfluenceRankingMode = 0;

        [InputParameter("Confluence suppress overlapping zones", 898, -2147483648, 2147483647, 0.01, 2)]
        public bool ConfluenceOverlapSuppress = true;

        // 1D gap clustering: sort prices, start a new cluster whenever the gap from the
        // previous price exceeds confluenceDistanceTicks * tickSize. The merge threshold
        // then combines adjacent clusters into one zone.
        internal void RebuildConfluenceZones()
        {
            if (!IsModuleActive(ConfluenceZonesEnabled, global::Trading.ComponentRegistry.ComponentRule.Level7)) return;
            var features = CollectKeyLevels();
            var zones = new List<global::Trading.AlertTemplate>();
            if (features.Count >= 2)
            {
                double tickSize = KeyLevelsTickSize();
                // Both thresholds are in price units: 20 ticks at a 0.25 tick size gives 5.0. The
                // distance is at least one tick.
                double distTicks = Math.Max(1, ConfluenceDistanceTicks) * tickSize;
                double mergeTicks = Math.Max(0, ConfluenceMergeTicks) * tickSize;
                int minMembers = Math.Max(2, ConfluenceMinMembers);
                double minScore = ConfluenceClamp01(ConfluenceMinScore);
                int mode = ConfluenceRankingMode;

                // Both phases need ascending price order: phase 1
                // compares each price with the one before it, and phase 2 takes a cluster's last
                // element as its maximum and the next cluster's first as its minimum.
                features.Sort((a, b) => a.Price.CompareTo(b.Price));

                // Phase 1: split the sorted prices at gaps.
                var clusters = new List<List<global::Trading.AlertSettings>>();
                List<global::Trading.AlertSettings> current = null;
                double prevPrice = 0;
                foreach (var f in features)
                {
                    // The gap is measured from the previous member, not the cluster start, so a
                    // cluster can span far more than distTicks. With a distance of 20 ticks,
                    // levels at 0, 15, 30 and 45 ticks form one cluster.
                    if (current == null || (f.Price - prevPrice) > distTicks)
                    {
                        current = new List<global::Trading.AlertSettings>();
                        clusters.Add(current);
                    }
                    current.Add(f);
                    prevPrice = f.Price;
                }

                // Phase 2: merge adjacent sub-clusters whose gap is within mergeThreshold.
                if (mergeTicks > 0 && clusters.Count > 1)
                {
                    var merged = new List<List<global::Trading.AlertSettings>>();
                    var iter = clusters[0];
                    for (int i = 1; i < clusters.Count; i++)
                    {
                        double curMax = iter[iter.Count - 1].Price;
                        double nextMin = clusters[i][0].Price;
                        if (nextMin - curMax <= mergeTicks)
                            iter.AddRange(clusters[i]);
                        else
                        {
                            merged.Add(iter);
                            iter = clusters[i];
                        }
                    }
                    merged.Add(iter);
                    clusters = merged;
                }

                // Phase 3: score each cluster and filter by threshold.
                foreach (var cluster in clusters)
                {
                    if (cluster.Count < minMembers) continue;
                    var zone = ScoreConfluenceCluster(cluster, mode);
                    if (zone.Right < minScore) continue;
                    zones.Add(zone);
                }

                // Phase 4: overlap suppression — drop zones whose range overlaps a
                // higher-scored survivor.
                if (ConfluenceOverlapSuppress && zones.Count > 1)
                    zones = SuppressOverlappingConfluenceZones(zones);

                // Phase 5: rank + cap.
                zones.Sort((a, b) => b.Right.CompareTo(a.Right));
                int cap = Math.Max(1, ConfluenceMaxZones);
                // After the descending sort the cap keeps the highest scores, and at least one
                // zone survives when any exist.
                if (zones.Count > cap) zones = zones.Take(cap).ToList();
            }
            // Published even when empty, so fewer than two levels clears the old zones. The early
            // return for an inactive module leaves the previous zones in place. The swap is done
            // under _klZoneLock so a reader holding it never sees a half-filled list.
            lock (_klZoneLock)
            {
                _klZones.Clear();
                _klZones.AddRange(zones);
            }
        }


        internal void BackfillConfluenceIfNeeded()
        {
            long curInterval = 0;
            try { curInterval = ComputePtBarIntervalTicks(); } catch { }
            // A change in bar interval re-arms the backfill and resets the session volume profile.
            // A zero or failed reading keeps the last observed interval.
            if (curInterval > 0 && _klObservedIntervalTicks > 0 && curInterval != _klObservedIntervalTicks)
            {
                _confluenceBackfilled = false;
                try { ResetSessionVpForReload(); } catch { }
            }
            if (curInterval > 0) _klObservedIntervalTicks = curInterval;

            if (_confluenceBackfilled) return;
            if (!ConfluenceZonesEnabled && !LvnRankingEnabled && !VwapBandsEnabled) return;
            int total = HistoricalData?.Count ?? 0;
            if (total < 3) return;
            // Set before the feed so a throw partway through is not retried on every call. An
            // interval change re-arms it.
            _confluenceBackfilled = true;
            try
            {
                int maxBack = Math.Min(total - 1, VS_MAX_CAND);
                // Feeds the oldest bar first, counting back from the end. Index 0, the newest bar,
                // is never fed here, and at most VS_MAX_CAND bars are replayed.
                for (int i = maxBack; i >= 1; i--)
                {
                    if (HistoricalData[i, SeekOriginHistory.End] is HistoryItemBar bar) FeedKeyLevelsBar(bar);
                }
                RebuildConfluenceZones();
            }
            catch { }
        }

        // One closed bar to the VWAP and key-level feeders, from the backfill and then from each
        // newly closed bar.
        internal void FeedKeyLevelsBar(HistoryItemBar bar)
        {
            if (VwapBandsEnabled || ConfluenceZonesEnabled)
                FeedVwapBandsBar(bar.TimeLeft, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
            FeedKeyLevelsSessionVp(bar);
            FeedKeyLevelsPreviousPeriod(bar);
            FeedKeyLevelsSessionRange(bar);
        }

        private static global::Trading.AlertTemplate ScoreConfluenceCluster(List<global::Trading.AlertSettings> members, int rankingMode)
        {
            int clusterSize = members.Count;
            // Align: cluster size normalized to 4 members.
            double align = ConfluenceClamp01(clusterSize / 4.0);
            var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            double avgW = 0;
            foreach (var m in members)
            {
                kinds.Add(m.Title ?? string.Empty);
                avgW += m.Weight;
            }
            // Counts distinct Title values, case-insensitive, normalized to four, and a null title
            // counts as the empty kind. Example in balanced mode: 3 members, 2 kinds and a mean
            // Height of 0.6 give 0.45*0.75 + 0.30*0.5 + 0.25*0.6 = 0.6375.
            double div = ConfluenceClamp01(kinds.Count / 4.0);
            double tf = clusterSize > 0 ? avgW / clusterSize : 0;

            ResolveConfluenceWeights(rankingMode, out double wAlign, out double wDiv, out double wTf);
            // Each weight set sums to 1, but tf is the raw mean of Height and is not clamped, so
            // this clamp keeps the score within 0..1.
            double score = ConfluenceClamp01(wAlign * align + wDiv * div + wTf * tf);

            // Every cluster is created with a first member, so members[0] always exists.
            double high = members[0].Price, low = members[0].Price;
            foreach (var m in members)
            {
                if (m.Price < low) low = m.Price;
                if (m.Price > high) high = m.Price;
            }
            var topLabels = members.Select(m => m.Message).Where(l => !string.IsNullOrEmpty(l))
                                   .Distinct().Take(6).ToArray();
            // Field layout: Left = highest price, Top = lowest, Right = score, Bottom = align,
            // Width = diversity, Height = mean member weight, and Format = up to six distinct
            // non-empty member messages joined by '|'. Sorting and suppression read Right as the
            // score.
            return new global::Trading.AlertTemplate
            {
                Left = high,
                Top = low,
                Right = score,
                Bottom = align,
                Width = div,
                Height = tf,
                Count = clusterSize,
                Format = string.Join("|", topLabels),
            };
        }

        private static void ResolveConfluenceWeights(int mode, out double wAlign, out double wDiv, out double wTf)
        {
            // Any mode outside 0..2 falls through to the balanced weights.
            switch (mode)
            {
                case 0: // Align only — pure count
                    wAlign = 1.0; wDiv = 0.0; wTf = 0.0;
                    break;
                case 1: // Diversity-biased — prefer different kinds agreeing at same price
                    wAlign = 0.20; wDiv = 0.55; wTf = 0.25;
                    break;
                case 2: // Timeframe-biased — prefer heavily weighted features
                    wAlign = 0.20; wDiv = 0.15; wTf = 0.65;
                    break;
                default: // Balanced
                    wAlign = 0.45; wDiv = 0.30; wTf = 0.25;
                    break;
            }
        }

        private static List<global::Trading.AlertTemplate> SuppressOverlappingConfluenceZones(List<global::Trading.AlertTemplate> zones)
        {
            // Keep zones in descending score order; a lower-scored zone is dropped when its
            // overlap with a kept zone is at least half of the smaller of the two ranges.
            var sorted = zones.OrderByDescending(z => z.Right).ToList();
            var kept = new List<global::Trading.AlertTemplate>();
            foreach (var c in sorted)
            {
                bool drop = false;
                foreach (var k in kept)
                {
                    // Left is the zone's high and Top its low. Ranges are floored at 1e-9 to avoid
                    // dividing by zero, and a zero-width zone gives no positive overlap, so it is
                    // never dropped. Example: kept 100..104 and candidate 102..110 overlap by 2,
                    // the smaller range is 4, and 2/4 = 0.5, so the candidate is dropped. Touching
                    // ranges are kept.
                    double overlap = Math.Min(c.Left, k.Left) - Math.Max(c.Top, k.Top);
                    if (overlap <= 0) continue;
                    double cRange = Math.Max(1e-9, c.Left - c.Top);
                    double kRange = Math.Max(1e-9, k.Left - k.Top);
                    if (overlap / Math.Min(cRange, kRange) >= 0.5)
                    {
                        drop = true;
                        break;
                    }
                }
                if (!drop) kept.Add(c);
            }
            return kept;
        }

        private static double ConfluenceClamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
        #endregion

        #region DOM-SVA – Ledger + Backed-Paint Cover Resolution

        // Candle-cover patches of the current frame; a failed pixel read latches sampling off.
        private List<CoverPatch> _coverPatches;
        private bool _coverSampleFailed;
        private static bool _gfxBackingProbed;
        private static FieldInfo _gfxBackingField;
        private const uint CLR_INVALID = 0xFFFFFFFF;
        // Bars replayed / clip margin (px), and the cap on overlay rectangles, column rows and cached lists.
        internal const int VS_MAX_CAND = 40, OvOccCap = 4096;

        [DllImport("gdi32.dll")]
        private static extern uint GetPixel(IntPtr hdc, int x, int y);

        /// <summary>
        /// Samples the chart pixels beside each cover patch and resolves one left and one
        /// right fill colour per patch. Returns false when no route could read the pixels.
        /// </summary>
        private bool SampleCoverBackgrounds(
            Graphics g,
            Rectangle clip,
            List<(RectangleF Rect, Color Color)> drawFills,
            out Color[] resL,
            out Color[] resR)
        {
            resL = null;
            resR = null;
            if (_coverSampleFailed) return false;
            if (_coverPatches == null || _coverPatches.Count == 0) return false;

            int n = _coverPatches.Count;
            const int SK = 10;          // samples per patch

            // Vertical range the samples must stay inside.
            int yMinAllowed = clip.Top + 1;     // 1px inside top of the clip
            int yMaxAllowed = clip.Bottom - 2;  // 2px inside bottom of the clip

            // Patch p owns slots p*SK .. p*SK+9. A side value of 0 marks the left column, 1 the
            // right column, and 2 wick-column samples above and below the wick. Only sides 0 and 1
            // get inRange set, so side 2 samples count only in the loose vote of CoverModeColor. A
            // Y of -1 marks an unused slot.
            PointF[] pts = new PointF[n * SK + 1]; // index n*SK = extra corner point
            bool[] inRange = new bool[n * SK];
            byte[] side = new byte[n * SK];
            bool[] hasWickColSnap = new bool[n];

            for (int p = 0; p < n; p++)
            {
                CoverPatch cp = _coverPatches[p];
                // The wick column must lie strictly inside the clip, with a 1 px margin on the
                // right. Only these patches are resolved directly.
                hasWickColSnap[p] = cp.HasWickCol && cp.WickColX > clip.Left && cp.WickColX < clip.Right - 1;
                int w = 0;
                // Only patches at least 10 px tall get left and right samples. Shorter ones rely
                // on the wick column.
                if (cp.BaseH >= 10f)
                {
                    int slL = cp.WickColX - 4;
                    int slR = cp.WickColX + 4;
                    bool slLok = slL > clip.Left && slL < clip.Right - 1;
                    bool slRok = slR > clip.Left && slR < clip.Right - 1;
                    if (slLok || slRok)
                    {
                        // keep x in clip
                        if (!slLok) slL = slR;
                        if (!slRok) slR = slL;
                        int bodyTop = (int)cp.BodyRect.Y;
                        int bodyBot = (int)(cp.BodyRect.Y + cp.BodyRect.Height);
                        // The gap above the body starts on the left column and the gap below
                        // starts on the right, so both columns get samples. The 2 px margins keep
                        // samples off the wick ends and the body edges.
                        w = CoverFillZonePts(pts, inRange, side, p * SK, w, 5,
                            slL, slR, cp.WickTop + 2, bodyTop - 2, yMinAllowed, yMaxAllowed, 0);
                        w = CoverFillZonePts(pts, inRange, side, p * SK, w, 5,
                            slL, slR, bodyBot + 2, cp.WickBot - 2, yMinAllowed, yMaxAllowed, 1);
                    }
                }
                // Remaining slots alternate above and below the wick at CoverSampleOffsets. Points
                // outside the allowed rows get the -1 marker.
                for (int d = 0; d < 5 && w < SK; d++)
                {
                    int y1 = cp.WickTop - CoverSampleOffsets[d];
                    side[p * SK + w] = 2;
                    pts[p * SK + w] = new PointF(cp.WickColX, y1 >= yMinAllowed && y1 <= yMaxAllowed ? y1 : -1f);
                    w++;
                    if (w >= SK) break;
                    int y2 = cp.WickBot + CoverSampleOffsets[d];
                    side[p * SK + w] = 2;
                    pts[p * SK + w] = new PointF(cp.WickColX, y2 >= yMinAllowed && y2 <= yMaxAllowed ? y2 : -1f);
                    w++;
                }
                while (w < SK)
                {
                    side[p * SK + w] = 2;
                    pts[p * SK + w] = new PointF(cp.WickColX, -1f);
                    w++;
                }
            }
            pts[n * SK] = new PointF(clip.Right - 3, clip.Bottom - 3);
            PointF[] rawPts = (drawFills != null && drawFills.Count > 0) ? (PointF[])pts.Clone() : null;
            // Converts world to device, since pixels are read in device coordinates. A failure
            // here does not set the latch.
            try { g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, pts); }
            catch { return false; }

            // Read all samples. Preferred route: the Graphics' backing bitmap via
            // LockBits. Fallback: GDI GetPixel on the graphics' HDC.
            string note = global::Resources.TextResources.t();
            Color[] raw = null;
            Bitmap bmp = TryGetBackingBitmap(g);
            if (bmp != null)
            {
                raw = ReadAllFromBitmap(g, bmp, pts, out note);
            }
            if (raw == null) raw = ReadAllViaHdc(g, pts, ref note);
            if (raw == null)
            {
                // Latched, and this method never clears it, so after both read routes fail, later
                // calls return false at once.
                _coverSampleFailed = true;
                return false;
            }

            // Remove the alpha contribution of our own fills drawn over a sample, so the
            // sample reflects the underlying background. Near-opaque fills carry no
            // background information, so such samples are discarded.
            if (rawPts != null)
            {
                for (int i = 0; i < n * SK; i++)
                {
                    Color c0 = raw[i];
                    if (c0.A == 0) continue;
                    // Fill rectangles are in world coordinates, so the test uses the copy taken
                    // before the transform, not the device points that were read.
                    float px = rawPts[i].X, py = rawPts[i].Y;
                    for (int fi = 0; fi < drawFills.Count; fi++)
                    {
                        RectangleF fr = drawFills[fi].Rect;
                        if (px < fr.Left || px > fr.Right || py < fr.Top || py > fr.Bottom) continue;
                        Color f0 = drawFills[fi].Color;
                        double fa = f0.A / 255.0;
                        // At alpha 0.95 or more the divisor is 0.05 or less, so rounding error
                        // blows up. Such samples are marked empty and drop out of every vote.
                        if (fa >= 0.95) { c0 = Color.Empty; break; }
                        // Undoes source-over blending: observed = fill*a + under*(1-a), so under =
                        // (observed - fill*a)/(1-a). A white fill at alpha 128 (a ≈ 0.502) over an
                        // observed 191 gives 63/0.498, about 126. Covering fills are peeled off
                        // one after another in list order, and the result is clamped to 0..255.
                        int ur = (int)Math.Round((c0.R - f0.R * fa) / (1 - fa));
                        int ug = (int)Math.Round((c0.G - f0.G * fa) / (1 - fa));
                        int ub = (int)Math.Round((c0.B - f0.B * fa) / (1 - fa));
                        c0 = Color.FromArgb(255, Math.Max(0, Math.Min(255, ur)), Math.Max(0, Math.Min(255, ug)), Math.Max(0, Math.Min(255, ub)));
                    }
                    raw[i] = c0;
                }
            }

            // Resolve one left and one right fill color per patch with a wick column.
            Color[] resLOut = new Color[n];
            Color[] resROut = new Color[n];
            for (int ip = 0; ip < n; ip++)
            {
                if (!hasWickColSnap[ip]) continue;

                // The patch-wide vote is the fallback for each side. A side that still has nothing
                // borrows the other side, and a patch is stored only when a colour was found.
                Color topVote = CoverModeColor(raw, inRange, ip * SK, SK);
                Color fillL = CoverSideColor(raw, inRange, side, ip * SK, SK, 0, topVote);
                Color fillR = CoverSideColor(raw, inRange, side, ip * SK, SK, 1, topVote);
                if (fillL.A == 0) fillL = fillR;
                if (fillR.A == 0) fillR = fillL;
                if (fillL.A != 0) { resLOut[ip] = fillL; resROut[ip] = fillR; }
            }
            // Patches without a wick column take their colors from a resolved neighbour.
            for (int ip = n - 1; ip >= 0; ip--)
            {
                if (hasWickColSnap[ip]) continue;
                if (ip + 1 < n && resLOut[ip + 1].A != 0)
                {
                    resLOut[ip] = resROut[ip + 1];
                    resROut[ip] = resROut[ip + 1];
                }
            }
            // Only patches still empty after the right-hand pass take the left colour of the
            // previous patch, chaining forward the same way. Patches that have a wick column but
            // no resolved colour stay empty.
            for (int ip = 0; ip < n; ip++)
            {
                if (hasWickColSnap[ip] || resLOut[ip].A != 0) continue;
                if (ip > 0 && resLOut[ip - 1].A != 0)
                {
                    resLOut[ip] = resLOut[ip - 1];
                    resROut[ip] = resLOut[ip - 1];
                }
            }
            resL = resLOut;
            resR = resROut;
            return true;
        }

        /// <summary>Most common actual color among the valid (non-empty) in-range samples
        /// of one side; returns the fallback unless there are at least 3 valid samples and
        /// the winner holds at least 2 of them and 60% of the valid samples.</summary>
        private static Color CoverSideColor(Color[] raw, bool[] inRange, byte[] sides,
                                            int off, int k, byte side, Color fallback)
        {
            int validChart = 0, bestChart = 0;
            Color bestColorChart = Color.Empty;
            for (int i = 0; i < k; i++)
            {
                if (!inRange[off + i] || sides[off + i] != side) continue;
                Color ci = raw[off + i];
                if (ci.A == 0) continue;
                validChart++;
                int dup = 0;
                for (int j = 0; j < k; j++)
                {
                    if (!inRange[off + j] || sides[off + j] != side) continue;
                    if (raw[off + j].A != 0 && raw[off + j].ToArgb() == ci.ToArgb()) dup++;
                }
                if (dup > bestChart) { bestChart = dup; bestColorChart = ci; }
            }
            // Example: 5 valid samples with a winner of 3 passes (30 >= 30), while 2 of 4 fails.
            // The winner's count includes itself.
            return (validChart >= 3 && bestChart >= 2 && bestChart * 10 >= validChart * 6)
                ? bestColorChart
                : fallback;
        }

        /// <summary>Probe one row of the backing bitmap: list runs of pixels that
        /// DIFFER from the given background. "[a-b][c-d]" means runs at x=a..b and x=c..d.</summary>
        private static string CoverScanRuns(Bitmap bmp, int y, int x0, int x1, Color bg)
        {
            if (bmp == null || bg.A == 0 || y < 0 || y >= bmp.Height) return global::Resources.TextResources.t();
            var fmt = bmp.PixelFormat;
            int bpp = fmt == PixelFormat.Format24bppRgb ? 3 : 4;
            var sb = new StringBuilder(48);
            BitmapData bd = null;
            try
            {
                bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                  ImageLockMode.ReadOnly, fmt);
                int xx0 = Math.Max(0, x0), xx1 = Math.Min(bmp.Width - 1, x1);
                int runStart = -1, runs = 0;
                for (int x = xx0; x <= xx1; x++)
                {
                    Color p = ReadBmpPx(bd, x, y, bpp);
                    // A pixel differs when its R, G and B differences add up to more than 12.
                    // Transparent pixels count as background.
                    bool outside = p.A != 0 && (Math.Abs(p.R - bg.R) + Math.Abs(p.G - bg.G) + Math.Abs(p.B - bg.B)) > 12;
                    if (outside && runStart < 0) runStart = x;
                    else if (!outside && runStart >= 0)
                    {
                        // Stops after six runs and marks the overflow.
                        if (++runs > 6) { sb.Append("MH"); runStart = -1; break; }
                        sb.Append('[').Append(runStart).Append('-').Append(x - 1).Append(']');
                        runStart = -1;
                    }
                }
                if (runStart >= 0) sb.Append('[').Append(runStart).Append(global::Resources.TextResources.Mh());
            }
            catch { return global::Resources.TextResources.MI(); }
            finally
            {
                if (bd != null) { try { bmp.UnlockBits(bd); } catch { } }
            }
            return sb.Length == 0 ? "-" : sb.ToString();
        }

        // Spreads up to `want` samples evenly over y0..y1, alternating between the left
        // and right columns; returns the updated slot count.
        private static int CoverFillZonePts(PointF[] pts, bool[] inRange, byte[] sides, int off, int w, int want,
                                            int xl, int xr, int y0, int y1, int yMin, int yMax, int startParity)
        {
            // Gaps narrower than 3 px, or a full set of 10 slots, add nothing. The 10 must match
            // SK in the caller.
            if (y1 < y0 + 3 || w >= 10) return w;
            int span = y1 - y0;
            int count = Math.Min(want, span + 1);
            for (int j = 0; j < count && w < 10; j++)
            {
                // Spreads count samples evenly, including both ends. Example: y0 = 100, y1 = 120
                // and want = 5 give y = 100, 105, 110, 115, 120. The long cast keeps span*j from
                // overflowing.
                int y = y0 + (int)((long)span * j / Math.Max(1, count - 1));
                // Out-of-range rows are skipped without using a slot, but parity still follows j,
                // so left and right alternate by position.
                if (y < yMin || y > yMax) continue;
                bool onLeft = ((j + startParity) & 1) == 0;
                pts[off + w] = new PointF(onLeft ? xl : xr, y);
                sides[off + w] = (byte)(onLeft ? 0 : 1);
                inRange[off + w] = true;
                w++;
            }
            return w;
        }

        /// <summary>Consensus color over one patch's samples: a strict vote over the
        /// in-range samples first, then a looser vote over all valid samples.</summary>
        private static Color CoverModeColor(Color[] raw, bool[] inRange, int off, int k)
        {
            // The strict pass uses in-range side samples only and needs at least 4 valid, a winner
            // of at least 3 and more than 60%. The loose pass uses every sample, including the
            // wick column, and needs at least 6 valid and a winner of at least 6 at 60% or more.
            Color c1 = CoverVote(raw, inRange, off, k, true, 4, 3, true);
            if (c1.A != 0) return c1;
            return CoverVote(raw, inRange, off, k, false, 6, 6, false);

        }

        /// <summary>One vote pass: actual color with the largest duplicate count among
        /// valid (non-transparent) pixels; requires >=minValid valid pixels, >=minBest
        /// for the winner, and more than 60% (strict) or at least 60% of the valid pixels.</summary>
        private static Color CoverVote(Color[] raw, bool[] inRange, int off, int k,
                                       bool onlyIn, int minValid, int minBest, bool strict)
        {
            int validChart = 0, bestChart = 0;
            Color bestColorChart = Color.Empty;
            for (int i = 0; i < k; i++)
            {
                if (onlyIn && !inRange[off + i]) continue;
                Color ci = raw[off + i];
                if (ci.A == 0) continue;
                validChart++;
                int dup = 0;
                for (int j = 0; j < k; j++)
                {
                    if (onlyIn && !inRange[off + j]) continue;
                    if (raw[off + j].A != 0 && raw[off + j].ToArgb() == ci.ToArgb()) dup++;
                }
                if (dup > bestChart) { bestChart = dup; bestColorChart = ci; }
            }
            if (validChart < minValid || bestChart < minBest) return Color.Empty;
            // Strict rejects exactly 60%, so 3 of 5 fails here but passes in CoverSideColor.
            if (strict ? (bestChart * 10 <= validChart * 6) : (bestChart * 10 < validChart * 6)) return Color.Empty;
            return bestColorChart;
        }

        // The Graphics' backing Bitmap, read from a non-public field located by name
        // (a second name is tried if the first is missing). Probed once.
        private static Bitmap TryGetBackingBitmap(Graphics g)
        {
            try
            {
                // Probed once per process. If neither field exists, every later call returns null
                // and sampling goes through the HDC route.
                if (!_gfxBackingProbed)
                {
                    _gfxBackingProbed = true;
                    var bf = BindingFlags.Instance | BindingFlags.NonPublic;
                    _gfxBackingField = typeof(Graphics).GetField(global::Resources.TextResources.MJ(), bf)
                                    ?? typeof(Graphics).GetField(global::Resources.TextResources.Mj(), bf);
                }
                return _gfxBackingField?.GetValue(g) as Bitmap;
            }
            catch { return null; }
        }

        /// <summary>Read all transformed sample points from the Graphics' backing
        /// bitmap via LockBits. Pixel format must be 24bppRgb or one of the 32bpp
        /// formats. Byte order: b0=B, b1=G, b2=R.</summary>
        private static Color[] ReadAllFromBitmap(Graphics g, Bitmap bmp, PointF[] pts, out string note)
        {
            note = global::Resources.TextResources.t();
            int bpp;
            var fmt = bmp.PixelFormat;
            if (fmt == PixelFormat.Format24bppRgb) bpp = 3;
            else if (fmt == PixelFormat.Format32bppArgb || fmt == PixelFormat.Format32bppPArgb
                  || fmt == PixelFormat.Format32bppRgb) bpp = 4;
            else { note = global::Resources.TextResources.MK() + fmt; return null; }
            Color[] raw = new Color[pts.Length];
            BitmapData bd = null;
            try
            {
                // Flush pending GDI+ draw ops so the backing bitmap reflects the current state.
                try { g.Flush(FlushIntention.Sync); } catch { }
                bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                  ImageLockMode.ReadOnly, fmt);
                for (int i = 0; i < pts.Length; i++)
                {
                    if (pts[i].Y < 0) continue; // skip sentinel
                    // Coordinates are truncated, not rounded, and points off the bitmap read as
                    // empty.
                    raw[i] = ReadBmpPx(bd, (int)pts[i].X, (int)pts[i].Y, bpp);
                }
            }
            catch (Exception ex) { note = global::Resources.TextResources.Mk() + ex.GetType().Name; return null; }
            finally { if (bd != null) { try { bmp.UnlockBits(bd); } catch { } } }
            return raw;
        }

        // Read one pixel from locked bitmap data. bpp: 3=24bpp, 4=32bpp.
        private static Color ReadBmpPx(BitmapData bd, int x, int y, int bpp)
        {
            if (x < 0 || y < 0 || x >= bd.Width || y >= bd.Height) return Color.Empty;
            IntPtr p = IntPtr.Add(bd.Scan0, y * bd.Stride + x * bpp);
            int b0 = Marshal.ReadByte(p, 0); // B
            int b1 = Marshal.ReadByte(p, 1); // G
            int b2 = Marshal.ReadByte(p, 2); // R
            // 4-byte pixels whose alpha byte is not 255 read as empty; 24bpp reads as opaque.
            if (bpp == 4 && Marshal.ReadByte(p, 3) != 255) return Color.Empty;
            // Only fully opaque pixels get this far, so premultiplied and straight ARGB give the
            // same bytes.
            return Color.FromArgb(255, b2, b1, b0);
        }

        /// <summary>Copies the chart column beside the wick over the patch, one run of
        /// equal pixels at a time, scaled to the patch's height.</summary>
        private bool CoverCopyWickStrip(Graphics g, Bitmap bmp, CoverPatch cp, Rectangle clip)
        {
            try
            {
                // Samples 4 px left of the wick, or 4 px right when the left column is within 2 px
                // of the clip edge.
                int x = cp.WickColX - 4;
                if (x <= clip.Left + 1 || x >= clip.Right - 2) x = cp.WickColX + 4;
                if (x <= clip.Left + 1 || x >= clip.Right - 2) return false;
                float openY = cp.BodyRect.Y, closeY = cp.BodyRect.Y + cp.BodyRect.Height;
                if (closeY - openY < 2f) return false;
                var pts = new PointF[] { new PointF(x, openY), new PointF(x, closeY) };
                try { g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, pts); }
                catch { return false; }
                int palx = (int)Math.Round(pts[0].X);
                float dTop = Math.Min(pts[0].Y, pts[1].Y), dBot = Math.Max(pts[0].Y, pts[1].Y);
                int topIdx = Math.Max(0, (int)Math.Floor(dTop));
                int botIdx = Math.Min(bmp.Height - 1, (int)Math.Ceiling(dBot));
                int len = botIdx - topIdx + 1;
                // A column shorter than 2 rows, longer than OvOccCap or off the bitmap is left
                // unpainted and returns false.
                if (palx < 0 || palx >= bmp.Width || len < 2 || len > OvOccCap) return false;

                var fmt = bmp.PixelFormat;
                if (fmt != PixelFormat.Format24bppRgb && fmt != PixelFormat.Format32bppArgb
                    && fmt != PixelFormat.Format32bppPArgb && fmt != PixelFormat.Format32bppRgb) return false;
                int[] raw = new int[len];
                BitmapData bd = null;
                try
                {
                    try { g.Flush(FlushIntention.Sync); } catch { }
                    // Locks only the one-pixel-wide column. The alpha byte is ignored and each
                    // pixel is stored as opaque ARGB.
                    bd = bmp.LockBits(new Rectangle(palx, topIdx, 1, len), ImageLockMode.ReadOnly, fmt);
                    for (int i = 0; i < len; i++)
                    {
                        IntPtr p = IntPtr.Add(bd.Scan0, i * bd.Stride);
                        int b0 = Marshal.ReadByte(p, 0);
                        int b1 = Marshal.ReadByte(p, 1);
                        int b2 = Marshal.ReadByte(p, 2);
                        raw[i] = unchecked((int)0xFF000000) | (b2 << 16) | (b1 << 8) | b0;
                    }
                }
                catch { return false; }
                finally
                {
                    if (bd != null) { try { bmp.UnlockBits(bd); } catch { } }
                }

                float range = Math.Max(1f, dBot - dTop), barH = closeY - openY;
                using (SolidBrush br = new SolidBrush(Color.White))
                {
                    int s = 0;
                    // i runs up to len so the last run is painted. Device rows map back to the
                    // patch linearly: a patch at world y 50..60 covering device rows 100..120
                    // paints rows 100..109 as 50..55.
                    for (int i = 1; i <= len; i++)
                    {
                        if (i < len && raw[i] == raw[s]) continue;
                        float y0 = openY + (topIdx + s - dTop) / range * barH;
                        float y1 = openY + (topIdx + i - dTop) / range * barH;
                        br.Color = Color.FromArgb(raw[s]);
                        g.FillRectangle(br, cp.BodyRect.X, y0, cp.BodyRect.Width, Math.Max(1f, y1 - y0));
                        s = i;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Fallback route: GDI GetPixel through the graphics' HDC. Any throw → null.
        private Color[] ReadAllViaHdc(Graphics g, PointF[] pts, ref string note)
        {
            Color[] raw = new Color[pts.Length];
            IntPtr hdc;
            // The Graphics cannot be drawn on while its HDC is held, so all pixels are read
            // between GetHdc and the ReleaseHdc in finally.
            try { hdc = g.GetHdc(); }
            catch (Exception ex) { note = global::Resources.TextResources.ML() + ex.GetType().Name; return null; }
            try
            {
                for (int i = 0; i < pts.Length; i++)
                {
                    if (pts[i].Y < 0) continue; // skip sentinel
                    raw[i] = FromColorRef(GetPixel(hdc, (int)pts[i].X, (int)pts[i].Y));
                }
            }
            catch (Exception ex) { note = global::Resources.TextResources.Ml() + ex.GetType().Name; return null; }
            finally { try { g.ReleaseHdc(hdc); } catch { } }
            return raw;
        }

        private static Color FromColorRef(uint c)
        {
            if (c == CLR_INVALID) return Color.Empty; // GetPixel failure sentinel → invalid
            // COLORREF keeps red in the low byte and blue in the third.
            return Color.FromArgb(255, (int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));
        }
        #endregion
    }
}
