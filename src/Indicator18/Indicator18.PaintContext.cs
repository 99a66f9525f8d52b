/*
 * Draws the labels, value texts, grid lines and delta bars of one paint pass, through a nested
 * PaintContext that holds the graphics surface, fonts, palette and layout geometry. String item
 * keys, compared against TextResources values, choose a layout weight in GetWeight and a
 * long/short label pair in GetLabelPair. The drawing helpers measure each text against the width
 * available and fall back to a shorter form, clip it, or skip it. Label helpers pass a LabelState
 * by ref, whose counter A numbers each hover region added to Canvas.rowHitAreas and
 * Canvas.levelTexts. Value helpers pass a FloatValueHolder whose A is the shared text baseline.
 */
namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        private sealed partial class PaintContext
        {
            /// <summary>
            /// Returns the width weight for item key da: a fixed fraction, or 0 when that item's
            /// toggle is off, so a hidden item takes no width. Cases are tried in order by string
            /// equality, and an unknown key gets 0. Two keys share ShowLevelB and two share
            /// ShowLevelC, so each toggle controls both of its keys.
            /// </summary>
            internal float GetWeight(string da)
            {
                switch (da)
                {
                    case var _ when da == Resources.TextResources.ye(): return ShowLevelA ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.yB(): return ShowLevelB ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.yF(): return ShowLevelC ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.Wq(): return ShowLevelD ? 0.13f : 0f;
                    case var _ when da == Resources.TextResources.yf(): return ShowLevelE ? 0.15f : 0f;
                    case var _ when da == Resources.TextResources.yG(): return ShowLevelF ? 0.13f : 0f;
                    // These three keys have no toggle and always keep their weight.
                    case var _ when da == Resources.TextResources.Wr(): return 0.22f;
                    case var _ when da == Resources.TextResources.uE(): return 0.15f;
                    case var _ when da == Resources.TextResources.WS(): return 0.22f;
                    case var _ when da == Resources.TextResources.Ws(): return this.ShowMinMarker ? 0.09f : 0f;
                    case var _ when da == Resources.TextResources.yg(): return this.ShowMaxMarker ? 0.09f : 0f;
                    case var _ when da == Resources.TextResources.yH(): return 0.13f;
                    case var _ when da == Resources.TextResources.yh(): return this.ShowAverageMarker ? 0.13f : 0f;
                    // Two keys share this case, and both depend on ViewOptions.t, the same flag
                    // that picks the centred mode in DrawDeltaBar.
                    case var _ when da == Resources.TextResources.yb(): case var _ when da == Resources.TextResources.yC(): return ViewOptions.t ? 0.07f : 0f;
                    case var _ when da == Resources.TextResources.Wt(): return this.ShowSplitMarker ? 0.11f : 0f;
                    case var _ when da == Resources.TextResources.ya(): return ShowLevelB ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.yI(): return ShowLevelC ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.yi(): return this.ShowCumulative ? 0.11f : 0f;
                    case var _ when da == Resources.TextResources.yJ(): return this.ShowNetBars ? 0.12f : 0f;
                    case var _ when da == Resources.TextResources.yj(): return this.ShowTotals ? 0.09f : 0f;
                    case var _ when da == Resources.TextResources.yK(): return this.ShowRatio ? 0.1f : 0f;
                    case var _ when da == Resources.TextResources.yk(): return this.ShowPercentBars ? 0.18f : 0f;
                    case var _ when da == Resources.TextResources.yd(): case var _ when da == Resources.TextResources.yE(): return ViewOptions.O ? 0.04f : 0f;
                    default: return 0f;
                }
            }
            /// <summary>
            /// Returns (full text, shorter alternative) for item key da. A null Item2 means there
            /// is no fallback, and an unknown key is shown as its own text. DrawAlignedText uses
            /// Item2 only when Item1 does not fit its cell.
            /// </summary>
            internal System.ValueTuple<string, string> GetLabelPair(string da)
            {
                switch (da)
                {
                    case var _ when da == Resources.TextResources.ye(): return (Resources.TextResources.BbX(), null);
                    case var _ when da == Resources.TextResources.yG(): return (Resources.TextResources.ace() + ViewOptions.Profile2Minutes + Resources.TextResources.aN(), null);
                    case var _ when da == Resources.TextResources.yB(): return (Resources.TextResources.ZK(), Resources.TextResources.Bbx());
                    case var _ when da == Resources.TextResources.ya(): return (Resources.TextResources.ZL(), Resources.TextResources.BbY());
                    case var _ when da == Resources.TextResources.yd(): return (Resources.TextResources.DS(), null);
                    case var _ when da == Resources.TextResources.yE(): return (Resources.TextResources.Dr(), null);
                    case var _ when da == Resources.TextResources.yF(): return (Resources.TextResources.Bby(), null);
                    case var _ when da == Resources.TextResources.yI(): return (Resources.TextResources.BbZ(), null);
                    case var _ when da == Resources.TextResources.Wq(): return (Resources.TextResources.Uq(), null);
                    case var _ when da == Resources.TextResources.yf(): return (Resources.TextResources.Bbz(), null);
                    case var _ when da == Resources.TextResources.Wr(): return (Resources.TextResources.aaU(), null);
                    case var _ when da == Resources.TextResources.uE(): return (Resources.TextResources.aBv(), null);
                    case var _ when da == Resources.TextResources.WS(): return (Resources.TextResources.aat(), null);
                    case var _ when da == Resources.TextResources.Ws(): return (Resources.TextResources.BCA(), Resources.TextResources.BCa());
                    case var _ when da == Resources.TextResources.yg(): return (Resources.TextResources.BCB(), Resources.TextResources.BCb());
                    // ViewOptions.z chooses between two pairs of composed texts, and inside the
                    // first pair ViewOptions.s replaces the symbol-based prefix of the short form
                    // with Ys.
                    case var _ when da == Resources.TextResources.yH(): return ViewOptions.z ? (Resources.TextResources.WT() + Symbol + Resources.TextResources.Cu(), (ViewOptions.s ? Resources.TextResources.Ys() : Resources.TextResources.WT()) + Resources.TextResources.Cu()) : (Resources.TextResources.BCC() + Symbol, Resources.TextResources.WT() + Symbol);
                    case var _ when da == Resources.TextResources.yh(): return (Resources.TextResources.WT() + Symbol + Resources.TextResources.Vb(), (ViewOptions.s ? Resources.TextResources.Ys() : Resources.TextResources.WT()) + Resources.TextResources.Vb());
                    case var _ when da == Resources.TextResources.yb(): return (Resources.TextResources.BCc() + (ViewOptions.s ? Resources.TextResources.Ys() : Symbol), Resources.TextResources.Cl() + (ViewOptions.s ? Resources.TextResources.Ys() : Resources.TextResources.DefaultSymbolName()));
                    case var _ when da == Resources.TextResources.yC(): return (Resources.TextResources.BCD() + (ViewOptions.s ? Resources.TextResources.Ys() : Symbol), Resources.TextResources.aG() + (ViewOptions.s ? Resources.TextResources.Ys() : Resources.TextResources.DefaultSymbolName()));
                    // An ImbalanceFormula of exactly 1 picks the first pair, and every other value
                    // picks the second.
                    case var _ when da == Resources.TextResources.Wt(): return ViewOptions.ImbalanceFormula == 1 ? (Resources.TextResources.xt(), Resources.TextResources.BCd()) : (Resources.TextResources.aAS(), Resources.TextResources.cx());
                    case var _ when da == Resources.TextResources.yi(): return (Resources.TextResources.BCE(), null);
                    case var _ when da == Resources.TextResources.yJ(): return (Resources.TextResources.BCe(), null);
                    case var _ when da == Resources.TextResources.yK(): return (Resources.TextResources.BCF(), null);
                    case var _ when da == Resources.TextResources.yj(): return (Resources.TextResources.BCf(), Resources.TextResources.aBW());
                    case var _ when da == Resources.TextResources.yk(): return (Resources.TextResources.wn(), null);
                    default: return (da, null);
                }
            }
            /// <summary>
            /// ItemPositions and ItemValues are indexed in step with ItemNames. Unknown names fall back to
            /// PlotLeft and 0.
            /// </summary>
            internal float GetItemX(string da) { int db = System.Array.IndexOf(ItemNames, da); return db < 0 ? PlotLeft : ItemPositions[db]; }
            /// <summary>
            /// IndexOf is a linear search, so if a name appears twice only its first entry is ever
            /// read.
            /// </summary>
            internal float GetItemValue(string da) { int db = System.Array.IndexOf(ItemNames, da); return db < 0 ? 0f : ItemValues[db]; }
            /// <summary>
            /// Adds a hover rectangle over x da, width db rounded up, from TopY+1 to BottomY-1, and
            /// stores text dc under index dd.A. It then advances the counter so the next region
            /// gets the next index. Null text or a width of 0 or less adds nothing and leaves the
            /// counter unchanged. For example, TopY 10 and BottomY 30 give y 11 and height 18, and
            /// the height is at least 1.
            /// </summary>
            internal void AddLabelRegion(float da, float db, string dc, ref LabelState dd)
            {
                if (dc == null || db <= 0) return;
                Canvas.rowHitAreas.Add((new System.Drawing.Rectangle((int)da, TopY + 1, (int)System.Math.Ceiling(db), System.Math.Max(1, BottomY - TopY - 2)), dd.A));
                Canvas.levelTexts[dd.A] = dc;
                dd.A++;
            }
            /// <summary>
            /// Draws da in the cell starting at db with width dc. dd 'l' aligns it left, 'r' aligns
            /// it right, and any other value centres it. If da is too wide, the shorter df is used,
            /// but only if df fits. Vertical centring uses dg.ezi as the text height, and the whole
            /// cell is then registered with tooltip de.
            /// </summary>
            internal void DrawAlignedText(string da, float db, float dc, char dd, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string de, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string df, ref LabelState dg)
            {
                if (string.IsNullOrEmpty(da) || dc <= 0) return;
                var dh = Graphics.MeasureString(da, LabelFont).Width;
                if (dh > dc && !string.IsNullOrEmpty(df)) { var @do = Graphics.MeasureString(df, LabelFont).Width; if (@do <= dc) { da = df; dh = @do; } }
                // Padding is 3 px when at least 6 px are spare, otherwise 1. For example, dc 50
                // and dh 40 give padding 3, and right alignment places the text at db+7.
                var di = dh <= dc - 6 ? 3f : 1f;
                var dj = dh > dc ? db + 1 : dd switch { 'l' => db + di, 'r' => db + dc - dh - di, _ => db + (dc - dh) / 2 };
                // The clip is saved so that an overwide text can be clipped to its cell and the
                // earlier clip put back afterwards. Without the restore, later drawing would stay
                // clipped.
                var dk = Graphics.Clip;
                if (dh > dc) Graphics.SetClip(new System.Drawing.RectangleF(db, TopY + 1, dc, BottomY - TopY - 2), System.Drawing.Drawing2D.CombineMode.Intersect);
                Graphics.DrawString(da, LabelFont, Canvas.GetSolidBrush(Palette.C), dj, TopY + 1f + (BottomY - TopY - 2f - dg.ezi) / 2f);
                if (dh > dc) Graphics.Clip = dk;
                AddLabelRegion(db, dc, de, ref dg);
            }
            /// <summary>
            /// Resolves the key to its label pair and draws it. de is the hover text for the whole
            /// cell.
            /// </summary>
            internal void DrawLabel(string da, float db, float dc, char dd, string de, ref LabelState df) { var dg = GetLabelPair(da); DrawAlignedText(dg.Item1, db, dc, dd, de, dg.Item2, ref df); }
            /// <summary>
            /// Draws first part da followed directly by second part de in Palette.c, aligned
            /// together as one unit. With no de or no width, only da is drawn. If the pair is wider
            /// than dc-2, the shorter first part di is tried. If the pair still does not fit, only
            /// the first part is drawn, through DrawAlignedText, which may itself shorten or clip
            /// it.
            /// </summary>
            internal void DrawTwoPartLabel(string da, float db, float dc, char dd, string de, int df, BarScale dg, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string dh, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string di, ref LabelState dj)
            {
                if (string.IsNullOrEmpty(de) || dc <= 0) { DrawAlignedText(da, db, dc, dd, dh, di, ref dj); return; }
                var dk = Graphics.MeasureString(da, LabelFont).Width;
                var dl = Graphics.MeasureString(de, LabelFont).Width;
                if (dk + dl > dc - 2f && !string.IsNullOrEmpty(di))
                {
                    var ds = Graphics.MeasureString(di, LabelFont).Width;
                    if (ds + dl <= dc - 2f) { da = di; dk = ds; }
                }
                if (dk + dl > dc - 2f) { DrawAlignedText(da, db, dc, dd, dh, di, ref dj); return; }
                var dm = dk + dl <= dc - 6 ? 3f : 1f;
                var dn = dd switch { 'l' => db + dm, 'r' => db + dc - dk - dl - dm, _ => db + (dc - dk - dl) / 2 };
                var @do = TopY + 1f + (BottomY - TopY - 2f - dj.ezi) / 2f;
                Graphics.DrawString(da, LabelFont, Canvas.GetSolidBrush(Palette.C), dn, @do);
                Graphics.DrawString(de, LabelFont, Canvas.GetSolidBrush(Palette.c), dn + dk, @do);
                // The second part gets its own hover region at the fixed index df with dg's
                // tooltip, one pixel taller than AddLabelRegion's. It does not advance the
                // LabelState counter. The whole cell is registered afterwards only when dh is not
                // null.
                Canvas.rowHitAreas.Add((new System.Drawing.Rectangle((int)(dn + dk), TopY + 1, (int)System.Math.Ceiling(dl), System.Math.Max(1, BottomY - TopY - 1)), df)); Canvas.levelTexts[df] = dg.get_TooltipText();
                AddLabelRegion(db, dc, dh, ref dj);
            }
            /// <summary>
            /// Uses df.ezj as the second part, hover index 21 and Canvas.priceScale's tooltip, with
            /// no shorter first part.
            /// </summary>
            internal void DrawAlignedLabel(string da, float db, float dc, char dd, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string de, ref LabelState df) =>
                DrawTwoPartLabel(da, db, dc, dd, df.ezj, 21, Canvas.priceScale, de, null, ref df);
            internal void FillHighlight()
            {
                // Draws only when HighlightWidth is positive, and uses Palette.a with its alpha
                // forced to 255.
                if (HighlightWidth > 0) Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(255, Palette.a.R, Palette.a.G, Palette.a.B)), HighlightX, BottomY, HighlightWidth, RightX - BottomY);
            }
            /// <summary>
            /// Draws a vertical line at each item whose value is positive and whose x lies more
            /// than half a pixel inside PlotLeft and PlotRight, so no line falls on a plot edge.
            /// </summary>
            internal void DrawGridLines(int da, System.Func<int, float> db)
            {
                var dc = Canvas.GetPen(System.Drawing.Color.FromArgb(130, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid);
                for (var dd = 0; dd < ItemNames.Length; dd++)
                {
                    if (ItemValues[dd] <= 0) continue;
                    var de = ItemPositions[dd];
                    if (de <= PlotLeft + 0.5f || de >= PlotRight - 0.5f) continue;
                    Graphics.DrawLine(dc, de, BottomY, de, RightX);
                }
            }
            /// <summary>
            /// Clears the bottom panel and draws its separator line before checking the data, so an
            /// empty bar still leaves a blank panel. All texts below share the baseline in da,
            /// which is centred in the panel.
            /// </summary>
            internal void DrawVolumeBars()
            {
                Graphics.FillRectangle(Canvas.GetSolidBrush(Palette.a), new System.Drawing.Rectangle(0, BaselineY, PanelRect.Width, PanelHeight));
                Graphics.DrawLine(Canvas.GetPen(System.Drawing.Color.FromArgb(TAPE_ROLL_CAP, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), 0, BaselineY, PanelRect.Width, BaselineY);
                if (BarData == null || BarData.cpo == 0L) return;
                FloatValueHolder da = new FloatValueHolder { A = BaselineY + (PanelHeight - TextHeight) / 2f };
                if (PosValue + NegValue > 0)
                {
                    DrawValueText(PosValue, PosBarLeft, PosBarRight, Palette.C, ref da);
                    DrawValueText(NegValue, NegBarLeft, NegBarRight, Palette.C, ref da);
                    // The positive share is a percentage. For example, PosValue 300 and NegValue
                    // 200 give 60, shown in PositiveColor. A share of 40 or less uses
                    // NegativeColor, and values in between use Palette.b or Palette.c depending on
                    // UseAltColor.
                    var dd = PosValue / (PosValue + NegValue) * 100;
                    DrawCenteredText(((int)System.Math.Round(dd)).ToString() + Resources.TextResources.Wg(), ShowSplitMarker ? SplitLabelLeft : HighlightX, ShowSplitMarker ? SplitLabelWidth : HighlightWidth, dd >= 60 ? PositiveColor : dd <= 40 ? NegativeColor : UseAltColor ? Palette.b : Palette.c, ref da);
                }
                if (ShowLevelB)
                {
                    double dg = 0, dh = 0;
                    // Sums M and m over all levelCount levels, and each sum is printed only when
                    // positive.
                    for (var di = 0; di < BarData.levelCount; di++) { dg += BarData.M[di]; dh += BarData.m[di]; }
                    if (dg > 0) DrawValueText(dg, SumALeft, SumARight, Palette.C, ref da);
                    if (dh > 0) DrawValueText(dh, SumBLeft, SumBRight, Palette.C, ref da);
                }
                // The profile totals need more than 4 px of width, and neither afterRange nor closeRange may hold
                // its long sentinel value.
                if (ProfileWidth > 4f && BarData.afterRange != long.MinValue && !(BarData.closeRange == long.MaxValue))
                {
                    // dn and @do collect the positive and negative magnitudes of the per-level
                    // differences. dp and dq do the same for the second difference when
                    // ViewOptions.z is set.
                    double dn = 0, @do = 0, dp = 0, dq = 0;
                    for (int dr = 0; dr < BarData.levelCount; dr++)
                    {
                        // ds is the absolute level, wLo plus the index, which is the value
                        // compared with afterRange and closeRange.
                        long ds = BarData.wLo + dr;
                        // With ViewOptions.s the four inputs come from the ask and bid arrays,
                        // with bid values taken relative to their base arrays. Otherwise they come
                        // from the cumulative arrays.
                        double dt = ViewOptions.s ? BarData.askPrices[dr] : BarData.cumCovDN[dr];
                        double du = ViewOptions.s ? BarData.bidPrices[dr] - BarData.bidPricesBase[dr] : BarData.cumCovPC[dr];
                        double dv = ViewOptions.s ? BarData.askLive[dr] : BarData.cumMassPC[dr];
                        double dw = ViewOptions.s ? BarData.bidMass[dr] - BarData.bidMassBase[dr] : BarData.cumMassDN[dr];
                        // In this mode each level gives two separate differences, dt-du and dv-dw,
                        // which are shown as two pairs.
                        if (ViewOptions.z)
                        {
                            double dy = dt - du, dz = dv - dw;
                            if (dy > 0) dn += dy; else @do -= dy;
                            if (dz > 0) dp += dz; else dq -= dz;
                        }
                        else
                        {
                            // A level at or below BarData.afterRange counts only its first side, a level at
                            // or above BarData.closeRange counts only its second side, and a level in
                            // between counts both together. If afterRange is at or above closeRange, a level can
                            // meet both tests, and ec takes precedence. For example, with dt 10
                            // and du 4 and only ec true, ee is 6 and goes into dn.
                            bool ec = ds <= BarData.afterRange, ed = ds >= BarData.closeRange;
                            double ee = ec ? dt - du : ed ? dv - dw : dt + dv - (du + dw);
                            if (ee > 0) dn += ee; else @do -= ee;
                        }
                    }
                    // The first pair always spans ProfileTop and ProfileWidth. The second is drawn
                    // only in z mode and only when its width exceeds 4 px.
                    DrawPairedValues(dn, @do, ProfileTop, ProfileWidth, ref da);
                    if (ViewOptions.z && ProfileWidthB > 4f) DrawPairedValues(dp, dq, ProfileOffset, ProfileWidthB, ref da);
                }
            }
            /// <summary>
            /// Skips drawing when the width is 4 px or less, the text is empty, or the text is
            /// wider than dc-2. It never clips or truncates, and the y position comes from de.A.
            /// </summary>
            internal void DrawCenteredText(string da, float db, float dc, System.Drawing.Color dd, ref FloatValueHolder de)
            {
                if (dc <= 4f || string.IsNullOrEmpty(da)) return;
                float df = Graphics.MeasureString(da, SmallFont).Width;
                if (df > dc - 2f) return;
                Graphics.DrawString(da, SmallFont, Canvas.GetSolidBrush(dd), db + (dc - df) / 2, de.A);
            }
            /// <summary>
            /// Tries the DlFmtN form first and uses DlFmt only when that form is wider than dc-2.
            /// DrawCenteredText may still drop the fallback.
            /// </summary>
            internal void DrawValueText(double da, float db, float dc, System.Drawing.Color dd, ref FloatValueHolder de)
            {
                var df = DlFmtN(da);
                if (dc > 4f && Graphics.MeasureString(df, SmallFont).Width <= dc - 2f) DrawCenteredText(df, db, dc, dd, ref de); else DrawCenteredText(DlFmt(da), db, dc, dd, ref de);
            }
            /// <summary>
            /// Splits width dd into two halves: the left holds da prefixed with Cl in Palette.C,
            /// and the right holds db prefixed with aG in Palette.c. For example, dd 100 gives
            /// halves of 50, and each text switches to DlFmt when wider than 48. Nothing is drawn
            /// when the sum is 0 or less or dd is 8 or less.
            /// </summary>
            internal void DrawPairedValues(double da, double db, float dc, float dd, ref FloatValueHolder de)
            {
                if (da + db <= 0 || dd <= 8f) return;
                var df = dd / 2f;
                var dg = Resources.TextResources.Cl() + DlFmtN(da);
                var dh = Resources.TextResources.aG() + DlFmtN(db);
                if (Graphics.MeasureString(dg, SmallFont).Width > df - 2f) dg = Resources.TextResources.Cl() + DlFmt(da);
                if (Graphics.MeasureString(dh, SmallFont).Width > df - 2f) dh = Resources.TextResources.aG() + DlFmt(db);
                DrawCenteredText(dg, dc, df, Palette.C, ref de);
                DrawCenteredText(dh, dc + df, df, Palette.c, ref de);
            }
            /// <summary>
            /// Offsets by da steps of ViewOptions.a; for example, da 3 with a step of 5 adds 15.
            /// </summary>
            internal float GetBarX(int da) => BottomY + da * ViewOptions.a;
            internal float GetDomX(int da) => BottomY + DomGeoTop(da, GeoTopA, GeoTopB);
            /// <summary>
            /// When ViewOptions.M is set and TotalVolume is positive, shows da as a share of the
            /// total, suffixed with cx. For example, 250 of 1000 is 25. The format is chosen by
            /// whether the share reaches ModeTransitionDelta; otherwise DlFmt is used.
            /// </summary>
            internal string FormatValue(double da)
            {
                if (!ViewOptions.M || !(TotalVolume > 0)) return DlFmt(da);
                var db = da / TotalVolume * 100;
                return db.ToString(da / TotalVolume * 100 >= ModeTransitionDelta ? Resources.TextResources.aF() : Resources.TextResources.ad()) + Resources.TextResources.cx();
            }
            /// <summary>
            /// Places the text 2 px from the right edge and centres it in band df, whose A is the
            /// top and a the height. Nothing is drawn when the text is wider than de-3.
            /// </summary>
            internal void DrawRightAlignedText(string da, System.Drawing.Font db, System.Drawing.Color dc, float dd, float de, ref BandRect df)
            {
                var dg = Graphics.MeasureString(da, db);
                if (dg.Width > de - 3) return;
                Graphics.DrawString(da, db, Canvas.GetSolidBrush(dc), dd + de - dg.Width - 2f, df.A + (df.a - TextHeight) / 2f);
            }
            /// <summary>
            /// Draws one cell from dc, dd and their difference dh in one of three modes:
            /// ViewOptions.t, then ViewOptions.T, otherwise the net mode. dg gives the scale: dg.A
            /// for the difference and dg.a for the two-sided values.
            /// </summary>
            internal void DrawDeltaBar(float da, float db, double dc, double dd, System.Drawing.Color de, ref BandRect df, ref BandAnchor dg)
            {
                double dh = dc - dd;
                if (ViewOptions.t)
                {
                    // Positive differences grow left from the centre line in solid colour, and
                    // negative ones grow right as a faint fill with an outline. The length is
                    // |dh|/dg.A, capped at 1, times dn, with a floor of 2 px. For example, db 40
                    // gives dn 19, and dh 50 with dg.A 100 gives 9.5.
                    float df2 = da + db / 2;
                    if (db > 1f) Graphics.DrawLine(Canvas.GetPen(System.Drawing.Color.FromArgb(MicroLogHeartbeatIntervalSec, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), df2, df.A, df2, df.A + df.a);
                    // A cell 1 px wide or less, or a zero difference, ends here with at most the
                    // centre line.
                    if (db <= 1f || System.Math.Abs(dh) <= 0) return;
                    var dn = db / 2 - 1f; var @do = dg.A > 0 ? (float)(System.Math.Min(1, System.Math.Abs(dh) / dg.A) * dn) : 0f; if (@do < 2f) @do = System.Math.Min(2f, dn);
                    if (dh > 0) Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(150, de.R, de.G, de.B)), df2 - @do, df.A, @do, df.a);
                    else { Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(35, de.R, de.G, de.B)), df2 + 1, df.A, @do, df.a); if (@do >= 3f && df.a >= 3f) Graphics.DrawRectangle(Canvas.GetPen(System.Drawing.Color.FromArgb(200, de.R, de.G, de.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), df2 + 1, df.A + 0.5f, @do - 1, df.a - 1); else Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(200, de.R, de.G, de.B)), df2 + 1, df.A, @do, df.a); }
                    // The label sits on the bar's side of the centre and is drawn only if it fits
                    // within dn-1.
                    if (ShowLabels) { var dv = DlFmt(System.Math.Abs(dh)); var dw = Graphics.MeasureString(dv, SmallFont); if (dw.Width <= dn - 1f) Graphics.DrawString(dv, SmallFont, Canvas.GetSolidBrush(Palette.C), dh > 0 ? df2 - dw.Width - 1f : df2 + 2f, df.A + (df.a - TextHeight) / 2f); }
                }
                else if (ViewOptions.T)
                {
                    // dc grows left from the centre in de, and dd grows right in Palette.c, each
                    // as value/dg.a capped at 1, times half the width minus 1. For example, db 40,
                    // dc 30 and dg.a 60 give 9.5 px.
                    float dz = da + db / 2;
                    if (db > 1f && dg.a > 0)
                    {
                        if (dc > 0) { var ec = (float)(System.Math.Min(1d, dc / dg.a) * (db / 2f - 1f)); Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(150, de.R, de.G, de.B)), dz - ec, df.A, ec, df.a); }
                        if (dd > 0) { var ee = (float)(System.Math.Min(1d, dd / dg.a) * (db / 2f - 1f)); Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(150, Palette.c.R, Palette.c.G, Palette.c.B)), dz, df.A, ee, df.a); }
                    }
                    // Tries both values joined by Wm. If that is too wide, it shows the signed
                    // difference, and if that is also too wide, it shows nothing.
                    if (ShowLabels && (dc > 0 || dd > 0)) { var eg = Resources.TextResources.Cl() + DlFmt(dc) + Resources.TextResources.Wm() + DlFmt(dd); var eh = Graphics.MeasureString(eg, SmallFont); if (eh.Width <= db - 3) Graphics.DrawString(eg, SmallFont, Canvas.GetSolidBrush(Palette.C), dz - eh.Width / 2f, df.A + (df.a - TextHeight) / 2f); else { var ej = (dh > 0 ? Resources.TextResources.Cl() : Resources.TextResources.DefaultSymbolName()) + DlFmt(dh); var ek = Graphics.MeasureString(ej, SmallFont); if (ek.Width <= db - 3) Graphics.DrawString(ej, SmallFont, Canvas.GetSolidBrush(Palette.C), dz - ek.Width / 2f, df.A + (df.a - TextHeight) / 2f); } }
                    // The centre line is drawn after the fills so it stays on top of them.
                    if (db > 1f) Graphics.DrawLine(Canvas.GetPen(System.Drawing.Color.FromArgb(MicroLogHeartbeatIntervalSec, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), dz, df.A, dz, df.A + df.a);
                }
                else
                {
                    // With no width, no positive scale or a zero difference, only the centre line
                    // is drawn.
                    if (db <= 1f || dg.A <= 0 || System.Math.Abs(dh) <= 0) { if (db > 1f) Graphics.DrawLine(Canvas.GetPen(System.Drawing.Color.FromArgb(MicroLogHeartbeatIntervalSec, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), da + db / 2, df.A, da + db / 2, df.A + df.a); } else
                    {
                        float di = da + db / 2f;
                        float dj = (float)(System.Math.Abs(dh) / dg.A * (db / 2f - 1f));
                        // Unlike the t mode, a positive difference grows right from the centre in
                        // de, and a negative one grows left in Palette.c.
                        System.Drawing.Color dk = dh > 0 ? de : Palette.c;
                        if (dh > 0) Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(150, dk.R, dk.G, dk.B)), di, df.A, dj, df.a);
                        else Graphics.FillRectangle(Canvas.GetSolidBrush(System.Drawing.Color.FromArgb(150, dk.R, dk.G, dk.B)), di - dj, df.A, dj, df.a);
                        // The signed label is centred on the line and skipped when wider than
                        // db-3.
                        if (ShowLabels) { var er = (dh > 0 ? Resources.TextResources.Cl() : Resources.TextResources.DefaultSymbolName()) + DlFmt(dh); var es = Graphics.MeasureString(er, SmallFont); if (es.Width <= db - 3) Graphics.DrawString(er, SmallFont, Canvas.GetSolidBrush(Palette.C), di - es.Width / 2f, df.A + (df.a - TextHeight) / 2f); }
                        Graphics.DrawLine(Canvas.GetPen(System.Drawing.Color.FromArgb(MicroLogHeartbeatIntervalSec, Palette.B.R, Palette.B.G, Palette.B.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid), di, df.A, di, df.A + df.a);
                    }
                }
            }
        }
    }
}
