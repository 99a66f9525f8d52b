/*
 * Draws the flow pane of a DOM window: a header strip with a badge and colour key, a cached heat
 * bitmap of resting depth over time, a hover chip, time ticks and dashed level lines. DomWinFlow
 * is the per-frame entry point. It rebuilds the bitmap through DomFlowCompose only when a
 * composite key of its inputs changes, then copies it pixel for pixel. DomFlowCompose writes the
 * column geometry (barStep, tickStep, bufferOffset, sessionEndTicks, lastUpdateTicks) into the
 * shared DomFlowState, and DomFlowColSlots, DomFlowZoneCol, DomFlowBuildTicks and the hover code
 * read it back, so their results match the last compose. Trade dots placed during compose stay in
 * parallel arrays on that state for hit testing, and DomFlowBuildTicks fills the tick positions
 * and labels that DomWinFlowTicks later draws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;

namespace Indicator18
{
	public sealed partial class Indicator18 : Indicator
	{
		/// <summary>
		/// Value-area result whose Ticks, with optional Tags, give the levels drawn as dashed
		/// lines. When it or its Ticks is null, no lines are drawn.
		/// </summary>
		private DomVaResult _domVaPub;
		/// <summary>
		/// The DOM flow pane: a header band with the threshold badge and a colour key, the cached flow bitmap, a hover chip for the print under the cursor
		/// (or for the hovered cell), the time ticks along the bottom edge and dashed lines at the published value-area levels.
		/// </summary>
		private void DomWinFlow(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, Rectangle rect, int headH, int bodyTop, int bodyBot,
		                        long gLo, int step, int nG, int rowH, double scale, Color bull, Color bear, Font fSmall, bool live, int baseW)
		{
			// v is the state shared by compose, hover, tick building and the header readouts for
			// this form.
			var v = f.levelCache;
			// Runs on v.options before its count, version and last trade tick are read below.
			DomFlowSync(v.options);
			g.FillRectangle(f.GetSolidBrush(pal.Ground), rect);
			// header band
			g.FillRectangle(f.GetSolidBrush(pal.Panel), rect.X, rect.Y, rect.Width, headH);
			g.DrawLine(f.GetPen(Color.FromArgb(120, pal.Border.R, pal.Border.G, pal.Border.B), 1f, DashStyle.Solid), rect.X, rect.Y + headH - 1, rect.Right, rect.Y + headH - 1);
			g.DrawLine(f.GetPen(pal.Border, 1f, DashStyle.Solid), rect.Right - 1, rect.Y, rect.Right - 1, rect.Bottom);   // the split, repeated on its own side
			// Height of a sample string, used to centre header text vertically. For example, headH
			// 20 and a height of 14 put the text 3 px below the top.
			float fhDlg = g.MeasureString(TextResources.HeaderSampleText(), fSmall).Height;
			float hTtY = rect.Y + (headH - fhDlg) / 2f;
			// Before any compose, averageValue is not positive and the configured window minutes
			// stand in. Afterwards it is the minutes actually covered by composed columns.
			double dlgQ = v.averageValue > 0 ? v.averageValue : cfg.WindowFlowMinutes;
			// Values within 0.05 of a whole number use the whole format (4.97 shows as 5). Others,
			// such as 4.5, keep one decimal.
			string qTxt = Math.Abs(dlgQ - Math.Round(dlgQ)) < 0.05 ? Math.Round(dlgQ).ToString(TextResources.WholeFormat(), CultureInfo.InvariantCulture)
			                                                       : dlgQ.ToString(TextResources.OneDecimalFormat(), CultureInfo.InvariantCulture);
			string badgeBase = TextResources.FlowBadgePrefix() + qTxt + TextResources.FlowBadgeSuffix();
			float badgeW = g.MeasureString(badgeBase, fSmall).Width;
			// The badge is drawn only when it fits with 10 px to spare. badgeW is still used below
			// to keep the colour key clear of it.
			if (badgeW <= rect.Width - 10f) g.DrawString(badgeBase, fSmall, f.GetSolidBrush(pal.Text), rect.X + 6f, hTtY);
			// Cache stamp for the tooltip text: anything that changes its content.
			long flowMode = (long)Math.Round(dlgQ * 10d) * 1000003L + (long)Math.Round(v.deltaSum * 1000d) + cfg.FlowMinTradeSize * 7919L
			              + (long)Math.Round(v.minPrice) * 65537L + cfg.FlowHeatLowerPct * 131L + (cfg.FlowHeatLogScale ? 3L : 0L) + (cfg.FlowHeatRankBlend ? 5L : 0L);
			flowMode = flowMode * 31L + (long)Math.Round(v.volumeSum * 1000d);
			flowMode = flowMode * 31L + (cfg.FlowHeatFixedRange ? 17L : 0L);
			// Perceived brightness with weights 299/587/114 per thousand. For example, ground
			// (30,30,30) gives 30, below 128, so the panel counts as dark.
			bool flipPanel = (pal.Ground.R * 299 + pal.Ground.G * 587 + pal.Ground.B * 114) / 1000 < 128;
			flowMode = flowMode * 31L + cfg.FlowHeatStyleIndex * 2L + cfg.FlowHeatUpperPct * 7L
			         + (cfg.FlowShowTotals ? 0x100000L : 0L) + (cfg.FlowMarkerScale > 0 ? 0x200000L : 0L)
			         + (cfg.FlowMarkerAccent ? 0x400000L : 0L) + (cfg.FlowSplitSides ? 0x800000L : 0L)
			         + (cfg.FlowShowLabels ? 0x1000000L : 0L) + (flipPanel ? 0x2000000L : 0L);
			// The stamp is kept in v.sessionStartTicks, and DomFlowTipText runs only when it
			// differs, not on every frame.
			if (v.sessionStartTicks != flowMode) { v.sessionStartTicks = flowMode; v.statusText = DomFlowTipText(cfg, v.deltaSum, v.volumeSum, v.minPrice, qTxt, flipPanel); }
			// The header area is registered as hit area 41, and levelTexts[41] supplies the text
			// shown for it.
			f.rowHitAreas.Add((new Rectangle(rect.X, rect.Y, Math.Max(1, rect.Width - 1), headH), 41));
			f.levelTexts[41] = v.statusText;
			// flow rectangle.
			int flowW = rect.Width - 1;
			int flowH = bodyBot - bodyTop;
			var buf = v.options;
			// Slot count shown across the field. The window minutes times 240 quarter-second slots
			// per minute is scaled by this pane's width over the base width, then clamped to [1,
			// buf.count]. Example: 5 min, flowW 400, baseW 801 gives 5*240*400/800 = 600 slots.
			int ringT = (int)Math.Max(1L, Math.Min((long)Math.Max(1, buf.count), cfg.WindowFlowMinutes * 240L * Math.Max(1, flowW) / Math.Max(1, (baseW > 0 ? baseW : rect.Width) - 1)));
			// The bitmap path needs live data, a field of at least 8 by 8 px, at least one row
			// group, a non-empty buffer and a recorded trade tick. Otherwise the else branch shows
			// a status message.
			if (live && flowW >= 8 && flowH >= 8 && nG > 0 && buf.count > 0 && buf.lastTradeTick != long.MinValue)
			{
				// The ground colour is part of the cache key below, so a palette change forces a
				// recompose.
				int bgA = pal.Ground.ToArgb();
				// The bitmap always matches flowW by flowH, which DomFlowCompose relies on when it
				// locks the whole W by H area.
				if (v.chartBitmap == null || v.chartBitmap.Width != flowW || v.chartBitmap.Height != flowH)
				{
					v.Dispose();
					v.chartBitmap = new Bitmap(flowW, flowH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				}
				// Packs the marker settings into one int: bit 0 for markers, bit 1 for split
				// sides, the maximum pixel size from bit 2 and the capped minimum trade size from
				// bit 8. It is then mixed with the marker scale.
				int wxFl = (cfg.FlowMarkersOn ? 1 : 0) | (cfg.FlowSplitSides ? 2 : 0) | (cfg.FlowMarkerMaxPx << 2) | (Math.Min(100000, cfg.FlowMinTradeSize) << 8);
				wxFl = wxFl * 31 + Math.Min(100000, cfg.FlowMarkerScale);
				// Packs ringT from bit 44, labels at bit 40, and the heat, accent and velocity
				// flags in the low bits. A second step mixes in the fixed-range settings and the
				// totals flag.
				long bhFl = ((long)ringT << 44) | (cfg.FlowShowLabels ? 1L << 40 : 0L) | (cfg.FlowHeatLogScale ? 1L : 0L) | (cfg.FlowHeatRankBlend ? 2L : 0L)
				          | ((long)cfg.FlowHeatLowerPct << 2) | ((long)cfg.FlowHeatUpperPct << 10) | ((long)(cfg.FlowHeatStyleIndex & 1) << 18)
				          | (cfg.FlowMarkerAccent ? 1L << 19 : 0L) | (cfg.TrailVelocityValue ? 1L << 20 : 0L);
				bhFl = bhFl * 31L + (cfg.FlowHeatFixedRange ? 1000003L : 0L) + cfg.FlowHeatFixedMin * 7919L + cfg.FlowHeatFixedMax * 131071L + (cfg.FlowShowTotals ? 524287L : 0L);
				// Recomposes when the buffer version, row geometry, bitmap size, background,
				// scale, either packed key or the static row-gap values differ from those stored
				// after the last compose.
				if (v.renderKey != buf.version || v.cachedBarTicks != gLo || v.firstVisibleBar != step || v.visibleBarCount != nG || v.highIndex != rowH || v.lowIndex != flowW
				    || v.pivotIndex != flowH || v.pivotLevel != bgA || Math.Abs(v.priceStep - scale) > 1e-9 || v.minIndexSeen != wxFl || v.lastBarTicks != bhFl
				    || v.maxIndexSeen != s_rowGapGi || v.lastBarIndex != s_rowGapH)
				{
					DomFlowCompose(v, pal, flowW, flowH, gLo, step, nG, rowH, scale, bull, bear, cfg.FlowMarkersOn, cfg.FlowMarkerMaxPx, cfg.FlowMinTradeSize, cfg.FlowMarkerScale,
					               cfg.FlowSplitSides, cfg.FlowShowLabels, cfg.FlowHeatLogScale, cfg.FlowHeatLowerPct, cfg.FlowHeatUpperPct, cfg.FlowHeatRankBlend, ringT, cfg.FlowHeatStyleIndex == 0,
					               cfg.FlowMarkerAccent, cfg.TrailVelocityValue, cfg.FlowHeatFixedRange, cfg.FlowHeatFixedMin, cfg.FlowHeatFixedMax, cfg.FlowShowTotals);
					// Storing the key only after a successful compose means a frame with unchanged
					// inputs just redraws the existing bitmap.
					v.renderKey = buf.version; v.cachedBarTicks = gLo; v.firstVisibleBar = step; v.visibleBarCount = nG; v.highIndex = rowH; v.lowIndex = flowW; v.pivotIndex = flowH;
					v.pivotLevel = bgA; v.priceStep = scale; v.minIndexSeen = wxFl; v.lastBarTicks = bhFl; v.maxIndexSeen = s_rowGapGi; v.lastBarIndex = s_rowGapH;
				}
				// Nearest-neighbor through the payload: one source pixel = one screen pixel.
				var fmOld = g.InterpolationMode;
				var pomOld = g.PixelOffsetMode;
				try
				{
					g.InterpolationMode = InterpolationMode.NearestNeighbor;
					// A half-pixel offset with nearest neighbour keeps the one-to-one copy from
					// blurring or shifting by half a pixel.
					g.PixelOffsetMode = PixelOffsetMode.Half;
					g.DrawImage(v.chartBitmap, new Rectangle(rect.X, bodyTop, flowW, flowH), 0, 0, flowW, flowH, GraphicsUnit.Pixel);
				}
				finally
				{
					g.InterpolationMode = fmOld;
					g.PixelOffsetMode = pomOld;
				}

				// cursor-driven chip: the nearest print circle under the cursor, else the hovered cell.
				int hmX = f.lastSnapFlag, hmY = f.lastSnapValue;
				if (hmX >= rect.X && hmX < rect.X + flowW && hmY >= bodyTop && hmY < bodyBot)
				{
					int      chipH   = -1;
					float    chipD2  = float.MaxValue;
					// Hit test against every kept dot, with a 2.5 px margin around each radius,
					// keeping the closest. For example, a dot of radius 4 at (100,50) and a cursor
					// at (105,52) give d2 29, within 6.5 squared (42.25), so it is a hit.
					for (int h = 0; h < v.sampleCount; h++)
					{
						float dx = rect.X + v.upLine[h] - hmX;
						float dy = bodyTop + v.downLine[h] - hmY;
						float r  = v.signalLine[h] + 2.5f;
						float d2 = dx * dx + dy * dy;
						if (d2 <= r * r && d2 < chipD2) { chipD2 = d2; chipH = h; }
					}
					if (chipH >= 0)
					{
						// markerTimes holds the dot's price in ticks, so multiplying by Tick gives
						// the price. The format follows tick size: 0.25 uses two decimals and
						// 0.005 uses three.
						double q     = cfg.Tick > 0 ? v.markerTimes[chipH] * cfg.Tick : 0;
						string qFmt  = cfg.Tick >= 1 ? TextResources.WholeFormat() : cfg.Tick >= 0.01 ? TextResources.TwoDecimalFormat() : TextResources.ThreeDecimalFormat();
						float  qA = v.histogramLine[chipH], qB = v.zeroLine[chipH];
						// Price and total size, then either both sides in brackets when buys and
						// sells are both positive, or the text of the one side present.
						string label = (q > 0 ? q.ToString(qFmt, CultureInfo.InvariantCulture) + TextResources.QuantitySeparator() : TextResources.DefaultSymbolName()) + DlFmt(qA + qB)
						             + (qA > 0 && qB > 0 ? TextResources.BothSidesPrefix() + DlFmt(qA) + TextResources.BothSidesSeparator() + DlFmt(qB) + TextResources.ClosingSuffix()
						              : qA > 0 ? TextResources.FirstSideText() : TextResources.SecondSideText());
						var sz = g.MeasureString(label, fSmall);
						float cx = rect.X + v.upLine[chipH], cy = bodyTop + v.downLine[chipH], rr = v.signalLine[chipH];
						// The chip sits to the right of the dot, moves to the left if it would
						// pass the field edge, and is then clamped inside the field vertically and
						// horizontally.
						float lx = cx + rr + 6f, ly = cy - sz.Height / 2f - 1f;
						if (lx + sz.Width + 8f > rect.X + flowW - 2f) lx = cx - rr - 6f - sz.Width - 8f;
						if (lx < rect.X + 2f) lx = rect.X + 2f;
						if (ly < bodyTop + 1f) ly = bodyTop + 1f;
						if (ly + sz.Height + 2f > bodyBot - 1f) ly = bodyBot - 1f - sz.Height - 2f;
						var box = new RectangleF(lx, ly, sz.Width + 8f, sz.Height + 2f);
						g.FillRectangle(f.GetSolidBrush(Color.FromArgb(238, pal.Ground.R, pal.Ground.G, pal.Ground.B)), box);
						g.DrawRectangle(f.GetPen(Color.FromArgb(180, pal.Border.R, pal.Border.G, pal.Border.B), 1f, DashStyle.Solid), box.X, box.Y, box.Width, box.Height);
						g.DrawString(label, fSmall, f.GetSolidBrush(pal.Accent), box.X + 4f, box.Y + 1f);
						// Highlight ring 1.5 px outside the dot's radius.
						g.DrawEllipse(f.GetPen(Color.FromArgb(220, pal.Accent.R, pal.Accent.G, pal.Accent.B), 1f, DashStyle.Solid), cx - rr - 1.5f, cy - rr - 1.5f, (rr + 1.5f) * 2f, (rr + 1.5f) * 2f);
					}
					else if (live) DomFlowFieldChip(g, f, cfg, pal, v, rect, bodyTop, bodyBot, gLo, step, nG, rowH, hmX, hmY, fSmall);
				}

				// time ticks along the bottom edge of the field.
				DomFlowBuildTicks(v, rect.X, buf.count);
				if (v.frameIndex > 0)
				{
					var sol = f.GetPen(Color.FromArgb(150, pal.Soft.R, pal.Soft.G, pal.Soft.B), 1f, DashStyle.Solid);
					// Each tick is a short 3 px mark ending one pixel above bodyBot.
					for (int h = 0; h < v.frameIndex; h++)
						g.DrawLine(sol, v.legendValues[h], (float)(bodyBot - 4), v.legendValues[h], (float)(bodyBot - 1));
				}

				// colorkey strip + peak readout — top-right of the header.
				if (v.deltaSum > 0)
				{
					string cell   = TextResources.PeakPrefix() + DlFmt(v.deltaSum);
					// Shows the range lo to top when lo is positive and below top, otherwise just
					// the peak. If the range would crowd the badge (27 px covers swatch and gap),
					// it falls back to the peak.
					string bundle = v.volumeSum > 0 && v.volumeSum < v.deltaSum
					              ? DlFmt(v.volumeSum) + TextResources.RangeSeparator() + DlFmt(v.deltaSum) : cell;
					string show   = bundle;
					if (rect.Right - 7f - g.MeasureString(show, fSmall).Width - 27f < rect.X + 6f + badgeW + 4f) show = cell;
					float qw = g.MeasureString(show, fSmall).Width;
					float rx = rect.Right - 7f - qw;
					float sw2 = 24f;
					float sx = rx - sw2 - 3f;
					float sy = rect.Y + headH / 2f - 4f;
					// The key is drawn only if it clears the badge by 4 px.
					if (sx >= rect.X + 6f + badgeW + 4f)
					{
						float cw = sw2 / 4f;
						for (int i = 0; i < 4; i++)
						{
							// Four swatch levels from 0.25 to 1. The soft style reshapes them
							// through the same curve DomFlowCompose applies to cells, so the
							// swatches match the bitmap.
							double w = cfg.FlowHeatStyleIndex == 0 ? DomFlowTFloor + (1 - DomFlowTFloor) * DomFlowCurve((i + 1) / 4d, true) : (i + 1) / 4d;
							// In blend mode each swatch has two 4 px rows, red buckets above
							// green, matching the two tables compose chooses between by a cell's
							// bid/ask balance.
							if (cfg.FlowHeatRankBlend)
							{
								using var ub = new SolidBrush(DomFlowSwatchOf(v.redBuckets, w));
								g.FillRectangle(ub, sx + i * cw, sy, cw, 4f);
								using var lb = new SolidBrush(DomFlowSwatchOf(v.greenBuckets, w));
								g.FillRectangle(lb, sx + i * cw, sy + 4f, cw, 4f);
							}
							else
							{
								using var br = new SolidBrush(DomFlowSwatch(v, w));
								g.FillRectangle(br, sx + i * cw, sy, cw, 8f);
							}
						}
						// Faint seams between the four swatch cells.
						var seam = f.GetPen(Color.FromArgb(70, pal.Ground.R, pal.Ground.G, pal.Ground.B), 1f, DashStyle.Solid);
						for (int i = 1; i < 4; i++) g.DrawLine(seam, sx + i * cw, sy, sx + i * cw, sy + 8f);
						g.DrawRectangle(f.GetPen(Color.FromArgb(90, pal.Border.R, pal.Border.G, pal.Border.B), 1f, DashStyle.Solid), sx, sy, sw2, 8f);
						g.DrawString(show, fSmall, f.GetSolidBrush(pal.Soft), rx, hTtY);

						// minimum-price tag with a dot, left of the colorkey.
						if (cfg.FlowMarkersOn && v.minPrice > 0)
						{
							string tag   = TextResources.PeakPrefix() + DlFmt(v.minPrice);
							float  tw    = g.MeasureString(tag, fSmall).Width;
							// Dot diameter is half the maximum marker size, clamped to 5 to 9 px.
							float  rad   = Math.Min(9f, Math.Max(5f, cfg.FlowMarkerMaxPx * 0.5f));
							float  tx    = sx - 5f - tw;
							float  dcx   = tx - rad - 2f;
							// The tag and dot appear only when they clear the badge by 6 px.
							if (dcx >= rect.X + 6f + badgeW + 6f)
							{
								var sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
								using (var cb = new SolidBrush(Color.FromArgb(215, bull.R, bull.G, bull.B)))
								{
									g.FillEllipse(cb, dcx, rect.Y + headH / 2f - rad / 2f, rad, rad);
								}
								g.SmoothingMode = sm;
								g.DrawString(tag, fSmall, f.GetSolidBrush(pal.Soft), tx, hTtY);
							}
						}
					}
				}
				// A local copy, so the null checks and the loop see the same object.
				var depthMap = _domVaPub;
				if (depthMap != null && depthMap.Ticks != null)
				{
					// Dashed horizontals at the published levels.
					var dash = f.GetPen(Color.FromArgb(150, pal.Label.R, pal.Label.G, pal.Label.B), 1f, DashStyle.Dash);
					for (int k = 0; k < depthMap.Ticks.Length; k++)
					{
						string useCaseText = depthMap.Tags != null && k < depthMap.Tags.Length ? depthMap.Tags[k] ?? TextResources.DefaultSymbolName() : TextResources.DefaultSymbolName();
						// Levels whose tag contains '-' are not drawn.
						if (useCaseText.IndexOf('-') >= 0) continue;
						// Row group of the level. For example, tick 1005 with gLo 1000 and step 2
						// gives group 2; groups outside 0 to nG - 1 are skipped.
						double dk = Math.Floor((depthMap.Ticks[k] - gLo) / (double)step);
						if (dk < 0 || dk >= nG) continue;
						float yk = bodyTop + (float)DomGeoMid(dk, nG, rowH);
						g.DrawLine(dash, rect.X, yk, rect.X + flowW - 1, yk);
					}
				}
				// The overlay is drawn last, on top of the bitmap, chips and lines.
				if (cfg.Overlays && live) DomWinFlowEq(g, f, cfg, pal, rect, bodyTop, bodyBot, fSmall, bull, bear);
			}
			else
			{
				// No bitmap this frame. When the overlay is drawn, the status message moves below
				// it.
				float tipY = bodyTop + 6f;
				if (cfg.Overlays && flowW >= 8 && flowH >= 8)
				{
					DomWinFlowEq(g, f, cfg, pal, rect, bodyTop, bodyBot, fSmall, bull, bear);
					tipY += 173f;
				}
				// The message is shown only if the field is at least 60 px wide and the text fits
				// above bodyBot.
				if (flowW >= 60 && tipY + 14f < bodyBot)
					g.DrawString(live ? TextResources.FlowWaitingText() : TextResources.FlowInactiveText(), fSmall, f.GetSolidBrush(pal.Soft), rect.X + 6f, tipY);
			}
		}

		/// <summary>Maps flow column <paramref name="p"/> to its slot range [s0..s1]; false when the column is out of range or nothing has arrived yet.</summary>
		private static bool DomFlowColSlots(DomFlowState v, int p, out long s0, out long s1)
		{
			s0 = s1 = 0;
			// Returns false before the first compose (sessionEndTicks still at its sentinel) or
			// for a column outside 0 to W - 1.
			if (!(v.sessionEndTicks != long.MinValue && p >= 0 && p < v.bufferOffset)) return false;
			// The newest group ends at the right edge and each group spans tickStep columns. For
			// example, W 400, tickStep 2, sessionEndTicks 1000 and p 397 give (400 - 1 - 397) / 2
			// = 1, so k is 999.
			long k = v.sessionEndTicks - (v.bufferOffset - 1 - p) / Math.Max(1, v.tickStep);
			long a = k * v.barStep;
			s0 = a;
			// The newest group is cut at the latest slot. For example, barStep 3 and k 999 give
			// 2997 to 2999, but with lastUpdateTicks 2998, s1 becomes 2998.
			s1 = Math.Min(v.lastUpdateTicks, a + v.barStep - 1);
			return s1 >= s0;
		}

		/// <summary>Cursor over the field: the hovered cell's price, its state and how long ago its slot range ended.</summary>
		private void DomFlowFieldChip(Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal, DomFlowState v, Rectangle rect, int bodyTop, int bodyBot,
		                              long gLo, int step, int nG, int rowH, int mx, int my, Font fSmall)
		{
			if (rowH <= 0 || nG <= 0 || cfg.Tick <= 0) return;
			int px = mx - rect.X;
			// Row group under the cursor, through the same geometry used to lay out the rows.
			int gi = DomGeoGiAt(my - bodyTop, nG, rowH);
			if (gi < 0 || gi >= nG) return;
			if (!DomFlowColSlots(v, px, out var s0, out var s1)) return;
			// Cells are stored column by column, p * nG + gi, as DomFlowCompose writes them.
			int t = px * nG + gi;
			if (t < 0 || t >= v.xCoords.Length) return;
			// surv is the column's averaged depth, where -1 means no slot data and 0 means no
			// depth in the book rows. ever is the value from the column's last matching slot.
			float  surv = v.xCoords[t];
			float  ever = t < v.yCoords.Length ? v.yCoords[t] : 0f;
			var    ci   = CultureInfo.InvariantCulture;
			string qFmt = cfg.Tick >= 1 ? TextResources.WholeFormat() : cfg.Tick >= 0.01 ? TextResources.TwoDecimalFormat() : TextResources.ThreeDecimalFormat();
			string stateTxt;
			if (surv < 0f) stateTxt = TextResources.CellNegativeText();
			else if (surv <= 0f) stateTxt = TextResources.CellEmptyText();
			else
			{
				float gone = Math.Max(0f, surv - ever);
				// Held suffix when the last value is at least 90% of the average, fresh suffix
				// when it is at most 10%. Otherwise both values and their gap are shown: an
				// average of 100 with a last value of 40 gives a gap of 60.
				stateTxt = ever >= surv * 0.9f ? TextResources.CellStatePrefix() + DlFmt(surv) + TextResources.CellHeldSuffix()
				         : ever <= surv * 0.1f ? TextResources.CellStatePrefix() + DlFmt(surv) + TextResources.CellFreshSuffix()
				         : TextResources.CellStatePrefix() + DlFmt(surv) + TextResources.CellEverSeparator() + DlFmt(ever)
				           + TextResources.CellGoneSeparator() + DlFmt(gone) + TextResources.ClosingSuffix();
			}
			// Seconds since the end of the column's slot range (slots are quarter seconds).
			double agoSec = Math.Max(0d, (DateTime.UtcNow.Ticks / 2500000L - s1) * 0.25);
			string ago    = agoSec < 60
			              ? ((int)Math.Round(agoSec)).ToString(ci) + TextResources.SecondsSuffix()
			              : ((int)(agoSec / 60)).ToString(ci) + TextResources.MinutesSeparator() + ((int)(agoSec % 60)).ToString(TextResources.TwoDigitFormat(), ci) + TextResources.SecondsSuffix();
			// Price of the row group's lower edge: (gLo + gi * step) * Tick.
			string chip = ((gLo + (long)gi * step) * cfg.Tick).ToString(qFmt, ci) + TextResources.FieldSeparator() + stateTxt + TextResources.FieldSeparator() + ago;
			var sz = g.MeasureString(chip, fSmall);
			float bw = sz.Width + 8f, bh = sz.Height + 2f;
			// Anchor away from the cursor, preferring above and to the right, flipping at the edges.
			float bx = mx + OvPadL, by = my - bh - 6f;
			if (bx + bw > rect.X + rect.Width - 2f) bx = mx - OvPadL - bw;
			if (bx < rect.X + 2f)                  bx = rect.X + 2f;
			if (by < bodyTop + 1f)                 by = my + 10f;
			if (by + bh > bodyBot - 1f)            by = bodyBot - 1f - bh;
			var box = new RectangleF(bx, by, bw, bh);
			g.FillRectangle(f.GetSolidBrush(Color.FromArgb(238, pal.Ground.R, pal.Ground.G, pal.Ground.B)), box);
			g.DrawRectangle(f.GetPen(Color.FromArgb(180, pal.Border.R, pal.Border.G, pal.Border.B), 1f, DashStyle.Solid), box.X, box.Y, box.Width, box.Height);
			// Cells without data use the soft colour, all others the accent.
			g.DrawString(chip, fSmall, f.GetSolidBrush(surv < 0f ? pal.Soft : pal.Accent), box.X + 4f, box.Y + 1f);
		}

		/// <summary>Builds the time-axis tick positions and labels, newest first, with a tick spacing chosen so neighbouring ticks stay at least 48 px apart.</summary>
		private static void DomFlowBuildTicks(DomFlowState v, int x0, int ringT)
		{
			v.frameIndex = 0;
			// Needs a compose and a field at least 30 px wide.
			if (v.sessionEndTicks == long.MinValue || v.bufferOffset < 30) return;
			// Slots shown, capped at the number of groups times barStep.
			long bars    = Math.Min((long)Math.Max(1, ringT), (long)v.bufferLength * v.barStep);
			// Pixels per second. For example, W 400 over 600 slots (150 s) gives 2.67 px/s: 10 s
			// gives 26.7 px and 15 s gives 40 px, both under 48, so 30 s (80 px) is chosen.
			double pixToSec = v.bufferOffset / Math.Max(1.0, bars * 0.25);
			int[]  secCands = { 10, 15, 30, 60, 120, 300, 600 };
			// If no candidate reaches 48 px, ticks fall back to every 600 s.
			int    secPerTk = 600;
			for (int i = 0; i < secCands.Length; i++)
				if (secCands[i] * pixToSec >= 48) { secPerTk = secCands[i]; break; }
			long tickTicks = secPerTk * TimeSpan.TicksPerSecond;
			long oldest    = v.lastUpdateTicks - bars + 1;
			// The newest slot as DateTime ticks, rounded down to a multiple of the spacing, so
			// ticks land on whole spacing boundaries.
			long tMax      = v.lastUpdateTicks * 2500000L / tickTicks * tickTicks;
			// Walks back until it passes the oldest shown slot or legendValues is full.
			for (long tk = tMax; tk >= oldest * 2500000L && v.frameIndex < v.legendValues.Length; tk -= tickTicks)
			{
				long slot = tk / 2500000L;
				// Leftmost column of the slot's group: the inverse of the mapping in
				// DomFlowColSlots.
				long a   = v.bufferOffset - 1 - (v.sessionEndTicks - slot / Math.Max(1, v.barStep)) * v.tickStep - (v.tickStep - 1);
				if (a < 0 || a >= v.bufferOffset) continue;
				var dt = new DateTime(tk, DateTimeKind.Utc).ToLocalTime();
				v.legendValues[v.frameIndex]  = x0 + a;
				// The date-time format is used when spacing is at least a minute or the tick falls
				// on a whole minute; other ticks use the prefix plus the minute-second format.
				v.legendLabels[v.frameIndex] = secPerTk >= 60 || dt.Second == 0
				                      ? dt.ToString(TextResources.DateTimeFormat(), CultureInfo.InvariantCulture)
				                      : TextResources.TickLabelPrefix() + dt.ToString(TextResources.MinuteSecondFormat(), CultureInfo.InvariantCulture);
				v.frameIndex++;
			}
		}

		/// <summary>
		/// Draws the tick labels in the status strip, newest first from the right. Each is centred
		/// on its tick and pulled in at the right edge, and it is skipped if it would cross the
		/// left edge or come within 6 px of the label drawn before it.
		/// </summary>
		private void DomWinFlowTicks(Graphics g, DomWindowForm f, Palette pal, int flowX, int flowW, int statusTop, int statusH, Font fSmall)
		{
			var v = f.levelCache;
			if (v == null || v.frameIndex <= 0 || flowW < 30) return;
			float fs = g.MeasureString(TextResources.WholeFormat(), fSmall).Height;
			float y  = statusTop + (statusH - fs) / 2f;
			float rightLimit = float.MaxValue;
			for (int h = 0; h < v.frameIndex; h++)
			{
				string lbl = v.legendLabels[h];
				if (string.IsNullOrEmpty(lbl)) continue;
				float  tw = g.MeasureString(lbl, fSmall).Width;
				float  x  = v.legendValues[h] - tw / 2f;
				if (x + tw > flowX + flowW - 3f) x = flowX + flowW - 3f - tw;
				if (x < flowX + 2f) continue;
				if (x + tw > rightLimit - 6f) continue;
				g.DrawString(lbl, fSmall, f.GetSolidBrush(pal.Soft), x, y);
				// The next label, which is older and further left, must end 6 px before this one
				// starts.
				rightLimit = x;
			}
		}

		/// <summary>Fills the span between two price edges in column <paramref name="col"/> of the flow bitmap. A gap to the previous column's span of at most six rows is bridged to its nearest edge; a wider gap starts a new span.</summary>
		private static unsafe void DomFlowLine(int* px, int stride, int H, int col, ref int pLo, ref int pHi, int argb, long gLo, int step, int bins, int cellH, long evA, long evB)
		{
			// A missing edge resets the previous span, so the next column starts a fresh segment
			// instead of bridging.
			if (evB == long.MinValue || evA == long.MinValue) { pLo = pHi = int.MinValue; return; }
			double ra = Math.Floor((double)(evB - gLo) / (double)step);
			double rb = Math.Floor((double)(evA - gLo) / (double)step);
			// Both edges map to the middle y of their row group.
			int aa = (int)DomGeoMid(ra, bins, cellH);
			int bb = (int)DomGeoMid(rb, bins, cellH);
			int lo = Math.Min(aa, bb), hi = Math.Max(aa, bb);
			// A span entirely off the bitmap also resets the previous span.
			if (hi < 0 || lo >= H) { pLo = pHi = int.MinValue; return; }
			int spLo = lo, spHi = hi;
			if (pLo != int.MinValue)
			{
				// Bridging example: with cellH 3, a previous span ending at y 40 and a new span
				// starting at y 52, the gap of 12 is within 18, so the fill starts at 40 and the
				// line stays joined.
				if      (pHi < spLo && spLo - pHi <= cellH * 6) spLo = pHi;
				else if (pLo > spHi && pLo - spHi <= cellH * 6) spHi = pLo;
			}
			int y0 = Math.Max(0, spLo), y1 = Math.Min(H - 1, spHi);
			for (int y = y0; y <= y1; y++) px[y * stride + col] = argb;
			// The unbridged span is kept, so the next column bridges from this column's own edges.
			pLo = lo; pHi = hi;
		}

		/// <summary>
		/// Composes the flow bitmap from the synced buffer: the newest ringT quarter-second slots fill
		/// the width from the right, each cell showing the averaged resting depth of its row group
		/// coloured through the heat tables, then the best bid/ask and last-price lines, the volume
		/// bars and the trade dots, whose centres and sizes are kept for the hover chip.
		/// </summary>
		private static unsafe void DomFlowCompose(DomFlowState v, Palette pal, int W, int H, long gLo, int step, int nG, int rowH, double scale,
		                                          Color bull, Color bear, bool markers, int markerMaxPx, int minTrade, int markerScale, bool splitSides,
		                                          bool groupDots, bool logScale, int lowerPct, int upperPct, bool bichrome, int ringT, bool soft,
		                                          bool lastLine, bool bboLines, bool fixedRange, int fixedMin, int fixedMax, bool volumeBars)
		{
			var buf = v.options;
			int N = buf.count, R = buf.capacity;
			long zE = buf.lastTradeTick;
			// Builds or refreshes the colour tables read below.
			DomFlowEnsureLut(v, pal, bull, bear, soft);
			// Columns: with more slots than pixels a column groups barStep slots, otherwise a
			// slot spans tickStep columns. The newest group sits at the right edge.
			int barStep = ringT >= W ? (ringT + W - 1) / W : 1, tickStep = ringT >= W ? 1 : Math.Max(1, W / Math.Max(1, ringT));
			// bufferLength is the number of groups shown, 300 in the first example. All of this
			// geometry is read back by the column and tick helpers.
			v.barStep = barStep; v.tickStep = tickStep; v.bufferOffset = W; v.bufferLength = (ringT + barStep - 1) / barStep;
			// sessionEndTicks holds the group index of the newest slot, which sits at the right
			// edge.
			v.sessionEndTicks = zE / barStep; v.lastUpdateTicks = zE;
			// Oldest slot shown. Slots before it are skipped even when their group is partly
			// shown.
			long zMin = zE - ringT + 1;
			int cells = W * nG;
			// The arrays only grow, and the first W * nG cells are reset for each column below.
			if (v.xCoords.Length < cells) { v.xCoords = new float[cells]; v.yCoords = new float[cells]; v.colorIndices = new int[cells]; }
			// newest[p] is the ring index of the column's latest matching slot, or -1, and is used
			// for the bid/ask and last-price lines.
			var newest = new int[W];
			int used = 0;
			for (int p = 0; p < W; p++)
			{
				newest[p] = -1;
				bool any = DomFlowColSlots(v, p, out long s0, out long s1);
				if (any && s1 < zMin) any = false;
				for (int gi = 0; gi < nG; gi++) { v.xCoords[p * nG + gi] = -1f; v.yCoords[p * nG + gi] = 0f; v.colorIndices[p * nG + gi] = 0; }
				if (!any) continue;
				int nSlots = 0;
				for (long z = Math.Max(s0, zMin); z <= s1; z++)
				{
					// Ring index of slot z, counted back from tradeHead - 1, with the double
					// modulo keeping it non-negative. For example, N 1000, tradeHead 5 and zE - z
					// = 10 give -6, then 994. Stale entries fail the slotStartTicks check.
					int idx = (int)(((buf.tradeHead - 1 - (zE - z)) % N + N) % N);
					if (buf.slotStartTicks[idx] != z) continue;
					nSlots++; newest[p] = idx;
					long bse = buf.slotBaseTicks[idx];
					for (int gi = 0; gi < nG; gi++)
					{
						double bid = 0, ask = 0; bool inL = false;
						for (long t = gLo + (long)gi * step, te = t + step; t < te; t++)
						{
							// j is the tick's offset into the slot's R-wide depth row, which
							// starts at slotBaseTicks. Out-of-row or negative entries are ignored.
							long j = t - bse;
							if (j < 0 || j >= R) continue;
							float fb = buf.buyCells[idx * R + j], fa = buf.sellCells[idx * R + j];
							if (fb < 0f || fa < 0f) continue;
							inL = true; bid += fb; ask += fa;
						}
						if (!inL) continue;
						int c = p * nG + gi;
						// Sums depth over the column's slots. yCoords ends with the last slot's
						// value, and colorIndices counts slots where bid ≥ ask minus slots where
						// ask is larger.
						if (v.xCoords[c] < 0f) v.xCoords[c] = 0f;
						v.xCoords[c] += (float)(bid + ask);
						v.yCoords[c] = (float)(bid + ask);
						v.colorIndices[c] += bid >= ask ? 1 : -1;
					}
				}
				if (nSlots == 0) continue;
				used++;
				// Divides by every matched slot in the column, so slots where the group had no
				// book entries count as zero.
				for (int gi = 0; gi < nG; gi++) if (v.xCoords[p * nG + gi] > 0f) v.xCoords[p * nG + gi] /= nSlots;
			}
			// Minutes covered, capped at ringT. For example, 400 used columns with barStep 2 and
			// tickStep 1 give 800 slots, capped to 600, which is 150 s or 2.5 min.
			v.averageValue = Math.Min(ringT, (long)used * barStep / tickStep) * 0.25 / 60.0;
			// Heat range: the fixed bounds, or the lower and upper percentiles of the positive cells.
			double lo, top;
			if (fixedRange) { lo = Math.Max(0, fixedMin); top = Math.Max(lo + 1, fixedMax); }
			else
			{
				var vals = new System.Collections.Generic.List<float>(cells);
				for (int c = 0; c < cells; c++) if (v.xCoords[c] > 0f) vals.Add(v.xCoords[c]);
				vals.Sort();
				// Percentile picks from the sorted positive cells. For example, 200 values with
				// lowerPct 5 give index 10, and upperPct 98 gives index 195.
				lo = vals.Count > 0 ? vals[(int)Math.Min(vals.Count - 1, vals.Count * lowerPct / 100.0)] : 0;
				top = vals.Count > 0 ? vals[(int)Math.Min(vals.Count - 1, Math.Max(0, vals.Count * upperPct / 100.0 - 1))] : 0;
				if (lowerPct <= 0) lo = 0;
			}
			// Published for the header key and readouts.
			v.deltaSum = top; v.volumeSum = lo;
			int bgA = pal.Background.ToArgb();
			// Trades per column: volume for the bars and the last printed tick for the line.
			var colBuy = new double[W]; var colSell = new double[W]; var colLast = new long[W];
			for (int p = 0; p < W; p++) colLast[p] = long.MinValue;
			// Trades sit in a ring of 32768 entries, so only the latest 32768 are scanned. colLast
			// keeps the price of the column's last trade in ring order.
			long j0 = Math.Max(0L, buf.tradeTotal - 32768);
			for (long jj = j0; jj < buf.tradeTotal; jj++)
			{
				int si = (int)(jj % 32768);
				int p = DomFlowZoneCol(v, buf.tradeTimes[si], zMin, W);
				if (p < 0) continue;
				colBuy[p] += buf.tradeBuySizes[si]; colSell[p] += buf.tradeSellSizes[si]; colLast[p] = buf.tradePriceTicks[si];
			}
			var bmp = v.chartBitmap;
			var bd = bmp.LockBits(new Rectangle(0, 0, W, H), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			try
			{
				int* px = (int*)bd.Scan0; int stride = bd.Stride / 4;
				// Clears the whole bitmap to the background before drawing cells.
				for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) px[y * stride + x] = bgA;
				for (int p = 0; p < W; p++)
					for (int gi = 0; gi < nG; gi++)
					{
						double val = v.xCoords[p * nG + gi];
						if (!(val > 0) || top <= lo) continue;
						// Linear or log position in the range. For example, lo 10, top 110 and val
						// 60 give 0.5 linear and ln 51 / ln 101 ≈ 0.85 log.
						double t = logScale ? Math.Log(1 + Math.Max(0, val - lo)) / Math.Log(1 + top - lo) : (val - lo) / (top - lo);
						if (t <= 0) continue;
						t = Math.Min(1, t);
						if (soft) t = DomFlowTFloor + (1 - DomFlowTFloor) * DomFlowCurve(t, true);
						// In bichrome mode, a net bid side (or a tie) uses redBuckets and a net
						// ask side uses greenBuckets.
						int[] lut = bichrome ? (v.colorIndices[p * nG + gi] >= 0 ? v.redBuckets : v.greenBuckets) : v.histogramBuckets;
						int argb = lut[DomFlowLvl(t)];
						int y0 = DomGeoTop(gi, nG, rowH), y1 = Math.Min(H, y0 + rowH);
						for (int y = Math.Max(0, y0); y < y1; y++) px[y * stride + p] = argb;
					}
				if (volumeBars)
				{
					double vMax = 0; for (int p = 0; p < W; p++) vMax = Math.Max(vMax, colBuy[p] + colSell[p]);
					// Bars reach at most a sixth of the height, minimum 4 px. For example, H 300,
					// vMax 500 and a column total of 250 give 25 px, coloured from bear to bull by
					// the buy share.
					int barH = Math.Max(4, H / 6);
					for (int p = 0; vMax > 0 && p < W; p++)
					{
						double tot = colBuy[p] + colSell[p]; if (tot <= 0) continue;
						int hgt = Math.Max(1, (int)(tot / vMax * barH));
						int argb = DomFlowMixArgb(bear.ToArgb(), bull.ToArgb(), colBuy[p] / tot);
						for (int y = H - hgt; y < H; y++) px[y * stride + p] = argb;
					}
				}
				if (bboLines)
				{
					int bLo = int.MinValue, bHi = int.MinValue, aLo = int.MinValue, aHi = int.MinValue;
					for (int p = 0; p < W; p++)
					{
						int idx = newest[p];
						// Bid and ask edges come from slotTradeCounts and slotVolumes of the
						// newest slot. An ask of long.MaxValue counts as absent.
						long bb = idx >= 0 ? buf.slotTradeCounts[idx] : long.MinValue, ba = idx >= 0 ? buf.slotVolumes[idx] : long.MinValue;
						if (ba == long.MaxValue) ba = long.MinValue;
						DomFlowLine(px, stride, H, p, ref bLo, ref bHi, bull.ToArgb(), gLo, step, nG, rowH, bb, bb);
						DomFlowLine(px, stride, H, p, ref aLo, ref aHi, bear.ToArgb(), gLo, step, nG, rowH, ba, ba);
					}
				}
				if (lastLine)
				{
					int lLo = int.MinValue, lHi = int.MinValue; long cur = long.MinValue;
					for (int p = 0; p < W; p++)
					{
						// The last price carries forward across columns without trades, but is
						// drawn only where the column has a slot.
						if (colLast[p] != long.MinValue) cur = colLast[p];
						DomFlowLine(px, stride, H, p, ref lLo, ref lHi, pal.Highlight.ToArgb(), gLo, step, nG, rowH, newest[p] >= 0 ? cur : long.MinValue, newest[p] >= 0 ? cur : long.MinValue);
					}
				}
			}
			finally { bmp.UnlockBits(bd); }
			// Trade dots, one per print or one per column group and row when grouped.
			v.sampleCount = 0; v.minPrice = 0;
			if (!markers) return;
			var dots = new System.Collections.Generic.Dictionary<long, int>();
			for (long jj = j0; jj < buf.tradeTotal; jj++)
			{
				int si = (int)(jj % 32768);
				int p = DomFlowZoneCol(v, buf.tradeTimes[si], zMin, W);
				long tk = buf.tradePriceTicks[si];
				float y = DomFlowRowY(tk, gLo, step, nG, rowH);
				if (p < 0 || float.IsNaN(y)) continue;
				int h = -1;
				// Key: the column group (p / tickStep) in the upper 32 bits, XORed with the row
				// group, so grouping merges prints by group and row.
				long key = (((long)p / Math.Max(1, tickStep)) << 32) ^ (tk - gLo) / step;
				if (groupDots && dots.TryGetValue(key, out h)) { }
				else
				{
					h = v.sampleCount++;
					if (v.upLine.Length < v.sampleCount)
					{
						// Grows all six parallel arrays together to twice the count, minimum 64.
						int n = Math.Max(64, v.sampleCount * 2);
						Array.Resize(ref v.upLine, n); Array.Resize(ref v.downLine, n); Array.Resize(ref v.signalLine, n);
						Array.Resize(ref v.histogramLine, n); Array.Resize(ref v.zeroLine, n); Array.Resize(ref v.markerTimes, n);
					}
					v.upLine[h] = p; v.downLine[h] = y; v.histogramLine[h] = 0; v.zeroLine[h] = 0; v.markerTimes[h] = tk;
					if (groupDots) dots[key] = h;
				}
				v.histogramLine[h] += buf.tradeBuySizes[si]; v.zeroLine[h] += buf.tradeSellSizes[si];
			}
			// Dots under the minimum size are dropped; the size reference is the marker scale or
			// the largest dot.
			int kept = 0; double sum = 0;
			for (int h = 0; h < v.sampleCount; h++)
			{
				double q = v.histogramLine[h] + v.zeroLine[h];
				// Dots with no size or below minTrade are dropped. The compaction keeps their
				// order, and minPrice ends as the largest kept total.
				if (q <= 0 || q < minTrade) continue;
				v.upLine[kept] = v.upLine[h]; v.downLine[kept] = v.downLine[h]; v.histogramLine[kept] = v.histogramLine[h];
				v.zeroLine[kept] = v.zeroLine[h]; v.markerTimes[kept] = v.markerTimes[h]; kept++;
				sum += q; v.minPrice = Math.Max(v.minPrice, q);
			}
			v.sampleCount = kept;
			// A positive marker scale replaces the largest dot as the size reference.
			if (markerScale > 0) v.minPrice = markerScale;
			if (kept == 0 || v.minPrice <= 0) return;
			// Dots at or above the mean size times scale get a highlight ring. A scale of zero or
			// less disables it.
			double big = scale > 0 ? sum / kept * scale : double.MaxValue;
			using (var gg = Graphics.FromImage(bmp))
			using (var over = new Pen(Color.FromArgb(220, pal.Highlight), 1.2f))
			{
				gg.SmoothingMode = SmoothingMode.AntiAlias;
				float rMax = Math.Max(3f, markerMaxPx / 2f);
				for (int h = 0; h < kept; h++)
				{
					double up = v.histogramLine[h], dn = v.zeroLine[h], q = up + dn;
					// Radius grows with the square root of the share, so area follows size. For
					// example, rMax 8 and a quarter of the reference give 4 px, with a floor of
					// 1.5.
					float r = Math.Max(1.5f, (float)Math.Sqrt(Math.Min(1.0, q / v.minPrice)) * rMax);
					v.signalLine[h] = r;
					float x = v.upLine[h], y = v.downLine[h];
					Pen ring = q >= big ? over : null;
					// Dots with both sides are drawn as two dots offset by half their radii: buys
					// left, sells right.
					if (splitSides && up > 0 && dn > 0)
					{
						float ru = Math.Max(1.5f, (float)Math.Sqrt(Math.Min(1.0, up / v.minPrice)) * rMax), rd = Math.Max(1.5f, (float)Math.Sqrt(Math.Min(1.0, dn / v.minPrice)) * rMax);
						DomFlowDot3D(gg, bull, bear, 0f, pal.Background, x - ru / 2f, y, ru, ring, bgA);
						DomFlowDot3D(gg, bear, bull, 0f, pal.Background, x + rd / 2f, y, rd, null, bgA);
					}
					else DomFlowDot3D(gg, up >= dn ? bull : bear, up >= dn ? bear : bull, (float)(Math.Min(up, dn) / q), pal.Background, x, y, r, ring, bgA);
				}
			}
		}

		/// <summary>Column of a slot zone: the centre column of its group, or -1 outside the shown span.</summary>
		private static int DomFlowZoneCol(DomFlowState v, long zone, long zMin, int W)
		{
			// Zones older than the first shown slot or newer than the latest return -1.
			if (zone < zMin || zone > v.lastUpdateTicks) return -1;
			// Centre column of the zone's group. For example, W 400, tickStep 4, barStep 1,
			// sessionEndTicks 1000 and zone 999 give 399 - 4 - 1 = 394, inside that group's
			// columns 392 to 395.
			long p = W - 1 - (v.sessionEndTicks - zone / Math.Max(1, v.barStep)) * v.tickStep - (v.tickStep - 1) / 2;
			return p < 0 || p >= W ? -1 : (int)p;
		}
	}
}
