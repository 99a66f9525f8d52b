/*
 * Declares the type-wide state that every Indicator18 instance shares: HTTP clients and minimum
 * resend intervals for outgoing alerts, file paths in the user's Documents folder, lock objects
 * beside the lists, sets and dictionaries they sit next to, drawing colours, pens, brushes and
 * fonts, default numeric tables, and large lookup tables that assign setting keys to section
 * titles, component levels, descriptions and parent keys. All static initializers here run during
 * one type initialization, in textual order, before any instance exists. If any of them throws,
 * for example a Dictionary initializer that meets a duplicate key, the whole class fails with a
 * TypeInitializationException. Plain List, Dictionary, HashSet and Queue fields do not synchronise
 * themselves, which is why dedicated lock objects sit beside them; the Concurrent types are the
 * exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;
using ComponentRule = Trading.ComponentRegistry.ComponentRule;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Static long that starts at 0 and is shared by every instance. A plain ++ on a long is
        /// not atomic, so raising it from more than one thread needs Interlocked.Increment, or two
        /// callers can read the same value and one update is lost.
        /// </summary>
        private static long _sndAliasSeq;

        /// <summary>
        /// Starts false and is static, so a value written by one chart's instance is seen by every
        /// other instance for the rest of the process, not reset per chart.
        /// </summary>
        private static bool _soundDefaultsEnsured;

        /// <summary>
        /// One HttpClient reused for every request instead of one per call. Its 15-second Timeout
        /// covers each request sent through it, and a request that runs longer ends in a
        /// TaskCanceledException. HttpClient refuses a Timeout change after its first request, so a
        /// different timeout needs a separate client, as telegramHttp below shows.
        /// </summary>
        private static readonly System.Net.Http.HttpClient alertHubHttp
            = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // Rate-limit guards: prevent repeated spam when the same signal fires on multiple render frames / bars.
        private static readonly TimeSpan AlertHubDriftMinInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// The shortest alert-hub guard at one minute, a sixtieth of the hourly drift interval
        /// above it.
        /// </summary>
        private static readonly TimeSpan AlertHubSltpMinInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// This guard and the six below it, through AlertHubS4MinInterval, all hold 10 minutes (600
        /// s). Each is its own field, so changing one leaves the others untouched.
        /// </summary>
        private static readonly TimeSpan AlertHubBucketMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubConflictMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubStackedMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubSurgeMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubLiquidityRunMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubDeltaPartMinInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertHubS4MinInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Separate client so it can keep its own 10-second timeout against 15 seconds on
        /// alertHubHttp. A single static instance also reuses its connections across calls.
        /// </summary>
        private static readonly System.Net.Http.HttpClient telegramHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Confirmed messages are spaced six times wider than previews: 30 s here against 5 s for
        /// TelegramPreviewMinInterval.
        /// </summary>
        private static readonly TimeSpan TelegramConfirmedMinInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TelegramPreviewMinInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Same five-second span as TelegramPreviewMinInterval but a separate field, so the two can
        /// be tuned apart without touching each other.
        /// </summary>
        private static readonly TimeSpan LiveIntentEvalInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Resolved once during type initialization from the user's Documents folder and a resource
        /// string. If the Documents folder cannot be resolved, GetFolderPath returns an empty
        /// string and Path.Combine then returns the second part alone, a relative path taken
        /// against the process working directory.
        /// </summary>
        private static readonly string RealtimeSignalCsvPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            TextResources.alo());
        /// <summary>
        /// Static, so one lock covers every instance, which matches the single static path it sits
        /// beside. Being a private object, no code outside this type can take it.
        /// </summary>
        private static readonly object _realtimeSignalCsvLock = new();
        /// <summary>
        /// Built like RealtimeSignalCsvPath from the same Documents folder with a different
        /// resource string, so both files end up side by side.
        /// </summary>
        private static readonly string RealtimeSignalResultsCsvPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            TextResources.alP());

        /// <summary>
        /// Five ascending offsets whose gaps widen by one each step: 4, then +4 to 8, +5 to 13, +6
        /// to 19, +7 to 26, so the points spread out further from the start.
        /// </summary>
        private static readonly int[] CoverSampleOffsets = new int[] { 4, 8, 13, 19, 26 };

        // Pre-allocated transparent sentinel used when clearing a bar's colour.
        private static readonly System.Drawing.Color _clearBarColor = System.Drawing.Color.FromArgb(0, 0, 0, 0);
        
        /// <summary>
        /// Static lock: while one instance holds it, every other instance that asks for it waits,
        /// whichever chart it belongs to.
        /// </summary>
        private static readonly object _confluenceLock = new();

        /// <summary>
        /// Thirty seconds in raw ticks: 30 × TimeSpan.TicksPerSecond (10,000,000) = 300,000,000.
        /// Kept as a long so it can be compared directly with differences between DateTime.Ticks
        /// values without building a TimeSpan.
        /// </summary>
        private static readonly long DomFlowSaveEveryTicks = 30 * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Fifteen seconds in ticks, 150,000,000, half of DomFlowSaveEveryTicks. TicksPerSecond is
        /// a long, so the product is computed in long arithmetic and cannot overflow int.
        /// </summary>
        private static readonly long DomFlowRestoreWaitTicks = 15 * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Guards file input and output for the flow data. It is a separate object from
        /// _domFlowLogLock, so holding one never blocks a caller that only needs the other.
        /// </summary>
        private static readonly object _domFlowIoLock = new();
        /// <summary>
        /// Kept apart from _domFlowIoLock, so writing a log line never waits behind a long save or
        /// restore that holds the I/O lock.
        /// </summary>
        private static readonly object _domFlowLogLock = new();

        /// <summary>
        /// Lock object that sits beside s_domPark.
        /// </summary>
        private static readonly object s_domParkLock = new();
        /// <summary>
        /// Capacity 4 only sizes the first backing array; the list grows past four items when
        /// needed. List&lt;T&gt; does not synchronise itself, so access from different threads goes
        /// through s_domParkLock.
        /// </summary>
        private static readonly List<DomSnapshot2> s_domPark = new(4);
        
        /// <summary>
        /// Unlike most fields here it is not readonly, so it can be reassigned at run time, and
        /// every instance sees the new value at once.
        /// </summary>
        private static string _domMarkPath = TextResources.t();
        
        /// <summary>
        /// Caches reflection results by member name, so a property is looked up once rather than on
        /// each use. The default string comparer is ordinal and case-sensitive, so names that
        /// differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.PropertyInfo> _domMarkProps = new();
        /// <summary>
        /// Keyed by Type rather than by name, so each type gets its own cached MethodInfo, and two
        /// types with a method of the same name never share an entry.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.MethodInfo> _domMarkCmSetters = new();
        /// <summary>
        /// Field counterpart of _domMarkProps, also keyed by case-sensitive name. A plain
        /// Dictionary may be corrupted by two writers at once, so writes from several threads need
        /// a lock around them.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.FieldInfo> _domMarkFields = new();
        /// <summary>
        /// Separate lock for the log that sits beside the reflection caches, so logging never
        /// contends with other locks in this file.
        /// </summary>
        private static readonly object _domMarkLogLock = new();

        /// <summary>
        /// Compared with OrdinalIgnoreCase, so keys that differ only in letter case share one slot.
        /// Writing through the indexer with different casing replaces the earlier value; calling
        /// Add with such a key throws ArgumentException.
        /// </summary>
        private static readonly Dictionary<string, System.Drawing.Color> _qtThVars = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp, so the first elapsed-time
        /// test against it sees a gap of about two thousand years, longer than every interval
        /// declared in this file.
        /// </summary>
        private static DateTime _qtThUtc = DateTime.MinValue;
        /// <summary>
        /// Mutable static string, shared by every instance and replaced by assignment, not edited
        /// in place.
        /// </summary>
        private static string _qtThName = TextResources.t();
        /// <summary>
        /// Companion to _qtThName with the same life: static, reassignable, and seen by all
        /// instances.
        /// </summary>
        private static string _qtThSrc = TextResources.t();
        /// <summary>
        /// Lock object beside the _qtTh fields above; the dictionary and the plain DateTime and
        /// string fields do not synchronise themselves.
        /// </summary>
        private static readonly object _qtThLock = new();
        /// <summary>
        /// Seventeen entries, looked up case-insensitively like _qtThVars. Every colour uses
        /// three-argument FromArgb, so alpha is 255 and each is fully opaque. Because the
        /// collection initializer calls Add, two resource strings equal under OrdinalIgnoreCase
        /// would throw during type initialization and make the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, System.Drawing.Color> _qtThFallback = new(StringComparer.OrdinalIgnoreCase)
        {
            { TextResources.nU(), System.Drawing.Color.FromArgb(37, 46, 55) },
            { TextResources.nV(), System.Drawing.Color.FromArgb(19, 30, 40) },
            { TextResources.nv(), System.Drawing.Color.FromArgb(28, 38, 47) },
            { TextResources.alp(), System.Drawing.Color.FromArgb(19, 30, 40) },
            { TextResources.nu(), System.Drawing.Color.FromArgb(14, 19, 24) },
            { TextResources.nW(), System.Drawing.Color.FromArgb(37, 46, 55) },
            { TextResources.alQ(), System.Drawing.Color.FromArgb(186, 199, 215) },
            { TextResources.alq(), System.Drawing.Color.FromArgb(110, 119, 128) },
            { TextResources.alR(), System.Drawing.Color.FromArgb(255, 255, 255) },
            { TextResources.nw(), System.Drawing.Color.FromArgb(110, 222, 250) },
            { TextResources.alr(), System.Drawing.Color.FromArgb(62, 73, 84) },
            { TextResources.alS(), System.Drawing.Color.FromArgb(0, 86, 108) },
            { TextResources.als(), System.Drawing.Color.FromArgb(7, 130, 160) },
            { TextResources.nX(), System.Drawing.Color.FromArgb(255, 244, 13) },
            { TextResources.alT(), System.Drawing.Color.FromArgb(251, 87, 87) },
            { TextResources.alt(), System.Drawing.Color.FromArgb(55, 219, 186) },
            { TextResources.alU(), System.Drawing.Color.FromArgb(235, 96, 47) },
        };


        /// <summary>
        /// Lock object beside the s_sva fields, declared apart from s_svaDiskLock so the two kinds
        /// of work do not block each other.
        /// </summary>
        private static readonly object s_svaParkLock = new();
        /// <summary>
        /// Second lock in the pair, sitting beside s_svaDisk and s_svaDiskWrote.
        /// </summary>
        private static readonly object s_svaDiskLock = new();
        
        /// <summary>
        /// Ordinal, case-sensitive keys with a starting capacity of 4; the dictionary still grows
        /// beyond four entries.
        /// </summary>
        private static readonly Dictionary<string, SvaDiskEntry> s_svaDisk = new(4, StringComparer.Ordinal);
        /// <summary>
        /// HashSet.Add returns false when the key is already present, so one call both tests and
        /// records a key. Ordinal comparison makes keys case-sensitive.
        /// </summary>
        private static readonly HashSet<string> s_svaDiskWrote = new(StringComparer.Ordinal);

        /// <summary>
        /// Lock object beside s_domWinPark.
        /// </summary>
        private static readonly object s_domWinParkLock = new();
        /// <summary>
        /// Starting capacity 4 as with s_domPark; it grows past that, and it does not synchronise
        /// itself.
        /// </summary>
        private static readonly List<DomWindowItem> s_domWinPark = new(4);
        /// <summary>
        /// Lock object beside s_domWinLeft, separate from s_domWinParkLock.
        /// </summary>
        private static readonly object s_domWinLeftLock = new();
        /// <summary>
        /// Values are (bool, long) value tuples, copied when read. Changing Item1 or Item2 on a
        /// value taken from the dictionary leaves the stored entry unchanged until the tuple is
        /// written back by its key.
        /// </summary>
        private static readonly Dictionary<string, (bool, long)> s_domWinLeft = new(4, StringComparer.Ordinal);

        /// <summary>
        /// Twenty-five resource keys, five per row. The field is readonly, but only the array
        /// reference is fixed: storing into an element changes the defaults for every instance and,
        /// being internal, for other code in the assembly that reads it.
        /// </summary>
        internal static readonly string[] DomColKeysDefault =
        {
            TextResources.ye(), TextResources.Wq(), TextResources.uE(), TextResources.yb(), TextResources.yC(),
            TextResources.yH(), TextResources.yh(), TextResources.Wr(), TextResources.yF(), TextResources.yd(),
            TextResources.ya(), TextResources.yB(), TextResources.yE(), TextResources.yI(), TextResources.WS(),
            TextResources.Ws(), TextResources.yg(), TextResources.Wt(), TextResources.yf(), TextResources.yG(),
            TextResources.yi(), TextResources.yJ(), TextResources.yj(), TextResources.yK(), TextResources.yk(),
        };

        /// <summary>
        /// Shared across instances; List&lt;T&gt; does not synchronise itself, so
        /// _aggressionBucketLock sits next to it.
        /// </summary>
        private static readonly List<App.Planning.BarSnapshot> _aggressionBucketEvents = new();
        /// <summary>
        /// Lock object beside _aggressionBucketEvents.
        /// </summary>
        private static readonly object _aggressionBucketLock = new();
        /// <summary>
        /// Static list shared by every instance, with _deltaFlipLock beside it.
        /// </summary>
        private static readonly List<App.Planning.TickSnapshot> _deltaFlipEvents = new();
        /// <summary>
        /// Lock object beside _deltaFlipEvents.
        /// </summary>
        private static readonly object _deltaFlipLock = new();
        /// <summary>
        /// Static list shared by every instance, with _deltaPartLock beside it.
        /// </summary>
        private static readonly List<App.Planning.BarPatternFlags> _deltaPartEvents = new();
        /// <summary>
        /// Lock object beside _deltaPartEvents.
        /// </summary>
        private static readonly object _deltaPartLock = new();
        /// <summary>
        /// Lock object with no collection beside it; its name ties it to disk work.
        /// </summary>
        private static readonly object _fpDiskLock = new();
        /// <summary>
        /// Static list shared by every instance, with _lrLock beside it.
        /// </summary>
        private static readonly List<App.Planning.OrderInfo> _liquidityRuns = new();
        /// <summary>
        /// Lock object beside _liquidityRuns and _lrLastEmittedEndUtc.
        /// </summary>
        private static readonly object _lrLock = new();
        /// <summary>
        /// Starts at DateTime.MinValue, so any real end time compares later than it on first use.
        /// </summary>
        private static DateTime _lrLastEmittedEndUtc = DateTime.MinValue;
        /// <summary>
        /// Computed once during type initialization through SafeGetEasternTimeZone. An exception
        /// escaping that call would make the whole class fail with TypeInitializationException, and
        /// the zone is not looked up again afterwards.
        /// </summary>
        private static readonly TimeZoneInfo s_easternTimeZone = SafeGetEasternTimeZone();
        /// <summary>
        /// Third file path built from the Documents folder and a resource string, evaluated once
        /// like the CSV paths above.
        /// </summary>
        private static readonly string MicroLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            TextResources.alu());

        /// <summary>
        /// Read as row index to column index, each row sums to 1: 0.9896 + 0.0098 + 0.0006, 0.0165
        /// + 0.9744 + 0.0091 and 0.0 + 0.0283 + 0.9717 all give 1.0. The large diagonal keeps most
        /// of the weight in place. The zero in the last row gives no direct path from index 2 to
        /// index 0. Edits must keep each row summing to 1.
        /// </summary>
        private static readonly double[,] HmmDefaultTransition =
        {
            { 0.9896, 0.0098, 0.0006 },
            { 0.0165, 0.9744, 0.0091 },
            { 0.0, 0.0283, 0.9717 },
        };
        /// <summary>
        /// Three rows by five columns, the same shape as HmmDefaultSigma, so entry [i, j] here
        /// pairs with entry [i, j] there. Column 0 rises across the rows (16.8, 40.4, 114.1) while
        /// column 3 falls (1.2, 0.5, 0.12).
        /// </summary>
        private static readonly double[,] HmmDefaultMu =
        {
            { 16.8, 0.02, 1.0, 1.2, 0.015 },
            { 40.4, -0.05, 2.0, 0.5, 0.04 },
            { 114.1, -0.15, 3.5, 0.12, 0.1 },
        };
        /// <summary>
        /// Same 3 × 5 shape as HmmDefaultMu. Every entry is positive and none is zero, so dividing
        /// by any of them never divides by zero. Row 2 has the widest first column (70.1 against
        /// 5.4 and 9.7).
        /// </summary>
        private static readonly double[,] HmmDefaultSigma =
        {
            { 5.4, 0.05, 0.4, 0.3, 0.008 },
            { 9.7, 0.08, 0.8, 0.2, 0.02 },
            { 70.1, 0.12, 1.2, 0.08, 0.04 },
        };
        /// <summary>
        /// One value per row of the tables above: 20, 7 and 4, falling from row 0 to row 2.
        /// </summary>
        private static readonly double[] HmmDefaultNu = { 20.0, 7.0, 4.0 };
        /// <summary>
        /// Three starting weights summing to 1 (0.8 + 0.15 + 0.05), one per row of the tables
        /// above. Adding or removing a row in any table needs the same change in every other one,
        /// or the indexes stop lining up.
        /// </summary>
        private static readonly double[] HmmDefaultPi = { 0.8, 0.15, 0.05 };

        /// <summary>
        /// HashSet&lt;long&gt; ignores a repeated Add, so each long key is held at most once
        /// however often it is recorded.
        /// </summary>
        private static readonly HashSet<long> _ptNativeCoveredBars = new();
        /// <summary>
        /// Static long that starts at 0; a zero value has to be ruled out before it is used as a
        /// divisor or modulus.
        /// </summary>
        private static long _ptBarIntervalTicks;
        /// <summary>
        /// Also starts at 0 and is kept apart from _ptBarIntervalTicks, so the two tick intervals
        /// can differ.
        /// </summary>
        private static long _ptObservedIntervalTicks;
        /// <summary>
        /// Shared event list with _powerTradeLock beside it; List&lt;T&gt; does not synchronise
        /// itself.
        /// </summary>
        private static readonly List<PowerTradeEvent> _powerTradeEvents = new();
        /// <summary>
        /// Keyed by a long tick count. Stored lists are references: a list taken from this
        /// dictionary and then changed changes what the dictionary holds as well.
        /// </summary>
        private static readonly Dictionary<long, List<PowerTradeEvent>> _ptEventCacheByInterval = new();
        /// <summary>
        /// Lock object beside the power trade collections above.
        /// </summary>
        private static readonly object _powerTradeLock = new();
        /// <summary>
        /// One zero-capacity list shared by the whole type. Anything added to it would appear
        /// everywhere this instance is handed out, so it has to stay empty.
        /// </summary>
        private static readonly List<PowerTradeEvent> _emptyPtEvents = new(0);
        /// <summary>
        /// Snapshots keyed by an ordinal, case-sensitive symbol string; storing under an existing
        /// key through the indexer replaces the earlier snapshot.
        /// </summary>
        private static readonly Dictionary<string, PowerTradeSnapshot> _ptSnapBySym = new(StringComparer.Ordinal);
        /// <summary>
        /// Set of long keys; Add returns false for a key already seen, which lets one call both
        /// test and record it.
        /// </summary>
        private static readonly HashSet<long> _ptEventKeys = new();
        /// <summary>
        /// Internal and mutable, so other types in the assembly can read and set it; it starts at
        /// DateTime.MinValue.
        /// </summary>
        internal static DateTime _serverModeStartUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue, so the first elapsed-time test against it exceeds any interval.
        /// </summary>
        private static DateTime _ptLastPruneUtc = DateTime.MinValue;
        /// <summary>
        /// Internal timestamp starting at MinValue, writable from elsewhere in the assembly.
        /// </summary>
        internal static DateTime _ptLastVadHeuristicUtc = DateTime.MinValue;
        /// <summary>
        /// Static bool that starts false.
        /// </summary>
        private static bool _ptEventCacheEnabled;
        /// <summary>
        /// Static string with no initializer, so it starts as null, not empty; string.IsNullOrEmpty
        /// covers both cases.
        /// </summary>
        private static string _ptEventCacheSymbol;
        /// <summary>
        /// Default comparer for string, which is ordinal and case-sensitive; repeated adds of the
        /// same string are ignored.
        /// </summary>
        private static readonly HashSet<string> _ptEventCacheLoaded = new();
        /// <summary>
        /// Lock object beside the _ptEventCache fields.
        /// </summary>
        private static readonly object _ptCacheLock = new();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first elapsed-time test against it exceeds any
        /// interval.
        /// </summary>
        private static DateTime _ptVadSnapLastSaveUtc = DateTime.MinValue;
        /// <summary>
        /// Static long that starts at 0.
        /// </summary>
        private static long _ptVadSnapLastSaveInterval;
        /// <summary>
        /// Ordinal, case-sensitive set of strings; adding the same string twice keeps one entry.
        /// </summary>
        private static readonly HashSet<string> _ptVadDiskLoaded = new();
        /// <summary>
        /// Internal int counter starting at 0. ++ is not atomic, so increments from several threads
        /// need Interlocked.Increment to avoid lost counts. It stays within int range only up to
        /// 2,147,483,647.
        /// </summary>
        internal static int _ptStreamingEventCount;
        /// <summary>
        /// Internal counter like _ptStreamingEventCount, kept apart so the two counts can be told
        /// apart.
        /// </summary>
        internal static int _ptHistoricalEventCount;
        /// <summary>
        /// Internal int counter starting at 0; the same rule on atomic increments applies.
        /// </summary>
        internal static int _ptManualTickCount;
        /// <summary>
        /// Internal int counter starting at 0, separate from _ptManualTickCount.
        /// </summary>
        internal static int _ptManualDetectCount;
        /// <summary>
        /// Internal timestamp starting at MinValue, writable from anywhere in the assembly.
        /// </summary>
        internal static DateTime _ptLastStreamingUtc = DateTime.MinValue;
        /// <summary>
        /// Internal timestamp starting at MinValue, separate from _ptLastStreamingUtc.
        /// </summary>
        internal static DateTime _ptLastLiveTickUtc = DateTime.MinValue;
        /// <summary>
        /// Internal int starting at 0.
        /// </summary>
        internal static int _ptHistoricalTickFetched;
        /// <summary>
        /// Internal int starting at 0, separate from _ptHistoricalTickFetched.
        /// </summary>
        internal static int _ptHistoricalTickDetected;
        /// <summary>
        /// Internal, mutable string whose starting value comes from a resource string and is
        /// replaced by assignment.
        /// </summary>
        internal static string _ptHistoricalTickStatus = TextResources.alV();
        /// <summary>
        /// Four resource strings in a fixed order; the array is readonly, but its elements could
        /// still be overwritten.
        /// </summary>
        private static readonly string[] _ptPaidConnNames = { TextResources.alv(), TextResources.alW(), TextResources.alw(), TextResources.alX() };
        /// <summary>
        /// ConcurrentDictionary supports concurrent reads and writes without a lock of its own.
        /// Keys are ordinal and case-sensitive, and each maps to a DateTime.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _ptConnSeenUp = new(StringComparer.Ordinal);
        /// <summary>
        /// Set of strings with the default ordinal comparer; a repeated add keeps one entry.
        /// </summary>
        private static readonly HashSet<string> _ptCsvLoaded = new();

        /// <summary>
        /// Shared list with _stackedImbalanceKeys and _stackedImbalanceLock beside it.
        /// </summary>
        private static readonly List<App.Planning.SignalInfo> _stackedImbalanceEvents = new();
        /// <summary>
        /// Long keys kept in a set beside the list above; a repeated Add returns false and leaves
        /// the set unchanged.
        /// </summary>
        private static readonly HashSet<long> _stackedImbalanceKeys = new();
        /// <summary>
        /// Lock object beside the stacked imbalance list and key set.
        /// </summary>
        private static readonly object _stackedImbalanceLock = new();
        /// <summary>
        /// Queue of (double, double) pairs, dequeued in the order they were enqueued (first in,
        /// first out).
        /// </summary>
        private static readonly Queue<(double, double)> _surgeWindow = new();
        /// <summary>
        /// Shared list with _surgeLock beside it.
        /// </summary>
        private static readonly List<Trading.TickData> _surgeEvents = new();
        /// <summary>
        /// Lock object beside the _surge fields.
        /// </summary>
        private static readonly object _surgeLock = new();
        /// <summary>
        /// Starts at MinValue, so the first real bar time compares later than it.
        /// </summary>
        private static DateTime _surgeEarlySampledBarTime = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue and is kept apart from _surgeEarlySampledBarTime.
        /// </summary>
        private static DateTime _surgeLastBarTime = DateTime.MinValue;
        /// <summary>
        /// Shared list with _trappedLock beside it.
        /// </summary>
        private static readonly List<Trading.CandleData> _trappedEvents = new();
        /// <summary>
        /// Lock object beside _trappedEvents.
        /// </summary>
        private static readonly object _trappedLock = new();
        /// <summary>
        /// Shared list with _unfinishedLock beside it.
        /// </summary>
        private static readonly List<Trading.QuoteData> _unfinishedEvents = new();
        /// <summary>
        /// Lock object beside _unfinishedEvents.
        /// </summary>
        private static readonly object _unfinishedLock = new();

        /// <summary>
        /// Lock object beside the tick log date and flush timestamps.
        /// </summary>
        private static readonly object _tickLogLock = new();
        /// <summary>
        /// Starts at MinValue, so no real date equals it on first comparison.
        /// </summary>
        private static DateTime _tickLogDateUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue, so the first test against FlushInterval finds it far exceeded.
        /// </summary>
        private static DateTime _lastFlushUtc = DateTime.MinValue;
        /// <summary>
        /// Five seconds, written as a TimeSpan so it can be compared directly with the difference
        /// of two DateTime values.
        /// </summary>
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// ConcurrentQueue lets many producers enqueue and a consumer dequeue without a shared
        /// lock; TryDequeue returns false once the queue is empty.
        /// </summary>
        private static readonly ConcurrentQueue<LogEntry> _logQueue = new();
        /// <summary>
        /// Created unsignalled (false): Wait blocks until some caller calls Set, and it stays
        /// signalled until Reset.
        /// </summary>
        private static readonly System.Threading.ManualResetEventSlim _logSignal = new(false);
        /// <summary>
        /// Created signalled (true), so Wait returns at once until Reset is called. Waiting on it
        /// before anything has reset it therefore does not block.
        /// </summary>
        private static readonly System.Threading.ManualResetEventSlim _logShutdownDone = new(true);

        /// <summary>
        /// Shared list with _fluxLock beside it.
        /// </summary>
        private static readonly List<FluxFire> _fluxFires = new();
        /// <summary>
        /// Lock object beside the _flux collections.
        /// </summary>
        private static readonly object _fluxLock = new();
        /// <summary>
        /// Ordinal set of keys; Add returning false marks a key as already present.
        /// </summary>
        private static readonly HashSet<string> _fluxFiredKeys = new();
        /// <summary>
        /// Not readonly, so the whole list can be replaced by assigning a new one. That swaps a
        /// single reference, and a reader that already holds the old list keeps using it.
        /// </summary>
        private static List<FluxJsonPattern> _fluxJsonPatterns = new();
        /// <summary>
        /// Starts at MinValue, so any real file time compares later than it.
        /// </summary>
        private static DateTime _fluxJsonMtimeUtc = DateTime.MinValue;
        /// <summary>
        /// Internal, mutable status string that starts from a resource value.
        /// </summary>
        internal static string FluxJsonStatus = TextResources.alx();

        /// <summary>
        /// Lock object beside _ovTgLastTryUtc.
        /// </summary>
        private static readonly object _ovTgLock = new();
        /// <summary>
        /// Starts at MinValue, so the first elapsed-time test against it exceeds any interval.
        /// </summary>
        private static DateTime _ovTgLastTryUtc = DateTime.MinValue;
        /// <summary>
        /// Lock object beside the _ovUpd fields.
        /// </summary>
        private static readonly object _ovUpdLock = new();
        /// <summary>
        /// Starts at MinValue, like the other timestamps in this file.
        /// </summary>
        private static DateTime _ovUpdLastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Two static bools in one declaration, both starting false.
        /// </summary>
        private static bool _ovUpdAvailable, _ovUpdChecking;
        /// <summary>
        /// GDI+ Font shared by every instance and built once; the Font(string, float) constructor
        /// measures the size in points, here 9 pt bold. Disposing it from one instance would break
        /// drawing for all others, so ownership stays with the type.
        /// </summary>
        private static readonly System.Drawing.Font _ovTrialFont = new(TextResources.aD(), 9f, System.Drawing.FontStyle.Bold);

        /// <summary>
        /// Alpha 220 of 255, about 86% opaque, over green. Static brushes are shared by every
        /// instance and must not be disposed by any one of them.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _abFillBuy = new(System.Drawing.Color.FromArgb(220, 60, 205, 95));
        /// <summary>
        /// Sell counterpart of _abFillBuy at the same alpha, 220, over red.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _abFillSell = new(System.Drawing.Color.FromArgb(220, 232, 72, 72));
        /// <summary>
        /// Fully opaque (alpha 255), lighter green outline 1.1 pixels wide.
        /// </summary>
        private static readonly System.Drawing.Pen _abPenBuy = new(System.Drawing.Color.FromArgb(255, 130, 255, 160), 1.1f);
        /// <summary>
        /// Sell outline: alpha 255 and 1.1 width, like _abPenBuy, over a light red.
        /// </summary>
        private static readonly System.Drawing.Pen _abPenSell = new(System.Drawing.Color.FromArgb(255, 255, 140, 140), 1.1f);
        /// <summary>
        /// Near-white label text at full opacity.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _abLabelFg = new(System.Drawing.Color.FromArgb(255, 235, 235, 235));
        /// <summary>
        /// Black at alpha 170, about two-thirds opaque, so the chart stays faintly visible behind
        /// label text.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _abLabelBg = new(System.Drawing.Color.FromArgb(170, 0, 0, 0));
        /// <summary>
        /// Starts as Array.Empty, a shared zero-length array, so reading its Length is valid before
        /// anything has been cached.
        /// </summary>
        private static App.Planning.BarSnapshot[] _abSnapCache = Array.Empty<App.Planning.BarSnapshot>();
        /// <summary>
        /// Starts at -1, which no real Count (0 or more) can equal, so comparing it with the count
        /// of even an empty source reports a mismatch on first use.
        /// </summary>
        private static int _abSnapCacheCount = -1;

        /// <summary>
        /// Light grey at alpha 215, slightly more transparent than the other three colours that
        /// follow, which use 220.
        /// </summary>
        private static readonly System.Drawing.Color BarPocVolumeColor = System.Drawing.Color.FromArgb(215, 210, 210, 210);
        /// <summary>
        /// Green at alpha 220.
        /// </summary>
        private static readonly System.Drawing.Color BarPocPosColor = System.Drawing.Color.FromArgb(220, 70, 210, 120);
        /// <summary>
        /// Red at alpha 220, the same alpha as BarPocPosColor.
        /// </summary>
        private static readonly System.Drawing.Color BarPocNegColor = System.Drawing.Color.FromArgb(220, 240, 90, 90);
        /// <summary>
        /// Light blue at alpha 220.
        /// </summary>
        private static readonly System.Drawing.Color BarPocAbsColor = System.Drawing.Color.FromArgb(220, 90, 200, 235);

        /// <summary>
        /// Delegate built once from DelegateCache.Instance.CreateState, which binds the instance
        /// that DelegateCache.Instance returns during type initialization; later calls reuse this
        /// one delegate.
        /// </summary>
        private static readonly Func<SignalStateBase> s_newWallLife = new Func<SignalStateBase>(DelegateCache.Instance.CreateState);
        /// <summary>
        /// Lock object beside s_btwOwnerChart.
        /// </summary>
        private static readonly object s_btwLock = new();
        /// <summary>
        /// Mutable static string starting from a resource value, shared by every instance;
        /// reassigning it changes what all instances see.
        /// </summary>
        private static string s_btwOwnerChart = TextResources.DefaultSymbolName();
        /// <summary>
        /// static readonly and fixed at true for the life of the process; code that tests it always
        /// takes its true branch.
        /// </summary>
        private static readonly bool CvdStripRetired = true;

        /// <summary>
        /// Opaque colour, lighter than OvSurfaceBot (36, 45, 56 against 20, 26, 34).
        /// </summary>
        internal static readonly System.Drawing.Color OvSurfaceTop = System.Drawing.Color.FromArgb(36, 45, 56);
        /// <summary>
        /// Darker partner of OvSurfaceTop, lower in every channel.
        /// </summary>
        internal static readonly System.Drawing.Color OvSurfaceBot = System.Drawing.Color.FromArgb(20, 26, 34);
        /// <summary>
        /// Border colour; OvBorderDim is exactly 16 lower in each channel (112 to 96, 132 to 116,
        /// 152 to 136).
        /// </summary>
        internal static readonly System.Drawing.Color OvBorder = System.Drawing.Color.FromArgb(112, 132, 152);
        internal static readonly System.Drawing.Color OvBorderDim = System.Drawing.Color.FromArgb(96, 116, 136);
        /// <summary>
        /// Text tiers run from OvTextPri, the brightest, through OvTextSec to OvTextMuted, the
        /// darkest, in every channel.
        /// </summary>
        internal static readonly System.Drawing.Color OvTextPri = System.Drawing.Color.FromArgb(222, 230, 240);
        internal static readonly System.Drawing.Color OvTextSec = System.Drawing.Color.FromArgb(150, 168, 186);
        internal static readonly System.Drawing.Color OvTextMuted = System.Drawing.Color.FromArgb(130, 140, 152);
        /// <summary>
        /// Opaque accent colours; internal, so other types in the assembly can use the same values.
        /// </summary>
        internal static readonly System.Drawing.Color OvAccent = System.Drawing.Color.FromArgb(120, 200, 235);
        internal static readonly System.Drawing.Color OvWarn = System.Drawing.Color.FromArgb(255, 200, 90);
        internal static readonly System.Drawing.Color OvMark = System.Drawing.Color.FromArgb(146, 107, 207);
        internal static readonly System.Drawing.Color OvHot = System.Drawing.Color.FromArgb(255, 120, 90);

        /// <summary>
        /// Ten ascending positions from 0.0 to 1.0, spaced unevenly, with the tightest gap at the
        /// start (0.0 to 0.03). Each position lines up with the darkRampColors entry at the same
        /// index; for example, 0.5 lies between index 4 (0.45) and index 5 (0.55).
        /// </summary>
        private static readonly double[] darkRampStops = { 0.0, 0.03, 0.15, 0.3, 0.45, 0.55, 0.64, 0.74, 0.86, 1.0 };
        /// <summary>
        /// Ten packed integer colours, one per entry of darkRampStops; the two arrays must keep the
        /// same length and order.
        /// </summary>
        private static readonly int[] darkRampColors = { 0, 926284, 1460370, 2652876, 8568556, 15265522, 16576120, 16763904, 16741376, 14687766 };

        /// <summary>
        /// Regular 7-point font shared by every instance; like the other static GDI+ objects, it
        /// must not be disposed by any one instance.
        /// </summary>
        private static readonly System.Drawing.Font DomFlowVolFont = new(TextResources.aD(), 7f);
        /// <summary>
        /// The only instance field in this list: each indicator keeps its own copy. It starts at
        /// -1, below any real width, so the first comparison against a measured width cannot match.
        /// </summary>
        private float _lerpBarWidthF = -1f;
        /// <summary>
        /// Near-white pen with alpha 225 and width 1.25, shared by every instance.
        /// </summary>
        private static readonly System.Drawing.Pen _mPenNeutral = new(System.Drawing.Color.FromArgb(225, 240, 240, 255), 1.25f);
        /// <summary>
        /// Black brush at alpha 235, almost opaque.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _mMarkerHalo = new(System.Drawing.Color.FromArgb(235, 0, 0, 0));
        /// <summary>
        /// Brush over Color.White, fully opaque; shared and not to be disposed by any one instance.
        /// </summary>
        private static readonly System.Drawing.SolidBrush _mMarkerText = new(System.Drawing.Color.White);

        /// <summary>
        /// Six resource strings in a fixed order; an index outside 0 to 5 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] _tvNames =
        {
            TextResources.alY(), TextResources.aly(), TextResources.alZ(),
            TextResources.alz(), TextResources.aMA(), TextResources.aMa(),
        };

        /// <summary>
        /// Fixed at true for the life of the process, like CvdStripRetired.
        /// </summary>
        private static readonly bool TvMarksRetired = true;
        /// <summary>
        /// Fixed at true for the life of the process; code gated on it always takes the true
        /// branch.
        /// </summary>
        private static readonly bool UaRetired = true;

        /// <summary>
        /// Seven names, valid indexes 0 to 6. The resource strings at indexes 1 and 5 also appear
        /// in FpqTapeStyleNames and FpqCandleStyleNames respectively.
        /// </summary>
        private static readonly string[] FpqBarStyleNames = { TextResources.aKD(), TextResources.aMB(), TextResources.aMb(), TextResources.aMC(), TextResources.aMc(), TextResources.aMD(), TextResources.aMd() };
        /// <summary>
        /// Ten names, indexes 0 to 9; the first also opens FpqCandleStyleNames.
        /// </summary>
        private static readonly string[] FpqSchemeNames = { TextResources.aME(), TextResources.aMe(), TextResources.aMF(), TextResources.aMf(), TextResources.aMG(), TextResources.aMg(), TextResources.aMH(), TextResources.aMh(), TextResources.aMI(), TextResources.CA() };
        /// <summary>
        /// Eight names, indexes 0 to 7.
        /// </summary>
        private static readonly string[] FpqTapeDataNames = { TextResources.aMi(), TextResources.aMJ(), TextResources.aMj(), TextResources.aMK(), TextResources.aMk(), TextResources.aML(), TextResources.aMl(), TextResources.aMM() };
        /// <summary>
        /// Three names; the middle one is the same resource string as index 1 of FpqBarStyleNames.
        /// </summary>
        private static readonly string[] FpqTapeStyleNames = { TextResources.aMm(), TextResources.aMB(), TextResources.aMN() };
        /// <summary>
        /// Eight names; index 0 matches index 0 of FpqSchemeNames and index 5 matches index 2 of
        /// FpqBarStyleNames.
        /// </summary>
        private static readonly string[] FpqCandleStyleNames = { TextResources.aME(), TextResources.aMn(), TextResources.aMO(), TextResources.aMo(), TextResources.aMP(), TextResources.aMb(), TextResources.aMp(), TextResources.aMQ() };
        /// <summary>
        /// Three names whose first entry, from aDE, also starts FpqTapeAlertNames and FpqVaLabels.
        /// </summary>
        private static readonly string[] FpqSmoothTypeNames = { TextResources.aDE(), TextResources.aDD(), TextResources.aDd() };
        /// <summary>
        /// Three names, opening with the same resource string as FpqSmoothTypeNames.
        /// </summary>
        private static readonly string[] FpqTapeAlertNames = { TextResources.aDE(), TextResources.aMq(), TextResources.aMR() };
        /// <summary>
        /// Eight ascending step values, from 0 to 5 by one, then 8 and 10; an index picks a value,
        /// e.g. index 6 gives 8.
        /// </summary>
        private static readonly int[] FpqStepVals = { 0, 1, 2, 3, 4, 5, 8, 10 };
        /// <summary>
        /// Four labels, the first shared with FpqSmoothTypeNames and FpqTapeAlertNames.
        /// </summary>
        private static readonly string[] FpqVaLabels = { TextResources.aDE(), TextResources.aMr(), TextResources.aMS(), TextResources.aMs() };

        /// <summary>
        /// Forty-seven integer codes in three bands (1 to 9, 106 and 200 to 226, 301 to 320), each
        /// mapped to a resource string. The gaps are real: a missing code such as 3 has no entry,
        /// so the indexer throws KeyNotFoundException and TryGetValue returns false. Duplicate keys
        /// would throw during type initialization.
        /// </summary>
        private static readonly Dictionary<int, string> _qhFpAct = new()
        {
            { 1, TextResources.aMT() }, { 2, TextResources.aMt() }, { 4, TextResources.aMU() }, { 5, TextResources.aMu() },
            { 8, TextResources.akw() }, { 9, TextResources.aMV() }, { 106, TextResources.aMv() }, { 200, TextResources.aMW() },
            { 201, TextResources.aMw() }, { 205, TextResources.aMX() }, { 207, TextResources.aMx() }, { 208, TextResources.aMY() },
            { 209, TextResources.aMy() }, { 210, TextResources.aMZ() }, { 211, TextResources.aMz() }, { 212, TextResources.amA() },
            { 214, TextResources.ama() }, { 216, TextResources.amB() }, { 217, TextResources.amb() }, { 218, TextResources.amC() },
            { 219, TextResources.amc() }, { 221, TextResources.amD() }, { 222, TextResources.amd() }, { 223, TextResources.amE() },
            { 224, TextResources.ame() }, { 225, TextResources.amF() }, { 226, TextResources.amf() }, { 301, TextResources.amG() },
            { 302, TextResources.amg() }, { 303, TextResources.amH() }, { 304, TextResources.amh() }, { 305, TextResources.amI() },
            { 306, TextResources.ami() }, { 307, TextResources.amJ() }, { 308, TextResources.alk() }, { 309, TextResources.all() },
            { 310, TextResources.aLI() }, { 311, TextResources.amj() }, { 312, TextResources.amK() }, { 313, TextResources.acq() },
            { 314, TextResources.amk() }, { 315, TextResources.amL() }, { 316, TextResources.aml() }, { 317, TextResources.amM() },
            { 318, TextResources.amm() }, { 319, TextResources.amN() }, { 320, TextResources.amn() },
        };

        /// <summary>
        /// Integer codes mapped to resource strings. Several codes share a value (10 and 11, 56, 57
        /// and 121, 100 through 103), so the mapping is many-to-one and cannot be reversed by
        /// value. Keys are not listed in numeric order, which does not affect lookup, but each must
        /// appear only once or type initialization fails.
        /// </summary>
        private static readonly Dictionary<int, string> _qhDomAct = new()
        {
            { 1, TextResources.wE() }, { 2, TextResources.amO() }, { 3, TextResources.amo() }, { 4, TextResources.amP() },
            { 5, TextResources.amp() }, { 6, TextResources.amQ() }, { 7, TextResources.amq() }, { 8, TextResources.amR() },
            { 10, TextResources.amr() }, { 11, TextResources.amr() }, { 12, TextResources.amS() }, { 13, TextResources.amS() },
            { 14, TextResources.ams() }, { 15, TextResources.ams() }, { 16, TextResources.amT() }, { 17, TextResources.amT() },
            { 20, TextResources.amt() }, { 21, TextResources.amU() }, { 22, TextResources.amu() }, { 23, TextResources.amu() },
            { 24, TextResources.amV() }, { 25, TextResources.amV() }, { 26, TextResources.amv() }, { 27, TextResources.amv() },
            { 28, TextResources.amW() }, { 29, TextResources.amW() }, { 49, TextResources.amw() }, { 50, TextResources.amw() },
            { 51, TextResources.amw() }, { 52, TextResources.amX() }, { 53, TextResources.amx() }, { 54, TextResources.amY() },
            { 55, TextResources.amy() }, { 56, TextResources.amZ() }, { 57, TextResources.amZ() }, { 58, TextResources.amz() },
            { 59, TextResources.amz() }, { 60, TextResources.aNA() }, { 61, TextResources.aNA() }, { 66, TextResources.aNa() },
            { 67, TextResources.aNB() }, { 68, TextResources.aNb() }, { 69, TextResources.aNC() }, { 70, TextResources.aNc() },
            { 71, TextResources.aND() }, { 72, TextResources.aNd() }, { 73, TextResources.aNE() }, { 74, TextResources.aNE() },
            { 78, TextResources.aNe() }, { 79, TextResources.aNF() }, { 80, TextResources.aNF() }, { 81, TextResources.aNf() },
            { 82, TextResources.aNG() }, { 83, TextResources.aNg() }, { 84, TextResources.aNH() }, { 85, TextResources.aNH() },
            { 86, TextResources.aNh() }, { 87, TextResources.aNh() }, { 88, TextResources.aNI() }, { 89, TextResources.aNi() },
            { 90, TextResources.aNJ() }, { 91, TextResources.aNj() }, { 92, TextResources.aNK() }, { 93, TextResources.aNk() },
            { 94, TextResources.aNL() }, { 95, TextResources.aNl() }, { 96, TextResources.aNM() }, { 98, TextResources.aNm() },
            { 99, TextResources.aNN() }, { 100, TextResources.aNn() }, { 101, TextResources.aNn() }, { 102, TextResources.aNn() },
            { 103, TextResources.aNn() }, { 104, TextResources.aNO() }, { 105, TextResources.aNo() }, { 106, TextResources.aNP() },
            { 112, TextResources.aNp() }, { 113, TextResources.aNp() }, { 114, TextResources.aNQ() }, { 115, TextResources.aNQ() },
            { 121, TextResources.amZ() }, { 126, TextResources.amz() }, { 130, TextResources.aNA() }, { 131, TextResources.aNq() },
            { 132, TextResources.aNR() }, { 133, TextResources.aNr() }, { 134, TextResources.aNS() }, { 141, TextResources.aNs() },
            { 143, TextResources.aNT() }, { 161, TextResources.aNt() }, { 162, TextResources.aNU() }, { 163, TextResources.aNu() },
            { 144, TextResources.aNV() }, { 148, TextResources.aNv() }, { 149, TextResources.aNW() }, { 158, TextResources.aNw() },
            { 159, TextResources.aNX() }, { 150, TextResources.aNx() }, { 145, TextResources.aNY() }, { 146, TextResources.aNs() },
            { 147, TextResources.aNs() },
        };

        /// <summary>
        /// Lock object with no collection of its own beside it; its name ties it to a cache file.
        /// </summary>
        private static readonly object _rpCacheFileLock = new();
        /// <summary>
        /// Eight opaque colours, indexes 0 to 7; an index derived from a larger count needs
        /// reducing into that range, e.g. index 9 modulo 8 gives 1.
        /// </summary>
        private static readonly System.Drawing.Color[] RpColorPalette =
        {
            System.Drawing.Color.FromArgb(239, 83, 80),
            System.Drawing.Color.FromArgb(255, 167, 38),
            System.Drawing.Color.FromArgb(255, 213, 79),
            System.Drawing.Color.FromArgb(102, 187, 106),
            System.Drawing.Color.FromArgb(38, 166, 154),
            System.Drawing.Color.FromArgb(66, 165, 245),
            System.Drawing.Color.FromArgb(171, 120, 230),
            System.Drawing.Color.FromArgb(236, 240, 245),
        };
        /// <summary>
        /// Five slots that line up with the five values of RpIdcByIdx; every slot starts at the
        /// default nint value.
        /// </summary>
        private static readonly nint[] _rpCursorCache = new nint[5];
        /// <summary>
        /// Five integer values, one per slot of _rpCursorCache, so both arrays must keep the same
        /// length and order.
        /// </summary>
        private static readonly int[] RpIdcByIdx = { 32646, 32644, 32645, 32642, 32643 };

        /// <summary>
        /// Resource string read once during type initialization and then fixed for the process.
        /// </summary>
        private static readonly string BaseIndicatorName = TextResources.XL();

        /// <summary>
        /// Five opaque colours, indexes 0 to 4.
        /// </summary>
        private static readonly System.Drawing.Color[] ForceColors =
        {
            System.Drawing.Color.FromArgb(100, 180, 255),
            System.Drawing.Color.FromArgb(80, 220, 200),
            System.Drawing.Color.FromArgb(100, 220, 100),
            System.Drawing.Color.FromArgb(180, 130, 255),
            System.Drawing.Color.FromArgb(255, 180, 80),
        };

        /// <summary>
        /// Three ascending values: 30, then 60 (twice 30), then 240 (four times 60).
        /// </summary>
        private static readonly int[] VS_SCALES_MIN = { 30, 60, 240 };

        /// <summary>
        /// Yellow at alpha 240, the most opaque of the colours in this group.
        /// </summary>
        private static readonly System.Drawing.Color VwapLineColor = System.Drawing.Color.FromArgb(240, 255, 215, 90);
        /// <summary>
        /// The three colours from here down share the RGB value (95, 205, 235) and differ only in
        /// alpha, 195, 140 and 95, so each step outward is drawn fainter.
        /// </summary>
        private static readonly System.Drawing.Color VwapSd1Color = System.Drawing.Color.FromArgb(195, 95, 205, 235);
        private static readonly System.Drawing.Color VwapSd2Color = System.Drawing.Color.FromArgb(140, 95, 205, 235);
        private static readonly System.Drawing.Color VwapSd3Color = System.Drawing.Color.FromArgb(95, 95, 205, 235);
        /// <summary>
        /// Dark background at alpha 195, the same alpha as VwapSd1Color.
        /// </summary>
        private static readonly System.Drawing.Color VwapLabelBg = System.Drawing.Color.FromArgb(195, 19, 30, 40);
        /// <summary>
        /// Fixed at true for the life of the process, like the other flags of this kind.
        /// </summary>
        private static readonly bool VwapOverlayRetired = true;

        /// <summary>
        /// Each group takes a title string and a sort index. Indexes here lie between -9210 (this
        /// one, the lowest) and -9060 (_secTradeAuto, the highest), and gaps such as -9200, -9198
        /// and -9195 leave room to insert a group between neighbours.
        /// </summary>
        private static readonly SettingItemSeparatorGroup _secLicense = new(TextResources.aLf(), -9210);
        private static readonly SettingItemSeparatorGroup _secPowerTrades = new(TextResources.aNy(), -9200);
        private static readonly SettingItemSeparatorGroup _secPowerTradesAdv = new(TextResources.aNZ(), -9198);
        private static readonly SettingItemSeparatorGroup _secBtDisplay = new(TextResources.aNz(), -9195);
        private static readonly SettingItemSeparatorGroup _secAdaptive = new(TextResources.anA(), -9190);
        private static readonly SettingItemSeparatorGroup _secAggression = new(TextResources.aLd(), -9180);
        private static readonly SettingItemSeparatorGroup _secAbsorption = new(TextResources.Ri(), -9175);
        /// <summary>
        /// At -9162, _secDom has the highest index of the DOM groups (-9171 to -9162). Sorted by
        /// index, it follows its eight DOM subsections even though it is declared before them, and
        /// it comes after _secAbsorption (-9175) and before _secSound (-9160).
        /// </summary>
        private static readonly SettingItemSeparatorGroup _secDom = new(TextResources.ana(), -9162);
        private static readonly SettingItemSeparatorGroup _secDomLadder = new(TextResources.anB(), -9171);
        private static readonly SettingItemSeparatorGroup _secDomColumns = new(TextResources.anb(), -9169);
        private static readonly SettingItemSeparatorGroup _secDomAbsMbo = new(TextResources.anC(), -9168);
        private static readonly SettingItemSeparatorGroup _secDomTape = new(TextResources.anc(), -9167);
        private static readonly SettingItemSeparatorGroup _secDomFlow = new(TextResources.anD(), -9166);
        private static readonly SettingItemSeparatorGroup _secDomWindow = new(TextResources.@and(), -9165);
        private static readonly SettingItemSeparatorGroup _secDomLines = new(TextResources.anE(), -9164);
        private static readonly SettingItemSeparatorGroup _secDomSupport = new(TextResources.ane(), -9163);

        /// <summary>
        /// Maps setting keys to one of seven section strings (aLi, aLJ, xS, xt, aLj, aLK, aLk),
        /// none of which is a DOM separator title above. Ordinal, case-sensitive keys; a duplicate
        /// key would throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> _domLadderSection = new(StringComparer.Ordinal)
        {
            { TextResources.amO(), TextResources.aLi() }, { TextResources.amo(), TextResources.aLi() }, { TextResources.amP(), TextResources.aLi() },
            { TextResources.amp(), TextResources.aLi() }, { TextResources.amq(), TextResources.aLi() }, { TextResources.aNa(), TextResources.aLi() },
            { TextResources.aNB(), TextResources.aLi() }, { TextResources.aNb(), TextResources.aLi() }, { TextResources.aNC(), TextResources.aLi() },
            { TextResources.aNc(), TextResources.aLi() }, { TextResources.aND(), TextResources.aLi() }, { TextResources.aNe(), TextResources.aLi() },
            { TextResources.anF(), TextResources.aLi() }, { TextResources.anf(), TextResources.aLi() }, { TextResources.aNT(), TextResources.aLi() },
            { TextResources.aNu(), TextResources.aLi() }, { TextResources.aNt(), TextResources.aLi() }, { TextResources.anG(), TextResources.aLi() },
            { TextResources.ang(), TextResources.aLi() }, { TextResources.anH(), TextResources.aLi() }, { TextResources.anh(), TextResources.aLi() },
            { TextResources.anI(), TextResources.aLi() }, { TextResources.aNr(), TextResources.aLi() }, { TextResources.aNK(), TextResources.aLi() },
            { TextResources.aNk(), TextResources.aLi() }, { TextResources.aNL(), TextResources.aLJ() }, { TextResources.aNl(), TextResources.aLi() },
            { TextResources.amQ(), TextResources.aLJ() }, { TextResources.ani(), TextResources.aLJ() }, { TextResources.anJ(), TextResources.aLJ() },
            { TextResources.anj(), TextResources.aLJ() }, { TextResources.anK(), TextResources.aLJ() }, { TextResources.aNE(), TextResources.aLJ() },
            { TextResources.aNg(), TextResources.aLJ() }, { TextResources.aNH(), TextResources.aLJ() }, { TextResources.aNh(), TextResources.aLJ() },
            { TextResources.ank(), TextResources.aLJ() }, { TextResources.aNM(), TextResources.aLJ() }, { TextResources.amR(), TextResources.aLJ() },
            { TextResources.amt(), TextResources.xS() }, { TextResources.amu(), TextResources.xS() }, { TextResources.amV(), TextResources.xS() },
            { TextResources.amv(), TextResources.xS() }, { TextResources.amU(), TextResources.xS() }, { TextResources.amW(), TextResources.xS() },
            { TextResources.anL(), TextResources.xS() }, { TextResources.anl(), TextResources.xS() }, { TextResources.anM(), TextResources.xS() },
            { TextResources.anm(), TextResources.xS() }, { TextResources.anN(), TextResources.xS() }, { TextResources.aNN(), TextResources.xt() },
            { TextResources.aNn(), TextResources.xt() }, { TextResources.aNO(), TextResources.xt() }, { TextResources.ann(), TextResources.xt() },
            { TextResources.anO(), TextResources.xt() }, { TextResources.ano(), TextResources.xt() }, { TextResources.aNo(), TextResources.xt() },
            { TextResources.aNY(), TextResources.xt() }, { TextResources.aNp(), TextResources.xt() }, { TextResources.aNQ(), TextResources.xt() },
            { TextResources.anP(), TextResources.xt() }, { TextResources.aNP(), TextResources.xt() }, { TextResources.aNW(), TextResources.xt() },
            { TextResources.aNw(), TextResources.xt() }, { TextResources.anp(), TextResources.xt() }, { TextResources.anQ(), TextResources.xt() },
            { TextResources.aNX(), TextResources.xt() }, { TextResources.anq(), TextResources.xt() }, { TextResources.anR(), TextResources.xt() },
            { TextResources.anr(), TextResources.aLj() }, { TextResources.anS(), TextResources.aLj() }, { TextResources.aNx(), TextResources.xt() },
            { TextResources.ans(), TextResources.xS() }, { TextResources.aNU(), TextResources.xS() }, { TextResources.anT(), TextResources.xS() },
            { TextResources.amZ(), TextResources.aLj() }, { TextResources.amz(), TextResources.aLj() }, { TextResources.aNJ(), TextResources.aLj() },
            { TextResources.amX(), TextResources.aLj() }, { TextResources.aNA(), TextResources.aLj() }, { TextResources.ant(), TextResources.aLj() },
            { TextResources.anU(), TextResources.aLj() }, { TextResources.anu(), TextResources.aLj() }, { TextResources.aNi(), TextResources.aLj() },
            { TextResources.aNV(), TextResources.aLK() }, { TextResources.aNI(), TextResources.aLK() }, { TextResources.aNq(), TextResources.aLK() },
            { TextResources.aNv(), TextResources.aLK() }, { TextResources.aNR(), TextResources.aLK() }, { TextResources.aNS(), TextResources.aLK() },
            { TextResources.anV(), TextResources.aLk() },
        };

        /// <summary>
        /// Seventeen keys, each of which also maps to ComponentRule.Level17 in _settingExactMap. A
        /// HashSet initializer calls Add, which returns false on a repeat instead of throwing, so a
        /// duplicate here would be silently collapsed rather than failing like a Dictionary
        /// initializer.
        /// </summary>
        private static readonly HashSet<string> _domTierHidden = new(StringComparer.Ordinal)
        {
            TextResources.amY(), TextResources.amx(), TextResources.amy(), TextResources.aNm(), TextResources.aNd(), TextResources.anv(),
            TextResources.anW(), TextResources.anw(), TextResources.anX(), TextResources.anx(), TextResources.anY(), TextResources.any(),
            TextResources.aNF(), TextResources.anZ(), TextResources.anz(), TextResources.aOA(), TextResources.aOa(),
        };

        /// <summary>
        /// The same four keys map to ComponentRule.Level0 in _settingExactMap and, in
        /// _bigTradesSection, to the resource string from aLf that also titles _secLicense.
        /// </summary>
        private static readonly HashSet<string> _licenseAllTiers = new(StringComparer.Ordinal)
        {
            TextResources.aOB(), TextResources.alM(), TextResources.aOb(), TextResources.aOC(),
        };

        /// <summary>
        /// At -9065, this group sits between _secFlux (-9070) and _secTradeAuto (-9060) by index,
        /// even though it is declared first in this block.
        /// </summary>
        private static readonly SettingItemSeparatorGroup _secAlertHub = new(TextResources.aOc(), -9065);
        /// <summary>
        /// -9136 and -9135 place these two groups between _secCvdStats (-9137) and _secGap (-9130)
        /// by index.
        /// </summary>
        private static readonly SettingItemSeparatorGroup _secSessionLevels = new(TextResources.aOD(), -9136);
        private static readonly SettingItemSeparatorGroup _secLvn = new(TextResources.aOd(), -9135);
        /// <summary>
        /// -9160 falls between _secDom (-9162) and _secFootprint (-9150), so it lies after the DOM
        /// groups by index.
        /// </summary>
        private static readonly SettingItemSeparatorGroup _secSound = new(TextResources.aOE(), -9160);
        private static readonly SettingItemSeparatorGroup _secFootprint = new(TextResources.aLL(), -9150);
        private static readonly SettingItemSeparatorGroup _secImbalance = new(TextResources.akX(), -9149);
        private static readonly SettingItemSeparatorGroup _secPocVa = new(TextResources.aOe(), -9148);
        private static readonly SettingItemSeparatorGroup _secCandles = new(TextResources.aOF(), -9146);
        private static readonly SettingItemSeparatorGroup _secFootprintAdv = new(TextResources.aOf(), -9140);
        private static readonly SettingItemSeparatorGroup _secRangeProfile = new(TextResources.aOG(), -9139);
        private static readonly SettingItemSeparatorGroup _secCvdStats = new(TextResources.aOg(), -9137);
        private static readonly SettingItemSeparatorGroup _secGap = new(TextResources.aOH(), -9130);
        private static readonly SettingItemSeparatorGroup _secComposite = new(TextResources.aOh(), -9120);
        private static readonly SettingItemSeparatorGroup _secBoxForce = new(TextResources.aOI(), -9110);
        private static readonly SettingItemSeparatorGroup _secVwap = new(TextResources.aOi(), -9100);
        private static readonly SettingItemSeparatorGroup _secBigAdv = new(TextResources.aOJ(), -9090);
        private static readonly SettingItemSeparatorGroup _secOrderFlow = new(TextResources.aOj(), -9080);
        private static readonly SettingItemSeparatorGroup _secFlux = new(TextResources.aOK(), -9070);
        private static readonly SettingItemSeparatorGroup _secTradeAuto = new(TextResources.aOk(), -9060);

        /// <summary>
        /// Maps setting keys to ten section strings. Three of them are the titles used by separator
        /// groups above: aLf for _secLicense, aLd for _secAggression and Ri for _secAbsorption.
        /// Keys are ordinal and case-sensitive, and any duplicate throws during type
        /// initialization.
        /// </summary>
        private static readonly Dictionary<string, string> _bigTradesSection = new(StringComparer.Ordinal)
        {
            { TextResources.amn(), TextResources.aLE() }, { TextResources.amb(), TextResources.aLE() }, { TextResources.amC(), TextResources.aLE() },
            { TextResources.amc(), TextResources.aLE() }, { TextResources.aOL(), TextResources.aLE() }, { TextResources.amD(), TextResources.aLE() },
            { TextResources.ame(), TextResources.aLE() }, { TextResources.aOl(), TextResources.aLE() }, { TextResources.aOM(), TextResources.aLE() },
            { TextResources.amd(), TextResources.aLE() }, { TextResources.amE(), TextResources.aLE() }, { TextResources.aOm(), TextResources.aLd() },
            { TextResources.aON(), TextResources.aLc() }, { TextResources.aOn(), TextResources.aOO() }, { TextResources.aOo(), TextResources.aLc() },
            { TextResources.aOP(), TextResources.aLd() }, { TextResources.aOp(), TextResources.aLE() }, { TextResources.aOQ(), TextResources.aLE() },
            { TextResources.aOq(), TextResources.aLE() }, { TextResources.aOR(), TextResources.aLE() }, { TextResources.aOr(), TextResources.aLE() },
            { TextResources.aOS(), TextResources.aLE() }, { TextResources.aOs(), TextResources.aLE() }, { TextResources.aOT(), TextResources.aLE() },
            { TextResources.amL(), TextResources.aLE() }, { TextResources.aOt(), TextResources.aLE() }, { TextResources.aOU(), TextResources.aLE() },
            { TextResources.aOu(), TextResources.aLe() }, { TextResources.aOV(), TextResources.aLe() }, { TextResources.aLz(), TextResources.aLe() },
            { TextResources.ala(), TextResources.aLe() }, { TextResources.aOv(), TextResources.aLe() }, { TextResources.aOW(), TextResources.aLe() },
            { TextResources.alB(), TextResources.aLe() }, { TextResources.alb(), TextResources.aLe() }, { TextResources.aOw(), TextResources.aLd() },
            { TextResources.amg(), TextResources.aLd() }, { TextResources.aOX(), TextResources.aLF() }, { TextResources.aOx(), TextResources.aLF() },
            { TextResources.all(), TextResources.aLF() }, { TextResources.aOY(), TextResources.aLF() }, { TextResources.aOy(), TextResources.aLF() },
            { TextResources.aOZ(), TextResources.aLF() }, { TextResources.aOz(), TextResources.aLF() }, { TextResources.aoA(), TextResources.aLF() },
            { TextResources.aoa(), TextResources.aLF() }, { TextResources.aoB(), TextResources.aLF() }, { TextResources.aob(), TextResources.aLF() },
            { TextResources.aoC(), TextResources.aLF() }, { TextResources.aoc(), TextResources.aLF() }, { TextResources.aoD(), TextResources.aLF() },
            { TextResources.amH(), TextResources.Ri() }, { TextResources.amA(), TextResources.Ri() }, { TextResources.aod(), TextResources.Ri() },
            { TextResources.aoE(), TextResources.Ri() }, { TextResources.aoe(), TextResources.Ri() }, { TextResources.aoF(), TextResources.Ri() },
            { TextResources.aof(), TextResources.Ri() }, { TextResources.aoG(), TextResources.Ri() }, { TextResources.aog(), TextResources.Ri() },
            { TextResources.aoH(), TextResources.Ri() }, { TextResources.aoh(), TextResources.Ri() }, { TextResources.aoI(), TextResources.Ri() },
            { TextResources.aOB(), TextResources.aLf() }, { TextResources.alM(), TextResources.aLf() }, { TextResources.aOb(), TextResources.aLf() },
            { TextResources.aOC(), TextResources.aLf() }, { TextResources.aoi(), TextResources.aOO() }, { TextResources.amG(), TextResources.aOO() },
            { TextResources.aoJ(), TextResources.aLD() }, { TextResources.aoj(), TextResources.aLd() }, { TextResources.aoK(), TextResources.aOO() },
            { TextResources.aok(), TextResources.aLc() }, { TextResources.aoL(), TextResources.aLc() }, { TextResources.aol(), TextResources.aLd() },
            { TextResources.aoM(), TextResources.aLD() }, { TextResources.aom(), TextResources.aLc() }, { TextResources.aoN(), TextResources.aLc() },
            { TextResources.aon(), TextResources.aLc() }, { TextResources.aoO(), TextResources.aLc() }, { TextResources.aoo(), TextResources.aLc() },
            { TextResources.aoP(), TextResources.aLc() }, { TextResources.aop(), TextResources.aLc() }, { TextResources.aMZ(), TextResources.aOO() },
            { TextResources.amN(), TextResources.aOO() }, { TextResources.acO(), TextResources.aOO() }, { TextResources.aoQ(), TextResources.aLE() },
            { TextResources.aoq(), TextResources.aLc() }, { TextResources.aoR(), TextResources.aLc() }, { TextResources.aor(), TextResources.aLE() },
            { TextResources.aoS(), TextResources.aLE() }, { TextResources.aos(), TextResources.aLE() }, { TextResources.aoT(), TextResources.aot() },
            { TextResources.aoU(), TextResources.aot() }, { TextResources.aou(), TextResources.aot() }, { TextResources.aoV(), TextResources.aot() },
            { TextResources.aov(), TextResources.aot() }, { TextResources.aoW(), TextResources.aot() }, { TextResources.aow(), TextResources.aot() },
            { TextResources.aoX(), TextResources.aot() }, { TextResources.aox(), TextResources.aot() }, { TextResources.ama(), TextResources.aOO() },
            { TextResources.aoY(), TextResources.aLc() }, { TextResources.aMz(), TextResources.aLd() }, { TextResources.aoy(), TextResources.aLc() },
            { TextResources.aoZ(), TextResources.aLD() }, { TextResources.aml(), TextResources.aLD() }, { TextResources.aoz(), TextResources.aLd() },
            { TextResources.aPA(), TextResources.aLc() }, { TextResources.aPa(), TextResources.aLc() }, { TextResources.aPB(), TextResources.aLD() },
            { TextResources.aPb(), TextResources.aOO() },
        };

        /// <summary>
        /// Exact-key table from setting key to ComponentRule, with ordinal, case-sensitive
        /// matching, so a key spelled with different case finds nothing. Values span Level0 to
        /// Level17, and Level2 does not appear. At well over three hundred entries, a single
        /// repeated key would throw in the initializer and take the whole class down with
        /// TypeInitializationException, so new keys must be checked against existing ones.
        /// </summary>
        private static readonly Dictionary<string, ComponentRule> _settingExactMap = new(StringComparer.Ordinal)
        {
            { TextResources.aPC(), ComponentRule.Level5 }, { TextResources.aPc(), ComponentRule.Level5 }, { TextResources.aPD(), ComponentRule.Level5 },
            { TextResources.aPd(), ComponentRule.Level5 }, { TextResources.aPE(), ComponentRule.Level5 }, { TextResources.aPe(), ComponentRule.Level5 },
            { TextResources.aPF(), ComponentRule.Level5 }, { TextResources.aPf(), ComponentRule.Level5 }, { TextResources.aPG(), ComponentRule.Level5 },
            { TextResources.aPg(), ComponentRule.Level5 }, { TextResources.aPH(), ComponentRule.Level5 }, { TextResources.aPh(), ComponentRule.Level12 },
            { TextResources.aPI(), ComponentRule.Level5 }, { TextResources.aPi(), ComponentRule.Level5 }, { TextResources.aPJ(), ComponentRule.Level5 },
            { TextResources.aPj(), ComponentRule.Level5 }, { TextResources.aPK(), ComponentRule.Level5 }, { TextResources.aPk(), ComponentRule.Level5 },
            { TextResources.aPL(), ComponentRule.Level5 }, { TextResources.aPl(), ComponentRule.Level5 }, { TextResources.aPM(), ComponentRule.Level5 },
            { TextResources.aPm(), ComponentRule.Level5 }, { TextResources.aPN(), ComponentRule.Level5 }, { TextResources.aPn(), ComponentRule.Level5 },
            { TextResources.aPO(), ComponentRule.Level5 }, { TextResources.aPo(), ComponentRule.Level5 }, { TextResources.aPP(), ComponentRule.Level5 },
            { TextResources.aPp(), ComponentRule.Level5 }, { TextResources.aPQ(), ComponentRule.Level5 }, { TextResources.aPq(), ComponentRule.Level5 },
            { TextResources.aPR(), ComponentRule.Level5 },
            { TextResources.aOB(), ComponentRule.Level0 }, { TextResources.alM(), ComponentRule.Level0 }, { TextResources.aOb(), ComponentRule.Level0 },
            { TextResources.aOC(), ComponentRule.Level0 }, { TextResources.aPB(), ComponentRule.Level0 }, { TextResources.aoJ(), ComponentRule.Level0 },
            { TextResources.aoM(), ComponentRule.Level0 }, { TextResources.aoZ(), ComponentRule.Level0 }, { TextResources.aPa(), ComponentRule.Level0 },
            { TextResources.aml(), ComponentRule.Level0 }, { TextResources.aOp(), ComponentRule.Level0 }, { TextResources.aOQ(), ComponentRule.Level0 },
            { TextResources.aOq(), ComponentRule.Level0 }, { TextResources.aOR(), ComponentRule.Level0 }, { TextResources.aOr(), ComponentRule.Level0 },
            { TextResources.aOS(), ComponentRule.Level0 }, { TextResources.aOs(), ComponentRule.Level0 }, { TextResources.aOT(), ComponentRule.Level0 },
            { TextResources.aOu(), ComponentRule.Level0 }, { TextResources.aOV(), ComponentRule.Level0 }, { TextResources.aLz(), ComponentRule.Level0 },
            { TextResources.ala(), ComponentRule.Level0 }, { TextResources.aOv(), ComponentRule.Level0 }, { TextResources.aOW(), ComponentRule.Level0 },
            { TextResources.alB(), ComponentRule.Level0 }, { TextResources.alb(), ComponentRule.Level0 }, { TextResources.aPr(), ComponentRule.Level0 },
            { TextResources.aPS(), ComponentRule.Level0 }, { TextResources.aOt(), ComponentRule.Level0 }, { TextResources.aOU(), ComponentRule.Level0 },
            { TextResources.amL(), ComponentRule.Level0 },
            { TextResources.aPs(), ComponentRule.Level6 }, { TextResources.aPT(), ComponentRule.Level0 }, { TextResources.aPt(), ComponentRule.Level0 },
            { TextResources.aPU(), ComponentRule.Level0 }, { TextResources.aPu(), ComponentRule.Level0 }, { TextResources.aPV(), ComponentRule.Level6 },
            { TextResources.aPv(), ComponentRule.Level6 }, { TextResources.aPW(), ComponentRule.Level6 }, { TextResources.aPw(), ComponentRule.Level6 },
            { TextResources.aPX(), ComponentRule.Level6 }, { TextResources.aPx(), ComponentRule.Level6 }, { TextResources.aPY(), ComponentRule.Level6 },
            { TextResources.aPy(), ComponentRule.Level6 }, { TextResources.aPZ(), ComponentRule.Level6 }, { TextResources.aPz(), ComponentRule.Level6 },
            { TextResources.apA(), ComponentRule.Level6 }, { TextResources.apa(), ComponentRule.Level6 }, { TextResources.apB(), ComponentRule.Level6 },
            { TextResources.apb(), ComponentRule.Level6 },
            { TextResources.apC(), ComponentRule.Level4 }, { TextResources.apc(), ComponentRule.Level4 }, { TextResources.apD(), ComponentRule.Level4 },
            { TextResources.apd(), ComponentRule.Level4 }, { TextResources.apE(), ComponentRule.Level4 }, { TextResources.ape(), ComponentRule.Level4 },
            { TextResources.apF(), ComponentRule.Level4 }, { TextResources.apf(), ComponentRule.Level4 }, { TextResources.apG(), ComponentRule.Level4 },
            { TextResources.apg(), ComponentRule.Level4 }, { TextResources.apH(), ComponentRule.Level4 }, { TextResources.aph(), ComponentRule.Level4 },
            { TextResources.apI(), ComponentRule.Level4 }, { TextResources.api(), ComponentRule.Level4 },
            { TextResources.apJ(), ComponentRule.Level3 }, { TextResources.apj(), ComponentRule.Level6 }, { TextResources.apK(), ComponentRule.Level6 },
            { TextResources.apk(), ComponentRule.Level6 }, { TextResources.aoL(), ComponentRule.Level0 }, { TextResources.aoN(), ComponentRule.Level0 },
            { TextResources.apL(), ComponentRule.Level1 }, { TextResources.apl(), ComponentRule.Level1 }, { TextResources.apM(), ComponentRule.Level1 },
            { TextResources.apm(), ComponentRule.Level1 }, { TextResources.apN(), ComponentRule.Level1 }, { TextResources.aMT(), ComponentRule.Level1 },
            { TextResources.apn(), ComponentRule.Level1 }, { TextResources.apO(), ComponentRule.Level1 }, { TextResources.apo(), ComponentRule.Level1 },
            { TextResources.apP(), ComponentRule.Level1 }, { TextResources.app(), ComponentRule.Level1 }, { TextResources.apQ(), ComponentRule.Level1 },
            { TextResources.apq(), ComponentRule.Level1 }, { TextResources.apR(), ComponentRule.Level1 }, { TextResources.apr(), ComponentRule.Level1 },
            { TextResources.apS(), ComponentRule.Level1 }, { TextResources.aps(), ComponentRule.Level1 }, { TextResources.apT(), ComponentRule.Level1 },
            { TextResources.apt(), ComponentRule.Level1 }, { TextResources.apU(), ComponentRule.Level1 }, { TextResources.apu(), ComponentRule.Level1 },
            { TextResources.apV(), ComponentRule.Level1 }, { TextResources.apv(), ComponentRule.Level1 }, { TextResources.apW(), ComponentRule.Level1 },
            { TextResources.apw(), ComponentRule.Level1 }, { TextResources.apX(), ComponentRule.Level1 }, { TextResources.apx(), ComponentRule.Level1 },
            { TextResources.apY(), ComponentRule.Level1 }, { TextResources.apy(), ComponentRule.Level1 }, { TextResources.amI(), ComponentRule.Level1 },
            { TextResources.apZ(), ComponentRule.Level11 }, { TextResources.amk(), ComponentRule.Level11 }, { TextResources.aMX(), ComponentRule.Level11 },
            { TextResources.apz(), ComponentRule.Level11 }, { TextResources.aQA(), ComponentRule.Level11 }, { TextResources.aMy(), ComponentRule.Level11 },
            { TextResources.aQa(), ComponentRule.Level11 }, { TextResources.aMv(), ComponentRule.Level11 }, { TextResources.aMx(), ComponentRule.Level11 },
            { TextResources.aQB(), ComponentRule.Level11 }, { TextResources.amM(), ComponentRule.Level11 }, { TextResources.aQb(), ComponentRule.Level11 },
            { TextResources.aQC(), ComponentRule.Level11 }, { TextResources.aQc(), ComponentRule.Level11 }, { TextResources.aQD(), ComponentRule.Level11 },
            { TextResources.amm(), ComponentRule.Level11 }, { TextResources.aQd(), ComponentRule.Level11 }, { TextResources.aQE(), ComponentRule.Level11 },
            { TextResources.aQe(), ComponentRule.Level11 }, { TextResources.aQF(), ComponentRule.Level11 }, { TextResources.aQf(), ComponentRule.Level11 },
            { TextResources.aQG(), ComponentRule.Level11 }, { TextResources.aQg(), ComponentRule.Level11 }, { TextResources.aQH(), ComponentRule.Level11 },
            { TextResources.aQh(), ComponentRule.Level11 },
            { TextResources.ami(), ComponentRule.Level1 }, { TextResources.aQI(), ComponentRule.Level1 }, { TextResources.aQi(), ComponentRule.Level1 },
            { TextResources.aQJ(), ComponentRule.Level1 }, { TextResources.aQj(), ComponentRule.Level1 }, { TextResources.aQK(), ComponentRule.Level1 },
            { TextResources.aQk(), ComponentRule.Level1 }, { TextResources.aQL(), ComponentRule.Level1 }, { TextResources.aQl(), ComponentRule.Level1 },
            { TextResources.aMW(), ComponentRule.Level1 }, { TextResources.aQM(), ComponentRule.Level1 }, { TextResources.aQm(), ComponentRule.Level1 },
            { TextResources.aQN(), ComponentRule.Level1 },
            { TextResources.amj(), ComponentRule.Level11 }, { TextResources.aQn(), ComponentRule.Level11 }, { TextResources.amK(), ComponentRule.Level1 },
            { TextResources.amB(), ComponentRule.Level1 },
            { TextResources.amn(), ComponentRule.Level0 }, { TextResources.amb(), ComponentRule.Level0 }, { TextResources.amC(), ComponentRule.Level0 },
            { TextResources.amc(), ComponentRule.Level0 }, { TextResources.aOL(), ComponentRule.Level11 }, { TextResources.amD(), ComponentRule.Level0 },
            { TextResources.ame(), ComponentRule.Level0 }, { TextResources.aOl(), ComponentRule.Level0 }, { TextResources.aOM(), ComponentRule.Level0 },
            { TextResources.amd(), ComponentRule.Level0 }, { TextResources.amE(), ComponentRule.Level0 },
            { TextResources.acq(), ComponentRule.Level1 }, { TextResources.aQO(), ComponentRule.Level1 }, { TextResources.aQo(), ComponentRule.Level1 },
            { TextResources.wE(), ComponentRule.Level17 }, { TextResources.amr(), ComponentRule.Level17 }, { TextResources.amS(), ComponentRule.Level17 },
            { TextResources.aNs(), ComponentRule.Level17 }, { TextResources.amO(), ComponentRule.Level17 }, { TextResources.amo(), ComponentRule.Level17 },
            { TextResources.amP(), ComponentRule.Level17 }, { TextResources.amp(), ComponentRule.Level17 }, { TextResources.aQP(), ComponentRule.Level17 },
            { TextResources.ams(), ComponentRule.Level17 }, { TextResources.amT(), ComponentRule.Level17 }, { TextResources.aQp(), ComponentRule.Level17 },
            { TextResources.amQ(), ComponentRule.Level17 }, { TextResources.ani(), ComponentRule.Level17 }, { TextResources.aNg(), ComponentRule.Level17 },
            { TextResources.aNM(), ComponentRule.Level17 }, { TextResources.aNH(), ComponentRule.Level17 }, { TextResources.aNh(), ComponentRule.Level17 },
            { TextResources.anz(), ComponentRule.Level17 }, { TextResources.ank(), ComponentRule.Level17 }, { TextResources.amq(), ComponentRule.Level17 },
            { TextResources.anJ(), ComponentRule.Level17 }, { TextResources.anj(), ComponentRule.Level17 }, { TextResources.anK(), ComponentRule.Level17 },
            { TextResources.amR(), ComponentRule.Level17 }, { TextResources.amt(), ComponentRule.Level17 }, { TextResources.amu(), ComponentRule.Level17 },
            { TextResources.amV(), ComponentRule.Level17 }, { TextResources.amv(), ComponentRule.Level17 }, { TextResources.amU(), ComponentRule.Level17 },
            { TextResources.anL(), ComponentRule.Level17 }, { TextResources.amW(), ComponentRule.Level17 }, { TextResources.amw(), ComponentRule.Level17 },
            { TextResources.amZ(), ComponentRule.Level17 }, { TextResources.amz(), ComponentRule.Level17 }, { TextResources.aNJ(), ComponentRule.Level17 },
            { TextResources.amX(), ComponentRule.Level17 }, { TextResources.aNA(), ComponentRule.Level17 }, { TextResources.amY(), ComponentRule.Level17 },
            { TextResources.anU(), ComponentRule.Level17 }, { TextResources.ant(), ComponentRule.Level17 }, { TextResources.amx(), ComponentRule.Level17 },
            { TextResources.aNm(), ComponentRule.Level17 }, { TextResources.aNN(), ComponentRule.Level17 }, { TextResources.aNn(), ComponentRule.Level17 },
            { TextResources.aNO(), ComponentRule.Level17 }, { TextResources.ann(), ComponentRule.Level17 }, { TextResources.ano(), ComponentRule.Level17 },
            { TextResources.aNo(), ComponentRule.Level17 }, { TextResources.aNY(), ComponentRule.Level17 }, { TextResources.anO(), ComponentRule.Level17 },
            { TextResources.anV(), ComponentRule.Level17 }, { TextResources.aNT(), ComponentRule.Level17 }, { TextResources.aNt(), ComponentRule.Level17 },
            { TextResources.aNu(), ComponentRule.Level17 }, { TextResources.anG(), ComponentRule.Level17 }, { TextResources.ang(), ComponentRule.Level17 },
            { TextResources.anH(), ComponentRule.Level17 }, { TextResources.anh(), ComponentRule.Level17 }, { TextResources.anI(), ComponentRule.Level17 },
            { TextResources.aNK(), ComponentRule.Level17 }, { TextResources.aNk(), ComponentRule.Level17 }, { TextResources.aNL(), ComponentRule.Level17 },
            { TextResources.aNl(), ComponentRule.Level17 }, { TextResources.aNV(), ComponentRule.Level17 }, { TextResources.aNv(), ComponentRule.Level17 },
            { TextResources.aNp(), ComponentRule.Level17 }, { TextResources.aNQ(), ComponentRule.Level17 }, { TextResources.anP(), ComponentRule.Level17 },
            { TextResources.aNP(), ComponentRule.Level17 }, { TextResources.aNW(), ComponentRule.Level17 }, { TextResources.aNw(), ComponentRule.Level17 },
            { TextResources.anp(), ComponentRule.Level17 }, { TextResources.anQ(), ComponentRule.Level17 }, { TextResources.aNX(), ComponentRule.Level17 },
            { TextResources.anq(), ComponentRule.Level17 }, { TextResources.anR(), ComponentRule.Level17 }, { TextResources.anr(), ComponentRule.Level17 },
            { TextResources.anS(), ComponentRule.Level17 }, { TextResources.aNx(), ComponentRule.Level17 }, { TextResources.ans(), ComponentRule.Level17 },
            { TextResources.aNU(), ComponentRule.Level17 }, { TextResources.anT(), ComponentRule.Level17 }, { TextResources.aNq(), ComponentRule.Level17 },
            { TextResources.aNR(), ComponentRule.Level17 }, { TextResources.aNr(), ComponentRule.Level17 }, { TextResources.aNS(), ComponentRule.Level17 },
            { TextResources.amy(), ComponentRule.Level17 }, { TextResources.aNI(), ComponentRule.Level17 }, { TextResources.aNi(), ComponentRule.Level17 },
            { TextResources.anu(), ComponentRule.Level17 }, { TextResources.aNa(), ComponentRule.Level17 }, { TextResources.aNE(), ComponentRule.Level17 },
            { TextResources.aOA(), ComponentRule.Level17 }, { TextResources.aOa(), ComponentRule.Level17 }, { TextResources.aNB(), ComponentRule.Level17 },
            { TextResources.aNb(), ComponentRule.Level17 }, { TextResources.aNC(), ComponentRule.Level17 }, { TextResources.aNc(), ComponentRule.Level17 },
            { TextResources.aND(), ComponentRule.Level17 }, { TextResources.anx(), ComponentRule.Level17 }, { TextResources.anW(), ComponentRule.Level17 },
            { TextResources.anw(), ComponentRule.Level17 }, { TextResources.anX(), ComponentRule.Level17 }, { TextResources.anv(), ComponentRule.Level17 },
            { TextResources.aNd(), ComponentRule.Level17 }, { TextResources.aQQ(), ComponentRule.Level17 }, { TextResources.aQq(), ComponentRule.Level17 },
            { TextResources.aQR(), ComponentRule.Level17 }, { TextResources.anY(), ComponentRule.Level17 }, { TextResources.any(), ComponentRule.Level17 },
            { TextResources.aNe(), ComponentRule.Level17 }, { TextResources.anF(), ComponentRule.Level17 }, { TextResources.anf(), ComponentRule.Level17 },
            { TextResources.aNG(), ComponentRule.Level17 }, { TextResources.aNf(), ComponentRule.Level17 }, { TextResources.anl(), ComponentRule.Level17 },
            { TextResources.anM(), ComponentRule.Level17 }, { TextResources.anm(), ComponentRule.Level17 }, { TextResources.anN(), ComponentRule.Level17 },
            { TextResources.aNF(), ComponentRule.Level17 }, { TextResources.anZ(), ComponentRule.Level17 },
            { TextResources.aQr(), ComponentRule.Level11 }, { TextResources.aQS(), ComponentRule.Level1 }, { TextResources.aQs(), ComponentRule.Level1 },
            { TextResources.aQT(), ComponentRule.Level1 }, { TextResources.aQt(), ComponentRule.Level1 }, { TextResources.aQU(), ComponentRule.Level1 },
            { TextResources.aQu(), ComponentRule.Level1 }, { TextResources.aQV(), ComponentRule.Level1 }, { TextResources.aQv(), ComponentRule.Level1 },
            { TextResources.aMw(), ComponentRule.Level1 }, { TextResources.aQW(), ComponentRule.Level1 }, { TextResources.aQw(), ComponentRule.Level1 },
            { TextResources.aQX(), ComponentRule.Level1 }, { TextResources.aQx(), ComponentRule.Level1 }, { TextResources.aQY(), ComponentRule.Level1 },
            { TextResources.amF(), ComponentRule.Level1 }, { TextResources.aQy(), ComponentRule.Level1 }, { TextResources.aQZ(), ComponentRule.Level1 },
            { TextResources.aQz(), ComponentRule.Level1 }, { TextResources.aqA(), ComponentRule.Level1 }, { TextResources.aqa(), ComponentRule.Level1 },
            { TextResources.aqB(), ComponentRule.Level1 }, { TextResources.aqb(), ComponentRule.Level1 }, { TextResources.aqC(), ComponentRule.Level1 },
            { TextResources.aqc(), ComponentRule.Level1 }, { TextResources.aqD(), ComponentRule.Level1 }, { TextResources.aqd(), ComponentRule.Level1 },
            { TextResources.aqE(), ComponentRule.Level1 }, { TextResources.aqe(), ComponentRule.Level1 }, { TextResources.aqF(), ComponentRule.Level1 },
            { TextResources.aqf(), ComponentRule.Level1 },
            { TextResources.aOo(), ComponentRule.Level0 }, { TextResources.aON(), ComponentRule.Level0 }, { TextResources.aoi(), ComponentRule.Level0 },
            { TextResources.amG(), ComponentRule.Level0 }, { TextResources.aok(), ComponentRule.Level0 }, { TextResources.aom(), ComponentRule.Level0 },
            { TextResources.aon(), ComponentRule.Level0 }, { TextResources.aoO(), ComponentRule.Level0 }, { TextResources.aop(), ComponentRule.Level0 },
            { TextResources.aMZ(), ComponentRule.Level0 }, { TextResources.amN(), ComponentRule.Level0 }, { TextResources.acO(), ComponentRule.Level0 },
            { TextResources.aoQ(), ComponentRule.Level0 }, { TextResources.aoq(), ComponentRule.Level0 }, { TextResources.aoR(), ComponentRule.Level0 },
            { TextResources.aor(), ComponentRule.Level0 }, { TextResources.aoS(), ComponentRule.Level0 }, { TextResources.aos(), ComponentRule.Level0 },
            { TextResources.ama(), ComponentRule.Level0 }, { TextResources.aoY(), ComponentRule.Level0 }, { TextResources.aoy(), ComponentRule.Level0 },
            { TextResources.aPA(), ComponentRule.Level0 }, { TextResources.aPb(), ComponentRule.Level0 },
            { TextResources.aqG(), ComponentRule.Level5 }, { TextResources.aMt(), ComponentRule.Level1 }, { TextResources.aqg(), ComponentRule.Level5 },
            { TextResources.aqH(), ComponentRule.Level5 }, { TextResources.aqh(), ComponentRule.Level5 }, { TextResources.aqI(), ComponentRule.Level5 },
            { TextResources.aMu(), ComponentRule.Level1 }, { TextResources.aqi(), ComponentRule.Level1 }, { TextResources.aqJ(), ComponentRule.Level1 },
            { TextResources.aqj(), ComponentRule.Level1 }, { TextResources.aqK(), ComponentRule.Level1 }, { TextResources.aMU(), ComponentRule.Level1 },
            { TextResources.aqk(), ComponentRule.Level1 },
            { TextResources.aqL(), ComponentRule.Level11 }, { TextResources.aql(), ComponentRule.Level11 }, { TextResources.aqM(), ComponentRule.Level11 },
            { TextResources.aqm(), ComponentRule.Level11 }, { TextResources.aqN(), ComponentRule.Level11 }, { TextResources.aqn(), ComponentRule.Level11 },
            { TextResources.aqO(), ComponentRule.Level11 }, { TextResources.aqo(), ComponentRule.Level11 }, { TextResources.aMV(), ComponentRule.Level11 },
            { TextResources.aqP(), ComponentRule.Level11 }, { TextResources.aqp(), ComponentRule.Level11 }, { TextResources.aqQ(), ComponentRule.Level11 },
            { TextResources.aqq(), ComponentRule.Level11 }, { TextResources.aqR(), ComponentRule.Level11 }, { TextResources.aqr(), ComponentRule.Level11 },
            { TextResources.aqS(), ComponentRule.Level11 }, { TextResources.aqs(), ComponentRule.Level11 }, { TextResources.aqT(), ComponentRule.Level11 },
            { TextResources.aqt(), ComponentRule.Level11 }, { TextResources.aqU(), ComponentRule.Level11 }, { TextResources.aqu(), ComponentRule.Level11 },
            { TextResources.aqV(), ComponentRule.Level11 }, { TextResources.amf(), ComponentRule.Level11 }, { TextResources.aqv(), ComponentRule.Level11 },
            { TextResources.aqW(), ComponentRule.Level11 }, { TextResources.aqw(), ComponentRule.Level11 },
            { TextResources.aqX(), ComponentRule.Level1 }, { TextResources.aqx(), ComponentRule.Level1 }, { TextResources.aqY(), ComponentRule.Level1 },
            { TextResources.amh(), ComponentRule.Level1 }, { TextResources.aqy(), ComponentRule.Level1 }, { TextResources.aqZ(), ComponentRule.Level1 },
            { TextResources.aqz(), ComponentRule.Level1 }, { TextResources.aRA(), ComponentRule.Level1 }, { TextResources.akw(), ComponentRule.Level1 },
            { TextResources.aRa(), ComponentRule.Level1 }, { TextResources.aRB(), ComponentRule.Level1 }, { TextResources.aRb(), ComponentRule.Level1 },
            { TextResources.aRC(), ComponentRule.Level1 }, { TextResources.aRc(), ComponentRule.Level1 },
            { TextResources.alk(), ComponentRule.Level11 }, { TextResources.aRD(), ComponentRule.Level11 }, { TextResources.aRd(), ComponentRule.Level11 },
            { TextResources.aRE(), ComponentRule.Level11 }, { TextResources.aRe(), ComponentRule.Level11 }, { TextResources.aRF(), ComponentRule.Level11 },
            { TextResources.aRf(), ComponentRule.Level11 }, { TextResources.aRG(), ComponentRule.Level11 }, { TextResources.aRg(), ComponentRule.Level11 },
            { TextResources.aRH(), ComponentRule.Level11 }, { TextResources.aRh(), ComponentRule.Level11 }, { TextResources.aRI(), ComponentRule.Level11 },
            { TextResources.aRi(), ComponentRule.Level11 }, { TextResources.aRJ(), ComponentRule.Level11 }, { TextResources.aRj(), ComponentRule.Level11 },
            { TextResources.aRK(), ComponentRule.Level11 }, { TextResources.aRk(), ComponentRule.Level11 }, { TextResources.aRL(), ComponentRule.Level11 },
            { TextResources.aRl(), ComponentRule.Level11 }, { TextResources.aRM(), ComponentRule.Level11 }, { TextResources.aRm(), ComponentRule.Level11 },
            { TextResources.aRN(), ComponentRule.Level11 }, { TextResources.aRn(), ComponentRule.Level11 }, { TextResources.aRO(), ComponentRule.Level11 },
            { TextResources.aRo(), ComponentRule.Level11 }, { TextResources.aRP(), ComponentRule.Level11 }, { TextResources.aRp(), ComponentRule.Level11 },
            { TextResources.aRQ(), ComponentRule.Level11 }, { TextResources.aRq(), ComponentRule.Level11 }, { TextResources.aRR(), ComponentRule.Level11 },
            { TextResources.aRr(), ComponentRule.Level11 }, { TextResources.aRS(), ComponentRule.Level11 }, { TextResources.aRs(), ComponentRule.Level11 },
            { TextResources.aRT(), ComponentRule.Level11 },
            { TextResources.aRt(), ComponentRule.Level1 }, { TextResources.aRU(), ComponentRule.Level1 }, { TextResources.aRu(), ComponentRule.Level1 },
            { TextResources.aRV(), ComponentRule.Level1 }, { TextResources.aLI(), ComponentRule.Level0 }, { TextResources.aRv(), ComponentRule.Level1 },
            { TextResources.aRW(), ComponentRule.Level1 }, { TextResources.aRw(), ComponentRule.Level1 }, { TextResources.aRX(), ComponentRule.Level1 },
            { TextResources.aMY(), ComponentRule.Level1 }, { TextResources.aRx(), ComponentRule.Level1 }, { TextResources.aRY(), ComponentRule.Level1 },
            { TextResources.aRy(), ComponentRule.Level12 }, { TextResources.aRZ(), ComponentRule.Level5 }, { TextResources.aRz(), ComponentRule.Level5 },
            { TextResources.arA(), ComponentRule.Level12 }, { TextResources.ara(), ComponentRule.Level5 }, { TextResources.arB(), ComponentRule.Level5 },
            { TextResources.arb(), ComponentRule.Level5 }, { TextResources.arC(), ComponentRule.Level5 }, { TextResources.arc(), ComponentRule.Level10 },
            { TextResources.arD(), ComponentRule.Level10 }, { TextResources.ard(), ComponentRule.Level10 }, { TextResources.arE(), ComponentRule.Level10 },
            { TextResources.aOm(), ComponentRule.Level0 }, { TextResources.aOw(), ComponentRule.Level0 }, { TextResources.amg(), ComponentRule.Level0 },
            { TextResources.aOX(), ComponentRule.Level13 }, { TextResources.aOx(), ComponentRule.Level13 }, { TextResources.all(), ComponentRule.Level13 },
            { TextResources.aOY(), ComponentRule.Level13 }, { TextResources.aOy(), ComponentRule.Level13 }, { TextResources.aOZ(), ComponentRule.Level13 },
            { TextResources.aOz(), ComponentRule.Level13 }, { TextResources.aoA(), ComponentRule.Level13 }, { TextResources.aoa(), ComponentRule.Level13 },
            { TextResources.aoB(), ComponentRule.Level13 }, { TextResources.aob(), ComponentRule.Level13 }, { TextResources.aoC(), ComponentRule.Level13 },
            { TextResources.aoc(), ComponentRule.Level13 }, { TextResources.aoD(), ComponentRule.Level13 },
            { TextResources.aoT(), ComponentRule.Level16 }, { TextResources.aoU(), ComponentRule.Level16 }, { TextResources.aou(), ComponentRule.Level16 },
            { TextResources.aoV(), ComponentRule.Level16 }, { TextResources.aov(), ComponentRule.Level16 }, { TextResources.aoW(), ComponentRule.Level16 },
            { TextResources.aow(), ComponentRule.Level16 }, { TextResources.aoX(), ComponentRule.Level16 }, { TextResources.aox(), ComponentRule.Level16 },
            { TextResources.are(), ComponentRule.Level15 }, { TextResources.arF(), ComponentRule.Level15 }, { TextResources.arf(), ComponentRule.Level15 },
            { TextResources.arG(), ComponentRule.Level15 }, { TextResources.arg(), ComponentRule.Level15 }, { TextResources.arH(), ComponentRule.Level15 },
            { TextResources.arh(), ComponentRule.Level15 }, { TextResources.arI(), ComponentRule.Level15 }, { TextResources.ari(), ComponentRule.Level15 },
            { TextResources.arJ(), ComponentRule.Level15 }, { TextResources.arj(), ComponentRule.Level15 },
            { TextResources.amH(), ComponentRule.Level0 }, { TextResources.amA(), ComponentRule.Level0 }, { TextResources.aod(), ComponentRule.Level0 },
            { TextResources.aoE(), ComponentRule.Level0 }, { TextResources.aoe(), ComponentRule.Level0 }, { TextResources.aoF(), ComponentRule.Level0 },
            { TextResources.aof(), ComponentRule.Level0 }, { TextResources.aoG(), ComponentRule.Level0 }, { TextResources.aog(), ComponentRule.Level0 },
            { TextResources.aoH(), ComponentRule.Level0 }, { TextResources.aoh(), ComponentRule.Level0 }, { TextResources.aoI(), ComponentRule.Level0 },
            { TextResources.aoj(), ComponentRule.Level0 }, { TextResources.aol(), ComponentRule.Level0 }, { TextResources.aMz(), ComponentRule.Level0 },
            { TextResources.aoz(), ComponentRule.Level0 },
            { TextResources.arK(), ComponentRule.Level1 }, { TextResources.ark(), ComponentRule.Level1 },
            { TextResources.arL(), ComponentRule.Level8 }, { TextResources.arl(), ComponentRule.Level8 }, { TextResources.arM(), ComponentRule.Level8 },
            { TextResources.arm(), ComponentRule.Level8 }, { TextResources.arN(), ComponentRule.Level8 }, { TextResources.arn(), ComponentRule.Level8 },
            { TextResources.arO(), ComponentRule.Level8 }, { TextResources.aro(), ComponentRule.Level8 }, { TextResources.arP(), ComponentRule.Level8 },
            { TextResources.arp(), ComponentRule.Level8 }, { TextResources.arQ(), ComponentRule.Level8 }, { TextResources.arq(), ComponentRule.Level8 },
            { TextResources.arR(), ComponentRule.Level8 }, { TextResources.arr(), ComponentRule.Level8 },
            { TextResources.arS(), ComponentRule.Level7 }, { TextResources.ars(), ComponentRule.Level7 }, { TextResources.arT(), ComponentRule.Level7 },
            { TextResources.art(), ComponentRule.Level7 }, { TextResources.arU(), ComponentRule.Level7 }, { TextResources.aru(), ComponentRule.Level7 },
            { TextResources.arV(), ComponentRule.Level7 }, { TextResources.arv(), ComponentRule.Level7 }, { TextResources.arW(), ComponentRule.Level7 },
            { TextResources.arw(), ComponentRule.Level7 }, { TextResources.arX(), ComponentRule.Level7 }, { TextResources.arx(), ComponentRule.Level7 },
            { TextResources.arY(), ComponentRule.Level7 }, { TextResources.ary(), ComponentRule.Level7 }, { TextResources.arZ(), ComponentRule.Level7 },
            { TextResources.arz(), ComponentRule.Level7 }, { TextResources.aSA(), ComponentRule.Level7 }, { TextResources.aSa(), ComponentRule.Level7 },
            { TextResources.aSB(), ComponentRule.Level8 }, { TextResources.aSb(), ComponentRule.Level8 }, { TextResources.aSC(), ComponentRule.Level8 },
            { TextResources.aSc(), ComponentRule.Level8 },
            { TextResources.amJ(), ComponentRule.Level11 }, { TextResources.aSD(), ComponentRule.Level11 }, { TextResources.aSd(), ComponentRule.Level11 },
            { TextResources.aSE(), ComponentRule.Level8 }, { TextResources.aSe(), ComponentRule.Level8 },
            { TextResources.aSF(), ComponentRule.Level3 }, { TextResources.aSf(), ComponentRule.Level3 }, { TextResources.aSG(), ComponentRule.Level3 },
            { TextResources.aSg(), ComponentRule.Level3 }, { TextResources.aSH(), ComponentRule.Level3 }, { TextResources.aSh(), ComponentRule.Level3 },
            { TextResources.aSI(), ComponentRule.Level3 }, { TextResources.aSi(), ComponentRule.Level3 }, { TextResources.aSJ(), ComponentRule.Level3 },
            { TextResources.aSj(), ComponentRule.Level3 }, { TextResources.aSK(), ComponentRule.Level3 }, { TextResources.aSk(), ComponentRule.Level3 },
            { TextResources.aSL(), ComponentRule.Level3 }, { TextResources.aSl(), ComponentRule.Level3 }, { TextResources.aSM(), ComponentRule.Level3 },
            { TextResources.aSm(), ComponentRule.Level3 }, { TextResources.aSN(), ComponentRule.Level3 },
            { TextResources.aoo(), ComponentRule.Level0 }, { TextResources.aoP(), ComponentRule.Level0 },
            { TextResources.aSn(), ComponentRule.Level9 }, { TextResources.aSO(), ComponentRule.Level9 }, { TextResources.aSo(), ComponentRule.Level9 },
            { TextResources.aSP(), ComponentRule.Level9 }, { TextResources.aSp(), ComponentRule.Level9 },
            { TextResources.aSQ(), ComponentRule.Level14 }, { TextResources.aSq(), ComponentRule.Level14 }, { TextResources.aSR(), ComponentRule.Level14 },
            { TextResources.aSr(), ComponentRule.Level14 },
            { TextResources.aSS(), ComponentRule.Level10 }, { TextResources.aOP(), ComponentRule.Level0 },
        };

        /// <summary>
        /// Maps a setting key to a description string. Most keys also appear in _settingExactMap; a
        /// key missing here simply has no entry, so TryGetValue returns false for it.
        /// </summary>
        private static readonly Dictionary<string, string> _descMap = new(StringComparer.Ordinal)
        {
            { TextResources.aMT(), TextResources.aSs() }, { TextResources.aMt(), TextResources.aST() }, { TextResources.akw(), TextResources.aSt() },
            { TextResources.aMV(), TextResources.aSU() }, { TextResources.aMW(), TextResources.aSu() }, { TextResources.aMw(), TextResources.aSV() },
            { TextResources.aMX(), TextResources.aSv() }, { TextResources.aMx(), TextResources.aSW() }, { TextResources.aMY(), TextResources.aSw() },
            { TextResources.amh(), TextResources.aSX() }, { TextResources.amI(), TextResources.aSx() }, { TextResources.ami(), TextResources.aSY() },
            { TextResources.amJ(), TextResources.aSy() }, { TextResources.alk(), TextResources.aSZ() }, { TextResources.aLI(), TextResources.aSz() },
            { TextResources.acq(), TextResources.asA() }, { TextResources.aMZ(), TextResources.asa() }, { TextResources.aMz(), TextResources.asB() },
            { TextResources.amA(), TextResources.asb() }, { TextResources.ama(), TextResources.asC() }, { TextResources.amG(), TextResources.asc() },
            { TextResources.amg(), TextResources.asD() }, { TextResources.amH(), TextResources.asd() }, { TextResources.amL(), TextResources.asE() },
            { TextResources.aml(), TextResources.ase() }, { TextResources.aoY(), TextResources.asF() }, { TextResources.aon(), TextResources.asf() },
            { TextResources.aop(), TextResources.asG() }, { TextResources.aON(), TextResources.asg() }, { TextResources.aoq(), TextResources.asH() },
            { TextResources.aoR(), TextResources.ash() }, { TextResources.aor(), TextResources.asI() }, { TextResources.aoS(), TextResources.asi() },
            { TextResources.aos(), TextResources.asJ() }, { TextResources.aoQ(), TextResources.asj() }, { TextResources.acO(), TextResources.asK() },
            { TextResources.amN(), TextResources.ask() }, { TextResources.all(), TextResources.asL() }, { TextResources.amk(), TextResources.asl() },
            { TextResources.amM(), TextResources.asM() }, { TextResources.aMU(), TextResources.asm() }, { TextResources.aMu(), TextResources.asN() },
            { TextResources.aMv(), TextResources.asn() }, { TextResources.aMy(), TextResources.asO() }, { TextResources.amK(), TextResources.aso() },
            { TextResources.amB(), TextResources.asP() }, { TextResources.amF(), TextResources.asp() }, { TextResources.amf(), TextResources.asQ() },
            { TextResources.amj(), TextResources.asq() }, { TextResources.amm(), TextResources.asR() }, { TextResources.aNj(), TextResources.asr() },
            { TextResources.aNK(), TextResources.asS() }, { TextResources.aNk(), TextResources.ass() }, { TextResources.aNL(), TextResources.asT() },
            { TextResources.aNu(), TextResources.ast() }, { TextResources.aNt(), TextResources.asU() }, { TextResources.anG(), TextResources.asu() },
            { TextResources.ang(), TextResources.asV() }, { TextResources.anH(), TextResources.asv() }, { TextResources.anh(), TextResources.asW() },
            { TextResources.anI(), TextResources.asw() }, { TextResources.aNl(), TextResources.asX() }, { TextResources.aod(), TextResources.asx() },
            { TextResources.aoE(), TextResources.asY() }, { TextResources.aoe(), TextResources.asy() }, { TextResources.wE(), TextResources.asZ() },
            { TextResources.amr(), TextResources.asz() }, { TextResources.amS(), TextResources.aTA() }, { TextResources.aNs(), TextResources.aTa() },
            { TextResources.amO(), TextResources.aTB() }, { TextResources.amo(), TextResources.aTb() }, { TextResources.amP(), TextResources.aTC() },
            { TextResources.amp(), TextResources.aTc() }, { TextResources.aQP(), TextResources.aTD() }, { TextResources.ams(), TextResources.aTd() },
            { TextResources.amT(), TextResources.aTE() }, { TextResources.aQp(), TextResources.aTe() }, { TextResources.amQ(), TextResources.aTF() },
            { TextResources.ani(), TextResources.aTf() }, { TextResources.aNg(), TextResources.aTG() }, { TextResources.aqs(), TextResources.aTg() },
            { TextResources.aNM(), TextResources.aTH() }, { TextResources.aNH(), TextResources.aTh() }, { TextResources.aNh(), TextResources.aTI() },
            { TextResources.anz(), TextResources.aTi() }, { TextResources.ank(), TextResources.aTJ() }, { TextResources.amq(), TextResources.aTj() },
            { TextResources.anJ(), TextResources.aTK() }, { TextResources.anj(), TextResources.aTk() }, { TextResources.anK(), TextResources.aTL() },
            { TextResources.amR(), TextResources.aTl() }, { TextResources.amt(), TextResources.aTM() }, { TextResources.amu(), TextResources.aTm() },
            { TextResources.ans(), TextResources.aTN() }, { TextResources.aNU(), TextResources.aTn() }, { TextResources.anT(), TextResources.aTO() },
            { TextResources.amV(), TextResources.aTo() }, { TextResources.amv(), TextResources.aTP() }, { TextResources.amU(), TextResources.aTp() },
            { TextResources.anL(), TextResources.aTQ() }, { TextResources.amW(), TextResources.aTq() }, { TextResources.amw(), TextResources.aTR() },
            { TextResources.amZ(), TextResources.aTr() }, { TextResources.amz(), TextResources.aTS() }, { TextResources.aNJ(), TextResources.aTs() },
            { TextResources.amX(), TextResources.aTT() }, { TextResources.aNA(), TextResources.aTt() }, { TextResources.amY(), TextResources.aTU() },
            { TextResources.anU(), TextResources.aTu() }, { TextResources.ant(), TextResources.aTV() }, { TextResources.amx(), TextResources.aTv() },
            { TextResources.aNm(), TextResources.aTW() }, { TextResources.aNN(), TextResources.aTw() }, { TextResources.aNn(), TextResources.aTX() },
            { TextResources.aNO(), TextResources.aTx() }, { TextResources.ann(), TextResources.aTY() }, { TextResources.ano(), TextResources.aTy() },
            { TextResources.aNo(), TextResources.aTZ() }, { TextResources.aNY(), TextResources.aTz() }, { TextResources.aNv(), TextResources.atA() },
            { TextResources.aNV(), TextResources.ata() }, { TextResources.aNT(), TextResources.atB() }, { TextResources.anV(), TextResources.atb() },
            { TextResources.anO(), TextResources.atC() }, { TextResources.aNp(), TextResources.atc() }, { TextResources.aNQ(), TextResources.atD() },
            { TextResources.anP(), TextResources.atd() }, { TextResources.aNq(), TextResources.atE() }, { TextResources.aNR(), TextResources.ate() },
            { TextResources.aNr(), TextResources.atF() }, { TextResources.aNS(), TextResources.atf() }, { TextResources.aNP(), TextResources.atG() },
            { TextResources.anq(), TextResources.atg() }, { TextResources.anR(), TextResources.atH() }, { TextResources.anr(), TextResources.ath() },
            { TextResources.anS(), TextResources.atI() }, { TextResources.aNx(), TextResources.ati() }, { TextResources.aNW(), TextResources.atJ() },
            { TextResources.aNw(), TextResources.atj() }, { TextResources.anp(), TextResources.atK() }, { TextResources.anQ(), TextResources.atk() },
            { TextResources.aNX(), TextResources.atL() }, { TextResources.amy(), TextResources.atl() }, { TextResources.aNI(), TextResources.atM() },
            { TextResources.aNi(), TextResources.atm() }, { TextResources.anu(), TextResources.atN() }, { TextResources.aNa(), TextResources.atn() },
            { TextResources.aNE(), TextResources.atO() }, { TextResources.aOA(), TextResources.ato() }, { TextResources.aOa(), TextResources.atP() },
            { TextResources.aNB(), TextResources.atp() }, { TextResources.aNb(), TextResources.atQ() }, { TextResources.aNC(), TextResources.atq() },
            { TextResources.aNc(), TextResources.atR() }, { TextResources.aND(), TextResources.atr() }, { TextResources.anx(), TextResources.atS() },
            { TextResources.anW(), TextResources.ats() }, { TextResources.anw(), TextResources.atT() }, { TextResources.anX(), TextResources.att() },
            { TextResources.anv(), TextResources.atU() }, { TextResources.aNd(), TextResources.atu() }, { TextResources.aQQ(), TextResources.atV() },
            { TextResources.aQq(), TextResources.atv() }, { TextResources.aQR(), TextResources.atW() }, { TextResources.anY(), TextResources.atw() },
            { TextResources.any(), TextResources.atX() }, { TextResources.aNe(), TextResources.atx() }, { TextResources.anF(), TextResources.atY() },
            { TextResources.anf(), TextResources.aty() }, { TextResources.aNG(), TextResources.atZ() }, { TextResources.aNf(), TextResources.atz() },
            { TextResources.anl(), TextResources.aUA() }, { TextResources.anM(), TextResources.aUa() }, { TextResources.anm(), TextResources.aUB() },
            { TextResources.anN(), TextResources.aUb() }, { TextResources.aNF(), TextResources.aUC() }, { TextResources.anZ(), TextResources.aUc() },
            { TextResources.amn(), TextResources.aUD() }, { TextResources.amb(), TextResources.aUd() }, { TextResources.amD(), TextResources.aUE() },
            { TextResources.ame(), TextResources.aUe() }, { TextResources.amE(), TextResources.aUF() }, { TextResources.amC(), TextResources.aUf() },
            { TextResources.amd(), TextResources.aUG() }, { TextResources.amc(), TextResources.aUg() }, { TextResources.aOL(), TextResources.aUH() },
            { TextResources.aOl(), TextResources.aUh() }, { TextResources.aOM(), TextResources.aUI() },
        };

        /// <summary>
        /// Maps a setting key to a pair of parent key and required value. Values are boxed as
        /// object and are true, int 0 or int 2, so they compare correctly only with Equals, never
        /// with ==, and Equals(0, 0L) or Equals(true, 1) is false because the types differ. Parents
        /// chain: anT points to aNU, aNU to amt, amt to wE, three hops to wE; ann goes through aNO,
        /// aNN and amw to wE in four.
        /// </summary>
        private static readonly Dictionary<string, (string, object)> _relationMap = new(StringComparer.Ordinal)
        {
            { TextResources.amb(), (TextResources.amn(), true) }, { TextResources.amC(), (TextResources.amn(), true) },
            { TextResources.amc(), (TextResources.amn(), true) }, { TextResources.aOL(), (TextResources.amn(), true) },
            { TextResources.amr(), (TextResources.wE(), true) }, { TextResources.amS(), (TextResources.wE(), true) },
            { TextResources.aNs(), (TextResources.wE(), true) }, { TextResources.amO(), (TextResources.wE(), true) },
            { TextResources.amo(), (TextResources.wE(), true) }, { TextResources.amP(), (TextResources.wE(), true) },
            { TextResources.amp(), (TextResources.wE(), true) }, { TextResources.aQP(), (TextResources.wE(), true) },
            { TextResources.ams(), (TextResources.wE(), true) }, { TextResources.amT(), (TextResources.wE(), true) },
            { TextResources.aQp(), (TextResources.wE(), true) }, { TextResources.amQ(), (TextResources.wE(), true) },
            { TextResources.ani(), (TextResources.amQ(), true) }, { TextResources.aNg(), (TextResources.wE(), true) },
            { TextResources.aNH(), (TextResources.aNg(), true) }, { TextResources.aNh(), (TextResources.aNg(), true) },
            { TextResources.anz(), (TextResources.aNg(), true) }, { TextResources.ank(), (TextResources.aNg(), true) },
            { TextResources.aNM(), (TextResources.aNg(), true) }, { TextResources.amq(), (TextResources.wE(), true) },
            { TextResources.anJ(), (TextResources.wE(), true) }, { TextResources.anj(), (TextResources.wE(), true) },
            { TextResources.anK(), (TextResources.wE(), true) }, { TextResources.amR(), (TextResources.wE(), true) },
            { TextResources.amt(), (TextResources.wE(), true) }, { TextResources.amu(), (TextResources.wE(), true) },
            { TextResources.ans(), (TextResources.amt(), true) }, { TextResources.aNU(), (TextResources.amt(), true) },
            { TextResources.anT(), (TextResources.aNU(), true) }, { TextResources.amV(), (TextResources.wE(), true) },
            { TextResources.amv(), (TextResources.wE(), true) }, { TextResources.amU(), (TextResources.wE(), true) },
            { TextResources.anL(), (TextResources.wE(), true) }, { TextResources.amW(), (TextResources.wE(), true) },
            { TextResources.amw(), (TextResources.wE(), true) }, { TextResources.amZ(), (TextResources.amw(), 0) },
            { TextResources.amz(), (TextResources.amw(), 0) }, { TextResources.aNJ(), (TextResources.amw(), 0) },
            { TextResources.amX(), (TextResources.amw(), 0) }, { TextResources.aNA(), (TextResources.amX(), true) },
            { TextResources.anS(), (TextResources.amX(), true) }, { TextResources.amY(), (TextResources.amw(), 0) },
            { TextResources.anU(), (TextResources.amw(), 0) }, { TextResources.ant(), (TextResources.amw(), 0) },
            { TextResources.amx(), (TextResources.amw(), 0) }, { TextResources.aNm(), (TextResources.amw(), 0) },
            { TextResources.aNN(), (TextResources.amw(), 0) }, { TextResources.aNn(), (TextResources.aNN(), true) },
            { TextResources.aNO(), (TextResources.aNN(), true) }, { TextResources.ann(), (TextResources.aNO(), true) },
            { TextResources.ano(), (TextResources.aNO(), true) }, { TextResources.aNo(), (TextResources.aNN(), true) },
            { TextResources.aNY(), (TextResources.aNN(), true) }, { TextResources.anO(), (TextResources.aNO(), true) },
            { TextResources.anV(), (TextResources.amw(), 0) }, { TextResources.aNT(), (TextResources.wE(), true) },
            { TextResources.aNu(), (TextResources.wE(), true) }, { TextResources.aNt(), (TextResources.wE(), true) },
            { TextResources.anG(), (TextResources.wE(), true) }, { TextResources.ang(), (TextResources.wE(), true) },
            { TextResources.anH(), (TextResources.wE(), true) }, { TextResources.anh(), (TextResources.wE(), true) },
            { TextResources.anI(), (TextResources.wE(), true) }, { TextResources.aNK(), (TextResources.wE(), true) },
            { TextResources.aNk(), (TextResources.wE(), true) }, { TextResources.aNL(), (TextResources.wE(), true) },
            { TextResources.aNl(), (TextResources.wE(), true) }, { TextResources.aNV(), (TextResources.amo(), true) },
            { TextResources.aNp(), (TextResources.aNN(), true) }, { TextResources.aNQ(), (TextResources.aNN(), true) },
            { TextResources.anP(), (TextResources.aNN(), true) }, { TextResources.aNP(), (TextResources.aNN(), true) },
            { TextResources.aNW(), (TextResources.aNN(), true) }, { TextResources.aNw(), (TextResources.aNN(), true) },
            { TextResources.anp(), (TextResources.aNN(), true) }, { TextResources.anQ(), (TextResources.aNN(), true) },
            { TextResources.aNX(), (TextResources.aNN(), true) }, { TextResources.anq(), (TextResources.aNO(), true) },
            { TextResources.anR(), (TextResources.aNO(), true) }, { TextResources.aNx(), (TextResources.aNN(), true) },
            { TextResources.aNq(), (TextResources.amw(), 0) }, { TextResources.aNR(), (TextResources.amw(), 0) },
            { TextResources.aNr(), (TextResources.amw(), 0) }, { TextResources.aNS(), (TextResources.amw(), 0) },
            { TextResources.amy(), (TextResources.amw(), 0) }, { TextResources.aNI(), (TextResources.amw(), 0) },
            { TextResources.aNi(), (TextResources.amw(), 0) }, { TextResources.anu(), (TextResources.amw(), 0) },
            { TextResources.aNa(), (TextResources.wE(), true) }, { TextResources.aNE(), (TextResources.aNa(), true) },
            { TextResources.aOA(), (TextResources.aNa(), true) }, { TextResources.aOa(), (TextResources.aNa(), true) },
            { TextResources.aNB(), (TextResources.wE(), true) }, { TextResources.aNb(), (TextResources.wE(), true) },
            { TextResources.aNC(), (TextResources.wE(), true) }, { TextResources.aNc(), (TextResources.wE(), true) },
            { TextResources.aND(), (TextResources.amw(), 0) }, { TextResources.anx(), (TextResources.aNa(), true) },
            { TextResources.anW(), (TextResources.wE(), true) }, { TextResources.anw(), (TextResources.wE(), true) },
            { TextResources.anX(), (TextResources.wE(), true) }, { TextResources.anv(), (TextResources.wE(), true) },
            { TextResources.aNd(), (TextResources.wE(), true) }, { TextResources.aQQ(), (TextResources.wE(), true) },
            { TextResources.aQq(), (TextResources.aQQ(), 2) }, { TextResources.aQR(), (TextResources.aQQ(), 2) },
            { TextResources.anY(), (TextResources.wE(), true) }, { TextResources.any(), (TextResources.wE(), true) },
            { TextResources.aNe(), (TextResources.wE(), true) }, { TextResources.anF(), (TextResources.aNe(), true) },
            { TextResources.anf(), (TextResources.aNe(), true) }, { TextResources.aNG(), (TextResources.amp(), true) },
            { TextResources.aNf(), (TextResources.wE(), true) }, { TextResources.anl(), (TextResources.amt(), true) },
            { TextResources.anM(), (TextResources.amt(), true) }, { TextResources.anm(), (TextResources.amt(), true) },
            { TextResources.anN(), (TextResources.amt(), true) }, { TextResources.aNF(), (TextResources.wE(), true) },
            { TextResources.anZ(), (TextResources.amw(), 0) }, { TextResources.amD(), (TextResources.amn(), true) },
            { TextResources.aOl(), (TextResources.amn(), true) }, { TextResources.aOM(), (TextResources.amn(), true) },
            { TextResources.amd(), (TextResources.amn(), true) }, { TextResources.amE(), (TextResources.amn(), true) },
            { TextResources.apU(), (TextResources.apt(), true) }, { TextResources.apu(), (TextResources.apt(), true) },
            { TextResources.apV(), (TextResources.apt(), true) }, { TextResources.apv(), (TextResources.apt(), true) },
            { TextResources.apr(), (TextResources.apR(), 2) }, { TextResources.aQk(), (TextResources.aQK(), true) },
            { TextResources.aQL(), (TextResources.aQK(), true) }, { TextResources.aQJ(), (TextResources.aQi(), true) },
            { TextResources.aQj(), (TextResources.aQi(), true) }, { TextResources.aqk(), (TextResources.aqj(), true) },
            { TextResources.apL(), (TextResources.aqi(), true) }, { TextResources.aSD(), (TextResources.amJ(), true) },
            { TextResources.aSd(), (TextResources.amJ(), true) }, { TextResources.aqy(), (TextResources.amh(), true) },
            { TextResources.aqZ(), (TextResources.amh(), true) }, { TextResources.aqP(), (TextResources.aMV(), true) },
            { TextResources.aqp(), (TextResources.aMV(), true) }, { TextResources.aqU(), (TextResources.aMV(), true) },
            { TextResources.aqu(), (TextResources.aMV(), true) }, { TextResources.aqQ(), (TextResources.aMV(), true) },
            { TextResources.aqq(), (TextResources.aMV(), true) }, { TextResources.aqR(), (TextResources.aMV(), true) },
            { TextResources.aqr(), (TextResources.aMV(), true) }, { TextResources.apZ(), (TextResources.aMV(), true) },
            { TextResources.amk(), (TextResources.aMV(), true) }, { TextResources.aQG(), (TextResources.aMV(), true) },
            { TextResources.aQg(), (TextResources.aMV(), true) }, { TextResources.aQH(), (TextResources.aMV(), true) },
            { TextResources.aQh(), (TextResources.aMV(), true) }, { TextResources.aqS(), (TextResources.aMV(), true) },
            { TextResources.aqs(), (TextResources.aMV(), true) }, { TextResources.aqV(), (TextResources.aMV(), true) },
            { TextResources.amf(), (TextResources.aMV(), true) }, { TextResources.aqv(), (TextResources.aMV(), true) },
            { TextResources.aqW(), (TextResources.aMV(), true) }, { TextResources.aqw(), (TextResources.aMV(), true) },
            { TextResources.aMY(), (TextResources.aRX(), true) }, { TextResources.aRY(), (TextResources.aRX(), true) },
            { TextResources.aRv(), (TextResources.aRX(), true) }, { TextResources.aRw(), (TextResources.aRX(), true) },
            { TextResources.aRx(), (TextResources.aRX(), true) }, { TextResources.aRB(), (TextResources.aRX(), true) },
            { TextResources.aRb(), (TextResources.aRX(), true) }, { TextResources.aRC(), (TextResources.aRX(), true) },
            { TextResources.aRW(), (TextResources.aRX(), true) }, { TextResources.aRc(), (TextResources.aRX(), true) },
            { TextResources.apO(), (TextResources.apn(), true) }, { TextResources.apo(), (TextResources.apn(), true) },
            { TextResources.apP(), (TextResources.apn(), true) }, { TextResources.amA(), (TextResources.amH(), true) },
            { TextResources.aoE(), (TextResources.aod(), true) }, { TextResources.aoF(), (TextResources.amH(), true) },
            { TextResources.aof(), (TextResources.amH(), true) }, { TextResources.aoG(), (TextResources.amH(), true) },
            { TextResources.aog(), (TextResources.amH(), true) }, { TextResources.aoH(), (TextResources.amH(), true) },
            { TextResources.aoh(), (TextResources.amH(), true) }, { TextResources.aoI(), (TextResources.amH(), true) },
            { TextResources.aOV(), (TextResources.aOu(), true) }, { TextResources.aLz(), (TextResources.aOu(), true) },
            { TextResources.ala(), (TextResources.aOu(), true) }, { TextResources.aOv(), (TextResources.aOu(), true) },
            { TextResources.alB(), (TextResources.aOW(), true) }, { TextResources.alb(), (TextResources.aOW(), true) },
        };

        /// <summary>
        /// Large ordinal set of setting keys; many of them also appear in _settingExactMap. As a
        /// HashSet initializer, a repeated key is dropped silently instead of throwing, unlike the
        /// Dictionary tables above.
        /// </summary>
        private static readonly HashSet<string> _layerBExclusionSet = new(StringComparer.Ordinal)
        {
            TextResources.aQr(), TextResources.aUi(), TextResources.aUJ(), TextResources.aUj(), TextResources.aUK(), TextResources.aUk(),
            TextResources.aqJ(), TextResources.ark(), TextResources.aoZ(), TextResources.aoK(), TextResources.aOn(), TextResources.apl(),
            TextResources.aUL(), TextResources.arK(), TextResources.arV(), TextResources.arU(), TextResources.aru(), TextResources.arS(),
            TextResources.ars(), TextResources.arT(), TextResources.art(), TextResources.aqL(), TextResources.aql(), TextResources.aqM(),
            TextResources.aqm(), TextResources.aqN(), TextResources.aqn(), TextResources.aqO(), TextResources.aqo(), TextResources.aqT(),
            TextResources.aqt(), TextResources.arc(), TextResources.arD(), TextResources.ard(), TextResources.arE(), TextResources.aSS(),
            TextResources.aSn(), TextResources.aSO(), TextResources.aSo(), TextResources.aSP(), TextResources.aSp(), TextResources.arv(),
            TextResources.arW(), TextResources.arw(), TextResources.arX(), TextResources.arx(), TextResources.arY(), TextResources.ary(),
            TextResources.arZ(), TextResources.arz(), TextResources.aSA(), TextResources.aSa(), TextResources.aPs(), TextResources.aPV(),
            TextResources.aPv(), TextResources.aPW(), TextResources.aPw(), TextResources.aPX(), TextResources.aPx(), TextResources.aPY(),
            TextResources.aPy(), TextResources.aPZ(), TextResources.aPz(), TextResources.apA(), TextResources.apa(), TextResources.apB(),
            TextResources.apb(), TextResources.apj(), TextResources.apK(), TextResources.apk(), TextResources.aOX(), TextResources.aOx(),
            TextResources.aUl(), TextResources.aUM(), TextResources.aUm(), TextResources.aUN(), TextResources.aUn(), TextResources.aUO(),
            TextResources.aUo(), TextResources.aUP(), TextResources.aUp(), TextResources.aUQ(), TextResources.aUq(), TextResources.aUR(),
            TextResources.aUr(), TextResources.aUS(), TextResources.aUs(), TextResources.aUT(), TextResources.aUt(), TextResources.aUU(),
            TextResources.aUu(), TextResources.aUV(), TextResources.aUv(), TextResources.aUW(), TextResources.aUw(), TextResources.aUX(),
            TextResources.aUx(), TextResources.aUY(), TextResources.aUy(), TextResources.aUZ(), TextResources.aUz(), TextResources.auA(),
            TextResources.aua(), TextResources.auB(), TextResources.aub(), TextResources.auC(), TextResources.auc(), TextResources.auD(),
            TextResources.aud(), TextResources.auE(), TextResources.aue(), TextResources.auF(), TextResources.auf(), TextResources.auG(),
            TextResources.aug(), TextResources.auH(), TextResources.auh(), TextResources.auI(), TextResources.aui(), TextResources.auJ(),
            TextResources.auj(), TextResources.auK(), TextResources.auk(), TextResources.auL(), TextResources.aul(), TextResources.auM(),
            TextResources.aum(), TextResources.auN(), TextResources.aun(), TextResources.auO(), TextResources.auo(), TextResources.auP(),
            TextResources.aup(), TextResources.auQ(), TextResources.auq(), TextResources.auR(), TextResources.aur(), TextResources.auS(),
            TextResources.aus(), TextResources.auT(), TextResources.aut(), TextResources.auU(), TextResources.auu(), TextResources.auV(),
            TextResources.auv(), TextResources.auW(), TextResources.auw(), TextResources.auX(), TextResources.aux(), TextResources.auY(),
            TextResources.auy(), TextResources.auZ(), TextResources.auz(), TextResources.aVA(), TextResources.aVa(), TextResources.aVB(),
            TextResources.aVb(), TextResources.aVC(), TextResources.aVc(), TextResources.aVD(), TextResources.aVd(), TextResources.aVE(),
            TextResources.aVe(), TextResources.aVF(), TextResources.aVf(), TextResources.aVG(), TextResources.aVg(), TextResources.aVH(),
            TextResources.aVh(), TextResources.aVI(), TextResources.aVi(), TextResources.aVJ(), TextResources.aVj(), TextResources.aVK(),
            TextResources.aVk(), TextResources.aVL(), TextResources.aVl(), TextResources.aVM(), TextResources.aVm(), TextResources.aVN(),
            TextResources.aVn(), TextResources.aVO(), TextResources.aVo(), TextResources.aVP(), TextResources.aVp(), TextResources.aVQ(),
            TextResources.aVq(), TextResources.aVR(), TextResources.aVr(), TextResources.aVS(), TextResources.aVs(), TextResources.aVT(),
            TextResources.aVt(), TextResources.aVU(), TextResources.aVu(), TextResources.aVV(), TextResources.aVv(), TextResources.aVW(),
            TextResources.aVw(), TextResources.aVX(), TextResources.aVx(), TextResources.aVY(), TextResources.aVy(), TextResources.aVZ(),
            TextResources.aVz(), TextResources.avA(), TextResources.ava(), TextResources.avB(), TextResources.avb(), TextResources.avC(),
            TextResources.avc(), TextResources.avD(), TextResources.avd(), TextResources.avE(), TextResources.ave(), TextResources.avF(),
            TextResources.avf(), TextResources.avG(), TextResources.avg(), TextResources.avH(), TextResources.avh(), TextResources.avI(),
            TextResources.avi(), TextResources.avJ(), TextResources.avj(), TextResources.avK(), TextResources.avk(), TextResources.avL(),
            TextResources.avl(), TextResources.avM(), TextResources.avm(), TextResources.avN(), TextResources.avn(), TextResources.avO(),
            TextResources.avo(), TextResources.avP(), TextResources.avp(), TextResources.avQ(), TextResources.avq(), TextResources.avR(),
            TextResources.avr(), TextResources.avS(), TextResources.avs(), TextResources.avT(), TextResources.avt(), TextResources.avU(),
            TextResources.avu(), TextResources.avV(), TextResources.avv(), TextResources.avW(), TextResources.avw(), TextResources.avX(),
            TextResources.avx(), TextResources.avY(), TextResources.avy(), TextResources.avZ(), TextResources.avz(), TextResources.aWA(),
            TextResources.aWa(), TextResources.aWB(), TextResources.aWb(), TextResources.aWC(), TextResources.aWc(), TextResources.aWD(),
            TextResources.aWd(), TextResources.aWE(), TextResources.aWe(), TextResources.aWF(), TextResources.aWf(), TextResources.aWG(),
            TextResources.aWg(), TextResources.aWH(), TextResources.aWh(), TextResources.aWI(), TextResources.aWi(), TextResources.aWJ(),
            TextResources.aWj(), TextResources.aWK(), TextResources.aWk(), TextResources.aWL(), TextResources.aWl(), TextResources.aWM(),
            TextResources.aWm(), TextResources.aWN(), TextResources.aWn(), TextResources.aWO(), TextResources.aWo(), TextResources.aWP(),
            TextResources.aWp(), TextResources.aWQ(), TextResources.aWq(), TextResources.aWR(), TextResources.aWr(), TextResources.aWS(),
            TextResources.aWs(), TextResources.aWT(), TextResources.aWt(), TextResources.aWU(), TextResources.aWu(), TextResources.aWV(),
            TextResources.aWv(), TextResources.aWW(), TextResources.aWw(), TextResources.aWX(), TextResources.aWx(), TextResources.aWY(),
            TextResources.aWy(), TextResources.aWZ(), TextResources.aWz(), TextResources.awA(), TextResources.awa(), TextResources.awB(),
            TextResources.awb(), TextResources.awC(), TextResources.awc(), TextResources.awD(), TextResources.awd(), TextResources.awE(),
            TextResources.awe(), TextResources.awF(),
        };

        /// <summary>
        /// Starts at MinValue, so the first elapsed-time test against it exceeds any interval.
        /// </summary>
        private static DateTime _contamLogUtc = DateTime.MinValue;

        /// <summary>
        /// Five resource names, internal and readable from elsewhere in the assembly; only the
        /// array reference is readonly, so its elements can still be overwritten.
        /// </summary>
        internal static readonly string[] SymbolPresetNames =
        {
            TextResources.aw(), TextResources.awf(), TextResources.Bf(), TextResources.Bp(), TextResources.awG(),
        };

        /// <summary>
        /// Starts at MinValue, so the first elapsed-time test against it exceeds any interval.
        /// </summary>
        private static DateTime _diagModeCheckedUtc = DateTime.MinValue;
        /// <summary>
        /// Kept apart from _diagModeCheckedUtc so the two timestamps advance independently; both
        /// start at MinValue.
        /// </summary>
        private static DateTime _diagMode1LogUtc = DateTime.MinValue;
    }
}
