/*
 * Draws a tape-speed card on the main chart window from the live prints in MicroRuntime.Points,
 * which are read under _msBufLock and always returned oldest first. From those prints it derives
 * volume pace, buy and sell rates, an effort-against-result reading over the last N trades and a
 * per-second trail, all measured against a baseline pace and ticks-per-contract figure seeded once
 * per symbol from bar history. TapeWaves keeps its own running state between frames and only
 * consumes prints newer than the last one it saw, so it splits the tape into alternating waves
 * incrementally. The draw method first paints verdict marks and compression zones clipped to the
 * lane between the grids, then positions and scales the card, seeds the baseline if needed,
 * computes a verdict, draws the trail, chamber, labels and wave ribbon, and finally writes a
 * readout beside the last close using values saved during the card pass.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;

    using TradingPlatform.BusinessLayer;
    using TradingPlatform.BusinessLayer.Chart;

    #region Indicator18
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Allowed range 2 to 60 seconds; at draw time the window is also capped by
        /// MicroLogHeartbeatIntervalSec and floored at 2.
        /// </summary>
        [InputParameter("Tape gauge window sec", 2784, 2, 60, 1, 0)] public int TapeGaugeWindowSec = 10;
        /// <summary>
        /// The effective scale is capped by FuelBurstCollapseRatio and never drops below 1.
        /// </summary>
        [InputParameter("Tape gauge scale", 2785, 1, 3, 0.1, 1)] public double TapeGaugeScale = 1.0;
        /// <summary>
        /// Re-clamped to 20..500 at draw time; this is the n passed to TapeEffortResult and
        /// TapeWindowSeries.
        /// </summary>
        [InputParameter("Tape impact sample trades", 2786, 20, 500, 10, 0)] public int TapeImpactSampleTrades = 100;
        /// <summary>
        /// Ticks price must come back from a wave's extreme before the wave is closed; values under
        /// 1 are raised to 1 where used.
        /// </summary>
        [InputParameter("Tape wave reversal ticks", 2787, 1, 100, 1, 0)] public int TapeWaveRevTicks = 4;
        /// <summary>
        /// int.MinValue means the card has no remembered vertical position yet.
        /// </summary>
        private int _tapeGaugeYLast = int.MinValue, _tgTrCount;
        private DateTime _tapePulseUtc, _tvSaveUtc;
        private string _tapeScaleLbl, _tgTrSym, _tapeSeedSym, _twSym;
        /// <summary>
        /// Parallel per-second arrays of length TAPE_ROLL_CAP filled by TapeWindowSeries: last
        /// price in ticks, total, buy and sell volume, with the last filled slot being the current
        /// second.
        /// </summary>
        private readonly long[] _tapeWinPt = new long[TAPE_ROLL_CAP], _tapeWinVol = new long[TAPE_ROLL_CAP], _tapeWinBuy = new long[TAPE_ROLL_CAP], _tapeWinSell = new long[TAPE_ROLL_CAP];
        /// <summary>
        /// Per-second trail of pace ratio and absorption ratio samples, appended once per UTC
        /// second and shifted left by one when full.
        /// </summary>
        private readonly float[] _tgTrE = new float[TG_TRAIL_N], _tgTrR = new float[TG_TRAIL_N];
        /// <summary>
        /// Wave state: for each side the end second, extreme and the same fields for the previous
        /// wave, plus the forming leg's start and extreme price in ticks, their times, and
        /// _twLastTk, the time of the last print consumed.
        /// </summary>
        private long _tgTrSec, _twUpEndSec, _twDnEndSec, _twUpPrevEndSec, _twDnPrevEndSec, _twUpExtPt, _twDnExtPt, _twLastTk, _twLegStartPt, _twLegExtPt, _twLegStartTk, _twLegExtTk;
        private int _twUpNet, _twDnNet, _twUpPrevNet, _twDnPrevNet, _twUpSecs, _twDnSecs;
        /// <summary>
        /// _twLegVol is volume since the leg started; _twLegExtVol is that running volume at the
        /// moment the extreme was set.
        /// </summary>
        private double _twUpVol, _twDnVol, _twUpPrevVol, _twDnPrevVol, _twLegVol, _twLegExtVol, _tvVolFloorRef, _tapeBaseVps, _tapeBaseEff;
        private sbyte _twLegDir;
        private bool _twForming;

        // Live prints stamped at or after fromTk, oldest first, at most maxCount of the newest. A print
        // carries its price in Value, its size in Price and its aggressor side in Count.
        private List<global::App.Planning.PricePoint> TapePrints(long fromTk, int maxCount = int.MaxValue)
        {
            var res = new List<global::App.Planning.PricePoint>();
            if (MicroRuntime == null) return res;
            // The lock is held only while copying references out, so drawing code never iterates
            // the shared list directly.
            lock (_msBufLock)
            {
                var pts = MicroRuntime.Points;
                // Walks from the newest print backwards and stops at the first one older than
                // fromTk or once maxCount are taken; with maxCount 1 the result is just the newest
                // print in range.
                for (int i = pts.Count - 1; i >= 0 && res.Count < maxCount; i--)
                {
                    if (pts[i] == null) continue;
                    // The break relies on Points being ordered by time.
                    if (pts[i].Time.Ticks < fromTk) break;
                    res.Add(pts[i]);
                }
            }
            // The backward walk collects newest first, so the list is reversed to give callers
            // chronological order.
            res.Reverse();
            return res;
        }

        /// <summary>
        /// UTC ticks for sec seconds ago; for 10 that is 100,000,000 ticks before now.
        /// </summary>
        private static long TapeAgoTk(int sec) => DateTime.UtcNow.Ticks - sec * TimeSpan.TicksPerSecond;

        // Volume per second over the last win seconds, and its ratio to the seeded baseline pace.
        private (double, double) TapeSpeedSnapshot(int win)
        {
            double vol = 0;
            foreach (var p in TapePrints(TapeAgoTk(win))) vol += p.Price;
            // Pace in contracts per second: 1,500 contracts over a 10-second window gives 150;
            // with a baseline of 100 per second the ratio is 1.5. The ratio is 0 until a baseline
            // is seeded.
            double speed = vol / Math.Max(1, win);
            return (speed, _tapeBaseVps > 0 ? speed / _tapeBaseVps : 0);
        }

        // Buyer- and seller-initiated volume per second over the last win seconds.
        private (double, double) TapeSpeedSideRates(int win)
        {
            double b = 0, s = 0;
            // Prints with Count 0 count toward neither side, so buy plus sell can be less than
            // total volume.
            foreach (var p in TapePrints(TapeAgoTk(win))) { if (p.Count > 0) b += p.Price; else if (p.Count < 0) s += p.Price; }
            return (b / Math.Max(1, win), s / Math.Max(1, win));
        }

        /// <summary>
        /// A null symbol never triggers seeding; any other symbol seeds once and again only after a
        /// symbol change.
        /// </summary>
        private bool TapeSeedNeeded(string sym) => sym != null && !string.Equals(sym, _tapeSeedSym, StringComparison.Ordinal);

        // Baseline from bar history: volume per second and ticks moved per contract.
        private void TapeSeedBaseline(string sym, double seedVol, int seedSec, double seedEff, int effN)
        {
            _tapeSeedSym = sym;
            // For example 360,000 contracts over 21,600 seeded seconds gives a baseline of about
            // 16.7 contracts per second.
            _tapeBaseVps = seedSec > 0 ? seedVol / seedSec : 0;
            // Average ticks moved per contract over the calibration chunks; 0 when none were
            // calibrated, which disables the absorption figure.
            _tapeBaseEff = effN > 0 ? seedEff / effN : 0;
        }

        // Seconds of live tape recorded so far.
        private int TapeBaselineSeconds()
        {
            if (MicroRuntime == null) return 0;
            lock (_msBufLock)
            {
                var pts = MicroRuntime.Points;
                // Seconds since the oldest buffered print; 0 when the buffer is empty or its
                // oldest entry is null.
                return pts.Count == 0 || pts[0] == null ? 0 : (int)Math.Max(0, (DateTime.UtcNow - pts[0].Time).TotalSeconds);
            }
        }

        private long TapeLastPriceTick()
        {
            double tick = Symbol?.TickSize ?? 0;
            // Only the newest print of the last hour is fetched; the result is 0 when there is no
            // tick size or no print in that hour.
            var last = TapePrints(TapeAgoTk(3600), 1);
            return tick > 0 && last.Count > 0 ? (long)Math.Round(last[0].Value / tick) : 0;
        }

        /// <summary>
        /// Effort against result over the last n trades: (valid, baseline known, net ticks moved, pace
        /// against the baseline, volume against the move the baseline expects for it, trades, volume,
        /// (buy volume, sell volume, seconds spanned)).
        /// </summary>
        private (bool, bool, double, double, double, long, double, double, double, int) TapeEffortResult(int n, long buyMix)
        {
            // The last n prints, looking back at most one hour.
            var pts = TapePrints(TapeAgoTk(3600), n);
            double tick = Symbol?.TickSize ?? 0;
            bool bl = _tapeBaseVps > 0;
            // At least two prints and a tick size are needed; otherwise the result is invalid but
            // still reports the trade count and whether a baseline exists.
            if (pts.Count < 2 || tick <= 0) return (false, bl, 0d, 0d, 0d, pts.Count, 0d, 0d, 0d, 0);
            double vol = 0, b = 0, s = 0;
            foreach (var p in pts) { vol += p.Price; if (p.Count > 0) b += p.Price; else if (p.Count < 0) s += p.Price; }
            // Net move in ticks from the first to the last sampled print: 4500.25 to 4501.50 with
            // a 0.25 tick gives +5.
            double net = Math.Round((pts[pts.Count - 1].Value - pts[0].Value) / tick);
            // Span from the oldest sampled print to now, rounded up and at least one second, so a
            // sample inside the current second still divides safely.
            int secs = Math.Max(1, (int)Math.Ceiling((DateTime.UtcNow - pts[0].Time).TotalSeconds));
            // Sample pace against the baseline: 600 contracts over 30 s is 20 per second, against
            // a baseline of 10 that is 2.0.
            double pace = bl ? vol / secs / _tapeBaseVps : 0;
            // Volume relative to what the baseline says the move should cost: 600 contracts at
            // 0.01 ticks per contract should move 6 ticks; a 2-tick move gives 3.0. The move is
            // floored at 1 tick so a flat sample does not divide by zero.
            double absorb = bl && _tapeBaseEff > 0 ? vol * _tapeBaseEff / Math.Max(1d, Math.Abs(net)) : 0;
            return (true, bl, net, pace, absorb, pts.Count, vol, b, s, secs);
        }

        // Per-second trail of the last n trades within the trail length: price in ticks (0 = no
        // print that second), volume and its buy and sell parts. Returns the seconds filled.
        private int TapeWindowSeries(int n, long[] pt, long[] vol, long[] buy, long[] sell, long buyMix)
        {
            int cap = pt.Length;
            // All four arrays are cleared first so seconds with no prints read as zero rather than
            // as values from the previous frame.
            Array.Clear(pt, 0, cap); Array.Clear(vol, 0, cap); Array.Clear(buy, 0, cap); Array.Clear(sell, 0, cap);
            double tick = Symbol?.TickSize ?? 0;
            if (tick <= 0) return 0;
            // Whole UTC seconds; the window starts cap-1 seconds before the current second, so
            // with cap 60 it covers this second and the 59 before.
            long nowSec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            var pts = TapePrints((nowSec - cap + 1) * TimeSpan.TicksPerSecond, n);
            if (pts.Count == 0) return 0;
            // Slots filled run from the oldest fetched print's second up to now, inclusive, capped
            // at the array length.
            int count = (int)Math.Min(cap, nowSec - pts[0].Time.Ticks / TimeSpan.TicksPerSecond + 1);
            foreach (var p in pts)
            {
                // The current second maps to slot count-1; with count 5 a print two seconds old
                // lands in slot 2.
                int i = count - 1 - (int)(nowSec - p.Time.Ticks / TimeSpan.TicksPerSecond);
                if (i < 0 || i >= count) continue;
                long v = (long)Math.Round(p.Price);
                // Prints arrive oldest first, so the price kept for a second is that second's last
                // trade.
                pt[i] = (long)Math.Round(p.Value / tick);
                vol[i] += v;
                if (p.Count > 0) buy[i] += v; else if (p.Count < 0) sell[i] += v;
            }
            return count;
        }

        /// <summary>
        /// Splits the live tape into waves: a wave runs while price extends in one direction and ends
        /// once it comes back revTicks from its extreme. Each finished wave is logged and becomes the
        /// latest wave of its side, the one before it the previous.
        /// </summary>
        private void TapeWaves(int revTicks)
        {
            double tick = Symbol?.TickSize ?? 0;
            string sym = Symbol?.Name;
            if (tick <= 0) return;
            // A symbol change resets the leg and the end seconds so waves from the old instrument
            // are not continued.
            if (!string.Equals(sym, _twSym, StringComparison.Ordinal))
            {
                _twSym = sym; _twLastTk = 0; _twLegDir = 0; _twLegStartPt = 0;
                _twUpEndSec = _twDnEndSec = _twUpPrevEndSec = _twDnPrevEndSec = 0;
            }
            // Only prints after the last consumed one are processed, and never more than an hour
            // back, so each print feeds the wave state once.
            foreach (var p in TapePrints(Math.Max(_twLastTk + 1, TapeAgoTk(3600))))
            {
                long tk = p.Time.Ticks, pt = (long)Math.Round(p.Value / tick);
                _twLastTk = tk;
                _twLegVol += p.Price;
                // The first print after a reset becomes both start and extreme of the leg, with
                // its size as the leg volume.
                if (_twLegStartPt == 0) { _twLegStartPt = _twLegExtPt = pt; _twLegStartTk = _twLegExtTk = tk; _twLegVol = _twLegExtVol = p.Price; continue; }
                if (_twLegDir == 0)
                {
                    // The leg's direction is fixed by the first price that differs from its start.
                    if (pt != _twLegStartPt) { _twLegDir = (sbyte)Math.Sign(pt - _twLegStartPt); _twLegExtPt = pt; _twLegExtTk = tk; _twLegExtVol = _twLegVol; }
                    continue;
                }
                // A new extreme in the leg's direction moves the extreme and records the leg
                // volume traded up to it.
                if ((pt - _twLegExtPt) * _twLegDir > 0) { _twLegExtPt = pt; _twLegExtTk = tk; _twLegExtVol = _twLegVol; continue; }
                // A pullback shorter than revTicks keeps the wave open: with an up extreme at tick
                // 100 and revTicks 4, tick 97 continues and tick 96 closes the wave.
                if ((_twLegExtPt - pt) * _twLegDir < revTicks) continue;
                // A finished wave is measured from start to extreme only, so the pullback that
                // confirmed it is not counted in its net, seconds or volume.
                int net = (int)(_twLegExtPt - _twLegStartPt);
                int secs = (int)((_twLegExtTk - _twLegStartTk) / TimeSpan.TicksPerSecond);
                long endSec = _twLegExtTk / TimeSpan.TicksPerSecond;
                // The previous wave of this side is rotated out before the finished wave becomes
                // the latest.
                if (_twLegDir > 0)
                {
                    _twUpPrevEndSec = _twUpEndSec; _twUpPrevNet = _twUpNet; _twUpPrevVol = _twUpVol;
                    _twUpEndSec = endSec; _twUpNet = net; _twUpVol = _twLegExtVol; _twUpSecs = secs; _twUpExtPt = _twLegExtPt;
                }
                else
                {
                    _twDnPrevEndSec = _twDnEndSec; _twDnPrevNet = _twDnNet; _twDnPrevVol = _twDnVol;
                    _twDnEndSec = endSec; _twDnNet = net; _twDnVol = _twLegExtVol; _twDnSecs = secs; _twDnExtPt = _twLegExtPt;
                }
                // The logged age is in seconds from the extreme to now.
                AddTapeEntry(_twLegDir, net, _twLegExtVol, secs, (int)((DateTime.UtcNow.Ticks - _twLegExtTk) / TimeSpan.TicksPerSecond), _twLegExtPt);
                // The turn starts the next wave at the extreme, carrying the volume traded since.
                _twLegVol -= _twLegExtVol;
                // The next wave runs the opposite way from the old extreme, and the print that
                // confirmed the turn becomes its first extreme.
                _twLegDir = (sbyte)-_twLegDir; _twLegStartPt = _twLegExtPt; _twLegStartTk = _twLegExtTk;
                _twLegExtPt = pt; _twLegExtTk = tk; _twLegExtVol = _twLegVol;
            }
            // True once a direction has been set, i.e. a wave is in progress.
            _twForming = _twLegDir != 0;
        }

        private void DrawTapeSpeedGaugeIfEnabled(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            DrawContext ctx = default;
            TapeGaugeLayout layout = default;
            ctx.A = g;
            ctx.ezo = this;
            // Nothing is drawn without a graphics object and a chart window, or when module
            // Level11 or the footprint tick engine is off, or outside the main window.
            if (ctx.A == null || chartWindow == null) return;
            if (!IsModuleActive(true, global::Trading.ComponentRegistry.ComponentRule.Level11)) return;
            if (!FootprintTickEngineEnabled) return;
            if (!chartWindow.IsMainWindow) return;
            try
            {
                // The measuring window is the shorter of the heartbeat interval and the setting,
                // but never under 2 seconds.
                int win = Math.Max(2, Math.Min(MicroLogHeartbeatIntervalSec, TapeGaugeWindowSec));
                var ss = TapeSpeedSnapshot(win);
                double speed = ss.Item1, tpsRate = ss.Item2;

                // Verdict marks and compression zones are clipped to the lane between the grids.
                Region savedClip = ctx.A.Clip;
                try
                {
                    Rectangle clientRect = chartWindow.ClientRectangle;
                    int laneTop = clientRect.Top;
                    int laneBottom = clientRect.Bottom;
                    // int.MinValue marks a grid edge that is not known yet; otherwise the lane
                    // keeps one pixel clear of each grid.
                    if (_bsgTopGridBottomY != int.MinValue) laneTop = Math.Max(laneTop, _bsgTopGridBottomY + 1);
                    if (_bsgBottomGridTopY != int.MinValue) laneBottom = Math.Min(laneBottom, _bsgBottomGridTopY - 1);
                    // The clip is only narrowed when the lane has positive height.
                    if (laneBottom > laneTop) ctx.A.SetClip(new Rectangle(clientRect.Left, laneTop, clientRect.Width, laneBottom - laneTop), CombineMode.Intersect);
                    if (TvMarksActive)
                    {
                        try { DrawTapeVerdictMarks(ctx.A, chartWindow); } catch { }
                    }
                    if (TvZonesActive)
                    {
                        try { DrawTapeCompression(ctx.A, chartWindow); } catch { }
                    }
                }
                finally
                {
                    try
                    {
                        ctx.A.Clip = savedClip;
                        savedClip.Dispose();
                    }
                    catch { }
                }
                // Marks and zones above are drawn even when the gauge itself is switched off; this
                // gate only covers the card.
                if (!IsModuleActive(TapeSpeedGaugeEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11)) return;

                Rectangle rect = chartWindow.ClientRectangle;
                float gscale = (float)Math.Max(1d, Math.Min(FuelBurstCollapseRatio, TapeGaugeScale));
                // Card size is 176 by 212 units times the scale, placed 8 px from the right edge
                // and 26 px below the top.
                float gw = 176f * gscale, gh = 212f * gscale, gx0 = rect.Right - gw - 8f, gy0 = rect.Top + 26f;
                bool gPlaced = false;
                // When _tmRect has a width, the card reuses that rectangle and derives its scale
                // from the width.
                if (_tmRect.Width > 0) // reuse the previous frame's card rect
                {
                    gscale = _tmRect.Width / 176f; gw = 176f * gscale; gh = 212f * gscale;
                    gx0 = _tmRect.X; gy0 = _tmRect.Y; gPlaced = true;
                }
                else
                {
                    try
                    {
                        // Adaptive follow — ride just right of the newest bar.
                        var cv = chartWindow.CoordinatesConverter;
                        var lastBar = HistoricalData?[0, TradingPlatform.BusinessLayer.SeekOriginHistory.End] as TradingPlatform.BusinessLayer.HistoryItemBar;
                        if (cv != null && lastBar != null)
                        {
                            // Horizontally the card sits 60 px to the right of the newest bar's
                            // close time, but never so far right that it leaves the window.
                            float bx2 = (float)cv.GetChartX(lastBar.TimeRight) + 60f;
                            if (bx2 > rect.Left + 8f) gx0 = Math.Min(bx2, rect.Right - gw - 8f);
                            float yHigh = (float)cv.GetChartY(lastBar.High);
                            float yLow = (float)cv.GetChartY(lastBar.Low);
                            // Vertically the card is centered on the midpoint of the newest bar's
                            // high and low, then clamped between the top grid (plus 8 px) and the
                            // room left above the bottom grid.
                            float tmMid = (yHigh + yLow) * 0.5f - gh * 0.5f;
                            float gy1 = rect.Top + 26f;
                            if (_bsgTopGridBottomY != int.MinValue) gy1 = Math.Max(gy1, _bsgTopGridBottomY + 8f);
                            float fatMax = rect.Bottom - gh - 46f;
                            if (_bsgBottomGridTopY != int.MinValue) fatMax = Math.Min(fatMax, _bsgBottomGridTopY - gh - 46f);
                            if (fatMax > gy1)
                            {
                                float tgt = Math.Max(gy1, Math.Min(tmMid, fatMax));
                                // The remembered position only moves when the target shifts more
                                // than 8 px or the old position left the lane, which keeps the
                                // card from jittering every frame; a 5 px shift leaves it where it
                                // was.
                                if (_tapeGaugeYLast == int.MinValue || Math.Abs(tgt - _tapeGaugeYLast) > 8f) _tapeGaugeYLast = (int)tgt;
                                else if (_tapeGaugeYLast < gy1 || _tapeGaugeYLast > fatMax)
                                    _tapeGaugeYLast = (int)tgt; // off the lane → snap back
                                gy0 = _tapeGaugeYLast; gPlaced = true;
                            }
                        }
                    }
                    catch { }
                }

                // Fallbacks when the card was not placed: just below the top grid and any
                // _olBottomY edge, otherwise just above the bottom grid if that still leaves the
                // card below the top margin.
                if (gPlaced) { }
                else if (_bsgTopGridBottomY != int.MinValue)
                {
                    gy0 = _bsgTopGridBottomY + 24f;
                    if (_olBottomY != int.MinValue) gy0 = Math.Max(gy0, _olBottomY + 8f);
                }
                else if (_bsgBottomGridTopY != int.MinValue && (_bsgBottomGridTopY - gh - 8f) > rect.Top + 26f)
                    gy0 = _bsgBottomGridTopY - gh - 8f;

                // ── Burst pulse state ──
                double pulseRef = Math.Max(1d, Math.Min(ModeTransitionDelta, BarStatsTapeHotMult));
                // The pulse time is stamped whenever the pace ratio reaches the threshold, which
                // is the smaller of ModeTransitionDelta and BarStatsTapeHotMult but at least 1.
                if (tpsRate >= pulseRef) _tapePulseUtc = DateTime.UtcNow;

                // ── Flow color (bid/ask aggression imbalance) ──
                var sides = TapeSpeedSideRates(win);
                double rUp = sides.Item1, rDn = sides.Item2;
                double rSum = rUp + rDn;
                // Imbalance from -1 to 1: 30 per second bought against 10 sold gives (30-10)/40 =
                // 0.5.
                double flowT = rSum > 0d ? (rUp - rDn) / rSum : 0d;
                Color flowColor;
                if (Math.Abs(flowT) < DomFlowTFloor) flowColor = Color.FromArgb(120, 150, 165, SpringMaxRecoverySec);
                else
                {
                    // Below DomFlowTFloor the frame is neutral; above it alpha rises from 120 to
                    // 215 over the next 0.27 of imbalance and stays at 215 beyond that.
                    int fa = 120 + (int)(95d * Math.Min(1d, (Math.Abs(flowT) - DomFlowTFloor) / 0.27));
                    flowColor = flowT > 0d ? GetBullishColor(fa) : GetBearishColor(fa);
                }

                // ── Reading (persisted for the card-top readout) ──
                bool vAvail = false, vVerdictGood = false, vHasMirror = false;
                double vEffort = 0d, vRatio = 0d;
                string vVerdict = null, vFlowLbl = null, vMirrorLbl = null;
                Color vVerdictBand = OvTextMuted, vFlowCol = OvTextMuted;
                sbyte vBias = 0;
                double vSpeed = 0d, vWinVol = 0d;

                // Transforms and clip set below are undone by Restore in the finally block, so the
                // card-top readout draws in unscaled coordinates.
                GraphicsState baseState = ctx.A.Save();
                try
                {
                    // Scaling around the card's top-left corner lets everything below use fixed
                    // 176 by 212 unit coordinates.
                    if (gscale != 1f)
                    {
                        ctx.A.TranslateTransform(gx0, gy0);
                        ctx.A.ScaleTransform(gscale, gscale);
                        ctx.A.TranslateTransform(-gx0, -gy0);
                    }
                    // When the vertical meter is active the clip becomes empty, so the card draws
                    // nothing visible while seeding, verdict recording and waves still run.
                    if (IsModuleActive(TapeMeterVerticalEnabled, global::Trading.ComponentRegistry.ComponentRule.Level11)) ctx.A.SetClip(Rectangle.Empty);
                    OvSurface(ctx.A, new RectangleF(gx0, gy0, 176f, 212f), false, false, 249, true, new Color?(flowColor));

                    double burstAge = (DateTime.UtcNow - _tapePulseUtc).TotalSeconds;
                    // The burst outline fades over two seconds: alpha 200 at the pulse, 150 after
                    // 0.5 s, 0 at 2 s.
                    if (burstAge < 2d)
                    {
                        int ga = (int)(200d * (1d - burstAge / 2d));
                        using (GraphicsPath gr = OvRoundedPath(new RectangleF(gx0 - 1.5f, gy0 - 1.5f, 179f, 215f), 7.5f))
                            ctx.A.DrawPath(FpPen(Color.FromArgb(ga, OvHot.R, OvHot.G, OvHot.B), 2.2f, DashStyle.Solid), gr);
                    }

                    Font fGauge = OvFontNum, fBig = OvFontHero, fSm = OvFontMicro;
                    FloatHolder col = default;
                    float gX = 166f;
                    float lx2 = gx0 + 5f;

                    string gheaderL = Resources.TextResources.wz();
                    ctx.A.DrawString(gheaderL, fSm, FpBrush(Color.FromArgb(185, OvTextSec.R, OvTextSec.G, OvTextSec.B)), lx2, gy0 + 3f);

                    int tpsWin = Math.Max(20, Math.Min(500, TapeImpactSampleTrades));

                    // ── Baseline seeding from bar history (once per symbol) ──
                    try
                    {
                        string seedSym = Symbol?.Name;
                        // Seeding runs at most once per symbol; with no tick size or four bars or
                        // fewer it is skipped and retried on the next frame.
                        if (TapeSeedNeeded(seedSym))
                        {
                            double tick = Symbol?.TickSize ?? 0d;
                            HistoricalData history = HistoricalData;
                            int barCount = history != null ? history.Count : 0;
                            if (tick > 0d && barCount > 4)
                            {
                                var bar1 = history[1, SeekOriginHistory.End] as HistoryItemBar;
                                var bar2 = history[2, SeekOriginHistory.End] as HistoryItemBar;
                                // Nominal bar length from the opening times of the two newest
                                // completed bars.
                                double barSec = bar1 != null && bar2 != null ? (bar1.TimeLeft - bar2.TimeLeft).TotalSeconds : 0d;
                                bool irregular = false;
                                try
                                {
                                    long minSpan = long.MaxValue, maxSpan = 0L;
                                    int probe = Math.Min(10, barCount - 1);
                                    for (int i = 1; i <= probe; i++)
                                    {
                                        var pb = history[i, SeekOriginHistory.End] as HistoryItemBar;
                                        if (pb == null) continue;
                                        long span = pb.TimeRight.Ticks - pb.TimeLeft.Ticks;
                                        if (span <= 0L) continue;
                                        if (span < minSpan) minSpan = span;
                                        if (span > maxSpan) maxSpan = span;
                                    }
                                    // Bars count as irregular when the longest of up to ten
                                    // completed bar spans exceeds the shortest by more than half:
                                    // spans 60, 60 and 100 s exceed 90, so they are irregular.
                                    irregular = minSpan != long.MaxValue && maxSpan > minSpan + minSpan / 2L;
                                }
                                catch { }

                                // Regular bars are only used when their spacing is between one
                                // second and one hour.
                                if (irregular || barSec >= 1d && barSec <= 3600d)
                                {
                                    // Ticks-per-contract calibration needs regular bars of at most
                                    // 180 s, so each chunk spans a short, comparable interval.
                                    bool calibrate = !irregular && barSec <= 180d;
                                    // Regular bars are grouped into chunks of about 110 s: 60 s
                                    // bars give a step of 2, 10 s bars a step of 11.
                                    int step = irregular ? 1 : Math.Max(1, (int)Math.Round(110d / barSec));
                                    double seedVol = 0d, seedEff = 0d;
                                    int seedSec = 0, effN = 0;
                                    var vols = new List<double>(800);
                                    int covered = 0;
                                    int idx = 1;
                                    if (irregular)
                                    {
                                        // History is read from the newest completed bar backwards
                                        // until it covers one day or yields 800 chunks.
                                        while (idx <= barCount - 1 && covered < 86400 && vols.Count < 800)
                                        {
                                            double cVol = 0d, cSec = 0d, cOpen = 0d, cClose = 0d;
                                            int used = 0;
                                            bool any = false;
                                            // Irregular bars are chained until their gaps add up
                                            // to 110 s; each gap is measured to the next newer
                                            // bar's open, so bar 0 only serves as the reference
                                            // for bar 1.
                                            while (idx + used <= barCount - 1 && cSec < 110d)
                                            {
                                                var cur = history[idx + used, SeekOriginHistory.End] as HistoryItemBar;
                                                var newer = history[idx + used - 1, SeekOriginHistory.End] as HistoryItemBar;
                                                used++;
                                                if (cur == null || newer == null) break;
                                                double gap = (newer.TimeLeft - cur.TimeLeft).TotalSeconds;
                                                // Gaps of zero or less and gaps over 2700 s are
                                                // skipped so session breaks do not inflate the
                                                // covered time.
                                                if (gap <= 0d || gap > 2700d) continue;
                                                // Close comes from the newest bar of the chunk and
                                                // open from the oldest, so the pair gives the whole
                                                // chunk's move.
                                                if (!any) cClose = cur.Close;
                                                cOpen = cur.Open;
                                                cVol += Math.Max(0d, cur.Volume);
                                                cSec += gap;
                                                any = true;
                                            }
                                            if (used <= 0) break;
                                            if (any && cSec > 0d)
                                            {
                                                covered += (int)cSec;
                                                if (cVol > 0d) vols.Add(cVol);
                                                // Only the first six hours (21600 s) of chunks feed
                                                // the pace baseline; later chunks still add volume
                                                // samples.
                                                if (seedSec < 21600)
                                                {
                                                    seedVol += cVol;
                                                    seedSec += (int)cSec;
                                                    // Efficiency samples use at most 400 chunks, and on
                                                    // irregular bars only those spanning 60 to 200 s.
                                                    if (cVol > 0d && effN < 400 && cSec >= 60d && cSec <= 200d)
                                                    {
                                                        // Ticks moved per contract for one chunk: a 3-point
                                                        // move with a 0.25 tick on 1,200 contracts is 12
                                                        // ticks / 1,200 = 0.01.
                                                        seedEff += Math.Abs(cClose - cOpen) / tick / cVol;
                                                        effN++;
                                                    }
                                                }
                                            }
                                            idx += used;
                                        }
                                    }
                                    else
                                    {
                                        while (idx + step <= barCount - 1 && covered < 86400 && vols.Count < 800)
                                        {
                                            double cVol = 0d, cOpen = 0d, cClose = 0d;
                                            bool whole = true;
                                            for (int k = 0; k < step; k++)
                                            {
                                                // Index k 0 is the newest bar of the chunk; a
                                                // missing bar ends the scan instead of producing a
                                                // short chunk.
                                                var kb = history[idx + k, SeekOriginHistory.End] as HistoryItemBar;
                                                if (kb == null) { whole = false; break; }
                                                cVol += Math.Max(0d, kb.Volume);
                                                if (k == 0) cClose = kb.Close;
                                                if (k == step - 1) cOpen = kb.Open;
                                            }
                                            if (!whole) break;
                                            // Coverage uses the nominal bar length times the step,
                                            // not the bars' real timestamps.
                                            covered += (int)(step * barSec);
                                            if (cVol > 0d) vols.Add(cVol);
                                            if (seedSec < 21600)
                                            {
                                                seedVol += cVol;
                                                seedSec += (int)(step * barSec);
                                                if (calibrate && cVol > 0d && effN < 400)
                                                {
                                                    seedEff += Math.Abs(cClose - cOpen) / tick / cVol;
                                                    effN++;
                                                }
                                            }
                                            idx += step;
                                        }
                                    }
                                    TapeSeedBaseline(seedSym, seedVol, seedSec, seedEff, effN);
                                    // With at least LifecycleLookback samples the 90th-percentile
                                    // chunk volume becomes the quiet-tape floor; with 100 sorted
                                    // samples that is the value at index 90.
                                    if (vols.Count >= LifecycleLookback)
                                    {
                                        vols.Sort();
                                        _tvVolFloorRef = vols[(int)(vols.Count * 0.9)];
                                    }
                                    else _tvVolFloorRef = 0d;
                                    if (TvMarksActive)
                                    {
                                        try
                                        {
                                            TvLoadMarks(seedSym);
                                            // Historic marks are backfilled only when efficiency
                                            // was calibrated from regular bars.
                                            if (calibrate) TvBackfillMarks(history, barCount, barSec, step, tick, seedSym);
                                            tapeEvents.Sort(DelegateCache.PriceBucketComparer03 ?? (DelegateCache.PriceBucketComparer03 = new Comparison<PriceBucket>(DelegateCache.Instance.CompareByPrice3)));
                                            // After sorting, the oldest entries at the front are
                                            // removed so at most FpLadderFillMaxRows remain.
                                            if (tapeEvents.Count > FpLadderFillMaxRows) tapeEvents.RemoveRange(0, tapeEvents.Count - FpLadderFillMaxRows);
                                        }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    // Unusable bar spacing still records the symbol with a zero
                                    // baseline, so seeding is not retried for it.
                                    TapeSeedBaseline(seedSym, 0d, 0, 0d, 0);
                                    _tvVolFloorRef = 0d;
                                }
                            }
                        }
                    }
                    catch { }

                    long buyMix = 0L;
                    var tpswDual = TapeEffortResult(tpsWin, buyMix);
                    // A reading needs at least 20 trades; a verdict additionally needs a seeded
                    // baseline.
                    bool tpswValid = tpswDual.Item1 && tpswDual.Item6 >= 20L;
                    bool tpsAvail = tpswValid && tpswDual.Item2;
                    int tpsNeed = TapeBaselineSeconds();
                    double effort = tpswDual.Item3;
                    Color effortCol = effort > 0d ? GetDeltaPosColor(235) : effort < 0d ? GetDeltaNegColor(235) : Color.FromArgb(210, OvTextSec.R, OvTextSec.G, OvTextSec.B);
                    string verdict; Color vColor;
                    bool verdictGood;
                    // Without a baseline, or while live tape is shorter than three times the
                    // sampled span, the warming label is shown: a 40 s sample needs 120 s of tape,
                    // so 100 s is not enough.
                    if (!tpswValid) { verdict = Resources.TextResources.abB(); vColor = OvTextMuted; verdictGood = false; }
                    else if (!tpswDual.Item2 || tpsNeed < tpswDual.Rest.Item3 * 3) { verdict = Resources.TextResources.abb(); vColor = OvTextMuted; verdictGood = false; }
                    else
                    {
                        // Pace 1.5 or more is a burst and pace above 0 but under 0.8 is slow;
                        // absorption 1.6 or more means much volume for little move, 0.6 or less
                        // means the move came cheap.
                        bool burst = tpswDual.Item4 >= 1.5, fast = tpswDual.Item4 > 0d && tpswDual.Item4 < 0.8;
                        bool spot = tpswDual.Item5 >= 1.6, dry = tpswDual.Item5 <= 0.6;
                        // Burst with cheap movement is checked before burst with absorption, then
                        // absorption alone, then cheap movement at a pace that is not slow;
                        // anything else is the neutral verdict.
                        if (burst && dry) { verdict = Resources.TextResources.aBy(); vColor = OvWarn; verdictGood = true; }
                        else if (burst && spot) { verdict = Resources.TextResources.aBZ(); vColor = effortCol; verdictGood = true; }
                        else if (spot) { verdict = Resources.TextResources.aBY(); vColor = OvAccent; verdictGood = true; }
                        else if (dry && !fast) { verdict = Resources.TextResources.aBx(); vColor = OvWarn; verdictGood = true; }
                        else { verdict = Resources.TextResources.Pm(); vColor = OvTextMuted; verdictGood = false; }
                    }
                    // sign = aggressor side for burst verdicts, else the side that dominates the rest rates
                    sbyte signOne = 0;
                    if (verdictGood)
                    {
                        // For the two absorption verdicts the sign follows the net move; for the
                        // others one side's volume must beat the other by more than 15%, so 1,151
                        // against 1,000 counts and 1,150 does not.
                        if (verdict == Resources.TextResources.aBY() || verdict == Resources.TextResources.aBZ()) signOne = effort > 0d ? (sbyte)1 : effort < 0d ? (sbyte)-1 : (sbyte)0;
                        else if (tpswDual.Rest.Item1 > tpswDual.Rest.Item2 * 1.15) signOne = 1;
                        else if (tpswDual.Rest.Item2 > tpswDual.Rest.Item1 * 1.15) signOne = -1;
                    }
                    // too quiet to trust → no verdict is safer than a wrong one.
                    if (verdictGood && TapeVerdictFloorPct > 0 && _tvVolFloorRef > 0d &&
                        tpswDual.Item7 < _tvVolFloorRef * TapeVerdictFloorPct / 100d)
                    { verdictGood = false; verdict = verdict.ToLowerInvariant() + Resources.TextResources.abC(); vColor = OvTextMuted; }
                    // Every frame's verdict is recorded, while saving the marks happens at most
                    // once per ModeInactiveThreshold seconds.
                    if (TvMarksActive)
                    {
                        try { TvRecordVerdict(verdict, verdictGood, tpswDual.Item5, signOne, Symbol?.Name); } catch { }
                        if ((DateTime.UtcNow - _tvSaveUtc).TotalSeconds > ModeInactiveThreshold) { _tvSaveUtc = DateTime.UtcNow; try { TvSaveMarks(Symbol?.Name); } catch { } }
                    }

                    // ── Wave track: volume vs displacement of the latest wave against the previous one ──
                    sbyte waveSign = 0;
                    bool waveSpot = false;
                    try
                    {
                        // Advances the wave state with prints that arrived since the last frame.
                        TapeWaves(Math.Max(1, TapeWaveRevTicks));
                        bool hasUp = _twUpEndSec > 0L, hasDn = _twDnEndSec > 0L;
                        // The side whose wave finished most recently is compared with its own
                        // previous wave; a tie goes to the up side.
                        sbyte sideSel = (sbyte)(hasUp && (!hasDn || _twUpEndSec >= _twDnEndSec) ? 1 : hasDn ? -1 : 0);
                        if (sideSel != 0)
                        {
                            int selNet = sideSel > 0 ? _twUpNet : _twDnNet;
                            double selVol = sideSel > 0 ? _twUpVol : _twDnVol;
                            int prvNet = sideSel > 0 ? _twUpPrevNet : _twDnPrevNet;
                            double prvVol = sideSel > 0 ? _twUpPrevVol : _twDnPrevVol;
                            if (selVol > 0d && prvVol > 0d && prvNet != 0 && selNet != 0)
                            {
                                double vr = selVol / prvVol;
                                double nr = (double)Math.Abs(selNet) / Math.Abs(prvNet);
                                // Absorbing wave: at least 1.4 times the volume for at most 0.7
                                // times the move, e.g. 1,400 against 1,000 contracts for 3 ticks
                                // against 5. The dry wave is the reverse.
                                bool spotWave = vr >= 1.4 && nr <= 0.7;
                                bool dryWave = vr <= 0.7 && nr >= 1.4;
                                if (spotWave || dryWave)
                                {
                                    // Freshness gate: a wave from more than 5 minutes ago is not shown.
                                    long waveEndSec = sideSel > 0 ? _twUpEndSec : _twDnEndSec;
                                    long waveAgeSec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - waveEndSec;
                                    // Only waves that ended within the last 300 s change the
                                    // card's flow line, although the wave is recorded as a mark
                                    // regardless of age.
                                    if (waveAgeSec <= 300L)
                                    {
                                        waveSign = sideSel;
                                        waveSpot = spotWave;
                                    }
                                    if (TvMarksActive)
                                    {
                                        try { TvRecordWave(sideSel, spotWave, nr, sideSel > 0 ? _twUpEndSec : _twDnEndSec, sideSel > 0 ? _twUpSecs : _twDnSecs, sideSel > 0 ? _twUpExtPt : _twDnExtPt, Symbol?.Name); } catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Header right side shows the pace; the large figure below it is the signed
                    // net move of the sample in ticks.
                    string speedStr = Resources.TextResources.abc() + speed.ToString(Resources.TextResources.ad()) + Resources.TextResources.abD();
                    vSpeed = speed;
                    SizeF szV = ctx.A.MeasureString(speedStr, fSm);
                    ctx.A.DrawString(speedStr, fSm, FpBrush(Color.FromArgb(165, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2 + gX - szV.Width, gy0 + 3f);
                    string deltaStr = effort > 0d ? Resources.TextResources.Dr() + Math.Abs(effort).ToString(Resources.TextResources.aF()) + Resources.TextResources.aO()
                                    : effort < 0d ? Resources.TextResources.DS() + Math.Abs(effort).ToString(Resources.TextResources.aF()) + Resources.TextResources.aO() : Resources.TextResources.abd();
                    ctx.A.DrawString(deltaStr, fBig, FpBrush(effortCol), lx2 - 1f, gy0 + 9f);

                    col.A = lx2;
                    float ct2 = gX;
                    float ty = gy0 + 82f, th = 48f;
                    float tr = ty + th + 1f;
                    float lineGap = 11f;
                    // The trail is built from the same trade count as the effort sample, limited
                    // to the last TAPE_ROLL_CAP seconds.
                    int seriesCount = TapeWindowSeries(tpsWin, _tapeWinPt, _tapeWinVol, _tapeWinBuy, _tapeWinSell, buyMix);

                    // Sample volume is shown in thousands from 1,000 upward.
                    string volStr = tpswDual.Item7 >= 1000d ? (tpswDual.Item7 / 1000d).ToString(Resources.TextResources.ad()) + Resources.TextResources.abE()
                                  : tpswDual.Item7 > 0d ? tpswDual.Item7.ToString(Resources.TextResources.aF()) + Resources.TextResources.Vq() : Resources.TextResources.ue();
                    SizeF volSz = ctx.A.MeasureString(volStr, fGauge);
                    ctx.A.DrawString(volStr, fGauge, FpBrush(Color.FromArgb(tpswDual.Item7 > 0d ? 225 : 130, OvTextSec.R, OvTextSec.G, OvTextSec.B)), lx2 + gX - volSz.Width, gy0 + 16f);
                    // Shows the sampled span in seconds and the number of trades in it.
                    string sampleStr = tpswDual.Rest.Item3.ToString() + Resources.TextResources.abe() + tpswDual.Item6.ToString() + Resources.TextResources.cZ();
                    ctx.A.DrawString(sampleStr, fSm, FpBrush(Color.FromArgb(tpswValid ? 175 : 125, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2, gy0 + 28f);
                    // The scale label is the one computed in the previous frame; when it does not
                    // fit beside the sample text only its first word is used, and it is dropped if
                    // even that does not fit.
                    if (_tapeScaleLbl != null)
                    {
                        string scaleStr = _tapeScaleLbl;
                        StringFormat sf = StringFormat.GenericTypographic;
                        float sampleW = ctx.A.MeasureString(sampleStr, fSm, int.MaxValue, sf).Width;
                        float scaleW = ctx.A.MeasureString(scaleStr, fSm, int.MaxValue, sf).Width;
                        if (sampleW + scaleW + 6f > gX)
                        {
                            scaleStr = scaleStr.Split(' ')[0];
                            scaleW = ctx.A.MeasureString(scaleStr, fSm, int.MaxValue, sf).Width;
                        }
                        if (sampleW + scaleW + 3f <= gX)
                            ctx.A.DrawString(scaleStr, fSm, FpBrush(Color.FromArgb(140, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2 + gX - scaleW - 1f, gy0 + 28f);
                    }

                    // ── Rolling trail: volume bars plus a price step line centered on the first sample ──
                    int trWidth = Math.Max(TAPE_ROLL_CAP, seriesCount);
                    float rollTop = gy0 + 38f, rollH = 40f, rollBot = rollTop + rollH, rollMid = rollTop + rollH * 0.5f;
                    // Slot width in units; since seriesCount never exceeds the array length,
                    // trWidth equals TAPE_ROLL_CAP and the slot width stays fixed.
                    float pxR = gX / trWidth;
                    ctx.A.FillRectangle(FpBrush(Color.FromArgb(70, OvQuickBtnSize, 34, 44)), lx2, rollTop, gX, rollH);
                    long rT0 = 0L, rollMax = 0L, trMaxV = 1L;
                    bool rollT0 = false;
                    for (int i2 = 0; i2 < seriesCount; i2++)
                    {
                        if (_tapeWinPt[i2] != 0L)
                        {
                            // Price is measured from the first second that had a print, and
                            // rollMax is the largest distance from it in ticks.
                            if (!rollT0) { rT0 = _tapeWinPt[i2]; rollT0 = true; }
                            long df = Math.Abs(_tapeWinPt[i2] - rT0);
                            if (df > rollMax) rollMax = df;
                        }
                        if (_tapeWinVol[i2] > trMaxV) trMaxV = _tapeWinVol[i2];
                    }
                    // At least 2 ticks of range, so a flat tape does not stretch one tick across
                    // the panel; with a 40 unit panel each range unit gets 17 units of
                    // half-height, e.g. 4.25 per tick for a 4-tick range.
                    long rollRange = Math.Max(2L, rollMax);
                    float pyR = (rollH * 0.5f - 3f) / rollRange;
                    for (int i2 = 0; i2 < seriesCount; i2++)
                    {
                        long volT = _tapeWinVol[i2];
                        if (volT <= 0L) continue;
                        // Slots are laid out from the right edge, so the newest second is always
                        // rightmost.
                        float x0 = lx2 + gX - (seriesCount - i2) * pxR;
                        // Bars are up to 13 units high relative to the busiest second, and at
                        // least 1 unit.
                        float bh = Math.Max(1f, (float)volT / trMaxV * 13f);
                        long buyV = _tapeWinBuy[i2], sellV = _tapeWinSell[i2];
                        // Bars are colored by whichever side traded more in that second, neutral
                        // on a tie.
                        Color barColor = buyV > sellV ? GetDeltaPosColor(150) : sellV > buyV ? GetDeltaNegColor(150) : Color.FromArgb(TAPE_ROLL_CAP, 150, 165, SpringMaxRecoverySec);
                        ctx.A.FillRectangle(FpBrush(barColor), x0, rollBot - bh, Math.Max(1f, pxR - 0.3f), bh);
                    }
                    ctx.A.DrawLine(FpPen(Color.FromArgb(120, 150, 165, SpringMaxRecoverySec), 1f, DashStyle.Solid), lx2, rollMid, lx2 + gX, rollMid);
                    float pxPrevR = 0f, pyPrevR = 0f; bool rollDrawn = false;
                    var rollPen = FpPen(Color.FromArgb(238, 228, 240, 252), 1.4f, DashStyle.Solid);
                    // The price line is drawn as steps, horizontal then vertical, skipping seconds
                    // without a print, and clamped one unit inside the panel.
                    for (int i2 = 0; i2 < seriesCount; i2++)
                    {
                        if (_tapeWinPt[i2] == 0L) continue;
                        float xR = lx2 + gX - (seriesCount - i2) * pxR + pxR * 0.5f;
                        float yR = rollMid - (_tapeWinPt[i2] - rT0) * pyR;
                        yR = Math.Max(rollTop + 1f, Math.Min(rollBot - 1f, yR));
                        if (rollDrawn) { ctx.A.DrawLine(rollPen, pxPrevR, pyPrevR, xR, pyPrevR); ctx.A.DrawLine(rollPen, xR, pyPrevR, xR, yR); }
                        pxPrevR = xR; pyPrevR = yR; rollDrawn = true;
                    }
                    // The last price is carried to the right edge so the current level stays
                    // visible.
                    if (rollDrawn) ctx.A.DrawLine(rollPen, pxPrevR, pyPrevR, lx2 + gX, pyPrevR);
                    // Saved for the next frame, where it is drawn next to the sample label.
                    _tapeScaleLbl = Resources.TextResources.WT() + rollRange.ToString() + Resources.TextResources.abF();

                    // ── Relative-volume chamber with its two gates ──
                    ctx.A.FillRectangle(FpBrush(Color.FromArgb(96, 22, LifecycleLookback, SwingLegLookback)), col.A, ty, ct2, th);
                    // The two gate lines sit at absorption 1.6 and 0.6, placed by ComputeAlpha as
                    // a fraction of the chamber height measured from its bottom.
                    float cA = ty + th - ComputeAlpha(1.6) * th;
                    float cB = ty + th - ComputeAlpha(0.6) * th;
                    ctx.A.FillRectangle(FpBrush(Color.FromArgb(14, TAPE_ROLL_CAP, 200, 235)), col.A, ty, ct2, cA - ty);
                    ctx.A.FillRectangle(FpBrush(Color.FromArgb(14, 255, 170, 90)), col.A, cB, ct2, ty + th - cB);
                    Pen chamPen = FpPen(Color.FromArgb(120, 205, 216, 228), 1f, DashStyle.Solid);
                    ctx.A.DrawLine(chamPen, col.A, cA, col.A + ct2, cA);
                    ctx.A.DrawLine(chamPen, col.A, cB, col.A + ct2, cB);
                    ctx.A.DrawRectangle(FpPen(Color.FromArgb(150, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, DashStyle.Solid), col.A, ty, ct2 - 1f, th - 1f);

                    // Selects the top band for the absorption verdicts, the bottom band for the
                    // cheap-movement ones, and none otherwise.
                    layout.SelectedIndex = (verdict == Resources.TextResources.aBZ() || verdict == Resources.TextResources.aBY()) ? 2 : ((verdict == Resources.TextResources.aBy() || verdict == Resources.TextResources.aBx()) ? 0 : -1);
                    // Slow pace with cheap movement replaces the bottom band's caption with one
                    // chosen by the direction of the net move.
                    bool burstLow = tpsAvail && tpswDual.Item5 <= 0.6 && tpswDual.Item4 > 0d && tpswDual.Item4 < 0.8;
                    string verdictLine = burstLow ? (effort >= 0d ? Resources.TextResources.abg() : Resources.TextResources.abG()) : Resources.TextResources.abf();
                    layout.Font = OvFontMicro;
                    layout.TabHeight = layout.Font.GetHeight(ctx.A);
                    DrawModeTab(Resources.TextResources.abH(), ty + 1f, 2, Color.FromArgb(150, 205, 235), cA - ty, ref ctx, ref col, ref layout);
                    DrawModeTab(Resources.TextResources.abh(), cA + 1f, 1, OvTextMuted, cB - cA, ref ctx, ref col, ref layout);
                    DrawModeTab(verdictLine, cB + 1f, 0, burstLow ? OvTextMuted : OvWarn, ty + th - cB, ref ctx, ref col, ref layout);

                    if (tpswValid && tpsAvail)
                    {
                        // Trail of the last cadence/volume ratio samples, one per second.
                        string trailSym = null;
                        try { trailSym = Symbol?.Name; } catch { }
                        // The trail is emptied when the symbol changes so samples from another
                        // instrument are not connected.
                        if (_tgTrSym != trailSym)
                        { _tgTrSym = trailSym; _tgTrCount = 0; }
                        long nowTsAq = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
                        // One sample is appended per UTC second, however many frames are drawn in
                        // that second.
                        if (nowTsAq != _tgTrSec)
                        {
                            _tgTrSec = nowTsAq;
                            // When the trail is full the oldest sample is dropped by shifting the
                            // rest left by one.
                            if (_tgTrCount == TG_TRAIL_N)
                            {
                                Array.Copy(_tgTrE, 1, _tgTrE, 0, 17);
                                Array.Copy(_tgTrR, 1, _tgTrR, 0, 17);
                                _tgTrCount--;
                            }
                            _tgTrE[_tgTrCount] = (float)tpswDual.Item4;
                            _tgTrR[_tgTrCount] = (float)tpswDual.Item5;
                            _tgTrCount++;
                        }

                        float prevSurfX = 0f, prevSurfY = 0f; bool surfDrawn = false;
                        for (int i = 0; i < _tgTrCount; i++)
                        {
                            // Samples are spaced from the right end of the chamber, newest
                            // rightmost; points that would fall left of the chamber are skipped.
                            float sx = col.A + ct2 - 8f - (_tgTrCount - 1 - i) * ((ct2 - 16f) / 17);
                            if (sx < col.A + 2f) continue;
                            float sy = ty + th - ComputeAlpha(_tgTrR[i]) * th;
                            // Line alpha fades from 160 for the newest segment to 45 for the
                            // oldest.
                            int sa = 45 + (int)(115f * i / Math.Max(1, _tgTrCount - 1));
                            if (surfDrawn)
                                ctx.A.DrawLine(FpPen(Color.FromArgb(sa / 2, effortCol.R, effortCol.G, effortCol.B), 1f, DashStyle.Solid), prevSurfX, prevSurfY, sx, sy);
                            prevSurfX = sx; prevSurfY = sy; surfDrawn = true;
                        }
                        float xNow = col.A + ct2 - 8f;
                        float yNow = ty + th - ComputeAlpha(tpswDual.Item5) * th;
                        // The current dot grows from 2.5 to 6 units as pace rises from
                        // IcebergIntervalCvThreshold to 2.1 above it.
                        float rad = 2.5f + 3.5f * (float)Math.Min(1d, Math.Max(0d, (tpswDual.Item4 - IcebergIntervalCvThreshold) / 2.1));
                        ctx.A.FillEllipse(FpBrush(Color.FromArgb(70, effortCol.R, effortCol.G, effortCol.B)), xNow - rad - 2.5f, yNow - rad - 2.5f, (rad + 2.5f) * 2f, (rad + 2.5f) * 2f);
                        ctx.A.FillEllipse(FpBrush(Color.FromArgb(250, effortCol.R, effortCol.G, effortCol.B)), xNow - rad, yNow - rad, rad * 2f, rad * 2f);
                    }
                    else ctx.A.DrawString(tpswValid ? Resources.TextResources.abb() : Resources.TextResources.abB(), fSm,
                        FpBrush(Color.FromArgb(140, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), col.A + ct2 / 2f - 26f, ty + th / 2f - 6f);

                    // foot — two cells
                    string consStr = tpswValid ? Resources.TextResources.WV() + FormatPrice(tpswDual.Item4, 0.8, 1.5) : Resources.TextResources.ue();
                    string restStr = tpsAvail ? Resources.TextResources.WV() + FormatPrice(tpswDual.Item5, 0.6, 1.6) : Resources.TextResources.ue();
                    SolidBrush grayB = FpBrush(Color.FromArgb(205, OvTextSec.R, OvTextSec.G, OvTextSec.B));
                    ctx.A.DrawString(Resources.TextResources.abI() + consStr, fSm, grayB, lx2, tr + 0.5f);
                    string badStr = Resources.TextResources.abi() + restStr + Resources.TextResources.abJ();
                    SizeF badSz = ctx.A.MeasureString(badStr, fSm);
                    ctx.A.DrawString(badStr, fSm, grayB, lx2 + gX - badSz.Width, tr + 0.5f);

                    // line 2 — flow label from aggressor share and effort
                    string flowLbl = null, revLbl = null; Color flowCol = OvTextMuted;
                    bool hasMirror = false;
                    double domFlow = tpswDual.Rest.Item1 + tpswDual.Rest.Item2;
                    if (tpswValid && domFlow > 0d)
                    {
                        double consShare = tpswDual.Rest.Item1 / domFlow;
                        // Buyers dominate at a buy share of 57.5% or more and sellers at 42.5% or
                        // less; price direction needs a net move of at least 2 ticks either way.
                        int aSide = consShare >= 0.575 ? 1 : consShare <= 0.425 ? -1 : 0;
                        int wSide = tpswDual.Item3 >= 2d ? 1 : tpswDual.Item3 <= -2d ? -1 : 0;
                        Color bullCol = GetDeltaPosColor(255), bearCol = GetDeltaNegColor(255);
                        hasMirror = true;
                        // Each aggressor side is paired with price direction: agreement, a flat
                        // price and a move against the aggressors each pick their own label; with
                        // no dominant side only direction decides, and those labels are drawn in
                        // the plain style.
                        if (aSide > 0 && wSide > 0) { flowLbl = Resources.TextResources.abj(); flowCol = bullCol; }
                        else if (aSide > 0 && wSide == 0) { flowLbl = Resources.TextResources.abK(); flowCol = bearCol; }
                        else if (aSide > 0) { flowLbl = Resources.TextResources.abk(); flowCol = bearCol; }
                        else if (aSide < 0 && wSide < 0) { flowLbl = Resources.TextResources.abk(); flowCol = bearCol; }
                        else if (aSide < 0 && wSide == 0) { flowLbl = Resources.TextResources.abL(); flowCol = bullCol; }
                        else if (aSide < 0) { flowLbl = Resources.TextResources.abj(); flowCol = bullCol; }
                        else if (wSide == 0) { flowLbl = Resources.TextResources.abl(); hasMirror = false; }
                        else { flowLbl = wSide > 0 ? Resources.TextResources.abm() : Resources.TextResources.abM(); hasMirror = false; }
                        // The dominant side's share as a whole percent: a buy share of 0.6 gives
                        // 60.
                        if (aSide != 0) revLbl = ((int)Math.Round(Math.Max(consShare, 1d - consShare) * 100d)).ToString() + Resources.TextResources.cx();
                    }
                    // The readout beside the last close uses these saved values, taken before a
                    // fresh wave replaces the flow line on the card.
                    vAvail = tpswValid;
                    vEffort = tpswDual.Item3;
                    vRatio = tpswDual.Item4;
                    vVerdict = verdict; vVerdictBand = vColor; vVerdictGood = verdictGood; vBias = signOne;
                    vFlowLbl = flowLbl; vFlowCol = flowCol; vHasMirror = hasMirror; vMirrorLbl = revLbl;
                    vWinVol = tpswDual.Item7;

                    // a fresh wave replaces the flow line
                    if (waveSign != 0)
                    {
                        flowLbl = (waveSpot ? Resources.TextResources.abn() : Resources.TextResources.abN()) + (waveSign > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS());
                        revLbl = null; hasMirror = true; flowCol = waveSpot ? OvWarn : OvAccent;
                    }

                    Font vFont = verdictGood ? OvFont(false, 9.5f, true, false) : fSm;
                    SizeF stateSz = ctx.A.MeasureString(verdict, vFont);
                    // A verdict wider than the card is redrawn in the 8-point font.
                    if (stateSz.Width > gX) { vFont = OvFont(false, 8f, true, false); stateSz = ctx.A.MeasureString(verdict, vFont); }
                    float fVnow = lx2;
                    if (flowLbl != null)
                    {
                        StringFormat rt = StringFormat.GenericTypographic;
                        Font fFlow = hasMirror ? OvFont(false, 9.5f, true, false) : fSm;
                        float flowW = ctx.A.MeasureString(flowLbl, fFlow, int.MaxValue, rt).Width;
                        float revW = revLbl != null ? ctx.A.MeasureString(revLbl, fSm, int.MaxValue, rt).Width + 4f : 0f;
                        float line2W = flowW + revW + 10f + stateSz.Width;
                        // When line two is too wide, space is recovered in order: smaller flow
                        // font, then the share percent, then the verdict's quiet suffix, then a
                        // shorter label prefix; if it still does not fit the flow label is dropped
                        // and the verdict keeps the line.
                        if (line2W > gX && hasMirror)
                        { fFlow = OvFont(false, 8f, true, false); flowW = ctx.A.MeasureString(flowLbl, fFlow, int.MaxValue, rt).Width; line2W = flowW + revW + 10f + stateSz.Width; }
                        if (line2W > gX && revLbl != null) { revLbl = null; revW = 0f; line2W = flowW + 10f + stateSz.Width; }
                        if (line2W > gX && verdict.EndsWith(Resources.TextResources.abC(), StringComparison.Ordinal))
                        { verdict = verdict.Substring(0, verdict.Length - 8); stateSz = ctx.A.MeasureString(verdict, vFont); line2W = flowW + revW + 10f + stateSz.Width; }
                        if (line2W > gX) // shorten the word, never clip the pixels
                        {
                            string fShort = flowLbl.StartsWith(Resources.TextResources.abO(), StringComparison.Ordinal) ? Resources.TextResources.abp() + flowLbl.Substring(6)
                                          : flowLbl.StartsWith(Resources.TextResources.abo(), StringComparison.Ordinal) ? Resources.TextResources.abP() + flowLbl.Substring(7) : flowLbl;
                            if (!ReferenceEquals(fShort, flowLbl))
                            { flowLbl = fShort; flowW = ctx.A.MeasureString(flowLbl, fFlow, int.MaxValue, rt).Width; line2W = flowW + revW + 10f + stateSz.Width; }
                        }
                        if (line2W > gX) flowLbl = null; // state always wins
                    }
                    if (flowLbl != null)
                    {
                        StringFormat rtb = StringFormat.GenericTypographic;
                        Font fFlow = hasMirror ? OvFont(false, 9.5f, true, false) : fSm;
                        float flowW = ctx.A.MeasureString(flowLbl, fFlow, int.MaxValue, rtb).Width;
                        float revW = revLbl != null ? ctx.A.MeasureString(revLbl, fSm, int.MaxValue, rtb).Width + 4f : 0f;
                        if (flowW + revW + 10f + stateSz.Width > gX) { fFlow = OvFont(false, 8f, true, false); flowW = ctx.A.MeasureString(flowLbl, fFlow, int.MaxValue, rtb).Width; }
                        // The line sits two units higher when the text is drawn in the larger bold
                        // font.
                        float flowY = tr + lineGap + (verdictGood || hasMirror ? 25f : 27f);
                        ctx.A.DrawString(flowLbl, fFlow, FpBrush(Color.FromArgb(hasMirror ? 245 : 150, flowCol.R, flowCol.G, flowCol.B)), lx2, flowY);
                        if (revLbl != null)
                            ctx.A.DrawString(revLbl, fSm, FpBrush(Color.FromArgb(150, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2 + flowW + 4f, flowY + 2f);
                        fVnow = lx2 + gX - stateSz.Width - 5f;
                    }

                    int stateAge = tpsNeed;
                    // Live tape age is shown in hours from 3600 s, below that in multiples of
                    // MicroLogHeartbeatIntervalSec seconds, and otherwise in seconds.
                    string ageMark = stateAge >= 3600 ? Resources.TextResources.abq() + (stateAge / 3600).ToString() + Resources.TextResources.am() + (stateAge % 3600 / MicroLogHeartbeatIntervalSec > 0 ? Resources.TextResources.cA() + (stateAge % 3600 / MicroLogHeartbeatIntervalSec).ToString() + Resources.TextResources.aN() : Resources.TextResources.G())
                              : stateAge >= MicroLogHeartbeatIntervalSec ? Resources.TextResources.abq() + (stateAge / MicroLogHeartbeatIntervalSec).ToString() + Resources.TextResources.aN()
                              : stateAge > 0 ? Resources.TextResources.abq() + stateAge.ToString() + Resources.TextResources.an() : Resources.TextResources.abQ();
                    // The warning suffix uses the same rule as the warming verdict: live tape
                    // shorter than three times the sampled span.
                    bool ageWill = stateAge < tpswDual.Rest.Item3 * 3;
                    if (ageWill) ageMark += Resources.TextResources.abR();
                    Color ageCol = ageWill ? OvWarn : OvTextMuted;
                    ctx.A.DrawString(Resources.TextResources.abr() + ageMark, fSm, FpBrush(Color.FromArgb(ageWill ? 175 : 140, ageCol.R, ageCol.G, ageCol.B)), lx2, tr + lineGap + 3f);

                    ctx.A.DrawString(verdict, vFont, FpBrush(Color.FromArgb(verdictGood ? 250 : 150, vColor.R, vColor.G, vColor.B)), fVnow, tr + lineGap + (verdictGood ? 25f : 27f));
                    // A sign glyph follows a good verdict that has a direction.
                    if (verdictGood && signOne != 0)
                    {
                        Color gs = signOne > 0 ? GetDeltaPosColor(250) : GetDeltaNegColor(250);
                        ctx.A.DrawString(signOne > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS(), vFont, FpBrush(gs), fVnow + stateSz.Width - 3f, tr + lineGap + 25f);
                    }
                    if (verdictGood)
                    {
                        string glossVerdict = verdict == Resources.TextResources.aBy() ? Resources.TextResources.abt() : verdict == Resources.TextResources.aBZ() ? Resources.TextResources.abT() : verdict == Resources.TextResources.aBY() ? Resources.TextResources.abs() : verdict == Resources.TextResources.aBx() ? Resources.TextResources.abS() : Resources.TextResources.G();
                        if (glossVerdict.Length > 0) ctx.A.DrawString(glossVerdict, fSm, FpBrush(Color.FromArgb(150, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2, tr + lineGap + 38f);
                    }

                    // ── Wave ribbon: last confirmed wave against the previous one on the same side ──
                    try
                    {
                        float bwY = tr + lineGap + 50f;
                        bool bU = _twUpEndSec > 0L, bD = _twDnEndSec > 0L;
                        // The ribbon compares the side whose wave finished most recently with its
                        // previous wave, with a tie going to the up side.
                        sbyte bLast = (sbyte)(bU && (!bD || _twUpEndSec >= _twDnEndSec) ? 1 : bD ? -1 : 0);
                        ctx.A.DrawString(Resources.TextResources.abU(), fSm, FpBrush(Color.FromArgb(115, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), lx2, bwY + 1f);
                        if (bLast != 0) { Color bLc = bLast > 0 ? GetDeltaPosColor(235) : GetDeltaNegColor(235); ctx.A.DrawString(bLast > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS(), fSm, FpBrush(bLc), lx2 + 21f, bwY + 1f); }
                        float bwPrev = lx2 + 34f;
                        if (bLast == 0)
                        {
                            // With no finished wave the ribbon shows the latest logged wave from
                            // _twDir and _twNetTk while a wave is forming, otherwise a prompt
                            // naming the reversal ticks.
                            string bwIdle = (_twForming && _twCount > 0) ? ((_twDir[_twCount - 1] > 0 ? Resources.TextResources.Dr() : Resources.TextResources.DS()) + Math.Abs(_twNetTk[_twCount - 1]).ToString() + Resources.TextResources.abv()) : (Resources.TextResources.abu() + Math.Max(1, TapeWaveRevTicks).ToString() + Resources.TextResources.abV());
                            ctx.A.DrawString(bwIdle, fSm, FpBrush(Color.FromArgb(120, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), bwPrev, bwY + 1f);
                        }
                        else
                        {
                            bool bCur = bLast > 0;
                            int bNet = bCur ? _twUpNet : _twDnNet;
                            double bVol = bCur ? _twUpVol : _twDnVol;
                            int bPNet = bCur ? _twUpPrevNet : _twDnPrevNet;
                            double bPVol = bCur ? _twUpPrevVol : _twDnPrevVol;
                            long bPEnd = bCur ? _twUpPrevEndSec : _twDnPrevEndSec;
                            string bWord = bCur ? Resources.TextResources.Dr() : Resources.TextResources.DS();
                            Color wc = bCur ? GetDeltaPosColor(255) : GetDeltaNegColor(255);
                            // Without a previous wave on that side only the latest wave's move and
                            // volume are shown.
                            if (bPEnd <= 0L || bPVol <= 0d || bPNet == 0)
                            {
                                string wave = bVol >= 1000d ? (bVol / 1000d).ToString(Resources.TextResources.ad()) + Resources.TextResources.ae() : bVol.ToString(Resources.TextResources.aF());
                                ctx.A.DrawString(bWord + Math.Abs(bNet).ToString() + Resources.TextResources.abW() + wave + Resources.TextResources.abw() + bWord + Resources.TextResources.abX(), fSm, FpBrush(Color.FromArgb(135, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), bwPrev, bwY + 1f);
                            }
                            else
                            {
                                long bAgoSec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - bPEnd;
                                // The previous wave's age is only shown once it is older than 610
                                // s, in whole minutes.
                                string bAgo = bAgoSec > 610L ? Resources.TextResources.cA() + (bAgoSec / 60L).ToString() + Resources.TextResources.aN() : Resources.TextResources.G();
                                Font bFont = OvFontMicro;
                                string bVs = bVol >= 1000d ? (bVol / 1000d).ToString(Resources.TextResources.ad()) + Resources.TextResources.ae() : bVol.ToString(Resources.TextResources.aF());
                                string bPVs = bPVol >= 1000d ? (bPVol / 1000d).ToString(Resources.TextResources.ad()) + Resources.TextResources.ae() : bPVol.ToString(Resources.TextResources.aF());
                                // Drawn in the warning color when the latest wave took more volume
                                // for less move than the previous one.
                                Color lNow2 = bVol > bPVol && Math.Abs(bNet) < Math.Abs(bPNet) ? OvWarn : wc;
                                ctx.A.DrawString(Resources.TextResources.abx(), bFont, FpBrush(Color.FromArgb(140, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), bwPrev, bwY - 2f);
                                ctx.A.DrawString(bVs + Resources.TextResources.abY() + Math.Abs(bNet).ToString() + Resources.TextResources.aO(), bFont, FpBrush(Color.FromArgb(235, lNow2.R, lNow2.G, lNow2.B)), bwPrev + 26f, bwY - 2f);
                                ctx.A.DrawString(Resources.TextResources.Zm(), bFont, FpBrush(Color.FromArgb(120, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), bwPrev, bwY + 8f);
                                ctx.A.DrawString(bPVs + Resources.TextResources.abY() + Math.Abs(bPNet).ToString() + Resources.TextResources.aO() + bAgo, bFont, FpBrush(Color.FromArgb(150, wc.R, wc.G, wc.B)), bwPrev + 26f, bwY + 8f);
                            }
                        }
                    }
                    catch { }
                }
                finally { ctx.A.Restore(baseState); }

                // ── card-top readout: header, window dominance and the label beside the last close ──
                if (_tmRect.Width > 0)
                {
                    try
                    {
                        float hx = _tmRect.X + 6f, hy = _tmRect.Y + 4f;
                        Font hFont = OvFontLabel;
                        SolidBrush gHDR = FpBrush(Color.FromArgb(150, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B));
                        ctx.A.DrawString(Resources.TextResources.aby(), hFont, gHDR, hx, hy + 1.5f);
                        float plW = ctx.A.MeasureString(Resources.TextResources.aby(), hFont).Width + 2f;
                        string plStr = (vAvail ? Resources.TextResources.WV() + vRatio.ToString(Resources.TextResources.ad()) : vSpeed.ToString(Resources.TextResources.ad()) + Resources.TextResources.abD()) + (vAvail ? Resources.TextResources.G() : Resources.TextResources.abZ());
                        ctx.A.DrawString(plStr, hFont, FpBrush(Color.FromArgb(215, OvTextSec.R, OvTextSec.G, OvTextSec.B)), hx + plW + 1f, hy + 1.5f);
                        // The windowed figures in _tmWinNetTk and _tmWinVol are used when _tmWinOk
                        // is set; otherwise this frame's net move and sample volume.
                        int impDir = _tmWinOk ? _tmWinNetTk : (int)Math.Round(vEffort);
                        double impWinVol = _tmWinOk ? _tmWinVol : vWinVol;
                        string bStr = impDir > 0 ? Resources.TextResources.Dr() + Math.Abs(impDir).ToString() + Resources.TextResources.aO() : impDir < 0 ? Resources.TextResources.DS() + Math.Abs(impDir).ToString() + Resources.TextResources.aO() : Resources.TextResources.abd();
                        Color bClr = impDir > 0 ? GetDeltaPosColor(250) : impDir < 0 ? GetDeltaNegColor(250) : Color.FromArgb(210, OvTextSec.R, OvTextSec.G, OvTextSec.B);
                        ctx.A.DrawString(Resources.TextResources.abz(), hFont, gHDR, hx, hy + 18.5f);
                        float bsw = ctx.A.MeasureString(Resources.TextResources.abz(), hFont).Width;
                        ctx.A.DrawString(bStr, OvFontNum, FpBrush(bClr), hx + bsw + 3f, hy + OvPillH);
                        float v3w = bsw + 3f + ctx.A.MeasureString(bStr, OvFontNum).Width;
                        string vStr = Resources.TextResources.aCA() + (impWinVol > 0d ? FormatVolume2(impWinVol) + Resources.TextResources.Vq() : Resources.TextResources.ue());
                        ctx.A.DrawString(vStr, hFont, FpBrush(Color.FromArgb(SpringMaxRecoverySec, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)), hx + v3w + 3f, hy + 18.5f);
                        if (vAvail)
                        {
                            IChartWindowCoordinatesConverter cvD = chartWindow.CoordinatesConverter;
                            double tkD = Symbol?.TickSize ?? 0d;
                            var lastBarD = HistoricalData?[0, TradingPlatform.BusinessLayer.SeekOriginHistory.End] as TradingPlatform.BusinessLayer.HistoryItemBar;
                            if (cvD != null && tkD > 0d && lastBarD != null)
                            {
                                // The label is only drawn when the last close lies within the
                                // card's band between its header and 20 px above its bottom.
                                float bsTop = (_tmHeaderBottomY > int.MinValue ? _tmHeaderBottomY : _tmRect.Y + 80) + 4f;
                                float bsBot = _tmRect.Bottom - 20f;
                                float bsY = (float)cvD.GetChartY(lastBarD.Close);
                                if (bsY > bsTop && bsY < bsBot)
                                {
                                    string cmb = null; Color ccol = OvTextMuted;
                                    // The flow label with its share comes first and the
                                    // lower-cased verdict with its sign is appended; the verdict's
                                    // color wins when both exist.
                                    if (vHasMirror && vFlowLbl != null)
                                    {
                                        cmb = vFlowLbl + (vMirrorLbl != null ? Resources.TextResources.cA() + vMirrorLbl : Resources.TextResources.G());
                                        ccol = vFlowCol;
                                    }
                                    if (vVerdictGood && vVerdict != null)
                                    {
                                        string wv = vVerdict.ToLowerInvariant() + (vBias > 0 ? Resources.TextResources.Dr() : vBias < 0 ? Resources.TextResources.DS() : Resources.TextResources.G());
                                        cmb = cmb == null ? wv : cmb + Resources.TextResources.aB() + wv;
                                        ccol = vVerdictBand;
                                    }
                                    if (cmb != null)
                                    {
                                        Font cF = OvFontLabel;
                                        SizeF cSz = ctx.A.MeasureString(cmb, cF);
                                        Rectangle bsCl = chartWindow.ClientRectangle;
                                        // The label goes to the right of the card when it fits
                                        // inside the window, otherwise it is drawn over the card's
                                        // right edge.
                                        float cx2 = _tmRect.Right + OvPadL + cSz.Width < bsCl.Right - 8f ? _tmRect.Right + 8f : _tmRect.Right - 4f - cSz.Width;
                                        float cy2 = bsY + 4f;
                                        // When there is no room below the close the label is moved
                                        // above it.
                                        if (cy2 + cSz.Height > bsBot) cy2 = bsY - cSz.Height - 4f;
                                        ctx.A.FillRectangle(FpBrush(Color.FromArgb(200, OvSurfaceBot.R, OvSurfaceBot.G, OvSurfaceBot.B)), cx2 - 3f, cy2 - 1f, cSz.Width + 5f, cSz.Height + 2f);
                                        ctx.A.DrawString(cmb, cF, FpBrush(Color.FromArgb(240, ccol.R, ccol.G, ccol.B)), cx2, cy2);
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
    #endregion
}
