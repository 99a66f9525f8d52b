/*
 * Draws a grid of per-bar statistic rows in a strip along the top or bottom of the chart, with one
 * cell under each visible bar and an optional tape-speed meter row. Each paint first applies
 * one-time settings migrations and resets the strip bookkeeping fields. It then reserves or
 * releases chart margin through BsgMaintainTopMargin and BsgMaintainBottomMargin, rebuilds the
 * cached per-bar arrays, and collects the enabled rows as (label, values, kind) tuples. Visible
 * bars are found either by binary search over the converter or by a cached linear axis model.
 * Drawing then runs in order: background, loading hint, labels, meter frame, dense tape columns,
 * control line, and per-bar cells, with the clip saved and restored around the label column and
 * the data area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
	#region ---------->

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Clamped to 0..240 when used, and lifts the bottom grid that many pixels above the usual
        /// 6 px gap at the client bottom.
        /// </summary>
        [InputParameter("Bar stats: bottom offset px", 2653, 0, 240, 1, 0)] public int BarStatsBottomOffsetPx;
        /// <summary>
        /// Clamped to 0.8..2.0 when used. Above 1.0 it also raises the minimum row height: for
        /// example, 1.5 gives ceil(9 × 1.5 × 1.35) + 2 = 19 + 2 = 21 px.
        /// </summary>
        [InputParameter("Bar stats: font scale", 2654, 0.8, 2.0, 0.1, 1)] public double BarStatsFontScale = 1.0;
        [InputParameter("Bar stats: heat coloring", 2655)] public bool BarStatsHeatColoring = true;
        [InputParameter("Bar stats: positive color", 2656)] public Color BarStatsPositiveColor = Color.FromArgb(255, 80, 210, 130);
        [InputParameter("Bar stats: negative color", 2657)] public Color BarStatsNegativeColor = Color.FromArgb(255, 235, 95, 95);
        /// <summary>
        /// 0 draws labels in a left column. 1 moves them over the price scale, but only when
        /// BsgPriceScaleWidth reports at least 24 px; otherwise the left column is used.
        /// </summary>
        [InputParameter("Bar stats: row labels", 2658, variants: new object[] { "Left", 0, "Price scale", 1 })] public int BarStatsRowLabelsInScale;
        [InputParameter("Bar stats: show trades row", 2659)] public bool BarStatsShowTrades;
        [InputParameter("Bar stats: show buy volume row", 2660)] public bool BarStatsShowBuyVol;
        [InputParameter("Bar stats: show sell volume row", 2661)] public bool BarStatsShowSellVol;
        [InputParameter("Bar stats: show delta change row", 2662)] public bool BarStatsShowDeltaChange;
        /// <summary>
        /// Clamped to 0..2. 1 selects the line map. 2 selects the color map only when the meter
        /// measure index is 5 and the floor/P95 statistics are usable, and falls back to the line
        /// map otherwise.
        /// </summary>
        [InputParameter("Bar stats: tape height map", 2663, 0, 2, 1, 0)] public int BarStatsTapeHeightMap;
        /// <summary>
        /// A tape bar counts as hot when its speed reaches control × this multiple. It is clamped
        /// to at least 1 and at most ModeTransitionDelta before use.
        /// </summary>
        [InputParameter("Bar stats: tape hot multiple", 2664, 1, 10, 0.1, 1)] public double BarStatsTapeHotMult = 2.0;
        /// <summary>
        /// Height of the speed meter row. It is capped at 160 and never drops below the normal row
        /// height.
        /// </summary>
        [InputParameter("Bar stats: tape meter height px", 2665, 16, 160, 1, 0)] public int BarStatsTapeMeterHeightPx = 48;
        /// <summary>
        /// 1 draws speed as a plain digit row like the other stats. 2 draws mirrored bars around a
        /// dotted midline. Any other value draws bars rising from the meter bottom.
        /// </summary>
        [InputParameter("Bar stats: tape speed style", 2666, 0, 2, 1, 0)] public int BarStatsTapeSpeedStyle;
        [InputParameter("Bar stats: tape volume backdrop", 2667)] public bool BarStatsTapeVolBackdrop = true;
        /// <summary>
        /// 0 scales the speed bar width by volume, 1 draws a volume trace line, 2 draws volume and
        /// speed side by side, and 3 draws a wider volume bar behind the speed bar. Styles 2 and 3
        /// are rewritten by the one-time migrations below.
        /// </summary>
        [InputParameter("Bar stats: tape volume style", 2668, 0, 3, 1, 0)] public int BarStatsTapeVolStyle;
        /// <summary>
        /// 0 disables the hot alert. 1 flashes the label cell. 2 flashes and also beeps.
        /// </summary>
        [InputParameter("Tape hot alert", 2669, 0, 2, 1, 0)] public int TapeHotAlertMode;
        /// <summary>
        /// Persisted flags that make each settings migration in DrawBarStatsGridIfEnabled run only
        /// once.
        /// </summary>
        [InputParameter("Bar stats: tape pair defaults applied", 2670)] public bool BarStatsTapePairDefaultApplied;
        [InputParameter("Bar stats: tape width defaults applied", 2671)] public bool BarStatsTapeWidthDefaultApplied;
        /// <summary>
        /// Interval and symbol last seen by the loading hint. A change in either restarts the hint
        /// timer held in _bsgHintUtc.
        /// </summary>
        private long _bsgHintIv;
        private string _bsgHintSym;
        /// <summary>
        /// _bsgTapeAlertUtc throttles the hot alert and drives its fade. _bsgVaMoveUtc records when
        /// calculation progress last moved, which is used to detect stalls.
        /// </summary>
        private DateTime _bsgHintUtc, _bsgTapeAlertUtc, _bsgVaMoveUtc;
        private bool _bsgLegendCollapsed, _bsgLoadingBoxShown, _bsgMeterDragging, _bsgMeterEdgeTopSide;
        private RectangleF _bsgMeterEdgeRect;
        private Rectangle _bsgToggleRect;
        private double _bsgVaPctSeen, _fpAxisA, _fpAxisP;
        /// <summary>
        /// _tmHeaderBottomY keeps int.MinValue while no header bottom is known, and the margin
        /// logic checks for that sentinel.
        /// </summary>
        private int _bsgWinLeft, _bsgWinTop, _ovVaStage, _tmHeaderBottomY = int.MinValue;
        /// <summary>
        /// float.MinValue means no hint box is recorded, so the loading box needs no shift to avoid
        /// it.
        /// </summary>
        private float _fpHintBottomY = float.MinValue;
        /// <summary>
        /// Width subtracted from the label column when sizing the live tape speed value text.
        /// </summary>
        private const int OvPillH = 22;
        /// <summary>
        /// Win32 MessageBeep from user32, called only when the hot alert mode asks for sound.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBeep")] private static extern bool BsgMessageBeep(uint uType);
		/// <summary>
		/// Must be called on every paint, even when the grid is disabled, because it also releases
		/// chart margin that an earlier paint reserved.
		/// </summary>
		private void DrawBarStatsGridIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
		{
			ChartRenderState render = default;
			FlagState2 tape = default;
			LevelLayout layout = default;
			ProfileState column = default;
			render.Graphics = g;
			render.Owner = this;
			// One-time migration: volume style 3 becomes 2. On a first run both blocks execute in
			// order, so 3 becomes 2 here and then 0 in the next block.
			if (!BarStatsTapePairDefaultApplied)
			{
				BarStatsTapePairDefaultApplied = true;
				if (BarStatsTapeVolStyle == 3) BarStatsTapeVolStyle = 2;
				try { InvalidateSettingsCache(); } catch { }
			}

			// Second one-time migration: volume style 2 becomes 0, and meter measure 5 becomes 1.
			// The settings cache is invalidated so the changed values take effect.
			if (!BarStatsTapeWidthDefaultApplied)
			{
				BarStatsTapeWidthDefaultApplied = true;
				if (BarStatsTapeVolStyle == 2) BarStatsTapeVolStyle = 0;
				if (BarStatsTapeMeterData == 5) BarStatsTapeMeterData = 1;
				try { InvalidateSettingsCache(); } catch { }
			}
			// Reset before any early return, so values from a previous paint never survive a paint
			// that draws nothing.
			_bsgTopGridBottomY = int.MinValue;
			_bsgLoadingBoxShown = false;
			_bsgBottomGridTopY = int.MinValue;
			_bsgMeterEdgeRect = System.Drawing.RectangleF.Empty;
			if (render.Graphics == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
			// Top placement is BarStatsPosition == 1; any other value means bottom. When the top
			// strip is inactive, the top margin is kept at the header bottom if one is known and
			// the window is tall enough, and is released otherwise.
			bool topActive = BarStatsGridEnabled && (BarStatsPosition == 1) && IsModuleActive(BarStatsGridEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11);
			if (!topActive) {
				System.Drawing.Rectangle releaseRect = chartWindow.ClientRectangle; // release the top strip back to normal chart drawing
				if (_tmHeaderBottomY > int.MinValue && releaseRect.Height > SwingLegLookback) BsgMaintainTopMargin(chartWindow, _tmHeaderBottomY, releaseRect.Top, releaseRect.Height, true);
				else BsgMaintainTopMargin(chartWindow, 0, 0, 0, false);
			}
			// Same rule for the bottom strip: the margin is released whenever the grid is not
			// active at the bottom.
			bool bottomActive = BarStatsGridEnabled && (BarStatsPosition != 1) && IsModuleActive(BarStatsGridEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11);
			if (!bottomActive) BsgMaintainBottomMargin(chartWindow, 0, 0, 0, false);
			if (!BarStatsGridEnabled) return;
			if (!IsModuleActive(BarStatsGridEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11)) return;
			// Refreshes the _bsg* per-bar arrays that every row below reads, indexed the same way
			// as _bsgTimes.
			RebuildBarStatsCacheIfNeeded();
			// Item3 is a kind code that controls formatting, coloring and layout. Observed values:
			// 0 volume-style, 1 signed delta, 3 duration, 4 percent, 5 full signed delta, 6 price,
			// 7 tape-speed meter, 8 speed-formatted.
			List<System.ValueTuple<string, double[], int>> rows = new List<System.ValueTuple<string, double[], int>>(8);
			if (BarStatsShowVolume) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Up(), _bsgVolume, 0));
			if (BarStatsShowVolPerSec) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.UQ(), _bsgVolPerSec, 8));
			if (BarStatsShowTrades) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Uq(), _bsgTrades, 0));
			if (BarStatsShowBuyVol) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.UR(), barBuyVolumes, 0));
			if (BarStatsShowSellVol) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Ur(), _bsgSellVol, 0));
			if (BarStatsShowTapeSpeed) {
				string[] speedLabels = new string[]{ global::Resources.TextResources.US(), global::Resources.TextResources.UQ(), global::Resources.TextResources.Us(), global::Resources.TextResources.UT(), global::Resources.TextResources.Ut(), global::Resources.TextResources.UU(), global::Resources.TextResources.Uu(), global::Resources.TextResources.UV() };
				// The meter measure index is clamped to 0..7 so an out-of-range setting still
				// picks a label.
				string speedLabel = speedLabels[Math.Max(0, Math.Min(7, BarStatsTapeMeterData))];
				if (BarStatsTapeVolBackdrop) {
					string[] lineLabels = { global::Resources.TextResources.US(), global::Resources.TextResources.UQ(), global::Resources.TextResources.Us(), global::Resources.TextResources.UT(), global::Resources.TextResources.Ut(), global::Resources.TextResources.UU(), global::Resources.TextResources.Uu(), global::Resources.TextResources.UV(), global::Resources.TextResources.Up() };
					// With the volume backdrop on, the row label also names the backdrop measure,
					// clamped to 0..8.
					speedLabel = speedLabel + global::Resources.TextResources.Uv() + lineLabels[Math.Max(0, Math.Min(8, BarStatsTapeLineData))];
				}
				rows.Add(new System.ValueTuple<string, double[], int>(speedLabel, _bsgTapeSpeed, 7));
			}
			if (BarStatsShowDelta) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.UW(), _bsgDelta, 1));
			if (BarStatsShowDeltaPct) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.cT(), _bsgDeltaPct, 4));
			if (BarStatsShowCumDelta) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Uw(), _bsgCumDelta, 5));
			if (BarStatsShowDeltaChange) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.UX(), _bsgDeltaChg, 1));
			if (BarStatsShowMaxDelta) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Ux(), _bsgMaxDelta, 1));
			if (BarStatsShowMinDelta) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.UY(), _bsgMinDelta, 1));
			if (BarStatsShowDuration) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.Uy(), _bsgDurationSec, 3));
			if (BarStatsShowPocPrice) rows.Add(new System.ValueTuple<string, double[], int>(global::Resources.TextResources.bM(), _bsgPocPrice, 6));
			// No rows are enabled, so nothing is drawn; the margins were already handled above.
			if (rows.Count == 0) return;
			// Tape Speed at the top of the grid.
			if (BarStatsTapeSpeedStyle != 1)
			{
				// Unless the speed is drawn as plain digits, the first kind-7 row moves to index
				// 0, then a kind-8 row with the matching label moves in front of it. Example:
				// [A(0), V(8), S(7), D(1)] becomes [S, A, V, D] and then [V, S, A, D].
				int speedIndex = -1;
				for (int fi = 0; fi < rows.Count; fi++) { if (rows[fi].Item3 == 7) { speedIndex = fi; break; } }
				if (speedIndex >= 0)
				{
					var speedRow = rows[speedIndex];
					rows.RemoveAt(speedIndex);
					rows.Insert(0, speedRow);
					for (int fj = 1; fj < rows.Count; fj++)
					{
						if (rows[fj].Item3 == 8 && rows[fj].Item1 == global::Resources.TextResources.UQ()) // Vol/Sec goes above the speed row
						{
							var volPerSecRow = rows[fj];
							rows.RemoveAt(fj);
							rows.Insert(0, volPerSecRow);
							break;
						}
					}
				}
			}
			// All row arrays are indexed by bar. If the volume array does not match the time
			// array, the cache is treated as inconsistent and nothing is drawn.
			DateTime[] times = _bsgTimes;
			if (times == null || times.Length < 1) return;
			if (_bsgVolume == null || _bsgVolume.Length != times.Length) return;
			System.Drawing.Rectangle client = chartWindow.ClientRectangle;
			// Very small windows get no grid.
			if (client.Width <= 120 || client.Height <= 120) return;
			var converter = chartWindow.CoordinatesConverter;
			// Row height is clamped to 10..34 px before the font-scale minimum is applied.
			int rowHeight = Math.Max(10, Math.Min(34, BarStatsRowHeight));
			double fontScale = Math.Max(0.8, Math.Min(2.0, BarStatsFontScale));
			if (fontScale > 1.0) rowHeight = Math.Max(rowHeight, (int)Math.Ceiling(9.0 * fontScale * 1.35) + 2);
			int[] rowHeights = new int[rows.Count];
			int[] rowOffsets = new int[rows.Count];
			int gridHeight = 0;
			// Offsets accumulate from the grid top. Example: heights 18, 48, 18 give offsets 0,
			// 18, 66 and a gridHeight of 84.
			for (int fi = 0; fi < rows.Count; fi++)
			{
				rowHeights[fi] = (rows[fi].Item3 == 7 && BarStatsTapeSpeedStyle != 1) ? Math.Max(rowHeight, Math.Min(160, BarStatsTapeMeterHeightPx)) : rowHeight;
				rowOffsets[fi] = gridHeight;
				gridHeight += rowHeights[fi];
			}
			// Default layout: labels occupy x 0..SwingLegLookback and the data cells start right
			// after them.
			int labelWidth = SwingLegLookback;
			int labelX = 0;
			int dataLeft = labelWidth;
			bool labelsInScale = false;
			// In price-scale mode the label column sits at client.Right, at most 46 px wide, and
			// data cells may start at client.Left because no left column is reserved.
			if (BarStatsRowLabelsInScale == 1)
			{
				int scaleWidth = BsgPriceScaleWidth(chartWindow);
				if (scaleWidth >= 24) { labelsInScale = true; labelX = client.Right; labelWidth = Math.Min(scaleWidth, 46); dataLeft = client.Left; }
			}
			int gridTop;
			int gridBottom;
			if (BarStatsPosition == 1)
			{
				// The window origin and the mouse hook are set up only in top mode, where the
				// legend toggle is drawn.
				_bsgWinLeft = client.Left;
				_bsgWinTop = client.Top;
				EnsureRpMouseHook();
				// Start below the legend (one row per legend entry when it is expanded) so the two lists never overlap.
				int legendRows = 1;
				// Example: with 3 legend entries expanded, gridTop is client.Top + 24 + 66 =
				// client.Top + 90. When collapsed it is client.Top + 46, and the floor is
				// client.Top + 44.
				if (!_bsgLegendCollapsed) { int legendCount = OvLegendCountCached(); if (legendCount > 0) legendRows = legendCount; }
				gridTop = client.Top + 24 + legendRows * 22;
				if (gridTop < client.Top + 44) gridTop = client.Top + 44;
				gridBottom = gridTop + gridHeight;
				_bsgTopGridBottomY = gridBottom;
				// Reserves top margin down to whichever lies lower, the grid bottom or a known
				// header bottom.
				BsgMaintainTopMargin(chartWindow, Math.Max(gridBottom, _tmHeaderBottomY > int.MinValue ? _tmHeaderBottomY : gridBottom), client.Top, client.Height, true);
			}
			else
			{
				// The toggle exists only in top mode, so its hit rectangle is cleared here.
				_bsgToggleRect = System.Drawing.Rectangle.Empty;
				int bottomOffset = Math.Max(0, Math.Min(240, BarStatsBottomOffsetPx));
				// The grid sits 6 px plus the clamped offset above the client bottom, and grows
				// upward by gridHeight.
				gridBottom = client.Bottom - 6 - bottomOffset;
				gridTop = gridBottom - gridHeight;
				_bsgBottomGridTopY = gridTop;
				BsgMaintainBottomMargin(chartWindow, gridTop, client.Top, client.Height, true);
			}
			int barCount = times.Length;
			float chartWidth = client.Width;
			// Lower-bound binary search for the first bar whose chart X is at least -80 px. It
			// relies on X not decreasing as the bar index rises.
			int lo = 0;
			int hi = barCount;
			while (lo < hi)
			{
				int mid = lo + hi >> 1;
				float midX = (float)converter.GetChartX(times[mid]);
				if (midX < -80.0f) lo = mid + 1; else hi = mid;
			}
			List<int> visibleBars = new List<int>(DOM_TAPE_N);
			List<float> visibleX = new List<float>(DOM_TAPE_N);
			bool fastAxis = false;
			// Fast axis model: x = _fpAxisA + _fpAxisP × index. It is trusted only when its
			// prediction for the last bar is within max(1, P/2) px of the converter's value, and
			// any exception disables it.
			if (_fpAxisFast && _fpAxisP > 0.5 && barCount > 0)
			{
				try
				{
					double predictedX = _fpAxisA + _fpAxisP * (barCount - 1);
					double actualX = converter.GetChartX(times[barCount - 1]);
					fastAxis = Math.Abs(predictedX - actualX) <= Math.Max(1.0, _fpAxisP * 0.5);
				}
				catch { fastAxis = false; }
			}
			if (fastAxis)
			{
				// Solves the model for the first bar at x ≥ -80. Example: A = -500, P = 10 gives
				// floor(420 / 10) = 42.
				int firstBar = (int)Math.Floor((-80.0 - _fpAxisA) / _fpAxisP);
				if (firstBar < 0) firstBar = 0;
				for (int bar = firstBar; bar < barCount; bar++)
				{
					float barX = (float)(_fpAxisA + _fpAxisP * bar);
					// Bars are collected until one lies more than 80 px past the right edge, so
					// cells that straddle either edge still get drawn.
					if (barX > chartWidth + 80.0f) { break; }
					visibleBars.Add(bar);
					visibleX.Add(barX);
				}
			}
			else
			{
				for (int bar = lo; bar < barCount; bar++)
				{
					float barX = (float)converter.GetChartX(times[bar]);
					if (barX > chartWidth + 80.0f) { break; }
					visibleBars.Add(bar);
					visibleX.Add(barX);
				}
			}
			// Nothing is drawn when no bar falls within the extended visible range.
			if (visibleBars.Count < 1) return;
			float barSpacing = 0;
			if (fastAxis) barSpacing = (float)_fpAxisP;
			else
			{
				// Bar spacing is the median of the positive gaps (> 0.5 px) between neighbouring
				// bars. Example: gaps 9, 11, 10, 10 sort to 9, 10, 10, 11, and index 2 gives 10.
				List<float> gaps = new List<float>(visibleX.Count);
				for (int gi = 0; gi + 1 < visibleX.Count; gi++)
				{
					float gap = visibleX[gi + 1] - visibleX[gi];
					if (gap > 0.5f) gaps.Add(gap);
				}
				if (gaps.Count > 0)
				{
					gaps.Sort();
					barSpacing = gaps[gaps.Count / 2];
				}
			}
			// With a single visible bar there are no gaps, so an 8 px spacing is assumed.
			if (barSpacing <= 0) barSpacing = 8.0f;
			// Digits can appear only on wide bars; narrower spacing leaves every labelFits entry
			// false.
			bool wideBars = barSpacing >= 20.0f;
			// Example: spacing 30 picks 7.5 pt, and with font scale 1.2 the digits are 9 pt.
			float digitFontSize = (barSpacing >= 44.0f ? 9.0f : (barSpacing >= 28.0f ? 7.5f : 7.0f)) * (float)Math.Max(0.8, Math.Min(2.0, BarStatsFontScale));
			Color neutralColor = Color.FromArgb(210, 205, 205, 215);
			render.PrimaryColor = BarStatsPositiveColor;
			render.SecondaryColor = BarStatsNegativeColor;
			// Any exception in the drawing below ends this paint silently, with no partial cleanup
			// beyond the using blocks.
			try
			{
				render.Graphics.FillRectangle(FpBrush(Color.FromArgb(240, OvSurfaceBot)), 0, gridTop, client.Width, gridHeight);
				render.Graphics.DrawLine(FpPen(Color.FromArgb(70, OvBorderDim), 1.0f, DashStyle.Solid), 0, gridTop, client.Width, gridTop);
				// A separator line is drawn only where LabelKind changes between neighbouring
				// rows, so related rows stay visually grouped.
				for (int ri = 1; ri < rows.Count; ri++)
					if (LabelKind(rows[ri].Item1, rows[ri].Item3) != LabelKind(rows[ri - 1].Item1, rows[ri - 1].Item3))
						render.Graphics.DrawLine(FpPen(Color.FromArgb(95, OvBorderDim), 1.0f, DashStyle.Solid), dataLeft, gridTop + rowOffsets[ri], client.Right, gridTop + rowOffsets[ri]);
				// The loading hint appears only while delta coverage of the bars is below 99.5 %.
				if (_bsgDeltaCoverPct < 99.5)
				{
					// Visible while Delta is still arriving.
					try
					{
						long intervalTicks = 0;
						string symbolName = null;
						try { intervalTicks = ComputePtBarIntervalTicks(); } catch { }
						try { symbolName = base.Symbol?.Name; } catch { }
						// A new interval or symbol restarts the timer, and the hint shows for
						// ModeTransitionDelta minutes after that.
						if (intervalTicks != _bsgHintIv || !string.Equals(symbolName, _bsgHintSym, StringComparison.Ordinal))
						{
							_bsgHintIv = intervalTicks;
							_bsgHintSym = symbolName;
							_bsgHintUtc = DateTime.UtcNow;
						}
						if ((DateTime.UtcNow - _bsgHintUtc).TotalMinutes < ModeTransitionDelta)
						{
							bool calculating = false;
							double progress = -1.0;
							double stalledSec = 0.0;
							try
							{
								var calcProgress = base.HistoricalData?.VolumeAnalysisCalculationProgress;
								if (calcProgress != null)
								{
									calculating = calcProgress.State != VolumeAnalysisCalculationState.Finished;
									progress = calcProgress.ProgressPercent;
									// Progress counts as moving when it changes by more than 0.05,
									// and the first sample also starts the clock. stalledSec is
									// the time since the last movement.
									if (Math.Abs(progress - _bsgVaPctSeen) > 0.05 || _bsgVaMoveUtc == DateTime.MinValue) { _bsgVaPctSeen = progress; _bsgVaMoveUtc = DateTime.UtcNow; }
									stalledSec = (DateTime.UtcNow - _bsgVaMoveUtc).TotalSeconds;
								}
							}
							catch { }
							string message;
							// Message precedence: not calculating; then progress unknown; then
							// stalled at least 75 s at stage ≥ 1 with progress ≤ 0.5; then stalled
							// at least 60 s; otherwise normal progress with coverage.
							if (!calculating) message = string.Concat(global::Resources.TextResources.UZ(), _bsgNoDeltaBars.ToString(), global::Resources.TextResources.Uz());
							else if (progress < 0) message = string.Concat(global::Resources.TextResources.uA(), _bsgDeltaCoverPct.ToString(global::Resources.TextResources.cB()), global::Resources.TextResources.ua());
							else if (stalledSec >= 75.0 && _ovVaStage >= 1 && progress <= 0.5) message = string.Concat(global::Resources.TextResources.uB(), _bsgNoDeltaBars.ToString(), global::Resources.TextResources.ub());
							else if (stalledSec >= 60.0) message = string.Concat(global::Resources.TextResources.uC(), progress.ToString(global::Resources.TextResources.cB()), global::Resources.TextResources.uc(), (stalledSec / 60.0).ToString(global::Resources.TextResources.cB()), global::Resources.TextResources.uD());
							else message = string.Concat(global::Resources.TextResources.nQ(), progress.ToString(global::Resources.TextResources.cB()), global::Resources.TextResources.ud(), _bsgDeltaCoverPct.ToString(global::Resources.TextResources.cB()), global::Resources.TextResources.ua());
							string subtitle = null;
							System.Drawing.Font boxFont = OvFontRow;
							System.Drawing.SizeF messageSize = render.Graphics.MeasureString(message, boxFont);
							System.Drawing.SizeF subtitleSize = subtitle != null ? render.Graphics.MeasureString(subtitle, boxFont) : System.Drawing.SizeF.Empty;
							// Width is at least 132 px plus 16 px of padding. Height adds 16 px of
							// padding, a 4 px gap and the 3 px progress bar.
							float boxWidth = Math.Max(Math.Max(messageSize.Width, subtitleSize.Width), 132.0f) + 16.0f;
							float boxHeight = messageSize.Height + (subtitle != null ? subtitleSize.Height : 0.0f) + 16.0f + 3.0f + 4.0f;
							float boxX = client.Left + 10.0f;
							// When the quick stack is shown, the box moves right to clear its 26
							// px column.
							if (_ovQuickStackTopLast != int.MinValue) boxX = Math.Max(boxX, client.Left + 8.0f + 26.0f + 8.0f);
							// The box goes below a top grid, or above a bottom grid, with a 6 px
							// gap.
							float boxY = (BarStatsPosition == 1) ? (gridBottom + 6.0f) : (gridTop - boxHeight - 6.0f);
							// If the box would overlap the recorded hint bottom, it is pushed 6 px
							// below it.
							if (_fpHintBottomY != float.MinValue && boxY < _fpHintBottomY + 6.0f && boxY + boxHeight > _fpHintBottomY) boxY = _fpHintBottomY + 6.0f;
							System.Drawing.RectangleF box = new System.Drawing.RectangleF(boxX, boxY, boxWidth, boxHeight);
							OvSurface(render.Graphics, box, false, false, 232, true, null);
							_bsgLoadingBoxShown = true;
							render.Graphics.DrawString(message, boxFont, FpBrush(OvTextPri), box.X + 8.0f, box.Y + 8.0f);
							if (subtitle != null) render.Graphics.DrawString(subtitle, boxFont, FpBrush(Color.FromArgb(190, (int)OvTextSec.R, (int)OvTextSec.G, (int)OvTextSec.B)), box.X + 8.0f, box.Y + 8.0f + messageSize.Height);
							float barX = box.X + 8.0f;
							float barW = box.Width - 16.0f;
							float barY = box.Y + 8.0f + messageSize.Height + (subtitle != null ? subtitleSize.Height : 0.0f) + 4.0f;
							render.Graphics.FillRectangle(FpBrush(Color.FromArgb(MicroLogHeartbeatIntervalSec, (int)OvBorderDim.R, (int)OvBorderDim.G, (int)OvBorderDim.B)), barX, barY, barW, 3.0f);
							// The fill uses progress while calculating with a known percent, and
							// coverage otherwise. Example: 42.5 fills 0.425 of the bar width.
							float fill = (float)(((calculating && progress >= 0) ? progress : _bsgDeltaCoverPct) / 100.0);
							// Muted when not calculating, warning after a 60 s stall, accent
							// otherwise.
							Color fillColor = !calculating ? Color.FromArgb(120, (int)OvTextMuted.R, (int)OvTextMuted.G, (int)OvTextMuted.B) : (stalledSec >= 60.0 ? OvWarn : OvAccent);
							if (fill > 0) render.Graphics.FillRectangle(FpBrush(fillColor), barX, barY, barW * fill, 3.0f);
						}
					}
					catch { }
				}
				System.Drawing.Font digitFont = OvFont(false, digitFontSize, false, false);
				System.Drawing.Font labelFont = OvFontLabel;
				// These brushes and formats are owned here and disposed when the using block ends;
				// the FpBrush and FpPen results are not disposed here.
				using (var neutralBrush = new System.Drawing.SolidBrush(neutralColor))
				using (var upBrush = new System.Drawing.SolidBrush(render.PrimaryColor))
				using (var downBrush = new System.Drawing.SolidBrush(render.SecondaryColor))
				using (var heatTextBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(234, 240, 246)))
				using (var labelBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(198, OvTextSec)))
				using (var centerFormat = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = (StringFormatFlags)OvOccCap })
				using (var nearFormat = new System.Drawing.StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
				{
					// Tape state shared with DrawTapeBar and NormalizeTape for the rest of this
					// paint.
					tape.HotMultiplier = Math.Max(1.0, Math.Min(ModeTransitionDelta, BarStatsTapeHotMult));
					tape.Backdrop = BarStatsTapeVolBackdrop;
					int heightMap = Math.Max(0, Math.Min(2, BarStatsTapeHeightMap));
					// The color map needs the signed measure (index 5) and a valid floor below
					// P95. The line map applies for height map 1, or for height map 2 when the
					// color map is rejected.
					bool signedMeasure = Math.Max(0, Math.Min(7, BarStatsTapeMeterData)) == 5;
					tape.ColorMap = heightMap == 2 && signedMeasure && _bsgTapeFloor > 0 && _bsgTapeP95 > _bsgTapeFloor;
					tape.LineMap = (heightMap == 1 || (heightMap == 2 && !tape.ColorMap)) && _bsgTapeMax > 0;
					double visibleSpeedMax = 0;
					if (_bsgTapeSpeed != null)
					{
						for (int vi = 0; vi < visibleBars.Count; vi++) { int bar = visibleBars[vi]; if (bar < _bsgTapeSpeed.Length) { double speed = Math.Abs(_bsgTapeSpeed[bar]); if (speed > visibleSpeedMax) visibleSpeedMax = speed; } }
					}
					// The line map normalizes by the largest visible |speed|, falling back to
					// _bsgTapeMax. Other modes use P95.
					tape.Normalizer = tape.LineMap ? (visibleSpeedMax > 0 ? visibleSpeedMax : _bsgTapeMax) : _bsgTapeP95;
					tape.ColorBase = tape.ColorMap ? _bsgTapeFloor : 0.0;
					tape.ColorRange = tape.ColorMap ? (_bsgTapeP95 - _bsgTapeFloor) : 0.0;
					System.Drawing.Region labelClip = null;
					if (labelsInScale)
					{
						// In price-scale mode labels are clipped to their own column so they
						// cannot spill into the scale area. The previous clip is kept and restored
						// after the labels.
						try { labelClip = render.Graphics.Clip.Clone(); render.Graphics.SetClip(new System.Drawing.Rectangle(labelX, gridTop, labelWidth, gridHeight)); } catch { }
					}
					render.Graphics.FillRectangle(FpBrush(Color.FromArgb((labelsInScale ? 246 : 212), OvSurfaceBot)), labelX, gridTop, labelWidth, gridHeight);
					for (int ri = 0; ri < rows.Count; ri++)
					{
						System.Drawing.RectangleF labelRect = new System.Drawing.RectangleF(labelX + 3, gridTop + rowOffsets[ri], labelWidth - 4, rowHeights[ri]);
						// A speed row at least 24 px tall gets a rotated label and a live value.
						// Any other row gets a plain left-aligned label.
						if (rows[ri].Item3 == 7 && _bsgTapeSpeed != null && _bsgTapeSpeed.Length > 0 && rowHeights[ri] >= 24)
						{
							int lastIndex = _bsgTapeSpeed.Length - 1;
							double lastSpeed = Math.Abs(_bsgTapeSpeed[lastIndex]);
							// If the newest bar shows zero speed, the value from one bar earlier
							// is used instead.
							if (lastSpeed <= 0 && lastIndex > 0) { lastIndex--; lastSpeed = Math.Abs(_bsgTapeSpeed[lastIndex]); }
							double lastControl = (_bsgTapeCtl != null && lastIndex < _bsgTapeCtl.Length) ? _bsgTapeCtl[lastIndex] : 0;
							// Hot requires a positive control value and a speed of at least
							// control × HotMultiplier.
							bool hot = (lastControl > 0 && lastSpeed >= lastControl * tape.HotMultiplier);
							// The alert fires at most once per ModeTransitionDelta seconds. Mode 2
							// also beeps, and a beep failure is ignored.
							if (hot && TapeHotAlertMode > 0 && (DateTime.UtcNow - _bsgTapeAlertUtc).TotalSeconds >= ModeTransitionDelta)
							{
								_bsgTapeAlertUtc = DateTime.UtcNow;
								if (TapeHotAlertMode == 2) { try { BsgMessageBeep(0x30); } catch { } }
							}
							double sinceAlert = (DateTime.UtcNow - _bsgTapeAlertUtc).TotalSeconds;
							// The flash fades linearly over 1.5 s. Example: at 0.75 s the alpha is
							// 90 × 0.5 = 45.
							if (TapeHotAlertMode > 0 && sinceAlert >= 0 && sinceAlert < 1.5)
							{
								using (var flashBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)(90.0 * (1.0 - sinceAlert / 1.5)), 255, 130, 90))) // alert flash
									render.Graphics.FillRectangle(flashBrush, labelX, gridTop + rowOffsets[ri], labelWidth, rowHeights[ri]);
							}
							// Saving and restoring the state keeps the translate and -90° rotation
							// from affecting later drawing.
							var savedState = render.Graphics.Save();
							try
							{
								render.Graphics.TranslateTransform(labelX + 10.0f, gridTop + rowOffsets[ri] + rowHeights[ri] * 0.5f);
								render.Graphics.RotateTransform(-90.0f);
								using (var rotatedFormat = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
									render.Graphics.DrawString(rows[ri].Item1, labelFont, labelBrush, 0.0f, 0.0f, rotatedFormat);
							}
							finally { render.Graphics.Restore(savedState); }
							System.Drawing.Font valueFont = OvFontNumSm;
							using (var valueBrush = new System.Drawing.SolidBrush(hot ? System.Drawing.Color.FromArgb(250, 255, 150, TAPE_ROLL_CAP) : System.Drawing.Color.FromArgb(220, OvTextPri)))
								render.Graphics.DrawString(FormatTapeSpeed(lastSpeed), valueFont, valueBrush, new System.Drawing.RectangleF(labelX + 16.0f, gridTop + rowOffsets[ri] + rowHeights[ri] * 0.5f - 5.0f, labelWidth - OvPillH, 11.0f), nearFormat);
							// P95 is marked at the top right. Mirrored style also marks the
							// midline, and the color map also marks its floor near the bottom.
							if (_bsgTapeP95 > 0 && BarStatsTapeSpeedStyle != 1)
							{
								System.Drawing.Font markFont = OvFont(true, 6.0f, false, false);
								using (var markFormat = new System.Drawing.StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
								using (var markBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, OvTextSec)))
								{
									render.Graphics.DrawString(FormatTapeSpeed(_bsgTapeP95), markFont, markBrush, new System.Drawing.RectangleF(labelX, gridTop + rowOffsets[ri] + 1, labelWidth - 2, 9.0f), markFormat);
									if (BarStatsTapeSpeedStyle == 2) render.Graphics.DrawString(global::Resources.TextResources.aF(), markFont, markBrush, new System.Drawing.RectangleF(labelX, gridTop + rowOffsets[ri] + rowHeights[ri] * 0.5f - 4.0f, labelWidth - 2, 9.0f), markFormat); // mark the neutral median
									else if (tape.ColorMap) render.Graphics.DrawString(FormatTapeSpeed(tape.ColorBase), markFont, markBrush, new System.Drawing.RectangleF(labelX, gridTop + rowOffsets[ri] + rowHeights[ri] - 10.0f, labelWidth - 2, 9.0f), markFormat);
								}
							}
						}
						else
						{
							render.Graphics.DrawString(rows[ri].Item1, labelFont, labelBrush, labelRect, nearFormat);
						}
					}
					// Legend visibility toggle on the right edge of the first row.
					if (BarStatsPosition == 1)
					{
						// Toggle hit rectangle at the right edge of the first row. It is stored
						// for mouse handling outside this method.
						System.Drawing.Rectangle toggleRect = new System.Drawing.Rectangle(labelX + labelWidth - 13, gridTop + 1, DomSvaDiskCap, DomSvaDiskCap);
						render.Graphics.DrawString(_bsgLegendCollapsed ? global::Resources.TextResources.DS() : global::Resources.TextResources.Dr(), labelFont, labelBrush, new System.Drawing.RectangleF(toggleRect.X - 2, toggleRect.Y - 1, 16.0f, 14.0f), nearFormat);
						_bsgToggleRect = toggleRect;
					}
					// Restores the clip saved before the labels and disposes the clone.
					if (labelClip != null) { try { render.Graphics.Clip = labelClip; } catch { } try { labelClip.Dispose(); } catch { } }
					double[] heatMax = null, heatMean = null; // per-stat max + mean |value| (visible bars) for heat coloring
					// Duration and POC rows get no heat statistics, and neither does the last bar,
					// so the heat scale comes from the other visible bars only.
					if (BarStatsHeatColoring)
					{
						heatMax = new double[rows.Count];
						heatMean = new double[rows.Count];
						for (int ri = 0; ri < rows.Count; ri++)
						{
							if (rows[ri].Item3 == 3 || rows[ri].Item3 == 6) continue; // Duration / POC
							double[] values = rows[ri].Item2;
							if (values == null) continue;
							double max = 0, sum = 0;
							int count = 0;
							for (int vi = 0; vi < visibleBars.Count; vi++)
							{
								int bar = visibleBars[vi];
								if (bar == barCount - 1 || bar >= values.Length) continue;
								double abs = Math.Abs(values[bar]);
								if (abs > max) max = abs;
								sum += abs;
								count++;
							}
							heatMax[ri] = max;
							heatMean[ri] = count > 0 ? sum / count : 0;
						}
					}
					var labelFits = new bool[rows.Count]; // values shown only where they fit the bar width
					// Narrower bars get more decimals: at least 52 px gives 0, at least 32 px
					// gives 1, otherwise 2.
					int pctDigits = barSpacing >= 52.0f ? 0 : (barSpacing >= 32.0f ? 1 : 2);
					if (wideBars)
					{
						// A row shows digits only if its longest formatted visible min or max fits
						// the bar, at about 0.62 × font size per character. Example: 7.5 pt, 7
						// characters: 32.55 ≤ 30 + 3, so it fits.
						float fitCharWidth = digitFontSize * 0.62f;
						for (int ri = 0; ri < rows.Count; ri++)
						{
							double[] values = rows[ri].Item2;
							if (values == null) continue;
							double min = double.MaxValue;
							double max = double.MinValue;
							for (int vi = 0; vi < visibleBars.Count; vi++)
							{
								int bar = visibleBars[vi];
								if (bar >= values.Length) continue;
								double v = values[bar];
								if (v < min) min = v;
								if (v > max) max = v;
							}
							// max < min means no visible bar had an index inside the array, so
							// labelFits stays false.
							if (max < min) continue;
							int kind = rows[ri].Item3;
							string minText, maxText;
							if (kind == 1) { minText = FormatDelta(min); maxText = FormatDelta(max); }
							else if (kind == 3) { minText = FormatDuration(min); maxText = FormatDuration(max); }
							else if (kind == 4) { minText = FormatPercent(min, pctDigits); maxText = FormatPercent(max, pctDigits); }
							else if (kind == 5) { minText = BsgFmtDeltaFull(min); maxText = BsgFmtDeltaFull(max); }
							else if (kind == 7 || kind == 8) { minText = FormatTapeSpeed(min); maxText = FormatTapeSpeed(max); }
							else { minText = FormatVolume2(min); maxText = FormatVolume2(max); }
							labelFits[ri] = Math.Max(minText.Length, maxText.Length) * fitCharWidth <= barSpacing + 3.0f;
						}
					}
					// An 8 px hit band along the meter edge that faces the chart: the top edge for
					// a bottom grid, the bottom edge for a top grid.
					if (BarStatsShowTapeSpeed && BarStatsTapeSpeedStyle != 1)
					{
						for (int ri = 0; ri < rows.Count; ri++)
						{
							if (rows[ri].Item3 != 7) continue;
							_bsgMeterEdgeTopSide = BarStatsPosition != 1;
							float edgeY = gridTop + rowOffsets[ri] + (_bsgMeterEdgeTopSide ? 0 : rowHeights[ri]);
							_bsgMeterEdgeRect = new System.Drawing.RectangleF(dataLeft, edgeY - 4.0f, Math.Max(1, client.Right - dataLeft), 8.0f);
							break;
						}
					}
					// Meter background and bottom rule. While dragging, the current height in
					// pixels is shown.
					if (BarStatsShowTapeSpeed && BarStatsTapeSpeedStyle != 1)
					{
						for (int ri = 0; ri < rows.Count; ri++)
						{
							if (rows[ri].Item3 != 7) continue;
							float meterTop = gridTop + rowOffsets[ri];
							int meterHeight = rowHeights[ri];
							render.Graphics.FillRectangle(FpBrush(Color.FromArgb(70, 9, 15, DomFlowEqHeadH)), (float)dataLeft, meterTop, (float)Math.Max(1, client.Right - dataLeft), (float)meterHeight);
							float meterBottom = meterTop + meterHeight;
							render.Graphics.DrawLine(FpPen(Color.FromArgb(130, TAPE_ROLL_CAP, 130, 150), 1.0f, DashStyle.Solid), 0.0f, meterBottom, (float)client.Right, meterBottom);
							if (_bsgMeterDragging) render.Graphics.DrawString(meterHeight.ToString() + global::Resources.TextResources.uE(), OvFontNum, FpBrush(Color.FromArgb(230, OvWarn)), client.Right - 52.0f, meterTop + 3.0f);
							break;
						}
					}
					double tapeP95 = _bsgTapeP95;
					tape.Average = _bsgTapeAvg;
					tape.Mirrored = BarStatsTapeSpeedStyle == 2;
					// Below 2 px per bar several bars share a pixel column, so the meter is built
					// as aggregated columns instead of per-bar bars.
					bool denseTape = barSpacing < 2.0f && BarStatsShowTapeSpeed && BarStatsTapeSpeedStyle != 1 && tapeP95 > 0 && _bsgTapeSpeed != null;
					if (denseTape)
					{
						int speedRow = -1;
						for (int ri = 0; ri < rows.Count; ri++) { if (rows[ri].Item3 == 7) { speedRow = ri; break; } }
						if (speedRow >= 0)
						{
							// layout.Height carries the meter top and layout.Index the meter
							// height for DrawTapeBar. The dictionaries collect rectangles for the
							// batched fills below.
							layout.Height = gridTop + rowOffsets[speedRow];
							layout.Index = rowHeights[speedRow];
							layout.Rows = new Dictionary<int, List<System.Drawing.RectangleF>>(RP_VK_SHIFT);
							layout.Columns = new Dictionary<int, List<System.Drawing.RectangleF>>(64);
							layout.Cells = new Dictionary<int, List<System.Drawing.RectangleF>>(4);
							BrushHolder brushHolder = default;
							brushHolder.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
							try
							{
								// Column starts at the int.MinValue sentinel, so the first real
								// pixel x triggers a DrawTapeBar flush of this empty column.
								column.Column = int.MinValue;
								column.PeakSpeed = 0;
								column.SignedSpeed = 0;
								column.Control = 0;
								column.PeakVolume = 0;
								for (int vi = 0; vi < visibleBars.Count; vi++)
								{
									int bar = visibleBars[vi];
									if (bar >= _bsgTapeSpeed.Length) continue;
									double rawSpeed = _bsgTapeSpeed[bar];
									double speed = Math.Abs(rawSpeed);
									if (speed <= 0) continue;
									int x = (int)visibleX[vi];
									if (x < dataLeft || x > client.Right - 1) continue;
									// Each new pixel x flushes the previous column and resets it.
									// Within a column, the peak speed, its control value, the peak
									// volume and the sum of signed speeds accumulate.
									if (x != column.Column)
									{
										DrawTapeBar(ref render, ref tape, ref layout, ref brushHolder, ref column);
										column.Column = x;
										column.PeakSpeed = 0;
										column.SignedSpeed = 0;
										column.Control = 0;
										column.PeakVolume = 0;
									}
									if (speed > column.PeakSpeed)
									{
										column.PeakSpeed = speed;
										if (_bsgTapeCtl != null && bar < _bsgTapeCtl.Length) column.Control = _bsgTapeCtl[bar];
									}
									if (_bsgVolume != null && bar < _bsgVolume.Length && _bsgVolume[bar] > column.PeakVolume) column.PeakVolume = _bsgVolume[bar];
									// The sign comes from the raw speed when the measure is 2,
									// otherwise from the bar delta. Example: speeds 3 (delta +)
									// and 2 (delta −) sum to 1.
									column.SignedSpeed = column.SignedSpeed + (BarStatsTapeMeterData == 2 ? Math.Sign(rawSpeed) : (_bsgDelta != null && bar < _bsgDelta.Length) ? Math.Sign(_bsgDelta[bar]) : 0) * speed;
								}
								// The final column has to be flushed explicitly, then all
								// collected rectangles are filled.
								DrawTapeBar(ref render, ref tape, ref layout, ref brushHolder, ref column);
								FillRects(layout.Rows, ref render);
								FillRects(layout.Columns, ref render);
								FillRects(layout.Cells, ref render);
							}
							finally
							{
								// The scratch brush is disposed even if drawing throws.
								if (brushHolder.Brush != null) brushHolder.Brush.Dispose();
							}
						}
					}
					// Mirrored style gets a dotted midline across the meter.
					if (tape.Mirrored && BarStatsShowTapeSpeed)
					{
						for (int ri = 0; ri < rows.Count; ri++)
						{
							if (rows[ri].Item3 != 7) continue;
							float midY = gridTop + rowOffsets[ri] + rowHeights[ri] * 0.5f;
							render.Graphics.DrawLine(FpPen(Color.FromArgb(140, 170, 185, 200), 1.0f, DashStyle.Dot), (float)dataLeft, midY, (float)(client.Right - 1), midY);
							break;
						}
					}
					// The control line needs a control period of at least 2 and a positive P95.
					if (BarStatsShowTapeSpeed && BarStatsTapeSpeedStyle != 1 && tapeP95 > 0 && _bsgTapeCtl != null && BarStatsTapeControlPeriod >= 2)
					{
						int speedRow = -1;
						for (int ri = 0; ri < rows.Count; ri++) { if (rows[ri].Item3 == 7) { speedRow = ri; break; } }
						if (speedRow >= 0)
						{
							float meterTop = gridTop + rowOffsets[speedRow];
							int meterHeight = rowHeights[speedRow];
							List<System.Drawing.PointF> upperLine = new List<System.Drawing.PointF>(visibleBars.Count);
							List<System.Drawing.PointF> lowerLine = tape.Mirrored ? new List<System.Drawing.PointF>(visibleBars.Count) : null;
							System.Drawing.Pen controlPen = FpPen(Color.FromArgb(tape.Mirrored ? 150 : 210, 255, 214, 120), 1.2f, DashStyle.Solid);
							float midY = meterTop + meterHeight * 0.5f;
							float halfRange = (meterHeight - 3.0f) * 0.5f;
							for (int vi = 0; vi < visibleBars.Count; vi++)
							{
								int bar = visibleBars[vi];
								double control = bar < _bsgTapeCtl.Length ? _bsgTapeCtl[bar] : 0;
								float x = visibleX[vi] + barSpacing * 0.5f;
								// Off-screen bars and non-positive control values break the
								// polyline. Each finished run of at least 2 points is drawn as its
								// own segment.
								bool gap = x < dataLeft || x > client.Right - 1.0f || control <= 0;
								if (gap)
								{
									if (upperLine.Count >= 2) render.Graphics.DrawLines(controlPen, upperLine.ToArray());
									if (lowerLine != null && lowerLine.Count >= 2) render.Graphics.DrawLines(controlPen, lowerLine.ToArray());
									upperLine.Clear();
									if (lowerLine != null) lowerLine.Clear();
								}
								else
								{
									// Mirrored style draws symmetric lines above and below the
									// midline. Otherwise the line rises from 1 px above the meter
									// bottom across meterHeight − 3 px.
									float norm = (float)NormalizeTape(control, ref tape);
									if (tape.Mirrored)
									{
										upperLine.Add(new System.Drawing.PointF(x, midY - norm * halfRange));
										lowerLine.Add(new System.Drawing.PointF(x, midY + norm * halfRange));
									}
									else upperLine.Add(new System.Drawing.PointF(x, meterTop + meterHeight - 1.0f - norm * (meterHeight - 3.0f)));
								}
							}
							if (upperLine.Count >= 2) render.Graphics.DrawLines(controlPen, upperLine.ToArray());
							if (lowerLine != null && lowerLine.Count >= 2) render.Graphics.DrawLines(controlPen, lowerLine.ToArray());
						}
					}
					// Estimated width per character, used to center the digits without measuring
					// each string.
					float charWidth = digitFontSize * 0.62f;
					float lineHeight = digitFont.GetHeight(render.Graphics);
					// The clip is set to the data area so cells and bars never draw over the label
					// column. The previous clip is restored at the end.
					System.Drawing.Region dataClip = render.Graphics.Clip.Clone();
					try { render.Graphics.SetClip(new System.Drawing.Rectangle(dataLeft, gridTop, Math.Max(0, client.Right - dataLeft), gridHeight)); } catch { }
					List<System.Drawing.PointF> volumeTrace = (BarStatsTapeVolStyle == 1 && BarStatsTapeVolBackdrop && BarStatsShowTapeSpeed && BarStatsTapeSpeedStyle != 1) ? new List<System.Drawing.PointF>(Math.Max(RP_VK_SHIFT, visibleBars.Count)) : null; // volume backdrop trace
					double lineMax = 0;
					// lineMax is the largest visible |backdrop value| and is used to scale the
					// volume width and height.
					if (BarStatsTapeVolBackdrop && _bsgTapeLine != null)
					{
						for (int vi = 0; vi < visibleBars.Count; vi++)
						{
							int bar = visibleBars[vi];
							if (bar < _bsgTapeLine.Length) { double v = Math.Abs(_bsgTapeLine[bar]); if (v > lineMax) lineMax = v; }
						}
					}
					// Batching is enabled only below 2 px spacing, where wideBars is false and no
					// digits are drawn, so filling the batches after the loop covers no text.
					var fillBatches = barSpacing < 2.0f && (BarStatsTapeSpeedStyle == 1 || denseTape || !(tapeP95 > 0)) ? new Dictionary<int, List<System.Drawing.RectangleF>>(64) : null; // one FillRectangles call per packed ARGB instead of one per bar (same pixels)
					using (var cellBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
					{
						for (int vi = 0; vi < visibleBars.Count; vi++)
						{
							int bar = visibleBars[vi];
							float barLeft = visibleX[vi];
							// A bar's right edge is the next bar's x, or left + spacing for the
							// last bar. Width is capped at the spacing, and unusable gaps of 0.5
							// px or less fall back to the spacing.
							float barRight = (vi + 1 < visibleX.Count) ? visibleX[vi + 1] : (barLeft + barSpacing);
							float center = (barLeft + barRight) * 0.5f;
							if (center < dataLeft) continue;
							if (center > client.Right - 1) continue;
							float barWidth = (barRight - barLeft > 0.5f) ? Math.Min(barSpacing, barRight - barLeft) : barSpacing;
							for (int ri = 0; ri < rows.Count; ri++)
							{
								var row = rows[ri];
								string label = row.Item1;
								double[] values = row.Item2;
								int kind = row.Item3;
								if (values == null || bar >= values.Length) continue;
								double value = values[bar];
								bool heatUsed = false;
								float cellTop = gridTop + rowOffsets[ri];
								int cellHeight = rowHeights[ri];
								// Heat starts at 1.5 × the mean |value|, and alpha scales from 50
								// to 180. Example: mean 100, max 400: threshold 150, span 250,
								// value 275 gives 0.5 and alpha 115.
								if (heatMax != null && kind != 3 && (kind != 7 || BarStatsTapeSpeedStyle == 1) && heatMax[ri] > 0)
								{
									double threshold = heatMean[ri] * 1.5, span = heatMax[ri] - threshold;
									double abs = Math.Abs(value);
									if (abs > threshold && span > 0)
									{
										int heatAlpha = 50 + (int)(Math.Min(1.0, (abs - threshold) / span) * 130.0);
										// Signed kinds 1, 4 and 5 take the positive or negative
										// color by sign; other kinds use a fixed blue.
										Color heatColor = (kind == 1 || kind == 4 || kind == 5) ? (value >= 0 ? render.PrimaryColor : render.SecondaryColor) : Color.FromArgb(120, 160, 210);
										cellBrush.Color = Color.FromArgb(heatAlpha, (int)heatColor.R, (int)heatColor.G, (int)heatColor.B);
										if (fillBatches != null)
										{
											int argb = cellBrush.Color.ToArgb();
											List<System.Drawing.RectangleF> batch;
											if (!fillBatches.TryGetValue(argb, out batch)) { batch = new List<System.Drawing.RectangleF>(256); fillBatches[argb] = batch; }
											batch.Add(new System.Drawing.RectangleF(center - barWidth * 0.5f, cellTop, barWidth, cellHeight));
										}
										else render.Graphics.FillRectangle(cellBrush, center - barWidth * 0.5f, cellTop, barWidth, cellHeight);
										heatUsed = true;
									}
								}
								// Per-bar meter drawing, used when the dense path is not.
								if (kind == 7 && BarStatsTapeSpeedStyle != 1 && !denseTape && tapeP95 > 0 && Math.Abs(value) > 0)
								{
									double speed = Math.Abs(value);
									// Direction comes from the raw speed sign for measure 2,
									// otherwise from the bar delta; bars with no delta count as
									// down.
									bool up = BarStatsTapeMeterData == 2 ? value >= 0 : _bsgDelta != null && bar < _bsgDelta.Length && _bsgDelta[bar] >= 0;
									// When a bar has no positive control value, the tape average
									// is used instead.
									double control = (_bsgTapeCtl != null && bar < _bsgTapeCtl.Length && _bsgTapeCtl[bar] > 0) ? _bsgTapeCtl[bar] : tape.Average;
									// Alpha scales from 75 to 180 with speed / (control ×
									// multiple). Example: 50 / (20 × 2) = 1.25, capped at 1, gives
									// 180.
									int speedAlpha = 75 + (int)(Math.Min(1.0, control > 0 ? speed / (control * tape.HotMultiplier) : 0) * 105.0);
									Color tone = up ? render.PrimaryColor : render.SecondaryColor;
									cellBrush.Color = Color.FromArgb(speedAlpha, (int)tone.R, (int)tone.G, (int)tone.B);
									bool traceStyle = BarStatsTapeVolStyle == 1;
									double lineValue = (_bsgTapeLine != null && bar < _bsgTapeLine.Length) ? Math.Abs(_bsgTapeLine[bar]) : 0;
									bool sideBySide = BarStatsTapeVolStyle == 2 && tape.Backdrop && barWidth >= 5.0f;
									bool behind = BarStatsTapeVolStyle == 3 && tape.Backdrop;
									float halfWidth = sideBySide ? Math.Max(1.5f, (barWidth - 2.0f - 1.5f) * 0.5f) : 0.0f;
									double lineNorm = lineMax > 0 ? lineMax : _bsgTapeLineMax;
									// Width share applies only to style 0 with a backdrop.
									// Example: barWidth 12, share 0.5 gives 10 × (0.12 + 0.44) =
									// 5.6 px.
									float widthShare = (tape.Backdrop && BarStatsTapeVolStyle == 0 && lineNorm > 0 && lineValue > 0) ? (float)Math.Min(1.0, lineValue / lineNorm) : -1.0f;
									float speedWidth = sideBySide ? halfWidth : behind ? Math.Max(1.5f, (barWidth - 2.0f) * 0.46f) : widthShare >= 0 ? Math.Max(2.0f, (barWidth - 2.0f) * (0.12f + 0.88f * widthShare)) : Math.Max(2.0f, barWidth - 2.0f);
									// In side-by-side mode the speed bar sits left of center and
									// the volume bar right of it, with 1.5 px between them.
									float speedX = sideBySide ? center - (halfWidth + 1.5f) * 0.5f : center;
									float usable = Math.Max(4.0f, cellHeight - 3.0f);
									// Each trace point is normalized against the backdrop P95, and
									// the points are drawn as one line after the loop.
									if (traceStyle && tape.Backdrop && volumeTrace != null && _bsgTapeLineP95 > 0)
									{
										float norm = (float)BsgTapeNorm(lineValue, _bsgTapeLineP95);
										float traceY = cellTop + cellHeight - 1.0f - norm * usable;
										volumeTrace.Add(new System.Drawing.PointF(center, traceY));
									}
									// The volume bar is drawn before the speed bar so the speed
									// bar stays on top, then the brush color is switched back to
									// the speed tone.
									if ((sideBySide || behind) && _bsgTapeLineP95 > 0 && lineValue > 0)
									{
										float volX = sideBySide ? center + (halfWidth + 1.5f) * 0.5f : center;
										float volW = sideBySide ? halfWidth : Math.Max(2.0f, (barWidth - 2.0f) * 0.82f);
										float volH = Math.Max(1.5f, (float)Math.Min(1.0, lineValue / Math.Max(1e-09, lineMax > 0 ? lineMax : _bsgTapeLineMax)) * usable);
										float baseY = cellTop + cellHeight - 1.0f;
										cellBrush.Color = behind ? Color.FromArgb(105, 128, 158, 198) : Color.FromArgb(135, 140, 172, 212);
										render.Graphics.FillRectangle(cellBrush, volX - volW * 0.5f, baseY - volH, volW, volH);
										cellBrush.Color = Color.FromArgb(speedAlpha, (int)tone.R, (int)tone.G, (int)tone.B);
									}
									// Up bars grow upward from the midline and down bars downward.
									// Hot bars get a warning outline.
									if (tape.Mirrored)
									{
										float halfUsable = usable * 0.5f;
										float midY = cellTop + cellHeight * 0.5f;
										float barH = Math.Max(1.5f, (float)NormalizeTape(speed, ref tape) * halfUsable);
										render.Graphics.FillRectangle(cellBrush, speedX - speedWidth * 0.5f, up ? midY - barH : midY, speedWidth, barH);
										if (control > 0 && speed >= control * tape.HotMultiplier) render.Graphics.DrawRectangle(FpPen(Color.FromArgb(245, (int)OvWarn.R, (int)OvWarn.G, (int)OvWarn.B), 1.6f, DashStyle.Solid), speedX - speedWidth * 0.5f, up ? midY - barH : midY, speedWidth, barH);
									}
									else
									{
										// Bars are at least 2 px tall. Hot bars get a warning
										// outline; otherwise width-share bars at least 3 px wide
										// get a thin dark outline.
										float barH = Math.Max(2.0f, (float)NormalizeTape(speed, ref tape) * usable);
										float baseY = cellTop + cellHeight - 1.0f;
										render.Graphics.FillRectangle(cellBrush, speedX - speedWidth * 0.5f, baseY - barH, speedWidth, barH);
										bool hotBar = control > 0 && speed >= control * tape.HotMultiplier;
										if (hotBar) render.Graphics.DrawRectangle(FpPen(Color.FromArgb(245, (int)OvWarn.R, (int)OvWarn.G, (int)OvWarn.B), 1.6f, DashStyle.Solid), speedX - speedWidth * 0.5f, baseY - barH, speedWidth, barH);
										else if (widthShare >= 0 && speedWidth >= 3.0f) render.Graphics.DrawRectangle(FpPen(Color.FromArgb(150, 8, 14, 20), 1.0f, DashStyle.Solid), speedX - speedWidth * 0.5f, baseY - barH, speedWidth, barH);
									}
								}
								if (kind == 7 && BarStatsTapeSpeedStyle != 1) continue; // the speed meter draws no digits
								// Digits are skipped for rows whose visible range does not fit the
								// bar width.
								if (!labelFits[ri]) continue;
								// no real delta for this bar yet: show the placeholder, never a fabricated 0
								bool missingDelta = (kind == 1 || kind == 4 || kind == 5) && _bsgHasDelta != null && bar < _bsgHasDelta.Length && !_bsgHasDelta[bar];
								// The two rows matched by label show the placeholder on bars that
								// barCrossDayOk marks false.
								bool crossDayInvalid = (label == global::Resources.TextResources.Ux() || label == global::Resources.TextResources.UY()) && barCrossDayOk != null && bar < barCrossDayOk.Length && !barCrossDayOk[bar];
								string text;
								System.Drawing.SolidBrush textBrush;
								if (missingDelta || crossDayInvalid)
								{
									text = global::Resources.TextResources.ue();
									textBrush = neutralBrush;
								}
								else if (kind == 1)
								{
									text = FormatDelta(value);
									textBrush = value >= 0 ? upBrush : downBrush;
								}
								else if (kind == 3)
								{
									text = FormatDuration(value);
									textBrush = neutralBrush;
								}
								else if (kind == 4)
								{
									text = FormatPercent(value, pctDigits);
									textBrush = value >= 0 ? upBrush : downBrush;
								}
								else if (kind == 5)
								{
									text = BsgFmtDeltaFull(value);
									textBrush = value >= 0 ? upBrush : downBrush;
								}
								else if (kind == 6)
								{
									text = BsgFmtPrice(value);
									textBrush = neutralBrush;
								}
								else if (kind == 7 || kind == 8)
								{
									text = FormatTapeSpeed(value);
									textBrush = neutralBrush;
								}
								else
								{
									text = FormatVolume2(value);
									textBrush = neutralBrush;
								}
								if (heatUsed && !missingDelta) textBrush = heatTextBrush; // light digits on a heat-colored cell
								// Text is centered horizontally using the estimated width and
								// centered vertically in the cell.
								render.Graphics.DrawString(text, digitFont, textBrush, center - text.Length * charWidth * 0.5f, cellTop + (cellHeight - lineHeight) * 0.5f);
							}
						}
					}
					if (fillBatches != null)
					{
						foreach (var batch in fillBatches)
						{
							if (batch.Value.Count == 0) continue;
							render.Graphics.FillRectangles(FpBrush(Color.FromArgb(batch.Key)), batch.Value.ToArray());
						}
					}
					// The trace is drawn twice, as a wide dark stroke under a thin light stroke,
					// so it stays visible over any cell color.
					if (volumeTrace != null && volumeTrace.Count >= 2)
					{
						try
						{
							System.Drawing.PointF[] tracePoints = volumeTrace.ToArray();
							render.Graphics.DrawLines(FpPen(Color.FromArgb(170, 6, DomSvaDiskCap, TG_TRAIL_N), 3.2f, DashStyle.Solid), tracePoints);
							render.Graphics.DrawLines(FpPen(Color.FromArgb(235, 240, 246, 255), 1.5f, DashStyle.Solid), tracePoints);
						}
						catch { }
					}
					// Restores the clip saved before the data area, or resets the clip if none was
					// saved.
					if (dataClip != null)
					{
						try { render.Graphics.Clip = dataClip; } catch { }
						try { dataClip.Dispose(); } catch { }
					}
					else
					{
						try { render.Graphics.ResetClip(); } catch { }
					}
				}
			}
			catch
			{
			}
		}

	}
	#endregion ---------->
}
