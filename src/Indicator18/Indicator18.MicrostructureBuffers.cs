/*
 * Builds order-book snapshots and keeps them, together with tape samples, in a shared
 * micro-structure buffer that later signal logic can query. CaptureBookSnapshot is throttled. It
 * reads the book from a DOM event when that event has both sides, and otherwise falls back to the
 * symbol's depth of market. It packs the prices, sizes and imbalances into an OhlcStats record,
 * appends it under _msBufLock and can log book and depth lines. It also updates rolling liquidity
 * and churn fields. The reader methods take the same lock to copy or scan the tape (Points) and
 * book (Bars) lists, and answer recency and window queries measured back from a signal time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// Clamped where it is used: at least 10 and at most 50 levels are requested from the depth
        /// of market, while the per-level depth sum uses between 1 and 50 of them.
        /// </summary>
        [global::TradingPlatform.BusinessLayer.InputParameter("Level2 level count", 1362, 1, 50, 1, 0)]
        public int BigTradeL2Levels = 10;

        /// <summary>
        /// In this file the flag only gates the book and depth logging, together with
        /// LiveTickCaptureTicksOnly; snapshots are captured and buffered either way.
        /// </summary>
        [global::TradingPlatform.BusinessLayer.InputParameter("Live tick + book capture (BoxForceMeter ticks)", sortIndex: 581, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, 2)]
        public bool LiveTickCaptureEnabled = true;

        /// <summary>Ticks-only mode: skip book/quotes/depth where possible.</summary>
        [global::TradingPlatform.BusinessLayer.InputParameter("Ticks-only mode (skip book/quotes/depth)", sortIndex: 840, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, 2)]
        public bool LiveTickCaptureTicksOnly;

        /// <summary>When ticks+book capture is on: write only ticks/quotes/book/session to CSV, never depth.csv (HMM still uses full profiles in memory).</summary>
        [global::TradingPlatform.BusinessLayer.InputParameter("Skip depth.csv only (HMM unaffected, ~70% disk reduction)", sortIndex: 844, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, 2)]
        public bool LiveTickCaptureSkipDepth;

        /// <summary>
        /// DateTime.UtcNow ticks of the last accepted snapshot, which throttles
        /// CaptureBookSnapshot.
        /// </summary>
        private long _lastBookCaptureTicks;
        /// <summary>
        /// Guards every read and write of MicroRuntime.Points and MicroRuntime.Bars in this file;
        /// readers copy or scan under it so callers never hold the lock themselves.
        /// </summary>
        private readonly object _msBufLock = new object();
        /// <summary>
        /// Shared buffer: Points holds tape samples and Bars holds the book snapshots built by
        /// CaptureBookSnapshot.
        /// </summary>
        internal global::App.Planning.SeriesCache MicroRuntime;
        internal bool MicroSubscriptionAttempted, MicroSubscriptionsReady, MicroLevel2AttachSucceeded, MicroLastAttachSucceeded;
        internal int MicroTapeCaptureCount, MicroBookCaptureCount;
        /// <summary>
        /// Rolling state updated only by CaptureBookSnapshot: an EMA of top-5 depth, near/far
        /// depth, the previous top-5 sides, and EMAs of top-5 depth growth and shrinkage.
        /// </summary>
        private double _avgBookDepth20, _lastBookDepthNear, _lastBookDepthFar, _prevBookBidTop5, _prevBookAskTop5, _orderCreateRate, _orderCancelRate;

        /// <summary>Size of one book level; an MBO level with no size of its own sums its order rows at its price.</summary>
        private static double OvLevelSize(global::TradingPlatform.BusinessLayer.Level2Item it, double tick)
        {
            // When Size is positive, or there are no order rows, Size is returned as is; only a
            // level with no size of its own and detailed rows is rebuilt from those rows.
            if (it == null) return 0.0;
            double s = it.Size;
            if (s > 0 || it.DetailedLevels == null) return s;
            // Rows count when they lie within half a tick of the level price; with a tick of 0.25
            // the tolerance is 0.125, so a row at 100.10 counts for level 100.00 and a row at
            // 100.25 does not. A non-positive tick falls back to AbQuoteEqualityEpsilon.
            double half = tick > 0 ? tick * 0.5 : AbQuoteEqualityEpsilon;
            foreach (var o in it.DetailedLevels)
                if (o != null && !DomMboIsAggr(o) && global::System.Math.Abs(o.Price - it.Price) <= half) s += o.Size;
            return s;
        }

        /// <summary>
        /// Builds one book snapshot per accepted call and feeds it to the buffer, the optional CSV
        /// logging, OmegaIngestBookSnapshot and the rolling features, in that order.
        /// </summary>
        private void CaptureBookSnapshot(global::TradingPlatform.BusinessLayer.Symbol symbol, global::TradingPlatform.BusinessLayer.DOMQuote domQuoteFromEvent)
        {
            EnsureMicroRuntime();



            long nowTicks = DateTime.UtcNow.Ticks;
            // 330,000 ticks of 100 ns is 33 ms; calls arriving sooner are dropped, and the stamp
            // only moves on an accepted call, so a burst yields at most one snapshot per 33 ms.
            if (nowTicks - _lastBookCaptureTicks < 330_000) return;
            _lastBookCaptureTicks = nowTicks;

            var timestamp = DateTime.UtcNow;
            double bestBid = 0.0, bestAsk = 0.0, bidQty = 0.0, askQty = 0.0;
            double bidTop5 = 0.0, askTop5 = 0.0;
            double bidAll = 0.0, askAll = 0.0;
            double bidDepth = 0.0, askDepth = 0.0;

            bool built = false;
            global::TradingPlatform.BusinessLayer.Level2Quote[] quoteBids = null;
            global::TradingPlatform.BusinessLayer.Level2Quote[] quoteAsks = null;
            global::TradingPlatform.BusinessLayer.Level2Item[] itemBuf = null;
            global::TradingPlatform.BusinessLayer.Level2Item[] itemSell = null;

            // Event path: top-5 and top-10 sums come straight from the quotes, but bidDepth and
            // askDepth stay 0, so Lower and Middle are 0 for event-sourced snapshots.
            if (domQuoteFromEvent != null)
            {
                try
                {
                    var bids = domQuoteFromEvent.Bids != null ? domQuoteFromEvent.Bids.ToArray() : global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Quote>();
                    var asks = domQuoteFromEvent.Asks != null ? domQuoteFromEvent.Asks.ToArray() : global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Quote>();
                    // Both sides must be non-empty; a one-sided or failing event falls through to
                    // the depth-of-market path below.
                    if (bids.Length > 0 && asks.Length > 0)
                    {
                        bestBid = bids[0].Price;
                        bestAsk = asks[0].Price;
                        bidQty = bids[0].Size;
                        askQty = asks[0].Size;
                        for (int i = 0; i < bids.Length; i++)
                        {
                            if (i < 5) bidTop5 += bids[i].Size;
                            // Stops after ten levels, so at most ten quotes per side are summed.
                            if (i < 10) bidAll += bids[i].Size; else break;
                        }
                        for (int i = 0; i < asks.Length; i++)
                        {
                            if (i < 5) askTop5 += asks[i].Size;
                            if (i < 10) askAll += asks[i].Size; else break;
                        }
                        quoteBids = bids;
                        quoteAsks = asks;
                        built = true;
                    }
                } catch { built = false; }
            }

            if (!built)
            {
                try
                {
                    var dom = symbol.DepthOfMarket;
                    if (dom != null)
                    {
                        // Fallback path: unaggregated MBO levels at the symbol's tick size, so
                        // OvLevelSize can rebuild a level from its order rows.
                        var agg = dom.GetDepthOfMarketAggregatedCollections(new global::TradingPlatform.BusinessLayer.GetLevel2ItemsParameters
                        {
                            AggregateMethod = global::TradingPlatform.BusinessLayer.AggregateMethod.None,
                            GetMBOItems = true,
                            LevelsCount = System.Math.Max(10, System.Math.Min(50, BigTradeL2Levels)),
                            CalculateCumulative = false,
                            CustomTickSize = symbol.TickSize
                        });
                        var bids = (agg != null && agg.Bids != null) ? agg.Bids : global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Item>();
                        var asks = (agg != null && agg.Asks != null) ? agg.Asks : global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Item>();
                            if (bids.Length > 0 && asks.Length > 0)
                            {
                                var ts = symbol.TickSize;
                                bestBid = bids[0].Price;
                                bestAsk = asks[0].Price;
                                bidQty = OvLevelSize(bids[0], ts);
                                askQty = OvLevelSize(asks[0], ts);
                                // loopLimit keeps the loop long enough for the fixed top-10 sum.
                                // With BigTradeL2Levels at 3, ten levels feed bidAll and three
                                // feed bidDepth. At 30, thirty levels are read, ten feed bidAll
                                // and thirty feed bidDepth.
                                int snapshotDepth = System.Math.Max(1, System.Math.Min(50, BigTradeL2Levels));
                                int loopLimit = System.Math.Max(10, snapshotDepth);
                                for (int i = 0; i < bids.Length && i < loopLimit; i++)
                                {
                                    // Level 0 reuses the size already computed for bidQty.
                                    double sz = i == 0 ? bidQty : OvLevelSize(bids[i], ts);
                                    if (i < 5) bidTop5 += sz;
                                    if (i < 10) bidAll += sz;
                                    if (i < snapshotDepth) bidDepth += sz;
                                }
                                for (int i = 0; i < asks.Length && i < loopLimit; i++)
                                {
                                    double sz = i == 0 ? askQty : OvLevelSize(asks[i], ts);
                                    if (i < 5) askTop5 += sz;
                                    if (i < 10) askAll += sz;
                                    if (i < snapshotDepth) askDepth += sz;
                                }
                                itemBuf = bids;
                                itemSell = asks;
                                built = true;
                            }
                    }
                } catch { built = false; }
            }

            // Neither source gave a two-sided book, so nothing is stored, logged or updated; the
            // throttle stamp has still moved.
            if (!built) return;

            double tickSize = 0.0;
            // Spread in ticks, stored in High. If CalculateTicks throws, it becomes the price gap
            // divided by TickSize: bid 100.00, ask 100.50 and tick 0.25 give 2. It stays 0 when
            // TickSize is not positive or also fails.
            try { tickSize = symbol.CalculateTicks(bestBid, bestAsk); }
            catch
            {
                try { var ts = symbol.TickSize; if (ts > 0) tickSize = System.Math.Abs(bestAsk - bestBid) / ts; } catch { tickSize = 0.0; }
            }

            // Readers of Bars must use this mapping: Close is the bid, Open the ask, High the
            // spread in ticks, Low and Volume the best-level sizes, Median and Typical the top-5
            // sums, Weighted and Upper the top-10 sums, and Lower and Middle the configured-depth
            // sums. Spread and Range hold top-5 and top-10 imbalances.
            var bookSnapshot = new global::App.Planning.OhlcStats
            {
                Time = timestamp,
                Close = bestBid,
                Open = bestAsk,
                High = tickSize,
                Low = bidQty,
                Volume = askQty,
                Median = bidTop5,
                Typical = askTop5,
                Weighted = bidAll,
                Upper = askAll,
                Lower = bidDepth,
                Middle = askDepth,
                Spread = MicroSafeImbalance(bidTop5, askTop5),
                Range = MicroSafeImbalance(bidAll, askAll)
            };

            lock (_msBufLock)
            {
                // Only the list append is under the lock; NewestTime and the capture counter are
                // set after it.
                MicroRuntime.Bars.Add(bookSnapshot);
            }
            MicroRuntime.NewestTime = timestamp;
            MicroBookCaptureCount++;

            // Book and depth lines are written only when capture is on and ticks-only mode is off.
            if (LiveTickCaptureEnabled && !LiveTickCaptureTicksOnly)
            {
                var sym = symbol?.Name ?? Resources.TextResources.ny();
                LogBookLine(sym, timestamp, bestBid, bidQty, bestAsk, askQty, bidTop5, askTop5, bidAll, askAll);

                // Every level of one snapshot shares one depthSeq, so rows can be grouped per
                // snapshot. Exceptions are swallowed so a logging failure does not skip the
                // feature updates below.
                if (!LiveTickCaptureSkipDepth) try
                {
                    long depthSeq = NextDepthEventId();
                    // Quote-sourced levels log their own implied size, order count, broker and
                    // closed flag. Item-sourced levels log the OvLevelSize size with zero, empty
                    // or false in those columns. At most ten levels are logged per side.
                    if (quoteBids != null && quoteAsks != null)
                    {
                        int bn = Math.Min(10, quoteBids.Length);
                        int an = Math.Min(10, quoteAsks.Length);
                        for (int d = 0; d < bn; d++)
                        {
                            var q = quoteBids[d];
                            LogDepthLevel(sym, timestamp, depthSeq, 'B', d, q.Price,
                                q.Size, q.ImpliedSize, q.NumberOrders, q.Broker, q.Closed);
                        }

                        for (int d = 0; d < an; d++)
                        {
                            var q = quoteAsks[d];
                            LogDepthLevel(sym, timestamp, depthSeq, 'A', d, q.Price,
                                q.Size, q.ImpliedSize, q.NumberOrders, q.Broker, q.Closed);
                        }
                    }
                    else if (itemBuf != null && itemSell != null)
                    {
                        int bn = Math.Min(10, itemBuf.Length);
                        int an = Math.Min(10, itemSell.Length);
                        double ts = symbol?.TickSize ?? 0.0;
                        for (int d = 0; d < bn; d++)
                        {
                            var level = itemBuf[d];
                            LogDepthLevel(sym, timestamp, depthSeq, 'B', d, level.Price,
                                OvLevelSize(level, ts), 0.0, 0, string.Empty, false);
                        }

                        for (int d = 0; d < an; d++)
                        {
                            var level = itemSell[d];
                            LogDepthLevel(sym, timestamp, depthSeq, 'A', d, level.Price,
                                OvLevelSize(level, ts), 0.0, 0, string.Empty, false);
                        }
                    }
                }
                catch { }
            }

            // Receives the top-5 side sums and the snapshot time.
            OmegaIngestBookSnapshot(bidTop5, askTop5, timestamp);

            // Maintain rolling baseline for liquidity/aggression (top-5 view)
            double currentTop5 = bidTop5 + askTop5;
            // Seeds the EMA with the current value whenever the average is below 1, including
            // after it decays there. Otherwise alpha is 0.05: an average of 100 and a current 200
            // give 95 + 10 = 105.
            if (_avgBookDepth20 < 1.0) _avgBookDepth20 = currentTop5;
            else _avgBookDepth20 = (_avgBookDepth20 * 0.95) + (currentTop5 * 0.05);

            // Near/far depth transition features (level-proximity heuristic).
            double near = 0, far = 0;
            // Near is levels 0 and 1 of both sides, and far is levels 3 and 4 of a side with at
            // least five levels; level 2 is in neither. Only the event path supplies these, so a
            // DOM-sourced snapshot sets both to 0.
            try
            {
                if (domQuoteFromEvent != null)
                {
                    var bidsNear = domQuoteFromEvent.Bids?.ToArray() ?? global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Quote>();
                    var asksNear = domQuoteFromEvent.Asks?.ToArray() ?? global::System.Array.Empty<global::TradingPlatform.BusinessLayer.Level2Quote>();
                    for (int i = 0; i < Math.Min(2, bidsNear.Length); i++) near += bidsNear[i].Size;
                    for (int i = 0; i < Math.Min(2, asksNear.Length); i++) near += asksNear[i].Size;
                    if (bidsNear.Length >= 5)
                        for (int i = 3; i < Math.Min(5, bidsNear.Length); i++) far += bidsNear[i].Size;
                    if (asksNear.Length >= 5)
                        for (int i = 3; i < Math.Min(5, asksNear.Length); i++) far += asksNear[i].Size;
                }
            }
            catch { }
            _lastBookDepthNear = near;
            _lastBookDepthFar = far;

            // Lightweight order churn proxy from top-5 depth deltas.
            double current5 = bidTop5 + askTop5;
            double previous5 = _prevBookBidTop5 + _prevBookAskTop5;
            // Skipped when the previous top-5 total is zero, as on the first snapshot. Otherwise a
            // rise from 400 to 450 adds 0.1 × 50 = 5 to the decayed create rate, and a fall feeds
            // the cancel rate the same way.
            if (previous5 > 0.0)
            {
                double delta = current5 - previous5;
                double posDelta = delta > 0 ? delta : 0.0;
                double negDelta = delta < 0 ? -delta : 0.0;
                _orderCreateRate = (_orderCreateRate * 0.9) + (posDelta * 0.1);
                _orderCancelRate = (_orderCancelRate * 0.9) + (negDelta * 0.1);
            }
            _prevBookBidTop5 = bidTop5;
            _prevBookAskTop5 = askTop5;

            // Runs after every accepted snapshot, once the feature state is updated.
            TrimMicroBook();
        }


        /// <summary>
        /// Works on a locked copy, scanning newest first for any sample inside the closed window
        /// [signal − seconds, signal]; a seconds value below 1 is treated as 1.
        /// </summary>
        internal bool HasRecentTapeData(DateTime signalTimeUtc, int seconds)
        {
            var snapshot = TapeSnapshot();
            if (snapshot.Length == 0) return false;
            var cutoff = signalTimeUtc.AddSeconds(-global::System.Math.Max(1, seconds));
            for (int i = snapshot.Length - 1; i >= 0; i--)
            {
                var absItem = snapshot[i];
                if (absItem == null) continue;
                if (absItem.Time >= cutoff && absItem.Time <= signalTimeUtc)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the newest non-null tape sample, or null when there is no runtime or every entry
        /// is null.
        /// </summary>
        internal global::App.Planning.PricePoint TapeLast()
        {
            var buf = MicroRuntime;
            if (buf == null) return null;
            lock (_msBufLock)
            {
                var list = buf.Points;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var item = list[i];
                    if (item != null) return item;
                }
            }

            return null;
        }

        /// <summary>Last and previous tape sample (newest backwards) without array copy.</summary>
        internal bool TapeLast2(out global::App.Planning.PricePoint last, out global::App.Planning.PricePoint prev)
        {
            // Returns true only when two non-null samples exist; with just one, last is set and
            // prev stays null while the result is false.
            last = prev = null;
            var buf = MicroRuntime;
            if (buf == null) return false;
            lock (_msBufLock)
            {
                var list = buf.Points;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var item = list[i];
                    if (item == null) continue;
                    if (last == null) { last = item; continue; }
                    prev = item;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The copy is taken under the lock so callers can iterate without holding it; with no
        /// runtime an empty array comes back.
        /// </summary>
        internal global::App.Planning.PricePoint[] TapeSnapshot()
        {
            var buf = MicroRuntime;
            if (buf == null) return new global::App.Planning.PricePoint[0];
            lock (_msBufLock)
            {
                return buf.Points.ToArray();
            }
        }

        internal global::App.Planning.OhlcStats BookLast()
        {
            var buf = MicroRuntime;
            if (buf == null) return null;
            lock (_msBufLock)
            {
                var list = buf.Bars;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var item = list[i];
                    if (item != null) return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Same rule as TapeLast2 applied to the book list: true only when two non-null snapshots
        /// are found.
        /// </summary>
        internal bool BookLast2(out global::App.Planning.OhlcStats last, out global::App.Planning.OhlcStats prev)
        {
            last = prev = null;
            var buf = MicroRuntime;
            if (buf == null) return false;
            lock (_msBufLock)
            {
                var list = buf.Bars;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var item = list[i];
                    if (item == null) continue;
                    if (last == null) { last = item; continue; }
                    prev = item;
                    return true;
                }
            }

            return false;
        }

        internal global::App.Planning.OhlcStats[] BookSnapshot()
        {
            var buf = MicroRuntime;
            if (buf == null) return new global::App.Planning.OhlcStats[0];
            lock (_msBufLock)
            {
                return buf.Bars.ToArray();
            }
        }

        /// <summary>
        /// Same window rule as HasRecentTapeData, applied to book snapshots.
        /// </summary>
        internal bool HasRecentBookData(DateTime signalTimeUtc, int seconds)
        {
            var snapshot = BookSnapshot();
            if (snapshot.Length == 0) return false;
            var cutoff = signalTimeUtc.AddSeconds(-global::System.Math.Max(1, seconds));
            for (int i = snapshot.Length - 1; i >= 0; i--)
            {
                var snap = snapshot[i];
                if (snap == null) continue;
                if (snap.Time >= cutoff && snap.Time <= signalTimeUtc)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the in-window samples in buffer order, with the same window bounds and
        /// one-second minimum as HasRecentTapeData.
        /// </summary>
        internal global::System.Collections.Generic.List<global::App.Planning.PricePoint> GetTapeWindow(DateTime signalTimeUtc, int seconds)
        {
            var snapshot = TapeSnapshot();
            if (snapshot.Length == 0) return new global::System.Collections.Generic.List<global::App.Planning.PricePoint>();
            var cutoff = signalTimeUtc.AddSeconds(-global::System.Math.Max(1, seconds));
            return global::System.Linq.Enumerable.Where(snapshot, x => x.Time >= cutoff && x.Time <= signalTimeUtc)
                                            .ToList();
        }

        internal global::System.Collections.Generic.List<global::App.Planning.OhlcStats> GetBookWindow(DateTime signalTimeUtc, int seconds)
        {
            var snapshot = BookSnapshot();
            if (snapshot.Length == 0) return new global::System.Collections.Generic.List<global::App.Planning.OhlcStats>();
            var cutoff = signalTimeUtc.AddSeconds(-global::System.Math.Max(1, seconds));
            return global::System.Linq.Enumerable.Where(snapshot, x => x.Time >= cutoff && x.Time <= signalTimeUtc)
                                            .ToList();
        }

        /// <summary>
        /// Scans from the end of the copy and returns the first snapshot inside the window, or null
        /// when none is.
        /// </summary>
        internal global::App.Planning.OhlcStats GetLatestBookSnapshot(DateTime signalTimeUtc, int seconds)
        {
            var snapshot = BookSnapshot();
            if (snapshot.Length == 0) return null;
            var cutoff = signalTimeUtc.AddSeconds(-global::System.Math.Max(1, seconds));
            for (int i = snapshot.Length - 1; i >= 0; i--)
            {
                var item = snapshot[i];
                if (item == null) continue;
                if (item.Time >= cutoff && item.Time <= signalTimeUtc)
                    return item;
            }

            return null;
        }

        internal bool GetMicroSubscriptionAttempted()
        {
            return MicroSubscriptionAttempted;
        }

        internal bool GetMicroLevel2AttachSucceeded()
        {
            return MicroLevel2AttachSucceeded;
        }

        internal bool GetMicroLastAttachSucceeded()
        {
            return MicroLastAttachSucceeded;
        }

        /// <summary>
        /// Counts the samples currently buffered, whereas the capture counters below are cumulative
        /// increments.
        /// </summary>
        internal int GetMicroTapeSampleCount()
        {
            return MicroRuntime == null ? 0 : MicroRuntime.Points.Count;
        }

        internal int GetMicroBookSampleCount()
        {
            return MicroRuntime == null ? 0 : MicroRuntime.Bars.Count;
        }

        internal int GetMicroTapeCaptureCount()
        {
            return MicroTapeCaptureCount;
        }

        /// <summary>
        /// Incremented once per accepted snapshot in CaptureBookSnapshot.
        /// </summary>
        internal int GetMicroBookCaptureCount()
        {
            return MicroBookCaptureCount;
        }

        /// <summary>
        /// Returns -1 when there is no runtime or OldestTime is unset; otherwise returns the
        /// seconds from OldestTime to the signal time, floored at -1.
        /// </summary>
        internal double GetMicroLastTapeAgeSec(DateTime signalTimeUtc)
        {
            if (MicroRuntime == null || MicroRuntime.OldestTime == DateTime.MinValue) return -1.0;
            return global::System.Math.Max(-1.0, (signalTimeUtc - MicroRuntime.OldestTime).TotalSeconds);
        }

        /// <summary>
        /// Seconds since the last stored book snapshot; -1 when none has been stored. A snapshot
        /// later than the signal gives a small negative value, floored at -1.
        /// </summary>
        internal double GetMicroLastBookAgeSec(DateTime signalTimeUtc)
        {
            if (MicroRuntime == null || MicroRuntime.NewestTime == DateTime.MinValue) return -1.0;
            return global::System.Math.Max(-1.0, (signalTimeUtc - MicroRuntime.NewestTime).TotalSeconds);
        }

        internal string GetMicroSubscriptionDiagnostic()
        {
            // Formats the four subscription flags and the two capture counters with the invariant
            // culture; each flag selects one of two resource strings.
            return string.Format(global::System.Globalization.CultureInfo.InvariantCulture,
                Resources.TextResources.oU(),
                MicroSubscriptionAttempted ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                MicroSubscriptionsReady ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                MicroLevel2AttachSucceeded ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                MicroLastAttachSucceeded ? Resources.TextResources.KI() : Resources.TextResources.Kh(),
                MicroTapeCaptureCount,
                MicroBookCaptureCount);
        }


        /// <summary>
        /// Returns (bid − ask) / (bid + ask), which lies in [−1, 1] for non-negative sizes: bid 300
        /// and ask 100 give 0.5. A non-positive total returns 0 instead of dividing.
        /// </summary>
        private static double MicroSafeImbalance(double bid, double ask)
        {
            double denom = bid + ask;
            if (denom <= 0.0) return 0.0;
            return (bid - ask) / denom;
        }
    }
}
