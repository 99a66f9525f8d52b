/*
 * Renders range-volume profiles for box drawings on the main chart window in two paint phases.
 * Phase 0 does the bookkeeping: it binds platform Box drawings to owned tokens, tracks anchor
 * moves, rebuilds or keeps cached profiles and prunes state for boxes that are gone. Phase 1 adds
 * the interactive layer: the drag preview, hit rectangles, selection grips, quick chips, outline
 * toggles, the popup and the status badge. Both phases share _rpCache, the owned-token maps and
 * the drag cache. Because phase 1 only reads ownership and cache entries, it shows what phase 0
 * set up on its last pass.
 */
#region ZONE 1 — NAMESPACE + CLASS HEADER + CONSTANTS + CORE FIELDS
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// When set, each phase 0 pass calls RpComputeGlobalMax so all boxes share one scale; if
        /// that throws, both maxima are reset to 0.
        /// </summary>
        [InputParameter("Range profile: global scale", 2752)] public bool RangeProfileGlobalScale;
        /// <summary>
        /// Clamped to 1..32 before use; only boxes that actually render count against it, so culled
        /// or empty boxes use none of the budget.
        /// </summary>
        [InputParameter("Range profile: max boxes", 2753, 1, 32, 1, 0)] public int RangeProfileMaxBoxes = 8;
        /// <summary>
        /// Draws the phase 0 diagnostic counters as a text line near the top left of the chart
        /// during phase 1.
        /// </summary>
        [InputParameter("Footprint status badge", 2754)] public bool ShowFootprintStatusBadge;
        /// <summary>
        /// Last-seen write times of the owned-id and box-config files, the 2s poll timer, the time
        /// of the last non-empty GetAll, and the build time of the drag preview.
        /// </summary>
        private DateTime _rpBoxCfgMtime, _rpDragCacheUtc, _rpFilesPollUtc, _rpLastGoodGetAllUtc, _rpOwnedMtime;
        /// <summary>
        /// Phase 0 resets all of these counters at the start of each drawing pass except
        /// _rpDiagGetAllEmpty, which keeps accumulating; _rpDragCacheY is a cursor position, not a
        /// counter.
        /// </summary>
        private int _rpDiagBuildEmpty, _rpDiagCapped, _rpDiagGetAllEmpty, _rpDiagOwned, _rpDiagRebuild, _rpDiagRendered, _rpDiagRetain, _rpDragCacheY;
        /// <summary>
        /// Left and right maxima shared by every box when the global scale is on.
        /// </summary>
        private double _rpGMaxL, _rpGMaxR;
        /// <summary>
        /// Per-token outline state last applied, so the hide or restore call runs only when the
        /// style toggle changes, not on every frame.
        /// </summary>
        private readonly Dictionary<string, bool> _rpOutlineOwned = new Dictionary<string, bool>();
        #region ═══ ZONE 27 — RANGE PROFILE RENDER + HOOKS ═══

        /// <summary>
        /// Phase 0 mutates ownership, cache and disk state; phase 1 draws hit zones, grips, chips
        /// and the popup; both render the profiles themselves.
        /// </summary>
        private void DrawRangeProfilesIfEnabled(Graphics g, IChartWindow chartWindow, int phase)
        {
            // Draws only on the main window with a working coordinate converter and with the
            // module active at its component level.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
            if (!RangeProfileEnabled) return;
            if (!IsModuleActive(RangeProfileEnabled, Trading.ComponentRegistry.ComponentRule.Level11)) return;
            if (!chartWindow.IsMainWindow) return;
            // Prepared before any drawing so the later coordinate helpers work against this
            // frame's converter and client rectangle.
            RpFyPrepare(chartWindow.CoordinatesConverter, chartWindow.ClientRectangle);
            // Resize grips are cleared each phase 1 so only grips drawn in this frame remain.
            if (phase == 1) { _rpWGripL = RectangleF.Empty; _rpWGripT = RectangleF.Empty; }
            if (phase == 1)
            {
                EnsureRpMouseHook();
                RpCheckEscCancel();
                if (RangeProfileDrawButton)
                {
                    try { RpDrawButton(g, chartWindow.ClientRectangle, chartWindow.CoordinatesConverter); } catch { }
                    if (_rpDragging)
                    {
                        // Normalizes the drag to a top-left rectangle whichever direction the
                        // mouse moved from the drag origin.
                        int bx = Math.Min(_rpDragX0, _rpDragCurX), by = Math.Min(_rpDragY0, _rpDragCurY);
                        int bw = Math.Abs(_rpDragCurX - _rpDragX0), bh = Math.Abs(_rpDragCurY - _rpDragY0);
                        // FIT refinement: once the drag spans bars, the band follows their high/low range live while dragging.
                        bool fitOk = false; double fHi = 0, fLo = 0;
                        // FIT applies once the drag is wider than 2px: the bars between the drag
                        // start time and the cursor time supply the high and low, and the vertical
                        // band becomes at least 3px tall.
                        if (bw > 2 && RpFitOn())
                        {
                            try
                            {
                                var cv = chartWindow.CoordinatesConverter;
                                long ft = cv.GetTime(_rpDragCurX).Ticks;
                                if (RpBarsHiLo(Math.Min(_rpDragT0, ft), Math.Max(_rpDragT0, ft), out fHi, out fLo))
                                {
                                    fitOk = true;
                                    // Example: if the high maps to y=100 and the low to y=160,
                                    // then by=100 and bh=60.
                                    int fly = (int)cv.GetChartY(fHi), fgy = (int)cv.GetChartY(fLo);
                                    by = Math.Min(fly, fgy); bh = Math.Max(3, Math.Abs(fgy - fly));
                                }
                            }
                            catch { }
                        }
                        // The dashed outline appears only when both sides exceed 2px, so a simple
                        // click draws nothing.
                        if (bw > 2 && bh > 2)
                        {
                            try
                            {
                                using (Pen ringPen = new Pen(Color.FromArgb(210, 150, 175, 195), 1f) { DashStyle = DashStyle.Dash })
                                    g.DrawRectangle(ringPen, bx, by, bw, bh);
                            }
                            catch { }
                        }
                        // A profile preview needs more than 8px each way and a positive tick size
                        // and bar interval; otherwise only the outline shows.
                        if (bw > 8 && bh > 8)
                        {
                            try
                            {
                                var cv = chartWindow.CoordinatesConverter;
                                double tk2 = 0; try { tk2 = Symbol?.TickSize ?? 0; } catch { }
                                long iv2 = 0; try { iv2 = ComputePtBarIntervalTicks(); } catch { }
                                if (tk2 > 0 && iv2 > 0)
                                {
                                    long dxT = cv.GetTime(_rpDragCurX).Ticks;
                                    // The cursor price is clamped to the chart and optionally
                                    // magnet-snapped along with its time; the drag origin
                                    // (_rpDragT0, _rpDragP0) is the fixed opposite corner.
                                    double dxP = RpPriceAtClampedY(cv, _rpDragCurY);
                                    if (RangeProfileMagnet) RpMagnetSnapPoint(ref dxT, ref dxP, iv2);
                                    long iT0 = Math.Min(_rpDragT0, dxT), iT1 = Math.Max(_rpDragT0, dxT);
                                    double iHi = Math.Max(_rpDragP0, dxP), iLo = Math.Min(_rpDragP0, dxP);
                                    // With FIT, the price range is taken again over the snapped
                                    // time span, so it may differ from the live band computed
                                    // above.
                                    if (fitOk && RpBarsHiLo(iT0, iT1, out double rHi, out double rLo)) { iHi = rHi; iLo = rLo; }    // FIT: bar range over the snapped span
                                    // A span with zero time or zero price height builds nothing,
                                    // and any earlier preview is not drawn either.
                                    if (iT1 > iT0 && iHi > iLo)
                                    {
                                        // CACHED preview: rebuild at most every ~500ms idle / ~60ms while moving, reuse in between.
                                        bool pvChg = _rpDragCurX != _rpDragCacheX || _rpDragCurY != _rpDragCacheY;
                                        double pvAge = (DateTime.UtcNow - _rpDragCacheUtc).TotalMilliseconds;
                                        // Rebuilds only when at least 60ms have passed, and then
                                        // only if the cursor moved or 500ms elapsed. Example: a
                                        // move 30ms after the last build reuses the cache, a move
                                        // at 70ms rebuilds, and a still cursor rebuilds at 500ms.
                                        if (_rpDragCache == null || ((pvChg || pvAge >= 500) && pvAge >= 60))
                                        {
                                            // Step ticks are clamped to 1..50 and the value-area
                                            // percent to 1..100 before the build.
                                            _rpDragCache = BuildRangeProfile(new DateTime(iT0, DateTimeKind.Utc), new DateTime(iT1, DateTimeKind.Utc), iLo, iHi, iv2, tk2, Math.Max(1, Math.Min(50, RangeProfilePriceStepTicks)), Math.Max(1, Math.Min(100, RangeProfileValueAreaPct)), RangeProfileShowVwap, RpTpoActive());   // DRAG PREVIEW: built at the module defaults.
                                            _rpDragCacheX = _rpDragCurX; _rpDragCacheY = _rpDragCurY; _rpDragCacheUtc = DateTime.UtcNow;
                                        }
                                        RangeProfile pv = _rpDragCache;
                                        if (pv?.Prices != null && pv.Prices.Length > 0)
                                        {
                                            var es1 = ResolveEffectiveSettings(Resources.TextResources.DefaultSymbolName());   // live drag preview = default box settings
                                            var pvClip = RpApplyGridClip(g, chartWindow.ClientRectangle);
                                            // Both render layers, 0 and 1, are drawn here inside
                                            // the phase 1 pass, so the preview shows complete
                                            // while the box is not yet a drawing.
                                            RenderRangeProfile(g, cv, chartWindow.ClientRectangle, pv, Resources.TextResources.DefaultSymbolName(), null, 0, es1);
                                            RenderRangeProfile(g, cv, chartWindow.ClientRectangle, pv, Resources.TextResources.DefaultSymbolName(), null, 1, es1);
                                            RpRestoreClip(g, pvClip);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                else _rpBtnRect = Rectangle.Empty;
            }
            // Box config is loaded on every pass, before the early exit, because RpAnyBoxCfgActive
            // below depends on it.
            RpLoadBoxCfg();
            bool autoPrevOn = VtQpAutoProfile;
            // Nothing more is drawn when no source or overlay is selected on either side, auto
            // profiles are off and no box config is active.
            if (RangeProfileLeftSource == 0 && RangeProfileRightSource == 0 && RangeProfileLeftOverlays == 0 && RangeProfileRightOverlays == 0 && !autoPrevOn && !RpAnyBoxCfgActive()) return;
            var sym = Symbol;
            var drawings = CurrentChart?.Drawings;
            if (sym == null || drawings == null) return;
            double tickSize = 0; try { tickSize = sym.TickSize; } catch { }
            // A non-positive tick size or bucket length would make the profile price and time
            // grids undefined, so the pass stops.
            if (tickSize <= 0) return;
            long bucketTicks = 0; try { bucketTicks = ComputePtBarIntervalTicks(); } catch { }
            if (bucketTicks <= 0) return;
            var cv2 = chartWindow.CoordinatesConverter;
            var cr = chartWindow.ClientRectangle;
            System.Collections.Generic.IList<IDrawing> all = null;
            // If GetAll throws, all stays null and the pass takes the empty path below.
            try { all = drawings.GetAll(sym); } catch { }
            if (all == null || all.Count == 0)
            {
                if (phase == 0) _rpDiagGetAllEmpty++;
                // An empty GetAll within 1s of the last good one holds the cached view instead of reconciling.
                bool holdLive = _rpCache.Count > 0 && (DateTime.UtcNow - _rpLastGoodGetAllUtc).TotalSeconds < 1;
                // Example: last good GetAll at t=10.0s and an empty one at t=10.6s renders the
                // cached boxes; an empty one at t=11.2s clears the cache.
                if (holdLive)
                {
                    // RENDER ONLY; leave the owned map + caches untouched.
                    foreach (var hv in _rpCache)
                        if (hv.Value != null && hv.Value.Prices != null && hv.Value.Prices.Length > 0)
                        {
                            try { var clip0 = RpApplyGridClip(g, cr); try { RenderRangeProfile(g, cv2, cr, hv.Value, hv.Key, null, phase, ResolveEffectiveSettings(hv.Key)); } finally { RpRestoreClip(g, clip0); } } catch { }
                        }
                }
                else
                {
                    if (_rpCache.Count > 0) _rpCache.Clear();
                    // The popup state is reset unless the popup belongs to a box-scoped id, which
                    // survives without drawings.
                    if (!(_rpPopupBoxId ?? Resources.TextResources.DefaultSymbolName()).StartsWith(Resources.TextResources.BoxScopePrefix(), StringComparison.Ordinal)) { _rpPopupAction = -1; _rpPopupItems = null; }
                }
                // Fresh hit zones and chips come from VtDrawAutoPrevProfiles even without drawings.
                List<(Rectangle R, byte Side, string Src)> chAuto0 = (!(phase == 1 && RangeProfileQuickChips)) ? null : new List<(Rectangle, byte, string)>(8);
                List<(RectangleF R, string Id)> boxHits0 = (phase == 1) ? new List<(RectangleF, string Id)>(4) : null;
                try { VtDrawAutoPrevProfiles(g, chartWindow, phase, boxHits0, chAuto0); } catch { }
                // In phase 1, hit rectangles and chips are replaced by this frame's auto-profile
                // results, or by null when there are none, so stale zones are not hit-tested.
                if (phase == 1) { _rpBoxHitRects = (boxHits0 != null && boxHits0.Count > 0) ? boxHits0 : null; _rpChips = (chAuto0 != null && chAuto0.Count > 0) ? chAuto0 : null; try { RpDrawPopup(g, cr); } catch { } }
                return;
            }
            _rpLastGoodGetAllUtc = DateTime.UtcNow;   // stamp for the empty-GetAll hold guard
            RpLoadOwnedIds();
            RpLoadCacheFromDisk();
            // Re-read the owned-id and box-config files every ~2s when their write time changes.
            if (phase == 0 && (DateTime.UtcNow - _rpFilesPollUtc).TotalSeconds >= 2)
            {
                _rpFilesPollUtc = DateTime.UtcNow;
                try
                {
                    var op = RpOwnedIdsPath();
                    // A missing file maps to DateTime.MinValue, so deleting a file also counts as
                    // a change and triggers a reload.
                    var m = File.Exists(op) ? File.GetLastWriteTimeUtc(op) : DateTime.MinValue;
                    if (m != _rpOwnedMtime) { _rpOwnedMtime = m; RpReloadOwnedFromDisk(); }
                    var bf = RpBoxCfgPath();
                    var bm = File.Exists(bf) ? File.GetLastWriteTimeUtc(bf) : DateTime.MinValue;
                    if (bm != _rpBoxCfgMtime) { _rpBoxCfgMtime = bm; RpReloadBoxCfgFromDisk(); }
                }
                catch { }
            }
            if (phase == 0 && RangeProfileGlobalScale)
            {
                try { RpComputeGlobalMax(cv2, cr); } catch { _rpGMaxL = 0; _rpGMaxR = 0; }   // one scale for all boxes
            }
            if (phase == 0) { _rpDiagOwned = 0; _rpDiagRendered = 0; _rpDiagRebuild = 0; _rpDiagRetain = 0; _rpDiagBuildEmpty = 0; _rpDiagCapped = 0; }
            // Clamped so a setting outside 1..32 cannot disable drawing or remove the cap.
            int maxB = Math.Max(1, Math.Min(32, RangeProfileMaxBoxes));
            HashSet<string> seen = null;
            HashSet<string> owned = null;
            // Quick chips are collected in phase 1 only.
            List<(Rectangle R, byte Side, string Src)> chAuto = (!(phase == 1 && RangeProfileQuickChips)) ? null : new List<(Rectangle, byte, string)>(RP_VK_SHIFT);
            List<(RectangleF R, string Id)> boxHits = (phase == 1) ? new List<(RectangleF, string Id)>(8) : null;
            int drawn = 0;
            try
            {
                VtDrawAutoPrevProfiles(g, chartWindow, phase, boxHits, chAuto);   // FIRST: independent of the drawing path
            }
            catch { }
            foreach (var d in all)
            {
                // The cap check runs before the other filters, so once the budget is reached the
                // remaining drawings are not matched or recorded as seen in this pass.
                if (drawn >= maxB) { if (phase == 0) _rpDiagCapped++; break; }   // box budget
                if (d == null) continue;
                DateTime aT, bT; double pA, pB;
                string dk;
                try
                {
                    // Only Box drawings qualify; any exception while reading the type, points or
                    // id skips that drawing.
                    if (d.Type != DrawingType.Box) continue;
                    var p0 = d.GetPoint(0); var p1 = d.GetPoint(1);
                    aT = p0.Time; pA = p0.Price; bT = p1.Time; pB = p1.Price;
                    dk = d.Id ?? Resources.TextResources.DefaultSymbolName();
                }
                catch { continue; }
                // Anchors are normalized so either corner order works; boxes with zero width or
                // height, or a non-positive low price, are skipped.
                DateTime t0 = aT <= bT ? aT : bT, t1 = aT <= bT ? bT : aT;
                double pLo = Math.Min(pA, pB), pHi = Math.Max(pA, pB);
                if (t1 <= t0 || pHi <= pLo || pLo <= 0) continue;
                string token = null;
                // A drawing is bound when the very same object instance is stored for some token;
                // this is a linear scan per drawing.
                foreach (var kv in _rpOwnedObj) if (ReferenceEquals(kv.Value, d)) { token = kv.Key; break; }
                bool bound = token != null;
                if (!bound)
                {
                    if (phase != 0) continue;   // read-only phases stay passive
                    // Prefer a token whose base id is this drawing's id, then one tagged with this chart,
                    // then any other; among equals the smallest anchor time distance wins.
                    int best = 99; long bestScore = long.MaxValue;
                    string bestTk = null;
                    string chNow = RpChartId();
                    foreach (var tk in _rpOwnedIds)
                    {
                        bool baseMatch = RpBaseId(tk) == dk;
                        // Only unbound tokens whose stored anchors pass RpAnchorsMatch against
                        // this box can be candidates.
                        if (_rpOwnedObj.ContainsKey(tk)) continue;   // someone else is bound to it
                        if (!_rpOwnedAnchors.TryGetValue(tk, out var pa)) continue;
                        if (!RpAnchorsMatch(pa, t0.Ticks, pLo, t1.Ticks, pHi)) continue;
                        int sc = baseMatch ? 0
                               : (_rpOwnedChart.TryGetValue(tk, out var och) && !string.IsNullOrEmpty(och) && och == chNow) ? 1 : 2;
                        long score = Math.Abs(pa.t0 - t0.Ticks) + Math.Abs(pa.t1 - t1.Ticks);
                        if (sc < best || (sc == best && score < bestScore))
                        { best = sc; bestScore = score; bestTk = tk; if (baseMatch && score == 0) break; }   // only a PERFECT specific id short-circuits
                    }
                    token = bestTk;
                    if (token == null) continue;
                }
                bool crossOrigin = false;
                // A token created under another origin key is used only when it is tagged with
                // this chart; it is then marked crossOrigin so adoption re-stamps it.
                if (_rpOwnedOrigin.TryGetValue(token, out var otk) && !string.IsNullOrEmpty(otk) && otk != RpOriginKey())
                {
                    bool occ = _rpOwnedChart.TryGetValue(token, out var ocCid) && !string.IsNullOrEmpty(ocCid) && ocCid == RpChartId();
                    if (!occ) continue;   // cross-origin token on another chart: skip entirely
                    crossOrigin = true;
                }
                if (phase == 0)
                {
                    if (!bound)
                    {
                        // Adoption records the drawing object and marks the token as adopted, so
                        // the cleanup at the end can unbind it if the drawing disappears.
                        _rpOwnedObj[token] = d; _rpOwnedAdopted.Add(token);
                        if (!_rpOwnedOrigin.ContainsKey(token) | crossOrigin)
                        {
                            // The origin and chart are stamped to this instance and the owned line
                            // is rewritten to disk with the stored anchors.
                            _rpOwnedOrigin[token] = RpOriginKey(); _rpOwnedChart[token] = RpChartId();
                            if (_rpOwnedAnchors.TryGetValue(token, out var stp)) RpWriteOwnedLineToDisk(token, stp.t0, stp.p0, stp.t1, stp.p1);
                        }
                    }
                    else if (_rpOwnedAnchors.TryGetValue(token, out var cur) && (cur.t0 != t0.Ticks || cur.t1 != t1.Ticks || cur.p0 != pLo || cur.p1 != pHi))
                    {
                        // bound box moved: track its anchors, flushed to disk once they settle
                        _rpOwnedAnchors[token] = (t0.Ticks, pLo, t1.Ticks, pHi);
                        // Each further move restarts the 0.8s settle timer used by the flush after
                        // the loop.
                        _rpOwnedDirty[token] = DateTime.UtcNow;
                    }
                }
                if (phase == 0)
                {
                    // Ownership is recorded before view culling, so off-screen boxes stay adopted;
                    // seen is filled in every phase and protects their cache entries.
                    _rpDiagOwned++;   // matched & live, regardless of view culling
                    (owned ?? (owned = new HashSet<string>())).Add(token);
                }
                (seen ?? (seen = new HashSet<string>())).Add(token);
                if (phase == 0)
                {
                    // View cull, draw-only: ownership is decided above.
                    bool cullV = false;
                    try
                    {
                        float gx0 = (float)cv2.GetChartX(t0), gx1 = (float)cv2.GetChartX(t1);
                        // The cull is applied only in phase 0, with a 4px margin on both sides of
                        // the client area.
                        cullV = Math.Max(gx0, gx1) < cr.Left - 4 || Math.Min(gx0, gx1) > cr.Right + 4;
                    }
                    catch { }
                    if (cullV) continue;
                }
                var es = ResolveEffectiveSettings(token);   // this box's OWN style
                // Floors the current time to the start of its bucket. Example: with 1-minute
                // buckets, 10:05:37 becomes 10:05:00, so a box ending at 10:05:20 counts as live
                // and rebuilds every 2s.
                long toNow = DateTime.UtcNow.Ticks / bucketTicks * bucketTicks;
                // A box reaching into the current bucket rebuilds every 2s, a finished one every 2 minutes.
                double rebAge = t1.Ticks >= toNow ? 2.0 : 120.0;
                RangeProfile cached;
                _rpCache.TryGetValue(token, out cached);
                // Only phase 0 rebuilds. A change of anchors, step or value-area percent, or an
                // expired age, triggers a rebuild.
                bool needsRebuild = phase == 0 && (cached == null
                    || cached.StartTicks != t0.Ticks || cached.EndTicks != t1.Ticks
                    || cached.PriceLow != pLo || cached.PriceHigh != pHi
                    || cached.PriceStepTicks != es.PriceStepTicks || cached.ValueAreaPct != es.ValueAreaPct
                    || (DateTime.UtcNow - cached.BuiltUtc).TotalSeconds >= rebAge);
                // While this box is being edited, a rebuild within 24ms of the last one is skipped
                // to limit build work during a drag.
                if (needsRebuild && cached != null && _rpEditMode != 0 && token == _rpEditKey && (DateTime.UtcNow - cached.BuiltUtc).TotalMilliseconds < 24.0) needsRebuild = false;
                if (needsRebuild)
                {
                    var pd = BuildRangeProfile(t0, t1, pLo, pHi, bucketTicks, tickSize, es.PriceStepTicks, es.ValueAreaPct, es.ShowVwap, RpEffTpoActive(in es));   // per-box style
                    // A rebuild with the same shape as a non-empty cached profile that comes back empty
                    // or much thinner is deferred instead of blanking the established box.
                    bool shapeSame = cached != null && cached.Prices != null && cached.Prices.Length != 0 && pd != null
                        && cached.StartTicks == pd.StartTicks && cached.EndTicks == pd.EndTicks
                        && cached.PriceLow == pd.PriceLow && cached.PriceHigh == pd.PriceHigh
                        && cached.PriceStepTicks == pd.PriceStepTicks && cached.ValueAreaPct == pd.ValueAreaPct;
                    if (phase == 0) _rpDiagRebuild++;
                    // A null build with nothing cached skips the box; with a cached profile, the
                    // old profile stays in place.
                    if (pd == null) { if (cached == null) continue; }   // nothing yet; keep trying
                    else if (shapeSame && (pd.Prices.Length == 0 || pd.Tpo < cached.Tpo * 0.80))
                    {
                        // Backdates the build time so the age check expires again 0.5s from now.
                        // Example: with rebAge=120, BuiltUtc becomes now minus 119.5s. A retain
                        // happens, for example, when cached Tpo is 100 and the new Tpo is 75,
                        // below the 80 threshold.
                        cached.BuiltUtc = DateTime.UtcNow.AddSeconds(0.5 - rebAge);  // next check in ~0.5s
                        if (phase == 0) _rpDiagRetain++;
                    }
                    else
                    {
                        cached = pd; _rpCache[token] = cached;
                        // Only non-empty profiles of a box that is not being edited are written to the cache file.
                        if (phase == 0 && pd.Prices.Length == 0) _rpDiagBuildEmpty++;
                        else if (phase == 0 && (_rpEditMode == 0 || token != _rpEditKey)) RpSaveCacheLine(token, cached);
                    }
                }
                if (phase == 1)
                {
                    // Owned boxes hide or restore the platform outline per the style toggle; applied only on change.
                    bool hideOutline = RangeProfileStyleBoxes;
                    if (!_rpOutlineOwned.TryGetValue(token, out bool prev) || prev != hideOutline)
                    {
                        try { if (hideOutline) RpHideQtOutline(d); else RpRestoreQtOutline(d); } catch { }
                        _rpOutlineOwned[token] = hideOutline;   // idempotent per change (never every frame)
                    }
                }
                // A box without a non-empty profile is neither drawn nor counted toward the box
                // cap.
                if (cached == null || cached.Prices == null || cached.Prices.Length == 0) continue;
                bool selected = phase == 1 && (token == _rpChipsForBoxId || RpDrawingSelected(d));   // the ACTIVE box keeps chips + grips
                if (phase == 1 && boxHits != null) { try
                    {
                        // the drawing's own anchor y's; right edge from RpBoxRightX
                        float axl = (float)cv2.GetChartX(t0), axr = RpBoxRightX(cv2, token, t0.Ticks, t1.Ticks, axl, (float)cv2.GetChartX(t1));
                        float ayT = (float)cv2.GetChartY(pHi), ayB = (float)cv2.GetChartY(pLo);
                        // Swaps keep a positive width and height whatever the screen direction of
                        // the anchors.
                        if (axr < axl) { float x = axl; axl = axr; axr = x; }
                        if (ayB < ayT) { float x = ayT; ayT = ayB; ayB = x; }
                        boxHits.Add((new RectangleF(axl, ayT, axr - axl, ayB - ayT), token));
                        // With the style toggle on, unselected boxes get a dotted outline in place
                        // of the platform outline hidden above.
                        if (!selected && RangeProfileStyleBoxes) g.DrawRectangle(FpPen(Color.FromArgb(120, 90, 170, 205), 1f, DashStyle.Dot), axl, ayT, axr - axl, ayB - ayT);
                        if (selected)
                        {
                            using (var steel = new Pen(Color.FromArgb(215, 120, 200, 190), 1.6f))
                                g.DrawRectangle(steel, axl, ayT, axr - axl, ayB - ayT);
                        // 3x3 corner/edge grips around the selected box.
                        float gxm = (axl + axr) * 0.5f, gym = (ayT + ayB) * 0.5f;
                        // Three x positions times three y positions, skipping the center, gives
                        // eight 7px grip squares centered on the corners and edge midpoints.
                        float[] gxs = { axl, gxm, axr }, gys = { ayT, gym, ayB };
                        using (var gb = new SolidBrush(Color.FromArgb(240, 150, 220, 210))) using (var gp = new Pen(Color.FromArgb(240, 28, SwingLegLookback, 50), 1f))
                            for (int gy = 0; gy < 3; gy++)
                                for (int gx2 = 0; gx2 < 3; gx2++)
                                {
                                    if (gy == 1 && gx2 == 1) continue;   // center = move surface
                                    g.FillRectangle(gb, gxs[gx2] - 3.5f, gys[gy] - 3.5f, 7f, 7f);
                                    g.DrawRectangle(gp, gxs[gx2] - 3.5f, gys[gy] - 3.5f, 7f, 7f);
                                }
                        }
                    } catch { } }
                try
                {
                    var clipS = RpApplyGridClip(g, cr);
                    // The clip is restored in finally, so a render exception cannot leave the clip
                    // set for later boxes.
                    try { RenderRangeProfile(g, cv2, cr, cached, token, selected ? chAuto : null, phase, es); } finally { RpRestoreClip(g, clipS); }   // chips attach to the selected box
                    // Increments only after a render that did not throw, so failed renders do not
                    // use the box cap.
                    drawn++;
                    if (phase == 0) _rpDiagRendered++;
                }
                catch { }
            }
            // Anchors that stayed dirty for 0.8s are written back to disk.
            if (phase == 0 && _rpOwnedDirty.Count > 0)
            {
                List<string> stale = null;
                foreach (var kv in _rpOwnedDirty)
                    if ((DateTime.UtcNow - kv.Value).TotalSeconds >= 0.8) (stale ?? (stale = new List<string>())).Add(kv.Key);
                if (stale != null)
                    foreach (var tk in stale)
                    {
                        _rpOwnedDirty.Remove(tk);
                        if (_rpOwnedAnchors.TryGetValue(tk, out var pa)) RpWriteOwnedLineToDisk(tk, pa.t0, pa.p0, pa.t1, pa.p1);   // one-id repair
                    }
            }

            if (phase == 1)
            {
                _rpBoxHitRects = (boxHits != null && boxHits.Count > 0) ? boxHits : null; _rpChips = (chAuto != null && chAuto.Count > 0) ? chAuto : null; try { RpDrawPopup(g, cr); } catch { }   // popup renders after the boxes so it stays on top
                if (ShowFootprintStatusBadge)
                {
                    try
                    {
                        // The badge shows the counters from the most recent phase 0 pass, plus the
                        // cap, with a suffix when the cap was hit.
                        Font badgeFont = OvFont(false, 8f, true, false);
                        using (var badgeBrush = new SolidBrush(Color.FromArgb(215, 120, 230, 255)))
                            g.DrawString($"{Resources.TextResources.DiagOwnedLabel()}{_rpDiagOwned}{Resources.TextResources.DiagRenderedLabel()}{_rpDiagRendered}{Resources.TextResources.DiagMaxLabel()}{maxB}{(_rpDiagCapped > 0 ? Resources.TextResources.CappedSuffix() : Resources.TextResources.DefaultSymbolName())}{Resources.TextResources.DiagRebuildLabel()}{_rpDiagRebuild}{Resources.TextResources.DiagRetainLabel()}{_rpDiagRetain}{Resources.TextResources.DiagEmptyLabel()}{_rpDiagBuildEmpty}{Resources.TextResources.DiagGetAllEmptyLabel()}{_rpDiagGetAllEmpty}",
                                badgeFont, badgeBrush, (float)(cr.Left + 8), (float)(cr.Top + MicroLogHeartbeatIntervalSec));
                    }
                    catch { }
                }
            }
            if (phase == 0 && _rpOwnedAdopted.Count > 0)
            {
                // Adopted tokens that did not match a live box in this pass lose their object
                // binding and dirty state; if owned is null, every adopted token is dropped.
                List<string> dropA = null;
                foreach (var tk in _rpOwnedAdopted)
                    if (owned == null || !owned.Contains(tk)) (dropA ?? (dropA = new List<string>())).Add(tk);
                if (dropA != null)
                    foreach (var tk in dropA) { _rpOwnedAdopted.Remove(tk); _rpOwnedObj.Remove(tk); _rpOwnedDirty.Remove(tk); }
            }
            // Cache entries not seen in this pass are removed along with their styled-id marks;
            // culled boxes were still added to seen, so they keep their cache.
            if (phase == 0 && _rpCache.Count > (seen?.Count ?? 0))
            {
                List<string> rm = null;
                foreach (var k in _rpCache.Keys)
                    if (seen == null || !seen.Contains(k)) (rm ?? (rm = new List<string>())).Add(k);
                if (rm != null) foreach (var k in rm) { _rpCache.Remove(k); _rpStyledIds.Remove(k); }
            }
        }
        #endregion

    }
}
#endregion
