/*
 * Draws the overlay chrome (rounded surfaces, badges, hairlines), coordinates placement with the
 * other tiers drawing on the same chart, and supplies color and row-geometry helpers for the depth
 * flow view. Coordination runs through AppDomain data entries keyed by a tier slot (0 to 4) and
 * the chart ID: each tier publishes a timestamped, separator-joined layout record, a HUD text
 * claim, a quick-stack liveness stamp and menu ownership, and readers ignore any entry older than
 * OvLayoutTtlTicks. This instance always occupies slot 3, so slots 0 to 2 count as lower tiers and
 * take precedence for HUD rows, legend floors and the quick-button stack. Screen occupancy is kept
 * in two swapped rectangle lists so the current and previous frames can both be hit-tested. The
 * color helpers use WCAG luminance and contrast to darken ink on light backgrounds and fill
 * 256-entry lookup tables for the flow heat map.
 */
using Contracts;
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;


namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Used in OvQuickBtnY as the fraction of the clip height where the quick-button stack
        /// starts, 0.35 of a 600 px clip being 210 px down.
        /// </summary>
        internal const float BARWIDTH_LERP_SPEED = 0.35f;
        /// <summary>
        /// Freshness window for every shared entry, in DateTime ticks of 100 ns, so 30,000,000
        /// ticks is 3 seconds; older entries count as a departed tier.
        /// </summary>
        internal const long OvLayoutTtlTicks = 30000000L;
        /// <summary>
        /// Grid index below which rows are pushed down by a gap, and the gap height in pixels;
        /// static, so every instance in the process shares one gap, and a height of 0 disables it.
        /// </summary>
        internal static int s_rowGapGi, s_rowGapH;
        private double _dlReservedRightW;
        private int _tmReservedRightW;
        private Rectangle _olToggleRect;
        /// <summary>
        /// int.MinValue means no top grid bottom is known; layout readers and publishers keep this
        /// sentinel unchanged rather than substituting a number.
        /// </summary>
        private int _bsgTopGridBottomY = int.MinValue;

        /// <summary>
        /// Top edge of the bottom grid, published as the sixth layout field and read back from
        /// other tiers by OvOtherGridBounds; int.MinValue when unknown.
        /// </summary>
        internal int _bsgBottomGridTopY = int.MinValue;
        /// <summary>
        /// Top and bottom of the quick-button stack being laid out this frame; the bottom is
        /// published as the stack floor that higher tiers stack beneath.
        /// </summary>
        internal int _ovQuickStackTopCur;
        internal int _ovQuickStackBottomCur;
        /// <summary>
        /// Snapshot of the current stack top, taken when the layout is published, so it holds the
        /// finished frame's value while the next frame is built.
        /// </summary>
        internal int _ovQuickStackTopLast;
        /// <summary>
        /// Prefix shared by every menu tag of this instance; OvMenuMineAny relies on a prefix match
        /// against it to recognise any of its panels as owner.
        /// </summary>
        private readonly string _ovMenuTok;
        /// <summary>
        /// Per-panel cache of the tags built by OvMenuTag; null slots are filled on first use.
        /// </summary>
        private readonly string[] _ovMenuTags;

        /// <summary>
        /// Double-buffered occupancy: OvOccBeginFrame swaps the lists so the previous frame's
        /// rectangles stay readable while the current one is refilled, without allocating a new
        /// list each frame.
        /// </summary>
        private List<RectangleF> _ovOccCur = new List<RectangleF>();
        private List<RectangleF> _ovOccLast = new List<RectangleF>();
        /// <summary>
        /// Bottom of the legend, published only while the legend toggle has a non-zero height.
        /// </summary>
        internal int _olBottomY;

        /// <summary>
        /// Chrome surface: one rounded hairline slab with a top/bottom gradient, optional soft
        /// shadow and an accent rim when hovered or active.
        /// </summary>
        internal void OvSurface(Graphics g, RectangleF rect, bool hovered = false, bool active = false,
                                int bgAlpha = 238, bool shadow = true, Color? borderColor = null)
        {
            // Empty or negative sizes draw nothing and leave the smoothing mode untouched.
            if (g == null || rect.Width <= 0 || rect.Height <= 0) return;
            var oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                 // The inner catch swallows drawing failures so a chrome glitch never breaks the
                 // paint pass, while the outer finally still restores the caller's smoothing mode.
                 try {
                     if (shadow)
                     {
                         // The shadow is the same rounded shape shifted 1 px right and 2 px down,
                         // darker when hovered (alpha 130 against 100).
                         using (var shAp = OvRoundedPath(new RectangleF(rect.X + 1f, rect.Y + 2f, rect.Width, rect.Height), 6f))
                         {
                             g.FillPath(FpBrush(Color.FromArgb(hovered ? 130 : 100, 0, 0, 0)), shAp);
                         }
                     }
                     // A wide translucent accent rim 2 px outside the slab marks hover only; an
                     // active control shows its own border colour instead.
                     if (hovered && !active)
                     {
                         using (var rim = OvRoundedPath(new RectangleF(rect.X - 2f, rect.Y - 2f, rect.Width + 4f, rect.Height + 4f), 8f))
                         {
                             g.DrawPath(FpPen(Color.FromArgb(70, OvAccent.R, OvAccent.G, OvAccent.B), 3f, DashStyle.Solid), rim);
                         }
                     }
                     using (var ap = OvRoundedPath(rect, 6f))
                     {
                         // Active adds 14 and hovered adds 10 to the fill alpha, capped at 255:
                         // the default 238 becomes 252 when active, while 250 would clip to 255.
                         int ctrlA = Math.Min(255, active ? bgAlpha + 14 : hovered ? bgAlpha + 10 : bgAlpha);
                         // Paint gradient into an EXPANDED bounds so the stroke (drawn on the
                         // un-expanded edge) blends two adjacent stops instead of the clamped single.
                         var padR = new RectangleF(rect.X - 1f, rect.Y - 1f, rect.Width + 2f, rect.Height + 2f);
                         // An angle of 90 degrees runs the gradient from the top colour down to
                         // the bottom colour.
                         using (var lgb = new LinearGradientBrush(padR,
                             Color.FromArgb(ctrlA, OvSurfaceTop), Color.FromArgb(ctrlA, OvSurfaceBot), 90f))
                             g.FillPath(lgb, ap);
                         // An explicit border colour wins; otherwise active, hovered and idle each
                         // get a fixed colour, and active or hovered rims are drawn thicker (1.8
                         // against 1.2).
                         var rimCol = borderColor ?? (active ? Color.FromArgb(248, 130, 205, 240)
                             : hovered ? Color.FromArgb(252, OvAccent.R, OvAccent.G, OvAccent.B)
                             : Color.FromArgb(205, OvBorder.R, OvBorder.G, OvBorder.B));
                         g.DrawPath(FpPen(rimCol, (active || hovered) ? 1.8f : 1.2f, DashStyle.Solid), ap);
                     }
                } catch { }
            }
            finally { g.SmoothingMode = oldMode; }
        }

        /// <summary>
        /// Small tinted badge with a text label; returns the badge width.
        /// </summary>
        internal float OvBadge(Graphics g, float x, float y, string text, Color c, bool strong)
        {
            // A null graphics or empty text draws nothing and reports width 0, so callers
            // advancing x by the result stay in place.
            if (g == null || string.IsNullOrEmpty(text)) return 0f;
            // The width is an estimate of 6 px per character plus 9 px padding rather than a text
            // measurement: "ABC" gives 27 px.
            float w = text.Length * 6f + 9f;
            float h = 13f;
            // Strong badges use a denser fill (alpha 62 against 36) and border (210 against 125)
            // in the same hue as the text.
            g.FillRectangle(FpBrush(Color.FromArgb(strong ? 62 : 36, c.R, c.G, c.B)), x, y, w, h);
            g.DrawRectangle(FpPen(Color.FromArgb(strong ? 210 : 125, c.R, c.G, c.B), 1f, DashStyle.Solid), x, y, w, h);
            g.DrawString(text, OvFontNum, FpBrush(c), x + 4f, y + 0.5f);
            return w;
        }

        internal void OvHairline(Graphics g, float x1, float y, float x2)
        {
            if (g == null) return;
            // A 1 px horizontal line in the dim border colour at alpha 70, used as a separator.
            g.DrawLine(FpPen(Color.FromArgb(70, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid), x1, y, x2, y);
        }

        /// <summary>
        /// Glyph buttons reuse the standard surface with the default alpha, shadow and border.
        /// </summary>
        private void DrawGlyphButtonFrame(Graphics g, Rectangle rect, bool hov, bool active) =>
            OvSurface(g, rect, hov, active);

        /// <summary>
        /// Widest right-side reserve of this indicator and every live peer on the chart.
        /// </summary>
        internal float OvRightReserve()
        {
            // Starts from this instance's own reserve, so the result is at least that even if
            // reading peers fails.
            float reserve = OvRightReserveOwn();
            try
            {
                int selfSlot = OvTierSlot(); string cid = OvChartIdSafe();
                AppDomain dom = AppDomain.CurrentDomain; long now = DateTime.UtcNow.Ticks;
                // Every other slot from 0 to 4 counts, lower or higher, so all live tiers agree on
                // the widest right margin; stale or malformed records are skipped by OvLayoutRead.
                for (int s = 0; s <= 4; s++)
                {
                    if (s == selfSlot) continue;
                    if (OvLayoutRead(dom, s, cid, now, out _, out _, out _, out int rightReserve))
                        reserve = Math.Max(reserve, rightReserve);
                }
            }
            catch { }
            return reserve;
        }

        internal float OvRightReserveOwn() => Math.Max((float)_tmReservedRightW, (float)_dlReservedRightW);

        /// <summary>
        /// Publishes this indicator's HUD text and returns the row it may use below the
        /// distinct texts of lower tiers; false when a lower tier already shows the same text.
        /// </summary>
        internal bool OvHudClaimRow(string text, out int row)
        {
            // Empty text claims nothing and takes row 0 without being published.
            row = 0;
            if (string.IsNullOrEmpty(text)) return true;
            try
            {
                string cid = OvChartIdSafe();
                AppDomain dom = AppDomain.CurrentDomain;
                long now = DateTime.UtcNow.Ticks;
                long ttl = OvLayoutTtlTicks;
                int selfSlot = OvTierSlot();
                var ic = CultureInfo.InvariantCulture;
                // The claim is written before the scan, so a higher tier scanning afterwards sees
                // it.
                dom.SetData(TextResources.HudClaimKeyPrefix() + selfSlot + TextResources.ChartKeySeparator() + cid,
                    now.ToString(ic) + TextResources.FieldSeparator() + text);
                var seen = new List<string>();
                // Only lower slots are scanned, so lower tiers never move for higher ones.
                for (int s = 0; s < selfSlot; s++)
                {
                    if (!(dom.GetData(TextResources.HudClaimKeyPrefix() + s + TextResources.ChartKeySeparator() + cid) is string raw)) continue;
                    int cut = raw.IndexOf(TextResources.FieldSeparator(), StringComparison.Ordinal);
                    // A separator at index 0 or missing means no timestamp, so the entry is
                    // ignored.
                    if (cut <= 0) continue;
                    if (!long.TryParse(raw.Substring(0, cut), NumberStyles.Integer, ic, out long at)) continue;
                    // Claims at least OvLayoutTtlTicks old belong to a tier that stopped drawing
                    // and are ignored.
                    if (now - at >= ttl) continue;
                    string peer = raw.Substring(cut + TextResources.FieldSeparator().Length);

                    // Identical text from a lower tier wins: this tier is told not to draw its
                    // copy.
                    if (peer == text) { row = 0; return false; }
                    if (!seen.Contains(peer)) seen.Add(peer);
                }
                // The row is the number of distinct live texts below: if slots 0 and 1 show "A"
                // and "B" and this tier shows "C", row is 2; if slot 1 also shows "C", the method
                // returns false instead.
                row = seen.Count;
                return true;
            }
            catch { row = 0; return true; }
        }

        /// <summary>
        /// Fixed slot among 0 to 4; a lower number means higher precedence in the shared layout.
        /// </summary>
        internal static int OvTierSlot() => 3;

        private string OvChartIdSafe()
        {
            // Falls back to the default symbol name when there is no chart or reading its ID
            // throws, so keys still form.
            try { return CurrentChart?.ID ?? TextResources.DefaultSymbolName(); }
            catch { return TextResources.DefaultSymbolName(); }
        }

        /// <summary>
        /// Builds the tag once per panel from the instance token, a separator and the panel number,
        /// then reuses the cached string; panel must be a valid index into _ovMenuTags.
        /// </summary>
        private string OvMenuTag(int panel) =>
            _ovMenuTags[panel] ?? (_ovMenuTags[panel] = _ovMenuTok + TextResources.MenuTagSeparator() + panel.ToString());

        internal void OvMenuClaim(int panel)
        {
            // Last writer wins: the chart-wide owner key is simply overwritten with this panel's
            // tag.
            try { AppDomain.CurrentDomain.SetData(TextResources.MenuOwnerKeyPrefix() + OvChartIdSafe(), OvMenuTag(panel)); }
            catch { }
        }

        internal bool OvMenuMine(int panel)
        {
            try
            {
                // No owner recorded counts as owned, and read errors also answer true, so a menu
                // is never left without a drawer.
                string? owner = AppDomain.CurrentDomain.GetData(TextResources.MenuOwnerKeyPrefix() + OvChartIdSafe()) as string;
                return owner == null || owner == OvMenuTag(panel);
            }
            catch { return true; }
        }

        private bool OvMenuMineAny()
        {
            try
            {
                string? owner = AppDomain.CurrentDomain.GetData(TextResources.MenuOwnerKeyPrefix() + OvChartIdSafe()) as string;
                if (owner == null) return true;
                // Any panel of this instance counts, because all of its tags begin with
                // _ovMenuTok.
                return owner.StartsWith(_ovMenuTok, StringComparison.Ordinal);
            }
            catch { return true; }
        }

        internal void OvMenuPublishTop(int panel, Action<object>? draw)
        {
            try
            {
                // Clearing (a null draw) is allowed only by the current owner, so one tier cannot
                // erase another's open menu; publishing a delegate needs no ownership check.
                if (draw == null && !OvMenuMine(panel)) return;
                // The entry pairs a timestamp with the draw delegate so readers can drop it once
                // older than OvLayoutTtlTicks.
                AppDomain.CurrentDomain.SetData(TextResources.MenuTopKeyPrefix() + OvChartIdSafe(),
                    draw == null ? null : new object[] { DateTime.UtcNow.Ticks, draw });
            }
            catch { }
        }

        internal void OvMenuRepaintForeignTop(Graphics g)
        {
            // Nothing to repaint when this instance owns the menu, since it draws its own menu
            // directly.
            if (g == null || OvMenuMineAny()) return;
            try
            {
                // Repaints another tier's menu on top of this tier's drawing, provided the entry
                // is well-formed and fresh; the delegate receives this Graphics as its argument.
                if (!(AppDomain.CurrentDomain.GetData(TextResources.MenuTopKeyPrefix() + OvChartIdSafe()) is object[] entry) || entry.Length < 2) return;
                if (!(entry[0] is long at) || DateTime.UtcNow.Ticks - at >= OvLayoutTtlTicks) return;
                (entry[1] as Action<object>)?.Invoke(g);
            }
            catch { }
        }

        internal void OvMenuClearTopIfMine()
        {
            try
            {
                // Only the owner removes the top-menu entry, keeping a foreign menu in place.
                if (OvMenuMineAny()) AppDomain.CurrentDomain.SetData(TextResources.MenuTopKeyPrefix() + OvChartIdSafe(), null);
            }
            catch { }
        }

        internal int OvQuickBtnY(Rectangle clip)
        {
            // Base start at 35% of the clip height; with Top 0 and Height 600 this is 210.
            int by = clip.Top + (int)(clip.Height * BARWIDTH_LERP_SPEED);
            if (_bsgTopGridBottomY != int.MinValue)
                by = Math.Max(by, _bsgTopGridBottomY + 24);          // clear the TOP panel too
            // Each button already drawn this frame adds 32 px below the shared stack start.
            int yStack = OvQuickStackStart(by) + (_ovQuickBtnDrawn * 32);
            // The first button of the frame records the stack top.
            if (_ovQuickBtnDrawn == 0) _ovQuickStackTopCur = yStack;
            // The bottom is refreshed on every call, so after the last button it marks the floor
            // of the whole stack.
            _ovQuickStackBottomCur = yStack + OvQuickBtnSize;        // last-used bottom = legend floor
            return yStack;
        }

        private int OvQuickStackStart(int by)
        {
            int selfSlot = OvTierSlot();
            try
            {
                string cid = OvChartIdSafe();
                AppDomain dom = AppDomain.CurrentDomain;
                long now = DateTime.UtcNow.Ticks;
                // Writes a bare timestamp under this slot's quick-stack key, so lower-tier peers
                // are seen as alive even before they publish a layout.
                dom.SetData(TextResources.QuickStackKeyPrefix() + selfSlot + TextResources.ChartKeySeparator() + cid, now);   // liveness
                int floor = int.MinValue, happenedStack = 0;
                // Stack button height of each lower tier that is alive but publishes no layout.
                int[] peerStack = { 32, 64, 64, 32 };
                for (int s = 0; s <= 4; s++)
                {
                    if (s == selfSlot) continue;
                    // Any live tier's top grid pushes the start 24 px under it; only lower tiers
                    // contribute their stack bottom plus 6 px as a floor.
                    if (OvLayoutRead(dom, s, cid, now, out int g, out int q, out int l, out int r))
                    {
                        if (g != int.MinValue) by = Math.Max(by, g + 24);
                        if (s < selfSlot && q != int.MinValue) floor = Math.Max(floor, q + 6);
                    }
                    else if (s < selfSlot && s < 4 && dom.GetData(TextResources.QuickStackKeyPrefix() + s + TextResources.ChartKeySeparator() + cid) is long vk && (now - vk) < OvLayoutTtlTicks)
                        happenedStack += peerStack[s];
                }
                // Example: base 210, slot 0 alive without layout (+32), slot 1 stack bottom 260
                // (floor 266): max(242, 266) = 266. On any exception the unadjusted base is
                // returned.
                return Math.Max(by + happenedStack, floor);
            }
            catch { return by; }
        }

        /// <summary>
        /// Parses a record "ticks|gridBottom|stackBottom|legendBottom|rightReserve[|bottomGridTop]"
        /// with the separator from TextResources; returns false for missing, short or stale
        /// records.
        /// </summary>
        private static bool OvLayoutRead(AppDomain dom, int s, string cid, long now, out int gridBottom, out int stackBottom, out int legendBottom, out int rightReserve)
        {
            // Outputs start as sentinels, so a false return or an unparsable field yields
            // int.MinValue (and 0 for the reserve).
            gridBottom = int.MinValue; stackBottom = int.MinValue; legendBottom = int.MinValue; rightReserve = 0;
            if (!(dom.GetData(TextResources.LayoutKeyPrefix() + s + TextResources.ChartKeySeparator() + cid) is string raw)) return false;
            var parts = raw.Split(new[] { TextResources.FieldSeparator() }, StringSplitOptions.None);
            if (parts.Length < 5) return false;
            var ic = CultureInfo.InvariantCulture;
            if (!long.TryParse(parts[0], NumberStyles.Integer, ic, out long at)) return false;
            long age = now - at;
            // Negative age, a stamp in the future, is rejected as well as one at least 3 seconds
            // old.
            if (age < 0 || age >= OvLayoutTtlTicks) return false;   // gone peer: slot freed
            // Each field parses independently, so one bad field only blanks that value while the
            // record still counts as live.
            if (!int.TryParse(parts[1], NumberStyles.Integer, ic, out gridBottom)) gridBottom = int.MinValue;
            if (!int.TryParse(parts[2], NumberStyles.Integer, ic, out stackBottom)) stackBottom = int.MinValue;
            if (!int.TryParse(parts[3], NumberStyles.Integer, ic, out legendBottom)) legendBottom = int.MinValue;
            if (!int.TryParse(parts[4], NumberStyles.Integer, ic, out rightReserve)) rightReserve = 0;
            return true;
        }

        internal void OvOccBeginFrame()
        {
            // Swap rather than copy: last frame's list becomes _ovOccLast and the recycled list is
            // cleared for refilling.
            var tmp = _ovOccLast; _ovOccLast = _ovOccCur; _ovOccCur = tmp; _ovOccCur.Clear();
        }

        internal void OvOccAdd(float x, float y, float w, float h)
        {
            // Zero or negative sizes are dropped, and additions beyond OvOccCap are silently
            // ignored.
            if (w <= 0 || h <= 0 || _ovOccCur.Count >= OvOccCap) return;
            _ovOccCur.Add(new RectangleF(x, y, w, h));
        }

        internal int OvOccCurCount => _ovOccCur.Count;

        /// <summary>
        /// Only the first upTo current rectangles are tested, so a caller can pass an earlier
        /// OvOccCurCount to check against items placed before itself; the first intersecting one is
        /// returned.
        /// </summary>
        internal bool OvOccHitCur(RectangleF r, int upTo, out RectangleF hit)
        {
            var cur = _ovOccCur;
            int n = Math.Min(upTo, cur.Count);
            for (int i = 0; i < n; i++) if (cur[i].IntersectsWith(r)) { hit = cur[i]; return true; }
            hit = RectangleF.Empty; return false;
        }

        internal bool OvOccHitLast(RectangleF r)
        {
            var prev = _ovOccLast;
            // The previous frame's full list is tested, for items whose current-frame neighbours
            // are not placed yet.
            for (int i = 0; i < prev.Count; i++) if (prev[i].IntersectsWith(r)) return true;
            return false;
        }

        internal void OvLayoutPublish()
        {
            // Snapshot taken before publishing so the finished frame's stack top survives the next
            // frame's reset.
            _ovQuickStackTopLast = _ovQuickStackTopCur;
            try
            {
                var ic = CultureInfo.InvariantCulture;
                // A hidden legend (zero-height toggle) publishes int.MinValue, so peers add no
                // floor for it.
                int legend = _olToggleRect.Height > 0 ? _olBottomY : int.MinValue;
                // Rounded up so peers never reserve less than this tier draws.
                int right = (int)Math.Ceiling(OvRightReserveOwn());
                int yTop = int.MinValue;
                { yTop = _bsgBottomGridTopY; }
                // Field order must match OvLayoutRead's positions 0 to 4, and the sixth field is
                // read only by OvOtherGridBounds.
                string value = DateTime.UtcNow.Ticks.ToString(ic) + TextResources.FieldSeparator()
                    + _bsgTopGridBottomY.ToString(ic) + TextResources.FieldSeparator()
                    + _ovQuickStackBottomCur.ToString(ic) + TextResources.FieldSeparator()
                    + legend.ToString(ic) + TextResources.FieldSeparator()
                    + right.ToString(ic) + TextResources.FieldSeparator()
                    + yTop.ToString(ic);
                AppDomain.CurrentDomain.SetData(TextResources.LayoutKeyPrefix() + OvTierSlot() + TextResources.ChartKeySeparator() + OvChartIdSafe(), value);
            }
            catch { }
        }

        internal void OvOtherGridBounds(out int topGridBottom, out int bottomGridTop)
        {
            // Both outputs stay int.MinValue when no live tier reports a value.
            topGridBottom = int.MinValue; bottomGridTop = int.MinValue;
            try
            {
                int selfSlot = OvTierSlot(); string cid = OvChartIdSafe();
                AppDomain dom = AppDomain.CurrentDomain; long now = DateTime.UtcNow.Ticks;
                var ic = CultureInfo.InvariantCulture;
                for (int s = 0; s <= 4; s++)
                {
                    if (s == selfSlot) continue;
                    if (!OvLayoutRead(dom, s, cid, now, out int g, out _, out _, out _)) continue;
                    // The lowest top-grid bottom among the other live tiers, i.e. the largest y.
                    if (g != int.MinValue) topGridBottom = Math.Max(topGridBottom, g);
                    // The raw record is read again because OvLayoutRead does not return the sixth
                    // field; a tier's bottom-grid top is taken only from five-plus-one field
                    // records.
                    if ((dom.GetData(TextResources.LayoutKeyPrefix() + s + TextResources.ChartKeySeparator() + cid) as string)?.Split(new[] { TextResources.FieldSeparator() }, StringSplitOptions.None) is
 { Length: >= 6 } p
                        && int.TryParse(p[5], NumberStyles.Integer, ic, out int yt) && yt != int.MinValue)
                        bottomGridTop = bottomGridTop == int.MinValue ? yt : Math.Min(bottomGridTop, yt);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lowest edge among the other indicators' top grids and the legends of lower tiers.
        /// </summary>
        internal int OvLegendFloorY()
        {
            // int.MinValue is returned when no live peer contributes, telling the caller there is
            // no floor.
            int happened = int.MinValue;
            try
            {
                int selfSlot = OvTierSlot(); string cid = OvChartIdSafe();
                AppDomain dom = AppDomain.CurrentDomain; long now = DateTime.UtcNow.Ticks;
                for (int s = 0; s <= 4; s++)
                {
                    if (s == selfSlot) continue;
                    if (!OvLayoutRead(dom, s, cid, now, out int g, out int q, out int l, out _)) continue;
                    // Every other live tier's top grid counts with 8 px clearance; only lower
                    // tiers' legends count, with 6 px.
                    if (g != int.MinValue) happened = Math.Max(happened, g + 8);
                    if (s < selfSlot && l != int.MinValue) happened = Math.Max(happened, l + 6);
                }
            }
            catch { }
            return happened;
        }

        /// <summary>
        /// Relative luminance per WCAG (sRGB, gamma-expanded).
        /// </summary>
        internal static double Luminance(Color c) =>
            0.2126 * LinearizeChannel(c.R) + 0.7152 * LinearizeChannel(c.G) + 0.0722 * LinearizeChannel(c.B);

        /// <summary>
        /// Expands an 8-bit sRGB channel to linear light, linear below 0.04045 and a 2.4 power
        /// curve above.
        /// </summary>
        private static double LinearizeChannel(int v)
        {
            double s = v / 255.0;
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        internal static double OvContrast(Color a, Color b)
        {
            // Orders the two luminances so the ratio runs from 1 (equal) to 21 (black against
            // white).
            double la = Luminance(a), lb = Luminance(b);
            if (la < lb) { var t = la; la = lb; lb = t; }
            return (la + 0.05) / (lb + 0.05);
        }

        /// <summary>
        /// Source-over of <paramref name="top"/> at its alpha over an opaque <paramref name="bottom"/>.
        /// </summary>
        internal static Color OvOver(Color top, Color bottom)
        {
            // The top alpha weights the blend and the result is opaque, so bottom's own alpha is
            // ignored: 50% pure red over white gives (255, 128, 128).
            double a = top.A / 255.0;
            return Color.FromArgb(
                (int)Math.Round(top.R * a + bottom.R * (1 - a)),
                (int)Math.Round(top.G * a + bottom.G * (1 - a)),
                (int)Math.Round(top.B * a + bottom.B * (1 - a)));
        }

        /// <summary>
        /// Scales the RGB channels toward zero by t while keeping alpha: t = 0 leaves the colour, t
        /// = 1 gives black.
        /// </summary>
        private static Color OvToBlack(Color c, double t) =>
            Color.FromArgb(c.A,
                (int)Math.Round(c.R * (1 - t)), (int)Math.Round(c.G * (1 - t)), (int)Math.Round(c.B * (1 - t)));

        /// <summary>
        /// Minimal hue-preserving taint toward black until <paramref name="c"/> reaches
        /// the required contrast on a light background; dark backgrounds keep the color.
        /// </summary>
        internal static Color InkOnBackground(Color c, Color bg, double need = 4.5)
        {
            // Backgrounds with luminance below 0.18 return the colour unchanged, as does a colour
            // already meeting the target.
            if (Luminance(bg) < 0.18 || OvContrast(c, bg) >= need) return c;
            // Bisection on the darkening amount: 14 halvings resolve it to about 1/16384, and hi
            // always stays on the side that passes or at full black.
            double lo = 0, hi = 1;
            for (int i = 0; i < 14; i++)
            {
                double m = (lo + hi) * 0.5;
                if (OvContrast(OvToBlack(c, m), bg) >= need) hi = m; else lo = m;
            }
            // hi is returned because it is the passing end; at luminance 0.18 black still reaches
            // (0.23/0.05) = 4.6, so the default 4.5 target is always met, while a higher target
            // may end at black.
            return OvToBlack(c, hi);
        }

        /// <summary>
        /// <paramref name="bullT"/>/<paramref name="bearT"/> each clear the background contrast
        /// and stay distinguishable from each other.
        /// </summary>
        internal static void OvInkPairOn(Color bull, Color bear, Color bg, out Color bullT, out Color bearT)
        {
            bullT = InkOnBackground(bull, bg);
            bearT = InkOnBackground(bear, bg);
            // Unchanged inputs mean the background was dark or already readable, so the original
            // pair is kept as it is.
            if (bullT == bull && bearT == bear) return;
            int dr = bullT.R - bearT.R, dg = bullT.G - bearT.G, db = bullT.B - bearT.B;
            // The pair counts as distinct if its RGB distance is at least 60 or its contrast ratio
            // is at least 1.5.
            if (dr * dr + dg * dg + db * db >= 60 * 60 || OvContrast(bullT, bearT) >= 1.5) return;
            // The pair collapsed: darken the darker one only.
            bool bearDark = Luminance(bear) <= Luminance(bull);
            Color adj = bearDark ? bullT : bearT;
            Color fix = bearDark ? bearT : bullT;
            // Darkens every channel by 3 per step, at most 64 steps, until the ratio reaches 1.5
            // or the colour is black.
            for (int i = 0; i < 64 && OvContrast(adj, fix) < 1.5 && (fix.R | fix.G | fix.B) != 0; i++)
                fix = Color.FromArgb(fix.A, Math.Max(0, fix.R - 3), Math.Max(0, fix.G - 3), Math.Max(0, fix.B - 3));
            if (bearDark) bearT = fix; else bullT = fix;
        }

        // The row gap is the only non-uniform vertical tick; mapping clicks through it keeps the
        // drawn grid and the real hit geometry identical. gapH==0 => pure legacy floor division.
        internal static int DomGeoTop(int gi, int nG, int rowH) =>
            ((nG - 1 - gi) * rowH) + ((s_rowGapH > 0 && gi < s_rowGapGi) ? s_rowGapH : 0);

        /// <summary>
        /// Middle of a possibly fractional row; the gap applies below gapGi - 0.5, so a mid-point
        /// exactly between two rows splits on the half-row boundary.
        /// </summary>
        internal static float DomGeoMid(double gi, int nG, int rowH) =>
            (float)((nG - 1 - gi) * rowH) + (rowH * 0.5f) + (s_rowGapH > 0 && gi < s_rowGapGi - 0.5 ? s_rowGapH : 0);

        /// <summary>
        /// Rows run top to bottom from gi = nG-1 at yRel 0; a row height of zero or less returns
        /// int.MinValue as "no row".
        /// </summary>
        internal static int DomGeoGiAt(int yRel, int nG, int rowH, int gapGi, int gapH)
        {
            if (rowH <= 0) return int.MinValue;
            // Example nG 10, rowH 20, gapGi 4, gapH 6: the gap spans y 120 to 125, so y 119 maps
            // to row 4, y 123 to none and y 126 to row 3, matching DomGeoTop.
            int gapTop = (nG - gapGi) * rowH;
            // Without a gap, or above it, plain floor division; Math.Floor keeps negative y
            // mapping upward rather than toward zero.
            if (gapH <= 0 || yRel < gapTop) return nG - 1 - (int)Math.Floor(yRel / (double)rowH);
            if (yRel < gapTop + gapH) return int.MinValue;            // the spacing belongs to no row
            // Below the gap, the gap height is removed before dividing.
            return nG - 1 - ((yRel - gapH) / rowH);
        }

        /// <summary>
        /// Uses the shared static gap, the same one DomGeoTop and DomGeoMid draw with.
        /// </summary>
        internal static int DomGeoGiAt(int yRel, int nG, int rowH) =>
            DomGeoGiAt(yRel, nG, rowH, s_rowGapGi, s_rowGapH);

        private static void DomFlowEnsureLut(DomFlowState v, Palette pal, Color bull, Color bear, bool soft)
        {
            Color hot = DomFlowHot(pal);
            // Folds the background, hot, bull and bear colours and the soft flag into one key
            // stored in firstTradeTicks, so the tables are rebuilt only when one of them changes.
            long key = ((long)pal.Background.ToArgb() << 32) ^ (uint)hot.ToArgb()
                       ^ ((long)bull.ToArgb() << 16) ^ (uint)bear.ToArgb()
                       ^ (soft ? 0x5A5A5A5A00000000L : 0);
            if (v.firstTradeTicks == key) return;
            v.firstTradeTicks = key;
            // Integer perceived brightness with 299/587/114 weights; below 128 selects the dark
            // ramp.
            bool dark = ((pal.Background.R * 299) + (pal.Background.G * 587) + (pal.Background.B * 114)) / 1000 < 128;
            for (int i = 0; i < 256; i++)
            {
                double t = i / 255.0;
                // Entry i holds the colour for intensity i/255: the soft style uses the multi-stop
                // ramp, otherwise a straight blend from background to hot.
                v.histogramBuckets[i] = soft ? DomFlowRamp(pal.Background, t, dark)
                                                : DomFlowMix(pal.Background, hot, t);
                // redBuckets blends toward bull and greenBuckets toward bear, each starting from
                // the background at index 0.
                v.redBuckets[i] = DomFlowMix(pal.Background, bull, t);
                v.greenBuckets[i] = DomFlowMix(pal.Background, bear, t);
            }
        }

        private static int DomFlowRamp(Color bg, double t, bool dark)
        {
            // t is clamped to 0..1 first, so out-of-range inputs take the end colours.
            t = Math.Max(0, Math.Min(1, t));
            if (dark) return DomFlowRampDark(bg, t);
            Color cold  = Color.FromArgb(196, 208, 236);
            Color blue  = Color.FromArgb(88, 128, 214);
            Color cyan  = Color.FromArgb(46, 110, 210);
            Color white = Color.FromArgb(238, 214, 60);
            Color warm  = Color.FromArgb(250, 136, 26);
            Color red   = Color.FromArgb(228, 44, 32);
            // Six stops on light backgrounds, each segment rescaled to 0..1: t = 0.41 lies in the
            // third segment with (0.41 - 0.32)/0.18 = 0.5.
            if (t <= 0.10) return DomFlowMix(bg, cold, t / 0.10);
            if (t <= 0.32) return DomFlowMix(cold, blue, (t - 0.10) / 0.22);
            if (t <= 0.50) return DomFlowMix(blue, cyan, (t - 0.32) / 0.18);
            if (t <= 0.66) return DomFlowMix(cyan, white, (t - 0.50) / 0.16);
            if (t <= 0.83) return DomFlowMix(white, warm, (t - 0.66) / 0.17);
            return DomFlowMix(warm, red, (t - 0.83) / 0.17);
        }

        /// <summary>
        /// Unpacks 0xRRGGBB from an int into an opaque colour; any high byte is discarded.
        /// </summary>
        private static Color DomFlowRgb(int c) => Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255);

        private static int DomFlowRampDark(Color bg, double t)
        {
            // Finds the first stop at or above t and blends from the previous colour, using the
            // background instead of the first stored colour for the opening segment.
            for (int k = 1; k < darkRampStops.Length; k++)
                if (t <= darkRampStops[k])
                    return DomFlowMix(k == 1 ? bg : DomFlowRgb(darkRampColors[k - 1]), DomFlowRgb(darkRampColors[k]),
                                      (t - darkRampStops[k - 1]) / (darkRampStops[k] - darkRampStops[k - 1]));
            // Past the last stop, the last colour is returned unchanged.
            return DomFlowMix(DomFlowRgb(darkRampColors[darkRampColors.Length - 1]), DomFlowRgb(darkRampColors[darkRampColors.Length - 1]), 0);
        }

        /// <summary>
        /// Blends two packed colours channel by channel, truncating toward zero and forcing alpha
        /// to 255; unlike DomFlowMix, t is not clamped here.
        /// </summary>
        private static int DomFlowMixArgb(int a, int b, double t)
        {
            int r = (int)(((a >> 16) & 255) + ((((b >> 16) & 255) - ((a >> 16) & 255)) * t));
            int g = (int)(((a >> 8) & 255) + ((((b >> 8) & 255) - ((a >> 8) & 255)) * t));
            int bl = (int)((a & 255) + (((b & 255) - (a & 255)) * t));
            return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | bl;
        }

        /// <summary>
        /// Soft mode bends intensity by the exponent PhaseTransitionBigTradeBiasThreshold after
        /// clamping negatives to 0; otherwise t passes through.
        /// </summary>
        private static double DomFlowCurve(double t, bool soft)
            => soft ? Math.Pow(Math.Max(0, t), PhaseTransitionBigTradeBiasThreshold) : t;

        /// <summary>
        /// Quantized LUT index in 1..255.
        /// </summary>
        private static int DomFlowLvl(double t)
            => Math.Min(255, Math.Max(1, (int)Math.Round(1 + (254 * t))));

        private static Color DomFlowSwatch(DomFlowState v, double t) => Color.FromArgb(v.histogramBuckets[DomFlowLvl(t)]);

        private static Color DomFlowSwatchOf(int[] lut, double t) => Color.FromArgb(lut[DomFlowLvl(t)]);

        /// <summary>
        /// Dark backgrounds get a light blue hot colour and light ones a dark blue, using the same
        /// brightness test as the table builder.
        /// </summary>
        private static Color DomFlowHot(Palette pal)
        {
            bool dark = ((pal.Background.R * 299) + (pal.Background.G * 587) + (pal.Background.B * 114)) / 1000 < 128;
            return dark ? Color.FromArgb(150, 196, 238) : Color.FromArgb(24, 66, 128);
        }

        private static int DomFlowMix(Color a, Color b, double t)
        {
            // Clamped t, channels truncated toward zero: blending 0 to 255 at t 0.5 gives 127; the
            // packed result is always opaque.
            t = Math.Max(0, Math.Min(1, t));
            int r = (int)(a.R + ((b.R - a.R) * t));
            int g = (int)(a.G + ((b.G - a.G) * t));
            int bl = (int)(a.B + ((b.B - a.B) * t));
            return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | bl;
        }

        private static string DomFlowTipText(DomWindowConfig cfg, double heatTop, double heatLo, double tradeRef,
            string spanTxt, bool dark)
        {
            // Joins resource fragments in a fixed order: span, mode label, value range, hue and
            // percentile notes, marker settings, side split, trade reference, minimum size, then
            // totals and labels; branches with nothing to add append
            // TextResources.DefaultSymbolName(). The range text needs heatTop > 0; heat mode with
            // rank blend shows low to top, otherwise a range only when 0 < heatLo < heatTop, else
            // the top alone. The blend note shows 100 minus FlowHeatUpperPct.
            return TextResources.FlowTipHead() + spanTxt + TextResources.FlowTipSpanTail()
                + (cfg.FlowHeatStyleIndex == 0 ? TextResources.FlowTipHeatModeLabel() : TextResources.FlowTipAltModeLabel())
                + (heatTop > 0
                    ? cfg.FlowHeatStyleIndex == 0
                      ? cfg.FlowHeatRankBlend
                        ? TextResources.FlowTipRankRangeHead() + DlFmt(heatLo) + TextResources.FlowTipRangeArrow() + DlFmt(heatTop) + TextResources.FlowTipRankRangeTail()
                        : (heatLo > 0 && heatLo < heatTop
                        ? TextResources.FlowTipRangeHead() + DlFmt(heatLo) + TextResources.FlowTipRangeArrow() + DlFmt(heatTop) + TextResources.FlowTipRangeTail()
                        : TextResources.FlowTipTopHead() + DlFmt(heatTop) + TextResources.FlowTipTopTail())
                      : TextResources.FlowTipAltTopHead() + DlFmt(heatTop) + TextResources.FlowTipMaxLabel()
                        + (cfg.FlowHeatLogScale ? TextResources.FlowTipLogScale() : TextResources.FlowTipLinearScale())
                        + TextResources.FlowTipScaleTail()
                    : TextResources.DefaultSymbolName())
                + (cfg.FlowHeatStyleIndex == 0
                    ? cfg.FlowHeatRankBlend
                      ? TextResources.FlowTipHueHead() + (dark ? TextResources.FlowTipHueDark() : TextResources.FlowTipHueLight()) + TextResources.FlowTipRankHueTail()
                      : TextResources.FlowTipHueHead() + (dark ? TextResources.FlowTipHueDark() : TextResources.FlowTipHueLight())
                        + TextResources.FlowTipLowerPctHead() + cfg.FlowHeatLowerPct.ToString()
                        + TextResources.FlowTipBlendHead() + (100 - cfg.FlowHeatUpperPct).ToString() + TextResources.FlowTipBlendTail()
                    : cfg.FlowHeatLowerPct > 0
                      ? TextResources.FlowTipAnchorHead() + cfg.FlowHeatLowerPct.ToString() + TextResources.FlowTipAnchorTail()
                      : TextResources.DefaultSymbolName())
                + (cfg.FlowMarkersOn ? TextResources.FlowTipMarkersOn() : TextResources.FlowTipMarkersOff())
                + TextResources.FlowTipMarkersTail()
                + (cfg.FlowMarkerAccent ? TextResources.FlowTipAccentOn() : TextResources.DefaultSymbolName())
                + (cfg.FlowSplitSides ? TextResources.FlowTipSplitSidesOn() : TextResources.FlowTipSplitSidesOff())
                + (tradeRef > 0
                    ? TextResources.FlowTipTradeRefHead() + DlFmt(tradeRef) + TextResources.FlowTipMaxLabel()
                      + (cfg.FlowMarkerScale > 0 ? TextResources.FlowTipScaledMarkers() : TextResources.FlowTipFixedMarkers())
                      + TextResources.FlowTipTradeRefTail()
                    : TextResources.DefaultSymbolName())
                + (cfg.FlowMinTradeSize > 0
                    ? TextResources.FlowTipMinSizeHead() + cfg.FlowMinTradeSize.ToString() + TextResources.FlowTipMinSizeTail()
                    : TextResources.DefaultSymbolName())
                + (cfg.FlowShowTotals
                    ? TextResources.FlowTipTotalsOn() + (cfg.FlowShowLabels ? TextResources.FlowTipLabelsWithTotals() : TextResources.DefaultSymbolName())
                    : cfg.FlowShowLabels ? TextResources.FlowTipLabelsOnly() : TextResources.DefaultSymbolName())
                + TextResources.FlowTipTail();
        }
    }
}
