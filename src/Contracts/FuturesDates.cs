using System;
using System.Collections.Generic;

namespace Contracts
{
    /// <summary>Código CME mensual: F G H J K M N Q U V X Z = ene…dic, seguido del año en dos dígitos.</summary>
    public static class FuturesDates
    {
        private static readonly Dictionary<char, int> Months = new Dictionary<char, int>
        {
            { 'F', 1 }, { 'G', 2 }, { 'H', 3 }, { 'J', 4 }, { 'K', 5 }, { 'M', 6 },
            { 'N', 7 }, { 'Q', 8 }, { 'U', 9 }, { 'V', 10 }, { 'X', 11 }, { 'Z', 12 }
        };

        /// <summary>True si la fecha de expiración parece real (año posterior a 2000 y como mucho 5 años después de la referencia).</summary>
        public static bool IsPlausibleDate(DateTime dt, DateTime refUtc)
            => dt.Year > 2000 && dt.Year <= refUtc.Year + 5;

        /// <summary>Vencimiento: la expiración del contrato si es plausible, si no deducida del código mensual del symbol.</summary>
        public static DateTime? ResolveExpiry(DateTime? declared, string symbol, DateTime refUtc)
        {
            if (declared.HasValue && IsPlausibleDate(declared.Value, refUtc)) return declared.Value;
            // Only symbols starting with "/ET" fall back to the month code. Any other symbol
            // without a plausible declared date gets null.
            if (!string.IsNullOrEmpty(symbol) && symbol.StartsWith("/ET", StringComparison.OrdinalIgnoreCase))
                return ParseExpiryCode(symbol);
            return null;
        }

        /// <summary>Días calendario entre ambas fechas.</summary>
        public static int CalendarDaysBetween(DateTime expiryUtc, DateTime nowUtc)
            => (int)Math.Floor((expiryUtc.Date - nowUtc.Date).TotalDays);

        public static string FormatExpiryLabel(DateTime? expiryUtc, DateTime nowUtc)
        {
            if (expiryUtc == null) return string.Empty;
            int d = CalendarDaysBetween(expiryUtc.Value, nowUtc);
            // Above 5 days the label shows the bare count, 1 to 5 days appends "d", and zero or
            // negative reads as expired.
            if (d > 5) return "▲ exp. en " + d;
            if (d > 0) return "▲ exp. en " + d + "d";
            return "▲ EXPIRADO";
        }

        /// <summary>Deduce el vencimiento del código mensual en el sufijo terminal del symbol; null si no aplica.</summary>
        public static DateTime? ParseExpiryCode(string symbol)
        {
            if (string.IsNullOrEmpty(symbol) || symbol.Length < 3) return null;
            // Scans from the right for a month letter followed by exactly the two final characters
            // as digits. Letters earlier in the symbol are skipped because the rest is longer than
            // two.
            for (int i = symbol.Length - 3; i >= 0; i--)
            {
                int mo;
                if (!Months.TryGetValue(symbol[i], out mo)) continue;
                string y2 = symbol.Substring(i + 1);
                int y;
                if (y2.Length != 2 || !int.TryParse(y2, out y)) continue;
                // The base is the 25th of the month before the contract month. January wraps to
                // December of the previous year.
                int yr = 2000 + y; int m = mo - 1; int ry = yr;
                if (m == 0) { m = 12; ry--; }
                var rollover = new DateTime(ry, m, 25);
                bool weekend = rollover.DayOfWeek == DayOfWeek.Saturday || rollover.DayOfWeek == DayOfWeek.Sunday;
                // Steps back 3 weekdays from the 25th, or 4 when the 25th is on a weekend.
                // Holidays are not considered.
                return SubtractTradingDays(rollover, weekend ? 4 : 3);
            }
            return null;
        }

        /// <summary>Retrocede <paramref name="days"/> días hábiles L-V.</summary>
        public static DateTime SubtractTradingDays(DateTime d, int days)
        {
            DateTime t = d;
            int n = days;
            while (n > 0) { t = t.AddDays(-1); if (t.DayOfWeek != DayOfWeek.Saturday && t.DayOfWeek != DayOfWeek.Sunday) n--; }
            return t;
        }
    }
}
