/*
 * Hosts the order-book ladder in its own top-level window, which runs on a dedicated STA thread
 * with its own message loop, and records snapshots to a per-symbol CSV file that can later be
 * replayed. On each chart tick, DomWinChartTick rebuilds a scalar settings snapshot from the input
 * parameters, publishes it to _domWinCfg, and then calls DomWinEnsure to create the window or
 * re-adopt one. All work on the form is posted to its thread with BeginInvoke. When the indicator
 * closes, the window is parked in a static list keyed by chart so that the next instance for that
 * chart can take it over, rather than the window being torn down. The recording writer opens
 * lazily on the first row and is reset by CloseDomRecording.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Mail;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Windows.Forms;
    using TradingPlatform.BusinessLayer;
    using TradingPlatform.BusinessLayer.Utils;
    using File = global::System.IO.File;
    using Path = global::System.IO.Path;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// DomWinBuildCfg reads these inputs again on every chart tick, so a changed value reaches
        /// the window on the next tick without the window being restarted.
        /// </summary>
        [InputParameter("Bid/ask walls", 2010)] public bool BidAskWallsEnabled = false;
        [InputParameter("DOM ladder width (px)", 2011, 160, 520, 20, 0)] public int DomLadderWidthPx = 260;
        [InputParameter("DOM ladder window (ticks)", 2012, 50, 1000, 50, 0)] public int DomLadderWindowTicks = 200;
        [InputParameter("DOM ticks per row", 2013, 1, 50, 1, 0)] public int DomLadderRowsPerTick = 1;
        [InputParameter("DOM add/pull window (sec)", 2014, 1, 30, 1, 0)] public int DomAddPullWindowSec = 10;
        [InputParameter("DOM large lot multiple", 2015, 1.5, 20, 0.5, 1)] public double DomLargeLotMult = 3.0;
        [InputParameter("DOM power meter", 2016)] public bool DomPowerMeter = false;
        [InputParameter("DOM power meter window (sec)", 2017, 5, 200, 5, 0)] public int DomPowerMeterSec = 30;
        [InputParameter("DOM column: cumulative depth", 2018)] public bool DomColCumulative = false;
        [InputParameter("DOM column: trades", 2019)] public bool DomColTrades = false;
        [InputParameter("DOM column: imbalance", 2020)] public bool DomColImbalance = false;
        [InputParameter("DOM column: orders", 2021)] public bool DomColOrders = false;
        [InputParameter("DOM column: recent volume", 2022)] public bool DomColRecent = false;
        [InputParameter("DOM column: last traded quantity", 2023)] public bool DomColLtq = false;
        [InputParameter("DOM column: volume profile sides", 2024)] public bool DomColVpSides = false;
        [InputParameter("DOM column: volume profile delta", 2025)] public bool DomColVpDelta = false;
        [InputParameter("DOM column: volume profile total", 2026)] public bool DomColVpTotal = false;
        [InputParameter("DOM column: notes", 2027)] public bool DomColNotes = false;
        [InputParameter("DOM column: changes", 2028)] public bool DomColChanges = false;
        [InputParameter("DOM column: P/L ticks", 2029)] public bool DomColPnlTicks = false;
        [InputParameter("DOM column: add/pull split", 2030)] public bool DomColAddPullSplit = false;
        [InputParameter("DOM column order", 2031)] public string DomColumnOrder = "";
        [InputParameter("DOM column widths", 2032)] public string DomColumnWidths = "";
        [InputParameter("DOM absorption chips", 2033)] public bool DomAbsorptionChips = false;
        [InputParameter("DOM absorption chip min fill", 2034, 0, 100000, 1, 0)] public int DomAbsChipMinFill = 0;
        [InputParameter("DOM iceberg min refills", 2035, 1, 100, 1, 0)] public int DomIcebergMinRefills = 3;
        [InputParameter("DOM iceberg row", 2036)] public bool DomIceRow = false;
        /// <summary>
        /// The stored value is the option index: 0 selects Ratio and 1 selects Difference.
        /// DomWinBuildCfg copies it through unclamped.
        /// </summary>
        [InputParameter("DOM imbalance formula", 2037, int.MinValue, int.MaxValue, 0.01, 2, new object[] { "Ratio", 0, "Difference", 1 })] public int DomImbalanceFormula = 0;
        [InputParameter("DOM imbalance levels", 2038, 1, 50, 1, 0)] public int DomImbalanceTopN = 10;
        [InputParameter("DOM depth as percent", 2039)] public bool DomDepthAsPercent = false;
        [InputParameter("DOM queue boxes", 2040)] public bool DomQueueBoxes = false;
        [InputParameter("DOM recent reset (ms, 0=off)", 2041, 0, 600000, 1000, 0)] public int DomRecentResetMs = 0;
        [InputParameter("DOM recent: keep until retraded", 2042)] public bool DomRecentKeepUntilRetrade = false;
        [InputParameter("DOM recent: show previous", 2043)] public bool DomRecentShowPrev = false;
        [InputParameter("DOM recent fill segments", 2044)] public bool DomRecentFillSegments = false;
        [InputParameter("DOM reset recent on position change", 2045)] public bool DomResetRecentOnPosition = false;
        [InputParameter("DOM reset recent on recenter", 2046)] public bool DomResetRecentOnRecenter = false;
        [InputParameter("DOM volatility fade (ms)", 2047, 0, 60000, 100, 0)] public int DomVolatilityFadeMs = 0;
        [InputParameter("DOM pulls: split sides", 2048)] public bool DomDelSides = false;
        [InputParameter("DOM pulls: apart", 2049)] public bool DomDelApart = false;
        [InputParameter("DOM pulls: reset on move", 2050)] public bool DomDelResetOnMove = false;
        [InputParameter("DOM pull flash (ms)", 2051, 0, 5000, 100, 0)] public int DomDelFlashMs = 1000;
        [InputParameter("DOM book +/- levels", 2052, 0, 1000, 1, 0)] public int DomBookPmLevels = 0;
        [InputParameter("DOM +/- split", 2053)] public bool DomPmSplit = false;
        [InputParameter("DOM bar full width (lots, 0=auto)", 2054, 0, 100000, 1, 0)] public int DomBarFullWidthLots = 0;
        [InputParameter("DOM cost (lots)", 2055, 0, 100000, 1, 0)] public int DomCostLots = 0;
        [InputParameter("DOM judgment line", 2056)] public bool DomJudgmentLine = false;
        [InputParameter("DOM session OHL row", 2057)] public bool DomSessionOhlRow = false;
        [InputParameter("DOM session VWAP line", 2058)] public bool DomSessionVwapLine = false;
        [InputParameter("DOM position average line", 2059)] public bool DomPosAvgLine = false;
        [InputParameter("DOM position SL/TP lines", 2060)] public bool DomPosSlTpLines = false;
        [InputParameter("DOM position P/L ticks", 2061)] public bool DomPosPnlTicks = false;
        [InputParameter("DOM tape alert size (0=off)", 2062, 0, 100000, 1, 0)] public int DomTapeAlertSize = 0;
        [InputParameter("DOM tape alert sound", 2063)] public bool DomTapeAlertSound = false;
        [InputParameter("DOM tape sweep levels (0=off)", 2064, 0, 100, 1, 0)] public int DomTapeSweepLevels = 0;
        [InputParameter("DOM tape sweep window (ms)", 2065, 50, 5000, 50, 0)] public int DomTapeSweepMs = 250;
        [InputParameter("DOM tape dial", 2066)] public bool DomTapeDial = false;
        [InputParameter("DOM tape dial window (sec)", 2067, 1, 30, 1, 0)] public int DomTapeDialSec = 10;
        [InputParameter("DOM window row height (px)", 2068, 10, 40, 1, 0)] public int DomWindowRowHeightPx = 16;
        [InputParameter("DOM window font size (pt)", 2069, 6, 16, 1, 0)] public int DomWindowFontPt = 9;
        [InputParameter("DOM window recenter distance (ticks)", 2070, 1, 200, 1, 0)] public int DomWindowRecenterTicks = 20;
        [InputParameter("DOM window scroll step (ticks)", 2071, 1, 50, 1, 0)] public int DomWindowScrollTicks = 5;
        [InputParameter("DOM window min depth highlight", 2072, 0, 1000000, 1, 0)] public int DomWindowMinDepthHighlight = 0;
        [InputParameter("DOM window auto recenter", 2073)] public bool DomWindowAutoRecenter = true;
        [InputParameter("DOM window recenter hold", 2074)] public bool DomWindowRecenterHold = false;
        [InputParameter("DOM window always on top", 2075)] public bool DomWindowAlwaysOnTop = false;
        [InputParameter("DOM window previous center line", 2076)] public bool DomWindowPrevCenterLine = false;
        [InputParameter("DOM window theoretical price line", 2077)] public bool DomWindowTheoLine = false;
        [InputParameter("DOM window net position", 2078)] public bool DomWindowNetPosition = false;
        [InputParameter("DOM window cell notes", 2079)] public bool DomWindowCellNotes = false;
        [InputParameter("DOM window custom title", 2080)] public bool DomWindowCustomTitle = false;
        [InputParameter("DOM window title shows change", 2081)] public bool DomWindowTitleChange = false;
        [InputParameter("DOM window snap targets", 2082, 0, 2, 1, 0)] public int DomWindowSnapTargets = 0;
        [InputParameter("DOM window last price color", 2083)] public Color DomWindowLastPriceColor = Color.FromArgb(255, 255, 200, 80);
        /// <summary>
        /// This value is only declared here; the window's bounds are saved through the form's
        /// SaveBoundsIfMoved.
        /// </summary>
        [InputParameter("DOM window bounds", 2084)] public string DomWindowBounds = "";
        [InputParameter("DOM window tape width (px, 0=auto)", 2085, 0, 2000, 10, 0)] public int DomWindowTapeWidthPx = 0;
        [InputParameter("DOM window flow width (px, 0=auto)", 2086, 0, 2000, 10, 0)] public int DomWindowFlowWidthPx = 0;
        [InputParameter("DOM window flow minutes", 2087, 1, 10, 1, 0)] public int DomWindowFlowMinutes = 3;
        [InputParameter("DOM flow trade markers", 2088)] public bool DomFlowTradeMarkers = true;
        [InputParameter("DOM flow last price line", 2089)] public bool DomFlowLastLine = true;
        [InputParameter("DOM flow best bid/ask lines", 2090)] public bool DomFlowBboLines = true;
        [InputParameter("DOM flow volume bars", 2091)] public bool DomFlowVolumeBars = false;
        [InputParameter("DOM flow split trade dots", 2092)] public bool DomFlowDotSplit = false;
        [InputParameter("DOM flow group trade dots", 2093)] public bool DomFlowDotGroup = false;
        [InputParameter("DOM flow marker max size (px)", 2094, 6, 28, 1, 0)] public int DomFlowMarkerMaxPx = 14;
        [InputParameter("DOM flow marker scale", 2095, 0, 100000, 1, 0)] public int DomFlowMarkerScale = 0;
        [InputParameter("DOM flow min trade size", 2096, 0, 50, 1, 0)] public int DomFlowMinTradeSize = 0;
        [InputParameter("DOM flow heat style", 2097, 0, 1, 1, 0)] public int DomFlowHeatStyle = 0;
        [InputParameter("DOM flow heat log scale", 2098, 0, 1, 1, 0)] public int DomFlowHeatScale = 0;
        [InputParameter("DOM flow heat bichrome", 2099)] public bool DomFlowHeatBichrome = false;
        /// <summary>
        /// The value 1 turns on FlowHeatFixedRange in the settings snapshot, and any other value
        /// leaves it off.
        /// </summary>
        [InputParameter("DOM flow heat fixed range", 2100, 0, 1, 1, 0)] public int DomFlowHeatColorMode = 0;
        [InputParameter("DOM flow heat fixed min", 2101, 0, 10000, 1, 0)] public int DomFlowHeatFixedMin = 0;
        [InputParameter("DOM flow heat fixed max", 2102, 1, 100000, 10, 0)] public int DomFlowHeatFixedMax = 100;
        [InputParameter("DOM flow heat lower percentile", 2103, 0, 80, 5, 0)] public int DomFlowHeatLowerPct = 0;
        [InputParameter("DOM flow heat upper percentile", 2104, 80, 100, 5, 0)] public int DomFlowHeatUpperPct = 95;
        /// <summary>
        /// DomFlowLookKeepOnce sets this to true after its first run, so its style adjustment is
        /// applied only once.
        /// </summary>
        [InputParameter("DOM flow look kept", 2105)] public bool DomFlowLookKept = false;
        [InputParameter("DOM flow equalizer open", 2106)] public bool DomFlowEqOpen = false;
        /// <summary>
        /// In this file it caps TapeDialSec at 30 seconds and also serves as a colour channel value
        /// in theme 0.
        /// </summary>
        internal const int LifecycleLookback = 30;
        /// <summary>
        /// In this file it caps DelFlashMs at 5000 ms.
        /// </summary>
        internal const int ServerBufMaxTicks = 5000;
        /// <summary>
        /// This holds the settings most recently published by DomWinChartTick. ScpCheckAlertNow
        /// reads it, and DomWinCfgForPaint uses it as the source for the session tag and the change
        /// percentage.
        /// </summary>
        private DomWindowConfig _domWinCfg;
        /// <summary>
        /// This field is volatile because the window thread writes it in DomWinThreadMain while the
        /// chart thread reads it. A null value means no live window for this instance.
        /// </summary>
        private volatile DomWindowForm _domWinForm;
        /// <summary>
        /// DomWinEnsure sets this before the thread starts, so a non-null value also blocks a
        /// second start while the form is still being constructed.
        /// </summary>
        private Thread _domWinThread;
        /// <summary>
        /// The kill flag set by DomWinClose stops DomWinEnsure from ever creating or adopting a
        /// window again for this instance. The minimized flag is read once by the new thread before
        /// it shows the form.
        /// </summary>
        private bool _domWinFailed, _domWinKill, _domWinStartMin;
        private string _domWinFailReason = "";
        /// <summary>
        /// This gates new thread starts to one every 2 seconds. DomWinShow resets it to MinValue,
        /// so the next ensure may start a thread immediately.
        /// </summary>
        private DateTime _domWinRetryUtc;
        /// <summary>
        /// This is a process-wide timestamp in DateTime ticks, written with Volatile.Write by
        /// DomWinHandoverSeen.
        /// </summary>
        private static long s_domWinHandoverTk;
        private StreamWriter _domRecordingWriter;
        private string _domRecordingFilePath;
        /// <summary>
        /// This is set before the writer is opened, so a failed open is not retried until
        /// CloseDomRecording clears it.
        /// </summary>
        private bool _domRecordingInitialized;
        private int _domRecordedCount;

        /// <summary>
        /// Preset 1 turns on all seventeen flags. Preset 2 turns on twelve of them and leaves
        /// trades, the volume profile side and delta columns, changes and P/L ticks off. Any other
        /// value, such as 0, turns all seventeen off.
        /// </summary>
        private void DomApplyColumnPreset(int p)
        {
            bool r = p == 1;
            bool full = p == 2;
            DomColCumulative = r || full;
            DomColVolume = r || full;
            DomColTrades = r;
            DomColImbalance = r || full;
            DomColOrders = r || full;
            DomColRecent = r || full;
            DomColLtq = r || full;
            DomColVpSides = r;
            DomColVpDelta = r;
            DomColVpTotal = r || full;
            DomColNotes = r || full;
            DomColLevels = r || full;
            DomAbsorptionChips = r || full;
            DomColChanges = r;
            DomColPnlTicks = r;
            DomMyOrdersQueueEst = r || full;
            DomRecentFillSegments = r || full;
        }
        internal static void DomWinHandoverSeen()
        {
            // A failure here is swallowed, so callers never see an exception from this method.
            try { Volatile.Write(ref s_domWinHandoverTk, DateTime.UtcNow.Ticks); } catch { }
        }

        /// <summary>
        /// Hides the form and saves its settings on the form's own thread, then keeps it in the
        /// static park under this chart's key so a later instance for the same chart can adopt it;
        /// unadopted, it closes itself at the handover deadline. Returns false when nothing was parked, and the caller then closes the form instead.
        /// </summary>
        private bool DomWinParkForm(DomWindowForm f, Thread t)
        {
            try
            {
                // Only a live, visible window with a created handle can be parked, because the
                // snapshot and save steps must run on its message loop.
                if (f == null || f.IsDisposed || !f.IsHandleCreated || !f.Visible) return false;
                // The chart id is the park key. When it is unavailable, the resource default name
                // is used instead, so every chart without an id shares one slot.
                string key = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName(); long n = DateTime.UtcNow.Ticks;
                bool done = false;
                try
                {
                    // Capturing, hiding and committing the editors run on the form's thread, in
                    // that order, so the editor text and the client size are saved before the form
                    // is stored.
                    IAsyncResult ar = f.BeginInvoke(new Action(delegate
                    {
                        f.CaptureSnapshot(n);
                        f.Hide();
                        try { _ = DqNameCommit(DqName.Text); } catch { }
                        DQMValidSave();
                        DqSave();
                    }));
                    // This waits at most FpLadderFillMaxRows milliseconds for the posted work. If
                    // the wait times out, parking still goes ahead.
                    done = ar.AsyncWaitHandle.WaitOne(FpLadderFillMaxRows);
                }
                catch { return false; }
                // On a timeout, the park time is handed to the form with SetHandoverTicks instead.
                if (!done) f.SetHandoverTicks(n);
                // Forms that are replaced in the park are collected here and are stopped only
                // after the lock is released, so no call into a form is made while
                // s_domWinParkLock is held.
                var kills = new List<DomWindowForm>();
                lock (s_domWinParkLock)
                {
                    // The list is walked from the end so that RemoveAt does not shift the entries
                    // still to be visited. Disposed entries are pruned as a side effect.
                    for (int i = s_domWinPark.Count - 1; i >= 0; i--)
                    {
                        DomWindowItem p = s_domWinPark[i];
                        if (p.Form2 == null || p.Form2.IsDisposed) { s_domWinPark.RemoveAt(i); continue; }
                        // Each key keeps at most one parked form. An older form for the same chart
                        // is removed and queued for stopping, so the newest one wins.
                        if (string.Equals(p.Symbol2, key, StringComparison.Ordinal)) { kills.Add(p.Form2); s_domWinPark.RemoveAt(i); }
                    }
                    s_domWinPark.Add(new DomWindowItem { Symbol2 = key, Form2 = f, Thread2 = t, ParkedTicks = n });
                }
                // Each stop job is posted to its own form's thread. A form whose handle is already
                // gone throws on BeginInvoke, and that throw is ignored.
                foreach (DomWindowForm k in kills) { HostStopJob stopJob = new HostStopJob(); stopJob.Host = k; try { stopJob.Host.BeginInvoke(new Action(stopJob.Run)); } catch { } }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when a parked form for this chart was found and the show work was
        /// posted to it. The form and its thread then become this instance's window, and no new
        /// thread is started.
        /// </summary>
        private bool DomWinAdoptParked()
        {
            try
            {
                string key = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName();
                DomWindowItem got = null;
                lock (s_domWinParkLock)
                {
                    for (int i = s_domWinPark.Count - 1; i >= 0; i--)
                    {
                        DomWindowItem p = s_domWinPark[i];
                        // Entries without a handle are dropped as well as disposed ones, because
                        // BeginInvoke needs a handle.
                        if (p.Form2 == null || p.Form2.IsDisposed || !p.Form2.IsHandleCreated) { s_domWinPark.RemoveAt(i); continue; }
                        // The first match from the end of the list is the most recently parked
                        // entry. Later matches are left in place.
                        if (got == null && string.Equals(p.Symbol2, key, StringComparison.Ordinal)) { got = p; s_domWinPark.RemoveAt(i); }
                    }
                }
                if (got == null) return false;
                // The fields are assigned before the post, so a chart tick that runs meanwhile
                // sees a window and does not start another thread.
                DomWindowForm f = got.Form2; _domWinForm = f; _domWinThread = got.Thread2;
                // On the form's thread, the form is rebound to this instance first. The alert
                // check runs unless nT returns true for the chart key. Then the settings are
                // reapplied, the saved client size is restored, the ladder is recentred, and the
                // form is shown.
                try { f.BeginInvoke(new Action(delegate { f.AttachHost(this); if (!global::Resources.TextResources.nT(OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName())) ScpCheckAlertNow(); DqApply(0); try { DqCtSize = _ctSize; } catch { } DomWinCenterOnChartPrice(); f.Show(); })); }
                catch { _domWinForm = null; _domWinThread = null; return false; }
                return true;
            }
            catch { return false; }
        }

        private static void DomWinParkForget(DomWindowForm f)
        {
            try
            {
                lock (s_domWinParkLock)
                {
                    // This is a reference match, so only the given form's entry is removed, even
                    // when another form is parked under the same key.
                    for (int i = s_domWinPark.Count - 1; i >= 0; i--) if (ReferenceEquals(s_domWinPark[i].Form2, f)) s_domWinPark.RemoveAt(i);
                }
            }
            catch { }
        }

        private static event Action DomWinGlobalRecenter;

        /// <summary>
        /// This is the Win32 IsIconic function, which reports whether a window handle is minimized.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        internal static extern bool DomWinIsIconic(IntPtr hWnd);

        // Window-thread helpers of the park and show paths: the note and value editors are
        // committed and the bounds saved before parking; on show the tape alert baseline is
        // checked, a kept client size is restored and the ladder is recentred.
        private Size _ctSize;
        /// <summary>
        /// This returns null while no window exists, so DqName.Text in the park path throws, and
        /// that throw is caught there.
        /// </summary>
        private TextBox DqName => _domWinForm?.commandBox;
        /// <summary>
        /// A null text returns false without committing. Otherwise the form's text editor is
        /// committed and true is returned.
        /// </summary>
        private bool DqNameCommit(string text) { var f = _domWinForm; if (f == null || text == null) return false; f.CommitTextEditor(true); return true; }
        private void DQMValidSave() => _domWinForm?.CommitNumericEditor(true);
        /// <summary>
        /// The client size is stored in _ctSize before the bounds are saved, so the show and adopt
        /// paths can restore it later.
        /// </summary>
        private void DqSave() { var f = _domWinForm; if (f == null) return; _ctSize = f.ClientSize; f.SaveBoundsIfMoved(); }
        /// <summary>
        /// The setter ignores sizes with a zero or negative width or height. While _ctSize is still
        /// Size.Empty, for example before any park, restoring it leaves the form's size unchanged.
        /// </summary>
        private Size DqCtSize { get => _domWinForm?.ClientSize ?? Size.Empty; set { var f = _domWinForm; if (f != null && value.Width > 0 && value.Height > 0) f.ClientSize = value; } }
        /// <summary>
        /// The tape alert runs only when both a window and a published config exist and the alert
        /// size is above 0.
        /// </summary>
        private void ScpCheckAlertNow() { var f = _domWinForm; var cfg = _domWinCfg; if (f != null && cfg != null && cfg.TapeAlertSize > 0) DomWinTapeAlert(f, cfg); }
        private void DomWinCenterOnChartPrice() => _domWinForm?.RecenterWindow();

        /// <summary>True when the owned window is the DOM surface AND it has not failed.</summary>
        private bool DomWinSurface() => DomSurface == 0 && !_domWinFailed;

        /// <summary>Chart tick: in window mode publishes the settings and ensures the window, then
        /// returns true; otherwise hides a visible window and returns false.</summary>
        internal bool DomWinChartTick()
        {
            // When the surface setting is not 0, or the window has failed, the window is only
            // hidden, not closed, so switching back shows the same form.
            if (!DomWinSurface())
            {
                HideRequest hide = new HideRequest();
                hide.Host = _domWinForm;
                if (hide.Host != null && hide.Host.Visible)
                {
                    try { hide.Host.BeginInvoke(new Action(hide.Hide2)); } catch { }
                }
                return false;
            }
            // The symbol and tick size fall back to the default name and 0 if reading the symbol
            // throws. With a tick of 0, the session calculations below are skipped.
            string sym = global::Resources.TextResources.DefaultSymbolName(); double tick = 0.0;
            try { sym = Symbol?.Name ?? global::Resources.TextResources.DefaultSymbolName(); tick = Symbol?.TickSize ?? 0.0; }
            catch { }

            bool wallsOn = false;
            // The walls flag is the input gated by the module rule. If the check throws, walls
            // stay off.
            try { wallsOn = IsModuleActive(BidAskWallsEnabled, global::Trading.ComponentRegistry.ComponentRule.Level13); } catch { }
            _domWinCfg = DomWinBuildCfg(sym, tick, wallsOn);
            // The change percentage is marked present only when the symbol reports a non-NaN
            // value. Otherwise the snapshot keeps its default.
            try { if (Symbol?.ChangePercentage is double chg && !double.IsNaN(chg)) { _domWinCfg.ChangePercent = chg; _domWinCfg.HasChangePercent = true; } } catch { }
            try
            {
                DomSnapshot snapTmp = null;
                // The snapshot reference is taken under _domLock, and the session volume and
                // profile work then runs on that captured reference outside the lock.
                lock (_domLock) { snapTmp = _domSnap; }
                if (snapTmp != null && tick > 0.0)
                {
                    DlSessionVolume(tick, snapTmp);
                    DlProfile2(tick, snapTmp);
                }
                DomLevelsTick(tick);
                // The session tag is written onto the snapshot just published, with the default
                // name standing in when no tag exists yet.
                var mbCfg = _domWinCfg; if (mbCfg != null) mbCfg.SessionTag = _dlSessTag ?? global::Resources.TextResources.DefaultSymbolName();
            }
            catch { }
            // The window is ensured last, so a newly created form finds _domWinCfg already set.
            DomWinEnsure();
            return true;
        }

        /// <summary>Runs once: switches the heat style on when bichrome or a full upper percentile
        /// is set with the default style.</summary>
        private void DomFlowLookKeepOnce()
        {
            // Because the flag is set after the first run, a heat style that the user later sets
            // back to 0 is not switched again.
            if (DomFlowLookKept) return;
            // For example, with bichrome on, or with an upper percentile of 100, and style 0, the
            // style becomes 1. With style 1 already selected, nothing changes.
            if ((DomFlowHeatBichrome || DomFlowHeatUpperPct == 100) && DomFlowHeatStyle == 0) DomFlowHeatStyle = 1;
            DomFlowLookKept = true;
        }

        /// <summary>All-scalar settings snapshot from current state, published to _domWinCfg.</summary>
        private DomWindowConfig DomWinBuildCfg(string sym, double tick, bool wallsOn)
        {
            // The one-time style adjustment runs before the snapshot is read, so it shows up in
            // the first config built.
            DomFlowLookKeepOnce();
            // The diagnostics flag is also published to a static field on every build, shared by
            // all instances.
            s_domDiagSupport = DomDiagLog;
            // Most numeric inputs are clamped here, so the window never sees out-of-range values.
            // For example, the row height is limited to between 10 and SwingLegLookback, and the
            // flow heat upper percentile to between 80 and 100. The fixed heat maximum is forced
            // above the clamped minimum: a minimum of 50 with a maximum of 20 gives Max(51, 20) =
            // 51. The pulls-apart option applies only when split sides is off, and reset on move
            // only with cumulative pulls.
            return new DomWindowConfig
            {
                Symbol2 = sym,
                Tick = tick,
                Surface = DomSurface,
                a = Math.Max(10, Math.Min(SwingLegLookback, DomWindowRowHeightPx)),
                B = Math.Max(6, Math.Min(RP_VK_SHIFT, DomWindowFontPt)),
                b = DomWindowTheme,
                C = Math.Max(1, Math.Min(200, DomWindowRecenterTicks)),
                c = Math.Max(0, DomWindowMinDepthHighlight),
                D = Math.Max(1, Math.Min(50, DomWindowScrollTicks)),
                d = Math.Max(1, DomLadderRowsPerTick),
                E = Math.Max(1, Math.Min(50, DomImbalanceTopN)),
                e = Math.Max(5, Math.Min(TAPE_ROLL_CAP, DomPowerMeterSec)),
                F = Math.Max(5, Math.Min(MicroLogHeartbeatIntervalSec, DomTapeRows)),
                f = Math.Max(0, Math.Min(500, DomTapeGroupMs)),
                TapeMinSize = Math.Max(0, DomTapeMinSize),
                G = Math.Max(1, DomIcebergMinRefills),
                g = Math.Max(0, DomAbsChipMinFill),
                LargeLotMult = DomLargeLotMult,
                AutoRecenter = DomWindowAutoRecenter,
                PrevCenterLine = DomWindowPrevCenterLine,
                TheoLine = DomWindowTheoLine,
                AlwaysOnTop = DomWindowAlwaysOnTop,
                ColCumulative = DomColCumulative,
                ColVolume = DomColVolume,
                ColTrades = DomColTrades,
                ColImbalance = DomColImbalance,
                ColOrders = DomColOrders,
                v = DomColChanges,
                AbsorptionChips = DomAbsorptionChips,
                TapePanel = DomTapePanel,
                PowerMeter = DomPowerMeter,
                MyOrdersQueueEst = DomMyOrdersQueueEst,
                WallsOn = wallsOn,
                LastPriceColor = DomWindowLastPriceColor,
                H = DomColRecent,
                h = DomColLtq,
                I = DomColVpSides,
                i = DomColVpDelta,
                J = DomColVpTotal,
                j = DomColNotes,
                K = DomResetRecentOnPosition,
                k = DomResetRecentOnRecenter,
                VolatilityFadeMs = Math.Max(0, DomVolatilityFadeMs),
                RecentResetMs = Math.Max(0, DomRecentResetMs),
                l = DomColLevels,
                M = DomDepthAsPercent,
                m = DomTapeAlertSound,
                N = DomWindowTitleChange,
                ImbalanceFormula = DomImbalanceFormula,
                TapeSweepLevels = Math.Max(0, DomTapeSweepLevels),
                TapeSweepMs = Math.Max(50, DomTapeSweepMs),
                TapeAlertSize = Math.Max(0, DomTapeAlertSize),
                Profile2Minutes = Math.Max(0, DomProfile2Minutes),
                n = DomWindowNetPosition,
                L = DomJudgmentLine,
                CostLots = Math.Max(0, DomCostLots),
                o = DomPosAvgLine,
                P = DomPosSlTpLines,
                p = DomColPnlTicks,
                PosPnlTicks = DomPosPnlTicks,
                q = DomRecentKeepUntilRetrade,
                R = DomRecentShowPrev,
                r = DomRecentFillSegments,
                S = DomSessionOhlRow,
                s = DomDelCumulative,
                V = DomIceRow,
                T = DomDelApart && !DomDelSides,
                t = DomDelSides,
                DelCumResetSec = Math.Max(0, Math.Min(3600, DomDelCumResetSec)),
                BookPmLevels = Math.Max(0, Math.Min(1000, DomBookPmLevels)),
                U = DomDelCumulative && DomDelResetOnMove,
                u = DomPmSplit,
                DelFlashMs = Math.Max(0, Math.Min(ServerBufMaxTicks, DomDelFlashMs)),
                W = DomTapeDial,
                TapeDialSec = Math.Max(1, Math.Min(LifecycleLookback, DomTapeDialSec)),
                BarFullWidthLots = Math.Max(0, DomBarFullWidthLots),
                w = DomQueueBoxes && DomMboSegments,
                X = DomWindowFlowPanel,
                WindowFlowMinutes = Math.Max(1, Math.Min(10, DomWindowFlowMinutes)),
                FlowMarkersOn = DomFlowTradeMarkers,
                FlowMarkerMaxPx = Math.Max(6, Math.Min(28, DomFlowMarkerMaxPx)),
                FlowMinTradeSize = Math.Max(0, DomFlowMinTradeSize),
                FlowMarkerAccent = DomFlowLastLine,
                TrailVelocityValue = DomFlowBboLines,
                FlowMarkerScale = Math.Max(0, DomFlowMarkerScale),
                Z = DomDiagLog,
                z = DomColAddPullSplit,
                aA = DomSessionVwapLine,
                FlowHeatLogScale = DomFlowHeatScale == 1,
                FlowHeatRankBlend = DomFlowHeatBichrome,
                FlowHeatStyleIndex = DomFlowHeatStyle == 1 ? 1 : 0,
                FlowHeatFixedRange = DomFlowHeatColorMode == 1,
                FlowHeatFixedMin = Math.Max(0, Math.Min(10000, DomFlowHeatFixedMin)),
                FlowHeatFixedMax = Math.Max(Math.Max(0, Math.Min(10000, DomFlowHeatFixedMin)) + 1, Math.Min(100000, DomFlowHeatFixedMax)),
                FlowShowTotals = DomFlowVolumeBars,
                FlowSplitSides = DomFlowDotSplit,
                FlowShowLabels = DomFlowDotGroup,
                ad = DomWindowCellNotes,
                aE = DomWindowRecenterHold,
                FlowWidthPx = Math.Max(0, Math.Min(2000, DomWindowFlowWidthPx)),
                TapeWidthPx = Math.Max(0, Math.Min(2000, DomWindowTapeWidthPx)),
                FlowHeatLowerPct = Math.Max(0, Math.Min(80, DomFlowHeatLowerPct)),
                FlowHeatUpperPct = Math.Max(80, Math.Min(100, DomFlowHeatUpperPct)),
                Overlays = DomFlowEqOpen
            };
        }

        /// <summary>Paint-time settings snapshot: rebuilt from current state, with the session tag
        /// and change percentage carried from the published config. Null pub → null.</summary>
        internal DomWindowConfig DomWinCfgForPaint(DomWindowConfig pub)
        {
            // With no published config there is nothing to paint against, so null is returned
            // before any rebuild.
            if (pub == null) return null;
            // Rebuilding on every paint lets input changes show without waiting for the next chart
            // tick. The symbol, tick and walls values are kept from the published config because
            // they come from chart-thread reads.
            var cfg = DomWinBuildCfg(pub.Symbol2, pub.Tick, pub.WallsOn);
            cfg.SessionTag = pub.SessionTag;
            cfg.ChangePercent = pub.ChangePercent; cfg.HasChangePercent = pub.HasChangePercent;
            return cfg;
        }

        /// <summary>Create-if-missing: re-adopts a parked window for this chart before starting a
        /// new window thread.</summary>
        private void DomWinEnsure()
        {
            // Once the indicator is removed, or DomWinClose has run, no window is created or
            // adopted again.
            if (_removed || _domWinKill) return;
            // A disposed form counts as no form.
            { DomWindowForm stale = _domWinForm; if (stale != null && stale.IsDisposed) { _domWinForm = null; _domWinThread = null; } }
            // A live form, or a thread that has started but not yet assigned its form, blocks a
            // second start.
            if (_domWinForm != null || _domWinThread != null) return;
            // Adopting a parked window is tried before the 2-second gate, so a handover does not
            // wait for the gate.
            if (DomWinAdoptParked()) return;
            // At most one fresh-thread attempt every 2 seconds.
            if ((DateTime.UtcNow - _domWinRetryUtc).TotalSeconds < 2.0) return;
            _domWinRetryUtc = DateTime.UtcNow;
            try
            {
                // This consumes the minimized note for this chart before the thread starts, and
                // the thread reads the result once.
                _domWinStartMin = DomWinLeftMinimized();
                Thread th = new Thread(new ThreadStart(DomWinThreadMain)) { IsBackground = true, Name = global::Resources.TextResources.nt() };
                // Windows Forms needs a single-threaded apartment for the message loop run by
                // Application.Run.
                th.SetApartmentState(ApartmentState.STA);
                // The thread is stored before Start, so a concurrent ensure sees it and returns.
                _domWinThread = th;
                th.Start();
            }
            catch (Exception ex)
            {
                // Any exception while creating or starting the thread marks the window as failed,
                // which turns DomWinSurface false until DomWinShow clears it.
                _domWinThread = null;
                _domWinFailed = true;
                _domWinFailReason = ex.GetType().Name;
            }
        }

        /// <summary>Remembers per chart whether this chart's window was minimized when it closed,
        /// so a recreate within 10 minutes restores the minimized state. Not persisted.</summary>
        private void DomWinLeftNote(DomWindowForm f)
        {
            try
            {
                if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
                // The key is the chart id, or the default name when the id is unavailable,
                // matching the park key.
                bool min = DomWinIsIconic(f.Handle); string key = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName();
                lock (s_domWinLeftLock)
                {
                    // When the map reaches RP_VK_SHIFT entries, it is cleared completely rather
                    // than trimmed.
                    if (s_domWinLeft.Count >= RP_VK_SHIFT) s_domWinLeft.Clear();
                    s_domWinLeft[key] = (min, DateTime.UtcNow.Ticks);
                }
            }
            catch { }
        }
        private bool DomWinLeftMinimized()
        {
            try
            {
                string key = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName();
                lock (s_domWinLeftLock)
                {
                    if (!s_domWinLeft.TryGetValue(key, out var note)) return false;
                    // The note is removed when it is read, so it affects only the next window
                    // created.
                    s_domWinLeft.Remove(key);
                    // The note counts only when it recorded a minimized window and is at most
                    // 600,000,000 ticks old, which is 60 seconds. An older note starts the window
                    // in its normal state.
                    return note.Item1 && DateTime.UtcNow.Ticks - note.Item2 <= 600_000_000L; // stale -> normal
                }
            }
            catch { return false; }
        }

        private void DomWinThreadMain()
        {
            DomWindowForm f = null;
            try
            {
                f = new DomWindowForm(this);
                // The minimized state is set before Application.Run shows the form.
                if (_domWinStartMin) { try { f.WindowState = FormWindowState.Minimized; } catch { } }
                // The form is published before the message loop starts, so chart-thread callers
                // can post to it. It is not guaranteed that its handle exists yet.
                _domWinForm = f;
                // This blocks until the form closes, and the thread ends with it.
                Application.Run(f);
            }
            catch (Exception ex)
            {
                // The failure flags are set on the instance the form reports as its owner, and on
                // this instance when the form was never built.
                var own = f?.Owner() ?? this;
                own._domWinFailed = true;
                own._domWinFailReason = ex.GetType().Name;
            }
            finally
            {
                var me = Thread.CurrentThread;
                // Also clear the refs of the form's owning instance when it differs from this one.
                var parent = f?.Owner();
                if (parent != null && !ReferenceEquals(parent, this))
                {
                    if (ReferenceEquals(parent._domWinForm, f)) parent._domWinForm = null;
                    if (ReferenceEquals(parent._domWinThread, me)) parent._domWinThread = null;
                }
                // The fields are cleared only when they still refer to this form and this thread,
                // so a newer window assigned meanwhile is not wiped.
                if (f == null || ReferenceEquals(_domWinForm, f)) _domWinForm = null;
                if (ReferenceEquals(_domWinThread, me)) _domWinThread = null;
                // A closed form is dropped from the park by reference, so adoption never picks up
                // a form whose loop has ended.
                if (f != null) DomWinParkForget(f); // never leave a dead entry in the global park
            }
        }

        /// <summary>Shows the window (marshalled to its thread) and clears the failure state.</summary>
        internal void DomWinShow()
        {
            // Clearing the failure state lets DomWinSurface report true again, so the next chart
            // tick ensures a window.
            _domWinFailed = false;
            _domWinFailReason = global::Resources.TextResources.DefaultSymbolName();
            // Setting this to MinValue makes the 2-second retry gate in DomWinEnsure pass at once.
            _domWinRetryUtc = DateTime.MinValue;
            var f = _domWinForm;
            // When no form exists, only the flags are reset, and the next chart tick creates the
            // window.
            if (f == null) return;
            try { f.BeginInvoke(new Action(delegate { if (!global::Resources.TextResources.nT(OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName())) ScpCheckAlertNow(); DqApply(0); DqCtSize = _ctSize; DomWinCenterOnChartPrice(); f.Show(); })); } catch { }
        }

        /// <summary>Sets the kill flag and parks the window for this chart; when parking fails the
        /// window is closed on its own thread and the thread is joined.</summary>
        internal void DomWinClose()
        {
            // The kill flag is set first, so no chart tick can create or adopt a window while the
            // close is in progress.
            _domWinKill = true;
            var f = _domWinForm;
            var t = _domWinThread;
            // The minimized state is noted before parking, because parking hides the form.
            DomWinLeftNote(f);
            if (f != null && DomWinParkForm(f, t))
            { _domWinForm = null; _domWinThread = null; return; }
            if (f != null) { try { f.BeginInvoke(new Action(delegate { f.CloseOverlay(); })); } catch { } }
            // The join waits at most 2 seconds for the window thread to finish its message loop.
            if (t != null) { try { t.Join(2000); } catch { } }
        }

        /// <summary>User column widths.</summary>
        internal Dictionary<string, double> DomWinColumnWidths()
        {
            // If reading the input throws, null is passed to the parser.
            string s = null; try { s = DomColumnWidths; } catch { }
            return global::App.Licensing.WeightUtilities.ParseWeights(s);
        }
        /// <summary>
        /// This is read under _domLock and is false when no book exists yet.
        /// </summary>
        internal bool DomWinHasNewData() { lock (_domLock) { var b0 = _domBook; return b0 != null && b0.HasNewData; } }
        /// <summary>User column order (DomColKeysDefault as the reference key list).</summary>
        internal string[] DomWinColumnOrder() => global::App.Licensing.WeightUtilities.MergeOrderedKeys(DomColumnOrder, DomColKeysDefault);

        private void DomWinApply(int act)
        {
            // The settings cache is invalidated only when DqApply reports a change was applied.
            bool ok = DqApply(act);
            if (!ok) return;
            try { InvalidateSettingsCache(); } catch { }
        }
        /// <summary>
        /// Each colour channel is scaled by f and truncated, and alpha is kept. For example, (200,
        /// 100, 50) at 0.55 becomes (110, 55, 27).
        /// </summary>
        private static Color DomWinDark(Color c, double f) => Color.FromArgb(c.A, (int)(c.R * f), (int)(c.G * f), (int)(c.B * f));
        private static Palette DomWinPalette(int theme)
        {
            // Themes 1, 3, 4, 5 and 6 are fixed palettes. Every other value, including 0 and 2,
            // starts from the overlay colours.
            switch (theme)
            {
                case 1: return new Palette
                {
                    A = Color.FromArgb(247, 249, 252), a = Color.FromArgb(232, 236, 241),
                    B = Color.FromArgb(170, 182, 196), b = Color.FromArgb(28, 34, 44),
                    C = Color.FromArgb(80, 92, 106), c = Color.FromArgb(140, 150, 162),
                    D = Color.FromArgb(TG_TRAIL_N, 120, SpringMaxRecoverySec), d = Color.FromArgb(200, 130, 20),
                    H = Color.FromArgb(149, TAPE_ROLL_CAP, 210),
                    E = Color.FromArgb(214, 220, 229)
                };
                case 4: return new Palette
                {
                    A = Color.FromArgb(10, 14, 19), a = Color.FromArgb(TG_TRAIL_N, OvQuickBtnSize, 36),
                    E = Color.FromArgb(TG_TRAIL_N, DomFlowEqHeadH, 28),
                    B = Color.FromArgb(64, 73, 82), b = Color.FromArgb(233, 238, 241),
                    C = Color.FromArgb(DomFlowEqH, 178, 191), c = Color.FromArgb(114, 124, 134),
                    D = Color.FromArgb(69, 172, 156), d = Color.FromArgb(255, 200, 90),
                    e = Color.FromArgb(97, 106, 115),
                    H = OvMark,
                    dac = false
                };
                case 5: return new Palette
                {
                    A = Color.FromArgb(TG_TRAIL_N, DomSvaDiskCap, OvQuickBtnSize), a = Color.FromArgb(34, 27, 44),
                    E = Color.FromArgb(27, 19, 35),
                    B = Color.FromArgb(76, 67, 88), b = Color.FromArgb(238, 235, 243),
                    C = Color.FromArgb(181, 173, 192), c = Color.FromArgb(127, 118, 139),
                    D = Color.FromArgb(236, 146, 229), d = Color.FromArgb(255, 200, 90),
                    e = Color.FromArgb(108, 101, 117),
                    H = Color.FromArgb(0, 161, 154),
                    dac = false
                };
                case 6: return new Palette
                {
                    A = Color.FromArgb(OvQuickBtnSize, 11, 7), a = Color.FromArgb(44, 25, 20),
                    E = Color.FromArgb(35, TG_TRAIL_N, 14),
                    B = Color.FromArgb(89, 65, 59), b = Color.FromArgb(245, 234, 231),
                    C = Color.FromArgb(194, 171, 165), c = Color.FromArgb(141, 116, 109),
                    D = Color.FromArgb(255, 155, 80), d = Color.FromArgb(236, 232, 219),
                    e = Color.FromArgb(119, 100, 95),
                    H = OvMark,
                    dac = false
                };
                case 3: return new Palette
                {
                    A = Color.FromArgb(0, 0, 0), a = Color.FromArgb(20, 20, 20),
                    E = Color.FromArgb(RP_VK_SHIFT, RP_VK_SHIFT, RP_VK_SHIFT),
                    B = Color.FromArgb(58, 58, 58), b = Color.FromArgb(254, 168, 0),
                    C = Color.FromArgb(198, 131, 0), c = Color.FromArgb(152, 103, 8),
                    D = Color.FromArgb(96, 200, 255),
                    d = Color.FromArgb(236, 236, 236),
                    H = OvMark,
                    dac = true
                };
                default:
                {
                    var r = new Palette
                    {
                        A = OvSurfaceBot, a = OvSurfaceTop,
                        B = OvBorderDim,
                        b = OvTextPri,
                        C = OvTextSec,
                        c = OvTextMuted,
                        D = OvAccent,
                        d = OvWarn,
                        H = OvMark,
                        E = DomWinDark(OvSurfaceBot, 0.55)
                    };
                    // Theme 0 overrides the background colours with fixed values, and three
                    // palette colours come from QtThemeColor with the literal colour as the second
                    // argument. The next-to-last palette slot is then copied from the first of
                    // those three.
                    if (theme == 0)
                    {
                        r.A = Color.FromArgb(0, 0, 0);
                        r.a = Color.FromArgb(SwingLegLookback, 47, 58);
                        r.E = Color.FromArgb(8, 9, 11);
                        r.F = QtThemeColor(global::Resources.TextResources.nU(), Color.FromArgb(37, 46, 55));
                        r.g = QtThemeColor(global::Resources.TextResources.nu(), Color.FromArgb(14, 19, 24));
                        r.f = QtThemeColor(global::Resources.TextResources.nV(), Color.FromArgb(19, LifecycleLookback, SwingLegLookback));
                        r.G = r.F;
                    }
                    // Theme 2 keeps the overlay palette but passes five of its colours through
                    // QtThemeColor, with the current colour given as the second argument.
                    if (theme == 2)
                    {
                        r.E = QtThemeColor(global::Resources.TextResources.nU(), r.E);
                        r.a = QtThemeColor(global::Resources.TextResources.nv(), r.a);
                        r.B = QtThemeColor(global::Resources.TextResources.nW(), r.B);
                        r.D = QtThemeColor(global::Resources.TextResources.nw(), r.D);
                        r.d = QtThemeColor(global::Resources.TextResources.nX(), r.d);
                    }
                    return r;
                }
            }
        }

        // ---------- DOM local recording ----------
        /// <summary>Recording folder under the user profile; one CSV per chart symbol.</summary>
        private static string DomRecordingFolder
        {
            get
            {
                // The folder is built under the user profile from five resource path segments.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), global::Resources.TextResources.DU(), global::Resources.TextResources.JP(), global::Resources.TextResources.HR(), global::Resources.TextResources.Jp(), global::Resources.TextResources.nx());
            }
        }
        /// <summary>Appends one snapshot row to the symbol's recording file.</summary>
        internal void RecordDomSnapshot(global::App.Planning.IndicatorState snapshot)
        {
            if (snapshot == null) return;

            // skip rows without any DOM content
            if (snapshot.gpf == 0 && snapshot.gpi == 0 && snapshot.p <= 0 && snapshot.q <= 0) return;
            try
            {
                // The file opens lazily on the first row that has content, and a failed open
                // leaves the writer null, so every later row is dropped.
                EnsureDomRecordingWriter();
                if (_domRecordingWriter == null) return;
                var sb = new StringBuilder(256);
                // Fifteen columns are written using the invariant culture, in the order
                // LoadDomReplayCache parses them. The two boolean columns use one of two resource
                // strings, and the loader compares them against bu().
                sb.Append(snapshot.Time.ToString(global::Resources.TextResources.nY(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.BarIndex.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gpf.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gpg.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gph.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.P.ToString(global::Resources.TextResources.bV(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.p.ToString(global::Resources.TextResources.bQ(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gpi.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gpj.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.gpk ? global::Resources.TextResources.bu() : global::Resources.TextResources.aF()).Append(',');
                sb.Append(snapshot.gpl ? global::Resources.TextResources.bu() : global::Resources.TextResources.aF()).Append(',');
                sb.Append(snapshot.Q.ToString(global::Resources.TextResources.ca(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.q.ToString(global::Resources.TextResources.DG(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.R.ToString(global::Resources.TextResources.ca(), CultureInfo.InvariantCulture)).Append(',');
                sb.Append(snapshot.r.ToString(global::Resources.TextResources.bV(), CultureInfo.InvariantCulture));
                _domRecordingWriter.WriteLine(sb.ToString());
                // Each row is flushed at once, so the file stays readable while the indicator is
                // running.
                _domRecordingWriter.Flush();
                _domRecordedCount++;
            }
            catch { /* recording is best-effort, never break the indicator */ }
        }
        private void EnsureDomRecordingWriter()
        {
            if (_domRecordingInitialized) return;
            // The flag is set before the try block, so a failure is not retried on every row.
            _domRecordingInitialized = true;
            try
            {
                if (!Directory.Exists(DomRecordingFolder))
                    Directory.CreateDirectory(DomRecordingFolder);
                string symName = Symbol?.Name ?? global::Resources.TextResources.ny();
                symName = SafeFileName(symName);
                // The file name combines a resource prefix and suffix with the sanitised symbol
                // name, the same path that LoadDomReplayCache reads.
                _domRecordingFilePath = Path.Combine(DomRecordingFolder, global::Resources.TextResources.nZ() + symName + global::Resources.TextResources.jI());
                // The header is written only when the file is new. Otherwise rows are appended
                // after the existing content.
                bool createHeader = !File.Exists(_domRecordingFilePath);
                _domRecordingWriter = new StreamWriter(_domRecordingFilePath, append: true, encoding: Encoding.UTF8);
                if (createHeader)
                    _domRecordingWriter.WriteLine(global::Resources.TextResources.nz()); // header
            }
            catch
            {
                _domRecordingWriter = null;
            }
        }
        internal void CloseDomRecording()
        {
            try
            {
                _domRecordingWriter?.Flush();
                _domRecordingWriter?.Dispose();
            }
            catch { }
            _domRecordingWriter = null;
            // After a close, the next recorded row reopens the same file in append mode.
            _domRecordingInitialized = false; // reset so a reconnect appends rather than clobbers
        }
        /// <summary>Parses the symbol's recording into the replay cache (lazy, once). Rows that fail
        /// to parse are skipped.</summary>
        internal void LoadDomReplayCache()
        {
            if (_domReplayLoaded) return;
            // The flag is set first, so the file is read at most once per instance, even if
            // loading fails. A missing file leaves the cache empty.
            _domReplayLoaded = true;
            _domReplayCache = new Dictionary<long, DomReplayRecord>(16384);
            try
            {
                string symName = Symbol?.Name ?? global::Resources.TextResources.ny();
                symName = SafeFileName(symName);
                string filePath = Path.Combine(DomRecordingFolder, global::Resources.TextResources.nZ() + symName + global::Resources.TextResources.jI());
                if (!File.Exists(filePath)) return;
                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                for (int i = 1; i < lines.Length; i++) // row 0 = header
                {
                    string ln = lines[i];
                    if (string.IsNullOrWhiteSpace(ln)) continue;
                    string[] parts = ln.Split(',');
                    // Rows with fewer than 15 fields are skipped. Column 1 is never read back.
                    if (parts.Length < 15) continue;
                    try
                    {
                        var ts = DateTime.Parse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        // Rows are keyed by their timestamp rounded to the minute, so every row
                        // within the same minute maps to one key.
                        long key = RoundToMinuteTicks(ts);
                        var rec = new DomReplayRecord
                        {
                            Tick = int.Parse(parts[2], CultureInfo.InvariantCulture),
                            Metric1 = int.Parse(parts[3], CultureInfo.InvariantCulture),
                            Metric2 = int.Parse(parts[4], CultureInfo.InvariantCulture),
                            Price = double.Parse(parts[5], CultureInfo.InvariantCulture),
                            Volume = double.Parse(parts[6], CultureInfo.InvariantCulture),
                            Metric3 = int.Parse(parts[7], CultureInfo.InvariantCulture),
                            Metric4 = int.Parse(parts[8], CultureInfo.InvariantCulture),
                            IsBuy = parts[9] == global::Resources.TextResources.bu(),
                            IsSell = parts[10] == global::Resources.TextResources.bu(),
                            Bid = double.Parse(parts[11], CultureInfo.InvariantCulture),
                            Ask = double.Parse(parts[12], CultureInfo.InvariantCulture),
                            Last2 = double.Parse(parts[13], CultureInfo.InvariantCulture),
                            Metric5 = double.Parse(parts[14], CultureInfo.InvariantCulture),
                        };
                        _domReplayCache[key] = rec; // last write wins for a given minute
                    }
                    catch { /* malformed row — skip */ }
                }
            }
            catch { /* replay best-effort */ }
        }

    }

}
