using System;

namespace Contracts
{
    /// <summary>Reloj ET/UTC: rollover 18:00 ET, offset en tiempo US (Eastern + DST).</summary>
    public static class SessionClock
    {
        /// <summary>
        /// The zone lookup runs once. A failed lookup caches null, and every caller then uses its
        /// fixed-offset fallback.
        /// </summary>
        private static System.TimeZoneInfo _tz; private static bool _tzResolved;

        /// <summary>TimeZoneInfo Eastern Standard: <c>"Eastern Standard Time"</c> (Windows) fallback IANA <c>America/New_York</c>.</summary>
        public static TimeZoneInfo GetExchangeZone()
        {
            if (_tzResolved) return _tz; _tzResolved = true;
            // Tries the Windows id first and the IANA id second. If both throw, _tz stays null.
            foreach (string id in new[] { "Eastern Standard Time", "America/New_York" })
            {
                try { _tz = TimeZoneInfo.FindSystemTimeZoneById(id); } catch { continue; }
                break;
            }
            return _tz;
        }

        /// <summary>Sesión-día ET (hora Eastern + 6h, fallback UTC +2h) de un instante UTC.</summary>
        public static DateTime ToSessionDate(DateTime utc)
        {
            DateTime u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            TimeZoneInfo tz = GetExchangeZone();
            // Without a zone the session day is UTC plus 2 hours, with no DST adjustment.
            if (tz == null) return u.AddHours(2.0).Date;
            DateTime et = TimeZoneInfo.ConvertTimeFromUtc(u, tz);
            // Adding 6 hours moves 18:00 ET to midnight, so evening trades belong to the next
            // day's session. For example, 19:30 ET on Monday becomes 01:30 Tuesday, which is
            // Tuesday's session.
            et = et.AddHours(6.0);
            return et.Date;
        }

        /// <summary>Inicio UTC de la sesión del día dado: 18:00 ET del día anterior (medianoche ET - 6h).</summary>
        public static DateTime ToSessionStartUtc(DateTime session)
        {
            DateTime et = session.Date;
            TimeZoneInfo tz = GetExchangeZone();
            if (tz == null) return DateTime.SpecifyKind(et.AddHours(-2.0), DateTimeKind.Utc);
            // Midnight ET minus 6 hours is 18:00 ET the previous day, converted with the zone's
            // DST rules.
            DateTime e = DateTime.SpecifyKind(et.AddHours(-6.0), DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(e, tz);
        }

        /// <summary>Día de trading previo al de <paramref name="session"/>, saltando fines de semana.</summary>
        public static DateTime PreviousWeekday(DateTime session)
        {
            DateTime d = session.Date.AddDays(-1);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }

        /// <summary>Ventana UTC = día de trading ET a partir de <paramref name="fromOffsetMin"/> hasta <paramref name="toOffsetMin"/> minutos relativos a la medianoche ET.</summary>
        public static void GetSessionBounds(DateTime session, int fromOffsetMin, int toOffsetMin, out DateTime from, out DateTime to)
        {
            DateTime s = session.Date;
            TimeZoneInfo tz = GetExchangeZone();
            if (tz == null)
            {
                // The fallback adds a fixed 240 minutes as the ET-to-UTC offset, whatever the
                // season.
                from = DateTime.SpecifyKind(s.AddMinutes(fromOffsetMin + 240), DateTimeKind.Utc);
                to = DateTime.SpecifyKind(s.AddMinutes(toOffsetMin + 240), DateTimeKind.Utc);
                return;
            }
            from = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(s.AddMinutes(fromOffsetMin), DateTimeKind.Unspecified), tz);
            to = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(s.AddMinutes(toOffsetMin), DateTimeKind.Unspecified), tz);
        }

        public static long[] ToTicksArray(System.Collections.Generic.IReadOnlyList<DateTime> utc)
        {
            long[] r = new long[utc.Count];
            // Each element holds the Ticks of the session date, not of the instant itself.
            for (int i = 0; i < r.Length; i++) r[i] = ToSessionDate(utc[i]).Ticks;
            return r;
        }
    }
}
