/*
 * Turns power-trades history items into PowerTradeEvent records in a shared ledger guarded by
 * _powerTradeLock, and reads that ledger back in three ways: a sign lookup for the strongest print
 * inside a bar's price band, clustering of nearby prints into merged parent events, and banded
 * volume-by-price nodes with a chart lifecycle. Stacked-imbalance runs go into a separate ledger
 * that is deduplicated and capped. The composite telemetry path takes a StrategyContext and
 * derives shift, value-area, pocket and no-trade flags from its fast, slow, anchored and live
 * models. It logs each flag flip on the StrategyState, keeps a throttled trajectory of snapshots
 * and appends text summaries back onto the context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Planning;
using Contracts;
using Model;
using TradingPlatform.BusinessLayer;
using Trading;
using StrategyContext = Model.StrategyContext;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // ===================================================================
        // POWER-TRADES → EVENT RECORD PIPELINE
        //
        // Power-trades history items are converted into PowerTradeEvent records
        // and kept in a thread-safe ledger so later logic can query them by
        // time and price.
        // ===================================================================

        /// <summary>
        /// Processes a single PT item, converting it to a PowerTradeEvent and adding it to the ledger.
        /// </summary>
        private void ProcessPowerTradesHistoryItem(IHistoryItem item) { _ptCurrentDiagSource = 1;
            // Null and non-power-trades items are dropped before any field is read, so only
            // IPowerTradesHistoryItem instances reach the ledger.
            if (item == null) return;
            var ptItem = item as TradingPlatform.BusinessLayer.PowerTrades.IPowerTradesHistoryItem;
            if (ptItem == null) return;

            try
            {
                DateTime leftTime;
                // Each property read has its own try, so one failing getter falls back to a
                // default instead of losing the whole item. A failed LeftTime becomes the current
                // UTC time.
                try { leftTime = ptItem.LeftTime; } catch { leftTime = DateTime.UtcNow; }
                DateTime rightTime;
                // A failed RightTime copies leftTime, which later makes barTime equal leftTime
                // because the midpoint is only used when right is after left.
                try { rightTime = ptItem.RightTime; } catch { rightTime = leftTime; }

                double cumulative = 0;
                try { cumulative = ptItem.Cumulative; } catch { }
                // A failed Cumulative read leaves 0, so it is rejected here together with
                // genuinely empty bursts.
                if (cumulative <= 0) return; // Filter out zero-volume PT bursts

                double deltaPercent = 0;
                try { deltaPercent = ptItem.DeltaPercent; } catch { }
                // DeltaPercent is a percentage of the cumulative volume. For example, cumulative
                // 1000 with DeltaPercent 20 gives deltaAbsolute 200, and DeltaPercent -20 gives
                // -200.
                double deltaAbsolute = cumulative * (deltaPercent / 100.0);

                // Approximate buy/sell split from Cumulative/Delta proportions
                // DeltaPercent > 0 means net buying, < 0 means net selling
                // Buy = (Cumulative + DeltaAbsolute) / 2, Sell = (Cumulative - DeltaAbsolute) / 2
                double maxPrice = 0, minPrice = 0;
                // The power-trade range is preferred; the bar High and Low indexers are only a
                // fallback when the dedicated properties throw.
                try { maxPrice = ptItem.MaxPrice; } catch {
                    try { maxPrice = item[PriceType.High]; } catch {}
                }
                try { minPrice = ptItem.MinPrice; } catch {
                    try { minPrice = item[PriceType.Low]; } catch {}
                }
                // A price that could not be read stays 0, so the item is dropped rather than
                // stored with a zero range.
                if (maxPrice <= 0 || minPrice <= 0) return;
                // Swapping guarantees minPrice <= maxPrice for the mid-price, banding and
                // aggression math that reads these fields later.
                if (minPrice > maxPrice) { var tmp = minPrice; minPrice = maxPrice; maxPrice = tmp; }

                // For cumulative 1000 and deltaAbsolute 200, buy = 500 + 100 = 600 and sell = 500
                // - 100 = 400, so buy + sell equals cumulative.
                double buyVol = cumulative * 0.5 + deltaAbsolute * 0.5;
                double sellVol = cumulative * 0.5 - deltaAbsolute * 0.5;
                // A DeltaPercent outside +/-100 would make one side negative. For example, -150%
                // on 1000 gives buy -250, clamped to 0, and sell 1250.
                if (buyVol < 0) buyVol = 0;
                if (sellVol < 0) sellVol = 0;

                // The event is stamped at the midpoint of the burst, e.g. 10:00:00 to 10:00:02
                // gives 10:00:01, tagged Utc.
                DateTime barTime = (rightTime > leftTime)
                    ? new DateTime((leftTime.Ticks + rightTime.Ticks) / 2, DateTimeKind.Utc)
                    : leftTime;

                // A dead band of +/-0.001 volume keeps rounding noise from producing a direction;
                // anything inside it is neutral (0).
                int signDir = deltaAbsolute > 0.001 ? 1 : deltaAbsolute < -0.001 ? -1 : 0;

                // The tick size falls back to 0.01 when Symbol is null, and again below when the
                // value read is not positive, so ComputeAggressionTicks always gets a positive
                // tick.
                double rc = 0;
                try { rc = base.Symbol?.TickSize ?? 0.01; } catch {}
                // The field layout as stored: Total holds the low price, Minimum the high price,
                // Maximum and Delta4 the cumulative volume, Ratio buy volume, Bias sell volume,
                // Strength signed delta and Count the sign. Every reader in this class uses that
                // layout.
                var match = new PowerTradeEvent
                {
                    Time = barTime,
                    Total = minPrice,
                    Minimum = maxPrice,
                    Maximum = cumulative,
                    Delta4 = cumulative,
                    Ratio = buyVol,
                    Bias = sellVol,
                    Strength = deltaAbsolute,
                    Count = signDir,
                    Mode = ComputeAggressionTicks(minPrice, maxPrice, rc <= 0 ? 0.01 : rc),
                    Scale = ComputePowerTradeDomPressure(barTime, signDir)
                };

                // The ledger is shared with other writers, so the add happens under the lock.
                bool added;
                // The add and its duplicate check run while holding _powerTradeLock. added is
                // false when TryAddPowerTradeEventLocked declines the event.
                lock (_powerTradeLock) { added = TryAddPowerTradeEventLocked(match, base.Symbol?.Name, false, false); }
                // The marker sound plays only for a newly added event whose cumulative volume
                // (Maximum) reaches EffectiveMarkerThreshold() and that passes BtDeltaPass, so a
                // rejected duplicate never plays twice.
                if (added && match.Maximum >= EffectiveMarkerThreshold() && BtDeltaPass(match))
                {
                    // The sign and event time are passed, so the sound can depend on direction
                    // (+1, -1 or 0).
                    PlayMarkerSound(match.Count, match.Time);
                }
            }
            catch { } // STABILITY: PT item processing must never throw
        }

        /// <summary>
        /// Finds the dominant PT sign at a given price level within a bar's time range.
        /// Returns: +1 = buy-dominant, -1 = sell-dominant, 0 = neutral, -2 = no PT found.
        /// </summary>
        internal static int FindPowerTradeAtPrice(DateTime barStart, DateTime barEnd, double priceLow, double priceHigh)
        {
            // -2 stays the result when no event falls inside both the time window and the price
            // range, which lets callers tell "nothing found" apart from a neutral 0.
            int bestSign = -2; // sentinel: no match
            // Starting at 0 with a strict greater-than means an event must have at least 1 whole
            // unit of volume to be chosen.
            int bestVol = 0;

            // The whole scan holds _powerTradeLock so the ledger cannot change under the foreach.
            lock (_powerTradeLock)
            {
                // barStart is inclusive and barEnd exclusive, so an event exactly on a bar
                // boundary belongs to the later bar only.
                foreach (var evt in _powerTradeEvents)
                {
                    // Time overlap check
                    if (evt.Time < barStart || evt.Time >= barEnd) continue;
                    // Price check: the PT event's mid price must lie within the queried range
                    double evtMid = (evt.Total + evt.Minimum) * 0.5;
                    // The mid of low (Total) and high (Minimum) must lie within [priceLow,
                    // priceHigh], with both ends inclusive. A print whose range only partly
                    // overlaps the query is skipped when its mid is outside.
                    if (evtMid < priceLow || evtMid > priceHigh) continue;

                    // The cast truncates volume: 12.9 counts as 12. Among equal truncated volumes
                    // the first event in ledger order keeps the win.
                    int vol = (int)evt.Maximum;
                    if (vol > bestVol)
                    {
                        bestVol = vol;
                        // Count is the stored sign, so the result is the direction of the largest
                        // single print, not a volume-weighted balance.
                        bestSign = evt.Count;
                    }
                }
            }

            return bestSign;
        }

        // ===================================================================
        // ADAPTIVE CLUSTERING: Groups micro PT prints into parent order events.
        //
        //   1) Sort events by time within the query window
        //   2) Group consecutive prints where:
        //      - Time since the cluster start is below the clustering window
        //      - Mid price is within the price tolerance
        //      - Direction (sign) is the same
        //   3) Merge each cluster into a synthetic parent order:
        //      - Summed volume, buy/sell splits and delta
        //      - Price range min/max across the cluster
        //      - Aggression depth recomputed from the merged range
        //
        // The clustering never alters the underlying ledger; it works on copies.
        // ===================================================================

        /// <summary>
        /// Clustered version of GetPowerTradeEventsInRange. Groups rapid micro PT prints
        /// into synthetic parent order events.
        /// Does NOT modify the underlying ledger.
        /// </summary>
        internal static List<PowerTradeEvent> GetPowerTradeEventsInRangeClustered(
            string sym, DateTime barStart, DateTime barEnd,
            int windowMs, int priceToleranceTicks, double tickSize)
        {
            // Clustering works on the list returned by GetPowerTradeEventsInRange, and that list
            // is returned unchanged when it is null or empty.
            var raw = GetPowerTradeEventsInRange(sym, barStart, barEnd);
            if (raw == null || raw.Count == 0) return raw;
            // Clustering works on sorted clones, so changes to parent events never reach ledger
            // entries.
            return ClusterIntoParentOrders(raw, windowMs, priceToleranceTicks, tickSize);
        }

        /// <summary>
        /// Core clustering algorithm. Groups consecutive micro PT events into
        /// synthetic parent order events based on time proximity, price proximity,
        /// and directional consistency.
        /// Returns a NEW list; the original input is never modified.
        /// </summary>
        private static List<PowerTradeEvent> ClusterIntoParentOrders(
            List<PowerTradeEvent> raw, int windowMs, int priceToleranceTicks, double tickSize)
        {
            // Null and empty input is returned as is, not replaced by a new list.
            if (raw == null || raw.Count == 0) return raw;

            // Clamp clustering window to reasonable bounds
            if (windowMs < 10) windowMs = 10;
            // For example, windowMs 5 becomes 10 and windowMs 2000 becomes 500; any other value is
            // used as given.
            if (windowMs > 500) windowMs = 500;

            // Sort by time
            var sorted = new List<PowerTradeEvent>(raw);
            // A copy is sorted so the caller's list keeps its order. Clustering depends on time
            // order because membership is judged only against the cluster currently being built.
            sorted.Sort((a, b) => a.Time.CompareTo(b.Time));

            var clustered = new List<PowerTradeEvent>();
            PowerTradeEvent currentCluster = null;
            // With tickSize 0.25 and priceToleranceTicks 2 the tolerance is 0.5 in price. A
            // tolerance of 0 still merges prints with exactly equal mids.
            double priceToleranceAmount = priceToleranceTicks * tickSize;
            // For example, 150 ms becomes 0.15 s for comparison with TimeSpan.TotalSeconds.
            double windowSeconds = windowMs / 1000.0;

            for (int i = 0; i < sorted.Count; i++)
            {
                var evt = sorted[i];

                // The first event always opens a cluster; later events either merge into it or
                // open the next one.
                if (currentCluster == null)
                {
                    // Start a new cluster
                    currentCluster = ClonePowerTradeEvent(evt);
                    clustered.Add(currentCluster);
                    continue;
                }

                // Check if this event belongs to the current cluster
                bool timeClose = (evt.Time - currentCluster.Time).TotalSeconds < windowSeconds;
                // Neutral (0) prints merge only with other neutral prints, and a buy print never
                // joins a sell cluster.
                bool sameDirection = evt.Count == currentCluster.Count;
                // The comparison uses the cluster's current mid, which shifts as merges widen its
                // low/high range, so a cluster can reach prices beyond the tolerance from its
                // first print.
                bool priceClose = Math.Abs((evt.Total + evt.Minimum) * 0.5 -
                                           (currentCluster.Total + currentCluster.Minimum) * 0.5) <= priceToleranceAmount;

                // All three tests must pass; failing any one closes the current cluster for good,
                // because later events are never compared with earlier clusters.
                if (timeClose && sameDirection && priceClose)
                {
                    // ===================================================
                    // MERGE into parent order event
                    // ===================================================
                    currentCluster.Maximum += evt.Maximum;
                    // Volume fields are summed, so buy + sell still adds up to the merged
                    // cumulative. Delta4, Time, Count and Label keep the first print's values.
                    currentCluster.Ratio += evt.Ratio;
                    currentCluster.Bias += evt.Bias;
                    currentCluster.Strength += evt.Strength;
                    // Total holds the low and Minimum the high, so Min and Max widen the cluster's
                    // range to cover every member.
                    currentCluster.Total = Math.Min(currentCluster.Total, evt.Total);
                    currentCluster.Minimum = Math.Max(currentCluster.Minimum, evt.Minimum);
                    // Multiplier starts from the first print's own value, copied by the clone, and
                    // rises by 1 per merged print.
                    currentCluster.Multiplier++;

                    // Recompute aggression after merge
                    currentCluster.Mode = ComputeAggressionTicks(
                        currentCluster.Total, currentCluster.Minimum, tickSize);

                    // Inherit max DOM pressure from cluster members
                    currentCluster.Scale = Math.Max(
                        currentCluster.Scale, evt.Scale);
                }
                else
                {
                    // ===================================================
                    // NEW EVENT: close current cluster, start fresh
                    // ===================================================
                    currentCluster = ClonePowerTradeEvent(evt);
                    // The finished cluster is already in the result list, because each cluster is
                    // added when opened and merges mutate it in place.
                    clustered.Add(currentCluster);
                }
            }

            return clustered;
        }

        /// <summary>
        /// Creates a shallow clone of a PT event for cluster accumulation.
        /// The clone is mutable; the source is never modified.
        /// </summary>
        private static PowerTradeEvent ClonePowerTradeEvent(PowerTradeEvent src)
        {
            // Every field is copied one by one, so later merges into the copy leave the source
            // event untouched.
            return new PowerTradeEvent
            {
                Label = src.Label,
                Time = src.Time,
                Total = src.Total,
                Minimum = src.Minimum,
                Maximum = src.Maximum,
                Delta4 = src.Delta4,
                Ratio = src.Ratio,
                Bias = src.Bias,
                Strength = src.Strength,
                Count = src.Count,
                Multiplier = src.Multiplier,
                Mode = src.Mode,
                Scale = src.Scale
            };
        }
        // ===================================================================
        // DYNAMIC VOLUME-BY-PRICE NODE ENGINE
        //
        // Instead of keying on raw price, event prices are quantized to
        // configurable price bands so that prints at nearby prices merge into a
        // single node.
        // ===================================================================

        /// <summary>
        /// Number of qualifying Volume/Price Node events in the session.
        /// </summary>
        public int PriceNodeCount => _priceNodes.Count;

        /// <summary>
        /// Rebuilds Volume/Price Nodes from the recent power-trade events of this symbol.
        /// Raw event prices are quantized into bands of PriceNodeBandTicks ticks before
        /// accumulation.
        /// </summary>
        [InputParameter("Price nodes: band (ticks)", 2298, 1, 50, 1, 0)] public int PriceNodeBandTicks = 4;
        /// <summary>
        /// The numeric attribute arguments set this input's order, range and step in the settings
        /// UI. RebuildPriceNodes clamps the value again to 100..50000, so a value set in code
        /// outside the range is still bounded.
        /// </summary>
        [InputParameter("Price nodes: lookback big trades", 2299, 100, 50000, 100, 0)] public int PriceNodeLookbackEvents = 2000;
        /// <summary>
        /// This value becomes a floor of 1 in RebuildPriceNodes. A band needs this many events, not
        /// this much volume, to be considered.
        /// </summary>
        [InputParameter("Price nodes: min trades per node", 2300, 1, 100, 1, 0)] public int PriceNodeMinTrades = 3;
        /// <summary>
        /// This value is clamped to 1..50. It caps the node list, and three times it caps the
        /// lifecycle list in UpdatePriceNodeLifecycle.
        /// </summary>
        [InputParameter("Price nodes: max nodes", 2301, 1, 50, 1, 0)] public int PriceNodeMaxNodes = 10;
        /// <summary>
        /// This value counts rebuilds, not chart bars: it is the number of rebuilds a level may be
        /// missing from the candidate set before it starts fading. Its floor is 10.
        /// </summary>
        [InputParameter("Price nodes: max age (rebuilds)", 2302, 10, 5000, 10, 0)] public int PriceNodeMaxAgeBars = 200;
        /// <summary>
        /// RecordStackedImbalance also runs when this is off, as long as
        /// FootprintStackedZoneExtendEnabled is on.
        /// </summary>
        [InputParameter("Stacked imbalance events", 2303)] public bool StackedImbalanceEventEnabled = true;
        /// <summary>
        /// When the stacked-imbalance dedup key set grows past this size it is cleared.
        /// </summary>
        private const int QueueMaxSize = 100_000;
        /// <summary>
        /// Holds the lifecycle state per displayed level. PanelState is modified through list
        /// indexing, so it is a reference type and changes through a local variable persist in the
        /// list.
        /// </summary>
        private readonly List<PanelState> _pnLife = new();

        internal void RebuildPriceNodes()
        {
            // The rebuild is skipped unless the price-node module is on and active at the Level3
            // rule. In that case both _priceNodes and the lifecycle keep their previous contents.
            if (!IsModuleActive(PriceNodeEnabled, ComponentRegistry.ComponentRule.Level3)) return;

            double tickSize = 0.01;
            // Falls back to 0.01 when Symbol is null, the tick is not positive, or reading it
            // throws.
            try { if (base.Symbol != null && base.Symbol.TickSize > 0) tickSize = base.Symbol.TickSize; } catch { }

            // For example, tick 0.25 with 4 band ticks gives band 1.0, so mids from 99.5 to 100.5
            // share one node.
            int bandTicks = Math.Max(1, Math.Min(50, PriceNodeBandTicks));
            double band = tickSize * bandTicks; // Band width ($)
            if (band <= 0) return;

            // Publish resolved band for chart overlay.
            _priceNodeBand = band;

            // Clamped again here so that a value outside the attribute range still gives a bounded
            // snapshot.
            int lookback = Math.Max(100, Math.Min(50000, PriceNodeLookbackEvents));
            int minTrades = Math.Max(1, PriceNodeMinTrades);
            int maxNodes = Math.Max(1, Math.Min(50, PriceNodeMaxNodes));

            // --- Step 1: Snapshot recent events for this symbol ---
            var snapshot = new List<PowerTradeEvent>();
            string symName = base.Symbol?.Name;
            lock (_powerTradeLock)
            {
                int total = _powerTradeEvents.Count;
                // The lookback counts the last N ledger entries of any symbol, so after filtering
                // by label the snapshot can hold fewer than N events.
                int start = Math.Max(0, total - lookback);
                for (int i = start; i < total; i++)
                {
                    var evt = _powerTradeEvents[i];
                    // Label holds the symbol name, so only events of this indicator's symbol are
                    // counted. When Symbol is null, only events with a null Label match.
                    if (evt.Label == symName)
                        snapshot.Add(evt);
                }
            }

            // --- Step 2: Band accumulation ---
            // Quantize each event's mid price into a band bucket:
            //   bandedKey = round(price / band) * band
            var agg = new Dictionary<long, Measurement>();
            foreach (var evt in snapshot)
            {
                double avgPrice = (evt.Total + evt.Minimum) * 0.5;
                if (avgPrice <= 0) continue;

                // Dividing by the band gives a bucket index, e.g. mid 100.4 with band 1.0 gives
                // index 100 and 100.6 gives 101. Math.Round rounds halves to even by default, so
                // 100.5 goes to 100 and 101.5 to 102.
                long bandIdx = (long)Math.Round(avgPrice / band);

                // Measurement is a value type here, since default is followed by field writes. The
                // updated copy must be written back to agg, or the accumulation is lost.
                if (!agg.TryGetValue(bandIdx, out var n))
                    n = default;
                n.price = bandIdx * band; // Band center
                // Delta4 is preferred as the volume. Maximum is used only when Delta4 is not
                // positive; events from ProcessPowerTradesHistoryItem hold the same cumulative
                // volume in both.
                n.totalVolume += evt.Delta4 > 0 ? evt.Delta4 : evt.Maximum;
                n.eventCount++;
                n.buyVolume += evt.Ratio;
                n.sellVolume += evt.Bias;
                // Track earliest time across all contributing events
                if (n.firstSeen == default || evt.Time < n.firstSeen)
                    n.firstSeen = evt.Time;
                agg[bandIdx] = n;
            }

            // --- Step 3: Filter by minimum trades ---
            var qualified = new List<Measurement>();
            // This filter counts events only, so one huge print alone never forms a node when
            // minTrades is above 1.
            foreach (var kvp in agg)
                if (kvp.Value.eventCount >= minTrades)
                    qualified.Add(kvp.Value);

            // --- Step 4: Rank by total volume (highest first) ---
            qualified.Sort((a, b) => b.totalVolume.CompareTo(a.totalVolume));

            // --- Step 5: Distance-based deduplication ---
            // Remove nodes within 1.5 band widths of a higher-volume node.
            for (int i = qualified.Count - 1; i > 0; i--)
            {
                // Each node is compared with every node ranked above it. With band 1.0, nodes at
                // 100 (volume 500) and 101 (volume 300) are 1.0 apart, under 1.5, so 101 is
                // dropped, while a node at 102 is kept.
                for (int j = 0; j < i; j++)
                {
                    if (Math.Abs(qualified[i].price - qualified[j].price) < band * 1.5)
                    {
                        qualified.RemoveAt(i);
                        break;
                    }
                }
            }

            // --- Step 6: Keep top N by volume ---
            if (qualified.Count > maxNodes)
                qualified.RemoveRange(maxNodes, qualified.Count - maxNodes);

            // The public node list is replaced only after ranking, dedup and trimming are done;
            // PriceNodeCount reflects the new set from here on.
            _priceNodes.Clear();
            _priceNodes.AddRange(qualified);

            // ── VP LIFECYCLE / CHART DISPLAY ──────────────────────────────────────────────
            if (!LevelLifecycleEnabled)
                _pnLifeDisplay = null;
            else
                UpdatePriceNodeLifecycle(qualified, band);
        }

        /// <summary>
        /// Maintains the chart-display Volume/Price Node lifecycle (new -> armed -> touched -> fade
        /// -> removed). Called once per rebuild with the freshly recomputed `qualified` set.
        /// </summary>
        /// <param name="candidates">Current candidate levels (rebuild output, strongest first).</param>
        /// <param name="band">Level band width in price; half of it is the touch tolerance.</param>
        private void UpdatePriceNodeLifecycle(List<Measurement> candidates, double band)
        {
            // For example, a level at 100 with band 1.0 is touched by any bar whose range reaches
            // into 99.5..100.5.
            double hitTol = band * 0.5;             // a level counts as touched within +/- half a band
            // LastIndex holds the fade countdown: -1 or any negative value means active, and 0 or
            // more means fading with that many rebuilds left.
            int fade = Math.Max(0, LevelLifecycleFadeBars);
            int maxAge = Math.Max(10, PriceNodeMaxAgeBars);
            int maxVPs = Math.Max(1, Math.Min(50, PriceNodeMaxNodes));

            // Bar range used for touch detection. Skipped if the range cannot be read.
            double barLow = 0, barHigh = 0; bool haveRange = false;
            try {
                // Reads the bar one back from the end of history. If that is not a HistoryItemBar
                // or the read throws, touch tests are skipped this rebuild, but fading and aging
                // still run.
                if (base.HistoricalData?[1, SeekOriginHistory.End] is HistoryItemBar lb) {
                    barLow = lb.Low; barHigh = lb.High; haveRange = true;
                }
            } catch {}

            // 1) Count down fading levels; drop those whose fade has run out.
            for (int i = _pnLife.Count - 1; i >= 0; i--)
            {
                // With fade 3, a level gets 3 when it starts fading, then goes 2, 1, 0 and is
                // removed on the fourth rebuild after, unless a matching candidate relights it
                // first.
                if (_pnLife[i].LastIndex < 0) continue;   // still active
                if (_pnLife[i].LastIndex == 0) _pnLife.RemoveAt(i);
                else _pnLife[i].LastIndex--;
            }

            // 2) Match new candidates to existing levels by band.
            var candidateMatched = new bool[_pnLife.Count];
            foreach (var cand in candidates)
            {
                int match = -1;
                for (int k = 0; k < _pnLife.Count; k++) {
                    // Each candidate takes the first level within band times
                    // PhaseTransitionBigTradeBiasThreshold. Several candidates can refresh the
                    // same level, and the last one processed leaves its snapshot.
                    if (Math.Abs(_pnLife[k].Snapshot.price - cand.price) < band * PhaseTransitionBigTradeBiasThreshold) { match = k; break; }
                }
                if (match >= 0)
                {
                    var s = _pnLife[match];
                    // Reappearing in the candidate set resets the missing-rebuild counter to 0.
                    s.Snapshot = cand; s.Retries = 0;                   // refreshed by the rebuild
                    // ReadyTime only moves earlier, so it keeps the oldest firstSeen of any
                    // candidate matched to this level.
                    if (cand.firstSeen != default && cand.firstSeen < s.ReadyTime) s.ReadyTime = cand.firstSeen;
                    // A fading level that recurs is relit.
                    if (s.LastIndex >= 0) { s.LastIndex = -1; s.IsReady = false; }
                    if (match < candidateMatched.Length) candidateMatched[match] = true;
                }
                else
                {
                    // A new level starts active (LastIndex -1), unarmed, with zero retries. Its
                    // time falls back to the current UTC time when the candidate has no firstSeen.
                    _pnLife.Add(new PanelState { Snapshot = cand,
                        ReadyTime = cand.firstSeen != default ? cand.firstSeen : DateTime.UtcNow });
                }
            }

            // 3) Advance active levels only: missing-from-set aging + touch test.
            for (int i = 0; i < _pnLife.Count; i++)
            {
                var s = _pnLife[i];
                // Fading levels are not aged or touch-tested; only step 1 counts them down.
                if (s.LastIndex >= 0) continue;                         // already fading
                if (i < candidateMatched.Length && !candidateMatched[i]) s.Retries++;
                // When the count of consecutive missing rebuilds exceeds maxAge, the level starts
                // fading with the full fade length.
                if (s.Retries > maxAge) { s.LastIndex = fade; continue; }
                if (!haveRange) continue;
                double lo = s.Snapshot.price - hitTol, hi = s.Snapshot.price + hitTol;
                // This is an overlap test of the bar range [barLow, barHigh] against the level's
                // band, so a bar that crosses the whole band also counts as a touch.
                bool touched = barHigh >= lo && barLow <= hi;
                // A level arms once price trades clear of its band; a later touch starts its fade.
                if (!s.IsReady) { if (!touched) s.IsReady = true; }
                else if (touched) s.LastIndex = fade;
            }

            // 4) Enforce the hard cap: remove the weakest level, fading levels first.
            int targetMax = maxVPs * 3;
            while (_pnLife.Count > targetMax)
            {
                int victim = -1; double weakest = double.MaxValue;
                for (int i = 0; i < _pnLife.Count; i++) {
                    // Active levels get 1e12 added, so any fading level is removed before any
                    // active one, and within each group the lowest totalVolume goes first.
                    double key = _pnLife[i].Snapshot.totalVolume + (_pnLife[i].LastIndex >= 0 ? 0.0 : 1e12);
                    if (key < weakest) { weakest = key; victim = i; }
                }
                if (victim < 0) break;
                _pnLife.RemoveAt(victim);
            }

            // 5) Publish the display set (all levels, with their fading flag).
            var next = new List<(Measurement price, bool fading, DateTime touchTime)>(_pnLife.Count);
            // ReadyTime is published in the touchTime slot, and the fading flag is LastIndex >= 0.
            foreach (var s in _pnLife) next.Add((s.Snapshot, s.LastIndex >= 0, s.ReadyTime));
            // A new list is built and then assigned, so the previously published list is not
            // changed while this rebuild runs.
            _pnLifeDisplay = next;
        }

        /// <summary>Number of stacked-imbalance events recorded.</summary>
        public static int StackedImbalanceEventCount { get { lock (_stackedImbalanceLock) { return _stackedImbalanceEvents.Count; } } }

        /// <summary>
        /// Record a footprint stacked-imbalance run as a price-keyed event,
        /// guarded by a dedup key set.
        /// </summary>
        internal void RecordStackedImbalance(DateTime barTime, int sign,
            double zoneHigh, double zoneLow, int consecutiveLevels, double totalVolume)
        {
            // Runs if either the stacked-imbalance event flag or the zone-extend flag is on, and
            // the module is active at the Level1 rule.
            if (!IsModuleActive(StackedImbalanceEventEnabled || FootprintStackedZoneExtendEnabled,
                    ComponentRegistry.ComponentRule.Level1)) return;   // inactive module: skip entirely
            // A run with no levels is ignored and never takes the lock.
            if (consecutiveLevels <= 0) return;
            // The dedup key combines bar time, the zone high scaled by 100000 and shifted left 20
            // bits, and the sign times 7919, joined by XOR. zoneLow, level count and volume are
            // not part of it.
            long rk = barTime.Ticks ^ ((long)(zoneHigh * 100000.0) << 20) ^ ((long)sign * 7919L);
            lock (_stackedImbalanceLock)
            {
                // The check and the add happen under one lock, so the same run reported twice only
                // makes one event.
                if (_stackedImbalanceKeys.Contains(rk)) return;
                _stackedImbalanceKeys.Add(rk);
                // SignalInfo fields hold: Strength the zone high, Entry the zone low, BarCount the
                // level count, Exit the total volume and Label the symbol name.
                _stackedImbalanceEvents.Add(new SignalInfo
                {
                    Time = barTime, Direction = sign, Strength = zoneHigh, Entry = zoneLow,
                    BarCount = consecutiveLevels, Exit = totalVolume,
                    Label = base.Symbol?.Name
                });
                // Cap the ledger (memory safety on long sessions) and clear the dedup
                // keys once they exceed the queue limit.
                if (_stackedImbalanceEvents.Count > 100_000)
                    _stackedImbalanceEvents.RemoveRange(0, _stackedImbalanceEvents.Count - 100_000);
                // After this clear, keys seen earlier are no longer rejected, while the trim above
                // keeps only the newest 100000 events.
                if (_stackedImbalanceKeys.Count > QueueMaxSize) _stackedImbalanceKeys.Clear();
            }
            // The quality hit is recorded after the lock is released, and only when the
            // calibration advisor is on.
            if (CalibrationAdvisorEnabled)
            {
                try { QualityMonitor.RecordHit(Resources.TextResources.SDfbfStackedImbalanceRecorded()); }
                catch { /* best-effort; never disturb the feed */ }
            }
        }

        private void UpdateCompositeStateTelemetry(StrategyContext snapshot)
        {
            // A null context leaves both the state and its event log untouched.
            if (snapshot == null) return;

            // All flags, events and summaries below are written onto the shared compositeEngine
            // state, so one call per context moves its stored flags forward.
            StrategyState state = compositeEngine;
            InstrumentState fast = snapshot.fastModel;
            InstrumentState slow = snapshot.slowModel;
            InstrumentState anchored = snapshot.anchoredModel;
            InstrumentState live = snapshot.liveModel;
            // The first non-null model in this order is used for pocket and preferred-source
            // checks: composite telemetry, then mtf, anchored, slow and fast.
            InstrumentState telemetryModel = snapshot.compositeTelemetryModel
                ?? snapshot.mtfModel
                ?? snapshot.anchoredModel
                ?? snapshot.slowModel
                ?? snapshot.fastModel;

            // Flooring at AbQuoteEqualityEpsilon keeps the tick-based divisions below from
            // dividing by zero.
            double tickSize = Math.Max(AbQuoteEqualityEpsilon, ResolveStateTickSize());
            double fastMid = ResolveCompositeMid(fast);
            double slowMid = ResolveCompositeMid(slow);
            double anchoredMid = ResolveCompositeMid(anchored);
            double liveMid = ResolveCompositeMid(live);
            // ResolveCompositeMid returns 0 for null, so the null checks keep a missing model from
            // showing up as a large disagreement. For example, fast mid 100.5 and slow mid 99.0
            // with tick 0.25 give 6 ticks.
            double fastSlowDisagreementTicks = (fast != null && slow != null) ? Math.Abs(fastMid - slowMid) / tickSize : 0.0;
            double fastAnchoredDisagreementTicks = (fast != null && anchored != null) ? Math.Abs(fastMid - anchoredMid) / tickSize : 0.0;
            // The threshold scales with the slow model's value-area width; see
            // ResolveCompositeShiftWatchThresholdTicks for a worked case.
            bool shiftWatch = fast != null && slow != null && fastSlowDisagreementTicks >= ResolveCompositeShiftWatchThresholdTicks(fast, slow, tickSize);
            // A regime shift needs a shift watch, fast and anchored at least 2 ticks apart, and
            // fast and anchored on the same side of slow, checked by equal Math.Sign of the
            // differences.
            bool regimeShift =
                shiftWatch
                && fast != null
                && slow != null
                && anchored != null
                && fastAnchoredDisagreementTicks >= 2.0
                && Math.Sign(fastMid - slowMid) == Math.Sign(anchoredMid - slowMid);
            // True when the live value area lies wholly above or wholly below the anchored one and
            // the live model has traded at least 20 volume.
            bool vaInteraction = live != null
                && anchored != null
                && live.totalVolume >= 20.0
                && (live.val > anchored.vah || live.vah < anchored.val);
            bool volumePad = live != null && live.volumePadActive;
            // Directional when any trade in the telemetry model has an absolute directional score
            // of at least the epsilon.
            bool pocketDirection = telemetryModel != null
                && telemetryModel.trades != null
                && telemetryModel.trades.Any(trade => Math.Abs(trade.directionalScore) >= AbQuoteEqualityEpsilon);
            string preferredSource = ResolvePreferredSourceTag(telemetryModel);
            // The preferred-anchored text is searched, ignoring case, in both the telemetry
            // model's tag and the mtf model's tag. A null mtf model gives the composite default
            // tag.
            bool anchoredWins = preferredSource.IndexOf(Resources.TextResources.SDfbfPreferredAnchored(), StringComparison.OrdinalIgnoreCase) >= 0
                || ResolvePreferredSourceTag(snapshot.mtfModel).IndexOf(Resources.TextResources.SDfbfPreferredAnchored(), StringComparison.OrdinalIgnoreCase) >= 0;
            // Disagreement counts as accepted only when the context's disagreement text contains
            // one of the two phrases, ignoring case.
            bool acceptedDisagreement = !string.IsNullOrWhiteSpace(snapshot.disagreement)
                && (snapshot.disagreement.IndexOf(Resources.TextResources.SDfbfFastSlowSmall(), StringComparison.OrdinalIgnoreCase) >= 0
                    || snapshot.disagreement.IndexOf(Resources.TextResources.SDfbfLowStructuralDisagreement(), StringComparison.OrdinalIgnoreCase) >= 0);
            // The transition state also turns on when the telemetry model's notes mention a
            // structure change, an acceptance shift or a volume pad.
            bool noTradeState = regimeShift || vaInteraction
                || (telemetryModel != null && ResolveRegimeShiftFlag(telemetryModel));
            // acceptedDisagreement goes in as the mtfArmed argument and noTradeState as
            // regimeShift, so an accepted disagreement blocks the transitional no-trade path.
            bool noTradeValue = ResolveNoTradeState(snapshot, fast, slow, anchored, live, acceptedDisagreement, noTradeState, tickSize);

            // Each label picks the first true condition from left to right: transition over watch
            // over stable.
            state.Separator = noTradeState ? Resources.TextResources.SDcsvShiftTransition() : shiftWatch ? Resources.TextResources.SDcsvShiftWatch() : Resources.TextResources.SDcsvShiftStable();
            // When no volume pad is active, the live label keeps the clean text only if
            // state.Prefix already holds it; otherwise it becomes constructive.
            state.Header = volumePad ? Resources.TextResources.SDfbfVolumePadActive() : state.Prefix == Resources.TextResources.MDcsbLiveClean() ? Resources.TextResources.MDcsbLiveClean() : Resources.TextResources.SDcsvLiveConstructive();
            state.Footer = pocketDirection ? Resources.TextResources.SDcsvPocketDirectional() : ResolvePocketCount(telemetryModel) > 0 ? Resources.TextResources.SDcsvPocketsBuilding() : Resources.TextResources.SDcsvPocketsNone();
            // When the anchored preference wins, it replaces the resolved tag with the MTF
            // anchored-backed label; otherwise the tag text is used as found.
            state.Tag = anchoredWins ? Resources.TextResources.SDcsvMtfAnchoredBacked() : preferredSource;
            state.Label = acceptedDisagreement ? Resources.TextResources.SDcsvAcceptedDisagreement() : shiftWatch ? Resources.TextResources.SDcsvDisagreementWatch() : Resources.TextResources.SDcsvCoherent();
            state.Key = noTradeValue ? Resources.TextResources.SDcsvNoTrade() : acceptedDisagreement ? Resources.TextResources.SDcsvAccepted() : Resources.TextResources.SDcsvArmed();

            // Each call compares a flag with its stored copy on the state (IsPaused and so on,
            // passed by ref) and logs only a flip. The pairing of flag to stored field must stay
            // fixed between calls, or false transitions are logged.
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfDisagreementShift(), shiftWatch, ref state.IsPaused, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfShiftWatchLabel(), EventSeverity.Warning, Resources.TextResources.SDfbfFastSlowModelsDisagree());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfRegimeShiftCandidate(), regimeShift, ref state.IsArmed, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfRegimeShiftLabel(), EventSeverity.Critical, Resources.TextResources.SDfbfStructureShiftBeing());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfVaInteractionActive(), vaInteraction, ref state.IsTriggered, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfVaInteraction(), EventSeverity.Critical, Resources.TextResources.SDfbfLiveMarketDNano());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfVolumePadActive(), volumePad, ref state.IsCancelled, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfVolumePadLabel(), EventSeverity.Info, Resources.TextResources.SDfbfInitialVolumeQuiet());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfPocketDirectionActive(), pocketDirection, ref state.IsReady, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfPocketDirectionLabel(), EventSeverity.Critical, Resources.TextResources.SDfbfPocketDirectionSummary());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfAnchoredMtfBacked(), anchoredWins, ref state.IsEnabled, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDcsvMtfAnchoredBacked(), EventSeverity.Warning, Resources.TextResources.SDfbfAnchoredReferenceWonCurrent());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfTransitionState(), noTradeState, ref state.IsSynced, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfTransitionLabel(), EventSeverity.Info, Resources.TextResources.SDfbfTransitionSummary());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfAcceptedDisagreementActive(), acceptedDisagreement, ref state.IsDirty, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDfbfAcceptedDisagreementLabel(), EventSeverity.Info, Resources.TextResources.SDfbfAcceptedDisagreementSummary());
            RegisterCompositeBooleanEvent(state, Resources.TextResources.SDfbfNoTradeState(), noTradeValue, ref state.IsLoaded, ResolveStateEvaluationTime(snapshot), Resources.TextResources.SDcsvNoTrade(), EventSeverity.Info, Resources.TextResources.SDfbfRegimeShiftInteractionLowAgreement());

            // The trajectory is captured after the events, using the same accepted-disagreement
            // and no-trade values.
            CaptureCompositeTrajectoryPoint(state, snapshot, anchored, live, acceptedDisagreement, noTradeValue);

            // The summaries are rebuilt from the fields set above, so they reflect this call's
            // labels and the latest logged events.
            state.Mode = BuildCompositeStatePanelSummary(state);
            state.Source = BuildCompositeRecentEventsSummary(state);

            // Each summary is appended to any existing text with the comma separator rather than
            // replacing it.
            if (!string.IsNullOrWhiteSpace(state.Mode))
                snapshot.summary = string.IsNullOrWhiteSpace(snapshot.summary) ? state.Mode : snapshot.summary + Resources.TextResources.SDfbfCommaSpace() + state.Mode;
            if (!string.IsNullOrWhiteSpace(state.Source))
                snapshot.chart = string.IsNullOrWhiteSpace(snapshot.chart) ? state.Source : snapshot.chart + Resources.TextResources.SDfbfCommaSpace() + state.Source;
        }

        private static void RegisterCompositeBooleanEvent(
            StrategyState state,
            string key,
            bool currentValue,
            ref bool previousValue,
            DateTime time,
            string label,
            EventSeverity severity,
            string summary)
        {
            // A null state logs nothing and leaves the stored flag unchanged.
            if (state == null)
                return;

            // Logging happens only on edges, so a flag that stays true over many calls makes one
            // entry.
            if (currentValue == previousValue)
                return;

            // The flag is updated before logging, so a failure further down still counts this flip
            // as seen.
            previousValue = currentValue;
            // A clearing edge gets the cleared suffix and the default severity; a raising edge
            // carries the given severity.
            string transitionLabel = currentValue ? label : label + Resources.TextResources.SDfbfClearedSuffix();
            // Request fields hold the event: Symbol is the event key, Account the transition
            // label, Status the severity and Comment the summary.
            state.Requests.Add(new OrderRequest
            {
                Time = time == DateTime.MinValue ? DateTime.UtcNow : time,
                Symbol = key ?? string.Empty,
                Account = transitionLabel,
                Status = currentValue ? severity : default(EventSeverity),
                Comment = summary ?? string.Empty
            });

            // The log is trimmed from the front, keeping the newest SwingLegLookback entries in
            // insertion order.
            if (state.Requests.Count > SwingLegLookback)
                state.Requests.RemoveRange(0, state.Requests.Count - SwingLegLookback);
        }

        private void CaptureCompositeTrajectoryPoint(
            StrategyState state,
            StrategyContext snapshot,
            InstrumentState anchored,
            InstrumentState live,
            bool mtfArmed,
            bool noTrade)
        {
            if (state == null || snapshot == null)
                return;

            DateTime snapshotTime = ResolveStateEvaluationTime(snapshot);
            // Without a valid evaluation time from the pocket, selected or cluster model, nothing
            // is captured.
            if (snapshotTime == DateTime.MinValue)
                return;

            double livePoc = live != null ? live.poc : double.NaN;
            double liveMid = live != null ? (live.vah + live.val) * 0.5 : double.NaN;
            double anchoredPoc = anchored != null ? anchored.poc : double.NaN;
            double liveAgreement = live != null ? live.structureAgreement : double.NaN;
            // Pocket structure prefers pocketModel, then clusterReference, then selected; this
            // order differs from the one used for the evaluation time.
            IndicatorState pocketStructure = snapshot.pocketModel ?? snapshot.clusterReference ?? snapshot.selected;
            int dominantPocketDirection = pocketStructure != null ? pocketStructure.dominantDirection : 0;
            int supportLevels = pocketStructure != null ? pocketStructure.supportLevels : 0;
            int resistanceLevels = pocketStructure != null ? pocketStructure.resistanceLevels : 0;
            double stackedTrueImbalance = pocketStructure != null ? pocketStructure.stackedTrueImbalanceScore : double.NaN;
            double oneToThreeImbalance = pocketStructure != null ? pocketStructure.oneToThreeImbalanceScore : double.NaN;
            bool pocketConfirmed = pocketStructure != null && pocketStructure.pocketConfirmed;
            bool dnano = pocketStructure != null && pocketStructure.dnanoCaution;
            bool volumePad = live != null && live.volumePadActive;

            // ClosedAt holds the last capture time. A point is always taken on the first call, and
            // again once 2 minutes have passed.
            bool shouldCapture =
                state.ClosedAt == DateTime.MinValue
                || (snapshotTime - state.ClosedAt).TotalMinutes >= 2.0;

            // Within 2 minutes a point is taken only when some value changed from the last one.
            // With no earlier point, nothing is captured until the 2-minute rule allows it.
            if (!shouldCapture && state.PositionSnapshots.Count > 0)
            {
                PositionSnapshot previous = state.PositionSnapshots[state.PositionSnapshots.Count - 1];
                // Prices compare with a 0.01 tolerance, scores with the score threshold and counts
                // and flags exactly; NaN on only one side counts as a change.
                bool changed =
                    HasMeaningfulTrajectoryShift(previous.EntryPrice, livePoc)
                    || HasMeaningfulTrajectoryShift(previous.StopPrice, liveMid)
                    || HasMeaningfulTrajectoryShift(previous.TakePrice, anchoredPoc)
                    || HasMeaningfulScoreShift(previous.ExitPrice, liveAgreement)
                    || previous.IsBuy != volumePad
                    || previous.IsOpen != mtfArmed
                    || previous.IsClosed != noTrade
                    || HasMeaningfulDirectionShift(previous.Quantity, dominantPocketDirection)
                    || HasMeaningfulDirectionShift(previous.Leverage, supportLevels)
                    || HasMeaningfulDirectionShift(previous.Direction, resistanceLevels)
                    || HasMeaningfulScoreShift(previous.Pnl, stackedTrueImbalance)
                    || HasMeaningfulScoreShift(previous.Swap, oneToThreeImbalance)
                    || previous.IsHedged != pocketConfirmed
                    || previous.IsLong != dnano;
                // For example, live POC moving from 100.00 to 100.02 after 30 seconds is a change,
                // while a move to 100.005 is not.
                shouldCapture = changed;
            }

            if (!shouldCapture)
                return;

            state.PositionSnapshots.Add(new PositionSnapshot
            {
                Time = snapshotTime,
                EntryPrice = livePoc,
                StopPrice = liveMid,
                TakePrice = anchoredPoc,
                ExitPrice = liveAgreement,
                IsBuy = live != null && live.volumePadActive,
                IsOpen = mtfArmed,
                IsClosed = noTrade,
                Quantity = dominantPocketDirection,
                Leverage = supportLevels,
                Direction = resistanceLevels,
                Pnl = stackedTrueImbalance,
                Swap = oneToThreeImbalance,
                IsHedged = pocketConfirmed,
                IsLong = dnano
            });
            // Updating ClosedAt here restarts the 2-minute window from this capture, including
            // captures triggered by a change.
            state.ClosedAt = snapshotTime;

            // Keeps the newest 240 points, dropping the oldest first.
            if (state.PositionSnapshots.Count > 240)
                state.PositionSnapshots.RemoveRange(0, state.PositionSnapshots.Count - 240);
        }

        private static bool HasMeaningfulTrajectoryShift(double priorValue, double currentValue)
        {
            // Two NaNs count as no change, so a model that stays missing does not trigger
            // captures.
            if (double.IsNaN(priorValue) && double.IsNaN(currentValue))
                return false;
            if (double.IsNaN(priorValue) || double.IsNaN(currentValue))
                return true;
            // The limit is an absolute 0.01 in price, whatever the tick size.
            return Math.Abs(priorValue - currentValue) > 0.01;
        }

        private static bool HasMeaningfulScoreShift(double priorValue, double currentValue)
        {
            if (double.IsNaN(priorValue) && double.IsNaN(currentValue))
                return false;
            if (double.IsNaN(priorValue) || double.IsNaN(currentValue))
                return true;
            // The same NaN rules apply, but the limit is BocpdDefaultHazardRateFast and reaching
            // it exactly counts as a change.
            return Math.Abs(priorValue - currentValue) >= BocpdDefaultHazardRateFast;
        }

        private static bool HasMeaningfulDirectionShift(int priorDirection, int currentDirection)
        {
            return priorDirection != currentDirection;
        }

        private static string BuildCompositeStatePanelSummary(StrategyState state)
        {
            if (state == null)
                return string.Empty;

            // Any label that is still null falls back to its default text, so the panel line
            // always has all six parts in a fixed order.
            return Resources.TextResources.SDfbfShiftPrefix() + (state.Separator ?? Resources.TextResources.SDcsvShiftStable())
                + Resources.TextResources.SDfbfSlashLivePrefix() + (state.Header ?? Resources.TextResources.MDcsbLiveClean())
                + Resources.TextResources.SDfbfSlashPocketPrefix() + (state.Footer ?? Resources.TextResources.SDcsvPocketsBuilding())
                + Resources.TextResources.SDfbfSlashMtfPrefix() + (state.Tag ?? Resources.TextResources.SDfbfPreferredComposite())
                + Resources.TextResources.SDfbfSlashReadinessPrefix() + (state.Label ?? Resources.TextResources.SDcsvCoherent())
                + Resources.TextResources.SDfbfSlashTradePrefix() + (state.Key ?? Resources.TextResources.SDcsvArmed());
        }

        private static string BuildCompositeRecentEventsSummary(StrategyState state)
        {
            // An empty log gives an empty string, so nothing is appended to the chart text.
            if (state == null || state.Requests.Count <= 0)
                return string.Empty;

            // Takes the three newest entries by time, then puts them back in time order for
            // display, e.g. events at 10:01, 10:05, 10:07 and 10:09 show 10:05, 10:07, 10:09.
            var recent = state.Requests
                .OrderByDescending(item => item.Time)
                .Take(3)
                .OrderBy(item => item.Time)
                .Select(item => item.Account + Resources.TextResources.SDfbfAtPrefix() + item.Time.ToString("HH:mm", CultureInfo.InvariantCulture))
                .ToList();

            // The Take(3) result is empty only when the log is empty, which was already handled
            // above.
            return recent.Count > 0
                ? Resources.TextResources.SDfbfRecentPrefix() + string.Join(Resources.TextResources.SDfbfSlashGlyph(), recent.ToArray())
                : string.Empty;
        }

        private static DateTime ResolveStateEvaluationTime(StrategyContext snapshot)
        {
            if (snapshot == null)
                return DateTime.MinValue;
            // The first model with a set evaluation time wins: pocket, then selected, then cluster
            // reference. MinValue means none is available.
            if (snapshot.pocketModel != null && snapshot.pocketModel.evaluationTimeUtc != DateTime.MinValue)
                return snapshot.pocketModel.evaluationTimeUtc;
            if (snapshot.selected != null && snapshot.selected.evaluationTimeUtc != DateTime.MinValue)
                return snapshot.selected.evaluationTimeUtc;
            if (snapshot.clusterReference != null && snapshot.clusterReference.evaluationTimeUtc != DateTime.MinValue)
                return snapshot.clusterReference.evaluationTimeUtc;
            return DateTime.MinValue;
        }

        private static double ResolveCompositeShiftWatchThresholdTicks(
            InstrumentState fast,
            InstrumentState slow,
            double tickSize)
        {
            // For example, a slow value area of 20.0 with tick 0.25 is 80 ticks, times 0.2 is 16,
            // within the 6..24 clamp. A 10-tick area gives 2, raised to 6.
            double slowObservabilityTicks = slow != null ? Math.Max(0.0, slow.vah - slow.val) / tickSize : 0.0;
            return Math.Max(6.0, Math.Min(24.0, slowObservabilityTicks * 0.2));
        }

        private static bool ResolveNoTradeState(
            StrategyContext snapshot,
            InstrumentState fast,
            InstrumentState slow,
            InstrumentState anchored,
            InstrumentState live,
            bool mtfArmed,
            bool regimeShift,
            double tickSize)
        {
            // A null context always counts as no-trade.
            if (snapshot == null)
                return true;

            int modelCount = 0;
            var midpoints = new List<double>();
            if (fast != null)
            {
                midpoints.Add(ResolveCompositeMid(fast));
                modelCount++;
            }
            if (slow != null)
            {
                midpoints.Add(ResolveCompositeMid(slow));
                modelCount++;
            }
            if (anchored != null)
            {
                midpoints.Add(ResolveCompositeMid(anchored));
                modelCount++;
            }

            double spreadTicks = 0.0;
            // Spread needs at least two models. For example, mids 100, 102 and 104.5 with tick
            // 0.25 span 18 ticks, which reaches the no-trade limit.
            if (midpoints.Count > 1)
                spreadTicks = (midpoints.Max() - midpoints.Min()) / tickSize;

            // Live support counts as weak only with no volume pad, agreement below 0.58 and at
            // least 25 volume traded.
            bool weakLiveBack = live != null
                && !live.volumePadActive
                && live.structureAgreement < 0.58
                && live.totalVolume >= 25.0;
            // Disagreement alone is enough for no-trade; the transitional path also needs no armed
            // MTF, a regime shift and weak live support.
            bool disagreementNoTrade = modelCount >= 2 && spreadTicks >= 18.0;
            bool transitionalNoTrade = !mtfArmed && regimeShift && weakLiveBack;
            return disagreementNoTrade || transitionalNoTrade;
        }

        private static bool ResolveRegimeShiftFlag(InstrumentState model)
        {
            if (model == null)
                return false;

            // The three note fields are joined with line breaks, with null as empty, so one search
            // covers all of them.
            string combinedNote = (model.stateNote ?? string.Empty) + Resources.TextResources.SDfbfLineBreak() + (model.summary ?? string.Empty) + Resources.TextResources.SDfbfLineBreak() + (model.details ?? string.Empty);
            return combinedNote.IndexOf(Resources.TextResources.SDfbfStructureStateChanged(), StringComparison.OrdinalIgnoreCase) >= 0
                || combinedNote.IndexOf(Resources.TextResources.SDfbfAcceptanceShift(), StringComparison.OrdinalIgnoreCase) >= 0
                || combinedNote.IndexOf(Resources.TextResources.SDfbfVolumePad(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ResolvePreferredSourceTag(InstrumentState model)
        {
            if (model == null)
                return Resources.TextResources.SDfbfPreferredComposite();

            // A blank or missing tag falls back to the composite default, so callers can search
            // the result without a null check.
            return string.IsNullOrWhiteSpace(model.preferredSourceTag)
                ? Resources.TextResources.SDfbfPreferredComposite()
                : model.preferredSourceTag;
        }

        private static int ResolvePocketCount(InstrumentState model)
        {
            // Negative pocket counts read as 0.
            return model != null ? Math.Max(0, model.pocketCount) : 0;
        }

        private static double ResolveCompositeMid(InstrumentState model)
        {
            if (model == null)
                return 0.0;

            // The value-area midpoint is used only for a valid area (vah > val); otherwise POC is
            // used, and a null model gives 0.
            if (model.vah > model.val)
                return (model.vah + model.val) * 0.5;

            return model.poc;
        }

        private double ResolveStateTickSize()
        {
            try
            {
                // Uses the same 0.01 fallback as the other tick reads in this class when Symbol is
                // null, not positive or throws.
                if (base.Symbol != null && base.Symbol.TickSize > 0)
                    return base.Symbol.TickSize;
            }
            catch { }

            return 0.01;
        }

        /// <summary>
        /// Gets the total count of volume surge events recorded.
        /// </summary>
        public static int SurgeEventCount { get { lock (_surgeLock) { return _surgeEvents.Count; } } }

        /// <summary>
        /// Gets the count of recorded surge events flagged as new.
        /// </summary>
        public static int SpeedSurgeEventCount { get { lock (_surgeLock) { int n = 0; foreach (TickData rec in _surgeEvents) if (rec.IsNew) n++; return n; } } }

    }
}
