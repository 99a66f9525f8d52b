/*
 * Keeps one depth-of-market book per indicator instance behind _domLock. DomEnsure decides whether
 * the DOM module is on. It rebuilds the book when the window, pull window, tick size or symbol
 * changes, anchors it to a price, and refreshes its tunable constants on every call. It then runs
 * session-open detection and throttled seeding from the aggregated depth snapshot. The clear
 * methods zero the recent, volume-profile, add/pull and session-profile state, all under the lock
 * except the session-profile timestamps. Session windows come from container sessions, custom
 * HH:mm times or the bar history, and a change of the current window's open triggers the
 * configured resets.
 */
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        // ============================================================================
        //  DOM PILLAR — native depth-of-market book: (re)build per symbol/tick/window,
        //  aggregated seeding, recent/VP/SVP clears and session-open resets.
        // ============================================================================
        [InputParameter("DOM fill match window (ms)", 2000, 50, 1000, 10, 0)]
        public int DomFillMatchMs = 250;
        /// <summary>
        /// Clamped to 100..ServerBufMaxTicks in DomEnsure, then multiplied by FlushThreshold into
        /// restMs.
        /// </summary>
        [InputParameter("DOM iceberg refill window (ms)", 2001, 100, 5000, 50, 0)]
        public int DomIcebergRefillMs = 1000;
        /// <summary>
        /// Copied into the book's shPcRingN on every DomEnsure call, with negative values floored
        /// to 0.
        /// </summary>
        [InputParameter("DOM reset after range (ticks, 0=off)", 2002, 0, 10000, 1, 0)]
        public int DomRangeResetTicks = 0;
        /// <summary>
        /// Copied into shPcRingVol on every DomEnsure call, next to the recent-clear flag below.
        /// </summary>
        [InputParameter("DOM range reset clears volume profile", 2003)]
        public bool DomResetVpOnRange = false;
        [InputParameter("DOM range reset clears recent", 2004)]
        public bool DomResetRecentOnRange = false;
        /// <summary>
        /// Read by DomSessionOpenTick only when it detects a changed session open; when true,
        /// DomClearVp runs.
        /// </summary>
        [InputParameter("DOM reset volume profile at session open", 2005)]
        public bool DomResetVpAtOpen = true;
        /// <summary>
        /// When true, a detected session open sets _domSvpSinceUtc and sessionVolumeUtc to
        /// DateTime.MinValue.
        /// </summary>
        [InputParameter("DOM reset session profile at session open", 2006)]
        public bool DomResetSvpAtOpen = true;
        /// <summary>
        /// 1 uses container sessions and 2 uses the custom HH:mm times; any other value uses the
        /// bar history. Scope 1 with no container or no match, and scope 2 with an unparsable time,
        /// also fall back to the bar history.
        /// </summary>
        [InputParameter("DOM session source", 2007, int.MinValue, int.MaxValue, 0.01, 2, new object[] { "Bars", 0, "Sessions", 1, "Custom", 2 })]
        public int DomSessionScope = 0;
        /// <summary>
        /// Parsed by DomParseHm; an empty or malformed value stops scope 2 from applying, and
        /// DomSessionWindowUtc then falls back to the bar history.
        /// </summary>
        [InputParameter("DOM custom session open (HH:mm)", 2008)]
        public string DomSessionOpen = "";
        [InputParameter("DOM custom session close (HH:mm)", 2009)]
        public string DomSessionClose = "";
        /// <summary>
        /// Set together with _domActive in DomEnsure and cleared in DomReset.
        /// </summary>
        private bool _domRenderActive;
        /// <summary>
        /// Throttle stamps: one second for the price-base retry and for session-open detection,
        /// sixty seconds for the feed diagnostics. They start at DateTime.MinValue, so the first
        /// call always passes.
        /// </summary>
        private System.DateTime _domBaseRetryUtc, _domSessTickUtc, _domFeedDiagUtc;

        // (OV-DOM-OPTS §13.19) route this instance to the per-chart native-DOM engine iff the
        // DOM module is ON.
        internal void DomEnsure()
        {
            // Both flags are assigned before any early return, so switching the module off clears
            // them at once, while the existing book stays until DomReset.
            bool wantLadder  = DomLadderEnabled;               // (OV-DOM-OPTS-11)
            bool wantDom     = !_removed && IsModuleActive(wantLadder, global::Trading.ComponentRegistry.ComponentRule.Level17);
            _domRenderActive = wantDom;
            _domActive = wantDom;
            if (!_domActive) return;
            TradingPlatform.BusinessLayer.Symbol sym = Symbol;
            if (sym == null) return;
            // A throwing TickSize read leaves tick at 0, which makes the check below return.
            double tick = 0; try { tick = sym.TickSize; } catch { }
            if (tick <= 0) return;                              // wait for instrument data; pillar renders idle
            // Window clamp: a setting of 2000 becomes 1000 and a setting of 10 becomes 50.
            int domWin = System.Math.Max(50, System.Math.Min(1000, DomLadderWindowTicks));   // (OV-DOM-OPTS-11|12)
            // The add/pull window is bounded above by LifecycleLookback and below by 1.
            int domPull = System.Math.Max(1, System.Math.Min(LifecycleLookback, DomAddPullWindowSec));  // (OV-DOM-OPTS-13)
            string symName = sym.Name;
            // chartId is only needed for carry-state adoption, which requires that no book exists
            // yet, so it is computed only in that case. A null chart id falls back to
            // DefaultSymbolName.
            string chartId = _domBook == null ? OvChartIdSafe() ?? Resources.TextResources.DefaultSymbolName() : null;  // (OV-DOM-SCOPE-01)
            DomBook b; bool rebuild;
            lock (_domLock) {
                b = _domBook;
                // A rebuild is needed with no book, a different half or ringWin, a tick size
                // differing by more than 1e-12, or a symbol name that differs under ordinal
                // comparison.
                rebuild = b == null || b.half != domWin || b.ringWin != domPull || System.Math.Abs(b.tickSize - tick) > 1e-12
                       || !string.Equals(_domSym, symName, System.StringComparison.Ordinal);
                // OV-DOM-SCOPE-01: adopt a retained carry state after symbol swaps.
                if (rebuild && b == null && chartId != null && DomStateAdoptLocked(chartId, symName, domWin, domPull, tick))
                {
                    // b is reread from _domBook after a successful adoption, and no rebuild or new
                    // origin follows.
                    b = _domBook; rebuild = false;
                }
                if (rebuild)
                {
                    DomBook prev = b;
                    // On a rebuild for the same symbol (window or tick change), cia, cil, cii,
                    // cij, q and cik carry over from the previous book. A symbol change starts
                    // with cia 0 and cil false.
                    bool sameSym = b != null && string.Equals(_domSym, symName, System.StringComparison.Ordinal);
                    long svAnchor = sameSym ? b.cia : 0;
                    bool resVolZ = sameSym && b.cil;     // OV-DOM-VIZ-09 one-shot re-arm
                    b = new DomBook(domWin, domPull) { tickSize = tick }; b.cil = resVolZ; b.cia = svAnchor;
                    if (sameSym)
                    {
                        b.cii = prev.cii; b.cij = prev.cij;
                        b.q = prev.q; b.cik = prev.cik;
                    }
                    // Base price: the symbol's Last, else the close of the newest of up to five
                    // bars with a positive close. SeekOriginHistory.End makes index 0 the newest
                    // bar.
                    double lastPx = 0;
                    try { lastPx = sym.Last; } catch { }
                    if (lastPx <= 0) {
                        try {
                            HistoricalData hd = HistoricalData;
                            int hdc = hd != null ? hd.Count : 0;
                            // The loop stops at the first positive close, so the most recent
                            // usable bar wins.
                            for (int bk = 0; bk < System.Math.Min(hdc, 5) && lastPx <= 0; bk++) {
                                if (hd[bk, SeekOriginHistory.End] is HistoryItemBar bi && bi.Close > 0)
                                    lastPx = bi.Close;
                            }
                        } catch { }
                    }
                    // originTick is the last price's tick index minus the window, which puts the last
                    // price at index domWin. Example: 100.25 / 0.25 = 401 ticks, domWin 200, originTick
                    // 201. With no price found, originTick is left as constructed, and the retry block
                    // below acts only while it equals long.MinValue.
                    if (lastPx > 0) b.originTick = (long)System.Math.Round(lastPx / tick) - domWin;
                    // The snapshot is dropped and seeding is flagged, so DomSeedFromAggregated
                    // runs near the end of this same call once its 250 ms throttle allows.
                    _domBook = b; _domSym = symName; _domSnap = null; _domSeedNeeded = true;
                }
                // Hot constants each update: a mid-session change lands without a rebuild.
                b.decayMs = System.Math.Max(50, System.Math.Min(1000, DomFillMatchMs)) * FlushThreshold;
                // The upper clamp here is ServerBufMaxTicks rather than the parameter's declared
                // maximum.
                b.restMs = System.Math.Max(100, System.Math.Min(ServerBufMaxTicks, DomIcebergRefillMs)) * FlushThreshold;
                b.restTh = System.Math.Max(1, DomIcebergMinRefills);
                // A negative DomRecentResetMs becomes 0, which is then scaled by FlushThreshold.
                b.tcExpiryTicks = System.Math.Max(0, DomRecentResetMs) * FlushThreshold;
                b.cgj = DomRecentKeepUntilRetrade;
                b.deterFlowMs = System.Math.Max(0, System.Math.Min(ServerBufMaxTicks, DomDelFlashMs)) * FlushThreshold;
                // topSeeded is true only when both DomDelCumulative and DomDelResetOnMove are on.
                b.topSeeded = DomDelCumulative && DomDelResetOnMove;
                b.decayW20Ticks = System.Math.Max(0, System.Math.Min(500, DomTapeGroupMs)) * FlushThreshold;
                // The range-reset and recenter options are copied as-is on each call. Only the
                // tick count is floored at 0.
                b.shPcRingN = System.Math.Max(0, DomRangeResetTicks);
                b.shPcRingVol = DomResetVpOnRange;
                b.shPcRingFrac = DomResetRecentOnRange;
                b.recSegOn = DomResetRecentOnRecenter;
            }
            // OV-DOM-HANG-FIX-01: a book without a price base adopts the native Last (or the
            // latest bar close) once it is available. Throttled to once per second, reads off-lock,
            // writes originTick under the lock only if the book is unchanged.
            {
                DomBook bbk;
                lock (_domLock) { bbk = _domBook; }
                // The book reference is taken under the lock, while the Last and bar reads below
                // run without it.
                if (bbk != null && bbk.originTick == long.MinValue
                    && (System.DateTime.UtcNow - _domBaseRetryUtc).TotalSeconds >= 1.0) {
                    // The stamp is set before the reads, so a failed attempt also waits a full
                    // second before the next try.
                    _domBaseRetryUtc = System.DateTime.UtcNow;
                    double lastPx2 = 0;
                    try { lastPx2 = sym.Last; } catch { }
                    if (lastPx2 <= 0) {
                        try {
                            HistoricalData hd = HistoricalData;
                            int hdc = hd != null ? hd.Count : 0;
                            for (int bk = 0; bk < System.Math.Min(hdc, 5) && lastPx2 <= 0; bk++) {
                                if (hd[bk, SeekOriginHistory.End] is HistoryItemBar bi2 && bi2.Close > 0)
                                    lastPx2 = bi2.Close;
                            }
                        } catch { }
                    }
                    if (lastPx2 > 0) lock (_domLock) {
                        // Recheck under the lock. The price was read off-lock, so the book may
                        // have been replaced or given a base in the meantime, and only the same
                        // unanchored book is written. Uses the book's own half rather than domWin for
                        // that reason.
                        if (ReferenceEquals(_domBook, bbk) && bbk.originTick == long.MinValue) {
                            bbk.originTick = (long)System.Math.Round(lastPx2 / tick) - bbk.half;
                            bbk.HasNewData = true;                  // OV-DOM-VIZ-06: paint once after adoption
                        }
                    }
                }
            }
            // Runs outside the lock. It is reached only once the module is on and a positive tick
            // size exists, and it may call DomClearVp.
            DomSessionOpenTick();                                // (OV-DOM-OPTS-14/16) open detect + VP/SVP reset
            // DomSeedFromAggregated stamps _domSeedUtc on entry, so an unseeded book is retried at
            // most every 250 ms until a snapshot with data arrives.
            if (_domSeedNeeded && (System.DateTime.UtcNow - _domSeedUtc).TotalMilliseconds >= 250.0)
                DomSeedFromAggregated(sym, tick, domWin);        // OV-DOM-NATIVE-03A retry throttle for unseeded books.
        }

        /// <summary>
        /// Zeroes the eight recent-trade arrays over all bins and every recent segment, then bumps
        /// the shPcClears counter and flags a repaint. Does nothing without a book and leaves
        /// volume-profile arrays untouched.
        /// </summary>
        internal void DomClearRecent()                           // (OV-DOM-OPTS-17)
        {
            lock (_domLock) {
                DomBook b = _domBook;
                if (b == null) return;
                System.Array.Clear(b.lBuys, 0, b.bins); System.Array.Clear(b.lSells, 0, b.bins);
                System.Array.Clear(b.lBuysTk, 0, b.bins); System.Array.Clear(b.lSellsTk, 0, b.bins);
                System.Array.Clear(b.lsBuy, 0, b.bins); System.Array.Clear(b.lsSell, 0, b.bins);
                System.Array.Clear(b.lsBuyTk, 0, b.bins); System.Array.Clear(b.lsSellTk, 0, b.bins);
                DomRecSegClearAll(b);                        // OV-DOMVIZ-RECSEG-01 full-clear
                b.shPcClears++; b.HasNewData = true;
            }
        }
        /// <summary>
        /// Clears recent state only on one side of the activity center. Does nothing without a book
        /// or while the book has no price base.
        /// </summary>
        internal void DomClearRecentSide(bool above)             // (OV-DOM-OPTS-21)
        {
            lock (_domLock) {
                DomBook b = _domBook;
                if (b == null || b.originTick == System.Int64.MinValue) return;
                // lastAskSeen holds topBid and lastBidSeen holds topAsk. The checks below use
                // MinValue for the first and MaxValue for the second.
                long lastAskSeen = b.topBid, lastBidSeen = b.topAsk;
                // OV-ADDPULL-CENTER-FIX-01: activity center between the two sides, else whichever is known.
                long mid;
                // The midpoint truncates toward zero. Example: topBid 400 and topAsk 404 give mid 402.
                // Clearing above then touches only ticks 403 and up. Each check is against the
                // sentinel that field is compared to here.
                if (lastAskSeen != long.MinValue && lastBidSeen != System.Int64.MaxValue) mid = (lastAskSeen + lastBidSeen) / 2;
                else if (lastAskSeen != long.MinValue) mid = lastAskSeen;
                else if (lastBidSeen != System.Int64.MaxValue) mid = lastBidSeen;
                else return;  // no reference at all
                // bins is the full book length, so every index is visited and filtered by side.
                int half = b.bins;
                int cleared = 0;
                for (int i = 0; i < half; i++)
                {
                    // Index i maps to absolute tick originTick + i, the same mapping used when
                    // seeding.
                    long tk = b.originTick + i;
                    if (above ? tk <= mid : tk >= mid) continue;   // only the requested side (mid itself excluded)
                    b.lBuys[i] = 0; b.lSells[i] = 0; b.lBuysTk[i] = 0; b.lSellsTk[i] = 0;
                    b.lsBuy[i] = 0; b.lsSell[i] = 0; b.lsBuyTk[i] = 0; b.lsSellTk[i] = 0;
                    // The slot buffers of index i are cleared for both the ask and bid halves
                    // alongside the flat arrays.
                    global::App.Licensing.SlotBuffer.ClearSlots(b.liBuy, b.lcBuy, b.liBuy8, i);            // OV-DOMVIZ-RECSEG-01: ask half
                    global::App.Licensing.SlotBuffer.ClearSlots(b.liSell, b.lcSell, b.liSell8, i);            // + bid half
                    cleared++;
                }
                // The clear counter and repaint flag change only when at least one bin was on the
                // requested side.
                if (cleared > 0) { b.shPcClears++; b.HasNewData = true; }
            }
        }

        /// <summary>
        /// Resets only the add/pull balance and snapshots, stamped with the current UTC ticks,
        /// leaving recent and volume-profile state intact.
        /// </summary>
        internal void DomClearDelOnly()                          // (OV-DOMFLOW-12|19)
        {
            lock (_domLock) {
                DomBook fb = _domBook;
                if (fb == null) return;
                DomResetAddPullLocked(fb, System.DateTime.UtcNow.Ticks);
            }
        }
        /// <summary>
        /// Clears volume-profile, trade-count and aggressor arrays, the add/pull state and the cf*
        /// arrays in one lock section. Then bumps shVolClears and flags a repaint.
        /// </summary>
        internal void DomClearVp()                               // (OV-DOM-OPTS-19)
        {
            lock (_domLock) {
                DomBook b = _domBook;
                if (b == null) return;
                System.Array.Clear(b.buyQ, 0, b.bins); System.Array.Clear(b.sellQ, 0, b.bins);
                System.Array.Clear(b.buyTr, 0, b.bins); System.Array.Clear(b.sellTr, 0, b.bins);
                System.Array.Clear(b.bAggr, 0, b.bins); System.Array.Clear(b.bcAggr, 0, b.bins); System.Array.Clear(b.bAggrTk, 0, b.bins);
                // OV-DOMVIZ-RESETS-01: followed by the shared add/pull reset — no half-reset frame.
                long nowT = System.DateTime.UtcNow.Ticks;
                DomResetAddPullLocked(b, nowT);
                System.Array.Clear(b.cfu, 0, b.bins); System.Array.Clear(b.cfv, 0, b.bins);
                System.Array.Clear(b.cfx, 0, b.bins); System.Array.Clear(b.cfy, 0, b.bins);
                // S and s receive the same tick value already passed to the add/pull reset as
                // addPullMinTicks.
                b.S = b.s = nowT;                                            // stamps equal
                b.shVolClears++; b.HasNewData = true;
            }
        }

        // OV-ADDPULL-RANGE-RESET-01: the shared add/pull reset. Caller holds _domLock.
        // Balance gap zeroed, previous-quantity snapshots = current, stamp = now, repaint flagged.
        private static void DomResetAddPullLocked(DomBook b, long now)
        {
            // Array.Copy(source, destination, length) copies the live hitA and hitB into K and k.
            // Every one of these arrays must hold at least bins elements.
            System.Array.Clear(b.askF, 0, b.bins); System.Array.Clear(b.bidF, 0, b.bins);        // balance gap
            System.Array.Copy(b.hitA, b.K, b.bins);                                        // prevAsk = ask
            System.Array.Copy(b.hitB, b.k, b.bins);                                        // prevBid = bid
            // addPullMinTicks takes the caller's DateTime tick value, so DomClearVp's later S and
            // s stamps match it exactly.
            b.addPullMinTicks = now; b.HasNewData = true;
        }
        /// <summary>
        /// Starts the session profile from now and clears sessionVolumeUtc, without taking
        /// _domLock. A session-open reset sets _domSvpSinceUtc to MinValue instead.
        /// </summary>
        internal void DomClearSvp()                              // (OV-DOM-OPTS-22|24)
        {
            _domSvpSinceUtc = System.DateTime.UtcNow;
            sessionVolumeUtc = System.DateTime.MinValue;
        }
        // OV-DOM-VIZ-08: in-place full clear of recent, VP and SVP state.
        internal void DomClearAll()
        {
            // Each of the three calls takes the lock separately, so a reader can observe the state
            // between them.
            DomClearRecent();
            DomClearVp();
            DomClearSvp();
        }

        // OV-DOM-OPTS-14: the container of the chart this indicator draws on (owns sessions).
        private ISessionsContainer DomSessions()
        {
            // The chart's session container comes first; a null result or an exception falls
            // through to the symbol's CurrentSessionsInfo, and null is returned if that throws.
            try { ISessionsContainer sc0 = CurrentChart?.CurrentSessionContainer; if (sc0 != null) return sc0; } catch { }
            try { return Symbol?.CurrentSessionsInfo; } catch { return null; }   // fallback
        }

        // OV-DOM-OPTS-14..16: HH:mm parsing for the custom session open/close times.
        private static bool DomParseHm(string s, out System.TimeSpan t)
        {
            // t stays TimeSpan.Zero whenever parsing fails.
            t = System.TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] p = s.Trim().Split(':');
            // Needs exactly two colon-separated parts, hour 0..DomFlowEqHeadH and minute 0..59.
            // The final comparison assigns t and is always true, so t is set only when every
            // earlier check passes. "9:30" gives 9h30m, and "09:30:00" fails on three parts.
            return p.Length == 2 && int.TryParse(p[0], out int h) && int.TryParse(p[1], out int m)
                   && h >= 0 && h <= DomFlowEqHeadH && m >= 0 && m <= 59 && (t = new System.TimeSpan(h, m, 0)) == t;
        }

        // OV-DOM-OPTS-15: a date is a trading date unless the container lists no sessions for it.
        private static bool DomIsTradingDate(ISessionsContainer sc, System.DateTime utcDate)
        {
            // A null container or a null session array counts as trading and so does an exception,
            // while an empty array marks a non-trading date.
            try { ISession[] dd = sc?.GetSessionsForDate(utcDate.Date); return dd == null || dd.Length != 0; }
            catch { return true; }   // degraded estimate if the container misbehaves
        }

        // Trading-day open before a time: the last session gap on this feed, with the gap
        // threshold floored by a multiple of the chart's bar interval.
        private System.DateTime DomTradingDayOpenBefore(System.DateTime beforeUtc, long ivTk)
        {
            try
            {
                // The bar count is read under its own guard; a failure leaves n at 0, which falls
                // through to the 24-hour estimate.
                HistoricalData hd = HistoricalData; int n = 0;
                try { n = hd == null ? 0 : hd.Count; } catch { }
                // gapMin, compared against TotalMinutes, is the larger of AbDerivedGapSeconds and
                // the bar interval in minutes times FuelBurstCollapseRatio. With 5-minute bars the
                // second term is 5 × FuelBurstCollapseRatio.
                double gapMin = System.Math.Max(AbDerivedGapSeconds, ivTk / (double)System.TimeSpan.TicksPerMinute * FuelBurstCollapseRatio);
                System.DateTime prev = System.DateTime.MinValue, prev2 = System.DateTime.MinValue; bool has = false;
                // Scans newest first over at most 6000 bars, skipping bars at or after beforeUtc.
                for (int i = 0; i < n && i < 6000; i++)
                {
                    if (!(hd[i, SeekOriginHistory.End] is HistoryItemBar bh)) continue;
                    System.DateTime tl = bh.TimeLeft;
                    if (tl >= beforeUtc) continue;
                    // The first bar before the cutoff seeds prev and prev2; prev2 keeps that
                    // newest time for the fallback.
                    if (!has) { has = true; prev2 = prev = tl; continue; }
                    // A gap of at least gapMin between consecutive bars returns the later bar's
                    // time as the trading-day open.
                    if ((prev - tl).TotalMinutes >= gapMin) return prev;
                    // More than 26 hours of bars without such a gap ends the scan, and the result
                    // becomes the newest bar time minus 24 hours.
                    if ((prev2 - tl).TotalHours > 26) break;                   // >1 day of contiguous bars
                    prev = tl;
                }
                if (has) return prev2.AddHours(-24);
            }
            catch { }
            // With no bar before the cutoff, or on an exception, the estimate is simply beforeUtc
            // minus 24 hours.
            return beforeUtc.AddHours(-24);
        }

        // Deterministic pick: explicit kind wins, else name score, then the shortest session.
        private static TradingPlatform.BusinessLayer.ISession DomPickSession(
            TradingPlatform.BusinessLayer.ISession[] sessions)
        {
            // Returns null for a null or empty array, and also when every entry is null.
            if (sessions == null || sessions.Length == 0) return null;
            bool hasKind = false;
            // If any session has SessionType.Regular, all other types are excluded from the pick.
            foreach (var q in sessions) if (q != null && q.Type == TradingPlatform.BusinessLayer.SessionType.Regular) { hasKind = true; break; }
            TradingPlatform.BusinessLayer.ISession pick = null; int bestScore = int.MinValue; double bestLen = double.MaxValue;
            foreach (var q in sessions)
            {
                if (q == null) continue;
                if (hasKind && q.Type != TradingPlatform.BusinessLayer.SessionType.Regular) continue;
                int sc = DomSessionNameScore(q.Name);
                // Length in minutes wraps overnight: open 17:00 and close 16:00 give -60 + 1440 =
                // 1380.
                double len = (q.CloseTime - q.OpenTime).TotalMinutes; if (len <= 0) len += 1440;
                // The highest name score wins and ties go to the shorter session. The strict
                // comparisons keep the earlier entry on a full tie.
                if (sc > bestScore || (sc == bestScore && len < bestLen)) { pick = q; bestScore = sc; bestLen = len; }
            }
            return pick;
        }

        // OV-DOM-VP-02: name heuristic — penalized names score -2, preferred names +2.
        private static int DomSessionNameScore(string name)
        {
            // Null or empty names score 0. The name is lower-cased invariantly before matching.
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.ToLowerInvariant();
            // The penalized checks run first, so a name matching both a penalized and a preferred
            // fragment scores -2.
            if (n.Contains(Resources.TextResources.PenalizedFragmentA()) || n.Contains(Resources.TextResources.PenalizedFragmentB())) return -2;
            if (n == Resources.TextResources.PenalizedExactName() || n.StartsWith(Resources.TextResources.PenalizedPrefix()) || n.EndsWith(Resources.TextResources.PenalizedSuffix())) return -2;
            if (n.Contains(Resources.TextResources.PreferredFragmentA()) || n.Contains(Resources.TextResources.PreferredFragmentB()) || n.Contains(Resources.TextResources.PreferredFragmentC())
                || n.Contains(Resources.TextResources.PreferredFragmentD()) || n.Contains(Resources.TextResources.PreferredFragmentE())) return 2;
            return 0;
        }

        // OV-DOM-OPTS-14: DST correction for container-local session times when the date's DST
        // state differs from today's, taken from the time zone's adjustment rules.
        private static System.TimeSpan DomDstDelta(System.DateTime utc, System.TimeZoneInfo tz)
        {
            try
            {
                // Returns zero for a null zone or one without daylight saving, and on any
                // exception.
                if (tz == null || !tz.SupportsDaylightSavingTime) return System.TimeSpan.Zero;
                System.DateTime today = System.DateTime.UtcNow.Date;
                // Compares the DST state of the given instant with today's UTC midnight; matching
                // states need no correction.
                bool thenDst = tz.IsDaylightSavingTime(System.DateTime.SpecifyKind(utc, System.DateTimeKind.Utc));
                bool nowDst = tz.IsDaylightSavingTime(System.DateTime.SpecifyKind(today, System.DateTimeKind.Utc));
                if (thenDst == nowDst) return System.TimeSpan.Zero;
                // The first rule whose range strictly contains the date supplies the delta.
                // Example: DaylightDelta 1h, date in DST, today not gives +1h, which callers
                // subtract from the open.
                foreach (System.TimeZoneInfo.AdjustmentRule rule in tz.GetAdjustmentRules())
                    if (rule.DateStart < utc.Date && rule.DateEnd > utc.Date) return thenDst ? rule.DaylightDelta : -rule.DaylightDelta;
            }
            catch { }
            return System.TimeSpan.Zero;
        }

        // Next session open after nowUtc from the container; opens without activity in the
        // same weekday of previous weeks are skipped.
        internal bool DomSessionNextOpenUtc(System.DateTime nowUtc, out System.DateTime openUtc, out string tag)
        {
            // Scans forward one UTC date at a time, from today for up to LifecycleLookback days.
            openUtc = System.DateTime.MinValue;
            tag = Resources.TextResources.DefaultSymbolName();
            ISessionsContainer sc = DomSessions();
            if (sc == null) return false;
            for (int d = 0; d < LifecycleLookback; d++)
            {
                System.DateTime day = nowUtc.Date.AddDays(d);
                ISession[] list = null;
                try { list = sc.GetSessionsForDate(day); } catch { }
                if (list == null || list.Length == 0) continue;
                ISession pick = DomPickSession(list);
                if (pick == null) continue;
                System.DateTime open;
                // The open is the UTC date plus the session's OpenTime minus the DST delta. An
                // exception stops the whole scan rather than skipping the day.
                try { open = day + pick.OpenTime - DomDstDelta(day, sc.TimeZone); }
                catch { break; }
                // Opens at or before nowUtc are skipped, so only a strictly future open is
                // returned.
                if (open <= nowUtc) continue;
                if (!DomWeekdayOpenSeen(open)) continue;
                openUtc = open;
                string name = pick.Name;
                // A blank session name yields UnnamedSessionTag; otherwise the trimmed name is
                // used.
                tag = string.IsNullOrWhiteSpace(name) ? Resources.TextResources.UnnamedSessionTag() : name.Trim();
                return true;
            }
            return false;
        }

        // Session window `back` sessions ago: scope 1 = container sessions, scope 2 = custom
        // HH:mm open/close, else derived from the bar history.
        internal bool DomSessionWindowUtc(System.DateTime nowUtc, int back, out System.DateTime openUtc, out System.DateTime closeUtc, out string tag)
        {
            openUtc = closeUtc = System.DateTime.MinValue;
            tag = Resources.TextResources.DefaultSymbolName();
            // A negative back is treated as 0, the current or latest session.
            if (back < 0) back = 0;
            int scope = DomSessionScope;
            ISessionsContainer sc = DomSessions();
            if (scope == 1 && sc != null)
            {
                // seen starts at -1, so the first open at or before nowUtc counts as back 0 and
                // each older one adds one.
                int seen = -1;
                for (int d = 0; d < LifecycleLookback; d++)
                {
                    System.DateTime day = nowUtc.Date.AddDays(-d);
                    ISession[] list = null;
                    try { list = sc.GetSessionsForDate(day); } catch { }
                    if (list == null || list.Length == 0) continue;
                    ISession pick = DomPickSession(list);
                    if (pick == null) continue;
                    System.DateTime open, close;
                    try
                    {
                        System.TimeSpan dst = DomDstDelta(day, sc.TimeZone);
                        open = day + pick.OpenTime - dst;
                        close = day + pick.CloseTime - dst;
                        // A close at or before the open time marks an overnight session, and the
                        // close moves to the next day.
                        if (pick.CloseTime <= pick.OpenTime) close = close.AddDays(1);
                    }
                    catch { break; }
                    if (close <= open) continue;
                    if (open > nowUtc) continue;
                    seen++;
                    if (seen != back) continue;
                    // A session still open gets closeUtc DateTime.MaxValue, and its tag omits the
                    // closed suffix.
                    bool running = close > nowUtc;
                    openUtc = open;
                    closeUtc = running ? System.DateTime.MaxValue : close;
                    string name = pick.Name;
                    tag = (string.IsNullOrWhiteSpace(name) ? Resources.TextResources.UnnamedSessionTag() : name.Trim())
                          + (running ? Resources.TextResources.DefaultSymbolName() : Resources.TextResources.ClosedSessionSuffix());
                    // If the loop finds no match, execution falls through to the bar-history path,
                    // since scope is not 2.
                    return true;
                }
            }
            if (scope == 2 && DomParseHm(DomSessionOpen, out System.TimeSpan openHm) && DomParseHm(DomSessionClose, out System.TimeSpan closeHm))
            {
                // Custom times are local to the container's time zone, or UTC when there is no
                // container or it reports none.
                System.TimeZoneInfo tz = (sc != null ? sc.TimeZone : null) ?? System.TimeZoneInfo.Utc;
                // Close at or before open means overnight: 18:00 to 06:00 gives a close span of 30
                // hours from the day's start.
                System.TimeSpan closeSpan = closeHm <= openHm ? closeHm + System.TimeSpan.FromDays(1) : closeHm;
                int seen = -1;
                for (int d = 0; d < LifecycleLookback; d++)
                {
                    System.DateTime day = nowUtc.Date.AddDays(-d);
                    // Dates the container lists as having no sessions are skipped; without a
                    // container every date passes.
                    if (!DomIsTradingDate(sc, day)) continue;
                    System.DateTime open, close;
                    try
                    {
                        // The Unspecified kind makes ConvertTimeToUtc treat the time as local to
                        // tz. An exception, for example from an invalid local time, ends the scan.
                        open = System.TimeZoneInfo.ConvertTimeToUtc(System.DateTime.SpecifyKind(day + openHm, System.DateTimeKind.Unspecified), tz);
                        close = System.TimeZoneInfo.ConvertTimeToUtc(System.DateTime.SpecifyKind(day + closeSpan, System.DateTimeKind.Unspecified), tz);
                    }
                    catch { break; }
                    if (open > nowUtc) continue;
                    seen++;
                    if (seen != back) continue;
                    bool running = close > nowUtc;
                    openUtc = open;
                    closeUtc = running ? System.DateTime.MaxValue : close;
                    tag = DomSessionOpen.Trim() + Resources.TextResources.TimeRangeSeparator() + DomSessionClose.Trim()
                          + (running ? Resources.TextResources.DefaultSymbolName() : Resources.TextResources.ClosedSessionSuffix());
                    return true;
                }
                // With valid custom times and no match within the lookback, the result is false
                // with no bar-history fallback.
                return false;
            }
            try
            {
                HistoricalData hd = HistoricalData;
                // The bar-history path starts from the newest bar, and no bars gives false.
                HistoryItemBar first = (hd != null ? hd[0, SeekOriginHistory.End] : null) as HistoryItemBar;
                if (first == null) return false;
                System.DateTime lastBar = first.TimeLeft;
                // TimeSpan.MinValue marks that no container session open was found for the newest
                // bar's date.
                System.TimeSpan openTod = System.TimeSpan.MinValue;
                System.TimeZoneInfo zone = null;
                if (sc != null)
                {
                    try
                    {
                        ISession pick = DomPickSession(sc.GetSessionsForDate(lastBar.Date));
                        if (pick != null) { openTod = pick.OpenTime; zone = sc.TimeZone; }
                    }
                    catch { }
                }
                if (openTod != System.TimeSpan.MinValue)
                {
                    var opens = new System.Collections.Generic.List<System.DateTime>(back + 2);
                    // Candidate days run from the day after the newest bar back 14 days, newest
                    // first, stopping once back + 2 opens are collected.
                    for (int d = 1; d >= -14 && opens.Count < back + 2; d--)
                    {
                        System.DateTime day = lastBar.Date.AddDays(d);
                        System.DateTime open;
                        try { open = day + openTod - DomDstDelta(day, zone); }
                        catch { continue; }
                        if (open > nowUtc) continue;
                        // An open counts only if some bar starts within 24 hours after it.
                        if (!DomAnyBarIn(hd, open, open.AddHours(24))) continue;
                        opens.Add(open);
                    }
                    if (opens.Count > back)
                    {
                        openUtc = opens[back];
                        // Older windows close at the next newer open. Example back 1: openUtc is
                        // opens[1] and closeUtc is opens[0].
                        closeUtc = back == 0 ? System.DateTime.MaxValue : opens[back - 1];
                        tag = Resources.TextResources.DefaultSymbolName();
                        return true;
                    }
                }
                long ivTk = ComputePtBarIntervalTicks();
                // A non-positive bar interval falls back to one minute.
                if (ivTk <= 0) ivTk = System.TimeSpan.TicksPerMinute;
                System.DateTime open0 = TmTradingDayOpen(lastBar, ivTk);
                System.DateTime close0 = System.DateTime.MaxValue;
                // Each step back moves the close to the current open and finds the previous
                // gap-based open. Example back 2 steps twice, ending at the open two trading days
                // earlier.
                for (int i = 0; i < back; i++)
                {
                    close0 = open0;
                    open0 = DomTradingDayOpenBefore(open0, ivTk);
                }
                openUtc = open0;
                closeUtc = close0;
                tag = Resources.TextResources.DefaultSymbolName();
                return true;
            }
            catch { return false; }
        }

        // True if the same weekday open in one of the previous three weeks saw bars (or history
        // does not reach back that far).
        private bool DomWeekdayOpenSeen(System.DateTime openUtc)
        {
            try
            {
                HistoricalData hd = HistoricalData; int n = 0;
                try { n = hd == null ? 0 : hd.Count; } catch { }
                // With fewer than two bars the check passes, as there is no history to judge.
                if (n < 2) return true;
                if (!(hd[n - 1, SeekOriginHistory.End] is HistoryItemBar oldest)) return true;
                System.DateTime firstUtc = oldest.TimeLeft;
                bool checkedAny = false;
                // Checks a 24-hour window starting at the same open time one, two and three weeks
                // earlier; any bar in one of them passes.
                for (int w = 1; w <= 3; w++)
                {
                    System.DateTime from = openUtc.AddDays(-7 * w);
                    System.DateTime to = from.AddHours(24);
                    // The scan stops once a window starts before the oldest bar; if the first week
                    // already predates history, the result is true.
                    if (from < firstUtc) break;
                    checkedAny = true;
                    if (DomAnyBarIn(hd, from, to)) return true;
                }
                return !checkedAny;
            }
            catch { return true; }
        }

        // Any bar with TimeLeft in [fromUtc, toUtc), scanning newest first.
        private static bool DomAnyBarIn(HistoricalData hd, System.DateTime fromUtc, System.DateTime toUtc)
        {
            try
            {
                int n = 0;
                try { n = hd == null ? 0 : hd.Count; } catch { }
                // Scans newest first over at most 60000 bars. An exception leaves the result
                // false.
                for (int i = 0; i < n && i < 60000; i++)
                {
                    if (!(hd[i, SeekOriginHistory.End] is HistoryItemBar bar)) continue;
                    System.DateTime t = bar.TimeLeft;
                    // The first bar older than fromUtc ends the scan with false, which relies on
                    // index order from the end being newest to oldest.
                    if (t < fromUtc) return false;
                    if (t < toUtc) return true;
                }
            }
            catch { }
            return false;
        }

        // OV-DOM-OPTS-14/16: once per second, detect a new session open and apply the VP/SVP resets.
        private void DomSessionOpenTick()
        {
            System.DateTime now = System.DateTime.UtcNow;
            // Throttled to one attempt per second; the stamp is set even when no window is found.
            if ((now - _domSessTickUtc).TotalSeconds < 1) return;
            _domSessTickUtc = now;
            if (!DomSessionWindowUtc(now, 0, out System.DateTime openUtc, out _, out _)) return;
            // The first successful call only records the open, so no reset happens until a later
            // call sees a different open.
            if (_domLastOpenTicks == 0)
            {
                _domLastOpenTicks = openUtc.Ticks;
                return;
            }
            if (openUtc.Ticks == _domLastOpenTicks) return;
            _domLastOpenTicks = openUtc.Ticks;
            // DomClearVp takes _domLock itself; this method is called from DomEnsure outside the
            // lock.
            if (DomResetVpAtOpen) DomClearVp();
            if (DomResetSvpAtOpen)
            {
                _domSvpSinceUtc = System.DateTime.MinValue;
                sessionVolumeUtc = System.DateTime.MinValue;
            }
        }

        /// <summary>
        /// Drops the book, snapshot and symbol under the lock after clearing the activity flags,
        /// then resets session-profile, session-open, SVA, tape and flow state.
        /// </summary>
        internal void DomReset()
        {
            _domActive = false;
            _domRenderActive = false;
            lock (_domLock) {
                _domBook = null;
                _domSnap = null;
                _domSym = null;
                _domSeedNeeded = false;
            }
            _domSvpSinceUtc = System.DateTime.MinValue;
            // With _domLastOpenTicks at 0, the next session tick only records the open and
            // performs no reset.
            _domLastOpenTicks = 0;
            DomSvaDispose();
            DomTapeReset();
            DomFlowReset();
        }

        // OV-DOM-NATIVE-03A: seed empty book levels from the aggregated depth snapshot.
        private void DomSeedFromAggregated(TradingPlatform.BusinessLayer.Symbol sym, double tick, int half)
        {
            // The stamp is set first, so every attempt, failed or not, feeds DomEnsure's 250 ms
            // retry throttle.
            _domSeedUtc = System.DateTime.UtcNow;
            Level2Item[] bids = null, asks = null;
            try
            {
                DepthOfMarket dom = sym.DepthOfMarket;
                if (dom == null) return;
                // Levels are aggregated by price at the book's tick size, capped at 200 or half,
                // whichever is smaller, without cumulative sizes.
                DepthOfMarketAggregatedCollections agg = dom.GetDepthOfMarketAggregatedCollections(new GetLevel2ItemsParameters
                {
                    AggregateMethod = AggregateMethod.ByPriceLVL,
                    GetMBOItems = true,
                    LevelsCount = System.Math.Min(200, half),
                    CalculateCumulative = false,
                    CustomTickSize = tick
                });
                if (agg == null) return;
                bids = agg.Bids;
                asks = agg.Asks;
            }
            catch { return; }
            // With both sides empty, _domSeedNeeded stays true and a later DomEnsure retries.
            if ((bids == null || bids.Length == 0) && (asks == null || asks.Length == 0)) return;
            long now = System.DateTime.UtcNow.Ticks;
            lock (_domLock) {
                DomBook b = _domBook;
                // A missing book or a tick-size change since the snapshot was taken abandons the
                // seed with the flag still set.
                if (b == null || System.Math.Abs(b.tickSize - tick) > 1e-12) return;
                if (b.originTick == long.MinValue)
                {
                    double px = 0;
                    if (bids != null && bids.Length != 0) px = bids[0].Price;
                    else if (asks != null && asks.Length != 0) px = asks[0].Price;
                    if (px <= 0) return;
                    // With no base yet, the book is anchored to the first bid, or else the first
                    // ask. Example: px 4500.25, tick 0.25 gives 18001 ticks; with half 200, originTick is
                    // 17801 and px lands at index 200.
                    b.originTick = (long)System.Math.Round(px / tick) - b.half;
                }
                if (bids != null)
                {
                    for (int i = 0; i < bids.Length; i++)
                    {
                        // Prices map to absolute ticks by rounding. Example: bid 4499.75 at tick
                        // 0.25 is 17999; with originTick 17801 its index is 198.
                        long tk = (long)System.Math.Round(bids[i].Price / tick);
                        int idx = (int)(tk - b.originTick);
                        // Out-of-window levels and levels that already have a stamp are skipped,
                        // so seeding never overwrites a level the book has already recorded.
                        if (idx < 0 || idx >= b.bins || b.lvlBB[idx] != 0) continue;
                        b.yRemB[idx] = System.Math.Max(0, OvLevelSize(bids[i], tick));
                        b.lvlBB[idx] = now;
                        // topBid rises to the highest seeded bid with positive size; the ask loop
                        // lowers topAsk the same way.
                        if (b.yRemB[idx] > 0 && tk > b.topBid) b.topBid = tk;
                    }
                }
                if (asks != null)
                {
                    for (int i = 0; i < asks.Length; i++)
                    {
                        long tk = (long)System.Math.Round(asks[i].Price / tick);
                        int idx = (int)(tk - b.originTick);
                        if (idx < 0 || idx >= b.bins || b.lvlBA[idx] != 0) continue;
                        b.yRemA[idx] = System.Math.Max(0, OvLevelSize(asks[i], tick));
                        b.lvlBA[idx] = now;
                        if (b.yRemA[idx] > 0 && tk < b.topAsk) b.topAsk = tk;
                    }
                }
                b.HasNewData = true;
                // A single snapshot with data ends seeding, even if every level was skipped.
                _domSeedNeeded = false;
            }
        }

        // DomFeedDiag (OV-DOMFIX §7): evidence-only, OFF by default. Appends the consumption
        // counters to a log file under Documents at most once per 60 s.
        internal void DomFeedDiag(bool on, DomSnapshot s)
        {
            // Does nothing when off, with no snapshot, or when the cpo counter is 0.
            if (!on || s == null || s.cpo == 0) return;
            System.DateTime dn = System.DateTime.UtcNow;
            // Throttled to one write per 60 seconds; the stamp is set before the write, so a
            // failed write also waits.
            if ((dn - _domFeedDiagUtc).TotalSeconds < 60) return;
            _domFeedDiagUtc = dn;
            try {
                string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), Resources.TextResources.DataFolderName());
                System.IO.Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, Resources.TextResources.FeedDiagFileName());
                // A file larger than 4194304 bytes (4 MiB) is rewritten with only the header line
                // before appending.
                try { var fi = new System.IO.FileInfo(file); if (fi.Exists && fi.Length > 4194304) System.IO.File.WriteAllText(file, Resources.TextResources.FeedDiagHeader() + System.Environment.NewLine); } catch { }
                // One line per write: the timestamp, then the cpo, d, E and e counters, plus coc
                // when present. Any I/O error is swallowed.
                System.IO.File.AppendAllText(file,
                    dn.ToString(Resources.TextResources.DiagTimestampFormat()) + Resources.TextResources.DiagCountLabel() + s.cpo.ToString() + Resources.TextResources.DiagDropLabel() + s.d.ToString()
                    + Resources.TextResources.DiagHeadLabel() + s.E.ToString() + Resources.TextResources.DiagRestLabel() + s.e.ToString()
                    + (s.coc != null ? Resources.TextResources.DiagOverrunLabel() + s.coc : Resources.TextResources.DefaultSymbolName()) + System.Environment.NewLine);
            } catch { }
        }

    }
}
