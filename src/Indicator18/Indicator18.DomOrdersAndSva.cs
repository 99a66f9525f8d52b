/*
 * Tracks the user's own working orders on the chart symbol and estimates how much shown size still
 * stands ahead of each one. It also folds trade prints into the shared DOM book, and loads a
 * session volume profile on a background thread. A static single-slot park lets a finished profile
 * outlive the indicator that loaded it. The file builds grouped ladder rows from a DomSnapshot and
 * reads theme colors from a variables file, cached for five minutes. Book updates run under
 * _domLock, the profile reference under each instance's _domSvaLock, and the park slot under
 * s_svaParkLock. DomPollMyOrders stores placement baselines from snapshot arrays, and DomAheadEst
 * later measures growth of the same arrays against them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.Licensing;
using Contracts;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// When false, DomPollMyOrders returns an empty list and no order tracking happens.
        /// </summary>
        [InputParameter("DOM my orders queue estimate", 1233)]
        public bool DomMyOrdersQueueEst = false;

        /// <summary>
        /// Tracked orders keyed by order id. An entry keeps its placement baselines until the
        /// order's tick or side changes or it stops being seen.
        /// </summary>
        private readonly Dictionary<string, LevelState> _domMy = new Dictionary<string, LevelState>();
        /// <summary>
        /// Time of the last full order scan, used to throttle scans to one per 500 ms.
        /// </summary>
        private DateTime _domMyUtc = DateTime.MinValue;
        /// <summary>
        /// The single list instance handed back by every DomPollMyOrders call. It is cleared and
        /// refilled in place, so callers see it change on the next poll.
        /// </summary>
        private readonly List<LevelState> _domMyList = new List<LevelState>();
        /// <summary>
        /// Guards _domSva for this instance. DomSvaLoad also takes the owner's lock when it
        /// delivers a result.
        /// </summary>
        private readonly object _domSvaLock = new object();
        private DomSvaState _domSva;
        /// <summary>
        /// Shared across all instances, so each delivered profile gets an epoch number distinct
        /// from every other instance's.
        /// </summary>
        private static int _domSvaSerial;
        /// <summary>
        /// Holds at most one detached profile state. A new park replaces the old one, and the old
        /// one is disposed.
        /// </summary>
        private static DomSvaState s_svaPark;
        /// <summary>
        /// One-shot timer that releases the parked state if it is still parked after 60 seconds.
        /// </summary>
        private static System.Threading.Timer s_svaParkTimer;

        /// <summary>
        /// Walks up from the assembly's folder, checking the start folder and at most five parents.
        /// It returns the settings file only when that folder also has the expected root folder
        /// name, otherwise null. Any IO error also yields null.
        /// </summary>
        private static string QtThSettingsFile()
        {
            try
            {
                string d = Path.GetDirectoryName(typeof(Indicator18).Assembly.Location);
                for (int up = 0; up < 6 && !string.IsNullOrEmpty(d); up++)
                {
                    string cand = Path.Combine(d, global::Resources.TextResources.ThemeSettingsFileName());
                    if (File.Exists(cand) && string.Equals(new DirectoryInfo(d).Name, global::Resources.TextResources.ThemeRootFolderName(), StringComparison.OrdinalIgnoreCase)) return cand;
                    d = Path.GetDirectoryName(d);
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Looks for the themes folder in the base directory and up to two parent folders. Trailing
        /// separators are trimmed first so GetDirectoryName actually moves up a level.
        /// </summary>
        private static string QtThThemesDir()
        {
            try
            {
                string d = AppContext.BaseDirectory;
                for (int up = 0; up < 3 && !string.IsNullOrEmpty(d); up++)
                {
                    string cand = Path.Combine(d, global::Resources.TextResources.ThemesFolderName());
                    if (Directory.Exists(cand)) return cand;
                    d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Reads the theme name by plain text search rather than JSON parsing. It finds the section
        /// key, then the theme key after it, then the line end after that. The text between a fixed
        /// offset past the key and the line end is trimmed and becomes the name. A missing file,
        /// missing marker, empty name or read error returns the default theme name.
        /// </summary>
        private static string QtThActiveName(string settingsFile)
        {
            try
            {
                if (settingsFile == null) return global::Resources.TextResources.DefaultThemeName();
                string json = File.ReadAllText(settingsFile);
                int p = json.IndexOf(global::Resources.TextResources.ThemeSectionKey(), StringComparison.Ordinal);
                if (p < 0) return global::Resources.TextResources.DefaultThemeName();
                int q = json.IndexOf(global::Resources.TextResources.ThemeJsonKey(), p, StringComparison.Ordinal);
                if (q < 0) return global::Resources.TextResources.DefaultThemeName();
                int e = json.IndexOf(global::Resources.TextResources.LineEndText(), q, StringComparison.Ordinal);
                if (e < 0) return global::Resources.TextResources.DefaultThemeName();
                string name = json.Substring(q + 7, e - q - 7).Trim();
                return name.Length == 0 ? global::Resources.TextResources.DefaultThemeName() : name;
            }
            catch { return global::Resources.TextResources.DefaultThemeName(); }
        }
        /// <summary>
        /// Splits the text on line feeds and keeps only lines that begin with the variable prefix.
        /// The name runs from the third character to the colon. The color is the run of hex digits
        /// after the first '#' following the colon, and it must be exactly six digits long. For
        /// example, "1A2B3C" becomes R=26, G=43, B=60. Three- or eight-digit colors and empty names
        /// are skipped, and later duplicates overwrite earlier ones.
        /// </summary>
        private static void QtThParse(string css, Dictionary<string, Color> into)
        {
            string[] lines = css.Split(new char[] { (char)10 });
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].Trim();
                if (l.IndexOf(global::Resources.TextResources.CssVariablePrefix(), StringComparison.Ordinal) != 0) continue;
                int colon = l.IndexOf(':');
                if (colon < 3) continue;
                int h = l.IndexOf('#', colon);
                if (h < 0) continue;
                string nm = l.Substring(2, colon - 2).Trim();
                int j = h + 1;
                while (j < l.Length && Uri.IsHexDigit(l[j])) j++;
                string hex = l.Substring(h + 1, j - h - 1);
                if (hex.Length != 6 || nm.Length == 0) continue;
                try
                {
                    into[nm] = Color.FromArgb(
                        Convert.ToInt32(hex.Substring(0, 2), 16),
                        Convert.ToInt32(hex.Substring(2, 2), 16),
                        Convert.ToInt32(hex.Substring(4, 2), 16));
                }
                catch { }
            }
        }
        /// <summary>
        /// Reloads at most every five minutes while the cache holds entries. An empty cache reloads
        /// on every call.
        /// </summary>
        private static void QtThEnsure()
        {
            lock (_qtThLock)
            {
                if (_qtThVars.Count > 0 && (DateTime.UtcNow - _qtThUtc).TotalMinutes < 5) return;
                // The timestamp is taken before loading, so a failed load is not retried inside
                // the window as long as entries exist.
                _qtThUtc = DateTime.UtcNow;
                // Starts from a copy of the fallback colors, so file values only override them,
                // and lookups ignore case.
                var fresh = new Dictionary<string, Color>(_qtThFallback, StringComparer.OrdinalIgnoreCase);
                string name = global::Resources.TextResources.DefaultThemeName(), src = global::Resources.TextResources.DefaultSourceText();
                try
                {
                    name = QtThActiveName(QtThSettingsFile());
                    string themesDir = QtThThemesDir();
                    if (themesDir != null)
                    {
                        // Prefers the active theme's dark variables file. If that is absent, it
                        // tries the default theme's, and src records which one was used.
                        string vars = Path.Combine(themesDir, name, global::Resources.TextResources.DarkFolderName(), global::Resources.TextResources.VariablesFileName());
                        if (File.Exists(vars)) src = global::Resources.TextResources.DarkFolderName(); else
                        {
                            vars = Path.Combine(themesDir, global::Resources.TextResources.DefaultThemeName(), global::Resources.TextResources.DarkFolderName(), global::Resources.TextResources.VariablesFileName());
                            if (File.Exists(vars)) src = global::Resources.TextResources.FallbackSourceText();
                        }
                        if (File.Exists(vars)) QtThParse(File.ReadAllText(vars), fresh);
                    }
                }
                catch { }
                // The shared map is replaced only after the new set is fully built, all inside the
                // lock, so readers never see a half-loaded map.
                _qtThVars.Clear();
                foreach (var kv in fresh) _qtThVars[kv.Key] = kv.Value;
                _qtThName = name;
                _qtThSrc = src;
            }
        }
        /// <summary>
        /// Returns the themed color for the name, or the caller's fallback when neither the file
        /// nor the built-in fallbacks define it.
        /// </summary>
        internal static Color QtThemeColor(string name, Color fallback)
        {
            QtThEnsure();
            lock (_qtThLock)
            {
                Color c;
                return _qtThVars.TryGetValue(name, out c) ? c : fallback;
            }
        }
        /// <summary>
        /// Builds a status line from the active theme name, the source label and the number of
        /// loaded colors.
        /// </summary>
        internal static string QtThemeStatus()
        {
            QtThEnsure();
            lock (_qtThLock) return global::Resources.TextResources.ThemeStatusPrefix() + _qtThName + global::Resources.TextResources.StatusSeparator() + _qtThSrc + global::Resources.TextResources.StatusSeparator() + _qtThVars.Count.ToString();
        }

        /// <summary>
        /// Scans platform orders for the chart symbol and keeps a LevelState per order id. The
        /// result is the shared _domMyList.
        /// </summary>
        internal List<LevelState> DomPollMyOrders(DomSnapshot s)
        {
            // Only the returned list is cleared here. _domMy keeps its entries until an enabled
            // poll prunes them.
            if (s == null || !DomMyOrdersQueueEst)
            {
                _domMyList.Clear();
                return _domMyList;
            }
            DateTime now = DateTime.UtcNow;
            // Inside the 500 ms window the previous list comes back unchanged, even if a newer
            // snapshot was passed in.
            if ((now - _domMyUtc).TotalMilliseconds < 500.0) return _domMyList;
            _domMyUtc = now;
            string symName = null;
            try { symName = Symbol?.Name; } catch { }
            if (string.IsNullOrEmpty(symName))
            {
                _domMyList.Clear();
                return _domMyList;
            }
            // Ids seen in this scan. Anything tracked but not seen is removed afterward.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                Order[] orders = Core.Instance.Orders;
                if (orders != null)
                {
                    for (int i = 0; i < orders.Length; i++)
                    {
                        Order o = orders[i];
                        if (o == null) continue;
                        string on = null; try { on = o.Symbol?.Name; } catch { }
                        if (!string.Equals(on, symName, StringComparison.Ordinal)) continue;
                        OrderStatus st = default(OrderStatus);
                        try { st = o.Status; } catch { }
                        // Only Opened and PartiallyFilled orders count. If the status read throws,
                        // the default status is used, which this filter then judges like any other
                        // value.
                        if (st != OrderStatus.Opened && st != OrderStatus.PartiallyFilled) continue;
                        // The behavior text comes from OrderType.Behavior, or from OrderTypeId
                        // when the behavior is empty or reads as undefined. An order is kept only
                        // if this text contains the required text and not the excluded text,
                        // ignoring case.
                        string behStr = global::Resources.TextResources.DefaultSymbolName();
                        try { OrderType ot = o.OrderType; behStr = ot?.Behavior.ToString() ?? global::Resources.TextResources.DefaultSymbolName(); } catch { }
                        if (string.IsNullOrEmpty(behStr) || behStr == global::Resources.TextResources.UndefinedText()) { try { behStr = o.OrderTypeId ?? global::Resources.TextResources.DefaultSymbolName(); } catch { } }
                        if (behStr.IndexOf(global::Resources.TextResources.RequiredOrderText(), StringComparison.OrdinalIgnoreCase) < 0 ||
                            behStr.IndexOf(global::Resources.TextResources.ExcludedOrderText(), StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        double px = 0, rem = 0;
                        try { px = o.Price; rem = o.RemainingQuantity; } catch { }
                        // A zero or negative price, remaining size or snapshot tick would give a
                        // meaningless tick index, so such orders are skipped.
                        if (px <= 0 || rem <= 0 || s.tick <= 0) continue;
                        // Buy maps to -1 and every other side to +1. If the side read throws, the
                        // order is treated as +1.
                        int side = +1; try { side = o.Side == Side.Buy ? -1 : +1; } catch { }
                        string id = null; try { id = o.Id; } catch { }
                        if (string.IsNullOrEmpty(id)) continue;
                        // Price is turned into an absolute tick index. For example, 4500.25 at a
                        // 0.25 tick gives 18001.
                        long pTk = (long)Math.Round(px / s.tick);
                        // The id is marked seen before insertion, so every seen id is also a key
                        // in _domMy.
                        seen.Add(id);
                        LevelState m;
                        if (!_domMy.TryGetValue(id, out m))
                        {
                            // The baseline is taken from the snapshot at placement time. The index
                            // is relative to the snapshot window start wLo, and outside the window
                            // every baseline is 0. placedAheadShown subtracts the order's own
                            // size: 120 at the level with rem 5 gives 115 ahead.
                            int mi = (int)(pTk - s.wLo);
                            double mContra = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.sums[mi] : s.cumBid[mi]) : 0;
                            m = new LevelState { id = id, tk = pTk, side = side, rem = rem, placedTk = now.Ticks,
                                placedAheadShown = Math.Max(0.0, mContra - rem),
                                placedLvl = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.askShare[mi] : s.bidShare[mi]) : 0,
                                placedLvlShown = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.bidPrices[mi] : s.bidMass[mi]) : 0 };
                            _domMy[id] = m;
                        }
                        else if (m.tk != pTk || m.side != side)
                        {
                            // A moved price or flipped side restarts the estimate. Baselines and
                            // placement time are recaptured with the same formulas as for a new
                            // order.
                            int mi = (int)(pTk - s.wLo);
                            double mContra = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.sums[mi] : s.cumBid[mi]) : 0;
                            m.tk = pTk; m.side = side; m.placedTk = now.Ticks;
                            m.placedAheadShown = Math.Max(0.0, mContra - rem);
                            m.placedLvl = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.askShare[mi] : s.bidShare[mi]) : 0;
                            m.placedLvlShown = (mi >= 0 && mi < s.levelCount) ? (side < 0 ? s.bidPrices[mi] : s.bidMass[mi]) : 0;
                        }
                        // Remaining size is refreshed on every scan, whether or not the level
                        // moved.
                        m.rem = rem;
                    }
                }
            }
            catch { }
            // Since seen is a subset of the keys, equal counts mean nothing is stale. If the scan
            // throws partway, orders not yet reached are dropped too.
            if (seen.Count != _domMy.Count)
            {
                var remk = new List<string>();
                foreach (var k in _domMy.Keys) if (!seen.Contains(k)) remk.Add(k);
                for (int t = 0; t < remk.Count; t++) _domMy.Remove(remk[t]);
            }
            // The list is rebuilt in dictionary enumeration order.
            _domMyList.Clear();
            foreach (var m in _domMy.Values) _domMyList.Add(m);
            return _domMyList;
        }

        /// <summary>
        /// Estimates the size still ahead of a tracked order. It starts from placedAheadShown and
        /// subtracts how far the order's share counter and shown counter have risen since
        /// placement. Drops in either counter are clamped to 0. For example, 115 ahead, share up 20
        /// and shown up 10 gives 85. The result never goes below 0, and it returns -1 when the
        /// order's tick lies outside the snapshot window.
        /// </summary>
        internal static double DomAheadEst(LevelState m, DomSnapshot s)
        {
            int mi = (int)(m.tk - s.wLo);
            if (mi < 0 || mi >= s.levelCount) return -1;
            double consumed = (m.side < 0 ? s.askShare[mi] : s.bidShare[mi]) - m.placedLvl;
            double worked = (m.side < 0 ? s.bidPrices[mi] : s.bidMass[mi]) - m.placedLvlShown;
            return Math.Max(0.0, m.placedAheadShown - Math.Max(0.0, consumed) - Math.Max(0.0, worked));
        }

        /// <summary>
        /// Folds one trade print into the book statistics under _domLock. Prints with a
        /// non-positive price or volume are ignored, as are all prints until the book has a tick
        /// size and an originTick.
        /// </summary>
        internal void DomIngestPrint(DateTime nowUtc, double price, double volume, int aggressor)
        {
            // Checked before taking the lock, so invalid prints cost no contention.
            if (price <= 0 || volume <= 0) return;
            long nowTk = nowUtc.Ticks;
            lock (_domLock)
            {
                DomBook b = _domBook;
                if (b == null || b.tickSize <= 0 || b.originTick == long.MinValue) return;
                DomFlow rec = _domFlow;
                // Flow state is advanced to the print time before the trade is added to it.
                if (rec != null) DomFlowAdvanceLocked(rec, b, nowTk);
                b.nPrints++;
                // The absolute tick of the print. Flow, tape, range tracking and matching all use
                // this value, not the per-line index.
                long lineTk = (long)Math.Round(price / b.tickSize);
                if (rec != null) DomFlowTradeLocked(rec, lineTk, volume, aggressor);
                DomTapePushLocked(nowTk, lineTk, volume, aggressor);
                // The line index is relative to originTick. Prints outside 0..bins-1 still reach
                // flow, tape, range tracking and matching, but update no per-line counters.
                int i = (int)(lineTk - b.originTick);
                if (i >= 0 && i < b.bins)
                {
                    // Neutral prints (aggressor 0) add no per-line counts or samples, but they
                    // still update aggressor direction.
                    if (aggressor > 0) { b.buyTr[i]++; b.buyQ[i] += volume; }
                    else if (aggressor < 0) { b.sellTr[i]++; b.sellQ[i] += volume; }
                    if (aggressor > 0) SlotBuffer.RecordSample(b.lBuys, b.lBuysTk, b.lsBuy, b.lsBuyTk, b.liBuy, b.lcBuy, b.liBuy8, i, volume, nowTk, b.tcExpiryTicks, b.decayW20Ticks);
                    else if (aggressor < 0) SlotBuffer.RecordSample(b.lSells, b.lSellsTk, b.lsSell, b.lsSellTk, b.liSell, b.lcSell, b.liSell8, i, volume, nowTk, b.tcExpiryTicks, b.decayW20Ticks);
                    SlotBuffer.UpdateDirection(b.bAggr, b.bcAggr, b.bAggrTk, i, volume, aggressor, nowTk, b.decayW20Ticks);
                }
                // Range tracking is active when shPcRingN > 0. Once the traded span between the
                // high and low reaches shPcRingN ticks, the chosen per-line arrays are cleared and
                // the span restarts at this print. For example, with N=20, lo=100 and a print at
                // 120, the span is 20 and the reset fires.
                if (b.shPcRingN > 0)
                {
                    if (lineTk > b.shPcRingHi) b.shPcRingHi = lineTk;
                    if (lineTk < b.shPcRingLo) b.shPcRingLo = lineTk;
                    if (b.shPcRingHi != long.MinValue && b.shPcRingLo != long.MaxValue && (b.shPcRingHi - b.shPcRingLo) >= b.shPcRingN)
                    {
                        // shPcRingVol clears the per-line volume and trade counts. shPcRingFrac
                        // clears the per-line sample buffers and recorded segments. Both can be
                        // set together.
                        if (b.shPcRingVol)
                        {
                            Array.Clear(b.buyQ, 0, b.bins); Array.Clear(b.sellQ, 0, b.bins);
                            Array.Clear(b.buyTr, 0, b.bins); Array.Clear(b.sellTr, 0, b.bins);
                            b.shVolClears++; b.lastShVolClearTk = nowTk;
                        }
                        if (b.shPcRingFrac)
                        {
                            Array.Clear(b.lBuys, 0, b.bins); Array.Clear(b.lSells, 0, b.bins);
                            Array.Clear(b.lBuysTk, 0, b.bins); Array.Clear(b.lSellsTk, 0, b.bins);
                            Array.Clear(b.lsBuy, 0, b.bins); Array.Clear(b.lsSell, 0, b.bins);
                            Array.Clear(b.lsBuyTk, 0, b.bins); Array.Clear(b.lsSellTk, 0, b.bins);
                            DomRecSegClearAll(b); b.shPcClears++;
                        }
                        b.shPcRingHi = lineTk; b.shPcRingLo = lineTk; b.shPcRingCount++;
                    }
                }
                // Matches an aggressive print against pending book entries for the same line and
                // side whose book time lies within tcWindowTicks of the print. Sizes are compared
                // in thousandths so fractional volumes are consumed exactly.
                if (aggressor != 0 && b.tcN > 0)
                {
                    int aggrSign = aggressor > 0 ? 1 : -1;
                    // For example, volume 2.5 becomes 2500. A slot holding 1000 takes 1000, and
                    // the remaining 1500 goes on to later matching slots.
                    long remMilli = (long)Math.Round(volume * 1000.0);
                    int tci = 0;
                    // The scan starts at the ring head and visits at most tcN slots. It stops
                    // early once the print's size is used up.
                    int ti = b.tcHead;
                    while (tci < b.tcN && remMilli > 0)
                    {
                        if (b.tcRem[ti] > 0 && b.tcLine[ti] == lineTk && b.tcSide[ti] == aggrSign &&
                            Math.Abs(nowTk - b.tcBookTk[ti]) <= b.tcWindowTicks)
                        {
                            long take = Math.Min(remMilli, b.tcRem[ti]);
                            b.tcRem[ti] -= take;
                            remMilli -= take;
                            b.tcMatches++;
                            // Matching still consumes slot size for lines outside the book range.
                            // Only the per-line eat counters require a valid index.
                            if (i >= 0 && i < b.bins)
                            {
                                if (aggrSign > 0)
                                {
                                    // If the last buy-side eat is older than tcExpiryTicks, the
                                    // run counters for this line are reset before the new amount
                                    // is added.
                                    if (b.tcExpiryTicks > 0 && b.shEatBuyTk[i] != 0 && (nowTk - b.shEatBuyTk[i]) > b.tcExpiryTicks)
                                    { b.shEat[i] = 0; b.shEatBuyRun[i] = 0; b.shRunLoAsk[i] = 0; b.shRunHiBid[i] = 0; }
                                    // A run with no low yet starts here. The low becomes the base
                                    // plus the amount taken, and the opposite high is set to minus
                                    // that amount.
                                    if (b.shRunLoAsk[i] <= 0) { b.shRunLoAsk[i] = b.shAskBase[i] + take * 0.001; b.shRunHiBid[i] = -(take * 0.001); }
                                    b.shEat[i] += take * 0.001;
                                    b.shEatBuyTk[i] = nowTk;
                                    b.shEatBuyLast[i] = take * 0.001;
                                }
                                else
                                {
                                    if (b.tcExpiryTicks > 0 && b.shEatSellTk[i] != 0 && (nowTk - b.shEatSellTk[i]) > b.tcExpiryTicks)
                                    { b.shEatBid[i] = 0; b.shEatSellRun[i] = 0; b.shRunLoBid[i] = 0; b.shRunHiAsk[i] = 0; }
                                    if (b.shRunLoBid[i] <= 0) { b.shRunLoBid[i] = b.shBidBase[i] + take * 0.001; b.shRunHiAsk[i] = -(take * 0.001); }
                                    b.shEatBid[i] += take * 0.001;
                                    b.shEatSellTk[i] = nowTk;
                                    b.shEatSellLast[i] = take * 0.001;
                                }
                            }
                        }
                        tci++;
                        // The mask wraps the index within a 256-slot ring.
                        ti = (ti + 1) & 255;
                    }
                }
                // Pending work is drained after the print, so it sees the counters updated above.
                DomDrainPendingLocked(b, nowTk);
                // Flags the book as changed for readers, even when the print touched no per-line
                // counter.
                b.HasNewData = true;
            }
        }

        /// <summary>
        /// Two profile states match when the symbol is identical and the tick sizes differ by at
        /// most 1e-12.
        /// </summary>
        private static bool DomSvaSame(DomSvaState s, string sym, double tick)
        {
            return s != null && string.Equals(s.sym, sym, StringComparison.Ordinal) &&
                Math.Abs(s.tick - tick) <= 1e-12;
        }

        /// <summary>
        /// Picks the profile start: the session open, or earlier when the rolling window of
        /// DomProfile2Minutes plus one minute reaches back further. It then floors the result to a
        /// whole minute. For example, 30 minutes at 10:45:30 gives 10:14:30, floored to 10:14:00 if
        /// that is before the open.
        /// </summary>
        private long DomSvaWantStart(DateTime nowUtc, long openTk)
        {
            int pm = DomProfile2Minutes;
            long wantFrom = openTk;
            if (pm > 0)
            {
                long rollTk = nowUtc.AddMinutes(-pm - 1).Ticks;
                if (rollTk < wantFrom) wantFrom = rollTk;
            }
            return wantFrom - (wantFrom % TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// Returns the ready profile state for this key, or null while loading, after a failure, or
        /// when inputs are invalid or the indicator is removed. Calls made while a load is in
        /// flight return null without starting another load.
        /// </summary>
        private DomSvaState DomSvaEnsure(string sym, double tick, long openTk, long needFromTk)
        {
            if (sym == null || tick <= 0 || _removed) return null;
            DomSvaState discard = null;
            DomSvaState cur;
            long wantFrom = DomSvaWantStart(DateTime.UtcNow, openTk);
            // A caller needing data before the computed start pushes the start back to its own
            // minute boundary.
            if (needFromTk < wantFrom) wantFrom = needFromTk - (needFromTk % TimeSpan.TicksPerMinute);
            lock (_domSvaLock)
            {
                cur = _domSva;
                // The current state is dropped when the symbol, tick or open differ, or when it
                // starts later than needFromTk. A failed state is dropped only once its retry time
                // has passed, so failures retry at most every five minutes.
                bool drop = cur != null && (
                    !(DomSvaSame(cur, sym, tick) && cur.openTk == openTk && cur.fromTk <= needFromTk) ||
                    (cur.state == 3 && DateTime.UtcNow >= cur.retryAfterUtc));
                if (drop)
                {
                    discard = cur;
                    cur = null;
                    _domSva = null;
                }
                // If no current state is usable, DomSvaTakeParked's result becomes current. A null
                // result falls through to starting a new loader.
                if (cur == null) cur = _domSva = DomSvaTakeParked(sym, tick, openTk, needFromTk, this);
                if (cur == null)
                {
                    long capFrom = wantFrom;
                    // state 1 marks a load in flight. DomSvaLoad later sets 2 on delivery or 3 on
                    // failure.
                    var loader = new DomSvaState
                    {
                        sym = sym, tick = tick, openTk = openTk, fromTk = capFrom,
                        state = 1, owner = this
                    };
                    cur = loader;
                    _domSva = cur;
                    // Symbol is read on this thread and passed in, so the loader uses the value
                    // current when it was created.
                    Symbol capSym = Symbol;
                    try
                    {
                        var th = new Thread(() => DomSvaLoad(loader, capSym))
                        {
                            IsBackground = true,
                            Name = global::Resources.TextResources.SvaLoaderThreadName()
                        };
                        th.Start();
                    }
                    catch { loader.state = 3; loader.retryAfterUtc = DateTime.UtcNow.AddMinutes(5); }
                }
            }
            // The discarded state's resources are released outside the lock.
            DomSvaDisposeSrc(discard);
            return cur.state == 2 ? cur : null;
        }

        /// <summary>
        /// Runs on the background thread. It requests one-minute history from s.fromTk, runs the
        /// platform profile calculation with price levels, and waits up to five minutes for it. Any
        /// failure or non-completed state ends in the catch.
        /// </summary>
        private void DomSvaLoad(DomSvaState s, TradingPlatform.BusinessLayer.Symbol symbol)
        {
            HistoricalData hd;
            IVolumeAnalysisCalculationProgress progress;
            try
            {
                Symbol capSym = symbol;
                if (capSym == null) throw new InvalidOperationException(global::Resources.TextResources.NoSymbolMessage());
                hd = capSym.GetHistory(Period.MIN1, HistoryType.Last, new DateTime(s.fromTk, DateTimeKind.Utc), default(DateTime));
                if (hd == null) throw new InvalidOperationException(global::Resources.TextResources.NullHistoryMessage());
                s.hd = hd;
                progress = Core.Instance.VolumeAnalysis.CalculateProfile(hd,
                    new VolumeAnalysisCalculationParameters { CalculatePriceLevels = true });
                s.progress = progress;
                if (progress == null) throw new InvalidOperationException(global::Resources.TextResources.NullProfileMessage());
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    progress.Wait(cts.Token);
                }
                if (progress.State != VolumeAnalysisCalculationState.Completed)
                    throw new InvalidOperationException(global::Resources.TextResources.NotCompletedMessage() + progress.State);
                bool delivered = false;
                // Delivery is retried up to three times because the state may be parked or
                // reattached between the two lock sections. A parked state is marked ready
                // directly. Otherwise the owner must still hold this exact state and must not be
                // removed.
                for (int tries = 0; tries < 3 && !delivered; tries++)
                {
                    Indicator18 tgt;
                    lock (s_svaParkLock)
                    {
                        if (ReferenceEquals(s_svaPark, s))
                        {
                            s.epoch = Interlocked.Increment(ref _domSvaSerial);
                            s.state = 2;
                            delivered = true;
                            break;
                        }
                        tgt = s.owner ?? this;
                    }
                    lock (tgt._domSvaLock)
                    {
                        if (ReferenceEquals(tgt._domSva, s) && !tgt._removed)
                        {
                            s.epoch = Interlocked.Increment(ref _domSvaSerial);
                            s.state = 2;
                            delivered = true;
                        }
                    }
                }
                // A result nobody holds anymore has its history and progress released.
                if (!delivered) DomSvaDisposeSrc(s);
            }
            catch (Exception ex)
            {
                // Marks failure with a five-minute retry time, which DomSvaEnsure checks before
                // reloading.
                lock (_domSvaLock)
                {
                    s.state = 3;
                    s.retryAfterUtc = DateTime.UtcNow.AddMinutes(5);
                }
                GC.KeepAlive(ex);
            }
        }

        /// <summary>
        /// Releases the progress and history and nulls both fields, so repeated calls do nothing
        /// further.
        /// </summary>
        private static void DomSvaDisposeSrc(DomSvaState s)
        {
            if (s == null) return;
            try { ((IDisposable)s.progress)?.Dispose(); } catch { }
            try { s.hd?.Dispose(); } catch { }
            s.progress = null;
            s.hd = null;
        }
        /// <summary>
        /// Detaches the state under the lock, then parks it outside the lock, because parking takes
        /// the static park lock.
        /// </summary>
        private void DomSvaDispose()
        {
            DomSvaState s;
            lock (_domSvaLock) { s = _domSva; _domSva = null; }
            DomSvaPark(s);
        }

        /// <summary>
        /// Failed states, and ready states without history, are disposed instead of parked.
        /// </summary>
        private static void DomSvaPark(DomSvaState s)
        {
            if (s == null) return;
            if (s.state == 3 || (s.state == 2 && s.hd == null)) { DomSvaDisposeSrc(s); return; }
            DomSvaState old;
            lock (s_svaParkLock)
            {
                old = s_svaPark;
                s_svaPark = s;
                // Each park restarts the timer, so only the latest parked state gets the 60-second
                // sweep.
                try { s_svaParkTimer?.Dispose(); } catch { }
                try { s_svaParkTimer = new System.Threading.Timer(_ => DomSvaParkSweep(s), null, 60000, Timeout.Infinite); }
                catch { s_svaParkTimer = null; }
            }
            // The state pushed out of the slot is disposed after the lock is released.
            DomSvaDisposeSrc(old);
        }
        /// <summary>
        /// Frees the slot and the timer only if this state is still the parked one. A state that
        /// was replaced or taken in the meantime is left alone.
        /// </summary>
        private static void DomSvaParkSweep(DomSvaState s)
        {
            bool mine;
            lock (s_svaParkLock)
            {
                mine = ReferenceEquals(s_svaPark, s);
                if (mine)
                {
                    s_svaPark = null;
                    try { s_svaParkTimer?.Dispose(); } catch { }
                    s_svaParkTimer = null;
                }
            }
            if (!mine) return;
            DomSvaDisposeSrc(s);
        }

        /// <summary>
        /// Groups the snapshot's tick levels into nG rows of step ticks each, starting at gLo. It
        /// sums most per-level arrays, keeps the latest timestamps, and tracks the maxima used for
        /// scaling. With cumulative set, it also builds running totals outward from afterRange and
        /// closeRange.
        /// </summary>
        private static void DomBuildRows(DomSnapshot s, long gLo, int step, int nG, PositionState vol,
            bool cumulative, double largeLotMult, DomLadderRows o)
        {
            // Buffers are sized by Alloc and every maximum is reset, because the same output
            // object is reused across builds.
            o.Alloc(nG);
            o.nRows = nG; o.firstTk = gLo; o.step = step;
            o.maxLevel = 0; o.maxCum = 0; o.avgLevel = 0; o.maxDepth = 0;
            o.maxShareImb = 0; o.maxCumForIntensity = 0; o.maxMassPForIntensity = 0; o.maxCumRun = 0; o.maxDepthSum = 0; o.maxAttr = 0;
            o.maxDomSlot = 0;
            // Counts rows with positive sums or cumBid. A row can count twice, and these counts
            // feed the average level below.
            int liquid = 0;
            RangeProfile attr = vol?.profile;
            Dictionary<long, int> barIdx = vol?.barIdx;
            o.attrStampTk = attr != null ? attr.stampTk : long.MinValue;
            o.attrScale = vol != null ? vol.scale : 0;
            for (int i = 0; i < nG; i++)
            {
                double bid = 0, sStat = 0, covD = 0, covP = 0, ctrP = 0, massP = 0, vTot = 0, shares = 0, runs = 0;
                double nAsk = 0, nBid = 0;
                double aPx = 0, bPx = 0, aLive = 0, bLive = 0;
                int cntA = 0, cntB = 0, domA = 0, domB = 0, hitsA = 0, hitsB = 0;
                double shA = 0, shB = 0, attA = 0, attB = 0;
                double depA = 0, depB = 0, attrA = 0, attrB = 0, peakVal = 0;
                long peakTk = 0, ringTk = 0;
                double liveA = 0, liveB = 0;
                long lastA = 0, lastB = 0;
                // For example, gLo=1000 and step=4 gives row 2 the ticks 1008 through 1011.
                long rangeLo = gLo + (long)i * step;
                for (int k = 0; k < step; k++)
                {
                    long tk = rangeLo + k;
                    int bi = (int)(tk - s.wLo);
                    // Ticks outside the snapshot window add nothing, so edge rows may cover only
                    // part of their range.
                    if (bi < 0 || bi >= s.levelCount) continue;
                    bid += s.sums[bi]; sStat += s.cumBid[bi];
                    covD += s.cumCovDN[bi]; covP += s.cumCovPC[bi]; ctrP += s.cumMassPC[bi]; massP += s.cumMassDN[bi];
                    // bidPrices and bidMass are summed as growth above their base arrays.
                    aPx += s.askPrices[bi]; bPx += s.bidPrices[bi] - s.bidPricesBase[bi];
                    aLive += s.askLive[bi]; bLive += s.bidMass[bi] - s.bidMassBase[bi];
                    cntA += s.cumCovCntAsk[bi]; cntB += s.cumCovCntBid[bi];
                    domA += s.domAsk[bi]; domB += s.domBid[bi];
                    nAsk += s.decayAsks[bi]; nBid += s.decayBids[bi];
                    shares += s.askShare[bi] + s.bidShare[bi];
                    runs += s.askShareRun[bi] + s.bidShareRun[bi];
                    shA += s.askShare[bi]; shB += s.bidShare[bi];
                    if (s.askProm[bi] > 0) attA += Math.Max(0.0, s.askShare[bi] + s.askInner[bi]);
                    if (s.bidProm[bi] > 0) attB += Math.Max(0.0, s.bidShare[bi] + s.bidInner[bi]);
                    hitsA += s.askHits[bi]; hitsB += s.bidHits[bi];
                    depA += s.askDepthCum[bi]; depB += s.bidDepthCum[bi];
                    attrA += s.askAttr[bi]; attrB += s.bidAttr[bi];
                    liveA += s.liveAskW[bi]; liveB += s.liveBidW[bi];
                    if (s.lastAskTk[bi] > lastA) lastA = s.lastAskTk[bi];
                    if (s.lastBidTk[bi] > lastB) lastB = s.lastBidTk[bi];
                    // The peak value comes from the level with the latest peak time in the row,
                    // not from the largest value.
                    if (s.peakTk[bi] > peakTk) { peakTk = s.peakTk[bi]; peakVal = s.peakValue[bi]; }
                    if (s.shRingTk[bi] > ringTk) ringTk = s.shRingTk[bi];
                    if (s.shRingTk2[bi] > ringTk) ringTk = s.shRingTk2[bi];
                    // Attributed volume is added only for ticks that map to a bar inside the
                    // profile's arrays.
                    if (attr != null && barIdx != null && barIdx.TryGetValue(tk, out int bar) && bar < attr.volumes.Length)
                        vTot += attr.volumes[bar] + attr.upVolumes[bar] + (attr.ticks != null ? attr.ticks[bar] : 0);
                }
                o.sums[i] = bid; o.cumBid[i] = sStat;
                o.cumCovDN[i] = covD; o.cumCovPC[i] = covP; o.cumMassPC[i] = ctrP; o.cumMassDN[i] = massP;
                o.askPrices[i] = aPx; o.bidPrices[i] = bPx; o.askLive[i] = aLive; o.bidMass[i] = bLive;
                o.cumCovCntAsk[i] = cntA; o.cumCovCntBid[i] = cntB; o.domAsk[i] = domA; o.domBid[i] = domB;
                if (domA + domB > o.maxDomSlot) o.maxDomSlot = domA + domB;
                o.decayAsks[i] = nAsk; o.decayBids[i] = nBid; o.attrVolume[i] = vTot; o.shares[i] = shares; o.shareRuns[i] = runs;
                o.askHits[i] = hitsA; o.bidHits[i] = hitsB;
                o.cumUp[i] = 0; o.cumDown[i] = 0;
                o.askShare[i] = shA; o.bidShare[i] = shB; o.askAtt[i] = attA; o.bidAtt[i] = attB;
                // Each row has eight book slots. The first eight ask ages and bid masses in the
                // row fill the slots, and everything beyond them is added to otherAsk or otherBid.
                int tIdx = i * 8;
                int nA = 0, nB = 0;
                double otherA = 0, otherB = 0;
                for (int q = 0; q < 8; q++) { o.bookAge[tIdx + q] = 0; o.bookMass[tIdx + q] = 0; }
                for (int k = 0; k < step; k++)
                {
                    int bi = (int)(rangeLo + k - s.wLo);
                    if (bi < 0 || bi >= s.levelCount) continue;
                    int o0 = bi * 8;
                    for (int q = 0; q < s.topAskN[bi]; q++)
                    {
                        if (nA < 8) o.bookAge[tIdx + nA++] = s.bookAge[o0 + q];
                        else otherA += s.bookAge[o0 + q];
                    }
                    for (int q = 0; q < s.topBidN[bi]; q++)
                    {
                        if (nB < 8) o.bookMass[tIdx + nB++] = s.bookMassBid[o0 + q];
                        else otherB += s.bookMassBid[o0 + q];
                    }
                    // othBookAge and othBookMass hold each level's amounts beyond its own top
                    // entries and are added to the row's overflow as well.
                    otherA += s.othBookAge[bi];
                    otherB += s.othBookMass[bi];
                }
                o.bookAskN[i] = nA; o.bookBidN[i] = nB;
                o.otherAsk[i] = otherA; o.otherBid[i] = otherB;
                o.askDepthCum[i] = depA; o.bidDepthCum[i] = depB; o.askAttr[i] = attrA; o.bidAttr[i] = attrB;
                o.peakValue[i] = peakVal; o.peakTk[i] = peakTk; o.shRingTk[i] = ringTk;
                o.liveAskW[i] = liveA; o.liveBidW[i] = liveB;
                o.lastAskTk[i] = lastA; o.lastBidTk[i] = lastB;
                o.maxDepthSum = Math.Max(o.maxDepthSum, depA + depB);
                o.maxAttr = Math.Max(o.maxAttr, Math.Max(attrA, attrB));
                if (bid > 0) { o.avgLevel += bid; liquid++; }
                if (sStat > 0) { o.avgLevel += sStat; liquid++; }
                o.maxLevel = Math.Max(o.maxLevel, Math.Max(bid, sStat));
                o.maxCum = Math.Max(o.maxCum, vTot);
                o.maxDepth = Math.Max(o.maxDepth, Math.Max(Math.Abs(covD - covP), Math.Abs(ctrP - massP)));
                o.maxShareImb = Math.Max(o.maxShareImb, Math.Max(Math.Abs(aPx - bPx), Math.Abs(aLive - bLive)));
                o.maxCumForIntensity = Math.Max(o.maxCumForIntensity, Math.Max(Math.Max(covD, covP), Math.Max(ctrP, massP)));
                o.maxMassPForIntensity = Math.Max(o.maxMassPForIntensity, Math.Max(Math.Max(aPx, bPx), Math.Max(aLive, bLive)));
            }
            // maxVol is the mean of the positive sums and cumBid values. It is 0 when no row has
            // any.
            o.maxVol = liquid > 0 ? o.avgLevel / liquid : 0;
            // The large-lot threshold uses a multiplier of at least 1.5. With no liquidity it is
            // double.MaxValue, so nothing qualifies.
            o.maxVolMult = o.maxVol > 0 ? o.maxVol * Math.Max(1.5, largeLotMult) : double.MaxValue;
            // Running totals are built only when both range bounds are set.
            if (cumulative && s.afterRange != long.MinValue && s.closeRange != long.MaxValue)
            {
                double runBid = 0;
                // cumUp accumulates sums from the highest row whose whole range is at or below
                // afterRange, moving down. For example, with sums 3, 5 and 2 from the top, the
                // values are 3, 8 and 10.
                for (int i = nG - 1; i >= 0; i--)
                {
                    long rangeLo = gLo + (long)i * step;
                    if (rangeLo + step - 1 > s.afterRange) continue;
                    runBid += o.sums[i]; o.cumUp[i] = runBid;
                }
                runBid = 0;
                // cumDown accumulates cumBid upward, starting at the first row whose start is at
                // or above closeRange. Rows outside either range keep 0.
                for (int i = 0; i < nG; i++)
                {
                    long rt = gLo + (long)i * step;
                    if (rt < s.closeRange) continue;
                    runBid += o.cumBid[i]; o.cumDown[i] = runBid;
                }
                for (int i = 0; i < nG; i++) o.maxCumRun = Math.Max(o.maxCumRun, Math.Max(o.cumUp[i], o.cumDown[i]));
            }
        }
    }
}
