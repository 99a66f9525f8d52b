/*
 * Draws stacked-imbalance zones for the current symbol and handles mouse input for the quick
 * settings panel. For the panel, clicks toggle flags, pick options or step numeric settings. A
 * press held on a stepper's DEC or INC segment repeats steps on a timer, and the wheel steps a few
 * volume and period settings. All handlers hit-test against the shared _fpqItems list of
 * (rectangle, action, segment), or against _fpqWheelZones. MouseDown arms the timer, FpqHoldTick
 * steps on the timer thread, and MouseUp stops it and sets a flag so FpqHandleClick eats the click
 * that follows. Handled edits invalidate the settings cache and call Refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.Json;
using System.Threading;
using TradingPlatform.BusinessLayer;
using App.Licensing;
using App.Planning;
using Contracts;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Caps how many active, unbroken zones are drawn; the value goes through
        /// StatisticsHelpers.ClampSteps and then limits SelectDistinct.
        /// </summary>
        [InputParameter("Stacked zones: max active", 2778, 1, 50, 1, 0)] public int FootprintStackedZoneMaxActive = 8;
        /// <summary>
        /// Age limit in bars for unbroken zones; it is compared against
        /// StatisticsHelpers.StepsBetween using the footprint bar interval.
        /// </summary>
        [InputParameter("Stacked zones: max age bars", 2779, 1, 500, 1, 0)] public int FootprintStackedZoneMaxAgeBars = 50;
        /// <summary>
        /// _fpqHoldAct is 0 when no hold is armed, otherwise the stepper action being repeated;
        /// _fpqHoldTicks counts timer ticks and is passed to OvHoldStepMult to choose steps per
        /// tick.
        /// </summary>
        private int _fpqHoldAct, _fpqHoldTicks;
        /// <summary>
        /// _fpqHoldFired is set once a timer tick has applied a step; _fpqHoldUp is true for the
        /// INC segment (1); _fpqSwallowClick makes the next FpqHandleClick consume the click.
        /// </summary>
        private bool _fpqHoldFired, _fpqHoldUp, _fpqSwallowClick;
        /// <summary>
        /// Created on the first hold, then re-armed with Change on later holds and stopped (not
        /// disposed) on mouse-up; only FpqDisposeHoldTimer disposes it.
        /// </summary>
        private System.Threading.Timer _fpqHoldTimer;
        /// <summary>Draw stacked-imbalance zones: fading broken zones first, then active ones.</summary>
        private void DrawStackedImbalanceZonesIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Nothing can be mapped to pixels without a coordinates converter, so drawing stops
            // here.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (!IsModuleActive(FootprintStackedZoneExtendEnabled, ComponentRegistry.ComponentRule.Level1)) return;

            // Snapshot the symbol's zones (oldest->newest) under the lock; the break
            // advance and drawing happen outside the lock.
            List<SignalInfo> zoneSnap = new List<SignalInfo>();
            // When the symbol name is null, no filtering happens; events with a null Label are
            // kept for any symbol.
            string sym = Symbol?.Name;
            lock (_stackedImbalanceLock)
            {
                int zn = _stackedImbalanceEvents.Count;
                // Only the newest MetaorderDefaultMaxDurSec events are scanned; with fewer events
                // the start clamps to 0 and the whole list is read.
                int zst = zn - MetaorderDefaultMaxDurSec;
                if (zst < 0) zst = 0;
                for (int zi = zst; zi < zn; zi++)
                {
                    SignalInfo ev = _stackedImbalanceEvents[zi];
                    // Skips zones recorded for a different symbol.
                    if (ev.Label != null && sym != null && ev.Label != sym) continue;
                    zoneSnap.Add(ev);
                }
            }
            if (zoneSnap.Count == 0) return;
            try
            {
                EnsurePtBarPriceLookup();
                double tol = LevelLifeTol();
                TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter conv = chartWindow.CoordinatesConverter;
                Rectangle clip = chartWindow.ClientRectangle;
                long nowTks = LevelLifeNowTk();
                long zIvl = 0;
                // If the bar interval cannot be computed it stays 0 and is still passed to the age
                // and drawing helpers.
                try { zIvl = ComputePtBarIntervalTicks(); } catch { }

                // Limits: max active zones, max age.
                int maxAct = StatisticsHelpers.ClampSteps(FootprintStackedZoneMaxActive);
                int maxAgeBars = StatisticsHelpers.ClampWindow(FootprintStackedZoneMaxAgeBars);
                List<SignalInfo> cand = new List<SignalInfo>(zoneSnap.Count);   // active
                List<SignalInfo> fading = new List<SignalInfo>(8);              // broken, in fade window
                foreach (SignalInfo ev in zoneSnap)
                {
                    // Positive direction is an ascending zone whose break level is Entry;
                    // otherwise Strength is the level tested.
                    bool asc = ev.Direction > 0;
                    // The break state is attached to the event object through Handle, so break
                    // progress carries over from one paint to the next instead of restarting.
                    LevelLifeState bk = ev.Handle ?? (ev.Handle = new LevelLifeState());
                    AdvanceLevelBreak(asc ? ev.Entry : ev.Strength, asc, ev.Time.Ticks, tol, bk);
                    // BreakEndUtcTicks 0 means the level is not broken: such zones face the age
                    // limit, while broken ones are kept only until their fade deadline.
                    if (bk.BreakEndUtcTicks == 0)
                    {
                        // Example: with maxAgeBars 50, a zone 51 bars old is dropped here even
                        // though it is unbroken.
                        if (StatisticsHelpers.StepsBetween(nowTks, ev.Time.Ticks, zIvl) > maxAgeBars) continue;
                        cand.Add(ev);
                    }
                    else if (nowTks <= LevelLifeFadeUntilTk(bk.BreakEndUtcTicks)) fading.Add(ev);
                }
                // Select up to the max active count.
                List<SignalInfo> act = new List<SignalInfo>(maxAct);
                // Fills act with at most maxAct candidates, passing the Entry and Strength
                // selectors from DelegateCache to SelectDistinct.
                StatisticsHelpers.SelectDistinct<SignalInfo>(cand, DelegateCache.Instance.Entry, DelegateCache.Instance.Strength, maxAct, act);
                // Fading zones draw UNDER the actives so the live signal owns the overlap region.
                foreach (SignalInfo ev in fading) DrawOneStackedZone(g, chartWindow, clip, ev, nowTks, zIvl, maxAgeBars, true);
                // Active zones are painted last with the fading flag false, so they sit on top of
                // any fading zone.
                foreach (SignalInfo ev in act) DrawOneStackedZone(g, chartWindow, clip, ev, nowTks, zIvl, maxAgeBars, false);
            }
            catch { }
        }

        // ---------------- Quick Panel (clickable settings panel) ----------------

        // +1/-1 step for the smoothing period, clamped to 2..400.
        private static int FpqStepPeriod(int cur, bool up)
        {
            // Values below 2 (including 0, meaning smoothing off) are lifted to 2 first: 0 stepped
            // up gives 3 and 0 stepped down gives 2.
            if (cur < 2) cur = 2;
            // Example: 400 stepped up gives 401, clamped back to 400; 2 stepped down stays 2.
            int n = Math.Max(2, Math.Min(400, cur + (up ? 1 : -1)));   // no edge wrap — hold-to-repeat rides each endpoint
            return n;
        }

        /// <summary>
        /// Maps a tape submenu row (104-107, 130) to its option names, the action code an option
        /// click applies, the current option index and a sub-panel id. For any other action it
        /// returns null with applyAct 0, cur 0 and subId -1.
        /// </summary>
        private string[] FpqTapeRowOpts(int action, out int applyAct, out int cur, out int subId)
        {
            applyAct = 0; cur = 0; subId = -1;
            switch (action)
            {
                case 104: subId = 4; applyAct = 204; cur = Math.Max(0, Math.Min(7, BarStatsTapeMeterData));        return FpqTapeDataNames;
                case 105: subId = 5; applyAct = 205; cur = Math.Max(0, Math.Min(2, BarStatsTapeSpeedStyle));       return FpqTapeStyleNames;
                // Smoothing index mirrors click case 206: a period below 2 is index 0 (off), type
                // 1 is index 2, any other type is index 1.
                case 106: subId = 6; applyAct = 206; cur = BarStatsTapeControlPeriod < 2 ? 0 : (BarStatsTapeControlType == 1 ? 2 : 1); return FpqSmoothTypeNames;
                case 107: subId = 7; applyAct = 207; cur = Math.Max(0, Math.Min(2, TapeHotAlertMode));            return FpqTapeAlertNames;
                // Presets are numbered from 1 for SymbolPresetMatches but indexed from 0 here; cur
                // stays -1 when no preset matches.
                case 130: subId = 8; applyAct = 230; cur = -1;            // presets: the first matching preset is current
                    for (int sp = 1; sp <= SymbolPresetNames.Length; sp++) if (SymbolPresetMatches(sp)) { cur = sp - 1; break; }
                    return SymbolPresetNames;
            }
            return null;
        }

        // Items that step by ±1 from their DEC/INC segments.
        private static bool FpqIsStepperAct(int act)
        {
            // Decides which items get DEC/INC/centre hit segments and hold-to-repeat; 213 is not
            // listed, and 240-244 are included through the range check below.
            switch (act)
            {
                case 209: case 210: case 211: case 212: case 214:
                case 215: case 216: case 217: case 218: case 219:
                case 220: case 221: case 222: case 223: case 224:
                case 225: case 226: case 227:
                    return true;
            }
            return act >= 240 && act <= 244;
        }

        // Apply a ±1 STEP on the core of the panel item that was clicked.
        // Returns false when the item is not a stepper family.
        private bool FpqApplyStepper(int act, bool up)
        {
            // Each case applies one clamped step in place, so a held or repeated step stops at the
            // range edge rather than wrapping.
            switch (act)
            {
                case 209: BarStatsTapeControlPeriod = FpqStepPeriod(BarStatsTapeControlPeriod, up); return true;
                case 210: PowerTradeMinTotalVolume = Math.Max(1, Math.Min(ServerBufMaxTicks, PowerTradeMinTotalVolume + (up ? 1 : -1))); return true;
                case 211: AggressionBucketMinVolume = Math.Max(1, Math.Min(ServerBufMaxTicks, AggressionBucketMinVolume + (up ? 1 : -1))); return true;
                case 212: AbsorptionMinVolume = Math.Max(1, Math.Min(50000, AbsorptionMinVolume + (up ? 1 : -1))); return true;
                case 214: PowerTradeDisplayWindowBars = OvStepDisplayBars(PowerTradeDisplayWindowBars, up); return true;
                case 216: ZeroPrintMinVol = Math.Max(1, Math.Min(500, ZeroPrintMinVol + (up ? 1 : -1))); return true;
                case 217: VolumeShelfStrength = VsStepStrength(VolumeShelfStrength, up); return true;
                case 218: VolumeShelfMaxActive = Math.Max(1, Math.Min(SwingLegLookback, VolumeShelfMaxActive + (up ? 1 : -1))); return true;
                case 219: VolumeShelfLabelMode = Math.Max(0, Math.Min(2, VolumeShelfLabelMode + (up ? 1 : -1))); return true;
                // Steps by 10 rather than 1: 5 stepped down becomes -5 and clamps to 0.
                case 221: VolumeShelfMinVolume = Math.Max(0, Math.Min(50000, VolumeShelfMinVolume + (up ? 10 : -10))); return true;
                // Steps by 5 within 0..200, so 198 stepped up becomes 200.
                case 222: VolumeShelfLabelMax = Math.Max(0, Math.Min(200, VolumeShelfLabelMax + (up ? 5 : -5))); return true;
                case 223: VolumeShelfMinScales = Math.Max(1, Math.Min(3, VolumeShelfMinScales + (up ? 1 : -1))); return true;
                case 224: VolumeShelfShowMin = Math.Max(0, Math.Min(100000, VolumeShelfShowMin + (up ? 10 : -10))); return true;
                case 225: FootprintProfileWidthPct = Math.Max(10, Math.Min(85, FootprintProfileWidthPct + (up ? 1 : -1))); return true;
                case 226: BarStatsRowHeight = Math.Max(10, Math.Min(34, BarStatsRowHeight + (up ? 1 : -1))); return true;
                case 227: FootprintValueAreaPercent = Math.Max(1, Math.Min(100, FootprintValueAreaPercent + (up ? 1 : -1))); return true;
                case 215:
                    {
                        // Index 0 of FpqStepVals is AUTO.
                        int idx = FootprintPriceStepAuto ? 0 : Math.Max(0, Array.IndexOf(FpqStepVals, Math.Max(1, Math.Min(50, FootprintPriceStepTicks))));
                        int next = Math.Max(0, Math.Min(FpqStepVals.Length - 1, idx + (up ? 1 : -1)));
                        // Reaching index 0 only re-enables auto; FootprintPriceStepTicks keeps its
                        // previous value.
                        if (next == 0) { FootprintPriceStepAuto = true; }
                        else { FootprintPriceStepAuto = false; FootprintPriceStepTicks = FpqStepVals[next]; }
                        return true;
                    }
                // Actions 240-244 are delegated to the VtQp step helpers, which receive the
                // direction and a null third argument.
                case 240: VtQpStepSession(true, up, null); return true;
                case 241: VtQpStepSession(false, up, null); return true;
                case 242: VtQpStepInt(0, up, null); return true;
                case 243: VtQpStepInt(1, up, null); return true;
                case 244: VtQpStepInt(3, up, null); return true;
            }
            return false;
        }

        /// <summary>
        /// Arms hold-to-repeat only when the first item under the cursor is a stepper's DEC or INC
        /// segment; any other hit, or a centre-segment hit, returns without arming.
        /// </summary>
        internal void FpqHandleMouseDown(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (_removed || e == null) return;
                // HOLD-TO-CLIMB: only stepper chips. Timer arms on DOWN, cancels on UP.
                if (!_fpqOpen) return;
                if (!IsModuleActive(FootprintQuickPanelEnabled, ComponentRegistry.ComponentRule.Level1)) return;
                List<(Rectangle r, int act, int seg)> it = _fpqItems;
                if (it == null) return;
                for (int i = 0; i < it.Count; i++)
                {
                    if (!it[i].r.Contains(e.X, e.Y)) continue;
                    int act = it[i].act;
                    if (it[i].seg == 2) return;                 // centre segment reserved for typed prompt
                    if (!FpqIsStepperAct(act)) return;
                    // Resets the tick count and fired flag so each hold starts at the first step
                    // multiplier.
                    _fpqHoldAct = act; _fpqHoldUp = (it[i].seg == 1); _fpqHoldFired = false; _fpqHoldTicks = 0;
                    // First repeat fires after 420 ms, then every 90 ms, until mouse-up or
                    // disposal stops it.
                    if (_fpqHoldTimer == null) _fpqHoldTimer = new System.Threading.Timer(new System.Threading.TimerCallback(FpqHoldTick), null, 420, 90);
                    else _fpqHoldTimer.Change(420, 90);
                    return;
                }
            }
            catch { }
        }
        /// <summary>
        /// Does nothing unless a hold is armed, so ordinary clicks never set the swallow flag.
        /// </summary>
        internal void FpqHandleMouseUp()
        {
            try
            {
                if (_fpqHoldAct == 0) return;
                _fpqHoldAct = 0;
                // Stops the timer without disposing it, so the next mouse-down can re-arm it with
                // Change.
                try { _fpqHoldTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); } catch { }
                if (_fpqHoldFired) _fpqSwallowClick = true;   // eat the click that ends the climb
                _fpqHoldFired = false;
            }
            catch { }
        }
        /// <summary>
        /// Runs on a thread-pool thread from the timer. The action is read once, so a mouse-up that
        /// clears _fpqHoldAct stops repeats from the next tick on.
        /// </summary>
        private void FpqHoldTick(object _)
        {
            try
            {
                int act = _fpqHoldAct;
                if (act == 0 || _removed) return;
                // The tick counter is incremented after it is read, so the first tick passes 0 to
                // OvHoldStepMult.
                int climbMult = OvHoldStepMult(_fpqHoldTicks++);
                // If the action turns out not to be a stepper, the hold is cancelled through the
                // normal mouse-up path.
                for (int s = 0; s < climbMult; s++) if (!FpqApplyStepper(act, _fpqHoldUp)) { FpqHandleMouseUp(); return; }
                // Marks the hold as productive; without this, the click ending the hold would
                // apply one extra single step in FpqHandleClick.
                _fpqHoldFired = true;
                try { InvalidateSettingsCache(); } catch { }
                try { Refresh(); } catch { }   // value label repaints every tick
            }
            catch { }
        }
        internal void FpqDisposeHoldTimer()
        {
            // Clearing the action first makes a tick already in flight return early instead of
            // stepping.
            try { _fpqHoldAct = 0; _fpqHoldTimer?.Dispose(); } catch { }
            _fpqHoldTimer = null;
        }

        /// <summary>
        /// Finds the first panel item under the cursor, or -1 when the panel is closed or nothing
        /// is hit.
        /// </summary>
        internal void QhTrackFp(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            if (e == null) return;
            List<(Rectangle r, int act, int seg)> it = _fpqItems;
            int hovAct = -1;
            if (_fpqOpen && it != null)
            {
                for (int i = 0; i < it.Count; i++)
                    if (it[i].r.Contains(e.X, e.Y)) { hovAct = it[i].act; break; }
            }
            // Hover is reported for a hit item, or when _qhDom is false, which includes reporting
            // -1.
            if (hovAct >= 0 || !_qhDom) QhHover(hovAct, false, e);
        }

        /// <summary>
        /// Returns true when the click was consumed by the panel. Order matters: the swallow check
        /// runs before the button check, so the click ending a hold is eaten wherever it lands.
        /// </summary>
        internal bool FpqHandleClick(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (!IsModuleActive(FootprintQuickPanelEnabled, ComponentRegistry.ComponentRule.Level1)) return false;
                if (_fpqSwallowClick)
                {
                    _fpqSwallowClick = false;
                    e.Handled = true;
                    return true;
                }
                Rectangle br = _fpqBtnRect;
                if (br.Width > 0 && br.Contains(e.X, e.Y))
                {
                    // The toggle button flips the panel; clearing _fpqItems stops later clicks
                    // from hitting rectangles from the previous layout.
                    _fpqOpen = !_fpqOpen;
                    if (_fpqOpen) OvMenuClaim(2);
                    _fpqItems = null;
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }
                // With the panel closed, only the button is clickable, and other clicks pass to
                // the chart.
                if (!_fpqOpen) return false;
                List<(Rectangle r, int act, int seg)> it = _fpqItems;
                if (it != null)
                {
                    for (int i = 0; i < it.Count; i++)
                    {
                        if (!it[i].r.Contains(e.X, e.Y)) continue;
                        int act = it[i].act;
                        // PRECISION CHIP: stepper rows have DEC | INC | centre hit
                        // segments. Segment 2 (centre) opens the typed prompt.
                        // Segments 0/1 step exactly once.
                        if (it[i].seg == 2 && FpqIsStepperAct(act))
                        {
                            FpqAskTyped(act);
                            e.Handled = true;
                            return true;
                        }
                        // Known items keep the panel open; the default case closes it.
                        bool keepOpen = true;
                        switch (act)
                        {
                            case 1: FootprintClusterEnabled = !FootprintClusterEnabled; break;
                            case 2: ShowPocHighlight = !ShowPocHighlight; break;
                            case 4: FootprintShowVolumeOnBar = !FootprintShowVolumeOnBar; break;
                            case 5: FootprintShowDeltaOnBar = !FootprintShowDeltaOnBar; break;
                            case 8: FootprintDeltaShadowEnabled = !FootprintDeltaShadowEnabled; break;
                            case 9: BarStatsGridEnabled = !BarStatsGridEnabled; break;
                            case 301: PowerTradeShowMarkers = !PowerTradeShowMarkers; break;
                            case 302: AggressionBucketShowOnChart = !AggressionBucketShowOnChart; break;
                            case 303: AbsorptionShowOnChart = !AbsorptionShowOnChart; break;
                            case 304: FootprintStackedZoneExtendEnabled = !FootprintStackedZoneExtendEnabled; break;
                            case 305: FootprintPocExtendEnabled = !FootprintPocExtendEnabled; break;
                            case 306: FootprintUnfinishedAuctionShow = !FootprintUnfinishedAuctionShow; break;
                            case 307: BarPocEnabled = !BarPocEnabled; break;
                            case 308: RangeProfileEnabled = !RangeProfileEnabled; break;
                            case 311: RangeProfileLvnBands = !RangeProfileLvnBands; break;
                            case 312: ZeroPrintEnabled = !ZeroPrintEnabled; break;
                            case 320: VolumeShelfEnabled = !VolumeShelfEnabled; break;
                            case 313: ReloadMarkersEnabled = !ReloadMarkersEnabled; break;
                            case 314: BarStatsShowTapeSpeed = !BarStatsShowTapeSpeed; break;
                            case 315: BTLaneStackingEnabled = !BTLaneStackingEnabled; break;
                            case 316: BTAdaptiveApplyToMarkers = !BTAdaptiveApplyToMarkers; break;
                            case 319: BigTradeImportanceLodEnabled = !BigTradeImportanceLodEnabled; break;
                            case 341: BigTradeBubbleSplit = !BigTradeBubbleSplit; break;
                            case 340: BigTradeListEnabled = !BigTradeListEnabled; break;
                            case 317: BarStatsTapeVolBackdrop = !BarStatsTapeVolBackdrop; break;
                            case 318: RangeProfileTapeHistogram = !RangeProfileTapeHistogram; break;
                            case 321: TapeMeterVerticalEnabled = !TapeMeterVerticalEnabled; break;
                            case 309: BidAskWallsEnabled = !BidAskWallsEnabled; break;
                            case 310: OverlayLegendEnabled = !OverlayLegendEnabled; break;
                            case 330: case 331: case 332: case 333: case 334: case 335:   // sub-panel expand/collapse
                                // Flips collapse bit act-330: 332 toggles bit 2 (value 4) of
                                // QuickPanelCollapsedMask.
                                QuickPanelCollapsedMask ^= (1 << (act - 330)); break;
                            case 351: VtQpToggle(1); break;
                            case 352: VtQpToggle(2); break;
                            case 353: VtQpToggle(3); break;
                            case 354: VtQpToggleSessionAuto(); break;
                            // Stores the click time in _fpqActFlashTk after requesting the
                            // rebuild.
                            case 355: VtQpRebuildProfile(); _fpqActFlashTk = DateTime.UtcNow.Ticks; break;          // ↻ rebuild
                            case 356: VtQpToggle(4); break;
                            case 240: case 241: case 242: case 243: case 244:
                                FpqApplyStepper(act, it[i].seg == 1); break;
                            // ---- settings-menu submenu controls (instant, menu stays open) ----
                            case 100: _fpqStyleOpen ^= 1;   break;
                            case 101: _fpqStyleOpen ^= 2;   break;
                            // Row 108 uses RP_VK_SHIFT as its open-state bit in _fpqStyleOpen,
                            // alongside bits 1, 2 and 8.
                            case 108: _fpqStyleOpen ^= RP_VK_SHIFT;   break;
                            case 103: _fpqStyleOpen ^= 8;   break;
                            case 104: _fpqTapeOpen ^= 1; break;
                            case 105: _fpqTapeOpen ^= 2; break;
                            case 106: _fpqTapeOpen ^= 4; break;
                            case 107: _fpqTapeOpen ^= 8; break;
                            case 130: _fpqTapeOpen ^= RP_VK_SHIFT; break;
                            // Option rows carry the chosen option index in seg, clamped to that
                            // option list's range.
                            case 200: FootprintBarStyle = Math.Max(0, Math.Min(6, it[i].seg)); break;
                            case 201: FootprintColorScheme = Math.Max(0, Math.Min(9, it[i].seg)); break;
                            case 204: BarStatsTapeMeterData = Math.Max(0, Math.Min(7, it[i].seg)); break;
                            case 205: BarStatsTapeSpeedStyle = Math.Max(0, Math.Min(2, it[i].seg)); break;
                            // Segment 0 turns smoothing off by zeroing the period. Segment 1 or 2
                            // selects type 0 or 1 and restores period 20 if the period was below
                            // 2: from period 0, seg 2 gives type 1, period 20.
                            case 206: if (it[i].seg <= 0) BarStatsTapeControlPeriod = 0; else { BarStatsTapeControlType = it[i].seg == 2 ? 1 : 0; if (BarStatsTapeControlPeriod < 2) BarStatsTapeControlPeriod = 20; } break;
                            case 209: case 210: case 211: case 212: case 214:
                            case 215: case 216: case 217: case 218: case 219:
                            case 220: case 221: case 222: case 223: case 224:
                            case 225: case 226: case 227:
                                // A DEC or INC click on a stepper applies exactly one step; centre
                                // clicks were handled above.
                                FpqApplyStepper(act, it[i].seg == 1); break;
                            // Segments 0..5 map to presets 1..6.
                            case 230: ApplySymbolPresetCore(Math.Max(1, Math.Min(6, it[i].seg + 1))); break;
                            case 207: TapeHotAlertMode = Math.Max(0, Math.Min(2, it[i].seg)); break;
                            case 208: WideCandleOverlayStyle = Math.Max(0, Math.Min(7, it[i].seg)); break;
                            case 202:
                                // Segment 0 selects auto step; segments 1..50 set a fixed tick
                                // step of that size.
                                if (it[i].seg <= 0) { FootprintPriceStepAuto = true; }
                                else { FootprintPriceStepAuto = false; FootprintPriceStepTicks = Math.Max(1, Math.Min(50, it[i].seg)); }
                                break;
                            case 203:
                                // Segment 0 hides the value area; segments 1..3 show it with
                                // styles 0..2.
                                if (it[i].seg <= 0) { FootprintShowValueArea = false; }
                                else { FootprintShowValueArea = true; FootprintValueAreaStyle = Math.Max(0, Math.Min(2, it[i].seg - 1)); }
                                break;
                            default: keepOpen = false; break;
                        }
                        // Top-menu options (1-9) and settings rows (>= 200) invalidate the settings cache.
                        if ((act >= 1 && act <= 9) || act >= 200)
                        { try { InvalidateSettingsCache(); } catch { } }
                        // Toolbar clicks stay in place so the last panel state remains visible;
                        // unknown items close the panel.
                        if (!keepOpen) { _fpqOpen = false; _fpqItems = null; }
                        // Every hit item, even an unknown one, consumes the click and triggers a
                        // repaint.
                        e.Handled = true;
                        try { Refresh(); } catch { }
                        return true;
                    }
                }
                // A click inside the open panel's area but on no item is not consumed.
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns true when the wheel was over a wheel zone; only actions 209-214 change a value,
        /// but any hit zone consumes the event and invalidates the cache.
        /// </summary>
        internal bool FpqHandleWheel(TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (!_fpqOpen || e == null || e.Delta == 0) return false;
                if (!IsModuleActive(FootprintQuickPanelEnabled, ComponentRegistry.ComponentRule.Level1)) return false;
                List<(Rectangle r, int act)> zones = _fpqWheelZones;
                if (zones == null) return false;
                for (int z = 0; z < zones.Count; z++)
                {
                    if (!zones[z].r.Contains(e.X, e.Y)) continue;
                    // Each wheel notch (Delta/120) steps once; a sub-notch delta
                    // (touchpad) still steps once in its direction.
                    int notches = e.Delta / 120;
                    if (notches == 0) notches = e.Delta > 0 ? 1 : -1;
                    bool up = notches > 0;
                    // Example: Delta 360 gives 3 steps up, and Delta -60 gives one step down.
                    for (int n = Math.Abs(notches); n > 0; n--)
                    switch (zones[z].act)
                    {
                        case 209: BarStatsTapeControlPeriod = FpqStepPeriod(BarStatsTapeControlPeriod, up); break;
                        case 210: PowerTradeMinTotalVolume = Math.Max(1, Math.Min(ServerBufMaxTicks, PowerTradeMinTotalVolume + (up ? 1 : -1))); break;
                        case 211: AggressionBucketMinVolume = Math.Max(1, Math.Min(ServerBufMaxTicks, AggressionBucketMinVolume + (up ? 1 : -1))); break;
                        case 212: AbsorptionMinVolume = Math.Max(1, Math.Min(50000, AbsorptionMinVolume + (up ? 1 : -1))); break;
                        case 214: PowerTradeDisplayWindowBars = OvStepDisplayBars(PowerTradeDisplayWindowBars, up); break;
                    }
                    try { InvalidateSettingsCache(); } catch { }   // value changed visibly
                    e.Handled = true;
                    try { Refresh(); } catch { }
                    return true;
                }
                return false;
            }
            catch { return false; }
        }
    }
}
