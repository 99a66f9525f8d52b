using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Media;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Integration;
using TradingPlatform.BusinessLayer.Native;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
    public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        // -------- DOM core --------
        [InputParameter("DOM surface", 1244, int.MinValue, int.MaxValue, 0.01, 2, new object[] { "Window", 0, "Chart", 1 })]
        public int DomSurface = 0; // 0 = DOM window, 1 = chart panel.
        // The DOM window skin: 0 = Dark, 1 = Light, 2 = Quantower, 3 = Terminal,
        // 4 = OrderVane, 5 = Purple, 6 = Ember.
        [InputParameter("DOM window theme", 1247, int.MinValue, int.MaxValue, 0.01, 2, new object[] { "Dark", 0, "Light", 1, "Quantower", 2, "Terminal", 3, "OrderVane", 4, "Purple", 5, "Ember", 6 })]
        public int DomWindowTheme = 4;
        // Optional live DOM flow panel. Off by default; enables the shifting heatmap.
        [InputParameter("DOM window flow panel", 1314, int.MinValue, int.MaxValue, 0.01, 2, null)]
        public bool DomWindowFlowPanel = false;
        // Optional chart crosshair -> DOM crosshair synchronization. Off by default.
        [InputParameter("DOM chart crosshair link", 1334, int.MinValue, int.MaxValue, 0.01, 2, null)]
        public bool DomChartCrosshairLink = false;
        // All writes (event thread) and all reads (render) take this one small lock.
        private readonly object _domLock = new object();
        private DomBook _domBook;
        private string _domSym;
        private long _xhPacked;                   // crosshair link word: (tick << 2) | source
        private const int OvPadL = 8;
        // One flow sub-tick is 50 ms; five of them make a 0.25 s flow interval.
        private const long DomFlowSubTicks = 500000L;
        internal void DomIngestL2(Symbol symbol, Level2Quote q)
        {
            if (q == null) return;
            long now = DateTime.UtcNow.Ticks;
            lock (_domLock)
            {
                DomBook b = _domBook;
                if (b == null) return;
                DomFlow flow = _domFlow;
                // Elapsed time is closed out before this quote changes depth, so each interval is
                // weighted with the depth that actually stood during it.
                if (flow != null) DomFlowAdvanceLocked(flow, b, now);
                b.quotes++;                     // diagnostics
                b.lastQuoteTicks = now;
                if (b.firstQuoteTicks == 0L) b.firstQuoteTicks = now;
                string qid = null;
                // A failing property read leaves the default: no id, not closed.
                try { qid = q.Id; } catch { }
                bool closed = false;
                try { closed = q.Closed; } catch { }
                if (closed) b.closedMarkers++;
                bool isOrder = OvDepthIsOrderId(qid, out long oid);
                // Other synthetic markers are bookkeeping, not part of either feed path.
                if (!isOrder && OvDepthIsSyntheticId(qid))
                {
                    b.skippedNonDepth++;
                    return;
                }
                if (!isOrder) b.qAggregate++;
                if (isOrder)
                {
                    // Native DOM order row. Its identifier is stable, so price and size
                    // changes update the row. An empty write is the close marker.
                    b.qOrder++;
                    b.ordersFed = true;
                    b.qOrderType++;
                    double op = 0; try { op = q.Price; } catch { }
                    if (op <= 0 || b.tickSize <= 0) return;
                    // Price to tick, for example 4500.25 / 0.25 = 18001. All ladder arithmetic is
                    // in whole ticks.
                    long otk = (long)Math.Round(op / b.tickSize);
                    bool obid = false; try { obid = (q.PriceType == QuotePriceType.Bid); } catch { }
                    double osz = 0; if (!closed) { try { osz = q.Size; } catch { } }
                    long opr = 0; try { opr = q.Priority; } catch { }
                    // The first priced quote seeds the origin so its tick sits on the centre row
                    // (index half).
                    if (b.originTick == long.MinValue) b.originTick = otk - b.half;
                    // Side -1 is bid and +1 is ask. A close sends size 0, which removes the order.
                    DomOrderApply(b, now, oid, otk, obid ? -1 : +1, closed ? 0.0 : osz, opr);
                    b.HasNewData = true;
                    return;
                }
                if (b.firstQuote == null && (qid == null || !qid.StartsWith(Resources.TextResources.mn(), StringComparison.Ordinal))) b.firstQuote = string.IsNullOrEmpty(qid) ? Resources.TextResources.mO() : qid;
                double p = 0;
                try { p = q.Price; } catch { }
                if (p <= 0 || b.tickSize <= 0) return;
                long ptk = (long)Math.Round(p / b.tickSize);
                bool isBid = false;
                try { isBid = (q.PriceType == QuotePriceType.Bid); } catch { }
                double rem = 0; if (!closed) { try { rem = q.Size; } catch { } }
                if (rem < 0) rem = 0;
                if (b.originTick == long.MinValue) b.originTick = ptk - b.half;
                // Captured before the possible recenter so the difference is exactly the shift
                // applied to the book. The flow accumulators get the same shift so their rows stay
                // on the same prices.
                long domGuardA = b.originTick;      // bins origin BEFORE this quote's possible recenter
                DomMaybeRecenterLocked(b, ptk, now);
                if (b.originTick != domGuardA) DomFlowShiftLocked((int)(b.originTick - domGuardA));
                int ai = (int)(ptk - b.originTick);
                // Quotes that are still outside the ladder after recentring are dropped.
                if (ai < 0 || ai >= b.bins) return;
                double[] arr = isBid ? b.yRemB : b.yRemA;
                long[] arrAt = isBid ? b.lvlBB : b.lvlBA;
                // These values are compared at the end of the handler to detect a change of the
                // inside market.
                long dFromI = b.topBid, dToI = b.topAsk;     // top refs, pre-update
                // Delta against the stored size. For example, 12 stored and 20 arriving gives +8,
                // and a closed quote (rem 0) gives -12.
                double fd = rem - arr[ai];
                // The first write to a level during the replay window seeds it and is not counted
                // as a delta.
                if (arrAt[ai] == 0L && now < b.aggressorReplayUntilTicks) fd = 0.0; // replay seeds are not deltas
                arr[ai] = rem; arrAt[ai] = now;
                if (fd != 0.0)
                {
                    if (isBid) b.chgCntB[ai]++; else b.chgCntA[ai]++;
                    // Add-pulls: a depth delta at the inside level.
                    if (isBid) { if (b.insideB[ai] > 0.0 && ptk == b.topBid) b.yhAddB[ai] += fd; }
                    else       { if (b.insideA[ai] > 0.0 && ptk == b.topAsk) b.yhAddA[ai] += fd; }
                }
                if (fd > 0.0)
                {
                    // Ring amounts are kept in thousandths as whole numbers, for example 2.5 is
                    // stored as 2500.
                    DomRingAdd(b, isBid ? b.ringB : b.ringA, ai, now, (long)Math.Round(fd * 1000.0));
                    if (isBid) b.bidF[ai] += fd; else b.askF[ai] += fd;
                    // Recent inflow per side, reset once older than the flow window.
                    if (b.deterFlowMs > 0L)
                    {
                        long[] ft = isBid ? b.yhFlowTB : b.yhFlowTA;
                        double[] fw = isBid ? b.yhFlowB : b.yhFlowA;
                        // Inflow older than the flow window is discarded before the new amount is
                        // added.
                        if (now - ft[ai] > b.deterFlowMs) fw[ai] = 0.0;
                        fw[ai] += fd; ft[ai] = now;
                    }
                    // Refill of a recently pulled level.
                    long rw = isBid ? b.lvlPB[ai] : b.lvlPA[ai];
                    // A refill counts only if the level was pulled within restMs and the add is at
                    // least half the reference size. With a reference of 10, an add of 5 counts.
                    // Clearing the pull time limits one pull to one refill, and the burst is
                    // counted once, on the refill that reaches restTh exactly.
                    if (rw != 0L && !(now - rw > b.restMs))
                    {
                        double refQty = isBid ? b.restRefB[ai] : b.restRefA[ai];
                        if (refQty > 0.0 && fd >= refQty * 0.5)
                        {
                            if (isBid) { b.restRefillsB[ai]++; b.lvlPB[ai] = 0L; if ((int)b.restRefillsB[ai] == b.restTh) b.lvlRefBurstsB[ai]++; }
                            else       { b.restRefillsA[ai]++; b.lvlPA[ai] = 0L; if ((int)b.restRefillsA[ai] == b.restTh) b.lvlRefBurstsA[ai]++; }
                        }
                    }
                }
                else if (fd < 0.0)
                {
                    long o = 0L, ot = 0L;
                    if (b.deterFlowMs > 0L)
                    {
                        long[] oAt = isBid ? b.yhFlowTB : b.yhFlowTA;
                        double[] oMl = isBid ? b.yhFlowB : b.yhFlowA;
                        if (oMl[ai] > 0.0 && !(now - oAt[ai] > b.deterFlowMs))
                        {
                            // A decrease first consumes recent inflow. With 6 of recent inflow and
                            // a decrease of 10, the flash part is 6 and the rest (4) is settled
                            // later as wash. ot keeps the inflow time so the later ring
                            // subtraction hits the second the inflow was added to.
                            double me = Math.Min(-fd, oMl[ai]);
                            oMl[ai] -= me;               // decrease consumes the recent inflow first
                            o = (long)Math.Round(me * 1000.0);
                            ot = oAt[ai];
                        }
                    }
                    // Post a pending removal; it is settled once its window has elapsed.
                    DomPendingPush(b, now, ptk, isBid ? -1 : +1, (long)Math.Round((-fd) * 1000.0), o, ot);
                }
                if (isBid)
                {
                    // A bid at or above the best ask crosses the book, so the asks up to it are
                    // cleared first.
                    if (rem > 0.0) { if (ptk >= b.topAsk) DomClearCrossedLocked(b, ptk, true, now); if (ptk > b.topBid) b.topBid = ptk; }
                    else if (ptk == b.topBid)
                    {
                        b.topBid = long.MinValue;
                        // The best bid emptied. The scan goes down at most 64 rows, and if nothing
                        // is found it stays at the MinValue sentinel.
                        for (int i = ai - 1, g = 0; i >= 0 && g < 64; i--, g++) if (b.yRemB[i] > 0.0) { b.topBid = b.originTick + i; break; }
                    }
                }
                else
                {
                    if (rem > 0.0) { if (ptk <= b.topBid) DomClearCrossedLocked(b, ptk, false, now); if (ptk < b.topAsk) b.topAsk = ptk; }
                    else if (ptk == b.topAsk)
                    {
                        b.topAsk = long.MaxValue;
                        // The best ask emptied. The scan goes up at most 64 rows, and if nothing
                        // is found it stays at the MaxValue sentinel.
                        for (int i = ai + 1, g = 0; i < b.bins && g < 64; i++, g++) if (b.yRemA[i] > 0.0) { b.topAsk = b.originTick + i; break; }
                    }
                }
                // Expiries settle on each aggregate quote, not on a timer.
                DomDrainPendingLocked(b, now);
                // Add/pull state resets only when the seeded inside moves, with both sides present
                // before and after. A one-sided book never triggers it.
                if (b.topSeeded && dFromI != long.MinValue && dToI != long.MaxValue && b.topBid != long.MinValue && b.topAsk != long.MaxValue && (b.topBid != dFromI || b.topAsk != dToI)) DomResetAddPullLocked(b, now);
                b.HasNewData = true;
            }
        }
        private static void DomClearCrossedLocked(DomBook b, long tk, bool bidArrived, long now)
        {
            b.sideFlips++;
            // The opposite side is zeroed from its best price through the arriving tick, at most
            // 64 rows, and stamped with the current time. Its new best is then searched beyond the
            // arriving tick.
            if (bidArrived) { for (long i = b.topAsk, g = 0; i <= tk && g < 64; i++, g++) { int x = (int)(i - b.originTick); if (x >= 0 && x < b.bins) { b.yRemA[x] = 0.0; b.lvlBA[x] = now; } } b.topAsk = long.MaxValue; for (int i = (int)(tk - b.originTick) + 1, g = 0; i >= 0 && i < b.bins && g < 64; i++, g++) if (b.yRemA[i] > 0.0) { b.topAsk = b.originTick + i; break; } }
            else { for (long i = b.topBid, g = 0; i >= tk && g < 64; i--, g++) { int x = (int)(i - b.originTick); if (x >= 0 && x < b.bins) { b.yRemB[x] = 0.0; b.lvlBB[x] = now; } } b.topBid = long.MinValue; for (int i = (int)(tk - b.originTick) - 1, g = 0; i >= 0 && i < b.bins && g < 64; i--, g++) if (b.yRemB[i] > 0.0) { b.topBid = b.originTick + i; break; } }
        }

        // ===================== DOM engine =====================

        /// <summary>Adds <paramref name="milli"/> to the 1 s bucket ring <paramref name="ring"/> at row <paramref name="r"/>. Constant work: no bin scan.</summary>
        private static void DomRingAdd(DomBook b, long[] ring, int r, long now, long milli)
        {
            // DateTime ticks are 100 ns, so there are 10,000,000 per second. With ringWin 30,
            // bucket 1000 lands in slot 10, and fi is laid out row-major, ringWin slots per row.
            long buck = now / 10000000L;                      // absolute 1 s bucket id
            int m = (int)(buck % b.ringWin);                  // bucket slot = buck mod ringWin
            int fi = r * b.ringWin + m;
            // All four rings share one ringBU stamp per slot, so a recycled slot is zeroed in all
            // of them at once. Without this, data from ringWin seconds earlier would add into the
            // new second.
            if (b.ringBU[fi] != buck) { b.ringBU[fi] = buck; b.ringB[fi] = 0L; b.ringWashB[fi] = 0L; b.ringA[fi] = 0L; b.ringWashA[fi] = 0L; }
            ring[fi] += milli;
        }
        /// <summary>Subtracts an amount from the bucket that held it at <paramref name="atTicks"/>, if that bucket is still current.</summary>
        private static void DomRingSub(DomBook b, long[] ring, int r, long atTicks, long milli)
        {
            // Zero means the add time is unknown.
            if (atTicks <= 0L || milli <= 0L) return;         // add source unknown / nothing to subtract
            long buck = atTicks / 10000000L; int fi = r * b.ringWin + (int)(buck % b.ringWin);
            // The slot now holds a different second, and subtracting would take from unrelated
            // data.
            if (b.ringBU[fi] != buck) return;                 // aged out / bucket recycled
            ring[fi] = Math.Max(0L, ring[fi] - milli);
        }
        /// <summary>Queues a depth decrease for deferred settlement; evicts the oldest slot when the 256-slot ring is full. Caller holds <c>_domLock</c>.</summary>
        private static void DomPendingPush(DomBook b, long now, long tk, int side, long qtyMilli, long flashMilli = 0L, long addTicks = 0L)
        {
            if (qtyMilli <= 0L) return;
            // The mask works because the capacity is 256, a power of two. The evicted oldest entry
            // is settled early rather than dropped.
            if (b.pendCount >= 256) { int free = b.pendHead; DomPendExpire(b, free); b.pendHead = (free + 1) & 255; b.pendCount--; } // evict oldest
            int idx = (b.pendHead + b.pendCount) & 255;
            b.pendT[idx] = now; b.pendTk[idx] = tk; b.pendSide[idx] = side; b.pendQty[idx] = qtyMilli; b.pendFlashQty[idx] = flashMilli; b.pendAddTicks[idx] = addTicks;
            b.pendCount++;
        }
        private static void DomPendExpire(DomBook b, int i)
        {
            long quant = b.pendQty[i];
            if (quant <= 0L) return;
            // The bin is taken against the current origin, so a recenter since the push still
            // lands on the right price. If the tick has left the ladder, nothing is recorded, but
            // the entry still counts as expired.
            int bin = (int)(b.pendTk[i] - b.originTick);
            long flash = Math.Min(b.pendFlashQty[i], quant);
            b.pendFlashQty[i] = 0L;
            if (bin >= 0 && bin < b.bins)
            {
                bool bid = b.pendSide[i] < 0;
                if (flash > 0L)
                {
                    // Add-pull flash: take back the recorded inflow slice.
                    long addTicks = b.pendAddTicks[i];
                    // The inflow total is only reduced when the add time is at or after
                    // addPullMinTicks. The ring subtraction is always tried and guards itself.
                    if (addTicks >= b.addPullMinTicks) { double dbl = flash * 0.001; if (bid) b.bidF[bin] = Math.Max(0.0, b.bidF[bin] - dbl); else b.askF[bin] = Math.Max(0.0, b.askF[bin] - dbl); }
                    DomRingSub(b, bid ? b.ringB : b.ringA, bin, addTicks, flash);
                    b.ptBorrowed++;
                }
                long wash = quant - flash;
                if (wash > 0L)
                {
                    DomRingAdd(b, bid ? b.ringWashB : b.ringWashA, bin, b.pendT[i], wash);
                    if (bid) b.hitB[bin] += wash * 0.001; else b.hitA[bin] += wash * 0.001;
                }
            }
            b.ptExpired++;
            b.pendQty[i] = 0L;
        }
        /// <summary>Expires pending slots whose window has elapsed, starting at the head (strictly FIFO). Caller holds <c>_domLock</c>.</summary>
        private static void DomDrainPendingLocked(DomBook b, long now)
        {
            while (b.pendCount > 0)
            {
                int i = b.pendHead;
                // Entries are pushed in time order, so stopping at the first live head leaves no
                // expired entry behind it. Slots already settled by eviction have qty 0 and are
                // only popped.
                if (b.pendQty[i] > 0L && (now - b.pendT[i]) <= b.decayMs) break;     // still inside its window
                if (b.pendQty[i] > 0L) DomPendExpire(b, i);
                b.pendHead = (i + 1) & 255;
                b.pendCount--;
            }
        }
        /// <summary>Re-centers the ladder on the L1 mid via a bulk shift.</summary>
        private static void DomMaybeRecenterLocked(DomBook b, long tk, long now)
        {
            long mid;
            // Integer division, for example bid 18001 and ask 18004 give mid 18002.
            if (b.topBid != long.MinValue && b.topAsk != long.MaxValue) mid = (b.topBid + b.topAsk) / 2L;    // L1 available
            else { if (now < b.aggressorReplayUntilTicks) return; mid = tk; }                                // no usable L1
            long dead = b.originTick + b.half;
            // Dead band: with half = 200, a mid within 100 ticks of the centre row leaves the
            // ladder in place, so small oscillations cause no shifts.
            if (Math.Abs(mid - dead) <= b.half / 2) return;                                    // inside, no move
            long target = mid - b.half;
            // d is clamped to plus or minus bins, so a jump wider than the ladder clears every
            // row. A positive d moves the origin up and slides contents toward index 0.
            int d = (int)Math.Max((long)-b.bins, Math.Min((long)b.bins, target - b.originTick));
            if (d == 0) return;
            // Every per-row array must be shifted here by the same d; a per-row array left out
            // keeps its old row indexes and drifts off its price after a recenter. segUp and segDn
            // hold 8 entries per row and shift by d * 8, and the rings shift by d * ringWin.
            DomShift(b.yRemB, d); DomShift(b.yRemA, d); DomShift(b.lvlBB, d); DomShift(b.lvlBA, d); DomShift(b.yhHitB, d); DomShift(b.yhHitA, d); DomShift(b.yhRestB, d); DomShift(b.yhRestA, d); DomShift(b.chgCnt, d); DomShift(b.recSegTop, d); DomShift(b.restRefillsB, d); DomShift(b.restRefillsA, d); DomShift(b.restRefB, d); DomShift(b.restRefA, d); DomShift(b.insideB, d); DomShift(b.insideA, d); DomShift(b.yhAddB, d); DomShift(b.yhAddA, d); DomShift(b.lvlPB, d); DomShift(b.lvlPA, d); DomShift(b.hitB, d); DomShift(b.hitA, d); DomShift(b.ordB, d); DomShift(b.ordA, d); DomShift(b.bidF, d); DomShift(b.askF, d); DomShift(b.lvlFlowB, d); DomShift(b.lvlFlowA, d); DomShift(b.yhFlowTB, d); DomShift(b.yhFlowTA, d); DomShift(b.yhFlowB, d); DomShift(b.yhFlowA, d); DomShift(b.lvlRefBurstsB, d); DomShift(b.lvlRefBurstsA, d); DomShift(b.chgCntB, d); DomShift(b.chgCntA, d); DomShift(b.yhLastFlashB, d); DomShift(b.yhLastFlashA, d); DomShift(b.specBB, d); DomShift(b.specBA, d); DomShift(b.yhTsAddB, d); DomShift(b.yhTsAddA, d); DomShift(b.lvlTsAddB, d); DomShift(b.lvlTsAddA, d); DomShift(b.segUp, d * 8); DomShift(b.segDn, d * 8); DomShift(b.segBU, d); DomShift(b.segBD, d); DomShift(b.segAU, d); DomShift(b.segAD, d); DomShift(b.lvlCancelB, d); DomShift(b.lvlCancelA, d); DomShift(b.lvlTouch, d);
            // When recording is on, these per-level records are wiped rather than kept shifted,
            // and a new recording interval begins.
            if (b.recSegOn) { Array.Clear(b.yhLastFlashB, 0, b.bins); Array.Clear(b.yhLastFlashA, 0, b.bins); Array.Clear(b.specBB, 0, b.bins); Array.Clear(b.specBA, 0, b.bins); Array.Clear(b.yhTsAddB, 0, b.bins); Array.Clear(b.yhTsAddA, 0, b.bins); Array.Clear(b.lvlTsAddB, 0, b.bins); Array.Clear(b.lvlTsAddA, 0, b.bins); DomRecSegClearAll(b); b.recInterval++; }
            int ringShift = d * b.ringWin;
            DomShift(b.ringB, ringShift); DomShift(b.ringWashB, ringShift); DomShift(b.ringA, ringShift); DomShift(b.ringWashA, ringShift); DomShift(b.ringBU, ringShift);
            b.originTick += d; b.recenters++;
            // A best price that fell outside the new window reverts to its sentinel.
            if (b.topBid != long.MinValue && (b.topBid < b.originTick || b.topBid >= b.originTick + b.bins)) b.topBid = long.MinValue;
            if (b.topAsk != long.MaxValue && (b.topAsk < b.originTick || b.topAsk >= b.originTick + b.bins)) b.topAsk = long.MaxValue;
        }
        /// <summary>Native DOM order row. Caller holds <c>_domLock</c>.</summary>
        private static void DomOrderApply(DomBook b, long now, long oid, long tk, int side, double size, long prio)
        {
            bool existed = b.orders.TryGetValue(oid, out TimeVolumeState prev);
            if (size <= 0)
            {
                if (!existed) return;
                b.orders.Remove(oid);
                b.ordRemoves++;
                DomOrdCount(b, prev.tick, prev.side, -1);
                int t = (b.tapeHead + b.tapeCount) & (DOM_TAPE_N - 1);
                // When the tape is full, the oldest removal is dropped to make room. The mask
                // needs DOM_TAPE_N to be a power of two.
                if (b.tapeCount >= DOM_TAPE_N) { b.tapeHead = (b.tapeHead + 1) & (DOM_TAPE_N - 1); b.tapeCount--; t = (b.tapeHead + b.tapeCount) & (DOM_TAPE_N - 1); }
                b.tapeId[t] = oid; b.tapeT[t] = now; b.tapeCount++;
                return;
            }
            if (existed)
            {
                if (prev.tick != tk || prev.side != side) { DomOrdCount(b, prev.tick, prev.side, -1); DomOrdCount(b, tk, side, +1); b.ordMoves++; }
                else { b.ordRevises++; double ds = size - prev.size; if (ds < 0.0) b.ordShrinks++; else if (ds > 0.0) b.ordGrows++; }
                // The updated value is written back into the dictionary under the same id.
                prev.tick = tk; prev.side = side; prev.size = size; prev.changePriority = prio; b.orders[oid] = prev;
            }
            else if (b.orders.Count >= 16384) b.ordOverflow++;
            else
            {
                // A new id found in the removal tape within 2 s (20,000,000 ticks) is treated as a
                // removal that arrived before its add. The removal count is undone, and the tape
                // id is zeroed so it matches only once.
                for (int i = 0, p = b.tapeHead; i < b.tapeCount; i++, p = (p + 1) & (DOM_TAPE_N - 1)) if (b.tapeId[p] != oid) continue;
                else { if (now - b.tapeT[p] <= 20000000L) { b.ordOutOfOrder++; b.ordRemoves--; } b.tapeId[p] = 0L; break; }
                // firstT records when the order was first seen.
                b.orders[oid] = new TimeVolumeState { tick = tk, side = side, size = size, changePriority = prio, firstT = now };
                b.ordAdds++; DomOrdCount(b, tk, side, +1);
            }
        }
        private static void DomOrdCount(DomBook b, long tk, int side, int delta)
        {
            int i = (int)(tk - b.originTick);
            if (i < 0 || i >= b.bins) return;
            // Counts never go below zero. Orders whose tick is outside the ladder are not counted.
            if (side < 0) { b.ordB[i] += delta; if (b.ordB[i] < 0) b.ordB[i] = 0; }
            else { b.ordA[i] += delta; if (b.ordA[i] < 0) b.ordA[i] = 0; }
        }
        /// <summary>Drops every level's recorded segment data. Caller holds <c>_domLock</c>.</summary>
        private static void DomRecSegClearAll(DomBook b)
        {
            Array.Clear(b.segUp, 0, b.segUp.Length); Array.Clear(b.segDn, 0, b.segDn.Length);
            Array.Clear(b.segBU, 0, b.bins); Array.Clear(b.segBD, 0, b.bins);
            Array.Clear(b.segAU, 0, b.bins); Array.Clear(b.segAD, 0, b.bins);
        }
        /// <summary>Bulk-shifts an int[] by <paramref name="d"/>: vacated end slots are zeroed. O(length), effectively memmove.</summary>
        private static void DomShift(int[] a, int d)
        {
            int L = a.Length;
            // For example, L = 5 and d = 2 turns [a,b,c,d,e] into [c,d,e,0,0], and d = -2 turns it
            // into [0,0,a,b,c]. When |d| >= L, everything is cleared.
            if (d > 0) { if (d < L) Array.Copy(a, d, a, 0, L - d); Array.Clear(a, Math.Max(0, L - d), Math.Min(L, d)); }
            else { int e = -d; if (e < L) Array.Copy(a, 0, a, e, L - e); Array.Clear(a, 0, Math.Min(L, e)); }
        }
        /// <summary>Bulk-shifts a double[] by <paramref name="d"/>: vacated end slots are zeroed. O(length), effectively memmove.</summary>
        private static void DomShift(double[] a, int d)
        {
            int L = a.Length;
            if (d > 0) { if (d < L) Array.Copy(a, d, a, 0, L - d); Array.Clear(a, Math.Max(0, L - d), Math.Min(L, d)); }
            else { int e = -d; if (e < L) Array.Copy(a, 0, a, e, L - e); Array.Clear(a, 0, Math.Min(L, e)); }
        }
        /// <summary>Bulk-shifts a long[] by <paramref name="d"/>: vacated end slots are zeroed. O(length), effectively memmove.</summary>
        private static void DomShift(long[] a, int d)
        {
            int L = a.Length;
            if (d > 0) { if (d < L) Array.Copy(a, d, a, 0, L - d); Array.Clear(a, Math.Max(0, L - d), Math.Min(L, d)); }
            else { int e = -d; if (e < L) Array.Copy(a, 0, a, e, L - e); Array.Clear(a, 0, Math.Min(L, e)); }
        }
        /// <summary>Packs (tick, source) into one Interlocked-swappable word; tick is non-negative for real instruments.</summary>
        private static long XhPack(long tk, int src) => (tk << 2) | (long)(src & 3);
        /// <summary>Raw packed crosshair word: one atomic read.</summary>
        internal long XhRaw => System.Threading.Interlocked.Read(ref _xhPacked);
        /// <summary>Current link position: (tick, source). False when cleared.</summary>
        internal bool XhGet(out long tk, out int src)
        {
            long w = System.Threading.Interlocked.Read(ref _xhPacked);
            if (w == 0L) { tk = 0L; src = 0; return false; }
            tk = w >> 2; src = (int)(w & 3L);
            return tk > 0L;
        }
        /// <summary>Clears the word only if it is still <paramref name="src"/>'s, so one view can never clear the other's position. False = no change.</summary>
        private bool XhClear(int src)
        {
            long cur = System.Threading.Interlocked.Read(ref _xhPacked);
            if (cur == 0L || (int)(cur & 3L) != src) return false;
            // Compare-exchange, so a position the other view wrote in the meantime is left in
            // place.
            return System.Threading.Interlocked.CompareExchange(ref _xhPacked, 0L, cur) == cur;
        }
        /// <summary>Atomically replaces the link word. True iff the value changed.</summary>
        private bool XhSet(long tk, int src)
        {
            long v = XhPack(tk, src);
            // Exchange returns the previous word, so callers redraw only on a real change.
            return System.Threading.Interlocked.Exchange(ref _xhPacked, v) != v;
        }
        /// <summary>Master gate for the chart->DOM link: option on and an open DOM surface.</summary>
        private bool XhActive() => DomChartCrosshairLink && ((DomWinSurface() && _domWinForm != null) || XhDeskOn());
        /// <summary>Converts a chart MouseMove event into a tick and publishes it as the DOM target.</summary>
        internal void XhChartMove(ChartMouseNativeEventArgs e)
        {
            try
            {
                long tk;
                // Main window / price grid only; off-chart or out-of-range clears the highlight.
                if (!XhActive() || !XhChartTickAt(e, out tk)) { if (XhClear(1) && XhDeskOn()) XhRedrawChart(); return; }
                if (XhSet(tk, 1) && XhDeskOn()) XhRedrawChart();
            }
            catch { }
        }
        /// <summary>MouseLeave on the attached chart: drops only the chart's own position.</summary>
        internal void XhChartLeave()
        {
            try { if (XhClear(1) && XhDeskOn()) XhRedrawChart(); } catch { }
        }
        /// <summary>Tick for one chart mouse event, limited to the main window's price grid; false outside it or far from the last bar's price.</summary>
        private bool XhChartTickAt(ChartMouseNativeEventArgs e, out long tk)
        {
            tk = 0L;
            IChartWindow w = e == null ? null : e.Window;
            if (w == null || !w.IsMainWindow) return false;
            Rectangle rr = w.ClientRectangle;
            int x = e.X, y = e.Y;
            if (x < rr.Left || x > rr.Right || y < rr.Top || y > rr.Bottom) return false;
            // Rows inside the top and bottom grid bands are not part of the price grid.
            if (_bsgTopGridBottomY != int.MinValue && y <= _bsgTopGridBottomY) return false;
            if (_bsgBottomGridTopY != int.MinValue && y >= _bsgBottomGridTopY) return false;
            double tk0 = 0; try { tk0 = this.Symbol?.TickSize ?? 0; } catch { }
            IChartWindowCoordinatesConverter cc = w.CoordinatesConverter;
            if (tk0 <= 0 || cc == null) return false;
            double pr = cc.GetPrice(y);
            if (double.IsNaN(pr) || double.IsInfinity(pr) || pr <= 0) return false;
            HistoricalData hd = this.HistoricalData;
            HistoryItemBar bcur = (hd != null && hd.Count > 0) ? hd[0, SeekOriginHistory.End] as HistoryItemBar : null;
            // Prices above ModeTransitionDelta times the last close, or below a tenth of it, are
            // rejected as off-scale. High stands in when Close is not positive.
            if (bcur != null) { double sc = bcur.Close > 0 ? bcur.Close : bcur.High; if (sc > 0 && (pr > sc * ModeTransitionDelta || pr < sc * 0.1)) return false; }
            tk = (long)Math.Round(pr / tk0);
            return tk > 0;
        }
        /// <summary>MouseMove over the DOM ladder: publishes the ladder row tick on the shared link word. Returns false if the link is off.</summary>
        internal bool XhDomMove(long tk)
        {
            try
            {
                // A disabled link or a non-positive tick clears only the DOM's own position.
                if (!DomChartCrosshairLink || tk <= 0) { if (XhClear(2)) XhRedrawChart(); return false; }
                if (XhSet(tk, 2)) XhRedrawChart();
                return true;
            }
            catch { return false; }
        }
        /// <summary>MouseLeave on the ladder: drops only the DOM's own position, so the chart's is untouched.</summary>
        internal void XhDomLeave()
        {
            try { if (XhClear(2)) XhRedrawChart(); } catch { }
        }
        /// <summary>Marks a redraw pending and invalidates the chart surface (RedrawBuffer).</summary>
        private void XhRedrawChart()
        {
            _ovRedrawPending = true;
            try { this.CurrentChart?.RedrawBuffer(); } catch { }
        }
        /// <summary>Draws the linked crosshair line and a right-edge price tag on the chart. Viz only; never interactive.</summary>
        internal void XhDrawOnChart(Graphics g, IChartWindow w)
        {
            if (g == null || w == null || !w.IsMainWindow || !DomChartCrosshairLink) return;
            long tk; int src;
            if (!XhGet(out tk, out src) || src == 1) return;      // only the DOM-driven link draws here
            double tk0 = 0; try { tk0 = this.Symbol?.TickSize ?? 0; } catch { }
            IChartWindowCoordinatesConverter cc = w.CoordinatesConverter;
            if (tk0 <= 0 || cc == null) return;
            double py = cc.GetChartY(tk * tk0);
            if (double.IsNaN(py) || double.IsInfinity(py)) return;
            float yy = (float)Math.Round(py);
            Rectangle rr = w.ClientRectangle;
            int yMin = rr.Top, yMax = rr.Bottom;
            // The line is kept one pixel inside the grid bands.
            if (_bsgTopGridBottomY != int.MinValue) yMin = Math.Max(yMin, _bsgTopGridBottomY + 1);
            if (_bsgBottomGridTopY != int.MinValue) yMax = Math.Min(yMax, _bsgBottomGridTopY - 1);
            if (yy < yMin || yy > yMax) return;
            Color ink = XhChartInk();
            Pen pen = FpPen(Color.FromArgb(190, ink.R, ink.G, ink.B), 1f, DashStyle.Dash);
            g.DrawLine(pen, rr.Left, yy, rr.Right, yy);
            double pr = tk * tk0;
            // Decimals follow the tick size: 2 when it is at least 1, 4 when it is at least 0.01,
            // and 6 otherwise.
            string lbl = pr.ToString(tk0 >= 1 ? "F2" : (tk0 >= 0.01 ? "F4" : "F6"), System.Globalization.CultureInfo.InvariantCulture);
            Font f = OvFontSmall;
            SizeF ts = g.MeasureString(lbl, f);
            RectangleF box = new RectangleF(rr.Right - ts.Width - OvPadL, yy - ts.Height / 2f - 1f, ts.Width + 6f, ts.Height + 2f);
            OvSurface(g, box, false, false, 238);
            g.DrawRectangle(FpPen(Color.FromArgb(210, ink.R, ink.G, ink.B), 1f, DashStyle.Solid), box.X, box.Y, box.Width, box.Height);
            g.DrawString(lbl, f, FpBrush(ink), box.X + 3f, box.Y + 1f);
        }
        /// <summary>Ink for the linked crosshair on this chart: the DOM window theme's colour first, the default text colour as fallback.</summary>
        private Color XhChartInk()
        {
            try { return XhInk(DomWinPalette(this.DomWindowTheme), OvSurfaceBot); } catch { }
            return OvTextPri;
        }
        /// <summary>First of (theme primary, theme secondary) contrasting enough against <paramref name="surface"/>; the default text colour otherwise.</summary>
        private static Color XhInk(Palette pal, Color surface)
        {
            // A contrast of at least 3.0 against the surface is required. Empty theme colours are
            // skipped.
            if (!pal.TextPrimary.IsEmpty && OvContrast(pal.TextPrimary, surface) >= 3.0) return pal.TextPrimary;
            if (!pal.TextSecondary.IsEmpty && OvContrast(pal.TextSecondary, surface) >= 3.0) return pal.TextSecondary;
            return OvTextPri;
        }
        private bool XhDeskOn() => false;
        /// <summary>Binds the flow ring to the current bin layout; resets on layout change. Caller holds <c>_domLock</c>.</summary>
        private void DomFlowEnsureLocked(DomBook b)
        {
            // The flow panel exists only for the window surface with the panel enabled; otherwise
            // any ring is released.
            if (!DomWindowFlowPanel || DomSurface != 0) { _domFlow = null; return; }
            int metres = 2400;
            DomFlow h = _domFlow;
            string sym = _domSym;
            // A change in slot count, row count, symbol or tick size makes old slots meaningless,
            // so a new ring with a new generation number replaces the old one.
            if (h == null || h.slots != metres || h.bidAcc.Length != b.bins
                || !string.Equals(h.sym, sym, StringComparison.Ordinal)
                || Math.Abs(h.tickSize - b.tickSize) > 1e-12)
            {
                _domFlow = (h = new DomFlow(metres, b.bins) { gen = System.Threading.Interlocked.Increment(ref _domFlowGen), sym = sym, tickSize = b.tickSize });
                DomFlowRestoreBegin(h);
            }
        }
        /// <summary>Closes every flow interval (five sub-ticks) elapsed since the last book update. Caller holds <c>_domLock</c>.</summary>
        private static void DomFlowAdvanceLocked(DomFlow h, DomBook b, long now)
        {
            if (b.originTick == long.MinValue) return;
            long cur = now / DomFlowSubTicks;
            // The first call only anchors the clock. An interval is 5 sub-ticks.
            if (h.lastSubTick == long.MinValue) { h.lastSubTick = cur; h.ivs = cur / 5L; h.lastIvs = h.ivs; }
            else if (cur > h.lastSubTick)
            {
                // No-residency cap: at most `slots` intervals per catch-up.
                if ((cur / 5) - h.ivs > h.slots + 1)
                {
                    if (h.depthCount > 0) DomFlowCloseSlotLocked(h, b);
                    Array.Clear(h.bidAcc, 0, h.bidAcc.Length);
                    Array.Clear(h.askAcc, 0, h.askAcc.Length);
                    h.depthCount = 0;
                    h.ivs = (cur / 5L) - h.slots;
                    h.lastSubTick = h.ivs * 5L;
                }
                int row = Math.Min(b.bins, h.bidAcc.Length);
                while (h.lastSubTick < cur)
                {
                    long nextBoundary = (h.ivs + 1L) * 5L;
                    long step = Math.Min(cur, nextBoundary) - h.lastSubTick;
                    double wt = step;
                    // Depth is weighted by the sub-ticks it stood. For example, 3 sub-ticks at 10
                    // and then 2 at 20 average to (30 + 40) / 5 = 14 when the slot closes.
                    for (int i = 0; i < row; i++) { h.bidAcc[i] += (double)b.yRemB[i] * wt; h.askAcc[i] += (double)b.yRemA[i] * wt; }
                    h.depthCount += (int)step; h.lastSubTick += step;
                    if (h.lastSubTick >= nextBoundary) DomFlowCloseSlotLocked(h, b);
                }
            }
        }
        /// <summary>Finalises the current interval as one slot of averaged depth. Caller holds <c>_domLock</c>.</summary>
        private static void DomFlowCloseSlotLocked(DomFlow h, DomBook b)
        {
            int slot = h.slot;
            int B = h.B;
            int ring = slot * B;
            int row = Math.Min(b.bins, h.bidAcc.Length);
            long refB = (b.topBid != long.MinValue && b.topAsk != long.MaxValue) ? (b.topBid + b.topAsk) / 2L : b.originTick + b.half;
            // Slot row j maps to tick midRef + j, so the reference mid sits on row 100.
            long midRef = refB - 100L;
            double rc = h.depthCount > 0 ? 1.0 / h.depthCount : 0.0;
            for (int j = 0; j < B; j++)
            {
                long ix = midRef + j - b.originTick;
                // -1 marks ticks outside the ladder, which keeps them distinct from zero depth.
                if (ix >= 0 && ix < row) { h.bidRow[ring + j] = (float)(h.bidAcc[ix] * rc); h.askRow[ring + j] = (float)(h.askAcc[ix] * rc); }
                else { h.bidRow[ring + j] = -1f; h.askRow[ring + j] = -1f; }
            }
            Array.Clear(h.bidAcc, 0, h.bidAcc.Length); Array.Clear(h.askAcc, 0, h.askAcc.Length);
            h.depthCount = 0;
            // left keeps each slot's absolute base tick, so closed slots need no shift on
            // recenter.
            h.time[slot] = h.ivs; h.left[slot] = midRef; h.bestBid[slot] = b.topBid; h.bestAsk[slot] = b.topAsk;
            h.slot = (slot + 1) % h.slots; h.ivs++;
        }
        /// <summary>Shifts retained depth history when re-centering moves row indexes. Caller holds <c>_domLock</c>.</summary>
        private void DomFlowShiftLocked(int d)
        {
            DomFlow h = _domFlow;
            if (h == null || d == 0) return;
            // Only the open accumulators are indexed by ladder row.
            DomShift(h.bidAcc, d); DomShift(h.askAcc, d);
        }
        /// <summary>Records an executed volume as a dot in the current interval, merging with the last dot at the same tick. Caller holds <c>_domLock</c>.</summary>
        private static void DomFlowTradeLocked(DomFlow h, long tk, double vol, int aggressor)
        {
            // Trades with no aggressor side or with non-positive volume are ignored.
            if (aggressor == 0 || h.ivs == long.MinValue || vol <= 0.0) return;
            int cap = 32768;
            if (h.dotsCount > 0)
            {
                // dotsCount counts every dot ever written. Indexes wrap at 32768, overwriting the
                // oldest.
                int last = (int)((h.dotsCount - 1L) % cap);
                // Trades at the same tick within the same interval merge into one dot.
                if (h.dotT[last] == h.ivs && h.dotTick[last] == tk)
                {
                    if (aggressor > 0) h.dotUp[last] += (float)vol; else h.dotDown[last] += (float)vol;
                    h.dotCommits++;
                    return;
                }
            }
            int i = (int)(h.dotsCount % cap);
            h.dotT[i] = h.ivs; h.dotTick[i] = tk;
            h.dotUp[i] = aggressor > 0 ? (float)vol : 0f;
            h.dotDown[i] = aggressor < 0 ? (float)vol : 0f;
            h.dotsCount++; h.dotCommits++;
        }
    }
}
