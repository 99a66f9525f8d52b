/*
 * Subscribes this indicator to the symbol's Level 2, last-trade and Level 1 quote events, and
 * turns each incoming print into updates across the microstructure models.
 * EnsureMicroSubscriptions builds the runtime, attaches the handlers and, when at least one of the
 * Level 2 or last-trade feeds attaches, sizes the VPIN, BOCPD and entropy runtimes from the
 * clamped inputs. Each trade then flows through CaptureLastPrint: it is appended to the shared
 * MicroRuntime tape under _msBufLock, and then passed to the PowerTrade, aggression, participant,
 * volume-clock, metaorder, VPIN, entropy, impact and other ingest methods in a fixed order. A
 * lock-guarded log writer that opens on demand records subscription changes, signal context and a
 * once-per-minute heartbeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using TradingPlatform.BusinessLayer;
using System.Threading;
using System.Windows.Forms;
using App.Planning;
using Contracts;
using Model;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        // ═══════════════════════════════════════════════════════════
        // PowerTrade Engine — user inputs
        // ═══════════════════════════════════════════════════════════
        [InputParameter("Engine enabled (tick-based)", 741)]
        public bool PowerTradeEnabled = true;

        /// <summary>
        /// Applies only when PowerTradeEnabled is also true; the check is made per trade in
        /// CaptureLastPrint.
        /// </summary>
        [InputParameter("Detect single-print big trades", 760)]
        public bool PowerTradeSingleTickEnabled = true;

        /// <summary>
        /// This one threshold also marks tape points as big trades, starts big-trade impact
        /// tracking and gates single-print PowerTrade events.
        /// </summary>
        [InputParameter("Single-print big trade min volume", 750, 1, 1000, 1, 0)]
        public double MicroBigTradeThreshold = 10;

        /// <summary>
        /// Passed to ClassifyAggressorFallback only when the trade's own aggressor flag gives
        /// neither buy nor sell.
        /// </summary>
        [InputParameter("Aggressor mode", 857, variants: new object[]
        {
            "BidAsk", 0, "Tick", 1, "Adaptive", 2
        })]
        public int AggressorMode = 2;

        // ═══════════════════════════════════════════════════════════
        // Microstructure Signal — VPIN / BOCPD / entropy
        // Values flow into EnsureVpinRuntime / EnsureBocpdRuntime /
        // EnsureEntropyRuntime when the subscriptions are attached.
        // ═══════════════════════════════════════════════════════════
        [InputParameter("VPIN bucket size (contracts per volume bucket)", 456, 100, 2000, 50, 0)]
        public int VpinBucketSize = 300;

        /// <summary>
        /// Clamped to 10..200 before use, together with the bucket size above, which is clamped to
        /// 100..2000.
        /// </summary>
        [InputParameter("VPIN window buckets (N rolling buckets for VPIN calc)", 457, 10, 200, 10, 0)]
        public int VpinWindowBuckets = 50;

        /// <summary>
        /// Clamped to 0.001..0.05 when the BOCPD runtime is built.
        /// </summary>
        [InputParameter("BOCPD hazard rate (prior probability of changepoint per observation)", 458, 0.001, 0.05, 0.001, 3)]
        public double BocpdHazardRate = 0.03;

        // BOCPD multi-scale: dual hazard (slow + fast) for cross-confirmation.
        [InputParameter("BOCPD multi-scale (dual hazard rate slow+fast cross-confirmation)", 608)]
        public bool BocpdMultiScaleEnabled = false;

        /// <summary>
        /// Only used when BocpdMultiScaleEnabled is true, and clamped to 0.010..0.100 first.
        /// </summary>
        [InputParameter("BOCPD fast hazard rate (high-frequency micro burst detection, ~1/25 buckets)", 609, 0.010, 0.100, 0.005, 3)]
        public double BocpdHazardRateFast = 0.040;

        /// <summary>
        /// Clamped to 20..500 before it sizes the entropy runtime.
        /// </summary>
        [InputParameter("Entropy window size (tick observations for Shannon entropy)", 463, 20, 500, 10, 0)]
        public int EntropyWindowSize = 50;

        /// <summary>
        /// One counter per session index from MarketClassifier.GetSession; session indices outside
        /// 0..2 are not counted.
        /// </summary>
        internal int[] ParticipantSessionCounts = new int[3];
        /// <summary>
        /// Keyed by trade price rounded to two decimals; each array holds retail, professional and
        /// institutional counts in slots 0, 1 and 2.
        /// </summary>
        internal Dictionary<double, int[]> ParticipantBinCounts = new();
        /// <summary>
        /// Records bin keys in insertion order so the oldest-created bin can be evicted once the
        /// dictionary holds 2000 entries.
        /// </summary>
        internal Queue<double> ParticipantBinFifo = new();
        /// <summary>
        /// UtcNow tick stamps of the last tape and book trims, read and written through Interlocked
        /// so the 5-second throttle works across threads.
        /// </summary>
        private long _lastTrimTapeTicks;
        private long _lastTrimBookTicks;

        /// <summary>
        /// Guards both opening and writing of _microLogWriter, so a close cannot interleave with a
        /// write.
        /// </summary>
        private readonly object _microLogLock = new object();
        private System.IO.StreamWriter _microLogWriter;
        private bool _domActive, _bigTradeTracking;
        private double _bigTradePrice, _bigTradeImpactTotal, _bigTradeImpactPerm, _lastSigma15min, _lastVolume15min;
        private int _bigTradeBarCount;
        internal int ParticipantRetailCount, ParticipantProfessionalCount, ParticipantInstitutionalCount;
        /// <summary>
        /// Static, so one value is shared by every instance; it is set to 7 just before a
        /// single-print event is offered to the PowerTrade store.
        /// </summary>
        internal static byte _ptCurrentDiagSource;

        /// <summary>
        /// Writes a close banner in local time, then disposes the writer; clearing the field lets
        /// the next MicroLogWrite open a fresh one.
        /// </summary>
        private void MicroLogClose()
        {
            lock (_microLogLock)
            {
                if (_microLogWriter != null)
                {
                    // Each step has its own catch so a failed banner write still lets the writer
                    // be disposed and cleared.
                    try { _microLogWriter.WriteLine($"===== SESSION CLOSE {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n"); } catch { }
                    try { _microLogWriter.Dispose(); } catch { }
                    _microLogWriter = null;
                }
            }
        }

        /// <summary>
        /// Opens the log on first use through MicroLogEnsureOpen; a failed write is swallowed so
        /// logging never interrupts market-data handling.
        /// </summary>
        private void MicroLogWrite(string message)
        {
            lock (_microLogLock)
            {
                MicroLogEnsureOpen();
                try { _microLogWriter?.WriteLine(message); } catch { }
            }
        }

        private DateTime _microLogLastHeartbeat = DateTime.MinValue;

        /// <summary>
        /// Throttled to one line per 60 seconds of UTC time; because the stamp starts at MinValue,
        /// the first call always writes.
        /// </summary>
        private void MicroLogHeartbeat()
        {
            var now = DateTime.UtcNow;
            if ((now - _microLogLastHeartbeat).TotalSeconds < 60) return;
            _microLogLastHeartbeat = now;
            // Both counts fall back to 0 while the runtime or its collections are still null.
            int tapeCount = MicroRuntime?.Points?.Count ?? 0;
            int bookCount = MicroRuntime?.Bars?.Count ?? 0;
            string hmmState = HmmGetMostLikelyState().ToString();
            double probN = HmmGetProbNormal(), probS = HmmGetProbStress(), probC = HmmGetProbCrisis();
            double omega = OmegaGetCurrent(), lambda = LambdaGetCurrent();
            int metaDir = MetaorderGetActiveDirection();
            bool metaLarge = MetaorderIsLargeDuration();
            int vcBars = VolumeClockGetCompletedBarCount(), vcIdx = VolumeClockGetTradeTimeIndex();
            MicroLogWrite($"HEARTBEAT | Tape={tapeCount} Book={bookCount} | HMM={hmmState}(N={probN:F2} S={probS:F2} C={probC:F2}) | Omega={omega:F4} Lambda={lambda:F8} | Metaorder=dir{metaDir} large={metaLarge} | VC bars={vcBars} idx={vcIdx}");
        }

        /// <summary>
        /// Writes a multi-line block for one signal; when the context is not ready, only the header
        /// and a not-ready note are written.
        /// </summary>
        private void MicroLogSignalContext(IndicatorSettingsState ctx, int signalDirection, bool isCounter)
        {
            // Positive direction means LONG, negative SHORT and zero NONE.
            string dirStr = signalDirection > 0 ? "LONG" : signalDirection < 0 ? "SHORT" : "NONE";
            MicroLogWrite($"\n--- SIGNAL GENERATED | Direction={dirStr}{(isCounter ? " COUNTER" : "")} | Ready={ctx.MicrostructureReady}");
            if (!ctx.MicrostructureReady) { MicroLogWrite("  (Microstructure not ready - no signal)"); return; }

            MicroLogWrite($"  Scores: Final={ctx.FinalScore:F4} Micro={ctx.MicrostructureScore:F4} Quote={ctx.SignedQuoteScore:F4} | HMM={HmmGetMostLikelyState()}");
            MicroLogWrite($"  Omega={ctx.Omega:F4} Lambda={ctx.Lambda:F8} | Impact ready={ctx.ImpactReady}");
            MicroLogWrite($"  Metaorder: status={ctx.MetaorderStatus} large={ctx.MetaorderIsLargeMeta}");
            MicroLogWrite($"  OFI: fwd={ctx.OFIForwardScore:F3} bwd={ctx.OFIBackwardScore:F3} n={ctx.OFISampleCount}");
            MicroLogWrite($"  VPIN: current={ctx.CurrentVPIN:F6}");
            MicroLogWrite($"  Absorption={ctx.Absorption} Regime={ctx.Regime}");
            // Reads .Value on both pressures directly, so the context must carry both.
            MicroLogWrite($"  Pressure: buy={ctx.BuyPressure.Value:F4} sell={ctx.SellPressure.Value:F4}");
            MicroLogWrite($"  Marker={ctx.Marker} Entropy={ctx.Entropy:F4}");
            MicroLogWrite($"  Signal={ctx.Signal} Exit={ctx.Exit}");
        }

        /// <summary>Attaches the symbol microstructure callbacks.
        /// Returns true if the symbol callbacks were successfully attached.</summary>
        internal bool TryEnableMicrostructureSubscriptions()
        {
            // Any exception while attaching is reported as false instead of reaching the caller.
            try
            {
                EnsureMicroSubscriptions();
                return MicroSubscriptionsReady;
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates the shared tape/book cache only when missing and then asks each sub-model to
        /// make sure its runtime exists; it is safe to call on every trade.
        /// </summary>
        internal void EnsureMicroRuntime()
        {
            if (MicroRuntime == null) MicroRuntime = new SeriesCache();
            EnsureVolumeClockRuntime();
            EnsureMetaorderRuntime();
            EnsureOmegaRuntime();
            EnsureBounceRuntime();
            EnsureLambdaRuntime();
            EnsureHmmRuntime();
        }

        /// <summary>
        /// Clears the cache in place under the same lock that tape writers use, then resets each
        /// sub-model and closes the log; event handlers stay attached.
        /// </summary>
        internal void ResetMicroRuntime()
        {
            if (MicroRuntime == null)
                MicroRuntime = new SeriesCache();
            else
            {
                lock (_msBufLock)
                    MicroRuntime.Clear();
            }

            ResetVolumeClockRuntime();
            ResetMetaorderRuntime();
            ResetOmegaRuntime();
            ResetBounceRuntime();
            ResetLambdaRuntime();
            ResetHmmRuntime();
            // Subscriptions are left untouched here.
            MicroLogClose();
        }

        /// <summary>
        /// Marked as attempted before any early return, so callers can tell a call was made even
        /// when no symbol was present.
        /// </summary>
        internal void EnsureMicroSubscriptions()
        {
            MicroSubscriptionAttempted = true;

            // Once ready, repeated calls do nothing; ReleaseMicroSubscriptions clears the flag so
            // that a later call attaches again.
            if (MicroSubscriptionsReady)
                return;

            if (Symbol == null)
                return;

            EnsureMicroRuntime();

            bool anyAttached = false;
            // Both per-feed flags start false and are set only when their own += succeeds, so they
            // show the outcome of this attempt alone.
            MicroLevel2AttachSucceeded = false;
            MicroLastAttachSucceeded = false;

            // Removing each handler before adding it keeps a second attach from subscribing the
            // same handler twice, which would deliver every event twice.
            try { Symbol.NewLevel2 -= Symbol_NewLevel2Handler; } catch { }
            try { Symbol.NewLast -= Symbol_NewLastHandler; } catch { }
            try { Symbol.NewQuote -= Symbol_NewQuoteHandler; } catch { }

            try
            {
                Symbol.NewLevel2 += Symbol_NewLevel2Handler;
                anyAttached = true;
                MicroLevel2AttachSucceeded = true;
            }
            catch { }

            try
            {
                Symbol.NewLast += Symbol_NewLastHandler;
                anyAttached = true;
                MicroLastAttachSucceeded = true;
            }
            catch { }

            // NewQuote callback captures bid/ask directly from the Quote object.
            try
            {
                Symbol.NewQuote += Symbol_NewQuoteHandler;
            }
            catch { }

            MicroSubscriptionsReady = anyAttached;

            MicroLogWrite($"EnsureMicroSubscriptions | subscriptionsReady={anyAttached} | L2Attach={MicroLevel2AttachSucceeded} | LastAttach={MicroLastAttachSucceeded} | symbol={Symbol?.Name}");

            // The signal runtimes are set up only when at least one feed attached, and each input
            // is clamped to its declared range; for example, a bucket size of 5000 becomes 2000
            // and a window of 5 becomes 10.
            if (anyAttached)
            {
                EnsureVpinRuntime(Math.Max(100, Math.Min(2000, VpinBucketSize)), Math.Max(10, Math.Min(200, VpinWindowBuckets)));
                EnsureBocpdRuntime(Math.Max(0.001, Math.Min(0.05, BocpdHazardRate)));
                // The fast-hazard BOCPD runtime is only created when the multi-scale input is on;
                // otherwise only the slow one exists.
                if (BocpdMultiScaleEnabled)
                {
                    EnsureBocpdRuntimeFast(Math.Max(0.010, Math.Min(0.100, BocpdHazardRateFast)));
                }
                EnsureEntropyRuntime(Math.Max(20, Math.Min(500, EntropyWindowSize)));
            }
        }

        /// <summary>Detaches the symbol microstructure callbacks without resetting the runtime.</summary>
        internal void ReleaseMicroSubscriptions()
        {
            // The flags below are cleared even without a symbol, so the next
            // EnsureMicroSubscriptions call will try to attach again.
            if (Symbol != null)
            {
                try { Symbol.NewLevel2 -= Symbol_NewLevel2Handler; } catch { }
                try { Symbol.NewLast -= Symbol_NewLastHandler; } catch { }
                try { Symbol.NewQuote -= Symbol_NewQuoteHandler; } catch { }
            }
            MicroSubscriptionsReady = false;
            MicroLevel2AttachSucceeded = false;
            MicroLastAttachSucceeded = false;
        }

        /// <summary>Unsubscribe + reset runtime + resubscribe.</summary>
        internal void ReinitializeMicroSubscriptions()
        {
            // Detaching first keeps callbacks from writing into the cache while it is reset;
            // attaching last rebuilds the runtimes on empty state.
            ReleaseMicroSubscriptions();
            ResetMicroRuntime();
            EnsureMicroSubscriptions();
        }

        /// <summary>
        /// Book updates feed the DOM model only while it is active, and its exceptions are
        /// swallowed; the book snapshot is captured for every update.
        /// </summary>
        private void Symbol_NewLevel2Handler(Symbol symbol, Level2Quote level2, DOMQuote dom)
        {
            if (symbol == null)
                return;

            if (_domActive)
            {
                try { DomIngestL2(symbol, level2); } catch { /* never propagate to host */ }
            }

            CaptureBookSnapshot(symbol, dom);
        }

        private void Symbol_NewLastHandler(Symbol symbol, Last last)
        {
            if (symbol == null)
                return;

            CaptureLastPrint(symbol, last);
        }

        // ────────────── Level1 quote callback
        // Captures bid/ask directly from the Quote object.
        private void Symbol_NewQuoteHandler(Symbol symbol, Quote quote)
        {
            // Quotes are logged only while live tick capture is on and not restricted to trades
            // only.
            if (symbol == null || quote == null) return;
            if (!LiveTickCaptureEnabled) return;
            if (LiveTickCaptureTicksOnly) return;
            try
            {
                DateTime nowUtc = DateTime.UtcNow;
                int bidDir = 0, askDir = 0;
                // Direction as 1 / -1.
                try
                {
                    // The direction comes from the enum name by case-insensitive substring match:
                    // a name containing PlusTick gives 1, one containing MinusTick gives -1,
                    // anything else or an exception leaves 0.
                    string d = quote.BidTickDirection.ToString();
                    if (d.IndexOf("PlusTick",  StringComparison.OrdinalIgnoreCase) >= 0) bidDir = 1;
                    else if (d.IndexOf("MinusTick", StringComparison.OrdinalIgnoreCase) >= 0) bidDir = -1;
                }
                catch { }
                try
                {
                    string d = quote.AskTickDirection.ToString();
                    if (d.IndexOf("PlusTick",  StringComparison.OrdinalIgnoreCase) >= 0) askDir = 1;
                    else if (d.IndexOf("MinusTick", StringComparison.OrdinalIgnoreCase) >= 0) askDir = -1;
                }
                catch { }
                // A null symbol name is logged as an empty string.
                LogQuoteLine(symbol.Name ?? "", nowUtc, quote.Bid, quote.BidSize, quote.Ask, quote.AskSize, bidDir, askDir);
                TryLogSessionMeta(symbol, nowUtc);
            }
            catch { }
        }

        /// <summary>Emits per-session symbol metadata (tick size, scales, connection, expiry, currency).</summary>
        private static void TryLogSessionMeta(Symbol symbol, DateTime nowUtc)
        {
            // Each property is read in its own try, so a property that throws leaves its default
            // of 0 or an empty string and the rest are still logged.
            if (symbol == null) return;
            try
            {
                double tickSize = 0.0, priceScale = 0.0, sizeScale = 0.0;
                try { tickSize = symbol.TickSize; } catch { }
                try { priceScale = symbol.LotSize; } catch { }
                try { sizeScale = symbol.LotSize; } catch { }
                string assetId = "";
                try { assetId = symbol.ConnectionId ?? ""; } catch { }
                string expiry = "";
                try { expiry = symbol.ExpirationDate.ToString("yyyy-MM-dd"); } catch { }
                string currencyCode = "";
                try { currencyCode = symbol.QuotingCurrency?.Name ?? ""; } catch { }
                // The callee's name suggests it writes only the first time per symbol, so calling
                // it on every quote and trade is expected.
                LogSessionMetaIfNew(symbol.Name ?? "", nowUtc, assetId, expiry, tickSize, priceScale, sizeScale, currencyCode);
            }
            catch { }
        }

        /// <summary>Trim tape buffer to keep the last 16 minutes only (memory guard).</summary>
        internal void TrimMicroTape()
        {
            // Throttled by UtcNow ticks: 50,000,000 ticks of 100 ns is 5 seconds, so calls within
            // 5 s of the last trim return at once.
            if (MicroRuntime == null) return;

            // throttle trim to once per 5 seconds
            long trimNowTicks = DateTime.UtcNow.Ticks;
            long lastTrimTicks = System.Threading.Interlocked.Read(ref _lastTrimTapeTicks);
            if ((trimNowTicks - lastTrimTicks) < 50000000L) return;
            System.Threading.Interlocked.Exchange(ref _lastTrimTapeTicks, trimNowTicks);

            // 960 seconds is 16 minutes; tape points stamped earlier than that are pruned under
            // the tape lock.
            var cutoff = DateTime.UtcNow.AddSeconds(-960); // 16 min
            lock (_msBufLock)
            {
                MicroRuntime.PruneBefore(cutoff);
            }
        }

        /// <summary>Trim book buffer to keep the last 16 minutes only (memory guard).</summary>
        internal void TrimMicroBook()
        {
            // Same 5-second throttle and 16-minute cutoff as the tape trim, but with its own stamp
            // and pruning book bars instead of tape points.
            if (MicroRuntime == null) return;

            // throttle trim to once per 5 seconds
            long trimNowTicks = DateTime.UtcNow.Ticks;
            long lastTrimTicks = System.Threading.Interlocked.Read(ref _lastTrimBookTicks);
            if ((trimNowTicks - lastTrimTicks) < 50000000L) return;
            System.Threading.Interlocked.Exchange(ref _lastTrimBookTicks, trimNowTicks);

            var cutoff = DateTime.UtcNow.AddSeconds(-960);
            lock (_msBufLock)
            {
                MicroRuntime.PruneBarsBefore(cutoff);
            }
        }

        /// <summary>
        /// Runs on each last-trade event: it resolves price, size and aggressor side, stores the
        /// print, then feeds every downstream model in a fixed order and finally trims and logs.
        /// </summary>
        private void CaptureLastPrint(Symbol symbol, Last last)
        {
            EnsureMicroRuntime();

            DateTime nowUtc = DateTime.UtcNow;

            double price = 0;
            double size = 0;

            // The symbol's current last price and size are the fallback; positive values from the
            // Last object replace them.
            try { price = symbol.Last; } catch { }
            try { size = symbol.LastSize; } catch { }

            if (last != null)
            {
                try
                {
                    if (last.Price > 0)
                        price = last.Price;
                }
                catch { }

                try
                {
                    if (last.Size > 0)
                        size = last.Size;
                }
                catch { }
            }

            // A print with no positive price or size is dropped before it reaches any model or
            // log.
            if (price <= 0 || size <= 0)
                return;

            int aggressor = 0;
            if (last != null)
            {
                try
                {
                    // The side comes from the aggressor flag's name: a name containing Buy gives
                    // 1, Sell gives -1, otherwise 0.
                    string flag = last.AggressorFlag.ToString();
                    if (flag.IndexOf("Buy", StringComparison.OrdinalIgnoreCase) >= 0)
                        aggressor = 1;
                    else if (flag.IndexOf("Sell", StringComparison.OrdinalIgnoreCase) >= 0)
                        aggressor = -1;
                }
                catch
                {
                    aggressor = 0;
                }
            }

            // cache bid/ask for the tick capture and aggression bucket below
            double cachedBid = 0, cachedAsk = 0;
            try { cachedBid = symbol.Bid; } catch { }
            try { cachedAsk = symbol.Ask; } catch { }

            // Keeps the market-data side before any fallback, so PowerTrade can tell a reported
            // side from an inferred one.
            int rawAggressorFromMarketData = aggressor;
            // Bid/ask or tick inference is tried only when the feed gave no side; if it throws,
            // the aggressor stays 0.
            if (aggressor == 0)
            {
                try
                {
                    aggressor = ClassifyAggressorFallback(price, cachedBid, cachedAsk, AggressorMode);
                }
                catch { }
            }

            // ── Forward trade print to DOM impact model ──
            if (_domActive)
            {
                try
                {
                    DomIngestPrint(nowUtc, price, size, aggressor);
                }
                catch { /* never propagate */ }
            }

            // The tape reuses generic PricePoint fields: Value holds the trade price, Price the
            // size, Count the signed side and IsValid whether the size reaches the big-trade
            // threshold.
            var tapePoint = new PricePoint
            {
                Time = nowUtc,
                Value = price,
                Price = size,
                Count = aggressor,
                IsValid = size >= MicroBigTradeThreshold
            };

            lock (_msBufLock)
            {
                MicroRuntime.Points.Add(tapePoint);
            }
            // This assignment is made outside _msBufLock, unlike the Add above.
            MicroRuntime.OldestTime = nowUtc;
            MicroTapeCaptureCount++;

            // ══════════════════════════════════════════════════════
            // PowerTrade Tick Pipeline — intercept trades for pattern analysis
            // ══════════════════════════════════════════════════════
            try
            {
                // Receives both the final and the raw aggressor; a failure here does not stop the
                // later steps.
                ProcessPowerTradeTick(nowUtc, price, size, aggressor, rawAggressorFromMarketData);
            }
            catch { }

            try
            {
                FeedAggressionBucket(nowUtc, price, size, aggressor, cachedBid, cachedAsk);
            }
            catch { }

            try
            {
                // A single-print event needs the engine and single-tick detection on, a size at or
                // above the threshold, and server mode not active.
                if (PowerTradeEnabled && PowerTradeSingleTickEnabled && size >= MicroBigTradeThreshold
                    && !_serverModeActive) // skip merged-engine ingest in client mode
                {
                    // Volume is split by side: a 20-lot sell gives Ratio 0, Bias 20 and Strength
                    // -20, while a 20-lot with unknown side gives Ratio 10, Bias 10 and Strength
                    // 0.
                    var manualTrade = new PowerTradeEvent
                    {
                        Label = Symbol?.Name,
                        Time = nowUtc,
                        Total = price,
                        Minimum = price,
                        Maximum = size,
                        Ratio = aggressor > 0 ? size : aggressor == 0 ? size * 0.5 : 0,
                        Bias = aggressor < 0 ? size : aggressor == 0 ? size * 0.5 : 0,
                        Strength = aggressor > 0 ? size : aggressor < 0 ? -size : 0,
                        Count = aggressor
                    };

                    lock (_powerTradeLock)
                    {
                        // The source tag and the add happen under one lock; the manual-detect
                        // counter rises only when the store accepts the event.
                        _ptCurrentDiagSource = 7; // MANUAL_DETECT
                        if (TryAddPowerTradeEventLocked(manualTrade, Symbol?.Name))
                            System.Threading.Interlocked.Increment(ref _ptManualDetectCount);
                    }
                }
            }
            catch { }

            int aggressorFlag = 0;
            // The tick line is written only while live tick capture is on; its extra flag comes
            // from the tick-direction name, with any exception leaving 0.
            if (LiveTickCaptureEnabled)
            {
                aggressorFlag = 0;
                if (last != null)
                {
                    try
                    {
                        string tickDir = last.TickDirection.ToString();
                        if (tickDir.IndexOf("PlusTick",  StringComparison.OrdinalIgnoreCase) >= 0)        aggressorFlag =  1;
                        else if (tickDir.IndexOf("MinusTick", StringComparison.OrdinalIgnoreCase) >= 0)   aggressorFlag = -1;
                        else if (tickDir.IndexOf("ZeroPlusTick", StringComparison.OrdinalIgnoreCase) >= 0) aggressorFlag =  2;
                        else if (tickDir.IndexOf("ZeroMinusTick", StringComparison.OrdinalIgnoreCase) >= 0) aggressorFlag = -2;
                    }
                    catch { aggressorFlag = 0; }
                }
                LogTickLine(symbol?.Name ?? "", nowUtc, price, size, cachedBid, cachedAsk, aggressor, aggressorFlag);
                // emit session metadata on first trade per symbol
                TryLogSessionMeta(symbol, nowUtc);
            }

            // Participant counts are kept for every trade, whether or not live capture is on.
            var participant = MarketClassifier.ClassifyBucket(size);
            if (participant == ParticipantClass.Retail)
                ParticipantRetailCount++;
            else if (participant == ParticipantClass.Professional)
                ParticipantProfessionalCount++;
            else if (participant == ParticipantClass.Institutional)
                ParticipantInstitutionalCount++;

            // Session is determined from local time, and the index is range-checked against the
            // three-slot array.
            var session = MarketClassifier.GetSession(nowUtc.ToLocalTime());
            int sessionIdx = (int)session;
            if (sessionIdx >= 0 && sessionIdx < ParticipantSessionCounts.Length)
                ParticipantSessionCounts[sessionIdx]++;

            if (participant != ParticipantClass.Unknown)
            {
                // Prices are rounded to two decimals, so 4321.257 and 4321.263 share the bin
                // 4321.26.
                double roundedPrice = Math.Round(price, 2);
                if (!ParticipantBinCounts.TryGetValue(roundedPrice, out var pb))
                {
                    // At 2000 bins the earliest-created price is evicted before the new bin is
                    // added, so the count stays at 2000 at most.
                    if (ParticipantBinCounts.Count >= 2000)
                    {
                        double remove = ParticipantBinFifo.Dequeue();
                        ParticipantBinCounts.Remove(remove);
                    }
                    pb = new int[3];
                    ParticipantBinCounts[roundedPrice] = pb;
                    ParticipantBinFifo.Enqueue(roundedPrice);
                }

                if (participant == ParticipantClass.Retail) pb[0]++;
                else if (participant == ParticipantClass.Professional) pb[1]++;
                else if (participant == ParticipantClass.Institutional) pb[2]++;
            }

            // The volume clock is fed before its index is read, so the index already reflects this
            // trade; one is then subtracted from it.
            OmegaIngestTrade(size);

            VolumeClockIngestTrade(price, size, aggressor, nowUtc);

            int vcCurIdx = VolumeClockGetTradeTimeIndex() - 1;
            MetaorderIngestTrade(price, size, aggressor, nowUtc, vcCurIdx, _lastSigma15min, _lastVolume15min);
            VpinIngestTrade(size, aggressor, nowUtc);
            PricePoint tpLast;
            PricePoint tpPrev;
            // The tape already holds this trade, so tpPrev is the print before it; with a previous
            // price of 100.25 and a current one of 100.50, dP is 0.25.
            if (TapeLast2(out tpLast, out tpPrev))
            {
                double dP = price - tpPrev.Value;
                EntropyIngestPriceChange(dP);
                BounceIngestPriceChange(dP);
                LambdaIngestTrade(dP, size, aggressor);
            }

            // These models are fed on every trade, including the first one, which has no price
            // change.
            HurstIngestSign(aggressor);
            PropagatorIngestTrade(aggressor, size, price);
            MultiImbalanceIngestTrade(size, aggressor, nowUtc);
            // Mid-price ingest is skipped until at least one book bar exists, and it receives that
            // bar's Close and Open.
            var bookPrev = BookLast();
            if (bookPrev != null)
                MidPriceIngestTrade(price, bookPrev.Close, bookPrev.Open);

            // Big-trade impact tracking
            if (size >= MicroBigTradeThreshold && !_bigTradeTracking)
            {
                _bigTradePrice = price;
                _bigTradeImpactTotal = 0;
                _bigTradeBarCount = 0;
                _bigTradeTracking = true;
            }
            if (_bigTradeTracking)
            {
                _bigTradeBarCount++;
                double absDiff = Math.Abs(price - _bigTradePrice);
                // The total impact is the largest price distance from the anchor seen in the first
                // 5 trades; the permanent impact is the distance at the 50th trade, which also
                // ends tracking.
                if (_bigTradeBarCount <= 5)
                    _bigTradeImpactTotal = Math.Max(_bigTradeImpactTotal, absDiff);
                if (_bigTradeBarCount >= 50)
                {
                    _bigTradeImpactPerm = absDiff;
                    _bigTradeTracking = false;
                }
            }

            // Both calls limit themselves, to once per 5 seconds and once per 60 seconds, so
            // calling them on every trade is cheap.
            TrimMicroTape();
            MicroLogHeartbeat();
        }
    }
}
