/*
 * Draws a translucent diagnostic box in the top-left corner of a chart. It shows a bold title,
 * then one line for each key from QualityMonitor with that key's status and percent, then optional
 * bid/ask and level lines. The box height is worked out first from the key count and the optional
 * rows, so the background is filled before any text is drawn. Any exception thrown while drawing
 * is swallowed so the host keeps rendering.
 */
namespace Trading;

using App.Planning;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer.Chart;
using TextResources = Resources.TextResources;

/// <summary>
/// Top-left diagnostic overlay: one status row per monitored key, plus optional
/// bid/ask and level rows.
/// </summary>
public static class ChartInfoOverlay
{
    /// <summary>
    /// Alpha 180 lets the chart show through the box. The bid, ask, spread and exchange colours
    /// below also serve as the good, warning, bad and fallback status colours.
    /// </summary>
    private static readonly Color LiveBg = Color.FromArgb(180, 19, 30, 40);
    private static readonly Color TextColor = Color.FromArgb(230, 200, 220, 255);
    private static readonly Color BidColor = Color.FromArgb(230, 80, 220, 130);
    private static readonly Color AskColor = Color.FromArgb(230, 255, 220, 80);
    private static readonly Color SpreadColor = Color.FromArgb(230, 255, 90, 90);
    private static readonly Color ExchangeColor = Color.FromArgb(200, 170, 170, 180);
    private static readonly Color HistoryColor = Color.FromArgb(220, 150, 205, 235);

    /// <summary>
    /// The price and level arguments default to -1, meaning "not supplied". Only bidPrice and
    /// bookLevel are tested, so askPrice, bookSize, tradeLevel and tradeSize are printed exactly as
    /// passed whenever their row is enabled.
    /// </summary>
    public static void DrawInfoBox(Graphics g,
                                   IChartWindow window,
                                   int bidPrice = -1,
                                   int askPrice = -1,
                                   int bookLevel = -1,
                                   int bookSize = -1,
                                   int tradeLevel = -1,
                                   int tradeSize = -1)
    {
        if (g == null || window == null) return;
        List<string> keys = QualityMonitor.GetKeys();
        // With no monitored keys nothing is drawn, not even the background or the title.
        if (keys.Count == 0) return;
        bool hasBidAsk = bidPrice >= 0;
        bool hasMaxLevels = bookLevel >= 0;
        // Each supplied optional row adds one line. The result is 0, 1 or 2 and feeds the height
        // calculation.
        int extraRows = (hasBidAsk ? 1 : 0) + (hasMaxLevels ? 1 : 0);

        try
        {
            using (var fontHeader = new Font(TextResources.FontName(), 8.5f, FontStyle.Bold))
            using (var fontLine = new Font(TextResources.FontName(), 8f, FontStyle.Regular))
            using (var bgBrush = new SolidBrush(LiveBg))
            using (var txtBrush = new SolidBrush(TextColor))
            using (var histBrush = new SolidBrush(HistoryColor))
            {
                const int padX = 8;
                const int padY = 6;
                const int lineH = 15;
                const int width = 290;
                // The height covers one line per key, one for the title and the optional rows. For
                // 3 keys with both optional rows it is 6*2 + 15*(3+1+2) + 4 = 106 px. The width is
                // fixed, so long lines are not wrapped and may run past the box.
                int height = padY * 2 + lineH * (keys.Count + 1 + extraRows) + 4;
                int x0 = 8;
                int y0 = 8;

                g.FillRectangle(bgBrush, x0, y0, width, height);
                g.DrawString(TextResources.OverlayTitle(), fontHeader, txtBrush, x0 + padX, y0 + padY);

                // The first content line starts below the title with a 2 px gap. With the origin
                // at 8 and padding 6, that gives y = 8 + 6 + 15 + 2 = 31.
                int y = y0 + padY + lineH + 2;

                // ---- One status row per monitored key, coloured by its status ----
                foreach (string key in keys)
                {
                    QualityMonitor.QualityReport report = QualityMonitor.GetReport(key);
                    Color statusColor;
                    string status = report.Status;
                    // The status is matched against the resource strings by exact equality. A
                    // status that matches none of the three falls back to ExchangeColor.
                    if (status == TextResources.StatusGood())
                        statusColor = BidColor;
                    else if (status == TextResources.StatusWarning())
                        statusColor = AskColor;
                    else if (status == TextResources.StatusBad())
                        statusColor = SpreadColor;
                    else
                        statusColor = ExchangeColor;

                    // A new brush is created for each line because the colour varies per key. It
                    // is disposed as soon as that line is drawn.
                    using (var statusBrush = new SolidBrush(statusColor))
                    {
                        string line = key + TextResources.StatusSeparator() + report.Status
                            + TextResources.ScoreSeparator() + report.Percent.ToString(TextResources.ScoreFormat())
                            + TextResources.LineSuffix();
                        g.DrawString(line, fontLine, statusBrush, x0 + padX, y);
                    }
                    y += lineH;
                }

                // ---- Bid/Ask ----
                if (hasBidAsk)
                {
                    // Bid and ask share one line in the history colour, below all the status
                    // lines.
                    g.DrawString(TextResources.BidAskPrefix() + bidPrice + TextResources.BidAskSeparator() + askPrice,
                        fontLine, histBrush, x0 + padX, y);
                    y += lineH;
                }

                // ---- Book and trade levels ----
                if (hasMaxLevels)
                {
                    g.DrawString(TextResources.LevelsPrefix() + bookLevel + TextResources.LevelsSeparator1() + bookSize
                        + TextResources.LevelsSeparator2() + tradeLevel + TextResources.LevelsSeparator3() + tradeSize,
                        fontLine, histBrush, x0 + padX, y);
                    y += lineH;
                }
            }
        }
        catch
        {
            // Diagnostic overlay must never affect the host application.
        }
    }
}
