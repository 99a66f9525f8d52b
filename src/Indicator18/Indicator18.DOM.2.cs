namespace Indicator18
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Text;
    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private const int DomSvaDiskCap = 12;
        private const long FlushThreshold = 10000;
        private const int DomFlowEqHeadH = 23;
        private const int DomFlowEqH = 168;
        private const int FpLadderFillMaxRows = 600;

        [InputParameter("Bar stats grid enabled (per-bar Vol/Delta/MaxD/MinD/V-s/Dur)", sortIndex: 989)]
        public bool BarStatsGridEnabled = false;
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
        [InputParameter("Bar stats grid position", sortIndex: 996, variants: new object[] { "Bottom", 0, "Top", 1 })]
        public int BarStatsPosition = 0;
        [InputParameter("Bar stats: show Delta% row", sortIndex: 1026)]
        public bool BarStatsShowDeltaPct = false;
        [InputParameter("Bar stats: show Cum Delta row (session)", sortIndex: 1027)]
        public bool BarStatsShowCumDelta = false;
        [InputParameter("Bar stats row height px (10-24)", sortIndex: 1029, minimum: 10, maximum: 34, increment: 1, decimalPlaces: 0)]
        public int BarStatsRowHeight = 18;

        private static string DomWinRecTip(string name, string meaning, long gb, int step, double tick, string pxFmt,
            double cur, long curTk, double prv, long prvTk, long nowTk, int resetMs, bool showPrev,
            double[] seg = null, int segBase = 0, int segN = 0, double segOv = 0, int groupMs = 0)
        {
            ClockStamp ago;
            ago.NowTicks = nowTk;
            // Grouped rows show a price range. For example, gb=4000, step=4, tick=0.25 spans 1000
            // to 1000.75.
            string seg0 = (gb * tick).ToString(pxFmt) + (step > 1 ? Resources.TextResources.t() + ((gb + step - 1) * tick).ToString(pxFmt) : Resources.TextResources.DefaultSymbolName());
            var sb = new StringBuilder(200);
            sb.Append(name).Append(Resources.TextResources.aBE()).Append(meaning).Append(Resources.TextResources.aAz()).Append(seg0).Append('\n');
            sb.Append(Resources.TextResources.aBe()).Append(cur > 0 ? DlFmt(cur) + Resources.TextResources.Vq() : Resources.TextResources.t());
            if (cur > 0) sb.Append(Resources.TextResources.aBF()).Append(FormatDuration(curTk, ref ago)).Append(Resources.TextResources.aBf());
            sb.Append('\n');
            // The segment list needs a live value and a slice segBase..segBase+segN that fits
            // inside seg.
            if (seg != null && cur > 0 && segN > 0 && segBase >= 0 && !(segBase + segN > seg.Length))
            {
                bool hasOv = segOv > 0;
                sb.Append(Resources.TextResources.aBG()).Append(segN).Append(hasOv ? Resources.TextResources.Cl() : Resources.TextResources.DefaultSymbolName())
                    .Append(segN == 1 && !hasOv ? Resources.TextResources.aBH() : Resources.TextResources.aBg());
                for (int i = 0; i < segN; i++) { if (i > 0) sb.Append(Resources.TextResources.Fa()); sb.Append(DlFmt(seg[segBase + i])); }
                if (hasOv) sb.Append(Resources.TextResources.Fa()).Append(DlFmt(segOv)).Append(Resources.TextResources.aBh());
                sb.Append('\n');
            }
            if (showPrev) sb.Append(Resources.TextResources.aBI()).Append(prv > 0 ? DlFmt(prv) + Resources.TextResources.aBi() + FormatDuration(prvTk, ref ago) + Resources.TextResources.aBf() : Resources.TextResources.t()).Append('\n');
            // Negative reset times are shown as zero, and milliseconds are shown as seconds.
            sb.Append(showPrev ? Resources.TextResources.aBJ() : Resources.TextResources.DefaultSymbolName()).Append(Resources.TextResources.aBj()).Append(System.Math.Max(0, resetMs) / 1000.0).Append(Resources.TextResources.aBK());
            // Group time in the text is capped at 500 ms.
            sb.Append(seg == null ? Resources.TextResources.DefaultSymbolName() : groupMs > 0 ? Resources.TextResources.aBL() + System.Math.Min(500, groupMs).ToString() + Resources.TextResources.aBl() : Resources.TextResources.aBk());
            return sb.ToString();
        }

        private void DomWinDrawXh(Graphics g, DomWindowForm f, DomPanelLayout k)
        {
            long utc;
            int kind;
            // Draw only when linking is on, the layout scale is positive and the crosshair kind is
            // 1 to 3.
            if (k == null || !DomChartCrosshairLink || !(k.duu > 0) || !XhGet(out utc, out kind) || kind < 1 || kind > 3)
                return;
            Palette inr = k.duz;
            int lx0 = k.A;
            int xPos = k.a;
            int lx1 = k.B;
            int yT = k.b;
            int yTbody = k.C;
            int xhx = k.e;
            var sv = g.Clip;
            // Clip to the body band, with at least 1 px each way. The clip is restored in finally
            // even if drawing throws.
            g.SetClip(new Rectangle(lx0, yT, System.Math.Max(1, lx1 - lx0), System.Math.Max(1, yTbody - yT)),
                CombineMode.Intersect);
            try
            {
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
                bool yW = yH >= yT && yH <= yTbody;
                string lb = (yW ? Resources.TextResources.DefaultSymbolName() : yH < yT ? Resources.TextResources.aBm() : Resources.TextResources.aBM()) + (utc * k.duu).ToString(k.duv);
                var sz = g.MeasureString(lb, k.duy);
                if (yW)
                    g.DrawLine(f.GetPen(Color.FromArgb(200, xc.R, xc.G, xc.B), 1f, DashStyle.Dash), (float)lx0, yH, (float)lx1, yH);
                float bw = (float)sz.Width + 6f;
                float bh = (float)sz.Height + 2f;
                // When a label column exists the box is centred in it; otherwise it sits just
                // right of xPos.
                float bx = k.duw > 0 ? k.dux + System.Math.Max(0f, (k.duw - bw) / 2f) : xPos + 2f;
                // Off-screen times pin the label box to the top or bottom edge, and the label text
                // carries a direction prefix.
                float by = yW ? yH - bh / 2f : yH < yT ? yT + 1f : yTbody - bh - 1f;
                var br = new RectangleF(bx, by, bw, bh);
                g.FillRectangle(f.GetSolidBrush(Color.FromArgb(235, inr.A.R, inr.A.G, inr.A.B)), br);
                g.DrawRectangle(f.GetPen(Color.FromArgb(210, xc.R, xc.G, xc.B), 1f, DashStyle.Solid), br.X, br.Y, br.Width, br.Height);
                g.DrawString(lb, k.duy, f.GetSolidBrush(xc), br.X + 3, br.Y + 1);
            }
            finally
            {
                g.Clip = sv;
            }
        }

        private static long DomWinInspKey(int mxI, int myI, bool ok, string[] order, float[] colX, float[] colWd,
            int lx0, int lx1, int bodyTop, int bodyBot, int nG, int rowH,
            long gLo, long step, int gapGi, int gapH, int statusTop, int statusH,
            out int cxI, out int giI, out bool stI)
        {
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
            string nm = order[cxI];
            if (myI >= bodyTop && myI < bodyBot)
            {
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

        private bool DomWinOverlayOk(DomWindowForm f)
        {
            DomPanelLayout k = f.row;
            if (k == null)
                return false;
            // No overlay while the mouse is inside the excluded region or while the cyb flag is
            // set.
            if (!k.dve.IsEmpty && (k.dve.Contains(f.lastSnapFlag, f.lastSnapValue) || f.cyb))
                return false;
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

            f.lastRefreshDeadline = 0;
            // 4,000,000 ticks is 0.4 s. The hover key must stay unchanged that long before it
            // counts as settled.
            bool settled = key != long.MinValue && nowTicks - f.cvf >= 4000000;
            if (key != long.MinValue && !settled)
                f.lastRefreshDeadline = f.cvf + 4000000;
            bool ol = !settled && !f.cya;
            return ol;
        }

        private static void DomWinBadge(Graphics g, DomWindowForm f, float x, float y, string text, Color c, bool strong, Font fNum, float adv)
        {
            // Badge width grows with character count at adv per character plus 9 px; height is
            // fixed at 13 px.
            float bw = text.Length * adv + 9f;
            float bh = 13f;
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(strong ? 62 : 36, c.R, c.G, c.B)), x, y, bw, bh);
            g.DrawRectangle(f.GetPen(Color.FromArgb(strong ? 210 : 125, c.R, c.G, c.B), 1f, DashStyle.Solid), x, y, bw, bh);
            g.DrawString(text, fNum, f.GetSolidBrush(c), x + 4, y + 0.5f);
        }

        private void DomWinTapeAlert(DomWindowForm f, DomWindowConfig cfg)
        {
            int n = DomTapeSnapshot(System.Math.Max(5, cfg.F), out var rows);
            DomWinTapeAlertRows(f, cfg, rows, n);
        }

        private static void DomWinTapeAlertRows(DomWindowForm f, DomWindowConfig cfg, TapeEntry[] rows, int n)
        {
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
                        side = rows[i].cqc;
                    }

                // The baseline advances even when no row met the threshold, so older trades are
                // not rescanned.
                f.cuv = count2;
                if (best <= 0)
                    return;
                f.ShowStatus(Resources.TextResources.aBN() + DlFmt(best) +
                    (side > 0 ? Resources.TextResources.aBO() : side < 0 ? Resources.TextResources.aBn() : Resources.TextResources.DefaultSymbolName()));
                if (cfg.m) {
                    // A failure to play the sound is ignored so the status alert still stands.
                    try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                }
            }
        }

        private void DomWinTapeDial(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, Rectangle band, int r, Font fSmall, float lh)
        {
            long now = DateTime.UtcNow.Ticks;
            // A title change clears the dial history and peak state, so peaks from the previous
            // title do not carry over.
            if (!string.Equals(f.ctw, cfg.Symbol2, StringComparison.Ordinal))
            {
                f.ctw = cfg.Symbol2 ?? Resources.TextResources.DefaultSymbolName();
                Array.Clear(f.volumeHistory, 0, f.volumeHistory.Length);
                Array.Clear(f.timeHistory, 0, f.timeHistory.Length);
                f.elements.b();
            }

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
            double pk = f.elements.A(f.priceHistory, cnt, now) / ModeTransitionDelta;
            if (!(pk > 0))
                pk = 0.5;
            float cx = band.X + band.Width / 2f;
            float cy = band.Y + 6f + r;
            float target = (float)System.Math.Max(0, System.Math.Min(1, frac / pk));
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
                f.cub = now;
            }

            // Keep repainting until the needle is within 0.002 of its target.
            f.forceRedraw = System.Math.Abs(target - f.cua) > 0.002f;
            float shown = f.cua;
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                var arc = new RectangleF(cx - r, cy - r, 2f * r, 2f * r);
                // In GDI+ a sweep from 180° through 180° with y pointing down traces the upper
                // half circle, left to right.
                g.DrawArc(f.GetPen(Color.FromArgb(90, pal.B.R, pal.B.G, pal.B.B), 3f, DashStyle.Solid), arc, 180f, 180f);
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

            var bf = f.GetFont(true, cfg.B + 3f, true);
            string top = frac >= 100 ? ((int)System.Math.Round(frac)).ToString() : frac.ToString(Resources.TextResources.ad());
            SizeF ts = g.MeasureString(top, bf);
            float digitY = cy + 1f;
            float bases = digitY + (ts.Height - lh) / 2f;
            g.DrawString(top, bf, f.GetSolidBrush(pal.b), cx - ts.Width / 2f, digitY);
            string peak = pk < ModeTransitionDelta ? pk.ToString(Resources.TextResources.af()) : ((int)System.Math.Round(pk)).ToString();
            g.DrawString(Resources.TextResources.aF(), fSmall, f.GetSolidBrush(pal.c), cx - r - 3f, bases);
            float pw = g.MeasureString(peak, fSmall).Width;
            g.DrawString(peak, fSmall, f.GetSolidBrush(pal.c), cx + r + 3f - pw, bases);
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
            f.rowHitAreas.Add((band, 760));
            f.levelTexts[760] = f.cty;
        }

        private void DomWinTape(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, Rectangle rect,
            Font fSmall, Font fNum, Color bull, Color bear, int headH, float adv, float padL, int pxChars, bool arrow)
        {
            TapeDrawState k = default;
            k.A = g;
            float lh = k.A.MeasureString(Resources.TextResources.vI(), fSmall).Height;
            int rowH = (int)System.Math.Ceiling(lh) + 1;
            k.ezk = f.GetFont(false, System.Math.Max(7.5f, cfg.B - 1.5f), false);
            float sLh = k.A.MeasureString(Resources.TextResources.vI(), k.ezk).Height;
            int sRowH = (int)System.Math.Ceiling(sLh) + 3;
            // Dial height is half the usable width, clamped to 26..60 px. gaugeH adds the label
            // lines and 12 px of padding.
            int dialH = cfg.W ? (int)System.Math.Max(26f, System.Math.Min(60f, (rect.Width - 24f) / 2f)) : 0;
            float dialLh = cfg.W ? k.A.MeasureString(Resources.TextResources.WQ(), f.GetFont(true, cfg.B + 3f, true)).Height : 0f;
            int gaugeH = cfg.W ? dialH + (int)System.Math.Ceiling(dialLh) + (int)System.Math.Ceiling(lh) + DomSvaDiskCap : 0;
            // The row count fits what remains below the header, gauge and column-title row. The
            // snapshot requests at least 5 rows and at least cfg.F.
            int maxRows = rowH > 0 ? (int)((rect.Height - headH - gaugeH - sRowH - 6f) / rowH) : 0;
            int n = DomTapeSnapshot(System.Math.Max(5, System.Math.Max(cfg.F, maxRows)), out TapeEntry[] rows);
            if (cfg.TapeAlertSize > 0)
                DomWinTapeAlertRows(f, cfg, rows, n);

            int[] flood = null;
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
            k.A.FillRectangle(f.GetSolidBrush(pal.a), rect.X, rect.Y, rect.Width, headH);
            k.A.DrawLine(f.GetPen(Color.FromArgb(120, pal.B.R, pal.B.G, pal.B.B), 1f, DashStyle.Solid),
                rect.X, rect.Y + headH - 1, rect.Right, rect.Y + headH - 1);
            k.A.DrawLine(f.GetPen(pal.B, 1f, DashStyle.Solid), rect.Right - 1, rect.Y, rect.Right - 1, rect.Bottom); // column divider
            // The header tooltip text is rebuilt only when the window setting changes.
            if (f.ctq != cfg.f) (f.ctq, f.cto) = (cfg.f,
                cfg.f > 0 ? Resources.TextResources.aBR() + cfg.f.ToString() + Resources.TextResources.aBr() : Resources.TextResources.aBq());
            long thSig = cfg.TapeSweepLevels * 1000003L + cfg.TapeSweepMs;
            if (f.ctr != thSig) (f.ctr, f.ctp) = (thSig,
                Resources.TextResources.aBS() + cfg.TapeSweepLevels.ToString() + Resources.TextResources.aBs() + cfg.TapeSweepMs.ToString() + Resources.TextResources.aBT());
            float hty = rect.Y + (headH - lh) / 2f;
            string wv = (cfg.f > 0 ? Resources.TextResources.aBt() + cfg.f.ToString() + Resources.TextResources.Xa() : Resources.TextResources.DefaultSymbolName()) +
                        (cfg.TapeMinSize > 0 ? (cfg.f > 0 ? Resources.TextResources.aB() : Resources.TextResources.DefaultSymbolName()) + Resources.TextResources.aBU() + DlFmt(cfg.TapeMinSize) : Resources.TextResources.DefaultSymbolName());
            float plW = wv.Length > 0 ? k.A.MeasureString(wv, fSmall).Width : 0;
            float lblW = k.A.MeasureString(Resources.TextResources.xS(), fSmall).Width;
            // The label is drawn only if it and the filter text both fit within the header.
            if (6 + lblW + 4 + plW <= rect.Width - 7)
            {
                k.A.DrawString(Resources.TextResources.xS(), fSmall, f.GetSolidBrush(pal.C), rect.X + 6, hty);
                f.rowHitAreas.Add((new Rectangle((int)(rect.X + 4), rect.Y, (int)System.Math.Ceiling(lblW) + 4, headH), 25));
                f.levelTexts[25] = Resources.TextResources.aBu();
            }

            if (wv.Length > 0)
            {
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

                f.rowHitAreas.Add((new Rectangle((int)plX, rect.Y, System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Min(plW, rect.Right - plX))), headH), 22));
            }

            FloatBounds v = DomTapeLayout(rect.X + 6 + padL, rect.Right - 7 - padL, adv, pxChars, arrow);
            if (cfg.W)
            {
                // A dial failure is swallowed so the tape still renders.
                try
                {
                    DomWinTapeDial(k.A, f, cfg, pal, new Rectangle(rect.X + 1, rect.Y + headH, rect.Width - 3, gaugeH), dialH, fSmall, lh);
                }
                catch
                {
                }
            }

            float head2Y = rect.Y + headH + gaugeH;
            k.ezl = head2Y + (sRowH - sLh) / 2f;
            BrushHolder2 k2;
            k2.A = f.GetSolidBrush(pal.c);
            if (v.dur > 0) k.A.DrawString(Resources.TextResources.aBV(), k.ezk, k2.A, v.arrR - 2, k.ezl);
            DrawRightText(Resources.TextResources.aBv(),
                v.arrTickRel, v.arrTickRel - pxChars * adv, ref k, ref k2);
            DrawRightText(Resources.TextResources.aBW(), v.pxTickRel, v.pxTickRel - 4 * adv, ref k, ref k2);
            DrawRightText(Resources.TextResources.WV(), v.qtyR, v.pxR, ref k, ref k2);
            f.rowHitAreas.Add((new Rectangle((int)v.pxR, (int)head2Y, System.Math.Max(1, rect.Right - 1 - (int)v.pxR), sRowH), 22));
            k.A.DrawLine(f.GetPen(Color.FromArgb(MicroLogHeartbeatIntervalSec, pal.B.R, pal.B.G, pal.B.B), 1f, DashStyle.Solid),
                rect.X + 4, head2Y + sRowH - 1, rect.Right - 5, head2Y + sRowH - 1);
            f.levelTexts[22] = f.cto;
            if (flood != null)
                f.levelTexts[DomFlowEqHeadH] = f.ctp;
            OvInkPairOn(bull, bear, pal.A, out Color bBs, out Color bBa);
            // Ink for flooded rows is picked against the tinted fill they sit on, not the plain
            // background.
            OvInkPairOn(bull, bear, OvOver(Color.FromArgb(38, bull.R, bull.G, bull.B), pal.A), out Color bFs, out Color _);
            OvInkPairOn(bull, bear, OvOver(Color.FromArgb(38, bear.R, bear.G, bear.B), pal.A), out Color _, out Color cBa);
            float y = head2Y + sRowH + 2;
            int drawn = 0;
            bool iEq = false;
            var sv = k.A.Clip;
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
                    Color ink = r2.cqc > 0 ? bull : r2.cqc < 0 ? bear : pal.C;
                    bool flooded = flood != null && flood[i] != 0;
                    Color ea2 = r2.cqc > 0 ? flooded ? bFs : bBs : r2.cqc < 0 ? flooded ? cBa : bBa : pal.C;
                    if (flooded)
                    {
                        k.A.FillRectangle(f.GetSolidBrush(Color.FromArgb(38, ink.R, ink.G, ink.B)), (float)(rect.X + 1), y, (float)(rect.Width - 2), (float)rowH);
                        f.rowHitAreas.Add((new Rectangle(rect.X + 1, (int)y, System.Math.Max(1, (int)v.pxR - rect.X - 2), rowH), DomFlowEqHeadH));
                    }

                    string tag = r2.cqe > 1 ? Resources.TextResources.WV() + r2.cqe.ToString() : null;
                    string price = DlFmt(r2.cqd);
                    string vol = (r2.a * cfg.Tick).ToString(Resources.TextResources.Db());
                    DomTapeRowX(in v, adv, padL, tag?.Length ?? 0, price.Length, vol.Length, arrow, out float tagX, out float priceX, out bool wantPrice, out float volX, out bool wantV, out float arrowX, out bool wantA, out float tmX, out int clockW);
                    if (tag != null)
                    {
                        k.A.DrawString(tag, fNum, f.GetSolidBrush(ea2), tagX, y);
                        iEq = true;
                    }

                    if (wantPrice)
                        k.A.DrawString(price, fNum, f.GetSolidBrush(ea2), priceX, y);
                    if (wantV)
                        k.A.DrawString(vol, fNum, f.GetSolidBrush(ea2), volX, y);
                    if (wantA && flooded)
                        k.A.DrawString(flood[i] > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS(), fNum, f.GetSolidBrush(ea2), arrowX, y);
                    if (clockW > 0)
                        k.A.DrawString(new DateTime(r2.A, DateTimeKind.Utc).ToLocalTime().ToString(clockW == 8 ? Resources.TextResources.cv() : Resources.TextResources.Xb()), fNum, f.GetSolidBrush(pal.c), tmX, y);
                    y += rowH;
                    drawn++;
                }

                if (drawn == 0)
                    k.A.DrawString(n == 0 ? Resources.TextResources.Xc() : Resources.TextResources.XC() + DlFmt(cfg.TapeMinSize), fSmall, f.GetSolidBrush(pal.c), rect.X + 4, y);
            }
            finally
            {
                k.A.Clip = sv;
            }

            if (iEq)
                f.rowHitAreas.Add((new Rectangle((int)v.pxR, (int)(head2Y + sRowH), System.Math.Max(1, rect.Right - 1 - (int)v.pxR), System.Math.Max(1, (int)(y - head2Y - sRowH))), 22));
        }

        private int BottomStripReservedHeight()
        {
            // Space is reserved only for the enabled grid in the bottom position.
            if (!BarStatsGridEnabled || BarStatsPosition != 0)
                return 0;
            if (!IsModuleActive(BarStatsGridEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11))
                return 0;
            int rowCount = (BarStatsShowVolume ? 1 : 0) + (BarStatsShowDelta ? 1 : 0) + (BarStatsShowDeltaPct ? 1 : 0) +
                           (BarStatsShowCumDelta ? 1 : 0) + (BarStatsShowMaxDelta ? 1 : 0) + (BarStatsShowMinDelta ? 1 : 0) +
                           (BarStatsShowVolPerSec ? 1 : 0) + (BarStatsShowDuration ? 1 : 0);
            // Row height is clamped to 10..24 px, even though the input allows up to 34, plus 4 px
            // padding. Three rows at 18 px reserve 58 px.
            return rowCount > 0 ? rowCount * System.Math.Max(10, System.Math.Min(24, BarStatsRowHeight)) + 4 : 0;
        }
    }
}
