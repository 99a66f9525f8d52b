/*
 * Watches the drawings on a chart across repeated calls and counts how often the prices of their
 * first two points shift by more than half a tick from where they were first seen. TrackDrawings
 * is the only writer. It reads every drawing, creates a record the first time a key appears, and
 * otherwise compares the drawing against that record. All of this runs under one lock that the
 * read-only members also take. The records live in a static dictionary that lasts until Reset, and
 * day-old records are trimmed once it holds more than 100.
 */
using System;
using System.Collections.Generic;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

namespace Trading
{
    internal static class DrawingTracker
    {
        /// <summary>
        /// Moves are measured in ticks, so any shift of more than half a tick counts as a move.
        /// </summary>
        private const double MoveThreshold = 0.5;
        /// <summary>
        /// Trimming starts only above this count and removes only old records, so the dictionary
        /// can stay larger than this.
        /// </summary>
        private const int MaxTracked = 100;

        private static readonly Dictionary<string, DrawingState> states = new Dictionary<string, DrawingState>();
        private static readonly object Sync = new object();
        private static int movedCount = 0;

        public static void TrackDrawings(IChart chart, double tickSize)
        {
            // A tick size of zero or below would break the division into ticks, so nothing is
            // tracked.
            if (chart == null || tickSize <= 0d)
                return;

            try
            {
                IChartDrawingsCollection drawings = chart.Drawings;
                if (drawings == null)
                    return;

                List<IDrawing> all = drawings.GetAll((Symbol)null);
                if (all == null)
                    return;

                lock (Sync)
                {
                    foreach (IDrawing drawing in all)
                    {
                        if (drawing == null)
                            continue;

                        try
                        {
                            double startPrice;
                            try
                            {
                                // A drawing whose first point cannot be read is skipped entirely.
                                startPrice = drawing.GetPoint(0).Item2;
                            }
                            catch
                            {
                                continue;
                            }

                            double endPrice = startPrice;
                            try
                            {
                                // A single-point drawing has no second point. The failure is
                                // ignored and the end price stays equal to the start price.
                                endPrice = drawing.GetPoint(1).Item2;
                            }
                            catch
                            {
                            }

                            // Identity is the type name plus the object's hash code, so a drawing
                            // is matched across calls only while its hash code stays the same.
                            string key = GetKey(drawing);
                            if (string.IsNullOrEmpty(key))
                                continue;

                            DrawingState state;
                            if (!states.TryGetValue(key, out state))
                            {
                                // LastSeen is set only here, when the record is created, and the
                                // expiry check below compares against it.
                                states[key] = new DrawingState
                                {
                                    StartPrice = startPrice,
                                    EndPrice = endPrice,
                                    LastSeen = DateTime.UtcNow,
                                    MoveCount = 0,
                                    MaxMove = 0d
                                };
                            }
                            else
                            {
                                // Both shifts are measured against the prices stored at first
                                // sight, and those are not updated afterwards. With tickSize 0.25,
                                // a start moved from 100.00 to 100.50 is 2 ticks, above the 0.5
                                // threshold. It counts again on every later call while the drawing
                                // stays there.
                                double startMove = Math.Abs(startPrice - state.StartPrice) / tickSize;
                                double endMove = Math.Abs(endPrice - state.EndPrice) / tickSize;
                                double move = Math.Max(startMove, endMove);
                                if (move > MoveThreshold)
                                {
                                    state.MoveCount++;
                                    if (move > state.MaxMove)
                                        state.MaxMove = move;
                                    // DrawingState is a struct, so TryGetValue returned a copy.
                                    // Without this write-back the new counts would be lost.
                                    states[key] = state;
                                    // Counts move events, not drawings, so one drawing can add to
                                    // this total many times.
                                    movedCount++;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Records created more than 24 hours ago are removed, but only once the count
                    // has passed MaxTracked.
                    if (states.Count > MaxTracked)
                    {
                        List<string> expired = new List<string>();
                        DateTime cutoff = DateTime.UtcNow.AddHours(-24d);
                        foreach (KeyValuePair<string, DrawingState> entry in states)
                        {
                            if (entry.Value.LastSeen < cutoff)
                                expired.Add(entry.Key);
                        }
                        foreach (string key in expired)
                            states.Remove(key);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any failure while building the key returns null, which the caller treats as a drawing to
        /// skip.
        /// </summary>
        private static string GetKey(object drawing)
        {
            try
            {
                return $"{drawing.GetType().Name}{TextResources.KeySeparator()}{drawing.GetHashCode()}";
            }
            catch
            {
                return null;
            }
        }

        public static int TrackedCount
        {
            get
            {
                lock (Sync)
                {
                    return states.Count;
                }
            }
        }

        public static int MovedCount
        {
            get
            {
                lock (Sync)
                {
                    return movedCount;
                }
            }
        }

        public static (int, double, string) GetMostMoved()
        {
            lock (Sync)
            {
                // With no record holding a positive MaxMove, this returns the default name and
                // zero counts. The strict comparison keeps the first record met when two share the
                // largest move.
                string key = TextResources.DefaultSymbolName();
                int moveCount = 0;
                double maxMove = 0d;
                foreach (KeyValuePair<string, DrawingState> entry in states)
                {
                    if (entry.Value.MaxMove > maxMove)
                    {
                        maxMove = entry.Value.MaxMove;
                        moveCount = entry.Value.MoveCount;
                        key = entry.Key;
                    }
                }
                return (moveCount, maxMove, key);
            }
        }

        /// <summary>
        /// Clears the records and the move counter together under the lock.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                states.Clear();
                movedCount = 0;
            }
        }

        public static List<double> GetMovedPrices()
        {
            List<double> prices = new List<double>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, DrawingState> entry in states)
                {
                    if (entry.Value.MoveCount > 0)
                    {
                        prices.Add(entry.Value.StartPrice);
                        // Each moved record adds its start price, and adds its end price only when
                        // the two differ by more than 0.0001. A single-point drawing therefore
                        // adds one price.
                        if (Math.Abs(entry.Value.EndPrice - entry.Value.StartPrice) > 0.0001)
                            prices.Add(entry.Value.EndPrice);
                    }
                }
            }
            return prices;
        }

        /// <summary>
        /// Per-drawing record: the prices first seen, when the record was created, how many moves
        /// were counted, and the largest move in ticks.
        /// </summary>
        private struct DrawingState
        {
            public double StartPrice;
            public double EndPrice;
            public DateTime LastSeen;
            public int MoveCount;
            public double MaxMove;
        }
    }
}
