/*
 * Represents an immutable aggregation window and converts it to and from a compact text form.
 * Every constructor and factory helper ends in the eight-argument constructor, which normalizes
 * its inputs per kind. Fields that do not apply to a kind are forced to fixed defaults, so
 * equality and hashing see only meaningful values. TryParse tries a calendar suffix first, then
 * number-plus-token forms, then block syntax, then single-letter units. ToString builds text from
 * Resources.TextResources tokens, and TruncateTo aligns a timestamp to the start of a day, week,
 * month or year span.
 */
using System;
using System.Globalization;

namespace App.Licensing
{
    /// <summary>
    /// Aggregation window: a time span, a tick/volume/range count or a block-based size, with a compact text form.
    /// ToString and TryParse are inverses of each other.
    /// </summary>
    public readonly struct CacheWindow : IEquatable<CacheWindow>
    {
        public readonly WindowKind Kind;
        public readonly long Amount;        // milliseconds for time windows, otherwise the count
        public readonly int MaxEntries;     // block kinds only, 1..1000, default 100
        public readonly int MaxItems;       // block kinds only, 1..1000, default 100
        public readonly bool IsNormalized;  // block kinds only
        public readonly bool IsCalendar;    // never set for time windows
        /// <summary>
        /// Nonzero only for Swings (default 3) and Pivots (default 5); every other kind stores 0.
        /// </summary>
        public readonly int Level;
        /// <summary>
        /// Holds 1 or 0 rather than a bool, and can be 1 only for Pivots.
        /// </summary>
        public readonly int IsInclusive;

        public const long MillisPerDay = 86400000L;
        public const long MillisPerWeek = 604800000L;
        /// <summary>
        /// Fixed 30-day and 365-day spans in milliseconds, so they work as exact markers for
        /// TruncateTo and FormatCore rather than calendar lengths.
        /// </summary>
        public const long MillisPerMonth = 2592000000L;
        public const long MillisPerYear = 31536000000L;

        /// <summary>
        /// Keeps the block limits at their defaults of 100 and 100 with normalization off, and
        /// passes level, inclusive flag and calendar flag straight through.
        /// </summary>
        public static CacheWindow Create(WindowKind kind, long amount, int level, int inclusive, bool calendar)
            => new CacheWindow(kind, amount, 100, 100, false, calendar, level, inclusive);

        public CacheWindow(WindowKind kind, long amount)
            : this(kind, amount, 100, 100, false) { }

        public CacheWindow(WindowKind kind, long amount, int maxEntries, int maxItems, bool normalized)
            : this(kind, amount, maxEntries, maxItems, normalized, false) { }

        public CacheWindow(WindowKind kind, long amount, int maxEntries, int maxItems, bool normalized, bool calendar)
            : this(kind, amount, maxEntries, maxItems, normalized, calendar, 0, 0) { }

        /// <summary>
        /// A level of 0 or below falls back to the kind's default. An amount below 1 becomes 1,
        /// except for Pivots, where it becomes 0 so a zero pivot count survives. For example,
        /// Blocks with maxEntries 5000 stores 1000, and Ticks with maxEntries 5 still stores 100.
        /// </summary>
        public CacheWindow(WindowKind kind, long amount, int maxEntries, int maxItems, bool normalized, bool calendar, int level, int inclusive)
        {
            int resolvedLevel;
            switch (kind)
            {
                case WindowKind.Swings:
                    // Math.Max only matters if a default were below 1; a positive level is kept as
                    // given.
                    resolvedLevel = Math.Max(1, level <= 0 ? 3 : level);
                    break;
                case WindowKind.Pivots:
                    resolvedLevel = Math.Max(1, level <= 0 ? 5 : level);
                    break;
                default:
                    resolvedLevel = 0;
                    break;
            }
            Level = resolvedLevel;
            IsInclusive = kind == WindowKind.Pivots && inclusive == 1 ? 1 : 0;
            // Time windows are never calendar, so a calendar flag passed for Time is dropped here.
            IsCalendar = kind != WindowKind.Time && calendar;
            Kind = kind;
            Amount = amount < 1L ? (kind == WindowKind.Pivots ? 0 : 1) : amount;
            bool counted = kind == WindowKind.Blocks || kind == WindowKind.WeightedBlocks;
            MaxEntries = counted ? Math.Max(1, Math.Min(1000, maxEntries)) : 100;
            MaxItems = counted ? Math.Max(1, Math.Min(1000, maxItems)) : 100;
            IsNormalized = counted && normalized;
        }

        public bool IsCountBased => Kind == WindowKind.Blocks || Kind == WindowKind.WeightedBlocks;

        /// <summary>
        /// True only when a block window has at least one limit changed from 100, which is the case
        /// where FormatLimits writes something.
        /// </summary>
        public bool HasLimits() => IsCountBased && (MaxEntries != 100 || MaxItems != 100);

        public bool IsTimeBased => Kind == WindowKind.Time;

        /// <summary>
        /// Also true for the week, month and year constants, since each is a whole multiple of
        /// MillisPerDay.
        /// </summary>
        public bool IsWholeDays() => Kind == WindowKind.Time && Amount % MillisPerDay == 0L;

        /// <summary>
        /// The cast drops fractional milliseconds, and spans under one second are raised to 1000
        /// ms.
        /// </summary>
        public static CacheWindow FromTimeSpan(TimeSpan span) => new CacheWindow(WindowKind.Time, Math.Max(1000L, (long)span.TotalMilliseconds));

        /// <summary>
        /// The long literal makes the multiplication 64-bit, so large minute counts do not overflow
        /// int.
        /// </summary>
        public static CacheWindow FromMinutes(int minutes) => new CacheWindow(WindowKind.Time, Math.Max(1, minutes) * 60000L);

        /// <summary>
        /// Drops the time of day first. The week span snaps to Monday: a Sunday (DayOfWeek 0) goes
        /// back (0+6)%7 = 6 days, and a Wednesday goes back 2. Any millis value other than week,
        /// month or year, including hours, returns midnight of the same day.
        /// </summary>
        public static DateTime TruncateTo(DateTime time, long millis)
        {
            DateTime date = time.Date;
            if (millis == MillisPerWeek)
                return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
            if (millis == MillisPerMonth)
                return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
            if (millis == MillisPerYear)
                return new DateTime(date.Year, 1, 1, 0, 0, 0, date.Kind);
            return date;
        }

        public static bool TryParse(string text, out CacheWindow window)
        {
            // The out value is a one-minute time window even when parsing fails.
            window = FromMinutes(1);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim().ToLowerInvariant();

            // A trailing 'c' marks a calendar variant: the rest is parsed recursively and accepted
            // only for a non-time, not-yet-calendar window. If the inner parse fails, the full
            // text still goes through the other parsers below.
            if (text.Length > 2 && text[text.Length - 1] == 'c'
                && TryParse(text.Substring(0, text.Length - 1), out CacheWindow inner)
                && inner.Kind != WindowKind.Time && !inner.IsCalendar)
            {
                window = new CacheWindow(inner.Kind, inner.Amount, inner.MaxEntries, inner.MaxItems, inner.IsNormalized, true, inner.Level, inner.IsInclusive);
                return true;
            }
            // Order matters: number-plus-token and block forms are tried before the single-letter
            // units, so their longer suffixes are not cut to one character.
            if (TryParseSuffixed(text, out window))
                return true;
            if (TryParseBlocks(text, out window))
                return true;
            if (text == Resources.TextResources.ag())
            {
                window = new CacheWindow(WindowKind.Time, MillisPerMonth);
                return true;
            }

            // The last character is the unit and everything before it must be a positive integer.
            // A one-character input leaves an empty prefix, which fails the parse.
            char unit = text[text.Length - 1];
            if (!long.TryParse(text.Substring(0, text.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) || value < 1L)
                return false;

            // For example, "15m" gives 15 * 60000 = 900000 ms. Seconds, minutes and hours scale by
            // any count, while d, w and y accept only a count of 1, so "2d" is rejected.
            switch (unit)
            {
                case 's':
                    window = new CacheWindow(WindowKind.Time, value * 1000L);
                    return true;
                case 'm':
                    window = new CacheWindow(WindowKind.Time, value * 60000L);
                    return true;
                case 'h':
                    window = new CacheWindow(WindowKind.Time, value * 3600000L);
                    return true;
                case 'd':
                    if (value != 1L) return false;
                    window = new CacheWindow(WindowKind.Time, MillisPerDay);
                    return true;
                case 'w':
                    if (value != 1L) return false;
                    window = new CacheWindow(WindowKind.Time, MillisPerWeek);
                    return true;
                case 'y':
                    if (value != 1L) return false;
                    window = new CacheWindow(WindowKind.Time, MillisPerYear);
                    return true;
                case 't':
                    window = new CacheWindow(WindowKind.Ticks, value);
                    return true;
                case 'v':
                    window = new CacheWindow(WindowKind.Volume, value);
                    return true;
                case 'r':
                    window = new CacheWindow(WindowKind.Range, value);
                    return true;
                case 'k':
                    window = new CacheWindow(WindowKind.Blocks, value);
                    return true;
            }
            return false;
        }

        private static bool TryParseSuffixed(string text, out CacheWindow window)
        {
            window = FromMinutes(1);
            CultureInfo culture = CultureInfo.InvariantCulture;

            // Returns -1 on failure, so the level checks below reject an empty or non-numeric
            // level.
            int ParseInt(string s) => int.TryParse(s, NumberStyles.Integer, culture, out int result) ? result : -1;

            // Splits the text into its leading digit run (the amount) and the remaining suffix,
            // which must match a token exactly or by prefix.
            int digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits]))
                digits++;
            if (digits == 0)
                return false;

            if (!long.TryParse(text.Substring(0, digits), NumberStyles.Integer, culture, out long value))
                return false;

            string suffix = text.Substring(digits);
            if (suffix == Resources.TextResources.aH() && value >= 1L)
            {
                window = Create(WindowKind.Bars, value, 0, 0, false);
                return true;
            }
            // Percent windows accept amounts 1 to 100 only.
            if (suffix == Resources.TextResources.ah() && value >= 1L && value <= 100L)
            {
                window = Create(WindowKind.Percent, value, 0, 0, false);
                return true;
            }
            if (suffix == Resources.TextResources.aI() && value >= 1L)
            {
                window = Create(WindowKind.Sessions, value, 0, 0, false);
                return true;
            }
            if (suffix == Resources.TextResources.ai() && value >= 1L)
            {
                window = Create(WindowKind.Segments, value, 0, 0, false);
                return true;
            }
            if (suffix.StartsWith(Resources.TextResources.aJ()) && value >= 1L)
            {
                // The level is read from the suffix after its first two characters.
                int level = ParseInt(suffix.Substring(2));
                if (level < 1)
                    return false;
                window = Create(WindowKind.Swings, value, level, 0, false);
                return true;
            }
            // Pivots alone allow an amount of 0, which the constructor keeps.
            if (suffix.StartsWith(Resources.TextResources.aj()) && value >= 0L)
            {
                string rest = suffix.Substring(2);
                int inclusive = 0;
                // An optional trailing inclusive marker is removed one character at a time before
                // the level is read.
                if (rest.EndsWith(Resources.TextResources.aK()))
                {
                    inclusive = 1;
                    rest = rest.Substring(0, rest.Length - 1);
                }
                int level = ParseInt(rest);
                if (level < 1)
                    return false;
                window = Create(WindowKind.Pivots, value, level, inclusive, false);
                return true;
            }
            return false;
        }

        private static bool TryParseBlocks(string text, out CacheWindow window)
        {
            window = FromMinutes(1);
            CultureInfo culture = CultureInfo.InvariantCulture;

            // Advances position past a digit run and returns its value, or -1 if there were no
            // digits or the run overflows int.
            int ReadInt(ref int position)
            {
                int start = position;
                while (position < text.Length && char.IsDigit(text[position]))
                    position++;
                return position > start && int.TryParse(text.Substring(start, position - start), NumberStyles.Integer, culture, out int result) ? result : -1;
            }

            // Accepted grammar is digits, 'k', optional 'w', optional 'e' plus a number, optional
            // 'i' plus a number, optional 'n', in that fixed order with nothing after. For
            // example, "10kwe50n" gives WeightedBlocks of 10 with MaxEntries 50, MaxItems 100 and
            // normalization on.
            int pos = 0;
            while (pos < text.Length && char.IsDigit(text[pos]))
                pos++;
            if (pos == 0 || pos >= text.Length || text[pos] != 'k')
                return false;

            if (!long.TryParse(text.Substring(0, pos), NumberStyles.Integer, culture, out long value) || value < 1L)
                return false;

            pos++;
            bool weighted = pos < text.Length && text[pos] == 'w';
            if (weighted)
                pos++;

            int maxEntries = 100;
            int maxItems = 100;
            bool normalized = false;
            if (pos < text.Length && text[pos] == 'e')
            {
                pos++;
                maxEntries = ReadInt(ref pos);
                if (maxEntries < 1)
                    return false;
            }
            if (pos < text.Length && text[pos] == 'i')
            {
                pos++;
                maxItems = ReadInt(ref pos);
                if (maxItems < 1)
                    return false;
            }
            if (pos < text.Length && text[pos] == 'n')
            {
                pos++;
                normalized = true;
            }
            // Any leftover character, such as a repeated or reordered option, rejects the whole
            // text.
            if (pos != text.Length)
                return false;

            // Limits above 1000 pass the parser and are clamped here by the constructor, so
            // "10ke5000" stores MaxEntries 1000.
            window = new CacheWindow(weighted ? WindowKind.WeightedBlocks : WindowKind.Blocks, value, maxEntries, maxItems, normalized);
            return true;
        }

        /// <summary>
        /// The calendar token is appended after the kind's own text, mirroring the trailing-'c'
        /// check in TryParse.
        /// </summary>
        public override string ToString() => FormatCore() + (IsCalendar ? Resources.TextResources.ak() : Resources.TextResources.DefaultSymbolName());

        private string FormatCore()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            switch (Kind)
            {
                // The named year, month, week and day spans are checked first, then the largest
                // whole unit. For example, 5400000 ms is not a whole number of hours and prints as
                // 90 minutes. Any remainder below a second is lost to integer division.
                case WindowKind.Time:
                    if (Amount == MillisPerYear) return Resources.TextResources.aL();
                    if (Amount == MillisPerMonth) return Resources.TextResources.ag();
                    if (Amount == MillisPerWeek) return Resources.TextResources.al();
                    if (Amount == MillisPerDay) return Resources.TextResources.aM();
                    if (Amount % 3600000L == 0L) return (Amount / 3600000L).ToString(culture) + Resources.TextResources.am();
                    if (Amount % 60000L == 0L) return (Amount / 60000L).ToString(culture) + Resources.TextResources.aN();
                    return (Amount / 1000L).ToString(culture) + Resources.TextResources.an();
                case WindowKind.Ticks:
                    return Amount.ToString(culture) + Resources.TextResources.aO();
                case WindowKind.Volume:
                    return Amount.ToString(culture) + Resources.TextResources.ao();
                case WindowKind.Range:
                    return Amount.ToString(culture) + Resources.TextResources.aP();
                case WindowKind.WeightedBlocks:
                    return Amount.ToString(culture) + Resources.TextResources.ap() + FormatLimits();
                case WindowKind.Bars:
                    return Amount.ToString(culture) + Resources.TextResources.aH();
                case WindowKind.Percent:
                    return Amount.ToString(culture) + Resources.TextResources.ah();
                case WindowKind.Swings:
                    return Amount.ToString(culture) + Resources.TextResources.aJ() + Level.ToString(culture);
                case WindowKind.Pivots:
                    return Amount.ToString(culture) + Resources.TextResources.aj() + Level.ToString(culture) + (IsInclusive == 1 ? Resources.TextResources.aK() : Resources.TextResources.DefaultSymbolName());
                case WindowKind.Sessions:
                    return Amount.ToString(culture) + Resources.TextResources.aI();
                case WindowKind.Segments:
                    return Amount.ToString(culture) + Resources.TextResources.ai();
                // Covers plain Blocks and any kind not listed above.
                default:
                    return Amount.ToString(culture) + Resources.TextResources.aQ() + FormatLimits();
            }
        }

        /// <summary>
        /// Appends only the parts that differ from the defaults, so a default block window prints
        /// as just its amount and kind token.
        /// </summary>
        private string FormatLimits()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return (MaxEntries != 100 ? Resources.TextResources.aq() + MaxEntries.ToString(culture) : Resources.TextResources.DefaultSymbolName())
                + (MaxItems != 100 ? Resources.TextResources.aK() + MaxItems.ToString(culture) : Resources.TextResources.DefaultSymbolName())
                + (IsNormalized ? Resources.TextResources.aR() : Resources.TextResources.DefaultSymbolName());
        }

        /// <summary>
        /// Compares all eight fields; the constructor has already normalized the fields a kind does
        /// not use.
        /// </summary>
        public bool Equals(CacheWindow other) => Kind == other.Kind && Amount == other.Amount && MaxEntries == other.MaxEntries && MaxItems == other.MaxItems && IsNormalized == other.IsNormalized && IsCalendar == other.IsCalendar && Level == other.Level && IsInclusive == other.IsInclusive;

        public override bool Equals(object obj) => obj is CacheWindow other && Equals(other);

        /// <summary>
        /// Mixes every field used by Equals, so equal windows always produce equal hashes.
        /// </summary>
        public override int GetHashCode() => ((((int)Kind * 397 ^ Amount.GetHashCode()) * 31 + MaxEntries * 7 + MaxItems) * 2 + (IsNormalized ? 1 : 0)) * 2 + (IsCalendar ? 1 : 0) + Level * 131 + IsInclusive * 7919;
    }
}
