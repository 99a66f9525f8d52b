/*
 * Keeps a per-band record of visual signal lines and draws them onto the chart, together with
 * signal labels, backtest trade exits and bar-position helpers. RegisterVisualSignalLine creates a
 * line from a signal snapshot. ReplaceBandActiveVisualLine and MarkOppositeActiveLinesAsFailed
 * demote earlier lines to historical or failed, UpdateVisualSignalLineStates retires lines past
 * expiry, and TrimVisualSignalHistory caps the list; all four share signalEngine's Fills list and
 * its Positions map of the active line per band. Drawing reads a render snapshot whose lines are
 * already split by state, styles each line through BuildVisualLinePen, and places it with
 * GetBarCenterX, which turns absolute bar indices into bar times and pixel centres. The remaining
 * static helpers map regimes, bands and presets to colours and short label text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
    {
        /// <summary>
        /// Needs UseVisualStateSplit as well, because DrawVisualSignalLines returns early unless
        /// both are on.
        /// </summary>
        [InputParameter("Show signal lines", 702)]
        public bool ShowSignalLines = false;

        /// <summary>
        /// Master switch for the line state machine: registration, failing, expiry and drawing all
        /// return early when it is off, and the band status text falls back to a fixed marker.
        /// </summary>
        [InputParameter("Use visual state split for signal lines", 54)]
        public bool UseVisualStateSplit = false;

        /// <summary>
        /// Alpha of historical lines before age fading; BuildVisualLinePen clamps it to 10–100.
        /// </summary>
        [InputParameter("Historical line opacity %", 55, 10, 100, 5, 0)]
        public int HistoricalLineOpacityPercent = 40;

        /// <summary>
        /// Alpha of the dotted failed lines; BuildVisualLinePen clamps it to 5–100.
        /// </summary>
        [InputParameter("Failed line opacity %", 56, 5, 100, 5, 0)]
        public int FailedLineOpacityPercent = 20;

        /// <summary>
        /// Cap on the number of lines kept in history; TrimVisualSignalHistory treats any value
        /// below 20 as 20.
        /// </summary>
        [InputParameter("Max visual signal history", 57, 20, 1000, 10, 0)]
        public int MaxVisualSignalHistory = 250;

        /// <summary>
        /// Adds the FAILED badge to lines drawn in the Failed pass.
        /// </summary>
        [InputParameter("Show failed line tag", 704)]
        public bool ShowFailedLineTag = true;

        /// <summary>
        /// Number of bars over which a historical line fades from its base alpha to its fully faded
        /// alpha; values below 4 are raised to 4.
        /// </summary>
        [InputParameter("Historical extra fade bars", 59, 4, 200, 1, 0)]
        public int HistoricalExtraFadeBars = 24;

        /// <summary>
        /// Appends score and age in bars to the active band status text.
        /// </summary>
        [InputParameter("Show active band score/age", 706)]
        public bool ShowActiveBandScoreAge = false;

        /// <summary>
        /// Signal history keyed by id, one of the two snapshot sources for backtests. Its OrdersById
        /// dictionary is the snapshot store, keyed by absolute bar index, used by both trimming and
        /// history building.
        /// </summary>
        private readonly Trading.StrategyContext signalEngine = new Trading.StrategyContext();

        /// <summary>
        /// Returns the Y for a strong-failure label, moving it away from collisions in fixed pixel
        /// steps. It first tries up to maxSteps positions on the label's side away from the signal,
        /// then the same number on the other side. If every candidate collides, it takes the
        /// farthest first-side position clamped to the chart. Example: base 100, signal 120, step 8
        /// and three steps try 92, 84 and 76, then 108, 116 and 124, and fall back to 76 clamped.
        /// </summary>
        private int ResolveStrongFailureLabelYWithCollisionAvoidance(
            Graphics g,
            IChartWindow chartWindow,
            Rectangle chartRect,
            App.Planning.IndicatorState s,
            int xCenter,
            int baseYLabel,
            int ySignal,
            int barPixelWidth)
        {
            // Only a strong failure in a failure regime with Strong strength is moved; every other
            // state, and null, keeps the base position.
            if (s == null || !s.IsStrongFailure || !IsFailureRegime(s.Regime) || s.Strength != Model.SignalStrength.Strong)
                return baseYLabel;

            var baseBounds = GetSignalLabelBounds(g, s, xCenter, baseYLabel);
            bool baseCollides = DoesStrongFailureLabelCollide(
                g,
                chartWindow,
                chartRect,
                s,
                baseBounds,
                xCenter,
                ySignal,
                barPixelWidth);

            if (!baseCollides)
                return baseYLabel;

            int step = GetStrongFailureLabelCollisionStepPixels(chartWindow, s);
            // At least one step is tried, even when the state allows zero or fewer.
            int maxSteps = Math.Max(1, s.MaxLabelCollisionSteps);

            // Screen Y grows downward. A label at or above the signal (smaller Y) is therefore
            // pushed further up first, and a label below it further down, so the first attempts
            // stay clear of the signal mark.
            int sideA = baseYLabel <= ySignal ? -1 : 1;
            int sideB = -sideA;

            for (int i = 1; i <= maxSteps; i++)
            {
                int candidateY = baseYLabel + (sideA * step * i);
                var candidateBounds = GetSignalLabelBounds(g, s, xCenter, candidateY);

                bool candidateCollides = DoesStrongFailureLabelCollide(
                    g,
                    chartWindow,
                    chartRect,
                    s,
                    candidateBounds,
                    xCenter,
                    ySignal,
                    barPixelWidth);

                if (!candidateCollides)
                    return candidateY;
            }

            // The second pass moves toward the signal and past it.
            for (int i = 1; i <= maxSteps; i++)
            {
                int candidateY = baseYLabel + (sideB * step * i);
                var candidateBounds = GetSignalLabelBounds(g, s, xCenter, candidateY);

                bool candidateCollides = DoesStrongFailureLabelCollide(
                    g,
                    chartWindow,
                    chartRect,
                    s,
                    candidateBounds,
                    xCenter,
                    ySignal,
                    barPixelWidth);

                if (!candidateCollides)
                    return candidateY;
            }

            // When every candidate collides, the farthest first-side spot is used; clamping keeps
            // it inside chartRect, though it may still overlap.
            int fallbackY = baseYLabel + (sideA * step * maxSteps);
            return ClampSignalLabelYToChart(g, chartRect, s, xCenter, fallbackY);
        }

        /// <summary>
        /// Adds a line for a signal snapshot to the history and makes it the active line of its
        /// band. Nothing is recorded when the split is off, the snapshot is null, or the snapshot
        /// carries no signal, a zero direction or None strength.
        /// </summary>
        private void RegisterVisualSignalLine(App.Planning.IndicatorState snapshot)
        {
            if (!UseVisualStateSplit || snapshot == null)
                return;

            if (!snapshot.HasSignal || snapshot.SignalDirection == 0 || snapshot.Strength == Model.SignalStrength.None)
                return;

            // Version is post-incremented, so this line takes the current value as its id.
            // ReplaceBandActiveVisualLine, UpdateVisualSignalLineStates and
            // TrimVisualSignalHistory compare these ids to tell whether a line is still its band's
            // active one.
            var line = new App.Planning.Zone
            {
                Id = signalEngine.Version++,
                StartAbsIndex = snapshot.AbsIndex,
                StartTime = snapshot.BarTime,
                ExpiryAbsIndex = snapshot.ExpiryAbsIndex,
                Price = snapshot.SignalPrice,
                Band = snapshot.Band,
                Regime = snapshot.Regime,
                Strength = snapshot.Strength,
                Direction = snapshot.SignalDirection,
                Score = snapshot.Score,
                PresetName = snapshot.PresetName,
                State = Model.LineState.Active,
                IsFailed = false,
                StateAbsIndex = snapshot.AbsIndex
            };

            // The band's previous line must be demoted before this one takes its slot. The older
            // line keeps its place in Fills; only its state changes.
            ReplaceBandActiveVisualLine(line);
            signalEngine.Fills.Add(line);
            // Trimming after the add can drop the oldest entries, and it clears a band slot only
            // when the trimmed line is the one in that slot.
            TrimVisualSignalHistory();
        }

        /// <summary>
        /// Puts newLine in its band's Positions slot and settles the line it displaces. A displaced
        /// line with the same direction becomes Historical, and one with the opposite direction
        /// becomes Failed; both are stamped with the new line's start bar. The displaced object is
        /// the same instance held in Fills, so the change shows in the history too. A line with the
        /// same id as the current one is only reasserted as Active.
        /// </summary>
        private void ReplaceBandActiveVisualLine(App.Planning.Zone newLine)
        {
            if (signalEngine.Positions.TryGetValue(newLine.Band, out App.Planning.Zone existing) &&
                existing != null &&
                existing.Id != newLine.Id)
            {
                if (existing.Direction == newLine.Direction)
                {
                    existing.State = Model.LineState.Historical;
                    existing.StateAbsIndex = newLine.StartAbsIndex;
                }
                else
                {
                    existing.State = Model.LineState.Failed;
                    existing.IsFailed = true;
                    existing.StateAbsIndex = newLine.StartAbsIndex;
                }
            }

            newLine.State = Model.LineState.Active;
            newLine.StateAbsIndex = newLine.StartAbsIndex;
            signalEngine.Positions[newLine.Band] = newLine;
        }

        /// <summary>
        /// Fails every active line, in any band, whose direction is exactly the negation of
        /// newDirection. Each one is stamped with the current bar and dropped from Positions, so
        /// its band has no active line until a new one is registered. Example: newDirection 1 fails
        /// lines with direction -1 and leaves lines with direction 1 active.
        /// </summary>
        private void MarkOppositeActiveLinesAsFailed(int newDirection, int currentAbsIndex)
        {
            if (!UseVisualStateSplit || newDirection == 0 || signalEngine.Positions.Count == 0)
                return;

            // Keys are collected first because removing from Positions while enumerating it would
            // make the enumerator throw.
            var removeKeys = new List<Model.SignalBand>();

            foreach (var kv in signalEngine.Positions)
            {
                App.Planning.Zone line = kv.Value;
                if (line == null || line.Direction != -newDirection)
                    continue;

                line.State = Model.LineState.Failed;
                line.IsFailed = true;
                line.StateAbsIndex = currentAbsIndex;
                removeKeys.Add(kv.Key);
            }

            for (int i = 0; i < removeKeys.Count; i++)
                signalEngine.Positions.Remove(removeKeys[i]);
        }

        /// <summary>
        /// Moves active lines whose expiry bar lies strictly before currentAbsIndex to Historical
        /// and frees their band slot. Example: a line with expiry 50 stays active at bar 50 and
        /// turns historical at bar 51. Lines already Historical or Failed are left alone, so their
        /// StateAbsIndex keeps the bar of their first transition.
        /// </summary>
        private void UpdateVisualSignalLineStates(int currentAbsIndex)
        {
            if (!UseVisualStateSplit || signalEngine.Fills.Count == 0)
                return;

            // Allocated only when a band slot actually needs clearing.
            List<Model.SignalBand> removeActiveBands = null;

            for (int i = 0; i < signalEngine.Fills.Count; i++)
            {
                App.Planning.Zone line = signalEngine.Fills[i];
                if (line == null)
                    continue;

                if (currentAbsIndex <= line.ExpiryAbsIndex)
                    continue;

                if (line.State != Model.LineState.Active)
                    continue;

                line.State = Model.LineState.Historical;
                line.StateAbsIndex = currentAbsIndex;

                // The slot is freed only when it still holds this very line; a newer line in the
                // same band keeps its slot.
                if (signalEngine.Positions.TryGetValue(line.Band, out App.Planning.Zone current) &&
                    current != null &&
                    current.Id == line.Id)
                {
                    if (removeActiveBands == null)
                        removeActiveBands = new List<Model.SignalBand>();

                    removeActiveBands.Add(line.Band);
                }
            }

            if (removeActiveBands != null)
            {
                for (int i = 0; i < removeActiveBands.Count; i++)
                    signalEngine.Positions.Remove(removeActiveBands[i]);
            }
        }

        /// <summary>
        /// Keeps Fills at or below MaxVisualSignalHistory entries, with a floor of 20, by removing
        /// the oldest entries from the front. Example: 260 lines with a limit of 250 removes the
        /// first 10.
        /// </summary>
        private void TrimVisualSignalHistory()
        {
            int max = Math.Max(20, MaxVisualSignalHistory);
            if (signalEngine.Fills.Count <= max)
                return;

            int removeCount = signalEngine.Fills.Count - max;

            // A trimmed line that is still its band's active line is also removed from Positions,
            // so the map does not keep a line that has left the history.
            for (int i = 0; i < removeCount; i++)
            {
                App.Planning.Zone line = signalEngine.Fills[i];
                if (line == null)
                    continue;

                if (signalEngine.Positions.TryGetValue(line.Band, out App.Planning.Zone current) && current != null && current.Id == line.Id)
                    signalEngine.Positions.Remove(line.Band);
            }

            signalEngine.Fills.RemoveRange(0, removeCount);
        }

        /// <summary>
        /// Draws from the render snapshot rather than from signalEngine, and needs both the split
        /// and ShowSignalLines to be on.
        /// </summary>
        private void DrawVisualSignalLines(Graphics g, IChartWindow chartWindow, Model.StrategyContext renderSnapshot)
        {
            if (!UseVisualStateSplit || !ShowSignalLines || renderSnapshot == null)
                return;

            // Historical lines are drawn first and active lines last, so where lines overlap the
            // active ones are painted over the faded and failed ones.
            DrawVisualSignalLinesByState(g, chartWindow, renderSnapshot.HistoricalLines, Model.LineState.Historical, renderSnapshot.LatestProcessedAbsIndex);
            DrawVisualSignalLinesByState(g, chartWindow, renderSnapshot.FailedLines, Model.LineState.Failed, renderSnapshot.LatestProcessedAbsIndex);
            DrawVisualSignalLinesByState(g, chartWindow, renderSnapshot.ActiveLines, Model.LineState.Active, renderSnapshot.LatestProcessedAbsIndex);
        }

        /// <summary>
        /// Draws each line horizontally at its price, from the centre of its start bar to the
        /// centre of its expiry bar, with expiry capped at the last loaded bar.
        /// </summary>
        private void DrawVisualSignalLinesByState(Graphics g, IChartWindow chartWindow, List<App.Planning.Zone> lines, Model.LineState state, int latestProcessedAbsIndex)
        {
            if (lines == null || lines.Count == 0)
                return;

            var converter = chartWindow.CoordinatesConverter;
            // Bar width comes from the chart, is 6 when no chart is set, and is never below 4; it
            // sets the minimum stub length.
            int barWidth = Math.Max(CurrentChart?.BarsWidth ?? 6, 4);

            foreach (App.Planning.Zone line in lines)
            {
                int xCenter = GetBarCenterX(chartWindow, line);
                int yPrice = (int)Math.Round(converter.GetChartY(line.Price));
                int endX = GetBarCenterX(chartWindow, Math.Min(line.ExpiryAbsIndex, Count - 1), GetTimeByAbsIndex(Math.Min(line.ExpiryAbsIndex, Count - 1)));
                // When the end is at or left of the start, for example a line starting on the last
                // loaded bar whose capped expiry is that same bar, a stub of at least 10 pixels or
                // two bar widths keeps the line visible. With a bar width of 8 the stub is 16
                // pixels.
                if (endX <= xCenter)
                    endX = xCenter + Math.Max(10, barWidth * 2);

                // A pen is built for each line and disposed right after its single draw.
                using (Pen pen = BuildVisualLinePen(line, latestProcessedAbsIndex))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(pen, xCenter, yPrice, endX, yPrice);
                }

                // Only the Failed pass adds the tag, which sits near the line's right end.
                if (state == Model.LineState.Failed)
                    DrawFailedLineTag(g, xCenter, endX, yPrice);
            }
        }

        /// <summary>
        /// The last processed bar is one before signalEngine.BarIndex, floored at 0, so a BarIndex
        /// of 0 or 1 both give 0.
        /// </summary>
        private int GetLatestProcessedAbsIndex()
        {
            return Math.Max(0, signalEngine.BarIndex - 1);
        }

        /// <summary>
        /// Chooses width, alpha and dash style by line state. Active lines use the full signal
        /// colour, 2.6 pixels wide for Strong and 1.6 otherwise. Historical lines fade with age,
        /// and any other state is drawn as a dotted grey line. The caller owns and disposes the
        /// returned pen.
        /// </summary>
        private Pen BuildVisualLinePen(App.Planning.Zone line, int latestProcessedAbsIndex)
        {
            Color baseColor = GetSignalColor(line.PresetName, line.Regime, line.Strength);

            int latestAbs = Math.Max(0, latestProcessedAbsIndex);

            if (line.State == Model.LineState.Active)
            {
                return new Pen(baseColor, line.Strength == Model.SignalStrength.Strong ? 2.6f : 1.6f);
            }

            if (line.State == Model.LineState.Historical)
            {
                // The opacity percent is clamped to 10–100 and scaled to 0–255 with integer maths:
                // 40% gives 40*255/100 = 102.
                int alpha = Math.Max(10, Math.Min(100, HistoricalLineOpacityPercent)) * 255 / 100;
                int fadeWindow = Math.Max(4, HistoricalExtraFadeBars);
                // Age counts from the later of the state change and the start bar. A line that has
                // just turned historical starts at full historical alpha and fades over fadeWindow
                // bars, after which ageT stays at 1.
                int aged = Math.Max(0, latestAbs - Math.Max(line.StateAbsIndex, line.StartAbsIndex));
                double ageT = Math.Min(1d, aged / (double)fadeWindow);
                // PhaseTransitionBigTradeBiasThreshold sets the fade depth: at full age alpha is
                // scaled by one minus that value, and halfway through by one minus half of it.
                double multiplier = 1d - (ageT * PhaseTransitionBigTradeBiasThreshold);
                // Alpha is floored at 8, so old lines stay faintly visible.
                int adjustedAlpha = Math.Max(8, (int)Math.Round(alpha * multiplier));
                Color color = Color.FromArgb(adjustedAlpha, baseColor.R, baseColor.G, baseColor.B);
                return new Pen(color, 1.1f);
            }

            // Failed opacity is clamped to 5–100; the default 20% gives alpha 51, in a fixed grey
            // whatever the regime.
            int failedAlpha = Math.Max(5, Math.Min(100, FailedLineOpacityPercent)) * 255 / 100;
            Color failedColor = Color.FromArgb(failedAlpha, 180, 180, 180);
            Pen pen = new Pen(failedColor, 1f);
            pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
            return pen;
        }

        /// <summary>
        /// Draws a small rounded FAILED badge, vertically centred on the line near its right end,
        /// unless ShowFailedLineTag is off.
        /// </summary>
        private void DrawFailedLineTag(Graphics g, int x1, int x2, int y)
        {
            if (!ShowFailedLineTag)
                return;

            string text = "FAILED";
            using (Font font = new Font("Segoe UI", 7f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(text, font);
                // The badge ends 8 pixels inside the line's end but never starts less than 4
                // pixels after the line's start, so on short lines it can extend past the end.
                float left = Math.Max(x1 + 4, x2 - size.Width - 8);
                // The rectangle pads the measured text by 2 pixels on each side horizontally and 1
                // vertically; the text is drawn at the same offsets.
                RectangleF r = new RectangleF(left - 2, y - size.Height / 2f - 1, size.Width + 4, size.Height + 2);

                using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedRect(Rectangle.Round(r), 4))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(150, 24, 24, 24)))
                using (Pen pen = new Pen(Color.FromArgb(180, 180, 180), 1f))
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(220, 220, 220)))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                    g.DrawString(text, font, textBrush, r.Left + 2, r.Top + 1);
                }
            }
        }

        /// <summary>
        /// Builds the short status text for one band from the model snapshot's active lines by
        /// band. With the split off it returns the band code and a fixed marker; when the band has
        /// no active line it returns the band code and a different marker.
        /// </summary>
        private string BuildActiveBandStateText(Model.SignalBand band, Model.StrategyConfig model)
        {
            if (!UseVisualStateSplit)
                return BandToShortText(band) + "收";

            if (model == null ||
                model.Snapshot == null ||
                model.Snapshot.ActiveLinesByBand == null ||
                !model.Snapshot.ActiveLinesByBand.TryGetValue(band, out App.Planning.Zone line) ||
                line == null)
            {
                return BandToShortText(band) + "无";
            }

            // A positive direction takes one side character; zero and negative directions share
            // the other.
            string sideText = line.Direction > 0 ? "多" : "空";
            // The text is the band code, a marker, the regime code, the side, another marker and
            // the price to two decimals.
            string baseText = BandToShortText(band) + "当" + RegimeToShortCode(line.Regime) + sideText + "触" + line.Price.ToString("0.00");
            if (!ShowActiveBandScoreAge)
                return baseText;

            // Age is the number of bars from the line's start to the snapshot's latest processed
            // bar, floored at 0: start 120 and latest 135 give 15. The score shows one decimal.
            int ageBars = Math.Max(0, model.Snapshot.LatestProcessedAbsIndex - line.StartAbsIndex);
            return baseText + "分" + line.Score.ToString("0.0") + "龄" + ageBars.ToString();
        }

        /// <summary>
        /// Draws a filled triangle with its tip at (x, y) and a 2-pixel shaft on the side away from
        /// the tip; up means the tip points up and the body lies below. Example with size 8: half
        /// is 4, the triangle base sits at y+8 with half-width 4, and the shaft runs from y+12 to
        /// y+4, overlapping the triangle.
        /// </summary>
        private static void DrawArrow(Graphics g, Color color, int x, int y, bool up, int size)
        {
            using (SolidBrush brush = new SolidBrush(color))
            using (Pen pen = new Pen(color, 2f))
            {
                int arrowTip = size + 4;
                // The half-width is at least 4, so small sizes still give a visible head.
                int half = Math.Max(4, size / 2);

                if (up)
                {
                    g.DrawLine(pen, x, y + arrowTip, x, y + half);
                    Point[] pts =
                    {
                        new Point(x, y),
                        new Point(x - half, y + size),
                        new Point(x + half, y + size)
                    };
                    g.FillPolygon(brush, pts);
                }
                else
                {
                    g.DrawLine(pen, x, y - arrowTip, x, y - half);
                    Point[] pts =
                    {
                        new Point(x, y),
                        new Point(x - half, y - size),
                        new Point(x + half, y - size)
                    };
                    g.FillPolygon(brush, pts);
                }
            }
        }

        /// <summary>
        /// Draws an X from two diagonals, each reaching size pixels from (x, y) on both axes, so
        /// the mark spans 2*size across.
        /// </summary>
        private static void DrawXMark(Graphics g, Color color, int x, int y, int size)
        {
            using (Pen pen = new Pen(color, 2.2f))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLine(pen, x - size, y - size, x + size, y + size);
                g.DrawLine(pen, x - size, y + size, x + size, y - size);
            }
        }

        /// <summary>
        /// Plots each logged backtest trade as a dashed line from entry to exit, with a marker and
        /// the rounded tick P&amp;L at the exit. Bar positions come from the nearest stored
        /// snapshot time, so a trade is skipped when its entry or exit cannot be matched to any
        /// snapshot.
        /// </summary>
        private void DrawBacktestTradeExits(Graphics g, IChartWindow chartWindow)
        {
            // The list reference is read once, so every check and the loop work on the same list.
            List<Model.TradeLog> trades = this._renderTradeLogs;
            if (trades == null || trades.Count == 0 || chartWindow == null || chartWindow.CoordinatesConverter == null)
                return;

            var converter = chartWindow.CoordinatesConverter;

            foreach (var trade in trades)
            {
                // Trades with kind None or without an exit time are skipped.
                if (trade == null || trade.GetKind() == Contracts.TradeKind.None || trade.GetExitTime() == DateTime.MinValue)
                    continue;

                int exitAbsIndex = FindAbsIndexByTime(trade.GetExitTime());
                if (exitAbsIndex < 0) continue;
                int xExit = GetBarCenterX(chartWindow, exitAbsIndex, trade.GetExitTime());

                int yExit = (int)Math.Round(converter.GetChartY(trade.GetExitPrice()));

                int entryAbsIndex = FindAbsIndexByTime(trade.GetEntryTime());
                if (entryAbsIndex < 0) continue;
                int xEntry = GetBarCenterX(chartWindow, entryAbsIndex, trade.GetEntryTime());

                int yEntry = (int)Math.Round(converter.GetChartY(trade.GetEntryPrice()));

                // Targets and trailing targets are green. Stop-outs are amber above zero, grey at
                // exactly zero and red below. Every other kind is grey.
                Color color;
                if (trade.GetKind() == Contracts.TradeKind.Target || trade.GetKind() == Contracts.TradeKind.TrailingTarget)
                    color = Color.FromArgb(200, 0, 200, 100);
                else if (trade.GetKind() == Contracts.TradeKind.StopOut && trade.GetPnlTicks() > 0d)
                    color = Color.FromArgb(200, 220, 180, 0);
                else if (trade.GetKind() == Contracts.TradeKind.StopOut && trade.GetPnlTicks() == 0d)
                    color = Color.FromArgb(160, 180, 180, 180);
                else if (trade.GetKind() == Contracts.TradeKind.StopOut)
                    color = Color.FromArgb(200, 220, 50, 50);
                else
                    color = Color.FromArgb(160, 180, 180, 180);

                // Color.FromArgb(100, color) keeps the RGB and replaces the alpha with 100, so the
                // connector is fainter than the marker.
                using (Pen line = new Pen(Color.FromArgb(100, color), 1.2f))
                {
                    line.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    g.DrawLine(line, xEntry, yEntry, xExit, yExit);
                }

                // Only losing stop-outs get an X; every other exit gets a 10-pixel dot centred on
                // the exit point.
                if (trade.GetKind() == Contracts.TradeKind.StopOut && trade.GetPnlTicks() < 0d)
                {
                    DrawXMark(g, color, xExit, yExit, 6);
                }
                else
                {
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, xExit - 5, yExit - 5, 10, 10);
                    }
                }

                // Positive values get a plus sign, and P&L is rounded to whole ticks, so -2.6
                // shows as -3.
                string pText = trade.GetPnlTicks() > 0 ? "+" + ((int)Math.Round(trade.GetPnlTicks())).ToString() : ((int)Math.Round(trade.GetPnlTicks())).ToString();
                using (Font font = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(color))
                {
                    g.DrawString(pText, font, textBrush, xExit + 6, yExit - 6);
                }
            }
        }

        /// <summary>
        /// Finds the snapshot whose bar time is nearest to time by absolute tick difference and
        /// returns its AbsIndex; an exact match is not needed. Ties keep the first entry met in
        /// dictionary order, because only a strictly smaller difference replaces the best. The scan
        /// runs under SyncRoot and is linear in the store size. It returns -1 when the store is
        /// missing or holds no non-null entries.
        /// </summary>
        private int FindAbsIndexByTime(DateTime time)
        {
            if (signalEngine == null || signalEngine.OrdersById == null) return -1;
            int bestAbs = -1;
            long bestDiff = long.MaxValue;
            lock (signalEngine.SyncRoot)
            {
                foreach (var kv in signalEngine.OrdersById)
                {
                    if (kv.Value == null) continue;
                    long diff = Math.Abs((kv.Value.BarTime - time).Ticks);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestAbs = kv.Value.AbsIndex;
                    }
                }
            }
            return bestAbs;
        }

        /// <summary>
        /// Builds a closed path with quarter-circle corners of the given radius, traced clockwise
        /// from the top-left corner. The straight edges come from the figure joining consecutive
        /// arcs, and CloseFigure joins the last arc back to the first.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRect(Rectangle rect, int radius)
        {
            int diameter = radius * 2;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Gives the bar's time, or DateTime.MaxValue when the index is out of range or the time
        /// cannot be read, so callers get a value later than every real time.
        /// </summary>
        private DateTime ResolveLivePreviewAnchorTime(int absIndex)
        {
            if (absIndex < 0 || absIndex >= Count)
                return DateTime.MaxValue;

            DateTime time = GetTimeByAbsIndex(absIndex);
            return time > DateTime.MinValue ? time : DateTime.MaxValue;
        }

        /// <summary>
        /// Converts an absolute index into the offset Time() takes, so the last index Count-1 is
        /// offset 0: with Count 100, index 97 is offset 2.
        /// </summary>
        private int AbsIndexToOffset(int absIndex)
        {
            return Count - 1 - absIndex;
        }

        /// <summary>
        /// Returns when the bar ends, taken as the next bar's open time. For the last bar it
        /// projects one bar spacing past the bar's open: opens at 10:00 and 10:05 give 10:10. The
        /// index is clamped to the loaded range. DateTime.MinValue means unknown, which covers no
        /// bars, an unreadable time, times that do not increase, or a single bar.
        /// </summary>
        private DateTime ResolvePrimaryBarCloseTime(int absIndex)
        {
            if (Count <= 0)
                return DateTime.MinValue;

            absIndex = Math.Max(0, Math.Min(absIndex, Count - 1));
            DateTime current = GetTimeByAbsIndex(absIndex);
            if (current <= DateTime.MinValue)
                return DateTime.MinValue;

            if (absIndex < Count - 1)
            {
                DateTime next = GetTimeByAbsIndex(absIndex + 1);
                return next > current ? next : DateTime.MinValue;
            }

            if (absIndex > 0)
            {
                DateTime prev = GetTimeByAbsIndex(absIndex - 1);
                if (prev > DateTime.MinValue)
                {
                    TimeSpan delta = current - prev;
                    if (delta > TimeSpan.Zero)
                        return current + delta;
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads a bar time by absolute index. The index is clamped into range, so an out-of-range
        /// index returns the first or last bar's time, and any exception from Time() becomes
        /// DateTime.MinValue.
        /// </summary>
        private DateTime GetTimeByAbsIndex(int absIndex)
        {
            if (Count <= 0)
                return DateTime.MinValue;

            absIndex = Math.Max(0, Math.Min(absIndex, Count - 1));
            int offset = AbsIndexToOffset(absIndex);
            if (offset < 0 || offset >= Count)
                return DateTime.MinValue;

            try
            {
                return Time(offset);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the pixel X at the middle of a bar. The left edge is the X of barTime and the
        /// right edge is the X of the bar's close time, so left 200 and right 210 give 205. Without
        /// a usable close time it copies the previous bar's width, and for the first bar it adds
        /// the chart bar width (6 with no chart, at least 4). It returns 0 without a window or
        /// converter.
        /// </summary>
        private int GetBarCenterX(IChartWindow chartWindow, int absIndex, DateTime barTime)
        {
            if (chartWindow == null || chartWindow.CoordinatesConverter == null)
                return 0;

            // The clamped index drives the close-time and previous-bar lookups; barTime itself is
            // used as given for the left edge.
            absIndex = Math.Max(0, Math.Min(absIndex, Count - 1));
            double leftX = chartWindow.CoordinatesConverter.GetChartX(barTime);
            DateTime nextTime = ResolvePrimaryBarCloseTime(absIndex);

            double rightX;
            if (nextTime != DateTime.MaxValue && nextTime > barTime)
            {
                rightX = chartWindow.CoordinatesConverter.GetChartX(nextTime);
            }
            else if (absIndex > 0)
            {
                DateTime prevTime = GetTimeByAbsIndex(absIndex - 1);
                double prevLeftX = chartWindow.CoordinatesConverter.GetChartX(prevTime);
                // Treats this bar as being as wide as the previous one: a previous bar at 180 and
                // this one at 200 put the right edge at 220.
                rightX = leftX + (leftX - prevLeftX);
            }
            else
            {
                rightX = leftX + Math.Max(CurrentChart?.BarsWidth ?? 6, 4);
            }

            return (int)Math.Round((leftX + rightX) * 0.5);
        }

        private int GetBarCenterX(IChartWindow chartWindow, App.Planning.IndicatorState snapshot)
        {
            // Uses the snapshot's own bar index and time; a null snapshot gives 0.
            return snapshot == null ? 0 : GetBarCenterX(chartWindow, snapshot.AbsIndex, snapshot.BarTime);
        }

        private int GetBarCenterX(IChartWindow chartWindow, App.Planning.Zone line)
        {
            // Lines are placed at their start bar; a null line gives 0.
            return line == null ? 0 : GetBarCenterX(chartWindow, line.StartAbsIndex, line.StartTime);
        }

        /// <summary>
        /// Returns the first candidate that is finite and non-zero, or 0 when there is none: (NaN,
        /// 0, 101.25, 99) gives 101.25.
        /// </summary>
        private static double PreferPrice(params double[] prices)
        {
            for (int i = 0; i < prices.Length; i++)
            {
                double p = prices[i];
                if (!double.IsNaN(p) && !double.IsInfinity(p) && p != 0d)
                    return p;
            }

            return 0d;
        }

        /// <summary>
        /// Maps a regime to a camelCase name; unlisted values, including None, give "none".
        /// </summary>
        private static string FormatRegime(Model.MarketRegime regime)
        {
            switch (regime)
            {
                case Model.MarketRegime.EntrySeed:
                    return "entrySeed";
                case Model.MarketRegime.StopStop:
                    return "stopStop";
                case Model.MarketRegime.BigTradeBias:
                    return "bigTradeBias";
                case Model.MarketRegime.ManipulationSpike:
                    return "manipulationSpike";
                case Model.MarketRegime.PhaseTransition:
                    return "phaseTransition";
                case Model.MarketRegime.VolAccTransition:
                    return "volAccTransition";
                case Model.MarketRegime.EmergeTentative:
                    return "emergeTentative";
                case Model.MarketRegime.EmergeConfirm:
                    return "emergeConfirm";
                case Model.MarketRegime.GuLandingConfirm:
                    return "guLandingConfirm";
                case Model.MarketRegime.StopBreak:
                    return "stopBreak";
                case Model.MarketRegime.FailedBreakout:
                    return "failedBreakout";
                case Model.MarketRegime.GuLandingTentative:
                    return "guLandingTentative";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// Groups regimes into one-character codes, mostly as GetSignalColor groups them for
        /// colours: the three entry and emerge regimes share a code, and the three stop and
        /// breakout regimes share another. The two landing regimes share a colour but get different
        /// codes.
        /// </summary>
        private static string RegimeToShortCode(Model.MarketRegime regime)
        {
            switch (regime)
            {
                case Model.MarketRegime.EntrySeed:
                case Model.MarketRegime.EmergeTentative:
                case Model.MarketRegime.EmergeConfirm:
                    return "发";
                case Model.MarketRegime.StopStop:
                case Model.MarketRegime.StopBreak:
                case Model.MarketRegime.FailedBreakout:
                    return "破";
                case Model.MarketRegime.BigTradeBias:
                    return "吸";
                case Model.MarketRegime.ManipulationSpike:
                    return "扫";
                case Model.MarketRegime.PhaseTransition:
                    return "转";
                case Model.MarketRegime.VolAccTransition:
                    return "蓄";
                case Model.MarketRegime.GuLandingConfirm:
                    return "落";
                case Model.MarketRegime.GuLandingTentative:
                    return "暂";
                default:
                    return "无";
            }
        }

        /// <summary>
        /// Maps the three bands to one-character codes, and anything else to the same fallback
        /// character the regime codes use.
        /// </summary>
        private static string BandToShortText(Model.SignalBand band)
        {
            switch (band)
            {
                case Model.SignalBand.Fast:
                    return "快";
                case Model.SignalBand.Base:
                    return "本";
                case Model.SignalBand.Slow:
                    return "慢";
                default:
                    return "无";
            }
        }

        /// <summary>
        /// Any bias other than Long or Short reads as Neutral.
        /// </summary>
        private static string BiasToText(Model.SignalBias bias)
        {
            switch (bias)
            {
                case Model.SignalBias.Long:
                    return "Long Side";
                case Model.SignalBias.Short:
                    return "Short Side";
                default:
                    return "Neutral";
            }
        }

        /// <summary>
        /// Formats to two decimals with an explicit sign on positive values. Only exact zero
        /// reaches the last branch, so 0.001 shows as "+0.00".
        /// </summary>
        private static string FormatSigned(double value)
        {
            if (value > 0d)
                return "+" + value.ToString("0.00");
            if (value < 0d)
                return value.ToString("0.00");
            return "0.00";
        }

        /// <summary>
        /// The weak label is a leading marker, the regime code, the side (with a third character
        /// for zero direction), a band marker and the band code, and a closing marker. A
        /// synthetic-profile character is appended only when isSyntheticProfile is set.
        /// </summary>
        private static string BuildWeakLabelText(Model.MarketRegime regime, int signalDirection, Model.SignalBand band, bool isSyntheticProfile)
        {
            string side = signalDirection > 0 ? "多" : signalDirection < 0 ? "空" : "无";
            string synth = isSyntheticProfile ? "合" : string.Empty;
            return "判" + RegimeToShortCode(regime) + side + "于" + BandToShortText(band) + "信" + synth;
        }

        /// <summary>
        /// Uses the same layout as the weak label but opens with a two-character strong-failure
        /// prefix, so the two labels differ only in their opening characters.
        /// </summary>
        private static string BuildStrongFailureLabelText(Model.MarketRegime regime, int signalDirection, Model.SignalBand band, bool isSyntheticProfile)
        {
            string side = signalDirection > 0 ? "多" : signalDirection < 0 ? "空" : "无";
            string synth = isSyntheticProfile ? "合" : string.Empty;
            return "强破" + RegimeToShortCode(regime) + side + "于" + BandToShortText(band) + "信" + synth;
        }

        // Theme families: the patient blueprint is the CL family, rough exploration the MNQ family
        // (the upper-case family names ResolvePresetFamilyName returns).
        private const string PatientBlueprintPresetName = "CL", RoughExplorationPresetName = "MNQ";

        /// <summary>
        /// Returns a new colour scheme for the preset's family as ResolvePresetFamilyName reports
        /// it, so every call allocates. Unknown families get the default scheme. It matches the
        /// rough-exploration scheme except for EntryStrong (LimeGreen instead of Lime) and
        /// LandingStrong (Magenta instead of Fuchsia).
        /// </summary>
        private static App.Planning.ColorScheme ResolveVisualTheme(string presetName)
        {
            string preset = ResolvePresetFamilyName(presetName);

            switch (preset)
            {
                case PatientBlueprintPresetName:
                    return new App.Planning.ColorScheme
                    {
                        EntryStrong = Color.SpringGreen,
                        EntryWeak = Color.MediumAquamarine,
                        BreakStrong = Color.Tomato,
                        BreakWeak = Color.Salmon,
                        AbsorbStrong = Color.MediumPurple,
                        AbsorbWeak = Color.Plum,
                        SweepStrong = Color.DodgerBlue,
                        SweepWeak = Color.LightSkyBlue,
                        TransitionStrong = Color.Aqua,
                        TransitionWeak = Color.PaleTurquoise,
                        AccumulationStrong = Color.DarkOrange,
                        AccumulationWeak = Color.SandyBrown,
                        LandingStrong = Color.Magenta,
                        LandingWeak = Color.Orchid
                    };

                case RoughExplorationPresetName:
                    return new App.Planning.ColorScheme
                    {
                        EntryStrong = Color.Lime,
                        EntryWeak = Color.MediumSeaGreen,
                        BreakStrong = Color.OrangeRed,
                        BreakWeak = Color.IndianRed,
                        AbsorbStrong = Color.Gold,
                        AbsorbWeak = Color.Khaki,
                        SweepStrong = Color.DeepSkyBlue,
                        SweepWeak = Color.SkyBlue,
                        TransitionStrong = Color.Cyan,
                        TransitionWeak = Color.LightSkyBlue,
                        AccumulationStrong = Color.Orange,
                        AccumulationWeak = Color.DarkOrange,
                        LandingStrong = Color.Fuchsia,
                        LandingWeak = Color.Orchid
                    };

                default:
                    return new App.Planning.ColorScheme
                    {
                        EntryStrong = Color.LimeGreen,
                        EntryWeak = Color.MediumSeaGreen,
                        BreakStrong = Color.OrangeRed,
                        BreakWeak = Color.IndianRed,
                        AbsorbStrong = Color.Gold,
                        AbsorbWeak = Color.Khaki,
                        SweepStrong = Color.DeepSkyBlue,
                        SweepWeak = Color.SkyBlue,
                        TransitionStrong = Color.Cyan,
                        TransitionWeak = Color.LightSkyBlue,
                        AccumulationStrong = Color.Orange,
                        AccumulationWeak = Color.DarkOrange,
                        LandingStrong = Color.Magenta,
                        LandingWeak = Color.Orchid
                    };
            }
        }

        /// <summary>
        /// Picks a colour from the preset's theme by regime group. The Strong variant is used only
        /// for Strong strength, and every other strength gets the weak variant. Regimes outside the
        /// groups, such as None, get Silver whatever the preset.
        /// </summary>
        private static Color GetSignalColor(string presetName, Model.MarketRegime regime, Model.SignalStrength strength)
        {
            App.Planning.ColorScheme theme = ResolveVisualTheme(presetName);

            bool strong = strength == Model.SignalStrength.Strong;

            switch (regime)
            {
                case Model.MarketRegime.EntrySeed:
                case Model.MarketRegime.EmergeTentative:
                case Model.MarketRegime.EmergeConfirm:
                    return strong ? theme.EntryStrong : theme.EntryWeak;

                case Model.MarketRegime.StopStop:
                case Model.MarketRegime.StopBreak:
                case Model.MarketRegime.FailedBreakout:
                    return strong ? theme.BreakStrong : theme.BreakWeak;

                case Model.MarketRegime.BigTradeBias:
                    return strong ? theme.AbsorbStrong : theme.AbsorbWeak;

                case Model.MarketRegime.ManipulationSpike:
                    return strong ? theme.SweepStrong : theme.SweepWeak;

                case Model.MarketRegime.PhaseTransition:
                    return strong ? theme.TransitionStrong : theme.TransitionWeak;

                case Model.MarketRegime.VolAccTransition:
                    return strong ? theme.AccumulationStrong : theme.AccumulationWeak;

                case Model.MarketRegime.GuLandingConfirm:
                case Model.MarketRegime.GuLandingTentative:
                    return strong ? theme.LandingStrong : theme.LandingWeak;

                default:
                    return Color.Silver;
            }
        }

        /// <summary>
        /// Returns a translucent tint for bar colouring, with alpha 70 for Strong and 40 for other
        /// strengths. It returns null when the strength or the regime is None, so callers can tell
        /// that no tint applies.
        /// </summary>
        private static Color? GetBarColorForRegime(string presetName, Model.MarketRegime regime, Model.SignalStrength strength)
        {
            if (strength == Model.SignalStrength.None || regime == Model.MarketRegime.None)
                return null;

            Color baseColor = GetSignalColor(presetName, regime, strength);
            int alpha = strength == Model.SignalStrength.Strong ? 70 : 40;
            return Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
        }
    }
}
