using System;
namespace App.Licensing
{
    /// <summary>
    /// Classification of id strings and the summing of unpaired values.
    /// </summary>
    public static class ValueKind
    {
        public const byte Plain = 0, Numeric = 1, Special = 2;

        /// <summary>
        /// True for a non-empty string that starts with a digit and parses as a long.
        /// </summary>
        public static bool TryParseNumeric(string text, out long value)
        {
            value = 0L;
            // The first character must be a digit, so a leading sign or space is rejected. Values
            // that overflow long fail.
            return !string.IsNullOrEmpty(text) && char.IsDigit(text[0]) && long.TryParse(text, out value);
        }

        public static bool IsSpecialToken(string text)
        {
            return string.Equals(text, Resources.TextResources.SpecialToken(), StringComparison.Ordinal);
        }

        public static byte Classify(string text)
        {
            long value;
            if (TryParseNumeric(text, out value)) return Numeric;
            // A numeric string is never classified as special.
            return IsSpecialToken(text) ? Special : Plain;
        }

        /// <summary>
        /// Sums every kind-0 value plus each kind-1 value that has no kind-0 partner: with a single
        /// stamp any kind-0 row is a partner, otherwise only a kind-0 row with the same stamp.
        /// Returns <paramref name="fallback"/> when neither kind is present.
        /// </summary>
        public static double SumUnpairedValues(
            System.ReadOnlySpan<byte> kinds, System.ReadOnlySpan<long> stamps,
            System.ReadOnlySpan<double> values, double fallback)
        {
            int n = Math.Min(kinds.Length, Math.Min(stamps.Length, values.Length));
            bool hasFirst = false, hasSecond = false, singleStamp = true;
            for (int i = 0; i < n; i++)
            {
                if (kinds[i] == 0) hasFirst = true; else if (kinds[i] == 1) hasSecond = true;
                // With zero or one rows, singleStamp stays true.
                if (i > 0 && stamps[i] != stamps[0]) singleStamp = false;
            }
            // Kinds other than 0 and 1 never add to the sum.
            if (!hasFirst && !hasSecond) return fallback;
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                if (kinds[i] == 0) { sum += values[i]; continue; }
                if (kinds[i] != 1) continue;
                bool paired = false;
                // For example, rows (0, t1, 5) and (1, t2, 3) are paired under a single stamp.
                // With different stamps they are not paired, and the sum is 8.
                if (singleStamp) paired = hasFirst;
                else for (int j = 0; j < n; j++)
                        if (kinds[j] == 0 && stamps[j] == stamps[i]) { paired = true; break; }
                if (!paired) sum += values[i];
            }
            return sum;
        }
    }
}
