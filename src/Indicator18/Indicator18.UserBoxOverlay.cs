/*
 * Draws an overlay for each non-null rectangle drawing on the current chart whose screen area lies
 * near the visible window. Each box is classed as active when its middle price is within 20% of
 * the symbol's last price. For each box it finds a session entry whose top and bottom prices
 * match, or builds a zeroed one, and can replace that entry's scores with a report from
 * App.Planning.MarketAnalyzer.BuildReport. It then turns bull and bear scores, age and flow counts
 * into a row of coloured text segments. The row and the top and bottom price tags are drawn only
 * for active boxes; inactive boxes get at most a small marker. Errors are caught per box and for
 * the whole pass, so one bad drawing never stops the others or escapes to the caller.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// Passed to IsModuleActive together with ComponentRule.Level6; the result decides both
        /// whether an active box gets its text row and whether an inactive box gets its corner
        /// marker.
        /// </summary>
        [InputParameter("User boxes: labels", 2762)] public bool ShowUserBoxLabels = true;
        /// <summary>
        /// Controls only the outlines: solid with a filled corner triangle for active boxes, dashed
        /// grey for inactive ones. Text labels do not depend on this flag, so turning it off leaves
        /// labels drawn without a frame.
        /// </summary>
        [InputParameter("User boxes: extras", 2763)] public bool ShowUserBoxExtras;
        /// <summary>
        /// Gates the segment built from the analyzer's ClusterFlow counts, or from the entry's
        /// Shares, Lots and Fills when the analyzer gave none.
        /// </summary>
        [InputParameter("User boxes: absorption count", 2764)] public bool ShowBoxAbsorptionCount = true;
        /// <summary>
        /// Gates the segment built from the analyzer's ReversalFlow counts, or from the entry's
        /// Rejects, Retries and Hits when the analyzer gave none.
        /// </summary>
        [InputParameter("User boxes: iceberg estimate", 2765)] public bool ShowBoxIcebergEstimation = true;
        /// <summary>
        /// When true, every draw of every box calls MarketAnalyzer.BuildReport for that box's price
        /// range. The cost therefore grows with the number of rectangles and with the redraw rate.
        /// </summary>
        [InputParameter("User boxes: force built-in analyzer", 2766)] public bool UserBoxForceUseCSharp;
        /// <summary>
        /// Zero adds no tag. The values 1 to 6 each pick one resource string that is added as a
        /// grey-blue segment after the adaptive threshold text.
        /// </summary>
        [InputParameter("Big trade paradigm tag", 2767, 0, 6, 1, 0)] public int BTParadigmMode;
        /// <summary>
        /// Meant to be called from the chart's paint pass with that pass's Graphics. It reads the
        /// chart's drawings and converts their time and price corners to pixels through
        /// chartWindow.CoordinatesConverter. It draws directly onto g and returns nothing.
        /// </summary>
        public void DrawUserBoxOverlay(System.Drawing.Graphics g, TradingPlatform.BusinessLayer.Chart.IChartWindow chartWindow)
        {
            try
            {
                // Any missing graphics, window or converter ends the pass quietly; nothing is
                // drawn and no error is raised.
                if (g == null || chartWindow == null || chartWindow.CoordinatesConverter == null) return;
                if (CurrentChart == null) return;

                var draws = CurrentChart.Drawings;
                if (draws == null) return;
                var all = draws.GetAll(null);
                if (all == null) return;

                // midPrice stays 0 when the symbol is missing, or when reading Last throws. With
                // 0, no box is active, and the resistance/support label falls back to aIo().
                double midPrice = 0;
                try { midPrice = Symbol?.Last ?? 0; } catch { }
                // The active band is ±20% of the last price. For example, a last price of 100
                // gives 80 to 120, so a box from 90 to 110 (middle 100) is active, and a box from
                // 130 to 140 is not.
                double moneyLo = midPrice * 0.8;
                double moneyHi = midPrice * 1.2;

                // The font and both pens are shared by every box in this pass and disposed once at
                // the end. Brushes that depend on a single box are created and disposed inside the
                // loop.
                using (var font = new Font(Resources.TextResources.aD(), 8f, FontStyle.Bold))
                using (var penActive = new Pen(Color.FromArgb(220, 0, 255, 100), 1.6f))
                using (var penInactive = new Pen(Color.FromArgb(80, 128, 128, 128), 1.0f))
                {
                    // Counts only rectangles, because it increases after the type check. It
                    // becomes the Id of a default entry, so the Id is the box's 1-based position
                    // among rectangles, not among all drawings.
                    int idx = 0;
                    foreach (var d in all)
                    {
                        try
                        {
                            if (d == null) continue;
                            if (d.Type != TradingPlatform.BusinessLayer.Chart.DrawingType.Rectangle) continue;
                            idx++;

                            // A rectangle can be drawn from any corner, so the two points are
                            // sorted. The higher price becomes the top and the earlier time
                            // becomes the left edge, whichever order the user dragged in.
                            var p0 = d.GetPoint(0);
                            var p1 = d.GetPoint(1);
                            double topPrice = Math.Max(p0.Item2, p1.Item2);
                            double botPrice = Math.Min(p0.Item2, p1.Item2);
                            DateTime tFarLeft = (p0.Item1 < p1.Item1) ? p0.Item1 : p1.Item1;
                            DateTime tFarRight = (p0.Item1 > p1.Item1) ? p0.Item1 : p1.Item1;
                            double mid = (topPrice + botPrice) / 2.0;

                            // Active requires a real last price and a box middle inside the band.
                            // Being active decides the pen, the outline style, and whether the
                            // text row is drawn at all.
                            bool insideRangeActive = (midPrice > 0) && (moneyLo <= mid && mid <= moneyHi);
                            string resLabel;
                            if (midPrice > 0)
                            {
                                // A box whose middle is above the last price gets aIG(), and one
                                // at or below it gets aIf(). The label is stored only as the
                                // Currency of a newly built entry.
                                resLabel = (mid > midPrice) ? Resources.TextResources.aIG() : Resources.TextResources.aIf();
                            }
                            else
                            {
                                resLabel = Resources.TextResources.aIo();
                            }

                            // Pixel positions are computed for both sorted corners. Because screen
                            // Y grows downward, yTop is normally smaller than yBot, which the Min
                            // and Abs calls below rely on to build a positive-size rectangle.
                            double xLeft = chartWindow.CoordinatesConverter.GetChartX(tFarLeft);
                            double xRight = chartWindow.CoordinatesConverter.GetChartX(tFarRight);
                            double yTop = chartWindow.CoordinatesConverter.GetChartY(topPrice);
                            double yBot = chartWindow.CoordinatesConverter.GetChartY(botPrice);

                            var clientRect = chartWindow.ClientRectangle;
                            // Boxes lying entirely more than 50 pixels beyond any side of the
                            // client area are skipped. Off-screen boxes thus cost no analyzer call
                            // or text measurement. Boxes that only partly overlap the view are
                            // still drawn.
                            if (xRight < -50 || xLeft > clientRect.Width + 50 || yBot < -50 || yTop > clientRect.Height + 50)
                                continue;

                            Pen pen = insideRangeActive ? penActive : penInactive;
                            // Min and Abs keep the width and height positive even if the converter
                            // returned flipped coordinates, since DrawRectangle draws nothing for
                            // negative sizes.
                            float x = (float)Math.Min(xLeft, xRight);
                            float y = (float)Math.Min(yTop, yBot);
                            float w = (float)Math.Abs(xRight - xLeft);
                            float h = (float)Math.Abs(yBot - yTop);

                            if (ShowUserBoxExtras)
                            {
                                if (insideRangeActive)
                                {
                                    g.DrawRectangle(pen, x, y, w, h);
                                    // The filled triangle uses the same colour as the active pen,
                                    // with two 6-pixel legs along the top and left edges from the
                                    // top-left corner.
                                    float cs = 6f;
                                    using (var brushCorner = new SolidBrush(Color.FromArgb(220, 0, 255, 100)))
                                    {
                                        g.FillPolygon(brushCorner, new PointF[] {
                                            new PointF(x, y),
                                            new PointF(x + cs, y),
                                            new PointF(x, y + cs),
                                        });
                                    }
                                }
                                else
                                {
                                    using (var pen2 = new Pen(Color.FromArgb(120, 128, 128, 128), 1.0f))
                                    {
                                        pen2.DashStyle = DashStyle.Dash;
                                        g.DrawRectangle(pen2, x, y, w, h);
                                    }
                                }
                            }

                            // label is the text drawn only when no extras were added. It keeps
                            // this default unless the whole stats block below finishes and
                            // rebuilds it.
                            string label = Resources.TextResources.DefaultSymbolName();
                            var extras = new List<(string, Color)>();
                            bool closedByPrice = false;

                            try
                            {
                                // An entry belongs to this box when its Weight is within 0.5 of
                                // the box top and its Amount is within 0.5 of the box bottom. The
                                // first such entry wins. On instruments priced in small steps,
                                // that tolerance can match several nearby boxes to the same entry.
                                var statsList = Trading.ChartOverlay.GetSessionEntries();
                                Trading.ChartOverlay.SessionEntry st = default(Trading.ChartOverlay.SessionEntry);
                                bool found = false;
                                foreach (var existing in statsList)
                                {
                                    if (Math.Abs(existing.Weight - topPrice) < 0.5
                                        && Math.Abs(existing.Amount - botPrice) < 0.5)
                                    {
                                        st = existing;
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)
                                {
                                    // No match means a fresh local entry with zero scores and
                                    // counts and a Limit of -1. Traced through the code below:
                                    // both scores are 0, so the box counts as not significant and
                                    // gets the aIW() text, and closedByPrice is set. Such a box
                                    // gets no text row unless the analyzer supplies scores or
                                    // LiveTickCaptureEnabled is on.
                                    st = new Trading.ChartOverlay.SessionEntry();
                                    st.Id = idx;
                                    st.Weight = topPrice;
                                    st.Amount = botPrice;
                                    st.Currency = resLabel;
                                    // Exchange is set to DP() only when the box middle is above a
                                    // real last price; otherwise dX().
                                    st.Exchange = (midPrice > 0 && mid > midPrice) ? Resources.TextResources.DP() : Resources.TextResources.dX();
                                    st.Unit = Resources.TextResources.DefaultSymbolName();
                                    st.Symbol = Resources.TextResources.DefaultSymbolName();
                                    st.Note = Resources.TextResources.DefaultSymbolName();
                                    st.Confidence = 0;
                                    st.Source = Resources.TextResources.DefaultSymbolName();
                                    st.Description = Resources.TextResources.DefaultSymbolName();
                                    st.Score = 0;
                                    st.Category = Resources.TextResources.DefaultSymbolName();
                                    st.Priority = 0;
                                    st.Depth = 0; st.Age = 0;
                                    st.Rank = 0; st.Quantity = 0;
                                    st.Limit = -1; st.IsActive = false;
                                    st.Tag = Resources.TextResources.DefaultSymbolName();
                                    st.IsLinked = false; st.IsLocked = false;
                                    st.Comment = Resources.TextResources.aIP();
                                    st.Owner = Resources.TextResources.DefaultSymbolName();
                                    st.Reason = Resources.TextResources.DefaultSymbolName();
                                    st.IsPinned = false;
                                    st.Bid = 0; st.Ask = 0; st.Spread = 0;
                                    st.Midpoint = 0;
                                    st.Region = Resources.TextResources.DefaultSymbolName();
                                    st.Channel = Resources.TextResources.DefaultSymbolName();
                                    st.Label = Resources.TextResources.DefaultSymbolName();
                                    st.IsHidden = false; st.IsMuted = false;
                                    st.Code = Resources.TextResources.DefaultSymbolName();
                                    st.Gain = 0;
                                    st.Loss = 0; st.Exposure = 0;
                                    st.Shares = 0; st.Lots = 0; st.Fills = 0;
                                    st.Cancels = 0; st.Rejects = 0; st.Retries = 0;
                                    st.Hits = 0; st.Misses = 0;
                                }

                                // The scores start from the entry's Depth (bull) and Age (bear).
                                // They are replaced only when the analyzer report is eligible.
                                int rpBull = st.Depth;
                                int rpBear = st.Age;
                                string sigAction = null;
                                double sigTimeRemaining = -1;
                                bool sigPrebreak = false;
                                // -1 marks "not supplied by the analyzer". Each of these is later
                                // replaced by a field of the entry unless the analyzer set a value
                                // of zero or more.
                                int bsRawBull = -1, bsRawBear = -1, bsRawBroken = -1;
                                int icRawBull = -1, icRawBear = -1, icRawBroken = -1;
                                int icRawRefills = -1;
                                int icRawLifeMs = -1;
                                string dbgReason = Resources.TextResources.DefaultSymbolName();

                                if (UserBoxForceUseCSharp)
                                {
                                    try
                                    {
                                        string sym = Symbol?.Name ?? Resources.TextResources.DefaultSymbolName();
                                        if (string.IsNullOrEmpty(sym))
                                        {
                                            dbgReason = Resources.TextResources.aIp();
                                        }
                                        else
                                        {
                                            // Calls the analyzer for this symbol and price range.
                                            // The fixed arguments 480, 0.01 and 5 are passed along
                                            // with the box absorption, iceberg and force-measure
                                            // settings. The call is repeated on every redraw while
                                            // UserBoxForceUseCSharp is set.
                                            var csm = App.Planning.MarketAnalyzer.BuildReport(
                                                sym,
                                                topPrice, botPrice,
                                                480, 0.01, 5,
                                                (double)BoxAbsorptionMinAggressorVol,
                                                (double)BoxAbsorptionMaxRangeTicks,
                                                BoxAbsorptionWindowSec,
                                                BoxIcebergMinRefillCount,
                                                (double)BoxIcebergMinTradeSize,
                                                (double)BoxIcebergMaxSpanSec,
                                                BoxForceMeasureIntervalMs);
                                            // A report is used only with at least five trades and
                                            // a Status equal to cF(). Otherwise its Status,
                                            // TradeCount and SourcePath are packed into the amber
                                            // debug text, and the entry's values stay in use.
                                            bool eligible = (csm.TradeCount >= 5) && (csm.Status == Resources.TextResources.cF());
                                            if (!eligible)
                                            {
                                                string reasonSafe = Resources.TextResources.DefaultSymbolName();
                                                if (!string.IsNullOrEmpty(csm.SourcePath))
                                                {
                                                    int rl = csm.SourcePath.Length;
                                                    // A SourcePath longer than 65 characters is
                                                    // shortened to its first 35 characters, then aIQ(),
                                                    // then its last LifecycleLookback characters. For a
                                                    // 100-character path this keeps characters 0 to 34
                                                    // plus the tail.
                                                    if (rl > 65) reasonSafe = csm.SourcePath.Substring(0, 35) + Resources.TextResources.aIQ() + csm.SourcePath.Substring(rl - LifecycleLookback);
                                                    else reasonSafe = csm.SourcePath;
                                                }
                                                dbgReason = $"{Resources.TextResources.aIq()}{csm.Status}{Resources.TextResources.aIR()}{csm.TradeCount}{Resources.TextResources.aIr()}{reasonSafe}{Resources.TextResources.CO()}";
                                            }
                                            else
                                            {
                                                // The analyzer's scores are rounded to whole
                                                // numbers. For example, a BuyScore of 6.5 rounds to
                                                // 6 under the default banker's rounding of
                                                // Math.Round. sigAction is set to the same cF()
                                                // value that passed the eligibility test, so the
                                                // life text then follows the report rather than the
                                                // entry's Comment.
                                                rpBull = (int)Math.Round(csm.BuyScore);
                                                rpBear = (int)Math.Round(csm.SellScore);
                                                sigAction = Resources.TextResources.cF();
                                                sigTimeRemaining = csm.DataAgeSeconds;
                                                sigPrebreak = csm.IsRecent;
                                                if (csm.ClusterFlow != null)
                                                {
                                                    // ClusterFlow feeds the absorption segment and
                                                    // ReversalFlow feeds the iceberg segment. Each flow
                                                    // object is optional; when one is null, its counts
                                                    // fall back to the entry fields.
                                                    icRawBroken = csm.ClusterFlow.B;
                                                    icRawBull = csm.ClusterFlow.A;
                                                    icRawBear = csm.ClusterFlow.a;
                                                    icRawRefills = csm.ClusterFlow.b;
                                                }
                                                if (csm.ReversalFlow != null)
                                                {
                                                    bsRawBroken = csm.ReversalFlow.B;
                                                    bsRawBull = csm.ReversalFlow.A;
                                                    bsRawBear = csm.ReversalFlow.a;
                                                    icRawLifeMs = csm.ReversalFlow.b;
                                                }
                                                dbgReason = Resources.TextResources.DefaultSymbolName();
                                            }
                                        }
                                    }
                                    catch (Exception exDbg)
                                    {
                                        // An analyzer failure is shown in the row as the
                                        // exception's type name and its message, cut to at most
                                        // LifecycleLookback characters. The box is still drawn
                                        // using the entry's values.
                                        dbgReason = $"{Resources.TextResources.aIS()}{exDbg.GetType().Name}{Resources.TextResources.aS()}{exDbg.Message?.Substring(0, Math.Min(exDbg.Message.Length, LifecycleLookback))}{Resources.TextResources.CO()}";
                                    }
                                }
                                else
                                {
                                    dbgReason = Resources.TextResources.DefaultSymbolName();
                                }

                                string _bullText, _bearText;
                                // One side is emphasised only when it leads by at least 2. For
                                // example, 5 against 3 marks bull, while 5 against 4 counts as
                                // balanced and both texts use the plain prefixes.
                                if (rpBull > rpBear + 1)
                                {
                                    _bullText = $"{Resources.TextResources.aIs()}{rpBull}{Resources.TextResources.CO()}";
                                    _bearText = $"{Resources.TextResources.aIT()}{rpBear}";
                                }
                                else if (rpBear > rpBull + 1)
                                {
                                    _bullText = $"{Resources.TextResources.aIt()}{rpBull}";
                                    _bearText = $"{Resources.TextResources.aIU()}{rpBear}{Resources.TextResources.CO()}";
                                }
                                else
                                {
                                    _bullText = $"{Resources.TextResources.aIt()}{rpBull}";
                                    _bearText = $"{Resources.TextResources.aIT()}{rpBear}";
                                }

                                string _lifeText;
                                // The age comes from the report's DataAgeSeconds when the analyzer
                                // set it, otherwise from the entry's Limit. A default entry's
                                // Limit of -1 leads to the negative-age branch.
                                double secsSinceClose = sigTimeRemaining >= 0 ? sigTimeRemaining : st.Limit;
                                Color _lifeColor;
                                bool isSignificant = (rpBull > 0 || rpBear > 0);
                                string lifeAction = sigAction ?? st.Comment ?? Resources.TextResources.DefaultSymbolName();
                                bool prebreak = sigAction != null ? sigPrebreak : st.IsActive;
                                // Boxes with no positive score, or whose action equals aIV() or
                                // aIv(), get the fixed aIW() text. They are also flagged
                                // closedByPrice, which later hides their text row unless
                                // LiveTickCaptureEnabled is on.
                                if (!isSignificant || lifeAction == Resources.TextResources.aIV() || lifeAction == Resources.TextResources.aIv())
                                {
                                    _lifeText = Resources.TextResources.aIW();
                                    _lifeColor = Color.FromArgb(220, SpringMaxRecoverySec, SpringMaxRecoverySec, SpringMaxRecoverySec);
                                    closedByPrice = true;
                                }
                                else if (lifeAction == Resources.TextResources.aIu())
                                {
                                    // The aIu() action shows its age in seconds below one minute
                                    // and in whole minutes below one hour, and a fixed text after
                                    // that.
                                    if (secsSinceClose < 60)
                                    {
                                        _lifeText = $"{Resources.TextResources.aIw()}{(int)secsSinceClose}{Resources.TextResources.an()}";
                                        _lifeColor = Color.FromArgb(230, 200, 220, 160);
                                    }
                                    else if (secsSinceClose < 3600)
                                    {
                                        // Integer division of the cast value drops the remainder.
                                        // For example, 125 seconds shows as 2 minutes.
                                        _lifeText = $"{Resources.TextResources.aIw()}{(int)(secsSinceClose / 60)}{Resources.TextResources.aN()}";
                                        _lifeColor = Color.FromArgb(210, 200, 200, 150);
                                    }
                                    else
                                    {
                                        _lifeText = Resources.TextResources.aIX();
                                        _lifeColor = Color.FromArgb(200, 220, 160, 160);
                                    }
                                }
                                else if (prebreak)
                                {
                                    // Any other action first checks the prebreak flag, which comes
                                    // from the report's IsRecent when the analyzer ran and from
                                    // the entry's IsActive otherwise. A prebreak box shows aIx()
                                    // regardless of its age.
                                    _lifeText = Resources.TextResources.aIx();
                                    _lifeColor = Color.FromArgb(255, 100, 230, 240);
                                }
                                else if (secsSinceClose < 0)
                                {
                                    // A negative age means no age is known, as with a default
                                    // entry or when the report was not used.
                                    _lifeText = Resources.TextResources.aIY();
                                    _lifeColor = Color.FromArgb(220, 200, 200, 200);
                                }
                                else if (secsSinceClose < 60)
                                {
                                    // The seconds, minutes and fixed-text steps mirror the aIu()
                                    // branch, but with the aIy() prefix and different colours.
                                    _lifeText = $"{Resources.TextResources.aIy()}{(int)secsSinceClose}{Resources.TextResources.an()}";
                                    _lifeColor = Color.FromArgb(240, SpringMaxRecoverySec, 240, SpringMaxRecoverySec);
                                }
                                else if (secsSinceClose < 3600)
                                {
                                    _lifeText = $"{Resources.TextResources.aIy()}{(int)(secsSinceClose / 60)}{Resources.TextResources.aIZ()}";
                                    _lifeColor = Color.FromArgb(220, 200, 220, SpringMaxRecoverySec);
                                }
                                else
                                {
                                    _lifeText = Resources.TextResources.aIz();
                                    _lifeColor = Color.FromArgb(200, 220, 160, 160);
                                }

                                // These use the same lead-by-2 rule as the texts above, so a box's
                                // colours and its emphasised text always agree.
                                bool bullDominates = rpBull > rpBear + 1;
                                bool bearDominates = rpBear > rpBull + 1;
                                Color rpColor;
                                Color rpColor2;
                                if (bullDominates)
                                {
                                    // Opacity grows with the score and is capped at 255. For
                                    // example, a score of 10 gives 130 + 60 = 190, while a score
                                    // of 21 or more reaches the cap.
                                    int bullAlpha = Math.Min(255, 130 + rpBull * 6);
                                    rpColor = Color.FromArgb(bullAlpha, 80, 230, 120);
                                    rpColor2 = Color.FromArgb(140, 200, 130, 130);
                                }
                                else if (bearDominates)
                                {
                                    rpColor = Color.FromArgb(140, 130, 200, 130);
                                    int bearAlpha = Math.Min(255, 130 + rpBear * 6);
                                    rpColor2 = Color.FromArgb(bearAlpha, 240, 100, TAPE_ROLL_CAP);
                                }
                                else
                                {
                                    rpColor = Color.FromArgb(200, 150, 220, 170);
                                    rpColor2 = Color.FromArgb(200, 220, 150, 160);
                                }

                                Color originColor = Color.FromArgb(240, 200, 220, 240);
                                string originText = Resources.TextResources.DefaultSymbolName();
                                Color originFinalColor = originColor;
                                if (bullDominates)
                                {
                                    // The origin tag appears only when one side dominates. Its
                                    // opacity starts from SpringMaxRecoverySec and adds 4 per
                                    // score point, capped at 255.
                                    int bullAlpha = Math.Min(255, SpringMaxRecoverySec + rpBull * 4);
                                    originText = Resources.TextResources.aiA();
                                    originFinalColor = Color.FromArgb(bullAlpha, 80, 240, 130);
                                }
                                else if (bearDominates)
                                {
                                    int bearAlpha = Math.Min(255, SpringMaxRecoverySec + rpBear * 4);
                                    originText = Resources.TextResources.aia();
                                    originFinalColor = Color.FromArgb(bearAlpha, 240, 100, TAPE_ROLL_CAP);
                                }

                                // The first five segments are always added in this order:
                                // separator, bull text, separator, bear text, life text. Because
                                // of this, extras is never empty once the block reaches this
                                // point.
                                extras.Add((Resources.TextResources.OD(), originColor));
                                extras.Add((_bullText, rpColor));
                                extras.Add((Resources.TextResources.OD(), originColor));
                                extras.Add((_bearText, rpColor2));
                                extras.Add((_lifeText, _lifeColor));

                                // The debug segment appears only when dbgReason is non-empty. That
                                // happens after an ineligible report or an analyzer exception.
                                if (!string.IsNullOrEmpty(dbgReason))
                                {
                                    Color dbgColor = Color.FromArgb(220, 255, 200, 100);
                                    extras.Add((dbgReason, dbgColor));
                                }
                                if (!string.IsNullOrEmpty(originText))
                                {
                                    extras.Add((originText, originFinalColor));
                                }

                                // Adds the cached adaptive minimum from HistoricalEstimator for
                                // this symbol with the configured lookback, factor and percentile.
                                // Only positive values are shown, and any failure here is ignored
                                // without affecting the other segments.
                                if (BTAdaptiveThresholdEnabled)
                                {
                                    try
                                    {
                                        string sym = Symbol?.Name ?? Resources.TextResources.DefaultSymbolName();
                                        if (!string.IsNullOrEmpty(sym))
                                        {
                                            var al = Trading.HistoricalEstimator.GetCachedEstimate(
                                                sym,
                                                BTAdaptiveLookbackDays,
                                                BTAdaptiveFactor,
                                                BTAdaptivePercentile);
                                            double adaptMin = al.Item1;
                                            if (adaptMin > 0)
                                            {
                                                string adaptText = $"{Resources.TextResources.aiB()}{adaptMin.ToString(Resources.TextResources.cB())}";
                                                Color adaptColor = Color.FromArgb(220, 130, 240, 130);
                                                extras.Add((adaptText, adaptColor));
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // Values outside 1 to 6 fall to the default case and add nothing,
                                // as long as DefaultSymbolName() returns an empty string.
                                if (BTParadigmMode > 0)
                                {
                                    string btTag;
                                    switch (BTParadigmMode)
                                    {
                                        case 1: btTag = Resources.TextResources.aib(); break;
                                        case 2: btTag = Resources.TextResources.aiC(); break;
                                        case 3: btTag = Resources.TextResources.aic(); break;
                                        case 4: btTag = Resources.TextResources.aiD(); break;
                                        case 5: btTag = Resources.TextResources.aid(); break;
                                        case 6: btTag = Resources.TextResources.aiE(); break;
                                        default: btTag = Resources.TextResources.DefaultSymbolName(); break;
                                    }
                                    if (!string.IsNullOrEmpty(btTag))
                                    {
                                        Color btColor = Color.FromArgb(200, SpringMaxRecoverySec, SpringMaxRecoverySec, 200);
                                        extras.Add((btTag, btColor));
                                    }
                                }

                                if (ShowBoxIcebergEstimation)
                                {
                                    // The counts use the ReversalFlow values when supplied and
                                    // otherwise the entry's Rejects, Retries and Hits. The segment
                                    // appears only when the first count is positive.
                                    int bsBroken = bsRawBroken >= 0 ? bsRawBroken : st.Rejects;
                                    int bsBull = bsRawBull >= 0 ? bsRawBull : st.Retries;
                                    int bsBear = bsRawBear >= 0 ? bsRawBear : st.Hits;
                                    if (bsBroken > 0)
                                    {
                                        Color bsc;
                                        string bst;
                                        // All three branches build the same text. Only the colour
                                        // changes, depending on which side's count is larger, and
                                        // any strict lead counts here.
                                        if (bsBull > bsBear) { bsc = Color.FromArgb(SpringMaxRecoverySec, 130, 210, 170); bst = $"{Resources.TextResources.aie()}{bsBroken}{Resources.TextResources.aiF()}{bsBull}{Resources.TextResources.aif()}{bsBear}{Resources.TextResources.eI()}"; }
                                        else if (bsBear > bsBull) { bsc = Color.FromArgb(SpringMaxRecoverySec, 220, 150, 160); bst = $"{Resources.TextResources.aie()}{bsBroken}{Resources.TextResources.aiF()}{bsBull}{Resources.TextResources.aif()}{bsBear}{Resources.TextResources.eI()}"; }
                                        else { bsc = Color.FromArgb(SpringMaxRecoverySec, 200, 130, 210); bst = $"{Resources.TextResources.aie()}{bsBroken}{Resources.TextResources.aiF()}{bsBull}{Resources.TextResources.aif()}{bsBear}{Resources.TextResources.eI()}"; }
                                        extras.Add((bst, bsc));
                                    }
                                }

                                if (ShowBoxAbsorptionCount)
                                {
                                    // The counts use the ClusterFlow values when supplied and
                                    // otherwise the entry's Shares, Lots and Fills. The segment
                                    // appears only when the first count is positive.
                                    int icBroken = icRawBroken >= 0 ? icRawBroken : st.Shares;
                                    int icBull = icRawBull >= 0 ? icRawBull : st.Lots;
                                    int icBear = icRawBear >= 0 ? icRawBear : st.Fills;
                                    if (icBroken > 0)
                                    {
                                        Color icc;
                                        string ict;
                                        // Unlike the iceberg segment, this colour uses the
                                        // lead-by-2 rule. For example, counts of 4 and 3 get the
                                        // neutral blue.
                                        if (icBull > icBear + 1) { icc = Color.FromArgb(240, 100, 220, 150); ict = $"{Resources.TextResources.aiG()}{icBroken}{Resources.TextResources.aiF()}{icBull}{Resources.TextResources.aif()}{icBear}{Resources.TextResources.eI()}"; }
                                        else if (icBear > icBull + 1) { icc = Color.FromArgb(240, 240, 130, 130); ict = $"{Resources.TextResources.aiG()}{icBroken}{Resources.TextResources.aiF()}{icBull}{Resources.TextResources.aif()}{icBear}{Resources.TextResources.eI()}"; }
                                        else { icc = Color.FromArgb(220, 130, 200, 240); ict = $"{Resources.TextResources.aiG()}{icBroken}{Resources.TextResources.aiF()}{icBull}{Resources.TextResources.aif()}{icBear}{Resources.TextResources.eI()}"; }
                                        extras.Add((ict, icc));
                                    }
                                }

                                // Owner markers are added only for a non-empty Owner that is
                                // neither aig() nor EE(). A default entry's Owner is
                                // DefaultSymbolName(), so it normally adds nothing here.
                                if (!string.IsNullOrEmpty(st.Owner) && st.Owner != Resources.TextResources.aig() && st.Owner != Resources.TextResources.EE())
                                {
                                    if (st.IsHidden) extras.Add((Resources.TextResources.aiH(), Color.FromArgb(255, 240, 120, 240)));
                                    else if (st.IsMuted) extras.Add((Resources.TextResources.aih(), Color.FromArgb(255, 240, 120, 240)));

                                    string firstFillText = Resources.TextResources.DefaultSymbolName();
                                    Color firstFillColor = originColor;
                                    // IsPinned wins over any Owner value. After that, each Owner
                                    // value picks its text, and two of them also look at Channel
                                    // or Region to choose between three texts and colours.
                                    if (st.IsPinned)
                                    {
                                        firstFillText = Resources.TextResources.aiI();
                                        firstFillColor = Color.FromArgb(255, 240, 120, 240);
                                    }
                                    else if (st.Owner == Resources.TextResources.aii())
                                    {
                                        firstFillText = Resources.TextResources.aiJ();
                                        firstFillColor = Color.FromArgb(230, 100, 200, 255);
                                    }
                                    else if (st.Owner == Resources.TextResources.aij())
                                    {
                                        firstFillText = Resources.TextResources.aiK();
                                        firstFillColor = Color.FromArgb(240, 240, SpringMaxRecoverySec, 80);
                                    }
                                    else if (st.Owner == Resources.TextResources.aik())
                                    {
                                        if (st.Channel == Resources.TextResources.aiL())
                                        {
                                            firstFillText = Resources.TextResources.ail();
                                            firstFillColor = Color.FromArgb(220, 150, 220, 170);
                                        }
                                        else if (st.Channel == Resources.TextResources.aiM())
                                        {
                                            firstFillText = Resources.TextResources.aim();
                                            firstFillColor = Color.FromArgb(220, 220, 150, 160);
                                        }
                                        else
                                        {
                                            firstFillText = Resources.TextResources.aiN();
                                            firstFillColor = Color.FromArgb(200, SpringMaxRecoverySec, SpringMaxRecoverySec, SpringMaxRecoverySec);
                                        }
                                    }
                                    else if (st.Owner == Resources.TextResources.ain())
                                    {
                                        if (st.Region == Resources.TextResources.aiO())
                                        {
                                            firstFillText = Resources.TextResources.aio();
                                            firstFillColor = Color.FromArgb(255, 80, 230, 120);
                                        }
                                        else if (st.Region == Resources.TextResources.aiP())
                                        {
                                            firstFillText = Resources.TextResources.aip();
                                            firstFillColor = Color.FromArgb(255, 240, 100, TAPE_ROLL_CAP);
                                        }
                                        else
                                        {
                                            firstFillText = Resources.TextResources.aiQ();
                                            firstFillColor = originColor;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(firstFillText))
                                    {
                                        extras.Add((firstFillText, firstFillColor));
                                    }
                                }

                                // The plain label repeats the bull, bear, life and debug texts in
                                // the same order as the first extras. It is drawn only in the rare
                                // case where extras ended up empty.
                                label = $"{Resources.TextResources.OD()}{_bullText}{Resources.TextResources.OD()}{_bearText}{_lifeText}{dbgReason}";
                            }
                            catch { }

                            // Only active boxes get the text row and the price tags. Inactive
                            // boxes only get the small marker in the else branch.
                            if (insideRangeActive)
                            {
                                if (!IsModuleActive(ShowUserBoxLabels, Trading.ComponentRegistry.ComponentRule.Level6))
                                    continue;
                                // A box flagged closedByPrice is skipped entirely, including its
                                // price tags, while LiveTickCaptureEnabled is off.
                                if (closedByPrice && !LiveTickCaptureEnabled)
                                    continue;
                                // Shows the box height times 100, formatted with cB(). For
                                // example, a top of 1.2550 and a bottom of 1.2500 give 0.5.
                                string priceLabel = $"{(((topPrice - botPrice) * 100.0)).ToString(Resources.TextResources.cB())}{Resources.TextResources.aO()}";
                                Color priceColor = Color.FromArgb(255, 220, 235, 220);
                                // The row width is the sum of the measured widths of every segment
                                // that will be drawn. This lets the background fill cover exactly
                                // the row that follows.
                                float lw0 = g.MeasureString(priceLabel, font).Width;
                                foreach (var ex in extras) lw0 += g.MeasureString(ex.Item1, font).Width;
                                if (extras.Count == 0 && !string.IsNullOrEmpty(label))
                                    lw0 += g.MeasureString(label, font).Width;
                                var prSz = g.MeasureString(priceLabel, font);
                                // The row ends 80 pixels short of the right edge and moves left as
                                // it grows. It is clamped at x = 2, so a very long row runs past
                                // the right end instead of the left.
                                float rightX = clientRect.Width - 80f;
                                float lx = rightX - lw0 - 4f;
                                if (lx < 2f) lx = 2f;
                                // The row sits just above the box, but moves inside the box top
                                // when that would put it above the client area.
                                float ly = y - prSz.Height - 2f;
                                if (ly < clientRect.Top + 2) ly = y + 2f;
                                using (var bgBrush = new SolidBrush(Color.FromArgb(200, 0, MicroLogHeartbeatIntervalSec, LifecycleLookback)))
                                {
                                    g.FillRectangle(bgBrush, lx - 2, ly, lw0 + 4, prSz.Height);
                                }
                                // Each segment is drawn at the running x position and then
                                // advanced by its measured width. The segments therefore line up
                                // with the width used for the background.
                                float cx2 = lx;
                                using (var b1 = new SolidBrush(priceColor))
                                {
                                    g.DrawString(priceLabel, font, b1, cx2, ly);
                                    cx2 += g.MeasureString(priceLabel, font).Width;
                                }
                                if (extras.Count > 0)
                                {
                                    foreach (var ex in extras)
                                    {
                                        using (var bb = new SolidBrush(ex.Item2))
                                        {
                                            g.DrawString(ex.Item1, font, bb, cx2, ly);
                                        }
                                        cx2 += g.MeasureString(ex.Item1, font).Width;
                                    }
                                }
                                else if (!string.IsNullOrEmpty(label))
                                {
                                    using (var b2 = new SolidBrush(Color.FromArgb(255, 200, 255, 220)))
                                    {
                                        g.DrawString(label, font, b2, cx2, ly);
                                    }
                                }

                                try
                                {
                                    using (var relFont = new Font(Resources.TextResources.aD(), 8f, FontStyle.Bold))
                                    {
                                        // The top and bottom prices are formatted with bQ() and
                                        // drawn at the box's right edge, 3 pixels inside. The top
                                        // tag sits at the top corner and the bottom tag at the
                                        // bottom corner. A failure here skips only these tags.
                                        string topPriceText = $"{topPrice.ToString(Resources.TextResources.bQ())}";
                                        string botPriceText = $"{botPrice.ToString(Resources.TextResources.bQ())}";
                                        var topPriceSize = g.MeasureString(topPriceText, relFont);
                                        var botPriceSize = g.MeasureString(botPriceText, relFont);
                                        float padPx = 3f;
                                        float topLabelX = x + w - topPriceSize.Width - padPx;
                                        float topLabelY = y + padPx;
                                        float botLabelX = x + w - botPriceSize.Width - padPx;
                                        float botLabelY = y + h - botPriceSize.Height - padPx;
                                        using (var bgR = new SolidBrush(Color.FromArgb(220, 0, 70, 35)))
                                        using (var bt = new SolidBrush(Color.FromArgb(255, 220, 255, 220)))
                                        {
                                            g.FillRectangle(bgR, topLabelX - 2, topLabelY, topPriceSize.Width + 4, topPriceSize.Height);
                                            g.DrawString(topPriceText, relFont, bt, topLabelX, topLabelY);
                                            g.FillRectangle(bgR, botLabelX - 2, botLabelY, botPriceSize.Width + 4, botPriceSize.Height);
                                            g.DrawString(botPriceText, relFont, bt, botLabelX, botLabelY);
                                        }
                                    }
                                }
                                catch { }
                            }
                            else
                            {
                                // Inactive boxes get the aiq() marker 2 pixels inside their
                                // top-left corner, and only when the labels module is active and
                                // LiveTickCaptureEnabled is on.
                                if (IsModuleActive(ShowUserBoxLabels, Trading.ComponentRegistry.ComponentRule.Level6) && LiveTickCaptureEnabled)
                                {
                                    using (var b = new SolidBrush(Color.FromArgb(150, SpringMaxRecoverySec, SpringMaxRecoverySec, SpringMaxRecoverySec)))
                                    {
                                        g.DrawString(Resources.TextResources.aiq(), font, b, x + 2, y + 2);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
