/*
 * Holds the data shapes and small helpers of the Model and App.Planning namespaces. CsvStatsCache
 * reads a comma-separated table once per file version and copies a matching row onto a TradeLog.
 * LogFileWriter appends text to files and cuts each file in half once it passes a size cap.
 * QualityMonitor counts hits per key, closes counting windows on demand and grades the hit rate.
 * MarketClassifier, ProportionEstimate, VolumeBucket and DeltaTotals are pure calculations, while
 * the other classes are mostly field bags whose properties are aliases over the same fields. The
 * three static helpers each guard their own state with a private lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Planning;
using Contracts;
using Model;

namespace Model
{
    /// <summary>
    /// Process-wide cache of per-key rows from one CSV file. Load fills it and ApplyTo reads it.
    /// Only one file is cached at a time, so loading a different path replaces every entry.
    /// </summary>
    internal static class CsvStatsCache
    {
        /// <summary>
        /// One lock covers the table and the three file stats, so readers never see a table paired
        /// with another file's stats.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Stays null until the first Load that reads a file to the end. It is keyed by the first
        /// CSV column with ordinal, case-sensitive comparison.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, CsvStatsCache.CacheRecord> entries;
        /// <summary>
        /// Full path, last write time and length of the file behind entries. Load compares all
        /// three to decide whether it can skip a re-read.
        /// </summary>
        private static string cachedPath;
        private static System.DateTime cachedWriteTimeUtc;
        private static long cachedLength;

        /// <summary>
        /// Returns 0 both before any successful Load and after loading a file with no usable rows.
        /// </summary>
        public static int EntryCount
        {
            get
            {
                lock(syncRoot)
                {
                    return entries != null ? entries.Count : 0;
                }
            }
        }

        /// <summary>
        /// Null until a Load succeeds. After that it holds the full path that FileInfo resolved,
        /// not the string passed in.
        /// </summary>
        public static string CachedPath
        {
            get
            {
                lock(syncRoot)
                {
                    return cachedPath;
                }
            }
        }

        /// <summary>
        /// Reads the file into a fresh dictionary and swaps it in only if the whole read succeeds.
        /// If any step fails, the previously loaded table stays in place. The read runs while
        /// holding the lock, so EntryCount, CachedPath and ApplyTo block until it ends.
        /// </summary>
        public static void Load(string path)
        {
            // A null or empty path returns without touching the current cache.
            if (string.IsNullOrEmpty(path)) return;
            System.IO.FileInfo fileInfo;
            // The FileInfo constructor throws on malformed paths. That case, and a missing file,
            // return quietly and keep the old table.
            try 
            { 
                fileInfo = new System.IO.FileInfo(path); 
                if (!fileInfo.Exists) return;
            } 
            catch { return; }

            lock(syncRoot)
            {
                // Skips the re-read when the same file (path compared case-insensitively) still
                // has the same UTC write time and byte length. A file edited in place to the same
                // length within one timestamp tick would therefore not be reloaded.
                if (entries != null && string.Equals(cachedPath, fileInfo.FullName, StringComparison.OrdinalIgnoreCase) && 
                    cachedWriteTimeUtc == fileInfo.LastWriteTimeUtc && cachedLength == fileInfo.Length)
                {
                    return;
                }

                // Built apart from entries so that a parse failure halfway through leaves the live
                // table whole.
                var newCache = new System.Collections.Generic.Dictionary<string, CacheRecord>(StringComparer.Ordinal);
                try
                {
                    using (var reader = new System.IO.StreamReader(fileInfo.FullName))
                    {
                        // The first line is treated as a header and never parsed as data.
                        string header = reader.ReadLine();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            // A plain split on commas with no quote handling. A field that holds a
                            // comma shifts every later column.
                            var parts = line.Split(',');
                            // Rows need at least eight fields: key, value, kind, second value,
                            // third value, second kind and two flags. For example,
                            // "ES,1.5,Buy,2,3,Sell,x,y" has eight parts and is kept, while a
                            // seven-part row is skipped.
                            if (parts.Length < 8) continue;
                            var api = parts[0];
                            if (string.IsNullOrEmpty(api)) continue;

                            // Each parser falls back to 0, TradeKind.None or false, so a malformed
                            // cell still yields a row rather than dropping it.
                            var data = default(CacheRecord);
                            data.Value = ParseDouble(parts[1]);
                            data.Kind = ParseKind(parts[2]);
                            data.SecondValue = ParseDouble(parts[3]);
                            data.ThirdValue = ParseDouble(parts[4]);
                            data.SecondKind = ParseKind(parts[5]);
                            data.FirstFlag = ParseBool(parts[6]);
                            data.SecondFlag = ParseBool(parts[7]);
                            // The ninth column is optional. When it is absent or fails to parse,
                            // HasDate stays false and Date stays at its default.
                            if (parts.Length >= 9)
                            {
                                data.HasDate = TryParseDate(parts[8], out data.Date);
                            }
                            // Indexer assignment, so if a key repeats, the later row replaces the
                            // earlier one.
                            newCache[api] = data;
                        }
                    }
                }
                catch { return; }

                // Reached only after the whole file was read without an exception. The table and
                // its file stats are replaced together under the lock.
                entries = newCache;
                cachedPath = fileInfo.FullName;
                cachedWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                cachedLength = fileInfo.Length;
            }
        }

        /// <summary>
        /// Copies the cached row for the log's key onto the log through its setters. It returns
        /// false, leaving the log untouched, when the log is null, has no key, no table is loaded
        /// or the key has no row. It returns true after writing.
        /// </summary>
        public static bool ApplyTo(TradeLog log)
        {
            if (log == null || string.IsNullOrEmpty(log.gay())) return false;
            // The key is read from log.gay().
            string key = log.gay();
            // Drops everything from the last underscore onward, so "ABC_7" looks up "ABC" and
            // "A_B_C" looks up "A_B". A key whose only underscore is at index 0, such as "_X", is
            // used whole.
            int separatorIndex = key.LastIndexOf('_');
            if (separatorIndex > 0) key = key.Substring(0, separatorIndex);

            CacheRecord record;
            // The lock is held only for the lookup. CacheRecord is a struct, so record is a
            // private copy and the setter calls below run outside the lock.
            lock(syncRoot)
            {
                if (entries == null || !entries.TryGetValue(key, out record)) return false;
            }

            log.e(record.Value);
            log.gay(record.Kind);
            log.T(record.SecondValue);
            log.t(record.ThirdValue);
            log.a(record.SecondKind);
            log.i(record.FirstFlag);
            // The date is written only when the ninth column parsed, so a log keeps its own date
            // otherwise.
            if (record.HasDate) { log.a(record.Date); }
            // Passes record.Value divided by log.f() when log.f() is positive, else 0. For
            // example, a Value of 50 with log.f() at 200 passes 0.25. Because this reads log.f()
            // after the setters above, any of them that changes f() changes this result.
            log.F(log.f() > 0 ? record.Value / log.f() : 0);
            log.n(true);
            log.O(record.SecondFlag);
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "1.5" and "2e3" parse but
        /// thousands separators do not. Empty or unparsable text gives 0.0.
        /// </summary>
        private static double ParseDouble(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0.0;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : 0.0;
        }

        /// <summary>
        /// True when the text equals the first resource string ignoring case, or equals the second
        /// one exactly. Empty or anything else gives false.
        /// </summary>
        private static bool ParseBool(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return string.Equals(text, Resources.TextResources.bU(), StringComparison.OrdinalIgnoreCase) || text == Resources.TextResources.bu();
        }
        
        /// <summary>
        /// Case-insensitive enum parse. Enum.TryParse also accepts numeric text, so "3" yields
        /// TradeKind value 3 even if no member has that value. Empty or unknown names give
        /// TradeKind.None.
        /// </summary>
        private static TradeKind ParseKind(string text)
        {
            if (string.IsNullOrEmpty(text)) return TradeKind.None;
            if (Enum.TryParse(text, true, out TradeKind kind)) return kind;
            return TradeKind.None;
        }

        /// <summary>
        /// Text without a zone is taken as UTC, and text with an offset is converted to UTC, so the
        /// stored date is always UTC. On failure the out value is reset to default and the method
        /// returns false.
        /// </summary>
        private static bool TryParseDate(string text, out DateTime date)
        {
            date = default;
            if (string.IsNullOrEmpty(text)) return false;
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out date)) { return true; }
            return false;
        }

        /// <summary>
        /// One parsed CSV row. The fields follow columns 1 to 8 in order, with Date and HasDate
        /// from the optional ninth column.
        /// </summary>
        private struct CacheRecord
        {
            public double Value;
            public TradeKind Kind;
            public double SecondValue;
            public double ThirdValue;
            public TradeKind SecondKind;
            public bool FirstFlag;
            public bool SecondFlag;
            public DateTime Date;
            public bool HasDate;
        }
    }
    /// <summary>
    /// Stateless rules that turn a size, a clock time or a set of counts into a class, a session or
    /// a score.
    /// </summary>
    internal static class MarketClassifier
    {
        /// <summary>
        /// Inclusive upper bounds, after rounding, for the Small and Medium classes.
        /// </summary>
        public const int MinTier = 4; public const int MaxTier = 49;
        /// <summary>
        /// Zero or negative sizes are None. Otherwise the size is rounded, and rounded values up to
        /// 4 are Small, up to 49 are Medium and larger ones are Large.
        /// </summary>
        public static ParticipantClass ClassifyBucket(double size) 
        { 
            if (size <= 0.0) return ParticipantClass.None; 
            // Math.Round rounds halves to even. So 4.5 becomes 4 (Small), 5.5 becomes 6 (Medium)
            // and 49.5 becomes 50 (Large). A positive size below 0.5 rounds to 0 and still counts
            // as Small.
            int rounded = (int)Math.Round(size); 
            if (rounded <= MinTier) return ParticipantClass.Small; 
            if (rounded <= MaxTier) return ParticipantClass.Medium; 
            return ParticipantClass.Large; 
        }
        /// <summary>
        /// Uses the DateTime's own hour and minute with no zone conversion, as a fractional hour.
        /// Night runs from 17:00 to before 02:00, across midnight, EarlyMorning from 02:00 to
        /// before 07:00, Morning from 07:00 to before 12:00 and Afternoon from 12:00 to before
        /// 17:00. For example, 16:59 is Afternoon and 17:00 is Night.
        /// </summary>
        public static ParticipantSession GetSession(DateTime time) { double hours = time.Hour + time.Minute / 60.0; if (hours >= 17.0 || hours < 2.0) return ParticipantSession.Night; if (hours >= 2.0 && hours < 7.0) return ParticipantSession.EarlyMorning; if (hours >= 7.0 && hours < 12.0) return ParticipantSession.Morning; if (hours >= 12.0 && hours < 17.0) return ParticipantSession.Afternoon; return ParticipantSession.Unknown; }
        /// <summary>
        /// Returns 0 below five total counts. The penalty part falls linearly from 1 at no
        /// negatives to 0 at a 5% negative share. The positive part rises from 0 at a 30% positive
        /// share to 1 at 70%. They are weighted 0.6 and 0.4. For example, 7/3/0 gives 0.6 + 0.4 =
        /// 1.0, and 14/5/1 (a 5% negative share, a 70% positive share) gives 0 + 0.4 = 0.4.
        /// </summary>
        public static double ComputeScore(int positive, int neutral, int negative) { int total = positive + neutral + negative; if (total < 5) return 0.0; double negativeShare = (double)negative / total; double positiveShare = (double)positive / total; double penaltyScore = Math.Max(0.0, 1.0 - negativeShare / 0.05); double positiveScore = Math.Max(0.0, Math.Min(1.0, (positiveShare - 0.3) / 0.4)); return Math.Max(0.0, Math.Min(1.0, penaltyScore * 0.6 + positiveScore * 0.4)); }
    }

    /// <summary>
    /// Plain field holder. The named properties below are read-only views of those fields, so
    /// writing A changes LowPrice and MinPrice together.
    /// </summary>
    internal sealed class BarMetrics
    {
        public double A; public double a; public double B; public double b; public double C; public double c; public double D; public double gbo;
        public double E; public double e; public double F; public double f; public bool gbp; public bool gbq; public bool gbr; public bool gbs;
        public bool IsZeroCross;
        public BarMetrics() { }
        /// <summary>
        /// Several names share one field: LowPrice and MinPrice both read A, and HighPrice and
        /// MaxPrice both read a.
        /// </summary>
        public double Price => B;
        public double LowPrice => A; public double MinPrice => A;
        public double HighPrice => a; public double MaxPrice => a;
        public double TotalVolume => b; public double Delta => gbo; public double BuyVolume => E;
        public double Score => c; public bool IsActive => gbs;
    }

    /// <summary>
    /// Field holder whose properties are aliases that can write. Setting Low also moves StartPrice
    /// and MinPrice, because all three use A.
    /// </summary>
    internal sealed class TradeRecord
    {
        public double A; public double a; public BandKind gbt; public double B; public string label;
        public double Side; public bool IsHistorical; public int TradeCount; public double directionalScore; public bool gci;
        public TradeRecord() { }
        /// <summary>
        /// StartPrice, Low and MinPrice read and write the same field A, and the EndPrice, High and
        /// MaxPrice group below does the same with a. Kind and Type both use gbt.
        /// </summary>
        public double StartPrice { get => A; set => A = value; } public double Low { get => A; set => A = value; } public double MinPrice => A;
        public double EndPrice { get => a; set => a = value; } public double High { get => a; set => a = value; } public double MaxPrice => a;
        public BandKind Kind { get => gbt; set => gbt = value; } public BandKind Type => gbt;
        public double Strength { get => B; set => B = value; }
    }

    /// <summary>
    /// Large field bag with no behaviour. Its lists are created once and are readonly, so callers
    /// clear and refill them rather than replace them.
    /// </summary>
    internal sealed class InstrumentState
    {
        public string Key; public PositionState Position; public readonly List<BarMetrics> levels = new List<BarMetrics>();
        public readonly List<TradeRecord> trades = new List<TradeRecord>(); public double Value1; public double Value2; public double Value3; public double Value4; public double Value5;
        public int Count1; public int Count2; public int Count3; public int Count4; public double Value6; public double Value7; public double Value8; public double Value9;
        public double Value10; public bool Flag1; public int Count5; public int Count6; public int Count7; public double Value11; public bool Flag2; public bool Flag3;
        public bool Flag4; public bool Flag5; public DateTime Time1; public DateTime Time2; public string Text1; public string Text2; public bool Flag6;
        public string Text3; public string Text4; public string Text5; public string Text6; public string Text7; public string Text8; public double Value12;
        public string Text9; public string Text10; public DateTime Time3; public double Value13; public bool Flag7; public double Value14;
        public string A, AnchorName, Comment, CompositeNote, Detail, details;
        public string gco, gcp, gcr, gcs, gct, gcu;
        public string gcv, gcw, gcy, Kind, Label, Name;
        public string Origin, preferredSourceTag, stateNote, summary;
        public double a, AnchorPrice, B, b, C, c;
        public double Confidence, D, E, Erosion, f;
        public double F, g, G, gby, gcd;
        public double gcx, HoldCount, MaxDelta, MergeWeight;
        public double MidPrice, poc, Point, Progress, Rank;
        public double RejectCount, RetestCount, Strength, structureAgreement, TotalVolume, totalVolume;
        public double TouchCount, vah, val, ValueAreaHigh, ValueAreaLow;
        public double ValueHigh, ValueLow;
        public int FirstCount, FourthCount, gca, gcb, gcc, gcf;
        public int gcg, gch, LiveFirstCount, LiveSecondCount, LiveThirdCount, LookBack;
        public int SecondCount, ThirdCount, gbz, pocketCount;
        public PositionState gbv;
        public bool gce, gci, gcj, gck, gcl, gcq;
        public bool gda, IsActive, IsComposite, IsFresh, IsManual, IsMerged;
        public bool IsPinned, SessionActive, volumePadActive;
        public DateTime gcm, gcn, gcz;
        /// <summary>
        /// Source reads and writes A, so assigning either one changes the other.
        /// </summary>
        public string Source { get => A; set => A = value; }
        /// <summary>
        /// Read-only aliases: CenterPrice reads gby, UpperPrice reads a, LowerPrice reads B and
        /// MaxVolume reads b.
        /// </summary>
        public double CenterPrice => gby; public double UpperPrice => a; public double LowerPrice => B; public double MaxVolume => b;
        /// <summary>
        /// IsValid and IsReady both read gda, so they can never differ.
        /// </summary>
        public bool IsValid => gda; public bool IsReady => gda;
        public InstrumentState() { }
    }

    /// <summary>
    /// Shared bag of plans, snapshots, level sets and zone lists. Many fields have a second,
    /// read-only name, noted where they are declared.
    /// </summary>
    internal sealed class StrategyContext
    {
        public PlanState Plan; public Profile Profile; public IndicatorState State1; public IndicatorState State2; public IndicatorState State3;
        public IndicatorState State4; public IndicatorState State5; public InstrumentState Instrument1; public InstrumentState Instrument2; public InstrumentState Instrument3; public InstrumentState Instrument4; public InstrumentState Instrument5; public InstrumentState Instrument6; public InstrumentState Instrument7;
        public string Text1; public string Text2; public string Text3; public readonly List<IndicatorState> States = new List<IndicatorState>();
        public readonly List<Zone> Zones1 = new List<Zone>(); public readonly List<Zone> Zones2 = new List<Zone>();
        /// <summary>
        /// ZonesByBand starts null, while gdp, exposed as ActiveLinesByBand, starts as an empty
        /// dictionary. Code reading ZonesByBand has to allow for null.
        /// </summary>
        public readonly List<Zone> Zones3 = new List<Zone>(); public Dictionary<SignalBand, Zone> ZonesByBand;
        /// <summary>
        /// Pivots1 and Pivots2 start null, unlike FastPivots, SlowPivots, gdq and gdr, which start
        /// as empty lists.
        /// </summary>
        public List<PivotLevel> Pivots1; public List<PivotLevel> Pivots2; public int Count1; public bool Flag1; public bool Flag2; public bool Flag3;
        public App.Planning.PlanState A;
        public App.Planning.IndicatorState a, B, b, C, gdc;
        public App.Planning.IndicatorState LatestState, Planning;
        // The panel builder's names: the preferred panel snapshot, the other (preview) bar, the hold profile.
        public App.Planning.IndicatorState CurrentBar => B; public App.Planning.IndicatorState PreviewBar => b;
        /// <summary>
        /// gdb has no storage of its own. It reads and writes Profile.
        /// </summary>
        public Profile gdb { get => Profile; set => Profile = value; }
        public IndicatorState AnchorBar, ConfirmedBar, LastClosedBar;
        public InstrumentState c, D, gdd, gde, gdf;
        public InstrumentState gdg, gdh;
        // The composite map's names for the level sets BuildPanel fills: the fast, slow and window
        // sets, their merge, the best of the three, the live set and the operating one.
        public InstrumentState FirstComposite => gdd; public InstrumentState SecondComposite => gde; public InstrumentState ThirdComposite => gdf;
        public InstrumentState PrimaryZone => gdd; public InstrumentState SecondaryZone => gde; public InstrumentState TertiaryZone => gdf;
        public InstrumentState MergedComposite => gdg; public InstrumentState PrimaryModel => gdh; public InstrumentState LiveModel => c; public InstrumentState OperatingModel => D;
        /// <summary>
        /// FastPivots and SlowPivots are separate lists from Pivots1, Pivots2, gdq and gdr. Filling
        /// one does not fill the others.
        /// </summary>
        public List<App.Planning.PivotLevel> FastPivots = new(), SlowPivots = new();
        public string gdi, gdj, gdk, NotesText, StatusText;
        public List<IndicatorState> gdl = new();
        /// <summary>
        /// Signals returns the same list object as gdl, not a copy, so changes through either name
        /// are visible through the other.
        /// </summary>
        public List<IndicatorState> Signals => gdl;
        public List<Zone> gdm = new(), gdn = new(), gdo = new();
        public Dictionary<SignalBand, Zone> gdp = new();
        public List<PivotLevel> gdq = new(), gdr = new();
        public int gds, LatestProcessedAbsIndex;
        public bool gdt, gdu, gdv;
        /// <summary>
        /// Settings and CompositeVersion both return A, the App.Planning.PlanState. It is a
        /// separate field from Plan.
        /// </summary>
        public PlanState Settings => A;
        /// <summary>
        /// ActiveLines, FailedLines and HistoricalLines return gdo, gdm and gdn themselves. These
        /// are not the Zones1 to Zones3 lists.
        /// </summary>
        public List<Zone> ActiveLines => gdo; public List<Zone> FailedLines => gdm; public List<Zone> HistoricalLines => gdn;
        public Dictionary<SignalBand, Zone> ActiveLinesByBand => gdp;
        public InstrumentState fastModel, slowModel, anchoredModel, liveModel, compositeTelemetryModel, mtfModel;
        public IndicatorState pocketModel, clusterReference, selected, Preview;
        public string disagreement, summary, chart;
        public bool PreviewEligible;
        // The nearest-LVN painters' names: the chart's snapshot (C), its flag (gdu) and the plan.
        public IndicatorState Composite => C; public bool HasComposite => gdu; public PlanState CompositeVersion => A;
        public global::Indicator18.Indicator18.HmmModel Hmm;
        public StrategyContext() { }
    }

    /// <summary>
    /// Field bag for one panel build. Context and Snapshot are separate StrategyContext references,
    /// and Notes and Lines are separate string lists.
    /// </summary>
    internal sealed class StrategyConfig
    {
        /// <summary>
        /// Notes is readonly and always present. Lines below is a second list that can be
        /// reassigned.
        /// </summary>
        public StrategyContext Context; public readonly List<string> Notes = new List<string>(); public IndicatorState State1; public IndicatorState State2;
        public Profile Profile; public IndicatorState State3; public bool Flag1; public bool Flag2; public int Count1; public int Count2; public bool Flag3; public bool Flag4; public DeltaTotals Totals1;
        public DeltaTotals Totals2; public bool Flag5; public double Value1; public AlignmentState Alignment; public string Text1;
        public double AlignmentScore;
        public bool HasAlignment, HasFastPivots, HasSlowPivots, IsDetailed, ShowNarrative;
        public App.Planning.IndicatorState CurrentBar, PreviewBar, PreviousBar;
        public int FastLookback, SlowLookback;
        public App.Planning.DeltaTotals FastTotals, SlowTotals;
        public string Text;
        // The names the top-centre panel and the preview line read for the fields BuildPanelSnapshot sets.
        public App.Planning.IndicatorState gdw => CurrentBar; public bool gdy => ShowNarrative; public bool gdz => IsDetailed; public string gei => Text;
        /// <summary>
        /// Read-only aliases: gec and b report HasFastPivots and HasSlowPivots, while ged and gee
        /// return copies of FastTotals and SlowTotals, since DeltaTotals is a struct.
        /// </summary>
        public bool gec => HasFastPivots; public App.Planning.DeltaTotals ged => FastTotals; public bool b => HasSlowPivots; public App.Planning.DeltaTotals gee => SlowTotals;
        /// <summary>
        /// C reads HasAlignment, gef reads AlignmentScore and geg reads Alignment, which is a
        /// separate field from Flag1 to Flag5 and AlignmentScore's other uses.
        /// </summary>
        public bool C => HasAlignment; public double gef => AlignmentScore; public AlignmentState geg => Alignment;
        public List<string> Lines = new();
        public StrategyContext Snapshot;
        public StrategyConfig() { }
    }

    /// <summary>
    /// A mean with a lower and upper bound, a sample count and a quality grade. The two factories
    /// build it either from a mean and deviation or from a proportion.
    /// </summary>
    internal struct ProportionEstimate
    {
        public double Mean; public double Lower; public double Upper; public int SampleCount; public EstimateQuality Quality;
        /// <summary>
        /// The absolute distance between the bounds, so swapped bounds still give a positive width.
        /// A() and geo are aliases for Width and SampleCount.
        /// </summary>
        public double Width => Math.Abs(this.Upper - Lower);
        public double A() => Width;
        public int geo => SampleCount;
        /// <summary>
        /// True only when the width relative to |Mean| is below maxRelativeWidth and SampleCount is
        /// at least minSamples. A zero mean always fails. For example, a mean of 0.5 with bounds
        /// 0.4 and 0.6 has a relative width of 0.4, which passes a 0.5 limit.
        /// </summary>
        public bool IsSignificant(double maxRelativeWidth, int minSamples) { double width = Math.Abs(this.Upper - Lower); double magnitude = Math.Abs(Mean); if (magnitude <= 0) return false; double relativeWidth = width / magnitude; return relativeWidth < maxRelativeWidth && !(SampleCount < minSamples); }
        /// <summary>
        /// Joins Mean, Lower, Upper and SampleCount with resource text between them, formatting the
        /// numbers with resource format strings.
        /// </summary>
        public string Describe() { return Mean.ToString(Resources.TextResources.bV()) + Resources.TextResources.bv() + Lower.ToString(Resources.TextResources.bQ()) + Resources.TextResources.aT() + this.Upper.ToString(Resources.TextResources.bQ()) + Resources.TextResources.bW() + SampleCount.ToString(); }
        /// <summary>
        /// Builds a symmetric band of 1.96 deviations around the mean with no clamping. A negative
        /// deviation counts as 0, so the band collapses to the mean.
        /// </summary>
        public static ProportionEstimate FromMeanAndDeviation(double mean, double deviation, int sampleCount, EstimateQuality quality)
        {
            double margin = 1.96 * Math.Max(0.0, deviation);
            return new ProportionEstimate { Mean = mean, Lower = mean - margin, Upper = mean + margin, SampleCount = sampleCount, Quality = quality };
        }

        /// <summary>
        /// Clamps the proportion to [0, 1] and uses the worst-case spread 0.5/√n, which does not
        /// depend on the proportion itself. It then clamps the band to [0, 1] again.
        /// </summary>
        public static ProportionEstimate FromProportion(double proportion, int sampleCount)
        {
            double clamped = Math.Max(0.0, Math.Min(1.0, proportion));
            // A sample count of 0 or below is treated as 1, so the spread becomes 0.5 instead of
            // dividing by zero. The stored SampleCount keeps the value that was passed in.
            double deviation = 0.5 / Math.Sqrt(Math.Max(1, sampleCount));
            double margin = 1.96 * deviation;
            double lower = clamped - margin;
            // For example, 0.8 over 25 samples gives a spread of 0.1 and a margin of 0.196, so the
            // band is 0.604 to 0.996. Over 4 samples the margin is 0.49 and the upper bound 1.29
            // is clipped to 1.0.
            if (lower < 0.0) lower = 0.0;
            double upper = clamped + margin;
            if (upper > 1.0) upper = 1.0;
            // Fewer than 10 samples is graded Low, and 10 or more is graded Normal.
            EstimateQuality quality = sampleCount < 10 ? EstimateQuality.Low : EstimateQuality.Normal;
            return new ProportionEstimate { Mean = clamped, Lower = lower, Upper = upper, SampleCount = sampleCount, Quality = quality };
        }
    }

    /// <summary>
    /// Appends text to log files and keeps each one from growing far past a size cap by trimming it
    /// to its newest half.
    /// </summary>
    internal static class LogFileWriter
    {
        /// <summary>
        /// 8388608 bytes is 8 MiB. writeCounts ignores case in paths, so "Log.txt" and "log.txt"
        /// share one counter.
        /// </summary>
        internal const long DefaultMaxBytes = 8388608; private static readonly object syncRoot = new object(); private static readonly Dictionary<string, int> writeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal static void AppendLine(string path, string text) => AppendLine(path, text, null);
        /// <summary>
        /// Every call for every path runs under one lock, so appends from different threads in this
        /// process never interleave. Append errors propagate to the caller, while trim errors are
        /// swallowed.
        /// </summary>
        internal static void AppendLine(string path, string text, System.Text.Encoding encoding)
        {
            // The count is checked before it increments, so a trim runs before the 1st, 65th,
            // 129th and so on append to a path, always with the 8 MiB cap. With no encoding given,
            // File.AppendAllText writes UTF-8 without a byte order mark.
            lock (syncRoot) { writeCounts.TryGetValue(path, out int count); writeCounts[path] = count + 1; if ((count % 64) == 0) { try { TrimFile(path, 8388608); } catch { } } if (encoding == null) File.AppendAllText(path, text); else File.AppendAllText(path, text, encoding); }
        }
        /// <summary>
        /// Keeps roughly the newest half of the cap and returns true when it rewrote the file. It
        /// returns false for a missing file or one at or below maxBytes.
        /// </summary>
        internal static bool TrimFile(string path, long maxBytes = 8388608L)
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists || fileInfo.Length <= maxBytes) return false;
            // With the default cap, keepBytes is 4194304 (4 MiB). The Math.Min guards the int cast
            // for caps above 4 GiB.
            int keepBytes = (int)Math.Min((long)int.MaxValue, maxBytes / 2L);
            byte[] buffer = new byte[keepBytes]; int total = 0;
            // The file is over maxBytes at this point, so the seek back by keepBytes stays inside
            // it. FileShare.ReadWrite lets it open while another handle is writing. Read can
            // return fewer bytes than asked, hence the loop until the buffer is full or the stream
            // ends.
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { input.Seek(-keepBytes, SeekOrigin.End); while (total < keepBytes) { int read = input.Read(buffer, total, keepBytes - total); if (read <= 0) break; total += read; } }
            // Starts just after the first newline so the kept text begins on a whole line. With no
            // newline, IndexOf gives -1 and start becomes 0, keeping the whole buffer.
            int start = Array.IndexOf(buffer, (byte)'\n', 0, total) + 1;
            // The trimmed text goes to a side file first and only then replaces the original.
            string tempPath = path + Resources.TextResources.bw();
            // The header line records the time and three sizes in whole MiB by integer division.
            // For example, a 9437184-byte file with the default cap reports 4 kept, 9 before and a
            // cap of 8.
            using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write)) { byte[] header = System.Text.Encoding.UTF8.GetBytes(Resources.TextResources.bX() + DateTime.Now.ToString(Resources.TextResources.bx()) + Resources.TextResources.bY() + (keepBytes / 1048576).ToString() + Resources.TextResources.by() + (fileInfo.Length / 1048576L).ToString() + Resources.TextResources.bZ() + (maxBytes / 1048576L).ToString() + Resources.TextResources.bz() + Environment.NewLine); output.Write(header, 0, header.Length); if (total > start) output.Write(buffer, start, total - start); }
            // Copy with overwrite replaces the original's content. Failure to delete the temporary
            // file is ignored.
            File.Copy(tempPath, path, true); try { File.Delete(tempPath); } catch { } return true;
        }
    }

    /// <summary>
    /// Per-session field bag. Its SortedDictionary fields are keyed by price, so enumeration runs
    /// from the lowest price up.
    /// </summary>
    internal sealed class SessionSnapshot
    {
        public DateTime Time1; public DateTime Time2; public DateTime Time3;
        /// <summary>
        /// Histogram1, Histogram2 and CountsByPrice are readonly and are separate maps from
        /// Histogram, VolumeByPrice and the other maps declared later.
        /// </summary>
        public readonly SortedDictionary<double, double> Histogram1 = new SortedDictionary<double, double>(); public readonly SortedDictionary<double, double> Histogram2 = new SortedDictionary<double, double>();
        public readonly SortedDictionary<double, int> CountsByPrice = new SortedDictionary<double, int>(); public bool Flag1; public bool Flag2; public double Value1; public double Value2; public double Value3;
        public double Value4; public double Value5; public int Count1; public int Count2; public int Count3; public bool Flag3; public string Text1; public string Text2;
        public double Value6; public double Value7; public double Value8; public double Value9; public double Value10; public double Value11; public double Value12; public double Value13;
        public double Value14; public double Value15; public double Value16; public string Text3; public string Text4; public double Value17; public string Text5; public string Text6;
        public double Value18; public string Text7; public string Text8; public string Text9;
        public DateTime A, a, B, EndTime, FirstTime, LastTime;
        public DateTime SessionDate, SessionStart, StartTime, Time;
        public double Agreement, b, BalanceCongestion, c, C, CompletenessScore;
        public double Confidence, ContinuityHealth, ContinuousCoverage;
        public double ContinuousQuoteCoverage, ContinuousReliabilityScore, ContinuousTickIntervalCvInverse, CorridorScore, D, Drawdown;
        public double EventDistortion, F, G, Gain, GenotypeIdStability;
        public double gfh, gfi, gfj, gfk, GtFoundationSmoothedMagnitude, HigherFriction;
        public double HsmmDecodedAggressorPressureS, IntersessionRetention, Loss, LowerFriction, LvnPrimaryScore, LvnScore;
        public double LvnSecondaryScore, NarrativeConfidence, OverlapContinuity, OverlumpingFriction, OvernightDistortion, Participation;
        public double Pnl, Poc, PocketScore, PocPrice, PointOfControl, PracticeConfidence;
        public double Quality, QualityScore, RangeWidth, RegimeCoherence, RegimeGraphScore, RunUp;
        public double Samples, SessionFriction, SessionQualityScore, ShapeScore;
        public double SharedAcceptance, SmoothingAcceptance, SourceScore, SourceWeight, StairstepAcceptance, StructuralAlignmentScore;
        public double StructuralLvnScore, SyntheticShare, Tension, TotalVolume, TpoBracketCount, Vah;
        public double Val, ValueAreaHigh, ValueAreaLow, ValueAreaWidth, Vpoc, Weight;
        public double WidthPenalty;
        public int BarCount, CloseFallbackCount, ContinuousVolumeSampleCount, GapBarCount, gfm, TpoColumnCount;
        public string Category, ContextualSummary, ContinuitySummary, gfq, gfr, gfs;
        public string gft, Label, LvnClassTag, NarrativeTag, OverlumpingSummary, QualityTag;
        public string ReferenceBracketSummary, ReferenceSessionSummary, RegimeTag, SelectionMode, SessionName, ShapeTag;
        public string Source, SourceTag, StairstepSummary, Summary, TransitionSummary;
        public bool ContinuousVolumeReliable, gqn, gqo, HasFullCoverage, HasOvernightSegment, HasValueArea;
        public bool IsComplete, IsEth, IsRth, StartsOvernight;
        /// <summary>
        /// All these maps start empty and are distinct objects, so filling VolumeByPrice leaves
        /// Histogram and DeltaByPrice unchanged.
        /// </summary>
        public SortedDictionary<double, double> DeltaByPrice = new(), Histogram = new(), VolumeByPrice = new(), gfe = new(), ContinuousBidVolume = new(), ContinuousAskVolume = new(), SessionSwingArmByPrice = new(), SessionSwingLegByPrice = new();
        /// <summary>
        /// Plain dictionaries, so unlike the price maps above they have no guaranteed order.
        /// </summary>
        public Dictionary<double, int> TpoCountByPrice = new(), TpoLevelCounts = new();
        // The session's volume histogram under the name the composite profiles read it by.
        public SortedDictionary<double, double> ContinuousPriceVolume => VolumeByPrice;
        public double MigrationScore, EdgeScore, CompositeScore;
        public string LvnClass, RegimeChainTag, PreferredSource;
        public SessionSnapshot() { }
    }

    /// <summary>
    /// Pairs one SessionSnapshot with per-time sets of prices.
    /// </summary>
    internal sealed class SessionTracker
    {
        public readonly SessionSnapshot Snapshot = new SessionSnapshot();
        /// <summary>
        /// Keyed by DateTime. Each HashSet holds distinct prices, so adding the same price twice
        /// for one time keeps a single entry.
        /// </summary>
        public readonly Dictionary<DateTime, HashSet<double>> PricesByTime = new Dictionary<DateTime, HashSet<double>>();
        /// <summary>
        /// Starts at -1.
        /// </summary>
        public int lastBarIndex = -1;
        /// <summary>
        /// Profile and TpoBracketPriceKeys return the same objects as Snapshot and PricesByTime,
        /// not copies.
        /// </summary>
        public SessionSnapshot Profile => Snapshot;
        public Dictionary<DateTime, HashSet<double>> TpoBracketPriceKeys => PricesByTime;
        public SessionTracker() { }
    }

    /// <summary>
    /// Field bag for one composite profile. Several names below are read-only aliases of other
    /// fields, so the alias and its target always agree.
    /// </summary>
    internal sealed class PositionState
    {
        public CompositeSessionMode SessionMode;
        public readonly List<LvnLevel> Levels1 = new List<LvnLevel>();
        public readonly List<LvnLevel> Levels2 = new List<LvnLevel>();
        public readonly List<LvnPocket> Pockets = new List<LvnPocket>();
        public readonly List<LvnCorridor> Corridors = new List<LvnCorridor>();
        public int Count1;
        public int Count2; public int Count3; public int Count4; public int Count5;
        public double Value1; public double Value2; public double Value3;
        public int Count6; public int Count7; public int Count8;
        public double Value4; public double Value5;
        public readonly SortedDictionary<double, double> Histogram1 = new SortedDictionary<double, double>();
        public readonly SortedDictionary<double, double> Histogram2 = new SortedDictionary<double, double>();
        public readonly SortedDictionary<double, double> Histogram3 = new SortedDictionary<double, double>();
        public string Text1; public string Text2; public string Text3; public string Text4; public string Text5; public bool Flag1;
        public string Text6; public double Value6; public string Text7; public string Text8; public string Text9;
        public double Value7; public string Text10;
        /// <summary>
        /// These price-keyed maps all start empty and are independent of the readonly Histogram1 to
        /// Histogram3.
        /// </summary>
        public SortedDictionary<double, double> a = new(), AskVolume = new(), B = new(), BidVolume = new(), CompositeAllDataByPrice = new(), CompositeSwingLegByPrice = new();
        public SortedDictionary<double, double> PriceVolume = new(), CompositeSwingArmByPrice = new();
        public string AnchoredSummary, ContextualSummary, E, FrozenSelectionSummary, ggp, ggq;
        public string ggr, ggt, ggw, Horizon, PreferredSource, QualityTag;
        public string RegimeGraphSummary, Status, StructuralAlignmentPolicy, StructuralAlignmentSelectionSummary, Summary;
        public double AverageSessionQualityScore, CompositeLowPrice, CompositeMaxPrice, CompositeMinPrice, CompositeQualityScore;
        public double Confidence, ContinuousCoverage, e;
        /// <summary>
        /// POC, VAH and VAL are separate from Poc, ValueAreaHigh and ValueAreaLow declared further
        /// down, because C# names are case-sensitive. Setting one set does not update the other.
        /// </summary>
        public double ggl, ggm, ggx, POC, StructuralAlignmentScore;
        public double SwingPoc, SwingVah, SwingVal, VAH, VAL;
        public int b, C, c, CanonicalTopographyLocalMinimaCount, CanonicalTopographyOccupancyQualifiedCount, CanonicalTopographyRetainedCount, CanonicalTopographyTpQualifiedCount;
        public int ContinuousSessionsUsed, gge, ggf, RequestedDays, SessionsAvailable;
        public int SessionsUsed;
        public double Poc, ValueAreaHigh, ValueAreaLow;
        public List<LvnLevel> CanonicalLvnNodes = new(), LVNNodes = new();
        /// <summary>
        /// Levels and ggb both return PriceVolume itself.
        /// </summary>
        public SortedDictionary<double, double> Levels => PriceVolume;
        public List<LvnPocket> LVNPockets = new();
        public List<LvnCorridor> LVNCorridors = new();
        public List<LvnLevel> ResearchLvnDetections = new(), Voids = new();
        public List<LvnPocket> Lvns = new(), AtomicNodes = new();
        public List<LvnCorridor> MicroLvns = new();
        public SortedDictionary<double, double> VolumeByPrice = new(), BuyByPrice = new(), DeltaByPrice = new();
        public string ProfileId, ProfileToken;
        public CompositeSessionMode ProfileMode;
        public int SessionCount;
        public double Reliability, ClusterCandidateCount;
        /// <summary>
        /// LvnNodes and ggc return LVNNodes, and ggd returns CanonicalLvnNodes. These lists are
        /// separate from the readonly Levels1 and Levels2.
        /// </summary>
        public List<LvnLevel> LvnNodes => LVNNodes;
        public bool ggs, StructuralAlignmentSelectionApplied;
        public CompositeSessionMode StepTicks;
        public SortedDictionary<double, double> ggb => PriceVolume;
        /// <summary>
        /// ggi, ggj and ggk read POC, VAH and VAL, the upper-case fields, not Poc or ValueAreaHigh.
        /// </summary>
        public double ggi => POC; public double ggj => VAH; public double ggk => VAL;
        public List<LvnLevel> ggc => LVNNodes; public List<LvnLevel> ggd => CanonicalLvnNodes;
        public List<LvnPocket> ggg => LVNPockets; public List<LvnCorridor> ggh => LVNCorridors;
        public PositionState() { }
    }

    /// <summary>
    /// Field bag for a set of price bins. Bins is readonly and always present, while TickProfile is
    /// a second, replaceable list.
    /// </summary>
    internal sealed class ExecutionBatch
    {
        public readonly List<PriceBin> Bins = new List<PriceBin>();
        public int Count; public bool Flag; public double Value1; public double Value2; public double Value3; public string Text;
        public int B, BinTicks, gip;
        public string Description;
        public double gin, PocPrice, TotalDelta, TotalVolume;
        /// <summary>
        /// gio starts null and is not linked to Bins or TickProfile.
        /// </summary>
        public IReadOnlyList<PriceBin> gio;
        public bool IsSynthetic;
        public List<PriceBin> TickProfile = new();
        public ExecutionBatch() { }
    }
}

namespace App.Planning
{
    internal partial struct VolumeBucket
    {
        public double Volume; public double BuyVolume; public double SellVolume; public double Delta; public double DeltaPercent;
        public double VolumeShare; public double DeltaShare; public double PocPrice; public double MaxVolume; public int Count;

        /// <summary>
        /// Adds one platform volume item at a price to the running bucket totals. Volume, buy, sell
        /// and delta that are NaN or infinite are counted as 0, so one bad item cannot poison the
        /// sums.
        /// </summary>
        public void Accumulate(double price, TradingPlatform.BusinessLayer.VolumeAnalysisItem item)
        {
            // A null item is ignored and does not raise Count.
            if (item is null) return;
            double volume = Sanitize(item.Volume);
            double buyVolume = Sanitize(item.BuyVolume);
            double sellVolume = Sanitize(item.SellVolume);
            double delta = Sanitize(item.Delta);
            Volume += volume;
            BuyVolume += buyVolume;
            SellVolume += sellVolume;
            Delta += delta;
            // Uses >=, so on equal volumes the later price becomes PocPrice. Because MaxVolume
            // starts at 0, the first item always sets PocPrice, even one with zero volume.
            if (volume >= MaxVolume)
            {
                MaxVolume = volume;
                PocPrice = price;
            }
            Count++;
        }

        /// <summary>
        /// Turns the sums into percentages. It needs totals taken over all buckets, so call it only
        /// after every Accumulate for every bucket has run.
        /// </summary>
        public void Finalize(double totalVolume, double maxAbsDelta, double fallbackPrice)
        {
            // A signed delta as a percent of this bucket's volume. For example, a delta of -50 on
            // a volume of 200 gives -25.
            DeltaPercent = Volume > 0 ? Delta / Volume * 100.0 : 0.0;
            VolumeShare = totalVolume > 0 ? Volume / totalVolume * 100.0 : 0.0;
            // The bucket's |Delta| relative to the largest |Delta| among the buckets, so the
            // largest bucket gets 100. A maxAbsDelta of 0 gives 0 instead of dividing by zero.
            DeltaShare = maxAbsDelta > 0 ? Math.Abs(Delta) / maxAbsDelta * 100.0 : 0.0;
            // Falls back when nothing was accumulated, when PocPrice is NaN or infinite, or when
            // it is exactly 0.0. A true price of zero is therefore also replaced.
            if (!(Count > 0 && !double.IsNaN(PocPrice) && !double.IsInfinity(PocPrice)) || PocPrice == 0.0) PocPrice = fallbackPrice;
        }

        /// <summary>
        /// Maps NaN and both infinities to 0 and passes every finite value through unchanged.
        /// </summary>
        private static double Sanitize(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0.0;
            return value;
        }
    }

    internal partial struct DeltaTotals
    {
        /// <summary>
        /// Three signed parts and a count. Total and MaxAbs combine the parts but ignore Count.
        /// </summary>
        public int Count; public double Value1; public double Value2; public double Value3;
        /// <summary>
        /// The signed sum. For example, 3, -7 and 2 give -2.
        /// </summary>
        public double Total() => Value1 + Value2 + Value3;
        /// <summary>
        /// The largest magnitude of the three parts. With 3, -7 and 2 this is 7.
        /// </summary>
        public double MaxAbs() => Math.Max(Math.Abs(Value1), Math.Max(Math.Abs(Value2), Math.Abs(Value3)));
    }

    internal sealed partial class PivotLevel
    {
        /// <summary>
        /// Plain field holder for one pivot, with no behaviour of its own.
        /// </summary>
        public int Count1; public DateTime Time; public MarketRegime Regime; public SignalBand Band; public int Count2;
        public double Value1; public double Value2; public string Text;
        public int BarAbsIndex, BarIndex, Signal; public double Score, Confidence01, StrengthWeight;
        public PivotLevel() { }
    }

    internal sealed partial class Zone
    {
        /// <summary>
        /// Plain field holder for one zone or line, with no behaviour of its own.
        /// </summary>
        public int Count1; public int Count2; public DateTime Time; public int Count3; public double Value1; public SignalBand Band; public SignalBias Bias;
        public SignalStrength Strength; public int Count4; public double Value2; public string Text; public LineState Line; public bool Flag; public int Count5;
        public Zone() { }
    }

    internal sealed partial class IndicatorInstance
    {
        /// <summary>
        /// The name is fixed at construction and is exposed only through Name().
        /// </summary>
        private readonly string name;
        public TradingPlatform.BusinessLayer.Period Period; public TradingPlatform.BusinessLayer.HistoricalData History;
        public int Count1; public int Count2; public DateTime Time1; public DateTime Time2; public DateTime Time3; public string Text1;
        public Transform Transform; public IndicatorState Current; public bool Flag1; public string Text2; public bool Flag2;
        public int Count3; public int Count4; public int Count5; public int Count6; public int Count7; public double Value1; public int Count8; public int Count9;
        public readonly List<Timing> Timings = new List<Timing>();
        public readonly Dictionary<int, IndicatorState> States = new Dictionary<int, IndicatorState>();
        /// <summary>
        /// A fixed length of three, created with default elements. The array reference cannot be
        /// replaced, but its slots can be.
        /// </summary>
        public readonly CooldownState[] Cooldowns = new CooldownState[3];
        /// <summary>
        /// Value2 and Value3 start as NaN and Time4 as DateTime.MinValue, not 0, so an unset value
        /// can be told apart from a real zero.
        /// </summary>
        public double Value2 = double.NaN; public double Value3 = double.NaN;
        public DateTime Time4 = DateTime.MinValue;
        public readonly List<DateTime> Times = new List<DateTime>();
        public IndicatorInstance(string name) { this.name = name; }
        public string Name() => name;
    }

    internal sealed partial class IndicatorState
    {
        /// <summary>
        /// Very wide per-bar field bag. Its four VolumeBucket fields are structs stored inline, so
        /// copying one out and changing the copy leaves the state unchanged.
        /// </summary>
        public int BarIndex; public DateTime Time; public double Value1; public double High; public double Low; public double Value2; public double Value3;
        public VolumeBucket Bucket1; public VolumeBucket Bucket2; public VolumeBucket Bucket3; public VolumeBucket Bucket4;
        public SignalBand Band1; public SignalBand Band2; public SignalBias Bias1; public SignalBias Bias2; public SignalBias Bias3; public SignalBias Bias4;
        public MarketRegime Regime1; public SignalStrength Strength;
        public double Value4; public double Value5; public double Value6; public double Value7; public double Value8; public double Value9; public double Value10; public double Value11;
        public double Value12; public double Value13; public double Value14; public double Value15; public double Value16; public double Value17; public double Value18;
        public string Text1; public double Value19; public double Value20; public double Value21; public double Value22; public double Value23; public string Text2;
        public int Count1; public double Value24; public string Text3; public int Count2; public double Value25; public double Value26; public double Value27; public double Value28;
        public int Count3; public int Count4; public int Count5; public double Value29; public double Value30; public int Count6; public int Count7; public bool Flag1; public bool Flag2;
        public double Value31; public double Value32; public double Value33; public double Value34; public double Value35; public double Value36; public double Value37; public double Value38;
        public int Count8; public double Value39; public int Count9; public double Value40; public double Value41; public double Value42; public double Value43; public double Value44;
        public double Value45; public double Value46; public double Value47; public int Count10; public double Value48; public int Count11; public double Value49; public double Value50;
        public int Count12; public double Value51; public int Count13; public int Count14; public int Count15; public int Count16;
        public double Value52; public double Value53; public double Value54; public double Value55; public double Value56; public double Value57; public double Value58;
        public double Value59; public double Value60; public double Value61; public double Value62; public double Value63; public double Value64; public double Value65;
        public bool Flag3; public double Value66; public double Value67; public string Text4; public string Text5; public string Text6;
        public double Value68; public double Value69; public double Value70; public double Value71; public double Value72; public double Value73; public double Value74; public double Value75; public double Value76;
        public double Value77; public double Value78; public double Value79; public double Value80; public double Value81; public double Value82; public double Value83; public double Value84; public double Value85;
        public string Text7; public int Count17; public string Text8; public string Text9; public double Value86; public bool Flag4; public string Text10;
        public bool Flag5; public bool Flag6; public bool Flag7; public bool Flag8; public string Text11; public string Text12; public bool Flag9;
        public string Text13; public string Text14; public string Text15; public SignalPhase Phase; public string Text16; public string Text17; public bool Flag10;
        public double Value87; public int Count18; public int Count19; public int Count20;
        public double Value88; public double Value89; public double Value90; public double Value91; public double Value92; public double Value93; public double Value94; public double Value95;
        public int Count21; public int Count22; public int Count23; public int Count24; public double Value96; public double Value97; public double Value98;
        public string Text18; public string Text19; public string Text20; public string Text21; public string Text22; public bool Flag11; public string Text23;
        public double Value99; public double Value100; public double Value101; public double Value102; public double Value103; public double Value104; public double Value105; public double Value106;
        public double Value107; public double Value108; public double Value109; public double Value110; public double Value111; public double Value112; public double Value113;
        public MarketRegime Regime2; public int Count25; public int Count26; public double Value114; public double Value115; public string Text24; public string Text25;
        public double Value116; public string Text26; public string Text27; public string Text28; public string Text29; public double Value117; public string Text30; public string Text31;
        public double Value118; public string Text32; public bool Flag12; public bool Flag13; public bool Flag14; public bool Flag15; public int Count27; public int Count28;
        public double Value119; public double Value120; public double Value121; public bool Flag16; public bool Flag17; public bool Flag18; public string Text33;
        public IndicatorSurfaceMode SurfaceMode; public string Text34; public LiveBarHandlingMode LiveBarMode; public string Text35;
        public bool Flag19; public bool Flag20; public bool Flag21; public int Count29;
        public bool Flag22; public bool Flag23; public bool Flag24; public bool Flag25; public bool Flag26; public bool Flag27; public bool Flag28;
        public string Text36; public string Text37; public string Text38; public string Text39; public string Text40; public string Text41; public string Text42; public string Text43; public string Text44; public string Text45;
        public int Count30; public int Count31; public int Count32; public int Count33; public int Count34; public int Count35; public int Count36;
        public bool Flag29; public bool Flag30; public bool Flag31; public string Text46; public string Text47; public string Text48; public string Text49;
        public double Value122; public double Value123; public double Value124; public bool Flag32; public bool Flag33; public bool Flag34;
        public string Text50; public string Text51; public string Text52; public int Count37; public int Count38; public int Count39;
        public double Value125; public double Value126; public double Value127; public double Value128; public double Value129; public bool Flag35; public bool Flag36; public bool Flag37;
        public int Count40; public int Count41; public string Text53; public string Text54; public double Value130; public double Value131; public double Value132; public double Value133;
        public string Text55; public string Text56; public double Value134; public double Value135; public double Value136; public double Value137; public double Value138;
        public bool Flag38; public string Text57; public double Value139; public double Value140; public double Value141; public double Value142; public double Value143; public double Value144;
        public bool Flag39; public double Value145; public double Value146; public bool Flag40; public double Value147; public int Count42; public int Count43; public int Count44;
        public double Value148; public double Value149; public double Value150; public double Value151;
        public int Count45; public int Count46; public int Count47; public int Count48; public int Count49; public int Count50; public int Count51;
        public double Value152; public int Count52; public bool Flag41; public bool Flag42; public bool Flag43;
        public int Count53; public int Count54; public int Count55; public int Count56; public int Count57; public int Count58; public double Value153;
        public int Count59; public int Count60; public int Count61; public int Count62; public int Count63; public int Count64; public int Count65;
        public string Text58; public string Text59; public string Text60; public double Value154; public double Value155; public double Value156; public double Value157;
        public string Text61; public string Text62; public string Text63; public string Text64; public string Text65; public string Text66; public string Text67;
        public int Count66; public int Count67; public int Count68; public int Count69; public bool Flag44; public bool Flag45; public string Text68; public int Count70;
        public double Value158; public string Text69; public double Value159;
        /// <summary>
        /// Never negative: inverted or equal High and Low give 0. For example, High 101.5 and Low
        /// 100 give 1.5.
        /// </summary>
        public double Range() => Math.Max(High - Low, 0.0);
        /// <summary>
        /// Starts at -1, not 0.
        /// </summary>
        public int ReferenceIndex = -1;
        public IndicatorState() { }
    }

    /// <summary>
    /// Read-only wrapper that passes a level map, a cooldown array and a ready flag as one value. A
    /// default instance holds null references and false.
    /// </summary>
    internal readonly struct IndicatorInputs
    {
        private readonly IReadOnlyDictionary<int, IndicatorState> levels;
        private readonly CooldownState[] bars;
        private readonly bool isReady;

        /// <summary>
        /// Stores the references as given. A later change to the dictionary or array shows through
        /// Levels() and Bars().
        /// </summary>
        public IndicatorInputs(IReadOnlyDictionary<int, IndicatorState> levels, CooldownState[] bars, bool isReady)
        {
            this.levels = levels;
            this.bars = bars;
            this.isReady = isReady;
        }

        public IReadOnlyDictionary<int, IndicatorState> Levels() => levels;
        public CooldownState[] Bars() => bars;
        public bool IsReady() => isReady;
    }

    /// <summary>
    /// Counts hits per key and rates them over a sliding window of samples. RecordHit adds to the
    /// open sample, SetWindow closes the open sample for every key, and GetReport grades the closed
    /// samples.
    /// </summary>
    public static class QualityMonitor
    {
        /// <summary>
        /// Fewer closed samples than this puts the report in a warming-up state. If SetWindow is
        /// called with a size below 30, History never reaches 30 entries, so reports stay in that
        /// state.
        /// </summary>
        private const int MinSamples = 30;
        private const double LowThreshold = 3.0;
        private const double HighThreshold = 25.0;
        /// <summary>
        /// Created lazily by RecordHit. SetWindow only touches keys that already exist, so a key's
        /// history begins at the first SetWindow after its first hit.
        /// </summary>
        private static readonly Dictionary<string, KeyCounter> counters = new Dictionary<string, KeyCounter>();
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Adds to both the open sample and the lifetime total. Null or empty keys are ignored.
        /// </summary>
        public static void RecordHit(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (syncRoot)
            {
                KeyCounter counter;
                if (!counters.TryGetValue(key, out counter))
                {
                    counter = new KeyCounter();
                    counters[key] = counter;
                }
                counter.Pending++;
                counter.TotalHits++;
            }
        }

        /// <summary>
        /// The size is clamped to [10, 1000], so 5 becomes 10 and 5000 becomes 1000. It applies to
        /// every key at this call only.
        /// </summary>
        public static void SetWindow(int windowSize)
        {
            windowSize = Math.Max(10, Math.Min(1000, windowSize));
            lock (syncRoot)
            {
                foreach (KeyCounter counter in counters.Values)
                {
                    // Pushes the open sample's count, then drops the oldest samples until the
                    // queue fits, keeping WindowSum equal to the sum of the queued counts.
                    counter.History.Enqueue(counter.Pending);
                    counter.WindowSum += counter.Pending;
                    counter.Pending = 0;
                    while (counter.History.Count > windowSize) counter.WindowSum -= counter.History.Dequeue();
                }
            }
        }

        /// <summary>
        /// Reads every value under the lock so the count, sum and total come from one moment.
        /// </summary>
        public static QualityReport GetReport(string key)
        {
            lock (syncRoot)
            {
                KeyCounter counter;
                // An unknown key, or one with no closed sample yet, gets a fixed report with 0
                // percent, 0 samples and 0 hits.
                if (string.IsNullOrEmpty(key) || !counters.TryGetValue(key, out counter) || counter.History.Count == 0)
                    return new QualityReport(Resources.TextResources.CA(), 0.0, 0, 0L, Resources.TextResources.DefaultSymbolName());
                int samples = counter.History.Count;
                // The average hits per sample as a percent. With at most one hit per sample it is
                // the share of samples that had a hit. Several hits in one sample can push it
                // above 100. For example, 4 hits over 40 samples gives 10.0.
                double percent = samples > 0 ? counter.WindowSum * 100.0 / samples : 0.0;
                percent = Math.Round(percent, 1);
                string status, message;
                // The order of the checks matters. Too few samples wins first, then no hits at
                // all, then above 25, then 3 or below, and anything from just over 3 up to 25
                // falls to the last branch. So 10.0 with 40 samples takes the final branch.
                if (samples < MinSamples)
                {
                    status = Resources.TextResources.Ca();
                    // The message starts with how many samples are still missing. For example, 12
                    // samples gives 18.
                    message = $"{MinSamples - samples}{Resources.TextResources.CB()}";
                }
                else if (counter.WindowSum <= 0)
                {
                    status = Resources.TextResources.Cb();
                    message = Resources.TextResources.CC();
                }
                else if (percent > HighThreshold)
                {
                    status = Resources.TextResources.Cc();
                    message = Resources.TextResources.CD();
                }
                else if (percent <= LowThreshold)
                {
                    status = Resources.TextResources.Cd();
                    message = Resources.TextResources.CE();
                }
                else
                {
                    status = Resources.TextResources.Ce();
                    message = Resources.TextResources.CF();
                }
                return new QualityReport(status, percent, samples, counter.TotalHits, message);
            }
        }

        public static List<string> GetKeys()
        {
            lock (syncRoot)
            {
                // Returns a sorted copy, so callers can enumerate it while other threads record
                // hits.
                return counters.Keys.OrderBy(k => k).ToList();
            }
        }

        /// <summary>
        /// Drops every key along with its history and lifetime total. The next RecordHit starts a
        /// key from zero.
        /// </summary>
        public static void Reset()
        {
            lock (syncRoot)
            {
                counters.Clear();
            }
        }

        /// <summary>
        /// Per-key counters. Pending is the open sample, History holds the closed samples in order,
        /// WindowSum is their sum, and TotalHits never shrinks except through Reset.
        /// </summary>
        private sealed class KeyCounter
        {
            public int Pending;
            public int WindowSum;
            public long TotalHits;
            public readonly Queue<int> History = new Queue<int>();
        }

        /// <summary>
        /// An immutable snapshot returned by GetReport. Later hits do not change an issued report.
        /// </summary>
        public readonly struct QualityReport
        {
            public readonly string Status;
            public readonly double Percent;
            public readonly int Samples;
            public readonly long TotalHits;
            public readonly string Message;

            public QualityReport(string status, double percent, int samples, long totalHits, string message)
            {
                Status = status;
                Percent = percent;
                Samples = samples;
                TotalHits = totalHits;
                Message = message;
            }
        }
    }
}
