/*
 * Keeps a fixed-capacity rolling tape of per-bar entries in six parallel arrays. It turns finished
 * volume buckets into power-trade events and pending clusters into bar snapshots. It also renders
 * tape bars, price lines, labels and caption buttons through GDI+. Tape drawing batches filled
 * rectangles by ARGB colour: AddRect collects them while DrawTapeBar runs, and FillRects later
 * issues one FillRectangles call per colour. Most helpers take state structs by ref, so their
 * writes (right edge, gain and loss totals, level buffers, reset buckets) carry over to the
 * caller's next call. Settings readers pull typed JSON values with defaults, and label helpers map
 * resource strings to numeric kinds and sort codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TradingPlatform.BusinessLayer;
using App.Licensing;
using App.Planning;
using Contracts;
using Trading;

using Strings = global::Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        #region Fields

        /// <summary>
        /// These six arrays run in parallel: index i in each of them describes the same tape entry.
        /// Capacity is taken from _twDir.Length, and the entries are kept in order from oldest to
        /// newest.
        /// </summary>
        internal readonly sbyte[] _twDir;
        internal readonly int[] _twNetTk;
        internal readonly double[] tapeVolumes;
        internal readonly int[] _twSecs;
        internal readonly int[] _twEndAgo;
        internal readonly long[] tapeExtPoints;
        /// <summary>
        /// Number of filled entries at the front of the arrays. Slots at or beyond this index hold
        /// stale data.
        /// </summary>
        internal int _twCount;

        #endregion

        #region Tape

        /// <summary>
        /// Appends one entry. When the tape is full, it first shifts every array left by one to
        /// drop the oldest entry. With capacity 4 and count 4, entries 1..3 move to 0..2, the count
        /// drops to 3, and the new entry lands at index 3. Once full, each add costs time
        /// proportional to the capacity.
        /// </summary>
        private void AddTapeEntry(sbyte d, int net, double v, int secs, int endAgo, long ext)
        {
            if (_twCount == _twDir.Length)
            {
                Array.Copy(_twDir, 1, _twDir, 0, _twCount - 1);
                Array.Copy(_twNetTk, 1, _twNetTk, 0, _twCount - 1);
                Array.Copy(tapeVolumes, 1, tapeVolumes, 0, _twCount - 1);
                Array.Copy(_twSecs, 1, _twSecs, 0, _twCount - 1);
                Array.Copy(_twEndAgo, 1, _twEndAgo, 0, _twCount - 1);
                Array.Copy(tapeExtPoints, 1, tapeExtPoints, 0, _twCount - 1);
                _twCount--;
            }
            _twDir[_twCount] = d;
            _twNetTk[_twCount] = net;
            tapeVolumes[_twCount] = v;
            // The stored duration is at least 1, so a secs of 0 or less becomes 1.
            _twSecs[_twCount] = Math.Max(1, secs);
            _twEndAgo[_twCount] = endAgo;
            tapeExtPoints[_twCount] = ext;
            _twCount++;
        }

        /// <summary>
        /// Closes the current bucket. It snapshots the totals, resets the accumulator in the ref
        /// state, then runs the filters in order and publishes at most one event.
        /// </summary>
        private void ProcessTrade(ref VolumeProfileState state)
        {
            double total = state.TotalVolume;
            double buy = state.BuyTotalVolume;
            double sell = state.SellTotalVolume;
            double low = state.LowPrice;
            double high = state.HighPrice;
            double timeSum = state.WeightedTimeSum;
            long firstTicks = state.FirstTickTicks;

            // The reset happens before any early return, so the bucket starts empty for the next
            // trade whether or not an event is emitted. Low and High go back to opposite extremes
            // so the first price replaces both.
            state.WeightedTimeSum = 0d;
            state.SellTotalVolume = 0d;
            state.BuyTotalVolume = 0d;
            state.TotalVolume = 0d;
            state.LowPrice = double.MaxValue;
            state.HighPrice = double.MinValue;
            state.FirstTickTicks = 0L;

            // A bucket with no volume or no first-tick time yields nothing.
            if (total <= 0d || firstTicks == 0L) return;
            // No more events are produced once DetectedCount reaches BufferMaxTicks.
            if (!(state.DetectedCount < state.BufferMaxTicks)) return;
            if (total < state.MinTotalVolume) return;
            // The price span, in ticks, must not exceed MaxZoneHeightTicks. For example, low
            // 100.00 and high 100.50 with tick 0.25 give a span of 2.
            if ((high - low) / state.TickSize > state.MaxZoneHeightTicks) return;
            double delta = buy - sell;
            // ZoneBasePrice acts as the minimum imbalance ratio here. Buy 70 and sell 30 over
            // total 100 give 0.4, which is rejected if ZoneBasePrice is 0.5.
            if (Math.Abs(delta) / total < state.ZoneBasePrice) return;
            // The key combines the bucket start (CurrentBucketKey times FlushIntervalTicks), the
            // low price and the total. If Add reports the key as already present, the bucket is
            // dropped as a duplicate.
            if (!state.SeenDedupKeys.Add(PtTickDedupKey(new DateTime(state.CurrentBucketKey * state.FlushIntervalTicks, DateTimeKind.Utc), low, total))) return;

            // Event time is the first tick plus the volume-weighted mean offset in milliseconds.
            // For example, timeSum 5000 over total 100 places it 50 ms after the first tick.
            DateTime eventTime = new DateTime(firstTicks, DateTimeKind.Utc).AddMilliseconds(timeSum / total);
            long eventTicks = eventTime.Ticks;
            long window = state.FlushIntervalMs * TimeSpan.TicksPerMillisecond;

            // Lower-bound binary search for the first stored event at or after eventTicks minus
            // the window. It relies on EventTicks being in ascending order.
            int lo = 0;
            int hi = state.EventTicks.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (state.EventTicks[mid] < eventTicks - window) lo = mid + 1;
                else hi = mid;
            }
            // Walks the stored events within plus or minus one window of this one. Any whose
            // [EventPrices, EventHighPrices] range overlaps [low, high] suppresses the new event.
            for (int i = lo; i < state.EventTicks.Length && !(state.EventTicks[i] > eventTicks + window); i++)
            {
                if (state.EventHighPrices[i] >= low && state.EventPrices[i] <= high) return;
            }

            // Fields are filled by position, not by name: Total gets low, Minimum gets high,
            // Maximum gets the bucket volume, Delta4 gets buy plus sell, Ratio gets buy, Bias gets
            // sell, Strength gets delta, and Count gets the sign of delta. Any reader must use the
            // same mapping.
            PowerTradeEvent ev = new PowerTradeEvent
            {
                Time = eventTime,
                Total = low,
                Minimum = high,
                Maximum = total,
                Delta4 = buy + sell,
                Ratio = buy,
                Bias = sell,
                Strength = delta,
                Count = delta > 0d ? 1 : delta < 0d ? -1 : 0,
                Mode = ComputeAggressionTicks(low, high, state.TickSize)
            };
            // The add runs while holding _powerTradeLock.
            lock (_powerTradeLock)
            {
                TryAddPowerTradeEventLocked(ev, Symbol?.Name, false, false);
            }
            // Counts toward the BufferMaxTicks limit checked near the top of this method.
            state.DetectedCount++;
        }

        /// <summary>
        /// Emits a pending cluster as a BarSnapshot when it is complete, has an Index of at least 2
        /// and a Threshold of at least MinVolume. SideFilter 0 accepts either side, 1 accepts buys
        /// only and 2 accepts sells only. Direction is buy when Phase is positive.
        /// </summary>
        private static void FlushPendingEvent(ref AggressionBucketFilter filter, ref ClusterBuilder pending)
        {
            if (!pending.IsComplete) return;
            if (pending.Index >= 2 && pending.Threshold >= filter.MinVolume)
            {
                bool isBuy = pending.Phase > 0;
                bool accepted = filter.SideFilter == 0 || (filter.SideFilter == 1 && isBuy) || (filter.SideFilter == 2 && !isBuy);
                if (accepted)
                {
                    // The mapping is positional: IsFinal carries the buy flag, Open the threshold
                    // volume, TradeCount the index, High the ratio, Low the upper value and Close
                    // the lower value.
                    pending.Items.Add(new BarSnapshot
                    {
                        Time = pending.Time,
                        IsFinal = isBuy,
                        Open = pending.Threshold,
                        TradeCount = pending.Index,
                        High = pending.Ratio,
                        Low = pending.Upper,
                        Close = pending.Lower
                    });
                }
            }
            // Cleared whether the cluster was accepted or not, so the same cluster is never
            // flushed twice.
            pending.IsComplete = false;
        }

        /// <summary>
        /// Returns the fraction that DrawTapeBar multiplies by the available pane height to size a
        /// bar. The mode flags on tape choose how it is computed.
        /// </summary>
        private static double NormalizeTape(double av, ref FlagState2 tape)
        {
            // Colour-map mode takes precedence over the linear/curve choice.
            if (tape.ColorMap) return BsgTapeNorm(av - tape.ColorBase, tape.ColorRange);
            // Linear mode caps at 1. For example, av 50 over Normalizer 200 gives 0.25.
            return tape.LineMap ? Math.Min(1d, av / tape.Normalizer) : BsgTapeNorm(av, tape.Normalizer);
        }

        /// <summary>
        /// Groups rectangles by the colour's ARGB value, creating a list with capacity 256 the
        /// first time a colour appears. Colours with equal ARGB share one list, so FillRects paints
        /// them in a single call.
        /// </summary>
        internal static void AddRect(Dictionary<int, List<RectangleF>> d, Color c, float x, float y, float w, float h)
        {
            int key = c.ToArgb();
            if (!d.TryGetValue(key, out List<RectangleF> list))
            {
                list = new List<RectangleF>(256);
                d[key] = list;
            }
            list.Add(new RectangleF(x, y, w, h));
        }

        /// <summary>
        /// Issues one FillRectangles call per colour. Empty lists are skipped because GDI+ rejects
        /// an empty rectangle array. Paint order across colours follows dictionary enumeration,
        /// which is not guaranteed.
        /// </summary>
        private void FillRects(Dictionary<int, List<RectangleF>> d, ref ChartRenderState render)
        {
            foreach (KeyValuePair<int, List<RectangleF>> pair in d)
            {
                if (pair.Value.Count == 0) continue;
                render.Graphics.FillRectangles(FpBrush(Color.FromArgb(pair.Key)), pair.Value.ToArray());
            }
        }

        /// <summary>
        /// Queues the rectangles for one bar column: an optional volume backdrop, a coloured speed
        /// bar and a hot cap. layout.Height serves as the pane's top y and layout.Index as its
        /// pixel height, with 3 px held back from the bar length. Nothing is drawn until FillRects
        /// runs on the collected groups.
        /// </summary>
        private void DrawTapeBar(ref ChartRenderState render, ref FlagState2 tape, ref LevelLayout layout, ref BrushHolder brush, ref ProfileState bar)
        {
            // int.MinValue marks a bar with no column; a peak speed of zero or less also draws
            // nothing.
            if (bar.Column == int.MinValue || bar.PeakSpeed <= 0d) return;

            // The backdrop is scaled against volumeP95 and drawn in a translucent grey-blue.
            if (tape.Backdrop && volumeP95 > 0d && bar.PeakVolume > 0d)
            {
                float norm = (float)BsgTapeNorm(bar.PeakVolume, volumeP95);
                brush.Brush.Color = Color.FromArgb(110, 160, 178, 200);
                if (tape.Mirrored)
                {
                    // In mirrored mode the backdrop is centred on the pane's midline, with at
                    // least 1 px on each side.
                    float half = Math.Max(1f, norm * (layout.Index - 3f) * 0.5f);
                    AddRect(layout.Rows, brush.Brush.Color, bar.Column, layout.Height + layout.Index * 0.5f - half, 1f, half * 2f);
                }
                else
                {
                    // Otherwise the backdrop is anchored at the bottom. For example, Index 43 and
                    // norm 0.5 give a length of 20, growing up from y = Height + 42.
                    float len = Math.Max(1f, norm * (layout.Index - 3f));
                    AddRect(layout.Rows, brush.Brush.Color, bar.Column, layout.Height + layout.Index - 1f - len, 1f, len);
                }
            }

            // A positive per-bar Control overrides the tape-wide average.
            double average = bar.Control > 0d ? bar.Control : tape.Average;
            // Alpha runs from 75 to 180. For example, volume at half of average * HotMultiplier
            // gives 75 + 52 = 127.
            int alpha = 75 + (int)(Math.Min(1d, average > 0d ? bar.PeakSpeed / (average * tape.HotMultiplier) : 0d) * 105d);
            // Zero signed speed counts as up and takes the primary colour.
            bool up = bar.SignedSpeed >= 0d;
            Color baseColor = up ? render.PrimaryColor : render.SecondaryColor;
            brush.Brush.Color = Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
            // A bar is hot at the same point where alpha saturates at 180, that is once peak speed
            // reaches average times HotMultiplier.
            bool isBig = average > 0d && bar.PeakSpeed >= average * tape.HotMultiplier;

            if (tape.Mirrored)
            {
                float half = (layout.Index - 3f) * 0.5f;
                float mid = layout.Height + layout.Index * 0.5f;
                // Up bars grow upward from the midline and down bars grow downward, with a minimum
                // length of 1.5 px.
                float len = Math.Max(1.5f, (float)NormalizeTape(bar.PeakSpeed, ref tape) * half);
                AddRect(layout.Columns, brush.Brush.Color, bar.Column, up ? mid - len : mid, 1f, len);
                if (isBig)
                {
                    brush.Brush.Color = Color.FromArgb(250, 255, 150, 110);
                    // A 2 px cap sits just past the bar's growing end. It goes into the Cells
                    // group so it can be filled apart from the bars.
                    AddRect(layout.Cells, brush.Brush.Color, bar.Column, up ? mid - len - 2f : mid + len, 1f, 2f);
                }
            }
            else
            {
                // In bottom-anchored mode the minimum bar length is 2 px.
                float len = Math.Max(2f, (float)NormalizeTape(bar.PeakSpeed, ref tape) * (layout.Index - 3f));
                AddRect(layout.Columns, brush.Brush.Color, bar.Column, layout.Height + layout.Index - 1f - len, 1f, len);
                if (isBig)
                {
                    brush.Brush.Color = Color.FromArgb(250, 255, 150, 110);
                    // The cap sits 2 px above the bar's top edge.
                    AddRect(layout.Cells, brush.Brush.Color, bar.Column, layout.Height + layout.Index - 3f - len, 1f, 2f);
                }
            }
        }

        /// <summary>
        /// A segment ends at the next start. The last one ends at start + IntervalTk, or at EvTk
        /// when IntervalTk is 0. Any segment is then capped to IntervalTk. For example, starts 0 and 100
        /// with IntervalTk 30 make the first segment end at 30.
        /// </summary>
        private static long ComputeSegmentEnd(int i, ref LongSeriesState series)
        {
            long end = i + 1 < series.NBar
                ? series.BarTk[i + 1]
                : series.IntervalTk > 0L ? series.BarTk[i] + series.IntervalTk : series.EvTk;
            if (series.IntervalTk > 0L && end - series.BarTk[i] > series.IntervalTk) end = series.BarTk[i] + series.IntervalTk;
            return end;
        }

        #endregion

        #region Settings

        /// <summary>
        /// A missing property, or a non-number such as a string or null, returns dflt.
        /// </summary>
        private static double ReadDoubleProperty(string k, double dflt, ref JsonCursor cursor)
        {
            return cursor.Element.TryGetProperty(k, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : dflt;
        }

        private static int ReadIntProperty(string k, int dflt, ref JsonCursor cursor)
        {
            // A number that does not fit Int32, such as 2.5, makes GetInt32 throw instead of
            // returning dflt.
            return cursor.Element.TryGetProperty(k, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : dflt;
        }

        private static bool ReadBoolProperty(string k, ref JsonCursor cursor)
        {
            // Only a JSON true gives true. false, a missing property or the string "true" all give
            // false.
            return cursor.Element.TryGetProperty(k, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Only appends alert settings to batch.Series. The message is built from batch.Title, a
        /// separator resource and the tag, and the weight comes from batch.Scale.
        /// </summary>
        private static void QueueOrder(KeyLevelKind k, double price, string tag, ref ChartSeries batch)
        {
            List<AlertSettings> list = batch.Series;
            list.Add(new AlertSettings
            {
                Source = k,
                Title = Strings.awH(),
                Price = price,
                Message = batch.Title + Strings.t() + tag,
                Weight = batch.Scale
            });
        }

        internal static int[] ParseVersion(string s)
        {
            string[] parts = s.TrimStart('v', 'V').Split('.');
            int[] version = new int[3];
            for (int i = 0; i < 3 && i < parts.Length; i++) int.TryParse(parts[i].Trim(), out version[i]);
            return version;
        }

        /// <summary>
        /// Score from 0 to 3: 2 when LicenseChecks.IsUsable passes, plus 1 when the product code
        /// does not contain Strings.rm(), compared case-insensitively. A null product code is
        /// replaced by the default-name resource first.
        /// </summary>
        internal static int LicenseScore(TelvaVia.LicenseValidationResult x)
        {
            return (LicenseChecks.IsUsable(x) ? 2 : 0)
                + ((x.ProductCode ?? Strings.DefaultSymbolName()).IndexOf(Strings.rm(), StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0);
        }

        #endregion

        #region Labels

        /// <summary>
        /// Kind 7 always maps to 0. Other labels are compared by exact equality with resource
        /// strings into groups 1 to 3, and anything unmatched maps to 0.
        /// </summary>
        internal static int LabelKind(string lbl, int knd)
        {
            if (knd == 7) return 0;
            if (lbl == Strings.UW() || lbl == Strings.cT() || lbl == Strings.Uw() || lbl == Strings.UX()) return 1;
            if (lbl == Strings.Ux() || lbl == Strings.UY()) return 2;
            if (lbl == Strings.Uy() || lbl == Strings.bM()) return 3;
            return 0;
        }

        /// <summary>
        /// Each item adds 15 when its first element is 0 and 19 otherwise. For example, items
        /// starting with 0, 1 and 2 give 49, and an empty list gives 0.
        /// </summary>
        internal static int SumWidths(List<(int, string, bool, int, string)> cl)
        {
            int width = 0;
            foreach ((int, string, bool, int, string) item in cl) width += item.Item1 == 0 ? 15 : 19;
            return width;
        }

        /// <summary>
        /// Zero and NaN both fail the two comparisons and get the default-name string.
        /// </summary>
        internal static string SignLabel(double x)
        {
            return x > 0d ? Strings.Cl() : x < 0d ? Strings.aG() : Strings.DefaultSymbolName();
        }

        /// <summary>
        /// Checks run in order, so a label that matches an earlier prefix wins over later ones.
        /// Prefix tests are ordinal and case-sensitive, and the fallback 120 is the largest code
        /// returned.
        /// </summary>
        internal static int CategoryCode(string lab)
        {
            if (lab.StartsWith(Strings.Xl(), StringComparison.Ordinal)) return 60;
            else if (lab == Strings.Xm()) return 0;
            else if (lab == Strings.xf()) return 1;
            else if (lab == Strings.xc()) return 2;
            else if (lab == Strings.xd()) return 3;
            else if (lab == Strings.xe()) return 4;
            else if (lab.StartsWith(Strings.xY(), StringComparison.Ordinal)) return 50;
            else if (lab.StartsWith(Strings.awh(), StringComparison.Ordinal)) return 70;
            else if (lab.StartsWith(Strings.Xv(), StringComparison.Ordinal)) return 65;
            else if (lab.StartsWith(Strings.Xw(), StringComparison.Ordinal)) return 66;
            else if (lab.StartsWith(Strings.awI(), StringComparison.Ordinal)) return 80;
            else if (lab == Strings.Xy()) return 90;
            else if (lab == Strings.Xz()) return 100;
            else if (lab == Strings.xa()) return 110;
            else if (lab == Strings.Xs()) return 45;
            else if (lab == Strings.Xo()) return 46;
            else if (lab == Strings.Xp()) return 47;
            else if (lab == Strings.Xq()) return 48;
            else if (lab == Strings.Xr()) return 49;
            else return 120;
        }

        /// <summary>
        /// A newline is added only between lines, never before the first or after the last.
        /// </summary>
        private static void AppendLine2(string ln, ref TextBuilderState text)
        {
            if (text.Builder.Length > 0) text.Builder.Append('\n');
            text.Builder.Append(ln);
        }

        internal static string FormatSigned2(double v)
        {
            // The negative branch passes -v, so DlFmtN always receives a positive magnitude. Zero
            // and NaN give Strings.aF().
            return v > 0d ? Strings.Cl() + DlFmtN(v) : v < 0d ? Strings.aG() + DlFmtN(-v) : Strings.aF();
        }

        private static string FormatTime(long utcTk, ref TextBuilderState text)
        {
            // UTC ticks are converted to the machine's local time, then formatted with
            // text.Culture.
            DateTime local = new DateTime(utcTk, DateTimeKind.Utc).ToLocalTime();
            return local.ToString(Strings.DateTimeFormat(), text.Culture);
        }

        private static string FormatStart(long startTk, ref TextBuilderState text)
        {
            // Ticks of zero or less show the placeholder text instead of a time.
            return startTk > 0L ? Strings.YK() + FormatTime(startTk, ref text) : Strings.awi();
        }

        /// <summary>
        /// Measures the time elapsed from tk to clock.NowTicks. A tk of zero or less, or one later
        /// than now, returns a placeholder. For example, 3725 s falls in the last branch, giving 1
        /// hour and 2 minutes (3725 / 60 = 62, and 62 % 60 = 2).
        /// </summary>
        private static string FormatDuration(long tk, ref ClockStamp clock)
        {
            if (tk <= 0L || clock.NowTicks < tk) return Strings.t();
            long seconds = (clock.NowTicks - tk) / TimeSpan.TicksPerSecond;
            if (seconds < 60L) return seconds.ToString() + Strings.an();
            if (seconds < 3600L) return (seconds / 60L).ToString() + Strings.vq() + (seconds % 60L).ToString(Strings.Tt()) + Strings.an();
            return (seconds / 3600L).ToString() + Strings.Xd() + (seconds / 60L % 60L).ToString(Strings.Tt()) + Strings.aN();
        }

        /// <summary>
        /// Piecewise linear and continuous: 0 to 0.6 maps to 0 to 0.3, 0.6 to 1.6 maps to 0.3 to
        /// 0.7, and the rest reaches 1.0 at r = 6.0 and is capped there. For example, r = 1.0 gives
        /// 0.46 and r = 3.8 gives 0.85.
        /// </summary>
        internal static float ComputeAlpha(double r)
        {
            if (r <= 0d) return 0f;
            if (r <= 0.6) return (float)(r / 0.6 * 0.3);
            if (r <= 1.6) return (float)(0.3 + (r - 0.6) * 0.4);
            return (float)Math.Min(1d, 0.7 + (r - 1.6) / 4.4 * 0.3);
        }

        /// <summary>
        /// Values of 10 or more use one fixed format. Below 10, if v rounds to t1 or t2 at one
        /// decimal but differs from that target by more than 0.0005, v is rounded to hundredths on
        /// its own side of the target. For example, 1.46 with t1 = 1.5 floors to 1.46, while 1.5003
        /// falls through to the default format.
        /// </summary>
        internal static string FormatPrice(double v, double t1, double t2)
        {
            if (v >= 10d) return v.ToString(Strings.aF());
            double rounded = Math.Round(v, 1);
            double target = Math.Abs(rounded - t1) < 1e-09 ? t1 : Math.Abs(rounded - t2) < 1e-09 ? t2 : double.NaN;
            if (!double.IsNaN(target) && Math.Abs(v - target) > 0.0005)
            {
                // The 1e-09 nudges absorb floating error in v * 100 before Ceiling or Floor is
                // applied.
                double adjusted = v > target ? Math.Ceiling(v * 100d - 1e-09) / 100d : Math.Floor(v * 100d + 1e-09) / 100d;
                return adjusted.ToString(Strings.Db());
            }
            return v.ToString(Strings.ad());
        }

        private static bool ContainsIgnoreCase(string k, ref NameSearch search)
        {
            // Ordinal, case-insensitive substring test; an empty k matches any text.
            return search.Text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Linear map placing Minimum at Bottom and Minimum + Range at Bottom - Height. For
        /// example, with Bottom 400, Height 300, Minimum 100 and Range 50, the value 125 maps to
        /// 250. A Range of 0 yields a non-finite result.
        /// </summary>
        private static float PriceToY(double v, ref CvdLayout map)
        {
            return (float)(map.Bottom - (v - map.Minimum) / map.Range * map.Height);
        }

        /// <summary>
        /// Finds the column's left and right pixel edges measured from the right edge, then returns
        /// their centre clamped to Width - 1. For example, with bq = LastIndex, Step 1, Offset 0,
        /// ColumnWidth 5 and Right 100: left is 95, right is 99, and the centre is 97.5.
        /// </summary>
        private static float ComputeXCenter(int bq, ref GridLayout map)
        {
            long offset = (map.LastIndex - bq) * map.Step;
            float left = map.Right - 1 - (map.Offset - offset) * map.ColumnWidth - (map.ColumnWidth - 1);
            float right = map.Right - 1 - (map.Offset - (offset + map.Step - 1L)) * map.ColumnWidth;
            return Math.Min((float)(map.Width - 1), (left + right + 1f) * 0.5f);
        }

        /// <summary>
        /// Linear mode skips the converter and uses Offset + Scale * p, the same formula as
        /// ScaleToChart and ComputePixelY.
        /// </summary>
        private float GetChartY(double p, ref ChartConverterState painter)
        {
            return painter.UseLinear ? (float)(painter.Offset + painter.Scale * p) : (float)painter.Converter.GetChartY(p);
        }

        /// <summary>
        /// Places text inside [cx, cx + cw] with 2 px padding: 'r' aligns right, 'c' centres, and
        /// any other char aligns left. Empty text or a width of zero or less draws nothing, and
        /// text wider than cw is not clipped.
        /// </summary>
        private void DrawAlignedText(string t, float cx, float cw, char al, ref ChartConverterState painter, ref FontHolder font)
        {
            if (string.IsNullOrEmpty(t) || cw <= 0f) return;
            float width = painter.Graphics.MeasureString(t, font.Font).Width;
            float x;
            switch (al)
            {
                case 'r':
                    x = cx + cw - width - 2f;
                    break;
                case 'c':
                    x = cx + (cw - width) / 2f;
                    break;
                default:
                    x = cx + 2f;
                    break;
            }
            painter.Graphics.DrawString(t, font.Font, FpBrush(OvTextMuted), x, font.Y);
        }

        private static void AddLevel(double px, string tag, int kind, ref ScaleState scale, ref LevelBuffer levels)
        {
            // NaN and the double extremes used as unset markers are ignored. Otherwise a price
            // such as 100.25 with scale.A of 0.25 is stored as 401.
            if (double.IsNaN(px) || px == double.MinValue || px == double.MaxValue) return;
            // The price is stored as a rounded tick count. A, ewk and ewl stay
            // index-aligned.
            levels.A.Add((long)Math.Round(px / scale.A));
            levels.ewk.Add(tag);
            levels.ewl.Add(kind);
        }

        /// <summary>
        /// Buttons are laid out right to left: each call moves state.RightEdge left by Pad, so the
        /// order of calls sets the on-screen order. A hovered close button gets a red fill, and
        /// other hovered buttons get a faint tint of the title colour.
        /// </summary>
        private static void DrawButton(int act, string glyph, string fallback, string tip, bool close, ref CaptionPaintState state)
        {
            state.RightEdge = state.RightEdge - state.Pad;
            Rectangle rect = new Rectangle(state.RightEdge, state.Bounds.Top, state.Pad, state.TitleHeight);
            bool hot = state.Form.hoveredKind == act;
            if (hot)
            {
                Color fill = close ? Color.FromArgb(232, 17, 35) : Color.FromArgb(40, state.TitleColor.R, state.TitleColor.G, state.TitleColor.B);
                state.Graphics.FillRectangle(state.Form.GetSolidBrush(fill), rect);
            }
            // Uses the glyph when a small font exists, otherwise the fallback text in the title
            // font.
            string text = state.SmallFont != null ? glyph : fallback;
            Font font = state.SmallFont ?? state.TitleFont;
            SizeF size = state.Graphics.MeasureString(text, font);
            Color textColor = hot ? (close ? Color.White : state.TitleColor) : state.SubColor;
            state.Graphics.DrawString(text, font, state.Form.GetSolidBrush(textColor),
                rect.X + (rect.Width - size.Width) / 2f + 1f,
                rect.Y + (rect.Height - size.Height) / 2f + 1f);
            // The hit rectangle is stored shifted up by Bounds.Height from the drawn one. The
            // tooltip in levelTexts is keyed by act, so a later call with the same act overwrites
            // it.
            state.Form.rowHitAreas.Add((new Rectangle(rect.X, rect.Y - state.Bounds.Height, rect.Width, rect.Height), act));
            state.Form.levelTexts[act] = tip;
        }

        private static bool HasSpace(float need, ref FontMetricsState metrics)
        {
            // True while the remaining eze minus need stays at or above Minimum.
            return metrics.eze - need >= metrics.Minimum;
        }

        /// <summary>
        /// Positive differences add to Gain and negative ones add their magnitude to Loss. For
        /// example, a0 10 and p0 12 add 2 to Loss, and a zero difference adds 0 to Loss.
        /// </summary>
        private static void Accumulate(double a0, double p0, ref PairState pair)
        {
            double diff = a0 - p0;
            if (diff > 0d) pair.Gain = pair.Gain + diff;
            else pair.Loss = pair.Loss - diff;
        }

        /// <summary>
        /// Right-aligns the text so it ends 2 px past right. It is skipped entirely if it would
        /// start left of left - 3.
        /// </summary>
        private static void DrawRightText(string t, float right, float left, ref TapeDrawState tape, ref BrushHolder2 brush)
        {
            float width = tape.A.MeasureString(t, tape.ezk).Width;
            float x = right - width + 2f;
            if (x >= left - 3f) tape.A.DrawString(t, tape.ezk, brush.A, x, tape.ezl);
        }

        /// <summary>
        /// Unselected tabs are hidden when bh is less than the tab height plus 2. The selected tab
        /// gets a 2.5 px accent bar, text indented 6.5 px instead of 3, and alpha 245 instead of
        /// 88.
        /// </summary>
        private void DrawModeTab(string t, float ty, int bi, Color c, float bh, ref DrawContext ctx, ref FloatHolder box, ref TapeGaugeLayout tab)
        {
            bool selected = tab.SelectedIndex == bi;
            if (!selected && bh < tab.TabHeight + 2f) return;
            Color color = selected ? c : OvTextMuted;
            if (selected) ctx.A.FillRectangle(FpBrush(Color.FromArgb(210, c.R, c.G, c.B)), box.A + 1.5f, ty + 1f, 2.5f, tab.TabHeight - 2f);
            ctx.A.DrawString(t, tab.Font, FpBrush(Color.FromArgb(selected ? 245 : 88, color.R, color.G, color.B)), box.A + (selected ? 6.5f : 3f), ty);
        }

        private static double ScaleToChart(double pr, ref ChartConverterState conv)
        {
            return conv.UseLinear ? conv.Offset + conv.Scale * pr : conv.Converter.GetChartY(pr);
        }

        /// <summary>
        /// If measuring throws, it estimates 7 px per character, so 10 characters give 70.
        /// </summary>
        private static float MeasureWidth(string t, ref ChartRenderState graphics, ref FontHolder font)
        {
            try
            {
                return graphics.Graphics.MeasureString(t, font.Font).Width;
            }
            catch
            {
                return t.Length * 7f;
            }
        }

        private static float ComputePixelY(double p, ref ChartConverterState conv)
        {
            return conv.UseLinear ? (float)(conv.Offset + conv.Scale * p) : (float)conv.Converter.GetChartY(p);
        }

        /// <summary>
        /// Sums volumes per price key into map.A. A null position or null levels leaves the map
        /// unchanged.
        /// </summary>
        private static void MergeLevels(global::Model.PositionState p, ref ProfileLevelMap map)
        {
            if (p?.Levels == null) return;
            foreach (KeyValuePair<double, double> level in p.Levels)
            {
                if (map.A.ContainsKey(level.Key)) map.A[level.Key] += level.Value;
                else map.A[level.Key] = level.Value;
            }
        }

        /// <summary>
        /// Pushes edge.X to 6 px right of the rectangle when edge.Y lies within its vertical span
        /// plus 10 px. It never moves X left, and an empty rectangle is ignored.
        /// </summary>
        private static void ExtendRightEdge(Rectangle br, ref SizedFloatState edge)
        {
            if (br.IsEmpty) return;
            if (edge.Y >= br.Top - 10f && edge.Y <= br.Bottom + 10f) edge.X = Math.Max(edge.X, br.Right + 6f);
        }

        /// <summary>
        /// A conversion that throws or gives a non-finite x returns NaN, which callers test for
        /// with IsNaN.
        /// </summary>
        private static float ChartXOf(DateTime u, ref ChartContext chart)
        {
            try
            {
                double x = chart.Converter.GetChartX(u);
                if (double.IsNaN(x) || double.IsInfinity(x)) return float.NaN;
                return (float)x;
            }
            catch
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Same NaN convention as ChartXOf, applied to prices.
        /// </summary>
        private float PriceY(double p, ref ExtendedLevelsContext ctx)
        {
            try
            {
                return (float)RpPriceToChartY(ctx.Converter, p);
            }
            catch
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Draws one horizontal level line with an optional band and label. It is skipped when y is
        /// NaN or more than 40 px outside the clip.
        /// </summary>
        private void DrawPriceLine(double price, Color col, bool dashed, string tag, ref ExtendedLevelsContext ctx)
        {
            float y = PriceY(price, ref ctx);
            if (float.IsNaN(y) || y < ctx.Clip.Top - 40 || y > ctx.Clip.Bottom + 40) return;

            // The band is drawn only for solid lines on the current context, with ShowBand on and
            // a positive half-width. Bands thinner than 1 px are skipped.
            if (ctx.Config.ShowBand() && ctx.BandHalfWidth > 0d && !dashed && ctx.IsCurrent)
            {
                float yUp = PriceY(price + ctx.BandHalfWidth, ref ctx);
                float yDown = PriceY(price - ctx.BandHalfWidth, ref ctx);
                if (!float.IsNaN(yUp) && !float.IsNaN(yDown))
                {
                    float top = Math.Min(yUp, yDown);
                    float height = Math.Abs(yUp - yDown);
                    if (height >= 1f)
                    {
                        ctx.Graphics.FillRectangle(FpBrush(Color.FromArgb(70, col)), ctx.LeftX, top, ctx.RightX - ctx.LeftX, height);
                        Pen edgePen = FpPen(Color.FromArgb(150, col), 1f, DashStyle.Dot);
                        ctx.Graphics.DrawLine(edgePen, ctx.LeftX, top, ctx.RightX, top);
                        ctx.Graphics.DrawLine(edgePen, ctx.LeftX, top + height, ctx.RightX, top + height);
                    }
                }
            }

            DashStyle style = ctx.IsCurrent
                ? (dashed ? DashStyle.Dash : DashStyle.Solid)
                : (dashed ? DashStyle.DashDot : DashStyle.Dash);
            // Integer math scales alpha by ctx.Alpha / 255. For example, a solid line with Alpha
            // 128 gets 235 * 128 / 255 = 117.
            Pen pen = FpPen(Color.FromArgb((dashed ? 190 : 235) * ctx.Alpha / 255, col),
                ctx.IsCurrent ? (dashed ? 1.2f : 1.6f) : (dashed ? 1f : 1.2f), style);
            ctx.Graphics.DrawLine(pen, ctx.LeftX, y, ctx.RightX, y);

            if (ctx.Config.ShowLabels)
            {
                string label = tag + Strings.cA() + DecimalFormatter.FormatRounded(price, ctx.Profile.TickSize);
                Font font = OvFont(false, 7.5f, true, false);
                SizeF size = FpMeasure(ctx.Graphics, label, font);
                float lx = ctx.LabelRightX - size.Width - 4f;
                float ly = y - size.Height - 2f;
                // The label sits above the line and flips below it when it would cross the clip
                // top. OvLabelLeftOfChips may then move it left.
                if (ly < ctx.Clip.Top) ly = y + 2f;
                lx = OvLabelLeftOfChips(lx, ly, size.Width, size.Height);
                ctx.Graphics.FillRectangle(FpBrush(Color.FromArgb(170, 12, 18, 26)), lx - 3f, ly, size.Width + 6f, size.Height);
                ctx.Graphics.DrawString(label, font, FpBrush(Color.FromArgb(245 * ctx.Alpha / 255, col)), lx, ly);
            }
        }

        #endregion

        #region Inner types

        /// <summary>
        /// Collects name and value pairs and renders them as a plain-text report.
        /// </summary>
        private sealed class AlertCard
        {
            public string Header;
            public string Footer;
            public string Note;
            public int AccentColor = 3447003;
            /// <summary>
            /// Defaults to the UTC time the card was created. BuildReport formats it with the
            /// invariant culture.
            /// </summary>
            public DateTime Timestamp = DateTime.UtcNow;
            public readonly List<(string, string)> Entries = new List<(string, string)>();

            public void AddPair(string name, string value)
            {
                // Pairs with an empty or null name or value are dropped silently.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value)) Entries.Add((name, value));
            }

            /// <summary>
            /// Output is the header and a blank line, one line per entry, a blank line if there are
            /// any entries, the optional note, a timestamp line, then source and footer with no
            /// trailing newline.
            /// </summary>
            public string BuildReport(string source)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(Header).Append('\n').Append('\n');
                foreach ((string, string) entry in Entries) sb.Append(entry.Item1).Append(Strings.DF()).Append(entry.Item2).Append('\n');
                if (Entries.Count > 0) sb.Append('\n');
                if (!string.IsNullOrEmpty(Note)) sb.Append(Strings.awu()).Append(Note).Append('\n');
                sb.Append(Strings.awV()).Append(Timestamp.ToString(Strings.bT(), CultureInfo.InvariantCulture)).Append('\n');
                sb.Append(Strings.awv()).Append(source).Append(Strings.I()).Append(Footer);
                return sb.ToString();
            }
        }

        public readonly struct MarkerInfo
        {
            public readonly bool IsActive;
            public readonly int Major;
            public readonly int Minor;
            public readonly string Tag;
            public readonly string Caption;

            public MarkerInfo(bool isActive, int major, int minor, string tag, string caption)
            {
                IsActive = isActive;
                Major = major;
                Minor = minor;
                Tag = tag;
                Caption = caption;
            }
        }

        public readonly struct PriceSample
        {
            public readonly DateTime Time;
            public readonly double Open;
            public readonly double High;
            public readonly double Close2;
            public readonly double Low;
            public readonly double Volume;

            /// <summary>
            /// Parameter order is time, open, high, close, low, volume; the close value is stored
            /// in Close2.
            /// </summary>
            public PriceSample(DateTime time, double open, double high, double close, double low, double volume)
            {
                Time = time;
                Open = open;
                High = high;
                Close2 = close;
                Low = low;
                Volume = volume;
            }
        }

        private sealed partial class BacktestDiagnostics
        {
            /// <summary>
            /// These fields back the properties below under different names; for example, isDirty
            /// holds PreferLivePreview.
            /// </summary>
            private bool isDirty;
            private int pendingCount;
            private int retryCount;
            private bool isReady;
            private bool isClosed;

            public string Text
            {
                get => text;
                set => text = value;
            }

            // The export-eligibility diagnostics, over the same fields.
            public string Reason { get => summary; set => summary = value; }
            /// <summary>
            /// Each accessor reads or writes its field directly, with no checks.
            /// </summary>
            public bool PreferLivePreview { get => isDirty; set => isDirty = value; }
            public int PreviewRichness { get => pendingCount; set => pendingCount = value; }
            public int SignalRichness { get => retryCount; set => retryCount = value; }
            public string RuntimeState { get => status; set => status = value; }
            public bool HasPreviewSnapshot { get => isReady; set => isReady = value; }
            public string PreviewAnchorComment { get => detail; set => detail = value; }
            public bool RuntimeHasPreviewAnchor { get => isClosed; set => isClosed = value; }
        }

        #endregion
    }
}
