/*
 * Builds range profiles and draws them. A profile is per-price buy, sell and unknown-side volume
 * summed over a traded-time window, with its POC, value area, and an optional developing VWAP and
 * TPO counts. BuildRangeProfile merges cached range levels with each uncovered bar's own
 * volume-analysis levels and can coarsen them to step-tick rows. RpFillRows must succeed before
 * the VWAP, TPO and value-area steps run, and the value area is filled last. RpComputeGlobalMax
 * regroups every visible cached profile to pixel height and stores shared maxima in the _rpGMax
 * fields; the tape strip caches seconds-per-group on the profile it draws. Exceptions from data
 * access are swallowed, so partial data still yields a profile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Licensing;
using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// RpDrawSideOverlays clamps this again to 10..100 and uses it as a fraction of the
        /// profile's maximum bar length. For example, maxLen 200 at 50 gives 100-pixel overlay
        /// swatches.
        /// </summary>
        [InputParameter("Range profile: overlay width %", 2755, 10, 100, 1, 0)] public int RangeProfileOverlayWidthPct = 50;
        /// <summary>
        /// When set, the TPO overlay is rescaled so that total TPO equals total volume and is
        /// measured against the volume denominator rather than against its own maximum.
        /// </summary>
        [InputParameter("Range profile: TPO matched to volume", 2756)] public bool RangeProfileTpoVolumeMatched;
        /// <summary>
        /// Largest grouped total volume (buy + sell + unknown) over the visible boxes;
        /// RpComputeGlobalMax resets it and then sets it on each pass.
        /// </summary>
        private double _rpGMaxVol;
        #region Range Profile

        // Build one profile over an arbitrary traded-time window [t0..t1].
        // pLo/pHi bound the price axis; the profile span drives POC/VAH/VAL.
        // Cached bar levels are used first; bars not covered by them add their
        // volume-analysis levels.
        private RangeProfile BuildRangeProfile(
            DateTime t0, DateTime t1, double pLo, double pHi,
            long iv, double tickSize, int step, int vaPct, bool showVwap, bool tpoActive)
        {
            // The time window, price bounds, step and value-area percent are stored as given, and
            // dwl records the build time in UTC.
            var c = new RangeProfile
            {
                A = t0.Ticks, a = t1.Ticks,
                dwh = pLo, dwi = pHi, dwj = step, dwk = vaPct,
                dwl = DateTime.UtcNow,
                dwp = tickSize
            };

            // Snaps both ends down to bar starts by integer division, e.g. iv 100 and t0 1234 give
            // 1200. iv must be non-zero here because this runs outside any try.
            long bar0  = t0.Ticks / iv * iv;
            long bar1  = t1.Ticks / iv * iv;
            // Rounds the price bounds outward to whole tick indices. For example, tick 0.25 with
            // pLo 100.12 gives floor(400.48) = 400, and pHi 101.1 gives ceil(404.4) = 405.
            long ptLo0 = (long)Math.Floor(pLo / tickSize);
            long ptHi0 = (long)Math.Ceiling(pHi / tickSize);

            Dictionary<long, double[]> agg = null;
            HashSet<long> pubBars = null;

            // pubBars receives the bar starts already included in the returned levels. If the call
            // throws, agg stays null and is replaced by an empty map below.
            try { agg = FpGetRangeLevels(iv, bar0, bar1, out pubBars); }
            catch { }

            if (agg == null) agg = new Dictionary<long, double[]>(128);

            // Walk bars newest-first; bars already covered by the cached levels are skipped.
            try
            {
                // HistoricalData is read once into a local so the count and the indexing use the
                // same series.
                HistoricalData hd = HistoricalData;
                int cnt = (object)hd != null ? hd.Count : 0;
                int scanned = 0;
                // Seek 0 from the End is the newest bar. VS_MAX_CAND caps only the bars that fall
                // inside the window, because skipped newer bars are not counted.
                for (int seek = 0; seek < cnt && scanned < VS_MAX_CAND; seek++)
                {
                    HistoryItemBar hi = null;
                    try { hi = hd[seek, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                    if (hi == null) continue;
                    long htk = hi.TimeLeft.Ticks;
                    // Bars starting after the last aligned bar are skipped. The first bar starting
                    // before bar0 ends the walk, since every older bar would also be before it.
                    if (htk > bar1) continue;
                    if (htk < bar0) break;
                    scanned++;
                    long bt = htk / iv * iv;
                    // Bars whose levels already came from the cache are skipped, so their volume
                    // is not added twice.
                    if (pubBars != null && pubBars.Contains(bt)) continue;
                    VolumeAnalysisData vdSeek = null;
                    try { vdSeek = hi.VolumeAnalysisData; } catch { }
                    if (vdSeek?.PriceLevels == null) continue;
                    foreach (var kv in vdSeek.PriceLevels)
                    {
                        var rec = kv.Value;
                        if (rec == null) continue;
                        // Level prices become tick indices by rounding to the nearest tick, e.g.
                        // 100.26 / 0.25 = 401.04 gives 401.
                        long ptk = (long)Math.Round(kv.Key / tickSize);
                        double[] bs;
                        if (!agg.TryGetValue(ptk, out bs))
                        {
                            bs = new double[2];
                            agg[ptk] = bs;
                        }
                        // Slot 0 accumulates buy volume and slot 1 accumulates sell volume for
                        // that tick.
                        bs[0] += rec.BuyVolume;
                        bs[1] += rec.SellVolume;
                    }
                }
            }
            catch { }

            // Merges tick rows into step-tick rows keyed by the lower multiple of step. With step
            // 4, ticks 401 and 403 both go to 400 and tick 405 goes to 404.
            if (step > 1)
            {
                var coarse = new Dictionary<long, double[]>(agg.Count / step + 8);
                foreach (var kv in agg)
                {
                    long rtk = kv.Key / step * step;
                    double[] tgt;
                    if (!coarse.TryGetValue(rtk, out tgt)) { tgt = new double[2]; coarse[rtk] = tgt; }
                    tgt[0] += kv.Value[0]; tgt[1] += kv.Value[1];
                }
                agg = coarse;
                // The low bound rounds down to a step multiple, and the high bound rounds down and
                // then adds one step so the top row is included. For example, 405 becomes 408, and
                // 404 also becomes 408.
                ptLo0 = ptLo0 / step * step;
                ptHi0 = ptHi0 / step * step + step;
            }

            int pocIdx;
            // When no rows can be built, the profile is returned holding only its window, bounds
            // and keys, with no VWAP, TPO or value area.
            if (!RpFillRows(c, agg, ptLo0, ptHi0, step, tickSize, out pocIdx))
                return c;

            c.dwx = showVwap;
            if (showVwap)
            {
                // Any failure leaves the VWAP series unset while the rest of the profile stays
                // valid.
                try { RpBuildDevelopingVwap(c, iv, bar0, bar1, tickSize, pLo, pHi); } catch { }
            }
            if (tpoActive)
            {
                // RpBuildTpo reads the row keys from c.dwm, so it must run after RpFillRows.
                try { RpBuildTpo(c, bar0, bar1, tickSize, step); } catch { }
            }
            // Runs after the TPO step. It needs the POC index from RpFillRows together with the
            // buy, sell and unknown row arrays.
            RpFillValueArea(c, pocIdx, vaPct);
            return c;
        }

        // Aggregated levels -> sorted rows, POC row and price
        private static bool RpFillRows(
            RangeProfile c, Dictionary<long, double[]> agg,
            long ptLo, long ptHi, int step, double tickSize, out int pocIdx)
        {
            // TryBuildSeries returns parallel per-row arrays (keys, buys, sells, unknown) plus the
            // POC index and price and two further values that are stored in dwu and c.
            long[] keys; double[] buys, sells, uns; double pocPx; int pIdx;
            double d, g;
            if (!ProfileAnalysis.TryBuildSeries(agg, ptLo, ptHi, step, tickSize,
                out keys, out buys, out sells, out uns, out pIdx, out pocPx, out d, out g))
            { c.dwm = keys; pocIdx = 0; return false; }

            c.dwm = keys; c.dwn = buys; c.dwo = sells;
            // Unknown-side volumes are assigned only when present, so B stays null on a new
            // profile without them.
            if (uns != null) c.B = uns;
            // dwq takes the key of the POC row, and dwt takes the POC price.
            c.dwq = c.dwm[pIdx]; c.dwt = pocPx; c.dwu = d; pocIdx = pIdx; c.c = g;
            return true;
        }

        // VA = POC +/- neighbours until vaPct% of total
        private static void RpFillValueArea(RangeProfile c, int pocIdx, int vaPct)
        {
            long va0, va1;
            // If no window is found, dwr and dws keep their default values.
            if (ProfileAnalysis.FindWindow(c.dwm, c.dwn, c.dwo, c.B, pocIdx, c.dwt, vaPct, out va0, out va1))
            {
                c.dwr = va0; c.dws = va1;
            }
        }

        // VWAP anchored at the range start
        private void RpBuildDevelopingVwap(RangeProfile c, long iv, long fromTk, long toTk,
            double tickSize, double pLo, double pHi)
        {
            HistoricalData hd = HistoricalData;
            int cnt = (object)hd != null ? hd.Count : 0;
            // Both a bar series and a positive interval are required, because bar starts are
            // derived by division by iv.
            if (cnt == 0 || !(iv > 0L)) return;
            Dictionary<long, double[]> rangePv = null;
            // The precomputed map is keyed by bar start, with slot 0 as price×volume and slot 1 as
            // volume. A failure leaves it null, and every bar then falls back to its own levels.
            try { rangePv = FpGetBarRangePv(iv, fromTk, toTk, tickSize, pLo, pHi); } catch { }
            // Collect bars within [from..to], newest-first
            var bars = new List<(long bar, double pv, double vol)>(64);
            int barsScanned = 0;
            // Uses the same newest-first walk and VS_MAX_CAND cap as BuildRangeProfile, so both
            // cover the same bars.
            for (int seek = 0; seek < cnt && barsScanned < VS_MAX_CAND; seek++)
            {
                HistoryItemBar hi = null;
                try { hi = hd[seek, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                if (hi == null) continue;
                long htk = hi.TimeLeft.Ticks;
                if (htk > toTk) continue;
                if (htk < fromTk) break;
                barsScanned++;
                long bt = htk / iv * iv;
                double pv = 0, vol = 0;
                double[] rp;
                if (rangePv != null && rangePv.TryGetValue(bt, out rp))
                {
                    pv = rp[0]; vol = rp[1];
                }
                else
                {
                    VolumeAnalysisData vd = null;
                    try { vd = hi.VolumeAnalysisData; } catch { }
                    if (vd?.PriceLevels != null)
                    {
                        foreach (var kv in vd.PriceLevels)
                        {
                            var rec = kv.Value;
                            if (rec == null) continue;
                            // only levels inside the box's price range
                            if (kv.Key < pLo || kv.Key > pHi) continue;
                            double v = rec.BuyVolume + rec.SellVolume;
                            pv += kv.Key * v;
                            vol += v;
                        }
                    }
                }
                // Bars with no volume inside the box add no point to the series.
                if (vol > 0) bars.Add((bt, pv, vol));
            }
            if (bars.Count == 0) return;
            bars.Reverse(); // oldest-first for cumulation
            var s = new List<(long x, double v)>(bars.Count);
            double cpv = 0, cvol = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                cpv += bars[i].pv;
                cvol += bars[i].vol;
                // Each point sits at the bar's midpoint, with the running price×volume divided by
                // the running volume. For example, bars (pv 1000, vol 10) then (pv 2020, vol 20)
                // give 100, then 3020 / 30 ≈ 100.67.
                if (cvol > 0) s.Add((bars[i].bar + iv / 2, cpv / cvol));
            }
            // dww is left untouched when no points exist.
            if (s.Count > 0) c.dww = s;
        }

        // TPOs: bars touching each price row over the window
        private void RpBuildTpo(RangeProfile c, long fromTk, long toTk, double tickSize, int step)
        {
            long[] keys = c.dwm;
            int n = keys != null ? keys.Length : 0;
            if (n == 0 || tickSize <= 0) return;
            HistoricalData hd = HistoricalData;
            int cnt = (object)hd != null ? hd.Count : 0;
            if (cnt == 0) return;
            // Histogram is built over the profile's row keys. Its IsFull flag is the only cap on
            // this walk, since VS_MAX_CAND is not used here.
            var acc = new Histogram(keys, tickSize, step);
            for (int seek = 0; seek < cnt && !acc.IsFull; seek++)
            {
                HistoryItemBar hi = null;
                try { hi = hd[seek, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                if (hi == null) continue;
                long htk = hi.TimeLeft.Ticks;
                if (htk > toTk) continue;
                if (htk < fromTk) break;
                // Each bar contributes its whole low-to-high range.
                acc.Add(hi.Low, hi.High);
            }
            double[] buyArr, sellArr;
            // The two arrays go to b and C, and the number of bars added goes to dwv. RpGroupedMax
            // later reads b as the per-row TPO value.
            acc.Finish(out buyArr, out sellArr);
            c.b = buyArr; c.C = sellArr;
            c.dwv = acc.AddedCount;
        }

        // Maps t to a rainbow color
        private static Color RpRainbow(double t)
        {
            int r, g, b;
            ProfileAnalysis.ToRgb(t, out r, out g, out b);
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Interpolates each channel linearly, so t = 0 returns a and t = 1 returns b. Results
        /// truncate toward zero: R 200→255 at t 0.45 gives 224. The result is fully opaque, and t
        /// must keep channels within 0..255 because FromArgb throws otherwise.
        /// </summary>
        private static Color RpMixColor(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Moves each channel away from the channel mean when amt is above 1 and toward it when amt
        /// is below 1, then clamps. For example, (200,100,0) at amt 1.5 has mean 100 and gives
        /// (250,100,-50→0).
        /// </summary>
        private static Color RpSaturate(Color c, float amt)
        {
            float lum = (c.R + c.G + c.B) / 3f;
            int r = (int)Math.Round(lum + (c.R - lum) * amt);
            int g = (int)Math.Round(lum + (c.G - lum) * amt);
            int b = (int)Math.Round(lum + (c.B - lum) * amt);
            return Color.FromArgb(
                Math.Max(0, Math.Min(255, r)),
                Math.Max(0, Math.Min(255, g)),
                Math.Max(0, Math.Min(255, b)));
        }

        // Shared max across all visible boxes.
        private void RpComputeGlobalMax(
            TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter conv,
            Rectangle clip)
        {
            // The maxima are reset on every call, so they reflect only the boxes visible in this
            // pass.
            _rpGMaxL = 0; _rpGMaxR = 0; _rpGMaxVol = 0;
            foreach (var kv in _rpCache)
            {
                // Each box's effective settings supply its own left and right source ids.
                RangeProfileSettings eff = ResolveEffectiveSettings(kv.Key);
                int srcL = eff.SourceFlags; int srcR = eff.a;
                RangeProfile c = kv.Value;
                if (c?.dwm == null || c.dwm.Length == 0) continue;
                float xOut, xIn, yB, yT;
                try
                {
                    // The window ends are ordered first, so a profile stored with its start after
                    // its end still maps correctly.
                    long t0x = Math.Min(c.A, c.a), t1x = Math.Max(c.A, c.a);
                    xOut = (float)conv.GetChartX(new DateTime(t0x, DateTimeKind.Utc));
                    xIn = RpBoxRightX(conv, kv.Key, t0x, t1x, xOut,
                        (float)conv.GetChartX(new DateTime(t1x, DateTimeKind.Utc)));
                    // The high price dwi maps to the upper pixel. The swaps below guarantee xOut ≤
                    // xIn and yB ≤ yT whatever the conversion returns.
                    yB = (float)conv.GetChartY(c.dwi);
                    yT = (float)conv.GetChartY(c.dwh);
                }
                catch { continue; }
                if (xIn < xOut) { float t = xOut; xOut = xIn; xIn = t; }
                if (yT < yB) { float t = yB; yB = yT; yT = t; }
                // Boxes wholly outside the clip (with a 4-pixel margin) or narrower than 16 pixels
                // do not contribute to the shared maxima.
                if (xIn < clip.Left - 4 || xOut > clip.Right + 4 || xIn - xOut < 16f) continue;
                if (yT < clip.Top - 4 || yB > clip.Bottom + 4) continue;
                // yB is passed as the top and yT as the bottom, so the box's pixel height is yT -
                // yB and is positive.
                RpGroupedMax(c, yB, yT, srcL, srcR, out double mL, out double mR, out double mV);
                if (mL > _rpGMaxL) _rpGMaxL = mL;
                if (mR > _rpGMaxR) _rpGMaxR = mR;
                if (mV > _rpGMaxVol) _rpGMaxVol = mV;
            }
        }

        // step*tickSize display granularity: regroup by 'step' ticks, gn from pixel height
        private static void RpGroupedMax(
            RangeProfile c, float yTopBox, float yBotBox, int srcL, int srcR,
            out double maxL, out double maxR, out double maxVol)
        {
            maxL = 0; maxR = 0; maxVol = 0;
            int step = Math.Max(1, c.dwj);
            int rn = c.dwm.Length;
            // Counts the ticks covered from the first row to the end of the last row. Keys
            // 400..420 at step 4 give 24 ticks.
            long buckets = c.dwm[rn - 1] - c.dwm[0] + step;
            float pxPerBucket = (yBotBox - yTopBox) / Math.Max(1L, buckets);
            int gn = step;
            // If a step is under one pixel tall, gn grows until one group spans about a pixel. For
            // example, 12 pixels over 240 ticks is 0.05 pixels per tick, so gn = ceil(1 / 0.05) =
            // 20. The 0.02 floor caps gn at 50 before rounding.
            if (pxPerBucket * step < 1f)
                gn = (int)Math.Ceiling(1f / Math.Max(0.02f, pxPerBucket));
            // For example, gn 21 with step 4 becomes 24.
            gn = ((gn + step - 1) / step) * step; // whole-step aliasing stays intact
            long ptLo = c.dwm[0];
            long curKey = long.MinValue;
            double accBuy = 0, accSell = 0, accTpo = 0, accUnk = 0;
            for (int i = 0; i < rn; i++)
            {
                // Rows whose offset from the lowest key falls in the same gn-tick band are
                // combined. Band changes mark group boundaries because the keys are ordered.
                long key = (c.dwm[i] - ptLo) / gn;
                if (key != curKey)
                {
                    // The group just finished is scored before the accumulators reset.
                    if (curKey != long.MinValue) RpAccMax(ref maxL, ref maxR, ref maxVol, srcL, srcR, accBuy, accSell, accTpo, accUnk);
                    curKey = key; accBuy = 0; accSell = 0; accTpo = 0; accUnk = 0;
                }
                accBuy += c.dwn[i]; accSell += c.dwo[i];
                if (c.B != null && i < c.B.Length) accUnk += c.B[i];
                // TPO takes the largest row value within a group, while volumes are summed.
                if (c.b != null && c.b[i] > accTpo) accTpo = c.b[i];
            }
            // The last group has no following band change, so it is scored here.
            if (curKey != long.MinValue) RpAccMax(ref maxL, ref maxR, ref maxVol, srcL, srcR, accBuy, accSell, accTpo, accUnk);
        }

        private static void RpAccMax(ref double maxL, ref double maxR, ref double maxVol, int srcL, int srcR,
            double b, double s, double t, double u = 0)
        {
            double vL = Math.Abs(RpSourceValue(srcL, b, s, t, u));
            double vR = Math.Abs(RpSourceValue(srcR, b, s, t, u));
            if (vL > maxL) maxL = vL;
            if (vR > maxR) maxR = vR;
            // The volume maximum always uses buy + sell + unknown, whatever sources the two sides
            // show.
            if (b + s + u > maxVol) maxVol = b + s + u;
        }

        // Unknown-side volume only counts toward total volume
        private static double RpSourceValue(int src, double buy, double sell, double tpo, double unk = 0)
        {
            // Source ids are 1 total, 2 delta, 3 buy, 4 sell and 5 TPO, and any other id yields 0.
            // For example, buy 30 and sell 50 give a delta of -20.
            switch (src)
            {
                case 1: return buy + sell + unk;
                case 2: return buy - sell;
                case 3: return buy;
                case 4: return sell;
                case 5: return tpo;
                default: return 0.0;
            }
        }

        // Delta source keeps the per-row sign.
        private static sbyte[] RpRowSigns(int src, List<double> buy, List<double> sell, int gn)
        {
            // Non-delta sources get null. A zero delta counts as +1, e.g. buy 10 and sell 10 give
            // +1.
            if (src != 2) return null;
            sbyte[] s = new sbyte[gn];
            for (int i = 0; i < gn; i++) s[i] = (sbyte)(buy[i] - sell[i] < 0 ? -1 : 1);
            return s;
        }

        // Overlay mask bit for a source id 1..5.
        private static int RpSrcBit(int s) => s >= 1 && s <= 5 ? 1 << (s - 1) : 0;

        /// <summary>
        /// TPO data is needed when either side's primary source is 5 or either overlay mask has the
        /// RP_VK_SHIFT bit set.
        /// </summary>
        private bool RpTpoActive() =>
            RangeProfileLeftSource == 5 || RangeProfileRightSource == 5
            || (RangeProfileLeftOverlays & RP_VK_SHIFT) != 0
            || (RangeProfileRightOverlays & RP_VK_SHIFT) != 0;

        private static Color RpOverlayColor(int s, Color volC, Color upC, Color dnC)
        {
            // Delta (2) and unknown ids fall back to the volume color, while TPO uses a fixed
            // color.
            switch (s)
            {
                case 1: return volC;
                case 3: return upC;
                case 4: return dnC;
                case 5: return Color.FromArgb(235, 80, 80);
                default: return volC;
            }
        }

        private static string RpOverlayInitials(int mask)
        {
            // An empty mask returns a single resource text. Otherwise one resource piece is
            // appended per set bit, in the fixed order 1, 2, 4, 8, RP_VK_SHIFT.
            if (mask == 0) return Resources.TextResources.DefaultSymbolName();
            string s = Resources.TextResources.cA();
            if ((mask & 1) != 0) s += Resources.TextResources.aHk();
            if ((mask & 2) != 0) s += Resources.TextResources.UW();
            if ((mask & 4) != 0) s += Resources.TextResources.Cu();
            if ((mask & 8) != 0) s += Resources.TextResources.cX();
            if ((mask & RP_VK_SHIFT) != 0) s += Resources.TextResources.Ct();
            return s;
        }

        // Draws each enabled overlay source (other than the primary) beside the main profile.
        // With volume matching on, the TPO overlay is scaled against the volume denominator.
        private void RpDrawSideOverlays(
            Graphics g, int mask, int primarySrc, float x0, int dir, int gn,
            List<long> gKeys, List<double> gBuy, List<double> gSell, List<double> gTpo, List<double> gUnk,
            double[] gOrd,
            int mergeTicks, int outlineMerge, float[] y1s, float[] y2s,
            float maxLen, bool smooth,
            Color volC, Color upC, Color dnC, Color upF, Color dnF, double volDenom)
        {
            // The primary source's bit is removed so the main profile is not drawn a second time
            // as an overlay.
            int narrow = mask & ~RpSrcBit(primarySrc);
            if (narrow == 0 || maxLen <= 0) return;
            float swatch = maxLen * Math.Max(10, Math.Min(100, RangeProfileOverlayWidthPct)) / 100f;
            if (swatch <= 0) return;
            double tpoVmatch = 0;
            // The factor is total group volume divided by total group TPO. It converts TPO counts
            // into volume units so they can share volDenom with the volume bars.
            if (RangeProfileTpoVolumeMatched && volDenom > 0 && (narrow & RpSrcBit(5)) != 0)
            {
                double szSum = 0, szOrd = 0;
                for (int i = 0; i < gn; i++) { szSum += gBuy[i] + gSell[i] + gUnk[i]; szOrd += gTpo[i]; }
                tpoVmatch = ProfileAnalysis.SafeDivide(szSum, szOrd);
            }

            // ordinalW advances for every enabled source, including ones skipped for having no
            // data, so each source keeps a fixed slot position.
            int ordinalW = 0;
            for (int s = 1; s <= 5; s++)
            {
                if ((narrow & (1 << (s - 1))) == 0) continue;
                float[] f = new float[gn];
                if (s == 5 && tpoVmatch > 0)
                {
                    for (int j = 0; j < gn; j++)
                    {
                        // Matched TPO bars are scaled to the full maxLen instead of the swatch and
                        // capped there. For example, tpo 5 with factor 40 gives 200; against
                        // volDenom 400 that is 0.5×maxLen.
                        float px = (float)(gTpo[j] * tpoVmatch / volDenom) * maxLen;
                        f[j] = px > maxLen ? maxLen : px;
                    }
                    RpDrawOneOverlay(g, s, x0, dir, gn, gKeys, gBuy, gSell, gOrd, mergeTicks, outlineMerge,
                        y1s, y2s, f, smooth, volC, upC, dnC, upF, dnF, ordinalW); ordinalW++;
                    continue;
                }
                double m = 0;
                for (int j = 0; j < gn; j++)
                {
                    double v = Math.Abs(RpSourceValue(s, gBuy[j], gSell[j], gTpo[j], gUnk[j]));
                    if (v > m) m = v;
                }
                if (m <= 0) { ordinalW++; continue; }
                // Unmatched sources are normalised to their own maximum in this box, so the
                // largest group fills the swatch.
                for (int j = 0; j < gn; j++) f[j] = (float)(Math.Abs(RpSourceValue(s, gBuy[j], gSell[j], gTpo[j], gUnk[j])) / m) * swatch;
                RpDrawOneOverlay(g, s, x0, dir, gn, gKeys, gBuy, gSell, gOrd, mergeTicks, outlineMerge,
                    y1s, y2s, f, smooth, volC, upC, dnC, upF, dnF, ordinalW); ordinalW++;
            }
        }

        // Clips drawing to the area between the bar-stats grids; returns the previous clip.
        private Region RpApplyGridClip(Graphics g, Rectangle clip)
        {
            try
            {
                int top = clip.Top;
                int bottom = clip.Bottom;
                // The top grid trims the clip only when BarStatsPosition is 1; any other position
                // uses the bottom grid. int.MinValue means no grid edge was recorded, and a
                // 2-pixel gap is kept from the grid.
                if (_bsgTopGridBottomY != int.MinValue && BarStatsPosition == 1 && _bsgTopGridBottomY + 2 > top)
                    top = _bsgTopGridBottomY + 2;
                if (_bsgBottomGridTopY != int.MinValue && BarStatsPosition != 1 && _bsgBottomGridTopY - 2 < bottom)
                    bottom = _bsgBottomGridTopY - 2;
                // The previous clip is cloned so RpRestoreClip can put it back. A null return
                // tells RpRestoreClip to do nothing.
                Region old = g.Clip.Clone();
                // Height is floored at 0, so overlapping grids give an empty clip rather than a
                // negative rectangle.
                g.SetClip(new Rectangle(clip.Left, top, clip.Width, Math.Max(0, bottom - top)), CombineMode.Intersect);
                return old;
            }
            catch
            {
                return null;
            }
        }

        private static void RpRestoreClip(Graphics g, Region old)
        {
            if (old == null) return;
            try
            {
                g.Clip = old;
                old.Dispose();
            }
            catch { }
        }

        // Tape strip: volume (or buy, sell, delta) per second spent at each row group, drawn from the right edge.
        private void RpDrawTapeStrip(
            Graphics g, IChartWindowCoordinatesConverter conv, Rectangle clip,
            float xL, float xR, float yTop, float yBot, RangeProfile c, in RangeProfileSettings eff)
        {
            int n = c.dwm != null ? c.dwm.Length : 0;
            // At least two rows are needed because the row spacing is taken from the first two
            // keys and treated as uniform.
            if (n < 2 || c.dwn == null || c.dwo == null) return;
            long rowTicks = c.dwm[1] - c.dwm[0];
            double tickSize = c.dwp;
            if (rowTicks <= 0 || tickSize <= 0) return;
            if (xR - xL < 40f) return;
            int targetTicks = Math.Max(1, Math.Min(50, eff.d));
            // Rows per group is the target tick height divided by the row height, rounded up. A
            // target of 10 with 4-tick rows gives 3 rows per group, so 20 rows make 7 groups.
            int grp = Math.Max(1, (int)Math.Ceiling((double)targetTicks / rowTicks));
            int gn = (n + grp - 1) / grp;
            if (gn < 2)
            {
                grp = Math.Max(1, n / 2);
                gn = (n + grp - 1) / grp;
            }
            if (gn < 2) return;

            double[] vol = new double[gn];
            double[] buy = new double[gn];
            for (int i = 0; i < n; i++)
            {
                int gi = i / grp;
                // The group total includes unknown-side volume, so vol - buy below counts sell
                // plus unknown.
                vol[gi] += c.dwn[i] + c.dwo[i] + (c.B != null && i < c.B.Length ? c.B[i] : 0d);
                buy[gi] += c.dwn[i];
            }

            // Seconds spent per group, cached on the profile for the current grouping
            string cacheKey = grp.ToString() + Resources.TextResources.v() + gn.ToString();
            // Cached seconds are reused only when the grouping key and the array length both
            // match, so changing the tick setting forces a rescan.
            double[] secs = c.dwz != null && c.dxa == cacheKey && c.dwz.Length == gn ? c.dwz : null;
            if (secs == null)
            {
                secs = new double[gn];
                HistoricalData hd = HistoricalData;
                int cnt = (object)hd != null ? hd.Count : 0;
                long baseKey = c.dwm[0];
                int scanned = 0;
                for (int seek = 0; seek < cnt && scanned < VS_MAX_CAND; seek++)
                {
                    HistoryItemBar hi = null;
                    try { hi = hd[seek, SeekOriginHistory.End] as HistoryItemBar; } catch { }
                    if (hi == null) continue;
                    long htk = hi.TimeLeft.Ticks;
                    if (htk > c.a) continue;
                    // The walk stops at the first bar that both starts and ends at or before the
                    // window start, so a bar straddling the start is still counted.
                    if (htk < c.A && hi.TimeRight.Ticks <= c.A) break;
                    scanned++;
                    // Bar duration in seconds, at least 1, so zero-length bars still register
                    // time.
                    double barSecs = Math.Max(1d, (hi.TimeRight - hi.TimeLeft).TotalSeconds);
                    // Low and high map to row indices relative to the lowest key. Bars wholly
                    // outside are skipped and partial ones are clamped to the row range.
                    int loRow = (int)(((long)Math.Round(hi.Low / tickSize) - baseKey) / rowTicks);
                    int hiRow = (int)(((long)Math.Round(hi.High / tickSize) - baseKey) / rowTicks);
                    if (hiRow < 0 || loRow >= n) continue;
                    if (loRow < 0) loRow = 0;
                    if (hiRow >= n) hiRow = n - 1;
                    // Every group the bar touches gets the bar's full duration. With grp 3, rows
                    // 2..7 add to groups 0, 1 and 2.
                    for (int k = loRow / grp; k <= hiRow / grp; k++) secs[k] += barSecs;
                }
                c.dwz = secs;
                c.dxa = cacheKey;
            }

            int mode = Math.Max(0, Math.Min(3, eff.D));
            double[] rate = new double[gn];
            var mags = new List<double>(gn);
            double magSum = 0;
            for (int i = 0; i < gn; i++)
            {
                if (vol[i] <= 0 || secs[i] <= 0) continue;
                double v;
                switch (mode)
                {
                    // Mode 1 is buy minus everything else, mode 2 is buy, mode 3 is sell plus
                    // unknown, and the default mode is total volume.
                    case 1: v = buy[i] * 2d - vol[i]; break;
                    case 2: v = buy[i]; break;
                    case 3: v = vol[i] - buy[i]; break;
                    default: v = vol[i]; break;
                }
                // Non-delta modes drop non-positive values, while delta mode drops only exact
                // zeros so negative rates survive.
                if (mode != 1 && v <= 0) continue;
                if (mode == 1 && v == 0) continue;
                // The rate is per second spent at the group, e.g. 600 volume over 120 seconds
                // gives 5.
                rate[i] = v / secs[i];
                double mag = Math.Abs(rate[i]);
                mags.Add(mag);
                magSum += mag;
            }
            if (mags.Count < 3) return;
            mags.Sort();
            // Index floor(0.95×count), capped at the last element. With 20 rates it takes index
            // 19, the maximum, and with 10 rates it takes index 9.
            double p95 = mags[Math.Min(mags.Count - 1, (int)(mags.Count * 0.95))];
            double mean = magSum / mags.Count;
            if (p95 <= 0) return;
            double hotMult = Math.Max(1d, Math.Min(ModeTransitionDelta, BarStatsTapeHotMult));

            // Thin rows: fast tape on little volume
            bool[] thin = null;
            // Thin detection needs eff.dxo and at least 8 rates. A group is thin when its rate is
            // at or above the PhaseTransitionBigTradeBiasThreshold quantile and its volume is at
            // or below the 35th percentile.
            if (eff.dxo && mags.Count >= 8)
            {
                var vols = new List<double>(gn);
                // In delta mode, only groups with a positive rate feed the volume percentile.
                for (int i = 0; i < gn; i++) if (rate[i] > 0) vols.Add(vol[i]);
                if (vols.Count > 0)
                {
                    vols.Sort();
                    double volCut = vols[Math.Min(vols.Count - 1, (int)(vols.Count * 0.35))];
                    double rateCut = mags[Math.Min(mags.Count - 1, (int)(mags.Count * PhaseTransitionBigTradeBiasThreshold))];
                    thin = new bool[gn];
                    for (int i = 0; i < gn; i++)
                        thin[i] = Math.Abs(rate[i]) > 0 && Math.Abs(rate[i]) >= rateCut && vol[i] <= volCut;
                }
            }

            // The strip length is a percentage (clamped 5..80) of the box width, with a 24-pixel
            // minimum. For example, 200 pixels at 30% gives 60.
            float maxLen = Math.Max(24f, (xR - xL) * Math.Max(5, Math.Min(80, eff.E)) / 100f);
            if (_rpWTracking) _rpWActualLenT = 0f;
            bool strong = eff.e != 0;
            // Strong mode runs alpha from 170 to 255, and normal mode from 125 to 220.
            int alphaBase = strong ? 170 : 125;
            int alphaSpan = strong ? 85 : 95;
            var outKeys = new List<long>(gn);
            var outTop = new List<float>(gn);
            var outBot = new List<float>(gn);
            var outLen = new List<float>(gn);
            var outSign = new List<sbyte>(gn);
            using (var br = new SolidBrush(Color.White))
            {
                for (int i = 0; i < gn; i++)
                {
                    double mag = Math.Abs(rate[i]);
                    if (mag <= 0) continue;
                    int r0 = i * grp;
                    int r1 = Math.Min(n - 1, (i + 1) * grp - 1);
                    float yLow = (float)RpPriceToChartY(conv, c.dwm[r0] * tickSize);
                    // The group spans from its first row's key to the top of its last row. The
                    // swap makes yHigh the upper, smaller pixel.
                    float yHigh = (float)RpPriceToChartY(conv, (c.dwm[r1] + rowTicks) * tickSize);
                    if (yHigh > yLow) { float t = yLow; yLow = yHigh; yHigh = t; }
                    if (yLow < clip.Top - 4 || yHigh > clip.Bottom + 4) continue;
                    // 0.8 pixel is taken off each bar to leave a visible gap between groups.
                    float h = Math.Max(1f, yLow - yHigh - 0.8f);
                    float len = Math.Max(1.5f, (float)BsgTapeNorm(mag, p95) * maxLen);
                    if (_rpWTracking && len > _rpWActualLenT) _rpWActualLenT = len;
                    // Delta mode colors by the rate's sign; other modes color by whether buy is at
                    // least half the group volume.
                    bool pos = mode == 1 ? rate[i] >= 0 : buy[i] * 2d >= vol[i];
                    // Alpha grows with the rate relative to mean × hotMult and saturates at 1. For
                    // example, mean 4, hotMult 2 and mag 6 give 0.75, so 125 + 71 = 196.
                    int alpha = alphaBase + (int)(Math.Min(1d, mean > 0 ? mag / (mean * hotMult) : 0d) * alphaSpan);
                    br.Color = pos ? GetDeltaPosColor(alpha) : GetDeltaNegColor(alpha);
                    g.FillRectangle(br, xR - len, yHigh, len, h);
                    outKeys.Add(c.dwm[r0]);
                    outTop.Add(yHigh);
                    outBot.Add(yLow);
                    outLen.Add(len);
                    outSign.Add(pos ? (sbyte)1 : (sbyte)-1);
                    // The thin outline is drawn only on bars at least 2 pixels tall.
                    if (thin != null && thin[i] && h >= 2f)
                    {
                        Color edge = pos ? GetDeltaPosColor(255) : GetDeltaNegColor(255);
                        g.DrawRectangle(FpPen(RpMixColor(edge, Color.White, 0.45f), 1.8f, DashStyle.Solid), xR - len, yHigh, len, h);
                    }
                    // Groups at or above mean × hotMult get a 2-pixel marker just left of the bar.
                    if (mean > 0 && mag >= mean * hotMult)
                    {
                        br.Color = Color.FromArgb(250, OvHot.R, OvHot.G, OvHot.B);
                        g.FillRectangle(br, xR - len - 2f, yHigh, 2f, h);
                    }
                }
            }
            // The outline needs at least two drawn groups. It runs leftward from xR, with a merge
            // width of one group's ticks.
            if (outKeys.Count >= 2)
            {
                Pen posPen = FpPen(GetDeltaPosColor(255), 1f, DashStyle.Solid);
                Pen negPen = FpPen(GetDeltaNegColor(255), 1f, DashStyle.Solid);
                RpDrawStairOutline(g, posPen, negPen, outSign.ToArray(), xR, -1, outKeys,
                    Math.Max(1, (int)(grp * rowTicks)), outTop.ToArray(), outBot.ToArray(), outLen.ToArray());
            }
            g.DrawLine(FpPen(Color.FromArgb(120, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid),
                xR, Math.Max(yTop, (float)clip.Top), xR, Math.Min(yBot, (float)clip.Bottom));
            Font font = OvFont(false, 8f, true, false);
            // The label is drawn only when 84 pixels fit left of xR. The clamped mode (0..3)
            // always indexes the four names.
            if (xR - 84f >= xL + 2f)
            {
                string[] modeNames =
                {
                    Resources.TextResources.Up(), Resources.TextResources.UW(),
                    Resources.TextResources.mE(), Resources.TextResources.me()
                };
                g.DrawString(
                    Resources.TextResources.aHL() + modeNames[mode] + Resources.TextResources.cA()
                        + (grp * rowTicks).ToString() + Resources.TextResources.aO(),
                    font,
                    FpBrush(Color.FromArgb(195, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)),
                    xR - 84f, Math.Max(yTop, (float)clip.Top) + 2f);
            }
        }
        #endregion
    }
}
