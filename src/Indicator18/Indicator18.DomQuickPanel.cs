/*
 * Draws a small chart button with a depth-of-market icon and, when it is toggled open, a
 * two-column settings popup beside it. Hover and left clicks on those drawn areas then become
 * setting changes. Each draw pass stores the button rectangle and rebuilds the list of clickable
 * rows (a rectangle plus an action id), which DqHoverUpdate and DqHandleClick later hit-test;
 * DqApply maps an action id to a toggle, a clamped step, a cycle or a preset. The open state is
 * tied to menu slot 1: opening claims the slot, and a draw pass that finds it no longer owned
 * closes the popup. Each numeric row registers three ids: a step-down id, that id plus one for
 * step-up, and ServerBufMaxTicks plus the id for typed entry.
 */
#region Library/Namespace import
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

#endregion Library/Namespace import
namespace Indicator18
{
	/// <summary>
	/// DOM ladder quick-toggle button and its settings popup: drawing, hover tracking, click dispatch and the setting actions.
	/// </summary>
	public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
	{
		/// <summary>
		/// Both rectangles are hit-tested only when their width is above zero, so an empty
		/// rectangle means there is nothing to click.
		/// </summary>
		private Rectangle _dqBtnRect, _dlPopRect;
		/// <summary>
		/// _dqBtnHover and _dqOpen select the button surface style; _dqOpen also decides whether
		/// the popup is drawn and whether row clicks are accepted.
		/// </summary>
		private bool _dqBtnHover, _dqOpen, _qhDom;
		/// <summary>
		/// Snapshot of the popup's clickable cells from the last draw pass. It is null while the
		/// popup is closed, and the mouse handlers read it through a local copy.
		/// </summary>
		private List<(Rectangle R, int Act)> _dqItems;
		/// <summary>
		/// One entry per numeric row, covering the whole row rectangle and storing that row's
		/// step-down action id.
		/// </summary>
		private List<(Rectangle R, int Mode)> _dqWheelZones;
		/// <summary>
		/// Keyed by a typed-entry id (ServerBufMaxTicks + act) and holding the row title and the
		/// readout text shown on the last draw. It is written here under the same id that
		/// DqHandleClick passes to FpqAskTyped.
		/// </summary>
		private readonly Dictionary<int, (string, string)> _fpqTypeCur = new Dictionary<int, (string, string)>();

		internal void DrawDomQuickPanelIfEnabled(System.Drawing.Graphics g, IChartWindow chartWindow, Rectangle? topBtn = null)
		{
			// Runs before any early return, so pending typed entries are drained even on passes
			// that draw nothing.
			FpqDrainTyped();
			// Cleared first so that a pass which returns early leaves the button unclickable,
			// because the hover and click tests require a non-zero width.
			_dqBtnRect = Rectangle.Empty;
			// Another menu owning slot 1 closes this popup, so at most one of the menus sharing
			// that slot stays open.
			if (_dqOpen && !OvMenuMine(1)) _dqOpen = false;
			if (g == null || chartWindow == null) return;
			// Drawing continues if either module check passes.
			if (!IsModuleActive(DomLadderEnabled, global::Trading.ComponentRegistry.ComponentRule.Level17) && !IsModuleActive(true, global::Trading.ComponentRegistry.ComponentRule.Level17)) return;
			Rectangle ca = chartWindow.ClientRectangle;
			int btnY;
			// topBtn: the caller passes the button rect precomputed; otherwise it is placed at the chart's left edge.
			Rectangle btn;
			// A supplied rectangle means this is the deferred popup pass published below. It
			// reuses the same button position and skips both the quick-button counter and
			// republishing.
			if (topBtn.HasValue)
			{
				btn = topBtn.Value;
			}
			else
			{
				btnY = OvQuickBtnY(ca);
				// Counts how many quick buttons have been placed during this pass.
				_ovQuickBtnDrawn++;
				btn = new Rectangle(ca.Left + 8, btnY, OvQuickBtnSize, OvQuickBtnSize);
			}
			_dqBtnRect = btn;

			OvSurface(g, btn, _dqBtnHover, _dqOpen, 234);
			// The icon's centre line sits at x + 13, with bid bars growing left of it and ask bars
			// growing right, in three rows spaced 4 px apart.
			float ix = btn.X + 13;
			g.DrawLine(FpPen(OvTextSec, 1.0f, DashStyle.Solid), ix, btn.Y + 6, ix, btn.Y + 20);
			float[] bidW = { 5, 8, 4 };
			float[] askW = { 7, 4, 8 };
			for (int si = 0; si < 3; si++)
			{
				float y = btn.Y + 8 + si * 4.0f;
				g.FillRectangle(FpBrush(GetBullishColor(200)), ix - 1 - bidW[si], y, bidW[si], 3);
				g.FillRectangle(FpBrush(GetBearishColor(200)), ix + 1, y, askW[si], 3);
			}
			// When open, publishes a callback for slot 1 that redraws this method with the button
			// rectangle already fixed. The popup is then drawn in that later pass, and the topBtn
			// check stops the callback from publishing itself again. When closed, a null callback
			// is published.
			if (!topBtn.HasValue) OvMenuPublishTop(1, _dqOpen ? o => DrawDomQuickPanelIfEnabled(o as System.Drawing.Graphics, chartWindow, btn) : (Action<object>)null);
			if (!_dqOpen)
			{
				// With the popup closed, the hit lists are dropped so that stale row rectangles
				// cannot catch clicks or hover.
				_dqItems = null;
				_dqWheelZones = null;
				return;
			}
			var items = new List<(Rectangle R, int Act)> { };
			var wheelZones = new List<(Rectangle R, int Mode)> { };
			// Row kinds: 0 is a section header with no click target, 1 is an on/off toggle, 3 is a
			// numeric stepper whose Btn holds the readout text, and 4 is an indented toggle. Act
			// is the DqApply id.
			var rows = new List<(int Kind, string Title, bool OnOff, int Act, string Btn)>
			{
				(1, TextResources.wE(), DomLadderEnabled, 1, null),
				(0, TextResources.we(), false, 0, null),
				(1, TextResources.wF(), DomColCumulative, 2, null),
				(1, TextResources.wf(), DomColVolume, 3, null),
				(1, TextResources.wG(), DomColTrades, 4, null),
				(1, TextResources.wg(), DomColImbalance, 5, null),
				(1, TextResources.wH(), DomAbsorptionChips, 6, null),
				(1, TextResources.wh(), DomColOrders, 7, null),
				(1, TextResources.wI(), DomMyOrdersQueueEst, 8, null),
				(1, TextResources.wi(), DomMboSegments, 83, null),
			};
			// The three MBO detail rows appear only while MBO segments are on, so toggling act 83
			// changes the height of the left column.
			if (DomMboSegments)
			{
				rows.Add((3, TextResources.wJ(), false, 84, DomMboMinSize <= 0 ? TextResources.wj() : DomMboMinSize.ToString()));
				rows.Add((3, TextResources.wK(), false, 86, DomMboHighlightSize <= 0 ? TextResources.IN() : DomMboHighlightSize.ToString()));
				rows.Add((4, TextResources.wk(), DomQueueBoxes, 96, null));
			}
			rows.Add((1, TextResources.wL(), DomColRecent, 66, null));
			// The value is stored in milliseconds and shown in seconds, so 2500 reads as 2.5 with
			// the unit suffix. A value of zero or below shows a separate text instead of a number.
			rows.Add((3, TextResources.wl(), false, 73, DomRecentResetMs <= 0 ? TextResources.wM() : (DomRecentResetMs / 1000.0).ToString(TextResources.af()) + TextResources.an()));
			rows.Add((1, TextResources.wm(), DomColLtq, 67, null));
			rows.Add((1, TextResources.wN(), DomColVpTotal, 70, null));
			rows.Add((1, TextResources.wn(), DomColNotes, 71, null));
			rows.Add((1, TextResources.wO(), DomColLevels, 78, null));
			rows.Add((3, TextResources.wo(), false, 79, DomProfile2Minutes <= 0 ? TextResources.IN() : DomProfile2Minutes.ToString() + TextResources.aN()));
			var rows2 = new List<(int Kind, string Title, bool OnOff, int Act, string Btn)>
			{
				(0, TextResources.cu(), false, 0, null),
				(3, TextResources.wP(), false, 146, Math.Max(1, DomLadderRowsPerTick).ToString() + TextResources.aO()),
				(3, TextResources.wp(), false, 10, DomLadderWidthPx.ToString() + TextResources.uE()),
				(3, TextResources.wQ(), false, 12, TextResources.WT() + DomLadderWindowTicks.ToString() + TextResources.aO()),
				(3, TextResources.wq(), false, 14, DomAddPullWindowSec.ToString() + TextResources.an()),
				(3, TextResources.wR(), false, 16, TextResources.WV() + DomLargeLotMult.ToString(TextResources.ad())),
				(0, TextResources.wr(), false, 0, null),
				(1, TextResources.wS(), DomTapePanel, 20, null),
				(3, TextResources.ws(), false, 22, DomTapeRows.ToString()),
				(3, TextResources.wT(), false, 24, DomTapeGroupMs.ToString() + TextResources.mZ()),
				(3, TextResources.wt(), false, 26, DomTapeMinSize == 0 ? TextResources.wj() : DomTapeMinSize.ToString()),
				(1, TextResources.wU(), DomPowerMeter, 21, null),
				(3, TextResources.wu(), false, 28, DomPowerMeterSec.ToString() + TextResources.an()),
				(0, TextResources.wV(), false, 0, null),
				(1, TextResources.wv(), DomSurface == 0, 49, null),
				(1, TextResources.wW(), DomSurface == 0 && _domWinForm != null && _domWinForm.Visible, 51, null),
			};
			// Panel height follows the taller of the two columns.
			int lenC = SumWidths(rows), lenD = SumWidths(rows2), maxLen = Math.Max(lenC, lenD);
			// Total height is a header allowance plus the taller column plus 6 px of padding. The
			// width of 392 px fits two 196 px columns.
			int panH = TG_TRAIL_N + maxLen + 6, panW = 392, gap = 6;
			int qx = btn.Right + gap;
			// Clamps the top edge so the panel stays inside the chart. For example, with the
			// client area at 0..600, a panel height of 500 and the button top at 300, this gives
			// max(4, min(300, 96)) = 96, so the panel is lifted instead of overflowing.
			int qy = Math.Max(ca.Top + 4, Math.Min(btn.Top, ca.Bottom - panH - 4));
			Rectangle qp = new Rectangle(qx, qy, panW, panH);
			Font kFont = OvFontHead, iFont = OvFontRow;
			using (var hB = new SolidBrush(Color.FromArgb(215, OvTextSec)))
			using (var tB = new SolidBrush(Color.FromArgb(248, OvTextPri)))
			using (var dB = new SolidBrush(Color.FromArgb(165, OvTextMuted)))
			using (var onB = new SolidBrush(Color.FromArgb(240, OvAccent)))
			using (var div = new Pen(Color.FromArgb(90, OvBorderDim), 1))
			using (var typeB = new SolidBrush(Color.FromArgb(34, OvAccent)))
			{
				OvSurface(g, qp, false, false, 244);
				string[] hdrs = { TextResources.ww(), TextResources.wX() };
				List<(int Kind, string Title, bool OnOff, int Act, string Btn)>[] colz = { rows, rows2 };
				// Advances by 196 px per column, and the vertical divider is drawn at each later
				// column's left edge.
				int colLeft = qx; // Per-column anchor.
				for (int ci = 0; ci < colz.Length; ci++)
				{
					if (ci > 0) g.DrawLine(div, colLeft, qy + 4, colLeft, qy + panH - 4);
					g.DrawString(hdrs[ci], kFont, hB, colLeft + 6, qy + 2);
					// Rows start below the column header line.
					int cy = qy + 2 + TG_TRAIL_N;
					foreach (var row in colz[ci])
					{
						if (row.Kind == 0)
						{
							g.DrawString(row.Title, kFont, hB, colLeft + 6, cy + 2);
							cy += 15;
						}
						else
						{
							// The full 192 px row rectangle is the click target for toggle rows
							// and the wheel zone for numeric rows.
							var rr = new Rectangle(colLeft + 2, cy, 192, 19);
							if (row.Kind == 3)
							{
								// Numeric settings row: title left, decrement cell, centred value readout, increment cell.
								const int CW = 16, GP = 4;
								// The layout is computed right to left from the row's end: the
								// increment cell (16 px) after a 4 px gap, a 44 px readout, then
								// the decrement cell directly to its left.
								int cellE = colLeft + 2 + 192, incL = cellE - GP - CW, readW = 44, readL = incL - readW, leftL = readL - CW;
								var titClip = g.Clip;
								try
								{
									// Clips the title so that long text stops before the decrement
									// cell. Math.Max keeps the clip width positive when the space
									// is very narrow.
									g.SetClip(new Rectangle(colLeft + 24, cy, Math.Max(1, leftL - GP - (colLeft + 24)), 19), CombineMode.Intersect);
									g.DrawString(row.Title, iFont, tB, colLeft + 24, cy + 2);
								}
								finally
								{
									// Restored in finally so the clip region never stays narrowed
									// for the rest of the drawing, even if drawing the string
									// throws.
									g.Clip = titClip;
								}
								var decR = new Rectangle(leftL, cy + 2, CW, 14);
								var incR = new Rectangle(incL, cy + 2, CW, 14);
								g.FillRectangle(typeB, decR);
								g.FillRectangle(typeB, incR);
								g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1, DashStyle.Solid), decR);
								g.DrawRectangle(FpPen(Color.FromArgb(130, OvBorderDim), 1, DashStyle.Solid), incR);
								SizeF sd = g.MeasureString(TextResources.aG(), iFont), si2 = g.MeasureString(TextResources.Cl(), iFont);
								g.DrawString(TextResources.aG(), iFont, onB, decR.Left + (CW - sd.Width) / 2, cy + 2);
								g.DrawString(TextResources.Cl(), iFont, onB, incR.Left + (CW - si2.Width) / 2, cy + 2);
								SizeF sv = g.MeasureString(row.Btn ?? TextResources.DefaultSymbolName(), iFont);
								g.DrawString(row.Btn ?? TextResources.DefaultSymbolName(), iFont, tB, readL + (readW - sv.Width) / 2, cy + 2);
								// Decrement and increment cells carry act and act + 1; the readout opens typed entry.
								items.Add((new Rectangle(leftL - 2, cy, 22, 19), row.Act));
								items.Add((new Rectangle(incL - 2, cy, 22, 19), row.Act + 1));
								// Readout ids are offset by ServerBufMaxTicks, and the click
								// handler sends any id at or above that value to typed entry. This
								// requires ServerBufMaxTicks to exceed every step id listed here
								// (the highest is 147).
								items.Add((new Rectangle(readL, cy, readW, 19), ServerBufMaxTicks + row.Act));
								_fpqTypeCur[ServerBufMaxTicks + row.Act] = (row.Title, row.Btn ?? TextResources.DefaultSymbolName());
								wheelZones.Add((rr, row.Act));
								cy += 19;
							}
							else
							{
								// Kind 4 rows are indented 18 px more for both the state marker
								// and the title, which shows them as children of the row above.
								int txt = row.Kind == 4 ? colLeft + 24 : colLeft + 6;
								int tit = row.Kind == 4 ? colLeft + 42 : colLeft + 24;
								g.DrawString(row.OnOff ? TextResources.wY() : TextResources.wx(), iFont, row.OnOff ? onB : dB, txt, cy + 2);
								g.DrawString(row.Title, iFont, row.OnOff ? tB : dB, tit, cy + 2);
								items.Add((rr, row.Act));
								cy += 19;
							}
						}
					}
					colLeft += 196;
				}
			}
			// Published only after the whole list is built, so the mouse handlers never see a
			// partly filled list.
			_dqItems = items;
			_dqWheelZones = wheelZones;
			DrawHoverLabel(g, chartWindow, qp, true);
		}

		/// <summary>
		/// DqApply: maps an action id to a setting toggle, step or reset; true means a setting changed and the host should refresh.
		/// </summary>
		private bool DqApply(int act)
		{
			// Action ids are stable and shared with the row lists above. Every listed id changes
			// state or runs a clear and returns true. Unknown ids return false, so the caller
			// skips the cache invalidation and DomEnsure.
			switch (act)
			{
				case 1: DomLadderEnabled = !DomLadderEnabled; return true;
				case 2: DomColCumulative = !DomColCumulative; return true;
				case 3: DomColVolume = !DomColVolume; return true;
				case 4: DomColTrades = !DomColTrades; return true;
				case 5: DomColImbalance = !DomColImbalance; return true;
				case 6: DomAbsorptionChips = !DomAbsorptionChips; return true;
				case 7: DomColOrders = !DomColOrders; return true;
				case 8: DomMyOrdersQueueEst = !DomMyOrdersQueueEst; return true;
				// Steps are 20 px within 160..520. At 170 the step-down gives max(160, 150) = 160.
				case 10: DomLadderWidthPx = Math.Max(160, DomLadderWidthPx - 20); return true;
				case 11: DomLadderWidthPx = Math.Min(520, DomLadderWidthPx + 20); return true;
				case 12: DomLadderWindowTicks = Math.Max(50, DomLadderWindowTicks - 50); return true;
				case 13: DomLadderWindowTicks = Math.Min(1000, DomLadderWindowTicks + 50); return true;
				case 14: DomAddPullWindowSec = Math.Max(1, DomAddPullWindowSec - 1); return true;
				// The upper bound is LifecycleLookback instead of a fixed number.
				case 15: DomAddPullWindowSec = Math.Min(LifecycleLookback, DomAddPullWindowSec + 1); return true;
				// Rounds to one decimal so repeated 0.5 steps do not build up floating-point
				// drift. Stepping down from 1.5 gives 1.0, which clamps back to 1.5.
				case 16: DomLargeLotMult = Math.Max(1.5, Math.Round(DomLargeLotMult - 0.5, 1)); return true;
				case 17: DomLargeLotMult = Math.Min(20, Math.Round(DomLargeLotMult + 0.5, 1)); return true;
				case 20: DomTapePanel = !DomTapePanel; return true;
				case 21: DomPowerMeter = !DomPowerMeter; return true;
				case 22: DomTapeRows = Math.Max(5, DomTapeRows - 5); return true;
				case 23: DomTapeRows = Math.Min(MicroLogHeartbeatIntervalSec, DomTapeRows + 5); return true;
				case 24: DomTapeGroupMs = Math.Max(0, DomTapeGroupMs - 10); return true;
				case 25: DomTapeGroupMs = Math.Min(500, DomTapeGroupMs + 10); return true;
				case 26: DomTapeMinSize = Math.Max(0, DomTapeMinSize - 5); return true;
				case 27: DomTapeMinSize = Math.Min(100000, DomTapeMinSize + 5); return true;
				case 28: DomPowerMeterSec = Math.Max(5, DomPowerMeterSec - 5); return true;
				case 29: DomPowerMeterSec = Math.Min(TAPE_ROLL_CAP, DomPowerMeterSec + 5); return true;
				// Toggles between surface 0 and 1, and the window is shown only when the result is
				// 0.
				case 49: DomSurface = DomSurface == 0 ? 1 : 0; if (DomSurface == 0) DomWinShow(); return true;
				case 50: DomSurface = 1; return true;
				case 51: DomSurface = 0; DomWinShow(); return true;
				case 52: DomWindowAutoRecenter = !DomWindowAutoRecenter; return true;
				case 53: DomWindowAlwaysOnTop = !DomWindowAlwaysOnTop; return true;
				case 54: DomWindowPrevCenterLine = !DomWindowPrevCenterLine; return true;
				case 55: DomWindowTheoLine = !DomWindowTheoLine; return true;
				case 62: DomClearRecent(); return true;
				case 63: DomClearVp(); return true;
				case 64: DomClearSvp(); return true;
				case 65: DomClearAll(); return true;
				case 66: DomColRecent = !DomColRecent; return true;
				case 67: DomColLtq = !DomColLtq; return true;
				case 68: DomColVpSides = !DomColVpSides; return true;
				case 69: DomColVpDelta = !DomColVpDelta; return true;
				case 70: DomColVpTotal = !DomColVpTotal; return true;
				case 71: DomColNotes = !DomColNotes; return true;
				case 72: DomResetRecentOnRecenter = !DomResetRecentOnRecenter; return true;
				case 73: DomRecentResetMs = Math.Max(0, DomRecentResetMs - 1000); return true;
				case 74: DomRecentResetMs = Math.Min(600000, DomRecentResetMs + 1000); return true;
				case 75: DomApplyColumnPreset(0); return true;
				case 76: DomApplyColumnPreset(1); return true;
				case 77: DomApplyColumnPreset(2); return true;
				case 78: DomColLevels = !DomColLevels; return true;
				// Does not clamp at 5: any value of 5 or below drops straight to 0, which the row
				// readout shows as text instead of a number. For example, 3 becomes 0, and 10
				// becomes 5.
				case 79: DomProfile2Minutes = DomProfile2Minutes <= 5 ? 0 : DomProfile2Minutes - 5; return true;
				case 80: DomProfile2Minutes = Math.Min(1440, DomProfile2Minutes + 5); return true;
				case 81: DomDepthAsPercent = !DomDepthAsPercent; return true;
				case 82: DomImbalanceFormula = DomImbalanceFormula == 0 ? 1 : 0; return true;
				case 83: DomMboSegments = !DomMboSegments; return true;
				case 84: DomMboMinSize = Math.Max(0, DomMboMinSize - 1); return true;
				case 85: DomMboMinSize = Math.Min(1000, DomMboMinSize + 1); return true;
				case 86: DomMboHighlightSize = Math.Max(0, DomMboHighlightSize - 1); return true;
				case 87: DomMboHighlightSize = Math.Min(10000, DomMboHighlightSize + 1); return true;
				case 88: DomWindowNetPosition = !DomWindowNetPosition; return true;
				// Cycles through 0, 1 and 2, so 2 wraps to 0. The theme on the next line cycles
				// the same way through 0..6.
				case 89: DomWindowSnapTargets = (DomWindowSnapTargets + 1) % 3; return true;
				case 90: DomWindowTheme = (DomWindowTheme + 1) % 7; return true;
				case 91: DomRecentFillSegments = !DomRecentFillSegments; return true;
				case 92: DomSessionOhlRow = !DomSessionOhlRow; return true;
				case 93: DomDelCumulative = !DomDelCumulative; return true;
				case 94: DomIceRow = !DomIceRow; return true;
				case 95: DomColChanges = !DomColChanges; return true;
				case 96: DomQueueBoxes = !DomQueueBoxes; return true;
				case 98: DomWindowCustomTitle = !DomWindowCustomTitle; return true;
				case 99: DomWindowFlowPanel = !DomWindowFlowPanel; return true;
				case 100: DomWindowFlowMinutes = 1; return true;
				case 101: DomWindowFlowMinutes = 3; return true;
				case 102: DomWindowFlowMinutes = 5; return true;
				case 103: DomWindowFlowMinutes = 10; return true;
				case 104: DomFlowTradeMarkers = !DomFlowTradeMarkers; return true;
				case 105: DomFlowLastLine = !DomFlowLastLine; return true;
				case 145: DomFlowBboLines = !DomFlowBboLines; return true;
				case 106: DomFlowHeatBichrome = !DomFlowHeatBichrome; return true;
				case 149: DomFlowHeatStyle = DomFlowHeatStyle == 0 ? 1 : 0; return true;
				case 158: DomFlowHeatColorMode = DomFlowHeatColorMode == 1 ? 0 : 1; return true;
				case 159: DomFlowVolumeBars = !DomFlowVolumeBars; return true;
				case 150: DomWindowFlowWidthPx = 0; return true;
				case 154: DomFlowDotSplit = !DomFlowDotSplit; return true;
				case 157: DomWindowRecenterHold = !DomWindowRecenterHold; return true;
				case 156: DomWindowCellNotes = !DomWindowCellNotes; return true;
				case 155: DomFlowDotGroup = !DomFlowDotGroup; return true;
				case 107: case 108: case 109: case 110: case 111:
					// Ids 107..111 map to a lower bound of 0, 10, 20, 30 or 40 percent. For
					// example, 109 gives 20.
					DomFlowHeatLowerPct = (act - 107) * 10;
					return true;
				case 112: DomFlowHeatScale = 0; return true;
				case 113: DomFlowHeatScale = 1; return true;
				case 116: DomFlowEqOpen = !DomFlowEqOpen; return true;
				case 117: case 118: case 119: case 120: case 121:
				{
					int[] hs = { 14, 16, TG_TRAIL_N, 20, 24 };
					// The id offset indexes a fixed size table, so 119 selects its third entry,
					// TG_TRAIL_N.
					DomWindowRowHeightPx = hs[act - 117];
					return true;
				}
				case 122: case 123: case 124: case 125: case 126:
				{
					int[] fts = { 8, 9, 10, 11, 12 };
					DomWindowFontPt = fts[act - 122];
					return true;
				}
				case 131: DomPosAvgLine = !DomPosAvgLine; return true;
				case 132: DomPosSlTpLines = !DomPosSlTpLines; return true;
				case 133: DomColPnlTicks = !DomColPnlTicks; return true;
				case 134: DomPosPnlTicks = !DomPosPnlTicks; return true;
				case 127: case 128: case 129: case 130:
				{
					int[] rct = { 10, 20, SwingLegLookback, 80 };
					// Ids 127..130 select 10, 20, SwingLegLookback or 80 ticks.
					DomWindowRecenterTicks = rct[act - 127];
					return true;
				}
				case 137: case 138: case 139: case 140: case 141:
				{
					int[] rt = { 1, 2, 4, 5, 10 };
					DomLadderRowsPerTick = rt[act - 137];
					return true;
				}
				// Both step ids go through DomTicksPerRowStep, so the stored value stays within
				// 1..50.
				case 146: DomLadderRowsPerTick = DomTicksPerRowStep(DomLadderRowsPerTick, -1); return true;
				case 147: DomLadderRowsPerTick = DomTicksPerRowStep(DomLadderRowsPerTick, 1); return true;
				case 143: DomColAddPullSplit = !DomColAddPullSplit; return true;
				case 161: DomDelApart = !DomDelApart; return true;
				case 162: DomTapeDial = !DomTapeDial; return true;
				case 163: DomDelSides = !DomDelSides; return true;
				case 164: DomDelResetOnMove = !DomDelResetOnMove; return true;
				case 166: DomPmSplit = !DomPmSplit; return true;
				case 144: DomSessionVwapLine = !DomSessionVwapLine; return true;
				case 148: DomChartCrosshairLink = !DomChartCrosshairLink; return true;
				case 135: DomClearRecentSide(true); return true;
				case 136: DomClearRecentSide(false); return true;
				default: return false;
			}
		}

		/// <summary>
		/// Steps the ticks-per-row value by the sign of <paramref name="dir"/>, clamped to 1..50.
		/// </summary>
		internal static int DomTicksPerRowStep(int cur, int dir)
		{
			// A current value below 1 is treated as 1 before stepping, and only the sign of dir
			// counts. With cur 0 and dir -1 the result is max(1, 0) = 1. With cur 50 and dir 5 it
			// is min(50, 51) = 50.
			return Math.Max(1, Math.Min(50, Math.Max(1, cur) + Math.Sign(dir)));
		}

		/// <summary>
		/// DqHoverUpdate: tracks hover over the quick button and, when the popup is open, over its rows.
		/// </summary>
		internal void DqHoverUpdate(ChartMouseNativeEventArgs e)
		{
			DomMarkCaptureUiCtx();
			XhChartMove(e);
			Rectangle btn = _dqBtnRect;
			// A null event or an undrawn button counts as not hovered.
			bool hov = e != null && btn.Width > 0 && btn.Contains(e.X, e.Y);
			// Redraws only when the hover state changes, not on every mouse move.
			if (hov != _dqBtnHover)
			{
				_dqBtnHover = hov;
				OvRedraw(e);
			}
			if (e != null)
			{
				var li = _dqItems;
				int hitA = -1;
				// Rows are hit-tested only while the popup is open. The first matching cell wins,
				// which is a readout id for the middle cell of a numeric row.
				if (_dqOpen && li != null)
					for (int k0 = 0; k0 < li.Count; k0++)
						if (li[k0].Item1.Contains(e.X, e.Y)) { hitA = li[k0].Item2; break; }
				// While _qhDom is set, this also runs with -1 when no row is hit.
				if (hitA >= 0 || _qhDom) QhHover(hitA, true, e);
			}
		}

		/// <summary>
		/// DqHandleClick: left-click handling for the ladder popup shortcut, the quick button and the popup rows.
		/// </summary>
		internal bool DqHandleClick(ChartMouseNativeEventArgs e)
		{
			// Only left clicks are handled, and returning false lets other handlers see the event.
			if (e == null || e.Button != TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) return false;
			Rectangle sp = _dlPopRect;
			// Checked before the quick button and works even while the popup is closed. It applies
			// action 51, which sets surface 0 and shows the window.
			if (sp.Width > 0 && sp.Contains(e.X, e.Y))
			{
				if (this.DqApply(51))
				{
					// Cache invalidation errors are swallowed, so DomEnsure still runs after a
					// setting change.
					try { this.InvalidateSettingsCache(); } catch { }
					this.DomEnsure();
				}
				e.Handled = true;
				try { base.Refresh(); } catch { }
				return true;
			}
			Rectangle b = _dqBtnRect;
			if (b.Width > 0 && b.Contains(e.X, e.Y))
			{
				// A click on the button toggles the popup. Opening claims slot 1, so the next draw
				// pass keeps it open, while other menus sharing the slot see that they lost it.
				_dqOpen = !_dqOpen;
				if (_dqOpen) OvMenuClaim(1);
				e.Handled = true;
				this.OvRedraw(e);
				return true;
			}
			// With the popup closed, the last row list is not consulted, even if it is still set.
			if (!_dqOpen) return false;
			var li = _dqItems;
			if (li != null) for (int k = 0; k < li.Count; k++)
				{
					if (!li[k].Item1.Contains(e.X, e.Y)) continue;
					// Readout cells open typed entry with the offset id and skip DqApply entirely.
					if (li[k].Item2 >= ServerBufMaxTicks) { FpqAskTyped(li[k].Item2); e.Handled = true; return true; } // Value readout: typed entry.
					if (DqApply(li[k].Item2))
					{
						try { this.InvalidateSettingsCache(); } catch { }
						this.DomEnsure();
					}
					// A click inside any row is consumed and triggers a refresh, even when DqApply
					// returns false and no setting changed.
					e.Handled = true;
					try { base.Refresh(); } catch { }
					return true;
				}
			// Clicks outside the button and the popup rows pass through unhandled, and the popup
			// stays open.
			return false;
		}
	}
}
