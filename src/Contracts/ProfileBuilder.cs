/*
 * Turns a session day plus an optional "HH:mm-HH:mm" range into a UTC window through SessionClock,
 * then reads bar data inside that window. BuildVolumeProfile spreads each bar's volume over the
 * price ticks it covered and asks Indicators.FindValueArea for the point of control and value-area
 * bounds. FirstPriceInWindow picks the earliest positive price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Contracts
{
    public static class ProfileBuilder
    {
        /// <summary>Ventana UTC de la sesión según el rango "HH:mm-HH:mm"; si no es válido, la sesión ET completa de 23h.</summary>
        public static void GetSessionWindow(DateTime session, string range, out DateTime fromUtc, out DateTime toUtc)
        {
            int fromMin, toMin;
            // A range that fails to parse or does not end after it starts, such as "16:00-09:30",
            // falls back to the full session.
            if (ParseSessionRange(range, out fromMin, out toMin) && toMin > fromMin)
            {
                // Both ends are applied as given from the session's ET midnight.
                SessionClock.GetSessionBounds(session, fromMin, toMin, out fromUtc, out toUtc);
            }
            else
            {
                fromUtc = SessionClock.ToSessionStartUtc(session);
                toUtc = fromUtc.AddHours(23.0);
            }
        }

        /// <summary>Rango horario "HH:mm-HH:mm" (minutos desde medianoche); false si el formato es inválido.</summary>
        public static bool ParseSessionRange(string range, out int fromMin, out int toMin)
        {
            // "09:30-16:00" yields 570 and 960; a leading dash or no dash at all returns false.
            fromMin = 0; toMin = 0;
            if (string.IsNullOrEmpty(range)) return false;
            int dash = range.IndexOf('-');
            if (dash <= 0) return false;
            return TryParseTime(range.Substring(0, dash), out fromMin) && TryParseTime(range.Substring(dash + 1), out toMin);
        }

        private static bool TryParseTime(string s, out int minutes)
        {
            minutes = 0;
            s = s.Trim();
            int colon = s.IndexOf(':');
            if (colon <= 0) return false;
            int hh, mm;
            // NumberStyles.None rejects signs and inner spaces, so "-1:00" and "9 :30" fail while
            // "9:30" is accepted.
            if (!int.TryParse(s.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out hh)) return false;
            if (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out mm)) return false;
            // Hour 24 is allowed only as 24:00 (1440 minutes); 24:01 fails.
            if (!(hh >= 0 && hh <= 24 && mm >= 0 && mm <= 59) || hh * 60 + mm > 24 * 60) return false;
            minutes = hh * 60 + mm;
            return true;
        }

        /// <summary>Reparte el volumen de cada barra `(T, H, L, W)` del rango `[fromUtc, toUtc)` entre sus ticks y devuelve VAH/POC/VAL.</summary>
        public static bool BuildVolumeProfile(IReadOnlyList<(DateTime T, double H, double L, double W)> bars, double tick,
                                              DateTime fromUtc, DateTime toUtc, double valueArea,
                                              out double vah, out double poc, out double val, out int ticks)
        {
            vah = poc = val = double.NaN;
            ticks = 0;
            // !(tick > 0) also rejects NaN, and the same negated form in the bar filter drops bars
            // with NaN values.
            if (bars == null || !(tick > 0)) return false;
            long minTick = long.MaxValue, maxTick = long.MinValue;
            foreach (var b in bars)
            {
                // The first pass only finds the lowest and highest tick index, so the profile
                // array can be sized.
                if (b.T < fromUtc || b.T >= toUtc || !(b.W > 0) || !(b.H >= b.L) || !(b.L > 0)) continue;
                long lo = (long)Math.Round(b.L / tick), hi = (long)Math.Round(b.H / tick);
                if (lo < minTick) minTick = lo;
                if (hi > maxTick) maxTick = hi;
            }
            // With no eligible bar, or a span over 200000 ticks, the method returns false and the
            // price outputs stay NaN.
            if (minTick == long.MaxValue || maxTick - minTick > 200000) return false;
            double[] profile = new double[maxTick - minTick + 1];
            foreach (var b in bars)
            {
                if (b.T < fromUtc || b.T >= toUtc || !(b.W > 0) || !(b.H >= b.L) || !(b.L > 0)) continue;
                long lo = (long)Math.Round(b.L / tick), hi = (long)Math.Round(b.H / tick);
                // Volume is split evenly over every tick from low to high inclusive: L 100, H
                // 100.5 and tick 0.25 cover indexes 400 to 402, so W 300 adds 100 to each.
                double share = b.W / (hi - lo + 1);
                for (long t = lo; t <= hi; t++) profile[t - minTick] += share;
                // ticks counts contributing bars, not price ticks.
                ticks++;
            }
            int pocIndex, highIndex, lowIndex;
            if (!Indicators.FindValueArea(profile, valueArea, out lowIndex, out highIndex, out pocIndex)) return false;
            // Array indexes are shifted back by minTick and scaled by tick to turn them into
            // prices.
            poc = (minTick + pocIndex) * tick;
            vah = (minTick + highIndex) * tick;
            val = (minTick + lowIndex) * tick;
            return true;
        }

        /// <summary>Precio de la primera barra con precio positivo dentro de `[fromUtc, toUtc)`; NaN si no hay.</summary>
        public static double FirstPriceInWindow(IReadOnlyList<(DateTime T, double P)> bars, DateTime fromUtc, DateTime toUtc)
        {
            if (bars == null) return double.NaN;
            DateTime first = DateTime.MaxValue;
            double price = double.NaN;
            foreach (var b in bars)
            {
                // Keeps the earliest timestamp rather than the first entry in list order; on equal
                // times the earlier entry stays, because the test is strict.
                if (b.T >= fromUtc && b.T < toUtc && b.P > 0 && b.T < first)
                {
                    first = b.T;
                    price = b.P;
                }
            }
            return price;
        }
    }
}
