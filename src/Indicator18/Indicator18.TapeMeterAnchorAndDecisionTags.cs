/*
 * Handles mouse input for a time anchor inside a chart column, and draws bar labels, decision tags
 * and a swing value-area overlay. Mouse-down checks the row-step arrows, the trading-day button,
 * the follow button, the anchor grip or line, and then a click or double-click in the column, in
 * that order. A drag that mouse-down starts lets mouse-move shift the anchor until mouse-up ends
 * it. Every change to the anchor or the row step clears `_tmLayers` and requests a redraw, so the
 * layers are rebuilt from the new state. The drawing helpers read per-bar states from a strategy
 * snapshot and render text through `DrawThinkingTag`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// `_tmAnchorDrag` stays true from a drag-starting mouse-down until mouse-up.
        /// `_tmAnchorMoved` must be true before mouse-move changes the anchor.
        /// </summary>
        private bool _tmAnchorDrag, _tmAnchorMoved;
        /// <summary>
        /// Pointer X at mouse-down, used for the 4 px movement threshold in mouse-move.
        /// </summary>
        private int _tmAnchorDragX0;
        /// <summary>
        /// Cached layers. They are cleared whenever the anchor, follow mode or row step changes, so
        /// the next redraw rebuilds them.
        /// </summary>
        private readonly List<DwellLayer> _tmLayers;
        /// <summary>
        /// Anchor time in UTC. DateTime.MinValue means no anchor, and the grip and line hit tests
        /// are then skipped.
        /// </summary>
        private DateTime _tmAnchorUtc;
        /// <summary>
        /// Set only by the follow button. Dragging, the day button and a double-click clear it.
        /// </summary>
        private bool _tmFollowBar;
        /// <summary>
        /// Hit rectangles for buttons. A zero width means the button is not laid out, and its hit
        /// test is skipped.
        /// </summary>
        private Rectangle _tmFollowBtnRect;
        /// <summary>
        /// Time of the last redraw during a drag, used for the 100 ms throttle.
        /// </summary>
        private DateTime _tmAnchorRefreshUtc;
        /// <summary>
        /// Screen X of the anchor line. float.MinValue disables the line and grip hit tests in
        /// mouse-down and the hover cursor.
        /// </summary>
        private float _tmAnchorPxX;
        private Rectangle _tmAnchorGripRect;

        // 双击检测
        private DateTime _tmClickUtc;
        // 行数调整箭头（上/下按钮）
        private Rectangle _tmRowDnRect;
        /// <summary>
        /// Like the other button rectangles, an empty rectangle here disables the arrow.
        /// </summary>
        private Rectangle _tmRowUpRect;
        // 交易日按钮（类似 FOLLOW 按钮）
        private Rectangle _tmDayBtnRect;
        /// <summary>
        /// 锚点交互鼠标按下：命中按钮则执行对应操作，命中锚线则开始拖动锚点。
        /// 返回值：Handled 语义 上层 `OnMouseDown` 据此决定是否继续把事件送 canvas。
        /// </summary>
        internal bool TmAnchorMouseDown(ChartMouseNativeEventArgs e)
        {
            try
            {
                // Without an event or a laid-out column, nothing is handled and the event passes
                // on to the canvas.
                if (e == null || _tmRect.Width <= 0) return false;

                // 行数 + 按钮点击检测（最高优先级）
                // 向上箭头：增加行数
                if (_tmRowUpRect.Width > 0 && _tmRowUpRect.Contains(e.X, e.Y))
                {
                    // Up arrow sets an explicit step one above the effective step, capped at 50.
                    // For example, an effective step of 7 becomes 8.
                    _tmRowTicks = Math.Min(50, _tmStepEff + 1);
                    _tmLayers.Clear();
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }
                // 向下箭头：减少行数
                if (_tmRowDnRect.Width > 0 && _tmRowDnRect.Contains(e.X, e.Y))
                {
                    // Down arrow: with an auto step of 5, an effective step of 6 gives 5, which is
                    // at or below auto, so 0 (auto) is stored. An effective step of 8 stores 7.
                    int newStep = _tmStepEff - 1;
                    _tmRowTicks = newStep <= _tmAutoStep ? 0 : newStep; // step<=auto 时归零回到 auto
                    _tmLayers.Clear();
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }
                // 交易日按钮：清除锚点 回到当前交易日位置
                if (_tmDayBtnRect.Width > 0 && _tmDayBtnRect.Contains(e.X, e.Y))
                {
                    // Clearing the anchor to MinValue and turning follow off returns the column to
                    // its default position.
                    _tmAnchorUtc = DateTime.MinValue;
                    _tmFollowBar = false;
                    _tmLayers.Clear();
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }

                // Follow button: anchors to the left time of the newest bar. If no bar is
                // available, follow is still turned on and the old anchor is kept.
                if (_tmFollowBtnRect.Width > 0 && _tmFollowBtnRect.Contains(e.X, e.Y))
                {
                    _tmFollowBar = true;
                    DateTime? newTime = (HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar)?.TimeLeft;
                    if (newTime.HasValue) _tmAnchorUtc = newTime.Value;
                    _tmLayers.Clear();
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }

                // A hit on the grip, or within 6 px of the anchor line inside the column's height,
                // starts a drag. `_tmAnchorMoved` is set at once, so the next move updates the
                // anchor without the 4 px threshold.
                if (_tmAnchorUtc != DateTime.MinValue && _tmAnchorPxX > float.MinValue
                    && ((_tmAnchorGripRect.Width > 0 && _tmAnchorGripRect.Contains(e.X, e.Y))
                        || (Math.Abs(e.X - _tmAnchorPxX) <= 6 && e.Y >= _tmRect.Y && e.Y <= _tmRect.Bottom)))
                {
                    _tmAnchorDrag = true;
                    _tmAnchorDragX0 = e.X;
                    _tmAnchorMoved = true; // grip 点击视为拖动
                    e.Handled = true;
                    return true;
                }

                // TM 区域：单击开始拖动 双击（<= 450ms）复位锚点
                if (!_tmRect.Contains(e.X, e.Y)) return false;

                // A second click within 450 ms of the last click in the column counts as a
                // double-click and clears the anchor. Resetting `_tmClickUtc` to MinValue stops a
                // third click from counting as another double-click.
                DateTime now = DateTime.UtcNow;
                if ((now - _tmClickUtc).TotalMilliseconds <= 450.0)
                {
                    _tmClickUtc = DateTime.MinValue;
                    _tmAnchorUtc = DateTime.MinValue;
                    _tmFollowBar = false;
                    _tmLayers.Clear();
                    _tmAnchorDrag = false;
                    e.Handled = true;
                    OvRedraw(e);
                    return true;
                }
                // Remembers this single click so the next click can be tested for a double-click.
                _tmClickUtc = now;

                // A single click only arms a drag. `_tmAnchorMoved` stays false until the pointer
                // moves 4 px, so a plain click does not shift the anchor.
                _tmAnchorDrag = true;
                _tmAnchorDragX0 = e.X;
                _tmAnchorMoved = false;
                e.Handled = true;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Handles the event only while a drag is armed. Otherwise it may set the hover cursor near
        /// the anchor line and returns false, so the chart still gets the event.
        /// </summary>
        internal bool TmAnchorMouseMove(ChartMouseNativeEventArgs e)
        {
            try
            {
                if (!_tmAnchorDrag || e == null)
                {
                    if (e != null && _tmAnchorUtc != DateTime.MinValue && _tmAnchorPxX > float.MinValue
                        && Math.Abs(e.X - _tmAnchorPxX) <= 6 && e.Y >= _tmRect.Y && e.Y <= _tmRect.Bottom)
                        RpSetEditCursor(2); // hover ↔ cursor（仅 cursor，不 Handled）
                    return false;
                }

                // Once the pointer has moved 4 px from the press point, the flag stays set for the
                // rest of this drag.
                if (Math.Abs(e.X - _tmAnchorDragX0) >= 4) _tmAnchorMoved = true;
                if (_tmAnchorMoved)
                {
                    // Uses the event's window converter and falls back to the main window's
                    // converter. Without a converter or a newest bar, the drag is handled but the
                    // anchor does not change.
                    IChartWindowCoordinatesConverter? cc = e.Window?.CoordinatesConverter ?? CurrentChart?.MainWindow?.CoordinatesConverter;
                    HistoryItemBar? hb = HistoricalData?[0, SeekOriginHistory.End] as HistoryItemBar;
                    if (cc != null && hb != null)
                    {
                        DateTime t = cc.GetTime(e.X); // UTC
                        // 按主图周期对齐锚点时间
                        long grid = 0; try { grid = ComputePtBarIntervalTicks(); } catch { }
                        // Floors the time to the bar interval grid. With 1-minute bars
                        // (600,000,000 ticks), 10:03:42 becomes 10:03:00. If computing the
                        // interval throws, grid stays 0 and no snapping happens.
                        if (grid > 0) t = new DateTime(t.Ticks / grid * grid, DateTimeKind.Utc);
                        // Only times strictly before the newest bar's left time and less than 7
                        // days before it are accepted. Other positions leave the anchor where it
                        // was.
                        if (t < hb.TimeLeft && t > hb.TimeLeft.AddDays(-7))
                        {
                            _tmFollowBar = false;
                            _tmAnchorUtc = t;
                            // 节流 100ms
                            DateTime now = DateTime.UtcNow;
                            // The anchor value updates on every move, but clearing and redrawing
                            // happen at most once per 100 ms. Mouse-up then clears and redraws the
                            // final position.
                            if ((now - _tmAnchorRefreshUtc).TotalMilliseconds >= 100.0)
                            {
                                _tmAnchorRefreshUtc = now;
                                _tmLayers.Clear();
                                OvRedraw(e);
                            }
                        }
                    }
                }
                // During a drag every move is marked handled, even when the anchor did not change,
                // so the chart does not pan.
                e.Handled = true;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Ends an armed drag and forces one last clear and redraw, so a final position that was
        /// throttled during the drag is still drawn.
        /// </summary>
        internal bool TmAnchorMouseUp(ChartMouseNativeEventArgs e)
        {
            if (!_tmAnchorDrag) return false;
            _tmAnchorDrag = false;
            _tmLayers.Clear();
            OvRedraw(e);
            if (e != null) e.Handled = true;
            return true;
        }

        /// <summary>判断交易日首根 bar（与前一根间隙 >= max(45min, 2.5×周期) 视为首根 bar）。</summary>
        private DateTime TmTradingDayOpen(DateTime newest, long ivTk)
        {
            try
            {
                HistoricalData? hd = HistoricalData;
                if (hd != null)
                {
                    int n = 0; try { n = hd.Count; } catch { }
                    // ivTk / 600,000,000 is the bar interval in whole minutes (integer division).
                    // For 60-minute bars the threshold is max(45, 150) = 150 minutes. For 5-minute
                    // bars it is max(45, 12.5) = 45 minutes, and intervals under a minute also
                    // give 45.
                    double thresholdMin = Math.Max(45.0, ivTk / 600_000_000L * 2.5);
                    DateTime curTime = newest;
                    // Walks back from the second-newest bar over at most 2399 bars. curTime is the
                    // later bar of each pair, so the bar returned is the one just after the first
                    // large gap.
                    for (int i = 1; i < n && i < 2400; i++)
                    {
                        HistoryItemBar? prev = hd[i, SeekOriginHistory.End] as HistoryItemBar;
                        if (prev == null) continue;
                        double gap = (curTime - prev.TimeLeft).TotalMinutes;
                        if (gap >= thresholdMin) return curTime; // 第一个 gap >= thresholdMin 往历史
                        double hoursBack = (newest - prev.TimeLeft).TotalHours;
                        // Stops once the older bar lies more than 26 hours before the newest, and
                        // falls through to the fallback.
                        if (hoursBack > 26) break; // 超 26h 仍无足够 gap 回退
                        curTime = prev.TimeLeft;
                    }
                }
            }
            catch { }
            // Fallback when there is no data, no large enough gap, or an exception: 24 hours
            // before the newest bar.
            return newest.AddHours(-24);
        }

        /// <summary>空态提示：画基线并在列中央显示原因文字。</summary>
        private void TmEmptyState(Graphics g, float baseX, int wingsTop, int wingsBot, int x0, int colW, int labelY, string why)
        {
            try
            {
                // Dim vertical baseline down the full wing height at baseX.
                g.DrawLine(FpPen(Color.FromArgb(90, OvBorderDim.R, OvBorderDim.G, OvBorderDim.B), 1f, System.Drawing.Drawing2D.DashStyle.Solid),
                    baseX, wingsTop, baseX, wingsBot);
                Font labelFont = OvFontLabel;
                SizeF ms = g.MeasureString(why, labelFont);
                // Centres the text horizontally in the column and places it about 6 px above the
                // vertical middle of the wings.
                g.DrawString(why, labelFont, FpBrush(Color.FromArgb(165, OvTextMuted.R, OvTextMuted.G, OvTextMuted.B)),
                    x0 + (colW - ms.Width) * 0.5f, wingsTop + (wingsBot - wingsTop) * 0.5f - 6);
            }
            catch { }
        }

        /// <summary>枚举 TM 列的最多 N 个交易日（最新→最旧）。
        /// 只收录有价位区间记录的主交易时段；当前时刻不在任何已收录时段内时，在最前面补一个以最新时段结束时刻为起点的时段。
        /// </summary>
        private void TmCollectSessions(DateTime nowUtc, int maxN, List<(DateTime inicio, DateTime fim)> sink)
        {
            // The sink is cleared first. If a step throws, the sink keeps whatever was collected
            // up to that point.
            sink.Clear();
            try { VtConfig(); } catch { }
            try
            {
                // The session that contains the current time, if any, goes in first.
                if (VtSessionDateOf(nowUtc, out _, out var cs, out var ce))
                    sink.Add((cs, ce));

                // Walks back one calendar day at a time from today, over at most DomSvaDiskCap + 1
                // days, until maxN sessions are collected.
                for (int k = 0; k <= DomSvaDiskCap && sink.Count < maxN; k++)
                {
                    DateTime baseDay = nowUtc.Date.AddDays(-k);
                    if (!VtMainSessionUtc(baseDay, out var so, out var eo)) continue;
                    if (so > nowUtc) continue;
                    // Sessions that have not started yet are skipped. A session must also start
                    // strictly before the last one added, which keeps the list ordered newest to
                    // oldest and drops the current session a second time.
                    if (sink.Count > 0 && so >= sink[sink.Count - 1].inicio) continue;
                    // Sessions without a recorded price range are left out.
                    if (!VtSessionPriceRange(so, eo, out _, out _)) continue;
                    sink.Add((so, eo));
                }

                bool touchesNow = sink.Count > 0 && nowUtc >= sink[0].inicio && nowUtc < sink[0].fim;
                if (!touchesNow)
                {
                    // If the first entry does not cover the current time, a session starting where
                    // the newest one ends is inserted, or at yesterday's midnight when the list is
                    // empty. It runs for 3 days, and the oldest entry is dropped if the list would
                    // exceed maxN.
                    DateTime probeBase = sink.Count > 0 ? sink[0].fim : nowUtc.Date.AddDays(-1);
                    DateTime co = probeBase;
                    if (co <= nowUtc)
                    {
                        sink.Insert(0, (co, co.AddDays(3)));
                        if (sink.Count > maxN) sink.RemoveAt(sink.Count - 1);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 在每根有结构事件的 bar 上方绘制标签（Fuel / Spring / Pivot LVN）。
        /// </summary>
        private void DrawLvnStructureLabels(Graphics? g, IChartWindow? chartWindow, global::Model.StrategyContext? renderSnapshot)
        {
            // Any missing graphics, window, converter or snapshot means nothing is drawn.
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null || renderSnapshot == null)
                return;
            if (renderSnapshot.States.Count == 0)
                return;
            IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
            foreach (global::App.Planning.IndicatorState block in renderSnapshot.States)
            {
                if (block == null)
                    continue;

                // Render if any structural event occurred: pivot LVN, spring, or fuel burst
                if (block.PivotLvnScore <= 0 && block.PivotLvnWeight <= 0 && !block.IsSpring && !block.IsFuelBurst)
                    continue; // no structure at this bar

                // 无锚点的 bar 不画
                if (block.AnchorIndex == 0 && !block.IsAnchoredHigh && !block.IsAnchoredLow)
                    continue;

                // The tag is centred on the bar's X and placed 28 px above the bar's high.
                int lx = GetBarCenterX(chartWindow, block);
                int ly = (int)Math.Round(cc.GetChartY(block.High));

                bool isSpring = block.IsSpring;
                bool isFuel = block.IsFuelBurst;

                string label;
                Color baseColor;
                // Label priority is fuel, then spring, then pivot LVN. A bar that passed the
                // filter with only one of pivot score or weight positive gets no label.
                if (isFuel)
                {
                    label = TextResources.FuelLabelPrefix() + block.FuelRatio.ToString(TextResources.FuelRatioFormat()) + TextResources.FuelLabelSuffix();
                    baseColor = Color.FromArgb(180, 200, 160, 60); // gold for fuel (dark-friendly)
                }
                else if (isSpring)
                {
                    label = TextResources.SpringLabel();
                    baseColor = Color.FromArgb(180, 140, 100, 200); // purple for spring (dark-friendly)
                }
                else if (block.PivotLvnScore > 0 && block.PivotLvnWeight > 0)
                {
                    // Pivot LVN label ranked by depth
                    double rd = block.LvnDepth;
                    // Depth of 0.8 or more ranks strong, 0.5 or more medium, and anything lower
                    // weak. For example, a depth of 0.65 gives the medium text in steel blue.
                    string rv = rd >= 0.8 ? TextResources.DepthRankStrong() : rd >= 0.5 ? TextResources.DepthRankMedium() : TextResources.DepthRankWeak();
                    label = TextResources.PivotLvnLabelPrefix() + rv;
                    baseColor = rd >= 0.8
                        ? Color.FromArgb(180, 60, 180, 120) // emerald
                        : rd >= 0.5
                            ? Color.FromArgb(180, 120, 160, 200) // steel-blue
                            : Color.FromArgb(180, 160, 140, 140); // muted brown/tan
                }
                else continue; // no label for non-event bars

                // append LVN type if present
                if (!string.IsNullOrEmpty(block.LvnType))
                {
                    // The LVN type is cut to 12 characters so the tag stays short.
                    string t = block.LvnType.Length > 12 ? block.LvnType.Substring(0, 12) : block.LvnType;
                    label = label + TextResources.LabelSeparator() + t;
                }

                DrawThinkingTag(g, label, lx, ly - 28, baseColor, 7.5f);
            }
        }

        /// <summary>
        /// Renders the decision tag below each bar that carries one, the direction text for
        /// unconfirmed decisions, and a mini waterfall of the score components for confirmed ones.
        /// </summary>
        private void DrawSignalDecisionTags(Graphics? g, IChartWindow? chartWindow, global::Model.StrategyContext? renderSnapshot)
        {
            if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null || renderSnapshot == null)
                return;
            if (renderSnapshot.States.Count == 0)
                return;
            IChartWindowCoordinatesConverter cc = chartWindow.CoordinatesConverter;
            foreach (global::App.Planning.IndicatorState block in renderSnapshot.States)
            {
                // Only bars with a non-empty decision tag are drawn.
                if (block == null || string.IsNullOrEmpty(block.DecisionTag))
                    continue;

                int lx = GetBarCenterX(chartWindow, block);
                // 决策标签挂在低点下方（标签 22px / 方向文字 36px）
                int ly = (int)Math.Round(cc.GetChartY(block.Low));

                Color textColor;
                // Confirmed tags are green. Tags starting with the decision prefix are amber. All
                // others are a muted red.
                if (block.IsConfirmed) textColor = Color.FromArgb(200, 40, 170, 80);
                else if (block.DecisionTag.StartsWith(TextResources.DecisionTagPrefix())) textColor = Color.FromArgb(180, 180, 140, 40);
                else textColor = Color.FromArgb(150, 160, 80, 80);

                // The tag sits 22 px below the bar's low. Direction text goes 36 px below it.
                DrawThinkingTag(g, block.DecisionTag, lx, ly + 22, textColor, 7f);

                if (!block.IsConfirmed && !string.IsNullOrEmpty(block.DirectionText))
                {
                    string dirText = block.DirectionText;
                    // Direction text longer than 20 characters is cut to 20 and gets an ellipsis
                    // appended.
                    if (dirText.Length > 20) dirText = dirText.Substring(0, 20) + TextResources.Ellipsis();
                    DrawThinkingTag(g, dirText, lx, ly + 36, Color.FromArgb(120, 140, 120, 120), 6.5f);
                }

                // Only confirmed bars get the waterfall. It starts 36 px below the low when there
                // is no direction text, and 50 px below when there is.
                if (block.IsConfirmed)
                    DrawMiniWaterfall(g, block, lx, ly + (block.IsConfirmed && string.IsNullOrEmpty(block.DirectionText) ? 36 : 50));
            }
        }

        /// <summary>
        /// 在标签下方画五行小瀑布条：正值向右（亮色），负值向左（暗色），长度按绝对值占总量的比例。
        /// </summary>
        private static void DrawMiniWaterfall(Graphics g, global::App.Planning.IndicatorState s, int cx, int yTop)
        {
            // The five score components, in the same order as rowColors.
            double[] vals = new double[]{ s.PulseScore, s.HeartScore, s.RegimeScore, s.QualityScore, s.LocationScore };
            double total = 0;
            for (int ii = 0; ii < vals.Length; ii++) total += Math.Abs(vals[ii]);
            // If the absolute values sum to less than 0.05, nothing is drawn.
            if (total < 0.05) return; // 数据过少不显示

            // 总宽 24px
            const int rowH = 3;
            const int barW = 24;
            // Scale is pixels per unit, so the absolute values together span 24 px. With 0.4,
            // −0.2, 0.1, 0.2 and 0.1 the total is 1.0 and the scale is 24, so pulse draws 9 px to
            // the right and heart 4 px to the left.
            double scale = total > 0 ? barW / Math.Max(0.1, total) : 1.0;

            Color[] rowColors = {
                Color.FromArgb(100, 180, 255), // pulse
                Color.FromArgb(80, 220, 200),  // heart
                Color.FromArgb(100, 220, 100), // regime
                Color.FromArgb(180, 130, 255), // quality
                Color.FromArgb(255, 180, 80)   // location
            };

            for (int ii = 0; ii < vals.Length; ii++)
            {
                double v = vals[ii];
                // Near-zero components are skipped but keep their row slot, so each row stays at a
                // fixed height.
                if (Math.Abs(v) < 0.01) continue;
                // The length is truncated to whole pixels, with at least 1 px for any component
                // that is drawn.
                int len = Math.Max(1, (int)(Math.Abs(v) * scale));
                // Each row is 3 px tall with a 1 px gap, so the five rows need 19 px.
                int y0 = yTop + ii * (rowH + 1);

                // Negative components are drawn at 30% of the row colour with lower alpha.
                int alpha = v > 0 ? 180 : 100;
                Color baseRc = rowColors[ii];
                Color bar = v > 0
                    ? Color.FromArgb(alpha, baseRc.R, baseRc.G, baseRc.B)
                    : Color.FromArgb(alpha, (int)(baseRc.R * 0.3), (int)(baseRc.G * 0.3), (int)(baseRc.B * 0.3));

                // 正值向右、负值向左
                int x0 = v > 0 ? cx : cx - len;
                using (SolidBrush brush = new SolidBrush(bar))
                    g.FillRectangle(brush, x0, y0, len, rowH);
            }
        }

        // =====================================================================
        // SWING 专用 VA 叠加
        //
        // 优先取当前摆波结果，无效时取待定摆波结果；无有效 POC 时不画。
        // 画 POC / VAH / VAL 三条水平线及 VA 区域填充，标签与颜色按来源区分。
        // =====================================================================
        private void DrawSwingVaOverlay(Graphics grd, IChartWindow cw)
        {
            if (grd == null || cw == null || cw.CoordinatesConverter == null) return;

            // The current pattern is used if it has a positive POC. Otherwise the pending one is
            // used, and nothing is drawn if neither has one.
            global::Model.PositionState? fb = this.compositeController?.CurrentPattern();
            global::Model.PositionState? ol = this.compositeController?.PendingPattern();
            global::Model.PositionState? pv = (fb != null && fb.Poc > 0) ? fb : ol;
            if (pv == null || pv.Poc <= 0) return;

            IChartWindowCoordinatesConverter cc = cw.CoordinatesConverter;
            Rectangle cr = cw.ClientRectangle;
            // The lines span the window's client width, inset by 8 px on each side.
            int xa = cr.Left + 8, xb = cr.Right - 8;
            // 按来源区分 标签文案加后缀
            bool fbActive = fb != null && fb.Poc > 0;
            string tagLbl = fbActive ? TextResources.CurrentSwingTag() : TextResources.PendingSwingTag();
            Color aCol = fbActive
                ? Color.FromArgb(160, 160, 80, 200) // FB: 深紫
                : Color.FromArgb(140, 200, 140, 60); // OL: 金
            Color bCol = fbActive
                ? Color.FromArgb(130, 140, 60, 180)
                : Color.FromArgb(120, 180, 120, 50);
            // VAL uses the same colour as VAH.
            Color borderCol = bCol;

            // 三条水平线：POC 点划线 / VAH、VAL 虚线
            if (pv.Poc > 0)
            {
                int taiy = (int)Math.Round(cc.GetChartY(pv.Poc));
                using (Pen pC = new Pen(aCol, 1.4f)) { pC.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot; grd.DrawLine(pC, xa, taiy, xb, taiy); }
                DrawSwingVaLabel(grd, tagLbl + TextResources.PocSuffix(), pv.Poc, aCol, xb, taiy);
            }
            if (pv.ValueAreaHigh > 0)
            {
                int taby = (int)Math.Round(cc.GetChartY(pv.ValueAreaHigh));
                using (Pen pT = new Pen(bCol, 1.1f)) { pT.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash; grd.DrawLine(pT, xa, taby, xb, taby); }
                DrawSwingVaLabel(grd, tagLbl + TextResources.VahSuffix(), pv.ValueAreaHigh, bCol, xb, taby);
            }
            if (pv.ValueAreaLow > 0)
            {
                int tbty = (int)Math.Round(cc.GetChartY(pv.ValueAreaLow));
                using (Pen pT = new Pen(borderCol, 1.1f)) { pT.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash; grd.DrawLine(pT, xa, tbty, xb, tbty); }
                DrawSwingVaLabel(grd, tagLbl + TextResources.ValSuffix(), pv.ValueAreaLow, borderCol, xb, tbty);
            }

            // VA 区域淡色填充
            if (pv.ValueAreaHigh > 0 && pv.ValueAreaLow > 0)
            {
                // The fill runs between the VAH and VAL screen rows, whichever is higher, with a
                // height of at least 1 px and low alpha.
                int h = (int)Math.Round(cc.GetChartY(pv.ValueAreaHigh));
                int l = (int)Math.Round(cc.GetChartY(pv.ValueAreaLow));
                int t = Math.Min(h, l), hh = Math.Max(1, Math.Abs(h - l));
                Color rc = fbActive ? Color.FromArgb(18, 160, 80, 200) : Color.FromArgb(14, 200, 140, 60);
                using (SolidBrush sb = new SolidBrush(rc)) { grd.FillRectangle(sb, xa, t, Math.Max(1, xb - xa), hh); }
            }
        }


        /// <summary>
        /// Draws text centred at the given point inside a rounded box of 4 px radius. The box is
        /// padded 3 px on each side and 1 px above and below, has a dark translucent fill, and a
        /// border at half the text colour's alpha. The font is created and disposed on each call.
        /// </summary>
        private static void DrawThinkingTag(Graphics g, string text, int xCenter, int yCenter, Color color, float fontSize)
        {
            // Blank or whitespace-only text draws nothing, not even the box.
            if (string.IsNullOrWhiteSpace(text)) return;

            using (Font ttlFont = new Font(TextResources.TagFontFamily(), fontSize))
            {
                SizeF ttlSize = g.MeasureString(text, ttlFont);
                float ttlPad = 3;
                RectangleF ttlRect = new RectangleF(
                    xCenter - ttlSize.Width / 2 - ttlPad,
                    yCenter - ttlSize.Height / 2 - 1,
                    ttlSize.Width + ttlPad * 2,
                    ttlSize.Height + 2);

                using (System.Drawing.Drawing2D.GraphicsPath ttlPath = CreateRoundedRect(Rectangle.Round(ttlRect), 4))
                using (SolidBrush ttlBg = new SolidBrush(Color.FromArgb(140, 16, 16, 16)))
                using (Pen ttlBorder = new Pen(Color.FromArgb(color.A / 2, color.R, color.G, color.B), 0.8f))
                using (SolidBrush ttlTextBrush = new SolidBrush(color))
                {
                    g.FillPath(ttlBg, ttlPath);
                    g.DrawPath(ttlBorder, ttlPath);
                    g.DrawString(text, ttlFont, ttlTextBrush, ttlRect.Left + ttlPad, ttlRect.Top + 1);
                }
            }
        }
    }
}
