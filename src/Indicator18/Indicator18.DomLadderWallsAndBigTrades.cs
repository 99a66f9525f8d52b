/*
 * Draws three order-flow overlays on the main chart window and drives one big-trade window shared
 * by every instance. A DOM ladder panel at the right edge renders the latest DOM snapshot as bid
 * and ask bars per price row. Bid and ask walls come from an aggregated depth-of-market request,
 * rebuilt at most every 250 ms into a keyed registry (_wallLife) that LevelMath updates and
 * prunes; the renderer and the OvReadWall* readers use array snapshots copied from it. Big-trade
 * events pass a delta-share filter and a basis-volume filter before they are drawn as discs or
 * collected as list rows. A quick button toggles a window that runs on its own STA thread, through
 * static fields guarded by s_btwLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Trading;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Enables the list button; BtlActive also needs PowerTradeEnabled and
        /// PowerTradeShowMarkers, so turning markers off hides the button too.
        /// </summary>
        [InputParameter("Big trade list", 2672)] public bool BigTradeListEnabled;
        [InputParameter("Big trade markers", 2673)] public bool PowerTradeShowMarkers = true;
        [InputParameter("Big trade highlight color", 2674)] public Color BigTradeHighlightColor = Color.FromArgb(255, 255, 200, 80);
        /// <summary>
        /// Minimum share, in percent, that an event's volume must make of the volume traded in the
        /// basis window before it (see BtBasisPct); 0 turns the check off.
        /// </summary>
        [InputParameter("Big trade min basis %", 2675, 0, 100, 1, 0)] public int BigTradeMinBasisPct;
        /// <summary>
        /// Given as a fraction 0..1 and scaled to percent in BtDeltaPass; 0 turns the delta check
        /// off.
        /// </summary>
        [InputParameter("Big trade min delta share", 2676, 0, 1, 0.05, 2)] public double PowerTradeMinDeltaPct;
        [InputParameter("Walls: bid color", 2677)] public Color WallBidColor = Color.FromArgb(255, 80, 200, 255);
        [InputParameter("Walls: ask color", 2678)] public Color WallAskColor = Color.FromArgb(255, 255, 120, 150);
        /// <summary>
        /// Levels requested per side from the DOM; clamped again to 3..50 where it is used.
        /// </summary>
        [InputParameter("Walls: depth levels", 2679, 3, 50, 1, 0)] public int WallDepthLevels = 20;
        /// <summary>
        /// Factor applied to the average level size in multiple-of-mean mode; never below 1.2 where
        /// it is used.
        /// </summary>
        [InputParameter("Walls: min multiple of average", 2680, 1.2, 20, 0.1, 1)] public double WallMinMultiple = 3.0;
        [InputParameter("Walls: min size", 2681, 1, 100000, 1, 0)] public int WallMinSize = 20;
        /// <summary>
        /// Number of ticks merged into one DOM level: the request uses tick size times this value,
        /// and changing it resets the wall registry.
        /// </summary>
        [InputParameter("Walls: combine ticks", 2682, 1, 20, 1, 0)] public int WallCombineTicks = 1;
        [InputParameter("Walls: auto floor", 2683)] public bool WallAutoFloor = true;
        /// <summary>
        /// 0 uses a multiple of the mean, 1 the WallPercentile of the level sizes; both go to
        /// LevelMath.ComputeThreshold.
        /// </summary>
        [InputParameter("Walls: threshold mode", 2684, variants: new object[] { "Multiple of mean", 0, "Percentile", 1 })] public int WallThresholdMode;
        [InputParameter("Walls: percentile", 2685, 0.5, 0.99, 0.01, 2)] public double WallPercentile = 0.95;
        /// <summary>
        /// Live walls younger than this are not drawn; the drawing code also caps it at
        /// MicroLogHeartbeatIntervalSec.
        /// </summary>
        [InputParameter("Walls: min age sec", 2686, 0, 60, 1, 0)] public int WallMinAgeSec = 3;
        [InputParameter("Walls: size label", 2687)] public bool WallShowSizeLabel = true;
        /// <summary>
        /// Used as the alpha slope of the dotted focus line, which fades from 160 to 60 as the
        /// focus time runs out.
        /// </summary>
        private const double TfAlignGradeA = 100.0;
        private bool _btlBtnHover, _btlSyrotorLogged, _olSeenWall;
        private Rectangle _btlBtnRect;
        private BigTradeRow _btlFocus;
        private IChart _btlHookedChart;
        private long _btwPubAtTk;
        private static long s_btwOrphanTk;
        private DateTime _domWallsBuiltUtc;
        /// <summary>
        /// Running average level size kept by LevelMath.UpdateAverage across rebuilds; reset to 0
        /// together with the registry.
        /// </summary>
        private double _wallEmaMean;
        /// <summary>
        /// Symbol name and combine factor the registry was built for; a mismatch at rebuild clears
        /// it.
        /// </summary>
        private int _wallLifeCombine;
        private string _wallLifeSymbol;
        /// <summary>
        /// Pulled walls as copied at the last rebuild; the whole array is replaced each time and
        /// never edited in place.
        /// </summary>
        private PulledWallSnapshot[] _wallPulledSnap;
        /// <summary>
        /// Tracked walls by long key, live and pulled; an entry counts as pulled once its ExpiredAt
        /// is set, and PruneWallRegistry drops it after the fade window.
        /// </summary>
        private readonly Dictionary<long, SignalStateBase> _wallLife = new Dictionary<long, SignalStateBase>();
        /// <summary>
        /// Scratch key list handed to the LevelMath update and prune calls.
        /// </summary>
        private readonly List<long> _wallScratchKeys = new List<long>();
        /// <summary>
        /// One big-trade window per process: these statics are shared by every indicator instance
        /// and are changed under s_btwLock; s_btwOwner is the instance that opened the window.
        /// </summary>
        private static BtwForm s_btwForm;
        private static Indicator18 s_btwOwner;
        private static BubbleTapeSnapshot s_btwPub;
        private static BubbleTapeSyrotor s_btwSyrotor;
        private static Thread s_btwThread;

        /// <summary>
        /// Maps each DOM level to its size through OvLevelSize, index for index, so the result
        /// lines up with the level array; a null array gives null, which the registry update treats
        /// as an unusable side.
        /// </summary>
        private static double[] OvLevelSizes(Level2Item[] levels, double tick)
        {
            if (levels == null) return null;
            var sz = new double[levels.Length];
            for (int i = 0; i < levels.Length; i++) sz[i] = OvLevelSize(levels[i], tick);
            return sz;
        }

        /// <summary>
        /// DOM ladder on the chart (DomSurface 1): a panel DomLadderWidthPx wide at the right edge whose
        /// rows follow the chart's price scale. Each row shows the resting bid size left of the centre
        /// and the resting ask size right of it, as bars scaled to the largest size in view with the
        /// size written in where the row is tall enough; the best bid and ask rows are outlined.
        /// </summary>
        private void DrawDomLadderBaseIfEnabled(Graphics g, IChartWindow chartWindow)
        {
            // Clears the ladder rectangle, pop-out rectangle and reserved width first, so an early
            // return leaves nothing stale from the previous frame.
            _dlRect = _dlPopRect = Rectangle.Empty;
            _dlReservedRightW = 0;
            if (g == null || chartWindow?.CoordinatesConverter == null || !chartWindow.IsMainWindow) return;
            if (!_domRenderActive || DomSurface != 1) return;
            DomSnapshot s = DomPublishIfDirty();
            if (s == null || s.tick <= 0 || s.levelCount <= 0 || s.sums == null || s.cumBid == null) return;
            var conv = chartWindow.CoordinatesConverter;
            Rectangle cr = chartWindow.ClientRectangle;
            // Panel width is clamped to 160..520 px, and the panel sits 8 px in from the right
            // edge.
            int w = Math.Max(160, Math.Min(520, DomLadderWidthPx));
            // The panel starts below the quick buttons and is squeezed between the top and bottom
            // grids when they report their edges; int.MinValue means a grid is absent.
            int top = cr.Top + OvQuickBtnSize, bottom = cr.Bottom - 6;
            if (_bsgTopGridBottomY != int.MinValue) top = Math.Max(top, _bsgTopGridBottomY + 8);
            if (_bsgBottomGridTopY != int.MinValue) bottom = Math.Min(bottom, _bsgBottomGridTopY - 6);
            // If the panel would be under 60 px tall, or the chart is not at least 120 px wider
            // than the panel, nothing is drawn and no width is reserved.
            if (bottom - top < 60 || cr.Width < w + 120) return;
            var rc = new Rectangle(cr.Right - 8 - w, top, w, bottom - top);
            _dlRect = rc;
            // Reserved width runs from the panel's left edge to the chart's right edge, so it
            // includes the 8 px margin.
            _dlReservedRightW = cr.Right - rc.Left;
            OvSurface(g, new RectangleF(rc.X, rc.Y, rc.Width, rc.Height), false, false, 220);
            int step = Math.Max(1, Math.Min(50, DomLadderRowsPerTick));
            double tick = s.tick;
            double p0 = conv.GetPrice(rc.Bottom), p1 = conv.GetPrice(rc.Top);
            // Visible price range in ticks. rLo is floored to a multiple of step so rows group the
            // same ticks at any scroll position. Example: prices 99.9..101.1 at tick 0.25 and step
            // 2 give rLo 399/2*2 = 398 and rHi 405.
            long rLo = (long)Math.Floor(Math.Min(p0, p1) / tick) / step * step, rHi = (long)Math.Ceiling(Math.Max(p0, p1) / tick);
            // Nothing is drawn when the view would need more than 4000 rows.
            if (rHi - rLo > 4000L * step) return;
            var rows = new List<(long Tk, double Bid, double Ask)>();
            double max = 0;
            // Each row sums step ticks. Ticks outside the snapshot window (wLo through wLo +
            // levelCount - 1) add nothing, and rows empty on both sides are skipped.
            for (long r = rLo; r <= rHi; r += step)
            {
                double bid = 0, ask = 0;
                for (long t = r; t < r + step; t++)
                {
                    long i = t - s.wLo;
                    if (i < 0 || i >= s.levelCount) continue;
                    // The bid bar takes s.sums and the ask bar s.cumBid at the same index.
                    bid += s.sums[i]; ask += s.cumBid[i];
                }
                if (bid <= 0 && ask <= 0) continue;
                rows.Add((r, bid, ask));
                // max is the largest single side in view, so the longest bar spans half the panel;
                // it is positive whenever any row exists.
                max = Math.Max(max, Math.Max(bid, ask));
            }
            // mid is the centre divider. Bids grow left from it and asks grow right, each up to
            // half the width minus 4 px.
            float mid = rc.Left + w / 2f, half = w / 2f - 4f;
            Font f = OvFontNumSm;
            float fh = f.GetHeight(g);
            foreach (var row in rows)
            {
                // Row edges sit half a tick below the row's first tick and half a tick below the
                // next row's first tick, so prices are centred in rows. Example: tick 0.25, step 2
                // and Tk 400 span 99.875 to 100.375.
                float yA = (float)conv.GetChartY((row.Tk + step) * tick - tick / 2), yB = (float)conv.GetChartY(row.Tk * tick - tick / 2);
                // Height loses 1 px as a gap between rows and never drops below 1 px.
                float y = Math.Min(yA, yB), h = Math.Max(1f, Math.Abs(yB - yA) - 1f);
                if (y + h < rc.Top || y > rc.Bottom) continue;
                if (row.Bid > 0)
                {
                    float len = (float)(row.Bid / max) * half;
                    g.FillRectangle(FpBrush(GetDeltaPosColor(150)), mid - len, y, len, h);
                    // Sizes are written only when the row is at least the font height less 2 px;
                    // bid text is right-aligned against the divider.
                    if (h >= fh - 2f) g.DrawString(DlFmt(row.Bid), f, FpBrush(OvTextPri), mid - 2f - g.MeasureString(DlFmt(row.Bid), f).Width, y + (h - fh) / 2f);
                }
                if (row.Ask > 0)
                {
                    float len = (float)(row.Ask / max) * half;
                    g.FillRectangle(FpBrush(GetDeltaNegColor(150)), mid, y, len, h);
                    if (h >= fh - 2f) g.DrawString(DlFmt(row.Ask), f, FpBrush(OvTextPri), mid + 2f, y + (h - fh) / 2f);
                }
                // The row holding s.afterRange is outlined in the positive colour and the row
                // holding s.closeRange in the negative colour.
                if (s.afterRange >= row.Tk && s.afterRange < row.Tk + step) g.DrawRectangle(FpPen(GetDeltaPosColor(255), 1f), rc.Left + 2, y, w - 4, h);
                if (s.closeRange >= row.Tk && s.closeRange < row.Tk + step) g.DrawRectangle(FpPen(GetDeltaNegColor(255), 1f), rc.Left + 2, y, w - 4, h);
            }
            g.DrawLine(FpPen(Color.FromArgb(120, OvBorderDim), 1f), mid, rc.Top + 2, mid, rc.Bottom - 2);
            // Pop-out button (DqHandleClick): moves the DOM to its own window.
            _dlPopRect = new Rectangle(rc.Right - 22, rc.Top + 4, 18, 18);
            OvSurface(g, _dlPopRect, false, false, 234);
            g.DrawRectangle(FpPen(OvTextPri, 1f), _dlPopRect.X + 5, _dlPopRect.Y + 5, 8, 8);
        }

        /// <summary>
        /// Packs a price in ticks and a side into one long through LevelMath.EncodeKey.
        /// </summary>
        private static long WallKey(long priceTk, bool isBid) => LevelMath.EncodeKey(priceTk, isBid);

        // Wall fade window: three observed refresh intervals (one minute each until observed).
        private long WallFadeTicks()
        {
            long obs = _ptObservedIntervalTicks;
            if (obs <= 0L)
                obs = TimeSpan.FromMinutes(1d).Ticks;
            // Example: an observed interval of 15 s gives a 45 s fade; with no interval observed,
            // the fade is 3 minutes.
            return obs * 3L;
        }

        // Nearest surviving wall age (seconds) within nTicks of a price on each side; -1 when none.
        internal bool OvReadWallAgeAround(double price, int nTicks,
            out double bidAge, out double askAge)
        {
            // Both ages start at -1 and stay there when no wall on that side falls within the
            // band.
            bidAge = -1d; askAge = -1d;
            try
            {
                // The field is read once, so the loop works on one array even if a rebuild swaps
                // in a new one meanwhile.
                var s = _fluxWallsSnap;
                if (s == null || s.Length == 0 || price <= 0) return false;
                Symbol sym = base.Symbol;
                if (sym == null) return false;
                // Band in price units. The tiny epsilon keeps a wall exactly nTicks away inside
                // the band despite floating-point error, and a non-positive tick size falls back
                // to 1e-9.
                double band = nTicks * Math.Max(1e-9, sym.TickSize) + 1e-9;
                double bd = double.MaxValue, ad = double.MaxValue;
                for (int i = 0; i < s.Length; i++)
                {
                    double d = Math.Abs(s[i].Price - price);
                    if (d > band) continue;
                    // Keeps the closest wall per side; at equal distance, the first one in the
                    // array wins.
                    if (s[i].IsBid) { if (d < bd) { bd = d; bidAge = s[i].AgeSec; } }
                    else            { if (d < ad) { ad = d; askAge = s[i].AgeSec; } }
                }
                // True means the lookup ran, even if both ages are still -1; false means no
                // snapshot, no symbol, a non-positive price or an exception.
                return true;
            }
            catch { return false; }
        }

        // Nearest pulled wall (seconds since it vanished) within nTicks of a price on each side; -1 when none.
        internal bool OvReadWallPullAround(double price, int nTicks,
            out double bidPull, out double askPull)
        {
            bidPull = -1d; askPull = -1d;
            try
            {
                // Same search as OvReadWallAgeAround, but over the pulled-wall snapshot.
                // FadedAgoSec is measured at the last rebuild, not at the time of this call.
                var s = _wallPulledSnap;
                if (s == null || s.Length == 0 || price <= 0) return false;
                Symbol sym = base.Symbol;
                if (sym == null) return false;
                double band = nTicks * Math.Max(1e-9, sym.TickSize) + 1e-9;
                double bd = double.MaxValue, ad = double.MaxValue;
                for (int i = 0; i < s.Length; i++)
                {
                    double d = Math.Abs(s[i].Price - price);
                    if (d > band) continue;
                    if (s[i].IsBid) { if (d < bd) { bd = d; bidPull = s[i].FadedAgoSec; } }
                    else            { if (d < ad) { ad = d; askPull = s[i].FadedAgoSec; } }
                }
                return true;
            }
            catch { return false; }
        }

        private void RebuildDomWallsIfStale()
        {
            // Rebuilds at most once per 250 ms. The time is stamped before any other check, so a
            // rebuild that fails or finds no DOM also waits 250 ms before the next try.
            if ((DateTime.UtcNow - _domWallsBuiltUtc).TotalMilliseconds < 250) return;
            _domWallsBuiltUtc = DateTime.UtcNow;
            Symbol sym = base.Symbol;
            if (sym == null) return;
            double tick = sym.TickSize;
            if (tick <= 0) return;
            // Inputs are clamped again to their attribute ranges, except that WallMinMultiple and
            // WallMinSize get only a lower bound.
            int depth = Math.Max(3, Math.Min(50, WallDepthLevels));
            double k = Math.Max(1.2, WallMinMultiple);
            double minSize = Math.Max(1, WallMinSize);
            int combine = Math.Max(1, Math.Min(20, WallCombineTicks));

            // A symbol or aggregation change invalidates the tracked walls.
            string symName = sym.Name;
            if (!string.Equals(_wallLifeSymbol, symName, StringComparison.Ordinal)
                || _wallLifeCombine != combine)
            {
                _wallLife.Clear();
                _wallLifeSymbol = symName;
                _wallLifeCombine = combine;
                _wallEmaMean = 0d;
            }
            TradingPlatform.BusinessLayer.Level2Item[] bids, asks;
            try
            {
                var dom = sym.DepthOfMarket;
                if (dom == null) return;
                // One request returns both sides, aggregated by price level into buckets of tick
                // times combine, with depth levels each and no cumulative sizes.
                var vc = dom.GetDepthOfMarketAggregatedCollections(
                    new GetLevel2ItemsParameters
                    {
                        AggregateMethod = AggregateMethod.ByPriceLVL,
                        GetMBOItems = true,
                        LevelsCount = depth,
                        CalculateCumulative = false,
                        CustomTickSize = tick * combine,
                    });
                if (vc == null) return;
                bids = vc.Bids;
                asks = vc.Asks;
            }
            catch { WallDiagWrite("snap ERR"); return; }
            // At least one side needs two or more levels; otherwise nothing is updated and the
            // registry keeps its previous state.
            if ((bids == null || bids.Length < 2) && (asks == null || asks.Length < 2))
            {
                WallDiagWrite("snap bids="
                    + (bids != null ? bids.Length : -1).ToString()
                    + " asks=" + (asks != null ? asks.Length : -1).ToString());
                return;
            }
            // One timestamp serves all updates, the pruning and the snapshot ages of this rebuild.
            DateTime now = DateTime.UtcNow;

            double[] bSz = OvLevelSizes(bids, tick);
            double[] aSz = OvLevelSizes(asks, tick);
            // Updates the running average from both sides' sizes, using WallAutoFloor and
            // WallMinSize. The returned effective floor is passed on as each side's minSize.
            double eff = LevelMath.UpdateAverage(ref _wallEmaMean, bSz, aSz,
                WallAutoFloor, minSize);
            double mid = ComputeWallMidPrice(bids, asks);
            // Bids are updated, then asks, each with its own threshold; pruning then drops records
            // whose fade window has passed.
            UpdateWallRegistrySide(bids, bSz, true, k, eff, tick,
                combine, now, mid);
            UpdateWallRegistrySide(asks, aSz, false, k, eff, tick,
                combine, now, mid);
            PruneWallRegistry(now);

            // Snapshot arrays for the renderer: live walls and pulled walls.
            try
            {
                var plW = new List<FluxWallSnapshot>(8);
                var plP = new List<PulledWallSnapshot>(4);
                // Entries with ExpiredAt set go to the pulled list with seconds since they
                // vanished; the rest go to the live list with their current size and age.
                foreach (var kv in _wallLife)
                {
                    SignalStateBase e = kv.Value;
                    if (e.ExpiredAt != DateTime.MinValue)
                    {
                        plP.Add(new PulledWallSnapshot
                        {
                            Price = e.Price, IsBid = e.IsBuySide,
                            OrigSize = e.PeakValue, IsBreakout = e.IsBreakout,
                            FadedAgoSec = (now - e.ExpiredAt).TotalSeconds,
                        });
                    }
                    else plW.Add(new FluxWallSnapshot
                    {
                        Price = e.Price, IsBid = e.IsBuySide, Size = e.LastValue,
                        AgeSec = (now - e.FirstSeen).TotalSeconds,
                    });
                }
                // New arrays replace the old ones whole, so the OvReadWall* readers see either the
                // previous rebuild or this one, not a mix.
                _fluxWallsSnap = plW.ToArray();
                _wallPulledSnap = plP.ToArray();
            }
            catch { }
        }

        private void WallDiagWrite(string msg)
        {
        }

        // Mid price from the current DOM snapshot.
        private static double ComputeWallMidPrice(
            TradingPlatform.BusinessLayer.Level2Item[] bids,
            TradingPlatform.BusinessLayer.Level2Item[] asks)
        {
            // A null side stays null and is passed that way to LevelMath.MidRange.
            double[] bp = null, ap = null;
            if (bids != null) { bp = new double[bids.Length]; for (int i = 0; i < bids.Length; i++) bp[i] = bids[i].Price; }
            if (asks != null) { ap = new double[asks.Length]; for (int i = 0; i < asks.Length; i++) ap[i] = asks[i].Price; }
            return LevelMath.MidRange(bp, ap);
        }

        private double ComputeWallThreshold(double[] sz, double k, double minSize)
            => LevelMath.ComputeThreshold(sz, k, minSize,
                WallThresholdMode, WallPercentile);

        private void UpdateWallRegistrySide(TradingPlatform.BusinessLayer.Level2Item[] side,
            double[] sz, bool isBid, double k, double minSize, double tickSize,
            int combine, DateTime now, double mid)
        {
            // A side with fewer than two levels, or with sizes not aligned to its levels, is left
            // untouched.
            if (!(side != null && side.Length >= 2 && sz != null && sz.Length == side.Length))
                return;
            // The threshold comes from this side's sizes alone, so bids and asks can have
            // different cut-offs.
            double effMinSize = ComputeWallThreshold(sz, k, minSize);
            double[] sp = new double[side.Length];
            for (int i = 0; i < side.Length; i++) sp[i] = side[i].Price;
            // LevelMath.UpdateRecords matches the levels against _wallLife by key and creates new
            // entries through s_newWallLife. Prices, sizes, side, threshold, tick, combine, time,
            // mid and WallMinAgeSec all go in.
            LevelMath.UpdateRecords(_wallLife, _wallScratchKeys, s_newWallLife,
                sp, sz, isBid, effMinSize, tickSize, combine, now, mid,
                WallMinAgeSec);
        }

        private void PruneWallRegistry(DateTime now)
        {
            // Records are pruned against the same three-interval fade window that the renderer
            // uses to fade pulled walls.
            LevelMath.PruneRecords(_wallLife, _wallScratchKeys, now, WallFadeTicks());
        }

        private void DrawBidAskWallsIfEnabled(Graphics g,
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null)
                return;
            if (!BidAskWallsEnabled) return;
            if (!IsModuleActive(BidAskWallsEnabled, ComponentRegistry.ComponentRule.Level13))
                return;

            // The registry is rebuilt from here whenever its 250 ms throttle allows.
            RebuildDomWallsIfStale();
            if (_wallLife.Count == 0) return;

            Rectangle cr = chartWindow.ClientRectangle;
            if (cr.Width <= 120 || cr.Height <= 120) return;
            TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter cv =
                chartWindow.CoordinatesConverter;
            DateTime now = DateTime.UtcNow;
            // Minimum age in seconds, clamped to 0 and capped by MicroLogHeartbeatIntervalSec.
            int minAgeSec = Math.Max(0, Math.Min(MicroLogHeartbeatIntervalSec, WallMinAgeSec));
            long fadeTk = WallFadeTicks();
            // maxSz is the largest peak size among walls that will be drawn as live; it scales
            // line width and brightness. It falls back to 1, so the heat ratio below never divides
            // by zero.
            double maxSz = 0;
            foreach (var kv in _wallLife)
            {
                SignalStateBase e = kv.Value;
                bool show = e.ExpiredAt == DateTime.MinValue
                            && (now - e.FirstSeen).TotalSeconds >= minAgeSec;
                if (show && e.PeakValue > maxSz) maxSz = e.PeakValue;
            }
            if (maxSz <= 0) maxSz = 1;

            try
            {
                Color cBid = WallBidColor;
                Color cAsk = WallAskColor;
                bool showLbl = WallShowSizeLabel;
                // Chart X of the current time, computed once per frame.
                float unboundedLive;
                // If converting the current time fails, the live point is the right edge.
                try { unboundedLive = (float)cv.GetChartX(now); }
                catch { unboundedLive = cr.Right; }
                Font fnt = OvFont(false, 8f, true, false);
                Font fntS = OvFont(false, 7f, false, false);
                // One pen and two brushes serve all walls; their colour, width and dash style are
                // set again for each wall.
                using (Pen pBase = new Pen(Color.White, 1f))
                using (SolidBrush brLabel = new SolidBrush(Color.White))
                using (SolidBrush brLbl = new SolidBrush(Color.FromArgb(185, 10, RP_VK_SHIFT, 22)))
                {
                    foreach (var kv in _wallLife)
                    {
                        SignalStateBase e = kv.Value;
                        bool isPulledEntry = e.ExpiredAt != DateTime.MinValue;
                        if (!isPulledEntry && (now - e.FirstSeen).TotalSeconds < minAgeSec)
                            continue;
                        int yPixel;
                        try { yPixel = (int)cv.GetChartY(e.Price); }
                        catch { continue; }
                        // Walls more than 4 px beyond the top or bottom edge are skipped.
                        if (yPixel < cr.Top - 4 || yPixel > cr.Bottom + 4) continue;
                        Color col = e.IsBuySide ? cBid : cAsk;
                        float xStart;
                        try { xStart = (float)cv.GetChartX(e.FirstSeen); }
                        catch { xStart = cr.Left; }
                        // Walls first seen before the visible range start at the left edge.
                        if (xStart < cr.Left) xStart = cr.Left;

                        // Pulled wall: a dotted line up to the moment it vanished, fading over the fade window.
                        if (isPulledEntry)
                        {
                            // Fraction of the fade window elapsed since the wall vanished; at 1 or
                            // more the wall is no longer drawn. Example: a 45 s window and 15 s
                            // since the pull give 0.33.
                            double pullT = (double)(now - e.ExpiredAt).Ticks / fadeTk;
                            if (pullT >= 1d) continue;
                            float xEnd;
                            try { xEnd = (float)cv.GetChartX(e.ExpiredAt); }
                            catch { continue; }
                            if (xEnd > cr.Right - 8f) xEnd = cr.Right - 8f;
                            if (xEnd - xStart < 2f) continue;
                            // Alpha is 55% of the colour's alpha and falls linearly to zero. With
                            // alpha 255 and pullT 0.5 it is 70; lines at 8 or below are skipped.
                            int a = (int)(col.A * 0.55 * (1d - pullT));
                            if (a <= 8) continue;
                            pBase.Color = Color.FromArgb(a, col.R, col.G, col.B);
                            pBase.Width = 1f;
                            pBase.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                            g.DrawLine(pBase, xStart, yPixel, xEnd, yPixel);
                            _olSeenWall = true;
                            // The PULLED tag appears only for entries flagged IsBreakout, and only
                            // when size labels are on; it sits just after the line's end.
                            if (e.IsBreakout & showLbl)
                            {
                                const string pl = "PULLED";
                                SizeF pz = g.MeasureString(pl, fntS);
                                brLabel.Color = Color.FromArgb(
                                    Math.Min(220, a + MicroLogHeartbeatIntervalSec),
                                    col.R, col.G, col.B);
                                g.DrawString(pl, fntS, brLabel,
                                    xEnd + 2f, yPixel - pz.Height / 2f);
                            }
                            continue;
                        }
                        // Set whenever any wall, live or pulled, is actually drawn.
                        _olSeenWall = true;

                        // Live wall: thin history segment up to now, then a thicker segment to the right edge.
                        double heat = Math.Sqrt(Math.Max(0d,
                            Math.Min(1d, e.LastValue / maxSz)));
                        // The current-time X, clamped between the wall's start and 8 px from the
                        // right edge.
                        float xLive = Math.Max(xStart, Math.Min(unboundedLive, cr.Right - 8f));
                        // The head stops 64 px short of the edge when labels are on, leaving room
                        // for the size label.
                        float tailEnd = cr.Right - (showLbl ? 64f : 8f);
                        pBase.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                        if (xLive - xStart >= 2f)
                        {
                            // The history segment is drawn at half the colour's alpha.
                            pBase.Color = Color.FromArgb((int)(col.A * 0.5), col.R, col.G, col.B);
                            pBase.Width = 1f;
                            g.DrawLine(pBase, xStart, yPixel, xLive, yPixel);
                        }
                        if (tailEnd - xLive >= 2f)
                        {
                            int headA = Math.Min(255, (int)(col.A * (0.65 + 0.35 * heat)));
                            pBase.Color = Color.FromArgb(headA, col.R, col.G, col.B);
                            pBase.Width = 1.5f + 2.5f * (float)heat;
                            g.DrawLine(pBase, xLive, yPixel, tailEnd, yPixel);
                        }

                        if (isPulledEntry || !showLbl) continue;
                        // The label shows the current size rounded to a whole number,
                        // right-aligned 6 px from the edge over a dark backing.
                        string txt = ((long)Math.Round(e.LastValue)).ToString();
                        SizeF tSz = g.MeasureString(txt, fnt);
                        float tx = cr.Right - tSz.Width - 6f;
                        float ty = yPixel - tSz.Height / 2f;
                        g.FillRectangle(brLbl, tx - 2f, ty, tSz.Width + 4f, tSz.Height);
                        brLabel.Color = Color.FromArgb(220, col.R, col.G, col.B);
                        g.DrawString(txt, fnt, brLabel, tx, ty);
                    }
                }
            }
            catch { }
        }

        private bool BtlActive
        {
            get
            {
                // The list needs its own flag to pass the module check, plus big trades and their
                // markers enabled.
                return IsModuleActive(BigTradeListEnabled, ComponentRegistry.ComponentRule.Level0)
                    && PowerTradeEnabled && PowerTradeShowMarkers;
            }
        }

        private void EnsureBtlMouseHook()
        {
            // Hooks the current chart once. When the chart changes, the old chart is unhooked
            // first, so the handlers follow the chart instead of staying on the old one.
            IChart cc = CurrentChart;
            if (cc == null || ReferenceEquals(cc, _btlHookedChart))
                return;
            UnhookBtlMouse();
            try
            {
                cc.MouseClick += OnBtlMouseClick;
                cc.MouseMove += OnBtlMouseMove;
                _btlHookedChart = cc;
            }
            catch { }
        }

        internal void UnhookBtlMouse()
        {
            try
            {
                IChart cc = _btlHookedChart;
                if (cc != null)
                {
                    cc.MouseClick -= OnBtlMouseClick;
                    cc.MouseMove -= OnBtlMouseMove;
                }
            }
            catch { }
            // Cleared even if unsubscribing threw, so the next EnsureBtlMouseHook hooks afresh.
            _btlHookedChart = null;
        }

        private void OnBtlMouseMove(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (_removed || e == null) return;
                // Redraws only when the pointer crosses into or out of the button, not on every
                // move.
                bool hv = _btlBtnRect.Width > 0 && _btlBtnRect.Contains(e.X, e.Y);
                if (hv == _btlBtnHover) return;
                _btlBtnHover = hv;
                OvRedraw(e);
            }
            catch { }
        }

        private void OnBtlMouseClick(object sender, TradingPlatform.BusinessLayer.Chart.ChartMouseNativeEventArgs e)
        {
            try
            {
                if (_removed || e == null) return;
                if (e.Button != TradingPlatform.BusinessLayer.Native.NativeMouseButtons.Left) return;
                if (!BtlActive) return;
                // A left click inside the last drawn button toggles the window and is marked
                // handled.
                if (_btlBtnRect.Width > 0 && _btlBtnRect.Contains(e.X, e.Y))
                {
                    BtwToggle();
                    e.Handled = true;
                    OvRedraw(e);
                }
            }
            catch { }
        }

        private bool BtlNavigate(DateTime t, double price)
        {
            try
            {
                IChart cc = CurrentChart;
                IChartWindow win = cc != null ? cc.MainWindow : null;
                if (win == null) return false;
                // Bar index of the time; NaN or a negative index means the time is not on the
                // chart, and nothing moves.
                double idx = win.CoordinatesConverter.GetBarIndex(t);
                if (double.IsNaN(idx) || idx < 0)
                    return false;
                object wo = win;
                // Both members are looked up by reflection on the runtime types. If either is
                // missing, the call gives up and logs this once per instance.
                System.Reflection.PropertyInfo pbw = wo.GetType().GetProperty("OwenBarsWidth",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                System.Reflection.MethodInfo msc = cc.GetType().GetMethod("ScrollChartToX",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new Type[] { typeof(double) }, null);
                if (pbw == null || msc == null)
                {
                    if (!_btlSyrotorLogged)
                    {
                        _btlSyrotorLogged = true;
                        try
                        {
                            ChartProbeWrite("btl_syrotor guards pbw=" + (pbw != null)
                                + " msc=" + (msc != null));
                        }
                        catch { }
                    }
                    return false;
                }
                double bw = Convert.ToDouble(pbw.GetValue(wo), System.Globalization.CultureInfo.InvariantCulture);
                // Scrolls horizontally to the bar index plus half the value read from
                // OwenBarsWidth.
                msc.Invoke(cc, new object[] { idx + bw / 2.0 });
                try
                {
                    // Scrolling to the price is optional: a missing method or a failure leaves the
                    // horizontal scroll in place.
                    System.Reflection.MethodInfo mvp = wo.GetType().GetMethod("ScrollToPrice",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(double) }, null);
                    if (mvp != null) mvp.Invoke(wo, new object[] { price });
                }
                catch { }
                try
                {
                    cc.RedrawBuffer();
                }
                catch { }
                // True once the horizontal scroll has run, whether or not the price scroll did.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged once per instance; this shares the flag with the
                // missing-member log.
                if (!_btlSyrotorLogged)
                {
                    _btlSyrotorLogged = true;
                    try
                    {
                        ChartProbeWrite("btl_syrotor " + ex.GetType().Name + ": " + ex.Message);
                    }
                    catch { }
                }
                return false;
            }
        }

        internal bool BtDeltaPass(PowerTradeEvent e)
        {
            // Threshold in percent; the input is clamped to 0..1 first.
            double pp = Math.Max(0.0, Math.Min(1.0, PowerTradeMinDeltaPct)) * 100.0;
            // A zero threshold, a null event or a non-positive total skips the delta check; the
            // basis filter still runs whenever the delta check passes or is skipped.
            if (pp <= 0 || e == null) return BtBasisPass(e);
            double tot = e.Ratio + e.Bias;
            if (!(tot > 0)) return BtBasisPass(e);
            // Passes when the difference between Ratio and Bias is at least pp percent of their
            // sum. Example: pp 30, Ratio 70 and Bias 30 give 4000 against 3000 and pass; Ratio 60
            // and Bias 40 give 2000 and fail.
            if (Math.Abs(e.Ratio - e.Bias) * 100.0 < pp * tot) return false;
            return BtBasisPass(e);
        }

        private bool BtBasisPass(PowerTradeEvent e)
        {
            int minPct = BigTradeMinBasisPct;
            // A zero threshold or a null event passes.
            if (minPct <= 0 || e == null) return true;
            double basis = BtBasisPct(e);
            // A basis that cannot be computed (NaN) passes, so missing bar data does not hide
            // events.
            return double.IsNaN(basis) || basis >= minPct;
        }

        internal double BtBasisPct(PowerTradeEvent e)
        {
            // State handed to ComputeSegmentEnd: bar start ticks, usable bar count, bar interval
            // and event time in ticks.
            LongSeriesState s = default(LongSeriesState);
            try
            {
                s.BarTk = levelTickTimes;
                double[] barVol = levelVolumes;
                // Only bars present in both arrays and within _ptLkCount are used.
                s.NBar = Math.Min(_ptLkCount,
                    Math.Min(s.BarTk != null ? s.BarTk.Length : 0,
                    barVol != null ? barVol.Length : 0));
                s.IntervalTk = _ptLkInterval;
                if (e == null || s.NBar <= 0) return double.NaN;
                s.EvTk = e.Time.Ticks;
                // Binary search for the first bar that starts after the event; last is then the
                // bar the event falls in. Example: starts at 0, 60 and 120 s with an event at 90
                // give lo 2 and last 1.
                int lo = 0, hi = s.NBar;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (s.BarTk[mid] <= s.EvTk) lo = mid + 1;
                    else hi = mid;
                }
                int last = lo - 1;
                // An event before the first bar has no basis.
                if (last < 0) return double.NaN;
                // An event exactly at a bar start is moved to that bar's end, so that bar's volume
                // counts in the window.
                if (s.BarTk[last] == s.EvTk) s.EvTk = ComputeSegmentEnd(last, ref s);
                // The basis window comes from PowerTradeBasisVolumeIntervalSec, or 60 s when that
                // is not set. It is at least 1 s and at least one bar interval; 1e7 converts
                // seconds to DateTime ticks.
                double basisSec = PowerTradeBasisVolumeIntervalSec > 0
                        ? PowerTradeBasisVolumeIntervalSec : 60.0;
                long basisTk = (long)(Math.Max(1.0, basisSec) * 1e7);
                if (s.IntervalTk > 0 && basisTk < s.IntervalTk)
                    basisTk = s.IntervalTk;
                long windowStart = s.EvTk - basisTk;
                double dist = 0.0;
                // Walks bars backwards from the event's bar, adding each bar's volume in
                // proportion to its overlap with the window. It stops at the first bar that ends
                // at or before the window start. Example: a 30 s bar of volume 600 overlapping 15
                // s adds 300.
                for (int j = last; j >= 0; j--)
                {
                    long bLo = s.BarTk[j];
                    long bHi = ComputeSegmentEnd(j, ref s);
                    if (bHi <= windowStart) break;
                    long ovStart = bLo > windowStart ? bLo : windowStart;
                    long ovEnd = bHi < s.EvTk ? bHi : s.EvTk;
                    if (ovEnd <= ovStart || bHi <= bLo) continue;
                    dist += barVol[j] * (ovEnd - ovStart) / (bHi - bLo);
                }
                if (!(dist > 0)) return double.NaN;
                // The event's Maximum as a percentage of that volume, capped at 100.
                return Math.Min(100.0, e.Maximum * 100.0 / dist);
            }
            catch { return double.NaN; }
        }

        private void BtDrawSplit(Graphics g, float x, float y, float d, PowerTradeEvent e)
        {
            double tot = e.Ratio + e.Bias;
            // Drawn only when both shares are positive and the disc is at least 6 px across.
            if (!(tot > 0 && e.Ratio > 0 && e.Bias > 0) || d < 6f) return;
            // Sweep of the buy share, starting at 12 o'clock: Ratio 3 and Bias 1 give 270 degrees.
            float swp = (float)(360.0 * e.Ratio / tot);
            System.Drawing.Drawing2D.SmoothingMode smp = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The whole disc is filled in the sell colour and the buy pie is drawn over it; the
            // previous smoothing mode is restored afterwards.
            using (var brS = new SolidBrush(Color.FromArgb(220, BigTradeSellColor)))
                g.FillEllipse(brS, x, y, d, d);
            using (var brB = new SolidBrush(Color.FromArgb(220, BigTradeBuyColor)))
                g.FillPie(brB, x, y, d, d, -90f, swp);
            g.SmoothingMode = smp;
        }

        /// <summary>
        /// Big-trade markers: each event of the marker threshold or more inside the loaded bars
        /// (and the bars-shown window), as a disc at its time and mid price in the buy or sell
        /// colour, split by share when split bubbles are on. The diameter grows with the square
        /// root of the volume over the threshold: 8 px at the threshold, 16 px at four times it,
        /// at most 40 px.
        /// </summary>
        private void DrawBigTradeMarkersIfEnabled(Graphics g, IChartWindow chartWindow)
        {
            if (g == null || chartWindow?.CoordinatesConverter == null || !PowerTradeEnabled
                || !IsModuleActive(PowerTradeShowMarkers, ComponentRegistry.ComponentRule.Level0)) return;
            // Events for the current symbol come from a sorted snapshot.
            PowerTradeEvent[] arr = SnapshotPowerTradeEventsSorted(Symbol?.Name);
            if (arr == null || arr.Length == 0) return;
            IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
            Rectangle cr = chartWindow.ClientRectangle;
            int minClu = EffectiveMarkerThreshold();
            GetPtRenderTimeBounds(out DateTime t0, out DateTime t1);
            DateTime cutoff = OvMarkerDisplayCutoffUtc();
            // The display cutoff narrows the time window further when it is later than the
            // window's start.
            if (cutoff > t0) t0 = cutoff;
            // The bar price lookup and the marker pens and brushes are prepared before the loop
            // uses them.
            EnsurePtBarPriceLookup();
            EnsureMarkerColorPens();
            // Tick size falls back to 0.01 when unknown; PtMarkerInBar accepts prices within two
            // ticks.
            double td = Symbol != null && Symbol.TickSize > 0 ? Symbol.TickSize : 0.01;
            foreach (PowerTradeEvent e in arr)
            {
                if (e == null || e.Maximum < minClu || !BtDeltaPass(e) || e.Time < t0 || e.Time > t1) continue;
                // The marker price is the midpoint of Total and Minimum.
                double mp = (e.Total + e.Minimum) * 0.5;
                if (!PtMarkerInBar(e.Time.Ticks, mp, td * 2, out long barTk)) continue;
                // With PowerTradeMarkerXAtBarCenter set and a matching bar found, X is the bar's
                // start plus half the bar width (at least 1, or 6 without a chart); otherwise X is
                // the event's own time.
                float x = PowerTradeMarkerXAtBarCenter && barTk > 0
                    ? (float)cc.GetChartX(new DateTime(barTk, DateTimeKind.Utc)) + Math.Max(1, CurrentChart?.BarsWidth ?? 6) / 2f
                    : (float)cc.GetChartX(e.Time);
                float y = (float)cc.GetChartY(mp), d = (float)Math.Min(40.0, 8.0 * Math.Sqrt(e.Maximum / minClu));
                // Skipped when the whole disc lies outside the client rectangle.
                if (x < cr.Left - d || x > cr.Right + d || y < cr.Top - d || y > cr.Bottom + d) continue;
                // Side comes from the sign of Count, or from Ratio against Bias when Count is 0; a
                // tie counts as buy.
                bool buy = e.Count != 0 ? e.Count > 0 : e.Ratio >= e.Bias;
                // Fill first, then the optional split, then the outline, so the outline stays on
                // top.
                g.FillEllipse(buy ? _mFillBuyDyn : _mFillSellDyn, x - d / 2f, y - d / 2f, d, d);
                if (BigTradeBubbleSplit) BtDrawSplit(g, x - d / 2f, y - d / 2f, d, e);
                g.DrawEllipse(buy ? _mPenBuyDyn : _mPenSellDyn, x - d / 2f, y - d / 2f, d, d);
            }
        }

        private List<BigTradeRow> BtlCollectRows()
        {
            var rows = new List<BigTradeRow>(64);
            PowerTradeEvent[] arr = SnapshotPowerTradeEventsSorted(base.Symbol != null ? base.Symbol.Name : null);
            if (arr == null || arr.Length == 0) return rows;
            int minClu = EffectiveMarkerThreshold();
            System.DateTime t0, t1;
            GetPtRenderTimeBounds(out t0, out t1);
            double td = (base.Symbol != null) ? base.Symbol.TickSize : 0.01;
            if (!(td > 0)) td = 0.01;
            // Walks from the end of the sorted snapshot and stops at 500 rows; unlike the markers,
            // it applies no display cutoff.
            for (int i = arr.Length - 1; i >= 0 && rows.Count < 500; i--)
            {
                PowerTradeEvent e = arr[i];
                if (e == null || e.Maximum < minClu || !BtDeltaPass(e)) continue;
                if (e.Time < t0 || e.Time > t1) continue;
                double mp = (e.Total + e.Minimum) * 0.5;
                if (!PtMarkerInBar(e.Time.Ticks, mp, td * 2)) continue;
                // BigTradeRow fields are reused. OpenPrice holds the marker price, HighPrice the
                // volume, LowPrice and ClosePrice the two shares, and EmaValue the basis percent.
                // AtrValue holds volume over Scale in percent, capped at 999 (NaN without Scale),
                // and TickVolume the side sign.
                rows.Add(new BigTradeRow { Time = e.Time, OpenPrice = mp, HighPrice = e.Maximum,
                    LowPrice = e.Ratio, ClosePrice = e.Bias, EmaValue = BtBasisPct(e),
                    AtrValue = e.Scale > 0
                        ? Math.Min(999.0, e.Maximum * 100.0 / e.Scale)
                        : double.NaN,
                    TickVolume = e.Count != 0
                        ? e.Count : Math.Sign(e.Ratio - e.Bias) });
            }
            return rows;
        }

        private void DrawBigTradeListIfEnabled(Graphics g,
            TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            try
            {
                if (g == null || chartWindow == null) return;
                if (!chartWindow.IsMainWindow) return;
                // With the list off, the button rectangle is emptied so clicks miss it, and a
                // window this instance owns is closed.
                if (!BtlActive)
                {
                    _btlBtnRect = Rectangle.Empty;
                    if (BtwMine) { lock (s_btwLock) BtwCloseLocked(); }
                    return;
                }
                EnsureBtlMouseHook();
                BtwChartTick();
                Rectangle cr = chartWindow.ClientRectangle;
                double td = (base.Symbol != null) ? base.Symbol.TickSize : 0.01;
                if (!(td > 0)) td = 0.01;
                BigTradeRow fo = _btlFocus;
                // A focused row is highlighted until _btlFocusUntil and cleared afterwards.
                if (fo != null && DateTime.UtcNow < _btlFocusUntil)
                {
                    try
                    {
                        TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter cvf =
                            chartWindow.CoordinatesConverter;
                        float xb; long cT;
                        // The ring is placed the same way as the markers: at the matching bar's
                        // centre when one is found, otherwise at the row's time.
                        if (PtMarkerInBar(fo.Time.Ticks, fo.OpenPrice, td * 2, out cT) && cT > 0)
                            xb = (float)cvf.GetChartX(
                                new DateTime(cT, DateTimeKind.Utc))
                                + Math.Max(1, (base.CurrentChart != null
                                ? base.CurrentChart.BarsWidth : 6)) / 2f;
                        else
                            xb = (float)cvf.GetChartX(fo.Time);
                        float yf = (float)cvf.GetChartY(fo.OpenPrice);
                        // rem is the remaining focus time in units of 3 s. For values up to 1, the
                        // ring radius pulses between 14 and 20 px over three half-cycles, and its
                        // alpha falls from 255 toward 120.
                        double rem = (_btlFocusUntil - DateTime.UtcNow).TotalMilliseconds / 3000.0;
                        float rad = 14f + 6f * (float)Math.Abs(Math.Sin(rem * Math.PI * 3.0));
                        System.Drawing.Drawing2D.SmoothingMode smf = g.SmoothingMode;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        Color hl = BigTradeHighlightColor;
                        using (var pn = new Pen(Color.FromArgb((int)(120 + 135 * rem),
                            hl.R, hl.G, hl.B), 2.4f))
                            g.DrawEllipse(pn, xb - rad, yf - rad, rad * 2f, rad * 2f);
                        using (var pv = new Pen(Color.FromArgb((int)(60 + TfAlignGradeA * rem),
                            hl.R, hl.G, hl.B), 1f))
                        { pv.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                            g.DrawLine(pv, xb, cr.Top, xb, cr.Bottom); }
                        g.SmoothingMode = smf;
                        // Requests another frame, so the animation keeps running while the focus
                        // lasts.
                        OvRedraw(null);
                    }
                    catch { }
                }
                else if (fo != null) _btlFocus = null;
                // Quick button at the left edge, in the row OvQuickBtnY gives; it counts itself in
                // _ovQuickBtnDrawn.
                Rectangle br = new Rectangle(cr.Left + 8, OvQuickBtnY(cr),
                    OvQuickBtnSize, OvQuickBtnSize);
                _ovQuickBtnDrawn++;
                bool hv = _btlBtnHover;
                DrawGlyphButtonFrame(g, br, hv, BtwMine);
                using (var gl = new SolidBrush(Color.FromArgb(hv ? 255 : 235,
                        OvAccent.R, OvAccent.G, OvAccent.B)))
                {
                    // Glyph: three rows 5 px apart, each a small dot and a bar, drawn brighter on
                    // hover.
                    int cx = br.X + 13, cy = br.Y + 13;
                    for (int r = -1; r <= 1; r++)
                    {
                        g.FillEllipse(gl, cx - 6 - 1, cy + r * 5 - 1.5f, 3f, 3f);
                        g.FillRectangle(gl, cx - 2, cy + r * 5 - 1, 9, 2);
                    }
                }
                // Stored after drawing; the mouse handlers hit-test against it.
                _btlBtnRect = br;
            }
            catch { }
        }

        private static bool BtwOpen
        {
            // Open means a form exists and is not disposed; the form may belong to any instance.
            get { BtwForm f = s_btwForm; return f != null && !f.IsDisposed; }
        }

        private bool BtwMine { get { return BtwOpen && ReferenceEquals(s_btwOwner, this); } }

        private void BtwToggle()
        {
            lock (s_btwLock)
            {
                // A second click by the owner closes the window.
                if (BtwMine) { BtwCloseLocked(); return; }
                // Any other instance takes ownership and resets the publish state, so the window
                // starts over from this instance's data.
                s_btwOwner = this;
                s_btwOwnerChart = OvChartIdSafe() ?? global::Resources.TextResources.DefaultSymbolName();
                s_btwOrphanTk = 0L;
                s_btwPub = null;
                _btwPubAtTk = 0L;
                // An open window is brought to the front through BeginInvoke, which runs the call
                // on the window's own thread.
                if (BtwOpen)
                {
                    BtwForm f = s_btwForm;
                    try { f.BeginInvoke(new System.Action(
                        delegate { if (!f.IsDisposed) f.BringToFront(); })); }
                    catch { }
                    return;
                }
                // s_btwForm is set only inside the new thread, so this guard stops a second thread
                // from starting while the first is still creating its form.
                if (s_btwThread != null) return;
                try
                {
                    Thread th = new Thread(BtwThreadMain);
                    th.IsBackground = true;
                    th.Name = "BTW-Window";
                    // The form runs its own message loop on an STA thread; as a background thread,
                    // it does not keep the process alive.
                    th.SetApartmentState(ApartmentState.STA);
                    s_btwThread = th;
                    th.Start();
                }
                catch { s_btwThread = null; }
            }
        }

        /// <summary>
        /// Callers hold s_btwLock; Close is marshalled to the form's thread and takes effect later.
        /// </summary>
        private static void BtwCloseLocked()
        {
            BtwForm f = s_btwForm;
            if (f == null || f.IsDisposed) return;
            try { f.BeginInvoke(new System.Action(delegate { if (!f.IsDisposed) f.Close(); })); }
            catch { }
        }

        private static void BtwThreadMain()
        {
            BtwForm f = null;
            try
            {
                f = new BtwForm();
                // The form is published under the lock before its message loop starts; Run returns
                // when the form closes.
                lock (s_btwLock) { s_btwForm = f; }
                System.Windows.Forms.Application.Run(f);
            }
            catch { }
            finally
            {
                lock (s_btwLock)
                {
                    // The form field is cleared only if it still refers to this form; the thread,
                    // owner, publish data and the other shared state are reset with it.
                    if (f == null || ReferenceEquals(s_btwForm, f))
                        s_btwForm = null;
                    s_btwThread = null;
                    s_btwOwner = null;
                    s_btwPub = null;
                    s_btwSyrotor = null;
                }
            }
        }

        internal void BtwOnDispose()
        {
            lock (s_btwLock)
            {
                // Only the owner releases the window. The window stays open, and s_btwOrphanTk
                // records when it lost its owner.
                if (!ReferenceEquals(s_btwOwner, this)) return;
                s_btwOwner = null;
                s_btwOrphanTk = DateTime.UtcNow.Ticks;
            }
        }
    }
}
