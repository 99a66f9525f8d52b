/*
 * Draws three chart overlays and works out session windows. Volume shelves are horizontal lines
 * with compact volume chips, taken from tracked volume levels. VWAP is drawn with
 * standard-deviation bands. The main-session open and close times are resolved for the
 * session-level inputs. Each shelf draw first calls VsShelfJobDrain, which merges a finished
 * background ShelfJob into _vsLife and may start the next one. The draw then gates, ranks, caps
 * and labels those shelves, and also rebuilds the quantile bank _vsQ. Session lookups go
 * VtMainSessionUtc → VtMainSessionCore (per-date cache) → VtMainSessionCoreRaw. The raw lookup
 * reads the _vtCfg snapshot, which only VtConfig builds, so manual hours and the session-name
 * match take effect only after VtConfig has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using Contracts;
using Trading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        [InputParameter("Session levels", 2768)] public bool SessionLevelsEnabled;
        [InputParameter("Session levels: auto profile", 2769)] public bool SessionLevelsAutoProfile;
        /// <summary>
        /// Accepted range is 1 to 10, default 3; VtConfig clamps it to the same range again.
        /// </summary>
        [InputParameter("Session levels: days back", 2770, 1, 10, 1, 0)] public int SessionLevelsDaysBack = 3;
        [InputParameter("Session levels: extend lines", 2771)] public bool SessionLevelsExtendLines;
        [InputParameter("Session levels: show band", 2772)] public bool SessionLevelsShowBand = true;
        [InputParameter("Session levels: touch verdict", 2773)] public bool SessionLevelsTouchVerdict;
        /// <summary>
        /// Accepted range is 1 to 20 ticks; VtConfig clamps it again when it builds the snapshot.
        /// </summary>
        [InputParameter("Session levels: band ticks", 2774, 1, 20, 1, 0)] public int SessionLevelsBandTicks = 2;
        [InputParameter("Volume shelves: extend past touch", 2775)] public bool VolumeShelfExtendPastTouch;
        [InputParameter("VWAP bands: SD bands", 2776)] public bool VwapBandsShowSdBands = true;
        /// <summary>
        /// Accepted range is 1 to 5 pixels; DrawVwapBands clamps it again before building the pen.
        /// </summary>
        [InputParameter("VWAP bands: line width", 2777, 1, 5, 1, 0)] public int VwapBandsLineWidth = 1;
        /// <summary>
        /// Tracked shelves. The first key item is the shelf's anchor time in ticks; it sets the
        /// line's left end and drives the right-of-view and label-recency gates.
        /// </summary>
        private readonly Dictionary<(long, int), OrderFlowState> _vsLife = new Dictionary<(long, int), OrderFlowState>();
        /// <summary>
        /// Quantile bank of tracked-shelf volumes: the 50, 75, 90, 95, 98 and 99 percent values,
        /// then the maximum. It is rebuilt at most every 2 s during the shelf draw.
        /// </summary>
        private readonly double[] _vsQ = new double[7];
        /// <summary>
        /// Reused sort buffer for the quantile bank, created on first rebuild with room for 1024
        /// values.
        /// </summary>
        private List<double> _vsQBuf;
        private DateTime _vsQUtc, _vtCfgPollUtc, _vtLastOpenUtc, _vtLastCloseUtc;
        /// <summary>
        /// When VolumeShelfShowMin is not positive, the shelf display minimum is eight times this
        /// value.
        /// </summary>
        private double _vsFloorEma;
        /// <summary>
        /// The shelf counters are reset at the start of each shelf frame and count drops per gate,
        /// lines drawn, and labels placed or rejected.
        /// </summary>
        private int _vsDiagDraw, _vsDiagDropCap, _vsDiagDropMin, _vsDiagDropPrice, _vsDiagDropRight, _vsDiagDropTouch, _vsDiagLbl, _vsDiagLblW, _vsDiagLblZ, _vsDiagOff, _vtCfgGen;
        private SessionSettings _vtCfg;
        private readonly object _vtCoreLock = new object();
        /// <summary>
        /// Per-date session cache keyed by the UTC date's ticks. The tuple holds: success flag,
        /// open, close, session name, and the time the entry was stored.
        /// </summary>
        private readonly Dictionary<long, (bool, DateTime, DateTime, string, long)> _vtCoreCache = new Dictionary<long, (bool, DateTime, DateTime, string, long)>();
        /// <summary>
        /// Container reference the cache was filled from; when it changes, the cache is cleared.
        /// </summary>
        private ISessionsContainer _vtCoreSc;
        /// <summary>
        /// VWAP samples in drawing order; at least two are needed before anything is drawn.
        /// </summary>
        private readonly List<VwapBandPoint> _vwapBandsHistory = new List<VwapBandPoint>();
        /// <summary>
        /// At most one detection job is in flight; this slot is cleared when its result is drained.
        /// </summary>
        private ShelfJob _vsJob;
        /// <summary>
        /// Incremented for each job started, so each job carries a distinct version.
        /// </summary>
        private long _vsJobVer;
        private DateTime _vsJobUtc;

        /// <summary>
        /// Merges the shelves of a finished detection job into the tracked set (a shelf already
        /// tracked keeps its state) and, at most every 2 s, starts the next detection over the
        /// footprint tape on a worker.
        /// </summary>
        private void VsShelfJobDrain()
        {
            // Read the slot once into a local so the done check and the merge act on the same job
            // instance.
            var job = _vsJob;
            if (job != null && job.IsDone)
            {
                // The slot is cleared before merging so the start logic below can launch a new job
                // in this same call.
                _vsJob = null;
                // Results are dropped if the job was cancelled, produced no clusters, or was built
                // for a symbol name other than the current one.
                if (!job.IsCancelled && job.Clusters != null && string.Equals(job.Symbol, Symbol?.Name, StringComparison.Ordinal))
                {
                    var ctx = new ShelfDrainContext { owner = this, advanceTime = LevelLifeTol() };
                    // Only rows whose key is not yet tracked are added; an existing shelf keeps
                    // its accumulated touch and verdict state.
                    foreach (var row in job.Clusters) if (!ctx.ContainsLife(row.A, row.bud)) ctx.AddLife(row);
                }
            }
            // Another job still pending, or the module switched off, means no new job starts.
            if (_vsJob != null || !IsModuleActive(VolumeShelfEnabled, ComponentRegistry.ComponentRule.Level0)) return;
            if ((DateTime.UtcNow - _vsJobUtc).TotalSeconds < 2) return;
            // The timestamp is set before the bar and tick checks, so an attempt that finds no
            // bars still waits the full 2 s.
            _vsJobUtc = DateTime.UtcNow;
            // Step is the bar interval in seconds, floored at 1. For 60 s bars, iv = 600,000,000
            // ticks and Step = 60. FromTick lies HistoryLimit bars before the newest bar.
            long iv = ComputePtBarIntervalTicks();
            double tick = Symbol?.TickSize ?? 0;
            long newest = iv > 0 ? FpNewestBarTk(iv) : 0;
            if (newest <= 0 || tick <= 0) return;
            job = new ShelfJob
            {
                Symbol = Symbol?.Name, TickSize = tick, Step = (int)Math.Max(1, iv / TimeSpan.TicksPerSecond),
                FromTick = newest - LevelClusterer.HistoryLimit * iv, ToTick = newest, Threshold = VolumeShelfStrength,
                MinVolume = VolumeShelfMinVolume, IncludeLive = true, Version = ++_vsJobVer, CreatedTick = DateTime.UtcNow.Ticks
            };
            _vsJob = job;
            // Detection runs on the thread pool; its result is only picked up by a later drain
            // call on the chart thread.
            System.Threading.Tasks.Task.Run(new ShelfDetectContext { owner = this, shelfJob = job }.RunShelfJob);
        }

        // Walks the shelf's hold/flip verdict over the bars since fromTk; bars that touch it call back OnTouch/OnClose.
        private void VsAdvanceVerdict(OrderFlowState lf, long fromTk, double tol)
        {
            // The lookup arrays must be current before Process reads them. With one bar or fewer,
            // or no tick size, the shelf is left unchanged.
            EnsurePtBarPriceLookup();
            double tick = Symbol?.TickSize ?? 0;
            if (_ptLkCount > 1 && tick > 0)
                lf.Process(levelTickTimes, levelLowPrices, levelHighPrices, levelCloses, levelVolumes, _ptLkCount, lf.Price, fromTk, tol, tick, this);
        }

        // Shelves rank by their volume, weighted by how many timeframes confirmed them.
        private static double VsShelfRankScore(OrderFlowState lf) => (lf.BuyVolume + lf.SellVolume) * Math.Max(1, lf.ScaleCount);

        private static string VsFmtVol(double v) => FormatVolume2(v);

        /// <summary>
        /// Zero or negative modes map to a fixed resource text; other modes print as
        /// invariant-culture numbers.
        /// </summary>
        private static string VsLabelModeText(int mode) => mode <= 0 ? Resources.TextResources.aDE() : mode.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Moves the strength by 0.1, rounds to one decimal, then clamps to [1.5,
        /// ModeTransitionDelta] with the 1.5 floor winning. For example, 2.0 stepped up gives 2.1,
        /// and 1.5 stepped down stays 1.5.
        /// </summary>
        private static double VsStepStrength(double v, bool up) => Math.Max(1.5, Math.Min(ModeTransitionDelta, Math.Round(v + (up ? 0.1 : -0.1), 1)));

        // Live prints at the shelf price (within half a tick) since the shelf's anchor.
        private int VsCountPrintsIn(long fromTk, double price)
        {
            // A print counts when it lies within half a tick of the shelf price. With no tick
            // size, or no micro runtime, the result is 0.
            double half = (Symbol?.TickSize ?? 0) / 2;
            if (half <= 0 || MicroRuntime == null) return 0;
            int n = 0;
            // The points list is shared with its writer, so it is read only under the buffer lock.
            lock (_msBufLock)
            {
                var pts = MicroRuntime.Points;
                // Walks newest to oldest and stops at the first point older than the anchor; this
                // early break relies on the points being in time order.
                for (int i = pts.Count - 1; i >= 0; i--)
                {
                    if (pts[i] == null) continue;
                    if (pts[i].Time.Ticks < fromTk) break;
                    if (Math.Abs(pts[i].Value - price) <= half) n++;
                }
            }
            return n;
        }
        // ============================================================
        //  VOLUME SHELVES — horizontal lines at tracked volume shelf bands,
        //  with an optional compact volume readout per shelf.
        // ============================================================

        private void DrawVolumeShelvesIfEnabled(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Reused for every shelf: Y holds the line's pixel row, and X holds the label's left
            // bound once the buttons are cleared.
            SizedFloatState edge = default;
            // Drain queued shelf jobs on the chart thread; a failure here must never stop the draw below.
            try { VsShelfJobDrain(); } catch { }

            // The drain above runs before these checks, so jobs keep advancing even on frames that
            // draw nothing.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null)
                return;
            if (!IsModuleActive(VolumeShelfEnabled, ComponentRegistry.ComponentRule.Level0)) return;
            if (_vsLife.Count == 0) return;

            // The saved clip is restored and disposed in the finally block, which also covers the
            // early returns inside the try.
            Region priorClip = g.Clip;
            try
            {
                LifeExpiryFilter scaleFilter = new LifeExpiryFilter();
                // Plot-area rect: chart client area, trimmed by the top/bottom grids.
                Rectangle rect = chartWindow.ClientRectangle;
                int topBound = rect.Top;
                int botBound = rect.Bottom;
                // int.MinValue means that grid is absent; otherwise the plot area starts one pixel
                // inside the grid edge.
                if (_bsgTopGridBottomY != int.MinValue) topBound = Math.Max(topBound, _bsgTopGridBottomY + 1);
                if (_bsgBottomGridTopY != int.MinValue) botBound = Math.Min(botBound, _bsgBottomGridTopY - 1);
                // If the grids leave no vertical room, nothing is drawn.
                if (botBound <= topBound) return;
                Rectangle plotRect = new Rectangle(rect.Left, topBound, rect.Width, botBound - topBound);
                g.SetClip(plotRect);

                // VS-LF1: horizontal visible window in time + price coords.
                EnsurePtBarPriceLookup();
                double tol = LevelLifeTol();
                IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
                // Cap on drawn shelves: the smaller of the two settings, but never below 1.
                int maxShow = Math.Max(1, Math.Min(SwingLegLookback, VolumeShelfMaxActive));
                // These defaults disable the time and price gates; the catch below restores them
                // if coordinate conversion fails.
                long leftTicks = 0L;
                long rightTicks = long.MaxValue;
                double priceMin = double.MinValue;
                double priceMax = double.MaxValue;
                try
                {
                    DateTime leftTime  = cc.GetTime((double)plotRect.Left);
                    DateTime rightTime = cc.GetTime((double)plotRect.Right);
                    leftTicks  = leftTime.Ticks;
                    rightTicks = rightTime.Ticks;
                    double pLeft   = cc.GetPrice((double)plotRect.Top);
                    double pRight  = cc.GetPrice((double)plotRect.Bottom);
                    // Min and max make the range independent of whether the top pixel maps to the
                    // higher price.
                    priceMin       = Math.Min(pLeft, pRight);
                    priceMax       = Math.Max(pLeft, pRight);
                }
                catch
                {
                    leftTicks  = 0L;
                    rightTicks = long.MaxValue;
                    priceMin   = double.MinValue;
                    priceMax   = double.MaxValue;
                }

                List<(long, OrderFlowState)> pool = new List<(long, OrderFlowState)>();

                // VS-DIAG: per-frame drop counters for each gate stage.
                _vsDiagDropCap = _vsDiagDropPrice = _vsDiagDropTouch = _vsDiagDropRight = _vsDiagDropMin = 0;
                // VS-MIN: configured minimum, else 8x the floor EMA.
                double qMin = VolumeShelfShowMin > 0 ? VolumeShelfShowMin : _vsFloorEma * 8.0;
                double qMax = 0.0;
                // The quantile bank is rebuilt only when at least 2 s have passed since its last
                // publish.
                bool   qRebuild = (DateTime.UtcNow - _vsQUtc).TotalSeconds >= 2.0;
                if (qRebuild) (_vsQBuf ?? (_vsQBuf = new List<double>(1024))).Clear();
                foreach (KeyValuePair<(long, int), OrderFlowState> kv in _vsLife)
                {
                    OrderFlowState lf = kv.Value;
                    // Shelves with no LastTouch are skipped entirely, so they are neither gated,
                    // counted nor included in the quantiles.
                    if (lf == null || lf.LastTouch == null) continue;
                    // Drift to the latest post-hit bar so the drawn
                    // life window reflects the current hold, not just the detection neighborhood.
                    VsAdvanceLife(lf.Price, lf.LastHitTicks > 0L ? lf.LastHitTicks : kv.Key.Item1, tol, lf.LastTouch);
                    // ---- gates, with a drop counter per stage (VS-DIAG) ----
                    double vsd = lf.SellVolume + lf.BuyVolume;
                    if (vsd > qMax) qMax = vsd;
                    // Volume is buffered before the gates, so the quantiles describe all live
                    // tracked shelves, not just the visible ones.
                    if (qRebuild) _vsQBuf.Add(vsd);
                    // Gate order: minimum volume, then anchor right of the view, then price
                    // outside the view. A shelf anchored left of the view passes, because its line
                    // can still reach into view.
                    if (qMin > 0.0 && (lf.SellVolume + lf.BuyVolume) < qMin) { _vsDiagDropMin++; continue; }
                    if (kv.Key.Item1 > rightTicks) { _vsDiagDropRight++; continue; }
                    if (lf.Price < priceMin || lf.Price > priceMax) { _vsDiagDropPrice++; continue; }
                    pool.Add((kv.Key.Item1, lf));
                }
                // Quantile bank, published once per rebuild.
                if (qRebuild && _vsQBuf != null && _vsQBuf.Count > 0)
                {
                    // Indices are floor(n × p), clamped to the last element. For n = 10: 50% is
                    // index 5, 75% is 7, and the 90, 95, 98 and 99% entries and the maximum all
                    // land on index 9.
                    _vsQBuf.Sort();
                    int qn = _vsQBuf.Count;
                    _vsQ[0] = _vsQBuf[(int)(qn * 0.50)];
                    _vsQ[1] = _vsQBuf[Math.Min(qn - 1, (int)(qn * 0.75))];
                    _vsQ[2] = _vsQBuf[Math.Min(qn - 1, (int)(qn * 0.90))];
                    _vsQ[3] = _vsQBuf[Math.Min(qn - 1, (int)(qn * 0.95))];
                    _vsQ[4] = _vsQBuf[Math.Min(qn - 1, (int)(qn * 0.98))];
                    _vsQ[5] = _vsQBuf[Math.Min(qn - 1, (int)(qn * 0.99))];
                    _vsQ[6] = _vsQBuf[qn - 1];
                    // The timestamp is only set when values were published; an empty buffer leaves
                    // it stale, so the next frame tries again.
                    _vsQUtc = DateTime.UtcNow;
                }
                // Returning here still runs the finally block that restores the clip.
                if (pool.Count == 0) return;

                // Scale gate (VolumeShelfMinScales).
                scaleFilter.minCounter = 1;
                // Minimum scale count is clamped to 1..3. The filter's IsExpired predicate prunes
                // the pool only when this minimum exceeds 1.
                try { scaleFilter.minCounter = Math.Max(1, Math.Min(3, VolumeShelfMinScales)); } catch { }
                if (scaleFilter.minCounter > 1)
                    pool.RemoveAll(scaleFilter.IsExpired);
                if (pool.Count > maxShow)
                {
                    // Sorted by rank score, highest first; the tail beyond maxShow is removed and
                    // its size recorded.
                    pool.Sort((a, b) => VsShelfRankScore(b.Item2).CompareTo(VsShelfRankScore(a.Item2)));
                    _vsDiagDropCap = pool.Count - maxShow;
                    pool.RemoveRange(maxShow, pool.Count - maxShow);
                }
                _vsDiagDraw = pool.Count;

                _vsDiagLbl = _vsDiagLblW = _vsDiagLblZ = _vsDiagOff = 0;
                // Out-of-range label modes are clamped to 0..2.
                int mode = Math.Max(0, Math.Min(2, VolumeShelfLabelMode)); // 0 off,1 cluster,2 extended
                int labelMax = 0; try { labelMax = Math.Max(0, VolumeShelfLabelMax); } catch { } // 0 = unlimited
                bool extendPastTouch = false;
                try { extendPastTouch = VolumeShelfExtendPastTouch; } catch { }

                // Label cap: only the K most recent shelves keep their readout;
                // labelKeep is the K-th latest anchor time in this frame.
                long labelKeep = long.MinValue;
                // Example: anchors 10, 20, 30, 40, 50 with labelMax 2 sort to give sc[3] = 40, so
                // anchors of 40 or later keep a readout. Ties at the threshold all keep one, so
                // more than K chips can appear.
                if (labelMax > 0 && pool.Count > labelMax)
                {
                    List<long> sc = new List<long>(pool.Count);
                    foreach ((long, OrderFlowState) kv in pool) sc.Add(kv.Item1);
                    sc.Sort();
                    labelKeep = sc[sc.Count - labelMax];
                }

                Font labelFont = OvFont(true, 8.5f, true, false);
                List<RectangleF> placed = new List<RectangleF>(48);
                using SolidBrush chipBrush = new SolidBrush(Color.FromArgb(240, 8, 13, 22));
                foreach ((long, OrderFlowState) kv in pool)
                {
                    OrderFlowState lf = kv.Item2;
                    // A LastTouch of zero ticks marks a shelf that skips the verdict. It gets the
                    // strongest alpha, a solid widened line, and always runs to the right plot
                    // edge.
                    bool istomb = lf.LastTouch.Ticks == 0L;
                    int vsHealth = 0;
                    if (!istomb)
                    {
                        VsAdvanceVerdict(lf, lf.LastHitTicks > 0L ? lf.LastHitTicks : kv.Item1, tol);
                        // 0=fresh, 1=contested, 2=broken
                        vsHealth = lf.JustFlipped ? 2 : (lf.StreakCount > 0 ? 1 : 0);
                    }

                    // Alpha by state: zero-touch 200, contested 175, fresh 80, broken 70.
                    int alpha = istomb ? 200 : (vsHealth == 1 ? 175 : (vsHealth == 2 ? 70 : 80));
                    // The right end defaults to the plot edge; unless extending is enabled, it is
                    // cut back to the last touch time.
                    float toChart = plotRect.Right;
                    if (!istomb && !extendPastTouch && lf.LastTouch.Ticks != 0L)
                    {
                        // Default: level truncates at its last interaction.
                        try { toChart = (float)cc.GetChartX(DateTime.SpecifyKind(new DateTime(lf.LastTouch.Ticks), DateTimeKind.Utc)); }
                        catch { toChart = plotRect.Right; }
                    }
                    float fromChart;
                    try { fromChart = (float)cc.GetChartX(DateTime.SpecifyKind(new DateTime(kv.Item1), DateTimeKind.Utc)); }
                    catch { continue; }
                    // Touched shelves are drawn at least 4 px long, so a shelf touched right at
                    // its anchor is still visible.
                    if (!istomb && toChart - fromChart < 4f) toChart = fromChart + 4f;
                    if (toChart < plotRect.Left || fromChart > plotRect.Right)
                    {
                        // Entirely out of horizontal view: not drawn.
                        _vsDiagOff++;
                        continue;
                    }
                    try
                    {
                        edge.Y = (int)cc.GetChartY(lf.Price);
                    }
                    catch { _vsDiagOff++; continue; }
                    // No clamping: off-panel levels stay hidden instead of
                    // stacking into a line "hill" at the edges.
                    if (edge.Y < plotRect.Top - 4 || edge.Y > plotRect.Bottom + 4)
                    {
                        _vsDiagOff++;
                        continue;
                    }

                    double vsdPeak = lf.SellVolume + lf.BuyVolume;
                    // Imbalance is |buy − sell| / total. Buy 600 and sell 400 give 0.2, which is
                    // bullish-coloured. Buy 540 and sell 460 give 0.08, below 0.15, so the neutral
                    // grey-blue is used.
                    double ratio = vsdPeak > 0 ? Math.Abs(lf.BuyVolume - lf.SellVolume) / vsdPeak : 0;
                    Color col = ratio < 0.15
                        ? Color.FromArgb(alpha, 125, 152, 174)
                        : Color.FromArgb(alpha, lf.BuyVolume > lf.SellVolume ? GetBullishColor(255) : GetBearishColor(255));

                    // ScaleCount clamped to 1..3 gives widths 1, 1.8 and 2.6 px. Only zero-touch
                    // and contested shelves use that width (solid); broken shelves are dotted and
                    // fresh ones dashed, both at 1 px.
                    int squareScore = lf.ScaleCount < 1 ? 1 : (lf.ScaleCount > 3 ? 3 : lf.ScaleCount);
                    float scoreLineW = 1f + 0.8f * (squareScore - 1);
                    bool widen = istomb || vsHealth == 1;

                    Pen linePen = FpPen(col, widen ? scoreLineW : 1f, widen ? DashStyle.Solid : vsHealth == 2 ? DashStyle.Dot : DashStyle.Dash);
                    g.DrawLine(linePen, fromChart, edge.Y, toChart, edge.Y);

                    // The 14 px vertical anchor mark is drawn only when the anchor itself lies
                    // within the plot area; it is at least 2 px wide.
                    if (fromChart >= plotRect.Left && fromChart <= plotRect.Right)
                    {
                        Pen squarePen = FpPen(col, Math.Max(2.0f, scoreLineW + 1f), DashStyle.Solid);
                        g.DrawLine(squarePen, fromChart, edge.Y - 7f, fromChart, edge.Y + 7f);
                    }

                    if (mode == 0) continue; // markers only; no readout
                    // labelKeep stays long.MinValue without a cap, and this check is also guarded
                    // by labelMax > 0.
                    if (labelMax > 0 && kv.Item1 < labelKeep) continue; // older than the K most recent: no readout
                    // Readout: sell volume, separator, buy volume, then an age part when Age > 0.
                    // Ages of 240 or more use a fixed marker instead of a number.
                    string lbl = VsFmtVol(lf.SellVolume) + Resources.TextResources.VolumeSeparator() + VsFmtVol(lf.BuyVolume) + (lf.Age > 0 ? Resources.TextResources.LabelSeparator() + (lf.Age >= 240 ? Resources.TextResources.LongAgeMarker() : lf.Age.ToString() + Resources.TextResources.AgeSuffix()) : Resources.TextResources.DefaultSymbolName());
                    double vsdAtK = lf.SellVolume + lf.BuyVolume;
                    // Extended mode adds the dominant side's share and the live print count at the
                    // price. For example, sell 400 and buy 600 give 60 percent.
                    if (mode >= 2 && vsdAtK > 0)
                    {
                        lbl += Resources.TextResources.LabelSeparator() + ((int)Math.Round(Math.Max(lf.SellVolume, lf.BuyVolume) / vsdAtK * 100.0)).ToString() + Resources.TextResources.PercentSuffix();
                        int pr = VsCountPrintsIn(kv.Item1, lf.Price);
                        if (pr > 0) lbl += Resources.TextResources.PrintsPrefix() + pr.ToString(CultureInfo.InvariantCulture);
                    }
                    // The hold/flip counter is appended only when the option is on and at least
                    // one flip has occurred.
                    if (VolumeShelfVerdictCounter && lf.SignalFlips > 0)
                        lbl += Resources.TextResources.VerdictPrefix() + lf.HoldBars.ToString(CultureInfo.InvariantCulture) + Resources.TextResources.VerdictSeparator() + lf.SignalFlips.ToString(CultureInfo.InvariantCulture);
                    // A prefix marks shelves whose anchor lies left of the visible area.
                    if (fromChart < plotRect.Left) lbl = Resources.TextResources.OffscreenPrefix() + lbl;

                    SizeF tsz = g.MeasureString(lbl, labelFont);
                    // The label starts 2 px inside the left edge. Each overlay button rectangle is
                    // passed to ExtendRightEdge with edge, and the result is then floored at the
                    // anchor's x.
                    edge.X = plotRect.Left + 2f;
                    ExtendRightEdge(_fpqBtnRect, ref edge);
                    ExtendRightEdge(_rpBtnRect, ref edge);
                    ExtendRightEdge(_btlBtnRect, ref edge);
                    float lx = Math.Max(fromChart, edge.X);
                    // A label that would come within 6 px of the right edge is dropped rather than
                    // clipped.
                    if (lx + tsz.Width + 6f >= plotRect.Right) { _vsDiagLblW++; continue; }
                    RectangleF r = new RectangleF(lx, (float)edge.Y - tsz.Height - 3f, tsz.Width + 5f, tsz.Height + 1f);
                    // Greedy stack: lift the label until it clears the labels already
                    // placed and the occupied overlay regions.
                    float hOv = tsz.Height + 2f;
                    int off = 0;
                    // Up to six lifts, each one text height plus 2 px. With a 14 px label, each
                    // attempt moves the chip up 16 px.
                    while (off < 6)
                    {
                        bool hit = false;
                        for (int q = 0; q < placed.Count; q++)
                            if (placed[q].IntersectsWith(r)) { hit = true; break; }
                        if (!hit && OvOccHitLast(r)) hit = true;
                        if (!hit) break;                              // first free at its x
                        r.Y -= hOv;
                        off++;
                    }
                    // A label that is still blocked after six lifts, or that reaches within 2 px
                    // of the plot top, is counted and skipped.
                    if (off >= 6 || r.Y <= plotRect.Top + 2f) { _vsDiagLblZ++; continue; }
                    _vsDiagLbl++;
                    placed.Add(r);
                    if (off > 0)
                    {
                        // Leader: lifted labels get a faint dotted line down to the shelf.
                        Pen leader = FpPen(Color.FromArgb(120, (int)col.R, (int)col.G, (int)col.B), 1f, DashStyle.Dot);
                        // The leader runs from the chip's bottom-left, 2 px in, straight down to
                        // the shelf row.
                        g.DrawLine(leader, (float)(r.X + 2f), (float)(r.Y + r.Height), (float)(r.X + 2f), (float)edge.Y);
                    }
                    g.FillRectangle(chipBrush, r);
                    Pen chipEdge = FpPen(Color.FromArgb(200, (int)col.R, (int)col.G, (int)col.B), 1f, DashStyle.Solid);
                    g.DrawRectangle(chipEdge, r.X, r.Y, r.Width, r.Height);
                    using SolidBrush txt = new SolidBrush(Color.FromArgb(248, 236, 242, 248));
                    g.DrawString(lbl, labelFont, txt, r.X + 2.0f, r.Y + 0.5f);
                }
            }
            catch { /* best-effort */ }
            finally
            {
                try
                {
                    g.Clip = priorClip;
                    priorClip.Dispose();
                }
                catch { }
            }
        }

        // ============================================================
        //  VWAP + Standard-Deviation bands
        // ============================================================
        private void DrawVwapBands(Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            // Returns early when the overlay is retired or the module is inactive.
            if (VwapOverlayRetired) return;
            if (!IsModuleActive(VwapBandsEnabled, ComponentRegistry.ComponentRule.Level7)) return;
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null)
                return;

            int count = _vwapBandsHistory.Count;
            // Graphics.DrawLines needs at least two points.
            if (count < 2) return;

            try
            {
                IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
                bool showBands = VwapBandsShowSdBands;
                // Each SD multiplier is floored at 0.1, so a zero or negative setting still gives
                // a visible band.
                double m1 = Math.Max(0.1, VwapBandsSd1Mult);
                double m2 = Math.Max(0.1, VwapBandsSd2Mult);
                double m3 = Math.Max(0.1, VwapBandsSd3Mult);
                float lw = Math.Max(1, Math.Min(5, VwapBandsLineWidth));

                PointF[] pointsVwap = new PointF[count];
                PointF[] plus1 = showBands ? new PointF[count] : null;
                PointF[] minus1 = showBands ? new PointF[count] : null;
                PointF[] plus2 = showBands ? new PointF[count] : null;
                PointF[] minus2 = showBands ? new PointF[count] : null;
                PointF[] plus3 = showBands ? new PointF[count] : null;
                PointF[] minus3 = showBands ? new PointF[count] : null;

                // All seven series share each sample's x. For example, VWAP 100 with SD 2 and
                // multiplier 1 puts the first band at 102 and 98.
                for (int i = 0; i < count; i++)
                {
                    VwapBandPoint pt = _vwapBandsHistory[i];
                    float cx = (float)cc.GetChartX(pt.BarTime);
                    pointsVwap[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap));

                    if (showBands)
                    {
                        double sd = pt.StdDev;
                        plus1[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap + (sd * m1)));
                        minus1[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap - (sd * m1)));
                        plus2[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap + (sd * m2)));
                        minus2[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap - (sd * m2)));
                        plus3[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap + (sd * m3)));
                        minus3[i] = new PointF(cx, (float)cc.GetChartY(pt.Vwap - (sd * m3)));
                    }
                }

                // Bands
                if (showBands)
                {
                    // Bands are drawn widest first: SD3 dotted, then SD2 and SD1 dashed, all 1 px.
                    using (Pen p3 = new Pen(VwapSd3Color, 1f) { DashStyle = DashStyle.Dot })
                    using (Pen p2 = new Pen(VwapSd2Color, 1f) { DashStyle = DashStyle.Dash })
                    using (Pen p1 = new Pen(VwapSd1Color, 1f) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawLines(p3, plus3); g.DrawLines(p3, minus3);
                        g.DrawLines(p2, plus2); g.DrawLines(p2, minus2);
                        g.DrawLines(p1, plus1); g.DrawLines(p1, minus1);
                    }
                }

                // Drawn after the SD band lines, so the VWAP line rides on top of them.
                using (Pen curvePen = new Pen(VwapLineColor, lw))
                {
                    g.DrawLines(curvePen, pointsVwap);
                }

                // The price tag is pinned to the last sample, placed 4 px to its right and centred
                // vertically on its y.
                VwapBandPoint last = _vwapBandsHistory[count - 1];

                using (Font labelFont = new Font(Resources.TextResources.LabelFontName(), 8f, FontStyle.Bold))
                using (SolidBrush lblBg = new SolidBrush(VwapLabelBg))
                using (SolidBrush lblFg = new SolidBrush(VwapLineColor))
                {
                    string vwapText = $"{Resources.TextResources.VwapLabelPrefix()}{last.Vwap.ToString(Resources.TextResources.PriceFormat())}";
                    SizeF tsz = g.MeasureString(vwapText, labelFont);
                    float lx = pointsVwap[count - 1].X + 4f;
                    float ly = pointsVwap[count - 1].Y - (tsz.Height / 2f);
                    g.FillRectangle(lblBg, lx - 2f, ly - 1f, tsz.Width + 4f, tsz.Height + 2f);
                    g.DrawString(vwapText, labelFont, lblFg, lx, ly);
                }
            }
            catch
            {
                // Best-effort visual feature; never let exceptions break panel render.
            }
        }

        // ============================================================
        //  SESSION LEVELS — main-session window resolution
        // ============================================================

        /// <summary>Live cfg snapshot, re-read at most once per second.</summary>
        private SessionSettings VtConfig()
        {
            DateTime utcNow = DateTime.UtcNow;
            // A snapshot younger than 1 s is returned as is; otherwise a fresh one is built from
            // the inputs.
            if (_vtCfg != null && (utcNow - _vtCfgPollUtc).TotalSeconds < 1.0)
                return _vtCfg;
            _vtCfgPollUtc = utcNow;
            SessionSettings c = new SessionSettings();
            c.SetEnabled(SessionLevelsEnabled);
            c.SetAutoProfile(SessionLevelsAutoProfile);
            c.SetDaysBack(Math.Max(1, Math.Min(10, SessionLevelsDaysBack)));
            c.SetExtendLines(SessionLevelsExtendLines);
            c.SetShowBand(SessionLevelsShowBand);
            // BoxRth mirrors the extend-lines input rather than having an input of its own.
            c.SetBoxRth(SessionLevelsExtendLines);
            c.SetTouchVerdict(SessionLevelsTouchVerdict);
            c.SetVaPct(Math.Max(1, Math.Min(100, SessionLevelsVaPct)));
            c.SetBandTicks(Math.Max(1, Math.Min(20, SessionLevelsBandTicks)));
            // Hours are read as "open-close", split at the first dash. dash > 0 requires text
            // before the dash, and both sides must parse as times for the override to apply.
            string hrs = (SessionLevelsHours ?? Resources.TextResources.DefaultSymbolName()).Trim();
            int dash = hrs.IndexOf('-');
            if (dash > 0
                && VtParseHm(hrs.Substring(0, dash).Trim(), out _)
                && VtParseHm(hrs.Substring(dash + 1).Trim(), out _))
            {
                c.SetManualOverride(true);
                c.SetManualOpen(hrs.Substring(0, dash).Trim());
                c.SetManualClose(hrs.Substring(dash + 1).Trim());
            }
            else
            {
                c.SetManualOverride(false);
                c.SetManualOpen(Resources.TextResources.DefaultSymbolName());
                c.SetManualClose(Resources.TextResources.DefaultSymbolName());
            }
            // The stored instance is replaced only on a field difference, so _vtCfgGen counts real
            // setting changes, not polls.
            if (_vtCfg == null || !VtCfgEquals(_vtCfg, c)) { _vtCfg = c; _vtCfgGen++; }
            return _vtCfg;
        }

        /// <summary>Semantic equality for the cfg.</summary>
        private static bool VtCfgEquals(SessionSettings a, SessionSettings b)
        {
            return a.Enabled() == b.Enabled() && a.AutoProfile() == b.AutoProfile() && a.DaysBack() == b.DaysBack()
                && a.ExtendLines() == b.ExtendLines() && a.ShowBand() == b.ShowBand() && a.BoxRth() == b.BoxRth()
                && a.TouchVerdict() == b.TouchVerdict() && a.VaPct() == b.VaPct() && a.BandTicks() == b.BandTicks()
                && a.ManualOverride() == b.ManualOverride() && a.ManualOpen() == b.ManualOpen() && a.ManualClose() == b.ManualClose();
        }

        /// <summary>Session container via the CURRENT chart,
        /// falling back to Symbol.CurrentSessionsInfo.</summary>
        private ISessionsContainer VtSessions()
        {
            try
            {
                // The current chart's container takes priority; exceptions on either path are
                // swallowed, and null means neither path supplied one.
                ISessionsContainer s = CurrentChart?.CurrentSessionContainer;
                if (s != null) return s;
            }
            catch { }
            try { return Symbol?.CurrentSessionsInfo; } catch { return null; }
        }

        /// <summary>Wrapper around VtMainSessionCore: publishes the diagnostic
        /// session name and remembers the last resolved open and close.</summary>
        private bool VtMainSessionUtc(DateTime utcDate, out DateTime openUtc, out DateTime closeUtc)
        {
            bool ok = VtMainSessionCore(utcDate, out openUtc, out closeUtc, out string nm);
            // A non-null name is published even when resolution fails; the last open and close
            // update only on success.
            if (nm != null) _vtSessName = nm;
            if (ok) { _vtLastOpenUtc = openUtc; _vtLastCloseUtc = closeUtc; }
            return ok;
        }

        /// <summary>The symbol's main session open → close for a UTC calendar
        /// date, cached per session date (invalidated on container-reference
        /// change and after OvLayoutTtlTicks).</summary>
        private bool VtMainSessionCore(DateTime utcDate, out DateTime openUtc, out DateTime closeUtc, out string name)
        {
            ISessionsContainer sr = null;
            try { sr = VtSessions(); } catch { }
            long nowTicks = DateTime.UtcNow.Ticks;
            // Keying on the date part means every time of day on the same UTC date shares one
            // entry.
            long dayKey = utcDate.Date.Ticks;
            lock (_vtCoreLock)
            {
                // A different container reference invalidates every cached day.
                if (!ReferenceEquals(sr, _vtCoreSc)) { _vtCoreCache.Clear(); _vtCoreSc = sr; }
                if (_vtCoreCache.TryGetValue(dayKey, out var hit)
                    && nowTicks - hit.Item5 < OvLayoutTtlTicks)
                {
                    openUtc = hit.Item2; closeUtc = hit.Item3; name = hit.Item4;
                    return hit.Item1;
                }
            }
            // The raw lookup runs outside the lock. Two threads can compute the same day; the
            // later store wins.
            bool ok = VtMainSessionCoreRaw(utcDate, out openUtc, out closeUtc, out name);
            lock (_vtCoreLock)
            {
                // Once more than 400 days are cached, the whole cache is dropped instead of
                // evicting single entries.
                if (_vtCoreCache.Count > 400) _vtCoreCache.Clear();
                // Failures are cached too, so a date that fails is not retried until the TTL
                // passes.
                _vtCoreCache[dayKey] = (ok, openUtc, closeUtc, name, nowTicks);
            }
            return ok;
        }

        private bool VtMainSessionCoreRaw(DateTime utcDate, out DateTime openUtc, out DateTime closeUtc, out string name)
        {
            openUtc = closeUtc = DateTime.MinValue;
            name = null;
            try
            {
                ISessionsContainer sr = VtSessions();
                // With no container or no sessions for the date the result is false, even when
                // manual hours are set, because those checks come first.
                if (sr == null) return false;
                var sessions = sr.GetSessionsForDate(utcDate);
                if (sessions == null || sessions.Length == 0) return false;

                if (VtManualHours(out string mo, out string mc)
                    && VtParseHm(mo, out TimeSpan mot)
                    && VtParseHm(mc, out TimeSpan mct))
                {
                    // Manual times are read in the container's time zone, or in UTC when it has
                    // none.
                    TimeZoneInfo msz = sr.TimeZone ?? TimeZoneInfo.Utc;
                    DateTime mLoc = utcDate.Date + mot;
                    DateTime mCloseLoc = utcDate.Date + mct;
                    // Example: 22:00-05:00 has close ≤ open, so the close moves to the next day.
                    if (mct <= mot) mCloseLoc = mCloseLoc.AddDays(1); // wraps midnight
                    openUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(mLoc, DateTimeKind.Unspecified), msz);
                    closeUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(mCloseLoc, DateTimeKind.Unspecified), msz);
                    name = Resources.TextResources.ManualSessionPrefix() + mo + Resources.TextResources.RangeSeparator() + mc;
                    return closeUtc > openUtc;
                }

                ISession s = VtPickSession(sessions);
                if (s == null) return false;
                name = s.Name ?? Resources.TextResources.DefaultSessionName();
                TimeSpan delta = VtDstDelta(utcDate, sr.TimeZone);
                // Session times are added to the UTC date, then the DST delta is subtracted. A
                // close at or before the open is moved a day later, and the final check rejects a
                // close not after the open.
                openUtc = utcDate.Date + s.OpenTime - delta;
                closeUtc = utcDate.Date + s.CloseTime - delta;
                if (s.CloseTime <= s.OpenTime) closeUtc = closeUtc.AddDays(1);
                return closeUtc > openUtc;
            }
            catch { return false; }
        }

        /// <summary>Daylight-saving correction between the session date and today
        /// for the container's time zone.</summary>
        private static TimeSpan VtDstDelta(DateTime utc, TimeZoneInfo tz)
        {
            try
            {
                // With no zone, or a zone without DST, no correction applies.
                if (tz == null || !tz.SupportsDaylightSavingTime) return TimeSpan.Zero;
                // Compare the DST state of the session date with today's; when they
                // agree no correction is applied.
                DateTime now = DateTime.UtcNow.Date;
                bool dayDst = tz.IsDaylightSavingTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
                bool aheadDst = tz.IsDaylightSavingTime(DateTime.SpecifyKind(now, DateTimeKind.Utc));
                if (dayDst == aheadDst) return TimeSpan.Zero;
                // Otherwise take the adjustment rule covering the session date.
                foreach (var rule in tz.GetAdjustmentRules())
                    if (rule.DateStart < utc.Date && rule.DateEnd > utc.Date)
                        return dayDst ? rule.DaylightDelta : -rule.DaylightDelta;
            }
            catch { }
            return TimeSpan.Zero;
        }

        /// <summary>Bound symbol root; symbol-name fallback.</summary>
        private string VtRoot()
        {
            string r = Resources.TextResources.DefaultSymbolName();
            // Uses the symbol root. If that is empty, it falls back to the normalized symbol name;
            // the result is trimmed and upper-cased.
            try { r = Symbol?.Root ?? Resources.TextResources.DefaultSymbolName(); } catch { }
            if (r.Length == 0)
            {
                try { r = MarketHours.NormalizeSymbol(Symbol?.Name); } catch { }
            }
            return (r ?? Resources.TextResources.DefaultSymbolName()).Trim().ToUpperInvariant();
        }

        /// <summary>Manual open-close hours; without a manual session and with no
        /// hours configured, the symbol's known exchange hours.</summary>
        private bool VtManualHours(out string open, out string close)
        {
            open = close = Resources.TextResources.DefaultSymbolName();
            SessionSettings cfg = _vtCfg;
            // Without a config snapshot from VtConfig, no manual hours apply.
            if (cfg == null) return false;
            if (!VtUseManualSession())
                return (SessionLevelsHours ?? Resources.TextResources.DefaultSymbolName()).Trim().Length == 0
                    && MarketHours.GetExchangeCodes(VtRoot(), out open, out close);
            open = cfg.ManualOpen() ?? Resources.TextResources.DefaultSymbolName();
            close = cfg.ManualClose() ?? Resources.TextResources.DefaultSymbolName();
            return VtParseHm(open, out _) && VtParseHm(close, out _);
        }

        /// <summary>
        /// Manual hours apply when the override flag says so; without a flag,
        /// when both manual times parse.
        /// </summary>
        private bool VtUseManualSession()
        {
            SessionSettings cfg = _vtCfg;
            if (cfg == null) return false;
            // An explicit override flag decides. Without one, manual hours apply when both stored
            // times parse.
            if (cfg.ManualOverride().HasValue) return cfg.ManualOverride().Value;
            return VtParseHm(cfg.ManualOpen(), out _) && VtParseHm(cfg.ManualClose(), out _);
        }

        private static bool VtParseHm(string v, out TimeSpan t)
        {
            t = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(v)) return false;
            // Accepts either of two resource time formats, parsed with the invariant culture after
            // trimming; null or blank input fails.
            return TimeSpan.TryParseExact(v.Trim(), new[] { Resources.TextResources.TimeFormat24A(), Resources.TextResources.TimeFormat24B() },
                CultureInfo.InvariantCulture, out t);
        }

        /// <summary>
        /// Main-session pick: a configured session-name match first, then the
        /// default-type sessions (or all sessions), ranked by name score and,
        /// on ties, the shortest span.
        /// </summary>
        private TradingPlatform.BusinessLayer.ISession VtPickSession(ISession[] sessions)
        {
            if (sessions == null || sessions.Length == 0) return null;
            // Operator lever: substring of the session name.
            string want = _vtCfg?.AccountName();
            if (!string.IsNullOrWhiteSpace(want))
            {
                foreach (ISession s in sessions)
                    if (s != null && s.Name != null
                        && s.Name.IndexOf(want.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return s;
            }
            var candidates = new List<ISession>(sessions.Length);
            foreach (ISession s in sessions)
                if (s != null && s.Type == default(SessionType)) candidates.Add(s);
            if (candidates.Count == 0) foreach (ISession s in sessions) if (s != null) candidates.Add(s);
            if (candidates.Count == 0) return null;
            if (candidates.Count == 1) return candidates[0];

            ISession best = null; int bestScore = int.MinValue; double bestMin = double.MaxValue;
            foreach (ISession s in candidates)
            {
                int sc = VtSessionNameScore(s.Name);
                // Overnight sessions wrap: 18:00 to 17:00 gives −60 minutes, adjusted to 1380. On
                // equal score and span, the earlier candidate is kept.
                double mins = (s.CloseTime - s.OpenTime).TotalMinutes;
                if (mins <= 0) mins += 1440;
                if (sc > bestScore || (sc == bestScore && mins < bestMin))
                { best = s; bestScore = sc; bestMin = mins; }
            }
            return best;
        }
        private static int VtSessionNameScore(string name)
        {
            // Null or empty names score 0. Extended or excluded names score −2 and are checked
            // before the regular tags, which score 2; all other names score 0.
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.ToLowerInvariant();
            if (n.Contains(Resources.TextResources.ExtendedTag1()) || n.Contains(Resources.TextResources.ExtendedTag2())) return -2;
            if (n == Resources.TextResources.ExcludedNameExact() || n.StartsWith(Resources.TextResources.ExcludedNamePrefix()) || n.EndsWith(Resources.TextResources.ExcludedNameSuffix())) return -2;
            if (n.Contains(Resources.TextResources.RegularTag1()) || n.Contains(Resources.TextResources.RegularTag2())
                || n.Contains(Resources.TextResources.RegularTag3()) || n.Contains(Resources.TextResources.RegularTag4()) || n.Contains(Resources.TextResources.RegularTag5())) return 2;
            return 0;
        }
    }
}
