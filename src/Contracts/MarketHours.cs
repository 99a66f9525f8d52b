/*
 * Maps a symbol to its trading session and exchange codes. NormalizeSymbol reduces a full symbol
 * to a root, while IsSpecialMarket and GetExchangeCodes compare upper-cased text against fixed
 * lists of roots read from TextResources when the type is initialised. GetSessionMinutes picks one
 * of two minute windows from that membership, and IsInSession tests a minute and weekday against
 * it. None of these lookups call NormalizeSymbol themselves, so a symbol only matches when its
 * whole upper-cased text equals a root.
 */
using System;

namespace Contracts
{
    /// <summary>Session hours and exchange codes by symbol.</summary>
    public static class MarketHours
    {
        /// <summary>
        /// Session bounds in minutes after midnight: 540 is 9:00, 870 is 14:30, 570 is 9:30 and 960
        /// is 16:00.
        /// </summary>
        public const int StandardOpenMinute = 540;
        public const int StandardCloseMinute = 870;
        public const int ExtendedOpenMinute = 570;
        public const int ExtendedCloseMinute = 960;

        /// <summary>Root used for matching: the part after the last dot, upper-cased, without trailing digits and the month code before them.</summary>
        public static string NormalizeSymbol(string symbol)
        {
            // Null or empty input returns the default name from TextResources rather than
            // throwing.
            if (string.IsNullOrEmpty(symbol))
                return Resources.TextResources.DefaultSymbolName();

            string text = symbol;
            int dot = text.LastIndexOf('.');
            // A trailing dot leaves the text unchanged, since there is nothing after it to keep.
            if (dot >= 0 && dot + 1 < text.Length)
                text = text.Substring(dot + 1);

            int end = text.Length;
            int start = end;
            // start walks back over the trailing digits; for "X.ABC12" the text is "ABC12" and
            // start stops at 3.
            while (start > 0 && char.IsDigit(text[start - 1]))
                start--;

            // Stripping needs at least one digit and at least two characters before it, so at
            // least one root character survives; in the example 'C' is looked up in the string
            // az() returns, giving "AB" if found.
            if (start < end && start >= 2 && Resources.TextResources.az().IndexOf(char.ToUpperInvariant(text[start - 1])) >= 0)
                return text.Substring(0, start - 1).ToUpperInvariant();

            // With no trailing digits, or a letter not found, only the dotted prefix goes and the
            // digits stay, as in "ABC12".
            return text.ToUpperInvariant();
        }

        public static bool IsSpecialMarket(string symbol)
        {
            // Only null is replaced; the text is upper-cased but neither trimmed nor normalised,
            // so the whole string must equal a root.
            string root = (symbol ?? Resources.TextResources.DefaultSymbolName()).ToUpperInvariant();
            foreach (var candidate in SpecialRoots)
                if (root == candidate) return true;
            return false;
        }

        /// <summary>Session open and close in minutes of the day: 9:30–16:00 for special markets, 9:00–14:30 for the rest.</summary>
        public static void GetSessionMinutes(string symbol, out int openMinute, out int closeMinute)
        {
            // Membership in the special list alone selects the 570–960 window; every other symbol,
            // including unknown ones, gets 540–870.
            if (IsSpecialMarket(symbol))
            {
                openMinute = ExtendedOpenMinute;
                closeMinute = ExtendedCloseMinute;
            }
            else
            {
                openMinute = StandardOpenMinute;
                closeMinute = StandardCloseMinute;
            }
        }

        private static bool Contains(string[] roots, string root)
        {
            foreach (var candidate in roots)
                if (root == candidate) return true;
            return false;
        }

        /// <summary>The two exchange codes for a root; false when the root is unknown.</summary>
        public static bool GetExchangeCodes(string symbol, out string exchange, out string segment)
        {
            string root = (symbol ?? Resources.TextResources.DefaultSymbolName()).Trim().ToUpperInvariant();
            // Both outputs get the default name before any return, so callers read a defined
            // string even when false comes back.
            exchange = segment = Resources.TextResources.DefaultSymbolName();

            if (root.Length == 0)
                return false;

            // Checks run in a fixed order and the first matching group wins; the third and fourth
            // groups share an exchange code and differ only in segment, as do the special and
            // fifth groups.
            if (IsSpecialMarket(root))
            {
                exchange = Resources.TextResources.BA();
                segment = Resources.TextResources.Ba();
                return true;
            }
            if (Contains(SecondGroupRoots, root))
            {
                exchange = Resources.TextResources.BB();
                segment = Resources.TextResources.Bb();
                return true;
            }
            if (Contains(ThirdGroupRoots, root))
            {
                exchange = Resources.TextResources.BC();
                segment = Resources.TextResources.Bc();
                return true;
            }
            if (Contains(FourthGroupRoots, root))
            {
                exchange = Resources.TextResources.BC();
                segment = Resources.TextResources.BD();
                return true;
            }
            if (Contains(FifthGroupRoots, root))
            {
                exchange = Resources.TextResources.BA();
                segment = Resources.TextResources.Bd();
                return true;
            }
            // A non-empty root found in none of the lists ends here with the default strings still
            // set.
            return false;
        }

        /// <summary>True on a weekday inside the symbol's session (close exclusive).</summary>
        public static bool IsInSession(int minuteOfDay, DayOfWeek day, string symbol)
        {
            GetSessionMinutes(symbol, out int openMinute, out int closeMinute);

            // Weekends are rejected whatever the minute; on weekdays the open minute counts and
            // the close does not, so for a special market 959 is in session and 960 is not.
            if (day == DayOfWeek.Saturday || day == DayOfWeek.Sunday)
                return false;
            return minuteOfDay >= openMinute && minuteOfDay < closeMinute;
        }

        /// <summary>
        /// Filled once during type initialisation from TextResources calls; IsSpecialMarket
        /// compares against these twelve entries by exact string equality.
        /// </summary>
        private static readonly string[] SpecialRoots = new string[]
        {
            Resources.TextResources.BE(), Resources.TextResources.Be(), Resources.TextResources.BF(), Resources.TextResources.Bf(),
            Resources.TextResources.BG(), Resources.TextResources.Bg(), Resources.TextResources.BH(), Resources.TextResources.Bh(),
            Resources.TextResources.BI(), Resources.TextResources.Bi(), Resources.TextResources.BJ(), Resources.TextResources.Bj()
        };

        private static readonly string[] SecondGroupRoots = new string[]
        {
            Resources.TextResources.aw(), Resources.TextResources.BK(), Resources.TextResources.Bk(), Resources.TextResources.BL(),
            Resources.TextResources.Bl(), Resources.TextResources.BM(), Resources.TextResources.Bm(), Resources.TextResources.BN(),
            Resources.TextResources.Bn(), Resources.TextResources.BO(), Resources.TextResources.Bo(), Resources.TextResources.BP()
        };

        private static readonly string[] ThirdGroupRoots = new string[]
        {
            Resources.TextResources.Bp(), Resources.TextResources.BQ(), Resources.TextResources.Bq(), Resources.TextResources.BR(),
            Resources.TextResources.Br(), Resources.TextResources.BS(), Resources.TextResources.Bs(), Resources.TextResources.BT(),
            Resources.TextResources.Bt()
        };

        private static readonly string[] FourthGroupRoots = new string[]
        {
            Resources.TextResources.BU(), Resources.TextResources.Bu(), Resources.TextResources.BV(), Resources.TextResources.Bv(),
            Resources.TextResources.BW(), Resources.TextResources.Bw(), Resources.TextResources.BX(), Resources.TextResources.Bx(),
            Resources.TextResources.BY(), Resources.TextResources.By(), Resources.TextResources.BZ(), Resources.TextResources.Bz(),
            Resources.TextResources.bA(), Resources.TextResources.ba(), Resources.TextResources.bB(), Resources.TextResources.bb(),
            Resources.TextResources.bC(), Resources.TextResources.bc(), Resources.TextResources.bD(), Resources.TextResources.bd(),
            Resources.TextResources.bE(), Resources.TextResources.be(), Resources.TextResources.bF(), Resources.TextResources.bf(),
            Resources.TextResources.bG()
        };

        private static readonly string[] FifthGroupRoots = new string[]
        {
            Resources.TextResources.bg(), Resources.TextResources.bH(), Resources.TextResources.bh(), Resources.TextResources.bI(),
            Resources.TextResources.bi(), Resources.TextResources.bJ(), Resources.TextResources.bj(), Resources.TextResources.bK()
        };
    }
}
