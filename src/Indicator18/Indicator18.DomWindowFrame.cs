/*
 * Renders a stand-alone depth-of-market window. Each paint reads the published book snapshot and
 * draws a toolbar, an optional trade tape, an optional flow pane and a price ladder whose columns
 * share the remaining width by measured weight. At the end of the paint the ladder geometry is
 * stored on the form as a DomPanelLayout. DomWinOverlayOk and DomWinDrawXh read that layout later,
 * so they have nothing to work with until a paint has reached its end. DomWinInspKey turns a mouse
 * position into a hover key, and a new key restarts a settle timer. Hit areas and tooltip texts go
 * to the form's rowHitAreas and levelTexts, keyed by small integer ids, and the bar-stats inputs
 * only feed BottomStripReservedHeight.
 */
namespace Indicator18
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Text;
    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// DomWinTape adds this as the 12 px of padding in the dial band height (gaugeH).
        /// </summary>
        private const int DomSvaDiskCap = 12;
        /// <summary>
        /// DateTime ticks per millisecond. DomWinTape multiplies TapeSweepMs by it to get a tick
        /// window.
        /// </summary>
        private const long FlushThreshold = 10000;
        /// <summary>
        /// DomWinTape uses this value as hit-area and tooltip id 23 for sweep-flagged tape rows and
        /// for their header tooltip.
        /// </summary>
        private const int DomFlowEqHeadH = 23;
        private const int DomFlowEqH = 168;
        /// <summary>
        /// DomWinTapeDial uses this as the loop bound over its per-second history, which slot % 600
        /// folds into 600 slots. The form's timeHistory, volumeHistory and priceHistory arrays
        /// therefore need at least 600 entries.
        /// </summary>
        private const int FpLadderFillMaxRows = 600;

        /// <summary>
        /// Master switch for the bar-stats grid. BottomStripReservedHeight returns 0 unless this is
        /// on, the position is Bottom and the module check passes.
        /// </summary>
        [InputParameter("Bar stats grid enabled (per-bar Vol/Delta/MaxD/MinD/V-s/Dur)", sortIndex: 989)]
        public bool BarStatsGridEnabled = false;
        /// <summary>
        /// Each of the show flags below adds exactly one row to the count in
        /// BottomStripReservedHeight.
        /// </summary>
        [InputParameter("Bar stats: show Volume row", sortIndex: 990)]
        public bool BarStatsShowVolume = false;
        [InputParameter("Bar stats: show Delta row", sortIndex: 991)]
        public bool BarStatsShowDelta = false;
        [InputParameter("Bar stats: show Max Delta row", sortIndex: 992)]
        public bool BarStatsShowMaxDelta = false;
        [InputParameter("Bar stats: show Min Delta row", sortIndex: 993)]
        public bool BarStatsShowMinDelta = false;
        [InputParameter("Bar stats: show Vol/Sec row", sortIndex: 994)]
        public bool BarStatsShowVolPerSec = false;
        [InputParameter("Bar stats: show Duration row", sortIndex: 995)]
        public bool BarStatsShowDuration = false;
        /// <summary>
        /// Value 0 is Bottom and 1 is Top. Only 0 makes BottomStripReservedHeight reserve any
        /// space.
        /// </summary>
        [InputParameter("Bar stats grid position", sortIndex: 996, variants: new object[] { "Bottom", 0, "Top", 1 })]
        public int BarStatsPosition = 0;
        [InputParameter("Bar stats: show Delta% row", sortIndex: 1026)]
        public bool BarStatsShowDeltaPct = false;
        [InputParameter("Bar stats: show Cum Delta row (session)", sortIndex: 1027)]
        public bool BarStatsShowCumDelta = false;
        [InputParameter("Bar stats row height px (10-24)", sortIndex: 1029, minimum: 10, maximum: 34, increment: 1, decimalPlaces: 0)]
        public int BarStatsRowHeight = 18;

        /// <summary>
        /// Builds the multi-line tooltip for a decay cell of the ladder. gb is the row's first
        /// tick, step is ticks per row, cur and curTk are the live value and its tick time, and prv
        /// and prvTk are the stored peak. seg[segBase..segBase+segN) lists the parts of the value,
        /// with segOv as an extra entry. DomWinPaint calls it only for the cell under the mouse and
        /// passes gi * 8 as segBase, so each row owns eight slots of the seg array.
        /// </summary>
        private static string DomWinRecTip(string name, string meaning, long gb, int step, double tick, string pxFmt,
            double cur, long curTk, double prv, long prvTk, long nowTk, int resetMs, bool showPrev,
            double[] seg = null, int segBase = 0, int segN = 0, double segOv = 0, int groupMs = 0)
        {
            // Both ages below are measured against this one stamp, so the current and previous
            // durations share the same reference time.
            ClockStamp ago;
            ago.NowTicks = nowTk;
            // Grouped rows show a price range. For example, gb=4000, step=4, tick=0.25 spans 1000
            // to 1000.75.
            string seg0 = (gb * tick).ToString(pxFmt) + (step > 1 ? Resources.TextResources.t() + ((gb + step - 1) * tick).ToString(pxFmt) : Resources.TextResources.DefaultSymbolName());
            var sb = new StringBuilder(200);
            sb.Append(name).Append(Resources.TextResources.aBE()).Append(meaning).Append(Resources.TextResources.aAz()).Append(seg0).Append('\n');
            // A non-positive current value prints placeholder text in place of a number, and the
            // age is then left out as well.
            sb.Append(Resources.TextResources.aBe()).Append(cur > 0 ? DlFmt(cur) + Resources.TextResources.Vq() : Resources.TextResources.t());
            if (cur > 0) sb.Append(Resources.TextResources.aBF()).Append(FormatDuration(curTk, ref ago)).Append(Resources.TextResources.aBf());
            sb.Append('\n');
            // The segment list needs a live value and a slice segBase..segBase+segN that fits
            // inside seg.
            if (seg != null && cur > 0 && segN > 0 && segBase >= 0 && !(segBase + segN > seg.Length))
            {
                // A positive segOv is listed after the normal segments and changes the wording of
                // the header.
                bool hasOv = segOv > 0;
                // The header shows segN. Its wording differs when there is exactly one segment and
                // no extra entry.
                sb.Append(Resources.TextResources.aBG()).Append(segN).Append(hasOv ? Resources.TextResources.Cl() : Resources.TextResources.DefaultSymbolName())
                    .Append(segN == 1 && !hasOv ? Resources.TextResources.aBH() : Resources.TextResources.aBg());
                // Entries are separated by the same resource text. The first entry has no
                // separator in front of it.
                for (int i = 0; i < segN; i++) { if (i > 0) sb.Append(Resources.TextResources.Fa()); sb.Append(DlFmt(seg[segBase + i])); }
                if (hasOv) sb.Append(Resources.TextResources.Fa()).Append(DlFmt(segOv)).Append(Resources.TextResources.aBh());
                sb.Append('\n');
            }
            // The previous line appears only when showPrev is set. A peak of zero or less prints
            // placeholder text with no age.
            if (showPrev) sb.Append(Resources.TextResources.aBI()).Append(prv > 0 ? DlFmt(prv) + Resources.TextResources.aBi() + FormatDuration(prvTk, ref ago) + Resources.TextResources.aBf() : Resources.TextResources.t()).Append('\n');
            // Negative reset times are shown as zero, and milliseconds are shown as seconds.
            sb.Append(showPrev ? Resources.TextResources.aBJ() : Resources.TextResources.DefaultSymbolName()).Append(Resources.TextResources.aBj()).Append(System.Math.Max(0, resetMs) / 1000.0).Append(Resources.TextResources.aBK());
            // Group time in the text is capped at 500 ms.
            sb.Append(seg == null ? Resources.TextResources.DefaultSymbolName() : groupMs > 0 ? Resources.TextResources.aBL() + System.Math.Min(500, groupMs).ToString() + Resources.TextResources.aBl() : Resources.TextResources.aBk());
            return sb.ToString();
        }

        /// <summary>
        /// Draws the linked chart crosshair onto the ladder body: a horizontal line at the matching
        /// row, an optional vertical line and a value label. It reads only the layout that
        /// DomWinPaint stored in f.row. The value from XhGet is handled in ladder tick units: it is
        /// placed with gLo and step, and it is labelled as value times tick size in the price
        /// format.
        /// </summary>
        private void DomWinDrawXh(Graphics g, DomWindowForm f, DomPanelLayout k)
        {
            long utc;
            int kind;
            // Draw only when linking is on, the layout scale is positive and the crosshair kind is
            // 1 to 3.
            if (k == null || !DomChartCrosshairLink || !(k.duu > 0) || !XhGet(out utc, out kind) || kind < 1 || kind > 3)
                return;
            Palette inr = k.duz;
            // These fields were filled at the end of DomWinPaint. A and B are the ladder's left
            // and right x, a is the price column x, b and C are the top and bottom of the row
            // block, and e is the form's lastOwnerKey.
            int lx0 = k.A;
            int xPos = k.a;
            int lx1 = k.B;
            int yT = k.b;
            int yTbody = k.C;
            int xhx = k.e;
            // The clip is saved first, so the intersecting SetClip below only narrows it for this
            // call.
            var sv = g.Clip;
            // Clip to the body band, with at least 1 px each way. The clip is restored in finally
            // even if drawing throws.
            g.SetClip(new Rectangle(lx0, yT, System.Math.Max(1, lx1 - lx0), System.Math.Max(1, yTbody - yT)),
                CombineMode.Intersect);
            try
            {
                // xc is the crosshair ink. The lines, the border and the label text all use it at
                // different alpha values.
                var xc = XhInk(inr, inr.A);
                // Only kind 2 draws the vertical line, and only when its x is inside the body.
                if (kind == 2 && xhx >= lx0 && xhx <= lx1)
                    g.DrawLine(f.GetPen(Color.FromArgb(150, xc.R, xc.G, xc.B), 1f, DashStyle.Dash), xhx, yT, xhx, yTbody);
                // Fractional row index of the crosshair time from the grid origin and step. Row
                // c-1 is drawn at the top.
                double fr = (utc - k.dus) / (double)k.dut;
                // Rows below index d get the extra gap height E. For example, c=10, D=16, fr=3 and
                // no gap gives yH = yT + 104.
                float yH = yT + (float)(((k.c - 1) - fr) * k.D) + k.D * 0.5f +
                    (k.E > 0 && fr < k.d - 0.5 ? k.E : 0);
                // yW is true when the line falls inside the body. It decides between drawing the
                // line and pinning the label to an edge.
                bool yW = yH >= yT && yH <= yTbody;
                // The label uses the same format as the price column, so it reads like a ladder
                // price. Only off-screen values get a prefix.
                string lb = (yW ? Resources.TextResources.DefaultSymbolName() : yH < yT ? Resources.TextResources.aBm() : Resources.TextResources.aBM()) + (utc * k.duu).ToString(k.duv);
                var sz = g.MeasureString(lb, k.duy);
                if (yW)
                    g.DrawLine(f.GetPen(Color.FromArgb(200, xc.R, xc.G, xc.B), 1f, DashStyle.Dash), (float)lx0, yH, (float)lx1, yH);
                // The 6 px of extra width and 2 px of extra height match the text offset of 3 px
                // right and 1 px down used when the string is drawn.
                float bw = (float)sz.Width + 6f;
                float bh = (float)sz.Height + 2f;
                // When a label column exists the box is centred in it; otherwise it sits just
                // right of xPos.
                float bx = k.duw > 0 ? k.dux + System.Math.Max(0f, (k.duw - bw) / 2f) : xPos + 2f;
                // Off-screen times pin the label box to the top or bottom edge, and the label text
                // carries a direction prefix.
                float by = yW ? yH - bh / 2f : yH < yT ? yT + 1f : yTbody - bh - 1f;
                var br = new RectangleF(bx, by, bw, bh);
                // The box is filled with the background colour at alpha 235, so ladder text
                // underneath is almost hidden behind the label.
                g.FillRectangle(f.GetSolidBrush(Color.FromArgb(235, inr.A.R, inr.A.G, inr.A.B)), br);
                g.DrawRectangle(f.GetPen(Color.FromArgb(210, xc.R, xc.G, xc.B), 1f, DashStyle.Solid), br.X, br.Y, br.Width, br.Height);
                g.DrawString(lb, k.duy, f.GetSolidBrush(xc), br.X + 3, br.Y + 1);
            }
            finally
            {
                g.Clip = sv;
            }
        }

        /// <summary>
        /// Maps a mouse pixel to a hover key. It returns long.MinValue for nothing, long.MinValue +
        /// 1 + column in the status row, and (row tick) * 64 + column + 1 in the body. cxI, giI and
        /// stI report the column, the row and whether the status row was hit. For example,
        /// gLo=4000, step=2, giI=3 and cxI=5 give (4000 + 6) * 64 + 6 = 256390. Because column + 1
        /// runs from 1 to 64, keys stay distinct per cell for up to 64 columns.
        /// </summary>
        private static long DomWinInspKey(int mxI, int myI, bool ok, string[] order, float[] colX, float[] colWd,
            int lx0, int lx1, int bodyTop, int bodyBot, int nG, int rowH,
            long gLo, long step, int gapGi, int gapH, int statusTop, int statusH,
            out int cxI, out int giI, out bool stI)
        {
            // These are the outputs for a miss. cxI stays -1 unless a column matches.
            long key = long.MinValue;
            cxI = -1;
            giI = -1;
            stI = false;
            // Column search runs only with a valid layout and the mouse inside the body's
            // horizontal range. Intervals are half-open.
            if (ok && rowH > 0 && nG > 0 && mxI >= lx0 && mxI < lx1)
            for (int j = 0; j < order.Length; j++)
            if (colWd[j] > 0 && mxI >= colX[j] && mxI < colX[j] + colWd[j])
            {
                cxI = j;
                break;
            }
            if (cxI < 0)
                return key;
            // A mouse inside a column but in neither the body nor the status row, for example over
            // the header, returns the empty key with only cxI set.
            string nm = order[cxI];
            if (myI >= bodyTop && myI < bodyBot)
            {
                // The row is found by DomGeoGiAt from the offset below the body top, taking the
                // gap band into account. Results outside 0..nG-1 yield no key.
                giI = DomGeoGiAt(myI - bodyTop, nG, rowH, gapGi, gapH);
                // Header-style columns give no body key.
                bool hdCol = nm == Resources.TextResources.yB() || nm == Resources.TextResources.ya() || nm == Resources.TextResources.yd() || nm == Resources.TextResources.yE();
                if (giI >= 0 && giI < nG && !hdCol)
                    key = (gLo + (long)giI * step) * 64L + cxI + 1;
            }
            else if (myI >= statusTop && myI < statusTop + statusH)
            {
                stI = true;
                // Status-row keys sit just above long.MinValue, which stays reserved for "nothing
                // under the mouse".
                key = long.MinValue + 1L + cxI;
            }
            return key;
        }

        /// <summary>
        /// Decides whether the overlay may be drawn now. It returns false with no layout, while the
        /// mouse is in the dve region (or cyb is set), once the hover has settled, or when cya is
        /// set. f.lastRefreshDeadline is left at the moment the current key will count as settled,
        /// or 0 when nothing is pending.
        /// </summary>
        private bool DomWinOverlayOk(DomWindowForm f)
        {
            // f.row is null until a DomWinPaint has got past its waiting-screen check, because
            // each paint clears it first and only sets it at the end.
            DomPanelLayout k = f.row;
            if (k == null)
                return false;
            // No overlay while the mouse is inside the excluded region or while the cyb flag is
            // set.
            if (!k.dve.IsEmpty && (k.dve.Contains(f.lastSnapFlag, f.lastSnapValue) || f.cyb))
                return false;
            // lastSnapFlag and lastSnapValue act as the mouse x and y here. The remaining
            // arguments are the ladder geometry that DomWinPaint stored in the layout.
            long key = DomWinInspKey(f.lastSnapFlag, f.lastSnapValue, k.dvd, k.dva, k.dvb, k.dvc, k.a, k.B, k.b, k.C, k.c, k.D,
                k.dus, k.dut, k.d, k.E, k.F, k.f,
                out _, out _, out _);
            long nowTicks = DateTime.UtcNow.Ticks;
            // A new key restarts the settle timer. Moving within the same cell or status column
            // does not.
            if (key != f.cve)
            {
                f.cve = key;
                f.cvf = nowTicks;
            }

            // The deadline is cleared every call and set again below only while a hover is still
            // counting down.
            f.lastRefreshDeadline = 0;
            // 4,000,000 ticks is 0.4 s. The hover key must stay unchanged that long before it
            // counts as settled.
            bool settled = key != long.MinValue && nowTicks - f.cvf >= 4000000;
            if (key != long.MinValue && !settled)
                f.lastRefreshDeadline = f.cvf + 4000000;
            // For example, if the key changes at time t, a call at t+0.1 s returns true (unless
            // cya is set) with the deadline at t+0.4 s. A call at t+0.5 s with the same key
            // returns false.
            bool ol = !settled && !f.cya;
            return ol;
        }

        /// <summary>
        /// Draws a small tinted box with an outline and text. Callers move their x by text.Length *
        /// adv + 13, which is the badge width plus a 4 px gap.
        /// </summary>
        private static void DomWinBadge(Graphics g, DomWindowForm f, float x, float y, string text, Color c, bool strong, Font fNum, float adv)
        {
            // Badge width grows with character count at adv per character plus 9 px; height is
            // fixed at 13 px.
            float bw = text.Length * adv + 9f;
            float bh = 13f;
            // strong raises the fill alpha from 36 to 62 and the border alpha from 125 to 210. For
            // example, 3 characters at adv=7 give a box 30 px wide.
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(strong ? 62 : 36, c.R, c.G, c.B)), x, y, bw, bh);
            g.DrawRectangle(f.GetPen(Color.FromArgb(strong ? 210 : 125, c.R, c.G, c.B), 1f, DashStyle.Solid), x, y, bw, bh);
            // The text is inset 4 px from the left and 0.5 px from the top of the box.
            g.DrawString(text, fNum, f.GetSolidBrush(c), x + 4, y + 0.5f);
        }

        /// <summary>
        /// Runs the size alert when the tape pane is hidden. DomWinPaint calls it only in that
        /// case, and when the pane is shown DomWinTape runs the same check itself, so a frame uses
        /// one path or the other.
        /// </summary>
        private void DomWinTapeAlert(DomWindowForm f, DomWindowConfig cfg)
        {
            // At least 5 rows are requested, or cfg.F when that is larger.
            int n = DomTapeSnapshot(System.Math.Max(5, cfg.F), out var rows);
            DomWinTapeAlertRows(f, cfg, rows, n);
        }

        /// <summary>
        /// Checks the newest tape rows against cfg.TapeAlertSize and posts one status message for
        /// the largest qualifying trade. rows[i].A is the trade's UTC tick time (the tape draws it
        /// as a clock), so f.cuv holds the time of the newest row already examined.
        /// </summary>
        private static void DomWinTapeAlertRows(DomWindowForm f, DomWindowConfig cfg, TapeEntry[] rows, int n)
        {
            // An empty snapshot returns before the baseline is touched, so the next non-empty call
            // still compares against the old baseline.
            if (n <= 0)
                return;
            long count2 = rows[0].A;
            // A zero baseline means nothing has been seen yet. The first call only records the
            // newest A, so the existing backlog never alerts.
            if (f.cuv == 0)
            {
                f.cuv = count2;
            }
            else
            {
                double best = 0;
                int side = 0;
                // Rows run newest first. The scan stops at the first row not newer than the last
                // seen A, so each trade is considered once.
                for (int i = 0; i < n && rows[i].A > f.cuv; i++)
                    if (rows[i].cqd >= cfg.TapeAlertSize && rows[i].cqd > best)
                    {
                        best = rows[i].cqd;
                        // The sign of cqc gives the side word in the message. Zero gives neither
                        // side's text.
                        side = rows[i].cqc;
                    }

                // The baseline advances even when no row met the threshold, so older trades are
                // not rescanned.
                f.cuv = count2;
                // If no row qualified, no message is posted.
                if (best <= 0)
                    return;
                f.ShowStatus(Resources.TextResources.aBN() + DlFmt(best) +
                    (side > 0 ? Resources.TextResources.aBO() : side < 0 ? Resources.TextResources.aBn() : Resources.TextResources.DefaultSymbolName()));
                // cfg.m adds the system exclamation sound to the status message.
                if (cfg.m) {
                    // A failure to play the sound is ignored so the status alert still stands.
                    try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                }
            }
        }

        /// <summary>
        /// Draws a half-circle gauge of the tape effort ratio ea/eb over cfg.TapeDialSec. It keeps
        /// a ten-minute history of per-second maxima, scales the ratio by a peak that f.elements
        /// tracks over that history, and eases the needle toward the scaled target across frames.
        /// It also registers hit area 760 with a cached tooltip.
        /// </summary>
        private void DomWinTapeDial(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, Rectangle band, int r, Font fSmall, float lh)
        {
            long now = DateTime.UtcNow.Ticks;
            // A title change clears the dial history and peak state, so peaks from the previous
            // title do not carry over.
            string title = cfg.Symbol2 ?? Resources.TextResources.DefaultSymbolName();
            if (!string.Equals(f.ctw, title, StringComparison.Ordinal))
            {
                f.ctw = title;
                Array.Clear(f.volumeHistory, 0, f.volumeHistory.Length);
                Array.Clear(f.timeHistory, 0, f.timeHistory.Length);
                f.elements.Reset();
            }

            // Only the two integer outputs of DomTapeEffort are used. eb is floored at 1, so eb=0
            // cannot divide by zero. For example, ea=45 and eb=30 give frac=1.5.
            DomTapeEffort(cfg.TapeDialSec, out _, out _, out _, out int ea, out int eb);
            double frac = (double)ea / System.Math.Max(1, eb);
            // Slot is whole seconds since DateTime.MinValue. Folding it into 600 indexes keeps a
            // ten-minute ring, and the stored slot number marks an index as stale when a new
            // second lands on it.
            long slot = now / 10000000L;
            int si = (int)(slot % 600L);
            // The first sample in a second replaces the stale value. Later samples in that second
            // only raise it, so each slot holds the per-second maximum.
            if (f.timeHistory[si] != slot)
            {
                f.timeHistory[si] = slot;
                f.volumeHistory[si] = (float)frac;
            }
            else if (frac > f.volumeHistory[si])
            {
                f.volumeHistory[si] = (float)frac;
            }

            int cnt = 0;
            // The loop bound equals the 600-slot ring size. Slots older than 600 s or empty are
            // left out of the peak input.
            for (int i = 0; i < FpLadderFillMaxRows; i++)
                if (f.timeHistory[i] > 0L && slot - f.timeHistory[i] < 600L && f.volumeHistory[i] > 0f)
                    f.priceHistory[cnt++] = f.volumeHistory[i] * ModeTransitionDelta;
            // The history values are multiplied by ModeTransitionDelta for the tracker and divided
            // back afterwards, so pk is in the same units as frac.
            double pk = f.elements.Update(f.priceHistory, cnt, now) / ModeTransitionDelta;
            // The negated test also catches NaN. A missing or zero peak falls back to 0.5, which
            // keeps the division below finite.
            if (!(pk > 0))
                pk = 0.5;
            // The arc centre is placed so that the top of the half circle sits 6 px below the band
            // top.
            float cx = band.X + band.Width / 2f;
            float cy = band.Y + 6f + r;
            // For example, frac=1.5 with pk=3 gives a target of 0.5, and any frac above pk pins
            // the target at 1.
            float target = (float)System.Math.Max(0, System.Math.Min(1, frac / pk));
            // A negative needle value or a zero timestamp marks a fresh state. The needle then
            // jumps straight to the target with no easing.
            if (f.cua < 0 || f.cub == 0)
            {
                f.cua = target;
                f.cub = now;
            }
            else
            {
                // Elapsed time is capped at 1 s, so a long pause cannot overshoot.
                double dt = System.Math.Max(0, System.Math.Min(1, (now - f.cub) / 1e7));
                // Exponential approach with a 0.3 s time constant. After 0.1 s the needle covers
                // about 28% of the remaining gap.
                f.cua = (float)(f.cua + (target - f.cua) * (1 - Math.Exp(-dt / 0.3)));
                // The timestamp is taken on every frame, so dt is always the time since the
                // previous paint.
                f.cub = now;
            }

            // Keep repainting until the needle is within 0.002 of its target.
            f.forceRedraw = System.Math.Abs(target - f.cua) > 0.002f;
            float shown = f.cua;
            var sm = g.SmoothingMode;
            // Anti-aliasing is switched on only for the arc and the needle. The caller's mode is
            // restored in finally.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                var arc = new RectangleF(cx - r, cy - r, 2f * r, 2f * r);
                // In GDI+ a sweep from 180° through 180° with y pointing down traces the upper
                // half circle, left to right.
                g.DrawArc(f.GetPen(Color.FromArgb(90, pal.B.R, pal.B.G, pal.B.B), 3f, DashStyle.Solid), arc, 180f, 180f);
                // The live arc sweeps 180° times shown. For example, shown=0.5 fills the quarter
                // from the left end up to the top.
                if (shown > 0.002f)
                    g.DrawArc(f.GetPen(Color.FromArgb(220, pal.D.R, pal.D.G, pal.D.B), 3f, DashStyle.Solid), arc, 180f, 180f * shown);
                for (int i = 0; i <= 4; i++)
                {
                    // Five tick marks from π to 2π fall at the left end, the quarter points, the
                    // top and the right end of the arc.
                    double ang = Math.PI * (1 + i / 4.0);
                    float ca = (float)Math.Cos(ang);
                    float sn = (float)Math.Sin(ang);
                    g.DrawLine(f.GetPen(pal.c, 1f, DashStyle.Solid), cx + ca * (r - 6f), cy + sn * (r - 6f), cx + ca * (r + 2f), cy + sn * (r + 2f));
                }

                // An angle of π(1 + shown) points the needle left at 0, straight up at 0.5 and
                // right at 1, because sin is negative above the centre when y points down.
                double an = Math.PI * (1 + shown);
                float na = (float)Math.Cos(an);
                float ns = (float)Math.Sin(an);
                g.DrawLine(f.GetPen(pal.b, 2f, DashStyle.Solid), cx, cy, cx + na * (r - 8f), cy + ns * (r - 8f));
                g.FillEllipse(f.GetSolidBrush(pal.b), cx - 3f, cy - 3f, 6f, 6f);
            }
            finally
            {
                g.SmoothingMode = sm;
            }

            // The value under the needle uses a bold font 3 pt larger than the window font.
            // DomWinTape measures the same font when it sizes the band.
            var bf = f.GetFont(true, cfg.B + 3f, true);
            // Ratios of 100 or more are shown as whole numbers. Smaller ones use a format from the
            // resources.
            string top = frac >= 100 ? ((int)System.Math.Round(frac)).ToString() : frac.ToString(Resources.TextResources.ad());
            SizeF ts = g.MeasureString(top, bf);
            float digitY = cy + 1f;
            // bases centres one small-text line within the height of the big digits, so the side
            // labels line up with the value.
            float bases = digitY + (ts.Height - lh) / 2f;
            g.DrawString(top, bf, f.GetSolidBrush(pal.b), cx - ts.Width / 2f, digitY);
            string peak = pk < ModeTransitionDelta ? pk.ToString(Resources.TextResources.af()) : ((int)System.Math.Round(pk)).ToString();
            // The left label is drawn past the left end of the arc, and the peak text is
            // right-aligned just past the right end.
            g.DrawString(Resources.TextResources.aF(), fSmall, f.GetSolidBrush(pal.c), cx - r - 3f, bases);
            float pw = g.MeasureString(peak, fSmall).Width;
            g.DrawString(peak, fSmall, f.GetSolidBrush(pal.c), cx + r + 3f - pw, bases);
            // When ea is 0 the configured TapeDialSec is shown in place of eb.
            string count2 = Resources.TextResources.aBo() + (ea == 0 ? cfg.TapeDialSec : eb).ToString() + Resources.TextResources.an();
            float cw = g.MeasureString(count2, fSmall).Width;
            g.DrawString(count2, fSmall, f.GetSolidBrush(pal.c), cx - cw / 2f, digitY + ts.Height);
            // The signature mixes the window length with the rounded peak, so the tooltip string
            // is rebuilt only when either changes.
            long sig = cfg.TapeDialSec * 1000003L + (long)System.Math.Round(pk * ModeTransitionDelta);
            if (f.ctz != sig)
            {
                f.ctz = sig;
                f.cty = Resources.TextResources.aBP() + cfg.TapeDialSec.ToString() + Resources.TextResources.aBp() + peak + Resources.TextResources.aBQ();
            }
            // The band rectangle takes id 760. Its text is assigned on every frame, even though
            // the string itself only changes with the signature.
            f.rowHitAreas.Add((band, 760));
            f.levelTexts[760] = f.cty;
        }

        /// <summary>
        /// Draws the trade tape pane. It sizes the rows and the optional dial, takes a snapshot big
        /// enough to fill the pane, runs the size alert and flags sweep groups. It then draws the
        /// header and filter text, the dial, the column titles and the clipped rows. Tooltips go to
        /// hit ids 22, 23 and 25.
        /// </summary>
        private void DomWinTape(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, Rectangle rect,
            Font fSmall, Font fNum, Color bull, Color bear, int headH, float adv, float padL, int pxChars, bool arrow)
        {
            // k carries the Graphics (A), the title font (ezk) and the title baseline (ezl) into
            // DrawRightText by ref.
            TapeDrawState k = default;
            k.A = g;
            float lh = k.A.MeasureString(Resources.TextResources.vI(), fSmall).Height;
            // Tape rows are the measured text height rounded up plus 1 px.
            int rowH = (int)System.Math.Ceiling(lh) + 1;
            // The title row font is 1.5 pt smaller than the window font, but never under 7.5 pt.
            k.ezk = f.GetFont(false, System.Math.Max(7.5f, cfg.B - 1.5f), false);
            float sLh = k.A.MeasureString(Resources.TextResources.vI(), k.ezk).Height;
            // The title row gets 3 px of padding above its text height.
            int sRowH = (int)System.Math.Ceiling(sLh) + 3;
            // Dial height is half the usable width, clamped to 26..60 px. gaugeH adds the label
            // lines and 12 px of padding.
            int dialH = cfg.W ? (int)System.Math.Max(26f, System.Math.Min(60f, (rect.Width - 24f) / 2f)) : 0;
            float dialLh = cfg.W ? k.A.MeasureString(Resources.TextResources.WQ(), f.GetFont(true, cfg.B + 3f, true)).Height : 0f;
            int gaugeH = cfg.W ? dialH + (int)System.Math.Ceiling(dialLh) + (int)System.Math.Ceiling(lh) + DomSvaDiskCap : 0;
            // The row count fits what remains below the header, gauge and column-title row. The
            // snapshot requests at least 5 rows and at least cfg.F.
            int maxRows = rowH > 0 ? (int)((rect.Height - headH - gaugeH - sRowH - 6f) / rowH) : 0;
            // On a tiny pane maxRows can be zero or negative. The outer Max still asks for at
            // least 5 rows.
            int n = DomTapeSnapshot(System.Math.Max(5, System.Math.Max(cfg.F, maxRows)), out TapeEntry[] rows);
            // The alert runs here when the pane is visible. DomWinPaint skips its own alert call
            // in that case.
            if (cfg.TapeAlertSize > 0)
                DomWinTapeAlertRows(f, cfg, rows, n);

            // flood holds the side sign of the sweep group for each flagged row and 0 for every
            // other row.
            int[] flood = null;
            // Sweep detection needs a level threshold and at least two rows.
            if (cfg.TapeSweepLevels > 0 && n > 1)
            {
                flood = new int[n];
                // TapeSweepMs is in milliseconds. Multiplying by 10,000 converts it to DateTime
                // ticks, so 150 ms becomes 1,500,000.
                long jt = cfg.TapeSweepMs * FlushThreshold;
                for (int i = 0; i < n; i++)
                {
                    // Rows already flagged are skipped as group starts. An unflagged row inside an
                    // earlier group can still start a group of its own.
                    if (rows[i].cqc == 0 || flood[i] != 0)
                        continue;

                    long levelHigh = rows[i].a;
                    long levelLow = rows[i].a;
                    int end = i;
                    // A group extends only over consecutive rows on the same side, each within the
                    // window measured from the group's first row, not from the previous row.
                    while (end + 1 < n && rows[end + 1].cqc == rows[i].cqc &&
                           rows[i].A - rows[end + 1].A <= jt)
                    {
                        end++;
                        levelHigh = System.Math.Max(levelHigh, rows[end].a);
                        levelLow = System.Math.Min(levelLow, rows[end].a);
                    }

                    // Level span counts both ends, so a group covering a = 100, 101 and 102 spans
                    // 3 and is flagged when TapeSweepLevels is 3.
                    if (levelHigh - levelLow + 1 >= cfg.TapeSweepLevels)
                        for (int j = i; j <= end; j++)
                            flood[j] = rows[i].cqc;
                }
            }

            k.A.FillRectangle(f.GetSolidBrush(pal.A), rect);
            // The header band is drawn over the pane background, with a faint separator line along
            // its bottom edge.
            k.A.FillRectangle(f.GetSolidBrush(pal.a), rect.X, rect.Y, rect.Width, headH);
            k.A.DrawLine(f.GetPen(Color.FromArgb(120, pal.B.R, pal.B.G, pal.B.B), 1f, DashStyle.Solid),
                rect.X, rect.Y + headH - 1, rect.Right, rect.Y + headH - 1);
            k.A.DrawLine(f.GetPen(pal.B, 1f, DashStyle.Solid), rect.Right - 1, rect.Y, rect.Right - 1, rect.Bottom); // column divider
            // The header tooltip text is rebuilt only when the window setting changes.
            if (f.ctq != cfg.f) (f.ctq, f.cto) = (cfg.f,
                cfg.f > 0 ? Resources.TextResources.aBR() + cfg.f.ToString() + Resources.TextResources.aBr() : Resources.TextResources.aBq());
            // The signature packs the level count and the window, so the tooltip is rebuilt when
            // either changes. For example, 3 levels and 150 ms give 3000159.
            long thSig = cfg.TapeSweepLevels * 1000003L + cfg.TapeSweepMs;
            if (f.ctr != thSig) (f.ctr, f.ctp) = (thSig,
                Resources.TextResources.aBS() + cfg.TapeSweepLevels.ToString() + Resources.TextResources.aBs() + cfg.TapeSweepMs.ToString() + Resources.TextResources.aBT());
            // Header text is centred vertically in headH.
            float hty = rect.Y + (headH - lh) / 2f;
            // wv joins a window part when cfg.f is positive and a minimum-size part when
            // TapeMinSize is positive. The joining text is added only when both are present.
            string wv = (cfg.f > 0 ? Resources.TextResources.aBt() + cfg.f.ToString() + Resources.TextResources.Xa() : Resources.TextResources.DefaultSymbolName()) +
                        (cfg.TapeMinSize > 0 ? (cfg.f > 0 ? Resources.TextResources.aB() : Resources.TextResources.DefaultSymbolName()) + Resources.TextResources.aBU() + DlFmt(cfg.TapeMinSize) : Resources.TextResources.DefaultSymbolName());
            float plW = wv.Length > 0 ? k.A.MeasureString(wv, fSmall).Width : 0;
            float lblW = k.A.MeasureString(Resources.TextResources.xS(), fSmall).Width;
            // The label is drawn only if it and the filter text both fit within the header.
            if (6 + lblW + 4 + plW <= rect.Width - 7)
            {
                k.A.DrawString(Resources.TextResources.xS(), fSmall, f.GetSolidBrush(pal.C), rect.X + 6, hty);
                // Hit area 25 covers the label plus 2 px on each side.
                f.rowHitAreas.Add((new Rectangle((int)(rect.X + 4), rect.Y, (int)System.Math.Ceiling(lblW) + 4, headH), 25));
                f.levelTexts[25] = Resources.TextResources.aBu();
            }

            if (wv.Length > 0)
            {
                // The filter text is right-aligned 7 px from the pane edge, but never starts left
                // of the pane's x + 2.
                float plX = System.Math.Max(rect.X + 2f, rect.Right - 7 - plW);
                // Filter text that would overflow is clipped to the header instead of being moved.
                if (plX + plW > rect.Right - 2f)
                {
                    var ck = k.A.Clip;
                    k.A.SetClip(new RectangleF(rect.X + 1f, rect.Y, rect.Width - 3, headH), CombineMode.Intersect);
                    try { k.A.DrawString(wv, fSmall, f.GetSolidBrush(pal.c), plX, hty); }
                    finally { k.A.Clip = ck; }
                }
                else
                    k.A.DrawString(wv, fSmall, f.GetSolidBrush(pal.c), plX, hty);

                // Hit area 22 covers only the part of the filter text that lies inside the pane.
                f.rowHitAreas.Add((new Rectangle((int)plX, rect.Y, System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Min(plW, rect.Right - plX))), headH), 22));
            }

            // DomTapeLayout places the tape columns between the inner margins. v holds their right
            // edges and tick positions, which both the titles and the rows use.
            FloatBounds v = DomTapeLayout(rect.X + 6 + padL, rect.Right - 7 - padL, adv, pxChars, arrow);
            if (cfg.W)
            {
                // A dial failure is swallowed so the tape still renders.
                try
                {
                    // The dial band starts right under the header and spans the gaugeH reserved
                    // earlier.
                    DomWinTapeDial(k.A, f, cfg, pal, new Rectangle(rect.X + 1, rect.Y + headH, rect.Width - 3, gaugeH), dialH, fSmall, lh);
                }
                catch
                {
                }
            }

            // The column title row sits below the header and the dial band.
            float head2Y = rect.Y + headH + gaugeH;
            k.ezl = head2Y + (sRowH - sLh) / 2f;
            BrushHolder2 k2;
            k2.A = f.GetSolidBrush(pal.c);
            // The extra title at arrR - 2 appears only when the layout reports a positive dur.
            if (v.dur > 0) k.A.DrawString(Resources.TextResources.aBV(), k.ezk, k2.A, v.arrR - 2, k.ezl);
            // DrawRightText draws each title right-aligned between the two given x values.
            DrawRightText(Resources.TextResources.aBv(),
                v.arrTickRel, v.arrTickRel - pxChars * adv, ref k, ref k2);
            DrawRightText(Resources.TextResources.aBW(), v.pxTickRel, v.pxTickRel - 4 * adv, ref k, ref k2);
            DrawRightText(Resources.TextResources.WV(), v.qtyR, v.pxR, ref k, ref k2);
            // Hit area 22 also covers the right part of the title row, from pxR to the pane edge.
            f.rowHitAreas.Add((new Rectangle((int)v.pxR, (int)head2Y, System.Math.Max(1, rect.Right - 1 - (int)v.pxR), sRowH), 22));
            k.A.DrawLine(f.GetPen(Color.FromArgb(MicroLogHeartbeatIntervalSec, pal.B.R, pal.B.G, pal.B.B), 1f, DashStyle.Solid),
                rect.X + 4, head2Y + sRowH - 1, rect.Right - 5, head2Y + sRowH - 1);
            // Id 22 shows the window tooltip. Id 23 gets the sweep tooltip only in frames where
            // sweep detection ran.
            f.levelTexts[22] = f.cto;
            if (flood != null)
                f.levelTexts[DomFlowEqHeadH] = f.ctp;
            // bBs and bBa are the buy and sell inks for rows on the plain background.
            OvInkPairOn(bull, bear, pal.A, out Color bBs, out Color bBa);
            // Ink for flooded rows is picked against the tinted fill they sit on, not the plain
            // background.
            OvInkPairOn(bull, bear, OvOver(Color.FromArgb(38, bull.R, bull.G, bull.B), pal.A), out Color bFs, out Color _);
            OvInkPairOn(bull, bear, OvOver(Color.FromArgb(38, bear.R, bear.G, bear.B), pal.A), out Color _, out Color cBa);
            // The first row starts 2 px below the title row.
            float y = head2Y + sRowH + 2;
            int drawn = 0;
            bool iEq = false;
            var sv = k.A.Clip;
            // The clip keeps the rows inside the pane below the titles and is restored in finally.
            k.A.SetClip(new Rectangle(rect.X + 1, (int)y - 1, rect.Width - 2, rect.Bottom - (int)y), CombineMode.Intersect);
            try
            {
                // Stop when the next row would not fit. Rows below the size filter are skipped
                // without using space.
                for (int i = 0; i < n && y + rowH <= rect.Bottom - 2; i++)
                {
                    TapeEntry r2 = rows[i];
                    if (r2.cqd < cfg.TapeMinSize)
                        continue;
                    // ink is the side colour used for the flood tint. ea2 is the text colour,
                    // taken from the pair that matches the row's background.
                    Color ink = r2.cqc > 0 ? bull : r2.cqc < 0 ? bear : pal.C;
                    bool flooded = flood != null && flood[i] != 0;
                    Color ea2 = r2.cqc > 0 ? flooded ? bFs : bBs : r2.cqc < 0 ? flooded ? cBa : bBa : pal.C;
                    if (flooded)
                    {
                        k.A.FillRectangle(f.GetSolidBrush(Color.FromArgb(38, ink.R, ink.G, ink.B)), (float)(rect.X + 1), y, (float)(rect.Width - 2), (float)rowH);
                        // The id 23 hit area on a flooded row stops at pxR, so it does not overlap
                        // the id 22 area on the right.
                        f.rowHitAreas.Add((new Rectangle(rect.X + 1, (int)y, System.Math.Max(1, (int)v.pxR - rect.X - 2), rowH), DomFlowEqHeadH));
                    }

                    // A tag appears only when cqe is above 1, and it is drawn with a prefix.
                    string tag = r2.cqe > 1 ? Resources.TextResources.WV() + r2.cqe.ToString() : null;
                    string price = DlFmt(r2.cqd);
                    // a is a tick key, so multiplying it by cfg.Tick gives a price-scale value.
                    string vol = (r2.a * cfg.Tick).ToString(Resources.TextResources.Db());
                    // DomTapeRowX places each field from its text length and reports which fields
                    // fit. Fields that do not fit are skipped for that row.
                    DomTapeRowX(in v, adv, padL, tag?.Length ?? 0, price.Length, vol.Length, arrow, out float tagX, out float priceX, out bool wantPrice, out float volX, out bool wantV, out float arrowX, out bool wantA, out float tmX, out int clockW);
                    if (tag != null)
                    {
                        k.A.DrawString(tag, fNum, f.GetSolidBrush(ea2), tagX, y);
                        // iEq records that at least one tag was drawn, so the tag column gets a
                        // hit area after the loop.
                        iEq = true;
                    }

                    if (wantPrice)
                        k.A.DrawString(price, fNum, f.GetSolidBrush(ea2), priceX, y);
                    if (wantV)
                        k.A.DrawString(vol, fNum, f.GetSolidBrush(ea2), volX, y);
                    // The direction arrow is drawn only on flooded rows. Its shape follows the
                    // sign of the group's side.
                    if (wantA && flooded)
                        k.A.DrawString(flood[i] > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS(), fNum, f.GetSolidBrush(ea2), arrowX, y);
                    if (clockW > 0)
                        k.A.DrawString(new DateTime(r2.A, DateTimeKind.Utc).ToLocalTime().ToString(clockW == 8 ? Resources.TextResources.cv() : Resources.TextResources.Xb()), fNum, f.GetSolidBrush(pal.c), tmX, y);
                    y += rowH;
                    drawn++;
                }

                // If no row was drawn, one message is shown when the snapshot was empty, and
                // otherwise one that names TapeMinSize.
                if (drawn == 0)
                    k.A.DrawString(n == 0 ? Resources.TextResources.Xc() : Resources.TextResources.XC() + DlFmt(cfg.TapeMinSize), fSmall, f.GetSolidBrush(pal.c), rect.X + 4, y);
            }
            finally
            {
                k.A.Clip = sv;
            }

            // The tag hit area spans from the title row down to the last drawn row.
            if (iEq)
                f.rowHitAreas.Add((new Rectangle((int)v.pxR, (int)(head2Y + sRowH), System.Math.Max(1, rect.Right - 1 - (int)v.pxR), System.Math.Max(1, (int)(y - head2Y - sRowH))), 22));
        }

        /// <summary>
        /// One frame of the DOM window: toolbar, optional tape and flow panes, column headers, the
        /// ladder rows of the published book and the status row. The layout is left on the form
        /// for the mouse handlers and the crosshair overlay.
        /// </summary>
        private void DomWinPaint(Graphics g, Rectangle rect, DomWindowForm f)
        {
            // A null config still paints. The snapshot is then null and the waiting-text branch
            // returns early, so later code can use cfg without checks.
            DomWindowConfig cfg = DomWinCfgForPaint(_domWinCfg);
            if (cfg != null) f.SetTopMost(cfg.AlwaysOnTop);
            Palette pal = DomWinPalette(DomWindowTheme);
            long now = DateTime.UtcNow.Ticks;
            // All hit lists are rebuilt every frame. Clearing f.row means hover and crosshair code
            // see no layout until this paint reaches its end.
            f.rowHitAreas.Clear(); f.levelTexts.Clear(); f.labelRects.Clear(); f.labelRectsWithIndex.Clear(); f.ladderHitAreas.Clear();
            f.sliderRects.Clear(); f.sliderValueRects.Clear(); f.tapeGripRect = f.flowGripRect = Rectangle.Empty; f.row = null; f.ladderRowCount = 0;
            // forceRedraw starts false here. The tape dial and the status message set it again
            // when they need further frames.
            f.lastTickCheck = now; f.lastConfigRevision = _domWinCfgRev; f.lastMarkRevision = System.Threading.Volatile.Read(ref _domMarkRev); f.forceRedraw = false;
            g.FillRectangle(f.GetSolidBrush(pal.A), rect);
            float pt = cfg != null ? cfg.B : DomWindowFontPt; f.fontSize = pt;
            Font fTxt = f.GetFont(false, pt, false), fSmall = f.GetFont(false, Math.Max(6.5f, pt - 1.5f), false), fNum = f.GetFont(true, pt, false), fNumB = f.GetFont(true, pt, true);
            float lh = g.MeasureString(Resources.TextResources.vI(), fTxt).Height, slh = g.MeasureString(Resources.TextResources.vI(), fSmall).Height;
            // The toolbar gets 12 px of padding around the text height, and the header and status
            // rows get 6 px around the small text height.
            int barH = (int)Math.Ceiling(lh) + 12, headH = (int)Math.Ceiling(slh) + 6, statusH = (int)Math.Ceiling(slh) + 6;
            DomSnapshot s = cfg != null ? DomPublishIfDirty() : null;
            f.snapshot = s;
            // Without a tick size, levels or a price window, only the waiting text is drawn. A
            // closed reason from DomWinClosedWhy replaces it when available.
            if (s == null || s.tick <= 0 || s.levelCount <= 0 || s.wLo == long.MinValue)
            {
                string head = Resources.TextResources.FlowWaitingText(), body = null, sub = null;
                if (DomWinClosedWhy(out string ch, out string cb, out string cs)) { head = ch; body = cb; sub = cs; }
                float ty = rect.Y + rect.Height / 3f;
                // Up to three non-empty lines are drawn, starting a third of the way down the
                // window.
                foreach (var line in new[] { head, body, sub })
                    if (!string.IsNullOrEmpty(line)) { g.DrawString(line, fTxt, f.GetSolidBrush(pal.C), rect.X + 10, ty); ty += lh + 2; }
                return;
            }
            double tick = s.tick;
            // Counts decimals until the tick becomes an integer, with at most 6. For example, 0.25
            // → 2.5 → 25 gives 2, so pxFmt is F2.
            int dec = 0; for (double t0 = tick; dec < 6 && Math.Abs(t0 - Math.Round(t0)) > 1e-9; t0 *= 10) dec++;
            string pxFmt = "F" + dec;
            Color bull = GetBullishColor(255), bear = GetBearishColor(255);
            // rowH comes straight from cfg.a. step is forced to at least 1 tick per row, which
            // keeps the divisions below safe.
            int rowH = cfg.a, step = Math.Max(1, cfg.d);
            // Last print, else the middle of the best bid and ask, is the reference tick.
            long last = long.MinValue;
            // The & (DOM_TAPE_N - 1) wrap needs DOM_TAPE_N to be a power of two. The newest entry
            // sits just before _dtHead.
            lock (_domLock) if (_dtCount > 0) last = _tapeTradeKeys[(_dtHead - 1) & (DOM_TAPE_N - 1)];
            // bb and ba act as the best bid and best ask keys. long.MinValue and long.MaxValue
            // mark a missing side.
            long bb = s.afterRange, ba = s.closeRange;
            // For example, with no trade, bb=4000 and ba=4002 give 4001. With neither side
            // present, the middle of the snapshot window is used.
            long refTk = last != long.MinValue ? last : bb != long.MinValue && ba != long.MaxValue ? (bb + ba) / 2 : s.wLo + s.levelCount / 2;
            if (DomMboSegments) DomMboPoll(s.wLo, s.levelCount, tick, true, s);
            if (cfg.n || cfg.o || cfg.P || cfg.PosPnlTicks) f.RefreshPositionStats(cfg.Symbol2);
            // With the tape pane on, DomWinTape runs the alert itself.
            if (!cfg.TapePanel && cfg.TapeAlertSize > 0) DomWinTapeAlert(f, cfg);
            DomFeedDiag(cfg.Z, s);
            // Toolbar: symbol, last price, change, badges on the left; switches on the right.
            g.FillRectangle(f.GetSolidBrush(pal.a), rect.X, rect.Y, rect.Width, barH);
            g.DrawLine(f.GetPen(pal.B, 1f), rect.X, rect.Y + barH - 1, rect.Right, rect.Y + barH - 1);
            float padL = g.MeasureString(Resources.TextResources.wy(), fNum).Width, pawW = g.MeasureString(Resources.TextResources.wZ(), fNum).Width;
            // adv is half the width difference between two measured samples, floored at 1 px, and
            // serves as the per-character advance for badges and tape columns. resCap is what is
            // left of the second sample after two advances, halved and floored at 0.
            float adv = Math.Max(1f, (padL - pawW) * 0.5f), resCap = Math.Max(0f, (pawW - 2f * adv) * 0.5f);
            float tyB = rect.Y + (barH - lh) / 2f, bx = rect.X + 8;
            string lastTxt = last != long.MinValue ? (last * tick).ToString(pxFmt) : Resources.TextResources.DefaultSymbolName();
            // bx advances past each drawn item plus 6 px, so badges and flags continue to the
            // right.
            g.DrawString(cfg.Symbol2, fNumB, f.GetSolidBrush(pal.b), bx, tyB); bx += g.MeasureString(cfg.Symbol2, fNumB).Width + 6;
            g.DrawString(lastTxt, fNumB, f.GetSolidBrush(cfg.LastPriceColor.IsEmpty ? pal.b : cfg.LastPriceColor), bx, tyB); bx += g.MeasureString(lastTxt, fNumB).Width + 6;
            // tot gathers the toolbar texts into f.totalText.
            string tot = cfg.Symbol2 + Resources.TextResources.cA() + lastTxt;
            if (DomWinChange(cfg, tick, pxFmt, last != long.MinValue ? last * tick : 0, out string pts, out string pct, out int sign))
            {
                string chg = (pts != null ? pts + Resources.TextResources.cA() : Resources.TextResources.DefaultSymbolName()) + pct;
                g.DrawString(chg, fNum, f.GetSolidBrush(sign > 0 ? bull : sign < 0 ? bear : pal.C), bx, tyB); bx += g.MeasureString(chg, fNum).Width + 6;
                tot += Resources.TextResources.cA() + chg;
            }
            f.totalText = tot;
            // Badges are 13 px tall and centred in the toolbar.
            float badgeY = rect.Y + (barH - 13f) / 2f;
            // The position badge is skipped when the net position is within 1e-9 of zero.
            if (cfg.n && f.hasPositionData && Math.Abs(f.netPosition) > 1e-9)
            { string t = DlFmt(f.netPosition); DomWinBadge(g, f, bx, badgeY, t, f.netPosition > 0 ? bull : bear, true, fNum, adv); bx += t.Length * adv + 13; }
            if (cfg.PosPnlTicks && f.hasPnlTicks)
            { string t = DlFmt(Math.Round(f.pnlTicks)); DomWinBadge(g, f, bx, badgeY, t, f.pnlTicks >= 0 ? bull : bear, false, fNum, adv); bx += t.Length * adv + 13; }
            // Buy and then sell cost badges are drawn when DomCostTicks succeeds. Thin depth
            // (shortDepth) uses the strong style.
            if (cfg.CostLots > 0)
                foreach (bool buy in new[] { true, false })
                    if (DomCostTicks(s, cfg.CostLots, buy, out double ct, out bool shortDepth))
                    { string t = ct.ToString(Resources.TextResources.ad()); DomWinBadge(g, f, bx, badgeY, t, buy ? bull : bear, shortDepth, fNum, adv); bx += t.Length * adv + 13; }
            // The closed reason is shown only when the snapshot was published more than 60 s ago.
            if (now - s.publishTicks > 60 * TimeSpan.TicksPerSecond && DomWinClosedWhy(out string cHead, out _, out _))
            { g.DrawString(cHead, fSmall, f.GetSolidBrush(pal.d), bx, rect.Y + (barH - slh) / 2f); bx += g.MeasureString(cHead, fSmall).Width + 6; }
            var pc = new PaintContext { Canvas = f, Palette = pal, Graphics = g, Font = fSmall, scaleFactor = tick, numberFormat = pxFmt, ViewOptions = cfg, BarData = s,
                NarrowFont = fSmall, WeightOverrides = DomWinColumnWidths(), LabelFont = fSmall, SmallFont = fSmall, smallFont = fSmall, TextHeight = slh, ShowLabels = true,
                ShowLevelA = cfg.l, ShowLevelB = cfg.I, ShowLevelC = cfg.H, ShowLevelD = cfg.ColOrders, ShowLevelE = cfg.ColVolume, ShowLevelF = cfg.Profile2Minutes > 0,
                ShowMinMarker = cfg.ColTrades, ShowMaxMarker = cfg.h, ShowAverageMarker = cfg.z, ShowSplitMarker = cfg.ColImbalance, ShowCumulative = cfg.ColCumulative,
                ShowNetBars = cfg.i, ShowTotals = cfg.J, ShowRatio = cfg.v, ShowPercentBars = cfg.j, Symbol = DomAddPullWindowSec.ToString() + Resources.TextResources.an(),
                PositiveColor = bull, NegativeColor = bear, nowTicks = now, owner = this, stepSize = step };
            // fm.eze starts at the right edge and is reduced as toolbar items are placed, as the
            // arrow buttons below show. Minimum keeps them right of the left-hand texts and
            // badges.
            var fm = new FontMetricsState { eze = rect.Right - 6, ezf = 0, ezg = barH - 8, Minimum = bx + 4, B = rect.Y, b = 16, C = barH };
            foreach (var tab in new (string T, bool On, int Id)[] {
                (Resources.TextResources.xP(), false, 4), (Resources.TextResources.axA(), false, 6), (Resources.TextResources.aXZ(), cfg.AlwaysOnTop, 3),
                (Resources.TextResources.xK(), cfg.AutoRecenter, 2), (Resources.TextResources.aXx(), false, 1), (Resources.TextResources.wS(), cfg.TapePanel, 7),
                (Resources.TextResources.axc(), cfg.W, 17), (Resources.TextResources.axE(), cfg.X, 14), (Resources.TextResources.axd(), cfg.Overlays, 15), (Resources.TextResources.aXr(), false, 5) })
            {
                // Tab 17 is offered only with the tape pane, and tab 15 only with the flow pane.
                if (tab.Id == 17 && !cfg.TapePanel || tab.Id == 15 && !cfg.X) continue;
                fm.ezf = (int)Math.Ceiling(g.MeasureString(tab.T, fSmall).Width) + 12;
                pc.DrawTabAligned(tab.T, tab.T, tab.On, tab.Id, 1, null, false, ref fm);
            }
            // The two arrow buttons are drawn only if room for two 16 px buttons plus 6 px
            // remains.
            if (HasSpace(2 * fm.b + 6, ref fm))
            {
                fm.eze -= fm.b; pc.DrawArrow2(true, 147, fm.eze, ref fm);
                fm.eze -= fm.b + 2; pc.DrawArrow2(false, 146, fm.eze, ref fm);
            }
            // Panes left of the ladder: tape from x 0, then flow.
            int top = rect.Y + barH, bodyTop = top + headH, statusTop = rect.Bottom - statusH, bodyBot = statusTop;
            // nG is at least 1 even when the body is shorter than one row.
            int nG = Math.Max(1, (bodyBot - bodyTop) / Math.Max(1, rowH));
            s_rowGapGi = 0; s_rowGapH = 0;
            // Centre: chosen on a reset, kept while the reference stays cfg.C ticks inside the view.
            if (f.centerTick == long.MinValue || (cfg.AutoRecenter && !f.manualScroll && !(cfg.aE && f.lastSnapValue >= 0)
                && (refTk < f.centerTick - (nG / 2) * step + cfg.C || refTk > f.centerTick + (nG / 2) * step - cfg.C)))
            { f.centerTick = refTk; f.manualScroll = false; }
            // While the user scrolls manually, the stored view centre wins over the automatic
            // centre.
            long center = f.manualScroll && f.viewCenterKey != long.MinValue ? f.viewCenterKey : f.centerTick;
            f.viewCenterKey = center;
            // The centre is floored to a multiple of step before half the rows are subtracted. For
            // example, center=4005, step=2 and nG=20 give 4004 - 20 = 3984.
            long gLo = (long)Math.Floor((double)center / step) * step - (long)(nG / 2) * step;
            int x0 = rect.X;
            int pxChars = DomTapePxChars(last != long.MinValue ? last * tick : 0);
            if (cfg.TapePanel)
            {
                // Without a set width the tape gets at least 150 px. It is never wider than half
                // the window.
                int tw = cfg.TapeWidthPx > 0 ? cfg.TapeWidthPx : Math.Max(150, (int)Math.Ceiling(DomTapeNeedW(adv, resCap, pxChars, false)));
                tw = Math.Min(tw, rect.Width / 2);
                DomWinTape(g, f, cfg, pal, new Rectangle(x0, top, tw, rect.Bottom - top), fSmall, fNum, bull, bear, headH, adv, resCap, pxChars, false);
                // Grips are 6 px wide and straddle the pane's right edge.
                f.tapeGripRect = new Rectangle(x0 + tw - 3, top, 6, rect.Bottom - top);
                x0 += tw;
            }
            // currentRowIndex keeps the flow pane's left x for the status-row pass further down.
            f.currentRowIndex = x0;
            if (cfg.X)
            {
                // The flow pane defaults to 2/5 of the remaining width and always leaves 200 px
                // for the ladder. Below 30 px it is not drawn.
                int fw = cfg.FlowWidthPx > 0 ? cfg.FlowWidthPx : (rect.Right - x0) * 2 / 5;
                fw = Math.Max(0, Math.Min(fw, rect.Right - x0 - 200));
                if (fw >= 30)
                {
                    DomWinFlow(g, f, cfg, pal, new Rectangle(x0, top, fw, rect.Bottom - top), headH, bodyTop, bodyBot, gLo, step, nG, rowH, cfg.LargeLotMult, bull, bear, fSmall, true, rect.Width);
                    DomWinFlowTicks(g, f, pal, x0, fw - 1, statusTop, statusH, fSmall);
                    f.flowGripRect = new Rectangle(x0 + fw - 3, top, 6, rect.Bottom - top);
                    x0 += fw;
                }
            }
            // Ladder columns share the remaining width by weight.
            int lx0 = x0, lx1 = rect.Right;
            string[] keys = DomWinColumnOrder();
            float[] colX = new float[keys.Length], colWd = new float[keys.Length];
            // Each column's weight is its measured key width. For example, weights 1, 2 and 1 over
            // 400 px give widths of 100, 200 and 100.
            float wSum = 0; for (int k = 0; k < keys.Length; k++) wSum += colWd[k] = pc.MeasureText(keys[k]);
            float cx0 = lx0;
            for (int k = 0; k < keys.Length; k++) { colX[k] = cx0; colWd[k] = wSum > 0 ? colWd[k] / wSum * (lx1 - lx0) : 0; cx0 += colWd[k]; }
            // ColOf returns -1 for a column that is not in the order, and every use below checks
            // for that.
            int ColOf(string key) => Array.IndexOf(keys, key);
            int kPx = ColOf(Resources.TextResources.uE());
            pc.ItemNames = keys; pc.ItemValues = colWd; pc.ItemPositions = colX; pc.PlotLeft = lx0; pc.PlotRight = lx1;
            pc.TopY = top; pc.BottomY = bodyTop; pc.RightX = bodyBot; pc.GeoTopA = nG; pc.GeoTopB = rowH;
            pc.HighlightX = kPx >= 0 ? colX[kPx] : 0; pc.HighlightWidth = kPx >= 0 ? colWd[kPx] : 0;
            var o = f.rowCache;
            // Rows are built into the form's cache. The range profile column has its own buffer,
            // which is filled only when that column is on.
            DomBuildRows(s, gLo, step, nG, sessionVolumeProfile, cfg.ColCumulative, cfg.LargeLotMult, o);
            if (pc.ShowLevelF) DomBuildRows(s, gLo, step, nG, rangeVolumeProfile, false, cfg.LargeLotMult, _dlRows2);
            // depthHi is a depth level from the price scale. Levels at or above it are drawn as
            // badges and also shown in the header.
            double depthHi = f.priceScale.Update(s, step, cfg.c, now);
            f.volumeScale.Update(s, step, 0, now);
            float boxW = 0; double boxHi = 0;
            // Queue boxes are prepared only when cfg.w is set. A zero boxW later turns them off
            // for this frame.
            if (cfg.w) DomQueueFrame(DomMboPublished, adv, cfg.LargeLotMult, out boxW, out boxHi);
            // Headers.
            g.FillRectangle(f.GetSolidBrush(pal.a), lx0, top, lx1 - lx0, headH);
            var ls = new LabelState { A = 300, ezi = slh, ezj = depthHi > 0 ? DlFmt(depthHi) : null };
            for (int k = 0; k < keys.Length; k++)
            {
                // Columns narrower than 2 px are skipped in the header, and the row loop skips
                // them the same way.
                if (colWd[k] < 2) continue;
                string key = keys[k];
                string tip = DomWinInfoTip(pc.GetLabelPair(key).Item1);
                // Bid and ask headers use aligned labels. The price column is centred and every
                // other column is right-aligned.
                if (key == Resources.TextResources.Wr() || key == Resources.TextResources.WS()) pc.DrawAlignedLabel(key, colX[k], colWd[k], 'c', tip, ref ls);
                else pc.DrawLabel(key, colX[k], colWd[k], k == kPx ? 'c' : 'r', tip, ref ls);
                var hr = new Rectangle((int)colX[k], top, (int)colWd[k], headH);
                f.labelRects.Add((hr, key));
                // A 6 px resize grip straddles each header's right border and carries the current
                // width.
                f.labelRectsWithIndex.Add((new Rectangle(hr.Right - 3, top, 6, headH), key, hr.Width));
            }
            pc.FillHighlight();
            // Rows. Per-row values that the ladder rows do not carry come from the snapshot.
            double RowSum(double[] a, int gi) { double v = 0; for (long t = gLo + (long)gi * step, e = t + step; t < e; t++) { long i = t - s.wLo; if (i >= 0 && i < s.levelCount) v += a[i]; } return v; }
            int RowCnt(int[] a, int gi) { int v = 0; for (long t = gLo + (long)gi * step, e = t + step; t < e; t++) { long i = t - s.wLo; if (i >= 0 && i < s.levelCount) v += a[i]; } return v; }
            var ltq = new double[nG];
            // The ring is walked from oldest to newest, so each row keeps the size of its latest
            // trade.
            lock (_domLock)
                for (int i = _dtCount - 1; i >= 0; i--)
                {
                    int p = (_dtHead - 1 - i) & (DOM_TAPE_N - 1);
                    long gi = (long)Math.Floor((double)(_tapeTradeKeys[p] - gLo) / step);
                    if (gi >= 0 && gi < nG) ltq[gi] = _dtVolMilli[p] * 0.001;
                }
            double vpMax = 0, tradesMax = 0;
            // vpMax and tradesMax hold the largest row totals in view and scale the bars below.
            for (int gi = 0; gi < nG; gi++) { vpMax = Math.Max(vpMax, RowSum(s.M, gi) + RowSum(s.m, gi)); tradesMax = Math.Max(tradesMax, RowCnt(s.buyTr, gi) + RowCnt(s.sellTr, gi)); }
            double depthTot = 0; for (int gi = 0; gi < nG; gi++) depthTot += o.sums[gi] + o.cumBid[gi];
            pc.TotalVolume = depthTot;
            // cfg.s switches both the delta bars and their intensity anchor between the two sets
            // of row arrays.
            var anchor = cfg.s ? new BandAnchor { A = o.maxShareImb, a = o.maxMassPForIntensity } : new BandAnchor { A = o.maxDepth, a = o.maxCumForIntensity };
            // The mark snapshot is read once, so all rows in this frame use the same marks.
            MarkSnapshot marks = _domMarkPub;
            var gridPen = f.GetPen(Color.FromArgb(60, pal.B.R, pal.B.G, pal.B.B), 1f);
            for (int gi = 0; gi < nG; gi++)
            {
                long rk = gLo + (long)gi * step;
                int y = bodyTop + DomGeoTop(gi, nG, rowH);
                // A row whose bottom would cross into the status row is not drawn.
                if (y + rowH > bodyBot) continue;
                float ty = y + (rowH - slh) / 2f;
                // isBid marks rows at or below the best bid. isAsk marks rows whose span reaches
                // the best ask: with step=2 and ba=4003, row 4002 counts.
                bool isBid = bb != long.MinValue && rk <= bb, isAsk = ba != long.MaxValue && rk + step - 1 >= ba;
                f.ladderHitAreas.Add((new Rectangle(lx0, y, lx1 - lx0, rowH), rk));
                // The rows holding the best bid and the best ask get a faint tint of the bullish
                // and bearish colours.
                if (bb >= rk && bb < rk + step) g.FillRectangle(f.GetSolidBrush(Color.FromArgb(40, bull)), lx0, y, lx1 - lx0, rowH);
                if (ba >= rk && ba < rk + step) g.FillRectangle(f.GetSolidBrush(Color.FromArgb(40, bear)), lx0, y, lx1 - lx0, rowH);
                // rowHighlight counts rows from the top, while gi counts them from the bottom.
                if (f.rowHighlight > 0 && gi == nG - 1 - f.rowHighlight) g.FillRectangle(f.GetSolidBrush(Color.FromArgb(30, pal.D)), lx0, y, lx1 - lx0, rowH);
                g.DrawLine(gridPen, lx0, y + rowH - 1, lx1, y + rowH - 1);
                var band = new BandRect { A = y, a = rowH };
                var fv = new FloatValueHolder { A = ty };
                for (int k = 0; k < keys.Length; k++)
                {
                    float x = colX[k], w = colWd[k];
                    if (w < 2) continue;
                    string key = keys[k], text = null;
                    Color ink = pal.b;
                    if (k == kPx)
                    {
                        text = (rk * tick).ToString(pxFmt);
                        if (DomMarkAt(marks, rk, rk + step, out Color mc)) g.FillRectangle(f.GetSolidBrush(Color.FromArgb(110, mc.IsEmpty ? pal.H : mc)), x, y, w, rowH - 1);
                        // A row holding the last trade gets the last-price ink. Rows off both book
                        // sides are dimmed.
                        if (last >= rk && last < rk + step) ink = cfg.LastPriceColor.IsEmpty ? pal.D : cfg.LastPriceColor;
                        else if (!isBid && !isAsk) ink = pal.C;
                    }
                    else if (key == Resources.TextResources.Wr() || key == Resources.TextResources.WS())
                    {
                        bool bid = key == Resources.TextResources.Wr();
                        double v = bid ? o.sums[gi] : o.cumBid[gi];
                        if (v <= 0) continue;
                        Color side = bid ? bull : bear;
                        // BarFullWidthLots fixes the full bar size. Otherwise the largest level in
                        // view fills the column.
                        double full = cfg.BarFullWidthLots > 0 ? cfg.BarFullWidthLots : o.maxLevel;
                        float bw = full > 0 ? (float)Math.Min(1.0, v / full) * (w - 2) : 0;
                        // Bid bars grow leftward from the column's right edge and ask bars grow
                        // rightward from its left edge.
                        DomWinGradBar(g, f, bid ? x + w - 1 - bw : x + 1, y + 1, bw, rowH - 2, side, 60, 20, !bid);
                        text = cfg.M ? pc.FormatValue(v) : DlFmt(v);
                        bool drawn = false;
                        // When queue boxes draw the cell, the number and badges are skipped for
                        // it.
                        if (cfg.w && boxW > 0) drawn = DomWinQueue(g, f, pal, x, w, y, rowH, rk, step, bid, boxW, boxHi, fSmall, adv, fNum, slh, side, cfg.c > 0 && v >= cfg.c, 0f, 0f, text);
                        else if (DomMboSegments) DomWinSeg(g, f, pal, x, y, w, rowH, rk, step, bid, fSmall, adv, slh, resCap);
                        if (drawn) continue;
                        // Levels at maxVolMult, or at depthHi and above, become strong badges in
                        // place of plain text.
                        if (v >= o.maxVolMult || depthHi > 0 && v >= depthHi) { DomWinBadge(g, f, bid ? x + w - text.Length * adv - 11 : x + 2, y + (rowH - 13f) / 2f, text, side, true, fNum, adv); continue; }
                        DomWinDwellCap(g, f, pal, x, y, w, rowH, bid, s, rk, step, now, DomMboPublished?.dwellMed ?? 0f);
                        int ice = bid ? o.domBid[gi] : o.domAsk[gi];
                        // With cfg.V, the ice count is put in front of the size once it reaches
                        // cfg.G.
                        if (cfg.V && ice >= cfg.G) text = Resources.TextResources.WV() + ice + Resources.TextResources.cA() + text;
                    }
                    else if (key == Resources.TextResources.yH() || key == Resources.TextResources.yb() || key == Resources.TextResources.yC())
                    {
                        // yb is always the bid column and yC always the ask column. yH follows the
                        // row's side, and between the bid and the ask it sums both sides.
                        bool bidSide = key == Resources.TextResources.yb() || key != Resources.TextResources.yC() && !isAsk;
                        bool both = key == Resources.TextResources.yH() && !isBid && !isAsk;
                        double adds = (bidSide || both ? (cfg.s ? o.askPrices[gi] : o.cumCovDN[gi]) : 0) + (!bidSide || both ? (cfg.s ? o.askLive[gi] : o.cumMassPC[gi]) : 0);
                        double pulls = (bidSide || both ? (cfg.s ? o.bidPrices[gi] : o.cumCovPC[gi]) : 0) + (!bidSide || both ? (cfg.s ? o.bidMass[gi] : o.cumMassDN[gi]) : 0);
                        pc.DrawDeltaBar(x, w, adds, pulls, bidSide ? bull : bear, ref band, ref anchor);
                    }
                    else if (key == Resources.TextResources.yh())
                    {
                        double adds = cfg.s ? o.askPrices[gi] + o.askLive[gi] : o.cumCovDN[gi] + o.cumMassPC[gi];
                        double pulls = cfg.s ? o.bidPrices[gi] + o.bidMass[gi] : o.cumCovPC[gi] + o.cumMassDN[gi];
                        pc.DrawPairedValues(adds, pulls, x, w, ref fv);
                    }
                    else if (key == Resources.TextResources.Wt())
                    {
                        double bv = o.sums[gi], av = o.cumBid[gi];
                        if (bv + av <= 0) continue;
                        // For example, bv=30 and av=10 give 50 as a percentage, or 20 with formula
                        // 1.
                        double imb = cfg.ImbalanceFormula == 1 ? bv - av : (bv - av) / (bv + av) * 100;
                        text = imb.ToString(Resources.TextResources.aF()) + (cfg.ImbalanceFormula == 1 ? Resources.TextResources.DefaultSymbolName() : Resources.TextResources.cx());
                        ink = imb > 0 ? bull : imb < 0 ? bear : pal.C;
                    }
                    else if (key == Resources.TextResources.yi())
                    {
                        // The up run takes priority. The down run is shown only when there is no
                        // up value.
                        double v = o.cumUp[gi] > 0 ? o.cumUp[gi] : o.cumDown[gi];
                        if (v <= 0) continue;
                        DomWinGradBar(g, f, x + 1, y + 1, o.maxCumRun > 0 ? (float)(v / o.maxCumRun) * (w - 2) : 0, rowH - 2, o.cumUp[gi] > 0 ? bull : bear, 45, 15, true);
                        text = DlFmt(v);
                    }
                    else if (key == Resources.TextResources.ye())
                    {
                        var lv = _domLevelPub;
                        if (lv != null) for (int i = 0; i < lv.barTicks.Length; i++) if (lv.barTicks[i] >= rk && lv.barTicks[i] < rk + step) { text = lv.labelTexts[i]; ink = pal.D; break; }
                    }
                    else if (key == Resources.TextResources.yB() || key == Resources.TextResources.ya())
                    {
                        double v = RowSum(key == Resources.TextResources.yB() ? s.M : s.m, gi);
                        if (v > 0) { text = DlFmt(v); ink = key == Resources.TextResources.yB() ? bull : bear; }
                    }
                    else if (key == Resources.TextResources.yF() || key == Resources.TextResources.yI())
                    {
                        bool bid = key == Resources.TextResources.yF();
                        double v = bid ? o.decayBids[gi] : o.decayAsks[gi];
                        if (v <= 0) continue;
                        // With cfg.r, DomWinRecSeg may draw the cell as segments, and the plain
                        // text is then skipped.
                        if (cfg.r && DomWinRecSeg(g, f, pal, x, y, w, rowH, o, gi, bid, fSmall, adv, slh, resCap)) continue;
                        text = DlFmt(v); ink = bid ? bear : bull;
                        // The tooltip is built only for the cell under the mouse and is stored
                        // under id 290.
                        if (f.lastSnapFlag >= x && f.lastSnapFlag < x + w && f.lastSnapValue >= y && f.lastSnapValue < y + rowH)
                        {
                            f.rowHitAreas.Add((new Rectangle((int)x, y, (int)w, rowH), 290));
                            f.levelTexts[290] = DomWinRecTip(pc.GetLabelPair(key).Item1, pc.GetLabelPair(key).Item2, rk, step, tick, pxFmt, v, bid ? o.lastBidTk[gi] : o.lastAskTk[gi],
                                o.peakValue[gi], o.peakTk[gi], now, cfg.RecentResetMs, cfg.R, bid ? o.bookMass : o.bookAge, gi * 8, bid ? o.bookBidN[gi] : o.bookAskN[gi], bid ? o.otherBid[gi] : o.otherAsk[gi], cfg.f);
                        }
                    }
                    else if (key == Resources.TextResources.Wq()) { int n = o.cumCovCntBid[gi] + o.cumCovCntAsk[gi]; if (n > 0) text = n.ToString(); }
                    else if (key == Resources.TextResources.yf() || key == Resources.TextResources.yG())
                    {
                        var src = key == Resources.TextResources.yf() ? o : _dlRows2;
                        double v = src.attrVolume[gi];
                        if (v <= 0) continue;
                        DomWinGradBar(g, f, x + 1, y + 1, src.maxCum > 0 ? (float)(v / src.maxCum) * (w - 2) : 0, rowH - 2, pal.D, 55, 15, true);
                        text = DlFmt(v);
                    }
                    else if (key == Resources.TextResources.Ws()) { int n = RowCnt(s.buyTr, gi) + RowCnt(s.sellTr, gi); if (n > 0) text = n.ToString(); }
                    else if (key == Resources.TextResources.yg()) { if (ltq[gi] > 0) text = DlFmt(ltq[gi]); }
                    else if (key == Resources.TextResources.yJ()) { double d = RowSum(s.M, gi) - RowSum(s.m, gi); if (d != 0) { text = DlFmt(d); ink = d > 0 ? bull : bear; } }
                    else if (key == Resources.TextResources.yj())
                    {
                        double v = RowSum(s.M, gi) + RowSum(s.m, gi);
                        if (v <= 0) continue;
                        DomWinGradBar(g, f, x + 1, y + 1, vpMax > 0 ? (float)(v / vpMax) * (w - 2) : 0, rowH - 2, pal.C, 45, 15, true);
                        text = DlFmt(v);
                    }
                    else if (key == Resources.TextResources.yK()) { int n = o.askHits[gi] + o.bidHits[gi]; if (n > 0) text = n.ToString(); }
                    else if (key == Resources.TextResources.yk())
                    {
                        // The first tick of the row that has a stored text supplies it.
                        for (long t = rk; t < rk + step && text == null; t++) f.rowTexts.TryGetValue(t, out text);
                        if (text != null) text = pc.FitText(text, w - 4); ink = pal.C;
                    }
                    if (string.IsNullOrEmpty(text)) continue;
                    float tw = g.MeasureString(text, fSmall).Width;
                    // Text wider than its column is skipped, not truncated. The price column is
                    // centred and other columns are right-aligned 2 px from the edge.
                    if (tw > w - 2) continue;
                    g.DrawString(text, k == kPx ? fNum : fSmall, f.GetSolidBrush(ink), k == kPx ? x + (w - tw) / 2 : x + w - tw - 2, ty);
                }
            }
            // Horizontal marks: previous centre, mid price, position average, stops and targets.
            void HLine(long tk, Color c, DashStyle ds)
            {
                // HLine puts a tick at its row's middle, so step ticks share one line. Ticks
                // outside the view are skipped.
                long gi = (long)Math.Floor((double)(tk - gLo) / step);
                if (gi < 0 || gi >= nG) return;
                float y = bodyTop + DomGeoMid(gi, nG, rowH);
                g.DrawLine(f.GetPen(c, 1f, ds), lx0, y, lx1, y);
            }
            if (cfg.PrevCenterLine && f.previousCenterTick != long.MinValue) HLine(f.previousCenterTick, pal.c, DashStyle.Dot);
            if (cfg.TheoLine && bb != long.MinValue && ba != long.MaxValue) HLine((bb + ba) / 2, pal.D, DashStyle.Dash);
            // Average price, stops and targets are rounded to the nearest tick key before they are
            // placed.
            if (cfg.o && f.hasAveragePrice) HLine((long)Math.Round(f.averagePrice / tick), pal.d, DashStyle.Dash);
            if (cfg.P) { foreach (double p in f.stopPrices) HLine((long)Math.Round(p / tick), bear, DashStyle.Dot); foreach (double p in f.targetPrices) HLine((long)Math.Round(p / tick), bull, DashStyle.Dot); }
            if (cfg.MyOrdersQueueEst)
                foreach (var mo in DomPollMyOrders(s))
                {
                    long gi = (long)Math.Floor((double)(mo.tk - gLo) / step);
                    // Order badges need the price column, because they are drawn at its left edge.
                    if (gi < 0 || gi >= nG || kPx < 0) continue;
                    double ahead = DomAheadEst(mo, s);
                    string t = DlFmt(mo.rem) + (ahead >= 0 ? Resources.TextResources.cA() + DlFmt(ahead) : Resources.TextResources.DefaultSymbolName());
                    DomWinBadge(g, f, colX[kPx] + 2, bodyTop + DomGeoTop((int)gi, nG, rowH) + (rowH - 13f) / 2f, t, mo.side < 0 ? bull : bear, true, fNum, adv);
                }
            pc.DrawGridLines(nG, pc.GetDomX);
            // A negative lastRenderCount hides this vertical marker.
            if (f.lastRenderCount >= 0) g.DrawLine(f.GetPen(pal.D, 2f), f.lastRenderCount, top, f.lastRenderCount, bodyBot);
            // Status row: buy/sell effort of the power window (or the session volume in view) and the column totals.
            pc.PanelRect = new Rectangle(rect.X, statusTop, rect.Width, statusH); pc.BaselineY = statusTop; pc.PanelHeight = statusH;
            // With the power meter on, the status bars show buy and sell effort over cfg.e.
            // Otherwise they show the session volume summed over the rows in view.
            if (cfg.PowerMeter) { DomTapeEffort(cfg.e, out double by, out double sy, out _, out _, out _); pc.PosValue = by; pc.NegValue = sy; }
            else for (int gi = 0; gi < nG; gi++) { pc.PosValue += RowSum(s.M, gi); pc.NegValue += RowSum(s.m, gi); }
            int kb = ColOf(Resources.TextResources.Wr()), ka = ColOf(Resources.TextResources.WS()), ki = ColOf(Resources.TextResources.Wt());
            int kB = ColOf(Resources.TextResources.yB()), kA = ColOf(Resources.TextResources.ya()), kD = ColOf(Resources.TextResources.yH()), kS = ColOf(Resources.TextResources.yh());
            // Columns that are absent leave the status bar bounds at their defaults.
            if (kb >= 0) { pc.PosBarLeft = colX[kb]; pc.PosBarRight = colWd[kb]; }
            if (ka >= 0) { pc.NegBarLeft = colX[ka]; pc.NegBarRight = colWd[ka]; }
            if (ki >= 0) { pc.SplitLabelLeft = colX[ki]; pc.SplitLabelWidth = colWd[ki]; }
            if (kB >= 0) { pc.SumALeft = colX[kB]; pc.SumARight = colWd[kB]; }
            if (kA >= 0) { pc.SumBLeft = colX[kA]; pc.SumBRight = colWd[kA]; }
            if (kD >= 0) { pc.ProfileTop = colX[kD]; pc.ProfileWidth = colWd[kD]; }
            if (kS >= 0) { pc.ProfileOffset = colX[kS]; pc.ProfileWidthB = colWd[kS]; }
            pc.DrawVolumeBars();
            // This runs only when the flow pane took width, since currentRowIndex is its left edge
            // and lx0 its right edge. It repaints the flow status cells after the status bars.
            if (cfg.X && f.currentRowIndex < lx0) DomWinFlowTicks(g, f, pal, f.currentRowIndex, lx0 - f.currentRowIndex - 1, statusTop, statusH, fSmall);
            // A status message stays 3 s at the point where it was raised.
            if (!string.IsNullOrEmpty(f.statusMessage) && now - f.statusTicks < 3 * TimeSpan.TicksPerSecond)
            {
                var sz = g.MeasureString(f.statusMessage, fSmall);
                // The message sits 12 px right of and below the point where it was raised, clamped
                // inside the window.
                float sx = Math.Max(rect.X + 2, Math.Min(rect.Right - sz.Width - 8, f.statusX >= 0 ? f.statusX + 12 : rect.X + 8));
                float sy = Math.Max(top + 2, Math.Min(rect.Bottom - sz.Height - 4, f.statusY >= 0 ? f.statusY + 12 : top + 4));
                g.FillRectangle(f.GetSolidBrush(Color.FromArgb(235, pal.E.IsEmpty ? pal.a : pal.E)), sx - 4, sy - 1, sz.Width + 8, sz.Height + 2);
                g.DrawString(f.statusMessage, fSmall, f.GetSolidBrush(pal.b), sx, sy);
                // Repainting continues while the message is live, so it disappears on time.
                f.forceRedraw = true;
            }
            // Geometry for the mouse handlers and the crosshair overlay.
            f.ladderLeft = lx0; f.ladderRight = lx1; f.minRecenterWidth = bodyTop; f.ladderBottom = bodyTop + nG * rowH; f.ladderRowCount = nG; f.ladderRowHeight = rowH;
            f.ladderGeoOffset = s_rowGapGi; f.ladderGeoFactor = s_rowGapH; f.ladderBaseKey = gLo; f.ladderTicksPerRow = step; f.markStepTicks = step;
            // This layout is what DomWinInspKey, DomWinOverlayOk and DomWinDrawXh read until the
            // next paint.
            f.row = new DomPanelLayout { A = lx0, a = kPx >= 0 ? (int)colX[kPx] : lx0, B = lx1, b = bodyTop, C = bodyTop + nG * rowH, c = nG, D = rowH, d = s_rowGapGi, E = s_rowGapH,
                e = f.lastOwnerKey, F = statusTop, f = statusH, dus = gLo, dut = step, duu = tick, duv = pxFmt, duw = kPx >= 0 ? colWd[kPx] : 0, dux = kPx >= 0 ? colX[kPx] : 0,
                duy = fSmall, duz = pal, dva = keys, dvb = colX, dvc = colWd, dvd = true };
            // The crosshair overlay is requested after every full paint.
            f.overlayRequested = true;
            f.lastOwnerX = XhRaw; f.lastOwnerKeyBase = f.lastOwnerKey; f.lastOwnerFlag = f.lastSnapValue; f.lastOwnerLimit = f.lastSnapFlag;
        }
        /// <summary>
        /// Second row buffer, filled only for the range profile column.
        /// </summary>
        private readonly DomLadderRows _dlRows2 = new DomLadderRows();

        /// <summary>
        /// Returns the pixel height that the bar-stats grid needs at the bottom: 0 when the grid is
        /// off, at the top or not active, and otherwise enabled rows times the clamped row height
        /// plus padding.
        /// </summary>
        private int BottomStripReservedHeight()
        {
            // Space is reserved only for the enabled grid in the bottom position.
            if (!BarStatsGridEnabled || BarStatsPosition != 0)
                return 0;
            // The module check can also turn off the reservation even when the input is on.
            if (!IsModuleActive(BarStatsGridEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11))
                return 0;
            // Each enabled row flag counts once, so at most eight rows are reserved.
            int rowCount = (BarStatsShowVolume ? 1 : 0) + (BarStatsShowDelta ? 1 : 0) + (BarStatsShowDeltaPct ? 1 : 0) +
                           (BarStatsShowCumDelta ? 1 : 0) + (BarStatsShowMaxDelta ? 1 : 0) + (BarStatsShowMinDelta ? 1 : 0) +
                           (BarStatsShowVolPerSec ? 1 : 0) + (BarStatsShowDuration ? 1 : 0);
            // Row height is clamped to 10..24 px, even though the input allows up to 34, plus 4 px
            // padding. Three rows at 18 px reserve 58 px.
            return rowCount > 0 ? rowCount * System.Math.Max(10, System.Math.Min(24, BarStatsRowHeight)) + 4 : 0;
        }
    }
}
