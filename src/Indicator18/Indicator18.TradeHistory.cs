using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// DrawTradeHistory reads this reference once into a local, so replacing the list mid-paint
        /// does not affect a paint already in progress.
        /// </summary>
        internal List<Model.TradeLog> _renderTradeLogs;

[InputParameter("Show backtest summary overlay (trades/WR/PF/P&L)", 729)]
		public bool ShowBacktestSummary = true;

		// ── Swing target for L2/S2 ───────────────────────────────
[InputParameter("L2/S2 swing target (extend T2 to SlowProfile VA)", 294)]
		public bool UseSwingTargetsForL2S2 = false;

		// ── Python-derived summary panel ──
[InputParameter("Overlay Python-derived summary (pool + CI)", 588)]
		public bool PyS2SummaryEnabled = false;

		// ── Stop cooldown ──
[InputParameter("Stop cooldown bars (block same-direction re-entry after SL hit)", 336, 0, 12, 1, 0)]
		public int StopCooldownBars = 3;


        // ══════════════════════════════════════════════════════════
        // TRADE PRICE DISPLAY — Entry / SL / T1 / T2 per signal
        // ══════════════════════════════════════════════════════════

        /// <summary>
        /// Draw Entry / SL / T1 / T2 price lines for a signal whose trade is still active.
        /// Displayed semi-transparent to not obscure the main chart.
        /// </summary>
        private void DrawTradePriceLines(System.Drawing.Graphics g,
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
            App.Planning.IndicatorState renderSignal, float alphaMultiplier = 1.0f)
        {
            if (renderSignal == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            // Lines are skipped only when EntryPrice, StopPrice and TargetPrice are all at 0 or
            // below. A signal with only SecondTargetPrice set is still drawn.
            if (renderSignal.EntryPrice <= 0 && renderSignal.StopPrice <= 0 && renderSignal.TargetPrice <= 0) return;

            // Entry bars whose trade already has a resolver are hidden
            if (renderSignal.TradeRole == 1 && renderSignal.LinkedBarIndex >= 0) return;

            // TradeRole 2 and 3 are assigned by BuildTradeLifecycleMarkers. Bars marked with them get no
            // lines of their own.
            if (renderSignal.TradeRole == 2 || renderSignal.TradeRole == 3) return;

            // ── Resolved trades (TP/SL hit by a later bar) get no lines ──
            if (IsTradeResolved(renderSignal)) return;

            TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter converter = chartWindow.CoordinatesConverter;
            var clientRect = chartWindow.ClientRectangle;

            int entryX = GetBarCenterX(chartWindow, renderSignal);
            int chartRight = clientRect.Right - 2;
            // An entry at or right of the chart edge leaves no room for a line.
            if (entryX >= chartRight) return;

            Color signalColor = GetSignalColor(renderSignal.gqo, renderSignal.RegimeState, renderSignal.Strength);

            // Entry line (solid semi-transparent)
            if (renderSignal.EntryPrice > 0)
            {
                int entryChartY = (int)Math.Round(converter.GetChartY(renderSignal.EntryPrice));
                // alphaMultiplier must keep each alpha within 0..255, or Color.FromArgb throws.
                // With the largest base of 200 on the stop line, that means 0 to 1.275.
                Color entryColor = Color.FromArgb((int)(180 * alphaMultiplier), signalColor.R, signalColor.G, signalColor.B);
                using (var pen = new Pen(entryColor, 1.5f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
                    g.DrawLine(pen, entryX, entryChartY, chartRight, entryChartY);
                }
                string entryLabel = renderSignal.gpb > 0 ? TextResources.aJN() : TextResources.aJm();
                string styleTag = ResolveTradeStyleTag(renderSignal.gqd);
                string rr = TextResources.DefaultSymbolName();
                if (renderSignal.StopPrice > 0)
                {
                    double riskAmt = Math.Abs(renderSignal.EntryPrice - renderSignal.StopPrice);
                    if (riskAmt > 0)
                    {
                        // Ratio example: N 100, n 98, O 104, o 106 gives risk 2, rrT1 2 and rrT2
                        // 3. A target at 0 or below gives a ratio of 0 and is left out of the
                        // text.
                        double rrT1 = renderSignal.TargetPrice > 0 ? Math.Abs(renderSignal.TargetPrice - renderSignal.EntryPrice) / riskAmt : 0;
                        double rrT2 = renderSignal.SecondTargetPrice > 0 ? Math.Abs(renderSignal.SecondTargetPrice - renderSignal.EntryPrice) / riskAmt : 0;
                        if (rrT2 > 0) rr = TextResources.aJn() + rrT1.ToString(TextResources.DG()) + TextResources.CM() + rrT2.ToString(TextResources.DG());
                        else if (rrT1 > 0) rr = TextResources.aJn() + rrT1.ToString(TextResources.DG());
                    }
                }
                DrawTradePriceLabel(g, entryLabel + TextResources.cA() + styleTag + rr, renderSignal.EntryPrice, entryColor, chartRight, entryChartY);
            }

            // SL line (red dashed)
            if (renderSignal.StopPrice > 0)
            {
                int slY = (int)Math.Round(converter.GetChartY(renderSignal.StopPrice));
                Color slColor = Color.FromArgb((int)(200 * alphaMultiplier), 220, 50, 50);
                using (var pen = new Pen(slColor, 1.2f))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    g.DrawLine(pen, entryX, slY, chartRight, slY);
                }
                DrawTradePriceLabel(g, TextResources.cQ(), renderSignal.StopPrice, slColor, chartRight, slY);
            }

            // T1 line (green dotted thin)
            if (renderSignal.TargetPrice > 0)
            {
                int t1Y = (int)Math.Round(converter.GetChartY(renderSignal.TargetPrice));
                Color t1Color = Color.FromArgb((int)(120 * alphaMultiplier), 0, 200, 100);
                using (var pen = new Pen(t1Color, 0.8f))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawLine(pen, entryX, t1Y, chartRight, t1Y);
                }
                DrawTradePriceLabel(g, TextResources.aJO(), renderSignal.TargetPrice, t1Color, chartRight, t1Y);
            }

            // T2 line (green dotted) — single line
            if (renderSignal.SecondTargetPrice > 0)
            {
                int t2Y = (int)Math.Round(converter.GetChartY(renderSignal.SecondTargetPrice));
                Color t2Color = Color.FromArgb((int)(90 * alphaMultiplier), 0, 180, 80);
                using (var pen = new Pen(t2Color, 0.8f))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawLine(pen, entryX, t2Y, chartRight, t2Y);
                }
                DrawTradePriceLabel(g, TextResources.aJo(), renderSignal.SecondTargetPrice, t2Color, chartRight, t2Y);
            }

            // ── Exit X marker once an exit price is set ──
            if (renderSignal.aR > 0)
            {
                DrawExitMarker(g, chartWindow, renderSignal);
            }
        }

        /// <summary>
        /// Check if a signal's SL/T1 has been hit by any later signal in the same run.
        /// LONG SL hit: later signal's low touches stop (below N)
        /// LONG T1 hit: later signal's high touches target (above N)
        /// When this returns true, the signal's trade lines become invisible.
        /// </summary>
        private bool IsTradeResolved(App.Planning.IndicatorState signal)
        {
            // Trade already has an exit price?
            if (signal.aR > 0) return true;

            // With neither n nor O set, no later bar can resolve the trade.
            if (signal.StopPrice <= 0 && signal.TargetPrice <= 0) return false;

            bool isLong = signal.gpb > 0;

            // OrdersById is enumerated only under SyncRoot, so the engine cannot change the
            // dictionary during the scan.
            var signals = signalEngine?.OrdersById;
            if (signals == null) return false;

            // Check all later signals in the same engine
            lock (signalEngine.SyncRoot)
            {
                foreach (var kvp in signals)
                {
                    var later = kvp.Value;
                    if (later == null) continue;
                    // Only signals with a strictly greater BarIndex are treated as later bars. Equal
                    // BarIndex values never resolve each other.
                    if (later.BarIndex <= signal.BarIndex) continue; // not later

                    // Check if later signal's bar high/low reaches our SL or T1
                    double bkHigh = later.High;
                    double bkLow = later.Low;

                    if (CheckBarHitsLevel(isLong, bkHigh, bkLow, signal.StopPrice, signal.TargetPrice)) return true;
                }
            }

            // Check preview engine's current bar
            var previewSignal = previewEngine?.Order;
            // The preview bar is checked separately because it is not in OrdersById.
            if (previewSignal != null && previewSignal.BarIndex > signal.BarIndex)
            {
                if (CheckBarHitsLevel(isLong, previewSignal.High, previewSignal.Low, signal.StopPrice, signal.TargetPrice)) return true;
            }

            return false;
        }

        private static bool CheckBarHitsLevel(bool isLong, double high, double low, double stopPrice, double target1Price)
        {
            if (isLong)
            {
                // Touches are inclusive, and a level of 0 or below is ignored. For a long with
                // stop 98, a bar low of exactly 98 counts as hit.
                if (stopPrice > 0 && low <= stopPrice) return true;
                if (target1Price > 0 && high >= target1Price) return true;
            }
            else
            {
                if (stopPrice > 0 && high >= stopPrice) return true;
                if (target1Price > 0 && low <= target1Price) return true;
            }
            return false;
        }

		private string ResolveTradeStyleTag(string ruleId)
		{
			// A null or empty rule id gives the default text, and an unknown id is returned as it
			// stands.
			if (string.IsNullOrEmpty(ruleId)) return TextResources.DefaultSymbolName();
	            bool swingL2S2 = this.UseSwingTargetsForL2S2;
	            if (ruleId == TextResources.DM()) return TextResources.aJP();
	            if (ruleId == TextResources.iF()) return TextResources.aJP();
	            // For these two ids, the tag follows UseSwingTargetsForL2S2 and is read on every
	            // call.
	            if (ruleId == TextResources.@if()) return swingL2S2 ? TextResources.aJp() : TextResources.QY();
	            if (ruleId == TextResources.Dq()) return swingL2S2 ? TextResources.aJp() : TextResources.QY();
			return ruleId;
		}

        private void DrawExitMarker(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow, App.Planning.IndicatorState s)
        {
            if (s == null || s.aR <= 0 || chartWindow?.CoordinatesConverter == null) return;
            var converter = chartWindow.CoordinatesConverter;
            int sigX = GetBarCenterX(chartWindow, s);
            int exitY = (int)Math.Round(converter.GetChartY(s.aR));

            // Compute P&L points
            double pnlPts = 0;
            if (s.EntryPrice > 0)
            {
                double rawPnl = s.aR - s.EntryPrice;
                if (s.gpb < 0) rawPnl = -rawPnl;
                // The divisor is a fixed 0.01. A long with N 100.00 and aR 100.25 gives 25 points,
                // and the same move on a short (gpb < 0) gives -25.
                pnlPts = rawPnl / 0.01;
            }
            // A zero P&L counts as a win for colour.
            Color pnlColor = pnlPts >= 0
                ? Color.FromArgb(220, 0, 200, 255)    // cyan = win
                : Color.FromArgb(220, 255, 80, 80);   // red = loss

            // Draw X marker at exit
            int xSize = 6;
            // The label is placed 120 px right of the bar centre, independent of bar width.
            int labelX = sigX + 120; // label after entry line end
            using (var pen = new Pen(pnlColor, 2.5f))
            {
                g.DrawLine(pen, sigX - xSize, exitY - xSize, sigX + xSize, exitY + xSize);
                g.DrawLine(pen, sigX - xSize, exitY + xSize, sigX + xSize, exitY - xSize);
            }

            // Label: exit price and P&L
            string pnlText = pnlPts >= 0
                ? TextResources.Cl() + pnlPts.ToString(TextResources.cB()) + TextResources.aO()
                : pnlPts.ToString(TextResources.cB()) + TextResources.aO();
            string exitLabel = TextResources.aJQ() + s.aR.ToString(TextResources.bQ()) + TextResources.Df() + pnlText + TextResources.eI();
            DrawTradePriceLabel(g, exitLabel, s.aR, pnlColor, labelX, exitY);
        }

        /// <summary>Build per-trade exit markers from signal engine data (post-render, observeOnly).</summary>
        private void BuildTradeLifecycleMarkers()
        {
            var signals = signalEngine?.OrdersById;
            if (signals == null || signals.Count == 0) return;

            var sorted = new System.Collections.Generic.List<App.Planning.IndicatorState>();
            // The entries are copied under the lock and sorted outside it, so the lock is held
            // only for the copy. Ascending BarIndex makes every later scan chronological.
            lock (signalEngine.SyncRoot)
            {
                foreach (var kvp in signals)
                    if (kvp.Value != null) sorted.Add(kvp.Value);
            }
            sorted.Sort((a, b) => a.BarIndex.CompareTo(b.BarIndex));

            var entries = new System.Collections.Generic.List<App.Planning.IndicatorState>();
            foreach (var s in sorted)
            {
                // Only bars with EntryPrice > 0 and a non-zero gpb can open, extend or reverse a trade.
                // Other bars only serve as resolvers.
                if (s.EntryPrice > 0 && s.gpb != 0) entries.Add(s);
            }
            if (entries.Count == 0) return;

            int activeDir = 0;
            App.Planning.IndicatorState activeStart = null;
            double activeSL = 0;
            var resolutions = new System.Collections.Generic.List<(int activeOrder, int resolverOrder, int activeDir)>();
            // The large negative start and muteAfterDir 0 mean no entry can fall inside a cooldown
            // before the first stop, because every entry has a non-zero gpb.
            int muteAfterOrder = -1000000;
            int muteAfterDir = 0;
            int cd = StopCooldownBars;
            bool activeStepped = false;  // true for rule modes that exit on T1/T2 instead of the plain stop
            double stepT1 = 0, stepT2 = 0; // T1/T2 of the stepped trade
            bool t1Hit = false; // T1 reached while holding for T2
            int rp = 0; // resolve scan pointer

            foreach (var e in entries)
            {
                // ── Reset per-bar mode so stale state doesn't propagate ──
                e.TradeRole = 0;
                // LinkedBarIndex -1 means no linked bar. Both fields are rewritten on every run, so a rebuild
                // starts from a clean state.
                e.LinkedBarIndex = -1;

                // ── STEP 1: Resolve active trade on bars before the current entry ──
                if (activeDir != 0 && activeStart != null)
                {
                    bool resolved = false;
                    App.Planning.IndicatorState resolver = null;

                    // Only bars strictly before the current entry are scanned here. Bars at or
                    // after it are left for later entries or the end-of-data pass. rp is not
                    // advanced in this loop, so these bars are scanned again for each entry until
                    // the trade resolves.
                    for (int x = rp; x < sorted.Count && sorted[x].BarIndex < e.BarIndex; x++)
                    {
                        App.Planning.IndicatorState check = sorted[x];
                        if (check.BarIndex <= activeStart.BarIndex) continue;

                        // Plain stop-loss exit (non-stepped trades)
                        if (!activeStepped && activeSL > 0)
                        {
                            bool slHit = activeDir > 0 ? check.Low <= activeSL : check.High >= activeSL;
                            if (slHit)
                            {
                                // Entry and resolver point at each other through LinkedBarIndex. The resolver
                                // gets TradeRole 3, which hides its own lines in DrawTradePriceLines.
                                activeStart.aR = activeSL;
                                activeStart.gpz = TextResources.aJq();
                                activeStart.LinkedBarIndex = check.BarIndex;
                                check.TradeRole = 3;
                                check.LinkedBarIndex = activeStart.BarIndex;
                                check.aR = activeSL;
                                resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                resolved = true;
                                resolver = check;
                                break;
                            }
                        }

                        // Stepped trades skip the stop check above entirely. Within one bar, T2 is
                        // tested before T1, so a bar that reaches both closes the trade at T2.
                        if (activeStepped)
                        {
                            // T2 hit — target exit
                            if (stepT2 > 0)
                            {
                                bool t2Hit = activeDir > 0 ? check.High >= stepT2 : check.Low <= stepT2;
                                if (t2Hit)
                                {
                                    activeStart.aR = stepT2;
                                    activeStart.gpz = TextResources.aJR();
                                    activeStart.LinkedBarIndex = check.BarIndex;
                                    check.TradeRole = 3;
                                    check.LinkedBarIndex = activeStart.BarIndex;
                                    check.aR = stepT2;
                                    resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                    resolved = true;
                                    break;
                                }
                            }

                            // T1 hit — exit unless holding for T2
                            if (!t1Hit && stepT1 > 0)
                            {
                                bool t1Reached = activeDir > 0 ? check.High >= stepT1 : check.Low <= stepT1;
                                if (t1Reached)
                                {
                                    // t1Hit is set even when holding, so later bars only run the
                                    // close-exit test below, and T1 is never rechecked for this
                                    // trade.
                                    t1Hit = true;
                                    bool hold = ShouldHoldForT2(check, activeDir);
                                    if (!hold)
                                    {
                                        activeStart.aR = stepT1;
                                        activeStart.gpz = TextResources.aJr();
                                        activeStart.LinkedBarIndex = check.BarIndex;
                                        check.TradeRole = 3;
                                        check.LinkedBarIndex = activeStart.BarIndex;
                                        check.aR = stepT1;
                                        resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                        resolved = true;
                                        break;
                                    }
                                }
                            }

                            // After T1: exit at close once holding for T2 stops
                            if (t1Hit && !resolved)
                            {
                                bool hold = ShouldHoldForT2(check, activeDir);
                                if (!hold)
                                {
                                    activeStart.aR = check.Close;
                                    activeStart.gpz = TextResources.aJS();
                                    activeStart.LinkedBarIndex = check.BarIndex;
                                    check.TradeRole = 3;
                                    check.LinkedBarIndex = activeStart.BarIndex;
                                    check.aR = check.Close;
                                    resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                    resolved = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (resolved)
                    {
                        // resolver is assigned only in the plain stop branch, and gpz is checked
                        // against the stop tag, so only stop exits start a cooldown. T1, T2, close
                        // exits and reversals leave the mute state unchanged.
                        if (resolver != null && activeStart != null && activeStart.gpz == TextResources.aJq())
                        {
                        muteAfterOrder = resolver.BarIndex;
                        muteAfterDir = activeDir;
                        }

                        activeDir = 0;
                        activeStart = null;
                        activeSL = 0;
                    }
                }

                // ── STEP 2: New entry or same-direction continuation ──
		if (activeDir == 0)
		{
		    // Cooldown after SL hit — only block same direction
		    if (cd > 0 && e.gpb == muteAfterDir && e.BarIndex - muteAfterOrder <= cd)
		    {
                // The cooldown window is inclusive. With a stop resolver at BarIndex 50 and cd 3,
                // same-direction entries at 51, 52 and 53 get TradeRole 2 and open no trade, while 54
                // opens normally. Opposite-direction entries are never blocked, and cd 0 turns the
                // check off.
                e.TradeRole = 2;
			}
			else
			{
                e.TradeRole = 1;
				activeDir = e.gpb;
				activeStart = e;
				activeSL = e.StopPrice;
				string ruleId = e.gqd ?? TextResources.DefaultSymbolName();
				activeStepped = ruleId == TextResources.DM() || ruleId == TextResources.iF();
				stepT1 = activeStepped ? e.TargetPrice : 0;
				stepT2 = activeStepped ? e.SecondTargetPrice : 0;
				// rp is moved past every bar up to and including this entry, so resolution scans
				// for the new trade start after its own bar.
				t1Hit = false;
				while (rp < sorted.Count && sorted[rp].BarIndex <= e.BarIndex) rp++;
			}
		}
		else if (e.gpb == activeDir)
		{
			        // A same-direction entry while a trade is open only gets TradeRole 2. The stop,
			        // targets and start of the first entry stay in force.
			        e.TradeRole = 2;
		}
		else
		{
			        // On an opposite-direction entry, the open trade is closed and a new one opens
			        // at this bar. An exit price already set by an earlier step is kept. This path
			        // never starts a cooldown.
			        e.TradeRole = 1;
			if (activeStart != null)
			{
				activeStart.LinkedBarIndex = e.BarIndex;
				resolutions.Add((activeStart.BarIndex, e.BarIndex, activeDir));
				if (activeStart.aR <= 0)
				{
					activeStart.aR = e.EntryPrice > 0 ? e.EntryPrice : e.Close;
					activeStart.gpz = TextResources.Kd();
				}
			}
			activeDir = e.gpb;
			activeStart = e;
			activeSL = e.StopPrice;
			string ruleId = e.gqd ?? TextResources.DefaultSymbolName();
			activeStepped = ruleId == TextResources.DM() || ruleId == TextResources.iF();
			stepT1 = activeStepped ? e.TargetPrice : 0;
			stepT2 = activeStepped ? e.SecondTargetPrice : 0;
			t1Hit = false;
			while (rp < sorted.Count && sorted[rp].BarIndex <= e.BarIndex) rp++;
		}
            }

            // ── Final resolution at end of data ──
            if (activeDir != 0 && activeStart != null)
            {
                // This pass runs over all remaining bars, including ones at or after the last
                // entry that step 1 never reached.
                int scanStart = rp;
                for (int x = scanStart; x < sorted.Count; x++)
                {
                    App.Planning.IndicatorState check = sorted[x];
                    if (check.BarIndex <= activeStart.BarIndex) continue;
                    // SL
                    if (!activeStepped && activeSL > 0)
                    {
                        bool slHit = activeDir > 0 ? check.Low <= activeSL : check.High >= activeSL;
                        if (slHit)
                        {
                            activeStart.aR = activeSL;
                            activeStart.gpz = TextResources.aJq();
                            activeStart.LinkedBarIndex = check.BarIndex;
                            check.TradeRole = 3;
                            check.LinkedBarIndex = activeStart.BarIndex;
                            resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                            muteAfterOrder = check.BarIndex;
                            muteAfterDir = activeDir;
                            activeDir = 0;
                            activeStart = null;
                            break;
                        }
                    }
                    if (activeStepped)
                    {
                        // Stepped T2
                        if (stepT2 > 0)
                        {
                            bool t2Hit = activeDir > 0 ? check.High >= stepT2 : check.Low <= stepT2;
                            if (t2Hit)
                            {
                                activeStart.aR = stepT2;
                                activeStart.gpz = TextResources.aJR();
                                activeStart.LinkedBarIndex = check.BarIndex;
                                check.TradeRole = 3;
                                check.LinkedBarIndex = activeStart.BarIndex;
                                resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                activeDir = 0;
                                activeStart = null;
                                break;
                            }
                        }
                        // Stepped T1
                        if (!t1Hit && stepT1 > 0)
                        {
                            bool t1Reached = activeDir > 0 ? check.High >= stepT1 : check.Low <= stepT1;
                            if (t1Reached)
                            {
                                t1Hit = true;
                                if (!ShouldHoldForT2(check, activeDir))
                                {
                                    activeStart.aR = stepT1;
                                    activeStart.gpz = TextResources.aJr();
                                    activeStart.LinkedBarIndex = check.BarIndex;
                                    check.TradeRole = 3;
                                    check.LinkedBarIndex = activeStart.BarIndex;
                                    resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                    activeDir = 0;
                                    activeStart = null;
                                    break;
                                }
                            }
                        }
                        // After T1: exit at close once holding for T2 stops
                        if (t1Hit)
                        {
                            if (!ShouldHoldForT2(check, activeDir))
                            {
                                activeStart.aR = check.Close;
                                activeStart.gpz = TextResources.aJS();
                                activeStart.LinkedBarIndex = check.BarIndex;
                                check.TradeRole = 3;
                                check.LinkedBarIndex = activeStart.BarIndex;
                                resolutions.Add((activeStart.BarIndex, check.BarIndex, activeDir));
                                activeDir = 0;
                                activeStart = null;
                                break;
                            }
                        }
                    }
                }
            }

            // ── Propagate mode to same-direction extension bars ──
            // Non-entry bars after an entry share the entry bar's mode/color/BUY-SELL markers.
            foreach (var s in sorted)
            {
                if (s.gpb == 0) continue;
                if (s.TradeRole != 0) continue;

                foreach (var (ao, ro, adir) in resolutions)
                {
                    // Bounds are exclusive. Bars strictly between an entry and its resolver, in
                    // the same direction and still at TradeRole 0, take TradeRole 2.
                    if (s.BarIndex > ao && s.BarIndex < ro && s.gpb == adir)
                    {
                        s.TradeRole = 2;
                        break;
                    }
                }

                // A trade still open at the end of data extends TradeRole 2 to every later
                // same-direction bar.
                if (s.TradeRole == 0 && activeStart != null && activeDir != 0)
                {
                    if (s.BarIndex > activeStart.BarIndex && s.gpb == activeDir)
                        s.TradeRole = 2;
                }
            }
        }

        /// <summary>Draw trade lifecycle X markers. Called from OnPaintChart BEFORE trade lines.</summary>
        private void DrawTradeHistory(Graphics g,
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow,
            Model.StrategyContext renderSnapshot)
        {
            if (g == null || chartWindow?.CoordinatesConverter == null) return;
            var trades = _renderTradeLogs;
            if (trades == null || trades.Count == 0) return;

            var converter = chartWindow.CoordinatesConverter;

            // Filter to completed trades with valid data
            var completedTrades = new System.Collections.Generic.List<Model.TradeLog>();
            foreach (var t in trades)
            {
                if (t == null) continue;
                // Kind A trades, trades with an unset time and trades with a price at or below 0
                // are left out of both the summary and the markers.
                if (t.v() == Contracts.TradeKind.A) continue;
                if (t.C() == DateTime.MinValue || t.c() == DateTime.MinValue) continue;
                if (t.D() <= 0 || t.E() <= 0) continue;
                completedTrades.Add(t);
            }

            // Sorted ascending by h(), the same value drawn as pnlPts below, so drawing order and
            // badge stacking follow P&L rather than time.
            completedTrades.Sort((a, b) => a.h().CompareTo(b.h()));

            // ── Backtest summary overlay ──
            // Skipped when the Python-derived summary overlay is enabled.
            if (ShowBacktestSummary && completedTrades.Count > 0 && !PyS2SummaryEnabled)
            {
                DrawBacktestSummaryOverlay(g, chartWindow, completedTrades);
            }

            // ── Draw each trade ──
            var exitXYByBar = new System.Collections.Generic.Dictionary<int, int>();

            foreach (var trade in completedTrades)
            {
                // halfBar moves markers to the bar centre. With BarsWidth 9, 4.5 rounds to even,
                // giving 4. With no chart, the width defaults to 6, giving 3, and the result is
                // never below 1.
                int halfBar = Math.Max(1, (int)Math.Round((CurrentChart?.BarsWidth ?? 6) * 0.5));
                int entryX = (int)Math.Round(converter.GetChartX(trade.C())) + halfBar;
                int exitX = (int)Math.Round(converter.GetChartX(trade.c())) + halfBar;

                double entryPrice = trade.D();
                double exitPrice = trade.E();
                int entryY = (int)Math.Round(converter.GetChartY(entryPrice));
                int exitY = (int)Math.Round(converter.GetChartY(exitPrice));

                double pnlPts = trade.h();
                bool isWin = pnlPts >= 0;
                // The direction text is compared without regard to case.
                bool isLong = string.Equals(trade.b(), TextResources.kd(), StringComparison.OrdinalIgnoreCase);

                // Colors: direction determines entry/line color, result determines exit color
                bool isFlatTrade = trade.v() == Contracts.TradeKind.C;  // neutral grey exit
                Color longEntryColor = Color.FromArgb(255, 50, 170, 255);  // unified blue for L2
                Color shortEntryColor = Color.FromArgb(255, 255, 140, 50); // unified orange for S2
                Color winLineColor = Color.FromArgb(255, 40, 220, 130);
                Color lossLineColor = Color.FromArgb(255, 255, 80, 90);
                Color flatLineColor = Color.FromArgb(240, 180, 180, 180); // neutral grey for flat
                Color entryColor = isLong ? longEntryColor : shortEntryColor;
                Color lineColor = isFlatTrade ? flatLineColor : (isWin ? winLineColor : lossLineColor);

                // Reason tag
                string pyReason;
                switch (trade.v())
                {
                    case Contracts.TradeKind.a:
                        // Kind a trades are split by a ±0.5 band. Above 0.5, inside -0.5..0.5 and
                        // below -0.5 each get their own tag.
                        pyReason = pnlPts > 0.5 ? TextResources.aJt() : pnlPts >= -0.5 ? TextResources.aJT() : TextResources.aJs();
                        break;
                    case Contracts.TradeKind.B: pyReason = TextResources.aJU(); break;
                    case Contracts.TradeKind.b: pyReason = TextResources.aJu(); break;
                    case Contracts.TradeKind.C: pyReason = TextResources.aJV(); break;
                    case Contracts.TradeKind.d: pyReason = TextResources.aJv(); break;
                    case Contracts.TradeKind.c: pyReason = TextResources.aJW(); break;
                    case Contracts.TradeKind.D: pyReason = TextResources.aJW(); break;
                    default: pyReason = TextResources.aJW(); break;
                }

                // ══════════════════════════════════════════════
                // Draw entry → exit horizontal line
                // ══════════════════════════════════════════════
                using (var pen = new Pen(Color.FromArgb(140, 255, 255, 255), 3.2f))
                    g.DrawLine(pen, entryX, entryY, exitX, entryY);
                // This is drawn over the wider translucent white stroke above, so the dash stays
                // visible on dark and busy backgrounds.
                using (var pen = new Pen(Color.FromArgb(245, entryColor.R, entryColor.G, entryColor.B), 2.0f))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    pen.DashPattern = new float[] { 5f, 3f };
                    g.DrawLine(pen, entryX, entryY, exitX, entryY);
                }

                // ══════════════════════════════════════════════
                // Draw exit bar vertical line with arrow
                // ══════════════════════════════════════════════
                int exitLabelY = exitY;
                // An exit within 6 px of the entry is pushed 8 px away so the arrow stays visible.
                // Example: entryY 200, exitY 203 on a winning long gives 192.
                if (Math.Abs(exitLabelY - entryY) < 6)
                {
                    int minOffset = pnlPts >= 0 ? (isLong ? -1 : 1) : (isLong ? 1 : -1);
                    exitLabelY = entryY + minOffset * 8;
                }

                using (var pen = new Pen(Color.FromArgb(140, 255, 255, 255), 4.0f))
                    g.DrawLine(pen, exitX, entryY, exitX, exitLabelY);

                using (var pen = new Pen(Color.FromArgb(245, lineColor.R, lineColor.G, lineColor.B), 2.6f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                    // Setting CustomEndCap replaces the ArrowAnchor end cap set above.
                    pen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(5, 6);
                    g.DrawLine(pen, exitX, entryY, exitX, exitLabelY);
                }

                // Direction triangle at entry (same for L2/S2)
                int triY = isLong ? (entryY + 14) : (entryY - 14);
                DrawDirectionTriangle(g, entryX, triY, entryColor, isLong);

                // Exit X marker
                DrawExitMarker(g, exitX, exitLabelY, lineColor, pyReason);

                // P&L badge
                string pnlText = pnlPts >= 0
                    ? TextResources.Cl() + pnlPts.ToString(TextResources.cB()) + TextResources.aO()
                    : pnlPts.ToString(TextResources.cB()) + TextResources.aO();
                string pnlBadge = pyReason + TextResources.cA() + pnlText;
                // Badges are grouped in 40 px columns, so exitX 85 and 110 share column 2. A badge
                // within 14 px of the last one stored for its column moves to 14 px below it. Only
                // that last badge is compared.
                int cluster = exitX / 40;
                int adjustedY = exitLabelY;
                if (exitXYByBar.TryGetValue(cluster, out int prevY))
                {
                    if (Math.Abs(adjustedY - prevY) < 14)
                        adjustedY = prevY + 14;
                }
                exitXYByBar[cluster] = adjustedY;
                DrawPnlBadge(g, pnlBadge, lineColor, exitX + 12, adjustedY);

                // Entry label
                string trackCode = isLong ? TextResources.aJX() : TextResources.aJw();
                // The entry label sits 24 px below the entry line for longs and 24 px above it for
                // shorts.
                int arrowOffset = isLong ? 24 : -24;
                DrawDirectionLabel(g, trackCode + TextResources.cA() + entryPrice.ToString(TextResources.bQ()), entryColor, entryX + 10, entryY + arrowOffset);
            }
        }
    }
}
