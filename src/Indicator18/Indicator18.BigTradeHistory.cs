/*
 * Rebuilds big-trade events and footprint tick data from tick history, so the chart has past
 * values as well as live ones. FetchHistoricalBigTradesFromTicks does the deep backfill: it walks
 * back through tick history in chunks, feeds each tick to the footprint buckets, and groups
 * qualifying prints into fixed time buckets that ProcessTrade turns into events.
 * FetchRecentBigTradesFromTicks repeats a shorter pass over the last few minutes, and
 * LoadHistoricalTicksFromCsv adds events from cached CSV files once per symbol. All three read and
 * write the shared _powerTradeEvents list under _powerTradeLock, and skip entries whose timestamps
 * already exist. The rest of the file covers the streaming history subscription and checks on the
 * connection and the paid-feature environment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TextResources = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        private void PtLicencePreNote() { }
        private void PtLicenceLateNote() { }

        /// <summary>
        /// Set false again by UnsubscribePowerTradesNative.
        /// </summary>
        private bool _ptNativeSubscribed = false;
        /// <summary>
        /// History series whose NewHistoryItem event is wired to PowerTrades_NewHistoryItem. Kept
        /// so the handler can be detached and the reference dropped on unsubscribe.
        /// </summary>
        private HistoricalData _ptHistoricalData;

        /// <summary>
        /// Reports whether the symbol's connection counts as live. Returns true when the symbol has
        /// no connection id or the lookup throws, and false when no connection matches or the
        /// matching one is not Connected; in that case the remembered first-seen time is dropped.
        /// For a connected match, the first time it is seen is recorded once. The result is true
        /// only after a live tick has arrived since then, or after ModeInactiveThreshold seconds
        /// have passed.
        /// </summary>
        private static bool PtConnUp(Symbol s)
        {
            try
            {
                string cid = s?.ConnectionId;
                if (string.IsNullOrEmpty(cid)) return true;
                foreach (Connection c in Core.Instance.Connections.All)
                {
                    if (c == null || !string.Equals(c.Id, cid, StringComparison.Ordinal)) continue;
                    // Removing the entry means a reconnect restarts the wait from a fresh
                    // first-seen time.
                    if (c.State != ConnectionState.Connected) { _ptConnSeenUp.TryRemove(cid, out var _); return false; }
                    var firstSeen = _ptConnSeenUp.GetOrAdd(cid, DateTime.UtcNow);
                    return _ptLastLiveTickUtc > firstSeen || (DateTime.UtcNow - firstSeen).TotalSeconds >= ModeInactiveThreshold;
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// The four numbers after the sort index are minimum, maximum, step and decimal places.
        /// Deep backfill uses this value only in footprint mode, clamped to 24 through 336 hours.
        /// </summary>
        [InputParameter("Tick backfill hours", 1151, 24, 336, 12, 0)] public int TickBackfillHours = 48;

        /// <summary>
        /// Width of the time bucket that groups prints into one big-trade candidate, converted to
        /// milliseconds and clamped to at least 50 ms and at most ServerBufMaxTicks. For example,
        /// 0.8 s gives 800 ms.
        /// </summary>
        [InputParameter("Time interval (sec)", 742, 0.05, 60, 0.1, 2)]
        public double PowerTradeTimeIntervalSec = 0.8;

        [InputParameter("Big trade min volume", 743, 1, 5000, 1, 0)]
        public int PowerTradeMinTotalVolume = 100;

        /// <summary>
        /// Copied into the scan state clamped to 1 through 50 ticks.
        /// </summary>
        [InputParameter("Big trade max span (ticks)", 745, 1, 50, 1, 0)]
        public int PowerTradeMaxZoneHeightTicks = 15;

        /// <summary>
        /// Lookback for the historical tick fetch when the footprint engine is off, clamped to 1
        /// through 24 hours.
        /// </summary>
        [InputParameter("Historical tick lookback (h)", 762, 1, 24, 1, 0)]
        public int PowerTradeHistoricalTickHours = 6;

        [InputParameter("Big trade min single trade volume", 2235, 1, 5000, 1, 0)] public int PowerTradeMinTradeVolume = 1;
        [InputParameter("Big trade max single trade volume", 2236, 1, 100000, 1, 0)] public int PowerTradeMaxTradeVolume = 100000;
        [InputParameter("Big trade min span (ticks)", 2237, 0, 50, 1, 0)] public int PowerTradeMinZoneHeightTicks = 0;
        [InputParameter("Big trade basis volume interval (sec, 0=off)", 2238, 0, 3600, 1, 0)] public int PowerTradeBasisVolumeIntervalSec = 0;
        [InputParameter("Big trade history (hours)", 2239, 1, 720, 1, 0)] public int PowerTradeHistoryHours = 24;
        [InputParameter("Big trades from historical ticks", 2240)] public bool PowerTradeHistoricalTickEnabled = true;
        [InputParameter("Big trade disk cache and CSV fallback", 2241)] public bool PowerTradeCsvFallbackEnabled = true;
        [InputParameter("Big trade cache retention (days)", 2242, 1, 365, 1, 0)] public int PowerTradeCacheRetentionDays = 7;
        [InputParameter("Big trade markers: bars shown (0=all)", 2243, 0, 100000, 10, 0)] public int PowerTradeDisplayWindowBars = 0;
        [InputParameter("Footprint deep tick backfill", 2244)] public bool FootprintDeepTickBackfillEnabled = true;
        private const double AbsorptionOptimalMaxSec = 3600.0;
        private DateTime _ptLastSubscribeAttemptUtc, _ptLastIncrementalFetchUtc, _fpGapRepairLastUtc;
        private static bool _ptNativeDeniedProcess;
        private static string[] _ptLicKeys;
        private Action<string, string> _ptLicHandler;
        private int _fpGapCount, _fpGapScanned;
        private long _fpVisT0Ticks, _fpVisT1Ticks;
        /// <summary>
        /// True while a backfill is writing historical ticks into the footprint buckets. The live
        /// fast-path ingest is held back during this time.
        /// </summary>
        private bool _fpHtickIngestActive;

        /// <summary>
        /// Bar interval, in ticks, that last finished a deep footprint backfill for the current
        /// symbol. When it matches the current interval and buckets exist, the next deep fetch
        /// skips the footprint work.
        /// </summary>
        private long _fpBackfilledInterval = 0;

        /// <summary>
        /// Packs time, price and volume into one 64-bit key by XOR-ing the time ticks with the
        /// price in 1e-5 units shifted left 20 bits and the rounded volume shifted left 4 bits. For
        /// example, price 1.5 becomes 150000 before the shift.
        /// </summary>
        private static long PtTickDedupKey(DateTime t, double price, double vol)
        {
            long pTick = (long)Math.Round(price * 100000.0);
            long vInt = (long)Math.Round(vol);
            return t.Ticks ^ (pTick << 20) ^ (vInt << 4);
        }

        /// <summary>
        /// Deep backfill from tick history. In footprint mode it pulls chunks backward from now to
        /// the horizon start, clearing and refilling footprint buckets chunk by chunk. Otherwise it
        /// makes one request for the whole horizon. Qualifying prints are summed per flush bucket
        /// and handed to ProcessTrade through the shared scan state; status and counters are
        /// updated at the end.
        /// </summary>
        private void FetchHistoricalBigTradesFromTicks()
        {
            VolumeProfileState scan = default;
            _ptCurrentDiagSource = 2;
            try
            {
                int horizonHours;
                // Footprint mode reads TickBackfillHours clamped to 24 through 336 hours;
                // otherwise PowerTradeHistoricalTickHours clamped to 1 through 24 hours.
                if (FootprintTickEngineEnabled)
                    horizonHours = Math.Max(24, Math.Min(336, TickBackfillHours));
                else
                    horizonHours = Math.Max(1, Math.Min(24, PowerTradeHistoricalTickHours));
                scan.MinTotalVolume = Math.Max(1, PowerTradeMinTotalVolume);
                DateTime fromUtc = DateTime.UtcNow.AddHours(-horizonHours);
                // Footprint mode: align the start to a bar key. The pull loop below walks back in chunks
                // to that start, so bars older than the first request are never left blank.
                if (FootprintTickEngineEnabled)
                {
                    try
                    {
                        long fb = ComputePtBarIntervalTicks();
                        if (fb > 0)
                        {
                            FpUpdateAnchorOff(fb);
                            fromUtc = new DateTime(FpBarKeyOf(fromUtc.Ticks, fb), fromUtc.Kind);
                        }
                    }
                    catch { }
                }
                _ptHistoricalTickStatus = $"{TextResources.BackfillStatusPrefix()}{horizonHours}{TextResources.ValueSeparator()}{scan.MinTotalVolume}";

                int fetched = 0;
                scan.DetectedCount = 0;
                int maxSingleTrade = 0;

                scan.BufferMaxTicks = ServerBufMaxTicks;

                // The existing events are copied under the lock into plain arrays, so the long
                // fetch below does not hold the lock. The dedup keys pass Total as the price and
                // Maximum as the volume, matching how events store them.
                lock (_powerTradeLock)
                {
                    scan.SeenDedupKeys = new HashSet<long>(_powerTradeEvents.Count);
                    int n = _powerTradeEvents.Count;
                    scan.EventTicks = new long[n];
                    scan.EventPrices = new double[n];
                    scan.EventHighPrices = new double[n];
                    int k = 0;
                    foreach (var pe in _powerTradeEvents)
                    {
                        scan.SeenDedupKeys.Add(PtTickDedupKey(pe.Time, pe.Total, pe.Maximum));
                        scan.EventTicks[k] = pe.Time.Ticks;
                        scan.EventPrices[k] = pe.Total;
                        scan.EventHighPrices[k] = pe.Minimum;
                        k++;
                    }
                    // Sorts the event times and reorders low and high prices through the same index
                    // permutation, so the three arrays stay aligned.
                    var idx = new int[n]; for (int i = 0; i < n; i++) idx[i] = i;
                    var ticksSorted = (long[])scan.EventTicks.Clone();
                    Array.Sort(ticksSorted, idx);
                    var priceSorted = new double[n]; var highSorted = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        priceSorted[i] = scan.EventPrices[idx[i]];
                        highSorted[i] = scan.EventHighPrices[idx[i]];
                    }
                    scan.EventTicks = ticksSorted; scan.EventPrices = priceSorted; scan.EventHighPrices = highSorted;
                }

                long iv = 0; double tk = 0;
                double lastPrice = 0.0;
                int lastDir = 0;
                string symN = Symbol?.Name;
                if (FootprintTickEngineEnabled)
                {
                    try
                    {
                        iv = ComputePtBarIntervalTicks();
                        tk = (Symbol != null && Symbol.TickSize > 0) ? Symbol.TickSize : 0;
                    }
                    catch { }
                    // The same interval was already backfilled and has buckets, so footprint
                    // ingest is turned off for this run. That leaves fpThis false and reduces the
                    // fetch to one non-chunked request.
                    if (iv > 0 && _fpBackfilledInterval == iv && FpBucketCount(iv) > 0) { iv = 0; tk = 0; }
                    // Hold back the live fast-path tick ingest while the backfill runs; it is released
                    // after the pull loop and on error.
                    if (iv > 0) _fpHtickIngestActive = true;
                }
                bool fpThis = FootprintTickEngineEnabled && iv > 0;

                int pullLoops = 0;
                // Records which history source was tried last, so error and empty-history statuses
                // can name it.
                string lastFlagType = TextResources.DefaultSymbolName();
                // Becomes true after the first non-empty chunk. From then on, an empty chunk ends
                // the loop without overwriting the status.
                bool nErrLogged = false;
                bool firstReq = true;
                DateTime toCursorUtc = DateTime.UtcNow;
                // For example, 0.8 s gives 800 ms when ServerBufMaxTicks allows it; a value below
                // 50 ms is raised to 50. The tick width of a bucket is that figure times
                // FlushThreshold.
                scan.FlushIntervalMs = Math.Max(50, Math.Min(ServerBufMaxTicks, (int)(PowerTradeTimeIntervalSec * 1000.0)));
                scan.FlushIntervalTicks = scan.FlushIntervalMs * FlushThreshold;
                scan.ZoneBasePrice = 0.0;
                scan.MaxZoneHeightTicks = Math.Max(1, Math.Min(50, PowerTradeMaxZoneHeightTicks));
                scan.TickSize = 0.0;
                try { scan.TickSize = Symbol?.TickSize ?? 0.0; } catch { }
                // Falls back to a 0.01 tick size when the symbol reports none, so later tick
                // arithmetic never divides by zero.
                if (scan.TickSize <= 0) scan.TickSize = 0.01;
                // long.MinValue means no bucket is open yet. The first qualifying print therefore
                // always triggers a ProcessTrade call before its bucket starts.
                scan.CurrentBucketKey = long.MinValue;
                scan.TotalVolume = 0.0;
                scan.BuyTotalVolume = 0.0;
                scan.SellTotalVolume = 0.0;
                // Low and high start at the opposite extremes, so the first price in a bucket sets
                // both.
                scan.LowPrice = double.MaxValue;
                scan.HighPrice = double.MinValue;
                scan.WeightedTimeSum = 0.0;
                scan.FirstTickTicks = 0;

                while (toCursorUtc > fromUtc)
                {
                    // Chunks grow from 1 hour to 3 hours, then 6 hours for every later pull. Each
                    // chunk always spans at least two bars. Outside footprint mode the width is
                    // unused because chunkFrom is the horizon start.
                    long chunkTicks = fpThis ? Math.Max(TimeSpan.FromHours(pullLoops == 0 ? 1 : (pullLoops == 1 ? 3 : 6)).Ticks, iv * 2) : 0;
                    pullLoops++;
                    DateTime chunkFrom = fpThis ? toCursorUtc - TimeSpan.FromTicks(chunkTicks) : fromUtc;
                    if (chunkFrom < fromUtc) chunkFrom = fromUtc;
                    // Aligning the chunk start to a bar key keeps each footprint bar inside a
                    // single chunk, so clearing by key range never splits a bar.
                    if (fpThis) chunkFrom = new DateTime(FpBarKeyOf(chunkFrom.Ticks, iv), chunkFrom.Kind);

                    HistoricalData chunk = null;
                    int n;
                    try
                    {
                        lastFlagType = TextResources.SymbolHistorySource();
                        // Tries tick aggregation of Last trades first, then the one-tick period,
                        // then an explicit request with the same range. Each later source is used
                        // only when the previous one returned nothing.
                        chunk = Symbol.GetHistory(new HistoryAggregationTick(HistoryType.Last), chunkFrom, toCursorUtc);
                        if (chunk == null || chunk.Count == 0)
                        {
                            lastFlagType = TextResources.TickPeriodSource();
                            chunk = Symbol.GetHistory(Period.TICK1, chunkFrom, toCursorUtc);
                        }
                        if (chunk == null || chunk.Count == 0)
                        {
                            lastFlagType = TextResources.CustomRangeSource();
                            var hp = new HistoryRequestParameters { Symbol = Symbol, Aggregation = new HistoryAggregationTick(HistoryType.Last), FromTime = chunkFrom, ToTime = toCursorUtc };
                            chunk = Symbol.GetHistory(hp);
                        }
                    }
                    catch (Exception ex)
                    {
                        _ptHistoricalTickStatus = TextResources.HistoryErrorPrefix() + lastFlagType + TextResources.ExceptionSeparator() + ex.GetType().Name;
                        chunk = null;
                    }

                    // An empty result is treated like a failure, so the loop stops at the first
                    // gap in history.
                    if (chunk != null && chunk.Count == 0) chunk = null;
                    if (chunk == null)
                    {
                        if (!nErrLogged) _ptHistoricalTickStatus = $"{TextResources.EmptyBarHistoryPrefix()}{lastFlagType}{TextResources.EmptyHistoryMiddle()}{chunkFrom.ToString(TextResources.DateTimeFormat())}{TextResources.EmptyHistorySuffix()}";
                        break;
                    }

                    nErrLogged = true;
                    n = chunk.Count;
                    fetched += n;

                    if (fpThis)
                    {
                        // The clear starts at the later of the requested start bar and the bar of
                        // the first tick actually returned. Bars older than the data received are
                        // therefore not wiped.
                        long chunkFirstKey = FpBarKeyOf(chunkFrom.Ticks, iv);
                        try
                        {
                            IHistoryItem chunkFirstTick = chunk[0, SeekOriginHistory.Begin];
                            if (chunkFirstTick != null)
                            {
                                long actualFirstKey = FpBarKeyOf(chunkFirstTick.TimeLeft.Ticks, iv);
                                if (actualFirstKey > chunkFirstKey) chunkFirstKey = actualFirstKey;
                            }
                        }
                        catch { }

                        // The first request clears everything from its start onward, including
                        // bars up to now. Later requests clear only the span between their start
                        // and the previous cursor, so bars filled by earlier chunks stay.
                        if (firstReq) FpClearIntervalFrom(iv, chunkFirstKey);
                        else FpClearIntervalRange(iv, chunkFirstKey, FpBarKeyOf(toCursorUtc.Ticks, iv));

                        // When the chart interval differs from the shared base interval, the base
                        // buffer is cleared the same way, because FpIngestTick is given both
                        // intervals' data.
                        if (iv != 3000000000L)
                        {
                            long chunkFirstBaseKey = chunkFirstKey;
                            try
                            {
                                IHistoryItem chunkFirstTick = chunk[0, SeekOriginHistory.Begin];
                                if (chunkFirstTick != null) chunkFirstBaseKey = FpBarKeyOf(chunkFirstTick.TimeLeft.Ticks, 3000000000L);
                            }
                            catch { }

                            if (firstReq) FpClearIntervalFrom(3000000000L, chunkFirstBaseKey);
                            else FpClearIntervalRange(3000000000L, chunkFirstBaseKey, FpBarKeyOf(toCursorUtc.Ticks, 3000000000L));
                        }
                    }
                    firstReq = false;

                    for (int i = 0; i < n; i++)
                    {
                        IHistoryItem hi = chunk[i, SeekOriginHistory.Begin];
                        if (hi == null) continue;
                        double vol = 0.0;
                        double price = 0.0;
                        int aggInt = 0;
                        DateTime tt = hi.TimeLeft;
                        try
                        {
                            // Trade prints carry volume, price and aggressor side directly. Tick
                            // items and other items only give indexed price and volume, so their
                            // side stays unknown at this point.
                            if (hi is HistoryItemLast hv)
                            {
                                vol = hv.Volume; price = hv.Price;
                                try { aggInt = hv.AggressorFlag == AggressorFlag.Buy ? 1 : (hv.AggressorFlag == AggressorFlag.Sell ? -1 : 0); } catch { aggInt = 0; }
                            }
                            else if (hi is HistoryItemTick ht)
                            {
                                try { price = ht[PriceType.Last]; } catch { }
                                try { vol = ht[PriceType.Volume]; } catch { }
                            }
                            else
                            {
                                try { price = hi[PriceType.Last]; } catch { }
                                if (price <= 0) { try { price = hi[PriceType.Open]; } catch { } }
                                try { vol = hi[PriceType.Volume]; } catch { }
                            }
                        }
                        catch { }

                        if (price <= 0) continue;

                        // Keeps the exchange-reported side, 0 when unknown, for the footprint. The
                        // inferred side below is used only for big-trade buy and sell sums.
                        int aggInt0 = aggInt;
                        // Infers a side from the quote: at or above the ask is a buy, at or below
                        // the bid is a sell, otherwise the side of the mid. For example, bid
                        // 100.00 and ask 100.50 give mid 100.25, so a print at 100.30 counts as a
                        // buy. Without a usable quote, a tick rule compares the price with the
                        // last print, and an unchanged price keeps the last direction.
                        if (aggInt == 0)
                        {
                            try
                            {
                                double bid = hi[PriceType.Bid];
                                double ask = hi[PriceType.Ask];
                                if (bid > 0 && ask > 0 && ask > bid)
                                {
                                    double mid = (bid + ask) * 0.5;
                                    if (price >= ask) aggInt = 1; else if (price <= bid) aggInt = -1;
                                    else if (price > mid) aggInt = 1; else if (price < mid) aggInt = -1;
                                }
                            }
                            catch { }
                            if (aggInt == 0) aggInt = price > lastPrice ? 1 : (price < lastPrice ? -1 : lastDir);
                        }
                        // Only prints with volume move the tick-rule reference, so zero-volume
                        // items cannot flip the inferred direction.
                        if (vol > 0) { lastPrice = price; if (aggInt != 0) lastDir = aggInt; }

                        if (iv > 0 && tk > 0 && vol > 0)
                        {
                            try { FpIngestTick(tt, price, vol, aggInt0, iv, tk); } catch { }
                        }

                        // Tracks the largest raw print size, truncated to int, for the status line
                        // only.
                        if (vol > maxSingleTrade) maxSingleTrade = (int)vol;

                        if (vol > 0 && PtPrintInRange(vol))
                        {
                            // Prints whose time falls in the same FlushIntervalTicks-wide slot
                            // share a bucket. When the slot changes, the finished bucket is passed
                            // to ProcessTrade before the new key is set.
                            long bucketKey = tt.Ticks / scan.FlushIntervalTicks;
                            if (bucketKey != scan.CurrentBucketKey)
                            {
                                ProcessTrade(ref scan);
                                scan.CurrentBucketKey = bucketKey;
                            }
                            scan.TotalVolume += vol;
                            if (aggInt > 0) scan.BuyTotalVolume += vol; else if (aggInt < 0) scan.SellTotalVolume += vol;
                            if (price < scan.LowPrice) scan.LowPrice = price;
                            if (price > scan.HighPrice) scan.HighPrice = price;
                            if (scan.FirstTickTicks == 0) scan.FirstTickTicks = tt.Ticks;
                            // Adds volume times milliseconds since the bucket's first print. For
                            // example, 10 lots printed 250 ms after the first add 2500.
                            scan.WeightedTimeSum += (tt.Ticks - scan.FirstTickTicks) / 10000.0 * vol;
                        }
                    }
                    // Flushes the last open bucket of the chunk, so a candidate never spans two
                    // chunks.
                    ProcessTrade(ref scan);

                    toCursorUtc = chunkFrom;
                    // Outside footprint mode, one pass covers the whole horizon, so the loop ends
                    // here.
                    if (!fpThis || toCursorUtc <= fromUtc) break;
                }

                _ptHistoricalTickDetected = scan.DetectedCount;
                _fpHtickIngestActive = false;
                // The interval is marked as backfilled only if the symbol has not changed during
                // the fetch. A switched symbol therefore still gets its own deep backfill.
                if (FootprintTickEngineEnabled && iv > 0 && string.Equals(Symbol?.Name, symN, StringComparison.Ordinal)) _fpBackfilledInterval = iv;

                _ptHistoricalTickFetched = fetched;
                // Counts and the fetch summary are published only when at least one chunk returned
                // ticks.
                if (nErrLogged && fetched > 0)
                {
                    _ptHistoricalTickStatus = $"{TextResources.TickFetchStatusPrefix()}{fetched}{TextResources.TickDetectedSeparator()}{maxSingleTrade}{TextResources.ValueSeparator()}{scan.MinTotalVolume}{TextResources.TickEventsSuffix()}{scan.DetectedCount}";
                    Interlocked.Add(ref _ptHistoricalEventCount, scan.DetectedCount);
                }
            }
            catch (Exception ex)
            {
                // Releases the ingest hold on failure, so the live fast path is not left blocked.
                _fpHtickIngestActive = false;
                _ptHistoricalTickStatus = TextResources.TickFetchErrorPrefix() + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Loads big-trade events from cached CSV files in the user profile, once per symbol name.
        /// It returns early, without marking the symbol, when there is no bar history or no cache
        /// folder, so a later call retries. Rows older than the oldest loaded bar and timestamps
        /// already present are skipped.
        /// </summary>
        private void LoadHistoricalTicksFromCsv()
        {
            _ptCurrentDiagSource = 5;
            string symName = Symbol?.Name ?? TextResources.DefaultSymbolName();
            if (string.IsNullOrEmpty(symName)) return;

            lock (_ptCacheLock) { if (_ptCsvLoaded.Contains(symName)) return; }
            if (HistoricalData == null || HistoricalData.Count == 0) return;

            DateTime firstBarTime;
            try
            {
                // Index Count - 1 counted from the end is the oldest bar of the loaded history,
                // which sets the lower time limit for CSV rows.
                var firstBar = HistoricalData[HistoricalData.Count - 1, SeekOriginHistory.End] as HistoryItemBar;
                if (firstBar == null) return;
                firstBarTime = firstBar.TimeLeft;
            }
            catch { return; }

            string cacheDir;
            try
            {
                string userProf = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                cacheDir = Path.Combine(userProf, TextResources.DataFolderName(), TextResources.CsvFolderName());
            }
            catch { return; }
            if (!Directory.Exists(cacheDir)) return;

            int minVol = Math.Max(1, PowerTradeMinTotalVolume);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Column 0 holds nanoseconds since the Unix epoch: one .NET tick is 100 ns, hence the
            // factor of 100 here and the division by 100 when parsing. For example, 1 s after the
            // epoch is 10,000,000 ticks and 1,000,000,000 in the file.
            long windowCutoffDativeFilter = (firstBarTime.Ticks - epoch.Ticks) * 100L;

            // Existing events are matched by exact time ticks only, unlike the time, price and
            // volume key used by the deep fetch.
            HashSet<long> seen;
            lock (_powerTradeLock)
            {
                seen = new HashSet<long>();
                foreach (var pe in _powerTradeEvents) seen.Add(pe.Time.Ticks);
            }

            int totalEvents = 0;
            int filesProcessed = 0;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                string pattern = symName + TextResources.CsvFileNamePattern();
                foreach (var path in Directory.GetFiles(cacheDir, pattern))
                {
                    try
                    {
                        var fi = new FileInfo(path);
                        // Files last written more than a day before the oldest bar cannot hold
                        // rows in range, so they are not opened.
                        if (fi.LastWriteTimeUtc < firstBarTime.AddDays(-1)) continue;

                        using (var sr = new StreamReader(path))
                        {
                            // Skips the header row. Every data row needs at least six
                            // comma-separated fields: time, price and volume in the first three,
                            // and the side in the sixth, where a value that does not parse counts
                            // as unknown.
                            string header = sr.ReadLine();
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (string.IsNullOrEmpty(line)) continue;
                                var parts = line.Split(',');
                                if (parts.Length < 6) continue;
                                if (!long.TryParse(parts[0], out long dt)) continue;
                                if (dt < windowCutoffDativeFilter) continue;
                                if (!double.TryParse(parts[1], NumberStyles.Float, inv, out double price)) continue;
                                if (!double.TryParse(parts[2], NumberStyles.Float, inv, out double vol)) continue;
                                if (vol < minVol) continue;
                                if (!int.TryParse(parts[5], out int anInt)) anInt = 0;

                                DateTime tt = epoch.AddTicks(dt / 100L);
                                long ticks = tt.Ticks;
                                if (seen.Contains(ticks)) continue;
                                seen.Add(ticks);

                                // A known side puts the whole volume on one side; an unknown side
                                // splits it evenly. For example, 200 lots with side 0 give Ratio
                                // 100, Bias 100, Strength 0 and Delta4 0.
                                var pe = new PowerTradeEvent
                                {
                                    Time = tt,
                                    Total = price,
                                    Minimum = price,
                                    Maximum = vol,
                                    Delta4 = anInt != 0 ? vol : 0,
                                    Ratio = anInt > 0 ? vol : (anInt == 0 ? vol * 0.5 : 0),
                                    Bias = anInt < 0 ? vol : (anInt == 0 ? vol * 0.5 : 0),
                                    Strength = anInt > 0 ? vol : (anInt < 0 ? -vol : 0.0),
                                    Count = anInt
                                };

                                // Takes the lock once per row rather than around the whole file,
                                // so other readers are not blocked for the length of a large file.
                                lock (_powerTradeLock) { TryAddPowerTradeEventLocked(pe, Symbol?.Name, false, false); }
                                totalEvents++;
                            }
                        }
                        filesProcessed++;
                    }
                    catch { }
                }
            }
            catch { }

            // The symbol is marked loaded even when no rows qualified or the folder listing
            // failed, so the files are not scanned again.
            lock (_ptCacheLock) { _ptCsvLoaded.Add(symName); }
            if (totalEvents > 0)
            {
                _ptHistoricalTickStatus = $"{TextResources.CsvLoadStatusPrefix()}{totalEvents}{TextResources.CsvFilesSeparator()}{filesProcessed}{TextResources.ValueSeparator()}{minVol}";
                Interlocked.Add(ref _ptHistoricalEventCount, totalEvents);
            }
        }

        /// <summary>
        /// Short refresh over the last minutesBack minutes, at least one. Every priced tick with
        /// volume is fed to the footprint buckets before filtering. Only prints that are new by
        /// time, at least the minimum volume, and within PtPrintInRange become single-print events.
        /// </summary>
        private void FetchRecentBigTradesFromTicks(int minutesBack)
        {
            _ptCurrentDiagSource = 8;
            try
            {
                int minVol = Math.Max(1, PowerTradeMinTotalVolume);
                DateTime fromUtc = DateTime.UtcNow.AddMinutes(-Math.Max(1, minutesBack));

                // Footprint mode: ticks always go to the shared base-interval buffer, and to the bar's own
                // interval only when that interval divides the base interval.
                long axDTCK = 0; double txTICK = 0;
                bool syncTickFed = false;
                if (FootprintTickEngineEnabled)
                {
                    try
                    {
                        axDTCK = ComputePtBarIntervalTicks();
                        FpUpdateAnchorOff(axDTCK);
                        txTICK = (Symbol != null && Symbol.TickSize > 0) ? Symbol.TickSize : 0;
                    }
                    catch { }
                    if (axDTCK > 0 && txTICK > 0)
                    {
                        // The bar interval receives the ticks directly only when it is no longer
                        // than the base interval and divides it evenly. For example, an interval
                        // of one third of the base qualifies, but one that leaves a remainder does
                        // not, and its ticks then go only to the base buffer.
                        syncTickFed = axDTCK <= 3000000000L && (3000000000L % axDTCK) == 0;
                        // Starts on a base-interval boundary, so the cleared base bars are
                        // refilled from their first tick.
                        try { fromUtc = new DateTime(FpBarKeyOf(fromUtc.Ticks, 3000000000L), fromUtc.Kind); } catch { }
                    }
                    else axDTCK = 0;
                }

                HistoricalData result = null;
                try
                {
                    // Same three-step fallback as the deep fetch: Last-trade tick aggregation,
                    // then the one-tick period, then an explicit request.
                    result = Symbol.GetHistory(new HistoryAggregationTick(HistoryType.Last), fromUtc, DateTime.UtcNow);
                    if (result == null || result.Count == 0) result = Symbol.GetHistory(Period.TICK1, fromUtc, DateTime.UtcNow);
                    if (result == null || result.Count == 0)
                    {
                        var hp = new HistoryRequestParameters { Symbol = Symbol, Aggregation = new HistoryAggregationTick(HistoryType.Last), FromTime = fromUtc, ToTime = DateTime.UtcNow };
                        result = Symbol.GetHistory(hp);
                    }
                }
                catch { return; }
                if (result == null || result.Count == 0) return;

                int n = result.Count;
                int added = 0;
                long axFPG = axDTCK;
                if (axDTCK > 0)
                {
                    try
                    {
                        IHistoryItem fHi = result[0, SeekOriginHistory.Begin];
                        if (fHi != null)
                        {
                            _fpHtickIngestActive = true;
                            // Clears the footprint from the bar of the first returned tick onward
                            // before re-ingesting, so ticks in this window are not counted twice.
                            FpClearIntervalFrom(3000000000L, FpBarKeyOf(fHi.TimeLeft.Ticks, 3000000000L));
                            if (syncTickFed && axDTCK != 3000000000L) FpClearIntervalFrom(axDTCK, FpBarKeyOf(fHi.TimeLeft.Ticks, axDTCK));
                            if (!syncTickFed) axFPG = 3000000000L;
                        }
                        else axDTCK = 0;
                    }
                    catch { axDTCK = 0; }
                }

                // Only events at or after the window start can collide with these ticks, so the
                // exact-time lookup set holds just those.
                HashSet<long> seen = null;
                lock (_powerTradeLock)
                {
                    seen = new HashSet<long>();
                    foreach (var pe in _powerTradeEvents)
                    {
                        if (pe.Time >= fromUtc) seen.Add(pe.Time.Ticks);
                    }
                }

                for (int i = 0; i < n; i++)
                {
                    IHistoryItem hi = result[i, SeekOriginHistory.Begin];
                    if (hi == null) continue;
                    double vol = 0.0;
                    double price = 0.0;
                    int aggInt = 0;
                    DateTime tt = hi.TimeLeft;
                    try
                    {
                        if (hi is HistoryItemLast hv)
                        {
                            vol = hv.Volume; price = hv.Price;
                            try { aggInt = hv.AggressorFlag == AggressorFlag.Buy ? 1 : (hv.AggressorFlag == AggressorFlag.Sell ? -1 : 0); } catch { aggInt = 0; }
                        }
                        else if (hi is HistoryItemTick ht)
                        {
                            try { price = ht[PriceType.Last]; } catch { }
                            try { vol = ht[PriceType.Volume]; } catch { }
                        }
                        else
                        {
                            try { price = hi[PriceType.Last]; } catch { }
                            if (price <= 0) { try { price = hi[PriceType.Open]; } catch { } }
                            try { vol = hi[PriceType.Volume]; } catch { }
                        }
                    }
                    catch { }

                    if (axDTCK > 0 && vol > 0 && price > 0)
                    {
                        // Receives only the exchange-reported side. The quote-based inference
                        // below happens later and affects only the event fields.
                        try { FpIngestTick(tt, price, vol, aggInt, axFPG, txTICK); } catch { }
                    }

                    // Footprint ingest above already ran, so duplicate or small prints still count
                    // toward footprint volume while adding no event.
                    if (seen.Contains(tt.Ticks)) continue;
                    if (price <= 0 || vol < minVol) continue;

                    if (!PtPrintInRange(vol)) continue;

                    // Unlike the deep fetch, there is no tick-rule fallback here. A print with no
                    // flag and no usable quote keeps side 0 and is split evenly between buy and
                    // sell.
                    if (aggInt == 0)
                    {
                        try
                        {
                            double bid = hi[PriceType.Bid];
                            double ask = hi[PriceType.Ask];
                            if (bid > 0 && ask > 0 && ask > bid)
                            {
                                double mid = (bid + ask) * 0.5;
                                if (price >= ask) aggInt = 1; else if (price <= bid) aggInt = -1;
                                else if (price > mid) aggInt = 1; else if (price < mid) aggInt = -1;
                            }
                        }
                        catch { }
                    }

                    var pe = new PowerTradeEvent
                    {
                        Time = tt,
                        Total = price,
                        Minimum = price,
                        Maximum = vol,
                        Delta4 = aggInt != 0 ? vol : 0,
                        Ratio = aggInt > 0 ? vol : (aggInt == 0 ? vol * 0.5 : 0),
                        Bias = aggInt < 0 ? vol : (aggInt == 0 ? vol * 0.5 : 0),
                        Strength = aggInt > 0 ? vol : (aggInt < 0 ? -vol : 0.0),
                        Count = aggInt
                    };
                    lock (_powerTradeLock) { TryAddPowerTradeEventLocked(pe, Symbol?.Name, false, false); }
                    // Counts every event passed to TryAddPowerTradeEventLocked; its result is not
                    // checked.
                    added++;
                }

                // Released only when footprint ingest ran in this call.
                if (axDTCK > 0) _fpHtickIngestActive = false;
                if (added > 0)
                {
                    Interlocked.Add(ref _ptHistoricalTickDetected, added);
                    _ptHistoricalTickStatus = $"{TextResources.RecentDetectedPrefix()}{added}{TextResources.RecentFetchSeparator()}{minutesBack}{TextResources.RecentStatusSuffix()}";
                }
            }
            catch (Exception ex)
            {
                _fpHtickIngestActive = false;
                _ptHistoricalTickStatus = TextResources.RecentFetchErrorPrefix() + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Stops the licence watch, then detaches the streaming handler and drops the series
        /// reference. Exceptions are swallowed, so calling it when nothing is subscribed is
        /// harmless.
        /// </summary>
        internal void UnsubscribePowerTradesNative()
        {
            PtLicWatch(false);
            try
            {
                if (_ptHistoricalData != null)
                {
                    _ptHistoricalData.NewHistoryItem -= PowerTrades_NewHistoryItem;
                    _ptHistoricalData = null;
                }
                _ptNativeSubscribed = false;
            }
            catch { }
        }

        /// <summary>
        /// Streaming callback: counts the item and stamps the arrival time before forwarding it to
        /// ProcessPowerTradesHistoryItem. Processing errors are swallowed so they do not reach the
        /// code raising the event.
        /// </summary>
        private void PowerTrades_NewHistoryItem(object sender, HistoryEventArgs e)
        {
            Interlocked.Increment(ref _ptStreamingEventCount);
            _ptLastStreamingUtc = DateTime.UtcNow;
            try { ProcessPowerTradesHistoryItem(e.HistoryItem); }
            catch { }
        }

        /// <summary>
        /// Returns a label when the host branding ID is set and differs from the expected one, or
        /// when any name, group or vendor of the symbol's connection starts with a prefix in
        /// _ptPaidConnNames. Returns null otherwise, including when the symbol has no connection
        /// id.
        /// </summary>
        private static string PtPaidFeatureEnv(Symbol s)
        {
            try
            {
                string app = Core.Instance?.BrandingInformation?.ApplicationID;
                if (!string.IsNullOrEmpty(app) && !string.Equals(app, TextResources.BrandedAppId(), StringComparison.OrdinalIgnoreCase)) return TextResources.PaidFeaturePrefix() + app;
            }
            catch { }
            try
            {
                string cid = s?.ConnectionId;
                if (string.IsNullOrEmpty(cid)) return null;
                foreach (Connection c in Core.Instance.Connections.All)
                {
                    if (c == null || !string.Equals(c.Id, cid, StringComparison.Ordinal)) continue;
                    var ci = c.Info;
                    foreach (string v in new[] { ci?.Name, ci?.Group, ci?.VendorName, c.VendorName })
                    {
                        if (string.IsNullOrEmpty(v)) continue;
                        foreach (string p in _ptPaidConnNames)
                            if (v.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return TextResources.PaidConnectionPrefix() + v;
                    }
                    // Only the first connection with a matching id is examined.
                    break;
                }
            }
            catch { }
            return null;
        }

        private void PtLicenceProbe(bool denied) { }
    }
}
