/*
 * Holds the per-instance state records of Indicator18 as nested classes, and most of them are
 * plain field or accessor holders that other code fills and reads. The few with logic manage
 * storage or compute a value. DomFlowSnapshot and DomLadderRows grow their arrays only when a
 * larger size is requested, and they discard old contents when they do. OpeningRangeWindow scales
 * its high-low range by a reference size. BarScale sums snapshot depth into fixed-size tick
 * groups, keeps each group's largest sum and hands those maxima to a LevelSelector. BarScale
 * throttles its recalculation by time and resets the selector when the snapshot object or group
 * size changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using App.Licensing;
using Contracts;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        private sealed partial class BacktestDiagnostics
        {
            /// <summary>
            /// Each string field starts as an empty string rather than null, so a getter returns a
            /// non-null value until a setter stores something else.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string summary = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string status = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string detail = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string text = string.Empty;

            /// <summary>
            /// The get_/set_ pairs are plain accessors with no checks: a null string is stored as
            /// given, and a negative count is kept unchanged.
            /// </summary>
            public string get_Summary()
            {
                return summary;
            }

            public void set_Summary(string value)
            {
                summary = value;
            }

            public bool get_IsDirty()
            {
                return isDirty;
            }

            public void set_IsDirty(bool value)
            {
                isDirty = value;
            }

            public int get_PendingCount()
            {
                return pendingCount;
            }

            public void set_PendingCount(int value)
            {
                pendingCount = value;
            }

            public int get_RetryCount()
            {
                return retryCount;
            }

            public void set_RetryCount(int value)
            {
                retryCount = value;
            }

            public string get_Status()
            {
                return status;
            }

            public void set_Status(string value)
            {
                status = value;
            }

            public bool get_IsReady()
            {
                return isReady;
            }

            public void set_IsReady(bool value)
            {
                isReady = value;
            }

            public string get_Detail()
            {
                return detail;
            }

            public void set_Detail(string value)
            {
                detail = value;
            }

            public bool get_IsClosed()
            {
                return isClosed;
            }

            public void set_IsClosed(bool value)
            {
                isClosed = value;
            }
        }

        /// <summary>
        /// Describes one trading day's opening range for a symbol as a span of bar indices plus a
        /// running high and low. A NaN high or low means no price has been recorded yet.
        /// </summary>
        internal sealed class OpeningRangeWindow
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string session = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private DateTime date;

            /// <summary>
            /// Both indices default to 0 and IsComplete to false, so a new window reports bar 0 as
            /// its start and end until they are set.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int startIndex;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int endIndex;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double high = double.NaN;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double low = double.NaN;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool isComplete;

            /// <summary>
            /// Symbol reads and writes the field named session, and TradingDay reads and writes
            /// date; none of the setters validate their input.
            /// </summary>
            public string Symbol
            {
                get { return session; }
                set { session = value; }
            }

            public DateTime TradingDay
            {
                get { return date; }
                set { date = value; }
            }

            public int StartBarIndex
            {
                get { return startIndex; }
                set { startIndex = value; }
            }

            public int EndBarIndex
            {
                get { return endIndex; }
                set { endIndex = value; }
            }

            public double RunningHigh
            {
                get { return high; }
                set { high = value; }
            }

            public double RunningLow
            {
                get { return low; }
                set { low = value; }
            }

            public bool IsComplete
            {
                get { return isComplete; }
                set { isComplete = value; }
            }

            /// <summary>
            /// NaN until both high and low are set, because RunningHigh and RunningLow start as NaN.
            /// With high 105 and low 100 the range is 5.
            /// </summary>
            public double Range => RunningHigh - RunningLow;

            /// <summary>
            /// The range in units of reference (the box in ticks for a tick size). A reference of
            /// zero, a negative reference or NaN returns 0 instead of dividing. A range of 5
            /// against a reference of 10 gives 0.5. While the range is still NaN, a positive
            /// reference yields NaN.
            /// </summary>
            public double Box(double reference)
            {
                return (reference > 0.0) ? (Range / reference) : 0.0;
            }
        }

        /// <summary>
        /// Keeps one record in eight backing fields, and reaches the same storage through three
        /// routes: the get_/set_ methods, the named properties and the short-named methods. A write
        /// through any route is visible through the others.
        /// </summary>
        private sealed class ClusterItem
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string name = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string category = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string side = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string label = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string note = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private DateTime time;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double price;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double volume;

            /// <summary>
            /// Plain accessors over the backing fields; a null string is stored as given.
            /// </summary>
            public string get_Name()
            {
                return name;
            }

            public void set_Name(string value)
            {
                name = value;
            }

            public string get_Category()
            {
                return category;
            }

            public void set_Category(string value)
            {
                category = value;
            }

            public string get_Side()
            {
                return side;
            }

            public void set_Side(string value)
            {
                side = value;
            }

            public string get_Label()
            {
                return label;
            }

            public void set_Label(string value)
            {
                label = value;
            }

            public string get_Note()
            {
                return note;
            }

            public void set_Note(string value)
            {
                note = value;
            }

            public DateTime get_Time()
            {
                return time;
            }

            public void set_Time(DateTime value)
            {
                time = value;
            }

            public double get_Price()
            {
                return price;
            }

            public void set_Price(double value)
            {
                price = value;
            }

            public double get_Volume()
            {
                return volume;
            }

            public void set_Volume(double value)
            {
                volume = value;
            }

            // name/category/side/label/note hold the veto reason, audit mode, subtype and the 5-min and
            // 1-min tags; time the entry time; price the P&L in money and volume in ticks.
            public string VetoReason { get => name; set => name = value; }
            /// <summary>
            /// AuditEntryMode is another name for category, the same field that AuditMode() reads
            /// and a(string) writes.
            /// </summary>
            public string AuditEntryMode { get => category; set => category = value; }
            public DateTime SessionDate { get => time; set => time = value; }
            /// <summary>
            /// The nullable setters store null as 0, and the getters never return null. Writing
            /// null to SimulatedPnl therefore reads back as 0.0 with HasValue true.
            /// </summary>
            public double? SimulatedPnl { get => price; set => price = value ?? 0d; }
            public double? SimulatedPnlTicks { get => volume; set => volume = value ?? 0d; }
            /// <summary>
            /// These auto-properties have their own storage and are not tied to the eight backing
            /// fields. They stay null until assigned.
            /// </summary>
            public string Direction { get; set; }
            public string OutcomeStatus { get; set; }
            public string StrategyTag { get; set; }
            public string RegimeStatus { get; set; }
            public string FormationPhase { get; set; }
            public string TagType { get; set; }
            public string TagValue { get; set; }
            /// <summary>
            /// Read-only views of price, volume and time: NetPnLUsd equals get_Price(), and
            /// NetPnLTicks equals get_Volume().
            /// </summary>
            public double NetPnLUsd => price;
            public double NetPnLTicks => volume;
            public DateTime EntryDateTime => time;
            /// <summary>
            /// Drops the time of day: an entry at 14:30 on some day yields midnight of that same
            /// day.
            /// </summary>
            public DateTime TradingDay => time.Date;
            public DateTime Time() => time;
            public double Pnl() => price;
            public double PnlTicks() => volume;
            public string AuditMode() => category;
            public string Subtype() => side;
            public string FiveMinAssist() => label;
            public string OneMinExec() => note;
            /// <summary>
            /// A(string) writes name, A(DateTime) writes time and A(double) writes volume. No
            /// short-named method writes price, which is set only through set_Price or
            /// SimulatedPnl.
            /// </summary>
            public void A(string value) => name = value;
            public void A(DateTime value) => time = value;
            public void A(double value) => volume = value;
            public void a(string value) => category = value;
            public void B(string value) => side = value;
            public void b(string value) => label = value;
            public void C(string value) => note = value;
        }

        /// <summary>
        /// Six fields exposed under property names that differ from the field names. For example,
        /// SetupAbsIdx is backed by startIndex and BarClose by slope.
        /// </summary>
        internal sealed class ChannelState
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int startIndex;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double startPrice;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int endIndex;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double endPrice;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double width;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private double slope;

            public int SetupAbsIdx
            {
                get { return startIndex; }
                set { startIndex = value; }
            }

            public double VahLevel
            {
                get { return startPrice; }
                set { startPrice = value; }
            }

            public int BoxExpiryAbsIdx
            {
                get { return endIndex; }
                set { endIndex = value; }
            }

            public double BreakSideExtreme
            {
                get { return endPrice; }
                set { endPrice = value; }
            }

            public double BarAtr
            {
                get { return width; }
                set { width = value; }
            }

            public double BarClose
            {
                get { return slope; }
                set { slope = value; }
            }

            /// <summary>
            /// A() and B() return the same values as SetupAbsIdx and BoxExpiryAbsIdx.
            /// </summary>
            public int A() => startIndex;

            public int B() => endIndex;
        }

        /// <summary>
        /// A bag of public fields with no logic. A new instance has zero scores, counts and bias,
        /// Conflict false and Time at default(DateTime).
        /// </summary>
        public sealed class ConfluenceResult
        {
            public DateTime Time;

            public int Score;

            public int BullScore;

            public int BearScore;

            public int BullCount;

            public int BearCount;

            public int Bias;

            public bool Conflict;
        }

        /// <summary>
        /// One price ladder of bins rows. Per-row state is kept as parallel arrays that share
        /// the same row index.
        /// </summary>
        internal sealed class DomBook
        {
            /// <summary>
            /// The slot arrays hold eight entries per row, the same count as this constant.
            /// </summary>
            internal const int SliceCount = 8;

            // Geometry: rows originTick .. originTick + bins - 1, bins = 2 * half + 1; the add and
            // pull rings keep ringWin one-second buckets per row.
            public long originTick = long.MinValue;
            public int bins, half, ringWin;
            public double tickSize;
            /// <summary>
            /// topBid starts at long.MinValue and topAsk at long.MaxValue, as the no-quote-yet
            /// values, so the first real bid and ask differ from both.
            /// </summary>
            public long topBid = long.MinValue, topAsk = long.MaxValue;

            // Per-row depth (yRem*), last depth change (lvlB*), inflow (bidF/askF, zeroed by the
            // add/pull reset) and cumulative wash (hitB/hitA) with their reset bases (k/K).
            public double[] yRemB, yRemA, bidF, askF, hitB, hitA, k, K;
            public long[] lvlBB, lvlBA, lvlPB, lvlPA, yhFlowTB, yhFlowTA, lvlTsAddB, lvlTsAddA, lvlCancelB, lvlCancelA, lvlTouch;
            public double[] yhHitB, yhHitA, yhRestB, yhRestA, chgCnt, recSegTop, restRefillsB, restRefillsA, restRefB, restRefA,
                insideB, insideA, yhAddB, yhAddA, lvlFlowB, lvlFlowA, yhFlowB, yhFlowA, yhLastFlashB, yhLastFlashA, specBB, specBA,
                yhTsAddB, yhTsAddA, segBU, segBD, segAU, segAD;
            /// <summary>
            /// ordB through lvlRefBurstsA have one entry per row, while segUp and segDn hold
            /// SliceCount entries per row.
            /// </summary>
            public int[] ordB, ordA, chgCntB, chgCntA, lvlRefBurstsB, lvlRefBurstsA, segUp, segDn;
            /// <summary>
            /// Each ring array has bins * ringWin entries. With half 50 and ringWin 60 that is 101
            /// * 60 = 6060.
            /// </summary>
            public long[] ringB, ringWashB, ringA, ringWashA, ringBU;

            // Prints per row: session volume and trade counts, recent volume (SlotBuffer), and
            // the per-row eaten-volume runs matched against book decreases.
            public double[] buyQ, sellQ, lBuys, lSells, lsBuy, lsSell, liBuy, liSell, liBuy8, liSell8, bAggr;
            public int[] buyTr, sellTr, lcBuy, lcSell, bcAggr;
            public long[] lBuysTk, lSellsTk, lsBuyTk, lsSellTk, bAggrTk, shEatBuyTk, shEatSellTk;
            public double[] shEat, shEatBid, shEatBuyLast, shEatSellLast, shEatBuyRun, shEatSellRun,
                shRunLoAsk, shRunHiBid, shRunLoBid, shRunHiAsk, shAskBase, shBidBase, cfu, cfv, cfx, cfy;

            // Pending decreases (256-slot ring), book decreases for print matching (256), and the
            // removal tape of native order rows.
            public readonly long[] pendT = new long[256], pendTk = new long[256], pendQty = new long[256], pendFlashQty = new long[256], pendAddTicks = new long[256];
            public readonly int[] pendSide = new int[256];
            /// <summary>
            /// pendHead and pendCount track the 256-entry pend* arrays, and tcHead and tcN track
            /// the 256-entry tc* arrays. These fixed arrays do not depend on half.
            /// </summary>
            public int pendHead, pendCount;
            public readonly long[] tcRem = new long[256], tcLine = new long[256], tcBookTk = new long[256];
            public readonly int[] tcSide = new int[256];
            public int tcHead, tcN, tcMatches;
            /// <summary>
            /// tapeId and tapeT share the DOM_TAPE_N length and the single tapeHead/tapeCount pair,
            /// so an entry's id and time sit at the same index.
            /// </summary>
            public readonly long[] tapeId = new long[DOM_TAPE_N], tapeT = new long[DOM_TAPE_N];
            public int tapeHead, tapeCount;
            /// <summary>
            /// Created with room for 16384 entries so early inserts need no rehash; a Dictionary
            /// still grows past that size when needed.
            /// </summary>
            public readonly Dictionary<long, TimeVolumeState> orders = new Dictionary<long, TimeVolumeState>(16384);

            // Settings copied in by DomEnsure (times in DateTime ticks).
            public long decayMs, deterFlowMs, restMs, decayW20Ticks, tcExpiryTicks, tcWindowTicks;
            public int restTh, shPcRingN;
            public bool recSegOn, topSeeded, shPcRingVol, shPcRingFrac, cgj;

            // State and stamps: replay window, add/pull reset (addPullMinTicks), attach (s) and
            // session (S) stamps, the range tracker and the values carried over a rebuild.
            public long aggressorReplayUntilTicks, addPullMinTicks, S, s = DateTime.UtcNow.Ticks, cia, cii, cij, q, cik;
            public bool cil, HasNewData;
            public long shPcRingHi = long.MinValue, shPcRingLo = long.MaxValue, lastShVolClearTk;
            public int Version;

            // Diagnostic counters.
            public int quotes, closedMarkers, skippedNonDepth, qAggregate, qOrder, qOrderType, ordAdds, ordRemoves, ordMoves, ordRevises,
                ordShrinks, ordGrows, ordOverflow, ordOutOfOrder, sideFlips, recenters, recInterval, ptBorrowed, ptExpired, nPrints,
                shPcRingCount, shPcClears, shVolClears;
            public bool ordersFed;
            public string firstQuote;
            public long firstQuoteTicks, lastQuoteTicks;

            /// <summary>
            /// Sizes every per-row array from half and ringWin, and the geometry stays fixed for
            /// the life of the instance. half 0 gives a one-row book. A negative half or ringWin
            /// makes a negative length, and array creation then throws OverflowException.
            /// </summary>
            public DomBook(int half, int ringWin)
            {
                this.half = half;
                // Always odd: half rows on each side of one middle row.
                bins = 2 * half + 1;
                this.ringWin = ringWin;
                int n = bins;
                // Every per-row array is allocated in this constructor, so none of them is null
                // after construction, and all of them start zeroed.
                yRemB = new double[n]; yRemA = new double[n]; bidF = new double[n]; askF = new double[n]; hitB = new double[n]; hitA = new double[n]; k = new double[n]; K = new double[n];
                lvlBB = new long[n]; lvlBA = new long[n]; lvlPB = new long[n]; lvlPA = new long[n]; yhFlowTB = new long[n]; yhFlowTA = new long[n];
                lvlTsAddB = new long[n]; lvlTsAddA = new long[n]; lvlCancelB = new long[n]; lvlCancelA = new long[n]; lvlTouch = new long[n];
                yhHitB = new double[n]; yhHitA = new double[n]; yhRestB = new double[n]; yhRestA = new double[n]; chgCnt = new double[n]; recSegTop = new double[n];
                restRefillsB = new double[n]; restRefillsA = new double[n]; restRefB = new double[n]; restRefA = new double[n]; insideB = new double[n]; insideA = new double[n];
                yhAddB = new double[n]; yhAddA = new double[n]; lvlFlowB = new double[n]; lvlFlowA = new double[n]; yhFlowB = new double[n]; yhFlowA = new double[n];
                yhLastFlashB = new double[n]; yhLastFlashA = new double[n]; specBB = new double[n]; specBA = new double[n]; yhTsAddB = new double[n]; yhTsAddA = new double[n];
                segBU = new double[n]; segBD = new double[n]; segAU = new double[n]; segAD = new double[n];
                ordB = new int[n]; ordA = new int[n]; chgCntB = new int[n]; chgCntA = new int[n]; lvlRefBurstsB = new int[n]; lvlRefBurstsA = new int[n];
                segUp = new int[n * SliceCount]; segDn = new int[n * SliceCount];
                ringB = new long[n * ringWin]; ringWashB = new long[n * ringWin]; ringA = new long[n * ringWin]; ringWashA = new long[n * ringWin]; ringBU = new long[n * ringWin];
                buyQ = new double[n]; sellQ = new double[n]; lBuys = new double[n]; lSells = new double[n]; lsBuy = new double[n]; lsSell = new double[n];
                // liBuy and liSell hold SliceCount entries per row, while liBuy8 and liSell8 hold
                // one entry per row.
                liBuy = new double[n * SliceCount]; liSell = new double[n * SliceCount]; liBuy8 = new double[n]; liSell8 = new double[n]; bAggr = new double[n];
                buyTr = new int[n]; sellTr = new int[n]; lcBuy = new int[n]; lcSell = new int[n]; bcAggr = new int[n];
                lBuysTk = new long[n]; lSellsTk = new long[n]; lsBuyTk = new long[n]; lsSellTk = new long[n]; bAggrTk = new long[n]; shEatBuyTk = new long[n]; shEatSellTk = new long[n];
                shEat = new double[n]; shEatBid = new double[n]; shEatBuyLast = new double[n]; shEatSellLast = new double[n]; shEatBuyRun = new double[n]; shEatSellRun = new double[n];
                shRunLoAsk = new double[n]; shRunHiBid = new double[n]; shRunLoBid = new double[n]; shRunHiAsk = new double[n]; shAskBase = new double[n]; shBidBase = new double[n];
                cfu = new double[n]; cfv = new double[n]; cfx = new double[n]; cfy = new double[n];
            }
        }

        /// <summary>
        /// Holds a time-slot heat buffer together with a fixed-size table of dots. The four dot
        /// arrays are allocated with 32768 entries, the same value as TradeCapacity.
        /// </summary>
        internal sealed class DomFlow
        {
            public const int TradeCapacity = 32768;

            public int slots;

            public int B;

            public float[] bidRow;

            public float[] askRow;

            public long[] time;

            public long[] left;

            public long[] bestBid;

            public long[] bestAsk;

            public readonly long[] dotT = new long[32768];

            public readonly long[] dotTick = new long[32768];

            public readonly float[] dotUp = new float[32768];

            public readonly float[] dotDown = new float[32768];

            public int slot;

            public long dotsCount;

            public double[] bidAcc;

            public double[] askAcc;

            public int depthCount;

            /// <summary>
            /// ivs, lastIvs and lastSubTick start at long.MinValue rather than 0, so their first
            /// real value always differs from the starting one.
            /// </summary>
            public long ivs = long.MinValue;

            public long lastIvs = long.MinValue;

            public long D;

            public long dotCommits;

            public string sym;

            public double tickSize;

            public long lastSubTick = long.MinValue;

            public long gen;

            public int cji;

            /// <summary>
            /// Allocates B = 201 rows per slot, so 100 slots give bidRow and askRow 20100 floats
            /// each. heatLength sizes bidAcc and askAcc separately from the slot count.
            /// </summary>
            public DomFlow(int slots, int heatLength)
            {
                this.slots = slots;
                B = 201;
                bidRow = new float[slots * B];
                askRow = new float[slots * B];
                time = new long[slots];
                left = new long[slots];
                bestBid = new long[slots];
                bestAsk = new long[slots];
                // Every slot time starts at long.MinValue, while left, bestBid and bestAsk start
                // at zero.
                for (int i = 0; i < slots; i++)
                {
                    time[i] = long.MinValue;
                }
                bidAcc = new double[heatLength];
                askAcc = new double[heatLength];
            }
        }

        /// <summary>
        /// Slot arrays start empty and trade arrays start fixed at 32768 entries, with tradeHead as
        /// their write position.
        /// </summary>
        internal sealed class BufferSet
        {
            /// <summary>
            /// sessionId and version start at -1 rather than 0, so a stored 0 can be told apart
            /// from a value that was never set.
            /// </summary>
            public long sessionId = -1L;

            public int count;

            public int capacity;

            public float[] buyCells = new float[0];

            public float[] sellCells = new float[0];

            public long[] slotStartTicks = new long[0];

            public long[] slotBaseTicks = new long[0];

            public long[] slotTradeCounts = new long[0];

            public long[] slotVolumes = new long[0];

            public readonly long[] tradeTimes = new long[32768];

            public readonly long[] tradePriceTicks = new long[32768];

            public readonly float[] tradeBuySizes = new float[32768];

            public readonly float[] tradeSellSizes = new float[32768];

            public int tradeHead;

            /// <summary>
            /// lastTradeTick starts at long.MinValue, below any real tick value.
            /// </summary>
            public long lastTradeTick = long.MinValue;

            public long tradeTotal;

            public long version = -1L;

            public long copiedTicks;
        }

        private sealed class DomFlowSnapshot
        {
            // cjw symbol, a the reason a read gave no rows; per slot ckc zone, ckd base tick,
            // cke/ckf best bid/ask, ckg/ckh averaged bid/ask depth rows; per print cki zone, c
            // tick, ckj/ckk buy/sell volume.
            public string cjw;

            public string a;

            public long[] ckc = new long[0];

            public long[] ckd = new long[0];

            public long[] cke = new long[0];

            public long[] ckf = new long[0];

            public float[] ckg = new float[0];

            public float[] ckh = new float[0];

            public long[] cki = new long[0];

            public long[] c = new long[0];

            public float[] ckj = new float[0];

            public float[] ckk = new float[0];

            public long cka;

            public double cjx;

            public int b;

            public int cjz;

            public int C;

            public int cjy;

            public long ckb;

            public int B;

            public long cjv;

            /// <summary>
            /// Grows only, and replaced arrays start zeroed, so earlier slot data is discarded when
            /// a grow happens. The four slot arrays are replaced together and checked only through
            /// ckc.Length.
            /// </summary>
            public void A(int slots, int rows)
            {
                // Example: with ckc at length 10, a request for 12 slots replaces all four slot
                // arrays with new 12-long zeroed arrays. A request for 8 changes nothing and keeps
                // the old contents. Arrays can therefore be longer than the count asked for.
                if (ckc.Length < slots)
                {
                    ckc = new long[slots];
                    ckd = new long[slots];
                    cke = new long[slots];
                    ckf = new long[slots];
                }
                // Only ckg is checked. ckh is always replaced alongside it, so both keep the same
                // length, slots * rows.
                if (ckg.Length < slots * rows)
                {
                    ckg = new float[slots * rows];
                    ckh = new float[slots * rows];
                }
            }

            /// <summary>
            /// Same grow-only rule for the four per-print arrays. They are keyed on cki.Length and
            /// zeroed when replaced.
            /// </summary>
            public void A(int trades)
            {
                // A request for 0 or fewer prints never replaces anything.
                if (cki.Length < trades)
                {
                    cki = new long[trades];
                    c = new long[trades];
                    ckj = new float[trades];
                    ckk = new float[trades];
                }
            }
        }

        /// <summary>
        /// Both strings start from the same resource default, and the array fields stay null until
        /// assigned.
        /// </summary>
        private sealed class DomSnapshot2
        {
            // a symbol, A chart id, ckl park time; the tape ring copy is ckn/cko/B/ckp/ckq with
            // head ckr and count cks; ckt/cku carry the session-volume start and last open.
            public string a = Resources.TextResources.DefaultSymbolName();

            public long ckl;

            public string A = Resources.TextResources.DefaultSymbolName();

            public DomBook ckm;

            public long[] ckn;

            public long[] cko;

            public long[] B;

            public int[] ckp;

            public int[] ckq;

            public int ckr;

            public int cks;

            public DateTime ckt;

            public long cku;
        }

        /// <summary>
        /// Both arrays start with length 0 rather than null, so a reader can take Length before any
        /// fill.
        /// </summary>
        internal sealed class MarkSnapshot
        {
            public long[] Ticks = new long[0];

            public Color[] Colors = new Color[0];
        }

        internal sealed class MboSnapshot
        {
            // n bins from tick firstT; per bin bsIdx/asIdx start and bsCnt/asCnt order count in
            // the packed bSize/aSize and bAgeH/aAgeH (age in seconds) arrays.
            public int n;

            /// <summary>
            /// Unlike most snapshot classes here, these arrays have no initializer and are null
            /// until assigned.
            /// </summary>
            public int[] bsCnt;

            public int[] asCnt;

            public int[] bsIdx;

            public int[] asIdx;

            public double[] bSize;

            public double[] aSize;

            public float[] bAgeH;

            public float[] aAgeH;

            public long firstT;

            public long StampTicks;

            public int LevelCount;

            public int OrderCount;

            public int AggregateCount;
            public int BidLevels;

            public int AskLevels;

            public float dwellMed;
        }

        /// <summary>
        /// A plain record of public fields. id is null and the numbers are 0 until assigned.
        /// </summary>
        internal sealed class LevelState
        {
            public string id;

            public long tk;

            public long placedTk;

            public int side;

            public double rem;

            public double placedAheadShown;

            public double placedLvl;

            public double placedLvlShown;
        }

        /// <summary>
        /// profile and barIdx are null until assigned; the numbers default to 0 and the flags to
        /// false.
        /// </summary>
        private sealed class PositionState
        {
            public RangeProfile profile;

            public Dictionary<long, int> barIdx;

            public double clm;

            public double a;

            public double B;

            public double scale;

            public bool cln;

            public long clo;

            public bool clp;
        }

        internal sealed class DomLadderRows
        {
            /// <summary>
            /// Arrays start empty rather than null, so readers can take Length before the first
            /// Alloc. One row groups step ticks from firstTk; the names follow the snapshot
            /// fields summed into them.
            /// </summary>
            public double[] sums = new double[0], cumBid = new double[0], cumCovDN = new double[0], cumCovPC = new double[0],
                cumMassPC = new double[0], cumMassDN = new double[0], askPrices = new double[0], bidPrices = new double[0],
                askLive = new double[0], bidMass = new double[0], decayAsks = new double[0], decayBids = new double[0],
                attrVolume = new double[0], shares = new double[0], shareRuns = new double[0], cumUp = new double[0], cumDown = new double[0],
                askShare = new double[0], bidShare = new double[0], askAtt = new double[0], bidAtt = new double[0],
                otherAsk = new double[0], otherBid = new double[0], askDepthCum = new double[0], bidDepthCum = new double[0],
                askAttr = new double[0], bidAttr = new double[0], peakValue = new double[0], liveAskW = new double[0], liveBidW = new double[0];
            public int[] cumCovCntAsk = new int[0], cumCovCntBid = new int[0], domAsk = new int[0], domBid = new int[0],
                askHits = new int[0], bidHits = new int[0], bookAskN = new int[0], bookBidN = new int[0];
            public long[] peakTk = new long[0], shRingTk = new long[0], lastAskTk = new long[0], lastBidTk = new long[0];
            // Eight slices per row.
            public double[] bookAge = new double[0], bookMass = new double[0];

            public int nRows, step, maxDomSlot;

            public long firstTk, attrStampTk;

            public double attrScale, maxLevel, maxCum, avgLevel, maxDepth, maxShareImb, maxCumForIntensity, maxMassPForIntensity,
                maxCumRun, maxDepthSum, maxAttr, maxVol, maxVolMult;

            /// <summary>
            /// Grows every per-row array together, keyed only on sums.Length, so all arrays must
            /// keep the same length. Contents are not copied: after a grow every array is zeroed,
            /// and rows must be refilled.
            /// </summary>
            internal void Alloc(int rows)
            {
                if (sums.Length >= rows) return;
                // Grows to at least double the old size to keep reallocations rare. From 100
                // rows, a request for 150 gives 200 and a request for 500 gives 500.
                int n = Math.Max(rows, sums.Length * 2);
                // GetFields() returns only public fields, so any new public array field here joins
                // the grow automatically. Non-array fields such as nRows, step and the max* values
                // are left untouched. Example: from empty, Alloc(100) gives each array 100 entries
                // and bookAge and bookMass 800. A new array that needs eight slices per row has to
                // be added to the name test, or it gets only n entries.
                foreach (var f in typeof(DomLadderRows).GetFields())
                    if (f.FieldType.IsArray)
                        f.SetValue(this, Array.CreateInstance(f.FieldType.GetElementType(), f.Name == nameof(bookAge) || f.Name == nameof(bookMass) ? n * 8 : n));
            }
        }

        /// <summary>
        /// Chooses a display level from a DomSnapshot by grouping its levels into buckets of
        /// groupSize ticks and taking each bucket's largest summed value. A LevelSelector picks the
        /// level from those maxima. Recalculation is throttled by nowTicks.
        /// </summary>
        internal sealed class BarScale
        {
            /// <summary>
            /// When true, Update sums the snapshot's M, m, n and O arrays into the group totals.
            /// When false, it sums only sums and cumBid.
            /// </summary>
            private readonly bool combineAllSides;

            private long lastUpdateTicks;

            /// <summary>
            /// lastSnapshot is compared by reference, so a new snapshot object triggers a selector
            /// reset even if its contents are equal to the old one.
            /// </summary>
            private DomSnapshot lastSnapshot;

            private int lastGroupSize;

            private double[] groupMaxima = new double[0];

            /// <summary>
            /// cachedLevel starts at NaN, which compares unequal to every value, so the first
            /// RefreshText always builds the text.
            /// </summary>
            private double cachedLevel = double.NaN;

            private bool cachedIsActive = false;

            private string levelText = Resources.TextResources.DefaultSymbolName();

            private string tooltipText = Resources.TextResources.DefaultSymbolName();

            private readonly LevelSelector selector = new LevelSelector();

            public double get_Level()
            {
                return selector.Level;
            }

            public bool get_IsActive()
            {
                return selector.IsActive;
            }

            /// <summary>
            /// The parameterless constructor leaves combineAllSides false.
            /// </summary>
            public BarScale()
            {
            }

            public BarScale(bool combineAllSides)
            {
                this.combineAllSides = combineAllSides;
            }

            /// <summary>
            /// Returns the level chosen by the selector. A positive fixedLevel engages the selector
            /// at that level and clears lastSnapshot, so the next automatic call counts as a new
            /// snapshot and resets.
            /// </summary>
            internal double Update(DomSnapshot snapshot, int groupSize, int fixedLevel, long nowTicks)
            {
                if (fixedLevel > 0)
                {
                    lastSnapshot = null;
                    return selector.Engage(fixedLevel);
                }
                // Any call without a fixed level first switches the selector out of the fixed
                // state.
                selector.Deactivate();
                // With no levels, or with wLo at long.MinValue, the previous level is returned
                // unchanged and neither the throttle time nor the selector's state is touched.
                if (snapshot == null || snapshot.wLo == long.MinValue || snapshot.levelCount <= 0)
                {
                    return get_Level();
                }
                // A groupSize of 0 or less is treated as 1, which puts one tick in each group.
                groupSize = Math.Max(1, groupSize);
                // A reset happens on a new snapshot object, a changed group size, or more than
                // 300000000 units of nowTicks since the last update. Otherwise, a call less than
                // 2500000 units after the last update returns the stored level. Example, same
                // snapshot and size: 1000000 later returns early, 3000000 later recalculates
                // without a reset, 400000000 later resets and recalculates.
                bool expired = nowTicks - lastUpdateTicks > 300000000;
                if (!ReferenceEquals(snapshot, lastSnapshot) || groupSize != lastGroupSize || expired)
                {
                    lastSnapshot = snapshot;
                    lastGroupSize = groupSize;
                    selector.Reset();
                }
                else if (nowTicks - lastUpdateTicks < 2500000)
                {
                    return get_Level();
                }
                lastUpdateTicks = nowTicks;
                int levelCount = snapshot.levelCount;
                // groupMaxima only grows. levelCount entries are enough because each level opens
                // at most one group.
                if (groupMaxima.Length < levelCount)
                {
                    groupMaxima = new double[levelCount];
                }
                int groupCount = 0;
                long currentGroup = long.MinValue;
                double firstSum = 0.0;
                double secondSum = 0.0;
                double thirdSum = 0.0;
                double fourthSum = 0.0;
                for (int i = 0; i < levelCount; i++)
                {
                    long tick = snapshot.wLo + i;
                    // Floor division, so negative ticks land in the right group; C# division
                    // truncates toward zero and would put tick -1 in group 0. With groupSize 4,
                    // ticks -4 to -1 give -(4+3)/4 through -(1+3)/4, which is -1 in every case,
                    // and tick -5 gives -(8/4) = -2.
                    long group = ((tick >= 0) ? (tick / groupSize) : (-(-tick + groupSize - 1) / groupSize));
                    // Levels are consecutive ticks from wLo upward, so each group is one contiguous
                    // run and is visited only once. A group change therefore closes the previous
                    // group for good.
                    if (group != currentGroup)
                    {
                        if (currentGroup != long.MinValue)
                        {
                            // With combineAllSides false, thirdSum and fourthSum stay 0, so the
                            // group maximum comes from the first two sums only. Groups whose
                            // maximum is 0 or below are dropped, so groupCount can be lower than
                            // the number of groups.
                            double groupMax = Math.Max(Math.Max(firstSum, secondSum), Math.Max(thirdSum, fourthSum));
                            if (groupMax > 0.0)
                            {
                                groupMaxima[groupCount++] = groupMax;
                            }
                        }
                        currentGroup = group;
                        firstSum = (secondSum = (thirdSum = (fourthSum = 0.0)));
                    }
                    if (combineAllSides)
                    {
                        firstSum += snapshot.M[i];
                        secondSum += snapshot.m[i];
                        thirdSum += snapshot.n[i];
                        fourthSum += snapshot.O[i];
                    }
                    else
                    {
                        firstSum += snapshot.sums[i];
                        secondSum += snapshot.cumBid[i];
                    }
                }
                // Closes the final group, which no later group change closes. Example: wLo 10, six
                // levels and groupSize 4 give group 2 (ticks 10 and 11) and group 3 (ticks 12 to
                // 15), so at most two maxima.
                if (currentGroup != long.MinValue)
                {
                    double lastMax = Math.Max(Math.Max(firstSum, secondSum), Math.Max(thirdSum, fourthSum));
                    if (lastMax > 0.0)
                    {
                        groupMaxima[groupCount++] = lastMax;
                    }
                }
                // groupCount is the number of entries filled in this call; entries past it can
                // still hold values from an earlier, larger call.
                return selector.Update(groupMaxima, groupCount, nowTicks);
            }

            internal static int FindLevelIndex(double level)
            {
                return LevelSelector.FindLevelIndex(level);
            }

            internal static double LevelForIndex(int index)
            {
                return LevelSelector.LevelForIndex(index);
            }

            /// <summary>
            /// Both text getters refresh first, so the returned strings always match the current
            /// level and active flag.
            /// </summary>
            internal string get_LevelText()
            {
                RefreshText();
                return levelText;
            }

            internal string get_TooltipText()
            {
                RefreshText();
                return tooltipText;
            }

            private void RefreshText()
            {
                // The cache key is the level plus the active flag. A NaN level never equals the
                // stored value, so it rebuilds the strings on every call.
                if (get_Level() == cachedLevel && get_IsActive() == cachedIsActive)
                {
                    return;
                }
                cachedLevel = get_Level();
                cachedIsActive = get_IsActive();
                string text = Indicator18.DlFmt(get_Level());
                // A level of 0, a negative level or NaN fails the > 0 test and gets the default
                // resource text instead of the formatted level.
                levelText = ((get_Level() > 0.0) ? (Resources.TextResources.vm() + text) : Resources.TextResources.DefaultSymbolName());
                // In the combined mode the tooltip does not depend on IsActive; otherwise the
                // active and inactive states choose different resource pieces around the same
                // formatted level.
                if (combineAllSides)
                {
                    tooltipText = Resources.TextResources.awW() + text + Resources.TextResources.aww() + text + Resources.TextResources.awX();
                    return;
                }
                tooltipText = (get_IsActive() ? (Resources.TextResources.awx() + text + Resources.TextResources.awZ() + text + Resources.TextResources.awX()) : (Resources.TextResources.awx() + text + Resources.TextResources.awY() + text + Resources.TextResources.awy()));
            }
        }

        /// <summary>
        /// Only state is volatile, so reads of it from another thread see the latest write. The
        /// other fields carry no such guarantee.
        /// </summary>
        private sealed class DomSvaState
        {
            public int epoch;

            public DateTime retryAfterUtc;

            public string sym;

            public double tick;

            public long openTk;

            public long fromTk;

            public HistoricalData hd;

            public IVolumeAnalysisCalculationProgress progress;

            public volatile int state;

            public Indicator18 owner;
        }

        /// <summary>
        /// High and low start inverted, so the first price replaces both. High below low means no
        /// price has been seen. The initial-balance pair works the same way.
        /// </summary>
        private sealed class PriceRange
        {
            public double High = double.MinValue;

            public double Low = double.MaxValue;

            /// <summary>
            /// Buckets is null until assigned. Open starts at NaN, which means no opening price has
            /// been set.
            /// </summary>
            public Dictionary<long, double[]> Buckets;

            public double PriceVolumeSum;

            public double Volume;

            public double BuyVolume;

            public double SellVolume;

            public double NeutralVolume;

            public double Open = double.NaN;

            public double IbHigh = double.MinValue;

            public double IbLow = double.MaxValue;

            /// <summary>
            /// The short-named members are read-only aliases of the named fields: cno returns High
            /// and e returns NeutralVolume.
            /// </summary>
            public Dictionary<long, double[]> A => Buckets;
            public double cno => High; public double a => Low; public double B => Open; public double b => IbHigh; public double C => IbLow;
            public double c => PriceVolumeSum; public double D => Volume; public double d => BuyVolume; public double E => SellVolume; public double e => NeutralVolume;
        }

        /// <summary>
        /// A plain record of public fields. The dictionary and the bar arrays are null until
        /// assigned, and the totals start at 0.
        /// </summary>
        private sealed class DiskCacheEntry
        {
            public long OpenTicks;

            public long CloseTicks;

            public Dictionary<long, double[]> Buckets;

            public long[] BarTicks;

            public double PriceVolumeSum;

            public double[] BarOpen;

            public double[] BarHigh;

            public double[] BarLow;

            public double Volume;

            public double BuyVolume;

            public double SellVolume;

            public double NeutralVolume;
        }

        private sealed class SvaDiskEntry
        {
            /// <summary>
            /// Volatile for the same cross-thread visibility. IsLoaded and IsComplete carry no such
            /// guarantee.
            /// </summary>
            public volatile bool IsLoading;

            public bool IsLoaded;

            public bool IsComplete;

            /// <summary>
            /// The Entries reference is readonly but its contents can change; it is created with
            /// room for 16 entries and grows beyond that as needed.
            /// </summary>
            public readonly Dictionary<long, DiskCacheEntry> Entries = new Dictionary<long, DiskCacheEntry>(16);
        }
    }
}
