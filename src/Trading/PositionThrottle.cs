/*
 * Periodically scans the platform's positions and reports a symbol once its positions have been
 * found without a detectable stop twice, at most once per symbol per hour. ReportNewPositions
 * drives this. It enforces a five-second gap between scans, checks each position through
 * reflection in IsProtected, and updates the per-symbol strike and last-report tables under a
 * shared lock. ThrottleCount and GetLatest read those tables. Reset empties them and clears the
 * scan timer, so the next call scans at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using TextResources = Resources.TextResources;

namespace Trading
{
    public static class PositionThrottle
    {
        private const int MinStrikes = 2;

        private static readonly object Sync = new object();
        private static int throttleCount = 0;
        private static DateTime lastScan = DateTime.MinValue;
        private static readonly Dictionary<string, int> strikes = new Dictionary<string, int>();
        private static readonly Dictionary<string, DateTime> reported = new Dictionary<string, DateTime>();
        private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(5d);
        private static readonly TimeSpan ReportInterval = TimeSpan.FromHours(1d);

        public static int ThrottleCount
        {
            get
            {
                lock (Sync)
                {
                    return throttleCount;
                }
            }
        }

        public static int ReportNewPositions()
        {
            DateTime now = DateTime.UtcNow;
            lock (Sync)
            {
                // A call within five seconds of the last scan returns 0 without scanning. lastScan
                // is stamped before the scan runs, so a concurrent caller is turned away too.
                if (now - lastScan < ScanInterval)
                    return 0;
                lastScan = now;
            }

            int reportedNow = 0;
            try
            {
                Position[] positions = Core.Instance.Positions;
                if (positions == null)
                    return 0;

                HashSet<string> seen = new HashSet<string>();
                foreach (Position position in positions)
                {
                    if (position == null)
                        continue;

                    // A position without a symbol is grouped under the default name, and is
                    // skipped if that name is empty.
                    string symbol = position.Symbol?.Name ?? TextResources.DefaultSymbolName();
                    if (string.IsNullOrEmpty(symbol))
                        continue;

                    seen.Add(symbol);
                    bool isProtected = IsProtected(position);
                    lock (Sync)
                    {
                        // For one unprotected symbol, the first scan raises its strikes to 1. The
                        // next scan takes them to 2, which reports the symbol and resets strikes
                        // to 0. During the following hour strikes keep climbing with no report,
                        // and the first scan after the hour reports again. Two positions on one
                        // symbol add two strikes in the same scan.
                        if (!isProtected)
                        {
                            if (!strikes.ContainsKey(symbol))
                                strikes[symbol] = 0;
                            strikes[symbol]++;
                            if (strikes[symbol] >= MinStrikes)
                            {
                                DateTime lastReport;
                                if (!reported.TryGetValue(symbol, out lastReport) || now - lastReport >= ReportInterval)
                                {
                                    reported[symbol] = now;
                                    throttleCount++;
                                    reportedNow++;
                                    strikes[symbol] = 0;
                                }
                            }
                        }
                        else
                        {
                            // A protected position clears the symbol's strikes, so the count must
                            // build up again from zero.
                            strikes[symbol] = 0;
                        }
                    }
                }

                lock (Sync)
                {
                    // Strikes for symbols missing from this scan are dropped. Report times are
                    // kept until Reset, so the hourly limit still applies if the symbol comes
                    // back.
                    List<string> stale = strikes.Keys.Where(s => !seen.Contains(s)).ToList();
                    foreach (string s in stale)
                        strikes.Remove(s);
                }
            }
            catch (Exception)
            {
            }
            // An exception during the scan is swallowed, and the count of reports made before it
            // is returned.
            return reportedNow;
        }

        /// <summary>
        /// Checks in order: a stop property on the position, a stop-price property under either of
        /// two names, and any stop-type order for the same symbol in the platform's order list. A
        /// stop value that is not a double but not null counts as protected, while a double counts
        /// only when it is above zero. If none of these properties can be found, or any exception
        /// occurs, the result is true, so missing information never adds a strike.
        /// </summary>
        private static bool IsProtected(Position position)
        {
            bool hasInfo = false;
            try
            {
                PropertyInfo stopProperty = position.GetType().GetProperty(TextResources.StopPropertyName());
                if (stopProperty != null)
                {
                    hasInfo = true;
                    object stopValue = stopProperty.GetValue(position);
                    if (stopValue is double)
                    {
                        if ((double)stopValue > 0d)
                            return true;
                    }
                    else if (stopValue != null)
                    {
                        return true;
                    }
                }

                PropertyInfo priceProperty = position.GetType().GetProperty(TextResources.StopPricePropertyName())
                    ?? position.GetType().GetProperty(TextResources.StopPriceAltPropertyName());
                if (priceProperty != null)
                {
                    hasInfo = true;
                    object priceValue = priceProperty.GetValue(position);
                    if (priceValue is double && (double)priceValue > 0d)
                        return true;
                }

                // The orders property is looked up on the Core type first and on the instance's
                // runtime type second. It is always read from Core.Instance.
                PropertyInfo ordersProperty = typeof(Core).GetProperty(TextResources.OrdersPropertyName())
                    ?? Core.Instance.GetType().GetProperty(TextResources.OrdersPropertyName());
                if (ordersProperty != null)
                {
                    IEnumerable orders = ordersProperty.GetValue(Core.Instance) as IEnumerable;
                    if (orders != null)
                    {
                        hasInfo = true;
                        foreach (object order in orders)
                        {
                            if (order == null)
                                continue;

                            object orderSymbol = order.GetType().GetProperty(TextResources.OrderSymbolPropertyName())?.GetValue(order);
                            if (orderSymbol == null)
                                continue;

                            string symbolName = orderSymbol.GetType().GetProperty(TextResources.SymbolNamePropertyName())?.GetValue(orderSymbol)?.ToString();
                            // Orders are matched on symbol name alone, using ordinal string
                            // equality.
                            if (symbolName != position.Symbol?.Name)
                                continue;

                            object orderType = order.GetType().GetProperty(TextResources.OrderTypePropertyName())?.GetValue(order)
                                ?? order.GetType().GetProperty(TextResources.OrderTypeAltPropertyName())?.GetValue(order);
                            // An order with no readable type falls back to the default name text.
                            // The marker search is case-insensitive.
                            string typeText = orderType?.ToString() ?? TextResources.DefaultSymbolName();
                            if (typeText.IndexOf(TextResources.StopOrderMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }
                }
                return !hasInfo;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the symbol with the most recent report time. If nothing has been reported since
        /// the last Reset, it returns the default name with DateTime.MinValue.
        /// </summary>
        public static (string, DateTime) GetLatest()
        {
            lock (Sync)
            {
                if (reported.Count == 0)
                    return (TextResources.DefaultSymbolName(), DateTime.MinValue);

                KeyValuePair<string, DateTime> latest = reported.OrderByDescending(p => p.Value).First();
                return (latest.Key, latest.Value);
            }
        }

        public static void Reset()
        {
            lock (Sync)
            {
                throttleCount = 0;
                strikes.Clear();
                reported.Clear();
                lastScan = DateTime.MinValue;
            }
        }
    }
}
