/*
 * Estimates a per-symbol daily value from recent trade history and caches it in process memory,
 * one entry per parameter set and UTC day. EstimateValue checks the memory cache and otherwise
 * runs ComputeEstimate. That step gathers one figure per past day: the largest trade volume, or a
 * percentile of the day's volumes. It averages those figures. When live trade data is too thin, it
 * tries an archive folder of daily maxima, then a value stored on disk, and finally the fallback.
 * Successful estimates are written to the stored-values file under a file lock, so a later run
 * with too little data can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App.Licensing;
using App.Planning;

namespace Trading
{
    /// <summary>
    /// Оценка значения по истории сделок за последние дни (максимум объёма за день или перцентиль),
    /// кэш на уровне процесса — одна запись на ключ и день.
    /// </summary>
    public static class HistoricalEstimator
    {
        /// <summary>
        /// Returned for an empty symbol, on failure, and when neither enough samples nor a usable
        /// stored value exist.
        /// </summary>
        private const double DefaultFallback = 30d;

        // Минимальный период и минимальное число дневных значений.
        private const int MinSamples = 3;

        // Максимальный период и максимальный возраст сохранённого значения (в днях).
        private const int MaxPeriodDays = 30;

        /// <summary>
        /// Keyed by symbol|period|mult|percentile. Each key holds only its latest computation, and
        /// the entry's Date decides whether it is still valid today.
        /// </summary>
        private static readonly Dictionary<string, CachedEstimate> _cache =
            new Dictionary<string, CachedEstimate>();
        /// <summary>
        /// Guards only _cache. File access uses _fileLock, and diagnostics use _diagnosticsLock.
        /// </summary>
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Shared across all symbols, so diagnostics are written at most once per UTC day for the
        /// whole process.
        /// </summary>
        private static DateTime _lastDiagnosticsDate = DateTime.MinValue;
        private static readonly object _diagnosticsLock = new object();

        /// <summary>
        /// Serializes reads and rewrites of the stored-values file within this process only.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Value is what EstimateValue returns. Samples and Note are kept for GetCachedEstimate to
        /// report how the value was reached.
        /// </summary>
        private struct CachedEstimate
        {
            public DateTime Date;
            public double[] Samples;
            public double Value;
            public string Note;
        }

        /// <summary>
        /// Returns today's cached value if one exists, otherwise computes and caches a new one.
        /// Period is clamped to 3..30 before the key is built, so periods 1 and 3 share a cache
        /// entry. A result is cached even when it is a fallback or an error, so the work is not
        /// repeated until the next UTC day or a ClearCache.
        /// </summary>
        public static double EstimateValue(
            string symbol,
            int period = 7,
            double mult = 1d,
            double fallback = DefaultFallback,
            int percentile = 0   // 0 = максимум за день
        )
        {
            if (string.IsNullOrEmpty(symbol))
                return fallback;

            if (period < MinSamples) period = MinSamples;
            if (period > MaxPeriodDays) period = MaxPeriodDays;

            DateTime today = DateTime.UtcNow.Date;

            // The key includes every parameter that changes the result except fallback. Two calls
            // that differ only in fallback therefore share an entry, and whichever computes first
            // wins for the day.
            string key = symbol + "|" + period.ToString() + "|"
                + mult.ToString(Resources.TextResources.NumberFormat()) + "|"
                + percentile.ToString();

            double value;
            double[] samples;
            string note;

            // The lock is released before computing. Two callers missing the same key can both
            // compute, and the later store simply overwrites the earlier one.
            lock (_lockObj)
            {
                CachedEstimate cached;
                if (_cache.TryGetValue(key, out cached) && cached.Date == today)
                    return cached.Value;
            }

            try
            {
                ComputeEstimate(
                    symbol, key, today, period, mult, fallback, percentile,
                    out value,
                    out samples,
                    out note);
            }
            catch (Exception ex)
            {
                // Any exception escaping ComputeEstimate becomes the fallback. The note records
                // the exception type name so the cached entry shows why.
                value = fallback;
                samples = Array.Empty<double>();
                note = "ERR:" + ex.GetType().Name;
            }

            lock (_lockObj)
            {
                _cache[key] = new CachedEstimate
                {
                    Date = today,
                    Samples = samples,
                    Value = value,
                    Note = note
                };
            }

            return value;
        }

        /// <summary>
        /// Looks up the key without clamping period and without checking the entry's date. A lookup
        /// therefore matches only periods already within 3..30, and it can return an entry from an
        /// earlier day. A miss yields 0 with an explanatory note.
        /// </summary>
        public static (double Value, string DiagSummary, double[] History) GetCachedEstimate(
            string symbol,
            int period = 7,
            double mult = 1d,
            int percentile = 0
        )
        {
            string key = symbol + "|" + period.ToString() + "|"
                + mult.ToString(Resources.TextResources.NumberFormat()) + "|"
                + percentile.ToString();
            lock (_lockObj)
            {
                if (_cache.TryGetValue(key, out CachedEstimate entry))
                    return (entry.Value, entry.Note, entry.Samples ?? Array.Empty<double>());
            }
            return (0d, Resources.TextResources.NoCachedEstimate(), Array.Empty<double>());
        }

        public static void ClearCache(string prefix = null)
        {
            lock (_lockObj)
            {
                // A null prefix clears everything. Otherwise the prefix is matched as a whole
                // symbol, because of the appended "|": "AB" removes "AB|7|..." but not
                // "ABC|7|...".
                if (prefix == null)
                {
                    _cache.Clear();
                }
                else
                {
                    // The keys are copied to a list first because removing entries while
                    // enumerating the dictionary's key collection would throw.
                    List<string> keysToDelete =
                        _cache.Keys.Where(k => k.StartsWith(prefix + "|"))
                                  .ToList();
                    foreach (string kk in keysToDelete) _cache.Remove(kk);
                }
            }
        }

        /// <summary>
        /// Produces value, samples and note for EstimateValue. Every path assigns all three out
        /// parameters, and only the path with enough samples writes to the stored-values file.
        /// </summary>
        private static void ComputeEstimate(
            string symbol,
            string cacheKey,
            DateTime day,
            int period,
            double mult,
            double fallback,
            int percentile,
            out double value,
            out double[] samples,
            out string note
        )
        {
            List<double> values = new List<double>();
            // Searches back up to three times the period plus ten days to allow for days without
            // trades. For period 7 that is 31 days, and the loop stops early once 7 usable days
            // are found.
            int maxLookback = period * 3 + 10;
            bool fromArchive;
            double average, scaled;
            string method;

            // Starts at yesterday (daysBack 1), so today's partial trading is never included. The
            // samples come out newest first.
            for (int daysBack = 1; daysBack <= maxLookback && values.Count < period; daysBack++)
            {
                DateTime date = day.AddDays(-daysBack);
                List<MarketAnalyzer.Trade> trades;
                try
                {
                    trades = MarketAnalyzer.LoadTradesForDay(symbol, date);
                }
                catch
                {
                    // A day whose trades fail to load is skipped like an empty day and still uses
                    // up one step of the lookback.
                    continue;
                }

                if (trades == null || trades.Count == 0)
                    continue;

                double dayValue;
                if (percentile == 0)
                {
                    double max = 0d;
                    foreach (MarketAnalyzer.Trade trade in trades)
                    {
                        if (trade.Volume > max) max = trade.Volume;
                    }
                    dayValue = max;
                }
                else
                {
                    double[] volumes = new double[trades.Count];
                    for (int i = 0; i < trades.Count; i++) volumes[i] = trades[i].Volume;
                    // Percentile is given in whole percent and passed as a fraction, so 90 becomes
                    // 0.9.
                    dayValue = MarketAnalyzer.Percentile(volumes, percentile / 100d);
                }

                // Days whose figure is zero or negative contribute no sample and do not count
                // toward the period.
                if (dayValue > 0d) values.Add(dayValue);
            }

            // The samples are captured before any archive substitution. If the archive is not
            // used, they hold whatever live days were found, even when there are fewer than
            // MinSamples.
            samples = values.ToArray();
            fromArchive = false;

            // The archive only holds daily maxima, so it is consulted only in maximum mode
            // (percentile 0). It replaces the live data entirely, and only when it has at least
            // MinSamples days.
            if (values.Count < MinSamples && percentile == 0)
            {
                List<double> archived = LoadArchivedDailyMaxima(symbol, day, period);
                if (archived.Count >= MinSamples)
                {
                    values = archived;
                    samples = values.ToArray();
                    fromArchive = true;
                }
            }

            // With fewer than three samples, a previously stored value for the same key is
            // preferred over the fallback. Neither choice is written back to the file.
            if (values.Count < MinSamples)
            {
                (DateTime, double)? stored = ReadStoredValue(cacheKey, day);
                if (stored.HasValue)
                {
                    value = stored.Value.Item2;
                    note = Resources.TextResources.StoredNotePrefix() + values.Count
                        + Resources.TextResources.MinSamplesSeparator() + MinSamples
                        + Resources.TextResources.StoredValueLabel()
                        + value.ToString(Resources.TextResources.ValueFormat())
                        + Resources.TextResources.StoredDateLabel()
                        + stored.Value.Item1.ToString(Resources.TextResources.DateFormat())
                        + Resources.TextResources.NoteClose();
                }
                else
                {
                    value = fallback;
                    note = Resources.TextResources.FallbackNotePrefix() + values.Count
                        + Resources.TextResources.MinSamplesSeparator() + MinSamples
                        + Resources.TextResources.FallbackValueLabel()
                        + fallback.ToString(Resources.TextResources.ValueFormat());
                }
            }
            else
            {
                average = values.Average();
                scaled = average * mult;
                // The returned value comes from AverageOrFallback. The local average and scaled
                // figures are used only for the note and for the floor remark below.
                value = SampleStatistics.AverageOrFallback(values, mult, fallback, out _);

                method = percentile != 0
                    ? Resources.TextResources.PercentilePrefix() + percentile
                    : Resources.TextResources.MaxMethodName();

                note = Resources.TextResources.SamplesNotePrefix() + values.Count
                    + Resources.TextResources.AverageLabel()
                    + average.ToString(Resources.TextResources.AmountFormat())
                    + Resources.TextResources.MethodLabel()
                    + method
                    + (fromArchive ? Resources.TextResources.ArchiveSuffix() : Resources.TextResources.DefaultSymbolName())
                    + Resources.TextResources.MultiplierLabel()
                    + mult.ToString(Resources.TextResources.NumberFormat())
                    + Resources.TextResources.ValueLabel()
                    + value.ToString(Resources.TextResources.ValueFormat());

                // A floor remark is appended when the raw average times mult is below the
                // fallback. For example, an average of 20 with mult 1 and fallback 30 adds a
                // remark showing 20 against 30.
                if (scaled < fallback)
                {
                    note = note + Resources.TextResources.FloorNotePrefix()
                        + scaled.ToString(Resources.TextResources.AmountFormat())
                        + Resources.TextResources.MinSamplesSeparator()
                        + fallback.ToString(Resources.TextResources.ValueFormat())
                        + Resources.TextResources.NoteClose();
                }

                // Only estimates computed from enough samples are persisted, so the stored value
                // always reflects the last successful computation for this key.
                WriteStoredValue(cacheKey, day, value);
            }
        }

        private static string GetStoredValuesPath()
        {
            // A home directory taken from the environment variable takes precedence over the user
            // profile folder. GetArchiveFolder and WriteDiagnostics resolve their base directory
            // the same way.
            string baseDir = Environment.GetEnvironmentVariable(Resources.TextResources.HomeVariable());
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string dataDir = Path.Combine(baseDir, Resources.TextResources.DataFolderName(), Resources.TextResources.DataSubfolder());
            return Path.Combine(dataDir, Resources.TextResources.StoredValuesFile());
        }

        /// <summary>
        /// Returns the date and value of the first line for this key, or null when there is no
        /// file, no usable line, or any error. Only one line per key is expected, because
        /// WriteStoredValue replaces lines in place.
        /// </summary>
        private static (DateTime, double)? ReadStoredValue(string key, DateTime day)
        {
            try
            {
                string filePath = GetStoredValuesPath();
                lock (_fileLock)
                {
                    if (!File.Exists(filePath))
                        return null;

                    foreach (string line in File.ReadAllLines(filePath))
                    {
                        // Lines are key, date and value separated by FieldSeparator, as WriteStoredValue writes them.
                        string[] parts = line.Split(new[] { Resources.TextResources.FieldSeparator() }, StringSplitOptions.None);
                        // Malformed lines and lines for other keys are skipped rather than failing
                        // the whole read.
                        if (parts.Length < 3 || parts[0] != key)
                            continue;

                        DateTime date;
                        if (!DateTime.TryParseExact(parts[1], Resources.TextResources.DateFormat(),
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            continue;

                        double stored;
                        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out stored))
                            continue;

                        // Non-positive values are ignored, which matches WriteStoredValue refusing
                        // to write them.
                        if (stored <= 0d)
                            continue;

                        // Returns null as soon as the matching line is too old, without looking
                        // further. For a requested day that is 31 days after the stored date this
                        // returns null, while 30 days is still accepted.
                        if ((day - date.Date).TotalDays > MaxPeriodDays)
                            return null;

                        return (date.Date, stored);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Rewrites the whole file, replacing this key's line or appending one. The read, modify
        /// and write steps run under _fileLock so two writers in this process cannot drop each
        /// other's lines. All errors are swallowed.
        /// </summary>
        private static void WriteStoredValue(string key, DateTime day, double value)
        {
            if (value <= 0d) return;
            try
            {
                string filePath = GetStoredValuesPath();
                lock (_fileLock)
                {
                    try
                    {
                        // A failure to create the directory is ignored here. The later write then
                        // fails and is swallowed by the outer catch.
                        string dir = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                    }
                    catch
                    {
                    }

                    List<string> lines = File.Exists(filePath)
                        ? new List<string>(File.ReadAllLines(filePath))
                        : new List<string>();

                    string newLine = key + Resources.TextResources.FieldSeparator()
                        + day.ToString(Resources.TextResources.DateFormat())
                        + Resources.TextResources.FieldSeparator()
                        + value.ToString(Resources.TextResources.NumberFormat(), CultureInfo.InvariantCulture);

                    bool replaced = false;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        string[] parts = lines[i].Split(new[] { Resources.TextResources.FieldSeparator() }, StringSplitOptions.None);

                        // Only the first line with this key is replaced. Any later duplicates
                        // would remain in the file.
                        if (parts.Length >= 1 && parts[0] == key)
                        {
                            lines[i] = newLine;
                            replaced = true;
                            break;
                        }
                    }
                    if (!replaced) lines.Add(newLine);

                    File.WriteAllLines(filePath, lines);
                }
            }
            catch
            {
            }
        }

        private static string GetArchiveFolder()
        {
            string baseDir = Environment.GetEnvironmentVariable(Resources.TextResources.HomeVariable());
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(baseDir, Resources.TextResources.DataFolderName(), Resources.TextResources.ArchiveFolder());
        }

        /// <summary>
        /// Builds one maximum volume per UTC date from the symbol's archive files and returns the
        /// most recent count of them, oldest first. The order is the reverse of the live samples.
        /// An error listing the folder gives an empty list, while an unreadable file or a bad line
        /// is skipped.
        /// </summary>
        private static List<double> LoadArchivedDailyMaxima(string symbol, DateTime day, int count)
        {
            Dictionary<DateTime, double> maxByDate = new Dictionary<DateTime, double>();
            List<DateTime> dates;
            List<double> result;
            try
            {
                string folder = GetArchiveFolder();
                if (!Directory.Exists(folder))
                    return new List<double>();

                foreach (string file in Directory.GetFiles(folder, symbol + Resources.TextResources.ArchiveFilePattern()))
                {
                    string[] lines;
                    try
                    {
                        lines = File.ReadAllLines(file);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (string line in lines)
                    {
                        if (string.IsNullOrEmpty(line))
                            continue;

                        // Each line is comma-separated. Field 0 holds DateTime ticks and field 3
                        // holds the volume, and lines with fewer than four fields are ignored.
                        string[] parts = line.Split(',');
                        if (parts.Length < 4)
                            continue;

                        long ticks;
                        if (!long.TryParse(parts[0], out ticks) || !(ticks > 0L))
                            continue;

                        double volume;
                        if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out volume) || volume <= 0d)
                            continue;

                        DateTime date;
                        try
                        {
                            // Tick counts beyond DateTime's range make the constructor throw, and
                            // that line is skipped.
                            date = new DateTime(ticks, DateTimeKind.Utc).Date;
                        }
                        catch
                        {
                            continue;
                        }

                        // Only dates strictly before the requested day are used, which matches the
                        // live loop starting at yesterday.
                        if (date >= day)
                            continue;

                        double known;
                        // Several lines and files can share a date. Only the largest volume for
                        // that date is kept.
                        if (!maxByDate.TryGetValue(date, out known) || volume > known)
                            maxByDate[date] = volume;
                    }
                }
            }
            catch
            {
                return new List<double>();
            }

            // Takes the newest dates, then reorders them ascending. For example, ten dates d1..d10
            // with count 7 give d4..d10, oldest first.
            dates = maxByDate.Keys
                .OrderByDescending(d => d)
                .Take(count)
                .OrderBy(d => d)
                .ToList();
            result = new List<double>(dates.Count);
            foreach (DateTime date in dates) result.Add(maxByDate[date]);
            return result;
        }

        /// <summary>
        /// Appends a human-readable summary of one estimate to the diagnostics file. Writing is
        /// limited to once per UTC day for the whole process, whichever symbol arrives first.
        /// </summary>
        private static void WriteDiagnostics(
            string symbol, DateTime day, int period, double mult, int percentile,
            double fallback, double[] samples, string note)
        {
            lock (_diagnosticsLock)
            {
                // The day is claimed before anything is written, so a write that fails still uses
                // up that day. A call for an earlier day than the last one written is also
                // skipped.
                if (_lastDiagnosticsDate >= day) return;
                _lastDiagnosticsDate = day;
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(Resources.TextResources.DiagnosticsHeader());
                sb.AppendLine(Resources.TextResources.DiagnosticsTimePrefix()
                    + DateTime.UtcNow.ToString(Resources.TextResources.TimestampFormat())
                    + Resources.TextResources.DiagnosticsTimeSuffix());
                sb.AppendLine(Resources.TextResources.DiagnosticsSeparator());
                sb.AppendLine(Resources.TextResources.SymbolLabel() + symbol);
                sb.AppendLine(Resources.TextResources.DayLabel() + day.ToString(Resources.TextResources.DateFormat()));
                sb.AppendLine(Resources.TextResources.PeriodLabel() + period);
                sb.AppendLine(Resources.TextResources.MultLabel() + mult.ToString(Resources.TextResources.NumberFormat()));
                sb.AppendLine(Resources.TextResources.MethodLineLabel()
                    + (percentile != 0
                        ? Resources.TextResources.PercentilePrefix() + percentile
                        : Resources.TextResources.MaxMethodName()));
                sb.AppendLine(Resources.TextResources.SampleCountLabel() + samples.Length);

                // Skipped for an empty sample array because Average, Max and Min throw on an empty
                // sequence.
                if (samples.Length != 0)
                {
                    sb.Append(Resources.TextResources.SamplesLabel());
                    for (int i = 0; i < samples.Length; i++)
                    {
                        if (i > 0) sb.Append(Resources.TextResources.ListSeparator());
                        sb.Append(samples[i].ToString(Resources.TextResources.AmountFormat()));
                    }
                    sb.AppendLine(Resources.TextResources.ListEnd());
                    sb.AppendLine(Resources.TextResources.SampleAverageLabel()
                        + samples.Average().ToString(Resources.TextResources.NumberFormat()));
                    sb.AppendLine(Resources.TextResources.SampleMaxLabel()
                        + samples.Max().ToString(Resources.TextResources.NumberFormat()));
                    sb.AppendLine(Resources.TextResources.SampleMinLabel()
                        + samples.Min().ToString(Resources.TextResources.NumberFormat()));
                }

                sb.AppendLine(Resources.TextResources.FallbackLabel() + fallback.ToString(Resources.TextResources.NumberFormat()));
                sb.AppendLine(Resources.TextResources.NoteLabel() + note);
                sb.AppendLine();

                string baseDir = Environment.GetEnvironmentVariable(Resources.TextResources.HomeVariable());
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string dataDir = Path.Combine(baseDir, Resources.TextResources.DataFolderName(), Resources.TextResources.DataSubfolder());
                try
                {
                    if (!Directory.Exists(dataDir))
                        Directory.CreateDirectory(dataDir);
                }
                catch
                {
                }

                string filePath = Path.Combine(dataDir, Resources.TextResources.DiagnosticsFileName());
                // Appends rather than overwrites, so the file accumulates one block per day on
                // which diagnostics were written.
                File.AppendAllText(filePath, sb.ToString());
            }
            catch
            {
            }
        }
    }
}
