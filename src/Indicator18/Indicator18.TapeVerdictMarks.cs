/*
 * Keeps a bounded per-symbol log of tape events and paints them onto the chart. Wave rings and
 * loud verdict heartbeats are recorded into the shared tapeEvents list, where a repeated verdict
 * extends the newest entry instead of adding one. At paint time, DrawTapeCompression merges runs
 * of absorb verdicts into framed episodes, labels their duration, and marks a following break with
 * an arrow. DrawTapeVerdictMarks draws the remaining verdicts and waves as short horizontal bars,
 * gated to cached key-level prices or volume bands. The legend-count helper refreshes its value on
 * a background task, so the chart paint never waits for it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Tick timestamp of the last legend-count refresh, the busy flag (0 or 1) guarding that
        /// refresh, and the count it last stored; all three are read and written through Volatile
        /// or Interlocked.
        /// </summary>
        private long _ovLegendAtTicks;
        private int _ovLegendBusy, _ovLegendCount;
        /// <summary>
        /// Prices from CollectKeyLevels, rebuilt at most every 2s in DrawTapeVerdictMarks; null
        /// when collection threw, which leaves verdicts ungated by key levels.
        /// </summary>
        private double[] keyLevelPrices;
        public int TapeCompressionMinSec;                        // COMPRESS marker floor (seconds)
        private readonly List<PriceBucket> tapeEvents = new List<PriceBucket>();   // wave/verdict log — painted from the chart paint only; bounded at 1200
        private DateTime keyLevelsUpdatedUtc;                    // key-level price cache timestamp (2s cache)
        internal DateTime volumeBandsUpdatedUtc;                 // volume-ridge band cache timestamp
        // --- Tape markers: wave rings + absorption durations (paint-only) ---
        private void TvRecordWave(sbyte dir, bool shrink, double resRatio, long endSec, int secs, long extPt, string sym)
        {
            // Records a wave as Kind 4 when shrinking and Kind 5 otherwise. endSec is a
            // whole-second count turned into UTC ticks, and extPt is a price in ticks that becomes
            // a price through TickSize.
            if (sym == null || dir == 0 || endSec <= 0 || extPt == 0) return;
            sbyte tag = (sbyte)(shrink ? 4 : 5);
            DateTime wUtc = new DateTime(endSec * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            // Dedup scans only the newest 24 entries: the same wave kind and symbol ending within
            // 1s is dropped, so repeated reports of one wave add a single ring.
            for (int dk = tapeEvents.Count - 1; dk >= 0 && dk >= tapeEvents.Count - 24; dk--)
            {
                PriceBucket p = tapeEvents[dk];
                if (p.Kind == tag && p.SymbolName == sym && Math.Abs((p.EndUtc - wUtc).TotalSeconds) < 1.0) return;
            }
            double tk; try { tk = Symbol?.TickSize ?? 0; } catch { tk = 0; }
            if (tk <= 0) return;                                  // no tick size, no marker
            // The start is pushed back at least 1s, so a zero or negative secs still yields a
            // non-empty span; for example, secs=0 gives StartUtc = EndUtc - 1s.
            tapeEvents.Add(new PriceBucket { Kind = tag, StartUtc = wUtc.AddSeconds(-Math.Max(1, secs)), EndUtc = wUtc,
                Price = extPt * tk, Ratio = resRatio, Direction = dir, SymbolName = sym });
            // Dropping index 0 keeps the list at 1200 entries, discarding the oldest; the paint
            // loops rely on list order being insertion order.
            if (tapeEvents.Count > 1200) tapeEvents.RemoveAt(0);
        }
        private void TvRecordVerdict(string tag, bool loud, double ratio, sbyte dir, string sym)
        {
            // Quiet verdicts are ignored. Tags map to Kind 0 for primary, 1 for release, 2 for
            // absorb and 3 for break, matching the Kind checks in both paint methods.
            if (!loud || tag == null || sym == null) return;
            sbyte tc;
            if (tag == Resources.TextResources.PrimaryVerdictTag()) tc = 0; else if (tag == Resources.TextResources.ReleaseVerdictTag()) tc = 1; else if (tag == Resources.TextResources.AbsorbVerdictTag()) tc = 2; else if (tag == Resources.TextResources.BreakVerdictTag()) tc = 3; else tc = -1;
            if (tc < 0) return;                                   // other tags are not verdict heartbeats
            DateTime tn = DateTime.UtcNow;
            double pxv = 0;
            try
            {
                // A failed or missing price leaves pxv at 0. That still lets an existing band
                // extend in time, but it cannot open a new band.
                long last = TapeLastPriceTick(); double ts2 = Symbol?.TickSize ?? 0;
                if (last != 0 && ts2 > 0) pxv = last * ts2;       // the price the marker stamps at
            }
            catch { }
            PriceBucket prev = tapeEvents.Count > 0 ? tapeEvents[tapeEvents.Count - 1] : null;
            // Only the newest entry is checked. Any other event in between, such as a wave or
            // another symbol's verdict, starts a new band even within 20s.
            if (prev != null && prev.Kind == tc && prev.SymbolName == sym && (tn - prev.EndUtc).TotalSeconds < 20)
            {
                prev.EndUtc = tn; prev.Ratio = ratio;             // heartbeat extends the band
                // LowPrice <= 0 means it is unset, so the first real price initialises it; High
                // and Low then widen to cover every stamped price.
                if (pxv > 0) { if (pxv > prev.HighPrice) prev.HighPrice = pxv; if (prev.LowPrice <= 0 || pxv < prev.LowPrice) prev.LowPrice = pxv; }
            }
            else
            {
                if (pxv <= 0) return;
                tapeEvents.Add(new PriceBucket { Kind = tc, StartUtc = tn, EndUtc = tn, Price = pxv,
                    Ratio = ratio, Direction = dir, SymbolName = sym, LowPrice = pxv, HighPrice = pxv });
                if (tapeEvents.Count > 1200) tapeEvents.RemoveAt(0);
            }
        }
        private void DrawTapeCompression(Graphics g, IChartWindow chartWindow)
        {
            // Uses tapeEvents only; the paint reads the log and does no feed work.
            if (tapeEvents.Count == 0) return;                    // paint-time only — no feed work
            IChartWindowCoordinatesConverter cv0 = chartWindow?.CoordinatesConverter;
            if (cv0 == null) return;
            string ts = null; try { ts = Symbol?.Name; } catch { }
            if (ts == null) return;
            double tk = 0; try { tk = Symbol?.TickSize ?? 0; } catch { }
            Rectangle rcTV = chartWindow.ClientRectangle;
            DateTime t0 = cv0.GetTime(rcTV.Left), t1 = cv0.GetTime(rcTV.Right);
            // Minimum episode length in seconds: at least 10, otherwise TapeCompressionMinSec
            // capped by FpLadderFillMaxRows.
            int minSec = Math.Max(10, Math.Min(Indicator18.FpLadderFillMaxRows, TapeCompressionMinSec));
            Font fTV = OvFontMicro;
            Font fTM = OvFont(false, 7.5f, true, false);          // duration mono
            Font fTC = OvFont(false, 8.25f, true, false);         // break badge
            System.Collections.Generic.List<RectangleF> wLab = new System.Collections.Generic.List<RectangleF>(16);
            DateTime _tvNow = DateTime.UtcNow;                    // a still-live absorption band extends to "now"
            int i = 0;
            while (i < tapeEvents.Count)
            {
                PriceBucket e = tapeEvents[i];
                if (e.SymbolName != ts || e.Kind != 2) { i++; continue; }          // absorb verdict band
                int j = i;
                // Zero LowPrice or HighPrice falls back to the stamp price, so an entry that never
                // widened still gives a one-price range.
                double lo = e.LowPrice > 0 ? e.LowPrice : e.Price, hi = e.HighPrice > 0 ? e.HighPrice : e.Price;
                DateTime seg0 = e.StartUtc, segEnd = e.EndUtc;
                // Merges following absorb entries while they are adjacent in the list, on this
                // symbol, and start within 20s of the running end. For example, bands
                // 10:00:00–10:00:15 and 10:00:30–10:00:50 merge into a 50s episode.
                while (j + 1 < tapeEvents.Count)
                {
                    PriceBucket f = tapeEvents[j + 1];
                    if (f.SymbolName != ts || f.Kind != 2) break;                  // only contiguous same-symbol absorb bands
                    if ((f.StartUtc - segEnd).TotalSeconds > 20) break;            // >20s = the heartbeat stopped
                    j++; segEnd = f.EndUtc;
                    double flo = f.LowPrice > 0 ? f.LowPrice : f.Price, fhi = f.HighPrice > 0 ? f.HighPrice : f.Price;
                    if (flo > 0 && flo < lo) lo = flo;
                    if (fhi > hi) hi = fhi;
                }
                double aDurS = (segEnd - seg0).TotalSeconds;
                // Episodes shorter than minSec, or with no usable price, are skipped whole by
                // jumping past the merged run.
                if (aDurS < minSec || hi <= 0) { i = j + 1; continue; }
                bool done = false; DateTime dcUtc = segEnd, endUtc = DateTime.MinValue;
                double breakPx = 0; int breakDir = 0;
                // Only the first later entry of this symbol that ends after the episode decides
                // its outcome. A break sets done, a release sets endUtc, and any other kind, or
                // one starting more than AbsorptionTooLongSec later, leaves the episode
                // unresolved.
                for (int k = j + 1; k < tapeEvents.Count; k++)
                {
                    PriceBucket f = tapeEvents[k];
                    if (f.SymbolName != ts) continue;
                    if (f.EndUtc <= segEnd) continue;                              // stamped before the band's last extend
                    if ((f.StartUtc - segEnd).TotalSeconds > AbsorptionTooLongSec) break;  // too far after the band to resolve it
                    if (f.Kind == 3) { done = true; dcUtc = f.StartUtc > segEnd ? f.StartUtc : segEnd; breakPx = f.Price; breakDir = f.Direction; break; }  // break shows from the decision moment
                    if (f.Kind == 1) endUtc = f.StartUtc > segEnd ? f.StartUtc : segEnd;   // episode released
                    break;
                }
                // An unresolved episode whose last heartbeat is under 45s old counts as live and
                // is drawn up to now. Otherwise it ends at the break, the release, or its own last
                // heartbeat, in that order.
                bool dvO = !done && endUtc == DateTime.MinValue && (_tvNow - segEnd).TotalSeconds < 45;
                DateTime pSettled = dvO ? _tvNow : done ? dcUtc : endUtc != DateTime.MinValue ? endUtc : segEnd;
                // Skips episodes entirely outside the visible time range, then any whose on-screen
                // width is under 3px.
                if (pSettled < t0 || seg0 > t1) { i = j + 1; continue; }
                float lx0 = (float)cv0.GetChartX(seg0), lx1 = (float)cv0.GetChartX(pSettled);
                if (lx1 - lx0 < 3f) { i = j + 1; continue; }               // sub-pixel episode band
                float ltk = (float)(tk > 0 ? tk : 0);
                // Pads the price range by one tick above and below, and forces at least a 3px-tall
                // box by growing it 2px each way.
                float yTop = (float)cv0.GetChartY(hi + ltk), yBot = (float)cv0.GetChartY(lo - ltk);
                if (yBot < yTop) { float tmp = yTop; yTop = yBot; yBot = tmp; }
                if (yBot - yTop < 3f) { yTop -= 2; yBot += 2; }
                float lcL = Math.Max(lx0, rcTV.Left + 1), lcR = Math.Min(lx1, rcTV.Right - 1);
                if (lcR <= lcL) { i = j + 1; continue; }                     // zero visible width within the chart
                Color lc = dvO ? Indicator18.OvWarn : Indicator18.OvTextMuted;
                g.FillRectangle(FpBrush(Color.FromArgb(12, lc.R, lc.G, lc.B)), lcL, yTop, lcR - lcL, yBot - yTop);
                Pen lp = dvO ? FpPen(Color.FromArgb(210, lc.R, lc.G, lc.B), 1.4f, DashStyle.Solid)
                             : FpPen(Color.FromArgb(130, lc.R, lc.G, lc.B), 1f, DashStyle.Dash);
                g.DrawLine(lp, lcL, yTop, lcR, yTop);
                g.DrawLine(lp, lcL, yBot, lcR, yBot);
                g.DrawLine(lp, lcL, yTop, lcL, yBot);
                // A live episode leaves its right edge open, showing it is still running; settled
                // ones are fully boxed and dashed.
                if (!dvO) g.DrawLine(lp, lcR, yTop, lcR, yBot);
                int aSec = (int)Math.Round(aDurS);
                // Formats the rounded duration as minutes plus leftover seconds once it reaches
                // 60s. For example, 135s gives 2 minutes 15 seconds; an exact 120s appends
                // DefaultSymbolName in place of the seconds part.
                string aDur = aSec >= 60 ? (aSec / 60) + Resources.TextResources.MinutesSuffix() + (aSec % 60 > 0 ? (aSec % 60) + Resources.TextResources.SecondsSuffix() : Resources.TextResources.DefaultSymbolName()) : aSec + Resources.TextResources.SecondsSuffix();
                string lText = dvO ? Resources.TextResources.LiveAbsorbPrefix() + aDur : Resources.TextResources.AbsorbPrefix() + aDur;
                Font lf = dvO ? fTM : fTV;
                SizeF lsz = g.MeasureString(lText, lf);
                float lty = yTop - lsz.Height - 1;
                // The label sits above the box unless that would cross the chart top, in which
                // case it goes just below the box.
                if (lty < rcTV.Top + 2) lty = yBot + 1;
                RectangleF lLab = new RectangleF(lcL, lty, lsz.Width, lsz.Height);
                // A label is skipped when it overlaps one already placed in this paint; the box
                // itself is still drawn.
                bool lt = false; for (int dk = 0; dk < wLab.Count; dk++) if (wLab[dk].IntersectsWith(lLab)) { lt = true; break; }
                if (!lt)
                {
                    wLab.Add(lLab);
                    if (dvO) TvMarkBadge(g, lText, lf, lc, lcL + 1, lty, true);
                    else FpCellTextHalo(g, lText, lf, FpBrush(Color.FromArgb(195, lc.R, lc.G, lc.B)), lcL + 1, lty);
                }
                if (done && breakPx > 0 && tk > 0)
                {
                    // Gap in ticks from the edge the break left. For example, an up break at
                    // 100.75 from hi 100.50 with tick 0.25 gives round(0.25/0.25) = 1 tick.
                    double fEdge = breakDir >= 0 ? hi : lo;   // gap counted in ticks from the band edge the break left
                    int gTicks = (int)Math.Round(Math.Abs(breakPx - fEdge) / tk);
                    float mx = (float)cv0.GetChartX(dcUtc);
                    if (mx >= rcTV.Left && mx <= rcTV.Right)
                    {
                        Color dCol = breakDir >= 0 ? GetDeltaPosColor(255) : GetDeltaNegColor(255);
                        // dD points the arrow away from the box: upward from the top edge for up
                        // breaks and downward from the bottom edge otherwise, with the tip 16px
                        // out.
                        float dD = breakDir >= 0 ? -1 : 1;
                        float my = breakDir >= 0 ? yTop : yBot;
                        float tip = my + dD * 16;
                        // A darker triangle slightly larger than the colored one is drawn first,
                        // as an outline behind it.
                        g.FillPolygon(FpBrush(Color.FromArgb(200, 6, 10, 16)), new[] { new PointF(mx, tip + dD * 2), new PointF(mx - 8.5f, my - dD), new PointF(mx + 8.5f, my - dD) });
                        g.FillPolygon(FpBrush(Color.FromArgb(245, dCol.R, dCol.G, dCol.B)), new[] { new PointF(mx, tip), new PointF(mx - 7, my), new PointF(mx + 7, my) });
                        string szTxt = Resources.TextResources.BreakPrefix() + (breakDir >= 0 ? Resources.TextResources.UpArrow() : Resources.TextResources.DownArrow()) + (gTicks > 0 ? Resources.TextResources.GapPrefix() + gTicks.ToString() + Resources.TextResources.TicksSuffix() : Resources.TextResources.DefaultSymbolName());
                        SizeF szs = g.MeasureString(szTxt, fTC);
                        float szW = szs.Width + 6, szH = szs.Height + 2;
                        // The badge is centred on the arrow and placed beyond its tip, above for
                        // up breaks and below for down breaks.
                        float szY = breakDir >= 0 ? tip - szH - 2 : tip + 2;
                        TvMarkBadge(g, szTxt, fTC, dCol, mx - szW / 2, szY, true);
                    }
                }
                i = j + 1;
            }
        }
        // ---- Verdict markers: a band per verdict, painted only near key levels or volume ridges. ----
        private void DrawTapeVerdictMarks(Graphics g, IChartWindow chartWindow)
        {
            if (tapeEvents.Count == 0) return;
            IChartWindowCoordinatesConverter cv = chartWindow?.CoordinatesConverter;
            if (cv == null) return;
            string ts = null; try { ts = Symbol?.Name; } catch { }
            if (ts == null) return;
            Rectangle rcTV = chartWindow.ClientRectangle;
            DateTime t0 = cv.GetTime(rcTV.Left), t1 = cv.GetTime(rcTV.Right);
            Font fTV = OvFontMicro;
            Font fTM = OvFont(false, 7.5f, true, false);
            DateTime _tvNow = DateTime.UtcNow;
            List<RectangleF> labs = new List<RectangleF>(32);
            List<RectangleF> tcs = new List<RectangleF>(128);
            double tk = 0; try { tk = Symbol?.TickSize ?? 0; } catch { }
            // Key-level prices are rebuilt at most every 2s; the timestamp is set first, so a
            // throwing CollectKeyLevels is also not retried for 2s.
            if ((_tvNow - keyLevelsUpdatedUtc).TotalSeconds > 2)            // key-level prices, 2s cache
            {
                keyLevelsUpdatedUtc = _tvNow;
                try { var kl = CollectKeyLevels(); double[] arr = new double[kl.Count]; for (int i = 0; i < kl.Count; i++) arr[i] = kl[i].Price; keyLevelPrices = arr; }
                catch { keyLevelPrices = null; }
            }
            // Verdicts already accepted in this paint, keyed by kind, price and start, used to
            // suppress near-duplicates.
            var _tvDet = new List<(sbyte A, double Pts, DateTime At)>(16);
            foreach (PriceBucket e in tapeEvents)
            {
                if (e.SymbolName != ts) continue;
                if (e.EndUtc < t0 || e.StartUtc > t1) continue;             // outside the render window
                // Kinds 4 and 5 (waves) skip the gate and dedup below and go straight to drawing.
                if (e.Kind <= 3)                                  // only the four state verdicts are heartbeats
                {
                    if (e.Kind == 1 || e.Kind == 3) continue;    // trigger phases are not verdict statuses
                    // Only beats with Ratio at most 0.3 are painted.
                    if (e.Ratio > 0.3) continue;                 // fading verdict beat — not a decision moment
                    // KEY-LEVEL GATE: a verdict is painted only on a key level or a volume ridge band; with neither known it is not gated.
                    bool lEv = false, lOn = false; double lTw = 8 * tk + tk * 1e-6;
                    if (keyLevelPrices != null && keyLevelPrices.Length > 0 && tk > 0) { lEv = true; for (int i = 0; i < keyLevelPrices.Length; i++) if (Math.Abs(e.Price - keyLevelPrices[i]) <= lTw) { lOn = true; break; } }
                    var lBands = _tvLvnBands;
                    // Volume bands count only when refreshed within the last 5 minutes. A verdict
                    // is dropped only when at least one source was checked and none matched.
                    if (!lOn && lBands != null && lBands.Length > 0 && tk > 0 && (_tvNow - volumeBandsUpdatedUtc).TotalMinutes < 5)
                    { lEv = true; for (int i = 0; i < lBands.Length; i++) if (e.Price >= lBands[i].Item1 - lTw && e.Price <= lBands[i].Item2 + lTw) { lOn = true; break; } }
                    if (lEv && !lOn) continue;
                    // Identical verdict at the same ~5 ticks within the inactive threshold of the previous paint is suppressed.
                    if (tk > 0)
                    {
                        bool dup = false;
                        // Same kind within 5 ticks and starting less than ModeInactiveThreshold
                        // minutes after an accepted one counts as a duplicate.
                        for (int i = 0; i < _tvDet.Count; i++) if (_tvDet[i].A == e.Kind && Math.Abs(_tvDet[i].Pts - e.Price) <= 5 * tk && (e.StartUtc - _tvDet[i].At).TotalMinutes < ModeInactiveThreshold) { dup = true; break; }
                        if (dup) continue;
                        _tvDet.Add((e.Kind, e.Price, e.StartUtc));
                    }
                }
                bool lLive = (_tvNow - e.EndUtc).TotalSeconds < 3;
                // A mark is live while its last update is under 3s old. Settled marks spanning
                // under 4s are dropped.
                if (!lLive && (e.EndUtc - e.StartUtc).TotalSeconds < 4) continue;   // too short once settled
                float lx0 = (float)cv.GetChartX(e.StartUtc), lx1 = (float)cv.GetChartX(lLive ? _tvNow : e.EndUtc);
                // lWExt keeps the true width for the label decision before the bar is widened to
                // its 4px minimum.
                float lWExt = lx1 - lx0;
                if (lx1 - lx0 < 4f) lx1 = lx0 + 4f;
                float lyP = (float)cv.GetChartY(e.Price);
                // Marks more than 20px above or below the chart are skipped.
                if (lyP < rcTV.Top - 20 || lyP > rcTV.Bottom + 20) continue;
                if (!lLive)
                {
                    RectangleF hR = new RectangleF(lx0, lyP - 2, lx1 - lx0, 4);
                    // Settled bars are checked for overlap against only the last 64 bars placed,
                    // which bounds the cost per mark; live bars always draw.
                    bool hT = false; int hLo = tcs.Count > 64 ? tcs.Count - 64 : 0;
                    for (int dk = hLo; dk < tcs.Count; dk++) if (tcs[dk].IntersectsWith(hR)) { hT = true; break; }
                    if (hT) continue;
                    tcs.Add(hR);
                }
                // Kinds 0 and 2 use the warning color and Kind 1 the accent; every other kind is
                // colored by direction with the delta colors.
                Color vCol = e.Kind == 0 || e.Kind == 2 ? Indicator18.OvWarn : e.Kind == 1 ? Indicator18.OvAccent : e.Direction >= 0 ? GetDeltaPosColor(255) : GetDeltaNegColor(255);
                int mA = e.IsFaded ? 195 : 240;
                SolidBrush brV = FpBrush(Color.FromArgb(mA, vCol.R, vCol.G, vCol.B));
                // Draws a 3px bar with a taller 4x8 block at the start and a 2x6 tick at the end.
                g.FillRectangle(brV, lx0, lyP - 1.5f, Math.Max(2f, lx1 - lx0), 3);
                g.FillRectangle(brV, lx0 - 1, lyP - 4, 4, 8);
                g.FillRectangle(brV, lx1 - 1, lyP - 3, 2, 6);
                // Labels only bars at least 24px wide, or live ones; _tvNames is indexed directly
                // by Kind.
                if (lWExt >= 24f | lLive)
                {
                    string lText = _tvNames[e.Kind] + (e.Direction > 0 ? Resources.TextResources.UpArrow() : e.Direction < 0 ? Resources.TextResources.DownArrow() : Resources.TextResources.DefaultSymbolName());
                    SizeF lsz = g.MeasureString(lText, fTM);
                    RectangleF lLab = new RectangleF(lx0 - 1, lyP - 18, lsz.Width + 6, lsz.Height + 2);
                    bool lt = false; for (int dk = 0; dk < labs.Count; dk++) if (labs[dk].IntersectsWith(lLab)) { lt = true; break; }
                    if (!lt) { labs.Add(lLab); TvMarkBadge(g, lText, fTM, vCol, lx0 - 1, lyP - 18, !e.IsFaded); }
                }
            }
        }
        // Bottom-right hint attaches beneath the legend (legend count cached).
        private float FpHintAnchorTop(Rectangle chartRect)
        {
            // Defaults to 46px below the chart top. With more than one legend row it moves to 24 +
            // 22 per row; for example, 3 rows gives top + 90.
            float hA = chartRect.Top + 46f;
            int lc = OvLegendCountCached();
            if (lc > 1) hA = chartRect.Top + 24f + lc * 22f;
            return hA;
        }
        internal int OvLegendCountCached()
        {
            long now = DateTime.UtcNow.Ticks;
            // Refreshes once the TTL has passed, and only if the busy flag moves from 0 to 1, so
            // at most one refresh is started at a time.
            if (now - Volatile.Read(ref _ovLegendAtTicks) >= Indicator18.OvLayoutTtlTicks && Interlocked.CompareExchange(ref _ovLegendBusy, 1, 0) == 0)
            {
                var counter = new LegendCounter();
                counter.owner = this;
                // The timestamp is written before the task starts, so calls during the refresh see
                // a fresh time and skip it.
                Volatile.Write(ref _ovLegendAtTicks, now);
                counter.historicalData = HistoricalData;
                // Counting runs on the thread pool; this call returns the count stored so far
                // without waiting.
                _ = Task.Run(counter.UpdateLegendCount);
            }
            return Volatile.Read(ref _ovLegendCount);
        }
    }
}
