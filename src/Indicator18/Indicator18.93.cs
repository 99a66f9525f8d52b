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
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string summary = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string status = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string detail = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string text = string.Empty;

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

        internal sealed class OpeningRangeWindow
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string session = string.Empty;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private DateTime date;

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

            public string get_Session()
            {
                return session;
            }

            public void set_Session(string value)
            {
                session = value;
            }

            public DateTime get_Date()
            {
                return date;
            }

            public void set_Date(DateTime value)
            {
                date = value;
            }

            public int get_StartIndex()
            {
                return startIndex;
            }

            public void set_StartIndex(int value)
            {
                startIndex = value;
            }

            public int get_EndIndex()
            {
                return endIndex;
            }

            public void set_EndIndex(int value)
            {
                endIndex = value;
            }

            public double get_High()
            {
                return high;
            }

            public void set_High(double value)
            {
                high = value;
            }

            public double get_Low()
            {
                return low;
            }

            public void set_Low(double value)
            {
                low = value;
            }

            public bool get_IsComplete()
            {
                return isComplete;
            }

            public void set_IsComplete(bool value)
            {
                isComplete = value;
            }

            /// <summary>
            /// NaN until both high and low are set, because High and Low start as NaN. With high
            /// 105 and low 100 the range is 5.
            /// </summary>
            public double get_Range()
            {
                return get_High() - get_Low();
            }

            /// <summary>
            /// A reference of zero, a negative reference or NaN returns 0 instead of dividing. A
            /// range of 5 against a reference of 10 gives 0.5. While the range is still NaN, a
            /// positive reference yields NaN.
            /// </summary>
            public double GetRangeRatio(double reference)
            {
                return (reference > 0.0) ? (get_Range() / reference) : 0.0;
            }
        }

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
        }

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

            public int get_StartIndex()
            {
                return startIndex;
            }

            public void set_StartIndex(int value)
            {
                startIndex = value;
            }

            public double get_StartPrice()
            {
                return startPrice;
            }

            public void set_StartPrice(double value)
            {
                startPrice = value;
            }

            public int get_EndIndex()
            {
                return endIndex;
            }

            public void set_EndIndex(int value)
            {
                endIndex = value;
            }

            public double get_EndPrice()
            {
                return endPrice;
            }

            public void set_EndPrice(double value)
            {
                endPrice = value;
            }

            public double get_Width()
            {
                return width;
            }

            public void set_Width(double value)
            {
                width = value;
            }

            public double get_Slope()
            {
                return slope;
            }

            public void set_Slope(double value)
            {
                slope = value;
            }
        }

        public sealed class ConfluenceResult
        {
            public DateTime time;

            public int totalScore;

            public int bullCount;

            public int bearCount;

            public int supportCount;

            public int resistanceCount;

            public int sourceCount;

            public bool isAligned;
        }

        /// <summary>
        /// One price ladder of rowCount rows. Per-row state is kept as parallel arrays that share
        /// the same row index.
        /// </summary>
        internal sealed class DomBook
        {
            /// <summary>
            /// The layer arrays are allocated with eight entries per row, the same count as this
            /// constant.
            /// </summary>
            internal const int SliceCount = 8;

            public long anchorTick = long.MinValue;

            public int rowCount;

            public int halfRows;

            public int refreshDivisor = 2;

            public int historyColumns;

            public double tickSize;

            public double[] bidSizes;

            public double[] askSizes;

            public long[] bidUpdateTicks;

            public long[] askUpdateTicks;

            public long[] bidHistory;

            public long[] askHistory;

            public long[] tradeHistory;

            public long[] buyHistory;

            public long[] sellHistory;

            public double[] buyVolumes;

            public double[] sellVolumes;

            public double[] totalVolumes;

            public double[] bidAdds;

            public double[] askAdds;

            public double[] bidPulls;

            public double[] askPulls;

            public double[] deltaVolumes;

            public long[] buyTradeCounts;

            public long[] sellTradeCounts;

            public double[] bidPeaks;

            public double[] askPeaks;

            public double[] bidAverages;

            public double[] askAverages;

            public double[] imbalances;

            public double[] cumulativeDeltas;

            public long lastTradeTicks;

            public long lastQuoteTicks;

            public double[] recentBuyVolumes;

            public double[] recentSellVolumes;

            public double[] sessionBuyVolumes;

            public double[] sessionSellVolumes;

            public double[] windowBuyVolumes;

            public double[] windowSellVolumes;

            public int[] bidIcebergCounts;

            public int[] askIcebergCounts;

            public int[] bidRefillCounts;

            public int[] askRefillCounts;

            public double[] bidRefillVolumes;

            public double[] askRefillVolumes;

            public long[] bidRefillTicks;

            public long[] askRefillTicks;

            public double[] bidAbsorbed;

            public double[] askAbsorbed;

            public long[] bidAbsorbTicks;

            public long[] askAbsorbTicks;

            public double[] bidLayers;

            public double[] askLayers;

            public int[] bidLayerHeads;

            public int[] askLayerHeads;

            public double[] bidMaxima;

            public double[] askMaxima;

            public long maximaResetTicks;

            public double[] bidQueueEstimates;

            public double[] myOrderSizes;

            public long[] myOrderTicks;

            public int[] myOrderCounts;

            public double[] askQueueEstimates;

            public long lastOrderTicks;

            public bool hasOrders;

            public int orderTotal;

            /// <summary>
            /// High starts below low, so a highTick under lowTick means no tick has been recorded
            /// yet.
            /// </summary>
            public long highTick = long.MinValue;

            public long lowTick = long.MaxValue;

            public bool isInitialized = false;

            public bool isFrozen = false;

            public bool isSaved = false;

            public long lastBidTick;

            public long lastAskTick;

            public long lastPriceTick;

            /// <summary>
            /// Presized to 16,384 entries to avoid rehashing during early growth. The dictionary
            /// still grows on its own beyond that.
            /// </summary>
            public Dictionary<long, TimeVolumeState> timeVolumes = new Dictionary<long, TimeVolumeState>(16384);

            public int[] bidStreaks;

            public int[] askStreaks;

            public long[] tapeTicks;

            public long[] tapeSizes;

            public int tapeHead;

            public int tapeCount;

            public long tapeBuyTotal;

            public long tapeSellTotal;

            public long lastBuyTicks;

            public long lastSellTicks;

            public long sweepStartTicks;

            public long sweepEndTicks;

            public long sweepWindowTicks = 1500000L;

            public long alertHoldTicks = 8000000L;

            public long[] sweepPrices;

            public long[] sweepTimes;

            public long[] alertPrices;

            public int[] alertSizes;

            public int sweepCount;

            public int alertCount;

            public long[] deleteTicks;

            public long[] deleteSizes;

            public long deleteBidTotal;

            public long deleteAskTotal;

            public long[] bidDeleteFlashTicks;

            public long[] askDeleteFlashTicks;

            public bool hasPosition = false;

            public long positionHighTick = long.MinValue;

            public long positionLowTick = long.MaxValue;

            public long positionOpenTicks;

            public long positionSize;

            public long positionEntryTick;

            public long positionAdverseTicks;

            public long positionFavorableTicks;

            public long realizedTicks;

            public long lastFillTicks;

            public long lastFillTick;

            public long cumulativeResetTicks;

            public long changeBaseTick;

            public long sessionStartTicks;

            public long sessionOpenTick;

            public string sessionTag;

            public bool isStale = false;

            public bool HasNewData = false;

            public long bookVersion;

            public long tradeVersion;

            public long renderedBookVersion;

            public long renderedTradeVersion;

            public long lastSaveTicks;

            public long lastLoadTicks;

            /// <summary>
            /// Every per-row array has rowCount entries. The five history arrays have rowCount *
            /// historyColumns cells each. With halfRows 40 and historyColumns 300 there are 81 rows
            /// and 24,300 cells per history array.
            /// </summary>
            public DomBook(int halfRows, int historyColumns)
            {
                this.halfRows = halfRows;
                // Always odd: halfRows rows on each side of one middle row.
                rowCount = 2 * halfRows + 1;
                this.historyColumns = historyColumns;
                bidSizes = new double[rowCount];
                askSizes = new double[rowCount];
                bidUpdateTicks = new long[rowCount];
                askUpdateTicks = new long[rowCount];
                int cellCount = rowCount * this.historyColumns;
                bidHistory = new long[cellCount];
                askHistory = new long[cellCount];
                tradeHistory = new long[cellCount];
                buyHistory = new long[cellCount];
                sellHistory = new long[cellCount];
                buyVolumes = new double[rowCount];
                sellVolumes = new double[rowCount];
                totalVolumes = new double[rowCount];
                bidAdds = new double[rowCount];
                askAdds = new double[rowCount];
                bidPulls = new double[rowCount];
                askPulls = new double[rowCount];
                deltaVolumes = new double[rowCount];
                buyTradeCounts = new long[rowCount];
                sellTradeCounts = new long[rowCount];
                bidPeaks = new double[rowCount];
                askPeaks = new double[rowCount];
                bidAverages = new double[rowCount];
                askAverages = new double[rowCount];
                imbalances = new double[rowCount];
                cumulativeDeltas = new double[rowCount];
                recentBuyVolumes = new double[rowCount];
                recentSellVolumes = new double[rowCount];
                sessionBuyVolumes = new double[rowCount];
                sessionSellVolumes = new double[rowCount];
                windowBuyVolumes = new double[rowCount];
                windowSellVolumes = new double[rowCount];
                bidIcebergCounts = new int[rowCount];
                askIcebergCounts = new int[rowCount];
                bidRefillCounts = new int[rowCount];
                askRefillCounts = new int[rowCount];
                bidRefillVolumes = new double[rowCount];
                askRefillVolumes = new double[rowCount];
                bidRefillTicks = new long[rowCount];
                askRefillTicks = new long[rowCount];
                bidAbsorbed = new double[rowCount];
                askAbsorbed = new double[rowCount];
                bidAbsorbTicks = new long[rowCount];
                askAbsorbTicks = new long[rowCount];
                // Eight layer entries per row, matching SliceCount.
                bidLayers = new double[rowCount * 8];
                askLayers = new double[rowCount * 8];
                bidLayerHeads = new int[rowCount];
                askLayerHeads = new int[rowCount];
                bidMaxima = new double[rowCount];
                askMaxima = new double[rowCount];
                myOrderSizes = new double[rowCount];
                myOrderTicks = new long[rowCount];
                myOrderCounts = new int[rowCount];
                bidStreaks = new int[rowCount];
                askStreaks = new int[rowCount];
                // The tape buffers use DOM_TAPE_N. The sweep, alert and delete buffers are fixed
                // at 256 entries whatever rowCount is.
                tapeTicks = new long[DOM_TAPE_N];
                tapeSizes = new long[DOM_TAPE_N];
                sweepPrices = new long[256];
                sweepTimes = new long[256];
                alertPrices = new long[256];
                alertSizes = new int[256];
                deleteTicks = new long[256];
                deleteSizes = new long[256];
                bidDeleteFlashTicks = new long[rowCount];
                askDeleteFlashTicks = new long[rowCount];
                bidQueueEstimates = new double[rowCount];
                askQueueEstimates = new double[rowCount];
            }
        }

        /// <summary>
        /// Trade-flow store: a slot grid of buy and sell cells plus fixed-size per-trade arrays.
        /// </summary>
        internal sealed class DomFlow
        {
            public const int TradeCapacity = 32768;

            public int slotCount;

            public int rowsPerSlot;

            public float[] buyCells;

            public float[] sellCells;

            public long[] slotStartTicks;

            public long[] slotBaseTicks;

            public long[] slotTradeCounts;

            public long[] slotVolumes;

            /// <summary>
            /// The per-trade arrays repeat the literal 32768 instead of using TradeCapacity, so
            /// both must change together.
            /// </summary>
            public readonly long[] tradeTimes = new long[32768];

            public readonly long[] tradePriceTicks = new long[32768];

            public readonly float[] tradeBuySizes = new float[32768];

            public readonly float[] tradeSellSizes = new float[32768];

            public int tradeHead;

            public long tradeTotal;

            public double[] heatValues;

            public double[] heatScratch;

            public int slotHead;

            public long lastSlotStart = long.MinValue;

            public long lastTradeTick = long.MinValue;

            public long lastFlushTicks;

            public long savedTradeTotal;

            public string symbolKey;

            public double lastPrice;

            public long lastPersistTicks = long.MinValue;

            public long heatVersion;

            public int filterSize;

            public DomFlow(int slots, int heatLength)
            {
                slotCount = slots;
                // Slot height is fixed at 201 rows, independent of any book's row count. With 120
                // slots, each cell array holds 24,120 floats.
                rowsPerSlot = 201;
                buyCells = new float[slots * rowsPerSlot];
                sellCells = new float[slots * rowsPerSlot];
                slotStartTicks = new long[slots];
                slotBaseTicks = new long[slots];
                slotTradeCounts = new long[slots];
                slotVolumes = new long[slots];
                // long.MinValue marks a slot that has not been started, kept apart from any real
                // start time including 0.
                for (int i = 0; i < slots; i++)
                {
                    slotStartTicks[i] = long.MinValue;
                }
                heatValues = new double[heatLength];
                heatScratch = new double[heatLength];
            }
        }

        internal sealed class BufferSet
        {
            public long sessionId = -1L;

            public int count;

            public int capacity;

            public float[] buyCells = new float[0];

            public float[] sellCells = new float[0];

            public long[] slotStartTicks = new long[0];

            public long[] slotBaseTicks = new long[0];

            public long[] slotTradeCounts = new long[0];

            public long[] slotVolumes = new long[0];

            /// <summary>
            /// Same fixed 32768 trade length as DomFlow.TradeCapacity.
            /// </summary>
            public readonly long[] tradeTimes = new long[32768];

            public readonly long[] tradePriceTicks = new long[32768];

            public readonly float[] tradeBuySizes = new float[32768];

            public readonly float[] tradeSellSizes = new float[32768];

            public int tradeHead;

            public long lastTradeTick = long.MinValue;

            public long tradeTotal;

            public long version = -1L;

            public long copiedTicks;
        }

        private sealed class DomFlowSnapshot
        {
            public string symbol;

            public string key;

            public long[] slotStartTicks = new long[0];

            public long[] slotBaseTicks = new long[0];

            public long[] slotTradeCounts = new long[0];

            public long[] slotVolumes = new long[0];

            public float[] buyCells = new float[0];

            public float[] sellCells = new float[0];

            public long[] tradeTimes = new long[0];

            public long[] tradePriceTicks = new long[0];

            public float[] tradeBuySizes = new float[0];

            public float[] tradeSellSizes = new float[0];

            public long createdTicks;

            public double tickSize;

            public int slotCount;

            public int rowsPerSlot;

            public int tradeCount;

            public long firstTick;

            public long lastTick;

            public int tradeHead;

            public int version;

            /// <summary>
            /// Grows only, and replaced arrays start zeroed, so earlier slot data is discarded when
            /// a grow happens. The four slot arrays are replaced together and checked only through
            /// slotStartTicks.Length.
            /// </summary>
            public void EnsureSlotCapacity(int slots, int rows)
            {
                if (slotStartTicks.Length < slots)
                {
                    slotStartTicks = new long[slots];
                    slotBaseTicks = new long[slots];
                    slotTradeCounts = new long[slots];
                    slotVolumes = new long[slots];
                }
                // Only buyCells is checked. sellCells is always replaced alongside it, so both
                // keep the same length, slots * rows.
                if (buyCells.Length < slots * rows)
                {
                    buyCells = new float[slots * rows];
                    sellCells = new float[slots * rows];
                }
            }

            /// <summary>
            /// Same grow-only rule for the four per-trade arrays. They are keyed on
            /// tradeTimes.Length and zeroed when replaced.
            /// </summary>
            public void EnsureTradeCapacity(int trades)
            {
                if (tradeTimes.Length < trades)
                {
                    tradeTimes = new long[trades];
                    tradePriceTicks = new long[trades];
                    tradeBuySizes = new float[trades];
                    tradeSellSizes = new float[trades];
                }
            }
        }

        private sealed class DomSnapshot2
        {
            public string symbol = Resources.TextResources.DefaultSymbolName();

            public long createdTicks;

            public string key = Resources.TextResources.DefaultSymbolName();

            public DomBook book;

            public long[] priceTicks;

            public long[] bidSizes;

            public long[] askSizes;

            public int[] bidCounts;

            public int[] askCounts;

            public int levelCount;

            public int tradeCount;

            public DateTime capturedAt;

            public long version;
        }

        internal sealed class MarkSnapshot
        {
            public long[] priceTicks = new long[0];

            public Color[] colors = new Color[0];
        }

        internal sealed class MboSnapshot
        {
            public int count;

            public int[] bidOrderCounts;

            public int[] askOrderCounts;

            public int[] bidQueuePositions;

            public int[] askQueuePositions;

            public double[] bidSizes;

            public double[] askSizes;

            public float[] bidRatios;

            public float[] askRatios;

            public long anchorTick;

            public long version;

            public int topRow;

            public int bottomRow;

            public int maxOrders;
            public int bidTotal;

            public int askTotal;

            public float maxRatio;
        }

        internal sealed class LevelState
        {
            public string label;

            public long priceTick;

            public long createdTicks;

            public int touches;

            public double volume;

            public double peakVolume;

            public double buyVolume;

            public double sellVolume;
        }

        private sealed class PositionState
        {
            public RangeProfile profile;

            public Dictionary<long, int> rowIndex;

            public double pocPrice;

            public double valueAreaHigh;

            public double valueAreaLow;

            public double maxVolume;

            public bool isComplete;

            public long builtTicks;

            public bool isDirty;
        }

        internal sealed class DomLadderRows
        {
            /// <summary>
            /// Arrays start empty rather than null, so readers can take Length before the first
            /// EnsureCapacity.
            /// </summary>
            public double[] prices = new double[0];

            public double[] bidSizes = new double[0];

            public double[] askSizes = new double[0];

            public double[] buyVolumes = new double[0];

            public double[] sellVolumes = new double[0];

            public double[] totalVolumes = new double[0];

            public double[] bidAdds = new double[0];

            public double[] askAdds = new double[0];

            public double[] bidPulls = new double[0];

            public double[] askPulls = new double[0];

            public int[] bidIcebergCounts = new int[0];

            public int[] askIcebergCounts = new int[0];

            public int[] bidRefillCounts = new int[0];

            public int[] askRefillCounts = new int[0];

            public double[] bidPeaks = new double[0];

            public double[] askPeaks = new double[0];

            public double[] bidAverages = new double[0];

            public double[] askAverages = new double[0];

            public double[] imbalances = new double[0];

            public double[] cumulativeDeltas = new double[0];

            public double[] deltaVolumes = new double[0];

            public int[] bidFlags = new int[0];

            public int[] askFlags = new int[0];

            public double[] bidQueueEstimates = new double[0];

            public double[] askQueueEstimates = new double[0];

            public double[] recentBuyVolumes = new double[0];

            public double[] recentSellVolumes = new double[0];

            public double[] windowBuyVolumes = new double[0];

            public double[] windowSellVolumes = new double[0];

            public double[] bidRefillVolumes = new double[0];

            public double[] askRefillVolumes = new double[0];

            public double[] heatValues = new double[0];

            public double[] bidAbsorbed = new double[0];

            public double[] askAbsorbed = new double[0];

            public long[] bidDeleteTicks = new long[0];

            public long[] askDeleteTicks = new long[0];

            public double[] bidLayers = new double[0];

            public double[] askLayers = new double[0];

            public double[] bidMaxima = new double[0];

            public double[] askMaxima = new double[0];

            public int[] bidLayerHeads = new int[0];

            public int[] askLayerHeads = new int[0];

            public long[] bidFlashTicks = new long[0];

            public long[] askFlashTicks = new long[0];

            public int count;

            public long version;

            public int capacity;

            public long lastTick = long.MinValue;

            public int firstRow;

            public double maxBid;

            public double maxQueue;

            public double maxAsk;

            public double maxBuy;

            public double maxSell;

            public double maxVolume;

            public double maxDelta;

            public double maxImbalance;

            public double maxBidAdd;

            public double maxAskAdd;

            public double maxBidPull;

            public double maxAskPull;

            public double maxHeat;

            /// <summary>
            /// Grows every per-row array together, keyed only on prices.Length, so all arrays must
            /// keep the same length. Contents are not copied: after a grow every array is zeroed,
            /// and rows must be refilled.
            /// </summary>
            internal void EnsureCapacity(int rows)
            {
                if (prices.Length < rows)
                {
                    // Grows to at least double the old size to keep reallocations rare. From 100
                    // rows, a request for 150 gives 200 and a request for 500 gives 500. From the
                    // initial empty arrays, the size equals the request.
                    int size = Math.Max(rows, prices.Length * 2);
                    prices = new double[size];
                    bidSizes = new double[size];
                    askSizes = new double[size];
                    buyVolumes = new double[size];
                    sellVolumes = new double[size];
                    totalVolumes = new double[size];
                    bidAdds = new double[size];
                    askAdds = new double[size];
                    bidPulls = new double[size];
                    askPulls = new double[size];
                    bidIcebergCounts = new int[size];
                    askIcebergCounts = new int[size];
                    bidRefillCounts = new int[size];
                    askRefillCounts = new int[size];
                    bidPeaks = new double[size];
                    askPeaks = new double[size];
                    bidAverages = new double[size];
                    askAverages = new double[size];
                    imbalances = new double[size];
                    cumulativeDeltas = new double[size];
                    deltaVolumes = new double[size];
                    bidFlags = new int[size];
                    askFlags = new int[size];
                    bidQueueEstimates = new double[size];
                    askQueueEstimates = new double[size];
                    recentBuyVolumes = new double[size];
                    recentSellVolumes = new double[size];
                    windowBuyVolumes = new double[size];
                    windowSellVolumes = new double[size];
                    bidRefillVolumes = new double[size];
                    askRefillVolumes = new double[size];
                    heatValues = new double[size];
                    bidFlashTicks = new long[size];
                    askFlashTicks = new long[size];
                    bidAbsorbed = new double[size];
                    askAbsorbed = new double[size];
                    bidDeleteTicks = new long[size];
                    askDeleteTicks = new long[size];
                    // Layer arrays hold eight entries per row, so they are sized eight times the
                    // row count.
                    bidLayers = new double[size * 8];
                    askLayers = new double[size * 8];
                    bidLayerHeads = new int[size];
                    askLayerHeads = new int[size];
                    bidMaxima = new double[size];
                    askMaxima = new double[size];
                }
            }
        }

        /// <summary>
        /// Adaptive size scale for the ladder. It keeps per-group maxima from the latest snapshot
        /// and delegates choosing and holding the level to LevelSelector.
        /// </summary>
        internal sealed class BarScale
        {
            private readonly bool combineAllSides;

            private long lastUpdateTicks;

            private DomSnapshot lastSnapshot;

            private int lastGroupSize;

            private double[] groupMaxima = new double[0];

            /// <summary>
            /// NaN never equals anything, so the first RefreshText always builds the texts. While
            /// the level itself is NaN, they are rebuilt on every call.
            /// </summary>
            private double cachedLevel = double.NaN;

            private bool cachedIsActive = false;

            private string levelText = Resources.TextResources.DefaultSymbolName();

            private string tooltipText = Resources.TextResources.DefaultSymbolName();

            private readonly LevelSelector selector = new LevelSelector();

            public double get_Level()
            {
                return selector.get_Level();
            }

            public bool get_IsActive()
            {
                return selector.get_IsActive();
            }

            public BarScale()
            {
            }

            public BarScale(bool combineAllSides)
            {
                this.combineAllSides = combineAllSides;
            }

            /// <summary>
            /// Returns the size level used to mark large resting orders. A positive fixedLevel
            /// overrides the adaptive scale. Otherwise each group of groupSize ticks gives one
            /// value: the largest of its per-side sums. The positive values are handed to the
            /// selector.
            /// </summary>
            internal double Update(DomSnapshot snapshot, int groupSize, int fixedLevel, long nowTicks)
            {
                if (fixedLevel > 0)
                {
                    // Clearing lastSnapshot makes the next adaptive call see a different snapshot
                    // and reset the selector. Values left over from before the fixed level was set
                    // are not reused.
                    lastSnapshot = null;
                    return selector.Engage(fixedLevel);
                }
                // The adaptive path always deactivates the selector first. A fixed level stays
                // engaged only while fixedLevel stays positive.
                selector.Deactivate();
                // With no levels, or with A at long.MinValue, the previous level is returned
                // unchanged and neither the throttle time nor the selector's state is touched.
                if (snapshot == null || snapshot.A == long.MinValue || snapshot.levelCount <= 0)
                {
                    return get_Level();
                }
                // Clamped to at least 1 so the group division below can never divide by zero.
                groupSize = Math.Max(1, groupSize);
                // lastUpdateTicks starts at 0, so the first call with a large nowTicks counts as
                // expired and forces a reset.
                bool expired = nowTicks - lastUpdateTicks > 300000000;
                // A different snapshot object, a new group size or an expired scale clears the
                // selector and recomputes at once. Only a repeat call with the same inputs is
                // throttled below.
                if (!ReferenceEquals(snapshot, lastSnapshot) || groupSize != lastGroupSize || expired)
                {
                    lastSnapshot = snapshot;
                    lastGroupSize = groupSize;
                    selector.Reset();
                }
                else if (nowTicks - lastUpdateTicks < 2500000)
                {
                    // Same snapshot and group size within 2,500,000 ticks of the last computation:
                    // the current level is returned without rescanning.
                    return get_Level();
                }
                lastUpdateTicks = nowTicks;
                int levelCount = snapshot.levelCount;
                // Grows only, never shrinks. Each level can start at most one group, so levelCount
                // entries always suffice.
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
                    long tick = snapshot.A + i;
                    // Floor division, so negative ticks group the same way as positive ones. With
                    // groupSize 4, tick -1 gives -(1+3)/4 = -1, tick -4 gives -(4+3)/4 = -1 and
                    // tick -5 gives -(5+3)/4 = -2. Plain truncation would put -3..-1 into group 0
                    // with 0..3, giving that group seven ticks.
                    long group = ((tick >= 0) ? (tick / groupSize) : (-(-tick + groupSize - 1) / groupSize));
                    // Levels are consecutive ticks from A upward, so each group is one contiguous
                    // run and is visited only once. A group change therefore closes the previous
                    // group for good.
                    if (group != currentGroup)
                    {
                        if (currentGroup != long.MinValue)
                        {
                            double groupMax = Math.Max(Math.Max(firstSum, secondSum), Math.Max(thirdSum, fourthSum));
                            // Groups whose largest sum is not positive are left out, so empty
                            // stretches of the ladder do not drag the scale down.
                            if (groupMax > 0.0)
                            {
                                groupMaxima[groupCount++] = groupMax;
                            }
                        }
                        currentGroup = group;
                        firstSum = (secondSum = (thirdSum = (fourthSum = 0.0)));
                    }
                    // Combined mode sums four per-level arrays separately. Otherwise only two are
                    // summed and the third and fourth sums stay 0. Example: a group of four levels
                    // with first values 10, 0, 5, 3 and second values 2, 2, 2, 2 gives sums 18 and
                    // 8, so the group value is 18.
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
                        secondSum += snapshot.cof[i];
                    }
                }
                // The last group has no following group change to close it, so it is flushed here.
                if (currentGroup != long.MinValue)
                {
                    double lastMax = Math.Max(Math.Max(firstSum, secondSum), Math.Max(thirdSum, fourthSum));
                    if (lastMax > 0.0)
                    {
                        groupMaxima[groupCount++] = lastMax;
                    }
                }
                // Only the first groupCount entries are current. Later entries may hold values
                // from an earlier, longer scan.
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

            /// <summary>
            /// Texts are rebuilt only when the level or the active flag differs from the values
            /// they were last built for. Both getters call this first, so they never return text
            /// for a stale level.
            /// </summary>
            private void RefreshText()
            {
                if (get_Level() == cachedLevel && get_IsActive() == cachedIsActive)
                {
                    return;
                }
                cachedLevel = get_Level();
                cachedIsActive = get_IsActive();
                string text = Indicator18.DlFmt(get_Level());
                // A level that is not positive gets the DefaultSymbolName() text instead of a
                // formatted number.
                levelText = ((get_Level() > 0.0) ? (Resources.TextResources.vm() + text) : Resources.TextResources.DefaultSymbolName());
                // In combined mode the tooltip does not depend on the active flag. In the other
                // mode it has one form for active and one for inactive.
                if (combineAllSides)
                {
                    tooltipText = Resources.TextResources.awW() + text + Resources.TextResources.aww() + text + Resources.TextResources.awX();
                    return;
                }
                tooltipText = (get_IsActive() ? (Resources.TextResources.awx() + text + Resources.TextResources.awZ() + text + Resources.TextResources.awX()) : (Resources.TextResources.awx() + text + Resources.TextResources.awY() + text + Resources.TextResources.awy()));
            }
        }

        private sealed class DomSvaState
        {
            public int loadedCount;

            public DateTime loadedAt;

            public string symbol;

            public double tickSize;

            public long startTicks;

            public long endTicks;

            public HistoricalData history;

            public IVolumeAnalysisCalculationProgress progress;

            /// <summary>
            /// Volatile, so a read sees the latest write made on any thread. A read followed by a
            /// write is still two separate steps and not atomic.
            /// </summary>
            public volatile int state;

            public Indicator18 owner;
        }

        /// <summary>
        /// High and low start inverted, so the first price replaces both. High below low means no
        /// price has been seen. The visible pair works the same way.
        /// </summary>
        private sealed class PriceRange
        {
            public double high = double.MinValue;

            public double low = double.MaxValue;

            public Dictionary<long, double[]> levels;

            public double poc;

            public double valueAreaHigh;

            public double valueAreaLow;

            public double totalVolume;

            public double maxVolume;

            public double lastPrice = double.NaN;

            public double visibleHigh = double.MinValue;

            public double visibleLow = double.MaxValue;
        }

        private sealed class DiskCacheEntry
        {
            public long startTicks;

            public long endTicks;

            public Dictionary<long, double[]> levels;

            public long[] priceTicks;

            public double tickSize;

            public double[] buyVolumes;

            public double[] sellVolumes;

            public double[] totalVolumes;

            public double totalVolume;

            public double poc;

            public double valueAreaHigh;

            public double valueAreaLow;
        }

        private sealed class SvaDiskEntry
        {
            /// <summary>
            /// Volatile for the same cross-thread visibility. isLoaded and isDirty carry no such
            /// guarantee.
            /// </summary>
            public volatile bool isLoading;

            public bool isLoaded;

            public bool isDirty;

            public readonly Dictionary<long, DiskCacheEntry> entries = new Dictionary<long, DiskCacheEntry>(16);
        }
    }
}
